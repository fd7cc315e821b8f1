using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>One part that could become the chosen kind: its item, size and slot.
    /// CanTake is false for parts whose shelf slot has no such kind.
    /// </summary>
    public sealed class SwapCandidate
    {
        public int    Placed;
        public string ItemId = "";
        public string ItemName = "";
        public string SizeId = "";
        public string SizeWords = "";   // Title(size) + · finish
        public string Shelf = "";
        public string Slot = "";
        public string SlotName = "";
        public bool   CanTake = true;
        public bool   Ticked = true;
        public string Why = "";          // blocker when CanTake is false
        public string ToKind = "";       // kind id to pick in that slot, "" when CanTake is false
    }

    /// <summary>Swap Kind logic: the kinds to choose from and the user's picks, folded back into
    /// each size's construction text.</summary>
    public static class PartSwap
    {
        /// <summary>Every kind name any shelf admits in a non-descriptor slot, ordered.</summary>
        public static List<string> KindNames()
        {
            var all = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sf in PartCatalog.All)
                foreach (var sl in sf.Slots)
                {
                    // Descriptor slots are left out, so their kinds are never offered as swap
                    // choices.
                    if (sl.Descriptor) continue;
                    // The "none" kind is never listed as a swap choice.
                    foreach (var k in PartCatalog.KindsOf(sf, sl)) if (!k.IsNone) all.Add(k.Name);
                }
            return all.ToList();
        }

        /// <summary>The names a panel can offer for swapping FROM <paramref name="fromName"/>: every
        /// other name some shelf admits in a slot that already admits the selected one.
        /// Empty when nothing admits it.</summary>
        public static List<string> TargetsFor(string fromName)
        {
            var all = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var sf in PartCatalog.All)
                foreach (var sl in sf.Slots)
                {
                    var ks = PartCatalog.KindsOf(sf, sl);
                    // Only slots that already admit the source kind count, so every target offered
                    // can replace it in at least one shelf slot.
                    if (!ks.Any(k => string.Equals(k.Name, fromName, StringComparison.OrdinalIgnoreCase))) continue;
                    foreach (var k in ks) if (!string.Equals(k.Name, fromName, StringComparison.OrdinalIgnoreCase)) all.Add(k.Name);
                }
            return all.ToList();
        }

        /// <summary>Every size whose construction chooses <paramref name="fromName"/>, across the
        /// whole block library. <paramref name="placed"/> counts a size's placements (0 when
        /// missing or failing). librarySizes: the caller's sizes keyed by item id.
        /// </summary>
        public static List<SwapCandidate> Candidates(
            string fromName, string toName,
            IEnumerable<KeyValuePair<string, Data.BlockSize>> librarySizes,
            Func<string, string> itemName,
            Func<string, int> placed)
        {
            var outList = new List<SwapCandidate>();
            if (string.IsNullOrEmpty(fromName) || string.IsNullOrEmpty(toName)) return outList;
            foreach (var kv in librarySizes ?? Enumerable.Empty<KeyValuePair<string, Data.BlockSize>>())
            {
                var size = kv.Value;
                if (size == null || string.IsNullOrEmpty(size.Construction)) continue;
                var c = Construction.Parse(size.Construction);
                var def = c.ShelfDef;
                if (def == null) continue;
                foreach (var sl in def.Slots)
                {
                    // One size can yield several candidates, one for each slot that holds the
                    // source kind.
                    var kind = c.KindOf(sl.Id);
                    if (kind == null || !string.Equals(kind.Name, fromName, StringComparison.OrdinalIgnoreCase)) continue;
                    // A slot without the target kind still gives a row, unticked and blocked, so
                    // the user can see why it will not change.
                    var to = PartCatalog.KindsOf(def, sl).FirstOrDefault(
                        k => string.Equals(k.Name, toName, StringComparison.OrdinalIgnoreCase));
                    outList.Add(new SwapCandidate
                    {
                        ItemId = kv.Key,
                        ItemName = itemName == null ? "" : (itemName(kv.Key) ?? ""),
                        SizeId = size.Id ?? "",
                        SizeWords = FurnitureSizes.Title(size) + ((size.Finish ?? "").Trim().Length > 0 ? " · " + size.Finish.Trim() : ""),
                        Shelf = def.Id, Slot = sl.Id, SlotName = sl.Name,
                        CanTake = to != null, Ticked = to != null,
                        ToKind = to == null ? "" : to.Id,
                        Why = to == null ? def.Name + " ▸ " + sl.Name + " has no " + toName : "",
                        Placed = placed == null ? 0 : (SafePlaced(placed, size.Id ?? "")),
                    });
                }
            }
            // Sorted by item name, then by size words, for display.
            return outList.OrderBy(x => x.ItemName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.SizeWords, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static int SafePlaced(Func<string, int> placed, string id) { try { return placed(id); } catch { return 0; } }

        /// <summary>Apply confirmed picks: group by size, apply each part's to-kind to that size's
        /// construction text, return sizeId → new construction text for every size touched.</summary>
        public static Dictionary<string, string> Apply(IEnumerable<SwapCandidate> picked, IEnumerable<KeyValuePair<string, Data.BlockSize>> librarySizes)
        {
            // Size ids are matched case-insensitively; when ids repeat, the first size wins.
            var sizesById = (librarySizes ?? Enumerable.Empty<KeyValuePair<string, Data.BlockSize>>())
                .Where(kv => kv.Value != null && !string.IsNullOrEmpty(kv.Value.Id))
                .GroupBy(kv => kv.Value.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);
            var courses = new Dictionary<string, Construction>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in picked ?? Enumerable.Empty<SwapCandidate>())
            {
                if (p == null || !p.Ticked || !p.CanTake) continue;
                Data.BlockSize size;
                // A pick whose size is no longer in the library is skipped without notice.
                if (!sizesById.TryGetValue(p.SizeId, out size)) continue;
                Construction c;
                // Each size is parsed only once and every pick is applied to that one parse, so
                // several slot swaps on one size add up and do not overwrite each other.
                if (!courses.TryGetValue(p.SizeId, out c)) courses[p.SizeId] = c = Construction.Parse(size.Construction);
                c.Pick(p.Slot, p.ToKind);
            }
            // Only sizes with at least one applied pick appear in the result; the caller writes
            // these texts back.
            return courses.ToDictionary(kv => kv.Key, kv => kv.Value.ToText(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The Apply count's words: ticked sizes and, when any, their placements.</summary>
        public static string CountWords(IEnumerable<SwapCandidate> cands)
        {
            // A null entry in the list would throw here.
            var t = (cands ?? Enumerable.Empty<SwapCandidate>()).Where(c => c.Ticked && c.CanTake).ToList();
            int nSizes = t.Select(c => c.SizeId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Placements are counted once per size, because every candidate from the same size has
            // the same Placed value. Grouping here is case-sensitive, while the size count above
            // ignores case.
            int placed = t.GroupBy(c => c.SizeId).Sum(g => g.First().Placed);
            return "Swap in " + nSizes + (nSizes == 1 ? " Size" : " Sizes")
                + (placed > 0 ? " · " + placed + " Placed Here" : "");
        }
    }
}
