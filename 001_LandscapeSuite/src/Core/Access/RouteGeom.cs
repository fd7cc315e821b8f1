using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>The plan geometry the route test reads its walks with: lengths and chainages
    /// along a polyline, distances to it, and points inside loops. Millimetres, no CAD.</summary>
    public static class RouteGeom
    {
        /// <summary>Whether the point lies inside the loop (even-odd); a loop of fewer than three
        /// points holds nothing.</summary>
        public static bool Inside(LayPt p, IList<LayPt> loop)
        {
            return loop != null && loop.Count >= 3 && LayMath.Inside(loop, p);
        }

        /// <summary>The length of an open polyline.</summary>
        public static double Length(IList<LayPt> path)
        {
            double len = 0;
            if (path == null) return 0;
            for (int i = 0; i + 1 < path.Count; i++) len += (path[i + 1] - path[i]).Length;
            return len;
        }

        /// <summary>The point at a chainage along the path, with the unit direction of the
        /// segment it lies on. A chainage past either end holds to that end.</summary>
        public static LayPt At(IList<LayPt> path, double ch, out LayPt dir)
        {
            dir = new LayPt(1, 0);
            if (path == null || path.Count == 0) return new LayPt(0, 0);
            if (path.Count == 1) return path[0];
            double run = 0;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                LayPt d = path[i + 1] - path[i];
                double l = d.Length;
                if (l < 1e-9) continue;
                dir = d * (1 / l);
                // The last segment takes whatever chainage is left, so a point past the end
                // lands on the end.
                if (ch <= run + l || i + 2 == path.Count)
                    return path[i] + dir * Math.Max(0, Math.Min(l, ch - run));
                run += l;
            }
            return path[path.Count - 1];
        }

        /// <summary>The distance from a point to an open polyline.</summary>
        public static double DistToLine(LayPt p, IList<LayPt> pts)
        {
            int seg;
            return DistToLine(p, pts, false, out seg);
        }

        /// <summary>The distance from a point to a polyline (closed: its last point joins its
        /// first). seg is the index of the nearest segment when the point lies to its left, and
        /// -(index + 1) when it lies to its right, so its sign tells the side.</summary>
        public static double DistToLine(LayPt p, IList<LayPt> pts, bool closed, out int seg)
        {
            seg = -1;
            if (pts == null || pts.Count == 0) return double.PositiveInfinity;
            if (pts.Count == 1) { seg = 0; return (p - pts[0]).Length; }
            double best = double.PositiveInfinity;
            int n = pts.Count, count = closed ? n : n - 1;
            for (int i = 0; i < count; i++)
            {
                LayPt a = pts[i], b = pts[(i + 1) % n];
                double t;
                double d = (p - Nearest(a, b, p, out t)).Length;
                if (d < best)
                {
                    best = d;
                    seg = (b - a).Cross(p - a) >= 0 ? i : -(i + 1);
                }
            }
            return best;
        }

        /// <summary>The chainage along the path of the point on it nearest p; across is how far
        /// p stands off it.</summary>
        public static double Chainage(LayPt p, IList<LayPt> path, out double across)
        {
            across = double.PositiveInfinity;
            if (path == null || path.Count == 0) return 0;
            if (path.Count == 1) { across = (p - path[0]).Length; return 0; }
            double run = 0, at = 0;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                LayPt a = path[i], b = path[i + 1];
                double t;
                double d = (p - Nearest(a, b, p, out t)).Length;
                double l = (b - a).Length;
                if (d < across) { across = d; at = run + t * l; }
                run += l;
            }
            return at;
        }

        /// <summary>The point of segment a–b nearest p, and its place t (0..1) along it.</summary>
        private static LayPt Nearest(LayPt a, LayPt b, LayPt p, out double t)
        {
            LayPt d = b - a;
            double l2 = d.Dot(d);
            t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(d) / l2));
            return a + d * t;
        }

        /// <summary>Where segment p–q crosses segment a–b, if it does.</summary>
        internal static bool Cross(LayPt p, LayPt q, LayPt a, LayPt b, out LayPt x)
        {
            x = p;
            LayPt r = q - p, s = b - a;
            double den = r.Cross(s);
            if (Math.Abs(den) < 1e-12) return false;
            double t = (a - p).Cross(s) / den, u = (a - p).Cross(r) / den;
            if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) return false;
            x = p + r * t;
            return true;
        }
    }
}
