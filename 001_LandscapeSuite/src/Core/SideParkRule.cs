using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// When the side drawings held open may be let go: only once no
    /// command is in progress.
    /// </summary>
    public static class SideParkRule
    {
        /// <summary>The let-go test: the command-active state reads 0 and
        /// every command in progress is blank.</summary>
        public static bool MayLetGo(IEnumerable<string> commandsInProgress,
            int? cmdActive)
        {
            // A null state (not known) never equals 0, so it never lets go.
            if (cmdActive != 0) return false;
            // An unknown list of commands also holds the drawings.
            if (commandsInProgress == null) return false;
            foreach (var c in commandsInProgress)
            {
                // Null and whitespace-only names count as no command.
                if (!String.IsNullOrEmpty((c ?? "").Trim())) return false;
            }
            return true;
        }

        /// <summary>The note for one release, worded with what was let
        /// go.</summary>
        public static string LetGoLine(IList<string> what)
        {
            int n = what == null ? 0 : what.Count;
            return "SidePark: let go " + n + (n == 1 ? " side drawing"
                : " side drawings")
                + (n > 0 ? " (" + string.Join("; ",
                    new List<string>(what).ToArray()) + ")" : "")
                + " after the command ended";
        }
    }
}
