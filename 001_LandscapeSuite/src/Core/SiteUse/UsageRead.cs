using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteUse
{
    // A marker the checker is standing on, or one row chosen from a marker
    // list.
    public sealed class CheckMarker
    {
        /// <summary>
        /// Strings start empty rather than null, so readers can test Length without a null check.
        /// </summary>
        public string Handle = "", Id = "", Name = "", UsageId = "", UsageName = "", Xref = "";
        public LayPt At, ShouldBe;
        public MarkerVerdict Verdict;
        public bool IsBase;
        public int Datums;
    }

    // A route measure's reading: where it is and what it says.
    public sealed class WalkMeasure
    {
        public bool Marker, Reached, Found;
        public double Length;
        public LayPt At;
        public string Kind = "bin", FromHandle = "", FromName = "", FromKind = "",
                      ToHandle = "", ToName = "";
        /// <summary>
        /// Starts true, so a measure with no steps recorded counts as step-free.
        /// </summary>
        public bool StepFree = true;
        public List<LayPt> Path = new List<LayPt>();
        public List<string> Steps = new List<string>();
    }
}
