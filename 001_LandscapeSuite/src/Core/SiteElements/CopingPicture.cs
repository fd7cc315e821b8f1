/*
 * Builds the picture on a coping's card, either as an elevation or as a plan. The elevation has
 * three scenes: the coping bedded on a wall with its fixing, DPC, drips, LED and dimensions; three
 * pieces seen from the side with their joints; and pieces on a curve. When plan is asked, the
 * family is instead laid on a run with a stop end, a corner and radius pieces. Each scene goes
 * into the card's parts as a group made by G from shapes gathered by S, and space-separated keys
 * name each group. Scales come from the spec, so a wide or narrow slab and a long or short piece
 * still fit the fixed frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.SiteElements
{
    public static class CopingPicture
    {
        public const string Stone = "#aaa398";

        /// <summary>
        /// The keys are split on spaces and empty entries dropped, so a null or blank keys string
        /// gives a group with no keys; the shapes are appended in the order given.
        /// </summary>
        private static PicPart G(string keys, IEnumerable<PicShape> shapes)
        {
            var part = new PicPart { Keys = (keys ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) };
            part.Shapes.AddRange(shapes); return part;
        }
        /// <summary>
        /// Flattens its arguments: single shapes and shape sequences are added in order, and
        /// anything else, null included, is skipped.
        /// </summary>
        private static List<PicShape> S(params object[] items)
        {
            var list = new List<PicShape>();
            foreach (var i in items) { if (i is PicShape) list.Add((PicShape)i); else if (i is IEnumerable<PicShape>) list.AddRange((IEnumerable<PicShape>)i); }
            return list;
        }
        /// <summary>
        /// Sets the shape's Ol flag and hands back the same shape, so it can be wrapped inline
        /// inside S.
        /// </summary>
        private static PicShape Ol(PicShape s) { s.Ol = true; return s; }
        private static string Box(double mm) { return Types.MadeUnits.Box(mm); }
        /// <summary>
        /// A shaft 1.2 wide runs to (x2, y2), with a filled three-point head there. The two barbs
        /// sit 5 back along the shaft's angle, turned by ±0.45 rad, so the head points the way the
        /// arrow runs.
        /// </summary>
        private static List<PicShape> Arrow(double x1, double y1, double x2, double y2, string col)
        {
            double a = Math.Atan2(y2 - y1, x2 - x1), h = 5;
            return S(PicKit.Ln(x1, y1, x2, y2, col, 1.2),
                PicKit.Poly(new[] { new[] { x2, y2 },
                    new[] { x2 - h * Math.Cos(a - 0.45), y2 - h * Math.Sin(a - 0.45) },
                    new[] { x2 - h * Math.Cos(a + 0.45), y2 - h * Math.Sin(a + 0.45) } }, col, null, 1, true));
        }
        /// <summary>
        /// Two concentric ellipses: a faint outer halo at 0.28 opacity and a brighter core at 0.45
        /// of its radii and 0.6 opacity.
        /// </summary>
        private static List<PicShape> Glow(double x, double y, double rx, double ry)
        {
            var glow = PicKit.El(x, y, rx, ry, "#ffd77a", null, 1); glow.Opacity = 0.28;
            var lamp = PicKit.El(x, y, rx * 0.45, ry * 0.45, "#ffe9a8", null, 1); lamp.Opacity = 0.6;
            return S(glow, lamp);
        }
        /// <summary>
        /// Gives a ring segment as one closed outline: nine points along the outer arc from a0 to
        /// a1, then nine along the inner arc at radius r − w back from a1 to a0. Because of that
        /// order, a polygon built from it has no crossing edges.
        /// </summary>
        private static List<double[]> Sector(double cx, double cy, double r, double w, double a0, double a1)
        {
            var pts = new List<double[]>();
            const int n = 8;
            for (int i = 0; i <= n; i++) { double t = a0 + (a1 - a0) * i / n; pts.Add(new[] { cx + r * Math.Cos(t), cy + r * Math.Sin(t) }); }
            for (int i = n; i >= 0; i--) { double t = a0 + (a1 - a0) * i / n; pts.Add(new[] { cx + (r - w) * Math.Cos(t), cy + (r - w) * Math.Sin(t) }); }
            return pts;
        }
        private static string WeatherLower(string w)
        {
            // Any weather other than flat or twice, null included, reads as once weathered.
            switch (w) { case "flat": return "flat"; case "twice": return "twice weathered"; default: return "once weathered"; }
        }
        private static string DripWords(Kerbs.CopingSpec c)
        {
            // Only none and one are named here; any other Drip value reads as both sides.
            switch (c.Drip) { case "none": return "none"; case "one": return "one side"; default: return "both sides"; }
        }

        // A coping's cut and weather, drawn for the library card and the make dialogs.
        // wallDpc — draws the wall's DPC board under the coping.
        public static CardPic Of(Kerbs.CopingSpec c, string name, bool plan, bool wallDpc = true, double planRadius = 0)
        {
            // A null spec gives an empty card with no title or note.
            var card = new CardPic(); if (c == null) return card;
            // Width, thickness and length are held to at least 1 and the joint to at least 0, so
            // the scales below never divide by zero; the overhang and the curve joint are used as
            // given.
            double W = Math.Max(1, c.W), T = Math.Max(1, c.T), ov = c.Overhang.Value,
                   len = Math.Max(1, c.Kerb.L.Value), joint = Math.Max(0, c.Kerb.Joint.Value), jc = c.Kerb.CurveJoint.Value;
            // The wall width the coping sits on: for W 300 and an overhang of 50 it is 200, and an
            // overhang of half W or more gives 0.
            double backW = Math.Max(0, W - 2 * ov);
            card.Title = (name ?? "").Length > 0 ? name + " · " : "";
            card.Title += Box(W) + " × " + Box(T) + " " + Types.MadeUnits.Word() + " · " + WeatherLower(c.Weather);
            card.Note = "it fits a wall of " + Box(backW) + " (" + Box(W) + " − 2 × " + Box(ov) + ") · drips " + DripWords(c);
            // The plan card keeps the title but replaces the fit note, and it returns before any
            // elevation is drawn.
            if (plan)
            {
                card.Note = "Plan: the family laid on a run with a corner, a curve and an open end";
                Plan(card, c, planRadius); return card;
            }

            var p = card.Parts;
            // ---------------- elevation onto a wall ----------------
            double m = W / 1000.0, tm = T / 1000.0, bm = backW / 1000.0;
            // wall long-axis compressed so the coping depth reads; the slab reads at true thickness
            double s = Math.Min(820, 250 / m);
            double wallL = 175, cx0 = wallL - m * s / 2, cx1 = wallL + m * s / 2;
            double wallH = 92;
            bool dpa = c.Fixing == "adhesive";
            // An adhesive bed is drawn a third as thick as a mortar one: at s 820 that is about
            // 3.3 against 9.8.
            double fillH = (dpa ? 0.004 : 0.012) * s;               // mortar under the coping
            double dpcH = wallDpc ? 2.5 : 0;                        // the wall's DPC, under the coping (none over air)
            double bx0 = wallL - bm * s / 2, bx1 = wallL + bm * s / 2;
            // The brick top sits below the bed and the DPC, and the brick body runs from there
            // down to 196.
            double topY = wallH + fillH + dpcH;
            // the fit check — the bedded coping meets the brick's back shoulder
            p.Add(G("fits", S(
                PicKit.Body("brick", bx0, topY, bx1 - bx0, 196 - topY, s * 0.6, 4, true), PicKit.OL(bx0, topY, bx1 - bx0, 196 - topY),
                PicKit.Tx(wallL, 186, "wall " + Box(backW), "lb", "middle"))));
            // where the coping is held — tinted strip (mortar bed / adhesive bed); a dowel draws
            // its pin, a cramp its strap
            var fix = new List<PicShape> { PicKit.R(bx0, wallH, bx1 - bx0, fillH, dpa ? "#d9d2c4" : "#b4ab9b", null, 1) };
            // The dowel pin starts half the slab's drawn thickness above the wall top and reaches
            // 30 below the bed.
            if (c.Fixing == "dowel") fix.Add(PicKit.R(wallL - 2, wallH - tm * s * 0.5, 4, fillH + tm * s * 0.5 + 30, "#c9cdd1", "#555555", 0.6));
            // The cramp is an open stroke: a short upturn at the left, a run along the wall top,
            // then a drop of 22 at the right.
            if (c.Fixing == "cramp")
                fix.Add(PicKit.Poly(new[] { new[] { wallL - 30, wallH - 8 }, new[] { wallL - 30, wallH }, new[] { wallL + 30, wallH }, new[] { wallL + 30, wallH + 22 } }, null, "#c9cdd1", 3, false));
            fix.Add(PicKit.OL(bx0, wallH, bx1 - bx0, fillH));
            fix.Add(PicKit.Tx(356, wallH + fillH + 26,
                Kerbs.CopingVals.Word(Kerbs.CopingVals.Fixings, new[] { "mortar bed", "dowelled", "cramped", "adhesive bed" }, c.Fixing), "lb", "end"));
            p.Add(G("fix", fix));
            // the wall's own damp-proof board, under the coping — a faint stroke says where
            // the coping set down on it
            if (wallDpc) p.Add(G("dpc fix", S(
                PicKit.R(bx0 - 2, wallH + fillH, bx1 - bx0 + 4, dpcH, "#8a9097", "#b9bec4", 0.6),
                PicKit.OL(bx0 - 2, wallH + fillH, bx1 - bx0 + 4, dpcH),
                PicKit.Tx(8, wallH + fillH + 26, "DPC · the wall's", "lb"))));
            else p.Add(G("dpc fix", S(
                PicKit.GhostLine(bx0 - 2, wallH + fillH + 1, bx1 + 2, wallH + fillH + 1),
                Ol(PicKit.Tx(8, wallH + fillH + 26, "no DPC on the wall", "lb")))));
            // the profile over the top — with the weather of the wall finish; the section shows it
            double ws = cx1 - cx0;
            // Pixels per millimetre of the section. Since W is at least 1, the fallback is not
            // reached and the value equals s / 1000.
            double spx = W > 0 ? ws / W : 1;
            // Maps section millimetres onto the card, with x measured from the slab's left edge
            // and y upward from the wall top.
            Func<double, double, double[]> at = delegate(double x, double y) { return new[] { cx0 + x * spx, wallH - y * spx }; };
            var outline = System.Linq.Enumerable.Select(Kerbs.CopingSection.Outline(c), delegate(Lay.LayPt q) { return at(q.X, q.Y); }).ToList();
            var st = PicKit.Poly(outline, Stone, "#eef0f2", 1, true);
            var sw = S(st, PicKit.Speckle(cx0, wallH - T * spx, ws, T * spx, 9), Ol(PicKit.Poly(outline, null, "#8FC1FF", 2.4, true)));
            p.Add(G("weather w", sw));
            // drips — under the run, on each drip-carrying edge
            var dr = new List<PicShape>(); var dripShades = new List<double>();
            // Drip offsets are in millimetres from the slab's left edge and each drip is 8 wide.
            // The back drip starts 10 in, and the front one ends 10 in from the right edge, so for
            // W 300 it starts at 282.
            if (c.BackDrip) dripShades.Add(10);
            if (c.FrontDrip) dripShades.Add(W - 10 - 8);
            foreach (double dx0 in dripShades)
            {
                double xdrip = cx0 + dx0 * spx, wdrip = 8 * spx, hdrip = 6 * spx;
                dr.Add(Ol(PicKit.R(xdrip - 2, wallH - hdrip - 2, wdrip + 4, hdrip + 4, null, "#8FC1FF", 2)));
                dr.AddRange(Arrow(xdrip + wdrip / 2, wallH + 22, xdrip + wdrip / 2, wallH + 4, "#6f7883"));
            }
            // With no drip, ghosts stand at the same two places, and the note names the 22 limit
            // only when the overhang is under it.
            if (dripShades.Count > 0) dr.Add(PicKit.Tx(cx0 + 4, wallH + 34, "drip", "sm"));
            else
            {
                double wdrip = 8 * spx, hdrip = 6 * spx;
                dr.Add(PicKit.Ghost(cx0 + 10 * spx, wallH - hdrip, wdrip, hdrip));
                dr.Add(PicKit.Ghost(cx1 - 18 * spx, wallH - hdrip, wdrip, hdrip));
                dr.Add(Ol(PicKit.Tx(cx0 + 4, wallH + 34, ov < 22 ? "no drip: under " + Box(22) + " of overhang" : "no drip", "sm")));
            }
            p.Add(G("drip", dr));
            // LED strip — on the top, tucked, or along the drip edge
            var led = Kerbs.CopingSection.LedStrip(c).Select(delegate(Lay.LayPt q) { return at(q.X, q.Y); }).ToList();
            // The glow is centred on the average x of the strip's outline: below the wall top for
            // an under LED, otherwise above the slab's top.
            if (led.Count > 0)
            {
                double lx = led.Average(q => q[0]);
                var lit = c.Led == "under" ? Glow(lx, wallH + 10, 16, 22) : Glow(lx, wallH - T * spx - 8, 22, 16);
                lit.Add(PicKit.Poly(led, "#ffe7a0", null, 1, true)); p.Add(G("led", lit));
            }
            else p.Add(G("led", S(PicKit.Ghost(cx1 - (ov + 2) * spx, wallH - 15 * spx, 20 * spx, 15 * spx), Ol(PicKit.Tx(cx1, wallH + 46, "no LED", "sm", "end")))));
            // the overall W across the top, the thickness down the right, the overhangs below
            p.Add(G("w", PicKit.DimH(wallH - T * spx - 14, cx0, cx1, Box(W), true)));
            // The thickness dimension stands 12 right of the slab, and the overhang dimensions
            // span from each slab edge to the wall face beneath it.
            p.Add(G("t", PicKit.DimV(cx1 + 12, wallH - T * spx, wallH, Box(T), "r")));
            p.Add(G("over", S(
                PicKit.DimH(wallH + 52, cx0, bx0, Box(ov), false),
                PicKit.DimH(wallH + 52, bx1, cx1, Box(ov), false))));

            // ---------------- piece length seen with joint ----------------
            double sy = 222, s2 = 220 / (2.4 * len / 1000.0), lm = len / 1000.0, jm = joint / 1000.0;
            // s2 makes one piece 220/2.4 ≈ 91.7 wide whatever its length, so three pieces and two
            // joints fit inside 330. The joint is drawn at the same scale as the piece, but never
            // narrower than 2.
            double j2x = Math.Max(2, jm * s2), ex = 20;
            p.Add(G("", S(PicKit.Tx(20, sy - 8, "Seen from the side", "cap"))));
            for (int i = 0; i < 3; i++)
            {
                // Each piece is clipped to end by 330, and the loop stops once no room is left.
                double w2 = Math.Min(lm * s2, 330 - ex); if (w2 <= 0) break;
                // Only the middle piece carries the len key and an outline; the outer two are
                // plain fills.
                p.Add(G(i == 1 ? "len piece" : "w0", i == 1
                    ? S(PicKit.R(ex, sy, w2, 16, Stone, "#eef0f2", 0.8), PicKit.OL(ex, sy, w2, 16))
                    : S(PicKit.R(ex, sy, w2, 16, Stone, "#eef0f2", 0.8))));
                ex += w2 + j2x;
            }
            var jst = new List<PicShape>();
            // Joint k is marked where piece k ends: 20, plus k piece widths, plus the k − 1 joints
            // before it, matching ex in the loop above.
            for (int k = 1; k < 3; k++) { double x = 20 + k * lm * s2 + (k - 1) * j2x; jst.Add(Ol(PicKit.R(x, sy - 3, j2x, 22, null, "#8FC1FF", 2))); }
            jst.Add(PicKit.Tx(20 + lm * s2, sy + 34, "joint " + Box(joint), "sm", "middle"));
            p.Add(G("joint", jst));
            // The length dimension spans exactly the middle piece, from the end of the first joint
            // to the start of the second.
            p.Add(G("len", PicKit.DimH(sy + 48, 20 + lm * s2 + j2x, 20 + 2 * lm * s2 + j2x, Box(len) + " " + Kerbs.CopingVals.PieceWord(c.Piece).ToLowerInvariant(), false)));

            // ---------------- one piece on an outer curve ----------------
            double cmx = 300, cy0 = 330;
            double pr = 70;
            var jcur = new List<PicShape>();
            // Four sectors of 0.32 rad each start 0.36 after the last, which leaves joints of 0.04
            // rad and spans 1.40 rad from this start angle.
            const double a0c = -2.3207963267948966;
            for (int i = 0; i < 4; i++)
            {
                double pa = a0c + i * 0.36, pb = pa + 0.32;
                jcur.Add(PicKit.Poly(Sector(cmx, cy0, pr, 14, pa, pb), Stone, "#eef0f2", 0.8, true));
            }
            jcur.Add(PicKit.Tx(cmx, cy0 - 34,
                jc > 0 ? "on a curve · joints to " + Box(jc) : "on a curve", "sm", "middle"));
            // A dot on the band's middle line straight above the centre: with r 70 and a band of
            // 14, that is 7 in from the outer edge.
            jcur.Add(Ol(PicKit.El(cmx, cy0 - pr + 7, 1, 1, null, "#8FC1FF", 1)));
            p.Add(G("jcurve curve", jcur));
            return card;
        }

        /// <summary>
        /// Draws at 60 per metre: straights run between a stop end and an L-shaped corner, and
        /// radius pieces swing below the corner. Only the W, length, joint and curve values of the
        /// spec are read.
        /// </summary>
        private static void Plan(CardPic pic, Kerbs.CopingSpec c, double planRadius)
        {
            var p = pic.Parts;
            // ---------------- the family laid on a run, a corner, a curve and an end ----------------
            // scale — a straight in bond, the stop end, the corner and the radius pieces
            double ps = 60, cy = 70, ex = 20;
            // Unlike the elevation, this uses c.W unclamped, so a zero width draws the pieces with
            // no depth.
            double ew = c.W / 1000 * ps;                          // the stone width across the run
            double el = Math.Max(4, c.Kerb.L.Value / 1000 * ps), ej = Math.Max(1.5, c.Kerb.Joint.Value / 1000 * ps);

            // the straight — pieces in bond with an open joint between
            var sj = new List<PicShape>();
            double px2 = ex + 14; // lead-in for the stop end
            // Straights start 14 past the stop end and are laid only while a whole piece ends
            // before the corner's left edge, so none overlaps it; with W 300 that edge is at 261.
            while (px2 + el < 270 - ew / 2)
                { sj.Add(PicKit.R(px2, cy - ew / 2, el, ew, Stone, "#eef0f2", 0.8)); px2 += el + ej; }
            sj.Add(PicKit.Tx(ex + 40, cy - ew / 2 - 6, "Straights " + Box(c.Kerb.L.Value), "sm"));
            p.Add(G("piece len joint w", sj));

            // the stop end — the family's short end at the open end of a run
            p.Add(G("stopend piece", S(PicKit.R(ex, cy - ew / 2, 14, ew, "#c4bdb1", "#eef0f2", 0.8), PicKit.OL(ex, cy - ew / 2, 14, ew), PicKit.Tx(ex, cy + ew / 2 + 14, "Stop End", "sm"))));

            // the external corner — two arms at 90°
            double ccx = 270, ccy = cy;
            // The corner is a square of the stone's width with two arms of 40, one running toward
            // larger y and one toward smaller x.
            var cp = new[] { new[] { ccx - ew / 2, ccy - ew / 2 }, new[] { ccx + ew / 2, ccy - ew / 2 },
                             new[] { ccx + ew / 2, ccy + ew / 2 + 40 }, new[] { ccx - ew / 2, ccy + ew / 2 + 40 },
                             new[] { ccx - ew / 2, ccy + ew / 2 }, new[] { ccx - ew / 2 - 40, ccy + ew / 2 },
                             new[] { ccx - ew / 2 - 40, ccy - ew / 2 } };
            p.Add(G("corner piece", S(PicKit.Poly(cp, "#c4bdb1", "#eef0f2", 0.8, true), PicKit.Tx(ccx + ew / 2 + 6, ccy, "Corner", "sm"))));

            // the curve — radius pieces swung below the corner
            double ocy = ccy + ew / 2 + 40, pr = 110, pcx = ccx - pr;
            var curve = new List<PicShape>();
            // The circle's centre is pr to the left of the corner, so the arc at angle 0 meets x =
            // ccx right under the corner's arm. Five pieces of 0.28 rad with gaps of 0.02 then
            // sweep toward larger y.
            for (int i = 0; i < 5; i++)
            {
                double a0 = i * 0.30, a1 = a0 + 0.28;
                curve.Add(PicKit.Poly(Sector(pcx, ocy, pr, ew, a0, a1), "#b3ac9f", "#eef0f2", 0.8, true));
            }
            // An explicit planRadius wins over the family's StraightsDownTo. An infinite, zero,
            // negative or NaN radius leaves the label without a figure.
            double pm = planRadius > 0 ? planRadius : c.Kerb.StraightsDownTo;
            curve.Add(PicKit.Tx(ccx - 20, ocy + 135,
                (double.IsInfinity(pm) || !(pm > 0) ? "Radius pieces" : "Radius pieces · R " + Types.MadeUnits.Words(pm)), "sm", "middle"));
            p.Add(G("radius piece jcurve curve", curve));
        }
    }
}
