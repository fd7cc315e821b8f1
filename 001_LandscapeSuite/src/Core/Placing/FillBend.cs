using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// A plant bed that doubles back on itself — a sweep, a corner, an S.
    /// The axis-aligned frame fill suits a bed with one direction; this one
    /// lays its rows along the bed's own mid-girth line instead: up to three
    /// rows, stacked at <c>crown*sqrt3/2</c> or more apart, every plant at
    /// least one crown from every other and kept off the bed's edge.
    /// </summary>
    public static class FillBend
    {
        /// <summary>The ceiling on a row count.</summary>
        public const double MaxRows = 3.0;

        /// <summary>A bed at least this straight — net area over its own
        /// bounding box along the frame's angle — is a strip, not a ribbon:
        /// the axis-aligned frame is the better fit and wins.</summary>
        public const double StraightShare = 0.9;

        /// <summary>
        /// Does this area want the sweep, at this spacing, in this inset?
        /// True only for a ribbon — narrow enough for three staggered rows,
        /// and not straight (the frame wins that one).
        /// </summary>
        public static bool Wants(FillArea area, double crown, double inset, RowFrame frame, out double half)
        {
            // half is set to zero before any early return, so a caller never reads an unset out.
            half = 0;
            if (area == null || area.Outers.Count == 0 || !(crown > 0.0) || frame == null)
            {
                return false;
            }

            // The grid's largest inside edge distance stands in for the half-width.
            Grid depth = Depths(area, crown);
            half = depth.Max;
            if (!(half > 0.0))
            {
                return false;
            }

            // Wider than three staggered rows need: not a ribbon.
            double hex = crown * 0.86602540378;
            // The limit is inset plus one hex pitch: two half-gaps between three rows plus half a
            // pitch. With crown 1 and inset 0.5, that is 0.5 + 0.866 ≈ 1.37.
            if (half > inset + hex * (MaxRows - 1.0) / 2.0 + hex / 2.0)
            {
                return false;
            }

            // Straightness gate: net area over the same angle's own extent.
            double c = Math.Cos(frame.Angle), sn = Math.Sin(frame.Angle);
            double xmin = double.MaxValue, xmax = double.MinValue, ymin = double.MaxValue, ymax = double.MinValue;
            foreach (var ring in area.Outers)
            {
                foreach (var p in ring)
                {
                    double x = p.X * c + p.Y * sn, y = -p.X * sn + p.Y * c;
                    xmin = Math.Min(xmin, x); xmax = Math.Max(xmax, x);
                    ymin = Math.Min(ymin, y); ymax = Math.Max(ymax, y);
                }
            }

            double zone = (xmax - xmin) * (ymax - ymin);
            // A zero-area box counts as not straight. Otherwise, for example, a net area of 9.5 in
            // a 10 box gives 0.95, which is a strip, so the frame is used.
            return !(zone > 0.0) || area.NetArea / zone < StraightShare;
        }

        /// <summary>
        /// The bed's half-width: the largest edge distance over a grid whose
        /// step is crown/10, or coarser on a large bed. A grid cell counts
        /// only when its centre is inside, so the value never exceeds the
        /// true half-width.
        /// </summary>
        public static double HalfWidth(FillArea area, double crown)
        {
            if (area == null || area.Outers.Count == 0 || !(crown > 0.0))
            {
                return 0.0;
            }

            return Depths(area, crown).Max;
        }

        sealed class Grid
        {
            public double X0, Y0, Step, Max;
            public int Nx, Ny;
            public double[,] D; // NaN outside

            public LayPt At(int i, int j)
            {
                return new LayPt(X0 + (i + 0.5) * Step, Y0 + (j + 0.5) * Step);
            }

            public bool In(int i, int j)
            {
                return i >= 0 && j >= 0 && i < Nx && j < Ny && !double.IsNaN(D[i, j]);
            }
        }

        static Grid Depths(FillArea area, double crown)
        {
            area.Bounds(out double xmin, out double ymin, out double xmax, out double ymax);
            // The step is at least crown/10, but grows to about sqrt(area/40000), which caps the
            // grid near 40,000 inside cells on a large bed.
            double step = Math.Max(crown / 10.0, Math.Sqrt(Math.Max(area.NetArea, 1e-12) / 40000.0));
            var g = new Grid { X0 = xmin, Y0 = ymin, Step = step };
            // Each axis keeps at least one cell, even for a box of zero width.
            g.Nx = Math.Max(1, (int)Math.Ceiling((xmax - xmin) / step));
            g.Ny = Math.Max(1, (int)Math.Ceiling((ymax - ymin) / step));
            g.D = new double[g.Nx, g.Ny];
            for (int i = 0; i < g.Nx; i++)
            {
                for (int j = 0; j < g.Ny; j++)
                {
                    var p = g.At(i, j);
                    if (!area.Inside(p.X, p.Y))
                    {
                        // NaN marks an outside cell. In() tests for it, so neighbours off the bed
                        // are never read as depths.
                        g.D[i, j] = double.NaN;
                        continue;
                    }

                    double d = area.EdgeDistance(p.X, p.Y);
                    g.D[i, j] = d;
                    if (d > g.Max)
                    {
                        g.Max = d;
                    }
                }
            }

            return g;
        }

        /// <summary>
        /// The plant centres for a ribbon bed. The mid-girth line comes from
        /// the bed shrunk to a sliver when that works, otherwise from the
        /// ridge of the depth grid, trimmed at its ends; either way it is
        /// smoothed, extended past both ends and the rows are laid along it.
        /// </summary>
        public static List<LayPt> Rows(FillArea area, double crown, double inset, double half)
        {
            var none = new List<LayPt>();
            if (area == null || !(crown > 0.0))
            {
                return none;
            }

            Grid grid = Depths(area, crown);
            // The shrunk-outline centre line is tried first; the grid ridge is the fallback when
            // shrinking leaves nothing usable.
            List<LayPt> line = Sliver(area, grid.Max, crown);
            if (line.Count >= 2)
            {
                // Depth is measured before smoothing, on the sliver's own midpoints; the median
                // ignores a few shallow points near the ends.
                double depth = Median(line.Select(p => area.EdgeDistance(p.X, p.Y)));
                line = Resample(line, crown / 6.0);
                for (int k = 0; k < 2; k++)
                {
                    line = Smooth(line, 2);
                }

                line = Extend(area, line, inset);
                return Lay(area, line, crown, inset, depth);
            }

            // Only cells deeper than 45% of the maximum, or half the inset, may form the ridge,
            // which keeps short side branches out.
            line = Spine(grid, Math.Max(inset * 0.5, grid.Max * 0.45));
            if (line.Count < 2)
            {
                return none;
            }

            double step = crown / 6.0;
            line = Resample(line, step);
            for (int k = 0; k < 4; k++)
            {
                line = Smooth(line, 3);
            }

            // Resampling again after smoothing restores even spacing before the median and the
            // trim.
            line = Resample(line, step);
            double mid = Median(line.Select(p => area.EdgeDistance(p.X, p.Y)));
            // Each end is cut by the depth, but by no more than a quarter of the length, because
            // the ridge runs out towards the corners at the ends.
            line = Trim(line, Math.Min(mid, Length(line) * 0.25));
            line = Extend(area, line, inset);
            return Lay(area, line, crown, inset, mid);
        }

        /// <summary>
        /// How many rows fit the girth (one to three) and, for more than one,
        /// the row gap from the hexagonal pitch up to a full crown that lays
        /// the most plants.
        /// </summary>
        static List<LayPt> Lay(FillArea area, List<LayPt> spine, double crown, double inset, double depth)
        {
            double hex = crown * 0.86602540378;
            double girth = 2.0 * Math.Max(depth, 1e-9);
            // Rows = floor((girth − 2·inset)/hex) + 1, clamped to 1..3. For example, girth 4,
            // inset 0.5, crown 1: floor(3/0.866) + 1 = 4, which becomes 3.
            int rows = Math.Max(1, Math.Min(3, (int)Math.Floor((girth - 2.0 * inset) / hex + 1e-9) + 1));
            if (rows == 1)
            {
                return LayRows(area, spine, crown, inset, depth, 1, hex);
            }

            List<LayPt> best = null;
            // Nine gaps from the hex pitch up to a full crown are tried, and the loop stops at the
            // first that no longer fits the girth, since larger gaps only fit worse.
            for (int k = 0; k <= 8; k++)
            {
                double gap = hex + (crown - hex) * k / 8.0;
                if ((rows - 1) * gap > girth - 2.0 * Math.Min(inset, depth) + 1e-9)
                {
                    break;
                }

                var laid = LayRows(area, spine, crown, inset, depth, rows, gap);
                // Only a strictly larger count replaces the best, so on a tie the tighter gap is
                // kept.
                if (best == null || laid.Count > best.Count)
                {
                    best = laid;
                }
            }

            return best ?? new List<LayPt>();
        }

        /// <summary>
        /// Lays <paramref name="n"/> rows parallel to the spine, one crown
        /// apart along each row; the first row is centred on its slack, the
        /// others try sixteen shifts and keep the one that fits the most.
        /// </summary>
        static List<LayPt> LayRows(FillArea area, List<LayPt> spine, double crown, double inset, double depth, int n, double gap)
        {
            var laid = new List<LayPt>();
            // The tolerances are just under crown and inset, so plants exactly one crown apart, or
            // exactly at the inset, are not rejected by rounding.
            double near = crown * 0.999999;
            double clear = Math.Min(inset, depth) * 0.999;
            for (int r = 0; r < n; r++)
            {
                // The rows are centred on the spine. For three rows the offsets are −gap, 0 and
                // +gap.
                double off = (r - (n - 1) / 2.0) * gap;
                var row = Resample(OffsetLine(spine, off), crown / 40.0);
                // Slack is the row length left after whole crowns are laid; starting at half of it
                // centres the plants along the row.
                double slack = Length(row) - Last(row, 0.0, crown);
                List<LayPt> best = null;
                for (int t = 0; t < (r == 0 ? 1 : 16); t++)
                {
                    // Later rows slide through sixteen steps of a crown, wrapped back into one
                    // crown, to find a stagger against the rows already laid.
                    double s0 = slack / 2.0 + (r == 0 ? 0.0 : crown * t / 16.0);
                    if (r > 0 && s0 > crown)
                    {
                        s0 -= crown;
                    }

                    var take = new List<LayPt>();
                    foreach (var p in ByChord(row, s0, crown))
                    {
                        if (!area.Inside(p.X, p.Y) || area.EdgeDistance(p.X, p.Y) < clear)
                        {
                            continue;
                        }

                        // The spacing check runs against earlier rows and against this try's own
                        // points, which keeps every pair at least one crown apart.
                        if (laid.Any(q => (q - p).Length < near) || take.Any(q => (q - p).Length < near))
                        {
                            continue;
                        }

                        take.Add(p);
                    }

                    if (best == null || take.Count > best.Count)
                    {
                        best = take;
                    }
                }

                laid.AddRange(best);
            }

            return laid;
        }

        /// <summary>
        /// Extends the line past both ends, along its end direction, while it
        /// stays inside the bed and — once more than one inset from the end —
        /// at least one inset from the edge.
        /// </summary>
        static List<LayPt> Extend(FillArea area, List<LayPt> l, double inset)
        {
            var outl = new List<LayPt>(l);
            for (int end = 0; end < 2; end++)
            {
                var tip = end == 0 ? outl[0] : outl[outl.Count - 1];
                // The end direction is taken from the point four steps in rather than the
                // neighbour, which steadies it against small kinks.
                var inward = end == 0 ? outl[Math.Min(outl.Count - 1, 4)] : outl[Math.Max(0, outl.Count - 5)];
                var dir = tip - inward;
                double l0 = dir.Length;
                if (l0 <= 0.0)
                {
                    continue;
                }

                dir *= 1.0 / l0;
                // The step is a quarter of the inset, with a 1e-6 floor so a zero inset cannot
                // stall the walk; 4000 steps cap its length.
                double step = Math.Max(1e-6, inset / 4.0);
                double taken = 0.0;
                LayPt tail = tip;
                for (int k = 1; k < 4000; k++)
                {
                    var p = tip + dir * (k * step);
                    if (!area.Inside(p.X, p.Y))
                    {
                        break;
                    }

                    // Stop once the point is past one inset from the end and
                    // closer than the inset to the edge.
                    if (area.EdgeDistance(p.X, p.Y) < inset * 0.999 && (p - tip).Length > inset)
                    {
                        break;
                    }

                    tail = p;
                    taken = k * step;
                }

                if (taken <= 0.0)
                {
                    continue;
                }

                if (end == 0)
                {
                    // Only the last accepted point is added. The walk is straight, so the points
                    // between add nothing.
                    outl.Insert(0, tail);
                }
                else
                {
                    outl.Add(tail);
                }
            }

            return outl;
        }

        static List<LayPt> OffsetLine(List<LayPt> l, double off)
        {
            if (Math.Abs(off) < 1e-12)
            {
                return l;
            }

            var r = new List<LayPt>(l.Count);
            for (int i = 0; i < l.Count; i++)
            {
                // The end points use a one-sided difference, so they keep a normal.
                var prev = l[Math.Max(0, i - 1)];
                var next = l[Math.Min(l.Count - 1, i + 1)];
                var d = next - prev;
                double n = d.Length;
                if (!(n > 0.0))
                {
                    r.Add(l[i]);
                    continue;
                }

                // Shift along the line's left normal.
                r.Add(new LayPt(l[i].X - d.Y / n * off, l[i].Y + d.X / n * off));
            }

            return r;
        }

        /// <summary>
        /// The mid-girth line: the cells at least <paramref name="least"/>
        /// deep that are a ridge in one of four directions, walked end to end
        /// across the connected part that holds the first of them.
        /// </summary>
        static List<LayPt> Spine(Grid g, double least)
        {
            var deep = new HashSet<long>();
            var dirs = new[] { new[] { 1, 0 }, new[] { 0, 1 }, new[] { 1, 1 }, new[] { 1, -1 } };
            for (int i = 0; i < g.Nx; i++)
            {
                for (int j = 0; j < g.Ny; j++)
                {
                    if (!g.In(i, j))
                    {
                        continue;
                    }

                    double d = g.D[i, j];
                    if (d < least)
                    {
                        continue;
                    }

                    foreach (var dir in dirs)
                    {
                        int ai = i + dir[0], aj = j + dir[1], bi = i - dir[0], bj = j - dir[1];
                        double a = g.In(ai, aj) ? g.D[ai, aj] : 0.0;
                        double b = g.In(bi, bj) ? g.D[bi, bj] : 0.0;
                        // A cell is on the ridge when it is at least as deep as both neighbours
                        // along any one direction; neighbours off the grid or outside the bed
                        // count as zero.
                        if (d >= a - 1e-12 && d >= b - 1e-12)
                        {
                            deep.Add(Key(i, j));
                            break;
                        }
                    }
                }
            }

            if (deep.Count == 0)
            {
                return new List<LayPt>();
            }

            // Two BFS passes give this connected component's two far ends.
            long start = deep.OrderBy(k => k).First();
            long first = Farthest(deep, start, out var _);
            long last = Farthest(deep, first, out var prev);
            var path = new List<LayPt>();
            for (long k = last; ; k = prev[k])
            {
                // The key packs i in the high 32 bits and j in the low 32, as Key builds it.
                path.Add(g.At((int)(k >> 32), (int)(k & 0xffffffff)));
                if (k == first || !prev.ContainsKey(k))
                {
                    break;
                }
            }

            return path;
        }

        static long Key(int i, int j)
        {
            // Casting j to uint keeps a negative j from filling the high bits with ones.
            return ((long)i << 32) | (uint)j;
        }

        static long Farthest(HashSet<long> cells, long from, out Dictionary<long, long> prev)
        {
            prev = new Dictionary<long, long>();
            var seen = new HashSet<long> { from };
            var queue = new Queue<long>();
            queue.Enqueue(from);
            long far = from;
            while (queue.Count > 0)
            {
                long k = queue.Dequeue();
                // BFS order means the last cell dequeued is one of the farthest in steps from the
                // start.
                far = k;
                int i = (int)(k >> 32), j = (int)(k & 0xffffffff);
                for (int di = -1; di <= 1; di++)
                {
                    for (int dj = -1; dj <= 1; dj++)
                    {
                        if (di == 0 && dj == 0)
                        {
                            continue;
                        }

                        long nk = Key(i + di, j + dj);
                        if (cells.Contains(nk) && seen.Add(nk))
                        {
                            prev[nk] = k;
                            queue.Enqueue(nk);
                        }
                    }
                }
            }

            return far;
        }

        static List<LayPt> Smooth(List<LayPt> l, int r)
        {
            var o = new List<LayPt>(l.Count);
            for (int i = 0; i < l.Count; i++)
            {
                int lo = Math.Max(0, i - r), hi = Math.Min(l.Count - 1, i + r);
                double x = 0, y = 0;
                for (int k = lo; k <= hi; k++)
                {
                    x += l[k].X;
                    y += l[k].Y;
                }

                o.Add(new LayPt(x / (hi - lo + 1), y / (hi - lo + 1)));
            }

            return o;
        }

        /// <summary>
        /// The bed shrunk to a sliver: its outline inset by nearly the whole
        /// half-width, the longest loop split at its two farthest points, and
        /// the midpoints between the longer side and the other.
        /// </summary>
        static List<LayPt> Sliver(FillArea area, double half, double crown)
        {
            if (!(half > 0.0))
            {
                return new List<LayPt>();
            }

            var paths = new PathsD();
            foreach (var ring in area.Outers)
            {
                paths.Add(ClipPath(ring, true));
            }

            foreach (var island in area.Islands)
            {
                paths.Add(ClipPath(island, false));
            }

            // Shrinking by 94% of the half-width leaves a thin loop around the centre line. The
            // final argument is the arc tolerance, a hundredth of a crown.
            PathsD core = Clipper.InflatePaths(paths, -half * 0.94, JoinType.Round, EndType.Polygon, 2.0, 4, crown / 100.0);
            List<LayPt> loop = null;
            double longest = 0.0;
            foreach (PathD path in core)
            {
                var pts = path.Select(p => new LayPt(p.x, p.y)).ToList();
                if (pts.Count < 3)
                {
                    continue;
                }

                // The loop is closed so that Length and Resample cover the closing edge; the
                // duplicate end is dropped after resampling.
                pts.Add(pts[0]);
                double len = Length(pts);
                if (len > longest)
                {
                    longest = len;
                    loop = pts;
                }
            }

            if (loop == null || longest < crown)
            {
                return new List<LayPt>();
            }

            // Resampling keeps the loop at about 400 points or fewer, since the farthest-pair
            // search that follows is quadratic.
            loop = Resample(loop, Math.Max(longest / 400.0, crown / 20.0));
            loop.RemoveAt(loop.Count - 1);
            int n = loop.Count;
            int ia = 0, ib = 0;
            double far = -1.0;
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    double d = (loop[i] - loop[j]).Length;
                    if (d > far)
                    {
                        far = d;
                        ia = i;
                        ib = j;
                    }
                }
            }

            var one = new List<LayPt>();
            for (int k = ia; ; k = (k + 1) % n)
            {
                one.Add(loop[k]);
                if (k == ib)
                {
                    break;
                }
            }

            var other = new List<LayPt>();
            for (int k = ia; ; k = (k - 1 + n) % n)
            {
                other.Add(loop[k]);
                if (k == ib)
                {
                    break;
                }
            }

            // The longer side is walked, so the midpoints cover the whole length of the centre
            // line.
            if (Length(other) > Length(one))
            {
                var swap = one;
                one = other;
                other = swap;
            }

            var mid = new List<LayPt>(one.Count);
            foreach (var p in one)
            {
                var q = Nearest(other, p);
                mid.Add(new LayPt((p.X + q.X) / 2.0, (p.Y + q.Y) / 2.0));
            }

            return mid;
        }

        static LayPt Nearest(List<LayPt> l, LayPt p)
        {
            LayPt best = l[0];
            double bestD = double.MaxValue;
            for (int k = 1; k < l.Count; k++)
            {
                LayPt a = l[k - 1];
                LayPt seg = l[k] - a;
                double sq = seg.Dot(seg);
                double t = sq > 0.0 ? Math.Max(0.0, Math.Min(1.0, (p - a).Dot(seg) / sq)) : 0.0;
                LayPt on = a + seg * t;
                double d = (on - p).Length;
                if (d < bestD)
                {
                    bestD = d;
                    best = on;
                }
            }

            return best;
        }

        static PathD ClipPath(IList<LayPt> loop, bool outer)
        {
            var path = new PathD(loop.Count);
            foreach (var p in loop)
            {
                path.Add(new PointD(p.X, p.Y));
            }

            // The rings are oriented by sign, outers one way and islands the other, so inflation
            // shrinks the bed and grows the holes.
            if (FillEngine.SignedArea(loop) > 0.0 != outer)
            {
                path.Reverse();
            }

            return path;
        }

        /// <summary>
        /// Points along the line from arc length <paramref name="s0"/>, each
        /// one crown in a straight line from the one before.
        /// </summary>
        static List<LayPt> ByChord(List<LayPt> line, double s0, double crown)
        {
            var marks = new List<LayPt>();
            var pts = new List<LayPt>(line);
            if (pts.Count < 2)
            {
                return marks;
            }

            double run = 0.0;
            int k = 1;
            while (k < pts.Count && run + (pts[k] - pts[k - 1]).Length < s0)
            {
                run += (pts[k] - pts[k - 1]).Length;
                k++;
            }

            if (k >= pts.Count)
            {
                return marks;
            }

            var seg = pts[k] - pts[k - 1];
            double len = seg.Length;
            // s0 is placed by arc length, but every point after it is placed by straight-line
            // distance.
            LayPt at = len > 0.0 ? pts[k - 1] + seg * ((s0 - run) / len) : pts[k - 1];
            marks.Add(at);
            for (; k < pts.Count; k++)
            {
                if ((pts[k] - at).Length < crown)
                {
                    continue;
                }

                LayPt lo = pts[k - 1];
                LayPt hi = pts[k];
                if ((lo - at).Length > crown)
                {
                    lo = at;
                }

                double t0 = 0.0, t1 = 1.0;
                // Thirty halvings place the point where it lies exactly one crown away, to about
                // 1e-9 of the segment.
                for (int it = 0; it < 30; it++)
                {
                    double tm = (t0 + t1) / 2.0;
                    if ((lo + (hi - lo) * tm - at).Length < crown)
                    {
                        t0 = tm;
                    }
                    else
                    {
                        t1 = tm;
                    }
                }

                at = lo + (hi - lo) * t1;
                marks.Add(at);
                // The current segment is cut back to start at the new mark and revisited, so one
                // long segment can hold several marks.
                pts[k - 1] = at;
                k--;
            }

            return marks;
        }

        /// <summary>The arc length along the row of the last chord point
        /// laid from <paramref name="s0"/>.</summary>
        static double Last(List<LayPt> row, double s0, double crown)
        {
            var marks = ByChord(row, s0, crown);
            if (marks.Count == 0)
            {
                return 0.0;
            }

            LayPt end = marks[marks.Count - 1];
            double run = 0.0;
            double bestD = double.MaxValue;
            double at = s0;
            for (int k = 1; k < row.Count; k++)
            {
                LayPt a = row[k - 1];
                LayPt seg = row[k] - a;
                double sq = seg.Dot(seg);
                double len = Math.Sqrt(sq);
                double t = sq > 0.0 ? Math.Max(0.0, Math.Min(1.0, (end - a).Dot(seg) / sq)) : 0.0;
                double d = (a + seg * t - end).Length;
                if (d < bestD)
                {
                    bestD = d;
                    // The projection gives the last mark's arc length, so the slack is measured
                    // along the row rather than across chords.
                    at = run + t * len;
                }

                run += len;
            }

            return at;
        }

        static List<LayPt> Trim(List<LayPt> l, double cut)
        {
            double total = Length(l);
            if (!(cut > 0.0) || l.Count < 3 || total <= 2.0 * cut)
            {
                return l;
            }

            var o = new List<LayPt>();
            int n = Math.Max(2, l.Count);
            for (int k = 0; k <= n; k++)
            {
                o.Add(PointAt(l, cut + (total - 2.0 * cut) * k / n));
            }

            return o;
        }

        static List<LayPt> Resample(List<LayPt> l, double step)
        {
            double total = Length(l);
            // A line no longer than one step is returned unchanged.
            if (l.Count < 2 || !(total > step))
            {
                return l;
            }

            var o = new List<LayPt>();
            int n = (int)Math.Ceiling(total / step);
            for (int k = 0; k <= n; k++)
            {
                o.Add(PointAt(l, total * k / n));
            }

            return o;
        }

        static double Length(List<LayPt> l)
        {
            double total = 0.0;
            for (int k = 1; k < l.Count; k++)
            {
                total += (l[k] - l[k - 1]).Length;
            }

            return total;
        }

        static LayPt PointAt(List<LayPt> l, double s)
        {
            for (int k = 1; k < l.Count; k++)
            {
                double len = (l[k] - l[k - 1]).Length;
                if (s <= len || k == l.Count - 1)
                {
                    double t = len > 0.0 ? Math.Min(1.0, s / len) : 0.0;
                    return new LayPt(l[k - 1].X + (l[k].X - l[k - 1].X) * t, l[k - 1].Y + (l[k].Y - l[k - 1].Y) * t);
                }

                s -= len;
            }

            return l[l.Count - 1];
        }

        static double Median(IEnumerable<double> v)
        {
            var sorted = v.OrderBy(x => x).ToList();
            // For an even count the upper middle value is taken, and an empty set gives zero.
            return sorted.Count != 0 ? sorted[sorted.Count / 2] : 0.0;
        }
    }
}
