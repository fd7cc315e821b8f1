/*
 * Lays out screen-space labels and picks out the prims that cross a view window. PaperLabels.Place
 * handles label asks in list order, so earlier asks claim space first. Each ask goes at the first
 * free corner beside one of its anchors, or is folded into a same-words label already placed.
 * RimAnchors supplies anchors by sampling loop outlines at a pixel step and thinning the samples.
 * PaperIndex buckets prim boxes into a uniform grid once at construction. Window queries then
 * gather candidates from those buckets plus a list of oversize prims, and an exact box test
 * filters them.
 */
namespace LandscapeSuite.Core.Laying
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using LandscapeSuite.Core.Lay;

    public static class PaperLabels
    {
        /// <summary>
        /// Off is the gap between anchor and label box, Apart the least clearance between two
        /// labels, and Margin the clearance kept from the pane edge, all in the units of paneW and
        /// paneH.
        /// </summary>
        public const double Off = 6, Apart = 3, Margin = 2;

        /// <summary>
        /// Each LabelPut is one placed spot, and it may carry several Marks when later asks with
        /// the same words found no spot of their own; an ask with no spot and no same-words label
        /// is dropped.
        /// </summary>
        public static List<LabelPut> Place(IList<LabelAsk> asks, double paneW, double paneH)
        {
            var L = new List<LabelPut>();
            if (asks == null) return L;
            foreach (var a in asks)
            {
                if (a == null || a.Anchors == null || a.Anchors.Count == 0) continue;
                LabelPut put = null;
                // Anchors are tried in list order and, for each, the four Corners candidates in
                // turn; the first candidate inside the margins and clear of every label placed so
                // far wins.
                foreach (var anchor in a.Anchors)
                {
                    foreach (var p in Corners(anchor, a.W, a.H))
                    {
                        if (p.X < Margin || p.Y < Margin
                            || p.X + a.W > paneW - Margin || p.Y + a.H > paneH - Margin) continue;
                        if (L.Any(q => Overlap(q, p.X, p.Y, a.W, a.H))) continue;
                        put = new LabelPut { X = p.X, Y = p.Y, W = a.W, H = a.H,
                            Words = a.Words ?? "", Anchor = anchor };
                        break;
                    }
                    if (put != null) break;
                }
                if (put != null) { put.Marks.Add(a.Mark); L.Add(put); continue; }
                // No clean spot: hang it against the nearest same-words label.
                var first = a.Anchors[0];
                // Distance is measured from the first anchor only, to the nearest point of each
                // candidate box; on a tie the earlier label wins because OrderBy is stable.
                var near = L.Where(q => q.Words == (a.Words ?? "")).OrderBy(q => Dist(q, first)).FirstOrDefault();
                if (near != null) near.Marks.Add(a.Mark);
            }
            return L;
        }

        /// <summary>
        /// Yields box origins with the box spanning w and h in positive X and Y; e.g. anchor
        /// (100,100), w 40, h 10 gives (106,84), (54,84), (106,106), (54,106).
        /// </summary>
        private static IEnumerable<LayPt> Corners(LayPt p, double w, double h)
        {
            yield return new LayPt(p.X + Off, p.Y - Off - h);
            yield return new LayPt(p.X - Off - w, p.Y - Off - h);
            yield return new LayPt(p.X + Off, p.Y + Off);
            yield return new LayPt(p.X - Off - w, p.Y + Off);
        }

        /// <summary>
        /// Boxes count as overlapping unless more than Apart apart on some axis; e.g. a label at X
        /// 0..10 and a candidate at x 12 overlap in X because 12 &lt; 10 + 3.
        /// </summary>
        private static bool Overlap(LabelPut q, double x, double y, double w, double h)
            => x < q.X + q.W + Apart && x + w + Apart > q.X && y < q.Y + q.H + Apart && y + h + Apart > q.Y;

        /// <summary>
        /// Clamps the point into the box and measures to the clamped point, so a point inside the
        /// box gives 0.
        /// </summary>
        private static double Dist(LabelPut q, LayPt p)
        {
            double x = Math.Max(q.X, Math.Min(p.X, q.X + q.W));
            double y = Math.Max(q.Y, Math.Min(p.Y, q.Y + q.H));
            return Math.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y));
        }

        /// <summary>
        /// Walks every edge of each loop, including the closing edge from the last point back to
        /// the first. Each edge gets n evenly spaced points, with n the length over stepPx rounded
        /// up and kept between 1 and 400. The edge's end point is skipped because it starts the
        /// next edge; e.g. length 50 with step 24 gives n 3 and points at 0, 16.7 and 33.3.
        /// </summary>
        public static List<LayPt> RimAnchors(IList<LayPt[]> loopsPx, double paneW, double paneH,
            double stepPx = 24, int most = 24, double inset = 4)
        {
            var pts = new List<LayPt>();
            if (loopsPx == null) return pts;
            foreach (var lp in loopsPx)
            {
                if (lp == null || lp.Length < 2) continue;
                for (int i = 0; i < lp.Length; i++)
                {
                    var a = lp[i]; var b = lp[(i + 1) % lp.Length];
                    double len = (b - a).Length;
                    // Math.Max(1, stepPx) keeps a zero or negative step from dividing by zero.
                    int n = Math.Max(1, (int)Math.Ceiling(len / Math.Max(1, stepPx)));
                    if (n > 400) n = 400;
                    for (int k = 0; k < n; k++)
                    {
                        var p = a + (b - a) * (k / (double)n);
                        if (p.X < inset || p.Y < inset || p.X > paneW - inset || p.Y > paneH - inset) continue;
                        pts.Add(p);
                    }
                }
            }
            // Spread them out: order by rows of half a step, then keep points at least half a step apart.
            var kept = pts.OrderBy(p => Math.Round(p.Y / Math.Max(1, stepPx / 2))).ThenBy(p => p.X).ToList();
            // Greedy thinning in row-then-X order keeps a point only if it lies at least half a
            // step from every kept point, stopping at most points, so lower-Y rows fill the quota
            // first.
            var pick = new List<LayPt>();
            foreach (var p in kept)
            {
                if (pick.Count >= most) break;
                if (pick.Any(q => (q - p).Length < stepPx / 2)) continue;
                pick.Add(p);
            }
            return pick;
        }
    }

    // ---------------------------------------------------------------
    // PaperIndex: the view's spatial index. A pan or zoom asks it
    // "what crosses the window?" and gets back a handful of prims
    // instead of the whole set.
    // ---------------------------------------------------------------
    public sealed class PaperIndex
    {
        /// <summary>
        /// Side of a square grid cell in prim box units; a non-positive argument becomes 1.
        /// </summary>
        private readonly double _cell;
        /// <summary>
        /// Maps a combined cell key to the indexes into All of each prim whose box touches that
        /// cell.
        /// </summary>
        private readonly Dictionary<long, List<int>> _grid = new Dictionary<long, List<int>>();
        /// <summary>
        /// Indexes of prims spanning more than 1024 cells; they bypass the grid and join every
        /// query's candidates.
        /// </summary>
        private readonly List<int> _vast = new List<int>();
        /// <summary>
        /// Sorted by Order, keeping input order on ties; a prim's position here is the index stored
        /// in the grid.
        /// </summary>
        public readonly List<PaperPrim> All;

        public PaperIndex(IEnumerable<PaperPrim> prims, double cell)
        {
            All = (prims ?? Enumerable.Empty<PaperPrim>())
                .Where(p => p != null).OrderBy(p => p.Order).ToList();
            _cell = cell > 0 ? cell : 1.0;
            for (int i = 0; i < All.Count; i++)
            {
                var p = All[i];
                long x0 = (long)Math.Floor(p.X0 / _cell), x1 = (long)Math.Floor(p.X1 / _cell);
                long y0 = (long)Math.Floor(p.Y0 / _cell), y1 = (long)Math.Floor(p.Y1 / _cell);
                // E.g. cell 10 with a box X 0..400, Y 0..300 covers 41 × 31 = 1271 cells, so it
                // goes to _vast.
                if ((x1 - x0 + 1) * (y1 - y0 + 1) > 1024) { _vast.Add(i); continue; } // too large for the grid
                for (long x = x0; x <= x1; x++)
                    for (long y = y0; y <= y1; y++)
                    {
                        long key = x * 2000003L + y;
                        if (!_grid.TryGetValue(key, out var b)) _grid[key] = b = new List<int>();
                        b.Add(i);
                    }
            }
        }

        public double Cell { get { return _cell; } }
        public int Count { get { return All.Count; } }

        /// <summary>survivors whose box REALLY crosses the window (exact
        /// rejection of the grid's overshoot), in build order.</summary>
        public List<PaperPrim> Query(double x0, double y0, double x1, double y1)
        {
            var hit = new HashSet<int>(_vast);               // large prims, always
            long gx0 = (long)Math.Floor(x0 / _cell), gx1 = (long)Math.Floor(x1 / _cell);
            long gy0 = (long)Math.Floor(y0 / _cell), gy1 = (long)Math.Floor(y1 / _cell);
            if ((gx1 - gx0 + 1) * (gy1 - gy0 + 1) > 40000)   // a window over 40000 cells: take everything
            {
                for (int i = 0; i < All.Count; i++) hit.Add(i);
            }
            else
            {
                for (long x = gx0; x <= gx1; x++)
                    for (long y = gy0; y <= gy1; y++)
                        if (_grid.TryGetValue(x * 2000003L + y, out var b))
                            foreach (int i in b) hit.Add(i);
            }
            // Touching edges count as crossing; this drops candidates whose cells meet the window
            // but whose boxes do not.
            var keep = hit.Where(i =>
            {
                var p = All[i];
                return !(p.X1 < x0 || p.X0 > x1 || p.Y1 < y0 || p.Y0 > y1);
            }).ToList();
            // Sorting indexes replaces HashSet order with All order.
            keep.Sort();
            return keep.Select(i => All[i]).ToList();
        }
    }
}
