/*
 * Runs the client Update action from the UI thread, taking the selected install through a series
 * of guards before any files are written. The guards cover linking a detected install, target
 * blocks, a running client, a missing feed, an already verified client, large pack restores and
 * disk or permission preflight. A patch plan is reused or rebuilt through a fixed chain of cheaper
 * builders that ends in a full verification. The transfer size is estimated, the user confirms
 * unless an earlier prompt already did, and the plan is applied in the background. Afterwards the
 * stored plan, health check, trusted version and manifest snapshot are refreshed. Status text, the
 * log and remote telemetry are updated at each exit, and IsBusy is cleared on every path that set
 * it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.App.Localization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;
using QuaviRia.App.Services;
using QuaviRia.Core;
using QuaviRia.Core.Models;
using Microsoft.Win32;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private async Task ApplyPatchAsync()
    {
        // Captured once so that the root check before applying can detect whether the selection
        // changed while dialogs or awaits were pending.
        var install = SelectedInstall;
        if (install is null)
        {
            return;
        }

        // A detected but unlinked install is only linked here; patching waits for a later run of
        // this action.
        if (HasDetectedInstallCandidate)
        {
            // The method returns right after linking, so no patch plan is built in this run.
            await LinkDetectedInstallAsync();
            return;
        }

        var targetAssessment = GetSelectedInstallTargetAssessment();
        if (targetAssessment.IsBlocked)
        {
            PatchApplyStatus = targetAssessment.Message;
            AddLog(PatchApplyStatus);
            TrackRemoteEvent("client.patch.apply", "blocked", "warning", targetAssessment.Message, true,
                ("reason", (object)targetAssessment.ReasonCode));
            LauncherDialog.Show(PatchApplyStatus, "Client Update Blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The launcher files are ensured before the process state is refreshed, so the
        // running-client check reads current state; a running client stops the update without a
        // dialog.
        await EnsureLauncherSupportFilesAsync(false, null, CancellationToken.None);
        await RefreshSelectedInstallProcessStateAsync();
        if (IsSelectedClientRunning)
        {
            PatchApplyStatus = BlockingClientDetail;
            AddLog(PatchApplyStatus);
            return;
        }

        var currentPlan = PatchPlan;
        // A configured plan that reports no work is dropped when the quick check found blocking or
        // advisory drift, so the rebuild chain below runs instead of reporting a clean client.
        if (currentPlan is not null && currentPlan.IsConfigured && !currentPlan.HasWork)
        {
            if ((ClientQuickCheck?.BlockingRepairRequired ?? false) || (ClientQuickCheck?.AdvisoryRepairRecommended ?? false))
            {
                AddLog("Discarding stale no-work patch plan because quick client check found local file drift.");
                PatchPlan = null;
            }
        }

        // Builders are tried cheapest first and the first non-null plan wins: quick anchor repair,
        // then fast version update, then published version delta.
        if (PatchPlan is null || !PatchPlan.IsConfigured)
        {
            PatchPlan = await TryBuildQuickAnchorRepairPlanAsync();
            if (PatchPlan is null)
            {
                PatchPlan = await TryBuildFastVersionUpdatePlanAsync();
            }

            if (PatchPlan is null)
            {
                PatchPlan = await TryBuildPublishedVersionDeltaPlanAsync();
            }

            if (PatchPlan is null || !PatchPlan.IsConfigured)
            {
                // The explanatory status and fallback telemetry only appear for a valid but
                // outdated install; a missing or invalid install goes straight to the full build.
                if (install.IsValid && IsClientOutdated)
                {
                    PatchApplyStatus = "Preparing this older client for a trusted update. Verifying installed files now...";
                    ClientWorkDetail = "Scanning installed files before applying the update...";
                    StatusHeadline = "Verifying client before update...";
                    AddLog("Trusted version snapshot is unavailable; continuing with a full local verification from the Update action.");
                    TrackRemoteEvent("client.patch.apply", "full-verify-fallback", "info",
                        "Trusted fast-update metadata was unavailable. Continuing with a full local verification.", false,
                        ("reason", (object)"trusted-snapshot-unavailable"),
                        ("localVersion", (object)LocalClientVersion),
                        ("remoteVersion", (object)RemoteClientVersion));
                }

                // The result of this build is not assigned here and is read back from PatchPlan in
                // the check below.
                await BuildModernPatchPlanAsync();
            }
        }

        // Even a configured plan is refused when the patch feed is not available.
        if (PatchPlan is null || !PatchPlan.IsConfigured || !HasPatchFeedAvailable)
        {
            PatchApplyStatus = "Patch manifest is unavailable. Install/update is locked until the feed is reachable.";
            AddLog(PatchApplyStatus);
            return;
        }

        // No pending work only counts as verified when the health check exists and is healthy;
        // otherwise the flow goes on to apply the plan.
        if (!PatchPlan.HasWork && (HealthCheck?.IsHealthy ?? false))
        {
            await SaveTrustedClientVersionAsync(PatchPlan.Manifest);
            var verifiedManifest = PatchPlan.Manifest;
            // The manifest snapshot is saved only when the manifest names a non-blank FromVersion,
            // while the trusted version is saved in either case.
            if (verifiedManifest is not null && !string.IsNullOrWhiteSpace(verifiedManifest.FromVersion))
            {
                await SavePostPatchManifestSnapshotAsync(verifiedManifest);
            }

            PatchApplyStatus = "Client verification passed. No patch work is pending.";
            AddLog(PatchApplyStatus);
            return;
        }

        // Later steps reassign PatchPlan, so the plan and manifest are held in locals to keep this
        // run working on one consistent plan.
        var planToApply = PatchPlan;
        var manifest = planToApply.Manifest;
        var assessment = AssessPatchPlan(install, planToApply);
        // The guard uses both the plan and its assessment; the telemetry records the counts and
        // largest entries so a blocked restore can be analysed later.
        if (ShouldBlockLargePackRestorePlan(planToApply, assessment))
        {
            PatchApplyStatus = "Large pack replacement was blocked to avoid a multi-GB repair for a small drift set. Run Verify Files only if you want a deep restore, or choose a clean install folder for a full reinstall.";
            AddLog(PatchApplyStatus);
            TrackRemoteEvent("client.patch.apply", "blocked", "warning", PatchApplyStatus, true,
                ("reason", (object)"large-pack-restore-guard"),
                ("planKind", (object)assessment.Kind),
                ("changedFiles", (object)planToApply.ChangedFiles),
                ("bytesToDownload", (object)planToApply.BytesToDownload),
                ("missingEntries", (object)assessment.MissingEntries),
                ("packMismatches", (object)assessment.PackMismatches),
                ("largestPatchEntries", (object)BuildLargestPatchEntriesMetadata(planToApply)));
            LauncherDialog.Show(PatchApplyStatus, "Large Restore Blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ClientWorkDetail = "Checking available space and whether client files can be updated...";
        PatchApplyStatus = ClientWorkDetail;
        // Preflight runs off the UI thread. A failed result is wrapped in an exception so it
        // reuses the same failure capture and message building as thrown errors.
        var preflight = await Task.Run(() => _patchApplyService.CheckPreflight(planToApply));
        if (!preflight.IsReady)
        {
            var preflightException = new PatchPreflightException(preflight);
            CapturePatchFailure(preflightException, "preflight");
            PatchApplyStatus = BuildPatchApplyFailureMessage(preflightException, install);
            AddLog(PatchApplyStatus);
            TrackRemoteEvent("client.patch.apply", "blocked", "warning", PatchApplyStatus, true,
                ("planKind", (object)assessment.Kind),
                ("reason", (object)(preflight.FailureReason ?? "preflight-failed")),
                ("stage", (object)_patchSupportStage),
                ("failureCode", (object)_patchSupportCode),
                ("supportReference", (object)_patchSupportReference),
                ("win32Error", (object)preflight.Win32Error),
                ("requiresPackedBridge", (object)preflight.RequiresPackedBridge),
                ("packedBridgeAvailable", (object)preflight.PackedBridgeAvailable),
                ("requiredFreeBytes", (object)preflight.RequiredFreeBytes),
                ("availableFreeBytes", (object)preflight.AvailableFreeBytes));
            LauncherDialog.Show(PatchApplyStatus, "Client Update Blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var actionVerb = assessment.ActionVerb;
        var changedFiles = planToApply.ChangedFiles;
        // Progress<T> raises callbacks through the captured UI context, so reports can arrive
        // after the estimate ends. This flag is cleared in finally so late reports cannot
        // overwrite later status text.
        var checkingTransfer = true;
        PatchTransferEstimate transferEstimate;
        try
        {
            IsBusy = true;
            ClientWorkDetail = "Checking the download size against your local files...";
            PatchApplyStatus = ClientWorkDetail;
            var estimateProgress = new Progress<string>(message =>
            {
                if (checkingTransfer)
                {
                    ReportPatchEstimateProgress(message);
                }
            });
            transferEstimate = await Task.Run(() => _patchApplyService.EstimateTransferAsync(planToApply, estimateProgress));
        }
        catch (Exception ex)
        {
            CapturePatchFailure(ex, "download");
            PatchApplyStatus = BuildPatchApplyFailureMessage(ex, install);
            AddLog(PatchApplyStatus);
            TrackRemoteFailure("client.patch.apply", ex, PatchApplyStatus);
            LauncherDialog.Show(PatchApplyStatus, "Client Update Blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        finally
        {
            // Runs on success and on failure, so the busy state and detail line never stay set
            // after the estimate.
            checkingTransfer = false;
            IsBusy = false;
            ClientWorkDetail = string.Empty;
        }

        // The details file and entry metadata exist only for plans with work; otherwise both stay
        // null and are sent as null in telemetry.
        var patchPlanDetailsPath = planToApply.HasWork ? WritePatchPlanDetails(planToApply, "apply") : null;
        var patchPlanEntries = planToApply.HasWork ? BuildPatchPlanRemoteMetadata(planToApply) : null;
        // With zero changed files, the prompt asks only for verify and repair, without size
        // figures.
        var prompt = changedFiles > 0
            ? BuildPatchApplyPrompt(assessment, changedFiles, transferEstimate)
            : "The launcher needs to verify and repair this client before Play unlocks.\n\nContinue?";
        // The local rebuild note is appended, translated, when any entry carries deltas.
        if (planToApply.Entries.Any(entry => entry.Deltas.Count > 0))
        {
            prompt = string.Concat(prompt, "\n\n", LauncherLanguage.Current.Translate("Compatible packs will be rebuilt locally. If a small update fails, the full-file download will be clearly shown with a revised size."));
        }

        if (preflight.IsUsingProgramFilesPath)
        {
            prompt += "\n\nThis client is inside Program Files. If Windows blocks file writes, rerun the launcher as administrator or move the client to a writable games folder.";
        }

        // An earlier update prompt that set this flag skips the dialog; otherwise any answer other
        // than Yes cancels.
        if (!_patchConfirmedByUpdatePrompt
            && LauncherDialog.Show(prompt, "Respawn Client Verification", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            PatchApplyStatus = "Client verification was cancelled.";
            AddLog(PatchApplyStatus);
            return;
        }

        string? failureMessage = null;
        // Plays the same role as checkingTransfer for apply progress. It is cleared first in catch
        // so queued reports cannot replace the failure status.
        var acceptProgress = true;
        try
        {
            IsBusy = true;
            PatchProgressPercent = 0d;
            // Both the current selection and the plan's own install must still match the captured
            // root. The exception is handled by the catch below like any apply failure.
            if (!IsSameInstallRoot(SelectedInstall, install) || !IsSameInstallRoot(planToApply.Install, install))
            {
                throw new InvalidOperationException("The selected client changed. Select it again before updating.");
            }

            PresenceSnapshot = await _presenceSnapshotService.CaptureAsync(install, _settings.ProcessName, CancellationToken.None);
            // This early return still passes through finally, and failureMessage stays null, so no
            // error dialog is shown.
            if (PresenceSnapshot.IsGameRunning)
            {
                PatchApplyStatus = BlockingClientDetail;
                ClientWorkDetail = PatchApplyStatus;
                AddLog(PatchApplyStatus);
                return;
            }

            StatusHeadline = install.IsValid ? "Applying client update..." : "Installing client files...";
            ClientWorkDetail = install.IsValid ? "Preparing client update..." : "Preparing client install...";
            ResetPatchProgressTelemetry("client.patch.apply");
            TrackRemoteEvent("client.patch.apply", "started", "info", BuildPatchApplyStartedMessage(assessment), false,
                ("planKind", (object)assessment.Kind),
                ("changedFiles", (object)changedFiles),
                ("bytesToDownload", (object)planToApply.BytesToDownload),
                ("missingEntries", (object)assessment.MissingEntries),
                ("packMismatches", (object)assessment.PackMismatches),
                ("manifestFromCache", (object)(manifest?.IsFromCache ?? false)),
                ("action", (object)actionVerb),
                ("patchPlanDetailsPath", (object)patchPlanDetailsPath),
                ("patchPlanEntries", (object)patchPlanEntries),
                ("largestPatchEntries", (object)BuildLargestPatchEntriesMetadata(planToApply)));

            var progress = new Progress<PatchApplyProgress>(value =>
            {
                if (acceptProgress)
                {
                    ReportPatchApplyProgress(value);
                }
            });
            // Plan, manifest and install are locals, so the background apply works on the state
            // confirmed above.
            var applyResult = await Task.Run(() => _patchApplyService.ApplyAsync(planToApply, progress));
            var isQuickAnchorRepair = IsQuickAnchorRepairPlan(planToApply);
            // After a normal apply the stored plan becomes an entry-free plan carrying the same
            // manifest and install. After a quick anchor repair it is cleared, so the next run
            // rebuilds a plan.
            PatchPlan = !isQuickAnchorRepair
                ? new PatchPlan
                {
                    Manifest = manifest,
                    Install = install,
                    Entries = Array.Empty<PatchPlanEntry>()
                }
                : null;
            HealthCheck = await _gameHealthService.CheckAsync(install, CancellationToken.None);
            // The trusted version and manifest snapshot are written only after a full apply; a
            // quick anchor repair keeps the previous ones.
            if (manifest is not null && !isQuickAnchorRepair)
            {
                await SaveTrustedClientVersionAsync(manifest);
                await SavePostPatchManifestSnapshotAsync(manifest);
            }
            else if (manifest is not null)
            {
                AddLog("Preserved installed version and manifest after quick anchor repair. Run Verify Files for a full trust refresh.");
            }

            // The completed text is built three times from the same assessment, for the status,
            // the log and telemetry.
            PatchApplyStatus = BuildPatchApplyCompletedStatus(assessment);
            AddLog(BuildPatchApplyCompletedStatus(assessment));
            TrackRemoteEvent("client.patch.apply", "completed", "info", BuildPatchApplyCompletedStatus(assessment), false,
                ("planKind", (object)assessment.Kind),
                ("changedFiles", (object)changedFiles),
                ("bytesToDownload", (object)planToApply.BytesToDownload),
                ("networkBytesDownloaded", (object)applyResult.NetworkBytes),
                ("cacheHitBytes", (object)applyResult.CacheHitBytes),
                ("downloadedFiles", (object)applyResult.DownloadedFiles),
                ("cacheHitFiles", (object)applyResult.CacheHitFiles),
                ("missingEntries", (object)assessment.MissingEntries),
                ("packMismatches", (object)assessment.PackMismatches),
                ("action", (object)actionVerb),
                ("patchPlanDetailsPath", (object)patchPlanDetailsPath),
                ("patchPlanEntries", (object)patchPlanEntries),
                ("largestPatchEntries", (object)BuildLargestPatchEntriesMetadata(planToApply)));
            await RefreshInstallDetailAsync(false);
            RefreshShortcuts();
        }
        catch (Exception ex)
        {
            acceptProgress = false;
            // Sets PatchApplyStatus, which the log, telemetry and the dialog below then read.
            SetPatchApplyFailureState(ex, install);
            AddLog(PatchApplyStatus);
            AddLog(ex.ToString());
            TrackRemoteFailure("client.patch.apply", ex, PatchApplyStatus,
                ("planKind", (object)assessment.Kind),
                ("changedFiles", (object)changedFiles),
                ("bytesToDownload", (object)planToApply.BytesToDownload),
                ("action", (object)actionVerb),
                ("missingEntries", (object)assessment.MissingEntries),
                ("packMismatches", (object)assessment.PackMismatches),
                ("selectedInstallRoot", (object)install.RootPath),
                ("patchPlanDetailsPath", (object)patchPlanDetailsPath),
                ("patchPlanEntries", (object)patchPlanEntries),
                ("largestPatchEntries", (object)BuildLargestPatchEntriesMetadata(planToApply)));
            // Kept so the error dialog opens after finally, once IsBusy is cleared, instead of
            // inside the catch.
            failureMessage = PatchApplyStatus;
        }
        finally
        {
            acceptProgress = false;
            IsBusy = false;
        }

        if (failureMessage != null)
        {
            LauncherDialog.Show(failureMessage, "Client Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
