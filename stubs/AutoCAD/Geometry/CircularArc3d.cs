// Stand-in for the AutoCAD API: a circular arc in space: centre, normal, reference vector in its plane,
// radius, and the angles (counter-clockwise about the normal from the reference vector) it runs between.
// The parameter is that angle.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class CircularArc3d
    {
        public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector, double radius, double startAngle, double endAngle)
        {
            Center = center; Normal = normal.GetNormal(); Radius = radius;
            // the reference vector laid into the arc's plane
            ReferenceVector = (referenceVector - Normal * referenceVector.DotProduct(Normal)).GetNormal();
            StartAngle = startAngle;
            var sweep = (endAngle - startAngle) % (2 * Math.PI);
            if (sweep <= 0) sweep += 2 * Math.PI;
            EndAngle = startAngle + sweep;
        }

        // The arc through three points.
        public CircularArc3d(Point3d startPoint, Point3d point, Point3d endPoint)
        {
            var n = (point - startPoint).CrossProduct(endPoint - startPoint);
            if (n.Length == 0) throw new Runtime.Exception(Runtime.ErrorStatus.DegenerateGeometry, "The three points lie on a line.");
            var cs = new Plane(startPoint, n).GetCoordinateSystem();
            var toPlane = Matrix3d.AlignCoordinateSystem(cs.Origin, cs.Xaxis, cs.Yaxis, cs.Zaxis, Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
            Point2d P(Point3d p) { var q = p.TransformBy(toPlane); return new Point2d(q.X, q.Y); }
            var a2 = new CircularArc2d(P(startPoint), P(point), P(endPoint));    // anticlockwise seen from n
            var c = a2.Center;
            Center = new Point3d(c.X, c.Y, 0).TransformBy(toPlane.Inverse());
            Normal = n.GetNormal(); Radius = a2.Radius;
            ReferenceVector = (startPoint - Center).GetNormal();
            StartAngle = 0; EndAngle = a2.EndAngle - a2.StartAngle;
        }

        public Point3d Center { get; private set; }
        public Vector3d Normal { get; private set; }
        public Vector3d ReferenceVector { get; private set; }
        public double Radius { get; private set; }
        public double StartAngle { get; private set; }
        public double EndAngle { get; private set; }

        public Point3d StartPoint => EvaluatePoint(StartAngle);
        public Point3d EndPoint => EvaluatePoint(EndAngle);

        public Point3d EvaluatePoint(double parameter) =>
            Center + (ReferenceVector * Math.Cos(parameter) + Normal.CrossProduct(ReferenceVector) * Math.Sin(parameter)) * Radius;

        public double GetParameterOf(Point3d point)
        {
            var v = point - Center;
            var a = Math.Atan2(Normal.CrossProduct(ReferenceVector).DotProduct(v), ReferenceVector.DotProduct(v));
            while (a < StartAngle - 1e-12) a += 2 * Math.PI;
            while (a > StartAngle + 2 * Math.PI) a -= 2 * Math.PI;
            return a;
        }
    }
}
