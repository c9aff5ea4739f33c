/*
 * Works out where the Element client is installed, or where it should go, and describes each such
 * root as a GameInstallInfo. Callers either ask for a target or ask DiscoverAsync to find valid
 * installs. A target can be the canonical drive folder, a slot folder beside the launcher, or a
 * path derived from a folder the user picked. Found paths pass through NormalizeGameRoot, which
 * climbs from a file or folder looking for elementclient.exe directly or in an element subfolder.
 * CreateInstallInfo then fills in the launch root and optional side files. Slot folder names come
 * from the server profile and locale, and the locale is appended only when it differs from the
 * primary locale.
 */
using System.IO;
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

public sealed class GameDiscoveryService
{
    /// <summary>
    /// Every root check looks for this file name, compared without case, either in the folder
    /// itself or in an element subfolder.
    /// </summary>
    private const string GameExecutableName = "elementclient.exe";

    public GameInstallInfo CreatePortableInstallTarget(string launcherDirectory, string? serverProfileCode = null, string? localeCode = null, string? primaryLocaleCode = null)
    {
        // Targets the canonical drive folder from BuildCanonicalInstallRoot without checking the
        // disk, so the returned info can describe a folder that does not exist yet.
        return CreateInstallInfo(BuildCanonicalInstallRoot(serverProfileCode, localeCode, primaryLocaleCode));
    }

    public string BuildCanonicalInstallRoot(string? serverProfileCode = null, string? localeCode = null, string? primaryLocaleCode = null)
    {
        // Prefer D:\Games when the D: drive is fixed and ready, else C:\Games
        var gamesRoot = ResolvePreferredGamesRoot();
        // Example: profile "high-rate" with a locale equal to the primary one maps to slot Rush,
        // so the result ends in Rush\element under the games root.
        var genericSlot = BuildCanonicalSlotFolderName(serverProfileCode, localeCode, primaryLocaleCode);
        return Path.Combine(gamesRoot, "Respawn", genericSlot, "element");
    }

    /// <summary>
    /// Callers must pass a non-blank folder: blank input finds nothing in the first two steps, and
    /// Path.GetFullPath then throws in the third.
    /// </summary>
    public GameInstallInfo CreateInstallTargetFromFolderSelection(string selectedFolder, string? serverProfileCode = null, string? localeCode = null, string? primaryLocaleCode = null)
    {
        // First: already a game root — take it as is
        var normalized = NormalizeGameRoot(selectedFolder);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return CreateInstallInfo(normalized);
        }

        // Second: a single existing install directly below the selected folder
        var existing = TryResolveSingleNestedExistingInstallRoot(selectedFolder);
        if (!string.IsNullOrWhiteSpace(existing))
        {
            return CreateInstallInfo(existing);
        }

        // Third: derive the target from the selected folder and the slot name
        var chosenPath = Path.GetFullPath(selectedFolder.Trim().Trim('"'));
        var slotName = BuildSlotName(serverProfileCode, localeCode, primaryLocaleCode);
        var chosenName = Path.GetFileName(chosenPath);
        // For a drive root, Directory.GetParent returns null and Path.GetFileName returns an empty
        // name, so only the last branch can apply.
        var parentName = Directory.GetParent(chosenPath)?.Name;
        string targetRoot;

        if (string.Equals(chosenName, "element", StringComparison.OrdinalIgnoreCase))
        {
            // Picked "element" folder itself — that IS the game root
            targetRoot = chosenPath;
        }
        else if (string.Equals(chosenName, slotName, StringComparison.OrdinalIgnoreCase) &&
                 string.Equals(parentName, slotName, StringComparison.OrdinalIgnoreCase))
        {
            // Doubled slot folder like classic\classic — collapse the duplicate
            var doubledSlotParent = Directory.GetParent(chosenPath);
            // Example: with slot classic, picking D:\Picks\classic\classic gives
            // D:\Picks\classic\element. The fallback only runs if the parent lookup returns null.
            targetRoot = doubledSlotParent is not null
                ? Path.Combine(doubledSlotParent.FullName, "element")
                : Path.Combine(chosenPath, "element");
        }
        else if (string.Equals(chosenName, slotName, StringComparison.OrdinalIgnoreCase))
        {
            // Picked the slot folder itself (e.g. classic) — drop into it
            targetRoot = Path.Combine(chosenPath, "element");
        }
        else
        {
            // Any other folder — place the slot and element folders inside it
            targetRoot = Path.Combine(chosenPath, slotName, "element");
        }

