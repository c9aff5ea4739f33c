/*
 * Wraps the launcher backend's HTTP JSON API. Each public method builds an endpoint URL, mostly
 * from settings.BackendBaseUrl, sends it through SendJsonAsync, SendJsonArrayAsync or
 * SendFormJsonAsync, and maps the loosely typed Newtonsoft JSON reply into Classic* summary
 * models, with defaults for most missing fields. Every call made through those three helpers first
 * passes CheckPreviewRequest, then SendWithDnsFallbackAsync, which retries once on a second
 * HttpClient that resolves host names by DNS-over-HTTPS when the system resolver fails. The
 * HttpClient instances are static and shared by all service instances, and the only per-instance
 * state is the readOnlyPreview flag. Separate static helpers turn raw patch-note text into
 * sections and entries, and ApplyProfileIdentity merges a fetched identity into an account
 * summary.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using Newtonsoft.Json.Linq;

namespace QuaviRia.Core.Services;

public sealed class ClassicApiService
{
    /// <summary>
    /// Primary client for every backend call. It keeps the default HttpClient timeout of 100
    /// seconds and the operating system's resolver. Because it is static, its connection pool is
    /// shared by all ClassicApiService instances.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Used only by SendWithDnsFallbackAsync after a name-resolution failure. Its handler opens
    /// connections through ConnectWithDohAsync, so host names are resolved by AddDohAnswersAsync
    /// instead of the operating system. That callback reads DnsOverHttpsHttpClient only when a
    /// connection is opened, so that field is initialised by then even though it is declared after
    /// this one.
    /// </summary>
    private static readonly HttpClient DnsFallbackHttpClient = CreateDnsFallbackHttpClient();
    /// <summary>
    /// Plain client for the DNS-over-HTTPS queries themselves. Its 6-second timeout bounds each A
    /// or AAAA query, and the two run one after the other, so resolving a host in the fallback path
    /// can take up to about 12 seconds before any connection attempt.
    /// </summary>
    private static readonly HttpClient DnsOverHttpsHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(6)
    };

    /// <summary>
    /// Carries the HTTP status code next to the error text so callers can filter catches on it. It
    /// is thrown only by CheckPreviewRequest and SendJsonAsync, and ApplyPvpScoreProfileDataAsync
    /// uses the code to split a batch after a 500.
    /// </summary>
    private sealed class ClassicApiResponseException(string message, int statusCode)
        : InvalidOperationException(message)
    {
        public int StatusCode { get; } = statusCode;
    }

    /// <summary>
    /// Set once by the constructor. When true, CheckPreviewRequest asks ConnectedPreviewPolicy
    /// about every outgoing request, and GetIdentityProgressAsync switches to a GET without a body.
    /// </summary>
    private readonly bool readOnlyPreview;

    public ClassicApiService(bool readOnlyPreview = false)
    {
        this.readOnlyPreview = readOnlyPreview;
    }

    /// <summary>
    /// Runs before any network I/O in the three Send helpers, so a rejected call never reaches the
    /// server. The allow-list check applies whether or not preview mode is on and reports a
    /// ClassicApiResponseException with status 404. The preview check gets the body already
    /// serialised, so the policy inspects exactly the text that would be sent.
    /// </summary>
    private void CheckPreviewRequest(string url, HttpMethod method, string? bodyJson)
    {
        if (!RespawnBrand.IsAllowedApiUrl(url))
            throw new ClassicApiResponseException(
                "Respawn does not provide this launcher service.",
                404);

        // The policy check needs an absolute URL, because new Uri(url) parses it. Refusals throw a
        // plain InvalidOperationException, so they cannot be told apart from other failures by
        // status code.
        if (readOnlyPreview && !ConnectedPreviewPolicy.Allows(new Uri(url), method, bodyJson))
            throw new InvalidOperationException(
                "Read-only preview: this action is disabled. No purchase, claim or account change was sent.");
    }

    /// <summary>
    /// Posts to the account endpoint with the server profile forced to classic instead of the
    /// selected one, and projects a few fields into an anonymous object. Each value is null when
    /// its JSON path is missing. referralCount prefers the length of account.referral_details,
    /// falls back to account.referrees, and is null when neither is an array.
    /// </summary>
    public async Task<object> GetUtilityPreviewAsync(
        LauncherSettings settings,
        string token,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/",
            HttpMethod.Post,
            null,
            token,
            cancellationToken,
            "classic");

        // connected is always true here because any HTTP failure has already thrown from
        // SendJsonAsync.
        return new
        {
            connected = true,
            username = response["user"]?.Value<string?>("username"),
            bloodLumen = response["stats"]?.Value<double?>("blood_lumen"),
            referralCode = response["account"]?.Value<string?>("referral_code"),
            onlineReferralBonus = response["referral_bonuses"]?["online"]?.Value<double?>("value"),
            voteReferralBonus = response["referral_bonuses"]?["vote"]?.Value<double?>("value"),
            referralCount = (response["account"]?["referral_details"] as JArray)?.Count
                            ?? (response["account"]?["referrees"] as JArray)?.Count
        };
    }

    /// <summary>
    /// Sends the credentials without a bearer token and reads the same reply both for the token and
    /// for the account, so the stats, roles and user blocks of the login reply feed
    /// ParseAccountSummary. Missing blocks only yield defaults.
    /// </summary>
    public async Task<ClassicLoginResult> LoginAsync(
        LauncherSettings settings,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            username,
            password
        };

        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/auth/login/",
            HttpMethod.Post,
            payload,
            bearerToken: null,
            cancellationToken,
            settings.SelectedServerProfileCode);
        var accessToken = response.Value<string>("access");

        // A success status with a missing or blank access value is still a failed login. Throwing
        // here keeps callers from storing an empty token.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException("Classic login did not return an access token.");
        }

        return new ClassicLoginResult
        {
            AccessToken = accessToken,
            Account = ParseAccountSummary(response)
        };
    }

    /// <summary>
    /// Fetches the account with a POST that carries no body. Authentication rests entirely on the
    /// bearer token, and the reply is parsed by the same ParseAccountSummary used at login.
    /// </summary>
    public async Task<ClassicAccountSummary> GetAccountSummaryAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/",
            HttpMethod.Post,
            body: null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return ParseAccountSummary(response);
    }

    /// <summary>
    /// Convenience overload that forwards settings.SelectedServerProfileCode to the overload below.
    /// </summary>
    public async Task<int> GetDisplayedOnlineUsersAsync(
        LauncherSettings settings,
        CancellationToken cancellationToken = default)
    {
        return await GetDisplayedOnlineUsersAsync(
            settings,
            settings.SelectedServerProfileCode,
            cancellationToken);
    }

    public Task<int> GetDisplayedOnlineUsersAsync(
        LauncherSettings settings,
        string serverProfileCode,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(0);
    }

    public Task SendLauncherDiagnosticsAsync(
        LauncherSettings settings,
        string accessToken,
        LauncherDiagnosticsUploadRequest request,
        CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// News comes from RespawnBrand.LauncherNewsUrl, not from settings.BackendBaseUrl. No profile
    /// code is passed, so the X-Lumen-Server header goes out as classic.
    /// </summary>
    public async Task<IReadOnlyList<ClassicPatchNoteSummary>> GetPatchNotesAsync(
        LauncherSettings settings,
        int limit = 1,
        int offset = 0,
        CancellationToken cancellationToken = default)
    {
        return await GetRespawnNewsAsync(limit, offset, cancellationToken);
    }

    /// <summary>
    /// Pages on the client: it asks the server for limit plus offset rows, clamped to 1..50, then
    /// skips and takes locally. A negative offset counts as 0 both in the request and in Skip. A
    /// limit of 0 or less still requests one row but returns none.
    /// </summary>
    private async Task<IReadOnlyList<ClassicPatchNoteSummary>> GetRespawnNewsAsync(
        int limit,
        int offset,
        CancellationToken cancellationToken)
    {
        // Example: limit 3 with offset 5 requests 8 rows, skips 5 and returns rows 6 to 8. Limit
        // 40 with offset 20 requests only 50 rows, so at most 30 come back.
        var url = $"{RespawnBrand.LauncherNewsUrl}?kind=all&limit={Math.Clamp(limit + Math.Max(0, offset), 1, 50)}";
        var response = await SendJsonAsync(url, HttpMethod.Get, null, null, cancellationToken);
        // A missing or non-array data field yields an empty list instead of an error.
        var data = response["data"] as JArray ?? [];
        // Each row keeps the server text with fixed fallbacks. A published_at without an offset is
        // read as UTC, converted to local time and formatted as day, abbreviated month and year in
        // the invariant culture, or left empty when it does not parse. Body line endings are
        // unified to \n before trimming.
        return data
            .Skip(Math.Max(0, offset))
            .Take(Math.Max(0, limit))
            .Select(row => new ClassicPatchNoteSummary
            {
                Kind = row.Value<string>("kind") ?? "news",
                Title = row.Value<string>("title") ?? "News",
                Subtitle = row.Value<string>("subtitle") ?? string.Empty,
                PublishedAtText = DateTimeOffset.TryParse(
                    row.Value<string>("published_at"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out var publishedAt)
                    ? publishedAt.LocalDateTime.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
                    : string.Empty,
                Body = (row.Value<string>("body") ?? string.Empty)
                    .Replace("\r\n", "\n")
                    .Trim(),
                Status = string.Empty,
                Url = row.Value<string>("url") ?? string.Empty
            })
            .ToList();
    }

    public async Task<ClassicProfileIdentitySummary?> GetProfileIdentityAsync(
        LauncherSettings settings,
        string username,
        CancellationToken cancellationToken = default)
    {
        // A blank username returns null without sending any request.
        if (string.IsNullOrWhiteSpace(username))
        {
            return null;
        }

        // The trimmed name is URL-escaped into the query string, and the call is sent without a
        // token.
        var encodedUsername = Uri.EscapeDataString(username.Trim());
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/discord/user-data/?username={encodedUsername}",
            HttpMethod.Get,
            null,
            null,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // The reply may wrap the profile in data and in discord_profile. Each level falls back to
        // its parent object when the wrapper is absent, so a flat reply such as
        // {"verified":true,...} and a nested {"data":{"discord_profile":{...}}} reach the same
        // fields.
        var data = response["data"] as JObject ?? response;
        var discordProfile = data["discord_profile"] as JObject ?? data;
        var discordUserInfo = discordProfile["discord_user_info"] as JObject;
        // The display name tries discord_username, then discord_user_info.global_name, then
        // discord_user_info.username. Verified is false when the flag is missing, and the border
        // text is trimmed.
        return new ClassicProfileIdentitySummary
        {
            Verified = discordProfile.Value<bool?>("verified") ?? false,
            DiscordId = discordProfile.Value<string?>("discord_id"),
            DiscordUsername = discordProfile.Value<string?>("discord_username")
                              ?? discordUserInfo?.Value<string?>("global_name")
                              ?? discordUserInfo?.Value<string?>("username"),
            DiscordAvatarUrl = discordProfile.Value<string?>("discord_avatar_url"),
            SelectedBorder = discordProfile.Value<string?>("selected_border")?.Trim(),
            SelectedPicture = discordProfile.Value<string?>("selected_picture"),
            ProfileImageBase64 = discordProfile.Value<string?>("profile_image_base64")
        };
    }

    /// <summary>
    /// Uses the shared simple-verify endpoint with intent select_picture. The token is optional,
    /// and no Authorization header is added when it is null or blank.
    /// </summary>
    public async Task<string?> UpdateSelectedPictureAsync(
        LauncherSettings settings,
        string username,
        string selectedPicture,
        string? accessToken = null,
        CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            intent = "select_picture",
            username,
            selected_picture = selectedPicture
        };

        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/discord/simple-verify/",
            HttpMethod.Post,
            payload,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);
        // Returns the server's echo of selected_picture, or the requested value when the reply
        // does not echo it, so a success reply with an empty body still gives the caller a value.
        return response.Value<string?>("selected_picture") ?? selectedPicture;
    }

    /// <summary>
    /// Same flow as UpdateSelectedPictureAsync with intent select_border; the echoed
    /// selected_border wins over the requested one.
    /// </summary>
    public async Task<string?> UpdateSelectedBorderAsync(
        LauncherSettings settings,
        string username,
        string selectedBorder,
        string? accessToken = null,
        CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            intent = "select_border",
            username,
            selected_border = selectedBorder
        };

        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/discord/simple-verify/",
            HttpMethod.Post,
            payload,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);
        return response.Value<string?>("selected_border") ?? selectedBorder;
    }

    /// <summary>
    /// Loads the whole shop list and shapes it locally. Rows without a positive id are dropped,
    /// then the rest are ordered by category and sub-category, both case-insensitive, and by
    /// ascending price. Icon URLs come from the nested item.db_id, and a missing db_id gives an
    /// empty URL.
    /// </summary>
    public async Task<IReadOnlyList<ClassicShopItemSummary>> GetShopItemsAsync(
        LauncherSettings settings,
        string accessToken,
        int limit = 0,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonArrayAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/shop/item/",
            HttpMethod.Get,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // MaxAmount never drops below 1, so a 0 or missing max_amount still allows one unit.
        // RequestedQuantity starts at 1 for every item.
        var items = response
            .Select(item => new ClassicShopItemSummary
            {
                Id = item.Value<int?>("id") ?? 0,
                Name = item["item"]?.Value<string?>("name") ?? "Unknown Item",
                ItemDbId = item["item"]?.Value<int?>("db_id") ?? 0,
                IconUrl = BuildItemIconUrl(item["item"]?.Value<int?>("db_id") ?? 0),
                Category = item.Value<string?>("category") ?? "General",
                SubCategory = item.Value<string?>("sub_category") ?? string.Empty,
                Currency = item.Value<string?>("coin") ?? "lumen",
                Amount = item.Value<int?>("amount") ?? 0,
                Price = item.Value<int?>("price") ?? 0,
                MaxAmount = Math.Max(1, item.Value<int?>("max_amount") ?? 1),
                RequestedQuantity = 1
            })
            .Where(item => item.Id > 0)
            .OrderBy(item => item.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.SubCategory, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Price)
            .ToList();

        // A limit of 0 or less means no limit, and a limit at or above the count returns the
        // sorted list itself without copying. Example: 12 items with limit 5 give the first 5
        // after sorting.
        if (limit <= 0 || limit >= items.Count)
        {
            return items;
        }

        return items.Take(limit).ToList();
    }

    /// <summary>
    /// roleId is sent as char_id, and quantity is passed through unchanged.
    /// </summary>
    public async Task<string> PurchaseShopItemAsync(
        LauncherSettings settings,
        string accessToken,
        int itemId,
        int quantity,
        int roleId,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/shop/item/buy/",
            HttpMethod.Post,
            new
            {
                item = itemId,
                quantity,
                char_id = roleId
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // The result text is details, then message, then a fixed text, so a success reply without
        // either field still yields a message.
        return response.Value<string?>("details")
               ?? response.Value<string?>("message")
               ?? "Item sent to in-game mail.";
    }

    /// <summary>
    /// Lotteries and their reward lists both drop entries without a positive id. Rewards go through
    /// ParseLotteryReward, which accepts several spellings for the id and quantity keys.
    /// </summary>
    public async Task<IReadOnlyList<ClassicLotterySummary>> GetLotteriesAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonArrayAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/shop/lottery/",
            HttpMethod.Get,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return response
            .Select(token => new ClassicLotterySummary
            {
                Id = token.Value<int?>("id") ?? 0,
                Name = token.Value<string?>("name") ?? "Sacred Lottery",
                Type = token.Value<string?>("type") ?? "spinner",
                Coin = token.Value<string?>("coin") ?? "lumen",
                Rarity = token.Value<string?>("rarity") ?? "Rare",
                Description = token.Value<string?>("description") ?? string.Empty,
                Price = token.Value<int?>("price") ?? 0,
                Items = (token["items"] as JArray ?? [])
                    .Select(ParseLotteryReward)
                    .Where(item => item.Id > 0)
                    .ToList()
            })
            .Where(lottery => lottery.Id > 0)
            .ToList();
    }

    public async Task<ClassicLotterySpinResultSummary> BuyLotteryAsync(
        LauncherSettings settings,
        string accessToken,
        int lotteryId,
        int amount,
        CancellationToken cancellationToken = default)
    {
        // amount is clamped to 1..50 before sending, so 0 becomes 1 and 120 becomes 50.
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/shop/lottery/buy/",
            HttpMethod.Post,
            new
            {
                lottery_id = lotteryId,
                amount = Math.Clamp(amount, 1, 50)
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // The reply may carry a single winning item, a list of items, or both. The winner is
        // parsed on its own so it can be placed at the front of the list.
        var winningItem = response["item"] as JObject;
        var winningReward = winningItem is not null ? ParseLotteryReward(winningItem) : null;
        var items = (response["items"] as JArray ?? [])
            .Select(ParseLotteryReward)
            .Where(item => item.Id > 0)
            .ToList();

        // The winner is prepended only when no listed reward has both its id and its quantity.
        // Example: winner {id 5, quantity 2} with list [{5, 1}] is inserted, while with list [{5,
        // 2}] it is already present and is not duplicated.
        if (winningReward is not null
            && items.All(item => item.Id != winningReward.Id || item.Quantity != winningReward.Quantity))
        {
            items.Insert(0, winningReward);
        }

        // A success status with neither a winner nor any listed reward is treated as a failed
        // purchase, using the server's details or message text when present.
        if (winningReward is null && items.Count == 0)
        {
            throw new InvalidOperationException(
                response.Value<string?>("details")
                ?? response.Value<string?>("message")
                ?? "Lottery purchase failed.");
        }

        // WinningItem falls back to the first listed reward when no separate winner was sent.
        return new ClassicLotterySpinResultSummary
        {
            Message = response.Value<string?>("details")
                      ?? response.Value<string?>("message")
                      ?? "Lottery purchase completed.",
            WinningItem = winningReward ?? items.FirstOrDefault(),
            Items = items
        };
    }

    /// <summary>
    /// amountUsd below 1 is raised to 1, a blank delivery method becomes in-website, and
    /// offer_tier_id is serialised as JSON null when not given, since Newtonsoft includes null
    /// members by default.
    /// </summary>
    public async Task<string> CreateCryptoDonationInvoiceAsync(
        LauncherSettings settings,
        string accessToken,
        int amountUsd,
        string deliveryMethod,
        int? offerTierId = null,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/donation/invoice/",
            HttpMethod.Post,
            new
            {
                amount = Math.Max(1, amountUsd),
                delivery_method = string.IsNullOrWhiteSpace(deliveryMethod) ? "in-website" : deliveryMethod.Trim(),
                offer_tier_id = offerTierId
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        var invoiceUrl = response.Value<string?>("invoice_url");
        // A non-blank invoice_url is the only success signal. Without it the method throws with
        // the server's details text, or a fixed message.
        if (string.IsNullOrWhiteSpace(invoiceUrl))
        {
            throw new InvalidOperationException(
                response.Value<string?>("details") ?? "Failed to create crypto invoice.");
        }

        return invoiceUrl;
    }

    /// <summary>
    /// Merges two reply shapes: a single offer object and an offers array. The single offer is
    /// added first. A listed offer is added only when it has a positive id not already present, so
    /// an offer that appears in both places is listed once.
    /// </summary>
    public async Task<IReadOnlyList<ClassicSpecialOfferSummary>> GetCurrentSpecialOffersAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/special-offers/current/",
            HttpMethod.Get,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        var offers = new List<ClassicSpecialOfferSummary>();
        if (response["offer"] is JObject offerToken)
        {
            offers.Add(ParseSpecialOffer(offerToken));
        }

        foreach (var listedOfferToken in (response["offers"] as JArray ?? []).OfType<JObject>())
        {
            var offer = ParseSpecialOffer(listedOfferToken);
            if (offer.Id > 0 && offers.All(existing => existing.Id != offer.Id))
            {
                offers.Add(offer);
            }
        }

        // Offers without a positive id, including a single offer that had none, are removed here.
        // The rest are ordered by DisplayOrder, which defaults to 1, then by id.
        return offers
            .Where(offer => offer.Id > 0)
            .OrderBy(offer => offer.DisplayOrder)
            .ThenBy(offer => offer.Id)
            .ToList();
    }

    /// <summary>
    /// Only object entries of events are parsed, and events without a positive id are dropped.
    /// </summary>
    public async Task<IReadOnlyList<ClassicLoginPopupEventSummary>> GetActivePopupEventsAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/popup-events/",
            HttpMethod.Get,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        var items = response["events"] as JArray ?? [];
        return items.OfType<JObject>()
            .Select(ParseLoginPopupEvent)
            .Where(popupEvent => popupEvent.Id > 0)
            .ToList();
    }

    /// <summary>
    /// An eventId below 1 is raised to 1 in the path, so 0 posts a claim for event 1. The reply
    /// body is ignored; a non-success status throws from SendJsonAsync.
    /// </summary>
    public async Task ClaimPopupEventAsync(
        LauncherSettings settings,
        string accessToken,
        int eventId,
        CancellationToken cancellationToken = default)
    {
        await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/popup-events/{Math.Max(1, eventId)}/claim/",
            HttpMethod.Post,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);
    }

    /// <summary>
    /// An amount below 1 is sent as 1, and the recipient name is trimmed, so recipientAccount must
    /// not be null.
    /// </summary>
    public async Task<string> TransferBloodLumenToAccountAsync(
        LauncherSettings settings,
        string accessToken,
        int amount,
        string recipientAccount,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/blood_lumen/deposit/account/",
            HttpMethod.Post,
            new
            {
                amount = Math.Max(1, amount),
                account_name = recipientAccount.Trim()
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return response.Value<string?>("details")
               ?? response.Value<string?>("message")
               ?? "Blood Lumen transferred successfully.";
    }

    /// <summary>
    /// Moves Blood Lumen into the game with the same floor of 1 on the amount; the message falls
    /// back in the same order as the account transfer.
    /// </summary>
    public async Task<string> TransferBloodLumenToGameAsync(
        LauncherSettings settings,
        string accessToken,
        int amount,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/blood_lumen/deposit/game/",
            HttpMethod.Post,
            new
            {
                amount = Math.Max(1, amount)
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return response.Value<string?>("details")
               ?? response.Value<string?>("message")
               ?? "Blood Lumen transferred to the game successfully.";
    }

    /// <summary>
    /// Any error key in the reply makes this return null instead of throwing. Even {"error": null}
    /// counts, because the indexer returns a JSON null value for a present key, not a C# null.
    /// </summary>
    public async Task<ClassicBattlePassSummary?> GetBattlePassSummaryAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/battle-pass/status/",
            HttpMethod.Get,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        if (response["error"] is not null)
        {
            return null;
        }

        return ParseBattlePassSummary(response);
    }

    /// <summary>
    /// xpPerLevel defaults to 640 when absent and matters only for rewards without their own
    /// xpRequired. Example: level 3 without xpRequired needs (3 - 1) * 640 = 1280 XP, and level 1
    /// needs 0.
    /// </summary>
    public async Task<IReadOnlyList<ClassicBattlePassRewardSummary>> GetBattlePassRewardsAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/battle-pass/rewards/",
            HttpMethod.Get,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        var rewards = response["rewards"] as JArray ?? [];
        var xpPerLevel = response.Value<int?>("xpPerLevel") ?? 640;
        return rewards
            .Select(reward =>
            {
                var level = reward.Value<int?>("level") ?? 0;
                var items = reward["items"] as JArray ?? [];
                // IsPremium comes from parity alone: odd levels are premium and even levels are
                // not. Reward items without a positive id are dropped, their icons come from the
                // item id, and levels of 0 or less are dropped before sorting by level.
                return new ClassicBattlePassRewardSummary
                {
                    Level = level,
                    IsPremium = level % 2 != 0,
                    XpRequired = reward.Value<int?>("xpRequired") ?? Math.Max(0, level - 1) * xpPerLevel,
                    Items = items
                        .Select(item => new ClassicBattlePassRewardItemSummary
                        {
                            Id = item.Value<int?>("id") ?? 0,
                            Name = item.Value<string?>("name") ?? $"Item {item.Value<int?>("id") ?? 0}",
                            Amount = item.Value<int?>("amount") ?? 0,
                            IconUrl = BuildItemIconUrl(item.Value<int?>("id") ?? 0)
                        })
                        .Where(item => item.Id > 0)
                        .ToList()
                };
            })
            .Where(reward => reward.Level > 0)
            .OrderBy(reward => reward.Level)
            .ToList();
    }

    /// <summary>
    /// A quantity below 1 is sent as 1.
    /// </summary>
    public async Task<ClassicBattlePassSummary?> PurchaseBattlePassXpAsync(
        LauncherSettings settings,
        string accessToken,
        int quantity = 1,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/battle-pass/purchase-xp/",
            HttpMethod.Post,
            new
            {
                quantity = Math.Max(1, quantity)
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // An error key throws with its text, or the fixed message when that text is JSON null.
        // Otherwise the nested status block is parsed when present, else the whole reply.
        if (response["error"] is not null)
        {
            throw new InvalidOperationException(response.Value<string?>("error")
                                                ?? "Battle Pass XP purchase failed.");
        }

        return ParseBattlePassSummary(response["status"] as JObject ?? response);
    }

    /// <summary>
    /// level is sent as given. When the error value is null the fallback text names it, for example
    /// "Battle Pass reward claim failed for level 4."
    /// </summary>
    public async Task<ClassicBattlePassSummary?> ClaimBattlePassRewardAsync(
        LauncherSettings settings,
        string accessToken,
        int level,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/battle-pass/claim/",
            HttpMethod.Post,
            new
            {
                level
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        if (response["error"] is not null)
        {
            throw new InvalidOperationException(response.Value<string?>("error")
                                                ?? $"Battle Pass reward claim failed for level {level}.");
        }

        return ParseBattlePassSummary(response["status"] as JObject ?? response);
    }

    /// <summary>
    /// Posts an empty JSON object rather than no body.
    /// </summary>
    public async Task<ClassicBattlePassClaimAllResult?> ClaimAllBattlePassRewardsAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/battle-pass/claim-all/",
            HttpMethod.Post,
            new { },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        if (response["error"] is not null)
        {
            throw new InvalidOperationException(response.Value<string?>("error")
                                                ?? "Battle Pass reward claim failed.");
        }

        // claimedLevels are returned in ascending order. Status is parsed from the nested status
        // block, or from the whole reply, as in the single-level claim.
        return new ClassicBattlePassClaimAllResult
        {
            ClaimedCount = response.Value<int?>("claimedCount") ?? 0,
            ClaimedLevels = (response["claimedLevels"] as JArray ?? [])
                .Values<int>()
                .OrderBy(level => level)
                .ToList(),
            Message = response.Value<string?>("message") ?? string.Empty,
            Status = ParseBattlePassSummary(response["status"] as JObject ?? response)
        };
    }

    /// <summary>
    /// Returns null when the reply has an error key. Day flags default to false, days without a
    /// positive number are dropped, and the rest are sorted by day, so the FirstOrDefault searches
    /// below find the earliest matching day.
    /// </summary>
    public async Task<ClassicDailyRewardsSummary?> GetDailyRewardsSummaryAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/daily-rewards/",
            HttpMethod.Get,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        if (response["error"] is not null)
        {
            return null;
        }

        var rewards = (response["rewards"] as JArray ?? [])
            .Select(reward =>
            {
                var day = reward.Value<int?>("day") ?? 0;
                var items = reward["items"] as JArray ?? [];
                return new ClassicDailyRewardDaySummary
                {
                    Day = day,
                    CalendarDateText = FormatIsoDate(reward.Value<string?>("calendar_date")),
                    Claimed = reward.Value<bool?>("claimed") ?? false,
                    Claimable = reward.Value<bool?>("claimable") ?? false,
                    IsPast = reward.Value<bool?>("is_past") ?? false,
                    IsToday = reward.Value<bool?>("is_today") ?? false,
                    IsFuture = reward.Value<bool?>("is_future") ?? false,
                    IsSpecial = reward.Value<bool?>("special") ?? false,
                    IsGrandFinale = reward.Value<bool?>("grand_finale") ?? false,
                    CatchUpCost = reward.Value<int?>("catch_up_cost") ?? 0,
                    Items = items
                        .Select(item =>
                        {
                            // An item name falls back from name to item_name to a generated label
                            // such as "Item 42"; items without a positive id are dropped.
                            var itemId = item.Value<int?>("id") ?? 0;
                            return new ClassicDailyRewardItemSummary
                            {
                                Id = itemId,
                                Name = item.Value<string?>("name") ?? item.Value<string?>("item_name") ?? $"Item {itemId}",
                                Amount = item.Value<int?>("amount") ?? 0,
                                IconUrl = BuildItemIconUrl(itemId)
                            };
                        })
                        .Where(item => item.Id > 0)
                        .ToList()
                };
            })
            .Where(reward => reward.Day > 0)
            .OrderBy(reward => reward.Day)
            .ToList();

        // The earliest claimable day wins. Only when no day is claimable does the earliest past
        // unclaimed day produce a catch-up message.
        var nextAvailableReward = rewards.FirstOrDefault(reward => reward.Claimable);
        var nextMissedReward = rewards.FirstOrDefault(reward => reward.IsPast && !reward.Claimed);

        var nextRewardText = "No reward ready yet.";
        if (nextAvailableReward is not null)
        {
            nextRewardText = $"Day {nextAvailableReward.Day}: reward ready to claim.";
        }
        else if (nextMissedReward is not null)
        {
            // The shown cost is at least 1 and uses N0 grouping in the current culture, for
            // example 2500 reads as 2,500 in an English culture, and a missing cost reads as 1.
            nextRewardText =
                $"Day {nextMissedReward.Day}: catch up for {Math.Max(1, nextMissedReward.CatchUpCost):N0} Blood Lumen.";
        }

        // TotalDays falls back to the larger of 28 and the number of parsed days.
        // HasClaimableToday is true when any day is claimable, not only the current one.
        return new ClassicDailyRewardsSummary
        {
            CurrentDay = response.Value<int?>("current_day") ?? 0,
            TotalDays = response.Value<int?>("total_days") ?? Math.Max(28, rewards.Count),
            StreakCount = response.Value<int?>("streak_count") ?? 0,
            MissedDays = response.Value<int?>("missed_days") ?? 0,
            TotalCatchUpCost = response.Value<int?>("total_catch_up_cost") ?? 0,
            HasClaimableToday = nextAvailableReward is not null,
            LastClaimDateText = FormatIsoDate(response.Value<string?>("last_claim_date")),
            NextRewardText = nextRewardText,
            Rewards = rewards
        };
    }

    /// <summary>
    /// Fails when the reply has an error key or success is explicitly false; a missing success flag
    /// counts as success.
    /// </summary>
    public async Task<ClassicDailyRewardsSummary?> ClaimDailyRewardAsync(
        LauncherSettings settings,
        string accessToken,
        int day,
        bool catchUp,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/daily-rewards/claim/",
            HttpMethod.Post,
            new
            {
                day,
                catch_up = catchUp
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        if (response["error"] is not null || response.Value<bool?>("success") == false)
        {
            throw new InvalidOperationException(
                response.Value<string?>("error") ?? $"Daily reward action failed for day {day}.");
        }

        // On success a second request returns the refreshed summary, which is null if that reply
        // has an error key.
        return await GetDailyRewardsSummaryAsync(settings, accessToken, cancellationToken);
    }

    /// <summary>
    /// Quests without a key are dropped by ParseDailyQuests.
    /// </summary>
    public async Task<IReadOnlyList<ClassicDailyQuestSummary>> GetDailyQuestsAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/daily-quests/",
            HttpMethod.Get,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        var quests = response["quests"] as JArray ?? [];
        return ParseDailyQuests(quests);
    }

    /// <summary>
    /// Fails under the same rule as the daily reward claim.
    /// </summary>
    public async Task<string> ClaimDailyQuestAsync(
        LauncherSettings settings,
        string accessToken,
        string key,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/daily-quests/claim/",
            HttpMethod.Post,
            new
            {
                key
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        if (response["error"] is not null || response.Value<bool?>("success") == false)
        {
            throw new InvalidOperationException(
                response.Value<string?>("error") ?? $"Daily quest claim failed for {key}.");
        }

        var reward = response["reward"] as JObject;
        var amount = reward?.Value<int?>("amount") ?? 0;
        var currency = reward?.Value<string?>("currency") ?? "lumen";
        // The text reports the reward amount, with negatives shown as 0, and the currency, which
        // defaults to lumen when the reward block is missing.
        return $"Claimed {Math.Max(0, amount):N0} {currency} from daily quest.";
    }

    /// <summary>
    /// Returns null on an error key. Missing counters default to 0, except MaxSpinsPerDay, which
    /// defaults to 1, and LuckyMeterMax, which defaults to 100.
    /// </summary>
    public async Task<ClassicWheelSummary?> GetWheelSummaryAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/wheel/status/",
            HttpMethod.Get,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        if (response["error"] is not null)
        {
            return null;
        }

        return new ClassicWheelSummary
        {
            CanSpin = response.Value<bool?>("canSpin") ?? false,
            SpinsToday = response.Value<int?>("spinsToday") ?? 0,
            MaxSpinsPerDay = response.Value<int?>("maxSpinsPerDay") ?? 1,
            Streak = response.Value<int?>("streak") ?? 0,
            LuckyMeter = response.Value<int?>("luckyMeter") ?? 0,
            LuckyMeterMax = response.Value<int?>("luckyMeterMax") ?? 100,
            LastSpinDateText = FormatIsoDate(response.Value<string?>("lastSpinDate")),
            TotalSpins = response.Value<int?>("totalSpins") ?? 0
        };
    }

    /// <summary>
    /// Sent without a token. DisplayOrder is the item's index in the server array before filtering,
    /// so it follows the server's order but can skip numbers where entries without item_db_id were
    /// removed.
    /// </summary>
    public async Task<IReadOnlyList<ClassicWheelSegmentSummary>> GetWheelItemsAsync(
        LauncherSettings settings,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonArrayAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/wheel/items/",
            HttpMethod.Get,
            null,
            bearerToken: null,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return response
            .Select((item, index) =>
            {
                var dbId = item.Value<int?>("item_db_id") ?? 0;
                return new ClassicWheelSegmentSummary
                {
                    ItemId = dbId,
                    Name = item.Value<string?>("item_name") ?? $"Item {dbId}",
                    Amount = item.Value<int?>("amount") ?? 0,
                    IconUrl = BuildItemIconUrl(dbId),
                    Color = item.Value<string?>("color") ?? string.Empty,
                    Weight = item.Value<int?>("weight") ?? 0,
                    IsJackpot = item.Value<bool?>("is_jackpot") ?? false,
                    DisplayOrder = index
                };
            })
            .Where(item => item.ItemId > 0)
            .ToList();
    }

    /// <summary>
    /// Posts an empty JSON object and fails on an error key or an explicit success of false.
    /// </summary>
    public async Task<ClassicWheelSpinResultSummary> SpinWheelAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/wheel/spin/",
            HttpMethod.Post,
            new { },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        if (response["error"] is not null || response.Value<bool?>("success") == false)
        {
            throw new InvalidOperationException(response.Value<string?>("error") ?? "Wheel spin failed.");
        }

        // Missing reward fields give item id 0, an empty icon URL and the name "Item 0".
        var reward = response["reward"] as JObject;
        var rewardItemId = reward?.Value<int?>("item_id") ?? 0;
        return new ClassicWheelSpinResultSummary
        {
            RewardItemId = rewardItemId,
            RewardAmount = reward?.Value<int?>("amount") ?? 0,
            RewardName = reward?.Value<string?>("name") ?? $"Item {rewardItemId}",
            RewardIconUrl = BuildItemIconUrl(rewardItemId),
            NewStreak = response.Value<int?>("newStreak") ?? 0,
            NewLuckyMeter = response.Value<int?>("newLuckyMeter") ?? 0,
            SpinsToday = response.Value<int?>("spinsToday") ?? 0,
            WasJackpot = response.Value<bool?>("wasJackpot") ?? false
        };
    }

    /// <summary>
    /// Uses a POST without a body and expects a top-level JSON array.
    /// </summary>
    public async Task<IReadOnlyList<ClassicAccountRewardSummary>> GetAccountRewardsAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonArrayAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/rewards/",
            HttpMethod.Post,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return response
            .Select(reward =>
            {
                // A missing or non-object condition becomes an empty object, so ConditionKey and
                // ConditionValue take their defaults instead of throwing.
                var condition = reward["condition"] as JObject ?? [];
                var items = reward["items"] as JArray ?? [];
                return new ClassicAccountRewardSummary
                {
                    Id = reward.Value<int?>("id") ?? 0,
                    Name = reward.Value<string?>("name") ?? "Reward",
                    ConditionKey = condition.Value<string?>("key") ?? string.Empty,
                    ConditionValue = condition.Value<int?>("value") ?? 0,
                    Claimed = reward.Value<bool?>("claimed") ?? false,
                    Items = items
                        .Select(item =>
                        {
                            var itemId = item.Value<int?>("id") ?? 0;
                            return new ClassicAccountRewardItemSummary
                            {
                                Id = itemId,
                                Name = item.Value<string?>("name") ?? $"Item {itemId}",
                                Amount = item.Value<int?>("amount") ?? 0,
                                IconUrl = itemId > 0 ? BuildItemIconUrl(itemId) : string.Empty
                            };
                        })
                        .Where(item => item.Id > 0)
                        .ToList()
                };
            })
            .Where(reward => reward.Id > 0)
            .ToList();
    }

    public async Task<IReadOnlyList<ClassicStashItemSummary>> GetStashItemsAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/stash/items/",
            HttpMethod.Get,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // Entries without a positive stash id are dropped after parsing.
        return (response["stash_items"] as JArray ?? [])
            .Select(ParseStashItem)
            .Where(item => item.Id > 0)
            .ToList();
    }

    /// <summary>
    /// Autostack, stack and split all return ParseStashMutationSummary, which reads the updated
    /// stash from the data array of the reply.
    /// </summary>
    public async Task<ClassicStashMutationSummary> AutoStackStashItemsAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/stash/items/autostack/",
            HttpMethod.Post,
            null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return ParseStashMutationSummary(response);
    }

    /// <summary>
    /// itemIds is serialised as a JSON array under ids.
    /// </summary>
    public async Task<ClassicStashMutationSummary> StackStashItemsAsync(
        LauncherSettings settings,
        string accessToken,
        IReadOnlyCollection<int> itemIds,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/stash/items/stack/",
            HttpMethod.Post,
            new { ids = itemIds },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return ParseStashMutationSummary(response);
    }

    public async Task<ClassicStashMutationSummary> SplitStashItemsAsync(
        LauncherSettings settings,
        string accessToken,
        IReadOnlyCollection<int> itemIds,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/stash/items/split/",
            HttpMethod.Post,
            new { ids = itemIds },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return ParseStashMutationSummary(response);
    }

    public async Task<string> DeleteStashItemAsync(
        LauncherSettings settings,
        string accessToken,
        int itemId,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/stash/delete/",
            HttpMethod.Post,
            new { id = itemId },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // The result text is details, then message, then a fixed text.
        return response.Value<string?>("details")
               ?? response.Value<string?>("message")
               ?? "Item deleted from stash.";
    }

    /// <summary>
    /// The stash id goes out as wh_item_id and roleId as char_id.
    /// </summary>
    public async Task<string> SendStashItemToRoleAsync(
        LauncherSettings settings,
        string accessToken,
        int itemId,
        int roleId,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/stash/claim/",
            HttpMethod.Post,
            new
            {
                wh_item_id = itemId,
                char_id = roleId
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return response.Value<string?>("details")
               ?? response.Value<string?>("message")
               ?? "Item sent to character.";
    }

    public async Task<string> ClaimAccountRewardAsync(
        LauncherSettings settings,
        string accessToken,
        int rewardId,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/account/rewards/claim/",
            HttpMethod.Post,
            new
            {
                id = rewardId
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // Throws on an error key even with a success status; otherwise the text is details,
        // message, or a fixed text.
        if (response["error"] is not null)
        {
            throw new InvalidOperationException(
                response.Value<string?>("error") ?? $"Reward claim failed for reward #{rewardId}.");
        }

        return response.Value<string?>("details")
               ?? response.Value<string?>("message")
               ?? "Successfully claimed rewards!";
    }

    /// <summary>
    /// The code is trimmed before sending, so code must not be null.
    /// </summary>
    public async Task<ClassicPromoRedemptionSummary> RedeemPromoCodeAsync(
        LauncherSettings settings,
        string accessToken,
        string code,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/promo/verify/",
            HttpMethod.Post,
            new
            {
                code = code.Trim()
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // Rewards with id 0 are kept, named Lumen and given no icon. Example: rewards [{id 0,
        // amount 500}, {id 42, amount 1}] give Lumen x500 and Item 42 x1.
        var rewards = (response["rewards"] as JArray ?? [])
            .Select(item =>
            {
                var itemId = item.Value<int?>("id") ?? 0;
                return new ClassicAccountRewardItemSummary
                {
                    Id = itemId,
                    Name = item.Value<string?>("name") ?? (itemId > 0 ? $"Item {itemId}" : "Lumen"),
                    Amount = item.Value<int?>("amount") ?? 0,
                    IconUrl = itemId > 0 ? BuildItemIconUrl(itemId) : string.Empty
                };
            })
            .ToList();

        // Success is inferred from whether any reward came back, not from a flag in the reply, so
        // a success status with an empty rewards list reports false.
        return new ClassicPromoRedemptionSummary
        {
            Success = rewards.Count > 0,
            Details = response.Value<string?>("details")
                      ?? response.Value<string?>("message")
                      ?? string.Empty,
            Rewards = rewards
        };
    }

    /// <summary>
    /// Sent without a token. Events without a positive id, and events of type lms in any casing,
    /// are dropped.
    /// </summary>
    public async Task<IReadOnlyList<ClassicPvpEventSummary>> GetPvpEventsAsync(
        LauncherSettings settings,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonArrayAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/events/pvp/",
            HttpMethod.Get,
            null,
            bearerToken: null,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // Events not yet past come first, by ascending start, with unknown starts last through the
        // MaxValue ticks key. Past events follow by descending start because their ticks are
        // negated; a past event without a start gets key -0 = 0, which places it after every dated
        // past event.
        return response
            .OfType<JObject>()
            .Select(item => ParsePvpEvent(settings, item))
            .Where(item => item.Id > 0)
            .Where(item => !string.Equals(item.Type, "lms", StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.IsPast ? 1 : 0)
            .ThenBy(item => item.IsPast
                ? -(item.ScheduledStartDateUtc?.UtcTicks ?? DateTimeOffset.MinValue.UtcTicks)
                : (item.ScheduledStartDateUtc?.UtcTicks ?? DateTimeOffset.MaxValue.UtcTicks))
            .ToList();
    }

    /// <summary>
    /// Posts the id as a form field rather than JSON.
    /// </summary>
    public async Task<ClassicPvpEventSummary?> GetPvpEventResultAsync(
        LauncherSettings settings,
        int eventId,
        CancellationToken cancellationToken = default)
    {
        var response = await SendFormJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/events/pvp/result/",
            HttpMethod.Post,
            new Dictionary<string, string>
            {
                ["id"] = eventId.ToString(CultureInfo.InvariantCulture)
            },
            bearerToken: null,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // ParsePvpEvent reads the same top-level object, so the result reply carries the event
        // fields next to scores.
        var summary = ParsePvpEvent(settings, response);
        // Rank is the position in the server's scores array, assigned before blank names are
        // filtered out, and a missing elo defaults to 1000.
        var scores = (response["scores"] as JArray ?? [])
            .OfType<JObject>()
            .Select((score, index) => new ClassicPvpScoreSummary
            {
                Rank = index + 1,
                Name = score.Value<string?>("name") ?? "Unknown",
                Kills = score.Value<int?>("kills") ?? 0,
                Deaths = score.Value<int?>("deaths") ?? 0,
                Score = score.Value<int?>("score") ?? 0,
                Elo = score.Value<int?>("elo") ?? 1000
            })
            .Where(score => !string.IsNullOrWhiteSpace(score.Name))
            .ToList();

        // Portrait lookup never fails the result: a partial lookup only sets
        // PortraitLookupIncomplete. Cancellation by the caller still propagates.
        summary.PortraitLookupIncomplete = !await ApplyPvpScoreProfileDataAsync(
            settings,
            scores,
            cancellationToken);
        summary.Scores = scores;
        return summary;
    }

    /// <summary>
    /// Resolves profile data for score names in batches through the get_character_mapping intent of
    /// simple-verify, merges each reply's properties into one name-to-profile map, then fills the
    /// avatar and border sources on every score. Returns true when every batch was answered; false
    /// means some names may lack profile data.
    /// </summary>
    private async Task<bool> ApplyPvpScoreProfileDataAsync(
        LauncherSettings settings,
        IReadOnlyList<ClassicPvpScoreSummary> scores,
        CancellationToken cancellationToken)
    {
        if (scores.Count == 0)
        {
            return true;
        }

        // Names are deduplicated case-insensitively, so a batch never asks for the same name
        // twice.
        var uniqueNames = scores
            .Select(score => score.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (uniqueNames.Count == 0)
        {
            return true;
        }

        // Work queue of name batches, starting with all names in one batch. A 500 on a batch of
        // several names splits it into halves that are sent later; a 500 on a single name gives
        // that name up. Example: 10 names fail, then 5 and 5 are sent, and a failing 5 becomes 2
        // and 3.
        var mapping = new JObject();
        var pending = new Queue<List<string>>();
        pending.Enqueue(uniqueNames);
        var incomplete = false;
        // attempts caps the requests at 12, and the linked source caps the whole lookup at 6
        // seconds while still honouring the caller's token.
        var attempts = 0;
        using var lookupTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lookupTimeout.CancelAfter(TimeSpan.FromSeconds(6));

        while (pending.Count > 0 && attempts < 12)
        {
            var batch = pending.Dequeue();
            attempts++;
            try
            {
                var response = await SendJsonAsync(
                    $"{settings.BackendBaseUrl.TrimEnd('/')}/discord/simple-verify/",
                    HttpMethod.Post,
                    new
                    {
                        intent = "get_character_mapping",
                        character_names = batch
                    },
                    bearerToken: null,
                    lookupTimeout.Token,
                    settings.SelectedServerProfileCode);

                foreach (var property in response.Properties())
                {
                    mapping[property.Name] = property.Value;
                }
            }
            catch (ClassicApiResponseException exception)
                when (exception.StatusCode == 500 && batch.Count > 1)
            {
                // The first half takes the smaller share on odd counts: 5 names split into 2 and
                // 3.
                var midpoint = batch.Count / 2;
                pending.Enqueue(batch.Take(midpoint).ToList());
                pending.Enqueue(batch.Skip(midpoint).ToList());
            }
            catch (ClassicApiResponseException exception)
                when (exception.StatusCode == 500)
            {
                // Reached only for a one-name batch, because the filter above takes every larger
                // batch.
                incomplete = true;
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                // Only the caller's own cancellation is rethrown. A cancellation caused by the
                // 6-second limit falls to the general handler below and ends the lookup as
                // incomplete.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure, including the timeout and non-500 statuses, stops all
                // remaining batches instead of retrying them; the logged count shows how many
                // names had resolved by then.
                incomplete = true;
                LauncherDiagnosticsLog.AppendLauncher(
                    nameof(ClassicApiService),
                    $"PvP portrait lookup stopped: {exception.GetType().Name}; attempts={attempts}; resolved={mapping.Count}.");
                break;
            }
        }
        // Batches still queued when the attempt cap is reached also count as incomplete.
        incomplete |= pending.Count > 0;
        if (incomplete)
        {
            LauncherDiagnosticsLog.AppendLauncher(
                nameof(ClassicApiService),
                $"PvP portrait lookup partial: requested={uniqueNames.Count}; resolved={mapping.Count}; attempts={attempts}.");
        }

        foreach (var score in scores)
        {
            // The score name is used as an exact property key of the map. A name without a profile
            // gets no avatar and a border built from whatever SelectedBorder the score already
            // holds, which BuildPvpBorderSource turns into border 1 when blank.
            if (mapping[score.Name] is not JObject profile)
            {
                score.AvatarSource = string.Empty;
                score.BorderSource = BuildPvpBorderSource(settings, score.SelectedBorder);
                continue;
            }

            score.DiscordId = profile.Value<string?>("discord_id");
            score.DiscordAvatarUrl = profile.Value<string?>("discord_avatar_url");
            // A missing selected_border defaults to 1, so every mapped score gets a border image.
            score.SelectedBorder = profile.Value<string?>("selected_border") ?? "1";
            score.SelectedPicture = profile.Value<string?>("selected_picture");
            score.ProfileImageBase64 = profile.Value<string?>("profile_image_base64");
            score.AvatarSource = BuildPvpAvatarSource(settings, score);
            score.BorderSource = BuildPvpBorderSource(settings, score.SelectedBorder);
        }

        return !incomplete;
    }

    /// <summary>
    /// Sent without a token. Keeps at most the first 8 events with a positive id, in server order.
    /// </summary>
    public async Task<IReadOnlyList<ClassicEventSummary>> GetPveEventsAsync(
        LauncherSettings settings,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonArrayAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/events/pve/",
            HttpMethod.Get,
            null,
            bearerToken: null,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return response
            .Select(item =>
            {
                var startIso = item.Value<string?>("scheduled_start_date");
                var endIso = item.Value<string?>("scheduled_end_date");
                var itemToken = item["item"];

                // Subtitle joins the reward item name and the maps text, giving "Reward | Unknown
                // Map" when both are missing.
                return new ClassicEventSummary
                {
                    Id = item.Value<int?>("id") ?? 0,
                    Title = item.Value<string?>("name") ?? "PvE Event",
                    Subtitle = $"{itemToken?.Value<string?>("name") ?? "Reward"} | {item.Value<string?>("maps") ?? "Unknown Map"}",
                    Status = InferEventStatus(startIso, endIso),
                    StartsAtText = FormatIsoDate(startIso),
                    EndsAtText = FormatIsoDate(endIso)
                };
            })
            .Where(item => item.Id > 0)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Orders with a non-positive id, amount or price are dropped.
    /// </summary>
    public async Task<IReadOnlyList<ClassicMarketOrderSummary>> GetMarketOrdersAsync(
        LauncherSettings settings,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/blood_lumen/market/v2/orders/",
            HttpMethod.Post,
            body: null,
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        var orders = response["market"] as JArray ?? [];
        // Sell orders come first, cheapest first; buy orders follow, highest price first, through
        // the key int.MaxValue - price, which cannot overflow because price is positive here. Ties
        // go to the larger amount. Example: buys at 10 and 12 get keys MaxValue-10 and
        // MaxValue-12, so the 12 order comes first.
        return orders
            .Select(item => new ClassicMarketOrderSummary
            {
                Id = item.Value<int?>("id") ?? 0,
                Type = item.Value<string?>("type") ?? "sell",
                Amount = item.Value<int?>("amount") ?? 0,
                Price = item.Value<int?>("value") ?? 0,
                SellerName = item.Value<string?>("name") ?? "Anonymous",
                CanCancel = item.Value<bool?>("cancelable") ?? false
            })
            .Where(item => item.Id > 0 && item.Amount > 0 && item.Price > 0)
            .OrderBy(item => string.Equals(item.Type, "sell", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(item => string.Equals(item.Type, "sell", StringComparison.OrdinalIgnoreCase)
                ? item.Price
                : int.MaxValue - item.Price)
            .ThenByDescending(item => item.Amount)
            .ToList();
    }

    /// <summary>
    /// Sends the order and reports how much matched at once. A blank name is sent as an empty
    /// string.
    /// </summary>
    public async Task<ClassicMarketOrderResult> CreateMarketOrderAsync(
        LauncherSettings settings,
        string accessToken,
        int amount,
        int price,
        string type,
        string? name = null,
        bool anonymous = false,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/blood_lumen/market/v2/orders/create/",
            HttpMethod.Post,
            new
            {
                amount,
                price,
                type,
                name = string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim(),
                anonymous
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // When the reply has no order object, initial and remaining amounts both fall back to the
        // requested amount, so the message says the order is waiting and OrderId is 0.
        var order = response["order"] as JObject ?? [];
        var initialAmount = order.Value<int?>("initial_amount") ?? amount;
        var remainingAmount = order.Value<int?>("amount") ?? amount;
        return new ClassicMarketOrderResult
        {
            OrderId = order.Value<int?>("id") ?? 0,
            Type = type,
            InitialAmount = initialAmount,
            RemainingAmount = remainingAmount,
            Price = price,
            Message = BuildMarketOrderMessage(type, initialAmount, remainingAmount, price)
        };
    }

    /// <summary>
    /// The message prefers the status field, then message, then a fixed text.
    /// </summary>
    public async Task<string> CancelMarketOrderAsync(
        LauncherSettings settings,
        string accessToken,
        int orderId,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/blood_lumen/market/v2/orders/cancel/",
            HttpMethod.Post,
            new
            {
                id = orderId
            },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        return response.Value<string?>("status")
               ?? response.Value<string?>("message")
               ?? "Order cancelled successfully.";
    }

    /// <summary>
    /// The token reward falls back from pvp_tokens to rewards to base_rewards and is floored at 0.
    /// Dates without an offset are read as UTC.
    /// </summary>
    private static ClassicPvpEventSummary ParsePvpEvent(
        LauncherSettings settings,
        JObject item)
    {
        var scheduledStart = item.Value<string?>("scheduled_start_date");
        var scheduledEnd = item.Value<string?>("scheduled_end_date");
        var tokens = item.Value<int?>("pvp_tokens")
                     ?? item.Value<int?>("rewards")
                     ?? item.Value<int?>("base_rewards")
                     ?? 0;

        return new ClassicPvpEventSummary
        {
            Id = item.Value<int?>("id") ?? 0,
            Name = item.Value<string?>("name") ?? "PvP Event",
            Grade = item.Value<string?>("grade") ?? "Common",
            MinLevel = item.Value<int?>("min_level") ?? 0,
            MaxLevel = item.Value<int?>("max_level") ?? 0,
            Type = item.Value<string?>("type") ?? "pvp",
            City = item.Value<string?>("city") ?? "Unknown",
            Realm = item.Value<int?>("realm") ?? 0,
            Ascended = item.Value<bool?>("ascended") ?? false,
            IsSub = item.Value<bool?>("is_sub") ?? false,
            Description = item.Value<string?>("description") ?? string.Empty,
            PvpTokens = Math.Max(0, tokens),
            ScheduledStartDateUtc = ParseIsoDateTime(scheduledStart),
            ScheduledEndDateUtc = ParseIsoDateTime(scheduledEnd)
        };
    }

    /// <summary>
    /// Chooses the portrait in order: a chosen picture other than discord, the Discord avatar URL,
    /// the inline base64 image, then a bundled logo path. A chosen picture uses the base64 image
    /// when one exists and the choice is uploaded or has no dot; otherwise it is a file name on the
    /// website. Example: wolf.png becomes an asset under style/img/profile pictures.
    /// </summary>
    private static string BuildPvpAvatarSource(
        LauncherSettings settings,
        ClassicPvpScoreSummary score)
    {
        if (!string.IsNullOrWhiteSpace(score.SelectedPicture)
            && !string.Equals(score.SelectedPicture, "discord", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(score.ProfileImageBase64)
                && (string.Equals(score.SelectedPicture, "uploaded", StringComparison.OrdinalIgnoreCase)
                    || !score.SelectedPicture.Contains('.', StringComparison.Ordinal)))
            {
                return score.ProfileImageBase64;
            }

            return BuildWebsiteAssetUrl(
                settings,
                $"style/img/profile pictures/{score.SelectedPicture}");
        }

        if (!string.IsNullOrWhiteSpace(score.DiscordAvatarUrl))
        {
            return score.DiscordAvatarUrl;
        }

        if (!string.IsNullOrWhiteSpace(score.ProfileImageBase64))
        {
            return score.ProfileImageBase64;
        }

        return "Assets/Respawn/respawn-logo.png";
    }

    /// <summary>
    /// A blank border becomes 1, so the result always names a global-level-N.png asset; border 7
    /// gives style/img/global-level-7.png under the website base.
    /// </summary>
    private static string BuildPvpBorderSource(
        LauncherSettings settings,
        string? selectedBorder)
    {
        var borderName = string.IsNullOrWhiteSpace(selectedBorder) ? "1" : selectedBorder.Trim();
        return BuildWebsiteAssetUrl(settings, $"style/img/global-level-{borderName}.png");
    }

    /// <summary>
    /// Uses settings.WebsiteBaseUrl without a trailing slash, or RespawnBrand.WebsiteBaseUrl when
    /// it is blank.
    /// </summary>
    private static string BuildWebsiteAssetUrl(
        LauncherSettings settings,
        string relativePath)
    {
        var baseUrl = string.IsNullOrWhiteSpace(settings.WebsiteBaseUrl)
            ? RespawnBrand.WebsiteBaseUrl
            : settings.WebsiteBaseUrl.TrimEnd('/');
        // The path is split on both slash kinds and each segment is URL-escaped, so "profile
        // pictures" becomes profile%20pictures and a backslash never reaches the URL.
        var segments = relativePath
            .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.EscapeDataString);
        return $"{baseUrl}/{string.Join("/", segments)}";
    }

    /// <summary>
    /// Missing stats, roles or latest_votes become empty containers, so every field falls back to
    /// its default instead of throwing.
    /// </summary>
    private static ClassicAccountSummary ParseAccountSummary(JObject data)
    {
        var stats = data["stats"] as JObject ?? [];
        var roles = data["roles"] as JArray ?? [];
        var latestVotes = stats["latest_votes"] as JArray ?? [];
        var onlineTime = stats.Value<double?>("online_time") ?? 0;
        var launcherAccess = ParseLauncherAccessSummary(data["launcher"] as JObject);
        // Roles are sorted highest level first, with ascended roles before others at the same
        // level.
        var parsedRoles = roles
            .Select(role => new ClassicRoleSummary
            {
                Id = role.Value<int?>("id") ?? 0,
                Name = role.Value<string?>("name") ?? "Unknown",
                Level = role.Value<int?>("level") ?? 0,
                Ascended = role.Value<bool?>("ascended") ?? false,
                Faction = ResolveRoleFaction(role),
                Affinity = role.Value<string?>("affinity") ?? string.Empty,
                PvpEventTokens = role.Value<int?>("pvp_event_tokens") ?? 0,
                IsLogged = role.Value<bool?>("is_logged") ?? false,
                LastRealm = role.Value<int?>("last_realm"),
                LastLoginAtUtc = ParseIsoDateTime(role.Value<string?>("last_login_at"))
            })
            .OrderByDescending(role => role.Level)
            .ThenByDescending(role => role.Ascended)
            .ToList();

        // Account PvP tokens fall back to the sum over roles when stats lacks them, and monthly
        // donations try two keys. OnlineHours rounds online_time with Math.Round's default to-even
        // rule, so 12.5 becomes 12 and 13.5 becomes 14. SelectedBorder defaults to 1 and is
        // trimmed.
        return new ClassicAccountSummary
        {
            Username = data["user"]?.Value<string?>("username") ?? "Unknown",
            Email = data["user"]?.Value<string?>("email"),
            JoinedAtUtc = ParseIsoDateTime(data["user"]?.Value<string?>("date_joined")),
            IsOnline = data.Value<bool?>("online") ?? false,
            GlobalLevel = data["account"]?.Value<int?>("global_level") ?? 0,
            VipLevel = stats.Value<int?>("monthly_vip_level") ?? 0,
            BloodLumen = stats.Value<double?>("blood_lumen") ?? 0,
            Lumen = stats.Value<double?>("lumen") ?? 0,
            Gold = stats.Value<double?>("gold") ?? 0,
            PvpEventTokens = stats.Value<double?>("pvp_event_tokens") ?? parsedRoles.Sum(role => role.PvpEventTokens),
            WebsiteVotes = stats.Value<int?>("website_votes") ?? 0,
            MonthlyVotes = stats.Value<int?>("monthly_votes") ?? 0,
            MonthlyDonatedBloodLumen = stats.Value<double?>("jadens_donated_current_month")
                                       ?? stats.Value<double?>("monthly_donations")
                                       ?? 0,
            Kills = stats.Value<int?>("kills") ?? 0,
            Deaths = stats.Value<int?>("deaths") ?? 0,
            OnlineHours = (long)Math.Round(onlineTime),
            SelectedBorder = (data["account"]?.Value<string?>("selected_border") ?? "1").Trim(),
            SelectedPicture = data["account"]?.Value<string?>("selected_picture"),
            Roles = parsedRoles,
            Launcher = launcherAccess,
            LatestVotes = latestVotes
                .Select(vote => new ClassicVoteSummary
                {
                    Website = vote.Value<string?>("website") ?? "Unknown",
                    CreatedAtText = FormatIsoDate(vote.Value<string?>("created_at")),
                    CreatedAtUtc = ParseIsoDateTime(vote.Value<string?>("created_at"))
                })
                .ToList()
        };
    }

    /// <summary>
    /// Returns a default access summary when the launcher block is absent.
    /// </summary>
    private static ClassicLauncherAccessSummary ParseLauncherAccessSummary(JObject? launcher)
    {
        if (launcher is null)
        {
            return new ClassicLauncherAccessSummary();
        }

        // NormalizeServerProfileCode maps any input, including unknown codes, to main, rush, wow
        // or classic, so unknown codes collapse into classic and Distinct then removes repeats.
        var allowedCodes = (launcher["allowed_server_codes"] as JArray ?? [])
            .Select(token => NormalizeServerProfileCode(token.Value<string?>()))
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // In this branch classic is always in the list, inserted first when the server did not
        // send it.
        if (!allowedCodes.Any(code => string.Equals(
                code,
                "classic",
                StringComparison.OrdinalIgnoreCase)))
        {
            allowedCodes.Insert(0, "classic");
        }

        // Each server field accepts a snake_case or camelCase key. IsVisible falls back to enabled
        // when visible is missing, and both default to false. Codes are normalised the same way,
        // so an unrecognised code is stored as classic.
        var servers = (launcher["servers"] as JArray ?? [])
            .OfType<JObject>()
            .Select(server => new ClassicLauncherServerSummary
            {
                Code = NormalizeServerProfileCode(server.Value<string?>("code")),
                DisplayName = server.Value<string?>("display_name")
                              ?? server.Value<string?>("displayName")
                              ?? string.Empty,
                IsVisible = server.Value<bool?>("visible")
                            ?? server.Value<bool?>("enabled")
                            ?? false,
                IsEnabled = server.Value<bool?>("enabled") ?? false,
                VisibleToAll = server.Value<bool?>("visible_to_all")
                               ?? server.Value<bool?>("visibleToAll")
                               ?? false,
                HasUserAccess = server.Value<bool?>("has_user_access")
                                ?? server.Value<bool?>("hasUserAccess")
                                ?? false,
                WebsiteUrl = server.Value<string?>("website_url")
                             ?? server.Value<string?>("websiteUrl"),
                BackendUrl = server.Value<string?>("backend_url")
                             ?? server.Value<string?>("backendUrl"),
                ManifestUrl = server.Value<string?>("manifest_url")
                              ?? server.Value<string?>("manifestUrl"),
                VersionUrl = server.Value<string?>("version_url")
                             ?? server.Value<string?>("versionUrl"),
                ManifestUrlRu = server.Value<string?>("manifest_url_ru")
                                ?? server.Value<string?>("manifestUrlRu"),
                VersionUrlRu = server.Value<string?>("version_url_ru")
                               ?? server.Value<string?>("versionUrlRu")
            })
            .Where(server => !string.IsNullOrWhiteSpace(server.Code))
            .ToList();

        return new ClassicLauncherAccessSummary
        {
            AllowedServerCodes = allowedCodes,
            Servers = servers
        };
    }

    /// <summary>
    /// The message tries message, details, status, then a fixed text. Items come from the data
    /// array, and entries without a positive id are dropped.
    /// </summary>
    private static ClassicStashMutationSummary ParseStashMutationSummary(JObject data)
    {
        var items = data["data"] as JArray ?? [];
        return new ClassicStashMutationSummary
        {
            Message = data.Value<string?>("message")
                      ?? data.Value<string?>("details")
                      ?? data.Value<string?>("status")
                      ?? "Stash updated.",
            Items = items
                .Select(ParseStashItem)
                .Where(item => item.Id > 0)
                .ToList()
        };
    }

    /// <summary>
    /// Reads the outer stash entry for id, amount and metadata and the nested item for name and
    /// db_id. The icon is built from db_id when positive; otherwise the raw icon string from the
    /// reply is used as is.
    /// </summary>
    private static ClassicStashItemSummary ParseStashItem(JToken token)
    {
        var item = token["item"] as JObject ?? [];
        var itemDbId = item.Value<int?>("db_id") ?? 0;
        var rawIcon = item.Value<string?>("icon") ?? string.Empty;
        return new ClassicStashItemSummary
        {
            Id = token.Value<int?>("id") ?? 0,
            ItemDbId = itemDbId,
            Name = item.Value<string?>("name") ?? $"Item {itemDbId}",
            Amount = token.Value<int?>("amount") ?? 0,
            IconUrl = itemDbId > 0 ? BuildItemIconUrl(itemDbId) : rawIcon,
            Description = token.Value<string?>("description") ?? string.Empty,
            Source = token.Value<string?>("source") ?? string.Empty,
            CreatedAtUtc = ParseIsoDateTime(token.Value<string?>("created_at"))
        };
    }

    /// <summary>
    /// Takes the first usable string in the fixed key order faction, class, class_name,
    /// occupation_name, faction_preasc. When none is usable, occupation 0 or a blank affinity gives
    /// Initiate and anything else Unknown. Example: faction "unknown" with class "Mage" yields
    /// Mage; no names, occupation 3 and a set affinity yield Unknown.
    /// </summary>
    private static string ResolveRoleFaction(JToken role)
    {
        var affinity = role.Value<string?>("affinity") ?? string.Empty;
        var occupation = role.Value<int?>("occupation");
        var knownFactionCandidates = new[]
        {
            role.Value<string?>("faction"),
            role.Value<string?>("class"),
            role.Value<string?>("class_name"),
            role.Value<string?>("occupation_name"),
            role.Value<string?>("faction_preasc")
        };

        foreach (var candidate in knownFactionCandidates)
        {
            var normalized = NormalizeFactionCandidate(candidate);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }
        }

        if (occupation == 0)
        {
            return "Initiate";
        }

        return string.IsNullOrWhiteSpace(affinity)
            ? "Initiate"
            : "Unknown";
    }

    /// <summary>
    /// Blank strings and any casing of unknown count as no answer. Any casing of initiate comes
    /// back as Initiate; other values are returned trimmed with their own casing.
    /// </summary>
    private static string? NormalizeFactionCandidate(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return null;
        }

        var normalized = candidate.Trim();
        if (string.Equals(normalized, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (string.Equals(normalized, "initiate", StringComparison.OrdinalIgnoreCase))
        {
            return "Initiate";
        }

        return normalized;
    }

    /// <summary>
    /// Reads a battle-pass status object with camelCase keys; the nested xpSources and purchase
    /// blocks may be missing. ClaimedRewardsCount is the raw array length, while
    /// ClaimedRewardLevels drops entries that read as null, so the two can differ.
    /// </summary>
    private static ClassicBattlePassSummary ParseBattlePassSummary(JObject data)
    {
        var claimedRewards = data["claimedRewards"] as JArray ?? [];
        return new ClassicBattlePassSummary
        {
            SeasonName = data.Value<string?>("seasonName") ?? "Battle Pass",
            SeasonNumber = data.Value<int?>("season") ?? 0,
            CurrentLevel = data.Value<int?>("currentLevel") ?? 0,
            TotalLevels = data.Value<int?>("totalLevels") ?? 0,
            CurrentXp = data.Value<int?>("currentXP") ?? 0,
            TotalXp = data.Value<int?>("totalXP") ?? 0,
            XpPerLevel = data.Value<int?>("xpPerLevel") ?? 0,
            TotalXpRequired = data.Value<int?>("xpRequiredTotal") ?? 0,
            DaysRemaining = data.Value<int?>("daysRemaining") ?? 0,
            VoteXp = data["xpSources"]?.Value<int?>("vote") ?? 0,
            HourlyXp = data["xpSources"]?.Value<int?>("hourly") ?? 0,
            BloodLumenCost = data["purchase"]?.Value<int?>("bloodLumenCost") ?? 0,
            XpPerPurchase = data["purchase"]?.Value<int?>("xpPerPurchase") ?? 0,
            ClaimedRewardLevels = claimedRewards
                .Select(value => value.Value<int?>())
                .Where(value => value.HasValue)
                .Select(value => value!.Value)
                .ToList(),
            ClaimedRewardsCount = claimedRewards.Count
        };
    }

    /// <summary>
    /// Central JSON request path used by most endpoints.
    /// </summary>
    private async Task<JObject> SendJsonAsync(
        string url,
        HttpMethod method,
        object? body,
        string? bearerToken,
        CancellationToken cancellationToken,
        string? serverProfileCode = null)
    {
        // The body is serialised once, so the preview check, the first attempt and any
        // DNS-fallback retry all use the same text.
        var bodyJson = body is null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(body);
        CheckPreviewRequest(url, method, bodyJson);
        // The factory lambda builds a fresh HttpRequestMessage for each attempt, because one
        // message cannot be sent twice.
        using var response = await SendWithDnsFallbackAsync(
            () => CreateJsonRequest(
                url,
                method,
                bodyJson,
                bearerToken,
                serverProfileCode),
            cancellationToken);
        // The body is read before the status check so an error reply can supply its own text
        // through TryReadError.
        var content = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var detail = TryReadError(content);
            // The message is the server's error text or, for example, "404 Not Found" when none
            // can be read.
            throw new ClassicApiResponseException(
                detail ?? $"{(int)response.StatusCode} {response.ReasonPhrase}",
                (int)response.StatusCode);
        }

        // An empty success body becomes an empty object; a body that is not a JSON object makes
        // JObject.Parse throw.
        return string.IsNullOrWhiteSpace(content)
            ? []
            : JObject.Parse(content);
    }

    /// <summary>
    /// Same flow as SendJsonAsync, but it parses a top-level JSON array.
    /// </summary>
    private async Task<JArray> SendJsonArrayAsync(
        string url,
        HttpMethod method,
        object? body,
        string? bearerToken,
        CancellationToken cancellationToken,
        string? serverProfileCode = null)
    {
        var bodyJson = body is null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(body);
        CheckPreviewRequest(url, method, bodyJson);
        using var response = await SendWithDnsFallbackAsync(
            () => CreateJsonRequest(
                url,
                method,
                bodyJson,
                bearerToken,
                serverProfileCode),
            cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var detail = TryReadError(content);
            // Non-success statuses throw a plain InvalidOperationException without a status code,
            // so the 500 splitting in ApplyPvpScoreProfileDataAsync cannot apply to calls made
            // here.
            throw new InvalidOperationException(detail ?? $"{(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return string.IsNullOrWhiteSpace(content)
            ? []
            : JArray.Parse(content);
    }

    /// <summary>
    /// Sends URL-encoded form fields instead of JSON and parses a JSON object reply.
    /// </summary>
    private async Task<JObject> SendFormJsonAsync(
        string url,
        HttpMethod method,
        IReadOnlyDictionary<string, string> form,
        string? bearerToken,
        CancellationToken cancellationToken,
        string? serverProfileCode = null)
    {
        // The preview check receives the form serialised as a JSON object, for example
        // {"id":"12"}, so ConnectedPreviewPolicy sees the same key-value content it would for a
        // JSON body.
        CheckPreviewRequest(url, method, Newtonsoft.Json.JsonConvert.SerializeObject(form));
        using var response = await SendWithDnsFallbackAsync(
            () => CreateFormRequest(
                url,
                method,
                form,
                bearerToken,
                serverProfileCode),
            cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var detail = TryReadError(content);
            throw new InvalidOperationException(detail ?? $"{(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return string.IsNullOrWhiteSpace(content)
            ? []
            : JObject.Parse(content);
    }

    /// <summary>
    /// Every request asks for JSON and carries the X-Lumen-Server header. Authorization is set only
    /// for a non-blank token, so anonymous calls pass null.
    /// </summary>
    private static HttpRequestMessage CreateJsonRequest(
        string url,
        HttpMethod method,
        string? bodyJson,
        string? bearerToken,
        string? serverProfileCode)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        AddServerProfileHeader(request, serverProfileCode);

        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }

        if (bodyJson is not null)
        {
            request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
        }

        return request;
    }

    /// <summary>
    /// Same headers as CreateJsonRequest; the form dictionary is always attached as content, even
    /// when empty.
    /// </summary>
    private static HttpRequestMessage CreateFormRequest(
        string url,
        HttpMethod method,
        IReadOnlyDictionary<string, string> form,
        string? bearerToken,
        string? serverProfileCode)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        AddServerProfileHeader(request, serverProfileCode);

        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }

        request.Content = new FormUrlEncodedContent(form);
        return request;
    }

    /// <summary>
    /// NormalizeServerProfileCode never returns blank, so the header is sent on every request, as
    /// classic when no code was given. TryAddWithoutValidation skips header value parsing.
    /// </summary>
    private static void AddServerProfileHeader(
        HttpRequestMessage request,
        string? serverProfileCode)
    {
        var normalized = NormalizeServerProfileCode(serverProfileCode);
        if (!string.IsNullOrWhiteSpace(normalized))
            request.Headers.TryAddWithoutValidation("X-Lumen-Server", normalized);
    }

    /// <summary>
    /// Maps case-insensitive aliases onto four codes; null, blank or unknown input becomes classic.
    /// Example: " High-Rate " is trimmed and lowercased to high-rate and mapped to rush.
    /// </summary>
    private static string? NormalizeServerProfileCode(string? serverProfileCode)
    {
        var normalized = serverProfileCode?.Trim().ToLowerInvariant();
        return normalized switch
        {
            "main" => "main",
            "rush" or "highrate" or "high-rate" or "high_rate" => "rush",
            "wow" => "wow",
            _ => "classic"
        };
    }

    /// <summary>
    /// Tries the primary client first. Only a name-resolution failure triggers one retry on the
    /// DNS-over-HTTPS client, after logging the original message; other errors and HTTP error
    /// statuses pass through unchanged.
    /// </summary>
    private static async Task<HttpResponseMessage> SendWithDnsFallbackAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken)
    {
        try
        {
            using var request = requestFactory();
            return await HttpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException exception) when (IsNameResolutionFailure(exception, cancellationToken))
        {
            LauncherDiagnosticsLog.AppendLauncher(
                nameof(ClassicApiService),
                "Primary DNS lookup failed for launcher API request. Retrying through DNS-over-HTTPS. " +
                exception.Message);

            try
            {
                using var request = requestFactory();
                return await DnsFallbackHttpClient.SendAsync(request, cancellationToken);
            }
            catch (Exception fallbackException) when (!cancellationToken.IsCancellationRequested)
            {
                // A failing retry is wrapped in a user-facing message with the fallback error as
                // inner exception. If the caller cancelled, the filter lets the retry's own
                // exception propagate unwrapped.
                throw new InvalidOperationException(
                    "DNS issue detected. Your internet is connected, but Windows could not resolve Respawn. " +
                    "Retrying later may recover automatically.",
                    fallbackException);
            }
        }
    }

    /// <summary>
    /// Walks the exception and all its inner exceptions, looking for a socket error of
    /// HostNotFound, TryAgain or NoData or the "No such host is known" message text. A cancelled
    /// caller never counts, so cancellation is never retried.
    /// </summary>
    private static bool IsNameResolutionFailure(
        Exception exception,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is SocketException socketException
                && (socketException.SocketErrorCode is SocketError.HostNotFound
                    or SocketError.TryAgain
                    or SocketError.NoData))
            {
                return true;
            }

            if (current.Message.Contains("No such host is known", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decompresses gzip and deflate and replaces the connect step with ConnectWithDohAsync; the
    /// handler then layers HTTP, and TLS for https URLs, over the returned stream. The 30-second
    /// timeout covers the whole fallback request.
    /// </summary>
    private static HttpClient CreateDnsFallbackHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            ConnectCallback = ConnectWithDohAsync
        };

        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Resolves the host through DNS-over-HTTPS and tries each address in order, IPv4 answers
    /// before IPv6, returning a NetworkStream that owns the first socket to connect. NoDelay turns
    /// off Nagle's algorithm.
    /// </summary>
    private static async ValueTask<Stream> ConnectWithDohAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        var addresses = await ResolveHostWithDohAsync(context.DnsEndPoint.Host, cancellationToken);
        Exception? lastException = null;

        foreach (var address in addresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };

            try
            {
                await socket.ConnectAsync(
                    new IPEndPoint(address, context.DnsEndPoint.Port),
                    cancellationToken);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A failed socket is disposed and the next address tried; after the last one, the
                // HttpRequestException below carries the last connection error.
                lastException = exception;
                socket.Dispose();
            }
        }

        throw new HttpRequestException(
            $"DNS fallback could not connect to {context.DnsEndPoint.Host}:{context.DnsEndPoint.Port}.",
            lastException);
    }

    private static async Task<IReadOnlyList<IPAddress>> ResolveHostWithDohAsync(
        string host,
        CancellationToken cancellationToken)
    {
        // An IP literal host is used directly without any query.
        if (IPAddress.TryParse(host, out var directAddress))
        {
            return [directAddress];
        }

        var addresses = new List<IPAddress>();
        // A and AAAA answers are gathered in sequence, so IPv4 addresses come first in the list.
        await AddDohAnswersAsync(host, "A", addresses, cancellationToken);
        await AddDohAnswersAsync(host, "AAAA", addresses, cancellationToken);

        // An empty result throws instead of returning an empty list, so ConnectWithDohAsync always
        // has at least one address to try.
        if (addresses.Count == 0)
        {
            throw new HttpRequestException($"DNS-over-HTTPS returned no address records for {host}.");
        }

        return addresses;
    }

    /// <summary>
    /// Queries a fixed public resolver addressed by IP, so this lookup needs no name resolution of
    /// its own, and asks for the JSON DNS answer format.
    /// </summary>
    private static async Task AddDohAnswersAsync(
        string host,
        string recordType,
        ICollection<IPAddress> addresses,
        CancellationToken cancellationToken)
    {
        var url = "https://1.1.1.1/dns-query?name=" +
                  Uri.EscapeDataString(host) +
                  "&type=" +
                  recordType;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-json"));

        using var response = await DnsOverHttpsHttpClient.SendAsync(request, cancellationToken);
        // Non-success statuses from the resolver throw HttpRequestException here.
        response.EnsureSuccessStatusCode();

        var content = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var answers = content["Answer"] as JArray ?? [];
        foreach (var answer in answers.OfType<JObject>())
        {
            var data = answer.Value<string?>("data");
            // Only answers whose data parses as an IP address are kept, so CNAME entries in the
            // chain are skipped while the final addresses are collected.
            if (!string.IsNullOrWhiteSpace(data) && IPAddress.TryParse(data, out var address))
            {
                addresses.Add(address);
            }
        }
    }

    /// <summary>
    /// Extracts a readable message from an error body.
    /// </summary>
    private static string? TryReadError(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        try
        {
            var jsonObject = JObject.Parse(content);

            // Takes the first of detail, details, error and message that is present; if that value
            // is blank, the later keys in this chain are not tried and the array checks below run
            // instead.
            var directDetail = jsonObject.Value<string?>("detail")
                               ?? jsonObject.Value<string?>("details")
                               ?? jsonObject.Value<string?>("error")
                               ?? jsonObject.Value<string?>("message");
            if (!string.IsNullOrWhiteSpace(directDetail))
            {
                return directDetail;
            }

            // Uses the first entry of non_field_errors, then of errors, when it is a string.
            if (jsonObject["non_field_errors"] is JArray nonFieldErrors
                && nonFieldErrors.FirstOrDefault()?.Type == Newtonsoft.Json.Linq.JTokenType.String)
            {
                return nonFieldErrors.FirstOrDefault()?.Value<string>();
            }

            if (jsonObject["errors"] is JArray errors
                && errors.FirstOrDefault()?.Type == Newtonsoft.Json.Linq.JTokenType.String)
            {
                return errors.FirstOrDefault()?.Value<string>();
            }

            return null;
        }
        catch
        {
            // Returns the raw content when it is not a JSON object, so an HTML or plain-text error
            // page is passed through as the message.
            return content;
        }
    }

    /// <summary>
    /// Blank input gives Unknown, and unparseable input is returned unchanged. A parsed value
    /// without an offset is read as UTC, converted to local time and formatted as day, month
    /// abbreviation and time with the current culture's month names.
    /// </summary>
    private static string FormatIsoDate(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso))
        {
            return "Unknown";
        }

        if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return parsed.LocalDateTime.ToString("dd MMM HH:mm");
        }

        return iso;
    }

    /// <summary>
    /// Flattens markdown-style patch-note text into a status line, a preamble and sections.
    /// Markdown is stripped with regular expressions first; then each trimmed line is classified in
    /// order: Server Status line, bare Patch Notes heading, bullet, section title, preamble before
    /// any section, otherwise appended to the open section's body.
    /// </summary>
    private static ClassicPatchNoteSummary BuildPatchNotePresentation(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return new ClassicPatchNoteSummary
            {
                Body = "Patch notes synced from Discord are available on the website."
            };
        }

        // Line endings are unified and @everyone mentions removed before any pattern runs.
        var normalized = content
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Replace("@everyone", string.Empty, StringComparison.OrdinalIgnoreCase);

        // Headings lose their # marks; bold, underline, italic, inline code and links keep only
        // their text; dash and numbered items become "* " bullets. Example: "1. **New** map"
        // becomes "* New map". Runs of three or more newlines collapse to one blank line.
        normalized = Regex.Replace(normalized, @"^#{1,6}\s*", string.Empty, RegexOptions.Multiline);
        normalized = Regex.Replace(normalized, @"\*\*(.*?)\*\*", "$1");
        normalized = Regex.Replace(normalized, @"__(.*?)__", "$1");
        normalized = Regex.Replace(normalized, @"\*(.*?)\*", "$1");
        normalized = Regex.Replace(normalized, @"`([^`]*)`", "$1");
        normalized = Regex.Replace(normalized, @"\[(.*?)\]\((.*?)\)", "$1");
        normalized = Regex.Replace(normalized, @"^\s*-\s+", "* ", RegexOptions.Multiline);
        normalized = Regex.Replace(normalized, @"^\s*\d+\.\s+", "* ", RegexOptions.Multiline);
        normalized = Regex.Replace(normalized, @"\n{3,}", "\n\n");

        var lines = normalized
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();

        var status = string.Empty;
        var sections = new List<ClassicPatchNoteSectionSummary>();
        var loosePreambleParagraphs = new List<string>();
        ClassicPatchNoteSectionSummary? currentSection = null;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            if (trimmed.StartsWith("Server Status:", StringComparison.OrdinalIgnoreCase))
            {
                // The text after the prefix becomes the status; a later Server Status line
                // replaces an earlier one.
                status = trimmed["Server Status:".Length..].Trim();
                continue;
            }

            if (string.Equals(trimmed, "Patch Notes", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (trimmed.StartsWith("• ", StringComparison.Ordinal)
                || trimmed.StartsWith("- ", StringComparison.Ordinal)
                || trimmed.StartsWith("* ", StringComparison.Ordinal))
            {
                // A bullet opens an implicit Highlights section when none is open yet, and the
                // two-character marker is cut off.
                currentSection ??= new ClassicPatchNoteSectionSummary { Title = "Highlights" };
                currentSection.Items.Add(trimmed[2..].Trim());
                continue;
            }

            // A title closes the open section and starts a new one with any trailing colon
            // removed.
            if (LooksLikeSectionTitle(trimmed))
            {
                if (currentSection is not null)
                {
                    sections.Add(currentSection);
                }

                currentSection = new ClassicPatchNoteSectionSummary
                {
                    Title = trimmed.TrimEnd(':')
                };
                continue;
            }

            if (currentSection is null)
            {
                loosePreambleParagraphs.Add(trimmed);
                continue;
            }

            // Plain lines inside a section are joined to its body with single spaces.
            currentSection.Body = string.IsNullOrWhiteSpace(currentSection.Body)
                ? trimmed
                : $"{currentSection.Body} {trimmed}";
        }

        if (currentSection is not null)
        {
            sections.Add(currentSection);
        }

        return new ClassicPatchNoteSummary
        {
            Status = status,
            Body = string.Join(" ", loosePreambleParagraphs).Trim(),
            Sections = sections
        };
    }

    /// <summary>
    /// Treats a line of 64 characters or fewer without sentence punctuation as a title when it has
    /// a letter and does not start lowercase, or when it contains &amp;.
    /// </summary>
    private static bool LooksLikeSectionTitle(string line)
    {
        if (line.Length > 64)
        {
            return false;
        }

        if (line.Contains('.') || line.Contains('!') || line.Contains('?'))
        {
            return false;
        }

        // Because && binds tighter than ||, "new & fixed" qualifies through the & alone, while
        // "fixed crash" does not.
        return line.Any(char.IsLetter) && !char.IsLower(line[0]) || line.Contains('&');
    }

    /// <summary>
    /// Line-by-line variant. Each raw line is normalised by NormalizePatchNoteLine, so bullets
    /// arrive as "* text" without markdown. Bullets and labelled lines are stored both as plain
    /// Items and as label/value Entries, and Body is rebuilt by BuildPatchNoteDisplayBody from the
    /// preamble and the sections.
    /// </summary>
    private static ClassicPatchNoteSummary BuildPatchNotePresentationV2(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return new ClassicPatchNoteSummary
            {
                Body = "Patch notes synced from Discord are available on the website."
            };
        }

        var lines = content
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n')
            .Select(NormalizePatchNoteLine)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();

        var status = string.Empty;
        var sections = new List<ClassicPatchNoteSectionSummary>();
        var loosePreambleParagraphs = new List<string>();
        ClassicPatchNoteSectionSummary? currentSection = null;

        foreach (var line in lines)
        {
            if (line.StartsWith("Server Status:", StringComparison.OrdinalIgnoreCase))
            {
                status = line["Server Status:".Length..].Trim();
                continue;
            }

            if (string.Equals(line, "Patch Notes", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Bullets are tested first, so a bullet whose text looks like a title is still an
            // item.
            if (TryStripPatchNoteBullet(line, out var bulletValue))
            {
                currentSection ??= new ClassicPatchNoteSectionSummary { Title = "Highlights" };
                currentSection.Items.Add(bulletValue);
                currentSection.Entries.Add(BuildPatchNoteEntry(bulletValue));
                continue;
            }

            // Tested before the preamble rule, so a title line ends the preamble even before any
            // bullet has appeared.
            if (LooksLikePatchNoteSectionTitle(line))
            {
                if (currentSection is not null)
                {
                    sections.Add(currentSection);
                }

                currentSection = new ClassicPatchNoteSectionSummary
                {
                    Title = line.TrimEnd(':')
                };
                continue;
            }

            if (currentSection is null)
            {
                loosePreambleParagraphs.Add(line);
                continue;
            }

            // Inside a section, a line with a short leading label such as "Drop rate: +10%"
            // becomes an entry; other lines join the section body with spaces.
            if (LooksLikePatchNoteEntry(line))
            {
                currentSection.Items.Add(line);
                currentSection.Entries.Add(BuildPatchNoteEntry(line));
                continue;
            }

            currentSection.Body = string.IsNullOrWhiteSpace(currentSection.Body)
                ? line
                : $"{currentSection.Body} {line}";
        }

        if (currentSection is not null)
        {
            sections.Add(currentSection);
        }

        // Sections with no title, body or entries are dropped; a lone ":" line, for example, gives
        // a title that is empty after the colon is trimmed.
        return new ClassicPatchNoteSummary
        {
            Status = status,
            Body = BuildPatchNoteDisplayBody(loosePreambleParagraphs, sections),
            Sections = sections
                .Where(section => !string.IsNullOrWhiteSpace(section.Title)
                                  || !string.IsNullOrWhiteSpace(section.Body)
                                  || section.Entries.Count > 0)
                .ToList()
        };
    }

    /// <summary>
    /// Stricter title test: at most 56 characters, no http, no sentence punctuation.
    /// </summary>
    private static bool LooksLikePatchNoteSectionTitle(string line)
    {
        if (line.Length > 56)
        {
            return false;
        }

        if (line.Contains("http", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (line.Contains('.') || line.Contains('!') || line.Contains('?'))
        {
            return false;
        }

        if (line.Contains(':'))
        {
            // A colon makes the line a title only when nothing but whitespace follows the first
            // colon, so "Balance:" is a title and "Balance: tweaks" is not.
            return line.EndsWith(':') || string.IsNullOrWhiteSpace(line[(line.IndexOf(':') + 1)..]);
        }

        if (!line.Any(char.IsLetter))
        {
            return false;
        }

        // Otherwise the line qualifies if its first character is not lowercase, its letters are
        // all capitals, or it contains &.
        return !char.IsLower(line[0])
               || line.All(ch => !char.IsLetter(ch) || char.IsUpper(ch))
               || line.Contains('&');
    }

    /// <summary>
    /// An entry has its first colon at index 1 to 28 with text after it, and contains a letter.
    /// Example: "Drop rate: +10%" has the colon at 9 and qualifies; ":start" and "Note:" do not.
    /// </summary>
    private static bool LooksLikePatchNoteEntry(string line)
    {
        var separator = line.IndexOf(':');
        return separator > 0 && separator <= 28 && separator < line.Length - 1
               && line.Any(char.IsLetter);
    }

    private static string NormalizePatchNoteLine(string rawLine)
    {
        var line = rawLine.Trim();
        if (line.Length == 0)
        {
            return string.Empty;
        }

        line = line.Replace("@everyone", string.Empty, StringComparison.OrdinalIgnoreCase);
        line = Regex.Replace(line, @"^#{1,6}\s*", string.Empty);

        if (TryStripPatchNoteBullet(line, out var bulletValue))
        {
            // A bullet keeps a normalised "* " marker so TryStripPatchNoteBullet matches it again
            // in the caller. Example: "- **Fixed** crash" becomes "* Fixed crash".
            return $"* {StripPatchNoteMarkdown(bulletValue)}";
        }

        return StripPatchNoteMarkdown(line);
    }

    private static bool TryStripPatchNoteBullet(string line, out string value)
    {
        // Matches a dash, asterisk or bullet sign, or a number and a dot, followed by whitespace
        // and at least one more character, and returns the trimmed rest; a marker alone does not
        // match.
        var match = Regex.Match(line, @"^(?:[-*•]\s+|\d+\.\s+)(.+)$");
        if (match.Success)
        {
            value = match.Groups[1].Value.Trim();
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Keeps link text, unwraps inline code, then deletes every remaining asterisk and underscore,
    /// also inside words, so snake_case becomes snakecase. Runs of whitespace collapse to one
    /// space.
    /// </summary>
    private static string StripPatchNoteMarkdown(string value)
    {
        var normalized = Regex.Replace(value, @"\[(.*?)\]\((.*?)\)", "$1");
        normalized = Regex.Replace(normalized, @"`([^`]*)`", "$1");
        normalized = normalized
            .Replace("**", string.Empty, StringComparison.Ordinal)
            .Replace("__", string.Empty, StringComparison.Ordinal)
            .Replace("*", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal);
        return Regex.Replace(normalized, @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Splits on the first colon at index 1 to 28 with text after it into Label and Value; "Drop
    /// rate: +10%" gives Drop rate and +10%. Otherwise the whole text is the Value with no label.
    /// </summary>
    private static ClassicPatchNoteEntrySummary BuildPatchNoteEntry(string line)
    {
        var normalized = StripPatchNoteMarkdown(line);
        var separator = normalized.IndexOf(':');
        if (separator > 0 && separator <= 28 && separator < normalized.Length - 1)
        {
            return new ClassicPatchNoteEntrySummary
            {
                Label = normalized[..separator].Trim(),
                Value = normalized[(separator + 1)..].Trim()
            };
        }

        return new ClassicPatchNoteEntrySummary
        {
            Value = normalized
        };
    }

    /// <summary>
    /// Builds the plain-text body: preamble lines joined by newlines, then one paragraph per
    /// section with its title, body and "- " entry lines, paragraphs separated by a blank line.
    /// </summary>
    private static string BuildPatchNoteDisplayBody(
        IReadOnlyList<string> looseParagraphs,
        IReadOnlyList<ClassicPatchNoteSectionSummary> sections)
    {
        var paragraphs = new List<string>();
        if (looseParagraphs.Count > 0)
        {
            paragraphs.Add(string.Join("\n", looseParagraphs));
        }

        foreach (var section in sections)
        {
            if (IsIgnoredPatchNoteSection(section))
            {
                continue;
            }

            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(section.Title))
            {
                lines.Add(section.Title);
            }

            if (!string.IsNullOrWhiteSpace(section.Body))
            {
                lines.Add(section.Body);
            }

            foreach (var entry in section.Entries)
            {
                if (ShouldSkipPatchNoteEntry(section, entry))
                {
                    continue;
                }

                // A labelled entry is written back as "Label: Value"; entries whose text is blank
                // add no line.
                var text = entry.HasLabel ? $"{entry.Label}: {entry.Value}" : entry.Value;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    lines.Add($"- {text}");
                }
            }

            if (lines.Count > 0)
            {
                paragraphs.Add(string.Join("\n", lines));
            }
        }

        // When neither preamble nor any section produced text, the fixed website notice is
        // returned instead of an empty body.
        return paragraphs.Count > 0
            ? string.Join("\n\n", paragraphs).Trim()
            : "Patch notes synced from Discord are available on the website.";
    }

    /// <summary>
    /// Case-insensitive match on the two titles whose sections the display body leaves out.
    /// </summary>
    private static bool IsIgnoredPatchNoteSection(ClassicPatchNoteSectionSummary section)
        => string.Equals(section.Title, "Patch Version", StringComparison.OrdinalIgnoreCase)
           || string.Equals(section.Title, "Patch Versions", StringComparison.OrdinalIgnoreCase);

    private static bool ShouldSkipPatchNoteEntry(
        ClassicPatchNoteSectionSummary section,
        ClassicPatchNoteEntrySummary entry)
    {
        if (IsIgnoredPatchNoteSection(section))
        {
            return true;
        }

        return string.IsNullOrWhiteSpace(entry.Value);
    }

    /// <summary>
    /// Returns null for blank or unparseable input; a value without an offset is taken as UTC.
    /// </summary>
    private static DateTimeOffset? ParseIsoDateTime(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso))
        {
            return null;
        }

        if (!DateTimeOffset.TryParse(
                iso,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return null;
        }

        return parsed;
    }

    /// <summary>
    /// Compares against the current UTC time: an end at or before now means Past, else a start at
    /// or before now means Active, else Upcoming. Missing or unparseable dates count as not
    /// reached, so an event with no dates is Upcoming.
    /// </summary>
    private static string InferEventStatus(string? startIso, string? endIso)
    {
        var now = DateTimeOffset.UtcNow;
        if (DateTimeOffset.TryParse(endIso, out var endDate) && endDate <= now)
        {
            return "Past";
        }

        if (DateTimeOffset.TryParse(startIso, out var startDate) && startDate <= now)
        {
            return "Active";
        }

        return "Upcoming";
    }

    /// <summary>
    /// Derives the matched amount from how much the order shrank.
    /// </summary>
    private static string BuildMarketOrderMessage(
        string type,
        int initialAmount,
        int remainingAmount,
        int price)
    {
        // Example: initial 100, remaining 40, price 5 gives 60 matched for 300 gold and the
        // partial message; remaining 0 gives the fully fulfilled text; initial equal to remaining
        // gives the waiting text.
        var matchedAmount = Math.Max(0, initialAmount - remainingAmount);
        // Any type other than sell, in any casing, is worded as buy.
        var normalizedType = string.Equals(type, "sell", StringComparison.OrdinalIgnoreCase)
            ? "sell"
            : "buy";
        var oppositeSide = string.Equals(type, "sell", StringComparison.OrdinalIgnoreCase)
            ? "buyers"
            : "sellers";

        var totalGold = matchedAmount * price;
        if (matchedAmount == 0)
        {
            return $"Your {normalizedType} order for {initialAmount:N0} Blood Lumen has been posted and is waiting for {oppositeSide}.";
        }

        if (remainingAmount > 0)
        {
            return $"Your {normalizedType} order has been partially fulfilled. {matchedAmount:N0} Blood Lumen matched for {totalGold:N0} gold, {remainingAmount:N0} remaining.";
        }

        return $"Your {normalizedType} order has been fully fulfilled. {matchedAmount:N0} Blood Lumen matched for {totalGold:N0} gold.";
    }

    /// <summary>
    /// Missing flags default to false and the reward currency to lumen. Quests without a key are
    /// dropped; ClaimDailyQuestAsync identifies a quest only by that key.
    /// </summary>
    private static IReadOnlyList<ClassicDailyQuestSummary> ParseDailyQuests(JArray quests)
    {
        return quests
            .Select(token => new ClassicDailyQuestSummary
            {
                Key = token.Value<string?>("key") ?? string.Empty,
                Name = token.Value<string?>("name") ?? "Daily Quest",
                Description = token.Value<string?>("description") ?? string.Empty,
                RewardCurrency = token.Value<string?>("rewardCurrency") ?? "lumen",
                RewardAmount = token.Value<int?>("rewardAmount") ?? 0,
                Completed = token.Value<bool?>("completed") ?? false,
                Claimable = token.Value<bool?>("claimable") ?? false,
                Claimed = token.Value<bool?>("claimed") ?? false
            })
            .Where(quest => !string.IsNullOrWhiteSpace(quest.Key))
            .ToList();
    }

    /// <summary>
    /// Ids of 0 or less give an empty string.
    /// </summary>
    private static string BuildItemIconUrl(int dbId)
    {
        if (dbId <= 0)
        {
            return string.Empty;
        }

        // The folder path is the id's digits, one per segment, followed by the id as the file
        // name: 4567 gives 4/5/6/7/4567.png.
        var folderSegments = string.Join("/", dbId.ToString().ToCharArray());
        return $"https://static.studio.example/jd/ico/{folderSegments}/{dbId}.png";
    }

    /// <summary>
    /// bonus_items may be an object mapping item ids to amounts or an array of objects.
    /// </summary>
    private static ClassicSpecialOfferSummary ParseSpecialOffer(JObject data)
    {
        var bonusItems = new List<ClassicSpecialOfferRewardSummary>();
        var bonusItemsToken = data["bonus_items"];

        if (bonusItemsToken is JObject bonusItemsObject)
        {
            foreach (var property in bonusItemsObject.Properties())
            {
                // In the object form, keys that are not integers are skipped. Example: {"123": 2,
                // "abc": 5} yields one reward, item 123 x2.
                if (!int.TryParse(property.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var itemId))
                {
                    continue;
                }

                var amount = property.Value.Value<int?>() ?? 1;
                bonusItems.Add(new ClassicSpecialOfferRewardSummary
                {
                    Id = itemId,
                    Amount = Math.Max(1, amount),
                    Name = $"Item {itemId}",
                    IconUrl = BuildItemIconUrl(itemId)
                });
            }
        }
        else if (bonusItemsToken is JArray bonusItemsArray)
        {
            foreach (var token in bonusItemsArray.OfType<JObject>())
            {
                // In the array form the id comes from id, item_id or db_id, and the amount from
                // amount or quantity, floored at 1.
                var itemId = token.Value<int?>("id")
                             ?? token.Value<int?>("item_id")
                             ?? token.Value<int?>("db_id")
                             ?? 0;
                bonusItems.Add(new ClassicSpecialOfferRewardSummary
                {
                    Id = itemId,
                    Amount = Math.Max(1, token.Value<int?>("amount") ?? token.Value<int?>("quantity") ?? 1),
                    Name = token.Value<string?>("name") ?? $"Item {itemId}",
                    IconUrl = itemId > 0 ? BuildItemIconUrl(itemId) : string.Empty
                });
            }
        }

        // Bonus items without a positive id are removed and the rest sorted by id. PriceUsd falls
        // back from price_usd to price; DisplayOrder and TotalTiers default to 1, cadence to
        // monthly and delivery mode to both.
        return new ClassicSpecialOfferSummary
        {
            Id = data.Value<int?>("id") ?? 0,
            CampaignId = data.Value<int?>("campaign_id") ?? 0,
            CampaignName = data.Value<string?>("campaign_name") ?? string.Empty,
            CampaignCadence = data.Value<string?>("campaign_cadence") ?? "monthly",
            Title = data.Value<string?>("title") ?? "Special Offer",
            Subtitle = data.Value<string?>("subtitle"),
            Description = data.Value<string?>("description"),
            ValueLabel = data.Value<string?>("value_label"),
            BadgeText = data.Value<string?>("badge_text"),
            LimitedText = data.Value<string?>("limited_text"),
            BackgroundImage = data.Value<string?>("background_image") ?? string.Empty,
            DeliveryMode = data.Value<string?>("delivery_mode") ?? "both",
            PriceUsd = data.Value<decimal?>("price_usd") ?? data.Value<decimal?>("price") ?? 0,
            DisplayOrder = data.Value<int?>("display_order") ?? 1,
            TotalTiers = data.Value<int?>("total_tiers") ?? 1,
            BaseCreditAmount = data.Value<double?>("base_credit_amount") ?? 0,
            BonusBloodLumen = data.Value<double?>("bonus_blood_lumen") ?? 0,
            BonusJadens = data.Value<double?>("bonus_jadens") ?? 0,
            BonusPercentBloodLumen = data.Value<int?>("bonus_percent_blood_lumen") ?? 0,
            BonusPercentJadens = data.Value<int?>("bonus_percent_jadens") ?? 0,
            TotalBloodLumen = data.Value<double?>("total_blood_lumen") ?? 0,
            TotalJadens = data.Value<double?>("total_jadens") ?? 0,
            StartDateUtc = ParseIsoDateTime(data.Value<string?>("start_date")),
            EndDateUtc = ParseIsoDateTime(data.Value<string?>("end_date")),
            PopupChancePercent = data.Value<int?>("popup_chance_percent") ?? 0,
            BonusItems = bonusItems
                .Where(item => item.Id > 0)
                .OrderBy(item => item.Id)
                .ToList()
        };
    }

    /// <summary>
    /// items is an object whose keys are either lumen or numeric item ids; other keys are ignored
    /// and amounts are floored at 1. Example: {"lumen": 300, "77": 2} gives Lumen x300 and Item 77
    /// x2.
    /// </summary>
    private static ClassicLoginPopupEventSummary ParseLoginPopupEvent(JObject data)
    {
        var rewards = new List<ClassicSpecialOfferRewardSummary>();
        if (data["items"] is JObject itemsObject)
        {
            foreach (var property in itemsObject.Properties())
            {
                var amount = Math.Max(1, property.Value.Value<int?>() ?? 1);
                // A lumen key becomes a currency reward with id 0 and no icon; id-0 entries are
                // not filtered out of this list.
                if (string.Equals(property.Name, "lumen", StringComparison.OrdinalIgnoreCase))
                {
                    rewards.Add(new ClassicSpecialOfferRewardSummary
                    {
                        Id = 0,
                        Amount = amount,
                        Name = "Lumen",
                        IconUrl = string.Empty
                    });
                    continue;
                }

                if (int.TryParse(property.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var itemId))
                {
                    rewards.Add(new ClassicSpecialOfferRewardSummary
                    {
                        Id = itemId,
                        Amount = amount,
                        Name = $"Item {itemId}",
                        IconUrl = BuildItemIconUrl(itemId)
                    });
                }
            }
        }

        return new ClassicLoginPopupEventSummary
        {
            Id = data.Value<int?>("id") ?? 0,
            Name = data.Value<string?>("name") ?? string.Empty,
            Title = data.Value<string?>("title") ?? "Special Event",
            Description = data.Value<string?>("description") ?? string.Empty,
            BackgroundImage = data.Value<string?>("icon") ?? string.Empty,
            StartDateUtc = ParseIsoDateTime(data.Value<string?>("start_date")),
            EndDateUtc = ParseIsoDateTime(data.Value<string?>("end_date")),
            Rewards = rewards
        };
    }

    /// <summary>
    /// Accepts several key spellings: id, item_id or item_db_id; quantity or amount, at least 1;
    /// odds or chance, default 0. Rarity defaults to common, and the icon URL is empty when no id
    /// is found.
    /// </summary>
    private static ClassicLotteryRewardSummary ParseLotteryReward(JToken token)
    {
        var itemId = token.Value<int?>("id")
                     ?? token.Value<int?>("item_id")
                     ?? token.Value<int?>("item_db_id")
                     ?? 0;
        return new ClassicLotteryRewardSummary
        {
            Id = itemId,
            Name = token.Value<string?>("name") ?? $"Item {itemId}",
            Quantity = Math.Max(1, token.Value<int?>("quantity")
                                   ?? token.Value<int?>("amount")
                                   ?? 1),
            Odds = token.Value<double?>("odds")
                   ?? token.Value<double?>("chance")
                   ?? 0,
            Rarity = token.Value<string?>("rarity") ?? "common",
            IconUrl = itemId > 0 ? BuildItemIconUrl(itemId) : string.Empty
        };
    }

    // Apply profile identity data (border, picture, etc.) onto an account summary.
    public static void ApplyProfileIdentity(
        ClassicAccountSummary account,
        ClassicProfileIdentitySummary? identity)
    {
        // A null identity leaves the account unchanged and logs nothing.
        if (identity is null)
        {
            return;
        }

        // The border is the one field with a guard: an identity border of 1 does not replace a
        // different account border, and that skip is logged. Example: account 5 with identity 1
        // keeps 5; account 1 with identity 7 becomes 7; a blank identity border changes nothing.
        var accountBorder = string.IsNullOrWhiteSpace(account.SelectedBorder)
            ? "1"
            : account.SelectedBorder.Trim();
        var identityBorder = string.IsNullOrWhiteSpace(identity.SelectedBorder)
            ? null
            : identity.SelectedBorder.Trim();

        if (!string.IsNullOrWhiteSpace(identityBorder))
        {
            var isFallbackOverwrite = string.Equals(identityBorder, "1", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(accountBorder, "1", StringComparison.OrdinalIgnoreCase);

            if (isFallbackOverwrite)
            {
                LauncherDiagnosticsLog.AppendLauncher(
                    nameof(ClassicApiService),
                    $"Skipped identity border overwrite. Account border '{accountBorder}' was kept over fallback identity border '{identityBorder}'.");
            }
            else
            {
                account.SelectedBorder = identityBorder;
            }
        }

        // The picture is replaced only by a non-blank identity value. The other identity fields
        // replace the account's whenever they are non-null, so an empty string from the identity
        // does overwrite them.
        account.SelectedPicture = string.IsNullOrWhiteSpace(identity.SelectedPicture) ? account.SelectedPicture : identity.SelectedPicture;
        account.ProfileImageBase64 = identity.ProfileImageBase64 ?? account.ProfileImageBase64;
        account.DiscordId = identity.DiscordId ?? account.DiscordId;
        account.DiscordAvatarUrl = identity.DiscordAvatarUrl ?? account.DiscordAvatarUrl;
        account.DiscordUsername = identity.DiscordUsername ?? account.DiscordUsername;

        // With no picture chosen but a known Discord id, the picture falls back to the discord
        // choice.
        if (string.IsNullOrWhiteSpace(account.SelectedPicture) && !string.IsNullOrWhiteSpace(account.DiscordId))
        {
            account.SelectedPicture = "discord";
        }

        // Logs the merged result on every call with a non-null identity.
        LauncherDiagnosticsLog.AppendLauncher(
            nameof(ClassicApiService),
            $"Applied profile identity. Account border='{account.SelectedBorder}', picture='{account.SelectedPicture ?? "<null>"}', discord='{account.DiscordUsername ?? "<null>"}'.");
    }

    /// <summary>
    /// In read-only preview the request is a GET with no body; otherwise it is a POST carrying the
    /// username. In preview mode ConnectedPreviewPolicy still decides whether the GET may go out.
    /// </summary>
    public async Task<IdentityProgressSummary> GetIdentityProgressAsync(
        LauncherSettings settings,
        string username,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var response = await SendJsonAsync(
            $"{settings.BackendBaseUrl.TrimEnd('/')}/identity/progress/",
            readOnlyPreview ? HttpMethod.Get : HttpMethod.Post,
            readOnlyPreview ? null : new { username },
            accessToken,
            cancellationToken,
            settings.SelectedServerProfileCode);

        // A missing or empty borders array throws InvalidDataException instead of returning an
        // empty summary.
        if (response["borders"] is not JArray borders || borders.Count == 0)
        {
            throw new InvalidDataException("Achievement progress is not available.");
        }

        // PartialQuestHistory is true only when coverage.quests.history_is_partial is exactly
        // true. A row's current value stays null when absent, while its target defaults to 0 and
        // its text fields to empty strings.
        return new IdentityProgressSummary
        {
            PartialQuestHistory = response["coverage"]?["quests"]?.Value<bool?>("history_is_partial") == true,
            Borders = borders.Select(border => new IdentityBorderProgress
            {
                Id = border.Value<string?>("id") ?? "",
                Name = border.Value<string?>("name") ?? "",
                Requirement = border.Value<string?>("requirement") ?? "",
                Description = border.Value<string?>("description") ?? "",
                Unlocked = border.Value<bool?>("unlocked") ?? false,
                Pending = border.Value<bool?>("pending") ?? false,
                Note = border.Value<string?>("note") ?? "",
                Rows = (border["rows"] as JArray ?? []).Select(row => new IdentityProgressRow(
                    row.Value<string?>("metric") ?? "",
                    row.Value<string?>("label") ?? "",
                    row.Value<double?>("current"),
                    row.Value<double?>("target") ?? 0)).ToArray()
            }).ToArray()
        };
    }
}
