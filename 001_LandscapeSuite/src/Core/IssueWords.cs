using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    // The words around an issue, kept as one piece apart from the ribbon so they can be tested
    // without AutoCAD (UiKit, and with it the ribbon, needs the WPF assemblies).
    //
    // NumberFit is because the name strip sits in a column a few characters wide. The number is
    // what it says mostly at its END — the discipline and the count live there — so when it won't
    // fit it keeps that end and says so, rather than cutting off the part that distinguishes it.
    public static class IssueWords
    {
        /// <summary>
        /// The width callers pass to NumberFit for the name strip; NumberFit itself never reads it.
        /// </summary>
        public const int NumberFits = 18;

        // A sheet number, fitted to the width the name strip has. The whole number is what the
        // issue record and the tooltip carry, so nothing is lost by showing less of it here.
        public static string NumberFit(string number, int max)
        {
            string n = (number ?? "").Trim();
            // Below four there would be too little left after the mark for the end of the number
            // to mean anything.
            if (max < 4) max = 4;                       // too narrow to be worth cutting at all
            if (n.Length <= max) return n;

            // One character goes to the leading "…", so a result is never longer than max.
            int keep = max - 1;                          // leave room for the mark
            string tail = n.Substring(n.Length - keep);

            // Prefer to start the shown part at a separator, so it doesn't open mid-word. Only if
            // there is one reasonably close to the front — otherwise cutting it looks clumsy.
            int cut = -1;
            // Only the first half of the tail is searched, and the last separator there wins, so
            // at least half the kept text survives. For "L-201-DET-EDGES" with max 8 the tail
            // "-DETAIL" style cut gives "…EDGES" from "DET-EDGES".
            for (int i = 0; i < tail.Length / 2; i++)
                if (tail[i] == '-' || tail[i] == '_' || tail[i] == '.' || tail[i] == ' ') cut = i;
            // A separator as the tail's last character is not cut at, so the result is never the
            // mark alone.
            if (cut >= 0 && cut + 1 < tail.Length) tail = tail.Substring(cut + 1);

            return "…" + tail;
        }

        // What plain words here say about the files these sheets show before the issue goes.
        //
        // Empty when there is nothing of it — the wording is only added to when it is true.
        //
        // Takes plain names so the wording can be tested without AutoCAD in hand. `ours` are the
        // files these sheets show — they are saved and closed before the record is made.
        // `theirs` are other offices' files on the drawings — only the version each one points
        // at is recorded. The two are said as different things, because they are.
        public static string ShownLine(IEnumerable<string> ours, IEnumerable<string> theirs)
        {
            List<string> a = Distinct(ours), b = Distinct(theirs);
            // Nothing to say gives an empty string, not a sentence with empty lists.
            if (a.Count == 0 && b.Count == 0) return "";
            var parts = new List<string>();
            if (a.Count > 0) parts.Add("Before it goes: the work "
                                       + (a.Count == 1 ? "file" : "files") + " these sheets show ("
                                       + string.Join(", ", a.ToArray()) + ") "
                                       + (a.Count == 1 ? "is" : "are")
                                       + " saved and closed, and each one's version is recorded");
            // When our files were named first, this clause continues that sentence instead of
            // opening its own.
            if (b.Count > 0) parts.Add((a.Count > 0 ? "other offices' " : "Before it goes: other offices' ")
                                       + (b.Count == 1 ? "file" : "files") + " ("
                                       + string.Join(", ", b.ToArray()) + ") "
                                       + (b.Count == 1 ? "has its" : "have their")
                                       + " version recorded only, never written");
            return string.Join(" · ", parts.ToArray()) + ".";
        }

        // Each file once — a file pointed at from two sheets still IS one file.
        static List<string> Distinct(IEnumerable<string> names)
        {
            // Names are compared ignoring case, so "Site.dwg" and "SITE.DWG" count once; the first
            // spelling seen is the one kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            if (names == null) return list;
            foreach (string n in names)
            {
                string t = (n ?? "").Trim();
                if (t.Length > 0 && seen.Add(t)) list.Add(t);
            }
            return list;
        }
    }
}
