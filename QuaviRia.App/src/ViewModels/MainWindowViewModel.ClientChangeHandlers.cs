/*
 * Re-raises change notifications for computed properties whenever one of the view model's
 * observable fields changes, so bound views re-read text, flags and percentages that depend on it.
 * Most handlers only notify. Several also re-evaluate commands and the primary client action
 * through NotifyActionCommands and NotifyPrimaryClientActionChanged. The preference handlers copy
 * a new value into _settings only when it differs from the stored one and then queue a save, so
 * loading a value that already matches the settings writes nothing. Changing the selected install,
 * server profile or locale starts a refresh chain whose task is discarded rather than awaited.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{

    partial void OnNewsFilterChanged(string value)
    {
        // All three filter flags are raised on every change because each one is computed from
        // NewsFilter.
        OnPropertyChanged(nameof(IsNewsFilterAll));
        OnPropertyChanged(nameof(IsNewsFilterNews));
        OnPropertyChanged(nameof(IsNewsFilterPatch));
    }

    partial void OnSelectedNewsItemChanged(QuaviRia.Core.Models.ClassicPatchNoteSummary? value)
    {
        // Both properties depend on whether a news item is selected, so any change of selection,
        // including to null, refreshes them.
        OnPropertyChanged(nameof(IsNewsReaderOpen));
        OnPropertyChanged(nameof(ShowModuleDeckNewsList));
    }

    // When the user picks a different installed client in the dropdown, recompute
    // every piece of detection-backed state against the new selection so the
    // panel can never lag behind or contradict the selector.
    partial void OnSelectedInstallChanged(QuaviRia.Core.Models.GameInstallInfo? value)
    {
        // While this flag is set, the selection changes without any detection, patch-state or
        // detail refresh and without the notifications below.
        if (_suppressSelectedInstallRefresh)
        {
            return;
        }

        // Cached selection state is invalidated first so that the detected candidate and patch
        // state are rebuilt for the new install rather than read from the old one.
        InvalidateClientSelectionState();
        RefreshDetectedInstallCandidate();
        ResetSelectedInstallPatchState();
        // Notification comes after the state is rebuilt, so bindings read the new install's
        // values.
        NotifySelectedInstallStateChanged();
        // The detail refresh is not awaited, so the handler returns at once and the details fill
        // in later; refreshPresence: false is passed through.
        _ = RefreshInstallDetailAsync(refreshPresence: false);
    }

    partial void OnPatchFeedChanged(QuaviRia.Core.Models.LegacyPatchFeedInfo? value)
    {
        // The legacy feed only feeds version and status text, so unlike the modern feed it does
        // not re-evaluate commands or the primary action.
        OnPropertyChanged(nameof(PatchFeedSummary));
        OnPropertyChanged(nameof(ClientVersionText));
        OnPropertyChanged(nameof(ClientFeedVersionText));
        OnPropertyChanged(nameof(LocalClientVersion));
        OnPropertyChanged(nameof(RemoteClientVersion));
        OnPropertyChanged(nameof(HasKnownLocalClientVersion));
        OnPropertyChanged(nameof(HasKnownRemoteClientVersion));
        OnPropertyChanged(nameof(IsClientOutdated));
        OnPropertyChanged(nameof(IsClientCurrent));
        OnPropertyChanged(nameof(IsClientVersionUnknown));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(UpdateActionText));
    }

    partial void OnModernPatchFeedChanged(QuaviRia.Core.Models.ModernPatchFeedInfo? value)
    {
        // The modern feed also decides verification, repair and whether patching is possible, so
        // commands and the primary action are re-evaluated as well as the text.
        OnPropertyChanged(nameof(ModernPatchFeedSummary));
        OnPropertyChanged(nameof(HasPatchFeedAvailable));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(IsClientVerified));
        OnPropertyChanged(nameof(NeedsClientRepair));
        OnPropertyChanged(nameof(CanPatchClient));
        OnPropertyChanged(nameof(ClientVersionText));
        OnPropertyChanged(nameof(ClientFeedVersionText));
        OnPropertyChanged(nameof(LocalClientVersion));
        OnPropertyChanged(nameof(RemoteClientVersion));
        OnPropertyChanged(nameof(HasKnownLocalClientVersion));
        OnPropertyChanged(nameof(HasKnownRemoteClientVersion));
        OnPropertyChanged(nameof(IsClientOutdated));
        OnPropertyChanged(nameof(IsClientCurrent));
        OnPropertyChanged(nameof(IsClientVersionUnknown));
        NotifyPrimaryClientActionChanged();
        NotifyActionCommands();
    }

    partial void OnPatchPlanChanged(QuaviRia.Core.Models.PatchPlan? value)
    {
        // A new plan changes what patching would do, so patch availability, repair state and the
        // commands are refreshed along with the plan summary.
        OnPropertyChanged(nameof(PatchPlanSummary));
        OnPropertyChanged(nameof(HasPatchFeedAvailable));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(IsClientVerified));
        OnPropertyChanged(nameof(NeedsClientRepair));
        OnPropertyChanged(nameof(CanPatchClient));
        OnPropertyChanged(nameof(ClientVersionText));
        NotifyActionCommands();
    }

    partial void OnClientInstallStateChanged(QuaviRia.Core.Models.ClientInstallState value)
    {
        // The install state drives the local and remote version readings, so every version
        // comparison flag is raised with it.
        OnPropertyChanged(nameof(ClientVersionText));
        OnPropertyChanged(nameof(LocalClientVersion));
        OnPropertyChanged(nameof(RemoteClientVersion));
        OnPropertyChanged(nameof(HasKnownLocalClientVersion));
        OnPropertyChanged(nameof(HasKnownRemoteClientVersion));
        OnPropertyChanged(nameof(IsClientOutdated));
        OnPropertyChanged(nameof(IsClientCurrent));
        OnPropertyChanged(nameof(IsClientVersionUnknown));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(IsClientVerified));
        NotifyActionCommands();
    }

    partial void OnClientQuickCheckChanged(QuaviRia.Core.Models.ClientQuickCheckResult? value)
    {
        // A quick check result carries version-update and file-drift findings, which feed the
        // health and status summaries as well as the version flags.
        OnPropertyChanged(nameof(HasQuickClientCheckCoverage));
        OnPropertyChanged(nameof(HasClientVersionUpdate));
        OnPropertyChanged(nameof(HasClientFileDrift));
        OnPropertyChanged(nameof(HasAdvisoryClientFileDrift));
        OnPropertyChanged(nameof(IsClientOutdated));
        OnPropertyChanged(nameof(IsClientCurrent));
        OnPropertyChanged(nameof(IsClientVersionUnknown));
        OnPropertyChanged(nameof(HealthSummary));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(IsClientVerified));
        NotifyActionCommands();
    }

    partial void OnHealthCheckChanged(QuaviRia.Core.Models.GameHealthCheckResult? value)
    {
        // The health check drives both the health and client progress percentages, so both are
        // raised.
        OnPropertyChanged(nameof(HealthSummary));
        OnPropertyChanged(nameof(HealthPercent));
        OnPropertyChanged(nameof(ClientProgressPercent));
        OnPropertyChanged(nameof(InstallHeadline));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(IsClientVerified));
        OnPropertyChanged(nameof(NeedsClientRepair));
        OnPropertyChanged(nameof(IsClientOutdated));
        OnPropertyChanged(nameof(IsClientCurrent));
        OnPropertyChanged(nameof(IsClientVersionUnknown));
        NotifyPrimaryClientActionChanged();
        NotifyActionCommands();
    }

    partial void OnPresenceSnapshotChanged(QuaviRia.Core.Models.PresenceSnapshot? value)
    {
        // Presence data decides whether the selected client is running, which can block patching,
        // so CanPatchClient and the commands are re-evaluated.
        OnPropertyChanged(nameof(BlockingClientDetail));
        OnPropertyChanged(nameof(PresenceSummary));
        OnPropertyChanged(nameof(IsSelectedClientRunning));
        OnPropertyChanged(nameof(HealthSummary));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(IsClientVerified));
        OnPropertyChanged(nameof(CanPatchClient));
        NotifyPrimaryClientActionChanged();
        NotifyActionCommands();
    }

    partial void OnStatusHeadlineChanged(string value)
    {
        // The headline is part of the patch status summary and of the primary client action.
        OnPropertyChanged(nameof(PatchStatusSummary));
        NotifyPrimaryClientActionChanged();
    }

    partial void OnPatchApplyStatusChanged(string? value)
    {
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(HealthSummary));
    }

    partial void OnPatchProgressPercentChanged(double value)
    {
        // Progress changes can switch the bar between determinate and indeterminate, so both
        // progress properties are raised together.
        OnPropertyChanged(nameof(ClientProgressPercent));
        OnPropertyChanged(nameof(ClientProgressIsIndeterminate));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(HealthSummary));
    }

    partial void OnIsBusyChanged(bool value)
    {
        // Busy state gates nearly every action, so it refreshes the action flags, donation
        // properties and all commands.
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(ClientProgressIsIndeterminate));
        OnPropertyChanged(nameof(ClientProgressPercent));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(CanLocateGameExecutable));
        OnPropertyChanged(nameof(CanPatchClient));
        OnPropertyChanged(nameof(CanClaimAllBattlePassRewards));
        OnPropertyChanged(nameof(IsClientVerified));
        OnPropertyChanged(nameof(NeedsClientRepair));
        NotifyDonationPropertiesChanged();
        NotifyPrimaryClientActionChanged();
        NotifyActionCommands();
    }

    partial void OnIsCheckingClientIntegrityChanged(bool value)
    {
        // An integrity check in progress changes the health and status text and disables locating
        // and patching until it ends.
        OnPropertyChanged(nameof(HealthSummary));
        OnPropertyChanged(nameof(ClientProgressIsIndeterminate));
        OnPropertyChanged(nameof(PatchStatusSummary));
        OnPropertyChanged(nameof(UpdateActionText));
        OnPropertyChanged(nameof(CanLocateGameExecutable));
        OnPropertyChanged(nameof(CanPatchClient));
        OnPropertyChanged(nameof(IsClientVerified));
        NotifyPrimaryClientActionChanged();
        NotifyActionCommands();
    }

    partial void OnUseStaticBackgroundChanged(bool value)
    {
        // Skipping equal values keeps a value that was just loaded from settings from being saved
        // straight back.
        if (_settings.UseStaticBackground == value)
        {
            return;
        }

        _settings.UseStaticBackground = value;
        QueueUiPreferenceSave();
    }

    partial void OnUiSoundVolumePercentChanged(double value)
    {
        var clamped = Math.Clamp(value, 0d, 100d);
        // For example, 120 clamps to 100 and differs by 20, so the property is set to 100; that
        // assignment runs this handler again with 100, which does the notify and save, and this
        // outer call returns. A value off by 0.01 or less, such as 100.005, passes unchanged and
        // is clamped to a ratio of 1 below.
        if (Math.Abs(value - clamped) > 0.01d)
        {
            UiSoundVolumePercent = clamped;
            return;
        }

        OnPropertyChanged(nameof(UiSoundVolumeRatio));
        var normalized = Math.Clamp(clamped / 100d, 0d, 1d);
        // With 0.5 stored, a slider value of 50.05 gives 0.5005, which is within 0.001, so nothing
        // is saved.
        if (Math.Abs(_settings.UiSoundVolume - normalized) < 0.001d)
        {
            return;
        }

        _settings.UiSoundVolume = normalized;
        QueueUiPreferenceSave();
    }

    partial void OnUiMusicEnabledChanged(bool value)
    {
        // The effective volume is raised before the equality guard, so it is refreshed even when
        // the flag already matches the settings.
        OnPropertyChanged(nameof(EffectiveMusicVolume));
        if (_settings.UiMusicEnabled == value)
        {
            return;
        }

        _settings.UiMusicEnabled = value;
        QueueUiPreferenceSave();
    }

    partial void OnUiMusicVolumePercentChanged(double value)
    {
        // Clamped and stored as OnUiSoundVolumePercentChanged does: the slider works in percent,
        // settings hold a 0–1 ratio.
        var clamped = Math.Clamp(value, 0d, 100d);
        if (Math.Abs(value - clamped) > 0.01d)
        {
            UiMusicVolumePercent = clamped;
            return;
        }

        OnPropertyChanged(nameof(UiMusicVolumeRatio));
        OnPropertyChanged(nameof(EffectiveMusicVolume));
        var normalized = Math.Clamp(clamped / 100d, 0d, 1d);
        // When no music volume is stored yet the pattern does not match, so the first value is
        // always written.
        if (_settings.UiMusicVolume is { } stored && Math.Abs(stored - normalized) < 0.001d)
        {
            return;
        }

        _settings.UiMusicVolume = normalized;
        QueueUiPreferenceSave();
    }

    partial void OnCreateDesktopShortcutChanged(bool value)
    {
        // RefreshShortcuts reads the stored flag when it rebuilds the shortcuts.
        if (_settings.CreateDesktopShortcut == value)
        {
            return;
        }

        _settings.CreateDesktopShortcut = value;
        QueueUiPreferenceSave();
    }

    // LoadInputsFromSettings sets the stored profile and locale, which match the settings and so
    // start nothing; startup runs its own refresh.
    partial void OnSelectedServerProfileCodeChanged(string value)
    {
        // Only the stored code is normalized before the case-insensitive comparison; the
        // normalized form of the new value is what gets stored.
        if (string.Equals(NormalizeServerProfileCode(_settings.SelectedServerProfileCode), value, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _settings.SelectedServerProfileCode = NormalizeServerProfileCode(value);
        // Endpoints switch before the refresh is started, so the refresh runs against the new
        // server.
        ApplySelectedServerEndpoints();
        // The refresh task is discarded, so this handler returns before the client slot is
        // rediscovered.
        _ = RefreshClientSelectionAsync();
    }

    partial void OnSelectedClientLocaleCodeChanged(string value)
    {
        if (string.Equals(NormalizeClientLocaleCode(_settings.SelectedClientLocaleCode), value, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _settings.SelectedClientLocaleCode = NormalizeClientLocaleCode(value);
        // A locale change keeps the server endpoints and only refreshes the client selection.
        _ = RefreshClientSelectionAsync();
    }

    /// <summary>
    /// A new profile or locale takes its client slot at once, so nothing reads the previous
    /// client meanwhile; then it is saved, the slot rediscovered, and the presence helper moved.
    /// </summary>
    private async Task RefreshClientSelectionAsync()
    {
        InvalidateClientSelectionState();
        SelectInstallSlotForCurrentProfile();
        NotifySelectedInstallStateChanged();
        // Each step is awaited in order, so an exception from any of them stops the steps after
        // it.
        await SaveSelectedClientProfileAsync();
        await RefreshAsync();
        await SynchronizePresenceHelperSelectionAsync();
    }
}
