using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The naming rules of the library: domain and kind codes, part codes, and names that are
    /// safe to use for files and folders.
    /// </summary>
    public static class LibraryLayout
    {
        // ── The naming rules ────────────────────────────────────────────────────

        /// <summary>
        /// What no Windows file or folder name may contain.  <c>&lt; &gt; : " / \ | ? *</c> plus
        /// the control characters.
        /// </summary>
        public static readonly char[] BadNameChars = BuildBad("\"<>|:*?\\/");

        /// <summary>
        /// What no path may contain: the control characters and <c>" &lt; &gt; | * ?</c>.  Unlike
        /// <see cref="BadNameChars"/>, path separators and <c>:</c> are allowed.  Spaces are
        /// allowed in both.
        /// </summary>
        public static readonly char[] BadPathChars = BuildBad("\"<>|*?");

        /// <summary>
        /// Codes 0 to 31 are the control characters. The extra characters are added after them with
        /// no check for duplicates.
        /// </summary>
        static char[] BuildBad(string extra)
        {
            var set = new List<char>();
            for (int i = 0; i < 32; i++) set.Add((char)i);
            set.AddRange(extra.ToCharArray());
            return set.ToArray();
        }

        /// <summary>
        /// The domain code for a root category: SOFT / HARD / LITE for softscape / hardscape /
        /// lighting; furniture, details, annotation and the rest get their own codes.  Roots not
        /// named are built from their own letters, so a new root never has to wait for a code.
        /// </summary>
        public static string DomainCode(string rootCategory)
        {
            switch ((rootCategory ?? "").Trim().ToLowerInvariant())
            {
                case "softscape":               return "SOFT";
                case "hardscape":               return "HARD";
                case "lighting":                return "LITE";
                case "furniture":               return "FURN";
                case "details":                 return "DTL";
                case "annotation":              return "ANNO";
                case "irrigation":              return "IRR";
                case "mep":                     return "MEP";
                // Both spellings of the roads root map to one code.
                case "roads & networks":
                case "roads":                   return "ROAD";
                case "sets":                    return "SET";
            }
            // For example, "Water Play" gives "WATE": letters only, upper case, up to four.
            return Letters(rootCategory, 4);
        }

        /// <summary>
        /// The code for a leaf category — the middle segment of a part's code.
        ///
        /// The fall-back takes the first letters of the name, which keeps it readable and stops a
        /// new category from having to wait for this list to be edited.
        /// </summary>
        public static string KindCode(string category)
        {
            switch ((category ?? "").Trim().ToLowerInvariant())
            {
                // plants
                case "tree": case "trees":      return "TREE";
                case "palm": case "palms":      return "PALM";
                // "PALML" is five letters, so kind codes are not all four long.
                case "palm-like":               return "PALML";
                case "shrubs":                  return "SHRB";
                case "hedges":                  return "HEDG";
                case "groundcover":             return "GRND";
                case "climbers":                return "CLMB";
                case "lawn":                    return "LAWN";
                case "seasonal":                return "SEAS";
                case "ornamental grass":        return "GRAS";
                case "cacti & succulents":      return "CACT";
                case "aquatic plants":          return "AQUA";
                case "indoor plants":           return "INDR";

                // lighting
                case "bollard lights":          return "BOL";
                case "pole lights":             return "POLE";
                case "uplights":                return "UP";
                case "downlight":               return "DOWN";
                case "floodlight":              return "FLOOD";
                case "spot":                    return "SPOT";
                // "WALL" and "STEP" are each given by two categories. Those parts share a middle
                // segment, so their numbers alone tell them apart.
                case "wall-mounted":            return "WALL";
                case "linear led":              return "LIN";
                case "step":                    return "STEP";
                case "floor":                   return "FLR";
                case "pendant":                 return "PEND";
                case "feature":                 return "FEAT";

                // hardscape and site
                case "garden & path":           return "PATH";
                case "portable":                return "PORT";
                case "paving":                  return "PAV";
                case "edges":                   return "EDGE";
                case "walls":                   return "WALL";
                case "steps & ramps":           return "STEP";
                case "drainage":                return "DRN";
                case "tree pits":               return "PIT";
                case "structures":              return "STRC";
                case "water features":          return "WATR";

                // details, annotation
                case "marks & callouts":        return "CALL";
                case "keynotes":                return "KEY";
                case "leaders":                 return "LEAD";
                case "levels":                  return "LEV";
                case "arrows & north":          return "ARW";
            }
            return Letters(category, 4);
        }

        /// <summary>
        /// The code a part is recorded against: <c>LS-SOFT-TREE-001</c>, the number zero-padded
        /// to three.
        /// </summary>
        public static string Code(string domain, string kind, int n)
        {
            // Numbers from 1000 up print in full, for example 1234 gives "1234", so codes are not
            // fixed width. A negative n keeps its sign.
            return "LS-" + domain + "-" + kind + "-" + n.ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>The text's letters A–Z only, in upper case, up to <paramref name="take"/>; "MISC" when there are none.</summary>
        static string Letters(string s, int take)
        {
            var b = new System.Text.StringBuilder();
            var u = (s ?? "").ToUpperInvariant();
            for (int i = 0; i < u.Length; i++)
            {
                int c = u[i];
                // Only ASCII A–Z count. Digits and accented letters are skipped, so "3D" gives
                // "D".
                if (c >= 'A' && c <= 'Z') { b.Append((char)c); if (b.Length == take) break; }
            }
            // A name with no letters A–Z, including null or empty, gives "MISC".
            return b.Length == 0 ? "MISC" : b.ToString();
        }

        /// <summary>What a catalogue category is called on disk.</summary>
        public static string FolderName(string category)
        {
            return FileName(category, "Unnamed");
        }

        /// <summary>
        /// A relative path made safe segment by segment, each segment cleaned as a file name.
        /// </summary>
        public static string SafeRel(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return rel;
            // Backslashes become '/', so the result always uses forward slashes.
            var parts = rel.Replace('\\', '/').Split('/');
            // An empty segment, such as one from a doubled or leading slash, becomes "Unnamed"
            // rather than being dropped.
            for (int i = 0; i < parts.Length; i++) parts[i] = FileName(parts[i], "Unnamed");
            return string.Join("/", parts);
        }

        /// <summary>
        /// A catalogue name made safe to call a file or a folder: trimmed, each character in
        /// <see cref="BadNameChars"/> replaced by '-', trailing dots and spaces removed.  An empty
        /// result gives <paramref name="fallback"/>, or "Unnamed".
        /// </summary>
        public static string FileName(string text, string fallback)
        {
            var chars = (text ?? "").Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (Array.IndexOf(BadNameChars, chars[i]) >= 0) chars[i] = '-';
            // Trailing dots and spaces are removed because Windows strips them from names.
            // "Bench." and "Bench" would otherwise end up as the same file.
            var s = new string(chars).TrimEnd('.', ' ');
            // A name of only dots or spaces falls back as well. Reserved device names such as
            // "CON" are not caught.
            return s.Length == 0 ? (fallback ?? "Unnamed") : s;
        }

        /// <summary>True when <paramref name="s"/> holds a character no path may hold.</summary>
        public static bool HasBadPathChars(string s)
        {
            // Null or empty text counts as having no bad characters.
            return !string.IsNullOrEmpty(s) && s.IndexOfAny(BadPathChars) >= 0;
        }
    }
}
