using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    // ─────────────────────────────────────────────────────────────────────────
    // Observable properties — auth / login
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Every stash busy flag re-evaluates all commands, so buttons that depend on another stash
    /// action being idle update as soon as one starts or stops.
    /// </summary>
    partial void OnIsStackingStashChanged(bool value) => NotifyCommands();

    partial void OnIsSplittingStashChanged(bool value) => NotifyCommands();

    partial void OnIsDeletingStashChanged(bool value) => NotifyCommands();

    partial void OnIsSendingStashChanged(bool value) => NotifyCommands();

    /// <summary>
    /// The display text is computed from the count and has no setter of its own, so it only
    /// refreshes when this raw value raises it.
    /// </summary>
    partial void OnRealmOnlineUsersChanged(int value) => OnPropertyChanged(nameof(RealmOnlineUsersDisplay));

    partial void OnMainServerOnlineUsersChanged(int value) => OnPropertyChanged(nameof(MainServerOnlineUsersDisplay));

    partial void OnRushServerOnlineUsersChanged(int value) => OnPropertyChanged(nameof(RushServerOnlineUsersDisplay));

    partial void OnIsAuthenticatedChanged(bool value) => NotifyCommands();

    partial void OnIsLoggingInChanged(bool value) => NotifyCommands();

    /// <summary>
    /// HasLoginError is derived from the message, so clearing the message to empty or null must
    /// also raise it to hide the error area.
    /// </summary>
    partial void OnLoginErrorChanged(string value) => OnPropertyChanged(nameof(HasLoginError));

    // Account switcher panel state
    partial void OnIsAccountSwitcherOpenChanged(bool value) => NotifyCommands();

    /// <summary>
    /// SelectedAccount is re-raised on every open and close so the binding re-reads it. The list
    /// visibility is raised only on open; closing leaves it to whatever else raises it.
    /// </summary>
    partial void OnIsSavedAccountsPopupOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedAccount));
        if (value) OnPropertyChanged(nameof(IsSavedAccountsListVisible));
    }
}
