using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// A bed's boundary from its own lines: the drawn segments are joined into
    /// nodes, the loops they close are found, and the loop that holds the bed
    /// is taken as the face to fill.
    /// </summary>
    public static class BedLines
    {
        private sealed class Seg
        {
            public double Ax, Ay, Bx, By;
            /// <summary>-1 for a line this function drew for itself.</summary>
            public int Src;
            public double MinX { get { return Math.Min(Ax, Bx); } }
            public double MaxX { get { return Math.Max(Ax, Bx); } }
            public double MinY { get { return Math.Min(Ay, By); } }
            public double MaxY { get { return Math.Max(Ay, By); } }
            public readonly List<double> Ts = new List<double> { 0.0, 1.0 };
        }

        /// <summary>The face of the bed whose lines are (<paramref name="lines"/>,
        /// <paramref name="closed"/>) — for <see cref="FillEngine"/> to take as its boundary.</summary>
        /// <param name="gapU">The largest gap, in the same units as the lines, that is closed
        /// before the loops are found: a line end left just clear of its neighbour is joined
        /// to it. 0 closes nothing.</param>
        /// <param name="seedX">The bed's middle: the loop taken is the one that holds it,
        /// failing that the one whose centroid is nearest.</param>
        /// <param name="why">Why no face was found (null when one was).</param>
        /// <returns>The face's corners, ≥ 3, without the closing repeat — or null
        /// (and why in <paramref name="why"/>) when the lines close no face.</returns>
        public static List<Lay.LayPt> Face(
            IList<List<Lay.LayPt>> lines, IList<bool> closed, double gapU, double seedX, double seedY,
            out string why)
        {
            why = null;
            if (lines == null || lines.Count == 0)
            {
                why = "it has no lines";
                return null;
            }
            var segs = new List<Seg>();
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            var
                required = new HashSet<int>();
            var ends = new List<KeyValuePair<int, Lay.LayPt>>();
            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                if (l == null || l.Count < 2) continue;
                foreach (var p in l)
                {
                    minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                }
            }
            // The bounds stay at their start values only when every line was null or had fewer
            // than two points.
            if (minX == double.MaxValue)
            { why = "its lines have no length"; return null; }
            double extent = Math.Max(maxX - minX, maxY - minY);
            if (!(extent > 0)) { why = "its lines have no length"; return null; }
            // The tolerance grows with the drawing: an extent of 10 000 gives eps 0.001, and it
            // never falls below 1e-12.
            double eps = Math.Max(1e-12, extent * 1e-7);
            for (int p = 0; p < lines.Count; p++)
            {
                var l = lines[p];
                if (l == null || l.Count < 2) continue;
                bool shut = closed != null && p < closed.Count && closed[p];
                int before = segs.Count;
                for (int i = 0; i + 1 < l.Count; i++) AddSeg(segs, l[i], l[i + 1], p, eps);
                // A closed line joins its last point back to its first.
                if (shut) AddSeg(segs, l[l.Count - 1], l[0], p, eps);
                // A line that adds any segment must be part of the face.
                if (segs.Count > before) required.Add(p);
                // An open line's two ends are gaps the join below may close.
                bool chainEnds = Dist(l[0], l[l.Count - 1]) <= eps;
                if (!shut && !chainEnds)
                {
                    ends.Add(new KeyValuePair<int, Lay.LayPt>(p, l[0]));
                    ends.Add(new KeyValuePair<int, Lay.LayPt>(p, l[l.Count - 1]));
                }
            }
            if (required.Count == 0) { why = "its lines have no length"; return null; }

            // Close the gaps: each open end gets a synthetic segment (Src -1) to the
            // nearest point on a real line within gapU; an end already touching a
            // line is left to the node pass. Synthetics are never joined to.
            if (gapU > eps)
            {
                var syn = new List<Seg>();
                foreach (var end in ends)
                {
                    double best = double.MaxValue;
                    var bestPt = end.Value;
                    bool within = false;
                    foreach (var other in segs)
                    {
                        // Joins are made only to real lines; a synthetic segment is never a
                        // target, so one gap closure cannot chain onto another.
                        if (other.Src < 0) continue;
                        Lay.LayPt c;
                        double d = Closest(end.Value, other, out c);
                        // The end lies on its own line; that is no join.
                        if (other.Src == end.Key && d <= eps) continue;
                        if (d <= eps) { within = true; break; }   // the node pass joins this one — skip
                        if (d < best) { best = d; bestPt = c; }
                    }
                    // The eps slack lets a gap of exactly gapU be closed in spite of rounding.
                    if (!within && best <= gapU + eps)
                    {
                        syn.Add(new Seg { Ax = end.Value.X, Ay = end.Value.Y, Bx = bestPt.X, By = bestPt.Y, Src = -1 });
                    }
                }
                segs.AddRange(syn);
            }

            // Cut each seg at every crossing and collinear overlap.
            var inrange = Enumerable.Range(0, segs.Count).OrderBy(i => segs[i].MinX).ToList();
            for (int a = 0; a < inrange.Count; a++)
            {
                var A = segs[inrange[a]];
                for (int b = a + 1; b < inrange.Count; b++)
                {
                    var B = segs[inrange[b]];
                    if (B.MinX > A.MaxX + eps) break;
                    if (B.MinY > A.MaxY + eps || B.MaxY < A.MinY - eps) continue;
                    Cross(A, B, eps);
                }
            }

            // Quantise to nodes, then split.
            var vx = new List<double>(); var vy = new List<double>();
            // Nodes are bucketed in cells four eps wide, and a lookup scans the 3×3 cells around a
            // point, so any node within eps on each axis is found even across a cell border.
            var grid = new Dictionary<long, List<int>>();
            double cell = eps * 4;
            Func<double, double, int> node = (x, y) =>
            {
                long gx = (long)Math.Floor(x / cell), gy = (long)Math.Floor(y / cell);
                for (long i = gx - 1; i <= gx + 1; i++)
                    for (long j = gy - 1; j <= gy + 1; j++)
                    {
                        List<int> bucket;
                        if (!grid.TryGetValue(Key(i, j), out bucket)) continue;
                        foreach (var k in bucket)
                            if (Math.Abs(vx[k] - x) <= eps && Math.Abs(vy[k] - y) <= eps) return k;
                    }
                int id = vx.Count; vx.Add(x); vy.Add(y);
                long kk = Key(gx, gy);
                List<int> list;
                if (!grid.TryGetValue(kk, out list)) { list = new List<int>(); grid[kk] = list; }
                list.Add(id);
                return id;
            };
            var edges = new Dictionary<long, HashSet<int>>();
            foreach (var s in segs)
            {
                // Ts starts as 0 and 1, so every segment gives at least its two end nodes; the
                // clamp keeps the cut points within the segment.
                var steps = s.Ts.Where(t => t >= -1e-12 && t <= 1.0 + 1e-12)
                               .Select(t => Math.Max(0.0, Math.Min(1.0, t))).OrderBy(t => t).ToList();
                int prev = -1;
                foreach (var t in steps)
                {
                    int id = node(s.Ax + (s.Bx - s.Ax) * t, s.Ay + (s.By - s.Ay) * t);
                    if (prev >= 0 && id != prev)
                    {
                        long k = EdgeKey(prev, id);
                        HashSet<int> src;
                        if (!edges.TryGetValue(k, out src)) { src = new HashSet<int>(); edges[k] = src; }
                        // Synthetic segments add an edge but no source line, so a gap closure
                        // never counts as one of the bed's lines.
                        if (s.Src >= 0) src.Add(s.Src);
                    }
                    prev = id;
                }
            }

            // Prune ends until only closed loops remain.
            var adj = new List<HashSet<int>>();
            for (int i = 0; i < vx.Count; i++) adj.Add(new HashSet<int>());
            foreach (var k in edges.Keys)
            {
                int a = (int)(k >> 32), b = (int)(k & 0xFFFFFFFFL);
                adj[a].Add(b); adj[b].Add(a);
            }
            // Peeling degree-1 nodes over and over removes dangling tails and open chains, so only
            // edges on closed loops are left for the walk.
            var queue = new Queue<int>(Enumerable.Range(0, vx.Count).Where(i => adj[i].Count == 1));
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                if (adj[i].Count != 1) continue;
                int j = adj[i].First();
                adj[i].Remove(j); adj[j].Remove(i);
                edges.Remove(EdgeKey(i, j));
                if (adj[j].Count == 1) queue.Enqueue(j);
            }

            // Walk the loops, keeping each one's own lines.
            var sorted = new List<int[]>();
            for (int i = 0; i < vx.Count; i++)
            {
                int ii = i;
                sorted.Add(adj[i].OrderBy(n => Math.Atan2(vy[n] - vy[ii], vx[n] - vx[ii])).ToArray());
            }
            var used = new HashSet<long>();
            var loops = new List<KeyValuePair<List<Lay.LayPt>, HashSet<int>>>();
            // A loop whose signed area is not above this is a sliver or the
            // outer face, not a face to fill.
            double minArea = eps * eps * 1e2;
            for (int a0 = 0; a0 < vx.Count; a0++)
            {
                foreach (var b0 in sorted[a0])
                {
                    // Each directed half-edge is walked at most once, so every face is traced once
                    // from whichever of its half-edges comes first.
                    if (used.Contains(Half(a0, b0))) continue;
                    var pts = new List<Lay.LayPt>();
                    var from = new HashSet<int>();
                    // The guard bounds a walk to twice the edge count plus four steps, so a walk
                    // that never returns to its first half-edge is stopped and dropped.
                    int a = a0, b = b0, guard = edges.Count * 2 + 4;
                    bool walked = true;
                    do
                    {
                        used.Add(Half(a, b));
                        pts.Add(new Lay.LayPt(vx[a], vy[a]));
                        HashSet<int> src;
                        if (edges.TryGetValue(EdgeKey(a, b), out src)) from.UnionWith(src);
                        // Step on to the neighbour just clockwise of the way back;
                        // a dead end abandons the walk.
                        var nb = sorted[b];
                        int k = Array.IndexOf(nb, a);
                        if (k < 0 || nb.Length == 0)
                        { walked = false; break; }
                        // Neighbours are sorted by angle, so the one just before the way back
                        // turns the walk the same way at every node and traces one face per
                        // half-edge.
                        int next = nb[(k - 1 + nb.Length) % nb.Length];
                        a = b; b = next;
                        if (a == a0 && b == b0) break;
                    } while (--guard >= 0);
                    // A walk that never closed is dropped.
                    if (guard < 0) walked = false;
                    if (!walked) continue;
                    if (pts.Count < 3) continue;
                    if (FillEngine.SignedArea(pts) <= minArea) continue;
                    loops.Add(new KeyValuePair<List<Lay.LayPt>, HashSet<int>>(pts, from));
                }
            }
            // Only the loops every line of the bed takes part in.
            var closing = loops.Where(f => required.All(f.Value.Contains)).ToList();
            if (closing.Count == 0) { why = "its lines no longer close one bed"; return null; }
            // Among loops that hold the seed, the smallest in absolute area is the innermost one,
            // so an island bed wins over the loop around it.
            var haveBed = closing.Where(f => FillEngine.PointIn(f.Key, seedX, seedY))
                .OrderBy(f => Math.Abs(FillEngine.SignedArea(f.Key))).FirstOrDefault();
            if (haveBed.Key != null) return haveBed.Key;
            // When no loop holds the seed, the one whose centroid lies nearest it is taken;
            // closing is not empty here, so First always finds one.
            return closing.OrderBy(f => { var c = Centroid(f.Key); return (c.X - seedX) * (c.X - seedX) + (c.Y - seedY) * (c.Y - seedY); }).First().Key;
        }

        static void AddSeg(List<Seg> segs, Lay.LayPt a, Lay.LayPt b, int src, double eps)
        {
            // A zero-length span joins nothing.
            if (Dist(a, b) <= eps) return;
            segs.Add(new Seg { Ax = a.X, Ay = a.Y, Bx = b.X, By = b.Y, Src = src });
        }

        static void Cross(Seg a, Seg b, double eps)
        {
            double dax = a.Bx - a.Ax, day = a.By - a.Ay, dbx = b.Bx - b.Ax, dby = b.By - b.Ay;
            double la = Math.Sqrt(dax * dax + day * day), lb = Math.Sqrt(dbx * dbx + dby * dby);
            if (la <= 0 || lb <= 0) return;
            double cross = dax * dby - day * dbx;
            double ex = b.Ax - a.Ax, ey = b.Ay - a.Ay;
            // The parallel test is relative to both lengths, so it holds at any drawing scale.
            if (Math.Abs(cross) <= 1e-12 * la * lb)
            {
                // PARALLEL — are they also COLLINEAR? Then each one's ends that
                // lie along the other belong to its edges.
                if (Math.Abs(ex * day - ey * dax) / la > eps) return;
                CutAt(a, b.Ax, b.Ay, eps); CutAt(a, b.Bx, b.By, eps);
                CutAt(b, a.Ax, a.Ay, eps); CutAt(b, a.Bx, a.By, eps);
                return;
            }
            double t = (ex * dby - ey * dbx) / cross;
            double s = (ex * day - ey * dax) / cross;
            double tu = eps / la, su = eps / lb;
            // Crossings up to eps beyond either end still count, and the parameter is then clamped
            // onto the segment, so lines that only just touch are cut.
            if (t < -tu || t > 1 + tu || s < -su || s > 1 + su) return;
            a.Ts.Add(Math.Max(0, Math.Min(1, t)));
            b.Ts.Add(Math.Max(0, Math.Min(1, s)));
        }

        static void CutAt(Seg s, double px, double py, double eps)
        {
            double dx = s.Bx - s.Ax, dy = s.By - s.Ay, len2 = dx * dx + dy * dy;
            if (len2 <= 0) return;
            double t = ((px - s.Ax) * dx + (py - s.Ay) * dy) / len2;
            double tu = eps / Math.Sqrt(len2);
            if (t < -tu || t > 1 + tu) return;
            s.Ts.Add(Math.Max(0, Math.Min(1, t)));
        }

        static double Closest(Lay.LayPt p, Seg s, out Lay.LayPt q)
        {
            double dx = s.Bx - s.Ax, dy = s.By - s.Ay, len2 = dx * dx + dy * dy;
            double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((p.X - s.Ax) * dx + (p.Y - s.Ay) * dy) / len2)) : 0;
            q = new Lay.LayPt(s.Ax + dx * t, s.Ay + dy * t);
            return Dist(p, q);
        }

        static Lay.LayPt Centroid(IList<Lay.LayPt> loop)
        {
            double sa = 0, sx = 0, sy = 0;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                double c = loop[j].X * loop[i].Y - loop[i].X * loop[j].Y;
                sa += c;
                sx += (loop[j].X + loop[i].X) * c;
                sy += (loop[j].Y + loop[i].Y) * c;
            }
            // A loop with near-zero area has no area centroid, so the mean of its corners is used.
            if (Math.Abs(sa) < 1e-30) return new Lay.LayPt(loop.Average(p => p.X), loop.Average(p => p.Y));
            return new Lay.LayPt(sx / (3 * sa), sy / (3 * sa));
        }

        static double Dist(Lay.LayPt a, Lay.LayPt b)
        { double dx = a.X - b.X, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }

        /// <summary>
        /// The cell key is a hash and may clash; a clash only adds candidates, because each one is
        /// still checked by distance.
        /// </summary>
        static long Key(long i, long j) { return i * 73856093L ^ j * 19349663L; }
        /// <summary>
        /// The lower id goes in the high 32 bits, so both directions of an edge share one key; the
        /// walk decodes a and b by that layout.
        /// </summary>
        static long EdgeKey(int a, int b) { int lo = Math.Min(a, b), hi = Math.Max(a, b); return ((long)lo) << 32 | (uint)hi; }
        /// <summary>
        /// Unlike EdgeKey, this keeps the order, so the two directions of an edge are marked used
        /// apart.
        /// </summary>
        static long Half(int a, int b) { return ((long)a) << 32 | (uint)b; }
        /// <summary>The pieces joined with "+".</summary>
        public static string Print(IEnumerable<string> prints)
        {
            return string.Join("+", (prints ?? Enumerable.Empty<string>()).ToArray());
        }
    }
}
