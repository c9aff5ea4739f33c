/*
 * Modal dialog for choosing the account's avatar border. Options come from a fixed rule catalog,
 * and once server progress loads asynchronously they are rebuilt with names, requirements and
 * unlock state from the matching progress rows. Selecting an option updates SelectedBorderKey and
 * raises change notifications for every preview property that depends on it. Save closes with
 * DialogResult true only for an unlocked option, and closing the window cancels a pending progress
 * load.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using QuaviRia.App.Chrome;
using QuaviRia.Core.Models;

namespace QuaviRia.App
{
    public partial class BorderPickerWindow : Window, INotifyPropertyChanged
    {
        private readonly ClassicAccountSummary _account;
        private readonly string _websiteBaseUrl;
        // Canceled when the window closes, so a late progress response is
        // ignored instead of being applied to a closed window.
        private readonly CancellationTokenSource _progressCancellation = new();
        private QuaviRia.App.Identity.BorderOption? _selectedBorderOption;
        private IdentityProgressSummary? _progress;
        /// <summary>
        /// Shown through SelectedProgress until progress arrives; a failed load replaces it with a
        /// retry message.
        /// </summary>
        private string _progressStatus = "Loading achievement progress…";

        /// <summary>
        /// A null loadProgress is treated as a failed load. Options are built twice: once right
        /// away from the catalog alone, and again after the load finishes or fails.
        /// </summary>
        public BorderPickerWindow(
            ClassicAccountSummary account,
            string websiteBaseUrl,
            Func<CancellationToken, Task<IdentityProgressSummary>>? loadProgress = null)
        {
            _account = account;
            _websiteBaseUrl = websiteBaseUrl;
            InitializeComponent();
            DataContext = this;
            SourceInitialized += (_, _) => ApplyWindowRegion();
            SizeChanged += (_, _) => ApplyWindowRegion();
            Activated += (_, _) => ApplyWindowRegion();
            // On this first pass _progress is null, so every option is locked and Save does
            // nothing until progress arrives.
            LoadOptions();
            Closed += (_, _) => _progressCancellation.Cancel();
            Loaded += async (_, _) =>
            {
                try
                {
                    if (loadProgress is null)
                        throw new InvalidOperationException(
                            "Progress is unavailable in this preview.");
                    // The window may have closed during the await, so cancellation is checked
                    // before the result is stored.
                    var progress = await loadProgress(_progressCancellation.Token);
                    if (_progressCancellation.IsCancellationRequested)
                        return;
                    _progress = progress;
                }
                catch (Exception)
                {
                    // This also catches the cancellation caused by closing, which returns without
                    // touching the closed window.
                    if (_progressCancellation.IsCancellationRequested)
                        return;
                    _progressStatus = "Progress could not be loaded. Reopen this picker to retry.";
                }

                if (_progressCancellation.IsCancellationRequested)
                    return;
                // The rebuild keeps the user's current choice because LoadOptions looks up the
                // selected key first.
                LoadOptions();
            };
        }

        public ObservableCollection<QuaviRia.App.Identity.BorderOption> BorderOptions { get; } = new();
        /// <summary>
        /// Defaults to "1" and changes only through the SelectedBorderOption setter; callers read
        /// it after a true DialogResult.
        /// </summary>
        public string SelectedBorderKey { get; private set; } = "1";
        public string SelectedBorderLabel => SelectedBorderOption?.DisplayName ?? "No border selected";
        /// <summary>
        /// Depends only on the account, not on the selection, so the setter does not notify it.
        /// </summary>
        public string PreviewAvatarSource => QuaviRia.App.Identity.LauncherIdentityCatalog.BuildAvatarSource(_websiteBaseUrl, _account, _account.SelectedPicture);
        public string PreviewBorderSource => QuaviRia.App.Identity.LauncherIdentityCatalog.BuildBorderUrl(_websiteBaseUrl, SelectedBorderKey);
        public Thickness PreviewBorderMargin => QuaviRia.App.Identity.LauncherIdentityCatalog.BuildBorderMargin(SelectedBorderKey);
        public string SelectedRequirementText => SelectedBorderOption?.RequirementText ?? "Locked";
        public string SelectedDescription => SelectedBorderOption?.Description ?? string.Empty;
        public string SelectedUnlockStatus => SelectedBorderOption?.StatusText ?? "Locked";
        /// <summary>
        /// Recomputed on every read by looking up the progress row whose Id matches the selected
        /// key; without progress, the partial-history flag is false.
        /// </summary>
        public QuaviRia.App.Identity.BorderProgress.Result SelectedProgress =>
            QuaviRia.App.Identity.BorderProgress.FromServer(
                _progress?.Borders.FirstOrDefault(row => row.Id == SelectedBorderKey),
                _progress?.PartialQuestHistory ?? false,
                _progressStatus);
        public string SelectedProgressText => SelectedProgress.Text;
        public bool CanApplySelection => SelectedBorderOption?.IsUnlocked == true;

        /// <summary>
        /// Null and the same instance are ignored, so a binding that pushes null while the list is
        /// cleared keeps the old selection. Rebuilt options are new instances, so reselecting the
        /// same key still raises every notification.
        /// </summary>
        public QuaviRia.App.Identity.BorderOption? SelectedBorderOption
        {
            get => _selectedBorderOption;
            set
            {
                if (ReferenceEquals(_selectedBorderOption, value) || value == null)
                    return;

                _selectedBorderOption = value;
                SelectedBorderKey = value.Key;
                OnPropertyChanged(nameof(SelectedBorderOption));
                OnPropertyChanged(nameof(SelectedBorderLabel));
                OnPropertyChanged(nameof(PreviewBorderSource));
                OnPropertyChanged(nameof(PreviewBorderMargin));
                OnPropertyChanged(nameof(SelectedRequirementText));
                OnPropertyChanged(nameof(SelectedDescription));
                OnPropertyChanged(nameof(SelectedUnlockStatus));
                OnPropertyChanged(nameof(SelectedProgress));
                OnPropertyChanged(nameof(SelectedProgressText));
                OnPropertyChanged(nameof(CanApplySelection));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void LoadOptions()
        {
            // Key precedence is the current selection, then the account's saved border, then "1".
            // For example, if the user picked "3" before progress loaded, "3" stays selected after
            // the rebuild; an unknown key falls back to the first option.
            var currentBorder = _selectedBorderOption?.Key ?? _account.SelectedBorder ?? "1";
            BorderOptions.Clear();

            foreach (var border in QuaviRia.App.Identity.LauncherBorderRequirementCatalog.Rules)
            {
                // Server values override the catalog text, and an option is unlocked only when its
                // row reports Unlocked true.
                var row = _progress?.Borders.FirstOrDefault(row => row.Id == border.Key);
                BorderOptions.Add(new QuaviRia.App.Identity.BorderOption
                {
                    Key = border.Key,
                    DisplayName = row?.Name ?? border.Name,
                    RequirementText = row?.Requirement ?? border.RequirementText,
                    Description = row?.Description ?? border.Description,
                    ImageSource = QuaviRia.App.Identity.LauncherIdentityCatalog.BuildBorderUrl(_websiteBaseUrl, border.Key),
                    IsUnlocked = row?.Unlocked == true,
                    PreviewMargin = QuaviRia.App.Identity.LauncherIdentityCatalog.BuildBorderMargin(border.Key)
                });
            }

            SelectedBorderOption = BorderOptions.FirstOrDefault(option => option.Key == currentBorder)
                ?? BorderOptions.FirstOrDefault();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // A locked option may be previewed but must not be savable.
            if (!CanApplySelection)
                return;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// A double-click toggles between maximized and normal; a single press starts a window
        /// drag.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
                return;
            }

            DragMove();
        }

        /// <summary>
        /// Behaves like Cancel, so the caller sees a false DialogResult.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Reapplied on source initialization, resize and activation so the rounded region matches
        /// the current window size.
        /// </summary>
        private void ApplyWindowRegion()
        {
            WindowRegionHelper.ApplyRoundedRegion(this, 22);
        }

        /// <summary>
        /// Every caller passes nameof explicitly, so the CallerMemberName default is not used.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
