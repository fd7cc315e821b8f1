// Stand-in for the AutoCAD API: a straight segment in the plane (parameter 0 at the start, 1 at the end).
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class LineSegment2d : Curve2d
    {
        private Point2d _s, _e;

        public LineSegment2d() : this(Point2d.Origin, new Point2d(1, 0)) { }
        public LineSegment2d(Point2d start, Point2d end) { _s = start; _e = end; }

        public override double StartParameter => 0;
        public override double EndParameter => 1;
        public override Point2d StartPoint => _s;
        public override Point2d EndPoint => _e;
        public Point2d MidPoint => _s + (_e - _s) * 0.5;
        public double Length => _s.GetDistanceTo(_e);
        public Vector2d Direction => (_e - _s).GetNormal();

        public override Point2d EvaluatePoint(double parameter) => _s + (_e - _s) * parameter;
        public override double GetParameterOf(Point2d point)
        {
            var d = _e - _s;
            var l2 = d.DotProduct(d);
            return l2 == 0 ? 0 : (point - _s).DotProduct(d) / l2;
        }

        internal override Point2d[] Chords() => new[] { _s, _e };
        public override Point2d GetClosestPointTo(Point2d p) => ClosestOnSegment(_s, _e, p);

        public override Point2d[] IntersectWith(Curve2d other)
        {
            if (other is LineSegment2d l) return SegmentHit(_s, _e, l._s, l._e, out var p) ? new[] { p } : null;
            if (other is CircularArc2d a) return a.IntersectWith(this);
            return base.IntersectWith(other);
        }

        internal static Point2d ClosestOnSegment(Point2d a, Point2d b, Point2d p)
        {
            var d = b - a;
            var l2 = d.DotProduct(d);
            if (l2 == 0) return a;
            var t = Math.Max(0, Math.Min(1, (p - a).DotProduct(d) / l2));
            return a + d * t;
        }

        // Where segments a0-a1 and b0-b1 cross (ends included); parallel segments give no point.
        internal static bool SegmentHit(Point2d a0, Point2d a1, Point2d b0, Point2d b1, out Point2d p)
        {
            p = default(Point2d);
            Vector2d r = a1 - a0, s = b1 - b0;
            double den = Geo2d.Cross(r, s);
            if (Math.Abs(den) <= GeTol.Angle * r.Length * s.Length) return false;
            double t = Geo2d.Cross(b0 - a0, s) / den, u = Geo2d.Cross(b0 - a0, r) / den;
            const double e = 1e-12;
            if (t < -e || t > 1 + e || u < -e || u > 1 + e) return false;
            p = a0 + r * t;
            return true;
        }
    }
}
