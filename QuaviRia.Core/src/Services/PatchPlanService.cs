/*
 * Builds patch plans, which are lists of files to download with a reason for each, by comparing
 * the patch feed's manifest against a game install. It serves four flows: full verification, a
 * quick anchor check with its repair plan, a version upgrade from recorded previous hashes, and a
 * published version delta. Every flow rejects or drops manifest paths that fail
 * IsPatchableRelativePath and maps the rest to disk with ResolveTargetPath. In full verification
 * and the published delta, root archives (element/<name>.pck) are ordered first, so that a root
 * planned for replacement forces every overlay of its category into the plan. Every plan-building
 * method passes its entries through ExpandCapacityRepairs before returning, which may pull in a
 * whole category for an archive rebuild. Full verification hashes plain files up front in
 * parallel, reuses the persisted verified-file index unless a full hash or a pending repair is in
 * effect, and holds the repair guard for the whole build.
 */
using QuaviRia.Core.Models;
using QuaviRia.Core.Utilities;

namespace QuaviRia.Core.Services;

public sealed class PatchPlanService
{
    /// <summary>
    /// Existing root archives larger than this (256 MiB) are dropped from quick-check candidates by
    /// ShouldVerifyExistingRootPack. A root with no declared size is dropped as well, because the
    /// size pattern requires a value above zero.
    /// </summary>
    private const long ExistingRootPackVerifyLimitBytes = 268435456L;
    /// <summary>
    /// Worker count for small files in the precheck. Together with the single large-file loop, at
    /// most four files are hashed at the same time.
    /// </summary>
    private const int VerifyParallelism = 3;
    /// <summary>
    /// Files whose declared manifest size is at least this (64 MiB) are hashed one after another
    /// rather than on the parallel workers. A missing size counts as zero, so such a file goes to
    /// the small set.
    /// </summary>
    private const long VerifyLargeFileBytes = 67108864L;

    /// <summary>
    /// Source of the manifest. BuildCompleteAsync, CheckAnchorsAsync and BuildAnchorRepairPlanAsync
    /// load it through this on each call, while the other two plan builders receive a manifest as a
    /// parameter.
    /// </summary>
    private readonly PatchManifestService _manifestService;
    /// <summary>
    /// Decides which relative paths are packed overlays and answers whether such an overlay matches
    /// its expected hash. For those paths it is used instead of hashing a loose file.
    /// </summary>
    private readonly PackedPatchBridgeService _packedPatchBridgeService;

    /// <summary>
    /// When no bridge service is passed, a default one is created, so the field is never null after
    /// construction.
    /// </summary>
    public PatchPlanService(PatchManifestService manifestService, PackedPatchBridgeService? packedPatchBridgeService = null)
    {
        _manifestService = manifestService;
        _packedPatchBridgeService = packedPatchBridgeService ?? new PackedPatchBridgeService();
    }

    /// <summary>
    /// Runs the whole build on the thread pool. The token given to Task.Run only prevents the start
    /// if it is already cancelled; later cancellation is observed inside the build itself.
    /// </summary>
    public Task<PatchPlan> BuildAsync(LauncherSettings settings, GameInstallInfo install, IProgress<PatchPlanProgress>? progress = null, CancellationToken cancellationToken = default, bool fullHash = false)
        => Task.Run(() => BuildCompleteAsync(settings, install, progress, cancellationToken, fullHash), cancellationToken);

    /// <summary>
    /// Numbers from the latest precheck that completed. It is set only after
    /// PrecheckPlainFilesAsync finishes without throwing, so a failed or cancelled precheck leaves
    /// the previous value in place. BuildCompleteAsync reads it for its closing message.
    /// </summary>
    public VerifyStatistics? LastVerifyStatistics { get; private set; }

    /// <summary>
    /// Hashed counts every file that reached the hashing branch, including ones whose read failed.
    /// HashedBytes adds the file length whenever it could be read, even if hashing then failed.
    /// FullHash is true whenever the index was off, which covers a pending repair as well as an
    /// explicit full hash.
    /// </summary>
    public sealed record VerifyStatistics(int Files, int FromRecord, int Hashed, long HashedBytes, TimeSpan Elapsed, bool FullHash);

