/*
 * Computes every per-user storage location once. The root is LocalApplicationData\RespawnLauncher,
 * unless an environment variable replaces it with a test root. The helper methods turn an install
 * root with a profile and locale, or a feed URL, into a folder or file name. That name is a
 * truncated SHA-256 hex key, so the same normalized inputs always map to the same place.
 */
using System.Security.Cryptography;
using System.Text;

namespace QuaviRia.Core.Infrastructure;

public static class LauncherRuntimePaths
{
    /// <summary>
    /// The variable is read only once, during static initialization. Changing it after first use of
    /// this class has no effect.
    /// </summary>
    private const string TestRootEnvironmentVariable = "QUAVIRIA_TEST_ROOT";

    /// <summary>
    /// Static initializers run in textual order, so this must stay above every property that
    /// combines with it. If LogsRoot came first, it would see null, and Path.Combine would throw,
    /// breaking the whole type.
    /// </summary>
    public static string LocalAppRoot { get; } =
        ResolveLocalAppRoot();

    public static string LogsRoot { get; } =
        Path.Combine(LocalAppRoot, "Logs");

    public static string WebViewUserDataRoot { get; } =
        Path.Combine(LocalAppRoot, "WebView2");

    public static string SettingsPath { get; } =
        Path.Combine(LocalAppRoot, "settings.json");

    public static string AccountVaultPath { get; } =
        Path.Combine(LocalAppRoot, "accounts.json");

    public static string PresenceSessionPath { get; } =
        Path.Combine(LocalAppRoot, "presence-session.json");

    public static string DownloadsRoot { get; } =
        Path.Combine(LocalAppRoot, "Downloads");

    public static string UpdatesRoot { get; } =
        Path.Combine(LocalAppRoot, "Updates");

    public static string ClientStateCacheRoot { get; } =
        Path.Combine(LocalAppRoot, "ClientState");

    public static string PackBridgeRoot { get; } =
        Path.Combine(LocalAppRoot, "PackBridge");

    public static string PatchTransactionsRoot { get; } =
        Path.Combine(LocalAppRoot, "PatchTransactions");

    public static string PatchFileCacheRoot { get; } =
        Path.Combine(LocalAppRoot, "PatchFileCache");

    public static string PatchPlansRoot { get; } =
        Path.Combine(LocalAppRoot, "PatchPlans");

    public static string PatchFeedCacheRoot { get; } =
        Path.Combine(LocalAppRoot, "PatchFeedCache");

    public static string LauncherLogPath { get; } =
        Path.Combine(LogsRoot, "launcher.log");

    public static string LauncherUpdateLogPath { get; } =
        Path.Combine(LogsRoot, "launcher-update.log");

    public static string UpdaterLogPath { get; } =
        Path.Combine(LogsRoot, "launcher-updater.log");

    public static string LauncherUpdateStatePath { get; } =
        Path.Combine(LocalAppRoot, "launcher-update-state.json");

    public static string RemoteDiagnosticsQueuePath { get; } =
        Path.Combine(LocalAppRoot, "remote-diagnostics-queue.json");

    private static string ResolveLocalAppRoot()
    {
        var testRoot = Environment.GetEnvironmentVariable(TestRootEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(testRoot))
        {
            // A relative test root is resolved against the current working directory at the moment
            // of first use.
            return Path.GetFullPath(testRoot.Trim());
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RespawnLauncher");
    }

    /// <summary>
    /// The profile and locale are trimmed and lowercased, so " EU " and "eu" share one cache
    /// folder. The root path keeps its case and only loses trailing separators.
    /// </summary>
    public static string GetInstallCacheDirectory(string launchRootPath, string serverProfileCode, string localeCode)
    {
        var normalizedRoot = NormalizePath(launchRootPath);
        var normalizedServerProfile = NormalizeSegment(serverProfileCode);
        var normalizedLocale = NormalizeSegment(localeCode);
        var cacheKey = ComputeStableHash(normalizedRoot, normalizedServerProfile, normalizedLocale);

        return Path.Combine(
            ClientStateCacheRoot,
            cacheKey);
    }

    public static string GetPackBridgeStageDirectory(string launchRootPath)
    {
        var normalizedRoot = NormalizePath(launchRootPath);
        var key = ComputeStableHash(normalizedRoot);
        return Path.Combine(PackBridgeRoot, key);
    }

    /// <summary>
    /// A null URL is treated as empty. URLs that differ only by surrounding whitespace map to the
    /// same cache file.
    /// </summary>
    public static string GetPatchManifestCachePath(string manifestUrl)
    {
        return Path.Combine(PatchFeedCacheRoot, ComputeStableHash(manifestUrl?.Trim() ?? string.Empty) + "-manifest.json");
    }

    public static string GetPatchVersionCachePath(string versionUrl)
    {
        return Path.Combine(PatchFeedCacheRoot, ComputeStableHash(versionUrl?.Trim() ?? string.Empty) + "-version.json");
    }

    private static string NormalizePath(string value)
    {
        // Trailing separators are trimmed, so "D:\Game\" and "D:\Game" produce the same hash
        // input. A blank value becomes the empty string instead of throwing.
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : Path.GetFullPath(value.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static string NormalizeSegment(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Null values become empty strings and are joined with "|". Only the first 16 of the 32 hash
    /// bytes are kept, giving 32 lowercase hex characters, because Convert.ToHexString emits
    /// uppercase.
    /// </summary>
    private static string ComputeStableHash(params string[] values)
    {
        var raw = string.Join("|", values.Select(static value => value ?? string.Empty));
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes[..16]).ToLowerInvariant();
    }
}
