// Stand-in for the AutoCAD API: a growable list of Point3d values.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Point3dCollection : Collection<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] items) : base(new List<Point3d>(items)) { }
    }
}
