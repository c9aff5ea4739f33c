/*
 * Hosts a WebView2 page inside a WPF control, either the main hall page or, when a utility section
 * is given, a companion page that shows one of three sections. WPF lifecycle events (Loaded,
 * Unloaded, visibility, owner window state) feed into UpdateVisibilityAsync, which mutes audio,
 * resumes the browser or schedules its suspension, and asks the page to present. The page answers
 * with JSON web messages that HandleWebMessage routes to revealing the surface, posting session
 * data or applying sections. Host settings such as volume, language, chrome inset and account
 * snapshots are pushed in by scripts that call optional window functions. Revision counters shared
 * by these async paths let a result be dropped once a newer request has started. Navigation and
 * messages are limited to URLs matching the page resolved at construction.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QuaviRia.App.Localization;
using QuaviRia.Core.Infrastructure;
using Microsoft.Web.WebView2.Core;

namespace QuaviRia.App.Controls;

public partial class GameHallView : UserControl, IDisposable
{
    /// <summary>
    /// A non-blank value enables both the loopback preview page in ResolvePage and the local smoke
    /// run.
    /// </summary>
    private const string TestRootVariable = "QUAVIRIA_TEST_ROOT";

    /// <summary>
    /// Read at each call rather than once, so every session post carries the token current at that
    /// moment.
    /// </summary>
    private readonly Func<string?> accessToken;
    private readonly Func<string?> sessionKey;
    /// <summary>
    /// Fixed after construction; it also serves as the reference URL for every IsAllowed check.
    /// </summary>
    private readonly Uri page;
    /// <summary>
    /// Produces account data that is JSON-serialized into the utility page; when null, snapshot
    /// refreshes return immediately.
    /// </summary>
    private readonly Func<Task<object>>? utilitySnapshot;
    /// <summary>
    /// Runs from construction until the first reveal; the milestone fields below hold its elapsed
    /// milliseconds at each startup step.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch firstOpenTimer = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// One-shot delay between the surface going inactive and the attempt to suspend the browser.
    /// </summary>
    private readonly DispatcherTimer idleSuspendTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Lets only one UpdateVisibilityAsync body run at a time, so script calls from overlapping
    /// updates do not interleave.
    /// </summary>
    private readonly SemaphoreSlim visibilityLock = new(1, 1);
    private long environmentReadyMs;
    private long browserReadyMs;
    private long navigationStartedMs;
    /// <summary>
    /// Nullable so the timing log can print "pending" when the first reveal comes before navigation
    /// completes.
    /// </summary>
    private long? navigationCompletedMs;
    private bool firstOpenTimingRecorded;
    private bool initialized;
    private bool pageReady;
    private bool disposed;
    private bool failed;
    /// <summary>
    /// Null selects hall mode; otherwise utility mode, holding the section currently shown.
    /// </summary>
    private string? utilitySection;
    /// <summary>
    /// Bumped on each snapshot fetch and each account change; a fetch whose captured value no
    /// longer matches discards its result.
    /// </summary>
    private int utilityRevision;
    /// <summary>
    /// Bumped on each section selection, sent to the page with the section, and expected back in
    /// the section-ready message.
    /// </summary>
    private int sectionRevision;
    private int visibilityRevision;
    /// <summary>
    /// -1 means no section has been applied; a value equal to sectionRevision makes
    /// ApplyUtilitySectionAsync skip resending.
    /// </summary>
    private int appliedSectionRevision = -1;
    /// <summary>
    /// Visibility revision last sent to quaviRiaPresent; a painted message counts only when its
    /// requestId equals this.
    /// </summary>
    private int requestedPaintRevision = -1;
    /// <summary>
    /// CanPresent as it stood at the last completed visibility update.
    /// </summary>
    private bool surfaceActive;
    private bool hasPaintedFrame;
    /// <summary>
    /// Entry requested before the page could open it; retried after the next painted frame.
    /// </summary>
    private string? pendingEntry;
    /// <summary>
    /// Together with hasPaintedFrame, lets the hall keep its last frame on reappearing, provided
    /// the session key has not changed since it was painted.
    /// </summary>
    private string? paintedSessionKey;
    private bool utilityPageReady;
    /// <summary>
    /// Only one snapshot fetch runs at a time; requests arriving meanwhile collapse into the
    /// pending flag and a single forced rerun.
    /// </summary>
    private bool utilityRefreshRunning;
    private bool utilityRefreshPending;
    /// <summary>
    /// Set on an account change; section-ready messages are ignored until the new account's
    /// snapshot or error has been delivered.
    /// </summary>
    private bool utilityIdentityPending;
    private string? utilityAccountKey;
    /// <summary>
    /// MinValue means no snapshot has been delivered for the current account; it triggers the
    /// placeholder and bypasses the throttle.
    /// </summary>
    private DateTime utilitySnapshotAt = DateTime.MinValue;
    /// <summary>
    /// Both volumes are kept in 0..1 by their setters.
    /// </summary>
    private double hostAudioVolume = 0.5;
    private double hostMusicVolume = 0.5;
    private string uiLanguage = "en";
    private bool hostHidden;
    private Window? ownerWindow;

    /// <summary>
    /// Raised with the page's immersive flag, and with false when the browser process fails.
    /// </summary>
    public event Action<bool>? ImmersiveModeChanged;

    /// <summary>
    /// sessionKey defaults to a delegate returning null; an unrecognised utility section makes the
    /// constructor throw before any UI is built.
    /// </summary>
    public GameHallView(Func<string?> accessToken, Func<string?>? sessionKey = null, string? utilitySection = null,
        Func<Task<object>>? utilitySnapshot = null)
    {
        this.accessToken = accessToken;
        this.sessionKey = sessionKey ?? (() => null);
        this.utilitySection = utilitySection;
        this.utilitySnapshot = utilitySnapshot;
        page = ResolvePage();
        if (utilitySection is not null)
        {
            if (!IsUtilitySection(utilitySection))
            {
                throw new InvalidOperationException("Unknown launcher utility section.");
            }
            // The rooted relative path keeps scheme, host and port and replaces the path, e.g. a
            // loopback base with path /launcher/lottery-preview becomes
            // /launcher/companion-preview?section=guides on the same host and port; the query does
            // not affect IsAllowed, which compares only the path.
            page = new Uri(page, page.IsLoopback
                ? "/launcher/companion-preview?section=" + utilitySection
                : "/launcher/companion");
        }

        InitializeComponent();

        // Stops itself so it fires once per start; it does nothing if the surface became active
        // again during the delay, and suspension errors are swallowed because the browser may be
        // in a state that rejects suspension.
        idleSuspendTimer.Tick += async (_, _) =>
        {
            idleSuspendTimer.Stop();
            if (disposed || surfaceActive)
            {
                return;
            }
            var core = Browser.CoreWebView2;
            if (core is null)
            {
                return;
            }
            try
            {
                await core.TrySuspendAsync();
            }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        };

        // Utility mode starts transparent with the browser layer at zero opacity, so the host
        // shows through until the page reports the section ready.
        if (utilitySection is not null)
        {
            Status.Text = "Opening launcher page…";
            Background = Brushes.Transparent;
            Browser.DefaultBackgroundColor = System.Drawing.Color.Transparent;
            BrowserPresentation.Opacity = 0;
        }

        // Loaded can fire again after the control is re-parented, so the previous owner's handlers
        // are removed before attaching to the current window; InitializeBrowserAsync guards
        // itself, so the browser is built on the first load only.
        Loaded += async (_, _) =>
        {
            if (disposed)
            {
                return;
            }
            DetachOwner();
            ownerWindow = Window.GetWindow(this);
            if (ownerWindow is not null)
            {
                ownerWindow.StateChanged += OwnerStateChanged;
                ownerWindow.IsVisibleChanged += OwnerVisibilityChanged;
            }
            await InitializeBrowserAsync();
            await UpdateVisibilityAsync();
        };
        Unloaded += async (_, _) =>
        {
            DetachOwner();
            await UpdateVisibilityAsync();
        };
        IsVisibleChanged += async (_, _) => await UpdateVisibilityAsync();
        SizeChanged += (_, _) => RefreshChromeInset();
    }

    /// <summary>
    /// True only when the test root variable is set and the preview URL passes every check in
    /// ResolvePage.
    /// </summary>
    internal static bool IsLocalPreviewConfigured => ResolvePage().IsLoopback;

    /// <summary>
    /// Every condition must hold; a failed load or crashed process also blocks presenting.
    /// </summary>
    private bool CanPresent =>
        !hostHidden && IsLoaded && IsVisible &&
        ownerWindow is { IsVisible: true } owner && owner.WindowState != WindowState.Minimized &&
        !failed;

    private static bool IsUtilitySection(string? value) =>
        value is "sponsor" or "referrals" or "guides";

    /// <summary>
    /// Event-handler signatures force async void here; UpdateVisibilityAsync catches the browser
    /// exceptions it expects.
    /// </summary>
    private async void OwnerStateChanged(object? sender, EventArgs e)
    {
        await UpdateVisibilityAsync();
    }

    private async void OwnerVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        await UpdateVisibilityAsync();
    }

    private void DetachOwner()
    {
        if (ownerWindow is not null)
        {
            ownerWindow.StateChanged -= OwnerStateChanged;
            ownerWindow.IsVisibleChanged -= OwnerVisibilityChanged;
        }
        ownerWindow = null;
    }

    /// <summary>
    /// Repeat calls return early; the disposed flag is what every post-await check elsewhere looks
    /// at, so late callbacks stop touching the disposed browser.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        idleSuspendTimer.Stop();
        DetachOwner();
        Browser.Dispose();
    }

    /// <summary>
    /// The preview URL is used only if the test root variable is non-blank and the URL is absolute,
    /// plain http, loopback and has exactly the preview path; an https or non-loopback value falls
    /// back to the brand URL.
    /// </summary>
    private static Uri ResolvePage()
    {
        string? preview = Environment.GetEnvironmentVariable("LUMEN_LOTTERY_PREVIEW_URL");
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(TestRootVariable)) &&
            Uri.TryCreate(preview, UriKind.Absolute, out var previewUri) &&
            previewUri.Scheme == "http" && previewUri.IsLoopback &&
            previewUri.AbsolutePath == "/launcher/lottery-preview")
        {
            return previewUri;
        }
        return new Uri(RespawnBrand.GameHallUrl);
    }

    /// <summary>
    /// Null, relative or unparsable URLs fail; the query and fragment are ignored, so the
    /// companion-preview URL with any section query passes while another path on the same host does
    /// not.
    /// </summary>
    private bool IsAllowed(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme == page.Scheme && uri.Host == page.Host && uri.Port == page.Port &&
        uri.AbsolutePath == page.AbsolutePath;

    /// <summary>
    /// initialized is set before the first await so a second Loaded cannot create another
    /// environment; it is never reset, so a failed initialization is not retried.
    /// </summary>
    private async Task InitializeBrowserAsync()
    {
        if (initialized || disposed)
        {
            return;
        }
        initialized = true;
        try
        {
            // The hall uses its own user-data folder under the shared WebView root, keeping its
            // cookies and storage apart from other browser instances.
            var environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(LauncherRuntimePaths.WebViewUserDataRoot, "GameHall"), null);
            environmentReadyMs = firstOpenTimer.ElapsedMilliseconds;
            // The control can be disposed while the environment is being created; the same check
            // follows the next await.
            if (disposed)
            {
                return;
            }
            await Browser.EnsureCoreWebView2Async(environment);
            browserReadyMs = firstOpenTimer.ElapsedMilliseconds;
            if (disposed)
            {
                return;
            }

            var core = Browser.CoreWebView2;
            // Muting before the first navigation keeps a hidden or minimized control silent from
            // the start.
            ApplyBrowserAudioMute();
            core.Settings.AreHostObjectsAllowed = false;
            // Developer tools are enabled only for the loopback preview page.
            core.Settings.AreDevToolsEnabled = page.IsLoopback;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;

            // For the loopback fixture every request is intercepted and any method other than GET,
            // HEAD or OPTIONS gets a 403 response, so the local fixture receives no writes.
            if (page.IsLoopback)
            {
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (_, e) =>
                {
                    if (e.Request.Method is not ("GET" or "HEAD" or "OPTIONS"))
                    {
                        e.Response = environment.CreateWebResourceResponse(null, 403,
                            "Local fixture writes disabled", "");
                    }
                };
            }

            // Disallowed targets are cancelled; an allowed navigation resets all readiness and
            // paint state and hides the surface, so nothing from the previous page counts toward
            // the new one.
            core.NavigationStarting += (_, e) =>
            {
                if (!IsAllowed(e.Uri))
                {
                    e.Cancel = true;
                    return;
                }
                navigationStartedMs = firstOpenTimer.ElapsedMilliseconds;
                pageReady = false;
                utilityPageReady = false;
                appliedSectionRevision = -1;
                HideUtilitySurface();
                requestedPaintRevision = -1;
                hasPaintedFrame = false;
            };
            // Popups, permission prompts and downloads are all refused.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.WebMessageReceived += (_, e) => HandleWebMessage(e);
            // Cancelled navigations, including those stopped by NavigationStarting, are ignored; a
            // failure sets failed, so the following visibility update hides the browser.
            core.NavigationCompleted += async (_, e) =>
            {
                if (disposed || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    return;
                }
                failed = !e.IsSuccess;
                navigationCompletedMs = firstOpenTimer.ElapsedMilliseconds;
                if (!e.IsSuccess)
                {
                    Status.Visibility = Visibility.Visible;
                    Status.Text = "Game Hall could not load. If you had started a draw, check its history before trying again.";
                }
                await UpdateVisibilityAsync();
            };
            // failed stays true afterwards, so later refreshes, entries and section changes return
            // early.
            core.ProcessFailed += (_, _) =>
            {
                if (disposed)
                {
                    return;
                }
                failed = true;
                pageReady = false;
                ImmersiveModeChanged?.Invoke(false);
                Status.Text = "Game Hall stopped responding. Restart the launcher and check draw history before trying again.";
                Status.Visibility = Visibility.Visible;
                Browser.Visibility = Visibility.Hidden;
            };
            // Navigation starts only after every handler is attached, so the first navigation is
            // filtered and timed too.
            core.Navigate(page.AbsoluteUri);
        }
        catch (Exception exception)
        {
            if (disposed)
            {
                return;
            }
            failed = true;
            Browser.Visibility = Visibility.Hidden;
            Status.Text = "Game Hall needs a working Microsoft Edge WebView2 runtime. " + exception.Message;
            StartupCrashLog.Append("Game Hall browser initialization failed", exception);
        }
    }

    /// <summary>
    /// Messages from URLs other than the page are ignored, as is malformed JSON or a missing string
    /// "type"; hall-only types are ignored in utility mode and utility types in hall mode.
    /// </summary>
    private void HandleWebMessage(CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!IsAllowed(e.Source))
        {
            return;
        }
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
            {
                return;
            }

            string? type = typeElement.GetString();
            if (type == "quaviria-language-ready")
            {
                RefreshLanguage();
                return;
            }
            // A painted message counts only while the surface is active and its requestId equals
            // the latest present request, so an answer to an older request does not reveal the
            // page.
            if (type == "lumen-game-hall-painted" && utilitySection is null)
            {
                if (!disposed && !failed && surfaceActive && IsVisible &&
                    root.TryGetProperty("requestId", out var paintRequest) &&
                    paintRequest.ValueKind == JsonValueKind.Number &&
                    paintRequest.TryGetInt32(out int paintRevision) && paintRevision == requestedPaintRevision)
                {
                    hasPaintedFrame = true;
                    paintedSessionKey = sessionKey();
                    RevealPaintedSurface();
                    // Fire-and-forget: a queued entry such as the daily seal is opened once a
                    // frame is known to be on screen.
                    _ = ApplyPendingEntryAsync();
                }
                return;
            }
            if (type == "lumen-game-hall-audio-ready" && utilitySection is null)
            {
                RefreshAudioVolume();
                return;
            }
            if (type == "lumen-game-hall-chrome-ready" && utilitySection is null)
            {
                RefreshChromeInset();
                return;
            }
            if (type == "lumen-utility-ready" && utilitySection is not null)
            {
                // Resetting appliedSectionRevision makes the section resend even if this revision
                // was applied before a reload; the snapshot refresh still obeys the 15-second
                // throttle.
                utilityPageReady = true;
                utilityIdentityPending = false;
                appliedSectionRevision = -1;
                _ = ApplyUtilitySectionAsync();
                RefreshUtilitySnapshot(false);
                return;
            }
            if (type == "lumen-utility-section-ready" && utilitySection is not null)
            {
                // Reveal needs the echoed revision and section name to match the latest selection
                // and no account change to be waiting.
                if (!disposed && !failed && utilityPageReady && !utilityIdentityPending &&
                    root.TryGetProperty("requestId", out var sectionRequest) &&
                    sectionRequest.ValueKind == JsonValueKind.Number &&
                    sectionRequest.TryGetInt32(out int requestRevision) && requestRevision == sectionRevision &&
                    root.TryGetProperty("section", out var section) && section.ValueKind == JsonValueKind.String &&
                    section.GetString() == utilitySection)
                {
                    RevealPaintedSurface();
                }
                return;
            }
            if (type == "lumen-game-hall-immersive")
            {
                if (!disposed && !failed && root.TryGetProperty("immersive", out var immersive) &&
                    immersive.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    ImmersiveModeChanged?.Invoke(immersive.GetBoolean());
                }
                return;
            }
            // Any remaining type other than the hall-ready message is ignored; hall-ready marks
            // the page ready and posts the session.
            if (type != "lumen-game-hall-ready")
            {
                return;
            }
            pageReady = true;
            RefreshSession();
        }
        catch (JsonException) { }
        catch (KeyNotFoundException) { }
    }

    /// <summary>
    /// Clearing the animation first lets the local Opacity of 0 take effect instead of a running
    /// fade's value; hit testing is also turned off.
    /// </summary>
    private void HideUtilitySurface()
    {
        BrowserPresentation.BeginAnimation(OpacityProperty, null);
        BrowserPresentation.IsHitTestVisible = false;
        BrowserPresentation.Opacity = 0;
    }

    /// <summary>
    /// The first reveal logs startup timings, for the loopback page only, and stops the timer
    /// either way; IsHitTestVisible then acts as an "already revealed" flag so repeat calls do not
    /// restart the fade.
    /// </summary>
    private void RevealPaintedSurface()
    {
        if (!firstOpenTimingRecorded)
        {
            firstOpenTimingRecorded = true;
            if (page.IsLoopback)
            {
                StartupCrashLog.Append(
                    $"Embedded first-open timing ({(utilitySection is null ? "hall" : "utility")}) " +
                    $"environment_ready_ms={environmentReadyMs} browser_ready_ms={browserReadyMs} " +
                    $"navigation_started_ms={navigationStartedMs} navigation_completed_ms={navigationCompletedMs?.ToString() ?? "pending"} " +
                    $"first_presented_ms={firstOpenTimer.ElapsedMilliseconds}");
            }
            firstOpenTimer.Stop();
        }

        Status.Visibility = Visibility.Collapsed;
        if (BrowserPresentation.IsHitTestVisible)
        {
            return;
        }
        BrowserPresentation.IsHitTestVisible = true;
        BrowserPresentation.Opacity = 1;
        // The 140 ms fade runs only when the system has client-area animations enabled; otherwise
        // the surface appears at full opacity at once.
        if (SystemParameters.ClientAreaAnimation)
        {
            BrowserPresentation.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
        }
    }

    /// <summary>
    /// Ignored in hall mode or for unknown names; the surface stays hidden until the page confirms
    /// the new revision with a section-ready message.
    /// </summary>
    public void SelectUtilitySection(string value)
    {
        if (!IsUtilitySection(value) || utilitySection is null)
        {
            return;
        }
        utilitySection = value;
        sectionRevision++;
        HideUtilitySurface();
        _ = ApplyUtilitySectionAsync();
    }

    /// <summary>
    /// appliedSectionRevision is set before the script runs, so calls made meanwhile skip; on
    /// failure it is cleared only if no newer selection arrived, otherwise the newer revision still
    /// differs and is applied next time.
    /// </summary>
    private async Task ApplyUtilitySectionAsync()
    {
        if (!utilityPageReady || disposed || failed || !IsLoaded || !IsVisible ||
            ownerWindow?.WindowState == WindowState.Minimized || Browser.CoreWebView2 is null ||
            !IsAllowed(Browser.Source?.AbsoluteUri) || appliedSectionRevision == sectionRevision)
        {
            return;
        }

        int revision = sectionRevision;
        try
        {
            // The idle timer may have suspended the browser, and it must be running to execute the
            // script.
            Browser.CoreWebView2.Resume();
            appliedSectionRevision = revision;
            await Browser.CoreWebView2.ExecuteScriptAsync(
                $"window.quaviRiaSetSection?.({JsonSerializer.Serialize(utilitySection)}, {revision})");
        }
        catch (Exception exception)
        {
            if (revision == sectionRevision)
            {
                appliedSectionRevision = -1;
            }
            StartupCrashLog.Append("Utility section switch failed", exception);
        }
    }

    /// <summary>
    /// Public entry for refreshing account data in utility mode; an account change hides the page
    /// and invalidates any fetch in flight by bumping utilityRevision.
    /// </summary>
    public async void RefreshUtilitySnapshot(bool force = false)
    {
        if (utilitySnapshot is null || disposed || failed || !utilityPageReady || Browser.CoreWebView2 is null ||
            !IsAllowed(Browser.Source?.AbsoluteUri))
        {
            return;
        }

        string? key = sessionKey();
        bool accountChanged = key != utilityAccountKey;
        if (accountChanged)
        {
            utilityAccountKey = key;
            utilityRevision++;
            utilitySnapshotAt = DateTime.MinValue;
            utilityIdentityPending = true;
            HideUtilitySurface();
        }
        if (utilityRefreshRunning)
        {
            utilityRefreshPending |= force | accountChanged;
            return;
        }
        // Non-forced calls are throttled: 10 seconds after the last delivery one returns here, 16
        // seconds after it proceeds.
        if (!force && DateTime.UtcNow - utilitySnapshotAt < TimeSpan.FromSeconds(15))
        {
            return;
        }

        utilityRefreshRunning = true;
        // Captured so results can be discarded if an account change or newer fetch bumps the
        // counter during the awaits.
        int revision = ++utilityRevision;
        try
        {
            bool loadFailed = false;
            try
            {
                // For an account without a delivered snapshot, the page first gets a connected
                // placeholder while data loads.
                if (utilitySnapshotAt == DateTime.MinValue)
                {
                    await Browser.CoreWebView2.ExecuteScriptAsync("window.quaviRiaUtilitySnapshot?.({connected:true})");
                }
                object snapshot = await utilitySnapshot();
                // Re-checked after the await, since the account, page or revision may have changed
                // while the snapshot was produced.
                if (!disposed && revision == utilityRevision && key == sessionKey() &&
                    IsAllowed(Browser.Source?.AbsoluteUri))
                {
                    await Browser.CoreWebView2.ExecuteScriptAsync(
                        "window.quaviRiaUtilitySnapshot?.(" + JsonSerializer.Serialize(snapshot) + ")");
                    if (disposed || revision != utilityRevision || key != sessionKey())
                    {
                        return;
                    }
                    utilitySnapshotAt = DateTime.UtcNow;
                    // Reselecting bumps sectionRevision and reapplies the section for the new
                    // account; the page's section-ready reply then reveals the surface.
                    if (utilityIdentityPending)
                    {
                        utilityIdentityPending = false;
                        SelectUtilitySection(utilitySection!);
                    }
                }
            }
            catch (Exception)
            {
                loadFailed = true;
            }

            // An error payload is sent and the section reselected, so the page shows an error
            // state instead of staying hidden.
            if (loadFailed && !disposed && revision == utilityRevision)
            {
                try
                {
                    await Browser.CoreWebView2.ExecuteScriptAsync(
                        "window.quaviRiaUtilitySnapshot?.({connected:true,error:'Account data could not load. Sign in again or reopen this tab.'})");
                    utilityIdentityPending = false;
                    SelectUtilitySection(utilitySection!);
                }
                catch
                {
                }
            }
        }
        finally
        {
            // A request that arrived during this fetch reruns forced, bypassing the throttle.
            utilityRefreshRunning = false;
            if (utilityRefreshPending)
            {
                utilityRefreshPending = false;
                RefreshUtilitySnapshot(true);
            }
        }
    }

    /// <summary>
    /// Posts the token and session key to the page; the loopback page gets nulls, so no credentials
    /// reach the local fixture.
    /// </summary>
    public void RefreshSession()
    {
        if (disposed || failed || !pageReady || Browser.CoreWebView2 is null || !IsAllowed(Browser.Source?.AbsoluteUri))
        {
            return;
        }

        // On a non-loopback utility page, a changed account hides the page and waits for a fresh
        // utility-ready message before the section is shown again.
        if (utilitySection is not null && !page.IsLoopback && utilityAccountKey != sessionKey())
        {
            utilityAccountKey = sessionKey();
            utilitySnapshotAt = DateTime.MinValue;
            utilityPageReady = false;
            utilityIdentityPending = true;
            BrowserPresentation.Opacity = 0;
            Status.Visibility = Visibility.Visible;
        }

        Browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "lumen-game-hall-session",
            accessToken = page.IsLoopback ? null : accessToken(),
            sessionKey = page.IsLoopback ? null : sessionKey()
        }));
    }

    /// <summary>
    /// Only "daily-seal" is accepted and only in hall mode; it is queued and tried immediately, and
    /// if no frame has been painted it waits for the painted message.
    /// </summary>
    public async Task OpenEntryAsync(string entry)
    {
        if (entry != "daily-seal" || disposed || utilitySection is not null)
        {
            return;
        }
        pendingEntry = entry;
        await ApplyPendingEntryAsync();
    }

    private async Task ApplyPendingEntryAsync()
    {
        // Opening waits for a painted frame on an active surface, so the page is ready to handle
        // the call.
        if (pendingEntry is null || !hasPaintedFrame || !surfaceActive || disposed || failed)
        {
            return;
        }
        var core = Browser.CoreWebView2;
        if (core is null || !IsAllowed(Browser.Source?.AbsoluteUri))
        {
            return;
        }

        // Cleared before the await so a concurrent call does not open it twice; restored when the
        // page does not return true or the script throws.
        string entry = pendingEntry;
        pendingEntry = null;
        try
        {
            // ExecuteScriptAsync returns the result as JSON, so success is exactly the string
            // "true".
            string result = await core.ExecuteScriptAsync(
                "window.quaviRiaOpenGame?.(" + JsonSerializer.Serialize(entry) + ") === true");
            if (result != "true" && !disposed)
            {
                pendingEntry = entry;
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or COMException)
        {
            if (!disposed)
            {
                pendingEntry = entry;
            }
        }
    }

    public void SetAudioVolume(double value)
    {
        // Non-finite values become 0 and others are clamped, e.g. 1.7 becomes 1 and NaN becomes 0.
        hostAudioVolume = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
        ApplyBrowserAudioMute();
        RefreshAudioVolume();
    }

    public void SetMusicVolume(double value)
    {
        hostMusicVolume = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
        ApplyBrowserAudioMute();
        RefreshAudioVolume();
    }

    public void SetHostHidden(bool hidden)
    {
        // Repeated calls with the same value cause no extra visibility update.
        if (hostHidden == hidden)
        {
            return;
        }
        hostHidden = hidden;
        ApplyBrowserAudioMute();
        _ = UpdateVisibilityAsync();
    }

    private void ApplyBrowserAudioMute()
    {
        if (disposed)
        {
            return;
        }
        var core = Browser.CoreWebView2;
        if (core is null)
        {
            return;
        }
        try
        {
            // Muted whenever the control cannot present, or when both volumes are zero; sound at 0
            // with music at 0.3 stays unmuted.
            core.IsMuted = !CanPresent || (hostAudioVolume <= 0 && hostMusicVolume <= 0);
        }
        catch (InvalidOperationException) { }
        catch (COMException) { }
    }

    public void SetLanguage(string value)
    {
        uiLanguage = LauncherLanguage.Normalize(value);
        RefreshLanguage();
    }

    /// <summary>
    /// Skipped while suspended; the page asks again with its language-ready message, and a
    /// visibility update calls this after resuming.
    /// </summary>
    private async void RefreshLanguage()
    {
        if (disposed || failed || Browser.CoreWebView2 is null || Browser.CoreWebView2.IsSuspended ||
            !IsAllowed(Browser.Source?.AbsoluteUri))
        {
            return;
        }
        try
        {
            await Browser.CoreWebView2.ExecuteScriptAsync(
                "window.quaviRiaSetLanguage?.(" + JsonSerializer.Serialize(uiLanguage) + ")");
        }
        catch (InvalidOperationException) { }
        catch (COMException) { }
    }

    /// <summary>
    /// Hall mode only; both volumes go in one script, music first.
    /// </summary>
    private async void RefreshAudioVolume()
    {
        if (utilitySection is not null || disposed || failed || Browser.CoreWebView2 is null ||
            Browser.CoreWebView2.IsSuspended || !IsAllowed(Browser.Source?.AbsoluteUri))
        {
            return;
        }
        try
        {
            await Browser.CoreWebView2.ExecuteScriptAsync(
                $"window.quaviRiaSetMusicVolume?.({JsonSerializer.Serialize(hostMusicVolume)});window.quaviRiaSetVolume?.({JsonSerializer.Serialize(hostAudioVolume)})");
        }
        catch (InvalidOperationException) { }
        catch (COMException) { }
    }

    private async void RefreshChromeInset()
    {
        if (utilitySection is not null || disposed || failed || Browser.CoreWebView2 is null ||
            !IsAllowed(Browser.Source?.AbsoluteUri) || ownerWindow is null || ownerWindow.ActualWidth <= 0)
        {
            return;
        }
        try
        {
            // The page gets a fixed top inset of 38 with the owner window's current width; runs on
            // resize and when the page reports its chrome ready.
            string inset = JsonSerializer.Serialize(new { top = 38, width = ownerWindow.ActualWidth });
            await Browser.CoreWebView2.ExecuteScriptAsync("window.quaviRiaSetChromeInset?.(" + inset + ")");
        }
        catch (InvalidOperationException) { }
        catch (COMException) { }
    }

    /// <summary>
    /// Returns true only when the page defines its leave-check function and it returns true; any
    /// missing browser or script error yields false.
    /// </summary>
    public async Task<bool> CanLeaveGameAsync()
    {
        if (disposed || failed || Browser.CoreWebView2 is null)
        {
            return false;
        }
        try
        {
            return await Browser.CoreWebView2.ExecuteScriptAsync(
                "typeof window.lumenGameHallCanLeave === 'function' && window.lumenGameHallCanLeave()") == "true";
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// Mute is applied at once, then the update yields at Loaded priority so layout and visibility
    /// settle; if events produce revisions 5, 6 and 7 in quick succession, 5 and 6 find a newer
    /// revision after taking the lock and return.
    /// </summary>
    private async Task UpdateVisibilityAsync()
    {
        ApplyBrowserAudioMute();
        int revision = ++visibilityRevision;
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        await visibilityLock.WaitAsync();
        try
        {
            if (disposed || revision != visibilityRevision || Browser.CoreWebView2 is null)
            {
                return;
            }

            bool active = CanPresent;
            ApplyBrowserAudioMute();
            // In hall mode a frame painted under the same session key is kept visible instead of
            // being hidden and faded in again.
            bool keepPaintedFrame = utilitySection is null && hasPaintedFrame && paintedSessionKey == sessionKey();
            // Hides when going inactive, or when becoming active without a frame worth keeping.
            if (!keepPaintedFrame && (!active || !surfaceActive))
            {
                HideUtilitySurface();
            }
            surfaceActive = active;
            Browser.Visibility = active ? Visibility.Visible : Visibility.Hidden;
            if (active)
            {
                idleSuspendTimer.Stop();
                // Resume precedes the scripts below because a suspended browser cannot run them.
                Browser.CoreWebView2.Resume();
                if (keepPaintedFrame)
                {
                    RevealPaintedSurface();
                }
                RefreshAudioVolume();
                RefreshLanguage();
            }

            if (IsAllowed(Browser.Source?.AbsoluteUri))
            {
                await Browser.CoreWebView2.ExecuteScriptAsync(
                    "window.quaviRiaSetVisible?.(" + (active ? "true" : "false") + ")");
                // The hall is asked to present with this revision; its painted reply must echo the
                // same number to reveal the surface.
                if (active && utilitySection is null)
                {
                    requestedPaintRevision = revision;
                    await Browser.CoreWebView2.ExecuteScriptAsync(
                        $"window.__lumenPresentationRevision={revision};window.quaviRiaPresent?.({revision})");
                }
            }

            // Another update may have started during the script awaits; only the latest one
            // proceeds.
            if (revision != visibilityRevision || disposed)
            {
                return;
            }
            if (!active)
            {
                // Not restarted when already running, so suspension comes 20 seconds after the
                // control first went inactive.
                if (!idleSuspendTimer.IsEnabled)
                {
                    idleSuspendTimer.Start();
                }
            }
            else if (utilitySection is not null)
            {
                // On becoming active in utility mode, the current section and a throttled snapshot
                // are sent.
                await ApplyUtilitySectionAsync();
                RefreshUtilitySnapshot(false);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (COMException exception)
        {
            if (!disposed)
            {
                StartupCrashLog.Append("Game Hall visibility update failed", exception);
            }
        }
        finally
        {
            // Released in finally so an early return or exception does not block later updates.
            visibilityLock.Release();
        }
    }

    /// <summary>
    /// Runs only for the loopback page with the test root set; it writes PNG captures, page-state
    /// JSON, frame timings and a suspension check to a folder under the local app root, or the
    /// exception to failure.txt.
    /// </summary>
    internal async Task RunLocalSmokeAsync()
    {
        if (!page.IsLoopback || string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(TestRootVariable)))
        {
            return;
        }

        string output = Path.Combine(LauncherRuntimePaths.LocalAppRoot, "lottery-proof");
        Directory.CreateDirectory(output);
        CoreWebView2? core = null;

        // core is assigned before the first capture; each capture writes a PNG and the page's text
        // state under the same name.
        async Task CaptureAsync(string name)
        {
            using var file = File.Create(Path.Combine(output, name + ".png"));
            await core!.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
            string statePath = Path.Combine(output, name + ".json");
            string state = await core.ExecuteScriptAsync("window.render_game_to_text()");
            File.WriteAllText(statePath, state);
        }

        try
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            // Polls for up to 60 seconds, clicking the game card every 250 ms until the page
            // defines its render-to-text function.
            while (DateTime.UtcNow < deadline)
            {
                if (Browser.CoreWebView2 is not null)
                {
                    await Browser.CoreWebView2.ExecuteScriptAsync(
                        "document.querySelector('[data-game=\"imperial-sealbreaker\"]')?.click()");
                }
                bool hydrated = Browser.CoreWebView2 is not null &&
                    await Browser.CoreWebView2.ExecuteScriptAsync("typeof window.render_game_to_text === 'function'") == "true";
                if (hydrated)
                {
                    break;
                }
                await Task.Delay(250);
            }

            core = Browser.CoreWebView2 ?? throw new IOException("WebView did not initialize.");
            // Checked again because the loop can also end on the deadline.
            if (await core.ExecuteScriptAsync("typeof window.render_game_to_text === 'function'") != "true")
            {
                throw new TimeoutException("Original lottery did not hydrate.");
            }

            await Task.Delay(1000);
            await CaptureAsync("idle");
            // Starts a requestAnimationFrame sampler that records the interval between frames
            // until __frameDone is set, then starts a draw.
            await core.ExecuteScriptAsync(
                "window.__frames=[];window.__frameDone=false;window.__lastFrame=performance.now();requestAnimationFrame(function sample(t){window.__frames.push(t-window.__lastFrame);window.__lastFrame=t;if(!window.__frameDone)requestAnimationFrame(sample)});document.querySelector('.seal-speed-toggle').click();document.querySelector('.draw-button').click();");
            await Task.Delay(850);
            await CaptureAsync("animation");
            await Task.Delay(9000);
            await CaptureAsync("result");
            await core.ExecuteScriptAsync("window.__frameDone=true");

            string framesPath = Path.Combine(output, "frames.json");
            string frames = await core.ExecuteScriptAsync(
                "JSON.stringify({frames:window.__frames,state:JSON.parse(window.render_game_to_text()),brokenImages:[...document.images].filter(i=>!i.complete||!i.naturalWidth).map(i=>i.src)})");
            File.WriteAllText(framesPath, frames);

            // Hiding the control triggers the visibility update; after 500 ms the browser's
            // suspended state is recorded.
            Visibility = Visibility.Hidden;
            await Task.Delay(500);
            File.WriteAllText(Path.Combine(output, "suspension.json"),
                JsonSerializer.Serialize(new { suspended = Browser.CoreWebView2.IsSuspended }));
            File.WriteAllText(Path.Combine(output, "success.txt"),
                "Original component rendered and draw exercised in Microsoft WebView2; local fixture only.");
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(output, "failure.txt"), exception.ToString());
        }
    }
}
