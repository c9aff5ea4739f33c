/*
 * Applies a patch plan to a client install. ApplyAsync walks the entries in apply order and gets
 * each entry's verified bytes from a PatchPrefetcher or from EnsureCachedFileAsync. It backs up
 * every affected target into a per-run transaction folder, then writes the entry into its archive
 * through the pack bridge or as a loose file, and checks the written result. EnsureCachedFileAsync
 * calls itself to fetch a delta or gzip payload before rebuilding the file. DownloadSegmentAsync
 * fills one byte range of a preallocated data file. Progress counters are shared with download
 * callbacks, and a failure rolls every backed-up target back before rethrowing.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using QuaviRia.Core.Utilities;

namespace QuaviRia.Core.Services;

public sealed partial class PatchApplyService
{
    /// <summary>
    /// Installs every plan entry in apply order: its verified payload comes from the cache, a
    /// delta, a gzip copy, a content pack or a download, each target is backed up before it is
    /// written and verified after. Any failure restores every backed-up target and rethrows.
    /// </summary>
    public async Task<PatchApplyResult> ApplyAsync(PatchPlan plan, IProgress<PatchApplyProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var install = plan.Install;
        // Materialized once so the count in every progress report stays the same as the loop's
        // entries.
        var ordered = GetOrderedEntries(plan).ToList();
        // networkBytes is changed only through Interlocked because Received can run from prefetch
        // callbacks. The cache-hit counters are touched only by the apply loop.
        long networkBytes = 0, cacheHitBytes = 0;
        int completed = 0, downloadedFiles = 0, cacheHitFiles = 0;
        // The stopwatch also serves as the lock that guards its own restart.
        var reportClock = Stopwatch.StartNew();
        // DownloadedBytes adds cache hits to network bytes: 30 MiB downloaded plus 20 MiB found in
        // the cache reports 50 MiB against plan.BytesToDownload.
        void Report(PatchApplyPhase phase, string file, string message) => progress?.Report(new PatchApplyProgress
        {
            Phase = phase,
            CompletedFiles = completed,
            TotalFiles = ordered.Count,
            DownloadedBytes = Interlocked.Read(ref networkBytes) + cacheHitBytes,
            TotalBytes = plan.BytesToDownload,
            NetworkBytes = Interlocked.Read(ref networkBytes),
            CurrentFile = file,
            Message = message
        });
        // Bytes are always counted. Throttling only drops the progress report.
        void Received(PatchPlanEntry entry, long count)
        {
            Interlocked.Add(ref networkBytes, count);
            // Byte progress is reported at most four times a second.
            lock (reportClock)
            {
                // Within 250 ms of the last report the call returns. The first call after that
                // restarts the clock and reports.
                if (reportClock.ElapsedMilliseconds < 250)
                    return;
                reportClock.Restart();
            }
            Report(PatchApplyPhase.Downloading, entry.RelativePath, "Downloading " + entry.RelativePath);
        }

        Report(PatchApplyPhase.Checking, string.Empty, $"Preparing {ordered.Count:N0} files");
        // The repair lock is held until the method ends. Pending is read before MarkPending so the
        // code knows whether an earlier repair was left unfinished.
        using var repairLock = ClientRepairGuard.Acquire(install);
        var wasPending = ClientRepairGuard.IsPending(install);
        // A fresh folder per run keeps this run's backups apart from any kept by an earlier failed
        // run.
        var transactionDirectory = Path.Combine(LauncherRuntimePaths.PatchTransactionsRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(transactionDirectory);
        // Keyed case-insensitively so a target backed up by several entries gets one backup.
        // rollbackOrder keeps the order in which the backups were first taken.
        var rollbackEntries = new Dictionary<string, PatchRollbackEntry>(StringComparer.OrdinalIgnoreCase);
        var rollbackOrder = new List<string>();
        // Counts how many entries share each cache file: two entries that map to one cache path
        // start at 2. The count drops after each applied entry, and CanMoveIntoPlace receives it.
        var remainingCacheUses = ordered.GroupBy(GetCachePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        // The prefetcher exists only when CanPrefetch accepts the plan and its models rebuild
        // cohort. Otherwise each entry is fetched inline. await using disposes it on success and
        // on failure.
        await using var prefetcher = CanPrefetch(plan, PackedArchiveReadFallback.GetModelsRebuildCohort(plan))
            ? new PatchPrefetcher(ordered, plan.Manifest?.Packs ?? [], new PrefetchProgress
            {
                Received = Received,
                Remaining = (_, _) => { },
                Log = text => LauncherDiagnosticsLog.AppendLauncherUpdate(nameof(PatchApplyService), text)
            }, cancellationToken)
            : null;
        // Marked pending before the first write, so a run that stops midway leaves the repair
        // pending.
        ClientRepairGuard.MarkPending(install);
        try
        {
            foreach (var entry in ordered)
            {
                // A cancellation between entries throws into the catch below and rolls back like
                // any other failure.
                cancellationToken.ThrowIfCancellationRequested();
                Report(PatchApplyPhase.Downloading, entry.RelativePath, "Downloading " + entry.RelativePath);
                var cached = prefetcher is not null
                    ? await prefetcher.GetAsync(entry)
                    : await EnsureCachedFileAsync(entry, cancellationToken, null, count => Received(entry, count), _ => { });
                // Cache-hit bytes come from the manifest size; an entry without a size adds 0.
                if (cached.WasCacheHit)
                {
                    cacheHitFiles++;
                    cacheHitBytes += entry.Size ?? 0;
                }
                else
                {
                    downloadedFiles++;
                }

                Report(PatchApplyPhase.Installing, entry.RelativePath, "Installing " + entry.RelativePath);
                // Every target is backed up before the write, so the rollback can restore it even
                // if the write fails halfway.
                foreach (var target in GetAffectedTargetPaths(install, entry))
                    BackupTargetState(target, transactionDirectory, rollbackEntries, rollbackOrder);
                // Packed overlay members are written into their category archive. Every other
                // entry is placed as a loose file.
                if (IsPackedOverlayEntry(entry))
                {
                    await _packedPatchBridgeService.WriteAsync(install, entry.RelativePath, cached.Path, cancellationToken);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(entry.TargetPath)!);
                    // The cached file is either moved into place or copied from the verified
                    // cache, depending on CanMoveIntoPlace.
                    if (CanMoveIntoPlace(install, entry, cached.Path, rollbackEntries, remainingCacheUses))
                        await MoveFileWithRetryAsync(cached.Path, entry.TargetPath, overwrite: false, cancellationToken);
                    else
                        await ReplaceFromVerifiedCacheAsync(cached.Path, entry.TargetPath, entry.ExpectedHash, cancellationToken);
                    MirrorServerListCopies(entry.TargetPath);
                }
                // Each written entry is re-verified. A mismatch throws InvalidDataException, which
                // becomes hash_mismatch and triggers the rollback.
                if (!await MatchesAppliedEntryAsync(install, entry, cancellationToken))
                    throw new InvalidDataException(entry.RelativePath + " does not match the update after it was written.");
                // These run only after verification passed, so a failed entry still counts as
                // using its cache file.
                remainingCacheUses[GetCachePath(entry)]--;
                prefetcher?.Release(entry);
                completed++;
            }

            // A plan that covered every file proves the install whole, even after an earlier
            // unfinished repair.
            if (!wasPending || plan.IsFullVerification)
                ClientRepairGuard.ClearVerified(install);
            // Backups are deleted only after every entry was applied and verified.
            TryDeleteDirectory(transactionDirectory);
            Report(PatchApplyPhase.Complete, string.Empty, $"Updated {completed:N0} files");
            return new PatchApplyResult
            {
                TotalFiles = ordered.Count,
                DownloadedFiles = downloadedFiles,
                CacheHitFiles = cacheHitFiles,
                PlannedBytes = plan.BytesToDownload,
                NetworkBytes = Interlocked.Read(ref networkBytes),
                CacheHitBytes = cacheHitBytes
            };
        }
        catch (Exception exception)
        {
            // The catch also handles cancellation. Restored targets let the transaction folder go.
            // If the install was not pending before this run, its verified state is cleared as on
            // success.
            var restored = await TryRollbackAsync(rollbackEntries, rollbackOrder);
            // Backups stay on disk when a restore failed, and the repair stays pending.
            if (restored)
            {
                TryDeleteDirectory(transactionDirectory);
                if (!wasPending)
                    ClientRepairGuard.ClearVerified(install);
            }
            LauncherDiagnosticsLog.AppendLauncherUpdate(nameof(PatchApplyService),
                $"Client patch failed [{PatchSupportSummary.FailureCode(exception)}]: {exception.Message} Rollback {(restored ? "restored every target" : "was incomplete; backups kept in " + transactionDirectory)}.");
            // The bare throw rethrows the original exception, so callers can still classify it.
            throw;
        }
    }

    /// <summary>
    /// Brings the entry's verified bytes into the patch cache: a cached copy is reused, a matching
    /// delta or a gzip copy is rebuilt locally, and otherwise the whole file is downloaded. A failed
    /// delta or gzip copy falls back to the whole file.
    /// </summary>
    private static async Task<PatchFileCacheResult> EnsureCachedFileAsync(
        PatchPlanEntry entry, CancellationToken cancellationToken, Action<string>? log,
        Action<long> received, Action<long?> remaining)
    {
        // A cache file that already matches the expected hash is reused with 0 network bytes and
        // nothing fetched.
        var cachePath = GetCachePath(entry);
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        if (await FileHashUtility.MatchesAsync(cachePath, entry.ExpectedHash, cancellationToken))
            return new PatchFileCacheResult(cachePath, true, 0);

        long networkBytes = 0;
        try
        {
            var delta = await SelectDeltaAsync(entry, cancellationToken);
            // A gzip copy is used only when the entry's size is known, because inflation is
            // checked against that size.
            if (delta is not null || entry.Compressed is not null && entry.Size is not null)
            {
                // The delta or compressed payload is fetched as its own synthetic entry through
                // this same method, so it too can come from the cache or a download.
                var payload = await EnsureCachedFileAsync(delta is not null ? DeltaEntry(delta) : CompressedEntry(entry.Compressed!),
                    cancellationToken, log, received, remaining);
                networkBytes = payload.NetworkBytes;
                // The rebuilt file goes to a uniquely named build file and replaces the cache path
                // only after Apply or InflateVerified finished. The finally removes the build
                // leftover and the payload either way.
                var building = cachePath + ".build-" + Guid.NewGuid().ToString("N");
                try
                {
                    if (delta is not null)
                        ByteDeltaCodec.Apply(entry.TargetPath, payload.Path, building, delta.BaseSha256, entry.ExpectedHash, entry.Size!.Value, cancellationToken);
                    else
                        InflateVerified(payload.Path, building, entry.Size!.Value, entry.ExpectedHash, cancellationToken);
                    await MoveFileWithRetryAsync(building, cachePath, overwrite: true, cancellationToken);
                }
                finally
                {
                    TryDelete(building);
                    TryDelete(payload.Path);
                }
                return new PatchFileCacheResult(cachePath, false, networkBytes);
            }
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested
            && exception is InvalidDataException or IOException or HttpRequestException)
        {
            var text = $"The small update for {entry.RelativePath} failed ({exception.Message}); downloading the whole file.";
            log?.Invoke(text);
            LauncherDiagnosticsLog.AppendLauncherUpdate(nameof(PatchApplyService), text);
        }

        // networkBytes may already hold a payload's bytes when the rebuild failed after fetching
        // it: a 2 MiB delta followed by a 50 MiB whole file reports 52 MiB.
        var hash = await DownloadAsync(entry.DownloadUrl, cachePath, entry.Size, cancellationToken,
            count => { Interlocked.Add(ref networkBytes, count); received(count); }, remaining);
        // A mismatching download is deleted, so the next attempt does not reuse it, and the method
        // throws.
        if (!await MatchesDownloadedAsync(cachePath, hash, entry.ExpectedHash, cancellationToken))
        {
            TryDelete(cachePath);
            throw new InvalidDataException($"The download of {entry.RelativePath} does not match its manifest hash.");
        }
        return new PatchFileCacheResult(cachePath, false, networkBytes);
    }

    /// <summary>
    /// Fills the rest of one segment of the preallocated data file with a range request; a reply
    /// that is not the requested range means the server does not support ranges.
    /// </summary>
    private static async Task DownloadSegmentAsync(
        string url, string dataPath, Segment segment, Action<long>? received,
        Action<bool> saveState, CancellationToken cancellationToken)
    {
        // The request asks for HTTP/1.1, or a lower version.
        using var request = new HttpRequestMessage(HttpMethod.Get, url)
        {
            Version = HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
        // The range resumes after the bytes already done and is inclusive at both ends. For a
        // segment with Start 0, End 1048576 and Done 4096 the request is bytes=4096-1048575.
        request.Headers.Range = new RangeHeaderValue(segment.Start + segment.Done, segment.End - 1);
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A 200 reply carrying the whole file, or a range starting at another offset, fails this
        // check.
        if (response.StatusCode != HttpStatusCode.PartialContent || response.Content.Headers.ContentRange?.From != segment.Start + segment.Done)
            throw new RangeNotSupportedException("The patch server does not support byte ranges.");

        await using var network = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileShare.ReadWrite lets other segments write into the same data file at the same time.
        await using var data = new FileStream(dataPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 0, FileOptions.Asynchronous);
        data.Position = segment.Start + segment.Done;
        var buffer = new byte[1024 * 1024];
        while (segment.Done < segment.End - segment.Start)
        {
            // Each read is capped at the bytes still missing from the segment, so writing never
            // passes End.
            var read = await network.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, segment.End - segment.Start - segment.Done)), cancellationToken);
            // An early end throws EndOfStreamException, which FailureCode maps to download_failed.
            if (read <= 0)
                throw new EndOfStreamException("The patch server ended a segment early.");
            // Done only counts bytes already written, so saved state never claims unwritten bytes.
            await data.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            segment.Done += read;
            received?.Invoke(read);
            saveState(false);
        }
    }
}
