using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// What a drawing is tagged in — the library tree (domain) its Drawings card files it under,
    /// so a Softscape drawing's Tag All tags the plants and leaves the paving to its own plan —
    /// and the words Tag All uses for the kinds of things it counts. A kind of thing is keyed
    /// "domain|shape", the shape being block, area, run or hedge.
    /// </summary>
    public static class TagKind
    {
        /// <summary>The key one kind of thing is counted under.</summary>
        public static string Key(string domain, string shape)
        {
            return (domain ?? "") + "|" + (shape ?? "");
        }

        static void Split(string key, out string domain, out string shape)
        {
            string k = key ?? "";
            int bar = k.IndexOf('|');
            domain = bar < 0 ? k : k.Substring(0, bar);
            shape = bar < 0 ? "" : k.Substring(bar + 1);
        }

        /// <summary>Whether a drawing of this kind tags a thing of this domain: everything where the
        /// drawing has no kind; a thing of no known domain as unknownTakes says.</summary>
        public static bool Takes(string kind, string domain, bool unknownTakes)
        {
            if (string.IsNullOrEmpty(kind)) return true;
            if (string.IsNullOrEmpty(domain)) return unknownTakes;
            return string.Equals(kind, domain, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A path → kind reader over the project's drawings, read once: the domain of each
        /// drawing's category; null for a drawing with none (it tags everything).</summary>
        public static Func<string, string> Reader()
        {
            var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string pid = Db.CurrentProjectId();
            if (!string.IsNullOrEmpty(pid))
                foreach (var d in Db.GetProjectDrawings(pid) ?? new List<ProjectDrawing>())
                {
                    if (d == null || string.IsNullOrEmpty(d.Path)) continue;
                    string k = Domain.FromRoot(d.Category);
                    if (k != null) byPath[Full(d.Path)] = k;
                }
            return path =>
            {
                if (string.IsNullOrEmpty(path)) return null;
                string k;
                return byPath.TryGetValue(Full(path), out k) ? k : null;
            };
        }

        static string Full(string path)
        {
            try { return System.IO.Path.GetFullPath(path); } catch { return path; }
        }

        /// <summary>What the drawing at this path is tagged in; null where it has no kind.</summary>
        public static string OfDrawing(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            return Reader()(path);
        }

        #region Words

        static string Pl(int n, string one, string many) { return n + " " + (n == 1 ? one : many); }

        /// <summary>n things of one kind, in words: "3 plants", "2 planting areas", "1 hedge".</summary>
        public static string Things(string key, int n)
        {
            string dom, shape;
            Split(key, out dom, out shape);
            switch (shape)
            {
                case "block":
                    switch (dom)
                    {
                        case "soft": return Pl(n, "plant", "plants");
                        case "hard": return Pl(n, "hard landscape piece", "hard landscape pieces");
                        case "furn": return Pl(n, "piece of furniture", "pieces of furniture");
                        case "light": return Pl(n, "fitting", "fittings");
                        case "site": return Pl(n, "site element", "site elements");
                        default: return Pl(n, "block", "blocks");
                    }
                case "area":
                    switch (dom)
                    {
                        case "soft": return Pl(n, "planting area", "planting areas");
                        case "hard": return Pl(n, "paved area", "paved areas");
                        default: return Pl(n, "hatch", "hatches");
                    }
                case "run": return Pl(n, "run", "runs");
                case "hedge": return Pl(n, "hedge", "hedges");
                default:
                    string w = DomainWord(dom);
                    return w.Length == 0 ? Pl(n, "thing", "things") : n + " " + w + (n == 1 ? " thing" : " things");
            }
        }

        // A domain as a drawing's card names it.
        static string DomainWord(string domain)
        {
            switch (domain ?? "")
            {
                case "soft": return "Softscape";
                case "hard": return "Hardscape";
                case "light": return "Lighting";
                case "furn": return "Furniture";
                case "site": return "Site Elements";
                default: return "";
            }
        }

        /// <summary>Words joined as a sentence lists them: "a", "a and b", "a, b and c".</summary>
        public static string ListWords(IList<string> parts)
        {
            var p = (parts ?? new List<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
            if (p.Count == 0) return "";
            if (p.Count == 1) return p[0];
            return string.Join(", ", p.Take(p.Count - 1)) + " and " + p[p.Count - 1];
        }

        // Every kind counted, in a steady order (by domain, then shape), as words.
        static List<string> Parts(IDictionary<string, int> counts, out int total)
        {
            total = 0;
            var parts = new List<string>();
            if (counts == null) return parts;
            string[] shapes = { "block", "area", "run", "hedge", "" };
            foreach (var kv in counts.Where(kv => kv.Value > 0)
                         .OrderBy(kv => { string d, s; Split(kv.Key, out d, out s); return d; }, StringComparer.Ordinal)
                         .ThenBy(kv => { string d, s; Split(kv.Key, out d, out s); int i = Array.IndexOf(shapes, s); return i < 0 ? shapes.Length : i; }))
            {
                parts.Add(Things(kv.Key, kv.Value));
                total += kv.Value;
            }
            return parts;
        }

        /// <summary>Tag All's question over everything without a tag; null when there is nothing.</summary>
        public static string AskAll(IDictionary<string, int> all, double perItem)
        {
            int total;
            var parts = Parts(all, out total);
            if (total <= 0) return null;
            return "Tag All will tag " + ListWords(parts) + " that " + (total == 1 ? "has" : "have")
                + " no tag. It takes " + TagRuns.AboutTime(total, perItem) + "; one Ctrl+Z takes it all back.";
        }

        /// <summary>Tag All's question over this drawing's own kind, naming what it leaves.</summary>
        public static string AskOnly(string domain, int blocks, int hatches, IDictionary<string, int> others, double perItem, int runs, int hedges)
        {
            var parts = new List<string>();
            if (blocks > 0) parts.Add(Things(Key(domain, "block"), blocks));
            if (hatches > 0) parts.Add(Things(Key(domain, "area"), hatches));
            if (runs > 0) parts.Add(Things(Key("", "run"), runs));
            if (hedges > 0) parts.Add(Things(Key(domain, "hedge"), hedges));
            int total = Math.Max(0, blocks) + Math.Max(0, hatches) + Math.Max(0, runs) + Math.Max(0, hedges);
            string left = LeftLine(others);
            string head = total <= 0
                ? "Nothing of this " + DrawingWord(domain) + " drawing's is without a tag."
                : "Tag All will tag the " + ListWords(parts) + " of this " + DrawingWord(domain) + " drawing that "
                  + (total == 1 ? "has" : "have") + " no tag. It takes " + TagRuns.AboutTime(total, perItem) + "; one Ctrl+Z takes it all back.";
            return left == null ? head : head + " " + left;
        }

        static string DrawingWord(string domain)
        {
            string w = DomainWord(domain);
            return w.Length == 0 ? "" : w;
        }

        /// <summary>What a kind-only run leaves untagged, as one sentence; null when nothing.</summary>
        public static string LeftLine(IDictionary<string, int> others)
        {
            int total;
            var parts = Parts(others, out total);
            if (total <= 0) return null;
            return "Left for their own drawings: " + ListWords(parts) + ".";
        }

        /// <summary>A drawing's untagged things that are not its kind, as the health note says them;
        /// null when there are none.</summary>
        public static string OffLine(IDictionary<string, int> kinds)
        {
            int total;
            var parts = Parts(kinds, out total);
            if (total <= 0) return null;
            return ListWords(parts) + " without a tag " + (total == 1 ? "belongs" : "belong") + " to another drawing's kind; Show lights "
                + (total == 1 ? "it" : "them") + " where " + (total == 1 ? "it stands" : "they stand") + ".";
        }

        /// <summary>The run's label for a kind.</summary>
        public static string RunLabel(string kind)
        {
            string w = DomainWord(kind);
            return w.Length == 0 ? "Tag All" : "Tag All · " + w;
        }

        /// <summary>The button that keeps to the drawing's kind.</summary>
        public static string OnlyWord(string domain)
        {
            string w = DomainWord(domain);
            return w.Length == 0 ? "This Kind Only" : w + " Only";
        }

        /// <summary>The Go button: how many it tags.</summary>
        public static string GoWord(int n)
        {
            return n > 0 ? "Tag " + n : "Tag";
        }

        #endregion
    }
}
