/*
 * Turns per-variant facts (areas per drawing path, build-up stacks, and layer 1's section and plan
 * hatch) into rows for a problem list, with one row per kind of trouble. The exception is the
 * no-build-up case, which gets a row for each drawing. Rows keeps only placed variants, then runs
 * five checks in a fixed order, asking the caller-supplied functions whether a layer has a
 * section, whether it is in the list, what its section hatch is, and whether that hatch was found.
 * Every row and tile carries a door string that SplitDoor parses back. A static, locked set
 * records the section hatches that failed to draw this session, and IsHatchNotFound reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>Build-up trouble for <see cref="ProblemList"/>. A placed variant with no build-up; layer 1 whose section hatch is
    /// its plan hatch; layer 1 with no section hatch; a layer drawn plain in a section (no section hatch, or one AutoCAD on this PC
    /// does not have); and a layer name typed before the Build-Up Materials list existed. Each row's door names the clean-up it
    /// points at.
    /// </summary>
    public static class BuildUpHealth
    {
        /// <summary>
        /// Used as both Producer and Family on every row Row builds.
        /// </summary>
        public const string Producer = "buildups";
        public const string KeyNone = "buildup:none";
        public const string KeyPlan = "buildup:planhatch";
        public const string KeyNoSection1 = "buildup:nosection1";
        public const string KeyNoSection = "buildup:nosection";
        public const string KeyNotInList = "buildup:notinlist";
        // One door per action.
        public const string DoorOpen = "buildup:open:";
        public const string DoorPick = "buildup:pick:";
        public const string DoorShow = "buildup:show:";
        /// <summary>
        /// A door is a prefix plus a variant's Pair: DoorPick + "A7|v" gives "buildup:pick:A7|v",
        /// which SplitDoor reads back as kind "pick", item "A7", variant "v".
        /// </summary>
        public const string DoorMatch = "buildup:match:";

        /// <summary>
        /// Only 1 takes the singular: S(1,"area","areas") is "1 area", S(0,…) is "0 areas", S(3,…)
        /// is "3 areas".
        /// </summary>
        private static string S(int n, string one, string many) { return n + " " + (n == 1 ? one : many); }

        /// <summary>One placed variant, with its areas per drawing path.</summary>
        public sealed class Facts
        {
            public string ItemId = "", VariantKey = "", Name = "";
            /// <summary>
            /// Path keys ignore case, so two spellings of one drawing that differ only in case add
            /// into the same count.
            /// </summary>
            public Dictionary<string, int> AreasByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Rows treats a variant whose areas total zero over all paths as not placed and
            /// reports nothing for it.
            /// </summary>
            public int Areas => AreasByPath.Values.Sum();
            public List<LandscapeSuite.Data.BuildUp> Stacks = new List<LandscapeSuite.Data.BuildUp>();
            /// <summary>
            /// True only when some non-null stack has at least one layer; a list holding only empty
            /// or null stacks counts as no build-up.
            /// </summary>
            public bool HasBuildUp => Stacks != null && Stacks.Any(s => s != null && s.Layers != null && s.Layers.Count > 0);
            public string SectionPattern = "";
            public string PlanPattern = "";
            public string Pair => ItemId + "|" + VariantKey;
        }

        /// <summary>
        /// Passing null for sectionOf and notFound means no layer is ever checked for a hatch
        /// missing on this PC.
        /// </summary>
        public static List<Problem> Rows(IList<Facts> drawn, Func<Data.BuildUpLayer, bool> hasSection, Func<Data.BuildUpLayer, bool> inList)
            { return Rows(drawn, hasSection, inList, null, null); }

        public static List<Problem> Rows(IList<Facts> drawn, Func<Data.BuildUpLayer, bool> hasSection, Func<Data.BuildUpLayer, bool> inList,
                                         Func<Data.BuildUpLayer, string> sectionOf, Func<string, bool> notFound)
        {
            var rows = new List<Problem>();
            if (drawn == null) return rows;
            // Every later check works on this list, so an unplaced variant raises no row of any
            // kind.
            var placed = drawn.Where(v => v != null && v.Areas > 0).ToList();
            var noBands = placed.Where(v => !v.HasBuildUp).ToList();
            // One row per distinct path (ignoring case) on which some no-build-up variant has
            // areas; the path goes into the key so each drawing's row stays separate.
            foreach (var path in noBands.SelectMany(v => v.AreasByPath.Where(kv => kv.Value > 0).Select(kv => kv.Key))
                                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                string p = path;
                var on = noBands.Where(v => v.AreasByPath.TryGetValue(p, out var nn) && nn > 0).ToList();
                int areas = on.Sum(v => v.AreasByPath[p]);
                var r = Row("buildup:none:" + path, "Placed With No Build-Up", S(on.Count, "variant", "variants") + " · " + S(areas, "area", "areas"), "Open Its Build-Up", DoorOpen + on[0].Pair);
                // A row-level door can name only one variant, so with two or more the action is
                // left to each tile.
                if (on.Count > 1) { r.Fix = null; r.FixDoor = null; r.FixWord = null; }
                // Only these rows point at a file; the others keep Locates.Nowhere from Row.
                r.Path = path; r.Locates = Locates.File;
                r.Text = "Placed With No Build-Up — " + S(on.Count, "variant", "variants") + " · " + S(areas, "area", "areas") +
                         " in this drawing have nothing under them yet: no section, no Laid On. Open Its Build-Up writes one on the variant's card.";
                // A variant with 3 areas here that has areas in 2 paths reads "3 areas here · 2
                // drawings in all".
                r.Lines = on.Select(v => new ProblemLine { Text = v.Name, Detail = S(v.AreasByPath[p], "area", "areas") + " here · " + S(v.AreasByPath.Count(kv => kv.Value > 0), "drawing", "drawings") + " in all", Word = "Open Its Build-Up", Door = DoorOpen + v.Pair, Tip = "The variant's Build-Up window" }).ToList();
                rows.Add(r);
            }
            var withBands = placed.Where(v => v.HasBuildUp).ToList();
            // Both hatches must be set and equal after trimming and ignoring case: "ANSI31" and "
            // ansi31 " match. A blank section therefore falls to the next check, not this one.
            var same = withBands.Where(v => !string.IsNullOrWhiteSpace(v.SectionPattern) && !string.IsNullOrWhiteSpace(v.PlanPattern) &&
                        string.Equals(v.SectionPattern.Trim(), v.PlanPattern.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (same.Count > 0)
            {
                // With one variant, What names it and its hatch; otherwise it gives a count, and
                // the row door opens the first variant.
                var r = Row(KeyPlan, "Layer 1 Uses Its Plan Hatch", same.Count == 1 ? same[0].Name + " · " + same[0].SectionPattern : S(same.Count, "variant", "variants"), "Pick a Hatch", DoorPick + same[0].Pair);
                r.Text = "Layer 1 Uses Its Plan Hatch — " + S(same.Count, "variant's", "variants'") + " section shows the piece in its plan pattern; a section cuts through it. Pick a Hatch sets its Section.";
                r.Lines = same.Select(v => new ProblemLine { Text = v.Name, Detail = "Section " + v.SectionPattern + " = its Background Hatch", Word = "Pick a Hatch", Door = DoorPick + v.Pair, Tip = "Pick a Hatch on the variant's Section" }).ToList();
                rows.Add(r);
            }
            var noSection = withBands.Where(v => string.IsNullOrWhiteSpace(v.SectionPattern)).ToList();
            if (noSection.Count > 0)
            {
                var r = Row(KeyNoSection1, "Layer 1 Has No Section Hatch", S(noSection.Count, "variant", "variants"), "Pick a Hatch", DoorPick + noSection[0].Pair);
                r.Text = "Layer 1 Has No Section Hatch — " + S(noSection.Count, "variant", "variants") + " with a build-up draw the piece plain in a section. Pick a Hatch sets its Section.";
                r.Lines = noSection.Select(v => new ProblemLine { Text = v.Name, Detail = "no Section hatch", Word = "Pick a Hatch", Door = DoorPick + v.Pair, Tip = "Pick a Hatch on the variant's Section" }).ToList();
                rows.Add(r);
            }
            var missing = new List<KeyValuePair<Facts, List<string>>>();
            var unfound = new List<ProblemLine>();    // a named hatch not on this PC
            var notFoundOn = new List<string>();      // pair keys the miss rows point their Door at
            // For each variant, plain non-item layers go into names, and any band whose hatch is
            // unknown here goes into unfound. Membranes and null layers are skipped.
            foreach (var v in withBands)
            {
                var names = new List<string>();
                var namedOnce = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // a hatch named twice draws once — one line
                foreach (var s in v.Stacks)
                {
                    if (s == null || s.Layers == null) continue;
                    foreach (var l in s.Layers)
                    {
                        if (l == null || l.IsMembrane) continue;
                        // Layer 1 without a name is shown as "Layer 1", any other as "a layer".
                        string nm = string.IsNullOrWhiteSpace(l.Name) ? (l.IsItem ? "Layer 1" : "a layer") : l.Name.Trim();
                        // Without hasSection, every non-item layer counts as plain. A variant with
                        // two or more stacks prefixes the stack name, e.g. "Path: Sand". The
                        // continue keeps a plain layer from also being tested for an unfound
                        // hatch.
                        if (!l.IsItem && (hasSection == null || !hasSection(l))) { names.Add((v.Stacks.Count > 1 ? s.Name + ": " : "") + nm); continue; }
                        // A section hatch this PC does not have draws as bare as a layer with none.
                        if (notFound == null) continue;
                        string of = null;
                        // Layer 1 takes the variant's section hatch; other bands use sectionOf
                        // when it is given, else their own Pattern. If the read throws, it is
                        // noted, 'of' stays null and the band is skipped.
                        try { of = l.IsItem ? v.SectionPattern : (sectionOf != null ? sectionOf(l) : l.Pattern); } catch (Exception ex) { Fault.Note("BuildUpHealth — a band's section hatch was not read", ex); }
                        // Skips a blank hatch, one that was found, and a name-and-hatch pair
                        // already listed for this variant.
                        if (string.IsNullOrWhiteSpace(of) || !notFound(of.Trim()) || !namedOnce.Add(nm + "|" + of.Trim())) continue;
                        unfound.Add(new ProblemLine { Text = nm, Detail = "its hatch " + of.Trim() + " not found", Word = "Pick a Hatch",
                            Door = (l.IsItem ? DoorPick : DoorShow) + v.Pair,
                            Tip = v.Name + ": AutoCAD on this PC has no hatch pattern " + of.Trim() + ", so LSBUILDUPSECTION drew this band plain. Pick a Hatch gives it one this PC has." });
                        // Keeps variant pairs in first-seen order without repeats. An unfound line
                        // always adds its pair here, so this list is never empty when unfound has
                        // lines.
                        if (!notFoundOn.Contains(v.Pair)) notFoundOn.Add(v.Pair);
                    }
                }
                if (names.Count > 0) missing.Add(new KeyValuePair<Facts, List<string>>(v, names));
            }
            if (missing.Count > 0 || unfound.Count > 0)
            {
                // Variant A with two plain layers and variant B with one unknown hatch give "3
                // layers on 2 variants"; the set counts B once even if it appears in both lists.
                int layers = missing.Sum(p => p.Value.Count) + unfound.Count;
                var on = new HashSet<string>(missing.Select(p => p.Key.Pair), StringComparer.Ordinal);
                on.UnionWith(notFoundOn);
                // Points at the first variant with plain layers if there is one, else the first
                // with an unknown hatch.
                string door = missing.Count > 0 ? missing[0].Key.Pair : notFoundOn[0];
                var r = Row(KeyNoSection, "A Layer With No Section Hatch", S(layers, "layer", "layers") + " on " + S(on.Count, "variant", "variants"), "Show", DoorShow + door);
                r.Text = "A Layer With No Section Hatch — " + S(layers, "layer is", "layers are") + " drawn plain in a section" +
                         (unfound.Count > 0 ? " (" + S(unfound.Count, "names a hatch", "name hatches") + " AutoCAD on this PC does not have)" : "") +
                         ". Show opens the build-up; each tile opens Pick a Hatch.";
                r.Lines = missing.Select(p => new ProblemLine { Text = p.Key.Name, Detail = string.Join(" · ", p.Value.ToArray()), Word = "Show", Door = DoorShow + p.Key.Pair, Tip = "The variant's Build-Up window" }).ToList();
                // The unknown-hatch tiles follow every per-variant tile, each with its own door.
                r.Lines.AddRange(unfound);
                r.StandLines = unfound.Count > 0;   // the name itself is the miss — no hatch under it to draw in a Preview
                rows.Add(r);
            }
            var typed = new List<KeyValuePair<Facts, List<string>>>();
            foreach (var v in withBands)
            {
                var names = new List<string>();
                foreach (var s in v.Stacks)
                {
                    if (s == null || s.Layers == null) continue;
                    foreach (var l in s.Layers)
                    {
                        if (l == null || l.IsItem) continue;   // layer 1 is the piece — no row in the list to not match
                        // Without inList every non-item layer is listed. Membranes are not skipped
                        // here, and a blank name shows as "(no name)".
                        if (inList == null || !inList(l)) names.Add(string.IsNullOrWhiteSpace(l.Name) ? "(no name)" : l.Name);
                    }
                }
                if (names.Count > 0) typed.Add(new KeyValuePair<Facts, List<string>>(v, names));
            }
            if (typed.Count > 0)
            {
                int layers = typed.Sum(p => p.Value.Count);
                var r = Row(KeyNotInList, "A Name Not in the List", S(layers, "layer", "layers") + " typed before the list", "Match to the List", DoorMatch + typed[0].Key.Pair);
                r.Text = "A Name Not in the List — " + S(layers, "layer was", "layers were") + " typed before Edit the Lists ▸ Build-Up Materials existed. Match to the List picks the entry each one is.";
                // Detail drops repeated names, but the count on the row does not: "Sand" in two
                // stacks counts as 2 layers and shows "Sand" once.
                r.Lines = typed.Select(p => new ProblemLine { Text = p.Key.Name, Detail = string.Join(" · ", p.Value.Distinct().ToArray()), Word = "Match to the List", Door = DoorMatch + p.Key.Pair, Tip = "The variant's Build-Up window: pick each layer's material from the list" }).ToList();
                rows.Add(r);
            }
            return rows;
        }

        /// <summary>
        /// Fills the fields all five kinds share; callers then set Text and Lines, and some clear
        /// the fix or set Path and Locates.
        /// </summary>
        private static Problem Row(string key, string subject, string what, string fix, string door)
        {
            return new Problem
            {
                Producer = Producer, Family = Producer, Key = key, Sev = Severity.Decide, Rank = 60, Icon = "≡",
                Subject = subject, What = what, Fix = fix, FixDoor = door, FixWord = fix, Locates = Locates.Nowhere
            };
        }

        /// <summary>Splits a door into its kind and "itemId|variantKey" — false when it is not one of this producer's.</summary>
        public static bool SplitDoor(string door, out string kind, out string itemId, out string variantKey)
        {
            // All three outs are null on every false return.
            kind = itemId = variantKey = null;
            if (string.IsNullOrEmpty(door) || !door.StartsWith("buildup:", StringComparison.Ordinal)) return false;
            string rest = door.Substring("buildup:".Length);
            int c = rest.IndexOf(':');
            // Rejects a door with no second colon and one whose kind is empty, as in "buildup::x".
            if (c <= 0) return false;
            kind = rest.Substring(0, c);
            string pair = rest.Substring(c + 1);
            int b = pair.IndexOf('|');
            itemId = b < 0 ? pair : pair.Substring(0, b);
            variantKey = b < 0 ? "" : pair.Substring(b + 1);
            // "buildup:show:A7" gives kind "show", item "A7" and an empty variant;
            // "buildup:pick:|v" returns false because the item is empty.
            return itemId.Length > 0;
        }

        // ---- The hatches this session could not draw -------------------------------------

        static readonly HashSet<string> _notFound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static string MissKey(string pattern)
        {
            // Trims, then drops a trailing ".pat" of any case, so "Brick.PAT" and "brick" share
            // one entry in the case-insensitive set.
            string k = (pattern ?? "").Trim();
            return k.EndsWith(".pat", StringComparison.OrdinalIgnoreCase) ? k.Substring(0, k.Length - 4) : k;
        }

        /// <summary>Notes a section hatch AutoCAD on this PC could not find this session.</summary>
        public static void HatchNotFound(string pattern)
        {
            var key = MissKey(pattern);
            // A blank pattern is never recorded.
            if (key.Length == 0) return;
            // Every read and write of the set takes the same lock.
            lock (_notFound) _notFound.Add(key);
        }

        /// <summary>A section that drew this session clears any note left against the same name.</summary>
        public static void HatchFound(string pattern)
        {
            var key = MissKey(pattern);
            if (key.Length == 0) return;
            lock (_notFound) _notFound.Remove(key);
        }

        public static bool IsHatchNotFound(string pattern)
        {
            var key = MissKey(pattern);
            // A blank pattern never counts as not found.
            if (key.Length == 0) return false;
            lock (_notFound) return _notFound.Contains(key);
        }

        /// <summary>The note line naming the layer and its missing hatch.</summary>
        public static string NotFoundLine(string layerName, string pattern)
        {
            // ("Sand", "X") gives "Sand's hatch X is not found on this PC — drawn plain."; a blank
            // layer name gives "A layer's hatch …".
            return (string.IsNullOrWhiteSpace(layerName) ? "A layer" : layerName.Trim()) + "'s hatch " + (pattern ?? "").Trim() + " is not found on this PC — drawn plain.";
        }

        /// <summary>The item's name with the variant's category and scale appended.</summary>
        public static string NameOf(string itemName, string variantKey)
        {
            // Only the category and first scale parts of the key are used. An item "Slab" with
            // category C and scale S reads "Slab C · S"; if everything is empty, the result is "a
            // variant".
            CountEngine.SplitVariantKey(variantKey ?? "", out var cat, out var sub, out var sil, out var scl, out var scl2);
            string n = (itemName ?? "").Trim();
            if (!string.IsNullOrEmpty(cat)) n += " " + cat;
            if (!string.IsNullOrEmpty(scl)) n += " · " + scl;
            return n.Length == 0 ? "a variant" : n;
        }
    }
}
