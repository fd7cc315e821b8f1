using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// An item's area look — the hatches its variant allocates, or the hatch symbol a plant is
    /// drawn with — for Replace and the cards: what it is, its swatch, and its variant said.
    /// </summary>
    public static class HatchReplacer
    {
        /// <summary>The hatches an item's variant allocates, those with a pattern, by slot.</summary>
        public static List<AllocatedHatch> AllocationOf(string itemId, string variantKey)
        {
            if (string.IsNullOrEmpty(itemId)) return new List<AllocatedHatch>();
            try
            {
                return (Db.GetBlockHatches(itemId, variantKey ?? "") ?? new List<AllocatedHatch>())
                    .Where(a => a != null && !string.IsNullOrEmpty(a.Pattern)).OrderBy(a => a.Slot).ToList();
            }
            catch { return new List<AllocatedHatch>(); }
        }

        /// <summary>A plant's allocation in its placed variant, else in its plain one.</summary>
        public static List<AllocatedHatch> PlantAllocationOf(BlockDef item)
        {
            if (item == null) return new List<AllocatedHatch>();
            string key = CountEngine.VariantKeyOfDef(item);
            var list = AllocationOf(item.Id, key);
            if (list.Count == 0 && !string.IsNullOrEmpty(key)) list = AllocationOf(item.Id, "");
            return list;
        }

        /// <summary>The hatch symbol a plant is drawn with; null when its symbol is not a hatch.</summary>
        public static CategorySymbol PlantHatchSymbol(BlockDef item)
        {
            if (item == null || string.IsNullOrEmpty(item.SymbolId)) return null;
            try
            {
                var s = Db.GetCategorySymbol(item.SymbolId);
                return s != null && s.IsHatch ? s : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The swatch of a plant's area look where it is made: its hatch symbol's, else its
        /// allocation's; null while it is being made (it is queued) or when it has none.
        /// </summary>
        public static string PlantSwatchCached(BlockDef item)
        {
            if (item == null) return null;
            var sym = PlantHatchSymbol(item);
            if (sym != null) return ThumbnailService.SymbolOverlayThumbCached(sym);
            string key = CountEngine.VariantKeyOfDef(item);
            if (AllocationOf(item.Id, key).Count > 0) return ThumbnailService.OverlayThumbCached(item.Id, key);
            if (!string.IsNullOrEmpty(key) && AllocationOf(item.Id, "").Count > 0) return ThumbnailService.OverlayThumbCached(item.Id, "");
            return null;
        }

        /// <summary>A variant key said: its size, application, pattern and finish, the empty ones left out; "" for none.</summary>
        public static string VariantLabel(string variantKey)
        {
            if (string.IsNullOrEmpty(variantKey)) return "";
            string size, application, pattern, finish;
            CountEngine.SplitVariantKey(variantKey, out size, out application, out pattern, out finish);
            var parts = new[] { size, application, pattern, finish }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray();
            return string.Join(" · ", parts);
        }
    }
}
