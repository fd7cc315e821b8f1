using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static LandscapeSuite.Core.SheetSet;
using static LandscapeSuite.Core.SheetSite;
using Frame = LandscapeSuite.Core.SheetSet.Frame;
namespace LandscapeSuite.UI
{
    // The paper of one sheet: the title block's white face with its inked rules and its
    // band at the right, the viewport beside the band, and the site inside the viewport.
    // The site polygon is drawn pale green and the picture's strokes grey. Read-only.
    internal static class SheetPaper
    {
        internal static void Paint(Canvas c, KeyPlan kp, int cut, bool notCut)
        {
            Paint(c, kp, cut, notCut, null);
        }
        // The piece's own spot-heights, drawn as small marks in the viewport.
        internal static void Paint(Canvas c, KeyPlan kp, int cut, bool notCut, IList<Spot> spots)
        {
            Paint(c, kp, notCut ? null : FrameOf(kp, cut),
                notCut ? "its piece is not cut" : null, spots);
        }
        // A sheet whose cut has lost its piece still holds the frame it was placed at: the site is drawn in that same field so the viewport stays lit.
        internal static void PaintLost(Canvas c, KeyPlan kp, Frame old)
        {
            Paint(c, kp, old, "it lost its piece", null);
        }
        private static Frame FrameOf(KeyPlan kp, int cut)
        {
            if (kp == null || cut <= 0) return null;
            foreach (Frame f in Frames(kp)) if (f.I == cut) return f;
            return null;
        }
        private static void Paint(Canvas c, KeyPlan kp, Frame f, string note, IList<Spot> spots)
        {
            double w = c.Width, h = c.Height;
            double ar = 1.414;
            // The paper keeps a 1.414 : 1 landscape ratio and is as large as fits. On a 300 by 200
            // canvas, pw is min(300, 282.8) = 282.8 and ph is 200, so the paper is centred with ox
            // = 8.6 and oy = 0.
            double pw = Math.Min(w, h * ar), ph = pw / ar;
            double ox = (w - pw) / 2.0, oy = (h - ph) / 2.0;
            // The margin is 2.2% of the paper width, but never under 1.5 units, so the inked rules
            // still clear the paper edge on a tiny canvas.
            double m = Math.Max(1.5, pw * 0.022);
            c.Children.Add(Box(ox, oy, pw, ph, Brushes.White, null));
            double bx = ox + m, by = oy + m, bw = pw - 2 * m, bh = ph - 2 * m;
            // The band takes the right fifth of the inner width, and the viewport takes the rest.
            double band = bw * 0.20;
            // The viewport is clipped to its own frame: a site drawn beyond it shows no
            // more than the sheet itself does.
            Canvas view = new Canvas { Width = Math.Max(0, bw - band), Height = Math.Max(0, bh), ClipToBounds = true };
            Canvas.SetLeft(view, bx); Canvas.SetTop(view, by);
            c.Children.Add(view);
            // The viewport and its site are added before the rules and the band, so the title
            // block draws over anything the site leaves at its edge.
            if (f != null) Piece(view, kp, f, spots);
            c.Children.Add(Box(bx, by, bw, bh, null, Brushes.Black));
            c.Children.Add(Box(bx + bw - band, by, band, bh, Brushes.White, Brushes.Black));
            c.Children.Add(Box(bx + bw - band + band * 0.12, by + bh * 0.03, band * 0.76, bh * 0.09, new SolidColorBrush(Color.FromRgb(20, 104, 79)), null));
            c.Children.Add(Box(bx + bw - band + band * 0.10, by + bh * 0.89, band * 0.80, bh * 0.04, Brushes.Black, null));
            if (note != null)
            {
                c.Children.Add(new TextBlock
                {
                    Text = note, FontSize = 8, Foreground = new SolidColorBrush(Color.FromRgb(176, 58, 46)),
                    Margin = new Thickness(bx + 6, by + bh / 2 - 6, 0, 0)
                });
            }
        }
        private static Rectangle Box(double x, double y, double w, double h, Brush fill, Brush stroke)
        {
            // Negative sizes are clamped to zero because WPF rejects a negative Width or Height.
            // Boxes ignore hit testing so the preview never takes the mouse.
            Rectangle r = new Rectangle
            {
                Width = Math.Max(0, w), Height = Math.Max(0, h),
                Fill = fill, Stroke = stroke,
                StrokeThickness = stroke == null ? 0 : 0.5,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
            return r;
        }
        // The building at the scale the frame carries, its centre on the viewport centre, turned by the frame's angle.
        private static void Piece(Canvas a, KeyPlan _kp, Frame f, IList<Spot> spots)
        {
            // A frame with no positive width or height has no scale to fit, so nothing is drawn.
            if (_kp == null || f == null || f.W <= 0 || f.H <= 0) return;
            // The smaller of the two ratios fits the whole frame inside the viewport. The other
            // axis keeps spare room.
            double k = Math.Min(a.Width / f.W, a.Height / f.H);
            // The angle is negated so the plan turns back by the frame's angle, bringing the frame
            // upright on the page.
            double c = -f.A * Math.PI / 180.0, ca = Math.Cos(c), sa = Math.Sin(c);
            Func<double, double, Point> pt = (x, y) =>
            {
                double u = x - f.Cx, r = y - f.Cy;
                double s = u * ca - r * sa, t = u * sa + r * ca;
                // Page y grows downward, so the plan's y is subtracted to keep north up.
                return new Point(a.Width / 2 + s * k, a.Height / 2 - t * k);
            };
            // A site with fewer than three points has no area, so no polygon is drawn.
            if (_kp.Site.Count >= 3)
            {
                Polygon p = new Polygon
                {
                    Fill = new SolidColorBrush(Color.FromRgb(223, 233, 214)),
                    Stroke = new SolidColorBrush(Color.FromRgb(106, 143, 90)),
                    StrokeThickness = 0.6, IsHitTestVisible = false,
                };
                foreach (double[] d in _kp.Site) p.Points.Add(pt(d[0], d[1]));
                a.Children.Add(p);
            }
            if (_kp.Pic.Count > 0)
            {
                StreamGeometry g = new StreamGeometry();
                using (StreamGeometryContext ctx = g.Open())
                {
                    // Each Pic entry is one segment x1, y1, x2, y2, drawn as its own open,
                    // unfilled figure.
                    foreach (double[] s in _kp.Pic)
                    {
                        ctx.BeginFigure(pt(s[0], s[1]), false, false);
                        ctx.LineTo(pt(s[2], s[3]), true, false);
                    }
                }
                // The geometry is frozen because it never changes after it is built.
                g.Freeze();
                a.Children.Add(new Path
                {
                    Data = g, Stroke = new SolidColorBrush(Color.FromRgb(119, 119, 119)),
                    StrokeThickness = 0.4, IsHitTestVisible = false,
                });
            }
            // The spot-heights of the sheet, each a small mark at its place, in the same plan-to-page turn as the site.
            if (spots != null && spots.Count > 0)
            {
                SolidColorBrush ink = new SolidColorBrush(Color.FromRgb(143, 168, 138));
                ink.Freeze();
                int drawn = 0;
                foreach (Spot sp in spots)
                {
                    // A null entry ends the run of spots. No spot after it is drawn.
                    if (sp == null) break;
                    // At most 4000 spots are looked at, counted before the On test, and then the
                    // method stops.
                    if (++drawn > 4000) return;
                    if (!On(f, sp)) continue;
                    Point q = pt(sp.X, sp.Y);
                    // The mark's side is the spot's R times √2 at page scale, and at least 1.5
                    // units. For example, R = 0.5 and k = 10 give a side of about 7.07.
                    double z = Math.Max(1.5, sp.R * 1.4142 * k);
                    a.Children.Add(Box(q.X - z / 2, q.Y - z / 2, z, z, ink, null));
                }
            }
        }
    }
}
