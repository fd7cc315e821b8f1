using System;
using System.Collections.Generic;
using System.Linq;
using L = LandscapeSuite.Core.Lay.LayMath;
using P = LandscapeSuite.Core.Lay.LayPt;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>Plane geometry helpers for the courses and fillets.</summary>
    public static class BorderGeom
    {
        /// <summary>
        /// A zero vector comes back as zero rather than NaN.
        /// </summary>
        public static P Unit(P v) { double n = v.Length; if (n == 0) n = 1; return new P(v.X / n, v.Y / n); }
        public static P Perp(P v) { return new P(-v.Y, v.X); }

        public static bool LineX(P p, P d, P q, P e, out P x)
        {
            double den = d.X * e.Y - d.Y * e.X;
            // For parallel lines x is set to p and false is returned; callers decide what to use
            // instead.
            if (Math.Abs(den) < 1e-12) { x = p; return false; }
            double t = ((q.X - p.X) * e.Y - (q.Y - p.Y) * e.X) / den;
            x = p + d * t;
            return true;
        }

        /// <summary>The inward normal of each edge.  It is found by
        /// testing a point just past the edge's midpoint, and is
        /// reversed when <paramref name="outward"/> is set.</summary>
        public static P[] Normals(IList<P> poly, bool outward = false)
        {
            int m = poly.Count;
            var n = new P[m];
            for (int e = 0; e < m; e++)
            {
                var a = poly[e]; var b = poly[(e + 1) % m];
                var tg = Unit(b - a);
                var nrm = Perp(tg);
                var mid = (a + b) * 0.5;
                // sample a little past the edge and see which side is inside
                if (!L.Inside(poly, mid + nrm * 0.6)) nrm = nrm * -1;
                n[e] = outward ? nrm * -1 : nrm;
            }
            return n;
        }

        /// <summary>Offsets a polygon boundary inward, moving edge i by
        /// ds[i] along its own normal.  Each new vertex is where the
        /// offset edge lines meet.</summary>
        public static List<P> Offset(IList<P> poly, IList<double> ds, bool outward = false)
        {
            var nrm = Normals(poly, outward);
            int m = poly.Count;
            var o = new List<P>(m);
            for (int i = 0; i < m; i++)
            {
                int j = (i - 1 + m) % m;
                var a1 = poly[j] + nrm[j] * ds[j];
                var d1 = Unit(poly[i] - poly[j]);
                var a2 = poly[i] + nrm[i] * ds[i];
                var d2 = Unit(poly[(i + 1) % m] - poly[i]);
                P x;
                // Where neighbouring offset edges are parallel, the offset start of edge i stands
                // in for the meeting point.
                o.Add(LineX(a1, d1, a2, d2, out x) ? x : a2);
            }
            return o;
        }

        public static List<P> Circle(P c, double r, int n = 48)
        {
            var o = new List<P>(n);
            for (int k = 0; k < n; k++)
            {
                double t = k / (double)n * Math.PI * 2;
                o.Add(new P(c.X + r * Math.Cos(t), c.Y + r * Math.Sin(t)));
            }
            return o;
        }

        // Round half up (floor(x + 0.5)).  .NET's Math.Round rounds half
        // to even instead.
        public static double JsRound(double x) { return Math.Floor(x + 0.5); }

        // The free rectangles of r after taking c off it: up to four.
        public static List<double[]> RectDiff(double[] r, double[] c)
        {
            double ax = r[0], ay = r[1], bx = r[2], by = r[3];
            double cx = c[0], cy = c[1], dx = c[2], dy = c[3];
            // No overlap returns r itself, not a copy.
            if (cx >= bx || dx <= ax || cy >= by || dy <= ay) return new List<double[]> { r };
            var o = new List<double[]>();
            // Left and right strips take the full height; top and bottom strips take only the
            // overlapping x span, so no area is counted twice.
            if (cx > ax) o.Add(new[] { ax, ay, cx, by });
            if (dx < bx) o.Add(new[] { dx, ay, bx, by });
            double x1 = Math.Max(ax, cx), x2 = Math.Min(bx, dx);
            if (cy > ay) o.Add(new[] { x1, ay, x2, cy });
            if (dy < by) o.Add(new[] { x1, dy, x2, by });
            // Strips half a unit or thinner on either side are dropped.
            return o.FindAll(q => q[2] - q[0] > .5 && q[3] - q[1] > .5);
        }

        public static bool IsConvex(IList<P> poly)
        {
            int sign = 0, m = poly.Count;
            for (int i = 0; i < m; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % m]; var cz = poly[(i + 2) % m];
                double x = (b.X - a.X) * (cz.Y - b.Y) - (b.Y - a.Y) * (cz.X - b.X);
                // Near-collinear triples are skipped, so a straight run does not count against
                // convexity.
                if (Math.Abs(x) < 1e-6) continue;
                int s = x > 0 ? 1 : -1;
                if (sign == 0) sign = s; else if (s != sign) return false;
            }
            return true;
        }

        // Convex hull of a point set (monotone chain): the lower chain
        // followed by the upper one.
        public static List<P> Hull(IEnumerable<P> pts)
        {
            var p = new List<P>(pts);
            p.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
            Func<P, P, P, double> cross = (o, a, b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            var h = new List<P>();
            var u = new List<P>();
            foreach (var q in p)
            {
                while (h.Count >= 2 && cross(h[h.Count - 2], h[h.Count - 1], q) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(q);
            }
            for (int i = p.Count - 1; i >= 0; i--)
            {
                var q = p[i];
                while (u.Count >= 2 && cross(u[u.Count - 2], u[u.Count - 1], q) <= 0) u.RemoveAt(u.Count - 1);
                u.Add(q);
            }
            // The last point of each chain is the first of the other, so both are dropped before
            // joining.
            if (u.Count > 0) u.RemoveAt(u.Count - 1);
            if (h.Count > 0) h.RemoveAt(h.Count - 1);
            h.AddRange(u);
            return h;
        }

        public static bool OnEdge(P p, IList<P> poly)
        {
            int m = poly.Count;
            for (int i = 0; i < m; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % m];
                var d = b - a; double n = d.Length;
                if (n < 1e-9) continue;
                double t = ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / (n * n);
                if (t < -1e-6 || t > 1 + 1e-6) continue;
                // Points within 2 units of a segment's line, within the segment's span, count as
                // on the edge.
                if (Math.Abs((p.X - a.X) * d.Y - (p.Y - a.Y) * d.X) / n < 2) return true;
            }
            return false;
        }

        // Clips a subject to a clip polygon:
        // - a convex clip is applied directly;
        // - else a convex subject is used as the clip;
        // - else a subject lying wholly inside is returned as it is;
        // - else the subject is clipped to the clip's convex hull.
        public static List<P> ClipTo(IList<P> subj, IList<P> clip)
        {
            if (IsConvex(clip)) return L.ClipConvex(subj, clip);
            // Clipping is swapped here, which gives the same overlap since the intersection of two
            // shapes does not depend on order.
            if (IsConvex(subj)) return L.ClipConvex(clip, subj);
            bool allInside = true;
            foreach (var p in subj) if (!L.Inside(clip, p) && !OnEdge(p, clip)) { allInside = false; break; }
            if (allInside) return new List<P>(subj);
            return L.ClipConvex(subj, Hull(clip));
        }

        public static List<P> RectPoly(double[] r)
        {
            return new List<P> { new P(r[0], r[1]), new P(r[2], r[1]), new P(r[2], r[3]), new P(r[0], r[3]) };
        }

    }
}
