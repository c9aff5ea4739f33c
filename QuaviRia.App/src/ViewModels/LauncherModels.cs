/*
 * Defines the models that the launcher's view models bind to. These cover lottery definitions and
 * rewards, and the display items for the spinner reel, the wheel canvas, the result grid and the
 * reveal burst. They also cover toasts, patch-plan presentation and checkout requests. Fixed data
 * uses init-only properties. Display items derive from ObservableObject, so fields marked
 * ObservableProperty generate notifying properties. Derived text such as ShortName and AmountText
 * is computed on each read, and the generated partial OnXChanged hooks raise its change notice.
 * PatchTransferDisplay turns byte counts and progress reports into status lines.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.Core.Models;

namespace QuaviRia.App.ViewModels;

/// <summary>
/// Outcome of checking an install target. Valid leaves ReasonCode and Message empty, so callers
/// should test IsBlocked rather than inspect the strings.
/// </summary>
internal readonly record struct InstallTargetAssessment(
    bool IsBlocked,
    string ReasonCode,
    string Message)
{
    public static InstallTargetAssessment Valid() => new(false, string.Empty, string.Empty);

    public static InstallTargetAssessment Blocked(string reasonCode, string message) => new(true, reasonCode, message);
}

/// <summary>
/// ViewModel lottery definition.
/// </summary>
public sealed partial class LauncherLotteryDefinition : ObservableObject
{
    public int Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public LauncherLotteryGroup Group { get; init; }

    public int Price { get; init; }

    public string RarityLabel { get; init; } = "Rare";

    public LauncherLotteryVisualStyle VisualStyle { get; init; }

    public string CurrencyIconSource { get; init; } = "Assets/Lottery/lumen.png";

    public string HeroImageSource { get; init; } = "Assets/Lottery/blue_lotto.png";

    public string FrameImageSource { get; init; } = "Assets/Lottery/slot-pic-1.png";

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array, so a definition built without rewards has an empty Items list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<LauncherLotteryReward> Items { get; init; } = Array.Empty<LauncherLotteryReward>();

    [ObservableProperty]
    private bool isSelected;
}

/// <summary>
/// ViewModel lottery reward.
/// </summary>
public sealed class LauncherLotteryReward
{
    public int Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Rarity { get; init; } = "common";

    public string IconSource { get; init; } = string.Empty;

    public int Amount { get; init; }

    public double Chance { get; init; }

    /// <summary>
    /// Clamps the shown amount to at least 1, so 0 or a negative value prints as x1. N0 adds group
    /// separators, so 1500 prints as x1,500 under an en-US culture.
    /// </summary>
    public string AmountText => $"x{Math.Max(1, Amount):N0}";

    /// <summary>
    /// Chance is a fraction of one. 0.125 is multiplied to 12.5 and prints as 12.5%, while 0.05
    /// prints as 5% because the optional decimal place is dropped when it is zero.
    /// </summary>
    public string ChanceText => $"{Chance * 100d:0.#}%";
}

public sealed partial class LauncherLotteryReelItem : ObservableObject
{
    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string iconSource = string.Empty;

    [ObservableProperty]
    private int amount;

    [ObservableProperty]
    private string rarity = "common";

    [ObservableProperty]
    private bool isCenterRow;

    [ObservableProperty]
    private bool isWinning;

    public string AmountText => $"x{Math.Max(1, Amount):N0}";

    /// <summary>
    /// Null or whitespace-only names fall back to a fixed label. Names up to 16 characters pass
    /// unchanged. A 20-character name keeps its first 14 characters plus three dots, 17 characters
    /// in all.
    /// </summary>
    public string ShortName => string.IsNullOrWhiteSpace(Name)
        ? "Reward"
        : Name.Length <= 16
            ? Name
            : Name[..14] + "...";

    /// <summary>
    /// ShortName and AmountText have no backing field, so these hooks raise their notices whenever
    /// the generated Name or Amount setter stores a new value.
    /// </summary>
    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(ShortName));

    partial void OnAmountChanged(int value) => OnPropertyChanged(nameof(AmountText));
}

/// <summary>
/// ViewModel item used only by the flat Wheel spectacle canvas.
/// </summary>
public sealed partial class LauncherWheelPreviewSlot : ObservableObject
{
    [ObservableProperty]
    private bool isTopPrize;

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private int amount;

    [ObservableProperty]
    private string iconSource = string.Empty;

    [ObservableProperty]
    private string rarity = "common";

    [ObservableProperty]
    private bool isHighlighted;

    [ObservableProperty]
    private bool isWinning;

    /// <summary>
    /// Index and canvas position are fixed at creation, so a slot keeps its place on the wheel
    /// while ApplyReward swaps what it shows.
    /// </summary>
    public int Index { get; init; }

    public double CanvasLeft { get; init; }

    public double CanvasTop { get; init; }

    /// <summary>
    /// Uses a shorter cut than the reel item. Names over 14 characters keep 12 characters plus
    /// three dots, 15 characters in all.
    /// </summary>
    public string ShortName => string.IsNullOrWhiteSpace(Name)
        ? "Reward"
        : Name.Length <= 14
            ? Name
            : Name[..12] + "...";

    public string AmountText => $"x{Math.Max(1, Amount):N0}";

    /// <summary>
    /// Copies a reward's display fields through the generated setters, so each change notifies the
    /// view and the Name and Amount hooks refresh the derived text. IsTopPrize, IsHighlighted,
    /// IsWinning, Index and position are left as they were.
    /// </summary>
    internal void ApplyReward(LauncherLotteryReward reward)
    {
        Name = reward.Name;
        Amount = reward.Amount;
        IconSource = reward.IconSource;
        Rarity = reward.Rarity;
    }

    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(ShortName));

    partial void OnAmountChanged(int value) => OnPropertyChanged(nameof(AmountText));
}

/// <summary>
/// Compact flat-card lottery reward item used by the result grid.
/// </summary>
public sealed partial class LauncherLotteryCardItem : ObservableObject
{
    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string iconSource = string.Empty;

    [ObservableProperty]
    private int amount;

    [ObservableProperty]
    private string rarity = "common";

    [ObservableProperty]
    private bool isHighlighted;

    [ObservableProperty]
    private bool isWinning;

    public string AmountText => $"x{Math.Max(1, Amount):N0}";
}

/// <summary>
/// Viewport-local particle metadata for the incremental Gacha reveal burst.
/// </summary>
public sealed class LauncherLottoBurstItem
{
    /// <summary>
    /// Coordinates are relative to the reveal viewport. AmountText is stored as finished text
    /// rather than derived from an amount.
    /// </summary>
    public double CanvasLeft { get; init; }
    public double CanvasTop { get; init; }
    public string IconSource { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string AmountText { get; init; } = string.Empty;
}

/// <summary>
/// Sets how a definition is grouped. VisualStyle is a separate property, so the group and the look
/// are chosen independently.
/// </summary>
public enum LauncherLotteryGroup
{
    Spinner,
    Wheel,
    Loot
}

public enum LauncherLotteryVisualStyle
{
    SlotMachine,
    Wheel,
    TreasureChest,
    Crane,
    Cultivator
}

/// <summary>
/// One toast in the launcher's notification stack. Colours are hex strings bound by the view.
/// </summary>
public sealed class LauncherToastNotification
{
    public string KindLabel { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string IconSource { get; init; } = string.Empty;
    public string BackgroundColor { get; init; } = string.Empty;
    public string BorderColor { get; init; } = string.Empty;
    /// <summary>
    /// Empty by default, so a toast without rewards binds to an empty list.
    /// </summary>
    public IReadOnlyList<LauncherToastItemPreview> ItemPreviews { get; init; } = [];
}

public sealed class LauncherToastItemPreview
{
    /// <summary>
    /// 0 when the reward is no catalogue item, such as a currency.
    /// </summary>
    public int ItemId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string IconSource { get; init; } = string.Empty;
    public string AmountText { get; init; } = string.Empty;
}

public enum PatchPlanKind
{
    VersionUpdate,
    BootstrapInstall,
    RestoreRepair,
    UpdateRepair
}

/// <summary>
/// How a patch plan is presented: its kind, the verb used in messages ("update", "install"...),
/// the severity of its notice, its summary and guidance, and the counts reported with it.
/// </summary>
public sealed record PatchPlanAssessment(
    PatchPlanKind Kind,
    string ActionVerb,
    string Severity,
    string SummaryPrefix,
    string Guidance,
    int MissingEntries,
    int PackMismatches);

/// <summary>
/// All byte counts go through Megabytes, which divides by 1024 twice and keeps one decimal. For
/// example, 1,572,864 bytes prints as 1.5 MB and 0 bytes prints as 0.0 MB.
/// </summary>
public static class PatchTransferDisplay
{
    /// <summary>
    /// When any size is unknown, only the known part is shown, as a lower bound.
    /// </summary>
    public static string Estimate(PatchTransferEstimate estimate) => estimate.TotalBytes is { } total
        ? $"Download: {Megabytes(total)}"
        : $"Download: at least {Megabytes(estimate.KnownBytes)}";

    /// <summary>
    /// Builds one status line. For example, 1,048,576 of 3,145,728 bytes prints as 1.0 MB / 3.0 MB.
    /// File counts use N0 grouping and Percent is rounded to a whole number.
    /// </summary>
    public static string Progress(PatchApplyProgress update, string currentFile) =>
        $"{update.Phase} {update.CompletedFiles:N0}/{update.TotalFiles:N0} files - {Megabytes(update.DownloadedBytes)} / {Megabytes(update.TotalBytes)} - {update.Percent:0}% - {currentFile}";

    private static string Megabytes(long bytes) => $"{bytes / 1024d / 1024d:0.0} MB";
}

/// <summary>
/// What the checkout page needs for one purchase. OfferTierId and CheckoutTitle are set for
/// special offers only.
/// </summary>
public sealed class DonationCheckoutRequest
{
    public string Username { get; init; } = string.Empty;
    public string AccessToken { get; init; } = string.Empty;
    /// <summary>
    /// The price is a whole number of dollars held in an int, so it cannot carry cents.
    /// </summary>
    public int PriceUsd { get; init; }
    public int CreditAmount { get; init; }
    public string DeliveryMethod { get; init; } = string.Empty;
    public string PreferredFundingSource { get; init; } = string.Empty;
    public string PayPalCompleteUrl { get; init; } = string.Empty;
    public int? OfferTierId { get; init; }
    public string? CheckoutTitle { get; init; }
}
