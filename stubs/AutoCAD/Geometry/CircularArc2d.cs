// Stand-in for the AutoCAD API: a circular arc in the plane. Angles run from the reference vector, counter-
// clockwise for an anticlockwise arc and clockwise for a clockwise one; the parameter is that angle, from
// StartAngle to EndAngle (EndAngle - StartAngle is the sweep, 0 < sweep <= 2pi).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class CircularArc2d : Curve2d
    {
        private Vector2d _ref;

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
    }
}
