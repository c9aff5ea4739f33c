/*
 * Shows one PvP event's leaderboard with a detail pane for the selected player. The first score is
 * preselected, and a message that depends on whether the event is past appears when there are no
 * scores.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaviRia.Core.Models;

namespace QuaviRia.App;

public sealed partial class PvpEventWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    private ClassicPvpScoreSummary? _selectedPlayer;

    public PvpEventWindow(ClassicPvpEventSummary eventSummary)
    {
        Event = eventSummary;
        // This runs before any binding exists, so no listener sees the change; bindings read the
        // value once DataContext is assigned. An empty Scores list gives null, which leaves
        // HasSelectedPlayer false.
        SelectedPlayer = eventSummary.Scores.FirstOrDefault();

        InitializeComponent();
        DataContext = this;
    }

    public ClassicPvpEventSummary Event { get; }

    public ClassicPvpScoreSummary? SelectedPlayer
    {
        get => _selectedPlayer;
        set
        {
            if (ReferenceEquals(_selectedPlayer, value))
            {
                return;
            }

            _selectedPlayer = value;
            OnPropertyChanged(nameof(SelectedPlayer));
            // HasSelectedPlayer is derived from the selection, so it is raised together with every
            // selection change.
            OnPropertyChanged(nameof(HasSelectedPlayer));
        }
    }

    public bool HasSelectedPlayer => SelectedPlayer is not null;

    /// <summary>
    /// These are never raised again because Event is fixed for the window's lifetime, so each
    /// binding reads them once.
    /// </summary>
    public bool ShowEmptyLeaderboard => Event.Scores.Count == 0;

    public string EmptyLeaderboardText => Event.IsPast
        ? "No leaderboard scores were returned for this event."
        : "Leaderboard will appear after fighters score points.";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Shell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
