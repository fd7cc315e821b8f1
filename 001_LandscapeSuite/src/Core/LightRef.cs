using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// How a luminaire card is referred to: its brand and family as one reference line, the
    /// type it is, its links, and the bill's line for a placed code. The number a maker sells a
    /// fitting under belongs to its family (the code), never to its name.
    /// </summary>
    public static class LightRef
    {
        /// <summary>The cards' reference fields, in the order a lighting card shows them.</summary>
        private static readonly string[] Head = { "brand", "family", "light_type", "mounting", "page_url" };
        /// <summary>The facts each product code carries for itself; with codes on the card they
        /// follow the card's own fields.</summary>
        private static readonly string[] PerCode = { "wattage", "lumen", "colour_temp", "cri", "beam_angle", "ip_rating", "ik_rating" };

        private static string Get(IDictionary<string, string> props, string key)
        {
            string v;
            return props != null && props.TryGetValue(key, out v) && v != null ? v.Trim() : "";
        }

        /// <summary>The card's brand: its Brand cell, else its Manufacturer.</summary>
        public static string Brand(BlockDef def, IDictionary<string, string> props)
        {
            string b = Get(props, "brand");
            if (b.Length == 0) b = Get(props, "manufacturer");
            if (b.Length == 0 && def != null && def.Attrs != null) b = Get(def.Attrs, "brand");
            return b;
        }

        public static string Family(IDictionary<string, string> props) { return Get(props, "family"); }

        /// <summary>"Brand Family", either alone when the other is blank.</summary>
        public static string BrandFamily(BlockDef def, IDictionary<string, string> props)
        {
            return string.Join(" ", new[] { Brand(def, props), Family(props) }.Where(s => s.Length > 0).ToArray());
        }

        /// <summary>The type it is and how it is mounted: "Bollard · surface".</summary>
        public static string TypeWords(IDictionary<string, string> props)
        {
            return string.Join(" · ", new[] { Get(props, "light_type"), Get(props, "mounting") }.Where(s => s.Length > 0).ToArray());
        }

        /// <summary>The reference line: brand and family, then the type words. Blank when the
        /// card has neither brand nor family.</summary>
        public static string Line(BlockDef def, IDictionary<string, string> props, string typeWords)
        {
            string bf = BrandFamily(def, props);
            if (bf.Length == 0) return "";
            return string.IsNullOrWhiteSpace(typeWords) ? bf : bf + " · " + typeWords.Trim();
        }

        /// <summary>Whether a name opens with a number, which belongs to the code.</summary>
        public static bool NameStartsWithNumber(string name)
        {
            string n = (name ?? "").TrimStart();
            return n.Length > 0 && char.IsDigit(n[0]);
        }

        /// <summary>The name with the number it opens with taken off, that number handed out as
        /// the family: "33 577 Bollard" gives "Bollard" and "33 577". A name that is all number
        /// stays as it is.</summary>
        public static string StripFamily(string name, out string family)
        {
            family = "";
            string n = (name ?? "").Trim();
            if (!NameStartsWithNumber(n)) return n;
            int i = 0;
            // The number runs over digits and the marks makers write inside codes.
            while (i < n.Length && (char.IsDigit(n[i]) || n[i] == ' ' || n[i] == '.' || n[i] == '/' || n[i] == '-' || n[i] == '\u00A0')) i++;
            string rest = n.Substring(i).Trim();
            if (rest.Length == 0) return n;
            family = n.Substring(0, i).Trim().TrimEnd('.', '/', '-').Trim();
            return rest;
        }

        /// <summary>A lighting card's fields in reading order: the reference fields first, then
        /// the card's own; with product codes on the card, the facts each code carries come
        /// last.</summary>
        public static List<CategoryField> OrderFields(List<CategoryField> fields, bool hasCodes)
        {
            var list = (fields ?? new List<CategoryField>()).Where(f => f != null).ToList();
            Func<CategoryField, int> rank = f =>
            {
                int h = Array.IndexOf(Head, f.Key);
                if (h >= 0) return h;
                return hasCodes && Array.IndexOf(PerCode, f.Key) >= 0 ? 2000 : 1000;
            };
            // OrderBy is stable, so fields of one rank keep the order they came in.
            return list.OrderBy(rank).ToList();
        }

        /// <summary>The code's product page: its own, else the page it was lifted from.</summary>
        public static string PageOf(LightVariant v)
        {
            if (v == null) return "";
            if (!string.IsNullOrWhiteSpace(v.PageUrl)) return v.PageUrl.Trim();
            return (v.SourceUrl ?? "").Trim();
        }

        /// <summary>The datasheet: the code's own, else the card's.</summary>
        public static string DatasheetOf(LightVariant v, BlockDef def, IDictionary<string, string> props)
        {
            if (v != null && !string.IsNullOrWhiteSpace(v.DatasheetUrl)) return v.DatasheetUrl.Trim();
            string d = Get(props, "datasheet_url");
            if (d.Length == 0) d = Get(props, "datasheet");
            if (d.Length == 0 && def != null && def.Attrs != null) d = Get(def.Attrs, "datasheet_url");
            return d;
        }

        /// <summary>The bill's line for a placed luminaire: its name and brand, then its code
        /// and what the code makes.</summary>
        public static string BoqLine(string name, string brand, LightVariant v)
        {
            var head = string.Join(" · ", new[] { (name ?? "").Trim(), (brand ?? "").Trim() }.Where(s => s.Length > 0).ToArray());
            if (v == null) return head;
            var facts = new[] { v.Label, v.Wattage, v.Lumen, v.Cct, v.Beam, v.Ip }
                .Select(s => (s ?? "").Trim()).Where(s => s.Length > 0).ToArray();
            string code = (v.Code ?? "").Trim();
            string tail = code + (facts.Length > 0 ? (code.Length > 0 ? " — " : "") + string.Join(", ", facts) : "");
            return tail.Length == 0 ? head : head.Length == 0 ? tail : head + " · " + tail;
        }
    }
}
