/*
 * Holds a 2D polyline with the running length at each point and answers chainage queries on it.
 * Points within 1e-9 of the previous one are dropped as they are added, so chainage strictly
 * increases from point to point. A closed path keeps its first point repeated at the end; chainage
 * on it wraps, while on an open path it is clamped to [0, Length]. Position, projection and ray
 * queries build on the segment lookup, and Spot, MidlineTo and Sub combine them into offset
 * points, centre lines and sub-paths.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.Placing
{
    public sealed class RunPath
    {
        private readonly List<double> _x = new List<double>();
        private readonly List<double> _y = new List<double>();
        /// <summary>
        /// _cum[i] is the distance along the path from the first point to point i, one entry per
        /// stored point.
        /// </summary>
        private readonly List<double> _cum = new List<double>();

        public bool Closed { get; private set; }
        public double Length => _cum.Count == 0 ? 0.0 : _cum[_cum.Count - 1];
        public int Count => _x.Count;
        public double X(int i) => _x[i];
        public double Y(int i) => _y[i];

        /// <summary>
        /// Reads x,y pairs, ignoring a trailing odd value. Closing needs more than two stored
        /// points and appends the first point again when the last differs by more than 1e-9;
        /// otherwise Closed stays false.
        /// </summary>
        public static RunPath Of(IList<double> xy, bool closed)
        {
            var rp = new RunPath();
            if (xy != null)
                for (int i = 0; i + 1 < xy.Count; i += 2) rp.Add(xy[i], xy[i + 1]);
            if (closed && rp._x.Count > 2)
            {
                if (Math.Abs(rp._x[0] - rp._x[rp._x.Count - 1]) > 1e-9 || Math.Abs(rp._y[0] - rp._y[rp._y.Count - 1]) > 1e-9)
                    rp.Add(rp._x[0], rp._y[0]);
                rp.Closed = true;
            }
            return rp;
        }

        public static RunPath Line(double x0, double y0, double x1, double y1)
            => Of(new[] { x0, y0, x1, y1 }, false);

        /// <summary>
        /// Samples n+1 evenly spaced angles in radians from a0 to a1 inclusive, with n at least 2;
        /// the result is open even for a full turn.
        /// </summary>
        public static RunPath Arc(double cx, double cy, double r, double a0, double a1, int n)
        {
            n = Math.Max(2, n);
            var xy = new List<double>();
            for (int i = 0; i <= n; i++)
            {
                double a = a0 + (a1 - a0) * i / n;
                xy.Add(cx + r * Math.Cos(a));
                xy.Add(cy + r * Math.Sin(a));
            }
            return Of(xy, false);
        }

        private void Add(double x, double y)
        {
            if (_x.Count > 0)
            {
                double dx = x - _x[_x.Count - 1], dy = y - _y[_y.Count - 1];
                double seg = Math.Sqrt(dx * dx + dy * dy);
                if (seg < 1e-9) return;
                _cum.Add(_cum[_cum.Count - 1] + seg);
            }
            else _cum.Add(0.0);
            _x.Add(x); _y.Add(y);
        }

        /// <summary>
        /// Binary search ending with _cum[lo] &lt;= d &lt; _cum[hi]; values at or past the end map
        /// to the last segment, so i+1 is always a valid point. For chainages 0, 3, 7 and d = 5 it
        /// returns 1.
        /// </summary>
        private int Seg(double d)
        {
            if (_x.Count < 2) return 0;
            if (d <= 0) return 0;
            if (d >= Length) return _x.Count - 2;
            int lo = 0, hi = _cum.Count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (_cum[mid] <= d) lo = mid; else hi = mid;
            }
            return Math.Min(lo, _x.Count - 2);
        }

        /// <summary>
        /// Wraps d into [0, Length) on a closed path, negative values included, and clamps it on an
        /// open one. It then returns the segment index and the clamped fraction t; with fewer than
        /// two points it returns 0 with t = 0.
        /// </summary>
        public int SegmentAt(double d, out double t)
        {
            t = 0;
            if (_x.Count < 2) return 0;
            double len = Length;
            if (Closed && len > 0)
            {
                d %= len;
                if (d < 0) d += len;
            }
            else d = Math.Max(0, Math.Min(len, d));
            int i = Seg(d);
            double seg = _cum[i + 1] - _cum[i];
            t = seg > 0 ? Math.Max(0, Math.Min(1, (d - _cum[i]) / seg)) : 0;
            return i;
        }

        public void At(double d, out double x, out double y, out double tx, out double ty)
        {
            // An empty path reports the origin with tangent (1,0); a single point reports that
            // point.
            x = y = 0; tx = 1; ty = 0;
            if (_x.Count == 0) return;
            if (_x.Count == 1) { x = _x[0]; y = _y[0]; return; }
            double len = Length;
            if (Closed && len > 0)
            {
                d %= len;
                if (d < 0) d += len;
            }
            else d = Math.Max(0, Math.Min(len, d));

            int i = Seg(d);
            double seg = _cum[i + 1] - _cum[i];
            double t = seg > 0 ? (d - _cum[i]) / seg : 0;
            double dx = _x[i + 1] - _x[i], dy = _y[i + 1] - _y[i];
            x = _x[i] + dx * t;
            y = _y[i] + dy * t;
            double slen = Math.Sqrt(dx * dx + dy * dy);
            if (slen > 0) { tx = dx / slen; ty = dy / slen; }

            // Blend the tangent toward the joint bisectors at nearly straight vertices.
            double a0x, a0y, b0x, b0y;
            // The non-short-circuit | makes both calls run so both out pairs are assigned; a
            // vertex that does not qualify leaves zeros, which are replaced by the segment tangent
            // before blending by t.
            if (VertexDir(i, out a0x, out a0y) | VertexDir(i + 1, out b0x, out b0y))
            {
                if (a0x == 0 && a0y == 0) { a0x = tx; a0y = ty; }
                if (b0x == 0 && b0y == 0) { b0x = tx; b0y = ty; }
                double bx = a0x + (b0x - a0x) * t, by = a0y + (b0y - a0y) * t;
                double bl = Math.Sqrt(bx * bx + by * by);
                if (bl > 1e-12) { tx = bx / bl; ty = by / bl; }
            }
        }

        /// <summary>
        /// Returns the unit bisector of the incoming and outgoing directions at vertex v. On a
        /// closed path the first and last points are one vertex, joining the last and first
        /// segments. Open ends and zero-length segments give false.
        /// </summary>
        private bool VertexDir(int v, out double ux, out double uy)
        {
            ux = uy = 0;
            int n = _x.Count;
            int a = v - 1, b = v;
            if (Closed && n > 2) { if (v == 0 || v == n - 1) { a = n - 2; b = 0; } }
            if (a < 0 || b > n - 2) return false;
            double i1x = _x[a + 1] - _x[a], i1y = _y[a + 1] - _y[a];
            double i2x = _x[b + 1] - _x[b], i2y = _y[b + 1] - _y[b];
            double l1 = Math.Sqrt(i1x * i1x + i1y * i1y), l2 = Math.Sqrt(i2x * i2x + i2y * i2y);
            if (l1 <= 0 || l2 <= 0) return false;
            i1x /= l1; i1y /= l1; i2x /= l2; i2y /= l2;
            // Blend only joints turning by less than 2 degrees; sharper corners keep the segment tangent.
            if (i1x * i2x + i1y * i2y < Math.Cos(Math.PI / 180.0 * 2.0)) return false;
            ux = i1x + i2x; uy = i1y + i2y;
            double n2 = Math.Sqrt(ux * ux + uy * uy);
            if (n2 <= 0) { ux = uy = 0; return false; }
            ux /= n2; uy /= n2;
            return true;
        }

        /// <summary>
        /// At may blend the tangent, so near gentle vertices the normal follows the bisector rather
        /// than the segment.
        /// </summary>
        public void Spot(double chain, double off, int side, out double x, out double y)
        {
            At(chain, out x, out y, out double tx, out double ty);
            double nx = -ty * side, ny = tx * side;
            x += nx * off;
            y += ny * off;
        }

        /// <summary>
        /// Returns the chainage of the nearest point over all segments and puts its distance in
        /// off; ties go to the earliest segment. side is +1 counter-clockwise of that segment's
        /// direction, -1 clockwise, 0 within 1e-12 of its line. A single point gives its distance,
        /// chainage 0 and side 0.
        /// </summary>
        public double Project(double px, double py, out double off, out int side)
        {
            off = double.MaxValue;
            side = 0;
            double offChain = 0;
            for (int i = 0; i + 1 < _x.Count; i++)
            {
                double ax = _x[i], ay = _y[i];
                double dx = _x[i + 1] - ax, dy = _y[i + 1] - ay;
                double len2 = dx * dx + dy * dy;
                double t = len2 > 0 ? ((px - ax) * dx + (py - ay) * dy) / len2 : 0;
                t = Math.Max(0, Math.Min(1, t));
                double qx = ax + dx * t, qy = ay + dy * t;
                double d = Math.Sqrt((px - qx) * (px - qx) + (py - qy) * (py - qy));
                if (d < off)
                {
                    off = d;
                    offChain = _cum[i] + Math.Sqrt(len2) * t;
                    double cross = dx * (py - ay) - dy * (px - ax);
                    side = cross > 1e-12 ? 1 : cross < -1e-12 ? -1 : 0;
                }
            }
            if (_x.Count == 1) off = Math.Sqrt((px - _x[0]) * (px - _x[0]) + (py - _y[0]) * (py - _y[0]));
            return offChain;
        }

        /// <summary>
        /// t is in units of the direction vector's length and is the smallest over all segments,
        /// ends included within small tolerances. Hits at t up to 1e-9 and segments parallel to the
        /// ray are ignored.
        /// </summary>
        public bool Ray(double ox, double oy, double dx, double dy, out double t)
        {
            t = double.MaxValue;
            bool hit = false;
            for (int i = 0; i + 1 < _x.Count; i++)
            {
                double ax = _x[i], ay = _y[i];
                double sx = _x[i + 1] - ax, sy = _y[i + 1] - ay;
                double den = dx * sy - dy * sx;
                if (Math.Abs(den) < 1e-15) continue;
                double ux = (ax - ox) * sy - (ay - oy) * sx;
                double tt = ux / den;
                double ss = ((ax - ox) * dy - (ay - oy) * dx) / den;
                if (tt > 1e-9 && ss >= -1e-9 && ss <= 1.000000001 && tt < t)
                {
                    t = tt;
                    hit = true;
                }
            }
            return hit;
        }

        /// <summary>
        /// Finds other's side from its mid-chainage point, then casts a ray along the normal toward
        /// that side from evenly spaced stations, keeping each halfway point. Stations are four per
        /// point within 48 to 2000, so 10 points use 48 and 1000 use 2000. halfWidth is the mean
        /// half gap; null comes back when other's midpoint lies on this path's line or fewer than
        /// two rays hit.
        /// </summary>
        public RunPath MidlineTo(RunPath other, out int sideOfOther, out double halfWidth)
        {
            sideOfOther = 0; halfWidth = 0;
            if (other == null || other.Count < 2 || Count < 2) return null;
            other.At(other.Length / 2.0, out double mx, out double my, out double tx, out double ty);
            double off;
            int side;
            Project(mx, my, out off, out side);
            if (side == 0) return null;
            sideOfOther = side;
            int steps = Math.Max(48, Math.Min(2000, Count * 4));
            var xy = new List<double>();
            double half = 0;
            int n = 0;
            for (int i = 0; i <= steps; i++)
            {
                double d = Length * i / steps;
                At(d, out double x, out double y, out double ddx, out double ddy);
                double nx = -ddy * side, ny = ddx * side;
                if (other.Ray(x, y, nx, ny, out double t))
                {
                    xy.Add(x + nx * t / 2);
                    xy.Add(y + ny * t / 2);
                    half += t / 2;
                    n++;
                }
            }
            if (n < 2) return null;
            halfWidth = half / n;
            return Of(xy, false);
        }

        public RunPath Reversed()
        {
            var xy = new List<double>(_x.Count * 2);
            for (int i = _x.Count - 1; i >= 0; i--) { xy.Add(_x[i]); xy.Add(_y[i]); }
            return Of(xy, Closed);
        }

        /// <summary>
        /// Chainages are clamped and swapped if reversed. A closed or short path, or a range
        /// covering the whole path, returns this same instance; otherwise only vertices strictly
        /// between the ends are kept.
        /// </summary>
        public RunPath Sub(double a, double b)
        {
            if (Closed || _x.Count < 2) return this;
            double len = Length;
            a = Math.Max(0, Math.Min(len, a));
            b = Math.Max(0, Math.Min(len, b));
            if (b < a) { double tmp = a; a = b; b = tmp; }
            if (a <= 1e-12 * Math.Max(1, len) && b >= len - 1e-12 * Math.Max(1, len)) return this;
            var xy = new List<double>();
            At(a, out double x, out double y, out double tx, out double ty);
            xy.Add(x); xy.Add(y);
            for (int i = 1; i + 1 < _x.Count; i++)
                if (_cum[i] > a && _cum[i] < b) { xy.Add(_x[i]); xy.Add(_y[i]); }
            At(b, out x, out y, out tx, out ty);
            xy.Add(x); xy.Add(y);
            return Of(xy, false);
        }

        /// <summary>
        /// Shoelace area of a closed ring, positive when the points run counter-clockwise with y
        /// up; open paths give 0.
        /// </summary>
        public double SignedArea()
        {
            if (!Closed) return 0;
            double a = 0;
            for (int i = 0; i + 1 < _x.Count; i++)
                a += _x[i] * _y[i + 1] - _x[i + 1] * _y[i];
            return a / 2;
        }

        public double DistanceTo(double px, double py) { Project(px, py, out double off, out int side); return off; }

        /// <summary>
        /// Each coordinate is divided by tol and rounded, the text is hashed by xor then multiply
        /// per character into 64 bits, and the point count is prefixed. A non-positive or NaN tol
        /// falls back to 1e-3.
        /// </summary>
        public string Fingerprint(double tol)
        {
            if (!(tol > 0)) tol = 1e-3;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < _x.Count; i++)
                sb.Append(Math.Round(_x[i] / tol).ToString("0", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(',')
                  .Append(Math.Round(_y[i] / tol).ToString("0", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(';');
            ulong h = 1469598103934665603UL;
            string s = sb.ToString();
            foreach (char c in s) { h ^= c; h *= 1099511628211UL; }
            return _x.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + h.ToString("x16");
        }
    }
}
