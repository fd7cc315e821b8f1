using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteUse
{
    // The fit between two pieces, as areas, worked out from the flattened rings.

    public static class UsageGeom
    {
        // Inside the closed loops, even-odd rule: a point is inside when a ray out of it crosses 
        // the rings an odd number of times, so a shape with a hole in it reads the hole as outside.
        public static bool PointIn(SiteShape s, LayPt p)
        {
            if (s == null) return false;
            var inside = false;
            foreach (var ring in s.Loops)
            {
                // j trails i, so every edge, including the closing one from the last point to the
                // first, is tested once.
                var j = ring.Count - 1;
                for (var i = 0; i < ring.Count; i++)
                {
                    var a = ring[i];
                    var b = ring[j];
                    // The strict half-open comparison counts a vertex lying on the ray's level
                    // once, and stops horizontal edges from reaching the division.
                    if ((a.Y > p.Y) != (b.Y > p.Y)
                        && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                    j = i;
                }
            }
            return inside;
        }

        // The area the two shapes have in common, by a scanline over the y both can reach: the
        // band is cut at every vertex, and within each cut the width of the common intervals is
        // integrated by Gauss–Legendre quadrature.
        public static double Overlap(SiteShape a, SiteShape b)
        {
            if (a == null || b == null) return 0.0;
            // Box must run before Empty and the bounds are read.
            a.Box();
            b.Box();
            if (a.Empty || b.Empty) return 0.0;
            var lo = Math.Max(a.Y0, b.Y0);
            var hi = Math.Min(a.Y1, b.Y1);
            // Returns zero when the two boxes share no positive height, or do not meet along x.
            if (!(hi > lo) || a.X1 < b.X0 || b.X1 < a.X0) return 0.0;
            var ys = new List<double> { lo, hi };
            foreach (var s in new[] { a, b })
                foreach (var ring in s.Loops)
                    foreach (var p in ring)
                        if (p.Y > lo && p.Y < hi) ys.Add(p.Y);
            ys.Sort();
            var total = 0.0;
            for (var k = 0; k + 1 < ys.Count; k++)
            {
                var s = ys[k];
                var e = ys[k + 1];
                var h = e - s;
                // Skips slices too thin to count, often from equal vertex heights after sorting.
                // The tolerance scales with |e| when that is over 1.
                if (h <= 1e-12 * Math.Max(1.0, Math.Abs(e))) continue;
                // Within one sub-interval, Gauss–Legendre at 3 points on each of 4 nested parts.
                const int nest = 4;
                var hk = h / nest;
                for (var r = 0; r < nest; r++)
                {
                    var c = s + (r + 0.5) * hk;
                    var half = hk / 2.0;
                    for (var q = 0; q < 3; q++)
                    {
                        var y = c + GX[q] * half;
                        // Each node's weight is multiplied by half the part's height, the Jacobian
                        // from [-1, 1] to the part.
                        total += GW[q] * half * Intervals.Len(Intervals.And(Intervals.Of(a, y), Intervals.Of(b, y)));
                    }
                }
            }
            return total;
        }

        // Three-point Gauss–Legendre nodes and weights on [-1, 1].
        static readonly double[] GX = { -Math.Sqrt(3.0 / 5.0), 0.0, Math.Sqrt(3.0 / 5.0) };
        static readonly double[] GW = { 5.0 / 9.0, 8.0 / 9.0, 5.0 / 9.0 };

        // The number of square drawing units a shape covers, the outer loop less every loop nested
        // inside it. Magnitudes throughout: orientation carries no information here.
        public static double AreaOf(SiteShape s)
        {
            if (s == null) return 0.0;
            var v = 0.0;
            for (var i = 0; i < s.Loops.Count; i++)
                v += (i == 0 ? 1.0 : -1.0) * Math.Abs(SiteFigures.Shoelace(s.Loops[i]));
            return Math.Max(0.0, v);
        }
    }
}
