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

        // numSample points evenly spread over the parameter range, both ends included.
        public Point2d[] GetSamplePoints(int numSample)
        {
            int n = Math.Max(2, numSample);
            var pts = new Point2d[n];
            double s = StartParameter, e = EndParameter;
            for (int i = 0; i < n; i++) pts[i] = EvaluatePoint(s + (e - s) * i / (n - 1));
            return pts;
        }
    }

    internal static class Geo2d
    {
        public static double Cross(Vector2d a, Vector2d b) => a.X * b.Y - a.Y * b.X;

        // Angle normalised into [0, 2pi).
        public static double Norm(double a)
        {
            a %= 2 * Math.PI;
            return a < 0 ? a + 2 * Math.PI : a;
        }
    }
}
