using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Drawing {

    /// Asked of whatever a drawing's picked areas are gathered into, so a
    /// hatch, a polyline and a solid area all arrive the same way.
    public interface IRegionSource {
        /// <summary>
        /// Frozen and unreadable areas are left out of the list, and each kind is counted so the
        /// caller can report them.
        /// </summary>
        List<HatchRegion> Collect(Database db, Transaction tr, out int skippedFrozen, out int skippedUnreadable);
    }
}
