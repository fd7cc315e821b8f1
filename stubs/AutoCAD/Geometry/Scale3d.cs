// Stand-in for the AutoCAD API: scale factors along X, Y and Z.
namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Matrix3d GetMatrix() => new Matrix3d(new[] { X, 0, 0, 0, 0, Y, 0, 0, 0, 0, Z, 0, 0, 0, 0, 1.0 });

        public static Scale3d operator *(Scale3d a, double k) => new Scale3d(a.X * k, a.Y * k, a.Z * k);
        public static bool operator ==(Scale3d a, Scale3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Scale3d a, Scale3d b) => !(a == b);
        public override bool Equals(object o) => o is Scale3d s && s == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => "(" + GeTol.Fmt(X) + "," + GeTol.Fmt(Y) + "," + GeTol.Fmt(Z) + ")";
    }
}
