/*
 * Holds the shared state and the wiring of the main launcher view model: service fields, refresh
 * timestamps, the collections the window binds to, and the source-generated observable properties
 * with their starting values. The constructor stores the injected services and creates every
 * command, each bound to a handler method and, for some, a can-execute check. It then hooks the
 * change events of several collections so that computed properties are announced whenever their
 * source lists change. Last, it runs the donation, shop and lottery-preview initializers, after
 * those hooks are attached.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.App.Accounts;
using QuaviRia.App.Services;
using QuaviRia.App.Shop;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The cast fixes which constructor overload receives the null argument; a bare null in a
    /// target-typed new could match more than one overload that takes a reference type.
    /// </summary>
    private readonly LauncherSupportRepairService _launcherSupportRepairService = new((string?)null);
    /// <summary>
    /// Unlike the constructor parameters, these five helpers are created here, so each view model
    /// instance gets its own instances.
    /// </summary>
    private readonly ClientInstallStateService _clientInstallStateService = new();
    private readonly ClientManifestSnapshotService _clientManifestSnapshotService = new();
    private readonly PatchManifestService _patchManifestService = new();
    private readonly LauncherPresenceSessionStore _presenceSessionStore = new();
    /// <summary>
    /// Works with the stash selection wiring: every change to StashItems calls
    /// AttachStashSelectionHandlers (see the constructor).
    /// </summary>
    private readonly List<ClassicStashItemSummary> _stashSelectionSubscriptions = [];
    /// <summary>
    /// Starts at the same values as selectedServerProfileCode and selectedClientLocaleCode below.
    /// </summary>
    private string _presenceHelperServerProfileCode = "classic";
    private string _presenceHelperLocaleCode = "en";
    /// <summary>
    /// MinValue makes "now minus last refresh" as large as it can be. Any elapsed-time check
    /// against these stamps therefore treats the first refresh as overdue.
    /// </summary>
    private DateTimeOffset _lastStashRefreshUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastPvpEventsRefreshUtc = DateTimeOffset.MinValue;
    private LauncherSettings _settings = new();
    private DateTimeOffset _lastPatchProgressTelemetryUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts below zero, so a first progress report of 0% already lies 10 points away from the
    /// last recorded value.
    /// </summary>
    private double _lastPatchProgressTelemetryPercent = -10;
    private DateTimeOffset _lastNativeModuleRefreshUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastClientStateRefreshUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// A SemaphoreSlim with initial and maximum count 1 admits one holder at a time. Update checks
    /// and update installs each get their own gate, so each is serialized on its own and a check
    /// does not wait on an install.
    /// </summary>
    private readonly SemaphoreSlim _launcherUpdateCheckGate = new(1, 1);
    private readonly SemaphoreSlim _launcherUpdateInstallGate = new(1, 1);
    /// <summary>
    /// Starts empty. ModuleDeckPatchNotes is the separate observable collection the view binds to.
    /// </summary>
    private IReadOnlyList<ClassicPatchNoteSummary> _allModuleDeckNotes = [];
    /// <summary>
    /// Maps a Guid to the CancellationTokenSource of a game login attempt. The concurrent
    /// dictionary allows adds and removes from async continuations on different threads without
    /// extra locking.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> gameLoginAttempts = new();

    /// <summary>
    /// The first value of each pair is the code kept in SelectedUiLanguage, whose default "en"
    /// matches the first entry. The second is the display name.
    /// </summary>
    public IReadOnlyList<LanguageChoice> UiLanguages { get; } =
    [
        new("en", "English"),
        new("ru", "Русский"),
        new("es", "Español"),
        new("de", "Deutsch"),
        new("zh", "简体中文"),
        new("pt", "Português (BR)"),
        new("vi", "Tiếng Việt"),
        new("fr", "Français")
    ];

    /// <summary>
    /// These getter-only collections are never replaced, so XAML bindings and the constructor's
    /// CollectionChanged handlers stay attached for the view model's lifetime. Contents must be
    /// changed in place, because assigning a new collection is impossible.
    /// </summary>
    public ObservableCollection<GameInstallInfo> DiscoveredInstalls { get; } = [];
    public ObservableCollection<string> ActivityLog { get; } = [];
    public ObservableCollection<ClassicShopItemSummary> FeaturedShopItems { get; } = [];
    public ObservableCollection<LauncherShopSectionOption> ShopSections { get; } = [];
    public ObservableCollection<LauncherShopSubcategoryOption> ShopSubcategories { get; } = [];
    public ObservableCollection<ClassicShopItemSummary> VisibleShopItems { get; } = [];
    public ObservableCollection<ClassicDonationOfferSummary> DonationOffers { get; } = [];

    public ObservableCollection<ClassicMarketOrderSummary> MarketOrders { get; } = [];

    public ObservableCollection<ClassicMarketOrderSummary> SellMarketOrders { get; } = [];

    public ObservableCollection<ClassicMarketOrderSummary> BuyMarketOrders { get; } = [];

    public ObservableCollection<ClassicBattlePassRewardSummary> BattlePassRewards { get; } = [];

    public ObservableCollection<ClassicDailyRewardDaySummary> DailyRewardDays { get; } = [];

    public ObservableCollection<ClassicDailyQuestSummary> DailyQuests { get; } = [];

    public ObservableCollection<ClassicWheelSegmentSummary> WheelSegments { get; } = [];

    public ObservableCollection<ClassicAccountRewardSummary> AccountRewards { get; } = [];

    /// <summary>
    /// Has its own CollectionChanged handler in the constructor, which raises the same two
    /// notifications as AccountRewards.
    /// </summary>
    public ObservableCollection<ClassicAccountRewardSummary> VisibleAccountRewards { get; } = [];

    public ObservableCollection<ClassicStashItemSummary> StashItems { get; } = [];

    /// <summary>
    /// Rebuilt by RefreshVisibleStashItems each time StashItems changes. Its own handler then
    /// announces HasVisibleStashItems and StashEmptyStateText.
    /// </summary>
    public ObservableCollection<ClassicStashItemSummary> VisibleStashItems { get; } = [];

    public ObservableCollection<ClassicAccountRewardItemSummary> PromoRedemptionRewards { get; } = [];

    public ObservableCollection<ClassicPvpEventSummary> PvpEvents { get; } = [];

    /// <summary>
    /// Shares NotifyPvpPropertiesChanged with PvpEvents, so a change to either list refreshes the
    /// same dependent properties.
    /// </summary>
    public ObservableCollection<ClassicPvpEventSummary> VisiblePvpEvents { get; } = [];

    public ObservableCollection<ClassicEventSummary> PveEvents { get; } = [];

    public ObservableCollection<LauncherToastNotification> ToastNotifications { get; } = [];

    public ObservableCollection<ClassicPatchNoteSummary> ModuleDeckPatchNotes { get; } = [];

    public ObservableCollection<RememberedLauncherAccount> RememberedAccounts { get; } = [];

    public ObservableCollection<LauncherLotteryDefinition> LauncherSpinnerLotteries { get; } = [];

    public ObservableCollection<LauncherLotteryDefinition> LauncherWheelLotteries { get; } = [];

    public ObservableCollection<LauncherLotteryReelItem> LauncherLottoLeftReel { get; } = [];

    public ObservableCollection<LauncherLotteryReelItem> LauncherLottoCenterReel { get; } = [];

    public ObservableCollection<LauncherLotteryReelItem> LauncherLottoRightReel { get; } = [];

    public ObservableCollection<LauncherWheelPreviewSlot> LauncherWheelPreviewSlots { get; } = [];

    public ObservableCollection<LauncherLotteryCardItem> LauncherLottoCraneCards { get; } = [];

    public ObservableCollection<LauncherLottoBurstItem> LauncherLottoBurstItems { get; } = [];

    /// <summary>
    /// The CommunityToolkit source generator turns each annotated field into a public property,
    /// here NewsFilter, whose setter raises PropertyChanging and PropertyChanged. Code should set
    /// the generated property rather than the field, or no notification is raised.
    /// </summary>
    [ObservableProperty]
    private string newsFilter = "all";

    [ObservableProperty]
    private string statusHeadline = "Preparing launcher...";

    [ObservableProperty]
    private string patchApplyStatus = "Patcher idle.";

    [ObservableProperty]
    private string clientWorkDetail = "Waiting for client check.";

    [ObservableProperty]
    private string websiteBaseUrlInput = string.Empty;

    [ObservableProperty]
    private string backendBaseUrlInput = string.Empty;

    [ObservableProperty]
    private string discordApplicationIdInput = string.Empty;

    [ObservableProperty]
    private string jsonManifestUrlInput = string.Empty;

    [ObservableProperty]
    private string jsonVersionUrlInput = string.Empty;

    [ObservableProperty]
    private string launcherUpdateManifestUrlInput = string.Empty;

    /// <summary>
    /// The sound and music volume sliders both start at 32 on a percent scale.
    /// </summary>
    [ObservableProperty]
    private double uiSoundVolumePercent = 32;

    [ObservableProperty]
    private bool uiMusicEnabled = true;

    [ObservableProperty]
    private double uiMusicVolumePercent = 32;

    [ObservableProperty]
    private string selectedServerProfileCode = "classic";

    [ObservableProperty]
    private string selectedClientLocaleCode = "en";

    [ObservableProperty]
    private string selectedPvpEventsTab = "soon";

    [ObservableProperty]
    private string pvpSearchText = string.Empty;

    [ObservableProperty]
    private string pvpEventsStatusText = "PvP events will sync after login.";

    [ObservableProperty]
    private string bloodLumenBalanceAnimationState = string.Empty;

    [ObservableProperty]
    private string lumenBalanceAnimationState = string.Empty;

    [ObservableProperty]
    private string goldBalanceAnimationState = string.Empty;

    [ObservableProperty]
    private string pvpTokensAnimationState = string.Empty;

    [ObservableProperty]
    private string shopSearchText = string.Empty;

    [ObservableProperty]
    private string selectedDonationMode = "purchase";

    [ObservableProperty]
    private string selectedDonationDeliveryMethod = "in-website";

    [ObservableProperty]
    private string donationGameAmountText = string.Empty;

    [ObservableProperty]
    private string donationAccountAmountText = string.Empty;

    [ObservableProperty]
    private string donationRecipientAccount = string.Empty;

    [ObservableProperty]
    private string wheelResultText = string.Empty;

    [ObservableProperty]
    private string selectedRewardsCategory = "online_time";

    [ObservableProperty]
    private string promoCodeInput = string.Empty;

    [ObservableProperty]
    private string promoRedemptionStatusText = string.Empty;

    [ObservableProperty]
    private string selectedStashView = "compact";

    [ObservableProperty]
    private string stashSearchText = string.Empty;

    [ObservableProperty]
    private string loginUsername = string.Empty;

    [ObservableProperty]
    private string loginError = string.Empty;

    [ObservableProperty]
    private bool rememberCurrentAccount = true;

    [ObservableProperty]
    private string selectedMarketMode = "orders";

    /// <summary>
    /// The sell and buy order amount and price inputs start at 1 rather than 0.
    /// </summary>
    [ObservableProperty]
    private int sellOrderAmount = 1;

    [ObservableProperty]
    private int sellOrderPrice = 1;

    [ObservableProperty]
    private string sellOrderName = string.Empty;

    [ObservableProperty]
    private int buyOrderAmount = 1;

    [ObservableProperty]
    private int buyOrderPrice = 1;

    [ObservableProperty]
    private string buyOrderName = string.Empty;

    [ObservableProperty]
    private string launcherVersion = string.Empty;

    [ObservableProperty]
    private string launcherUpdateStatus = "Launcher self-update is not configured yet.";

    [ObservableProperty]
    private string launcherUpdateProgressText = string.Empty;

    [ObservableProperty]
    private string moduleDeckNewsStatus = "Fetching patch notes...";

    /// <summary>
    /// Holds one of the codes listed in UiLanguages, not a display name.
    /// </summary>
    [ObservableProperty]
    private string selectedUiLanguage = "en";

    [ObservableProperty]
    private string launcherLottoQuantityText = "1";

    [ObservableProperty]
    private string launcherLottoStatusText = "Choose a sacred lottery.";

    /// <summary>
    /// Defaults to true when the view model is created.
    /// </summary>
    [ObservableProperty]
    private bool pauseBackgroundWhenInactive = true;

    [ObservableProperty]
    private string patchSupportStatus = "";

    /// <summary>
    /// Receives the thirteen shared services from the caller; the fields they are stored in are
    /// declared in another part of this partial class.
    /// </summary>
    public MainWindowViewModel(
        SettingsService settingsService,
        GameDiscoveryService gameDiscoveryService,
        LegacyPatchFeedService legacyPatchFeedService,
        ModernPatchFeedService modernPatchFeedService,
        PatchPlanService patchPlanService,
        PatchApplyService patchApplyService,
        GameHealthService gameHealthService,
        GameLaunchService gameLaunchService,
        PresenceSnapshotService presenceSnapshotService,
        ClassicApiService classicApiService,
        LauncherUpdateService launcherUpdateService,
        LauncherAccountVaultService accountVaultService,
        LauncherRemoteDiagnosticsService remoteDiagnosticsService)
    {
        _settingsService = settingsService;
        _gameDiscoveryService = gameDiscoveryService;
        _legacyPatchFeedService = legacyPatchFeedService;
        _modernPatchFeedService = modernPatchFeedService;
        _patchPlanService = patchPlanService;
        _patchApplyService = patchApplyService;
        _gameHealthService = gameHealthService;
        _gameLaunchService = gameLaunchService;
        _presenceSnapshotService = presenceSnapshotService;
        _classicApiService = classicApiService;
        _launcherUpdateService = launcherUpdateService;
        _accountVaultService = accountVaultService;
        _remoteDiagnosticsService = remoteDiagnosticsService;

        // AsyncRelayCommand wraps an async method. Where a predicate is passed, the command asks
        // it again only when CanExecute is queried, for example after NotifyCanExecuteChanged, so
        // buttons do not re-enable on their own when that state changes.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        SaveSettingsCommand = new AsyncRelayCommand(SaveSettingsAsync);
        PlanPatchCommand = new AsyncRelayCommand(BuildModernPatchPlanAsync, CanUseSelectedInstall);
        // The lambda reads CanPatchClient each time CanExecute is queried, so the command tracks
        // the property's current value instead of a value captured once.
        ApplyPatchCommand = new AsyncRelayCommand(ApplyPatchAsync, () => CanPatchClient);
        LaunchGameCommand = new AsyncRelayCommand(LaunchGameAsync, CanLaunchGame);
        LaunchOverlayCommand = new AsyncRelayCommand(LaunchOverlayAsync, CanUseSelectedInstall);
        LaunchPresenceCommand = new AsyncRelayCommand(LaunchPresenceAsync, CanUseSelectedInstall);
        OpenLegacyPatcherCommand = new RelayCommand(OpenLegacyPatcher, CanUseSelectedInstall);
        OpenInstallFolderCommand = new RelayCommand(OpenInstallFolder, CanOpenInstallFolder);
        // Generic RelayCommand<T> hands the XAML CommandParameter, cast to T, to the target
        // method.
        SelectServerProfileCommand = new RelayCommand<string>(SelectServerProfile);
        SelectClientLocaleCommand = new RelayCommand<string>(SelectClientLocale);
        SelectShopSectionCommand = new RelayCommand<LauncherShopSectionOption>(SelectShopSection);
        SelectShopSubcategoryCommand = new RelayCommand<LauncherShopSubcategoryOption>(SelectShopSubcategory);
        PurchaseShopItemCommand = new AsyncRelayCommand<ClassicShopItemSummary>(PurchaseShopItemAsync);
        IncrementShopQuantityCommand = new RelayCommand<ClassicShopItemSummary>(IncrementShopQuantity);
        DecrementShopQuantityCommand = new RelayCommand<ClassicShopItemSummary>(DecrementShopQuantity);
        SelectDonationModeCommand = new RelayCommand<string>(SelectDonationMode);
        SelectDonationOfferCommand = new RelayCommand<ClassicDonationOfferSummary>(SelectDonationOffer);
        SelectDonationDeliveryMethodCommand = new RelayCommand<string>(SelectDonationDeliveryMethod);
        ToggleDonationDeliveryInfoCommand = new RelayCommand(ToggleDonationDeliveryInfo);
        CreateCryptoDonationCommand = new AsyncRelayCommand(CreateCryptoDonationInvoiceAsync, () => CanCreateCryptoDonation);
        TransferBloodLumenToGameCommand = new AsyncRelayCommand(TransferBloodLumenToGameAsync, () => CanTransferBloodLumenToGame);
        TransferBloodLumenToAccountCommand = new AsyncRelayCommand(TransferBloodLumenToAccountAsync, () => CanTransferBloodLumenToAccount);
        IncrementMarketMatchQuantityCommand = new RelayCommand<ClassicMarketOrderSummary>(IncrementMarketMatchQuantity);
        DecrementMarketMatchQuantityCommand = new RelayCommand<ClassicMarketOrderSummary>(DecrementMarketMatchQuantity);
        SelectShopRoleCommand = new RelayCommand<ClassicRoleSummary>(SelectShopRole);
        OpenVoteSourceCommand = new RelayCommand(OpenVoteSource);
        SelectMarketModeCommand = new RelayCommand<string>(SelectMarketMode);
        SubmitSellOrderCommand = new AsyncRelayCommand(SubmitSellOrderAsync);
        SubmitBuyOrderCommand = new AsyncRelayCommand(SubmitBuyOrderAsync);
        CancelMarketOrderCommand = new AsyncRelayCommand<ClassicMarketOrderSummary>(CancelMarketOrderAsync);
        MatchMarketOrderCommand = new AsyncRelayCommand<ClassicMarketOrderSummary>(MatchMarketOrderAsync);
        HandleMarketOrderCommand = new AsyncRelayCommand<ClassicMarketOrderSummary>(HandleMarketOrderAsync);
        PurchaseBattlePassXpCommand = new AsyncRelayCommand(PurchaseBattlePassXpAsync);
        ClaimBattlePassRewardCommand = new AsyncRelayCommand<ClassicBattlePassRewardSummary>(ClaimBattlePassRewardAsync);
        ClaimAllBattlePassRewardsCommand = new AsyncRelayCommand(ClaimAllBattlePassRewardsAsync);
        ShowPreviousBattlePassRewardCommand = new RelayCommand(ShowPreviousBattlePassReward, CanNavigatePreviousBattlePassReward);
        ShowNextBattlePassRewardCommand = new RelayCommand(ShowNextBattlePassReward, CanNavigateNextBattlePassReward);
        ClaimDailyRewardCommand = new AsyncRelayCommand<ClassicDailyRewardDaySummary>(ClaimDailyRewardAsync);
        ClaimDailyQuestCommand = new AsyncRelayCommand<ClassicDailyQuestSummary>(ClaimDailyQuestAsync);
        CatchUpOneDailyRewardCommand = new AsyncRelayCommand(CatchUpOneDailyRewardAsync);
        // Triggered by the "catch up all" action, but runs the same method as the automatic
        // daily-reward claim.
        CatchUpAllDailyRewardsCommand = new AsyncRelayCommand(TryAutoClaimDailyRewardsAsync);
        SpinWheelCommand = new AsyncRelayCommand(SpinWheelAsync);
        SelectRewardsCategoryCommand = new RelayCommand<string>(SelectRewardsCategory);
        ClaimAccountRewardCommand = new AsyncRelayCommand<ClassicAccountRewardSummary>(ClaimAccountRewardAsync);
        RedeemPromoCodeCommand = new AsyncRelayCommand(RedeemPromoCodeAsync, CanRedeemPromoCode);
        SelectPvpEventsTabCommand = new RelayCommand<string>(SelectPvpEventsTab);
        // Flips the flag inline and keeps no separate handler method.
        TogglePvpRewardInfoCommand = new RelayCommand(() => IsPvpRewardInfoVisible = !IsPvpRewardInfoVisible);
        RefreshPvpEventsCommand = new AsyncRelayCommand(RefreshPvpEventsAsync);
        DismissToastCommand = new RelayCommand<LauncherToastNotification>(DismissToast);
        SelectStashViewCommand = new RelayCommand<string>(SelectStashView);
        SelectStashRoleCommand = new RelayCommand<ClassicRoleSummary>(SelectStashRole);
        ToggleStashItemSelectionCommand = new RelayCommand<ClassicStashItemSummary>(ToggleStashItemSelection);
        AutoStackStashCommand = new AsyncRelayCommand(AutoStackStashAsync);
        StackSelectedStashCommand = new AsyncRelayCommand(StackSelectedStashAsync);
        SplitSelectedStashCommand = new AsyncRelayCommand(SplitSelectedStashAsync);
        DeleteSelectedStashCommand = new AsyncRelayCommand(DeleteSelectedStashAsync);
        SendSelectedStashCommand = new AsyncRelayCommand(SendSelectedStashAsync);
        HandleLauncherUpdateCommand = new AsyncRelayCommand(HandleLauncherUpdateAsync, CanHandleLauncherUpdate);
        // _settings is read when the command runs, not when it is built. Because the field is not
        // readonly, a later replacement of the settings object changes the home route used.
        NavigateHomeCommand = new RelayCommand(() => RequestNavigate(_settings.LauncherHomeRoute));
        // Account and register targets come from RespawnBrand constants. Shop and offers below
        // pass relative paths carrying a launcher=1 query.
        NavigateAccountCommand = new RelayCommand(() => RequestNavigate(QuaviRia.Core.Infrastructure.RespawnBrand.AccountUrl));
        NavigateRegisterCommand = new RelayCommand(() => RequestNavigate(QuaviRia.Core.Infrastructure.RespawnBrand.RegisterUrl));
        NavigateShopCommand = new RelayCommand(() => RequestNavigate("/account/shop?launcher=1"));
        // Despite its name, this command does not call RequestNavigate. It only switches the news
        // filter to "patch".
        NavigatePatchCommand = new RelayCommand(() => SelectNewsFilter("patch"));
        SelectNewsFilterCommand = new RelayCommand<string>(SelectNewsFilter);
        // Opening sets SelectedNewsItem to the clicked note, and CloseNewsItemCommand clears it
        // back to null.
        OpenNewsItemCommand = new RelayCommand<ClassicPatchNoteSummary>(item => SelectedNewsItem = item);
        CloseNewsItemCommand = new RelayCommand(() => SelectedNewsItem = null);
        OpenSiteLinkCommand = new RelayCommand<string>(url =>
        {
            // A null, empty or whitespace-only parameter makes the command do nothing, so
            // OpenSitePage never receives a blank value.
            if (!string.IsNullOrWhiteSpace(url))
            {
                OpenSitePage(url);
            }
        });
        NavigateOffersCommand = new RelayCommand(() => RequestNavigate("/account?identity-guide=1&launcher=1"));
        UseRememberedAccountCommand = new AsyncRelayCommand<RememberedLauncherAccount>(UseRememberedAccountAsync);
        // HasRememberedAccounts is computed from the collection and raises no notification itself,
        // so each add, remove or reset must announce it here.
        RememberedAccounts.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasRememberedAccounts));
        // Any reward list change re-announces the six battle-pass properties derived from the
        // list, then calls EnsureBattlePassSelection so the selection follows the new contents.
        BattlePassRewards.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasBattlePassRewards));
            OnPropertyChanged(nameof(ShowBattlePassEmptyState));
            OnPropertyChanged(nameof(BattlePassClaimableRewardsCount));
            OnPropertyChanged(nameof(BattlePassClaimableRewardsText));
            OnPropertyChanged(nameof(CanClaimAllBattlePassRewards));
            OnPropertyChanged(nameof(HasBattlePassTabBadge));
            EnsureBattlePassSelection();
        };
        // Daily reward days and daily quests each route their changes through a single notifier
        // method that groups the dependent property notifications.
        DailyRewardDays.CollectionChanged += (_, _) => NotifyDailyRewardPropertiesChanged();
        DailyQuests.CollectionChanged += (_, _) => NotifyDailyQuestPropertiesChanged();
        PvpEvents.CollectionChanged += (_, _) => NotifyPvpPropertiesChanged();
        VisiblePvpEvents.CollectionChanged += (_, _) => NotifyPvpPropertiesChanged();
        // CanSpinWheel is re-announced together with HasWheelSegments whenever the segment list
        // changes.
        WheelSegments.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasWheelSegments));
            OnPropertyChanged(nameof(CanSpinWheel));
        };
        AccountRewards.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasVisibleAccountRewards));
            OnPropertyChanged(nameof(RewardsEmptyStateText));
        };
        // Runs in a fixed order: selection handlers are attached, then VisibleStashItems is
        // rebuilt (which fires its own handler), then NotifyStashPropertiesChanged runs. Any
        // notified property that reads VisibleStashItems therefore sees the rebuilt contents.
        StashItems.CollectionChanged += (_, _) =>
        {
            AttachStashSelectionHandlers();
            RefreshVisibleStashItems();
            NotifyStashPropertiesChanged();
        };
        VisibleStashItems.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasVisibleStashItems));
            OnPropertyChanged(nameof(StashEmptyStateText));
        };
        VisibleAccountRewards.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasVisibleAccountRewards));
            OnPropertyChanged(nameof(RewardsEmptyStateText));
        };
        // Announces HasPromoRedemptionRewards on any change to the promo reward list.
        PromoRedemptionRewards.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasPromoRedemptionRewards));
        // These initializers run after every CollectionChanged handler above is attached. Any
        // change they make to a watched collection raises the same dependent notifications as
        // later updates.
        InitializeDonationOffers();
        InitializeShopSections();
        InitializeLauncherLotteryPreview();
    }
}
