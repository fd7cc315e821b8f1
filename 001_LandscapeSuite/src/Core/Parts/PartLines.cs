using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>
    /// The lines a size's parts put into a schedule: under a set's row the parts that
    /// set needs with how many, the bought parts, and the problems
    /// that tell a stale view or a missing wheelchair place.
    ///
    /// This reads the construction from the library through PartRoles.Layout, the
    /// same as the checks do, so the lines agree.
    /// </summary>
    public static class PartLines
    {
        /// <summary>The Settings key: whether a set's child pieces are listed under its row
        /// as well; 1 or 0.</summary>
        public const string ShowPartsKey = "sched_show_parts";
        public const string ShowPartsWords = "Show Its Parts";
        public const string ShowPartsHint = "Each set lists its children under its row (a planter's benches, a table's seats); off, each set is one row.";

        /// <summary>The Reports producer these Problems carry.</summary>
        public const string Producer = "parts";

        /// <summary>A view kept on a size the size no longer is: never redrawn by itself;
        /// the cure is to draw it again in the Library's Assembler.</summary>
        public const string KeyViewNotAsSize = "parts:viewnotas";

        /// <summary>
        /// Too few placed picnic sets have a wheelchair place: at least one in five, and
        /// at least one.
        /// </summary>
        public const string KeyNoWheelchair = "parts:nowheelchair";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The Show Parts setting, for a project only: in any other drawing there is
        /// no setting for the plug-in to read.</summary>
        public static bool ShowParts()
        {
            try
            {
                // Any database error counts as off; outside a project the setting is always off.
                return Db.GetCurrentProject() != null && Db.GetSetting(ShowPartsKey) == "1";
            }
            catch { return false; }
        }

        /// <summary>Ticks Show Its Parts, for a project only.</summary>
        public static void SetShowParts(bool on)
        {
            // Outside a project the call does nothing; the setting is not stored anywhere else.
            if (Db.GetCurrentProject() == null) return;
            Db.SetSetting(ShowPartsKey, on ? "1" : "0");
        }

        static string N(double v)
        {
            // Whole numbers only here, unlike the checks' N which keeps one decimal.
            return Math.Round(v).ToString("0", Inv);
        }

        /// <summary>
        /// Notes under a set's row: one line per part it carries, numbered —
        /// "1. Back: a piece, 5° to the seat, 300 high" — then one line per child set.
        /// 
        /// Only the numbers a part is built or set out by; per-item prices and buying
        /// are not here — that is the items lines.
        /// </summary>
        public static List<string> Notes(PartLayout lay)
        {
            var lines = new List<string>();
            if (lay == null || lay.Cons == null || lay.Cons.IsEmpty) return lines;
            var shelf = lay.Cons.ShelfDef;
            if (shelf == null) return lines;
            int n = 0;
            foreach (var slot in shelf.Slots)
            {
                var kind = lay.Cons.KindOf(slot.Id);
                // Descriptor slots and slots with no kind, or the None kind, get no line and take
                // no number.
                if (kind == null || kind.IsNone || slot.Descriptor) continue;
                var words = new List<string>();
                foreach (var num in slot.Nums)
                {
                    var v = lay.Cons.Num(slot.Id, num.Key);
                    // A zero or negative number is dropped unless it is an angle, so a 0° lean
                    // still shows.
                    if (!(v <= 0) || num.Angle)
                        words.Add(num.Label.ToLowerInvariant() + " " + (num.Count ? N(v) : num.Angle ? N(v) + "°" : N(v)));
                }
                // The part count matches the slot id exactly, case included.
                int amount = lay.Parts.Count(p => p.Slot == slot.Id);
                string line = (++n) + ". " + slot.Name + ": " + kind.Name
                    + (string.IsNullOrEmpty(kind.Mat) ? "" : " (" + kind.Mat + ")");
                if (words.Count > 0) line += ", " + string.Join(", ", words.ToArray());
                // A count is only added for spaced parts with more than one piece; a slot or its
                // kind being spaced is enough.
                if (amount > 1)
                    if (slot.Role == PartRole.Spaced || kind.Role.GetValueOrDefault() == PartRole.Spaced)
                        line += ", " + amount + " no.";
                if (lay.Cons.IsBought(slot.Id)) line += " (bought on its own)";
                lines.Add(line);
            }
            // Child sets are numbered on after the slots, carrying on the same count.
            foreach (var kid in lay.Cons.Kids)
                lines.Add((++n) + ". " + (kid.Count > 1 ? kid.Count + " × " : "")
                    + (string.IsNullOrEmpty(kid.Words) ? "a child piece" : kid.Words)
                    + " (its own size and code)");
            return lines;
        }

        /// <summary>
        /// The lines the schedule puts under a size's row: the bought parts always; with
        /// showParts also the child sets, a picnic set's places and each slot's parts.
        /// The construction of each size is read through PartRoles.Layout, the same as
        /// the drawing.
        /// </summary>
        public static List<string> RowLines(BlockSize size, int qty, bool showParts)
        {
            var lines = new List<string>();
            if (size == null) return lines;
            var cons = Construction.Parse(size.Construction);
            // A construction with no parts but with child sets still goes on, so its children can
            // be listed.
            if (cons.IsEmpty && cons.Kids.Count == 0) return lines;
            var spec = FurnitureShapes.ReadSpec(size);
            double th = FurnitureSizes.Mm(size.Thickness), sh = FurnitureSizes.Mm(size.SeatHeight);
            PartLayout lay = null;
            try
            {
                // A layout failure is noted and leaves lay null; the child lines still come, while
                // lines needing the layout are skipped.
                lay = PartRoles.Layout(cons, spec, th, sh);
            }
            catch (Exception ex) { Fault.Note("PartLines.RowLines — the parts were not laid out", ex); }
            // the bought parts, once a row
            var shelf = cons.ShelfDef;
            if (shelf != null && lay != null)
                foreach (var slot in shelf.Slots)
                {
                    if (!cons.IsBought(slot.Id)) continue;
                    var kind = cons.KindOf(slot.Id);
                    if (kind == null || kind.IsNone) continue;
                    // Pieces below ground count only when their role is Below; at least one per
                    // piece is always listed.
                    int per = Math.Max(1, lay.Parts.Count(p => (p.Slot == slot.Id && !p.Below)
                        || (p.Slot == slot.Id && p.Role == PartRole.Below)));
                    lines.Add("of which: " + kind.Name + " (" + slot.Name + ") · "
                        + per + " a piece · " + ItemsLaw.Num(per * Math.Max(0, qty)) + " no.");
                }
            if (showParts)
            {
                // the child sets
                foreach (var kid in cons.Kids)
                    lines.Add("of which: " + kid.Count + " × "
                        + (string.IsNullOrEmpty(kid.Words) ? "a child piece" : kid.Words)
                        + " · " + ItemsLaw.Num(kid.Count * Math.Max(0, qty)) + " no.");

                // a picnic set's seats, by their places
                if (lay != null && lay.Table != null && lay.Table.Places > 0)
                {
                    var k = cons.KindOf("seats");
                    lines.Add("of which: " + (k == null ? "seats" : k.Name.ToLowerInvariant()) + " for "
                        + lay.Table.Words + " · " + ItemsLaw.Num((lay.Table.Places + (lay.Table.HasWheelchair != false ? 1 : 0)) * Math.Max(0, qty))
                        + " places in all");
                }

                // the shape's own parts, from its parts themselves
                if (shelf != null && lay != null && !shelf.IsTable)
                    foreach (var slot in shelf.Slots)
                    {
                        // Bought slots were listed already, so they are skipped to avoid a second
                        // line.
                        if (slot.Descriptor || cons.IsBought(slot.Id)) continue;
                        var kind = cons.KindOf(slot.Id);
                        if (kind == null || kind.IsNone) continue;
                        int per = lay.Parts.Count(p => p.Slot == slot.Id);
                        if (per == 0) continue;
                        lines.Add("of which: " + kind.Name + " (" + slot.Name + ") · " + per + " a piece");
                    }
            }
            return lines;
        }

        /// <summary>
        /// Adds a set's children to the counts: for a placed, registered item whose
        /// size composes others, each child's quantity is added to its own row, with a line
        /// naming the sets it is in. Used when Show Its Parts is on.
        /// </summary>
        public static List<CountRow> WithChildren(List<CountRow> counts, Func<string, List<BlockSize>> sizesOf)
        {
            // Null inputs give back the same list unchanged.
            if (counts == null || sizesOf == null) return counts;
            List<CountRow> rows = null;
            var added = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var byset = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var set in counts)
            {
                // Only registered rows with a positive quantity and an id can carry children.
                if (set == null || !set.Registered || set.Qty <= 0 || string.IsNullOrEmpty(set.Id)) continue;
                List<BlockSize> sizes;
                // A lookup that throws skips that set or child rather than the whole count.
                try { sizes = sizesOf(set.Id); }
                catch { continue; }
                if (sizes == null || sizes.Count == 0) continue;
                string key = CountEngine.VariantKey(set.Variant);
                // The set's own size is the first one whose key matches the placed variant and
                // that has a construction.
                var sz = sizes.FirstOrDefault(z => z != null && !string.IsNullOrEmpty(z.Construction)
                    && string.Equals(FurnitureSizes.KeyOf(z), key, StringComparison.OrdinalIgnoreCase));
                if (sz == null) continue;
                foreach (var kid in Construction.Parse(sz.Construction).Kids)
                {
                    List<BlockSize> kidSizes;
                    try { kidSizes = sizesOf(kid.ItemId); }
                    catch { continue; }
                    var kidSize = kidSizes == null ? null : kidSizes.FirstOrDefault(z => z != null
                        && string.Equals(z.Id, kid.SizeId, StringComparison.OrdinalIgnoreCase));
                    if (kidSize == null) continue;
                    // Children are summed by item and size key, so one child in several sets
                    // becomes one total.
                    string skey = kid.ItemId + "|" + FurnitureSizes.KeyOf(kidSize);
                    // A child count below one still counts one for each set.
                    int q = set.Qty * Math.Max(1, kid.Count);
                    int prev;
                    added.TryGetValue(skey, out prev);
                    added[skey] = prev + q;
                    HashSet<string> names;
                    if (!byset.TryGetValue(skey, out names)) byset[skey] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    names.Add(string.IsNullOrEmpty(set.Name) ? "a set" : set.Name);
                }
            }
            // With nothing added the caller's own list comes back, not a copy.
            if (added.Count == 0) return counts;
            // A new list is built so the caller's list is not changed by added rows.
            rows = new List<CountRow>(counts);
            foreach (var kv in added)
            {
                // The item id is taken up to the first '|', so it is assumed to hold none itself.
                int cut = kv.Key.IndexOf('|');
                string itemId = kv.Key.Substring(0, cut), vkey = kv.Key.Substring(cut + 1);
                var row = rows.FirstOrDefault(r => r != null && r.Registered
                    && string.Equals(r.Id, itemId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(CountEngine.VariantKey(r.Variant), vkey, StringComparison.OrdinalIgnoreCase));
                string line = "in sets: " + ItemsLaw.Num(kv.Value)
                    + " (" + string.Join(", ", byset[kv.Key].OrderBy(x => x).ToArray()) + ")";
                // With no row for the child yet, a new one starts at quantity 0 and takes its name
                // and category from any row for the same item.
                if (row == null)
                {
                    var proto = counts.FirstOrDefault(r => r != null && string.Equals(r.Id, itemId, StringComparison.OrdinalIgnoreCase));
                    row = new CountRow
                    {
                        Id = itemId, Name = proto == null ? "" : proto.Name,
                        Category = proto == null ? "" : proto.Category, Registered = true,
                        Units = "no.", Variant = CountEngine.VariantFromKey(vkey), Qty = 0
                    };
                    // A name still empty is looked up in the blocks; a failure there leaves it
                    // empty.
                    if (string.IsNullOrEmpty(row.Name))
                        try { var b = Db.BlocksJobFirst().FirstOrDefault(x => x != null && x.Id == itemId); if (b != null) row.Name = b.Name; }
                        catch { }
                    rows.Add(row);
                }
                else
                {
                    int at = rows.IndexOf(row);
                    // never change a row the caller is holding: work on a copy
                    row = CopyRow(row);
                    rows[at] = row;
                }
                row.Qty += kv.Value;
                // Each time this runs on the same row another "in sets" line is appended after a
                // newline.
                row.SetLines = string.IsNullOrEmpty(row.SetLines) ? line : row.SetLines + "\n" + line;
            }
            return rows;
        }

        /// <summary>
        /// A copy of a row with its own variant dictionary, made through MemberwiseClone,
        /// which is protected and so reached by reflection.
        /// </summary>
        static CountRow CopyRow(CountRow r)
        {
            // MemberwiseClone is a shallow copy, so reference fields other than Variant stay
            // shared with the original.
            var copy = (CountRow)r.GetType().GetMethod("MemberwiseClone",
                BindingFlags.Instance | BindingFlags.NonPublic).Invoke(r, null);
            // The variant gets its own dictionary so changing the copy's variant cannot touch the
            // caller's row.
            if (r.Variant != null)
                copy.Variant = new Dictionary<string, string>(r.Variant);
            return copy;
        }

        /// <summary>
        /// The views drawn and kept on a size that the size no longer is: one
        /// Reports row listing them, none when nothing is wrong.
        /// </summary>
        public static List<Problem> ViewRows(IEnumerable<KeyValuePair<BlockDef, BlockSize>> sizes)
        {
            var rows = new List<Problem>();
            var lines = new List<ProblemLine>();
            foreach (var kv in sizes ?? Enumerable.Empty<KeyValuePair<BlockDef, BlockSize>>())
            {
                var s = kv.Value;
                if (s == null || string.IsNullOrEmpty(s.Construction)) continue;
                var cons = Construction.Parse(s.Construction);
                if (cons.Views.Count == 0) continue;
                var spec = FurnitureShapes.ReadSpec(s);
                double th = FurnitureSizes.Mm(s.Thickness), sh = FurnitureSizes.Mm(s.SeatHeight);
                // Every kept view that no longer matches its size gives one line; all go into a
                // single problem.
                foreach (var v in cons.Views)
                    if (DrawnParts.NotAsItsSize(v, spec, th, sh))
                        lines.Add(new ProblemLine { Text = (kv.Key == null ? "a piece" : kv.Key.Name)
                            + " · " + FurnitureSizes.Title(s), Detail = "its "
                            + (v.View == "front" ? "front elevation" : v.View)
                            + " was drawn for the size as it was; the size has changed since" });
            }
            // With no stale view no problem is returned.
            if (lines.Count > 0)
                rows.Add(new Problem
                {
                    Producer = Producer, Family = "setup", Key = KeyViewNotAsSize,
                    Sev = Severity.Know, Rank = 32, Icon = "ℹ", Subject = "View Not As Its Size",
                    What = lines.Count == 1 ? lines[0].Text : lines.Count + " views drawn by you",
                    Text = "A view you drew and kept on a size is never redrawn by itself (SF42): the "
                        + "size changed since it was drawn. Draw it again in the library's Assembler "
                        + "(Parts ▸ Views), or go back to Parts.",
                    Lines = lines, Locates = Locates.Nowhere
                });
            return rows;
        }

        /// <summary>
        /// The schedule's problem when too few of the placed picnic sets have a wheelchair
        /// place: at least one in five, and at least one.
        /// </summary>
        public static List<Problem> AccessRows(IEnumerable<KeyValuePair<BlockSize, int>> placedSets)
        {
            var rows = new List<Problem>();
            int sets = 0, acc = 0;
            foreach (var kv in placedSets ?? Enumerable.Empty<KeyValuePair<BlockSize, int>>())
            {
                if (kv.Key == null || kv.Value <= 0) continue;
                var cons = Construction.Parse(kv.Key.Construction);
                if (cons.Shelf != "table") continue;
                // Sets are weighted by how many are placed, not by how many sizes there are.
                sets += kv.Value;
                if (cons.Wheelchair) acc += kv.Value;
            }
            if (sets == 0) return rows;
            // One in five, rounded up, never below one: 1–5 sets need 1, 6 need 2, 11 need 3. The
            // small subtraction keeps 10 × 0.2 from rounding up to 3.
            var need = Math.Max(1, (int)Math.Ceiling(sets * 0.2 - 1e-9));
            // Enough sets with a place gives no problem.
            if (acc >= need) return rows;
            rows.Add(new Problem
            {
                Producer = Producer, Family = "setup", Key = KeyNoWheelchair,
                Sev = Severity.Decide, Rank = 45, Icon = "◐",
                Subject = "Picnic Sets Without a Wheelchair Place",
                What = acc + " of " + sets + " placed sets have one; " + need + " should (1 in 5, at least one)",
                Text = "ABA 1011: at least one picnic set in five, and at least one, has a wheelchair place "
                    + "(760 × 1220, the top 500 past the frame). Tick A Wheelchair Place on a set's size in "
                    + "the library's Assembler (Parts), then Update From the Library, or change some placed sets to such a size.",
                Locates = Locates.Nowhere
            });
            return rows;
        }
    }
}
