using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// Water ranks are 0..4, indexes into Levels; -1 means no requirement is known.
    /// </summary>
    public static class WaterZones
    {
        /// <summary>A plant whose water rank lies this far or more from its bed's is flagged.</summary>
        public const double Apart = 2.0;

        /// <summary>The five water zones, ranked.</summary>
        public static readonly string[] Levels =
        {
            "Minimum", "Low", "Moderate", "High", "Submerged"
        };

        /// <summary>
        /// The rank a Water requirement words — the average when it names
        /// several, -1 when it words none.
        /// </summary>
        public static double Step(string words)
        {
            if (string.IsNullOrWhiteSpace(words))
                return -1;

            string w = words.ToLowerInvariant();
            var found = new List<int>();
            for (int i = 0; i < Levels.Length; i++)
                if (w.Contains(Levels[i].ToLowerInvariant()))
                    found.Add(i);

            // "medium" counts as Moderate only when no level name is found.
            if (found.Count == 0 && w.Contains("medium"))
                found.Add(2);

            return found.Count == 0 ? -1 : found.Average();
        }

        public static string Word(double step)
        {
            if (step < 0)
                return "—";

            // Half ranks round up: 2.5 reads as High.
            int i = (int)Math.Round(step, MidpointRounding.AwayFromZero);
            return Levels[Math.Max(0, Math.Min(Levels.Length - 1, i))];
        }

        /// <summary>
        /// The rank a bed is cut to: the rank most of its plants need, the
        /// lower on ties; without any, the first rank in the mix. -1 where
        /// none of them words a Water requirement.
        /// </summary>
        public static double BedNeed(IEnumerable<double> inBed, IList<double> mix)
        {
            var needs = (inBed ?? Enumerable.Empty<double>())
                .Where(s => s >= 0).Select(s => Math.Round(s, MidpointRounding.AwayFromZero)).ToList();
            if (needs.Count > 0)
                return needs.GroupBy(s => s).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;

            if (mix != null)
                foreach (var s in mix)
                    if (s >= 0)
                        return Math.Round(s, MidpointRounding.AwayFromZero);

            return -1;
        }

        /// <summary>
        /// One row of the list: the rank the bed is cut to, and — amber — the
        /// plants whose rank lies too far from it.
        /// </summary>
        public static string Row(double bed, IList<KeyValuePair<string, double>> plants, out bool amber)
        {
            amber = false;
            if (bed < 0)
                return "Not on the cards: no Water on the plants here.";

            var miss = (plants ?? new List<KeyValuePair<string, double>>())
                .Where(p => p.Value >= 0 && Math.Abs(p.Value - bed) >= Apart - 1e-9).ToList();
            if (miss.Count == 0)
                return Word(bed) + (plants == null || plants.Count <= 1
                    ? " · fits the bed"
                    : " · the " + Count(plants.Count) + " fit one bed");

            amber = true;
            return Word(bed) + " · " + string.Join(", ", miss.Select(p => p.Key + " is " + Word(p.Value)));
        }

        private static string Count(int n)
        {
            string[] at = { "", "one", "two", "three", "four", "five", "six", "seven", "eight" };
            // Counts of nine and above are written as digits.
            return n < at.Length ? at[n] : n.ToString(CultureInfo.InvariantCulture);
        }
    }
}
