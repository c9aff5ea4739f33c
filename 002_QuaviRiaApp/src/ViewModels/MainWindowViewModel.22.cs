using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.Core.Auth;
using QuaviRia.Core.Config;
using QuaviRia.Core.Diagnostics;
using QuaviRia.Core.Interop;
using QuaviRia.Core.Market;
using QuaviRia.Core.Models;
using QuaviRia.Core.News;
using QuaviRia.Core.Output;
using QuaviRia.Core.Processes;
using QuaviRia.Core.Progress;
using QuaviRia.Core.Services;
using QuaviRia.Core.Social;
using QuaviRia.Core.Startup;
using QuaviRia.Core.Storage;
using QuaviRia.Core.Updates;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    // ─────────────────────────────────────────────────────────────────────────
    // Observable properties — auth / login
    // ─────────────────────────────────────────────────────────────────────────

    [ObservableProperty] private bool isStackingStash;
    /// <summary>
    /// Every stash busy flag re-evaluates all commands, so buttons that depend on another stash
    /// action being idle update as soon as one starts or stops.
    /// </summary>
    partial void OnIsStackingStashChanged(bool value) => NotifyCommands();

    [ObservableProperty] private bool isSplittingStash;
    partial void OnIsSplittingStashChanged(bool value) => NotifyCommands();

    [ObservableProperty] private bool isDeletingStash;
    partial void OnIsDeletingStashChanged(bool value) => NotifyCommands();

    [ObservableProperty] private bool isSendingStash;
    partial void OnIsSendingStashChanged(bool value) => NotifyCommands();

    [ObservableProperty] private int realmOnlineUsers;
    /// <summary>
    /// The display text is computed from the count and has no setter of its own, so it only
    /// refreshes when this raw value raises it.
    /// </summary>
    partial void OnRealmOnlineUsersChanged(int value) => OnPropertyChanged(nameof(RealmOnlineUsersDisplay));

    [ObservableProperty] private int mainServerOnlineUsers;
    partial void OnMainServerOnlineUsersChanged(int value) => OnPropertyChanged(nameof(MainServerOnlineUsersDisplay));

    [ObservableProperty] private int rushServerOnlineUsers;
    partial void OnRushServerOnlineUsersChanged(int value) => OnPropertyChanged(nameof(RushServerOnlineUsersDisplay));

    [ObservableProperty] private bool isAuthenticated;
    partial void OnIsAuthenticatedChanged(bool value) => NotifyCommands();

    [ObservableProperty] private bool isLoggingIn;
    partial void OnIsLoggingInChanged(bool value) => NotifyCommands();

    [ObservableProperty]
    private string loginUsername;

    [ObservableProperty]
    private string loginError;
    /// <summary>
    /// HasLoginError is derived from the message, so clearing the message to empty or null must
    /// also raise it to hide the error area.
    /// </summary>
    partial void OnLoginErrorChanged(string value) => OnPropertyChanged(nameof(HasLoginError));

    [ObservableProperty] private bool rememberCurrentAccount;

    // Account switcher panel state
    [ObservableProperty] private bool isAccountSwitcherOpen;
    partial void OnIsAccountSwitcherOpenChanged(bool value) => NotifyCommands();

    [ObservableProperty] private bool isSavedAccountsPopupOpen;
    /// <summary>
    /// SelectedAccount is re-raised on every open and close so the binding re-reads it. The list
    /// visibility is raised only on open; closing leaves it to whatever else raises it.
    /// </summary>
    partial void OnIsSavedAccountsPopupOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedAccount));
        if (value) OnPropertyChanged(nameof(IsSavedAccountsListVisible));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Observable properties — sell / buy orders
    // ─────────────────────────────────────────────────────────────────────────

    [ObservableProperty]
    private string selectedMarketMode;
    /// <summary>
    /// Switching mode changes which order form is shown and which order the submit command
    /// validates, so its can-execute must be re-queried.
    /// </summary>
    partial void OnSelectedMarketModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsSellMode));
        OnPropertyChanged(nameof(IsBuyMode));
        OnPropertyChanged(nameof(SelectedMarketModeLabel));
        SubmitMarketOrderCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    private int sellOrderAmount;
    /// <summary>
    /// Amount and price both feed CanSubmitSellOrder, so each raises it and re-queries submit;
    /// changing only one still has to refresh the command.
    /// </summary>
    partial void OnSellOrderAmountChanged(int value)
    {
        OnPropertyChanged(nameof(CanSubmitSellOrder));
        SubmitMarketOrderCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    private int sellOrderPrice;
    partial void OnSellOrderPriceChanged(int value)
    {
        OnPropertyChanged(nameof(CanSubmitSellOrder));
        SubmitMarketOrderCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    private string sellOrderName;

    [ObservableProperty] private bool sellOrderAnonymous;

    [ObservableProperty]
    private int buyOrderAmount;
    /// <summary>
    /// Same rule as the sell side: either buy input changing must refresh CanSubmitBuyOrder and the
    /// submit command.
    /// </summary>
    partial void OnBuyOrderAmountChanged(int value)
    {
        OnPropertyChanged(nameof(CanSubmitBuyOrder));
        SubmitMarketOrderCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    private int buyOrderPrice;
    partial void OnBuyOrderPriceChanged(int value)
    {
        OnPropertyChanged(nameof(CanSubmitBuyOrder));
        SubmitMarketOrderCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    private string buyOrderName;

    [ObservableProperty] private bool buyOrderAnonymous;

    // ─────────────────────────────────────────────────────────────────────────
    // Observable properties — launcher update
    // ─────────────────────────────────────────────────────────────────────────

    [ObservableProperty]
    private LauncherUpdateInfo? launcherUpdateInfo;
    /// <summary>
    /// The update-path flags and the download command are all derived from this object, so
    /// replacing it or setting it to null must refresh each of them.
    /// </summary>
    partial void OnLauncherUpdateInfoChanged(LauncherUpdateInfo? value)
    {
        OnPropertyChanged(nameof(OpenWindowsUpdate));
        OnPropertyChanged(nameof(OpenLauncherDownloadPage));
        OnPropertyChanged(nameof(IsNativeInAppUpdateV1Available));
        DownloadLauncherUpdateCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    private string launcherVersion;
    partial void OnLauncherVersionChanged(string value) => OnPropertyChanged(nameof(LauncherVersionDisplay));

    [ObservableProperty]
    private string launcherUpdateStatus;
    partial void OnLauncherUpdateStatusChanged(string value)
    {
        OnPropertyChanged(nameof(HasLauncherUpdateStatus));
        OnPropertyChanged(nameof(LauncherUpdateStatusDisplay));
    }

    [ObservableProperty] private bool isCheckingLauncherUpdate;
    partial void OnIsCheckingLauncherUpdateChanged(bool value) => NotifyCommands();

    [ObservableProperty] private bool isApplyingLauncherUpdate;
    /// <summary>
    /// Ending an apply resets progress to zero, empty text and determinate. A later download then
    /// starts from a clean bar instead of showing the last run's values.
    /// </summary>
    partial void OnIsApplyingLauncherUpdateChanged(bool value)
    {
        NotifyCommands();
        if (value == false)
        {
            LauncherUpdateProgressPercent = 0;
            LauncherUpdateProgressText = string.Empty;
            LauncherUpdateIndeterminate = false;
        }
        // Raised after the reset so the progress area's visibility is read from the cleared
        // values, not the stale ones.
        OnPropertyChanged(nameof(HasLauncherUpdateProgress));
    }

    [ObservableProperty] private double launcherUpdateProgressPercent;
    [ObservableProperty]
    private string launcherUpdateProgressText;
    /// <summary>
    /// Visibility of the progress area also follows the text, so setting status text during a
    /// download shows it even before the apply flag changes.
    /// </summary>
    partial void OnLauncherUpdateProgressTextChanged(string value)
        => OnPropertyChanged(nameof(HasLauncherUpdateProgress));
    [ObservableProperty] private bool launcherUpdateIndeterminate;
    [ObservableProperty]
    private string moduleDeckNewsStatus;
    partial void OnModuleDeckNewsStatusChanged(string value)
    {
        OnPropertyChanged(nameof(ModuleDeckNewsVisible));
        OnPropertyChanged(nameof(ModuleDeckNewsDisplay));
    }

    [ObservableProperty]
    private ClassicPatchNoteSummary? latestModuleDeckPatchNote;
    /// <summary>
    /// News visibility and text depend on both the status string and the patch note, so each source
    /// raises the shared derived properties.
    /// </summary>
    partial void OnLatestModuleDeckPatchNoteChanged(ClassicPatchNoteSummary? value)
    {
        OnPropertyChanged(nameof(ModuleDeckNewsVisible));
        OnPropertyChanged(nameof(ModuleDeckNewsDisplay));
        OnPropertyChanged(nameof(ModuleDeckNewsPublishedDisplay));
        OnPropertyChanged(nameof(ModuleDeckNewsPageNumberDisplay));
    }

    [ObservableProperty]
    private bool skipGameLoginScreen;
    /// <summary>
    /// The play button's label reflects whether the game's login screen will be skipped.
    /// </summary>
    partial void OnSkipGameLoginScreenChanged(bool value) => OnPropertyChanged(nameof(EffectivePlayActionLabel));
}
