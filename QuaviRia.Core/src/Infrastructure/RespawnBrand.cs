/*
 * Holds the launcher's branding, endpoint, file-name and locale constants in one static class,
 * plus a few stateless helpers that read them. Site and API URLs are built by concatenating onto
 * SiteRoot, and client and launcher download URLs onto DistributionRoot, so changing a root moves
 * every URL derived from it. Each current state name has a legacy twin that differs only in its
 * prefix. The helpers classify URLs, match legacy file names and reduce any locale input to one of
 * four supported client codes. None of them keeps state, so they can be called in any order.
 */
namespace QuaviRia.Core.Infrastructure;

/// <summary>
/// Central product constants for the Respawn launcher rebrand.
/// The client, account, and game server contract are unchanged.
/// </summary>
public static class RespawnBrand
{
    public const string ProductName = "Respawn Launcher";
    public const string LogoAsset = "Assets/Respawn/respawn-logo.png";
    public const string LogoSmallAsset = "Assets/Respawn/respawn-logo-24.png";
    public const string IconAsset = "Assets/Respawn/respawn-logo.ico";
    public const string BackdropAsset = "Assets/Respawn/respawn-blood-moon.png";
    public const string ShortName = "Respawn";
    /// <summary>
    /// Lists the four supported locales with en first; each code is a value NormalizeClientLocale
    /// can return and each label is what ClientLocaleLabel returns, so adding a locale means
    /// updating this list, both methods and a manifest and version URL pair. Referring to constants
    /// declared further down works because they are const.
    /// </summary>
    public static readonly (string Code, string Label)[] ClientLocales =
    [
        ("en", "EN"),
        (SecondaryClientLocale, SecondaryClientLabel),
        (RussianClientLocale, RussianClientLabel),
        (VietnameseClientLocale, VietnameseClientLabel)
    ];
    /// <summary>
    /// ClientSet is defined as RealmName, so both always hold the same text.
    /// </summary>
    public const string RealmName = "Jade Dynasty 531";
    public const string ClientSet = RealmName;
    /// <summary>
    /// SiteRoot has no trailing slash, so every derived constant starts its path with a slash.
    /// </summary>
    public const string SiteRoot = "https://portal.example";
    public const string WebsiteBaseUrl = SiteRoot + "/games/jade-dynasty";
    public const string BackendBaseUrl = SiteRoot + "/api/v1/launcher";
    /// <summary>
    /// The login and account URLs keep their trailing slash, and IsAllowedApiUrl compares them
    /// exactly, so a copy without the slash or with a query string appended is rejected.
    /// </summary>
    public const string LauncherLoginUrl = BackendBaseUrl + "/auth/login/";
    public const string LauncherAccountUrl = BackendBaseUrl + "/account/";
    public const string LauncherNewsUrl = BackendBaseUrl + "/news/";
    public const bool LumenAccountModules = false;
    public const string NewsApiUrl = SiteRoot + "/api/v1/news/";
    public const string GameHallUrl = WebsiteBaseUrl + "/";
    public const string RegisterUrl = WebsiteBaseUrl + "/register/";
    public const string AccountUrl = WebsiteBaseUrl + "/account/";
    public const string PatchNotesUrl = WebsiteBaseUrl + "/patch/";
    public const string NewsPageUrl = WebsiteBaseUrl + "/news/";
    public const string GuideUrl = WebsiteBaseUrl + "/guide/";
    public const string SkillsUrl = WebsiteBaseUrl + "/skills/";
    public const string DatabaseUrl = WebsiteBaseUrl + "/database/";
    public const string RankingsUrl = WebsiteBaseUrl + "/top-players/";
    public const string BugTrackerUrl = WebsiteBaseUrl + "/bugs/";
    public const string RulesUrl = WebsiteBaseUrl + "/rules/";