    /// <summary>
    /// Verifies every plain (non-packed) file. Files with a known hash in the persisted index are
    /// answered from it; the rest are hashed in parallel. A pending repair or
    /// <paramref name="fullHash"/> forces every file to be hashed and does not trust the index.
    /// </summary>
    private async Task<Dictionary<string, bool>> PrecheckPlainFilesAsync(GameInstallInfo install, IReadOnlyList<PatchManifestFile> files, bool fullHash, IProgress<PatchPlanProgress>? progress, CancellationToken cancellationToken)
    {
        // Times the whole precheck for VerifyStatistics.Elapsed. The reportClock below is separate
        // and only throttles progress reports.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The index is loaded even when lookups are off, because new SHA-256 results are still
        // recorded into it and saved at the end.
        var index = VerifiedFileIndex.Load(install);
        // Either fullHash or a pending repair turns index lookups off, so every existing file is
        // hashed. Recording into the index continues in both cases.
        var useIndex = !fullHash && !ClientRepairGuard.IsPending(install);
        // Written by several workers at once. Keys compare case-insensitively, so a later lookup
        // with a differently cased path still finds its entry.
        var results = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // These counters change only through Interlocked, because the large-file loop and the
        // small-file workers run at the same time.
        var done = 0;
        var fromRecord = 0;
        var hashed = 0;
        var hashedBytes = 0L;
        var reportClock = System.Diagnostics.Stopwatch.StartNew();
        var reportSync = new object();
        var total = files.Count;

        // Decides one file in a fixed order: a present mutable seed file passes, a missing file
        // fails, an index hit is compared without reading the file, and anything else is hashed.
        // It then stores the result and may report progress.
        async Task VerifyAsync(PatchManifestFile file, CancellationToken token)
        {
            var target = ResolveTargetPath(install, file.RelativePath);
            bool ok;
            // Mutable seed files pass on existence alone, before any hashing, so local edits to
            // them never appear as damage.
            if (IsMutableInstallSeedSatisfied(file.RelativePath, target))
            {
                ok = true;
            }
            else if (!File.Exists(target))
            {
                ok = false;
            }
            else if (useIndex && index.TryGetKnownHash(file.RelativePath, target) is { } knownHash)
            {
                // The manifest hash is trimmed before the case-insensitive comparison, so
                // surrounding spaces or letter case in the feed do not cause a mismatch. The index
                // value is compared as stored.
                ok = knownHash.Equals(file.ExpectedHash.Trim(), StringComparison.OrdinalIgnoreCase);
                Interlocked.Increment(ref fromRecord);
            }
            else
            {
                long actualSize = 0;
                try
                {
                    actualSize = new FileInfo(target).Length;
                    // The expected hash is passed along with the path. The result is compared in
                    // the same trimmed, case-insensitive way as an index hit.
                    var actual = await FileHashUtility.ComputeAsync(target, file.ExpectedHash, token);
                    ok = actual.Equals(file.ExpectedHash.Trim(), StringComparison.OrdinalIgnoreCase);
                    // Only SHA-256 results are recorded, and they are recorded whether the file
                    // matched or not. The index therefore holds what the disk contains, not what
                    // the manifest wants.
                    if (ByteDeltaCodec.IsSha256(actual))
                        index.Record(file.RelativePath, target, actual);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { ok = false; }
                // I/O and access errors mark the file as failed instead of aborting the precheck.
                // Any other exception, including cancellation, surfaces through Task.WhenAll. A
                // failed read still counts as hashed.
                Interlocked.Increment(ref hashed);
                Interlocked.Add(ref hashedBytes, actualSize);
            }
            // The key is the manifest path exactly as written, which is the same string
            // BuildCompleteAsync later looks up.
            results[file.RelativePath] = ok;
            var processed = Interlocked.Increment(ref done);
            // Limits progress to about one report per 100 ms across all workers, except that the
            // call bringing the count to the total is never skipped. The return only skips this
            // file's report; its result is already stored.
            lock (reportSync)
            {
                if (reportClock.ElapsedMilliseconds < 100 && processed != total)
                    return;
                reportClock.Restart();
            }
            // ChangedFiles is zero in this phase because repair entries are only created
            // afterwards, in BuildCompleteAsync.
            progress?.Report(new PatchPlanProgress
            {
                ProcessedFiles = processed,
                TotalFiles = total,
                ChangedFiles = 0,
                CurrentFile = file.RelativePath,
                Message = useIndex
                    ? $"Verifying {processed:N0} / {total:N0} files ({Volatile.Read(ref fromRecord):N0} unchanged since their last check)"
                    : $"Verifying {processed:N0} / {total:N0} files (full hash)"
            });
        }

        try
        {
            // Splits files by declared size. With the 64 MiB limit, a 100 MiB archive goes to the
            // sequential list and a 2 MiB texture goes to the parallel one.
            var large = files.Where(f => f.Size.GetValueOrDefault() >= VerifyLargeFileBytes).ToList();
            var small = files.Where(f => f.Size.GetValueOrDefault() < VerifyLargeFileBytes).ToList();

            // Large files are hashed one at a time.
            var largeTask = Task.Run(async () =>
            {
                // Each large file is awaited before the next one starts, so only one large file is
                // read at a time.
                foreach (var file in large)
                    await VerifyAsync(file, cancellationToken);
            }, cancellationToken);

            // Small files run on a few parallel workers.
            var smallTask = Parallel.ForEachAsync(small, new ParallelOptions
            {
                MaxDegreeOfParallelism = VerifyParallelism,
                CancellationToken = cancellationToken
            }, async (file, token) => await VerifyAsync(file, token));

            // Both groups run concurrently and are awaited together. WhenAll waits for both to
            // finish before any exception is rethrown.
            await Task.WhenAll(largeTask, smallTask);
        }
        finally
        {
            // Saved in finally, so hashes recorded before a cancellation or error are kept for the
            // next run.
            index.Save();
        }

        // Built from the counters once both groups have finished, when no worker is still writing
        // them. FullHash is simply the inverse of useIndex.
        LastVerifyStatistics = new VerifyStatistics(files.Count, fromRecord, hashed, hashedBytes, watch.Elapsed, !useIndex);
        // Copied into a plain case-insensitive dictionary for the caller.
        return new Dictionary<string, bool>(results, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Performs full verification. It first checks that the manifest is a live, complete, non-empty
    /// list of patchable paths. It then prechecks plain files in bulk, walks every manifest file in
    /// order to build entries, and clears the pending-repair mark only when nothing needs repair.
    /// </summary>
    private async Task<PatchPlan> BuildCompleteAsync(LauncherSettings settings, GameInstallInfo install, IProgress<PatchPlanProgress>? progress, CancellationToken cancellationToken,bool fullHash=false)
    {
        // The repair guard is held for the whole build and released by using when the method
        // returns or throws.
        using var planLock = ClientRepairGuard.Acquire(install);
        var manifest = await _manifestService.LoadAsync(settings, cancellationToken);
        // A missing manifest gives an empty plan. Each rule after this one throws instead, so a
        // cached, empty, partial or unsafe list never yields a full-verification plan.
        if (manifest == null) return new PatchPlan();
        if (manifest.IsFromCache) throw new InvalidOperationException("Cannot fully verify against a cached file list. The live patch feed must be reachable; no full verification was completed.");
        if (manifest.Files.Count == 0) throw new InvalidOperationException("An empty file list cannot establish full verification.");
        // A non-blank FromVersion marks a partial update list, which is rejected here.
        if (!string.IsNullOrWhiteSpace(manifest.FromVersion)) throw new InvalidOperationException("A partial update list cannot establish full verification. The complete file list is required.");
        if (manifest.Files.Any(file => !IsPatchableRelativePath(file.RelativePath))) throw new InvalidOperationException("The file list contains an unsupported path. Full verification was not completed.");
        // OrderBy on a bool sorts false first, so root archives (non-null category, key false)
        // come before all other files. OrderBy is stable, so manifest order is kept within each
        // group. Roots must be decided first so that replacingArchives is filled by the time
        // overlays are reached.
        var manifestFiles = manifest.Files.OrderBy(file => TryGetRootPackedCategory(file.RelativePath) == null).ToList();
        // Categories whose root archive is already planned for download. Overlays in those
        // categories are then planned too.
        var replacingArchives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Root archives that carry packed overlays are checked as a complete baseline below;
        // every other non-overlay file is byte-compared in one pass.
        var plainFiles = manifestFiles.Where(file =>
        {
            // Packed overlays are never hashed as loose files in the bulk pass; they are checked
            // one by one in the main loop.
            if (_packedPatchBridgeService.IsPackedOverlayRelativePath(file.RelativePath))
                return false;
            var category = TryGetRootPackedCategory(file.RelativePath);
            // A root archive is left out of the bulk pass only when its category is an overlay
            // category and the manifest lists overlays for it. For example, element/models.pck
            // alongside element/models/... entries is checked by the full baseline routine
            // instead.
            return category == null || !PackedOverlayCategories.Contains(category) || !HasPackedOverlayFiles(manifestFiles, category);
        }).ToList();
        // Every file in plainFiles gets a precomputed answer. The main loop uses the presence of a
        // key to tell whether the precheck already reported progress for that file.
        var precomputed = await PrecheckPlainFilesAsync(install, plainFiles, fullHash, progress, cancellationToken);
        var entries = new List<PatchPlanEntry>();
        var processedFiles = 0;
        var totalFiles = manifestFiles.Count;
        foreach (var file in manifestFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var targetPath = ResolveTargetPath(install, file.RelativePath);
            // Only files outside the precheck get a per-file message, since the precheck already
            // reported progress for the others.
            if (!precomputed.ContainsKey(file.RelativePath))
                progress?.Report(new PatchPlanProgress { ProcessedFiles = processedFiles, TotalFiles = totalFiles, ChangedFiles = entries.Count, CurrentFile = file.RelativePath, Message = $"Verifying {file.RelativePath} ({processedFiles + 1:N0} / {totalFiles:N0})" });
            var overlayCategory = TryGetPackedOverlayCategory(file.RelativePath);
            // True for an overlay whose root archive in the same category was already planned.
            // This can happen because roots were sorted first.
            var followsReplacement = overlayCategory != null && replacingArchives.Contains(overlayCategory);
            var rootCategory = TryGetRootPackedCategory(file.RelativePath);
            bool patched;
            // A root archive with overlays in the manifest is passed to
            // PackedArchiveReadFallback.VerifyCompleteBaseline, together with its expected hash
            // and the listed overlay paths, with entry-level progress. It does not go through a
            // single file-hash comparison.
            if (rootCategory != null && PackedOverlayCategories.Contains(rootCategory) && HasPackedOverlayFiles(manifestFiles, rootCategory))
            {
                // Overlay paths are handed over without the leading eight characters, so
                // element/models/npc/a.ski becomes models/npc/a.ski.
                var overlayPaths = manifestFiles
                    .Where(f => string.Equals(TryGetPackedOverlayCategory(f.RelativePath), rootCategory, StringComparison.OrdinalIgnoreCase))
                    .Select(f => f.RelativePath["element/".Length..])
                    .ToArray();
                patched = PackedArchiveReadFallback.VerifyCompleteBaseline(targetPath, file.ExpectedHash, overlayPaths, cancellationToken, (checkedEntries, totalEntries) =>
                    progress?.Report(new PatchPlanProgress { ProcessedFiles = processedFiles, TotalFiles = totalFiles, ChangedFiles = entries.Count, CurrentFile = file.RelativePath, Message = $"Checking all contents of {file.RelativePath}: {checkedEntries:N0} / {totalEntries:N0}" }));
            }
            else
            {
                // An overlay that follows a planned root replacement fails without any check.
                // Otherwise the precheck answer is used, falling back to MatchesManifestFileAsync
                // for files outside plainFiles, such as packed overlays.
                patched = !followsReplacement && (precomputed.TryGetValue(file.RelativePath, out var precheck)
                    ? precheck
                    : await MatchesManifestFileAsync(install, file, cancellationToken));
                // A root archive that otherwise matches still fails when a .pkx file sits beside
                // it on disk and the manifest lists no .pkx for it. For example, element/gfx.pck
                // with gfx.pkx on disk but no element/gfx.pkx entry is planned for download.
                if (patched && rootCategory != null && File.Exists(Path.ChangeExtension(targetPath, ".pkx")) && !manifestFiles.Any(f => f.RelativePath.Equals(Path.ChangeExtension(file.RelativePath, ".pkx"), StringComparison.OrdinalIgnoreCase)))
                    patched = false;
            }
            if (patched)
            {
                processedFiles++;
                // Matching files from the precheck stay silent, except for the very last file, so
                // the reported count still reaches the total.
                if (!precomputed.ContainsKey(file.RelativePath) || processedFiles == totalFiles)
                    progress?.Report(new PatchPlanProgress { ProcessedFiles = processedFiles, TotalFiles = totalFiles, ChangedFiles = entries.Count, CurrentFile = string.Empty, Message = $"Verified {processedFiles:N0} / {totalFiles:N0} files" });
            }
            else
            {
                // The reason distinguishes a forced overlay, a file present with other content,
                // and a file that is absent. Existence is checked again at this point, after the
                // comparison.
                entries.Add(new PatchPlanEntry
                {
                    RelativePath = file.RelativePath,
                    TargetPath = targetPath,
                    ExpectedHash = file.ExpectedHash,
                    DownloadUrl = file.DownloadUrl,
                    Size = file.Size,
                    Deltas = file.Deltas,
                    Compressed = file.Compressed,
                    Reason = followsReplacement ? "base archive replacement requires overlay" : File.Exists(targetPath) ? "hash mismatch" : "missing"
                });
                // Any root archive marked for repair records its category, so later overlays of
                // that category are forced in. Roots outside the overlay categories are recorded
                // too, but no overlay ever maps to them.
                var category = TryGetRootPackedCategory(file.RelativePath);
                if (category != null) replacingArchives.Add(category);
                processedFiles++;
                progress?.Report(new PatchPlanProgress
                {
                    ProcessedFiles = processedFiles,
                    TotalFiles = totalFiles,
                    ChangedFiles = entries.Count,
                    CurrentFile = string.Empty,
                    Message = $"Repair needed in {entries.Count:N0} files | {processedFiles:N0} / {totalFiles:N0} checked"
                });
            }
        }
        // The closing message adds the number of files answered from the index, along with the
        // hint for forcing a full read, only when that number is above zero.
        progress?.Report(new PatchPlanProgress { ProcessedFiles = totalFiles, TotalFiles = totalFiles, ChangedFiles = entries.Count, CurrentFile = string.Empty, Message = (entries.Count > 0 ? $"Verification finished. {entries.Count:N0} files need repair." : $"Verification finished. {totalFiles:N0} files are in sync.")+(LastVerifyStatistics is { FromRecord: > 0 }?$" {LastVerifyStatistics.FromRecord:N0} unchanged files were trusted from their last check; Shift+click Verify Files to re-read every file.":string.Empty) });

        // The pending-repair mark is cleared only after a clean pass. With zero entries,
        // ExpandCapacityRepairs has no overlay groups and cannot add anything, so clearing before
        // it cannot hide a rebuild.
        if (entries.Count == 0) ClientRepairGuard.ClearVerified(install);
        // May add root archives and sibling overlays when an overlay change needs an archive
        // rebuild.
        entries = ExpandCapacityRepairs(manifest, install, entries);
        return new PatchPlan { Manifest = manifest, Install = install, IsFullVerification = true, Entries = entries.AsReadOnly() };
    }

    /// <summary>
    /// Quick health check over fixed lists of key files, without building a plan. A pending repair
    /// returns before the manifest is even loaded.
    /// </summary>
    public async Task<ClientQuickCheckResult> CheckAnchorsAsync(LauncherSettings settings, GameInstallInfo install, CancellationToken cancellationToken = default)
    {
        if (ClientRepairGuard.IsPending(install))
        {
            return new ClientQuickCheckResult
            {
                IncompleteRepair = true
            };
        }

        var manifest = await _manifestService.LoadAsync(settings, cancellationToken);
        if (manifest == null)
        {
            return new ClientQuickCheckResult();
        }

        // Candidates follow the existing-install rules, so a large existing root archive, or one
        // with overlays, is dropped. The advisory element/configs.pck is therefore checked only
        // when it survives this filter.
        var files = SelectPlanCandidateFiles(manifest.Files, install, preferPackedOverlaysForExistingInstall: true).ToList();
        var anchorLookup = new HashSet<string>(QuickCheckAnchorPaths, StringComparer.OrdinalIgnoreCase);
        // Duplicate manifest rows for one path collapse to the first, so each anchor is checked
        // once.
        var anchors = files
            .Where(file => anchorLookup.Contains(file.RelativePath))
            .GroupBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        var advisoryLookup = new HashSet<string>(AdvisoryQuickCheckPaths, StringComparer.OrdinalIgnoreCase);
        var advisoryFiles = files
            .Where(file => advisoryLookup.Contains(file.RelativePath))
            .GroupBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        // A manifest containing none of the listed files still counts as loaded, with all counts
        // left at zero.
        if (anchors.Count == 0 && advisoryFiles.Count == 0)
        {
            return new ClientQuickCheckResult { ManifestLoaded = true };
        }

        var matched = 0;
        var mismatched = 0;
        foreach (var file in anchors)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Anchors use the lenient check, where the mutable userdata anchors pass on existence
            // alone.
            if (await MatchesQuickCheckAnchorAsync(install, file, cancellationToken))
            {
                matched++;
            }
            else
            {
                mismatched++;
            }
        }

        var advisoryMatched = 0;
        var advisoryMismatchedPaths = new List<string>();
        foreach (var file in advisoryFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Advisory files use the strict comparison and are reported by path, separately from
            // the anchor counts.
            if (await MatchesManifestFileAsync(install, file, cancellationToken))
            {
                advisoryMatched++;
            }
            else
            {
                advisoryMismatchedPaths.Add(file.RelativePath);
            }
        }

        return new ClientQuickCheckResult
        {
            ManifestLoaded = true,
            AnchorsChecked = anchors.Count,
            AnchorsMatched = matched,
            AnchorsMismatched = mismatched,
            AdvisoryFilesChecked = advisoryFiles.Count,
            AdvisoryFilesMatched = advisoryMatched,
            AdvisoryFilesMismatched = advisoryMismatchedPaths.Count,
            AdvisoryMismatchedPaths = advisoryMismatchedPaths.AsReadOnly()
        };
    }

    /// <summary>
    /// Plans downloads for the same anchor set that CheckAnchorsAsync inspects, turning each
    /// mismatch into an entry. Unlike the check, it does not stop on a pending repair and does not
    /// take the repair guard.
    /// </summary>
    public async Task<PatchPlan> BuildAnchorRepairPlanAsync(LauncherSettings settings, GameInstallInfo install, IProgress<PatchPlanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var manifest = await _manifestService.LoadAsync(settings, cancellationToken);
        if (manifest == null)
        {
            return new PatchPlan();
        }

        var files = SelectPlanCandidateFiles(manifest.Files, install, preferPackedOverlaysForExistingInstall: true).ToList();
        var anchorLookup = new HashSet<string>(QuickCheckAnchorPaths, StringComparer.OrdinalIgnoreCase);
        var anchors = files
            .Where(file => anchorLookup.Contains(file.RelativePath))
            .GroupBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        var entries = new List<PatchPlanEntry>();
        var processedFiles = 0;
        var totalFiles = anchors.Count;

        foreach (var file in anchors)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new PatchPlanProgress
            {
                ProcessedFiles = processedFiles,
                TotalFiles = totalFiles,
                ChangedFiles = entries.Count,
                CurrentFile = file.RelativePath,
                Message = $"Quick-checking {processedFiles + 1:N0} / {totalFiles:N0} key files"
            });

            // A matching anchor is counted and skipped; every other anchor is planned with the
            // fixed quick-repair reason.
            if (await MatchesQuickCheckAnchorAsync(install, file, cancellationToken))
            {
                processedFiles++;
                continue;
            }

            entries.Add(new PatchPlanEntry
            {
                RelativePath = file.RelativePath,
                TargetPath = ResolveTargetPath(install, file.RelativePath),
                ExpectedHash = file.ExpectedHash,
                DownloadUrl = file.DownloadUrl,
                Size = file.Size,
                Deltas = file.Deltas,
                Compressed = file.Compressed,
                Reason = "quick anchor repair"
            });
            processedFiles++;
        }

        progress?.Report(new PatchPlanProgress
        {
            ProcessedFiles = totalFiles,
            TotalFiles = totalFiles,
            ChangedFiles = entries.Count,
            CurrentFile = string.Empty,
            Message = entries.Count > 0 ? $"Quick repair ready. {entries.Count:N0} key files need download." : "Quick repair found no key-file drift."
        });

        // Some anchors, such as element/configs/item_ext_desc.txt, are overlays. A single mismatch
        // there can therefore pull the configs root archive and all its overlays in through
        // ExpandCapacityRepairs.
        return new PatchPlan
        {
            Manifest = manifest,
            Install = install,
            Entries = ExpandCapacityRepairs(manifest, install, entries).AsReadOnly()
        };
    }

