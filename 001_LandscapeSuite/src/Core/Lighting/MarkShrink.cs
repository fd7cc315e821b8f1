using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Lighting
{
    /// <summary>
    /// Checks whether a mark drawn from strokes stays legible when printed at a given size in
    /// millimetres. Merges measures the shortest distance between every pair of strokes and
    /// converts it to millimetres with LightInk's scale. It lists the pairs that are closer than
    /// the clearance but not touching. Blurs and Words combine that list with a stroke-count limit
    /// to decide whether the mark blurs and to describe why. Distances are worked out segment by
    /// segment with the geometry helpers at the end of the class.
    /// </summary>
    public static class MarkShrink
    {
        /// <summary>
        /// The default clearance. Strokes that are closer than this on paper print as one.
        /// </summary>
        public const double ClearMm    = 0.30; 
        public const int    MaxStrokes = 8;    
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Strokes closer than this fraction of the span count as touching, which means joined on
        /// purpose, not merging.
        /// </summary>
        const double TouchFrac = 1e-4;

        public static List<MarkMerge> Merges(MarkShape m, double markMm, double clearMm = ClearMm)
        {
            var found = new List<MarkMerge>();
            if (m == null || m.Strokes.Count < 2) return found;
            var span = m.Span;
            // Also rejects a span that is NaN, because the test is negated.
            if (!(span > 0)) return found;

            // This is the number of printed millimetres per drawing unit at this mark size.
            var mmPerUnit = markMm * LightInk.MasterScale(span);
            var touch     = Math.Max(1e-9, TouchFrac * span);
            for (int a = 0; a < m.Strokes.Count; a++)
                for (int b = a + 1; b < m.Strokes.Count; b++)
                {
                    double x, y;
                    var dUnits = Distance(m.Strokes[a], m.Strokes[b], out x, out y);
                    // Pairs that touch or cross are skipped, because they already read as one
                    // shape.
                    if (dUnits <= touch) continue; 
                    var gapMm  = dUnits * mmPerUnit;
                    if (gapMm >= clearMm) continue;
                    // X and Y are the midpoint of the closest points, scaled to millimetres.
                    found.Add(new MarkMerge { A = a, B = b, GapMm = gapMm, X = x * mmPerUnit, Y = y * mmPerUnit });
                }
            // Sorted with the smallest gap first. Words and MinGapMm read element 0 as the worst
            // pair.
            return found.OrderBy(g => g.GapMm).ToList();
        }

        public static double MinGapMm(MarkShape m, double markMm)
        {
            // Passing MaxValue as the clearance keeps every pair that does not touch. The result
            // is 0 when there is no such pair.
            var held = Merges(m, markMm, double.MaxValue);
            return held.Count == 0 ? 0 : held[0].GapMm;
        }

        public static bool Blurs(MarkShape m, double markMm)
        {
            if (m == null) return false;
            return m.Strokes.Count > MaxStrokes || Merges(m, markMm).Count > 0;
        }

        public static string Words(MarkShape m, double markMm)
        {
            if (m == null) return null;
            var held  = Merges(m, markMm);
            var parts = new List<string>();
            // The message quotes only the smallest gap, even when several pairs merge.
            if (held.Count > 0)
                parts.Add((held.Count == 1 ? "two strokes merge" : held.Count + " pairs of strokes merge")
                          + " at " + LightInk.Mm(markMm) + " mm: "
                          + held[0].GapMm.ToString("0.00", Inv)
                          + " mm apart, a 0.25 pen prints them as one");
            if (m.Strokes.Count > MaxStrokes)
                parts.Add(m.Strokes.Count + " strokes, more than " + MaxStrokes + " blur at this size");
            if (parts.Count == 0) return null;

            var how = string.Join("; ", parts.ToArray());
            return "This mark blurs on paper: " + how + ". It still places; a simpler mark reads.";
        }

        static IEnumerable<double[][]> Segs(MarkStroke s)
        {
            var n = s.Pts.Count;
            // A single point becomes a zero-length segment. The closing segment is added only for
            // closed strokes with more than two points.
            if (n == 1) yield return new[] { s.Pts[0], s.Pts[0] };
            else for (int i = 0; i + 1 < n; i++) yield return new[] { s.Pts[i], s.Pts[i + 1] };
            if (s.Closed && n > 2) yield return new[] { s.Pts[n - 1], s.Pts[0] };
        }

        public static double Distance(MarkStroke a, MarkStroke b, out double mx, out double my)
        {
            // mx and my end up at the midpoint of the closest pair of points found across all
            // segment pairs.
            var best = double.MaxValue; mx = my = 0;
            foreach (var s in Segs(a))
                foreach (var t in Segs(b))
                {
                    double ax, ay, bx, by;
                    var d = SegSeg(s[0], s[1], t[0], t[1], out ax, out ay, out bx, out by);
                    if (d >= best) continue;
                    best = d; mx = (ax + bx) / 2; my = (ay + by) / 2;
                }
            return best;
        }

        static double SegSeg(double[] p1, double[] p2, double[] q1, double[] q2, out double ax, out double ay, out double bx, out double by)
        {
            // Crossing segments return distance 0, and the reported point is p1 rather than the
            // intersection.
            if (Cross(p1, p2, q1, q2))
            {
                ax = bx = p1[0]; ay = by = p1[1];
                return 0;
            }
            var best = double.MaxValue;
            ax = ay = bx = by = 0;
            double x, y;

            // When segments do not cross, their closest approach always involves an endpoint of
            // one of them, so these four checks are enough.
            var d = PtSeg(p1, q1, q2, out x, out y); if (d < best) { best = d; ax = p1[0]; ay = p1[1]; bx = x; by = y; }
            d = PtSeg(p2, q1, q2, out x, out y); if (d < best) { best = d; ax = p2[0]; ay = p2[1]; bx = x; by = y; }
            d = PtSeg(q1, p1, p2, out x, out y); if (d < best) { best = d; ax = x; ay = y; bx = q1[0]; by = q1[1]; }
            d = PtSeg(q2, p1, p2, out x, out y); if (d < best) { best = d; ax = x; ay = y; bx = q2[0]; by = q2[1]; }
            return best;
        }

        static double PtSeg(double[] p, double[] a, double[] b, out double x, out double y)
        {
            var dx = b[0] - a[0]; var dy = b[1] - a[1];
            var den = dx * dx + dy * dy;
            // Example: p=(1,1), a=(0,0), b=(2,0) gives t=2/4=0.5, so the closest point is (1,0)
            // and the distance is 1. A zero-length segment uses t=0, its single point.
            var t = den <= 0 ? 0 : ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / den;
            t = Math.Max(0, Math.Min(1, t));
            x = a[0] + t * dx; y = a[1] + t * dy;
            return Math.Sqrt((p[0] - x) * (p[0] - x) + (p[1] - y) * (p[1] - y));
        }

        /// <summary>
        /// This is the signed area, positive when c lies to the left of the direction from a to b.
        /// </summary>
        static double Orient(double[] a, double[] b, double[] c)
            => (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);

        static bool Cross(double[] p1, double[] p2, double[] q1, double[] q2)
        {
            var d1 = Orient(q1, q2, p1); var d2 = Orient(q1, q2, p2);
            var d3 = Orient(p1, p2, q1); var d4 = Orient(p1, p2, q2);
            // The strict signs mean that touching or collinear segments are not counted as
            // crossing. The endpoint distances in SegSeg then return 0 for them anyway.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }
    }
}
