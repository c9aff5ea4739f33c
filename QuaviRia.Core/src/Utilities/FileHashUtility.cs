using System.Security.Cryptography;

namespace QuaviRia.Core.Utilities;

public static class FileHashUtility
{
    /// <summary>
    /// The algorithm is named ("md5", "sha1", "sha256", "sha512") or taken from the length of an
    /// expected hex hash; anything else is SHA-256. The result is lowercase hex.
    /// </summary>
    public static async Task<string> ComputeAsync(string path, string? expectedHashOrAlgorithm, CancellationToken cancellationToken = default)
    {
        // A 1 MiB buffer with SequentialScan suits a single front-to-back read. FileShare.Read
        // lets other readers open the file, but a writer holding it open makes the open fail.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return await ComputeStreamAsync(stream, expectedHashOrAlgorithm, cancellationToken);
    }

    /// <summary>
    /// A missing file gives false instead of throwing. The expected hash also picks the algorithm,
    /// so "ABC…" of 40 hex digits is checked with SHA-1.
    /// </summary>
    public static async Task<bool> MatchesAsync(string path, string expectedHash, CancellationToken cancellationToken = default)
        => File.Exists(path) && (await ComputeAsync(path, expectedHash, cancellationToken)).Equals(expectedHash.Trim(), StringComparison.OrdinalIgnoreCase);

    public static async Task<bool> MatchesStreamAsync(Stream stream, string expectedHash, CancellationToken cancellationToken = default)
        => (await ComputeStreamAsync(stream, expectedHash, cancellationToken)).Equals(expectedHash.Trim(), StringComparison.OrdinalIgnoreCase);

    private static async Task<string> ComputeStreamAsync(Stream stream, string? expectedHashOrAlgorithm, CancellationToken cancellationToken)
    {
        var key = expectedHashOrAlgorithm?.Trim().ToLowerInvariant() ?? string.Empty;
        // Names and lengths are tested in this order. A null or empty key, or a 64-digit hash,
        // falls through to SHA-256.
        var hash = key is "md5" || key.Length == 32 ? await MD5.HashDataAsync(stream, cancellationToken)
            : key is "sha1" || key.Length == 40 ? await SHA1.HashDataAsync(stream, cancellationToken)
            : key is "sha512" || key.Length == 128 ? await SHA512.HashDataAsync(stream, cancellationToken)
            : await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString yields uppercase, so this lowers it to the documented form.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
