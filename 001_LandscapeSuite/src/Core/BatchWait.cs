using System;
#nullable enable
namespace LandscapeSuite.Core
{
    /// <summary>When a wait for a batch result gives up: never once the result is in, at once when the drawing has gone,
    /// at the hard deadline while the work is still pending, and otherwise at the soft deadline.</summary>
    public static class BatchWait
    {
        /// <summary>
        /// Ten minutes, in seconds.
        /// </summary>
        public const double HardSeconds = 10 * 60;
        public static bool GiveUp(bool resultIn, bool docGone, bool pending, DateTime now, DateTime softUntil, DateTime hardUntil)
        {
            // The order matters: a result already in wins over a closed drawing, and a closed
            // drawing gives up even before a deadline.
            if (resultIn) return false;
            if (docGone) return true;
            // Pending work ignores the soft deadline. Equal to the deadline is not yet past it.
            if (pending) return now > hardUntil;
            return now > softUntil;
        }
    }
}
