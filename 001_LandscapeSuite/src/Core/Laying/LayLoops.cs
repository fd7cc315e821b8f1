/*
 * Simplifies open or closed point loops to a tolerance given in screen pixels, and turns sets of
 * loops into filled convex pieces that fit a vertex budget. Simplification keeps sharp corners as
 * anchors, runs an iterative Douglas–Peucker between them, and retries at smaller tolerances when
 * the result would cross itself; results are memoized per list instance and tolerance. Filling
 * ranks loops by nesting depth, bridges holes into their enclosing outline, ear-clips that single
 * ring into triangles, and greedily merges the triangles back into convex polygons. Tint drives
 * both, coarsening the tolerance until the filled pieces fit the budget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    public static class LayLoops
    {
        /// <summary>
        /// SharpDeg is the turn angle, in degrees, at or above which a vertex becomes a fixed
        /// anchor; TolPx is the starting tolerance in pixels, scaled to world units by unitsPerPx.
        /// </summary>
        public const double SharpDeg = 45.0, TolPx = 1.0;

        public static IList<LayPt> Keep(IList<LayPt> l, int maxPts, double unitsPerPx, bool closed = true)
        {
            // Lists with at most max(3, maxPts) points come back as the same instance, so maxPts
            // below 3 still leaves triangles untouched.
            if (l == null || l.Count <= Math.Max(3, maxPts) || unitsPerPx <= 0) return l;
            double tol = TolPx * unitsPerPx;
            IList<LayPt> kept = l;
            // Tolerance doubles on each try, e.g. unitsPerPx 0.5 gives 0.5, 1, 2 … up to 1024
            // units; if no try gets under maxPts, the last and coarsest result is returned anyway.
            for (int k = 0; k < 12; k++)
            {
                kept = SimplifyCached(l, tol, closed);
                if (kept.Count <= maxPts) break;
                tol *= 2;
            }
            return kept;
        }

        /// <summary>
        /// Memoizes Simplify per list instance through a ConditionalWeakTable, so cached results
        /// live only as long as the source list object.
        /// </summary>
        static IList<LayPt> SimplifyCached(IList<LayPt> l, double tol, bool closed)
        {
            // The key packs the rounded log of the tolerance with the closed flag in the low bit,
            // e.g. tol 1 closed gives 0*2+1 = 1 and tol 2 gives round(69.3)=69, so 139; tolerances
            // within about 0.5% of each other share a key.
            long tkey = (long)Math.Round(Math.Log(tol) * 100) * 2 + (closed ? 1 : 0);
            Memo memo;
            lock (_memo)
            {
                memo = _memo.GetOrCreateValue(l);
                IList<LayPt> found;
                if (memo.ByTol.TryGetValue(tkey, out found)) return found;
            }
            var kept = Simplify(l, tol, closed);
            // Once a list has more than 32 cached tolerances the whole dictionary is dropped
            // rather than evicting single entries.
            lock (_memo) { if (memo.ByTol.Count > 32) memo.ByTol.Clear(); memo.ByTol[tkey] = kept; }
            return kept;
        }

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IList<LayPt>, Memo> _memo =
            new System.Runtime.CompilerServices.ConditionalWeakTable<IList<LayPt>, Memo>();
        sealed class Memo { public readonly Dictionary<long, IList<LayPt>> ByTol = new Dictionary<long, IList<LayPt>>(); }

        /// <summary>
        /// Returns the input instance for fewer than 4 points or a non-positive tolerance.
        /// </summary>
        public static IList<LayPt> Simplify(IList<LayPt> l, double tol, bool closed)
        {
            int n = l == null ? 0 : l.Count;
            if (n < 4 || tol <= 0) return l;
            // An input that already crosses itself cannot be kept crossing-free, so one pass at
            // full tolerance is taken as is.
            if (SelfCrosses(l, closed)) return Dp(l, tol, closed);
            for (int attempt = 0; attempt < 5; attempt++)
            {
                var k = Dp(l, tol, closed);
                // Each retry halves the tolerance, so after 5 failures the smallest tried is
                // tol/16 and the original list is returned.
                if (k.Count >= (closed ? 3 : 2) && !SelfCrosses(k, closed)) return k;
                tol /= 2;
            }
            return l;
        }

        /// <summary>
        /// Douglas–Peucker over spans between anchor vertices: open loops anchor both ends and
        /// every sharp interior corner, closed loops anchor every sharp vertex.
        /// </summary>
        static List<LayPt> Dp(IList<LayPt> l, double tol, bool closed)
        {
            int n = l.Count;
            var keep = new bool[n];
            var anchors = new List<int>();
            for (int i = 0; i < n; i++)
                if ((!closed && (i == 0 || i == n - 1)) || ((closed || (i > 0 && i < n - 1)) && Sharp(l, i, closed)))
                    anchors.Add(i);
            // A smooth closed loop with under two anchors is split at vertex 0 and the vertex
            // farthest from it, so each of the two spans has a usable chord.
            if (closed && anchors.Count < 2)
            {
                int far = 0; double best = -1;
                for (int i = 1; i < n; i++) { double d = (l[i] - l[0]).Length; if (d > best) { best = d; far = i; } }
                anchors = new List<int> { 0, far };
                // All points coincide with the first, so there is nothing to simplify and a copy
                // is returned.
                if (best <= 0) return new List<LayPt>(l);
            }
            anchors = anchors.Distinct().OrderBy(i => i).ToList();
            foreach (var a in anchors) keep[a] = true;
            int m = anchors.Count;
            // Closed loops get one extra span wrapping from the last anchor back to the first.
            int spans = closed ? m : m - 1;
            for (int s = 0; s < spans; s++)
                Chain(l, anchors[s], anchors[(s + 1) % m], tol, keep);
            var o = new List<LayPt>();
            for (int i = 0; i < n; i++) if (keep[i]) o.Add(l[i]);
            return o;
        }

        /// <summary>
        /// Iterative Douglas–Peucker over the index span a→b walked forward modulo n, with lo and
        /// hi held as offsets from a; kept indices are written into the shared keep array.
        /// </summary>
        static void Chain(IList<LayPt> l, int a, int b, double tol, bool[] keep)
        {
            int n = l.Count;
            // Example: n=8, a=5, b=2 gives len 5, covering indices 5,6,7,0,1; equal anchors mean
            // the whole loop, and offset n maps back to a.
            int len = (b - a + n) % n; if (len == 0) len = n;
            var stack = new Stack<KeyValuePair<int, int>>();
            stack.Push(new KeyValuePair<int, int>(0, len));
            while (stack.Count > 0)
            {
                var sp = stack.Pop();
                int lo = sp.Key, hi = sp.Value;
                // A span with no interior point needs no split.
                if (hi - lo < 2) continue;
                var A = l[(a + lo) % n]; var B = l[(a + hi) % n];
                double best = -1; int bi = -1;
                for (int i = lo + 1; i < hi; i++)
                {
                    double d = SegDist(l[(a + i) % n], A, B);
                    if (d > best) { best = d; bi = i; }
                }
                if (best > tol)
                {
                    keep[(a + bi) % n] = true;
                    stack.Push(new KeyValuePair<int, int>(lo, bi));
                    stack.Push(new KeyValuePair<int, int>(bi, hi));
                }
            }
        }

        /// <summary>
        /// Measures the turn between the incoming and outgoing edges, e.g. a straight run is 0° and
        /// a right-angle corner 90°, which counts as sharp.
        /// </summary>
        static bool Sharp(IList<LayPt> l, int i, bool closed)
        {
            int n = l.Count;
            if (!closed) { if (i == 0 || i == n - 1) return true; }
            var p = l[(i - 1 + n) % n]; var c = l[i]; var x = l[(i + 1) % n];
            var a = c - p; var b = x - c;
            double la = a.Length, lb = b.Length;
            // A zero-length neighbouring edge gives no direction, so the vertex is not treated as
            // sharp.
            if (la < 1e-12 || lb < 1e-12) return false;
            // The cosine is clamped to [-1, 1] because rounding can push it just outside and make
            // Acos return NaN.
            double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, a.Dot(b) / (la * lb)))) * 180.0 / Math.PI;
            return ang >= SharpDeg;
        }

        /// <summary>
        /// Tests for a proper crossing between non-adjacent edges using a uniform grid over the
        /// bounding box, so each edge is compared only with earlier edges sharing a cell.
        /// </summary>
        public static bool SelfCrosses(IList<LayPt> l, bool closed)
        {
            int n = l == null ? 0 : l.Count; if (n < 4) return false;
            int m = closed ? n : n - 1;
            double x0, y0, x1, y1;
            LayMath.Bounds(l, out x0, out y0, out x1, out y1);
            // Roughly √m cells per side, e.g. 10 edges give a 3×3 grid; cell sizes have a floor so
            // flat or point-like boxes don't divide by zero.
            int G = Math.Max(1, (int)Math.Sqrt(m));
            double cw = Math.Max((x1 - x0) / G, 1e-12), ch = Math.Max((y1 - y0) / G, 1e-12);
            var grid = new Dictionary<long, List<int>>();
            for (int i = 0; i < m; i++)
            {
                var a = l[i]; var b = l[(i + 1) % n];
                int cx0 = Cell(Math.Min(a.X, b.X), x0, cw, G), cx1 = Cell(Math.Max(a.X, b.X), x0, cw, G);
                int cy0 = Cell(Math.Min(a.Y, b.Y), y0, ch, G), cy1 = Cell(Math.Max(a.Y, b.Y), y0, ch, G);
                for (int cx = cx0; cx <= cx1; cx++)
                    for (int cy = cy0; cy <= cy1; cy++)
                    {
                        // Combines the two cell indices into one dictionary key.
                        long k = cx * 100003L + cy;
                        List<int> cand;
                        if (!grid.TryGetValue(k, out cand)) grid[k] = cand = new List<int>();
                        // The edge is compared before it is added to the cell, so each pair is
                        // tested from the later edge's side.
                        foreach (int j in cand)
                            if (!Adjacent(i, j, m, closed) && Cross(a, b, l[j], l[(j + 1) % n])) return true;
                        cand.Add(i);
                    }
            }
            return false;
        }

        /// <summary>
        /// Clamps into 0..g, which is g+1 indices since the box's maximum coordinate maps exactly
        /// to g.
        /// </summary>
        static int Cell(double v, double v0, double c, int g) { return Math.Max(0, Math.Min(g, (int)((v - v0) / c))); }
        static bool Adjacent(int i, int j, int m, bool closed)
        {
            // Neighbouring edges share an endpoint and would touch, so they are excluded; for
            // closed loops the last and first edges are neighbours too.
            return Math.Abs(i - j) <= 1 || (closed && ((i == 0 && j == m - 1) || (j == 0 && i == m - 1)));
        }

        /// <summary>
        /// Only strict crossings count: touching endpoints or collinear overlaps give a zero cross
        /// product and return false.
        /// </summary>
        static bool Cross(LayPt a, LayPt b, LayPt c, LayPt d)
        {
            double d1 = (b - a).Cross(c - a), d2 = (b - a).Cross(d - a);
            double d3 = (d - c).Cross(a - c), d4 = (d - c).Cross(b - c);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        static double SegDist(LayPt p, LayPt a, LayPt b)
        {
            var ab = b - a;
            // Projects p onto the segment with t clamped to [0, 1]; a near-zero-length segment
            // measures distance to a.
            double t = ab.Dot(ab) <= 1e-24 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(ab) / ab.Dot(ab)));
            return (a + ab * t - p).Length;
        }

        /// <summary>
        /// One-sided worst distance: for each truth point the nearest kept edge is found and the
        /// largest such distance returned; empty truth gives 0.
        /// </summary>
        public static double FarthestFrom(IList<LayPt> truth, IList<LayPt> kept, bool closed = true)
        {
            double w = 0; int m = closed ? kept.Count : kept.Count - 1;
            foreach (var p in truth)
            {
                double d = double.MaxValue;
                for (int i = 0; i < m; i++) d = Math.Min(d, SegDist(p, kept[i], kept[(i + 1) % kept.Count]));
                w = Math.Max(w, d);
            }
            return w;
        }

        /// <summary>
        /// Builds filled convex pieces for a set of loops, treating loops at even nesting depth as
        /// solid and odd depth as holes.
        /// </summary>
        public static List<LayPt[]> Fill(IList<IList<LayPt>> loops)
        {
            var pieces = new List<LayPt[]>();
            // Loops with fewer than 3 points or near-zero area are dropped before and after
            // removing duplicate points.
            var polys = (loops ?? new List<IList<LayPt>>())
                .Where(l => l != null && l.Count >= 3 && Math.Abs(LayMath.Area(l)) > 1e-18)
                .Select(Clean).Where(l => l.Count >= 3).ToList();
            if (polys.Count == 0) return pieces;

            int n = polys.Count;
            var depth = new int[n];
            // Depth counts how many other loops contain this loop's first vertex, e.g. outline 0,
            // hole 1, island in the hole 2.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    if (j != i && LayMath.Inside(polys[j], polys[i][0])) depth[i]++;
            var af = polys.Select(l => Math.Abs(LayMath.Area(l))).ToArray();

            for (int i = 0; i < n; i++)
            {
                // Odd depth marks a hole; holes are only used while processing their enclosing
                // outline.
                if ((depth[i] & 1) != 0) continue;
                var outer = Ccw(polys[i], true);
                var holes = new List<List<LayPt>>();
                for (int j = 0; j < n; j++)
                {
                    // A candidate hole is one level deeper and must lie inside this outline.
                    if (depth[j] != depth[i] + 1) continue;
                    if (!LayMath.Inside(polys[i], polys[j][0])) continue;
                    bool immediate = true;
                    // A smaller same-depth outline that also contains the hole claims it instead,
                    // so each hole goes to its tightest enclosing outline.
                    for (int k = 0; k < n && immediate; k++)
                        if (k != i && (depth[k] & 1) == 0 && depth[k] == depth[i] && af[k] < af[i]
                            && LayMath.Inside(polys[k], polys[j][0])) immediate = false;
                    if (immediate) holes.Add(Ccw(polys[j], false));
                }
                List<LayPt> ring;
                // If bridging throws, the outline is filled without its holes.
                try { ring = Bridge(outer, holes); } catch { ring = outer; }
                pieces.AddRange(Convex(EarClip(ring)));
            }
            return pieces;
        }

        /// <summary>
        /// Removes consecutive duplicates and trailing points equal to the first, leaving no
        /// closing repeat.
        /// </summary>
        static List<LayPt> Clean(IList<LayPt> l)
        {
            var r = new List<LayPt>(l.Count);
            foreach (var p in l) if (r.Count == 0 || (p - r[r.Count - 1]).Length > 1e-12) r.Add(p);
            while (r.Count > 1 && (r[0] - r[r.Count - 1]).Length <= 1e-12) r.RemoveAt(r.Count - 1);
            return r;
        }

        static List<LayPt> Ccw(IList<LayPt> l, bool ccw)
        {
            var r = new List<LayPt>(l);
            // Positive signed area is treated as counter-clockwise; outlines are made
            // counter-clockwise and holes clockwise before bridging.
            if ((LayMath.Area(r) > 0) != ccw) r.Reverse();
            return r;
        }

        /// <summary>
        /// Joins holes into the outline by zero-width bridges, so ear clipping sees one simple
        /// ring; holes with the largest maximum X are handled first.
        /// </summary>
        static List<LayPt> Bridge(List<LayPt> outer, List<List<LayPt>> holes)
        {
            var ring = new List<LayPt>(outer);
            foreach (var h in holes.OrderByDescending(h => h.Max(p => p.X)))
            {
                // The bridge starts at the hole's rightmost vertex, with ties going to the higher
                // Y.
                int mi = 0;
                for (int i = 1; i < h.Count; i++)
                    if (h[i].X > h[mi].X || (h[i].X == h[mi].X && h[i].Y > h[mi].Y)) mi = i;
                var M = h[mi];
                double best = double.MaxValue; int edge = -1; LayPt hit = M;
                // Casts a ray in +X from M and finds the nearest ring edge it hits; an edge lying
                // on one side of the ray counts only if its vertex A sits exactly on the ray.
                for (int i = 0; i < ring.Count; i++)
                {
                    var A = ring[i]; var B = ring[(i + 1) % ring.Count];
                    if ((A.Y > M.Y) == (B.Y > M.Y)) { if (A.Y == M.Y && A.X >= M.X && A.X - M.X < best) { best = A.X - M.X; edge = i; hit = A; } continue; }
                    double t = (M.Y - A.Y) / (B.Y - A.Y); double x = A.X + t * (B.X - A.X);
                    if (x < M.X || x - M.X >= best) continue;
                    best = x - M.X; edge = i; hit = new LayPt(x, M.Y);
                }
                // With nothing hit, the hole is appended unbridged.
                if (edge < 0) { ring.AddRange(h); continue; }

                var e0 = ring[edge]; var e1 = ring[(edge + 1) % ring.Count];
                // The bridge target is the hit vertex itself, or else the hit edge's endpoint with
                // the larger X.
                int pick = (hit - e0).Length < 1e-12 ? edge : (hit - e1).Length < 1e-12 ? (edge + 1) % ring.Count
                         : e0.X > e1.X ? edge : (edge + 1) % ring.Count;
                var P = ring[pick];

                // When the hit is inside an edge, a reflex ring vertex inside triangle M-hit-P
                // could block the bridge, so such a vertex is taken instead, preferring the
                // smallest angle from the ray and then the shortest distance.
                if ((hit - P).Length > 1e-12)
                {
                    double bestA = double.MaxValue, bestL = double.MaxValue;
                    var tri = new[] { M, hit, P };
                    for (int i = 0; i < ring.Count; i++)
                    {
                        if (i == pick) continue;
                        var a = ring[(i - 1 + ring.Count) % ring.Count]; var b = ring[i]; var c = ring[(i + 1) % ring.Count];
                        // Only right turns, the reflex vertices of a counter-clockwise ring, are
                        // candidates.
                        if ((b - a).Cross(c - b) >= 0) continue;
                        if (!InTri(b, tri[0], tri[1], tri[2])) continue;
                        var v = b - M; double len = v.Length;
                        if (len < 1e-12) continue;
                        double ang = Math.Atan2(Math.Abs(v.Y), v.X);
                        if (ang < bestA - 1e-12 || (Math.Abs(ang - bestA) <= 1e-12 && len < bestL)) { bestA = ang; bestL = len; pick = i; }
                    }
                }

                // Splices ring up to pick, the full hole from M back to M, then pick again, so
                // both bridge endpoints appear twice.
                var merged = new List<LayPt>(ring.Count + h.Count + 2);
                for (int i = 0; i <= pick; i++) merged.Add(ring[i]);
                for (int i = 0; i <= h.Count; i++) merged.Add(h[(mi + i) % h.Count]);
                merged.Add(ring[pick]);
                for (int i = pick + 1; i < ring.Count; i++) merged.Add(ring[i]);
                ring = merged;
            }
            return ring;
        }

        /// <summary>
        /// Inclusive point-in-triangle that works for either winding: inside unless signs of the
        /// edge tests disagree beyond a tiny tolerance.
        /// </summary>
        static bool InTri(LayPt p, LayPt a, LayPt b, LayPt c)
        {
            double d1 = (b - a).Cross(p - a), d2 = (c - b).Cross(p - b), d3 = (a - c).Cross(p - c);
            bool neg = d1 < -1e-15 || d2 < -1e-15 || d3 < -1e-15;
            bool pos = d1 > 1e-15 || d2 > 1e-15 || d3 > 1e-15;
            return !(neg && pos);
        }

        /// <summary>
        /// Ear clipping over a working copy, expecting counter-clockwise input; each cut removes
        /// one vertex and rescans from the start.
        /// </summary>
        public static List<LayPt[]> EarClip(IList<LayPt> polygon)
        {
            var tris = new List<LayPt[]>();
            var w = new List<LayPt>(polygon);
            if (w.Count < 3) return tris;
            int safety = 0;
            while (w.Count > 3 && safety++ < 100000)
            {
                int n = w.Count; bool cut = false;
                var reflex = new List<int>();
                // Right turns and straight runs are collected as reflex; only they can lie inside
                // a candidate ear.
                for (int i = 0; i < n; i++)
                    if ((w[i] - w[(i - 1 + n) % n]).Cross(w[(i + 1) % n] - w[i]) <= 0) reflex.Add(i);
                for (int i = 0; i < n && !cut; i++)
                {
                    var a = w[(i - 1 + n) % n]; var b = w[i]; var c = w[(i + 1) % n];
                    // Ears must be strictly convex corners.
                    if ((b - a).Cross(c - b) <= 1e-18) continue;
                    bool blocked = false;
                    foreach (var r in reflex)
                    {
                        if (r == i || r == (i - 1 + n) % n || r == (i + 1) % n) continue;
                        var p = w[r];
                        // Copies of the ear's own corners, such as duplicated bridge vertices,
                        // don't block it.
                        if (Same(p, a) || Same(p, b) || Same(p, c)) continue;
                        if (InTriStrict(p, a, b, c)) { blocked = true; break; }
                    }
                    if (blocked) continue;
                    tris.Add(new[] { a, b, c });
                    w.RemoveAt(i);
                    cut = true;
                }
                // With no ear found, a collinear or duplicate vertex is removed and clipping
                // retried; failing that, the rest is fanned from w[0], keeping only
                // counter-clockwise triangles.
                if (!cut)
                {
                    int deg = -1;
                    for (int i2 = 0; i2 < n && deg < 0; i2++)
                        if (Math.Abs((w[i2] - w[(i2 - 1 + n) % n]).Cross(w[(i2 + 1) % n] - w[i2])) <= 1e-18) deg = i2;
                    if (deg >= 0) { w.RemoveAt(deg); continue; }
                    for (int i = 1; i + 1 < w.Count; i++)
                        if ((w[i] - w[0]).Cross(w[i + 1] - w[0]) > 0) tris.Add(new[] { w[0], w[i], w[i + 1] });
                    return tris;
                }
            }
            // The last triangle is kept only if counter-clockwise; if the safety limit stops the
            // loop early, leftover vertices add no triangles.
            if (w.Count == 3 && (w[1] - w[0]).Cross(w[2] - w[0]) > 0) tris.Add(new[] { w[0], w[1], w[2] });
            return tris;
        }

        static bool Same(LayPt a, LayPt b) { return Math.Abs(a.X - b.X) <= 1e-12 && Math.Abs(a.Y - b.Y) <= 1e-12; }
        /// <summary>
        /// Boundary-inclusive containment for a counter-clockwise triangle.
        /// </summary>
        static bool InTriStrict(LayPt p, LayPt a, LayPt b, LayPt c)
        {
            double d1 = (b - a).Cross(p - a), d2 = (c - b).Cross(p - b), d3 = (a - c).Cross(p - c);
            return d1 >= 0 && d2 >= 0 && d3 >= 0;
        }

        /// <summary>
        /// Greedily merges adjacent pieces whose union stays convex, for at most 8 passes, stopping
        /// after a pass with no merge.
        /// </summary>
        public static List<LayPt[]> Convex(List<LayPt[]> tris)
        {
            var poly = tris.Where(t => t != null && t.Length >= 3).Select(t => new List<LayPt>(t)).ToList();
            var alive = Enumerable.Repeat(true, poly.Count).ToList();
            bool merged = true;
            for (int pass = 0; pass < 8 && merged; pass++)
            {
                merged = false;
                // Maps each undirected edge to the live pieces that use it, rebuilt each pass
                // because merges change the edges.
                var owner = new Dictionary<string, List<int>>();
                for (int i = 0; i < poly.Count; i++)
                {
                    if (!alive[i]) continue;
                    var q = poly[i];
                    for (int e = 0; e < q.Count; e++)
                    {
                        var key = EdgeKey(q[e], q[(e + 1) % q.Count]);
                        List<int> who;
                        if (!owner.TryGetValue(key, out who)) owner[key] = who = new List<int>();
                        who.Add(i);
                    }
                }
                var touched = new HashSet<int>();
                foreach (var kv in owner)
                {
                    // Only edges shared by exactly two pieces are interior joins.
                    if (kv.Value.Count != 2) continue;
                    int i = kv.Value[0], j = kv.Value[1];
                    // A piece merges at most once per pass, as the edge map is stale for pieces
                    // already changed.
                    if (i == j || !alive[i] || !alive[j] || touched.Contains(i) || touched.Contains(j)) continue;
                    var m = Join(poly[i], poly[j]);
                    if (m == null || !IsConvex(m)) continue;
                    poly[i] = m; alive[j] = false; touched.Add(i); touched.Add(j); merged = true;
                }
            }
            var o = new List<LayPt[]>();
            for (int i = 0; i < poly.Count; i++) if (alive[i]) o.Add(poly[i].ToArray());
            return o;
        }

        /// <summary>
        /// Order-independent key so both windings of a shared edge match; coordinates must be
        /// exactly equal.
        /// </summary>
        static string EdgeKey(LayPt a, LayPt b)
        {
            string A = K(a), B = K(b);
            return string.CompareOrdinal(A, B) < 0 ? A + "|" + B : B + "|" + A;
        }
        /// <summary>
        /// Round-trip format with invariant culture gives the same string for the same double on
        /// any locale.
        /// </summary>
        static string K(LayPt p) { return p.X.ToString("R", CultureInfo.InvariantCulture) + "," + p.Y.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Finds an edge a→b of p used as b→a in q and splices the two, dropping the shared edge.
        /// Example: p=[A,B,C], q=[B,A,D] gives [B,C,A,D]; null if no such edge.
        /// </summary>
        static List<LayPt> Join(List<LayPt> p, List<LayPt> q)
        {
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                for (int j = 0; j < q.Count; j++)
                {
                    if (!Same(q[j], b) || !Same(q[(j + 1) % q.Count], a)) continue;
                    var m = new List<LayPt>();
                    for (int k = 0; k < p.Count; k++) m.Add(p[(i + 1 + k) % p.Count]);
                    for (int k = 2; k < q.Count; k++) m.Add(q[(j + k) % q.Count]);
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Allows straight runs; any right turn beyond -1e-15 makes it non-convex.
        /// </summary>
        static bool IsConvex(List<LayPt> q)
        {
            int m = q.Count;
            for (int i = 0; i < m; i++)
                if ((q[(i + 1) % m] - q[i]).Cross(q[(i + 2) % m] - q[(i + 1) % m]) < -1e-15) return false;
            return true;
        }

        /// <summary>
        /// Total vertex count of all pieces, the unit the budget is measured in.
        /// </summary>
        public static int Cost(IEnumerable<LayPt[]> pieces) { return pieces == null ? 0 : pieces.Sum(q => q.Length); }

        /// <summary>
        /// Fills loops within a total vertex budget, returning null if no result fits.
        /// </summary>
        public static List<LayPt[]> Tint(IList<IList<LayPt>> loops, int budget, double unitsPerPx)
        {
            if (loops == null || loops.Count == 0 || budget < 3) return null;
            var src = loops.Where(l => l != null && l.Count >= 3).ToList();
            // About a third of the budget goes to loop vertices, at least 4, e.g. budget 30 gives
            // 10, leaving room for bridge duplicates and fill vertices.
            int share = Math.Max(4, budget / 3);
            // Small inputs are tried unsimplified first.
            if (src.Sum(l => l.Count) <= share)
            {
                var full = Fill(src);
                if (Cost(full) <= budget) return full;
            }
            double tolPx = TolPx;
            for (int k = 0; k < 10; k++)
            {
                // Loops of 4 or fewer points are kept as they are; tolerance starts at 1 px and
                // doubles up to 512 px.
                var kept = src.Select(l => l.Count <= 4 ? l : SimplifyCached(l, tolPx * unitsPerPx, true)).ToList();
                // Filling is tried once the loop vertices fit the share, or on the last round
                // regardless.
                if (kept.Sum(l => l.Count) <= share || k >= 9)
                {
                    var pieces = Fill(kept);
                    if (Cost(pieces) <= budget) return pieces;
                }
                tolPx *= 2;
            }
            return null;
        }
    }
}
