/*
 * Checks the relative paths listed in a launcher release index, maps them under an install root,
 * and confirms that installed files match their SHA-256 hashes. Parse runs ValidateRelativePath
 * over every listed file. VerifyInstallationAsync goes through ResolvePath for each file, which
 * validates the path again and checks that the full path stays under the root before the file is
 * hashed.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace QuaviRia.Core.Services;

/// <summary>
/// Path rules and the release index (.respawn-release.json) of a launcher package.
/// </summary>
public static class LauncherFileRelease
{
    /// <summary>
    /// Refuses empty, rooted and drive-qualified paths and any "." or ".." segment, with either
    /// separator.
    /// </summary>
    public static void ValidateRelativePath(string relativePath)
    {
        // Both slash characters are tested as a leading character, because on non-Windows systems
        // IsPathRooted treats only '/' as a root. Any colon is refused, which also covers
        // drive-qualified forms such as "C:x" that IsPathRooted does not count as rooted on those
        // systems.
        if (string.IsNullOrWhiteSpace(relativePath)
            || Path.IsPathRooted(relativePath)
            || relativePath.StartsWith('/') || relativePath.StartsWith('\\')
            || relativePath.Contains(':'))
            throw new InvalidDataException($"Unsafe release path: {relativePath}");
        // Splitting on both separators makes "a//b" and a trailing "dir/" yield an empty segment,
        // and those are refused too.
        foreach (var segment in relativePath.Split('/', '\\'))
        {
            if (segment.Length == 0 || segment == "." || segment == "..")
                throw new InvalidDataException($"Unsafe release path: {relativePath}");
        }
    }

    /// <summary>Returns the full path of relativePath under root; throws when it would leave root.</summary>
    public static string ResolvePath(string root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new InvalidDataException("Release root is missing.");
        ValidateRelativePath(relativePath);
        // Trailing separators are trimmed and exactly one is added back, so the prefix test below
        // cannot accept a sibling folder: for root "/game", the prefix is "/game/" and "/game2/x"
        // fails.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
        // Backslashes become '/' so the path splits into folders even where '\' is not a
        // separator.
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath.Replace('\\', '/')));
        // The comparison ignores case, so a root and a path that differ only in letter case still
        // match.
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Release path leaves its root: {relativePath}");
        return fullPath;
    }

    public static LauncherRelease Parse(string json, string version)
    {
        var release = JsonConvert.DeserializeObject<LauncherRelease>(json)
                      ?? throw new InvalidDataException("Invalid release index.");
        // An index without its own version takes the version passed in by the caller.
        if (string.IsNullOrWhiteSpace(release.Version)) release.Version = version;
        foreach (var file in release.Files)
            ValidateRelativePath(file.Path);
        return release;
    }
}

public sealed class LauncherRelease
{
    [JsonProperty("version")]
    public string Version { get; set; } = "";

    [JsonProperty("files")]
    public List<LauncherReleaseFile> Files { get; set; } = new();

    /// <summary>Throws when a listed file is missing or its SHA-256 differs in the target.</summary>
    public async Task VerifyInstallationAsync(string targetDirectory, CancellationToken cancellationToken = default)
    {
        // Files are checked in list order and the check stops at the first failure; an empty list
        // passes.
        foreach (var file in Files)
        {
            var path = LauncherFileRelease.ResolvePath(targetDirectory, file.Path);
            if (!File.Exists(path))
                throw new FileNotFoundException($"Release file is missing after install: {file.Path}", path);
            await using var stream = File.OpenRead(path);
            // ToHexString yields uppercase, and the case-insensitive comparison lets lowercase
            // hashes in the index match.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            if (!actual.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Release file hash mismatch after install: {file.Path}");
        }
    }
}
