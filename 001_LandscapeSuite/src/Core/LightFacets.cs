using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The library's facet filters, read from the cells: IP, CCT and
    /// mounting become answers to pick, not numbers to read.
    /// </summary>
    public static class LightFacets
    {
        static string[] Tokens(SortedSet<string> set) => set.ToArray();

        public static string[] IpTokens(string prop, List<LightVariant> rows)
        {
            // The set ignores case and is sorted, so a value found twice or in another case
            // becomes one token, in order.
            var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            void Scan(string s)
            {
                if (string.IsNullOrEmpty(s)) return;
                // An optional space is allowed, so "IP 67" and "ip67" both give "IP67".
                foreach (Match m in Regex.Matches(s, @"IP\s?(\d{2})",
                    RegexOptions.IgnoreCase))
                    set.Add("IP" + m.Groups[1].Value);
            }
            Scan(prop);
            // Null rows are skipped, and a null list counts as empty.
            if (rows != null) foreach (var r in rows) if (r != null) Scan(r.Ip);
            return Tokens(set);
        }

        public static string[] CctTokens(string prop, List<LightVariant> rows)
        {
            var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            void Scan(string s)
            {
                if (string.IsNullOrEmpty(s)) return;
                // Only four-digit values followed by K are taken, so "3000K" and "3000 K" both
                // give "3000K".
                foreach (Match m in Regex.Matches(s, @"(\d{4})\s?K",
                    RegexOptions.IgnoreCase))
                    set.Add(m.Groups[1].Value + "K");
                // A three-digit colour code such as 830: the last two
                // digits are the CCT in hundreds of kelvin.
                foreach (Match m in Regex.Matches(s, @"\b([789])([2-6][0-9])\b"))
                {
                    // Example: 830 gives 30 × 100 = 3000 K; the leading 7, 8 or 9 is not used in
                    // the value.
                    var k = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 100;
                    // Only 2200 to 6500 K is kept, and the pattern already limits the last two
                    // digits to 20–69.
                    if (k >= 2200 && k <= 6500) set.Add(k + "K");
                }
                // RGBW is tested first so a cell saying RGBW does not also list RGB.
                if (Regex.IsMatch(s, @"\bRGBW\b", RegexOptions.IgnoreCase)) set.Add("RGBW");
                else if (Regex.IsMatch(s, @"\bRGB\b", RegexOptions.IgnoreCase)) set.Add("RGB");
                if (Regex.IsMatch(s, @"tunable|\bTW\b|Flexi ?White",
                    RegexOptions.IgnoreCase)) set.Add("Tunable white");
            }
            Scan(prop);
            if (rows != null) foreach (var r in rows) if (r != null) Scan(r.Cct);
            return Tokens(set);
        }

        // Word found in a cell -> the mounting it names.
        static readonly string[,] MountWords =
        {
            { "in-ground", "In-ground" },
            { "inground", "In-ground" },
            { "ingrade", "In-ground" },
            { "in ground", "In-ground" },
            { "recess", "Recessed" },
            { "flush", "Recessed" },
            { "post-top", "Post-top" },
            { "post top", "Post-top" },
            { "pole-top", "Post-top" },
            { "pole top", "Post-top" },
            { "slip-over", "Post-top" },
            { "spigot", "Spigot" },
            { "side-entry", "Side-entry" },
            { "side entry", "Side-entry" },
            { "pole", "Pole" },
            { "mast", "Pole" },
            { "catenary", "Catenary" },
            { "suspend", "Suspended" },
            { "pendant", "Suspended" },
            { "rail", "Track" },
            { "track", "Track" },
            { "ceiling", "Ceiling" },
            { "wall", "Wall" },
            { "bracket", "Wall" },
            { "spike", "Spike" },
            { "stake", "Spike" },
            { "bollard", "Bollard" },
            { "surface", "Surface" },
            { "floor", "Floor" },
            { "underwater", "Underwater" },
            { "step", "Step" },
            { "handrail", "Handrail" },
        };

        // The words as one pattern in list order; each match takes its whole phrase, so a
        // shorter word inside it is not read again.
        static readonly Regex MountPattern = new Regex(string.Join("|",
            Enumerable.Range(0, MountWords.GetLength(0)).Select(i => Regex.Escape(MountWords[i, 0]))));

        // The mount filter's word list: the catalogue's and the rows'
        // mounting first, else hinted from the article's type and
        // catalogue name.
        public static string[] MountTokens(string prop, List<LightVariant> rows,
            string type, string catName)
        {
            var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            void Scan(string s)
            {
                if (string.IsNullOrEmpty(s)) return;
                var low = s.ToLowerInvariant();
                foreach (Match m in MountPattern.Matches(low))
                    for (var i = 0; i < MountWords.GetLength(0); i++)
                        if (m.Value == MountWords[i, 0]) { set.Add(MountWords[i, 1]); break; }
            }
            Scan(prop);
            if (rows != null) foreach (var r in rows) if (r != null) Scan(r.Mounting);
            // Type and catalogue name are read only when the stated mounting gives nothing, so
            // hints never add to real data.
            if (set.Count == 0)
            {
                Scan(type);
                Scan(catName);
            }
            return Tokens(set);
        }

    }
}
