// Stand-in for the AutoCAD API: a growable list of Curve2d values.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class Curve2dCollection : Collection<Curve2d>
    {
        public Curve2dCollection() { }
        public Curve2dCollection(Curve2d[] items) : base(new List<Curve2d>(items)) { }
    }
}
