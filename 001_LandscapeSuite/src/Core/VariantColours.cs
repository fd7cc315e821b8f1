using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core
{
    /// <summary>One colour's share of a blend.</summary>
    public sealed class MixShare
    {
        public string Id;
        public int Share;
        public bool Locked;
    }

    /// <summary>
    /// The colour slot: the one place that builds and reads the joined
    /// colour ids a variant carries, and the shares of a blend, so the
    /// writer and the readers cannot differ.
    /// </summary>
    public static class VariantColours
    {
        /// <summary>How a slot's ids are joined.</summary>
        public const char Join = '+';

        /// <summary>A colour slot for the given ids: blanks dropped,
        /// duplicates removed, ids in ordinal order. No ids make the empty
        /// slot.</summary>
        public static string Slot(IEnumerable<string> ids)
        {
            // Ordinal order makes a slot canonical: the same set of ids in any order gives the
            // same slot text. Example: {"b","a","A"} gives "a+b".
            List<string> picked = (ids ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.Ordinal).ToList();
            return string.Join("" + Join, picked);
        }

        /// <summary>The ids a slot holds.</summary>
        public static List<string> Ids(string slot)
        {
            if (string.IsNullOrEmpty(slot)) return new List<string>();
            // Empty pieces from doubled or trailing joins are dropped.
            return slot.Split(Join).Where(s => s.Length > 0).ToList();
        }

        /// <summary>The slot a variant key carries; blank when it has
        /// none.</summary>
        public static string SlotOf(string variantKey)
        {
            string s, p, f, c, slot;
            CountEngine.SplitVariantKey(variantKey, out s, out p, out f, out c, out slot);
            return slot ?? "";
        }

        /// <summary>The item's colour entries one slot resolves to. A
        /// blank slot resolves to the item's first colour.</summary>
        public static List<ItemColour> Of(List<ItemColour> item, string slot)
        {
            List<ItemColour> all = new List<ItemColour>();
            if (item == null || item.Count == 0) return all;
            if (string.IsNullOrEmpty(slot))
            {
                // A blank slot stands for the item's first colour, but Code still prints "" for
                // it.
                all.Add(item[0]);
                return all;
            }
            HashSet<string> want = new HashSet<string>(Ids(slot), StringComparer.OrdinalIgnoreCase);
            foreach (ItemColour c in item)
                if (c != null && want.Contains(c.Id ?? "")) all.Add(c);
            return all;
        }

        /// <summary>The slot itself when it is set, else a slot of the
        /// item's first colour; "" when the item has no colours.</summary>
        public static string Normal(List<ItemColour> item, string slot)
        {
            if (!string.IsNullOrEmpty(slot)) return slot;
            if (item == null || item.Count <= 0) return "";
            // Assumes item[0] is not null.
            return Slot(new[] { item[0].Id });
        }

        /// <summary>The display words of a slot — "Grey + Beige +
        /// Brown" — never the bare ids they stand for.</summary>
        public static string Names(List<ItemColour> item, string slot)
        {
            return string.Join(" + ", Of(item, slot)
                .Select(c => c.Name).ToArray());
        }

        /// <summary>The colour letters a slot's entries print; "" for a
        /// blank slot.</summary>
        public static string Code(List<ItemColour> item, string slot)
        {
            if (string.IsNullOrEmpty(slot)) return "";
            return string.Concat(Of(item, slot).Select(c => c.Code ?? ""));
        }

        // ---- MIXES: THE SHARES OF A BLEND ----------------------

        /// <summary>
        /// Writes a grade mix in its stored form: "id:share" pairs joined
        /// with "," ("a:50,b:50"), "!" marking a locked share. The order
        /// is kept as given.
        /// </summary>
        public static string WriteMix(IEnumerable<MixShare> mix)
        {
            return string.Join(",", (mix ?? Enumerable.Empty<MixShare>())
                .Where(m => m != null && !string.IsNullOrEmpty(m.Id))
                .Select(m => m.Id + ":" + m.Share.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + (m.Locked ? "!" : "")).ToArray());
        }

        /// <summary>
        /// Reads a grade mix out of its stored form. Shares are clamped to
        /// 0..100; a bad pair simply yields no entry.
        /// </summary>
        public static List<MixShare> ReadMix(string text)
        {
            List<MixShare> all = new List<MixShare>();
            if (string.IsNullOrWhiteSpace(text)) return all;
            foreach (string part in text.Split(','))
            {
                string body = part.Trim();
                // The last colon is used, so an id may itself contain ":". A pair with nothing
                // before the colon is dropped.
                int at = body.LastIndexOf(':');
                if (at <= 0) continue;
                string id = body.Substring(0, at);
                string num = body.Substring(at + 1);
                bool locked = num.EndsWith("!", StringComparison.Ordinal);
                if (locked) num = num.Substring(0, num.Length - 1);
                int share;
                if (int.TryParse(num, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out share))
                    all.Add(new MixShare { Id = id, Share = Math.Max(0, Math.Min(100, share)), Locked = locked });
            }
            return all;
        }

        /// <summary>
        /// The shares for a slot: one per id in the slot, the stored share
        /// where there is one. When a share is missing or they do not sum
        /// to 100, the shares are split evenly and unlocked, the first
        /// taking the remainder.
        /// </summary>
        public static List<MixShare> SharesFor(string slot, List<MixShare> stored)
        {
            List<string> ids = Ids(slot);
            List<MixShare> rows = new List<MixShare>();
            foreach (string id in ids)
            {
                // The first stored share with a matching id wins; stored ids not in the slot are
                // left out.
                MixShare hit = (stored ?? new List<MixShare>()).FirstOrDefault(
                    m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
                rows.Add(new MixShare { Id = id, Share = hit == null ? -1 : hit.Share, Locked = hit != null && hit.Locked });
            }
            if (rows.Count == 0) return rows;
            // Any missing share, or a total other than 100, throws away all stored shares and
            // locks.
            if (rows.Any(r => r.Share < 0) || rows.Sum(r => r.Share) != 100)
            {
                int even = 100 / rows.Count;
                foreach (MixShare r in rows) { r.Share = even; r.Locked = false; }
                // Example: 3 ids give 33 each, and the first gets the remaining 1, making 34, 33,
                // 33.
                rows[0].Share += 100 - even * rows.Count;
            }
            return rows;
        }

        /// <summary>
        /// Rebalances the mix after the share at <paramref name="changed"/>
        /// was edited so the shares sum to 100. The changed share and, with
        /// three or more shares, the locked ones are kept; the others are
        /// scaled in proportion, or split evenly when they are all zero.
        /// </summary>
        public static void Rebalance(List<MixShare> mix, int changed)
        {
            int n = mix == null ? 0 : mix.Count;
            if (n == 0) return;
            if (n == 1) { mix[0].Share = 100; return; }
            // With two shares a lock is ignored, because the other share has to absorb the whole
            // edit.
            List<int> free = Enumerable.Range(0, n).Where(i => i != changed && (n < 3 || !mix[i].Locked)).ToList();
            int locked = Enumerable.Range(0, n).Where(i => !free.Contains(i)).Sum(i => mix[i].Share);
            if (free.Count == 0)
            {
                // Example: locked 30 and 30, changed to 60. locked is 120, so the changed share
                // becomes 100 − (120 − 60) = 40.
                if (changed >= 0) mix[changed].Share = Math.Max(0, 100 - (locked - mix[changed].Share));
                return;
            }
            int budget = 100 - locked;
            // If the locked shares alone go past 100, the changed share is cut back so the free
            // shares get 0.
            if (budget < 0 && changed >= 0) { mix[changed].Share += budget; budget = 0; }   // cannot lock more than 100
            int sum = free.Sum(i => mix[i].Share);
            int used = 0;
            for (int k = 0; k < free.Count; k++)
            {
                int i = free[k];
                // The last free share takes what is left, so rounding never stops the total from
                // reaching 100. Example: a budget of 50 over free shares 20 and 10 gives 33 and
                // 17.
                int s = k == free.Count - 1 ? budget - used
                    : (int)Math.Round(sum > 0 ? (double)mix[i].Share / sum * budget : (double)budget / free.Count, MidpointRounding.AwayFromZero);
                mix[i].Share = Math.Max(0, Math.Min(s, budget - used));
                used += mix[i].Share;
            }
        }
    }
}
