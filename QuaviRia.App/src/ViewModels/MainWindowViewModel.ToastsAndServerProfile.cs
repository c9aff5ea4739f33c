/*
 * Drives the main window's short-lived notifications, reward summary text, link routing and
 * server-profile settings. The Show*Toast helpers pass a kind label and two color strings to
 * EnqueueToast, which keeps only the four newest toasts and removes each one after six seconds.
 * Site routes go through BuildWebsiteUri: OpenSitePage hands matching site pages to
 * SitePageRequested, otherwise RequestNavigate tries NavigateRequested and then the system
 * browser, limited to SiteRoot. LoadInputsFromSettings and ApplyInputsToSettings copy values
 * between _settings and the input properties, and BuildEffectiveSettings builds a separate copy
 * for the chosen profile and locale. _clientSelectionRevision lets async install work check that
 * its selection is still current.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading.Tasks;
using QuaviRia.App.Localization;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using WinForms = System.Windows.Forms;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Each of the three severity wrappers only fixes the kind label and the background and border
    /// color strings; all other handling is shared in EnqueueToast.
    /// </summary>
    private void ShowInfoToast(string title, string message, string? iconSource = null, IEnumerable<LauncherToastItemPreview>? itemPreviews = null)
    {
        EnqueueToast("Info", title, message, iconSource, "#12233C", "#6AA5FF", itemPreviews);
    }

    private void ShowWarningToast(string title, string message, string? iconSource = null, IEnumerable<LauncherToastItemPreview>? itemPreviews = null)
    {
        EnqueueToast("Notice", title, message, iconSource, "#2A1B10", "#F1A84B", itemPreviews);
    }

    private void ShowErrorToast(string title, string message, string? iconSource = null, IEnumerable<LauncherToastItemPreview>? itemPreviews = null)
    {
        EnqueueToast("Error", title, message, iconSource, "#2A1217", "#E86E6E", itemPreviews);
    }

    private void EnqueueToast(string kindLabel, string title, string message, string? iconSource, string backgroundColor, string borderColor, IEnumerable<LauncherToastItemPreview>? itemPreviews)
    {
        // A toast is dropped only when both texts are blank; if just one is blank, a default text
        // fills that field below.
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // A blank icon falls back to the bundled logo asset, and BuildToastItemPreviewList limits
        // the previews to at most four non-null entries.
        var toast = new LauncherToastNotification
        {
            KindLabel = kindLabel,
            Title = string.IsNullOrWhiteSpace(title) ? "Launcher Update" : title.Trim(),
            Message = string.IsNullOrWhiteSpace(message) ? "Action completed." : message.Trim(),
            IconSource = string.IsNullOrWhiteSpace(iconSource) ? "Assets/Respawn/respawn-logo.png" : iconSource.Trim(),
            BackgroundColor = backgroundColor,
            BorderColor = borderColor,
            ItemPreviews = BuildToastItemPreviewList(itemPreviews)
        };

        // The newest toast goes to index 0, so trimming from the end drops the oldest. Example:
        // with four toasts shown, a fifth insert makes the count 5 and the loop removes the one
        // queued first.
        ToastNotifications.Insert(0, toast);
        while (ToastNotifications.Count > 4)
        {
            ToastNotifications.RemoveAt(ToastNotifications.Count - 1);
        }

        // The dismissal task is not awaited, so EnqueueToast returns at once while the six-second
        // timer runs in the background.
        _ = AutoDismissToastAsync(toast);
    }

    private async Task AutoDismissToastAsync(LauncherToastNotification toast)
    {
        // The delay is awaited without ConfigureAwait(false), so the removal resumes on the
        // caller's synchronization context.
        await Task.Delay(TimeSpan.FromSeconds(6));
        // The toast may already have been trimmed or closed by the user; removing a missing item
        // from the collection does nothing.
        DismissToast(toast);
    }

    /// <summary>
    /// Removal matches the toast instance, so two toasts with the same text are still handled
    /// separately; a null argument is ignored.
    /// </summary>
    private void DismissToast(LauncherToastNotification? toast)
    {
        if (toast is null)
        {
            return;
        }

        ToastNotifications.Remove(toast);
    }

    private static string SummarizeBattlePassRewardItems(ClassicBattlePassRewardSummary reward)
    {
        // The item list is used when it has entries; otherwise the level goes into a fallback with
        // N0 grouping, e.g. level 1200 gives "Level 1,200 reward sent to your stash." (the
        // separator follows the current culture).
        return reward.Items.Count > 0
            ? SummarizeItems(reward.Items, item => item.Name, item => item.Amount)
            : $"Level {reward.Level:N0} reward sent to your stash.";
    }

    private static string SummarizeDailyRewardItems(ClassicDailyRewardDaySummary reward)
    {
        return reward.Items.Count > 0
            ? SummarizeItems(reward.Items, item => item.Name, item => item.Amount)
            : $"Day {reward.Day:N0} reward sent to your stash.";
    }

    private static string SummarizeAccountRewardItems(ClassicAccountRewardSummary reward)
    {
        // With no items, the reward's own name is the whole summary.
        return reward.Items.Count > 0
            ? SummarizeItems(reward.Items, item => item.Name, item => item.Amount)
            : reward.Name;
    }

    private static string SummarizePromoRewards(ClassicPromoRedemptionSummary redemption)
    {
        return redemption.Rewards.Count > 0
            ? SummarizeItems(redemption.Rewards, item => item.Name, item => item.Amount)
            : "Rewards were added to your web stash.";
    }

    private static string SummarizeStashMutation(ClassicStashMutationSummary mutation, string fallbackMessage)
    {
        // The item list takes priority over the server message; the message is used only when
        // there are no items, and the caller's fallback only when the message is also blank.
        if (mutation.Items.Count > 0)
        {
            return SummarizeItems(mutation.Items, item => item.Name, item => item.Amount);
        }

        return string.IsNullOrWhiteSpace(mutation.Message) ? fallbackMessage : mutation.Message;
    }

    private static List<LauncherToastItemPreview> BuildToastItemPreviewList(IEnumerable<LauncherToastItemPreview>? itemPreviews)
    {
        // Nulls are filtered before Take(4), so up to four real previews survive; a null sequence
        // gives an empty list.
        return itemPreviews?
            .Where(item => item is not null)
            .Take(4)
            .ToList() ?? [];
    }

    /// <summary>
    /// The four overloads map each reward type to a preview in the same way: the amount is clamped
    /// to at least 1, so 0 or a negative amount shows "1", and IconUrl is passed through unchanged
    /// with no logo fallback.
    /// </summary>
    private static List<LauncherToastItemPreview> BuildToastItemPreviews(IEnumerable<ClassicBattlePassRewardItemSummary> items)
    {
        return items.Select(item => new LauncherToastItemPreview
        {
            ItemId = item.Id,
            Name = item.Name,
            IconSource = item.IconUrl,
            AmountText = $"{Math.Max(1, item.Amount):N0}"
        }).ToList();
    }

    private static List<LauncherToastItemPreview> BuildToastItemPreviews(IEnumerable<ClassicDailyRewardItemSummary> items)
    {
        return items.Select(item => new LauncherToastItemPreview
        {
            ItemId = item.Id,
            Name = item.Name,
            IconSource = item.IconUrl,
            AmountText = $"{Math.Max(1, item.Amount):N0}"
        }).ToList();
    }

    private static List<LauncherToastItemPreview> BuildToastItemPreviews(IEnumerable<ClassicAccountRewardItemSummary> items)
    {
        return items.Select(item => new LauncherToastItemPreview
        {
            ItemId = item.Id,
            Name = item.Name,
            IconSource = item.IconUrl,
            AmountText = $"{Math.Max(1, item.Amount):N0}"
        }).ToList();
    }

    private static List<LauncherToastItemPreview> BuildToastItemPreviews(IEnumerable<ClassicStashItemSummary> items)
    {
        // Stash items take their preview id from ItemDbId, not an Id property.
        return items.Select(item => new LauncherToastItemPreview
        {
            ItemId = item.ItemDbId,
            Name = item.Name,
            IconSource = item.IconUrl,
            AmountText = $"{Math.Max(1, item.Amount):N0}"
        }).ToList();
    }

    /// <summary>
    /// Unlike the list overloads, this builder replaces a blank icon with the logo asset, and an
    /// omitted itemId stays 0.
    /// </summary>
    private static LauncherToastItemPreview BuildToastItemPreview(string name, string? iconSource, int amount, int itemId = 0)
    {
        return new LauncherToastItemPreview
        {
            ItemId = itemId,
            Name = name,
            IconSource = string.IsNullOrWhiteSpace(iconSource) ? "Assets/Respawn/respawn-logo.png" : iconSource,
            AmountText = $"{Math.Max(1, amount):N0}"
        };
    }

    private static string SummarizeItems<T>(IEnumerable<T> items, Func<T, string> nameSelector, Func<T, int> amountSelector)
    {
        // Nulls are removed before counting, so the "+N more" figure counts only real items.
        var rewardItems = items.Where(item => item is not null).ToList();
        if (rewardItems.Count == 0)
        {
            return "Reward sent to your stash.";
        }

        // Only the first two items are named, each amount clamped to at least 1. Example: amounts
        // 5, 0 and 2 for items A, B and C give "5x A • 1x B • +1 more".
        var preview = string.Join(" • ", rewardItems.Take(2).Select(item => $"{Math.Max(1, amountSelector(item)):N0}x {nameSelector(item)}"));
        return rewardItems.Count <= 2
            ? preview
            : $"{preview} • +{rewardItems.Count - 2:N0} more";
    }

    /// <summary>
    /// Raised by OpenSitePage with an absolute site URI; if it has no subscriber, routing falls
    /// back to RequestNavigate.
    /// </summary>
    public event EventHandler<Uri>? SitePageRequested;

    public static bool IsRespawnSitePage(Uri uri)
    {
        return uri.Scheme == Uri.UriSchemeHttps &&
               uri.IsDefaultPort &&
               (uri.Host.Equals(new Uri(QuaviRia.Core.Infrastructure.RespawnBrand.SiteRoot).Host, StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("www." + new Uri(QuaviRia.Core.Infrastructure.RespawnBrand.SiteRoot).Host, StringComparison.OrdinalIgnoreCase)) &&
               !uri.AbsolutePath.StartsWith("/downloads/", StringComparison.OrdinalIgnoreCase);
    }

    private void OpenSitePage(string route)
    {
        var uri = BuildWebsiteUri(route);
        // The handler is copied to a local first, so it cannot become null between the check and
        // the call if a subscriber detaches.
        var sitePageRequested = SitePageRequested;
        if (sitePageRequested is not null && IsRespawnSitePage(uri))
        {
            AddLog($"Opening {uri} in the launcher.");
            sitePageRequested(this, uri);
            return;
        }

        // Reached when there is no subscriber or the URI is not a matching site page, including
        // absolute routes to other hosts.
        RequestNavigate(route);
    }

    /// <summary>
    /// Opens whatever URI it is given through the shell, with no SiteRoot check, unlike
    /// RequestNavigate. A launch failure is logged and not rethrown.
    /// </summary>
    public void OpenInBrowser(Uri uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
            AddLog($"Opened {uri} in the browser.");
        }
        catch (Exception ex)
        {
            AddLog($"Could not open {uri}: {ex.Message}");
        }
    }

    private void RequestNavigate(string route)
    {
        var uri = BuildWebsiteUri(route);
        // An embedded panel handler, when present, receives every URI, with no host check on this
        // path.
        var navigateRequested = NavigateRequested;
        if (navigateRequested is not null)
        {
            AddLog($"Navigating embedded web panel to {uri}");
            navigateRequested(this, uri);
            return;
        }

        // The browser fallback requires https and the SiteRoot prefix followed by "/". A host that
        // merely begins with the SiteRoot text then fails, and so does the bare SiteRoot with no
        // trailing path.
        if (uri.Scheme != Uri.UriSchemeHttps ||
            !uri.AbsoluteUri.StartsWith(QuaviRia.Core.Infrastructure.RespawnBrand.SiteRoot + "/", StringComparison.OrdinalIgnoreCase))
        {
            AddLog($"Blocked navigation outside {QuaviRia.Core.Infrastructure.RespawnBrand.SiteRoot}: {uri}");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
            AddLog($"Opened {uri} in the browser.");
        }
        catch (Exception ex)
        {
            AddLog($"Could not open {uri}: {ex.Message}");
        }
    }

    private Uri BuildWebsiteUri(string route)
    {
        // An absolute route is returned unchanged, whatever its host; only relative routes are
        // joined to the configured base.
        if (Uri.TryCreate(route, UriKind.Absolute, out var absoluteUri))
        {
            return absoluteUri;
        }

        // The leading slashes are trimmed and exactly one trailing slash is put on the base, so
        // the join keeps the base path. For a base ".../site" and route "/account", the result is
        // ".../site/account" and not a replacement of the last segment.
        var relativeRoute = route.TrimStart('/');
        return new Uri(new Uri(_settings.WebsiteBaseUrl.TrimEnd('/') + "/"), relativeRoute);
    }

    private string? ResolveCompanionExecutable(string fileName, string projectName, bool windowsTarget)
    {
        // Candidates are checked in insertion order and the first existing file wins: first the
        // app folder and its two support subfolders, then Release and Debug build outputs. The
        // method returns null when none exist.
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, fileName),
            Path.Combine(AppContext.BaseDirectory, ".support", fileName),
            Path.Combine(AppContext.BaseDirectory, "support", fileName)
        };

        // Four levels above the app's base directory is treated as the repository root for finding
        // the companion project's build output.
        var repoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        // windowsTarget chooses which target-framework folder name is searched, with and without a
        // win-x64 subfolder.
        var tfm = windowsTarget ? "net8.0-windows" : "net8.0";
        candidates.Add(Path.Combine(repoRoot, projectName, "bin", "Release", tfm, fileName));
        candidates.Add(Path.Combine(repoRoot, projectName, "bin", "Release", tfm, "win-x64", fileName));
        candidates.Add(Path.Combine(repoRoot, projectName, "bin", "Debug", tfm, fileName));
        candidates.Add(Path.Combine(repoRoot, projectName, "bin", "Debug", tfm, "win-x64", fileName));

        return candidates.FirstOrDefault(File.Exists);
    }

    private void LoadInputsFromSettings()
    {
        WebsiteBaseUrlInput = _settings.WebsiteBaseUrl;
        BackendBaseUrlInput = _settings.BackendBaseUrl;
        DiscordApplicationIdInput = _settings.DiscordApplicationId;
        // Unset optional URLs become empty strings so the input properties never hold null.
        JsonManifestUrlInput = _settings.JsonManifestUrl ?? string.Empty;
        JsonVersionUrlInput = _settings.JsonVersionUrl ?? string.Empty;
        LauncherUpdateManifestUrlInput = _settings.LauncherUpdateManifestUrl ?? string.Empty;
        SelectedServerProfileCode = NormalizeServerProfileCode(_settings.SelectedServerProfileCode);
        SelectedClientLocaleCode = NormalizeClientLocaleCode(_settings.SelectedClientLocaleCode);
        SelectedUiLanguage = LauncherLanguage.Normalize(_settings.UiLanguage);
        // The flag is true while the UI preference properties are assigned and is cleared in
        // finally, so it cannot stay set if a setter throws.
        _suppressUiPreferenceSave = true;
        try
        {
            UseStaticBackground = _settings.UseStaticBackground;
            CloseButtonToTray = _settings.CloseButtonToTray;
            PauseBackgroundWhenInactive = _settings.PauseBackgroundWhenInactive;
            // Stored volumes are fractions clamped to 0–1 and shown as percentages: 0.35 becomes
            // 35 and 1.4 becomes 100.
            UiSoundVolumePercent = Math.Clamp(_settings.UiSoundVolume, 0, 1) * 100d;
            UiMusicEnabled = _settings.UiMusicEnabled;
            CreateDesktopShortcut = _settings.CreateDesktopShortcut;
            // On a 32-bit OS this is always false; on a 64-bit OS an unset setting counts as true.
            Use64BitClient = Environment.Is64BitOperatingSystem && (_settings.Use64BitClient ?? true);
            SkipGameLoginScreen = _settings.SkipGameLoginScreen;
            ForceGameLogin = _settings.ForceGameLogin;
            // When no music volume is stored, the UI sound volume is used for it.
            UiMusicVolumePercent = Math.Clamp(_settings.UiMusicVolume ?? _settings.UiSoundVolume, 0, 1) * 100d;
        }
        finally
        {
            _suppressUiPreferenceSave = false;
        }
    }

    /// <summary>
    /// Writes the input fields back through normalizers: the website and backend URLs fall back to
    /// the brand defaults, and the optional URLs go through NormalizeOptionalUrl. UI preference
    /// toggles are not written here.
    /// </summary>
    private void ApplyInputsToSettings()
    {
        _settings.WebsiteBaseUrl = NormalizeUrl(WebsiteBaseUrlInput, QuaviRia.Core.Infrastructure.RespawnBrand.WebsiteBaseUrl);
        _settings.BackendBaseUrl = NormalizeUrl(BackendBaseUrlInput, QuaviRia.Core.Infrastructure.RespawnBrand.BackendBaseUrl);
        _settings.DiscordApplicationId = DiscordApplicationIdInput.Trim();
        _settings.JsonManifestUrl = NormalizeOptionalUrl(JsonManifestUrlInput);
        _settings.JsonVersionUrl = NormalizeOptionalUrl(JsonVersionUrlInput);
        _settings.LauncherUpdateManifestUrl = NormalizeOptionalUrl(LauncherUpdateManifestUrlInput);
        _settings.SelectedServerProfileCode = NormalizeServerProfileCode(SelectedServerProfileCode);
        _settings.SelectedClientLocaleCode = NormalizeClientLocaleCode(SelectedClientLocaleCode);
    }

    private void SelectServerProfile(string? serverProfileCode)
    {
        var normalized = NormalizeServerProfileCode(serverProfileCode);
        // An unavailable profile leaves the current selection as it is; the block is shown in the
        // patch status, written to the log and sent as a remote event.
        if (!IsServerProfileAvailable(normalized))
        {
            PatchApplyStatus = $"{GetServerProfileLabel(normalized)} is not enabled for this launcher account yet.";
            AddLog(PatchApplyStatus);
            TrackRemoteEvent("launcher.server-profile.selected", "blocked", "warning", PatchApplyStatus, false, ("serverProfile", normalized));
            return;
        }

        // The setter is skipped when the normalized code already matches, so an identical pick
        // raises no change.
        if (string.Equals(SelectedServerProfileCode, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SelectedServerProfileCode = normalized;
    }

    private void NotifyLauncherServerProfileAccessChanged()
    {
        // The access-dependent properties and commands are refreshed before the fallback below, so
        // the profile change then raises its own notifications.
        OnPropertyChanged(nameof(IsMainServerProfileAvailable));
        OnPropertyChanged(nameof(IsRushServerProfileAvailable));
        OnPropertyChanged(nameof(MainServerProfileAccessText));
        OnPropertyChanged(nameof(RushServerProfileAccessText));
        OnPropertyChanged(nameof(HasSelectedServerPatchFeedConfigured));
        OnPropertyChanged(nameof(HasPatchFeedAvailable));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(CanPatchClient));
        NotifyActionCommands();

        // When access to the selected profile is withdrawn, the selection falls back to "classic".
        if (!IsServerProfileAvailable(SelectedServerProfileCode))
        {
            SelectedServerProfileCode = "classic";
        }
    }

    private void SelectClientLocale(string? localeCode)
    {
        var normalized = NormalizeClientLocaleCode(localeCode);
        if (string.Equals(SelectedClientLocaleCode, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SelectedClientLocaleCode = normalized;
    }

    private void ApplySelectedServerEndpoints()
    {
        var serverProfile = NormalizeServerProfileCode(SelectedServerProfileCode);
        var siteUrl = GetSelectedWebsiteBaseUrl(serverProfile);
        var backendUrl = GetSelectedBackendBaseUrl(serverProfile);

        // Each URL is written only when it differs (case-insensitive), and the input field is kept
        // in step with it. Only the website change raises a WebsiteBaseUrl notification.
        if (!string.Equals(_settings.WebsiteBaseUrl, siteUrl, StringComparison.OrdinalIgnoreCase))
        {
            _settings.WebsiteBaseUrl = siteUrl;
            WebsiteBaseUrlInput = siteUrl;
            OnPropertyChanged(nameof(WebsiteBaseUrl));
        }

        if (!string.Equals(_settings.BackendBaseUrl, backendUrl, StringComparison.OrdinalIgnoreCase))
        {
            _settings.BackendBaseUrl = backendUrl;
            BackendBaseUrlInput = backendUrl;
        }
    }

    private string GetSelectedWebsiteBaseUrl(string? serverProfileCode)
    {
        // A URL from the server profile wins, then the per-profile default; NormalizeUrl falls
        // back to the brand website URL if both give nothing usable.
        return NormalizeUrl(
            GetLauncherServerProfile(serverProfileCode)?.WebsiteUrl ?? GetDefaultWebsiteBaseUrl(serverProfileCode),
            QuaviRia.Core.Infrastructure.RespawnBrand.WebsiteBaseUrl);
    }

    private string GetSelectedBackendBaseUrl(string? serverProfileCode)
    {
        return NormalizeUrl(
            GetLauncherServerProfile(serverProfileCode)?.BackendUrl ?? GetDefaultBackendBaseUrl(serverProfileCode),
            QuaviRia.Core.Infrastructure.RespawnBrand.BackendBaseUrl);
    }

    private LauncherSettings BuildEffectiveSettings()
    {
        var serverProfile = NormalizeServerProfileCode(SelectedServerProfileCode);
        var locale = NormalizeClientLocaleCode(SelectedClientLocaleCode);
        // The "rush" profile always runs with locale "en", whatever locale is selected.
        if (string.Equals(serverProfile, "rush", StringComparison.OrdinalIgnoreCase))
        {
            locale = "en";
        }

        var manifestUrl = GetSelectedPatchManifestUrl();
        var versionUrl = GetSelectedPatchVersionUrl();

        // Returns a fresh settings object instead of changing _settings. The website and backend
        // URLs come from the selected profile, not from _settings, and the patch feed URLs come
        // from the selected-feed getters.
        return new LauncherSettings
        {
            SelectedServerProfileCode = serverProfile,
            SelectedClientLocaleCode = locale,
            UiLanguage = _settings.UiLanguage,
            PrimaryClientLocaleCode = NormalizeClientLocaleCode(_settings.PrimaryClientLocaleCode),
            PreferredGameRootPath = GetPreferredGameRootPathForSelectedLocale(),
            PreferredGameRoots = new Dictionary<string, string>(_settings.PreferredGameRoots, StringComparer.OrdinalIgnoreCase),
            WebsiteBaseUrl = GetSelectedWebsiteBaseUrl(serverProfile),
            BackendBaseUrl = GetSelectedBackendBaseUrl(serverProfile),
            ProcessName = _settings.ProcessName,
            OverlayDefaultRoute = _settings.OverlayDefaultRoute,
            LauncherHomeRoute = _settings.LauncherHomeRoute,
            DiscordApplicationId = _settings.DiscordApplicationId,
            DiscordLargeImageKey = _settings.DiscordLargeImageKey,
            DiscordWebsiteButtonLabel = _settings.DiscordWebsiteButtonLabel,
            DiscordSecondaryButtonLabel = _settings.DiscordSecondaryButtonLabel,
            DiscordSecondaryButtonUrl = _settings.DiscordSecondaryButtonUrl,
            StartOverlayWithGame = _settings.StartOverlayWithGame,
            StartPresenceWithGame = _settings.StartPresenceWithGame,
            SkipGameLoginScreen = _settings.SkipGameLoginScreen,
            ForceGameLogin = _settings.ForceGameLogin,
            UseStaticBackground = _settings.UseStaticBackground,
            CloseButtonToTray = _settings.CloseButtonToTray,
            PauseBackgroundWhenInactive = _settings.PauseBackgroundWhenInactive,
            UiSoundVolume = _settings.UiSoundVolume,
            UiMusicEnabled = _settings.UiMusicEnabled,
            UiMusicVolume = _settings.UiMusicVolume,
            CreateDesktopShortcut = _settings.CreateDesktopShortcut,
            Use64BitClient = _settings.Use64BitClient,
            JsonManifestUrl = manifestUrl,
            JsonVersionUrl = versionUrl,
            JsonManifestUrlRu = _settings.JsonManifestUrlRu,
            JsonVersionUrlRu = _settings.JsonVersionUrlRu,
            JsonManifestUrlRussian = _settings.JsonManifestUrlRussian,
            JsonVersionUrlRussian = _settings.JsonVersionUrlRussian,
            JsonManifestUrlVietnamese = _settings.JsonManifestUrlVietnamese,
            JsonVersionUrlVietnamese = _settings.JsonVersionUrlVietnamese,
            JsonManifestUrlMain = _settings.JsonManifestUrlMain,
            JsonVersionUrlMain = _settings.JsonVersionUrlMain,
            JsonManifestUrlMainRu = _settings.JsonManifestUrlMainRu,
            JsonVersionUrlMainRu = _settings.JsonVersionUrlMainRu,
            JsonManifestUrlHighRate = _settings.JsonManifestUrlHighRate,
            JsonVersionUrlHighRate = _settings.JsonVersionUrlHighRate,
            JsonManifestUrlHighRateRu = _settings.JsonManifestUrlHighRateRu,
            JsonVersionUrlHighRateRu = _settings.JsonVersionUrlHighRateRu,
            LauncherUpdateManifestUrl = _settings.LauncherUpdateManifestUrl,
            LauncherReleaseChannel = _settings.LauncherReleaseChannel
        };
    }

    /// <summary>
    /// Fans out change notifications for everything derived from the selected install, then for the
    /// primary action and the command states.
    /// </summary>
    private void NotifySelectedInstallStateChanged()
    {
        OnPropertyChanged(nameof(HasDetectedInstallCandidate));
        OnPropertyChanged(nameof(SelectedInstallPath));
        OnPropertyChanged(nameof(InstallHeadline));
        OnPropertyChanged(nameof(LocateActionText));
        OnPropertyChanged(nameof(ShowUseDefaultInstallFolder));
        OnPropertyChanged(nameof(DefaultInstallRootPath));
        OnPropertyChanged(nameof(CanLocateGameExecutable));
        OnPropertyChanged(nameof(ClientVersionText));
        OnPropertyChanged(nameof(ClientFeedVersionText));
        OnPropertyChanged(nameof(LocalClientVersion));
        OnPropertyChanged(nameof(RemoteClientVersion));
        OnPropertyChanged(nameof(HasKnownLocalClientVersion));
        OnPropertyChanged(nameof(HasKnownRemoteClientVersion));
        OnPropertyChanged(nameof(HasQuickClientCheckCoverage));
        OnPropertyChanged(nameof(IsClientOutdated));
        OnPropertyChanged(nameof(IsClientCurrent));
        OnPropertyChanged(nameof(IsClientVersionUnknown));
        OnPropertyChanged(nameof(HealthSummary));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(IsClientVerified));
        OnPropertyChanged(nameof(NeedsClientRepair));
        OnPropertyChanged(nameof(CanPatchClient));
        NotifyPrimaryClientActionChanged();
        NotifyActionCommands();
    }

    private void NotifyPrimaryClientActionChanged()
    {
        OnPropertyChanged(nameof(ShowPrimaryPlayAction));
        OnPropertyChanged(nameof(CanUsePrimaryPlayAction));
        OnPropertyChanged(nameof(ShowPrimaryPatchAction));
        OnPropertyChanged(nameof(CanUsePrimaryPatchAction));
        OnPropertyChanged(nameof(PrimaryClientActionText));
    }

    private void InvalidateClientSelectionState()
    {
        // Bumping the revision makes IsCurrentClientSelection fail for any work started before
        // this point. The last refresh time and the last update prompt key are also cleared.
        Interlocked.Increment(ref _clientSelectionRevision);
        _lastClientStateRefreshUtc = DateTimeOffset.MinValue;
        _lastClientUpdatePromptKey = null;
    }

    private void SelectInstallSlotForCurrentProfile()
    {
        // The flag is raised while SelectedInstall is reassigned and is always cleared in finally.
        // The install is resolved with an empty list, and any detected candidate is cleared.
        _suppressSelectedInstallRefresh = true;
        try
        {
            SelectedInstall = ResolveInstallForSelectedProfile(Array.Empty<GameInstallInfo>());
            EnsureSelectedInstallTracked();
            DetectedInstallCandidate = null;
        }
        finally
        {
            _suppressSelectedInstallRefresh = false;
        }
    }

    /// <summary>
    /// Async results are applied only if nothing has changed since they began: the same revision,
    /// the same install root, and the same normalized profile and locale. Example: work started at
    /// revision 3 is rejected once InvalidateClientSelectionState has raised the revision to 4.
    /// </summary>
    private bool IsCurrentClientSelection(int revision, GameInstallInfo install, string serverProfileCode, string localeCode)
    {
        return revision == _clientSelectionRevision
            && SelectedInstall is not null
            && string.Equals(SelectedInstall.RootPath, install.RootPath, StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeServerProfileCode(SelectedServerProfileCode), NormalizeServerProfileCode(serverProfileCode), StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeClientLocaleCode(SelectedClientLocaleCode), NormalizeClientLocaleCode(localeCode), StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshDetectedInstallCandidate(IReadOnlyList<GameInstallInfo>? installs = null)
    {
        // A candidate is looked for only when an install is selected and that install is invalid.
        if (SelectedInstall is null || SelectedInstall.IsValid)
        {
            DetectedInstallCandidate = null;
            return;
        }

        IEnumerable<GameInstallInfo> source = installs ?? DiscoveredInstalls;
        // Valid installs are kept only if they have a different root from the current one and are
        // not blocked by AssessInstallTarget.
        var candidates = source
            .Where(install => install.IsValid && !IsSameInstallRoot(install, SelectedInstall) && !AssessInstallTarget(install).IsBlocked)
            .ToList();

        // A candidate is offered only when exactly one qualifies; zero or several leave it null so
        // no install is picked by guess.
        DetectedInstallCandidate = candidates.Count == 1 ? candidates[0] : null;
    }

    private async Task LinkDetectedInstallAsync()
    {
        if (!HasDetectedInstallCandidate || DetectedInstallCandidate is null)
        {
            return;
        }

        // The path is stored for the selected locale and saved before RefreshAsync, so the refresh
        // runs after the new root is persisted.
        SetPreferredGameRootPathForSelectedLocale(DetectedInstallCandidate.RootPath);
        await _settingsService.SaveAsync(_settings);
        PatchApplyStatus = "Linked detected client: " + DetectedInstallCandidate.RootPath;
        AddLog("Linked detected Jade Dynasty 531 client: " + DetectedInstallCandidate.RootPath);
        await RefreshAsync();
    }
}
