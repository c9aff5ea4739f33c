/*
 * Manages the launcher's companion processes, tracks the game client's exit, keeps the
 * remembered-account and market-order lists up to date, and runs the launcher's self-update. The
 * Discord presence helper is a single child process, stored together with the install root, server
 * profile and locale it was started for. StartPresenceHelperAsync compares that slot with the
 * current selection and either keeps the helper, restarts it or starts a new one;
 * StopPresenceHelper clears the slot. A self-update is a check (CheckLauncherUpdateAsync) followed
 * by an install (InstallLauncherUpdateAsync), each guarded by its own semaphore. The install
 * downloads the package, hands off to an external updater and ends this process.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.Core.Models;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Services;
using QuaviRia.App.Accounts;
using QuaviRia.App.Services;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Starts the overlay companion for the selected install, passing the configured process name,
    /// the game root and the website URL for the default overlay route. Nothing happens without a
    /// selected install, and a missing executable is logged but does not throw.
    /// </summary>
    private async Task LaunchOverlayAsync()
    {
        if (SelectedInstall is null)
        {
            return;
        }

        var overlayPath = ResolveCompanionExecutable("Respawn.Overlay.exe", "QuaviRia.Overlay", true);
        if (overlayPath is null)
        {
            AddLog("Overlay companion executable was not found yet.");
            return;
        }

        var args = $"--process \"{_settings.ProcessName}\" --gameRoot \"{SelectedInstall.RootPath}\" --url \"{BuildWebsiteUri(_settings.OverlayDefaultRoute)}\"";
        var process = await _gameLaunchService.LaunchCompanionAsync(overlayPath, args);
        AddLog(process is null ? "Failed to launch overlay companion." : "Overlay companion launched.");
    }

    /// <summary>
    /// Used for an explicit request, so the shared routine reports every outcome, including a
    /// helper that is already running.
    /// </summary>
    private async Task LaunchPresenceAsync()
    {
        await StartPresenceHelperAsync(logWhenAlreadyRunning: true);
    }

    /// <summary>
    /// Silent variant for background callers: it starts or reattaches the helper but writes no log
    /// lines for the early exits.
    /// </summary>
    private async Task EnsurePresenceHelperRunningAsync()
    {
        await StartPresenceHelperAsync(logWhenAlreadyRunning: false);
    }

    /// <summary>
    /// Saves the current account's session before checking the helper, so a running helper that
    /// matches the slot still reads the new account. Any exception from either step is logged here
    /// instead of reaching the caller.
    /// </summary>
    private async Task SynchronizePresenceHelperSelectionAsync()
    {
        try
        {
            await SyncPresenceSessionAsync(AccountSummary?.Username ?? LoginUsername);
            await StartPresenceHelperAsync(logWhenAlreadyRunning: false);
        }
        catch (Exception ex)
        {
            AddLog("Failed to synchronize Discord presence helper: " + ex.Message);
        }
    }

    /// <summary>
    /// Despite its name, logWhenAlreadyRunning switches every user-facing log in this method, not
    /// only the "already running" one. The method returns without starting anything in the account
    /// preview, when no install can be found or discovered, when no Discord application id is set,
    /// when the running helper already matches the slot, or when the executable is missing.
    /// </summary>
    private async Task StartPresenceHelperAsync(bool logWhenAlreadyRunning)
    {
        if (App.IsConnectedPreview)
        {
            return;
        }

        await EnsureLauncherSupportFilesAsync(false);
        if (SelectedInstall is null)
        {
            // With no install selected, discovery is run again for the preferred root and the
            // current profile and locale, and the matching result becomes the selection.
            var refreshedInstalls = await _gameDiscoveryService.DiscoverAsync(
                GetPreferredGameRootPathForSelectedLocale(),
                SelectedServerProfileCode,
                SelectedClientLocaleCode,
                _settings.PrimaryClientLocaleCode);
            SelectedInstall = ResolveInstallForSelectedProfile(refreshedInstalls);
            EnsureSelectedInstallTracked();
        }

        if (SelectedInstall is null)
        {
            return;
        }

        // The slot values are normalized so that they compare equal to the values stored when the
        // helper was last started.
        var normalizedInstallRoot = _gameDiscoveryService.NormalizeGameRoot(SelectedInstall.RootPath) ?? SelectedInstall.RootPath;
        var normalizedServerProfileCode = NormalizeServerProfileCode(SelectedServerProfileCode);
        var normalizedLocaleCode = NormalizeClientLocaleCode(SelectedClientLocaleCode);

        if (string.IsNullOrWhiteSpace(_settings.DiscordApplicationId))
        {
            if (logWhenAlreadyRunning)
            {
                AddLog("Discord application id is not configured yet. Save it in launcher settings before starting presence.");
            }

            return;
        }

        // A running helper is kept only if root, server profile and locale all match, ignoring
        // case. Otherwise it is stopped and a new one is started below with the new slot. Example:
        // the helper runs for profile "classic" and the user picks another profile, so
        // StopPresenceHelper runs and a new helper is launched.
        if (_presenceHelperProcess is not null)
        {
            try
            {
                if (!_presenceHelperProcess.HasExited)
                {
                    if (string.Equals(_presenceHelperInstallRootPath, normalizedInstallRoot, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(_presenceHelperServerProfileCode, normalizedServerProfileCode, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(_presenceHelperLocaleCode, normalizedLocaleCode, StringComparison.OrdinalIgnoreCase))
                    {
                        if (logWhenAlreadyRunning)
                        {
                            AddLog("Discord presence helper is already running.");
                        }

                        return;
                    }

                    StopPresenceHelper();
                    if (logWhenAlreadyRunning)
                    {
                        AddLog("Discord presence helper is being reattached to the selected client slot.");
                    }
                }
            }
            catch
            {
                // If the process object throws, for example when HasExited is read, the reference
                // is dropped and a new helper is started.
                _presenceHelperProcess = null;
            }
        }

        var presencePath = ResolveCompanionExecutable("Respawn.Presence.exe", "QuaviRia.Presence", false);
        if (presencePath is null)
        {
            if (logWhenAlreadyRunning)
            {
                AddLog("Presence companion executable was not found yet.");
            }

            return;
        }

        // The session is synced before the helper starts, so the helper reads the current account
        // on its first run rather than the previous one. A failed save is not logged and does not
        // stop the helper.
        try
        {
            await SyncPresenceSessionAsync(AccountSummary?.Username ?? LoginUsername);
        }
        catch (Exception)
        {
        }

        // Every value is wrapped in double quotes so that paths and labels containing spaces stay
        // one argument each. parentPid and the launcher's start time in round-trip UTC format tell
        // the helper which launcher process it belongs to.
        var args = $"--process \"{_settings.ProcessName}\" " +
                   $"--gameRoot \"{SelectedInstall.RootPath}\" " +
                   $"--serverProfile \"{normalizedServerProfileCode}\" " +
                   $"--locale \"{normalizedLocaleCode}\" " +
                   $"--clientId \"{_settings.DiscordApplicationId}\" " +
                   $"--website \"{_settings.WebsiteBaseUrl}\" " +
                   $"--largeImageKey \"{_settings.DiscordLargeImageKey}\" " +
                   $"--gameTitle \"{GetPresenceGameTitle(normalizedServerProfileCode)}\" " +
                   "--launcherTitle \"Respawn Launcher\" " +
                   $"--websiteButtonLabel \"{GetPresenceWebsiteButtonLabel(normalizedServerProfileCode)}\" " +
                   $"--downloadButtonLabel \"{_settings.DiscordSecondaryButtonLabel}\" " +
                   $"--downloadUrl \"{_settings.DiscordSecondaryButtonUrl}\" " +
                   $"--parentPid \"{Environment.ProcessId}\" " +
                   $"--launcherStartedAtUtc \"{Process.GetCurrentProcess().StartTime.ToUniversalTime():O}\"";

        var process = await _gameLaunchService.LaunchCompanionAsync(presencePath, args);
        // The slot is recorded even if the launch failed. Clearing the install root on failure
        // means no later comparison can match it.
        _presenceHelperProcess = process;
        _presenceHelperInstallRootPath = normalizedInstallRoot;
        _presenceHelperServerProfileCode = normalizedServerProfileCode;
        _presenceHelperLocaleCode = normalizedLocaleCode;
        if (process is null)
        {
            _presenceHelperInstallRootPath = null;
            if (logWhenAlreadyRunning)
            {
                AddLog("Failed to launch Discord presence helper.");
            }
        }
        else if (logWhenAlreadyRunning)
        {
            AddLog("Discord presence helper launched.");
        }
    }

    /// <summary>
    /// Kills the helper together with its child processes and waits up to 2000 ms for it to exit.
    /// Errors from the kill and the dispose are swallowed so that this cleanup cannot stop the
    /// caller, which may be an update handoff.
    /// </summary>
    private void StopPresenceHelper()
    {
        if (_presenceHelperProcess is null)
        {
            return;
        }

        try
        {
            if (!_presenceHelperProcess.HasExited)
            {
                _presenceHelperProcess.Kill(entireProcessTree: true);
                _presenceHelperProcess.WaitForExit(2000);
            }
        }
        catch
        {
            // Ignore shutdown cleanup noise from the presence helper.
        }
        finally
        {
            try
            {
                _presenceHelperProcess.Dispose();
            }
            catch
            {
                // Ignore disposal noise from the presence helper.
            }

            // The slot is reset to its defaults, profile "classic" and locale "en", with no
            // install root, which is the same state the tracking fields hold before any helper has
            // run.
            _presenceHelperProcess = null;
            _presenceHelperInstallRootPath = null;
            _presenceHelperServerProfileCode = "classic";
            _presenceHelperLocaleCode = "en";
        }
    }

    /// <summary>
    /// Starts the legacy patcher through the shell, with its own folder as the working directory,
    /// so that relative paths inside it resolve. If that folder cannot be determined, the install's
    /// launch root is used instead.
    /// </summary>
    private void OpenLegacyPatcher()
    {
        if (SelectedInstall?.LegacyPatcherPath is null)
        {
            AddLog("Legacy patcher executable was not found.");
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = SelectedInstall.LegacyPatcherPath,
            WorkingDirectory = Path.GetDirectoryName(SelectedInstall.LegacyPatcherPath) ?? SelectedInstall.LaunchRootPath,
            UseShellExecute = true
        });

        AddLog("Opened legacy patcher as a fallback path.");
    }

    /// <summary>
    /// Opens the deepest folder that still exists. It tries the install root, then the launch root,
    /// then walks up through parent folders. Example: if neither the root nor the launch root
    /// exists but the root's parent does, Explorer opens the parent. If every ancestor is missing,
    /// the path becomes null and only a log line is written.
    /// </summary>
    private void OpenInstallFolder()
    {
        if (SelectedInstall is null)
        {
            return;
        }

        var candidatePath = SelectedInstall.RootPath;
        if (!Directory.Exists(candidatePath))
        {
            candidatePath = SelectedInstall.LaunchRootPath ?? candidatePath;
        }

        while (!string.IsNullOrWhiteSpace(candidatePath) && !Directory.Exists(candidatePath))
        {
            candidatePath = Directory.GetParent(candidatePath)?.FullName;
        }

        if (string.IsNullOrWhiteSpace(candidatePath))
        {
            AddLog("No install folder is available to open yet.");
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"\"{candidatePath}\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Takes ownership of the Process object: it is disposed when observation ends, so the caller
    /// must not use it afterwards. The start time is when observation begins, not the real start of
    /// the process.
    /// </summary>
    private void ObserveClientProcessLifecycle(
        Process process,
        LauncherDiagnosticContextSnapshot contextSnapshot,
        string accessToken)
    {
        var startedAtUtc = DateTimeOffset.UtcNow;
        // The process id and the executable name are read on the calling thread before the
        // background task runs, because the selected install can change while the game is running.
        var processId = process.Id;
        var clientExecutableName = SelectedInstall is { } install
            ? Path.GetFileName(install.ResolveLaunchExecutable(Use64BitClient))
            : "elementclient.exe";
        // This runs as a background task that is not awaited, so the launch flow does not wait for
        // the game to close. Errors inside the task are reported as diagnostics and do not reach
        // the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                await process.WaitForExitAsync().ConfigureAwait(false);
                var exitedAtUtc = DateTimeOffset.UtcNow;
                var runtime = exitedAtUtc - startedAtUtc;
                var exitCode = process.ExitCode;
                var quickExit = runtime <= QuickClientExitThreshold;
                // A normal exit, code 0 after more than the quick-exit threshold, is "info". Any
                // exit within the threshold is "warning", even with code 0. A slow exit with a
                // non-zero code is "error". The message gives seconds for quick exits and minutes
                // for all others.
                var level = exitCode == 0 && !quickExit ? "info" : quickExit ? "warning" : "error";
                var message = quickExit
                    ? $"{clientExecutableName} exited quickly after {runtime.TotalSeconds:N1}s with code {exitCode}."
                    : $"{clientExecutableName} exited after {runtime.TotalMinutes:N1}m with code {exitCode}.";
                _remoteDiagnosticsService.Report(
                    _settings,
                    accessToken,
                    contextSnapshot,
                    "client.process",
                    "exited",
                    level,
                    message,
                    BuildDiagnosticMetadata(
                        ("pid", processId),
                        ("exitCode", exitCode),
                        ("quickExit", quickExit),
                        ("runtimeSeconds", Math.Round(runtime.TotalSeconds, 2)),
                        ("startedAtUtc", startedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
                        ("finishedAtUtc", exitedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture))));
                // A quick or failed exit is sent at once with anything still queued.
                if (quickExit || exitCode != 0)
                {
                    _remoteDiagnosticsService.FlushQueuedReports(_settings, accessToken);
                }
            }
            catch (Exception ex)
            {
                // If waiting or reading the exit code fails, the exception type and full text are
                // attached to the pid, and the report is flushed at once.
                var metadata = BuildDiagnosticMetadata(("pid", processId));
                metadata["exceptionType"] = ex.GetType().FullName!;
                metadata["exception"] = ex.ToString();
                _remoteDiagnosticsService.Report(
                    _settings,
                    accessToken,
                    contextSnapshot,
                    "client.process",
                    "observe-failed",
                    "error",
                    "Failed to observe game process exit.",
                    metadata);
                _remoteDiagnosticsService.FlushQueuedReports(_settings, accessToken);
            }
            finally
            {
                process.Dispose();
            }
        });
    }

    /// <summary>
    /// Reloads the vault into the bound collection. The first remembered username is filled in only
    /// when the login field is empty, so text the user typed is kept. The marker falls back to the
    /// signed-in account when no username is passed.
    /// </summary>
    private async Task RefreshRememberedAccountsAsync(string? currentUsername = null)
    {
        var accounts = await _accountVaultService.LoadAsync();
        ReplaceCollection(RememberedAccounts, accounts);
        if (string.IsNullOrWhiteSpace(LoginUsername) && RememberedAccounts.Count > 0)
        {
            LoginUsername = RememberedAccounts[0].Username;
        }

        RefreshRememberedAccountMarkers(currentUsername ?? AccountSummary?.Username);
        OnPropertyChanged(nameof(HasRememberedAccounts));
    }

    /// <summary>
    /// Exactly the entries whose username matches, ignoring case, are marked current. A blank
    /// username clears every marker.
    /// </summary>
    private void RefreshRememberedAccountMarkers(string? currentUsername)
    {
        foreach (var account in RememberedAccounts)
        {
            account.IsCurrent = !string.IsNullOrWhiteSpace(currentUsername) &&
                                string.Equals(account.Username, currentUsername, StringComparison.OrdinalIgnoreCase);
        }
    }

    private bool CanUseSelectedInstall()
    {
        return SelectedInstall?.IsValid == true;
    }

    private bool CanOpenInstallFolder()
    {
        return SelectedInstall is not null;
    }

    /// <summary>
    /// The game can be launched only with a valid install and while no launch, patch, busy state,
    /// integrity check or launcher-update check or install is in progress.
    /// </summary>
    private bool CanLaunchGame()
    {
        return SelectedInstall?.IsValid == true &&
               !_launchFlowInProgress &&
               !_patchActionInFlight &&
               !IsBusy &&
               !IsCheckingClientIntegrity &&
               !IsCheckingLauncherUpdate &&
               !IsApplyingLauncherUpdate;
    }

    /// <summary>
    /// Client-side work during which the launcher must not replace itself. It also includes an open
    /// client-update prompt, which CanLaunchGame does not check.
    /// </summary>
    private bool ClientOperationBlocksSelfUpdate =>
        _patchActionInFlight ||
        IsBusy ||
        IsCheckingClientIntegrity ||
        _launchFlowInProgress ||
        _clientUpdatePromptInProgress;

    private bool CanHandleLauncherUpdate()
    {
        return !IsCheckingLauncherUpdate && !IsApplyingLauncherUpdate && !ClientOperationBlocksSelfUpdate;
    }

    private static void AppendLauncherUpdateLog(string message)
    {
        LauncherDiagnosticsLog.AppendLauncherUpdate(nameof(MainWindowViewModel), message);
    }

    /// <summary>
    /// Clearing the pause flag lets automatic updates run again after a manual request. If an
    /// update is already known, it is installed; otherwise this runs a check that logs even when
    /// the updater is not configured.
    /// </summary>
    private async Task HandleLauncherUpdateAsync()
    {
        _launcherUpdatePaused = false;
        AppendLauncherUpdateLog($"HandleLauncherUpdateAsync invoked. HasLauncherUpdate={HasLauncherUpdate}, Checking={IsCheckingLauncherUpdate}, Applying={IsApplyingLauncherUpdate}");
        TrackRemoteEvent("launcher.update", "clicked", "info", "Launcher update action requested.", false,
            ("hasUpdate", HasLauncherUpdate));

        if (HasLauncherUpdate)
        {
            await InstallLauncherUpdateAsync();
            return;
        }

        await CheckLauncherUpdateAsync(silentWhenUnconfigured: false);
    }

    private async Task CheckLauncherUpdateAsync(bool silentWhenUnconfigured)
    {
        // This returns before the gate is taken, so there is nothing to release.
        if (App.IsConnectedPreview)
        {
            // No remote release host is reachable from the isolated account
            // preview, and we must never download or replace anything.
            StatusHeadline = "Updater disabled in the isolated account preview.";
            return;
        }

        // Waits on the gate with no timeout, so two checks queue up and run one after the other
        // instead of overlapping.
        await _launcherUpdateCheckGate.WaitAsync();
        try
        {
            AppendLauncherUpdateLog($"CheckLauncherUpdateAsync start. SilentWhenUnconfigured={silentWhenUnconfigured}");
            IsCheckingLauncherUpdate = true;
            LauncherUpdateProgressPercent = 0;
            LauncherUpdateProgressText = string.Empty;
            LauncherUpdateStatus = "Checking launcher updates...";

            // In a development runtime, a result is built here that shows the current version with
            // no update, and no remote read happens.
            if (_launcherUpdateService.IsDevelopmentRuntime())
            {
                LauncherVersion = _launcherUpdateService.GetCurrentVersion();
                LauncherUpdateInfo = new LauncherUpdateInfo
                {
                    CurrentVersion = LauncherVersion,
                    IsConfigured = true,
                    IsReachable = true,
                    HasUpdate = false
                };
                AppendLauncherUpdateLog("Launcher self-update is disabled in local source runs.");
                LauncherUpdateStatus = "Launcher self-update is disabled in local source runs.";
                return;
            }

            var info = await _launcherUpdateService.ReadAsync(_settings);
            LauncherUpdateInfo = info;
            LauncherVersion = info.CurrentVersion;

            // A missing configuration is logged only when the caller asked for it. An unreachable
            // host, in contrast, is logged in every case.
            if (!info.IsConfigured)
            {
                LauncherUpdateStatus = "Launcher self-update is not configured yet.";
                if (!silentWhenUnconfigured)
                {
                    AddLog(LauncherUpdateStatus);
                }
                return;
            }

            if (!info.IsReachable)
            {
                LauncherUpdateStatus = "Launcher update check failed: " + info.ErrorMessage;
                AddLog(LauncherUpdateStatus);
                return;
            }

            if (info.HasUpdate)
            {
                AppendLauncherUpdateLog("Launcher update available: " + info.AvailableVersion);
                LauncherUpdateStatus = "Launcher v" + info.AvailableVersion + " is ready.";
                AddLog("Launcher update available: " + info.AvailableVersion);
                TrackRemoteEvent("launcher.update", "available", "info", "Launcher update available: " + info.AvailableVersion + ".", false,
                    ("targetVersion", info.AvailableVersion));
                return;
            }

            AppendLauncherUpdateLog("Launcher is up to date at " + info.CurrentVersion);
            LauncherUpdateStatus = "Launcher v" + info.CurrentVersion + " is up to date.";
        }
        catch (Exception ex)
        {
            AppendLauncherUpdateLog($"CheckLauncherUpdateAsync failed: {ex}");
            LauncherUpdateStatus = "Launcher update check failed: " + ex.Message;
            AddLog(LauncherUpdateStatus);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the checking flag and the
            // gate cannot be left set.
            IsCheckingLauncherUpdate = false;
            _launcherUpdateCheckGate.Release();
        }
    }

    /// <summary>
    /// Automatic install after a check. It is skipped while the user has paused updates, when the
    /// environment variable shows that the last update was recovered (the value must be exactly
    /// "1"), when no update is known, or while an install is already running.
    /// </summary>
    private async Task AutoApplyLauncherUpdateIfAvailableAsync(string source)
    {
        if (_launcherUpdatePaused)
            return;
        if (Environment.GetEnvironmentVariable("LUMEN_UPDATE_RECOVERED") == "1")
        {
            LauncherUpdateStatus = "The last update did not start correctly. Your previous launcher was restored; retry manually when ready.";
            return;
        }

        if (!HasLauncherUpdate || IsApplyingLauncherUpdate)
        {
            return;
        }

        AppendLauncherUpdateLog(source + " is auto-applying launcher v" + AvailableLauncherUpdateVersion + ".");
        LauncherUpdateStatus = "Launcher found v" + AvailableLauncherUpdateVersion + ". Updating now...";
        await InstallLauncherUpdateAsync();
    }

    /// <summary>
    /// Blocking client work is checked both before and after the download. If such work starts
    /// during the download, the method returns before any files are replaced.
    /// </summary>
    private async Task InstallLauncherUpdateAsync()
    {
        if (ClientOperationBlocksSelfUpdate)
        {
            LauncherUpdateStatus = "Launcher update waits until client work finishes.";
            return;
        }

        AppendLauncherUpdateLog("InstallLauncherUpdateAsync invoked. Update=" + (LauncherUpdateInfo?.AvailableVersion ?? "none"));
        if (LauncherUpdateInfo is null || !LauncherUpdateInfo.HasUpdate)
        {
            AppendLauncherUpdateLog("InstallLauncherUpdateAsync exited early because no update is available.");
            return;
        }

        // WaitAsync(0) does not wait: a second call made while an install is running returns at
        // once.
        if (!await _launcherUpdateInstallGate.WaitAsync(0))
        {
            AppendLauncherUpdateLog("InstallLauncherUpdateAsync ignored because another install is already running.");
            return;
        }

        using var updateCancellation = new CancellationTokenSource();
        // The token source is published in a field so another command can cancel the download. The
        // finally block clears the field only if it still points to this source.
        _launcherUpdateCancellationTokenSource = updateCancellation;
        var acceptProgress = true;
        try
        {
            IsApplyingLauncherUpdate = true;
            LauncherUpdateIndeterminate = true;
            LauncherUpdateProgressPercent = 0;
            LauncherUpdateProgressText = string.Empty;
            StatusHeadline = "Preparing launcher update...";
            LauncherUpdateStatus = "Downloading launcher v" + LauncherUpdateInfo.AvailableVersion + "...";
            var updateStarted = Stopwatch.StartNew();
            var lastTelemetry = TimeSpan.MinValue;
            string? lastTelemetryStage = null;
            TrackRemoteEvent("launcher.update", "download-started", "info", "Launcher update download started.", false,
                ("targetVersion", LauncherUpdateInfo.AvailableVersion));
            // Progress callbacks are ignored once the handoff has begun, after cancellation, or
            // when no install is running. This keeps late reports from changing the UI after the
            // outcome is known.
            var progress = new Progress<LauncherDownloadProgress>(download =>
            {
                if (!acceptProgress || !IsApplyingLauncherUpdate || updateCancellation.IsCancellationRequested)
                    return;
                ApplyLauncherDownloadProgress(download);
                // The phase is "stalled", "changed-files", or the first word of the stage text.
                // Example: the stage "Downloading package" gives the phase "Downloading".
                var phase = download.IsStalled
                    ? "stalled"
                    : download.Stage.Contains("changed file", StringComparison.Ordinal)
                        ? "changed-files"
                        : download.Stage.Split(' ', 2)[0];
                // Telemetry is sent when the phase changes or after 15 seconds in the same phase.
                // On the first callback lastTelemetryStage is still null, so the phase check is
                // true and the elapsed-time subtraction with MinValue is never evaluated.
                if (phase != lastTelemetryStage || updateStarted.Elapsed - lastTelemetry >= TimeSpan.FromSeconds(15))
                {
                    lastTelemetryStage = phase;
                    lastTelemetry = updateStarted.Elapsed;
                    TrackRemoteEvent("launcher.update", "download-progress", "info", "Launcher update progress.", false,
                        ("targetVersion", LauncherUpdateInfo.AvailableVersion),
                        ("phase", phase),
                        ("bytes", download.BytesDownloaded),
                        ("totalBytes", download.TotalBytes),
                        ("bytesPerSecond", download.BytesPerSecond),
                        ("resuming", download.IsResuming),
                        ("elapsedSeconds", (int)updateStarted.Elapsed.TotalSeconds));
                }
            });

            // Prepare the helpers before the large launcher package saturates the
            // connection. Otherwise the small updater helper can look stalled on
            // slower links even though the download is progressing normally.
            await EnsureLauncherSupportFilesAsync(false, progress, updateCancellation.Token);
            updateCancellation.Token.ThrowIfCancellationRequested();

            // A missing updater executable throws, so the general catch records a failed handoff
            // before any download starts.
            var updaterPath = _launcherUpdateService.ResolveUpdaterExecutablePath()
                ?? throw new InvalidOperationException("Launcher updater helper was not found in the install directory.");
            AppendLauncherUpdateLog("Starting launcher update using helper " + updaterPath);
            // The download runs on the thread pool so it does not block the UI thread. Cancelling
            // the token both stops the download and causes the paused-update catch below to run.
            var packagePath = await Task.Run(
                () => _launcherUpdateService.DownloadPackageAsync(
                    LauncherUpdateInfo,
                    progress,
                    updateCancellation.Token,
                    manageRetryHistory: false),
                updateCancellation.Token);

            // Once replacement begins, the complete package is the point of no
            // return. Ignore any late Cancel click instead of canceling this
            // operation after its completion callback has already been queued.
            acceptProgress = false;
            // Client work may have started during the download. In that case the method returns
            // without a handoff, and the finally block resets the update UI.
            if (ClientOperationBlocksSelfUpdate)
            {
                LauncherUpdateStatus = "Launcher update waits until client work finishes.";
                return;
            }
            AppendLauncherUpdateLog("Downloaded package to " + packagePath);

            LauncherUpdateIndeterminate = false;
            LauncherUpdateProgressPercent = 100;
            LauncherUpdateProgressText = "Package verified. Restarting launcher...";
            LauncherUpdateStatus = "Launcher v" + LauncherUpdateInfo.AvailableVersion + " is verified. Restarting...";
            // The restart path comes from Environment.ProcessPath, then from the main module. If
            // neither is available, an exception sends the flow to the failure handler.
            var restartExecutablePath = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName
                ?? throw new InvalidOperationException("Launcher executable path could not be resolved.");
            AppendLauncherUpdateLog("Resolved restart executable path " + restartExecutablePath);
            // A trace state is written before the handoff, so the outcome of the update can be
            // followed after this process ends.
            LauncherDiagnosticsLog.WriteUpdateState(new LauncherUpdateTraceState
            {
                CurrentVersion = LauncherUpdateInfo.CurrentVersion,
                TargetVersion = LauncherUpdateInfo.AvailableVersion ?? string.Empty,
                Status = "handoff-started",
                PackagePath = packagePath,
                TargetDirectory = AppContext.BaseDirectory,
                RestartExecutablePath = restartExecutablePath,
                StartedAtUtc = DateTimeOffset.UtcNow
            });
            AppendLauncherUpdateLog("Stopping presence helper before updater handoff.");
            // The helper is stopped on the thread pool because StopPresenceHelper can block for up
            // to two seconds while it waits for the process to exit.
            await Task.Run(StopPresenceHelper);

            LauncherUpdateStatus = "Restarting into launcher v" + LauncherUpdateInfo.AvailableVersion + "...";
            AddLog("Downloaded launcher update package: " + packagePath);
            TrackRemoteEvent("launcher.update", "started", "info", "Launcher update handoff started for v" + LauncherUpdateInfo.AvailableVersion + ".", false,
                ("targetVersion", LauncherUpdateInfo.AvailableVersion),
                ("packagePath", packagePath));
            _launcherUpdateService.StartUpdater(updaterPath, packagePath, restartExecutablePath, AppContext.BaseDirectory, LauncherUpdateInfo.AvailableVersion);
            AppendLauncherUpdateLog("Updater process launched for target " + AppContext.BaseDirectory);
            AddLog("Launcher updater helper started.");

            AppendLauncherUpdateLog("Forcing launcher process exit so updater can replace files.");
            // The explicit shutdown mode keeps WPF from ending the app on its own while windows
            // close. Environment.Exit then ends the process, so the updater can replace the files.
            if (Application.Current is { } app)
            {
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                app.Shutdown();
            }
            Environment.Exit(0);
            return;
        }
        catch (OperationCanceledException) when (updateCancellation.IsCancellationRequested)
        {
            AppendLauncherUpdateLog("Launcher update was canceled. The partial package was retained for resume.");
            LauncherUpdateStatus = "Launcher update paused. It will resume from this point next time.";
            AddLog(LauncherUpdateStatus);
            TrackRemoteEvent("launcher.update", "canceled", "info",
                "Launcher update canceled with resumable partial package retained.", false,
                ("targetVersion", LauncherUpdateInfo?.AvailableVersion));
        }
        catch (Exception ex)
        {
            AppendLauncherUpdateLog("InstallLauncherUpdateAsync failed: " + ex);
            // The failure trace uses the same time for start and completion, because the real
            // start time is not available here.
            LauncherDiagnosticsLog.WriteUpdateState(new LauncherUpdateTraceState
            {
                CurrentVersion = LauncherUpdateInfo?.CurrentVersion ?? LauncherVersion,
                TargetVersion = LauncherUpdateInfo?.AvailableVersion ?? string.Empty,
                Status = "launcher-handoff-failed",
                ErrorMessage = ex.ToString(),
                CompletedAtUtc = DateTimeOffset.UtcNow,
                StartedAtUtc = DateTimeOffset.UtcNow
            });
            LauncherUpdateStatus = "Launcher update failed: " + ex.Message;
            AddLog(LauncherUpdateStatus);
            TrackRemoteFailure("launcher.update", ex, LauncherUpdateStatus,
                ("targetVersion", LauncherUpdateInfo?.AvailableVersion));
        }
        finally
        {
            acceptProgress = false;
            if (_launcherUpdateCancellationTokenSource == updateCancellation)
            {
                _launcherUpdateCancellationTokenSource = null;
            }
            // The bound progress properties are reset only while the dispatcher is not shutting
            // down, so nothing touches the UI during the exit path.
            if (System.Windows.Application.Current?.Dispatcher.HasShutdownStarted != true)
            {
                IsApplyingLauncherUpdate = false;
                LauncherUpdateIndeterminate = false;
                LauncherUpdateProgressPercent = 0;
                LauncherUpdateProgressText = string.Empty;
            }
            _launcherUpdateInstallGate.Release();
        }
    }

    /// <summary>
    /// Percent, indeterminate state and text all come from one presentation object, so the three
    /// values shown always match. The status line stays fixed while the download runs.
    /// </summary>
    private void ApplyLauncherDownloadProgress(LauncherDownloadProgress download)
    {
        var presentation = LauncherUpdatePresentation.From(download);
        LauncherUpdateProgressPercent = presentation.Percent;
        LauncherUpdateIndeterminate = presentation.IsIndeterminate;
        LauncherUpdateProgressText = presentation.Text;
        LauncherUpdateStatus = "Preparing launcher update…";
    }

    /// <summary>
    /// Order limits are recalculated first, so that both rebuilt lists show the current match
    /// amounts. Sell orders are sorted by lowest price first and buy orders by highest price first,
    /// with larger amounts first when prices are equal. Orders of any other type appear in neither
    /// list.
    /// </summary>
    private void RebuildMarketCollections()
    {
        RefreshMarketOrderLimits();
        ReplaceCollection(SellMarketOrders, MarketOrders
            .Where(order => string.Equals(order.Type, "sell", StringComparison.OrdinalIgnoreCase))
            .OrderBy(order => order.Price)
            .ThenByDescending(order => order.Amount)
            .ToList());

        ReplaceCollection(BuyMarketOrders, MarketOrders
            .Where(order => string.Equals(order.Type, "buy", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(order => order.Price)
            .ThenByDescending(order => order.Amount)
            .ToList());
    }

    /// <summary>
    /// Orders that can be cancelled get a match amount of zero. Sell orders are limited by how many
    /// units the account's gold can pay for at the order's price. Buy orders are limited to whole
    /// units of BloodLumen. The result is never greater than the order's amount and never below
    /// zero.
    /// </summary>
    private void RefreshMarketOrderLimits()
    {
        foreach (var order in MarketOrders)
        {
            if (order.CanCancel)
            {
                order.AvailableMatchAmount = 0;
                continue;
            }

            var availableMatchAmount = order.Amount;
            if (string.Equals(order.Type, "sell", StringComparison.OrdinalIgnoreCase))
            {
                var availableGold = Math.Max(0, AccountSummary?.Gold ?? 0);
                // Clamping the price to at least 1 prevents division by zero. Example: with gold
                // 1050, a price of 100 and an amount of 20, the result is min(20, floor(10.5)) =
                // 10.
                var unitPrice = Math.Max(1, order.Price);
                availableMatchAmount = Math.Min(order.Amount, (int)Math.Floor(availableGold / unitPrice));
            }
            else
            {
                var availableLumen = Math.Max(0, AccountSummary?.BloodLumen ?? 0);
                availableMatchAmount = Math.Min(order.Amount, (int)Math.Floor(availableLumen));
            }

            order.AvailableMatchAmount = Math.Max(0, availableMatchAmount);
        }
    }
}
