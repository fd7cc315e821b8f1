using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A build-up's layer, settled the way it is drawn: the section hatch wins, the membrane's line otherwise, and
    /// neither means the layer has no picture of its own.
    /// </summary>
    public sealed class SectionLayer
    {
        /// <summary>
        /// True when the layer is drawn as a line rather than a hatch.
        /// </summary>
        public bool Membrane;
        public double ThicknessMm;
        public double ScaleMm;
        public double AngleDeg;
        public double WidthPaperMm;
        /// <summary>The layer the item is written against.</summary>
        public bool IsItem;
        /// <summary>
        /// Strings start empty rather than null, so reads need no null check.
        /// </summary>
        public string Name = "";
        public string Pattern = "";
        public string Linetype = "";
    }
}