    /// <summary>
    /// Builds an upgrade plan from recorded hashes alone, without reading the disk. New or changed
    /// files are planned, plus every overlay of a root archive whose hash changed.
    /// </summary>
    public PatchPlan BuildVersionUpgradePlan(PatchManifestDocument manifest, GameInstallInfo install, IReadOnlyDictionary<string, string> previousFileHashes)
    {
        var entries = SelectVersionUpgradeCandidateFiles(manifest.Files, previousFileHashes)
            .GroupBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(file =>
            {
                // A path with no previous hash, or a blank one, is labelled as new. An overlay
                // pulled in only by its changed root still has its old hash and is labelled
                // "version upgrade".
                previousFileHashes.TryGetValue(file.RelativePath, out var oldHash);
                return new PatchPlanEntry
                {
                    RelativePath = file.RelativePath,
                    TargetPath = ResolveTargetPath(install, file.RelativePath),
                    ExpectedHash = file.ExpectedHash,
                    DownloadUrl = file.DownloadUrl,
                    Size = file.Size,
                    Deltas = file.Deltas,
                    Compressed = file.Compressed,
                    Reason = string.IsNullOrWhiteSpace(oldHash) ? "new file in version upgrade" : "version upgrade"
                };
            })
            .ToList();

        return new PatchPlan
        {
            Manifest = manifest,
            Install = install,
            Entries = ExpandCapacityRepairs(manifest, install, entries).AsReadOnly()
        };
    }

