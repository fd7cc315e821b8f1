// Stand-in for the AutoCAD API: a point in the plane.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public Point2d(double[] xy) : this(xy[0], xy[1]) { }

        public double X { get; }
        public double Y { get; }
        public double this[int i] => i == 0 ? X : Y;

        public static Point2d Origin => new Point2d(0, 0);

        public double GetDistanceTo(Point2d p) => (p - this).Length;
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public Vector2d GetVectorTo(Point2d p) => p - this;
        public bool IsEqualTo(Point2d p) => GetDistanceTo(p) <= GeTol.Point;
        public bool IsEqualTo(Point2d p, double tolerance) => GetDistanceTo(p) <= tolerance;
        public Point2d Add(Vector2d v) => this + v;
        public Point2d Subtract(Vector2d v) => this - v;
        public Point2d RotateBy(double angle, Point2d center) => center + (this - center).RotateBy(angle);
        public Point3d Convert3d(Plane plane) => new Point3d(X, Y, 0).TransformBy(Matrix3d.PlaneToWorld(plane));
        public double[] ToArray() => new[] { X, Y };

        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d v) => new Point2d(a.X + v.X, a.Y + v.Y);
        public static Point2d operator -(Point2d a, Vector2d v) => new Point2d(a.X - v.X, a.Y - v.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public override bool Equals(object o) => o is Point2d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => "(" + GeTol.Fmt(X) + "," + GeTol.Fmt(Y) + ")";
    }
}
