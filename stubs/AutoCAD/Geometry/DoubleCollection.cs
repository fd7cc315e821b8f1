// Stand-in for the AutoCAD API: a growable list of double values.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class DoubleCollection : Collection<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] items) : base(new List<double>(items)) { }
    }
}
