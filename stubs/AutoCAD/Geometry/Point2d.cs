// Stand-in for the AutoCAD API: a point in the plane.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }

        public static Point2d Origin => new Point2d(0, 0);

        public double GetDistanceTo(Point2d p) => (p - this).Length;
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public bool IsEqualTo(Point2d p) => GetDistanceTo(p) <= GeTol.Point;

        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d v) => new Point2d(a.X + v.X, a.Y + v.Y);
        public static Point2d operator -(Point2d a, Vector2d v) => new Point2d(a.X - v.X, a.Y - v.Y);
        /// <summary>
        /// In this stub == compares the coordinates exactly, unlike AutoCAD, where == compares
        /// within the global tolerance.
        /// </summary>
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public override bool Equals(object o) => o is Point2d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => "(" + GeTol.Fmt(X) + "," + GeTol.Fmt(Y) + ")";
    }
}
