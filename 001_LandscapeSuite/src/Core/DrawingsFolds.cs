using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core {
    /// <summary>
    /// The Drawings list's folds — which sections and categories stand shut, and which rows have
    /// been looked at — with the settings keys they are stored under per machine.
    /// </summary>
    public static class DrawingsFolds {
        /// <summary>The settings key for a machine's folded sections.</summary>
        public static string FoldKey(string machine)    { return "seat_dwgfold."    + (string.IsNullOrWhiteSpace(machine) ? "seat" : machine.Trim()); }

        /// <summary>The settings key for a machine's looked-at rows.</summary>
        public static string SeenKey(string machine)    { return "seat_dwglook."    + (string.IsNullOrWhiteSpace(machine) ? "seat" : machine.Trim()); }

        public static string Id(string section, string category = null) {
            // An empty category gives the section's own id; otherwise the id is
            // "section/category", such as "work/Planting".
            return string.IsNullOrEmpty(category) ? section : section + "/" + category;
        }

        public static string SectionOf(DwgGroup g) {
            switch (g) {
                case DwgGroup.WorkFiles: return Work;
                case DwgGroup.NeedsALook: return Look;
                default: return Sheet;
            }
        }

        public static HashSet<string> Parse(string stored) {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ids are stored one per line; a trailing carriage return or blank line is trimmed
            // away on reading.
            foreach (string raw in (stored ?? "").Split('\n')) {
                string k = raw.Trim();
                if (k.Length > 0) set.Add(k);
            }
            return set;
        }

        public static string Write(IEnumerable<string> ids) {
            // Blank ids are dropped, and ids differing only in case are written once, sorted, so
            // the stored text stays the same for the same set.
            var list = (ids ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join("\n", list.ToArray());
        }

        /// <summary>Does this headline stand shut — never while a search is live.</summary>
        public static bool Shut(ISet<string> folded, string id, string find) {
            // The folded set is kept untouched during a search, so the folds come back once the
            // find is cleared.
            if (!string.IsNullOrWhiteSpace(find)) return false;          // a live search shows every match
            return folded != null && folded.Contains(id);
        }

        /// <summary>The category of a row that has none.</summary>
        public const string NoCategory = "No Category";

        /// <summary>One word per section.</summary>
        public const string Look = "look", Work = "work", Sheet = "sheet";

        /// <summary>
        /// The rows per category, the categories named in <paramref name="order"/> first, the
        /// remaining ones alphabetical after them, and <see cref="NoCategory"/> last.
        /// </summary>
        public static List<KeyValuePair<string, List<T>>> ByCategory<T>(
                IEnumerable<T> rows, Func<T, string> categoryOf,
                IList<string> order) {
            Dictionary<string, List<T>> byCat = new Dictionary<string, List<T>>(StringComparer.OrdinalIgnoreCase);
            List<string> seen = new List<string>();
            foreach (T r in rows ?? new T[0]) {
                string c = categoryOf == null ? null : categoryOf(r);
                // A blank or missing category, or a missing category function, puts the row under
                // No Category.
                c = string.IsNullOrWhiteSpace(c) ? NoCategory : c.Trim();
                List<T> bucket;
                // Categories that differ only in case share one bucket, named by the first
                // spelling seen.
                if (!byCat.TryGetValue(c, out bucket)) { byCat[c] = bucket = new List<T>(); seen.Add(c); }
                bucket.Add(r);
            }
            Dictionary<string, int> rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (order != null) for (int i = 0; i < order.Count; i++)
                if (!string.IsNullOrWhiteSpace(order[i]) && !rank.ContainsKey(order[i].Trim())) rank[order[i].Trim()] = i;
            // Categories named in the order come first in that order, the rest follow
            // alphabetically, and No Category is always last, even when the order names it.
            return seen.OrderBy(c => string.Equals(c, NoCategory, StringComparison.OrdinalIgnoreCase) ? 2 : (rank.ContainsKey(c) ? 0 : 1))
                       .ThenBy(c => rank.ContainsKey(c) ? rank[c] : int.MaxValue)
                       .ThenBy(c => c, StringComparer.OrdinalIgnoreCase)
                       .Select(c => new KeyValuePair<string, List<T>>(c, byCat[c]))
                       .ToList();
        }

        /// <summary>A row's name for the Looked register: its path, and the state it was read in.</summary>
        public static string LookRowKey(string path, DwgState state) {
            // The state is part of the key, so a row read in one state counts as unread again once
            // its state changes. The path is compared ignoring case and outer spaces.
            return (path ?? "").Trim().ToUpperInvariant() + "|" + state.ToString();
        }

        /// <summary>
        /// Whether anything in <paramref name="showingNow"/> was not in <paramref name="shownBefore"/>;
        /// with no earlier set, anything showing counts.
        /// </summary>
        public static bool LookOpensItself(ISet<string> shownBefore, IEnumerable<string> showingNow) {
            if (showingNow == null) return false;
            foreach (string p in showingNow)
                if (shownBefore == null || !shownBefore.Contains(p)) return true;
            return false;
        }
    }
}
