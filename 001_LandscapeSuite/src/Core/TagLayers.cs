using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The four tag layers: the layer a project keeps for the tags of each item tree (Softscape,
    /// Hardscape, Lighting, Furniture), with the colour, linetype and lineweight it gives it. Kept
    /// as project settings; a tree with none set puts its tags on the kit's own layer.
    /// </summary>
    public static class TagLayers
    {
        /// <summary>The item trees that keep a tag layer, spelled as their roots are.</summary>
        public static readonly string[] Domains = { "Softscape", "Hardscape", "Lighting", "Furniture" };

        const string Prefix = "pj_taglayer_";

        static string Part(string domain) { return (domain ?? "").Trim().ToLowerInvariant(); }

        public static string LayerKey(string domain) { return Prefix + Part(domain); }
        public static string ColorKey(string domain) { return Prefix + "color_" + Part(domain); }
        public static string LinetypeKey(string domain) { return Prefix + "linetype_" + Part(domain); }
        public static string WeightKey(string domain) { return Prefix + "weight_" + Part(domain); }

        /// <summary>The tag layer the project keeps for a tree; "" where it keeps none.</summary>
        public static string LayerFor(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain)) return "";
            try { return (Db.GetSetting(LayerKey(domain)) ?? "").Trim(); }
            catch { return ""; }
        }

        /// <summary>The tree an item belongs to (by its id, or its name), spelled as Domains; "" where
        /// it is not known.</summary>
        public static string DomainOf(string itemKey)
        {
            if (string.IsNullOrWhiteSpace(itemKey)) return "";
            // A name reads through the id of the item of that name.
            BlockDef def = Db.BlockJobFirst(CountEngine.KeyForStoredName(itemKey));
            if (def == null) return "";
            List<Category> cats = Db.GetCategoriesFlat();
            string root = Domain.RootName(def.CategoryId, cats) ?? "";
            foreach (string d in Domains)
                if (string.Equals(d, root.Trim(), StringComparison.OrdinalIgnoreCase)) return d;
            // A root spelled another way still finds its tree by its domain word.
            string dom = Domain.FromRoot(root);
            switch (dom)
            {
                case Domain.Soft: return "Softscape";
                case Domain.Hard: return "Hardscape";
                case Domain.Light: return "Lighting";
                case Domain.Furn: return "Furniture";
                default: return "";
            }
        }

        /// <summary>The tag layer for an item's tags: its tree's; "" where that keeps none.</summary>
        public static string LayerForItem(string itemKey)
        {
            string d = DomainOf(itemKey);
            return d.Length == 0 ? "" : LayerFor(d);
        }
    }
}