    /// <summary>
    /// This is a separate literal rather than SiteRoot plus a path, so editing SiteRoot does not
    /// move downloads; it ends with a slash, so the appended paths start without one.
    /// </summary>
    public const string DistributionRoot = "https://portal.example/downloads/";
    /// <summary>
    /// Main distribution root first, then the R2 root; the R2 host is listed in
    /// RespawnHostsInLumenZone, so IsLumenHost reports false for this mirror.
    /// </summary>
    public static readonly string[] DefaultMirrorRoots = [DistributionRoot, R2DistributionRoot];
    /// <summary>
    /// The English manifest and version constants carry no locale suffix in their names, while the
    /// other locales add Zh, Ru or Vi.
    /// </summary>
    public const string ClientManifestUrl = DistributionRoot + "jade-dynasty/client/en/manifest.json";
    public const string ClientVersionUrl = DistributionRoot + "jade-dynasty/client/en/version.json";
    public const string SecondaryClientLocale = "zh";
    public const string SecondaryClientLabel = "中文";
    public const string ClientManifestUrlZh = DistributionRoot + "jade-dynasty/client/zh/manifest.json";
    public const string ClientVersionUrlZh = DistributionRoot + "jade-dynasty/client/zh/version.json";
    public const string RussianClientLocale = "ru";
    public const string RussianClientLabel = "Русский";
    public const string ClientManifestUrlRu = DistributionRoot + "jade-dynasty/client/ru/manifest.json";
    public const string ClientVersionUrlRu = DistributionRoot + "jade-dynasty/client/ru/version.json";
    public const string VietnameseClientLocale = "vi";
    public const string VietnameseClientLabel = "Tiếng Việt";
    public const string ClientManifestUrlVi = DistributionRoot + "jade-dynasty/client/vi/manifest.json";
    public const string ClientVersionUrlVi = DistributionRoot + "jade-dynasty/client/vi/version.json";
    public const string LauncherUpdateManifestUrl = DistributionRoot + "launcher/stable/version.json";
    public const string R2DistributionRoot = "https://files.zone.example/";
    public const string LocalAppFolderName = "RespawnLauncher";
    public const string GamesFolderName = "Respawn";
    public const bool AdoptClientsNearLauncher = false;
    public const string GameLaunchArguments = "console:1";
    public const bool Prefer64BitClientByDefault = true;
    /// <summary>
    /// The Local\ prefix puts the named mutex in the current session's namespace, so the
    /// single-instance check applies per user session.
    /// </summary>
    public const string SingleInstanceMutexName = @"Local\RespawnLauncher.App";
    public const string AppExecutableName = "Respawn.exe";
    public const string UpdaterExecutableName = "Respawn.Updater.exe";
    public const string PresenceExecutableName = "Respawn.Presence.exe";
    public const string OverlayExecutableName = "Respawn.Overlay.exe";
    public const string PackBridgeExecutableName = "Respawn.PackBridge.exe";
    public const string UpdaterLogFileName = "Respawn.updater.log";
    public const string LegacyAppExecutableName = "QuaviRia.App.exe";
    public const string UpdaterTempFolderName = "RespawnLauncherUpdater";
    /// <summary>
    /// Every StatePrefix name below is paired with a LegacyStatePrefix name whose suffix is typed
    /// separately, so a suffix change must be made in both; RespawnStateFiles takes such name and
    /// legacy-name pairs.
    /// </summary>
    public const string StatePrefix = ".respawn-";
    public const string LegacyStatePrefix = ".lumen-";
    public const string ReleaseIndexName = StatePrefix + "release.json";
    public const string LegacyReleaseIndexName = LegacyStatePrefix + "release.json";
    public const string UpdateJournalFolderName = StatePrefix + "update";
    public const string LegacyUpdateJournalFolderName = LegacyStatePrefix + "update";
    public const string VerifiedFilesIndexName = StatePrefix + "verified-files.json";
    public const string LegacyVerifiedFilesIndexName = LegacyStatePrefix + "verified-files.json";
    /// <summary>
    /// Ends with a dot because it is a prefix that a further name is appended to, not a complete
    /// file name.
    /// </summary>
    public const string ClientRepairMarkerPrefix = StatePrefix + "client-repair.";
    public const string LegacyClientRepairMarkerPrefix = LegacyStatePrefix + "client-repair.";
    public const string PackBridgeSandboxFolderName = StatePrefix + "packbridge-isolated";
    public const string LegacyPackBridgeSandboxFolderName = LegacyStatePrefix + "packbridge-isolated";
    public const string DiscordApplicationId = "";

    /// <summary>
    /// Entries are bare file names, unlike the nested .support paths in LegacyInstallFiles, and
    /// IsLegacyHandoffFile matches only these exact strings.
    /// </summary>
    public static readonly string[] LegacyHandoffFiles =
    [
        "QuaviRia.App.exe",
        "QuaviRia.App.runtimeconfig.json",
        "QuaviRia.App.deps.json",
        "Respawn.LegacyHandoff.dll"
    ];

    /// <summary>
    /// Names carry no .exe extension, unlike the ExecutableName constants; Respawn is the app
    /// executable's name without it, and the QuaviRia entries cover the legacy processes.
    /// </summary>
    public static readonly string[] CompanionProcessNames =
    [
        "Respawn.Presence",
        "Respawn.Overlay",
        "Respawn",
        "QuaviRia.Presence",
        "QuaviRia.Overlay",
        "QuaviRia.App"
    ];

    /// <summary>
    /// Matches whole relative paths, ignoring only case; separators are not normalized, so
    /// "sub\QuaviRia.App.exe" does not match.
    /// </summary>
    public static bool IsLegacyHandoffFile(string relativePath) =>
        LegacyHandoffFiles.Contains(relativePath, StringComparer.OrdinalIgnoreCase);