    /// <summary>
    /// True when any patchable delta file is a root archive or an overlay in the models category.
    /// Such deltas are planned only together with a matching complete manifest.
    /// </summary>
    public static bool RequiresCompleteManifest(PatchManifestDocument delta) => delta.Files.Any(file => IsPatchableRelativePath(file.RelativePath) && (TryGetRootPackedCategory(file.RelativePath) != null || string.Equals(TryGetPackedOverlayCategory(file.RelativePath), "models", StringComparison.OrdinalIgnoreCase)));

    public async Task<PatchPlan> BuildPublishedVersionDeltaPlanAsync(PatchManifestDocument manifest, GameInstallInfo install, IProgress<PatchPlanProgress>? progress = null, CancellationToken cancellationToken = default, PatchManifestDocument? completeManifest = null)
    {
        var effectiveManifestFiles = manifest.Files.AsEnumerable();
        // The complete manifest must have the same target according to
        // ClientManifestTrust.HasSameTarget and must agree on every patchable delta hash. Any
        // disagreement aborts the whole plan.
        if (RequiresCompleteManifest(manifest))
        {
            if (completeManifest == null || !ClientManifestTrust.HasSameTarget(manifest, completeManifest)) throw new InvalidOperationException("Base archive delta requires a matching complete manifest to preserve newer packed files.");
            // ToDictionary throws if the complete manifest has two rows with the same path under
            // the case-insensitive comparer.
            var completePackedFiles = completeManifest.Files.Where(file => IsPatchableRelativePath(file.RelativePath)).ToDictionary(file => file.RelativePath, StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files.Where(file => IsPatchableRelativePath(file.RelativePath)))
            {
                if (!completePackedFiles.TryGetValue(file.RelativePath, out var completeFile) || !string.Equals(file.ExpectedHash, completeFile.ExpectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Base archive delta and complete manifest disagree; retry after the feed finishes updating.");
            }
            // Categories of the root archives in the delta. Complete-manifest overlays of those
            // categories are appended, so replacing an archive also brings its overlays. If only
            // models overlays triggered the rule, this set can be empty and nothing is appended.
            var categories = manifest.Files.Select(file => TryGetRootPackedCategory(file.RelativePath)).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            effectiveManifestFiles = effectiveManifestFiles.Concat(completePackedFiles.Values.Where(file => { var category = TryGetPackedOverlayCategory(file.RelativePath); return category != null && categories.Contains(category); }));
        }

        // Delta rows come before the appended complete rows, so first-per-path grouping keeps the
        // delta version. Roots are then sorted first for the replacement rule.
        IReadOnlyList<PatchManifestFile> manifestFiles = effectiveManifestFiles
            .Where(file => IsPatchableRelativePath(file.RelativePath))
            .GroupBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(file => TryGetRootPackedCategory(file.RelativePath) == null)
            .ToList();

        var entries = new List<PatchPlanEntry>();
        var replacingArchives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processedFiles = 0;
        foreach (var file in manifestFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new PatchPlanProgress
            {
                ProcessedFiles = processedFiles,
                TotalFiles = manifestFiles.Count,
                ChangedFiles = entries.Count,
                CurrentFile = file.RelativePath,
                Message = $"Checking update file {processedFiles + 1:N0} / {manifestFiles.Count:N0}"
            });

            var category = TryGetPackedOverlayCategory(file.RelativePath);
            var followsReplacement = category != null && replacingArchives.Contains(category);
            // Forced overlays skip the disk comparison entirely. Every other file is planned only
            // when it does not match on disk.
            if (followsReplacement || !await MatchesManifestFileAsync(install, file, cancellationToken))
            {
                entries.Add(new PatchPlanEntry
                {
                    RelativePath = file.RelativePath,
                    TargetPath = ResolveTargetPath(install, file.RelativePath),
                    ExpectedHash = file.ExpectedHash,
                    DownloadUrl = file.DownloadUrl,
                    Size = file.Size,
                    Deltas = file.Deltas,
                    Compressed = file.Compressed,
                    Reason = followsReplacement ? "base archive replacement requires overlay" : "published version delta",
                });
                var rootCategory = TryGetRootPackedCategory(file.RelativePath);
                if (rootCategory != null) replacingArchives.Add(rootCategory);
            }

            processedFiles++;
        }

        progress?.Report(new PatchPlanProgress
        {
            ProcessedFiles = manifestFiles.Count,
            TotalFiles = manifestFiles.Count,
            ChangedFiles = entries.Count,
            CurrentFile = string.Empty,
            Message = entries.Count > 0 ? $"Version update ready. {entries.Count:N0} files need download." : "Version update files are already current."
        });

        // The complete manifest becomes the plan's manifest when it shares the delta's target.
        // ExpandCapacityRepairs rejects a manifest with FromVersion set, so with only the delta,
        // an archive rebuild throws.
        var effectiveManifest = completeManifest != null && ClientManifestTrust.HasSameTarget(manifest, completeManifest) ? completeManifest : manifest;
        return new PatchPlan
        {
            Manifest = effectiveManifest,
            Install = install,
            Entries = ExpandCapacityRepairs(effectiveManifest, install, entries).AsReadOnly()
        };
    }

    /// <summary>
    /// Adds rebuild entries for overlay categories whose root archive must be rebuilt, and returns
    /// a new list that starts with the given entries in their original order.
    /// </summary>
    private List<PatchPlanEntry> ExpandCapacityRepairs(PatchManifestDocument manifest, GameInstallInfo install, IEnumerable<PatchPlanEntry> current)
    {
        var result = current.ToList();
        // Overlay changes whose root archive has no room for them pull in the
        // root baseline and every overlay of that category for a full rebuild.
        var grouped = result
            .Where(e => TryGetPackedOverlayCategory(e.RelativePath) != null)
            .GroupBy(e => TryGetPackedOverlayCategory(e.RelativePath)!)
            .ToArray();
        // Example: a planned overlay element/gfx/a.dds, with element/gfx.pck not planned and
        // NeedsRebase true, adds element/gfx.pck, element/gfx.pkx if listed, and every
        // element/gfx/... overlay not already planned.
        foreach (var group in grouped)
        {
            var rootPath = "element/" + group.Key + ".pck";
            // SingleOrDefault throws when the manifest lists the root path more than once.
            var rootManifest = manifest.Files.SingleOrDefault(f => f.RelativePath.Equals(rootPath, StringComparison.OrdinalIgnoreCase));
            // For the models category, a root whose manifest hash equals the fixed value here
            // forces the rebuild, skipping the capacity check and even when the root is already
            // planned.
            var isModels = group.Key.Equals("models", StringComparison.OrdinalIgnoreCase) && rootManifest != null && rootManifest.ExpectedHash.Equals("125b4554ba041156f7440e0f458571cc2a2dd560c41db3f2f936669e5e8bd144", StringComparison.OrdinalIgnoreCase);
            // Outside that case, a root already in the plan is replaced anyway, so no rebuild is
            // added for its category.
            if (!isModels && result.Any(e => e.RelativePath.Equals(rootPath, StringComparison.OrdinalIgnoreCase))) continue;
            // NeedsRebase receives the on-disk root path and the declared sizes of the planned
            // overlays, with missing sizes passed as null.
            if (!isModels && !PackedArchiveWriteCapacity.NeedsRebase(ResolveTargetPath(install, rootPath), group.Select(e => e.Size))) continue;
            // A rebuild must add every overlay of the category, so it needs a live complete list;
            // cached or delta manifests throw here.
            if (manifest.IsFromCache || !string.IsNullOrWhiteSpace(manifest.FromVersion))
                throw new InvalidOperationException("Archive rebuild requires a live complete manifest. Use Verify Files before retrying.");
            if (rootManifest == null || !IsPatchableRelativePath(rootManifest.RelativePath))
                throw new InvalidOperationException("Archive rebuild baseline is absent. No unsafe write was attempted.");
            // Selects the root, its .pkx sibling and every overlay of the group's category from
            // the manifest, and checks each path again before adding it.
            foreach (var file in manifest.Files.Where(f => f.RelativePath.Equals(rootPath, StringComparison.OrdinalIgnoreCase) || f.RelativePath.Equals(Path.ChangeExtension(rootPath, ".pkx"), StringComparison.OrdinalIgnoreCase) || string.Equals(TryGetPackedOverlayCategory(f.RelativePath), group.Key, StringComparison.OrdinalIgnoreCase)))
            {
                if (!IsPatchableRelativePath(file.RelativePath))
                    throw new InvalidOperationException("Unsupported rebuild path.");
                // Paths already in the result keep their existing entry and reason. The check runs
                // against the growing list, so a duplicate manifest row is added only once.
                if (!result.Any(e => e.RelativePath.Equals(file.RelativePath, StringComparison.OrdinalIgnoreCase)))
                    result.Add(new PatchPlanEntry { RelativePath = file.RelativePath, TargetPath = ResolveTargetPath(install, file.RelativePath), ExpectedHash = file.ExpectedHash, DownloadUrl = file.DownloadUrl, Size = file.Size, Deltas = file.Deltas, Compressed = file.Compressed, Reason = isModels ? "verified models rebuild requires baseline and complete overlays" : "native archive capacity requires baseline and complete overlays" });
            }
        }

        return result;
    }


    /// <summary>
    /// Maps a manifest path to disk: separators are normalized, leading separators are dropped, and
    /// the first segment chooses the base folder case-insensitively. For example, element/data/x
    /// goes under LaunchRootPath, while any other head, including an empty path, goes under
    /// RootPath.
    /// </summary>
    public string ResolveTargetPath(GameInstallInfo install, string relativePath)
    {
        // Only forward slashes are replaced; backslashes are left as they are.
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        var segments = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        var head = (segments.Length > 0 ? segments[0] : string.Empty).ToLowerInvariant();

        var basePath = head switch
        {
            "element" => install.LaunchRootPath,
            "patcher" => install.LaunchRootPath,
            "launcher" => install.LaunchRootPath,
            "config" => install.LaunchRootPath,
            "script" => install.LaunchRootPath,
            _ => install.RootPath
        };
        return Path.Combine(basePath, normalized);
    }

    /// <summary>
    /// Narrows manifest rows to the files worth checking on an existing install. When
    /// preferPackedOverlaysForExistingInstall is false or the install is invalid, every patchable
    /// row is returned.
    /// </summary>
    private IEnumerable<PatchManifestFile> SelectPlanCandidateFiles(IEnumerable<PatchManifestFile> files, GameInstallInfo install, bool preferPackedOverlaysForExistingInstall)
    {
        // Non-patchable paths in the feed always stay out of the patch set.
        var fileList = files.Where(file => IsPatchableRelativePath(file.RelativePath)).ToList();
        if (!preferPackedOverlaysForExistingInstall || !install.IsValid)
        {
            // No valid selected client means every file is a download.
            return fileList;
        }

        // Root archive categories are collected only to test whether at least one root is present.
        var hasRootPackedFiles = fileList.Select(file => TryGetRootPackedCategory(file.RelativePath)).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase).Count > 0;
        if (!hasRootPackedFiles)
        {
            return fileList;
        }

        // Existing root packs are only re-checked when small enough and not
        // covered by packed overlays; missing roots are always planned.
        return fileList.Where(file =>
        {
            // Non-root rows always stay. Root archives missing from disk always stay, and existing
            // ones go through ShouldVerifyExistingRootPack.
            var category = TryGetRootPackedCategory(file.RelativePath);
            if (category != null)
            {
                if (!File.Exists(ResolveTargetPath(install, file.RelativePath)))
                    return true;

                return ShouldVerifyExistingRootPack(fileList, file, category);
            }

            return true;
        });
    }

