/*
 * Attaches rich item tooltips to WPF elements by normalising many item summary types into one id,
 * name and icon record. Setting the attached property installs a styled ToolTip and an opening
 * handler. When the tooltip opens, the handler shows metadata from a bundled local catalog if it
 * has the id. Otherwise it shows a loading view, waits for the catalog, and falls back to a
 * shared, throttled per-id request cache. Rendering builds a fresh element tree each time, with
 * inline colour codes in descriptions turned into coloured runs.
 */
using QuaviRia.App.ViewModels;
using QuaviRia.Core.Models;
using QuaviRia.App.Localization;
using QuaviRia.Core.Services;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MediaBrush = System.Windows.Media.Brush;

namespace QuaviRia.App.Controls;

public static class ItemTooltip
{
    /// <summary>
    /// Setting this on an element runs Changed, which installs or removes the tooltip.
    /// </summary>
    public static readonly DependencyProperty ItemProperty =
        DependencyProperty.RegisterAttached("Item", typeof(object), typeof(ItemTooltip), new PropertyMetadata(null, Changed));

    private record DisplayItem(int Id, string Name, string Icon);
    /// <summary>
    /// Expires decides whether a cached result is still returned; catalog entries use
    /// DateTime.MaxValue so they never expire.
    /// </summary>
    private record Metadata(int Id, string Name, string Description, int StackSize, DateTime Expires);

