/*
 * Finds a paved way from each marked entrance to each accessible bay, or between pairs of
 * entrances when no bay is marked. Walk builds the grid once, weights every paved cell with
 * Factors and gathers the bay cells with TargetsOf. It then runs one WalkFrom per entrance, and
 * that search stops as soon as every target cell is settled. For each bay, StartCell picks the
 * cheapest reached cell and the prev links are followed back to the entrance. Pull and Sight
 * straighten that chain, and RouteVerdicts.Judge rates the result, with one done map shared across
 * all routes of the walk.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.Linq; using LandscapeSuite.Core.Lay;
namespace LandscapeSuite.Core.Access {
    /// <summary>The path finder. One search outward from every entrance over a grid on the paving,
    /// eight ways: straight cost times the ground factor of the cell reached, plus steps and kerb
    /// costs, and no crossing of walls. Each found way is pulled straight and judged.</summary>
    public static class RouteWalker {
        /// <summary>
        /// Costs add to path lengths in millimetres, so a kerb over the lip weighs like 100 m of
        /// open paving at factor 1, steps like 1 km and an unknown kerb like 6 m. They steer the
        /// search away without forbidding the move. LowFactor is added to a cell's factor, not
        /// multiplied.
        /// </summary>
        public const double KerbCost = 100000, UnknownKerbCost = 6000, StepsCost = 1000000, LowFactor = 3;
        /// <summary>
        /// Scales the heuristic just above the straight distance, so among near-equal keys the cell
        /// nearer the targets pops first; the way found may then cost slightly more than the least.
        /// </summary>
        private const double Tie = 1.001;
        /// <summary>
        /// The first four moves are straight and the last four diagonal. WalkFrom relies on k &lt; 4
        /// meaning straight.
        /// </summary>
        private static readonly int[] DI = { 1, -1, 0, 0, 1, 1, -1, -1 }, DJ = { 0, 0, 1, -1, 1, -1, 1, -1 };

        public static RouteWalk Walk(RouteSite s, RouteRules r, Func<double, string> len) {
            var sw = Stopwatch.StartNew();
            var w = new RouteWalk();
            // The default prints millimetres as metres with two decimals, e.g. 2400 as "2.40".
            // Every early return below still gets its total time from the finally block.
            len = len ?? (v => (v / 1000).ToString("0.00", CultureInfo.InvariantCulture));
            try {
                if (s == null || r == null) { w.NoGround = "nothing was read"; return w; }
                foreach (var x in s.Said) w.Said.Add(x);
                if (s.Doors.Count == 0) { w.NoGround = "no accessible entrance is marked in this drawing (LSACCDOOR marks one)"; return w; }
                string why;
                long t0 = sw.ElapsedMilliseconds;
                var g = RouteGraph.Build(s, r, out why);
                w.MsGrid = sw.ElapsedMilliseconds - t0;
                if (g == null) { w.NoGround = why; return w; }
                w.CellMm = g.Cell; w.Cells = g.Count;
                foreach (var x in g.Said) w.Said.Add(x);
                // With no bays, entrances are both ends of every route, so each door's search also
                // targets all doors, its own included.
                var starts = s.Bays; if (starts.Count == 0) { starts = s.Doors; w.FromDoors = true;
                    w.Said.Add("no accessible bays in this drawing: the walk goes from every entrance to every other"); }
                var done = new Dictionary<long, double>();
                var fac = Factors(g, r);
                var goal = TargetsOf(g, starts, r);
                foreach (var d in s.Doors) {
                    // An entrance may stand up to twice the route width from the paving. off is
                    // its distance to the chosen cell, used below to end the path on the entrance
                    // itself.
                    double off; int src = g.Nearest(d.At, 2 * r.W, out off);
                    float[] dist = null; int[] prev = null;
                    t0 = sw.ElapsedMilliseconds;
                    // When src is negative, dist and prev stay null, so the src < 0 branch must
                    // come before any use of them.
                    if (src >= 0) WalkFrom(g, r, src, goal, fac, out dist, out prev);
                    w.MsWalk += sw.ElapsedMilliseconds - t0;
                    foreach (var p in starts) {
                        if (w.FromDoors && (object)p == (object)d) continue;
                        // Ordinal Id order keeps one route per pair: doors A and B give only the
                        // route with bay side A and door B.
                        if (w.FromDoors && string.CompareOrdinal(p.Id, d.Id) > 0) continue;
                        var rt = new AccessRoute { BayId = p.Id, BayName = p.Name, CarParkId = p.Owner, CarParkName = p.OwnerName,
                                                   DoorId = d.Id, DoorName = d.Name };
                        // Routes are listed even when no way exists; those carry a noway point
                        // instead of a path.
                        w.Routes.Add(rt);
                        if (src < 0) { rt.Points.Add(new RoutePoint { Kind = "noway", Sev = 0, Act = "show", At = d.At, HasAt = true,
                            Text = d.Name + " stands off the paving (no paving within " + len(2 * r.W) + " of it)" }); continue; }
                        int tt = StartCell(g, p, dist, r);
                        // tt is a target cell, so once reached its dist is settled; infinity means
                        // the search ran dry first.
                        if (tt < 0 || float.IsInfinity(dist[tt])) {
                            rt.Points.Add(new RoutePoint { Kind = "noway", Sev = 0, Act = "show", At = p.At, HasAt = true,
                                Text = "no paved way from " + p.Name + " to " + d.Name + (tt < 0 ? " (" + p.Name + " stands off the paving)" : "") });
                            continue;
                        }
                        rt.Found = true;
                        // Cells run from the bay end back to the entrance cell.
                        for (int c = tt; c >= 0; c = prev[c]) { rt.Cells.Add(c); if (c == src) break; }
                        rt.Path = Pull(g, rt.Cells);
                        // The entrance point is appended only when it lies more than 1 mm from its
                        // cell centre and the last pulled point is not already within 1 mm of it.
                        if (off > 1) { if (rt.Path.Count == 0 || (rt.Path[rt.Path.Count - 1] - d.At).Length > 1) rt.Path.Add(d.At); }
                        rt.LengthMm = RouteGeom.Length(rt.Path);
                        t0 = sw.ElapsedMilliseconds;
                        RouteVerdicts.Judge(rt, g, r, len, done, w.Unknown);
                        w.MsJudge += sw.ElapsedMilliseconds - t0;
                    }
                }
                // Worst first; within equal Worst, names in case-insensitive order.
                w.Routes = w.Routes.OrderBy(x => x.Worst).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
                if (r.Defaulted.Count > 0) w.Said.Add("the Code Profile has no " + string.Join(", ", r.Defaulted) + " yet: the placeholder stood in");
                return w;
            } finally { w.Ms = sw.ElapsedMilliseconds; }
        }

        /// <summary>
        /// Among walkable cells centred inside the bay outline, returns the one with least dist.
        /// The first such cell is kept even when none was reached, so the caller's infinity test
        /// reports it. With no outline or no cell inside, it falls back to the nearest cell within
        /// one route width, the same rule TargetsOf uses, so the chosen cell is always a target.
        /// </summary>
        private static int StartCell(RouteGraph g, RouteSite.End st, float[] dist, RouteRules r) {
            int b = -1; float bd = float.PositiveInfinity;
            if (st.Poly != null && st.Poly.Count >= 3) {
                double x0 = st.Poly.Min(p => p.X), x1 = st.Poly.Max(p => p.X), y0 = st.Poly.Min(p => p.Y), y1 = st.Poly.Max(p => p.Y);
                // The outline's bounding box is clamped to the grid, so a bay reaching past the
                // grid edge scans only cells that exist.
                for (int j = Math.Max(0, g.Jy(y0)); j <= Math.Min(g.Ny - 1, g.Jy(y1)); j++)
                    for (int i = Math.Max(0, g.Ix(x0)); i <= Math.Min(g.Nx - 1, g.Ix(x1)); i++) {
                        int c = j * g.Nx + i;
                        if (!g.Walkable(c) || !RouteGeom.Inside(g.Centre(i, j), st.Poly)) continue;
                        if (b < 0 || dist[c] < bd) { b = c; bd = dist[c]; }
                    }
                if (b >= 0) return b;
            }
            double off; return g.Nearest(st.At, r.W, out off);
        }

        private sealed class Targets {
            public bool[] Is; public int Count;
            /// <summary>
            /// Octile distance from p to the box around all target centres, 0 inside it. E.g. dx
            /// 300 and dy 400 give 400 + 0.414 × 300 ≈ 524. Since every factor is at least 1, it
            /// does not exceed the cost to any target centre.
            /// </summary>
            public double H(LayPt p) {
                double dx = p.X < X0 ? X0 - p.X : p.X > X1 ? p.X - X1 : 0, dy = p.Y < Y0 ? Y0 - p.Y : p.Y > Y1 ? p.Y - Y1 : 0;
                return Math.Max(dx, dy) + (Math.Sqrt(2) - 1) * Math.Min(dx, dy);
            }
            public double X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue;
        }
        /// <summary>
        /// A bay adds every walkable cell centred inside its outline. Failing that, it adds its
        /// nearest cell within one route width, or nothing if none is that close.
        /// </summary>
        private static Targets TargetsOf(RouteGraph g, IList<RouteSite.End> starts, RouteRules r) {
            var t = new Targets { Is = new bool[g.Count] };
            Action<int> add = c => {
                // The cell is counted once even when bays share it. Count then tells WalkFrom how
                // many cells to settle before it stops.
                if (c < 0 || t.Is[c]) return;
                t.Is[c] = true; t.Count++;
                var p = g.Centre(c); t.X0 = Math.Min(t.X0, p.X); t.Y0 = Math.Min(t.Y0, p.Y); t.X1 = Math.Max(t.X1, p.X); t.Y1 = Math.Max(t.Y1, p.Y);
            };
            foreach (var p in starts) {
                bool any = false;
                if (p.Poly != null && p.Poly.Count >= 3) {
                    double x0 = p.Poly.Min(q => q.X), x1 = p.Poly.Max(q => q.X), y0 = p.Poly.Min(q => q.Y), y1 = p.Poly.Max(q => q.Y);
                    for (int j = Math.Max(0, g.Jy(y0)); j <= Math.Min(g.Ny - 1, g.Jy(y1)); j++)
                        for (int i = Math.Max(0, g.Ix(x0)); i <= Math.Min(g.Nx - 1, g.Ix(x1)); i++) {
                            int c = j * g.Nx + i;
                            if (g.Walkable(c) && RouteGeom.Inside(g.Centre(i, j), p.Poly)) { add(c); any = true; }
                        }
                }
                if (!any) { double off; add(g.Nearest(p.At, r.W, out off)); }
            }
            return t;
        }
        /// <summary>What standing in a cell costs: 1, up to x3 where the clearance is under half the
        /// route width, and more again under low headroom. Cells off the paving stay 0.</summary>
        private static float[] Factors(RouteGraph g, RouteRules r) {
            var f = new float[g.Count];
            double d50 = r.W / 2;
            for (int c = 0; c < f.Length; c++) {
                // A factor of 0 is what WalkFrom reads as off the paving.
                if (!g.Walkable(c)) continue;
                double x = 1;
                double clear = g.ClearMm(c);
                // With W 1200, d50 is 600: 300 clear gives 1 + 2 × 0.5 = 2, and 0 clear gives 3.
                // Low headroom adds 3 more, up to 6.
                if (clear < d50) x += 2 * (1 - clear / d50);
                if (g.IsLow(c)) x += LowFactor;
                f[c] = (float)x;
            }
            return f;
        }

        /// <summary>
        /// A* with lazy deletion: stale heap entries are skipped through done, and a popped cell's
        /// dist is final. The loop ends when the heap empties or every target has popped, so cells
        /// never popped may keep a dist that is too high.
        /// </summary>
        private static void WalkFrom(RouteGraph g, RouteRules r, int src, Targets tg, float[] fac, out float[] dist, out int[] prev) {
            int n = g.Count, nx = g.Nx, ny = g.Ny;
            dist = new float[n]; prev = new int[n];
            var done = new bool[n];
            for (int c = 0; c < n; c++) { dist[c] = float.PositiveInfinity; prev[c] = -1; }
            var line = g.LineCells();
            var open = new Heap(16384);
            dist[src] = 0; open.Push(src, (float)tg.H(g.Centre(src)));
            // Cell is in millimetres: on 100 mm cells, a straight move into a factor-2 cell costs
            // 200 and a diagonal costs about 283.
            double step = g.Cell, diag = g.Cell * Math.Sqrt(2);
            // With no targets, left starts at 0 and the loop never runs.
            int left = tg.Count;
            while (open.Count > 0 && left > 0) {
                float unused; int c = open.Pop(out unused);
                if (done[c]) continue;
                done[c] = true;
                if (tg.Is[c]) left--;
                float dc = dist[c];
                int ci = c % nx, cj = c / nx;
                bool spanC = line[c];
                bool stepsC = g.IsSteps(c);
                for (int k = 0; k < 8; k++) {
                    int i = ci + DI[k], j = cj + DJ[k];
                    if (i < 0 || j < 0 || i >= nx || j >= ny) continue;
                    int nb = j * nx + i;
                    if (done[nb] || fac[nb] == 0) continue;
                    // A diagonal needs both side cells walkable, so the way never cuts a corner
                    // off the paving.
                    if (k >= 4 && !(fac[cj * nx + i] != 0 && fac[j * nx + ci] != 0)) continue;
                    double add = 0;
                    // Charged only on entering steps from a cell that is not steps, so a run of
                    // step cells pays once and stepping off is free.
                    if (!stepsC && g.IsSteps(nb)) add += StepsCost;
                    // Only moves touching cells flagged by LineCells pay for the segment tests
                    // against walls and kerbs.
                    if (spanC || line[nb]) {
                        var pa = g.Centre(ci, cj); var pb = g.Centre(i, j);
                        // A wall blocks the move outright, while a kerb only adds cost.
                        if (g.WallBetween(pa, pb)) continue;
                        foreach (var hit in g.KerbsCrossed(pa, pb)) {
                            // Kerbs within a cut add nothing; a known kerb adds cost only when its
                            // upstand is over the lip.
                            if (hit.InCut) continue;
                            var kb = g.Site.Kerbs[hit.Kerb];
                            if (!kb.Known) add += UnknownKerbCost;
                            else if (kb.UpstandMm > r.Lip) add += KerbCost;
                        }
                    }
                    var nd = (float)(dc + (k < 4 ? step : diag) * fac[nb] + add);
                    // Only a cheaper arrival updates prev; on a tie, the first way found stays.
                    if (nd >= dist[nb]) continue;
                    dist[nb] = nd; prev[nb] = c;
                    open.Push(nb, nd + (float)(Tie * tg.H(new LayPt(g.X0 + (i + .5) * step, g.Y0 + (j + .5) * step))));
                }
            }
        }

        /// <summary>String pulling through the cell centres: each point is the farthest down the way
        /// still in straight sight of the last, over walkable cells without steps or low headroom and
        /// no narrower than the narrowest passed. Walls and kerbs are tested only where the sight line
        /// touches cells they cross.</summary>
        private static List<LayPt> Pull(RouteGraph g, List<int> cells) {
            // Points come out in list order, the bay end first in Walk. best starts at anchor + 1
            // with no sight test, so each round advances at least one cell and the loop ends.
            var p = new List<LayPt>();
            if (cells.Count == 0) return p;
            var touched = g.LineCells();
            int anchor = 0; p.Add(g.Centre(cells[0]));
            while (anchor < cells.Count - 1) {
                int best = anchor + 1; double least = Math.Min(g.ClearMm(cells[anchor]), g.ClearMm(cells[best]));
                for (int i = anchor + 2; i < cells.Count; i++) {
                    // least holds the narrowest clearance passed so far, so a shortcut may not
                    // squeeze through anything narrower.
                    least = Math.Min(least, g.ClearMm(cells[i - 1]));
                    if (!Sight(g, touched, g.Centre(cells[anchor]), g.Centre(cells[i]), least)) break;
                    best = i;
                }
                p.Add(g.Centre(cells[best])); anchor = best;
            }
            return p;
        }
        private static bool Sight(RouteGraph g, bool[] touched, LayPt a, LayPt b, double least) {
            double len = (b - a).Length;
            // Samples every half cell, ends included: a 450 mm segment on 100 mm cells gives n = 9
            // and 10 samples.
            int n = Math.Max(1, (int)Math.Ceiling(len / (g.Cell / 2)));
            bool any = false;
            for (int i = 0; i <= n; i++) {
                int c = g.CellOf(a + (b - a) * (i / (double)n));
                if (!g.Walkable(c) || g.IsSteps(c) || g.IsLow(c)) return false;
                // Half a cell of slack, as samples land off cell centres.
                if (g.ClearMm(c) + g.Cell / 2 < least) return false;
                if (touched[c]) any = true;
            }
            // Wall and kerb tests run only when a sample fell in a flagged cell. Any kerb crossed,
            // even in a cut, refuses the shortcut.
            return !any || (!g.WallBetween(a, b) && g.KerbsCrossed(a, b).Count == 0);
        }

        /// <summary>Slim binary min-heap for the open list.</summary>
        private sealed class Heap {
            private int[] _c; private float[] _k; private int _n;
            /// <summary>
            /// Capacity is at least 16, and Push doubles both arrays when full.
            /// </summary>
            public Heap(int cap) { _c = new int[Math.Max(16, cap)]; _k = new float[_c.Length]; }
            public int Count { get { return _n; } }
            public void Push(int c, float k) {
                if (_n == _c.Length) { Array.Resize(ref _c, _n * 2); Array.Resize(ref _k, _n * 2); }
                int i = _n++;
                // Sifting up stops at a parent with an equal or lower key, so a new entry settles
                // below equal keys already there.
                for (; i > 0; ) { int p = (i - 1) >> 1; if (_k[p] <= k) break; _c[i] = _c[p]; _k[i] = _k[p]; i = p; }
                _c[i] = c; _k[i] = k;
            }
            public int Pop(out float k) {
                // Pop takes no check for an empty heap. WalkFrom pops only while Count is above 0.
                int top = _c[0]; k = _k[0];
                // The last entry is lifted out and sifted down from the root. If the heap just
                // became empty, there is nothing to place back.
                int last = _c[--_n]; float lk = _k[_n]; int i = 0;
                for (;;) {
                    int l = 2 * i + 1; if (l >= _n) break;
                    int m = l + 1; if (m < _n && _k[m] < _k[l]) l = m;
                    if (_k[l] >= lk) break;
                    _c[i] = _c[l]; _k[i] = _k[l]; i = l;
                }
                if (_n > 0) { _c[i] = last; _k[i] = lk; }
                return top;
            }
        }
    }
}
