/*
 * Plain init-only data holders for identity customization: the requirement rule that
 * BorderProgress.For checks against an account, and display options for profile pictures and
 * borders.
 */
using System.Windows;
using System.Windows.Media;

namespace QuaviRia.App.Identity;

/// <summary>Border requirement rule: per-axis minimums plus theme-unlock/blood-moon/join-date booleans.</summary>
public sealed class BorderRequirementRule
{
    public string Key { get; init; } = ""; public string Name { get; init; } = "";
    public string RequirementText { get; init; } = ""; public string Description { get; init; } = "";
    /// <summary>
    /// The default of 1 means no level requirement, because BorderProgress.For adds a global-level
    /// row only when this exceeds 1.
    /// </summary>
    public int GlobalLevelNeeded { get; init; } = 1; public long HoursNeeded { get; init; }
    /// <summary>
    /// Any zero minimum here or below adds no progress row, since BorderProgress.For skips targets
    /// that are not positive.
    /// </summary>
    public int KillsNeeded { get; init; } public int VipRequired { get; init; } public int DeathsNeeded { get; init; }
    /// <summary>
    /// Checked against the best role level, where ascended roles count their level plus 150.
    /// </summary>
    public int CharacterLevelNeeded { get; init; } public bool AscensionRequired { get; init; } public int AscendedLevelNeeded { get; init; }
    public double GoldNeeded { get; init; } public double LumenNeeded { get; init; } public bool Joined2025Required { get; init; }
    /// <summary>
    /// Either flag makes BorderProgress.For return no rows and "Tracking not available".
    /// </summary>
    public bool BloodMoonRequired { get; init; } public bool ThemeUnlock { get; init; }
}

/// <summary>Normalized profile-picture metadata for local or Discord artwork.</summary>
public sealed class ProfilePictureOption
{
    public bool IsDiscord { get; init; }

    public string Key { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string ImageSource { get; init; } = string.Empty;
}

/// <summary>Normalized profile-border metadata and preview margin.</summary>
public sealed class BorderOption
{
    public string Key { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public bool IsUnlocked { get; init; }

    public string RequirementText { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string ImageSource { get; init; } = string.Empty;

    /// <summary>
    /// Derived from IsUnlocked on each read, not stored.
    /// </summary>
    public string StatusText => IsUnlocked ? "Unlocked" : "Locked";

    public Thickness PreviewMargin { get; init; }
}
