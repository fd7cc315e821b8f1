using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The "a write was NAMED, not written" door: a refused
    /// write-back of the current project becomes one row under the
    /// `Write back` producer, naming the project and the reason. Named here
    /// purely — the engine runs no AutoCAD work.
    /// </summary>
    public static class WriteBackHealth
    {
        /// <summary>
        /// Producer and Key tag the row; Key is one fixed string, so there is at most one refused
        /// row.
        /// </summary>
        public const string Producer = "writeback";
        public const string Key = "writeback:refused";

        public static List<Problem> Rows(Db.RefusedWrite r, string currentPid)
        {
            var rows = new List<Problem>();
            // A refusal for any project other than the current one gives no row, as does a refusal
            // with no project id.
            if (r == null || string.IsNullOrEmpty(r.Pid) || r.Pid != currentPid) return rows;

            // A blank code gets a generic subject; the sentence below still gets the raw code.
            string code = string.IsNullOrWhiteSpace(r.Code) ? "The project" : r.Code.Trim();
            rows.Add(new Problem
            {
                Producer = Producer, Family = "setup", Key = Key,
                Sev = Severity.Decide, Rank = 1, Icon = "⚠",
                Subject = code + " Was Not Written Back",
                What = "your project file is unchanged",
                Text = Db.RefusedSentence(r.Code, r.Why, r.KeptAt),
                Locates = Locates.Nowhere
            });
            return rows;
        }

        public static void Problems(ProblemList list)
        {
            if (list == null) return;
            var current = Db.GetCurrentProject();
            // With no current project the id is null, and Rows then returns no row.
            foreach (var p in Rows(Db.RefusedWriteNow, current != null ? current.Id : null)) list.Add(p);
        }
    }
}
