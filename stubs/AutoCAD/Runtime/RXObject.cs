// Stand-in for the AutoCAD API: the root of the host's run-time typed objects.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public partial class RXObject
    {
        protected RXObject() { }

        public static RXClass GetClass(Type type) => RXClass.Of(type);
        public RXClass GetRXClass() => RXClass.Of(GetType());
    }
}
