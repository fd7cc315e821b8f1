// Stand-in for the AutoCAD API: a growable list of Curve2d values.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Curve2dCollection : Collection<Curve2d>
    {
        public Curve2dCollection() { }
        public Curve2dCollection(Curve2d[] items) : base(new List<Curve2d>(items)) { }
        public Curve2dCollection(int capacity) : base(new List<Curve2d>(capacity)) { }

        public void AddRange(Curve2dCollection items) { foreach (var x in items) Add(x); }
        public Curve2d[] ToArray() { var a = new Curve2d[Count]; CopyTo(a, 0); return a; }
    }
}
