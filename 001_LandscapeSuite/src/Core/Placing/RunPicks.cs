/*
 * Supplies the numbers and wording behind picking pieces of a run. The four pick modes are the
 * constants 0 to 3, and Labels returns one caption per mode in that order. EveryNthIndices chooses
 * positions in a run and EveryNthKept filters them. Rhythm writes an "nth|n|item|size" string that
 * RhythmWords reads back for display, and Foot phrases the outcome of a change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core.Placing
{
    public static class RunPicks
    {
        /// <summary>
        /// These values match the positions of the captions in the array Labels returns, and Foot
        /// treats 2, EveryNth, specially.
        /// </summary>
        public const int ThisOne = 0;
        public const int Selected = 1;
        public const int EveryNth = 2;
        public const int AllOfType = 3;

        // Zero-based indices of every nth piece of a run; none when n is below 2.
        public static List<int> EveryNthIndices(int count, int n)
        {
            var picks = new List<int>();
            if (n < 2 || count <= 0)
                return picks;
            for (int i = 0; i < count; i++)
            {
                // Counting is one-based, so with count 7 and n 3 the picks are indices 2 and 5,
                // which are the 3rd and 6th pieces.
                if ((i + 1) % n == 0)
                    picks.Add(i);
            }
            return picks;
        }

        public static List<int> EveryNthKept(int count, int n, Func<int, bool> keep)
        {
            var picks = new List<int>();
            // n is raised to at least 2 here, so a caller's 0 or 1 still picks every 2nd piece. A
            // null keep keeps every pick.
            foreach (int i in EveryNthIndices(count, Math.Max(2, n)))
            {
                if (keep == null || keep(i))
                    picks.Add(i);
            }
            return picks;
        }

        public static string Ordinal(int n)
        {
            int lastTwo = n % 100;
            // 11, 12 and 13 take "th" before the last digit is checked: 12 gives 12th, 22 gives
            // 22nd and 113 gives 113th.
            string suffix = lastTwo >= 11 && lastTwo <= 13 ? "th"
                : n % 10 == 1 ? "st"
                : n % 10 == 2 ? "nd"
                : n % 10 == 3 ? "rd"
                : "th";
            return n.ToString(CultureInfo.InvariantCulture) + suffix;
        }

        public static string[] Labels(int selected, int runCount, int n, int allOfType)
        {
            int every = Math.Max(2, n);
            return new[]
            {
                "This One · 1",
                "What You Selected · " + Math.Max(0, selected).ToString(),
                runCount > 1
                    ? "Every " + Ordinal(every) + " of Its Run · " + EveryNthIndices(runCount, every).Count.ToString()
                    : "Every Nth: Not in a Run",
                "All of This Type · " + Math.Max(0, allOfType).ToString(),
            };
        }

        public static string Rhythm(int n, string toItemId, string toSize)
        {
            return "nth|" + Math.Max(2, n).ToString(CultureInfo.InvariantCulture) + "|" + toItemId + "|" + toSize;
        }

        public static string RhythmWords(string rhythm, string toName)
        {
            string[] parts = (rhythm ?? "").Split('|');
            int n;
            // The string needs at least three fields, with "nth" first and an integer second;
            // anything else, null included, reads as "None".
            if (parts.Length < 3 || parts[0] != "nth"
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return "None";
            return "Every " + Ordinal(n) + " is " + (string.IsNullOrWhiteSpace(toName) ? "B" : toName.Trim());
        }

        public static string Foot(int which, int count, string fromName, string toName, int n)
        {
            string to = (toName ?? "").Trim();
            string text = count.ToString() + " " + (fromName ?? "").Trim() + (count == 1 ? " becomes " : " become ") + to;
            // 2 is the EveryNth mode, the only mode whose change also sets the run's rhythm.
            if (which == 2)
                text = text + "; the run's Rhythm becomes Every " + Ordinal(Math.Max(2, n)) + " is " + to;
            return text + ".";
        }
    }
}
