/*
 * Downloads patch files and installs them into a game install, keeping backups so a failed update
 * can be undone. CheckPreflight runs before patching: it checks packed-bridge support, checks free
 * space on each drive using the figures from EstimateStorage, and checks that every affected
 * target can be written. DownloadAsync tries aria2 first, then a segmented ranged download, then a
 * resumable single-stream download, moving across mirror candidates as they fail; payloads are
 * stored under hash-keyed cache paths. PatchPrefetcher runs those downloads ahead of the installer
 * inside a byte window and can pull whole content packs instead of single files. Files are staged
 * beside their targets, re-verified and moved in. BackupTargetState and TryRollbackAsync keep
 * per-target backups and restore them newest first.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using QuaviRia.Core.Utilities;

namespace QuaviRia.Core.Services;

/// <summary>
/// Applies a verified manifest plan directly into an existing game install.
/// It downloads only changed files and rolls back any partial update on failure.
/// </summary>
public sealed partial class PatchApplyService
{
    /// <summary>
    /// Recognises packed-overlay paths, resolves the archive each one lives in and verifies applied
    /// overlays. A default instance is created when none is injected.
    /// </summary>
    private readonly PackedPatchBridgeService _packedPatchBridgeService;
    /// <summary>
    /// Returns the free bytes for a path, or null when unknown. CheckPreflight treats null, a
    /// negative value, or a caught IO, access or argument exception as unknown rather than as a
    /// failure.
    /// </summary>
    private readonly System.Func<string, long?> _availableDiskSpaceProbe;
    /// <summary>
    /// Files of at least 32 MiB that have no single-stream .part file are first tried as parallel
    /// ranged segments.
    /// </summary>
    internal const long SegmentedDownloadThreshold = 32L * 1024 * 1024;
    /// <summary>
    /// Target size for one segment when a file is split; SegmentCountFor still clamps the count to
    /// between 4 and 16.
    /// </summary>
    private const long SegmentTargetBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Download slots per PatchPrefetcher for concurrent files or packs. A pack holds one slot for
    /// its whole run.
    /// </summary>
    private const int ConcurrentDownloads = 6;
    /// <summary>
    /// 1 GiB cap on the bytes the prefetcher may hold ahead of the installer. EstimateStorage also
    /// uses it to cap per-archive lookaside space and prefetched cache space.
    /// </summary>
    internal const long PrefetchWindowBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// A content pack is used only when plan files cover at least this fraction of its raw size.
    /// </summary>
    private const double PackUseThreshold = 0.6;

    /// <summary>
    /// Static, so every instance and every download share one client and its connection pool.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();
    /// <summary>
    /// Process-wide cap of 32 concurrent ranged segment requests, shared by all segmented downloads
    /// of all instances.
    /// </summary>
    private static readonly SemaphoreSlim RangeConnections = new(32, 32);

    public PatchApplyService(
        PackedPatchBridgeService? packedPatchBridgeService = null,
        System.Func<string, long?>? availableDiskSpaceProbe = null)
    {
        _packedPatchBridgeService = packedPatchBridgeService ?? new PackedPatchBridgeService();
        _availableDiskSpaceProbe = availableDiskSpaceProbe ?? PatchStorageBudget.AvailableBytes;
    }

    /// <summary>
    /// Runs its checks in order and returns at the first failure. The order is: packed bridge
    /// support (only if some entry needs it), free space for each storage requirement, then write
    /// access to the targets. The two free-space fields hold the last requirement examined, so a
    /// ready result reports the final requirement's figures. Any exception from the writability
    /// check becomes a failed result. Storage estimation converts only the listed IO, data, access,
    /// overflow, operation and argument exceptions.
    /// </summary>
    public PatchApplyPreflightResult CheckPreflight(PatchPlan plan)
    {
        // Without an install there is nothing to estimate or probe, so the plan is rejected at
        // once.
        if (plan.Install is null)
            return new PatchApplyPreflightResult
            {
                IsReady = false,
                ErrorMessage = "Patch plan install target was missing."
            };

        var install = plan.Install;
        // A single packed-overlay entry anywhere in the plan makes the bridge mandatory.
        var requiresPackedBridge = plan.Entries.Any(entry => _packedPatchBridgeService.IsPackedOverlayRelativePath(entry.RelativePath));
        string? packedBridgeError = null;
        if (requiresPackedBridge && !_packedPatchBridgeService.IsSupportAvailable(out packedBridgeError))
        {
            return new PatchApplyPreflightResult
            {
                IsReady = false,
                RequiresPackedBridge = true,
                PackedBridgeAvailable = false,
                IsUsingProgramFilesPath = IsProgramFilesPath(install.LaunchRootPath),
                ErrorMessage = packedBridgeError ?? "Launcher pack bridge support files were not found.",
                FailureReason = "support-unavailable",
                FailureCode = "support_or_file_missing"
            };
        }

        // These start at zero and are overwritten for each requirement the loop visits.
        long requiredFreeBytes = 0;
        long availableFreeBytes = 0;
        try
        {
            var budget = EstimateStorage(plan);
            foreach (var requirement in budget.Requirements)
            {
                requiredFreeBytes = requirement.Bytes;
                long? available = null;
                // The listed probe failures are swallowed, which leaves the figure unknown.
                try { available = _availableDiskSpaceProbe(requirement.Path); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
                availableFreeBytes = available.HasValue && available.Value >= 0 ? available.Value : 0;
                // Only a known, non-negative figure below the requirement fails; an unknown figure
                // lets the check pass. Example: 2,000 MiB required and 1,500 MiB reported fails,
                // with both numbers in the message; a null probe passes.
                if (available is { } knownFreeBytes && knownFreeBytes >= 0 && knownFreeBytes < requiredFreeBytes)
                {
                    return new PatchApplyPreflightResult
                    {
                        IsReady = false,
                        RequiresPackedBridge = requiresPackedBridge,
                        PackedBridgeAvailable = !requiresPackedBridge || string.IsNullOrWhiteSpace(packedBridgeError),
                        IsUsingProgramFilesPath = IsProgramFilesPath(install.LaunchRootPath),
                        RequiredFreeBytes = requiredFreeBytes,
                        AvailableFreeBytes = availableFreeBytes,
                        FailureReason = "insufficient-space",
                        FailureCode = "insufficient_space",
                        ErrorMessage = $"Not enough free disk space for patching at {requirement.Path}. Required about {requiredFreeBytes / 1024.0 / 1024.0:0} MB, available {availableFreeBytes / 1024.0 / 1024.0:0} MB. This includes download cache, staging and rollback backups."
                    };
                }
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or OverflowException or InvalidOperationException or ArgumentException)
        {
            // An HRESULT in the Win32 facility (high word 0x8007) carries a Win32 error code in
            // its low 16 bits, and that code is extracted here. Any other HRESULT gives null.
            return new PatchApplyPreflightResult
            {
                IsReady = false,
                RequiresPackedBridge = requiresPackedBridge,
                PackedBridgeAvailable = !requiresPackedBridge || string.IsNullOrWhiteSpace(packedBridgeError),
                ErrorMessage = "Could not safely estimate patch storage. " + exception.Message,
                FailureReason = "storage-estimate-failed",
                FailureCode = exception is InvalidDataException ? "archive_invalid" : PatchSupportSummary.FailureCode(exception),
                Win32Error = (exception.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
                    ? exception.HResult & 0xFFFF
                    : null
            };
        }

        try
        {
            // Runs only after the space checks pass. Probing creates missing target directories
            // and briefly writes probe files.
            ValidateWritableTargets(plan);
        }
        catch (Exception exception)
        {
            return new PatchApplyPreflightResult
            {
                IsReady = false,
                RequiresPackedBridge = requiresPackedBridge,
                PackedBridgeAvailable = !requiresPackedBridge || string.IsNullOrWhiteSpace(packedBridgeError),
                IsUsingProgramFilesPath = IsProgramFilesPath(install.LaunchRootPath),
                RequiredFreeBytes = requiredFreeBytes,
                AvailableFreeBytes = availableFreeBytes,
                ErrorMessage = exception.Message,
                FailureReason = "target-write-check-failed",
                FailureCode = PatchSupportSummary.FailureCode(exception),
                Win32Error = (exception.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
                    ? exception.HResult & 0xFFFF
                    : null
            };
        }

        return new PatchApplyPreflightResult
        {
            IsReady = true,
            RequiresPackedBridge = requiresPackedBridge,
            PackedBridgeAvailable = !requiresPackedBridge || string.IsNullOrWhiteSpace(packedBridgeError),
            IsUsingProgramFilesPath = IsProgramFilesPath(install.LaunchRootPath),
            RequiredFreeBytes = requiredFreeBytes,
            AvailableFreeBytes = availableFreeBytes
        };
    }

    /// <summary>
    /// Accounts for the separate drives a patch touches and for the amount of data each must hold at once.
    /// </summary>
    private PatchStorageBudget EstimateStorage(PatchPlan plan)
    {
        // Each Add call charges two separate byte amounts against a path. CheckPreflight then
        // checks each requirement the budget reports against that path's free space.
        var budget = new PatchStorageBudget(null);
        // Registers the install root with zero bytes before any entry charges it.
        budget.Add(plan.Install.RootPath, 0, 0);
        var seenTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nativeIndexes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var archiveTargets = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // When the plan rebuilds element/models.pck from a cohort, the archive target is charged
        // the cohort's size bound in both amounts. Single throws unless exactly one entry has that
        // relative path; CheckPreflight reports that as a failed estimate.
        var modelsCohort = PackedArchiveReadFallback.GetModelsRebuildCohort(plan);
        if (modelsCohort is not null)
        {
            var modelsSizeBound = PackedArchiveReadFallback.ModelsRebuildSizeBound(
                modelsCohort.Select(e => e.Size));
            var target = plan.Entries.Single(e => e.RelativePath.Equals(
                "element/models.pck", StringComparison.OrdinalIgnoreCase)).TargetPath;
            budget.Add(target, modelsSizeBound, modelsSizeBound);
        }
        // Full paths of each .pck or .pkx the plan replaces outright. A packed overlay whose
        // archive or index appears in this set is treated as part of a full replacement.
        var nativeIndexPaths = new HashSet<string>(plan.Entries
            .Where(entry => entry.RelativePath.EndsWith(".pck", StringComparison.OrdinalIgnoreCase)
                || entry.RelativePath.EndsWith(".pkx", StringComparison.OrdinalIgnoreCase))
            .Select(entry => Path.GetFullPath(entry.TargetPath)), StringComparer.OrdinalIgnoreCase);
        foreach (var entry in GetOrderedEntries(plan))
        {
            // No declared size means nothing can be bounded later, so charge a 512 MiB ceiling.
            var size = entry.Size ?? 512L * 1024 * 1024;
            // A negative size fails the whole estimate.
            if (size < 0)
                throw new InvalidOperationException("Negative patch payload size.");
            var cachePath = GetCachePath(entry);
            // True only for a plain new file: no deltas, no packed overlay, no models rebuild, and
            // no affected target on disk yet. Its missing cache bytes then go into Add's second
            // amount instead of the first.
            var streamsToPack = entry.Deltas.Count == 0
                && !_packedPatchBridgeService.IsPackedOverlayRelativePath(entry.RelativePath)
                && modelsCohort is null
                && GetAffectedTargetPaths(plan.Install, entry).All(target => !File.Exists(target));
            // Entries with the same hash and extension resolve to one cache file, so that file is
            // charged only once.
            if (seenCache.Add(cachePath))
            {
                // Bytes already in the cache count toward the size. For full downloads a leftover
                // .part counts too, capped at the size. Example: size 100 MiB, no cache file and a
                // 40 MiB .part give cacheHave 40 MiB, so 60 MiB is charged.
                var cacheHave = Math.Min(size, ExistingLength(cachePath));
                if (entry.Deltas.Count == 0)
                    cacheHave = Math.Min(size, checked(cacheHave + ExistingLength(cachePath + ".part")));
                if (streamsToPack) budget.Add(LauncherRuntimePaths.PatchFileCacheRoot, 0, size - cacheHave);
                else budget.Add(LauncherRuntimePaths.PatchFileCacheRoot,
                    size - cacheHave, 0);
                // The largest listed delta is charged as well, because a delta payload also gets
                // its own cache path. With no deltas this adds zero.
                budget.Add(LauncherRuntimePaths.PatchFileCacheRoot,
                    entry.Deltas.Select(delta => Math.Max(0L, delta.Size)).DefaultIfEmpty(0).Max(), 0);
                // A positive compressed size is charged in the second amount, alongside the
                // inflated file.
                var compressed = entry.Compressed;
                if (compressed is not null && compressed.Size > 0)
                    budget.Add(LauncherRuntimePaths.PatchFileCacheRoot, 0, compressed.Size);
            }
            // Computed once per entry so the target loop and the archive block below agree.
            var requiresPackedBridge = _packedPatchBridgeService.IsPackedOverlayRelativePath(entry.RelativePath);
            // ToArray materialises the lazily yielded paths before the loop charges them.
            foreach (var target in GetAffectedTargetPaths(plan.Install, entry).ToArray())
            {
                var targetSize = ExistingLength(target);
                if (seenTargets.Add(target))
                {
                    // The rollback journal keeps a backup of every unique existing target.
                    budget.Add(LauncherRuntimePaths.PatchTransactionsRoot, targetSize, 0);
                    // Each unique existing target is charged its current length again on its own
                    // drive, in the second amount.
                    budget.Add(target, 0, targetSize);
                }
                // Non-overlay targets are charged the growth beyond their current length in the
                // first amount and the full size in the second. Example: a 300 MiB file replacing
                // a 250 MiB one charges 50 MiB and 300 MiB.
                if (!requiresPackedBridge)
                {
                    budget.Add(target, Math.Max(0, size - targetSize), size);
                }
            }
            // Packed overlays are charged per archive. Overlays under element/models/ are skipped
            // when a models cohort exists, since the cohort bound was already charged above.
            if (requiresPackedBridge
                && (modelsCohort is null || !entry.RelativePath.StartsWith("element/models/", StringComparison.OrdinalIgnoreCase)))
            {
                var packedTargetPath = _packedPatchBridgeService.ResolvePackedTargetFilePath(plan.Install, entry.RelativePath);
                // The index estimate is computed once per archive path and reused for that
                // archive's later overlays.
                if (!nativeIndexes.TryGetValue(packedTargetPath, out var nativeIndexBytes))
                {
                    // True when the plan also replaces the archive itself or its .pkx index.
                    var fullTransaction = nativeIndexPaths.Contains(Path.GetFullPath(packedTargetPath))
                        || nativeIndexPaths.Contains(Path.GetFullPath(Path.ChangeExtension(packedTargetPath, ".pkx")));
                    // The plan entry that writes the archive path, used below for its expected
                    // hash.
                    var replacement = fullTransaction
                        ? plan.Entries.FirstOrDefault(e => Path.GetFullPath(e.TargetPath)
                            .Equals(Path.GetFullPath(packedTargetPath), StringComparison.OrdinalIgnoreCase))
                        : null;
                    // When the manifest does not ship the rebuilt index, it is estimated from the replacement archive's catalog.
                    var replacementIndex = replacement is not null && plan.Manifest is not null
                        && !plan.Manifest.Files.Any(f => f.RelativePath.Equals(
                            Path.ChangeExtension(replacement.RelativePath, ".pkx"), StringComparison.OrdinalIgnoreCase));
                    // A full replacement is sized from the embedded catalog for the replacement's
                    // hash. When no catalog applies it uses the 200,000-entry ceiling. Otherwise
                    // the current on-disk index footer is read. In every case each plan entry is
                    // allowed as a possible new index entry.
                    nativeIndexBytes = fullTransaction
                        ? EstimateReplacementIndexBytes(replacementIndex ? replacement!.ExpectedHash : null, plan.Entries.Count)
                        : EstimateNativeIndexBytes(packedTargetPath, plan.Entries.Count);
                }
                // Stores the estimate for this archive path so its later overlays reuse it.
                nativeIndexes[packedTargetPath] = nativeIndexBytes;
                // The install root is charged the payload plus a 64 KiB margin plus the index. The
                // downloads root is charged twice the payload plus 64 KiB. Both sums are checked,
                // so an overflow fails the estimate instead of wrapping.
                budget.Add(plan.Install.RootPath, checked(size + 65_536 + nativeIndexBytes), 0);
                budget.Add(LauncherRuntimePaths.DownloadsRoot, 0, checked(size * 2 + 65_536));
                // For these overlay folders a running total is kept per archive. It starts at the
                // larger of the archive's current length and the largest plan entry targeting that
                // path, then grows by payload, 64 KiB and index for each overlay. Example: an 800
                // MiB archive with two 10 MiB overlays and a 1 MiB index reaches about 822 MiB.
                if (entry.RelativePath.StartsWith("element/gfx/", StringComparison.OrdinalIgnoreCase) ||
                    entry.RelativePath.StartsWith("element/surfaces/", StringComparison.OrdinalIgnoreCase) ||
                    entry.RelativePath.StartsWith("element/sfx/", StringComparison.OrdinalIgnoreCase))
                {
                    var lookaside = archiveTargets.TryGetValue(packedTargetPath, out var existingLookaside)
                        ? existingLookaside
                        : Math.Max(ExistingLength(packedTargetPath),
                            plan.Entries
                                .Where(e => e.TargetPath.Equals(packedTargetPath, StringComparison.OrdinalIgnoreCase))
                                .Select(e => e.Size ?? 0L)
                                .DefaultIfEmpty(0)
                                .Max());
                    archiveTargets[packedTargetPath] = checked(lookaside + size + 65_536 + nativeIndexBytes);
                }
            }
        }
        foreach (var (archive, targetSize) in archiveTargets)
        {
            // Each archive's running total is charged to its own drive, capped at the 1 GiB
            // prefetch window.
            budget.Add(archive, 0, Math.Min(targetSize, PrefetchWindowBytes));
        }
        // Without a models rebuild, the cache root is also charged the smaller of two figures: all
        // payloads together, or the largest payload plus two windows. Example: 3 GiB of entries
        // with a 500 MiB largest entry charges 2.5 GiB.
        if (modelsCohort is null)
        {
            var totalEntryBytes = plan.Entries.Sum(e => e.Size ?? 0L);
            var largestEntry = plan.Entries.Select(e => e.Size ?? 0L).DefaultIfEmpty(0).Max();
            budget.Add(
                LauncherRuntimePaths.PatchFileCacheRoot,
                0,
                Math.Min(totalEntryBytes, checked(largestEntry + 2 * PrefetchWindowBytes)));
        }
        return budget;
    }

    /// <summary>
    /// A missing file counts as zero bytes.
    /// </summary>
    private static long ExistingLength(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    /// <summary>
    /// Estimates a rebuilt archive index from an embedded gzip JSON catalog whose resource name
    /// ends in the lowercase hash. The catalog must repeat that hash as rootHash and hold an
    /// entries object with 1 to 200,000 members, or InvalidDataException is thrown. With no
    /// 64-hex-digit hash or no matching resource, the 200,000 ceiling is used. Example: no catalog
    /// and 50 new entries give 200,050 × 296 + 288 = 59,215,088 bytes.
    /// </summary>
    private static long EstimateReplacementIndexBytes(string? expectedHash, int possibleNewEntries)
    {
        long rawEntries = 200_000;
        if (expectedHash is { Length: 64 } && expectedHash.All(Uri.IsHexDigit))
        {
            var hash = expectedHash.ToLowerInvariant();
            var assembly = typeof(PackedArchiveReadFallback).Assembly;
            // SingleOrDefault throws when two resources match; the preflight reports that as a
            // failed estimate.
            var key = assembly.GetManifestResourceNames()
                .SingleOrDefault(name => name.EndsWith("." + hash + ".json.gz", StringComparison.Ordinal));
            if (key is not null)
            {
                using var stream = assembly.GetManifestResourceStream(key)!;
                using var gzip = new GZipStream(stream, CompressionMode.Decompress);
                using var document = JsonDocument.Parse(gzip);
                if (!document.RootElement.TryGetProperty("rootHash", out var root)
                    || root.GetString() != hash
                    || !document.RootElement.TryGetProperty("entries", out var entries)
                    || entries.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException("Archive storage catalog identity is invalid.");
                }
                // Counts the catalog's entries.
                rawEntries = entries.EnumerateObject().Count();
                if (rawEntries <= 0 || rawEntries > 200_000)
                    throw new InvalidDataException("Archive storage catalog count is invalid.");
            }
        }
        return checked((rawEntries + possibleNewEntries) * 296 + 288);
    }

    /// <summary>
    /// Reads the index footer from the non-empty .pkx beside the archive when there is one,
    /// otherwise from the archive's own tail. The last 8 bytes hold two little-endian 32-bit
    /// values: an entry count, capped at 200,000, then a signature that must be one of two accepted
    /// values. The larger signature means 296 bytes per entry, the other 284. Example: 1,000
    /// entries plus 10 plan entries in the 296-byte format give 1,010 × 296 + 288 = 299,248 bytes.
    /// </summary>
    private static long EstimateNativeIndexBytes(string archivePath, int possibleNewEntries)
    {
        var nativePath = Path.ChangeExtension(archivePath, ".pkx");
        using var archive = new FileStream(File.Exists(nativePath) && ExistingLength(nativePath) > 0 ? nativePath : archivePath,
            FileMode.Open, FileAccess.Read, FileShare.Read);
        // Fewer than 8 bytes cannot hold the footer.
        if (archive.Length < 8) throw new InvalidDataException("Client archive footer is incomplete. Close the game and use Verify Files to check and repair it.");
        archive.Seek(-8, SeekOrigin.End);
        Span<byte> tail = stackalloc byte[8];
        archive.ReadExactly(tail);
        var rawEntries = BinaryPrimitives.ReadUInt32LittleEndian(tail);
        var signature = BinaryPrimitives.ReadUInt32LittleEndian(tail[4..]);
        if (signature is not (131074 or 131075) || rawEntries > 200_000)
            throw new InvalidDataException("Client archive footer is not supported. Close the game and use Verify Files to check and repair it.");
        // The inner checked sum widens the count to long before adding the plan's entries.
        return checked(checked((long)rawEntries + possibleNewEntries) * (signature == 131075 ? 296 : 284) + 288);
    }

    /// <summary>
    /// Reports, per relative path in apply order, how many bytes still need downloading. A finished
    /// cache file costs 0. Otherwise the payload to fetch is a matching delta, then the gzip copy,
    /// then the full file, and a payload already cached also costs 0. Null means the size is
    /// unknown. Entries sharing a relative path overwrite each other's figure.
    /// </summary>
    public async Task<PatchTransferEstimate> EstimateTransferAsync(
        PatchPlan plan,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var remaining = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in GetOrderedEntries(plan))
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Checking download size for " + entry.RelativePath);
            // The finished file for this hash and extension is already cached, so nothing needs
            // downloading.
            if (await FileHashUtility.MatchesAsync(GetCachePath(entry), entry.ExpectedHash, cancellationToken))
            {
                remaining[entry.RelativePath] = 0;
                continue;
            }
            var delta = await SelectDeltaAsync(entry, cancellationToken);
            // Delta and gzip payloads become synthetic entries, so their cache and .part paths
            // come from the payload's own hash.
            var payload = delta is not null ? DeltaEntry(delta)
                : entry.Compressed is { } gz ? CompressedEntry(gz) : entry;
            remaining[entry.RelativePath] = await FileHashUtility.MatchesAsync(GetCachePath(payload), payload.ExpectedHash, cancellationToken)
                ? 0
                : RemainingDownloadBytes(payload);
        }

        return new PatchTransferEstimate { RemainingBytes = remaining };
    }

    /// <summary>
    /// Subtracts resumable .part bytes from the declared size. Example: 100 MiB declared with a 30
    /// MiB .part gives 70 MiB; a .part larger than the size is capped, giving 0. If the .part
    /// cannot be inspected, the full size is returned.
    /// </summary>
    private static long? RemainingDownloadBytes(PatchPlanEntry entry)
    {
        // An unknown file size can be downloaded into staging, but bounded progress cannot be reported.
        if (entry.Size is null or < 0)
            return null;

        try
        {
            var partial = new FileInfo(GetCachePath(entry) + ".part");
            var partialLength = partial.Exists
                ? Math.Min(partial.Length, entry.Size.Value)
                : 0;
            return Math.Max(0, entry.Size.Value - partialLength);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return entry.Size;
        }
    }

    /// <summary>
    /// Picks a byte delta only for .pck or .pkx targets that have a SHA-256 expected hash, a
    /// positive size and a file already on disk. IO or access errors give null, which means the
    /// full file is fetched.
    /// </summary>
    private static async Task<PatchFileDelta?> SelectDeltaAsync(PatchPlanEntry entry, CancellationToken token)
    {
        var extension = Path.GetExtension(entry.RelativePath);
        if (!extension.Equals(".pck", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".pkx", StringComparison.OrdinalIgnoreCase) ||
            !ByteDeltaCodec.IsSha256(entry.ExpectedHash) || entry.Size is not > 0 ||
            !System.IO.File.Exists(entry.TargetPath))
        {
            return null;
        }

        try
        {
            var length = new FileInfo(entry.TargetPath).Length;
            // Only the first eight listed deltas are considered. A delta qualifies when its format
            // matches, both hashes are SHA-256, its base size equals the current file length, it
            // is smaller than the full file, and its URL is https or http to loopback. Qualifying
            // deltas are sorted smallest first.
            var candidates = entry.Deltas.Take(8)
                .Where(d => d.Format == "lumen-copy-v1" &&
                    ByteDeltaCodec.IsSha256(d.BaseSha256) && ByteDeltaCodec.IsSha256(d.Sha256) &&
                    d.BaseSize == length && d.Size > 0 && d.Size < entry.Size &&
                    Uri.TryCreate(d.Url, UriKind.Absolute, out var url) &&
                    (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp && url.IsLoopback))
                .OrderBy(d => d.Size).ToList();
            if (candidates.Count == 0)
                return null;
            // The current file is hashed only when at least one delta qualifies. The smallest
            // delta whose base hash matches wins.
            var hash = await FileHashUtility.ComputeAsync(entry.TargetPath, "sha256", token);
            return candidates.FirstOrDefault(
                d => d.BaseSha256.Equals(hash, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Synthetic entry for a delta download. The delta hash becomes the cache key and .lmd the
    /// extension, so GetCachePath and .part resume work as they do for any file.
    /// </summary>
    private static PatchPlanEntry DeltaEntry(PatchFileDelta delta) => new()
    {
        RelativePath = delta.Sha256 + ".lmd",
        ExpectedHash = delta.Sha256,
        DownloadUrl = delta.Url,
        Size = delta.Size
    };

    /// <summary>
    /// Entries ending in .pck come first, then other files, then packed overlays. Within each group
    /// entries are sorted by case-insensitive relative path, so every call gives the same order.
    /// </summary>
    private IOrderedEnumerable<PatchPlanEntry> GetOrderedEntries(PatchPlan plan) =>
        plan.Entries
            .OrderBy(GetApplyPriority)
            .ThenBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase);

    private int GetApplyPriority(PatchPlanEntry entry)
    {
        if (entry.RelativePath.EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
            return 0;
        return _packedPatchBridgeService.IsPackedOverlayRelativePath(entry.RelativePath) ? 2 : 1;
    }

    /// <summary>
    /// Adds transparent gzip/deflate decoding and a 15-minute overall limit. Header and
    /// read-inactivity deadlines are applied per request by the download methods.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        });
        client.Timeout = TimeSpan.FromMinutes(15);
        return client;
    }

    /// <summary>
    /// Cache files sit in a bucket named by the key's first two characters and keep the entry's
    /// extension, or .bin when there is none. Example: hash AB12CD on a .pck path gives
    /// cache/ab/ab12cd.pck.
    /// </summary>
    private static string GetCachePath(PatchPlanEntry entry)
    {
        var key = SanitizeCacheKey(entry.ExpectedHash);
        var extension = Path.GetExtension(entry.RelativePath);
        if (string.IsNullOrWhiteSpace(extension))
            extension = ".bin";
        var bucket = key.Length >= 2 ? key[..2] : "xx";
        return Path.Combine(LauncherRuntimePaths.PatchFileCacheRoot, bucket, key + extension);
    }

    /// <summary>
    /// Keeps only hex digits, lowercased, so letter case or stray characters in the manifest hash
    /// do not change the path. When no hex digits remain, a fresh random 32-character key is
    /// returned on each call.
    /// </summary>
    private static string SanitizeCacheKey(string value)
    {
        var chars = value.Trim().Where(Uri.IsHexDigit).Select(char.ToLowerInvariant).ToArray();
        return chars.Length == 0 ? Guid.NewGuid().ToString("N") : new string(chars);
    }

    /// <summary>
    /// Returns the streamed SHA-256 as lowercase hex, or null. Null means the file came from aria2,
    /// a segmented download or an already complete .part, and must be hashed by the caller, as
    /// MatchesDownloadedAsync does.
    /// </summary>
    private static async Task<string?> DownloadAsync(
        string url, string destinationPath, long? expectedSize,
        CancellationToken cancellationToken,
        Action<long>? received = null, Action<long?>? remaining = null)
    {
        await DistributionMirrors.EnsureProbedAsync(url, cancellationToken);
        var candidates = DistributionMirrors.GetCandidates(url);
        // aria2 runs first only when the size is known, large enough, and aria2 is not disabled.
        if (expectedSize is { } size && size >= Aria2Downloader.MinimumSize
            && !Aria2Downloader.IsDisabled
            // A part file or segment state belongs to the built-in downloader's resume.
            && !File.Exists(destinationPath + ".part")
            && !File.Exists(destinationPath + ".seg.json"))
        {
            try
            {
                // aria2 does not resume the built-in .part, so the whole size is reported as
                // remaining.
                remaining?.Invoke(expectedSize);
                if (await Aria2Downloader.TryDownloadAsync(
                    candidates, destinationPath, size, cancellationToken, received))
                {
                    return null;
                }
            }
            catch (IOException exception) when (!cancellationToken.IsCancellationRequested)
            {
                // An IOException from aria2 is logged, its partial file removed, and the built-in
                // downloader takes over. aria2 returning false also falls through.
                LauncherDiagnosticsLog.AppendLauncherUpdate(nameof(PatchApplyService),
                    $"aria2 could not download {Path.GetFileName(destinationPath)} ({exception.Message}); using the built-in downloader.");
                Aria2Downloader.DeletePartial(destinationPath);
            }
        }

        // Candidates are tried in order. A retryable failure marks that mirror failed and moves
        // on. A failure on the last candidate, or a non-retryable one, propagates.
        for (var index = 0; ; index++)
        {
            var candidate = candidates[index];
            try
            {
                // A segmented attempt returns false when the server refuses ranges, which falls
                // through to the single-stream download from the same candidate.
                var segmented = expectedSize is { } exactSize && exactSize >= SegmentedDownloadThreshold
                    && !File.Exists(destinationPath + ".part");
                if (segmented)
                    segmented = await TryDownloadSegmentedAsync(
                        candidate, destinationPath, expectedSize!.Value, cancellationToken, received, remaining);
                // Each mirror gets two attempts when other mirrors remain to fall back on, and
                // three when it is the only one.
                var result = segmented
                    ? null
                    : await DownloadFromSourceAsync(
                        candidate, destinationPath, expectedSize, cancellationToken,
                        received, remaining, candidates.Count > 1 ? 2 : 3);
                // Success is recorded for the mirror whichever path produced the file.
                DistributionMirrors.ReportSuccess(candidate);
                return result;
            }
            catch (Exception exception) when (index + 1 < candidates.Count
                && IsRetryableDownloadFailure(exception, cancellationToken))
            {
                DistributionMirrors.ReportFailure(candidate, exception);
            }
        }
    }

    /// <summary>
    /// Single-stream download into destination.part, resuming with a Range request from the .part
    /// length. Each attempt first removes any finished destination and discards a .part longer than
    /// the expected size. A .part of exactly the expected size is moved straight into place with a
    /// null hash.
    /// </summary>
    private static async Task<string?> DownloadFromSourceAsync(
        string url, string destinationPath, long? expectedSize,
        CancellationToken cancellationToken, Action<long>? received, Action<long?>? remaining,
        int maxAttempts)
    {
        Exception? lastError = null;
        var partialPath = destinationPath + ".part";
        // Retryable failures wait 2 s, then 4 s, and so on before retrying. The last error is
        // rethrown once attempts run out.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                if (System.IO.File.Exists(destinationPath))
                    System.IO.File.Delete(destinationPath);

                var partialLength = System.IO.File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
                if (expectedSize is >= 0 && partialLength > expectedSize.Value)
                {
                    System.IO.File.Delete(partialPath);
                    partialLength = 0;
                }
                if (expectedSize is > 0 && partialLength == expectedSize.Value)
                {
                    remaining?.Invoke(0);
                    await MoveFileWithRetryAsync(partialPath, destinationPath, overwrite: true, cancellationToken);
                    return null;
                }

                // Allows HTTP/1.1 or lower for the request.
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Version = HttpVersion.Version11;
                request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
                if (partialLength > 0)
                    request.Headers.Range = new RangeHeaderValue(partialLength, null);

                // Headers must arrive within 30 seconds; the linked source also honours the
                // caller's token.
                using var headersDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                headersDeadline.CancelAfter(TimeSpan.FromSeconds(30));
                using var response = await HttpClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, headersDeadline.Token);
                // Headers arrived in time; the body is bounded by the read inactivity timeout instead.
                headersDeadline.CancelAfter(Timeout.InfiniteTimeSpan);
                // A 416 means the stored prefix no longer fits the server's file. The .part is
                // deleted, and the IOException makes the retry start from zero.
                if (partialLength > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    System.IO.File.Delete(partialPath);
                    throw new IOException("The partial patch download no longer matches the server. Restarting the download.");
                }
                response.EnsureSuccessStatusCode();
                // A 206 must start exactly at the .part length and, when the size is known, report
                // that total length. Otherwise the .part is dropped and the attempt retried.
                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    var contentRange = response.Content.Headers.ContentRange;
                    if (contentRange is not { Unit: "bytes" } ||
                        contentRange.From != partialLength ||
                        expectedSize is >= 0 && contentRange.Length != expectedSize)
                    {
                        TryDelete(partialPath);
                        throw new IOException("The patch server returned an unexpected byte range. Restarting the download.");
                    }
                }

                // A server that answered 200 to a range request is sending the whole file, so the
                // old prefix is deleted and writing restarts at zero.
                var append = partialLength > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (!append && System.IO.File.Exists(partialPath))
                {
                    System.IO.File.Delete(partialPath);
                    partialLength = 0;
                }

                // Remaining bytes prefer Content-Length, which for a 206 is only the rest of the
                // file. Otherwise they are the expected size minus the prefix, or null when the
                // size is unknown.
                remaining?.Invoke(response.Content.Headers.ContentLength
                    ?? (expectedSize is { } exactSize ? Math.Max(0, exactSize - partialLength) : null));

                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // On resume, the prefix already on disk is hashed first, so the returned hash
                // covers the whole file.
                if (append)
                    await AppendFileToHashAsync(partialPath, partialLength, hasher, cancellationToken);

                await using (var networkStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                {
                    // CreateNew is used when not appending, because any old .part was deleted
                    // above.
                    await using (var file = new FileStream(partialPath, append ? FileMode.Append : FileMode.CreateNew,
                        FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
                    {
                        // The body is bounded by the expected size minus the prefix, and the
                        // default read inactivity timeout applies.
                        await CopyToFileAsync(
                            networkStream, file, cancellationToken,
                            count => received?.Invoke(count),
                            expectedSize is >= 0 ? expectedSize.Value - partialLength : null,
                            null,
                            hasher);
                        await file.FlushAsync(cancellationToken);
                        // A short body fails here, for example a connection that closes after 90
                        // of 100 MiB. EndOfStreamException is an IOException, so the attempt is
                        // retried and resumes from the kept .part.
                        if (expectedSize is >= 0 && file.Length != expectedSize.Value)
                            throw new EndOfStreamException("The patch download ended before all expected bytes arrived.");
                    }
                    await MoveFileWithRetryAsync(partialPath, destinationPath, overwrite: true, cancellationToken);
                    return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
                }
            }
            catch (Exception exception) when (IsRetryableDownloadFailure(exception, cancellationToken) && attempt < maxAttempts)
            {
                lastError = exception;
                if (System.IO.File.Exists(destinationPath))
                    System.IO.File.Delete(destinationPath);
                // Only a finished destination is removed; the .part stays so the next attempt
                // resumes it.
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancellationToken);
            }
        }

        throw lastError ?? new InvalidOperationException("Patch download failed for " + url + ".");
    }

    /// <summary>
    /// Copies in 1 MiB reads, each of which must finish within the inactivity timeout (45 s by
    /// default). The size bound is checked before each write. Returns the bytes written once the
    /// source ends.
    /// </summary>
    private static async Task<long> CopyToFileAsync(
        Stream source, Stream destination, CancellationToken cancellationToken,
        Action<long>? received = null, long? maximumBytes = null,
        TimeSpan? readInactivityTimeout = null, IncrementalHash? hasher = null)
    {
        var buffer = new byte[1024 * 1024];
        long total = 0;
        while (true)
        {
            int read;
            using (var readDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                readDeadline.CancelAfter(readInactivityTimeout ?? TimeSpan.FromSeconds(45));
                try
                {
                    // A timed-out read becomes a TimeoutException only when the caller's token is
                    // not cancelled, so real cancellation still surfaces as cancellation.
                    read = await source.ReadAsync(buffer, readDeadline.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException("The patch download stopped receiving data. Its partial download was kept for resume.");
                }
            }

            if (read <= 0)
                return total;

            received?.Invoke(read);
            // With a 10 MiB bound and 9.5 MiB written, a 1 MiB read throws InvalidDataException
            // without being written. The progress callback has already counted it.
            if (maximumBytes is >= 0 && read > maximumBytes.Value - total)
                throw new InvalidDataException("The patch download exceeded its expected size.");

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            hasher?.AppendData(buffer, 0, read);
            total += read;
        }
    }

    /// <summary>
    /// Network, IO, timeout and HttpClient-timeout failures are retried unless the caller
    /// cancelled. InvalidDataException and all other errors are not retried.
    /// </summary>
    private static bool IsRetryableDownloadFailure(Exception exception, CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested
            && exception is
                HttpRequestException or
                IOException or
                TaskCanceledException or
                TimeoutException;

    /// <summary>
    /// Retries IO and access failures with delays of 150 ms × attempt, about 6.75 s over nine
    /// waits. Before each overwrite it clears read-only on the destination. The tenth failure
    /// propagates.
    /// </summary>
    private static async Task MoveFileWithRetryAsync(string sourcePath, string destinationPath, bool overwrite, CancellationToken cancellationToken)
    {
        for (var attempt = 1; attempt <= 10; attempt++)
        {
            try
            {
                if (overwrite)
                    ClearReadOnly(destinationPath);
                System.IO.File.Move(sourcePath, destinationPath, overwrite);
                return;
            }
            catch (IOException) when (attempt < 10 && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(150 * attempt), cancellationToken);
            }
            catch (UnauthorizedAccessException) when (attempt < 10 && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(150 * attempt), cancellationToken);
            }
        }

        if (overwrite)
            ClearReadOnly(destinationPath);
        System.IO.File.Move(sourcePath, destinationPath, overwrite);
    }

    /// <summary>
    /// Best effort: errors are ignored so the following move, copy or open reports the real
    /// problem.
    /// </summary>
    private static void ClearReadOnly(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (file.Exists && file.IsReadOnly)
                file.IsReadOnly = false;
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Copies the verified cache file into a hidden temporary in the target's own directory,
    /// flushes it, rehashes the staged copy, and only then moves it over the target. Staging beside
    /// the target keeps the final move within one directory. The finally removes the temporary if
    /// any step fails.
    /// </summary>
    private static async Task ReplaceFromVerifiedCacheAsync(string sourcePath, string targetPath, string expectedHash, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(targetPath);
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("Cannot resolve target directory for " + targetPath + ".");

        Directory.CreateDirectory(directory);
        var stagingPath = Path.Combine(directory, "." + Path.GetFileName(targetPath) + ".respawn-new-" + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            await using (var source = await OpenStagingSourceAsync(sourcePath, cancellationToken))
            await using (var staged = new FileStream(stagingPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await source.CopyToAsync(staged, 1024 * 1024, cancellationToken);
                await staged.FlushAsync(cancellationToken);
                // Flush(true) asks the OS to write its own buffers through to disk; FlushAsync
                // only emptied the stream's buffer.
                staged.Flush(true);
                staged.Position = 0;
                // Rewinds and hashes the copy itself, so corruption during the copy is caught
                // before the target is touched.
                if (!await FileHashUtility.MatchesStreamAsync(staged, expectedHash, cancellationToken))
                    throw new InvalidOperationException("Staged file failed hash verification before replacing " + Path.GetFileName(targetPath) + ".");
            }

            await MoveFileWithRetryAsync(stagingPath, targetPath, overwrite: true, cancellationToken);
        }
        finally
        {
            TryDelete(stagingPath);
        }
    }

    /// <summary>
    /// Opens the source for shared reading, retrying sharing (32) and lock (33) violations taken
    /// from the HResult's low word, with delays of 250 ms × attempt. The eighth failure, or any
    /// other error, propagates.
    /// </summary>
    private static async Task<FileStream> OpenStagingSourceAsync(string path, CancellationToken cancellationToken)
    {
        const int sharingViolation = 32;
        const int lockViolation = 33;

        for (var attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                    1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            }
            catch (IOException exception) when (((exception.HResult & 0xFFFF) == sharingViolation
                || (exception.HResult & 0xFFFF) == lockViolation)
                && attempt < 8)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Restores a backup by copying it to a temporary beside the target and moving that over, so
    /// the backup itself stays in place. It ignores cancellation so a rollback is not cut short.
    /// </summary>
    private static async Task ReplaceFromBackupAsync(string sourcePath, string targetPath)
    {
        var directory = Path.GetDirectoryName(targetPath);
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("Cannot resolve target directory for " + targetPath + ".");

        Directory.CreateDirectory(directory);
        var stagingPath = Path.Combine(directory, "." + Path.GetFileName(targetPath) + ".respawn-rollback-" + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            File.Copy(sourcePath, stagingPath, overwrite: false);
            await MoveFileWithRetryAsync(stagingPath, targetPath, overwrite: true, CancellationToken.None);
        }
        finally
        {
            TryDelete(stagingPath);
        }
    }

    /// <summary>
    /// Case-insensitive prefix test of the path against the 64-bit and 32-bit Program Files
    /// folders. Empty input gives false.
    /// </summary>
    private static bool IsProgramFilesPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        return path.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith(programFilesX86, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks each distinct affected target in apply order. An existing file must open exclusively
    /// for read-write. New files need only one probe file per directory. Any failure propagates to
    /// CheckPreflight.
    /// </summary>
    private void ValidateWritableTargets(PatchPlan plan)
    {
        var targets = GetOrderedEntries(plan)
            .SelectMany(entry => GetAffectedTargetPaths(plan.Install, entry))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        var probedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets)
        {
            // New files only need one write probe per directory.
            if (!System.IO.File.Exists(target))
            {
                var directory = Path.GetDirectoryName(target);
                if (directory is not null && !probedDirectories.Add(Path.GetFullPath(directory)))
                    continue;
            }
            EnsureWritableTargetPath(target);
        }
    }

    /// <summary>
    /// Decides whether a cache file can be moved into place instead of copied. The entry must be a
    /// plain full download with no deltas, whose own cache file exists and has exactly one
    /// remaining use. Each affected target must be recorded for rollback as new and still be
    /// absent, so rollback would simply delete it. The cache and target must also share a volume
    /// root, which keeps the move a rename.
    /// </summary>
    private bool CanMoveIntoPlace(
        GameInstallInfo install,
        PatchPlanEntry entry,
        string cachePath,
        IReadOnlyDictionary<string, PatchRollbackEntry> rollbackEntries,
        IReadOnlyDictionary<string, int> remainingCacheUses)
    {
        if (entry.Deltas.Count > 0 ||
            !cachePath.Equals(GetCachePath(entry), StringComparison.OrdinalIgnoreCase) ||
            !remainingCacheUses.TryGetValue(cachePath, out var remainingUses) ||
            remainingUses != 1 ||
            !System.IO.File.Exists(cachePath))
        {
            return false;
        }

        foreach (var targetPath in GetAffectedTargetPaths(install, entry))
        {
            if (!rollbackEntries.TryGetValue(targetPath, out var rollback) ||
                rollback.ExistedBefore ||
                System.IO.File.Exists(targetPath))
            {
                return false;
            }
        }

        var cacheRoot = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(cachePath));
        var targetRoot = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(entry.TargetPath));
        return !string.IsNullOrEmpty(cacheRoot) &&
               cacheRoot.Equals(targetRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lazily yields each file an entry rewrites. For a packed overlay these are the archive it
    /// resolves to and that archive's .pkx, or nothing if the path does not resolve. Otherwise they
    /// are the target, the .pkx beside a .pck target, and the other server list copy when the
    /// target is a server list.
    /// </summary>
    private IEnumerable<string> GetAffectedTargetPaths(GameInstallInfo install, PatchPlanEntry entry)
    {
        if (_packedPatchBridgeService.IsPackedOverlayRelativePath(entry.RelativePath))
        {
            var packedTargetPath = _packedPatchBridgeService.ResolvePackedTargetFilePath(install, entry.RelativePath);
            if (!string.IsNullOrWhiteSpace(packedTargetPath))
            {
                yield return packedTargetPath;
                yield return Path.ChangeExtension(packedTargetPath, ".pkx");
            }
            yield break;
        }

        yield return entry.TargetPath;
        if (entry.TargetPath.EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
            yield return Path.ChangeExtension(entry.TargetPath, ".pkx");

        var mirrorPath = GetServerListMirrorPath(entry.TargetPath);
        if (!string.IsNullOrWhiteSpace(mirrorPath))
            yield return mirrorPath;
    }

    /// <summary>
    /// Creates the directory if it is missing. An existing file has read-only cleared and must open
    /// with no sharing, which fails while another process holds it. For a missing file, a one-byte
    /// probe file is written in its directory and deleted again.
    /// </summary>
    private static void EnsureWritableTargetPath(string targetPath)
    {
        var directory = Path.GetDirectoryName(targetPath);
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("Cannot resolve target directory for " + targetPath + ".");

        Directory.CreateDirectory(directory);
        if (File.Exists(targetPath))
        {
            ClearReadOnly(targetPath);
            using (new FileStream(targetPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
        }
        else
        {
            var probePath = Path.Combine(directory, ".respawn-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (var probe = new FileStream(probePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                probe.WriteByte(0);
            }
            File.Delete(probePath);
        }
    }

    /// <summary>
    /// Records a target once per transaction. An existing file is copied to a numbered .bak in the
    /// transaction directory, with read-only cleared. A missing one is recorded with no backup, so
    /// rollback deletes it. rollbackOrder keeps first-touch order so targets can be restored in
    /// reverse.
    /// </summary>
    private static void BackupTargetState(
        string targetPath,
        string transactionDirectory,
        IDictionary<string, PatchRollbackEntry> rollbackEntries,
        ICollection<string> rollbackOrder)
    {
        if (rollbackEntries.ContainsKey(targetPath))
            return;

        string? backupPath = null;
        var existedBefore = File.Exists(targetPath);
        if (existedBefore)
        {
            // The count prefix puts backups in recording order; the GUID keeps names unique.
            backupPath = Path.Combine(transactionDirectory, $"{rollbackEntries.Count:D4}-{Guid.NewGuid():N}.bak");
            File.Copy(targetPath, backupPath, true);
            ClearReadOnly(backupPath);
        }

        rollbackEntries[targetPath] = new PatchRollbackEntry(targetPath, backupPath, existedBefore);
        rollbackOrder.Add(targetPath);
    }

    /// <summary>
    /// Undoes targets newest first: existing ones are restored from their backup and new ones are
    /// deleted. Every target is attempted, and the result is false if any restore threw. A target
    /// whose backup is missing is skipped without changing the result.
    /// </summary>
    private static async Task<bool> TryRollbackAsync(IReadOnlyDictionary<string, PatchRollbackEntry> rollbackEntries, IReadOnlyCollection<string> rollbackOrder)
    {
        // Continue after an individual restore fails.
        var succeeded = true;
        foreach (var targetPath in rollbackOrder.Reverse())
        {
            if (!rollbackEntries.TryGetValue(targetPath, out var rollback))
                continue;

            try
            {
                if (rollback.ExistedBefore)
                {
                    if (string.IsNullOrWhiteSpace(rollback.BackupPath) || !System.IO.File.Exists(rollback.BackupPath))
                        continue;

                    var directory = System.IO.Path.GetDirectoryName(rollback.TargetPath);
                    if (!string.IsNullOrWhiteSpace(directory))
                        System.IO.Directory.CreateDirectory(directory);

                    await ReplaceFromBackupAsync(rollback.BackupPath, rollback.TargetPath);
                }
                else if (System.IO.File.Exists(rollback.TargetPath))
                {
                    ClearReadOnly(rollback.TargetPath);
                    System.IO.File.Delete(rollback.TargetPath);
                }
            }
            catch
            {
                // Keep restoring the remaining targets, but remember that recovery was incomplete.
                succeeded = false;
            }
        }
        return succeeded;
    }

    /// <summary>
    /// Overlay entries are verified inside their archive by the bridge, and a mismatch throws with
    /// the verification details rather than returning false. Other entries are hashed on disk. The
    /// size is passed to the bridge only when positive.
    /// </summary>
    private async Task<bool> MatchesAppliedEntryAsync(
        GameInstallInfo install,
        PatchPlanEntry entry,
        CancellationToken cancellationToken)
    {
        if (_packedPatchBridgeService.IsPackedOverlayRelativePath(entry.RelativePath))
        {
            var verification = await _packedPatchBridgeService.VerifyAsync(
                install,
                entry.RelativePath,
                entry.ExpectedHash,
                cancellationToken,
                entry.Size > 0 ? entry.Size : null);
            if (!verification.IsMatch)
                throw new PackedPatchVerificationException(verification, entry.RelativePath);
            return true;
        }

        return await FileHashUtility.MatchesAsync(entry.TargetPath, entry.ExpectedHash, cancellationToken);
    }

    /// <summary>
    /// Deletes the directory recursively; errors are swallowed.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return;

        try
        {
            Directory.Delete(path, true);
        }
        catch
        {
            // A locked leftover should not hide the real apply result.
        }
    }

    /// <summary>
    /// After a server list is written, copies it over its twin so both copies match. Nothing
    /// happens when the target is missing or is not a server list.
    /// </summary>
    private static void MirrorServerListCopies(string targetPath)
    {
        if (string.IsNullOrWhiteSpace(targetPath) || !System.IO.File.Exists(targetPath))
            return;

        var mirrorPath = GetServerListMirrorPath(targetPath);
        if (string.IsNullOrWhiteSpace(mirrorPath))
            return;

        var mirrorDirectory = Path.GetDirectoryName(mirrorPath);
        if (!string.IsNullOrWhiteSpace(mirrorDirectory))
            Directory.CreateDirectory(mirrorDirectory);

        ClearReadOnly(mirrorPath);
        System.IO.File.Copy(targetPath, mirrorPath, true);
    }

    private static string? GetServerListMirrorPath(string targetPath)
    {
        var normalizedTarget = targetPath.Replace('/', '\\');
        var primarySuffix = System.IO.Path.Combine("userdata", "server", "serverlist.txt");
        var newServerSuffix = System.IO.Path.Combine("userdata", "server", "newserver", "serverlist.txt");

        if (normalizedTarget.EndsWith(primarySuffix, StringComparison.OrdinalIgnoreCase))
        {
            return System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(targetPath) ?? string.Empty,
                "newserver",
                "serverlist.txt");
        }

        if (normalizedTarget.EndsWith(newServerSuffix, StringComparison.OrdinalIgnoreCase))
        {
            var serverDirectory = System.IO.Directory.GetParent(System.IO.Path.GetDirectoryName(targetPath) ?? string.Empty)?.FullName;
            if (!string.IsNullOrWhiteSpace(serverDirectory))
                return System.IO.Path.Combine(serverDirectory, "serverlist.txt");
        }

        return null;
    }

    /// <summary>
    /// Best-effort file delete.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
        }
        catch
        {
            // A locked temporary file should not hide the real patch result.
        }
    }

    /// <summary>
    /// Example: 100 MiB splits into 6 segments, 32 MiB is raised to 4, and 1 GiB is capped at 16.
    /// </summary>
    private static int SegmentCountFor(long size) =>
        (int)Math.Clamp(size / SegmentTargetBytes, 4L, 16L);

    /// <summary>
    /// Trusts the hash streamed during download when the expected hash is SHA-256, comparing after
    /// trimming and ignoring case; the file then only needs to exist. A null streamed hash, or a
    /// different hash kind, rehashes the file from disk.
    /// </summary>
    internal static async Task<bool> MatchesDownloadedAsync(string path, string? streamedHash, string expectedHash, CancellationToken token)
    {
        if (streamedHash is not null && ByteDeltaCodec.IsSha256(expectedHash))
            return streamedHash.Equals(expectedHash.Trim(), StringComparison.OrdinalIgnoreCase) && File.Exists(path);
        return await FileHashUtility.MatchesAsync(path, expectedHash, token);
    }

    /// <summary>
    /// Synthetic entry for a gzip download, keyed by the compressed hash and cached with a .gz
    /// extension.
    /// </summary>
    private static PatchPlanEntry CompressedEntry(PatchFileCompressed compressed) => new()
    {
        RelativePath = compressed.Sha256 + ".gz",
        ExpectedHash = compressed.Sha256,
        DownloadUrl = compressed.Url,
        Size = compressed.Size
    };

    /// <summary>
    /// Inflates a gzip cache file into a new output preallocated to the manifest size, hashing as
    /// it writes. The output must not already exist. Too many bytes, the wrong final length, or a
    /// SHA-256 that differs from the expected hash (ignoring case and surrounding spaces) each
    /// throw InvalidDataException.
    /// </summary>
    private static void InflateVerified(string gzipPath, string output, long size, string expectedHash, CancellationToken token)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long written = 0;
        using (var compressed = new FileStream(gzipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
        using (var gzip = new GZipStream(compressed, CompressionMode.Decompress))
        using (var inflated = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
        {
            inflated.SetLength(size);
            var buffer = new byte[1024 * 1024];
            int read;
            while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
            {
                token.ThrowIfCancellationRequested();
                // Stops before writing the read that would pass the size.
                if (read > size - written)
                    throw new InvalidDataException("The compressed copy inflates beyond the manifest size.");
                hasher.AppendData(buffer, 0, read);
                inflated.Write(buffer, 0, read);
                written += read;
            }
            if (written != size)
                throw new InvalidDataException("The compressed copy inflates to the wrong size.");
        }

        if (!Convert.ToHexString(hasher.GetHashAndReset()).Equals(expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The inflated file does not match the manifest hash.");
    }

    /// <summary>
    /// Removes every kind of resume state for a destination: the single-stream .part, the segmented
    /// data and state files, and aria2's partial.
    /// </summary>
    private static void DeletePartials(string destinationPath)
    {
        TryDelete(destinationPath + ".part");
        TryDelete(destinationPath + ".seg");
        TryDelete(destinationPath + ".seg.json");
        Aria2Downloader.DeletePartial(destinationPath);
    }

    /// <summary>
    /// Feeds the first length bytes of an existing partial file into the hash. A file shorter than
    /// recorded throws EndOfStreamException, which the download retry loop treats as retryable.
    /// </summary>
    private static async Task AppendFileToHashAsync(string path, long length, IncrementalHash hasher, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[1024 * 1024];
        var left = length;
        while (left > 0)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), token);
            if (read <= 0)
                throw new EndOfStreamException("The partial download is shorter than recorded.");
            hasher.AppendData(buffer, 0, read);
            left -= read;
        }
    }

    /// <summary>
    /// Downloads parallel byte ranges into a preallocated destination.seg, with progress per
    /// segment stored in destination.seg.json. A failure other than a refused range saves the state
    /// and rethrows, so a later call resumes.
    /// </summary>
    private static async Task<bool> TryDownloadSegmentedAsync(
        string url, string destinationPath, long size,
        CancellationToken cancellationToken, Action<long>? received, Action<long?>? remaining)
    {
        var dataPath = destinationPath + ".seg";
        var statePath = destinationPath + ".seg.json";
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);

        SegmentState? state = null;
        try
        {
            // Saved state is reused only when the data file has the full size and every segment
            // lies within it, with Done between 0 and the segment length. Anything else, including
            // unreadable JSON, recreates both files.
            if (File.Exists(statePath) && File.Exists(dataPath) && new FileInfo(dataPath).Length == size)
            {
                var json = await File.ReadAllTextAsync(statePath, cancellationToken);
                state = Newtonsoft.Json.JsonConvert.DeserializeObject<SegmentState>(json);
                if (state is null || state.Size != size || state.Segments.Count == 0 ||
                    state.Segments.Any(s => s.Start < 0 || s.End > size || s.Start >= s.End || s.Done < 0 || s.Done > s.End - s.Start))
                {
                    state = null;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or Newtonsoft.Json.JsonException or UnauthorizedAccessException)
        {
            state = null;
        }

        if (state is null)
        {
            TryDelete(dataPath);
            TryDelete(statePath);
            state = new SegmentState { Size = size };
            // Segments are equal, with the remainder going to the last one. Example: 104,857,600
            // bytes in 6 segments gives five of 17,476,266 and a last of 17,476,270.
            var count = SegmentCountFor(size);
            var length = size / count;
            for (var index = 0; index < count; index++)
            {
                state.Segments.Add(new Segment
                {
                    Start = index * length,
                    End = index == count - 1 ? size : (index + 1) * length
                });
            }
            // Preallocating the full length lets each segment write at its own offset, and the
            // resume check above relies on that length.
            await using (var data = new FileStream(dataPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                data.SetLength(size);
            }
        }

        // Reports only bytes still missing, so a resumed download counts down from where it
        // stopped.
        remaining?.Invoke(state.Remaining);
        var saveLock = new object();
        var lastSave = Stopwatch.StartNew();
        var segmentState = state;

        // Writes at most once every 2 seconds unless forced. The state goes to a temporary that is
        // moved over the old file, and the lock serialises concurrent segment calls.
        void SaveState(bool force)
        {
            lock (saveLock)
            {
                if (!force && lastSave.ElapsedMilliseconds < 2000)
                    return;
                lastSave.Restart();
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(segmentState);
                var temporaryPath = statePath + ".tmp";
                File.WriteAllText(temporaryPath, json);
                File.Move(temporaryPath, statePath, true);
            }
        }

        SaveState(true);
        // One linked source lets the first failing segment cancel all the others.
        using var group = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Only unfinished segments get a task, and each task waits for a process-wide range slot
        // before connecting.
        var tasks = segmentState.Segments
            .Where(s => s.Done < s.End - s.Start)
            .Select(segment => Task.Run(async () =>
            {
                await RangeConnections.WaitAsync(group.Token);
                try
                {
                    await DownloadSegmentAsync(url, dataPath, segment, received, SaveState, group.Token);
                }
                finally
                {
                    RangeConnections.Release();
                }
            }, group.Token))
            .ToList();
        try
        {
            await Task.WhenAll(tasks);
        }
        catch
        {
            // Cancels the remaining segments and waits for them, so none writes after the state is
            // saved.
            group.Cancel();
            try
            {
                await Task.WhenAll(tasks);
            }
            catch
            {
            }
            try
            {
                SaveState(true);
            }
            catch
            {
            }
            // A server that refuses ranges gets the whole file through the plain downloader instead.
            if (tasks.Any(t => t.Exception?.InnerExceptions.Any(e => e is RangeNotSupportedException) == true))
            {
                TryDelete(dataPath);
                TryDelete(statePath);
                return false;
            }
            throw;
        }

        // On success the state file goes, and the data file takes the destination name.
        TryDelete(statePath);
        await MoveFileWithRetryAsync(dataPath, destinationPath, true, cancellationToken);
        return true;
    }

    /// <summary>
    /// Prefetching is allowed only without a models rebuild and without packed-overlay entries.
    /// </summary>
    private bool CanPrefetch(PatchPlan plan, IReadOnlyCollection<PatchPlanEntry>? modelsCohort) =>
        modelsCohort is null
        && !plan.Entries.Any(e => _packedPatchBridgeService.IsPackedOverlayRelativePath(e.RelativePath));

    private bool IsPackedOverlayEntry(PatchPlanEntry entry) =>
        _packedPatchBridgeService.IsPackedOverlayRelativePath(entry.RelativePath);

    /// <summary>
    /// Holds the cache path of an entry's file, whether it was already cached, and the bytes
    /// fetched over the network. Pack extraction reports a miss with zero network bytes.
    /// </summary>
    private sealed record PatchFileCacheResult(
        string Path,
        bool WasCacheHit,
        long NetworkBytes);

    /// <summary>
    /// BackupPath is null for targets that did not exist before the patch.
    /// </summary>
    private sealed record PatchRollbackEntry(string TargetPath, string? BackupPath, bool ExistedBefore);

    /// <summary>
    /// Serialized resume state for a segmented download. Remaining is derived from the segments and
    /// is not stored.
    /// </summary>
    private sealed class SegmentState
    {
        public long Size { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public long Remaining => Segments.Sum(s => s.End - s.Start - s.Done);

        public List<Segment> Segments { get; set; } = new();
    }

    /// <summary>
    /// A half-open byte range [Start, End) and how many of its bytes are already written.
    /// </summary>
    private sealed class Segment
    {
        public long Start { get; set; }
        public long End { get; set; }
        public long Done { get; set; }
    }

    /// <summary>
    /// Marks a server that will not serve ranges, so TryDownloadSegmentedAsync returns false
    /// instead of rethrowing.
    /// </summary>
    private sealed class RangeNotSupportedException : IOException
    {
        public RangeNotSupportedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Per-entry progress callbacks and a log sink that the prefetcher reports through.
    /// </summary>
    private sealed class PrefetchProgress
    {
        public required Action<PatchPlanEntry, long> Received { get; init; }
        public required Action<PatchPlanEntry, long?> Remaining { get; init; }
        public required Action<string> Log { get; init; }
    }

    /// <summary>
    /// Downloads plan files ahead of the installer, bounded by a byte window, and uses
    /// content packs when they cover enough of the plan.
    /// </summary>
    private sealed class PatchPrefetcher : IAsyncDisposable
    {
        /// <summary>
        /// The installer's order; _index maps each entry to its position in it.
        /// </summary>
        private readonly List<PatchPlanEntry> _order;
        private readonly PrefetchProgress _progress;
        private readonly CancellationTokenSource _cancel;
        private readonly Task _producer;
        /// <summary>
        /// Bytes downloaded or in flight ahead of the installer, guarded by _sync. Charge and pack
        /// sizes raise it; Release and Uncharge lower it.
        /// </summary>
        private long _ahead;
        /// <summary>
        /// One completion per entry, created up front so the installer can await any entry before
        /// its download has started.
        /// </summary>
        private readonly Dictionary<PatchPlanEntry, TaskCompletionSource<PatchFileCacheResult>> _results = new();
        private readonly Dictionary<PatchPlanEntry, PackUnit> _packOf = new();
        /// <summary>
        /// Bytes charged per entry, held until the installer releases that entry.
        /// </summary>
        private readonly Dictionary<PatchPlanEntry, long> _charged = new();
        /// <summary>
        /// The first task for each cache path; later entries sharing that path chain onto it.
        /// </summary>
        private readonly Dictionary<string, Task<PatchFileCacheResult>> _byCachePath = new(StringComparer.OrdinalIgnoreCase);
        private readonly SemaphoreSlim _slots = new(ConcurrentDownloads, ConcurrentDownloads);
        private readonly object _sync = new();
        private readonly List<Task> _running = new();
        /// <summary>
        /// Highest index the installer has asked for; -1 before any request.
        /// </summary>
        private int _installerAt = -1;
        private readonly Dictionary<PatchPlanEntry, int> _index = new();
        /// <summary>
        /// One-shot signal completed whenever the window or the installer position changes, and
        /// replaced once completed. Continuations run asynchronously, so completing it under the
        /// lock does not run the waiting producer inline.
        /// </summary>
        private TaskCompletionSource _windowChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Indexes entries, creates their completions and plans packs before the background
        /// producer starts reading them.
        /// </summary>
        public PatchPrefetcher(
            IEnumerable<PatchPlanEntry> orderedEntries,
            IReadOnlyList<PatchContentPack> packs,
            PrefetchProgress progress,
            CancellationToken cancellationToken)
        {
            _order = orderedEntries.ToList();
            _progress = progress;
            _cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            foreach (var entry in _order)
            {
                _index[entry] = _index.Count;
                _results[entry] = new TaskCompletionSource<PatchFileCacheResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            PlanPacks(packs);
            _producer = Task.Run(ProduceAsync);
        }

        /// <summary>
        /// Number of entries served from packs, and below it the number of distinct packs in use.
        /// </summary>
        public int PackedFiles => _packOf.Count;

        public int PackCount => _packOf.Values.Distinct().Count();

        /// <summary>
        /// Offers packs only entries with no deltas, a SHA-256 hash, a known size and no cached
        /// file yet, grouped by lowercase hash. A pack is used when it covers at least eight needed
        /// hashes.
        /// </summary>
        private void PlanPacks(IReadOnlyList<PatchContentPack> packs)
        {
            if (packs.Count == 0)
                return;

            var candidates = _order
                .Where(e => e.Deltas.Count == 0
                    && ByteDeltaCodec.IsSha256(e.ExpectedHash)
                    && e.Size is >= 0
                    && !File.Exists(GetCachePath(e)))
                .GroupBy(e => e.ExpectedHash.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            // A hash taken by an earlier pack is never offered to a later one.
            var claimed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pack in packs)
            {
                var files = pack.Files
                    .Distinct(StringComparer.Ordinal)
                    .Where(hash => candidates.ContainsKey(hash) && !claimed.Contains(hash))
                    .ToList();
                // Each hash counts once, using its first entry's size. Example: with a raw size of
                // 1,000 MiB, 650 MiB covered qualifies because it reaches 600; 550 MiB does not.
                var coveredBytes = files.Sum(hash => candidates[hash][0].Size ?? 0L);
                // A pack is only worth it when most of its bytes are files this plan needs.
                if (files.Count < 8 || pack.RawSize <= 0 || coveredBytes < pack.RawSize * PackUseThreshold)
                    continue;

                var unit = new PackUnit { Pack = pack };
                foreach (var hash in files)
                {
                    claimed.Add(hash);
                    foreach (var entry in candidates[hash])
                    {
                        unit.Entries.Add(entry);
                        _packOf[entry] = unit;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the installer's position forward (never back) and wakes the producer, which may
        /// then start this entry even when the window is full.
        /// </summary>
        public Task<PatchFileCacheResult> GetAsync(PatchPlanEntry entry)
        {
            lock (_sync)
            {
                _installerAt = Math.Max(_installerAt, _index[entry]);
                _windowChanged.TrySetResult();
            }
            return _results[entry].Task;
        }

        /// <summary>
        /// Frees the bytes charged to an entry the installer has finished with.
        /// </summary>
        public void Release(PatchPlanEntry entry)
        {
            lock (_sync)
            {
                if (_charged.Remove(entry, out var bytes))
                    _ahead -= bytes;
                _windowChanged.TrySetResult();
            }
        }

        /// <summary>
        /// Charges accumulate per entry, and Release frees them all together.
        /// </summary>
        private void Charge(PatchPlanEntry entry, long bytes)
        {
            lock (_sync)
            {
                _charged[entry] = (_charged.TryGetValue(entry, out var charged) ? charged : 0) + bytes;
                _ahead += bytes;
            }
        }

        /// <summary>
        /// Returns bytes not tied to any entry, such as a pack's zip size.
        /// </summary>
        private void Uncharge(long bytes)
        {
            lock (_sync)
            {
                _ahead -= bytes;
                _windowChanged.TrySetResult();
            }
        }

        /// <summary>
        /// Waits until the bytes fit the window. If nothing is ahead it proceeds at once, so an
        /// entry larger than the window still goes alone. Example: 900 MiB ahead and 200 MiB
        /// requested must wait, since 1,100 MiB exceeds 1,024. The signal is captured under the
        /// lock, so a change between the check and the wait is not missed.
        /// </summary>
        private async Task WaitForWindowAsync(long bytes, int index)
        {
            while (true)
            {
                Task changed;
                lock (_sync)
                {
                    // The entry the installer is waiting for always goes, whatever the window holds.
                    if (_ahead <= 0 || _ahead + bytes <= PrefetchWindowBytes || index <= _installerAt)
                        return;
                    if (_windowChanged.Task.IsCompleted)
                        _windowChanged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    changed = _windowChanged.Task;
                }
                await changed.WaitAsync(_cancel.Token);
            }
        }

        /// <summary>
        /// Walks entries in installer order and waits for window space and a free slot before each
        /// download. Any failure, including cancellation, faults every completion not yet set.
        /// </summary>
        private async Task ProduceAsync()
        {
            try
            {
                foreach (var entry in _order)
                {
                    _cancel.Token.ThrowIfCancellationRequested();
                    if (_packOf.TryGetValue(entry, out var unit))
                    {
                        // A pack starts when its first member comes up. It is charged for its
                        // members plus the zip, and later members are skipped here.
                        if (!unit.Started)
                        {
                            unit.Started = true;
                            var unitBytes = unit.Entries.Sum(e => e.Size ?? 0L);
                            // The window check uses the first member's index, so once the
                            // installer reaches that member the whole pack can start.
                            await WaitForWindowAsync(unitBytes + unit.Pack.Size, _index[entry]);
                            await _slots.WaitAsync(_cancel.Token);
                            foreach (var member in unit.Entries)
                                Charge(member, member.Size ?? 0L);
                            lock (_sync)
                            {
                                _ahead += unit.Pack.Size;
                            }
                            Track(RunPackAsync(unit));
                        }
                    }
                    else
                    {
                        var cachePath = GetCachePath(entry);
                        if (_byCachePath.TryGetValue(cachePath, out var earlier))
                        {
                            // An entry whose cache file is already being fetched chains onto that
                            // fetch without taking a slot or a charge.
                            Track(RunAfterAsync(earlier, entry));
                        }
                        else
                        {
                            var size = entry.Size ?? 0L;
                            await WaitForWindowAsync(size, _index[entry]);
                            await _slots.WaitAsync(_cancel.Token);
                            Charge(entry, size);
                            // Registered so later entries sharing this cache file chain onto this
                            // download.
                            _byCachePath[cachePath] = _results[entry].Task;
                            Track(RunFileAsync(entry));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                foreach (var result in _results.Values)
                    result.TrySetException(exception);
            }
        }

        private void Track(Task task)
        {
            lock (_running)
            {
                _running.Add(task);
            }
        }

        /// <summary>
        /// Waits for the earlier download of the same cache file, ignoring how it ended, then
        /// resolves this entry itself.
        /// </summary>
        private async Task RunAfterAsync(Task earlier, PatchPlanEntry entry)
        {
            try
            {
                try
                {
                    await earlier;
                }
                catch
                {
                    // The earlier download's failure is reported on its own entry.
                }
                var result = await EnsureCachedFileAsync(entry, _cancel.Token, null,
                    count => _progress.Received(entry, count),
                    bytes => _progress.Remaining(entry, bytes));
                _results[entry].TrySetResult(result);
            }
            catch (Exception exception)
            {
                _results[entry].TrySetException(exception);
            }
        }

        /// <summary>
        /// Resolves one entry through EnsureCachedFileAsync. The slot is released however the entry
        /// ends.
        /// </summary>
        private async Task RunFileAsync(PatchPlanEntry entry)
        {
            try
            {
                var result = await EnsureCachedFileAsync(entry, _cancel.Token, null,
                    count => _progress.Received(entry, count),
                    bytes => _progress.Remaining(entry, bytes));
                _results[entry].TrySetResult(result);
            }
            catch (Exception exception)
            {
                _results[entry].TrySetException(exception);
            }
            finally
            {
                _slots.Release();
            }
        }

        /// <summary>
        /// Fetches or reuses the pack zip, verifies it, and extracts the members it holds. Members
        /// it did not deliver fall back to individual downloads under the same slot.
        /// </summary>
        private async Task RunPackAsync(PackUnit unit)
        {
            var pack = unit.Pack;
            var packPath = Path.Combine(LauncherRuntimePaths.PatchFileCacheRoot, "packs", pack.Sha256 + ".zip");
            var done = new HashSet<PatchPlanEntry>();
            try
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(packPath)!);
                    var first = unit.Entries[0];
                    // A zip already cached with the right hash is reused without downloading.
                    if (!await FileHashUtility.MatchesAsync(packPath, pack.Sha256, _cancel.Token))
                    {
                        TryDelete(packPath);
                        // Download progress for the zip is attributed to the first member.
                        var hash = await DownloadAsync(pack.Url, packPath, pack.Size, _cancel.Token,
                            count => _progress.Received(first, count), null);
                        if (!await MatchesDownloadedAsync(packPath, hash, pack.Sha256, _cancel.Token))
                        {
                            // The mismatch is counted against the first mirror candidate for the
                            // pack URL.
                            DistributionMirrors.ReportFailure(DistributionMirrors.GetCandidates(pack.Url)[0],
                                new InvalidDataException("pack hash mismatch"));
                            throw new InvalidDataException("pack failed hash verification");
                        }
                    }
                    foreach (var entry in unit.Entries)
                        _progress.Remaining(entry, 0);
                    await Task.Run(() => ExtractPack(packPath, unit, done), _cancel.Token);
                }
                catch (Exception exception) when (!_cancel.IsCancellationRequested)
                {
                    // Outside cancellation, a pack failure is only logged; members not extracted
                    // fall back to individual downloads below.
                    _progress.Log($"Pack {pack.Sha256[..12]} unavailable ({exception.GetType().Name}: {exception.Message}); downloading its files one by one.");
                }
                catch (Exception exception)
                {
                    // On cancellation the unit's completions fault, its slot is released and the
                    // fallback is skipped. The finally still runs.
                    foreach (var entry in unit.Entries)
                        _results[entry].TrySetException(exception);
                    _slots.Release();
                    return;
                }
            }
            finally
            {
                // The zip is always removed and its bytes returned to the window. Member bytes
                // stay charged until the installer releases them.
                TryDelete(packPath);
                Uncharge(pack.Size);
            }

            var rest = unit.Entries.Where(e => !done.Contains(e)).ToList();
            try
            {
                // Up to four cache-path groups download at once inside this pack's single slot.
                await Parallel.ForEachAsync(
                    rest.GroupBy(e => GetCachePath(e), StringComparer.OrdinalIgnoreCase),
                    new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = _cancel.Token },
                    async (group, token) =>
                    {
                        // Entries sharing a cache file download one after the other.
                        foreach (var entry in group)
                        {
                            try
                            {
                                var result = await EnsureCachedFileAsync(entry, token, null,
                                    count => _progress.Received(entry, count),
                                    bytes => _progress.Remaining(entry, bytes));
                                _results[entry].TrySetResult(result);
                            }
                            catch (Exception exception)
                            {
                                _results[entry].TrySetException(exception);
                            }
                        }
                    });
            }
            catch (Exception exception)
            {
                foreach (var entry in rest)
                    _results[entry].TrySetException(exception);
            }
            finally
            {
                _slots.Release();
            }
        }

        /// <summary>
        /// Zip entries are named by lowercase hash. Each match streams to a temporary beside the
        /// cache file, bounded by the manifest size and hashed as it goes. The first member's cache
        /// path receives the file by move unless it already exists; members with a different cache
        /// path get copies. Each resolved member completes as a cache miss with zero network bytes.
        /// </summary>
        private void ExtractPack(string packPath, PackUnit unit, HashSet<PatchPlanEntry> done)
        {
            var byHash = unit.Entries
                .GroupBy(e => e.ExpectedHash.Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            using var archive = ZipFile.OpenRead(packPath);
            var buffer = new byte[1024 * 1024];
            foreach (var zipEntry in archive.Entries)
            {
                _cancel.Token.ThrowIfCancellationRequested();
                var name = zipEntry.FullName.ToLowerInvariant();
                // Entries whose name does not match a member's hash are skipped.
                if (!byHash.TryGetValue(name, out var entries))
                    continue;
                // A missing manifest size becomes -1, which no zip entry length matches, so that
                // member falls back.
                var expectedLength = entries[0].Size ?? -1L;
                if (zipEntry.Length != expectedLength)
                    continue;

                var cachePath = GetCachePath(entries[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                var extractingPath = cachePath + ".pack-" + Guid.NewGuid().ToString("N");
                try
                {
                    using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    long written = 0;
                    using (var source = zipEntry.Open())
                    using (var output = new FileStream(extractingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
                    {
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            written += read;
                            if (written > expectedLength)
                                throw new InvalidDataException("pack entry is larger than the manifest size");
                            hasher.AppendData(buffer, 0, read);
                            output.Write(buffer, 0, read);
                        }
                    }

                    var hash = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
                    // A wrong length or hash leaves these members out of done, so they download on
                    // their own.
                    if (written != expectedLength || hash != name)
                        continue;

                    foreach (var entry in entries)
                    {
                        var entryCachePath = GetCachePath(entry);
                        if (done.Contains(entry))
                            continue;
                        if (entryCachePath.Equals(cachePath, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!File.Exists(entryCachePath))
                                File.Move(extractingPath, entryCachePath);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(entryCachePath)!);
                            // Copies from the temporary if it was not moved, otherwise from the
                            // cache file it became or that already existed.
                            File.Copy(File.Exists(extractingPath) ? extractingPath : cachePath, entryCachePath, true);
                        }
                        done.Add(entry);
                        _results[entry].TrySetResult(new PatchFileCacheResult(entryCachePath, false, 0));
                    }
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    // The entry falls back to its own download.
                }
                finally
                {
                    TryDelete(extractingPath);
                }
            }
        }

        /// <summary>
        /// Cancels everything, waits for the producer and every tracked download, then cancels
        /// completions still pending so an awaiting installer does not hang.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _cancel.Cancel();
            try
            {
                await _producer;
            }
            catch
            {
            }

            Task[] running;
            lock (_running)
            {
                running = _running.ToArray();
            }
            try
            {
                await Task.WhenAll(running);
            }
            catch
            {
            }

            foreach (var result in _results.Values)
                result.TrySetCanceled();
            _cancel.Dispose();
        }

        /// <summary>
        /// Started is set by the producer at the first member, so each pack is launched only once.
        /// </summary>
        private sealed class PackUnit
        {
            public required PatchContentPack Pack { get; init; }
            public bool Started { get; set; }
            public List<PatchPlanEntry> Entries { get; } = new();
        }
    }
}
