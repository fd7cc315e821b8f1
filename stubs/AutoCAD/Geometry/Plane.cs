// Stand-in for the AutoCAD API: an unbounded plane (a point on it, its normal and the axes lying in it).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Plane
    {
        private readonly Vector3d _u, _v;

        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }

        // Axes in the plane by the arbitrary-axis rule (as drawing objects use for their own planes).
        public Plane(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin;
            Normal = normal.GetNormal();
            var n = Normal;
            _u = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n)).GetNormal();
            _v = n.CrossProduct(_u).GetNormal();
        }

        public Point3d PointOnPlane { get; private set; }
        public Vector3d Normal { get; private set; }

        public CoordinateSystem3d GetCoordinateSystem() => new CoordinateSystem3d(PointOnPlane, _u, _v, Normal);
    }
}
