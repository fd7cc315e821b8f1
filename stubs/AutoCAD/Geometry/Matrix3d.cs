// Stand-in for the AutoCAD API: a 4x4 transformation matrix (row-major; points are columns, p' = M p).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Matrix3d
    {
        private readonly double[] _m;     // 16 values, row-major; null is the zero matrix (default value)

        public Matrix3d(double[] values) { _m = (double[])values.Clone(); }

        public double this[int row, int column] => _m == null ? 0 : _m[row * 4 + column];
        public double[] ToArray() => _m == null ? new double[16] : (double[])_m.Clone();

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        // The matrix with the given axes as its first three columns and origin as its translation.
        private static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1.0 });

        public static Matrix3d Displacement(Vector3d v) => FromAxes(new Point3d(v.X, v.Y, v.Z), Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);

        // Right-hand rotation by angle (radians) about the axis through center.
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var n = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = n.X, y = n.Y, z = n.Z;
            var r = new Matrix3d(new[]
            {
                t * x * x + c,     t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c,     t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c,     0,
                0, 0, 0, 1.0
            });
            return AboutPoint(r, center);
        }

        public static Matrix3d Scaling(double scale, Point3d center) =>
            AboutPoint(new Matrix3d(new[] { scale, 0, 0, 0, 0, scale, 0, 0, 0, 0, scale, 0, 0, 0, 0, 1.0 }), center);

        // Reflection in a plane.
        public static Matrix3d Mirroring(Plane plane)
        {
            var n = plane.Normal.GetNormal();
            var r = new Matrix3d(new[]
            {
                1 - 2 * n.X * n.X, -2 * n.X * n.Y, -2 * n.X * n.Z, 0,
                -2 * n.Y * n.X, 1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z, 0,
                -2 * n.Z * n.X, -2 * n.Z * n.Y, 1 - 2 * n.Z * n.Z, 0,
                0, 0, 0, 1.0
            });
            return AboutPoint(r, plane.PointOnPlane);
        }

        // Reflection through a line: each point goes to the far side of its foot on the line.
        public static Matrix3d Mirroring(Line3d line)
        {
            var d = line.Direction.GetNormal();
            var r = new Matrix3d(new[]
            {
                2 * d.X * d.X - 1, 2 * d.X * d.Y, 2 * d.X * d.Z, 0,
                2 * d.Y * d.X, 2 * d.Y * d.Y - 1, 2 * d.Y * d.Z, 0,
                2 * d.Z * d.X, 2 * d.Z * d.Y, 2 * d.Z * d.Z - 1, 0,
                0, 0, 0, 1.0
            });
            return AboutPoint(r, line.PointOnLine);
        }

        // Reflection through a point.
        public static Matrix3d Mirroring(Point3d point) => Scaling(-1, point);

        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
                                                     Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis) =>
            FromAxes(toOrigin, toXAxis, toYAxis, toZAxis) * FromAxes(fromOrigin, fromXAxis, fromYAxis, fromZAxis).Inverse();

        // Plane coordinates to world: the plane's origin and axes (axes by the arbitrary-axis rule for a bare normal).
        public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));
        public static Matrix3d PlaneToWorld(Plane plane)
        {
            var cs = plane.GetCoordinateSystem();
            return FromAxes(cs.Origin, cs.Xaxis, cs.Yaxis, cs.Zaxis);
        }
        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
        public static Matrix3d WorldToPlane(Plane plane) => PlaneToWorld(plane).Inverse();

        private static Matrix3d AboutPoint(Matrix3d linear, Point3d center)
        {
            var c = center.GetAsVector();
            return Displacement(c) * linear * Displacement(-c);
        }

        public CoordinateSystem3d CoordinateSystem3d =>
            new CoordinateSystem3d(new Point3d(this[0, 3], this[1, 3], this[2, 3]),
                new Vector3d(this[0, 0], this[1, 0], this[2, 0]), new Vector3d(this[0, 1], this[1, 1], this[2, 1]),
                new Vector3d(this[0, 2], this[1, 2], this[2, 2]));

        // Inverse by Gauss-Jordan elimination with partial pivoting; a singular matrix throws.
        public Matrix3d Inverse()
        {
            var a = ToArray();
            var inv = Identity.ToArray();
            for (int col = 0; col < 4; col++)
            {
                int piv = col;
                for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[piv * 4 + col])) piv = r;
                if (Math.Abs(a[piv * 4 + col]) < 1e-300)
                    throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "The matrix is singular.");
                if (piv != col)
                    for (int k = 0; k < 4; k++)
                    {
                        (a[col * 4 + k], a[piv * 4 + k]) = (a[piv * 4 + k], a[col * 4 + k]);
                        (inv[col * 4 + k], inv[piv * 4 + k]) = (inv[piv * 4 + k], inv[col * 4 + k]);
                    }
                double d = a[col * 4 + col];
                for (int k = 0; k < 4; k++) { a[col * 4 + k] /= d; inv[col * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r * 4 + col];
                    if (f == 0) continue;
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[col * 4 + k]; inv[r * 4 + k] -= f * inv[col * 4 + k]; }
                }
            }
            return new Matrix3d(inv);
        }

        public bool IsEqualTo(Matrix3d m) => IsEqualTo(m, GeTol.Point);
        public bool IsEqualTo(Matrix3d m, double tolerance)
        {
            for (int i = 0; i < 16; i++) if (Math.Abs(this[i / 4, i % 4] - m[i / 4, i % 4]) > tolerance) return false;
            return true;
        }

        // The uniform scale factor of the matrix; a matrix that scales its axes unequally (or not at all) throws.
        public double GetScale()
        {
            // This stub throws unless the three axis columns have the same length, unlike AutoCAD,
            // which gives the largest absolute scale factor of the linear part without throwing.
            var cs = CoordinateSystem3d;
            double sx = cs.Xaxis.Length, sy = cs.Yaxis.Length, sz = cs.Zaxis.Length;
            if (sx == 0 || Math.Abs(sx - sy) > 1e-9 * sx || Math.Abs(sx - sz) > 1e-9 * sx)
                throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "The matrix does not scale uniformly.");
            return sx;
        }

        internal Point3d Apply(Point3d p)
        {
            if (_m == null) return Point3d.Origin;
            double x = _m[0] * p.X + _m[1] * p.Y + _m[2] * p.Z + _m[3];
            double y = _m[4] * p.X + _m[5] * p.Y + _m[6] * p.Z + _m[7];
            double z = _m[8] * p.X + _m[9] * p.Y + _m[10] * p.Z + _m[11];
            double w = _m[12] * p.X + _m[13] * p.Y + _m[14] * p.Z + _m[15];
            return w == 1 || w == 0 ? new Point3d(x, y, z) : new Point3d(x / w, y / w, z / w);
        }

        internal Vector3d ApplyVector(Vector3d v)
        {
            if (_m == null) return new Vector3d(0, 0, 0);
            return new Vector3d(_m[0] * v.X + _m[1] * v.Y + _m[2] * v.Z,
                                _m[4] * v.X + _m[5] * v.Y + _m[6] * v.Z,
                                _m[8] * v.X + _m[9] * v.Y + _m[10] * v.Z);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        /// <summary>
        /// In this stub == compares every element exactly (tolerance 0), unlike AutoCAD, where ==
        /// compares within the global tolerance, so matrices that differ only by rounding are
        /// unequal here.
        /// </summary>
        public static bool operator ==(Matrix3d a, Matrix3d b) => a.IsEqualTo(b, 0);
        public static bool operator !=(Matrix3d a, Matrix3d b) => !(a == b);
        public override bool Equals(object o) => o is Matrix3d m && m == this;
        public override int GetHashCode() { int h = 0; for (int i = 0; i < 16; i++) h = h * 31 + this[i / 4, i % 4].GetHashCode(); return h; }
        public override string ToString()
        {
            var parts = new string[4];
            for (int r = 0; r < 4; r++) parts[r] = "(" + GeTol.Fmt(this[r, 0]) + "," + GeTol.Fmt(this[r, 1]) + "," + GeTol.Fmt(this[r, 2]) + "," + GeTol.Fmt(this[r, 3]) + ")";
            return "(" + string.Join(",", parts) + ")";
        }
    }
}
