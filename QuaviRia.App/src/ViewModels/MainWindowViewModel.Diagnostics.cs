/*
 * Holds the main window view model's diagnostics and housekeeping helpers. It builds diagnostic
 * metadata and context snapshots, throttles patch-progress telemetry, and sends events and
 * failures to the remote diagnostics service, skipping all of that in connected preview mode. It
 * also writes patch-plan summaries to disk, keeps the capped in-memory activity log, and
 * reconciles the launcher update state left by a previous run. It also holds small shared helpers:
 * URL trimming, collection syncing, role ranking, bulk property-change notifications and the
 * default donation offers. The throttling helpers share the three `_lastPatchProgressTelemetry*`
 * fields, so `ResetPatchProgressTelemetry` must run before a new plan or apply pass.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.App.Services;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using QuaviRia.Core.Utilities;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Treats a server message as a credential failure when it contains any of four known phrases,
    /// ignoring case; the check is a substring match, so longer messages that embed a phrase also
    /// count.
    /// </summary>
    private static bool IsCredentialFailureMessage(string message)
    {
        // Null, empty or whitespace-only messages are never treated as credential failures.
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("No active account found with the given credentials", StringComparison.OrdinalIgnoreCase)
            || message.Contains("invalid credentials", StringComparison.OrdinalIgnoreCase)
            || message.Contains("wrong username", StringComparison.OrdinalIgnoreCase)
            || message.Contains("wrong password", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims the input and returns `fallback` when nothing is left; `value` itself must not be
    /// null, because `Trim` is called on it directly.
    /// </summary>
    private static string NormalizeUrl(string value, string fallback)
    {
        var normalized = value.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }

    /// <summary>
    /// Same trimming as `NormalizeUrl`, but a blank result becomes null so callers can treat the
    /// URL as not configured.
    /// </summary>
    private static string? NormalizeOptionalUrl(string value)
    {
        var normalized = value.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Raises change notifications for summary properties and re-queries `CanExecute` on every
    /// action command, so bound buttons enable or disable after state changes such as login,
    /// install detection or patch completion.
    /// </summary>
    private void NotifyActionCommands()
    {
        NotifyPrimaryClientActionChanged();
        OnPropertyChanged(nameof(HealthSummary));
        OnPropertyChanged(nameof(PatchStatusSummary));
        LaunchGameCommand.NotifyCanExecuteChanged();
        LaunchOverlayCommand.NotifyCanExecuteChanged();
        LaunchPresenceCommand.NotifyCanExecuteChanged();
        PlanPatchCommand.NotifyCanExecuteChanged();
        ApplyPatchCommand.NotifyCanExecuteChanged();
        VerifyClientFilesCommand.NotifyCanExecuteChanged();
        OpenLegacyPatcherCommand.NotifyCanExecuteChanged();
        OpenInstallFolderCommand.NotifyCanExecuteChanged();
        CreateCryptoDonationCommand.NotifyCanExecuteChanged();
        TransferBloodLumenToGameCommand.NotifyCanExecuteChanged();
        TransferBloodLumenToAccountCommand.NotifyCanExecuteChanged();
        HandleLauncherUpdateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Captures the current user, install and selection context that goes with every remote report;
    /// each field prefers the active selection and falls back to the detected or typed value, so
    /// the snapshot may hold nulls before login or install detection.
    /// </summary>
    private LauncherDiagnosticContextSnapshot BuildDiagnosticsContextSnapshot() => new()
    {
        ReportedUsername = AccountSummary?.Username ?? LoginUsername?.Trim(),
        LauncherVersion = LauncherVersion,
        LauncherChannel = _settings.LauncherReleaseChannel,
        MachineName = Environment.MachineName,
        ServerProfileCode = NormalizeServerProfileCode(SelectedServerProfileCode),
        ClientLocaleCode = NormalizeClientLocaleCode(SelectedClientLocaleCode),
        InstallRoot = SelectedInstall?.RootPath ?? DetectedInstallCandidate?.RootPath,
        LaunchRoot = SelectedInstall?.LaunchRootPath ?? DetectedInstallCandidate?.LaunchRootPath,
        SelectedRoleName = SelectedStashRole?.Name ?? SelectedShopRole?.Name
    };

    /// <summary>
    /// Starts a new throttling window: the `MinValue` timestamp makes the next
    /// `ShouldTrackPatchProgress` call always report, whatever the percent.
    /// </summary>
    private void ResetPatchProgressTelemetry(string eventName)
    {
        _lastPatchProgressTelemetryEventName = eventName;
        _lastPatchProgressTelemetryUtc = DateTimeOffset.MinValue;
        _lastPatchProgressTelemetryPercent = -10;
    }

    /// <summary>
    /// Decides whether a progress update is worth sending. An update is dropped only when all five
    /// conditions hold: same phase as the last one, a previous send exists, below 100%, less than
    /// `PatchProgressTelemetryPercentStep` gained since the last send, and less than
    /// `PatchProgressTelemetryInterval` elapsed. Otherwise it is sent and becomes the new baseline.
    /// </summary>
    private bool ShouldTrackPatchProgress(string eventName, double percent)
    {
        // Clamping keeps out-of-range progress values (e.g. 104.3 or -1) from skewing the step
        // comparison; 100 or more always gets through, so completion is never throttled away.
        var boundedPercent = Math.Clamp(percent, 0, 100);
        var now = DateTimeOffset.UtcNow;
        var changedPhase = !string.Equals(_lastPatchProgressTelemetryEventName, eventName, StringComparison.Ordinal);
        if (!changedPhase &&
            _lastPatchProgressTelemetryUtc != DateTimeOffset.MinValue &&
            boundedPercent < 100d &&
            boundedPercent - _lastPatchProgressTelemetryPercent < PatchProgressTelemetryPercentStep &&
            now - _lastPatchProgressTelemetryUtc < PatchProgressTelemetryInterval)
        {
            return false;
        }

        // The baseline is updated only when the method returns true, so the step and interval are
        // measured from the last event actually sent, not the last update seen.
        _lastPatchProgressTelemetryEventName = eventName;
        _lastPatchProgressTelemetryUtc = now;
        _lastPatchProgressTelemetryPercent = boundedPercent;
        return true;
    }

    /// <summary>
    /// Formats the scan status line, e.g. "Scanning 1,200/3,400 files - 35% - textures.pak"; a
    /// blank current file shows as "client files".
    /// </summary>
    private static string BuildPatchPlanProgressDetail(PatchPlanProgress update)
    {
        var currentFile = string.IsNullOrWhiteSpace(update.CurrentFile)
            ? "client files"
            : BuildPatchFileLabel(update.CurrentFile);
        return $"Scanning {update.ProcessedFiles:N0}/{update.TotalFiles:N0} files - {update.Percent:0}% - {currentFile}";
    }

    /// <summary>
    /// Uses the same file-label rule as the plan detail; the rest of the text comes from
    /// `PatchTransferDisplay.Progress`.
    /// </summary>
    private static string BuildPatchApplyProgressDetail(PatchApplyProgress update)
    {
        var currentFile = string.IsNullOrWhiteSpace(update.CurrentFile)
            ? "client files"
            : BuildPatchFileLabel(update.CurrentFile);
        return PatchTransferDisplay.Progress(update, currentFile);
    }

    /// <summary>
    /// Shortens a relative path to a display label of at most 36 characters: names up to 34
    /// characters stay as they are, and longer ones keep their first 33 characters plus "...".
    /// </summary>
    private static string BuildPatchFileLabel(string relativePath)
    {
        // `GetFileName` returns an empty string for a path ending in a separator; for
        // "data\\maps\\" the fallback below gives "data/maps" instead.
        var name = Path.GetFileName(relativePath);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = relativePath.Replace('\\', '/').Trim('/');
        }

        return name.Length <= 34
            ? name
            : name[..33] + "...";
    }

    /// <summary>
    /// Sends a throttled "progress" event for the plan (scan) phase, rounding the percent to one
    /// decimal place.
    /// </summary>
    private void TrackPatchPlanProgress(PatchPlanProgress update)
    {
        if (!ShouldTrackPatchProgress("client.patch.plan", update.Percent))
        {
            return;
        }

        TrackRemoteEvent(
            "client.patch.plan",
            "progress",
            "info",
            update.Message,
            false,
            ("percent", Math.Round(update.Percent, 1)),
            ("processedFiles", update.ProcessedFiles),
            ("totalFiles", update.TotalFiles),
            ("changedFiles", update.ChangedFiles),
            ("currentFile", update.CurrentFile));
    }

    /// <summary>
    /// Sends a throttled "progress" event for the apply phase, reporting both file counts and byte
    /// counts (logical and network) plus the current work phase name.
    /// </summary>
    private void TrackPatchApplyProgress(PatchApplyProgress update)
    {
        if (!ShouldTrackPatchProgress("client.patch.apply", update.Percent))
        {
            return;
        }

        TrackRemoteEvent(
            "client.patch.apply",
            "progress",
            "info",
            update.Message,
            false,
            ("percent", Math.Round(update.Percent, 1)),
            ("completedFiles", update.CompletedFiles),
            ("totalFiles", update.TotalFiles),
            ("downloadedBytes", update.DownloadedBytes),
            ("totalBytes", update.TotalBytes),
            ("networkBytesDownloaded", update.NetworkBytes),
            ("estimatedNetworkBytes", update.EstimatedNetworkBytes),
            ("workPhase", update.Phase.ToString()),
            ("currentFile", update.CurrentFile));
    }

    /// <summary>
    /// Central path for non-failure telemetry: it builds string metadata from the pairs, attaches a
    /// fresh context snapshot and hands everything to the diagnostics service. Nothing is reported
    /// while the app runs as a connected preview.
    /// </summary>
    private void TrackRemoteEvent(
        string eventName,
        string phase,
        string severity,
        string? message = null,
        bool includeRecentLogs = false,
        params (string Key, object? Value)[] properties)
    {
        if (App.IsConnectedPreview)
        {
            return;
        }

        var metadata = BuildDiagnosticMetadata(properties);
        _remoteDiagnosticsService.Report(
            _settings,
            _classicAccessToken,
            BuildDiagnosticsContextSnapshot(),
            eventName,
            phase,
            severity,
            message,
            metadata,
            includeRecentLogs);
    }

    /// <summary>
    /// Reports an exception as a "failed"/"error" event, always with recent logs attached. The
    /// metadata holds the exception type, failure code, HResult as 8 hex digits, Win32 error, and
    /// the local and remote client versions.
    /// </summary>
    private void TrackRemoteFailure(
        string eventName,
        Exception exception,
        string? message = null,
        params (string Key, object? Value)[] properties)
    {
        if (App.IsConnectedPreview)
        {
            return;
        }

        // The caller's pairs go in first, so the fixed keys set below overwrite any caller pair
        // with the same name, matched case-insensitively.
        var metadata = BuildDiagnosticMetadata(properties);
        metadata["exceptionType"] = exception.GetType().Name;
        metadata["failureCode"] = PatchSupportSummary.FailureCode(exception);
        metadata["managedHResult"] = $"0x{exception.HResult:X8}";
        metadata["win32Error"] = PackedVerificationResult.FromException(exception).ErrorCode?.ToString(CultureInfo.InvariantCulture);
        metadata["localVersion"] = LocalClientVersion;
        metadata["remoteVersion"] = RemoteClientVersion;
        // Patch stage and support reference are attached only to the two patch events, where the
        // `_patchSupport*` fields describe the failing run.
        if (eventName is "client.patch.plan" or "client.patch.apply")
        {
            metadata["stage"] = _patchSupportStage;
            metadata["supportReference"] = _patchSupportReference;
        }

        // Verification details come from the exception's own result when it is a verification
        // exception, or are derived from a bridge exception. Any other exception type adds no
        // packed fields.
        var verificationFailure = exception as PackedPatchVerificationException;
        var verification = verificationFailure?.Result
            ?? (exception is PackedBridgeException ? PackedVerificationResult.FromException(exception) : null);
        if (verification is not null)
        {
            metadata["packedCode"] = verification.Code;
            metadata["verificationReader"] = verification.Reader;
            metadata["nativeOutcome"] = verification.NativeOutcome;
            metadata["nativeExitCode"] = verification.NativeExitCode?.ToString(CultureInfo.InvariantCulture);
            // Overwrites the `win32Error` set earlier with the verification result's error code,
            // which may be null.
            metadata["win32Error"] = verification.ErrorCode?.ToString(CultureInfo.InvariantCulture);
            metadata["expectedHash"] = verification.ExpectedHash;
            metadata["actualHash"] = verification.ActualHash;
            metadata["bytes"] = verification.Bytes?.ToString(CultureInfo.InvariantCulture);
            PackedDiagnosticClassification.AddArchiveFamily(metadata, exception);
        }

        _remoteDiagnosticsService.Report(
            _settings,
            _classicAccessToken,
            BuildDiagnosticsContextSnapshot(),
            eventName,
            "failed",
            "error",
            message ?? exception.Message,
            metadata,
            true);
    }

    /// <summary>
    /// Pushes any queued reports synchronously; like the other report helpers it does nothing in
    /// connected preview mode.
    /// </summary>
    private void FlushQueuedRemoteDiagnostics()
    {
        if (App.IsConnectedPreview)
        {
            return;
        }

        _remoteDiagnosticsService.FlushQueuedReports(_settings, _classicAccessToken);
    }

    /// <summary>
    /// Returns the service's flush task directly, so callers await it and see its exceptions.
    /// </summary>
    private Task FlushQueuedRemoteDiagnosticsAsync()
    {
        return _remoteDiagnosticsService.FlushQueuedReportsAsync(_settings, _classicAccessToken);
    }

    /// <summary>
    /// Sends at most one report about a startup crash from an earlier run, then records its
    /// fingerprint as queued. The mark is set only after `ReportAsync` completes, so if the report
    /// throws, the fingerprint stays unmarked.
    /// </summary>
    private async Task ReportPreviousStartupFailureIfAnyAsync()
    {
        var report = StartupCrashLog.TryBuildUnreportedFailureReport();
        if (report is null)
        {
            return;
        }

        await _remoteDiagnosticsService.ReportAsync(
            _settings,
            _classicAccessToken,
            BuildDiagnosticsContextSnapshot(),
            "launcher.startup-crash",
            "previous-run",
            "warning",
            $"Previous launcher startup failure detected: {report.Marker}.",
            BuildDiagnosticMetadata(
                ("marker", report.Marker),
                ("fingerprint", report.Fingerprint),
                ("crashLogPath", report.LogPath),
                ("crashLogLastWriteUtc", report.LastWriteUtc.ToString("O", CultureInfo.InvariantCulture)),
                ("crashExcerpt", report.Excerpt)),
            includeLogExcerpt: true);

        StartupCrashLog.MarkFailureReportQueued(report.Fingerprint);
    }

    /// <summary>
    /// Turns key/value pairs into a case-insensitive string map. Pairs with a blank key or a null
    /// value are dropped. Values are converted with invariant culture, so 1.5 becomes "1.5"
    /// whatever the machine locale. A repeated key keeps the last value.
    /// </summary>
    private static Dictionary<string, string?> BuildDiagnosticMetadata(params (string Key, object? Value)[] metadataPairs)
    {
        var metadata = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in metadataPairs)
        {
            if (string.IsNullOrWhiteSpace(key) || value is null)
            {
                continue;
            }

            metadata[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        return metadata;
    }

    /// <summary>
    /// Builds a compact list of plan entries for remote metadata, one "path [reason, size=N]" line
    /// per entry. It stops at `MaxPatchPlanEntriesInRemoteMetadata` entries or before the text
    /// would pass `MaxPatchPlanCharsInRemoteMetadata`, then adds a trailer saying how many of the
    /// changed files were listed.
    /// </summary>
    private static string BuildPatchPlanRemoteMetadata(PatchPlan plan)
    {
        // A plan with no work yields an empty string, not a header.
        if (!plan.HasWork)
        {
            return string.Empty;
        }

        var sample = new StringBuilder();
        var truncated = false;
        var sampledCount = 0;
        foreach (var entry in plan.Entries)
        {
            // Truncation is flagged only when another entry exists past the cap; a plan with
            // exactly the maximum number of entries is listed in full with no trailer.
            if (sampledCount >= MaxPatchPlanEntriesInRemoteMetadata)
            {
                truncated = true;
                break;
            }

            var sizeText = entry.Size.HasValue
                ? ", size=" + entry.Size.Value.ToString(CultureInfo.InvariantCulture)
                : string.Empty;
            var line = $"{entry.RelativePath} [{entry.Reason}{sizeText}]";
            // The size check counts a newline even for the first line, so the budget is slightly
            // conservative.
            if (sample.Length + line.Length + Environment.NewLine.Length > MaxPatchPlanCharsInRemoteMetadata)
            {
                truncated = true;
                break;
            }

            if (sample.Length > 0)
            {
                sample.AppendLine();
            }

            sample.Append(line);
            sampledCount++;
        }

        if (truncated)
        {
            if (sample.Length > 0)
            {
                sample.AppendLine();
            }

            // The trailer compares entries written with `plan.ChangedFiles`, e.g. "... truncated
            // after 50 of 1,234 entries".
            sample.Append($"... truncated after {sampledCount:N0} of {plan.ChangedFiles:N0} entries");
        }

        return sample.ToString();
    }

    /// <summary>
    /// Lists the ten largest entries, one "path | reason=R | size=N" line each. A missing size
    /// counts as 0, and equal sizes are ordered by path, ignoring case, so the output is stable
    /// between runs.
    /// </summary>
    private static string BuildLargestPatchEntriesMetadata(PatchPlan plan)
    {
        if (!plan.HasWork)
        {
            return string.Empty;
        }

        var sample = new StringBuilder();
        foreach (var entry in plan.Entries
            .OrderByDescending(entry => entry.Size ?? 0)
            .ThenBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Take(10))
        {
            if (sample.Length > 0)
            {
                sample.AppendLine();
            }

            sample.Append(entry.RelativePath);
            sample.Append(" | reason=");
            sample.Append(entry.Reason);
            sample.Append(" | size=");
            sample.Append((entry.Size ?? 0).ToString(CultureInfo.InvariantCulture));
        }

        return sample.ToString();
    }

    /// <summary>
    /// Builds the full, untruncated plan text for the local file: a header with changed-file count
    /// and download bytes, then every entry. Size and SHA-256 are added only when present.
    /// </summary>
    private static string BuildPatchPlanDetailContent(PatchPlan plan)
    {
        var content = new StringBuilder();
        content.AppendLine($"Changed files: {plan.ChangedFiles:N0}");
        content.AppendLine($"Bytes to download: {plan.BytesToDownload:N0}");
        content.AppendLine();

        foreach (var entry in plan.Entries)
        {
            content.Append(entry.RelativePath);
            content.Append(" | reason=");
            content.Append(entry.Reason);
            if (entry.Size.HasValue)
            {
                content.Append(" | size=");
                content.Append(entry.Size.Value.ToString(CultureInfo.InvariantCulture));
            }

            if (!string.IsNullOrWhiteSpace(entry.ExpectedHash))
            {
                content.Append(" | sha256=");
                content.Append(entry.ExpectedHash);
            }

            content.AppendLine();
        }

        return content.ToString();
    }

    /// <summary>
    /// Writes the full plan to a new file under the patch-plans root and returns its path. The name
    /// uses local time to the millisecond plus the phase, e.g.
    /// "patch-plan-20240101-120000-123-apply.txt". A second write with the same stamp and phase
    /// replaces the first, and I/O exceptions reach the caller.
    /// </summary>
    private static string WritePatchPlanDetails(PatchPlan plan, string phase)
    {
        var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        Directory.CreateDirectory(LauncherRuntimePaths.PatchPlansRoot);
        var path = Path.Combine(
            LauncherRuntimePaths.PatchPlansRoot,
            $"patch-plan-{stamp}-{phase}.txt");

        File.WriteAllText(path, BuildPatchPlanDetailContent(plan));
        return path;
    }

    /// <summary>
    /// Adds a timestamped line at the top of the on-screen activity log and also writes the raw
    /// message to the launcher diagnostics log file.
    /// </summary>
    private void AddLog(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        ActivityLog.Insert(0, line);
        LauncherDiagnosticsLog.AppendLauncher("MainWindowViewModel", message);

        // Keeps the newest 120 lines on screen by dropping the oldest entries from the end; the
        // file log is not trimmed here.
        while (ActivityLog.Count > 120)
        {
            ActivityLog.RemoveAt(ActivityLog.Count - 1);
        }
    }

    /// <summary>
    /// Public hook for the view: reports a tab selection as telemetry and ignores blank headers.
    /// </summary>
    public void TrackModuleTabSelection(string tabHeader)
    {
        if (string.IsNullOrWhiteSpace(tabHeader))
        {
            return;
        }

        TrackRemoteEvent(
            "module.tab.selected",
            "clicked",
            "info",
            $"Selected tab {tabHeader}.",
            false,
            ("tab", tabHeader));
    }

    /// <summary>
    /// Reconciles the update state saved by a previous launcher run, in this order. First, a
    /// completed update is logged, reported and stored as restarted-on-target. Next, a stale
    /// in-progress state is reported with logs and stored as reset. Last, any other status that is
    /// not restarted-on-target is reported as unresolved.
    /// </summary>
    private void ObservePreviousLauncherUpdateAttempt()
    {
        var previousState = LauncherDiagnosticsLog.ReadUpdateState();
        if (previousState is null)
        {
            return;
        }

        if (previousState.ShouldReportCompletion(LauncherVersion))
        {
            AddLog($"Previous launcher update to v{previousState.TargetVersion} completed successfully.");
            TrackRemoteEvent(
                "launcher.update",
                "completed",
                "info",
                $"Launcher updated to v{previousState.TargetVersion}.",
                false,
                ("targetVersion", previousState.TargetVersion));

            // The new state copies the package, directory and start time, and sets a completion
            // time. The stale check below never treats a state with a completion time as stale.
            LauncherDiagnosticsLog.WriteUpdateState(new LauncherUpdateTraceState
            {
                CurrentVersion = LauncherVersion,
                TargetVersion = previousState.TargetVersion,
                Status = "launcher-restarted-on-target-version",
                PackagePath = previousState.PackagePath,
                TargetDirectory = previousState.TargetDirectory,
                RestartExecutablePath = previousState.RestartExecutablePath,
                StartedAtUtc = previousState.StartedAtUtc,
                CompletedAtUtc = DateTimeOffset.UtcNow
            });

            return;
        }

        if (IsStaleLauncherUpdateState(previousState))
        {
            AddLog($"Previous launcher update attempt looked stale. Target={previousState.TargetVersion}, Status={previousState.Status}. Resetting update state.");
            TrackRemoteEvent(
                "launcher.update",
                "reset",
                "warning",
                $"Reset stale launcher update state for v{previousState.TargetVersion}.",
                true,
                ("targetVersion", previousState.TargetVersion),
                ("status", previousState.Status));

            // Writing a reset status with a completion time closes the stale attempt; the original
            // error message is carried over for later inspection.
            LauncherDiagnosticsLog.WriteUpdateState(new LauncherUpdateTraceState
            {
                CurrentVersion = LauncherVersion,
                TargetVersion = previousState.TargetVersion,
                Status = "launcher-update-state-reset",
                PackagePath = previousState.PackagePath,
                TargetDirectory = previousState.TargetDirectory,
                RestartExecutablePath = previousState.RestartExecutablePath,
                ErrorMessage = previousState.ErrorMessage,
                StartedAtUtc = previousState.StartedAtUtc,
                CompletedAtUtc = DateTimeOffset.UtcNow
            });

            return;
        }

        // This branch only logs and reports; the stored state is not rewritten here.
        if (!string.IsNullOrWhiteSpace(previousState.Status) &&
            !string.Equals(previousState.Status, "launcher-restarted-on-target-version", StringComparison.OrdinalIgnoreCase))
        {
            AddLog($"Previous launcher update attempt is unresolved. Target={previousState.TargetVersion}, Status={previousState.Status}.");
            TrackRemoteEvent(
                "launcher.update",
                "unresolved",
                "warning",
                $"Previous launcher update is unresolved for v{previousState.TargetVersion}.",
                true,
                ("targetVersion", previousState.TargetVersion),
                ("status", previousState.Status));
        }
    }

    /// <summary>
    /// A state is stale only when its status is one of `InProgressLauncherUpdateStatuses`, it has
    /// no completion time, and its last update time (or start time when none) is older than
    /// `LauncherUpdateStateStaleAfter`.
    /// </summary>
    private static bool IsStaleLauncherUpdateState(LauncherUpdateTraceState state)
    {
        if (string.IsNullOrWhiteSpace(state.Status) ||
            state.CompletedAtUtc.HasValue ||
            !InProgressLauncherUpdateStatuses.Contains(state.Status))
        {
            return false;
        }

        var observedAt = state.UpdatedAtUtc ?? state.StartedAtUtc;
        // A default timestamp means the age is unknown, so the state is not called stale rather
        // than always looking ancient.
        if (observedAt == default)
        {
            return false;
        }

        return DateTimeOffset.UtcNow - observedAt > LauncherUpdateStateStaleAfter;
    }

    /// <summary>
    /// Logs how the account and identity border and picture values merged. Blank borders show as
    /// "&lt;null&gt;", while the picture is replaced only when it is null, so an empty picture
    /// prints as nothing.
    /// </summary>
    private void LogAccountIdentityState(string source, ClassicAccountSummary account, ClassicProfileIdentitySummary? identity)
    {
        var selectedBorder = string.IsNullOrWhiteSpace(account.SelectedBorder) ? "<null>" : account.SelectedBorder;
        var identityBorder = string.IsNullOrWhiteSpace(identity?.SelectedBorder) ? "<null>" : identity!.SelectedBorder;
        AddLog($"Profile identity merge ({source}) -> user={account.Username}, border={selectedBorder}, identityBorder={identityBorder}, picture={account.SelectedPicture ?? "<null>"}.");
    }

    /// <summary>
    /// Syncs an observable collection to `items` in place, by position, so bound views get per-slot
    /// notifications rather than a full reset. For example, [A,B,C] synced to [A,X] replaces slot 1
    /// and removes C, and leaves A alone.
    /// </summary>
    private static void ReplaceCollection<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        // Materialising once gives a fixed count for indexing and keeps a lazy source from being
        // enumerated more than once during the loop.
        var source = items.ToList();

        for (var index = 0; index < source.Count; index++)
        {
            if (index >= collection.Count)
            {
                collection.Add(source[index]);
                continue;
            }

            // Equal items are left in place so no replace notification is raised for them.
            if (!EqualityComparer<T>.Default.Equals(collection[index], source[index]))
            {
                collection[index] = source[index];
            }
        }

        while (collection.Count > source.Count)
        {
            collection.RemoveAt(collection.Count - 1);
        }
    }

    /// <summary>
    /// Raises change notifications for every shop-derived property; call after the shop data,
    /// selected role or filter changes.
    /// </summary>
    private void NotifyShopPropertiesChanged()
    {
        OnPropertyChanged(nameof(ShopOverviewText));
        OnPropertyChanged(nameof(ShopSectionHeading));
        OnPropertyChanged(nameof(ShopSectionDescription));
        OnPropertyChanged(nameof(ShopCurrencyIconSource));
        OnPropertyChanged(nameof(ShopBalanceLabel));
        OnPropertyChanged(nameof(ShopBalanceValue));
        OnPropertyChanged(nameof(ShopRoleLabel));
        OnPropertyChanged(nameof(ShopSearchPlaceholder));
        OnPropertyChanged(nameof(ShopEmptyStateText));
        OnPropertyChanged(nameof(ShopCategories));
        OnPropertyChanged(nameof(ShopCategoryCount));
        OnPropertyChanged(nameof(ShopSpotlightItem));
        OnPropertyChanged(nameof(HasShopSpotlightItem));
        OnPropertyChanged(nameof(ShopSpotlightName));
        OnPropertyChanged(nameof(ShopSpotlightCategoryText));
        OnPropertyChanged(nameof(ShopSpotlightAmountText));
        OnPropertyChanged(nameof(ShopSpotlightPriceText));
        OnPropertyChanged(nameof(ShopSpotlightIconSource));
    }

    /// <summary>
    /// Raises change notifications for every donation-derived property, including the `Can*` flags
    /// used by the transfer and checkout commands.
    /// </summary>
    private void NotifyDonationPropertiesChanged()
    {
        OnPropertyChanged(nameof(IsDonationPurchaseMode));
        OnPropertyChanged(nameof(IsDonationTransferMode));
        OnPropertyChanged(nameof(IsDonationWebsiteDeliveryMode));
        OnPropertyChanged(nameof(IsDonationGameDeliveryMode));
        OnPropertyChanged(nameof(SelectedDonationOffer));
        OnPropertyChanged(nameof(DonationBalanceValue));
        OnPropertyChanged(nameof(DonationOfferCurrencyIconSource));
        OnPropertyChanged(nameof(DonationOfferCurrencyLabel));
        OnPropertyChanged(nameof(DonationSupportSummary));
        OnPropertyChanged(nameof(SpecialOffersAvailableCount));
        OnPropertyChanged(nameof(HasSpecialOffersTabBadge));
        OnPropertyChanged(nameof(DonationCryptoButtonText));
        OnPropertyChanged(nameof(CanCreateCryptoDonation));
        OnPropertyChanged(nameof(CanOpenDonationCheckout));
        OnPropertyChanged(nameof(DonationDeliveryInfoTitle));
        OnPropertyChanged(nameof(DonationDeliveryInfoText));
        OnPropertyChanged(nameof(DonationGameTransferButtonText));
        OnPropertyChanged(nameof(DonationAccountTransferButtonText));
        OnPropertyChanged(nameof(CanTransferBloodLumenToGame));
        OnPropertyChanged(nameof(CanTransferBloodLumenToAccount));
    }

    /// <summary>
    /// Ranks roles by level floored at 0, plus 150 when ascended; a level-120 ascended role scores
    /// 270 and so outranks a level-200 one that is not.
    /// </summary>
    private static int GetEffectiveRoleLevel(ClassicRoleSummary role) =>
        Math.Max(0, role.Level) + (role.Ascended ? 150 : 0);

    /// <summary>
    /// Returns the top role by effective level, or null when there is no account, no role list or
    /// an empty list. On equal scores an ascended role wins, e.g. ascended level 0 (150) over plain
    /// level 150 (150), then the higher raw level.
    /// </summary>
    private static ClassicRoleSummary? GetHighestLevelRole(ClassicAccountSummary? account) =>
        account?.Roles?
        .OrderByDescending(GetEffectiveRoleLevel)
        .ThenByDescending(role => role.Ascended)
        .ThenByDescending(role => role.Level)
        .FirstOrDefault();

    /// <summary>
    /// Returns a fixed list of eight price and credit tiers, ordered by price.
    /// </summary>
    private static IReadOnlyList<ClassicDonationOfferSummary> BuildDefaultDonationOffers()
    {
        return
        [
            new ClassicDonationOfferSummary { PriceUsd = 5, CreditAmount = 20 },
            new ClassicDonationOfferSummary { PriceUsd = 10, CreditAmount = 40 },
            new ClassicDonationOfferSummary { PriceUsd = 20, CreditAmount = 84 },
            new ClassicDonationOfferSummary { PriceUsd = 50, CreditAmount = 216 },
            new ClassicDonationOfferSummary { PriceUsd = 100, CreditAmount = 452 },
            new ClassicDonationOfferSummary { PriceUsd = 200, CreditAmount = 960 },
            new ClassicDonationOfferSummary { PriceUsd = 300, CreditAmount = 1500 },
            new ClassicDonationOfferSummary { PriceUsd = 400, CreditAmount = 2000 }
        ];
    }
}
