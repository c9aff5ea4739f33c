using System.Net.Http;
using System.Text;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using QuaviRia.App.ViewModels;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;

namespace QuaviRia.App;

/// <summary>
/// Hosts the site's checkout page for one purchase. The page finishes on PayPalCompleteUrl, and
/// the JSON that page answers with becomes CheckoutResult: whether a payment went through is the
/// site's answer, never the launcher's.
/// </summary>
public sealed class DonationCheckoutWindow : Window
{
    private readonly DonationCheckoutRequest _request;
    private readonly WebView2 _browser = new();

    public DonationCheckoutWindow(DonationCheckoutRequest request)
    {
        _request = request;
        Title = request.CheckoutTitle ?? RespawnBrand.ProductName;
        Width = 960;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = _browser;
        Loaded += async (_, _) => await OpenCheckoutAsync();
    }

    public ClassicDonationCheckoutResultSummary? CheckoutResult { get; private set; }

    private async Task OpenCheckoutAsync()
    {
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(LauncherRuntimePaths.WebViewUserDataRoot, "Checkout"), null);
        await _browser.EnsureCoreWebView2Async(environment);
        var core = _browser.CoreWebView2;
        core.NavigationCompleted += async (_, e) =>
        {
            if (!e.IsSuccess || !core.Source.StartsWith(_request.PayPalCompleteUrl, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // ExecuteScriptAsync answers with the page text as a JSON string literal.
            var text = JsonConvert.DeserializeObject<string>(await core.ExecuteScriptAsync("document.body.innerText"));
            CheckoutResult = JsonConvert.DeserializeObject<ClassicDonationCheckoutResultSummary>(text ?? string.Empty);
            DialogResult = CheckoutResult is not null;
        };

        // The checkout page sits beside the completion page on the backend; the token goes in a
        // header and the purchase in the form body, so neither appears in the address.
        var checkoutUrl = new Uri(new Uri(_request.PayPalCompleteUrl), "../checkout/").ToString();
        var form = new Dictionary<string, string>
        {
            ["username"] = _request.Username,
            ["price_usd"] = _request.PriceUsd.ToString(),
            ["credit_amount"] = _request.CreditAmount.ToString(),
            ["delivery_method"] = _request.DeliveryMethod,
            ["funding_source"] = _request.PreferredFundingSource,
            ["return_url"] = _request.PayPalCompleteUrl
        };
        if (_request.OfferTierId is { } offerTierId)
        {
            form["offer_tier_id"] = offerTierId.ToString();
        }

        var body = await new FormUrlEncodedContent(form).ReadAsByteArrayAsync();
        core.NavigateWithWebResourceRequest(environment.CreateWebResourceRequest(
            checkoutUrl,
            "POST",
            new MemoryStream(body),
            $"Content-Type: application/x-www-form-urlencoded\r\nAuthorization: Bearer {_request.AccessToken}"));
    }
}
