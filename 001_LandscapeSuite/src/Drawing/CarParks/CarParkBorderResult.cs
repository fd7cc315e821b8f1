using System.Collections.Generic;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>What laying a car park border made.</summary>
    public sealed class CarParkBorderResult
    {
        /// <summary>The made lengths, mm.</summary>
        public double RunMm;
        /// <summary>The polygon area.</summary>
        public double AreaMm2;
        /// <summary>The header's outer ring.</summary>
        public List<LayPt> Head;
        /// <summary>The inner ring.</summary>
        public List<LayPt> Inner;
        /// <summary>The built pieces.</summary>
        public List<BorderPiece> Pieces = new List<BorderPiece>();
        /// <summary>The built outer rings.</summary>
        public List<List<LayPt>> Fields = new List<List<LayPt>>();
        /// <summary>Why nothing was drawn, or "" when it was.</summary>
        public string Why = "";
    }
}
