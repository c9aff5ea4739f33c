/*
 * Guards client repairs with two files. A pending marker at the launch root shows that a repair
 * has not finished, and an exclusive lock file in the install cache keeps repairs from running at
 * the same time. MarkPending writes only the current marker name, while IsPending and
 * ClearVerified check both the current and the older name. An older marker therefore also blocks
 * RequireReady until it is cleared.
 */
using System.IO;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

public static class ClientRepairGuard
{
    private static string PathFor(GameInstallInfo install, string suffix)
        => Path.Combine(Path.GetFullPath(install.LaunchRootPath), ".respawn-client-repair." + suffix);

    private static string LegacyPathFor(GameInstallInfo install, string suffix)
        => Path.Combine(Path.GetFullPath(install.LaunchRootPath), ".lumen-client-repair." + suffix);

    public static bool IsPending(GameInstallInfo install)
        => install is not null
           && !string.IsNullOrWhiteSpace(install.LaunchRootPath)
           && (File.Exists(PathFor(install, "pending")) || File.Exists(LegacyPathFor(install, "pending")));

    public static FileStream? Acquire(GameInstallInfo install)
    {
        // Uppercasing the full path gives one lock per install no matter how the path is cased.
        // "repair" and "shared" fill the profile and locale arguments of the cache directory.
        var cacheRoot = LauncherRuntimePaths.GetInstallCacheDirectory(
            Path.GetFullPath(install.LaunchRootPath).ToUpperInvariant(),
            "repair",
            "shared");
        Directory.CreateDirectory(cacheRoot);

        // FileShare.None makes this an exclusive lock. While one caller holds the stream, opening
        // it again fails with an IOException, and disposing the stream releases the lock.
        return new FileStream(
            Path.Combine(cacheRoot, "client-repair.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public static void MarkPending(GameInstallInfo install)
    {
        using var stream = new FileStream(PathFor(install, "pending"), FileMode.Create, FileAccess.Write, FileShare.Read);
        // Only the file's existence matters. The single byte is flushed to disk so the marker
        // survives a crash during the repair.
        stream.WriteByte(1);
        stream.Flush(flushToDisk: true);
    }

    public static void ClearVerified(GameInstallInfo install)
    {
        if (File.Exists(PathFor(install, "pending")))
        {
            File.Delete(PathFor(install, "pending"));
        }

        if (File.Exists(LegacyPathFor(install, "pending")))
        {
            File.Delete(LegacyPathFor(install, "pending"));
        }
    }

    public static void RequireReady(GameInstallInfo install)
    {
        if (IsPending(install))
        {
            throw new InvalidOperationException("A client repair did not finish. Close the game and run Verify Files before Play.");
        }
    }
}
