using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// What greys a pattern in the hatch picker, and why: an Overlay sits on a Background, so
    /// without one no Overlay opens and clearing it takes the Overlay too; a variant's pair of
    /// Background and Overlay must not be another variant's look-alike; and each plant keeps a
    /// hatch of its own.
    /// </summary>
    public static class HatchPickRules
    {
        /// <summary>One variant's plan pair, as stored for the project.</summary>
        public sealed class Pair
        {
            public string BlockId = "";
            public string VariantKey = "";
            public string Background = "";
            public string Overlay = "";
            /// <summary>The variant's code, the name the look-alike is said by.</summary>
            public string Code = "";
        }

        private static bool Same(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>An Overlay opens only over a Background.</summary>
        public static bool OverlayMayOpen(string background) { return !string.IsNullOrWhiteSpace(background); }

        /// <summary>Clearing a Background takes the Overlay standing on it.</summary>
        public static bool ClearingBackgroundTakesOverlay(string overlay) { return !string.IsNullOrWhiteSpace(overlay); }

        /// <summary>Why a pattern greys for slot 0 (Background) or 1 (Overlay), against the other
        /// plan slot's pattern and the project's pairs; null when it does not. The variant's own
        /// pair never counts against it.</summary>
        public static string Why(int slot, string pattern, string other, string blockId, string variantKey, IList<Pair> pairs)
        {
            if (string.IsNullOrWhiteSpace(pattern) || slot < 0 || slot > 1) return null;
            if (!string.IsNullOrWhiteSpace(other) && Same(pattern, other))
                return slot == 0 ? "the Overlay is this pattern already" : "the Background is this pattern already";
            if (pairs == null) return null;
            string bg = slot == 0 ? pattern : other ?? "";
            string ov = slot == 1 ? pattern : other ?? "";
            Pair twin = pairs.FirstOrDefault(p => p != null
                && !(p.BlockId == (blockId ?? "") && p.VariantKey == (variantKey ?? ""))
                && Same(p.Background, bg) && Same(p.Overlay, ov));
            if (twin == null) return null;
            return "looks like " + (string.IsNullOrWhiteSpace(twin.Code) ? "another variant" : twin.Code.Trim()) + " on the plan";
        }

        /// <summary>Why a pattern greys for a plant: another plant wears it. Null when none does.</summary>
        public static string PlantWhy(IList<string> wornBy)
        {
            var names = (wornBy ?? new List<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
            if (names.Count == 0) return null;
            string who = names.Count == 1 ? names[0]
                : string.Join(", ", names.Take(names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
            return "worn by " + who + ": each plant keeps a hatch of its own";
        }
    }
}
