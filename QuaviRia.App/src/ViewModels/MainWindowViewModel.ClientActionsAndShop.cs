/*
 * Drives the main window's client action area and its shop and donation panel. Computed properties
 * turn flags such as IsBusy, IsClientVerified, IsClientOutdated and the selected install's target
 * assessment into button text, enabled states and status summaries. Each one checks its conditions
 * in a fixed order, and the first match wins. Startup runs in two phases: InitializeAsync loads
 * settings and inputs, then CompleteStartupAsync runs timed steps one after another and starts a
 * delayed background presence helper. Folder selection and shortcut play requests change
 * SelectedInstall and then hand off to RefreshAsync or the patch and launch commands. Shop methods
 * filter FeaturedShopItems by section, subcategory and search text, and purchases go through the
 * classic API before the account and catalog are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.App.Services;
using QuaviRia.App.Shop;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using Microsoft.Win32;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// True only when a client from this folder is already running and is verified and current.
    /// Both version strings must also be known and equal, so two unknown versions never pass as a
    /// match.
    /// </summary>
    private bool CanSkipVerificationForAdditionalClient =>
        IsSelectedClientRunning &&
        IsClientVerified &&
        !IsClientOutdated &&
        HasKnownLocalClientVersion &&
        HasKnownRemoteClientVersion &&
        VersionsEqual(LocalClientVersion, RemoteClientVersion);

    /// <summary>
    /// Message that PatchStatusSummary shows while the selected client is running. Work in progress
    /// and launcher update activity outrank a pending client update or repair, and the final line
    /// depends on whether Play Another is allowed.
    /// </summary>
    private string RunningClientStatus
    {
        get
        {
            if (IsBusy || _patchActionInFlight || _launchFlowInProgress)
            {
                return "Client work in progress. Please wait.";
            }

            if (IsCheckingLauncherUpdate)
            {
                return "Checking launcher update...";
            }

            if (IsApplyingLauncherUpdate)
            {
                return "Updating launcher...";
            }

            if (HasClientVersionUpdate)
            {
                return "Close all clients from this folder to update.";
            }

            if (HasRequiredClientRepair)
            {
                return "Close all clients from this folder to repair.";
            }

            // At this point no update or repair is pending, so if play is still not usable the
            // remaining reason is verification, which needs the folder's clients closed.
            return CanUsePrimaryPlayAction
                ? "Client running. You can open another client."
                : "Close all clients from this folder to verify.";
        }
    }

    /// <summary>
    /// A detected install candidate enables patching even when the target is blocked or a client is
    /// running, because the action then links that candidate. Otherwise the target must not be
    /// blocked, no client may be running, and a manifest URL must be configured.
    /// </summary>
    public bool CanPatchClient =>
        SelectedInstall is not null &&
        !IsBusy &&
        !IsCheckingClientIntegrity &&
        !IsCheckingLauncherUpdate &&
        !IsApplyingLauncherUpdate &&
        (HasDetectedInstallCandidate ||
         (!GetSelectedInstallTargetAssessment().IsBlocked &&
          !IsSelectedClientRunning &&
          !string.IsNullOrWhiteSpace(GetActiveJsonManifestUrl())));

    /// <summary>
    /// Chooses between the Play and Patch buttons; ShowPrimaryPatchAction is its exact complement,
    /// so exactly one of them is shown.
    /// </summary>
    public bool ShowPrimaryPlayAction =>
        SelectedInstall?.IsValid == true &&
        IsClientVerified &&
        !IsClientOutdated &&
        !IsBusy &&
        !IsCheckingClientIntegrity &&
        !IsCheckingLauncherUpdate &&
        !IsApplyingLauncherUpdate;

    /// <summary>
    /// A visible Play button can still be disabled, because CanLaunchGame adds its own gating.
    /// </summary>
    public bool CanUsePrimaryPlayAction => ShowPrimaryPlayAction && CanLaunchGame();

    public bool ShowPrimaryPatchAction => !ShowPrimaryPlayAction;

    public bool CanUsePrimaryPatchAction => ShowPrimaryPatchAction && CanPatchClient;

    /// <summary>
    /// For example, a running verified client shows "Play Another", an idle one shows "Play " plus
    /// the profile label, and anything else falls through to UpdateActionText.
    /// </summary>
    public string PrimaryClientActionText =>
        ShowPrimaryPlayAction
            ? IsSelectedClientRunning ? "Play Another" : $"Play {SelectedServerProfileLabel}"
            : UpdateActionText;

    /// <summary>
    /// Conditions are checked in order and the first match wins. For example, a blocked folder that
    /// also has a detected candidate shows "Use Detected Client", not "Wrong Folder".
    /// </summary>
    public string UpdateActionText
    {
        get
        {
            if (IsCheckingClientIntegrity)
            {
                return "Verifying...";
            }

            if (IsBusy)
            {
                return "Working...";
            }

            if (IsCheckingLauncherUpdate)
            {
                return "Checking...";
            }

            if (IsApplyingLauncherUpdate)
            {
                return "Updating...";
            }

            if (SelectedInstall is null)
            {
                return "No Install Target";
            }

            if (HasDetectedInstallCandidate)
            {
                return "Use Detected Client";
            }

            if (GetSelectedInstallTargetAssessment().IsBlocked)
            {
                return "Wrong Folder";
            }

            // The running-client branch comes before the feed checks, so an offline feed never
            // hides a "Close to Update" or "Close to Repair" prompt.
            if (IsSelectedClientRunning)
            {
                if (!CanUsePrimaryPlayAction)
                {
                    return HasClientVersionUpdate
                        ? "Close to Update"
                        : HasRequiredClientRepair
                            ? "Close to Repair"
                            : "Close to Verify";
                }

                return "Client Up to Date";
            }

            // Feed checks come before install validity, so a missing install with no configured
            // feed reads "Not Configured" rather than "Install".
            if (!HasSelectedServerPatchFeedConfigured)
            {
                return "Not Configured";
            }

            if (!HasPatchFeedAvailable)
            {
                return IsSelectedClientFeedNotPublished
                    ? "Not Available Yet"
                    : "Patch Feed Offline";
            }

            if (!SelectedInstall.IsValid)
            {
                return $"Install {SelectedServerProfileLabel}";
            }

            // A null HealthCheck counts as unhealthy and offers Repair.
            if (HealthCheck?.IsHealthy != true)
            {
                return $"Repair {SelectedServerProfileLabel}";
            }

            // Outdated with no version update means the local files differ from the feed, so the
            // action is Repair rather than Update.
            if (IsClientOutdated)
            {
                return HasClientVersionUpdate
                    ? $"Update {SelectedServerProfileLabel}"
                    : $"Repair {SelectedServerProfileLabel}";
            }

            return "Verify Files";
        }
    }

    public string AvailableLauncherUpdateVersion => LauncherUpdateInfo?.AvailableVersion ?? "unknown";

    /// <summary>
    /// The order here differs from UpdateActionText: install validity is checked before the
    /// running-client and feed-configuration checks. An invalid install shows the feed-unavailable
    /// summary only when the feed is not published yet.
    /// </summary>
    public string PatchStatusSummary
    {
        get
        {
            if (IsCheckingClientIntegrity)
            {
                // The percent is shown only above zero and is rounded to a whole number, for
                // example 42.7 becomes "43%".
                return PatchProgressPercent > 0
                    ? $"Checking client integrity... {PatchProgressPercent:0}%"
                    : "Checking client integrity...";
            }

            if (IsBusy)
            {
                return StatusHeadline;
            }

            if (SelectedInstall is null)
            {
                return "No install target is available yet.";
            }

            if (HasDetectedInstallCandidate)
            {
                return "Existing client detected. Link it to this slot or choose a different folder.";
            }

            var targetAssessment = GetSelectedInstallTargetAssessment();
            if (targetAssessment.IsBlocked)
            {
                return GetSelectedInstallTargetAssessment().Message;
            }

            if (!SelectedInstall.IsValid)
            {
                return IsSelectedClientFeedNotPublished
                    ? BuildPatchFeedUnavailableSummary()
                    : $"{RespawnBrand.ClientSet} is ready to install.";
            }

            if (IsSelectedClientRunning)
            {
                return RunningClientStatus;
            }

            if (!HasSelectedServerPatchFeedConfigured)
            {
                return $"Patch feed is not configured for {RespawnBrand.ClientSet} yet.";
            }

            if (!HasPatchFeedAvailable)
            {
                return BuildPatchFeedUnavailableSummary();
            }

            if (HealthCheck?.IsHealthy != true)
            {
                return "Client files look incomplete. Repair recommended.";
            }

            // File drift is checked after health but before outdated, and it only advises; Play
            // stays available.
            if (HasAdvisoryClientFileDrift)
            {
                return "configs.pck differs from the official file. Play is still available; run Verify Files if the game reports an Incorrect version error.";
            }

            if (IsClientOutdated)
            {
                if (HasClientVersionUpdate)
                {
                    // Example: local "1.2" with a null remote version reads "Client update
                    // available: 1.2 -> latest."
                    return !string.IsNullOrWhiteSpace(LocalClientVersion)
                        ? $"Client update available: {LocalClientVersion} -> {RemoteClientVersion ?? "latest"}."
                        : $"Client update available for feed version {RemoteClientVersion ?? "latest"}.";
                }

                return $"Local files changed. Repair will restore the official {RemoteClientVersion ?? "current"} client files.";
            }

            // The client is neither outdated nor confirmed current, so its version is simply
            // unconfirmed.
            if (!IsClientCurrent)
            {
                return "Client detected. Play will do a quick version check, or you can run Verify Files.";
            }

            return "Client detected and ready.";
        }
    }

    /// <summary>
    /// Must finish before CompleteStartupAsync, because it loads _settings, which the later steps
    /// read. Only the fast shell work runs here, and its duration goes to the startup log.
    /// </summary>
    public async Task InitializeAsync()
    {
        var startupWatch = Stopwatch.StartNew();
        _settings = await _settingsService.LoadAsync();
        LauncherVersion = _launcherUpdateService.GetCurrentVersion();
        LoadInputsFromSettings();
        NotifyLauncherServerProfileAccessChanged();
        StatusHeadline = "Respawn launcher ready.";
        StartupCrashLog.Append($"ViewModel shell initialization completed ({startupWatch.ElapsedMilliseconds} ms)");
    }

    public async Task CompleteStartupAsync()
    {
        var startupWatch = Stopwatch.StartNew();
        // Steps run one after another. RunStartupStepAsync has no catch, so an exception from any
        // step ends CompleteStartupAsync and skips the steps after it.
        await RunStartupStepAsync("session diagnostics", async () =>
        {
            ObservePreviousLauncherUpdateAttempt();
            AddLog($"Launcher session started. Version={LauncherVersion}, BaseDir={AppContext.BaseDirectory}");
            AddLog("Loaded launcher settings.");
            TrackRemoteEvent(
                "launcher.session",
                "started",
                "info",
                "Launcher session initialized.",
                false,
                ("baseDir", AppContext.BaseDirectory));
            await ReportPreviousStartupFailureIfAnyAsync();
        }, startupWatch);
        // Sends the diagnostics queued during the session step before the slower steps begin; a
        // synchronous flush after the update check sends whatever those steps queued.
        await FlushQueuedRemoteDiagnosticsAsync();

        await RunStartupStepAsync("saved accounts", () =>
            RefreshRememberedAccountsAsync(),
            startupWatch);

        await RunStartupStepAsync("support files", () =>
            EnsureLauncherSupportFilesAsync(false),
            startupWatch);

        await RunStartupStepAsync("client discovery/modules", RefreshAsync, startupWatch);

        // Not awaited, so the presence helper starts in parallel with the launcher update check.
        QueuePresenceHelperStartup();

        await RunStartupStepAsync("launcher update check", () =>
            CheckLauncherUpdateAsync(silentWhenUnconfigured: true),
            startupWatch);
        FlushQueuedRemoteDiagnostics();
        // Resets the headline, since any of the steps may have changed it.
        StatusHeadline = "Respawn launcher ready.";
    }

    private void QueuePresenceHelperStartup()
    {
        // Fire-and-forget. RunPresenceHelperStartupAsync catches exceptions from the helper
        // itself, so its failure only reaches the logs.
        _ = RunPresenceHelperStartupAsync();
    }

    private async Task RunPresenceHelperStartupAsync()
    {
        // Waits one second before starting the helper, which keeps it out of the earliest startup
        // work.
        await Task.Delay(1000);

        var stepWatch = Stopwatch.StartNew();
        StartupCrashLog.Append("Startup background step started: presence helper");

        try
        {
            await EnsurePresenceHelperRunningAsync();
            StartupCrashLog.Append($"Startup background step completed: presence helper ({stepWatch.ElapsedMilliseconds} ms)");
        }
        catch (Exception ex)
        {
            StartupCrashLog.Append("Startup background step failed: presence helper", ex);
            AddLog("Presence helper startup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Logs a start entry with the elapsed time since startup and a completion entry with the
    /// step's own duration and the new offset. A failing step leaves only its start entry.
    /// </summary>
    private static async Task RunStartupStepAsync(string name, Func<Task> action, Stopwatch startupWatch)
    {
        var stepWatch = Stopwatch.StartNew();
        StartupCrashLog.Append($"Startup step started: {name} (+{startupWatch.ElapsedMilliseconds} ms)");
        await action();
        StartupCrashLog.Append($"Startup step completed: {name} ({stepWatch.ElapsedMilliseconds} ms, +{startupWatch.ElapsedMilliseconds} ms)");
    }

    public async Task PromptForClientUpdateIfNeededAsync()
    {
        await MaybePromptForClientUpdateAsync();
    }

    public async Task AutoInstallLauncherUpdateAsync()
    {
        // While a user cancel has set _launcherUpdatePaused, automatic installs return here
        // without checking or applying anything.
        if (_launcherUpdatePaused)
        {
            return;
        }

        AppendLauncherUpdateLog("AutoInstallLauncherUpdateAsync invoked.");

        // A check runs only if no update is known yet; the second HasLauncherUpdate test then
        // reads the result of that check.
        if (!HasLauncherUpdate)
        {
            await CheckLauncherUpdateAsync(silentWhenUnconfigured: false);
        }

        if (HasLauncherUpdate)
        {
            await AutoApplyLauncherUpdateIfAvailableAsync("Startup");
        }
        else
        {
            AppendLauncherUpdateLog("AutoInstallLauncherUpdateAsync found no launcher update.");
        }
    }

    /// <summary>
    /// Does nothing unless an update is being applied and its token source exists.
    /// </summary>
    public void CancelLauncherUpdate()
    {
        if (!IsApplyingLauncherUpdate || _launcherUpdateCancellationTokenSource is null)
        {
            return;
        }

        LauncherUpdateStatus = "Stopping safely. The partial download will be kept for the next attempt...";
        AppendLauncherUpdateLog("Launcher update cancellation requested by the user.");
        // The pause flag is set before Cancel, so an AutoInstallLauncherUpdateAsync call that
        // follows the cancellation does not restart the download.
        _launcherUpdatePaused = true;
        _launcherUpdateCancellationTokenSource.Cancel();
    }

    public async Task SetManualGameFolderAsync(string? selectedPath)
    {
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }

        // While client work is running, the folder change is refused with a status message
        // instead.
        if (!CanLocateGameExecutable)
        {
            BlockClientFolderSelectionDuringWork();
            return;
        }

        var installTarget = _gameDiscoveryService.CreateInstallTargetFromFolderSelection(
            selectedPath,
            SelectedServerProfileCode,
            SelectedClientLocaleCode,
            _settings.PrimaryClientLocaleCode);
        // A blocked target saves nothing and leaves the current selection unchanged; the only
        // effects are the status message, a log entry and a warning event.
        var targetAssessment = AssessInstallTarget(installTarget, selectedPath);
        if (targetAssessment.IsBlocked)
        {
            PatchApplyStatus = targetAssessment.Message;
            AddLog(PatchApplyStatus);
            TrackRemoteEvent(
                "client.folder.selected",
                "blocked",
                "warning",
                targetAssessment.Message,
                true,
                ("selectedPath", selectedPath),
                ("rootPath", installTarget.RootPath),
                ("reason", targetAssessment.ReasonCode));
            return;
        }
        // The preferred root is saved before the selection switches, and RefreshShortcuts then
        // reads the updated settings.
        SetPreferredGameRootPathForSelectedLocale(installTarget.RootPath);
        await _settingsService.SaveAsync(_settings);
        RefreshShortcuts();

        // Suppresses the selected-install refresh while the install, its tracking and the cleared
        // candidate change together. The finally block clears the flag even if one of those steps
        // throws, and the single RefreshAsync at the end does the refresh.
        _suppressSelectedInstallRefresh = true;
        try
        {
            SelectedInstall = installTarget;
            EnsureSelectedInstallTracked();
            DetectedInstallCandidate = null;
        }
        finally
        {
            _suppressSelectedInstallRefresh = false;
        }

        ResetSelectedInstallPatchState();
        NotifySelectedInstallStateChanged();
        PatchApplyStatus = installTarget.IsValid
            ? "Selected existing client: " + installTarget.RootPath
            : "Selected install folder: " + installTarget.RootPath;
        AddLog($"Saved preferred {RespawnBrand.ClientSet} client slot: {installTarget.RootPath}");
        TrackRemoteEvent(
            "client.folder.selected",
            "completed",
            "info",
            $"Selected {installTarget.RootPath} for {RespawnBrand.ClientSet}.",
            false,
            ("selectedPath", selectedPath),
            ("rootPath", installTarget.RootPath));
        await RefreshAsync();
    }

    public void BlockClientFolderSelectionDuringWork()
    {
        PatchApplyStatus = "Client install/update is already in progress. Wait for it to finish before changing folders.";
        AddLog(PatchApplyStatus);
        TrackRemoteEvent(
            "client.folder.selected",
            "blocked",
            "warning",
            PatchApplyStatus,
            true,
            ("reason", "client-work-in-progress"));
    }

    /// <summary>
    /// Reflects only the operating system's bitness, not any installed client files.
    /// </summary>
    public bool Is64BitClientAvailable => Environment.Is64BitOperatingSystem;

    /// <summary>
    /// Rebuilds the client shortcuts, one slot per client locale, resolved
    /// from the selected folders or the canonical install locations.
    /// </summary>
    public void RefreshShortcuts()
    {
        // Path resolution stays on the UI thread (it reads settings); the
        // shortcut refresh itself runs in the background.
        var slots = new List<RespawnShortcuts.ClientSlot>();
        // For each locale, a per-locale "classic" key in PreferredGameRoots is used first; only
        // "en" and "zh" fall back to the older single-path settings, and other locales fall back
        // to nothing.
        foreach (var (code, subtitle) in RespawnBrand.ClientLocales)
        {
            string? install;
            var preferred = _settings.PreferredGameRoots.TryGetValue(
                    BuildProfileLocaleKey("classic", code), out var stored) &&
                !string.IsNullOrWhiteSpace(stored)
                ? stored
                : code == "en"
                    ? _settings.PreferredGameRootPath
                    : code == "zh"
                        ? _settings.PreferredGameRootPathRu
                        : null;
            // A preferred folder that fails validation gives a slot with no executable path, and
            // no fallback to the canonical root is tried.
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                var selected = _gameDiscoveryService.CreateInstallTargetFromFolderSelection(
                    preferred,
                    "classic",
                    code,
                    _settings.PrimaryClientLocaleCode);
                install = selected.IsValid ? selected.RootPath : null;
            }
            else
            {
                var canonicalRoot = _gameDiscoveryService.BuildCanonicalInstallRoot(
                    "classic",
                    code,
                    _settings.PrimaryClientLocaleCode);
                // The canonical root counts only if the client executable is actually present
                // there.
                install = File.Exists(Path.Combine(canonicalRoot, "elementclient.exe"))
                    ? canonicalRoot
                    : null;
            }
            slots.Add(new RespawnShortcuts.ClientSlot(
                code, subtitle,
                install is null ? null : Path.Combine(install, "elementclient.exe")));
        }

        // The desktop flag is copied to a local so the background task does not read _settings.
        var desktop = _settings.CreateDesktopShortcut;
        _ = Task.Run(() => RespawnShortcuts.Refresh(slots, desktop));
    }

    /// <summary>
    /// Selects the named client and takes the same primary path a click does:
    /// launch an idle verified client, or patch one through its
    /// install/update/repair state first.
    /// </summary>
    public async Task HandlePlayRequestAsync(string locale)
    {
        // Selects the locale, waits for the pipeline to settle and stops if nothing is installed.
        // Otherwise it patches when Play is not offered, waits again, and launches only if Play is
        // now offered and allowed.
        AddLog($"Shortcut start requested for the {locale} client.");
        SelectClientLocale(locale);

        await WaitForClientIdleAsync();
        if (SelectedInstall?.IsValid != true)
        {
            PatchApplyStatus = $"The {SelectedClientLocaleLabel} client is not installed yet. Click Install.";
            return;
        }

        // ShowPrimaryPlayAction and CanLaunchGame are read again after the patch, so a failed
        // patch simply leaves the client unlaunched.
        if (!ShowPrimaryPlayAction && CanPatchClient)
        {
            await ApplyPatchCommand.ExecuteAsync(null);
            await WaitForClientIdleAsync();
        }

        if (ShowPrimaryPlayAction && CanLaunchGame())
        {
            await LaunchGameCommand.ExecuteAsync(null);
        }
    }

    private async Task WaitForClientIdleAsync()
    {
        // Give the candidate switch a beat to start, then wait for
        // the inspector/patch pipeline to settle— bounded at 3 minutes.
        var stable = 0;
        // Polls every 500 ms for at most 360 polls and stops after four consecutive idle polls,
        // about two seconds of calm. Example: busy for three polls, then idle, returns after seven
        // polls (3.5 s). A null ClientInstallState counts as not idle, and a timeout returns
        // silently, so callers must check state again.
        for (var i = 0; i < 360 && stable < 4; i++)
        {
            await Task.Delay(500);
            var idle = !IsBusy &&
                       !IsCheckingClientIntegrity &&
                       !IsCheckingLauncherUpdate &&
                       !IsApplyingLauncherUpdate &&
                       !_patchActionInFlight &&
                       ClientInstallState is not null;
            // Any non-idle poll resets the count to zero, so brief idle gaps between pipeline
            // stages do not end the wait.
            stable = idle ? stable + 1 : 0;
        }
    }

    public void OpenModule(string title, string route)
    {
        StatusHeadline = title;
        RequestNavigate(route);
    }

    private void InitializeShopSections()
    {
        // The section list is rebuilt from the defaults; the first section is selected, or null if
        // there are none.
        ShopSections.Clear();

        foreach (var section in BuildDefaultShopSections())
        {
            ShopSections.Add(section);
        }

        SelectedShopSection = ShopSections.FirstOrDefault();
    }

    private void InitializeDonationOffers()
    {
        DonationOffers.Clear();

        foreach (var offer in BuildDefaultDonationOffers())
        {
            DonationOffers.Add(offer);
        }

        // The first offer is preselected before the change notification, so donation bindings see
        // a selection straight away.
        if (DonationOffers.Count > 0)
        {
            DonationOffers[0].IsSelected = true;
        }

        NotifyDonationPropertiesChanged();
    }

    private void SelectShopSection(LauncherShopSectionOption? section)
    {
        // Reselecting the current section, by reference, returns without playing a sound.
        if (section is null || ReferenceEquals(SelectedShopSection, section))
        {
            return;
        }

        SelectedShopSection = section;
        UiSoundService.Shared.PlayItemSelect();
    }

    private void SelectDonationMode(string? mode)
    {
        // The comparison uses the normalized mode and ignores case, so repeated clicks on the same
        // tab send no event.
        var normalized = NormalizeDonationMode(mode);
        if (string.Equals(SelectedDonationMode, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SelectedDonationMode = normalized;
        UiSoundService.Shared.PlayItemSelect();
        TrackRemoteEvent(
            "donation.mode",
            "clicked",
            "info",
            $"Donation tab switched to {normalized}.",
            false,
            ("mode", normalized));
    }

    private void SelectDonationOffer(ClassicDonationOfferSummary? offer)
    {
        if (offer is null)
        {
            return;
        }

        // Makes the selection single by reference; an offer that is not in DonationOffers leaves
        // every offer deselected.
        foreach (var candidate in DonationOffers)
        {
            candidate.IsSelected = ReferenceEquals(candidate, offer);
        }

        NotifyDonationPropertiesChanged();
        UiSoundService.Shared.PlayItemSelect();
        // The first "$" in the message is a literal dollar sign, so a price of 25 reads "Selected
        // $25 offering."
        TrackRemoteEvent(
            "donation.offer",
            "clicked",
            "info",
            $"Selected ${offer.PriceUsd:N0} offering.",
            false,
            ("priceUsd", offer.PriceUsd),
            ("creditAmount", offer.CreditAmount));
    }

    private void SelectDonationDeliveryMethod(string? deliveryMethod)
    {
        // Works like mode selection: the value is normalized first, and an unchanged method
        // neither plays a sound nor sends an event.
        var normalized = NormalizeDonationDeliveryMethod(deliveryMethod);
        if (string.Equals(SelectedDonationDeliveryMethod, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SelectedDonationDeliveryMethod = normalized;
        UiSoundService.Shared.PlayItemSelect();
        TrackRemoteEvent(
            "donation.delivery",
            "clicked",
            "info",
            $"Donation delivery set to {normalized}.",
            false,
            ("deliveryMethod", normalized));
    }

    private void ToggleDonationDeliveryInfo()
    {
        ShowDonationDeliveryInfo = !ShowDonationDeliveryInfo;
    }

    private void SelectShopSubcategory(LauncherShopSubcategoryOption? subcategory)
    {
        if (subcategory is null || ReferenceEquals(SelectedShopSubcategory, subcategory))
        {
            return;
        }

        SelectedShopSubcategory = subcategory;
        UiSoundService.Shared.PlayItemSelect();
    }

    private void RebuildShopSubcategories()
    {
        // Clears the list first, so a null section leaves no subcategories and no selection.
        ShopSubcategories.Clear();

        if (SelectedShopSection is null)
        {
            SelectedShopSubcategory = null;
            return;
        }

        // Only the section's categories are matched here; the currency filter is applied in
        // RefreshVisibleShopItems.
        var sectionItems = FeaturedShopItems
            .Where(item => SelectedShopSection.Categories.Contains(item.Category, StringComparer.OrdinalIgnoreCase))
            .ToList();

        var available = sectionItems
            .Select(item => item.SubCategory)
            .Where(subcategory => !string.IsNullOrWhiteSpace(subcategory))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The section's configured order comes first, then any remaining subcategories in order of
        // first appearance. Example: configured [A, B] with available [C, A] gives [A, C].
        var orderedKeys = SelectedShopSection.OrderedSubcategories
            .Where(subcategory => available.Contains(subcategory, StringComparer.OrdinalIgnoreCase))
            .ToList();

        foreach (var subcategory in available)
        {
            if (orderedKeys.All(existing => !string.Equals(existing, subcategory, StringComparison.OrdinalIgnoreCase)))
            {
                orderedKeys.Add(subcategory);
            }
        }

        foreach (var subcategory in orderedKeys)
        {
            ShopSubcategories.Add(new LauncherShopSubcategoryOption(subcategory, subcategory));
        }

        if (ShopSubcategories.Count == 0)
        {
            SelectedShopSubcategory = null;
            return;
        }

        // Keeps the previous selection by key, ignoring case, when it still exists after a
        // rebuild; otherwise the first entry is selected.
        var preferred = ShopSubcategories.FirstOrDefault(item =>
            string.Equals(item.Key, SelectedShopSubcategory?.Key, StringComparison.OrdinalIgnoreCase));
        SelectedShopSubcategory = preferred ?? ShopSubcategories[0];
    }

    private void RefreshVisibleShopItems()
    {
        // Each filter narrows the query only when its input is set, so with no section,
        // subcategory or search text every featured item is shown.
        IEnumerable<ClassicShopItemSummary> query = FeaturedShopItems;

        if (SelectedShopSection is not null)
        {
            query = query
                .Where(item => SelectedShopSection.Categories.Contains(item.Category, StringComparer.OrdinalIgnoreCase))
                // Honor each section's exact currency bucket so items of
                // different currencies each stay on their own tab.
                .Where(item => string.Equals(item.Currency, SelectedShopSection.CurrencyType, StringComparison.OrdinalIgnoreCase));
        }

        if (SelectedShopSubcategory is not null)
        {
            query = query.Where(item =>
                string.Equals(item.SubCategory, SelectedShopSubcategory.Key, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(ShopSearchText))
        {
            // Search text is trimmed and matched as a case-insensitive substring of the item name.
            var search = ShopSearchText.Trim();
            query = query.Where(item => item.Name.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // Sorted by price, then by name ignoring case; the empty-state text is re-raised because
        // it depends on the new visible set.
        ReplaceCollection(VisibleShopItems, query.OrderBy(item => item.Price).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList());
        OnPropertyChanged(nameof(ShopEmptyStateText));
    }

    private async Task PurchaseShopItemAsync(ClassicShopItemSummary? item)
    {
        if (item is null)
        {
            return;
        }

        // Both the authenticated flag and a non-blank access token are required; otherwise the
        // click only writes a log line.
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            AddLog("Shop purchase blocked because no launcher account session is active.");
            return;
        }

        if (SelectedShopRole is null)
        {
            AddLog("Shop purchase blocked because no delivery character is selected.");
            return;
        }

        try
        {
            IsBusy = true;
            StatusHeadline = $"Sending {item.Name} to {SelectedShopRole.Name}...";
            // Example: requesting 0 with MaxAmount 0 clamps to 1, and requesting 50 with MaxAmount
            // 10 clamps to 10. The clamped value is written back so the item shows what was sent.
            var quantity = Math.Clamp(item.RequestedQuantity, 1, Math.Max(1, item.MaxAmount));
            item.RequestedQuantity = quantity;
            TrackRemoteEvent(
                "shop.purchase",
                "clicked",
                "info",
                $"Requested {item.Name} x{quantity} for {SelectedShopRole.Name}.",
                false,
                ("itemId", item.Id),
                ("itemName", item.Name),
                ("quantity", quantity),
                ("roleId", SelectedShopRole.Id),
                ("roleName", SelectedShopRole.Name));
            UiSoundService.Shared.PlayShopPurchase();

            var result = await _classicApiService.PurchaseShopItemAsync(
                _settings,
                _classicAccessToken,
                item.Id,
                quantity,
                SelectedShopRole.Id);
            AddLog($"{item.Name} x{quantity} -> {SelectedShopRole.Name}. {result}");
            TrackRemoteEvent(
                "shop.purchase",
                "completed",
                "info",
                result,
                false,
                ("itemId", item.Id),
                ("itemName", item.Name),
                ("quantity", quantity),
                ("roleId", SelectedShopRole.Id),
                ("roleName", SelectedShopRole.Name));
            // The delivered count is the item's stack Amount, at least 1, times the quantity; for
            // example Amount 5 and quantity 3 gives 15.
            ShowSuccessToast(
                "Shop Delivery Sent", 
                $"{Math.Max(1, item.Amount) * quantity:N0}x {item.Name} sent to {SelectedShopRole.Name}.",
                item.IconUrl,
                [BuildToastItemPreview(item.Name, item.IconUrl, Math.Max(1, item.Amount) * quantity, item.ItemDbId)]);
            // Both refreshes run at once and are awaited before the finally block clears IsBusy.
            await Task.WhenAll(
                SafeRefreshAccountSummaryAsync("Shop purchase"),
                SafeRefreshShopCatalogAsync("Shop purchase"));
        }
        catch (Exception ex)
        {
            // An exception from the purchase call, the toast or the refreshes lands here and is
            // logged, reported and shown as an error toast.
            AddLog($"Shop purchase failed for {item.Name}: {ex.Message}");
            TrackRemoteFailure(
                "shop.purchase",
                ex,
                $"Shop purchase failed for {item.Name}.",
                ("itemId", item.Id),
                ("itemName", item.Name),
                ("requestedQuantity", item.RequestedQuantity),
                ("roleName", SelectedShopRole?.Name));
            ShowErrorToast("Shop Purchase Failed", ex.Message, item.IconUrl);
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag and the headline never stay
            // stuck after a purchase.
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }
}
