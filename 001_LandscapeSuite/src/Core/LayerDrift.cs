using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // The difference between a layer as a drawing has it and the layer the office standard draws, and the words that say it
    // (LSLAYERFIX). Read from a drawing's own facts (DrawingLayers), judged against the project's standard (StandardLayers).
    // The fix puts back what is out of step and removes what is empty and not in the standard; nothing moves, nothing is billed.
    public static class LayerDrift
    {
        public sealed class Plan
        {
            /// <summary>
            /// One entry per differing property, so a layer out in colour and weight has two
            /// entries here and is one layer in Layers.
            /// </summary>
            public List<LayerDiff> Changes = new List<LayerDiff>();
            public List<string> Remove = new List<string>();
            /// <summary>
            /// Counted case-insensitively, so a layer both put back and listed for removal, or
            /// named twice in different case, counts once.
            /// </summary>
            public int Layers                       // layers named, once
            {
                get
                {
                    var both = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var c in Changes) both.Add(c.Layer);
                    foreach (var r in Remove) both.Add(r);
                    return both.Count;
                }
            }
            public bool Nothing { get { return Changes.Count == 0 && Remove.Count == 0; } }
        }

        // ACI 1..7, the words an office says the Standard's colour in.
        private static readonly string[] Aci = new string[] { "", "red", "yellow", "green", "cyan", "blue", "magenta", "white" };

        /// <summary>
        /// Returns an empty list, never null, when either side is missing; entries come in the
        /// fixed order colour, weight, linetype, plot, description, and State quotes only the
        /// first.
        /// </summary>
        public static List<LayerDiff> Compare(LayerFact d, StandardLayer s)
        {
            List<LayerDiff> list = new List<LayerDiff>();
            if (d == null || s == null) return list;
            string name = d.Name ?? "";
            // A blank strip in the Standard says the office does not fix that property here.
            if (!string.IsNullOrWhiteSpace(s.Color) && !SameColour(d.Color, s.Color))
                list.Add(new LayerDiff { Layer = name, What = "colour", Was = Or(d.Color, "ByBlock"), Becomes = s.Color.Trim() });
            // Both sides go through Hundredths, so "0.35" and "0.350" match, and ByLayer, ByBlock,
            // Default and blank all read as the same non-weight.
            if (!string.IsNullOrWhiteSpace(s.Lineweight) && !SameWeight(d.Weight, s.Lineweight))
                list.Add(new LayerDiff { Layer = name, What = "weight", Was = Or(d.Weight, "Default"), Becomes = WeightWord(s.Lineweight) });
            if (!string.IsNullOrWhiteSpace(s.Linetype) && !string.Equals((d.Linetype ?? "").Trim(), s.Linetype.Trim(), StringComparison.OrdinalIgnoreCase))
                list.Add(new LayerDiff { Layer = name, What = "linetype", Was = Or(d.Linetype, "Continuous"), Becomes = s.Linetype.Trim() });
            // The Look's plot is a definition, not a decision: a look-only layer is not judged on its plot flag at all.
            JudgedLayer judged = s as JudgedLayer;
            // Only a JudgedLayer can be look-only; a plain StandardLayer is always judged on plot
            // and description.
            bool looks = judged != null && judged.LookOnly;
            if (!looks && d.Plot != s.Plot)
                list.Add(new LayerDiff { Layer = name, What = "plot", Was = d.Plot ? "Plot" : "No Plot", Becomes = s.Plot ? "Plot" : "No Plot" });
            // Described gates the check, so a blank description in the Standard is not compared
            // unless Described says it is meant.
            if (!looks && s.Described && !string.Equals((d.Description ?? "").Trim(), s.Description.Trim(), StringComparison.OrdinalIgnoreCase))
                list.Add(new LayerDiff { Layer = name, What = "description", Was = (d.Description ?? "").Trim(), Becomes = s.Description.Trim() });
            return list;
        }

        /// <summary>
        /// A blank value is reported under the fallback word, so "Was" is never empty for colour,
        /// weight or linetype.
        /// </summary>
        private static string Or(string a, string b) { return string.IsNullOrWhiteSpace(a) ? b : a.Trim(); }

        public static bool SameColour(string a, string b)
        {
            // Leading zeros and case are dropped, so "007" matches "7" and "Red" matches "RED"; a
            // lone "0" trims to "" and then matches an empty colour.
            return string.Equals((a ?? "").Trim().TrimStart('0').ToUpperInvariant(), (b ?? "").Trim().TrimStart('0').ToUpperInvariant(), StringComparison.Ordinal);
        }

        // Whole hundredths, as the layer carries them; ByLayer / ByBlock / Default folded together (none of them is a weight).
        public static bool SameWeight(string a, string b) { return Hundredths(a) == Hundredths(b); }

        public static int Hundredths(string w)
        {
            string t = (w ?? "").Trim();
            // -3 is the shared mark for "not a weight", so every non-weight compares equal to
            // every other and never equals a real weight, which is 0 or more.
            if (t.Length == 0 || t.Equals("Default", StringComparison.OrdinalIgnoreCase) || t.StartsWith("By", StringComparison.OrdinalIgnoreCase)) return -3;
            double mm;
            // An unreadable or negative text also becomes -3, and so counts the same as Default.
            return LayerState.TryReadMm(t, out mm) && mm >= 0 ? LayerState.SnapHundredths(mm) : -3;
        }

        private static string WeightWord(string w)
        {
            int h = Hundredths(w);
            // 35 hundredths gives "0.35"; invariant culture keeps the point a point on any
            // machine.
            return h >= 0 ? (h / 100.0).ToString("0.00", CultureInfo.InvariantCulture) : "Default";
        }

        // One named difference for a drawing table row: what it currently draws, and the standard it is judged against.
        public static string State(LayerFact d, StandardLayer s, bool standardExists)
        {
            // With no standard at all the cell stays blank rather than calling every layer out of
            // step.
            if (!standardExists) return "";
            if (s == null) return "Not in the Standard";
            List<LayerDiff> list = Compare(d, s);
            if (list.Count == 0) return "As the Office";
            LayerDiff c = list[0];
            // For example "Colour 1 ≠ the office 3 +1" when the colour and one more property
            // differ.
            string word = char.ToUpperInvariant(c.What[0]) + c.What.Substring(1) + " " + (string.IsNullOrEmpty(c.Was) ? "none" : c.Was) + " ≠ the office " + (string.IsNullOrEmpty(c.Becomes) ? "none" : c.Becomes);
            return list.Count > 1 ? word + " +" + (list.Count - 1) : word;
        }

        // Everything LSLAYERFIX would do to drawings: which layers it puts back and which empty ones it removes. LookOnly
        // standard records (The Look's) are never removed; named layers (a project-code Look, CreateLookLayers) count as
        // in the standard.
        public static Plan PlanFor(DrawingLayers dwg, IList<StandardLayer> standard, ICollection<string> named)
        {
            Plan p = new Plan();
            // Without a standard nothing is put back and nothing is removed, so a project that has
            // none never loses its empty layers.
            if (dwg == null || standard == null || standard.Count == 0) return p;
            Dictionary<string, StandardLayer> by = new Dictionary<string, StandardLayer>(StringComparer.OrdinalIgnoreCase);
            foreach (StandardLayer s in standard)
                if (s != null && !string.IsNullOrEmpty(s.Name) && !by.ContainsKey(s.Name)) by[s.Name] = s;
            HashSet<string> ok = new HashSet<string>(named ?? new string[0], StringComparer.OrdinalIgnoreCase);
            foreach (LayerFact f in dwg.Layers)
            {
                // Xref layers are left alone; they belong to the referenced drawing.
                if (f == null || f.Xref) continue;
                StandardLayer s;
                // A layer in the standard is only ever put back, never removed, however empty it
                // is.
                if (by.TryGetValue(f.Name, out s))
                    p.Changes.AddRange(Compare(f, s));
                else if (f.Empty && f.Name.StartsWith("L-", StringComparison.OrdinalIgnoreCase) && !ok.Contains(f.Name)
                    && !string.Equals(f.Name, dwg.Current, StringComparison.OrdinalIgnoreCase))
                    p.Remove.Add(f.Name);
            }
            return p;
        }

        // One made line per layer a plan would act on (nothing typed, LSLAYERFIX putting each back); removals likewise.
        public static List<string> Lines(Plan p) { return Lines(p, null); }
        // The same, with the family of each judged standard record added to its line (", as The Standard draws Look").
        public static List<string> Lines(Plan p, IList<StandardLayer> standard)
        {
            List<string> l = new List<string>();
            if (p == null) return l;
            Dictionary<string, StandardLayer> by = ByName(standard);
            // Grouped keeps first-seen order, so each layer gets one line in the order Compare
            // produced its changes.
            foreach (List<LayerDiff> rows in Grouped(p.Changes))
            {
                List<string> showed = new List<string>();
                foreach (LayerDiff c in rows) showed.Add(c.What + " " + WasWord(c) + " → " + Show(c.Becomes));
                string from = FromOf(by, rows[0].Layer);
                l.Add(rows[0].Layer + " · " + string.Join(", ", showed.ToArray()) + (from.Length > 0 ? ", as The Standard draws " + from : ""));
            }
            foreach (string r in p.Remove) l.Add(r + " · empty, not in the standard → removed");
            return l;
        }

        // An ACI number in the words an office says it in ("7 (white)"); a name is said as itself.
        public static string ColourWords(string c)
        {
            string t = (c ?? "").Trim();
            int n;
            // Only 1 to 7 get a word; 0, 8 and above, or a true-colour name, are shown as typed.
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1 && n <= 7)
                return n.ToString() + " (" + Aci[n] + ")";
            return t.Length > 0 ? t : "none";
        }

        private static string Show(string s) { return string.IsNullOrEmpty(s) ? "none" : s; }

        // A line's "was", a colour number read in words; shared by Lines and Story.
        private static string WasWord(LayerDiff c)
        {
            switch (c.What)
            {
                case "colour": return ColourWords(c.Was);
                default: return Show(c.Was);
            }
        }

        private static Dictionary<string, StandardLayer> ByName(IList<StandardLayer> standard)
        {
            Dictionary<string, StandardLayer> by = new Dictionary<string, StandardLayer>(StringComparer.OrdinalIgnoreCase);
            if (standard != null) foreach (StandardLayer s in standard)
                    if (s != null && !string.IsNullOrEmpty(s.Name) && !by.ContainsKey(s.Name)) by[s.Name] = s;
            return by;
        }

        // The family a judged standard row came from ("Look"), "" for one typed or read from a drawing.
        private static string FromOf(Dictionary<string, StandardLayer> by, string layer)
        {
            StandardLayer s;
            JudgedLayer j = by.TryGetValue(layer ?? "", out s) ? s as JudgedLayer : null;
            return j != null ? (j.From ?? "").Trim() : "";
        }

        // The possessive a family is quoted in: "Look" → Look's layer, "Ferns" → Ferns' layer; "it" when there is none.
        public static string LayerOf(string from)
        {
            string f = (from ?? "").Trim();
            if (f.Length == 0) return "it";
            // "Ferns" gives "Ferns' layer", and "Look" gives "Look's layer".
            return f + (f.EndsWith("s", StringComparison.OrdinalIgnoreCase) ? "'" : "'s") + " layer";
        }

        private static List<List<LayerDiff>> Grouped(IEnumerable<LayerDiff> changes)
        {
            List<List<LayerDiff>> groups = new List<List<LayerDiff>>();
            Dictionary<string, List<LayerDiff>> at = new Dictionary<string, List<LayerDiff>>(StringComparer.OrdinalIgnoreCase);
            foreach (LayerDiff c in changes ?? new LayerDiff[0])
            {
                if (c == null) continue;
                List<LayerDiff> g;
                // Groups are keyed case-insensitively, so "L-PLNT" and "l-plnt" share one line
                // under the first spelling seen.
                if (!at.TryGetValue(c.Layer ?? "", out g)) { g = new List<LayerDiff>(); at[c.Layer ?? ""] = g; groups.Add(g); }
                g.Add(c);
            }
            return groups;
        }

        // A line's "draws X" half: what it draws now, in the words the Look is quoted in.
        private static string DrawsWas(LayerDiff c)
        {
            switch (c.What)
            {
                case "colour": return "in colour " + ColourWords(c.Was);
                case "weight": return AtWeight(c.Was);
                case "linetype": return "in " + Show(c.Was);
                case "plot": return c.Was == "Plot" ? "with plot on" : "with plot off";
                default: return "described \"" + c.Was + "\""; // description
            }
        }

        private static string DrawsBecomes(LayerDiff c)
        {
            switch (c.What)
            {
                case "colour": return "in " + Show(c.Becomes);
                case "weight": return AtWeight(c.Becomes);
                case "linetype": return "in " + Show(c.Becomes);
                case "plot": return c.Becomes == "Plot" ? "with plot on" : "with plot off";
                default: return "described \"" + c.Becomes + "\"";
            }
        }

        private static string AtWeight(string w)
        {
            int h = Hundredths(w);
            return h >= 0 ? "at " + (h / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " mm" : "at the Default weight";
        }

        // A done line's "back to X", reading the weight as a weight.
        private static string BackTo(LayerDiff c)
        {
            switch (c.What)
            {
                case "weight":
                    { int h = Hundredths(c.Becomes); if (h >= 0) return (h / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " mm"; return "the Default weight"; }
                // The full text is left out so a long description does not fill the done line.
                case "description": return "its description"; // never recite the whole documentation back in a done line
            }
            return Show(c.Becomes);
        }

        // The Look's one line: colour · linetype · weight.
        public static string LookWords(StandardLayer s)
        {
            if (s == null) return "";
            string c = (s.Color ?? "").Trim(), l = (s.Linetype ?? "").Trim();
            int h = Hundredths(s.Lineweight);
            return (c.Length == 0 ? "ByLayer" : c) + " · " + (l.Length == 0 ? "Continuous" : l) + " · " + (h < 0 ? "Default" : (h / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " mm");
        }

        private static string Names(IList<string> names, int most)
        {
            string[] show = names.Take(most).ToArray();
            // Three of five names reads "A, B, C + 2 more".
            return string.Join(", ", show) + (names.Count > most ? " + " + (names.Count - most) + " more" : "");
        }

        private static string N(int n, string one, string many) { return n.ToString() + " " + (n == 1 ? one : many); }

        // The one line a problem row states and the status line shows: "2 layers drawn otherwise than the office standard ·
        // 1 empty layer not in it: L-NOTE".
        public static string Summary(Plan p, IList<StandardLayer> standard, string standardWords)
        {
            if (p == null || p.Nothing) return "";
            string to = string.IsNullOrWhiteSpace(standardWords) ? "the office standard" : standardWords.Trim();
            Dictionary<string, StandardLayer> by = ByName(standard);
            List<List<LayerDiff>> groups = Grouped(p.Changes);
            string drift = null, rm = null;
            // A single layer is spelled out property by property; two or more are only counted so
            // the line stays short.
            if (groups.Count == 1)
            {
                List<LayerDiff> g = groups[0];
                drift = g[0].Layer + " draws " + string.Join(", ", g.Select(DrawsWas).ToArray()) + "; " + to + " draws " + LayerOf(FromOf(by, g[0].Layer)) + " " + string.Join(", ", g.Select(DrawsBecomes).ToArray());
            }
            else if (groups.Count > 1) drift = N(groups.Count, "layer", "layers") + " drawn otherwise than " + to;
            // After a drift part the standard is already named, so the removal half says "it"
            // instead of repeating it.
            if (p.Remove.Count > 0) rm = N(p.Remove.Count, "empty layer", "empty layers") + " not in " + (drift == null ? to : "it") + ": " + Names(p.Remove, 3);
            return drift != null ? (rm != null ? drift + " · " + rm : drift) : rm;
        }

        // The drawing's whole promise for the fix (problem Text and the tooltip): where to look it up, and that nothing is undone.
        public static string Story(Plan p, IList<StandardLayer> standard, string standardWords)
        {
            if (p == null || p.Nothing) return "";
            string to = string.IsNullOrWhiteSpace(standardWords) ? "the office standard" : standardWords.Trim();
            Dictionary<string, StandardLayer> by = ByName(standard);
            List<List<LayerDiff>> groups = Grouped(p.Changes);
            List<string> words = new List<string>();
            if (groups.Count > 0)
            {
                List<string> d = new List<string>();
                foreach (List<LayerDiff> g in groups)
                    d.Add(g[0].Layer + " " + string.Join(", ", g.Select(c => c.What + " " + WasWord(c) + ", the standard " + Show(c.Becomes)).ToArray())
                        + (FromOf(by, g[0].Layer).Length > 0 ? " (" + LayerOf(FromOf(by, g[0].Layer)) + ": " + LookWords(by[g[0].Layer]) + ")" : ""));
                words.Add(N(groups.Count, "layer", "layers") + " drawn otherwise than " + to + ": " + string.Join("; ", d.ToArray()) + ".");
            }
            if (p.Remove.Count > 0) words.Add(N(p.Remove.Count, "empty layer", "empty layers") + " not in " + to + ": " + Names(p.Remove, 6) + ".");
            string fix = groups.Count > 0 && p.Remove.Count > 0 ? "Bring to Standard puts the layer records back and removes the empty ones"
                : groups.Count > 0 ? "Bring to Standard puts the layer " + (groups.Count == 1 ? "record" : "records") + " back"
                : "Bring to Standard removes " + (p.Remove.Count == 1 ? "it" : "them");
            words.Add(fix + " — nothing moves, nothing is counted again; one Ctrl+Z (LSLAYERFIX).");
            return string.Join(" ", words.ToArray());
        }

        // A fix command's made line: what was done, then whether words and marks were put back.
        public static string HealedWords(string done, bool wordsPutBack)
        {
            List<string> l = new List<string>();
            if (!string.IsNullOrWhiteSpace(done)) l.Add(done.Trim());
            if (wordsPutBack) l.Add("words and marks put back");
            return string.Join("; ", l.ToArray());
        }

        // A bring-all command's made line: what was done (or that the layers were not judged), the things moved off layer 0,
        // then any further words; "nothing to change" when there is nothing to say.
        public static string BringAllWords(string done, int moved, string words, bool judged)
        {
            List<string> l = new List<string>();
            if (!judged) l.Add("layers not judged, no office standard yet");
            else if (!string.IsNullOrWhiteSpace(done)) l.Add(done.Trim());
            if (moved > 0) l.Add(N(moved, "thing", "things") + " moved off layer 0");
            if (!string.IsNullOrWhiteSpace(words)) l.Add(words.Trim());
            // With no judgement, no move and no words, the line still says something rather than
            // nothing.
            return l.Count > 0 ? string.Join("; ", l.ToArray()) : "nothing to change";
        }

        // A made line for what was done: "L-PLNT put back to 3, 0.35 mm; 2 empty layers removed (L-NOTE, L-SHEET)".
        // Empty when nothing was done.
        public static string Done(IEnumerable<LayerDiff> changed, IList<string> removed)
        {
            List<string> words = new List<string>();
            List<List<LayerDiff>> groups = Grouped(changed);
            if (groups.Count == 1)
                words.Add(groups[0][0].Layer + " put back to " + string.Join(", ", groups[0].Select(BackTo).ToArray()));
            else if (groups.Count > 1)
                words.Add(groups.Count + " layers put back (" + Names(groups.Select(g => g[0].Layer).ToList(), 3) + ")");
            if (removed != null && removed.Count > 0)
                words.Add(N(removed.Count, "empty layer", "empty layers") + " removed (" + Names(removed, 3) + ")");
            return string.Join("; ", words.ToArray());
        }
    }
}
