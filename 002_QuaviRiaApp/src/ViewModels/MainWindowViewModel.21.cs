using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.App.Shop;
using QuaviRia.Core.Models;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The generated property raises change notification, so the token animation follows each state
    /// string assigned here.
    /// </summary>
    [ObservableProperty]
    private string pvpTokensAnimationState = "Idle";

    /// <summary>
    /// The first entry of LauncherShopSections is the opening section, so that collection must
    /// never be empty or building the view model throws.
    /// </summary>
    [ObservableProperty]
    private LauncherShopSectionOption selectedShopSection = LauncherShopSections[0];

    /// <summary>
    /// Starts on the first default subcategory, which likewise requires DefaultShopSubcategories to
    /// hold at least one entry.
    /// </summary>
    [ObservableProperty]
    private LauncherShopSubcategoryOption selectedShopSubcategory = DefaultShopSubcategories[0];

    [ObservableProperty]
    private ClassicRoleSummary? selectedShopRole;

    [ObservableProperty]
    private bool isShopRolePickerOpen;

    [ObservableProperty]
    private string shopSearchText = string.Empty;

    /// <summary>
    /// The mode is a plain string key, so any value compared against it must match exactly.
    /// </summary>
    [ObservableProperty]
    private string selectedDonationMode = "game-currency";

    [ObservableProperty]
    private string selectedDonationDeliveryMethod = string.Empty;

    [ObservableProperty]
    private bool showDonationDeliveryInfo;

    /// <summary>
    /// Amounts are kept as raw text so the input box can hold anything the user types, including
    /// partial or non-numeric input.
    /// </summary>
    [ObservableProperty]
    private string donationGameAmountText = "100";

    [ObservableProperty]
    private string donationAccountAmountText = "100";

    [ObservableProperty]
    private string donationRecipientAccount = string.Empty;

    /// <summary>
    /// Each busy flag tracks one donation step on its own, so several can be true at once.
    /// </summary>
    [ObservableProperty]
    private bool isCreatingDonationInvoice;

    [ObservableProperty]
    private bool isOpeningDonationCheckout;

    [ObservableProperty]
    private bool isTransferringDonationToGame;

    [ObservableProperty]
    private bool isTransferringDonationToAccount;

    [ObservableProperty]
    private ClassicBattlePassSummary? battlePassSummary;

    [ObservableProperty]
    private int selectedBattlePassLevel = 1;

    [ObservableProperty]
    private ClassicDailyRewardsSummary? dailyRewardsSummary;

    [ObservableProperty]
    private ClassicWheelSummary? wheelSummary;

    [ObservableProperty]
    private bool isWheelSpinning;

    [ObservableProperty]
    private string wheelResultText = string.Empty;

    [ObservableProperty]
    private string selectedRewardsCategory = "coins";

    [ObservableProperty]
    private string promoCodeInput = string.Empty;

    [ObservableProperty]
    private bool isRedeemingPromoCode;

    [ObservableProperty]
    private string promoRedemptionStatusText = string.Empty;

    [ObservableProperty]
    private ClassicRoleSummary? selectedStashRole;

    [ObservableProperty]
    private bool isStashRolePickerOpen;

    [ObservableProperty]
    private string selectedStashView = "grid";

    [ObservableProperty]
    private string stashSearchText = string.Empty;

    [ObservableProperty]
    private bool isRefreshingStash;

    [ObservableProperty]
    private bool isAutoStackingStash;
}
