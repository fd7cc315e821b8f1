using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// Splits a layout's surfaces by role: the share of the paved pieces under the plants' crowns, the paved area, and <c>PlantM2</c> as what is left of the site. Sampled on a regular grid over the bounding box.
    /// </summary>
    public static class CarParkShade
    {
        private const double Step = 500;

        /// <summary>
        /// Piece roles counted as paved surface.
        /// </summary>
        public static readonly HashSet<string> PavedRoles = new HashSet<string>
        {
            "bay", "acc", "zone", "ev", "fam", "turn", "aisle", "entry"
        };

        public static void Measure(CarParkRegion site, CarParkLayout L, double crownMm)
        {
            var paved = new List<IList<LayPt>>();
            List<LayPt> ringOut = null, ringIn = null;
            foreach (var pc in L.Pieces)
            {
                if (pc.Role == "ring")
                {
                    // The first ring piece found is taken as outer, the second as inner; any later
                    // ring piece replaces the inner one.
                    if (ringOut == null) ringOut = pc.Q; else ringIn = pc.Q;
                }
                else if (PavedRoles.Contains(pc.Role))
                    paved.Add(pc.Q);
            }
            // The larger of the two ring loops is the outer one.
            if (ringOut != null && ringIn != null && CarParkGeom.Area(ringIn) > CarParkGeom.Area(ringOut))
            {
                var t = ringOut; ringOut = ringIn; ringIn = t;
            }
            var discs = new List<CarParkDisc>();
            // A plant with no positive crown size of its own takes the crown size passed in.
            foreach (var p in L.Plants) discs.Add(new CarParkDisc(p.At, p.CrownMm > 0 ? p.CrownMm : crownMm));
            double pavedM2;
            L.Shade = Share(paved, ringOut, ringIn, discs, out pavedM2);
            L.PavedM2 = pavedM2;
            // What is left of the site is planting.
            double site2 = site != null ? CarParkGeom.Area(site.Outer) / 1e6 : 0;
            // Planting is site area less paved area, floored at zero because sampled paving can
            // exceed the site outline.
            L.PlantM2 = Math.Max(0, site2 - pavedM2);
        }

        /// <summary>
        /// Share of <paramref name="paved"/>+<paramref name="ringOut"/>\<paramref name="ringIn"/> (plus <paramref name="pave"/> when given) under the crowns, sampled row by row on a <see cref="Step"/> grid; <paramref name="pavedM2"/> is the sampled paved area in square metres.
        /// </summary>
        public static double Share(IList<IList<LayPt>> paved, IList<LayPt> ringOut, IList<LayPt> ringIn, IList<CarParkDisc> plants, out double pavedM2, IList<IList<LayPt>> pave = null)
        {
            pavedM2 = 0;
            var paveBox = new List<double[]>();
            double xA = double.MaxValue, yA = double.MaxValue, xB = double.MinValue, yB = double.MinValue;
            foreach (var q in paved)
            {
                double x1, y1, x2, y2; CarParkGeom.Box(q, out x1, out y1, out x2, out y2);
                paveBox.Add(new[] { x1, y1, x2, y2 });
                xA = Math.Min(xA, x1); yA = Math.Min(yA, y1); xB = Math.Max(xB, x2); yB = Math.Max(yB, y2);
            }
            if (ringOut != null) { double x1, y1, x2, y2; CarParkGeom.Box(ringOut, out x1, out y1, out x2, out y2); xA = Math.Min(xA, x1); yA = Math.Min(yA, y1); xB = Math.Max(xB, x2); yB = Math.Max(yB, y2); }
            if (pave != null) foreach (var q in pave) { double x1, y1, x2, y2; CarParkGeom.Box(q, out x1, out y1, out x2, out y2); xA = Math.Min(xA, x1); yA = Math.Min(yA, y1); xB = Math.Max(xB, x2); yB = Math.Max(yB, y2); }
            // With nothing to sample the box stays inverted; pavedM2 stays zero and the share is
            // zero.
            if (xB < xA) return 0;
            long paveN = 0, shadeN = 0;
            var xs = new List<double>();
            // Sample points sit at cell centres, half a 500 mm step in from the box edge, so each
            // point stands for one 0.25 m² cell; a box under half a step wide yields no column.
            for (var x = xA + 250.0; x < xB; x += Step) xs.Add(x);
            int W = xs.Count;
            if (W == 0) return 0;
            var ys = new List<double>();
            for (var y = yA + 250.0; y < yB; y += Step) ys.Add(y);
            // Reach limits each row to the crowns whose vertical span meets it, so rows far from
            // any plant skip the crown test.
            var reach = Reach(plants, ys);
            var hitOut = new bool[W]; var hitIn = new bool[W]; var hitBand = new bool[W]; var hit = new bool[W];
            var cuts = new List<double>();
            for (int row = 0; row < ys.Count; row++)
            {
                double y = ys[row];
                Array.Clear(hit, 0, W);
                if (ringOut != null)
                {
                    Array.Clear(hitOut, 0, W);
                    Mark(ringOut, y, xs, hitOut, cuts);
                    if (ringIn != null)
                    {
                        Array.Clear(hitIn, 0, W);
                        Mark(ringIn, y, xs, hitIn, cuts);
                    }
                    // The ring band is what lies inside the outer loop but not the inner one.
                    for (int i = 0; i < W; i++)
                        if (hitOut[i] && (ringIn == null || !hitIn[i])) hit[i] = true;
                }
                // The extra outlines are crossed together, so where they overlap or nest the
                // pairing of their crossings decides what counts as inside.
                if (pave != null && pave.Count > 0) MarkAll(pave, y, xs, hit, cuts);
                for (int k = 0; k < paved.Count; k++)
                {
                    var b = paveBox[k];
                    if (y < b[1] || y > b[3]) continue;  // this row misses the polygon's box
                    Mark(paved[k], y, xs, hit, cuts);
                }
                for (int i = 0; i < W; i++) if (hit[i]) paveN++;
                if (reach != null && reach[row] != null)
                {
                    Array.Clear(hitBand, 0, W);
                    foreach (var k in reach[row])
                    {
                        var d = plants[k];
                        // The window is widened by 1 mm past the radius so a point on the crown's
                        // edge is not lost to rounding; Abs keeps a negative crown size from
                        // giving an empty window.
                        double r = d.CrownMm / 2, dy = y - d.At.Y, ext = Math.Abs(r) + 1;
                        int lo = xs.BinarySearch(d.At.X - ext); if (lo < 0) lo = ~lo;
                        for (int i = lo; i < W && xs[i] <= d.At.X + ext; i++)
                            if (hit[i] && !hitBand[i])
                            {
                                double dx = xs[i] - d.At.X;
                                // hitBand keeps a point under two overlapping crowns from being
                                // counted twice, and only paved points can be shaded, so the share
                                // stays between 0 and 1.
                                if (dx * dx + dy * dy <= r * r) { hitBand[i] = true; shadeN++; }
                            }
                    }
                }
            }
            // Each marked point counts one Step by Step cell: 4000 points at 500 mm make 4000 ×
            // 0.25 = 1000 m².
            pavedM2 = paveN * Step * Step / 1e6;
            // No paved sample means no share; this also keeps the division below off zero.
            if (paveN <= 0) return 0;
            return (double)shadeN / paveN;
        }

        /// <summary>
        /// The plant indices whose crown can reach each row; null when no crown reaches any row.
        /// </summary>
        private static List<int>[] Reach(IList<CarParkDisc> plants, List<double> ys)
        {
            if (plants == null || plants.Count == 0 || ys.Count == 0) return null;
            var rows = new List<int>[ys.Count];
            bool any = false;
            for (int k = 0; k < plants.Count; k++)
            {
                var d = plants[k];
                if (d == null) continue;
                double r = d.CrownMm / 2;
                // A NaN size or position would make the binary search and the distance test
                // meaningless, so such plants are left out.
                if (double.IsNaN(r) || double.IsNaN(d.At.X) || double.IsNaN(d.At.Y)) continue;
                double ext = Math.Abs(r) + 1;
                int lo = ys.BinarySearch(d.At.Y - ext); if (lo < 0) lo = ~lo;
                // A plant is listed in every row within its radius plus 1 mm of its centre.
                for (int i = lo; i < ys.Count && ys[i] <= d.At.Y + ext; i++) { (rows[i] ?? (rows[i] = new List<int>())).Add(k); any = true; }
            }
            return any ? rows : null;
        }

        /// <summary>Marks the grid points inside the runs a horizontal line crosses the polygon in; interior holes fall out as the gap between their own runs.</summary>
        private static void Mark(IList<LayPt> poly, double y, List<double> xs, bool[] mark, List<double> cuts) { MarkAll(new[] { poly }, y, xs, mark, cuts); }
        private static void MarkAll(IList<IList<LayPt>> loops, double y, List<double> xs, bool[] mark, List<double> cuts)
        {
            cuts.Clear();
            foreach (var poly in loops)
            {
            int n = poly.Count;
            for (int i = 0, c = n - 1; i < n; c = i++)
            {
                var a = poly[i]; var b = poly[c];
                if ((a.Y > y) == (b.Y > y)) continue;
                // The half-open rule counts each vertex once and each horizontal edge never.
                cuts.Add((b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X);
            }
            }
            // Fewer than two crossings means the row only touches the outline, so no span is
            // inside.
            if (cuts.Count < 2) return;
            cuts.Sort();
            // Sorted crossings pair off as enter/leave, so holes and the gaps between loops given
            // together fall out as unmarked spans.
            for (int k = 0; k + 1 < cuts.Count; k += 2)
            {
                double x0 = cuts[k], x1 = cuts[k + 1];
                int i0 = xs.BinarySearch(x0); if (i0 < 0) i0 = ~i0;
                // Points are marked on the half-open span from x0 up to, not including, x1.
                for (int i = i0; i < xs.Count && xs[i] < x1; i++) mark[i] = true;
            }
        }
    }
}
