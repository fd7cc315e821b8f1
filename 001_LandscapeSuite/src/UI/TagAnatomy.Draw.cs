using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Anatomy's pictures: one tag reduced to geometry, the part a setting row sets lit
    /// with that row's numbers, and the painting of any <see cref="AnatScene"/>. Scenes are in
    /// mm on paper, x to the right and y down the page; text sizes, stroke widths and the
    /// Dx/Dy nudges are in screen pixels (a Wmm/Fsmm above 0 gives them in mm instead).
    /// </summary>
    internal static class TagAnatomy
    {
        // The picture's inks.
        public static readonly Color Ink = Color.FromRgb(0xC9, 0xD1, 0xD9);
        public static readonly Color Dim = Color.FromRgb(0x5C, 0x66, 0x70);
        public static readonly Color Lit = Color.FromRgb(0xF2, 0xB1, 0x3C);
        public static readonly Color Txt = Color.FromRgb(0x9A, 0xA5, 0xB1);
        public static readonly Color LitT = Color.FromRgb(0x1E, 0x1E, 0x1E);
        public static readonly Color Bub = Color.FromRgb(0x2B, 0x3B, 0x4E);
        public static readonly Color CodeInk = Color.FromRgb(0xE6, 0xED, 0xF3);
        public static readonly Color Paper = Color.FromRgb(0x1B, 0x1F, 0x24);
        public static readonly Color AreaEdge = Color.FromRgb(0x6E, 0x9E, 0x5A);

        /// <summary>The design box a <see cref="TagAnatomyView"/> paints into.</summary>
        public const double BoxW = 296, BoxH = 300, Margin = 14;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ─── Building ───────────────────────────────────────────────────────

        /// <summary>One tag as the page's numbers draw it, the part the row
        /// <paramref name="key"/> sets lit.</summary>
        public static AnatScene Build(PlaceState s, bool hatch, string key)
        {
            var sc = new AnatScene();
            PlaceRow row = key == null ? null : PlacementSettings.Row(key);
            double[] lead = PlacementSettings.Lead(s, hatch);
            double[] land = PlacementSettings.LandShown(s);
            PlacePage page = s.Page(hatch);
            double angle = page["angle"] > 0 || page.V.ContainsKey("angle") ? page["angle"] : (hatch ? 30 : 45);
            double gap = page.V.ContainsKey("gapMm") ? page["gapMm"] : 2;
            double corridor = page.V.ContainsKey("corridor") ? page["corridor"] : 2.5;
            double th = s.TextMm > 0 ? s.TextMm : 2.5;

            bool litLead = key == "from" || key == "pref" || key == "to" || key == "tries";
            bool litLand = key == "land" || key == "landFrom" || key == "landTo";
            bool litAngle = key == "angle" || key == "never" || key == "coarse" || key == "fine";
            bool litGap = key == "gapMm";
            bool litBand = key == "corridor";

            // The subject: a plant, or a patch of hatch.
            var at = new Point(0, 0);
            if (hatch)
            {
                sc.P(new[] { new Point(-14, -9), new Point(10, -9), new Point(10, 9), new Point(-14, 9) }, AreaEdge, 1, null, true, true);
            }
            else
            {
                sc.C(at, 6, Ink, 1.2, Color.FromRgb(0x3C, 0x5E, 0x34));
                sc.C(at, 0.45, null, 1, Ink);
            }

            // The leader from the arrow at the base angle, up and to the right.
            double a = angle * Math.PI / 180;
            double len = lead[1];
            var bend = new Point(at.X + len * Math.Cos(a), at.Y - len * Math.Sin(a));
            double lnd = land[1];
            var end = new Point(bend.X + lnd, bend.Y);
            if (litBand)
            {
                sc.L(at, bend, Lit, corridor * 3.78, null, 0.25, true);
                sc.L(bend, end, Lit, corridor * 3.78, null, 0.25, true);
            }
            if (litLead)
            {
                // The range it may run between: the shortest and longest as faint stubs.
                sc.L(at, new Point(at.X + lead[2] * Math.Cos(a), at.Y - lead[2] * Math.Sin(a)), Lit, 1, new[] { 3.0, 3.0 }, 0.6);
                sc.C(new Point(at.X + lead[0] * Math.Cos(a), at.Y - lead[0] * Math.Sin(a)), 3, Lit, 1, Lit, true);
            }
            sc.L(at, bend, litLead ? Lit : Ink, litLead ? 2 : 1.2);
            sc.C(at, 0.8, null, 1, litLead ? Lit : Ink);
            if (litLand)
            {
                sc.L(new Point(bend.X + land[0], bend.Y), new Point(bend.X + land[2], bend.Y), Lit, 1, new[] { 3.0, 3.0 }, 0.6);
                sc.C(new Point(bend.X + land[0], bend.Y), 3, Lit, 1, Lit, true);
                sc.C(new Point(bend.X + land[2], bend.Y), 3, Lit, 1, Lit, true);
            }
            sc.L(bend, end, litLand ? Lit : Ink, litLand ? 2 : 1.2);

            // The bubble: a circle holding the code over the count.
            double r = th * 1.6;
            var c = new Point(end.X + r, end.Y);
            if (litGap) sc.C(c, r + gap, Lit, 1, null, false, new[] { 3.0, 3.0 });
            sc.C(c, r, Ink, 1.2, Bub);
            sc.L(new Point(c.X - r, c.Y), new Point(c.X + r, c.Y), Ink, 1);
            sc.T(new Point(c.X, c.Y - r * 0.45), hatch ? "GR-02" : "TR-01", CodeInk, 0, th * 0.55, "middle", true, true);
            sc.T(new Point(c.X, c.Y + r * 0.45), hatch ? "40 m²" : "1", CodeInk, 0, th * 0.55, "middle", false, true);
            sc.Bound(c.X + r + gap, c.Y - r - gap);

            if (litAngle)
            {
                double ar = Math.Min(len, 7);
                sc.L(at, new Point(at.X + ar + 2, at.Y), Lit, 1, new[] { 2.0, 2.0 });
                sc.Arc(at, ar, -angle, 0, Lit, 1.5);
                sc.T(new Point(at.X + ar + 1.5, at.Y - ar * 0.35), angle.ToString("0.#", Inv) + "°", Lit, 11, 0, "start");
            }

            sc.Title = row != null ? row.Name : (hatch ? "One Hatch Tag" : "One Plant Tag");
            if (litLead)
                sc.Note = "Leader " + Mm(lead[0]) + " · " + Mm(lead[1]) + " · " + Mm(lead[2]) + " · preferred " + PlacementSettings.AtScale(s, lead[1]);
            else if (litLand)
                sc.Note = "Landing " + Mm(land[0]) + " · " + Mm(land[1]) + " · " + Mm(land[2]) + " · preferred " + PlacementSettings.AtScale(s, land[1]);
            else if (litAngle)
                sc.Note = "Base angle " + angle.ToString("0.#", Inv) + "°" + (page.Is("never") ? " · never bent" : " · turned only where nothing clear fits");
            else if (litGap)
                sc.Note = "Gap " + Mm(gap) + " · " + PlacementSettings.AtScale(s, gap);
            else if (litBand)
                sc.Note = "Corridor " + Mm(corridor) + " · " + PlacementSettings.AtScale(s, corridor);
            else
                sc.Note = "Text " + Mm(th) + " · leader " + Mm(lead[1]) + " · landing " + Mm(land[1]) + " · at 1:" + s.ShownDen.ToString("0.##", Inv);
            return sc;
        }

        static string Mm(double v) { return PlacementSettings.Trim0(v) + " mm"; }

        // ─── Painting ───────────────────────────────────────────────────────

        /// <summary>Paint the scene fitted into the <see cref="BoxW"/> × <see cref="BoxH"/> box.</summary>
        public static void Render(DrawingContext dc, AnatScene sc)
        {
            if (sc == null) return;
            if (sc.X0 > sc.X1) { RenderAt(dc, sc, 1, BoxW / 2, BoxH / 2); return; }
            double w = Math.Max(1e-6, sc.X1 - sc.X0), h = Math.Max(1e-6, sc.Y1 - sc.Y0);
            double s = Math.Min((BoxW - 2 * Margin) / w, (BoxH - 2 * Margin) / h);
            RenderAt(dc, sc, s, (BoxW - w * s) / 2 - sc.X0 * s, (BoxH - h * s) / 2 - sc.Y0 * s);
        }

        /// <summary>Paint the scene at <paramref name="s"/> px per mm, its origin at (ox, oy).</summary>
        public static void RenderAt(DrawingContext dc, AnatScene sc, double s, double ox, double oy)
        {
            if (dc == null || sc == null) return;
            Func<Point, double, double, Point> at = (p, dx, dy) => new Point(ox + p.X * s + dx, oy + p.Y * s + dy);
            foreach (AnatOp o in sc.Ops)
            {
                bool pushed = false;
                if (o.Op < 1) { dc.PushOpacity(Math.Max(0, o.Op)); pushed = true; }
                try
                {
                    Pen pen = PenOf(o, s);
                    Brush fill = o.Fill.HasValue ? Frozen(new SolidColorBrush(o.Fill.Value)) : null;
                    switch (o.Kind)
                    {
                        case AnatKind.Line:
                            if (pen != null) dc.DrawLine(pen, at(o.A, o.Dx, o.Dy), at(o.B, o.Dx, o.Dy));
                            break;
                        case AnatKind.Circle:
                            double rr = o.Px ? o.R : o.R * s;
                            dc.DrawEllipse(fill, pen, at(o.A, o.Dx, o.Dy), rr, rr);
                            break;
                        case AnatKind.Poly:
                            if (o.Pts == null || o.Pts.Length == 0) break;
                            var pg = new StreamGeometry();
                            using (var ctx = pg.Open())
                            {
                                ctx.BeginFigure(at(o.Pts[0], 0, 0), fill != null || o.Hatched, o.Closed);
                                for (int i = 1; i < o.Pts.Length; i++) ctx.LineTo(at(o.Pts[i], 0, 0), true, false);
                            }
                            pg.Freeze();
                            dc.DrawGeometry(o.Hatched && fill == null ? HatchOf(o.St ?? Dim) : fill, pen, pg);
                            break;
                        case AnatKind.Arc:
                            if (pen == null) break;
                            double a0 = o.A0 * Math.PI / 180, a1 = o.A1 * Math.PI / 180;
                            var p0 = at(new Point(o.A.X + o.R * Math.Cos(a0), o.A.Y + o.R * Math.Sin(a0)), 0, 0);
                            var p1 = at(new Point(o.A.X + o.R * Math.Cos(a1), o.A.Y + o.R * Math.Sin(a1)), 0, 0);
                            double sweep = ((o.A1 - o.A0) % 360 + 360) % 360;
                            var ag = new StreamGeometry();
                            using (var ctx = ag.Open())
                            {
                                ctx.BeginFigure(p0, false, false);
                                ctx.ArcTo(p1, new Size(o.R * s, o.R * s), 0, sweep > 180, SweepDirection.Clockwise, true, false);
                            }
                            ag.Freeze();
                            dc.DrawGeometry(null, pen, ag);
                            break;
                        case AnatKind.Path:
                            if (o.Cmds == null) break;
                            var dg = new StreamGeometry();
                            using (var ctx = dg.Open())
                            {
                                bool open = false;
                                foreach (double[] cmd in o.Cmds)
                                {
                                    if (cmd == null || cmd.Length < 3) continue;
                                    int k = (int)cmd[0];
                                    var p = at(new Point(cmd[1], cmd[2]), 0, 0);
                                    if (k == 0 || !open) { ctx.BeginFigure(p, fill != null, o.Closed); open = true; if (k == 0) continue; }
                                    if (k == 2 && cmd.Length >= 7)
                                        ctx.BezierTo(p, at(new Point(cmd[3], cmd[4]), 0, 0), at(new Point(cmd[5], cmd[6]), 0, 0), true, o.RoundJoin);
                                    else if (k == 3 && cmd.Length >= 5)
                                        ctx.QuadraticBezierTo(p, at(new Point(cmd[3], cmd[4]), 0, 0), true, o.RoundJoin);
                                    else ctx.LineTo(p, true, o.RoundJoin);
                                }
                            }
                            dg.Freeze();
                            dc.DrawGeometry(fill, pen, dg);
                            break;
                        case AnatKind.Text:
                            if (string.IsNullOrEmpty(o.S)) break;
                            double size = o.Fsmm > 0 ? o.Fsmm * s : o.Fs;
                            if (!(size > 0.5)) break;
                            var face = new Typeface(new FontFamily(o.Face ?? "Segoe UI"), FontStyles.Normal,
                                                    o.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                            var ft = new FormattedText(o.S, Inv, FlowDirection.LeftToRight, face, size,
                                                       Frozen(new SolidColorBrush(o.Fill ?? Txt)), 1.0);
                            var p2 = at(o.A, o.Dx, o.Dy);
                            double wf = o.Wf > 0 ? o.Wf : 1;
                            double x = o.An == "start" ? p2.X : o.An == "end" ? p2.X - ft.Width * wf : p2.X - ft.Width * wf / 2;
                            double y = o.Mid ? p2.Y - ft.Height / 2 : p2.Y - ft.Baseline;
                            if (Math.Abs(wf - 1) > 1e-6)
                            {
                                dc.PushTransform(new ScaleTransform(wf, 1, x, y));
                                dc.DrawText(ft, new Point(x, y));
                                dc.Pop();
                            }
                            else dc.DrawText(ft, new Point(x, y));
                            break;
                    }
                }
                finally { if (pushed) dc.Pop(); }
            }
        }

        static Pen PenOf(AnatOp o, double s)
        {
            if (!o.St.HasValue) return null;
            double w = o.Wmm > 0 ? o.Wmm * s : o.W;
            if (!(w > 0)) return null;
            var pen = new Pen(Frozen(new SolidColorBrush(o.St.Value)), w);
            if (o.Cap) { pen.StartLineCap = PenLineCap.Round; pen.EndLineCap = PenLineCap.Round; }
            if (o.RoundJoin) pen.LineJoin = PenLineJoin.Round;
            if (o.Dash != null && o.Dash.Length > 0)
            {
                // The dash is in pixels; WPF counts it in pen widths.
                var d = new DoubleCollection();
                foreach (double v in o.Dash) d.Add(v / w);
                pen.DashStyle = new DashStyle(d, 0);
            }
            pen.Freeze();
            return pen;
        }

        static Brush HatchOf(Color c)
        {
            var g = new GeometryDrawing(null, new Pen(new SolidColorBrush(c), 0.8), new LineGeometry(new Point(0, 6), new Point(6, 0)));
            var b = new DrawingBrush(g)
            {
                TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 6, 6), ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 6, 6), ViewboxUnits = BrushMappingMode.Absolute,
            };
            b.Freeze();
            return b;
        }

        static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }
    }
}
