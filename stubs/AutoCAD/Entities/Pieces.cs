// Stand-in for the AutoCAD API: the geometry engine behind the curves. Every curve is read as a
// chain of pieces (straight pieces and circular arcs); lengths, points at distance/parameter,
// closest points, areas, extents and intersections are worked out on those pieces.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>One piece of a curve, walked by f from F0 to F1 (0 to 1 unless the piece runs to
    /// infinity); the curve's parameter there is P0 + f * K.</summary>
    internal abstract class Piece
    {
        public double P0, K = 1, F0 = 0, F1 = 1;
        public double ParamAt(double f) => P0 + f * K;
        public double FAt(double param) => (param - P0) / K;
        public double P1 => ParamAt(F1);
        public abstract double Length { get; }
        /// <summary>Length walked from F0 to f.</summary>
        public abstract double LengthTo(double f);
        public abstract double FAtLength(double s);
        public abstract Point3d At(double f);
        /// <summary>d(point)/d(f).</summary>
        public abstract Vector3d Tangent(double f);
        /// <summary>The f of the point nearest to p (the whole line or circle when extend).</summary>
        public abstract double Closest(Point3d p, bool extend);
        public abstract void AddExtents(List<Point3d> into);
        public abstract Piece Transformed(Matrix3d m);
        public bool IsInfinite => double.IsInfinity(F0) || double.IsInfinity(F1);
        public Point3d Start => At(F0);
        public Point3d End => At(F1);
    }

    internal sealed class LinePiece : Piece
    {
        public Point3d A; public Vector3d D;   // point = A + f * D
        public LinePiece(Point3d a, Point3d b) { A = a; D = b - a; }
        public LinePiece(Point3d a, Vector3d d, double f0, double f1) { A = a; D = d; F0 = f0; F1 = f1; }
        public override double Length => (F1 - F0) * D.Length;
        public override double LengthTo(double f) => (f - F0) * D.Length;
        public override double FAtLength(double s) { var l = D.Length; return l == 0 ? F0 : F0 + s / l; }
        public override Point3d At(double f) => A + D * f;
        public override Vector3d Tangent(double f) => D;
        public override double Closest(Point3d p, bool extend)
        {
            double l2 = D.DotProduct(D);
            if (l2 == 0) return F0;
            double f = (p - A).DotProduct(D) / l2;
            return extend ? f : Math.Max(F0, Math.Min(F1, f));
        }
        public override void AddExtents(List<Point3d> into) { if (!IsInfinite) { into.Add(Start); into.Add(End); } else into.Add(A); }
        public override Piece Transformed(Matrix3d m) =>
            new LinePiece(A.TransformBy(m), D.TransformBy(m), F0, F1) { P0 = P0, K = K };
    }

    internal sealed class ArcPiece : Piece
    {
        public Point3d C; public Vector3d X, Y; public double R, A0, Sweep;   // signed sweep about X x Y
        public ArcPiece(Point3d c, Vector3d x, Vector3d y, double r, double a0, double sweep)
        { C = c; X = x; Y = y; R = r; A0 = a0; Sweep = sweep; }
        public Vector3d N => X.CrossProduct(Y);
        public override double Length => Math.Abs(Sweep) * R * (F1 - F0);
        public override double LengthTo(double f) => Math.Abs(Sweep) * R * (f - F0);
        public override double FAtLength(double s) => R * Sweep == 0 ? F0 : F0 + s / (R * Math.Abs(Sweep));
        public double AngleAt(double f) => A0 + f * Sweep;
        public override Point3d At(double f) { double a = AngleAt(f); return C + X * (R * Math.Cos(a)) + Y * (R * Math.Sin(a)); }
        public override Vector3d Tangent(double f) { double a = AngleAt(f); return (X * (-Math.Sin(a)) + Y * Math.Cos(a)) * (R * Sweep); }
        public double AngleOf(Point3d p) { var v = p - C; return Math.Atan2(v.DotProduct(Y), v.DotProduct(X)); }
        /// <summary>The f at which the arc passes angle a, taken round the full circle from A0.</summary>
        public double FOfAngle(double a)
        {
            if (Sweep == 0) return 0;
            double d = Sweep > 0 ? Geo.Norm(a - A0) : Geo.Norm(A0 - a);
            return d / Math.Abs(Sweep);
        }
        /// <summary>f of angle a if the arc covers it (within tol of length), else NaN.</summary>
        public double FOn(double a, double tol)
        {
            double f = FOfAngle(a), full = 2 * Math.PI / Math.Abs(Sweep);
            double eps = R > 0 ? tol / (R * Math.Abs(Sweep)) : 0;
            if (f >= F0 - eps && f <= F1 + eps) return Math.Max(F0, Math.Min(F1, f));
            if (f - full >= F0 - eps) return F0;           // just before the start, round the circle
            return double.NaN;
        }
        public override double Closest(Point3d p, bool extend)
        {
            double a = AngleOf(p);
            if (extend) return FOfAngle(a);
            double f = FOn(a, 0);
            if (!double.IsNaN(f)) return f;
            return p.DistanceTo(Start) <= p.DistanceTo(End) ? F0 : F1;
        }
        public override void AddExtents(List<Point3d> into)
        {
            into.Add(Start); into.Add(End);
            // the extreme points of the circle along each world axis, where the arc reaches them
            for (int k = 0; k < 3; k++)
            {
                double a = Math.Atan2(Y[k], X[k]);
                foreach (var b in new[] { a, a + Math.PI })
                {
                    double f = FOn(b, 0);
                    if (!double.IsNaN(f)) into.Add(At(f));
                }
            }
        }
        public override Piece Transformed(Matrix3d m)
        {
            // the arc's frame carried over: centre, two axes (scaled alike under a plain scale)
            var c = C.TransformBy(m); var x = X.TransformBy(m); var y = Y.TransformBy(m);
            double s = x.Length;
            return new ArcPiece(c, x.GetNormal(), y.GetNormal(), R * s, A0, Sweep) { P0 = P0, K = K, F0 = F0, F1 = F1 };
        }
    }

    /// <summary>Plain geometry helpers shared by the entities.</summary>
    internal static class Geo
    {
        public const double Tol = 1e-9;
        public static double Norm(double a) { a %= 2 * Math.PI; if (a < 0) a += 2 * Math.PI; return a; }

        /// <summary>The X axis of the object coordinate system of a normal (the arbitrary axis rule).</summary>
        public static Vector3d OcsX(Vector3d n)
        {
            n = n.GetNormal();
            var ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n);
            return ax.GetNormal();
        }
        public static Vector3d OcsY(Vector3d n) => n.GetNormal().CrossProduct(OcsX(n));
        public static Point3d OcsToWcs(double x, double y, double z, Vector3d n) =>
            Point3d.Origin + OcsX(n) * x + OcsY(n) * y + n.GetNormal() * z;
        /// <summary>The matrix taking world coordinates to those of the OCS of normal n.</summary>
        public static Matrix3d ToOcs(Vector3d n)
        {
            Vector3d x = OcsX(n), y = OcsY(n), z = n.GetNormal();
            return new Matrix3d(new[] { x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1.0 });
        }
        public static Point3d WcsToOcs(Point3d p, Vector3d n)
        {
            var v = p.GetAsVector();
            return new Point3d(v.DotProduct(OcsX(n)), v.DotProduct(OcsY(n)), v.DotProduct(n.GetNormal()));
        }
        /// <summary>The angle of a world direction in the plane of normal n, from its OCS X axis.</summary>
        public static double AngleInOcs(Vector3d v, Vector3d n) => Norm(Math.Atan2(v.DotProduct(OcsY(n)), v.DotProduct(OcsX(n))));

        public static double Det(Matrix3d m) =>
            m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);

        /// <summary>An arc piece for a polyline segment from a to b (OCS 2D, at elevation) with a bulge.</summary>
        public static Piece Segment(Point2d a, Point2d b, double bulge, double elev, Vector3d n)
        {
            var pa = OcsToWcs(a.X, a.Y, elev, n); var pb = OcsToWcs(b.X, b.Y, elev, n);
            if (Math.Abs(bulge) < 1e-12 || a.GetDistanceTo(b) < 1e-12) return new LinePiece(pa, pb);
            double c = a.GetDistanceTo(b), sweep = 4 * Math.Atan(bulge);
            double dx = (b.X - a.X) / c, dy = (b.Y - a.Y) / c;
            double h = c * (1 - bulge * bulge) / (4 * bulge);
            double cx = (a.X + b.X) / 2 - dy * h, cy = (a.Y + b.Y) / 2 + dx * h;
            double r = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy));
            double a0 = Math.Atan2(a.Y - cy, a.X - cx);
            return new ArcPiece(OcsToWcs(cx, cy, elev, n), OcsX(n), OcsY(n), r, a0, sweep);
        }

        // ---- a chain of pieces, read as one curve ----
        public static double Length(List<Piece> ps) { double s = 0; foreach (var p in ps) s += p.Length; return s; }

        public static Piece PieceAtParam(List<Piece> ps, double param)
        {
            foreach (var p in ps) if (param <= p.P1 + 1e-12) return p;
            return ps[ps.Count - 1];
        }
        public static Point3d PointAtParam(List<Piece> ps, double param)
        {
            var p = PieceAtParam(ps, param); return p.At(p.FAt(param));
        }
        public static double DistAtParam(List<Piece> ps, double param)
        {
            double s = 0;
            foreach (var p in ps)
            {
                if (param <= p.P1 + 1e-12) return s + p.LengthTo(Math.Max(p.F0, p.FAt(param)));
                s += p.Length;
            }
            return s;
        }
        public static double ParamAtDist(List<Piece> ps, double dist)
        {
            double s = 0;
            foreach (var p in ps)
            {
                double l = p.Length;
                if (dist <= s + l + 1e-12 || p == ps[ps.Count - 1]) return p.ParamAt(p.FAtLength(dist - s));
                s += l;
            }
            return 0;
        }
        public static Vector3d DerivAtParam(List<Piece> ps, double param)
        {
            var p = PieceAtParam(ps, param); return p.Tangent(p.FAt(param)) / p.K;
        }
        /// <summary>The piece and f nearest to pt; with a view direction the distance is measured across it.</summary>
        public static Piece Closest(List<Piece> ps, Point3d pt, bool extend, out double bestF, Vector3d? along = null)
        {
            Piece best = null; bestF = 0; double bestD = double.MaxValue;
            for (int i = 0; i < ps.Count; i++)
            {
                var p = ps[i];
                // only the first and last pieces are extended
                bool ext = extend && (ps.Count == 1 || ((i == 0 || i == ps.Count - 1) && p is LinePiece));
                double f;
                if (along.HasValue) f = ClosestAlong(p, pt, along.Value, ext);
                else f = p.Closest(pt, ext);
                if (!ext) f = Math.Max(p.F0, Math.Min(p.F1, f));
                var q = p.At(f);
                double d = along.HasValue ? Flat(q - pt, along.Value).Length : q.DistanceTo(pt);
                if (d < bestD - 1e-12) { bestD = d; best = p; bestF = f; }
            }
            return best;
        }
        static Vector3d Flat(Vector3d v, Vector3d dir) { var u = dir.GetNormal(); return v - u * v.DotProduct(u); }
        static double ClosestAlong(Piece p, Point3d pt, Vector3d dir, bool extend)
        {
            if (p is LinePiece l)
            {
                var d = Flat(l.D, dir); double l2 = d.DotProduct(d);
                if (l2 == 0) return l.F0;
                double f = Flat(pt - l.A, dir).DotProduct(d) / l2;
                return extend ? f : Math.Max(l.F0, Math.Min(l.F1, f));
            }
            // an arc seen along a direction: searched by sampling, then refined
            double bf = p.F0, bd = double.MaxValue; int n = 64;
            for (int i = 0; i <= n; i++)
            {
                double f = p.F0 + (p.F1 - p.F0) * i / n, d = Flat(p.At(f) - pt, dir).Length;
                if (d < bd) { bd = d; bf = f; }
            }
            double step = (p.F1 - p.F0) / n;
            for (int k = 0; k < 40; k++)
            {
                step /= 2;
                foreach (var f in new[] { bf - step, bf + step })
                {
                    if (f < p.F0 || f > p.F1) continue;
                    double d = Flat(p.At(f) - pt, dir).Length;
                    if (d < bd) { bd = d; bf = f; }
                }
            }
            return bf;
        }

        /// <summary>The vector area of a closed chain (length = enclosed area, along the chain's normal).</summary>
        public static Vector3d VectorArea(List<Piece> ps)
        {
            if (ps.Count == 0) return new Vector3d(0, 0, 0);
            var o = ps[0].Start; var a = new Vector3d(0, 0, 0);
            foreach (var p in ps)
            {
                if (p.IsInfinite) continue;
                a += (p.Start - o).CrossProduct(p.End - o) * 0.5;
                if (p is ArcPiece c)
                {
                    // the circular segment between the chord and the arc
                    double t = c.Sweep * (c.F1 - c.F0);
                    a += c.N * (0.5 * c.R * c.R * (t - Math.Sin(t)));
                }
            }
            return a;
        }
        public static double Area(List<Piece> ps) => VectorArea(ps).Length;

        /// <summary>The closed outline through the corners, one line piece a side.</summary>
        public static List<Piece> Outline(List<Point3d> corners)
        {
            var ps = new List<Piece>();
            for (int i = 0; i < corners.Count; i++) ps.Add(new LinePiece(corners[i], corners[(i + 1) % corners.Count]));
            return ps;
        }
        public static Extents3d Extents(IEnumerable<Point3d> pts)
        {
            bool any = false; double x0 = 0, y0 = 0, z0 = 0, x1 = 0, y1 = 0, z1 = 0;
            foreach (var p in pts)
            {
                if (!any) { x0 = x1 = p.X; y0 = y1 = p.Y; z0 = z1 = p.Z; any = true; continue; }
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
            }
            if (!any) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);
            return new Extents3d(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1));
        }
        public static Extents3d Extents(List<Piece> ps)
        {
            var pts = new List<Point3d>(); foreach (var p in ps) p.AddExtents(pts); return Extents(pts);
        }

        // ---- intersections, in the plan (XY) of the pieces ----
        public static void Intersect(List<Piece> a, List<Piece> b, Point3dCollection into)
        {
            foreach (var p in a)
                foreach (var q in b)
                    foreach (var pt in Intersect(p, q))
                    {
                        bool dup = false;
                        foreach (Point3d h in into) if (Math.Abs(h.X - pt.X) < 1e-8 && Math.Abs(h.Y - pt.Y) < 1e-8) { dup = true; break; }
                        if (!dup) into.Add(pt);
                    }
        }

        /// <summary>The points where two pieces cross, on the first piece.</summary>
        public static List<Point3d> Intersect(Piece p, Piece q)
        {
            var hits = new List<Point3d>();
            if (p is LinePiece l1 && q is LinePiece l2)
            {
                double den = l1.D.X * l2.D.Y - l1.D.Y * l2.D.X;
                if (Math.Abs(den) < 1e-14 * (l1.D.Length * l2.D.Length + 1e-300)) return hits;
                double wx = l2.A.X - l1.A.X, wy = l2.A.Y - l1.A.Y;
                double t = (wx * l2.D.Y - wy * l2.D.X) / den, u = (wx * l1.D.Y - wy * l1.D.X) / den;
                if (OnLine(l1, t) && OnLine(l2, u)) hits.Add(l1.At(Clamp(l1, t)));
            }
            else if (p is LinePiece l && q is ArcPiece c) { foreach (var f in LineCircle(l, c)) if (OnLine(l, f) && !double.IsNaN(c.FOn(c.AngleOf(l.At(f)), 1e-9))) hits.Add(l.At(Clamp(l, f))); }
            else if (p is ArcPiece c1 && q is LinePiece m) { foreach (var f in LineCircle(m, c1)) { var pt = m.At(f); double g = c1.FOn(c1.AngleOf(pt), 1e-9); if (OnLine(m, f) && !double.IsNaN(g)) hits.Add(c1.At(g)); } }
            else if (p is ArcPiece a1 && q is ArcPiece a2)
            {
                foreach (var pt in CircleCircle(a1, a2))
                {
                    double g = a1.FOn(a1.AngleOf(pt), 1e-9);
                    if (!double.IsNaN(g) && !double.IsNaN(a2.FOn(a2.AngleOf(pt), 1e-9))) hits.Add(a1.At(g));
                }
            }
            return hits;
        }
        static double Clamp(LinePiece l, double f) => Math.Max(l.F0, Math.Min(l.F1, f));
        static bool OnLine(LinePiece l, double f)
        {
            double len = l.D.Length, eps = len > 0 ? 1e-9 / len : 0;
            return f >= l.F0 - eps && f <= l.F1 + eps;
        }
        static IEnumerable<double> LineCircle(LinePiece l, ArcPiece c)
        {
            double dx = l.D.X, dy = l.D.Y, fx = l.A.X - c.C.X, fy = l.A.Y - c.C.Y;
            double A = dx * dx + dy * dy, B = 2 * (fx * dx + fy * dy), C = fx * fx + fy * fy - c.R * c.R;
            if (A == 0) yield break;
            double disc = B * B - 4 * A * C;
            if (disc < -1e-12 * Math.Max(1, B * B)) yield break;
            if (disc < 0) disc = 0;
            double s = Math.Sqrt(disc);
            yield return (-B - s) / (2 * A);
            if (s > 0) yield return (-B + s) / (2 * A);
        }
        static IEnumerable<Point3d> CircleCircle(ArcPiece a, ArcPiece b)
        {
            double dx = b.C.X - a.C.X, dy = b.C.Y - a.C.Y, d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-12 || d > a.R + b.R + 1e-9 || d < Math.Abs(a.R - b.R) - 1e-9) yield break;
            double x = (d * d + a.R * a.R - b.R * b.R) / (2 * d), h2 = a.R * a.R - x * x, h = h2 > 0 ? Math.Sqrt(h2) : 0;
            double mx = a.C.X + dx * x / d, my = a.C.Y + dy * x / d;
            yield return new Point3d(mx - dy * h / d, my + dx * h / d, a.C.Z);
            if (h > 0) yield return new Point3d(mx + dy * h / d, my - dx * h / d, a.C.Z);
        }

        /// <summary>Runs of pieces joined end to end into chains (a run turned round where it fits that
        /// way); each chain grows until it closes or nothing more meets its end.</summary>
        public static List<List<Piece>> Chains(List<List<Piece>> runs, double tol = 1e-8)
        {
            var left = new List<List<Piece>>(runs); var chains = new List<List<Piece>>();
            while (left.Count > 0)
            {
                var chain = new List<Piece>(left[0]); left.RemoveAt(0);
                bool grew = true;
                while (grew && chain[0].Start.DistanceTo(chain[chain.Count - 1].End) > tol)
                {
                    grew = false;
                    var end = chain[chain.Count - 1].End;
                    for (int i = 0; i < left.Count; i++)
                    {
                        var ps = left[i];
                        if (ps[0].Start.DistanceTo(end) <= tol) chain.AddRange(ps);
                        else if (ps[ps.Count - 1].End.DistanceTo(end) <= tol) chain.AddRange(Reversed(ps));
                        else continue;
                        left.RemoveAt(i); grew = true; break;
                    }
                }
                chains.Add(chain);
            }
            return chains;
        }
        /// <summary>A run of pieces walked the other way.</summary>
        public static IEnumerable<Piece> Reversed(List<Piece> ps)
        {
            for (int i = ps.Count - 1; i >= 0; i--)
            {
                var p = ps[i];
                if (p is ArcPiece a) yield return new ArcPiece(a.C, a.X, a.Y, a.R, a.AngleAt(a.F1), -a.Sweep * (a.F1 - a.F0));
                else yield return new LinePiece(p.End, p.Start);
            }
        }

        /// <summary>Arcs that do not lie flat in plan, as chords (intersections are worked in plan).</summary>
        public static List<Piece> InPlan(List<Piece> ps)
        {
            var r = new List<Piece>();
            foreach (var p in ps)
            {
                if (p is ArcPiece c && Math.Abs(Math.Abs(c.N.Z) - 1) > 1e-9)
                {
                    int n = Math.Max(8, (int)(Math.Abs(c.Sweep) * 32));
                    for (int i = 0; i < n; i++)
                    {
                        double f0 = c.F0 + (c.F1 - c.F0) * i / n, f1 = c.F0 + (c.F1 - c.F0) * (i + 1) / n;
                        r.Add(new LinePiece(c.At(f0), c.At(f1)) { P0 = c.ParamAt(f0), K = c.K * (f1 - f0) });
                    }
                }
                else r.Add(p);
            }
            return r;
        }

        /// <summary>Whether a point lies inside a closed chain, in plan (ray crossing count).</summary>
        public static bool Inside(List<Piece> loop, Point3d pt)
        {
            var ray = new LinePiece(pt, new Vector3d(1, 0.0001234567, 0), 0, double.PositiveInfinity);
            int n = 0;
            foreach (var p in InPlan(loop)) n += Intersect(ray, p).Count;
            return n % 2 == 1;
        }
    }
}
