/*
 * Draws a portrait: an avatar image, or fallback text, inside a frame's opening, with the frame
 * image painted over it. Geometry comes from IdentityGeometryCatalog through keys built from the
 * two image sources. Positions are in frame canvas units, which OnRender scales to the control's
 * smaller side. Setting either source re-renders, and a bitmap still downloading gets handlers
 * that redraw when it ends.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaviRia.App.Identity;

namespace QuaviRia.App.Controls;

public sealed class IdentityPortrait : FrameworkElement
{
  public static readonly DependencyProperty AvatarSourceProperty =
    DependencyProperty.Register(nameof(AvatarSource), typeof(ImageSource), typeof(IdentityPortrait),
      new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, SourceChanged));

  public static readonly DependencyProperty FrameSourceProperty =
    DependencyProperty.Register(nameof(FrameSource), typeof(ImageSource), typeof(IdentityPortrait),
      new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, SourceChanged));

  public static readonly DependencyProperty FallbackTextProperty =
    DependencyProperty.Register(nameof(FallbackText), typeof(string), typeof(IdentityPortrait),
      new FrameworkPropertyMetadata("JD", FrameworkPropertyMetadataOptions.AffectsRender));

  public ImageSource AvatarSource
  {
    get => (ImageSource)GetValue(AvatarSourceProperty);
    set => SetValue(AvatarSourceProperty, value);
  }

  public ImageSource FrameSource
  {
    get => (ImageSource)GetValue(FrameSourceProperty);
    set => SetValue(FrameSourceProperty, value);
  }

  public string FallbackText
  {
    get => (string)GetValue(FallbackTextProperty);
    set => SetValue(FallbackTextProperty, value);
  }

  public IdentityPortrait() =>
    RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

  /// <summary>
  /// Detaches from the replaced bitmap so it can no longer force redraws. Attaches only to an
  /// unfrozen bitmap that is still downloading, since a finished one needs no wait.
  /// </summary>
  private static void SourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
  {
    var portrait = (IdentityPortrait)sender;
    if (args.OldValue is BitmapImage oldImage && !oldImage.IsFrozen)
    {
      oldImage.DownloadCompleted -= portrait.ImageReady;
      oldImage.DownloadFailed -= portrait.ImageFailed;
    }
    if (args.NewValue is BitmapImage newImage && !newImage.IsFrozen && newImage.IsDownloading)
    {
      newImage.DownloadCompleted += portrait.ImageReady;
      newImage.DownloadFailed += portrait.ImageFailed;
    }
  }

  /// <summary>
  /// Detaches after the first result so each download causes one extra redraw. OnRender then sees
  /// IsDownloading false and draws the image.
  /// </summary>
  private void ImageReady(object? sender, EventArgs args)
  {
    if (sender is BitmapImage image && !image.IsFrozen)
    {
      image.DownloadCompleted -= ImageReady;
      image.DownloadFailed -= ImageFailed;
    }
    InvalidateVisual();
  }

  /// <summary>
  /// A failed download is handled like a finished one: unhook and redraw.
  /// </summary>
  private void ImageFailed(object? sender, ExceptionEventArgs args)
  {
    ImageReady(sender, EventArgs.Empty);
  }

  protected override void OnRender(DrawingContext drawing)
  {
    base.OnRender(drawing);
    // The smaller side keeps the portrait square and fitted. A size of zero or less, as before
    // layout, draws nothing.
    var size = Math.Min(ActualWidth, ActualHeight);
    if (size <= 0)
    {
      return;
    }

    var frame = IdentityGeometryCatalog.FindFrame(IdentityGeometryCatalog.KeyFromSource(FrameSource, "global-level-"));
    drawing.PushTransform(new TranslateTransform((ActualWidth - size) / 2, (ActualHeight - size) / 2));
    // Maps canvas units to pixels: a canvas 200 wide drawn at size 100 gets factor 0.5.
    drawing.PushTransform(new ScaleTransform(size / frame.Canvas[0], size / frame.Canvas[1]));
    drawing.PushClip(IdentityGeometryCatalog.Clip(frame));
    var opening = new Rect(frame.Opening[0], frame.Opening[1], frame.Opening[2], frame.Opening[3]);
    drawing.DrawRectangle(new SolidColorBrush(Color.FromRgb(15, 31, 52)), null, opening);
    if (AvatarSource is { Width: > 0, Height: > 0 } avatar && avatar is not BitmapImage { IsDownloading: true })
    {
      var focal = IdentityGeometryCatalog.FindFocal(IdentityGeometryCatalog.KeyFromSource(avatar, ""));
      // Cover fit: the larger factor fills the whole opening. An opening of 100x80 with a 200x100
      // image gives max(0.5, 0.8) = 0.8, so 160x80. The 60 surplus width is shifted by focal X, so
      // 0.5 puts the image at X - 30.
      var cover = Math.Max(opening.Width / avatar.Width, opening.Height / avatar.Height);
      var width = avatar.Width * cover;
      var height = avatar.Height * cover;
      drawing.DrawImage(avatar, new Rect(
        opening.X + ((opening.Width - width) * focal.X),
        opening.Y + ((opening.Height - height) * focal.Y),
        width,
        height));
    }
    else
    {
      var text = new FormattedText(
        FallbackText ?? "JD",
        System.Globalization.CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight,
        new Typeface("Segoe UI"),
        72,
        Brushes.Goldenrod,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);
      drawing.DrawText(text, new Point(opening.X + ((opening.Width - text.Width) / 2), opening.Y + ((opening.Height - text.Height) / 2)));
    }

    // Removes only the clip, so the frame image is drawn unclipped but still scaled and centred.
    drawing.Pop();
    if (FrameSource is { Width: > 0, Height: > 0 } frameImage && frameImage is not BitmapImage { IsDownloading: true })
    {
      drawing.DrawImage(frameImage, new Rect(0, 0, frame.Canvas[0], frame.Canvas[1]));
    }

    // Pops the scale, then the translation, in reverse push order.
    drawing.Pop();
    drawing.Pop();
  }
}
