using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// What a laid area stands on: one of its variant's build-ups, kept on the area as an id
    /// and a name. The id is matched first, then the name, so a renamed build-up keeps its
    /// areas and a re-made one is found by its name; an area whose build-up is gone stands on
    /// the variant's first until another is picked.
    /// </summary>
    public static class LaidOnRule
    {
        /// <summary>The longest string one XData value carries.</summary>
        private const int Piece = 250;

        /// <summary>The Laid On row is shown only where there is a choice: two build-ups or
        /// more.</summary>
        public static bool RowShown(IList<BuildUp> stacks)
        {
            return stacks != null && stacks.Count(s => s != null) >= 2;
        }

        /// <summary>The build-up the area stands on: by id, else by name (case and outer spaces
        /// aside), else the first. Null when there is none.</summary>
        public static BuildUp Pick(IList<BuildUp> stacks, string id, string name)
        {
            if (stacks == null) return null;
            var list = stacks.Where(s => s != null).ToList();
            if (list.Count == 0) return null;
            if (!string.IsNullOrEmpty(id))
            {
                var byId = list.FirstOrDefault(s => string.Equals(s.Id ?? "", id, StringComparison.Ordinal));
                if (byId != null) return byId;
            }
            return Named(list, name) ?? list[0];
        }

        /// <summary>Whether the area names a build-up the variant no longer has.</summary>
        public static bool Lost(IList<BuildUp> stacks, string id, string name)
        {
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrEmpty(id)) return false;
            var list = (stacks ?? new List<BuildUp>()).Where(s => s != null).ToList();
            if (!string.IsNullOrEmpty(id) && list.Any(s => string.Equals(s.Id ?? "", id, StringComparison.Ordinal))) return false;
            return Named(list, name) == null;
        }

        /// <summary>The name to write onto the area, or null when it already carries it.</summary>
        public static string ToWrite(string picked, string carried)
        {
            string p = (picked ?? "").Trim();
            if (p.Length == 0) return null;
            return string.Equals(p, (carried ?? "").Trim(), StringComparison.OrdinalIgnoreCase) ? null : p;
        }

        /// <summary>The id and the name as XData strings: the id first, then the name in
        /// pieces short enough for one value each.</summary>
        public static List<string> Encode(string id, string name)
        {
            var list = new List<string> { id ?? "" };
            string n = name ?? "";
            if (n.Length == 0) { list.Add(""); return list; }
            for (int i = 0; i < n.Length; i += Piece) list.Add(n.Substring(i, Math.Min(Piece, n.Length - i)));
            return list;
        }

        /// <summary>The id and the name back from the strings Encode wrote; two empty strings
        /// from none.</summary>
        public static KeyValuePair<string, string> Decode(IList<string> strings)
        {
            if (strings == null || strings.Count == 0) return new KeyValuePair<string, string>("", "");
            return new KeyValuePair<string, string>(strings[0] ?? "", string.Concat(strings.Skip(1).Select(s => s ?? "")));
        }

        private static BuildUp Named(IList<BuildUp> list, string name)
        {
            string n = (name ?? "").Trim();
            if (n.Length == 0) return null;
            return list.FirstOrDefault(s => string.Equals((s.Name ?? "").Trim(), n, StringComparison.OrdinalIgnoreCase));
        }
    }
}
