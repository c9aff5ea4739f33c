/*
 * Turns one download-progress snapshot into a progress-bar width, an indeterminate flag and a
 * status line; downloading takes 0–90% of the bar and verifying takes 90–99%.
 */
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

/// <summary>Pure, unit-testable presentation projection for launcher update I/O.</summary>
public sealed record LauncherUpdatePresentation(double Percent, bool IsIndeterminate, string Text)
{
    public static LauncherUpdatePresentation From(LauncherDownloadProgress value)
    {
        static string Mb(long bytes) => $"{bytes / 1_048_576d:0.0} MB";
        var stage = value.Stage;
        var downloading = stage.StartsWith("Downloading", StringComparison.Ordinal);
        var verifying = stage == "Verifying";
        bool known = value.TotalBytes is > 0;
        // The bar is indeterminate unless an overall percent is given, verification is running, or
        // a download has a known total.
        bool indeterminate = value.OverallPercent is null && !verifying && !(downloading && known);
        // For example, downloading at 50% gives 45, verifying at 50% gives 94.5, and
        // OverallPercent overrides both.
        double width = value.OverallPercent ?? (verifying ? 90 + value.Percent * .09 : value.Percent * .9);
        var speed = value.BytesPerSecond > 0 ? $" · {value.BytesPerSecond / 1_048_576d:0.00} MB/s" : "";
        var statusLabel = value.IsStalled ? "Connection is slow; waiting safely" : value.IsResuming ? "Resuming" : "Downloading";
        string text = verifying
            ? $"Verifying package integrity · {value.Percent:0}%"
            : downloading
                ? $"{statusLabel}{stage[11..]} · " + (!known
                    ? (value.BytesDownloaded > 0 ? Mb(value.BytesDownloaded) + speed : "Connecting…")
                    : $"{value.Percent:0}% ({Mb(value.BytesDownloaded)} / {Mb(value.TotalBytes!.Value)}){speed}")
                : stage;
        if (downloading && known && value.BytesPerSecond > 0 && value.BytesDownloaded < value.TotalBytes!.Value)
        {
            // The remaining time is capped at one day. For example, 104,857,600 bytes left at
            // 2,097,152 bytes per second gives 50 seconds, shown as "0:50 left".
            var remaining = TimeSpan.FromSeconds(Math.Min(24 * 60 * 60d, Math.Max(0d, (value.TotalBytes!.Value - value.BytesDownloaded) / value.BytesPerSecond)));
            text += $" · {(int)remaining.TotalMinutes}:{remaining.Seconds:00} left";
        }
        // The clamp keeps the bar below full even at 100% verification, where the width would
        // otherwise be 99.
        return new(Math.Clamp(width, 0, 99), indeterminate, text);
    }
}
