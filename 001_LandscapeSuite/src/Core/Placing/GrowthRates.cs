using System;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// The card's Growth rate line, read: one of five fixed words, in millimetres
    /// a year. Anything that is not one of the five (blank, a handwritten note)
    /// is 0 — the offer stays a full spread.
    /// </summary>
    public static class GrowthRates
    {
        /// <summary>The growth words, slowest first, as the card prints them.</summary>
        public static readonly string[] Words =
            { "V. slow", "Slow", "Moderate", "Fast", "V. fast" };

        /// <summary>The same order in millimetres a year: 15/30/50/80/120 cm.</summary>
        public static readonly double[] MmPerYearOf =
            { 150.0, 300.0, 500.0, 800.0, 1200.0 };

        /// <summary>mm a year for the word, or 0 when the word is none of the five.</summary>
        public static double MmPerYear(string word)
        {
            // The word is read loosely: case, dots and spaces are ignored and hyphens count as
            // spaces, so "V. Slow" and "very-slow" both read as very slow.
            string w = (word ?? "").Trim().ToLowerInvariant().Replace(".", "").Replace("-", " ");
            if (w.Length == 0) return 0.0;
            // A "v" or "very" prefix moves slow to the slowest band and fast to the fastest band.
            bool v = w.StartsWith("v ") || w.StartsWith("very ");
            // Slow is tested first, so a word holding both slow and fast reads as slow.
            if (w.Contains("slow")) return MmPerYearOf[v ? 0 : 1];
            if (w.Contains("moderate") || w.Contains("medium") || w.Contains("average")) return MmPerYearOf[2];
            if (w.Contains("fast") || w.Contains("rapid") || w.Contains("quick")) return MmPerYearOf[v ? 4 : 3];
            return 0.0;
        }
    }
}
