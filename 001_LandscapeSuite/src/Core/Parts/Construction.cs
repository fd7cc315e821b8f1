using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>A build's picks against a part shelf: per slot a kind and its own numbers, plus the build's extra pieces and views.</summary>
    public sealed class Construction
    {
        public const string Version = "1";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string Shelf = "";                                              // its shelf's id: "" until something has been picked
        public Dictionary<string, SlotPick> Slots = new Dictionary<string, SlotPick>(StringComparer.OrdinalIgnoreCase);   // slot id -> pick
        public string Taper = "auto";                                          // "auto" | "whole" | "tapered"
        public List<int> CornerRun = new List<int>();                          // corner numbers switched on, sorted
        public List<string> Bought = new List<string>();                       // slots whose parts are bought in
        public bool Wheelchair, Child;
        public List<SetChild> Kids = new List<SetChild>();                     // the set's own other pieces, where it left them
        public List<OwnView> Views = new List<OwnView>();                      // per view: the drawn picture this build carries of itself,
                                                                               // with the key of the definition it last stood on
        public List<string> Extra = new List<string>();                        // lines this version does not read -- kept, printed back

        public bool IsEmpty { get { return string.IsNullOrEmpty(Shelf); } }

        public PartShelf ShelfDef { get { return PartCatalog.Find(Shelf); } }

        public static Construction Parse(string text)
        {
            var c = new Construction();
            if (string.IsNullOrWhiteSpace(text)) return c;
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                // A line with no '=' or one starting with '=' (eq 0, so no key) is kept verbatim
                // in Extra and printed back at the end of ToText.
                if (eq <= 0) { c.Extra.Add(line); continue; }                  // not one of this build's lines: put it back untouched
                string key = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim();
                try
                {
                    // The version line is read past; ToText always writes its own Version.
                    if (key == "v") continue;
                    if (key == "shelf") { c.Shelf = val; continue; }
                    // A repeated slot key replaces the earlier pick, and slot ids compare
                    // case-insensitively through the dictionary's comparer.
                    if (key.StartsWith("slot.", StringComparison.Ordinal)) { c.Slots[key.Substring(5)] = ParseSlot(val); continue; }
                    // Any value other than "whole" or "tapered" falls back to "auto", which ToText
                    // never writes.
                    if (key == "taper") { c.Taper = val == "whole" || val == "tapered" ? val : "auto"; continue; }
                    if (key == "corner.run") { c.CornerRun = Ints(val); continue; }
                    if (key == "bought") { c.Bought = val.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); continue; }
                    if (key == "wheelchair") { c.Wheelchair = val == "1"; continue; }
                    if (key == "child") { c.Child = val == "1"; continue; }
                    if (key == "kid") { var kid = ParseKid(val); if (kid != null) c.Kids.Add(kid); continue; }
                    if (key.StartsWith("view.", StringComparison.Ordinal))
                    {
                        // The last '@' splits file from key, so a file name that itself holds '@'
                        // stays whole. With no '@' the key is "".
                        int at = val.LastIndexOf('@');
                        c.Views.Add(new OwnView { View = key.Substring(5), File = at >= 0 ? val.Substring(0, at) : val, Key = at >= 0 ? val.Substring(at + 1) : "" });
                        continue;
                    }
                }
                catch { /* a line off its own shape: kept as it was written */ }
                // Reached only when no known key matched or a parser threw. An unknown key such as
                // "foo=1" is kept and written back rather than lost.
                c.Extra.Add(line);
            }
            return c;
        }

        // "posts;section=0.1;height=1.2" -- the kind's id, then the pick's own numbers
        private static SlotPick ParseSlot(string val)
        {
            var pick = new SlotPick();
            string[] parts = val.Split(';');
            pick.Kind = parts.Length > 0 ? parts[0].Trim() : "";
            for (int i = 1; i < parts.Length; i++)
            {
                // A part with more than one '=' or a number that does not parse is dropped
                // silently. "height=1.2" gives Vals["height"] = 1.2.
                string[] kv = parts[i].Split('=');
                double d;
                if (kv.Length == 2 && double.TryParse(kv[1], NumberStyles.Float, Inv, out d)) pick.Vals[kv[0].Trim()] = d;
            }
            return pick;
        }

        private static List<int> Ints(string val)
        {
            var list = new List<int>();
            foreach (string p in val.Split(','))
            { int n; if (int.TryParse(p.Trim(), NumberStyles.Integer, Inv, out n) && n > 0 && !list.Contains(n)) list.Add(n); }
            list.Sort();
            return list;
        }

        // "flagpole/12m*2@-7,0,0#your posts and flag" -- the item and its size, how many, where it sat, its words
        private static SetChild ParseKid(string val)
        {
            var k = new SetChild();
            int hash = val.IndexOf('#');
            // The words are cut off first, so a '@', '*' or '/' inside them does not split the
            // rest.
            if (hash >= 0) { k.Words = val.Substring(hash + 1); val = val.Substring(0, hash); }
            int at = val.IndexOf('@');
            string where = at >= 0 ? val.Substring(at + 1) : "";
            if (at >= 0) val = val.Substring(0, at);
            int star = val.IndexOf('*');
            if (star >= 0)
            {
                // A count below 1 is raised to 1; an unreadable count leaves the SetChild default.
                // "*0" gives 1.
                int n; if (int.TryParse(val.Substring(star + 1), NumberStyles.Integer, Inv, out n)) k.Count = Math.Max(1, n);
                val = val.Substring(0, star);
            }
            int slash = val.IndexOf('/');
            // Without a '/' there is no item/size pair, so the line is refused and returns null.
            // Parse then keeps the line in Extra.
            if (slash < 0) return null;
            k.ItemId = val.Substring(0, slash); k.SizeId = val.Substring(slash + 1);
            var p = where.Split(',');
            double v;
            // Missing or unreadable coordinates keep their defaults. "@-7,0" sets X -7 and Y 0 and
            // leaves Rot untouched.
            if (p.Length > 0 && double.TryParse(p[0], NumberStyles.Float, Inv, out v)) k.X = v;
            if (p.Length > 1 && double.TryParse(p[1], NumberStyles.Float, Inv, out v)) k.Y = v;
            if (p.Length > 2 && double.TryParse(p[2], NumberStyles.Float, Inv, out v)) k.Rot = v;
            // An empty item or size on either side of the '/' also refuses the piece.
            return k.ItemId.Length > 0 && k.SizeId.Length > 0 ? k : null;
        }

        /// <summary>
        /// Rounds to 3 places and drops trailing zeros, so 1.20004 is written as "1.2". Values lose
        /// precision past a millimetre on each save.
        /// </summary>
        private static string F(double v) { return Math.Round(v, 3).ToString("0.###", Inv); }

        public string ToText()
        {
            // Only a build with no shelf, no pieces and no views prints its unread lines alone,
            // with no "v=" line. A text of nothing but unknown lines therefore round-trips
            // unchanged, and an empty build gives "".
            if (IsEmpty && Kids.Count == 0 && Views.Count == 0) return string.Join("\n", Extra.ToArray());   // nothing of its own left: its own lines only
            var sb = new StringBuilder();
            sb.Append("v=").Append(Version).Append('\n');
            sb.Append("shelf=").Append(Shelf).Append('\n');
            // A slot the shelf does not list sorts at 999, after every known slot. Between such
            // slots the order is whatever OrderBy keeps from the dictionary.
            foreach (var s in Slots.OrderBy(k => SlotOrder(k.Key)))
            {
                sb.Append("slot.").Append(s.Key).Append('=').Append(s.Value.Kind ?? "");
                // The keys are sorted ordinally, so the same picks always print the same text, and
                // Key depends on that.
                foreach (var kv in s.Value.Vals.OrderBy(x => x.Key, StringComparer.Ordinal)) sb.Append(';').Append(kv.Key).Append('=').Append(F(kv.Value));
                sb.Append('\n');
            }
            if (Taper != "auto") sb.Append("taper=").Append(Taper).Append('\n');
            if (CornerRun.Count > 0) sb.Append("corner.run=").Append(string.Join(",", CornerRun.Select(i => i.ToString(Inv)).ToArray())).Append('\n');
            if (Bought.Count > 0) sb.Append("bought=").Append(string.Join(",", Bought.ToArray())).Append('\n');
            if (Wheelchair) sb.Append("wheelchair=1\n");
            if (Child) sb.Append("child=1\n");
            // Newlines in the words become spaces, because a line break would split the record on
            // the next Parse.
            foreach (var k in Kids) sb.Append("kid=").Append(k.ItemId).Append('/').Append(k.SizeId).Append('*').Append(k.Count.ToString(Inv)).Append('@').Append(F(k.X)).Append(',').Append(F(k.Y)).Append(',').Append(F(k.Rot)).Append(string.IsNullOrEmpty(k.Words) ? "" : "#" + k.Words.Replace("\n", " ")).Append('\n');
            foreach (var v in Views) sb.Append("view.").Append(v.View).Append('=').Append(v.File).Append('@').Append(v.Key).Append('\n');
            foreach (var e in Extra) sb.Append(e).Append('\n');
            return sb.ToString().TrimEnd('\n');
        }

        // In the catalog's own order, whatever a file has them in
        private int SlotOrder(string id)
        {
            var sh = ShelfDef;
            if (sh == null) return 999;
            int i = sh.Slots.FindIndex(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : 999;
        }

        /// <summary>
        /// The copy goes through text, so numbers are rounded by F and anything ToText skips, such
        /// as "auto" taper, comes back as its default.
        /// </summary>
        public Construction Copy() { return Parse(ToText()); }

        /// <summary>The starting construction for a shelf: each slot that has kinds in its first kind.</summary>
        public static Construction Fresh(string shelfId)
        {
            var c = new Construction();
            var sh = PartCatalog.Find(shelfId);
            if (sh == null) return c;
            c.Shelf = sh.Id;
            // A slot with no kinds gets no pick at all.
            foreach (var slot in sh.Slots) if (slot.Kinds.Count > 0) c.Slots[slot.Id] = new SlotPick { Kind = slot.Kinds[0].Id };
            return c;
        }

        /// <summary>The kind a slot has picked, as the catalog knows it. Null when nothing has been picked or the catalog
        /// does not have it.</summary>
        public PartKind KindOf(string slotId)
        {
            var sh = ShelfDef; if (sh == null) return null;
            var slot = sh.Slot(slotId); if (slot == null) return null;
            SlotPick p;
            if (!Slots.TryGetValue(slotId, out p) || string.IsNullOrEmpty(p.Kind)) return null;
            // If the slot's own lookup misses, the id is tried case-insensitively among the
            // catalog's wider kinds for that slot.
            return slot.Kind(p.Kind) ?? PartCatalog.KindsOf(sh, slot).FirstOrDefault(k => string.Equals(k.Id, p.Kind, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A slot's number, as this build has it: its pick's value, else the kind's own override of the slot, else the
        /// slot's own default. 0 means the catalog has no such number and the build has none.</summary>
        public double Num(string slotId, string key)
        {
            double v;
            SlotPick p;
            if (Slots.TryGetValue(slotId, out p) && p.Vals.TryGetValue(key, out v)) return v;
            var k = KindOf(slotId);
            if (k != null && k.Over.TryGetValue(key, out v)) return v;
            var sh = ShelfDef; var slot = sh == null ? null : sh.Slot(slotId);
            var n = slot == null ? null : slot.Num(key);
            // A number no layer knows reads as 0, the same as a real 0.
            return n == null ? 0 : n.Default;
        }

        /// <summary>Whether this build has its own value for a slot's number -- from a pick in the file -- against one it inherited.</summary>
        public bool Typed(string slotId, string key)
        {
            SlotPick p;
            return Slots.TryGetValue(slotId, out p) && p.Vals.ContainsKey(key);
        }

        /// <summary>Picks a kind for a slot; the pick's own numbers stay as they were.</summary>
        public void Pick(string slotId, string kindId)
        {
            SlotPick p;
            if (!Slots.TryGetValue(slotId, out p)) Slots[slotId] = p = new SlotPick();
            p.Kind = kindId ?? "";
        }

        /// <summary>Sets a slot's number and returns "" -- or why it cannot be. A value equal to the inherited one
        /// keeps no row of its own.</summary>
        public string SetNum(string slotId, string key, double v)
        {
            var sh = ShelfDef; var slot = sh == null ? null : sh.Slot(slotId);
            var n = slot == null ? null : slot.Num(key);
            if (n == null) return "That number is not one of this slot's.";
            // NaN and infinity are refused before the range checks, because comparisons with NaN
            // are always false.
            if (double.IsNaN(v) || double.IsInfinity(v)) return n.Label + " must be a number.";
            // Rounding happens before the range checks, so 2.6 against a maximum of 2 is turned
            // away as 3.
            if (n.Count) v = Math.Round(v);                                    // a count has no half of itself
            // A Min or Max of 0 or less means that bound is not set. With no minimum, only
            // negatives are refused.
            if (n.Min > 0 && v < n.Min) return n.Label + " cannot be under " + (n.Count ? F(n.Min) : n.Angle ? F(n.Min) + "°" : MadeUnits.Said(n.Min)) + ".";
            if (n.Min <= 0 && v < 0) return n.Label + " cannot be negative.";
            if (n.Max > 0 && v > n.Max) return n.Label + " cannot be over " + (n.Count ? F(n.Max) : n.Angle ? F(n.Max) + "°" : MadeUnits.Said(n.Max)) + ".";
            SlotPick p;
            // A slot with no pick yet gets its first kind, the same choice Fresh makes.
            if (!Slots.TryGetValue(slotId, out p)) Slots[slotId] = p = new SlotPick { Kind = slot.Kinds.Count > 0 ? slot.Kinds[0].Id : "" };
            p.Vals.Remove(key);
            // The stored row is dropped first, so Num here returns the inherited value: the kind's
            // override, else the slot default. If the new value matches it within 1e-9, no row is
            // kept, so a later change to the catalog value still reaches this build.
            if (Math.Abs(Num(slotId, key) - v) > 1e-9) p.Vals[key] = v;             // the kind's own value needs no row of its own
            return "";
        }

        public void ToggleCorner(int corner)
        {
            if (corner <= 0) return;
            // Remove returns false only when the corner was absent, so one call adds or removes.
            // The list stays sorted.
            if (!CornerRun.Remove(corner)) { CornerRun.Add(corner); CornerRun.Sort(); }
        }

        public void ToggleBought(string slotId)
        {
            if (string.IsNullOrEmpty(slotId)) return;
            // RemoveAll clears any duplicates that differ only in case. Only when none were
            // removed is the slot added.
            if (Bought.RemoveAll(x => string.Equals(x, slotId, StringComparison.OrdinalIgnoreCase)) == 0) Bought.Add(slotId);
        }

        public bool IsBought(string slotId) { return Bought.Any(x => string.Equals(x, slotId, StringComparison.OrdinalIgnoreCase)); }

        public string Brief()
        {
            if (IsEmpty) return Kids.Count > 0 ? KidsWords() : "No parts yet";
            var sh = ShelfDef;
            if (sh == null) return "Parts of a shelf this build does not know (" + Shelf + ")";
            var bits = new List<string>();
            foreach (var slot in sh.Slots)
            {
                var kind = KindOf(slot.Id); if (kind == null) continue;
                // An empty pick is named only on a slot marked Descriptor.
                if (kind.IsNone && !slot.Descriptor) continue;                   // nothing here to say
                bits.Add(kind.Name);
            }
            string brief = string.Join(" · ", bits.ToArray());
            if (Kids.Count > 0) brief += " · " + KidsWords();
            return brief;
        }

        private string KidsWords()
        {
            return string.Join(" + ", Kids.Select(k => (k.Count > 1 ? k.Count.ToString(Inv) + " × " : "") + (string.IsNullOrEmpty(k.Words) ? "a piece" : k.Words)).ToArray());
        }

        /// <summary>Fingerprint of the picks, for the change chain: a build with none of its own says none.</summary>
        public string Key() { return IsEmpty && Kids.Count == 0 && Views.Count == 0 ? "" : FurnitureShapes.Hash8(ToText()); }

        /// <summary>What this build cannot do about its own construction, said out loud at set time.</summary>
        public List<string> Problems()
        {
            var list = new List<string>();
            var sh = ShelfDef;
            if (IsEmpty) return list;
            if (sh == null) { list.Add("Its shelf (" + Shelf + ") is not one this build knows: it draws as its outline."); return list; }
            foreach (var kv in Slots)
            {
                var slot = sh.Slot(kv.Key); if (slot == null) continue;
                if (KindOf(kv.Key) == null && !string.IsNullOrEmpty(kv.Value.Kind))
                    list.Add(slot.Name + ": the part \"" + kv.Value.Kind + "\" is not on this PC (a part drawn on another library?)");
                foreach (var v in kv.Value.Vals)
                {
                    var n = slot.Num(v.Key);
                    // This uses the same 0-means-unset bounds as SetNum. Values from a hand-edited
                    // file can be out of range, and this is where they show up.
                    if (n != null && ((n.Min > 0 && v.Value < n.Min) || (n.Max > 0 && v.Value > n.Max)))
                        list.Add(slot.Name + " · " + n.Label + " " + F(v.Value) + " is past what it can be.");
                }
            }
            return list;
        }
    }

    /// <summary>One drawn part: the pieces that draw it, in its own metres, with the material and which way it may be stretched.</summary>
    public sealed class DrawnPart
    {
        public string Id = "";
        public string Name = "";
        public string Shelf = "", Slot = "";                                   // what it draws
        public string Mat = "";                                                // the outline's material
        public string Stretch = "both";                                        // "both" | "length" | "depth" | "none"
        public Dictionary<string, List<List<ShapePt>>> Views = new Dictionary<string, List<List<ShapePt>>>(StringComparer.OrdinalIgnoreCase);
        public string SizeKey = "";

        /// <summary>The box the view's pieces make, in their own metres; false when they make no shape at all.</summary>
        public bool Box(string view, out double x0, out double y0, out double x1, out double y1)
        {
            // The seeds mean any real point replaces them.
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            List<List<ShapePt>> pieces;
            if (!Views.TryGetValue(view ?? "", out pieces)) return false;
            foreach (var pc in pieces)
                foreach (var p in pc) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
            // A view of a single point, or one with no points, is not a shape. A flat line still
            // counts.
            return x1 > x0 || y1 > y0;
        }
    }
}
