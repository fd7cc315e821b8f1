/*
 * Carries one judged setting-out item as plain mutable fields: its stamp, verdict, current
 * station, handle and describing texts.
 */
using LandscapeSuite.Core.SetOut;

namespace LandscapeSuite.Drawing.SetOut
{
    public sealed class FromJudged
    {
        public FromStamp Stamp;
        public FromVerdict Verdict;
        public Station Now;
        /// <summary>
        /// The strings start empty, not null.
        /// </summary>
        public string Handle = "";
        public string What = "";
        public string LineName = "";   // the line's name, not its handle
        public string Why = "";
    }
}
