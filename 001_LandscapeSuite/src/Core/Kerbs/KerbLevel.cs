using System;
using System.Globalization;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>
    /// The level of information a laid line is drawn at — Coarse, Medium or Fine —
    /// and the words for it on the card. The algebra is CAD free.
    /// </summary>
    public static class KerbLevel
    {
        public const string Coarse = "coarse";
        public const string Medium = "medium";
        public const string Fine   = "fine";

        /// <summary>The batter triangle's height at a retained step, in mm.</summary>
        public const double BatterMm = 25.0;

        /// <summary>The level for a side slope of 1 in <paramref name="denominator"/>:
        /// 75 and below Fine, above 75 to below 250 Medium, 250 and above Coarse;
        /// no slope, Medium.</summary>
        public static string Of(double denominator)
        {
            // A zero, negative or NaN denominator counts as no slope and gives Medium.
            if (!(denominator > 0)) return Medium;
            // 75 itself is Fine and 250 itself Coarse.
            if (denominator <= 75) return Fine;
            return denominator < 250 ? Medium : Coarse;
        }

        public static string Word(string level)
        {
            switch (level)
            {
                case Coarse: return "Coarse";
                case Fine:   return "Fine";
                // Any unknown level word is shown as Medium.
                default:     return "Medium";
            }
        }

        /// <summary>What the level is and of what — for the card.</summary>
        public static string Words(string level, double denominator)
        {
            // The denominator is rounded to a whole number; with no slope the ratio is left out.
            string of = denominator > 0 ? " at 1:" + Math.Round(denominator).ToString("0",
                CultureInfo.InvariantCulture) : "";
            switch (level)
            {
                case Coarse: return "Coarse" + of + ": the face and the back only";
                case Fine:   return "Fine" + of + ": every joint, the batter line and the bed";
                default:     return "Medium" + of + ": every joint";
            }
        }
    }
}
