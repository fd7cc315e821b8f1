using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// Mutable result record for one aisle-to-loop join; all fields are public and unvalidated, so
    /// callers must fill them consistently.
    /// </summary>
    public sealed class AisleMeet
    {
        public LayPt At;            // design mm in the same frame as the wing
        public double Deg;          // along-vehicle yaw direction at the meet, ° from the LOCAL +x
        public double StretchMm;    // wing length beyond the read length to reach the loop
        /// <summary>
        /// Starts empty, never null, so readers can append or print it without a check.
        /// </summary>
        public string Why = "";
    }
}
