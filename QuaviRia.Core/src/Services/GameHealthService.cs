/*
 * Checks which files from a fixed list of required client files exist under an install's root and
 * totals their sizes. Runs synchronously and returns a completed task.
 */
using System.IO;
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

/// <summary>
/// Checks whether a selected Element client root has the files the current launcher path needs.
/// </summary>
public sealed class GameHealthService
{
    /// <summary>
    /// Paths are relative to RootPath, and the data entries use a Windows backslash.
    /// </summary>
    private static readonly string[] RequiredFiles =
    {
        "elementclient.exe",
        "models.pck",
        "interfaces.pck",
        "sfx.pck",
        @"data\elements.data",
        @"data\gshop.data"
    };

    public Task<GameHealthCheckResult> CheckAsync(GameInstallInfo? install, CancellationToken cancellationToken = default)
    {
        // With no install or a blank root, every required file is reported missing and the present
        // count keeps its default.
        if (install is null || string.IsNullOrWhiteSpace(install.RootPath))
        {
            return Task.FromResult(new GameHealthCheckResult
            {
                MissingFiles = RequiredFiles,
                RequiredFilesExpected = RequiredFiles.Length
            });
        }

        var missing = new List<string>();
        long coreDataBytes = 0;
        int present = 0;
        foreach (var relativePath in RequiredFiles)
        {
            // Cancellation is checked before each file.
            cancellationToken.ThrowIfCancellationRequested();
            var path = Path.Combine(install.RootPath, relativePath);
            if (!File.Exists(path))
            {
                missing.Add(relativePath);
                continue;
            }

            present++;
            // Bytes are summed only for files that exist.
            coreDataBytes += new FileInfo(path).Length;
        }

        return Task.FromResult(new GameHealthCheckResult
        {
            MissingFiles = missing,
            RequiredFilesPresent = present,
            RequiredFilesExpected = RequiredFiles.Length,
            CoreDataBytes = coreDataBytes
        });
    }
}
