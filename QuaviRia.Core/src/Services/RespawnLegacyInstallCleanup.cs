using System.Diagnostics;
using QuaviRia.Core.Infrastructure;

namespace QuaviRia.Core.Services;

/// <summary>
/// Removes the files and Lumen assets that must not stay in a Respawn install. Runs unawaited at
/// startup, so it never throws: each failure is logged and the rest goes on, until the time limit
/// stops it.
/// </summary>
public static class RespawnLegacyInstallCleanup
{
    public static Task RunAsync(TimeSpan limit, string? launcherDirectory = null) => Task.Run(() =>
    {
        var root = launcherDirectory ?? AppContext.BaseDirectory;
        var watch = Stopwatch.StartNew();
        foreach (var relativePath in RespawnBrand.LegacyInstallFiles.Concat(RespawnBrand.RemovedLumenAssetFiles).Concat(RespawnBrand.RemovedLumenAssetFolders))
        {
            if (watch.Elapsed >= limit)
            {
                LauncherDiagnosticsLog.AppendLauncher("LegacyCleanup", $"Stopped at its {limit.TotalSeconds:0.#} s limit before {relativePath}.");
                return;
            }

            try
            {
                var path = Path.Combine(root, relativePath);
                if (File.Exists(path))
                    File.Delete(path);
                else if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
                else
                    continue;
                LauncherDiagnosticsLog.AppendLauncher("LegacyCleanup", "Removed " + relativePath);
            }
            catch (Exception ex)
            {
                LauncherDiagnosticsLog.AppendLauncher("LegacyCleanup", $"Could not remove {relativePath}: {ex.Message}");
            }
        }
    });
}
