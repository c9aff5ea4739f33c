/*
 * Writes diagnostics for the launcher. It appends timestamped lines to three log files, and it
 * saves or loads an update trace state as indented JSON. Each method catches all exceptions, so no
 * caller ever sees a logging failure. The three public append methods differ only in the target
 * path, and all of them go through AppendLine. AppendLine creates the folder, rotates the file
 * once it has grown to 2 MiB, and then appends. ReadUpdateState returns null when the state file
 * is missing, unreadable or not valid JSON.
 */
using System.IO;
using System.Text.Json;

namespace QuaviRia.Core.Infrastructure;

public static class LauncherDiagnosticsLog
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes. The size is checked before each append, so a file can end
    /// up larger than this by one line.
    /// </summary>
    private const long MaxLogBytes = 2 * 1024 * 1024;

    public static void AppendLauncher(string source, string message)
    {
        AppendLine(LauncherRuntimePaths.LauncherLogPath, source, message);
    }

    public static void AppendLauncherUpdate(string source, string message)
    {
        AppendLine(LauncherRuntimePaths.LauncherUpdateLogPath, source, message);
    }

    public static void AppendUpdater(string source, string message)
    {
        AppendLine(LauncherRuntimePaths.UpdaterLogPath, source, message);
    }

    public static void WriteUpdateState(QuaviRia.Core.Models.LauncherUpdateTraceState state)
    {
        try
        {
            Directory.CreateDirectory(LauncherRuntimePaths.LocalAppRoot);
            // Setting the time changes the caller's object, so the caller also sees the new
            // UpdatedAtUtc after the write.
            state.UpdatedAtUtc = DateTimeOffset.UtcNow;
            File.WriteAllText(
                LauncherRuntimePaths.LauncherUpdateStatePath,
                JsonSerializer.Serialize(state, JsonOptions));
        }
        catch
        {
            // Never let diagnostics break launcher/update flow.
        }
    }

    public static QuaviRia.Core.Models.LauncherUpdateTraceState? ReadUpdateState()
    {
        try
        {
            if (!File.Exists(LauncherRuntimePaths.LauncherUpdateStatePath))
            {
                return null;
            }

            var raw = File.ReadAllText(LauncherRuntimePaths.LauncherUpdateStatePath);
            // A file whose JSON content is the literal null also yields null here.
            return JsonSerializer.Deserialize<QuaviRia.Core.Models.LauncherUpdateTraceState>(raw);
        }
        catch
        {
            return null;
        }
    }

    private static void AppendLine(string path, string source, string message)
    {
        try
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Rotation runs before the append, so the new line goes into a fresh file. If the move
            // fails, the line is still appended to the oversized file.
            RotateIfNeeded(path);

            // The timestamp is local time with its UTC offset, so entries written under different
            // time zones can still be ordered.
            var timestamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");
            File.AppendAllText(path, $"[{timestamp}] [{source}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Never let diagnostics break launcher/update flow.
        }
    }

    private static void RotateIfNeeded(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < MaxLogBytes)
            {
                return;
            }

            // Only one older generation is kept. Any earlier ".1" file is deleted first so that
            // File.Move, which fails when the target exists, can succeed.
            var rotatedPath = path + ".1";
            if (File.Exists(rotatedPath))
            {
                File.Delete(rotatedPath);
            }

            File.Move(path, rotatedPath);
        }
        catch
        {
            // Never let diagnostics break launcher/update flow.
        }
    }
}
