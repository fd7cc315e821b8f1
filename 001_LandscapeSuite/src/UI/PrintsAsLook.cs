/*
 * Turns print keys into WPF brushes and small preview elements. Fill normalises the key through
 * PrintsAs and returns a solid grey brush, a tiled hatch brush, or null for keys with no print
 * fill. Sample layers that fill over a dark bordered box and adds a tooltip built from the key's
 * words. Brushes are frozen where possible so they can be shared.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Options+ / Prints as — the keys drawn the way the working drawing
    /// prints them. Greys are a flat shade; pattern keys are a tiled hatch;
    /// any other key has no print fill.
    /// </summary>
    internal static class PrintsAsLook
    {
        /// <summary>
        /// A frozen brush is immutable, so it can be shared and is cheaper for WPF to render;
        /// CanFreeze guards against brushes that can't be frozen.
        /// </summary>
        private static Brush Frozen(Brush b) { if (b.CanFreeze) b.Freeze(); return b; }
        /// <summary>
        /// One shared ink is used for hatch lines and dot fills.
        /// </summary>
        private static readonly Brush Ink = Frozen(new SolidColorBrush(Color.FromRgb(0xDA, 0xDA, 0xDA)));

        /// <summary>The key's print fill as a shape Fill (greys = flat shade; patterns = tiled hatch; otherwise null).</summary>
        public static Brush Fill(string key, double px = 6)
        {
            // Normalising first lets the grey and pattern tests and the switch below match the
            // key.
            key = PrintsAs.Norm(key);
            if (PrintsAs.IsGrey(key))
            {
                byte g = PrintsAs.GreyLevel(key);
                return Frozen(new SolidColorBrush(Color.FromRgb(g, g, g)));
            }
            // Returning null lets callers, Sample among them, skip setting any fill.
            if (!PrintsAs.IsPattern(key)) return null;
            var gg = new GeometryGroup();
            // A pattern key not listed in this switch yields an empty group, so its tile is
            // transparent.
            switch (key)
            {
                case "diag":
                    gg.Children.Add(new LineGeometry(new System.Windows.Point(0, px), new System.Windows.Point(px, 0)));
                    break;
                case "cross":
                    gg.Children.Add(new LineGeometry(new System.Windows.Point(0, px), new System.Windows.Point(px, 0)));
                    gg.Children.Add(new LineGeometry(new System.Windows.Point(0, 0), new System.Windows.Point(px, px)));
                    break;
                case "dots":
                    gg.Children.Add(new EllipseGeometry(new System.Windows.Point(px / 2, px / 2), 0.8, 0.8));
                    break;
                case "lines":
                    gg.Children.Add(new LineGeometry(new System.Windows.Point(0, px / 2), new System.Windows.Point(px, px / 2)));
                    break;
            }
            var pen = new Pen(Ink, 0.7);
            var hatch = new GeometryDrawing(key == "dots" ? Ink : null, pen, gg);
            var dg = new DrawingGroup();
            // A transparent square spanning the whole px×px cell makes the drawing cover the full
            // tile, not just the hatch lines.
            dg.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, px, px))));
            dg.Children.Add(hatch);
            // The tile repeats every px units, mapped one to one with no stretch. With px = 6, the
            // diagonal from (0, 6) to (6, 0) joins its neighbours into continuous slanted lines.
            var brush = new DrawingBrush(dg)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, px, px),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, px, px),
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None,
            };
            return Frozen(brush);
        }

        /// <summary>A small one-bit sample for a combo row / menu item.</summary>
        public static FrameworkElement Sample(string key)
        {
            // The inner border's 1 px margin keeps the fill inside the outer black outline.
            var grid = new Grid { Width = 30, Height = 16, VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)), BorderBrush = Brushes.Black, BorderThickness = new Thickness(1) });
            var b = Fill(key);
            // Keys with no print fill show only the dark base box.
            if (b != null) grid.Children.Add(new Border { Background = b, Margin = new Thickness(1) });
            grid.ToolTip = PrintsAs.Words(key) + " — as the working drawing prints this colour";
            return grid;
        }
    }
}
