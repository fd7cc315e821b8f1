using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Set Up Once: the words for a layout's scale — the rung, what one paper mm means in the drawing's units, whether
    /// the tags and AutoCAD's annotation scale agree, and the line for the last snapshot. WORDS here, pure so they test.
    /// </summary>
    public static class SetUpOnce
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The usual scale denominators, ascending.</summary>
        public static readonly int[] Ladder = { 1, 2, 5, 10, 20, 25, 50, 100, 150, 200, 250, 500, 1000, 1250, 2500 };

        /// <summary>The words "1:100" — one way, every editor.</summary>
        public static string Rung(double den)
        {
            return "1:" + den.ToString("0.##", Inv);
        }

        /// <summary>
        /// What one paper mm stands for at this denominator, in the drawing's own unit: den / mmPer, where mmPer is
        /// millimetres per drawing unit. Without a unit or a positive mmPer it falls back to millimetres.
        /// </summary>
        public static string PaperMm(double den, string unit, double mmPer)
        {
            string word = (unit ?? "").Trim().ToLowerInvariant();
            // An ungrounded unit must not label mm as something else: fall back to millimetres.
            if (mmPer <= 0 || word.Length == 0) { word = "mm"; mmPer = 1D; }
            // Example: den 100 with mmPer 1000 and unit "m" gives 100 / 1000 = 0.1, so "one paper
            // mm = 0.1 m".
            var perUnit = den / mmPer; // "one paper mm = N unit"
            // From 100 up, one decimal is enough, as in 1250. Below 100, up to four decimals keep
            // small unit ratios readable.
            return "one paper mm = " + (perUnit >= 100 ? perUnit.ToString("0.#", Inv) : perUnit.ToString("0.####", Inv)) + " " + word;
        }

        /// <summary>"1:100 · one paper mm = 100 mm" — every place that states the scale also states what it means.</summary>
        public static string Said(double den, string unit, double mmPer)
        {
            return Rung(den) + " · " + PaperMm(den, unit, mmPer);
        }

        /// <summary>The denominator one scale word stands for: "1:100" and "1 : 100 (1:100)" both 100, "" nothing.</summary>
        public static double Den(string scale)
        {
            if (string.IsNullOrEmpty(scale)) return 0D;
            // Spaces are removed first, so "1 : 100" reads the same as "1:100".
            var t = scale.Replace(" ", "");
            int open = t.LastIndexOf('(');
            int close = t.LastIndexOf(')');
            // A bracketed scale wins when it parses: "1 : 100 (1:100)" gives 100. When it does not
            // parse, the text outside the brackets is tried.
            if (open >= 0 && close > open)
            {
                double inside = Den(t.Substring(open + 1, close - open - 1));
                if (inside > 0D) return inside;
                t = t.Remove(open, close - open + 1);
            }
            var parts = t.Split(':');
            // Anything other than exactly one colon gives 0, which callers treat as no scale.
            if (parts.Length != 2) return 0D;
            // The left side may carry a prefix ("r1"): parse only its trailing number.
            double num, den;
            if (!double.TryParse(LastNumber(parts[0]), NumberStyles.Float, Inv, out num)
                || !double.TryParse(parts[1], NumberStyles.Float, Inv, out den)
                || num <= 0D || den <= 0D) return 0D;
            // A left side of 1 or less: the denominator is the ratio of the two.
            if (num <= 1.000000001D) return den / num;
            // Otherwise the right-hand number is the denominator.
            return den;
        }

        /// <summary>"r100" → "100": the trailing run of digits and points; the whole word when there is none.</summary>
        private static string LastNumber(string s)
        {
            // The scan goes back from the end over digits and points, so "r1" gives "1". Only a
            // number at the end of the word is taken.
            int i = s.Length;
            while (i > 0 && (char.IsDigit(s[i - 1]) || s[i - 1] == '.')) i--;
            return i == s.Length ? s : s.Substring(i);
        }

        /// <summary>
        /// The list's own entry for a denominator: the one spelled exactly as Rung spells it, else the first that
        /// stands for the same number, else null.
        /// </summary>
        public static string ListEntryFor(double den, IEnumerable<string> list)
        {
            if (den <= 0 || list == null) return null;
            string fallback = null;
            foreach (var entry in list)
            {
                // Entries whose denominator does not match, including entries that do not parse
                // and give 0, are skipped.
                if (Math.Abs(Den(entry) - den) > 0.000001D) continue;
                // Spaces are stripped before comparing, so the entry "1 : 100" counts as spelled
                // exactly as Rung spells it.
                if (string.Equals((entry ?? "").Replace(" ", ""), Rung(den), StringComparison.Ordinal)) return entry;
                if (fallback == null) fallback = entry; // same rung worded another way
            }
            return fallback; // null = this number is not on the list
        }

        /// <summary>How the typed scale and the annotation scale stand to each other, and which one is shown.</summary>
        public static ScalePair Pair(double typed, double anno, out double shown)
        {
            // Neither reading: nothing is set.
            shown = 0D;
            // Values at or below 1e-9 count as not set, so 0 and tiny float noise both mean no
            // reading.
            if (typed <= 1e-9 && anno <= 1e-9) return ScalePair.NotSet;
            // No typed scale: the annotation scale is shown.
            if (typed <= 1e-9) { shown = anno; return ScalePair.Agree; }
            shown = typed;
            // The typed scale is shown whenever there is one. A missing annotation scale does not
            // count as a disagreement.
            return anno <= 1e-9 || Math.Abs(typed - anno) < 0.000001D ? ScalePair.Agree : ScalePair.Disagree;
        }

        /// <summary>The cell's two lines and its amber flag, from the typed scale and the annotation scale.</summary>
        public static string Words(double typed, double anno, string unit, double mmPer, out string value, out bool amber)
        {
            double shown;
            var pair = Pair(typed, anno, out shown);
            // Amber shows both when nothing is set and when the two scales disagree.
            amber = pair != ScalePair.Agree;
            if (pair == ScalePair.NotSet) { value = "Not Set"; return "tags cannot be sized · pick the plan scale"; }
            value = Rung(shown);
            return pair == ScalePair.Disagree
                ? "the tags read " + Rung(typed) + ", AutoCAD's annotation scale says " + Rung(anno) + " · pick one so they agree"
                : PaperMm(shown, unit, mmPer);
        }

        /// <summary>
        /// The snapshot's line: "today 09:41", "11 Jun 07:02" within the same year, "11 Jun 2027 07:02" across years.
        /// </summary>
        public static string SnapLine(string reason, DateTime? takenLocal, DateTime now)
        {
            if (!takenLocal.HasValue) return "None yet · Take a Snapshot… keeps one with its reason";
            var t = takenLocal.Value;
            // Only the date parts are compared. A snapshot from yesterday shows with its date, not
            // as "today".
            string when = t.Date == now.Date ? "today " + t.ToString("HH:mm", Inv)
                : t.ToString(t.Year == now.Year ? "d MMM HH:mm" : "d MMM yyyy HH:mm", Inv);
            var why = (reason ?? "").Trim();
            return "Last snapshot: " + (why.Length == 0 ? "no reason given" : why) + " · " + when;
        }

    }
}
