/*
 * Reacts to changes of observable properties: the CommunityToolkit source generator calls each
 * On…Changed partial after the new value is stored. These hooks either call NotifyActionCommands
 * for busy, auth and switcher flags, or raise PropertyChanged for a dependent property so bindings
 * re-read it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    // ─────────────────────────────────────────────────────────────────────────
    // Observable properties — auth / login
    // ─────────────────────────────────────────────────────────────────────────

    partial void OnIsStackingStashChanged(bool value) => NotifyActionCommands();

    partial void OnIsSplittingStashChanged(bool value) => NotifyActionCommands();

    partial void OnIsDeletingStashChanged(bool value) => NotifyActionCommands();

    partial void OnIsSendingStashChanged(bool value) => NotifyActionCommands();

    /// <summary>
    /// Raising PropertyChanged for the text property lets views bound to RealmOnlineUsersText
    /// refresh when only the count changed; the next two hooks do the same for their servers.
    /// </summary>
    partial void OnRealmOnlineUsersChanged(int value) => OnPropertyChanged(nameof(RealmOnlineUsersText));

    partial void OnMainServerOnlineUsersChanged(int value) => OnPropertyChanged(nameof(MainServerOnlineUsersText));

    partial void OnRushServerOnlineUsersChanged(int value) => OnPropertyChanged(nameof(RushServerOnlineUsersText));

    partial void OnIsAuthenticatedChanged(bool value) => NotifyActionCommands();

    partial void OnIsLoggingInChanged(bool value) => NotifyActionCommands();

    /// <summary>
    /// Raised on every LoginError change so bindings to HasLoginError update along with it.
    /// </summary>
    partial void OnLoginErrorChanged(string value) => OnPropertyChanged(nameof(HasLoginError));

    // Account switcher panel state
    partial void OnIsAccountSwitcherOpenChanged(bool value) => NotifyActionCommands();
}
