/*
 * Builds the picture on a furniture card as a WPF Canvas, redrawn from the block's numbers on each
 * call to Draw. Draw chooses the drawing by type and view: a grate gets a plan or a section drawn
 * here, seating types other than "table" get a plan or an elevation, and every other type is drawn
 * by AssemblerPic and scaled into the card. Each drawing routine works out its own scale from the
 * numbers and draws through the small helpers, which all add straight into the one canvas. The lit
 * string is matched against part names so the part being edited is stroked in the lit blue.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>The picture for a furniture card — drawn ON the card, beside the block, built
    /// from the numbers on the block the card edits. Change a number leaf and the picture
    /// being looked at moves with it.
    ///   A BENCH card is drawn the way a professional lays a seat out on the sheet: the
    /// plan, at a scale that fits, every seat with its number inside the outline, every
    /// dimension in words with the unit, an arrow showing which way the bench faces,
    /// the knee space drawn and named on a clear side, and the elevation alongside
    /// showing the seat height, the back and the frame.
    ///   A GRATE card is drawn flat in plan — the aeriator, the ventilation holes round
    /// the trunk, the opening — or in section, the grate on the paving with the trunk
    /// it leaves room for.
    ///   Every other object (litter bin, picnic table, pergola, trellis, bike rack, bird
    /// house, tree, water jet …) is the assembler's own sheet, viewported to the card.</summary>
    internal static class FurnCardPic
    {
        /// <summary>
        /// Frozen by C, so these shared static brushes cannot be changed and are usable from any
        /// thread.
        /// </summary>
        private static readonly Brush Ground = C("#262626");
        private static readonly Brush Grid   = C("#2f2f2f");
        private static readonly Brush Ink    = C("#b8b8b8");
        private static readonly Brush Dim    = C("#8d8d8d");
        private static readonly Brush LitB   = C("#8FC1FF");
        private static readonly Brush Timber = C("#5a4630");
        private static readonly Brush TimberEdge = C("#c9a46a");
        private static readonly Brush Metal  = C("#3d3d3d");
        private static readonly Brush Path   = C("#3d3a30");
        private static readonly Brush Amber  = C("#D3A03F");
        private static readonly Brush Hole   = C("#141414");

        /// <summary>
        /// Parses a "#rrggbb" string and freezes the brush. The drawing routines also call it
        /// inline, which makes a new frozen brush on every call.
        /// </summary>
        private static Brush C(string hex)
        { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex); b.Freeze(); return b; }

        /// <param name="view">"Plan" or "Elevation".</param>
        /// <param name="type">The furniture type ($FType), or "" — read from $Asm if it is.</param>
        /// <param name="code">The object's Landscape Code — drawn in the corner.</param>
        /// <param name="unit">The plan unit.</param>
        /// <param name="lit">The part being edited, taken lit.</param>
        public static FrameworkElement Draw(string view, string type, AsmNumbers p, string code,
                                            string unit, string lit, double w, double h,
                                            BlockSize z = null)
        {
            // ClipToBounds keeps shapes that overrun the scale inside the card.
            var canvas = new Canvas { Width = w, Height = h, ClipToBounds = true, Background = Ground };
            // On any exception the fault is noted and the canvas is still returned, holding the
            // grid and whatever was drawn before the failure.
            try
            {
                GridLines(canvas, w, h);

                if (type == "grate")
                {
                    // Any view other than "Elevation" draws the plan.
                    if (view == "Elevation") GrateSection(canvas, p, unit, lit, w, h);
                    else                     GratePlan(canvas, p, unit, lit, w, h);
                }
                else if (FurnCardLaw.Seats(type) && type != "table")
                {
                    // Any view other than "Elevation" draws the bench plan, the only drawing that
                    // shows the code.
                    if (view == "Elevation") BenchElev(canvas, p, unit, lit, w, h);
                    else                     BenchPlan(canvas, p, code, unit, lit, w, h);
                }
                else
                {
                    // Other types, including "table", come from the assembler's own sheet, drawn
                    // over the grid already on the canvas.
                    var pic = AssemblerPic.Draw(type, p, false, unit);
                    // Stretch.Uniform scales the sheet to fit the card while keeping its
                    // proportions.
                    var vb = new Viewbox { Width = w, Height = h, Stretch = Stretch.Uniform,
                                           Child = pic.Canvas };
                    canvas.Children.Add(vb);
                }
            }
            catch (Exception ex) { Fault.Note("FurnCardPic — the picture was not drawn", ex); }
            return canvas;
        }

        // ---------------------------------------------------------------------- small tools

        private static void GridLines(Canvas c, double w, double h)
        {
            // A line every 18 px from 0; a 100 px wide card gets lines at 0, 18, 36, 54, 72 and
            // 90.
            for (double x = 0; x < w; x += 18)
                c.Children.Add(new System.Windows.Shapes.Line
                    { X1 = x, Y1 = 0, X2 = x, Y2 = h, Stroke = Grid, StrokeThickness = 1 });
            for (double y = 0; y < h; y += 18)
                c.Children.Add(new System.Windows.Shapes.Line
                    { X1 = 0, Y1 = y, X2 = w, Y2 = y, Stroke = Grid, StrokeThickness = 1 });
        }

        private static void Txt(Canvas c, double x, double y, string s, Brush ink,
                                double size = 10.5, bool centre = false, bool bold = false)
        {
            // A null string is shown as empty rather than passed to the TextBlock.
            var t = new TextBlock { Text = s ?? "", Foreground = ink, FontSize = size,
                                    FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
            // Measuring with unbounded space gives the text's natural size, which the next two
            // lines use to place it.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(t, centre ? x - t.DesiredSize.Width / 2 : x);
            // The text is always centred vertically on y; it is centred horizontally only when
            // centre is set, so a 40 px wide label at x = 100 starts at 60 px.
            Canvas.SetTop(t, y - t.DesiredSize.Height / 2);
            c.Children.Add(t);
        }

        private static System.Windows.Shapes.Line Ln(Canvas c, double x1, double y1,
                                                     double x2, double y2, Brush ink,
                                                     double th = 1.0, bool dash = false)
        {
            var l = new System.Windows.Shapes.Line
                { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = ink, StrokeThickness = th };
            // Dash lengths in a WPF dash array are multiples of the stroke thickness, so thicker
            // lines get longer dashes.
            if (dash) l.StrokeDashArray = new DoubleCollection { 4, 3 };
            c.Children.Add(l);
            return l;
        }

        private static System.Windows.Shapes.Rectangle Box(Canvas c, double x, double y,
                                                           double w, double h, Brush fill,
                                                           Brush edge, double th = 1.0, bool dash = false)
        {
            // A Rectangle's Width and Height cannot be negative, so sizes computed from odd
            // numbers are clamped to 0 instead of throwing.
            var r = new System.Windows.Shapes.Rectangle
                { Width = Math.Max(0, w), Height = Math.Max(0, h), Fill = fill,
                  Stroke = edge, StrokeThickness = th };
            if (dash) r.StrokeDashArray = new DoubleCollection { 4, 3 };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
            c.Children.Add(r);
            return r;
        }

        private static System.Windows.Shapes.Ellipse Circ(Canvas c, double cx, double cy, double r,
                                                          Brush fill, Brush edge, double th = 1.0,
                                                          bool dash = false)
        {
            var e = new System.Windows.Shapes.Ellipse
                { Width = 2 * r, Height = 2 * r, Fill = fill, Stroke = edge, StrokeThickness = th };
            if (dash) e.StrokeDashArray = new DoubleCollection { 4, 3 };
            // Placed by its top-left corner, so the centre and radius are turned into a bounding
            // square.
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            c.Children.Add(e);
            return e;
        }

        private static void DimH(Canvas c, double x1, double x2, double y, string s, Brush ink)
        {
            Ln(c, x1, y, x2, y, ink);
            Ln(c, x1, y - 4, x1, y + 4, ink);
            Ln(c, x2, y - 4, x2, y + 4, ink);
            // The label sits centred 10 px below the dimension line.
            Txt(c, (x1 + x2) / 2, y + 10, s, ink, 10.5, true);
        }

        private static void DimV(Canvas c, double x, double y1, double y2, string s, Brush ink)
        {
            Ln(c, x, y1, x, y2, ink);
            Ln(c, x - 4, y1, x + 4, y1, ink);
            Ln(c, x - 4, y2, x + 4, y2, ink);
            // Rotating by -90 makes the text read bottom to top; after the turn it spans upwards
            // from its top-left by its measured width.
            var t = new TextBlock { Text = s, Foreground = ink, FontSize = 10,
                                    RenderTransform = new RotateTransform(-90) };
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Setting the top to the midpoint plus half the text width centres the turned label
            // along the line; the left edge sits 16 px left of the line.
            Canvas.SetLeft(t, x - 16); Canvas.SetTop(t, (y1 + y2) / 2 + t.DesiredSize.Width / 2);
            c.Children.Add(t);
        }

        /// <summary>
        /// Every dimension label goes through this one call, so it is written in the card's unit.
        /// </summary>
        private static string U(double mm, string unit) { return MadeUnits.BoxIn(mm, unit); }

        // ---------------------------------------------------------------------- the grate

        private static void GratePlan(Canvas c, AsmNumbers p, string unit, string lit,
                                      double w, double h)
        {
            // OD is floored at 1 so the opening ratio below never divides by zero.
            double od = Math.Max(p["OD"], 1), op = p["OP"];
            // The centre is raised 8 px to leave room for the diameter dimension drawn 16 px below
            // the ring.
            double cx = w / 2, cy = h / 2 - 8, r = Math.Min(w, h) * 0.41;
            bool ring = lit == "outer" || lit == "sz";

            // The opening is drawn 4 px outside the ring and is lit for either "outer" or "sz".
            Circ(c, cx, cy, r + 4, null, ring ? LitB : C("#9a9a9a"), ring ? 2.4 : 2);        // the opening
            Circ(c, cx, cy, r, C("#2c2c2c"), Ink);                                            // the aeriator ring
            // the ventilation holes, round in a circle
            double rh = r * 0.5;
            for (int i = 0; i < 24; i++)
            {
                double a = i * Math.PI * 2 / 24;
                Circ(c, cx + rh * Math.Cos(a), cy + rh * Math.Sin(a), rh, null,
                     lit == "mat" ? LitB : C("#a8a8a8"));
            }
            // The opening radius is OP as a share of OD; with r = 80, OP = 300 and OD = 1200 it is
            // 20 px. Without a positive OP it is 30% of r, drawn dashed and labelled with a
            // question mark.
            double op_r = op > 0 ? r * op / od : r * 0.3;
            bool litopen = lit == "open";
            Circ(c, cx, cy, op_r, Hole, litopen ? LitB : C("#555"),
                 litopen ? 2 : 1, op <= 0);
            Txt(c, cx, cy, op > 0 ? "Ø" + U(op, unit) : "opening ?",
                litopen ? LitB : Dim, 10.5, true);

            DimH(c, cx - r, cx + r, cy + r + 16, "Ø" + U(od, unit), ring ? LitB : Ink);
        }

        private static void GrateSection(Canvas c, AsmNumbers p, string unit, string lit,
                                         double w, double h)
        {
            // T is floored at 10 so a rim never vanishes, and OD at 1 so the scale stays finite.
            double od = Math.Max(p["OD"], 1), t = Math.Max(p["T"], 10);
            double op = p["OP"] > 0 ? p["OP"] : od * 0.3;
            // s fits OD into the width less 30 px each side; with w = 300 and OD = 1200, s is 0.2
            // px per unit.
            double s = (w - 60) / od, x0 = 30, ground = h / 2;
            bool ring = lit == "outer";

            Box(c, 0, ground, w, 40, Path, C("#555"));                               // the paving
            Txt(c, w - 70, ground + 22, "the paving", Dim);
            // the aeriator: two rims either side of the trunk, the hole between them
            Box(c, x0, ground - Math.Max(3, t * s), (od - op) / 2 * s,
                Math.Max(3, t * s), Metal, ring ? LitB : Ink);
            Box(c, x0 + (od + op) / 2 * s, ground - Math.Max(3, t * s), (od - op) / 2 * s,
                Math.Max(3, t * s), Metal, ring ? LitB : Ink);
            // the trunk, on a spindle line
            Ln(c, x0 + od / 2 * s, ground - 70, x0 + od / 2 * s, ground + 30, Dim, 1, true);
            Txt(c, x0 + od / 2 * s, ground - 78, "trunk", Dim, 10, true);
            DimH(c, x0, x0 + od * s, ground - 40, "Ø" + U(od, unit), Ink);
            Txt(c, 10, 14, "SECTION through the trunk", Dim);
        }

        // ---------------------------------------------------------------------- the bench

        private static void BenchPlan(Canvas c, AsmNumbers p, string code, string unit, string lit,
                                      double w, double h)
        {
            // L and D are floored at 1, and D falls back to W when it is not positive.
            double L = Math.Max(p["L"], 1);
            double D = Math.Max(p["D"] > 0 ? p["D"] : p["W"], 1);
            double sw = p["SW"] > 0 ? p["SW"] : 600;                 // a seat's width, centre to centre
            bool back = p.Pick("wc") != "None";
            double wc = back ? (p["WC"] > 0 ? p["WC"] : 900) : 0;    // the back's depth — beyond the seats
            double ks = p["KS"] > 0 ? p["KS"] : 600;                 // the knee space, in front

            // At least one seat is drawn even when the count comes out as zero.
            int n = Math.Max(1, FurnCardLaw.SeatCount(L, sw));
            double pad = 44, top = 96;
            // The scale is the smaller of two fits: L plus the back across the width less 60, and
            // D plus knee space plus 300 down the height less 120. With w = 400, h = 300, L =
            // 1800, WC = 900, D = 500 and KS = 600 the width wins at 340/2700 ≈ 0.126.
            double s = Math.Min((w - 60) / (L + wc), (h - 120) / (D + ks + 300));
            double bx = pad, byo = top, bl = L * s, bd = D * s;

            // The code is placed by its left edge 30 px from the right, so a long code is cut by
            // the clip.
            if (!string.IsNullOrEmpty(code))
                Txt(c, w - 30, 10, code, C("#5f5f5f"), 9.5);

            // the path the seat looks out across
            double pathY = byo + bd + ks * s;
            // The path fills from the far edge of the knee space down to the bottom of the card.
            Box(c, 0, pathY, w, h - pathY, Path, null);
            Txt(c, 8, h - 10, "the path", Dim, 9.5);

            // The dashed knee-space box spans the seats and the back zone; it is lit for "clr" or
            // "clrd".
            Box(c, bx, byo + bd, bl + wc * s, ks * s, null,
                lit == "clr" || lit == "clrd" ? LitB : C("#6a6a6a"), 1, true);
            Txt(c, bx + bl / 2, byo + bd + ks * s / 2 + 8,
                "knee space " + U(ks, unit), Dim, 9.5, true);

            if (back)
            {
                // The back zone sits right of the seats, from 6 px above them down through half
                // the knee space, lit for "wc" or "clrd".
                Box(c, bx + bl, byo - 6, wc * s, bd + 12 + ks * s * 0.5, null,
                    lit == "wc" || lit == "clrd" ? LitB : C("#6a6a6a"), 1, true);
                Box(c, bx + bl + wc * s / 2 - 5, byo + bd / 2 - 8, 10, 10, C("#2f6fb0"), null, 1);
                Txt(c, bx + bl + wc * s / 2, byo + bd / 2 + 10, U(wc, unit), Dim, 9.5, true);
            }

            bool seatLit = lit == "seat" || lit == "sw" || lit == "slat";
            // Each seat drawn is an equal share of L, not SW, so the "a seat" dimension below can
            // differ from the drawn seat width.
            double segw = bl / n;
            for (int i = 0; i < n; i++)
            {
                double x = bx + i * segw;
                Box(c, x + 2, byo, segw - 4, bd, Timber, seatLit ? LitB : C("#7a6040"),
                    seatLit ? 1.6 : 1);
                // Four lines split the depth into five boards.
                for (int g = 1; g < 5; g++)                       // the boards the slats make
                    Ln(c, x + 3, byo + g * bd / 5, x + segw - 3, byo + g * bd / 5, C("#47392a"));
                double cx2 = x + segw / 2;
                Circ(c, x + segw / 2, byo + bd / 2, 9, C("#2a2a2a"), Brushes.White, 1.2);
                Txt(c, cx2, byo + bd / 2, (i + 1).ToString(), Brushes.White, 10, true, true);
            }

            // the arms
            if (p.Pick("arms") != "None")
            {
                bool armsLit = lit == "arms";
                // Arms stand at the n + 1 seat boundaries; "Ends" keeps only the first and last,
                // and any other value but "None" keeps all.
                for (int i = 0; i <= n; i++)
                {
                    if (p.Pick("arms") == "Ends" && i > 0 && i < n) continue;
                    double ax = bx + i * segw - 3;
                    Box(c, ax, byo - 2, 6, bd + 4, Metal, armsLit ? LitB : C("#9a9a9a"), 1);
                }
            }

            // Length and depth are both lit for "len".
            DimH(c, bx, bx + bl, byo - 22, U(L, unit), lit == "len" ? LitB : Dim);
            DimV(c, bx - 18, byo, byo + bd, U(D, unit), lit == "len" ? LitB : Dim);
            DimH(c, bx, bx + sw * s, pathY + 22, U(sw, unit) + " a seat",
                 lit == "sw" ? LitB : Dim);

            // the arrow showing which way the bench faces
            double ax2 = bx + bl / 2;
            Ln(c, ax2, pathY + 26, ax2, pathY + 44, Amber, 1.6);
            Ln(c, ax2 - 5, pathY + 38, ax2, pathY + 44, Amber, 1.6);
            Ln(c, ax2 + 5, pathY + 38, ax2, pathY + 44, Amber, 1.6);
            Txt(c, ax2 + 10, pathY + 40, "faces the path", lit == "face" ? LitB : Dim, 9.5);
        }

        private static void BenchElev(Canvas c, AsmNumbers p, string unit, string lit,
                                      double w, double h)
        {
            double L = Math.Max(p["L"], 1);
            double sh = p["SH"] > 0 ? p["SH"] : 450;
            // The back is read from the "back" pick here, while the plan reads "wc".
            bool back = p.Pick("back") != "None";
            // Without a back, bt equals the seat height, so the scale and the frame posts use the
            // seat height alone.
            double bt = back ? (p["BT"] > 0 ? p["BT"] : 820) : sh;
            // With L = 1800, SH = 450 and BT = 820 on a 400 × 300 card, s = min(320/1800, 210/820)
            // ≈ 0.178.
            double s = Math.Min((w - 80) / L, (h - 90) / Math.Max(bt, sh));
            double x0 = 50, ground = h - 40, bl = L * s;

            Ln(c, 0, ground, w, ground, C("#6e6e6e"), 1.2);                  // the ground

            bool shLit = lit == "sh", btLit = lit == "back", frLit = lit == "frame" || lit == "fix";
            Box(c, x0, ground - sh * s, bl, 8, Timber, shLit ? LitB : TimberEdge);
            if (back)
            {
                // Two back rails, the upper at the back's top and the lower 14 px below it.
                Box(c, x0, ground - bt * s, bl, 7, Timber, btLit ? LitB : TimberEdge);
                Box(c, x0, ground - bt * s + 14, bl, 7, Timber, btLit ? LitB : TimberEdge);
            }
            // the gooseneck frame, end to end
            int ends = Math.Max(2, (int)Math.Ceiling(L / 1600) + 1);
            for (int i = 0; i < ends; i++)
            {
                // Posts are spaced from 10 px inside the left end to 10 px inside the right, with
                // the 8 px post width counted in the step.
                double fx = x0 + 10 + i * (bl - 20 - 8) / (ends - 1);
                Box(c, fx, ground - (back ? bt : sh) * s, 8, (back ? bt : sh) * s,
                    Metal, frLit ? LitB : C("#9a9a9a"));
            }
            // The seat height is dimensioned on the left and the back height on the right, so the
            // two labels never overlap.
            DimV(c, x0 - 18, ground - sh * s, ground, U(sh, unit), shLit ? LitB : Dim);
            if (back) DimV(c, x0 + bl + 22, ground - bt * s, ground, U(bt, unit),
                            btLit ? LitB : Dim);
            DimH(c, x0, x0 + bl, ground + 16, U(L, unit), lit == "len" ? LitB : Dim);
            Txt(c, 10, 14, "ELEVATION seen from the front", Dim);
        }
    }
}
