/*
 * Read-only display properties for the main window's profile, battle pass, shop, donation and
 * daily-reward panels. None of them store anything: each getter rebuilds its text, flag or
 * selection from shared state such as AccountSummary, BattlePassSummary, DailyRewardsSummary, the
 * reward, quest, offer and shop collections, and the busy and authentication flags. Because
 * ObservableObject only refreshes bindings that are named in a change notification, a new value
 * shows only after such a notification is raised for the property. Several properties chain off
 * one another. For example, CanClaimAllBattlePassRewards reads BattlePassClaimableRewardsCount,
 * and the daily catch-up checks go through DailyDevotionClaimPlan.Build and Cost against
 * AvailableBloodLumenBalance.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.App.Shop;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// A non-blank username wins. Otherwise the label only says whether a Discord id exists. The
    /// null-forgiving operators in the last branch hold because that branch is reached only when
    /// the username is non-blank, which means AccountSummary is not null.
    /// </summary>
    public string ProfileDiscordLabel =>
        string.IsNullOrWhiteSpace(AccountSummary?.DiscordUsername)
            ? (string.IsNullOrWhiteSpace(AccountSummary?.DiscordId)
                ? "No Discord link yet"
                : "Discord linked")
            : AccountSummary!.DiscordUsername!;

    public string ProfileRoleSummary
    {
        get
        {
            // Any null result from GetHighestLevelRole, whatever its cause, falls through to the
            // no-characters message.
            var role = GetHighestLevelRole(AccountSummary);
            if (role is null)
            {
                return "No characters loaded yet.";
            }

            // For example, a level 90 role with Ascended false reads "Name | Lv 90 | Faction |
            // Pre-Ascended".
            return $"{role.Name} | Lv {role.Level} | {role.Faction} | {(role.Ascended ? "Ascended" : "Pre-Ascended")}";
        }
    }

    public string AccountOverviewText =>
        AccountSummary is null
            ? "Account overview unavailable."
            : $"{AccountSummary.Roles.Count} characters | {AccountSummary.WebsiteVotes} votes | {AccountSummary.Kills} kills / {AccountSummary.Deaths} deaths";

    public string ArmoryOverviewText =>
        AccountSummary is null
            ? "Armory data unavailable."
            : $"{AccountSummary.Roles.Count} characters | {AccountSummary.PvpEventTokens:N0} PvP tokens ready";

    public string BattlePassOverviewText =>
        BattlePassSummary is null
            ? "Login to load battle pass progress."
            : $"Level {BattlePassSummary.CurrentLevel}/{BattlePassSummary.TotalLevels} | {BattlePassSummary.TotalXp:N0} XP | {BattlePassSummary.DaysRemaining} days left";

    public string BattlePassSeasonTitle =>
        BattlePassSummary is null ? "Battle Pass" : BattlePassSummary.SeasonName;

    /// <summary>
    /// Three states are possible: signed out, signed in while waiting for the summary, and loaded.
    /// Only the loaded state shows the claimable count.
    /// </summary>
    public string BattlePassSeasonSubtitle =>
        BattlePassSummary is null
            ? IsAuthenticated
                ? "Syncing the current season, rewards, and claim state."
                : "Sign in to sync the current season, rewards, and claim state."
            : $"{BattlePassSummary.DaysRemaining} days left | {BattlePassClaimableRewardsCount} rewards ready";

    public double BattlePassProgressPercent
    {
        get
        {
            if (BattlePassSummary is null)
            {
                return 0d;
            }

            // A positive TotalXpRequired from the summary wins. Otherwise the total is TotalLevels
            // times XpPerLevel (floored at 1), raised to at least TotalXp. Example: 50 levels,
            // XpPerLevel 0 and TotalXp 120 give max(50, 120) = 120, so the bar reads 100%.
            var required = BattlePassSummary.TotalXpRequired > 0
                ? BattlePassSummary.TotalXpRequired
                : Math.Max(BattlePassSummary.TotalLevels * Math.Max(1, BattlePassSummary.XpPerLevel), BattlePassSummary.TotalXp);
            // This is reached when TotalLevels is 0 and TotalXp is 0 or negative. Returning 0
            // avoids dividing by zero.
            if (required <= 0)
            {
                return 0d;
            }

            // Clamping keeps the result within 0–100. For example, TotalXp 12,500 against a
            // required 50,000 gives 25.
            var clampedXp = Math.Clamp(BattlePassSummary.TotalXp, 0, required);
            return clampedXp * 100d / required;
        }
    }

    public string BattlePassProgressText
    {
        get
        {
            if (BattlePassSummary is null)
            {
                return "Progress will appear after login.";
            }

            // This fallback differs from the one in BattlePassProgressPercent because it is not
            // raised to TotalXp. The text can therefore read "120 / 50 XP" while the bar shows
            // full.
            var required = BattlePassSummary.TotalXpRequired > 0
                ? BattlePassSummary.TotalXpRequired
                : Math.Max(1, BattlePassSummary.TotalLevels * Math.Max(1, BattlePassSummary.XpPerLevel));
            return $"{BattlePassSummary.TotalXp:N0} / {required:N0} XP";
        }
    }

    public string BattlePassXpSourcesText =>
        BattlePassSummary is null
            ? "Vote and hourly XP rates will sync after login."
            : $"Vote +{BattlePassSummary.VoteXp:N0} XP | Hourly +{BattlePassSummary.HourlyXp:N0} XP | Buy +{BattlePassSummary.XpPerPurchase:N0} XP";

    public bool HasBattlePassRewards => BattlePassRewards.Count > 0;

    /// <summary>
    /// The count is computed by enumerating the rewards on every read, and the subtitle, claim-all
    /// flag and claimable text each trigger their own pass.
    /// </summary>
    public int BattlePassClaimableRewardsCount =>
        BattlePassRewards.Count(reward => reward.CanClaim);

    /// <summary>
    /// Claim-all is allowed only when signed in, not busy, and at least one reward has CanClaim
    /// set.
    /// </summary>
    public bool CanClaimAllBattlePassRewards =>
        IsAuthenticated && !IsBusy && BattlePassClaimableRewardsCount > 0;

    public string BattlePassClaimableRewardsText =>
        !HasBattlePassRewards
            ? "Reward cards will populate here once the season sync finishes."
            : BattlePassClaimableRewardsCount > 0
                ? $"{BattlePassClaimableRewardsCount} rewards are ready to claim."
                : "No rewards are ready to claim right now.";

    /// <summary>
    /// The floors stop the label from showing 0 XP or a negative cost. A cost of 0 still shows
    /// here, but CanPurchaseBattlePassXp then stays false.
    /// </summary>
    public string BattlePassPurchaseButtonText =>
        BattlePassSummary is null
            ? "Buy XP"
            : $"+{Math.Max(1, BattlePassSummary.XpPerPurchase):N0} XP for {Math.Max(0, BattlePassSummary.BloodLumenCost):N0} Blood Lumen";

    public string BattlePassPurchaseButtonCompactText =>
        BattlePassSummary is null
            ? "Buy XP"
            : $"+{Math.Max(1, BattlePassSummary.XpPerPurchase):N0} XP for {Math.Max(0, BattlePassSummary.BloodLumenCost):N0} BL";

    /// <summary>
    /// A missing account summary counts as a balance of 0. Because the cost must be positive, the
    /// comparison then fails.
    /// </summary>
    public bool CanPurchaseBattlePassXp =>
        IsAuthenticated &&
        BattlePassSummary is not null &&
        BattlePassSummary.BloodLumenCost > 0 &&
        (AccountSummary?.BloodLumen ?? 0d) >= BattlePassSummary.BloodLumenCost;

    /// <summary>
    /// A signed-in user with rewards gets an empty string. The signed-out message takes priority
    /// over whether rewards exist.
    /// </summary>
    public string BattlePassEmptyStateText =>
        !IsAuthenticated
            ? "Login to load battle pass rewards and claim buttons."
            : HasBattlePassRewards
                ? string.Empty
                : "Battle Pass data is syncing.";

    /// <summary>
    /// This depends only on the reward count, not on authentication.
    /// </summary>
    public bool ShowBattlePassEmptyState => !HasBattlePassRewards;

    public string BattlePassHeroLevelText =>
        $"{Math.Max(0, BattlePassSummary?.CurrentLevel ?? 0):N0}";

    /// <summary>
    /// The property pattern binds the summary as active only when SeasonNumber is above 0. A null
    /// summary or a season of 0 or below shows "Current Season".
    /// </summary>
    public string BattlePassHeroSeasonText =>
        BattlePassSummary is { SeasonNumber: > 0 } active
            ? $"Season {active.SeasonNumber}"
            : "Current Season";

    public string BattlePassLevelXpText =>
        BattlePassSummary is null
            ? "0"
            : $"{Math.Max(0, BattlePassSummary.CurrentXp):N0} / {Math.Max(1, BattlePassSummary.XpPerLevel):N0}";

    /// <summary>
    /// Math.Min caps the next level at TotalLevels, so level 50 of 50 reads "Level 50 -&gt; 50".
    /// </summary>
    public string BattlePassCurrentLevelRangeLabel =>
        BattlePassSummary is null
            ? "Level progress"
            : $"Level {BattlePassSummary.CurrentLevel} -> {Math.Min(BattlePassSummary.TotalLevels, BattlePassSummary.CurrentLevel + 1)}";

    public double BattlePassCurrentLevelProgressPercent
    {
        get
        {
            if (BattlePassSummary is null)
            {
                return 0d;
            }

            // Per-level progress uses CurrentXp against XpPerLevel (floored at 1). For example,
            // 450 of 1,000 gives 45.
            var required = Math.Max(1, BattlePassSummary.XpPerLevel);
            var clampedXp = Math.Clamp(BattlePassSummary.CurrentXp, 0, required);
            return clampedXp * 100d / required;
        }
    }

    public string BattlePassCurrentLevelProgressText =>
        BattlePassSummary is null
            ? "0 / 0 XP"
            : $"{Math.Max(0, BattlePassSummary.CurrentXp):N0} / {Math.Max(1, BattlePassSummary.XpPerLevel):N0} XP";

    /// <summary>
    /// This matches BattlePassCurrentLevelRangeLabel but uses an arrow glyph instead of "-&gt;".
    /// </summary>
    public string BattlePassCurrentLevelRangeText =>
        BattlePassSummary is null
            ? "Level progress"
            : $"Level {BattlePassSummary.CurrentLevel} → {Math.Min(BattlePassSummary.TotalLevels, BattlePassSummary.CurrentLevel + 1)}";

    /// <summary>
    /// GetBattlePassRewardByOffset takes an offset relative to the selected reward. The previous
    /// and next flags below are just null checks on offsets -1 and +1.
    /// </summary>
    public ClassicBattlePassRewardSummary? SelectedBattlePassReward =>
        GetBattlePassRewardByOffset(0);

    public ClassicBattlePassRewardSummary? PreviousBattlePassReward =>
        GetBattlePassRewardByOffset(-1);

    public ClassicBattlePassRewardSummary? NextBattlePassReward =>
        GetBattlePassRewardByOffset(1);

    public bool CanShowPreviousBattlePassReward => PreviousBattlePassReward is not null;

    public bool CanShowNextBattlePassReward => NextBattlePassReward is not null;

    /// <summary>
    /// ShopCategoryCount rebuilds the distinct category list on each read.
    /// </summary>
    public string ShopOverviewText =>
        FeaturedShopItems.Count == 0
            ? "No featured offers loaded yet."
            : $"{FeaturedShopItems.Count} featured offers across {ShopCategoryCount} categories.";

    public string ShopSectionHeading =>
        SelectedShopSection?.Heading ?? "Lumen Shop";

    public string ShopSectionDescription =>
        SelectedShopSection?.Description ?? "Launcher shop categories are synchronizing.";

    /// <summary>
    /// The currency key match is exact and case-sensitive. A null section falls back to "lumen",
    /// and any unrecognised key takes the default branch. The balance label and value below use the
    /// same keys.
    /// </summary>
    public string ShopCurrencyIconSource =>
        (SelectedShopSection?.CurrencyType ?? "lumen") switch
        {
            "gold" => "Assets/Modules/gold.png",
            "pvp_event_token" => "Assets/Modules/pvp.png",
            _ => "Assets/Modules/lumen.png"
        };

    public string ShopBalanceLabel =>
        (SelectedShopSection?.CurrencyType ?? "lumen") switch
        {
            "gold" => "Your Gold:",
            "pvp_event_token" => "Your PvP Tokens:",
            _ => "Your Balance:"
        };

    /// <summary>
    /// Gold and Lumen reuse their balance text properties, while PvP formats the token count
    /// directly, with 0 when no account summary is loaded.
    /// </summary>
    public string ShopBalanceValue =>
        (SelectedShopSection?.CurrencyType ?? "lumen") switch
        {
            "gold" => GoldBalanceText,
            "pvp_event_token" => $"{AccountSummary?.PvpEventTokens ?? 0:N0}",
            _ => LumenBalanceText
        };

    public string ShopRoleLabel =>
        SelectedShopRole is null
            ? "Select a character to receive purchases."
            : $"{SelectedShopRole.Name}   Lv {SelectedShopRole.Level}   {SelectedShopRole.Faction}";

    /// <summary>
    /// The tab label is lowercased with invariant rules, so the placeholder is culture-independent.
    /// </summary>
    public string ShopSearchPlaceholder =>
        SelectedShopSection is not null
            ? $"Search {SelectedShopSection.TabLabel.ToLowerInvariant()} items..."
            : "Search all items...";

    /// <summary>
    /// These mode checks ignore case. A value matching neither "purchase" nor "transfer" leaves
    /// both flags false, and the delivery-method pair works the same way.
    /// </summary>
    public bool IsDonationPurchaseMode =>
        string.Equals(SelectedDonationMode, "purchase", StringComparison.OrdinalIgnoreCase);

    public bool IsDonationTransferMode =>
        string.Equals(SelectedDonationMode, "transfer", StringComparison.OrdinalIgnoreCase);

    public bool IsDonationWebsiteDeliveryMode =>
        string.Equals(SelectedDonationDeliveryMethod, "in-website", StringComparison.OrdinalIgnoreCase);

    public bool IsDonationGameDeliveryMode =>
        string.Equals(SelectedDonationDeliveryMethod, "in-game", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An explicitly selected offer wins, otherwise the first offer is used. The result is null
    /// only when DonationOffers is empty.
    /// </summary>
    public ClassicDonationOfferSummary? SelectedDonationOffer =>
        DonationOffers.FirstOrDefault(offer => offer.IsSelected)
        ?? DonationOffers.FirstOrDefault();

    public string DonationBalanceValue =>
        BloodLumenBalanceText;

    /// <summary>
    /// Only "in-game" (any case) switches to Jadens. Any other delivery method, including null,
    /// uses Blood Lumen.
    /// </summary>
    public string DonationOfferCurrencyIconSource =>
        string.Equals(SelectedDonationDeliveryMethod, "in-game", StringComparison.OrdinalIgnoreCase)
            ? "Assets/Modules/jaden-icon.png"
            : "Assets/Modules/blood-lumen.png";

    public string DonationOfferCurrencyLabel =>
        string.Equals(SelectedDonationDeliveryMethod, "in-game", StringComparison.OrdinalIgnoreCase)
            ? "Jadens"
            : "Blood Lumen";

    public string DonationSupportSummary =>
        "Support Lumen and receive Blood Lumen, convertible to Jadens.";

    /// <summary>
    /// A negative backing count is shown as 0, so the badge below turns on only for a positive
    /// count.
    /// </summary>
    public int SpecialOffersAvailableCount =>
        Math.Max(0, _specialOffersAvailableCount);

    public bool HasSpecialOffersTabBadge =>
        SpecialOffersAvailableCount > 0;

    public string DonationCryptoButtonText =>
        IsCreatingDonationInvoice
            ? "Preparing Crypto Invoice..."
            : "Offer with Crypto (30% Celestial Blessing!)";

    /// <summary>
    /// Crypto invoices and checkout share the same gate. Both need a selected offer, no invoice or
    /// checkout already in progress, and a non-blank access token besides the authenticated flag.
    /// </summary>
    public bool CanCreateCryptoDonation =>
        IsAuthenticated &&
        SelectedDonationOffer is not null &&
        !IsCreatingDonationInvoice &&
        !IsOpeningDonationCheckout &&
        !string.IsNullOrWhiteSpace(_classicAccessToken);

    public bool CanOpenDonationCheckout =>
        IsAuthenticated &&
        SelectedDonationOffer is not null &&
        !IsCreatingDonationInvoice &&
        !IsOpeningDonationCheckout &&
        !string.IsNullOrWhiteSpace(_classicAccessToken);

    public string DonationDeliveryInfoTitle =>
        string.Equals(SelectedDonationDeliveryMethod, "in-game", StringComparison.OrdinalIgnoreCase)
            ? "Game Delivery Benefits"
            : "Blood Lumen Benefits";

    public string DonationDeliveryInfoText =>
        string.Equals(SelectedDonationDeliveryMethod, "in-game", StringComparison.OrdinalIgnoreCase)
            ? "Receive Jadens directly in the game after checkout.\n" +
              "Choose this when you want instant in-game spending power."
            : "Keep Blood Lumen on your website account.\n" +
              "Transfer it later, trade on the market, or sponsor realm-wide rates.";

    public string DonationGameTransferButtonText =>
        IsTransferringDonationToGame
            ? "Converting..."
            : "Transfer to Game";

    public string DonationAccountTransferButtonText =>
        IsTransferringDonationToAccount
            ? "Transferring..."
            : "Transfer to Another Account";

    /// <summary>
    /// The parsed amount must lie in the range from just above 0 up to AvailableBloodLumenBalance.
    /// For example, with 500 available, 500 passes and 501 or 0 fails.
    /// </summary>
    public bool CanTransferBloodLumenToGame =>
        IsAuthenticated &&
        !IsTransferringDonationToGame &&
        ParsedDonationGameAmount > 0 &&
        ParsedDonationGameAmount <= AvailableBloodLumenBalance &&
        !string.IsNullOrWhiteSpace(_classicAccessToken);

    /// <summary>
    /// This has the same range rule as the game transfer, plus a non-blank recipient account.
    /// </summary>
    public bool CanTransferBloodLumenToAccount =>
        IsAuthenticated &&
        !IsTransferringDonationToAccount &&
        ParsedDonationAccountAmount > 0 &&
        ParsedDonationAccountAmount <= AvailableBloodLumenBalance &&
        !string.IsNullOrWhiteSpace(_classicAccessToken) &&
        !string.IsNullOrWhiteSpace(DonationRecipientAccount);

    /// <summary>
    /// Count - 1 &lt; 0 is true only when VisibleShopItems is empty.
    /// </summary>
    public string ShopEmptyStateText =>
        !IsAuthenticated
            ? "Log in to browse the Classic account shop."
            : VisibleShopItems.Count - 1 < 0
                ? "No items match the current section filters."
                : string.Empty;

    /// <summary>
    /// Blank categories are dropped. Case-insensitive Distinct keeps the first spelling seen, so
    /// "Gear", "gear", "Mounts" becomes "Gear", "Mounts", sorted ignoring case. The list is rebuilt
    /// on every read.
    /// </summary>
    public IReadOnlyList<string> ShopCategories =>
        FeaturedShopItems
            .Select(item => item.Category)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public int ShopCategoryCount => ShopCategories.Count;

    /// <summary>
    /// The spotlight is simply the first featured item in collection order.
    /// </summary>
    public ClassicShopItemSummary? ShopSpotlightItem =>
        FeaturedShopItems.FirstOrDefault();

    public bool HasShopSpotlightItem => ShopSpotlightItem is not null;

    public string ShopSpotlightName =>
        ShopSpotlightItem?.Name ?? "Featured stock syncing...";

    /// <summary>
    /// When a subcategory is present, it is joined to the category with a bullet separator.
    /// </summary>
    public string ShopSpotlightCategoryText =>
        ShopSpotlightItem is null
            ? "Launcher catalog"
            : string.IsNullOrWhiteSpace(ShopSpotlightItem.SubCategory)
                ? ShopSpotlightItem.Category
                : $"{ShopSpotlightItem.Category} • {ShopSpotlightItem.SubCategory}";

    /// <summary>
    /// An Amount of zero or below is shown as a single unlock instead of a bundle size.
    /// </summary>
    public string ShopSpotlightAmountText =>
        ShopSpotlightItem is null
            ? "Waiting for featured offer rotation."
            : ShopSpotlightItem.Amount <= 0
                ? "Single unlock item"
                : $"{ShopSpotlightItem.Amount:N0}x bundle amount";

    public string ShopSpotlightPriceText =>
        ShopSpotlightItem is null
            ? "--"
            : $"{ShopSpotlightItem.Price:N0}";

    /// <summary>
    /// Only a null IconUrl falls back to the bundled shop icon.
    /// </summary>
    public string ShopSpotlightIconSource =>
        ShopSpotlightItem?.IconUrl ?? "Assets/Modules/shop.png";

    public string ShopBalanceHint =>
        !IsAuthenticated
            ? "Log in to reveal balances and account-aware shop tools."
            : $"{LumenBalanceText} Lumen ready for launcher purchases.";

    /// <summary>
    /// The day denominator is a fixed 28 and does not come from the summary.
    /// </summary>
    public string DailyRewardsOverviewText =>
        DailyRewardsSummary is null
            ? "Login to load daily rewards."
            : $"Day {DailyRewardsSummary.CurrentDay}/28 | Streak {DailyRewardsSummary.StreakCount} | Missed {DailyRewardsSummary.MissedDays}";

    public string DailyQuestTitle => "Daily Quests";

    /// <summary>
    /// Negative quest rewards count as 0 in the total.
    /// </summary>
    public int DailyQuestTotalReward =>
        DailyQuests.Sum(quest => Math.Max(0, quest.RewardAmount));

    /// <summary>
    /// A quest counts as claimable only while it is flagged Claimable and not yet Claimed.
    /// </summary>
    public int DailyQuestClaimableCount =>
        DailyQuests.Count(quest => quest.Claimable && !quest.Claimed);

    public int DailyQuestClaimedCount =>
        DailyQuests.Count(quest => quest.Claimed);

    /// <summary>
    /// A claimed quest counts as completed even if its Completed flag is false.
    /// </summary>
    public int DailyQuestCompletedCount =>
        DailyQuests.Count(quest => quest.Completed || quest.Claimed);

    public string DailyQuestBonusText =>
        $"{Math.Max(0, DailyQuestTotalReward):N0} Bonus Lumen";

    public string DailyQuestSummaryText =>
        DailyQuests.Count == 0
            ? "Complete voting, Daily Seal, and daily devotion for 20 bonus Lumen each day."
            : $"{DailyQuestCompletedCount:N0}/{DailyQuests.Count:N0} daily quests completed toward {DailyQuestBonusText}.";

    /// <summary>
    /// The remaining count is Count minus completed, floored at 0. Exactly 1 takes the singular
    /// "task", and any other number takes "tasks".
    /// </summary>
    public string DailyQuestStatusText =>
        DailyQuests.Count == 0
            ? "Daily quests will appear after login."
            : DailyQuestCompletedCount == DailyQuests.Count
                ? "All daily quest tasks are complete."
                : $"{Math.Max(0, DailyQuests.Count - DailyQuestCompletedCount):N0} task{(Math.Max(0, DailyQuests.Count - DailyQuestCompletedCount) == 1 ? string.Empty : "s")} remaining today.";

    /// <summary>
    /// The month name comes from the local clock, formatted in English through the invariant
    /// culture. It does not depend on the rewards data.
    /// </summary>
    public string DailyRewardsMonthTitle =>
        DateTime.Now.ToString("MMMM", CultureInfo.InvariantCulture);

    public string DailyRewardsHeroTitle =>
        $"Daily Devotion - {DailyRewardsMonthTitle}";

    public string DailyRewardsHeroSubtitle =>
        "Claim your daily devotion rewards to aid your cultivation journey.";

    public bool HasDailyRewards => DailyRewardDays.Count > 0;

    /// <summary>
    /// Today's entry wins, otherwise the first claimable entry. The result is null when neither
    /// exists.
    /// </summary>
    public ClassicDailyRewardDaySummary? CurrentDailyReward =>
        DailyRewardDays.FirstOrDefault(reward => reward.IsToday) ??
        DailyRewardDays.FirstOrDefault(reward => reward.Claimable);

    /// <summary>
    /// This is the first past, unclaimed entry in list order.
    /// </summary>
    public ClassicDailyRewardDaySummary? OldestMissedDailyReward =>
        DailyRewardDays.FirstOrDefault(reward => reward.IsPast && !reward.Claimed);

    public IReadOnlyList<ClassicDailyRewardDaySummary> DailyRewardsWeek1 => GetDailyRewardWeek(0);

    public IReadOnlyList<ClassicDailyRewardDaySummary> DailyRewardsWeek2 => GetDailyRewardWeek(1);

    public IReadOnlyList<ClassicDailyRewardDaySummary> DailyRewardsWeek3 => GetDailyRewardWeek(2);

    public IReadOnlyList<ClassicDailyRewardDaySummary> DailyRewardsWeek4 => GetDailyRewardWeek(3);

    public bool CanClaimCurrentDailyReward => CurrentDailyReward?.Claimable == true;

    /// <summary>
    /// The pattern binds the missed entry so affordability is checked against that specific day.
    /// </summary>
    public bool CanCatchUpOneDailyReward
        => OldestMissedDailyReward is { } oldestMissed && CanAffordDailyRewardCatchUp(oldestMissed);

    public bool CanCatchUpAllDailyRewards
    {
        get
        {
            // A claimable current reward alone enables claim-all, whatever the catch-up cost.
            if (CanClaimCurrentDailyReward)
            {
                return true;
            }

            // Otherwise a non-null, non-empty plan is needed whose total cost fits within
            // AvailableBloodLumenBalance.
            var cascadePlan = DailyDevotionClaimPlan.Build(DailyRewardDays);
            return cascadePlan is { Count: > 0 } &&
                   AvailableBloodLumenBalance >= DailyDevotionClaimPlan.Cost(cascadePlan);
        }
    }

    /// <summary>
    /// An unclaimed day counts if it is claimable now or its catch-up is affordable. This count
    /// drives the tab badge.
    /// </summary>
    public int DailyRewardsActionableCount =>
        DailyRewardDays.Count(reward =>
            !reward.Claimed &&
            (reward.Claimable || CanAffordDailyRewardCatchUp(reward)));

    public bool HasDailyRewardsTabBadge => DailyRewardsActionableCount > 0;

    public string DailyRewardsCurrentActionText =>
        CurrentDailyReward?.Claimable == true
            ? $"Claim Reward Day {CurrentDailyReward.Day}"
            : "No reward ready";

    /// <summary>
    /// The displayed cost is floored at 1.
    /// </summary>
    public string DailyRewardsCatchUpOneText =>
        OldestMissedDailyReward is { } oldestMissedDailyReward
            ? $"Catch Up Day {oldestMissedDailyReward.Day} ({Math.Max(1, oldestMissedDailyReward.CatchUpCost):N0} BL)"
            : "Catch Up 1 Day";

    /// <summary>
    /// The plan is built again here, separately from CanCatchUpAllDailyRewards.
    /// </summary>
    public string DailyRewardsCatchUpAllText
        => $"Claim All ({DailyDevotionClaimPlan.Cost(DailyDevotionClaimPlan.Build(DailyRewardDays)):N0} Blood Lumen)";

    public string DailyRewardsStreakHeadline =>
        DailyRewardsSummary is null
            ? "Daily devotion is syncing."
            : $"Streak - {DailyRewardsSummary.TotalDays} Days This Month";

    /// <summary>
    /// Missed days take priority over the streak text. Otherwise, a streak of 0 or below, 1–6,
    /// 7–20, and 21 or more each pick their own line.
    /// </summary>
    public string DailyRewardsMotivationText =>
        DailyRewardsSummary is null
            ? "Login to view this month's devotion path."
            : DailyRewardsSummary.MissedDays > 0
                ? $"You've missed {DailyRewardsSummary.MissedDays} day{(DailyRewardsSummary.MissedDays == 1 ? string.Empty : "s")}. Catch up to maintain your streak."
                : DailyRewardsSummary.StreakCount switch
                {
                    <= 0 => "Begin your journey of daily devotion.",
                    < 7 => "You're building momentum. Keep it up.",
                    < 21 => "Excellent dedication. Special rewards await.",
                    _ => "Master of devotion. Grand finale approaches."
                };
}
