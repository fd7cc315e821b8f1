/*
 * Draws a key plan of sheet cuts onto a WPF Canvas. Paint clears the canvas, takes the bounds of
 * every cut frame's corners (plus the site outline in the full view, plus any extra frames) after
 * turning them by the negative UCS angle, and builds a View that holds the scale and offsets
 * mapping world points to canvas pixels. That View is returned so a caller can place further marks
 * with the same mapping. The full view layers the line plan, site polygon, cut polygons, labels
 * and sub-lines; the calm view hands off to PaintCalm, which clips, merges edges and washes
 * overlaps. Corners feeds both the bounds and the drawing, so the two always agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Window = System.Windows.Window;
using TextBox = System.Windows.Controls.TextBox;

using WFForm = System.Windows.Forms.Form;
using WFButton = System.Windows.Forms.Button;
using WFLabel = System.Windows.Forms.Label;
using WFTextBox = System.Windows.Forms.TextBox;
using WFNumeric = System.Windows.Forms.NumericUpDown;
using WFCombo = System.Windows.Forms.ComboBox;
using WFCheck = System.Windows.Forms.CheckBox;
using WFGroup = System.Windows.Forms.GroupBox;
using WFPanel = System.Windows.Forms.Panel;
using WFPicture = System.Windows.Forms.PictureBox;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using LandscapeSuite.Core;
using LandscapeSuite.UI;

namespace LandscapeSuite.UI
{
    // The key-plan picture, made one way for every place that draws it.
    // One Paint() owns the view — fit to the cuts, the site fill and the
    // pictures line plan, the cut frames with their labels — and what each
    // caller wants on top of it (a picked cut, a click, a second line
    // under the label, state colours) is an option, not a copy.
    internal static class KeyPlanPicture
    {
        internal sealed class Opts
        {
            /// <summary>
            /// Compared with each frame's I; the matching cut gets the selection edge, a 2.5 stroke
            /// and the highest z-order of the shapes.
            /// </summary>
            public int Picked;
            /// <summary>
            /// Cut indexes drawn hot: delta stroke, reddish fill, white label and an extra tooltip
            /// note. Only the full view reads this set.
            /// </summary>
            public HashSet<int> Lit = new HashSet<int>();
            public Action<int> Click;
            // cuts already taken care of: drawn with a solid ink edge
            public HashSet<int> Taken = new HashSet<int>();
            /// <summary>
            /// When set, the full view passes each cut's state to StatePaint, which replaces the
            /// stroke and fill chosen from Lit and Taken; a null state falls to StatePaint's grey
            /// dash.
            /// </summary>
            public Func<int, string> StateOf;        // spot/sub colours
            public Func<int, string> Tip;            // overrides the default tip
            public Func<int, string> Sub;            // second line under the label
            // extra frames to make the view cover (e.g. the cut the
            // get-well plan is about to move its sites onto)
            public List<SheetSet.Frame> Also;
            // The quiet view: the fill calms to a neutral, every line
            // thins, and only the state colours and the pick keep their
            // voice
            public bool Calm;
            /// <summary>
            /// Margin in canvas units kept clear on every side when the view is fitted.
            /// </summary>
            public double Pad = 8;
            /// <summary>
            /// Upper limit for label font size; the lower limit is fixed at 7.
            /// </summary>
            public double FontMax = 12;
        }

        /// <summary>
        /// Maps a world point to the canvas: turn it by -Ucs degrees, shift by the bounds origin,
        /// scale by K, offset by Tx/Ty, then flip Y against the canvas height H, because canvas Y
        /// grows downward.
        /// </summary>
        internal sealed class View
        {
            public double K, Tx, Ty, Bx0, By0, H, Ucs;
            public Point Of(double x, double y)
            {
                // With Ucs 90 the angle is -π/2, so world (1,0) turns to (0,-1).
                double a = -Ucs * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
                double x2 = x * ca - y * sa, y2 = x * sa + y * ca;
                // Example: H 200, Ty 10, By0 0, K 2 and a turned y of 5 give a canvas Y of 200 -
                // (10 + 10) = 180.
                return new Point(Tx + (x2 - Bx0) * K, H - (Ty + (y2 - By0) * K));
            }
        }

        /// <summary>
        /// Frozen so the brush can no longer be changed once made.
        /// </summary>
        private static SolidColorBrush Fz(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        /// <summary>
        /// The calm view's amber and red; CalmPaint's tints reuse the same hues with alpha.
        /// </summary>
        private static readonly Color CalmAmber = Color.FromRgb(0xD3, 0xA0, 0x3F);
        private static readonly Color CalmRed = Color.FromRgb(0xE0, 0x53, 0x3D);
        private static readonly Color CalmPlain = Color.FromRgb(0x9A, 0x9A, 0x9A);

        // the program's colour for a cut's state in the calm view. Amber
        // for a change, red only for something that needs a look; a cut
        // with no state is a grey dash
        internal static void CalmPaint(System.Windows.Shapes.Shape sh, string state, bool picked, FrameworkElement o)
        {
            Color edge; Color tint = Colors.Transparent; bool dash = false;
            // Checked first, so a changed cut is amber whatever NeedsALook says about its state.
            if (state == "chg") { edge = CalmAmber; tint = Color.FromArgb(0x80, 0xD3, 0xA0, 0x3F); }
            else if (state != null && SheetsHome.NeedsALook(state)) { edge = CalmRed; tint = Color.FromArgb(0x70, 0xE0, 0x53, 0x3D); }
            else if (state == null) { edge = Color.FromRgb(0x5E, 0x5E, 0x5E); dash = true; }
            else edge = CalmPlain;
            sh.Fill = Fz(tint);
            // A pick replaces the edge colour but keeps the state tint as the fill.
            sh.Stroke = picked ? Hn.Br(o, "HnSelEdge") : Fz(edge);
            sh.StrokeThickness = picked ? 2.5 : 1.0;
            // The dash applies only to a cut with no state, and never to the picked one; WPF dash
            // lengths are multiples of the stroke thickness.
            sh.StrokeDashArray = dash && !picked ? new System.Windows.Media.DoubleCollection { 4, 3 } : null;
        }

        // the state colours at the weight a full picture needs — changed
        // cuts amber, issued cuts sage, new cuts grey, missing or gone
        // cuts an amber dash, anything else a grey dash
        internal static void StatePaint(Polygon poly, string state, bool picked, FrameworkElement o)
        {
            Color fill, edge; bool dash = false;
            switch (state)
            {
                case "chg": fill = Color.FromArgb(0x73, 0xD3, 0xA0, 0x3F); edge = Color.FromRgb(0xD3, 0xA0, 0x3F); break;
                case "iss": fill = Color.FromArgb(0x6B, 0x6F, 0xAE, 0x72); edge = Color.FromRgb(0x6F, 0xAE, 0x72); break;
                case "new": fill = Color.FromArgb(0x4D, 0x9A, 0xA1, 0xA8); edge = Color.FromRgb(0x9A, 0xA1, 0xA8); break;
                // Both states share the transparent fill and amber dashed edge.
                case "miss": case "gone": fill = Colors.Transparent; edge = Color.FromRgb(0xD3, 0xA0, 0x3F); dash = true; break;
                default: fill = Colors.Transparent; edge = Color.FromRgb(0x5E, 0x5E, 0x5E); dash = true; break;
            }
            poly.Fill = new SolidColorBrush(fill);
            // As in CalmPaint, the pick replaces the edge but leaves the state fill.
            poly.Stroke = picked ? Hn.Br(o, "HnSelEdge") : new SolidColorBrush(edge);
            poly.StrokeThickness = picked ? 2.5 : 1.2;
            poly.StrokeDashArray = dash && !picked ? new System.Windows.Media.DoubleCollection { 5, 3 } : null;
        }

        /// <summary>
        /// Returns null, leaving the canvas cleared, when k is null or has no frames; otherwise
        /// returns the View used for every point drawn.
        /// </summary>
        internal static View Paint(FrameworkElement o, Canvas c, SheetSet.KeyPlan k, Opts opt)
        {
            // Cleared first so each repaint starts empty and no shapes or click handlers from the
            // last paint remain.
            c.Children.Clear();
            opt = opt ?? new Opts();
            var frames = SheetSet.Frames(k);
            if (k == null || frames.Count == 0) return null;
            double ucs = k.UcsAngle;
            Action<double, double> mk = null;
            // Sentinels, so the first point fed to mk sets both the minimum and the maximum.
            double bx0 = 1e18, by0 = 1e18, bx1 = -1e18, by1 = -1e18;
            // bounds in the PLAN's-own terms — rotated back out of the UCS
            // the plan was picked at, the same way View.Of maps every point
            mk = (x, y) =>
            {
                double b = -ucs * Math.PI / 180, cb = Math.Cos(b), sb = Math.Sin(b);
                double xp = x * cb - y * sb, yp = x * sb + y * cb;
                bx0 = Math.Min(bx0, xp); bx1 = Math.Max(bx1, xp);
                by0 = Math.Min(by0, yp); by1 = Math.Max(by1, yp);
            };
            foreach (var f in frames) foreach (var p in Corners(f)) mk(p.X, p.Y);
            // The site joins the bounds only in the full view; the calm view clips the site to the
            // cuts' union, so any site beyond the cuts never shows there.
            if (!opt.Calm) foreach (var p in k.Site) mk(p[0], p[1]);
            // Extra frames only widen the bounds and are not drawn here; null entries are skipped.
            if (opt.Also != null) foreach (var f in opt.Also)
                if (f != null) foreach (var p in Corners(f)) mk(p.X, p.Y);
            double w = c.Width, h = c.Height, pad = opt.Pad;
            var v = new View { H = h, Ucs = ucs, Bx0 = bx0, By0 = by0 };
            // The smaller of the two axis scales, so the whole box fits. Example: canvas 300×200,
            // pad 8, box 100×50 gives min(284/100, 184/50) = 2.84. Math.Max(1, …) keeps a
            // zero-size box from dividing by zero.
            v.K = Math.Min((w - 2 * pad) / Math.Max(1, bx1 - bx0), (h - 2 * pad) / Math.Max(1, by1 - by0));
            // Centres the scaled box; continuing the example, Tx = (300 − 284)/2 = 8 and Ty = (200
            // − 142)/2 = 29.
            v.Tx = (w - (bx1 - bx0) * v.K) / 2;
            v.Ty = (h - (by1 - by0) * v.K) / 2;
            // The calm view uses the same fitted View, so callers map points alike in both modes.
            if (opt.Calm) { PaintCalm(o, c, k, opt, frames, v); return v; }
            // pictures line plan, faint — drawn under the frames so the
            // frames stay on top
            if (k.Pic.Count > 0)
            {
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                    foreach (var s in k.Pic) { ctx.BeginFigure(v.Of(s[0], s[1]), false, false); ctx.LineTo(v.Of(s[2], s[3]), true, false); }
                geo.Freeze();
                // Not hit-testable, so clicks fall through to the cut polygons.
                c.Children.Add(new Path { Data = geo, Stroke = new SolidColorBrush(Color.FromRgb(0x5A, 0x63, 0x6E)), StrokeThickness = 0.6, IsHitTestVisible = false });
            }
            // A polygon needs at least three points; a shorter site outline is not drawn.
            if (k.Site.Count >= 3)
            {
                var site = new Polygon { Stroke = new SolidColorBrush(Color.FromRgb(0x8F, 0xA8, 0x8A)), StrokeThickness = 1.2, Fill = new SolidColorBrush(Color.FromArgb(0x22, 0x6F, 0xAE, 0x72)), IsHitTestVisible = false };
                foreach (var s in k.Site) site.Points.Add(v.Of(s[0], s[1]));
                c.Children.Add(site);
            }
            foreach (var f in frames)
            {
                // Local copy captured by the click handler below.
                var fr = f;
                // Stroke priority is pick, then hot, then taken, then plain grey.
                bool hot = opt.Lit.Contains(f.I), pk = f.I == opt.Picked, done = opt.Taken.Contains(f.I);
                var poly = new Polygon
                {
                    Stroke = pk ? Hn.Br(o, "HnSelEdge") : hot ? Hn.Br(o, "HnDelta") : done ? Hn.Br(o, "HnInk2") : new SolidColorBrush(Color.FromRgb(0x5E, 0x5E, 0x5E)),
                    StrokeThickness = pk ? 2.5 : hot ? 1.6 : 1.0,
                    Fill = hot ? new SolidColorBrush(Color.FromArgb(0x55, 0xCB, 0x6A, 0x5E)) : new SolidColorBrush(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF)),
                    Cursor = opt.Click != null ? Cursors.Hand : null
                };
                // Only a cut that is neither taken, hot nor picked keeps the dashed edge.
                if (!done && !hot && !pk) poly.StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 };
                // Runs after the Lit/Taken styling and overwrites its fill, stroke, thickness and
                // dash, but the cursor, z-order and tooltip stay.
                if (opt.StateOf != null) StatePaint(poly, opt.StateOf(f.I), pk, o);
                foreach (var p in Corners(f)) poly.Points.Add(v.Of(p.X, p.Y));
                Panel.SetZIndex(poly, pk ? 10 : hot ? 5 : 1);
                poly.ToolTip = "Cut " + f.Label + (hot ? " · a sheet on it changed since it went out" : "");
                // Replaces the whole default tip, including the hot note.
                if (opt.Tip != null) poly.ToolTip = opt.Tip(f.I);
                // Marked handled so the click does not also bubble up to the canvas or its
                // parents.
                if (opt.Click != null) poly.MouseLeftButtonUp += (s, e) => { e.Handled = true; opt.Click(fr.I); };
                c.Children.Add(poly);
                var cp = v.Of(f.Cx, f.Cy);
                var lb = new TextBlock
                {
                    Text = f.Label,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = Math.Max(7, Math.Min(opt.FontMax, f.W * v.K / 5)),
                    Foreground = hot ? Brushes.White : Hn.Br(o, "HnInk2"),
                    IsHitTestVisible = false
                };
                // Measured before layout so DesiredSize is known and the label can be centred on
                // the cut's centre.
                lb.Measure(new Size(200, 50));
                Canvas.SetLeft(lb, cp.X - lb.DesiredSize.Width / 2);
                Canvas.SetTop(lb, cp.Y - lb.DesiredSize.Height / 2);
                Panel.SetZIndex(lb, 20);
                c.Children.Add(lb);
                string sub = opt.Sub == null ? null : opt.Sub(f.I);
                if (!string.IsNullOrEmpty(sub))
                {
                    var sb = new TextBlock
                    {
                        Text = sub,
                        FontSize = 9.5,
                        Foreground = Hn.Br(o, "HnInk2"),
                        IsHitTestVisible = false
                    };
                    sb.Measure(new Size(300, 50));
                    Canvas.SetLeft(sb, cp.X - sb.DesiredSize.Width / 2);
                    // The sub-line starts at the label's bottom edge, centred under it.
                    Canvas.SetTop(sb, cp.Y + lb.DesiredSize.Height / 2);
                    Panel.SetZIndex(sb, 20);
                    c.Children.Add(sb);
                }
            }
            return v;
        }

        /// <summary>
        /// Builds one cut as a closed, filled figure from Corners, in canvas coordinates. It is
        /// frozen so that one geometry can be shared by the union, the borders, the overlaps, the
        /// hit area and the ring.
        /// </summary>
        private static Geometry FrameGeo(SheetSet.Frame f, View v)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                var c = Corners(f);
                ctx.BeginFigure(v.Of(c[0].X, c[0].Y), true, true);
                for (int i = 1; i < c.Length; i++) ctx.LineTo(v.Of(c[i].X, c[i].Y), true, false);
            }
            geo.Freeze();
            return geo;
        }

        // The plan as it reads at a glance: the site and the pictures
        // clipped to the union of the cuts, each cut's edge and state
        // drawn only where no other cut covers it, so a shared edge is a
        // single line; where two cuts overlap the overlap is washed
        // lighter; then the hit areas, the pick ring and the labels
        private static void PaintCalm(FrameworkElement o, Canvas c, SheetSet.KeyPlan k, Opts opt, List<SheetSet.Frame> F, View v)
        {
            var geos = F.Select(f => (Geometry)FrameGeo(f, v)).ToList();
            // With Nonzero, any point inside any cut is filled, so this group acts as the union of
            // all the cuts for clipping.
            var union = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (var g in geos) union.Children.Add(g);
            union.Freeze();
            if (k.Site.Count >= 3)
            {
                var site = new Polygon
                {
                    Fill = Fz(Color.FromArgb(0x2A, 0xC8, 0xD8, 0xC0)),
                    Stroke = Fz(Color.FromArgb(0x70, 0xA8, 0xB8, 0xA0)),
                    StrokeThickness = 0.8,
                    IsHitTestVisible = false,
                    Clip = union
                };
                foreach (var s in k.Site) site.Points.Add(v.Of(s[0], s[1]));
                c.Children.Add(site);
            }
            if (k.Pic.Count > 0)
            {
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                    foreach (var s in k.Pic) { ctx.BeginFigure(v.Of(s[0], s[1]), false, false); ctx.LineTo(v.Of(s[2], s[3]), true, false); }
                geo.Freeze();
                c.Children.Add(new Path
                {
                    Data = geo,
                    Stroke = Fz(Color.FromArgb(0x90, 0x8C, 0x8C, 0x8C)),
                    StrokeThickness = 0.6,
                    IsHitTestVisible = false,
                    Clip = union
                });
            }
            // Each cut's border is drawn as its frame minus every other frame, painted in its
            // state colours at z-order 1.
            for (int i = 0; i < F.Count; i++)
            {
                var rest = new GeometryGroup { FillRule = FillRule.Nonzero };
                for (int j = 0; j < F.Count; j++) if (j != i) rest.Children.Add(geos[j]);
                // With a single cut there is nothing to exclude, so the frame itself is used.
                Geometry bord = rest.Children.Count == 0 ? geos[i]
                    : new CombinedGeometry(GeometryCombineMode.Exclude, geos[i], rest);
                var bp = new Path { Data = bord, IsHitTestVisible = false };
                // Always painted unpicked; the pick is drawn as a separate ring further down.
                CalmPaint(bp, opt.StateOf != null ? opt.StateOf(F[i].I) : null, false, o);
                Panel.SetZIndex(bp, 1);
                c.Children.Add(bp);
            }
            // Each pair is taken once (j > i), so every overlap is washed exactly once.
            for (int i = 0; i < F.Count; i++)
                for (int j = i + 1; j < F.Count; j++)
                {
                    var ix = new CombinedGeometry(GeometryCombineMode.Intersect, geos[i], geos[j]);
                    var bb = ix.Bounds;
                    // Skips pairs that do not meet and slivers under half a canvas unit on a side.
                    if (bb.IsEmpty || bb.Width < 0.5 || bb.Height < 0.5) continue;
                    var wash = new Path { Data = ix, Fill = Fz(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)), IsHitTestVisible = false };
                    Panel.SetZIndex(wash, 2);
                    c.Children.Add(wash);
                }
            for (int i = 0; i < F.Count; i++)
            {
                var fr = F[i];
                // The transparent fill makes the whole cut clickable; at z-order 4 it sits above
                // the borders and washes but below the ring and labels.
                var hit = new Path { Data = geos[i], Fill = Brushes.Transparent, Cursor = opt.Click != null ? Cursors.Hand : null };
                // The default calm tip is just the label, with no hot note.
                hit.ToolTip = opt.Tip != null ? opt.Tip(fr.I) : "Cut " + fr.Label;
                if (opt.Click != null) hit.MouseLeftButtonUp += (s, e) => { e.Handled = true; opt.Click(fr.I); };
                Panel.SetZIndex(hit, 4);
                c.Children.Add(hit);
                if (fr.I == opt.Picked)
                {
                    var ring = new Path { Data = geos[i], Stroke = Hn.Br(o, "HnSelEdge"), StrokeThickness = 2.5, IsHitTestVisible = false };
                    Panel.SetZIndex(ring, 10);
                    c.Children.Add(ring);
                }
                var cp = v.Of(fr.Cx, fr.Cy);
                string kind = opt.StateOf != null ? opt.StateOf(fr.I) : null;
                var lb = new TextBlock
                {
                    Text = fr.Label,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = Math.Max(7, Math.Min(opt.FontMax, fr.W * v.K / 5)),
                    Foreground = kind == null ? Hn.Br(o, "HnInk3") : Hn.Br(o, "HnInk"),
                    IsHitTestVisible = false
                };
                lb.Measure(new Size(200, 50));
                Canvas.SetLeft(lb, cp.X - lb.DesiredSize.Width / 2);
                Canvas.SetTop(lb, cp.Y - lb.DesiredSize.Height / 2);
                Panel.SetZIndex(lb, 20);
                c.Children.Add(lb);
            }
        }

        /// <summary>World corner points of a cut's frame, turned by the
        /// frame's angle, top-left first</summary>
        internal static Point[] Corners(SheetSet.Frame f)
        {
            // Offsets from the centre are turned by the frame's angle A in degrees.
            double a = f.A * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
            double hw = f.W / 2, hh = f.H / 2;
            var p = new Point[4];
            int n = 0;
            // The order is top-left, top-right, bottom-right, bottom-left in the frame's own axes.
            // Example: W 10, H 4, A 0, centre (0,0) gives (-5,2), (5,2), (5,-2), (-5,-2).
            foreach (var s in new[] { new[] { -hw, hh }, new[] { hw, hh }, new[] { hw, -hh }, new[] { -hw, -hh } })
                p[n++] = new Point(f.Cx + s[0] * ca - s[1] * sa, f.Cy + s[0] * sa + s[1] * ca);
            return p;
        }
    }
}
