using System.Diagnostics;
using System.IO;
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

/// <summary>
/// Reads whether the game runs from the install (the earliest started process of that name whose
/// executable lies in the install, or any of that name when there is no install) and the realm
/// from the install's currentserver.ini. Anything not found keeps PresenceSnapshot's defaults.
/// </summary>
public sealed class PresenceSnapshotService
{
    public async Task<PresenceSnapshot> CaptureAsync(GameInstallInfo? install, string? processName, CancellationToken cancellationToken = default)
    {
        var name = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(processName) ? install?.ElementClientPath : processName.Trim());
        var installRoot = string.IsNullOrWhiteSpace(install?.RootPath) ? null : Path.GetFullPath(install.RootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        (int Id, DateTime StartedAt)? game = null;
        foreach (var process in string.IsNullOrWhiteSpace(name) ? Array.Empty<Process>() : Process.GetProcessesByName(name))
        {
            using (process)
            {
                try
                {
                    // MainModule and StartTime throw for processes that exited or belong to
                    // another user; those are skipped.
                    if (installRoot is not null && process.MainModule?.FileName.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase) != true)
                        continue;
                    if (game is null || process.StartTime < game.Value.StartedAt)
                        game = (process.Id, process.StartTime);
                }
                catch
                {
                }
            }
        }

        var server = await ReadServerSectionAsync(install?.CurrentServerPath, cancellationToken);
        return new PresenceSnapshot
        {
            IsGameRunning = game is not null,
            ProcessId = game?.Id,
            StartedAt = game?.StartedAt,
            RealmName = string.IsNullOrWhiteSpace(server.GetValueOrDefault("CurrentServer")) ? new PresenceSnapshot().RealmName : server["CurrentServer"],
            Address = server.GetValueOrDefault("CurrentServerAddress") ?? string.Empty
        };
    }

    /// <summary>The [Server] section of currentserver.ini; empty when the file is missing.</summary>
    internal static async Task<Dictionary<string, string>> ReadServerSectionAsync(string? path, CancellationToken cancellationToken)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return values;

        string? section = null;
        foreach (var rawLine in await File.ReadAllLinesAsync(path, cancellationToken))
        {
            var line = rawLine.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = line[1..^1].Trim();
            else if (string.Equals(section, "Server", StringComparison.OrdinalIgnoreCase) && line.IndexOf('=') is > 0 and var equals)
                values[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }

        return values;
    }
}
