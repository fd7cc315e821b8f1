// Stand-in for the AutoCAD API: a point in 3d space (world coordinates unless said otherwise).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public bool IsEqualTo(Point3d p) => DistanceTo(p) <= GeTol.Point;
        public bool IsEqualTo(Point3d p, double tolerance) => DistanceTo(p) <= tolerance;

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
        /// <summary>
        /// In this stub == compares the coordinates exactly, unlike AutoCAD, where == compares
        /// within the global tolerance, so points that differ only by rounding are unequal here.
        /// </summary>
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object o) => o is Point3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => "(" + GeTol.Fmt(X) + "," + GeTol.Fmt(Y) + "," + GeTol.Fmt(Z) + ")";
    }

    // Default tolerances of the geometry stand-in (point and vector equality) and number formatting.
    internal static class GeTol
    {
        public const double Point = 1e-10;
        public const double Vector = 1e-12;
        public const double Angle = 1e-10;     // sine of the largest angle still taken as parallel
        public static string Fmt(double d) => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }
}
