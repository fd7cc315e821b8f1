using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.Codes
{
    /// <summary>
    /// The Health rows for codes that moved after an issue: an edit that changes a
    /// Drawing File Code while the sheets already sent show the old one would
    /// otherwise be a change nobody is told about. The rows only inform; the
    /// subject names the finding, never what to do about it.
    /// </summary>
    public static class CodeMoveHealth
    {
        public const string Producer = "codemoves";
        public const string KeyHead = "codemove:";
        public const string Subject = "Codes That Moved After an Issue";

        /// <summary>The rows for the moved codes — one per new code; repeats and muted keys are skipped.</summary>
        public static List<Problem> Rows(IEnumerable<string> lines, Func<string, bool> muted = null)
        {
            var rows = new List<Problem>();
            if (lines == null) return rows;
            var news = new HashSet<string>(StringComparer.Ordinal);
            foreach (var l in lines)
            {
                string n = (l ?? "").Trim();
                // Blank entries and repeated codes are dropped; the comparison is ordinal, so case
                // matters.
                if (n.Length == 0 || !news.Add(n)) continue;
                string k = KeyHead + n;
                // The mute test takes the full key, "codemove:" plus the code, the same string the
                // row carries as its Key.
                if (muted != null && muted(k)) continue;
                rows.Add(new Problem
                {
                    Producer = Producer, Key = k, Family = "paper", Kind = "codemove",
                    Sev = Severity.Know, Rank = 48, Icon = "ℹ", Subject = Subject, What = n,
                    Text = n + ": the sheets already sent show the old code; the next issue carries the new one.",
                    Locates = Locates.Nowhere, DataOnly = true
                });
            }
            return rows;
        }
    }
}
