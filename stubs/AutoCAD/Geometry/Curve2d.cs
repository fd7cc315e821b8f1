// Stand-in for the AutoCAD API: a bounded curve in the plane, walked by a parameter from StartParameter
// to EndParameter. The kinds of curve (line segments, circular arcs, and any the drawing objects make for
// their own boundaries) give the point at a parameter and the parameter of a point; the rest follows.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract partial class Curve2d
    {
        public abstract double StartParameter { get; }
        public abstract double EndParameter { get; }
        public abstract Point2d EvaluatePoint(double parameter);
        public abstract double GetParameterOf(Point2d point);

        public virtual Point2d StartPoint => EvaluatePoint(StartParameter);
        public virtual Point2d EndPoint => EvaluatePoint(EndParameter);
        public virtual bool IsClosed() => StartPoint.IsEqualTo(EndPoint);

        // numSample points evenly spread over the parameter range, both ends included.
        public Point2d[] GetSamplePoints(int numSample)
        {
            int n = Math.Max(2, numSample);
            var pts = new Point2d[n];
            double s = StartParameter, e = EndParameter;
            for (int i = 0; i < n; i++) pts[i] = EvaluatePoint(s + (e - s) * i / (n - 1));
            return pts;
        }

        // The curve as a polyline of many short chords (for the distance and intersection helpers).
        internal virtual Point2d[] Chords() => GetSamplePoints(257);

        public virtual Point2d GetClosestPointTo(Point2d p)
        {
            var pts = Chords();
            Point2d best = pts[0]; double bd = double.MaxValue;
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                var q = LineSegment2d.ClosestOnSegment(pts[i], pts[i + 1], p);
                var d = q.GetDistanceTo(p);
                if (d < bd) { bd = d; best = q; }
            }
            return EvaluatePoint(GetParameterOf(best));
        }

        public virtual double GetDistanceTo(Point2d p) => GetClosestPointTo(p).GetDistanceTo(p);
        public virtual bool IsOn(Point2d p) => GetDistanceTo(p) <= GeTol.Point * Math.Max(1, Math.Abs(p.X) + Math.Abs(p.Y));

        // The points where the two curves cross.
        public virtual Point2d[] IntersectWith(Curve2d other)
        {
            var a = Chords(); var b = other.Chords();
            var hits = new System.Collections.Generic.List<Point2d>();
            for (int i = 0; i + 1 < a.Length; i++)
                for (int j = 0; j + 1 < b.Length; j++)
                    if (LineSegment2d.SegmentHit(a[i], a[i + 1], b[j], b[j + 1], out var p))
                        Geo2d.AddDistinct(hits, p);
            return hits.Count == 0 ? null : hits.ToArray();
        }
    }

    internal static class Geo2d
    {
        public static double Cross(Vector2d a, Vector2d b) => a.X * b.Y - a.Y * b.X;

        public static void AddDistinct(System.Collections.Generic.List<Point2d> list, Point2d p)
        {
            foreach (var q in list) if (q.GetDistanceTo(p) <= 1e-9 * Math.Max(1, Math.Abs(p.X) + Math.Abs(p.Y))) return;
            list.Add(p);
        }

        // Angle normalised into [0, 2pi).
        public static double Norm(double a)
        {
            a %= 2 * Math.PI;
            return a < 0 ? a + 2 * Math.PI : a;
        }
    }
}
