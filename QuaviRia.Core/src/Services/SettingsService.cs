/*
 * Loads and saves LauncherSettings as indented JSON at a fixed path taken from
 * LauncherRuntimePaths. Loading does not trust the stored object: it builds a new one field by
 * field. Strings are trimmed or replaced by defaults, volumes are clamped, and distribution URLs
 * that RespawnBrand.IsLumenHost flags are swapped for defaults. Some fields always come from
 * defaults, and the profile/locale game-root map is rebuilt with the legacy single-path fields
 * merged in. The cleaned mirror list is then registered with DistributionMirrors. Saving writes
 * the given object unchanged, so the cleanup only takes effect on the next load.
 */
using QuaviRia.Core.Models;
using QuaviRia.Core.Infrastructure;
using Newtonsoft.Json;

namespace QuaviRia.Core.Services;

public sealed class SettingsService
{
    /// <summary>
    /// Both paths are read once when the type is initialised.
    /// </summary>
    private static readonly string SettingsDirectory = LauncherRuntimePaths.LocalAppRoot;
    private static readonly string SettingsPath = LauncherRuntimePaths.SettingsPath;

    public async Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file yields plain defaults, and no mirrors are registered.
        if (!File.Exists(SettingsPath))
            return new LauncherSettings();

        await using var stream = File.OpenRead(SettingsPath);
        using var reader = new StreamReader(stream);
        var json = await reader.ReadToEndAsync(cancellationToken);
        // Empty or "null" content deserializes to null, which Normalize turns into defaults.
        // Malformed JSON throws from Newtonsoft, and nothing here catches it.
        var parsed = JsonConvert.DeserializeObject<LauncherSettings>(json);

