/*
 * Plain data models for an account, its launcher server access, roles, votes, shop items,
 * lotteries and donation offers. Only two of them carry logic. The account summary decides whether
 * a server profile code is reachable. The shop item keeps an integer quantity and its text form in
 * step, clamping the quantity and raising a change notification for TotalPrice. CommunityToolkit's
 * ObservableObject generates the observable properties and their partial change hooks.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuaviRia.Core.Models;

public sealed class ClassicAccountSummary
{
    public string Username { get; set; } = string.Empty;
    public string? Email { get; set; }
    public DateTimeOffset? JoinedAtUtc { get; set; }
    public bool IsOnline { get; set; }
    public int GlobalLevel { get; set; }
    public int VipLevel { get; set; }
    public double BloodLumen { get; set; }
    public double Lumen { get; set; }
    public double Gold { get; set; }
    public double PvpEventTokens { get; set; }
    public int WebsiteVotes { get; set; }
    public int MonthlyVotes { get; set; }
    public double MonthlyDonatedBloodLumen { get; set; }
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public long OnlineHours { get; set; }
    public string? SelectedPicture { get; set; }
    public string? ProfileImageBase64 { get; set; }
    public string SelectedBorder { get; set; } = "1";
    public string? DiscordId { get; set; }
    public string? DiscordAvatarUrl { get; set; }
    public string? DiscordUsername { get; set; }
    public List<ClassicRoleSummary> Roles { get; set; } = [];
    /// <summary>
    /// HasUserAccess-style checks are not involved here; VoteConfirmationPolicy.HasNewVote scans
    /// this list and ignores entries without a CreatedAtUtc.
    /// </summary>
    public List<ClassicVoteSummary> LatestVotes { get; set; } = [];
    public ClassicLauncherAccessSummary Launcher { get; set; } = new();

    /// <summary>
    /// Both sides are normalized before comparing, so "high-rate" matches an allowed code "RUSH".
    /// The classic profile, and any unrecognised or null code (which also normalizes to classic),
    /// returns true without looking at Launcher. AllowedServerCodes grants access on a code match
    /// alone, while a Servers entry also needs IsEnabled.
    /// </summary>
    public bool CanAccessServerProfile(string serverProfileCode)
    {
        var normalized = NormalizeServerProfileCode(serverProfileCode);
        return normalized == "classic"
            || Launcher.AllowedServerCodes.Any(code => string.Equals(NormalizeServerProfileCode(code), normalized, StringComparison.OrdinalIgnoreCase))
            || Launcher.Servers.Any(server => string.Equals(NormalizeServerProfileCode(server.Code), normalized, StringComparison.OrdinalIgnoreCase) && server.IsEnabled);
    }

    /// <summary>
    /// Trims and lowercases first, so " HIGH_RATE " becomes "rush" and "Main" becomes "main".
    /// Anything else, including null or blank input, falls through to "classic".
    /// </summary>
    private static string NormalizeServerProfileCode(string? serverProfileCode)
    {
        var normalized = (serverProfileCode ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "main" => "main",
            "rush" or "highrate" or "high-rate" or "high_rate" => "rush",
            _ => "classic"
        };
    }
}

public sealed class ClassicLauncherAccessSummary
{
    public List<string> AllowedServerCodes { get; set; } = [];
    /// <summary>
    /// A server listed here grants access in CanAccessServerProfile only when its IsEnabled flag is
    /// set.
    /// </summary>
    public List<ClassicLauncherServerSummary> Servers { get; set; } = [];
}

public sealed class ClassicLauncherServerSummary
{
    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsVisible { get; set; }
    public bool IsEnabled { get; set; }
    public bool VisibleToAll { get; set; }
    public bool HasUserAccess { get; set; }
    public string? WebsiteUrl { get; set; }
    public string? BackendUrl { get; set; }
    public string? ManifestUrl { get; set; }
    public string? VersionUrl { get; set; }
    public string? ManifestUrlRu { get; set; }
    public string? VersionUrlRu { get; set; }
}

public sealed class ClassicRoleSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Level { get; set; }
    public string Faction { get; set; } = string.Empty;
    public string Affinity { get; set; } = string.Empty;
    public bool Ascended { get; set; }
    public string AscensionText => Ascended ? "Ascended" : "Pre-Ascended";
    public int PvpEventTokens { get; set; }
    public bool IsLogged { get; set; }
    public int? LastRealm { get; set; }
    public DateTimeOffset? LastLoginAtUtc { get; set; }

    public override string ToString()
    {
        // Produces text such as "Name   Lv 60   Faction", with three spaces between the parts.
        return $"{Name}   Lv {Level}   {Faction}";
    }
}

public sealed class ClassicVoteSummary
{
    public string Website { get; set; } = string.Empty;
    public DateTimeOffset? CreatedAtUtc { get; set; }
    public string CreatedAtText { get; set; } = string.Empty;
}

public sealed partial class ClassicShopItemSummary : ObservableObject
{
    /// <summary>
    /// Set while one change hook writes the other property, so the text hook does not re-parse a
    /// value it was just given and loop back.
    /// </summary>
    private bool _syncingRequestedQuantityText;

    public int Id { get; set; }
    public int ItemDbId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string IconUrl { get; set; } = string.Empty;
    public int Amount { get; set; }
    public int Price { get; set; }
    public string Category { get; set; } = string.Empty;
    public string SubCategory { get; set; } = string.Empty;
    /// <summary>
    /// The quantity clamp uses Math.Max(1, MaxAmount), so a zero or negative MaxAmount behaves as
    /// 1.
    /// </summary>
    public int MaxAmount { get; set; } = 1;
    public string Currency { get; set; } = string.Empty;

    [ObservableProperty]
    private int requestedQuantity = 1;

    [ObservableProperty]
    private string requestedQuantityText = "1";

    /// <summary>
    /// With MaxAmount 5, a value of 9 is replaced by 5. That assignment re-enters this hook with 5,
    /// which syncs the text and notifies TotalPrice, so the early return keeps those steps from
    /// running twice. A value of 0 becomes 1 the same way.
    /// </summary>
    partial void OnRequestedQuantityChanged(int value)
    {
        var normalized = Math.Clamp(value, 1, Math.Max(1, MaxAmount));
        if (normalized != value)
        {
            RequestedQuantity = normalized;
            return;
        }

        // This also canonicalises typed text: "007" parses to 7 and the text is rewritten as "7".
        // Typing "9" with a maximum of 5 shows "5".
        if (!_syncingRequestedQuantityText)
        {
            _syncingRequestedQuantityText = true;
            RequestedQuantityText = normalized.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _syncingRequestedQuantityText = false;
        }

        OnPropertyChanged(nameof(TotalPrice));
    }

    /// <summary>
    /// Empty or whitespace text is left alone so the field can be cleared while typing.
    /// NumberStyles.None accepts digits only, so "-3", "+3", " 3", "1,000" and values too large for
    /// int fail to parse. In those cases the text is reset to the current quantity. If the parsed
    /// value equals the current quantity, the generated setter raises no change, so the text stays
    /// as typed.
    /// </summary>
    partial void OnRequestedQuantityTextChanged(string? value)
    {
        if (_syncingRequestedQuantityText)
            return;

        if (string.IsNullOrWhiteSpace(value))
            return;

        if (int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            RequestedQuantity = parsed;
            return;
        }

        _syncingRequestedQuantityText = true;
        RequestedQuantityText = RequestedQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _syncingRequestedQuantityText = false;
    }

    /// <summary>
    /// The quantity is already at least 1 after the hooks run; for example 3 × 250 gives 750.
    /// </summary>
    public int TotalPrice => Math.Max(1, RequestedQuantity) * Price;
}

public sealed class ClassicLotterySummary
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Price { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Coin { get; set; } = "lumen";
    public string Rarity { get; set; } = "Rare";
    public string Description { get; set; } = string.Empty;
    public List<ClassicLotteryRewardSummary> Items { get; set; } = [];
}

public sealed class ClassicLotteryRewardSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Quantity { get; set; } = 1;
    public double Odds { get; set; }
    public string Rarity { get; set; } = "common";
    public string IconUrl { get; set; } = string.Empty;
}

public sealed class ClassicLotterySpinResultSummary
{
    public string Message { get; set; } = string.Empty;
    public ClassicLotteryRewardSummary? WinningItem { get; set; }
    public List<ClassicLotteryRewardSummary> Items { get; set; } = [];
}

public sealed partial class ClassicDonationOfferSummary : ObservableObject
{
    /// <summary>
    /// Generates an IsSelected property with change notification.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    public int PriceUsd { get; set; }
    public int CreditAmount { get; set; }

    /// <summary>
    /// The N0 format uses the current culture and no decimals, so 1500 shows as "$1,500" under an
    /// English culture.
    /// </summary>
    public string PriceText => $"${PriceUsd:N0}";
    public string PriceWithCurrencyText => PriceText + " USD";
    /// <summary>
    /// Negative credit amounts display as "0".
    /// </summary>
    public string CreditAmountText => $"{Math.Max(0, CreditAmount):N0}";
}

public sealed class ClassicDonationCheckoutResultSummary
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int CreditAmount { get; set; }
    public int PriceUsd { get; set; }
    public string PaymentChannel { get; set; } = "PayPal";
    public string DeliveryMethod { get; set; } = "in-website";
}
