/*
 * Pulls the signed-in account's stash, summary, shop catalog, battle pass, daily quests and
 * account rewards from the classic API service into the view model's observable collections, and
 * derives the display state shown from them. Each refresh first checks that the user is
 * authenticated and holds an access token, and the Safe-prefixed refreshes log failures instead of
 * throwing. Header balances animate toward new values through fire-and-forget loops. A
 * per-currency version counter lets a newer update stop an older animation still in flight.
 * Account reward claimability is computed before the visible reward list is filtered and sorted,
 * and the wheel, vote-cooldown and toast helpers turn server results into layout and timing for
 * the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.App.ViewModels;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using QuaviRia.Core.Utilities;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Path = System.IO.Path;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Reloads the stash while keeping the user's checked items, matched by Id across the reload.
    /// When signed out, or when the fetch fails, both stash collections are emptied so stale items
    /// are not shown. The finally block stamps _lastStashRefreshUtc after failed attempts as well
    /// as successful ones.
    /// </summary>
    private async Task RefreshStashAsync()
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            StashItems.Clear();
            VisibleStashItems.Clear();
            NotifyStashPropertiesChanged();
            return;
        }

        try
        {
            IsRefreshingStash = true;

            // The selection is captured before the fetch because the fetched items are separate
            // objects, so it is copied onto them by Id below.
            var preservedSelection = StashItems
                .Where(item => item.IsSelected)
                .Select(item => item.Id)
                .ToHashSet();

            var refreshedItems = await _classicApiService.GetStashItemsAsync(_settings, _classicAccessToken);
            foreach (var item in refreshedItems)
            {
                item.IsSelected = preservedSelection.Contains(item.Id);
            }

            // VisibleStashItems is derived from StashItems, so it can only be rebuilt after the
            // replace.
            ReplaceCollection(StashItems, refreshedItems);
            RefreshVisibleStashItems();
        }
        catch (Exception ex)
        {
            AddLog($"Stash refresh failed: {ex.Message}");
            StashItems.Clear();
            VisibleStashItems.Clear();
            NotifyStashPropertiesChanged();
        }
        finally
        {
            IsRefreshingStash = false;
            _lastStashRefreshUtc = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Returns null without any API call when signed out. A failure of the summary request reaches
    /// the caller. Only the profile-identity enrichment is caught, so the summary can still be
    /// applied without identity details.
    /// </summary>
    private async Task<ClassicAccountSummary?> ReloadAccountSummaryAsync(bool syncPresence = true)
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return null;
        }

        var refreshedAccount = await _classicApiService.GetAccountSummaryAsync(_settings, _classicAccessToken);
        try
        {
            var profileIdentity = await _classicApiService.GetProfileIdentityAsync(_settings, refreshedAccount.Username);
            ClassicApiService.ApplyProfileIdentity(refreshedAccount, profileIdentity);
        }
        catch (Exception profileIdentityException)
        {
            AddLog($"Profile identity refresh failed: {profileIdentityException.Message}");
        }

        // Assigned whether or not the identity step succeeded, and before the presence sync, so
        // the UI updates even if that sync is slow.
        AccountSummary = refreshedAccount;

        if (syncPresence)
        {
            await SyncPresenceSessionAsync(refreshedAccount.Username);
        }

        return refreshedAccount;
    }

    /// <summary>
    /// Never throws. RefreshDailyRewardActionStates runs only when the reload succeeded, so action
    /// states are never recomputed from a failed refresh.
    /// </summary>
    private async Task SafeRefreshAccountSummaryAsync(string context, bool syncPresence = true, bool showExpiredSessionToast = false)
    {
        try
        {
            await ReloadAccountSummaryAsync(syncPresence);
            RefreshDailyRewardActionStates();
        }
        catch (Exception ex)
        {
            AddLog($"{context} account refresh failed: {ex.Message}");
            // Callers whose balance just changed on the server ask for a visible notice, since
            // a refresh that fails there most often means the session has expired.
            if (showExpiredSessionToast)
            {
                ShowWarningToast(context, "Your balance could not be refreshed. If your session expired, sign in again.");
            }
        }
    }

    private async Task SafeRefreshShopCatalogAsync(string context)
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            // Keeps the quantities the user has already entered, keyed by item Id. GroupBy keeps
            // ToDictionary from throwing on duplicate Ids, and the first occurrence's quantity
            // wins.
            var requestedQuantities = FeaturedShopItems
                .GroupBy(item => item.Id)
                .ToDictionary(group => group.Key, group => group.First().RequestedQuantity);

            var shopItems = await _classicApiService.GetShopItemsAsync(_settings, _classicAccessToken);
            foreach (var shopItem in shopItems)
            {
                if (requestedQuantities.TryGetValue(shopItem.Id, out var requestedQuantity))
                {
                    shopItem.RequestedQuantity = requestedQuantity;
                }
            }

            // Subcategories are rebuilt from the new catalog before the visible items are
            // filtered, and dependent properties are notified last.
            ReplaceCollection(FeaturedShopItems, shopItems);
            RebuildShopSubcategories();
            RefreshVisibleShopItems();
            NotifyShopPropertiesChanged();
        }
        catch (Exception ex)
        {
            AddLog($"{context} shop refresh failed: {ex.Message}");
        }
    }

    private async Task SafeRefreshBattlePassAsync(string context)
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            // Both requests are started before any await, so they run concurrently. If either
            // fails, WhenAll throws into the catch, and neither the summary nor the rewards are
            // applied.
            var summaryTask = _classicApiService.GetBattlePassSummaryAsync(_settings, _classicAccessToken);
            var rewardsTask = _classicApiService.GetBattlePassRewardsAsync(_settings, _classicAccessToken);

            await Task.WhenAll(summaryTask, rewardsTask);

            // Awaiting the already-completed tasks only unwraps their results.
            BattlePassSummary = await summaryTask;
            ReplaceCollection(BattlePassRewards, await rewardsTask);
            RefreshBattlePassRewardStates();
        }
        catch (Exception ex)
        {
            AddLog($"{context} battle pass refresh failed: {ex.Message}");
        }
    }

    private async Task SafeRefreshDailyQuestsAsync(string context)
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            var dailyQuests = await _classicApiService.GetDailyQuestsAsync(_settings, _classicAccessToken);
            ReplaceCollection(DailyQuests, dailyQuests);
            NotifyDailyQuestPropertiesChanged();
        }
        catch (Exception ex)
        {
            AddLog($"{context} daily quest refresh failed: {ex.Message}");
        }
    }

    private async Task SafeRefreshAccountRewardsAsync(string context)
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            // Replacing AccountRewards must come before the state refresh, which reads the new
            // reward objects.
            var rewards = await _classicApiService.GetAccountRewardsAsync(_settings, _classicAccessToken);
            ReplaceCollection(AccountRewards, rewards);
            RefreshAccountRewardStates();
            RefreshVisibleAccountRewards();
        }
        catch (Exception ex)
        {
            AddLog($"{context} account reward refresh failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Targets are clamped to zero, and a null summary yields zeros. The first update, or any
    /// update with a null summary, snaps the values without animation and clears the glow states.
    /// The initialized flag becomes true only when a summary is present, so after a sign-out the
    /// next sign-in snaps again.
    /// </summary>
    private void UpdateHeaderBalancePresentation(ClassicAccountSummary? summary)
    {
        var bloodLumenTarget = Math.Max(0d, summary?.BloodLumen ?? 0d);
        var lumenTarget = Math.Max(0d, summary?.Lumen ?? 0d);
        var goldTarget = Math.Max(0d, summary?.Gold ?? 0d);
        var pvpEventTokensTarget = Math.Max(0d, summary?.PvpEventTokens ?? 0d);

        if (!_headerBalancesInitialized || summary is null)
        {
            _headerBalancesInitialized = summary is not null;
            BloodLumenBalanceAnimationState = string.Empty;
            LumenBalanceAnimationState = string.Empty;
            GoldBalanceAnimationState = string.Empty;
            PvpTokensAnimationState = string.Empty;
            AnimatedBloodLumenBalance = bloodLumenTarget;
            AnimatedLumenBalance = lumenTarget;
            AnimatedGoldBalance = goldTarget;
            AnimatedPvpTokensBalance = pvpEventTokensTarget;
            return;
        }

        // The version argument is pre-incremented before the call, and the getter lambda reads the
        // live field. Any animation already running for this currency sees a mismatch at its next
        // check and stops.
        AnimateHeaderBalance(
            AnimatedBloodLumenBalance,
            bloodLumenTarget,
            value => AnimatedBloodLumenBalance = value,
            state => BloodLumenBalanceAnimationState = state,
            () => _bloodLumenBalanceAnimationVersion,
            ++_bloodLumenBalanceAnimationVersion);
        AnimateHeaderBalance(
            AnimatedLumenBalance,
            lumenTarget,
            value => AnimatedLumenBalance = value,
            state => LumenBalanceAnimationState = state,
            () => _lumenBalanceAnimationVersion,
            ++_lumenBalanceAnimationVersion);
        AnimateHeaderBalance(
            AnimatedGoldBalance,
            goldTarget,
            value => AnimatedGoldBalance = value,
            state => GoldBalanceAnimationState = state,
            () => _goldBalanceAnimationVersion,
            ++_goldBalanceAnimationVersion);
        AnimateHeaderBalance(
            AnimatedPvpTokensBalance,
            pvpEventTokensTarget,
            value => AnimatedPvpTokensBalance = value,
            state => PvpTokensAnimationState = state,
            () => _pvpTokensAnimationVersion,
            ++_pvpTokensAnimationVersion);
    }

    /// <summary>
    /// Runs as async void, so callers continue immediately. Example: 50 to 250 gives a delta of
    /// 200, which is "gain-medium", 800 ms, and a delay of max(16, 800/24=33) = 33 ms. At step 12,
    /// progress is 0.5, the cubic ease-out gives 0.875, and the value is 225. At the end it lands
    /// on 250, and the glow clears after 3500 ms if no newer update has taken over.
    /// </summary>
    private async void AnimateHeaderBalance(
        double currentValue,
        double targetValue,
        Action<double> applyValue,
        Action<string> applyState,
        Func<int> getVersion,
        int version)
    {
        // Differences below 0.01 are snapped and the glow state is cleared, with no animation.
        if (Math.Abs(targetValue - currentValue) < 0.01)
        {
            applyValue(targetValue);
            applyState(string.Empty);
            return;
        }

        var delta = targetValue - currentValue;
        var state = BuildBalanceAnimationState(delta);
        applyState(state);

        const int steps = 24;
        var durationMs = GetBalanceAnimationDurationMs(delta);
        // Integer division sets the frame delay. For example, 400/24 gives 16 and 600/24 gives 25,
        // with 16 ms as the floor.
        var delayMs = Math.Max(16, durationMs / steps);
        for (var step = 1; step <= steps; step++)
        {
            if (getVersion() != version)
            {
                return;
            }

            var progress = step / (double)steps;
            // Cubic ease-out: early steps cover most of the distance, and later steps slow down
            // near the target.
            var eased = 1 - Math.Pow(1 - progress, 3);
            var animatedValue = currentValue + ((targetValue - currentValue) * eased);

            applyValue(animatedValue);
            await Task.Delay(delayMs);
        }

        // Re-checked after the last delay so a superseded animation does not overwrite the newer
        // update's value.
        if (getVersion() != version)
        {
            return;
        }

        applyValue(targetValue);
        await Task.Delay(GetBalanceGlowDurationMs(state));
        // The glow is cleared only if this animation is still current, because a newer update owns
        // the state otherwise.
        if (getVersion() == version)
        {
            applyState(string.Empty);
        }
    }

    /// <summary>
    /// Bands are below 100 for small, below 1000 for medium, and otherwise large. For example, a
    /// delta of -250 gives "loss-medium".
    /// </summary>
    private static string BuildBalanceAnimationState(double delta)
    {
        var magnitude = Math.Abs(delta);
        if (magnitude < 0.01)
        {
            return string.Empty;
        }

        var magnitudeBand = magnitude < 100
            ? "small"
            : magnitude < 1000
                ? "medium"
                : "large";

        return delta > 0
            ? $"gain-{magnitudeBand}"
            : $"loss-{magnitudeBand}";
    }

    /// <summary>
    /// Magnitudes below 10, 100 and 1000 map to 400, 600 and 800 ms, and anything larger gets 1200
    /// ms.
    /// </summary>
    private static int GetBalanceAnimationDurationMs(double delta)
    {
        var magnitude = Math.Abs(delta);
        if (magnitude < 10)
        {
            return 400;
        }

        if (magnitude < 100)
        {
            return 600;
        }

        if (magnitude < 1000)
        {
            return 800;
        }

        return 1200;
    }

    /// <summary>
    /// Reads the band from the state's suffix. "large", and any other suffix, gets 4000 ms.
    /// </summary>
    private static int GetBalanceGlowDurationMs(string state)
    {
        if (state.EndsWith("small", StringComparison.OrdinalIgnoreCase))
        {
            return 3000;
        }

        if (state.EndsWith("medium", StringComparison.OrdinalIgnoreCase))
        {
            return 3500;
        }

        return 4000;
    }

    /// <summary>
    /// Prefers a logged-in role, then the most recent login with a missing time counted as
    /// earliest, then the highest effective level. Returns null when there are no roles.
    /// </summary>
    private static ClassicRoleSummary? ResolvePresenceSessionRole(ClassicAccountSummary? account)
    {
        if (account?.Roles is not { Count: > 0 })
        {
            return null;
        }

        return account.Roles
            .OrderByDescending(role => role.IsLogged)
            .ThenByDescending(role => role.LastLoginAtUtc ?? DateTimeOffset.MinValue)
            .ThenByDescending(GetEffectiveRoleLevel)
            .FirstOrDefault();
    }

    /// <summary>
    /// Recomputes Claimable and the reason text for every reward from AccountSummary. Both are
    /// reset first, so claimed rewards and unknown category keys end up not claimable with an empty
    /// reason.
    /// </summary>
    private void RefreshAccountRewardStates()
    {
        var highestRoleLevel = GetHighestRewardLevel(AccountSummary);
        var totalVotes = Math.Max(0, AccountSummary?.MonthlyVotes ?? 0);
        var totalDonated = Math.Max(0d, AccountSummary?.MonthlyDonatedBloodLumen ?? 0d);

        foreach (var reward in AccountRewards)
        {
            reward.Claimable = false;
            reward.NotClaimableReason = string.Empty;

            if (reward.Claimed)
            {
                continue;
            }

            switch (reward.CategoryKey)
            {
                case "online_time":
                {
                    // Online hours are truncated to whole hours. For example, a condition of 50
                    // with 47.9 online hours gives 47, so the text reads "3h more to unlock".
                    var remainingHours = Math.Max(0, reward.ConditionValue - (int)(AccountSummary?.OnlineHours ?? 0));
                    reward.Claimable = remainingHours <= 0;
                    if (!reward.Claimable)
                    {
                        reward.NotClaimableReason = $"{remainingHours:N0}h more to unlock";
                    }

                    break;
                }
                case "level":
                {
                    var requiredLevel = Math.Max(0, reward.ConditionValue);
                    // A name containing "Asc" adds 150 to the requirement. For example, a
                    // condition of 20 is compared as 170 against the highest effective role level.
                    if (reward.Name.Contains("Asc", StringComparison.OrdinalIgnoreCase))
                    {
                        requiredLevel += 150;
                    }

                    var remainingLevels = Math.Max(0, requiredLevel - highestRoleLevel);
                    reward.Claimable = remainingLevels <= 0;
                    if (!reward.Claimable)
                    {
                        reward.NotClaimableReason = $"{remainingLevels:N0} levels to unlock";
                    }

                    break;
                }
                case "votes":
                {
                    var remainingVotes = Math.Max(0, reward.ConditionValue - totalVotes);
                    reward.Claimable = remainingVotes <= 0;
                    if (!reward.Claimable)
                    {
                        reward.NotClaimableReason = $"{remainingVotes:N0} votes to unlock";
                    }

                    break;
                }
                case "donation":
                {
                    var requiredDonation = GetDonationRewardThreshold(reward.ConditionValue);
                    // The donated total is floored first. For example, 399.7 against a 400
                    // threshold leaves 1 remaining.
                    var remainingDonation = Math.Max(0, requiredDonation - (int)Math.Floor(totalDonated));
                    reward.Claimable = remainingDonation <= 0;
                    if (!reward.Claimable)
                    {
                        reward.NotClaimableReason = $"{remainingDonation:N0} Blood Lumen to unlock";
                    }

                    break;
                }
            }
        }

        RefreshVisibleAccountRewards();
    }

    /// <summary>
    /// The promo-code category shows no rewards. Other categories filter on
    /// SelectedRewardsCategory, ignoring case. Sorting puts unclaimed before claimed, claimable
    /// before locked, then lower conditions first, then names A to Z.
    /// </summary>
    private void RefreshVisibleAccountRewards()
    {
        IEnumerable<ClassicAccountRewardSummary> filteredRewards = AccountRewards;
        if (!IsRewardsCategoryPromoCode)
        {
            filteredRewards = filteredRewards.Where(reward => string.Equals(reward.CategoryKey, SelectedRewardsCategory, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            filteredRewards = Array.Empty<ClassicAccountRewardSummary>();
        }

        filteredRewards = filteredRewards
            .OrderBy(reward => reward.Claimed ? 1 : 0)
            .ThenBy(reward => reward.Claimable ? 0 : 1)
            .ThenBy(reward => reward.ConditionValue)
            .ThenBy(reward => reward.Name, StringComparer.OrdinalIgnoreCase);

        ReplaceCollection(VisibleAccountRewards, filteredRewards);
        // These computed properties depend on the rewards list and are not raised automatically by
        // the replace.
        OnPropertyChanged(nameof(AccountRewardsClaimableCount));
        OnPropertyChanged(nameof(HasRewardsTabBadge));
        OnPropertyChanged(nameof(HasVisibleAccountRewards));
        OnPropertyChanged(nameof(RewardsEmptyStateText));
    }

    /// <summary>
    /// Condition values 1 to 4 map to thresholds of 200 to 800. Any other value is used as-is, with
    /// negatives clamped to 0, so 5 means 5.
    /// </summary>
    private static int GetDonationRewardThreshold(int conditionValue)
    {
        return conditionValue switch
        {
            1 => 200,
            2 => 400,
            3 => 600,
            4 => 800,
            _ => Math.Max(0, conditionValue)
        };
    }

    /// <summary>
    /// Returns the largest effective level across all roles, or 0 when the account or its roles are
    /// missing.
    /// </summary>
    private static int GetHighestRewardLevel(ClassicAccountSummary? summary)
    {
        if (summary?.Roles is not { Count: > 0 })
        {
            return 0;
        }

        return summary.Roles.Select(GetEffectiveRoleLevel).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Shows "0" without a role. Otherwise it shows the level, with negatives shown as 0 and
    /// "Ascended " prefixed when that flag is set.
    /// </summary>
    private static string GetHighestRewardDisplayText(ClassicAccountSummary? summary)
    {
        var highestRole = GetHighestLevelRole(summary);
        if (highestRole is null)
        {
            return "0";
        }

        return highestRole.Ascended
            ? $"Ascended {Math.Max(0, highestRole.Level):N0}"
            : $"{Math.Max(0, highestRole.Level):N0}";
    }

    /// <summary>
    /// Places the segments evenly on a circle of radius 92 around point (176, 176), starting at the
    /// top and running clockwise because canvas y grows downward. Subtracting half the node size
    /// centres each node on the circle. With 4 segments, index 0 sits at (147, 55) and index 1 at
    /// (239, 147). Highlights are cleared too.
    /// </summary>
    private void ApplyWheelSegmentLayout()
    {
        if (WheelSegments.Count == 0)
        {
            return;
        }

        const double center = 176;
        const double nodeSize = 58;
        const double radius = 92;

        for (var index = 0; index < WheelSegments.Count; index++)
        {
            var angle = (-90d + ((360d * index) / WheelSegments.Count)) * Math.PI / 180d;
            var segment = WheelSegments[index];
            segment.CanvasLeft = center + (Math.Cos(angle) * radius) - (nodeSize / 2);
            segment.CanvasTop = center + (Math.Sin(angle) * radius) - (nodeSize / 2);
            segment.IsHighlighted = false;
            segment.IsWinning = false;
        }
    }

    private void ClearWheelHighlights()
    {
        foreach (var segment in WheelSegments)
        {
            segment.IsHighlighted = false;
            segment.IsWinning = false;
        }
    }

    /// <summary>
    /// An exact item-and-amount match wins. Otherwise the first segment with the same item is used,
    /// and -1 means no segment matches.
    /// </summary>
    private int ResolveWinningWheelSegmentIndex(ClassicWheelSpinResultSummary result)
    {
        var matchingByItemAndAmount = WheelSegments
            .Select((segment, index) => new { segment, index })
            .FirstOrDefault(entry => entry.segment.ItemId == result.RewardItemId && entry.segment.Amount == result.RewardAmount);
        if (matchingByItemAndAmount is not null)
        {
            return matchingByItemAndAmount.index;
        }

        var matchingByReward = WheelSegments
            .Select((segment, index) => new { segment, index })
            .FirstOrDefault(entry => entry.segment.ItemId == result.RewardItemId);
        return matchingByReward?.index ?? -1;
    }

    /// <summary>
    /// Indexes out of range, including -1, skip the animation. The inclusive loop runs totalSteps+1
    /// frames, and the last active index equals winnerIndex after three full laps. For example, 8
    /// segments and winner 5 give totalSteps 29 and a final frame of 29 % 8 = 5.
    /// </summary>
    private async Task AnimateWheelSegmentsAsync(int winnerIndex)
    {
        if (winnerIndex < 0 || winnerIndex >= WheelSegments.Count)
        {
            return;
        }

        ClearWheelHighlights();

        var totalSteps = WheelSegments.Count * 3 + winnerIndex;
        for (var step = 0; step <= totalSteps; step++)
        {
            var activeIndex = step % WheelSegments.Count;

            for (var index = 0; index < WheelSegments.Count; index++)
            {
                WheelSegments[index].IsHighlighted = index == activeIndex;
                WheelSegments[index].IsWinning = false;
            }

            // The first 6 frames take 34 ms, frames from totalSteps-count-1 onward take 132 ms,
            // and the rest take 52 ms. With 8 segments and winner 5, frames 20 to 29 are slow. The
            // early-frame check comes first, so the opening frames stay fast even on small wheels.
            var nearFinalStep = totalSteps - WheelSegments.Count - 1;
            var delayMs = step < 6
                ? 34
                : step >= nearFinalStep
                    ? 132
                    : 52;

            await Task.Delay(delayMs);
        }

        // Three 118 ms pulses keep the winner highlighted and toggle IsWinning on, off, on. The
        // loop after them leaves the winner both highlighted and winning.
        for (var pulse = 0; pulse < 3; pulse++)
        {
            for (var index = 0; index < WheelSegments.Count; index++)
            {
                WheelSegments[index].IsHighlighted = index == winnerIndex;
                WheelSegments[index].IsWinning = pulse % 2 == 0 && index == winnerIndex;
            }

            await Task.Delay(118);
        }

        for (var index = 0; index < WheelSegments.Count; index++)
        {
            WheelSegments[index].IsHighlighted = index == winnerIndex;
            WheelSegments[index].IsWinning = index == winnerIndex;
        }
    }

    /// <summary>
    /// Both order forms return to an amount and price of 1, a blank name and non-anonymous.
    /// </summary>
    private void ResetMarketForms()
    {
        SellOrderAmount = 1;
        SellOrderPrice = 1;
        SellOrderName = string.Empty;
        SellOrderAnonymous = false;

        BuyOrderAmount = 1;
        BuyOrderPrice = 1;
        BuyOrderName = string.Empty;
        BuyOrderAnonymous = false;
    }

    /// <summary>
    /// Finds the newest vote for the site, ignoring case, and adds a 12-hour cooldown. Returns zero
    /// when there is no vote or the cooldown has passed.
    /// </summary>
    private TimeSpan GetVoteCooldownRemaining(string website)
    {
        var voteCreatedAt = AccountSummary?.LatestVotes
            .Where(vote => string.Equals(vote.Website, website, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(vote => vote.CreatedAtUtc)
            .FirstOrDefault()
            ?.CreatedAtUtc;

        if (voteCreatedAt is null)
        {
            return TimeSpan.Zero;
        }

        var remaining = voteCreatedAt.Value.AddHours(12) - DateTimeOffset.UtcNow;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Uses local time, and Friday, Saturday and Sunday all count.
    /// </summary>
    private static bool IsVoteWeekend()
    {
        var dayOfWeek = DateTimeOffset.Now.DayOfWeek;
        return dayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday or DayOfWeek.Friday;
    }

    /// <summary>
    /// Durations of zero or less read "ready". An hour or more shows truncated hours and minutes,
    /// for example 90 minutes gives "1h 30m". Under an hour shows at least one minute, so 30
    /// seconds gives "1m".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            return "ready";
        }

        if (duration.TotalHours >= 1)
        {
            return $"{(int)duration.TotalHours}h {duration.Minutes}m";
        }

        return $"{Math.Max(1, duration.Minutes)}m";
    }

    /// <summary>
    /// Queues a toast with the Success label and fixed green colours, passing the optional icon and
    /// item previews through unchanged.
    /// </summary>
    private void ShowSuccessToast(
        string title,
        string message,
        string? iconSource = null,
        IEnumerable<LauncherToastItemPreview>? itemPreviews = null)
    {
        EnqueueToast(
            kindLabel: "Success",
            title: title,
            message: message,
            iconSource: iconSource,
            backgroundColor: "#173326",
            borderColor: "#5FD19B",
            itemPreviews: itemPreviews);
    }
}
