using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Code patterns for the catalogue: the code is configurable, with a
    /// built-in default so nothing breaks.
    ///
    /// TOKENS: {ITEM} item-name initials, {SIZE} length+width in cm
    /// (mm/10), {L}, {W}, {THK} thickness digits, {FINISH}, {PATTERN},
    /// {PLACEMENT} (first letters), and {COLOUR}, the colour letters.
    /// When the pattern has no {COLOUR}, the colour letters are appended.
    /// </summary>
    public static class VariantCode
    {
        public const string SettingKey = "hs_variant_code_pattern";
        public const string DefaultPattern = "{ITEM}{SIZE}{FINISH}{PATTERN}{THK}";
        /// <summary>
        /// Control characters are used as marks because they cannot occur in a typed pattern or
        /// size, so they never collide with real text.
        /// </summary>
        private const char SecondMark = '\x3';

        public static string Pattern()
        {
            string p = null;
            try
            {
                p = Db.GetSetting(SettingKey);
            }
            catch { /* Settings unavailable — built-in default */ }
            // A blank or unreadable setting falls back to the default; a set pattern is used
            // trimmed.
            return string.IsNullOrWhiteSpace(p) ? DefaultPattern : p.Trim();
        }

        /// <summary>A catalogue code for an item's variant under the active
        /// pattern. A size set's code is decided against the item's other
        /// declared variants.</summary>
        public static string Of(BlockDef def, string variantKey)
        {
            string size, placement, pattern, finish, colourSlot;
            CountEngine.SplitVariantKey(variantKey ?? "", out size, out placement, out pattern, out finish, out colourSlot);
            // Only a size set needs the sibling variants; any other size is coded on its own.
            if (def != null && Lay.SizeSets.IsSet(size))
            {
                List<string> declared = null;
                try { declared = Db.GetDeclaredVariants(def.Id); }
                catch (Exception ex) { Fault.Note("VariantCode — the item's variants were not read for a set's code", ex); }
                // Each sibling's colour letters are worked out from its own slot, so the
                // comparison uses the code that sibling really prints.
                return Of(def.Name,
                    size, placement, pattern, finish,
                    Pattern(), ColourCodeOf(def, colourSlot),
                    declared, variantKey, slot => ColourCodeOf(def, slot));
            }
            return Of(def == null ? null : def.Name,
                size, placement, pattern, finish,
                Pattern(), ColourCodeOf(def, colourSlot));
        }

        /// <summary>A size set's code: it prints the set's bigger size only,
        /// unless another declared variant of the item (of a different size)
        /// would then print the very same code; then both sizes are
        /// printed.</summary>
        public static string Of(string itemName,
            string size, string placement, string pattern, string finish, string codePattern, string colourCode,
            IEnumerable<string> siblingKeys, string ownKey, Func<string, string> colourCodeOf)
        {
            string raw = Of(itemName, size, placement, pattern, finish,
                codePattern, colourCode);
            if (!Lay.SizeSets.IsSet(size) || siblingKeys == null) return raw;

            foreach (string k in siblingKeys)
            {
                // The variant's own key is skipped; a null ownKey becomes a mark that no stored
                // key equals, so nothing is skipped by mistake.
                if (string.IsNullOrEmpty(k) || string.Equals(k, ownKey ?? "\x1", StringComparison.Ordinal)) continue;
                string sSize, sPlace, sPat, sFin, sSlot;
                CountEngine.SplitVariantKey(k, out sSize, out sPlace, out sPat, out sFin, out sSlot);
                // A sibling with the same size, spaces ignored, is a variation of this variant's
                // own measure, not a clash.
                if (string.Equals((sSize ?? "").Replace(" ", ""), (size ?? "").Replace(" ", ""), StringComparison.OrdinalIgnoreCase)) continue; // the OWN measure
                string q;
                try { q = Of(itemName,
                    sSize, sPlace, sPat, sFin,
                    codePattern, colourCodeOf == null ? "" : colourCodeOf(sSlot)); }
                catch { continue; }
                if (!string.Equals(q, raw, StringComparison.Ordinal)) continue;
                // On a clash the two sizes travel joined by SecondMark, and the {SIZE} token then
                // prints both. Example: a set with a bigger size of 600×400 and a second of
                // 400×400 prints "6040" then "4040".
                return Of(itemName,
                    Lay.SizeSets.Biggest(size) + SecondMark + Lay.SizeSets.Second(size),
                    placement, pattern, finish, codePattern, colourCode);
            }
            return raw;
        }

        /// <summary>The colour letters of an item's colour slot; "" when
        /// there is no slot or the letters could not be read.</summary>
        public static string ColourCodeOf(BlockDef def, string colourSlot)
        {
            if (def == null || string.IsNullOrEmpty(colourSlot)) return "";
            try
            {
                return VariantColours.Code(ItemColours.Of(Db.ItemProps(def.Id)), colourSlot);
            }
            catch (Exception ex) { Fault.Note("VariantCode — the colour letters were not read", ex); return ""; }
        }

        /// <summary>
        /// A code under a pattern, with the colour letters put where
        /// {COLOUR} stands, or appended when the pattern has no {COLOUR}.
        /// </summary>
        public static string Of(string itemName,
            string size, string placement, string pattern, string finish, string codePattern, string colourCode)
        {
            string pat = string.IsNullOrWhiteSpace(codePattern) ? DefaultPattern : codePattern;
            // {COLOUR} is swapped for a placeholder before the tokens are read, so the colour
            // letters are never read as a token themselves.
            string core = Of(itemName, size, placement, pattern, finish,
                pat.Replace("{COLOUR}", "\x2").Replace("{colour}", "\x2"));
            string colour = colourCode ?? "";
            // A pattern without {COLOUR} still gets the colour letters, appended at the end.
            if (core.IndexOf('\x2') < 0) return core + colour;
            return core.Replace("\x2", colour);
        }

        public static string Of(string itemName,
            string size, string placement, string pattern, string finish, string codePattern)
        {
            string mSize = "";
            // The second size is split off before SplitSize, which would otherwise read the mark
            // into the length.
            int markAt = (size ?? "").IndexOf(SecondMark);
            if (markAt >= 0)
            {
                mSize = size.Substring(markAt + 1);
                size = size.Substring(0, markAt);
            }

            string l, w, t;
            SplitSize(size, out l, out w, out t);
            StringBuilder sb = new StringBuilder();
            string pat = string.IsNullOrWhiteSpace(codePattern) ? DefaultPattern : codePattern;
            int i = 0;
            while (i < pat.Length)
            {
                if (pat[i] == '{')
                {
                    int close = pat.IndexOf('}', i);
                    // A "{" with no closing "}" after it is copied as plain text.
                    if (close > i)
                    {
                        // Tokens are trimmed and upper-cased, so "{ size }" works; unknown tokens
                        // print nothing.
                        string tok = pat.Substring(i + 1, close - i - 1).Trim().ToUpperInvariant();
                        sb.Append(Token(tok, itemName, l, w, t, placement, pattern, finish));
                        if (tok == "SIZE" && mSize.Length > 0)
                        {
                            // A set's second size follows the first.
                            string l2, w2, t2;
                            SplitSize(mSize, out l2, out w2, out t2);
                            sb.Append(Cm(l2) + Cm(w2));
                        }
                        i = close + 1;
                        continue;
                    }
                }
                sb.Append(pat[i]);
                i++;
            }
            return sb.ToString();
        }

        private static string Token(string tok, string item,
            string l, string w, string t,
            string placement, string pattern, string finish)
        {
            switch (tok)
            {
                case "ITEM": return Initials(item);
                case "SIZE":
                    return Cm(l) + Cm(w);
                case "L": return Cm(l);
                case "W": return Cm(w);
                case "THK": return Digits(t);
                case "FINISH": return Initial(finish);
                case "PATTERN": return Initial(pattern);
                case "PLACEMENT": return Initial(placement);
                default: return "";
            }
        }

        public static string Initials(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            StringBuilder sb = new StringBuilder();
            // One character per word: the first letter or digit after any separator. Example:
            // "Grey stone 60" gives "GS6".
            bool start = true;
            foreach (char c in name)
            {
                if (char.IsLetterOrDigit(c))
                {
                    if (start) sb.Append(char.ToUpperInvariant(c));
                    start = false;
                }
                else start = true;
            }
            return sb.ToString();
        }

        private static string Initial(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            foreach (char c in s)
                if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
            return "";
        }

        /// <summary>A millimetre measure's digits written in cm.</summary>
        private static string Cm(string mm)
        {
            string v = Digits(mm);
            if (v.Length == 0) return "";
            double n;
            if (!double.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out n)) return v;
            // Millimetres to centimetres. Example: "600" gives "60" and "605" gives "60.5"; the
            // "0.#" format keeps one decimal.
            n = n / 10d;
            return n == Math.Floor(n) ? ((long)n).ToString(CultureInfo.InvariantCulture)
                                      : n.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string Digits(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s.Trim())
                if (char.IsDigit(c) || c == '.') sb.Append(c);
            // A trailing dot is dropped, so "40." gives "40". Commas are dropped, so "40,5" reads
            // as "405".
            return sb.ToString().TrimEnd('.');
        }

        /// <summary>Length, width and thickness digits from a size label.</summary>
        public static void SplitSize(string size, out string l, out string w, out string t)
        {
            l = w = t = "";
            if (string.IsNullOrWhiteSpace(size)) return;
            // A size set is read by its bigger size.
            if (Lay.SizeSets.IsSet(size))
                size = Lay.SizeSets.Biggest(size);
            // x, X and * are all read as the × separator; missing parts stay "".
            string[] p = size.Replace('x', '×').Replace('X', '×').Replace('*', '×').Split('×');
            if (p.Length > 0) l = p[0].Trim();
            if (p.Length > 1) w = p[1].Trim();
            if (p.Length > 2) t = p[2].Trim();
        }

        /// <summary>The size's length × width without thickness; a size
        /// set prints its words.</summary>
        public static string SizeOnly(string size)
        {
            if (Lay.SizeSets.IsSet(size))
                return Lay.SizeSets.Words(size);
            string l, w, t;
            SplitSize(size, out l, out w, out t);
            // A label that gives no length is returned as it stands.
            if (l.Length == 0) return size ?? "";
            return w.Length > 0 ? l + "×" + w : l;
        }

        /// <summary>The size's thickness as it is shown; "—" when there
        /// is none.</summary>
        public static string ThicknessOf(string size)
        {
            string l, w, t;
            SplitSize(size, out l, out w, out t);
            double v;
            // A comma is read as the decimal point; a thickness that is not a number is shown as
            // typed, with " mm" added.
            if (t.Length > 0 && double.TryParse(t.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v))
                return Core.Types.MadeUnits.Said(v);
            return t.Length > 0 ? t + " mm" : "—";
        }


    }
}
