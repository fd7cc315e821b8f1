using System;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The suite's own clock. Stamp and expiry decisions go through here,
    /// so a test can shift the time they see.
    /// </summary>
    public static class SeatClock
    {
        /// <summary>
        /// Test shift for UtcNow and Now only; file stamps use Skew and Mono uses Passing, so each
        /// can be moved alone.
        /// </summary>
        internal static TimeSpan Offset { get; set; }

        /// <summary>Seat time in UTC: the machine's clock plus a test shift.</summary>
        public static DateTime UtcNow { get { return DateTime.UtcNow + Offset; } }

        /// <summary>
        /// Local time carries the same test shift as UtcNow.
        /// </summary>
        public static DateTime Now { get { return DateTime.Now + Offset; } }

        /// <summary>
        /// UTC as file stamps are judged: the machine's clock plus its own
        /// shift for files.
        /// </summary>
        public static DateTime UtcNowForFiles { get { return DateTime.UtcNow + Skew; } }
        /// <summary>
        /// Shift for file stamp judgments, kept apart from Offset.
        /// </summary>
        internal static TimeSpan Skew { get; set; }

        /// <summary>
        /// Test shift added to Mono.
        /// </summary>
        internal static TimeSpan Passing { get; set; }

        /// <summary>
        /// The time since this session began, plus a test shift. Setting the
        /// machine's clock leaves it alone, so waits measured with it do not
        /// end early or late when the clock is changed.
        /// </summary>
        public static TimeSpan Mono { get { return _watch.Elapsed + Passing; } }
        /// <summary>
        /// Started on first use of the class, so Mono counts from then.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();
    }
}
