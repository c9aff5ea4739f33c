/*
 * Implements the view model's client, account, reward and stash actions. Most of them follow one
 * pattern: return early when a guard or the access token fails, then set a busy flag and a status
 * headline and call the service. They then log the outcome, track it remotely and show a toast,
 * and reload the affected data, with a finally block that clears the flags. Failures are caught
 * and reported through the log, remote tracking and toasts rather than thrown to the caller. Where
 * a reload sits after the try, as with realm status after discovery and the stash after delete or
 * send, it runs on failure as well.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.App.Services;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Rediscovers the client slots for the selected profile and locale, selects the one the
    /// settings point at, refreshes its state without a full scan, then the realm and account
    /// modules.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            StatusHeadline = "Discovering clients...";
            var installs = await _gameDiscoveryService.DiscoverAsync(
                GetPreferredGameRootPathForSelectedLocale(),
                SelectedServerProfileCode,
                SelectedClientLocaleCode,
                _settings.PrimaryClientLocaleCode);
            ReplaceCollection(DiscoveredInstalls, installs);
            // The selection is set without the selection hook's own refresh, which runs once below.
            _suppressSelectedInstallRefresh = true;
            try
            {
                // All three steps run while the flag is set. The finally clears it even when one
                // of them throws, so later selection changes refresh normally again.
                SelectedInstall = ResolveInstallForSelectedProfile(installs);
                EnsureSelectedInstallTracked();
                RefreshDetectedInstallCandidate(installs);
            }
            finally
            {
                _suppressSelectedInstallRefresh = false;
            }

            // These run once, after the flag is cleared, for whichever install ended up selected.
            InvalidateClientSelectionState();
            NotifySelectedInstallStateChanged();
            await RefreshInstallDetailAsync(includePatchPlan: false);
        }
        catch (Exception ex)
        {
            // A discovery failure is only logged; the realm status below is refreshed either way.
            AddLog("Client discovery failed: " + ex.Message);
        }

        await RefreshRealmStatusAsync();
    }

    /// <summary>
    /// Writes the settings form to the settings file; the refresh then reads the feeds and
    /// endpoints it names.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        try
        {
            // The form is written into _settings and saved, then the form is loaded back from
            // _settings so the inputs show the stored values.
            ApplyInputsToSettings();
            await _settingsService.SaveAsync(_settings);
            LoadInputsFromSettings();
            AddLog("Launcher settings saved.");
        }
        catch (Exception ex)
        {
            AddLog("Failed to save launcher settings: " + ex.Message);
            // A failed save returns before RefreshAsync, so no rediscovery follows it.
            return;
        }

        await RefreshAsync();
    }

    /// <summary>
    /// Builds the full plan for the selected client against the manifest. After Verify Files every
    /// file is hashed instead of trusting hashes recorded by earlier scans.
    /// </summary>
    private async Task BuildModernPatchPlanAsync()
    {
        var install = SelectedInstall;
        if (install is null)
        {
            return;
        }

        // The full-hash request is one-shot. It is read and cleared before the build, so only the
        // next plan after a Verify hashes every file, even if that build fails.
        var fullHash = _nextVerifyFullHash;
        _nextVerifyFullHash = false;
        var effectiveSettings = BuildEffectiveSettings();
        try
        {
            IsCheckingClientIntegrity = true;
            PatchProgressPercent = 0;
            PatchApplyStatus = fullHash ? "Verifying every client file..." : "Building patch plan...";
            ClientWorkDetail = PatchApplyStatus;
            ResetPatchProgressTelemetry("client.patch.plan");
            TrackRemoteEvent("client.patch.plan", "started", "info", PatchApplyStatus, false, ("fullHash", fullHash));
            // Progress<T> posts each update to the synchronization context it was created on, so
            // the callback sets these properties there rather than on the worker thread.
            var progress = new Progress<PatchPlanProgress>(update =>
            {
                PatchProgressPercent = update.Percent;
                PatchApplyStatus = update.Message;
                ClientWorkDetail = BuildPatchPlanProgressDetail(update);
                TrackPatchPlanProgress(update);
            });
            // Task.Run moves the hashing off the caller's thread. The build gets
            // CancellationToken.None, so it runs until it completes or throws.
            var plan = await Task.Run(() => _patchPlanService.BuildAsync(effectiveSettings, install, progress, CancellationToken.None, fullHash));
            PatchPlan = plan;
            // The assessment decides the wording of the ready status and of the log line, and the
            // plan kind reported remotely.
            var assessment = AssessPatchPlan(install, plan);
            PatchApplyStatus = plan.HasWork ? BuildPatchPlanReadyStatus(assessment, plan) : "Client files match the patch manifest.";
            AddLog(plan.HasWork ? BuildPatchPlanCompletedMessage(assessment, plan) : PatchApplyStatus);
            // A details file is written only when the plan has work; otherwise null is reported
            // for its path.
            TrackRemoteEvent("client.patch.plan", "completed", "info", PatchApplyStatus, false,
                ("planKind", assessment.Kind),
                ("changedFiles", plan.ChangedFiles),
                ("bytesToDownload", plan.BytesToDownload),
                ("fullHash", fullHash),
                ("patchPlanDetailsPath", plan.HasWork ? WritePatchPlanDetails(plan, "plan") : null));
            // PatchPlanSummary is announced by hand, after the plan and status are set.
            OnPropertyChanged(nameof(PatchPlanSummary));
        }
        catch (Exception ex)
        {
            // A failed build leaves no plan, so a plan from an earlier build cannot stay in place.
            PatchPlan = null;
            CapturePatchFailure(ex, "plan");
            PatchApplyStatus = "Patch plan failed: " + ex.Message;
            AddLog(PatchApplyStatus);
            TrackRemoteFailure("client.patch.plan", ex, PatchApplyStatus);
        }
        finally
        {
            // Clears the working flag and detail on success and failure alike.
            // PatchProgressPercent keeps its last value.
            IsCheckingClientIntegrity = false;
            ClientWorkDetail = string.Empty;
        }
    }

    private void ReportPatchEstimateProgress(string message)
    {
        // Estimate progress changes only the detail line, leaving the percent and the status as
        // they are.
        ClientWorkDetail = message;
    }

    private void ReportPatchApplyProgress(PatchApplyProgress update)
    {
        PatchProgressPercent = update.Percent;
        PatchApplyStatus = update.Message;
        ClientWorkDetail = BuildPatchApplyProgressDetail(update);
        TrackPatchApplyProgress(update);
    }

    /// <summary>
    /// Drops the plan and checks made for the previously selected folder, so none of them is shown
    /// or applied to the new one.
    /// </summary>
    private void ResetSelectedInstallPatchState()
    {
        PatchPlan = null;
        ClientQuickCheck = null;
        HealthCheck = null;
        PatchProgressPercent = 0;
        _reportedAdvisoryClientDrift = false;
    }

    /// <summary>
    /// Missing helpers are restored from the release package the update manifest names: it is
    /// downloaded with its SHA-256 checked and the helpers are extracted from it. Without a
    /// usable package the earlier result stands.
    /// </summary>
    private async Task<LauncherSupportRepairResult> TryDownloadLauncherPackageAndRepairSupportAsync(
        LauncherSupportRepairResult result,
        IProgress<LauncherDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The catch filter lets cancellation propagate to the caller. Every other failure is
        // logged and the earlier result is returned.
        try
        {
            var info = await _launcherUpdateService.ReadAsync(_settings, cancellationToken);
            // An unreachable manifest, a blank package URL or a blank hash each returns the
            // earlier result untouched.
            if (!info.IsReachable || string.IsNullOrWhiteSpace(info.PackageUrl) || string.IsNullOrWhiteSpace(info.PackageSha256))
            {
                return result;
            }

            var packagePath = await _launcherUpdateService.DownloadPackageAsync(info, progress, cancellationToken);
            // Verification and extraction run on a worker thread. The token only stops the task
            // before it starts, because RepairVerifiedPackage does not take it. The available
            // version is used, falling back to the current one when none is given.
            return await Task.Run(
                () => _launcherSupportRepairService.RepairVerifiedPackage(packagePath, info.PackageSha256, info.AvailableVersion ?? info.CurrentVersion),
                cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AddLog("Launcher support package download failed: " + ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Signs in with the typed username, remembers the account when asked, hands the session to
    /// the presence helper and loads the account modules. A failed sign-in shows its reason in
    /// LoginError and leaves the session as it was.
    /// </summary>
    public async Task LoginAsync(string password)
    {
        // The username is trimmed once, so the guard, the service call, the vault and the log all
        // see the same value.
        var username = LoginUsername.Trim();
        // A sign-in already running, or a blank username or password, returns at once without
        // touching LoginError.
        if (IsLoggingIn || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return;
        }

        try
        {
            IsLoggingIn = true;
            LoginError = string.Empty;
            StatusHeadline = "Signing in...";
            TrackRemoteEvent("launcher.login", "clicked", "info", "Launcher login requested.");
            var result = await _classicApiService.LoginAsync(_settings, username, password);
            // The token and password are stored before IsAuthenticated is set, so handlers of that
            // change, such as the window's hall-session refresh, already see them.
            _classicAccessToken = result.AccessToken;
            _currentLauncherPassword = password;
            AccountSummary = result.Account;
            IsAuthenticated = true;
            OnPropertyChanged(nameof(HasLauncherSessionCredentials));
            if (RememberCurrentAccount)
            {
                // Only a successful sign-in with RememberCurrentAccount on reaches the vault,
                // which replaces any older entry for the name.
                await _accountVaultService.SaveAsync(username, password);
            }

            await RefreshRememberedAccountsAsync(username);
            await SyncPresenceSessionAsync(username, setActiveSession: true);
            AddLog("Signed in as " + username + ".");
            TrackRemoteEvent("launcher.login", "completed", "info", "Launcher login completed.");
            NotifyActionCommands();
        }
        catch (Exception ex)
        {
            // When the service call throws, no session field has been assigned yet. Returning here
            // skips the realm refresh, which runs only after a success.
            LoginError = NormalizeLoginErrorMessage(ex.Message);
            AddLog("Login failed: " + ex.Message);
            TrackRemoteFailure("launcher.login", ex, LoginError);
            return;
        }
        finally
        {
            IsLoggingIn = false;
        }

        await RefreshRealmStatusAsync();
    }

    /// <summary>
    /// After the vote page opens, the account is polled until its history shows a vote newer than
    /// the one known before, for at most ten minutes. Sign-out or a new watch ends it.
    /// </summary>
    private async Task WatchVoteConfirmationAsync()
    {
        // Starting a watch cancels the one before it. The new source also cancels itself after ten
        // minutes.
        _voteConfirmationCts?.Cancel();
        var cancellation = _voteConfirmationCts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        // The newest known xtremetop100 vote time is taken before polling; with no account summary
        // the whole expression is null.
        var previousVote = AccountSummary?.LatestVotes
            .Where(vote => string.Equals(vote.Website, "xtremetop100", StringComparison.OrdinalIgnoreCase))
            .Max(vote => vote.CreatedAtUtc);
        try
        {
            while (true)
            {
                // Each round waits first, so the earliest check comes twenty seconds after the
                // watch starts. Cancellation during the wait ends the loop through
                // OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(20), cancellation.Token);
                var account = await ReloadAccountSummaryAsync();
                // A null reload does not end the watch; the loop simply waits for the next round.
                if (account is not null && VoteConfirmationPolicy.HasNewVote(account, previousVote))
                {
                    AddLog("xtremetop100 vote confirmed.");
                    TrackRemoteEvent("vote.confirm", "completed", "info", "xtremetop100 vote confirmed.");
                    ShowSuccessToast("Vote Confirmed", $"Thank you for voting. {VoteRewardText} was added to your account.");
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure ends the watch after logging, with no retry.
            AddLog("Vote confirmation check failed: " + ex.Message);
        }
    }

    private async Task SafeRefreshDailyRewardsAsync(string context)
    {
        // Without a signed-in session and a token nothing is requested and the current summary
        // stays.
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            DailyRewardsSummary = await _classicApiService.GetDailyRewardsSummaryAsync(_settings, _classicAccessToken);
            // A null summary or reward list becomes an empty list, so the day list is cleared
            // rather than left stale.
            var dailyDays = DailyRewardsSummary?.Rewards?.ToList() ?? [];
            // Affordability is applied to the days before they replace the bound collection.
            ApplyDailyRewardAffordabilityState(dailyDays);
            ReplaceCollection(DailyRewardDays, dailyDays);
        }
        catch (Exception ex)
        {
            // The context names the caller, e.g. "Wheel spin" gives "Wheel spin daily reward
            // refresh failed: ...".
            AddLog($"{context} daily reward refresh failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The server picks the reward; the wheel then runs onto the matching segment before the
    /// result, the wheel status, the account and the stash are shown.
    /// </summary>
    private async Task SpinWheelAsync()
    {
        if (!CanSpinWheel || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            IsWheelSpinning = true;
            WheelResultText = string.Empty;
            StatusHeadline = "Spinning the wheel...";
            TrackRemoteEvent("wheel.spin", "clicked", "info", "Wheel spin requested.");
            var result = await _classicApiService.SpinWheelAsync(_settings, _classicAccessToken);
            // The animation is awaited before the result text is set, so the reward appears only
            // once the wheel stops on its segment.
            await AnimateWheelSegmentsAsync(ResolveWinningWheelSegmentIndex(result));
            // An amount below 1 is shown as 1, so 0 reads "x1", and 2500 reads "x2,500" in a
            // culture that groups with commas.
            WheelResultText = $"{result.RewardName} x{Math.Max(1, result.RewardAmount):N0}";
            AddLog("Wheel reward: " + WheelResultText);
            TrackRemoteEvent("wheel.spin", "completed", "info", "Wheel reward: " + WheelResultText, false,
                ("itemId", result.RewardItemId),
                ("amount", result.RewardAmount),
                ("jackpot", result.WasJackpot));
            ShowSuccessToast(
                result.WasJackpot ? "Wheel Jackpot" : "Wheel Reward",
                WheelResultText,
                result.RewardIconUrl,
                [BuildToastItemPreview(result.RewardName, result.RewardIconUrl, Math.Max(1, result.RewardAmount), result.RewardItemId)]);
            // A null wheel summary from the server keeps the previous one.
            WheelSummary = await _classicApiService.GetWheelSummaryAsync(_settings, _classicAccessToken) ?? WheelSummary;
            await SafeRefreshAccountSummaryAsync("Wheel spin");
            await RefreshStashAsync();
        }
        catch (Exception ex)
        {
            // Clears highlights in case the failure came during or after the animation.
            ClearWheelHighlights();
            AddLog($"Wheel spin failed: {ex.Message}");
            TrackRemoteFailure("wheel.spin", ex, "Wheel spin failed.");
            ShowErrorToast("Wheel Spin Failed", ex.Message);
        }
        finally
        {
            IsWheelSpinning = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    private void SelectRewardsCategory(string? category)
    {
        if (string.IsNullOrWhiteSpace(category))
        {
            return;
        }

        // The key is trimmed and lower-cased, so " Votes " selects "votes".
        SelectedRewardsCategory = category.Trim().ToLowerInvariant();
        // The category flags and texts are computed from the key, so each is raised here.
        foreach (var name in new[] { nameof(IsRewardsCategoryOnlineTime), nameof(IsRewardsCategoryLevel), nameof(IsRewardsCategoryVotes), nameof(IsRewardsCategoryDonation), nameof(IsRewardsCategoryPromoCode), nameof(RewardsHeaderSubtitle), nameof(RewardsCategoryStatusText) })
        {
            OnPropertyChanged(name);
        }

        RefreshVisibleAccountRewards();
    }

    private async Task ClaimAccountRewardAsync(ClassicAccountRewardSummary? reward)
    {
        // A reward that is not claimable, already claimed or being sent is ignored. Because
        // IsSending is set before the first await, a second click during a running claim also
        // stops here.
        if (reward is null || !reward.Claimable || reward.Claimed || reward.IsSending || !IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            reward.IsSending = true;
            IsBusy = true;
            StatusHeadline = $"Claiming {reward.Name}...";
            TrackRemoteEvent("account-reward.claim", "clicked", "info", $"Account reward claim requested for {reward.Name}.", false, ("rewardId", reward.Id));
            // The claim sound plays before the server answers.
            UiSoundService.Shared.PlayRewardClaim();
            var message = await _classicApiService.ClaimAccountRewardAsync(_settings, _classicAccessToken, reward.Id);
            AddLog(message);
            TrackRemoteEvent("account-reward.claim", "completed", "info", message, false, ("rewardId", reward.Id));
            ShowSuccessToast(reward.Name, SummarizeAccountRewardItems(reward), reward.PrimaryItemIconUrl, BuildToastItemPreviews(reward.Items));
            // Rewards and stash are reloaded only after a successful claim.
            await SafeRefreshAccountRewardsAsync("Account reward");
            await RefreshStashAsync();
        }
        catch (Exception ex)
        {
            AddLog($"Account reward claim failed for {reward.Name}: {ex.Message}");
            TrackRemoteFailure("account-reward.claim", ex, $"Account reward claim failed for {reward.Name}.", ("rewardId", reward.Id));
            ShowErrorToast(reward.Name, ex.Message, reward.PrimaryItemIconUrl);
        }
        finally
        {
            // IsSending is cleared in finally, so a reward whose claim failed can be tried again.
            reward.IsSending = false;
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    private async Task RedeemPromoCodeAsync()
    {
        if (!CanRedeemPromoCode())
        {
            return;
        }

        // The code is trimmed once, and that value is what the server receives.
        var code = PromoCodeInput.Trim();
        try
        {
            IsRedeemingPromoCode = true;
            // The command state and button text are raised by hand around IsRedeemingPromoCode,
            // here and again in finally.
            RedeemPromoCodeCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(PromoRedeemButtonText));
            TrackRemoteEvent("promo.redeem", "clicked", "info", "Promo code redemption requested.");
            var redemption = await _classicApiService.RedeemPromoCodeAsync(_settings, _classicAccessToken!, code);
            ReplaceCollection(PromoRedemptionRewards, redemption.Rewards);
            // The server's details text is preferred; the built summary is used only when the
            // details are blank.
            PromoRedemptionStatusText = string.IsNullOrWhiteSpace(redemption.Details) ? SummarizePromoRewards(redemption) : redemption.Details;
            // The server answers without rewards for a code it did not honour.
            if (!redemption.Success)
            {
                // Throwing sends a refused code through the catch below. The input is cleared only
                // after success, so a refused code stays in the box to be corrected.
                throw new InvalidOperationException(PromoRedemptionStatusText);
            }

            PromoCodeInput = string.Empty;
            AddLog("Promo code redeemed: " + SummarizePromoRewards(redemption));
            TrackRemoteEvent("promo.redeem", "completed", "info", PromoRedemptionStatusText, false, ("rewards", redemption.Rewards.Count));
            ShowSuccessToast("Promo Code Redeemed", SummarizePromoRewards(redemption), redemption.Rewards.FirstOrDefault()?.IconUrl, BuildToastItemPreviews(redemption.Rewards));
            await SafeRefreshAccountSummaryAsync("Promo code");
            await RefreshStashAsync();
        }
        catch (Exception ex)
        {
            PromoRedemptionStatusText = ex.Message;
            AddLog("Promo code redemption failed: " + ex.Message);
            // Messages that IsPromoRedeemBlockedMessage recognises are tracked as blocked and
            // shown as a warning; all others are tracked and shown as failures.
            if (IsPromoRedeemBlockedMessage(ex.Message))
            {
                TrackRemoteEvent("promo.redeem", "blocked", "warning", ex.Message, true);
                ShowWarningToast("Promo Code", ex.Message);
            }
            else
            {
                TrackRemoteFailure("promo.redeem", ex, "Promo code redemption failed.");
                ShowErrorToast("Promo Code Failed", ex.Message);
            }
        }
        finally
        {
            IsRedeemingPromoCode = false;
            RedeemPromoCodeCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(PromoRedeemButtonText));
            OnPropertyChanged(nameof(PromoRedemptionSummaryText));
        }
    }

    /// <summary>
    /// Deletes the selected stash items one by one; the stash is reloaded whatever happened, so
    /// items deleted before a failure disappear too.
    /// </summary>
    private async Task DeleteSelectedStashAsync()
    {
        if (!CanDeleteSelectedStash || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        // The selection is captured once and reused for the loop, the counts and the toast
        // previews.
        var items = SelectedStashItems;
        try
        {
            IsBusy = true;
            IsDeletingStash = true;
            StatusHeadline = "Deleting selected stash items...";
            TrackRemoteEvent("stash.delete", "clicked", "info", "Stash delete requested.", false, ("selectedCount", items.Count));
            // Items are deleted one request at a time. The first failure stops the loop, leaving
            // the remaining items undeleted.
            foreach (var item in items)
            {
                AddLog(await _classicApiService.DeleteStashItemAsync(_settings, _classicAccessToken, item.Id));
            }

            TrackRemoteEvent("stash.delete", "completed", "info", "Selected stash items deleted.", false, ("selectedCount", items.Count));
            ShowInfoToast("Stash Deleted", $"Deleted {items.Count:N0} stash item(s).", "Assets/Modules/stash.png", BuildToastItemPreviews(items));
        }
        catch (Exception ex)
        {
            AddLog($"Stash delete failed: {ex.Message}");
            TrackRemoteFailure("stash.delete", ex, "Stash delete failed.", ("selectedCount", items.Count));
            ShowErrorToast("Stash Delete Failed", ex.Message, "Assets/Modules/stash.png");
        }
        finally
        {
            IsDeletingStash = false;
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }

        // Clears the selection in every case, so the next action starts from the reloaded stash
        // rather than from the old picks.
        ClearStashSelection();
        await RefreshStashAsync();
    }

    /// <summary>
    /// Sends the selected stash items to the selected character's in-game mailbox, one by one, in
    /// the same way as delete.
    /// </summary>
    private async Task SendSelectedStashAsync()
    {
        // A target character must be chosen as well as items; the pattern match binds it as role
        // for the rest of the method.
        if (!CanSendSelectedStash || SelectedStashRole is not { } role || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        var items = SelectedStashItems;
        try
        {
            IsBusy = true;
            IsSendingStash = true;
            StatusHeadline = $"Sending selected stash items to {role.Name}...";
            TrackRemoteEvent("stash.send", "clicked", "info", "Stash send requested.", false, ("selectedCount", items.Count), ("roleId", role.Id));
            foreach (var item in items)
            {
                // Each item goes in its own request to the same role id, and a failure stops the
                // rest, as with delete.
                AddLog(await _classicApiService.SendStashItemToRoleAsync(_settings, _classicAccessToken, item.Id, role.Id));
            }

            TrackRemoteEvent("stash.send", "completed", "info", "Selected stash items sent.", false, ("selectedCount", items.Count), ("roleId", role.Id));
            ShowSuccessToast("Stash Sent", $"Sent {items.Count:N0} item(s) to {role.Name}.", "Assets/Modules/courier-icon.png", BuildToastItemPreviews(items));
        }
        catch (Exception ex)
        {
            AddLog($"Stash send failed: {ex.Message}");
            TrackRemoteFailure("stash.send", ex, "Stash send failed.", ("selectedCount", items.Count), ("roleId", role.Id));
            ShowErrorToast("Stash Send Failed", ex.Message, "Assets/Modules/stash.png");
        }
        finally
        {
            IsSendingStash = false;
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }

        ClearStashSelection();
        await RefreshStashAsync();
    }

    /// <summary>
    /// The selected, previous and next Battle Pass cards and their arrows all follow the level.
    /// </summary>
    partial void OnSelectedBattlePassLevelChanged(int value)
    {
        OnPropertyChanged(nameof(SelectedBattlePassReward));
        OnPropertyChanged(nameof(PreviousBattlePassReward));
        OnPropertyChanged(nameof(NextBattlePassReward));
        OnPropertyChanged(nameof(CanShowPreviousBattlePassReward));
        OnPropertyChanged(nameof(CanShowNextBattlePassReward));
        ShowPreviousBattlePassRewardCommand.NotifyCanExecuteChanged();
        ShowNextBattlePassRewardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every new account summary, including null, updates the header balance display.
    /// </summary>
    partial void OnAccountSummaryChanged(ClassicAccountSummary? value) => UpdateHeaderBalancePresentation(value);
}
