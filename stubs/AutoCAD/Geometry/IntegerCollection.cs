// Stand-in for the AutoCAD API: a growable list of int values.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public partial class IntegerCollection : Collection<int>
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] items) : base(new List<int>(items)) { }
    }
}
