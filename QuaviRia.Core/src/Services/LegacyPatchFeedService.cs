using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

/// <summary>
/// What the installed client itself records about its patch source: the version marker the legacy
/// patcher keeps (config/patcher/version.sw) and the server in element/userdata/currentserver.ini.
/// Nothing is fetched, so the feed never counts as reachable.
/// </summary>
public sealed class LegacyPatchFeedService
{
    public async Task<LegacyPatchFeedInfo> ReadAsync(GameInstallInfo install, CancellationToken cancellationToken = default)
    {
        var configRoot = Path.Combine(install.LaunchRootPath, "config", "patcher");
        var versionPath = Path.Combine(configRoot, "version.sw");
        var localVersion = File.Exists(versionPath) ? (await File.ReadAllTextAsync(versionPath, cancellationToken)).Trim() : string.Empty;
        var server = await PresenceSnapshotService.ReadServerSectionAsync(install.CurrentServerPath, cancellationToken);
        return new LegacyPatchFeedInfo
        {
            ServerLabel = server.GetValueOrDefault("CurrentServer") is { Length: > 0 } label ? label : "Unknown",
            BaseUrl = server.GetValueOrDefault("CurrentServerAddress") ?? string.Empty,
            LocalVersion = localVersion.Length > 0 ? localVersion : "Unknown",
            ConfigRootPath = configRoot
        };
    }
}
