/*
 * Two XAML markup extensions that yield translated strings through bindings to
 * LauncherLanguage.Current. Tr binds the language's indexer with a fixed key, while Localized
 * translates a value from the data context and re-runs whenever the Language property changes.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace QuaviRia.App.Localization;

[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    /// <summary>
    /// The path "[Key]" calls the indexer of the LauncherLanguage instance that is current when the
    /// markup is loaded.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding($"[{Key}]")
        {
            Source = LauncherLanguage.Current,
            Mode = BindingMode.OneWay
        }.ProvideValue(serviceProvider);
}

[MarkupExtensionReturnType(typeof(string))]
public sealed class LocalizedExtension : MarkupExtension
{
    public string Path { get; set; } = "";

    /// <summary>
    /// The Language binding only triggers re-conversion on a language switch; the converter ignores
    /// its value.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = TranslationConverter.Instance,
            Bindings =
            {
                new Binding(Path),
                new Binding(nameof(LauncherLanguage.Language)) { Source = LauncherLanguage.Current }
            }
        }.ProvideValue(serviceProvider);

    private sealed class TranslationConverter : IMultiValueConverter
    {
        public static readonly TranslationConverter Instance = new();

        /// <summary>
        /// Non-string first values pass through unchanged; an empty array or a null first value
        /// yields "".
        /// </summary>
        public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
            => values.Length > 0 && values[0] is string text
                ? LauncherLanguage.Current.Translate(text)
                : values.FirstOrDefault() ?? "";

        /// <summary>
        /// Bindings are one-way, so each target gets UnsetValue.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => targetTypes.Select(_ => DependencyProperty.UnsetValue).ToArray();
    }
}
