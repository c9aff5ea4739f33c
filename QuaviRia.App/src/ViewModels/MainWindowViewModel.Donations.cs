/*
 * Runs the launcher's donation and special-offer checkouts, crypto invoices, Blood Lumen
 * transfers, login popup events, shop and market quantity steppers, market order actions and the
 * vote page opener. Card and PayPal checkouts are split in two: a Start method checks state, sets
 * IsOpeningDonationCheckout and returns a DonationCheckoutRequest for the caller to run. The
 * caller must then call the matching Complete, Cancel or Fail method, and each of these clears
 * that flag and resets the status headline. Crypto invoices and transfers run start to finish
 * here: they call _classicApiService, open any returned URL through the shell, and restore their
 * busy flags in finally blocks. The methods share _classicAccessToken, _settings, IsBusy and the
 * special offers badge count, and most network actions report to AddLog plus TrackRemoteEvent or
 * TrackRemoteFailure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.App.Controls;
using QuaviRia.App.Services;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using Microsoft.Win32;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Builds the request the caller needs to open a card or PayPal checkout for the selected
    /// donation offer, or returns null when checkout isn't allowed. A non-null result leaves
    /// IsOpeningDonationCheckout set to true, so the caller must follow up with
    /// CompleteDonationCheckoutAsync, CancelDonationCheckout or FailDonationCheckout to clear it.
    /// </summary>
    public DonationCheckoutRequest? StartDonationCheckout(string preferredFundingSource)
    {
        // The access token is checked again alongside CanOpenDonationCheckout because it is copied
        // straight into the request. A null AccountSummary would make the Username read below
        // throw.
        if (!CanOpenDonationCheckout ||
            AccountSummary is null ||
            string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return null;
        }

        // The selection is read once into a local so the telemetry and the request use the same
        // offer even if the bound property changes.
        var selectedOffer = SelectedDonationOffer;
        if (selectedOffer is null)
        {
            return null;
        }

        // The normalized value is used for every later comparison and label, so one funding source
        // string flows through the whole checkout.
        var normalizedFundingSource = NormalizeDonationFundingSource(preferredFundingSource);
        IsOpeningDonationCheckout = true;
        // Only the exact value "card" gets the card headline; any other normalized source gets the
        // PayPal text.
        StatusHeadline = normalizedFundingSource == "card"
            ? "Preparing card checkout..."
            : "Preparing PayPal checkout...";
        TrackRemoteEvent(
            "donation.checkout",
            "clicked",
            "info",
            GetDonationChannelLabel(normalizedFundingSource) + " checkout requested.",
            properties: new[]
            {
                ("priceUsd", (object)selectedOffer.PriceUsd),
                ("creditAmount", selectedOffer.CreditAmount),
                ("deliveryMethod", SelectedDonationDeliveryMethod),
                ("fundingSource", normalizedFundingSource)
            });

        // The request carries the raw access token and username, and the offer's price and credit
        // amount are copied unchanged.
        return new DonationCheckoutRequest
        {
            Username = AccountSummary.Username,
            AccessToken = _classicAccessToken,
            PriceUsd = selectedOffer.PriceUsd,
            CreditAmount = selectedOffer.CreditAmount,
            DeliveryMethod = SelectedDonationDeliveryMethod,
            PreferredFundingSource = normalizedFundingSource,
            PayPalCompleteUrl = _settings.BackendBaseUrl.TrimEnd('/') + "/paypal/complete/"
        };
    }

    /// <summary>
    /// Called when the user closes the checkout without paying, and also by
    /// CompleteDonationCheckoutAsync when the result is null or not successful.
    /// </summary>
    public void CancelDonationCheckout(string preferredFundingSource)
    {
        var normalizedFundingSource = NormalizeDonationFundingSource(preferredFundingSource);
        AddLog(GetDonationChannelLabel(normalizedFundingSource) + " checkout cancelled.");
        TrackRemoteEvent(
            "donation.checkout",
            "cancelled",
            "info",
            GetDonationChannelLabel(normalizedFundingSource) + " checkout cancelled.",
            properties: new (string Key, object? Value)[]
            {
                ("fundingSource", normalizedFundingSource)
            });
        // Clearing this flag re-enables the Start methods, since CanCheckoutSpecialOffer rejects
        // while a checkout is open.
        IsOpeningDonationCheckout = false;
        StatusHeadline = "Respawn launcher ready.";
    }

    /// <summary>
    /// Unlike cancel, failure is tracked at error level with recent logs attached and shown to the
    /// user as an error toast with the raw message.
    /// </summary>
    public void FailDonationCheckout(string preferredFundingSource, string message)
    {
        var normalizedFundingSource = NormalizeDonationFundingSource(preferredFundingSource);
        AddLog(GetDonationChannelLabel(normalizedFundingSource) + " checkout failed: " + message);
        TrackRemoteEvent(
            "donation.checkout",
            "failed",
            "error",
            message,
            includeRecentLogs: true,
            properties: new (string Key, object? Value)[]
            {
                ("fundingSource", normalizedFundingSource)
            });
        ShowErrorToast(GetDonationChannelLabel(normalizedFundingSource) + " Failed", message, "Assets/Modules/donation.png", null);
        IsOpeningDonationCheckout = false;
        StatusHeadline = "Respawn launcher ready.";
    }

    /// <summary>
    /// Fetches the live special offers for the launcher and keeps the tab badge count in step with
    /// the result. Any exception, including cancellation through the token, is logged and tracked,
    /// and the badge is zeroed. The method then returns an empty list instead of throwing.
    /// </summary>
    public async Task<IReadOnlyList<ClassicSpecialOfferSummary>> GetCurrentSpecialOffersForLauncherAsync(
        CancellationToken cancellationToken = default)
    {
        // Without a session there is nothing to fetch, so the badge is reset and an empty array is
        // returned without calling the service.
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            SetSpecialOffersAvailableCount(0);
            return Array.Empty<ClassicSpecialOfferSummary>();
        }

        try
        {
            var summaries = await _classicApiService.GetCurrentSpecialOffersAsync(
                _settings,
                _classicAccessToken,
                cancellationToken);
            // The badge count is set from the same list that is returned, so the badge matches
            // what the caller shows.
            SetSpecialOffersAvailableCount(summaries.Count);
            return summaries;
        }
        catch (Exception ex)
        {
            AddLog("Special offers could not be loaded: " + ex.Message);
            TrackRemoteFailure("special-offers.current", ex, "Launcher special offers failed to load.");
            SetSpecialOffersAvailableCount(0);
            return Array.Empty<ClassicSpecialOfferSummary>();
        }
    }

    /// <summary>
    /// Returns locally built preview offers with no authentication or network check, so it works
    /// while logged out.
    /// </summary>
    public IReadOnlyList<ClassicSpecialOfferSummary> GetPreviewSpecialOffersForLauncher()
    {
        return BuildPreviewSpecialOffers();
    }

    /// <summary>
    /// Holds the invariant that the badge count is never negative: Math.Max turns -3 into 0. Change
    /// notifications fire only when the stored value actually changes. Both the count and
    /// HasSpecialOffersTabBadge are raised because the badge flag depends on the count.
    /// </summary>
    private void SetSpecialOffersAvailableCount(int count)
    {
        var normalizedCount = Math.Max(0, count);
        if (_specialOffersAvailableCount == normalizedCount)
        {
            return;
        }

        _specialOffersAvailableCount = normalizedCount;
        OnPropertyChanged(nameof(SpecialOffersAvailableCount));
        OnPropertyChanged(nameof(HasSpecialOffersTabBadge));
    }

    /// <summary>
    /// Background badge refresh with its own five-second timeout. Failures, including the timeout,
    /// are only logged and zero the badge; unlike the launcher fetch, they are not reported through
    /// TrackRemoteFailure.
    /// </summary>
    private async Task RefreshSpecialOffersAvailableCountAsync()
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            SetSpecialOffersAvailableCount(0);
            return;
        }

        try
        {
            // The timeout source is disposed when the try block exits. After five seconds the
            // service call sees a cancelled token, and the resulting exception falls into the
            // catch below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var offers = await _classicApiService.GetCurrentSpecialOffersAsync(
                _settings,
                _classicAccessToken,
                timeout.Token);
            SetSpecialOffersAvailableCount(offers.Count);
        }
        catch (Exception ex)
        {
            AddLog("Special offer badge sync failed: " + ex.Message);
            SetSpecialOffersAvailableCount(0);
        }
    }

    /// <summary>
    /// Returns the single popup event the launcher should show after login, or null when there is
    /// no session, no active event or a load error.
    /// </summary>
    public async Task<ClassicLoginPopupEventSummary?> GetPendingLoginPopupEventForLauncherAsync(
        CancellationToken cancellationToken = default)
    {
        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return null;
        }

        try
        {
            var summaries = await _classicApiService.GetActivePopupEventsAsync(
                _settings,
                _classicAccessToken,
                cancellationToken);
            // Only the first active event is used; any others in the list are ignored until a
            // later call.
            var popupEvent = summaries.FirstOrDefault();
            // The chosen event is passed through PrepareLoginPopupEventForLauncher before it is
            // returned.
            return popupEvent is null
                ? null
                : PrepareLoginPopupEventForLauncher(popupEvent);
        }
        catch (Exception ex)
        {
            AddLog("Login popup event could not be loaded: " + ex.Message);
            TrackRemoteFailure("popup-events.current", ex, "Launcher popup event failed to load.");
            return null;
        }
    }

    /// <summary>
    /// Claims a popup event on the backend and then refreshes realm status so rewards from the
    /// claim show up. All errors, including a failure in that refresh, are logged and tracked here
    /// rather than thrown to the caller.
    /// </summary>
    public async Task ClaimLoginPopupEventForLauncherAsync(
        ClassicLoginPopupEventSummary popupEvent,
        CancellationToken cancellationToken = default)
    {
        // Preview events and events with an id of zero or less are never sent to the backend; the
        // call just returns.
        if (popupEvent is null || popupEvent.IsPreview || popupEvent.Id <= 0)
        {
            return;
        }

        if (!IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            await _classicApiService.ClaimPopupEventAsync(
                _settings,
                _classicAccessToken,
                popupEvent.Id,
                cancellationToken);
            AddLog("Claimed login popup event: " + popupEvent.Title + ".");
            TrackRemoteEvent(
                "popup-events.claim",
                "completed",
                "info",
                $"Claimed login popup event {popupEvent.Id}.",
                properties: new[]
                {
                    ("eventId", (object)popupEvent.Id),
                    ("eventName", popupEvent.Name)
                });
            // This runs only after a successful claim. If the refresh throws, it is still reported
            // as a claim failure by the catch below.
            await RefreshRealmStatusAsync();
        }
        catch (Exception ex)
        {
            AddLog("Login popup event claim failed: " + ex.Message);
            TrackRemoteFailure(
                "popup-events.claim",
                ex,
                $"Launcher popup event claim failed for {popupEvent.Id}.");
        }
    }

    /// <summary>
    /// A special offer can be checked out only if it is a real backend offer with a positive id,
    /// the user is signed in, and no invoice or checkout is already in progress. This check makes a
    /// second checkout request while one is open return false.
    /// </summary>
    public bool CanCheckoutSpecialOffer(ClassicSpecialOfferSummary offer)
    {
        return offer is not null &&
               !offer.IsPreview &&
               offer.Id > 0 &&
               IsAuthenticated &&
               !IsCreatingDonationInvoice &&
               !IsOpeningDonationCheckout &&
               !string.IsNullOrWhiteSpace(_classicAccessToken);
    }

    /// <summary>
    /// Special-offer variant of StartDonationCheckout. It uses the given offer instead of the
    /// selected donation offer, and adds the offer tier id and title to the request. The same rule
    /// applies: a non-null result leaves IsOpeningDonationCheckout true until Complete, Cancel or
    /// Fail is called.
    /// </summary>
    public DonationCheckoutRequest? StartSpecialOfferCheckout(
        ClassicSpecialOfferSummary offer,
        string deliveryMethod,
        string preferredFundingSource)
    {
        if (!CanCheckoutSpecialOffer(offer) ||
            AccountSummary is null ||
            string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return null;
        }

        // The delivery method is normalized against the offer before the credit amount is
        // resolved, because that amount depends on the delivery method.
        var normalizedDelivery = NormalizeSpecialOfferDeliveryMethod(offer, deliveryMethod);
        var normalizedFundingSource = NormalizeDonationFundingSource(preferredFundingSource);
        // The offer price is rounded to whole dollars with halves going away from zero and a floor
        // of 1. For example, 4.5 becomes 5, 4.49 becomes 4, and 0.4 rounds to 0 and is then raised
        // to 1.
        var priceUsd = Math.Max(1, (int)Math.Round(offer.PriceUsd, MidpointRounding.AwayFromZero));
        var creditAmount = ResolveSpecialOfferCreditAmount(offer, normalizedDelivery);

        IsOpeningDonationCheckout = true;
        StatusHeadline = normalizedFundingSource == "card"
            ? "Preparing special offer card checkout..."
            : "Preparing special offer PayPal checkout...";
        TrackRemoteEvent(
            "special-offer.checkout",
            "clicked",
            "info",
            GetDonationChannelLabel(normalizedFundingSource) + " checkout requested for " + offer.DisplayTitle + ".",
            properties: new[]
            {
                ("offerTierId", (object)offer.Id),
                ("priceUsd", priceUsd),
                ("deliveryMethod", normalizedDelivery),
                ("fundingSource", normalizedFundingSource)
            });

        // Unlike the plain donation request, this one sets OfferTierId and CheckoutTitle so the
        // checkout can target the specific offer tier.
        return new DonationCheckoutRequest
        {
            Username = AccountSummary.Username,
            AccessToken = _classicAccessToken,
            PriceUsd = priceUsd,
            CreditAmount = creditAmount,
            DeliveryMethod = normalizedDelivery,
            PreferredFundingSource = normalizedFundingSource,
            PayPalCompleteUrl = _settings.BackendBaseUrl.TrimEnd('/') + "/paypal/complete/",
            OfferTierId = offer.Id,
            CheckoutTitle = offer.DisplayTitle
        };
    }

    /// <summary>
    /// Mirrors CancelDonationCheckout, but tracks under the special-offer event name and uses a
    /// special-offer log line.
    /// </summary>
    public void CancelSpecialOfferCheckout(string preferredFundingSource)
    {
        var normalizedFundingSource = NormalizeDonationFundingSource(preferredFundingSource);
        AddLog(GetDonationChannelLabel(normalizedFundingSource) + " special offer checkout cancelled.");
        TrackRemoteEvent(
            "special-offer.checkout",
            "cancelled",
            "info",
            GetDonationChannelLabel(normalizedFundingSource) + " special offer checkout cancelled.",
            properties: new (string Key, object? Value)[]
            {
                ("fundingSource", normalizedFundingSource)
            });
        IsOpeningDonationCheckout = false;
        StatusHeadline = "Respawn launcher ready.";
    }

    /// <summary>
    /// Mirrors FailDonationCheckout under the special-offer event name, with an "Offer Failed"
    /// toast title.
    /// </summary>
    public void FailSpecialOfferCheckout(string preferredFundingSource, string message)
    {
        var normalizedFundingSource = NormalizeDonationFundingSource(preferredFundingSource);
        AddLog(GetDonationChannelLabel(normalizedFundingSource) + " special offer checkout failed: " + message);
        TrackRemoteEvent(
            "special-offer.checkout",
            "failed",
            "error",
            message,
            includeRecentLogs: true,
            properties: new (string Key, object? Value)[]
            {
                ("fundingSource", normalizedFundingSource)
            });
        ShowErrorToast(GetDonationChannelLabel(normalizedFundingSource) + " Offer Failed", message, "Assets/Modules/donation.png", null);
        IsOpeningDonationCheckout = false;
        StatusHeadline = "Respawn launcher ready.";
    }

    /// <summary>
    /// Completion goes through the plain donation path, so a finished special-offer checkout is
    /// tracked under the donation checkout event and syncs the same account data.
    /// </summary>
    public async Task CompleteSpecialOfferCheckoutAsync(
        string preferredFundingSource,
        ClassicDonationCheckoutResultSummary? result)
    {
        await CompleteDonationCheckoutAsync(preferredFundingSource, result);
    }

    /// <summary>
    /// Creates a crypto invoice for a special offer and opens it in the shell's default handler.
    /// When the offer can't be checked out, a warning toast is shown instead of returning silently
    /// as the plain crypto path does.
    /// </summary>
    public async Task CreateSpecialOfferCryptoInvoiceAsync(
        ClassicSpecialOfferSummary offer,
        string deliveryMethod)
    {
        if (!CanCheckoutSpecialOffer(offer) || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            ShowWarningToast(
                "Special Offer Preview",
                "Log in and use an active backend offer before opening checkout.",
                "Assets/Modules/donation.png",
                null);
            return;
        }

        // Price and credit are derived the same way as in StartSpecialOfferCheckout, so card,
        // PayPal and crypto charge the same rounded amount for an offer.
        var normalizedDelivery = NormalizeSpecialOfferDeliveryMethod(offer, deliveryMethod);
        var priceUsd = Math.Max(1, (int)Math.Round(offer.PriceUsd, MidpointRounding.AwayFromZero));
        var creditAmount = ResolveSpecialOfferCreditAmount(offer, normalizedDelivery);
        // Records whether this call is the one setting IsBusy. The finally block clears IsBusy
        // only in that case, so an outer operation that was already busy keeps its busy state.
        var ownsBusyState = !IsBusy;

        try
        {
            if (ownsBusyState)
            {
                IsBusy = true;
            }

            IsCreatingDonationInvoice = true;
            StatusHeadline = "Preparing special offer crypto invoice...";
            TrackRemoteEvent(
                "special-offer.crypto",
                "clicked",
                "info",
                "Special offer crypto invoice requested.",
                properties: new (string Key, object? Value)[]
                {
                    ("offerTierId", offer.Id),
                    ("priceUsd", priceUsd),
                    ("deliveryMethod", normalizedDelivery)
                });

            // The service receives the offer id as an extra argument; this is the only difference
            // from the plain crypto invoice call.
            var checkoutUrl = await _classicApiService.CreateCryptoDonationInvoiceAsync(
                _settings,
                _classicAccessToken,
                priceUsd,
                normalizedDelivery,
                offer.Id);
            // UseShellExecute = true makes the returned URL open with the system's default
            // handler. Without it, Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = checkoutUrl,
                UseShellExecute = true
            });

            AddLog($"Opened special offer crypto invoice for ${priceUsd:N0} ({offer.DisplayTitle}).");
            TrackRemoteEvent(
                "special-offer.crypto",
                "completed",
                "info",
                "Special offer crypto invoice opened in the default browser.",
                properties: new (string Key, object? Value)[]
                {
                    ("offerTierId", offer.Id),
                    ("priceUsd", priceUsd),
                    ("deliveryMethod", normalizedDelivery)
                });
            ShowInfoToast(
                "Special Offer Invoice Ready",
                $"Opened a ${priceUsd:N0} invoice for {offer.DisplayTitle}.",
                GetDonationCreditIconSource(normalizedDelivery),
                [BuildToastItemPreview(
                    GetDonationCreditLabel(normalizedDelivery),
                    GetDonationCreditIconSource(normalizedDelivery),
                    creditAmount,
                    0)]);
        }
        catch (Exception ex)
        {
            AddLog("Special offer crypto invoice creation failed: " + ex.Message);
            TrackRemoteFailure(
                "special-offer.crypto",
                ex,
                "Special offer crypto invoice failed.");
            ShowErrorToast("Special Offer Crypto Failed", ex.Message, "Assets/Modules/donation.png", null);
        }
        finally
        {
            // The invoice flag and headline are reset on both success and failure. IsBusy is
            // cleared only if this call set it.
            IsCreatingDonationInvoice = false;
            if (ownsBusyState)
            {
                IsBusy = false;
            }

            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Finishes a card or PayPal checkout from the result the caller got. A null or unsuccessful
    /// result is treated as a cancel. A success is logged, tracked and toasted, and then the
    /// account summary and rewards are refreshed. The finally block clears
    /// IsOpeningDonationCheckout on every path, including the early cancel return.
    /// </summary>
    public async Task CompleteDonationCheckoutAsync(
        string preferredFundingSource,
        ClassicDonationCheckoutResultSummary? result)
    {
        var normalizedFundingSource = NormalizeDonationFundingSource(preferredFundingSource);

        try
        {
            // Routing to CancelDonationCheckout gives a null or failed result the same log,
            // telemetry and headline reset as a user cancel.
            if (result is null || !result.Success)
            {
                CancelDonationCheckout(normalizedFundingSource);
                return;
            }

            StatusHeadline = "Syncing donation delivery...";
            AddLog(result.Message);
            TrackRemoteEvent(
                "donation.checkout",
                "completed",
                "info",
                result.Message,
                properties: new (string Key, object? Value)[]
                {
                    ("fundingSource", normalizedFundingSource),
                    ("paymentChannel", result.PaymentChannel),
                    ("deliveryMethod", result.DeliveryMethod),
                    ("creditAmount", result.CreditAmount),
                    ("priceUsd", result.PriceUsd)
                });
            var donationCreditIconSource = GetDonationCreditIconSource(result.DeliveryMethod);
            var donationCreditLabel = GetDonationCreditLabel(result.DeliveryMethod);
            // When the backend message is blank, the toast builds its own text, such as "1,000
            // <label> added successfully." for a CreditAmount of 1000.
            ShowSuccessToast(
                result.PaymentChannel + " Offering Complete",
                string.IsNullOrWhiteSpace(result.Message)
                    ? $"{result.CreditAmount:N0} {donationCreditLabel} added successfully."
                    : result.Message,
                donationCreditIconSource,
                [BuildToastItemPreview(donationCreditLabel, donationCreditIconSource, Math.Max(1, result.CreditAmount), 0)]);
            // Both refreshes run at the same time, and the method waits for both before the
            // finally block resets the headline.
            await Task.WhenAll(
                SafeRefreshAccountSummaryAsync("Donation checkout", showExpiredSessionToast: true),
                SafeRefreshAccountRewardsAsync("Donation checkout"));
        }
        catch (Exception ex)
        {
            AddLog("Donation checkout sync failed: " + ex.Message);
            TrackRemoteFailure(
                "donation.checkout",
                ex,
                "Donation checkout sync failed.",
                properties: new (string Key, object? Value)[]
                {
                    ("fundingSource", normalizedFundingSource)
                });
            ShowErrorToast("Donation Sync Failed", ex.Message, "Assets/Modules/donation.png", null);
        }
        finally
        {
            IsOpeningDonationCheckout = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Creates a crypto invoice for the selected donation offer and opens it in the shell. Messages
    /// that IsDonationBlockedMessage recognizes are shown as warnings and tracked as "blocked"
    /// events; all other errors are tracked as failures. The busy, invoice and headline state is
    /// restored in the finally block.
    /// </summary>
    private async Task CreateCryptoDonationInvoiceAsync()
    {
        if (!CanCreateCryptoDonation || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        var selectedOffer = SelectedDonationOffer;
        if (selectedOffer is null)
        {
            return;
        }

        // As in the special-offer path, IsBusy is cleared at the end only if this call turned it
        // on.
        var ownsBusyState = !IsBusy;

        try
        {
            if (ownsBusyState)
            {
                IsBusy = true;
            }

            IsCreatingDonationInvoice = true;
            StatusHeadline = "Preparing crypto invoice...";
            TrackRemoteEvent(
                "donation.crypto",
                "clicked",
                "info",
                "Crypto donation invoice requested.",
                properties: new (string Key, object? Value)[]
                {
                    ("priceUsd", selectedOffer.PriceUsd),
                    ("creditAmount", selectedOffer.CreditAmount),
                    ("deliveryMethod", SelectedDonationDeliveryMethod)
                });

            // The selected delivery method is passed to the service. No offer tier id is sent,
            // which separates this invoice from a special-offer invoice.
            var checkoutUrl = await _classicApiService.CreateCryptoDonationInvoiceAsync(
                _settings,
                _classicAccessToken,
                selectedOffer.PriceUsd,
                SelectedDonationDeliveryMethod);
            Process.Start(new ProcessStartInfo
            {
                FileName = checkoutUrl,
                UseShellExecute = true
            });

            AddLog(
                $"Opened crypto invoice for ${selectedOffer.PriceUsd:N0} ({selectedOffer.CreditAmount:N0} {GetDonationCreditLabel(SelectedDonationDeliveryMethod)}).");
            TrackRemoteEvent(
                "donation.crypto",
                "completed",
                "info",
                "Crypto invoice opened in the default browser.",
                properties: new (string Key, object? Value)[]
                {
                    ("priceUsd", selectedOffer.PriceUsd),
                    ("creditAmount", selectedOffer.CreditAmount),
                    ("deliveryMethod", SelectedDonationDeliveryMethod)
                });
            ShowInfoToast(
                "Crypto Invoice Ready",
                $"Opened a ${selectedOffer.PriceUsd:N0} invoice for {selectedOffer.CreditAmount:N0} {GetDonationCreditLabel(SelectedDonationDeliveryMethod)}.",
                GetDonationCreditIconSource(SelectedDonationDeliveryMethod),
                [BuildToastItemPreview(
                    GetDonationCreditLabel(SelectedDonationDeliveryMethod),
                    GetDonationCreditIconSource(SelectedDonationDeliveryMethod),
                    selectedOffer.CreditAmount,
                    0)]);
        }
        catch (Exception ex)
        {
            AddLog("Crypto invoice creation failed: " + ex.Message);
            // A blocked message is an expected outcome, so it goes out as a warning event with
            // recent logs instead of through TrackRemoteFailure.
            if (IsDonationBlockedMessage(ex.Message))
            {
                TrackRemoteEvent(
                    "donation.crypto",
                    "blocked",
                    "warning",
                    ex.Message,
                    includeRecentLogs: true);
                ShowWarningToast("Crypto Donation Blocked", ex.Message, "Assets/Modules/donation.png", null);
            }
            else
            {
                TrackRemoteFailure(
                    "donation.crypto",
                    ex,
                    "Crypto donation invoice failed.");
                ShowErrorToast("Crypto Donation Failed", ex.Message, "Assets/Modules/donation.png", null);
            }
        }
        finally
        {
            IsCreatingDonationInvoice = false;
            if (ownsBusyState)
            {
                IsBusy = false;
            }

            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Moves the amount parsed from DonationGameAmountText to the game through the service and then
    /// refreshes the account summary. The input box is cleared only after the service call
    /// succeeds, so a failed transfer keeps the amount for a retry.
    /// </summary>
    private async Task TransferBloodLumenToGameAsync()
    {
        if (!CanTransferBloodLumenToGame || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        // The parsed amount is read once, so the request, telemetry and toast all use the same
        // number. An amount of zero or less returns before any state changes.
        var amount = ParsedDonationGameAmount;
        if (amount <= 0)
        {
            return;
        }

        var ownsBusyState = !IsBusy;

        try
        {
            if (ownsBusyState)
            {
                IsBusy = true;
            }

            IsTransferringDonationToGame = true;
            StatusHeadline = "Transferring Blood Lumen to the game...";
            TrackRemoteEvent(
                "donation.transfer.game",
                "clicked",
                "info",
                "Game delivery transfer requested.",
                properties: new (string Key, object? Value)[]
                {
                    ("amount", amount)
                });

            var message = await _classicApiService.TransferBloodLumenToGameAsync(
                _settings,
                _classicAccessToken,
                amount);
            // Clearing the text resets the parsed amount, so the same transfer can't be submitted
            // twice by accident.
            DonationGameAmountText = string.Empty;
            AddLog(message);
            TrackRemoteEvent(
                "donation.transfer.game",
                "completed",
                "info",
                message,
                properties: new (string Key, object? Value)[]
                {
                    ("amount", amount)
                });
            ShowSuccessToast(
                "Game Delivery Complete",
                message,
                "Assets/Modules/jaden-icon.png",
                [BuildToastItemPreview("Jadens", "Assets/Modules/jaden-icon.png", amount, 0)]);

            // The summary refresh asks for an expired-session toast, so a session that lapsed
            // during the transfer is reported to the user.
            await SafeRefreshAccountSummaryAsync("Donation transfer", showExpiredSessionToast: true);
        }
        catch (Exception ex)
        {
            AddLog("Game delivery transfer failed: " + ex.Message);
            if (IsDonationBlockedMessage(ex.Message))
            {
                TrackRemoteEvent(
                    "donation.transfer.game",
                    "blocked",
                    "warning",
                    ex.Message,
                    includeRecentLogs: true,
                    properties: new (string Key, object? Value)[]
                    {
                        ("amount", amount)
                    });
                ShowWarningToast("Game Delivery Blocked", ex.Message, "Assets/Modules/jaden-icon.png", null);
            }
            else
            {
                TrackRemoteFailure(
                    "donation.transfer.game",
                    ex,
                    "Game delivery transfer failed.",
                    properties: new (string Key, object? Value)[]
                    {
                        ("amount", amount)
                    });
                ShowErrorToast("Game Delivery Failed", ex.Message, "Assets/Modules/jaden-icon.png", null);
            }
        }
        finally
        {
            IsTransferringDonationToGame = false;
            if (ownsBusyState)
            {
                IsBusy = false;
            }

            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Sends Blood Lumen to another account named by the trimmed recipient text. The guards, busy
    /// handling and blocked-versus-failed split follow the game transfer. The amount and recipient
    /// inputs are both cleared only after success.
    /// </summary>
    private async Task TransferBloodLumenToAccountAsync()
    {
        if (!CanTransferBloodLumenToAccount || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        var amount = ParsedDonationAccountAmount;
        // The recipient is trimmed before the empty check and before use, so "  name " is sent as
        // "name" and whitespace-only input stops here.
        var recipient = DonationRecipientAccount.Trim();
        if (amount <= 0 || string.IsNullOrWhiteSpace(recipient))
        {
            return;
        }

        var ownsBusyState = !IsBusy;

        try
        {
            if (ownsBusyState)
            {
                IsBusy = true;
            }

            IsTransferringDonationToAccount = true;
            StatusHeadline = "Transferring Blood Lumen to " + recipient + "...";
            TrackRemoteEvent(
                "donation.transfer.account",
                "clicked",
                "info",
                "Account transfer requested.",
                properties: new (string Key, object? Value)[]
                {
                    ("amount", amount),
                    ("recipient", recipient)
                });

            var message = await _classicApiService.TransferBloodLumenToAccountAsync(
                _settings,
                _classicAccessToken,
                amount,
                recipient);
            // Both inputs are cleared only on success, so they stay filled for a retry after a
            // failure.
            DonationAccountAmountText = string.Empty;
            DonationRecipientAccount = string.Empty;
            AddLog(message);
            TrackRemoteEvent(
                "donation.transfer.account",
                "completed",
                "info",
                message,
                properties: new (string Key, object? Value)[]
                {
                    ("amount", amount),
                    ("recipient", recipient)
                });
            ShowSuccessToast(
                "Blood Lumen Transferred",
                message,
                "Assets/Modules/courier-icon.png",
                [BuildToastItemPreview("Blood Lumen", "Assets/Modules/blood-lumen.png", amount, 0)]);

            await SafeRefreshAccountSummaryAsync("Donation transfer", showExpiredSessionToast: true);
        }
        catch (Exception ex)
        {
            AddLog("Blood Lumen transfer failed: " + ex.Message);
            if (IsDonationBlockedMessage(ex.Message))
            {
                TrackRemoteEvent(
                    "donation.transfer.account",
                    "blocked",
                    "warning",
                    ex.Message,
                    includeRecentLogs: true,
                    properties: new (string Key, object? Value)[]
                    {
                        ("amount", amount),
                        ("recipient", recipient)
                    });
                ShowWarningToast("Transfer Blocked", ex.Message, "Assets/Modules/courier-icon.png", null);
            }
            else
            {
                TrackRemoteFailure(
                    "donation.transfer.account",
                    ex,
                    "Blood Lumen transfer failed.",
                    properties: new (string Key, object? Value)[]
                    {
                        ("amount", amount),
                        ("recipient", recipient)
                    });
                ShowErrorToast("Transfer Failed", ex.Message, "Assets/Modules/courier-icon.png", null);
            }
        }
        finally
        {
            IsTransferringDonationToAccount = false;
            if (ownsBusyState)
            {
                IsBusy = false;
            }

            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Raises a shop item's requested quantity by one, capped at MaxAmount. A MaxAmount of zero or
    /// less still allows 1: with MaxAmount 0, the cap is Math.Max(1, 0) = 1. At RequestedQuantity 3
    /// with MaxAmount 3, the value stays 3.
    /// </summary>
    private void IncrementShopQuantity(ClassicShopItemSummary? item)
    {
        if (item is null)
        {
            return;
        }

        item.RequestedQuantity = Math.Min(
            Math.Max(1, item.MaxAmount),
            item.RequestedQuantity + 1);
    }

    /// <summary>
    /// Lowers the requested quantity by one with a floor of 1. There is no upper clamp, so a value
    /// above MaxAmount only shrinks by one step.
    /// </summary>
    private void DecrementShopQuantity(ClassicShopItemSummary? item)
    {
        if (item is null)
        {
            return;
        }

        item.RequestedQuantity = Math.Max(
            1,
            item.RequestedQuantity - 1);
    }

    /// <summary>
    /// Steps the amount to match on a market order. Orders flagged CanCancel, and orders with
    /// nothing available, are left unchanged. The cap is the available amount, with a minimum cap
    /// of 1.
    /// </summary>
    private void IncrementMarketMatchQuantity(ClassicMarketOrderSummary? order)
    {
        if (order is null || order.CanCancel || order.AvailableMatchAmount <= 0)
        {
            return;
        }

        order.RequestedMatchAmount = Math.Min(
            Math.Max(1, order.AvailableMatchAmount),
            order.RequestedMatchAmount + 1);
    }

    /// <summary>
    /// Same guard as the increment. The amount goes down by one but never below 1.
    /// </summary>
    private void DecrementMarketMatchQuantity(ClassicMarketOrderSummary? order)
    {
        if (order is null || order.CanCancel || order.AvailableMatchAmount <= 0)
        {
            return;
        }

        order.RequestedMatchAmount = Math.Max(
            1,
            order.RequestedMatchAmount - 1);
    }

    /// <summary>
    /// Applies the picked role and closes the picker. A null pick leaves both the selection and the
    /// picker state as they were.
    /// </summary>
    private void SelectShopRole(ClassicRoleSummary? role)
    {
        if (role is null)
        {
            return;
        }

        SelectedShopRole = role;
        IsShopRolePickerOpen = false;
    }

    /// <summary>
    /// Opens the external vote page for the signed-in account. It refuses while there is no session
    /// or while that site's cooldown is still running. After opening the page it starts watching
    /// for the vote to be confirmed.
    /// </summary>
    private void OpenVoteSource()
    {
        if (!IsAuthenticated || AccountSummary is null)
        {
            AddLog("Vote path blocked because no Classic account session is active.");
            return;
        }

        // A cooldown above zero blocks the open and logs the remaining time. The check happens
        // before any browser launch or telemetry.
        var cooldownRemaining = GetVoteCooldownRemaining("xtremetop100");
        if (cooldownRemaining > TimeSpan.Zero)
        {
            AddLog("xtremetop100 vote cooldown still active for " + FormatDuration(cooldownRemaining) + ".");
            return;
        }

        // The username is escaped with Uri.EscapeDataString, so spaces or symbols in it can't
        // break the postback query parameter.
        var url = $"https://www.xtremetop100.com/in.php?site=YOUR_SITE_ID&postback={Uri.EscapeDataString(AccountSummary.Username)}";
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });

        AddLog("Opened xtremetop100 vote page.");
        TrackRemoteEvent(
            "vote.open",
            "clicked",
            "info",
            "Opened xtremetop100 vote page.",
            properties: new (string Key, object? Value)[]
            {
                ("website", "xtremetop100")
            });
        // The watcher is started fire-and-forget; this method does not await it or observe its
        // result.
        _ = WatchVoteConfirmationAsync();
    }

    /// <summary>
    /// Sets the market mode from a trimmed, lower-cased value. Null, blank and unchanged values are
    /// ignored, so the selection sound plays only when the mode really changes.
    /// </summary>
    private void SelectMarketMode(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
        {
            return;
        }

        var normalized = mode.Trim().ToLowerInvariant();
        if (string.Equals(SelectedMarketMode, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SelectedMarketMode = normalized;
        UiSoundService.Shared.PlayItemSelect();
    }

    /// <summary>
    /// Sends the sell form's fields to the shared order submitter. preserveMode is false, while
    /// MatchMarketOrderAsync passes true.
    /// </summary>
    private async Task SubmitSellOrderAsync()
    {
        await SubmitMarketOrderAsync(
            "sell",
            SellOrderAmount,
            SellOrderPrice,
            SellOrderName,
            SellOrderAnonymous,
            preserveMode: false);
    }

    /// <summary>
    /// Buy counterpart of SubmitSellOrderAsync: it passes the buy form's fields with preserveMode
    /// false.
    /// </summary>
    private async Task SubmitBuyOrderAsync()
    {
        await SubmitMarketOrderAsync(
            "buy",
            BuyOrderAmount,
            BuyOrderPrice,
            BuyOrderName,
            BuyOrderAnonymous,
            preserveMode: false);
    }

    /// <summary>
    /// Cancels one of the user's market orders and then refreshes realm status to reload order
    /// data. Errors are logged and tracked but not toasted.
    /// </summary>
    private async Task CancelMarketOrderAsync(ClassicMarketOrderSummary? order)
    {
        if (order is null || !IsAuthenticated || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        try
        {
            // This method sets IsBusy without first checking whether it was already busy. The
            // finally block clears it in every case.
            IsBusy = true;
            StatusHeadline = $"Canceling order #{order.Id}...";
            TrackRemoteEvent(
                "market.cancel",
                "clicked",
                "info",
                $"Cancel requested for market order {order.Id}.",
                properties: new (string Key, object? Value)[]
                {
                    ("orderId", order.Id),
                    ("type", order.Type)
                });

            var message = await _classicApiService.CancelMarketOrderAsync(_settings, _classicAccessToken, order.Id);
            AddLog(message);
            TrackRemoteEvent(
                "market.cancel",
                "completed",
                "info",
                message,
                properties: new (string Key, object? Value)[]
                {
                    ("orderId", order.Id),
                    ("type", order.Type)
                });
            // The refresh runs only after a successful cancel. If it throws, the catch reports
            // that as a cancel failure.
            await RefreshRealmStatusAsync();
        }
        catch (Exception ex)
        {
            AddLog("Market cancel failed: " + ex.Message);
            TrackRemoteFailure(
                "market.cancel",
                ex,
                $"Market cancel failed for order {order.Id}.",
                properties: new (string Key, object? Value)[]
                {
                    ("orderId", order.Id),
                    ("type", order.Type)
                });
        }
        finally
        {
            IsBusy = false;
            StatusHeadline = "Respawn launcher ready.";
        }
    }

    /// <summary>
    /// Fills part or all of another player's order by submitting the opposite order at that order's
    /// price, with an empty name, not anonymous, and with preserveMode true.
    /// </summary>
    private async Task MatchMarketOrderAsync(ClassicMarketOrderSummary? order)
    {
        if (order is null || order.CanCancel || order.AvailableMatchAmount <= 0)
        {
            return;
        }

        // Matching a sell submits a buy. Any other type, compared case-insensitively, submits a
        // sell.
        var action = string.Equals(order.Type, "sell", StringComparison.OrdinalIgnoreCase)
            ? "buy"
            : "sell";
        // Clamps the requested amount to the range from 1 to the available amount. With 5
        // available, a request of 0 becomes 1 and a request of 9 becomes 5. The clamped value is
        // written back so the stepper shows what was sent.
        var amount = Math.Clamp(order.RequestedMatchAmount, 1, Math.Max(1, order.AvailableMatchAmount));
        order.RequestedMatchAmount = amount;
        await SubmitMarketOrderAsync(
            action,
            amount,
            order.Price,
            string.Empty,
            false,
            preserveMode: true);
    }
}
