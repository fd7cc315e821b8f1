using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Parts
{
    // One item placed on the plaza plan: its item and size, its outline and
    // axis in the plan, its part layout and checks.
    public sealed class PlazaPiece
    {
        /// <summary>
        /// Strings default to empty rather than null.
        /// </summary>
        public string Handle = "", ItemId = "", ItemName = "";
        public string SizeId = "", SizeWords = "";
        public string Shelf = "";
        public List<string> Tags = new List<string>();
        public List<LayPt> Outline = new List<LayPt>();
        /// <summary>
        /// The axis defaults to the plan's X direction.
        /// </summary>
        public LayPt Axis = new LayPt(1, 0);
        public PartLayout Lay;
        public List<PartCheck> Checks = new List<PartCheck>();
        // Set on a seating piece only.
        public SeatReading Seat;
        public bool SeatNoParts;
        public double SeatHeightMm;
        // The ground fixing chosen for this piece, null = its default.
        public FixWay? Fix;
    }
    public sealed class PlazaTree
    {
        public string Handle = "";
        public LayPt At;
        public string Name = "";
    }
}
