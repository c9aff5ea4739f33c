/*
 * Holds the state behind the Shop's section tabs and subcategory chips. Each option receives its
 * key, display text and category lists once, through its constructor, and exposes them as
 * read-only properties. IsSelected is the only value that can change. The ObservableProperty
 * attribute generates a public IsSelected property that raises change notifications, so a bound
 * view can restyle the chosen tab or chip when the flag flips.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuaviRia.App.Shop;

/// <summary>
/// Represents one top-level curated Shop section.
/// </summary>
public sealed partial class LauncherShopSectionOption : ObservableObject
{
    public LauncherShopSectionOption(
        string key,
        string tabLabel,
        string heading,
        string description,
        string currencyType,
        string iconSource,
        IReadOnlyList<string> categories,
        IReadOnlyList<string> orderedSubcategories)
    {
        Key = key;
        TabLabel = tabLabel;
        Heading = heading;
        Description = description;
        CurrencyType = currencyType;
        IconSource = iconSource;
        Categories = categories;
        OrderedSubcategories = orderedSubcategories;
    }

    public string Key { get; }

    public string TabLabel { get; }

    public string Heading { get; }

    public string Description { get; }

    public string CurrencyType { get; }

    public string IconSource { get; }

    public IReadOnlyList<string> Categories { get; }

    public IReadOnlyList<string> OrderedSubcategories { get; }

    /// <summary>
    /// The generated IsSelected setter notifies only this option. Nothing in this class clears the
    /// flag on sibling sections, so whoever sets it must keep a single section selected.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}

/// <summary>
/// Represents a Shop subcategory chip.
/// </summary>
public sealed partial class LauncherShopSubcategoryOption : ObservableObject
{
    public LauncherShopSubcategoryOption(string key, string label)
    {
        Key = key;
        Label = label;
    }

    public string Key { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool isSelected;
}
