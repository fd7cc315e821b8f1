using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// One spec sample's BlockTableRecord, read into the add-in's own values.
    /// </summary>
    internal class SpecSample
    {
        /// <summary>
        /// Fields only; the type does no reading of its own.
        /// </summary>
        public ObjectId BtrId;
        public Scale3d Scale;
        public string Layer;
        public TypedValue[] XData;
        public double WidthUnits;
        public string Say;
    }
}
