namespace QuaviRia.App.Identity;

public sealed partial class PvpIdentityImageConverter : System.Windows.Data.IValueConverter
{
  /// <summary>
  /// Cache keyed with exact, case-sensitive text, so keys that differ only in case are stored
  /// separately.
  /// </summary>
  private readonly Dictionary<string, System.Windows.Media.ImageSource?> images = new(StringComparer.Ordinal);

  public bool IsFrame { get; set; }

  /// <summary>
  /// Conversion is one-way. Binding back from the target throws.
  /// </summary>
  public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
    throw new NotSupportedException();
}