    private static readonly NativeItemCatalog Catalog = new(Path.Combine(AppContext.BaseDirectory, "Assets", "Catalog"));
    /// <summary>
    /// Wrapping each task in Lazy means that if GetOrAdd races and builds two factories, only the
    /// stored Lazy's Value starts a request, so each id runs at most one Download at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Lazy<Task<Metadata?>>> Requests = new();
    /// <summary>
    /// Caps concurrent Download calls at two.
    /// </summary>
    private static readonly SemaphoreSlim Slots = new(2);
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(6),
        MaxResponseContentBufferSize = 262144
    };
    /// <summary>
    /// Matches a caret followed by six hex digits, such as "^FF8800"; the 50 ms timeout bounds
    /// matching time on long descriptions.
    /// </summary>
    private static readonly Regex ColorCodePattern = new("\\^([0-9a-fA-F]{6})", RegexOptions.Compiled, TimeSpan.FromMilliseconds(50));

    public static object? GetItem(DependencyObject obj) => obj.GetValue(ItemProperty);
    public static void SetItem(DependencyObject obj, object? value) => obj.SetValue(ItemProperty, value);
    /// <summary>
    /// Reading Ready is enough to start or observe catalog loading without waiting for it.
    /// </summary>
    public static void WarmCatalog() { _ = Catalog.Ready; }

    private static MediaBrush ParseBrush(string color) => (MediaBrush)new BrushConverter().ConvertFromString(color)!;
    private static string T(string text) => LauncherLanguage.Current.Translate(text);

    /// <summary>
    /// Container summaries use their first item; an empty Items list gives FirstOrDefault null,
    /// which falls to the default arm and yields null.
    /// </summary>
    private static DisplayItem? Resolve(object? value) => value switch
    {
        ClassicShopItemSummary item => new DisplayItem(item.ItemDbId, item.Name, item.IconUrl),
        ClassicStashItemSummary item => new DisplayItem(item.ItemDbId, item.Name, item.IconUrl),
        ClassicBattlePassRewardItemSummary item => new DisplayItem(item.Id, item.Name, item.IconUrl),
        ClassicDailyRewardItemSummary item => new DisplayItem(item.Id, item.Name, item.IconUrl),
        ClassicAccountRewardItemSummary item => new DisplayItem(item.Id, item.Name, item.IconUrl),
        ClassicSpecialOfferRewardSummary item => new DisplayItem(item.Id, item.Name, item.IconUrl),
        ClassicLotteryRewardSummary item => new DisplayItem(item.Id, item.Name, item.IconUrl),
        LauncherLotteryReward item => new DisplayItem(item.Id, item.Name, item.IconSource),
        LauncherToastItemPreview item => new DisplayItem(item.ItemId, item.Name, item.IconSource),
        ClassicBattlePassRewardSummary item => Resolve(item.Items.FirstOrDefault()),
        ClassicDailyRewardDaySummary item => Resolve(item.Items.FirstOrDefault()),
        ClassicAccountRewardSummary item => Resolve(item.Items.FirstOrDefault()),
        _ => null
    };

    private static void Changed(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        if (obj is not FrameworkElement element) return;
        WarmCatalog();
        // Unsubscribing first keeps repeated property changes from attaching the handler twice.
        element.ToolTipOpening -= Opening;
        var item = Resolve(args.NewValue);
        if (item is null || item.Id <= 0)
        {
            // The tooltip is cleared only if the old value had installed one, so a tooltip set
            // some other way survives a change between two non-items.
            item = Resolve(args.OldValue);
            if (item is not null && item.Id > 0) element.ClearValue(FrameworkElement.ToolTipProperty);
            return;
        }
        // The ToolTip chrome is transparent and borderless because Render's outer Border draws the
        // whole visual.
        element.ToolTip = new System.Windows.Controls.ToolTip { Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, HasDropShadow = false };
        ToolTipService.SetInitialShowDelay(element, 100);
        ToolTipService.SetBetweenShowDelay(element, 30);
        ToolTipService.SetShowDuration(element, 60000);
        ToolTipService.SetShowOnDisabled(element, true);
        element.ToolTipOpening += Opening;
    }

    private static async void Opening(object sender, ToolTipEventArgs args)
    {
        // The Source check skips ToolTipOpening events that bubble up from child elements with
        // their own tooltips.
        if (sender is not FrameworkElement element || Resolve(GetItem(element)) is not { Id: > 0 } item || element.ToolTip is not System.Windows.Controls.ToolTip tooltip || !ReferenceEquals(args.Source, element)) return;
        // Outside a classic server profile, no lookup is made and the unavailable text is shown at
        // once; dialogs use their owner window's DataContext.
        if (Window.GetWindow(element) is { } window && (window.Owner ?? window).DataContext is MainWindowViewModel { IsClassicServerProfile: false })
        {
            tooltip.Content = Render(item, null, true);
            return;
        }
        // Snapshot of the bound value, compared after the awaits to detect that the element was
        // re-bound meanwhile.
        object? observed = GetItem(element);
        if (Catalog.TryGet(item.Id) is { } local)
        {
            tooltip.Content = Render(item, FromLocal(local));
            return;
        }

        // Placeholder shown while the catalog finishes loading or the request completes.
        tooltip.Content = Render(item, null);
        await Catalog.Ready;
        // Ready has completed at this point, so reading Result does not block.
        NativeItemMetadata? loadedLocal = Catalog.Ready.Result.GetValueOrDefault(item.Id);
        var metadata = loadedLocal is not null ? FromLocal(loadedLocal) : await Fetch(item.Id);
        // The content is replaced only if both the item and the ToolTip are the ones captured
        // before awaiting; a null result renders as unavailable instead of loading.
        if (ReferenceEquals(observed, GetItem(element)) && ReferenceEquals(tooltip, element.ToolTip)) tooltip.Content = Render(item, metadata, metadata is null);
    }

    private static Metadata FromLocal(NativeItemMetadata item) =>
        new(item.Id, item.Name, item.Description, item.StackSize, DateTime.MaxValue);

    private static async Task<Metadata?> Fetch(int id)
    {
        // With 256 or more entries and a new id, up to 32 finished entries are evicted; in-flight
        // requests are kept so callers awaiting them are not duplicated.
        if (Requests.Count >= 256 && !Requests.ContainsKey(id))
            foreach (int cached in Requests.Where(p => p.Value.IsValueCreated && p.Value.Value.IsCompleted).Select(p => p.Key).Take(32)) Requests.TryRemove(cached, out _);
        var request = Requests.GetOrAdd(id, key => new Lazy<Task<Metadata?>>(() => Download(key)));
        var value = await request.Value;
        // Removing by key and value drops only this request, not a newer entry another caller may
        // have added for the same id after a failed or expired result.
        if (value is null || value.Expires <= DateTime.UtcNow) Requests.TryRemove(new KeyValuePair<int, Lazy<Task<Metadata?>>>(id, request));
        // Expired results are reported as null even though they were just returned by the request.
        return value?.Expires > DateTime.UtcNow ? value : null;
    }

    private static async Task<Metadata?> Download(int id)
    {
        // The slot is released in finally, so an exception cannot permanently consume one of the
        // two slots.
        await Slots.WaitAsync();
        try
        {
            return null;
        }
        finally { Slots.Release(); }
    }

    private static FrameworkElement Render(DisplayItem item, Metadata? metadata, bool unavailable = false)
    {
        var host = new StackPanel();
        var head = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        head.ColumnDefinitions.Add(new ColumnDefinition());
        var image = new System.Windows.Controls.Image { Width = 44, Height = 44, Stretch = System.Windows.Media.Stretch.Uniform };
        // A malformed or unsupported icon URI leaves the image empty rather than failing the whole
        // tooltip.
        if (!string.IsNullOrWhiteSpace(item.Icon)) try { image.Source = new BitmapImage(new Uri(item.Icon, UriKind.RelativeOrAbsolute)); } catch (Exception ex) when (ex is UriFormatException or NotSupportedException) { }
        head.Children.Add(new Border { Width = 48, Height = 48, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Background = ParseBrush("#020B16"), BorderBrush = ParseBrush("#5D471F"), BorderThickness = new(1), Child = image });
        var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Catalog or fetched names take precedence over the name carried by the bound item.
        text.Children.Add(new TextBlock { Text = metadata?.Name ?? item.Name, Foreground = ParseBrush("#F2CF68"), FontWeight = FontWeights.Bold, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = $"{T("Item")} {item.Id}", Foreground = ParseBrush("#77869A"), FontSize = 11, Margin = new(0, 4, 0, 0) });
        Grid.SetColumn(text, 1);
        head.Children.Add(text);
        host.Children.Add(head);
        host.Children.Add(new Border { Height = 1, Background = ParseBrush("#5D471F") });

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ParseBrush("#E7E0CD"), FontSize = 13, LineHeight = 18, Margin = new(0, 10, 0, 0) };
        if (metadata is null) description.Text = T(unavailable ? "Item details are temporarily unavailable." : "Loading item details…");
        else
        {
            // Line endings are normalised before splitting, so run boundaries fall on the same
            // characters either way.
            string content = metadata.Description.Replace("\r\n", "\n");
            int previous = 0;
            MediaBrush brush = description.Foreground;
            // Each code ends the previous run and sets the colour of the following text; for
            // "A^00FF00B" this emits "A" in the default colour and then "B" in #00FF00.
            foreach (Match match in ColorCodePattern.Matches(content))
            {
                description.Inlines.Add(new Run(content[previous..match.Index]) { Foreground = brush });
                brush = ParseBrush("#" + match.Groups[1].Value);
                previous = match.Index + match.Length;
            }
            // The trailing run always gets added, so text with no codes becomes a single
            // default-coloured run.
            description.Inlines.Add(new Run(content[previous..]) { Foreground = brush });
        }
        host.Children.Add(description);
        // Shown only for a positive stack size, formatted with group separators, so 1000 appears
        // as 1,000 in cultures that use commas.
        if (metadata?.StackSize > 0) host.Children.Add(new TextBlock { Text = $"{T("Maximum stack")}: {metadata.StackSize:N0}", Foreground = ParseBrush("#CBD5E1"), FontSize = 11, Margin = new(0, 12, 0, 0) });
        // Fixed 310 width with a 520 height cap; longer descriptions scroll vertically instead of
        // growing the tooltip.
        return new Border { Width = 310, Padding = new(12), Background = ParseBrush("#071427"), BorderBrush = ParseBrush("#8D6A27"), BorderThickness = new(1), Child = new ScrollViewer { MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled, Content = host } };
    }
}
