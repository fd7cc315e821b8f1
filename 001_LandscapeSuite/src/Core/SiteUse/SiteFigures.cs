/*
 * Measures the areas of a site plan by integrating, over the plot's y-range, the total length of
 * x-interval sets cut along horizontal lines. Measure collects the y breakpoints where any
 * figure's interval structure can change and splits each gap into steps no taller than TH. At
 * three Gauss points per step it calls Row with that point's weight. Row builds the per-line
 * interval sets with the Intervals helpers and adds weighted lengths into the shared acc2 array,
 * whose slots Measure then copies into SiteResult. Zone whole areas come from the shoelace formula
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>
    /// The site figures (plot, building, open, soft, hard, permeable, shade, per-usage
    /// split and zones). They are computed by integrating along y. At a given y every
    /// figure is a union of x-intervals (line x polygon: its crossings, pairs 1-2 3-4..;
    /// line x disc: the chord). Between breakpoints the interval lengths are summed with
    /// a 3-point Gauss rule.
    /// </summary>
    public static class SiteFigures
    {
        public static SiteResult Measure(SiteInput input)
        {
            var res = new SiteResult();
            // A missing input or plot, or a plot that is Empty after Box, yields a result with
            // only NoPlot set and every figure left at its default.
            if (input == null || input.Plot == null) { res.NoPlot = true; return res; }
            // Box runs before the plot's Empty, Y0 and Y1 are read, and each other shape is
            // likewise boxed before its bounds are used.
            SiteShape plot = input.Plot; plot.Box();
            if (plot.Empty) { res.NoPlot = true; return res; }
            List<SiteShape> bldg = (input.Buildings ?? new List<SiteShape>()).Where(b => b != null).ToList();
            foreach (var b in bldg) b.Box();
            List<SiteArea> areas = (input.Areas ?? new List<SiteArea>()).Where(a => a != null && a.Shape != null).ToList();
            foreach (var a in areas) a.Shape.Box();
            // Crowns with a non-positive diameter or a NaN centre are dropped, so later code can
            // divide the diameter and take square roots without checks.
            List<SiteCrown> crowns = (input.Crowns ?? new List<SiteCrown>())
                .Where(c => c != null && c.Diameter > 0 && !double.IsNaN(c.At.X) && !double.IsNaN(c.At.Y)).ToList();
            List<SiteZone> zones = (input.Zones ?? new List<SiteZone>()).Where(z => z != null && z.Shape != null).ToList();
            foreach (var z in zones) z.Shape.Box();

            // The usage column set from the usage tags, insertion-ordered; '' leftover.
            var usageIds = new List<string>();
            // UsageId takes precedence over RoleUsageId. usageIds is built in the same way as the lookup
            // in Row, so IndexOf there always finds the id.
            foreach (var aSit in areas) { string sId = string.IsNullOrEmpty(aSit.UsageId) ? (aSit.RoleUsageId ?? "") : aSit.UsageId; if (sId.Length > 0 && !usageIds.Contains(sId)) usageIds.Add(sId); }
            List<SiteArea> his = areas.Where(a => !string.IsNullOrEmpty(a.UsageId)).ToList();
            List<SiteArea> byRole = areas.Where(a => string.IsNullOrEmpty(a.UsageId) && !string.IsNullOrEmpty(a.RoleUsageId)).ToList();
            // RoleOnly areas are left out of the soft and hard cover but still take part in the
            // usage split through his and byRole.
            List<SiteArea> softA = areas.Where(a => a.Soft && !a.RoleOnly).ToList();
            List<SiteArea> hardA = areas.Where(a => !a.Soft && !a.RoleOnly).ToList();
            List<SiteArea> hardPerm = hardA.Where(a => a.Permeable).ToList();

            double y0 = plot.Y0, y1 = plot.Y1;
            var ys = new List<double> { y0, y1 };
            // Only vertices strictly inside the plot's range are added, because y0 and y1 are
            // already present.
            Action<SiteShape> acc = s => { foreach (var lp in s.Loops) foreach (var q in lp) if (q.Y > y0 && q.Y < y1) ys.Add(q.Y); };
            acc(plot); foreach (var b in bldg) acc(b); foreach (var a in areas) acc(a.Shape);
            foreach (var z in zones) acc(z.Shape);
            // The row step is kept at one tenth of the smallest crown radius.
            double minR = double.MaxValue;
            for (int ci = 0; ci < crowns.Count; ci++)
            {
                var cr = crowns[ci]; double rr = cr.Diameter / 2;
                if (rr < minR) minR = rr;
                foreach (double t in new[] { cr.At.Y - rr, cr.At.Y + rr }) if (t > y0 && t < y1) ys.Add(t);
                Action<SiteShape> cc = s =>
                {
                    // The crown's bounding square is tested against the shape's box first, so
                    // distant shapes add no crossing points.
                    if (s.X1 < cr.At.X - rr || s.X0 > cr.At.X + rr || s.Y1 < cr.At.Y - rr || s.Y0 > cr.At.Y + rr) return;
                    foreach (var lp in s.Loops)
                        for (int i = 0, j = lp.Count - 1; i < lp.Count; j = i++) foreach (var t in CircleSegment(cr.At, rr, lp[j], lp[i])) if (t > y0 && t < y1) ys.Add(t);
                };
                cc(plot); foreach (var b in bldg) cc(b); foreach (var a in areas) cc(a.Shape);
                // Each crown pair is visited once (dj > ci); the y values where two crown circles
                // cross are breakpoints for the union of their chords.
                for (int dj = ci + 1; dj < crowns.Count; dj++) foreach (var t in CircleCircle(cr.At, rr, crowns[dj].At, crowns[dj].Diameter / 2)) if (t > y0 && t < y1) ys.Add(t);
            }
            ys.Sort();
            var B = new List<double>();
            // Sorted values closer than a relative 1e-9 are merged. For example, near y = 1000 any
            // gap up to 1e-6 is dropped, so no zero-height strip reaches the loop.
            foreach (var yv in ys) if (B.Count == 0 || yv - B[B.Count - 1] > 1e-9 * Math.Max(1.0, Math.Abs(yv))) B.Add(yv);
            // Example: a plot 100 tall gives TH = 0.05, and a crown of diameter 0.8 (r = 0.4)
            // lowers it to 0.04. Crown chords are square roots of y and are not polynomial, so
            // they need the finer steps.
            double TH = (y1 - y0) / 2000; if (crowns.Count > 0) TH = Math.Min(TH, minR / 10);
            // Layout of acc2: slots 0..6 hold the fixed figures, 8..8+nU-1 the usages in usageIds order,
            // 8+nU the untagged leftover, then one (covered, whole) pair per zone.
            int nU = usageIds.Count, sz = 8 + nU + 1 + 2 * zones.Count;
            var acc2 = new double[sz];
            for (int pz = 0; pz + 1 < B.Count; pz++)
            {
                double a = B[pz]; double h = B[pz + 1] - a; if (h <= 0) continue;
                // The -1e-9 keeps rounding from adding a step when h is a whole multiple of TH.
                // With h = 0.12 and TH = 0.05 this gives n = 3 and hn = 0.04.
                int n = Math.Max(1, (int)Math.Ceiling(h / TH - 1e-9));
                double hn = h / n;
                for (int n2 = 0; n2 < n; n2++)
                {
                    // uY is the centre of the sub-step and wY its half-height, which map the Gauss
                    // nodes on [-1, 1] onto it.
                    double uY = a + n2 * hn + hn / 2, wY = hn / 2;
                    for (int k = 0; k < 3; k++)
                    {
                        // The weights sum to 2, so the three wk values add up to hn. Polygon
                        // interval lengths are linear in y between breakpoints and are therefore
                        // integrated exactly.
                        double yk = uY + GX[k] * wY, wk = GW[k] * wY;
                        Row(yk, wk, acc2, plot, bldg, softA, hardA, hardPerm, crowns, his, byRole, usageIds, zones, nU);
                    }
                }
            }
            // Paving is given the same value as Hard.
            res.Plot = acc2[0]; res.Building = acc2[1]; res.Open = acc2[2]; res.Soft = acc2[3]; res.Hard = acc2[4]; res.Paving = acc2[4];
            res.Permeable = acc2[5]; res.Shade = acc2[6];
            for (int i = 0; i < nU; i++) res.ByUsage[usageIds[i]] = acc2[8 + i];
            // The empty key holds open ground that no usage area claimed.
            res.ByUsage[""] = acc2[8 + nU];
            // Ours is the zone's covered slot. Whole is the zone polygon's own area, not an
            // integrated value, so it is not limited to the plot.
            for (int k = 0; k < zones.Count; k++) res.Zones.Add(new SiteZoneFigure { UsageId = zones[k].UsageId ?? "", Key = zones[k].Key ?? "", Ours = acc2[8 + nU + 1 + 2 * k], Whole = WholeArea(zones[k].Shape) });
            return res;
        }

        /// <summary>
        /// Adds the weight w times each figure's length on line y into acc, using the slot layout
        /// given in Measure. Returns at once where the line misses the plot.
        /// </summary>
        static void Row(double y, double w, double[] acc, SiteShape plot, List<SiteShape> bldg, List<SiteArea> softA, List<SiteArea> hardA, List<SiteArea> hardPerm, List<SiteCrown> crowns, List<SiteArea> his, List<SiteArea> byRole, List<string> usageIds, List<SiteZone> zones, int nU)
        {
            List<double[]> I = Intervals.Of(plot, y); if (I.Count == 0) return;
            List<double[]> building = Intervals.And(Intervals.Union(bldg.Select(b => Intervals.Of(b, y))), I);
            // Open is the plot minus buildings, and soft cover counts only on open ground.
            List<double[]> open = Intervals.Minus(I, building), soft = Intervals.And(Intervals.Union(softA.Select(a => Intervals.Of(a.Shape, y))), open);
            // Soft is subtracted from hard, so where a soft and a hard area overlap, the length
            // counts as soft only.
            List<double[]> hard = Intervals.Minus(Intervals.And(Intervals.Union(hardA.Select(a => Intervals.Of(a.Shape, y))), open), soft);
            List<double[]> hardPermeable = Intervals.Minus(Intervals.And(Intervals.Union(hardPerm.Select(a => Intervals.Of(a.Shape, y))), open), soft);
            List<double[]> crowned = Intervals.Union(crowns.Select(c => Intervals.Circle(c, y)));
            acc[0] += w * Intervals.Len(I); acc[1] += w * Intervals.Len(building); acc[2] += w * Intervals.Len(open);
            // Soft and hardPermeable are disjoint, so adding their lengths counts no x twice.
            acc[3] += w * Intervals.Len(soft); acc[4] += w * Intervals.Len(hard); acc[5] += w * (Intervals.Len(soft) + Intervals.Len(hardPermeable));
            // Shade counts crown cover only where it lies over hard cover.
            acc[6] += w * Intervals.Len(Intervals.And(crowned, hard));
            var claimed = new List<double[]>();
            var lists = new[] { his, byRole };
            for (int li = 0; li < lists.Length; li++)
                foreach (var an in lists[li])
                {
                    string s = !string.IsNullOrEmpty(an.UsageId) ? an.UsageId : an.RoleUsageId;
                    // Areas with an explicit UsageId are processed before role-only ones. Within
                    // each list, earlier areas claim overlaps first (claimed), so every open x is
                    // credited to at most one usage.
                    List<double[]> d = Intervals.Minus(Intervals.And(Intervals.Of(an.Shape, y), open), claimed); double L = Intervals.Len(d);
                    if (L <= 0) continue;
                    // IndexOf cannot return -1 here because usageIds was built with the same
                    // UsageId-then-RoleUsageId choice. The union keeps claimed sorted and
                    // disjoint, as Minus needs.
                    acc[8 + usageIds.IndexOf(s)] += w * L; claimed = Intervals.Union(new[] { claimed, d });
                }
            acc[8 + nU] += w * Intervals.Len(Intervals.Minus(open, claimed));
            if (zones.Count > 0)
            {
                // A zone's covered length is its overlap with soft or hard cover on the open
                // ground of this line.
                var covOrClass = Intervals.Union(new[] { soft, hard });
                for (int k = 0; k < zones.Count; k++)
                {
                    var o = Intervals.Of(zones[k].Shape, y);
                    acc[8 + nU + 1 + 2 * k] += w * Intervals.Len(Intervals.And(o, covOrClass));
                    acc[8 + nU + 2 + 2 * k] += w * Intervals.Len(o);
                }
            }
        }

        /// <summary>
        /// The first loop counts as outer and every later loop as a hole. Absolute values make
        /// winding direction irrelevant. Example: a 10 by 10 outline with a 2 by 3 hole gives 100 -
        /// 6 = 94; a negative total clamps to 0.
        /// </summary>
        static double WholeArea(SiteShape s) { double a = 0; for (int i = 0; i < s.Loops.Count; i++) a += (i == 0 ? 1 : -1) * Math.Abs(Shoelace(s.Loops[i])); return Math.Max(0, a); }
        /// <summary>
        /// Signed area, positive for counterclockwise loops. The unit square
        /// (0,0),(1,0),(1,1),(0,1) gives (0 + 0 + 1 + 1) / 2 = 1.
        /// </summary>
        public static double Shoelace(IList<LayPt> l) { double a = 0; for (int i = 0, j = l.Count - 1; i < l.Count; j = i++) a += l[j].X * l[i].Y - l[i].X * l[j].Y; return a / 2; }

        /// <summary>
        /// Solves |a + u(b - a) - c|² = r² as the quadratic A u² + B u + C = 0 and yields the y of
        /// each root with u in [0, 1]. A zero-length edge yields nothing, and a tangent yields the
        /// same y twice.
        /// </summary>
        static IEnumerable<double> CircleSegment(LayPt c, double r, LayPt a, LayPt b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, fx = a.X - c.X, fy = a.Y - c.Y;
            double A = dx * dx + dy * dy; if (A <= 0) yield break;
            double B = 2 * (fx * dx + fy * dy), C = fx * fx + fy * fy - r * r, D = B * B - 4 * A * C;
            if (D < 0) yield break;
            double rt = Math.Sqrt(D);
            foreach (double u in new[] { (-B - rt) / (2 * A), (-B + rt) / (2 * A) }) if (u >= 0 && u <= 1) yield return a.Y + u * dy;
        }

        /// <summary>
        /// Yields the y values of the two crossing points of circles p and q. Example: p = (0,0), r
        /// = 1, q = (1,0), s = 1 gives d = 1, a = 0.5, h ≈ 0.866 and y = ±0.866. Concentric,
        /// separate or nested circles yield nothing.
        /// </summary>
        static IEnumerable<double> CircleCircle(LayPt p, double r, LayPt q, double s)
        {
            double dx = q.X - p.X, dy = q.Y - p.Y, d = Math.Sqrt(dx * dx + dy * dy);
            if (d <= 0 || d > r + s || d < Math.Abs(r - s)) yield break;
            double a = (r * r - s * s + d * d) / (2 * d); double h2 = r * r - a * a; double h = h2 > 0 ? Math.Sqrt(h2) : 0;
            double my = p.Y + a * dy / d;
            yield return my + h * dx / d; yield return my - h * dx / d;
        }

        /// <summary>
        /// Nodes and weights of the 3-point Gauss–Legendre rule on [-1, 1], exact for polynomials
        /// up to degree 5.
        /// </summary>
        static readonly double[] GX = new double[] { -Math.Sqrt(0.6), 0, Math.Sqrt(0.6) };
        static readonly double[] GW = new double[] { 5.0 / 9.0, 8.0 / 9.0, 5.0 / 9.0 };
    }

    /// <summary>Interval lists along a horizontal line: sorted, disjoint [x0, x1] pairs.</summary>
    internal static class Intervals
    {
        public static List<double[]> Of(SiteShape s, double y)
        {
            // None is a shared static list, so callers must not modify any list these helpers
            // return.
            if (s == null || y < s.Y0 || y > s.Y1) return None;
            var xs = new List<double>();
            foreach (var lp in s.Loops)
                for (int i = 0, j = lp.Count - 1; i < lp.Count; j = i++)
                {
                    LayPt p = lp[i], q = lp[j];
                    // The half-open test counts a vertex lying exactly on y once and skips
                    // horizontal edges. The x value is the edge's linear interpolation at y.
                    if ((p.Y > y) != (q.Y > y)) xs.Add((q.X - p.X) * (y - p.Y) / (q.Y - p.Y) + p.X);
                }
            if (xs.Count < 2) return None;
            xs.Sort();
            var o = new List<double[]>();
            // Sorted crossings are paired 1-2, 3-4 by the even-odd rule, so hole loops cut gaps
            // into the outer spans.
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                if (xs[i + 1] <= xs[i]) continue;
                o.Add(new[] { xs[i], xs[i + 1] });
            }
            return Norm(o);
        }

        public static List<double[]> Circle(SiteCrown c, double y)
        {
            double r = c.Diameter / 2, dy = y - c.At.Y;
            // A line tangent to or outside the crown gives no interval. Example: r = 5 and dy = 3
            // give h = 4, so the chord is [x - 4, x + 4].
            if (Math.Abs(dy) >= r) return None;
            double h = Math.Sqrt(r * r - dy * dy);
            return new List<double[]> { new[] { c.At.X - h, c.At.X + h } };
        }

        static List<double[]> Norm(List<double[]> o)
        {
            if (o.Count < 2) return o;
            // Sorts by start and merges spans that overlap or touch. Example: [0,2], [1,3], [3,4],
            // [5,6] becomes [0,4], [5,6].
            o.Sort((p, q) => p[0].CompareTo(q[0]));
            var m = new List<double[]> { new[] { o[0][0], o[0][1] } };
            for (int i = 1; i < o.Count; i++)
            {
                var L = m[m.Count - 1];
                if (o[i][0] <= L[1]) L[1] = Math.Max(L[1], o[i][1]); else m.Add(new[] { o[i][0], o[i][1] });
            }
            return m;
        }

        // All intervals concatenated (as copies), then normalized in one pass.
        public static List<double[]> Union(IEnumerable<List<double[]>> sets)
        {
            var c = new List<double[]>();
            foreach (var a in sets) if (a != null) foreach (var iv in a) c.Add(new[] { iv[0], iv[1] });
            return Norm(c);
        }

        /// <summary>
        /// A two-pointer walk over sorted, disjoint inputs that advances whichever span ends first.
        /// Example: [0,5] and [1,2], [4,7] give [1,2], [4,5].
        /// </summary>
        public static List<double[]> And(List<double[]> a, List<double[]> b)
        {
            List<double[]> list = new List<double[]>();
            for (int i = 0, j = 0; i < a.Count && j < b.Count; )
            {
                double x = Math.Max(a[i][0], b[j][0]), xe = Math.Min(a[i][1], b[j][1]);
                if (xe > x) list.Add(new[] {x, xe});
                if (a[i][1] < b[j][1]) i++; else j++;
            }
            return list;
        }

        public static List<double[]> Minus(List<double[]> a, List<double[]> b)
        {
            // With nothing to subtract, a itself is returned rather than a copy. Otherwise j only
            // moves forward, which relies on a being sorted.
            if (b == null || b.Count == 0) return a; var o = new List<double[]>(); int j = 0;
            foreach (var v in a)
            {
                double s = v[0], e = v[1];
                while (j < b.Count && b[j][1] <= s) j++;   // b intervals entirely left of v
                // Example: [0,10] minus [2,3], [5,12] emits [0,2], then [3,5], and s reaches 12,
                // ending that span.
                for (int k = j; k < b.Count && b[k][0] < e; k++)
                {
                    if (b[k][0] > s) o.Add(new[] { s, b[k][0] });
                    s = Math.Max(s, b[k][1]); if (s >= e) break;
                }
                if (s < e) o.Add(new[] { s, e });
            }
            return o;
        }

        /// <summary>
        /// The sum of widths, which is the covered length only because the list is disjoint.
        /// </summary>
        public static double Len(List<double[]> a) { double t = 0; foreach (var v in a) t += v[1] - v[0]; return t; }

        static readonly List<double[]> None = new List<double[]>();
    }
}
