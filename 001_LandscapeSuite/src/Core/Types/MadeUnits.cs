using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core.Types
{
    /// <summary>The drawing's OWN distance unit: "in", "ft", "m", "cm", "mm" (the default).
    /// Formats and parses lengths stored in millimetres.</summary>
    public static class MadeUnits
    {
        /// <summary>1 in in millimetres — the one definition every inch/foot conversion here carries.</summary>
        public const double MmPerInch = 25.4;

        /// <summary>The suite's default unit.</summary>
        public const string DefaultUnit = "mm";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Reads the project's unit; null where there is none.</summary>
        public static Func<string> ProjectUnit = () =>
        {
            try
            {
                // Any failure while reading the project unit counts as "no unit", so formatting
                // falls back to mm.
                return BillUnits.ProjectUnit();
            }
            catch
            {
                return null;
            }
        };

        /// <summary>A unit name normalised to "m", "cm", "mm", "in" or "ft"; null = a unit not on
        /// the list.</summary>
        public static string Norm(string unit)
        {
            string s = (unit ?? "").Trim().ToLowerInvariant();
            switch (s)
            {
                case "m":
                case "cm":
                case DefaultUnit:
                case "in":
                case "ft":
                    return s;
                case "meters":
                case "metres":
                case "meter":
                case "metre":
                    return "m";
                case "millimeters":
                case "millimetres":
                case "millimeter":
                case "millimetre":
                    return DefaultUnit;
                case "centimeters":
                case "centimetres":
                case "centimeter":
                case "centimetre":
                    return "cm";
                case "inches":
                case "ft-in":
                case "inch":
                    // "ft-in" maps to "ft", and every other case in this group maps to "in".
                    return s == "ft-in" ? "ft" : "in";
                case "feet":
                case "foot":
                    return "ft";
                default:
                    return null;
            }
        }

        /// <summary>The project's OWN unit, normalised; null where none or not recognised.</summary>
        static string ProjectOwn()
        {
            string unit = null;
            try
            {
                // ProjectUnit is a settable field, so it can be null or replaced. Both cases fall
                // back to null, and then to mm.
                unit = ProjectUnit == null ? null : ProjectUnit();
            }
            catch
            {
                unit = null;
            }
            return Norm(unit);
        }

        /// <summary>The project's OWN unit, else the suite default mm.</summary>
        public static string Unit()
        {
            return ProjectOwn() ?? DefaultUnit;
        }

        /// <summary>True where the project carries its OWN recognised unit.</summary>
        public static bool HasProjectUnit()
        {
            return ProjectOwn() != null;
        }

        /// <summary>A sentence saying the project has no unit yet; null where the unit IS set.</summary>
        public static string NoUnitLine()
        {
            if (HasProjectUnit())
            {
                return null;
            }
            return "This project has no unit yet: sizes are shown in mm, the suite's default"
                 + " (Project Info ▸ How It Is Drawn sets it).";
        }

        /// <summary>The given unit, normalised, else the project's unit.</summary>
        static string Or(string unit)
        {
            // An unrecognised or null unit falls back to the project's unit, not to mm directly.
            return Norm(unit) ?? Unit();
        }

        /// <summary>True where the drawing is drawn in inches or feet.</summary>
        public static bool Imperial()
        {
            string u = Unit();
            return u == "in" || u == "ft";
        }

        /// <summary>The distance word printed beside a number ("mm", "m", "ft-in").</summary>
        public static string Word() { return Imperial() ? "ft-in" : Unit(); }

        /// <summary>ONE length in this project's unit: mm as "450", m as "0.450", cm as "45.0",
        /// ft-in as 1'-6"; NaN is empty.</summary>
        public static string Box(double mm) { return BoxIn(mm, Unit()); }

        /// <summary>Box under the given unit.</summary>
        public static string BoxIn(double mm, string unit)
        {
            if (double.IsNaN(mm))
            {
                return "";
            }
            switch (Or(unit))
            {
                case "m":
                    // Fixed decimals: 450 mm gives "0.450" and 45 mm in cm gives "4.5".
                    return (mm / 1000.0).ToString("0.000", Inv);
                case "cm":
                    return (mm / 10.0).ToString("0.0", Inv);
                case "in":
                case "ft":
                    // Inches and feet both print as feet-inches, so "in" never shows bare inches
                    // above 12.
                    return FeetInches(mm);
                default:
                    return Mm(mm);
            }
        }

        /// <summary>Millimetres to one decimal, no trailing unit.</summary>
        static string Mm(double mm)
        {
            // Rounding away from zero keeps 0.05 from becoming 0. A tiny negative rounds to "-0",
            // which is shown as "0".
            string s = Math.Round(mm, 1, MidpointRounding.AwayFromZero).ToString("0.#", Inv);
            return s == "-0" ? "0" : s;
        }

        /// <summary>A plain number in the project's unit, trailing zeros shed; NaN and infinity
        /// are empty text.</summary>
        public static string Plain(this double mm) { return PlainIn(mm, Unit()); }

        /// <summary>Plain under the given unit.</summary>
        public static string PlainIn(double mm, string unit)
        {
            if (double.IsNaN(mm) || double.IsInfinity(mm))
            {
                return "";
            }
            string s;
            switch (Or(unit))
            {
                case "m":
                    // "0.###" drops trailing zeros, so 450 mm gives "0.45" here, while BoxIn gives
                    // "0.450".
                    s = Math.Round(mm / 1000.0, 3, MidpointRounding.AwayFromZero).ToString("0.###", Inv);
                    break;
                case "cm":
                    s = Math.Round(mm / 10.0, 1, MidpointRounding.AwayFromZero).ToString("0.#", Inv);
                    break;
                case "in":
                case "ft":
                    return FeetInches(mm);
                default:
                    s = Mm(mm);
                    break;
            }
            return s == "-0" ? "0" : s;
        }

        /// <summary>Plain numbers joined " × ", no trailing unit word.</summary>
        public static string PlainSet(params double[] mm)
        {
            if (mm == null || mm.Length == 0)
            {
                return "";
            }
            string u = Unit();
            var parts = new string[mm.Length];
            for (int i = 0; i < mm.Length; i++)
            {
                parts[i] = PlainIn(mm[i], u);
            }
            return string.Join(" × ", parts);
        }

        /// <summary>ONE length named plainly, for a sentence: "500 mm", "5 m", "50 cm", ft-in when
        /// imperial.</summary>
        public static string Said(this double mm) { return SaidIn(mm, Unit()); }

        /// <summary>SaidIn under the given unit.</summary>
        public static string SaidIn(double mm, string unit)
        {
            if (double.IsNaN(mm) || double.IsInfinity(mm))
            {
                return "";
            }
            string u = Or(unit);
            // Infinity is checked here but not in WordsIn or BoxIn, which pass it on to the
            // formatters.
            return IsImperial(u) ? FeetInches(mm) : PlainIn(mm, u) + " " + u;
        }

        /// <summary>ONE length with its unit: empty where NaN; metric the boxed number and unit,
        /// ft-in with no extra word.</summary>
        public static string Words(double mm) { return WordsIn(mm, Unit()); }

        /// <summary>Words under the given unit.</summary>
        public static string WordsIn(double mm, string unit)
        {
            if (double.IsNaN(mm))
            {
                return "";
            }
            string u = Or(unit);
            return IsImperial(u) ? FeetInches(mm) : BoxIn(mm, u) + " " + u;
        }

        /// <summary>True where the unit is imperial, inches or feet.</summary>
        public static bool IsImperial(string unit)
        {
            string u = Norm(unit);
            return u == "in" || u == "ft";
        }

        /// <summary>The word the unit reads as, imperial as "ft-in".</summary>
        public static string WordOf(string unit)
        {
            string u = Or(unit);
            return IsImperial(u) ? "ft-in" : u;
        }

        /// <summary>The ledger's heading: "Dimensions (mm)" · "(m)" · "(ft-in)".</summary>
        public static string DimensionsHeading() { return "Dimensions (" + WordOf(Unit()) + ")"; }

        /// <summary>ONE length in the given unit as a NUMBER; imperial gives inches.</summary>
        public static double NumberIn(double mm, string unit)
        {
            string u = Or(unit);
            // Imperial always gives inches, even for "ft"; MmFrom reads imperial values back as
            // inches too.
            return IsImperial(u) ? mm / MmPerInch : mm / PerUnit(u);
        }

        /// <summary>A number in the given unit back to mm: the reverse of
        /// <see cref="NumberIn"/>.</summary>
        public static double MmFrom(double value, string unit)
        {
            string u = Or(unit);
            return IsImperial(u) ? value * MmPerInch : value * PerUnit(u);
        }

        /// <summary>Lengths joined " × " in the project's unit, the unit once at the end (none
        /// for ft-in).</summary>
        public static string Set(params double[] mm)
        {
            return SetIn(Unit(), mm);
        }
        /// <summary>Set under the given unit.</summary>
        public static string SetIn(string unit, params double[] mm)
        {
            if (mm == null || mm.Length == 0)
            {
                return "";
            }
            string u = Or(unit);
            var parts = new string[mm.Length];
            for (int i = 0; i < mm.Length; i++)
            {
                parts[i] = BoxIn(mm[i], u);
            }
            return string.Join(" × ", parts) + (IsImperial(u) ? "" : " " + u);
        }

        /// <summary>The positive lengths joined " × " without a unit, shorter where all are whole
        /// centimetres.</summary>
        public static string Short(params double[] mm) { return ShortIn(Unit(), mm); }

        /// <summary>Short under the given unit.</summary>
        public static string ShortIn(string unit, params double[] mm)
        {
            if (mm == null)
            {
                return "";
            }
            var vals = new List<double>();
            foreach (double x in mm)
            {
                if (!double.IsNaN(x) && !double.IsInfinity(x) && x > 0)
                {
                    vals.Add(x);
                }
            }
            if (vals.Count == 0)
            {
                return "";
            }
            string u = Or(unit);
            bool round = true;
            foreach (double x in vals)
            {
                // The test is whole centimetres (multiples of 10 mm), within 1e-6. Only m and cm
                // change width; mm and ft-in ignore the flag.
                if (Math.Abs(x / 10.0 - Math.Round(x / 10.0)) > 1e-6)
                {
                    round = false;
                    break;
                }
            }
            var parts = new string[vals.Count];
            for (int i = 0; i < vals.Count; i++)
            {
                double x = vals[i];
                switch (u)
                {
                    case "m":
                        // When all values are whole centimetres, m shows 2 decimals. For example,
                        // 450 mm gives "0.45".
                        parts[i] = (x / 1000.0).ToString(round ? "0.00" : "0.000", Inv);
                        break;
                    case "cm":
                        parts[i] = (x / 10.0).ToString(round ? "0" : "0.0", Inv);
                        break;
                    case "in":
                    case "ft":
                        parts[i] = FeetInches(x);
                        break;
                    default:
                        parts[i] = Mm(x);
                        break;
                }
            }
            return string.Join(" × ", parts);
        }

        /// <summary>An inch measure to the nearest 16th ("1 1/2\"", "2\"", "0\"", "-1'-1\""); the
        /// feet step up at twelve inches ("2'-6\"").</summary>
        public static string FeetInches(double mm)
        {
            // The measure is rounded to whole 16ths first. For example, 38.1 mm is 24/16 in, which
            // gives 1 1/2". Working in 16ths means the carry into feet and inches is exact.
            long a = (long)Math.Round(mm / MmPerInch * 16.0, MidpointRounding.AwayFromZero);
            bool neg = a < 0;
            if (a < 0)
            {
                a = -a;
            }
            // 192 sixteenths make one foot. For example, 30 in = 480/16 gives total 2, whole 6, r
            // 0, so the result is 2'-6".
            long total = a / 192, r16 = a % 192, whole = r16 / 16, r = r16 % 16;
            string inches = r == 0 ? whole.ToString(Inv)
                                   : (whole > 0 ? whole.ToString(Inv) + " " : "") + SixFrac(r);
            return (neg ? "-" : "") + (total > 0 ? total.ToString(Inv) + "'-" : "") + inches + "\"";
        }

        /// <summary>A fraction of an inch in 16ths lowest terms.</summary>
        static string SixFrac(long sixteenths)
        {
            long num = sixteenths, den = 16;
            // r is between 1 and 15 here, so the loop stops at an odd numerator. For example, 8/16
            // becomes 1/2 and 12/16 becomes 3/4.
            while (num % 2 == 0 && den > 1)
            {
                num /= 2;
                den /= 2;
            }
            return num.ToString(Inv) + "/" + den.ToString(Inv);
        }

        /// <summary>A size word stored in mm ("50 x 45", "290mm + 30"), its numbers shown in the
        /// project's unit; returned unchanged in mm, or where a number cannot be read.</summary>
        public static string SizeWord(string word) { return SizeWordIn(word, Unit()); }

        /// <summary>SizeWord under the given unit.</summary>
        public static string SizeWordIn(string word, string unit)
        {
            string w = word ?? "";
            string u = Or(unit);
            // A size word is returned untouched in mm, so stored text shows as it is written.
            if (u == DefaultUnit || w.Trim().Length == 0)
            {
                return w;
            }
            string[] bits = w.Split(new[] { '+' });
            var outp = new string[bits.Length];
            for (int i = 0; i < bits.Length; i++)
            {
                string seg = bits[i].Trim();
                // The trailing "mm" is removed by length 2, assuming "mm" is exactly that suffix,
                // e.g. "290mm" becomes "290".
                if (seg.ToLowerInvariant().EndsWith(DefaultUnit))
                {
                    seg = seg.Substring(0, seg.Length - 2).Trim();
                }
                string[] dims = SizeSep.Split(seg);
                if (dims.Length == 0)
                {
                    return w;
                }
                var parts = new string[dims.Length];
                for (int j = 0; j < dims.Length; j++)
                {
                    double v;
                    // A comma reads as a decimal mark here. If any number fails to parse, the
                    // whole word comes back unchanged rather than half-converted.
                    if (!double.TryParse(dims[j].Trim().Replace(',', '.'), NumberStyles.Float, Inv, out v))
                    {
                        return w;
                    }
                    parts[j] = BoxIn(v, u);
                }
                outp[i] = string.Join(" × ", parts);
            }
            return string.Join(" + ", outp);
        }

        /// <summary>A typed length to mm: a bare number takes the project's unit; "mm", "cm", "m",
        /// "in", "ft" or a trailing double quote name their own; feet-inches such as "5'-6\"";
        /// fractions such as "5 1/2".</summary>
        public static bool Parse(string text, out double mm) { return Parse(text, Unit(), out mm); }

        /// <summary>Parse where a bare number takes the given unit.</summary>
        public static bool Parse(string text, string bareUnit, out double mm)
        {
            mm = double.NaN;
            string t = (text ?? "").Trim();
            // "12,450.5" reads 12450.5; a comma not followed by groups of three digits stays the
            // decimal mark
            if (Thousands.IsMatch(t))
            {
                // Thousand separators must go before the next step turns every comma into a point.
                t = t.Replace(",", "");
            }
            string s = t.Replace(',', '.').Replace('″', '"').Replace('′', '\'')
                        .Replace("''", "\"");
            if (s.Length == 0)
            {
                return false;
            }
            Match m = FtIn.Match(s);
            if (m.Success)
            {
                double feet;
                if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, Inv, out feet))
                {
                    return false;
                }
                double inch = 0;
                string rest = m.Groups[2].Value.Trim().TrimEnd('"').Trim();
                if (rest.Length > 0 && !Mixed(rest, out inch))
                {
                    return false;
                }
                // The inches take the sign of the feet, so -1'-6" is -18 in, not -6 in.
                mm = (feet * 12.0 + (feet < 0 ? -inch : inch)) * MmPerInch;
                return true;
            }
            string u = Or(bareUnit);
            string low = s.ToLowerInvariant();
            if (low.EndsWith("\""))
            {
                u = "in";
                s = s.Substring(0, s.Length - 1);
            }
            else if (low.EndsWith(DefaultUnit))
            {
                u = DefaultUnit;
                s = s.Substring(0, s.Length - 2);
            }
            else if (low.EndsWith("cm"))
            {
                u = "cm";
                s = s.Substring(0, s.Length - 2);
            }
            else if (low.EndsWith("in"))
            {
                u = "in";
                s = s.Substring(0, s.Length - 2);
            }
            else if (low.EndsWith("ft"))
            {
                u = "ft";
                s = s.Substring(0, s.Length - 2);
            }
            else if (low.EndsWith("m"))
            {
                u = "m";
                s = s.Substring(0, s.Length - 1);
            }
            double v;
            if (!Mixed(s.Trim(), out v))
            {
                return false;
            }
            mm = v * PerUnit(u);
            return true;
        }

        /// <summary>A decimal, or whole and fraction: "8", "8.26", "8 1/2", "1/8".</summary>
        static bool Mixed(string s, out double v)
        {
            v = double.NaN;
            s = (s ?? "").Trim();
            if (s.Length == 0)
            {
                return false;
            }
            if (double.TryParse(s, NumberStyles.Float, Inv, out v))
            {
                return true;
            }
            // A hyphen counts like a space, so "5-1/2" reads as 5 1/2. A leading minus on a
            // fraction is not handled by this path.
            string[] bits = s.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (bits.Length == 0 || bits.Length > 2)
            {
                return false;
            }
            double whole = 0;
            if (bits.Length == 2 && !double.TryParse(bits[0], NumberStyles.Float, Inv, out whole))
            {
                return false;
            }
            string[] f = bits[bits.Length - 1].Split('/');
            double num, den;
            if (f.Length != 2 || !double.TryParse(f[0], NumberStyles.Float, Inv, out num)
                || !double.TryParse(f[1], NumberStyles.Float, Inv, out den) || den == 0)
            {
                return false;
            }
            v = whole + num / den;
            return true;
        }

        /// <summary>mm per ONE of a unit; 1 for mm and anything unknown.</summary>
        static double PerUnit(string u)
        {
            switch ((u ?? "").Trim().ToLowerInvariant())
            {
                case "cm":
                    return 10.0;
                case "m":
                    return 1000.0;
                case "in":
                    return MmPerInch;
                case "ft":
                    return MmPerInch * 12.0;
                default:
                    return 1.0;
            }
        }

        // the separator between a size's numbers: x, ×, X or *
        static readonly Regex SizeSep = new Regex(@"\s*[x×X\*]\s*", RegexOptions.Compiled);
        // a whole number then three digits, CONTIGUOUSLY, to the end: 12,450.50 reads thousands;
        // 12,45 and 12,450,5 have the comma as the decimal mark and stay as they were
        static readonly Regex Thousands = new Regex(
            @"^[+-]?[1-9]\d{0,2}(,\d{3})+(\.\d+)?\s*(mm|cm|m|in|ft|"")?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // feet, an apostrophe, then the inches part
        static readonly Regex FtIn = new Regex(@"^(-?\d+(?:\.\d+)?)\s*'\s*-?\s*(.*)$", RegexOptions.Compiled);
    }
}
