/*
 * Derives the main window's news list, command slots and status text from the view model's shared
 * state. It filters news notes by a normalized filter value, and the UI binds to the many computed
 * properties here. Those properties read state such as SelectedInstall, PatchPlan, HealthCheck,
 * PresenceSnapshot and AccountSummary, so they change only when those change. HealthSummary and
 * PatchPlanSummary check their conditions in a fixed order and return the first that matches, so
 * the order decides which message wins.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Controls;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using QuaviRia.App.Accounts;
using QuaviRia.App.Identity;
using QuaviRia.App.Shop;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private void SelectNewsFilter(string? filter)
    {
        // Any value other than "news" or "patch", including null or a different casing, becomes
        // "all". This keeps the three IsNewsFilter flags consistent after this call.
        NewsFilter = filter is "news" or "patch"
            ? filter
            : "all";
        // Closes the reader before refiltering, so an open item can't stay shown after it drops
        // out of the new filter.
        SelectedNewsItem = null;
        ApplyModuleDeckNewsFilter();
    }

    private void ApplyModuleDeckNewsFilter()
    {
        // Because == is left-associative, the second test is (NewsFilter == "patch") ==
        // note.IsPatch. With "patch" only notes whose IsPatch is true pass, and with "news" only
        // those whose IsPatch is false. For example, under "news" a note with IsPatch true gives
        // true == false, which is false, so it is dropped.
        var filteredNotes = _allModuleDeckNotes
            .Where(note => NewsFilter == "all" || NewsFilter == "patch" == note.IsPatch)
            .ToList();
        ReplaceCollection(ModuleDeckPatchNotes, filteredNotes);
        // The first filtered note, in the source order, becomes the featured item. It is null when
        // nothing matches, which hides the news list and shows the empty state.
        LatestModuleDeckPatchNote = filteredNotes.FirstOrDefault();

        // With no notes loaded at all, the status text is left as it was instead of being replaced
        // by a "no news" message.
        if (_allModuleDeckNotes.Count == 0)
        {
            return;
        }

        // Only the host part of SiteRoot is shown. The empty-list message depends on the active
        // filter, and "all" falls into the general "No news posted yet." text.
        ModuleDeckNewsStatus = filteredNotes.Count > 0
            ? $"Latest news from {new Uri(QuaviRia.Core.Infrastructure.RespawnBrand.SiteRoot).Host}."
            : NewsFilter == "patch"
                ? "No patch notes posted yet."
                : "No news posted yet.";
    }

    /// <summary>
    /// Command properties are get-only, so they can be assigned only during construction. The async
    /// variants let the UI observe whether an execution is still running.
    /// </summary>
    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand SaveSettingsCommand { get; }

    public IAsyncRelayCommand PlanPatchCommand { get; }

    public IAsyncRelayCommand ApplyPatchCommand { get; }

    public IAsyncRelayCommand LaunchGameCommand { get; }

    public IAsyncRelayCommand LaunchOverlayCommand { get; }

    public IAsyncRelayCommand LaunchPresenceCommand { get; }

    public IRelayCommand OpenLegacyPatcherCommand { get; }

    public IRelayCommand OpenInstallFolderCommand { get; }

    /// <summary>
    /// Commands take nullable parameters, so a binding that passes no CommandParameter still
    /// reaches the handler with null.
    /// </summary>
    public IRelayCommand<string?> SelectServerProfileCommand { get; }

    public IRelayCommand<string?> SelectClientLocaleCommand { get; }

    public IRelayCommand<LauncherShopSectionOption?> SelectShopSectionCommand { get; }

    public IRelayCommand<LauncherShopSubcategoryOption?> SelectShopSubcategoryCommand { get; }

    public IAsyncRelayCommand<ClassicShopItemSummary?> PurchaseShopItemCommand { get; }

    public IRelayCommand<ClassicShopItemSummary?> IncrementShopQuantityCommand { get; }

    public IRelayCommand<ClassicShopItemSummary?> DecrementShopQuantityCommand { get; }

    public IRelayCommand<string?> SelectDonationModeCommand { get; }

    public IRelayCommand<ClassicDonationOfferSummary?> SelectDonationOfferCommand { get; }

    public IRelayCommand<string?> SelectDonationDeliveryMethodCommand { get; }

    public IRelayCommand ToggleDonationDeliveryInfoCommand { get; }

    public IAsyncRelayCommand CreateCryptoDonationCommand { get; }

    public IAsyncRelayCommand TransferBloodLumenToGameCommand { get; }

    public IAsyncRelayCommand TransferBloodLumenToAccountCommand { get; }

    public IRelayCommand<ClassicMarketOrderSummary?> IncrementMarketMatchQuantityCommand { get; }

    public IRelayCommand<ClassicMarketOrderSummary?> DecrementMarketMatchQuantityCommand { get; }

    public IRelayCommand<ClassicRoleSummary?> SelectShopRoleCommand { get; }

    public IRelayCommand OpenVoteSourceCommand { get; }

    public IRelayCommand<string?> SelectMarketModeCommand { get; }

    public IAsyncRelayCommand SubmitSellOrderCommand { get; }

    public IAsyncRelayCommand SubmitBuyOrderCommand { get; }

    public IAsyncRelayCommand<ClassicMarketOrderSummary?> CancelMarketOrderCommand { get; }

    public IAsyncRelayCommand<ClassicMarketOrderSummary?> MatchMarketOrderCommand { get; }

    public IAsyncRelayCommand<ClassicMarketOrderSummary?> HandleMarketOrderCommand { get; }

    public IAsyncRelayCommand PurchaseBattlePassXpCommand { get; }

    public IAsyncRelayCommand<ClassicBattlePassRewardSummary?> ClaimBattlePassRewardCommand { get; }

    public IAsyncRelayCommand ClaimAllBattlePassRewardsCommand { get; }

    public IRelayCommand ShowPreviousBattlePassRewardCommand { get; }

    public IRelayCommand ShowNextBattlePassRewardCommand { get; }

    public IAsyncRelayCommand<ClassicDailyRewardDaySummary?> ClaimDailyRewardCommand { get; }

    public IAsyncRelayCommand<ClassicDailyQuestSummary?> ClaimDailyQuestCommand { get; }

    public IAsyncRelayCommand CatchUpOneDailyRewardCommand { get; }

    public IAsyncRelayCommand CatchUpAllDailyRewardsCommand { get; }

    public IAsyncRelayCommand SpinWheelCommand { get; }

    public IRelayCommand<string?> SelectRewardsCategoryCommand { get; }

    public IAsyncRelayCommand<ClassicAccountRewardSummary?> ClaimAccountRewardCommand { get; }

    public IAsyncRelayCommand RedeemPromoCodeCommand { get; }

    public IRelayCommand<string?> SelectPvpEventsTabCommand { get; }

    public IRelayCommand NavigateHomeCommand { get; }

    public IRelayCommand NavigateAccountCommand { get; }

    public IRelayCommand NavigateRegisterCommand { get; }

    public IRelayCommand<string?> OpenSiteLinkCommand { get; }

    /// <summary>
    /// Each link property forwards to a RespawnBrand value on every read, so the view model holds
    /// no copy.
    /// </summary>
    public string NewsPageUrl => QuaviRia.Core.Infrastructure.RespawnBrand.NewsPageUrl;

    public string GuideUrl => QuaviRia.Core.Infrastructure.RespawnBrand.GuideUrl;

    public string SkillsUrl => QuaviRia.Core.Infrastructure.RespawnBrand.SkillsUrl;

    public string DatabaseUrl => QuaviRia.Core.Infrastructure.RespawnBrand.DatabaseUrl;

    public string RankingsUrl => QuaviRia.Core.Infrastructure.RespawnBrand.RankingsUrl;

    public string BugTrackerUrl => QuaviRia.Core.Infrastructure.RespawnBrand.BugTrackerUrl;

    public string RulesUrl => QuaviRia.Core.Infrastructure.RespawnBrand.RulesUrl;

    /// <summary>
    /// WebsiteUrl reads GameHallUrl, not a same-named brand value. WebsiteBaseUrl further down
    /// comes from settings instead.
    /// </summary>
    public string WebsiteUrl => QuaviRia.Core.Infrastructure.RespawnBrand.GameHallUrl;

    public IRelayCommand NavigateShopCommand { get; }

    public IRelayCommand NavigatePatchCommand { get; }

    public IRelayCommand<string?> SelectNewsFilterCommand { get; }

    public IRelayCommand<ClassicPatchNoteSummary?> OpenNewsItemCommand { get; }

    public IRelayCommand CloseNewsItemCommand { get; }

    /// <summary>
    /// After SelectNewsFilter runs, exactly one of these three flags is true.
    /// </summary>
    public bool IsNewsFilterAll => NewsFilter == "all";

    public bool IsNewsFilterNews => NewsFilter == "news";

    public bool IsNewsFilterPatch => NewsFilter == "patch";

    public bool IsNewsReaderOpen => SelectedNewsItem is not null;

    /// <summary>
    /// The list hides while a news item is open in the reader, and also when the current filter has
    /// no featured note.
    /// </summary>
    public bool ShowModuleDeckNewsList => HasLatestModuleDeckPatchNote && !IsNewsReaderOpen;

    public IRelayCommand NavigateOffersCommand { get; }

    public IRelayCommand TogglePvpRewardInfoCommand { get; }

    public IAsyncRelayCommand RefreshPvpEventsCommand { get; }

    public IAsyncRelayCommand<RememberedLauncherAccount?> UseRememberedAccountCommand { get; }

    public IRelayCommand<LauncherToastNotification?> DismissToastCommand { get; }

    public IRelayCommand<string?> SelectStashViewCommand { get; }

    public IRelayCommand<ClassicRoleSummary?> SelectStashRoleCommand { get; }

    public IRelayCommand<ClassicStashItemSummary?> ToggleStashItemSelectionCommand { get; }

    public IAsyncRelayCommand AutoStackStashCommand { get; }

    public IAsyncRelayCommand StackSelectedStashCommand { get; }

    public IAsyncRelayCommand SplitSelectedStashCommand { get; }

    public IAsyncRelayCommand DeleteSelectedStashCommand { get; }

    public IAsyncRelayCommand SendSelectedStashCommand { get; }

    public IAsyncRelayCommand HandleLauncherUpdateCommand { get; }

    public event EventHandler<Uri>? NavigateRequested;

    /// <summary>
    /// The progress bar spins without a value either while an update check runs or when the update
    /// flow reports it can't measure progress.
    /// </summary>
    public bool IsLauncherUpdateProgressIndeterminate => IsCheckingLauncherUpdate || LauncherUpdateIndeterminate;

    /// <summary>
    /// A null selection also counts here, because null?.IsValid != true is true. So a valid
    /// detected candidate surfaces whenever no valid install is selected.
    /// </summary>
    public bool HasDetectedInstallCandidate =>
        SelectedInstall?.IsValid != true &&
        (DetectedInstallCandidate?.IsValid ?? false);

    public string SelectedInstallPath
    {
        get
        {
            // A surfaced candidate takes precedence over the selected slot's own path text.
            if (HasDetectedInstallCandidate && DetectedInstallCandidate is not null)
            {
                return $"Advanced found: {DetectedInstallCandidate.RootPath}";
            }

            // A selected but invalid install still shows its path, worded as a target location
            // rather than an installed one.
            return SelectedInstall is null
                ? "No client slot selected yet."
                : SelectedInstall.IsValid
                    ? $"Installed at: {SelectedInstall.RootPath}"
                    : $"Install location: {SelectedInstall.RootPath}";
        }
    }

    public ClassicAccountSummary? CurrentAccountSummary => AccountSummary;

    public string WebsiteBaseUrl => _settings.WebsiteBaseUrl;

    /// <summary>
    /// Percent values are mapped to 0..1 and clamped. For example 150 gives 1.5, clamped to 1, and
    /// -10 gives 0.
    /// </summary>
    public double UiSoundVolumeRatio => Math.Clamp(UiSoundVolumePercent / 100.0, 0, 1);

    public double UiMusicVolumeRatio => Math.Clamp(UiMusicVolumePercent / 100.0, 0, 1);

    /// <summary>
    /// When music is disabled the effective volume is 0, whatever the slider ratio is.
    /// </summary>
    public double EffectiveMusicVolume => UiMusicEnabled ? UiMusicVolumeRatio : 0;

    public bool HasRememberedAccounts => RememberedAccounts.Count > 0;

    /// <summary>
    /// The three-line summary uses "unknown" when the remote version is missing.
    /// </summary>
    public string PatchFeedSummary =>
        PatchFeed is null
            ? "Legacy patch feed not found."
            : $"{PatchFeed.ServerLabel} -> {PatchFeed.BaseUrl}\n" +
              $"Local version: {PatchFeed.LocalVersion} | Remote: {PatchFeed.RemoteVersion ?? "unknown"}\n" +
              $"Tracked files: {PatchFeed.TrackedFileCount} | Auto-updating: {(PatchFeed.AutoUpdatingEnabled ? "on" : "off")}";

    /// <summary>
    /// An unreachable feed shows only its error. A reachable one appends the warning on a new line
    /// only when it isn't blank.
    /// </summary>
    public string ModernPatchFeedSummary =>
        ModernPatchFeed is null
            ? "Modern JSON feed not configured yet. Add manifest and version URLs below when the new patch pipeline is ready."
            : !ModernPatchFeed.IsReachable
                ? $"Modern feed error: {ModernPatchFeed.ErrorMessage}"
                : $"{ModernPatchFeed.FormatLabel} -> {ModernPatchFeed.ManifestUrl}\n" +
                  $"Remote version: {ModernPatchFeed.RemoteVersion ?? "unknown"} | Files: {ModernPatchFeed.FileCount}\n" +
                  $"Base content: {ModernPatchFeed.BaseContentUrl ?? "derived from manifest"}" +
                  (string.IsNullOrWhiteSpace(ModernPatchFeed.WarningMessage)
                      ? string.Empty
                      : $"\n{ModernPatchFeed.WarningMessage}");

    public string PatchPlanSummary
    {
        get
        {
            // No plan and an unconfigured plan share the same message.
            if (PatchPlan is null || !PatchPlan.IsConfigured)
            {
                return "No modern patch plan loaded yet.";
            }

            // A configured plan with no work means every tracked file already matches.
            if (!PatchPlan.HasWork)
            {
                return $"Manifest ready. {PatchPlan.TotalFiles} files tracked and client is already in sync.";
            }

            if (SelectedInstall is not null)
            {
                // Only this branch uses the assessment's prefix, so its wording depends on the
                // selected install.
                var assessment = AssessPatchPlan(SelectedInstall, PatchPlan);
                var downloadMegabytes = PatchPlan.BytesToDownload / 1024.0 / 1024.0;
                // When any entry carries deltas, the real transfer depends on the local files, so
                // no megabyte figure is shown. Otherwise BytesToDownload is divided by 1024 twice;
                // for example 5,242,880 bytes gives 5.0 MB.
                return PatchPlan.Entries.Any(static entry => entry.Deltas.Count > 0)
                    ? $"{assessment.SummaryPrefix} Download size will be checked against your installed files before confirmation."
                    : $"{assessment.SummaryPrefix} Estimated transfer: {downloadMegabytes:0.0} MB.";
            }

            // Without a selected install the message falls back to the changed-file count and the
            // raw estimate.
            var estimatedMegabytes = PatchPlan.BytesToDownload / 1024.0 / 1024.0;
            return $"{PatchPlan.ChangedFiles} files need repair/update from the modern feed. Estimated transfer: {estimatedMegabytes:0.0} MB.";
        }
    }

    public string HealthSummary
    {
        get
        {
            // The checks below run in priority order, and the first condition that holds supplies
            // the message.
            if (SelectedInstall is null)
            {
                return "No client slot selected yet.";
            }

            // An unlinked candidate comes before the blocked-target check, so the user first
            // decides whether to link the found client.
            if (HasDetectedInstallCandidate)
            {
                return "Advanced found an existing client. Link it only if this is the correct server client.";
            }

            // A blocked target is reported before the install-validity check, so a blocked slot
            // never shows the Install prompt.
            var installTargetAssessment = GetSelectedInstallTargetAssessment();
            if (installTargetAssessment.IsBlocked)
            {
                return installTargetAssessment.Message;
            }

            if (!SelectedInstall.IsValid)
            {
                return $"Click Install and the launcher will create this {SelectedServerProfileLabel} client in the locked slot above.";
            }

            // During integrity checking, the live PatchApplyStatus text is shown when one exists.
            if (IsCheckingClientIntegrity)
            {
                return string.IsNullOrWhiteSpace(PatchApplyStatus)
                    ? "Verifying client files against the patch manifest..."
                    : PatchApplyStatus!;
            }

            if (_patchActionInFlight)
            {
                return "Client verification or repair in progress.";
            }

            // A running client overrides plan and health results, because its status text is more
            // immediate than file checks.
            if (IsSelectedClientRunning)
            {
                return RunningClientStatus;
            }

            // A full-verification plan that still has work wins over the health check result.
            if (PatchPlan?.IsFullVerification == true && PatchPlan.HasWork)
            {
                return "Client repair is required.";
            }

            // A null HealthCheck means no result is available yet, so a pending message is shown.
            if (HealthCheck is null)
            {
                return "Checking client slot...";
            }

            // Missing file names are joined with commas into a single line.
            if (!HealthCheck.IsHealthy)
            {
                return $"Missing files: {string.Join(", ", HealthCheck.MissingFiles)}";
            }

            if (!HasSelectedServerPatchFeedConfigured)
            {
                return "Patch feed for Jade Dynasty 531 is not configured yet.";
            }

            if (!HasPatchFeedAvailable)
            {
                return BuildPatchFeedUnavailableSummary();
            }

            // This drift is advisory only: the message states that play stays available.
            if (HasAdvisoryClientFileDrift)
            {
                return "The installed configs.pck differs from the official file. Play stays available; use Verify Files only if the game reports an Incorrect version error.";
            }

            if (IsClientOutdated)
            {
                // The wording changes depending on whether a local version is known; a missing
                // remote version reads as "latest".
                return string.IsNullOrWhiteSpace(LocalClientVersion)
                    ? $"Installed client differs from feed version {RemoteClientVersion ?? "latest"}."
                    : $"Installed version {LocalClientVersion} can be updated to {RemoteClientVersion ?? "latest"}.";
            }

            if (IsClientCurrent)
            {
                return "Client version is current.";
            }

            // This is reached only when no other state applies. An unknown version suggests a
            // one-time full scan.
            return IsClientVersionUnknown
                ? "Client looks healthy. Run Verify Files once if you want a full integrity scan."
                : "Client looks healthy.";
        }
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so a coverage of 92.5 becomes 92 and 93.5
    /// becomes 94.
    /// </summary>
    public int HealthPercent => HealthCheck is null
        ? 0
        : (int)Math.Round(HealthCheck.CoveragePercent);

    public double ClientProgressPercent
    {
        get
        {
            // Live patch progress takes over from health coverage as soon as it is above zero.
            var progressPercent = PatchProgressPercent > 0
                ? PatchProgressPercent
                : HealthPercent;

            // While busy or verifying, values of 99.5 and above are held at 99, so the bar can't
            // look finished before work ends. For example 99.7 shows as 99.0, and 100 shows only
            // once idle.
            return (IsBusy || IsCheckingClientIntegrity) && progressPercent >= 99.5d
                ? 99.0d
                : progressPercent;
        }
    }

    /// <summary>
    /// The bar has no value while work is running but no patch percentage has been reported yet.
    /// </summary>
    public bool ClientProgressIsIndeterminate =>
        (IsBusy || IsCheckingClientIntegrity) && PatchProgressPercent <= 0d;

    public string PresenceSummary
    {
        get
        {
            if (PresenceSnapshot is null)
            {
                return "Presence not sampled yet.";
            }

            if (!PresenceSnapshot.IsGameRunning)
            {
                return "Game process is not running.";
            }

            // A blank user name falls back to a placeholder so the separator layout stays intact.
            var user = string.IsNullOrWhiteSpace(PresenceSnapshot.UserName) ? "unknown user" : PresenceSnapshot.UserName;
            return $"{PresenceSnapshot.ServerName} | {PresenceSnapshot.RealmName} | {user}";
        }
    }

    public bool IsLoggedOut => !IsAuthenticated;

    public bool ShowLumenAccountModules => IsAuthenticated && false;

    public bool CanSubmitLogin => !IsLoggingIn;

    public bool HasLoginError => !string.IsNullOrWhiteSpace(LoginError);

    public string LoginHeaderHint => HasLoginError
        ? LoginError!
        : "Website username and password";

    /// <summary>
    /// Only the stored launcher password being non-blank is checked here; the username is not
    /// examined.
    /// </summary>
    public bool HasLauncherSessionCredentials => !string.IsNullOrWhiteSpace(_currentLauncherPassword);

    public string LoginButtonText => IsLoggingIn ? "Signing In..." : "Log In";

    public string HeaderUsername => AccountSummary?.Username ?? "Guest";

    /// <summary>
    /// The game login is shown in lowercase, so "PlayerOne" is displayed as "playerone".
    /// </summary>
    public string HeaderAccountTag => AccountSummary is null
        ? "Sign in with your Respawn website account."
        : $"Game login: {AccountSummary.Username.ToLowerInvariant()}";

    public string HeaderGlobalLevelText => $"Lv. {AccountSummary?.GlobalLevel ?? 0}";

    public string GlobalLevelText => $"Global Lv. {AccountSummary?.GlobalLevel ?? 0}";

    public string VipSummaryText => $"VIP {AccountSummary?.VipLevel ?? 0}";

    /// <summary>
    /// N0 applies the current culture's grouping with no decimals; for example 12345 becomes
    /// "12,345" under an English culture.
    /// </summary>
    public string RealmOnlineUsersText => $"{RealmOnlineUsers:N0} online";

    public string MainServerOnlineUsersText => $"{MainServerOnlineUsers:N0} online";

    public string RushServerOnlineUsersText => $"{RushServerOnlineUsers:N0} online";

    public string MainServerProfileBadgeText => "Beta";

    public string MainServerProfileAccessText =>
        IsMainServerProfileAvailable ? "Enabled" : "Preview";

    public string RushServerProfileAccessText =>
        IsRushServerProfileAvailable ? "Enabled" : "Preview";

    public string SelectedServerProfileLabel => GetServerProfileLabel(SelectedServerProfileCode);

    public string SelectedServerHubTitle => $"{SelectedServerProfileLabel} Hub";

    /// <summary>
    /// Every code other than "main" and "rush", including "classic", gets the default description.
    /// </summary>
    public string SelectedServerHubDescription => SelectedServerProfileCode switch
    {
        "main" => "Prepare, verify, and manage your Main Server client in one native shell.",
        "rush" => "Prepare, verify, and manage your Lumen Rush client in one native shell.",
        _ => "Install, update and play Jade Dynasty 531."
    };

    public string SelectedClientCardTitle => "Jade Dynasty 531";

    /// <summary>
    /// The profile flags compare without regard to case, so "Classic" and "classic" both match.
    /// </summary>
    public bool IsClassicServerProfile => string.Equals(
        SelectedServerProfileCode,
        "classic",
        StringComparison.OrdinalIgnoreCase);

    public bool IsMainServerProfile => string.Equals(
        SelectedServerProfileCode,
        "main",
        StringComparison.OrdinalIgnoreCase);

    public bool IsHighRateServerProfile => string.Equals(
        SelectedServerProfileCode,
        "rush",
        StringComparison.OrdinalIgnoreCase);

    public bool IsMainServerProfileAvailable => IsServerProfileAvailable("main");

    public bool IsRushServerProfileAvailable => IsServerProfileAvailable("rush");

    public bool ShowServerModuleDeck => IsClassicServerProfile || IsHighRateServerProfile;

    public bool ShowRushNewsDeck => false;

    /// <summary>
    /// ShowRushNewsDeck returns false, so the placeholder shows exactly when the module deck
    /// doesn't.
    /// </summary>
    public bool ShowServerModuleDeckPlaceholder => !ShowServerModuleDeck && !ShowRushNewsDeck;

    public string ModuleDeckPlaceholderTitle => $"{SelectedServerProfileLabel} Deck Coming Soon";

    public string ModuleDeckPlaceholderText =>
        $"This launcher already reserves a separate {SelectedClientLocaleLabel} install slot for {SelectedServerProfileLabel}. Patch feeds and account modules can be wired in here without reusing the wrong client.";

    private bool IsServerProfileAvailable(string serverProfileCode)
    {
        // The code is normalized first, so the "classic" comparison and the account lookup both
        // use the canonical form.
        var normalizedCode = NormalizeServerProfileCode(serverProfileCode);
        // Classic is always available. Other profiles require a loaded account summary that grants
        // access, and they count as unavailable while signed out.
        return normalizedCode == "classic"
            || (AccountSummary?.CanAccessServerProfile(normalizedCode) ?? false);
    }

    public string ModuleDeckNewsTitle => "Respawn News";

    public string ModuleDeckNewsSubtitle => IsHighRateServerProfile
        ? "Legacy Main return notes, tester updates, and Rush launch prep for this preview."
        : $"Server news from {new Uri(QuaviRia.Core.Infrastructure.RespawnBrand.SiteRoot).Host}. Create your game account on the website.";

    public string ServerModuleOverviewTitle => $"{SelectedServerProfileLabel} Overview";

    public string ServerModuleOverviewSubtitle => IsHighRateServerProfile
        ? "Legacy Main account systems, characters, shop, market, and tester progression in one launcher surface."
        : "One launcher surface for ranklists, account systems, and event progression.";

    public bool HasModuleDeckPatchNotes => ModuleDeckPatchNotes.Count > 0;

    public bool HasLatestModuleDeckPatchNote => LatestModuleDeckPatchNote is not null;

    public bool ShowModuleDeckNewsEmptyState => !HasLatestModuleDeckPatchNote;

    /// <summary>
    /// If normalization yields null, a generic title is shown so the heading is never empty.
    /// </summary>
    public string LatestModuleDeckPatchNoteTitle => NormalizeDiscordPatchText(LatestModuleDeckPatchNote?.Title) ?? "Latest News";

    public string LatestModuleDeckPatchNotePublishedAt => LatestModuleDeckPatchNote?.PublishedAtText ?? string.Empty;

    public string LatestModuleDeckPatchNoteStatus => LatestModuleDeckPatchNote?.Status ?? string.Empty;

    public bool HasLatestModuleDeckPatchNoteStatus => !string.IsNullOrWhiteSpace(LatestModuleDeckPatchNote?.Status);

    public string LatestModuleDeckPatchNoteLead => NormalizeDiscordPatchText(LatestModuleDeckPatchNote?.Body) ?? string.Empty;

    public bool HasLatestModuleDeckPatchNoteLead => !string.IsNullOrWhiteSpace(LatestModuleDeckPatchNote?.Body);

    /// <summary>
    /// A fresh empty list is returned when there is no featured note, so bindings always get a
    /// non-null collection.
    /// </summary>
    public IReadOnlyList<ClassicPatchNoteSectionSummary> LatestModuleDeckPatchNoteSections =>
        LatestModuleDeckPatchNote?.Sections ?? new List<ClassicPatchNoteSectionSummary>();

    /// <summary>
    /// When there is no note the lifted comparison null &gt; 0 is false, so this needs no separate
    /// null check.
    /// </summary>
    public bool HasLatestModuleDeckPatchNoteSections => LatestModuleDeckPatchNote?.Sections.Count > 0;

    /// <summary>
    /// When the note has no usable body, the news status text fills the body area instead.
    /// </summary>
    public string LatestModuleDeckPatchNoteBody =>
        NormalizeDiscordPatchText(LatestModuleDeckPatchNote?.Body) ?? ModuleDeckNewsStatus;

    public bool IsSelectedClientRunning => PresenceSnapshot?.IsGameRunning == true;

    /// <summary>
    /// A missing version displays as "v?.?.?" instead of a bare "v".
    /// </summary>
    public string LauncherVersionText => string.IsNullOrWhiteSpace(LauncherVersion)
        ? "v?.?.?"
        : $"v{LauncherVersion}";

    public bool HasLauncherUpdate => LauncherUpdateInfo?.HasUpdate == true;

    /// <summary>
    /// The label has a set priority: applying beats checking, checking beats an available update,
    /// and otherwise a manual check is offered.
    /// </summary>
    public string LauncherUpdateActionText => IsApplyingLauncherUpdate
        ? "Updating..."
        : IsCheckingLauncherUpdate
            ? "Checking..."
            : HasLauncherUpdate
                ? $"Install v{LauncherUpdateInfo?.AvailableVersion}"
                : "Check Launcher";

    public bool ShowLauncherUpdateProgress => IsCheckingLauncherUpdate || IsApplyingLauncherUpdate;

    /// <summary>
    /// Balances may be fractional. Negative values show as 0 and fractions are floored before
    /// grouping, so 1234.9 displays as "1,234".
    /// </summary>
    public string BloodLumenBalanceText => $"{Math.Floor(Math.Max(0, AnimatedBloodLumenBalance)):N0}";

    public string LumenBalanceText => $"{Math.Floor(Math.Max(0, AnimatedLumenBalance)):N0}";

    public string GoldBalanceText => $"{Math.Floor(Math.Max(0, AnimatedGoldBalance)):N0}";

    public string PvpTokensText => $"{Math.Floor(Math.Max(0, AnimatedPvpTokensBalance)):N0}";


    /// <summary>
    /// The VIP level is clamped to 0..4 to pick an existing icon; level 7 uses vip4.png, and no
    /// account uses vip0.png.
    /// </summary>
    public string VipIconSource => $"Assets/Modules/vip{Math.Clamp(AccountSummary?.VipLevel ?? 0, 0, 4)}.png";

    public string ProfileAvatarSource => BuildProfileAvatarSource(AccountSummary);

    public bool HasProfileAvatar => !string.IsNullOrWhiteSpace(ProfileAvatarSource);

    /// <summary>
    /// The fallback letter shows only when no avatar source was built.
    /// </summary>
    public bool ShowProfileAvatarFallback => !HasProfileAvatar;

    /// <summary>
    /// HeaderUsername becomes "Guest" when signed out, giving "G". An empty account username gives
    /// "?".
    /// </summary>
    public string ProfileAvatarFallbackText => string.IsNullOrWhiteSpace(HeaderUsername)
        ? "?"
        : HeaderUsername[..1].ToUpperInvariant();

    public string ProfileBorderSource => BuildProfileBorderSource(AccountSummary?.SelectedBorder);

    /// <summary>
    /// The border margin comes from the identity catalog for the selected border, so the frame
    /// lines up with that border's artwork.
    /// </summary>
    public Thickness ProfileBorderMargin => LauncherIdentityCatalog.BuildBorderMargin(AccountSummary?.SelectedBorder);

}
