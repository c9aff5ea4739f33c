/*
 * Totals reported after applying a patch, splitting files and bytes between network downloads and
 * cache hits.
 */
namespace QuaviRia.Core.Models;

public sealed class PatchApplyResult
{
    public int TotalFiles { get; init; }

    public int DownloadedFiles { get; init; }

    public int CacheHitFiles { get; init; }

    public long PlannedBytes { get; init; }

    public long NetworkBytes { get; init; }

    public long CacheHitBytes { get; init; }
}