        // Example with slot rush-ru: picking D:\Picks gives D:\Picks\rush-ru\element, and picking
        // D:\Picks\element keeps that folder unchanged.
        return CreateInstallInfo(targetRoot);
    }

    /// <summary>
    /// Returns an existing client found around the launcher when the launcher sits strictly inside
    /// that client's launch root. Otherwise it builds a slot\element path under the launcher folder
    /// without touching the disk.
    /// </summary>
    public string BuildPortableInstallRoot(string launcherDirectory, string? serverProfileCode = null, string? localeCode = null, string? primaryLocaleCode = null)
    {
        var launcherPath = Path.GetFullPath(launcherDirectory);
        var embeddedInstallRoot = TryResolveEmbeddedExistingInstallRoot(launcherPath);
        if (!string.IsNullOrWhiteSpace(embeddedInstallRoot))
        {
            return embeddedInstallRoot!;
        }

        var slotName = BuildSlotName(serverProfileCode, localeCode, primaryLocaleCode);
        // The trailing separator is trimmed first because Path.GetFileName returns an empty string
        // for a path ending in a separator. Without the trim, a launcher already in a folder such
        // as ...\rush\ would get a second rush folder.
        if (string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(launcherPath)), slotName, StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(launcherPath, "element");
        }

        return Path.Combine(launcherPath, slotName, "element");
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; cancellation is checked only after the scan
    /// has finished.
    /// </summary>
    public Task<IReadOnlyList<GameInstallInfo>> DiscoverAsync(string? preferredGameRootPath, string? serverProfileCode = null, string? localeCode = null, string? primaryLocaleCode = null, CancellationToken cancellationToken = default)
    {
        // Case-insensitive, so the preferred and canonical roots collapse into one candidate when
        // they name the same folder.
        var candidateRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var launcherDirectory = AppContext.BaseDirectory;
        var normalizedServerProfileCode = NormalizeServerProfileCode(serverProfileCode);
        // Null when no client exists at or above the canonical path. In that case it adds no
        // candidate and no install matches the first sort key.
        var canonicalElementRoot = NormalizeGameRoot(BuildCanonicalInstallRoot(normalizedServerProfileCode, localeCode, primaryLocaleCode));
        var preferredRoot = NormalizeGameRoot(preferredGameRootPath);
        // Both candidates must be added here, before the query below is materialized with ToList.
        AddCandidateRoot(preferredGameRootPath);
        AddCandidateRoot(canonicalElementRoot);

        // Only existing folders whose GameInstallInfo reports IsValid are kept. They are ordered
        // canonical root first, then the caller's preferred root, then a root equal to the
        // launcher's own resolved root, then by path.
        var installs = candidateRoots
            .Where(Directory.Exists)
            .Select(CreateInstallInfo)
            .Where(install => install.IsValid)
            .OrderByDescending(install => string.Equals(install.RootPath, canonicalElementRoot, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(install => string.Equals(install.RootPath, preferredRoot, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(install => string.Equals(install.RootPath, NormalizeGameRoot(launcherDirectory), StringComparison.OrdinalIgnoreCase))
            .ThenBy(install => install.RootPath, StringComparer.OrdinalIgnoreCase)
            .ToList()
            .AsReadOnly();

        // Skips blank paths and paths with no client found at or above them.
        void AddCandidateRoot(string? rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return;
            }

            var normalized = NormalizeGameRoot(rawPath);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                candidateRoots.Add(normalized);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<GameInstallInfo>>(installs);
    }

    /// <summary>
    /// Resolves a path to the folder holding elementclient.exe, or returns null. A direct path to
    /// the executable returns its folder. Otherwise the search starts at the given folder, or at a
    /// file's folder, and walks up through its parents.
    /// </summary>
    public string? NormalizeGameRoot(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return null;
        }

        try
        {
            var normalized = rawPath.Trim().Trim('"');
            if (File.Exists(normalized) &&
                string.Equals(Path.GetFileName(normalized), GameExecutableName, StringComparison.OrdinalIgnoreCase))
            {
                // This early return does not make the path absolute, unlike the climb below, so a
                // relative input yields a relative folder.
                return Path.GetDirectoryName(normalized);
            }

            var currentPath = File.Exists(normalized)
                ? Path.GetDirectoryName(normalized)
                : Directory.Exists(normalized)
                    ? normalized
                    : null;

            if (!string.IsNullOrWhiteSpace(currentPath))
            {
                var directory = new DirectoryInfo(Path.GetFullPath(currentPath));
                // depth runs from 0 to 7, so the start folder and up to seven ancestors are
                // checked; reaching a drive root ends the loop when Parent becomes null.
                for (var depth = 0; directory is not null && depth < 8; depth++, directory = directory.Parent)
                {
                    if (File.Exists(Path.Combine(directory.FullName, GameExecutableName)))
                    {
                        return directory.FullName;
                    }

                    if (string.Equals(directory.Name, "Launch", StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(Path.Combine(directory.FullName, "element", GameExecutableName)))
                    {
                        return Path.Combine(directory.FullName, "element");
                    }

                    // Example: starting at C:\G\X\launcher\bin, neither bin nor launcher holds a
                    // client, then X\element\elementclient.exe matches here and C:\G\X\element is
                    // returned.
                    var nested = Path.Combine(directory.FullName, "element");
                    if (Directory.Exists(nested) && File.Exists(Path.Combine(nested, GameExecutableName)))
                    {
                        return nested;
                    }
                }
            }
        }
        catch
        {
            // Any I/O, permission or path-format error is reported as no root instead of being
            // thrown.
            return null;
        }

        return null;
    }

    /// <summary>
    /// Looks only at the first 80 subfolders of the picked folder, and treats each one as a client
    /// root either itself or through its element subfolder.
    /// </summary>
    private string? TryResolveSingleNestedExistingInstallRoot(string selectedFolder)
    {
        try
        {
            var normalized = Path.GetFullPath(selectedFolder.Trim().Trim('"'));
            if (!Directory.Exists(normalized))
            {
                return null;
            }

            var matches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in Directory.EnumerateDirectories(normalized).Take(80))
            {
                if (File.Exists(Path.Combine(child, GameExecutableName)))
                {
                    matches.Add(child);
                }

                var childElementRoot = Path.Combine(child, "element");
                if (File.Exists(Path.Combine(childElementRoot, GameExecutableName)))
                {
                    matches.Add(childElementRoot);
                }
            }

            // An ambiguous result counts as no answer: zero matches, or two or more distinct
            // roots, both return null so the caller falls back to building a new target.
            return matches.Count == 1 ? matches.First() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// ElementClientPath is always set, even when the file is absent. The patcher, launcher and
    /// currentserver.ini paths stay null unless the file exists. Patcher and launcher are looked up
    /// under the launch root, and currentserver.ini under the client root.
    /// </summary>
    private static GameInstallInfo CreateInstallInfo(string rootPath)
    {
        var fullPath = Path.GetFullPath(rootPath);
        var launchRoot = ResolveLaunchRoot(fullPath);

        return new GameInstallInfo
        {
            RootPath = fullPath,
            LaunchRootPath = launchRoot,
            ElementClientPath = Path.Combine(fullPath, GameExecutableName),
            LegacyPatcherPath = ResolveIfExists(Path.Combine(launchRoot, "patcher", "patcher.exe")),
            LegacyLauncherPath = ResolveIfExists(Path.Combine(launchRoot, "launcher", "Launcher.exe")),
            CurrentServerPath = ResolveIfExists(Path.Combine(fullPath, "userdata", "currentserver.ini")),
            Source = BuildSourceLabel(fullPath, launchRoot)
        };
    }

    /// <summary>
    /// A root folder named element maps to its parent, so D:\Games\X\element gives D:\Games\X; any
    /// other root is its own launch root.
    /// </summary>
    private static string ResolveLaunchRoot(string rootPath)
    {
        var directory = new DirectoryInfo(rootPath);
        if (directory.Name.Equals("element", StringComparison.OrdinalIgnoreCase) && directory.Parent is not null)
        {
            return directory.Parent.FullName;
        }

        return rootPath;
    }

    /// <summary>
    /// Example: launcher D:\G\X\tools finds D:\G\X\element, whose launch root D:\G\X contains the
    /// launcher, so that client root is returned. A launcher at D:\G\X itself is not strictly
    /// inside its launch root and gets null.
    /// </summary>
    private string? TryResolveEmbeddedExistingInstallRoot(string launcherDirectory)
    {
        var normalized = NormalizeGameRoot(launcherDirectory);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        var launcherAnchor = ResolveLaunchRoot(normalized);
        if (!IsPathInside(launcherDirectory, launcherAnchor))
        {
            return null;
        }

        return normalized;
    }

    private static bool IsPathInside(string candidatePath, string containerPath)
    {
        if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(containerPath))
        {
            return false;
        }

        var candidate = Path.GetFullPath(candidatePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var container = Path.GetFullPath(containerPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // Appending the separator keeps D:\G\AB from counting as inside D:\G\A, and a path equal
        // to the container is never inside it.
        return candidate.StartsWith(container + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string? ResolveIfExists(string path)
    {
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The first check is a fixed backslash substring match. Otherwise, a root whose launch root
    /// differs, meaning it is named element and has a parent, counts as launch-style.
    /// </summary>
    private static string BuildSourceLabel(string rootPath, string launchRoot)
    {
        if (rootPath.Contains("Calriza-Assistant\\Launch", StringComparison.OrdinalIgnoreCase))
        {
            return "Workspace sample client";
        }

        if (!string.Equals(rootPath, launchRoot, StringComparison.OrdinalIgnoreCase))
        {
            return "Launch-style install";
        }

        return "Standalone client";
    }

    /// <summary>
    /// Lower-case slot name used for picked-folder and portable targets. Example: profile rush,
    /// normalized locale ru and primary locale en give rush-ru; equal locales give just rush.
    /// </summary>
    private static string BuildSlotName(string? serverProfileCode, string? localeCode, string? primaryLocaleCode)
    {
        var normalizedServerProfile = NormalizeServerProfileCode(serverProfileCode);
        var normalizedLocale = NormalizeLocaleCode(localeCode);
        var normalizedPrimaryLocale = NormalizeLocaleCode(primaryLocaleCode);

        // The default arm covers classic, the only other value NormalizeServerProfileCode returns.
        var profileCode = normalizedServerProfile switch
        {
            "main" => "main",
            "rush" => "rush",
            _ => "classic"
        };

        if (!string.Equals(normalizedLocale, normalizedPrimaryLocale, StringComparison.OrdinalIgnoreCase))
        {
            return $"{profileCode}-{normalizedLocale}";
        }

        return profileCode;
    }

    /// <summary>
    /// Follows the same rules as BuildSlotName but uses the capitalized folder names for the
    /// canonical games root and an upper-cased locale suffix, for example Rush-RU.
    /// </summary>
    private static string BuildCanonicalSlotFolderName(string? serverProfileCode, string? localeCode, string? primaryLocaleCode)
    {
        var normalizedServerProfile = NormalizeServerProfileCode(serverProfileCode);
        var normalizedLocale = NormalizeLocaleCode(localeCode);
        var normalizedPrimaryLocale = NormalizeLocaleCode(primaryLocaleCode);

        var profileCode = normalizedServerProfile switch
        {
            "main" => "Main",
            "rush" => "Rush",
            _ => "JadeDynasty531"
        };

        if (!string.Equals(normalizedLocale, normalizedPrimaryLocale, StringComparison.OrdinalIgnoreCase))
        {
            return $"{profileCode}-{normalizedLocale.ToUpperInvariant()}";
        }

        return profileCode;
    }

    private static string ResolvePreferredGamesRoot()
    {
        // D: drive preference only if it exists, is fixed, and ready
        var driveGames = DriveInfo.GetDrives().FirstOrDefault(drive => drive.Name.StartsWith(@"D:\", StringComparison.OrdinalIgnoreCase));
        // Only the first drive whose name starts with D:\ is considered; an unready or non-fixed
        // D: falls back to C:\Games without any check on C:.
        if (driveGames is { IsReady: true, DriveType: DriveType.Fixed })
        {
            return @"D:\Games";
        }

        return @"C:\Games";
    }

    private static string NormalizeLocaleCode(string? localeCode)
    {
        // Both slot builders compare locale and primary locale only after this shared
        // normalization, so the suffix depends on its output rather than on the raw codes.
        return Infrastructure.RespawnBrand.NormalizeClientLocale(localeCode);
    }

    /// <summary>
    /// Trims the code and ignores case. highrate and high-rate are aliases of rush, and null, blank
    /// or any unknown code becomes classic.
    /// </summary>
    private static string NormalizeServerProfileCode(string? serverProfileCode)
    {
        if (string.Equals(serverProfileCode?.Trim(), "main", StringComparison.OrdinalIgnoreCase))
        {
            return "main";
        }

        if (string.Equals(serverProfileCode?.Trim(), "rush", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(serverProfileCode?.Trim(), "highrate", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(serverProfileCode?.Trim(), "high-rate", StringComparison.OrdinalIgnoreCase))
        {
            return "rush";
        }

        return "classic";
    }
}
