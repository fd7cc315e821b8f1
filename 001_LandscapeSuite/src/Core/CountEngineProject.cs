using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The project gate of the schedule's counts: what every count calls before it counts
    /// a block as a PROJECT's item. With no project open, everything counts. With a project
    /// open, a block whose project copy is known to be missing counts as Unregistered, so
    /// the live schedule agrees with the project's item check (Health).
    /// </summary>
    public static class CountEngineProject
    {
        /// <summary>
        /// Whether a project is open and the project's item list, re-read at most every
        /// two seconds, so a count walking every block does not re-ask per block.
        /// </summary>
        private static int _pjCheckedAt;
        private static bool _pjOpen;

        /// <summary>
        /// The words shown where no project is open.
        /// </summary>
        public const string NoProjectWords = "No project open: nothing here is counted as a project's item. Open a project to count it.";

        /// <summary>
        /// True when this block counts in the schedules. Whether a project is open and
        /// its item list are cached for up to two seconds; the copy's existence is asked
        /// per block.
        /// </summary>
        public static bool OnProject(string defId)
        {
            int ticks = Environment.TickCount;
            // The cache is refreshed the first time, after two seconds, and whenever TickCount
            // wraps so that the difference turns negative.
            if (_pjCheckedAt == 0 || ticks - _pjCheckedAt > 2000 || ticks - _pjCheckedAt < 0)
            {
                try { _pjOpen = Db.GetCurrentProject() != null; }
                catch { _pjOpen = false; }
                try
                {
                    // If reading the item list throws, the earlier list is kept.
                    _members = _pjOpen ? Db.GetJobItems()
                        : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                catch { }
                // Zero means "never checked", so a tick reading of exactly 0 is stored as 1.
                _pjCheckedAt = ticks == 0 ? 1 : ticks;
            }
            if (!_pjOpen) return true;
            if (string.IsNullOrEmpty(defId)) return true;
            // Any failure while checking a block lets it count, so a read error never quietly
            // drops items from the schedule.
            try { return Decide(true, defId, Db.JobCopyKnown(defId), _members.Contains(defId)); }
            catch { return true; }
        }

        /// <summary>
        /// THE gate's one reasoning: with a project open, a block whose COPY is known to be
        /// missing stays out (the count shows it as Unregistered, and Health names the
        /// defect); a present or unknown copy counts. Nothing is held back when no project
        /// is open.
        /// </summary>
        public static bool Decide(bool projectOpen, string defId, bool? copy, bool member)
        {
            if (!projectOpen || string.IsNullOrEmpty(defId)) return true;
            // A null answer means the copy is unknown, and it counts. Only a definite false stays
            // out. The member flag does not change the result.
            return copy != false;
        }

        /// <summary>
        /// Whether a project is open right now, un-cached (OnProject's cached answer lags
        /// up to two seconds behind).
        /// </summary>
        public static bool ProjectOpenNow()
        {
            try { return Db.GetCurrentProject() != null; }
            catch { return false; }
        }

        /// <summary>
        /// The words for an item on the project's list whose copy is missing.
        /// </summary>
        public static string MissingCopyWords(string name)
        {
            return (string.IsNullOrEmpty(name) ? "This item" : name)
                + " is on the project's list but its copy is missing, so it counts as Unregistered."
                + " Take its copy from the library to count it.";
        }

        /// <summary>
        /// Forces a re-read on the next OnProject, instead of waiting out the two seconds.
        /// </summary>
        public static void Forget() { _pjCheckedAt = 0; }

        private static HashSet<string> _members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