    /// <summary>
    /// An existing root archive is rechecked only when no overlays of its category are listed and
    /// its declared size is above zero and at most 256 MiB. For example, a 300 MiB root, or one
    /// with overlays, is skipped.
    /// </summary>
    private static bool ShouldVerifyExistingRootPack(IReadOnlyCollection<PatchManifestFile> files, PatchManifestFile rootFile, string rootCategory)
        => !HasPackedOverlayFiles(files, rootCategory)
        && rootFile.Size is > 0 and <= ExistingRootPackVerifyLimitBytes;

    /// <summary>
    /// True when at least one listed path is an overlay of the given category.
    /// </summary>
    private static bool HasPackedOverlayFiles(IEnumerable<PatchManifestFile> files, string rootCategory)
        => files.Any(file => string.Equals(TryGetPackedOverlayCategory(file.RelativePath), rootCategory, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Works in two passes: it first finds the categories of root archives that changed, then keeps
    /// every row that changed itself or is an overlay of such a category.
    /// </summary>
    private static IEnumerable<PatchManifestFile> SelectVersionUpgradeCandidateFiles(IEnumerable<PatchManifestFile> files, IReadOnlyDictionary<string, string> previousFileHashes)
    {
        var manifestFiles = files.Where(file => IsPatchableRelativePath(file.RelativePath)).ToList();
        var changedRootPackedCategories = manifestFiles
            .Where(file => TryGetRootPackedCategory(file.RelativePath) != null)
            .Where(file => ShouldIncludeVersionUpgradeEntry(file, previousFileHashes))
            .Select(file => TryGetRootPackedCategory(file.RelativePath))
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return manifestFiles.Where(file =>
        {
            var packedOverlayCategory = TryGetPackedOverlayCategory(file.RelativePath);
            return ShouldIncludeVersionUpgradeEntry(file, previousFileHashes) ||
                (packedOverlayCategory != null && changedRootPackedCategories.Contains(packedOverlayCategory));
        });
    }

    /// <summary>
    /// Applied per segment after splitting on '/', so separator characters in this set never reach
    /// the check.
    /// </summary>
    private static readonly char[] InvalidManifestPathChars = Path.GetInvalidFileNameChars();

    /// <summary>
    /// Second-level folders under element whose files count as packed overlays; their
    /// element/&lt;name&gt;.pck roots get the overlay rules.
    /// </summary>
    private static readonly HashSet<string> PackedOverlayCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "configs",
        "interfaces",
        "surfaces",
        "models",
        "gfx",
        "sfx"
    };

    /// <summary>
    /// Fixed key files checked by CheckAnchorsAsync and BuildAnchorRepairPlanAsync. Only those also
    /// present in the filtered manifest are checked, and the userdata ones are existence-only
    /// through MutableQuickCheckAnchorPaths.
    /// </summary>
    private static readonly string[] QuickCheckAnchorPaths =
    [
        "element/elementclient.exe",
        "element/LumenNative.dll",
        "element/LumenLogin.dll",
        "element/data/elements.data",
        "element/data/tasks.data1",
        "element/data/gshop.data",
        "element/configs/item_ext_desc.txt",
        "element/interfaces/calendar.xml",
        "element/surfaces/ingame/titlepic01.tga",
        "element/surfaces/LumenPanels20261030/RewardsUp.tga",
        "element/surfaces/LumenPanels20261030/RewardsDown.tga",
        "element/surfaces/LumenPanels20261030/RewardsHover.tga",
        "element/surfaces/LumenPanels20261030/RewardsDisabled.tga",
        "element/surfaces/LumenPanels20261030/PvpUp.tga",
        "element/surfaces/LumenPanels20261030/PvpDown.tga",
        "element/surfaces/LumenPanels20261030/PvpHover.tga",
        "element/surfaces/LumenPanels20261030/PvpDisabled.tga",
        "element/surfaces/LumenPanels20261030/JournalUp.tga",
        "element/surfaces/LumenPanels20261030/JournalDown.tga",
        "element/surfaces/LumenPanels20261030/JournalHover.tga",
        "element/surfaces/LumenPanels20261030/JournalDisabled.tga",
        "element/userdata/dyn_tasks.data",
        "element/userdata/ip_map.txt",
        "element/userdata/systemsettings.ini",
        "element/userdata/systemsettings.default",
        "element/userdata/server/servergroup.txt",
        "element/userdata/server/servergroup2.txt",
        "element/userdata/server/servergroup_new.txt",
        "element/userdata/server/serverhis.lua",
        "element/userdata/server/serverlist.txt",
        "element/userdata/server/newserver/servergroup_new.txt",
        "element/userdata/server/newserver/serverlist.txt",
    ];

    /// <summary>
    /// Checked strictly by CheckAnchorsAsync and reported apart from the anchors. No plan builder
    /// in this class adds them.
    /// </summary>
    private static readonly string[] AdvisoryQuickCheckPaths =
    [
        "element/configs.pck"
    ];

    /// <summary>
    /// These three pass every comparison once the file exists and are never taken into a version
    /// upgrade, so an existing copy is kept. A missing one is still planned by full verification.
    /// </summary>
    private static readonly HashSet<string> MutableInstallSeedPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "element/userdata/systemsettings.ini",
        "element/userdata/systemsettings.default",
        "element/userdata/server/serverhis.lua",
    };

