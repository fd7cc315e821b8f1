// Stand-in for the AutoCAD API: a vector in the plane.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }

        public static Vector2d XAxis => new Vector2d(1, 0);

        public double Length => Math.Sqrt(X * X + Y * Y);

        public Vector2d GetNormal() { var l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        // Unsigned angle between the two vectors, in [0, pi].
        public double GetAngleTo(Vector2d v)
        {
            var l = Length * v.Length;
            if (l == 0) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / l)));
        }
        public Vector2d RotateBy(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Vector2d(X * c - Y * s, X * s + Y * c);
        }
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static Vector2d operator *(Vector2d a, double k) => new Vector2d(a.X * k, a.Y * k);
        public static Vector2d operator /(Vector2d a, double k) => new Vector2d(a.X / k, a.Y / k);
        public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);
        public override bool Equals(object o) => o is Vector2d v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => "(" + GeTol.Fmt(X) + "," + GeTol.Fmt(Y) + ")";
    }
}
