// =============================================
// Card-template width reduction. Scales a loaded card Canvas (HardCard,
// LightCard, FurnCard, AssemblerCard, ...) and repositions its anchored
// header texts so they stay centred over the shrunk layout. Merely scaling
// their X would leave them hanging off the right edge of the narrower card.
// Every child is walked and each element type is adjusted appropriately.
// =============================================
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LandscapeSuite.UI
{
    internal static class CardColumn
    {
        /// <summary>
        /// For example, 380 * 0.9 = 342.
        /// </summary>
        internal const double K = 0.9;            // ~10% narrower
        internal const double Hard = 342;         // contact card
        internal const double HardVariant = 360;  // stepped-circle hard variants
        internal const double Light = 335;        // contact card
        internal const double Furn = 342;         // furniture cards
        internal const double Assembler = 396;    // assembler card
        internal const double Plant = 342;        // plant card — same column as Furn
        internal const double Site = 342;         // A1 sheet card column
        /// <summary>
        /// Scales in place and returns the same canvas so the call can be chained.
        /// </summary>
        internal static Canvas Narrower(Canvas c) { Scale(c, K); return c; }

        /// <summary>Scales a value used as a coordinate/size only when it is a real number.
        /// NaN values are returned unchanged.</summary>
        private static double S(double v, double k) { return double.IsNaN(v) ? v : v * k; }
        internal static void Scale(Canvas c, double k)
        {
            if (c == null) return;
            // Capture the original width first: a text block is moved toward the
            // side it leans on (proportional to its current position) and
            // clamped to the card's bounds.
            double oldCardW = double.IsNaN(c.Width) ? 0 : c.Width;
            if (!double.IsNaN(c.Width)) c.Width = c.Width * k;
            if (!double.IsNaN(c.Height)) c.Height = c.Height * k;
            foreach (UIElement ch in c.Children)
            {
                double l = Canvas.GetLeft(ch), t = Canvas.GetTop(ch), rt = Canvas.GetRight(ch), b = Canvas.GetBottom(ch);
                if (ch is TextBlock || ch is Border || ch is Label || ch is StackPanel)
                {
                    // Text-anchored element: measure its width and reposition so
                    // it stays anchored over the shrunk card.
                    var fe = (FrameworkElement)ch;

                    // Measure with unbounded space to get the natural text width, because Width is
                    // often NaN for text.
                    fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double w = fe.DesiredSize.Width;
                    if (!double.IsNaN(l))
                    {
                        double oldCentre = l + w / 2.0;
                        double newL;
                        // Choose the anchor by the block's old centre: left third scales the left
                        // edge, right third scales the right edge, middle scales the centre. For
                        // example, with a card 380 wide, k 0.9, l 300 and w 60, the centre 330 is
                        // above 253.3, so newL = 360*0.9-60 = 264, and the right edge lands at
                        // 324.
                        if (oldCardW <= 0)
                            newL = l * k;
                        else if (oldCentre < oldCardW / 3.0)
                            newL = l * k; // left-anchored: position IS the element's left edge
                        else if (oldCentre > oldCardW * 2.0 / 3.0)
                            newL = (l + w) * k - w; // right-anchored: position is near the right edge
                        else
                            newL = oldCentre * k - w / 2.0; // truly centred: position IS the centre

                        // Keep the block inside the new card width, oldCardW*k-w. A block wider
                        // than the card ends at 0.
                        if (oldCardW > 0) newL = Math.Max(0.0, Math.Min(newL, oldCardW * k - w));
                        Canvas.SetLeft(ch, newL);
                    }
                    // Right, Top and Bottom offsets scale plainly; only Left gets the anchoring.
                    if (!double.IsNaN(rt)) Canvas.SetRight(ch, rt * k);
                    if (!double.IsNaN(t)) Canvas.SetTop(ch, t * k);
                    if (!double.IsNaN(b)) Canvas.SetBottom(ch, b * k);
                    // Shrink the block's own wrap width with the card — else
                    // its stale MaxWidth holds its centre in place and the
                    // shrunk text keeps overhanging the card border.
                    if (fe.MaxWidth < double.PositiveInfinity && oldCardW > 0 && fe.MaxWidth > oldCardW * k)
                        fe.MaxWidth = oldCardW * k - 4;
                }
                else
                {
                    if (!double.IsNaN(l)) Canvas.SetLeft(ch, l * k);
                    if (!double.IsNaN(t)) Canvas.SetTop(ch, t * k);
                    if (!double.IsNaN(rt)) Canvas.SetRight(ch, rt * k);
                    if (!double.IsNaN(b)) Canvas.SetBottom(ch, b * k);
                    if (ch is Line ln) { ln.X1 *= k; ln.Y1 *= k; ln.X2 *= k; ln.Y2 *= k; }
                    else if (ch is Polyline pl) pl.Points = Pts(pl.Points, k);
                    else if (ch is Polygon pg) pg.Points = Pts(pg.Points, k);
                    else if (ch is Path pa && pa.Data != null)
                    {
                        // Clone so that geometry shared with other paths or frozen geometry is not
                        // changed in place.
                        var g = pa.Data.CloneCurrentValue();
                        var sc = new ScaleTransform(k, k);
                        // Any existing transform runs first, then the scale, so the result is in
                        // card coordinates.
                        if (g.Transform == null || g.Transform.Value.IsIdentity) g.Transform = sc;
                        else { var tg = new TransformGroup(); tg.Children.Add(g.Transform); tg.Children.Add(sc); g.Transform = tg; }
                        pa.Data = g;
                    }
                    else if (ch is Canvas ch2) Scale(ch2, k);
                    else if (ch is FrameworkElement fe) { if (!double.IsNaN(fe.Width)) fe.Width *= k; if (!double.IsNaN(fe.Height)) fe.Height *= k; }
                }
            }
        }
        private static PointCollection Pts(PointCollection p, double k)
        {
            // A null collection yields an empty one. Either way the result is a new collection.
            var pc = new PointCollection(p == null ? 0 : p.Count);
            if (p != null) foreach (Point q in p) pc.Add(new Point(q.X * k, q.Y * k));
            return pc;
        }
    }

    /// <summary>Row cells of a card row.</summary>
    public sealed class CardRowCells
    {
        public Border Key, Val;
        public Rectangle Bar;
        public TextBlock Label;
        public TextBlock Go;
    }
}
