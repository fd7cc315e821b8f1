using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;

namespace LandscapeSuite.Core.Lay
{
    /// <summary>
    /// The cuts a shape makes in a tiled field: what shape a hole is
    /// (<see cref="KindOf"/>), and the cut tiles it leaves, each said as
    /// "Cut to {shape} · kept {n} %".
    ///
    /// The pieces are counted BY THE TILES <c>LayCount</c> would use, so the two
    /// cannot disagree.
    /// </summary>
    public static class ShapeCuts
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public const string Circle = "the circle";
        public const string Square = "the square";
        public const string Rectangle = "the rectangle";
        public const string AShape = "the shape";
        public const string GivenLabel = "Cut to the edge (given by the field)";

        /// <summary>
        /// What a hole's own outline is: a circle, a square, a rectangle, or "the shape".
        /// A polyline whose segments all bulge is a circle when every arc lies on the
        /// same circle. Four straight sides at right angles is a rectangle, a square
        /// when its sides are equal. Otherwise it is "the shape".
        /// </summary>
        public static string KindOf(IList<LayPt> v, IList<double> bulges)
        {
            // Fewer than two points cannot close any outline, so a null or tiny list is "the
            // shape" rather than an error.
            if (v == null || v.Count < 2) return AShape;
            int n = v.Count;

            // The circle test needs a nonzero bulge for every segment, including the closing one
            // from the last point back to the first; one straight side sends it past this test.
            if (bulges != null && bulges.Count >= n && Enumerable.Range(0, n).All(i => Math.Abs(bulges[i]) > 1e-9))
            {
                // Every segment is an arc: it is a circle when they are all the same circle.
                var cs = new List<LayPt>();
                var rs = new List<double>();
                for (int i = 0; i < n; i++)
                {
                    LayPt a = v[i], b = v[(i + 1) % n];
                    double b0 = bulges[i];
                    LayPt d = b - a;
                    double chord = d.Length;
                    if (chord < 1e-12) return AShape;
                    // A bulge is the tangent of a quarter of the arc's included angle, so a bulge
                    // of 1 gives a turn of π, a half circle.
                    double theta = 4 * Math.Atan(b0);                 // signed turn of the arc
                    // The radius follows from the chord and half the turn: a chord of 2 with a
                    // bulge of 1 gives a radius of 2 / (2 · sin(π/2)) = 1.
                    double r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
                    LayPt mid = (a + b) * 0.5;
                    var left = new LayPt(-d.Y / chord, d.X / chord);
                    // The centre lies off the chord midpoint by r·cos(θ/2), on the left of the
                    // chord for a positive bulge and on the right for a negative one; a half
                    // circle gives 0, so the centre sits on the chord.
                    double sag = r * Math.Cos(Math.Abs(theta) / 2) * (b0 > 0 ? 1 : -1);
                    cs.Add(mid + left * sag);
                    rs.Add(Math.Abs(r));
                }
                // The tolerance is 0.2 % of the first radius, with a floor of 1e-6 so that a tiny
                // circle still gets some slack.
                double tol = Math.Max(1e-6, rs[0] * 0.002);
                if (cs.All(x => (x - cs[0]).Length <= tol) && rs.All(x => Math.Abs(x - rs[0]) <= tol))
                    return Circle;
                return AShape;
            }

            // A bulge list shorter than the points can still reach here, and only its own values
            // are checked for straightness.
            if ((bulges == null || bulges.All(x => Math.Abs(x) < 1e-9)) && n == 4)
            {
                // Four straight sides at right angles: a rectangle, a square when its
                // sides are equal. A 4-sided hole that is not rectangular is "the shape".
                for (int i = 0; i < 4; i++)
                {
                    LayPt e1 = v[(i + 1) % 4] - v[i], e2 = v[(i + 2) % 4] - v[(i + 1) % 4];
                    double l1 = e1.Length, l2 = e2.Length;
                    if (l1 < 1e-9 || l2 < 1e-9) return AShape;
                    // The cosine of the corner angle must stay within 0.001, about 0.06° off
                    // square, at every one of the four corners.
                    if (Math.Abs(e1.Dot(e2)) / (l1 * l2) > 0.001) return AShape;
                }
                double w = (v[1] - v[0]).Length, h = (v[2] - v[1]).Length;
                // Sides within 0.5 % of the longer one count as equal: 1000 by 996 is a square,
                // 1000 by 990 is a rectangle.
                return Math.Abs(w - h) <= 0.005 * Math.Max(w, h) ? Square : Rectangle;
            }

            return AShape;
        }

