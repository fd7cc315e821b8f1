/*
 * Plane geometry helpers for the tidy code: distances from points to segments, polygon outlines
 * and multi-ring shapes, proper-crossing and collinear-overlap tests, areas, bounding boxes and a
 * convex hull. The Gap family measures clearance from a Bub to points, segments, other bubbles and
 * polygon edges, treating a Round bubble as a disc of radius HW and any other as an axis-aligned
 * box of half sizes HW and HH; a negative gap means overlap. A stable sort and
 * ClumpCut.LongestMiddle, which picks the link at which to split a chain, close the file.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static class G
    {
        /// <summary>
        /// Tangent and sine of five degrees, as the names say; both are close to 0.087.
        /// </summary>
        public const double Tan5 = 0.08748866352592401;
        public const double Sin5 = 0.08715574274765817;

        /// <summary>
        /// Expects a &lt;= b; the lower bound is tested first, so with a &gt; b any v below a
        /// returns a.
        /// </summary>
        public static double Clamp(double v, double a, double b) { return v < a ? a : (v > b ? b : v); }
        public static double Dist(double ax, double ay, double bx, double by)
        { double dx = bx - ax, dy = by - ay; return Math.Sqrt(dx * dx + dy * dy); }
        public static double Dist(Pt a, Pt b) { return Dist(a.X, a.Y, b.X, b.Y); }

        /// <summary>
        /// Projects the point onto the segment and clamps the parameter t to [0,1] so the nearest
        /// point stays on the segment; a zero-length segment uses t = 0, the distance to a.
        /// Example: point (1,1) to (0,0)-(2,0) gives t = 2/4 = 0.5, nearest point (1,0), distance
        /// 1.
        /// </summary>
        public static double SegDist(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
            double t = len2 > 0 ? Clamp(((px - ax) * dx + (py - ay) * dy) / len2, 0, 1) : 0;
            double ex = px - (ax + t * dx), ey = py - (ay + t * dy);
            return Math.Sqrt(ex * ex + ey * ey);
        }
        public static double SegDist(double px, double py, Pt a, Pt b)
        { return SegDist(px, py, a.X, a.Y, b.X, b.Y); }

        // Z component of (b-a) x (c-a). Sign is winding in a y-up frame.
        private static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
        { return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax); }

        /// <summary>
        /// Proper crossings only: each segment's ends must lie strictly on opposite sides of the
        /// other's line, beyond a tolerance scaled by the product of the lengths because Orient
        /// returns an area. Touching at an end, a T junction or a collinear overlap returns false;
        /// the 1e-12 keeps eps above zero for zero-length segments.
        /// </summary>
        public static bool SegsCross(Pt a, Pt b, Pt c, Pt d)
        {
            double eps = 1e-7 * (Dist(a, b) * Dist(c, d) + 1e-12);
            double d1 = Orient(c.X, c.Y, d.X, d.Y, a.X, a.Y);
            double d2 = Orient(c.X, c.Y, d.X, d.Y, b.X, b.Y);
            if (!((d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps))) return false;
            double d3 = Orient(a.X, a.Y, b.X, b.Y, c.X, c.Y);
            double d4 = Orient(a.X, a.Y, b.X, b.Y, d.X, d.Y);
            return (d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps);
        }
        public static double SegSegDist(Pt a, Pt b, Pt c, Pt d)
        {
            // If the segments do not cross, the closest pair of points includes an end of one of
            // them, so the four end-to-segment distances cover every case, including touching and
            // overlapping ones, which come out as 0.
            if (SegsCross(a, b, c, d)) return 0;
            return Math.Min(Math.Min(SegDist(a.X, a.Y, c, d), SegDist(b.X, b.Y, c, d)),
                Math.Min(SegDist(c.X, c.Y, a, b), SegDist(d.X, d.Y, a, b)));
        }

        /// <summary>
        /// True when c and d both lie within eps of the line through a and b, and their projections
        /// onto a-b share more than eps of [0, len]. Example: a=(0,0), b=(10,0), c=(8,0), d=(15,0)
        /// gives t1=8, t2=15 and an overlap of min(10,15) - max(0,8) = 2. A degenerate a-b returns
        /// false.
        /// </summary>
        public static bool CollinearOverlap(Pt a, Pt b, Pt c, Pt d, double eps)
        {
            double len = Dist(a, b);
            if (len <= eps) return false;
            double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len;
            double f1 = Math.Abs((c.X - a.X) * uy - (c.Y - a.Y) * ux);
            double f2 = Math.Abs((d.X - a.X) * uy - (d.Y - a.Y) * ux);
            if (f1 > eps || f2 > eps) return false;
            double t1 = (c.X - a.X) * ux + (c.Y - a.Y) * uy;
            double t2 = (d.X - a.X) * ux + (d.Y - a.Y) * uy;
            return Math.Min(len, Math.Max(t1, t2)) - Math.Max(0, Math.Min(t1, t2)) > eps;
        }

        // Point where the lines through the two segments meet.
        public static Pt CrossAt(Pt a, Pt b, Pt c, Pt d)
        {
            double r1x = b.X - a.X, r1y = b.Y - a.Y;
            double r2x = d.X - c.X, r2y = d.Y - c.Y;
            double den = r1x * r2y - r1y * r2x;
            // Parallel lines give a zero determinant; replacing it with 1e-12 keeps the division
            // finite. The result then lies far out along a-b, or at a when the lines coincide and
            // the numerator is also zero.
            if (den == 0) den = 1e-12;
            // t is the fraction along a-b, by Cramer's rule; it is not clamped, so the point may
            // lie beyond either segment.
            double t = ((c.X - a.X) * r2y - (c.Y - a.Y) * r2x) / den;
            return new Pt(a.X + t * r1x, a.Y + t * r1y);
        }

        /// <summary>
        /// Even-odd ray cast to the right of the point, with the last point paired to the first to
        /// close the ring. The half-open test (a.Y &gt; y) != (b.Y &gt; y) counts a vertex on the
        /// ray once and skips horizontal edges, so the division by b.Y - a.Y is never by zero.
        /// Points exactly on an edge may fall either way.
        /// </summary>
        public static bool PointInPoly(double x, double y, Pt[] pts)
        {
            bool inside = false;
            int j = pts.Length - 1;
            for (int i = 0; i < pts.Length; j = i++)
            {
                Pt a = pts[i], b = pts[j];
                if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }
        // Rings may be given with either winding. A winding test would mistake a hole
        // for same-sign ink and report a point in it as on the ink. Crossing parity
        // does not care.
        public static bool PointInRings(double x, double y, List<Pt[]> rings)
        {
            bool f = false;
            // Example: a point inside an outline and inside one of its holes flips twice and
            // reports false.
            foreach (var r in rings)
                if (PointInPoly(x, y, r)) f = !f;
            return f;
        }

        /// <summary>
        /// Measures distance to the outline, closing edge included, not to the area, so a point
        /// inside still gets a positive value. An empty ring leaves the loop unrun and returns
        /// positive infinity.
        /// </summary>
        public static double PolyDist(double x, double y, Pt[] pts)
        {
            double m = double.PositiveInfinity;
            int j = pts.Length - 1;
            for (int i = 0; i < pts.Length; j = i++)
                m = Math.Min(m, SegDist(x, y, pts[j].X, pts[j].Y, pts[i].X, pts[i].Y));
            return m;
        }
        // Over every ring - a point in a gap between two pieces is as un-covered as one
        // outside both.
        public static double RingsDist(double x, double y, List<Pt[]> rings)
        {
            double m = double.PositiveInfinity;
            // An empty list gives positive infinity.
            foreach (var r in rings) m = Math.Min(m, PolyDist(x, y, r));
            return m;
        }

        /// <summary>
        /// True if either end is inside or the segment properly crosses an edge; a segment wholly
        /// inside is caught by the end test. Running along or merely touching an edge does not
        /// count, because SegsCross ignores those.
        /// </summary>
        public static bool SegHitsPoly(Pt a, Pt b, Pt[] pts)
        {
            if (PointInPoly(a.X, a.Y, pts) || PointInPoly(b.X, b.Y, pts)) return true;
            int j = pts.Length - 1;
            for (int i = 0; i < pts.Length; j = i++)
                if (SegsCross(a, b, pts[j], pts[i])) return true;
            return false;
        }

        /// <summary>
        /// Open polyline: there is no closing edge, and fewer than two points give 0.
        /// </summary>
        public static double PolyLen(IList<Pt> pts)
        {
            double s = 0;
            for (int i = 1; i < pts.Count; i++) s += Dist(pts[i - 1], pts[i]);
            return s;
        }

        /// <summary>
        /// Checks every segment pair, proper crossings only, so shared vertices or touching lines
        /// do not count.
        /// </summary>
        public static bool LinesCross(IList<Pt> p, IList<Pt> q)
        {
            for (int i = 0; i + 1 < p.Count; i++)
                for (int j = 0; j + 1 < q.Count; j++)
                    if (SegsCross(p[i], p[i + 1], q[j], q[j + 1])) return true;
            return false;
        }

        /// <summary>
        /// Shoelace formula; the absolute value makes the result the same for either winding.
        /// </summary>
        public static double PolyArea(Pt[] pts)
        {
            double s = 0;
            int j = pts.Length - 1;
            for (int i = 0; i < pts.Length; j = i++)
                s += pts[j].X * pts[i].Y - pts[i].X * pts[j].Y;
            return Math.Abs(s) / 2;
        }
        // The largest ring is the outline and the others are holes in it.
        public static double RingsArea(List<Pt[]> rings)
        {
            // Outline minus holes is big - (total - big) = 2*big - total. Example: an outline of
            // 100 with holes of 10 and 5 gives 2*100 - 115 = 85; the result is clamped at zero.
            double big = 0, total = 0;
            foreach (var r in rings)
            {
                double a = PolyArea(r);
                total += a;
                if (a > big) big = a;
            }
            return Math.Max(0, 2 * big - total);
        }

        /// <summary>
        /// Empty input leaves an inverted box from +infinity to -infinity, widened by pad.
        /// </summary>
        public static BoxD BBoxOf(IEnumerable<Pt> pts, double pad = 0)
        {
            double x0 = double.PositiveInfinity, y0 = x0, x1 = double.NegativeInfinity, y1 = x1;
            foreach (var p in pts)
            {
                if (p.X < x0) x0 = p.X;
                if (p.Y < y0) y0 = p.Y;
                if (p.X > x1) x1 = p.X;
                if (p.Y > y1) y1 = p.Y;
            }
            return new BoxD(x0 - pad, y0 - pad, x1 + pad, y1 + pad);
        }

        /// <summary>
        /// Degrees run counterclockwise from +X; 90 gives about (0, 1).
        /// </summary>
        public static Pt UnitAt(double deg)
        { double r = deg * Math.PI / 180; return new Pt(Math.Cos(r), Math.Sin(r)); }

        // Andrew's monotone chain.
        public static List<Pt> Hull(List<Pt> pts)
        {
            // Works on a copy sorted by X, then Y, so the caller's list keeps its order; fewer
            // than three points come back sorted but otherwise unchanged.
            var p = new List<Pt>(pts);
            p.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
            if (p.Count < 3) return p;
            Func<Pt, Pt, Pt, double> cr = (o, a, b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            var lo = new List<Pt>();
            var up = new List<Pt>();
            foreach (var q in p)
            {
                while (lo.Count >= 2 && cr(lo[lo.Count - 2], lo[lo.Count - 1], q) <= 0) lo.RemoveAt(lo.Count - 1);
                lo.Add(q);
            }
            for (int i = p.Count - 1; i >= 0; i--)
            {
                var q = p[i];
                while (up.Count >= 2 && cr(up[up.Count - 2], up[up.Count - 1], q) <= 0) up.RemoveAt(up.Count - 1);
                up.Add(q);
            }
            // Each chain ends on the point where the other begins, so the last of each is dropped
            // before they are joined.
            lo.RemoveAt(lo.Count - 1);
            up.RemoveAt(up.Count - 1);
            lo.AddRange(up);
            return lo;
        }

        public static double GapPt(Bub b, double px, double py)
        {
            // A round bubble uses HW as its radius; the result is negative for a point inside.
            if (b.Round) return Dist(px, py, b.X, b.Y) - b.HW;
            return GapPtBox(b.X, b.Y, b.HW, b.HH, px, py);
        }
        /// <summary>
        /// Signed distance to an axis-aligned box. Inside, it is the larger of the two negative
        /// margins, the depth from the nearest side; outside, it is the distance to the nearest
        /// side or corner. Example: half sizes 2 and 1 at the origin give 5 for point (5,5) (dx=3,
        /// dy=4) and -1 for (1,0).
        /// </summary>
        public static double GapPtBox(double cx, double cy, double hw, double hh, double px, double py)
        {
            double ax = Math.Abs(px - cx), ay = Math.Abs(py - cy);
            double dx = ax - hw, dy = ay - hh;
            if (dx <= 0 && dy <= 0) return Math.Max(dx, dy);
            dx = Math.Max(0, dx); dy = Math.Max(0, dy);
            return Math.Sqrt(dx * dx + dy * dy);
        }
        public static double GapCircle(Bub b, double x, double y, double r) { return GapPt(b, x, y) - r; }
        /// <summary>
        /// Disc to disc is the centre distance minus both radii, and disc to box is the box's point
        /// gap minus the radius. Box to box grows one box by the other's half sizes around the
        /// centre offset and applies the point-box rule.
        /// </summary>
        public static double GapBub(Bub a, Bub b)
        {
            if (a.Round && b.Round) return Dist(a.X, a.Y, b.X, b.Y) - a.HW - b.HW;
            if (a.Round) return GapPt(b, a.X, a.Y) - a.HW;
            if (b.Round) return GapPt(a, b.X, b.Y) - b.HW;
            double dx = Math.Abs(a.X - b.X) - (a.HW + b.HW), dy = Math.Abs(a.Y - b.Y) - (a.HH + b.HH);
            if (dx <= 0 && dy <= 0) return Math.Max(dx, dy);
            dx = Math.Max(0, dx); dy = Math.Max(0, dy);
            return Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// For a box that the segment does not enter, the closest pair is an end of the segment to
        /// the box or a corner of the box to the segment, so those six distances give the gap.
        /// </summary>
        public static double GapSeg(Bub b, Pt a, Pt e)
        {
            if (b.Round) return SegDist(b.X, b.Y, a, e) - b.HW;
            double x0 = b.X - b.HW, x1 = b.X + b.HW, y0 = b.Y - b.HH, y1 = b.Y + b.HH;
            if (SegInBox(a, e, x0, y0, x1, y1))
                return Math.Min(-1e-12, SegDist(b.X, b.Y, a, e) - Math.Min(b.HW, b.HH));
            return Math.Min(Math.Min(Math.Min(Math.Min(Math.Min(GapPt(b, a.X, a.Y), GapPt(b, e.X, e.Y)),
                SegDist(x0, y0, a, e)), SegDist(x1, y0, a, e)), SegDist(x1, y1, a, e)), SegDist(x0, y1, a, e));
        }
        /// <summary>
        /// Rejects quickly on bounding boxes, accepts an end strictly inside, and otherwise needs a
        /// proper crossing of a side. Ends on the boundary, or a segment lying along a side, do not
        /// count.
        /// </summary>
        public static bool SegInBox(Pt p, Pt q, double x0, double y0, double x1, double y1)
        {
            if (Math.Max(p.X, q.X) < x0 || Math.Min(p.X, q.X) > x1 ||
                Math.Max(p.Y, q.Y) < y0 || Math.Min(p.Y, q.Y) > y1) return false;
            if ((p.X > x0 && p.X < x1 && p.Y > y0 && p.Y < y1) ||
                (q.X > x0 && q.X < x1 && q.Y > y0 && q.Y < y1)) return true;
            Pt c0 = new Pt(x0, y0), c1 = new Pt(x1, y0), c2 = new Pt(x1, y1), c3 = new Pt(x0, y1);
            return SegsCross(p, q, c0, c1) || SegsCross(p, q, c1, c2) || SegsCross(p, q, c2, c3) || SegsCross(p, q, c3, c0);
        }

        /// <summary>
        /// Only the edges are measured, including the closing one, so a bubble wholly inside a
        /// large polygon still gets a positive gap.
        /// </summary>
        public static double GapPoly(Bub b, Pt[] poly)
        {
            double m = double.PositiveInfinity;
            int j = poly.Length - 1;
            for (int i = 0; i < poly.Length; j = i++) m = Math.Min(m, GapSeg(b, poly[j], poly[i]));
            return m;
        }

        /// <summary>
        /// Stable sort - items that compare equal keep their original order.
        /// </summary>
        public static void StableSort<T>(List<T> list, Comparison<T> cmp)
        {
            // List.Sort is documented as not stable, so ties are broken by the
            // original index.
            var idx = new List<KeyValuePair<int, T>>(list.Count);
            for (int i = 0; i < list.Count; i++) idx.Add(new KeyValuePair<int, T>(i, list[i]));
            idx.Sort((a, b) => { int c = cmp(a.Value, b.Value); return c != 0 ? c : a.Key.CompareTo(b.Key); });
            for (int i = 0; i < list.Count; i++) list[i] = idx[i].Value;
        }

        /// <summary>
        /// Zero and NaN both give 0.
        /// </summary>
        public static int Sign(double v) { return v > 0 ? 1 : (v < 0 ? -1 : 0); }
    }
    /// <summary>
    /// Where a cluster of labels is cut to fit a narrow space.
    /// </summary>
    public static class ClumpCut
    {
        /// <summary>
        /// Index of the longest link; among links of about the same length, the one
        /// nearest the middle.
        /// </summary>
        public static int LongestMiddle(IList<double> links)
        {
            // Null or empty input returns 0.
            if (links == null || links.Count == 0) return 0;
            // The middle may fall between two indices; with 4 links it is 1.5.
            double mid = (links.Count - 1) / 2.0;
            // best starts at -1, so the first non-negative link is always taken.
            double best = -1; int hit = 0;
            for (int i = 0; i < links.Count; i++)
            {
                double len = links[i];
                // Within a little of a longer one it is the same cut - on a straight run
                // every link is the same length, and a link measured to the nearest ulp
                // would otherwise win by rounding.
                double tol = Math.Max(1e-9, Math.Abs(best) * 1e-6);
                // best moves only on a clear gain, so a run of near-equal links is compared
                // against the first of them. Example: [3,5,5,5,2] with mid 2 takes index 1, then
                // index 2 as the nearer tie, keeps 2 at index 3, and returns 2.
                if (len > best + tol) { best = len; hit = i; continue; }
                if (Math.Abs(len - best) > tol) continue;
                // Among ties, the one nearest the middle.
                if (Math.Abs(i - mid) < Math.Abs(hit - mid)) hit = i;
            }
            return hit;
        }
    }
}
