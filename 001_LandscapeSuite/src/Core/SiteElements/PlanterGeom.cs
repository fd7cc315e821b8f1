/*
 * Builds planter outlines in millimetres and derives the wall faces from them. A shape is made as
 * a ring centred on the origin by Standard, moved and turned by Place, and then Faces offsets it
 * by the wall thickness and again by the coping overhang to fill the four rings of a PlanterLaid.
 * Offset and OffsetOpen both find each new corner by intersecting the two neighbouring shifted
 * edges through Meet, and Offset runs Clean first so that repeated or collinear points do not give
 * zero-length edges. Trough builds a closed band around an open centre-line rather than offsetting
 * a ring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>A ring as real geometry: a rounded planter is a true circle, any other one a
    /// closed outline of points.</summary>
    public sealed class PlanterRing
    {
        /// <summary>
        /// Round picks which fields are live: C and R for a circle, Pts otherwise; Area, Perimeter,
        /// AsPolygon and Holds read only the live pair.
        /// </summary>
        public bool Round;
        public LayPt C;
        public double R;
        public List<LayPt> Pts = new List<LayPt>();

        /// <summary>
        /// The polygon area is taken as an absolute value so winding does not matter here; a 2000
        /// by 1000 rectangle gives 2,000,000 mm² either way.
        /// </summary>
        public double Area { get { return Round ? Math.PI * R * R : Math.Abs(LayMath.Area(Pts)); } }
        public double Perimeter
        {
            get
            {
                if (Round) return 2 * Math.PI * R;
                double s = 0;
                // The modulo wraps the last point back to the first so the closing edge is
                // counted; an empty list gives 0, and a single point gives one edge of length 0.
                for (int i = 0; i < Pts.Count; i++) s += (Pts[(i + 1) % Pts.Count] - Pts[i]).Length;
                return s;
            }
        }
        /// <summary>
        /// A circle becomes n points, every 5 degrees at the default 72, starting on the +X axis
        /// and running counter-clockwise; a polygon returns a copy of its points.
        /// </summary>
        public List<LayPt> AsPolygon(int n = 72)
        {
            if (!Round) return Pts.ToList();
            var r = new List<LayPt>();
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n;
                r.Add(new LayPt(C.X + R * Math.Cos(a), C.Y + R * Math.Sin(a)));
            }
            return r;
        }
        /// <summary>
        /// The 1e-6 margin lets a point lying on the circle count as inside.
        /// </summary>
        public bool Holds(LayPt p) { return Round ? (p - C).Length <= R + 1e-6 : LayMath.Inside(Pts, p); }
        /// <summary>
        /// A negative radius is clamped to zero.
        /// </summary>
        public static PlanterRing Circle(LayPt c, double r) { return new PlanterRing { Round = true, C = c, R = Math.Max(0, r) }; }
        public static PlanterRing Poly(IEnumerable<LayPt> pts) { return new PlanterRing { Pts = (pts ?? Enumerable.Empty<LayPt>()).ToList() }; }
    }

    /// <summary>
    /// One planter laid out in millimetres: its outer and inner faces and the coping rings.
    /// </summary>
    public sealed class PlanterLaid
    {
        /// <summary>
        /// When there is no overhang, Faces sets CopingOut and CopingIn to the very same ring
        /// objects as Outer and Inner.
        /// </summary>
        public PlanterRing Outer, Inner, CopingOut, CopingIn;
        public double WallT;
        public double RunMm;
        public double OuterArea { get { return Outer != null ? Outer.Area : 0; } }
        public double InnerArea { get { return Inner != null ? Inner.Area : 0; } }
        public double OuterPerimeter { get { return Outer != null ? Outer.Perimeter : 0; } }
        /// <summary>The length of the inner face.</summary>
        public double InnerPerimeter { get { return Inner != null ? Inner.Perimeter : 0; } }
        /// <summary>
        /// The average of both faces, the length along the wall's middle; outer 6000 and inner 5200
        /// give 5600.
        /// </summary>
        public double MiddlePerimeter { get { return (OuterPerimeter + InnerPerimeter) / 2; } }
        /// <summary>
        /// Needs both faces and an inner area above 1 mm².
        /// </summary>
        public bool Ok { get { return Outer != null && Inner != null && InnerArea > 1; } }
    }

    /// <summary>The real ring a planter is, at millimetres, on the plane it stands on.</summary>
    public static class PlanterGeom
    {
        /// <summary>
        /// Every size is clamped to at least 1 mm and the ring is centred on the origin; "drawn"
        /// has no standard ring and gives null.
        /// </summary>
        public static PlanterRing Standard(string shape, double l, double w, double d, double leg)
        {
            switch (shape ?? "")
            {
                case "round": return PlanterRing.Circle(new LayPt(0, 0), Math.Max(1, d) / 2);
                case "l":
                {
                    double a = Math.Max(1, l), b = Math.Max(1, w);
                    // The leg runs from 1 to one less than the shorter side, so the notch cannot
                    // take the whole shape: l 3000, w 2000, leg 2500 gives g 1999.
                    double g = Math.Max(1, Math.Min(leg, Math.Min(a, b) - 1));
                    // Counter-clockwise, which is a positive area in this plane, so the offset
                    // walks outwards the way the rules here assume.
                    return PlanterRing.Poly(new List<LayPt> { new LayPt(0, 0), new LayPt(a, 0), new LayPt(a, g), new LayPt(g, g), new LayPt(g, b), new LayPt(0, b) }
                        .Select(q => new LayPt(q.X - a / 2, q.Y - b / 2)));
                }
                case "drawn": return null;
                // Any other shape, including null, is an l by w rectangle centred on the origin,
                // listed counter-clockwise from the lower-left corner.
                default:
                {
                    double a = Math.Max(1, l) / 2, b = Math.Max(1, w) / 2;
                    return PlanterRing.Poly(new[] { new LayPt(-a, -b), new LayPt(a, -b), new LayPt(a, b), new LayPt(-a, b) });
                }
            }
        }

        /// <summary>
        /// Each point is turned counter-clockwise by angRad about the origin and then moved by at,
        /// so the ring must be built around the origin; a circle keeps its radius.
        /// </summary>
        public static PlanterRing Place(PlanterRing r, LayPt at, double angRad)
        {
            if (r == null) return null;
            double c = Math.Cos(angRad), s = Math.Sin(angRad);
            Func<LayPt, LayPt> f = p => new LayPt(at.X + p.X * c - p.Y * s, at.Y + p.X * s + p.Y * c);
            if (r.Round) return PlanterRing.Circle(f(r.C), r.R);
            return PlanterRing.Poly(r.Pts.Select(f));
        }

        /// <summary>
        /// The same ring pushed outward by d with mitred corners. A mitre that would reach further
        /// than four times d from its corner is pulled back along the corner's bisector.
        /// </summary>
        public static PlanterRing Offset(PlanterRing r, double d)
        {
            if (r == null) return null;
            if (r.Round) return PlanterRing.Circle(r.C, r.R + d);
            // Cleaning first keeps every edge at a real length, so OutNormal never gives the zero
            // normal that would leave a corner unshifted.
            var p = Clean(r.Pts);
            if (p.Count < 3) return PlanterRing.Poly(p);
            // Multiplying the normals by sign makes a positive d push outward whichever way the
            // ring winds.
            double sign = LayMath.Area(p) >= 0 ? 1 : -1;           // right-hand normal is outward on a CCW ring
            var outer = new List<LayPt>();
            int n = p.Count;
            for (int i = 0; i < n; i++)
            {
                LayPt a = p[(i - 1 + n) % n], b = p[i], c = p[(i + 1) % n];
                LayPt e1 = OutNormal(a, b, sign), e2 = OutNormal(b, c, sign);
                LayPt q;
                // The new corner is where the two edges, each shifted by d along its own normal,
                // cross.
                if (!Meet(a + e1 * d, b + e1 * d, b + e2 * d, c + e2 * d, out q))
                    q = b + e1 * d;                                 // parallel edges
                // The mitre length is d divided by the sine of half the corner angle: a right
                // angle gives about 1.41d and is kept, while a 10 degree spike gives about 11.5d
                // and is pulled back to 4d.
                if ((q - b).Length > 4 * Math.Abs(d) + 1e-9)        // mitre too long
                {
                    var half = e1 + e2;
                    double hl = half.Length;
                    // half lies along the corner's bisector; if the two normals cancel, as at a
                    // corner that turns straight back, the plain edge shift is used. The 4*d keeps
                    // its sign, so an inward offset is pulled back inward.
                    q = hl < 1e-9 ? b + e1 * d : b + half * (4 * d / hl);
                }
                outer.Add(q);
            }
            return PlanterRing.Poly(outer);
        }

        /// <summary>
        /// Turns the edge direction a quarter turn clockwise into a unit normal, flipped by sign;
        /// an edge shorter than 1e-12 gives a zero vector.
        /// </summary>
        private static LayPt OutNormal(LayPt a, LayPt b, double sign)
        {
            var e = b - a;
            double l = e.Length;
            if (l < 1e-12) return new LayPt(0, 0);
            return new LayPt(e.Y / l * sign, -e.X / l * sign);
        }

        /// <summary>
        /// Crosses the infinite lines through a1-a2 and b1-b2 using cross products, t being the
        /// distance along a1-a2 in units of its length. The parallel test scales with the edge
        /// lengths, so it is relative; on failure q is left at a2.
        /// </summary>
        private static bool Meet(LayPt a1, LayPt a2, LayPt b1, LayPt b2, out LayPt q)
        {
            q = a2;
            var u = a2 - a1; var v = b2 - b1;
            double cross = u.Cross(v);
            if (Math.Abs(cross) < 1e-12 * Math.Max(1, u.Length * v.Length)) return false;
            double t = (b1 - a1).Cross(v) / cross;
            q = a1 + u * t;
            return true;
        }

        /// <summary>Collinear and duplicate points removed, so a corner the drawing runs through is one edge.</summary>
        public static List<LayPt> Clean(IList<LayPt> pts)
        {
            // Repeated points within 1e-6 are dropped first, along with a closing point equal to
            // the first.
            var r = new List<LayPt>();
            foreach (var q in pts ?? new LayPt[0])
                if (r.Count == 0 || (q - r[r.Count - 1]).Length > 1e-6) r.Add(q);
            if (r.Count > 1 && (r[0] - r[r.Count - 1]).Length <= 1e-6) r.RemoveAt(r.Count - 1);
            bool removed = true;
            while (removed && r.Count > 3)
            {
                removed = false;
                for (int i = 0; i < r.Count; i++)
                {
                    var a = r[(i - 1 + r.Count) % r.Count]; var b = r[i]; var c = r[(i + 1) % r.Count];
                    var u = b - a; var v = c - b;
                    // A middle point is removed only when both edges are collinear and run the
                    // same way, so a spike that doubles back stays; the scan restarts after each
                    // removal and stops at three points.
                    if (Math.Abs(u.Cross(v)) <= 1e-9 * Math.Max(1, u.Length * v.Length) && u.Dot(v) > 0)
                    { r.RemoveAt(i); removed = true; break; }
                }
            }
            return r;
        }

        /// <summary>The outer and inner faces for where the wall sits on the outline, with the copings
        /// as their own rings.</summary>
        public static PlanterLaid Faces(PlanterRing outline, string sits, double wallT, double overhang)
        {
            var z = new PlanterLaid { WallT = Math.Max(0, wallT) };
            // With no outline the result has no rings, so Ok is false.
            if (outline == null) return z;
            double t = z.WallT;
            // "outside" makes the outline the inner face, "centred" splits the wall across it, and
            // any other value makes it the outer face. A 200 mm wall centred on a 2000 by 1000
            // rectangle gives an outer face of 2200 by 1200 and an inner one of 1800 by 800.
            switch (sits ?? "")
            {
                case "outside": z.Inner = outline; z.Outer = Offset(outline, t); break;
                case "centred": z.Outer = Offset(outline, t / 2); z.Inner = Offset(outline, -t / 2); break;
                default:        z.Outer = outline; z.Inner = Offset(outline, -t); break;
            }
            double ov = Math.Max(0, overhang);
            z.CopingOut = ov > 0 ? Offset(z.Outer, ov) : z.Outer;
            z.CopingIn = ov > 0 ? Offset(z.Inner, -ov) : z.Inner;
            return z;
        }

        /// <summary>The fill band along a centre-line, offset to one side and closed back along itself.</summary>
        public static PlanterRing Trough(IList<LayPt> line, double widthMm, string side)
        {
            var p = new List<LayPt>();
            // Repeated points are dropped; fewer than two distinct points give no band.
            foreach (var q in line ?? new LayPt[0]) if (p.Count == 0 || (q - p[p.Count - 1]).Length > 1e-6) p.Add(q);
            if (p.Count < 2) return null;
            double w = Math.Max(1, widthMm);
            double inner, outer;
            // OffsetOpen's positive side is left of the direction of travel, so the default fills
            // from the line to w on the left, "right" fills the same width on the right, and
            // "centred" straddles it.
            switch (side ?? "")
            {
                case "right": inner = -w; outer = 0; break;
                case "centred": inner = -w / 2; outer = w / 2; break;
                default: inner = 0; outer = w; break;
            }
            var a = OffsetOpen(p, outer);
            // One side is reversed so the ring runs out along one edge and back along the other,
            // giving a closed outline that does not cross itself.
            var b = OffsetOpen(p, inner); b.Reverse();
            return PlanterRing.Poly(a.Concat(b).ToList());
        }

        /// <summary>
        /// Uses the left-hand normal, unlike Offset; the end points take the normal of their single
        /// edge, and inner corners are mitred through Meet without a length cap. Expects at least
        /// two points, as Trough ensures.
        /// </summary>
        public static List<LayPt> OffsetOpen(IList<LayPt> p, double d)
        {
            var r = new List<LayPt>();
            int n = p.Count;
            Func<LayPt, LayPt, LayPt> nrm = (u, v) => { var e = v - u; double l = e.Length; return l < 1e-12 ? new LayPt(0, 0) : new LayPt(-e.Y / l, e.X / l); };
            for (int i = 0; i < n; i++)
            {
                if (i == 0) { r.Add(p[0] + nrm(p[0], p[1]) * d); continue; }
                if (i == n - 1) { r.Add(p[n - 1] + nrm(p[n - 2], p[n - 1]) * d); continue; }
                var e1 = nrm(p[i - 1], p[i]); var e2 = nrm(p[i], p[i + 1]);
                LayPt q;
                if (!Meet(p[i - 1] + e1 * d, p[i] + e1 * d, p[i] + e2 * d, p[i + 1] + e2 * d, out q)) q = p[i] + e1 * d;
                r.Add(q);
            }
            return r;
        }

        /// <summary>
        /// Sums the segments of an open line with no closing edge; null or a single point gives 0.
        /// </summary>
        public static double Length(IList<LayPt> line)
        {
            double s = 0;
            for (int i = 1; i < (line == null ? 0 : line.Count); i++) s += (line[i] - line[i - 1]).Length;
            return s;
        }
    }
}
