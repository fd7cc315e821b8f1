/*
 * Builds and reads chip keys by prefix and turns band, step and curve codes into plain display
 * labels. Parse maps a key to its kind and the text after the prefix, and ShapeIndex builds on it.
 * Ascii folds typographic characters to ASCII, and Words joins a place and an answer through it.
 */
using LandscapeSuite.Core.Borders;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core.Laying
{
    public static class LayChips
    {
        public const string SeamPrefix = "seam:";
        public const string StepPrefix = "step:";
        public const string CurveKey = "curve";
        public const string CornerPrefix = "corner:";
        public const string ShapePrefix = "shape:";
        public const string LensPrefix = "lens:";

        public static string Seam(string key) { return SeamPrefix + key; }
        public static string Step(string key) { return StepPrefix + key; }
        public static string Corner(string key) { return CornerPrefix + key; }
        public static string Shape(int i) { return ShapePrefix + i.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// "curve" must match exactly, and the prefixes are tried in order. An unknown key gives
        /// None with an empty inner. For example, "shape:7" gives Shape with "7".
        /// </summary>
        public static LayChipKind Parse(string chipKey, out string inner)
        {
            inner = "";
            if (string.IsNullOrEmpty(chipKey)) return LayChipKind.None;
            if (chipKey == CurveKey) return LayChipKind.Curve;
            if (chipKey.StartsWith(SeamPrefix, StringComparison.Ordinal)) { inner = chipKey.Substring(SeamPrefix.Length); return LayChipKind.Seam; }
            if (chipKey.StartsWith(StepPrefix, StringComparison.Ordinal)) { inner = chipKey.Substring(StepPrefix.Length); return LayChipKind.Step; }
            if (chipKey.StartsWith(CornerPrefix, StringComparison.Ordinal)) { inner = chipKey.Substring(CornerPrefix.Length); return LayChipKind.Corner; }
            if (chipKey.StartsWith(ShapePrefix, StringComparison.Ordinal)) { inner = chipKey.Substring(ShapePrefix.Length); return LayChipKind.Shape; }
            if (chipKey.StartsWith(LensPrefix, StringComparison.Ordinal)) { inner = chipKey.Substring(LensPrefix.Length); return LayChipKind.Lens; }
            return LayChipKind.None;
        }

        /// <summary>
        /// Returns -1 for a non-shape key or a non-integer index, as with "shape:x".
        /// </summary>
        public static int ShapeIndex(string chipKey)
        {
            string inner;
            int i;
            if (Parse(chipKey, out inner) != LayChipKind.Shape) return -1;
            return int.TryParse(inner, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : -1;
        }

        /// <summary>
        /// Printable ASCII is kept and the listed symbols are mapped. Any other character, control
        /// characters included, is dropped. Runs of spaces then collapse and the ends are trimmed.
        /// For example, "2 × 3 m²" becomes "2 x 3 m2".
        /// </summary>
        public static string Ascii(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch >= ' ' && ch < 0x7F) { sb.Append(ch); continue; }
                switch (ch)
                {
                    case '·': case '•': sb.Append('-'); break;
                    case '²': sb.Append('2'); break;
                    case '≈': sb.Append('~'); break;
                    case '×': sb.Append('x'); break;
                    case '‘': case '’': sb.Append('\''); break;
                    case '“': case '”': sb.Append('"'); break;
                    case '–': case '—': sb.Append('-'); break;
                }
            }
            return Regex.Replace(sb.ToString(), "  +", " ").Trim();
        }

        /// <summary>
        /// If either part is empty, the other is returned alone. Both present give "place: answer",
        /// and both empty give "".
        /// </summary>
        public static string Words(string place, string answer)
        {
            return Ascii(string.IsNullOrEmpty(answer) ? place
                       : string.IsNullOrEmpty(place) ? answer
                                                     : place + ": " + answer);
        }

        /// <summary>
        /// Null counts as empty. aIsHere swaps what "a" and "b" mean. An "in:" or "only:" suffix is
        /// compared ordinally with here, so a null here always reads as next door or theirs. For
        /// example, "in:3" with here "3" gives "Band Here". Unknown codes read "Band".
        /// </summary>
        public static string SeamWord(string code, bool aIsHere = true, string here = null)
        {
            code = code ?? "";
            switch (code)
            {
                case "none": case "": return "No Band";
                case "off": return "No Band";
                case "c": return "Centred";
                case "a": return aIsHere ? "Band Here" : "Band Next Door";
                case "b": return aIsHere ? "Band Next Door" : "Band Here";
                case "bb": return "Back to Back";
            }
            if (code.StartsWith("in:", StringComparison.Ordinal))
                return here != null && code.Substring(3) == here ? "Band Here" : "Band Next Door";
            if (code.StartsWith("only:", StringComparison.Ordinal))
                return here != null && code.Substring(5) == here ? "Only Ours" : "Only Theirs";
            return "Band";
        }

        /// <summary>
        /// Anything other than "keep" or "stop", null included, reads "Widths Differ".
        /// </summary>
        public static string StepWord(string code)
        {
            return code == "keep" ? "Keep It"
                 : code == "stop" ? "Stop Piece"
                 : "Widths Differ";
        }

        /// <summary>
        /// The result looks like "Curve: Tapered", and any other rule value reads "Auto".
        /// </summary>
        public static string CurveWord(CurveRule r)
        {
            string left = "Curve";
            string right =
                  r == CurveRule.Tapered ? "Tapered"
                : r == CurveRule.Whole ? "Whole"
                : "Auto";
            return Words(left, right);
        }
    }
}
