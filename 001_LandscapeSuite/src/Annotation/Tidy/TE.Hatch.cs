/*
 * Answers, for a tidying context, how balloons relate to hatch and plant-cover areas, and groups
 * and runs targets. HInfos builds each area's bounds, thinned rings and size once and caches them
 * on the context. Near indexes those areas in a uniform grid held in static fields, and
 * AreasCrossed and MostCovered go through it before doing exact segment or clipping tests.
 * ClipArea and Cut share static scratch buffers. FindGroups, RunOption and the signature helpers
 * decide which targets are handled together and under which option.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// Hatching and the spatial grid.
namespace LandscapeSuite.Annotation.Tidy {
    internal static partial class TE {
        // ---- hatch / plant coverage ------------------------------------------
        // Spatial grid over the hatch and cover areas, keyed by cell.
        static long HKey(int i, int j) { return ((long)i << 32) ^ (uint)j; }
        /// <summary>
        /// Returns each area whose grid cells touch the query box, each listed once. Candidates can
        /// still miss the box itself, so callers recheck bounds. The grid is rebuilt only when a
        /// different Ctx object is passed in.
        /// </summary>
        static List<HInfo> Near(Ctx c, double x0, double y0, double x1, double y1) {
            var infos = HInfos(c);
            if (!ReferenceEquals(_hatchGridFor, c)) {
                _hatchGridFor = c;
                _hatchGrid = new Dictionary<long, List<HInfo>>();
                double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
                foreach (var h in infos) { minx = Math.Min(minx, h.X0); miny = Math.Min(miny, h.Y0); maxx = Math.Max(maxx, h.X1); maxy = Math.Max(maxy, h.Y1); }
                // The cell size is the larger of eight times the larger of c.HW and c.HH, and
                // 1/256 of the widest span of all area bounds, never below 1e-6. For example, a
                // span of 5120 with HW 2 and HH 3 gives max(24, 20) = 24.
                _hatchCell = Math.Max(Math.Max(1e-6, 8.0 * Math.Max(c.HW, c.HH)), infos.Count > 0 ? Math.Max(maxx - minx, maxy - miny) / 256.0 : 1e-6);
                foreach (var h in infos)
                    for (int i = (int)Math.Floor(h.X0 / _hatchCell); i <= (int)Math.Floor(h.X1 / _hatchCell); i++)
                        for (int j = (int)Math.Floor(h.Y0 / _hatchCell); j <= (int)Math.Floor(h.Y1 / _hatchCell); j++) {
                            // An area goes into every cell its bounding box touches, so a large
                            // area sits in many cells.
                            List<HInfo> l; if (!_hatchGrid.TryGetValue(HKey(i, j), out l)) { l = new List<HInfo>(); _hatchGrid[HKey(i, j)] = l; } l.Add(h);
                        }
            }
            // An area found in several cells is added to the result once, through the seen set.
            var res = new List<HInfo>(); var seen = new HashSet<HInfo>();
            for (int i = (int)Math.Floor(x0 / _hatchCell); i <= (int)Math.Floor(x1 / _hatchCell); i++)
                for (int j = (int)Math.Floor(y0 / _hatchCell); j <= (int)Math.Floor(y1 / _hatchCell); j++) {
                    List<HInfo> l = null;
                    if (_hatchGrid.TryGetValue(HKey(i, j), out l)) foreach (var h in l) if (seen.Add(h)) res.Add(h);
                }
            return res;
        }
        /// <summary>
        /// Hatches get a null Inside, while covers carry their id set. Bounds come from the first
        /// ring only. Areas of 1e-12 or less are dropped, and the list is cached on c.HInfos for
        /// later calls.
        /// </summary>
        static List<HInfo> HInfos(Ctx c) {
            if (c.HInfos != null) return c.HInfos;
            var hs = new List<HInfo>();
            var all = new List<KeyValuePair<TidyHatch, HashSet<string>>>();
            foreach (var hat in c.Hatches ?? new List<TidyHatch>()) all.Add(new KeyValuePair<TidyHatch, HashSet<string>>(hat, null));
            if (c.Covers != null) all.AddRange(c.Covers);
            foreach (var kv in all) { var hat = kv.Key; if (hat == null || hat.Rings == null || hat.Rings.Count == 0) continue;
                var h = new HInfo { Id = hat.Id ?? "", Rings = hat.Rings, Inside = kv.Value, X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue };
                foreach (var p in hat.Rings[0]) { h.X0 = Math.Min(h.X0, p.X); h.Y0 = Math.Min(h.Y0, p.Y); h.X1 = Math.Max(h.X1, p.X); h.Y1 = Math.Max(h.Y1, p.Y); }
                h.Area = G.RingsArea(hat.Rings);
                // The thinning tolerance is 2% of the larger of c.HW and c.HH.
                double tol = 0.02 * Math.Max(c.HW, c.HH);
                h.Thin = hat.Rings.ConvertAll(r => ThinRing(r, tol));
                if (h.Area > 1e-12) hs.Add(h); }
            c.HInfos = hs; return hs;
        }
        // How many hatch or plant areas the segment a..b crosses; own moved block excepted.
        internal static int AreasCrossed(Ctx c, Pt a, Pt b, string tagId) {
            if (HInfos(c).Count == 0) return 0;
            double x0 = Math.Min(a.X, b.X), y0 = Math.Min(a.Y, b.Y), x1 = Math.Max(a.X, b.X), y1 = Math.Max(a.Y, b.Y);
            int n = 0;
            foreach (var h in Near(c, x0, y0, x1, y1)) {
                // This exact bounds test is needed because grid cells are coarser than the
                // segment's box.
                if (h.X1 < x0 || h.X0 > x1 || h.Y1 < y0 || h.Y0 > y1) continue;
                // A tag's own areas and every cover (Inside not null) are never counted as
                // crossed.
                if (OwnArea(h.Id, tagId) || h.Inside != null) continue;
                var rings = h.Thin ?? h.Rings;
                // Only the outer ring is tested, using its thinned copy when there is one.
                if (rings.Count > 0 && G.SegHitsPoly(a, b, rings[0])) n++;
            }
            return n;
        }
        /// <summary>
        /// Tag "B7/2" belongs to hatch "B7", while "B70" does not, because of the "/" separator. An
        /// empty id on either side never matches.
        /// </summary>
        static bool OwnArea(string hatchId, string tagId) {
            if (string.IsNullOrEmpty(hatchId) || string.IsNullOrEmpty(tagId)) return false;
            return tagId == hatchId || tagId.StartsWith(hatchId + "/", StringComparison.Ordinal);
        }
        // The largest share (0..1) of one plant or hatch area that a balloon's box covers.
        internal static double MostCovered(Ctx c, Bub fp, string tagId) {
            // Ticks and call counts go into PfCover and PfCoverN even if the inner call throws.
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp(); try { return MostCovered0(c, fp, tagId); } finally { PfCover += System.Diagnostics.Stopwatch.GetTimestamp() - t0; PfCoverN++; }
        }
        static double MostCovered0(Ctx c, Bub fp, string tagId) {
            if (HInfos(c).Count == 0) return 0;
            double fxa, fya, fxb, fyb; fp.Box(out fxa, out fya, out fxb, out fyb);
            var near = Near(c, fxa, fya, fxb, fyb);
            double best = 0, fa = (fxb - fxa) * (fyb - fya);
            foreach (var h in near) {
                if (h.X1 < fxa || h.X0 > fxb || h.Y1 < fya || h.Y0 > fyb) continue;
                if (OwnArea(h.Id, tagId)) continue;
                // A cover is skipped for balloons listed in its Inside set.
                if (h.Inside != null && tagId != null && h.Inside.Contains(tagId)) continue;
                // Clipping can never keep more than the box area, so fa/h.Area bounds the
                // coverage. With a box of 4, an area of 20 and a best of 0.3, the bound is 0.2 and
                // the clip is skipped.
                if (fa / h.Area <= best) continue;
                var rings = h.Thin ?? h.Rings;
                double keptBox = 0;
                // The outer ring's clipped area counts positive and each hole's counts negative.
                // The total is floored at zero below.
                for (int ri = 0; ri < rings.Count; ri++) { double kk = ClipArea(rings[ri], fxa, fya, fxb, fyb); keptBox += ri == 0 ? kk : -kk; }
                double cov = Math.Max(0.0, keptBox) / h.Area;
                if (cov > best) best = cov;
            }
            return best;
        }
        // Sutherland-Hodgman clip of a ring against an axis box; returns the area of the result.
        // Reused arrays so the per-candidate work allocates little.
        static double ClipArea(Pt[] ring, double x0, double y0, double x1, double y1) {
            // Rings with fewer than three points enclose nothing and give 0.
            int n = ring == null ? 0 : ring.Length; if (n < 3) return 0;
            int cap = 2 * n + 8;
            // The buffers are reused across calls and only regrown when a ring needs more room
            // than they have.
            if (_ax == null || _ax.Length < cap) { _ax = new double[cap * 2]; _ay = new double[cap * 2]; _bx = new double[cap * 2]; _by = new double[cap * 2]; }
            for (int i = 0; i < n; i++) { _ax[i] = ring[i].X; _ay[i] = ring[i].Y; }
            // The four passes keep x ≥ x0, x ≤ x1, y ≥ y0 and y ≤ y1 in turn, swapping buffer
            // pairs, so the result ends in _ax and _ay.
            int m = Cut(_ax, _ay, n, _bx, _by, 0, x0); m = Cut(_bx, _by, m, _ax, _ay, 1, x1);
            m = Cut(_ax, _ay, m, _bx, _by, 2, y0); m = Cut(_bx, _by, m, _ax, _ay, 3, y1);
            if (m < 3) return 0;
            double s = 0;
            // The shoelace sum over the clipped polygon gives twice its signed area.
            for (int i = 0; i < m; i++) { int j = i + 1 == m ? 0 : i + 1; s += _ax[i] * _ay[j] - _ax[j] * _ay[i]; }
            return Math.Abs(s) / 2.0;
        }
        /// <summary>
        /// kind 0 to 3 picks the half-plane: left, right, bottom or top edge. An inside vertex is
        /// kept, and a crossing point is added where an edge changes side. If the output buffer is
        /// too small, 0 is returned.
        /// </summary>
        static int Cut(double[] px, double[] py, int n, double[] ox, double[] oy, int kind, double v) {
            int m = 0; if (n == 0) return 0; if (ox.Length < 2 * n + 8) return 0;
            for (int i = 0; i < n; i++) {
                int j = i + 1 == n ? 0 : i + 1; double ax = px[i], ay = py[i], bx = px[j], by = py[j];
                bool inA = kind == 0 ? ax >= v : kind == 1 ? ax <= v : kind == 2 ? ay >= v : ay <= v;
                bool inB = kind == 0 ? bx >= v : kind == 1 ? bx <= v : kind == 2 ? by >= v : by <= v;
                if (inA) { ox[m] = ax; oy[m] = ay; m++; }
                // The ends lie on opposite sides of v, so the divisor is nonzero. For example,
                // (0,0) to (4,0) with kind 0 and v = 2 gives f = 0.5 and adds (2,0).
                if (inA != inB) { double f = kind < 2 ? (v - ax) / (bx - ax) : (v - ay) / (by - ay); ox[m] = ax + (bx - ax) * f; oy[m] = ay + (by - ay) * f; m++; }
            }
            return m;
        }
        // A copy of a ring with the vertices that lie within tol of the simplified outline dropped
        // (rings of up to 8 points, or tol not positive, stay as they are; too few kept points
        // returns the original).
        internal static Pt[] ThinRing(Pt[] r, double tol) {
            // The ring is simplified recursively on a stack. It seeds with vertex 0 and the vertex
            // farthest from it. The second arc ends at index n, which b % n wraps back to vertex
            // 0.
            int n = r == null ? 0 : r.Length; if (n <= 8 || tol <= 0) return r;
            var k = new bool[n]; k[0] = true; int far = 0; double far2 = -1;
            for (int i = 1; i < n; i++) { double dx = r[i].X - r[0].X, dy = r[i].Y - r[0].Y, d2 = dx * dx + dy * dy; if (d2 > far2) { far2 = d2; far = i; } }
            k[far] = true;
            var st = new Stack<int[]>(); st.Push(new[] { 0, far }); st.Push(new[] { far, n });
            while (st.Count > 0) {
                var sg = st.Pop(); int a = sg[0], b = sg[1]; if (b - a < 2) continue;
                // Starting maxd at tol means only a vertex farther than tol from the chord is
                // kept.
                Pt p = r[a], q = r[b % n]; int idx = -1; double maxd = tol;
                for (int i = a + 1; i < b; i++) { double d = G.SegDist(r[i].X, r[i].Y, p, q); if (d > maxd) { maxd = d; idx = i; } }
                if (idx < 0) continue; k[idx] = true; st.Push(new[] { a, idx }); st.Push(new[] { idx, b });
            }
            var o = new List<Pt>();
            for (int i = 0; i < n; i++) if (k[i]) o.Add(r[i]);
            // If fewer than three vertices survive, the original ring is returned so no polygon
            // collapses.
            if (o.Count < 3) return r;
            return o.ToArray();
        }
        // ---- grouping, running ------------------------------------------------
        static TidyOptions With(TidyOptions o, bool? group = null, bool? stack = null) {
            // The options are copied so the caller's object is untouched, and only the flags
            // actually passed are overridden.
            var r = o.Copy(); if (group != null) r.Group = group.Value; if (stack != null) r.Stack = stack.Value;
            return r;
        }
        // Distance from a point to the drawing box edge or the nearest keep-off area, zero inside one.
        static double EdgeDist(Ctx c, double x, double y) {
            // The distance to the drawing box is negative outside it. A point inside a keep-off
            // polygon scores zero.
            var b = c.B; double d = Math.Min(Math.Min(x - b.X0, b.X1 - x), Math.Min(y - b.Y0, b.Y1 - y));
            foreach (var p in c.KeepOff) d = Math.Min(d, (G.PointInPoly(x, y, p) ? 0.0 : G.PolyDist(x, y, p)));
            return d;
        }
        // Groups: each curve, then each row, then each bed, cluster, edge or lone group of the rest,
        // then every target that is not a block on its own.
        static List<Grp> FindGroups(Ctx c, List<Tgt> list) {
            // The used set stops a target from joining more than one curve, row or linked group.
            var gs = new List<Grp>(); var used = new HashSet<Tgt>();
            foreach (var cur in FindCurves(c, list)) { gs.Add(new Grp { Kind = "curve", Targets = cur }); foreach (var t in cur) used.Add(t); }
            foreach (var ro in FindRows(c, list.FindAll(t => !used.Contains(t))))
            { gs.Add(new Grp { Kind = "row", Targets = ro.Members }); foreach (var t in ro.Members) used.Add(t); }
            var rest = list.FindAll(t => !used.Contains(t));
            double link = Math.Max(c.D, 1.0 * c.M);
            // Targets join a component when their balloon gap is within the larger of c.D and c.M.
            foreach (var comp in LinkComponents(rest, (a, b) => G.GapBub(Bub.Of(a), Bub.Of(b)) <= link))
            {
                string k = comp.Count == 1 ? "lone" : "cluster";
                // Three or more targets make a bed whenever any hatch has rings. Otherwise, at
                // least half text or entity types makes an edge, so a single such target becomes
                // "edge" rather than "lone".
                if (comp.Count >= 3 && c.Hatches != null && c.Hatches.Exists(h => h != null && h.Rings != null && h.Rings.Count > 0)) k = "bed";
                else if (comp.FindAll(t => t.Type == "Acad-Mtext" || t.Type == "Acad-Entity").Count >= 0.5 * comp.Count) k = "edge";
                gs.Add(new Grp { Kind = k, Targets = comp });
            }
            // Every non-block target also gets a one-target group of its own, so it can appear in
            // two groups.
            foreach (var t in list) if (t.Kind != "block") gs.Add(new Grp { Kind = t.Kind == "area" ? "area" : "cluster", Targets = new List<Tgt> { t } });
            return gs;
        }
        static void RunOption(Ctx c, List<Tgt> targets, Opt opt) {
            var sel = targets;
            if (opt.E) {
                // With E set, targets are first merged by GroupSame, and their wire segments are
                // registered as lines before the option runs.
                sel = GroupSame(c, targets);
                // each target's wire is added as a line
                foreach (var t in sel) if (t.Wire != null) foreach (var w in t.Wire) AddLine(c, w, t.Id, true);
            }
            ByKey(opt.Key).Run(c, sel);
        }
        /// <summary>
        /// A null on either side never matches.
        /// </summary>
        static bool SameOpt(Opt a, Opt b) { return a != null && b != null && a.Key == b.Key && a.E == b.E; }
        static string OptName(Opt o) { return o.Key + (o.E ? "+E" : ""); }
        static string GroupSig(Grp g) {
            // The ids are sorted so the same target set yields the same signature in any order.
            var s = g.Targets.ConvertAll(t => t.Id); s.Sort(StringComparer.Ordinal); return string.Join(",", s.ToArray());
        }
    }
}
