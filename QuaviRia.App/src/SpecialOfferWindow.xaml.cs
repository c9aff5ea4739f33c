/*
 * A WPF window that shows one special offer and runs its purchase. On load it fills the art,
 * reward list, timer text and preview warning from the offer summary, then chooses a delivery
 * method and draws the credit summary for it. The `_deliveryMethod` field is the shared state: the
 * delivery buttons change it within the limits of the offer's `DeliveryMode`, and the button
 * visuals, credit breakdown, card checkout and crypto invoice all read it. Checkout asks the view
 * model for a request, shows a modal checkout window, and reports completion, cancellation or
 * failure back to the view model.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using QuaviRia.App.Services;
using QuaviRia.App.ViewModels;
using QuaviRia.Core.Models;

namespace QuaviRia.App;

public sealed partial class SpecialOfferWindow : Window
{
    private readonly MainWindowViewModel _viewModel;
    private readonly ClassicSpecialOfferSummary _offer;
    /// <summary>
    /// Starts as "in-website" and is replaced at load by `ResolveInitialDeliveryMethod`.
    /// </summary>
    private string _deliveryMethod = "in-website";

    public SpecialOfferWindow(MainWindowViewModel viewModel, ClassicSpecialOfferSummary offer)
    {
        _viewModel = viewModel;
        _offer = offer;
        InitializeComponent();
        // The UI is filled in the Loaded handler, after `InitializeComponent` has created the
        // named elements.
        Loaded += SpecialOfferWindow_Loaded;
    }

    private void SpecialOfferWindow_Loaded(object sender, RoutedEventArgs e)
    {
        OfferArt.Source = LoadImageSource(SpecialOffersHubWindow.ResolveOfferArtSource(_offer));
        // Rewards come from the offer's bonus items. If there are none, a preview offer shows
        // celebration sample rewards, and any other offer shows an empty list.
        RewardItemsControl.ItemsSource = _offer.BonusItems.Count > 0
            ? _offer.BonusItems
            : (_offer.IsPreview ? SpecialOfferPreviewData.BuildCelebrationRewards() : Array.Empty<ClassicSpecialOfferRewardSummary>());
        TimerTitleText.Text = string.IsNullOrWhiteSpace(_offer.LimitedText) ? "Limited Offer" : _offer.LimitedText;
        // A null end date shows "Active now". Otherwise the UTC end date is converted to local
        // time before formatting.
        TimerText.Text = _offer.EndDateUtc is { } endDateUtc
            ? $"Ends {endDateUtc.ToLocalTime():MMM d, yyyy HH:mm}"
            : "Active now";
        PreviewWarningText.Text = _offer.IsPreview
            ? "Preview only. Live account offer checkout unlocks when the backend returns this tier."
            : string.Empty;
        // The delivery method must be set before both updates, because the visuals and the credit
        // summary read it.
        _deliveryMethod = ResolveInitialDeliveryMethod();
        UpdateDeliveryVisuals();
        UpdateCheckoutSummary();
    }

    /// <summary>
    /// Only a `DeliveryMode` of "in-game" (case-insensitive) starts on in-game. Any other value,
    /// including null or empty, starts on in-website.
    /// </summary>
    private string ResolveInitialDeliveryMethod()
    {
        if (string.Equals(_offer.DeliveryMode, "in-game", StringComparison.OrdinalIgnoreCase))
        {
            return "in-game";
        }

        return "in-website";
    }

    /// <summary>
    /// The requested method is the clicked element's Tag string. An "in-game" offer accepts only
    /// "in-game", an "in-website" offer accepts only "in-website", and any other mode accepts
    /// whatever tag was clicked. A rejected click returns before the sound plays and before
    /// anything is redrawn.
    /// </summary>
    private void DeliveryButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string method)
        {
            return;
        }

        if (string.Equals(_offer.DeliveryMode, "in-game", StringComparison.OrdinalIgnoreCase) && method != "in-game")
        {
            return;
        }

        if (string.Equals(_offer.DeliveryMode, "in-website", StringComparison.OrdinalIgnoreCase) && method != "in-website")
        {
            return;
        }

        _deliveryMethod = method;
        UiSoundService.Shared.PlayItemSelect();
        UpdateDeliveryVisuals();
        UpdateCheckoutSummary();
    }

    /// <summary>
    /// The clicked button's Tag becomes the funding source passed to every view model call. A null
    /// request means checkout cannot start, and the preview warning text is reused to explain why.
    /// </summary>
    private async void CheckoutButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        var fundingSource = element.Tag?.ToString();
        UiSoundService.Shared.PlayShopPurchase();
        var request = _viewModel.StartSpecialOfferCheckout(_offer, _deliveryMethod, fundingSource);
        if (request is null)
        {
            PreviewWarningText.Text = "Preview only, or login required. Active backend offers can open checkout.";
            return;
        }

        try
        {
            var checkout = new DonationCheckoutWindow(request)
            {
                Owner = this
            };
            // `ShowDialog` blocks until the checkout window closes. Only a true dialog result with
            // a successful `CheckoutResult` completes the purchase. Every other outcome cancels,
            // and an exception from the window or from completion is reported as a failure.
            var dialogResult = checkout.ShowDialog();
            if (dialogResult == true && checkout.CheckoutResult is { Success: true } result)
            {
                await _viewModel.CompleteSpecialOfferCheckoutAsync(fundingSource!, result);
                return;
            }

            _viewModel.CancelSpecialOfferCheckout(fundingSource);
        }
        catch (Exception exception)
        {
            _viewModel.FailSpecialOfferCheckout(fundingSource, exception.Message);
        }
    }

    private async void CryptoButton_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.Shared.PlayShopPurchase();
        await _viewModel.CreateSpecialOfferCryptoInvoiceAsync(_offer, _deliveryMethod);
    }

    private void UpdateDeliveryVisuals()
    {
        ApplyDeliveryState(WebsiteDeliveryButton, _deliveryMethod == "in-website");
        ApplyDeliveryState(GameDeliveryButton, _deliveryMethod == "in-game");
        // Disables the button for whichever method the offer's mode excludes, matching the checks
        // in `DeliveryButton_Click`.
        WebsiteDeliveryButton.IsEnabled = !string.Equals(_offer.DeliveryMode, "in-game", StringComparison.OrdinalIgnoreCase);
        GameDeliveryButton.IsEnabled = !string.Equals(_offer.DeliveryMode, "in-website", StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateCheckoutSummary()
    {
        var (baseCredit, bonusCredit, totalCredit, bonusPercent) = ResolveCreditBreakdown();
        // In-game delivery is shown as Jadens with the jaden icon, and website delivery as Blood
        // Lumen.
        var creditLabel = _deliveryMethod == "in-game" ? "Jadens" : "Blood Lumen";
        var creditIconSource = _deliveryMethod == "in-game"
            ? "Assets/Modules/jaden-icon.png"
            : "Assets/Modules/blood-lumen.png";

        // The total is rounded and never shown below 1. For example, 0 shows "1" and 1499.6 shows
        // "1,500".
        OfferCreditAmountText.Text = Math.Max(1, (int)Math.Round(totalCredit)).ToString("N0");
        OfferCreditLabelText.Text = creditLabel;
        OfferCreditMetaText.Text = $"{FormatWhole(baseCredit)} base + {FormatWhole(bonusCredit)} bonus";
        // With a positive bonus percent, the note names the percent and, if there are bonus items,
        // mentions them too. With no percent, it mentions only the items, or is empty when there
        // are none.
        OfferCreditNoteText.Text = bonusPercent > 0
            ? $"Total includes +{bonusPercent:N0}% bonus{(_offer.BonusItems.Count > 0 ? " and the items below" : string.Empty)}"
            : _offer.BonusItems.Count > 0
                ? "Includes the items below"
                : string.Empty;
        OfferCreditIcon.Source = LoadImageSource(creditIconSource);
    }

    /// <summary>
    /// Reads the bonus, total and percent for the current method, then fills gaps from one another.
    /// Base 1000, bonus 0, total 0 gives total 1000. Base 0, bonus 200, total 1200 gives base 1000.
    /// Base 1000, bonus 0, total 1250 gives bonus 250.
    /// </summary>
    private (double BaseCredit, double BonusCredit, double TotalCredit, int BonusPercent) ResolveCreditBreakdown()
    {
        var baseCredit = _offer.BaseCreditAmount;
        var bonusCredit = _deliveryMethod == "in-game"
            ? _offer.BonusJadens
            : _offer.BonusBloodLumen;
        var totalCredit = _deliveryMethod == "in-game"
            ? _offer.TotalJadens
            : _offer.TotalBloodLumen;
        var bonusPercent = _deliveryMethod == "in-game"
            ? _offer.BonusPercentJadens
            : _offer.BonusPercentBloodLumen;

        if (totalCredit <= 0)
        {
            totalCredit = baseCredit + bonusCredit;
        }

        // Covers a base plus bonus that is still not positive, for example because of a negative
        // bonus, by falling back to the base alone.
        if (totalCredit <= 0)
        {
            totalCredit = baseCredit;
        }

        if (baseCredit <= 0 && totalCredit > 0)
        {
            baseCredit = Math.Max(0, totalCredit - Math.Max(0, bonusCredit));
        }

        if (bonusCredit <= 0 && totalCredit > baseCredit)
        {
            bonusCredit = totalCredit - baseCredit;
        }

        return (baseCredit, bonusCredit, totalCredit, bonusPercent);
    }

    /// <summary>
    /// Rounds the value and clamps negatives to 0 before formatting with group separators.
    /// </summary>
    private static string FormatWhole(double value)
        => Math.Max(0, (int)Math.Round(value)).ToString("N0");

    /// <summary>
    /// The selected button has full opacity and a warm glow, while the unselected one is dimmed and
    /// has no effect.
    /// </summary>
    private static void ApplyDeliveryState(Button button, bool selected)
    {
        button.Opacity = selected ? 1d : 0.72d;
        button.Effect = selected
            ? new DropShadowEffect
            {
                Color = Color.FromRgb(236, 192, 101),
                BlurRadius = 24,
                ShadowDepth = 0,
                Opacity = 0.8d
            }
            : null;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Shell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // `DragMove` is only called while the left button is held down.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// An absolute URI is used as it is, and any other string is treated as a path inside the
    /// application's pack resources. The `OnLoad` cache reads the whole image during `EndInit`, and
    /// `Freeze` makes the bitmap immutable so other threads can use it.
    /// </summary>
    private static ImageSource? LoadImageSource(string source)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = Uri.TryCreate(source, UriKind.Absolute, out var uri)
            ? uri
            : new Uri("pack://application:,,,/" + source, UriKind.Absolute);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
