/*
 * Builds the launcher's main window. It creates the view model with one new instance of each
 * service and connects the view model's navigation and property events to the window. It hosts two
 * GameHallView instances, the hall and a utility view given "guides" and a preview snapshot
 * loader, and both share the view model's token and session key getters. On Loaded it answers an
 * updater health check, then runs either the local lottery preview path or the full startup, and
 * finally starts a five-minute refresh timer. Closing can hide the window behind a tray icon; a
 * real close stops the timer and disposes the icon and both views.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using QuaviRia.App.Accounts;
using QuaviRia.App.Controls;
using QuaviRia.App.Services;
using QuaviRia.App.ViewModels;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using WinForms = System.Windows.Forms;

namespace QuaviRia.App;

/// <summary>
/// The launcher's shell and composition root: it builds the services and the view model, runs the
/// startup sequence, and hosts the windows and web views the view model asks for.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;
    private readonly GameHallView _gameHall;
    private readonly GameHallView _utilityView;
    /// <summary>
    /// Drives RunPeriodicRefreshAsync every five minutes. It is started only at the end of
    /// MainWindow_Loaded, so no periodic refresh runs during the startup sequence.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Created on the first hide to tray and reused on every later hide.
    /// </summary>
    private WinForms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Set once the Loaded sequence ends; until then an activation does not ask for a resume
    /// refresh.
    /// </summary>
    private bool _startupCompleted;
    /// <summary>
    /// Set only by the tray's Exit item, so that OnClosing lets the close through instead of hiding
    /// again.
    /// </summary>
    private bool _exitRequested;

    public MainWindow()
    {
        InitializeComponent();
        _viewModel = new MainWindowViewModel(
            new SettingsService(),
            new GameDiscoveryService(),
            new LegacyPatchFeedService(),
            new ModernPatchFeedService(),
            new PatchPlanService(new PatchManifestService()),
            new PatchApplyService(),
            new GameHealthService(),
            new GameLaunchService(),
            new PresenceSnapshotService(),
            // The connected preview reads the live account but may not write to it.
            new ClassicApiService(readOnlyPreview: App.IsConnectedPreview),
            new LauncherUpdateService(),
            new LauncherAccountVaultService(),
            new LauncherRemoteDiagnosticsService());
        DataContext = _viewModel;

        _viewModel.SitePageRequested += (_, uri) => ShowSitePage(uri);
        // Site pages stay in the launcher; any other https address goes to the browser, and
        // anything else is dropped.
        _viewModel.NavigateRequested += (_, uri) =>
        {
            if (MainWindowViewModel.IsRespawnSitePage(uri))
                ShowSitePage(uri);
            else if (uri.Scheme == Uri.UriSchemeHttps)
                _viewModel.OpenInBrowser(uri);
        };
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;

        // Both views read the token and session key through the view model's getters, so each call
        // sees the current sign-in rather than a value captured here.
        _gameHall = new GameHallView(_viewModel.GetGameHallAccessToken, _viewModel.GetGameHallSessionKey);
        // Immersive mode in the hall collapses the header so the hall takes the whole window.
        _gameHall.ImmersiveModeChanged += immersive =>
            HeaderPanel.Visibility = immersive ? Visibility.Collapsed : Visibility.Visible;
        GameHallHost.Content = _gameHall;
        _utilityView = new GameHallView(_viewModel.GetGameHallAccessToken, _viewModel.GetGameHallSessionKey,
            "guides", _viewModel.GetUtilityPreviewSnapshotAsync);
        UtilityHost.Content = _utilityView;

        UiSoundService.Shared.EnsureInitialized();
        UiSoundService.RegisterGlobalButtonHandlers();
        CelebrationPopoutWindow.PreloadAssets();

        _refreshTimer.Tick += async (_, _) => await _viewModel.RunPeriodicRefreshAsync();
        Loaded += MainWindow_Loaded;
        Activated += MainWindow_Activated;
        Closed += MainWindow_Closed;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs first, before either preview branch or any network work, so the updater's wait is
        // answered as early as possible.
        AcknowledgeUpdateHealth();

        // The local lottery preview loads only the saved language and shows the hall; it runs
        // none of the launcher's network startup.
        if (App.IsLocalLotteryPreview)
        {
            await _viewModel.LoadFixtureLanguageAsync();
            MainTabs.SelectedItem = GameHallTab;
            return;
        }

        // A failed initialization is only logged; startup goes on, so the audio settings, deferred
        // startup and timer still run.
        try
        {
            if (App.IsConnectedPreview)
                await _viewModel.InitializeConnectedPreviewAsync();
            else
                await _viewModel.InitializeAsync();
        }
        catch (Exception ex)
        {
            StartupCrashLog.Append("MainWindow_Loaded failed", ex);
        }

        ApplyAudioSettings();
        UiSoundService.Shared.StartAmbience();

        try
        {
            await _viewModel.CompleteStartupAsync();
            // As the periodic refresh does: a found launcher update installs first, and only
            // without one is the client update offered.
            await _viewModel.AutoInstallLauncherUpdateAsync();
            if (!_viewModel.HasLauncherUpdate)
                await _viewModel.PromptForClientUpdateIfNeededAsync();
        }
        catch (Exception ex)
        {
            StartupCrashLog.Append("Deferred startup failed", ex);
        }

        // Set even when a step above failed, so activations refresh and the timer runs regardless.
        _startupCompleted = true;
        _refreshTimer.Start();
        // A play request held by App for this start is handled last, after the refresh timer has
        // started.
        if (App.PendingPlayLocale is { } locale)
            await _viewModel.HandlePlayRequestAsync(locale);
    }

    /// <summary>
    /// The updater that restarted this launcher waits for its token in the named file, and rolls the
    /// update back when it does not arrive.
    /// </summary>
    private static void AcknowledgeUpdateHealth()
    {
        var path = Environment.GetEnvironmentVariable("LUMEN_UPDATE_HEALTH_PATH");
        var token = Environment.GetEnvironmentVariable("LUMEN_UPDATE_HEALTH_TOKEN");
        // Both variables must be present: with a blank path or an empty token nothing is written.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrEmpty(token))
            return;
        try
        {
            // Overwrites the file with exactly the token text. Only I/O and access errors are
            // caught and logged; other exceptions propagate.
            File.WriteAllText(path, token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StartupCrashLog.Append("Update health acknowledgement failed", ex);
        }
    }

    /// <summary>
    /// Called by App when a second launcher start forwards its request.
    /// </summary>
    public void HandleActivationRequest(string? playLocale)
    {
        // Brings the window back, even from the tray, before the play request, which is started
        // without being awaited.
        RestoreWindow();
        if (playLocale is not null)
            _ = _viewModel.HandlePlayRequestAsync(playLocale);
    }

    private async void MainWindow_Activated(object? sender, EventArgs e)
    {
        // Every activation after startup asks for a resume refresh. The lottery preview never ran
        // the network startup, so it is skipped there.
        if (_startupCompleted && !App.IsLocalLotteryPreview)
            await _viewModel.RefreshAfterResumeAsync();
    }

    private async void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.IsAuthenticated):
                // The hall views re-read the session whenever the sign-in state, the account or
                // the server profile changes.
                RefreshHallSessions();
                // Login pop-ups are a Lumen account module, asked for only where those show.
                if (_viewModel.ShowLumenAccountModules)
                    await ShowLoginPopupAsync();
                break;
            case nameof(MainWindowViewModel.AccountSummary):
            case nameof(MainWindowViewModel.SelectedServerProfileCode):
                RefreshHallSessions();
                break;
            case nameof(MainWindowViewModel.SelectedUiLanguage):
                _gameHall.SetLanguage(_viewModel.SelectedUiLanguage);
                _utilityView.SetLanguage(_viewModel.SelectedUiLanguage);
                break;
            case nameof(MainWindowViewModel.UiSoundVolumePercent):
            case nameof(MainWindowViewModel.UiMusicVolumePercent):
            case nameof(MainWindowViewModel.UiMusicEnabled):
                ApplyAudioSettings();
                break;
        }
    }

    private void ApplyAudioSettings()
    {
        // The shell sound service takes separate sound and music settings, while the hall gets the
        // sound ratio and the view model's effective music volume.
        UiSoundService.Shared.Volume = _viewModel.UiSoundVolumeRatio;
        UiSoundService.Shared.MusicEnabled = _viewModel.UiMusicEnabled;
        UiSoundService.Shared.MusicVolume = _viewModel.UiMusicVolumeRatio;
        _gameHall.SetAudioVolume(_viewModel.UiSoundVolumeRatio);
        _gameHall.SetMusicVolume(_viewModel.EffectiveMusicVolume);
    }

    private void RefreshHallSessions()
    {
        _gameHall.RefreshSession();
        _utilityView.RefreshSession();
        // Only the utility view also reloads its preview snapshot.
        _utilityView.RefreshUtilitySnapshot();
    }

    /// <summary>
    /// After a sign-in, the first pending login event is shown; its rewards are claimed only when
    /// the player completes the pop-up.
    /// </summary>
    private async Task ShowLoginPopupAsync()
    {
        var popupEvent = await _viewModel.GetPendingLoginPopupEventForLauncherAsync();
        if (popupEvent is null)
            return;
        var popup = new CelebrationPopoutWindow(popupEvent.Rewards, popupEvent.BackgroundImage) { Owner = this };
        // ShowDialog blocks until the pop-up closes, and closing it without completing it leaves
        // the event unclaimed.
        popup.ShowDialog();
        if (popup.WasCompleted)
            await _viewModel.ClaimLoginPopupEventForLauncherAsync(popupEvent);
    }

    private void ShowSitePage(Uri uri)
    {
        // The site panel keeps its profile under the launcher's WebView root, like the hall.
        SitePanel.CreationProperties ??= new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(LauncherRuntimePaths.WebViewUserDataRoot, "Site")
        };
        // CreationProperties only counts before the web view's core exists, so the ??= above sets
        // it on the first call and later calls only change Source and the tab.
        SitePanel.Source = uri;
        MainTabs.SelectedItem = SiteTab;
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.LoginAsync(LoginPassword.Password);
        // The password box is cleared only after a successful sign-in, so a failed attempt keeps
        // the typed password for a retry.
        if (_viewModel.IsAuthenticated)
            LoginPassword.Clear();
    }

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.LogoutAsync();
    }

    private async void ChooseFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // When CanLocateGameExecutable is false no dialog opens, and the view model handles the
        // refused attempt.
        if (!_viewModel.CanLocateGameExecutable)
        {
            _viewModel.BlockClientFolderSelectionDuringWork();
            return;
        }

        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Choose the client folder",
            UseDescriptionForTitle = true
        };
        // Cancelling the dialog leaves the folder as it was.
        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            await _viewModel.SetManualGameFolderAsync(dialog.SelectedPath);
    }

    private async void UseDefaultFolderButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.UseDefaultInstallFolderAsync();
    }

    private void CancelLauncherUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.CancelLauncherUpdate();
    }

    private void UtilitySectionButton_Click(object sender, RoutedEventArgs e)
    {
        // The section key comes from the clicked element's Tag; an element without a string Tag
        // does nothing.
        if (sender is FrameworkElement { Tag: string section })
            _utilityView.SelectUtilitySection(section);
    }

    private async void ProfilePictureButton_Click(object sender, RoutedEventArgs e)
    {
        // Both pickers need a loaded account summary and do nothing without one.
        if (_viewModel.CurrentAccountSummary is not { } account)
            return;
        var picker = new ProfilePicturePickerWindow(account, _viewModel.WebsiteBaseUrl) { Owner = this };
        if (picker.ShowDialog() == true)
            await _viewModel.UpdateSelectedPictureAsync(picker.SelectedPictureKey);
    }

    private async void BorderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.CurrentAccountSummary is not { } account)
            return;
        // The picker loads identity progress itself through this delegate, passing its own
        // cancellation token.
        var picker = new BorderPickerWindow(account, _viewModel.WebsiteBaseUrl,
            async cancellationToken => (await _viewModel.GetIdentityProgressAsync(cancellationToken))!)
        {
            Owner = this
        };
        if (picker.ShowDialog() == true)
            await _viewModel.UpdateSelectedBorderAsync(picker.SelectedBorderKey);
    }

    private void SpecialOffersButton_Click(object sender, RoutedEventArgs e)
    {
        new SpecialOffersHubWindow(_viewModel) { Owner = this }.ShowDialog();
    }

    private async void PvpEventsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The selected item is passed even when it is null or of another type; a null detail opens
        // no window.
        var detail = await _viewModel.GetPvpEventDetailForLauncherAsync(PvpEventsList.SelectedItem as ClassicPvpEventSummary);
        if (detail is not null)
            new PvpEventWindow(detail) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// With CloseButtonToTray set, closing hides the window behind a tray icon; the tray's Exit
    /// closes it for real.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // Tray mode applies only while CloseButtonToTray is on and Exit has not been chosen from
        // the tray; otherwise the close proceeds normally.
        if (!_exitRequested && _viewModel.CloseButtonToTray)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        base.OnClosing(e);
    }

    private void HideToTray()
    {
        if (_trayIcon is null)
        {
            _trayIcon = new WinForms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "Respawn Launcher",
                ContextMenuStrip = new WinForms.ContextMenuStrip()
            };
            _trayIcon.ContextMenuStrip.Items.Add("Open", null, (_, _) => RestoreWindow());
            _trayIcon.ContextMenuStrip.Items.Add("Exit", null, (_, _) =>
            {
                _exitRequested = true;
                // Close re-enters OnClosing, which now lets the window close because
                // _exitRequested is set.
                Close();
            });
            _trayIcon.DoubleClick += (_, _) => RestoreWindow();
        }

        _trayIcon.Visible = true;
        Hide();
        // The sound service and both hall views are told that the host is hidden; RestoreWindow
        // reverses each of these calls.
        UiSoundService.Shared.SetHostHidden(true);
        _gameHall.SetHostHidden(true);
        _utilityView.SetHostHidden(true);
    }

    private void RestoreWindow()
    {
        Show();
        // Show alone does not undo a minimize, so the state is reset before activating.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        if (_trayIcon is not null)
            _trayIcon.Visible = false;
        UiSoundService.Shared.SetHostHidden(false);
        // Ambience is started again on each restore, after the hidden flag is cleared.
        UiSoundService.Shared.StartAmbience();
        _gameHall.SetHostHidden(false);
        _utilityView.SetHostHidden(false);
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        // Runs only on a close that was not cancelled. Disposing the NotifyIcon also removes it
        // from the tray.
        _refreshTimer.Stop();
        _trayIcon?.Dispose();
        _gameHall.Dispose();
        _utilityView.Dispose();
    }
}
