using System;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // Departments in the Layers pane: what each group is called, where each layer belongs and in which order the groups stand.
    // A layer of ours is grouped by the domain its own things were drawn in, then by the domain a map put it under, then by
    // its family prefix; another drawing's layers are Theirs.
    public static class LayerGroups
    {
        public const string Layer0 = "Layer 0";
        public const string Theirs = "Theirs";
        public const string Look = "The Look";
        public const string Tables = "Tables and Markers";
        public const string Other = "Other of Ours";

        // LS-SOFT-* and L-PLNT* → Softscape · LS-HARD-*, L-SITE* and L-HARD* → Hardscape · LS-L-* and L-LITE* → Lighting
        // LS-SF-* → Furniture · LS-G-*, LS-R-*, L-ANNO-TABLE* and the key plan → Tables and Markers · everything else ours → Other of Ours
        private static readonly string[][] Families = new string[][]
        {
            new string[] { "LS-SOFT-", "Softscape" },
            new string[] { "LS-HARD-", "Hardscape" },
            new string[] { "LS-L-", "Lighting" },
            new string[] { "LS-SF-", "Furniture" },
            new string[] { "L-PLNT", "Softscape" },
            new string[] { "L-SITE", "Hardscape" },
            new string[] { "L-HARD", "Hardscape" },
            new string[] { "L-LITE", "Lighting" },
            new string[] { "LS-G-", "Tables and Markers" },
            new string[] { "LS-R-", "Tables and Markers" },
            new string[] { "L-ANNO-TABLE", "Tables and Markers" },
            new string[] { ToolLayers.KeyPlan.Default, "Tables and Markers" },
        };

        // The department a layer's Pane row sits in: layer 0 is always Layer 0 and The Look's layers are The Look; ours == false
        // is another drawing's own record — Theirs. Otherwise the domain its own things were drawn in (mostDomain, a
        // DrawingLayers.ByLayer winner), then the domain the map already put it under (mapDomain), then its own family, then
        // Other of Ours.
        public static string Of(string layer, bool ours, string mostDomain, string mapDomain)
        {
            string l = (layer ?? "").Trim();
            // Layer 0 and The Look are decided before ours, so an xref's layer 0 or Look layer
            // never lands in Theirs.
            if (l == "0") return Layer0;
            if (IsLook(l)) return Look;
            if (!ours) return Theirs;
            // The drawn domain beats the map and the prefix, so a layer named for one family but
            // drawn in another moves to where its things are.
            if (!string.IsNullOrEmpty(mostDomain)) return mostDomain;
            if (!string.IsNullOrEmpty(mapDomain)) return mapDomain;
            // Families is scanned in order and the first matching prefix wins, so "LS-" entries
            // come before the shorter "L-" ones.
            foreach (string[] f in Families) if (l.StartsWith(f[0], StringComparison.OrdinalIgnoreCase)) return f[1];
            return Other;
        }

        // The Look's own layers: LS-PRES* and L-LITE-BEAM*.
        public static bool IsLook(string layer)
        {
            string l = (layer ?? "").Trim();
            return l.StartsWith("LS-PRES", StringComparison.OrdinalIgnoreCase) || l.StartsWith("L-LITE-BEAM", StringComparison.OrdinalIgnoreCase);
        }

        // The domain a layer's own things were mostly drawn in, summed across object kinds ("kind|category" → count in
        // DrawingLayers.ByLayer): the domain word is the part before each "|" ("Softscape", "Hardscape", "Lighting", "Furniture",
        // or "" for the small pile of kind-only drawing objects with no domain in the middle — those are skipped and never win).
        // "" when nothing on the layer is billable at all.
        public static string MostDomain(LayerFact f)
        {
            if (f == null) return "";
            Dictionary<string, int> byDomain = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> p in f.ByKind)
            {
                // Split on "|" takes the part before the first bar, and a key with no bar counts
                // whole as its domain.
                string d = p.Key.Split('|')[0];
                if (d.Length == 0) continue;
                int have;
                byDomain.TryGetValue(d, out have);
                byDomain[d] = have + p.Value;
            }
            string best = "";
            int n = 0;
            // Strict greater-than makes a tie go to whichever domain the dictionary yields first,
            // and a zero count never wins.
            foreach (KeyValuePair<string, int> p in byDomain) if (p.Value > n) { n = p.Value; best = p.Key; }
            return best;
        }

        // The column's order: the families of ours in softscape·hardscape·lighting·furniture·tables·other, then layer 0, then
        // Theirs, then The Look — unknown groups (a domain no family constant names) after The Look.
        public static readonly string[] Order = new string[]
        {
            "Softscape", "Hardscape", "Lighting", "Furniture", Tables, Other, Layer0, Theirs, Look,
        };

        public static int Rank(string group)
        {
            int i = Array.IndexOf(Order, group);
            // Any name not in Order ranks as Order.Length, so all unknown groups sort together
            // after The Look.
            return i >= 0 ? i : Order.Length;
        }
    }
}