        var normalized = Normalize(parsed);
        // Only the deduplicated list of at most 16 roots produced by Normalize reaches
        // DistributionMirrors.
        DistributionMirrors.AddConfiguredRoots(normalized.MirrorBaseUrls);
        return normalized;
    }

    public async Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken = default)
    {
        // Needed on first run so the write below has a directory; it does nothing if the directory
        // exists.
        Directory.CreateDirectory(SettingsDirectory);
        var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
        await File.WriteAllTextAsync(SettingsPath, json, cancellationToken);
    }

    /// <summary>
    /// WebsiteBaseUrl, BackendBaseUrl, DiscordApplicationId and PrimaryClientLocaleCode always come
    /// from defaults, and the Main/HighRate URL fields are always cleared to null. A UiLanguage
    /// outside the eight listed codes becomes "en". A missing UiMusicVolume takes the stored
    /// UiSoundVolume, so null music with sound 0.4 gives 0.4. The two legacy root paths are
    /// re-derived from the rebuilt map.
    /// </summary>
    private static LauncherSettings Normalize(LauncherSettings? parsed)
    {
        var defaults = new LauncherSettings();
        if (parsed is null)
            return defaults;

        return new LauncherSettings
        {
            SelectedServerProfileCode = CoalesceServerProfileCode(parsed.SelectedServerProfileCode, defaults.SelectedServerProfileCode),
            SelectedClientLocaleCode = NormalizeLocaleCode(parsed.SelectedClientLocaleCode),
            UiLanguage = parsed.UiLanguage is "en" or "ru" or "es" or "de" or "zh" or "pt" or "vi" or "fr"
                ? parsed.UiLanguage
                : "en",
            PrimaryClientLocaleCode = defaults.PrimaryClientLocaleCode,
            PreferredGameRootPath = ResolveClassicPreferredRoot(parsed, "en"),
            PreferredGameRootPathRu = ResolveClassicPreferredRoot(parsed, "zh"),
            PreferredGameRoots = NormalizePreferredGameRoots(parsed),
            WebsiteBaseUrl = defaults.WebsiteBaseUrl,
            BackendBaseUrl = defaults.BackendBaseUrl,
            ProcessName = Coalesce(parsed.ProcessName, defaults.ProcessName),
            Use64BitClient = parsed.Use64BitClient,
            OverlayDefaultRoute = Coalesce(parsed.OverlayDefaultRoute, defaults.OverlayDefaultRoute),
            LauncherHomeRoute = Coalesce(parsed.LauncherHomeRoute, defaults.LauncherHomeRoute),
            DiscordApplicationId = defaults.DiscordApplicationId,
            DiscordLargeImageKey = Coalesce(parsed.DiscordLargeImageKey, defaults.DiscordLargeImageKey),
            DiscordWebsiteButtonLabel = Coalesce(parsed.DiscordWebsiteButtonLabel, defaults.DiscordWebsiteButtonLabel),
            DiscordSecondaryButtonLabel = Coalesce(parsed.DiscordSecondaryButtonLabel, defaults.DiscordSecondaryButtonLabel),
            DiscordSecondaryButtonUrl = Coalesce(parsed.DiscordSecondaryButtonUrl, defaults.DiscordSecondaryButtonUrl),
            StartOverlayWithGame = parsed.StartOverlayWithGame,
            StartPresenceWithGame = parsed.StartPresenceWithGame,
            UseStaticBackground = parsed.UseStaticBackground,
            CloseButtonToTray = parsed.CloseButtonToTray,
            CreateDesktopShortcut = parsed.CreateDesktopShortcut,
            PauseBackgroundWhenInactive = parsed.PauseBackgroundWhenInactive,
            UiSoundVolume = NormalizeVolume(parsed.UiSoundVolume, defaults.UiSoundVolume),
            UiMusicEnabled = parsed.UiMusicEnabled,
            UiMusicVolume = NormalizeVolume(parsed.UiMusicVolume ?? parsed.UiSoundVolume, defaults.UiSoundVolume),
            SkipGameLoginScreen = parsed.SkipGameLoginScreen,
            ForceGameLogin = parsed.ForceGameLogin,
            JsonManifestUrl = MigrateLegacyDistributionUrl(parsed.JsonManifestUrl, defaults.JsonManifestUrl),
            JsonVersionUrl = MigrateLegacyDistributionUrl(parsed.JsonVersionUrl, defaults.JsonVersionUrl),
            JsonManifestUrlRu = MigrateLegacyDistributionUrl(parsed.JsonManifestUrlRu, defaults.JsonManifestUrlRu),
            JsonVersionUrlRu = MigrateLegacyDistributionUrl(parsed.JsonVersionUrlRu, defaults.JsonVersionUrlRu),
            JsonManifestUrlRussian = MigrateLegacyDistributionUrl(parsed.JsonManifestUrlRussian, defaults.JsonManifestUrlRussian),
            JsonVersionUrlRussian = MigrateLegacyDistributionUrl(parsed.JsonVersionUrlRussian, defaults.JsonVersionUrlRussian),
            JsonManifestUrlVietnamese = MigrateLegacyDistributionUrl(parsed.JsonManifestUrlVietnamese, defaults.JsonManifestUrlVietnamese),
            JsonVersionUrlVietnamese = MigrateLegacyDistributionUrl(parsed.JsonVersionUrlVietnamese, defaults.JsonVersionUrlVietnamese),
            JsonManifestUrlMain = null,
            JsonVersionUrlMain = null,
            JsonManifestUrlMainRu = null,
            JsonVersionUrlMainRu = null,
            JsonManifestUrlHighRate = null,
            JsonVersionUrlHighRate = null,
            JsonManifestUrlHighRateRu = null,
            JsonVersionUrlHighRateRu = null,
            LauncherUpdateManifestUrl = MigrateLegacyDistributionUrl(parsed.LauncherUpdateManifestUrl, defaults.LauncherUpdateManifestUrl),
            LauncherReleaseChannel = Coalesce(parsed.LauncherReleaseChannel, defaults.LauncherReleaseChannel),
            MirrorBaseUrls = NormalizeMirrorRoots(parsed.MirrorBaseUrls)
        };
    }

    /// <summary>
    /// The result is case-insensitive. Blank paths are dropped and keys are normalized, so when two
    /// raw keys normalize to the same key, the later one wins. The legacy fields fill a slot only
    /// when the map has no entry for it.
    /// </summary>
    private static Dictionary<string, string> NormalizePreferredGameRoots(LauncherSettings parsed)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in parsed.PreferredGameRoots ?? new Dictionary<string, string>())
        {
            if (string.IsNullOrWhiteSpace(pair.Value))
                continue;

            var normalizedKey = NormalizeProfileLocaleKey(pair.Key);
            result[normalizedKey] = pair.Value.Trim();
        }

        MergeLegacyPreferredRoot(result, "classic", "en", parsed.PreferredGameRootPath);
        MergeLegacyPreferredRoot(result, "classic", "zh", parsed.PreferredGameRootPathRu);
        return result;
    }

    /// <summary>
    /// Rebuilds the whole map and reads the entry under the key built from "classic" and the given
    /// locale, or returns null if there is none.
    /// </summary>
    private static string? ResolveClassicPreferredRoot(LauncherSettings parsed, string localeCode)
    {
        var roots = NormalizePreferredGameRoots(parsed);
        return roots.TryGetValue(BuildProfileLocaleKey("classic", localeCode), out var path) ? path : null;
    }

    private static void MergeLegacyPreferredRoot(
        IDictionary<string, string> target,
        string serverProfileCode,
        string localeCode,
        string? rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            return;

        var key = BuildProfileLocaleKey(serverProfileCode, localeCode);
        if (!target.ContainsKey(key))
            target[key] = rootPath.Trim();
    }

    private static string NormalizeProfileLocaleKey(string rawKey)
    {
        // "main : en" splits into two trimmed parts and keeps its profile and locale. "classic"
        // alone, or "a:b:c", has the wrong part count and is filed under the classic/en key.
        var parts = rawKey.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 2
            ? BuildProfileLocaleKey(parts[0], parts[1])
            : BuildProfileLocaleKey("classic", "en");
    }

    private static string BuildProfileLocaleKey(string serverProfileCode, string localeCode)
    {
        return $"{NormalizeServerProfileCode(serverProfileCode)}:{NormalizeLocaleCode(localeCode)}";
    }

    /// <summary>
    /// Compares case-insensitively without lowercasing. "main" maps to main; "rush", "highrate" and
    /// "high-rate" map to rush; everything else, including null, maps to classic.
    /// </summary>
    private static string NormalizeServerProfileCode(string? serverProfileCode)
    {
        return serverProfileCode?.Trim() switch
        {
            _ when string.Equals(serverProfileCode?.Trim(), "main", StringComparison.OrdinalIgnoreCase) => "main",
            _ when string.Equals(serverProfileCode?.Trim(), "rush", StringComparison.OrdinalIgnoreCase)
                || string.Equals(serverProfileCode?.Trim(), "highrate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(serverProfileCode?.Trim(), "high-rate", StringComparison.OrdinalIgnoreCase) => "rush",
            _ => "classic"
        };
    }

    private static string NormalizeLocaleCode(string? localeCode)
    {
        return RespawnBrand.NormalizeClientLocale(localeCode);
    }

    private static string CoalesceServerProfileCode(string? value, string? fallback)
    {
        var normalized = NormalizeServerProfileCode(value);
        return string.IsNullOrWhiteSpace(normalized) ? fallback ?? "classic" : normalized;
    }

    /// <summary>
    /// "  main  " becomes "main"; null or whitespace becomes the fallback, or "" when the fallback
    /// is null too.
    /// </summary>
    private static string Coalesce(string? value, string? fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback ?? string.Empty : value.Trim();
    }

    /// <summary>
    /// The URL is coalesced first. If RespawnBrand.IsLumenHost accepts the result, the raw fallback
    /// replaces it.
    /// </summary>
    private static string MigrateLegacyDistributionUrl(string? value, string? fallback)
    {
        var result = Coalesce(value, fallback);
        return RespawnBrand.IsLumenHost(result) ? fallback ?? string.Empty : result;
    }

    /// <summary>
    /// Each root goes through DistributionMirrors.NormalizeRoot, and OfType drops null results. The
    /// first of any case-insensitive duplicates is kept, order is preserved, and the list stops at
    /// 16 entries.
    /// </summary>
    private static List<string> NormalizeMirrorRoots(IEnumerable<string>? roots)
    {
        return (roots ?? [])
            .Select(DistributionMirrors.NormalizeRoot)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(16)
            .ToList();
    }

    /// <summary>
    /// 1.5 becomes 1 and -0.2 becomes 0. NaN or an infinity uses the fallback, which is clamped to
    /// 0..1 as well.
    /// </summary>
    private static double NormalizeVolume(double value, double fallback)
    {
        return double.IsNaN(value) || double.IsInfinity(value)
            ? Math.Clamp(fallback, 0, 1)
            : Math.Clamp(value, 0, 1);
    }
}
