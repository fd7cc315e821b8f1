// Stand-in for the AutoCAD API: axis-aligned extents. A new (default) extents holds nothing; the first point
// added sets both corners.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct Extents3d
    {
        private Point3d _min, _max;
        private bool _set;

        public Extents3d(Point3d min, Point3d max) { _min = min; _max = max; _set = true; }

        public Point3d MinPoint => _set ? _min : new Point3d(1e20, 1e20, 1e20);
        public Point3d MaxPoint => _set ? _max : new Point3d(-1e20, -1e20, -1e20);

        public void Set(Point3d min, Point3d max) { _min = min; _max = max; _set = true; }

        public void AddPoint(Point3d p)
        {
            if (!_set) { _min = _max = p; _set = true; return; }
            _min = new Point3d(System.Math.Min(_min.X, p.X), System.Math.Min(_min.Y, p.Y), System.Math.Min(_min.Z, p.Z));
            _max = new Point3d(System.Math.Max(_max.X, p.X), System.Math.Max(_max.Y, p.Y), System.Math.Max(_max.Z, p.Z));
        }

        public void AddExtents(Extents3d other)
        {
            if (!other._set) return;
            AddPoint(other._min);
            AddPoint(other._max);
        }

        // The extents of the eight corners carried through m.
        public void TransformBy(Matrix3d m)
        {
            if (!_set) return;
            Point3d a = _min, b = _max;
            _set = false;
            for (int i = 0; i < 8; i++)
                AddPoint(new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z).TransformBy(m));
        }

        public bool IsEqualTo(Extents3d other) => IsEqualTo(other, 1e-10);
        public bool IsEqualTo(Extents3d other, double tolerance) =>
            MinPoint.IsEqualTo(other.MinPoint, tolerance) && MaxPoint.IsEqualTo(other.MaxPoint, tolerance);

        public static bool operator ==(Extents3d a, Extents3d b) => a.MinPoint == b.MinPoint && a.MaxPoint == b.MaxPoint;
        public static bool operator !=(Extents3d a, Extents3d b) => !(a == b);
        public override bool Equals(object o) => o is Extents3d e && e == this;
        public override int GetHashCode() => MinPoint.GetHashCode() ^ MaxPoint.GetHashCode();
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public partial struct Extents2d
    {
        private Point2d _min, _max;
        private bool _set;

        public Extents2d(Point2d min, Point2d max) { _min = min; _max = max; _set = true; }

        public Point2d MinPoint => _set ? _min : new Point2d(1e20, 1e20);
        public Point2d MaxPoint => _set ? _max : new Point2d(-1e20, -1e20);

        public void AddPoint(Point2d p)
        {
            if (!_set) { _min = _max = p; _set = true; return; }
            _min = new Point2d(System.Math.Min(_min.X, p.X), System.Math.Min(_min.Y, p.Y));
            _max = new Point2d(System.Math.Max(_max.X, p.X), System.Math.Max(_max.Y, p.Y));
        }

        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }
}
