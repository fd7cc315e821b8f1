using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    // ALLAVIA-098 — the part-by-part review the operator sees before a template
    // is taken in: one card per part, each with a chip against today's
    // standard and any faults found in it.
    public static class TemplateIntake
    {
        public const string Layers = "Layers";
        public const string Ink = "The CTB";
        public const string Looks = "Looks (Layer States)";
        public const string Words = "Text and Dimension Styles";
        public const string Scales = "The Scale List";

        // One part per thing the template carries. looksToday names the
        // layer states known today — bare, or under their "LS …" name. A
        // part that could not be read is flagged Not Read by name, on the
        // card, and nothing of it is kept.
        public static System.Collections.Generic.List<IntakePart> Parts(
            TemplateRead t, System.Collections.Generic.IList<LandscapeSuite.Data.StandardLayer> today,
            string ctbToday, System.Collections.Generic.IEnumerable<string> looksToday,
            System.Collections.Generic.IList<string> layerFaults,
            System.Collections.Generic.IList<string> scalesToday = null)
        {
            var parts = new System.Collections.Generic.List<IntakePart>();
            today = today ?? new System.Collections.Generic.List<LandscapeSuite.Data.StandardLayer>();
            // A duplicate name in today's list, counting blank names as one empty name, throws
            // here rather than being merged.
            var byName = today.ToDictionary(s => s.Name ?? "", StringComparer.OrdinalIgnoreCase);

            int differed = 0, fresh = 0, missing = 0;
            foreach (var l in t.Layers)
            {
                LandscapeSuite.Data.StandardLayer s;
                // A template layer not in today's standard counts as fresh and is not compared
                // further.
                if (!byName.TryGetValue(l.Name ?? "", out s)) { fresh++; continue; }
                if (!Same(s.Color, l.Color) || !Same(s.Linetype, l.Linetype)
                    || !Same(s.Lineweight, l.Lineweight) || s.Plot != l.Plot) differed++;
            }
            // Today's layers absent from the template are counted as well, so a trimmed template
            // does not read as the same.
            missing = today.Count(s => !t.Layers.Any(l => string.Equals(l.Name, s.Name, StringComparison.OrdinalIgnoreCase)));
            var lay = new IntakePart { Name = Layers, Count = t.Layers.Count };
            // With no standard loaded nothing can differ, so every layer reads New. Example: 2
            // fresh, 1 changed and 3 missing give "6 Differ".
            lay.Chip = today.Count == 0 ? "New" : (differed + fresh + missing) == 0 ? "Same as Today"
                     : (differed + fresh + missing) + " Differ";
            lay.Words = t.Layers.Count + " layers"
                + (today.Count == 0 ? "" : " · " + fresh + " new · " + differed + " changed · " + missing + " no longer in it");
            if (layerFaults != null) lay.Faults.AddRange(layerFaults);
            parts.Add(lay);

            var ctbs = t.Ctbs;
            var ink = new IntakePart { Name = Ink, Count = ctbs.Count };
            // Only the first CTB named counts as the template's own; each page setup is then
            // measured against it.
            string first = ctbs.FirstOrDefault() ?? "";
            ink.Chip = first.Length == 0 ? "None Named" : Same(first, ctbToday) ? "Same as Today" : "New";
            ink.Words = first.Length == 0 ? "no page setup names a CTB"
                : first + " (named by " + t.PageSetups.Count(p => Same(p.Value, first)) + " of " + t.PageSetups.Count + " page setups)";
            // A page setup on a monochrome CTB, or on one other than the
            // first, is flagged here, not at the next drawing.
            foreach (var ps in t.PageSetups)
            {
                // A page setup naming no CTB raises no fault.
                if (ps.Value.Trim().Length == 0) continue;
                // A setup on the first CTB is still flagged when that CTB is monochrome.
                if (ps.Value.IndexOf("monochrome", StringComparison.OrdinalIgnoreCase) >= 0 || !Same(ps.Value, first))
                    ink.Faults.Add("The page setup " + ps.Key + " is on " + ps.Value + ".");
            }
            parts.Add(ink);

            var known = new HashSet<string>(looksToday ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var looks = new IntakePart { Name = Looks, Count = t.LayerStates.Count };
            // A state counts as known under its bare name or with "LS " taken off, so "LS
            // Planting" matches a known "Planting".
            int fresh2 = t.LayerStates.Count(s => !known.Contains(s) && !known.Contains(StripLs(s)));
            looks.Chip = t.LayerStates.Count == 0 ? "None" : fresh2 == 0 ? "Same as Today" : fresh2 + " New";
            // The card lists at most six names and marks the rest with an ellipsis.
            looks.Words = t.LayerStates.Count == 0 ? "no layer states" : string.Join(" · ", t.LayerStates.Take(6).ToArray()) + (t.LayerStates.Count > 6 ? " …" : "");
            parts.Add(looks);

            var words = new IntakePart { Name = Words, Count = t.TextStyles.Count + t.DimStyles.Count };
            // Only the text styles the mapping returns are counted as on the ladder; dimension
            // styles are counted but never mapped.
            var ladder = AnnoStandard.MapOfficeNames(t.TextStyles.Select(s => new KeyValuePair<string, double>(s.Name, s.Height)));
            words.Chip = words.Count == 0 ? "None" : ladder.Count + " on the Ladder";
            words.Words = t.TextStyles.Count + " text styles, " + t.DimStyles.Count + " dimension styles"
                + (ladder.Count == 0 ? "" : " · " + string.Join(" · ", ladder.Select(kv => kv.Value + " → " + kv.Key).ToArray()));
            // A style on txt.shx is named here, not at the first text that
            // draws in it.
            foreach (var s in t.TextStyles)
                if ((s.Font ?? "").EndsWith("txt.shx", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s.Font, "txt", StringComparison.OrdinalIgnoreCase))
                    words.Faults.Add("The style " + s.Name + " is on txt.shx: left out.");
            parts.Add(words);

            // A list never loaded is left out of the compare — otherwise the
            // first scan looks like a list of edits, when nothing has been reviewed.
            var keptScales = scalesToday ?? new System.Collections.Generic.List<string>();
            // Scales are counted both ways: three in the template that today lacks, plus one that
            // today has and the template lacks, give 4.
            int changedScales = t.Scales.Count(s => !keptScales.Any(k => Same(k, s)))
                              + keptScales.Count(k => !t.Scales.Any(s => Same(k, s)));
            var scales = new IntakePart { Name = Scales, Count = t.Scales.Count,
                Chip = t.Scales.Count == 0 ? "None" : keptScales.Count == 0 ? "New"
                    : changedScales == 0 ? "Same as Today" : changedScales + " Differ" };
            scales.Words = t.Scales.Count == 0 ? "no scales"
                : string.Join(" · ", t.Scales.Take(8).ToArray()) + (t.Scales.Count > 8 ? " …" : "");
            parts.Add(scales);

            // Unread parts come last, after the five read ones, each with its own fault so it
            // cannot pass unnoticed.
            foreach (var u in t.Unread)
                parts.Add(new IntakePart { Name = u, Chip = "Not Read",
                    Words = "this part could not be read; nothing of it is kept",
                    Faults = { "Not read: " + u + "." } });
            return parts;
        }

        // One saved layer state read into a look: a group whose layers the
        // state all hides is Hidden, any other group is Shown. Which group a
        // layer belongs to is handed in; a layer with no group is left out.
        public static SheetLook LookFromState(string name, System.Collections.Generic.IEnumerable<string> layers,
            System.Collections.Generic.IEnumerable<string> hidden, Func<string, string> groupOf)
        {
            var look = new SheetLook { Name = (name ?? "").Trim() };
            var hide = new HashSet<string>(hidden ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Group names are matched exactly, while hidden layer names are matched without regard
            // to case.
            var by = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var layer in layers ?? Enumerable.Empty<string>())
            {
                // A group lookup that throws is treated like a layer with no group, so one bad
                // layer cannot stop the whole read.
                string g = null; try { g = groupOf == null ? null : groupOf(layer); } catch { g = null; }
                if (g == null) continue;
                List<string> under;
                if (!by.TryGetValue(g, out under)) by[g] = under = new List<string>();
                under.Add(layer);
            }
            foreach (var g in SheetLooks.Groups)
            {
                List<string> under;
                // A group with no layers in this state is Shown, never Hidden, so a state says
                // nothing about groups it does not cover.
                look.States[g] = by.TryGetValue(g, out under) && under.Count > 0 && under.All(hide.Contains)
                    ? 'H' : 'S';
            }
            return look;
        }

        // One layer read as a Sheet Layer group — the book's Sheet group
        // reads as "Tables and Markers", any other book group stands as it
        // is, and the layer's domain tag is handed on with it.
        public static string LookGroupOf(string layer, bool plot)
        {
            var book = StandardBook.GroupOf(layer, null, null);
            // Only the Sheet group is renamed; every other book group passes through unchanged.
            string g = book == "Sheet" ? "Tables and Markers" : book == "Theirs" ? "Theirs" : book;
            string tag = "";
            // A tag lookup that throws leaves the tag empty rather than failing the group.
            try { tag = LayerState.TagDomainOf(layer) ?? ""; } catch { tag = ""; }
            return SheetLooks.GroupOf(layer, g, tag, plot);
        }

        // A layer state's name without its "LS " prefix.
        private static string StripLs(string s)
        {
            string t = (s ?? "").Trim();
            // Only the first "LS " is removed, so "LS LS Base" becomes "LS Base".
            return t.StartsWith("LS ", StringComparison.OrdinalIgnoreCase) ? t.Substring(3) : t;
        }

        private static bool Same(string a, string b) { return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }
    }
}
