using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.SiteUse
{
    // How one kind word relates to another, whatever case it is written in.
    public static class UsageKinds
    {
        public const string Sep = " · ";

        // The sort word after a known head word: "Road · kerb" gives "kerb". A word with no
        //   separator, or no known head word, is returned whole.
        public static string SortOf(string word)
        {
            var s = (word ?? "").Trim();
            // Only the middle dot splits the word. A dot at index 0, or none at all, returns the
            // word whole.
            var cut = s.IndexOf('·');
            if (cut <= 0) return s;
            var head = s.Substring(0, cut).Trim();
            var tail = s.Substring(cut + 1).Trim();
            // The tail is returned only when the head normalises to something non-empty and the
            // tail itself is not empty.
            return tail.Length == 0 || HardKind.Norm(head).Length == 0 ? s : tail;
        }

        // Whether an offered entry belongs under a kind: the same word, or the same sort word,
        //   case ignored.
        public static bool Matches(string offered, string kind)
        {
            var a = (offered ?? "").Trim();
            var b = (kind ?? "").Trim();
            if (a.Length == 0 || b.Length == 0) return false;
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            var x = SortOf(a);
            var y = SortOf(b);
            // Two words whose sort words are both empty never match.
            return x.Length > 0 && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }
        // Two offered lists as sets: the same entries in any order read as unchanged, trimmed,
        //   blanks dropped and case ignored.
        public static bool Same(IEnumerable<string> a, IEnumerable<string> b)
        {
            Func<IEnumerable<string>, HashSet<string>> key = l => new HashSet<string>(
                (l ?? Enumerable.Empty<string>()).Select(x => (x ?? "").Trim()).Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            return key(a).SetEquals(key(b));
        }

        /// <summary>
        /// Maps a name to its old offered list, with entries joined by "|".
        /// </summary>
        public static readonly Dictionary<string, string> BeforeQ3 = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"Ramp","Paving"},{"Primary Route Steps","Steps"},{"Secondary Steps","Steps"},{"Seating Steps","Steps"},{"Feature Steps","Steps"},
            {"Road Edge","Kerb"},{"Drop Crossing","Kerb"},{"Vehicle Crossover","Kerb"},{"Bus Boarding Kerb","Kerb"},{"Cycle Track Edge","Kerb"},{"Car Park Edge","Kerb"},
            {"Planting Edge","Kerb|Edging"},{"Mowing Edge","Edging"},{"Path Edge","Edging"},{"Tree Pit Surround","Edging"},{"Play Surface Edge","Edging"},
            {"Seat Wall","Coping|Cladding"},{"Planter Wall","Coping|Cladding"},{"Retaining Wall","Coping|Cladding"},{"Water Edge","Coping|Cladding"},
            {"Parapet / Guarding","Coping"},{"Feature Wall","Cladding"},{"Boundary Wall","Cladding"}};

        public static List<string> Updated(string pool, string name, IEnumerable<string> offered)
        {
            if (pool != "hs" || string.IsNullOrEmpty(name)) return null;
            // Only entries still offered exactly as before, compared as sets, are eligible for
            // replacement.
            string was; if (!BeforeQ3.TryGetValue(name, out was) || !Same(offered, was.Split('|'))) return null;
            var shipped = UsageSeed.All().FirstOrDefault(u => u.Pool == pool && u.Name == name);
            // Returns null when nothing needs replacing, including when the seed already matches.
            // Otherwise it returns a copy of the seed's list.
            return shipped == null || Same(shipped.OfferedTo, offered) ? null : new List<string>(shipped.OfferedTo);
        }
    }

    // One move from one usage to another, held to a kind when one is named.
    public sealed class UsageMove
    {
        public string From = "";
        public string To = "";
        public string Kind = "";
        public UsageMove() { }
        public UsageMove(string from, string to, string kind = "")
        { From = from ?? ""; To = to ?? ""; Kind = kind ?? ""; }
        /// <summary>
        /// An empty Kind fits every kind.
        /// </summary>
        public bool Fits(string kind) { return Kind.Length == 0 || UsageKinds.Matches(Kind, kind ?? ""); }
    }
}
