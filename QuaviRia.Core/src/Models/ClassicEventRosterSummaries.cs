/*
 * Plain display models for account rewards, stash items, promo redemptions, a reward wheel,
 * events, PvP events with scoreboards, and patch notes. Each model pairs raw values set by a
 * caller with computed, read-only text and color strings that a view can bind to directly. Classes
 * deriving from ObservableObject use source-generated properties from their [ObservableProperty]
 * fields, and only those generated properties raise change notifications. Computed members are
 * re-evaluated on each read. Among them, only ClaimButtonText is re-announced when its inputs
 * change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuaviRia.Core.Models;

public sealed partial class ClassicAccountRewardSummary : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ConditionKey { get; set; } = string.Empty;
    /// <summary>
    /// Trims and lowercases ConditionKey, with null treated as empty, then folds known aliases into
    /// one bucket, while unknown keys pass through normalized. For example, " Monthly_Votes "
    /// becomes "votes" and "Kills" becomes "kills". IsAscendedLevelReward and ConditionSummary
    /// switch on this value, not on the raw key.
    /// </summary>
    public string CategoryKey => (ConditionKey ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "vote" or "votes" or "website_votes" or "monthly_votes" => "votes",
        "donation" or "vip" or "monthly_vip_level" or "daily_vip_level" => "donation",
        "online_time" => "online_time",
        "level" => "level",
        "promo_code" => "promo_code",
        var value => value
    };
    public int ConditionValue { get; set; }
    /// <summary>
    /// The generator turns each attributed field into a public property (Claimed, Claimable,
    /// IsSending, NotClaimableReason) that raises PropertyChanged, so bindings and writers must use
    /// those properties rather than the fields.
    /// </summary>
    [ObservableProperty]
    private bool claimed;
    [ObservableProperty]
    private bool claimable;
    [ObservableProperty]
    private bool isSending;
    [ObservableProperty]
    private string notClaimableReason = string.Empty;
    public List<ClassicAccountRewardItemSummary> Items { get; set; } = [];
    /// <summary>
    /// The primary item is the first in list order. When Items is empty it is null, and the next
    /// three members fall back to an empty icon, "Reward" and empty amount text.
    /// </summary>
    public ClassicAccountRewardItemSummary? PrimaryItem => Items.FirstOrDefault();
    public string PrimaryItemIconUrl => PrimaryItem?.IconUrl ?? string.Empty;
    public string PrimaryItemName => PrimaryItem?.Name ?? "Reward";
    /// <summary>
    /// The amount is clamped to at least 1, so a zero or negative amount shows "x1". N0 uses the
    /// current culture's grouping, so 1500 becomes "x1,500" under en-US.
    /// </summary>
    public string PrimaryItemAmountText => PrimaryItem is null ? string.Empty : $"x{Math.Max(1, PrimaryItem.Amount):N0}";
    /// <summary>
    /// Only the first three items are listed, joined by bullets, and any further items are left
    /// out. Amounts 0 and 2500 give "1x A • 2,500x B".
    /// </summary>
    public string ItemsSummary => Items.Count == 0
        ? "Reward data is syncing."
        : string.Join(" • ", Items.Take(3).Select(item => $"{Math.Max(1, item.Amount):N0}x {item.Name}"));
    /// <summary>
    /// A case-insensitive substring match on Name, so any level reward whose name contains "asc"
    /// anywhere is treated as ascended.
    /// </summary>
    public bool IsAscendedLevelReward => CategoryKey == "level" && Name.Contains("asc", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A negative ConditionValue is shown as 0, and promo_code or unrecognised categories give an
    /// empty string. A level reward named "Ascended Tier" with value 50 reads "Ascended 50
    /// required".
    /// </summary>
    public string ConditionSummary => CategoryKey switch
    {
        "online_time" => $"{Math.Max(0, ConditionValue):N0}h online required",
        "level" => IsAscendedLevelReward ? $"Ascended {Math.Max(0, ConditionValue):N0} required" : $"Level {Math.Max(0, ConditionValue):N0} required",
        "votes" => $"{Math.Max(0, ConditionValue):N0} votes required",
        "donation" => $"VIP {Math.Max(0, ConditionValue):N0} monthly reward",
        _ => string.Empty
    };
    /// <summary>
    /// Claimed is checked first, so a claimed reward shows "Claimed" even while IsSending is still
    /// true.
    /// </summary>
    public string ClaimButtonText => Claimed ? "Claimed" : IsSending ? "Claiming..." : "Claim Reward";

    /// <summary>
    /// ClaimButtonText has no backing field, so these generated hooks raise its change whenever
    /// Claimed or IsSending changes. Without them a bound button would keep stale text.
    /// </summary>
    partial void OnClaimedChanged(bool value) => OnPropertyChanged(nameof(ClaimButtonText));
    partial void OnIsSendingChanged(bool value) => OnPropertyChanged(nameof(ClaimButtonText));
}

public sealed partial class ClassicStashItemSummary : ObservableObject
{
    public int Id { get; set; }
    public int ItemDbId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string IconUrl { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public int Amount { get; set; }
    public DateTimeOffset? CreatedAtUtc { get; set; }
    /// <summary>
    /// The only observable member here, so a selection highlight updates live while the other
    /// values are read once.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// Converts to the machine's local time zone but formats with the invariant culture, so month
    /// names and AM/PM stay in English whatever the UI culture is. A null timestamp shows "-".
    /// </summary>
    public string CreatedAtText => CreatedAtUtc is { } value
        ? value.ToLocalTime().ToString("MMM d, yyyy hh:mm tt", CultureInfo.InvariantCulture)
        : "-";
    /// <summary>
    /// Description is preferred over Source, and whitespace-only values count as missing.
    /// </summary>
    public string SourceText => string.IsNullOrWhiteSpace(Description)
        ? string.IsNullOrWhiteSpace(Source) ? "Unknown origin" : Source
        : Description;
    public string AmountText => $"{Math.Max(1, Amount):N0}";
    /// <summary>
    /// Uses the raw Amount while AmountText clamps to 1, so a stack showing "1" (actual 0 or 1) can
    /// never be split.
    /// </summary>
    public bool CanSplit => Amount > 1;
}

/// <summary>
/// Result of a stash change: the stash item list returned with it plus a message for the user.
/// </summary>
public sealed class ClassicStashMutationSummary
{
    public List<ClassicStashItemSummary> Items { get; set; } = [];
    public string Message { get; set; } = string.Empty;
}

public sealed class ClassicPromoRedemptionSummary
{
    public bool Success { get; set; }
    public string Details { get; set; } = string.Empty;
    public List<ClassicAccountRewardItemSummary> Rewards { get; set; } = [];
}

public sealed partial class ClassicWheelSegmentSummary : ObservableObject
{
    /// <summary>
    /// Canvas position and highlight state are observable, so the wheel view can move and light
    /// segments during a spin without rebuilding the list.
    /// </summary>
    [ObservableProperty]
    private double canvasLeft;
    [ObservableProperty]
    private double canvasTop;
    [ObservableProperty]
    private bool isHighlighted;
    [ObservableProperty]
    private bool isWinning;

    public int ItemId { get; set; }
    public int Amount { get; set; }
    public int Weight { get; set; }
    public string Name { get; set; } = string.Empty;
    public string IconUrl { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public bool IsJackpot { get; set; }
    public int DisplayOrder { get; set; }
    /// <summary>
    /// Names of up to 14 characters are kept whole, and longer ones are cut to 12 characters plus
    /// "...". A 20-character name becomes its first 12 characters and the ellipsis, 15 characters
    /// in all.
    /// </summary>
    public string ShortName => string.IsNullOrWhiteSpace(Name) ? "Reward" : Name.Length <= 14 ? Name : Name[..12] + "...";
    public string AmountText => $"x{Math.Max(1, Amount):N0}";
}

public sealed class ClassicWheelSpinResultSummary
{
    public int RewardItemId { get; set; }
    public int RewardAmount { get; set; }
    public string RewardName { get; set; } = string.Empty;
    public string RewardIconUrl { get; set; } = string.Empty;
    public int NewStreak { get; set; }
    public int NewLuckyMeter { get; set; }
    public int SpinsToday { get; set; }
    public bool WasJackpot { get; set; }
}

public sealed class ClassicWheelSummary
{
    public bool CanSpin { get; set; }
    public int SpinsToday { get; set; }
    public int MaxSpinsPerDay { get; set; }
    public int Streak { get; set; }
    public int LuckyMeter { get; set; }
    /// <summary>
    /// Defaults to 100 when the caller does not set it.
    /// </summary>
    public int LuckyMeterMax { get; set; } = 100;
    public int TotalSpins { get; set; }
    public string LastSpinDateText { get; set; } = string.Empty;
}

public sealed class ClassicEventSummary
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string StartsAtText { get; set; } = string.Empty;
    public string EndsAtText { get; set; } = string.Empty;
}

public sealed class ClassicPvpEventSummary
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Grade { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public int MinLevel { get; set; }
    public int MaxLevel { get; set; }
    public int Realm { get; set; }
    public string City { get; set; } = string.Empty;
    public bool Ascended { get; set; }
    public bool IsSub { get; set; }
    public string Description { get; set; } = string.Empty;
    public int PvpTokens { get; set; }
    public DateTimeOffset? ScheduledStartDateUtc { get; set; }
    public DateTimeOffset? ScheduledEndDateUtc { get; set; }
    public bool PortraitLookupIncomplete { get; set; }
    public List<ClassicPvpScoreSummary> Scores { get; set; } = [];

    public string TypeLabel => string.IsNullOrWhiteSpace(Type) ? "PVP" : Type.ToUpperInvariant();
    public string SubMainLabel => IsSub ? "SUB" : "MAIN";
    /// <summary>
    /// "All" is shown only when a non-ascended event spans exactly 30 to 150. Any other range reads
    /// "Unascended".
    /// </summary>
    public string AscensionLabel => Ascended ? "Ascended" : (MinLevel == 30 && MaxLevel == 150 ? "All" : "Unascended");
    public string LevelRangeText => $"{MinLevel:N0}-{MaxLevel:N0}";
    /// <summary>
    /// Keeps the text before the first " - " only when that separator is not at the very start,
    /// then trims it. "Harbor - East" gives "Harbor", and a city without the separator is kept
    /// whole.
    /// </summary>
    public string CityShort => string.IsNullOrWhiteSpace(City)
        ? "Unknown"
        : (City.IndexOf(" - ", StringComparison.Ordinal) is var index && index > 0 ? City[..index] : City).Trim();
    public string MapText => $"{CityShort} R{Realm}";
    public string RewardsText => $"{Math.Max(0, PvpTokens):N0} PvP Tokens";
    /// <summary>
    /// Computed against the clock on every read with no change notification, so the caller must
    /// re-read it to refresh the countdown. The checks run in order: a future start, then a future
    /// end, then a past end. An event with a past start and no end falls through to "Scheduled".
    /// </summary>
    public string StatusText
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            if (ScheduledStartDateUtc is { } start && start > now)
            {
                return $"Starts in {FormatRelative(start - now)}";
            }

            if (ScheduledEndDateUtc is { } activeEnd && activeEnd > now)
            {
                return "In Progress";
            }

            if (ScheduledEndDateUtc is { } end)
            {
                return $"Ended {FormatRelative(now - end)} ago";
            }

            return "Scheduled";
        }
    }
    public bool IsUpcoming => ScheduledStartDateUtc is { } start && start > DateTimeOffset.UtcNow;
    /// <summary>
    /// Requires both dates, whereas StatusText looks only at the end date when deciding on "In
    /// Progress".
    /// </summary>
    public bool IsInProgress => ScheduledStartDateUtc is { } start && ScheduledEndDateUtc is { } end && start <= DateTimeOffset.UtcNow && end > DateTimeOffset.UtcNow;
    public bool IsPast => ScheduledEndDateUtc is { } end && end <= DateTimeOffset.UtcNow;

    /// <summary>
    /// NormalizeGrade trims and lowercases, and each arm pairs names from two grade schemes onto
    /// one color. Unrecognised grades get the default. Grade must be non-null because Trim is
    /// called on it.
    /// </summary>
    public string GradeForeground => NormalizeGrade(Grade) switch
    {
        "common" or "beginner" => "#D1D5DB",
        "uncommon" or "intermediate" => "#6EE7B7",
        "expert" or "rare" => "#93C5FD",
        "master" or "epic" => "#D8B4FE",
        "legendary" or "grandmaster" => "#FDE68A",
        "mythic" or "lumen" => "#9FE7FF",
        _ => "#F1DDA4"
    };
    public string GradeBackground => NormalizeGrade(Grade) switch
    {
        "common" or "beginner" => "#406B7280",
        "uncommon" or "intermediate" => "#4024A779",
        "expert" or "rare" => "#402563EB",
        "master" or "epic" => "#407C3AED",
        "legendary" or "grandmaster" => "#408B6D18",
        "mythic" or "lumen" => "#4022D3EE",
        _ => "#403B80FF"
    };
    public string GradeBorder => NormalizeGrade(Grade) switch
    {
        "common" or "beginner" => "#7A6B7280",
        "uncommon" or "intermediate" => "#8B10B981",
        "expert" or "rare" => "#8B3B82F6",
        "master" or "epic" => "#8BA855F7",
        "legendary" or "grandmaster" => "#B8D7A94C",
        "mythic" or "lumen" => "#A645D9FF",
        _ => "#96D7B96E"
    };
    public string GradeGlow => GradeForeground;
    /// <summary>
    /// Anything neither in progress nor upcoming, including events with no dates at all, takes the
    /// third color in each status palette.
    /// </summary>
    public string StatusForeground => IsInProgress ? "#6EE7B7" : IsUpcoming ? "#93C5FD" : "#FCA5A5";
    public string StatusBackground => IsInProgress ? "#3410B981" : IsUpcoming ? "#343B82F6" : "#34EF4444";
    public string StatusBorder => IsInProgress ? "#6A10B981" : IsUpcoming ? "#6A3B82F6" : "#6AEF4444";
    public string StatusGlow => StatusForeground;
    public bool HasScores => Scores.Count > 0;

    private static string NormalizeGrade(string value) => value.Trim().ToLowerInvariant();

    /// <summary>
    /// Duration() makes the span positive, so the same helper serves both "Starts in" and "Ended
    /// ago". Spans of a day or more give "1d 3h 5m" with unpadded parts. Spans of an hour or more
    /// give "3h 05m 09s". Anything shorter gives minutes clamped to at least 1, so 20 seconds reads
    /// "1m 20s".
    /// </summary>
    private static string FormatRelative(TimeSpan value)
    {
        value = value.Duration();
        if (value.TotalDays >= 1)
        {
            var days = Math.Max(1, (int)Math.Floor(value.TotalDays));
            var dayLabel = days == 1 ? "1d" : $"{days:N0}d";
            return $"{dayLabel} {value.Hours}h {value.Minutes}m";
        }

        if (value.TotalHours >= 1)
        {
            var hours = Math.Max(1, (int)Math.Floor(value.TotalHours));
            return $"{hours:N0}h {value.Minutes:00}m {value.Seconds:00}s";
        }

        var minutesRemaining = Math.Max(1, (int)Math.Floor(value.TotalMinutes));
        return $"{minutesRemaining:N0}m {value.Seconds:00}s";
    }
}

public sealed class ClassicPvpScoreSummary
{
    public int Rank { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int Score { get; set; }
    /// <summary>
    /// Defaults to 1000 when the source supplies no rating.
    /// </summary>
    public int Elo { get; set; } = 1000;
    public string? DiscordId { get; set; }
    public string? DiscordAvatarUrl { get; set; }
    public string SelectedBorder { get; set; } = "1";
    public string AvatarSource { get; set; } = "Assets/Respawn/respawn-logo.png";
    public string? SelectedPicture { get; set; }
    public string? ProfileImageBase64 { get; set; }
    public string BorderSource { get; set; } = string.Empty;
    /// <summary>
    /// Counts as the fallback avatar when the source is blank or contains "logo_classic". That
    /// switches the stretch to Uniform and nudges the image 3 units left.
    /// </summary>
    public bool UsesFallbackAvatar => string.IsNullOrWhiteSpace(AvatarSource)
        || AvatarSource.Contains("logo_classic", StringComparison.OrdinalIgnoreCase);
    public string AvatarStretch => UsesFallbackAvatar ? "Uniform" : "UniformToFill";
    public double AvatarOffsetX => UsesFallbackAvatar ? -3 : 0;
    /// <summary>
    /// Zero or negative ranks display "-". The medal text below replaces ranks 1 to 3 with Roman
    /// numerals and reuses this text for the rest, so rank 7 shows "#7".
    /// </summary>
    public string RankText => Rank <= 0 ? "-" : $"#{Rank:N0}";
    public string RankMedalText => Rank switch
    {
        1 => "I",
        2 => "II",
        3 => "III",
        _ => RankText
    };
    public string RankAccent => Rank switch
    {
        1 => "#FFE69B",
        2 => "#D7E2F2",
        3 => "#E7A977",
        _ => "#9EB6D4"
    };
    public string KillDeathText => $"{Kills:N0} K / {Deaths:N0} D";
    public string ScoreText => $"{Score:N0}";
    public string EloText => $"{Elo:N0}";
    /// <summary>
    /// Takes the first character of up to two space-separated words and uppercases it with
    /// invariant rules, so "ana del rey" gives "AD". An empty or whitespace-only name gives "?".
    /// </summary>
    public string Initials
    {
        get
        {
            var value = string.Concat(Name
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(part => part[0].ToString(CultureInfo.InvariantCulture))
                .Take(2))
                .ToUpperInvariant();
            return string.IsNullOrWhiteSpace(value) ? "?" : value;
        }
    }
}

public sealed class ClassicPatchNoteSummary
{
    public string Title { get; set; } = string.Empty;
    public string PublishedAtText { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Kind { get; set; } = "news";
    public string Subtitle { get; set; } = string.Empty;
    public List<ClassicPatchNoteSectionSummary> Sections { get; set; } = [];
    /// <summary>
    /// Compared case-insensitively, and any Kind other than "patch" is labelled News.
    /// </summary>
    public bool IsPatch => string.Equals(Kind, "patch", StringComparison.OrdinalIgnoreCase);
    public string KindLabel => IsPatch ? "Patch Notes" : "News";
    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);
    public bool HasUrl => !string.IsNullOrWhiteSpace(Url);
}

public sealed class ClassicPatchNoteSectionSummary
{
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public List<string> Items { get; set; } = [];
    public List<ClassicPatchNoteEntrySummary> Entries { get; set; } = [];
}

public sealed class ClassicPatchNoteEntrySummary
{
    public string Label { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// These flags let a view hide an entry's label or value when it is blank or whitespace.
    /// </summary>
    public bool HasLabel => !string.IsNullOrWhiteSpace(Label);
    public bool HasValue => !string.IsNullOrWhiteSpace(Value);
}
