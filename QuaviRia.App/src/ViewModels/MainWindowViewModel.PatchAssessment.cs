/*
 * Sorts a built patch plan into one of four kinds (version update, bootstrap install, large
 * restore, or update and repair) and turns that kind into the status text, log lines and
 * confirmation dialog shown around patching. The assessment from AssessPatchPlan feeds the Build*
 * message methods and ShouldBlockLargePackRestorePlan, so the same plan always gets matching
 * wording at each step. It also decides when to offer a client update, using a state key and an
 * in-progress flag so the same state is offered only once. It checks whether a chosen install
 * folder is acceptable, delays and merges UI preference saves through one shared cancellation
 * source, makes sure launcher support files are present, and rewrites raw feed, patch and login
 * errors into user-facing text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.App.Localization;
using QuaviRia.App.Services;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using QuaviRia.Core.Utilities;

namespace QuaviRia.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// The checks run in a fixed order and the first match wins: a valid install whose plan is
        /// purely a version upgrade, then bootstrap install, then large restore, then the general
        /// update-and-repair fallback. The missing and suspicious counts are computed once and
        /// passed into every result, whichever kind is chosen.
        /// </summary>
        private PatchPlanAssessment AssessPatchPlan(GameInstallInfo install, PatchPlan plan)
        {
            // Only entries whose reason is exactly "missing" count, ignoring case; a reason that
            // merely contains the word does not.
            var missingCount = plan.Entries.Count(entry => string.Equals(entry.Reason, "missing", StringComparison.OrdinalIgnoreCase));
            // Any .pck file at any depth counts here, as long as its reason mentions a hash
            // mismatch. The stricter root-only test in IsSuspiciousRootPackMismatch is used only
            // by the blocking check.
            var suspiciousPackCount = plan.Entries.Count(entry => entry.RelativePath.EndsWith(".pck", StringComparison.OrdinalIgnoreCase) && entry.Reason.Contains("hash mismatch", StringComparison.OrdinalIgnoreCase));
            // Clamped to at least 1 so that a plan reporting zero total files still produces a
            // usable threshold below.
            var totalFiles = Math.Max(plan.TotalFiles, 1);
            // The threshold is 75% of the files, rounded up, but never below 250. For 1000 files
            // it is max(250, 750) = 750; for 200 files it is max(250, 150) = 250, so a small
            // client needs at least 250 changed files to count as mostly broken.
            var mostlyBroken = plan.ChangedFiles >= Math.Max(250, (int)Math.Ceiling(totalFiles * 0.75));
            // 1 GiB, which is 1,073,741,824 bytes; the multiplication starts from a long so it
            // cannot overflow int.
            var largeDownload = plan.BytesToDownload >= 1L * 1024 * 1024 * 1024;
            // 4 GiB. Reaching this on its own is enough to classify the plan as a bootstrap
            // install.
            var veryLargeDownload = plan.BytesToDownload >= 4L * 1024 * 1024 * 1024;

            // Checked first so that a very large but genuine version update on a valid install is
            // never relabelled as a reinstall by the size or breakage checks below.
            if (install.IsValid && IsVersionUpgradePlan(plan))
            {
                return new PatchPlanAssessment(
                    PatchPlanKind.VersionUpdate,
                    "update",
                    "info",
                    $"{plan.ChangedFiles} files are included in this client version update.",
                    "The launcher will apply only the files published for this client version.",
                    missingCount,
                    suspiciousPackCount);
            }

            // With no health check this becomes 0 <= 1, which is true, but the IsHealthy == false
            // test on the next line still needs a non-null health check. A missing health check
            // therefore never triggers the bootstrap path by itself.
            var healthSuggestsBootstrap = (HealthCheck?.RequiredFilesPresent ?? 0) <= 1;
            // Any one of these is enough: the install is not valid, most files changed, the
            // download is 4 GiB or more, or an unhealthy check found at most one required file.
            if (!install.IsValid || mostlyBroken || veryLargeDownload || (HealthCheck?.IsHealthy == false && healthSuggestsBootstrap))
            {
                // Both branches say the same thing about file count; only the wording differs,
                // depending on whether the slot already held a valid install.
                var summary = install.IsValid
                    ? $"{plan.ChangedFiles} files will reinstall this partial client slot from the modern feed."
                    : $"{plan.ChangedFiles} files will install the full client into this slot from the modern feed.";
                var guidance = install.IsValid
                    ? "This path looks incomplete or linked to the wrong folder. The launcher will reinstall the full client contents here."
                    : "This slot does not contain a full client yet. The launcher will install the full client here.";

                return new PatchPlanAssessment(
                    PatchPlanKind.BootstrapInstall,
                    "install",
                    "info",
                    summary,
                    guidance,
                    missingCount,
                    suspiciousPackCount);
            }

            // Both conditions are required. For example, 5 mismatched pack files with a 1.5 GiB
            // download gives a restore, while the same 5 with a 500 MB download falls through to
            // update and repair.
            if (suspiciousPackCount >= 4 && largeDownload)
            {
                return new PatchPlanAssessment(
                    PatchPlanKind.RestoreRepair,
                    "repair and restore",
                    "warning",
                    $"{plan.ChangedFiles} files need a large restore from the modern feed.",
                    "This client looks heavily modified or corrupted. The launcher will restore the large pack files it depends on.",
                    missingCount,
                    suspiciousPackCount);
            }

            return new PatchPlanAssessment(
                PatchPlanKind.UpdateRepair,
                "update and repair",
                "info",
                $"{plan.ChangedFiles} files need update/repair from the modern feed.",
                "This client can be updated and repaired from the modern feed.",
                missingCount,
                suspiciousPackCount);
        }

        /// <summary>
        /// Returns true only for a small plan (40 changed files or fewer) that still downloads 1
        /// GiB or more and includes a hash-mismatched .pck directly under the element folder.
        /// Bootstrap installs, full verifications, version upgrades and plans with no work are
        /// never blocked.
        /// </summary>
        private static bool ShouldBlockLargePackRestorePlan(PatchPlan plan, PatchPlanAssessment assessment)
        {
            if (!plan.HasWork
                || assessment.Kind == PatchPlanKind.BootstrapInstall
                || plan.IsFullVerification)
            {
                return false;
            }

            // Checked separately from the first guard so that a version upgrade is exempt even
            // when the assessment passed in was not VersionUpdate, for example when the install
            // was not valid.
            if (IsVersionUpgradePlan(plan))
            {
                return false;
            }

            // 1_073_741_824 is the same 1 GiB line used for largeDownload in AssessPatchPlan.
            if (plan.ChangedFiles <= 40 && plan.BytesToDownload >= 1_073_741_824)
            {
                return plan.Entries.Any(IsSuspiciousRootPackMismatch);
            }

            return false;
        }

        private static bool IsVersionUpgradePlan(PatchPlan plan)
        {
            // HasWork is required because All over an empty entry list returns true, which would
            // make an empty plan look like a version upgrade. Every entry must carry one of the
            // three upgrade reasons; a single repair entry disqualifies the plan.
            return plan.HasWork
                && plan.Entries.All(entry => string.Equals(entry.Reason, "version upgrade", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.Reason, "new file in version upgrade", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.Reason, "published version delta", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsRootPackedFile(string relativePath)
        {
            // Separators are normalised and leading slashes are dropped before splitting. For
            // example, "\element\a.pck" becomes ["element", "a.pck"] and matches, while
            // "element/sub/a.pck" has three parts and does not.
            var parts = relativePath.Replace('\\', '/').TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 2
                && string.Equals(parts[0], "element", StringComparison.OrdinalIgnoreCase)
                && parts[1].EndsWith(".pck", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is the stricter, root-level form of the pack test used by
        /// ShouldBlockLargePackRestorePlan: only packs directly inside element count.
        /// </summary>
        private static bool IsSuspiciousRootPackMismatch(PatchPlanEntry entry)
        {
            return IsRootPackedFile(entry.RelativePath)
                && entry.Reason.Contains("hash mismatch", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsQuickAnchorRepairPlan(PatchPlan plan)
        {
            // As with IsVersionUpgradePlan, HasWork guards against an empty plan passing All.
            // Every entry must carry the quick anchor repair reason.
            return plan.HasWork
                && plan.Entries.All(entry => string.Equals(entry.Reason, "quick anchor repair", StringComparison.OrdinalIgnoreCase));
        }

        private static string BuildPatchPlanCompletedMessage(PatchPlanAssessment assessment, PatchPlan plan)
        {
            // VersionUpdate, BootstrapInstall and RestoreRepair get their own wording;
            // UpdateRepair and any other kind share the default line.
            return assessment.Kind switch
            {
                PatchPlanKind.VersionUpdate => $"Version update plan built with {plan.ChangedFiles} files.",
                PatchPlanKind.BootstrapInstall => $"Modern patch plan built with {plan.ChangedFiles} files to install.",
                PatchPlanKind.RestoreRepair => $"Modern patch plan built with {plan.ChangedFiles} files to repair and restore.",
                _ => $"Modern patch plan built with {plan.ChangedFiles} files to repair/update."
            };
        }

        private static string BuildPatchPlanReadyStatus(PatchPlanAssessment assessment, PatchPlan plan)
        {
            return assessment.Kind switch
            {
                PatchPlanKind.VersionUpdate => $"Version update ready: {plan.ChangedFiles} files will be applied.",
                PatchPlanKind.BootstrapInstall => $"Install plan ready: {plan.ChangedFiles} files will be installed.",
                PatchPlanKind.RestoreRepair => $"Large repair ready: {plan.ChangedFiles} files need restoration.",
                _ => $"Modern plan ready: {plan.ChangedFiles} files need attention."
            };
        }

        /// <summary>
        /// Builds the yes/no dialog text. The intro, guidance, file count, transfer estimate and
        /// closing question are each translated separately into the current launcher language and
        /// joined with blank lines. The file count is interpolated before it is translated.
        /// </summary>
        private static string BuildPatchApplyPrompt(PatchPlanAssessment assessment, int fileCount, PatchTransferEstimate transferEstimate)
        {
            var intro = assessment.Kind switch
            {
                PatchPlanKind.VersionUpdate => "The launcher is ready to update this client.",
                PatchPlanKind.BootstrapInstall => "The launcher needs to install this client before Play unlocks.",
                PatchPlanKind.RestoreRepair => "The launcher needs to repair and restore this client before Play unlocks.",
                _ => "The launcher needs to update and repair this client before Play unlocks."
            };
            // Read once so that every segment of the prompt uses the same language instance.
            var language = LauncherLanguage.Current;
            return $"{language.Translate(intro)}\n\n{language.Translate(assessment.Guidance)}\n\n{language.Translate($"Files: {fileCount}")}\n{language.Translate(PatchTransferDisplay.Estimate(transferEstimate))}\n\n{language.Translate("Continue?")}";
        }

        private static string BuildPatchApplyStartedMessage(PatchPlanAssessment assessment)
        {
            // VersionUpdate has no case of its own here, so it falls to the default "update"
            // wording together with UpdateRepair.
            return assessment.Kind switch
            {
                PatchPlanKind.BootstrapInstall => "Client install started.",
                PatchPlanKind.RestoreRepair => "Client restore started.",
                _ => "Client update started."
            };
        }

        private static string BuildPatchApplyCompletedStatus(PatchPlanAssessment assessment)
        {
            return assessment.Kind switch
            {
                PatchPlanKind.BootstrapInstall => "Client install completed.",
                PatchPlanKind.RestoreRepair => "Client restore completed.",
                _ => "Client update completed."
            };
        }

        /// <summary>
        /// Shows the update dialog at most once for each distinct prompt key. It does nothing while
        /// any other patch, launch, integrity or launcher-update work is running, while the client
        /// is running, when there is no valid install or no feed, or when the client is not
        /// outdated.
        /// </summary>
        private async Task MaybePromptForClientUpdateAsync()
        {
            if (_clientUpdatePromptInProgress
                || _patchActionInFlight
                || _launchFlowInProgress
                || IsBusy
                || IsCheckingClientIntegrity
                || IsCheckingLauncherUpdate
                || IsApplyingLauncherUpdate
                || SelectedInstall?.IsValid != true
                || IsSelectedClientRunning
                || !HasPatchFeedAvailable
                || !IsClientOutdated)
            {
                return;
            }

            // The key ties the prompt to the current server, locale, install path, both versions
            // and the anchor mismatch count. A change to any of these allows one more prompt.
            var promptKey = BuildClientUpdatePromptKey();
            // A blank key, which BuildClientUpdatePromptKey returns when there is nothing to
            // offer, also suppresses the dialog.
            if (string.IsNullOrWhiteSpace(promptKey) || string.Equals(_lastClientUpdatePromptKey, promptKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Recorded before the dialog is shown, so answering No still stops the same state from
            // being offered again.
            _lastClientUpdatePromptKey = promptKey;
            // Set before the first await so that a second call arriving while the dialog or the
            // patch is still pending returns at the guard above.
            _clientUpdatePromptInProgress = true;
            try
            {
                var result = LauncherDialog.Show(
                    BuildClientUpdateOrRepairPrompt(beforePlay: false),
                    BuildClientUpdateOrRepairPromptTitle(),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // True only for the duration of the ApplyPatchAsync call started from this
                    // prompt. The finally block clears it even if patching throws.
                    _patchConfirmedByUpdatePrompt = true;
                    try
                    {
                        await ApplyPatchAsync();
                    }
                    finally
                    {
                        _patchConfirmedByUpdatePrompt = false;
                    }
                }
                else
                {
                    // Declining leaves the update to be started by hand; the status text is also
                    // written to the log.
                    PatchApplyStatus = "Client update is available. Click Update when you're ready.";
                    AddLog(PatchApplyStatus);
                }
            }
            finally
            {
                _clientUpdatePromptInProgress = false;
            }
        }

        private string? BuildClientUpdatePromptKey()
        {
            // Returns null when there is nothing to prompt for, which
            // MaybePromptForClientUpdateAsync treats as "do not prompt".
            if (SelectedInstall?.IsValid != true || !IsClientOutdated)
            {
                return null;
            }

            // The fields are joined with "|". The server code is normalised first, so "highrate"
            // and "rush" produce the same key. Missing versions become "unknown" or "latest", and
            // a missing quick check counts as 0 mismatches, so those states also compare equal.
            return string.Join(
                "|",
                NormalizeServerProfileCode(SelectedServerProfileCode),
                NormalizeClientLocaleCode(SelectedClientLocaleCode ?? "en"),
                SelectedInstall.RootPath,
                LocalClientVersion ?? "unknown",
                RemoteClientVersion ?? "latest",
                ClientQuickCheck?.AnchorsMismatched.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "0");
        }

        /// <summary>
        /// The repair wording is used only when no version update exists and the quick check
        /// demands a blocking repair. Every other case, including no quick check at all, gets the
        /// update wording. beforePlay only adds " before Play" to the final question.
        /// </summary>
        private string BuildClientUpdateOrRepairPrompt(bool beforePlay)
        {
            if (!HasClientVersionUpdate
                && ClientQuickCheck?.BlockingRepairRequired == true)
            {
                var repairSuffix = beforePlay ? " before Play" : string.Empty;
                return "The launcher found local file changes in this Jade Dynasty 531 client.\n\n" +
                       $"Installed version: {LocalClientVersion ?? "unknown"}\n" +
                       $"Latest version: {RemoteClientVersion ?? "latest"}\n\n" +
                       $"Repair and restore the official files{repairSuffix}?";
            }

            var suffix = beforePlay ? " before Play" : string.Empty;
            return "A newer Jade Dynasty 531 client build is available.\n\n" +
                   $"Local: {LocalClientVersion ?? "unknown"}\n" +
                   $"Latest: {RemoteClientVersion ?? "latest"}\n\n" +
                   $"Update now{suffix}?";
        }

        private string BuildClientUpdateOrRepairPromptTitle()
        {
            // Depends only on HasClientVersionUpdate, so the repair title appears whenever there
            // is no version update, even if the body uses the update wording.
            return !HasClientVersionUpdate
                ? "Client Repair Required"
                : "Client Update Available";
        }

        /// <summary>
        /// Returns the first value that is neither blank nor "Unknown" in any case, with
        /// surrounding spaces trimmed. For example, (null, " unknown ", " 1.2 ") gives "1.2", and
        /// no match gives null.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)
                    && !string.Equals(value, "Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        private static bool VersionsEqual(string? left, string? right)
        {
            // Compares trimmed values, ignoring case. Two nulls are equal, but null and an empty
            // string are not, because "".Trim() stays "".
            return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps any spelling onto one of three canonical codes. "main" stays main; "rush",
        /// "highrate" and "high-rate" become rush; null, blank and any unknown code fall back to
        /// classic.
        /// </summary>
        private static string NormalizeServerProfileCode(string? serverProfileCode)
        {
            var code = serverProfileCode?.Trim();
            if (string.Equals(code, "main", StringComparison.OrdinalIgnoreCase))
            {
                return "main";
            }

            if (string.Equals(code, "rush", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "highrate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "high-rate", StringComparison.OrdinalIgnoreCase))
            {
                return "rush";
            }

            return "classic";
        }

        private static string GetServerProfileLabel(string? serverProfileCode)
        {
            // Goes through NormalizeServerProfileCode, so an unrecognised code shows the classic
            // label rather than failing.
            return NormalizeServerProfileCode(serverProfileCode) switch
            {
                "main" => "Main Server",
                "rush" => "Lumen Rush",
                _ => "Respawn"
            };
        }

        private static string GetDefaultWebsiteBaseUrl(string? serverProfileCode)
        {
            return RespawnBrand.WebsiteBaseUrl;
        }

        private static string GetDefaultBackendBaseUrl(string? serverProfileCode)
        {
            return RespawnBrand.BackendBaseUrl;
        }

        private static string GetPresenceGameTitle(string? serverProfileCode)
        {
            return NormalizeServerProfileCode(serverProfileCode) switch
            {
                "main" => "Jade Dynasty Main",
                "rush" => "Lumen Rush",
                _ => "Jade Dynasty 531"
            };
        }

        private string GetPresenceWebsiteButtonLabel(string? serverProfileCode)
        {
            // Only the classic profile can be overridden from settings; a blank setting falls back
            // to the fixed label.
            return NormalizeServerProfileCode(serverProfileCode) switch
            {
                "main" => "Open Main",
                "rush" => "Open Rush",
                _ => string.IsNullOrWhiteSpace(_settings.DiscordWebsiteButtonLabel)
                    ? "Open Classic"
                    : _settings.DiscordWebsiteButtonLabel!
            };
        }

        private static string NormalizeClientLocaleCode(string? localeCode)
        {
            return RespawnBrand.NormalizeClientLocale(localeCode);
        }

        /// <summary>
        /// A failed save is logged and swallowed, so callers never see an exception from here.
        /// </summary>
        private async Task SaveSelectedClientProfileAsync()
        {
            try
            {
                await _settingsService.SaveAsync(_settings);
            }
            catch (Exception ex)
            {
                AddLog("Failed to save selected client profile: " + ex.Message);
            }
        }

        /// <summary>
        /// Delays and merges saves: each call cancels the pending save and starts a new 350 ms
        /// wait. Three changes made within 350 ms therefore cause only one write, of the settings
        /// as they stand after the last change.
        /// </summary>
        private void QueueUiPreferenceSave()
        {
            // Lets bulk updates to preferences change settings without each change queueing a
            // write.
            if (_suppressUiPreferenceSave)
            {
                return;
            }

            // Cancelling before disposing ends the earlier delay with OperationCanceledException,
            // which that task swallows.
            _uiPreferenceSaveCts?.Cancel();
            _uiPreferenceSaveCts?.Dispose();
            var cancellationTokenSource = new CancellationTokenSource();
            _uiPreferenceSaveCts = cancellationTokenSource;
            // Started without awaiting; SaveUiPreferenceAfterDelayAsync catches its own
            // exceptions, so nothing escapes to the caller.
            _ = SaveUiPreferenceAfterDelayAsync(cancellationTokenSource.Token);
        }

        private async Task SaveUiPreferenceAfterDelayAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A cancellation here means a newer change replaced this save.
                await Task.Delay(350, cancellationToken);
                // The token is passed on too, so a cancellation that arrives during the write ends
                // quietly like one during the delay.
                await _settingsService.SaveAsync(_settings, cancellationToken);
                AddLog("Launcher UI preferences saved.");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AddLog("Failed to save launcher UI preferences: " + ex.Message);
            }
        }

        /// <summary>
        /// The cases are checked in order and the first match wins: access denied inside Program
        /// Files, then network or download failure, then missing pack bridge support files.
        /// Otherwise the raw exception message is returned unchanged.
        /// </summary>
        private static string BuildPatchApplyFailureMessage(Exception ex, GameInstallInfo install)
        {
            var message = ex.Message;
            // A null launch root becomes an empty string, which IsProgramFilesPath treats as not
            // Program Files.
            var isProgramFiles = IsProgramFilesPath(install.LaunchRootPath ?? string.Empty);

            // An access error outside Program Files does not match here and falls through to the
            // later checks, usually ending as the raw message.
            if ((ex is UnauthorizedAccessException
                 || message.Contains("Access to the path", StringComparison.OrdinalIgnoreCase)
                 || message.Contains("denied", StringComparison.OrdinalIgnoreCase))
                && isProgramFiles)
            {
                return message + " This client is inside Program Files, so patching may require running the launcher as administrator or moving the client to a writable games folder.";
            }

            // Friendly message for network / CDN outages
            if (ex is HttpRequestException
                || ex is TaskCanceledException
                || ex is TimeoutException
                || message.Contains("Response status code", StringComparison.OrdinalIgnoreCase)
                || message.Contains("No mirror could serve", StringComparison.OrdinalIgnoreCase))
            {
                // Replaces the raw text completely, so the underlying HTTP or timeout detail is
                // not shown in this message.
                return "Could not download the game files from the Respawn servers. " +
                       "Check your internet connection and press Install again: files already " +
                       "installed are kept and the download resumes.";
            }

            if (message.Contains("pack bridge support files", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Packed patch bridge", StringComparison.OrdinalIgnoreCase))
            {
                return message + " If this launcher install is missing its .support files, extract the latest launcher package over the current launcher folder once and retry.";
            }

            return message;
        }

        /// <summary>
        /// Runs the support-file check on a worker thread to keep the UI responsive. If the files
        /// are unhealthy it tries a package download repair. The outcome is then reported once: a
        /// repair message, a warning, or optionally a healthy note.
        /// </summary>
        private async Task EnsureLauncherSupportFilesAsync(bool logHealthy, IProgress<LauncherDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            var result = await Task.Run(() => _launcherSupportRepairService.EnsureCurrentInstallSupportFiles(LauncherVersion));

            // The temporary-folder warning is logged and tracked before the repair attempt, and
            // that attempt still goes ahead.
            if (!result.IsHealthy
                && IsRunningFromTemporaryFolder())
            {
                AddLog("This launcher is running from a temporary folder. Move or extract it to a normal folder like C:\\Games\\RespawnLauncher before patching.");
                TrackRemoteEvent(
                    "launcher.support",
                    "temporary-folder",
                    "warning",
                    "This launcher is running from a temporary folder. Move or extract it to a normal folder like C:\\Games\\RespawnLauncher before patching.",
                    true,
                    ("baseDir", AppContext.BaseDirectory));
            }

            if (!result.IsHealthy)
            {
                // The repair attempt may replace the result, so the checks below look at the state
                // after the download, not the first check.
                result = await TryDownloadLauncherPackageAndRepairSupportAsync(result, progress, cancellationToken);
            }

            // A repair is reported and returns early, so the healthy note is never added after a
            // repair.
            if (result.WasRepaired)
            {
                var message = result.Message ?? "Launcher support files were repaired.";
                AddLog(message);
                TrackRemoteEvent(
                    "launcher.support",
                    "repaired",
                    "warning",
                    message,
                    true,
                    ("missingComponents", string.Join(", ", result.MissingComponents)));
                return;
            }

            if (!result.IsHealthy && !string.IsNullOrWhiteSpace(result.Message))
            {
                AddLog(result.Message);
                TrackRemoteEvent(
                    "launcher.support",
                    "warning",
                    "warning",
                    result.Message,
                    true,
                    ("missingComponents", string.Join(", ", result.MissingComponents)));
                return;
            }

            if (logHealthy)
            {
                AddLog("Launcher support files look healthy.");
            }
        }

        /// <summary>
        /// Compares the launcher's base folder with the system temp path as case-insensitive string
        /// prefixes. Any exception from resolving either path is treated as not temporary.
        /// </summary>
        private static bool IsRunningFromTemporaryFolder()
        {
            try
            {
                var launcherRoot = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return launcherRoot.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private InstallTargetAssessment GetSelectedInstallTargetAssessment()
        {
            return AssessInstallTarget(SelectedInstall);
        }

        /// <summary>
        /// Returns a blocked assessment with a reason code and message when an invalid install
        /// points at a risky folder; a valid install, a null install or a blank root always passes.
        /// The first blocking rule that matches is returned.
        /// </summary>
        private InstallTargetAssessment AssessInstallTarget(GameInstallInfo? install, string? selectedPath = null)
        {
            if (install is null)
            {
                return InstallTargetAssessment.Valid();
            }

            // The launch root is preferred when set; the install root is the fallback.
            var launchRoot = install.LaunchRootPath ?? install.RootPath;
            if (string.IsNullOrWhiteSpace(launchRoot))
            {
                return InstallTargetAssessment.Valid();
            }

            // Every path is made absolute with trailing separators removed, so "D:\Games\" and
            // "D:\Games" compare as equal below.
            var launchRootFullPath = Path.GetFullPath(launchRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var installRootFullPath = Path.GetFullPath(install.RootPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var recommendedRootFullPath = Path.GetFullPath(GetRecommendedInstallRootForSelectedProfile())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var selectedFullPath = string.IsNullOrWhiteSpace(selectedPath)
                ? null
                : Path.GetFullPath(selectedPath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            var launcherRootFullPath = Path.GetFullPath(AppContext.BaseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var tempRootFullPath = Path.GetFullPath(Path.GetTempPath())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Any one of these signs marks the folder as looking like an unpacked launcher
            // package: a package folder name, a launcher executable, or a support directory.
            var isLauncherPackageName = launchRootFullPath.Contains("QuaviRia-win-x64", StringComparison.OrdinalIgnoreCase)
                || launchRootFullPath.Contains("RespawnLauncher-win-x64", StringComparison.OrdinalIgnoreCase)
                || File.Exists(Path.Combine(launchRootFullPath, "Respawn.exe"))
                || File.Exists(Path.Combine(launchRootFullPath, "QuaviRia.App.exe"))
                || Directory.Exists(Path.Combine(launchRootFullPath, ".support"))
                || Directory.Exists(Path.Combine(launchRootFullPath, "support"));
            // A path counts as temporary if it sits under the temp path or contains ".zip.", on
            // either the launch root or the folder the user picked.
            var isTempExtractedFolder = launchRootFullPath.StartsWith(tempRootFullPath, StringComparison.OrdinalIgnoreCase)
                || launchRootFullPath.Contains(".zip.", StringComparison.OrdinalIgnoreCase)
                || selectedFullPath?.Contains(".zip.", StringComparison.OrdinalIgnoreCase) == true;
            var isInsideLauncherFolder = IsSameOrInside(launchRootFullPath, launcherRootFullPath)
                || IsSameOrInside(installRootFullPath, launcherRootFullPath);
            var isRecommendedInstallRoot = string.Equals(
                installRootFullPath,
                recommendedRootFullPath,
                StringComparison.OrdinalIgnoreCase);

            // Already-valid installs are accepted before any folder rule runs, so the checks below
            // only ever judge invalid targets.
            if (install.IsValid)
            {
                return InstallTargetAssessment.Valid();
            }

            // Checked even for the recommended root. A bare element folder at a drive root is
            // always refused.
            if (IsDriveRootElementPath(installRootFullPath))
            {
                return InstallTargetAssessment.Blocked(
                    "ambiguous-drive-root",
                    $"This is a generic {Path.GetPathRoot(installRootFullPath)}element folder and could belong to the wrong server. " +
                    $"Use {recommendedRootFullPath} for {SelectedServerProfileLabel}.");
            }

            // The recommended root is exempt from this rule and the next one, but not from the
            // drive-root, package and temporary rules.
            if (!isRecommendedInstallRoot
                && IsKnownUnsafeUserFolder(installRootFullPath, launchRootFullPath, selectedFullPath))
            {
                return InstallTargetAssessment.Blocked(
                    "unsafe-user-folder",
                    "Do not install game clients in Downloads, Documents, Desktop, or temporary folders. " +
                    $"Use {recommendedRootFullPath} instead.");
            }

            if (!isRecommendedInstallRoot && isInsideLauncherFolder)
            {
                return InstallTargetAssessment.Blocked(
                    "launcher-folder",
                    "Do not install this client inside the launcher folder. " +
                    $"Use {recommendedRootFullPath} instead.");
            }

            if (!install.IsValid
                && isLauncherPackageName
                && (isTempExtractedFolder || isInsideLauncherFolder))
            {
                return InstallTargetAssessment.Blocked(
                    "launcher-package-folder",
                    "This folder is just the launcher package, not a real client install. " +
                    $"Use {recommendedRootFullPath} instead.");
            }

            if (!install.IsValid && isTempExtractedFolder)
            {
                return InstallTargetAssessment.Blocked(
                    "temporary-folder",
                    "This client target is inside a temporary extracted folder. " +
                    $"Use {recommendedRootFullPath} instead.");
            }

            return InstallTargetAssessment.Valid();
        }

        private string GetRecommendedInstallRootForSelectedProfile()
        {
            return _gameDiscoveryService.BuildCanonicalInstallRoot(
                SelectedServerProfileCode,
                SelectedClientLocaleCode,
                _settings.PrimaryClientLocaleCode);
        }

        /// <summary>
        /// True only when the folder is named element and its parent is a drive root. For example,
        /// "D:\element" has parent "D:\", which has no parent, so it matches; "D:\Games\element"
        /// does not.
        /// </summary>
        private static bool IsDriveRootElementPath(string path)
        {
            var folder = new DirectoryInfo(path);
            return folder.Name.Equals("element", StringComparison.OrdinalIgnoreCase)
                && folder.Parent is not null
                && folder.Parent.Parent is null;
        }

        private static bool IsKnownUnsafeUserFolder(params string?[] paths)
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // A special folder that does not exist on this machine comes back as an empty string,
            // and the filter below skips it.
            var unsafeRoots = new[]
            {
                Path.Combine(userProfile, "Downloads"),
                documents,
                desktop
            };

            // Returns true if any non-blank path is one of the unsafe roots or lies inside one.
            return paths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Any(path => unsafeRoots
                    .Where(root => !string.IsNullOrWhiteSpace(root))
                    .Any(root => IsSameOrInside(path!, root!)));
        }

        private static bool IsSameOrInside(string candidatePath, string containerPath)
        {
            if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(containerPath))
            {
                return false;
            }

            var candidateFullPath = Path.GetFullPath(candidatePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var containerFullPath = Path.GetFullPath(containerPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // The separator is appended before the prefix test so that "C:\Games2" is not treated
            // as inside "C:\Games", while "C:\Games\a" is. Both paths are made absolute first.
            return string.Equals(candidateFullPath, containerFullPath, StringComparison.OrdinalIgnoreCase)
                || candidateFullPath.StartsWith(containerFullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private string BuildPatchFeedUnavailableSummary()
        {
            // The checks are in priority order: an unpublished feed first, then cached metadata,
            // then a specific error, and finally a generic offline line.
            if (IsSelectedClientFeedNotPublished)
            {
                return $"The {SelectedClientLocaleLabel} client is not available yet: its download feed has not been published. Check back soon.";
            }

            if (ModernPatchFeed?.IsUsingCachedMetadata == true)
            {
                return "Patch feed is temporarily offline. Using cached manifest metadata until the live feed responds again.";
            }

            // Raw errors are rewritten first; a blank or missing error skips to the generic line.
            var errorMessage = NormalizeFeedErrorMessage(ModernPatchFeed?.ErrorMessage);
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                return "Patch feed is offline: " + errorMessage;
            }

            return "Patch feed is offline. Last known local client state will be used.";
        }

        private static string? NormalizeFeedErrorMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return null;
            }

            // The first match wins, so a message that mentions both a missing host and a timeout
            // is reported as a DNS problem.
            if (message.Contains("No such host is known", StringComparison.OrdinalIgnoreCase))
            {
                return "DNS could not resolve the patch host. The launcher will keep using cached metadata where possible.";
            }

            if (message.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            {
                return "The patch feed timed out.";
            }

            // Matches "403" anywhere in the text, not only as a status code.
            if (message.Contains("403", StringComparison.OrdinalIgnoreCase))
            {
                return "The patch feed rejected the request (403).";
            }

            return message.Trim();
        }

        private static bool IsProgramFilesPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // A plain prefix test on the path as given against both Program Files folders; the
            // path is not made absolute first.
            return path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase)
                   || path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeLoginErrorMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "Login failed. Please try again.";
            }

            var normalized = message.Trim();

            // The order matters: DNS first, then credentials, then server error pages. A message
            // that matches more than one check gets the earliest message.
            if (normalized.Contains("DNS issue detected", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("No such host is known", StringComparison.OrdinalIgnoreCase))
            {
                // Only the host name of the site root appears in the message, not the full
                // address.
                return $"DNS issue detected. Windows could not resolve {new Uri(RespawnBrand.SiteRoot).Host}, so login is temporarily unavailable. Try again in a moment.";
            }

            // Any message containing "401" is treated as wrong credentials, as is anything
            // IsCredentialFailureMessage accepts.
            if (IsCredentialFailureMessage(normalized)
                || normalized.Contains("401", StringComparison.OrdinalIgnoreCase))
            {
                return "Wrong username or password.";
            }

            // An HTML page or a 500 error text means the server sent an error page rather than an
            // API reply, so a generic unavailable message is shown instead of markup.
            if (normalized.Contains("<!doctype", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("<html", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("Server Error (500)", StringComparison.OrdinalIgnoreCase))
            {
                return "Login is temporarily unavailable. Please try again in a moment.";
            }

            return normalized;
        }
    }
}
