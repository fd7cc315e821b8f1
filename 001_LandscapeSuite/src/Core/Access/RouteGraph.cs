using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// The grid the route test walks over: square cells over the paving, steps and ramps of a
    /// RouteSite, each known as walkable or not, on steps or not, under low headroom or not, with
    /// its clearance to the nearest edge, block or wall. The walls and kerbs stay lines, tested
    /// where a move crosses them; the cells they pass through are marked so the tests run only
    /// there.
    /// </summary>
    public sealed class RouteGraph
    {
        /// <summary>The most cells a grid may have; a larger site takes larger cells.</summary>
        private const int MaxCells = 4000000;

        /// <summary>One kerb a move crosses: which kerb, where, and whether in a kerb cut.</summary>
        public sealed class KerbHit
        {
            public int Kerb;
            public LayPt At;
            public bool InCut;
        }

        public RouteSite Site { get; private set; }
        /// <summary>The cell's side, mm.</summary>
        public double Cell { get; private set; }
        public int Nx { get; private set; }
        public int Ny { get; private set; }
        /// <summary>The grid's lower-left corner.</summary>
        public double X0 { get; private set; }
        public double Y0 { get; private set; }
        public int Count { get { return Nx * Ny; } }
        /// <summary>What the build had to say about the grid.</summary>
        public List<string> Said = new List<string>();

        private bool[] _walk, _steps, _low, _line;
        private float[] _clear;

        private RouteGraph() { }

        /// <summary>The grid for a site under the rules: a cell of a third of the route width.
        /// Null, with why, when there is no ground to walk.</summary>
        public static RouteGraph Build(RouteSite s, RouteRules r, out string why)
        {
            why = "";
            if (s == null) { why = "nothing was read"; return null; }
            var outers = s.Areas.Where(a => a.Loops.Count > 0 && a.Loops[0].Count >= 3).ToList();
            if (outers.Count == 0) { why = "no paving is drawn as a closed outline in this drawing"; return null; }
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var a in outers)
                foreach (var p in a.Loops[0])
                { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
            double cell = Math.Max(50, (r != null && r.W > 0 ? r.W : 1500) / 3);
            var g = new RouteGraph { Site = s };
            // A site too big for the grid takes larger cells, and says so.
            while ((Math.Ceiling((x1 - x0) / cell) + 2) * (Math.Ceiling((y1 - y0) / cell) + 2) > MaxCells) cell *= 1.5;
            if (r != null && cell > r.W / 3 + 1e-6)
                g.Said.Add("the site is large: the walk's grid is " + cell.ToString("0", CultureInfo.InvariantCulture) + " mm a cell");
            g.Cell = cell;
            // One cell of margin all round, so every walkable cell has a blocked neighbour
            // outside the ground.
            g.X0 = x0 - cell; g.Y0 = y0 - cell;
            g.Nx = (int)Math.Ceiling((x1 - x0) / cell) + 2;
            g.Ny = (int)Math.Ceiling((y1 - y0) / cell) + 2;
            int n = g.Count;
            g._walk = new bool[n]; g._steps = new bool[n]; g._low = new bool[n]; g._line = new bool[n];
            double headroom = r != null ? r.Headroom : RouteRules.Default("route_headroom");

            foreach (var a in outers)
            {
                double ax0 = a.Loops[0].Min(p => p.X), ax1 = a.Loops[0].Max(p => p.X);
                double ay0 = a.Loops[0].Min(p => p.Y), ay1 = a.Loops[0].Max(p => p.Y);
                bool steps = a.Kind == RouteSite.Steps;
                for (int j = Math.Max(0, g.Jy(ay0)); j <= Math.Min(g.Ny - 1, g.Jy(ay1)); j++)
                    for (int i = Math.Max(0, g.Ix(ax0)); i <= Math.Min(g.Nx - 1, g.Ix(ax1)); i++)
                    {
                        var c = g.Centre(i, j);
                        if (!RouteGeom.Inside(c, a.Loops[0])) continue;
                        // Further loops are holes in the area.
                        if (a.Loops.Skip(1).Any(h => RouteGeom.Inside(c, h))) continue;
                        int k = j * g.Nx + i;
                        g._walk[k] = true;
                        if (steps) g._steps[k] = true;
                    }
            }
            // Blocks stand in the way: a closed one over the cells inside it, an open one over
            // the cells it passes through.
            foreach (var b in s.Blocks)
            {
                if (b.Pts.Count == 0) continue;
                if (b.Closed && b.Pts.Count >= 3)
                {
                    for (int j = Math.Max(0, g.Jy(b.Pts.Min(p => p.Y))); j <= Math.Min(g.Ny - 1, g.Jy(b.Pts.Max(p => p.Y))); j++)
                        for (int i = Math.Max(0, g.Ix(b.Pts.Min(p => p.X))); i <= Math.Min(g.Nx - 1, g.Ix(b.Pts.Max(p => p.X))); i++)
                            if (RouteGeom.Inside(g.Centre(i, j), b.Pts)) g._walk[j * g.Nx + i] = false;
                }
                foreach (int c in g.Through(b.Pts, b.Closed)) g._walk[c] = false;
            }
            foreach (var w in s.Walls) foreach (int c in g.Through(w.Pts, w.Closed)) g._line[c] = true;
            foreach (var k in s.Kerbs) foreach (int c in g.Through(k.Pts, false)) g._line[c] = true;
            // Low headroom: under the crown of a plant whose clear stem is under the headroom.
            foreach (var p in s.Plants)
            {
                if (!p.ClearStemMm.HasValue || p.ClearStemMm.Value >= headroom || p.CrownMm <= 0) continue;
                double rad = p.CrownMm / 2;
                for (int j = Math.Max(0, g.Jy(p.At.Y - rad)); j <= Math.Min(g.Ny - 1, g.Jy(p.At.Y + rad)); j++)
                    for (int i = Math.Max(0, g.Ix(p.At.X - rad)); i <= Math.Min(g.Nx - 1, g.Ix(p.At.X + rad)); i++)
                        if ((g.Centre(i, j) - p.At).Length <= rad) g._low[j * g.Nx + i] = true;
            }
            g.Clearance();
            if (!g._walk.Any(x => x)) { why = "the paving outlines hold no walkable ground at a " + cell.ToString("0", CultureInfo.InvariantCulture) + " mm grid"; return null; }
            return g;
        }

        /// <summary>The clearance of every cell: the distance from its centre to the edge of the
        /// nearest cell that is off the ground or carries a wall (two-pass chamfer).</summary>
        private void Clearance()
        {
            int n = Count;
            var d = new float[n];
            for (int c = 0; c < n; c++)
            {
                bool wall = _line[c] && WallIn(c);
                d[c] = !_walk[c] || wall ? 0f : float.PositiveInfinity;
            }
            float st = (float)Cell, dg = (float)(Cell * Math.Sqrt(2));
            for (int j = 0; j < Ny; j++)
                for (int i = 0; i < Nx; i++)
                {
                    int c = j * Nx + i;
                    if (i > 0) d[c] = Math.Min(d[c], d[c - 1] + st);
                    if (j > 0)
                    {
                        d[c] = Math.Min(d[c], d[c - Nx] + st);
                        if (i > 0) d[c] = Math.Min(d[c], d[c - Nx - 1] + dg);
                        if (i < Nx - 1) d[c] = Math.Min(d[c], d[c - Nx + 1] + dg);
                    }
                }
            for (int j = Ny - 1; j >= 0; j--)
                for (int i = Nx - 1; i >= 0; i--)
                {
                    int c = j * Nx + i;
                    if (i < Nx - 1) d[c] = Math.Min(d[c], d[c + 1] + st);
                    if (j < Ny - 1)
                    {
                        d[c] = Math.Min(d[c], d[c + Nx] + st);
                        if (i < Nx - 1) d[c] = Math.Min(d[c], d[c + Nx + 1] + dg);
                        if (i > 0) d[c] = Math.Min(d[c], d[c + Nx - 1] + dg);
                    }
                }
            // From the blocked cell's centre to its edge is half a cell.
            for (int c = 0; c < n; c++) d[c] = d[c] > 0 ? Math.Max(0f, d[c] - st / 2) : 0f;
            _clear = d;
        }

        /// <summary>Whether a wall passes through the cell.</summary>
        private bool WallIn(int c)
        {
            int i = c % Nx, j = c / Nx;
            double h = Cell / 2;
            var ctr = Centre(i, j);
            foreach (var w in Site.Walls)
            {
                int seg;
                if (RouteGeom.DistToLine(ctr, w.Pts, w.Closed, out seg) <= h * Math.Sqrt(2)) return true;
            }
            return false;
        }

        /// <summary>The cells a polyline passes through, sampled at a quarter cell.</summary>
        private IEnumerable<int> Through(IList<LayPt> pts, bool closed)
        {
            var seen = new HashSet<int>();
            if (pts == null || pts.Count == 0) yield break;
            int n = pts.Count, count = closed ? n : n - 1;
            if (count <= 0) { int c0 = CellOf(pts[0]); if (c0 >= 0) yield return c0; yield break; }
            for (int s = 0; s < count; s++)
            {
                LayPt a = pts[s], b = pts[(s + 1) % n];
                int k = Math.Max(1, (int)Math.Ceiling((b - a).Length / (Cell / 4)));
                for (int t = 0; t <= k; t++)
                {
                    int c = CellOf(a + (b - a) * (t / (double)k));
                    if (c >= 0 && seen.Add(c)) yield return c;
                }
            }
        }

        public int Ix(double x) { return (int)Math.Floor((x - X0) / Cell); }
        public int Jy(double y) { return (int)Math.Floor((y - Y0) / Cell); }
        public LayPt Centre(int i, int j) { return new LayPt(X0 + (i + .5) * Cell, Y0 + (j + .5) * Cell); }
        public LayPt Centre(int c) { return Centre(c % Nx, c / Nx); }

        /// <summary>The cell holding the point; -1 off the grid.</summary>
        public int CellOf(LayPt p)
        {
            int i = Ix(p.X), j = Jy(p.Y);
            return i < 0 || j < 0 || i >= Nx || j >= Ny ? -1 : j * Nx + i;
        }

        public bool Walkable(int c) { return c >= 0 && c < Count && _walk[c]; }
        public bool IsSteps(int c) { return c >= 0 && c < Count && _steps[c]; }
        public bool IsLow(int c) { return c >= 0 && c < Count && _low[c]; }
        /// <summary>The cell's clearance to the nearest edge, block or wall, mm; 0 off the
        /// ground.</summary>
        public double ClearMm(int c) { return c >= 0 && c < Count ? _clear[c] : 0; }
        /// <summary>The cells walls and kerbs pass through, by cell.</summary>
        public bool[] LineCells() { return _line; }

        /// <summary>Whether the point stands on walkable ground.</summary>
        public bool Free(LayPt p) { return Walkable(CellOf(p)); }
        public bool OnSteps(LayPt p) { return IsSteps(CellOf(p)); }

        /// <summary>Whether the point lies inside a kerb cut.</summary>
        public bool InCut(LayPt p)
        {
            return Site.Cuts.Any(k => k.Pts.Count >= 3 && RouteGeom.Inside(p, k.Pts));
        }

        /// <summary>The walkable cell whose centre is nearest the point, within reach; -1 when
        /// none is. off is the distance to it.</summary>
        public int Nearest(LayPt p, double reach, out double off)
        {
            off = double.PositiveInfinity;
            int best = -1;
            int r = (int)Math.Ceiling(reach / Cell) + 1;
            int ci = Ix(p.X), cj = Jy(p.Y);
            for (int j = Math.Max(0, cj - r); j <= Math.Min(Ny - 1, cj + r); j++)
                for (int i = Math.Max(0, ci - r); i <= Math.Min(Nx - 1, ci + r); i++)
                {
                    int c = j * Nx + i;
                    if (!_walk[c]) continue;
                    double d = (Centre(i, j) - p).Length;
                    if (d <= reach && d < off) { off = d; best = c; }
                }
            return best;
        }

        /// <summary>Whether the straight move a–b crosses a wall.</summary>
        public bool WallBetween(LayPt a, LayPt b)
        {
            LayPt x;
            foreach (var w in Site.Walls)
            {
                int n = w.Pts.Count, count = w.Closed ? n : n - 1;
                for (int s = 0; s < count; s++)
                    if (RouteGeom.Cross(a, b, w.Pts[s], w.Pts[(s + 1) % n], out x)) return true;
            }
            return false;
        }

        /// <summary>The kerbs the straight move a–b crosses, each once, where it first crosses
        /// it.</summary>
        public List<KerbHit> KerbsCrossed(LayPt a, LayPt b)
        {
            var hits = new List<KerbHit>();
            LayPt x;
            for (int k = 0; k < Site.Kerbs.Count; k++)
            {
                var pts = Site.Kerbs[k].Pts;
                KerbHit hit = null;
                for (int s = 0; s + 1 < pts.Count; s++)
                {
                    if (!RouteGeom.Cross(a, b, pts[s], pts[s + 1], out x)) continue;
                    if (hit == null || (x - a).Length < (hit.At - a).Length) hit = new KerbHit { Kerb = k, At = x };
                }
                if (hit == null) continue;
                hit.InCut = InCut(hit.At);
                hits.Add(hit);
            }
            return hits;
        }

        /// <summary>How far from the point the ground runs along the direction before it ends,
        /// meets a block or crosses a wall, up to look.</summary>
        public double Ray(LayPt at, LayPt dir, double look)
        {
            double l = dir.Length;
            if (l < 1e-12) return 0;
            LayPt u = dir * (1 / l);
            double step = Cell / 4, last = 0;
            for (double t = step; t <= look + 1e-9; t += step)
            {
                LayPt q = at + u * t;
                int c = CellOf(q);
                if (!Walkable(c)) return last;
                if (_line[c] && WallBetween(at + u * last, q)) return last;
                last = t;
            }
            return look;
        }
    }
}
