/*
 * Shows a reward celebration window over a list of reward summaries, with a background image taken
 * from an optional caller string or from a shared, lazily loaded default. Once the native handle
 * exists, window-manager attributes are applied to the frame. After the first render, a clip
 * reveal, a sweeping sheen and twelve timed sparks play, and a popout sound is queued behind them.
 * Both buttons run the same completion path: it sets WasCompleted, plays the claim sound and ends
 * the dialog, calling Close instead when DialogResult cannot be set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.IO;
using QuaviRia.App.Services;
using QuaviRia.Core.Models;
using Canvas = System.Windows.Controls.Canvas;
using Image = System.Windows.Controls.Image;
using WinForms = System.Windows.Forms;

namespace QuaviRia.App;

public sealed partial class CelebrationPopoutWindow
{
    private const string DefaultBackgroundPath = "Assets/Offers/celebration-popout-15-preview-alpha.png";

    /// <summary>
    /// Lazy defers the load until PreloadAssets or the first window needs it, and every instance
    /// shares the result. TryLoadImageSource returns null rather than throwing, so a failed load
    /// caches null.
    /// </summary>
    private static readonly Lazy<ImageSource?> DefaultBackground =
        new(() => TryLoadImageSource(DefaultBackgroundPath));

    public CelebrationPopoutWindow(
        IEnumerable<ClassicSpecialOfferRewardSummary> rewards,
        string? backgroundImageSource = null)
    {
        // The rewards are copied before InitializeComponent, and DataContext is set to this window
        // afterwards so XAML bindings resolve against Rewards.
        Rewards = new System.Collections.ObjectModel.ObservableCollection<ClassicSpecialOfferRewardSummary>(rewards);
        InitializeComponent();
        PopupBackgroundImage.Source = ResolveBackgroundImageSource(backgroundImageSource);
        DataContext = this;
        // The chrome call needs a native handle, which exists only from SourceInitialized; the
        // effects wait for ContentRendered so they start on visible content.
        SourceInitialized += CelebrationPopoutWindow_SourceInitialized;
        ContentRendered += CelebrationPopoutWindow_ContentRendered;
    }

    public System.Collections.ObjectModel.ObservableCollection<ClassicSpecialOfferRewardSummary> Rewards { get; }

    public bool WasCompleted { get; private set; }

    public static void PreloadAssets()
    {
        // Reading Value forces the default background to decode now, so later windows reuse the
        // frozen image.
        _ = DefaultBackground.Value;
    }

    private void CelebrationPopoutWindow_SourceInitialized(object? sender, EventArgs e)
    {
        TryApplyDarkWindowChrome();
    }

    private void CelebrationPopoutWindow_ContentRendered(object? sender, EventArgs e)
    {
        // Unsubscribing first makes the reveal and the sound run only on the first render.
        ContentRendered -= CelebrationPopoutWindow_ContentRendered;
        BeginRevealEffects();

        // Background priority queues the sound behind pending higher-priority dispatcher work, so
        // it plays after the animations have been started.
        Dispatcher.BeginInvoke(() =>
        {
            UiSoundService.Shared.PlayCelebrationPopout();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CompleteAndClose();
    }

    private void ClaimButton_Click(object sender, RoutedEventArgs e)
    {
        CompleteAndClose();
    }

    private void Shell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so it runs only on a press.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void BeginRevealEffects()
    {
        try
        {
            // The clip starts at zero height and grows to the full 700 by 700 area over 520 ms,
            // uncovering the content from the top down; HoldEnd keeps the final rect.
            RevealClip.Rect = new Rect(0, 0, 700, 0);
            RevealClip.BeginAnimation(RectangleGeometry.RectProperty, new RectAnimation
            {
                From = new Rect(0, 0, 700, 0),
                To = new Rect(0, 0, 700, 700),
                Duration = TimeSpan.FromMilliseconds(520),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            });

            RevealSheen.Opacity = 0;
            Canvas.SetTop(RevealSheen, -130);
            // The sheen moves from -130 to 710 starting at 70 ms, and its opacity peaks at 0.72 at
            // 260 ms. With the Stop fill, both values return to their bases (0 and -130) when the
            // animations end.
            RevealSheen.BeginAnimation(Canvas.TopProperty, new DoubleAnimation
            {
                From = -130,
                To = 710,
                BeginTime = TimeSpan.FromMilliseconds(70),
                Duration = TimeSpan.FromMilliseconds(650),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            });
            RevealSheen.BeginAnimation(OpacityProperty, CreateOpacityPulse(0.72, 70, 190, 650));

            // The top sparks start between 110 and 205 ms and the bottom ones between 440 and 530
            // ms; the beams peak dimmer than the point sparks.
            AnimateSpark(SparkTopLeftA, 110, 0.9);
            AnimateSpark(SparkTopLeftB, 170, 0.9);
            AnimateSpark(SparkTopLeftBeam, 125, 0.74);
            AnimateSpark(SparkTopRightA, 140, 0.9);
            AnimateSpark(SparkTopRightB, 205, 0.9);
            AnimateSpark(SparkTopRightBeam, 155, 0.74);
            AnimateSpark(SparkBottomLeftA, 440, 0.9);
            AnimateSpark(SparkBottomLeftB, 500, 0.9);
            AnimateSpark(SparkBottomLeftBeam, 460, 0.68);
            AnimateSpark(SparkBottomRightA, 470, 0.9);
            AnimateSpark(SparkBottomRightB, 530, 0.9);
            AnimateSpark(SparkBottomRightBeam, 490, 0.68);
        }
        catch
        {
            // If any animation setup throws, the clip is opened to the full area so the content is
            // not left hidden at zero height.
            RevealClip.Rect = new Rect(0, 0, 700, 700);
        }
    }

    /// <summary>
    /// Builds a fade up to peakOpacity at peakMs and back to 0 at endMs, with key times counted
    /// from beginMs. For example, (0.9, 110, 130, 620) peaks 240 ms and ends 730 ms after the
    /// animation is applied.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames CreateOpacityPulse(double peakOpacity, int beginMs, int peakMs = 120, int endMs = 560)
    {
        var animation = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromMilliseconds(beginMs),
            FillBehavior = FillBehavior.Stop
        };
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(
            peakOpacity,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(peakMs)),
            new QuadraticEase { EasingMode = EasingMode.EaseOut }));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(
            0,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(endMs)),
            new QuadraticEase { EasingMode = EasingMode.EaseIn }));
        return animation;
    }

    private static void AnimateSpark(FrameworkElement spark, int beginMs, double peakOpacity = 0.9)
    {
        // Base opacity 0 hides the spark before its BeginTime and is what remains once the Stop
        // fill releases.
        spark.Opacity = 0;
        spark.BeginAnimation(OpacityProperty, CreateOpacityPulse(peakOpacity, beginMs, 130, 620));

        // Only sparks whose XAML sets a ScaleTransform grow; the others just fade. One animation
        // drives both axes so they stay equal, and after 540 ms the scale reverts to the 0.65
        // base.
        if (spark.RenderTransform is ScaleTransform scale)
        {
            scale.ScaleX = 0.65;
            scale.ScaleY = 0.65;

            var animation = new DoubleAnimation
            {
                From = 0.65,
                To = 1.35,
                BeginTime = TimeSpan.FromMilliseconds(beginMs),
                Duration = TimeSpan.FromMilliseconds(540),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };

            scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        }
    }

    private void CompleteAndClose()
    {
        // Repeated clicks play the claim sound and close only once.
        if (WasCompleted)
        {
            return;
        }

        WasCompleted = true;
        UiSoundService.Shared.PlayRewardClaim();

        try
        {
            // Setting DialogResult closes a window opened with ShowDialog; on a window shown
            // without it, the setter throws InvalidOperationException, so Close is used.
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }

    private static ImageSource? ResolveBackgroundImageSource(string? source)
    {
        // A null, empty or whitespace source selects the default, and so does a trimmed source
        // whose candidates all fail to load.
        if (string.IsNullOrWhiteSpace(source))
        {
            return DefaultBackground.Value;
        }

        return TryLoadImageSource(source.Trim()) ?? DefaultBackground.Value;
    }

    private static ImageSource? TryLoadImageSource(string source)
    {
        // Candidates are tried in order, and the first that decodes wins. OnLoad reads the image
        // during EndInit so no stream stays open, and Freeze lets the shared static image be used
        // across threads.
        foreach (var uri in BuildImageSourceCandidates(source))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = uri;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                // The next candidate may still resolve, for packaged apps and local dev builds.
            }
        }

        return null;
    }

    private static IEnumerable<Uri> BuildImageSourceCandidates(string source)
    {
        // An absolute URI, including a drive-letter file path, is the only candidate. Relative
        // input becomes a pack resource URI, then a file under the app base directory; for
        // example, "\Assets\x.png" is normalized to "Assets/x.png" first.
        if (Uri.TryCreate(source, UriKind.Absolute, out var absoluteUri))
        {
            yield return absoluteUri;
            yield break;
        }

        var normalized = source.Replace('\\', '/').TrimStart('/');
        yield return new Uri(
            $"pack://application:,,,/{normalized}",
            UriKind.Absolute);

        yield return new Uri(
            Path.Combine(AppContext.BaseDirectory, normalized.Replace('/', Path.DirectorySeparatorChar)),
            UriKind.Absolute);
    }

    private void TryApplyDarkWindowChrome()
    {
        try
        {
            var handle = new WindowInteropHelper(this).Handle;
            // A zero handle means there is no native window yet, so nothing is set.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            var immersiveDarkMode = 1;
            // Value 1 is written to attributes 20 and 19, and then a color value to attribute 35;
            // the returned codes are discarded, so an unsupported attribute simply has no effect.
            _ = DwmSetWindowAttribute(handle, 20, ref immersiveDarkMode, sizeof(int));
            _ = DwmSetWindowAttribute(handle, 19, ref immersiveDarkMode, sizeof(int));

            var darkBorder = 0x140B05;
            _ = DwmSetWindowAttribute(handle, 35, ref darkBorder, sizeof(int));
        }
        catch
        {
            // Older Windows builds can safely ignore unsupported attributes.
        }
    }

    /// <summary>
    /// The attribute value is passed by reference together with its byte size, which every call
    /// here gives as sizeof(int).
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int attribute,
        ref int attributeValue,
        int attributeSize);
}
