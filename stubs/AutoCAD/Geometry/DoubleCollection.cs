// Stand-in for the AutoCAD API: a growable list of double values.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class DoubleCollection : Collection<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] items) : base(new List<double>(items)) { }
        public DoubleCollection(int capacity) : base(new List<double>(capacity)) { }

        public void AddRange(DoubleCollection items) { foreach (var x in items) Add(x); }
        public double[] ToArray() { var a = new double[Count]; CopyTo(a, 0); return a; }
    }
}
