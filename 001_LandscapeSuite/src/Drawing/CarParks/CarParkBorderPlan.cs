/*
 * Plans edging bands of paving units for car-park bays drawn as four-point quads, with corners 3
 * and 2 forming each bay's head edge. Item and type data become a BorderUnit and BorderSpec. Bays
 * are chained into rows wherever one bay's corner 2 meets the next bay's corner 3. Each row then
 * gets either one band cut along its joined heads and clipped back into per-bay slices and fields,
 * or an inset field and edging around every bay. A lone quad can also be edged by itself. Lengths
 * are millimetres, and small fixed tolerances absorb drawing noise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing.CarParks
{
    /// Car park borders - bands of edging courses laid along a row of bays or around each bay.
    public static class CarParkBorderPlan
    {
        /// A BORDER as the engine cuts one. The paving unit for the course, its joint, and
        /// whether a corner unit is stocked for it.
        public static BorderUnit UnitOf(BorderItem it)
        {
            // A missing item or a non-positive length or width gives null, and each caller in this
            // class falls back when it sees that: the width comes back unsnapped, the depth is
            // zero, or there is no spec.
            if (it == null || it.L <= 0 || it.W <= 0) return null;
            return new BorderUnit(it.Key, it.L, it.W, it.JointMax, it.CutToSize)
            {
                HasCornerUnit = it.HasCornerUnit
            };
        }

        /// How many COURSES wide the band is, to the nearest course, between one and three.
        public static int CoursesFor(double widthMm, BorderUnit u)
        {
            // A missing unit or a zero course still counts as one course, so callers never get
            // zero courses.
            if (u == null) return 1;
            double course = BorderRules.CourseOf(u, BorderRules.DefaultLay(u)).D;
            if (course <= 0) return 1;
            // Rounding uses .NET's default round-half-to-even rule, then the count is clamped.
            // With a 100 mm course: 120 gives 1, 250 gives 2 (2.5 rounds to even), and 350 gives
            // 3.5, rounded to 4, then clamped to 3.
            return Math.Max(1, Math.Min(3, (int)Math.Round(widthMm / course)));
        }

        /// The band width, snapped to a whole number of courses - a half course would not tile.
        public static double SnapWidth(double widthMm, BorderItem it)
        {
            BorderUnit u = UnitOf(it);
            if (u == null) return widthMm;
            double course = BorderRules.CourseOf(u, BorderRules.DefaultLay(u)).D;
            // Example: 250 mm asked with a 100 mm course gives two courses, so 200 mm.
            return course * CoursesFor(widthMm, u);
        }

        /// Depth of one course.
        public static double WidthOf(BorderItem it)
        {
            BorderUnit u = UnitOf(it);
            return u == null ? 0 : BorderRules.CourseOf(u, BorderRules.DefaultLay(u)).D;
        }

        /// The edging spec for the car-park type - its corner and curve words turned into engine values.
        public static BorderSpec SpecOf(BorderItem it, CarParkType t)
        {
            BorderUnit u = UnitOf(it);
            if (u == null || t == null) return null;
            var spec = new BorderSpec(u, 1);
            // Corner words match case-insensitively. Any other word, or none, leaves the corner
            // the BorderSpec constructor set.
            switch ((t.BorderCorner ?? "").ToLowerInvariant())
            {
                case "mitre":   spec.Corner = BorderCorner.Mitre; break;
                case "butt":    spec.Corner = BorderCorner.Butt; break;
                case "piece":   spec.Corner = BorderCorner.Piece; break;
            }
            CurveRule cur;
            // Curves parse by enum name with the default case-sensitive TryParse. A failed parse
            // keeps the spec's existing curve rule.
            if (Enum.TryParse(t.BorderCurves ?? "", out cur)) spec.Curves = cur;
            return spec;
        }

        /// The bays in a row - a run of quads that share an edge, as the planner laid them along
        /// it. Each run is an ordered list of quad indices.
        public static List<List<int>> Runs(IList<IList<LayPt>> quads, double tolMm = 5)
        {
            int n = quads.Count;
            // next[i] is the bay that follows i in its row, or -1. hasPrev marks bays already
            // claimed as a successor, so each bay has at most one predecessor.
            int[] next = new int[n]; for (int i = 0; i < n; i++) next[i] = -1;
            var hasPrev = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // Quads with fewer than four points take no part and appear in no run.
                if (quads[i] == null || quads[i].Count < 4) continue;
                for (int j = 0; j < n; j++)
                {
                    if (i == j || hasPrev[j] || quads[j] == null || quads[j].Count < 4) continue;
                    // Bay j follows bay i when i's corner 2 lies within tol of j's corner 3. The
                    // lowest such j wins and the search for i stops.
                    if (CarParkGeom.Dist(quads[i][2], quads[j][3]) <= tolMm) { next[i] = j; hasPrev[j] = true; break; }
                }
            }
            var runs = new List<List<int>>();
            var used = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // First pass: a run starts at each bay with no predecessor and follows next until
                // -1 or a used bay, so open rows come out in laid order.
                if (hasPrev[i] || used[i] || quads[i] == null || quads[i].Count < 4) continue;
                var run = new List<int>();
                for (int k = i; k >= 0 && !used[k]; k = next[k]) { used[k] = true; run.Add(k); }
                runs.Add(run);
            }
            // Second pass: bays still unused can only lie on a closed loop of links where every
            // bay has a predecessor. Each loop is cut open at its lowest index.
            for (int i = 0; i < n; i++)
            {
                if (used[i] || quads[i] == null || quads[i].Count < 4) continue;
                var run = new List<int>();
                for (int k = i; k >= 0 && !used[k]; k = next[k]) { used[k] = true; run.Add(k); }
                runs.Add(run);
            }
            return runs;
        }

        /// One band run along the heads of a row of bays.
        /// The eave line is the heads joined over the whole row, and each course is cut along it
        /// in one open run, inset from the previous one.
        public static CarParkBorderResult Along(IList<IList<LayPt>> run, BorderSpec spec)
        {
            var res = new CarParkBorderResult();
            if (run == null || run.Count == 0 || spec == null || spec.Unit == null) { res.Why = "no paving"; return res; }
            // the transect the courses run along - the new heads, continuous over the row
            var eave = new List<LayPt> { run[0][3] };
            var hs = new int[run.Count][];
            for (int i = 0; i < run.Count; i++)
            {
                int a = eave.Count - 1;
                if (CarParkGeom.Dist(eave[a], run[i][2]) > 1) eave.Add(run[i][2]);
                // hs[i] holds the eave indices of bay i's two head ends. A bay whose corner 2 was
                // skipped gets the same index twice and later a null field.
                hs[i] = new[] { a, eave.Count - 1 };
            }
            if (eave.Count < 2) { res.Why = "the heads have no length"; return res; }
            LayPt hd, hin, ext;
            CarParkTypes.HeadOf(run[0], out hd, out hin, out ext);
            var perp = BorderGeom.Perp(BorderGeom.Unit(eave[1] - eave[0]));
            // The courses go to whichever side of the first eave segment HeadOf's third output
            // points.
            int side = perp.Dot(ext) >= 0 ? +1 : -1;
            BorderCourse course = spec.Course;
            int nc = Math.Max(1, spec.Courses);
            double band = course.D * nc;
            foreach (var q in run)
            {
                LayPt hh, hi, ho;
                CarParkTypes.HeadOf(q, out hh, out hi, out ho);
                var o2 = (q[0] + q[1]) * 0.5 - hh;
                // Bay depth runs from the head point to the midpoint of corners 0 and 1, measured
                // along that bay's third HeadOf vector. Example: three 100 mm courses make a 300
                // mm band, refused for any bay 301 mm deep or less.
                double bayD = o2.Dot(ho);
                if (band >= bayD - 1)
                {
                    res.Why = "the band (" + Math.Round(band) + " mm) is as deep as the bay"; return res;
                }
            }
            IList<LayPt> inner = eave;
            for (int c = 0; c < nc; c++)
            {
                // Each course is an open offset of the previous course's inner line, so course c
                // sits c course depths back from the eave. Pieces are tagged with c, and only the
                // first course's run length is kept.
                var one = BorderEngine.Open(inner, course.D, course.P, spec.EffMakeUp, side);
                foreach (BorderPiece p in one.Pieces) { p.Course = c; res.Pieces.Add(p); }
                if (c == 0) res.RunMm = one.Run;
                inner = one.Inner;
            }
            res.Head = new List<LayPt>(eave);
            res.Inner = new List<LayPt>(inner);
            // the bay beyond the band - cut down to where the inner line of the band falls
            for (int i = 0; i < run.Count; i++)
            {
                IList<LayPt> q = run[i];
                // Bay i's stretch of the final inner line is found with the eave indices in hs.
                // This relies on Open returning one inner point per eave point, which RunsOf
                // checks by comparing counts.
                LayPt a0 = inner[hs[i][0]], a1 = inner[hs[i][1]];
                LayPt b = a1 - a0;
                // A null field keeps Fields aligned one-to-one with the bays.
                if (b.Length < 1e-6) { res.Fields.Add(null); continue; }
                LayPt p0, p1;
                // The bay's sides 3-0 and 2-1 are extended to meet the inner line, giving the
                // field's back corners. Where a side is parallel to that line, the line's own end
                // is used.
                if (!BorderGeom.LineX(q[3], q[0] - q[3], a0, b, out p0)) p0 = a0;
                if (!BorderGeom.LineX(q[2], q[1] - q[2], a0, b, out p1)) p1 = a1;
                res.Fields.Add(new List<LayPt> { q[0], q[1], p1, p0 });
            }
            foreach (var pc in res.Pieces)
                if (pc.Poly != null && pc.Poly.Count >= 3) res.AreaMm2 += CarParkGeom.Area(pc.Poly);
            return res;
        }

        /// Each bay's band run, keyed by quad index.
        /// A band along the heads is one run of edging over the whole row, split back into each
        /// bay's share of the band and the field left behind it. Otherwise each bay gets its own
        /// edging around it.
        public static Dictionary<int, BayBandRun> RunsOf(
            IList<IList<LayPt>> quads, BorderSpec spec, bool head, bool units, string shared = "Centred")
        {
            var dict = new Dictionary<int, BayBandRun>();
            if (quads == null || spec == null) return dict;
            // Rows link at 1 mm, tighter than Runs' 5 mm default. A row of one bay is skipped, so
            // lone bays get no entry.
            foreach (var run in Runs(quads, 1))
            {
                if (run.Count < 2) continue;
                // Every bay in a row shares the row's first corner 3 as its origin.
                var origin = quads[run[0]][3];
                if (!head)
                {
                    AroundRun(run, quads, spec, units, origin, dict, CarParkType.SharedOf(shared));
                    continue;
                }
                var ring = run.Select(i => quads[i]).ToList();
                var res = Along(ring, spec);
                // A row whose band failed, or whose inner line has a different point count from
                // its head line, gets no entries.
                if (res.Why != "" || res.Head == null || res.Inner == null || res.Inner.Count != res.Head.Count) continue;
                var runRing = new List<LayPt>(res.Head);
                // The band outline is the eave forward, then the inner line backward, closing one
                // ring around the whole band.
                for (int k = res.Inner.Count - 1; k >= 0; k--) runRing.Add(res.Inner[k]);
                for (int ri = 0; ri < run.Count; ri++)
                {
                    IList<LayPt> q = ring[ri];
                    // Each bay's slice is the largest piece of band inside its quad, and its field
                    // is the largest piece of quad outside the band. If either is missing, the bay
                    // gets no entry.
                    var min = Largest(CarParkClip.Intersect(new IList<LayPt>[] { runRing }, new IList<LayPt>[] { q }));
                    var field = Largest(CarParkClip.Difference(new IList<LayPt>[] { q }, new IList<LayPt>[] { runRing }));
                    if (min == null || field == null) continue;
                    var br = new BayBandRun { Origin = origin, Ring = min, Field = field, Edge = InnerEdge(min, q[3], q[2]) };
                    if (units)
                    {
                        // A piece goes to every bay whose box, grown by 1 mm, contains any of its
                        // vertices, so a piece over a bay joint is listed for both bays.
                        double x0, y0, x1, y1; CarParkGeom.Box(q, out x0, out y0, out x1, out y1);
                        br.Pieces = res.Pieces.Where(p => p.Poly != null && p.Poly.Count >= 3
                            && p.Poly.Any(v => v.X > x0 - 1 && v.X < x1 + 1 && v.Y > y0 - 1 && v.Y < y1 + 1)).ToList();
                    }
                    dict[run[ri]] = br;
                }
            }
            return dict;
        }

        static void AroundRun(List<int> run, IList<IList<LayPt>> quads, BorderSpec spec, bool units,
            LayPt origin, Dictionary<int, BayBandRun> o, string shared = "Centred")
        {
            double U = spec.Width;
            // mine is how much of a shared side's band this bay carries: all of U for "Own", none
            // for "None", half otherwise. With U = 200 and "Centred", each neighbour insets the
            // shared side by 100, giving 200 in all.
            double mine = shared == "Own" ? U : shared == "None" ? 0 : U / 2;
            int n = run.Count;
            var fields = new List<List<LayPt>>();
            var insets = new List<double[]>();
            for (int r = 0; r < n; r++)
            {
                IList<LayPt> q = quads[run[r]];
                // Insets go by side, 0 to 3. Side 1 (corners 1-2) is shared with the next bay and
                // side 3 (corners 3-0) with the previous one. The row's outer ends and sides 0 and
                // 2 take the full U.
                double[] ins = new[] { U, r < n - 1 ? mine : U, U, r > 0 ? mine : U };
                var f = Inset(q, ins);
                // A bay too small to inset ends the method before any entry is written, so the
                // whole row is left out.
                if (f == null || CarParkGeom.Area(f) < 1) return;
                fields.Add(f); insets.Add(ins);
            }
            List<BorderPiece> whole = null;
            // "Own": each bay gets its own closed band, its ring turned to positive signed area
            // first.
            if (units && shared == "Own")
            {
                whole = new List<BorderPiece>();
                foreach (int i in run)
                {
                    var ring = new List<LayPt>(quads[i]);
                    if (CarParkGeom.SignedArea(ring) < 0) ring.Reverse();
                    whole.AddRange(BorderEngine.Lay(ring, ring.Select(_ => true).ToList(), spec, false).Pieces);
                }
            }
            else if (units)
            {
                whole = new List<BorderPiece>();
                // Otherwise the band is laid once, around the largest outline of the merged bays.
                var u = CarParkClip.Union(run.Select(i => quads[i]), 0.5).OrderByDescending(a => CarParkGeom.Area(a.Outer)).FirstOrDefault();
                if (u != null)
                {
                    var ring = CarParkGeom.Clean(u.Outer, 0.5);
                    if (CarParkGeom.SignedArea(ring) < 0) ring.Reverse();
                    whole.AddRange(BorderEngine.Lay(ring, ring.Select(_ => true).ToList(), spec, false).Pieces);
                }
                var c = spec.Course;
                // For "Centred", each shared side also gets an open line. It starts U in from both
                // ends, is shifted U/2 away from the next bay, and is built toward that bay.
                for (int r = 0; r + 1 < n && shared == "Centred"; r++)
                {
                    IList<LayPt> rowq = quads[run[r]];
                    LayPt h0 = rowq[1], h1 = rowq[2];
                    LayPt dir = h1 - h0; double len = dir.Length;
                    // Sides shorter than 2U + 1 cannot hold the shortened line and are skipped.
                    if (len < 2 * U + 1) continue;
                    dir = dir * (1 / len);
                    LayPt perp = new LayPt(-dir.Y, dir.X);
                    int side = (CarParkGeom.Centroid(quads[run[r + 1]]) - h0).Dot(perp) >= 0 ? +1 : -1;
                    LayPt a = h0 + dir * U - perp * (side * U / 2), b = h1 - dir * U - perp * (side * U / 2);
                    whole.AddRange(BorderEngine.Open(new List<LayPt> { a, b }, c.D, c.P, spec.EffMakeUp, side).Pieces);
                }
            }
            for (int r = 0; r < n; r++)
            {
                IList<LayPt> q = quads[run[r]];
                var edge = new BayBandRun
                {
                    Origin = origin,
                    Field = fields[r],
                    Around = true
                };
                // Only "None" bays get band areas (quad minus field) and the field's edge chains
                // here. For other modes Bands and Edges stay unset.
                if (shared == "None")
                {
                    edge.Bands = CarParkClip.Difference(new[] { q }, new[] { fields[r] })
                        .Where(a => a.Outer != null && a.Outer.Count >= 3 && CarParkGeom.Area(a.Outer) > 1)
                        .Select(a => CarParkGeom.Clean(a.Outer, 0.01)).ToList();
                    edge.Edges = Chains(fields[r], insets[r]);
                }
                if (whole != null)
                {
                    double x0, y0, x1, y1;
                    CarParkGeom.Box(q, out x0, out y0, out x1, out y1);
                    edge.Pieces = whole.Where(p => p.Poly != null && p.Poly.Count >= 3
                        && p.Poly.Any(v => v.X > x0 - 1 && v.X < x1 + 1 && v.Y > y0 - 1 && v.Y < y1 + 1)).ToList();
                }
                o[run[r]] = edge;
            }
        }

        /// THE EDGE CHAINS - maximal runs of the field's sides that carry a band. A side with no
        /// inset breaks the ring; with no such side the whole field is one closed chain.
        private static List<List<LayPt>> Chains(List<LayPt> f, double[] d)
        {
            var chains = new List<List<LayPt>>();
            int s0 = -1;
            // A side with an inset of 0.01 or less carries no band. The first such side is where
            // the walk starts.
            for (int i = 0; i < 4; i++) if (d[i] <= 0.01) { s0 = i; break; }
            // With no such side, the chain is the whole field with its first point repeated to
            // close it.
            if (s0 < 0) { var all = new List<LayPt>(f); all.Add(f[0]); chains.Add(all); return chains; }
            List<LayPt> cur = null;
            // Sides are walked once round, starting just after s0, and side i runs f[i] to f[i+1].
            // Example: insets {U,0,U,U} start at side 1 and give one chain f2, f3, f0, f1.
            for (int k = 1; k <= 4; k++)
            {
                int i = (s0 + k) % 4;
                if (d[i] <= 0.01) { if (cur != null) chains.Add(cur); cur = null; continue; }
                if (cur == null) cur = new List<LayPt> { f[i] };
                cur.Add(f[(i + 1) % 4]);
            }
            if (cur != null) chains.Add(cur);
            return chains;
        }

        static List<LayPt> Inset(IList<LayPt> q, double[] d)
        {
            // orient makes the left-hand normal point inward whichever way the quad winds.
            double orient = CarParkGeom.SignedArea(q) >= 0 ? 1 : -1;
            var pt = new LayPt[4]; var dirs = new LayPt[4];
            for (int i = 0; i < 4; i++)
            {
                LayPt dir = q[(i + 1) % 4] - q[i]; double L = dir.Length;
                if (L < 1e-6) return null;
                dir = dir * (1 / L);
                LayPt inward = new LayPt(-dir.Y, dir.X) * orient;
                // pt[i] is a point on side i moved in by d[i]. dirs[i] keeps that side's
                // direction.
                pt[i] = q[i] + inward * d[i]; dirs[i] = dir;
            }
            var res = new List<LayPt>();
            for (int i = 0; i < 4; i++)
            {
                int p = (i + 3) % 4; LayPt x;
                // Corner i of the result is where the offset lines of side i-1 and side i meet, so
                // result side i follows quad side i. Parallel neighbours give null.
                if (!BorderGeom.LineX(pt[p], dirs[p], pt[i], dirs[i], out x)) return null;
                res.Add(x);
            }
            // A result that winds the other way or has no area means the insets crossed over, and
            // null is returned.
            if (!(CarParkGeom.SignedArea(res) * orient > 0)) return null;
            return res;
        }

        /// The largest of the areas, cleaned - null when there is none of any size.
        static List<LayPt> Largest(List<CarParkArea> areas)
        {
            var a = areas == null ? null : areas.Where(x => x.Outer != null && x.Outer.Count >= 3).OrderByDescending(x => CarParkGeom.Area(x.Outer)).FirstOrDefault();
            // Areas under 1 mm² count as none, and the chosen outline is cleaned at 0.01.
            return a != null && CarParkGeom.Area(a.Outer) >= 1 ? CarParkGeom.Clean(a.Outer, 0.01) : null;
        }

        /// THE HEADER - the part of the band's outline that does not lie on the head edge d-c.
        static List<LayPt> InnerEdge(List<LayPt> slice, LayPt d, LayPt c)
        {
            int m = slice.Count;
            // Vertices within 0.05 of segment d-c count as lying on the head edge.
            bool[] edge = slice.Select(v => CarParkGeom.SegDist(v, d, c) < 0.05).ToArray();
            int start = -1;
            // The walk starts at the first off-edge vertex that follows an on-edge one and
            // collects off-edge vertices until the edge is met again. Example: slice [d', c', i1,
            // i0], with the first two on the edge, gives [i1, i0].
            for (int i = 0; i < m; i++)
                if (edge[i] && !edge[(i + 1) % m]) { start = (i + 1) % m; break; }
            // Null comes back when no on-edge vertex is followed by an off-edge one, or when fewer
            // than two vertices are collected.
            if (start < 0) return null;
            var seg = new List<LayPt>();
            for (int k = 0; k < m && !edge[(start + k) % m]; k++) seg.Add(slice[(start + k) % m]);
            return seg.Count >= 2 ? seg : null;
        }

        /// The EXISTING form - one bay's own edging around its layout quad.
        public static CarParkBorderResult Around(IList<LayPt> quad, BorderSpec spec)
        {
            var res = new CarParkBorderResult();
            if (quad == null || quad.Count < 4 || spec == null || spec.Unit == null) { res.Why = "no paving"; return res; }
            // hd is the shorter of sides 0-1 and 3-2, and plan the shorter of sides 1-2 and 0-3. A
            // band of Width on both sides of the smaller must leave more than 1 mm. Example: Width
            // 300 on a 2400 by 4800 bay needs 600 < 2399, which passes.
            double hd = Math.Min(CarParkGeom.Dist(quad[0], quad[1]), CarParkGeom.Dist(quad[3], quad[2]));
            double plan = Math.Min(CarParkGeom.Dist(quad[1], quad[2]), CarParkGeom.Dist(quad[0], quad[3]));
            if (2 * spec.Width >= Math.Min(hd, plan) - 1)
            {
                // A null field keeps Fields at one entry even when the band is refused.
                res.Fields.Add(null);
                res.Why = "the band (" + Math.Round(spec.Width) + " mm) leaves no bay inside it";
                return res;
            }
            var ring = new List<LayPt>(quad);
            // Every side is flagged true for Lay.
            var open = new List<bool>(); foreach (var _ in ring) open.Add(true);
            var r = BorderEngine.Lay(ring, open, spec, false);
            res.Pieces.AddRange(r.Pieces);
            res.RunMm = r.Run;
            // The field is the engine's inner ring when it has at least three points and more than
            // 1 mm² of area, else null.
            res.Fields.Add(r.Inner != null && r.Inner.Count >= 3 && CarParkGeom.Area(r.Inner) > 1
                ? new List<LayPt>(r.Inner) : null);
            foreach (var pc in res.Pieces)
                if (pc.Poly != null && pc.Poly.Count >= 3) res.AreaMm2 += CarParkGeom.Area(pc.Poly);
            return res;
        }
    }
}
