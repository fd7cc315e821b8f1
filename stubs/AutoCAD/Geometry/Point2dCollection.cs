// Stand-in for the AutoCAD API: a growable list of Point2d values.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Point2dCollection : Collection<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] items) : base(new List<Point2d>(items)) { }
    }
}
