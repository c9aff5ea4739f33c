/*
 * Stores one client state record per install as JSON, with one file for each normalized server
 * profile and locale under the launcher's install cache directory, and falls back to an older
 * single file at the launch root. LoadAsync reads whichever file exists and returns it only when
 * its install root, profile and locale match the request. SaveAsync writes the profile file and
 * then removes the older file. DeleteAsync removes only the default profile's file and the older
 * one. Every path and every comparison goes through the same two normalizers, so differently
 * spelled codes reach the same file.
 */
using System.IO;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using Newtonsoft.Json;

namespace QuaviRia.Core.Services;

public sealed class ClientInstallStateService
{
    /// <summary>
    /// Loads install state for the specified server profile, preferring the per-profile file
    /// and falling back to the legacy shared file under root.
    /// </summary>
    public async Task<ClientInstallState?> LoadAsync(GameInstallInfo install, string? serverProfileCode, string? localeCode, CancellationToken cancellationToken = default)
    {
        var profilePath = ResolveStatePath(install, serverProfileCode, localeCode);
        var legacyPath = ResolveLegacyStatePath(install);
        // The older file is used whenever the profile file is missing, including when profilePath
        // is null for a blank launch root. In that case the older path is null as well, and the
        // check below returns null.
        var statePath = !string.IsNullOrWhiteSpace(profilePath) && File.Exists(profilePath)
            ? profilePath
            : legacyPath;

        if (string.IsNullOrWhiteSpace(statePath) || !File.Exists(statePath))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(statePath, cancellationToken);
        var state = JsonConvert.DeserializeObject<ClientInstallState>(json);
        if (state is null)
        {
            return null;
        }

        // All profiles share the older file, so these three checks keep it from being returned for
        // the wrong install, profile or locale. A mismatch is treated as "no state", not as an
        // error.
        if (!string.Equals(state.InstallRootPath, install?.RootPath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The saved code is compared with the normalized request, so a request for "High-Rate"
        // matches a file saved with "rush".
        if (!string.Equals(state.ServerProfileCode, NormalizeServerProfileCode(serverProfileCode), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!string.Equals(state.LocaleCode, NormalizeLocaleCode(localeCode), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return state;
    }

    /// <summary>
    /// Saves install state to the per-profile path and opportunistically removes the
    /// legacy shared file so subsequent loads cannot fall back to stale data.
    /// </summary>
    public async Task SaveAsync(ClientInstallState state, CancellationToken cancellationToken = default)
    {
        // The state's own ServerProfileCode and LocaleCode choose the file. A later LoadAsync
        // finds it only when called with codes that normalize to the same values.
        var path = ResolveStatePath(state.LaunchRootPath, state.ServerProfileCode, state.LocaleCode);
        Directory.CreateDirectory(Path.GetDirectoryName(path) !);

        var json = JsonConvert.SerializeObject(state, Formatting.Indented);
        await File.WriteAllTextAsync(path!, json, cancellationToken);
        // The older file is deleted only after the write succeeds. If the write throws, this line
        // is not reached and the older file remains as a fallback.
        TryDeleteLegacyFile(state.LaunchRootPath, ".lumen-client-state.json");
    }

    private static void TryDeleteLegacyFile(string? launchRootPath, string name)
    {
        if (string.IsNullOrWhiteSpace(launchRootPath))
        {
            return;
        }

        try
        {
            var legacyPath = Path.Combine(launchRootPath, name);
            if (File.Exists(legacyPath))
            {
                File.Delete(legacyPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort cleanup only. Reads already prefer the profile-specific path.
        }
    }

    /// <summary>
    /// Deletes the default profile's state file plus any legacy shared file.
    /// </summary>
    public Task DeleteAsync(GameInstallInfo install, CancellationToken cancellationToken = default)
    {
        // Null codes normalize to "classic" and to the locale NormalizeClientLocale returns for
        // null. Only that profile's file is removed; files saved for other profiles or locales
        // remain.
        var profilePath = ResolveStatePath(install, serverProfileCode: null, localeCode: null);
        if (!string.IsNullOrWhiteSpace(profilePath) && File.Exists(profilePath))
        {
            File.Delete(profilePath);
        }

        var legacyPath = ResolveLegacyStatePath(install);
        if (!string.IsNullOrWhiteSpace(legacyPath) && File.Exists(legacyPath))
        {
            File.Delete(legacyPath);
        }

        return Task.CompletedTask;
    }

    private static string? ResolveStatePath(
        GameInstallInfo install,
        string? serverProfileCode,
        string? localeCode)
    {
        // A null install or a blank launch root gives a null path, which the callers treat as "no
        // file".
        if (install is null || string.IsNullOrWhiteSpace(install.LaunchRootPath))
        {
            return null;
        }

        return ResolveStatePath(install.LaunchRootPath, serverProfileCode, localeCode);
    }

    private static string? ResolveStatePath(
        string? launchRootPath,
        string? serverProfileCode,
        string? localeCode)
    {
        var directory = LauncherRuntimePaths.GetInstallCacheDirectory(
            launchRootPath,
            NormalizeServerProfileCode(serverProfileCode),
            NormalizeLocaleCode(localeCode));
        // Only the directory varies with root, profile and locale; the file name is fixed.
        return Path.Combine(directory, "client-state.json");
    }

    private static string? ResolveLegacyStatePath(GameInstallInfo install)
    {
        if (install is null || string.IsNullOrWhiteSpace(install.LaunchRootPath))
        {
            return null;
        }

        return Path.Combine(install.LaunchRootPath, ".lumen-client-state.json");
    }

    private static string NormalizeServerProfileCode(string? serverProfileCode)
    {
        // Example: " HighRate " trims to "HighRate", which matches case-insensitively and becomes
        // "rush". Null, empty and unrecognized codes all fall through to "classic".
        var normalized = serverProfileCode?.Trim();
        if (string.Equals(normalized, "main", StringComparison.OrdinalIgnoreCase))
        {
            return "main";
        }

        if (string.Equals(normalized, "rush", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "highrate", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "high-rate", StringComparison.OrdinalIgnoreCase))
        {
            return "rush";
        }

        return "classic";
    }

    private static string NormalizeLocaleCode(string? localeCode)
    {
        // Saved files, path building and load checks all use this one normalizer, so they agree on
        // the locale form.
        return RespawnBrand.NormalizeClientLocale(localeCode);
    }
}