        // — By measuring —————————————————————————————————————————————————————————

        /// <summary>
        /// "80 %". The share of the tile a cut keeps, to the nearest ten and
        /// kept inside 10..90.
        /// </summary>
        public static int KeptPercent(double share)
        {
            // Rounds to the nearest ten with halves going up: a share of 0.75 gives 80, 0.04 gives
            // 0 and is then raised to 10, and 0.97 is held down to 90.
            double p = Math.Round(share * 10d, MidpointRounding.AwayFromZero) * 10d;
            return (int)Math.Max(10d, Math.Min(90d, p));
        }

        /// <summary>"Cut to the circle · kept 80 %".</summary>
        public static string CutTo(string kind, double share)
        {
            // A null or empty kind is said as "the shape", so a label is never "Cut to  · kept".
            return "Cut to " + (string.IsNullOrEmpty(kind) ? AShape : kind) + " · kept " + KeptPercent(share).ToString(Inv) + " %";
        }

        /// <summary>
        /// Where a hole cuts the field: the SMALLEST share of a cut tile the field
        /// keeps, and the centre of the piece of that tile left outside the hole.
        /// False when the hole cuts no tile.
        /// </summary>
        public static bool SmallestKept(IList<IList<LayPt>> fieldLoops, IList<LayPt> hole, LaySpec s, LayPlace place,
            out LayPt at, out double share)
        {
            at = new LayPt(0, 0);
            share = 1;
            if (fieldLoops == null || hole == null || hole.Count < 3 || s == null) return false;
            // A module that does not fit lays no tiles, so there is nothing to measure.
            if (!LayPattern.Module(s).Fits) return false;
            var use = fieldLoops.Where(l => l != null && l.Count >= 3).ToList();
            if (use.Count == 0) return false;
            // Signs are worked out once over all loops, so every tile is measured with the same
            // holes counting against their field.
            int[] sign = Signs(use);
            bool found = false;
            foreach (LayPt[] t in TilesOver(hole, s, place))
            {
                var cut = LayMath.ClipConvex(hole, t);
                if (cut.Count < 3 || Math.Abs(LayMath.Area(cut)) < 1e-6) continue;
                double sh = Share(t, use, sign);
                // Shares below 0.4 % or above 99.6 % are taken as empty or full tiles, not cuts; a
                // share no smaller than the one already found cannot replace it.
                if (sh < 0.004 || sh > 0.996 || sh >= share) continue;
                double aT = Math.Abs(LayMath.Area(t)), aC = Math.Abs(LayMath.Area(cut));
                double aR = aT - aC;
                LayPt cT = LayMath.Centroid(t), cC = LayMath.Centroid(cut);
                share = sh;
                // The centre of the kept piece is the tile's centroid with the hole's cut taken
                // away by area weight; when nothing is left outside the hole, the tile's own
                // centre is used.
                at = aR > 1e-9 ? (cT * aT - cC * aC) * (1 / aR) : cT;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// The cut lines the holes make in the field, each said with the hole's own
        /// shape. A tile two holes cut is counted once, for the first hole.
        /// </summary>
        public static List<KeyValuePair<string, int>> RoundShapes(IList<IList<LayPt>> fieldLoops,
            IList<KeyValuePair<IList<LayPt>, string>> holes, LaySpec s, LayPlace place)
        {
            var count = new Dictionary<string, int>();
            var order = new List<string>();
            if (fieldLoops == null || holes == null || s == null) return new List<KeyValuePair<string, int>>();
            if (!LayPattern.Module(s).Fits) return new List<KeyValuePair<string, int>>();
            var use = fieldLoops.Where(l => l != null && l.Count >= 3).ToList();
            if (use.Count == 0) return new List<KeyValuePair<string, int>>();
            int[] sign = Signs(use);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var hk in holes)
            {
                IList<LayPt> hole = hk.Key;
                if (hole == null || hole.Count < 3) continue;
                foreach (LayPt[] t in TilesOver(hole, s, place))
                {
                    var cut = LayMath.ClipConvex(hole, t);
                    if (cut.Count < 3 || Math.Abs(LayMath.Area(cut)) < 1e-6) continue;
                    double sh = Share(t, use, sign);
                    if (sh < 0.004 || sh > 0.996) continue;
                    LayPt c = LayMath.Centroid(t);
                    // Tiles are keyed by their centroid rounded to 0.1, so a tile that two holes
                    // cut maps to one key and is counted only for the first hole in the list.
                    string key = Math.Round(c.X, 1).ToString("R", Inv) + "," + Math.Round(c.Y, 1).ToString("R", Inv);
                    if (seen.Add(key)) Put(count, order, CutTo(hk.Value, sh));
                }
            }
            return Sorted(count, order);
        }

        /// <summary>
        /// The pieces a band held, put IN THEIR RINGS: every piece that is not
        /// whole gets its class and the ring it is in — its nearest distance
        /// from the centre, rounded by <c>BorderCutList.R5</c>. Centre pieces
        /// and pieces without an outline keep their class alone.
        /// </summary>
        public static PieceTally Ring(FollowLay fl, FollowUnit u, LayPt? centre)
        {
            var pt = PieceTally.Of(fl, u);
            if (fl == null || u == null || !centre.HasValue) return pt;
            var p = new PieceTally
            {
                RunMm = pt.RunMm, Full = pt.Full, Cut = pt.Cut, Taper = pt.Taper,
                Fit = pt.Fit, Sliver = pt.Sliver, Corner = pt.Corner, Stop = pt.Stop
            };
            LayPt c = centre.Value;
            foreach (var pc in fl.Pieces)
            {
                // A whole piece is skipped unless it is a centre piece; centre pieces still get a
                // label but no ring.
                if (pc.Kind == FollowKind.Full && !pc.Centre) continue;     // whole pieces: nothing to ring
                string lab = PieceLabel(pc, u);
                if (pc.Centre || pc.Poly == null || pc.Poly.Count < 3)
                {
                    p.Note(lab, 1);
                    continue;
                }
                // The ring is the piece's nearest vertex to the centre, not its centroid, so a
                // tapered piece falls in the ring its inner edge starts.
                double r = pc.Poly.Min(pt2 => (pt2 - c).Length);   // the piece's nearest point to the centre
                p.Note(InRing(lab, BorderCutList.R5(r)), 1);
            }
            return p;
        }

        /// <summary>A cut key with the ring it is in put inside it, after its class:
        /// "Tapered · ring R 1.449 · …".</summary>
        public static string InRing(string label, double rMm)
        {
            if (string.IsNullOrEmpty(label)) return label;
            int i = label.IndexOf(" · ", StringComparison.Ordinal);
            string head = i < 0 ? label : label.Substring(0, i);
            string tail = i < 0 ? "" : label.Substring(i);
            // The curve variant of the tapered label is folded into plain "Tapered", so both kinds
            // share one ring key.
            if (head == "Tapered (curve)") head = "Tapered";
            return head + " · ring R " + rMm.ToString("0.###", Inv) + tail;
        }

        static string PieceLabel(FollowPiece pc, FollowUnit u)
        {
            // Each piece is run alone through the full cut-list rule, so its label matches what
            // the band's own cut list would say.
            var cut = FollowCount.CutList(new FollowLay { Pieces = { pc } }, u);   // the full RULE
            return cut.Count > 0 ? cut[0].Key : "Cut";
        }

        /// <summary>
        /// A field whose counts are given: the full count, and every cut listed
        /// under <see cref="GivenLabel"/>.
        /// </summary>
        public static PieceTally Given(int full, int cut)
        {
            // Negative counts are raised to 0, and a cut label is added only when there are cuts
            // to list.
            var t = new PieceTally { Full = Math.Max(0, full), Cut = Math.Max(0, cut) };
            if (cut > 0) t.Note(GivenLabel, cut);
            return t;
        }

        /// <summary>
        /// The cuts a FILL makes at the field's own boundary: the tiles over the
        /// largest loop, each measured against every loop, holes counting against
        /// what they cut. Each is said as "Cut to {kind}".
        /// </summary>
        public static List<KeyValuePair<string, int>> Inside(IList<IList<LayPt>> loops, string kind, LaySpec s, LayPlace place)
        {
            var count = new Dictionary<string, int>();
            var order = new List<string>();
            if (loops == null || s == null) return new List<KeyValuePair<string, int>>();
            if (!LayPattern.Module(s).Fits) return new List<KeyValuePair<string, int>>();
            var use = loops.Where(l => l != null && l.Count >= 3).ToList();
            if (use.Count == 0) return new List<KeyValuePair<string, int>>();
            int[] sign = Signs(use);
            // Tiles are taken over the largest loop's bounds only, which must enclose the other
            // loops for every tile to be met.
            IList<LayPt> any = use.OrderByDescending(l => Math.Abs(LayMath.Area(l))).First();
            foreach (LayPt[] t in TilesOver(any, s, place))
            {
                double sh = Share(t, use, sign);
                if (sh < 0.004 || sh > 0.996) continue;        // a full tile, or one nearly empty
                Put(count, order, CutTo(kind, sh));
            }
            return Sorted(count, order);
        }

        /// <summary>The cut lines of a place as a schedule tally, in the count's own order.</summary>
        public static PieceTally Lines(IEnumerable<KeyValuePair<string, int>> lines)
        {
            var t = new PieceTally();
            // Zero counts are dropped; negative counts are still noted.
            if (lines != null) foreach (var kv in lines) if (kv.Value != 0) t.Note(kv.Key, kv.Value);
            return t;
        }

        // —————————————— the tiles and measuring ———————————————————————

        /// <summary>The tiles <c>LayCount</c> lays whose bounds meet the bounds of
        /// <paramref name="loop"/>.</summary>
        static IEnumerable<LayPt[]> TilesOver(IList<LayPt> loop, LaySpec s, LayPlace place)
        {
            double bx0, by0, bx1, by1;
            LayMath.Bounds(loop, out bx0, out by0, out bx1, out by1);
            // All four bounds corners go to local space, because with a rotated placement the
            // opposite corners alone would not give the local extent.
            var ends = new[] { new LayPt(bx0, by0), new LayPt(bx1, by0), new LayPt(bx1, by1), new LayPt(bx0, by1) };
            double lx0 = double.MaxValue, ly0 = double.MaxValue, lx1 = double.MinValue, ly1 = double.MinValue;
            foreach (LayPt e in ends)
            {
                LayPt z = place.ToLocal(e);
                lx0 = Math.Min(lx0, z.X); ly0 = Math.Min(ly0, z.Y);
                lx1 = Math.Max(lx1, z.X); ly1 = Math.Max(ly1, z.Y);
            }
            foreach (var t in LayCount.TilesEnum(s, lx0, ly0, lx1, ly1, place))
            {
                double tx0, ty0, tx1, ty1;
                LayMath.Bounds(t, out tx0, out ty0, out tx1, out ty1);
                // The local box can be larger than the loop when rotated, so tiles are checked
                // again against the loop's world bounds.
                if (tx1 < bx0 || tx0 > bx1 || ty1 < by0 || ty0 > by1) continue;
                yield return t;
            }
        }

        /// <summary>+1 / −1 per use by nesting depth — holes count against what they cut.</summary>
        static int[] Signs(IList<IList<LayPt>> use)
        {
            var sign = new int[use.Count];
            for (int k = 0; k < use.Count; k++)
            {
                int depth = 0;
                for (int j = 0; j < use.Count; j++)
                    if (j != k && LayMath.Inside(use[j], use[k][0])) depth++;
                sign[k] = (depth & 1) == 0 ? 1 : -1;
            }
            return sign;
        }

        /// <summary>How much of the tile is the SHAPE — by polygon clipping.</summary>
        static double Share(LayPt[] t, IList<IList<LayPt>> use, int[] sign)
        {
            double tAbs = Math.Abs(LayMath.Area(t));
            // A degenerate tile counts as empty and is then skipped as below 0.4 %.
            if (tAbs <= 0) return 0;
            double tx0, ty0, tx1, ty1;
            LayMath.Bounds(t, out tx0, out ty0, out tx1, out ty1);
            double area = 0;
            for (int k = 0; k < use.Count; k++)
            {
                double x0, y0, x1, y1;
                LayMath.Bounds(use[k], out x0, out y0, out x1, out y1);
                if (tx1 < x0 || tx0 > x1 || ty1 < y0 || ty0 > y1) continue;
                var cut = LayMath.ClipConvex(use[k], t);
                if (cut.Count >= 3) area += sign[k] * Math.Abs(LayMath.Area(cut));
            }
            // Each loop's clipped area is added with its sign, so a hole lowers the share of the
            // tile it covers.
            return area / tAbs;
        }

        static void Put(Dictionary<string, int> count, List<string> order, string k)
        {
            int had;
            if (count.TryGetValue(k, out had)) count[k] = had + 1; else { count[k] = 1; order.Add(k); }
        }

        static List<KeyValuePair<string, int>> Sorted(Dictionary<string, int> count, List<string> order)
        {
            // The sort is stable, so labels with equal counts keep the order they were first met
            // in.
            return order.Select(k => new KeyValuePair<string, int>(k, count[k])).OrderByDescending(kv => kv.Value).ToList();
        }
    }
}
