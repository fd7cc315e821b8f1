using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// What <c>LS_ASSIGN</c> says and decides. It is kept apart from the command so
    /// that it can be tested without AutoCAD. It decides how many things each choice
    /// changes and builds the hatch memory keys. It also writes every string that
    /// the user reads.
    /// </summary>
    public static class AssignRules
    {
        /// <summary>
        /// The scope numbers are shared with the command's choices. ChangeScopeAt, Count and the
        /// hint switches test against them, so their values must not change.
        /// </summary>
        public const int OnlyThis = 0;
        public const int AllOfName = 1;
        /// <summary>Only what was picked — blocks and hatches both.</summary>
        public const int Selection = 2;
        /// <summary>Every n-th piece of a run, counted from its start.</summary>
        public const int EveryNth = 3;
        /// <summary>Every piece sized like the one picked.</summary>
        public const int EverySize = 4;

        /// <summary>
        /// How far off the middle a base point must land, as a fraction of the block's
        /// size, before the window says so.
        /// </summary>
        public const double OffMiddleSays = 0.05;

        public const string ForgetHint =
            "Ticked, this project no longer remembers it and Health stops asking about it in " +
            "the other drawings. Left off, it is still remembered.";

        /// <summary>Said where an array is picked.</summary>
        public const string ArrayWords =
            "An array is named, never counted: Explode it, or draw it with Place Along Path, " +
            "then assign.";

        /// <summary>Said where a plain block holding other things is picked.</summary>
        public const string NestedWords =
            "What is inside a plain block is never counted: Explode it first, then assign what " +
            "was inside.";

        /// <summary>Said where an xref is picked</summary>
        public const string XrefWords =
            "An xref is another file: what is inside it is never assigned here.";

        /// <summary>A pick that is half the suite's and half other things.</summary>
        public const string MixedWords =
            "Pick the suite's own things or blocks it does not know, not both in one act.";
        public const string SeveralItemsWords =
            "These are several of the suite's items: pick one item's at a time to change them.";

        /// <summary>Said where nothing picked can be assigned.</summary>
        public const string NothingWords = "Nothing picked can be assigned.";

        /// <summary>The label of the choice that changes every piece of one size in the drawing.</summary>
        public static string EverySizeLabel(string sizeWords, int count)
        {
            // A negative count is shown as 0.
            return "Every " + (string.IsNullOrEmpty(sizeWords) ? "One of This Size" : sizeWords) + " in This Drawing · " + Math.Max(0, count);
        }

        /// <summary>What <i>Every</i> of a size will change, said before it does.</summary>
        public static string EverySizeHint(string sizeWords, int count, int selection)
        {
            // The "more than you picked" clause appears only when something was picked and the
            // drawing holds more. For example, count 12 with selection 5 says "7 more".
            int more = Math.Max(0, count - selection);
            return "Every " + (string.IsNullOrEmpty(sizeWords) ? "piece of this size" : sizeWords)
                   + " in this drawing (" + count + ")" + (more > 0 && selection > 0 ? ", " + more + " more than you picked" : "") + ". Kept: where each stands, its turn, its layer, its set-out number, its tag (re-homed). One Ctrl+Z.";
        }

        public static string[] ScopeLabels(int allOfName, int selection)
        {
            return new string[]
            {
                "Only This One · 1",
                "All of This Name · " + allOfName,
                "My Selection · " + selection
            };
        }

        /// <summary>
        /// The choices that <b>Change To…</b> offers: what you picked, or every one of the item in
        /// the drawing.
        /// </summary>
        public static string[] ChangeScopeLabels(string item, int allOfName, int selection)
        {
            return new string[]
            {
                "What You Picked · " + Math.Max(0, selection),
                "Every " + (string.IsNullOrEmpty(item) ? "One of It" : item) + " in This Drawing · " + Math.Max(0, allOfName)
            };
        }

        /// <summary>Maps the <b>Change To…</b> choice's index to a scope, and back.</summary>
        public static int ChangeScopeAt(int index) { return index == 1 ? AllOfName : Selection; }
        public static int ChangeScopeIndex(int pick) { return pick == AllOfName ? 1 : 0; }

        /// <summary>Said where nothing of the item is picked.</summary>
        public static string NothingPickedWords(string item)
        {
            return "Nothing of " + (string.IsNullOrEmpty(item) ? "it" : item)
                   + " is picked in the drawing: pick some there first, or change every one.";
        }

        /// <summary>What the <b>Change To…</b> choice means, said where it is made.</summary>
        public static string ChangeScopeHint(int pick, string item, int allOfName, int selection)
        {
            string it = string.IsNullOrEmpty(item) ? "of it" : item;
            if (pick == AllOfName)
                return "Every " + it + " in this drawing (" + Math.Max(0, allOfName) + ")."
                       + " Kept: where each stands, its turn, its layer, its tag. One Ctrl+Z.";
            // With nothing picked, the hint says to pick some first instead of describing an empty
            // change.
            if (selection < 1) return NothingPickedWords(item);
            int rest = Math.Max(0, allOfName - selection);
            return "The " + selection + " you picked." + (rest > 0 ? " The other " + rest
                + " in this drawing " + (rest == 1 ? "stays as it is." : "stay as they are.") : "")
                + " One Ctrl+Z.";
        }

        /// <summary>
        /// The end of the <i>Every n-th</i> label: the ordinal's suffix and the count.
        /// </summary>
        public static string EveryNthAfter(int n, int count)
        {
            // Every n-th starts at 2, since every 1st would be all of them. Only the last two
            // characters of the ordinal are kept as the suffix, because the label writes the
            // number itself.
            string ordinal = RunPicks.Ordinal(Math.Max(2, n));
            return ordinal.Substring(ordinal.Length - 2) + " of Its Run · " + Math.Max(0, count);
        }

        public static string EveryNthLabel(int n, int count)
        {
            return "Every "
                   + Math.Max(2, n).ToString(CultureInfo.InvariantCulture) + EveryNthAfter(n, count);
        }

        /// <summary>
        /// What <i>Every n-th</i> will change, said before it does. It names every <i>n</i>-th piece
        /// of the picked piece's run, counted from that run's start.
        /// </summary>
        public static string EveryNthHint(int n, int count, int runCount, string name)
        {
            // The same floor of 2 is used as in the label, so the hint and the label always name
            // the same n.
            string ordinal = RunPicks.Ordinal(Math.Max(2, n));
            return "Every " + ordinal + " piece of its run of " + runCount + ", counted from the run's start: "
                   + count + " " + (string.IsNullOrEmpty(name) ? "pieces" : name)
                   + ". The others stay as they are; the run's Rhythm becomes Every "
                   + ordinal + ", so a Re-Lay keeps them.";
        }

        /// <summary>How many blocks the choice changes.</summary>
        public static int Count(int pick, int allOfName, int selection)
        {
            switch (pick)
            {
                // An unknown scope, including EveryNth and EverySize, falls to the selection
                // count.
                case OnlyThis: return 1;
                case AllOfName: return allOfName;
                case Selection: return selection;
                default: return selection;
            }
        }

        public static string ScopeHint(int pick, string name, int allOfName, int selection,
                                       bool hatch)
        {
            string what = string.IsNullOrEmpty(name) ? (hatch ? "this hatch" : "this block") : name;
            switch (pick)
            {
                case OnlyThis:
                    return "Exactly the one you picked. Nothing is inferred.";
                case AllOfName:
                    if (!hatch)
                        return "Every " + what + " in this drawing (" + allOfName + "). The project"
                               + " remembers what " + what + " means; its other drawings get a Health row.";
                    // For hatches, "All of This Name" means every hatch with the same key:
                    // pattern, scale, angle, layer and colour.
                    return "Every area in this drawing hatched the same way (" + allOfName + "): same"
                           + " pattern, scale, angle, layer and colour. The project remembers hatches"
                           + " drawn this way; its other drawings get a Health row.";
                default:
                    // If the selection is larger than the name count, rest is clamped at 0 and the
                    // sentence about the others is dropped.
                    int rest = Math.Max(0, allOfName - selection);
                    return "The " + selection + " you picked."
                           + (rest > 0
                               ? " The other " + rest + " " + (hatch ? "like " + (selection == 1 ? "it" : "them") : what) + " in this drawing "
                                 + (rest == 1 ? "stays as it is." : "stay as they are.")
                               : "");
            }
        }

        /// <summary>Whether the name becomes the project's memory: only for a foreign block assigned by name.</summary>
        public static bool Remembers(int pick, bool foreignBlock)
        {
            // The project remembers a name only when a foreign block is assigned across the whole
            // drawing. Single picks and selections never teach the project a name.
            return foreignBlock && pick == AllOfName;
        }

        /// <summary>
        /// What a name already on the project means, said where the choice is made. Null where
        /// the name means nothing yet. Where <paramref name="pickedItem"/> is another item, it
        /// says that the name keeps meaning the old one.
        /// </summary>
        public static string NameMeans(string name, string meansItem, string pickedItem)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(meansItem)) return null;
            // The match is case-insensitive, so item ids that differ only in case count as the
            // same item.
            if (!string.IsNullOrEmpty(pickedItem)
                && !string.Equals(meansItem, pickedItem, StringComparison.OrdinalIgnoreCase))
                return name + " already means " + meansItem + " on this project: these become "
                       + pickedItem + ", and " + name + " keeps meaning " + meansItem + ".";
            return name + " already means " + meansItem + " on this project.";
        }

        /// <summary>
        /// How far off the middle of its bounds a block's base point sits, as a fraction of the
        /// bounds' larger side: 0 is dead in the middle.
        /// </summary>
        public static double OffMiddle(double baseX, double baseY,
                                       double minX, double minY, double maxX, double maxY)
        {
            // The larger side is the measure. For example, bounds 10 by 4 with the base 1 unit off
            // the centre gives 0.1, which is over OffMiddleSays.
            double span = Math.Max(maxX - minX, maxY - minY);
            // Zero or inverted bounds give 0, so a point block never reports itself as off-middle
            // and there is no division by zero.
            if (span <= 1e-12) return 0.0;
            double cx = (minX + maxX) / 2.0, cy = (minY + maxY) / 2.0;
            return Math.Sqrt((baseX - cx) * (baseX - cx) + (baseY - cy) * (baseY - cy)) / span;
        }

        /// <summary>True where the base point is far enough off the middle that the window says so.</summary>
        public static bool SaysMiddle(double offMiddle) { return offMiddle > OffMiddleSays; }

        /// <summary>
        /// The rule that pieces are sized and redrawn about their middle, written for this block.
        /// <paramref name="name"/> is the block's own word.
        /// </summary>
        public static string MiddleWords(string name)
        {
            return "sized and redrawn about the middle of each " + (string.IsNullOrEmpty(name) ? "block" : name)
                   + ", not its base point";
        }

        /// <summary>
        /// The user's own block, with its diameter in metres where the drawing gives a size.
        /// </summary>
        public static string TheirsWords(double widthDrawingUnits, double metersPerUnit)
        {
            // Without a width or a unit scale, no diameter is shown. For example, width 1200 at
            // 0.001 m per unit gives "Ø 1.20 m".
            if (widthDrawingUnits <= 0.0 || metersPerUnit <= 0.0) return "his block";
            return "his block, Ø " + (widthDrawingUnits * metersPerUnit).ToString("0.00", CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// The key of a hatch: its pattern, scale, angle, layer and colour. The pattern and layer
        /// are upper-cased, the scale has six significant figures, and the angle is given in
        /// degrees in [0, 360) to two decimals. The angle comes in radians.
        /// </summary>
        public static string HatchKey(string pattern, double scale, double angleRadians, string layer,
                                      string colour)
        {
            double deg = angleRadians * 180.0 / Math.PI;
            // The two-step modulo maps negative angles into [0, 360). For example, -π/2 gives -90,
            // which becomes 270.
            deg = (deg % 360.0 + 360.0) % 360.0;
            return (pattern ?? "").Trim().ToUpperInvariant() + "|"
                   + scale.ToString("G6", CultureInfo.InvariantCulture) + "|"
                   + Math.Round(deg, 2).ToString("0.##", CultureInfo.InvariantCulture) + "|"
                   + (layer ?? "").Trim().ToUpperInvariant() + "|"
                   + (colour ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// The key under which an assigned hatch is remembered: its pattern, scale, angle and layer,
        /// without its colour. The angle is reduced the same way as in <see cref="HatchKey"/>.
        /// </summary>
        public static string RememberHatchKey(string pattern, double scale, double angleRadians, string layer)
        {
            double deg = angleRadians * 180.0 / Math.PI;
            deg = (deg % 360.0 + 360.0) % 360.0;
            // A tiny negative angle wraps to just under 360. Rounding would then print 360, making
            // a key different from 0 for the same hatch.
            if (Math.Round(deg, 2) >= 360.0) deg = 0.0; // -1e-14° rounds to 360.00: the same hatch, not a third one
            // The colour is left out, so hatches that differ only in colour share one remembered
            // key. HatchKeyWords expects exactly these four parts.
            return (pattern ?? "").Trim().ToUpperInvariant() + "|"
                   + scale.ToString("G6", CultureInfo.InvariantCulture) + "|"
                   + Math.Round(deg, 2).ToString("0.##", CultureInfo.InvariantCulture) + "|"
                   + (layer ?? "").Trim().ToUpperInvariant();
        }


        /// <summary>A remembered hatch key, said: pattern · scale · angle · layer.</summary>
        public static string HatchKeyWords(string key)
        {
            string[] w = (key ?? "").Split('|');
            // Anything that is not a four-part key is shown as it is, so a colour-bearing HatchKey
            // is not split.
            if (w.Length != 4) return key ?? "";
            return w[0] + " · " + w[1] + " · " + w[2] + "° · " + w[3];
        }

        /// <summary>
        /// Whether a hatch choice keys the project's memory: only a choice that takes every one
        /// of them.
        /// </summary>
        public static bool RemembersHatch(int pick)
        {
            return pick == AllOfName;
        }

        /// <summary>What the Health memory's hatch row counts.</summary>
        public static string HatchRowWhat(int n, string item)
        {
            return n + (n == 1 ? " hatch" : " hatches") + " like the one you assigned, not yet "
                   + (item ?? "the item");
        }

        /// <summary>The Health row for plain hatches that the project remembers as an item.</summary>
        public static string HatchRowText(int n, string key, string item, string files)
        {
            string drawn = HatchKeyWords(key);
            return "Hatches drawn " + drawn + " are " + item + " on this project (assigned in another drawing), and "
                   + n + (n == 1 ? " hatch" : " hatches") + " like the one you assigned in " + files
                   + (n == 1 ? " is" : " are") + " still plain: " + (n == 1 ? "it counts" : "they count")
                   + " as nothing. Assign opens the window on them with " + item
                   + " picked — one Ctrl+Z, never saved for you.";
        }

        /// <summary>
        /// The value under which a foreign block's item is remembered: the item, and its variant
        /// after a tab where there is one.
        /// </summary>
        public static string RememberedValue(string itemId, string variantKey)
        {
            if (string.IsNullOrEmpty(itemId)) return null;
            // A tab separates the item from its variant. SplitRemembered relies on the first tab,
            // so the item id must not itself hold a tab.
            if (!string.IsNullOrEmpty(variantKey)) return itemId + "\t" + variantKey;
            return itemId;
        }

        /// <summary>Undoes <see cref="RememberedValue"/>: no variant where none was given.</summary>
        public static void SplitRemembered(string value, out string itemId, out string variantKey)
        {
            itemId = null;
            variantKey = "";
            if (string.IsNullOrEmpty(value)) return;
            int at = value.IndexOf('\t');
            if (at < 0) { itemId = value; return; }
            itemId = value.Substring(0, at);
            variantKey = value.Substring(at + 1);
            // A value starting with a tab yields no item but keeps its variant.
            if (itemId.Length == 0) itemId = null;
        }


        /// <summary>
        /// Whether two variant keys are the same size: the same item and the same fourth part of
        /// the key, compared case-insensitively.
        /// </summary>
        public static bool SameSize(string placedKey, string sizeKey)
        {
            // Only the item part and the fourth part are compared. The second and third parts of
            // the variant key do not matter for size.
            string pi, ps, pk, pc; CountEngine.SplitVariantKey(placedKey ?? "", out pi, out ps, out pk, out pc);
            string si, ss, sk, sc; CountEngine.SplitVariantKey(sizeKey ?? "", out si, out ss, out sk, out sc);
            if (!string.Equals((pi ?? "").Trim(), (si ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals((pc ?? "").Trim(), (sc ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// What is kept, named for what the symbol is: a light's mark or a furniture size's block.
        /// <paramref name="size"/> and <paramref name="code"/> may be empty.
        /// </summary>
        public static string KeptAsWords(string domain, string code, string size)
        {
            if (domain == "light") return string.IsNullOrEmpty(code) ? "its mark" : code + "'s mark";
            if (domain == "furn") return string.IsNullOrEmpty(size) ? "its block" : "the " + size + " size's block";
            return "its symbol";
        }

        public sealed class PickPart
        {
            public bool Ours;
            public bool Hatch;
            public int Count;
            public string What;

            public string Act { get { return Ours ? "Change To" : "Assign To"; } }
            public string Words {
                get {
                    return Count + " " + (!string.IsNullOrEmpty(What) ? What : (Hatch ? (Count == 1 ? "hatch" : "hatches")
                                               : (Count == 1 ? "block" : "blocks")))
                           + (Ours ? " of the suite's" : " of yours");
                }
            }
        }

        /// <summary>
        /// A mixed pick's parts that are not empty, in a fixed order: the suite's blocks, the suite's
        /// hatches, then the user's blocks and the user's hatches.
        /// </summary>
        public static List<PickPart> Ordered(IEnumerable<PickPart> parts)
        {
            var list = new List<PickPart>();
            // Null entries and parts with no count are dropped before sorting.
            foreach (PickPart p in parts ?? new PickPart[0]) if (p != null && p.Count > 0) list.Add(p);
            // The weight is 0 for the suite's blocks, 1 for the suite's hatches, 2 for the user's
            // blocks and 3 for the user's hatches. List.Sort is not stable, so parts of equal
            // weight may come out in any order.
            list.Sort((a, b) => ((a.Ours ? 0 : 2) + (a.Hatch ? 1 : 0))
                               .CompareTo((b.Ours ? 0 : 2) + (b.Hatch ? 1 : 0)));
            return list;
        }
        public static string PartsWords(IList<PickPart> parts)
        {
            // An empty pick gives an empty string, so acts[0] below is never reached with an empty
            // list.
            if (parts == null || parts.Count == 0) return "";
            var w = new List<string>(); foreach (PickPart p in parts) w.Add(p.Words);
            // The parts are joined as "A, B and C". A single part is used on its own.
            string page = w.Count == 1 ? w[0] : string.Join(", ", w.GetRange(0, w.Count - 1)) + " and " + w[w.Count - 1];
            // Distinct acts are kept in first-seen order. The wording assumes that Ordered ran
            // first, so that Change To comes before Assign To.
            var acts = new List<string>(); foreach (PickPart p in parts) if (!acts.Contains(p.Act)) acts.Add(p.Act);
            return page + " picked: " + (acts.Count > 1
                       ? "Change To for the suite's first, then Assign To for yours"
                       : acts[0]) + ", each in its own window. Cancel on one skips it;"
                       + " together they are one Ctrl+Z.";
        }
        public static string PartSkippedWords(PickPart part, bool more, bool anyDone)
        {
            return (part != null ? part.Act + " — " + part.Words : "That part") + " skipped (Cancel); "
                   + (more ? "the next comes now."
                             : anyDone ? "the rest stand, one Ctrl+Z takes them back."
                                       : "nothing changed.");
        }

        /// <summary>Said where the button pressed does not fit what was picked, offering the other one.</summary>
        public static string WrongDoorWords(bool pressedChange, int n, string what, bool hatch)
        {
            string it = n + " " + (!string.IsNullOrEmpty(what) ? what
                              : (hatch ? (n == 1 ? "hatch" : "hatches") : (n == 1 ? "block" : "blocks")));
            string them = n == 1 ? "is" : "are";
            return pressedChange
                ? "The " + it + " " + them + " not the suite's: Change To… changes the suite's own;"
                  + " Assign To… gives them an item. Assign To now?"
                : "The " + it + " " + them + " the suite's own: Assign To… is for blocks and hatches"
                  + " it does not know; Change To… changes them to another item. Change To now?";
        }


        public static string ChangedWords(int n, string item, string detail, bool glow)
        {
            return n + " changed to " + item + (string.IsNullOrEmpty(detail) ? "" : "; " + detail)
                   + " · one Ctrl+Z" + (glow ? " · Esc clears the glow" : "");
        }

        /// <summary>What <b>Change In All</b> reports.</summary>
        public static string AllChangedWords(int n)
        {
            return n + " changed in all · one Ctrl+Z takes them all back · Esc clears the glow";
        }
        public static string ForgetWords(string what, string item)
        {
            return "Also Forget That " + what + " Means " + (string.IsNullOrEmpty(item) ? "Its Item" : item);
        }
        public static string NestedLeftWords(int blocks, int inside, string names)
        {
            string inner = inside > 0
                ? " holding " + inside + " of the suite's placed thing" + (inside == 1 ? "" : "s") + " inside"
                  + (string.IsNullOrEmpty(names) ? "" : " (" + names + ")")
                : " holding the suite's placed things inside";
            // The nested-block sentence repeats NestedWords, so the two should be kept in step.
            return blocks + inner + ": What is inside a plain block is never counted:"
                   + " Explode it first, then assign what was inside.";
        }

        /// <summary>
        /// The counts by item, said as a list: most first, then by name. Null where there are none.
        /// </summary>
        public static string NamesWords(IDictionary<string, int> byItem)
        {
            if (byItem == null || byItem.Count == 0) return null;
            var rows = new List<KeyValuePair<string, int>>(byItem);
            // Higher counts come first. Ties are ordered by item name, ignoring case, so the list
            // reads the same each time.
            rows.Sort((a, b) => { int c = b.Value.CompareTo(a.Value);
                                  return c != 0 ? c : string.Compare(a.Key, b.Key,
                                      StringComparison.OrdinalIgnoreCase); });
            var parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in rows) parts.Add(kv.Value + " " + kv.Key);
            return string.Join(", ", parts.ToArray());
        }

        public static string LayoutWords(int n)
        {
            return n + " picked in a layout " + (n == 1 ? "was" : "were") + " left: this works in model space only.";
        }
        public static string LockedWords(int n)
        {
            return n + " on a locked, frozen or off layer " + (n == 1 ? "was" : "were")
                   + " left as " + (n == 1 ? "it is" : "they are") + ".";
        }
        public static string NoBoundaryWords(int n)
        {
            return n + " hatch" + (n == 1 ? " has" : "es have") + " no boundary left: stamped where "
                   + (n == 1 ? "it is" : "they are") + ", " + (n == 1 ? "its" : "their")
                   + " own loops are the area.";
        }

        /// <summary>
        /// What was left out of the pick, in this order: locked, layout, arrays, nested blocks and
        /// xrefs.
        /// </summary>
        public static List<string> LeftWords(int layout, int locked, int xref, int array,
                                             int nested)
        {
            return LeftWords(layout, locked, xref, array, nested, 0, null);
        }

        public static List<string> LeftWords(int layout, int locked, int xref, int array,
                                             int nested, int nestedInside, string nestedNames)
        {
            var words = new List<string>();
            // This order is the order the messages are shown in, whatever order the parameters
            // come in.
            if (locked > 0) words.Add(LockedWords(locked));
            if (layout > 0) words.Add(LayoutWords(layout));
            if (array > 0) words.Add(array + " in an array: " + AssignRules.ArrayWords);
            if (nested > 0) words.Add(NestedLeftWords(nested, nestedInside, nestedNames));
            if (xref > 0) words.Add(xref + " in an xref: " + AssignRules.XrefWords);
            return words;
        }

        public static string DomainWords(string from, string fromDomain, string to, string toDomain)
        {
            return "Domains are separate: " + (from ?? "it") + " is " + (string.IsNullOrEmpty(fromDomain) ? "one library's" : fromDomain)
                   + " and " + (to ?? "the other") + " is " + (string.IsNullOrEmpty(toDomain) ? "another's" : toDomain)
                   + ". A suite item is changed only within its own library; nothing changed.";
        }

        /// <summary>The window's main button, naming what it will do and, where it replaces the look, which one.</summary>
        public static string Primary(string verb, int n, string item, bool replacesItsLook, bool hatch)
        {
            // A non-positive n drops the count from the button. item is used as given, with no
            // fallback for null.
            return (verb ?? "Assign") + " " + (n > 0 ? n + " " : "") + "to " + item
                + (replacesItsLook ? (hatch ? " · Replace Its Hatch" : " · Replace Its Symbol") : "");
        }
    }
}
