/*
 * A read-only snapshot of patch application progress, giving the phase, counts, current file and
 * byte totals.
 */
using QuaviRia.Core.Infrastructure;
using System.Security.Cryptography;
using System.Net.Http;

namespace QuaviRia.Core.Models;

public sealed class PatchApplyProgress
{
    public PatchApplyPhase Phase { get; init; }

    public int CompletedFiles { get; init; }

    public int TotalFiles { get; init; }

    public long DownloadedBytes { get; init; }

    public long TotalBytes { get; init; }

    public string CurrentFile { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public long NetworkBytes { get; init; }

    public long? EstimatedNetworkBytes { get; init; }

    /// <summary>
    /// Bytes take priority over files. For example, 50 of 200 bytes gives 25. With no total bytes,
    /// 3 of 4 files gives 75. With neither total, the result is 0, and the value is not clamped.
    /// </summary>
    public double Percent =>
        TotalBytes > 0
            ? (double)DownloadedBytes / TotalBytes * 100d
            : TotalFiles > 0
                ? (double)CompletedFiles / TotalFiles * 100d
                : 0d;
}
