/*
 * Derives read-only display text, badge flags and enable conditions for the main launcher window
 * from state held elsewhere in the view model. It covers daily rewards, account rewards, promo
 * codes, the stash, the wheel, the market, voting, PvP and PvE events, and the game client install
 * and version. Almost every member is a computed getter, so each value is recalculated from fields
 * such as AccountSummary, WheelSummary, SelectedInstall, HealthCheck, ClientQuickCheck and the
 * patch feeds whenever the view reads it. Null summaries before login fall back to zero counts and
 * login prompts. UseDefaultInstallFolderAsync is the one action: it clears the locale's folder
 * override, saves settings, refreshes and then rewrites the patch status message.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// When claimable, shows the next reward text; otherwise the catch-up cost, formatted with
    /// thousands separators, for example 1500 as "1,500 Blood Lumen".
    /// </summary>
    public string DailyRewardsStatusText =>
        DailyRewardsSummary is null
            ? "Daily reward state will appear after login."
            : DailyRewardsSummary.HasClaimableToday
                ? DailyRewardsSummary.NextRewardText
                : $"Catch up cost: {DailyRewardsSummary.TotalCatchUpCost:N0} Blood Lumen";

    /// <summary>
    /// A zero or negative catch-up cost counts as nothing to recover.
    /// </summary>
    public string DailyRewardsCatchUpText =>
        DailyRewardsSummary is null
            ? "No catch-up data yet."
            : DailyRewardsSummary.TotalCatchUpCost <= 0
                ? "No missed-day catch-up needed"
                : $"{DailyRewardsSummary.TotalCatchUpCost:N0} Blood Lumen to recover missed days";

    /// <summary>
    /// Category flags compare the selected key ignoring case, so "Level" and "level" both select
    /// the level view.
    /// </summary>
    public bool IsRewardsCategoryOnlineTime =>
        string.Equals(SelectedRewardsCategory, "online_time", StringComparison.OrdinalIgnoreCase);

    public bool IsRewardsCategoryLevel =>
        string.Equals(SelectedRewardsCategory, "level", StringComparison.OrdinalIgnoreCase);

    public bool IsRewardsCategoryVotes =>
        string.Equals(SelectedRewardsCategory, "votes", StringComparison.OrdinalIgnoreCase);

    public bool IsRewardsCategoryDonation =>
        string.Equals(SelectedRewardsCategory, "donation", StringComparison.OrdinalIgnoreCase);

    public bool IsRewardsCategoryPromoCode =>
        string.Equals(SelectedRewardsCategory, "promo_code", StringComparison.OrdinalIgnoreCase);

    public bool HasVisibleAccountRewards => VisibleAccountRewards.Count > 0;

    public bool HasPromoRedemptionRewards => PromoRedemptionRewards.Count > 0;

    /// <summary>
    /// A reward counts only while it is claimable and not yet claimed, so claimed milestones never
    /// keep the tab badge lit.
    /// </summary>
    public int AccountRewardsClaimableCount =>
        AccountRewards.Count(reward => reward.Claimable && !reward.Claimed);

    public bool HasRewardsTabBadge => AccountRewardsClaimableCount > 0;

    public string RewardsHeaderTitle => "Launcher Rewards";

    public string RewardsHeaderSubtitle =>
        IsRewardsCategoryPromoCode
            ? "Use active promo codes from Discord, announcements, or events without leaving the launcher."
            : "Claim the same account milestones and monthly rewards the website exposes.";

    public string RewardsEmptyStateText =>
        IsRewardsCategoryPromoCode
            ? "Enter an active promo code above to redeem it."
            : IsAuthenticated
                ? "No rewards are available in this category right now."
                : "Login to sync account rewards.";

    /// <summary>
    /// Unlike the category flags, this switch matches the lowercase keys exactly; any other value,
    /// including null, falls to the syncing message.
    /// </summary>
    public string RewardsCategoryStatusText =>
        SelectedRewardsCategory switch
        {
            "online_time" => $"Online time: {Math.Max(0L, AccountSummary?.OnlineHours ?? 0):N0}h",
            "level" => $"Highest level: {GetHighestRewardDisplayText(AccountSummary)}",
            "votes" => $"Monthly votes: {Math.Max(0, AccountSummary?.MonthlyVotes ?? 0):N0}",
            "donation" => $"Monthly Blood Lumen: {Math.Max(0d, AccountSummary?.MonthlyDonatedBloodLumen ?? 0d):N0}",
            "promo_code" => "Use an active code from Discord, announcements, or events.",
            _ => "Account rewards are syncing."
        };

    public string PromoRedeemButtonText =>
        IsRedeemingPromoCode ? "Redeeming..." : "Redeem Promo Code";

    public string PromoRedemptionSummaryText =>
        !string.IsNullOrWhiteSpace(PromoRedemptionStatusText)
            ? PromoRedemptionStatusText
            : "Use one of our active promo codes from Discord, announcements, or events.";

    public bool IsStashCompactView =>
        string.Equals(SelectedStashView, "compact", StringComparison.OrdinalIgnoreCase);

    public bool IsStashDetailedView =>
        string.Equals(SelectedStashView, "detailed", StringComparison.OrdinalIgnoreCase);

    public string StashRoleLabel =>
        SelectedStashRole is not null
            ? $"{SelectedStashRole.Name}   Lv {SelectedStashRole.Level}   {SelectedStashRole.Faction}"
            : "Select a character to receive stash items.";

    public string StashOverviewText =>
        StashItems.Count == 0
            ? "No mystical artifacts are waiting in stash."
            : $"You have a whopping {StashItems.Count:N0} mystical artifacts in stash.";

    public string StashSelectionSummaryText =>
        StashSelectedCount == 0
            ? "Select up to 24 stash items for stacking, splitting, deletion, or character delivery."
            : $"{StashSelectedCount:N0} selected for ritual actions.";

    public string StashSearchPlaceholder =>
        IsStashDetailedView
            ? "Search stash items or sources..."
            : "Search stash items...";

    public bool HasVisibleStashItems => VisibleStashItems.Count > 0;

    /// <summary>
    /// The search message appears only when the stash holds items but the filtered list is empty.
    /// </summary>
    public string StashEmptyStateText =>
        IsAuthenticated
            ? StashItems.Count == 0
                ? "No items are currently waiting in your stash."
                : "No stash items match the current search."
            : "Login to open the Mystical Stash.";

    /// <summary>
    /// Counts selection flags across the whole stash, not only the items visible under the current
    /// search.
    /// </summary>
    public int StashSelectedCount => StashItems.Count(item => item.IsSelected);

    public bool HasSelectedStashItems => StashSelectedCount > 0;

    /// <summary>
    /// Auto-stack needs a non-empty stash but no selection, and is blocked while any stash
    /// operation runs.
    /// </summary>
    public bool CanAutoStackStash =>
        IsAuthenticated && StashItems.Count > 0 && !IsStashMutating;

    /// <summary>
    /// Stacking is allowed only when every selected item shares the first selected item's ItemDbId;
    /// mixing two different item ids disables it.
    /// </summary>
    public bool CanStackSelectedStash =>
        HasSelectedStashItems &&
        !IsStashMutating &&
        SelectedStashItems.Count > 0 &&
        SelectedStashItems.All(item => item.ItemDbId == SelectedStashItems[0].ItemDbId);

    /// <summary>
    /// Splitting requires every selected item to report CanSplit; one unsplittable item disables
    /// the whole action.
    /// </summary>
    public bool CanSplitSelectedStash =>
        HasSelectedStashItems &&
        !IsStashMutating &&
        SelectedStashItems.All(item => item.CanSplit);

    public bool CanDeleteSelectedStash =>
        HasSelectedStashItems && !IsStashMutating;

    public bool CanSendSelectedStash =>
        SelectedStashRole is not null && HasSelectedStashItems && !IsStashMutating;

    /// <summary>
    /// Any one of the six in-flight flags blocks every stash mutation, so refresh, stack, split,
    /// delete and send never overlap.
    /// </summary>
    public bool IsStashMutating =>
        IsRefreshingStash ||
        IsAutoStackingStash ||
        IsStackingStash ||
        IsSplittingStash ||
        IsDeletingStash ||
        IsSendingStash;

    /// <summary>
    /// Builds a new list on each read, so callers that read it twice filter the stash twice.
    /// </summary>
    private List<ClassicStashItemSummary> SelectedStashItems =>
        StashItems.Where(item => item.IsSelected).ToList();

    public string WheelOverviewText =>
        WheelSummary is null
            ? "Login to load wheel status."
            : $"Spins today {WheelSummary.SpinsToday}/{WheelSummary.MaxSpinsPerDay} | Streak {WheelSummary.Streak} | Lucky {WheelSummary.LuckyMeter}/{WheelSummary.LuckyMeterMax}";

    public bool HasWheelSegments => WheelSegments.Count > 0;

    /// <summary>
    /// Needs login, no spin in progress, the server's CanSpin, and at least one loaded segment to
    /// animate.
    /// </summary>
    public bool CanSpinWheel => IsAuthenticated && !IsWheelSpinning && (WheelSummary?.CanSpin ?? false) && HasWheelSegments;

    public bool HasBattlePassTabBadge => BattlePassClaimableRewardsCount > 0;

    /// <summary>
    /// With no summary the meter is 0 against a floor of 100, so false; a max of 0 is raised to 1
    /// before comparing.
    /// </summary>
    public bool IsWheelJackpotGuaranteed => (WheelSummary?.LuckyMeter ?? 0) >= Math.Max(1, WheelSummary?.LuckyMeterMax ?? 100);

    public bool HasWheelResult => !string.IsNullOrWhiteSpace(WheelResultText);

    public string WheelSpinButtonText =>
        IsWheelSpinning
            ? "SPINNING..."
            : ((WheelSummary?.CanSpin ?? false) ? "SPIN NOW!" : "COME BACK TOMORROW");

    public string WheelStreakDisplayText =>
        $"{Math.Max(0, WheelSummary?.Streak ?? 0):N0} Days";

    /// <summary>
    /// Percent of the lucky meter, for example 30 of 40 gives 75; values outside 0 to 100 are
    /// clamped, and a missing or zero max gives 0.
    /// </summary>
    public double WheelLuckyMeterPercent =>
        WheelSummary is { LuckyMeterMax: > 0 } summary
            ? Math.Clamp(summary.LuckyMeter * 100d / summary.LuckyMeterMax, 0d, 100d)
            : 0d;

    public string WheelStreakFlavorText
    {
        get
        {
            var streak = WheelSummary?.Streak ?? 0;
            // Arms are checked from the highest threshold down: a streak of 10 gives "20 days to
            // monthly bonus", a streak of 3 gives "4 days to weekly bonus".
            return streak switch
            {
                >= 30 => "Legendary streak. Jackpot pressure is on.",
                >= 7 => $"Amazing. {30 - streak} days to monthly bonus.",
                > 0 => $"Keep it up. {7 - streak} days to weekly bonus.",
                _ => "Start your streak today."
            };
        }
    }

    public string WheelLuckyFlavorText
    {
        get
        {
            var luckyMeter = WheelSummary?.LuckyMeter ?? 0;
            return luckyMeter >= 100
                ? "MAX LUCK. Jackpot guaranteed this spin."
                : luckyMeter >= 75
                    ? "Super lucky. Jackpot chances increased."
                    : luckyMeter >= MaxLauncherLotteryQuantity
                        ? "Very lucky. Better rewards ahead."
                        : luckyMeter >= 25
                            ? "Luck is rising."
                            : "Building luck...";
        }
    }

    /// <summary>
    /// A fresh spin result overrides the ready and last-spin messages until WheelResultText is
    /// cleared.
    /// </summary>
    public string WheelSpinStatusText =>
        WheelSummary is null
            ? "Wheel status will appear after login."
            : string.IsNullOrWhiteSpace(WheelResultText)
                ? (WheelSummary.CanSpin
                    ? "A spin is ready right now."
                    : "Last spin: " + WheelSummary.LastSpinDateText)
                : WheelResultText;

    /// <summary>
    /// The displayed max is never below 1, matching the floor used by the jackpot check.
    /// </summary>
    public string WheelLuckyMeterText =>
        WheelSummary is null
            ? "0 / 100"
            : $"{WheelSummary.LuckyMeter:N0} / {Math.Max(1, WheelSummary.LuckyMeterMax):N0}";

    public string MarketOverviewText =>
        MarketOrders.Count == 0
            ? "No active market orders loaded."
            : $"{MarketOrders.Count} active Blood Lumen orders loaded.";

    public bool IsMarketOrdersMode =>
        string.Equals(SelectedMarketMode, "orders", StringComparison.OrdinalIgnoreCase);

    public bool IsMarketSellMode =>
        string.Equals(SelectedMarketMode, "sell", StringComparison.OrdinalIgnoreCase);

    public bool IsMarketBuyMode =>
        string.Equals(SelectedMarketMode, "buy", StringComparison.OrdinalIgnoreCase);

    public string MarketGoldText => $"{AccountSummary?.Gold ?? 0d:N0}";

    public string MarketBloodLumenText => $"{AccountSummary?.BloodLumen ?? 0d:N0}";

    /// <summary>
    /// Shows the cheapest loaded order in Gold, or "--" when no orders are loaded.
    /// </summary>
    public string LowestMarketPriceText =>
        MarketOrders.Count == 0
            ? "--"
            : $"{MarketOrders.Min(order => order.Price):N0} Gold";

    /// <summary>
    /// Each factor is floored at 1 for display only, so an amount of 0 at price 50 shows 50 while
    /// CanSubmitSellOrder stays false.
    /// </summary>
    public string SellOrderTotalText => $"{Math.Max(1, SellOrderAmount) * Math.Max(1, SellOrderPrice):N0}";

    public string BuyOrderTotalText => $"{Math.Max(1, BuyOrderAmount) * Math.Max(1, BuyOrderPrice):N0}";

    /// <summary>
    /// Whole Blood Lumen only: a balance of 12.7 allows selling 12.
    /// </summary>
    public int MaxSellAmount => Math.Max(0, (int)Math.Floor(AccountSummary?.BloodLumen ?? 0d));

    /// <summary>
    /// Gold divided by unit price, rounded down: 1050 Gold at price 100 allows 10; a zero or
    /// negative price allows 0.
    /// </summary>
    public int MaxBuyAmount =>
        BuyOrderPrice > 0
            ? Math.Max(0, (int)Math.Floor((AccountSummary?.Gold ?? 0d) / BuyOrderPrice))
            : 0;

    public bool CanSubmitSellOrder => IsAuthenticated && SellOrderAmount > 0 && SellOrderPrice > 0;

    public bool CanSubmitBuyOrder => IsAuthenticated && BuyOrderAmount > 0 && BuyOrderPrice > 0;

    /// <summary>
    /// The reward amount depends only on IsVoteWeekend, which is checked on each read.
    /// </summary>
    public string VoteRewardText => IsVoteWeekend() ? "50 Lumen" : "25 Lumen";

    public string VoteSourceStatusText
    {
        get
        {
            if (!IsAuthenticated || AccountSummary is null)
            {
                return "Log in to link your vote reward to this launcher account.";
            }

            // Only the xtremetop100 cooldown decides the status; no other vote source is checked
            // here.
            var xtremeRemaining = GetVoteCooldownRemaining("xtremetop100");

            return xtremeRemaining > TimeSpan.Zero
                ? $"Available again in {FormatDuration(xtremeRemaining)}."
                : $"Ready now. Earn {VoteRewardText} from xtremetop100.";
        }
    }

    /// <summary>
    /// Uses the same xtremetop100 cooldown as the status text, so the button is enabled exactly
    /// when that text says ready.
    /// </summary>
    public bool CanOpenVoteSource => IsAuthenticated && AccountSummary is not null && GetVoteCooldownRemaining("xtremetop100") <= TimeSpan.Zero;

    public string VoteSourceActionText
    {
        get
        {
            if (!IsAuthenticated || AccountSummary is null)
            {
                return "Login Required";
            }

            var xtremeRemaining = GetVoteCooldownRemaining("xtremetop100");
            return xtremeRemaining <= TimeSpan.Zero ? "Vote Now" : "Ready in " + FormatDuration(xtremeRemaining);
        }
    }

    /// <summary>
    /// Without an account summary the history count is zero.
    /// </summary>
    public int VoteHistoryCount => AccountSummary?.LatestVotes.Count ?? 0;

    public string VoteHistorySummary => VoteHistoryCount == 0
        ? "No recent shrine activity loaded yet."
        : $"{VoteHistoryCount} recent vote claims tracked on this account.";

    public string PvpOverviewText =>
        PvpEvents.Count == 0
            ? "No PvP events currently loaded."
            : $"{PvpEvents.Count} PvP events tracked in this deck.";

    /// <summary>
    /// Any tab value other than "past", including null or empty, selects the soon tab.
    /// </summary>
    public bool IsPvpSoonTabSelected => !string.Equals(SelectedPvpEventsTab, "past", StringComparison.OrdinalIgnoreCase);

    public bool IsPvpPastTabSelected => string.Equals(SelectedPvpEventsTab, "past", StringComparison.OrdinalIgnoreCase);

    public int PvpUpcomingCount => PvpEvents.Count(eventSummary => !eventSummary.IsPast);

    public int PvpPastCount => PvpEvents.Count(eventSummary => eventSummary.IsPast);

    public int PvpEventsTodayRemainingCount
    {
        get
        {
            // Counts each event whose scheduled start falls on the current UTC calendar date,
            // comparing dates only; events without a scheduled start are not counted.
            var todayUtc = DateTimeOffset.UtcNow.UtcDateTime.Date;
            return PvpEvents.Count(eventSummary =>
                eventSummary.ScheduledStartDateUtc is { } scheduled &&
                scheduled.UtcDateTime.Date == todayUtc);
        }
    }

    public bool HasPvpEventsTabBadge => PvpEventsTodayRemainingCount > 0;

    public bool HasVisiblePvpEvents => VisiblePvpEvents.Count > 0;

    /// <summary>
    /// The empty state stays hidden while loading and before login, so it never flashes during a
    /// fetch.
    /// </summary>
    public bool ShowPvpEmptyState => IsAuthenticated && !IsPvpEventsLoading && VisiblePvpEvents.Count == 0;

    public string PvpEventsEmptyText => IsAuthenticated
        ? (PvpEvents.Count == 0 ? "No PvP events found right now." : "No PvP events match this filter.")
        : "Login to view PvP events.";

    /// <summary>
    /// The header counts come from the full event list, not the filtered visible list.
    /// </summary>
    public string PvpEventsHeaderText => PvpEvents.Count == 0
        ? "Event roster is waiting for backend sync."
        : $"{PvpUpcomingCount:N0} soon | {PvpPastCount:N0} recent results";

    public string PveOverviewText =>
        PveEvents.Count == 0
            ? "No PvE events currently loaded."
            : $"{PveEvents.Count} PvE events tracked in this deck.";

    /// <summary>
    /// Checked in order: no install, a valid install, then a detected candidate that is not yet
    /// selected as valid.
    /// </summary>
    public string InstallHeadline => SelectedInstall is null
        ? "Client path not detected yet."
        : SelectedInstall.IsValid
            ? "Jade Dynasty 531 client is installed."
            : HasDetectedInstallCandidate
                ? "Existing Jade Dynasty 531 client found in Advanced."
                : "Jade Dynasty 531 is not installed yet.";

    /// <summary>
    /// The default root depends on the server profile, the selected locale and the primary locale
    /// from settings, so changing any of them moves the default folder.
    /// </summary>
    public string DefaultInstallRootPath =>
        _gameDiscoveryService.BuildCanonicalInstallRoot(
            SelectedServerProfileCode,
            SelectedClientLocaleCode,
            _settings.PrimaryClientLocaleCode);

    /// <summary>Whether switching back to the default folder actually changes anything — used to show
    /// the "Use Default Folder" shortcut only when the current folder isn't already the default.</summary>
    public bool ShowUseDefaultInstallFolder =>
        SelectedInstall is not null &&
        !string.Equals(
            Path.GetFullPath(SelectedInstall.RootPath).TrimEnd('\\', '/'),
            Path.GetFullPath(DefaultInstallRootPath).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "Use Default Folder" — builds/updates a client in the default (per-realm) folder via the normal
    /// download &amp; update flow, while leaving the folder the user was using untouched (nothing is
    /// moved, overwritten or deleted — the old folder stays on disk).
    /// Useful when the selected slot currently points at a folder the user picked via "Use Existing
    /// Client": instead of repairing that existing folder, you get a fresh client in the expected place.
    /// </summary>
    public async Task UseDefaultInstallFolderAsync()
    {
        // The switch is refused while a busy or integrity-check operation runs, because the
        // refresh below would reselect the install mid-work.
        if (!CanLocateGameExecutable)
        {
            BlockClientFolderSelectionDuringWork();
            return;
        }

        // Captured before the override is cleared, so the log can name the folder that was left in
        // place.
        var previous = SelectedInstall?.RootPath;
        SetPreferredGameRootPathForSelectedLocale(null); // clear any explicit root → back to the default folder
        // Settings are saved before the patch state is reset and the install refreshed, so the
        // cleared override is already on disk if the refresh throws.
        await _settingsService.SaveAsync(_settings);
        AddLog($"{SelectedClientLocaleLabel} client slot switched to the default folder {DefaultInstallRootPath} (was {previous}; its files were not changed).");
        // Patch state belonging to the old folder is dropped so it is not shown against the new
        // one.
        ResetSelectedInstallPatchState();
        await RefreshAsync();
        RefreshShortcuts();
        // Read after the refresh, so SelectedInstall now describes the default folder; an invalid
        // result means nothing is installed there yet.
        PatchApplyStatus = (SelectedInstall?.IsValid ?? false)
            ? $"Using the default folder {SelectedInstall.RootPath}. Run Verify Files to check it."
            : $"The client will be installed in {DefaultInstallRootPath}. The previous folder was left unchanged.";
    }

    /// <summary>
    /// Wording follows the install state: valid, candidate detected, or nothing found.
    /// </summary>
    public string LocateActionText =>
        SelectedInstall?.IsValid == true
            ? "Use Different Existing Client"
            : HasDetectedInstallCandidate
                ? "Choose Different Existing Client"
                : "Use Existing Client";

    public string SelectedClientLocaleLabel =>
        RespawnBrand.ClientLocaleLabel(SelectedClientLocaleCode);

    /// <summary>
    /// The locale code is normalized before comparing, so each flag matches the normalized form
    /// rather than the raw setting.
    /// </summary>
    public bool IsEnglishClientLocale =>
        NormalizeClientLocaleCode(SelectedClientLocaleCode) == "en";

    public bool IsChineseClientLocale =>
        NormalizeClientLocaleCode(SelectedClientLocaleCode) == "zh";

    public bool IsRussianClientLocale =>
        NormalizeClientLocaleCode(SelectedClientLocaleCode) == "ru";

    /// <summary>
    /// These selectors are constant, so the Chinese, Russian and Vietnamese options are always
    /// enabled.
    /// </summary>
    public bool CanSelectChineseClientLocale => true;

    public bool CanSelectRussianClientLocale => true;

    public bool IsVietnameseClientLocale =>
        NormalizeClientLocaleCode(SelectedClientLocaleCode) == "vi";

    public bool CanSelectVietnameseClientLocale => true;

    /// <summary>
    /// Candidates in priority order: the verified manifest version, then the install state's
    /// display and trusted versions, then the legacy feed's local version.
    /// </summary>
    public string LocalClientVersion =>
        FirstNonEmpty(
            GetVerifiedManifestLocalVersion(),
            ClientInstallState?.DisplayVersion,
            ClientInstallState?.TrustedVersion,
            PatchFeed?.LocalVersion);

    /// <summary>
    /// The modern feed's display and remote versions are preferred over the legacy feed's remote
    /// version.
    /// </summary>
    public string RemoteClientVersion =>
        FirstNonEmpty(
            ModernPatchFeed?.DisplayVersion,
            ModernPatchFeed?.RemoteVersion,
            PatchFeed?.RemoteVersion);

    public bool HasKnownLocalClientVersion => !string.IsNullOrWhiteSpace(LocalClientVersion);

    public bool HasKnownRemoteClientVersion => !string.IsNullOrWhiteSpace(RemoteClientVersion);

    public bool HasQuickClientCheckCoverage => ClientQuickCheck?.HasCoverage == true;

    /// <summary>
    /// Both versions must be known; an unknown side never counts as an update, and the comparison
    /// goes through VersionsEqual.
    /// </summary>
    public bool HasClientVersionUpdate =>
        HasKnownLocalClientVersion &&
        HasKnownRemoteClientVersion &&
        !VersionsEqual(LocalClientVersion, RemoteClientVersion);

    /// <summary>
    /// File drift is reported only when there is no version update, so a pending update takes
    /// precedence over a blocking repair in this flag.
    /// </summary>
    public bool HasClientFileDrift =>
        ClientQuickCheck?.BlockingRepairRequired == true &&
        !HasClientVersionUpdate;

    public bool HasAdvisoryClientFileDrift =>
        ClientQuickCheck?.AdvisoryRepairRecommended == true;

    /// <summary>
    /// An invalid or unhealthy install is never called outdated; otherwise a version mismatch or a
    /// blocking repair from the quick check makes it outdated.
    /// </summary>
    public bool IsClientOutdated
    {
        get
        {
            if (SelectedInstall?.IsValid != true || HealthCheck?.IsHealthy != true)
            {
                return false;
            }

            return HasClientVersionUpdate || ClientQuickCheck?.BlockingRepairRequired == true;
        }
    }

    /// <summary>
    /// Current by either path: quick-check anchors in sync with a known remote version, or, when
    /// the quick check has no coverage, local and remote versions known and equal.
    /// </summary>
    public bool IsClientCurrent
    {
        get
        {
            if (SelectedInstall?.IsValid != true || HealthCheck?.IsHealthy != true || HasClientVersionUpdate)
            {
                return false;
            }

            return (ClientQuickCheck?.AnchorsInSync == true && HasKnownRemoteClientVersion) ||
                   (ClientQuickCheck?.HasCoverage != true && HasKnownLocalClientVersion && HasKnownRemoteClientVersion && VersionsEqual(LocalClientVersion, RemoteClientVersion));
        }
    }

    /// <summary>
    /// The leftover state for a valid, healthy install that is neither outdated nor current, for
    /// example when the quick check has coverage but its anchors are not in sync.
    /// </summary>
    public bool IsClientVersionUnknown
    {
        get
        {
            if (SelectedInstall?.IsValid != true || HealthCheck?.IsHealthy != true || IsClientOutdated)
            {
                return false;
            }

            return !IsClientCurrent;
        }
    }

    public string ClientVersionText
    {
        get
        {
            if (SelectedInstall is null)
            {
                return "Client version: not installed";
            }

            if (!SelectedInstall.IsValid)
            {
                return HasDetectedInstallCandidate
                    ? "Client version: existing install detected"
                    : "Client version: not installed";
            }

            var localVersion = LocalClientVersion;
            // Without a configured patch feed, a missing local version reads as plain "installed"
            // instead of "unknown".
            if (string.IsNullOrWhiteSpace(localVersion) && !HasSelectedServerPatchFeedConfigured)
            {
                return "Client version: installed";
            }

            return string.IsNullOrWhiteSpace(localVersion)
                ? "Client version: unknown"
                : $"Client version: {localVersion}";
        }
    }

    public string ClientFeedVersionText
    {
        get
        {
            // Unlike RemoteClientVersion, this prefers the legacy feed's remote version and falls
            // back to the modern feed.
            var remoteVersion = PatchFeed?.RemoteVersion;
            if (string.IsNullOrWhiteSpace(remoteVersion))
            {
                remoteVersion = ModernPatchFeed?.RemoteVersion;
            }

            if (!HasSelectedServerPatchFeedConfigured)
            {
                return "Patch feed: not configured";
            }

            // "Not published" is shown only when no remote version is known from either feed.
            if (string.IsNullOrWhiteSpace(remoteVersion) && IsSelectedClientFeedNotPublished)
            {
                return "Patch feed: not published yet";
            }

            return string.IsNullOrWhiteSpace(remoteVersion)
                ? "Patch feed: unknown"
                : $"Patch feed: {remoteVersion}";
        }
    }

    /// <summary>
    /// Metadata served from cache suppresses the not-published state, so a stale flag is not shown
    /// as current.
    /// </summary>
    public bool IsSelectedClientFeedNotPublished =>
        ModernPatchFeed?.IsNotPublished == true &&
        ModernPatchFeed?.IsUsingCachedMetadata != true;

    /// <summary>
    /// A feed counts as configured when GetActiveJsonManifestUrl returns non-blank text, whether or
    /// not the feed is reachable.
    /// </summary>
    public bool HasSelectedServerPatchFeedConfigured =>
        !string.IsNullOrWhiteSpace(GetActiveJsonManifestUrl());

    public bool CanLocateGameExecutable => !IsBusy && !IsCheckingClientIntegrity;

    /// <summary>
    /// Needs a configured manifest URL plus a modern feed that is both configured and reachable.
    /// </summary>
    public bool HasPatchFeedAvailable => HasSelectedServerPatchFeedConfigured && ModernPatchFeed?.IsConfigured == true && ModernPatchFeed.IsReachable;

    /// <summary>
    /// Any missing install, unhealthy check or pending patch work requests repair, including
    /// incremental work that HasRequiredClientRepair ignores.
    /// </summary>
    public bool NeedsClientRepair =>
        SelectedInstall is null ||
        HealthCheck?.IsHealthy != true ||
        PatchPlan?.HasWork == true;

    /// <summary>
    /// With no reachable feed, a healthy install with a known local version counts as verified even
    /// though IsClientCurrent cannot be established.
    /// </summary>
    public bool IsClientVerified =>
        SelectedInstall is not null &&
        HealthCheck?.IsHealthy == true &&
        !HasRequiredClientRepair &&
        (IsClientCurrent || (!HasPatchFeedAvailable && HasKnownLocalClientVersion));

    /// <summary>
    /// Only a full-verification plan with work counts here; an incremental plan with work does not
    /// block verification.
    /// </summary>
    private bool HasRequiredClientRepair =>
        HealthCheck?.IsHealthy != true ||
        ClientQuickCheck?.BlockingRepairRequired == true ||
        PatchPlan is { IsFullVerification: true, HasWork: true };
}
