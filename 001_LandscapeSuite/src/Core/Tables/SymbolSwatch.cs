using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Tables
{
    /// <summary>
    /// The swatch's own small list of drawn things: lines, fills and text, in units, before the single
    /// y-flip at draw.
    /// </summary>
    public sealed class SwLine
    {
        /// <summary>
        /// Y is measured in frame units; it is flipped once when drawn.
        /// </summary>
        public double X1, Y1, X2, Y2;   // in UNITS, before the single y-flip at draw
        public double W;                // units; 0 draw hairline
        public string Hex;              // null = the same colour as the strip's border and text
    }
    public sealed class SwFill
    {
        public List<double[]> Pts = new List<double[]>();   // units, straight
        public string Hex;
    }
    public sealed class SwText
    {
        public double X, Y;             // units, before the y-flip
        public double H;                // text height in UNITS — the caller asked in mm and converted once
        public string Text = "";
    }
    public sealed class SwatchGeom
    {
        public double UnitsPerMm;
        public readonly List<SwFill> Fills = new List<SwFill>();
        public readonly List<SwLine> Lines = new List<SwLine>();
        public readonly List<SwText> Texts = new List<SwText>();
        /// <summary>True = the frame and border are DRAWN. A tile already prints its own footprint, so a
        /// swatch beside a tile is exactly as wide as it made it — no border around it. The colour patches
        /// are drawn either way.</summary>
        public bool Frame = true;
        /// <summary>
        /// 1 means drawn at its own size; above 1 the corner shows the magnification word.
        /// </summary>
        public int Magnify = 1;
        /// <summary>The distinct tread shapes, as box edges <c>{x0,y0,x1,y1}</c> in units. Steps fills it so
        /// a test can ask how many tread shapes exist without knowing whether they got hatched, coloured or
        /// bordered.</summary>
        public readonly List<double[]> Treads = new List<double[]>();
    }

    public static class SymbolSwatch
    {
        /// <summary>Its frame: 16 × 10 units.</summary>
        public const double FrameW = 16.0, FrameH = 10.0;
        public const double MinTextMm = 1.8, NosingMm = 0.5, ArrowMm = 0.35;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// <see cref="TableFace.Magnify"/> — the tile's own word for both — and its scale: a hundredth of a
        /// unit per mm, times the magnification.
        /// </summary>
        public static double UnitsPerMm(double unitMm, double cellHmm, out int magnify)
        {
            // E.g. magnify 10 gives 0.1 units per mm.
            magnify = TableFace.Magnify(unitMm, cellHmm);
            return 0.01 * magnify;
        }

        /// <summary>
        /// The magnification's own words at the top right corner of the drawing.
        /// </summary>
        static void Corner(SwatchGeom g, double textUnits)
        {
            // At 1 or less nothing is written.
            if (g.Magnify <= 1) return;        // nothing to explain at our own size
            string line = TableFace.MagnifyWord(g.Magnify); ;
            double hU = Math.Max(0.8, textUnits);
            // Width is estimated at 0.6 of the height per character, right-aligned 0.3 inside the
            // 16-wide frame.
            g.Texts.Add(new SwText { X = 15.7 - 0.6 * hU * line.Length, Y = 9.7 - hU, H = hU, Text = line });
        }

        // ---- Painting ----------------------------------------------------------------------------

        /// <summary>The drawn hex for this choice. Pale is the SAME colour as the schedule's and the
        /// catalogue's Pale, or two pictures of one pattern can disagree over what a strip is painted.</summary>
        public static string Paint(string hex, TableColour c)
        {
            // Show and an empty hex paint nothing: null means no fill.
            if (c == TableColour.Off || string.IsNullOrEmpty(hex)) return null;
            // SAME normalisation as the schedule's hatch and the overview's rows — else a swatch could be
            // painted bone when its own schedule is painted near-white.
            if (c != TableColour.Pale)
            {
                string pure = ItemColours.NormHex(hex);
                // If the hex cannot be normalised, the original string is used.
                return pure ?? hex;
            }
            return TableFace.PaleOf(hex);
        }

        /// <summary>
        /// Four corners in order, x0,y0 round to x0,y1.
        /// </summary>
        static SwFill Rect(double x0, double y0, double x1, double y1, string hex)
        {
            return new SwFill
            {
                Hex = hex,
                Pts = { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } }
            };
        }

        static void Box(SwatchGeom g, double x0, double y0, double x1, double y1, double w)
        {
            g.Lines.Add(new SwLine { X1 = x0, Y1 = y0, X2 = x1, Y2 = y0, W = w });
            g.Lines.Add(new SwLine { X1 = x1, Y1 = y0, X2 = x1, Y2 = y1, W = w });
            g.Lines.Add(new SwLine { X1 = x1, Y1 = y1, X2 = x0, Y2 = y1, W = w });
            g.Lines.Add(new SwLine { X1 = x0, Y1 = y1, X2 = x0, Y2 = y0, W = w });
        }

        /// <summary>A length in PAPER mm as frame UNITS, given the frame's height on paper in
        /// <paramref name="frameHmm"/>. With no height given, the mm are taken as units.</summary>
        public static double PaperToUnits(double mm, double frameHmm)
        {
            // E.g. a frame 20 mm high on paper: 1.8 mm of text is 0.9 units.
            return frameHmm > 0 ? mm * FrameH / frameHmm : mm;
        }

        /// <summary>
        /// A STRIP across the whole arrangement — a fill, a floor (pebble) or a path. <paramref name="alongMm"/>
        /// is what one tile covers along it and <paramref name="depthMm"/> is the strip's across.
        /// </summary>
        public static SwatchGeom Strip(double alongMm, double depthMm, double cellHmm, double frameHmm,
            IList<string> colours, TableColour colour)
        {
            // No frame of its own — the tile's own drawing already prints one. The colour patches are still
            // drawn — that IS the colour column.
            var g = new SwatchGeom { Frame = false };
            // A missing depth becomes 100 mm and a missing along becomes square with it.
            if (!(depthMm > 0)) depthMm = 100;
            if (!(alongMm > 0)) alongMm = depthMm;

            // The scale follows the shorter side, so the smaller feature sets the magnification.
            int m; double k = UnitsPerMm(Math.Min(alongMm, depthMm), cellHmm, out m);
            g.Magnify = m; g.UnitsPerMm = k;

            // The strip, centred in the frame, and never taller than it.
            double stripH = Math.Min(FrameH, depthMm * k);
            // The leftover height is split equally above and below.
            double stripY = (FrameH - stripH) / 2, stripTop = stripY + stripH;
            double cell = alongMm * k;
            // WHOLE CELLS, CENTRED: the cells that fit whole, with the rest split evenly at both ends.
            int n = cell > 1e-9 ? (int)Math.Floor(FrameW / cell) : 0;
            // E.g. cell 5 in a 16 frame: n 3, offset 0.5 each end.
            double offX = n > 0 ? (FrameW - n * cell) / 2.0 : 0;

            // The fill, one patch per cell, nothing of it escaping the frame.
            if (colour != TableColour.Off && colours != null && colours.Count > 0)
            {
                int c = 0;
                // Cut at every cell boundary inside the frame, plus both frame edges.
                var cuts = new List<double>();
                // The part strips outside the whole cells get their own patches, so colours run on
                // from the frame edge.
                cuts.Add(0);
                for (int i = 0; i <= n; i++)
                {
                    double x = offX + i * cell;
                    if (x > 1e-9 && x < FrameW - 1e-9) cuts.Add(x);
                }
                cuts.Add(FrameW);
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    // Colours repeat round the list, one per patch, in order.
                    string hex = Paint(colours[c % colours.Count], colour);
                    if (hex != null) g.Fills.Add(Rect(cuts[i], stripY, cuts[i + 1], stripTop, hex));
                    c++;
                }
            }

            // The strip's outline, the same for EVERY variant.
            Box(g, 0, stripY, FrameW, stripTop, 0);

            // Inner lines: one at each cell boundary inside the frame.
            for (int i = 0; i <= n; i++)
            {
                double x = offX + i * cell;
                // Boundaries on the frame edges are left out; the outline already draws them.
                if (x > 1e-6 && x < FrameW - 1e-6)
                    g.Lines.Add(new SwLine { X1 = x, Y1 = stripY, X2 = x, Y2 = stripTop });
            }

            // The ×10 corner mark.
            Corner(g, PaperToUnits(MinTextMm, frameHmm));
            return g;
        }

        /// <summary>
        /// The step insert: its frame, its arrow (UP) wholly inside the steps, exactly as the tile's own.
        /// Two HORIZONTAL steps across the frame, less its inset.
        /// </summary>
        public static SwatchGeom Steps(double goingMm, double unitL, double unitW, double cellHmm, double frameHmm,
            IList<string> colours, TableColour colour)
        {
            return Steps(goingMm, unitL, unitW, cellHmm, frameHmm, colours, colour, null);
        }

        /// <summary>
        /// A STEP's insert. <paramref name="look"/> is THE SAME TILE as the other two marks print, so the
        /// treads are cut with <see cref="TrueTiles.DrawAt"/>'s OWN answer when there is one.
        /// </summary>
        public static SwatchGeom Steps(double goingMm, double unitL, double unitW, double cellHmm, double frameHmm,
            IList<string> colours, TableColour colour, TileLook look)
        {
            var g = new SwatchGeom { Frame = true };
            // The SMALLER of the two sides of the unit.
            double membL = Math.Min(unitL > 0 ? unitL : goingMm, unitW > 0 ? unitW : goingMm);
            // Where there is no going, the unit's width stands in, else 300.
            if (!(goingMm > 0)) goingMm = unitW > 0 ? unitW : 300;
            // Halved until the pair of treads fits in nine units.
            int m; double k = UnitsPerMm(Math.Min(goingMm, membL > 0 ? membL : goingMm), cellHmm, out m);
            // Each halving of the magnification halves the scale, but never below 1, so a long
            // going may still pass nine units.
            for (; 2.0 * goingMm * k > 9.0 && m > 1; m /= 2, k /= 2.0) { }

            g.Magnify = m; g.UnitsPerMm = k;
            // With two treads of at most 4.5 the pair stays within the 10-unit frame height.
            double nosW = Math.Min(goingMm * k, 4.5);   // one tread's depth, capped at 4.5
            double frX = 1.0, frW = FrameW - 1.0;      // the frame's own 1 mm inset either side
            // E.g. nosW 4: treads at 1 to 5 and 5 to 9.
            double treadTop = (FrameH - 2 * nosW) / 2; // the pair, centred as a pair
            double minText = PaperToUnits(MinTextMm, frameHmm);
            double lineW = PaperToUnits(NosingMm, frameHmm);

            for (int i = 0; i < 2; i++)
            {
                double y = treadTop + i * nosW, bot = y + nosW;
                string hex = colours != null && colours.Count > 0 ? Paint(colours[i % colours.Count], colour) : null;
                if (hex != null) g.Fills.Add(Rect(frX, y, frW, bot, hex));
                Box(g, frX, y, frW, bot, 0);

                g.Treads.Add(new[] { frX, y, frW, bot });
                // Tile joints are tried first; the plan squares below are drawn only when there is
                // no posted unit.
                if (!TreadTiles(g, look, frX, y, frW, bot, k))
                {
                    // No posted unit to cut it by, so the plan's own squares stand in.
                    double along = unitL > 0 ? Math.Max(unitL, unitW) : 0;     // along the TRAVEL's own line
                    double across = unitW > 0 ? Math.Min(unitL > 0 ? unitL : unitW, unitW) : 0;
                    // Spacings of 0.05 units or less are skipped, so the loops cannot run
                    // near-endlessly.
                    if (along * k > 0.05)
                    {
                        for (double x2 = frX + along * k; x2 < frW - 1e-6; x2 += along * k)
                            g.Lines.Add(new SwLine { X1 = x2, Y1 = y, X2 = x2, Y2 = bot });
                    }
                    // A unit as deep as the tread or deeper gives no line across it.
                    if (across * k > 0.05 && across * k < nosW - 1e-6)
                    {
                        for (double y2 = y + across * k; y2 < bot - 1e-6; y2 += across * k)
                            g.Lines.Add(new SwLine { X1 = frX, Y1 = y2, X2 = frW, Y2 = y2 });
                    }
                }
                g.Lines.Add(new SwLine { X1 = frX, Y1 = y, X2 = frW, Y2 = y, W = lineW });     // the tile's own nosing line
            }

            // The arrow, wholly inside the steps, as the tile's own.
            double ax = 8.0;
            // The shaft runs from 20 % into the lower tread up to 15 % short of the top of the
            // pair.
            double ayb = treadTop + nosW * 0.2;
            double ayt = treadTop + 2 * nosW - nosW * 0.15;
            // The arrow head is never more than half a tread and, within that, at least 0.6 units.
            double head = Math.Min(nosW * 0.5, Math.Max(0.6, minText * 0.7));
            g.Lines.Add(new SwLine { X1 = ax, Y1 = ayb, X2 = ax, Y2 = ayt - head * 0.5 });
            var arrow = new SwFill { Hex = "#000000" };
            arrow.Pts.Add(new[] { ax, ayt });
            arrow.Pts.Add(new[] { ax - head * 0.45, ayt - head });
            arrow.Pts.Add(new[] { ax + head * 0.45, ayt - head });
            g.Fills.Add(arrow);
            g.Texts.Add(new SwText { X = ax + ArrowMm, Y = ayb, H = minText, Text = "UP" });

            Corner(g, minText);
            return g;
        }

        /// <summary>
        /// The tread's own joints, from <paramref name="look"/>'s tile laid as a stack bond across the
        /// tread, clipped to the tread's box.
        /// </summary>
        /// <returns>False when there is no posted unit to turn, and the plan's own squares stand in.</returns>
        static bool TreadTiles(SwatchGeom g, TileLook look, double x0, double ya, double x1, double yb, double k)
        {
            // Both tile sides must be positive; NaN fails as well.
            if (look == null || look.Spec == null || !(look.Spec.L > 0) || !(look.Spec.W > 0)) return false;
            // The ROW's own spec through THE SAME SEAMS as every other drawing.
            var t = new TileLook
            {
                Spec = new LaySpec(LayBond.Stack, Math.Max(look.Spec.L, look.Spec.W), Math.Min(look.Spec.L, look.Spec.W),
                                   look.Spec.Joint, look.Spec.Gap) { Drawn = look.Spec.Drawn },
                Angle = 0,                 // across the tread
                Grey = look.Grey
            };
            double dx = x1 - x0, dZ = yb - ya;
            TilePic pic = TrueTiles.DrawAt(t, dx, dZ, k, false);
            if (pic.Joints.Count == 0) return false;
            foreach (double[] s in pic.Joints)
            {
                // DrawAt's y is UP from the tile's own bottom; this field's up is the -y.
                double ax = x0 + s[0], ay = ya + (dZ - s[1]);
                double bx = x0 + s[2], by = ya + (dZ - s[3]);
                // Joints are clipped, so a tile running over the tread's box draws only its inside
                // part.
                if (Clip(ref ax, ref ay, ref bx, ref by, x0, ya, x1, yb))
                    g.Lines.Add(new SwLine { X1 = ax, Y1 = ay, X2 = bx, Y2 = by });
            }
            return true;
        }

        /// <summary>The part of the segment that is inside the box (Liang–Barsky); false when none is.</summary>
        internal static bool Clip(ref double ax, ref double ay, ref double bx, ref double by,
                                  double minX, double minY, double maxX, double maxY)
        {
            double ex = bx - ax, ey = by - ay;                 // how far it travels across the box
            double lo = 0, hi = 1;
            double[] p = { -ex, ex, -ey, ey };
            double[] q = { ax - minX, maxX - ax, ay - minY, maxY - ay };
            for (int i = 0; i < 4; i++)
            {
                // Parallel to an edge: outside it means no part lies within; inside, that edge
                // does not limit t.
                if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return false; continue; }
                double t = q[i] / p[i];
                if (p[i] < 0) { if (t > hi) return false; if (t > lo) lo = t; }
                else          { if (t < lo) return false; if (t < hi) hi = t; }
            }
            // A result of next to no length is dropped, so nothing is drawn as a dot.
            if (hi - lo < 1e-9) return false;                   // grazes a corner — never draws a dot
            double nax = ax + lo * ex, nay = ay + lo * ey, nbx = ax + hi * ex, nby = ay + hi * ey;
            // The ends are moved only once a part has been found to lie inside.
            ax = nax; ay = nay; bx = nbx; by = nby;
            return true;
        }

        /// <summary>
        /// A ramp's mark: an arrow pointing up the frame, with UP beside it. No frame of its own.
        /// </summary>
        public static SwatchGeom RampArrow(double frameHmm)
        {
            var g = new SwatchGeom { Frame = false };
            double minText = PaperToUnits(MinTextMm, frameHmm);
            double minArw = PaperToUnits(ArrowMm, frameHmm);
            double ax = 8.0, y0 = 1.6, yT = 8.6;
            // The head is at least 0.8 units, unlike the step arrow, which is bound by the tread.
            double head = Math.Max(0.8, minText * 0.8);
            g.Lines.Add(new SwLine { X1 = ax, Y1 = y0, X2 = ax, Y2 = yT - head * 0.5, W = minArw });
            var arrow = new SwFill { Hex = "#000000" };
            arrow.Pts.Add(new[] { ax, yT });
            arrow.Pts.Add(new[] { ax - head * 0.45, yT - head });
            arrow.Pts.Add(new[] { ax + head * 0.45, yT - head });
            g.Fills.Add(arrow);
            g.Texts.Add(new SwText { X = ax + ArrowMm, Y = y0, H = minText, Text = "UP" });
            return g;
        }

        /// <summary>
        /// The packing's own tiles painted on a finished SYMBOL, each cut to the frame's width and
        /// <paramref name="h"/> units high, and flipped to the symbol's y. Called AFTER <see cref="Strip"/> or
        /// <see cref="Steps"/>; nothing is painted when there is no colour to show.
        /// </summary>
        public static void TileFills(
            SwatchGeom g, List<double[]> tiles, List<int> colourOf,
            double h, IList<string> colours, TableColour colour)
        {
            // Show, or no colours, leaves the swatch unpainted.
            if (g == null || tiles == null || colour == TableColour.Off || colours == null || colours.Count == 0) return;
            for (int t = 0; t < tiles.Count; t++)
            {
                double[] cut = LandscapeSuite.Core.Lay.TrueTiles.CutToBox(tiles[t], FrameW, h);
                if (cut == null) continue;      // FULLY outside the clip box: nothing left to paint
                int ci = colourOf != null && t < colourOf.Count ? colourOf[t] : 0;
                // A colour index out of range is held to the list, never wrapped.
                string hex = Paint(colours[Math.Max(0, Math.Min(colours.Count - 1, ci))], colour);
                if (hex == null) continue;
                var fill = new SwFill { Hex = hex };
                // The points are flat x,y pairs; a dangling odd value is ignored.
                for (int i = 0; i + 1 < cut.Length; i += 2) fill.Pts.Add(new[] { cut[i], h - cut[i + 1] });
                g.Fills.Add(fill);
            }
        }

        /// <summary>
        /// Pale gives only a fill; any other colour gives a pure fill with darker lines; Show gives
        /// neither.
        /// </summary>
        public static void HatchColours(
            IList<string> colours, TableColour colour, out string fill, out string lines)
        {
            fill = null; lines = null;
            if (colour == TableColour.Off || colours == null || colours.Count == 0) return;
            string pure = ItemColours.NormHex(colours[0]) ?? colours[0];
            if (colour == TableColour.Pale) fill = TableFace.PaleOf(pure);
            else { fill = pure; lines = TableFace.DarkOf(pure); }
        }

        // ---- The stamp ------------------------------------------------------------------------

        /// <summary>
        /// Every input the picture depends on, joined with doubles written invariantly, as one stamp.
        /// </summary>
        public static string Key(params object[] parts)
        {
            var sb = new StringBuilder("sw2");
            // Doubles go out invariantly to six places, so a different system culture never
            // changes the stamp.
            foreach (object p in parts) sb.Append('|').Append(p is double
                ? ((double)p).ToString("0.######", Inv) : (p ?? "").ToString());
            // The "sw2" prefix goes into the hash, so changing it changes every stamp.
            ulong h = 14695981039346656037UL;               // 64-bit FNV-1a over the UTF-16 units
            foreach (char c in sb.ToString()) { h ^= c; h *= 1099511628211UL; }
            // Always 16 lowercase hex digits.
            return h.ToString("x16", Inv);
        }
    }
}
