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
  /// Turns an image address or asset path into an image, once per text. An avatar that cannot be
  /// loaded shows the launcher logo; a frame that cannot be loaded shows no frame.
  /// </summary>
  public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
  {
    if (value is not string source || string.IsNullOrWhiteSpace(source)) return IsFrame ? null : Load("Assets/Respawn/respawn-logo.png");
    if (!images.TryGetValue(source, out var image))
    {
      image = Load(source) ?? (IsFrame ? null : Load("Assets/Respawn/respawn-logo.png"));
      images[source] = image;
    }
    return image;
  }

  private static System.Windows.Media.ImageSource? Load(string source)
  {
    try
    {
      var image = new System.Windows.Media.Imaging.BitmapImage();
      image.BeginInit();
      // Relative paths are the launcher's own assets, beside the executable.
      image.UriSource = Uri.TryCreate(source, UriKind.Absolute, out var uri) ? uri : new Uri(Path.Combine(AppContext.BaseDirectory, source));
      image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
      image.EndInit();
      if (!image.IsDownloading) image.Freeze();
      return image;
    }
    catch (Exception exception) when (exception is IOException or NotSupportedException or UriFormatException)
    {
      return null;
    }
  }

  /// <summary>
  /// Conversion is one-way. Binding back from the target throws.
  /// </summary>
  public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
    throw new NotSupportedException();
}
