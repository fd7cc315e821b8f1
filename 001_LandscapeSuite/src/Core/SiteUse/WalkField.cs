using System.Collections.Generic;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;
using Math = System.Math;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>
    /// The score-less walk: a Dijkstra field from the entrance markers over the walkable cells,
    /// read outward as a contour map and inward as a route. Any-angle by construction.
    ///
    /// <para>Wherever a cell's parent sees straight across to it, the route is taken as a
    /// straight segment instead of a cell-stair, so the route is read off the grid taut.</para>
    ///
    /// <para>Diagonal steps are blocked where EITHER orthogonal neighbour is blocked: a visitor
    /// cannot cut a gap they could not fit through.</para>
    ///
    /// <para>The length it reports is the field's own -- cell centres joined by straight segments,
    /// plus the stretch from the point to its cell centre.</para>
    /// </summary>
    public sealed class WalkField
    {
        /// <summary>
        /// The fields below are indexed by cell id j * Nx + i, and a null graph leaves them all
        /// empty.
        /// </summary>
        private readonly RouteGraph _g;
        private readonly bool _stepFree;
        private readonly bool _walls;            //!< the site carries walls, so line of sight is tested against them
        private readonly double[] _dist;
        /// <summary>
        /// A source cell points at itself, and that self-loop is what stops the walk back in To().
        /// </summary>
        private readonly int[] _parent;          //!< the cell each one's path runs through, for LOS
        /// <summary>
        /// This stays at -1 until the cell is reached, and otherwise it indexes _sources.
        /// </summary>
        private readonly int[] _src;             //!< the entrance each walk comes from
        private readonly bool[] _closed;
        private readonly List<LayPt> _sources;

        public RouteGraph Graph { get { return _g; } }
        public int Rooted { get; private set; }   //!< entrances that met walkable ground within their reach

        private WalkField(RouteGraph g, bool stepFree, List<LayPt> sources)
        {
            _g = g; _stepFree = stepFree; _sources = sources;
            int n = g == null ? 0 : g.Count;
            _dist = new double[n]; _parent = new int[n]; _src = new int[n]; _closed = new bool[n];
            // Infinity with parent -1 marks a cell the search has not reached yet.
            for (int i = 0; i < n; i++) { _dist[i] = double.PositiveInfinity; _parent[i] = -1; _src[i] = -1; }
            _walls = g != null && g.Site != null && g.Site.Walls.Count > 0;
        }

        private bool Ok(int c)
        {
            // The range check comes first, so the cell-id loops can pass ids from outside the
            // grid.
            return c >= 0 && c < _dist.Length && _g.Walkable(c) && !(_stepFree && _g.IsSteps(c));
        }

        /// <summary>The cells whose CENTRE lies within <paramref name="reach"/> of 
        /// <paramref name="p"/>, with no wall between, optionally only the closed ones.
        /// Corners are not tested.</summary>
        private IEnumerable<int> Within(LayPt p, double reach, bool closedOnly)
        {
            // One ring is added to the ceiling so that a centre just past the point's own cell
            // edge is still scanned. For example, reach 250 on cells of 100 gives r = 4.
            int r = (int)Math.Ceiling(reach / _g.Cell) + 1;
            int ci = _g.Ix(p.X), cj = _g.Jy(p.Y);
            for (int j = cj - r; j <= cj + r; j++)
            {
                for (int i = ci - r; i <= ci + r; i++)
                {
                    // Cells off the grid are skipped rather than wrapped, because j * Nx + i would
                    // otherwise land on a cell in the next row.
                    if (i < 0 || j < 0 || i >= _g.Nx || j >= _g.Ny) continue;
                    int c = j * _g.Nx + i;
                    if (!Ok(c) || (closedOnly && !_closed[c])) continue;
                    LayPt centre = _g.Centre(i, j);
                    if ((centre - p).Length > reach) continue;
                    if (_walls && _g.WallBetween(p, centre)) continue;   //!< a wall is not walked through
                    yield return c;
                }
            }
        }

        /// <summary>The nearest walkable cell to a point within <paramref name="reach"/>, or -1.
        /// Distance is centre-to-centre, as in <see cref="Within"/>.</summary>
        private int Nearest(LayPt p, double reach, out double dist, bool closedOnly)
        {
            dist = double.MaxValue;
            int best = -1;
            int r = (int)Math.Ceiling(reach / _g.Cell) + 1;
            int ci = _g.Ix(p.X), cj = _g.Jy(p.Y);
            for (int j = cj - r; j <= cj + r; j++)
                for (int i = ci - r; i <= ci + r; i++)
                {
                    if (i < 0 || j < 0 || i >= _g.Nx || j >= _g.Ny) continue;
                    int c = j * _g.Nx + i;
                    if (!Ok(c) || (closedOnly && !_closed[c])) continue;
                    double d = (_g.Centre(i, j) - p).Length;
                    // On a tie the cell scanned first is kept, in row order from the lowest j.
                    if (d <= reach && d < dist) { dist = d; best = c; }
                }
            return best;
        }

        /// <summary>Run the search from every entrance at once. With <paramref name="stepFree"/>
        /// a step is never walkable ground (see <see cref="Ok"/>).</summary>
        public static WalkField Run(RouteGraph g, IList<LayPt> sources, IList<double> reachMm, bool stepFree)
        {
            // The sources are copied, so later changes to the caller's list do not shift the
            // indices that _src refers to.
            var f = new WalkField(g, stepFree, new List<LayPt>(
                sources ?? new List<LayPt>()));
            if (g == null) return f;

            var h = new MinHeap();
            for (int s = 0; s < f._sources.Count; s++)
            {
                // A missing or short reach list falls back to two cells for each entrance.
                double reach = reachMm != null && s < reachMm.Count ? reachMm[s] : g.Cell * 2;
                LayPt p = f._sources[s];
                bool met = false;
                foreach (int c in f.Within(p, reach, false))
                {
                    //!< Centre to centre, exactly as the search measures every other step
                    double d = (g.Centre(c) - p).Length;
                    // A cell within reach of several entrances keeps the closest one. Parent ==
                    // self marks it as a root.
                    if (d < f._dist[c]) { f._dist[c] = d; f._parent[c] = c; f._src[c] = s; h.Push(d, c); }
                    met = true;
                }
                // An entrance with no walkable cell in reach is still listed in _sources but adds
                // nothing to the field.
                if (met) f.Rooted++;
            }
            f.Search(h);
            return f;
        }

        /// <summary>8-connectivity, with the squeeze rule: a diagonal is taken only when both
        /// of its orthogonal neighbours are walkable.</summary>
        private static readonly int[] DI = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] DJ = { 0, 0, 1, -1, 1, -1, 1, -1 };

        private bool Step(int c, int i, int j, int k, out int next)
        {
            next = -1;
            int ni = i + DI[k], nj = j + DJ[k];
            if (ni < 0 || nj < 0 || ni >= _g.Nx || nj >= _g.Ny) return false;
            next = nj * _g.Nx + ni;
            if (!Ok(next)) return false;
            // For k >= 4 both orthogonal cells, (ni, j) and (i, nj), must be walkable.
            if (k >= 4 && (!Ok(j * _g.Nx + ni) || !Ok(nj * _g.Nx + i))) return false;   //!< no squeezing past a corner
            if (_walls && _g.WallBetween(_g.Centre(c), _g.Centre(next))) return false;  //!< a wall between two centres stops the field
            return true;
        }

        private void Search(MinHeap heap)
        {
            int nx = _g.Nx;
            while (heap.Count > 0)
            {
                double d;
                int c = heap.Pop(out d);
                // Stale heap entries are skipped. A cell pushed again with a lower distance leaves
                // its older and larger entry behind.
                if (_closed[c] || d > _dist[c] + 1e-9) continue;
                int i = c % nx, j = c / nx;

                //!< Any-angle: when the cell this one was reached through sees straight across to us,
                //!< take the straight line. Otherwise take the best route through a closed
                //!< neighbour instead; if there is none, the cell is skipped
                int p = _parent[c];
                int src = _src[c];
                // A root cell (p == c) needs no line-of-sight check.
                if (p != c && !Los(p, c))
                {
                    double best = double.PositiveInfinity;
                    int via = -1;
                    for (int k = 0; k < 8; k++)
                    {
                        int m;
                        if (!Step(c, i, j, k, out m) || !_closed[m]) continue;
                        // The fallback costs by a single step from a closed neighbour, so the cell
                        // gives up the straight line to its former parent.
                        double cand = _dist[m] + (_g.Centre(m) - _g.Centre(c)).Length;
                        if (cand < best) { best = cand; via = m; }
                    }
                    // With no closed neighbour the cell stays open and unparented. Push happens
                    // only on improvement, so nothing re-queues it and it is never closed.
                    if (via < 0) continue;
                    d = _dist[c] = best;
                    p = _parent[c] = via;
                    src = _src[c] = _src[via];
                }

                _closed[c] = true;
                // Children are linked to this cell's PARENT and not to the cell itself. Their cost
                // is measured straight from that parent centre, and the Los check made when a
                // child is popped decides whether that holds.
                int pc = _parent[c];
                LayPt pp = _g.Centre(pc);
                for (int k = 0; k < 8; k++)
                {
                    int m;
                    if (!Step(c, i, j, k, out m) || _closed[m]) continue;
                    // If c is a root then pc == c, so this is simply the centre-to-centre step.
                    double nd = _dist[pc] + (pp - _g.Centre(m)).Length;
                    // The 1e-9 slack stops near-equal float distances from re-queueing a cell.
                    if (nd < _dist[m] - 1e-9) { _dist[m] = nd; _parent[m] = pc; _src[m] = src; heap.Push(nd, m); }
                }
            }
        }

        /// <summary>Bresenham between two cell centres: true only when every cell the line enters
        /// is walkable. A corner passed exactly through is blocked when either of its neighbours
        /// is, for the same squeeze reason the search uses.</summary>
        public bool Los(int a, int b)
        {
            if (a == b) return true;
            int nx = _g.Nx;
            int x0 = a % nx, y0 = a / nx, x1 = b % nx, y1 = b / nx;
            int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
            int sx = x1 > x0 ? 1 : -1, sy = y1 > y0 ? 1 : -1;
            // n counts every cell visited when each step moves along one axis only. For example,
            // from (0,0) to (3,1) it is 5.
            int x = x0, y = y0, n = 1 + dx + dy, err = dx - dy;
            dx *= 2; dy *= 2;
            for (; n > 0; n--)
            {
                if (!Ok(y * nx + x)) return false;
                if (err > 0) { x += sx; err -= dy; }
                else if (err < 0) { y += sy; err += dx; }
                else
                {
                    // At an exact corner crossing a single diagonal move takes the place of two
                    // axis moves, so n gets an extra decrement.
                    if (n > 1 && (!Ok(y * nx + x + sx) || !Ok((y + sy) * nx + x))) return false;
                    x += sx; y += sy; err += dx - dy; n--;
                }
            }
            //!< A wall between the two cell centres is one the straight line would cut across
            return !_walls || !_g.WallBetween(_g.Centre(a), _g.Centre(b));
        }

        /// <summary>The route from the nearest entrance to a point: the point itself, the cell
        /// centres the field walked through, and that entrance's marker. An empty, unreached path
        /// when no walkable cell is within reach of the point.</summary>
        public WalkPath To(LayPt p, double reachMm)
        {
            var r = new WalkPath();
            if (_g == null) return r;
            double d;
            // If no walkable cell is in reach the result is neither Reached nor Found. If cells
            // are in reach but none is closed, it is Reached but not Found.
            if (Nearest(p, reachMm, out d, false) < 0) return r;
            r.Reached = true;

            //!< Only closed cells carry a route; pick the one giving the shortest total,
            //!< centre to centre as in Nearest()
            double best = double.PositiveInfinity;
            int c = -1;
            foreach (int k in Within(p, reachMm, true))
            {
                // The total is the point-to-centre stretch plus the field distance, the same
                // length that the class summary describes.
                double dd = (_g.Centre(k) - p).Length + _dist[k];
                if (dd < best) { best = dd; c = k; }
            }
            if (c < 0) return r;

            r.Found = true;
            r.LengthMm = best;
            r.Source = _src[c];
            r.Path.Add(p);
            // The walk stops at the root's self-parent. The 100000 cap keeps a broken parent chain
            // from looping forever.
            for (int i = c, n = 0; i >= 0 && n++ < 100000; )
            {
                r.Path.Add(_g.Centre(i));
                int next = _parent[i];
                if (next == i) break;
                i = next;
            }
            if (r.Source >= 0 && r.Source < _sources.Count) r.Path.Add(_sources[r.Source]);
            return r;
        }

        /// <summary>Every steps area a walk passes over, each named once. Judged on the
        /// stretches between bends, sampled every half cell.</summary>
        public List<string> StepsOn(IList<LayPt> path)
        {
            var names = new List<string>();
            if (_g == null || path == null || _g.Site == null) return names;
            var steps = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_g.Site.Areas, a => a.Kind == "steps"));
            if (steps.Count == 0) return names;

            for (int i = 0; i + 1 < path.Count; i++)
            {
                LayPt a = path[i], b = path[i + 1];
                double L = (b - a).Length;
                // There are at least two samples per segment, end points included, and sampling is
                // every half cell. For example, L = 250 on cells of 100 gives n = 5.
                int n = Math.Max(1, (int)Math.Ceiling(L / (_g.Cell / 2)));
                for (int k = 0; k <= n; k++)
                {
                    LayPt q = a + (b - a) * ((double)k / n);
                    // OnSteps is a quick filter. The loop below then works out which area holds
                    // the point.
                    if (!_g.OnSteps(q)) continue;
                    foreach (RouteSite.Area st in steps)
                    {
                        int hits = 0;
                        // Counting the loops that contain the point with odd-even parity treats
                        // holes inside an area as outside it.
                        foreach (List<LayPt> loop in st.Loops) if (RouteGeom.Inside(q, loop)) hits++;
                        if (hits % 2 == 1)
                        {
                            string nm = string.IsNullOrEmpty(st.Name) ? "a flight of steps" : st.Name;
                            // Unnamed flights all share one label, so several of them show up in
                            // the list only once.
                            if (!names.Contains(nm)) names.Add(nm);
                        }
                    }
                }
            }
            return names;
        }

        #region Min-heap (Dijkstra frontier)

        private sealed class MinHeap
        {
            private double[] _k = new double[1024];
            private int[] _v = new int[1024];
            private int _n;
            public int Count { get { return _n; } }
            public void Push(double k, int v)
            {
                // Capacity doubles from 1024. The key and value arrays always grow together.
                if (_n == _k.Length) { System.Array.Resize(ref _k, _n * 2); System.Array.Resize(ref _v, _n * 2); }
                int i = _n++;
                while (i > 0)
                {
                    int p = (i - 1) / 2;
                    if (_k[p] <= k) break;
                    _k[i] = _k[p]; _v[i] = _v[p]; i = p;
                }
                _k[i] = k; _v[i] = v;
            }
            public int Pop(out double k)
            {
                k = _k[0];
                int v = _v[0];
                // The last entry is taken out and sifted down from the root. Pop on an empty heap
                // is not guarded.
                double bk = _k[--_n];
                int bv = _v[_n];
                int i = 0;
                while (true)
                {
                    int l = 2 * i + 1;
                    if (l >= _n) break;
                    if (l + 1 < _n && _k[l + 1] < _k[l]) l++;
                    if (_k[l] >= bk) break;
                    _k[i] = _k[l]; _v[i] = _v[l]; i = l;
                }
                // When the popped entry was the only one, nothing is written back.
                if (_n > 0) { _k[i] = bk; _v[i] = bv; }
                return v;
            }
        }

        #endregion
    }
}
