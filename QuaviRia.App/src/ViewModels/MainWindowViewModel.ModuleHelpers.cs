/*
 * Keeps reward, event and stash screens in step with the data already loaded into the view model:
 * it derives per-item flags, picks selections, filters lists and raises change notifications for
 * the computed properties that depend on them. Battle pass rewards get unlock and claim flags from
 * the summary's XP, then a selected level is fixed so that the previous and next lookups always
 * work from a valid index. Daily reward affordability comes from the floored currency balance. PvP
 * events and stash items are fetched or filtered into separate visible collections, with staleness
 * windows that limit refetching. Small static helpers normalize donation and offer choices, build
 * icon paths and classify server messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.Core.Models;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Recomputes every reward's flags from one snapshot of the summary, then announces the
    /// dependent properties and repairs the selection, because claim state and counts can change
    /// which level should stay selected.
    /// </summary>
    private void RefreshBattlePassRewardStates()
    {
        // A hash set is built only when levels are present, so an empty or missing list leaves it
        // null and every reward then reads as unclaimed.
        HashSet<int>? claimedLevels = BattlePassSummary?.ClaimedRewardLevels is { Count: > 0 } claimedRewards
            ? claimedRewards.ToHashSet()
            : null;
        // Negative XP is treated as zero. With no summary, each level costs 640 XP, and the Max(1,
        // …) keeps a zero or negative per-level value from making every level free.
        int totalXp = Math.Max(0, BattlePassSummary?.TotalXp ?? 0);
        int xpPerLevel = Math.Max(1, BattlePassSummary?.XpPerLevel ?? 640);

        foreach (ClassicBattlePassRewardSummary reward in BattlePassRewards)
        {
            // A reward without its own threshold gets one from its level: level 5 at 640 XP per
            // level needs (5 - 1) * 640 = 2560, and level 1 or below needs 0.
            int resolvedXpRequired = reward.XpRequired > 0
                ? reward.XpRequired
                : Math.Max(0, reward.Level - 1) * xpPerLevel;

            // The resolved threshold is written back, so later refreshes keep it even if the
            // per-level value changes. With 2000 total XP, the 2560 example above leaves 560
            // remaining and stays locked.
            reward.XpRequired = resolvedXpRequired;
            reward.RemainingXpToUnlock = Math.Max(0, resolvedXpRequired - totalXp);
            reward.IsUnlocked = totalXp >= resolvedXpRequired;
            reward.IsClaimed = claimedLevels?.Contains(reward.Level) ?? false;
            reward.CanClaim = reward.IsUnlocked && !reward.IsClaimed;
        }

        OnPropertyChanged(nameof(HasBattlePassRewards));
        OnPropertyChanged(nameof(ShowBattlePassEmptyState));
        OnPropertyChanged(nameof(BattlePassClaimableRewardsCount));
        OnPropertyChanged(nameof(BattlePassClaimableRewardsText));
        OnPropertyChanged(nameof(CanClaimAllBattlePassRewards));
        OnPropertyChanged(nameof(HasBattlePassTabBadge));
        OnPropertyChanged(nameof(BattlePassSeasonSubtitle));

        // Runs last so that the selection logic sees rewards whose flags are already updated.
        EnsureBattlePassSelection();
    }

    /// <summary>
    /// Returns the reward a given number of positions away from the resolved selection, for example
    /// -1 or +1 for its neighbours. It returns null when nothing can be resolved or the target
    /// falls outside the list.
    /// </summary>
    private ClassicBattlePassRewardSummary? GetBattlePassRewardByOffset(int offset)
    {
        int selectedIndex = ResolveSelectedBattlePassIndex();
        if (selectedIndex < 0)
        {
            return null;
        }

        int targetIndex = selectedIndex + offset;
        return targetIndex < 0 || targetIndex >= BattlePassRewards.Count
            ? null
            : BattlePassRewards[targetIndex];
    }

    /// <summary>
    /// Gives the list index of the selected level. When that level is absent, it falls back to the
    /// player's current level, then the nearest lower level, then the first higher one, then the
    /// first reward. It returns -1 only for an empty list.
    /// </summary>
    private int ResolveSelectedBattlePassIndex()
    {
        if (BattlePassRewards.Count == 0)
        {
            return -1;
        }

        var exactMatch = BattlePassRewards
            .Select((reward, index) => new { reward.Level, index })
            .FirstOrDefault(entry => entry.Level == SelectedBattlePassLevel);

        if (exactMatch is not null)
        {
            return exactMatch.index;
        }

        // Without a summary the first reward's level is preferred. For levels 1, 2, 5 and 6 with
        // current level 4, the lower-level search yields level 2 at index 1.
        int preferredLevel = Math.Max(1, BattlePassSummary?.CurrentLevel ?? BattlePassRewards[0].Level);
        ClassicBattlePassRewardSummary? fallback =
            BattlePassRewards.FirstOrDefault(reward => reward.Level == preferredLevel)
            ?? BattlePassRewards.LastOrDefault(reward => reward.Level < preferredLevel)
            ?? BattlePassRewards.FirstOrDefault(reward => reward.Level > preferredLevel)
            ?? BattlePassRewards[0];

        return BattlePassRewards.IndexOf(fallback);
    }

    /// <summary>
    /// Makes SelectedBattlePassLevel name an existing reward, using the same preference order as
    /// ResolveSelectedBattlePassIndex. An empty list resets the level to 0.
    /// </summary>
    private void EnsureBattlePassSelection()
    {
        if (BattlePassRewards.Count == 0)
        {
            if (SelectedBattlePassLevel != 0)
            {
                SelectedBattlePassLevel = 0;
            }
            else
            {
                // Assigning an equal value would not necessarily run the change handler, so it is
                // called directly to refresh selection-dependent state anyway.
                OnSelectedBattlePassLevelChanged(SelectedBattlePassLevel);
            }

            return;
        }

        int preferredLevel = Math.Max(1, BattlePassSummary?.CurrentLevel ?? BattlePassRewards[0].Level);
        ClassicBattlePassRewardSummary target =
            BattlePassRewards.FirstOrDefault(reward => reward.Level == SelectedBattlePassLevel)
            ?? BattlePassRewards.FirstOrDefault(reward => reward.Level == preferredLevel)
            ?? BattlePassRewards.LastOrDefault(reward => reward.Level <= preferredLevel)
            ?? BattlePassRewards.FirstOrDefault(reward => reward.Level >= preferredLevel)
            ?? BattlePassRewards[0];

        if (SelectedBattlePassLevel != target.Level)
        {
            SelectedBattlePassLevel = target.Level;
        }
        else
        {
            // The level is already correct, but the handler still runs so that flag changes from
            // the latest refresh reach the selection-dependent properties.
            OnSelectedBattlePassLevelChanged(SelectedBattlePassLevel);
        }
    }

    /// <summary>
    /// The fractional balance is floored and clamped at zero before any comparison: 12.9 becomes 12
    /// and -3 becomes 0.
    /// </summary>
    private int AvailableBloodLumenBalance => Math.Max(0, (int)Math.Floor(AccountSummary?.BloodLumen ?? 0d));
    private int ParsedDonationGameAmount => ParsePositiveWholeNumber(DonationGameAmountText);
    private int ParsedDonationAccountAmount => ParsePositiveWholeNumber(DonationAccountAmountText);

    /// <summary>
    /// Stricter than the stored flag: it is true only for a past, unclaimed day with a positive
    /// cost that the floored balance covers. A balance of 12 against a cost of 15 gives false.
    /// </summary>
    private bool CanAffordDailyRewardCatchUp(ClassicDailyRewardDaySummary reward)
    {
        return reward is not null &&
               !reward.Claimed &&
               reward.IsPast &&
               reward.CatchUpCost > 0 &&
               AvailableBloodLumenBalance >= reward.CatchUpCost;
    }

    /// <summary>
    /// Days that need no payment (upcoming, claimed or free) are marked affordable, so only past,
    /// unclaimed, costed days can ever read false here.
    /// </summary>
    private void ApplyDailyRewardAffordabilityState(IEnumerable<ClassicDailyRewardDaySummary> rewards)
    {
        foreach (ClassicDailyRewardDaySummary reward in rewards)
        {
            reward.CanAffordCatchUp = !reward.IsPast ||
                                      reward.Claimed ||
                                      reward.CatchUpCost <= 0 ||
                                      AvailableBloodLumenBalance >= reward.CatchUpCost;
        }
    }

    /// <summary>
    /// The flags are applied to a copied list, which is then handed back through ReplaceCollection.
    /// An empty list skips that step but still announces the daily reward properties.
    /// </summary>
    private void RefreshDailyRewardActionStates()
    {
        if (DailyRewardDays.Count == 0)
        {
            NotifyDailyRewardPropertiesChanged();
            return;
        }

        List<ClassicDailyRewardDaySummary> updatedRewards = DailyRewardDays.ToList();
        ApplyDailyRewardAffordabilityState(updatedRewards);
        ReplaceCollection(DailyRewardDays, updatedRewards);
    }

    /// <summary>
    /// Any text that is not a plain integer gives 0, and so do negatives: " 25 " becomes 25, while
    /// "-3", "2.5", null and values beyond Int32 all give 0.
    /// </summary>
    private static int ParsePositiveWholeNumber(string? value)
    {
        return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? Math.Max(0, parsed)
            : 0;
    }

    /// <summary>
    /// These normalizers accept one value, ignoring case and surrounding spaces, and map every
    /// other input, including null, to the alternative default.
    /// </summary>
    private static string NormalizeDonationMode(string? mode)
    {
        return string.Equals(mode?.Trim(), "transfer", StringComparison.OrdinalIgnoreCase)
            ? "transfer"
            : "purchase";
    }

    private static string NormalizeDonationDeliveryMethod(string? deliveryMethod)
    {
        return string.Equals(deliveryMethod?.Trim(), "in-game", StringComparison.OrdinalIgnoreCase)
            ? "in-game"
            : "in-website";
    }

    private static string NormalizeDonationFundingSource(string? preferredFundingSource)
    {
        return string.Equals(preferredFundingSource?.Trim(), "card", StringComparison.OrdinalIgnoreCase)
            ? "card"
            : "paypal";
    }

    private static string GetDonationChannelLabel(string? preferredFundingSource)
    {
        return NormalizeDonationFundingSource(preferredFundingSource) == "card"
            ? "Debit or Credit Card"
            : "PayPal";
    }

    private static string GetDonationCreditIconSource(string? deliveryMethod)
    {
        return NormalizeDonationDeliveryMethod(deliveryMethod) == "in-game"
            ? "Assets/Modules/jaden-icon.png"
            : "Assets/Modules/blood-lumen.png";
    }

    private static string GetDonationCreditLabel(string? deliveryMethod)
    {
        return NormalizeDonationDeliveryMethod(deliveryMethod) == "in-game"
            ? "Jadens"
            : "Blood Lumen";
    }


    /// <summary>
    /// A delivery mode fixed on the offer itself overrides the user's choice. Only an offer with
    /// neither recognized mode uses the normalized choice.
    /// </summary>
    private static string NormalizeSpecialOfferDeliveryMethod(ClassicSpecialOfferSummary offer, string? deliveryMethod)
    {
        if (string.Equals(offer.DeliveryMode, "in-game", StringComparison.OrdinalIgnoreCase))
        {
            return "in-game";
        }

        if (string.Equals(offer.DeliveryMode, "in-website", StringComparison.OrdinalIgnoreCase))
        {
            return "in-website";
        }

        return NormalizeDonationDeliveryMethod(deliveryMethod);
    }
    /// <summary>
    /// The comparison only ignores case, not spaces, so callers should pass an already normalized
    /// method. The total is preferred, then the bonus, then the base amount.
    /// </summary>
    private static int ResolveSpecialOfferCreditAmount(ClassicSpecialOfferSummary offer, string? deliveryMethod)
    {
        double amount = string.Equals(deliveryMethod, "in-game", StringComparison.OrdinalIgnoreCase)
            ? (offer.TotalJadens > 0 ? offer.TotalJadens : offer.BonusJadens)
            : (offer.TotalBloodLumen > 0 ? offer.TotalBloodLumen : offer.BonusBloodLumen);

        if (amount <= 0)
        {
            amount = offer.BaseCreditAmount;
        }

        // Rounded half away from zero and never below 1: a base of 249.5 gives 250, and all-zero
        // amounts give 1.
        return Math.Max(1, (int)Math.Round(amount, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Spreads the id's decimal digits into folders, so id 1234 gives a path of 1/2/3/4/1234.png. A
    /// non-positive id produces an empty string and no address.
    /// </summary>
    private static string BuildStaticItemIconUrl(int dbId)
    {
        if (dbId <= 0)
        {
            return string.Empty;
        }

        string shardedPath = string.Join("/", dbId.ToString(CultureInfo.InvariantCulture).ToCharArray());
        return $"https://static.gamecdn.example/jd/ico/{shardedPath}/{dbId}.png";
    }

    private static string BuildPreviewSpecialOfferItemIconSource(int dbId)
    {
        if (dbId <= 0)
        {
            return string.Empty;
        }

        return $"Assets/Offers/Items/{dbId}.png";
    }

    /// <summary>
    /// Changes the passed event in place and returns the same instance. Its rewards are rebuilt as
    /// new objects that carry over only Id, Amount and Name, with an icon path from
    /// BuildPopupEventItemIconSource.
    /// </summary>
    private static ClassicLoginPopupEventSummary PrepareLoginPopupEventForLauncher(ClassicLoginPopupEventSummary popupEvent)
    {
        popupEvent.BackgroundImage = ResolveLoginPopupBackgroundSource(popupEvent.BackgroundImage);
        popupEvent.Rewards = popupEvent.Rewards
            .Select(item => new ClassicSpecialOfferRewardSummary
            {
                Id = item.Id,
                Amount = item.Amount,
                Name = item.Name,
                IconUrl = BuildPopupEventItemIconSource(item.Id, item.IconUrl),
            })
            .ToList();

        return popupEvent;
    }

    /// <summary>
    /// Blank input and any value containing "worker" both map to the bundled default image. Other
    /// values keep their form unless the file name starts with "celebration-popout-".
    /// </summary>
    private static string ResolveLoginPopupBackgroundSource(string? source)
    {
        string value = source?.Trim() ?? string.Empty;
        if (value.Contains("worker", StringComparison.OrdinalIgnoreCase))
        {
            return "Assets/Offers/celebration-popout-15-preview-alpha.png";
        }

        if (!string.IsNullOrWhiteSpace(value))
        {
            // Only the file name survives, so a source of remote/path/celebration-popout-3.png
            // becomes Assets/Offers/celebration-popout-3.png.
            string? fileName = Path.GetFileName(value);
            if (!string.IsNullOrWhiteSpace(fileName) && fileName.StartsWith("celebration-popout-", StringComparison.OrdinalIgnoreCase))
            {
                return "Assets/Offers/" + fileName;
            }

            return value;
        }

        return "Assets/Offers/celebration-popout-15-preview-alpha.png";
    }

    /// <summary>
    /// A non-positive id gets the generic logo. Any other id gets the local asset named after it.
    /// </summary>
    private static string BuildPopupEventItemIconSource(int dbId, string? fallbackIcon)
    {
        if (dbId <= 0)
        {
            return "Assets/Respawn/respawn-logo.png";
        }

        return $"Assets/Offers/Items/{dbId}.png";
    }
    /// <summary>
    /// Recognizes a server reply as a refusal by wording alone, so "Insufficient funds" counts as
    /// blocked.
    /// </summary>
    private static bool IsDonationBlockedMessage(string message)
    {
        return MessageContains(message, "not enough", "insufficient", "cannot", "invalid", "already", "blocked");
    }

    /// <summary>
    /// A case-insensitive substring test that succeeds if any one fragment appears. Null, empty or
    /// whitespace messages never match.
    /// </summary>
    private static bool MessageContains(string? message, params string[] fragments)
    {
        return !string.IsNullOrWhiteSpace(message) &&
               fragments.Any(fragment => message.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static bool IsBattlePassClaimBlockedMessage(string? message)
    {
        return MessageContains(message, "not unlocked", "already claimed", "not available", "reward not configured");
    }

    private static bool IsDailyRewardBlockedMessage(string? message)
    {
        return MessageContains(message, "insufficient blood lumen", "already claimed", "not available", "not valid", "missed");
    }

    private static bool IsPromoRedeemBlockedMessage(string? message)
    {
        return MessageContains(message, "already claimed", "not valid", "no longer active", "expired", "invalid");
    }

    /// <summary>
    /// Both navigation checks depend on the neighbour properties, so they turn false at either end
    /// of the reward list.
    /// </summary>
    private bool CanNavigatePreviousBattlePassReward()
    {
        return PreviousBattlePassReward is not null;
    }

    private bool CanNavigateNextBattlePassReward()
    {
        return NextBattlePassReward is not null;
    }

    private void ShowPreviousBattlePassReward()
    {
        if (PreviousBattlePassReward is not null)
        {
            SelectedBattlePassLevel = PreviousBattlePassReward.Level;
        }
    }

    private void ShowNextBattlePassReward()
    {
        if (NextBattlePassReward is not null)
        {
            SelectedBattlePassLevel = NextBattlePassReward.Level;
        }
    }

    /// <summary>
    /// Weeks are fixed blocks of seven: index 2 skips 14 days and takes days 15 to 21. A short list
    /// yields a partial or empty week, and a negative index yields an empty one.
    /// </summary>
    private IReadOnlyList<ClassicDailyRewardDaySummary> GetDailyRewardWeek(int weekIndex)
    {
        if (weekIndex < 0)
        {
            return Array.Empty<ClassicDailyRewardDaySummary>();
        }

        return DailyRewardDays.Skip(weekIndex * 7).Take(7).ToList();
    }

    /// <summary>
    /// These notifier methods exist because the listed properties are computed and raise nothing
    /// themselves. Any new computed property must be added to the matching list.
    /// </summary>
    private void NotifyDailyQuestPropertiesChanged()
    {
        OnPropertyChanged(nameof(DailyQuestTitle));
        OnPropertyChanged(nameof(DailyQuestTotalReward));
        OnPropertyChanged(nameof(DailyQuestClaimableCount));
        OnPropertyChanged(nameof(DailyQuestClaimedCount));
        OnPropertyChanged(nameof(DailyQuestCompletedCount));
        OnPropertyChanged(nameof(DailyQuestBonusText));
        OnPropertyChanged(nameof(DailyQuestSummaryText));
        OnPropertyChanged(nameof(DailyQuestStatusText));
    }

    private void NotifyDailyRewardPropertiesChanged()
    {
        OnPropertyChanged(nameof(DailyRewardsOverviewText));
        OnPropertyChanged(nameof(DailyRewardsStatusText));
        OnPropertyChanged(nameof(DailyRewardsCatchUpText));
        OnPropertyChanged(nameof(DailyRewardsMonthTitle));
        OnPropertyChanged(nameof(DailyRewardsHeroTitle));
        OnPropertyChanged(nameof(DailyRewardsHeroSubtitle));
        OnPropertyChanged(nameof(HasDailyRewards));
        OnPropertyChanged(nameof(CurrentDailyReward));
        OnPropertyChanged(nameof(OldestMissedDailyReward));
        OnPropertyChanged(nameof(DailyRewardsWeek1));
        OnPropertyChanged(nameof(DailyRewardsWeek2));
        OnPropertyChanged(nameof(DailyRewardsWeek3));
        OnPropertyChanged(nameof(DailyRewardsWeek4));
        OnPropertyChanged(nameof(CanClaimCurrentDailyReward));
        OnPropertyChanged(nameof(CanCatchUpOneDailyReward));
        OnPropertyChanged(nameof(CanCatchUpAllDailyRewards));
        OnPropertyChanged(nameof(DailyRewardsActionableCount));
        OnPropertyChanged(nameof(HasDailyRewardsTabBadge));
        OnPropertyChanged(nameof(DailyRewardsCurrentActionText));
        OnPropertyChanged(nameof(DailyRewardsCatchUpOneText));
        OnPropertyChanged(nameof(DailyRewardsCatchUpAllText));
        OnPropertyChanged(nameof(DailyRewardsStreakHeadline));
        OnPropertyChanged(nameof(DailyRewardsMotivationText));
    }

    private void NotifyStashPropertiesChanged()
    {
        OnPropertyChanged(nameof(StashOverviewText));
        OnPropertyChanged(nameof(StashSelectionSummaryText));
        OnPropertyChanged(nameof(HasVisibleStashItems));
        OnPropertyChanged(nameof(StashEmptyStateText));
        OnPropertyChanged(nameof(StashSearchPlaceholder));
        OnPropertyChanged(nameof(StashSelectedCount));
        OnPropertyChanged(nameof(HasSelectedStashItems));
        OnPropertyChanged(nameof(CanAutoStackStash));
        OnPropertyChanged(nameof(CanStackSelectedStash));
        OnPropertyChanged(nameof(CanSplitSelectedStash));
        OnPropertyChanged(nameof(CanDeleteSelectedStash));
        OnPropertyChanged(nameof(CanSendSelectedStash));
        OnPropertyChanged(nameof(IsStashMutating));
    }

    private void NotifyPvpPropertiesChanged()
    {
        OnPropertyChanged(nameof(PvpOverviewText));
        OnPropertyChanged(nameof(IsPvpSoonTabSelected));
        OnPropertyChanged(nameof(IsPvpPastTabSelected));
        OnPropertyChanged(nameof(PvpUpcomingCount));
        OnPropertyChanged(nameof(PvpPastCount));
        OnPropertyChanged(nameof(PvpEventsTodayRemainingCount));
        OnPropertyChanged(nameof(HasPvpEventsTabBadge));
        OnPropertyChanged(nameof(HasVisiblePvpEvents));
        OnPropertyChanged(nameof(ShowPvpEmptyState));
        OnPropertyChanged(nameof(PvpEventsEmptyText));
        OnPropertyChanged(nameof(PvpEventsHeaderText));
        OnPropertyChanged(nameof(PvpEventsStatusText));
    }

    /// <summary>
    /// Only "past" is recognized, ignoring case. Anything else, including null, selects "soon".
    /// </summary>
    private void SelectPvpEventsTab(string? tab)
    {
        SelectedPvpEventsTab = string.Equals(tab, "past", StringComparison.OrdinalIgnoreCase) ? "past" : "soon";
    }

    /// <summary>
    /// Skips the fetch while signed out or while a load is running. By default, a list older than
    /// 45 seconds is refetched.
    /// </summary>
    public async Task RefreshPvpEventsIfStaleAsync(TimeSpan? maxAge = null)
    {
        if (!IsAuthenticated || IsPvpEventsLoading)
        {
            return;
        }

        TimeSpan staleAfter = maxAge ?? TimeSpan.FromSeconds(45);
        // A recent sync is reused only if it returned events, so an empty list is always fetched
        // again. The timestamp changes only after a successful sync, which lets a failed sync be
        // retried on the next call.
        if ((DateTimeOffset.UtcNow - _lastPvpEventsRefreshUtc) < staleAfter && PvpEvents.Count > 0)
        {
            return;
        }

        await RefreshPvpEventsAsync();
    }

    private async Task RefreshPvpEventsAsync()
    {
        // Signing out clears both collections, so no stale schedule stays visible.
        if (!IsAuthenticated)
        {
            PvpEvents.Clear();
            VisiblePvpEvents.Clear();
            PvpEventsStatusText = "Login to sync PvP events.";
            NotifyPvpPropertiesChanged();
            return;
        }

        try
        {
            IsPvpEventsLoading = true;
            PvpEventsStatusText = "Syncing PvP event schedule...";

            IReadOnlyList<ClassicPvpEventSummary> events = await _classicApiService.GetPvpEventsAsync(_settings);
            ReplaceCollection(PvpEvents, events);

            // When nothing is upcoming but past events exist, the view switches to the past tab
            // instead of showing an empty "soon" list.
            if (PvpUpcomingCount == 0 && PvpPastCount > 0 && IsPvpSoonTabSelected)
            {
                SelectedPvpEventsTab = "past";
            }

            RefreshVisiblePvpEvents();
            PvpEventsStatusText = events.Count == 0
                ? "No PvP events returned from the backend."
                : $"PvP schedule synced: {PvpUpcomingCount:N0} soon, {PvpPastCount:N0} recent.";
            _lastPvpEventsRefreshUtc = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            // The message from the failed call is shown and logged, and the events already loaded
            // are filtered again, so the list stays usable.
            PvpEventsStatusText = "PvP event sync failed: " + ex.Message;
            AddLog(PvpEventsStatusText);
            RefreshVisiblePvpEvents();
        }
        finally
        {
            // In the finally block, the loading flag is always cleared so that later refreshes are
            // not skipped forever.
            IsPvpEventsLoading = false;
            NotifyPvpPropertiesChanged();
        }
    }

    /// <summary>
    /// Filters on the selected tab, then on search text, then sorts. Past events run newest first
    /// and upcoming ones soonest first.
    /// </summary>
    private void RefreshVisiblePvpEvents()
    {
        IEnumerable<ClassicPvpEventSummary> filtered = PvpEvents;
        filtered = IsPvpPastTabSelected
            ? filtered.Where(eventSummary => eventSummary.IsPast)
            : filtered.Where(eventSummary => !eventSummary.IsPast);

        if (!string.IsNullOrWhiteSpace(PvpSearchText))
        {
            string query = PvpSearchText.Trim();
            // The realm number is matched as invariant text, so the query "2" matches realm 2 and
            // also realm 12.
            filtered = filtered.Where(eventSummary =>
                eventSummary.Type.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                eventSummary.Grade.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                eventSummary.City.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                eventSummary.MapText.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                eventSummary.Realm.ToString(CultureInfo.InvariantCulture).Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        filtered = IsPvpPastTabSelected
            ? filtered.OrderByDescending(eventSummary => eventSummary.ScheduledStartDateUtc)
            : filtered.OrderBy(eventSummary => eventSummary.ScheduledStartDateUtc);

        ReplaceCollection(VisiblePvpEvents, filtered);
        NotifyPvpPropertiesChanged();
    }

    /// <summary>
    /// Fetches results for one event. Its scores are also copied onto the cached event with the
    /// same id, so the list shows them without a full resync. A null input returns null without
    /// calling the service.
    /// </summary>
    public async Task<ClassicPvpEventSummary?> GetPvpEventDetailForLauncherAsync(ClassicPvpEventSummary? eventSummary)
    {
        if (eventSummary is null)
        {
            return null;
        }

        try
        {
            ClassicPvpEventSummary detail = await _classicApiService.GetPvpEventResultAsync(_settings, eventSummary.Id);
            ClassicPvpEventSummary? localEvent = PvpEvents.FirstOrDefault(item => item.Id == eventSummary.Id);
            if (localEvent is not null)
            {
                localEvent.Scores = detail.Scores;
            }

            return detail;
        }
        catch (Exception ex)
        {
            // On failure the error is logged and set as the PvP status, and callers receive null
            // instead of an exception.
            string error = "PvP event details failed: " + ex.Message;
            AddLog(error);
            PvpEventsStatusText = error;
            NotifyPvpPropertiesChanged();
            return null;
        }
    }

    /// <summary>
    /// Needs a signed-in session, a non-blank token and no refresh in progress. Unlike the PvP
    /// refresh, it refetches whenever 12 seconds (the default) have passed, even if the stash is
    /// empty.
    /// </summary>
    public async Task RefreshStashIfStaleAsync(TimeSpan? maxAge = null)
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken) || IsRefreshingStash)
        {
            return;
        }

        TimeSpan staleAfter = maxAge ?? TimeSpan.FromSeconds(12);
        if ((DateTimeOffset.UtcNow - _lastStashRefreshUtc) < staleAfter)
        {
            return;
        }

        await RefreshStashAsync();
    }

    /// <summary>
    /// A blank search shows every item. Otherwise an item is shown when its name or its source text
    /// contains the trimmed query, ignoring case.
    /// </summary>
    private void RefreshVisibleStashItems()
    {
        IEnumerable<ClassicStashItemSummary> filtered = StashItems;
        if (!string.IsNullOrWhiteSpace(StashSearchText))
        {
            string query = StashSearchText.Trim();
            filtered = filtered.Where(item =>
                item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.SourceText.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        ReplaceCollection(VisibleStashItems, filtered);
        NotifyStashPropertiesChanged();
    }

    /// <summary>
    /// Unsubscribes the items recorded from the last call before subscribing the current ones.
    /// Replaced items then stop raising updates, and repeated calls never attach the handler twice.
    /// </summary>
    private void AttachStashSelectionHandlers()
    {
        foreach (ClassicStashItemSummary item in _stashSelectionSubscriptions)
        {
            item.PropertyChanged -= StashItemSelection_PropertyChanged;
        }

        _stashSelectionSubscriptions.Clear();

        foreach (ClassicStashItemSummary item in StashItems)
        {
            item.PropertyChanged += StashItemSelection_PropertyChanged;
            _stashSelectionSubscriptions.Add(item);
        }
    }

    /// <summary>
    /// Only changes to IsSelected matter here, since selection drives the counts and the enabled
    /// stash actions.
    /// </summary>
    private void StashItemSelection_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!string.Equals(e.PropertyName, nameof(ClassicStashItemSummary.IsSelected), StringComparison.Ordinal))
        {
            return;
        }

        NotifyStashPropertiesChanged();
    }

    /// <summary>
    /// Deselecting each subscribed item raises its own notification, and the final call also covers
    /// items that are not subscribed.
    /// </summary>
    private void ClearStashSelection()
    {
        foreach (ClassicStashItemSummary item in StashItems)
        {
            item.IsSelected = false;
        }

        NotifyStashPropertiesChanged();
    }
}
