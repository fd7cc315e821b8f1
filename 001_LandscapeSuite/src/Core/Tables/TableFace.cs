/*
 * Holds the sizing, text-classification and colour rules for drawing schedule tables. Row heights
 * come from the text height through the margin and line-spacing helpers, and picture rows are at
 * least PictureRows text heights tall. KindOf and AlignOf choose a column's alignment from its key
 * and its cell texts, using ReadsAsNumber. BotanicalRuns splits a plant name into italic and
 * upright runs, which BotanicalMText writes as MText. The window and Magnify helpers relate a
 * picture cell's height to a 1000 mm window, and the colour helpers parse, lighten and darken hex
 * colours and convert colour modes to and from words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LandscapeSuite.Core.Tables
{
    public static class TableFace
    {
        public const int Version = 2;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public const double PictureRows = 4.0;
        public const double TitleScale = 1.4;
        public const double LineSpacing = 5.0 / 3.0;
        public const double SymbolAspect = 48.0 / 30.0;
        public const double PhotoAspect = 4.0 / 3.0;
        public const double WindowMm = 1000.0;
        public const double PaleStrength = 0.45;
        public const double DarkFactor = 0.5;

        public static string CountWord => BillUnits.CountWord();

        /// <summary>
        /// These unit words mean a plain count; they are compared trimmed and lower-case, and null
        /// reads as empty, which is not a count word.
        /// </summary>
        public static bool IsCountWord(string unit)
        {
            string u = (unit == null ? "" : unit).Trim().ToLowerInvariant();
            return u == "no." || u == "ea" || u == "no" || u == "pcs"
                || u == "pc" || u == "nr" || u == "nos.";
        }

        /// <summary>
        /// For example, (3, "Paving") gives "3 · Paving".
        /// </summary>
        public static string SectionWords(int number, string name)
            => number.ToString(Inv) + " · " + name;

        /// <summary>
        /// Margins grow with text height but never go below fixed minimums: th 2.5 gives a vertical
        /// margin of 1.2, not 1.0, and a horizontal margin of 1.4, not 1.25.
        /// </summary>
        public static double VMarginMm(double th) => Math.Max(1.2, th * 0.4);
        public static double HMarginMm(double th) => Math.Max(1.4, th * 0.5);

        /// <summary>
        /// The first line is one text height, and each further line adds th × 5/3, plus top and
        /// bottom margins. For example, th 2.5 with 2 lines gives 2.5 + 4.17 + 2.4 ≈ 9.07. Zero or
        /// negative line counts count as one line.
        /// </summary>
        public static double TextRowMm(double th, int lines)
        {
            int n = Math.Max(1, lines);
            return th + (n - 1) * th * LineSpacing + 2.0 * VMarginMm(th);
        }

        public static double PictureRowMm(double th) => PictureRows * th;

        /// <summary>
        /// A picture row is the taller of PictureRowMm and its text; th 2.5 with 2 lines gives
        /// max(10, 9.07) = 10.
        /// </summary>
        public static double RowMm(double th, int lines, bool picture)
        {
            double text = TextRowMm(th, lines);
            return picture ? Math.Max(PictureRowMm(th), text) : text;
        }

        /// <summary>
        /// Counts only '\n', so "a\r\nb" is 2 lines; null or empty text is 1 line.
        /// </summary>
        public static int Lines(string text)
        {
            if (string.IsNullOrEmpty(text)) return 1;
            int n = 1;
            foreach (char ch in text) if (ch == '\n') n++;
            return n;
        }

        /// <summary>
        /// Largest scale that fits a w × h extent inside the frame: 200 × 100 in 50 × 40 gives
        /// min(0.25, 0.4) = 0.25. If one side is near zero, only the other side limits the scale. A
        /// bad frame, or both sides near zero, gives 0.
        /// </summary>
        public static double FitScale(double w, double h, double frameW, double frameH)
        {
            if (!(frameW > 0) || !(frameH > 0)) return 0;
            if (!(w > 1e-12) && !(h > 1e-12)) return 0;
            double fw = w > 1e-12 ? frameW / w : double.MaxValue;
            double fh = h > 1e-12 ? frameH / h : double.MaxValue;
            return Math.Min(fw, fh);
        }

        /// <summary>
        /// A picture column wins, then "code", then the listed numeric keys; otherwise the cells
        /// decide. Blank cells and dash placeholders are skipped, and one non-numeric cell makes
        /// the column Words. A column with no real values is also Words.
        /// </summary>
        public static ColKind KindOf(string key, bool picture, IEnumerable<string> cells)
        {
            if (picture) return ColKind.Picture;
            if (string.Equals(key, "code", StringComparison.OrdinalIgnoreCase)) return ColKind.Code;
            if (key != null && NumberKeys.Contains(key)) return ColKind.Number;
            bool any = false;
            if (cells != null)
                foreach (var raw in cells)
                {
                    string t = (raw ?? "").Trim();
                    if (t.Length == 0 || t == "—" || t == "-") continue;
                    if (!ReadsAsNumber(t)) return ColKind.Words;
                    any = true;
                }
            return any ? ColKind.Number : ColKind.Words;
        }

        /// <summary>
        /// Numbers align right, words align left, and code and picture columns are centred.
        /// </summary>
        public static CellAlign AlignOf(ColKind k)
            => k == ColKind.Number ? CellAlign.Right
             : k == ColKind.Words ? CellAlign.Left
             : CellAlign.Center;

        /// <summary>
        /// Accepts an optional approximate mark and spaces, then a run of digits mixed with commas,
        /// points, spaces and dashes, such as "1,200" or "2 – 3". After that comes an optional
        /// suffix of at most six characters with no digit in it. "≈ 12 m" passes, and "12 m2" fails
        /// because of the digit in its suffix.
        /// </summary>
        public static bool ReadsAsNumber(string t)
        {
            if (string.IsNullOrEmpty(t)) return false;
            int i = 0;
            if (t[0] == '\u2248' || t[0] == '~')
                for (i = 1; i < t.Length && t[i] == ' '; i++) { }
            int digits = 0;
            for (; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsDigit(c)) { digits++; continue; }
                if (c == '.' || c == ',' || c == ' ' || c == '\u2013' || c == '-') continue;
                break;
            }
            if (digits == 0) return false;
            string rest = t.Substring(i).Trim();
            if (rest.Length == 0) return true;
            if (rest.Length > 6) return false;
            foreach (char c in rest) if (char.IsDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// Reads the leading number and drops thousands commas once a digit or point has been read:
        /// "1,200.5 mm" gives 1200.5 and "~ 40" gives 40. Blank text, text with no leading digits,
        /// or a malformed run such as "1.2.3" gives NaN.
        /// </summary>
        public static double LeadNumber(string t)
        {
            if (string.IsNullOrWhiteSpace(t)) return double.NaN;
            string r = t.Trim();
            int i = 0;
            if (r[0] == '\u2248' || r[0] == '~') for (i = 1; i < r.Length && r[i] == ' '; i++) { }
            var sb = new StringBuilder();
            for (; i < r.Length; i++)
            {
                char c = r[i];
                if (char.IsDigit(c) || c == '.') sb.Append(c);
                else if (c == ',' && sb.Length > 0) continue;
                else break;
            }
            double v;
            return sb.Length > 0
                && double.TryParse(sb.ToString(), System.Globalization.NumberStyles.Float, Inv, out v)
                     ? v : double.NaN;
        }

        /// <summary>
        /// Splits a name into runs flagged true for italic. Text outside quotes is italic, and a
        /// quoted part, quotes included, is upright: Acer 'Red' gives "Acer " (true) and "'Red'"
        /// (false). A quote that is never closed leaves the rest of the name upright.
        /// </summary>
        public static List<KeyValuePair<string, bool>> BotanicalRuns(string name)
        {
            var runs = new List<KeyValuePair<string, bool>>();
            string s = name ?? "";
            if (s.Length == 0) return runs;
            var sb = new StringBuilder();
            bool inItalic = false;
            char close = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!inItalic && IsOpenQuote(c, s, i))
                {
                    if (sb.Length > 0) { runs.Add(new KeyValuePair<string, bool>(sb.ToString(), true)); sb.Clear(); }
                    inItalic = true;
                    close = CloseOf(c);
                    sb.Append(c);
                }
                else
                {
                    sb.Append(c);
                    if (inItalic && c == close && sb.Length > 1)
                    {
                        runs.Add(new KeyValuePair<string, bool>(sb.ToString(), false));
                        sb.Clear();
                        inItalic = false;
                    }
                }
            }
            if (sb.Length > 0) runs.Add(new KeyValuePair<string, bool>(sb.ToString(), !inItalic));
            return runs;
        }

        /// <summary>
        /// Curly quotes and double quotes always open a run. A straight apostrophe opens one only
        /// at the start or after a space, so an apostrophe inside a word does not start a quote.
        /// </summary>
        private static bool IsOpenQuote(char ch, string s, int i)
        {
            if (ch == '\u2018' || ch == '\u201C' || ch == '"') return true;
            return ch == '\'' && (i == 0 || s[i - 1] == ' ');
        }
        /// <summary>
        /// Curly quotes close with their partner, and straight quotes close with themselves.
        /// </summary>
        private static char CloseOf(char open)
            => open == '\u2018' ? '\u2019' : open == '\u201C' ? '\u201D' : open;

        /// <summary>
        /// Italic runs are wrapped in a font group with bold off and italic on (b0, i1), using
        /// Arial when no font is given. Upright runs are written as converted text with no group.
        /// </summary>
        public static string BotanicalMText(string name, string font)
        {
            var sb = new StringBuilder();
            string f = string.IsNullOrEmpty(font) ? "Arial" : font;
            foreach (var r in BotanicalRuns(name))
                sb.Append(r.Value
                    ? "{\\f" + f + "|b0|i1|c0|p34;" + TableRules.ToMText(r.Key) + "}"
                    : TableRules.ToMText(r.Key));
            return sb.ToString();
        }

        /// <summary>
        /// Same font group as the italic runs, but with bold on and italic off.
        /// </summary>
        public static string BoldMText(string text, string font)
        {
            string f = string.IsNullOrEmpty(font) ? "Arial" : font;
            return "{\\f" + f + "|b1|i0|c0|p34;" + TableRules.ToMText(text) + "}";
        }

        /// <summary>
        /// Builds a two-line heading for the size keys: "mature_spread_m" gives "Mature", a line
        /// break, then "Spread (word)", and "pot_size_cm" gives "Pot", a line break, then "(word)".
        /// The word comes from the given unit, or from the current unit when none is given. Any
        /// other key gives null.
        /// </summary>
        public static string SizeHeading(string key, string unit)
        {
            string head; string dim;
            switch (key ?? "")
            {
                case "install_height_m": head = "Install"; dim = "Height"; break;
                case "install_spread_m": head = "Install"; dim = "Spread"; break;
                case "mature_height_m":  head = "Mature";  dim = "Height"; break;
                case "mature_spread_m":  head = "Mature";  dim = "Spread"; break;
                case "pot_size_cm":      head = "Pot";     dim = "";       break;
                default: return null;
            }
            string word = LandscapeSuite.Core.Types.MadeUnits.WordOf(
                string.IsNullOrEmpty(unit) ? LandscapeSuite.Core.Types.MadeUnits.Unit() : unit);
            return head + "\n" + (dim.Length > 0 ? dim + " " : "") + "(" + word + ")";
        }

        public static string DimensionsHeader => LandscapeSuite.Core.Types.MadeUnits.DimensionsHeading();

        /// <summary>
        /// Needs a positive length and width, else returns null. Thickness is added only when it is
        /// positive, giving "L × W" or "L × W × T".
        /// </summary>
        public static string DimensionsText(double l, double w, double t)
        {
            if (!(l > 0) || !(w > 0)) return null;
            string s = N(l) + " \u00D7 " + N(w);
            if (t > 0) s += " \u00D7 " + N(t);
            return s;
        }

        private static string N(double v) => LandscapeSuite.Core.Types.MadeUnits.Box(v);

        /// <summary>
        /// Scale of a 1000 mm window shown in a cell of this height: a 10 mm cell gives 0.01. Zero
        /// or negative heights give 0.
        /// </summary>
        public static double WindowScale(double cellHmm)
            => cellHmm > 0 ? cellHmm / WindowMm : 0;

        /// <summary>
        /// Ratio of the window to a picture row: th 2.5 gives 1000 / 10 = 100.
        /// </summary>
        public static double WindowDenominator(double th)
            => th > 0 ? WindowMm / PictureRowMm(th) : 0;

        /// <summary>
        /// Smallest power of two that makes one unit reach 1, within rounding, once scaled into the
        /// cell, capped at 1024. A 50 mm unit in a 10 mm cell scales to 0.5 at 0.01 and so needs
        /// ×2. The tolerance keeps float error from doubling an exact fit, and bad inputs give 1.
        /// </summary>
        public static int Magnify(double unitMm, double cellHmm)
        {
            double s = WindowScale(cellHmm);
            if (!(unitMm > 0) || !(s > 0)) return 1;
            int m = 1;
            while (unitMm * s * m < 0.999999999 && m < 1024) m *= 2;
            return m;
        }

        /// <summary>
        /// 1 or less shows nothing; otherwise the word looks like "×4".
        /// </summary>
        public static string MagnifyWord(int m)
            => m <= 1 ? "" : "\u00D7" + m.ToString(Inv);

        /// <summary>
        /// Display labels in Off, Pale, Full order; ColourWord and ColourOf use lower-case stored
        /// words instead.
        /// </summary>
        public static readonly string[] ColourWords = { "Off", "Pale", "Full" };
        public static string ColourWord(TableColour c)
        {
            switch (c)
            {
                case TableColour.Full: return "full";
                case TableColour.Pale: return "pale";
                default:               return "off";
            }
        }
        /// <summary>
        /// Unknown or null words fall back to Off, so Full and Pale round-trip through ColourWord,
        /// and any other mode reads back as Off.
        /// </summary>
        public static TableColour ColourOf(string word)
        {
            string w = (word ?? "").Trim().ToLowerInvariant();
            if (w == "full") return TableColour.Full;
            if (w == "pale") return TableColour.Pale;
            return TableColour.Off;
        }

        /// <summary>
        /// Accepts exactly six hex digits, with an optional leading '#' and surrounding spaces, so
        /// "#FF8000" gives 255, 128, 0. Anything else returns false with all three values at 0.
        /// </summary>
        public static bool Rgb(string hex, out int r, out int g, out int b)
        {
            r = g = b = 0;
            string h = (hex ?? "").Trim().TrimStart('#');
            if (h.Length != 6) return false;
            int n;
            if (!int.TryParse(h, System.Globalization.NumberStyles.HexNumber, Inv, out n)) return false;
            r = (n >> 16) & 255;
            g = (n >> 8) & 255;
            b = n & 255;
            return true;
        }

        /// <summary>
        /// Components are clamped to 0–255 and written as upper-case two-digit hex.
        /// </summary>
        public static string Hex(int r, int g, int b)
            => "#" + Clamp(r).ToString("X2", Inv) + Clamp(g).ToString("X2", Inv) + Clamp(b).ToString("X2", Inv);

        private static int Clamp(int v) => v < 0 ? 0 : v > 255 ? 255 : v;

        /// <summary>
        /// Moves each component toward white while keeping 45% of its distance from white. 0
        /// becomes round(140.25) = 140, so "#000000" gives "#8C8C8C", and white stays white.
        /// Invalid input gives null.
        /// </summary>
        public static string PaleOf(string hex)
        {
            int r, g, b;
            if (!Rgb(hex, out r, out g, out b)) return null;
            Func<int, int> lift = c => (int)Math.Round(255 - (255 - c) * PaleStrength);
            return Hex(lift(r), lift(g), lift(b));
        }

        /// <summary>
        /// Halves each component. Math.Round sends halves to the even number, so 255 becomes 128
        /// and 125 becomes 62.
        /// </summary>
        public static string DarkOf(string hex)
        {
            int r, g, b;
            if (!Rgb(hex, out r, out g, out b)) return null;
            return Hex((int)Math.Round(r * DarkFactor),
                       (int)Math.Round(g * DarkFactor),
                       (int)Math.Round(b * DarkFactor));
        }

        /// <summary>
        /// A plot style name that contains "monochrome", in any case, counts as printing black;
        /// null or empty does not.
        /// </summary>
        public static bool CtbPrintsBlack(string ctb)
        {
            if (string.IsNullOrEmpty(ctb)) return false;
            return ctb.IndexOf("monochrome", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string PrintsBlackWords(string ctb)
            => "Plots with " + ctb + ": a table's colour prints black";

        /// <summary>
        /// Keys whose columns count as numeric whatever their cells hold, matched without regard to
        /// case.
        /// </summary>
        private static readonly HashSet<string> NumberKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "qty", "pieces", "run", "seats", "seats_all", "area_m2",
            "length_m", "plants", "wattage", "colour_temp", "beam_angle",
            "install_height_m", "install_spread_m", "mature_height_m",
            "mature_spread_m", "pot_size_cm", "spacing_per_m2",
            "mount_height"
        };
    }
}
