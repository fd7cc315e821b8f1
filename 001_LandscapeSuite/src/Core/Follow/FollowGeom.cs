/*
 * Provides plane geometry helpers: vector arithmetic, signed shoelace area, convex clipping built
 * from repeated half-plane clipping, ray-cast point-in-polygon, bounding boxes and arc or disc
 * sampling. ClipConvex uses Area to orient each clip edge before handing it to ClipHalf, and Judge
 * combines area with a rotated extent to grade a piece against an L by W rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Follow
{
    public static class FollowGeom
    {
        public const double D2R = Math.PI / 180;
        public static LayPt Perp(LayPt a) { return new LayPt(-a.Y, a.X); }
        public static double Len(LayPt a) { return Math.Sqrt(a.X * a.X + a.Y * a.Y); }
        /// <summary>
        /// A zero vector stays zero instead of dividing by zero.
        /// </summary>
        public static LayPt Unit(LayPt a) { double l = Len(a); if (l == 0) { l = 1; } return new LayPt(a.X / l, a.Y / l); }
        public static LayPt Lerp(LayPt a, LayPt b, double f) { return new LayPt(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f); }
        /// <summary>
        /// Signed: positive when vertices run counterclockwise in a y-up frame, e.g. the unit
        /// square (0,0),(1,0),(1,1),(0,1) gives 1.
        /// </summary>
        public static double Area(IList<LayPt> poly)
        {
            double s = 0;
            for (int i = 0, n = poly.Count; i < n; i++)
            {
                LayPt p = poly[i], q = poly[(i + 1) % n];
                s += p.X * q.Y - q.X * p.Y;
            }
            return s / 2;
        }
        // f(p) >= 0 を残す
        public static List<LayPt> ClipHalf(IList<LayPt> poly, Func<LayPt, double> f)
        {
            var o = new List<LayPt>();
            int n = poly.Count;
            var d = new double[n];
            for (int i = 0; i < n; i++) { d[i] = f(poly[i]); }
            for (int i = 0; i < n; i++)
            {
                LayPt a = poly[i], b = poly[(i + 1) % n];
                double da = d[i], db = d[(i + 1) % n];
                if (da >= 0) { o.Add(a); }
                // On a sign change the crossing is found by linear interpolation of f, e.g. da 2
                // and db -6 give t = 0.25; points with f exactly 0 are kept.
                if ((da >= 0) != (db >= 0))
                {
                    double t = da / (da - db);
                    o.Add(new LayPt(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
                }
            }
            return o;
        }
        public static List<LayPt> ClipConvex(IList<LayPt> subj, IList<LayPt> clip)
        {
            // The cross product is positive left of each edge, so multiplying by the winding sign
            // makes the clip interior non-negative for either orientation; the clip polygon must
            // be convex.
            double sg = Area(clip) > 0 ? 1 : -1;
            var o = new List<LayPt>(subj);
            for (int i = 0; i < clip.Count && o.Count > 0; i++)
            {
                LayPt A = clip[i], B = clip[(i + 1) % clip.Count];
                o = ClipHalf(o, p => sg * ((B.X - A.X) * (p.Y - A.Y) - (B.Y - A.Y) * (p.X - A.X)));
            }
            return o;
        }
        public static double PathLen(IList<LayPt> pts)
        {
            double L = 0;
            for (int i = 1; i < pts.Count; i++) { L += Len(pts[i] - pts[i - 1]); }
            return L;
        }
        /// <summary>
        /// Rounds halves upward: 2.5 gives 3 and -2.5 gives -2, unlike Math.Round's default, which
        /// rounds halves to even.
        /// </summary>
        public static int JsRound(double x) { return (int)Math.Floor(x + 0.5); }
        public static void BBox(IEnumerable<IList<LayPt>> polys, out double x0, out double y0, out double x1, out double y1)
        {
            // With no points the box stays inverted, x0 greater than x1.
            x0 = y0 = 1e18; x1 = y1 = -1e18;
            foreach (IList<LayPt> p in polys)
            {
                foreach (LayPt q in p)
                {
                    if (q.X < x0) { x0 = q.X; }
                    if (q.X > x1) { x1 = q.X; }
                    if (q.Y < y0) { y0 = q.Y; }
                    if (q.Y > y1) { y1 = q.Y; }
                }
            }
        }
        public static bool Inside(IList<LayPt> poly, LayPt p)
        {
            bool inn = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                LayPt a = poly[i], b = poly[j];
                // Even-odd test on a ray toward +x; the division runs only when the edge straddles
                // p.Y, so b.Y - a.Y is never zero there.
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) { inn = !inn; }
            }
            return inn;
        }
        public static FollowKind Judge(IList<LayPt> poly, double L, double W, double th)
        {
            double f = Math.Abs(Area(poly)) / (L * W);
            if (f > 0.999) { return FollowKind.Full; }
            double c = Math.Cos(th), s = Math.Sin(th);
            double xn = 1e18, xx = -1e18, yn = 1e18, yx = -1e18;
            foreach (LayPt p in poly)
            {
                double a = p.X * c + p.Y * s, b = -p.X * s + p.Y * c;
                if (a < xn) { xn = a; }
                if (a > xx) { xx = a; }
                if (b < yn) { yn = b; }
                if (b > yx) { yx = b; }
            }
            double aLow = Math.Min(Math.Min((xx - xn) / L, (yx - yn) / W), 1.0);
            // Cut needs the smaller rotated extent ratio at least a third and the fill at least a
            // ninth; e.g. L 100, W 50, th 0: a 100 by 10 strip fills 0.2 but its width ratio 0.2
            // makes it a Sliver.
            if (!(aLow < 1.0 / 3.0 - 1e-6) && !(f < 1.0 / 9.0)) { return FollowKind.Cut; }
            return FollowKind.Sliver;
        }

        public static List<LayPt> ArcPts(LayPt c, double r, double a0, double a1, double step = 20)
        {
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(r * (a1 - a0)) / step));
            var o = new List<LayPt>();
            // Yields n + 1 points including both ends, with at least two segments.
            for (int i = 0; i <= n; i++)
            {
                double a = a0 + (a1 - a0) * i / n;
                o.Add(new LayPt(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
            return o;
        }
        public static List<LayPt> Disc(LayPt c, double r, int n)
        {
            var o = new List<LayPt>();
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n;
                o.Add(new LayPt(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
            return o;
        }
        // 扇形 r0→r1 を a0→a1 で
        public static List<LayPt> ArcRegion(LayPt c, double r0, double r1, double a0, double a1)
        {
            // Radius 500 gives sqrt(400) = 20; small radii fall back to 15.
            double step = Math.Max(15, Math.Sqrt(8 * r0 * 0.1));
            var o = ArcPts(c, r1, a0, a1, step);
            // The inner arc runs back from a1 to a0 so the two arcs join into one outline.
            o.AddRange(ArcPts(c, r0, a1, a0, step));
            return o;
        }
    }
}
