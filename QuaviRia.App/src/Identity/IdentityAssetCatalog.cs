/*
 * Resolves packaged identity artwork (border frames and portraits) to a file path only when the
 * file's SHA-256 matches the hash listed for it in an embedded JSON manifest. The manifest is read
 * once into Hashes, and each check's outcome is cached in Validated, so later calls for the same
 * file skip re-hashing.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuaviRia.App.Identity;

/// <summary>Manifest lookup that verifies each packaged bitmap before allowing use.</summary>
public static class IdentityAssetCatalog
{
    private static readonly IReadOnlyDictionary<string, string> Hashes = Load();
    /// <summary>
    /// Keyed by full path, compared case-insensitively; an empty string value records a failed or
    /// unreadable file.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Validated = new(StringComparer.OrdinalIgnoreCase);

    private static IReadOnlyDictionary<string, string> Load()
    {
        using var stream = typeof(IdentityAssetCatalog).Assembly.GetManifestResourceStream(
            "QuaviRia.App.Identity.identityAssets.json");
        // A missing resource or a null deserialization gives an empty manifest, so every Resolve
        // call then returns null.
        return stream is null ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }
    /// <summary>Returns the validated border artwork path, or null when missing or hash-mismatched.</summary>
    public static string? Frame(string key) => Resolve($"borders/global-level-{key}.png");

    /// <summary>Returns the validated portrait path, or null when missing or hash-mismatched.</summary>
    public static string? Portrait(string name) => Resolve($"portraits/{name}");

    internal static string? Resolve(string relative, string? installationRoot = null)
    {
        // Only manifest-listed relative paths resolve; keys use forward slashes, e.g. Frame("5")
        // looks up "borders/global-level-5.png".
        if (!Hashes.TryGetValue(relative, out var expected)) return null;
        var path = Path.Combine(installationRoot ?? AppContext.BaseDirectory, "Assets", "Identity", relative.Replace('/', Path.DirectorySeparatorChar));
        if (Validated.TryGetValue(path, out var verified)) return verified.Length == 0 ? null : verified;
        try
        {
            using var file = File.OpenRead(path);
            // Hex comparison ignores case, so the manifest may hold upper- or lower-case digests.
            var verifiedPath = string.Equals(Convert.ToHexString(SHA256.HashData(file)), expected, StringComparison.OrdinalIgnoreCase)
                ? path : "";
            // TryAdd keeps the first stored result if two threads check the same file at once.
            Validated.TryAdd(path, verifiedPath);
            return verifiedPath.Length == 0 ? null : verifiedPath;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // I/O and permission failures are cached as failures and not retried; other exceptions
            // propagate uncached.
            Validated.TryAdd(path, "");
            return null;
        }
    }
}
