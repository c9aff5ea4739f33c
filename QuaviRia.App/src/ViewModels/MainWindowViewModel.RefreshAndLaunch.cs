/*
 * Refreshes and acts on the selected client install: integrity and state refreshes, sign-out and
 * saved-account switching, profile picture and border updates, periodic and resume refreshes, news
 * loading, and the guarded Play flow. Most methods read the selected install, server profile and
 * locale, then write view-model properties and call OnPropertyChanged so the window redraws. The
 * in-progress flags (_refreshInstallDetailInProgress, _processStateRefreshInProgress,
 * _periodicRefreshInProgress, _launchFlowInProgress) work together with IsBusy and IsLoggingIn to
 * keep overlapping runs from starting. LaunchGameAsync depends on state produced by
 * RefreshInstallDetailAsync, such as HealthCheck and PatchPlan, before it starts the client.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.App.Accounts;
using QuaviRia.App.Services;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Gathers patch feeds, install state, an optional patch plan, health and presence, and
    /// publishes them only if the user's selection has not changed meanwhile. Only one run is
    /// active at a time. Calls made during a run are folded into a single queued rerun that starts
    /// from finally. includePatchPlan selects a full file verification with progress reporting
    /// rather than a light state refresh. refreshPresence=false reuses the current PresenceSnapshot
    /// instead of capturing a new one.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshInstallDetailAsync(bool includePatchPlan = true, bool refreshPresence = true)
    {
        if (SelectedInstall is null)
        {
            return;
        }

        // Queues instead of running in parallel. The patch-plan flag is OR-ed, so the queued rerun
        // does the heavier work if any caller asked for it. Example: while run A is active,
        // B(false) and then C(true) arrive. The flag ends up true, and one rerun with a patch plan
        // follows A.
        if (_refreshInstallDetailInProgress)
        {
            _pendingInstallDetailRefresh = true;
            _pendingInstallDetailIncludesPatchPlan |= includePatchPlan;
            return;
        }

        _refreshInstallDetailInProgress = true;
        // Captures the selection and its revision before the first await. Every later
        // IsCurrentClientSelection check compares against these values, so results belonging to an
        // old selection are thrown away.
        var selectedInstall = SelectedInstall;
        var selectedServerProfileCode = NormalizeServerProfileCode(SelectedServerProfileCode);
        var selectedLocaleCode = NormalizeClientLocaleCode(SelectedClientLocaleCode);
        var selectionRevision = _clientSelectionRevision;
        var effectiveSettings = BuildEffectiveSettings();
        try
        {
            // Only a full verification shows the integrity spinner and resets progress; a light
            // refresh leaves them alone.
            if (includePatchPlan)
            {
                IsCheckingClientIntegrity = true;
                PatchProgressPercent = 0;
                PatchApplyStatus = "Preparing client verification...";
                ClientWorkDetail = "Preparing client verification...";
            }
            StatusHeadline = includePatchPlan
                ? "Checking client integrity..."
                : "Refreshing client state...";

            var patchFeed = await _legacyPatchFeedService.ReadAsync(selectedInstall);
            var modernPatchFeed = await _modernPatchFeedService.ReadAsync(effectiveSettings);
            var clientInstallState = await _clientInstallStateService.LoadAsync(selectedInstall, selectedServerProfileCode, selectedLocaleCode);
            // The progress callback ignores updates once the selection has moved on, so a stale
            // verification cannot overwrite the progress of the new install.
            var patchPlanProgress = includePatchPlan
                ? new Progress<PatchPlanProgress>(update =>
                {
                    if (!IsCurrentClientSelection(selectionRevision, selectedInstall, selectedServerProfileCode, selectedLocaleCode))
                    {
                        return;
                    }
                    PatchProgressPercent = update.Percent;
                    PatchApplyStatus = update.Message;
                    ClientWorkDetail = BuildPatchPlanProgressDetail(update);
                    StatusHeadline = $"Verifying {update.ProcessedFiles:N0} / {update.TotalFiles:N0} files";
                })
                : null;
            // With a blank manifest URL, no plan is built and PatchPlan becomes null even when a
            // full check was requested.
            var patchPlan = includePatchPlan && !string.IsNullOrWhiteSpace(effectiveSettings.JsonManifestUrl)
                ? await _patchPlanService.BuildAsync(effectiveSettings, selectedInstall, patchPlanProgress)
                : null;
            var healthCheck = await _gameHealthService.CheckAsync(selectedInstall);
            var presenceSnapshot = refreshPresence ? await _presenceSnapshotService.CaptureAsync(selectedInstall, _settings.ProcessName) : PresenceSnapshot;
            // The manifest anchor quick check runs only during light refreshes while the game is
            // not running. It also needs a valid, healthy install and a configured, reachable
            // modern feed with a manifest URL. In every other case ClientQuickCheck is set to
            // null.
            var shouldRunLocalOnlyClientQuickCheck =
                !includePatchPlan &&
                presenceSnapshot?.IsGameRunning != true;
            var shouldCheckManifestClientAnchors =
                selectedInstall.IsValid &&
                healthCheck?.IsHealthy == true &&
                modernPatchFeed?.IsConfigured == true &&
                modernPatchFeed.IsReachable &&
                !string.IsNullOrWhiteSpace(effectiveSettings.JsonManifestUrl);
            var clientQuickCheck = !shouldRunLocalOnlyClientQuickCheck
                ? null
                : shouldCheckManifestClientAnchors
                    ? await _patchPlanService.CheckAnchorsAsync(effectiveSettings, selectedInstall)
                    : null;

            // The selection changed during the awaits, so nothing is published. The pending flag
            // makes finally start a fresh run. That rerun uses whatever patch-plan flag other
            // calls queued, which is false if none did.
            if (!IsCurrentClientSelection(selectionRevision, selectedInstall, selectedServerProfileCode, selectedLocaleCode))
            {
                _pendingInstallDetailRefresh = true;
                return;
            }

            PatchFeed = patchFeed;
            ModernPatchFeed = modernPatchFeed;
            ClientInstallState = clientInstallState;
            RefreshGameLoginSkipAvailabilityAsync();
            PatchPlan = patchPlan;
            HealthCheck = healthCheck;
            PresenceSnapshot = presenceSnapshot;
            ClientQuickCheck = clientQuickCheck;
            _lastClientStateRefreshUtc = DateTimeOffset.UtcNow;
            // The advisory drift is logged and reported once. The flag is cleared only by a run
            // whose quick check does not recommend repair, including runs where the quick check is
            // null, so a later drift reports again.
            if (clientQuickCheck?.AdvisoryRepairRecommended == true)
            {
                if (!_reportedAdvisoryClientDrift)
                {
                    _reportedAdvisoryClientDrift = true;
                    var paths = string.Join(",", clientQuickCheck.AdvisoryMismatchedPaths);
                    AddLog("Advisory client-file drift detected: " + paths + ". Play remains available.");
                    TrackRemoteEvent("client.integrity.advisory-drift", "detected", "warning", "A non-blocking client file differs from the official manifest.", false, ("paths", paths), ("playBlocked", false));
                }
            }
            else
            {
                _reportedAdvisoryClientDrift = false;
            }
            // A full check that is healthy, configured and has no remaining work marks the
            // manifest's version and file snapshot as trusted. This reads the PatchPlan property
            // that was just assigned from the local result.
            if (includePatchPlan &&
                selectedInstall.IsValid &&
                healthCheck?.IsHealthy == true &&
                PatchPlan?.IsConfigured == true &&
                !PatchPlan.HasWork)
            {
                await SaveTrustedClientVersionAsync(PatchPlan.Manifest);
                await SaveTrustedClientManifestSnapshotAsync(PatchPlan.Manifest);
            }
            // These summaries are computed from the properties set above, so they are raised
            // explicitly once every new value is in place.
            OnPropertyChanged(nameof(PatchFeedSummary));
            OnPropertyChanged(nameof(ModernPatchFeedSummary));
            OnPropertyChanged(nameof(PatchPlanSummary));
            OnPropertyChanged(nameof(HealthSummary));
            OnPropertyChanged(nameof(HealthPercent));
            OnPropertyChanged(nameof(PresenceSummary));
            OnPropertyChanged(nameof(InstallHeadline));
            OnPropertyChanged(nameof(PatchStatusSummary));
            // A light refresh shows no progress bar, so the progress is reset and the detail text
            // falls back to the last patch status.
            if (!includePatchPlan)
            {
                PatchProgressPercent = 0;
                ClientWorkDetail = PatchApplyStatus;
            }
        }
        catch (Exception ex)
        {
            AddLog("Client detail refresh failed: " + ex.Message);
        }
        finally
        {
            // Runs on success, on a stale selection and on failure alike. The in-progress flag is
            // therefore always released and any queued rerun always starts.
            IsCheckingClientIntegrity = false;
            // The ready headline is restored only after light refreshes with no other busy
            // operation. A full check leaves its final headline visible.
            if (!includePatchPlan && !IsBusy)
            {
                StatusHeadline = "Respawn launcher ready.";
            }
            _refreshInstallDetailInProgress = false;
            if (_pendingInstallDetailRefresh)
            {
                // The pending flags are copied and cleared before the rerun starts, so calls
                // arriving during that rerun queue again. The rerun is not awaited and keeps the
                // default refreshPresence of true.
                var nextIncludesPatchPlan = _pendingInstallDetailIncludesPatchPlan;
                _pendingInstallDetailRefresh = false;
                _pendingInstallDetailIncludesPatchPlan = false;
                _ = RefreshInstallDetailAsync(nextIncludesPatchPlan);
            }
        }
    }

    /// <summary>
    /// Light refresh without a patch plan, used by the periodic timer.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshSelectedInstallRuntimeStateAsync()
    {
        await RefreshInstallDetailAsync(includePatchPlan: false);
    }

    /// <summary>
    /// Cheapest refresh: recaptures only the process snapshot. It does nothing while any other
    /// refresh, verification, busy operation or login is running, so it never overwrites a snapshot
    /// those flows are about to set.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshSelectedInstallProcessStateAsync()
    {
        if (SelectedInstall is null ||
            _processStateRefreshInProgress ||
            _refreshInstallDetailInProgress ||
            IsCheckingClientIntegrity ||
            IsBusy ||
            IsLoggingIn)
        {
            return;
        }

        _processStateRefreshInProgress = true;
        try
        {
            PresenceSnapshot = await _presenceSnapshotService.CaptureAsync(SelectedInstall, _settings.ProcessName);
        }
        catch (Exception ex)
        {
            AddLog("Client process refresh failed: " + ex.Message);
        }
        finally
        {
            _processStateRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Clears the account session and all account-bound data, then refreshes realm status.
    /// Game-login handoffs are invalidated and any vote confirmation is cancelled first, so neither
    /// can use credentials after they are dropped. IsBusy stays true until the realm refresh
    /// finishes.
    /// </summary>
    public async System.Threading.Tasks.Task LogoutAsync()
    {
        InvalidateGameLoginHandoffs();
        _voteConfirmationCts?.Cancel();
        IsBusy = true;
        StatusHeadline = "Signing out...";
        TrackRemoteEvent("launcher.logout", "clicked", "info", "Launcher logout requested.");
        // The token and the remembered password are cleared before the stored presence session.
        // HasLauncherSessionCredentials is raised after both, because it depends on them.
        _classicAccessToken = null;
        _currentLauncherPassword = null;
        IsAccountSwitcherOpen = false;
        IsSavedAccountsPopupOpen = false;
        await _presenceSessionStore.ClearAsync();
        OnPropertyChanged(nameof(HasLauncherSessionCredentials));
        IsAuthenticated = false;
        AccountSummary = null;
        BattlePassSummary = null;
        BattlePassRewards.Clear();
        DailyRewardsSummary = null;
        WheelSummary = null;
        MarketOrders.Clear();
        SellMarketOrders.Clear();
        BuyMarketOrders.Clear();
        VisibleShopItems.Clear();
        ShopSearchText = string.Empty;
        ResetMarketForms();
        SelectedMarketMode = "orders";
        LoginError = string.Empty;
        StatusHeadline = "Signed out.";
        AddLog("Cleared launcher account session.");
        TrackRemoteEvent("launcher.logout", "completed", "info", "Cleared launcher account session.");
        // Passing null clears the active-account marker on the remembered-account list.
        RefreshRememberedAccountMarkers(null);
        NotifyActionCommands();
        await RefreshRealmStatusAsync();
        IsBusy = false;
    }

    /// <summary>
    /// Switches to a saved account using the password from the vault. Nothing happens without an
    /// account, during a login, or when no password is stored. If that account is already signed
    /// in, only the session password and recency are refreshed. Otherwise the current account is
    /// signed out first and a normal login runs with remembering enabled.
    /// </summary>
    public async System.Threading.Tasks.Task UseRememberedAccountAsync(RememberedLauncherAccount? rememberedAccount)
    {
        if (rememberedAccount is null || IsLoggingIn)
        {
            return;
        }

        IsAccountSwitcherOpen = false;
        IsSavedAccountsPopupOpen = false;

        var password = await _accountVaultService.GetPasswordAsync(rememberedAccount.Username);
        if (string.IsNullOrWhiteSpace(password))
        {
            AddLog("No saved password was found for " + rememberedAccount.Username + ".");
            return;
        }

        // The username comparison ignores case, so "Alex" and "alex" count as the same active
        // account and no re-login happens.
        if (IsAuthenticated &&
            string.Equals(AccountSummary?.Username, rememberedAccount.Username, StringComparison.OrdinalIgnoreCase))
        {
            _currentLauncherPassword = password;
            OnPropertyChanged(nameof(HasLauncherSessionCredentials));
            NotifyActionCommands();
            await _accountVaultService.TouchAsync(rememberedAccount.Username);
            await RefreshRememberedAccountsAsync(rememberedAccount.Username);
            AddLog(rememberedAccount.Username + " is already the active launcher account.");
            return;
        }

        if (IsAuthenticated)
        {
            await LogoutAsync();
        }

        LoginUsername = rememberedAccount.Username;
        RememberCurrentAccount = true;
        await LoginAsync(password);
    }

    /// <summary>
    /// Saves the chosen picture to the server and refreshes the profile identity. Returns false
    /// with no signed-in account or on any failure, which is logged. The early return does not
    /// touch IsBusy or the headline. Once the try block starts, finally always restores both.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> UpdateSelectedPictureAsync(string selectedPicture)
    {
        if (AccountSummary is null || string.IsNullOrWhiteSpace(AccountSummary.Username))
        {
            return false;
        }

        try
        {
            IsBusy = true;
            StatusHeadline = "Saving profile picture...";

            var savedPicture = await _classicApiService.UpdateSelectedPictureAsync(
                _settings,
                AccountSummary.Username,
                selectedPicture,
                _classicAccessToken);

            // Stores the value the server returned rather than the requested one, so the UI shows
            // what was actually saved.
            AccountSummary.SelectedPicture = savedPicture;
            // Profile identity is fetched again and applied over AccountSummary so that derived
            // fields are updated too. The avatar properties are raised because they are computed
            // from AccountSummary.
            var profileIdentity = await _classicApiService.GetProfileIdentityAsync(
                _settings,
                AccountSummary.Username);
            ClassicApiService.ApplyProfileIdentity(AccountSummary, profileIdentity);
            OnPropertyChanged(nameof(ProfileAvatarSource));
            OnPropertyChanged(nameof(HasProfileAvatar));
            OnPropertyChanged(nameof(ShowProfileAvatarFallback));
            OnPropertyChanged(nameof(ProfileAvatarFallbackText));
            AddLog("Updated profile picture to " + savedPicture + ".");
            return true;
        }
        catch (Exception ex)
        {
            AddLog("Failed to update profile picture: " + ex.Message);
            return false;
        }
        finally
        {
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Requires both an account and a non-blank access token. Without them it throws instead of
    /// returning null, and the caller handles the message. The cancellation token is passed through
    /// to the API call.
    /// </summary>
    public async System.Threading.Tasks.Task<IdentityProgressSummary?> GetIdentityProgressAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        if (AccountSummary is null || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            throw new InvalidOperationException("Sign in to load achievement progress.");
        }

        return await _classicApiService.GetIdentityProgressAsync(
            _settings,
            AccountSummary.Username,
            _classicAccessToken,
            cancellationToken);
    }

    /// <summary>
    /// Same flow as the picture update, applied to the profile border and its margin and image
    /// properties.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> UpdateSelectedBorderAsync(string selectedBorder)
    {
        if (AccountSummary is null || string.IsNullOrWhiteSpace(AccountSummary.Username))
        {
            return false;
        }

        try
        {
            IsBusy = true;
            StatusHeadline = "Saving profile border...";

            var savedBorder = await _classicApiService.UpdateSelectedBorderAsync(
                _settings,
                AccountSummary.Username,
                selectedBorder,
                _classicAccessToken);

            AccountSummary.SelectedBorder = savedBorder;
            var profileIdentity = await _classicApiService.GetProfileIdentityAsync(
                _settings,
                AccountSummary.Username);
            ClassicApiService.ApplyProfileIdentity(AccountSummary, profileIdentity);
            OnPropertyChanged(nameof(ProfileBorderSource));
            OnPropertyChanged(nameof(ProfileBorderMargin));
            AddLog("Updated profile border to " + savedBorder + ".");
            return true;
        }
        catch (Exception ex)
        {
            AddLog("Failed to update profile border: " + ex.Message);
            return false;
        }
        finally
        {
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Timer-driven refresh, skipped while another periodic run, a login or a busy operation is
    /// active. Without a selected install it runs the full RefreshAsync. Otherwise it refreshes
    /// only realm status and the install's runtime state. Any exception is logged, and the flag is
    /// released in finally.
    /// </summary>
    public async System.Threading.Tasks.Task RunPeriodicRefreshAsync()
    {
        if (_periodicRefreshInProgress || IsLoggingIn || IsBusy)
        {
            return;
        }

        _periodicRefreshInProgress = true;
        try
        {
            if (SelectedInstall is null)
            {
                await RefreshAsync();
            }
            else
            {
                await RefreshRealmStatusAsync();
                await RefreshSelectedInstallRuntimeStateAsync();
            }

            AddLog("Automatic launcher refresh completed.");
            // Launcher update handling runs before client update handling. The client update
            // prompt appears only when no launcher update is still pending after the auto-apply
            // attempt, so the two prompts never stack.
            await CheckLauncherUpdateAsync(silentWhenUnconfigured: true);
            await AutoApplyLauncherUpdateIfAvailableAsync("Periodic refresh");
            if (!HasLauncherUpdate)
            {
                await MaybePromptForClientUpdateAsync();
            }

            await EnsurePresenceHelperRunningAsync();
        }
        catch (Exception ex)
        {
            AddLog("Automatic launcher refresh failed: " + ex.Message);
        }
        finally
        {
            _periodicRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Runs a periodic refresh after the window resumes, unless one is already running or the last
    /// module refresh is under three minutes old. Example: last refresh 2 minutes ago means skip; 5
    /// minutes ago means refresh.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshAfterResumeAsync()
    {
        if (_periodicRefreshInProgress || IsLoggingIn || IsBusy)
        {
            return;
        }

        if (DateTimeOffset.UtcNow - _lastNativeModuleRefreshUtc < TimeSpan.FromMinutes(3))
        {
            return;
        }

        AddLog("Window resumed after idle; refreshing launcher modules.");
        await RunPeriodicRefreshAsync();
    }

    /// <summary>
    /// A failed call is logged and returns 0, so a failure looks the same as an empty server to
    /// callers.
    /// </summary>
    private async System.Threading.Tasks.Task<int> GetOnlineCountOrZeroAsync(
        string serverProfileCode,
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            return await _classicApiService.GetDisplayedOnlineUsersAsync(_settings, serverProfileCode, cancellationToken);
        }
        catch (Exception ex)
        {
            AddLog(GetServerProfileLabel(serverProfileCode) + " online status refresh failed: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Loads news for the module deck. The high-rate profile gets a fixed built-in note with no
    /// network call. A blank website URL clears the list. On a fetch failure the previously loaded
    /// notes stay visible and only the status text changes.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshModuleDeckNewsAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        if (IsHighRateServerProfile)
        {
            var rushPreviewNote = BuildRushPreviewPatchNote();
            ReplaceCollection(ModuleDeckPatchNotes, new[] { rushPreviewNote });
            LatestModuleDeckPatchNote = rushPreviewNote;
            ModuleDeckNewsStatus = "Rush legacy patch feed loaded.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_settings.WebsiteBaseUrl))
        {
            ModuleDeckNewsStatus = "Website URL not configured yet.";
            ModuleDeckPatchNotes.Clear();
            LatestModuleDeckPatchNote = null;
            return;
        }

        try
        {
            var notes = await _classicApiService.GetPatchNotesAsync(_settings, 30, 0, cancellationToken);
            // The unfiltered list is kept in _allModuleDeckNotes so ApplyModuleDeckNewsFilter can
            // rebuild the visible list from it. A selected item whose URL is no longer in the
            // fetch is cleared first, so the filter never keeps a vanished selection.
            _allModuleDeckNotes = notes;

            if (SelectedNewsItem is not null && !notes.Any(note => note.Url == SelectedNewsItem.Url))
            {
                SelectedNewsItem = null;
            }
            ApplyModuleDeckNewsFilter();

            if (notes.Count == 0)
            {
                ModuleDeckNewsStatus = "No news posted yet.";
            }
        }
        catch (Exception ex)
        {
            AddLog("Patch notes refresh failed: " + ex.Message);
            ModuleDeckNewsStatus = ModuleDeckPatchNotes.Count > 0
                ? "News is temporarily offline. Showing the last loaded copy."
                : "News is unavailable right now.";
        }
    }

    /// <summary>
    /// Replaces blue-heart shortcode variants with the emoji. Null and empty input is returned
    /// unchanged. Order matters: the colon-terminated form is replaced before the shorter one.
    /// Example: ":blue_heart:" becomes "💙". If ":blue_heart" were replaced first, it would leave
    /// "💙:".
    /// </summary>
    private static string? NormalizeDiscordPatchText(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return value
            .Replace(":blue_heart:", "💙", StringComparison.OrdinalIgnoreCase)
            .Replace(":blue_heart", "💙", StringComparison.OrdinalIgnoreCase)
            .Replace(":blueheart:", "💙", StringComparison.OrdinalIgnoreCase)
            .Replace(":blueheart", "💙", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a fixed preview note shown in place of fetched news for the high-rate profile. A new
    /// instance is created on each call.
    /// </summary>
    private static ClassicPatchNoteSummary BuildRushPreviewPatchNote()
    {
        return new ClassicPatchNoteSummary
        {
            Title = "Vantor Rush Legacy Preview",
            PublishedAtText = "Tester preview",
            Status = "PREVIEW",
            Body = "Vantor Rush brings the old Main legacy world back as a high-rate preview. If your Main characters are in the legacy data, this tester build lets you patch in, log in, and verify them before the wider rollout.",
            Sections = new List<ClassicPatchNoteSectionSummary>
            {
                new ClassicPatchNoteSectionSummary
                {
                    Title = "Legacy Main Return",
                    Items = new List<string>
                    {
                        "Rush is wired to the legacy Main account and character data as its starting point.",
                        "Use your existing Vantor account login; enabled tester accounts can open the Rush client from the launcher.",
                        "Characters, realm names, server files, and launcher patching are being verified before public access."
                    }
                },
                new ClassicPatchNoteSectionSummary
                {
                    Title = "Tester Notes",
                    Items = new List<string>
                    {
                        "Rush is a 17-class legacy client with its own install slot, patch feed, and Discord presence.",
                        "Shop, stash, market, rewards, and account modules are scoped to Rush when this server is selected.",
                        "Classic remains separate, so Rush testing should not overwrite or repair your Classic client."
                    }
                }
            }
        };
    }

    /// <summary>
    /// Starts the game client only after a series of checks. It refuses overlapping update,
    /// verification or launch flows and invalid installs. Unless a parallel launch may skip
    /// verification, it also blocks when clients are already running, requires a healthy install,
    /// and offers updates or verification for outdated or untrusted versions. Each refusal sets
    /// PatchApplyStatus and logs it.
    /// </summary>
    private async System.Threading.Tasks.Task LaunchGameAsync()
    {
        if (SelectedInstall is null)
        {
            return;
        }

        // These flags mean another flow owns the install folder, so Play waits instead of
        // launching a client from files that may be changing.
        if (_launchFlowInProgress ||
            _clientUpdatePromptInProgress ||
            IsBusy ||
            IsCheckingClientIntegrity)
        {
            PatchApplyStatus = "Client update or verification is already in progress. Wait for it to finish before Play.";
            AddLog(PatchApplyStatus);
            return;
        }

        if (!SelectedInstall.IsValid)
        {
            PatchApplyStatus = HasDetectedInstallCandidate
                ? "Use the detected client or locate the correct folder before launching."
                : "Install or locate this client before launching.";
            AddLog(PatchApplyStatus);
            return;
        }

        // The flag is set and commands are re-evaluated before any await, so Play is disabled for
        // the whole flow. finally clears it on every exit path.
        _launchFlowInProgress = true;
        NotifyActionCommands();
        try
        {
            TrackRemoteEvent("client.launch", "clicked", "info", "Game launch requested.");
            // A fresh process snapshot decides whether a client from this folder is already
            // running. That fact controls the parallel-launch path and whether the presence
            // session is synced afterwards.
            var presenceSnapshotBeforeLaunch = await _presenceSnapshotService.CaptureAsync(SelectedInstall, _settings.ProcessName);
            PresenceSnapshot = presenceSnapshotBeforeLaunch;
            OnPropertyChanged(nameof(PresenceSummary));
            var hadRunningClientBeforeLaunch = PresenceSnapshot?.IsGameRunning == true;
            var allowParallelLaunchWithoutVerification =
                CanSkipVerificationForAdditionalClient;

            // With a client already running and no permission to skip verification, launching is
            // refused. The message names update, repair or verify according to the pending state,
            // checked in that order.
            if (hadRunningClientBeforeLaunch && !allowParallelLaunchWithoutVerification)
            {
                PatchApplyStatus = HasClientVersionUpdate
                    ? "Close all clients from this folder to update."
                    : HasRequiredClientRepair
                        ? "Close all clients from this folder to repair."
                        : "Close all clients from this folder to verify.";
                AddLog(PatchApplyStatus);
                return;
            }

            // A normal launch forces a full patch-plan refresh so the health and version checks
            // below use current data. A permitted parallel launch skips this entirely.
            if (!allowParallelLaunchWithoutVerification)
            {
                await EnsureFreshClientStateAsync(forcePatchPlanRefresh: true);
            }
            else
            {
                AddLog("Client process is already running with a matching version. Skipping quick verification for parallel launch.");
            }

            if (!allowParallelLaunchWithoutVerification && HealthCheck?.IsHealthy != true)
            {
                var message = "This client looks incomplete. Run Repair/Verify before Play.";
                PatchApplyStatus = message;
                AddLog(message);
                LauncherDialog.Show(
                    message,
                    "Client Verification Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Declining the update keeps Play locked. Accepting it applies the patch and refreshes
            // state without a new patch plan. The launch continues only if the client is then
            // healthy and no longer outdated.
            if (!allowParallelLaunchWithoutVerification &&
                HasPatchFeedAvailable &&
                IsClientOutdated)
            {
                var result = LauncherDialog.Show(
                    BuildClientUpdateOrRepairPrompt(beforePlay: true),
                    BuildClientUpdateOrRepairPromptTitle(),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    PatchApplyStatus = "Client update skipped. Play stays locked until the slot is current.";
                    AddLog(PatchApplyStatus);
                    return;
                }

                await ApplyPatchAsync();
                await EnsureFreshClientStateAsync(forcePatchPlanRefresh: false);
                if (HealthCheck?.IsHealthy != true || IsClientOutdated)
                {
                    return;
                }
            }

            // An unknown version is blocked unless the user runs verification. The plan is
            // rebuilt, applied only when it has work, and followed by a forced refresh. Play
            // proceeds only if IsClientVerified is then true.
            if (!allowParallelLaunchWithoutVerification &&
                HasPatchFeedAvailable &&
                IsClientVersionUnknown)
            {
                var result = LauncherDialog.Show(
                    "The launcher detected this client, but it does not trust the installed version yet.\n\nRun a full Verify Files scan now?",
                    "Client Verification Recommended",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    await BuildModernPatchPlanAsync();

                    if (PatchPlan?.HasWork == true)
                    {
                        await ApplyPatchAsync();
                    }

                    await EnsureFreshClientStateAsync(forcePatchPlanRefresh: true);
                    if (!IsClientVerified)
                    {
                        return;
                    }
                }
                else
                {
                    PatchApplyStatus = "Client version is not trusted yet. Run Verify Files before Play.";
                    AddLog(PatchApplyStatus);
                    return;
                }
            }

            // A null process means no executable was started, which is reported as a missing
            // client executable.
            var process = await LaunchWithOptionalGameLoginAsync(SelectedInstall);
            if (process is null)
            {
                AddLog("Game launch failed because elementclient.exe was not found.");
                TrackRemoteEvent("client.launch", "failed", "error", "Game launch failed because elementclient.exe was not found.", true);
                return;
            }

            // The diagnostics context is captured once and shared by the start report and the
            // lifecycle observer, so both describe the same launch.
            var diagnosticsContext = BuildDiagnosticsContextSnapshot();
            var clientExecutableName = Path.GetFileName(SelectedInstall.ResolveLaunchExecutable(Use64BitClient));
            AddLog($"Launched {clientExecutableName} (PID {process.Id}).");
            TrackRemoteEvent("client.launch", "completed", "info", $"Launched {clientExecutableName} (PID {process.Id}).", false, ("pid", process.Id));
            _remoteDiagnosticsService.Report(
                _settings,
                _classicAccessToken,
                diagnosticsContext,
                "client.process",
                "started",
                "info",
                $"{clientExecutableName} started (PID {process.Id}).",
                BuildDiagnosticMetadata(
                    ("pid", process.Id),
                    ("launcherVersion", LauncherVersion),
                    ("clientVersion", LocalClientVersion ?? RemoteClientVersion ?? "unknown")),
                false);
            ObserveClientProcessLifecycle(process, diagnosticsContext, _classicAccessToken);
            StatusHeadline = "Game client launched.";
            // The presence session is written as active only for the first client. A parallel
            // launch keeps the session that already exists.
            if (!hadRunningClientBeforeLaunch)
            {
                await SyncPresenceSessionAsync(AccountSummary?.Username ?? LoginUsername, setActiveSession: true);
            }
            await EnsurePresenceHelperRunningAsync();
            if (_settings.StartOverlayWithGame)
            {
                await LaunchOverlayAsync();
            }
            // Waits one second before recapturing presence so the new process can appear in the
            // snapshot.
            await System.Threading.Tasks.Task.Delay(1000);
            var presenceSnapshotAfterLaunch = await _presenceSnapshotService.CaptureAsync(SelectedInstall, _settings.ProcessName);
            PresenceSnapshot = presenceSnapshotAfterLaunch;
            OnPropertyChanged(nameof(PresenceSummary));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is the Windows "operation cancelled by user" code, which here
            // means the elevation prompt was declined. That case is reported as a status rather
            // than as a failure.
            PatchApplyStatus = "Game start cancelled at the Windows administrator prompt.";
            AddLog(PatchApplyStatus);
        }
        catch (Exception ex)
        {
            // Other failures are reported remotely and then rethrown to the caller. finally still
            // releases the launch flag.
            TrackRemoteFailure("client.launch", ex, "Game launch failed unexpectedly.");
            throw;
        }
        finally
        {
            _launchFlowInProgress = false;
            NotifyActionCommands();
        }
    }

    /// <summary>
    /// Persists the presence session for the current user and install, together with character
    /// details from ResolvePresenceSessionRole. It does nothing in connected preview mode or
    /// without both a username and an access token. The username is trimmed, and setActiveSession
    /// is passed to the store.
    /// </summary>
    private async System.Threading.Tasks.Task SyncPresenceSessionAsync(string username, bool setActiveSession = false)
    {
        if (App.IsConnectedPreview)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        var presenceCharacter = ResolvePresenceSessionRole(AccountSummary);
        await _presenceSessionStore.SaveAsync(new LauncherPresenceSession
        {
            Username = username.Trim(),
            AccessToken = _classicAccessToken,
            BackendBaseUrl = _settings.BackendBaseUrl,
            InstallRootPath = SelectedInstall?.RootPath,
            ServerProfileCode = NormalizeServerProfileCode(SelectedServerProfileCode),
            LocaleCode = NormalizeClientLocaleCode(SelectedClientLocaleCode),
            ProcessName = _settings.ProcessName,
            CharacterName = presenceCharacter?.Name,
            CharacterFaction = presenceCharacter?.Faction,
            CharacterAffinity = presenceCharacter?.Affinity,
            CharacterLevel = presenceCharacter?.Level,
            CharacterAscended = presenceCharacter?.Ascended,
            CharacterLastRealm = presenceCharacter?.LastRealm,
            CharacterLastLoginAtUtc = presenceCharacter?.LastLoginAtUtc,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        }, setActiveSession);
    }
}
