/*
 * Reads a piece's size rows for choice and display. Resolve picks the row a preset points at, by
 * id first, then by label narrowed by finish. LabelOf, Dims, Line, Title, Said and their variants
 * turn a row's cells into text, each falling back to the next source when one is empty. Mm parses
 * the first number in a cell and underlies the numeric helpers, including InterimSpanMeters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static class FurnitureSizes
    {
        /// <summary>
        /// None means nothing to choose, One means Size holds the single row, and Pick means
        /// Candidates holds several rows to choose from.
        /// </summary>
        public enum Ask { None, One, Pick }

        public sealed class Choice
        {
            public Ask Ask;
            public BlockSize Size;
            public List<BlockSize> Candidates = new List<BlockSize>();
            /// <summary>
            /// Set only when a preset label matched no row, holding that trimmed label.
            /// </summary>
            public string LooseLabel;
        }

        public static Choice Resolve(IList<BlockSize> sizes, string presetLabel, string presetFinish)
        {
            return Resolve(sizes, null, presetLabel, presetFinish);
        }

        /// <summary>
        /// An id matching a row exactly, case included, wins at once. Otherwise the label, compared
        /// with LabelOf ignoring case, filters the rows, and no match gives None. A finish narrows
        /// the match only if some row has it, so an unknown finish leaves every label match open.
        /// </summary>
        public static Choice Resolve(IList<BlockSize> sizes, string presetSizeId, string presetLabel, string presetFinish)
        {
            Choice outp = new Choice();
            List<BlockSize> all = (sizes ?? new List<BlockSize>()).Where(s => s != null).ToList();
            if (!string.IsNullOrWhiteSpace(presetSizeId))
            {
                BlockSize byId = all.FirstOrDefault(s => string.Equals(s.Id, presetSizeId.Trim(), StringComparison.Ordinal));
                if (byId != null)
                {
                    outp.Ask = Ask.One;
                    outp.Size = byId;
                    return outp;
                }
            }

            List<BlockSize> open = all;
            if (!string.IsNullOrWhiteSpace(presetLabel))
            {
                string want = presetLabel.Trim();
                List<BlockSize> named = all.Where(s => string.Equals(
                    LabelOf(s), want, StringComparison.OrdinalIgnoreCase)).ToList();
                if (named.Count == 0)
                {
                    outp.Ask = Ask.None;
                    outp.LooseLabel = want;
                    return outp;
                }
                if (!string.IsNullOrWhiteSpace(presetFinish))
                {
                    List<BlockSize> matched = named.Where(s => string.Equals(
                        (s.Finish ?? "").Trim(), presetFinish.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                    if (matched.Count > 0) named = matched;
                }
                open = named;
            }

            // Empty only when there were no rows at all: a label with no match has already
            // returned above.
            if (open.Count == 0) { outp.Ask = Ask.None; return outp; }
            if (open.Count == 1) { outp.Ask = Ask.One; outp.Size = open[0]; return outp; }
            outp.Ask = Ask.Pick;
            outp.Candidates = open;
            return outp;
        }

        /// <summary>
        /// Falls back in order: the label, then the diameter cell as "Ø" plus its text, then the
        /// words for the row's shape spec.
        /// </summary>
        public static string LabelOf(BlockSize s)
        {
            if (s == null) return "";
            string named = (s.Label ?? "").Trim();
            if (named.Length > 0) return named;
            string d = (s.Diameter ?? "").Trim();
            if (d.Length > 0) return "Ø" + d;
            if (!string.IsNullOrWhiteSpace(s.Shape))
                return FurnitureShapes.Words(FurnitureShapes.ReadSpec(s));
            return "";
        }

        public static string Dims(BlockSize s)
        {
            if (s == null) return "";
            Func<string, string> Cell = v => (v ?? "").Trim();

            List<string> plan = new[] { Cell(s.L), Cell(s.W) }.Where(v => v.Length > 0).ToList();
            string thick = Cell(s.Thickness);
            string dia = Cell(s.Diameter);

            // Example: L 1800, W 600, Thickness 780 gives "1800 × 600 × 780 mm", and a diameter
            // cell adds " · Ø" and its text. With no L or W, D 450 and Thickness 900 give "Ø450 ×
            // 900 mm".
            if (plan.Count > 0)
            {
                List<string> dims = new List<string>(plan);
                if (thick.Length > 0) dims.Add(thick);
                string rect = string.Join(" × ", dims.ToArray()) + " mm";
                return dia.Length > 0 ? rect + " · Ø" + dia : rect;
            }
            if (dia.Length > 0)
                return "Ø" + dia + (thick.Length > 0 ? " × " + thick : "") + " mm";
            if (thick.Length > 0) return thick + " mm";
            return "";
        }

        public static string Line(BlockSize s)
        {
            if (s == null) return "";
            List<string> bits = new List<string>();

            // Shape words are added only for shapes other than rect and circle, and each part is
            // dropped where it repeats the label.
            string shape = (s.Shape ?? "").Trim().ToLowerInvariant();
            if (shape.Length > 0 && shape != "rect" && shape != "circle")
            {
                string w = FurnitureShapes.Words(FurnitureShapes.ReadSpec(s));
                if (w.Length > 0 && !string.Equals(w, LabelOf(s), StringComparison.OrdinalIgnoreCase))
                    bits.Add(w);
            }

            string d = DimsWords(s);
            if (d.Length > 0 && !string.Equals(d, LabelOf(s), StringComparison.OrdinalIgnoreCase))
                bits.Add(d);

            if (!string.IsNullOrWhiteSpace(s.Code)) bits.Add(s.Code.Trim());
            if (!string.IsNullOrWhiteSpace(s.Finish)) bits.Add(s.Finish.Trim());

            return string.Join(" · ", bits.ToArray());
        }

        public static string Title(BlockSize s)
        {
            string say = LabelOf(s);
            if (say.Length > 0) return say;
            string dim = DimsWords(s);
            return dim.Length > 0 ? dim : "(Unnamed Size)";
        }

        public static string DimsSaid(BlockSize s)
        {
            if (s == null) return "";
            double l = Mm(s.L), w = Mm(s.W), t = Mm(s.Thickness), dia = Mm(s.Diameter);
            if (l > 0 || w > 0)
            {
                string plan = Core.Types.MadeUnits.Short(l, w, t);
                return dia > 0 ? plan + " · Ø" + Core.Types.MadeUnits.Short(dia) : plan;
            }
            if (dia > 0) return "Ø" + Core.Types.MadeUnits.Short(dia, t);
            return Core.Types.MadeUnits.Short(t);
        }

        public static string DimsWords(BlockSize s)
        {
            string d = DimsSaid(s);
            if (d.Length == 0) return "";
            return Core.Types.MadeUnits.Imperial() ? d : d + " " + Core.Types.MadeUnits.Unit();
        }

        public static string Said(BlockSize s)
        {
            string shape = s == null ? "" : (s.Shape ?? "").Trim().ToLowerInvariant();
            // For shapes other than rect, rrect and circle, the label comes first; for those
            // three, the dimensions come first and the label is the fallback.
            if (shape.Length > 0 && shape != "rect" && shape != "rrect" && shape != "circle")
            {
                string named = LabelOf(s);
                if (named.Length > 0) return named;
            }
            string d = DimsSaid(s);
            if (d.Length > 0) return d;
            string l = LabelOf(s);
            return l.Length > 0 ? l : "(Unnamed Size)";
        }

        public static string SaidWithCode(BlockSize s)
        {
            if (s == null) return "";
            string code = (s.Code ?? "").Trim();
            return Said(s) + (code.Length > 0 ? " · " + code : "");
        }

        public static string LongWords(string itemName, BlockSize s)
        {
            return WithoutName(itemName, LabelOf(s));
        }

        public static string ShortWords(string itemName, BlockSize s)
        {
            string w = LongWords(itemName, s);
            // Empty when the words are over 16 characters or say the same as Said, ignoring case.
            if (w.Length == 0 || w.Length > 16) return "";
            if (string.Equals(w, Said(s), StringComparison.OrdinalIgnoreCase)) return "";
            return w;
        }

        /// <summary>
        /// Strips a leading item name from words. With name "Bench", "Bench · Oak" gives "Oak".
        /// "Benches" is kept whole because a letter follows the name, and "Bench -" is kept whole
        /// because nothing is left once the separators go.
        /// </summary>
        public static string WithoutName(string itemName, string words)
        {
            string w = (words ?? "").Trim();
            string name = (itemName ?? "").Trim();
            if (name.Length == 0 || w.Length <= name.Length) return w;
            if (!w.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return w;
            if (char.IsLetterOrDigit(w[name.Length])) return w;
            string rest = w.Substring(name.Length).TrimStart(' ', '·', '-', '–', '—', ',', ':', '|', '/');
            return rest.Length > 0 ? rest : w;
        }

        public static string Summary(BlockSize s)
        {
            string line = Line(s);
            return Title(s) + (line.Length > 0 ? " (" + line + ")" : "");
        }

        public static string KeyOf(BlockSize s)
        {
            if (s == null) return "";
            // The key is built from the label and the trimmed finish, with the two middle parts
            // empty.
            return CountEngine.VariantKeyOf(LabelOf(s), "", "", (s.Finish ?? "").Trim()) ?? "";
        }

        public static bool IsBlockSymbol(CategorySymbol s)
        {
            // A symbol counts as a block when it is neither hatch nor linear and has a source
            // path.
            return s != null && !s.IsHatch && !s.IsLinear && !string.IsNullOrEmpty(s.SourceRelPath);
        }

        /// <summary>
        /// Uses the diameter, else the larger of L and W, in metres: L 1800 and W 600 give 1.8. A
        /// span under 0.01 m or over 50 m gives 0, as does a row with no size.
        /// </summary>
        public static double InterimSpanMeters(BlockSize s)
        {
            if (s == null) return 0;
            double dia = Mm(s.Diameter);
            if (dia <= 0) dia = Math.Max(Mm(s.L), Mm(s.W));
            if (dia <= 0) return 0;
            double m = dia / 1000.0;
            return (m >= 0.01 && m <= 50.0) ? m : 0;
        }

        public static double Mm(string cell)
        {
            if (string.IsNullOrWhiteSpace(cell)) return 0;
            // Takes the first run starting with a digit, allowing plain, no-break and narrow
            // no-break spaces inside it and one decimal part.
            Match m = Regex.Match(cell, @"\d[\d\s\u00A0\u202F]*(?:[.,]\d+)?");
            if (!m.Success) return 0;
            string t = Regex.Replace(m.Value, @"[\s\u00A0\u202F]", "");
            // A comma followed by exactly three final digits is a thousands mark, anything else a
            // decimal comma: "1 800" and "1,800" both give 1800, and "12,5" gives 12.5.
            t = Regex.IsMatch(t, @",\d{3}$") ? t.Replace(",", "") : t.Replace(",", ".");
            double v;
            // Unparsable and zero values come back as 0, which callers read as no value.
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0 ? v : 0;
        }
    }
}