    /// <summary>
    /// A broader existence-only set used only by the quick anchor check. In full verification, only
    /// MutableInstallSeedPaths is lenient.
    /// </summary>
    private static readonly HashSet<string> MutableQuickCheckAnchorPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "element/userdata/dyn_tasks.data",
        "element/userdata/ip_map.txt",
        "element/userdata/systemsettings.ini",
        "element/userdata/systemsettings.default",
        "element/userdata/server/servergroup.txt",
        "element/userdata/server/servergroup2.txt",
        "element/userdata/server/servergroup_new.txt",
        "element/userdata/server/serverhis.lua",
        "element/userdata/server/serverlist.txt",
        "element/userdata/server/newserver/servergroup_new.txt",
        "element/userdata/server/newserver/serverlist.txt",
    };

    /// <summary>
    /// Rejects blank paths, paths containing U+FFFD, rooted paths, "." or ".." segments, and
    /// segments with invalid file-name characters. For example, /element/a.txt fails because the
    /// original string is rooted even though trimming would make it relative, and element/../x
    /// fails on its ".." segment.
    /// </summary>
    private static bool IsPatchableRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        // U+FFFD is the Unicode replacement character, which appears where text could not be
        // decoded.
        if (relativePath.Contains('\uFFFD'))
        {
            return false;
        }

        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        if (Path.IsPathRooted(relativePath) || Path.IsPathRooted(normalized))
        {
            return false;
        }

        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return false;
        }

        foreach (var segment in segments)
        {
            if (segment is "." or "..")
            {
                return false;
            }

            if (segment.IndexOfAny(InvalidManifestPathChars) >= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the archive name for a path of exactly two segments under element that ends in .pck.
    /// element/models.pck gives models, while element/sub/a.pck and models.pck give null.
    /// </summary>
    private static string? TryGetRootPackedCategory(string relativePath)
    {
        var segments = relativePath.Replace('\\', '/').TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length != 2 || !string.Equals(segments[0], "element", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var fileName = segments[1];
        if (!fileName.EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return Path.GetFileNameWithoutExtension(fileName);
    }

    /// <summary>
    /// Returns the category for a file at least one folder deep inside an overlay category under
    /// element, excluding .pck files. element/models/npc/a.ski gives models; element/models/x/a.pck
    /// and element/other/x/a.ski give null.
    /// </summary>
    internal static string? TryGetPackedOverlayCategory(string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 3 || !string.Equals(segments[0], "element", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var category = segments[1];
        if (!PackedOverlayCategories.Contains(category) ||
            segments[^1].EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return category;
    }

    /// <summary>
    /// Seed files are checked for existence only, overlay paths (as the bridge service defines
    /// them) are checked by the bridge, and everything else is compared by hashing the file at the
    /// resolved path.
    /// </summary>
    private async Task<bool> MatchesManifestFileAsync(GameInstallInfo install, PatchManifestFile file, CancellationToken cancellationToken)
    {
        var targetPath = ResolveTargetPath(install, file.RelativePath);
        if (IsMutableInstallSeedSatisfied(file.RelativePath, targetPath))
        {
            return true;
        }

        return _packedPatchBridgeService.IsPackedOverlayRelativePath(file.RelativePath)
            ? await _packedPatchBridgeService.MatchesAsync(install, file.RelativePath, file.ExpectedHash, cancellationToken)
            : await FileHashUtility.MatchesAsync(targetPath, file.ExpectedHash, cancellationToken);
    }

    /// <summary>
    /// Puts the wider existence-only list in front of MatchesManifestFileAsync. A listed userdata
    /// file that is missing still goes through the full comparison.
    /// </summary>
    private async Task<bool> MatchesQuickCheckAnchorAsync(GameInstallInfo install, PatchManifestFile file, CancellationToken cancellationToken)
    {
        var targetPath = ResolveTargetPath(install, file.RelativePath);
        var normalizedPath = file.RelativePath.Replace('\\', '/').TrimStart('/');
        if (MutableQuickCheckAnchorPaths.Contains(normalizedPath) && File.Exists(targetPath))
        {
            return true;
        }

        return await MatchesManifestFileAsync(install, file, cancellationToken);
    }

    /// <summary>
    /// Both conditions are required, so a seed file that does not exist on disk falls through to a
    /// normal comparison.
    /// </summary>
    private static bool IsMutableInstallSeedSatisfied(string relativePath, string targetPath)
    {
        var normalizedPath = relativePath.Replace('\\', '/').TrimStart('/');
        return MutableInstallSeedPaths.Contains(normalizedPath) && File.Exists(targetPath);
    }

    /// <summary>
    /// Seed paths are always skipped. Any other row is included when the previous map has no entry
    /// for its path or holds a different hash, compared case-insensitively.
    /// </summary>
    private static bool ShouldIncludeVersionUpgradeEntry(PatchManifestFile file, IReadOnlyDictionary<string, string> previousFileHashes)
    {
        var normalizedPath = file.RelativePath.Replace('\\', '/').TrimStart('/');
        if (MutableInstallSeedPaths.Contains(normalizedPath))
        {
            return false;
        }

        return !previousFileHashes.TryGetValue(file.RelativePath, out var oldHash) ||
            !string.Equals(oldHash, file.ExpectedHash, StringComparison.OrdinalIgnoreCase);
    }
}
