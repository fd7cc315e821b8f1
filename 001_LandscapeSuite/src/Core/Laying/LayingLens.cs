using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// What the points lens finds under the cursor: its kind, where it is, a length in mm,
    /// the edge hit, the shape's index and its words.
    /// </summary>
    public sealed class LensSpot
    {
        public LensSpotKind Kind;
        public LayPt At;
        public double Mm;
        public EdgeHit Edge;
        public int Shape = -1;

        public string Words = "";

        public override string ToString()
        {
            return Kind + " " + At + " " + Words;
        }
    }

    /// <summary>
    /// The points lens's state: its corner, the cursor, and how many plans it took, how long
    /// they took all together, at most and last.
    /// </summary>
    public sealed class LensState
    {
        public LensCorner Corner;
        public LayPt? Cursor;

        /// <summary>
        /// Count, sum, maximum and last time of the lens's plans, for the mean below.
        /// </summary>
        public int Plans;
        public double SumMs;
        public double MaxMs;
        public double LastMs;

        /// <summary>
        /// Each timing counts once; the maximum starts at 0, so negative times never raise it.
        /// </summary>
        public void Timed(double ms)
        {
            Plans++;
            SumMs += ms;
            LastMs = ms;
            if (ms > MaxMs)
            {
                MaxMs = ms;
            }
        }

        /// <summary>
        /// With no plans timed the mean is 0 rather than a division by zero.
        /// </summary>
        public double MeanMs { get { return Plans == 0 ? 0.0 : SumMs / Plans; } }
    }
}
