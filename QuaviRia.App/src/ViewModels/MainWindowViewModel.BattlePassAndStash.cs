/*
 * Handles the launcher's user actions for market orders, Battle Pass XP purchases and reward
 * claims, daily quest claims, promo code gating, and stash selection, stacking and splitting. Most
 * async actions follow the same shape. They check the session and capability flags, set IsBusy and
 * StatusHeadline, and track a "clicked" remote event. They then call _classicApiService with
 * _settings and _classicAccessToken, log and track "completed", show a toast and refresh the
 * affected data. Failures are logged, tracked and shown as error toasts. A finally block always
 * clears IsBusy and puts the ready headline back, so guard returns placed before the try leave the
 * busy state untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.App.Services;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using Path = System.IO.Path;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Dispatches a clicked order row: an order with CanCancel set is cancelled, any other order is
    /// matched, and a null row does nothing.
    /// </summary>
    private async Task HandleMarketOrderAsync(ClassicMarketOrderSummary? order)
    {
        if (order is null)
        {
            return;
        }

        if (order.CanCancel)
        {
            await CancelMarketOrderAsync(order);
            return;
        }

        await MatchMarketOrderAsync(order);
    }

    /// <summary>
    /// Posts a buy or sell order after the session guard, then refreshes realm status; amount and
    /// price are clamped so neither can reach the server below 1.
    /// </summary>
    private async Task SubmitMarketOrderAsync(string type, int amount, int price, string name, bool anonymous, bool preserveMode = false)
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            AddLog("Market action blocked because no launcher account session is active.");
            return;
        }

        // Example: amount 0 and price -5 are sent as amount 1 and price 1, and the tracked and
        // logged values use the clamped numbers.
        amount = Math.Max(1, amount);
        price = Math.Max(1, price);

        try
        {
            IsBusy = true;
            // Only "sell" in any casing gets the sell headline; every other type string shows the
            // buy text.
            StatusHeadline = string.Equals(type, "sell", StringComparison.OrdinalIgnoreCase) ? "Posting sell order..." : "Posting buy order...";
            TrackRemoteEvent("market.order", "clicked", "info", $"Submitting {type} order.", properties:
            [
                ("type", type),
                ("amount", amount),
                ("price", price),
                ("anonymous", anonymous),
                ("preserveMode", preserveMode),
                ("name", name)
            ]);
            // If this call throws, control goes straight to the catch, so the form reset, mode
            // switch and realm refresh are all skipped.
            var result = await _classicApiService.CreateMarketOrderAsync(_settings, _classicAccessToken, amount, price, type, name, anonymous);
            AddLog(result.Message);
            TrackRemoteEvent("market.order", "completed", "info", result.Message, properties:
            [
                ("type", type),
                ("amount", amount),
                ("price", price),
                ("anonymous", anonymous)
            ]);
            // With preserveMode set, the form values and the current market mode stay as they are;
            // otherwise the forms are cleared and the view switches to the orders list.
            if (!preserveMode)
            {
                ResetMarketForms();
                SelectedMarketMode = "orders";
            }
            // The realm refresh runs inside the try, so a refresh failure is logged and tracked as
            // a market order failure even though the order was already posted.
            await RefreshRealmStatusAsync();
        }
        catch (Exception ex)
        {
            AddLog($"Market order failed: {ex.Message}");
            TrackRemoteFailure("market.order", ex, $"Market order failed for {type}.", properties:
            [
                ("type", type),
                ("amount", amount),
                ("price", price),
                ("anonymous", anonymous),
                ("name", name)
            ]);
        }
        finally
        {
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Buys one unit of Battle Pass XP and then reloads the account so balances are current. The
    /// guards run in order: session, a synced season summary, then CanPurchaseBattlePassXp, and
    /// each logs its own reason.
    /// </summary>
    private async Task PurchaseBattlePassXpAsync()
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            AddLog("Battle Pass XP purchase blocked because no launcher account session is active.");
            return;
        }

        if (BattlePassSummary is null)
        {
            AddLog("Battle Pass XP purchase blocked because the season has not synced yet.");
            return;
        }

        if (!CanPurchaseBattlePassXp)
        {
            AddLog("Battle Pass XP purchase blocked because there is not enough Blood Lumen.");
            return;
        }

        try
        {
            IsBusy = true;
            StatusHeadline = "Purchasing Battle Pass XP...";
            TrackRemoteEvent("battle-pass.purchase-xp", "clicked", "info", "Battle Pass XP purchase requested.", properties:
            [
                ("costBloodLumen", BattlePassSummary.BloodLumenCost),
                ("xpPerPurchase", BattlePassSummary.XpPerPurchase)
            ]);
            // The XP amount is read from the summary before the purchase, so the log and toast
            // report the pre-purchase XpPerPurchase, floored at 1 (a value of 0 is reported as 1).
            var purchasedXp = Math.Max(1, BattlePassSummary.XpPerPurchase);
            var status = await _classicApiService.PurchaseBattlePassXpAsync(_settings, _classicAccessToken, 1);
            // A null status from the service keeps the previous summary rather than clearing it.
            BattlePassSummary = status ?? BattlePassSummary;
            // The identity lookup uses the username from the freshly fetched account and is merged
            // in before AccountSummary is assigned, so the view never shows the account without
            // its profile identity.
            var refreshedAccount = await _classicApiService.GetAccountSummaryAsync(_settings, _classicAccessToken);
            var identity = await _classicApiService.GetProfileIdentityAsync(_settings, refreshedAccount.Username);
            ClassicApiService.ApplyProfileIdentity(refreshedAccount, identity);
            AccountSummary = refreshedAccount;
            AddLog($"Purchased {purchasedXp:N0} Battle Pass XP.");
            // The cost is read after the summary may have been replaced; a null summary falls back
            // to 10, and the result is floored at 1, so a cost of 0 is reported as 1.
            TrackRemoteEvent("battle-pass.purchase-xp", "completed", "info", $"Purchased {purchasedXp:N0} Battle Pass XP.", properties:
            [
                ("xpPurchased", purchasedXp),
                ("costBloodLumen", Math.Max(1, BattlePassSummary?.BloodLumenCost ?? 10))
            ]);
            ShowSuccessToast(
                "Battle Pass XP Added",
                $"{purchasedXp:N0} XP purchased for {Math.Max(1, BattlePassSummary?.BloodLumenCost ?? 10):N0} Blood Lumen.",
                "Assets/Modules/blood-lumen.png",
                [BuildToastItemPreview("Battle Pass XP", "Assets/Modules/blood-lumen.png", purchasedXp, 0)]);
        }
        catch (Exception ex)
        {
            AddLog($"Battle Pass XP purchase failed: {ex.Message}");
            TrackRemoteFailure("battle-pass.purchase-xp", ex, "Battle Pass XP purchase failed.");
            ShowErrorToast("Battle Pass XP Failed", ex.Message, "Assets/Modules/battle-pass.png");
        }
        finally
        {
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Claims a single level's reward. A null or unclaimable reward, or a missing session, returns
    /// silently with no log, and the claim sound plays before the server answers.
    /// </summary>
    private async Task ClaimBattlePassRewardAsync(ClassicBattlePassRewardSummary? reward)
    {
        if (reward is null || !reward.CanClaim || !IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusHeadline = $"Claiming Battle Pass reward for level {reward.Level}...";
            TrackRemoteEvent("battle-pass.claim", "clicked", "info", $"Battle Pass claim requested for level {reward.Level}.", properties:
            [
                ("level", reward.Level)
            ]);
            UiSoundService.Shared.PlayRewardClaim();
            var status = await _classicApiService.ClaimBattlePassRewardAsync(_settings, _classicAccessToken, reward.Level);
            // The server's returned status replaces the summary when present; null keeps the old
            // one.
            BattlePassSummary = status ?? BattlePassSummary;
            AddLog($"Claimed Battle Pass reward for level {reward.Level}.");
            TrackRemoteEvent("battle-pass.claim", "completed", "info", $"Claimed Battle Pass reward for level {reward.Level}.", properties:
            [
                ("level", reward.Level)
            ]);
            ShowSuccessToast(
                $"Battle Pass Level {reward.Level:N0}",
                SummarizeBattlePassRewardItems(reward),
                reward.PrimaryItemIconUrl,
                BuildToastItemPreviews(reward.Items));
            // The Battle Pass is re-synced and the stash reloaded only after the success toast, so
            // the toast content comes from the local reward, not the refreshed data.
            await SafeRefreshBattlePassAsync("Battle Pass reward");
            await RefreshStashAsync();
        }
        catch (Exception ex)
        {
            // Messages recognised as a blocked claim are treated as a warning rather than a
            // failure: they are tracked at warning level, the Battle Pass is re-synced, a warning
            // toast is shown, and the method returns early (finally still runs).
            if (IsBattlePassClaimBlockedMessage(ex.Message))
            {
                AddLog($"Battle Pass reward claim blocked for level {reward.Level}: {ex.Message}");
                TrackRemoteEvent("battle-pass.claim", "blocked", "warning", ex.Message, true, properties:
                [
                    ("level", reward.Level)
                ]);
                await SafeRefreshBattlePassAsync("Battle Pass reward blocked");
                ShowWarningToast($"Battle Pass Level {reward.Level:N0}", ex.Message, reward.PrimaryItemIconUrl);
                return;
            }

            AddLog($"Battle Pass reward claim failed for level {reward.Level}: {ex.Message}");
            TrackRemoteFailure("battle-pass.claim", ex, $"Battle Pass claim failed for level {reward.Level}.", properties:
            [
                ("level", reward.Level)
            ]);
            ShowErrorToast($"Battle Pass Level {reward.Level:N0}", ex.Message, reward.PrimaryItemIconUrl);
        }
        finally
        {
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Claims every unlocked reward in one server call. Before the call it takes a level-ordered
    /// snapshot of the locally claimable rewards, which is used only to build the toast preview.
    /// </summary>
    private async Task ClaimAllBattlePassRewardsAsync()
    {
        if (!CanClaimAllBattlePassRewards || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        var claimableRewards = BattlePassRewards
            .Where(reward => reward.CanClaim)
            .OrderBy(reward => reward.Level)
            .ToList();

        try
        {
            IsBusy = true;
            StatusHeadline = $"Claiming {claimableRewards.Count:N0} Battle Pass rewards...";
            TrackRemoteEvent("battle-pass.claim-all", "clicked", "info", $"Battle Pass claim-all requested for {claimableRewards.Count:N0} rewards.", properties:
            [
                ("claimableCount", claimableRewards.Count)
            ]);
            UiSoundService.Shared.PlayRewardClaim();
            var result = await _classicApiService.ClaimAllBattlePassRewardsAsync(_settings, _classicAccessToken);
            BattlePassSummary = result.Status ?? BattlePassSummary;

            // Only snapshot rewards whose level is in result.ClaimedLevels contribute; items are
            // merged by Id, Name and IconUrl with their amounts summed. Example: levels 3 and 5
            // each grant the same item with amounts 100 and 50, giving one entry of 150. A level
            // the server claimed but that is missing from the snapshot adds nothing.
            var claimedItems = claimableRewards
                .Where(reward => result.ClaimedLevels.Contains(reward.Level))
                .SelectMany(reward => reward.Items)
                .GroupBy(item => new { item.Id, item.Name, item.IconUrl })
                .Select(group => new ClassicBattlePassRewardItemSummary
                {
                    Id = group.Key.Id,
                    Name = group.Key.Name,
                    IconUrl = group.Key.IconUrl,
                    Amount = group.Sum(item => item.Amount)
                })
                .ToList();

            // The server message wins when present; otherwise a count-based fallback is logged.
            AddLog(string.IsNullOrWhiteSpace(result.Message)
                ? $"Claimed {result.ClaimedCount:N0} Battle Pass rewards."
                : result.Message);
            TrackRemoteEvent("battle-pass.claim-all", "completed", "info", $"Claimed {result.ClaimedCount:N0} Battle Pass rewards.", properties:
            [
                ("claimedCount", result.ClaimedCount)
            ]);
            // The server's ClaimedCount, not the snapshot size, picks the toast: zero gives an
            // info toast with the server message or a default text.
            if (result.ClaimedCount > 0)
            {
                // The toast icon is the first merged item's icon, falling back to the Battle Pass
                // module image when nothing was merged.
                ShowSuccessToast(
                    "Battle Pass Rewards Claimed",
                    $"{result.ClaimedCount:N0} unlocked reward(s) were sent to your stash.",
                    claimedItems.FirstOrDefault()?.IconUrl ?? "Assets/Modules/battle-pass.png",
                    BuildToastItemPreviews(claimedItems));
            }
            else
            {
                ShowInfoToast(
                    "Battle Pass",
                    string.IsNullOrWhiteSpace(result.Message) ? "No unlocked rewards are waiting to be claimed." : result.Message,
                    "Assets/Modules/battle-pass.png");
            }

            await SafeRefreshBattlePassAsync("Battle Pass claim all");
            await RefreshStashAsync();
        }
        catch (Exception ex)
        {
            AddLog($"Battle Pass claim-all failed: {ex.Message}");
            TrackRemoteFailure("battle-pass.claim-all", ex, "Battle Pass claim-all failed.");
            ShowErrorToast("Battle Pass Claim All Failed", ex.Message, "Assets/Modules/battle-pass.png");
        }
        finally
        {
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Claims a daily quest reward. Claimed, unclaimable or null quests and a missing session are
    /// ignored. The quest's own IsClaiming flag is set alongside IsBusy so the row can show
    /// progress, and finally clears it.
    /// </summary>
    private async Task ClaimDailyQuestAsync(ClassicDailyQuestSummary? quest)
    {
        if (quest is null || quest.Claimed || !quest.Claimable || !IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            IsBusy = true;
            quest.IsClaiming = true;
            StatusHeadline = $"Claiming {quest.Name}...";
            TrackRemoteEvent("daily-quest.claim", "clicked", "info", $"Daily quest claim requested for {quest.Name}.", properties:
            [
                ("questKey", quest.Key),
                ("questName", quest.Name)
            ]);
            UiSoundService.Shared.PlayRewardClaim();
            var result = await _classicApiService.ClaimDailyQuestAsync(_settings, _classicAccessToken, quest.Key);
            AddLog(result);
            TrackRemoteEvent("daily-quest.claim", "completed", "info", result, properties:
            [
                ("questKey", quest.Key),
                ("questName", quest.Name)
            ]);
            // The message floors the reward at 0, but the preview item passes the raw
            // RewardAmount. A "lumen" currency in any casing uses the fixed lumen icon; any other
            // currency uses the quest's icon.
            ShowSuccessToast(
                quest.Name,
                $"+{Math.Max(0, quest.RewardAmount):N0} {quest.CurrencyLabel} added from daily quests.",
                string.Equals(quest.RewardCurrency, "lumen", StringComparison.OrdinalIgnoreCase) ? "Assets/Modules/lumen.png" : quest.IconSource,
                [BuildToastItemPreview(quest.CurrencyLabel + " Reward", string.Equals(quest.RewardCurrency, "lumen", StringComparison.OrdinalIgnoreCase) ? "Assets/Modules/lumen.png" : quest.IconSource, quest.RewardAmount, 0)]);
            // The account summary and the quest list refresh concurrently, and both must finish
            // before finally clears the busy state.
            await Task.WhenAll(
                SafeRefreshAccountSummaryAsync("Daily quest"),
                SafeRefreshDailyQuestsAsync("Daily quest"));
        }
        catch (Exception ex)
        {
            AddLog($"Daily quest claim failed for {quest.Name}: {ex.Message}");
            TrackRemoteFailure("daily-quest.claim", ex, $"Daily quest claim failed for {quest.Name}.", properties:
            [
                ("questKey", quest.Key),
                ("questName", quest.Name)
            ]);
            ShowErrorToast(quest.Name, ex.Message, quest.IconSource);
        }
        finally
        {
            quest.IsClaiming = false;
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Claims only the oldest missed daily reward per call, and does nothing when none is missed.
    /// </summary>
    private async Task CatchUpOneDailyRewardAsync()
    {
        var reward = OldestMissedDailyReward;
        if (reward is not null)
        {
            await ClaimDailyRewardAsync(reward);
        }
    }

    /// <summary>
    /// All four conditions must hold; whitespace-only input counts as empty, and an in-progress
    /// redemption blocks another.
    /// </summary>
    private bool CanRedeemPromoCode()
    {
        return IsAuthenticated && !IsRedeemingPromoCode && !string.IsNullOrWhiteSpace(_classicAccessToken) && !string.IsNullOrWhiteSpace(PromoCodeInput);
    }

    /// <summary>
    /// Normalises the view key by trimming and lower-casing it, so " Items " becomes "items"; blank
    /// input leaves the current view unchanged.
    /// </summary>
    private void SelectStashView(string? view)
    {
        if (string.IsNullOrWhiteSpace(view))
        {
            return;
        }

        SelectedStashView = view.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Choosing a role closes the picker; a null role leaves both the selection and the picker as
    /// they were.
    /// </summary>
    private void SelectStashRole(ClassicRoleSummary? role)
    {
        if (role is null)
        {
            return;
        }

        SelectedStashRole = role;
        IsStashRolePickerOpen = false;
    }

    /// <summary>
    /// Flips an item's selection within the MaxStashSelection limit.
    /// </summary>
    private void ToggleStashItemSelection(ClassicStashItemSummary? item)
    {
        if (item is null)
        {
            return;
        }

        // Deselecting is always allowed; selecting is refused once the limit is reached. Example:
        // with a limit of 10 and 10 items selected, an 11th is refused with a log entry, but
        // unselecting one of the 10 works.
        if (!item.IsSelected && StashSelectedCount >= MaxStashSelection)
        {
            AddLog($"Stash selection is limited to {MaxStashSelection} items at once.");
            return;
        }

        item.IsSelected = !item.IsSelected;
        UiSoundService.Shared.PlayItemSelect();
        // Raised after the flip so counts and derived flags such as the stack and split
        // availability are recomputed from the new selection.
        NotifyStashPropertiesChanged();
    }

    /// <summary>
    /// Auto-stacks the whole stash with no selection needed. IsAutoStackingStash is set alongside
    /// IsBusy and cleared in finally, and the stash is reloaded only after success.
    /// </summary>
    private async Task AutoStackStashAsync()
    {
        if (!CanAutoStackStash || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            IsBusy = true;
            IsAutoStackingStash = true;
            StatusHeadline = "Auto-stacking stash items...";
            TrackRemoteEvent("stash.autostack", "clicked", "info", "Stash auto-stack requested.");
            var result = await _classicApiService.AutoStackStashItemsAsync(_settings, _classicAccessToken);
            AddLog(string.IsNullOrWhiteSpace(result.Message) ? "Stash auto-stacked." : result.Message);
            TrackRemoteEvent("stash.autostack", "completed", "info", string.IsNullOrWhiteSpace(result.Message) ? "Stash auto-stacked." : result.Message);
            // The summary text comes from SummarizeStashMutation with a fallback sentence, and the
            // icon comes from the first returned item, defaulting to the stash image.
            ShowInfoToast("Stash Auto Stack", SummarizeStashMutation(result, "Your stash stacks were cleaned up."), result.Items.FirstOrDefault()?.IconUrl ?? "Assets/Modules/stash.png", BuildToastItemPreviews(result.Items));
            await RefreshStashAsync();
        }
        catch (Exception ex)
        {
            AddLog($"Stash auto-stack failed: {ex.Message}");
            TrackRemoteFailure("stash.autostack", ex, "Stash auto-stack failed.");
            ShowErrorToast("Stash Auto Stack", ex.Message, "Assets/Modules/stash.png");
        }
        finally
        {
            IsAutoStackingStash = false;
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Stacks the currently selected items by sending their Ids. The tracked selectedCount is read
    /// again at each tracking call, so it shows the selection at that moment.
    /// </summary>
    private async Task StackSelectedStashAsync()
    {
        if (!CanStackSelectedStash || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            IsBusy = true;
            IsStackingStash = true;
            StatusHeadline = "Stacking selected stash items...";
            TrackRemoteEvent("stash.stack", "clicked", "info", "Stash stack requested.", properties:
            [
                ("selectedCount", StashSelectedCount)
            ]);
            // The Id array is built when the call is made, from whatever SelectedStashItems holds
            // then.
            var result = await _classicApiService.StackStashItemsAsync(_settings, _classicAccessToken, SelectedStashItems.Select(item => item.Id).ToArray());
            AddLog(string.IsNullOrWhiteSpace(result.Message) ? "Selected stash items stacked." : result.Message);
            TrackRemoteEvent("stash.stack", "completed", "info", string.IsNullOrWhiteSpace(result.Message) ? "Selected stash items stacked." : result.Message, properties:
            [
                ("selectedCount", StashSelectedCount)
            ]);
            ShowInfoToast("Stash Stacked", SummarizeStashMutation(result, "Selected stash items were stacked."), result.Items.FirstOrDefault()?.IconUrl ?? "Assets/Modules/stash.png", BuildToastItemPreviews(result.Items));
            await RefreshStashAsync();
        }
        catch (Exception ex)
        {
            AddLog($"Stash stack failed: {ex.Message}");
            TrackRemoteFailure("stash.stack", ex, "Stash stack failed.", properties:
            [
                ("selectedCount", StashSelectedCount)
            ]);
            ShowErrorToast("Stash Stack Failed", ex.Message, "Assets/Modules/stash.png");
        }
        finally
        {
            IsStackingStash = false;
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Splits the selected stacks; it mirrors the stack flow but calls the split endpoint and uses
    /// IsSplittingStash as its own progress flag.
    /// </summary>
    private async Task SplitSelectedStashAsync()
    {
        if (!CanSplitSelectedStash || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            IsBusy = true;
            IsSplittingStash = true;
            StatusHeadline = "Splitting selected stash stacks...";
            TrackRemoteEvent("stash.split", "clicked", "info", "Stash split requested.", properties:
            [
                ("selectedCount", StashSelectedCount)
            ]);
            var result = await _classicApiService.SplitStashItemsAsync(_settings, _classicAccessToken, SelectedStashItems.Select(item => item.Id).ToArray());
            AddLog(string.IsNullOrWhiteSpace(result.Message) ? "Selected stash items split." : result.Message);
            TrackRemoteEvent("stash.split", "completed", "info", string.IsNullOrWhiteSpace(result.Message) ? "Selected stash items split." : result.Message, properties:
            [
                ("selectedCount", StashSelectedCount)
            ]);
            ShowInfoToast("Stash Split", SummarizeStashMutation(result, "Selected stash items were split."), result.Items.FirstOrDefault()?.IconUrl ?? "Assets/Modules/stash.png", BuildToastItemPreviews(result.Items));
            // The stash is reloaded after a successful split so the new stacks and selection state
            // come from the server.
            await RefreshStashAsync();
        }
        catch (Exception ex)
        {
            AddLog($"Stash split failed: {ex.Message}");
            TrackRemoteFailure("stash.split", ex, "Stash split failed.", properties:
            [
                ("selectedCount", StashSelectedCount)
            ]);
            ShowErrorToast("Stash Split Failed", ex.Message, "Assets/Modules/stash.png");
        }
        finally
        {
            IsSplittingStash = false;
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }
}
