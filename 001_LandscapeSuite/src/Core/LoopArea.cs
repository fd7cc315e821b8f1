using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>Signed area and containment for boundary loops, on (x, y, bulge) triples.
    ///
    /// Kept separate from GeoCore on purpose: GeoCore is compiled straight against Clipper2Lib and rounds
    /// to integers for the clipper, and the tests that stand on it would have to take that whole link
    /// line just to reach a pure function. Area and containment want neither rounding nor a clipper —
    /// and they are the two things Counts needs that GeoCore did not have.</summary>
    public static class LoopArea
    {
        /// <summary>A loop has to be closed and the arcs turned to points before anything can be said
        /// about it. Both froze a drawing's command line for what turned out to be tens of seconds:
        /// cost grew with the square of the loop or of the loop count, and both were described as
        /// cheap to evaluate while over.
        ///
        /// Size alone does not bound either of them, so the limit is on *work*. A click lands one
        /// polygon, which holds a loop per ring and hole and can weigh far more than a 256-point
        /// spline redrawn in the hundred. Past the cap the arc references still reserve what they
        /// cost; the reservation is the adjudged number and no proper crossing is ever invented.</summary>
        public const int CheckCap = 6000;

        /// <summary>Half the shoelace plus every bulged chord's circular segment — closed form and
        /// exact for the kind of loop AutoCAD produces, which a planar face is. A version that only
        /// bulged the polygon's vertices shrank a count by a metre on a drawing that needed none of
        /// it, which is the estimate talking rather than the spline.</summary>
        public static double Signed(double[] loop)
        {
            // Fewer than two (x, y, bulge) vertices enclose nothing; a trailing partial triple is
            // ignored because of the integer division.
            if (loop == null || loop.Length < 6) return 0;
            int n = loop.Length / 3;
            double a = 0;
            // Shifting every vertex by the first vertex keeps the shoelace products small for
            // coordinates far from the origin, so less precision is lost.
            double ox = loop[0], oy = loop[1];
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double x1 = loop[3 * i] - ox, y1 = loop[3 * i + 1] - oy, b = loop[3 * i + 2];
                double x2 = loop[3 * j] - ox, y2 = loop[3 * j + 1] - oy;
                a += (x1 * y2 - x2 * y1) / 2;
                if (Math.Abs(b) <= 1e-12) continue;
                double chord = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                if (chord <= 0) continue;
                // The included angle is 4*atan|b|; for example b = 1 gives π, a semicircle whose
                // segment is πr²/2.
                double inc = 4 * Math.Atan(Math.Abs(b));
                // Chord 2 at π gives r = 2 / (2·sin(π/2)) = 1.
                double r = chord / (2 * Math.Sin(inc / 2));
                double seg = r * r / 2 * (inc - Math.Sin(inc));
                // A positive bulge bows to the left of the chord and adds area in the loop's own
                // winding sense.
                a += b > 0 ? seg : -seg;
            }
            return a;
        }

        /// <summary>Each arc traced with the parametrisation AutoCAD states for a vertex bulge
        /// (2*atan(b) across the chord), so what the crossing test sees is the boundary AutoCAD
        /// computes rather than the polygon its grip joins.</summary>
        public static double[] Dense(double[] loop, int perArc = 8)
        {
            var o = new List<double>();
            if (loop == null) return o.ToArray();
            int n = loop.Length / 3;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double x1 = loop[3 * i], y1 = loop[3 * i + 1], b = loop[3 * i + 2];
                double x2 = loop[3 * j], y2 = loop[3 * j + 1];
                o.Add(x1); o.Add(y1);
                // A straight edge contributes only its start vertex.
                if (Math.Abs(b) <= 1e-12) continue;
                double chord = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                if (chord <= 0) continue;
                // The sign is kept here, unlike in Signed, because it decides which side of the
                // chord the centre lies on and which way the sweep goes.
                double inc = 4 * Math.Atan(b);
                double r = chord / (2 * Math.Sin(Math.Abs(inc) / 2));
                double mx = (x1 + x2) / 2, my = (y1 + y2) / 2;
                double ux = (x2 - x1) / chord, uy = (y2 - y1) / chord;
                // h is the centre's offset along the chord's left normal; at a semicircle tan(π/2)
                // is huge, so h becomes about zero.
                double h = chord / 2 / Math.Tan(inc / 2);
                double sx = mx - uy * h, sy = my + ux * h;
                double a0 = Math.Atan2(y1 - sy, x1 - sx);
                // k runs from 1 to perArc - 1 because the arc's end point is the next vertex,
                // which its own iteration adds.
                for (int k = 1; k < perArc; k++)
                {
                    double a = a0 + inc * k / perArc;
                    o.Add(sx + r * Math.Cos(a));
                    o.Add(sy + r * Math.Sin(a));
                }
            }
            return o.ToArray();
        }

        public sealed class Result
        {
            public double Net;
            public bool Uncertain;
            public string Why = "";
        }

        public enum Style { Normal, Outer, Ignore }

        /// <summary>Net area of any set of boundary loops, by crossing parity.
        ///
        /// The loops are what the document actually holds, arcs and all. The old count closed every
        /// spline as a straight chord and fed that to the clipper, which reports "doesn't cross"
        /// about pairs that do, so a ring inside a ring was counted twice and the constraint-failure
        /// banner added no area at all.
        ///
        /// Every loop is measured alone first, so a failure to establish crossings can only
        /// under-state the area — signing against a containment that was never proved is the
        /// assumption that turns a wrong level into a wrong figure.</summary>
        public static Result Net(IList<double[]> loops, ICollection<int> open = null, Style style = Style.Normal)
        {
            var r = new Result();
            if (loops == null || loops.Count == 0) return r;

            var areas = new List<double>();
            var flats = new List<double[]>();
            var idx = new List<int>();
            for (int i = 0; i < loops.Count; i++)
            {
                var l = loops[i];
                // Skipped loops drop out of areas, flats and idx together, so idx maps each flat
                // back to its 1-based input number in the messages.
                if (l == null || l.Length < 6) continue;
                // Areas are taken unsigned, so the sign each loop ends up with comes only from its
                // nesting depth, never from its winding.
                double a = Math.Abs(Signed(l));
                areas.Add(a);
                flats.Add(Dense(l));
                idx.Add(i);
            }

            var why = new List<string>();
            if (open != null)
                foreach (var i in open) why.Add("loop " + (i + 1) + " does not close");

            int work = 0;
            // Work is the total number of densified points. Above the cap both crossing checks are
            // skipped, and the area is then computed without any crossing flags.
            foreach (var f in flats) work += f.Length / 2;

            if (work <= CheckCap)
                for (int a = 0; a < flats.Count; a++)
                    if (CrossesItself(flats[a])) why.Add("loop " + (idx[a] + 1) + " crosses itself");
            if (work <= CheckCap)
                for (int a = 0; a < flats.Count; a++)
                    for (int b = a + 1; b < flats.Count; b++)
                        if (Cross(flats[a], flats[b]))
                            why.Add("loops " + (idx[a] + 1) + " and " + (idx[b] + 1) + " cross each other");

            double net = 0;
            for (int k = 0; k < flats.Count; k++)
            {
                double a = areas[k];
                // A degenerate loop neither contributes nor is probed; it can still count as a
                // container for others only if its area exceeds theirs, which it cannot.
                if (a <= 1e-12) continue;
                double cx, cy;
                Probe(flats[k], out cx, out cy);
                int depth = 0;
                for (int m = 0; m < flats.Count; m++)
                    if (m != k && areas[m] > a && flats[m].Length >= 6 && Inside(flats[m], cx, cy)) depth++;
                net += Contribution(style, depth) * a;
            }
            // The result is unsigned because a set that starts with a hole can sum negative.
            r.Net = Math.Abs(net);

            if (why.Count > 0)
            {
                r.Uncertain = true;
                r.Why = string.Join(" · ", why.ToArray());
            }
            return r;
        }

        /// <summary>Sign each ring is FILED with. A ring at depth 3 (a ring inside a ring inside a
        /// ring) is a region like any other, and filing it positive turns three separate facts into
        /// one figure that matches none of them. Odd depth is solid ground under every style except
        /// Outer, which is the one that asked for the plan envelope regardless of what is inside it.</summary>
        public static int Contribution(Style style, int depth)
        {
            if (style == Style.Ignore) return depth == 0 ? 1 : 0;
            if (style == Style.Outer)
                // Depth 1 is the hole already cut into the loop that encloses it; filing it negative
                // subtracts twice. Depth 2 (a ring inside a hole) is a plaza again, so it sits with
                // the ground above it.
                return depth == 1 ? -1 : depth == 0 ? 1 : 0;
            return depth % 2 == 0 ? 1 : -1;
        }

        static void Probe(double[] p, out double cx, out double cy)
        {
            int n = p.Length / 2;
            // The modulo keeps this within bounds when a loop has only one point.
            double x0 = p[0], y0 = p[1], x1 = p[2 % p.Length], y1 = p[3 % p.Length];
            double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
            double dx = x1 - x0, dy = y1 - y0;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len <= 0 || n < 3) { cx = mx; cy = my; return; }
            // The probe steps inward off the first edge's midpoint by 0.01% of that edge, toward
            // the interior side chosen by winding.
            double eps = len * 0.0001;
            double sgn = SignedPoly(p) >= 0 ? 1 : -1;
            cx = mx - dy / len * eps * sgn;
            cy = my + dx / len * eps * sgn;
        }

        static double SignedPoly(double[] p)
        {
            int n = p.Length / 2;
            double a = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                a += p[2 * i] * p[2 * j + 1] - p[2 * j] * p[2 * i + 1];
            }
            return a / 2;
        }

        public static bool Inside(double[] p, double x, double y)
        {
            int n = p.Length / 2;
            bool o = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = p[2 * i], yi = p[2 * i + 1];
                double xj = p[2 * j], yj = p[2 * j + 1];
                // The half-open test (yi > y) != (yj > y) counts a vertex lying exactly on the ray
                // only once, and it also rules out horizontal edges, so the division is never by
                // zero.
                if (((yi > y) != (yj > y)) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    o = !o;
            }
            return o;
        }

        /// <summary>Proper crossing between any two segments. Shared endpoints (consecutive edges)
        /// and all-zero-uv contacts are not crossings, by construction: every branch needs a sign that
        /// is definitely negative.</summary>
        public static bool CrossesItself(double[] p)
        {
            int n = p.Length / 2;
            // A triangle cannot cross itself.
            if (n < 4) return false;
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                {
                    // The first and last edges share the closing vertex, so they are adjacent and
                    // are skipped.
                    if (i == 0 && j == n - 1) continue;
                    if (Proper(p, i, p, j)) return true;
                }
            return false;
        }

        public static bool Cross(double[] a, double[] b)
        {
            int n = a.Length / 2, m = b.Length / 2;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                    if (Proper(a, i, b, j)) return true;
            return false;
        }

        static bool Proper(double[] a, int i, double[] b, int j)
        {
            int n = a.Length / 2, m = b.Length / 2;
            double x1 = a[2 * i], y1 = a[2 * i + 1], x2 = a[2 * ((i + 1) % n)], y2 = a[2 * ((i + 1) % n) + 1];
            double x3 = b[2 * j], y3 = b[2 * j + 1], x4 = b[2 * ((j + 1) % m)], y4 = b[2 * ((j + 1) % m) + 1];
            double d1 = Orient(x3, y3, x4, y4, x1, y1);
            double d2 = Orient(x3, y3, x4, y4, x2, y2);
            double d3 = Orient(x1, y1, x2, y2, x3, y3);
            double d4 = Orient(x1, y1, x2, y2, x4, y4);
            double scale = Math.Max(1e-9, Math.Abs(x2 - x1) + Math.Abs(y2 - y1) + Math.Abs(x4 - x3) + Math.Abs(y4 - y3));
            // The tolerance scales with the square of the lengths, as the orientation products do,
            // so collinear and touching cases count as no crossing at any drawing scale.
            double eps = 1e-9 * scale * scale;
            return ((d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps)) &&
                   ((d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps));
        }

        static double Orient(double ax, double ay, double bx, double by, double cx, double cy) =>
            (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
    }
}
