/*
 * Geometry helpers for laying repeated patterns: a 2D point and rotated frame, polygon area,
 * clipping, containment, segment-in-region tests and reading order. LayFamilies turns each
 * straight contour piece into a line family. It searches integer combinations of the two repeat
 * vectors for the one closest in direction to the piece, then finds a partner that completes a
 * unit-determinant basis. LayFloor tells when areas share a border and merges areas into one
 * outline: it splits edges at other vertices, drops pieces walked both ways and chains the rest
 * into rings. LayFrame converts angles between a plane's arbitrary-axis frame, a view, a UCS and
 * hatch angles, and LayMixChoice holds a mix selection with a deep Copy. The static classes keep
 * no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core.Lay
{
    // -------------------------------------------------------------------
    //  Constant-angle repeats: the 2-vector basis problem
    // -------------------------------------------------------------------
    //  A pebble pattern at angle A along closed curves is an integer lattice
    //  m*a + n*b, with a = the run of the pattern (same direction as the
    //  curve) and b = the advance per step.
    //
    //  These are the allocations and searches for that problem, lifted out
    //  of the drawing-walking code so they can be tested without AutoCAD.

    public struct LayPt
    {
        /// <summary>
        /// As a struct, a LayPt is copied on assignment, so changing X or Y on a copy leaves the
        /// original alone.
        /// </summary>
        public double X, Y;
        public LayPt(double x, double y) { X = x; Y = y; }
        public static LayPt operator +(LayPt a, LayPt b) { return new LayPt(a.X + b.X, a.Y + b.Y); }
        public static LayPt operator -(LayPt a, LayPt b) { return new LayPt(a.X - b.X, a.Y - b.Y); }
        public static LayPt operator *(LayPt a, double k) { return new LayPt(a.X * k, a.Y * k); }
        public double Dot(LayPt b) { return X * b.X + Y * b.Y; }
        /// <summary>
        /// The z component of the 3D cross product: positive when b turns counterclockwise from
        /// this vector, e.g. (1,0) x (0,1) = 1, and zero when the two are parallel.
        /// </summary>
        public double Cross(LayPt b) { return X * b.Y - Y * b.X; }
        public double Length { get { return Math.Sqrt(X * X + Y * Y); } }
        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark, with up to three decimals and trailing
        /// zeros dropped, so (1.5, 2) prints as "1.5,2".
        /// </summary>
        public override string ToString() { return X.ToString("0.###", CultureInfo.InvariantCulture) + "," + Y.ToString("0.###", CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// A local frame with origin O, turned AngleDeg counterclockwise; ToWorld and ToLocal undo each
    /// other.
    /// </summary>
    public struct LayPlace
    {
        public LayPt O;
        public double AngleDeg;
        public LayPlace(LayPt o, double angleDeg) { O = o; AngleDeg = angleDeg; }

        /// <summary>
        /// Rotates the local point by the angle, then adds O. With angle 90, O (10,0) and local
        /// (1,0): cos 0, sin 1, result (10,1).
        /// </summary>
        public LayPt ToWorld(LayPt local)
        {
            double c = AngleDeg * Math.PI / 180.0;
            double x = Math.Cos(c), y = Math.Sin(c);
            return new LayPt(O.X + local.X * x - local.Y * y, O.Y + local.X * y + local.Y * x);
        }

        /// <summary>
        /// Subtracts O, then rotates by minus the angle (the transposed matrix). World (10,1) from
        /// the ToWorld example gives dx 0, dy 1 and comes back as (1,0).
        /// </summary>
        public LayPt ToLocal(LayPt world)
        {
            double c = AngleDeg * Math.PI / 180.0;
            double x = Math.Cos(c), y = Math.Sin(c);
            double dx = world.X - O.X, dy = world.Y - O.Y;
            return new LayPt(dx * x + dy * y, -dx * y + dy * x);
        }
    }

    public static class LayMath
    {
        /// <summary>
        /// Signed shoelace area: positive when the vertices run counterclockwise with Y up,
        /// negative when clockwise, 0 for an empty list. The unit square (0,0),(1,0),(1,1),(0,1)
        /// sums 0+1+1+0 = 2, giving 1.
        /// </summary>
        public static double Area(IList<LayPt> p)
        {
            double a = 0;
            int k = p.Count;
            for (int i = 0; i < k; i++)
            {
                LayPt q = p[i], r = p[(i + 1) % k];
                a += q.X * r.Y - r.X * q.Y;
            }
            return a / 2;
        }

        /// <summary>
        /// An empty list leaves the box inverted: x0 and y0 stay at MaxValue, while x1 and y1 stay
        /// at MinValue, the most negative double.
        /// </summary>
        public static void Bounds(IList<LayPt> p, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = y0 = double.MaxValue;
            x1 = y1 = double.MinValue;
            foreach (LayPt q in p)
            {
                if (q.X < x0) x0 = q.X;
                if (q.Y < y0) y0 = q.Y;
                if (q.X > x1) x1 = q.X;
                if (q.Y > y1) y1 = q.Y;
            }
        }

        // Sutherland-Hodgman.  The clip polygon may be wound either way.
        public static List<LayPt> ClipConvex(IList<LayPt> subject, IList<LayPt> clip)
        {
            List<LayPt> outp = new List<LayPt>(subject);
            if (outp.Count == 0) return outp;
            // orient flips the sign of the side test for a clockwise clip, so "inside" is always
            // side >= 0, whichever way the clip is wound.
            double orient = Area(clip) >= 0 ? 1 : -1;
            int cn = clip.Count;
            // Each clip edge filters the output of the previous one; the loop stops early once
            // nothing is left.
            for (int e = 0; e < cn && outp.Count > 0; e++)
            {
                LayPt a = clip[e], b = clip[(e + 1) % cn];
                List<LayPt> input = outp;
                outp = new List<LayPt>(input.Count + 4);
                Func<LayPt, double> side = p => orient * (b - a).Cross(p - a);
                // Starting from the last vertex makes the closing edge, from last back to first,
                // take part like any other.
                LayPt s = input[input.Count - 1];
                double ss = side(s);
                foreach (LayPt en in input)
                {
                    double es = side(en);
                    // Four cases per edge s->en: both inside keeps en; entering adds the crossing,
                    // then en; leaving adds only the crossing; both outside adds nothing.
                    if (es >= 0)
                    {
                        if (ss < 0) outp.Add(Cut(s, en, ss, es));
                        outp.Add(en);
                    }
                    else if (ss >= 0) outp.Add(Cut(s, en, ss, es));
                    s = en;
                    ss = es;
                }
            }
            return outp;
        }

        private static LayPt Cut(LayPt s, LayPt e, double ss, double es)
        {
            // Cut is only reached when ss and es are on opposite sides, so ss - es is never zero.
            // With ss 2 and es -1, t = 2/3, two thirds of the way from s to e.
            double t = ss / (ss - es);
            return s + (e - s) * t;
        }

        /// <summary>
        /// Even-odd ray cast towards +X. The half-open test on Y counts a vertex at the ray's
        /// height once and skips horizontal edges, so b.Y - a.Y is never zero in the division.
        /// Points exactly on an edge can fall either way.
        /// </summary>
        public static bool Inside(IList<LayPt> poly, LayPt p)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                LayPt a = poly[i], b = poly[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        // What part of segment ab is inside a region reading every loop of
        // every contour.
        public static void ClipSegment(LayPt a, LayPt b, IList<IList<LayPt>> loops, List<LayPt[]> into)
        {
            // ts holds parameters along ab. It starts with the two ends; each proper crossing with
            // a loop edge adds its u.
            List<double> ts = new List<double> { 0, 1 };
            LayPt r = b - a;
            foreach (IList<LayPt> lp in loops)
                for (int i = 0, n = lp.Count; i < n; i++)
                {
                    LayPt q = lp[i], s = lp[(i + 1) % n] - q;
                    double den = r.Cross(s);
                    // Edges parallel to ab add no cut, even when they lie along it.
                    if (Math.Abs(den) < 1e-12) continue;
                    LayPt d = q - a;
                    double u = d.Cross(s) / den, v = d.Cross(r) / den;
                    // v runs over [0,1), half-open, so a crossing exactly at a vertex shared by
                    // two edges is added once.
                    if (u > 0 && u < 1 && v >= 0 && v < 1) ts.Add(u);
                }
            ts.Sort();
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                double t0 = ts[i], t1 = ts[i + 1];
                // Near-duplicate crossings leave slivers under 1e-9 in parameter; these are
                // skipped.
                if (t1 - t0 < 1e-9) continue;
                LayPt m = a + r * ((t0 + t1) / 2);
                // Each sub-piece is judged by its midpoint; a piece lying along a boundary is left
                // out rather than counted as inside.
                if (OnEdge(loops, m)) continue;
                int hit = 0;
                // Counts the loops that contain the midpoint. Inside an outer loop only gives 1
                // and is kept; inside an outer loop and a hole in it gives 2 and is dropped.
                // Neighbouring kept pieces are added separately, not joined.
                foreach (IList<LayPt> lp in loops) if (Inside(lp, m)) hit++;
                if ((hit & 1) == 1) into.Add(new[] { a + r * t0, a + r * t1 });
            }
        }

        /// <summary>
        /// Clamps the projection of p to each edge and measures the distance to that closest point;
        /// within 0.001 counts as on the edge. Zero-length edges are skipped.
        /// </summary>
        public static bool OnEdge(IList<IList<LayPt>> loops, LayPt p)
        {
            foreach (IList<LayPt> lp in loops)
                for (int i = 0, n = lp.Count; i < n; i++)
                {
                    LayPt a = lp[i], s = lp[(i + 1) % n] - a;
                    double len2 = s.Dot(s);
                    if (len2 < 1e-18) continue;
                    double t = Math.Max(0, Math.Min(1, (p - a).Dot(s) / len2));
                    if ((p - (a + s * t)).Length < 0.001) return true;
                }
            return false;
        }

        /// <summary>
        /// Area-weighted centroid from the shoelace terms. twice is twice the signed area, so
        /// dividing by 3*twice is dividing by six times the area. For a square from (0,0) to (2,2)
        /// this gives (1,1).
        /// </summary>
        public static LayPt Centroid(IList<LayPt> p)
        {
            double cx = 0, cy = 0, twice = 0;
            for (int i = 0; i < p.Count; i++)
            {
                LayPt a = p[i], b = p[(i + 1) % p.Count];
                double cr = a.X * b.Y - b.X * a.Y;
                twice += cr;
                cx += (a.X + b.X) * cr;
                cy += (a.Y + b.Y) * cr;
            }
            // Collinear or empty input has no area, so the vertex average is used; an empty list
            // gives the origin.
            if (Math.Abs(twice) < 1e-12)
            {
                double sx = 0, sy = 0;
                foreach (LayPt q in p) { sx += q.X; sy += q.Y; }
                return new LayPt(p.Count == 0 ? 0 : sx / p.Count, p.Count == 0 ? 0 : sy / p.Count);
            }
            return new LayPt(cx / (3 * twice), cy / (3 * twice));
        }

        // Reading order: rows top to bottom within rowTol, left to right.
        // Returned as indexes into pts.
        public static int[] ReadingOrder(IList<LayPt> pts, double rowTol)
        {
            // Indexes are sorted by Y descending, then X ascending, so the top row comes first.
            List<int> all = new List<int>();
            for (int i = 0; i < pts.Count; i++) all.Add(i);
            all.Sort((a, b) =>
            {
                int d = pts[b].Y.CompareTo(pts[a].Y);
                return d != 0 ? d : pts[a].X.CompareTo(pts[b].X);
            });
            // split into rows against the first point of the current row, so
            // a slowly descending run of points does not merge into one row.
            List<List<int>> rows = new List<List<int>>();
            foreach (int i in all)
            {
                // A new row opens when the drop from the row's first point exceeds rowTol. With
                // rowTol 1, the Ys 10, 9.5, 9 and 8.8 give one row of three (9 is exactly 1
                // below), then 8.8, 1.2 below, starts a second row.
                if (rows.Count == 0 || pts[rows[rows.Count - 1][0]].Y - pts[i].Y > rowTol)
                    rows.Add(new List<int>());
                rows[rows.Count - 1].Add(i);
            }
            List<int> outp = new List<int>();
            foreach (List<int> r in rows)
            {
                // List.Sort is not stable, so points with equal X in one row have no guaranteed
                // order.
                r.Sort((a, b) => pts[a].X.CompareTo(pts[b].X));
                outp.AddRange(r);
            }
            return outp.ToArray();
        }

        /// <summary>
        /// Euclid's algorithm on absolute values: Gcd(0, n) is |n| and Gcd(0, 0) is 0. FromSegments
        /// uses a result of 1 to keep only primitive index pairs.
        /// </summary>
        public static int Gcd(int a, int b)
        {
            a = Math.Abs(a); b = Math.Abs(b);
            while (b != 0) { int t = a % b; a = b; b = t; }
            return a;
        }
    }

    public static class LayFamilies
    {
        // m*a + n*b bounds.
        public const int Reach = 24;

        public sealed class Result
        {
            /// <summary>
            /// Area of one lattice cell; this stays the same whichever basis is chosen.
            /// </summary>
            public double RepeatArea;             // |a x b|
            public List<PatFamily> Families = new List<PatFamily>();
            /// <summary>
            /// One readable message per piece whose direction had to be snapped to a lattice
            /// vector.
            /// </summary>
            public List<string> Notes = new List<string>();
        }

        // The pitch a contour lets through, and every basis worth trying.
        // segs are the contour's straight pieces, A the run of one move along
        // the boundary, B the advance per step.
        public static Result FromSegments(IList<LayPt[]> segs, LayPt A, LayPt B)
        {
            Result res = new Result { RepeatArea = Math.Abs(A.Cross(B)) };
            HashSet<string> seen = new HashSet<string>();
            foreach (LayPt[] s in segs)
            {
                LayPt c = s[1] - s[0];
                double len = c.Length;
                // Pieces shorter than 0.5 are ignored.
                if (len < 0.5) continue;
                LayPt u = c * (1.0 / len);
                LayPt bestK = new LayPt();
                double bestCost = 0, bestOff = double.MaxValue;
                int bm = 0, bn = 0;
                bool found = false;
                for (int m = -Reach; m <= Reach; m++)
                    for (int n = -Reach; n <= Reach; n++)
                    {
                        if (m == 0 && n == 0) continue;
                        // Only primitive (m, n) pairs are kept: (2, 0) is skipped because (1, 0)
                        // covers the same direction, so K is the shortest lattice step along its
                        // line and can belong to a basis.
                        if (LayMath.Gcd(m, n) != 1) continue;
                        LayPt K = A * m + B * n;
                        double ka = K.Length;
                        // Requiring a positive dot with u keeps only the direction along the
                        // piece, so K and -K never both compete.
                        if (K.Dot(u) <= 0) continue;
                        // off = |K x u| / |K|, the sine of the angle between K and the piece. The
                        // best K has the smallest off; among equal angles the shorter K wins. With
                        // A (100,0), B (50,100) and a piece along X, K = A gives off 0 and length
                        // 100.
                        double off = Math.Abs(K.X * u.Y - K.Y * u.X) / ka;
                        if (!found || off < bestOff - 1e-9 || (Math.Abs(off - bestOff) < 1e-9 && ka < bestCost))
                        {
                            found = true; bestK = K; bestCost = ka; bestOff = off; bm = m; bn = n;
                        }
                    }
                if (!found) continue;
                if (bestOff > 1e-6)
                {
                    // no lattice vector runs exactly along the piece: the line
                    // is drawn along the nearest one instead.
                    LayPt snapped = bestK * (1.0 / bestCost);
                    // bad is asin(off) in degrees. The note reports the piece's angle, the snapped
                    // angle, that difference and the sideways drift len * sin(bad) at the far end.
                    double bad = Math.Asin(Math.Min(1.0, bestOff)) * 180.0 / Math.PI;
                    res.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                        "a line at {0:0.0}\u00B0 is drawn at {1:0.0}\u00B0 ({2:0.00}\u00B0 off, {3:0.0} mm over its length)",
                        Math.Atan2(u.Y, u.X) * 180.0 / Math.PI,
                        Math.Atan2(snapped.Y, snapped.X) * 180.0 / Math.PI,
                        bad, len * Math.Sin(bad * Math.PI / 180.0)));
                    // From here on, u is the lattice direction, so the spacing and offsets below
                    // are measured along the line actually drawn.
                    u = snapped;
                }
                // a partner for K: together they span the lattice (det = +-1).
                LayPt P = new LayPt();
                bool hasPrev = false;
                // Searches rings of growing |dm| + |dn| up to 48 for the first (dm, dn) with
                // determinant +-1 against (bm, bn). For (bm, bn) = (1, 0), det = dn: ring 1 tries
                // (-1, 0), which gives 0, then (0, 1), which gives 1, so P = B. The break leaves
                // only the foreach; hasPrev stops the outer loops.
                for (int k = 1; k <= 48 && !hasPrev; k++)
                {
                    for (int dm = -k; dm <= k && !hasPrev; dm++)
                    {
                        int r0 = k - Math.Abs(dm);
                        int[] rs = r0 == 0 ? new[] { 0 } : new[] { r0, -r0 };
                        foreach (int dn in rs)
                        {
                            int det = bm * dn - bn * dm;
                            if (det != 1 && det != -1) continue;
                            P = A * dm + B * dn;
                            hasPrev = true;
                            break;
                        }
                    }
                }
                if (!hasPrev) continue;
                // v is u turned 90 degrees counterclockwise, the normal to the line family.
                LayPt v = new LayPt(-u.Y, u.X);
                double ang = Math.Atan2(u.Y, u.X) * 180.0 / Math.PI;
                // spacing is how far the next line is shifted along u, and dperp the distance
                // between lines. In the example above, P = B = (50,100) with u = (1,0) gives
                // spacing 50 and dperp 100.
                double spacing = P.Dot(u), dperp = P.Dot(v);
                // A partner lying along u would put every line on top of the others, so the piece
                // is skipped.
                if (Math.Abs(dperp) < 1e-9) continue;
                LayPt ps = s[0];
                double pitch = Math.Abs(dperp);
                // C# % keeps the dividend's sign, so adding pitch and taking % again lands in [0,
                // pitch): -30 with pitch 100 gives -30, then 70, then 70.
                double offPar = (ps.Dot(v) % pitch + pitch) % pitch;
                double along = (ps.Dot(u) % bestCost + bestCost) % bestCost;
                // Values within 0.005 of the wrap point become 0, so 99.998 and 0 give the same
                // key.
                if (pitch - offPar < 0.005) offPar = 0;
                if (bestCost - along < 0.005) along = 0;
                // Pieces with the same rounded angle, line offset, length and phase along the
                // repeat give the same key, and only the first of them adds a family.
                string key = ang.ToString("0.000", CultureInfo.InvariantCulture) + "|"
                    + offPar.ToString("0.00", CultureInfo.InvariantCulture) + "|" + len.ToString("0.00", CultureInfo.InvariantCulture) + "|"
                    + along.ToString("0.00", CultureInfo.InvariantCulture);
                if (!seen.Add(key)) continue;

                // A piece shorter than one repeat is drawn as a dash of its
                // own length followed by the gap to the next repeat.
                if (len >= bestCost - 0.01) res.Families.Add(new PatFamily(ang, ps.X, ps.Y, spacing, dperp));
                else res.Families.Add(new PatFamily(ang, ps.X, ps.Y, spacing, dperp, len, -(bestCost - len)));
            }
            return res;
        }
    }

    public static class LayFloor
    {
        // within a millimetre; a corner shared by both areas does not count.
        public const double Tol = 1.0;

        /// <summary>
        /// Length of cd's projection that falls within ab, counted only when both c and d lie
        /// within Tol of ab's line. With a (0,0), b (10,0), c (4,0.5), d (15,0): e1 0.5, e2 0, t 4
        /// and 15, clamped to 4..10, result 6. A zero-length ab gives 0.
        /// </summary>
        public static double Overlap(LayPt a, LayPt b, LayPt c, LayPt d)
        {
            LayPt u = b - a;
            double L = u.Length;
            if (L < 1e-9) return 0;
            double ux = u.X / L, uy = u.Y / L;
            double e1 = Math.Abs((c.X - a.X) * uy - (c.Y - a.Y) * ux);
            double e2 = Math.Abs((d.X - a.X) * uy - (d.Y - a.Y) * ux);
            if (e1 > Tol || e2 > Tol) return 0;
            double t1 = (c.X - a.X) * ux + (c.Y - a.Y) * uy;
            double t2 = (d.X - a.X) * ux + (d.Y - a.Y) * uy;
            double lo = Math.Max(0, Math.Min(t1, t2)), hi = Math.Min(L, Math.Max(t1, t2));
            return Math.Max(0, hi - lo);
        }

        /// <summary>
        /// True as soon as any edge of a ring of a runs along an edge of a ring of b for more than
        /// Tol. Rings whose boxes, grown by Tol, miss each other are not compared edge by edge.
        /// Null inputs and rings with fewer than three points never touch.
        /// </summary>
        public static bool Touches(IList<IList<LayPt>> a, IList<IList<LayPt>> b)
        {
            if (a == null || b == null) return false;
            foreach (IList<LayPt> pa in a)
            {
                if (pa == null || pa.Count < 3) continue;
                double x0, y0, x1, y1, X0, Y0, X1, Y1;
                LayMath.Bounds(pa, out x0, out y0, out x1, out y1);
                foreach (IList<LayPt> pb in b)
                {
                    if (pb == null || pb.Count < 3) continue;
                    LayMath.Bounds(pb, out X0, out Y0, out X1, out Y1);
                    if (x1 < X0 - Tol || X1 < x0 - Tol || y1 < Y0 - Tol || Y1 < y0 - Tol) continue;
                    for (int i = 0, n = pa.Count; i < n; i++)
                        for (int j = 0, m = pb.Count; j < m; j++)
                            if (Overlap(pa[i], pa[(i + 1) % n], pb[j], pb[(j + 1) % m]) > Tol)
                                return true;
                }
            }
            return false;
        }

        // The outline of several areas together, with shared borders removed.
        // Returns outer boundaries CCW (screen) plus holes CW, the orientation
        // the surface routines work in.
        public static List<IList<LayPt>> Outline(IList<IList<IList<LayPt>>> areas)
        {
            // Returns null for no input, for a boundary that branches or does not close, and when
            // no ring survives.
            if (areas == null || areas.Count == 0) return null;
            List<LayPt[]> all = new List<LayPt[]>();
            List<LayPt> verts = new List<LayPt>();
            foreach (IList<IList<LayPt>> rings in areas)
            {
                if (rings == null) continue;
                for (int i = 0; i < rings.Count; i++)
                {
                    IList<LayPt> r = rings[i];
                    if (r == null || r.Count < 3) continue;
                    // Counts the other rings of the same area that contain this ring's first
                    // vertex. Even means an outer ring, made CCW; odd means a hole, made CW. Rings
                    // of different areas are not compared here.
                    int inside = 0;
                    for (int j = 0; j < rings.Count; j++)
                        if (j != i && rings[j] != null && rings[j].Count >= 3 && LayMath.Inside(rings[j], r[0]))
                            inside++;
                    bool ccw = LayMath.Area(r) > 0;
                    bool shouldBeCcw = (inside & 1) == 0;   // nested rings alternate
                    List<LayPt> edges = new List<LayPt>(r);
                    if (ccw != shouldBeCcw) edges.Reverse();
                    for (int k = 0; k < edges.Count; k++)
                        all.Add(new[] { edges[k], edges[(k + 1) % edges.Count] });
                    // Every vertex of every area is gathered so that edges can be split at the
                    // vertices of other areas.
                    verts.AddRange(edges);
                }
            }
            // split every edge where another edge's end lands on it, so two
            // areas sharing a border there meet in full;
            List<LayPt[]> split = new List<LayPt[]>();
            foreach (LayPt[] s in all)
            {
                LayPt d = s[1] - s[0];
                double L = d.Length;
                // Zero-length edges are dropped before splitting.
                if (L < 1e-9) continue;
                double ux = d.X / L, uy = d.Y / L;
                List<double> at = new List<double>();
                foreach (LayPt v in verts)
                {
                    double t = (v.X - s[0].X) * ux + (v.Y - s[0].Y) * uy;
                    // A vertex cuts an edge when it lies within Tol of the edge's line and more
                    // than Tol from both ends; a cut within Tol of one already taken is merged
                    // with it. For edge (0,0)-(10,0), a vertex at (4,0.3) splits it into 0-4 and
                    // 4-10.
                    if (Math.Abs((v.X - s[0].X) * uy - (v.Y - s[0].Y) * ux) < Tol && t > Tol && t < L - Tol
                        && !at.Exists(x => Math.Abs(x - t) < Tol)) at.Add(t);
                }
                at.Sort();
                List<double> cuts = new List<double> { 0 };
                cuts.AddRange(at);
                cuts.Add(L);
                for (int c = 0; c + 1 < cuts.Count; c++)
                    split.Add(new[] { new LayPt(s[0].X + ux * cuts[c], s[0].Y + uy * cuts[c]), new LayPt(s[0].X + ux * cuts[c + 1], s[0].Y + uy * cuts[c + 1]) });
            }
            // a piece walked both ways is a border shared by two areas
            List<LayPt[]> kept = new List<LayPt[]>();
            // With every outer ring CCW, two areas walk their shared border in opposite
            // directions. A piece that has an exact reverse is dropped, and so is its partner.
            // Pieces repeated in the same direction are both kept.
            for (int i = 0; i < split.Count; i++)
            {
                bool both = false;
                for (int j = 0; j < split.Count && !both; j++)
                    if (j != i && Same(split[i][0], split[j][1]) && Same(split[i][1], split[j][0]))
                        both = true;
                if (!both) kept.Add(split[i]);
            }
            // walk the remaining pieces into closed rings
            bool[] used = new bool[kept.Count];
            List<IList<LayPt>> outer = new List<IList<LayPt>>();
            // Starting from each unused piece, pieces are chained end to start until the walk
            // returns to the first piece's start.
            for (int start = 0; start < kept.Count; start++)
            {
                if (used[start]) continue;
                List<LayPt> walk = new List<LayPt>();
                int cur = start;
                int guard = 0;
                for (; ; )
                {
                    // More steps than there are pieces means the walk is going round without
                    // reaching its start.
                    if (guard++ > kept.Count + 1) return null;   // a branch; not this simple case
                    used[cur] = true;
                    walk.Add(kept[cur][0]);
                    LayPt next = kept[cur][1];
                    if (Same(next, kept[start][0])) break;
                    int link = -1;
                    // The first unused piece that starts at the current end is taken.
                    for (int j = 0; j < kept.Count; j++)
                        if (!used[j] && Same(kept[j][0], next)) { link = j; break; }
                    if (link < 0) return null;               // the boundary does not close off
                    cur = link;
                }
                // drop the points the split left on straight runs, and start
                // each ring at its lowest, leftmost point
                List<LayPt> cleaned = StartLow(Straighten(walk));
                // Rings that straighten down to fewer than three points are dropped.
                if (cleaned.Count >= 3) outer.Add(cleaned);
            }
            return outer.Count > 0 ? outer : null;
        }

        /// <summary>
        /// Points closer than Tol, one drawing unit, are treated as the same point.
        /// </summary>
        private static bool Same(LayPt p, LayPt q) { return (p - q).Length < Tol; }

        /// <summary>
        /// Removes one vertex at a time: a vertex sitting on a zero-length edge, or one whose
        /// neighbours run on in the same direction (the sine of the turn under 1e-6 and a positive
        /// dot). After each removal the scan starts again, and it never goes below three points.
        /// Here done means a vertex was removed on this pass. (0,0),(5,0),(10,0),(10,10),(0,10)
        /// loses (5,0).
        /// </summary>
        private static List<LayPt> Straighten(List<LayPt> l)
        {
            List<LayPt> o = new List<LayPt>(l);
            bool done = true;
            while (done && o.Count > 3)
            {
                done = false;
                for (int i = 0; i < o.Count; i++)
                {
                    LayPt a = o[(i - 1 + o.Count) % o.Count], b = o[i], c = o[(i + 1) % o.Count];
                    LayPt u = b - a, v = c - b;
                    double lu = u.Length, lv = v.Length;
                    bool degenerate = lu < 1e-9 || lv < 1e-9;
                    // 180 folds back on itself and stays
                    if (degenerate || (Math.Abs(u.Cross(v)) / (lu * lv) < 1e-6 && u.Dot(v) > 0)) { o.RemoveAt(i); done = true; break; }
                }
            }
            return o;
        }

        /// <summary>
        /// Rotates the ring to start at the lowest Y, within 1e-6, and then the lowest X. The order
        /// is kept, not reversed; an empty list comes back unchanged.
        /// </summary>
        private static List<LayPt> StartLow(List<LayPt> l)
        {
            if (l.Count == 0) return l;
            int best = 0;
            for (int i = 1; i < l.Count; i++)
                if (l[i].Y < l[best].Y - 1e-6 || (Math.Abs(l[i].Y - l[best].Y) <= 1e-6 && l[i].X < l[best].X))
                    best = i;
            List<LayPt> o = new List<LayPt>(l.Count);
            for (int i = 0; i < l.Count; i++) o.Add(l[(best + i) % l.Count]);
            return o;
        }

        // Every ring of every area with at least three points, as one list of
        // loops.
        public static List<IList<LayPt>> Together(IList<IList<IList<LayPt>>> areas)
        {
            List<IList<LayPt>> o = new List<IList<LayPt>>();
            foreach (IList<IList<LayPt>> rings in areas)
            {
                if (rings == null) continue;
                foreach (IList<LayPt> r in rings)
                    if (r != null && r.Count >= 3) o.Add(r);
            }
            return o;
        }
    }

    // Plane frames: the arbitrary-axis rule for a plane's own axes, and the
    // conversions between hatch angles and a UCS.
    public static class LayFrame
    {
        // AutoCAD's arbitrary-axis rule (threshold 1/64).
        public static void Axes(double[] n, out double[] ax, out double[] ay)
        {
            // When the normal is nearly along Z, X is worldY x n; otherwise X is worldZ x n; Y is
            // n x X. For n (0,0,1) this gives X (1,0,0) and Y (0,1,0). A zero normal becomes +Z
            // through Unit.
            double[] w = Unit(n);
            ax = Math.Abs(w[0]) < 0.015625 && Math.Abs(w[1]) < 0.015625
                ? Cross(new[] { 0.0, 1.0, 0.0 }, w)
                : Cross(new[] { 0.0, 0.0, 1.0 }, w);
            ax = Unit(ax);
            ay = Unit(Cross(w, ax));
        }

        // The plane's own X and Y axes as they appear in a view along viewDir
        // turned by twistRad; false when the view does not look straight at
        // the plane.
        public static bool ViewBasis(double[] normal, double[] viewDir, double twistRad, out LayPt x, out LayPt y)
        {
            // On a false return, x and y are left as the identity axes.
            x = new LayPt(1, 0);
            y = new LayPt(0, 1);
            if (normal == null || viewDir == null || Len(viewDir) < 1e-12 || Len(normal) < 1e-12) return false;
            double[] n = Unit(normal), w = Unit(viewDir);
            // The view must be parallel or anti-parallel to the normal, with |cos| within 1e-6 of
            // 1.
            if (Math.Abs(Math.Abs(Dot(n, w)) - 1.0) > 1e-6) return false;
            double[] wx, wy;
            Axes(n, out wx, out wy);
            double[] vx, vy;
            // The view direction gets axes by the same rule; these are then turned by minus the
            // twist about that direction to match the screen.
            Axes(w, out vx, out vy);
            vx = Rotate(vx, w, -twistRad);
            vy = Rotate(vy, w, -twistRad);
            // Each plane axis is expressed in the view's axes. Normal and view both (0,0,1) with
            // no twist give x (1,0) and y (0,1).
            x = new LayPt(Dot(wx, vx), Dot(wx, vy));
            y = new LayPt(Dot(wy, vx), Dot(wy, vy));
            return true;
        }

        // The UCS X direction as an angle in the plane's own axes, and -1
        // where the UCS Z faces away from the plane's normal.
        public static void UcsIn(double[] normal, double[] ucsX, double[] ucsZ, out double deg, out double sign)
        {
            // When inputs are missing, the result is angle 0 and sign +1.
            deg = 0;
            sign = 1;
            if (normal == null || ucsX == null || ucsZ == null || Len(normal) < 1e-12) return;
            double[] ax, ay;
            Axes(normal, out ax, out ay);
            // atan2 gives deg in -180..180, measured from the plane's own X axis towards its Y
            // axis.
            deg = Math.Atan2(Dot(ucsX, ay), Dot(ucsX, ax)) * 180.0 / Math.PI;
            sign = Dot(ucsZ, Unit(normal)) < 0 ? -1 : 1;
        }

        /// <summary>
        /// Turns an angle given against the UCS into a hatch angle, subtracting it when the UCS is
        /// mirrored. UCS 30, sign -1, a 10 gives 20; ToUcs(30, -1, 20) = -1 * (20 - 30) = 10 gives
        /// it back.
        /// </summary>
        public static double FromUcs(double ucsDeg, double sign, double a)
        {
            return ucsDeg + (sign < 0 ? -a : a);
        }

        public static double ToUcs(double ucsDeg, double sign, double hatchDeg)
        {
            return (sign < 0 ? -1 : 1) * (hatchDeg - ucsDeg);
        }

        // Carries a choice written in one plane into the plane it is
        // reopened in. Only the numeric directions carry.
        public static void Reopen(string dir, double value, double thenUcs, double thenSign,
            double nowUcs, double nowSign, double bond, out string newDir, out double newValue)
        {
            newDir = dir;
            newValue = value;
            // Directions other than these five are returned unchanged.
            if (dir != "0" && dir != "90" && dir != "45" && dir != "custom" && dir != "hand") return;
            // Presets are parsed from the direction string, e.g. "45" gives 45.
            double v = dir == "custom" || dir == "hand" ? value : double.Parse(dir, CultureInfo.InvariantCulture);
            // wc is the angle in the plane's own axes plus the bond offset, with the bond
            // subtracted under a mirrored UCS. For "45", then-UCS 30, sign +1 and bond 10: 45 + 30
            // + 10 = 85.
            double wc = (dir == "hand" ? v : FromUcs(thenUcs, thenSign, v)) + (thenSign < 0 ? -bond : bond);
            if (dir == "hand")
            {
                // a hand-set value is not relative to the UCS, so only the
                // bond offset is taken back off.
                newValue = wc - (nowSign < 0 ? -bond : bond);
                return;
            }
            // The same UCS angle within 0.05 degrees and the same handedness keep the original
            // choice, preset included.
            if (Math.Abs(Norm180(thenUcs - nowUcs)) < 0.05 && (thenSign < 0) == (nowSign < 0)) return;
            newDir = "custom";
            // Otherwise the choice becomes a custom angle against the new UCS. The earlier 85 with
            // now-UCS 60, sign +1 and bond 10 gives 85 - 10 - 60 = 15.
            newValue = Norm180(ToUcs(nowUcs, nowSign, wc - (nowSign < 0 ? -bond : bond)));
        }

        /// <summary>
        /// Result lies in (-180, 180]. Because % keeps the sign, -190 becomes 170, while 540
        /// becomes 180 and stays there.
        /// </summary>
        public static double Norm180(double a)
        {
            a %= 360.0;
            if (a <= -180) a += 360;
            else if (a > 180) a -= 360;
            return a;
        }

        /// <summary>
        /// Result lies in [0, 360), so -30 becomes 330.
        /// </summary>
        public static double Norm360(double a)
        {
            a %= 360.0;
            if (a < 0) a += 360;
            return a;
        }

        private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
        private static double Len(double[] a) { return Math.Sqrt(Dot(a, a)); }
        /// <summary>
        /// A near-zero vector falls back to +Z instead of dividing by zero.
        /// </summary>
        private static double[] Unit(double[] a)
        {
            double L = Len(a);
            return L < 1e-15 ? new[] { 0.0, 0.0, 1.0 } : new[] { a[0] / L, a[1] / L, a[2] / L };
        }
        private static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
        /// <summary>
        /// Rodrigues' rotation of v by ang radians about k, right-handed; k has to be a unit vector
        /// for the formula to hold.
        /// </summary>
        private static double[] Rotate(double[] v, double[] k, double ang)
        {
            double c = Math.Cos(ang), s = Math.Sin(ang), d = Dot(k, v);
            double[] kv = Cross(k, v);
            return new[] { v[0] * c + kv[0] * s + k[0] * d * (1 - c), v[1] * c + kv[1] * s + k[1] * d * (1 - c), v[2] * c + kv[2] * s + k[2] * d * (1 - c) };
        }
    }

    // The chosen mix: the picked shares, how they spread, band size, seed
    // and size colours. Copy makes an independent copy.
    public sealed class LayMixChoice
    {
        public List<MixShare> Shares = new List<MixShare>();
        public string Spread = "noclump";
        public string Dir = "lr";
        public int Band = 3;
        public int Seed = 1234;
        public List<string> SizeColours = new List<string>();

        /// <summary>
        /// Builds new lists and new MixShare objects holding Id, Share and Locked, so edits to the
        /// copy's lists leave the original's alone. A null list in the source becomes an empty list
        /// in the copy.
        /// </summary>
        public LayMixChoice Copy()
        {
            return new LayMixChoice
            {
                Shares = new List<MixShare>((Shares ?? new List<MixShare>()).ConvertAll(
                    m => new MixShare { Id = m.Id, Share = m.Share, Locked = m.Locked })),
                Spread = Spread, Dir = Dir, Band = Band, Seed = Seed,
                SizeColours = new List<string>(SizeColours ?? new List<string>()),
            };
        }
    }
}
