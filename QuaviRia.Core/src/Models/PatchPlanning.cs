/*
 * The work a patch run must do. PatchPlan pairs a manifest with install info and the entries that
 * need fetching, and derives counts and sizes from them. PatchPlanProgress reports the scan while
 * entries are collected, and PatchTransferEstimate sums the remaining sizes, some of which may be
 * unknown.
 */
using QuaviRia.Core.Infrastructure;
using System.Linq;

namespace QuaviRia.Core.Models;

public sealed class PatchPlan
{
    public PatchManifestDocument? Manifest { get; init; }

    public GameInstallInfo Install { get; init; }

    public IReadOnlyList<PatchPlanEntry> Entries { get; init; } = [];

    public bool IsFullVerification { get; init; }

    /// <summary>
    /// Without a manifest the total is 0. Otherwise it counts every manifest file, not just the
    /// changed ones.
    /// </summary>
    public int TotalFiles => Manifest?.Files.Count ?? 0;

    public int ChangedFiles => Entries.Count;

    /// <summary>
    /// An entry with an unknown size adds 0, so the sum is a lower bound whenever any size is
    /// missing.
    /// </summary>
    public long BytesToDownload => Entries.Sum(static entry => entry.Size ?? 0L);

    /// <summary>
    /// This depends only on the manifest being present. A configured plan can still have no
    /// entries.
    /// </summary>
    public bool IsConfigured => Manifest is not null;

    public bool HasWork => Entries.Count > 0;
}

public sealed class PatchPlanEntry
{
    public string RelativePath { get; init; } = string.Empty;

    public string TargetPath { get; init; } = string.Empty;

    public string ExpectedHash { get; init; } = string.Empty;

    public long? Size { get; init; }

    public string DownloadUrl { get; init; } = string.Empty;

    public IReadOnlyList<PatchFileDelta> Deltas { get; init; } = [];

    public PatchFileCompressed? Compressed { get; init; }

    public string Reason { get; init; } = "changed";
}

public sealed class PatchPlanProgress
{
    public int ProcessedFiles { get; init; }

    public int TotalFiles { get; init; }

    public int ChangedFiles { get; init; }

    public string CurrentFile { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// For example, 30 of 120 processed files gives 25. A total of 0 gives 0 instead of dividing by
    /// zero.
    /// </summary>
    public double Percent =>
        TotalFiles > 0
            ? (double)ProcessedFiles / TotalFiles * 100d
            : 0d;
}

public sealed class PatchTransferEstimate
{
    public IReadOnlyDictionary<string, long?> RemainingBytes { get; init; } = new Dictionary<string, long?>();

    /// <summary>
    /// With {a: 100, b: null}, KnownBytes is 100, HasUnknownSize is true and TotalBytes is null. An
    /// empty dictionary gives a TotalBytes of 0.
    /// </summary>
    public long KnownBytes => RemainingBytes.Values.Sum(static value => value ?? 0L);

    public bool HasUnknownSize => RemainingBytes.Values.Any(static value => value is null);

    public long? TotalBytes => HasUnknownSize ? null : KnownBytes;
}
