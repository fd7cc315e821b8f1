/*
 * Offsets a polyline sideways by a fixed distance. Of builds a mitred or bevelled offset line and
 * marks segments that run against their source segment. It splits the line at those segments and
 * at its own crossings, drops pieces that come closer to the source than the distance, and
 * stitches the rest back into RunPath results. MapOf builds a lighter table of offset endpoints
 * per source segment, and its nested Map turns a source chainage into an offset point plus a
 * usable flag. Both methods offset along the travel direction turned a quarter turn
 * counter-clockwise for side >= 0, and clockwise for negative side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    public static class RunOffset
    {
        /// <summary>
        /// A mitre point farther than this many offset distances from its vertex is replaced by a
        /// bevel. With distance 1, a right-angle corner reaches about 1.414, so only turns sharper
        /// than roughly 168.5 degrees hit the limit.
        /// </summary>
        public const double MitreLimit = 10.0;

        // ------ miter Map of a resolved run ------
        public sealed class Map
        {
            /// <summary>
            /// Source is the path the offsets were built from; At relies on its SegmentAt and
            /// DistanceTo.
            /// </summary>
            public RunPath Source;
            public double Dist;
            public int Side;
            /// <summary>
            /// SX,SY and EX,EY hold, per source segment index, the start and end of that segment's
            /// offset copy, sharing a mitre point where MapOf joined neighbours.
            /// </summary>
            public double[] SX, SY;
            public double[] EX, EY;
            /// <summary>
            /// Bad marks offset copies that point against their source segment, where the offset is
            /// larger than the local bend allows.
            /// </summary>
            public bool[] Bad;

            /// <summary>
            /// Takes the source segment and fraction t for chainage d and interpolates the same
            /// fraction along that segment's offset copy; x and y are written even when the result
            /// is false. False means the segment is Bad or the point lies closer to the source than
            /// Dist, less a millionth of Dist plus 1e-9. With Dist 2, a point 1.9999 from the
            /// source fails and one 1.999999 away passes.
            /// </summary>
            public bool At(double d, out double x, out double y)
            {
                double t;
                int k = Source.SegmentAt(d, out t);
                x = SX[k] + (EX[k] - SX[k]) * t;
                y = SY[k] + (EY[k] - SY[k]) * t;
                if (Bad[k]) return false;
                return Source.DistanceTo(x, y) >= Dist - (1e-6 * Dist + 1e-9);
            }
        }

        public static List<RunPath> Of(RunPath path, double dist, int side)
        {
            var outp = new List<RunPath>();
            if (path == null || path.Count < 2) return outp;
            // A dist not above 1e-12, including NaN, returns the input path itself as the only
            // result.
            if (!(dist > 1e-12)) { outp.Add(path); return outp; }
            int n = path.Count, m = n - 1;
            int sg = side >= 0 ? 1 : -1;
            // A closed path stores its first point again at the end, so more than three points
            // means at least three distinct corners; smaller closed paths are offset as open ones.
            bool closed = path.Closed && n > 3;

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (path.X(i) < minX) minX = path.X(i);
                if (path.X(i) > maxX) maxX = path.X(i);
                if (path.Y(i) < minY) minY = path.Y(i);
                if (path.Y(i) > maxY) maxY = path.Y(i);
            }
            // Every distance tolerance below scales with the bounding box size plus the offset, so
            // results keep the same shape whatever the coordinate units.
            double extent = Math.Max(maxX - minX, maxY - minY) + dist;
            double eps = 1e-10 * extent;

            var ux = new double[m];
            var uy = new double[m];
            // Unit direction per source segment; a zero-length segment gets (1,0) so later
            // divisions stay finite.
            for (int i = 0; i < m; i++)
            {
                double dx = path.X(i + 1) - path.X(i), dy = path.Y(i + 1) - path.Y(i);
                double L = Math.Sqrt(dx * dx + dy * dy);
                ux[i] = L > 0 ? dx / L : 1;
                uy[i] = L > 0 ? dy / L : 0;
            }

            Func<int, double> nx = i => -uy[i] * sg;
            Func<int, double> ny = i => ux[i] * sg;

            Func<int, int, int, double[]> join = null;
            // Returns the offset corner at vertex v between segments a and b: two values for a
            // single mitre point, four for a bevel pair (end of a's offset, then start of b's).
            // Parallel segments in the same direction share one point, and a full reversal gets a
            // bevel. The mitre point solves sa + ua·t against b's offset line and becomes a bevel
            // past MitreLimit·dist.
            join = (a, b, v) =>
            {
                double px = path.X(v), py = path.Y(v);
                double sax = px + dist * nx(a), say = py + dist * ny(a);
                double sbx = px + dist * nx(b), sby = py + dist * ny(b);
                double cross = ux[a] * uy[b] - uy[a] * ux[b];
                double dot = ux[a] * ux[b] + uy[a] * uy[b];
                if (Math.Abs(cross) < 1e-12)
                    return dot > 0 ? new[] { sax, say } : new[] { sax, say, sbx, sby };
                double t = ((sbx - sax) * uy[b] - (sby - say) * ux[b]) / cross;
                double ix = sax + ux[a] * t, iy = say + uy[a] * t;
                double reach = Math.Sqrt((ix - px) * (ix - px) + (iy - py) * (iy - py));
                if (reach > MitreLimit * dist) return new[] { sax, say, sbx, sby };
                return new[] { ix, iy };
            };

            var ox = new List<double>();
            var oy = new List<double>();
            var src = new List<int>();
            // Skips a point that repeats the last one within eps. For each new segment it records
            // in src the source segment it copies, or -1 for bevel and bridging segments, so
            // src[v] describes the segment from point v to v+1; the first call's tag is dropped.
            Action<double, double, int> emit = (x, y, s) =>
            {
                if (ox.Count > 0 && Math.Abs(x - ox[ox.Count - 1]) <= eps && Math.Abs(y - oy[oy.Count - 1]) <= eps)
                    return;
                if (ox.Count > 0) src.Add(s);
                ox.Add(x); oy.Add(y);
            };

            double opx, opy;
            if (!closed)
            {
                // Open paths start and end with plain perpendicular offsets of their end points.
                emit(path.X(0) + dist * nx(0), path.Y(0) + dist * ny(0), -1);
                for (int i = 1; i < m; i++)
                {
                    double[] pr = join(i - 1, i, i);
                    emit(pr[0], pr[1], i - 1);
                    if (pr.Length > 2) emit(pr[2], pr[3], -1);
                }
                emit(path.X(m) + dist * nx(m - 1), path.Y(m) + dist * ny(m - 1), m - 1);
                opx = ox[0]; opy = oy[0];
            }
            else
            {
                // The corner at vertex 0 is built first so the ring starts on its b side, at the
                // start of segment 0's offset, and ends on its a side; opx,opy keeps that start.
                var closing = join(m - 1, 0, 0);
                opx = closing[closing.Length - 2]; opy = closing[closing.Length - 1];
                emit(opx, opy, -1);
                for (int i = 1; i < m; i++)
                {
                    double[] pr = join(i - 1, i, i);
                    emit(pr[0], pr[1], i - 1);
                    if (pr.Length > 2) emit(pr[2], pr[3], -1);
                }
                emit(closing[0], closing[1], m - 1);
                if (closing.Length > 2) emit(closing[2], closing[3], -1);
                // Shuts the ring: a bridging -1 segment is added when the last point misses the
                // start, otherwise the last point is snapped exactly onto the start.
                if (Math.Abs(ox[ox.Count - 1] - opx) > eps || Math.Abs(oy[oy.Count - 1] - opy) > eps)
                {
                    src.Add(-1); ox.Add(opx); oy.Add(opy);
                }
                else { ox[ox.Count - 1] = opx; oy[oy.Count - 1] = opy; }
            }

            int V = ox.Count - 1;
            if (V < 1) return outp;

            // An offset segment running against its source direction by more than eps is marked
            // bad, where the offset has folded over a bend tighter than dist. Bevel and bridge
            // segments carry -1 and are never marked.
            var bad = new bool[V];
            for (int v = 0; v < V; v++)
            {
                int si = src[v];
                if (si < 0) continue;
                double ddx = ox[v + 1] - ox[v], ddy = oy[v + 1] - oy[v];
                if (ddx * ux[si] + ddy * uy[si] < -eps) bad[v] = true;
            }

            // ---- self-intersections: true sub-segment crossings ----
            var hits = new List<List<double[]>>();
            for (int i = 0; i < V; i++) hits.Add(null);

            // Sweep over good segments sorted by their left x: once a later segment starts beyond
            // the current one's right edge plus eps, none after it can overlap, so the inner loop
            // breaks.
            int[] ordered = Enumerable.Range(0, V).Where(k => !bad[k])
                .OrderBy(k => Math.Min(ox[k], ox[k + 1])).ToArray();
            for (int a = 0; a < ordered.Length; a++)
            {
                int ia = ordered[a];
                double ax2 = Math.Max(ox[ia], ox[ia + 1]), ay0 = Math.Min(oy[ia], oy[ia + 1]), ay1 = Math.Max(oy[ia], oy[ia + 1]);
                for (int b = a + 1; b < ordered.Length; b++)
                {
                    int ibb = ordered[b];
                    if (Math.Min(ox[ibb], ox[ibb + 1]) > ax2 + eps) break;
                    if (Math.Max(oy[ibb], oy[ibb + 1]) < ay0 - eps || Math.Min(oy[ibb], oy[ibb + 1]) > ay1 + eps) continue;
                    int p = Math.Min(ia, ibb), q = Math.Max(ia, ibb);
                    if (q - p == 1) continue; // adjacent pair
                    // On a ring the last and first segments meet at the start point, which is not
                    // a crossing.
                    if (closed && p == 0 && q == V - 1) continue;
                    double dxp = ox[p + 1] - ox[p], dyp = oy[p + 1] - oy[p];
                    double dxq = ox[q + 1] - ox[q], dyq = oy[q + 1] - oy[q];
                    double denom = dxp * dyq - dyp * dxq;
                    if (Math.Abs(denom) < 1e-18 * extent * extent) continue;
                    double rx2 = ox[q] - ox[p], ry2 = oy[q] - oy[p];
                    // up and uq are the crossing's fractions along p and q; each segment records
                    // its own fraction with the shared point so it can be cut there.
                    double up = (rx2 * dyq - ry2 * dxq) / denom;
                    double uq = (rx2 * dyp - ry2 * dxp) / denom;
                    if (up < -1e-12 || up > 1 + 1e-12 || uq < -1e-12 || uq > 1 + 1e-12) continue;
                    double hx = ox[p] + dxp * up, hy = oy[p] + dyp * up;
                    (hits[p] ?? (hits[p] = new List<double[]>())).Add(new[] { up, hx, hy });
                    (hits[q] ?? (hits[q] = new List<double[]>())).Add(new[] { uq, hx, hy });
                }
            }

            // ---- split at bad segments and at crossings ----
            var polys = new List<List<double>>();
            List<double> pl = null;
            // Walks the offset segments, ending the current piece at each bad segment and at each
            // crossing in order along the segment; a piece needs two points, four numbers, to be
            // kept.
            for (int v = 0; v < V; v++)
            {
                if (bad[v]) { if (pl != null && pl.Count >= 4) polys.Add(pl); pl = null; continue; }
                if (pl == null) pl = new List<double> { ox[v], oy[v] };
                if (hits[v] != null)
                {
                    foreach (var h in hits[v].OrderBy(z => z[0]))
                    {
                        Push(pl, h[1], h[2], eps);
                        if (pl.Count >= 4) polys.Add(pl);
                        pl = new List<double> { h[1], h[2] };
                    }
                }
                Push(pl, ox[v + 1], oy[v + 1], eps);
            }
            if (pl != null && pl.Count >= 4) polys.Add(pl);

            // ---- delete self-intersection pockets ----
            double probe = 1e-6 * dist + 1e-9 * extent;
            var kept = new List<List<double>>();
            foreach (var poly in polys)
            {
                double L = Len(poly);
                if (L <= eps * MitreLimit) continue;
                bool inside = true;
                foreach (double frac in new[] { 0.25, 0.5, 0.75 })
                {
                    double cx, cy;
                    PointAt(poly, L * frac, out cx, out cy);
                    if (path.DistanceTo(cx, cy) < dist - probe) { inside = false; break; }
                }
                if (inside) kept.Add(poly);
            }

            // ---- stitch ----
            if (kept.Count == 0) return outp;
            // Two pieces touch when the first's last point equals the second's first within
            // 100·eps, looser than emit, so cut points that drifted still join.
            Func<List<double>, List<double>, bool> touches = (a, b) =>
                Math.Abs(a[a.Count - 2] - b[0]) <= eps * 100 && Math.Abs(a[a.Count - 1] - b[1]) <= eps * 100;
            var merged = new List<List<double>>();
            // Pieces arrive in walk order, so most joins are between neighbours; the appended
            // piece loses its duplicate first point.
            foreach (var poly in kept)
            {
                if (merged.Count > 0 && touches(merged[merged.Count - 1], poly))
                    merged[merged.Count - 1].AddRange(poly.Skip(2));
                else
                    merged.Add(new List<double>(poly));
            }
            // On a ring the last piece may run on into the first across the start point; it is
            // joined in front and stored in slot 0.
            if (closed && merged.Count > 1 && touches(merged[merged.Count - 1], merged[0]))
            {
                var first = merged[merged.Count - 1];
                first.AddRange(merged[0].Skip(2));
                merged[0] = first;
                merged.RemoveAt(merged.Count - 1);
            }
            // Joins any remaining end-to-start pair, restarting the scan after each join; pieces
            // already closed into a loop are not extended. Each join removes one piece, so the
            // loop ends.
            bool again = true;
            while (again)
            {
                again = false;
                for (int i = 0; i < merged.Count && !again; i++)
                    for (int j = 0; j < merged.Count && !again; j++)
                    {
                        if (i == j || IsLoop(merged[i], eps)) continue;
                        if (!touches(merged[i], merged[j])) continue;
                        merged[i].AddRange(merged[j].Skip(2));
                        merged.RemoveAt(j);
                        again = true;
                    }
            }

            foreach (var pl2 in merged)
            {
                // Only pieces from a closed source that close on themselves with at least four
                // points become closed paths, rotated to start near the ring's start; results of
                // length up to 10·eps are dropped.
                bool isLoop = closed && IsLoop(pl2, eps) && pl2.Count >= 8;
                RunPath r = RunPath.Of(isLoop ? StartNear(pl2, opx, opy) : pl2, isLoop);
                if (r.Count >= 2 && r.Length > eps * 10) outp.Add(r);
            }
            return outp;
        }

        /// <summary>
        /// Skipping a point equal to the last within eps keeps cut points that land on segment ends
        /// from being doubled.
        /// </summary>
        private static void Push(List<double> p, double x, double y, double eps)
        {
            if (p.Count >= 2 && Math.Abs(p[p.Count - 2] - x) <= eps && Math.Abs(p[p.Count - 1] - y) <= eps) return;
            p.Add(x); p.Add(y);
        }
        /// <summary>
        /// Needs at least three points whose first and last agree within 100·eps, the same
        /// tolerance touches uses.
        /// </summary>
        private static bool IsLoop(List<double> p, double eps)
        {
            return p.Count >= 6 && Math.Abs(p[0] - p[p.Count - 2]) <= eps * 100 && Math.Abs(p[1] - p[p.Count - 1]) <= eps * 100;
        }
        private static double Len(List<double> p)
        {
            double len = 0;
            for (int i = 0; i + 3 < p.Count; i += 2)
            {
                double dx = p[i + 2] - p[i], dy = p[i + 3] - p[i + 1];
                len += Math.Sqrt(dx * dx + dy * dy);
            }
            return len;
        }
        /// <summary>
        /// Subtracts segment lengths until at falls inside one; distances past the end stop on the
        /// last segment and t is clamped to [0,1], so the point stays on the polyline.
        /// </summary>
        private static void PointAt(List<double> p, double at, out double x, out double y)
        {
            x = p[0]; y = p[1];
            for (int i = 0; i + 3 < p.Count; i += 2)
            {
                double dx = p[i + 2] - p[i], dy = p[i + 3] - p[i + 1];
                double seg = Math.Sqrt(dx * dx + dy * dy);
                if (at <= seg || i + 5 >= p.Count)
                {
                    double t = seg > 0 ? Math.Max(0, Math.Min(1, at / seg)) : 0;
                    x = p[i] + dx * t; y = p[i + 1] + dy * t; return;
                }
                at -= seg;
            }
        }
        /// <summary>
        /// The last point repeats the first, so only the first n points are candidates and the
        /// rebuilt list again ends on its first point; for A,B,C,A with B nearest the result is
        /// B,C,A,B.
        /// </summary>
        private static List<double> StartNear(List<double> p, double sx, double sy)
        {
            int n = p.Count / 2 - 1;
            int best = 0;
            double bd = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                double dx = p[2 * i] - sx, dy = p[2 * i + 1] - sy;
                double d = dx * dx + dy * dy;
                if (d < bd) { bd = d; best = i; }
            }
            if (best == 0) return p;
            var r = new List<double>(p.Count);
            for (int k = 0; k <= n; k++)
            {
                int idx = (best + k) % n;
                r.Add(p[2 * idx]); r.Add(p[2 * idx + 1]);
            }
            return r;
        }

        public static Map MapOf(RunPath path, double dist, int side)
        {
            if (path == null || path.Count < 2) return null;
            int n = path.Count, m = n - 1;
            int sg = side >= 0 ? 1 : -1;
            bool closed = path.Closed && n > 3;
            // Negative dist is treated as zero, which puts every offset point on the path itself;
            // unlike Of, nothing is split or pruned.
            double d = Math.Max(0, dist);
            var map = new Map
            {
                Source = path,
                Dist = d,
                Side = sg,
                SX = new double[m],
                SY = new double[m],
                EX = new double[m],
                EY = new double[m],
                Bad = new bool[m]
            };
            var ux = new double[m];
            var uy = new double[m];
            for (int i = 0; i < m; i++)
            {
                double dx = path.X(i + 1) - path.X(i), dy = path.Y(i + 1) - path.Y(i);
                double L = Math.Sqrt(dx * dx + dy * dy);
                ux[i] = L > 0 ? dx / L : 1;
                uy[i] = L > 0 ? dy / L : 0;
            }
            // At vertex v, a's offset end and b's offset start become the shared mitre point when
            // it lies within MitreLimit times the distance; otherwise each keeps its own
            // perpendicular offset, leaving a gap. Parallel same-direction segments share a's
            // point, and a reversal keeps both apart.
            Action<int, int, int> join = (a, b, v) =>
            {
                double px = path.X(v), py = path.Y(v);
                double sax = px - uy[a] * sg * d, say = py + ux[a] * sg * d;
                double sbx = px - uy[b] * sg * d, sby = py + ux[b] * sg * d;
                double cross = ux[a] * uy[b] - uy[a] * ux[b];
                double dot = ux[a] * ux[b] + uy[a] * uy[b];
                double ex = sax, ey = say, sxb = sbx, syb = sby;
                if (Math.Abs(cross) >= 1e-12)
                {
                    double tt = ((sbx - sax) * uy[b] - (sby - say) * ux[b]) / cross;
                    double ix = sax + ux[a] * tt, iy = say + uy[a] * tt;
                    if (Math.Sqrt((ix - px) * (ix - px) + (iy - py) * (iy - py)) <= MitreLimit * Math.Max(d, 1e-12))
                    {
                        ex = sxb = ix;
                        ey = syb = iy;
                    }
                }
                else if (dot > 0)
                {
                    ex = sxb = sax;
                    ey = syb = say;
                }
                map.EX[a] = ex; map.EY[a] = ey;
                map.SX[b] = sxb; map.SY[b] = syb;
            };
            for (int v = 1; v < m; v++) join(v - 1, v, v);
            // A closed path also joins its last segment to the first at vertex 0; an open one gets
            // perpendicular offsets at both ends.
            if (closed) join(m - 1, 0, 0);
            else
            {
                map.SX[0] = path.X(0) - uy[0] * sg * d;
                map.SY[0] = path.Y(0) + ux[0] * sg * d;
                map.EX[m - 1] = path.X(m) - uy[m - 1] * sg * d;
                map.EY[m - 1] = path.Y(m) + ux[m - 1] * sg * d;
            }
            for (int k = 0; k < m; k++)
            {
                double ddx = map.EX[k] - map.SX[k], ddy = map.EY[k] - map.SY[k];
                // Bad is set only for a positive distance, using a tolerance that grows with 1 +
                // d.
                map.Bad[k] = d > 0 && (ddx * ux[k] + ddy * uy[k]) < -1e-12 * (1 + d);
            }
            return map;
        }
    }
}
