using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Which of the library's five trees an item or a shelf belongs to, as the short word the
    /// suite decides by: "soft" (Softscape), "hard" (Hardscape), "light" (Lighting), "furn"
    /// (Furniture) and "site" (Site Elements). A tree is known by its root category's name.
    /// </summary>
    public static class Domain
    {
        public const string Soft = "soft", Hard = "hard", Light = "light", Furn = "furn", Site = "site";

        /// <summary>The domain a root category's name stands for; null for a name that is none of
        /// the five.</summary>
        public static string FromRoot(string rootName)
        {
            string n = (rootName ?? "").Trim().ToLowerInvariant();
            if (n.Length == 0) return null;
            if (n.StartsWith("soft") || n.StartsWith("plant")) return Soft;
            if (n.StartsWith("hard") || n.StartsWith("paving")) return Hard;
            if (n.StartsWith("light")) return Light;
            if (n.StartsWith("furn")) return Furn;
            if (n.StartsWith("site")) return Site;
            return null;
        }

        /// <summary>As FromRoot, with "none" for a name that is none of the five.</summary>
        public static string KnownOrNone(string rootName)
        {
            return FromRoot(rootName) ?? "none";
        }

        // A category and the ones above it, the category first; stops at a missing parent or a loop.
        static List<Category> Chain(string categoryId, List<Category> cats)
        {
            var chain = new List<Category>();
            if (string.IsNullOrEmpty(categoryId) || cats == null) return chain;
            var byId = new Dictionary<string, Category>(StringComparer.Ordinal);
            foreach (var c in cats) if (c != null && !string.IsNullOrEmpty(c.Id) && !byId.ContainsKey(c.Id)) byId[c.Id] = c;
            Category cur;
            if (!byId.TryGetValue(categoryId, out cur)) return chain;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (cur != null && seen.Add(cur.Id))
            {
                chain.Add(cur);
                if (string.IsNullOrEmpty(cur.ParentId) || !byId.TryGetValue(cur.ParentId, out cur)) break;
            }
            return chain;
        }

        /// <summary>The name of the root above a category (the category's own where it is a root);
        /// null for an id the list does not hold.</summary>
        public static string RootName(string categoryId, List<Category> cats)
        {
            var chain = Chain(categoryId, cats);
            return chain.Count == 0 ? null : chain[chain.Count - 1].Name;
        }

        /// <summary>The shelf an item sits on under its root: the category just below the root on
        /// its way up; null for a root itself or an unknown id.</summary>
        public static string SubName(string categoryId, List<Category> cats)
        {
            var chain = Chain(categoryId, cats);
            return chain.Count < 2 ? null : chain[chain.Count - 2].Name;
        }

        /// <summary>The domain of a category, by its root.</summary>
        public static string OfCategory(string categoryId, List<Category> cats)
        {
            return FromRoot(RootName(categoryId, cats));
        }

        /// <summary>An item's domain: the one stamped on it, else its category's (the library's
        /// categories read where none are given).</summary>
        public static string Of(BlockDef def, List<Category> cats = null)
        {
            if (def == null) return null;
            if (!string.IsNullOrEmpty(def.Domain)) return def.Domain.Trim().ToLowerInvariant();
            if (cats == null)
            {
                try { cats = Db.GetCategoriesFlat(); } catch { cats = new List<Category>(); }
            }
            return OfCategory(def.CategoryId, cats);
        }

        /// <summary>A light laid as a run: a fitting on a shelf whose name (or a shelf above it)
        /// says linear.</summary>
        public static bool IsLinearLight(BlockDef def, List<Category> cats)
        {
            if (def == null || Of(def, cats) != Light) return false;
            if (cats == null)
            {
                try { cats = Db.GetCategoriesFlat(); } catch { return false; }
            }
            return Chain(def.CategoryId, cats).Any(c => (c.Name ?? "").IndexOf("linear", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Whether a card of this domain keeps a sizes table: furniture always; a plant
        /// where its shelf has a size field; a hard item where it has dimensions.</summary>
        public static bool CarriesSizes(string domain, IEnumerable<string> fieldKeys)
        {
            if (domain == Furn) return true;
            var keys = new HashSet<string>(fieldKeys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (domain == Soft) return PlantUnits.SizeKeys.Any(keys.Contains);
            if (domain == Hard) return keys.Contains("dimensions");
            return false;
        }

        /// <summary>Every code of a fitting is off this project.</summary>
        public static bool AllCodesOff(int codes, int off)
        {
            return codes > 0 && off >= codes;
        }

        /// <summary>A fitting is ready to place: a code picked, or no choice to make (none, or only
        /// one left on).</summary>
        public static bool LightReady(bool picked, int codes, int off)
        {
            if (picked) return true;
            if (AllCodesOff(codes, off)) return false;
            return codes - Math.Max(0, off) <= 1;
        }

        /// <summary>Whether a way of drawing needs a variant picked first; adopting takes the lines
        /// picked as they are.</summary>
        public static bool VerbNeedsPick(string verbKey)
        {
            return !string.Equals(verbKey, LandscapeSuite.Core.Placing.PlacingKinds.AdoptAct, StringComparison.Ordinal);
        }
    }
}
