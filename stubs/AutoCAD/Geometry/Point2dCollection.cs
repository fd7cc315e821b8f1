// Stand-in for the AutoCAD API: a growable list of Point2d values.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Point2dCollection : Collection<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] items) : base(new List<Point2d>(items)) { }
        public Point2dCollection(int capacity) : base(new List<Point2d>(capacity)) { }

        public void AddRange(Point2dCollection items) { foreach (var x in items) Add(x); }
        public Point2d[] ToArray() { var a = new Point2d[Count]; CopyTo(a, 0); return a; }
    }
}
