/*
 * Lets a user pick a profile picture for an account and previews it inside the account's current
 * border. The list can start with a Discord avatar, followed by every catalog portrait. The
 * constructor makes the window its own binding source, then LoadOptions fills PictureOptions and
 * chooses the starting item through the SelectedPictureOption setter. That setter copies the key
 * and raises change events for the label and the preview. Save and cancel only set DialogResult
 * and close, and the chosen key stays readable from SelectedPictureKey.
 */
using System.Collections.ObjectModel;
using System.Windows;
using QuaviRia.Core.Models;
using QuaviRia.App.Chrome;

namespace QuaviRia.App;

public partial class ProfilePicturePickerWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    private readonly ClassicAccountSummary _account;
    private readonly string _websiteBaseUrl;

    public ObservableCollection<QuaviRia.App.Identity.ProfilePictureOption> PictureOptions { get; } = new();
    private QuaviRia.App.Identity.ProfilePictureOption? _selectedPictureOption;
    /// <summary>
    /// Only the SelectedPictureOption setter writes this, so it always holds the key of the last
    /// non-null choice, including after the dialog has closed.
    /// </summary>
    public string SelectedPictureKey { get; private set; } = string.Empty;
    public string SelectedPictureLabel => SelectedPictureOption?.DisplayName ?? "No picture selected";
    public string PreviewAvatarSource => QuaviRia.App.Identity.LauncherIdentityCatalog.BuildAvatarSource(_websiteBaseUrl, _account, SelectedPictureKey);
    /// <summary>
    /// Uses border key "1" when the account has none. Neither border property is raised again later
    /// because both depend only on the account, not on the selection.
    /// </summary>
    public string PreviewBorderSource => QuaviRia.App.Identity.LauncherIdentityCatalog.BuildBorderUrl(_websiteBaseUrl, string.IsNullOrWhiteSpace(_account.SelectedBorder) ? "1" : _account.SelectedBorder);
    public Thickness PreviewBorderMargin => QuaviRia.App.Identity.LauncherIdentityCatalog.BuildBorderMargin(_account.SelectedBorder);
    public QuaviRia.App.Identity.ProfilePictureOption? SelectedPictureOption
    {
        get => _selectedPictureOption;
        set
        {
            // Assigning the same instance or null is ignored, so the selection cannot be cleared
            // and no extra change events fire. PreviewAvatarSource is computed from
            // SelectedPictureKey, which is why it is notified by hand below.
            if (ReferenceEquals(_selectedPictureOption, value))
            {
                return;
            }

            if (value is null)
            {
                return;
            }

            _selectedPictureOption = value;
            SelectedPictureKey = value.Key;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedPictureLabel));
            OnPropertyChanged(nameof(PreviewAvatarSource));
        }
    }

    public ProfilePicturePickerWindow(ClassicAccountSummary account, string websiteBaseUrl)
    {
        _account = account;
        _websiteBaseUrl = websiteBaseUrl;

        InitializeComponent();
        // The binding source is set before LoadOptions, so the change events from the first
        // selection reach the bindings.
        DataContext = this;
        // The rounded region with radius 22 is applied again when the handle is created, on every
        // resize and on each activation.
        SourceInitialized += (_, _) => ApplyWindowRegion();
        SizeChanged += (_, _) => ApplyWindowRegion();
        Activated += (_, _) => ApplyWindowRegion();
        LoadOptions();
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void LoadOptions()
    {
        // The starting key is the saved picture if there is one, otherwise "discord" when a
        // Discord ID exists, otherwise the first catalog portrait.
        var currentPicture = string.IsNullOrWhiteSpace(_account.SelectedPicture)
            ? (string.IsNullOrWhiteSpace(_account.DiscordId) ? QuaviRia.App.Identity.LauncherIdentityCatalog.ProfilePictures[0] : "discord")
            : _account.SelectedPicture;

        // A Discord option is offered when either a Discord ID or a Discord avatar URL is present,
        // and it always comes first in the list.
        if (!string.IsNullOrWhiteSpace(_account.DiscordId) || !string.IsNullOrWhiteSpace(_account.DiscordAvatarUrl))
        {
            PictureOptions.Add(new QuaviRia.App.Identity.ProfilePictureOption
            {
                Key = "discord",
                DisplayName = "Discord Avatar",
                ImageSource = QuaviRia.App.Identity.LauncherIdentityCatalog.BuildAvatarSource(_websiteBaseUrl, _account, "discord"),
                IsDiscord = true
            });
        }

        for (var itemIndex = 0; itemIndex < QuaviRia.App.Identity.LauncherIdentityCatalog.ProfilePictures.Count; itemIndex++)
        {
            var picture = QuaviRia.App.Identity.LauncherIdentityCatalog.ProfilePictures[itemIndex];
            PictureOptions.Add(new QuaviRia.App.Identity.ProfilePictureOption
            {
                Key = picture,
                DisplayName = BuildPictureLabel(itemIndex + 1),
                ImageSource = QuaviRia.App.Identity.LauncherIdentityCatalog.BuildProfilePictureUrl(_websiteBaseUrl, picture)
            });
        }

        // If the starting key matches no option, the first option is selected instead. An empty
        // list yields null, which the setter ignores, leaving SelectedPictureKey empty.
        SelectedPictureOption = PictureOptions.FirstOrDefault(option => option.Key == currentPicture)
            ?? PictureOptions.FirstOrDefault();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult requires the window to have been opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click toggles between maximized and normal, and a single press starts a window
        // drag instead.
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }

        DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ApplyWindowRegion()
    {
        WindowRegionHelper.ApplyRoundedRegion(this, 22);
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    private static string BuildPictureLabel(int itemIndex)
    {
        return $"Portrait {itemIndex:00}";
    }
}
