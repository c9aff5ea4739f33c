/*
 * Keeps a timestamped launcher crash log under the local app root, rotating it to a single ".1"
 * archive once it reaches 1 MiB. `TryBuildUnreportedFailureReport` finds the last line containing
 * a failure marker and takes the lines up to the next timestamped entry. It hashes that block with
 * SHA-256 and returns a report only when the hash differs from the one saved by
 * `MarkFailureReportQueued`. Callers pass the report's fingerprint to `MarkFailureReportQueued` so
 * the same failure is not offered again. Every file operation swallows exceptions: logging fails
 * silently and report building returns null.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaviRia.Core.Infrastructure;

namespace QuaviRia.App;

internal static class StartupCrashLog
{
    private static readonly string LogPath =
        Path.Combine(LauncherRuntimePaths.LocalAppRoot, "launcher-crash.log");

    private static readonly string ReportStatePath =
        Path.Combine(LauncherRuntimePaths.LocalAppRoot, "launcher-crash-report-state.json");

    /// <summary>
    /// Markers match case-insensitively as substrings. When one line contains several, the first
    /// matching entry in this list becomes the report's Marker.
    /// </summary>
    private static readonly string[] FailureMarkers =
    [
        "DispatcherUnhandledException",
        "AppDomain UnhandledException",
        "MainWindow_Loaded failed",
        "Deferred startup failed"
    ];

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Rotation threshold of 1 MiB and an excerpt cap of 24 Ki characters.
    /// </summary>
    private const long MaxLogBytes = 1024 * 1024;
    private const int MaxFailureExcerptChars = 24 * 1024;

    public static string CurrentPath => LogPath;

    /// <summary>
    /// Each entry starts with a "[yyyy-MM-dd ...]" timestamp, which `LooksLikeTimestampedEntry`
    /// uses to find where a failure block ends. Rotation is checked before writing, so the file can
    /// exceed the limit by one entry.
    /// </summary>
    public static void Append(string message)
    {
        try
        {
            Directory.CreateDirectory(LauncherRuntimePaths.LocalAppRoot);
            RotateIfNeeded();
            File.AppendAllText(
                LogPath,
                $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    public static void Append(string message, Exception exception)
    {
        // Lines from the exception text carry no timestamp, so they stay inside the failure block
        // that starts at the message.
        Append($"{message}{Environment.NewLine}{exception}{Environment.NewLine}");
    }

    public static StartupCrashReport? TryBuildUnreportedFailureReport()
    {
        try
        {
            if (!File.Exists(LogPath))
            {
                return null;
            }

            var lines = File.ReadAllLines(LogPath);
            var markerIndex = FindLastFailureMarkerIndex(lines);
            if (markerIndex < 0)
            {
                return null;
            }

            // The block runs from the marker line up to, but not including, the next timestamped
            // line, or to the end of the file.
            var blockEnd = FindFailureBlockEnd(lines, markerIndex);
            var failureText = string.Join(
                Environment.NewLine,
                lines.Skip(markerIndex).Take(blockEnd - markerIndex));

            if (string.IsNullOrWhiteSpace(failureText))
            {
                return null;
            }

            var fingerprint = ComputeFingerprint(failureText);
            var state = ReadReportState();
            // Compared case-insensitively against the stored fingerprint. A missing state file
            // yields null, which never matches, so the failure counts as unreported.
            if (string.Equals(state?.LastReportedFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var marker = FailureMarkers.FirstOrDefault(markerValue =>
                lines[markerIndex].Contains(markerValue, StringComparison.OrdinalIgnoreCase))
                ?? "startup failure";

            // Long failures keep their last 24 Ki characters, the tail of the block.
            var excerpt = failureText.Length <= MaxFailureExcerptChars
                ? failureText
                : failureText[^MaxFailureExcerptChars..];

            return new StartupCrashReport(
                fingerprint,
                marker,
                File.GetLastWriteTimeUtc(LogPath),
                LogPath,
                excerpt);
        }
        catch
        {
            return null;
        }
    }

    public static void MarkFailureReportQueued(string fingerprint)
    {
        try
        {
            Directory.CreateDirectory(LauncherRuntimePaths.LocalAppRoot);
            var state = new StartupCrashReportState
            {
                LastReportedFingerprint = fingerprint,
                LastReportedAtUtc = DateTimeOffset.UtcNow
            };

            File.WriteAllText(
                ReportStatePath,
                JsonSerializer.Serialize(state, JsonOptions));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only one archive is kept: an existing ".1" file is deleted before the current log is moved
    /// into its place.
    /// </summary>
    private static void RotateIfNeeded()
    {
        try
        {
            var info = new FileInfo(LogPath);
            if (!info.Exists || info.Length < MaxLogBytes)
            {
                return;
            }

            var archivedPath = LogPath + ".1";
            if (File.Exists(archivedPath))
            {
                File.Delete(archivedPath);
            }

            File.Move(LogPath, archivedPath);
        }
        catch
        {
        }
    }

    private static int FindLastFailureMarkerIndex(string[] lines)
    {
        for (var index = lines.Length - 1; index >= 0; index--)
        {
            if (FailureMarkers.Any(marker => lines[index].Contains(marker, StringComparison.OrdinalIgnoreCase)))
            {
                return index;
            }
        }

        return -1;
    }

    private static int FindFailureBlockEnd(string[] lines, int markerIndex)
    {
        for (var index = markerIndex + 1; index < lines.Length; index++)
        {
            if (LooksLikeTimestampedEntry(lines[index]))
            {
                return index;
            }
        }

        return lines.Length;
    }

    /// <summary>
    /// Recognises lines longer than 26 characters that start with '[', four digits and '-', which
    /// is the shape of the prefix `Append` writes.
    /// </summary>
    private static bool LooksLikeTimestampedEntry(string line)
        => line.Length > 26
           && line[0] == '['
           && char.IsDigit(line[1])
           && char.IsDigit(line[2])
           && char.IsDigit(line[3])
           && char.IsDigit(line[4])
           && line[5] == '-';

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, so an identical failure block always yields the
    /// same fingerprint.
    /// </summary>
    private static string ComputeFingerprint(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// A missing, unreadable or malformed state file gives null, which callers treat as nothing
    /// reported yet.
    /// </summary>
    private static StartupCrashReportState? ReadReportState()
    {
        try
        {
            return File.Exists(ReportStatePath)
                ? JsonSerializer.Deserialize<StartupCrashReportState>(File.ReadAllText(ReportStatePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private sealed class StartupCrashReportState
    {
        public string? LastReportedFingerprint { get; set; }
        public DateTimeOffset LastReportedAtUtc { get; set; }
    }
}

internal sealed record StartupCrashReport(
    string Fingerprint,
    string Marker,
    DateTime LastWriteUtc,
    string LogPath,
    string Excerpt);
