using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>Plain 2D geometry for the parking generator.</summary>
    public static class CarParkGeom
    {
        public const double Rad = Math.PI / 180.0;

        public static double Dist(LayPt a, LayPt b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public static double SignedArea(IList<LayPt> p)
        {
            double s = 0;
            // Shoelace sum over all edges, including the closing edge. With the final negation,
            // counter-clockwise rings come out positive: the unit square (0,0),(1,0),(1,1),(0,1)
            // gives +1.
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                s += (p[j].X + p[i].X) * (p[j].Y - p[i].Y);
            return -s / 2.0;
        }

        public static double Area(IList<LayPt> p) => Math.Abs(SignedArea(p));

        public static LayPt Centroid(IList<LayPt> p)
        {
            double cx = 0, cy = 0;
            foreach (var q in p) { cx += q.X; cy += q.Y; }
            // The vertex average is not the area centroid for uneven vertex spacing. The Max guard
            // returns (0,0) for an empty list instead of dividing by zero.
            return new LayPt(cx / Math.Max(1, p.Count), cy / Math.Max(1, p.Count));
        }

        /// <summary>Axis aligned rectangle, counter-clockwise.</summary>
        public static List<LayPt> Rect(double x0, double y0, double x1, double y1)
        {
            return new List<LayPt>
            {
                new LayPt(x0,y0), new LayPt(x1,y0), new LayPt(x1,y1), new LayPt(x0,y1)
            };
        }

        /// <summary>Append polyline approximation of an arc (a0..a1 degrees, CCW if a1>a0).</summary>
        public static void Arc(List<LayPt> outp, double cx, double cy, double r, double a0, double a1, double stepDeg = 2.0)
        {
            // A step of zero or less falls back to 3 degrees, and there are always at least two
            // segments. For a 90 degree arc at the default 2 degree step this gives 45 points.
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(a1 - a0) / (stepDeg <= 0 ? 3 : stepDeg)));
            // The loop starts at i = 1, so the point at a0 is not added; the caller is expected to
            // already hold the start point.
            for (int i = 1; i <= n; i++)
            {
                double a = (a0 + (a1 - a0) * i / n) * Rad;
                outp.Add(new LayPt(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
        }

        /// <summary>Point in polygon (ray casting).</summary>
        public static bool InPoly(LayPt pt, IList<LayPt> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var pi = poly[i]; var pj = poly[j];
                // The half-open test (pi.Y > y) != (pj.Y > y) counts a vertex lying exactly on the
                // ray once, not twice. It also skips horizontal edges, so the division cannot be
                // by zero.
                if ((pi.Y > pt.Y) != (pj.Y > pt.Y) &&
                    pt.X < (pj.X - pi.X) * (pt.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>Distance from a point to a segment.</summary>
        public static double SegDist(LayPt p, LayPt a, LayPt b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double len2 = vx * vx + vy * vy;
            // A degenerate segment is measured as the distance to point a.
            double t = len2 <= 0 ? 0 : ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            double nx = p.X - a.X - t * vx, ny = p.Y - a.Y - t * vy;
            return Math.Sqrt(nx * nx + ny * ny);
        }

        /// <summary>Sorted inside chords of horizontal line y over a multi-ring region
        /// (even-odd rule, so holes are handled). Returns [x0,x1] pairs.</summary>
        public static List<double[]> SpansAt(CarParkRegion r, double y)
        {
            var xs = new List<double>();
            foreach (var loop in r.Loops())
                for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
                {
                    var a = loop[j]; var b = loop[i];
                    // Horizontal edges never count as crossings. Vertices are half-open, matching
                    // InPoly, so each ring adds an even number of crossings.
                    if ((a.Y > y) != (b.Y > y))
                        xs.Add(a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                }
            xs.Sort();
            var spans = new List<double[]>();
            // Pairing sorted crossings gives even-odd chords, so hole interiors fall between
            // pairs. Zero-length pairs are discarded.
            for (int i = 0; i + 1 < xs.Count; i += 2)
                if (xs[i + 1] > xs[i]) spans.Add(new[] { xs[i], xs[i + 1] });
            return spans;
        }

        /// <summary>Spans that are clear of the boundary and the holes throughout
        /// [y0..y1] widened by the setback, with each span shrunk by the setback
        /// at both ends.</summary>
        public static List<double[]> BandSpans(CarParkRegion r, double y0, double y1, double setback)
        {
            // The band is widened by the setback in Y. Any band whose widened range leaves the
            // outer box yields no spans.
            double yLo = y0 - setback, yHi = y1 + setback;
            const double tol = 0.5;
            if (yLo < r.Y0 - 1e-6 || yHi > r.Y1 + 1e-6) return new List<double[]>();

            // Sample just inside the band edges and on both sides of every vertex in
            // the band. A chord is valid only if it is valid at every sample.
            var ys = new List<double> { yLo + tol, yHi - tol };
            foreach (var loop in r.Loops())
                foreach (var v in loop)
                    if (v.Y > yLo + tol && v.Y < yHi - tol) { ys.Add(v.Y - tol); ys.Add(v.Y + tol); }
            // Extra samples at a regular spacing across the band.
            for (double y = yLo + 250; y < yHi; y += 250) ys.Add(y);
            ys.Sort();
            List<double[]> valid = null;
            foreach (var y in ys)
            {
                // Vertex samples shifted by tol can fall outside the band, so they are skipped.
                if (y < yLo || y > yHi) continue;
                var sp = SpansAt(r, y);
                var safe = new List<double[]>();
                foreach (var s in sp)
                {
                    // A chord no wider than twice the setback would shrink to nothing, so it is
                    // dropped.
                    if (s[1] - s[0] <= 2 * setback) continue;
                    safe.Add(new[] { s[0] + setback, s[1] - setback });
                }
                // The first sample seeds the result, and every later sample can only narrow it.
                // The loop stops once no span is left.
                valid = valid == null ? safe : Intersect(valid, safe);
                if (valid.Count == 0) break;
            }
            return valid ?? new List<double[]>();
        }

        /// <summary>
        /// Both inputs must be sorted and non-overlapping. The list whose current span ends first
        /// is advanced, which keeps this a linear merge.
        /// </summary>
        public static List<double[]> Intersect(List<double[]> a, List<double[]> b)
        {
            var o = new List<double[]>(); int i = 0, j = 0;
            while (i < a.Count && j < b.Count)
            {
                double lo = Math.Max(a[i][0], b[j][0]), hi = Math.Min(a[i][1], b[j][1]);
                if (hi > lo) o.Add(new[] { lo, hi });
                if (a[i][1] < b[j][1]) i++; else j++;
            }
            return o;
        }

        /// <summary>Remove [lo,hi] from every span (a kicked stall footprint).</summary>
        public static List<double[]> Subtract(List<double[]> a, double lo, double hi)
        {
            var o = new List<double[]>();
            foreach (var s in a)
            {
                // A span that only touches [lo,hi] at an end is kept whole.
                if (hi <= s[0] || lo >= s[1]) { o.Add(s); continue; }
                if (lo > s[0]) o.Add(new[] { s[0], lo });
                if (hi < s[1]) o.Add(new[] { hi, s[1] });
            }
            return o;
        }

        /// <summary>Conservative X range of a single polygon ring across the slab
        /// [y0,y1], from the vertices inside the slab and the edge crossings of its
        /// top and bottom lines. Not an even-odd multi-loop test.</summary>
        public static bool XRangeInSlab(IList<LayPt> poly, double y0, double y1, out double lo, out double hi)
        {
            lo = double.MaxValue; hi = double.MinValue;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var p = poly[i]; var q = poly[(i + 1) % n];
                // A crossing test with a strict < 0 ignores vertices exactly on y0 or y1; those
                // are picked up here by the inclusive vertex check.
                if (p.Y >= y0 && p.Y <= y1) { lo = Math.Min(lo, p.X); hi = Math.Max(hi, p.X); }
                foreach (double y in new[] { y0, y1 })
                    if ((p.Y - y) * (q.Y - y) < 0)
                    {
                        double x = p.X + (y - p.Y) / (q.Y - p.Y) * (q.X - p.X);
                        lo = Math.Min(lo, x); hi = Math.Max(hi, x);
                    }
            }
            // Returns false when nothing of the ring reaches the slab, because lo and hi keep
            // their sentinel values.
            return hi >= lo;
        }

        /// <summary>SAT overlap test for convex polygons. True only when no edge normal
        /// of either polygon separates them by the tolerance, so edge contact is not
        /// reported as an overlap.</summary>
        public static bool QuadsOverlap(IList<LayPt> a, IList<LayPt> b, double tol)
        {
            // Passing -tol shrinks the reach, so boxes that only meet within tol are rejected
            // before any projection work.
            if (!BoxesMeet(a, b, -tol)) return false;
            return !Separated(a, b, tol) && !Separated(b, a, tol);
        }

        /// <summary>Separation test by the edge normals of polygon a: true as soon as some
        /// direction leaves the projections overlapping by no more than tol.</summary>
        private static bool Separated(IList<LayPt> a, IList<LayPt> b, double tol)
        {
            for (int i = 0; i < a.Count; i++)
            {
                double nx = -(a[(i + 1) % a.Count].Y - a[i].Y);
                double ny = a[(i + 1) % a.Count].X - a[i].X;
                double len = Math.Sqrt(nx * nx + ny * ny);
                // Zero-length edges have no normal and are skipped, so repeated points do not
                // break the test.
                if (len < 1e-9) continue;
                nx /= len; ny /= len;
                double lo1 = double.MaxValue, hi1 = double.MinValue;
                double lo2 = double.MaxValue, hi2 = double.MinValue;
                foreach (var p in a) { double d = p.X * nx + p.Y * ny; lo1 = Math.Min(lo1, d); hi1 = Math.Max(hi1, d); }
                foreach (var p in b) { double d = p.X * nx + p.Y * ny; lo2 = Math.Min(lo2, d); hi2 = Math.Max(hi2, d); }
                // Projections overlapping by tol or less count as separated. Two 10-wide squares
                // sharing an edge overlap by 0 and are not reported.
                if (hi1 - tol <= lo2 || hi2 - tol <= lo1) return true;
            }
            return false;
        }

        /// <summary>
        /// True if two polygons overlap by more than a sliver. Convex pairs use SAT;
        /// concave polygons fall back to vertex/edge penetration and crossing tests.
        /// </summary>
        public static bool Overlap(IList<LayPt> a, IList<LayPt> b, double tol)
        {
            if (!BoxesMeet(a, b, -tol)) return false;       // cheap reject first
            if (Convex(a) && Convex(b)) return QuadsOverlap(a, b, tol);
            // The pair is tested in both directions, because either polygon can intrude into the
            // other without the reverse being true.
            return Deep(a, b, tol) || Deep(b, a, tol) || Crossing(a, b, tol);
        }

        public static bool Convex(IList<LayPt> p)
        {
            int n = p.Count; int sgn = 0;
            for (int i = 0; i < n; i++)
            {
                var a = p[(i + 1) % n] - p[i];
                var b = p[(i + 2) % n] - p[(i + 1) % n];
                double z = a.Cross(b);
                // Near-collinear turns are ignored, so repeated or straight-through points do not
                // break convexity.
                if (Math.Abs(z) < 1e-6) continue;
                int s = z > 0 ? 1 : -1;
                if (sgn == 0) sgn = s;
                else if (s != sgn) return false;
            }
            return true;
        }

        private static bool Deep(IList<LayPt> a, IList<LayPt> b, double tol)
        {
            // Sample a's vertices and edge midpoints inside b and ask how near they are
            // to b's boundary. depth > tol means a real (not grazing) intrusion.
            int n = a.Count;
            for (int i = 0; i < n; i++)
                foreach (var q in new[] { a[i], (a[i] + a[(i + 1) % n]) * 0.5 })
                    if (InPoly(q, b))
                    {
                        double dep = double.MaxValue;
                        for (int k = 0; k < b.Count; k++)
                            dep = Math.Min(dep, SegDist(q, b[k], b[(k + 1) % b.Count]));
                        if (dep > tol) return true;
                    }
            return false;
        }

        private static bool Crossing(IList<LayPt> a, IList<LayPt> b, double tol)
        {
            for (int i = 0; i < a.Count; i++)
                for (int j = 0; j < b.Count; j++)
                {
                    var p1 = a[i]; var p2 = a[(i + 1) % a.Count];
                    var q1 = b[j]; var q2 = b[(j + 1) % b.Count];
                    if (!SegCross(p1, p2, q1, q2)) continue;
                    // Shared corners and T-joins are legitimate, not overlaps.
                    if (SegDist(q1, p1, p2) > tol && SegDist(q2, p1, p2) > tol &&
                        SegDist(p1, q1, q2) > tol && SegDist(p2, q1, q2) > tol) return true;
                }
            return false;
        }

        /// <summary>Do two bounding boxes come within grow of each other?</summary>
        public static bool BoxesMeet(IList<LayPt> a, IList<LayPt> b, double grow)
        {
            Box(a, out double ax0, out double ay0, out double ax1, out double ay1);
            Box(b, out double bx0, out double by0, out double bx1, out double by1);
            return ax0 - grow <= bx1 && bx0 - grow <= ax1 && ay0 - grow <= by1 && by0 - grow <= ay1;
        }

        public static void Box(IList<LayPt> p, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            foreach (var q in p) { x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y); }
        }

        private static bool SegCross(LayPt a1, LayPt a2, LayPt b1, LayPt b2)
        {
            double d1 = (a2 - a1).Cross(b1 - a1);
            double d2 = (a2 - a1).Cross(b2 - a1);
            double d3 = (b2 - b1).Cross(a1 - b1);
            double d4 = (b2 - b1).Cross(a2 - b1);
            // Strict signs mean touching, collinear and endpoint contacts do not count as
            // crossings.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                   ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        /// <summary>Any two non adjacent edges properly crossing.</summary>
        public static bool SelfIntersects(IList<LayPt> p)
        {
            int n = p.Count;
            for (int i = 0; i < n; i++)
            {
                var a1 = p[i]; var a2 = p[(i + 1) % n];
                double ax0 = Math.Min(a1.X, a2.X), ax1 = Math.Max(a1.X, a2.X);
                double ay0 = Math.Min(a1.Y, a2.Y), ay1 = Math.Max(a1.Y, a2.Y);
                for (int j = i + 2; j < n; j++)
                {
                    // The first and last edges share vertex 0, so their meeting is not a crossing.
                    if (i == 0 && j == n - 1) continue;      // closing pair
                    var b1 = p[j]; var b2 = p[(j + 1) % n];
                    if (Math.Max(b1.X, b2.X) < ax0 || Math.Min(b1.X, b2.X) > ax1 ||
                        Math.Max(b1.Y, b2.Y) < ay0 || Math.Min(b1.Y, b2.Y) > ay1) continue;
                    if (SegCross(a1, a2, b1, b2)) return true;
                }
            }
            return false;
        }

        /// <summary>Any two non-adjacent edges approaching within tol of each other,
        /// including tangency and vertex contact.</summary>
        public static bool SelfTouches(IList<LayPt> p0, double tol = 1.0)
        {
            // Zero-length edges would never register as touching; deduplicate first.
            var p = Clean(p0, 5.0);
            int n = p.Count;
            // Fewer than four edges leaves no non-adjacent pair that is not already excluded.
            if (n < 4) return false;
            for (int i = 0; i < n; i++)
            {
                var a1 = p[i]; var a2 = p[(i + 1) % n];
                double ax0 = Math.Min(a1.X, a2.X) - tol, ax1 = Math.Max(a1.X, a2.X) + tol;
                double ay0 = Math.Min(a1.Y, a2.Y) - tol, ay1 = Math.Max(a1.Y, a2.Y) + tol;
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1) continue;      // closing pair
                    var b1 = p[j]; var b2 = p[(j + 1) % n];
                    if (Math.Max(b1.X, b2.X) < ax0 || Math.Min(b1.X, b2.X) > ax1 ||
                        Math.Max(b1.Y, b2.Y) < ay0 || Math.Min(b1.Y, b2.Y) > ay1) continue;
                    // The endpoint-to-segment minimum equals the segment distance when the edges
                    // do not cross. Properly crossing edges are reported here only if some
                    // endpoint lies within tol.
                    double d = Math.Min(Math.Min(SegDist(a1, b1, b2), SegDist(a2, b1, b2)),
                                        Math.Min(SegDist(b1, a1, a2), SegDist(b2, a1, a2)));
                    if (d < tol) return true;
                }
            }
            return false;
        }

        public static List<LayPt> Clean(IList<LayPt> p, double tol = 1.0)
        {
            var o = new List<LayPt>();
            foreach (var q in p)
                if (o.Count == 0 || Dist(o[o.Count - 1], q) > tol) o.Add(q);
            while (o.Count > 2 && Dist(o[0], o[o.Count - 1]) <= tol) o.RemoveAt(o.Count - 1);
            return o;
        }
    }
}
