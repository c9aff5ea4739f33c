/*
 * Draws a bitmap as a stretchable frame around one child. The bitmap is cut into a 3 by 3 grid:
 * the corners keep a fixed target size, and the edge and centre pieces stretch to fill the rest.
 * Layout only reserves Padding around the child; the slice sizes play no part in measure or
 * arrange. OnRender paints an optional background first, then either the nine pieces or, when
 * Source is not a BitmapSource, the whole image stretched. The cropped pieces are built once and
 * kept in the cache fields until the bitmap object or SourceSlice changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace QuaviRia.App.Controls
{
    public sealed class NineSliceFrame : Decorator
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source",typeof(ImageSource),typeof(NineSliceFrame),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// SourceSlice is measured in bitmap pixels, while TargetSlice is in layout units. By
        /// default, a 96-pixel corner of the image is drawn 28 units wide.
        /// </summary>
        public static readonly DependencyProperty SourceSliceProperty =
            DependencyProperty.Register("SourceSlice",typeof(Thickness),typeof(NineSliceFrame),new FrameworkPropertyMetadata(new Thickness(96),FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TargetSliceProperty =
            DependencyProperty.Register("TargetSlice",typeof(Thickness),typeof(NineSliceFrame),new FrameworkPropertyMetadata(new Thickness(28),FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PaddingProperty =
            DependencyProperty.Register("Padding",typeof(Thickness),typeof(NineSliceFrame),new FrameworkPropertyMetadata(new Thickness(0),FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty FallbackBackgroundProperty =
            DependencyProperty.Register("FallbackBackground",typeof(Brush),typeof(NineSliceFrame),new FrameworkPropertyMetadata(Brushes.Transparent,FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty BackgroundInsetProperty =
            DependencyProperty.Register("BackgroundInset",typeof(Thickness),typeof(NineSliceFrame),new FrameworkPropertyMetadata(new Thickness(0),FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty DrawCenterProperty =
            DependencyProperty.Register("DrawCenter",typeof(bool),typeof(NineSliceFrame),new FrameworkPropertyMetadata(true,FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// These fields are the cache key and value for GetCachedSlices. The bitmap is compared by
        /// reference, so a different BitmapSource object with identical pixels still rebuilds the
        /// slices.
        /// </summary>
        private BitmapSource? _cachedBitmap;
        private Thickness _cachedSourceSlice;
        private CroppedBitmap[,]? _cachedSlices;

        /// <summary>
        /// Scaled pieces are sampled without smoothing, so their pixels stay sharp when stretched.
        /// </summary>
        public NineSliceFrame() => RenderOptions.SetBitmapScalingMode(this,BitmapScalingMode.NearestNeighbor);

        public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty,value); }

        public Thickness SourceSlice { get => (Thickness)GetValue(SourceSliceProperty); set => SetValue(SourceSliceProperty,value); }

        public Thickness TargetSlice { get => (Thickness)GetValue(TargetSliceProperty); set => SetValue(TargetSliceProperty,value); }

        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty,value); }

        public Brush FallbackBackground { get => (Brush)GetValue(FallbackBackgroundProperty); set => SetValue(FallbackBackgroundProperty,value); }

        public Thickness BackgroundInset { get => (Thickness)GetValue(BackgroundInsetProperty); set => SetValue(BackgroundInsetProperty,value); }

        public bool DrawCenter { get => (bool)GetValue(DrawCenterProperty); set => SetValue(DrawCenterProperty,value); }

        protected override Size MeasureOverride(Size constraint)
        {
            // With no child, the desired size is just the padding.
            if(Child == null)
            {
                return new Size(Padding.Left + Padding.Right,Padding.Top + Padding.Bottom);
            }

            // Padding is taken off the constraint and floored at zero. An infinite constraint
            // stays infinite.
            var childConstraint = new Size(
                Math.Max(0,constraint.Width - Padding.Left - Padding.Right),
                Math.Max(0,constraint.Height - Padding.Top - Padding.Bottom));
            Child.Measure(childConstraint);
            return new Size(
                Child.DesiredSize.Width + Padding.Left + Padding.Right,
                Child.DesiredSize.Height + Padding.Top + Padding.Bottom);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // The child gets the arranged size minus padding, never negative. The frame itself
            // keeps the full size it was given.
            Child?.Arrange(new Rect(
                Padding.Left,
                Padding.Top,
                Math.Max(0,arrangeSize.Width - Padding.Left - Padding.Right),
                Math.Max(0,arrangeSize.Height - Padding.Top - Padding.Bottom)));
            return arrangeSize;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var rect = new Rect(0,0,ActualWidth,ActualHeight);
            // The background is drawn before the image so the image lies on top. BackgroundInset
            // shrinks it on each side, with width and height floored at zero.
            if(FallbackBackground != null)
            {
                var inset = BackgroundInset;
                var backgroundRect = new Rect(
                    rect.Left + inset.Left,
                    rect.Top + inset.Top,
                    Math.Max(0,rect.Width - inset.Left - inset.Right),
                    Math.Max(0,rect.Height - inset.Top - inset.Bottom));
                drawingContext.DrawRectangle(FallbackBackground,null,backgroundRect);
            }

            // Sources that are not bitmaps cannot be cropped, so they are drawn stretched over the
            // whole element. A zero-size element also takes this branch.
            if(Source is not BitmapSource bitmap || ActualWidth <= 0 || ActualHeight <= 0)
            {
                if(Source != null)
                {
                    drawingContext.DrawImage(Source,rect);
                }
                return;
            }

            DrawNineSlice(drawingContext,bitmap,rect,SourceSlice,TargetSlice,DrawCenter,GetCachedSlices(bitmap,SourceSlice));
        }

        private static void DrawNineSlice(
            DrawingContext drawingContext,
            BitmapSource bitmap,
            Rect destination,
            Thickness sourceSlice,
            Thickness targetSlice,
            bool drawCenter,
            CroppedBitmap[,] slices)
        {
            // Each target edge is clamped to half the element so opposite corners never overlap.
            // For example, at width 40 with the default 28, left and right both become 20, and the
            // centre column gets width 0 and is skipped.
            var targetLeft = Clamp(targetSlice.Left,0,destination.Width / 2.0);
            var targetRight = Clamp(targetSlice.Right,0,destination.Width / 2.0);
            var targetTop = Clamp(targetSlice.Top,0,destination.Height / 2.0);
            var targetBottom = Clamp(targetSlice.Bottom,0,destination.Height / 2.0);

            // These arrays hold the four grid lines on each axis. Cell (x, y) spans entries x to
            // x+1 and y to y+1.
            var destinationX = new[] { destination.Left, destination.Left + targetLeft, destination.Right - targetRight, destination.Right };
            var destinationY = new[] { destination.Top, destination.Top + targetTop, destination.Bottom - targetBottom, destination.Bottom };

            for(var yIndex = 0; yIndex < 3; yIndex++)
            {
                for(var xIndex = 0; xIndex < 3; xIndex++)
                {
                    if(!drawCenter && yIndex == 1 && xIndex == 1)
                    {
                        continue;
                    }

                    var target = new Rect(
                        destinationX[xIndex],
                        destinationY[yIndex],
                        destinationX[xIndex + 1] - destinationX[xIndex],
                        destinationY[yIndex + 1] - destinationY[yIndex]);
                    if(target.Width <= 0 || target.Height <= 0)
                    {
                        continue;
                    }

                    // A null slice means its source region had no pixels. That cell is left empty
                    // and the background shows through.
                    var croppedBitmap = slices[yIndex,xIndex];
                    if(croppedBitmap != null)
                    {
                        drawingContext.DrawImage(croppedBitmap,target);
                    }
                }
            }
        }

        private CroppedBitmap[,] GetCachedSlices(BitmapSource bitmap,Thickness sourceSlice)
        {
            // The slices are reused only when both the same bitmap object and an equal SourceSlice
            // were used on the previous call.
            if(ReferenceEquals(_cachedBitmap,bitmap) && _cachedSlices != null && _cachedSourceSlice.Equals(sourceSlice))
            {
                return _cachedSlices;
            }

            _cachedBitmap = bitmap;
            _cachedSourceSlice = sourceSlice;
            _cachedSlices = BuildSlices(bitmap,sourceSlice);
            return _cachedSlices;
        }

        private static CroppedBitmap[,] BuildSlices(BitmapSource bitmap,Thickness sourceSlice)
        {
            var pixelWidth = bitmap.PixelWidth;
            var pixelHeight = bitmap.PixelHeight;
            // Source edges are clamped to half the bitmap. A 256-pixel-wide bitmap with the
            // default 96 gives column lines at 0, 96, 160 and 256, so the columns are 96, 64 and
            // 96 pixels wide.
            var left = Clamp(sourceSlice.Left,0,pixelWidth / 2.0);
            var right = Clamp(sourceSlice.Right,0,pixelWidth / 2.0);
            var top = Clamp(sourceSlice.Top,0,pixelHeight / 2.0);
            var bottom = Clamp(sourceSlice.Bottom,0,pixelHeight / 2.0);
            var sourceX = new[] { 0,left,pixelWidth - right,pixelWidth };
            var sourceY = new[] { 0,top,pixelHeight - bottom,pixelHeight };
            var slices = new CroppedBitmap[3,3];
            for(var yIndex = 0; yIndex < 3; yIndex++)
            {
                for(var xIndex = 0; xIndex < 3; xIndex++)
                {
                    slices[yIndex,xIndex] = CreateSlice(bitmap,sourceX[xIndex],sourceY[yIndex],sourceX[xIndex + 1] - sourceX[xIndex],sourceY[yIndex + 1] - sourceY[yIndex]);
                }
            }
            return slices;
        }

        private static CroppedBitmap? CreateSlice(BitmapSource bitmap,double sourceX,double sourceY,double sourceWidth,double sourceHeight)
        {
            // A zero size comes from a zero slice edge or from a centre squeezed to nothing.
            // Returning null makes DrawNineSlice skip that cell.
            if(sourceWidth <= 0 || sourceHeight <= 0)
            {
                return null;
            }

            // Fractional bounds are rounded to whole pixels and widened to at least one pixel. The
            // rectangle is then trimmed so it ends inside the bitmap.
            var sourceRect = new Int32Rect(
                (int)Math.Round(sourceX),
                (int)Math.Round(sourceY),
                Math.Max(1,(int)Math.Round(sourceWidth)),
                Math.Max(1,(int)Math.Round(sourceHeight)));
            sourceRect.Width = Math.Min(sourceRect.Width,bitmap.PixelWidth - sourceRect.X);
            sourceRect.Height = Math.Min(sourceRect.Height,bitmap.PixelHeight - sourceRect.Y);
            var cropped = new CroppedBitmap(bitmap,sourceRect);
            // Freezing lets the cached crops be reused on every render without change tracking.
            // The check is needed because freezing fails when the crop cannot be frozen.
            if(cropped.CanFreeze)
            {
                cropped.Freeze();
            }
            return cropped;
        }

        /// <summary>
        /// This relies on minimum not exceeding maximum. Every call here passes 0 as the minimum
        /// and a non-negative half size as the maximum.
        /// </summary>
        private static double Clamp(double value,double minimum,double maximum) => Math.Max(minimum,Math.Min(maximum,value));
    }
}
