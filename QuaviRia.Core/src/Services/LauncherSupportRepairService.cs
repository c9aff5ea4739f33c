/*
 * Checks whether the launcher's three helper executables (updater, presence and pack bridge) are
 * present, and restores missing ones from a release ZIP whose SHA-256 matches the caller's value.
 * Presence is probed on disk at each call, with no cached state. Repair runs in two phases. First,
 * matching support entries are extracted into a fresh temporary folder and hashed. Then each file
 * is re-hashed and copied into the installation, only where no file exists yet. Files created
 * during a failed copy are deleted, and the temporary folder is always removed.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace QuaviRia.Core.Services;

/// <summary>
/// Restores helper executables if a damaged installation cannot start its normal
/// recovery path. It deliberately avoids launching any child process.
/// </summary>
public sealed class LauncherSupportRepairService
{
    private readonly string installationRoot;
    private readonly object repairGate = new();

    public LauncherSupportRepairService(string? installationRoot = null)
    {
        this.installationRoot = Path.GetFullPath(installationRoot ?? AppContext.BaseDirectory);
    }

    /// <summary>Validate helpers without mutation or external process execution.</summary>
    public LauncherSupportRepairResult EnsureCurrentInstallSupportFiles(string currentVersion)
    {
        // Only checks file presence and lists the names of missing helpers; nothing on disk is
        // changed.
        var missing = GetMissingComponents().ToList();
        return missing.Count == 0
            ? new LauncherSupportRepairResult { IsHealthy = true }
            : new LauncherSupportRepairResult { IsHealthy = false, MissingComponents = missing, Message = "Launcher support files are missing; a verified release package is required for repair." };
    }

    /// <summary>Repair only under .support or support from a release ZIP matching the expected SHA-256.</summary>
    public LauncherSupportRepairResult RepairVerifiedPackage(string packagePath, string expectedSha256, string packageVersion)
    {
        try
        {
            // The lock serializes extraction between concurrent callers of this instance. The
            // missing list is recomputed afterwards, so the result reflects the disk rather than
            // what the package contained.
            lock (repairGate) ExtractSupportFiles(packagePath, expectedSha256);
            var missing = GetMissingComponents().ToList();
            return new LauncherSupportRepairResult
            {
                IsHealthy = missing.Count == 0,
                WasRepaired = missing.Count == 0,
                MissingComponents = missing,
                Message = missing.Count == 0 ? $"Missing launcher support files were repaired from verified release {packageVersion}." : "Launcher support files are still incomplete after attempting repair."
            };
        }
        catch (Exception ex)
        {
            // Any failure, including a hash mismatch or a rejected entry, becomes an unhealthy
            // result that lists the helpers still missing.
            return new LauncherSupportRepairResult { IsHealthy = false, MissingComponents = GetMissingComponents().ToList(), Message = $"Launcher support file repair failed: {ex.Message}" };
        }
    }

    /// <summary>Whether the pack bridge helper is present in this install.</summary>
    public bool HasPackBridgeSupportFiles()
    {
        var baseDirectory = installationRoot;
        return ResolveExistingPath(
            Path.Combine(baseDirectory, ".support", "packbridge", "Respawn.PackBridge.exe"),
            Path.Combine(baseDirectory, "support", "packbridge", "Respawn.PackBridge.exe"),
            Path.Combine(baseDirectory, "packbridge", "Respawn.PackBridge.exe")) is not null;
    }

    /// <summary>
    /// The sequence is lazy and re-probes the disk each time it is enumerated, which is why callers
    /// materialize it once with ToList.
    /// </summary>
    private IEnumerable<string> GetMissingComponents()
    {
        var baseDirectory = installationRoot;
        // Finding the updater is delegated to LauncherUpdateService; the other two helpers are
        // probed here.
        if (new LauncherUpdateService().ResolveUpdaterExecutablePath(baseDirectory) is null)
            yield return "Updater";

        if (ResolveExistingPath(
            Path.Combine(baseDirectory, ".support", "Respawn.Presence.exe"),
            Path.Combine(baseDirectory, "support", "Respawn.Presence.exe"),
            Path.Combine(baseDirectory, "Respawn.Presence.exe")) is null)
        {
            yield return "Presence";
        }

        if (ResolveExistingPath(
            Path.Combine(baseDirectory, ".support", "packbridge", "Respawn.PackBridge.exe"),
            Path.Combine(baseDirectory, "support", "packbridge", "Respawn.PackBridge.exe"),
            Path.Combine(baseDirectory, "packbridge", "Respawn.PackBridge.exe")) is null)
        {
            yield return "PackBridge";
        }
    }

    private void ExtractSupportFiles(string packagePath, string expectedSha256)
    {
        // A null hash fails the length test, because null?.Length is not 64. A value of 64
        // characters that are not all hex digits is rejected the same way.
        if (expectedSha256?.Length != 64 || !expectedSha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Repair requires a SHA-256.");
        using var package = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // ToHexString yields uppercase, so the comparison ignores case to accept lowercase input.
        var actual = Convert.ToHexString(SHA256.HashData(package));
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Repair package hash mismatch.");
        package.Position = 0;
        using var archive = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true);
        var sources = new List<(ZipArchiveEntry entry, string relative)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalSource = 0;
        foreach (var entry in archive.Entries)
        {
            // Backslashes become forward slashes, so the prefix test and the duplicate check treat
            // "support\a.exe" and "support/A.exe" as the same name.
            if (string.IsNullOrWhiteSpace(entry.FullName)) continue; var name = entry.FullName.Replace('\\','/');
            if (!name.StartsWith(".support/", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("support/", StringComparison.OrdinalIgnoreCase)) continue;
            // Both path checks run during this scan, so a throw rejects the whole package before
            // any file is extracted.
            LauncherFileRelease.ValidateRelativePath(name.TrimEnd('/'));
            LauncherFileRelease.ResolvePath(installationRoot, name.TrimEnd('/'));
            // The high 16 bits of the external attributes hold the Unix file mode, and 0xA000 is
            // the symbolic-link type.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Repair cannot contain links.");
            if (!name.EndsWith('/'))
            {
                // Caps are 10,000 files and 1,073,741,824 bytes (1 GiB) in total, based on each
                // entry's declared uncompressed Length. Directory entries are not counted.
                if (!seen.Add(name) || sources.Count >= 10_000 || (totalSource += entry.Length) > 1_073_741_824)
                    throw new InvalidDataException("Duplicate or excessive support archive.");
                sources.Add((entry, name));
            }
        }
        // A new GUID folder keeps each run's staging separate, so the CreateNew below never meets
        // a leftover file.
        var extractionRoot = Path.Combine(Path.GetTempPath(), "RespawnSupportRepair", Guid.NewGuid().ToString("N"));
        var createdTargets = new List<string>(); var hashes = new Dictionary<string, byte[]>();
        try
        {
            foreach (var (entry, relative) in sources)
            {
                var temporaryTarget = LauncherFileRelease.ResolvePath(extractionRoot, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(temporaryTarget)!);
                using var source = entry.Open(); using var output = new FileStream(temporaryTarget, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                // The hash is taken from the written copy after flushing, not from the archive
                // stream, so the second phase checks exactly what was staged.
                source.CopyTo(output); output.Flush(flushToDisk: true); output.Position = 0; hashes[relative] = SHA256.HashData(output);
            }
            foreach (var (_, relative) in sources)
            {
                var target = LauncherFileRelease.ResolvePath(installationRoot, relative);
                // Because existing files are skipped, a rollback can only delete files created by
                // this call.
                if (File.Exists(target)) continue; // never replace an already-present helper
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var verifiedSource = OpenVerifiedSupportFile(LauncherFileRelease.ResolvePath(extractionRoot, relative), hashes[relative]);
                using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // A target is recorded only after CreateNew has succeeded, so the rollback never
                // deletes a file that another writer created.
                createdTargets.Add(target);
                verifiedSource.CopyTo(output); output.Flush(flushToDisk: true);
            }
        }
        catch { foreach (var createdTarget in createdTargets) File.Delete(createdTarget); throw; }
        finally { if (Directory.Exists(extractionRoot)) Directory.Delete(extractionRoot, recursive: true); }
    }

    /// <summary>
    /// The first existing candidate wins, giving ".support" priority over "support" and then the
    /// installation root.
    /// </summary>
    private static string? ResolveExistingPath(params string[] candidates) => candidates.FirstOrDefault(File.Exists);

    private static FileStream OpenVerifiedSupportFile(string path, byte[] expectedHash)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Re-hashing right before the copy catches a staged file that was changed between the
            // two phases.
            if (!SHA256.HashData(stream).SequenceEqual(expectedHash))
                throw new InvalidDataException("Staged helper changed after verification.");
            stream.Position = 0;
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    private static string SanitizePathSegment(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
            value = value.Replace(invalid, '-');

        return value;
    }
}

public sealed class LauncherSupportRepairResult
{
    public bool IsHealthy { get; init; }

    public bool WasRepaired { get; init; }

    public string? Message { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a healthy result never carries null.
    /// </summary>
    public IReadOnlyList<string> MissingComponents { get; init; } = Array.Empty<string>();
}
