using QuaviRia.App.Localization;
using QuaviRia.Core.Models;

namespace QuaviRia.App.Identity;

/// <summary>Computes per-requirement progress ratios for a border's rule against the signed-in account.</summary>
public static class BorderProgress
{
    /// <summary>One requirement line: Label with current/target value and a derived ratio.</summary>
    public sealed record Row(string Label, double? Current, double Target)
    {
        /// <summary>Current/target ratio clamped to [0,1], or 0 when undefined.</summary>
        public double Ratio => Current is { } current && Target > 0 ? Math.Clamp(current / Target, 0, 1) : 0;
    }

    /// <summary>Overall progress: the gating (minimum-ratio) Ratio, the per-requirement Rows, and Note.</summary>
    public sealed record Result(IReadOnlyList<Row> Rows, string Note)
    {
        /// <summary>The minimum row Ratio (the bottleneck); 0 when no rows.</summary>
        public double Ratio => Rows.Count == 0 ? 0 : Rows.Min(row => row.Ratio);

        /// <summary>True when at least one row holds a numeric current value rather than an em-dash placeholder.</summary>
        public bool HasNumbers => Rows.Any(row => row.Current is not null);

        /// <summary>Multi-line progress text (label, "current / target" per row, then Note) for the current locale.</summary>
        public string Text
        {
            get
            {
                var language = LauncherLanguage.Current;
                var culture = System.Globalization.CultureInfo.GetCultureInfo(language.Language);
                var lines = Rows.Select(row =>
                    $"{language.Translate(row.Label)}: {(row.Current is null ? "—" : row.Current.Value.ToString("#,0.##", culture))} / {row.Target.ToString("N0", culture)}");
                return string.Join("\n", lines.Concat(string.IsNullOrEmpty(Note) ? [] : [language.Translate(Note)]));
            }
        }
    }

    /// <summary>Builds the displayable Result from a server-supplied IdentityBorderProgress snapshot and status text.</summary>
    public static Result FromServer(IdentityBorderProgress? border, bool partialQuestHistory, string status)
    {
        if (border is null) return new([], status);
        var rows = border.Rows.Select(row => new Row(row.Label, row.Current, row.Target)).ToArray();
        // The non-short-circuit & still evaluates both sides; the note is extended only for
        // quest-derived metrics with partial history.
        var note = border.Rows.Any(row => row.Metric is "quests" or "sky_dweller" or "quest_families" or "quest_areas") & partialQuestHistory
            ? string.Join("\n", new[] { border.Note, "Recorded history is partial; this is a verified lower bound." }.Where(text => text.Length > 0))
            : border.Note;
        return new(rows, note);
    }

    /// <summary>Computes a Result for the rule's requirements against the account; non-computable rules return empty rows.</summary>
    public static Result For(BorderRequirementRule? rule, ClassicAccountSummary? account)
    {
        // These unlock kinds have no numeric axis to compare against the account.
        if (rule is null || account is null || rule.ThemeUnlock || rule.BloodMoonRequired)
            return new([], "Tracking not available");
        if (rule.Joined2025Required)
            return new([], account.JoinedAtUtc is null ? "Tracking not available"
                : account.JoinedAtUtc.Value.Year == 2025 ? "Legacy requirement met" : "Joined in 2025 required");

        var rows = new List<Row>();
        void Add(string label, double value, double target)
        {
            // Zero or negative targets skip the row; NaN or infinite values count as 0 and
            // negatives are raised to 0.
            if (target > 0) rows.Add(new(label, Math.Max(0, double.IsFinite(value) ? value : 0), target));
        }

        // The default GlobalLevelNeeded of 1 is treated as no requirement.
        if (rule.GlobalLevelNeeded > 1) Add("Global level", account.GlobalLevel, rule.GlobalLevelNeeded);
        Add("Hours played", account.OnlineHours, rule.HoursNeeded);
        Add("PvP kills", account.Kills, rule.KillsNeeded);
        Add("VIP level", account.VipLevel, rule.VipRequired);
        Add("Deaths", account.Deaths, rule.DeathsNeeded);
        Add("Current Gold", account.Gold, rule.GoldNeeded);
        Add("Current Lumen", account.Lumen, rule.LumenNeeded);
        // Ascended roles get 150 added, so level 40 ascended ranks as 190; no roles gives 0.
        var bestLevel = account.Roles.Select(role => role.Level + (role.Ascended ? 150 : 0)).DefaultIfEmpty().Max();
        var ascended = account.Roles.Where(role => role.Ascended).ToArray();
        // When exactly 150 is required and met, current is capped at 150 so the row reads full
        // rather than above target.
        Add("Best character level", rule.CharacterLevelNeeded == 150 && bestLevel >= 150 ? 150 : bestLevel, rule.CharacterLevelNeeded);
        Add("Best ascended level", ascended.Select(role => role.Level).DefaultIfEmpty().Max(), rule.AscendedLevelNeeded);
        if (rule.AscensionRequired)
        {
            // Represented as 0 or 1 against a target of 1 so it shares the ratio logic.
            Add("Ascended character", ascended.Length == 0 ? 0 : 1, 1);
        }

        // No applicable rows means the rule imposes nothing, so it is shown as open to all.
        return new(rows, rows.Count == 0 ? "Available to everyone" : "");
    }
}