    /// <summary>Files that must never be left active in the Respawn install.</summary>
    public static readonly string[] LegacyInstallFiles =
    [
        LegacyAppExecutableName,
        "QuaviRia.App.dll",
        "QuaviRia.App.pdb",
        "QuaviRia.App.deps.json",
        "QuaviRia.App.runtimeconfig.json",
        "QuaviRia.Core.dll",
        "QuaviRia.Core.pdb",
        "QuaviRia.Presence.exe",
        "QuaviRia.Updater.exe",
        "QuaviRia.updater.log",
        "Respawn.LegacyHandoff.dll",
        ".support/QuaviRia.Presence.exe",
        ".support/QuaviRia.Overlay.exe",
        ".support/QuaviRia.Updater.exe",
        ".support/updater/QuaviRia.Updater.exe",
        ".support/packbridge/QuaviRia.PackBridge.exe",
        ".support/packbridge/QuaviRia.PackBridge.dll",
        ".support/packbridge/QuaviRia.PackBridge.pdb",
        ".support/packbridge/QuaviRia.PackBridge.deps.json",
        ".support/packbridge/QuaviRia.PackBridge.runtimeconfig.json"
    ];

    /// <summary>True for Lumen infrastructure (account, catalog, mirrors) — never Respawn accounts.</summary>
    public static bool IsLumenHost(string? url)
    {
        // Trimming first lets padded input parse; a null, blank or relative value fails the
        // absolute parse and is reported as not Lumen.
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        // The comparisons below are ordinal, so lower-casing the host here is what makes them
        // case-insensitive.
        var host = uri.Host.ToLowerInvariant();
        // The exclusion list is checked before the zone rules because its hosts would otherwise
        // match the subdomain suffix below and be classed as Lumen.
        if (Array.IndexOf(RespawnHostsInLumenZone, host) >= 0)
        {
            return false;
        }

        // Matches the bare zone domain, any subdomain of it, or any host containing lumen-jd-
        // anywhere; the leading dot in the suffix keeps a host that merely ends in the same
        // letters, without a dot, from matching.
        return host == "zone.example"
               || host.EndsWith(".zone.example", StringComparison.Ordinal)
               || host.Contains("lumen-jd-", StringComparison.Ordinal);
    }

    /// <summary>Respawn API URLs allowed by the launcher client.</summary>
    public static bool IsAllowedApiUrl(string url) =>
        url.StartsWith(NewsApiUrl, StringComparison.OrdinalIgnoreCase)
        || url.StartsWith(LauncherNewsUrl, StringComparison.OrdinalIgnoreCase)
        || string.Equals(url, LauncherLoginUrl, StringComparison.OrdinalIgnoreCase)
        || string.Equals(url, LauncherAccountUrl, StringComparison.OrdinalIgnoreCase);

    /// <summary>Lumen content that has no place in the Respawn distribution.</summary>
    public static readonly string[] RemovedLumenAssetFolders =
    [
        "Assets/Identity",
        "Assets/Catalog",
        "Assets/Lottery",
        "Assets/Offers"
    ];

    /// <summary>
    /// Single files removed alongside the folders above; like them, paths are relative and use
    /// forward slashes.
    /// </summary>
    public static readonly string[] RemovedLumenAssetFiles =
    [
        "Assets/Backgrounds/game-hall-immersive.png"
    ];

    /// <summary>Respawn hosts that live inside the Lumen owned zone but are not account API.</summary>
    public static readonly string[] RespawnHostsInLumenZone =
    [
        "files.zone.example"
    ];

    /// <summary>
    /// Trims the input and compares it case-insensitively with the three non-English codes,
    /// returning the lower-case constant; null, empty, unknown or region-tagged input falls back to
    /// en, so " RU " gives ru but "ru-RU" gives en.
    /// </summary>
    public static string NormalizeClientLocale(string? localeCode)
    {
        var code = localeCode?.Trim();
        if (string.Equals(code, SecondaryClientLocale, StringComparison.OrdinalIgnoreCase))
        {
            return SecondaryClientLocale;
        }

        if (string.Equals(code, RussianClientLocale, StringComparison.OrdinalIgnoreCase))
        {
            return RussianClientLocale;
        }

        if (string.Equals(code, VietnameseClientLocale, StringComparison.OrdinalIgnoreCase))
        {
            return VietnameseClientLocale;
        }

        return "en";
    }

    /// <summary>
    /// Normalizes first, so the switch only ever sees the four canonical codes; the default arm
    /// covers en and therefore every unrecognized input, returning the same EN label used in
    /// ClientLocales.
    /// </summary>
    public static string ClientLocaleLabel(string? localeCode) =>
        NormalizeClientLocale(localeCode) switch
        {
            SecondaryClientLocale => SecondaryClientLabel,
            RussianClientLocale => RussianClientLabel,
            VietnameseClientLocale => VietnameseClientLabel,
            _ => "EN"
        };
}
