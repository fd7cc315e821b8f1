using System;
using System.Globalization;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Line weights and hatches expressed as what they will look like on the page - paper millimetres
    /// and ink percentages.  One place does the maths so every caller prints the same words.
    /// </summary>
    public static class PenMath
    {
        // The committed ladder of pen widths in mm, and what each step is used for.
        public static readonly double[] Ladder = { 0.13, 0.18, 0.25, 0.35, 0.50, 0.70 };
        /// <summary>
        /// Indexed in step with Ladder; the two arrays must keep the same length and order.
        /// </summary>
        public static readonly string[] LadderUse =
        {
            "joints, hatch lines, tree centres", "their background, tag leaders, guides",
            "symbols, bed edges, tag bubbles, text", "kerbs, paving edges, walls we draw",
            "site boundary, limit of work", "section cuts in details"
        };

        // The weight used when none is stored (empty, Default, ByLayer, ByBlock or unreadable).
        public const double DefaultMm = 0.25;

        // Two separate rules:
        //  1. TWO LINES - the clear paper between two parallel lines must be at least this many mm.
        //  2. HATCH INK - ink on over this share of its own step reads as one dark mass.
        // Both can be overridden by site settings (pen_clear_mm / pen_ink_pct).
        public const double ClearLimitMm = 0.2;
        public const double InkLimitPct  = 25.0;
        // ...and the smallest printed text height that still reads.
        public const double TextFloorMm  = 1.8;

        /// <summary>A pen width in mm → the nearest committed ladder step, or the width itself rounded to 0.01
        /// when no step is within 0.03.</summary>
        public static double Nearest(double mm)
        {
            // When two steps are equally near, the first (thinner) one wins because only a
            // strictly smaller distance replaces it.
            double best = Ladder[0], bestD = double.MaxValue;
            foreach (var v in Ladder)
            {
                double d = Math.Abs(v - mm);
                if (d < bestD) { bestD = d; best = v; }
            }
            // Example: 0.3 is 0.05 from both 0.25 and 0.35, beyond 0.03, so it reads as 0.3; 0.27
            // snaps to 0.25.
            return bestD <= 0.03 ? best : Math.Round(mm, 2);   // a genuinely non-ladder value reads as itself
        }

        /// <summary>ByLayer / ByBlock / empty / Default / unreadable  →  the default weight.
        /// Otherwise the stored weight in mm.</summary>
        public static double PenOf(string weight, out bool isDefault)
        {
            isDefault = true;
            string w = (weight ?? "").Trim();
            if (w.Length == 0 || w.Equals("Default", StringComparison.OrdinalIgnoreCase)
                || w.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
                || w.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) return DefaultMm;
            double v;
            // A negative stored value is treated as unreadable and falls back to the default
            // weight.
            if (!LayerState.TryReadMm(w, out v) || v < 0) return DefaultMm;
            isDefault = false;
            return v;
        }

        /// <summary>The stored weight in mm, without saying whether it was the default.</summary>
        public static double PenOf(string weight) { bool d; return PenOf(weight, out d); }

        /// <summary>Millimetres pen → millimetres ON THE GROUND (× drawing scale denominator).
        /// 25mm at 1:200 is 5m off the ground - the number an editor can act on.</summary>
        public static double GroundMm(double penMm, double den) { return penMm * Math.Max(0, den == 0 ? 0 : den); }

        /// <summary>Millimetres pen → drawing UNITS, through the plan's un-scaling factor.</summary>
        public static double GroundUnits(double penMm, double den, double mmPerUnit) { return penMm * Ink.FactorFor(den, mmPerUnit); }

        /// <summary>What a stored weight prints as on the page; the default is labelled as such.</summary>
        public static string PrintsAt(string weight)
        {
            bool def; double mm = PenOf(weight, out def);
            return def ? "Default (" + Mm(mm) + " mm)" : Mm(mm) + " mm";
        }

        /// <summary>On the ground, for a stored weight at a drawing - the number an editor acts on.</summary>
        public static string OnTheGround(string weight, double den)
        {
            if (den <= 0) return "—";
            double g = GroundMm(PenOf(weight), den);
            // Ten mm and over prints whole; below that one decimal. 0.25 mm at 1:200 is 50 mm, "50
            // mm at 1:200".
            return (g >= 10 ? Math.Round(g).ToString("0", CultureInfo.InvariantCulture) : g.ToString("0.#", CultureInfo.InvariantCulture)) + " mm at 1:" + den.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // ---- the two checks ------------------------------------------------------------------

        /// <summary>A millimetre figure, always with two decimals.</summary>
        public static string Mm(double mm) { return mm.ToString("0.00", CultureInfo.InvariantCulture); }

        /// <summary>An ink percentage rounded half away from zero; a dash when it could not be worked out.</summary>
        public static string Pct(double pct)
        {
            return double.IsNaN(pct) ? "—" : Math.Round(pct, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>The clear paper between two parallel lines of this pen at a drawing, in mm ON PAPER: the
        /// ground spacing becomes paper mm at 1:den, the pen's own width comes off it. NaN at no drawing scale -
        /// the caller names what it could not judge rather than printing a false reading.</summary>
        public static double ClearMm(double spacingGroundMm, double den, double penMm)
        {
            // Example: lines 100 mm apart on the ground at 1:200 are 0.5 mm apart on paper; a 0.25
            // pen leaves 0.25 mm clear. The result can be negative when the ink overlaps.
            return den <= 0 ? double.NaN : (spacingGroundMm / den) - penMm;
        }

        /// <summary>True when the ink clears by at least <paramref name="limitMm"/>; false when it does not,
        /// or when there is no drawing scale to measure it at.</summary>
        public static bool TwoLinesRead(double spacingGroundMm, double den, double penMm, double limitMm = ClearLimitMm)
        {
            double cl = ClearMm(spacingGroundMm, den, penMm);
            // The 1e-9 allowance lets a clearance exactly at the limit pass despite floating
            // error.
            return !double.IsNaN(cl) && cl >= limitMm - 1e-9;
        }

        /// <summary>The step on paper plus the pen width, in mm. The pen width alone at no drawing scale.</summary>
        public static double MergedMm(double spacingGroundMm, double den, double penMm)
        {
            if (den <= 0) return penMm;
            return spacingGroundMm / den + penMm;
        }

        /// <summary>How much of the swept step the pen inks, capped at 100. NaN when it cannot be worked out at that
        /// drawing scale - NaN, not 0.</summary>
        public static double InkPct(double spacingGroundMm, double den, double penMm)
        {
            // A zero or negative spacing gives NaN rather than a division by zero or a negative
            // share.
            if (den <= 0 || spacingGroundMm <= 0) return double.NaN;
            double sweptMm = spacingGroundMm / den;          // what the step is, IN MM ON PAPER
            // Example: a 0.25 pen on lines 2 mm apart on paper inks 12.5%; a pen wider than the
            // step is capped at 100.
            return Math.Min(100.0, (penMm / sweptMm) * 100.0);
        }

        /// <summary>Readable bands for the dialog. Over the limit reads as dark; under 15% is a light tone.</summary>
        public static string InkWord(double pct, double limit = 25.0)
        {
            if (double.IsNaN(pct)) return "—";
            if (pct >= 60) return "black";
            // The bands are checked from darkest down, so at or above 60 is "black" even when the
            // limit is set higher.
            if (pct > limit) return "dark";
            if (pct < 15) return "a light tone";
            return "a tone";
        }

        /// <summary>True when the pen inks no more than <paramref name="limit"/> percent of its step, or when the
        /// ink cannot be worked out at that drawing scale.</summary>
        public static bool HatchReads(double spacingGroundMm, double den, double penMm, double limit = 25.0)
        {
            double pct = InkPct(spacingGroundMm, den, penMm);
            // Unlike TwoLinesRead, an unknown reading passes here, so a missing scale never flags
            // a hatch as too dark.
            return double.IsNaN(pct) || pct <= limit + 1e-9;
        }

        // ---- text size and the site thresholds ------------------------------------------------

        /// <summary>The paper millimetres a text height works out to at a drawing, or 0 when the un-scaling
        /// factor is zero.</summary>
        public static double PaperTextMm(double heightUnits, double den, double mmPerUnit)
        {
            // Dividing by the same factor GroundUnits multiplies by keeps text and line
            // conversions consistent.
            double per = Ink.FactorFor(den, mmPerUnit);   // the ONE un-scaling factor - not mmPerUnit / den
            return per <= 1e-12 ? 0 : heightUnits / per;
        }

        /// <summary>True when a text height's paper size is at least the text floor.</summary>
        public static bool TextReads(double paperMm) { return paperMm >= TextFloorMm - 1e-09; }

        /// <summary>The clear and ink limits from the site settings. Anything missing, unreadable or not positive
        /// falls back to the constants above.</summary>
        public static void Limits(out double clearMm, out double inkPct)
        {
            clearMm = ClearLimitMm;
            inkPct = InkLimitPct;
            try
            {
                double v;
                string s = Db.GetSetting("pen_clear_mm");
                // A comma is swapped for a dot so a value saved with a comma decimal still parses
                // under the invariant culture.
                if (double.TryParse((s ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0)
                    clearMm = v;
                s = Db.GetSetting("pen_ink_pct");
                if (double.TryParse((s ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0)
                    inkPct = v;
            }
            catch { }
        }

        /// <summary>The spacing of a family of parallel lines: its offset measured across the line direction.</summary>
        public static double LineSpacing(double angle, double offsetX, double offsetY)
        {
            // The component of the offset perpendicular to the direction the lines run.
            return Math.Abs(-offsetX * Math.Sin(angle) + offsetY * Math.Cos(angle));
        }

        /// <summary>
        /// The width is rounded to two decimals before lookup, so 0.349 finds "Kerb" but 0.3 is
        /// "Other".
        /// </summary>
        public static string Name(double mm)
        {
            return new System.Collections.Generic.Dictionary<double, string>
            {
                {0.13,"Fine"},{0.18,"Thin"},{0.25,"Medium"},{0.35,"Kerb"},
                {0.50,"Heavy"},{0.70,"Section"}
            }.TryGetValue(Math.Round(mm, 2), out var n) ? n : "Other";
        }
    }
}
