/*
 * Builds the launcher's built-in lottery catalog, picks weighted rewards and chooses frame art for
 * the lottery screens. It also sets up the connected preview, hands out the game-hall token and
 * session key, and records patch failures for support. Spinner and wheel definitions come from
 * factory helpers whose rewards carry an icon URL derived from their id, and
 * PickLauncherLotteryReward draws one reward from a table by weight.
 * GetUtilityPreviewSnapshotAsync compares the session key before and after its request so a result
 * from a changed session is dropped. CapturePatchFailure fills the _patchSupport fields that
 * CopyPatchSupportDetails later reads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.Core.Services;
using QuaviRia.App.Services;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Threading;
using QuaviRia.Core.Models;
using QuaviRia.App.Localization;
using Microsoft.Win32;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The switch arms are tried top to bottom and the first match wins, so the Wheel group checks
    /// outrank the visual style. A wheel gets wheel-pic-1 only when simpleName contains both "maw"
    /// and "fortune"; "sapphire maw of fortune" matches, while a name lacking either word falls to
    /// wheel-pic.png. The name checks use ordinal, case-sensitive Contains, so the lowercase
    /// literals match only lowercase input. The coin comparisons ignore case.
    /// </summary>
    private static string GetLotteryFrameSource(ClassicLotterySummary lottery, LauncherLotteryGroup group, LauncherLotteryVisualStyle visualStyle, string simpleName) =>
    visualStyle switch
    {
        _ when group == LauncherLotteryGroup.Wheel && (!simpleName.Contains("maw", StringComparison.Ordinal) || !simpleName.Contains("fortune", StringComparison.Ordinal)) => "Assets/Lottery/wheel-pic.png",
        _ when group == LauncherLotteryGroup.Wheel => "Assets/Lottery/wheel-pic-1.png",
        LauncherLotteryVisualStyle.Crane => "Assets/Lottery/crane-lotto.png",
        LauncherLotteryVisualStyle.TreasureChest => "Assets/Lottery/treasure-chest-lotto-border.png",
        LauncherLotteryVisualStyle.Cultivator => "Assets/Lottery/cultivator-lotto-border.png",
        _ when simpleName.Contains("heavenly", StringComparison.Ordinal) => "Assets/Lottery/heavenly-mandate.png",
        _ when simpleName.Contains("pyramid", StringComparison.Ordinal) || string.Equals(lottery.Coin, "egyptian_relic", StringComparison.OrdinalIgnoreCase) => "Assets/Lottery/pyramid.png",
        _ when simpleName.Contains("winterfall", StringComparison.Ordinal) => "Assets/Lottery/slot-pic-5.png",
        _ when string.Equals(lottery.Coin, "blood_lumen", StringComparison.OrdinalIgnoreCase) => "Assets/Lottery/blood-lumen-lotto.png",
        _ => "Assets/Lottery/slot-pic-1.png"
    };

    /// <summary>
    /// A null name becomes empty. A typographic right quote becomes a plain apostrophe before
    /// trimming and invariant lowercasing, so "Tamer’s Riches " yields "tamer's riches".
    /// </summary>
    private static string NormalizeLotteryName(string? rawName) =>
        (rawName ?? string.Empty).Replace('’', '\'').Trim().ToLowerInvariant();

    /// <summary>
    /// Each character that is not a letter, digit or whitespace becomes a space, so the length is
    /// kept and no trimming or case change happens: "tamer's riches" becomes "tamer s riches".
    /// </summary>
    private static string SimplifyLotteryName(string rawName) =>
        new(rawName.Select(static ch => char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch) ? ch : ' ').ToArray());

    private int GetLauncherLotteryQuantity()
    {
        // Text that is empty, non-numeric or too large for an int fails TryParse and yields 1.
        // Parsed values are clamped to 1..MaxLauncherLotteryQuantity, so "0" and "-5" both give 1.
        return int.TryParse(LauncherLottoQuantityText, out var quantity)
            ? Math.Clamp(quantity, 1, MaxLauncherLotteryQuantity)
            : 1;
    }

    /// <summary>
    /// Only "legendary" and "epic" count, compared without regard to case; any other rarity, or
    /// null, returns false.
    /// </summary>
    private static bool IsLauncherLotteryJackpot(string rarity) =>
        string.Equals(rarity, "legendary", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(rarity, "epic", StringComparison.OrdinalIgnoreCase);

    private static LauncherLotteryReward PickLauncherLotteryReward(IReadOnlyList<LauncherLotteryReward> rewards)
    {
        // Each chance is floored at 0.01, so a zero or negative chance still gets a sliver of
        // weight and a non-empty table never totals zero. The weights need not sum to 1 because
        // the roll scales to their total.
        var totalWeight = rewards.Sum(reward => Math.Max(0.01, reward.Chance));
        // NextDouble is below 1, so the roll lies in [0, totalWeight).
        var roll = Random.Shared.NextDouble() * totalWeight;
        var cursor = 0d;
        foreach (var reward in rewards)
        {
            cursor += Math.Max(0.01, reward.Chance);
            // The cursor walks the cumulative weights. In Bit of All, a roll of 0.50 passes 0.26
            // and 0.48, then stops at 0.66, so Taichi Pill Pack is returned.
            if (roll <= cursor)
            {
                return reward;
            }
        }

        // The last reward is returned if accumulated rounding leaves the cursor just under the
        // roll. An empty list also reaches this line, and indexing it throws, so callers must pass
        // at least one reward.
        return rewards[^1];
    }

    /// <summary>
    /// Thirteen lotteries with ids 1 to 13: ids 1 to 11 are spinners and 12 and 13 are wheels. Each
    /// table lists six rewards from common to legendary, and every table's chances add up to 1.00.
    /// The first Reward argument is reused across lotteries as both id and icon seed, so reward ids
    /// are not unique across the catalog.
    /// </summary>
    private static List<LauncherLotteryDefinition> CreateLauncherLotteryCatalog() =>
    [
        CreateSpinnerLottery(
            1,
            "Bit of All",
            "Legendary",
            15,
            "Assets/Lottery/lumen.png",
            "Assets/Lottery/bit-of-all.png",
            "Assets/Lottery/slot-pic-1.png",
            LauncherLotteryVisualStyle.SlotMachine,
            "A dense lumen spinner with merit, sigils, and cultivation staples in one table.",
            [
                Reward(7614, "Merit Incense", 1, 0.26, "common"),
                Reward(6521, "Kylin Orb", 1, 0.22, "common"),
                Reward(4412, "Taichi Pill Pack", 2, 0.18, "rare"),
                Reward(5020, "Bronze Sigil", 1, 0.14, "rare"),
                Reward(1901, "Ancient Coin", 1, 0.12, "epic"),
                Reward(5487, "Chroma Bead", MaxLauncherLotteryQuantity, 0.08, "legendary")
            ]),
        CreateSpinnerLottery(
            2,
            "Levelling for Dummies",
            "Epic",
            18,
            "Assets/Lottery/lumen.png",
            "Assets/Lottery/leveling-lotto.png",
            "Assets/Lottery/slot-pic-1.png",
            LauncherLotteryVisualStyle.SlotMachine,
            "Progression-weighted pulls built around leveling mats and clean early power.",
            [
                Reward(7614, "Affinity Bead", 25, 0.30, "common"),
                Reward(6521, "Meditation Orb", 2, 0.23, "common"),
                Reward(4412, "Serenity Jade", 2, 0.18, "rare"),
                Reward(8842, "Mystic Scroll", 1, 0.14, "rare"),
                Reward(3310, "Celestial Blessing", 1, 0.10, "epic"),
                Reward(5487, "Blood Lumen Cache", 20, 0.05, "legendary")
            ]),
        CreateSpinnerLottery(
            3,
            "Tamer's Riches",
            "Epic",
            20,
            "Assets/Lottery/lumen.png",
            "Assets/Lottery/tamers-lotto.png",
            "Assets/Lottery/slot-pic-1.png",
            LauncherLotteryVisualStyle.SlotMachine,
            "A pet-leaning spinner with respectable rares and a bright top-end jackpot.",
            [
                Reward(7614, "Tamer Token", 10, 0.28, "common"),
                Reward(6521, "Binding Whistle", 2, 0.22, "common"),
                Reward(4412, "Spirit Collar", 1, 0.18, "rare"),
                Reward(1901, "Savage Fang", 3, 0.16, "rare"),
                Reward(3310, "Heaven Collar", 1, 0.10, "epic"),
                Reward(5487, "Golden Beast Cache", 1, 0.06, "legendary")
            ]),
        CreateSpinnerLottery(
            4,
            "Bloodsmelt Starter Kit",
            "Epic",
            22,
            "Assets/Lottery/lumen.png",
            "Assets/Lottery/bloodsmelt-starter-kit.png",
            "Assets/Lottery/slot-pic-1.png",
            LauncherLotteryVisualStyle.SlotMachine,
            "Starter kit pacing with compact rewards and a cleaner jackpot cadence.",
            [
                Reward(7614, "Smelt Ember", 12, 0.29, "common"),
                Reward(6521, "Forge Bloom", 2, 0.22, "common"),
                Reward(4412, "Heat Sigil", 2, 0.18, "rare"),
                Reward(8842, "Bloodstarter Pack", 1, 0.16, "rare"),
                Reward(3310, "Furnace Pearl", 1, 0.10, "epic"),
                Reward(5487, "Blood Smelt Cache", 25, 0.05, "legendary")
            ]),
        CreateSpinnerLottery(
            5,
            "Gold Scavanger",
            "Legendary",
            125,
            "Assets/Lottery/gold.png",
            "Assets/Lottery/gold-scavanger.png",
            "Assets/Lottery/slot-pic-1.png",
            LauncherLotteryVisualStyle.SlotMachine,
            "Gold-weighted pulls tuned for scavengers chasing high-value bursts.",
            [
                Reward(1901, "Gold Cache", 250, 0.34, "common"),
                Reward(7614, "Gilded Sigil", 5, 0.22, "common"),
                Reward(6521, "Merchant Crest", 2, 0.18, "rare"),
                Reward(4412, "Ancient Ledger", 1, 0.14, "rare"),
                Reward(3310, "Treasure Seal", 1, 0.08, "epic"),
                Reward(5487, "Grand Scavanger Vault", 1, 0.04, "legendary")
            ]),
        CreateSpinnerLottery(
            6,
            "Blood-Oath Invocation",
            "Legendary",
            30,
            "Assets/Lottery/blood-lumen.png",
            "Assets/Lottery/blue_lotto.png",
            "Assets/Lottery/blood-lumen-lotto.png",
            LauncherLotteryVisualStyle.SlotMachine,
            "Blood Lumen spinner with a harder red aura and rare-heavy pull table.",
            [
                Reward(5487, "Blood Lumen Cache", 30, 0.29, "common"),
                Reward(7614, "Oath Fragment", 12, 0.22, "common"),
                Reward(6521, "Blood Sigil", 3, 0.19, "rare"),
                Reward(4412, "Infernal Talisman", 1, 0.14, "rare"),
                Reward(3310, "Invocation Core", 1, 0.10, "epic"),
                Reward(8842, "Oathbound Reliquary", 1, 0.06, "legendary")
            ]),
        CreateSpinnerLottery(
            7,
            "Pyramid of Eternal Richness",
            "Legendary",
            35,
            "Assets/Lottery/blood-lumen.png",
            "Assets/Lottery/blue_lotto.png",
            "Assets/Lottery/pyramid.png",
            LauncherLotteryVisualStyle.SlotMachine,
            "A desert-lined spinner wrapped in a harsher relic frame and jackpot profile.",
            [
                Reward(7614, "Sun Relic", 15, 0.28, "common"),
                Reward(6521, "Desert Idol", 2, 0.22, "common"),
                Reward(4412, "Pharaoh Sigil", 1, 0.18, "rare"),
                Reward(1901, "Golden Scarab", 3, 0.16, "rare"),
                Reward(3310, "Eternal Tablet", 1, 0.10, "epic"),
                Reward(8842, "Pyramid Heart", 1, 0.06, "legendary")
            ]),
        CreateSpinnerLottery(
            8,
            "Golden Treasure",
            "Legendary",
            32,
            "Assets/Lottery/blood-lumen.png",
            "Assets/Lottery/blue_lotto.png",
            "Assets/Lottery/treasure-chest-lotto-border.png",
            LauncherLotteryVisualStyle.TreasureChest,
            "Treasure chest preview with burst drops and a heavier stash-fly feel.",
            [
                Reward(1901, "Treasure Note", 120, 0.30, "common"),
                Reward(7614, "Bronze Sigil", 3, 0.22, "common"),
                Reward(6521, "Kylin Orb", 1, 0.18, "rare"),
                Reward(4412, "Taichi Pill Pack", 2, 0.15, "rare"),
                Reward(3310, "Heaven Cache", 1, 0.10, "epic"),
                Reward(5487, "Golden Trove", 1, 0.05, "legendary")
            ]),
        CreateSpinnerLottery(
            9,
            "Heavenly Mandate",
            "Legendary",
            36,
            "Assets/Lottery/blood-lumen.png",
            "Assets/Lottery/blue_lotto.png",
            "Assets/Lottery/heavenly-mandate.png",
            LauncherLotteryVisualStyle.SlotMachine,
            "An ornate celestial slot surface with a brighter mandate frame and rarer spikes.",
            [
                Reward(7614, "Mandate Fragment", 12, 0.27, "common"),
                Reward(6521, "Sky Seal", 2, 0.22, "common"),
                Reward(4412, "Ascension Jade", 2, 0.19, "rare"),
                Reward(1901, "Celestial Coin", 5, 0.16, "rare"),
                Reward(3310, "Heaven's Verdict", 1, 0.10, "epic"),
                Reward(5487, "Grand Heavenly Mandate", 1, 0.06, "legendary")
            ]),
        CreateSpinnerLottery(
            10,
            "Celestial Crane",
            "Legendary",
            22,
            "Assets/Lottery/pvp.png",
            "Assets/Lottery/blue_lotto.png",
            "Assets/Lottery/crane-lotto.png",
            LauncherLotteryVisualStyle.Crane,
            "Crane summon preview with cleaner card focus and bird-led payout cadence.",
            [
                Reward(7614, "Feather Sigil", 8, 0.28, "common"),
                Reward(6521, "Sky Feather", 2, 0.22, "common"),
                Reward(4412, "Crane Wing Token", 2, 0.18, "rare"),
                Reward(1901, "Celestial Plume", 1, 0.16, "rare"),
                Reward(3310, "Crane Core", 1, 0.10, "epic"),
                Reward(5487, "Grand Crane Cache", 1, 0.06, "legendary")
            ]),
        CreateSpinnerLottery(
            11,
            "Cultivator's Storm",
            "Legendary",
            40,
            "Assets/Lottery/gold.png",
            "Assets/Lottery/green_lotto.jpg",
            "Assets/Lottery/cultivator-lotto-border.png",
            LauncherLotteryVisualStyle.Cultivator,
            "Lightning-charged cultivator preview with sword strikes before the payout burst.",
            [
                Reward(7614, "Storm Bead", 15, 0.28, "common"),
                Reward(6521, "Meditation Orb", 2, 0.22, "common"),
                Reward(4412, "Serenity Jade", 2, 0.18, "rare"),
                Reward(1901, "Ascension Coin", 4, 0.16, "rare"),
                Reward(3310, "Breakthrough Core", 1, 0.10, "epic"),
                Reward(5487, "Cultivator's Relic", 1, 0.06, "legendary")
            ]),
        CreateWheelLottery(
            12,
            "Definitely Buy This (In Trust we Lucky)",
            "Epic",
            12,
            "Assets/Lottery/lumen.png",
            "Assets/Lottery/trust-luck.png",
            "Assets/Lottery/wheel-pic.png",
            "A circular fortune wheel tuned for cleaner mid-roll cadence and visible top prize bias.",
            [
                Reward(7614, "Trust Fragment", 10, 0.28, "common"),
                Reward(6521, "Lucky Jade", 2, 0.22, "common"),
                Reward(4412, "Fortune Sigil", 2, 0.18, "rare"),
                Reward(1901, "Maw Token", 2, 0.16, "rare"),
                Reward(3310, "Faith Cache", 1, 0.10, "epic"),
                Reward(5487, "Blessed Trust Hoard", 1, 0.06, "legendary")
            ]),
        CreateWheelLottery(
            13,
            "Sapphire Maw of Fortune",
            "Legendary",
            18,
            "Assets/Lottery/lumen.png",
            "Assets/Lottery/maw-lotto.png",
            "Assets/Lottery/wheel-pic-1.png",
            "A sapphire wheel surface with the same circular layout the website page uses for wheel lottos.",
            [
                Reward(7614, "Sapphire Fang", 12, 0.29, "common"),
                Reward(6521, "Ocean Orb", 2, 0.22, "common"),
                Reward(4412, "Maw Crest", 2, 0.18, "rare"),
                Reward(1901, "Deep Coin", 3, 0.16, "rare"),
                Reward(3310, "Sapphire Crown", 1, 0.09, "epic"),
                Reward(5487, "Maw of Fortune Cache", 1, 0.06, "legendary")
            ])
    ];

    /// <summary>
    /// Fixes Group to Spinner while letting the caller choose the visual style, which is why
    /// spinners can be slots, crane, treasure chest or cultivator.
    /// </summary>
    private static LauncherLotteryDefinition CreateSpinnerLottery(
        int id,
        string name,
        string rarityLabel,
        int price,
        string currencyIconSource,
        string heroImageSource,
        string frameImageSource,
        LauncherLotteryVisualStyle visualStyle,
        string description,
        IReadOnlyList<LauncherLotteryReward> items) => new()
        {
            Id = id,
            Group = LauncherLotteryGroup.Spinner,
            Name = name,
            RarityLabel = rarityLabel,
            Price = price,
            CurrencyIconSource = currencyIconSource,
            HeroImageSource = heroImageSource,
            FrameImageSource = frameImageSource,
            VisualStyle = visualStyle,
            Description = description,
            Items = items
        };

    /// <summary>
    /// Fixes both Group and VisualStyle to Wheel, and the Wheel group is what GetLotteryFrameSource
    /// tests first.
    /// </summary>
    private static LauncherLotteryDefinition CreateWheelLottery(
        int id,
        string name,
        string rarityLabel,
        int price,
        string currencyIconSource,
        string heroImageSource,
        string frameImageSource,
        string description,
        IReadOnlyList<LauncherLotteryReward> items) => new()
        {
            Id = id,
            Group = LauncherLotteryGroup.Wheel,
            Name = name,
            RarityLabel = rarityLabel,
            Price = price,
            CurrencyIconSource = currencyIconSource,
            HeroImageSource = heroImageSource,
            FrameImageSource = frameImageSource,
            VisualStyle = LauncherLotteryVisualStyle.Wheel,
            Description = description,
            Items = items
        };

    /// <summary>
    /// The same seed becomes the reward Id and drives BuildJdIconSource, so changing a reward's id
    /// also changes its icon.
    /// </summary>
    private static LauncherLotteryReward Reward(int iconSeed, string name, int amount, double chance, string rarity) => new()
    {
        Id = iconSeed,
        Name = name,
        Amount = amount,
        Chance = chance,
        Rarity = rarity,
        IconSource = BuildJdIconSource(iconSeed)
    };

    private static string BuildJdIconSource(int itemId)
    {
        var text = itemId.ToString();
        // Each digit becomes its own path segment, so 7614 yields 7/6/1/4 followed by 7614.png.
        var pathSegments = string.Join("/", text.ToCharArray());
        return $"https://static.itemicons.example/jd/ico/{pathSegments}/{text}.png";
    }
    public async Task InitializeConnectedPreviewAsync()
    {
        // Normal initialization runs first; the assignments after it then point the settings at
        // the brand's backend and website.
        await InitializeAsync();
        _settings.BackendBaseUrl = QuaviRia.Core.Infrastructure.RespawnBrand.BackendBaseUrl;
        _settings.WebsiteBaseUrl = QuaviRia.Core.Infrastructure.RespawnBrand.WebsiteBaseUrl;
        // The classic profile is required, because GetGameHallAccessToken returns null for any
        // other profile.
        SelectedServerProfileCode = "classic";
        RememberCurrentAccount = false;
        StatusHeadline = "Live account preview — sign in. Purchases, claims, patching and client launch are disabled.";
        // The realm status refresh runs last, so it uses the URLs and profile set above.
        await RefreshRealmStatusAsync();
    }

    public async Task<object?> GetUtilityPreviewSnapshotAsync()
    {
        var token = GetGameHallAccessToken();
        // Outside the connected preview the result reports unavailable as false. Inside it, a
        // missing token reports true.
        if (!App.IsConnectedPreview || token is null)
        {
            return new { unavailable = App.IsConnectedPreview };
        }

        // The session key is captured before the await so the result can be checked against the
        // session that is current once the request returns.
        var requestSession = GetGameHallSessionKey();
        var snapshot = await _classicApiService.GetUtilityPreviewAsync(_settings, token);
        // If the user signed out or switched account during the request, the key differs and the
        // snapshot is replaced with an unavailable marker.
        return requestSession == GetGameHallSessionKey() ? snapshot : new { unavailable = true };
    }

    public string? GetGameHallAccessToken()
    {
        // A token is handed out only while authenticated on the classic profile, matched without
        // regard to case.
        if (!IsAuthenticated || !string.Equals(SelectedServerProfileCode, "classic", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return _classicAccessToken;
    }

    /// <summary>
    /// The key combines the classic prefix with the lowercased username, so "UserOne" gives
    /// "classic:userone". It is null when there is no token or the username is blank.
    /// </summary>
    public string? GetGameHallSessionKey() => GetGameHallAccessToken() is string _ && !string.IsNullOrWhiteSpace(AccountSummary?.Username)
        ? $"classic:{AccountSummary!.Username.ToLowerInvariant()}"
        : null;

    /// <summary>
    /// The translated template is formatted with the PID and install root first. The exe-name
    /// replacement then runs on the whole formatted text, so it changes nothing if a translation
    /// lacks that literal. The text is empty whenever the selected client is not running.
    /// </summary>
    public string BlockingClientDetail => IsSelectedClientRunning
        ? string.Format(
            QuaviRia.App.Localization.LauncherLanguage.Current.Translate("Running client: elementclient.exe (PID {0}). Folder: {1}. Close this client normally, then retry."),
            PresenceSnapshot?.ProcessId,
            SelectedInstall?.RootPath).Replace("elementclient.exe", "elementclient.exe / elementclient64.exe")
        : string.Empty;

    private void CapturePatchFailure(Exception error, string stage)
    {
        // These fields persist until the next failure and feed CopyPatchSupportDetails.
        _patchSupportStage = stage;
        _patchSupportCode = PatchSupportSummary.FailureCode(error);
        // Each failure gets a fresh 32-hex-digit reference in "N" format, with no hyphens, which
        // also appears in the log line below.
        _patchSupportReference = Guid.NewGuid().ToString("N");
        _patchSupportReason = (error as PatchPreflightException)?.Result.FailureReason;
        // A PatchPreflightException supplies its own Win32 code. Otherwise, an HResult whose upper
        // 16 bits are 0x8007 wraps a Win32 error in its low 16 bits, so 0x80070005 yields 5. Any
        // other HResult leaves the field null.
        _patchSupportWin32Error = error is PatchPreflightException preflight ? preflight.Result.Win32Error : ((error.HResult & unchecked((int)0xffff0000)) == unchecked((int)0x80070000) ? error.HResult & 0xffff : null);
        // Clearing the status keeps an earlier "copied" or "busy" message from appearing next to a
        // new failure.
        PatchSupportStatus = string.Empty;
        AddLog($"Patch support reference: {_patchSupportReference}; stage={stage}; code={_patchSupportCode}");
    }

    private void SetPatchApplyFailureState(Exception error, GameInstallInfo install)
    {
        // The failure is captured first so the support fields describe this error before the
        // user-facing messages are set.
        CapturePatchFailure(error, "apply");
        PatchApplyStatus = "Modern patch apply failed: " + BuildPatchApplyFailureMessage(error, install);
        // A valid install means an existing client was being updated; otherwise a fresh install
        // failed.
        StatusHeadline = install.IsValid
            ? "Client update failed."
            : "Client install failed.";
        ClientWorkDetail = LauncherLanguage.Current.Translate(PatchSupportSummary.RecoveryAdvice(error));
        // Progress is reset and the plan cleared so no stale patch state remains after the
        // failure.
        PatchProgressPercent = 0;
        PatchPlan = null;
    }

    /// <summary>
    /// The toolkit attribute generates a bindable command that invokes this method.
    /// </summary>
    [RelayCommand]
    private void CopyPatchSupportDetails()
    {
        // The summary takes version, profile, locale and language values plus the stored failure
        // fields. Before any failure has been captured, those fields still hold their defaults.
        var details = PatchSupportSummary.Build(
            LauncherVersion,
            SelectedServerProfileCode,
            SelectedClientLocaleCode,
            LocalClientVersion,
            RemoteClientVersion,
            _patchSupportStage,
            _patchSupportCode,
            _patchSupportReference,
            SelectedUiLanguage,
            _patchSupportReason,
            _patchSupportWin32Error);
        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard,
            // which the catch below turns into a retry message; other exceptions are not caught
            // here.
            System.Windows.Clipboard.SetText(details);
            PatchSupportStatus = "Support details copied. No account, path or credentials included.";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            PatchSupportStatus = "Clipboard is busy. Please try copying again.";
        }
    }
}
