// Stand-in for the AutoCAD API: a vector in the plane.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }
        public double this[int i] => i == 0 ? X : Y;

        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y);
        // Angle from the X axis, counter-clockwise, in [0, 2pi).
        public double Angle { get { var a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }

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
        public Vector2d Negate() => new Vector2d(-X, -Y);
        public bool IsParallelTo(Vector2d v) => Math.Abs(X * v.Y - Y * v.X) <= GeTol.Angle * Length * v.Length;
        public bool IsEqualTo(Vector2d v) => (this - v).Length <= GeTol.Vector;
        public bool IsZeroLength() => Length <= GeTol.Vector;

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static Vector2d operator *(Vector2d a, double k) => new Vector2d(a.X * k, a.Y * k);
        public static Vector2d operator *(double k, Vector2d a) => new Vector2d(a.X * k, a.Y * k);
        public static Vector2d operator /(Vector2d a, double k) => new Vector2d(a.X / k, a.Y / k);
        public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);
        public override bool Equals(object o) => o is Vector2d v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => "(" + GeTol.Fmt(X) + "," + GeTol.Fmt(Y) + ")";
    }
}
