/*
 * Keeps the verified manifest snapshot for each install as JSON, one file per normalized server
 * profile and locale in the launcher's install cache, with an older shared file at the launch root
 * used as a fallback. Loading picks the profile file when it exists, otherwise the shared one. It
 * rejects any snapshot whose install root, profile or locale differs from the request, and it
 * guarantees a non-null FileHashes map. Saving writes the profile file first and then tries to
 * remove the shared one, so later loads stop falling back to it.
 */
using System.IO;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using Newtonsoft.Json;

namespace QuaviRia.Core.Services;

public sealed class ClientManifestSnapshotService
{
    /// <summary>
    /// Loads the verified manifest snapshot for the specified server profile. Falls back
    /// to the legacy shared snapshot path if no profile-specific one exists.
    /// </summary>
    public async Task<ClientManifestSnapshot?> LoadAsync(
        GameInstallInfo install,
        string? serverProfileCode,
        string? localeCode,
        CancellationToken cancellationToken = default)
    {
        var profilePath = ResolveSnapshotPath(install, serverProfileCode, localeCode);
        var legacyPath = ResolveLegacySnapshotPath(install);
        // When profilePath is null (no install or a blank launch root), the older path is also
        // null, and the existence check below returns null.
        var snapshotPath = !string.IsNullOrWhiteSpace(profilePath) && File.Exists(profilePath)
            ? profilePath
            : legacyPath;

        if (string.IsNullOrWhiteSpace(snapshotPath) || !File.Exists(snapshotPath))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(snapshotPath, cancellationToken);
        // Deserialization yields null for JSON text "null". Malformed JSON or a failed read throws
        // to the caller instead of returning null.
        var snapshot = JsonConvert.DeserializeObject<ClientManifestSnapshot>(json);
        if (snapshot is null)
        {
            return null;
        }

        // The install root check compares against RootPath, while the file locations are built
        // from LaunchRootPath. A snapshot found under one launch root can still be rejected here
        // if it records a different install root.
        if (!string.Equals(snapshot.InstallRootPath, install?.RootPath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // This check matters most for the shared fallback file, which may hold a snapshot written
        // for another profile; such a snapshot is discarded rather than returned.
        if (!string.Equals(snapshot.ServerProfileCode, NormalizeServerProfileCode(serverProfileCode), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!string.Equals(snapshot.LocaleCode, NormalizeLocaleCode(localeCode), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // If deserialization leaves FileHashes null, an empty map is put in its place. Callers can
        // then look up file hashes without null checks, and an empty map means no recorded hashes.
        snapshot.FileHashes ??= new Dictionary<string, string>();
        return snapshot;
    }

    /// <summary>
    /// Saves the verified manifest snapshot into the per-profile path. Also opportunistically
    /// deletes the legacy shared snapshot file so subsequent loads cannot fall back to it.
    /// </summary>
    public async Task SaveAsync(ClientManifestSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        // The target path comes from the snapshot's own fields. A snapshot saved with profile
        // "highrate" lands in the "rush" directory, the same place a load for "rush" looks.
        var path = ResolveSnapshotPath(snapshot.LaunchRootPath, snapshot.ServerProfileCode, snapshot.LocaleCode);
        Directory.CreateDirectory(Path.GetDirectoryName(path) !);
        var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
        await File.WriteAllTextAsync(path!, json, cancellationToken);
        // The cleanup runs only after a successful write, so a failed write leaves the older
        // snapshot in place as a fallback.
        TryDeleteLegacyFile(snapshot.LaunchRootPath, ".lumen-manifest-snapshot.json");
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
            // Best effort migration cleanup only. Reads already prefer the profile-specific path.
        }
    }

    /// <summary>
    /// Deletes the default profile's snapshot file plus any legacy shared file.
    /// </summary>
    public Task DeleteAsync(GameInstallInfo install, CancellationToken cancellationToken = default)
    {
        // Passing null codes targets the "classic" profile with the default locale. Snapshots for
        // "main", "rush" or other locales are left on disk.
        var profilePath = ResolveSnapshotPath(install, serverProfileCode: null, localeCode: null);
        if (!string.IsNullOrWhiteSpace(profilePath) && File.Exists(profilePath))
        {
            File.Delete(profilePath);
        }

        var legacyPath = ResolveLegacySnapshotPath(install);
        if (!string.IsNullOrWhiteSpace(legacyPath) && File.Exists(legacyPath))
        {
            File.Delete(legacyPath);
        }

        return Task.CompletedTask;
    }

    private static string? ResolveSnapshotPath(
        GameInstallInfo install,
        string? serverProfileCode,
        string? localeCode)
    {
        if (install is null || string.IsNullOrWhiteSpace(install.LaunchRootPath))
        {
            return null;
        }

        return ResolveSnapshotPath(install.LaunchRootPath, serverProfileCode, localeCode);
    }

    private static string? ResolveSnapshotPath(
        string? launchRootPath,
        string? serverProfileCode,
        string? localeCode)
    {
        var directory = LauncherRuntimePaths.GetInstallCacheDirectory(
            launchRootPath,
            NormalizeServerProfileCode(serverProfileCode),
            NormalizeLocaleCode(localeCode));
        // The file name is fixed; LauncherRuntimePaths decides the directory layout.
        return Path.Combine(directory, "manifest-snapshot.json");
    }

    private static string? ResolveLegacySnapshotPath(GameInstallInfo install)
    {
        if (install is null || string.IsNullOrWhiteSpace(install.LaunchRootPath))
        {
            return null;
        }

        return Path.Combine(install.LaunchRootPath, ".lumen-manifest-snapshot.json");
    }

    private static string NormalizeServerProfileCode(string? serverProfileCode)
    {
        // Example: "Main" returns "main", and "rush", "highrate" and "high-rate" all return
        // "rush". Any other input, including null, returns "classic", so an unknown code shares
        // the classic file.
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
        return RespawnBrand.NormalizeClientLocale(localeCode);
    }
}
