/*
 * Draws a small flag for a language code as vector shapes on a fixed 30 by 20 design grid that is
 * stretched to the element's actual size. Changing Code redraws the flag because the property is
 * registered with AffectsRender. Any code without its own case falls to the default drawing,
 * including the default value "en" and null. Within each case, later shapes paint over earlier
 * ones.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace QuaviRia.App.Controls
{
    public sealed class LanguageFlag : FrameworkElement
    {
        public static readonly DependencyProperty CodeProperty = DependencyProperty.Register(nameof(Code),typeof(string),typeof(LanguageFlag),new FrameworkPropertyMetadata("en", FrameworkPropertyMetadataOptions.AffectsRender));

        public string Code
        {
            get => (string)GetValue(CodeProperty);
            set => SetValue(CodeProperty, value);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Box fills a full-width band that starts at y and is height units tall, in design
            // units. It parses the hex colour into a new brush on every call.
            void Box(string color, double y, double height) => dc.DrawRectangle((Brush)new BrushConverter().ConvertFromString(color)!, null, new Rect(0, y, 30, height));
            base.OnRender(dc);
            // Scales the design grid independently on each axis. A 60 by 30 element gives factors
            // of 2 and 1.5, so the flag stretches rather than keeping its 3:2 shape.
            dc.PushTransform(new ScaleTransform(ActualWidth / 30, ActualHeight / 20));
            // Rounds the corners with radius 2 and cuts off anything drawn past the grid, such as
            // the ends of the 5-unit-wide diagonal strokes.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, 30, 20), 2, 2));
            switch (Code)
            {
                case "ru": Box("#FFFFFF", 0, 7); Box("#2356B8", 7, 6); Box("#D52B30", 13, 7); break;
                case "de": Box("#151515", 0, 7); Box("#D42B33", 7, 6); Box("#F7CA45", 13, 7); break;
                case "es": Box("#B91E31", 0, 20); Box("#FFC73A", 5, 10); break;
                case "pt": Box("#009C3B", 0, 20); dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(255, 223, 0)), null, Geometry.Parse("M15,2.5 L27,10 L15,17.5 L3,10 Z")); dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0, 39, 118)), null, new Point(15, 10), 4.6, 4.6); break;
                case "vi": Box("#DA251D", 0, 20); Star(dc, 15, 10.5, 5.5); break;
                case "fr": dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0, 85, 164)), null, new Rect(0, 0, 10, 20)); dc.DrawRectangle(Brushes.White, null, new Rect(10, 0, 10, 20)); dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(239, 65, 53)), null, new Rect(20, 0, 10, 20)); break;
                case "zh": Box("#DE2910", 0, 20); Star(dc, 7, 6, 3); Star(dc, 12, 2.5, 1); Star(dc, 14, 5, 1); Star(dc, 14, 8, 1); Star(dc, 12, 10.5, 1); break;
                // Default case: thick white diagonals sit under thin crimson ones. On top of them
                // go a white cross 6 units wide and then a narrower red cross.
                default:
                    Box("#17366D", 0, 20);
                    dc.DrawLine(new Pen(Brushes.White, 5), new Point(0, 0), new Point(30, 20));
                    dc.DrawLine(new Pen(Brushes.White, 5), new Point(30, 0), new Point(0, 20));
                    dc.DrawLine(new Pen(Brushes.Crimson, 2), new Point(0, 0), new Point(30, 20));
                    dc.DrawLine(new Pen(Brushes.Crimson, 2), new Point(30, 0), new Point(0, 20));
                    Box("#FFFFFF", 7, 6);
                    dc.DrawRectangle(Brushes.White, null, new Rect(12, 0, 6, 20));
                    Box("#C9233B", 8.5, 3);
                    dc.DrawRectangle(Brushes.Crimson, null, new Rect(13.5, 0, 3, 20));
                    break;
            }
            // This Pop removes only the clip. The 0.5-unit border is therefore still scaled with
            // the grid but is not trimmed. The second Pop removes the scale.
            dc.Pop();
            dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(160, 173, 188)), 0.5), new Rect(0, 0, 30, 20), 2, 2);
            dc.Pop();
        }

        /// <summary>
        /// Builds a closed, filled ten-point outline that alternates between radius and 0.4 ×
        /// radius, stepping 36° from straight up. With radius 5.5 at (15, 10.5), the first tip
        /// lands at (15, 5).
        /// </summary>
        private static void Star(DrawingContext dc, double x, double y, double radius)
        {
            var star = new StreamGeometry();
            using (var context = star.Open())
                for (var i = 0; i < 10; i++)
                {
                    var angle = -Math.PI / 2 + i * Math.PI / 5;
                    var r = i % 2 == 0 ? radius : radius * 0.4;
                    var p = new Point(x + Math.Cos(angle) * r, y + Math.Sin(angle) * r);
                    if (i == 0)
                        context.BeginFigure(p, true, true);
                    else
                        context.LineTo(p, true, false);
                }
            star.Freeze();
            dc.DrawGeometry(Brushes.Gold, null, star);
        }
    }
}
