/*
 * Claims daily devotion rewards for the signed-in account, either as one automatic pass over the
 * days a claim plan picks or as a single day the user chooses. Both paths share the same guards
 * (busy flag, authentication, access token), hold IsBusy and StatusHeadline while they work, and
 * call the classic API service once per day. After claiming, they rebuild DailyRewardDays from the
 * returned summary and refresh the account, quests and stash. Exceptions are sorted by message
 * into blocked warnings or failures, and each is logged, tracked remotely and shown as a toast.
 */
using System.Text.Json;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.App.Services;
using QuaviRia.Core.Services;
using QuaviRia.Core.Models;
using System.Windows;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns without doing anything if busy, signed out, without a token, or if the plan has no
    /// days. It compares the cost of the whole plan with the balance. If the balance falls short,
    /// it keeps only today's claimable entry.
    /// </summary>
    private async Task TryAutoClaimDailyRewardsAsync()
    {
        if (IsBusy || !IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        // The days and their total cost come from DailyDevotionClaimPlan, and the loop below
        // claims whatever this list holds, in list order.
        var missedRewards = DailyDevotionClaimPlan.Build(DailyRewardDays);
        if (missedRewards.Count == 0)
        {
            return;
        }

        var missedDayCost = DailyDevotionClaimPlan.Cost(missedRewards);
        // Example: a plan costing 300 against a balance of 250 raises the warning and drops every
        // entry except a claimable today. If no such entry exists, the method returns after the
        // warning without claiming anything.
        if (AvailableBloodLumenBalance < missedDayCost)
        {
            var warningMessage = $"Missed days cost {missedDayCost:N0} Blood Lumen. Only today's free reward will be claimed.";
            AddLog($"Daily reward catch-up-all blocked: {warningMessage}");
            TrackRemoteEvent("daily-reward.catch-up-all", "blocked", "warning", warningMessage, true, new (string, object)[]
            {
                ("days", missedRewards.Count)
            });
            ShowWarningToast("Daily Devotion Catch-Up", warningMessage, "Assets/Modules/event-icon.png");
            missedRewards = missedRewards
                .Where(reward => reward.IsToday && reward.Claimable)
                .ToList();
            if (missedRewards.Count == 0)
            {
                return;
            }
        }

        try
        {
            // IsBusy is set inside the try so the finally block clears it even when a claim
            // throws. The guard at the top uses it to reject a second run that starts while this
            // one is in progress.
            IsBusy = true;
            StatusHeadline = "Claiming Daily Devotion rewards...";
            UiSoundService.Shared.PlayRewardClaim();

            // Each claim's response replaces the previous one, so only the last summary is kept.
            // Days other than today are sent with catchUp set. If a claim in the middle throws,
            // the summary is not assigned here, and the catch path reloads the rewards instead.
            var summary = DailyRewardsSummary;
            foreach (var reward in missedRewards)
            {
                summary = await _classicApiService.ClaimDailyRewardAsync(
                    _settings,
                    _classicAccessToken,
                    reward.Day,
                    catchUp: !reward.IsToday);
            }

            DailyRewardsSummary = summary;
            // A null summary or null Rewards gives an empty list, which empties DailyRewardDays.
            // Affordability state is applied before the collection is replaced, so the bound items
            // already carry it.
            var updatedRewards = DailyRewardsSummary?.Rewards?.ToList() ?? [];
            ApplyDailyRewardAffordabilityState(updatedRewards);
            ReplaceCollection(DailyRewardDays, updatedRewards);
            await SafeRefreshAccountSummaryAsync("Daily devotion catch-up", true);
            await SafeRefreshDailyQuestsAsync("Daily devotion catch-up");
            await RefreshStashAsync();
            AddLog($"Claimed {missedRewards.Count} daily rewards, including today when available.");
            // The preview items come from the planned entries, not from the server response. Items
            // are merged across days by Id, Name and IconUrl, and their Amount values are summed:
            // two days that each give 5 of the same item show one preview of 10.
            ShowSuccessToast(
                "Daily Devotion Catch-Up",
                $"Claimed {missedRewards.Count:N0} day(s) and sent the rewards to your stash.",
                "Assets/Modules/event-icon.png",
                BuildToastItemPreviews(missedRewards
                    .SelectMany(day => day.Items)
                    .GroupBy(item => new { item.Id, item.Name, item.IconUrl })
                    .Select(group => new ClassicDailyRewardItemSummary
                    {
                        Id = group.Key.Id,
                        Name = group.Key.Name,
                        IconUrl = group.Key.IconUrl,
                        Amount = group.Sum(item => item.Amount)
                    })));
        }
        catch (Exception exception)
        {
            // Blocked and failed outcomes are told apart only by the exception's message text.
            if (IsDailyRewardBlockedMessage(exception.Message))
            {
                AddLog($"Daily reward catch-up blocked: {exception.Message}");
                TrackRemoteEvent("daily-reward.catch-up-all", "blocked", "warning", exception.Message, true, new (string, object)[]
                {
                    ("days", missedRewards.Count)
                });
                await SafeRefreshAccountSummaryAsync("Daily devotion catch-up blocked", true);
                await SafeRefreshDailyRewardsAsync("Daily devotion catch-up blocked");
                ShowWarningToast("Daily Devotion Catch-Up", exception.Message, "Assets/Modules/event-icon.png");
            }
            else
            {
                AddLog($"Daily reward catch-up failed: {exception.Message}");
                TrackRemoteFailure("daily-reward.catch-up-all", exception, "Daily reward catch-up failed.", new (string, object)[]
                {
                    ("days", missedRewards.Count)
                });
                // Even a general failure refreshes the account and the reward list, because some
                // days may already have been claimed before the exception.
                await SafeRefreshAccountSummaryAsync("Daily devotion claim interrupted", true);
                await SafeRefreshDailyRewardsAsync("Daily devotion claim interrupted");
                ShowErrorToast("Daily Devotion Catch-Up", exception.Message, "Assets/Modules/event-icon.png");
            }
        }
        finally
        {
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Claims one day that the caller passes in. It does nothing for a null reward, while busy,
    /// when signed out or without a token, or for a day that is already claimed or neither
    /// claimable nor eligible for catch-up.
    /// </summary>
    private async Task ClaimDailyRewardAsync(ClassicDailyRewardDaySummary? reward)
    {
        if (IsBusy || reward is null || !IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        // Catch-up means past, unclaimed and not claimable. Example: IsPast true, Claimed false,
        // Claimable false gives catchUp; Claimable true gives a normal claim; a day that is not
        // past and not claimable returns at the next check.
        var catchUp = reward.IsPast && !reward.Claimed && !reward.Claimable;
        if (reward.Claimed || (!reward.Claimable && !catchUp))
        {
            return;
        }

        if (catchUp && !CanAffordDailyRewardCatchUp(reward))
        {
            // Math.Max keeps the stated need at least 1, so a CatchUpCost of 0 reads "Need 1".
            var blockedMessage = $"Insufficient Blood Lumen. Need {Math.Max(1, reward.CatchUpCost):N0}, have {AvailableBloodLumenBalance:N0}.";
            AddLog($"Daily reward catch-up blocked for day {reward.Day}: {blockedMessage}");
            TrackRemoteEvent("daily-reward.claim", "blocked", "warning", blockedMessage, true, new (string, object)[]
            {
                ("day", reward.Day),
                ("catchUp", true)
            });
            ShowWarningToast($"Daily Devotion Day {reward.Day:N0}", blockedMessage, reward.PrimaryItemIconUrl);
            return;
        }

        try
        {
            IsBusy = true;
            StatusHeadline = catchUp ? $"Catching up day {reward.Day}..." : $"Claiming day {reward.Day} reward...";
            TrackRemoteEvent(
                "daily-reward.claim",
                "clicked",
                "info",
                catchUp ? $"Daily reward catch-up requested for day {reward.Day}." : $"Daily reward claim requested for day {reward.Day}.",
                false,
                new (string, object)[]
                {
                    ("day", reward.Day),
                    ("catchUp", catchUp)
                });
            UiSoundService.Shared.PlayRewardClaim();
            // The single response replaces the summary directly and is then used to rebuild the
            // day list, as in the batch path.
            DailyRewardsSummary = await _classicApiService.ClaimDailyRewardAsync(_settings, _classicAccessToken, reward.Day, catchUp);
            var updatedRewards = DailyRewardsSummary?.Rewards?.ToList() ?? [];
            ApplyDailyRewardAffordabilityState(updatedRewards);
            ReplaceCollection(DailyRewardDays, updatedRewards);
            await SafeRefreshAccountSummaryAsync("Daily devotion", true);
            await SafeRefreshDailyQuestsAsync("Daily devotion");
            await RefreshStashAsync();
            AddLog(catchUp
                ? $"Caught up daily reward for day {reward.Day}."
                : $"Claimed daily reward for day {reward.Day}.");
            TrackRemoteEvent(
                "daily-reward.claim",
                "completed",
                "info",
                catchUp ? $"Caught up day {reward.Day}." : $"Claimed day {reward.Day}.",
                false,
                new (string, object)[]
                {
                    ("day", reward.Day),
                    ("catchUp", catchUp)
                });
            // The toast text and previews come from the reward object passed in, not from the
            // refreshed summary.
            ShowSuccessToast(
                catchUp ? $"Daily Devotion Day {reward.Day:N0} Caught Up" : $"Daily Devotion Day {reward.Day:N0}",
                SummarizeDailyRewardItems(reward),
                reward.PrimaryItemIconUrl,
                BuildToastItemPreviews(reward.Items));
        }
        catch (Exception exception)
        {
            if (IsDailyRewardBlockedMessage(exception.Message))
            {
                AddLog($"Daily reward action blocked for day {reward.Day}: {exception.Message}");
                TrackRemoteEvent(
                    "daily-reward.claim",
                    "blocked",
                    "warning",
                    exception.Message,
                    true,
                    new (string, object)[]
                    {
                        ("day", reward.Day),
                        ("catchUp", catchUp)
                    });
                await SafeRefreshAccountSummaryAsync("Daily devotion blocked", true);
                await SafeRefreshDailyRewardsAsync("Daily devotion blocked");
                ShowWarningToast($"Daily Devotion Day {reward.Day:N0}", exception.Message, reward.PrimaryItemIconUrl);
            }
            else
            {
                // Unlike the blocked branch, this branch does not refresh the account or the
                // reward list, so DailyRewardDays keeps its state from before the claim.
                AddLog($"Daily reward action failed for day {reward.Day}: {exception.Message}");
                TrackRemoteFailure("daily-reward.claim", exception, $"Daily reward failed for day {reward.Day}.", new (string, object)[]
                {
                    ("day", reward.Day),
                    ("catchUp", catchUp)
                });
                ShowErrorToast($"Daily Devotion Day {reward.Day:N0}", exception.Message, reward.PrimaryItemIconUrl);
            }
        }
        finally
        {
            // Runs on success, on failure and after blocked errors, so the launcher never stays
            // busy.
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }
}
