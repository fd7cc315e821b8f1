/*
 * Declares crossing types, kerb-cut kinds (Parallel shares OneWay's value) and an interface that
 * lays a crossing through a database and transaction the caller supplies.
 */
namespace LandscapeSuite.Core.Access
{
    public enum CrossingType
    {
        Zebra,
        RaisedTable,
        PaintedLines,
        FlushPaved
    }

    public interface ICrossingLayer
    {
        /// <summary>
        /// Implementations must assign why on every return path; aisleMm and kind default to 0 and
        /// null.
        /// </summary>
        string Lay(Autodesk.AutoCAD.DatabaseServices.Database db,
                   Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                   LandscapeSuite.Core.Lay.LayPt edgeA, LandscapeSuite.Core.Lay.LayPt edgeB,
                   System.Collections.Generic.IList<LandscapeSuite.Core.Lay.LayPt> pathCentreline,
                   double widthMm, out string why, double aisleMm = 0d,
                   string kind = null);
    }

    public enum KerbCutKind
    {
        OneWay,
        TwoFlares,
        ThreeSides,
        Lowered,
        Parallel = OneWay
    }
}
