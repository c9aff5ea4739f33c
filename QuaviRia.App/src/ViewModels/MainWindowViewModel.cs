/*
 * Holds the state of the launcher's main window view model: the service objects it depends on,
 * private flags, counters, tokens and cancellation sources, and bindable fields. The class is
 * sealed, partial and derives from CommunityToolkit's ObservableObject. For each field marked
 * [ObservableProperty], the toolkit's source generator emits a public property that raises
 * PropertyChanged when its value changes. Fields without that attribute, even camelCase ones, are
 * plain private state and raise no change notification.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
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
    /// Compile-time limits and step sizes; because they are const, their values are inlined
    /// wherever they are used.
    /// </summary>
    private const int MaxStashSelection = 24;
    private const int MaxPatchPlanEntriesInRemoteMetadata = 512;
    private const int MaxPatchPlanCharsInRemoteMetadata = 65536;
    /// <summary>
    /// Declared as a double with the d suffix, so arithmetic that mixes it with a percentage stays
    /// in floating point instead of integer math.
    /// </summary>
    private const double PatchProgressTelemetryPercentStep = 10d;
    /// <summary>
    /// Service dependencies are readonly, so each can be assigned only in a constructor or
    /// initializer and cannot be swapped for another instance afterwards.
    /// </summary>
    private readonly SettingsService _settingsService;
    private readonly GameDiscoveryService _gameDiscoveryService;
    private readonly LegacyPatchFeedService _legacyPatchFeedService;
    private readonly ModernPatchFeedService _modernPatchFeedService;
    private readonly PatchPlanService _patchPlanService;
    private readonly PatchApplyService _patchApplyService;
    private readonly GameHealthService _gameHealthService;
    private readonly GameLaunchService _gameLaunchService;
    private readonly PresenceSnapshotService _presenceSnapshotService;
    private readonly ClassicApiService _classicApiService;
    private readonly LauncherUpdateService _launcherUpdateService;
    private readonly LauncherAccountVaultService _accountVaultService;
    private readonly LauncherRemoteDiagnosticsService _remoteDiagnosticsService;
    /// <summary>
    /// Nullable because no helper process needs to exist; until it is assigned it holds null, like
    /// every other reference field here.
    /// </summary>
    private Process? _presenceHelperProcess;
    private string? _presenceHelperInstallRootPath;
    private bool _headerBalancesInitialized;
    /// <summary>
    /// Int counters start at 0 and bool flags start at false until code assigns them.
    /// </summary>
    private int _bloodLumenBalanceAnimationVersion;
    private int _lumenBalanceAnimationVersion;
    private int _goldBalanceAnimationVersion;
    private int _pvpTokensAnimationVersion;
    private int _specialOffersAvailableCount;
    /// <summary>
    /// Each CancellationTokenSource is nullable and starts as null, so it has to be created before
    /// its token can be handed out or cancelled.
    /// </summary>
    private CancellationTokenSource? _uiPreferenceSaveCts;
    private CancellationTokenSource? _voteConfirmationCts;
    private CancellationTokenSource? _launcherUpdateCancellationTokenSource;
    private bool _launcherUpdatePaused;
    /// <summary>
    /// Both values are kept as ordinary strings, so they stay in managed memory until the field is
    /// reassigned or cleared.
    /// </summary>
    private string? _classicAccessToken;
    private string? _currentLauncherPassword;
    private bool _periodicRefreshInProgress;
    private bool _refreshInstallDetailInProgress;
    private bool _pendingInstallDetailRefresh;
    private bool _pendingInstallDetailIncludesPatchPlan;
    private bool _processStateRefreshInProgress;
    private bool _clientUpdatePromptInProgress;
    private bool _reportedAdvisoryClientDrift;
    private bool _suppressSelectedInstallRefresh;
    private bool _suppressUiPreferenceSave;
    private string? _lastPatchProgressTelemetryEventName;
    private string? _lastClientUpdatePromptKey;
    private int _clientSelectionRevision;
    private bool _launchFlowInProgress;

    [ObservableProperty]
    private ClassicPatchNoteSummary? selectedNewsItem;

    [ObservableProperty]
    private GameInstallInfo? selectedInstall;

    [ObservableProperty]
    private GameInstallInfo? detectedInstallCandidate;

    [ObservableProperty]
    private LegacyPatchFeedInfo? patchFeed;

    [ObservableProperty]
    private ModernPatchFeedInfo? modernPatchFeed;

    [ObservableProperty]
    private PatchPlan? patchPlan;

    /// <summary>
    /// Declared non-nullable, unlike its neighbours, so it starts at its type's default value
    /// instead of null.
    /// </summary>
    [ObservableProperty]
    private ClientInstallState clientInstallState;

    [ObservableProperty]
    private ClientQuickCheckResult? clientQuickCheck;

    [ObservableProperty]
    private GameHealthCheckResult? healthCheck;

    [ObservableProperty]
    private PresenceSnapshot? presenceSnapshot;

    /// <summary>
    /// Percent values are doubles, so fractional progress can be bound directly without rounding.
    /// </summary>
    [ObservableProperty]
    private double patchProgressPercent;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isCheckingClientIntegrity;

    [ObservableProperty]
    private bool useStaticBackground;

    [ObservableProperty]
    private bool createDesktopShortcut;

    [ObservableProperty]
    private bool isPvpEventsLoading;

    [ObservableProperty]
    private bool isPvpRewardInfoVisible;

    [ObservableProperty]
    private ClassicAccountSummary? accountSummary;

    [ObservableProperty]
    private double animatedBloodLumenBalance;

    [ObservableProperty]
    private double animatedLumenBalance;

    [ObservableProperty]
    private double animatedGoldBalance;

    [ObservableProperty]
    private double animatedPvpTokensBalance;

    [ObservableProperty]
    private LauncherShopSectionOption? selectedShopSection;

    [ObservableProperty]
    private LauncherShopSubcategoryOption? selectedShopSubcategory;

    [ObservableProperty]
    private ClassicRoleSummary? selectedShopRole;

    [ObservableProperty]
    private bool isShopRolePickerOpen;

    [ObservableProperty]
    private bool showDonationDeliveryInfo;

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

    /// <summary>
    /// Holds a plain int and starts at 0 until a value is assigned.
    /// </summary>
    [ObservableProperty]
    private int selectedBattlePassLevel;

    [ObservableProperty]
    private ClassicDailyRewardsSummary? dailyRewardsSummary;

    [ObservableProperty]
    private ClassicWheelSummary? wheelSummary;

    [ObservableProperty]
    private bool isWheelSpinning;

    [ObservableProperty]
    private bool isRedeemingPromoCode;

    [ObservableProperty]
    private ClassicRoleSummary? selectedStashRole;

    [ObservableProperty]
    private bool isStashRolePickerOpen;

    [ObservableProperty]
    private bool isRefreshingStash;

    [ObservableProperty]
    private bool isAutoStackingStash;

    [ObservableProperty]
    private bool isStackingStash;

    [ObservableProperty]
    private bool isSplittingStash;

    [ObservableProperty]
    private bool isDeletingStash;

    [ObservableProperty]
    private bool isSendingStash;

    /// <summary>
    /// Online-user counts are ints that read 0 until they are set.
    /// </summary>
    [ObservableProperty]
    private int realmOnlineUsers;

    [ObservableProperty]
    private int mainServerOnlineUsers;

    [ObservableProperty]
    private int rushServerOnlineUsers;

    [ObservableProperty]
    private bool isAuthenticated;

    [ObservableProperty]
    private bool isLoggingIn;

    [ObservableProperty]
    private bool isAccountSwitcherOpen;

    [ObservableProperty]
    private bool isSavedAccountsPopupOpen;

    [ObservableProperty]
    private bool sellOrderAnonymous;

    [ObservableProperty]
    private bool buyOrderAnonymous;

    [ObservableProperty]
    private LauncherUpdateInfo? launcherUpdateInfo;

    [ObservableProperty]
    private bool isCheckingLauncherUpdate;

    [ObservableProperty]
    private bool isApplyingLauncherUpdate;

    [ObservableProperty]
    private double launcherUpdateProgressPercent;

    [ObservableProperty]
    private bool launcherUpdateIndeterminate;

    [ObservableProperty]
    private ClassicPatchNoteSummary? latestModuleDeckPatchNote;

    /// <summary>
    /// These flags have no [ObservableProperty] attribute, so changing them updates no binding.
    /// </summary>
    private bool _patchActionInFlight;
    private bool _nextVerifyFullHash;
    private bool _patchConfirmedByUpdatePrompt;

    [ObservableProperty]
    private bool skipGameLoginScreen;

    [ObservableProperty]
    private bool forceGameLogin;

    /// <summary>
    /// Plain private fields: despite their camelCase names, the generator produces no property for
    /// them. Changing them notifies no binding.
    /// </summary>
    private long gameLoginEpoch;

    [ObservableProperty]
    private bool isGameLoginSkipAvailable;

    private int gameLoginAvailabilityRevision;

    /// <summary>
    /// Placed among the bindable fields but declared const, so it is a fixed value and not bindable
    /// state.
    /// </summary>
    private const int MaxLauncherLotteryQuantity = 50;

    /// <summary>
    /// Each change raises CanExecuteChanged on both lottery commands, so bound controls ask again
    /// whether the commands can run. The three fields that follow carry the same pair of
    /// attributes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SpinLauncherLottoCommand))]
    [NotifyCanExecuteChangedFor(nameof(AutoRollLauncherLottoCommand))]
    private LauncherLotteryDefinition? selectedLauncherLottery;

    /// <summary>
    /// Starts as true, unlike the other bool fields, so its generated property reads true before
    /// anything assigns it. The next field does the same.
    /// </summary>
    [ObservableProperty]
    private bool isLauncherLottoDescriptionExpanded = true;

    [ObservableProperty]
    private bool isLauncherLottoRatesExpanded = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SpinLauncherLottoCommand))]
    [NotifyCanExecuteChangedFor(nameof(AutoRollLauncherLottoCommand))]
    private bool isLauncherLottoSpinning;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SpinLauncherLottoCommand))]
    [NotifyCanExecuteChangedFor(nameof(AutoRollLauncherLottoCommand))]
    private bool isLauncherLottoAutoRolling;

    /// <summary>
    /// Because this int also notifies both lottery commands, every change to the remaining count
    /// makes bound controls query CanExecute again.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SpinLauncherLottoCommand))]
    [NotifyCanExecuteChangedFor(nameof(AutoRollLauncherLottoCommand))]
    private int launcherLottoAutoRollRemaining;

    /// <summary>
    /// No NotifyCanExecuteChangedFor attribute here, so setting this flag alone does not make the
    /// lottery commands query CanExecute again.
    /// </summary>
    [ObservableProperty]
    private bool isLauncherLottoStopRequested;

    [ObservableProperty]
    private bool isLauncherLottoShaking;

    [ObservableProperty]
    private bool isLauncherLottoLightningVisible;

    [ObservableProperty]
    private LauncherLotteryReward? launcherLottoWinningReward;

    [ObservableProperty]
    private bool closeButtonToTray;

    /// <summary>
    /// Nullable strings that start as null, with no generated properties, so reading or changing
    /// them goes through no binding.
    /// </summary>
    private string? _patchSupportStage;
    private string? _patchSupportCode;
    private string? _patchSupportReference;
    private string? _patchSupportReason;
    /// <summary>
    /// A nullable int, so "no code recorded" (null) stays distinct from a recorded value of 0.
    /// </summary>
    private int? _patchSupportWin32Error;

    /// <summary>
    /// Starts false, so its generated property reports false until something assigns it.
    /// </summary>
    [ObservableProperty]
    private bool use64BitClient;
}
