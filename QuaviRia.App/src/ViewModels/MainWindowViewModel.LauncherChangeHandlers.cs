/*
 * Partial hooks in the CommunityToolkit.Mvvm On...Changed pattern that run after a generated
 * property changes. Most of them re-raise change notifications for computed properties that depend
 * on that value, and some refresh a command's can-execute state. The order inputs are clamped to
 * at least 1. User preference toggles are copied into _settings, followed by a queued save. The
 * file also holds launcher update timing and status constants, a check that a captured classic
 * session still matches the current login, and the Verify Files command, which builds a full-hash
 * patch plan and then applies it.
 */
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.App.Localization;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using System.Windows;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Linq;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private static readonly TimeSpan QuickClientExitThreshold = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan LauncherUpdateStateStaleAfter = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PatchProgressTelemetryInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Status strings that count as a launcher update still in progress; the comparer ignores case,
    /// so "Files-Copied" matches "files-copied".
    /// </summary>
    private static readonly HashSet<string> InProgressLauncherUpdateStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "handoff-started",
        "updater-started",
        "launcher-exit-wait-complete",
        "companion-processes-stopped",
        "files-copied",
        "files-extracted",
        "launcher-restart-requested",
    };
    /// <summary>
    /// True only when the snapshot's token is not cancelled, the user is authenticated, and the
    /// access token, username, server code and backend URL all equal the current values; any single
    /// mismatch gives false. Passing by ref avoids copying the struct.
    /// </summary>
    private bool IsClassicSessionCurrent(ref ClassicSessionSnapshot snapshot) { if (!snapshot.cancellation.IsCancellationRequested && IsAuthenticated && snapshot.token == _classicAccessToken) { return snapshot.username == AccountSummary?.Username && snapshot.server == SelectedServerProfileCode && snapshot.backend == _settings.BackendBaseUrl; } return false; }

    partial void OnSelectedMarketModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsMarketOrdersMode));
        OnPropertyChanged(nameof(IsMarketSellMode));
        OnPropertyChanged(nameof(IsMarketBuyMode));
    }

    partial void OnSellOrderAmountChanged(int value)
    {
        // A value below 1 is replaced by 1. That assignment runs this hook again with 1, and that
        // second pass raises the notifications, so returning here avoids raising them twice.
        // Example: 0 sets 1, and the hook with 1 then notifies.
        if (value < 1)
        {
            SellOrderAmount = 1;
            return;
        }

        OnPropertyChanged(nameof(SellOrderTotalText));
        OnPropertyChanged(nameof(CanSubmitSellOrder));
    }

    partial void OnSellOrderPriceChanged(int value)
    {
        // Same clamp-and-reenter rule as the sell amount.
        if (value < 1)
        {
            SellOrderPrice = 1;
            return;
        }

        OnPropertyChanged(nameof(SellOrderTotalText));
        OnPropertyChanged(nameof(CanSubmitSellOrder));
    }

    partial void OnBuyOrderAmountChanged(int value)
    {
        if (value < 1)
        {
            // Same clamp-and-reenter rule as the sell amount.
            BuyOrderAmount = 1;
            return;
        }

        OnPropertyChanged(nameof(BuyOrderTotalText));
        OnPropertyChanged(nameof(CanSubmitBuyOrder));
    }

    partial void OnBuyOrderPriceChanged(int value)
    {
        if (value < 1)
        {
            // Same clamp as the other order inputs.
            BuyOrderPrice = 1;
            return;
        }

        OnPropertyChanged(nameof(BuyOrderTotalText));
        // Only the buy price also re-raises MaxBuyAmount; the buy amount hook does not.
        OnPropertyChanged(nameof(MaxBuyAmount));
        OnPropertyChanged(nameof(CanSubmitBuyOrder));
    }

    partial void OnLauncherUpdateInfoChanged(LauncherUpdateInfo? value)
    {
        OnPropertyChanged(nameof(HasLauncherUpdate));
        OnPropertyChanged(nameof(LauncherUpdateActionText));
        OnPropertyChanged(nameof(AvailableLauncherUpdateVersion));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(CanPatchClient));
        // The update command is re-queried so its enabled state follows the new update info.
        HandleLauncherUpdateCommand.NotifyCanExecuteChanged();
    }

    partial void OnLauncherVersionChanged(string value)
    {
        OnPropertyChanged(nameof(LauncherVersionText));
    }

    partial void OnLauncherUpdateStatusChanged(string value)
    {
        OnPropertyChanged(nameof(LauncherUpdateActionText));
    }

    partial void OnIsCheckingLauncherUpdateChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLauncherUpdateProgressIndeterminate));
        OnPropertyChanged(nameof(LauncherUpdateActionText));
        OnPropertyChanged(nameof(ShowLauncherUpdateProgress));
        OnPropertyChanged(nameof(CanPatchClient));
        // Checking for an update also changes whether client patching and the update command are
        // allowed, so both are re-queried.
        HandleLauncherUpdateCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsApplyingLauncherUpdateChanged(bool value)
    {
        OnPropertyChanged(nameof(LauncherUpdateActionText));
        OnPropertyChanged(nameof(ShowLauncherUpdateProgress));
        OnPropertyChanged(nameof(CanPatchClient));
        HandleLauncherUpdateCommand.NotifyCanExecuteChanged();
    }

    partial void OnLauncherUpdateProgressPercentChanged(double value)
    {
        OnPropertyChanged(nameof(ShowLauncherUpdateProgress));
    }

    partial void OnLauncherUpdateProgressTextChanged(string value)
    {
        OnPropertyChanged(nameof(ShowLauncherUpdateProgress));
    }

    partial void OnLauncherUpdateIndeterminateChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLauncherUpdateProgressIndeterminate));
    }

    partial void OnModuleDeckNewsStatusChanged(string value)
    {
        // A status change re-raises the body only while no latest patch note is set.
        if (!HasLatestModuleDeckPatchNote)
        {
            OnPropertyChanged(nameof(LatestModuleDeckPatchNoteBody));
        }
    }

    partial void OnLatestModuleDeckPatchNoteChanged(ClassicPatchNoteSummary? value)
    {
        OnPropertyChanged(nameof(HasLatestModuleDeckPatchNote));
        OnPropertyChanged(nameof(ShowModuleDeckNewsEmptyState));
        OnPropertyChanged(nameof(ShowModuleDeckNewsList));
        OnPropertyChanged(nameof(LatestModuleDeckPatchNoteTitle));
        OnPropertyChanged(nameof(LatestModuleDeckPatchNotePublishedAt));
        OnPropertyChanged(nameof(LatestModuleDeckPatchNoteStatus));
        OnPropertyChanged(nameof(HasLatestModuleDeckPatchNoteStatus));
        OnPropertyChanged(nameof(LatestModuleDeckPatchNoteLead));
        OnPropertyChanged(nameof(HasLatestModuleDeckPatchNoteLead));
        OnPropertyChanged(nameof(LatestModuleDeckPatchNoteSections));
        OnPropertyChanged(nameof(HasLatestModuleDeckPatchNoteSections));
        OnPropertyChanged(nameof(LatestModuleDeckPatchNoteBody));
    }

    partial void OnSkipGameLoginScreenChanged(bool value)
    {
        // Turning skip off invalidates handoffs before the settings comparison, so this runs even
        // when _settings already holds false.
        if (!value)
        {
            InvalidateGameLoginHandoffs();
        }

        // When _settings already matches, no save is queued, for example when the value was just
        // loaded from settings.
        if (_settings.SkipGameLoginScreen == value)
        {
            return;
        }

        _settings.SkipGameLoginScreen = value;
        QueueUiPreferenceSave();
    }

    partial void OnForceGameLoginChanged(bool value)
    {
        // Unlike the skip flag, any change here invalidates handoffs, whichever direction it goes.
        InvalidateGameLoginHandoffs();

        if (_settings.ForceGameLogin == value)
        {
            return;
        }

        _settings.ForceGameLogin = value;
        QueueUiPreferenceSave();
    }

    partial void OnSelectedUiLanguageChanged(string value)
    {
        var normalized = LauncherLanguage.Normalize(value);
        // A non-normalized value is replaced by its normalized form. That assignment runs this
        // hook again, and the second pass applies the language and saves it.
        if (normalized != value)
        {
            SelectedUiLanguage = normalized;
            return;
        }

        LauncherLanguage.Current.Language = normalized;
        // BlockingClientDetail is re-raised after the language switch.
        OnPropertyChanged(nameof(BlockingClientDetail));

        if (_settings.UiLanguage == normalized)
        {
            return;
        }

        _settings.UiLanguage = normalized;
        QueueUiPreferenceSave();
    }

    partial void OnSelectedLauncherLotteryChanged(LauncherLotteryDefinition? value)
    {
        // Exactly the lottery that is reference-equal to the selection is marked selected across
        // both lists; a null selection clears every flag.
        foreach (var lottery in LauncherSpinnerLotteries.Concat(LauncherWheelLotteries))
        {
            lottery.IsSelected = ReferenceEquals(lottery, value);
        }

        IsLauncherLottoDescriptionExpanded = false;
        IsLauncherLottoRatesExpanded = false;
        ClearLauncherLotteryTransientState(true);

        if (value is null)
        {
            LauncherLottoStatusText = "Choose a sacred lottery.";
        }
        else
        {
            // Price uses N0 formatting, so 1500 shows as "1,500" under an en-US culture.
            LauncherLottoStatusText = $"{value.Name} is attuned. {value.Price:N0} cost per sacred pull.";
            InitializePreviewForLottery(value);
        }

        RefreshLauncherLotteryComputedState();
    }

    partial void OnLauncherLottoQuantityTextChanged(string value)
    {
        OnPropertyChanged(nameof(LauncherLottoSpinButtonText));
        OnPropertyChanged(nameof(LauncherLottoAutoRollButtonText));
    }

    partial void OnIsLauncherLottoSpinningChanged(bool value)
    {
        OnPropertyChanged(nameof(LauncherLottoSpinButtonText));
        OnPropertyChanged(nameof(LauncherLottoAutoRollButtonText));
    }

    partial void OnIsLauncherLottoAutoRollingChanged(bool value)
    {
        OnPropertyChanged(nameof(LauncherLottoSpinButtonText));
        OnPropertyChanged(nameof(LauncherLottoAutoRollButtonText));
    }

    partial void OnLauncherLottoAutoRollRemainingChanged(int value)
    {
        OnPropertyChanged(nameof(LauncherLottoSpinButtonText));
        OnPropertyChanged(nameof(LauncherLottoAutoRollButtonText));
    }

    partial void OnLauncherLottoWinningRewardChanged(LauncherLotteryReward? value)
    {
        OnPropertyChanged(nameof(HasLauncherLottoWinningReward));
    }

    partial void OnCloseButtonToTrayChanged(bool value)
    {
        // Unlike the other preference hooks, this writes and queues a save without comparing
        // against the stored value.
        _settings.CloseButtonToTray = value;
        QueueUiPreferenceSave();
    }

    partial void OnPauseBackgroundWhenInactiveChanged(bool value)
    {
        _settings.PauseBackgroundWhenInactive = value;
        QueueUiPreferenceSave();
    }

    partial void OnUse64BitClientChanged(bool value)
    {
        // The refresh is started without awaiting it, and before the suppression check, so it
        // still runs while preference saves are suppressed.
        RefreshGameLoginSkipAvailabilityAsync();

        // While suppressed, the value is not written to _settings and nothing is saved.
        if (_suppressUiPreferenceSave)
        {
            return;
        }

        _settings.Use64BitClient = value;
        QueueUiPreferenceSave();
    }

    /// <summary>
    /// Verify Files hashes every client file against the manifest (a full-hash plan), then repairs
    /// whatever differs through the same apply path as Update.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPatchClient))]
    private async Task VerifyClientFilesAsync()
    {
        // The in-flight flag is raised and the commands notified before any work starts. The
        // finally block clears the flag even if plan building or applying throws.
        _patchActionInFlight = true;
        NotifyActionCommands();
        try
        {
            // The flag is set immediately before the plan build it applies to.
            _nextVerifyFullHash = true;
            await BuildModernPatchPlanAsync();
            // Applying runs only when a plan exists and reports IsConfigured true; otherwise the
            // command ends after building.
            if (PatchPlan is { IsConfigured: true })
            {
                await ApplyPatchAsync();
            }
        }
        finally
        {
            _patchActionInFlight = false;
            NotifyActionCommands();
        }
    }

    /// <summary>
    /// Pairs a language code with the label shown for it.
    /// </summary>
    public record LanguageChoice(string Code, string Label);

    /// <summary>
    /// Values captured together at one moment; IsClassicSessionCurrent compares each field with the
    /// live state to tell whether that session still holds.
    /// </summary>
    private struct ClassicSessionSnapshot
    {
        public CancellationToken cancellation;
        public string? backend;
        public string? token;
        public string? username;
        public string? server;
    }
}
