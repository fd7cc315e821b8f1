// Stand-in for the AutoCAD API: a growable list of Point3d values.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Point3dCollection : Collection<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] items) : base(new List<Point3d>(items)) { }
        public Point3dCollection(int capacity) : base(new List<Point3d>(capacity)) { }

        public void AddRange(Point3dCollection items) { foreach (var x in items) Add(x); }
        public Point3d[] ToArray() { var a = new Point3d[Count]; CopyTo(a, 0); return a; }
    }
}
