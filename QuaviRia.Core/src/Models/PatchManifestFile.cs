/*
 * The per-file manifest records: each file's expected hash, optional size and download URL,
 * optional delta and compressed variants, and content packs that bundle several paths under one
 * URL.
 */
namespace QuaviRia.Core.Models;

public sealed class PatchManifestFile
{
    public string RelativePath { get; init; } = string.Empty;

    public string ExpectedHash { get; init; } = string.Empty;

    /// <summary>
    /// Null means the manifest did not state a size, which is different from a size of zero.
    /// </summary>
    public long? Size { get; init; }

    public string DownloadUrl { get; init; } = string.Empty;

    public IReadOnlyList<PatchFileDelta> Deltas { get; init; } = [];

    /// <summary>
    /// Null means the file has no compressed variant.
    /// </summary>
    public PatchFileCompressed? Compressed { get; init; }
}

public sealed class PatchFileDelta
{
    public string Format { get; init; } = string.Empty;

    public long BaseSize { get; init; }

    public string BaseSha256 { get; init; } = string.Empty;

    public long Size { get; init; }

    public string Sha256 { get; init; } = string.Empty;

    public string Url { get; init; } = string.Empty;
}

public sealed class PatchContentPack
{
    public string Url { get; init; } = string.Empty;

    public string Sha256 { get; init; } = string.Empty;

    public long Size { get; init; }

    public long RawSize { get; init; }

    /// <summary>
    /// These are relative paths that the pack is listed as containing.
    /// </summary>
    public IReadOnlyList<string> Files { get; init; } = [];
}

public sealed class PatchFileCompressed
{
    /// <summary>
    /// The format is "gzip" when the manifest does not set one.
    /// </summary>
    public string Format { get; init; } = "gzip";

    public string Url { get; init; } = string.Empty;

    public string Sha256 { get; init; } = string.Empty;

    public long Size { get; init; }
}
