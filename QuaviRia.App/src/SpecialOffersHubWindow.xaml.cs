/*
 * Lists the signed-in account's active special offers as clickable cards and opens a modal detail
 * window for the card that is clicked. On load it clears the list. If the view model is
 * authenticated, it then starts a fetch bounded by a five-second timeout. The result fills Offers,
 * and StatusText reports success with the elapsed time, an empty result, a timeout or an error.
 * Each card pairs an offer with an art path chosen by ResolveOfferArtSource.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaviRia.App.Services;
using QuaviRia.App.ViewModels;
using QuaviRia.Core.Models;

namespace QuaviRia.App;

public sealed partial class SpecialOffersHubWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    private readonly MainWindowViewModel _viewModel;

    public ObservableCollection<SpecialOfferCardView> Offers { get; } = [];
    /// <summary>
    /// This property has no notifying setter, so every assignment must be followed by
    /// OnPropertyChanged(nameof(StatusText)).
    /// </summary>
    public string StatusText { get; private set; } = "Loading launcher offers...";

    public SpecialOffersHubWindow(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel;

        InitializeComponent();
        DataContext = this;
        Loaded += SpecialOffersHubWindow_Loaded;
    }

    private void SpecialOffersHubWindow_Loaded(object sender, RoutedEventArgs e)
    {
        Offers.Clear();
        if (!_viewModel.IsAuthenticated)
        {
            StatusText = "Sign in to check active website offers.";
            OnPropertyChanged(nameof(StatusText));
            return;
        }

        StatusText = "Checking live backend offers...";
        OnPropertyChanged(nameof(StatusText));
        // The task is discarded, but every exception is caught inside the method, so none escapes
        // unobserved.
        _ = RefreshLiveOffersAsync();
    }

    private async Task RefreshLiveOffersAsync()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The await resumes on the UI thread that raised Loaded, so PopulateOffers can change
            // the bound collection directly.
            PopulateOffers(await _viewModel.GetCurrentSpecialOffersForLauncherAsync(timeout.Token));
            StatusText = Offers.Any()
                ? $"Active website offers loaded in {watch.ElapsedMilliseconds} ms."
                : "No active website offers right now.";
        }
        catch (OperationCanceledException)
        {
            // Reached when the five-second token cancels the fetch; TaskCanceledException lands
            // here too because it derives from OperationCanceledException.
            StatusText = "Live backend offer sync is taking too long. No offers shown.";
        }
        catch (Exception exception)
        {
            StatusText = $"Live backend offer sync failed: {exception.Message}";
        }
        finally
        {
            // Raised in finally, so every outcome updates the displayed text exactly once.
            OnPropertyChanged(nameof(StatusText));
        }
    }

    private void PopulateOffers(IEnumerable<ClassicSpecialOfferSummary> offers)
    {
        Offers.Clear();

        foreach (var offer in offers)
        {
            Offers.Add(new SpecialOfferCardView(offer, ResolveOfferArtSource(offer)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    private void OfferCard_Click(object sender, RoutedEventArgs e)
    {
        // Both the Click and MouseLeftButtonUp handlers route here, so a card opens whether it is
        // templated as a button or as a plain element.
        OpenOfferFromElement(sender as FrameworkElement);
    }

    private void OfferCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        OpenOfferFromElement(sender as FrameworkElement);
    }

    private void OpenOfferFromElement(FrameworkElement? element)
    {
        // The card is recovered from the clicked element's DataContext, and any other context is
        // ignored.
        if (element?.DataContext is not SpecialOfferCardView card)
        {
            return;
        }

        UiSoundService.Shared.PlayItemSelect();
        var window = new SpecialOfferWindow(_viewModel, card.Offer);
        // The offer window is owned by this window and shown modally, so the hub stays blocked
        // until it closes.
        window.Owner = this;
        window.ShowDialog();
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

    internal static string ResolveOfferArtSource(ClassicSpecialOfferSummary offer)
    {
        // The checks run in order. A file name that starts with special-offer- maps to a local
        // asset, so ".../img/special-offer-3.png" becomes "Assets/Offers/special-offer-3.png".
        // Next, path or title keywords pick fixed assets, then absolute URIs pass through
        // unchanged, then any other file name is placed under Assets/Offers, and empty input falls
        // back to special-offer-6.
        var raw = offer.BackgroundImage?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            var fileName = Path.GetFileName(raw);
            if (!string.IsNullOrWhiteSpace(fileName) &&
                fileName.StartsWith("special-offer-", StringComparison.OrdinalIgnoreCase))
            {
                return $"Assets/Offers/{fileName}";
            }
        }

        // Reached only when the file name lacks the prefix. For example, an empty background with
        // a title containing "Mage" yields special-offer-6.png.
        if (raw.Contains("special-offer-6", StringComparison.OrdinalIgnoreCase) || offer.DisplayTitle.Contains("Forta", StringComparison.OrdinalIgnoreCase) || offer.DisplayTitle.Contains("Mage", StringComparison.OrdinalIgnoreCase))
        {
            return "Assets/Offers/special-offer-6.png";
        }

        if (raw.Contains("special-offer-5", StringComparison.OrdinalIgnoreCase) || offer.DisplayTitle.Contains("Petal", StringComparison.OrdinalIgnoreCase))
        {
            return "Assets/Offers/special-offer-5.png";
        }

        if (Uri.TryCreate(raw, UriKind.Absolute, out var absoluteUri))
        {
            return absoluteUri.ToString();
        }

        if (!string.IsNullOrWhiteSpace(raw))
        {
            var fileName = Path.GetFileName(raw);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return $"Assets/Offers/{fileName}";
            }
        }

        return "Assets/Offers/special-offer-6.png";
    }
}

/// <summary>
/// Ties an offer to its resolved art, so bindings and click handling get both from one DataContext.
/// </summary>
public sealed class SpecialOfferCardView(ClassicSpecialOfferSummary offer, string artSource)
{
    public ClassicSpecialOfferSummary Offer { get; } = offer;
    public string ArtSource { get; } = artSource;
}

internal static class SpecialOfferPreviewData
{
    public static IReadOnlyList<ClassicSpecialOfferRewardSummary> BuildCelebrationRewards()
    {
        return
        [
            // Backed by Assets/Offers/Items/{id}.png.
            // Keep these IDs aligned with the item assets if the preview content changes.
            BuildReward(22343, 2500, "Anniversary Token"),
            BuildReward(23885, 1, "Legacy Chest"),
            BuildReward(24834, 5, "Ascension Seal"),
            BuildReward(24936, 1, "Radiant Voucher"),
            BuildReward(41171, 10, "Celestial Shard"),
            BuildReward(41668, 1000, "Petal Essence"),
            BuildReward(49370, 1, "Celebration Relic")
        ];
    }

    /// <summary>
    /// The icon path comes from the ID, so ID 22343 gives "Assets/Offers/Items/22343.png".
    /// </summary>
    private static ClassicSpecialOfferRewardSummary BuildReward(int id, int amount, string name) =>
        new()
        {
            Id = id,
            Amount = amount,
            Name = name,
            IconUrl = $"Assets/Offers/Items/{id}.png"
        };
}
