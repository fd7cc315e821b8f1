// Stand-in for the AutoCAD API: a circular arc in the plane. Angles run from the reference vector, counter-
// clockwise for an anticlockwise arc and clockwise for a clockwise one; the parameter is that angle, from
// StartAngle to EndAngle (EndAngle - StartAngle is the sweep, 0 < sweep <= 2pi).
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class CircularArc2d : Curve2d
    {
        private Vector2d _ref;

        public CircularArc2d() : this(Point2d.Origin, 1) { }
        public CircularArc2d(Point2d center, double radius) : this(center, radius, 0, 2 * Math.PI, Vector2d.XAxis, false) { }

        public CircularArc2d(Point2d center, double radius, double startAngle, double endAngle, Vector2d referenceVector, bool isClockWise)
        {
            Center = center; Radius = radius; _ref = referenceVector.GetNormal(); IsClockWise = isClockWise;
            StartAngle = Geo2d.Norm(startAngle);
            var sweep = Geo2d.Norm(endAngle - startAngle);
            EndAngle = StartAngle + (sweep == 0 ? 2 * Math.PI : sweep);
        }

        // The arc from start to end with the given bulge (tangent of a quarter of the sweep, negative when clockwise);
        // with bulgeFlag false a zero bulge is not allowed and the bulge is read that way.
        public CircularArc2d(Point2d startPoint, Point2d endPoint, double bulge, bool bulgeFlag)
        {
            double sweep = 4 * Math.Atan(Math.Abs(bulge));
            double chord = startPoint.GetDistanceTo(endPoint);
            Radius = chord / (2 * Math.Sin(sweep / 2));
            IsClockWise = bulge < 0;
            var mid = startPoint + (endPoint - startPoint) * 0.5;
            var toCenter = (endPoint - startPoint).GetNormal().GetPerpendicularVector();   // left of the chord
            double h = Radius * Math.Cos(sweep / 2);                                         // signed: negative past a half turn
            Center = IsClockWise ? mid - toCenter * h : mid + toCenter * h;
            _ref = Vector2d.XAxis;
            StartAngle = AngleOf(startPoint);
            EndAngle = StartAngle + sweep;
        }

        // The arc through three points.
        public CircularArc2d(Point2d startPoint, Point2d point, Point2d endPoint)
        {
            double ax = startPoint.X, ay = startPoint.Y, bx = point.X, by = point.Y, cx = endPoint.X, cy = endPoint.Y;
            double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (d == 0) throw new Runtime.Exception(Runtime.ErrorStatus.DegenerateGeometry, "The three points lie on a line.");
            double a2 = ax * ax + ay * ay, b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
            Center = new Point2d((a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / d, (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / d);
            Radius = startPoint.GetDistanceTo(Center);
            IsClockWise = Geo2d.Cross(point - startPoint, endPoint - point) < 0;
            _ref = Vector2d.XAxis;
            StartAngle = AngleOf(startPoint);
            var sweep = Geo2d.Norm(AngleOf(endPoint) - StartAngle);
            EndAngle = StartAngle + (sweep == 0 ? 2 * Math.PI : sweep);
        }

        public Point2d Center { get; private set; }
        public double Radius { get; private set; }
        public double StartAngle { get; private set; }
        public double EndAngle { get; private set; }
        public bool IsClockWise { get; private set; }
        public Vector2d ReferenceVector => _ref;

        public override double StartParameter => StartAngle;
        public override double EndParameter => EndAngle;

        public override Point2d EvaluatePoint(double parameter) => Center + _ref.RotateBy(IsClockWise ? -parameter : parameter) * Radius;

        // The parameter of a point on the arc (its angle, taken within the arc's range where it can be).
        public override double GetParameterOf(Point2d point)
        {
            var a = AngleOf(point);
            while (a < StartAngle - 1e-12) a += 2 * Math.PI;
            return a;
        }

        private double AngleOf(Point2d p)
        {
            var v = p - Center;
            var a = Math.Atan2(Geo2d.Cross(_ref, v), _ref.DotProduct(v));
            return Geo2d.Norm(IsClockWise ? -a : a);
        }

        private bool OnSweep(Point2d p)
        {
            var a = AngleOf(p);
            while (a < StartAngle - 1e-9) a += 2 * Math.PI;
            return a <= EndAngle + 1e-9;
        }

        internal override Point2d[] Chords() => GetSamplePoints(Math.Max(9, (int)Math.Ceiling((EndAngle - StartAngle) / (Math.PI / 180)) + 1));

        public override Point2d GetClosestPointTo(Point2d p)
        {
            var v = p - Center;
            if (v.Length > 0)
            {
                var q = Center + v.GetNormal() * Radius;
                if (OnSweep(q)) return q;
            }
            var s = StartPoint; var e = EndPoint;
            return s.GetDistanceTo(p) <= e.GetDistanceTo(p) ? s : e;
        }

        public override Point2d[] IntersectWith(Curve2d other)
        {
            var hits = new List<Point2d>();
            if (other is LineSegment2d l)
            {
                foreach (var p in CircleLine(l.StartPoint, l.EndPoint))
                {
                    var t = l.GetParameterOf(p);
                    if (t >= -1e-12 && t <= 1 + 1e-12 && OnSweep(p)) Geo2d.AddDistinct(hits, p);
                }
            }
            else if (other is CircularArc2d a)
            {
                foreach (var p in CircleCircle(a))
                    if (OnSweep(p) && a.OnSweep(p)) Geo2d.AddDistinct(hits, p);
            }
            else return base.IntersectWith(other);
            return hits.Count == 0 ? null : hits.ToArray();
        }

        // Where the full circle meets the unbounded line through p0 and p1.
        private IEnumerable<Point2d> CircleLine(Point2d p0, Point2d p1)
        {
            var d = p1 - p0; var f = p0 - Center;
            double a = d.DotProduct(d), b = 2 * f.DotProduct(d), c = f.DotProduct(f) - Radius * Radius;
            if (a == 0) yield break;
            double disc = b * b - 4 * a * c;
            if (disc < -1e-12 * Math.Max(1, b * b)) yield break;
            disc = Math.Sqrt(Math.Max(0, disc));
            yield return p0 + d * ((-b - disc) / (2 * a));
            if (disc > 0) yield return p0 + d * ((-b + disc) / (2 * a));
        }

        private IEnumerable<Point2d> CircleCircle(CircularArc2d o)
        {
            var v = o.Center - Center; double d = v.Length;
            if (d == 0 || d > Radius + o.Radius + 1e-12 || d < Math.Abs(Radius - o.Radius) - 1e-12) yield break;
            double a = (Radius * Radius - o.Radius * o.Radius + d * d) / (2 * d);
            double h = Math.Sqrt(Math.Max(0, Radius * Radius - a * a));
            var m = Center + v * (a / d); var n = v.GetPerpendicularVector() / d;
            yield return m + n * h;
            if (h > 0) yield return m - n * h;
        }
    }
}
