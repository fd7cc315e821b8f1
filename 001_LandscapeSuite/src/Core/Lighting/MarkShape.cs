using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Lighting
{
    // One stroke of a mark, in the mark's own units.
    public sealed class MarkStroke
    {
        public List<double[]> Pts = new List<double[]>();
        public bool Closed, IsCircle;
        public double Cx, Cy, R;
        public bool Filled;

        /// <summary>
        /// A circle keeps both its centre and radius and a ring of n points, so span and extent can
        /// read the points.
        /// </summary>
        public static MarkStroke Circle(double cx, double cy, double r, int n = 48)
        {
            var s = new MarkStroke { IsCircle = true, Closed = true, Cx = cx, Cy = cy, R = r };
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * i / n;
                s.Pts.Add(new[] { cx + r * Math.Cos(a), cy + r * Math.Sin(a) });
            }
            return s;
        }

        public static MarkStroke Arc(double cx, double cy, double r, double a0, double a1, int n = 32)
        {
            var s = new MarkStroke();
            double sweep = a1 - a0;
            while (sweep <= 0) sweep += 2 * Math.PI;
            for (int i = 0; i <= n; i++)
            {
                double a = a0 + sweep * i / n;
                s.Pts.Add(new[] { cx + r * Math.Cos(a), cy + r * Math.Sin(a) });
            }
            return s;
        }

        public static MarkStroke Line(double x0, double y0, double x1, double y1)
        {
            var s = new MarkStroke();
            s.Pts.Add(new[] { x0, y0 });
            s.Pts.Add(new[] { x1, y1 });
            return s;
        }
    }

    // A mark's vector shape: its strokes about the light's point.
    public sealed class MarkShape
    {
        public List<MarkStroke> Strokes = new List<MarkStroke>();

        // The larger side of the strokes' extent, 0 when there are no points.
        public double Span
        {
            get
            {
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (var s in Strokes)
                    foreach (var p in s.Pts)
                    {
                        x0 = Math.Min(x0, p[0]); y0 = Math.Min(y0, p[1]);
                        x1 = Math.Max(x1, p[0]); y1 = Math.Max(y1, p[1]);
                    }
                // With no points the min stays above the max, which reads as span 0.
                return x1 < x0 ? 0 : Math.Max(x1 - x0, y1 - y0);
            }
        }

        // A circle round the centre spanning most of the mark.
        public bool HasRing
        {
            get
            {
                double span = Span;
                if (!(span > 0)) return false;
                // A ring is a circle whose diameter is at least 80% of the span and whose centre
                // sits within 10% of the span from the origin.
                return Strokes.Any(s => s.IsCircle && s.R * 2 >= 0.8 * span &&
                                        Math.Sqrt(s.Cx * s.Cx + s.Cy * s.Cy) <= 0.1 * span);
            }
        }
    }

    // Two mark strokes that run together at a scale: which, how close, and where.
    public sealed class MarkMerge
    {
        public int A, B;
        public double GapMm, X, Y;
    }
}
