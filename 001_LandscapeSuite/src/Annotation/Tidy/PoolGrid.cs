using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    // The candidate pool bucketed into a square grid, so that nearest-neighbour and on-line
    // queries read nearby cells instead of scanning every candidate.
    //
    // Purely an accelerator: a query that cannot decide inside its rings returns null and the
    // caller runs the exact pass instead.
    internal sealed class PoolGrid
    {
        private readonly List<Tgt> _pool;
        private readonly double _cs, _ox, _oy;
        private readonly int _nx, _ny;
        private readonly double _eps;

        // The pool range, read once. Any non-finite coordinate (a NaN or an infinity) makes the
        // grid unusable, as does an empty pool, and null is returned.
        public static PoolGrid Of(List<Tgt> pool)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var t in pool)
            {
                if (double.IsNaN(t.X) || double.IsInfinity(t.X) || double.IsNaN(t.Y)
                    || double.IsInfinity(t.Y)) return null;
                if (t.X < x0) x0 = t.X;
                if (t.Y < y0) y0 = t.Y;
                if (t.X > x1) x1 = t.X;
                if (t.Y > y1) y1 = t.Y;
            }
            return pool.Count == 0 ? null : new PoolGrid(pool, x0, y0, x1, y1);
        }

        private PoolGrid(List<Tgt> pool, double x0, double y0, double x1, double y1)
        {
            _pool = pool;
            double w = Math.Max(x1 - x0, 0), h = Math.Max(y1 - y0, 0);
            // Cell side aims at about one candidate per cell: for 100 candidates over a 50 x 20
            // extent, c = sqrt(1000 / 100), about 3.16, which gives a 16 x 7 grid.
            var c = Math.Sqrt(Math.Max(w * h, 0) / Math.Max(1, pool.Count));
            // Collinear or coincident candidates give a zero area, so the longer side is split per
            // candidate instead, and the result is never below 1e-6.
            if (!(c > 0)) c = Math.Max(Math.Max(w, h) / Math.Max(1, pool.Count), 1e-6);
            // Hard cap on the cell count per side, independent of density: a single pair of extreme
            // points would otherwise ask for an enormous grid.
            c = Math.Max(c, Math.Max(w, h) / 2000.0);
            // A NaN from the extent arithmetic fails every comparison above, and this line catches
            // it.
            if (!(c > 0)) c = 1;
            _cs = c; _ox = x0; _oy = y0;
            // The +1 gives the maximum coordinate a cell of its own, because (x1 - x0) / c lands
            // exactly on the far edge.
            _nx = (int)Math.Floor(w / c) + 1;
            _ny = (int)Math.Floor(h / c) + 1;
            // Rounding slack for cell boundaries: membership is always re-checked against the exact
            // formula, so widening a window by this only adds candidates.
            _eps = 1e-6 * c + 1e-9 * Math.Max(Math.Max(Math.Abs(x0), Math.Abs(x1)),
                                              Math.Max(Math.Abs(y0), Math.Abs(y1)));
            for (int p = 0; p < pool.Count; p++)
            {
                List<int> ix;
                // Candidates sit on different cells only by position, so two candidates with equal
                // coordinates share a cell.
                var key = Key(Col(pool[p].X), Row(pool[p].Y));
                if (!_cells.TryGetValue(key, out ix)) { ix = new List<int>(); _cells[key] = ix; }
                ix.Add(p);
            }
        }

        /// <summary>
        /// Only occupied cells are stored, so memory follows the candidate count and not nx * ny.
        /// </summary>
        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();

        /// <summary>
        /// Clamping puts points that round just past the last edge into the border cell and never
        /// outside the grid.
        /// </summary>
        private int Col(double x) { int v = (int)Math.Floor((x - _ox) / _cs); return Math.Max(0, Math.Min(_nx - 1, v)); }
        private int Row(double y) { int v = (int)Math.Floor((y - _oy) / _cs); return Math.Max(0, Math.Min(_ny - 1, v)); }
        /// <summary>
        /// The column goes in the high 32 bits and the row, as unsigned, in the low 32 bits, so
        /// every in-range (i, j) pair maps to a distinct key.
        /// </summary>
        private static long Key(int i, int j) { return ((long)i << 32) ^ (uint)j; }

        // index list: cells at Chebyshev ring r of cell ci. Ring 0 is the cell itself, a later ring its
        // outer border only, so the rings partition the grid and no cell is enumerated twice.
        private void Ring(int ci, int cj, int r, List<int> outp)
        {
            for (int i = ci - r; i <= ci + r; i++)
            {
                if (i < 0 || i >= _nx) continue;
                // The top and bottom columns of the ring are read in full and the columns between
                // them give only their two end cells.
                if (r == 0 || i == ci - r || i == ci + r) { for (int j = cj - r; j <= cj + r; j++) Take(i, j, outp); }
                else { Take(i, cj - r, outp); Take(i, cj + r, outp); }
            }
        }

        private void Take(int i, int j, List<int> outp)
        {
            if (j < 0 || j >= _ny) return;
            List<int> ix; if (_cells.TryGetValue(Key(i, j), out ix)) outp.AddRange(ix);
        }

        // Distance to the nearest other candidate; the scan stops once the next ring can no longer
        // be closer than the answer found. A lone candidate gets positive infinity.
        public double NearestDist(int i)
        {
            var a = _pool[i];
            int ci = Col(a.X), cj = Row(a.Y);
            double best = double.PositiveInfinity;
            var ring = new List<int>();
            int maxR = Math.Max(_nx, _ny);
            for (int r = 0; r <= maxR; r++)
            {
                ring.Clear(); Ring(ci, cj, r, ring);
                foreach (var k in ring)
                {
                    // Candidates are skipped by reference, so a duplicate object in the list is
                    // skipped too, while a separate object at the same point counts at distance 0.
                    if (ReferenceEquals(_pool[k], a)) continue;
                    best = Math.Min(best, G.Dist(a.X, a.Y, _pool[k].X, _pool[k].Y));
                }
                // Any point in ring r + 1 or beyond is at least r * cs away, so once the best
                // distance is under that bound the scan can stop. The bound is shrunk by eps so
                // that rounding cannot stop the scan too early.
                if (best < r * _cs - _eps) break;
            }
            return best;
        }

        // The k nearest when the grid can supply them, otherwise null; the caller then ranks the
        // pool directly. Any tie among the first k+1 distances falls back.
        public List<int> KNearest(int i, int k)
        {
            var a = _pool[i];
            int ci = Col(a.X), cj = Row(a.Y);
            var best = new List<KeyValuePair<double, int>>();
            var ring = new List<int>();
            // The pool count excludes the query candidate itself, so reaching it means every other
            // candidate has been collected.
            int maxR = Math.Max(_nx, _ny), pool = _pool.Count - 1;
            // Once k+1 are held and the (k+1)-th is closer than the next ring can reach, no point of
            // any unvisited ring can beat the kept ones.
            for (int r = 0; r <= maxR; r++)
            {
                ring.Clear(); Ring(ci, cj, r, ring);
                foreach (var n in ring)
                {
                    // Unlike NearestDist, candidates are excluded here by index, so another
                    // instance equal to the query stays in the results.
                    if (n == i) continue;
                    best.Add(new KeyValuePair<double, int>(G.Dist(a.X, a.Y, _pool[n].X, _pool[n].Y), n));
                }
                // Every other candidate has been seen.
                if (best.Count >= pool) break;
                if (best.Count >= k + 1)
                {
                    best.Sort((p, q) => p.Key.CompareTo(q.Key));
                    // The (k+1)-th candidate must also be settled, so that a tie at place k can be
                    // detected below.
                    if (best[k].Key < r * _cs - _eps) break;
                }
            }
            best.Sort((p, q) => p.Key.CompareTo(q.Key));
            int kept = Math.Min(k, best.Count);
            // Ties are found by comparing up to k + 1 sorted entries. Equal distances leave the
            // order at the cut undefined, so null tells the caller to rank the pool directly.
            for (int x = 1; x < Math.Min(kept + 1, best.Count); x++)
                if (best[x].Key <= best[x - 1].Key) return null;
            var ixs = new List<int>(kept);
            for (int x = 0; x < kept; x++) ixs.Add(best[x].Value);
            return ixs;
        }

        // The k nearest taken by tie group: candidates at equal distance form one group, and a group
        // that runs past the k-th place is handed over whole and flagged as straddle.
        public List<List<int>> KNearestGroups(int i, int k, out bool straddle)
        {
            straddle = false;
            var a = _pool[i];
            int ci = Col(a.X), cj = Row(a.Y);
            var best = new List<KeyValuePair<double, int>>();
            var ring = new List<int>();
            int maxR = Math.Max(_nx, _ny), pool = _pool.Count - 1;
            for (int r = 0; r <= maxR; r++)
            {
                ring.Clear(); Ring(ci, cj, r, ring);
                foreach (var n in ring)
                {
                    if (n == i) continue;
                    best.Add(new KeyValuePair<double, int>(G.Dist(a.X, a.Y, _pool[n].X, _pool[n].Y), n));
                }
                if (best.Count >= pool) break;
                if (best.Count >= k + 1)
                {
                    best.Sort((p, q) => p.Key.CompareTo(q.Key));
                    if (best[k].Key < r * _cs - _eps) break;
                }
            }
            best.Sort((p, q) => p.Key.CompareTo(q.Key));
            var groups = new List<List<int>>();
            int kept = Math.Min(k, best.Count);
            for (int x = 0; x < kept; )
            {
                int e = x;
                while (e + 1 < best.Count && best[e + 1].Key == best[x].Key) e++;
                var g = new List<int>();
                for (int t = x; t <= e; t++) g.Add(best[t].Value);
                groups.Add(g);
                // A group that ends at or after index kept has crossed the k-th place, so the
                // caller receives more than k indices.
                if (e >= kept) straddle = true;
                x = e + 1;
            }
            return groups;
        }

        // All pool members on the line through a, travel u, within tol (measured as the cross
        // product with u). The grid supplies a superset of cells along the line, which the exact
        // test then prunes; a steep line walks rows rather than columns.
        public List<Tgt> OnLine(Tgt a, Pt u, double tol)
        {
            var ixs = new List<int>();
            // Widened slightly so rounding cannot drop a candidate exactly at tol.
            double slack = tol * 1.000000001 + _eps;
            double adx = Math.Abs(u.X), ady = Math.Abs(u.Y);
            // With a zero direction the line is undefined, and with a NaN tolerance every
            // comparison fails. In both cases null sends the caller to the exact pass.
            if (!(adx > 0) && !(ady > 0) || double.IsNaN(tol)) return null;
            if (adx >= ady)
            {
                // travel is dominated by X: walk columns, reading the line as one y per column
                double g = slack / adx + _eps;
                for (int i = 0; i < _nx; i++)
                {
                    double xl = _ox + i * _cs, xr = xl + _cs;
                    // Because |u.X| >= |u.Y| here, the slope is at most 1 and the division by u.X
                    // is well defined.
                    double yl = a.Y + (xl - a.X) * u.Y / u.X, yr = a.Y + (xr - a.X) * u.Y / u.X;
                    double lo = Math.Min(yl, yr) - g, hi = Math.Max(yl, yr) + g;
                    int jMin = (int)Math.Max(0, Math.Floor((lo - _oy) / _cs));
                    int jMax = (int)Math.Min(_ny - 1, Math.Floor((hi - _oy) / _cs));
                    for (int j = jMin; j <= jMax; j++) { List<int> ix; if (_cells.TryGetValue(Key(i, j), out ix)) ixs.AddRange(ix); }
                }
            }
            else
            {
                double g = slack / ady + _eps;
                for (int j = 0; j < _ny; j++)
                {
                    double yl = _oy + j * _cs, yr = yl + _cs;
                    double xl = a.X + (yl - a.Y) * u.X / u.Y, xr = a.X + (yr - a.Y) * u.X / u.Y;
                    double lo = Math.Min(xl, xr) - g, hi = Math.Max(xl, xr) + g;
                    int iMin = (int)Math.Max(0, Math.Floor((lo - _ox) / _cs));
                    int iMax = (int)Math.Min(_nx - 1, Math.Floor((hi - _ox) / _cs));
                    for (int i = iMin; i <= iMax; i++) { List<int> ix; if (_cells.TryGetValue(Key(i, j), out ix)) ixs.AddRange(ix); }
                }
            }
            // Sorting the indices returns matches in pool order whichever axis was walked. Every
            // cell is visited once per walk, so no index repeats.
            ixs.Sort();
            var outp = new List<Tgt>();
            foreach (var k in ixs)
            {
                var b = _pool[k];
                // The test uses the unnormalised u, so tol is scaled by |u|. With a unit u it is a
                // perpendicular distance.
                if (Math.Abs((b.X - a.X) * u.Y - (b.Y - a.Y) * u.X) <= tol) outp.Add(b);
            }
            return outp;
        }
    }
}
