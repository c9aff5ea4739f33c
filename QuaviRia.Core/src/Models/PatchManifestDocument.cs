/*
 * A parsed patch manifest: its versions, URLs, file list and content packs, whether it was loaded
 * from cache, and any warning about its source.
 */
namespace QuaviRia.Core.Models;

public sealed class PatchManifestDocument
{
    public string Version { get; init; }

    public string? FromVersion { get; init; }

    public string? DisplayVersion { get; init; }

    public string ManifestUrl { get; init; } = string.Empty;

    public string BaseContentUrl { get; init; } = string.Empty;

    public string FormatLabel { get; init; } = "unknown";

    public IReadOnlyList<PatchManifestFile> Files { get; init; } = [];

    public IReadOnlyList<PatchContentPack> Packs { get; init; } = [];

    public bool IsFromCache { get; init; }

    public string? SourceWarning { get; init; }
}
