/*
 * Display-ready models for the launcher's activity screens: special offers, login popup events,
 * the battle pass, daily rewards, daily quests and account reward items. Callers fill the settable
 * properties, and get-only properties build display text from them each time they are read. Two
 * classes derive from ObservableObject and use generated observable properties; their partial
 * change hooks raise PropertyChanged for the text that depends on them, so bound views refresh.
 * The other classes raise no notifications, so their derived text changes only when a view reads
 * it again.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuaviRia.Core.Models;

public sealed class ClassicSpecialOfferSummary
{
    public int Id { get; set; }
    public int CampaignId { get; set; }
    public string CampaignName { get; set; } = string.Empty;
    public string CampaignCadence { get; set; } = "monthly";
    public string Title { get; set; } = "Special Offer";
    public string? Subtitle { get; set; }
    public string? Description { get; set; }
    public string? ValueLabel { get; set; }
    public string? BadgeText { get; set; }
    public string? LimitedText { get; set; }
    public string BackgroundImage { get; set; } = string.Empty;
    public decimal PriceUsd { get; set; }
    public string DeliveryMode { get; set; } = "both";
    public double BaseCreditAmount { get; set; }
    public double BonusBloodLumen { get; set; }
    public double BonusJadens { get; set; }
    public int BonusPercentBloodLumen { get; set; }
    public int BonusPercentJadens { get; set; }
    public double TotalBloodLumen { get; set; }
    public double TotalJadens { get; set; }
    public DateTimeOffset? StartDateUtc { get; set; }
    public DateTimeOffset? EndDateUtc { get; set; }
    public int DisplayOrder { get; set; } = 1;
    public int TotalTiers { get; set; } = 1;
    public int PopupChancePercent { get; set; }
    public bool IsPreview { get; set; }
    public List<ClassicSpecialOfferRewardSummary> BonusItems { get; set; } = new();

    /// <summary>
    /// A CampaignName of null, empty or whitespace only, such as " ", falls back to Title.
    /// </summary>
    public string DisplayTitle =>
        !string.IsNullOrWhiteSpace(CampaignName)
            ? CampaignName
            : Title;

    /// <summary>
    /// Checked in order: ValueLabel, then Subtitle, then DeliveryMode. The DeliveryMode match is
    /// exact and case-sensitive, so "In-Game" gets the default text.
    /// </summary>
    public string DisplaySubtitle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(ValueLabel))
            {
                return ValueLabel;
            }

            if (!string.IsNullOrWhiteSpace(Subtitle))
            {
                return Subtitle;
            }

            return DeliveryMode switch
            {
                "in-website" => "Blood Lumen package",
                "in-game" => "Jaden package",
                _ => "Blood Lumen or Jadens package"
            };
        }
    }

    /// <summary>
    /// Both numbers are raised to at least 1, so DisplayOrder 0 with TotalTiers 3 gives "Tier 1/3".
    /// N0 adds group separators for large values.
    /// </summary>
    public string TierText => $"Tier {Math.Max(1, DisplayOrder):N0}/{Math.Max(1, TotalTiers):N0}";

    /// <summary>
    /// N2 uses the current culture's separators; 1234.5 gives "$1,234.50" under en-US.
    /// </summary>
    public string PriceText => $"${PriceUsd:N2}";

    /// <summary>
    /// The match is exact lowercase, so "Weekly", null or any unknown value shows "Monthly".
    /// </summary>
    public string CadenceText => CampaignCadence switch
    {
        "weekly" => "Weekly",
        "seasonal" => "Seasonal",
        _ => "Monthly"
    };

    /// <summary>
    /// For example, weekly cadence, DisplayOrder 2 of 4 tiers and price 9.99 give "Weekly - Tier
    /// 2/4 - $9.99".
    /// </summary>
    public string HubStatusText => $"{CadenceText} - {TierText} - {PriceText}";
}

public sealed class ClassicSpecialOfferRewardSummary
{
    public int Id { get; set; }
    /// <summary>
    /// Defaults to 1, so a reward built without an amount still counts as one item.
    /// </summary>
    public int Amount { get; set; } = 1;
    public string Name { get; set; } = string.Empty;
    public string IconUrl { get; set; } = string.Empty;
}

public sealed class ClassicLoginPopupEventSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Title { get; set; } = "Special Event";
    public string Description { get; set; } = string.Empty;
    public string BackgroundImage { get; set; } = string.Empty;
    public DateTimeOffset? StartDateUtc { get; set; }
    public DateTimeOffset? EndDateUtc { get; set; }
    public List<ClassicSpecialOfferRewardSummary> Rewards { get; set; } = new();
    public bool IsPreview { get; set; }
}

public sealed class ClassicBattlePassSummary
{
    public int SeasonNumber { get; set; }
    public string SeasonName { get; set; } = "Battle Pass";
    public int CurrentLevel { get; set; }
    public int TotalLevels { get; set; }
    public int CurrentXp { get; set; }
    public int TotalXp { get; set; }
    public int XpPerLevel { get; set; }
    public int TotalXpRequired { get; set; }
    public int DaysRemaining { get; set; }
    public int VoteXp { get; set; }
    public int HourlyXp { get; set; }
    public int BloodLumenCost { get; set; }
    public int XpPerPurchase { get; set; }
    public int ClaimedRewardsCount { get; set; }
    public List<int> ClaimedRewardLevels { get; set; } = new();
}

public sealed class ClassicBattlePassClaimAllResult
{
    public int ClaimedCount { get; set; }
    public List<int> ClaimedLevels { get; set; } = new();
    public ClassicBattlePassSummary? Status { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class ClassicBattlePassRewardItemSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Amount { get; set; }
    public string IconUrl { get; set; } = string.Empty;
}

public sealed partial class ClassicBattlePassRewardSummary : ObservableObject
{
    public int Level { get; set; }
    public bool IsPremium { get; set; }
    public int XpRequired { get; set; }

    /// <summary>
    /// The generator turns these four fields into IsUnlocked, IsClaimed, CanClaim and
    /// RemainingXpToUnlock, and each setter calls the matching OnXChanged hook below.
    /// </summary>
    [ObservableProperty]
    private bool isUnlocked;

    [ObservableProperty]
    private bool isClaimed;

    [ObservableProperty]
    private bool canClaim;

    [ObservableProperty]
    private int remainingXpToUnlock;

    public string TrackLabel => IsPremium ? "Premium" : "Standard";
    public string LevelLabel => $"Level {Level}";
    /// <summary>
    /// The first entry in Items drives the primary icon, name and amount. Items is a plain list, so
    /// adding items raises no notification for any text based on the items.
    /// </summary>
    public ClassicBattlePassRewardItemSummary? PrimaryItem => Items.FirstOrDefault();
    public string PrimaryItemIconUrl => PrimaryItem?.IconUrl ?? string.Empty;
    public string PrimaryItemName => PrimaryItem?.Name ?? "Reward";
    /// <summary>
    /// An amount of 0 or less shows as "x1"; 2500 shows as "x2,500".
    /// </summary>
    public string PrimaryItemAmountText => PrimaryItem is null ? string.Empty : $"x{Math.Max(1, PrimaryItem.Amount):N0}";
    public bool HasAdditionalItems => Items.Count > 1;
    /// <summary>
    /// With 4 items this gives "+3 more", because the primary item is not counted.
    /// </summary>
    public string AdditionalItemsText => HasAdditionalItems ? $"+{Items.Count - 1} more" : string.Empty;
    /// <summary>
    /// Only the first three items are listed, joined with a bullet. Amounts are not clamped here,
    /// so an amount of 0 reads "0x Name".
    /// </summary>
    public string RewardSummary => Items.Count == 0
        ? "Reward details are still syncing."
        : string.Join(" • ", Items.Take(3).Select(item => $"{item.Amount}x {item.Name}"));
    /// <summary>
    /// Precedence is claimed, then claimable, then unlocked, then remaining XP. A locked reward
    /// with 250 XP remaining reads "250 XP more"; with 0 remaining and XpRequired 1000 it reads
    /// "Unlocks at 1,000 XP".
    /// </summary>
    public string RewardStatusText => IsClaimed
        ? "Claimed"
        : CanClaim
            ? "Ready to claim"
            : IsUnlocked
                ? "Unlocked"
                : RemainingXpToUnlock > 0
                    ? $"{RemainingXpToUnlock:N0} XP more"
                    : $"Unlocks at {XpRequired:N0} XP";
    public string ClaimButtonText => IsClaimed
        ? "Claimed"
        : "Claim Reward";
    public List<ClassicBattlePassRewardItemSummary> Items { get; set; } = new();

    /// <summary>
    /// RewardStatusText reads all four observable values, so each hook must raise it. IsClaimed
    /// also drives ClaimButtonText. Any new dependent text needs its own notification added here.
    /// </summary>
    partial void OnIsUnlockedChanged(bool value) => OnPropertyChanged(nameof(RewardStatusText));
    partial void OnIsClaimedChanged(bool value)
    {
        OnPropertyChanged(nameof(RewardStatusText));
        OnPropertyChanged(nameof(ClaimButtonText));
    }

    partial void OnCanClaimChanged(bool value) => OnPropertyChanged(nameof(RewardStatusText));
    partial void OnRemainingXpToUnlockChanged(int value) => OnPropertyChanged(nameof(RewardStatusText));
}

public sealed class ClassicDailyRewardItemSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Amount { get; set; }
    public string IconUrl { get; set; } = string.Empty;
}

public sealed class ClassicDailyRewardDaySummary
{
    public int Day { get; set; }
    public bool Claimed { get; set; }
    public bool Claimable { get; set; }
    public bool IsPast { get; set; }
    public bool IsToday { get; set; }
    public bool IsFuture { get; set; }
    public bool IsSpecial { get; set; }
    public bool IsGrandFinale { get; set; }
    public int CatchUpCost { get; set; }
    public bool CanAffordCatchUp { get; set; } = true;
    public string CalendarDateText { get; set; } = string.Empty;
    public ClassicDailyRewardItemSummary? PrimaryItem => Items.FirstOrDefault();
    public string PrimaryItemIconUrl => PrimaryItem?.IconUrl ?? string.Empty;
    public string PrimaryItemAmountText => PrimaryItem is null ? string.Empty : $"{Math.Max(1, PrimaryItem.Amount):N0}";
    /// <summary>
    /// True when today's reward is claimable, or when a past day has a positive cost the user can
    /// pay. IsCatchUpAction is the same test without the Claimable branch, so it is true only for
    /// the paid catch-up path.
    /// </summary>
    public bool CanClaimOrCatchUp => !Claimed && (Claimable || (IsPast && CatchUpCost > 0 && CanAffordCatchUp));
    public bool IsCatchUpAction => !Claimed && !Claimable && IsPast && CatchUpCost > 0 && CanAffordCatchUp;
    /// <summary>
    /// A past day with CatchUpCost 0 falls through to "Locked". A cost of 50 that cannot be paid
    /// gives "Need BL".
    /// </summary>
    public string ActionText => Claimed
        ? "Claimed"
        : Claimable
            ? "Claim"
            : IsPast && CatchUpCost > 0
                ? CanAffordCatchUp ? "Catch Up" : "Need BL"
                : "Locked";
    /// <summary>
    /// Blank for claimed days, days that are not past, and costs of 0 or less; otherwise a cost of
    /// 1500 gives "1,500 BL", even when that past day is also Claimable.
    /// </summary>
    public string ActionCostText => Claimed || !IsPast || CatchUpCost <= 0
        ? string.Empty
        : $"{Math.Max(1, CatchUpCost):N0} BL";
    /// <summary>
    /// IsGrandFinale takes precedence over IsSpecial.
    /// </summary>
    public string CornerBadgeText => IsGrandFinale
        ? "FINAL"
        : IsSpecial
            ? "BONUS"
            : string.Empty;
    /// <summary>
    /// Unlike ActionText, a past day shows "Missed" only when the cost is both positive and
    /// affordable. Every other past day, including a cost of 0, shows "Need BL".
    /// </summary>
    public string StatusText => Claimed
        ? "Claimed"
        : Claimable
            ? "Claim"
            : IsPast
                ? CanAffordCatchUp && CatchUpCost > 0 ? "Missed" : "Need BL"
                : "Locked";
    public List<ClassicDailyRewardItemSummary> Items { get; set; } = new();
}

public sealed class ClassicDailyRewardsSummary
{
    /// <summary>
    /// Nothing here ties TotalDays to the number of entries in Rewards.
    /// </summary>
    public int TotalDays { get; set; } = 28;
    public int CurrentDay { get; set; }
    public int StreakCount { get; set; }
    public int MissedDays { get; set; }
    public int TotalCatchUpCost { get; set; }
    public bool HasClaimableToday { get; set; }
    public string LastClaimDateText { get; set; } = string.Empty;
    public string NextRewardText { get; set; } = string.Empty;
    public List<ClassicDailyRewardDaySummary> Rewards { get; set; } = new();
}

public sealed partial class ClassicDailyQuestSummary : ObservableObject
{
    /// <summary>
    /// The generator creates Completed, Claimable, Claimed and IsClaiming, which are wired to the
    /// hooks further down.
    /// </summary>
    [ObservableProperty]
    private bool completed;

    [ObservableProperty]
    private bool claimable;

    [ObservableProperty]
    private bool claimed;

    [ObservableProperty]
    private bool isClaiming;

    /// <summary>
    /// This uses an ordinal, case-insensitive compare without trimming, while the switches below
    /// trim and lowercase. So " wheel" maps to tab 4 and its icon but keeps Name here.
    /// </summary>
    public string DisplayName =>
        string.Equals(Key, "wheel", StringComparison.OrdinalIgnoreCase)
            ? "Daily Seal"
            : Name;
    public string DisplayDescription =>
        string.Equals(Key, "wheel", StringComparison.OrdinalIgnoreCase)
            ? "Open Daily Seal and complete your daily free claim."
            : Description;
    public int RewardAmount { get; set; }
    /// <summary>
    /// A null Key is treated as empty; any unrecognised key maps to 1.
    /// </summary>
    public int LauncherTabIndex => (Key ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "vote" => 5,
        "wheel" => 4,
        "devotion" => 8,
        _ => 1
    };
    public string IconSource => (Key ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "vote" => "Assets/Modules/vote.png",
        "wheel" => "Assets/Modules/daily-wheel-icon.png",
        "devotion" => "Assets/Modules/event-icon.png",
        _ => "Assets/Modules/scroll.png"
    };
    public string OpenActionText => (Key ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "vote" => "Open Vote",
        "wheel" => "Open Daily Seal",
        "devotion" => "Open Calendar",
        _ => "Open"
    };
    /// <summary>
    /// A negative RewardAmount is shown as "+0".
    /// </summary>
    public string RewardText => $"+{Math.Max(0, RewardAmount):N0} {CurrencyLabel}";
    /// <summary>
    /// Only "lumen", in any case, is renamed to "Lumen"; any other currency is shown exactly as
    /// given.
    /// </summary>
    public string CurrencyLabel => string.Equals(RewardCurrency, "lumen", StringComparison.OrdinalIgnoreCase)
        ? "Lumen"
        : RewardCurrency;
    /// <summary>
    /// Precedence is claimed, then claiming, then claimable, then the open label. The open labels
    /// repeat OpenActionText's mapping, so a label change must be made in both places.
    /// </summary>
    public string ActionButtonText => Claimed
        ? "Claimed"
        : IsClaiming
            ? "Claiming..."
            : Claimable
                ? $"Claim {Math.Max(0, RewardAmount):N0} {CurrencyLabel}"
                : (Key ?? string.Empty).Trim().ToLowerInvariant() switch
                {
                    "vote" => "Open Vote",
                    "wheel" => "Open Daily Seal",
                    "devotion" => "Open Calendar",
                    _ => "Open"
                };
    /// <summary>
    /// A claimable quest also counts as completed today, even if Completed is false.
    /// </summary>
    public string StatusText => Claimed
        ? "Claimed"
        : Claimable || Completed
            ? "Completed today"
            : "Not done yet";
    /// <summary>
    /// The task can be opened only while there is nothing to claim and it has not been claimed yet.
    /// </summary>
    public bool CanOpenTask => !Claimable && !Claimed;

    /// <summary>
    /// Completed affects only StatusText, because ActionButtonText does not read it. RewardAmount,
    /// Key and RewardCurrency are plain properties that raise nothing, so text built from them does
    /// not refresh when they change after binding.
    /// </summary>
    partial void OnCompletedChanged(bool value) => OnPropertyChanged(nameof(StatusText));
    partial void OnClaimableChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(ActionButtonText));
        OnPropertyChanged(nameof(CanOpenTask));
    }

    partial void OnClaimedChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(ActionButtonText));
        OnPropertyChanged(nameof(CanOpenTask));
    }

    partial void OnIsClaimingChanged(bool value) => OnPropertyChanged(nameof(ActionButtonText));
    /// <summary>
    /// The switches guard Key against null, since this setter accepts null despite the empty-string
    /// default.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string RewardCurrency { get; set; } = "lumen";
}

public sealed class ClassicAccountRewardItemSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Amount { get; set; }
    public string IconUrl { get; set; } = string.Empty;
}
