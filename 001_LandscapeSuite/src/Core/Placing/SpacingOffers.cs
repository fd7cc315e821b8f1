using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// One pill of the Spacing card: a named value — a growth horizon's year
    /// or the plant's fully grown spread ("Mature") — whose <see cref="Mm"/>
    /// is the spacing it offers.
    /// </summary>
    public sealed class SpacingOffer
    {
        public const string FullSpread = "Full Spread";

        public string Name { get; private set; }

        /// <summary>The spread in millimetres.</summary>
        public double Mm { get; private set; }

        /// <summary>The year a growth pill draws for; 0 for the Mature pill.</summary>
        public int Years { get; private set; }

        public SpacingOffer(string name, double mm, int years)
        {
            Name = name;
            Mm = mm;
            Years = years;
        }

        /// <summary>The Mature pill: an offer of the plant's fully grown spread.</summary>
        public bool Mature { get { return Years == 0; } }

        /// <summary>The pill's own words, in the project length unit: "Full Spread · 7 m", "10 Years · 1.3 m".</summary>
        public string Text(string unit)
        {
            string face = Mature ? FullSpread : (Name ?? "").Replace(" Yrs", " Years");
            return face + " · " + FurnitureShapes.Show(Mm, unit);
        }

        /// <summary>The caption, which names where the number came from.</summary>
        public string Tip(string unit)
        {
            string read = MadeUnits.SaidIn(Mm, unit);
            if (Mature)
                return "Full Spread: the plant's grown spread on its card (" + read
                    + "). Spaced at it, the crowns "
                    + "just meet once the plants are fully grown.";
            return Years + " Years: the crown's spread " + Years + " years after planting (" + read
                + "). Spaced at it, the crowns meet "
                + "in year " + Years + ".";
        }
    }

    /// <summary>
    /// How the pills come to be: a pill for each year of the ladder whose
    /// spread is still short of mature, then the Mature pill.
    /// </summary>
    public static class SpacingOffers
    {
        /// <summary>The year-pill ladder the card offers while there is room to grow.</summary>
        public static readonly int[] YearPills = { 5, 10 };

        /// <summary>
        /// How far the spread has come after "years" of growth: the install
        /// spread plus the growth rate each year, capped at the mature spread.
        /// A rate of 0 or less (a plant with no stated growth rate) never grows
        /// past the install.
        /// </summary>
        public static double SpreadAtMm(double installMm, double rateMmYr, double matureMm, double years)
        {
            double grown = installMm + rateMmYr * Math.Max(0.0, years);
            // Without a mature spread the growth is not capped.
            return matureMm > 0 ? Math.Min(matureMm, grown) : grown;
        }

        /// <summary>
        /// The pills: the Year pills that are still short of mature, then
        /// Mature; none without a mature spread. <paramref name="why"/> is the
        /// caption's reason when the pills fall short: no mature spread, no
        /// growth (rate 0 or a word that is none of the fixed five), no install
        /// spread, or the mature spread reached before a pill's year; null
        /// otherwise.
        /// </summary>
        public static List<SpacingOffer> ForPlant(double installMm, double matureMm, string growth, out string why)
        {
            why = null;
            var offers = new List<SpacingOffer>();
            if (!(matureMm > 0))
            {
                why = "No mature spread on the card: nothing to offer.";
                return offers;
            }
            double rate = GrowthRates.MmPerYear(growth);
            if (!(rate > 0))
                why = "No growth rate on the card: Full Spread only.";
            else if (!(installMm > 0))
                why = "No installation spread on the card: Full Spread only.";
            else
            {
                foreach (int years in YearPills)
                {
                    double spread = SpreadAtMm(installMm, rate, matureMm, years);
                    // the mature pill occupies the far end of the row
                    if (spread >= matureMm - 0.5) continue;
                    // With install 500, rate 300 and mature 4000, year 5 offers 2000 and year 10
                    // offers 3500.
                    offers.Add(new SpacingOffer(years + " Yrs", Math.Round(spread), years));
                }
                // Fewer pills than years means the mature spread came first, and the caption names
                // that year.
                if (offers.Count < YearPills.Length)
                    why = "Full spread by year " + YearMature(installMm, rate, matureMm)
                        + ": the later pills would be Full Spread.";
            }
            // The Mature pill always closes the row once a mature spread exists, even with no
            // growth rate.
            offers.Add(new SpacingOffer("Mature", Math.Round(matureMm), 0));
            return offers;
        }

        /// <summary>
        /// The year a crown, planted at <paramref name="installMm"/> width and
        /// growing at <paramref name="rateMmYr"/> a year, fills out to
        /// <paramref name="matureMm"/>: the ceiling of (mature − install) / rate.
        /// -1 when there is no growth rate; 0 when the crown is already at mature.
        /// </summary>
        public static int YearMature(double installMm, double rateMmYr, double matureMm)
        {
            if (!(rateMmYr > 0)) return -1;
            double gap = Math.Max(0.0, matureMm - installMm);
            // Install 500, rate 300 and mature 2000 gives 1500 / 300 = 5, so year 5.
            return (int)Math.Ceiling(gap / rateMmYr - 1e-9);
        }

        /// <summary>
        /// The year a spacing lets two crowns <b>touch</b>: the first year the
        /// install spread plus a growth rate a year reaches the spacing. 0 for a
        /// spacing at or under the install (touching at planting), -1 for a
        /// spacing over the mature spread (never), -2 when there is no answer
        /// (no spacing, no growth rate or no install spread).
        /// </summary>
        public static int YearCrownsMeet(double spacingMm, double installMm,
            double rateMmYr, double matureMm)
        {
            if (!(spacingMm > 0)) return -2;
            // The never test runs before the rate test, so a spacing too wide still reads as never
            // when no growth is known.
            if (matureMm > 0 && spacingMm > matureMm + 0.5) return -1; // wider than the mature spread: never
            if (!(rateMmYr > 0) || !(installMm > 0)) return -2;
            if (spacingMm <= installMm + 0.5) return 0;
            // Spacing 2000, install 500 and rate 300 gives a meet in year 5.
            return (int)Math.Ceiling((spacingMm - installMm) / rateMmYr - 1e-9);
        }

        /// <summary>
        /// The meet-test's words for a spacing: "Crowns meet in year N.",
        /// "Crowns touch at planting.", or the "never" caption; null when no
        /// answer applies.
        /// </summary>
        public static string MeetWords(double spacingMm, double installMm, double matureMm,
            string growth, string unit)
        {
            int year = YearCrownsMeet(spacingMm, installMm, GrowthRates.MmPerYear(growth), matureMm);
            if (year == 0) return "Crowns touch at planting.";
            if (year > 0) return "Crowns meet in year " + year + ".";
            // A -1 can only come when a mature spread is given, and the test keeps that pairing.
            if (year == -1 && matureMm > 0)
                return "Crowns never meet: " + FurnitureShapes.Show(spacingMm, unit)
                    + " is wider than the mature spread, " + FurnitureShapes.Show(matureMm, unit) + ".";
            return null; // no mature spread, no install spread or no growth
        }

        /// <summary>
        /// The width to open a Spacing box on: the <b>usual</b> spacing when
        /// one is on file; otherwise the chosen plant's <b>mature</b> spread;
        /// otherwise the fallback, or 1000 when there is none.
        /// </summary>
        public static double Opening(UsualSpacing usual, double matureMm, double fallbackMm, out string from)
        {
            if (usual != null && usual.Mm > 0) { from = "Usual"; return usual.Mm; }
            if (matureMm > 0) { from = "Mature"; return matureMm; }
            from = "";
            return fallbackMm > 0 ? fallbackMm : 1000.0;
        }

        /// <summary>The offer (if any) the current spacing matches, for the card's lit state.</summary>
        public static SpacingOffer Matching(IEnumerable<SpacingOffer> offers, double mm)
        {
            if (offers == null) return null;
            foreach (var o in offers)
                if (Math.Abs(o.Mm - mm) < 0.5) return o;
            return null;
        }
    }

    /// <summary>
    /// Spacing memory: the spacings run before and the <b>usual</b> one — the
    /// value run the most times, compared by rounded millimetres so float
    /// noise does not split one value in two.
    /// </summary>
    public sealed class UsualSpacing
    {
        public double Mm { get; private set; }
        public int Count { get; private set; }
        public int Of { get; private set; }

        public UsualSpacing(double mm, int count, int of)
        {
            Mm = mm;
            Count = count;
            Of = of;
        }

        /// <summary>
        /// The usual spacing over run spacings in millimetres: a value run
        /// strictly more times than any other wins; of equally common values
        /// the one first in the list wins. Null when no usable spacing is there.
        /// </summary>
        public static UsualSpacing From(IList<double> runsMm)
        {
            if (runsMm == null) return null;
            var usable = new List<double>();
            foreach (double v in runsMm)
                if (v > 0 && !double.IsNaN(v) && !double.IsInfinity(v)) usable.Add(v);
            if (usable.Count == 0) return null;
            double best = 0; int bestCount = 0;
            foreach (double v in usable) // only a strictly higher count replaces the best
            {
                double r = Math.Round(v);
                // A rounded value that matches the current best has already been counted, so it is
                // skipped.
                if (Math.Abs(r - best) < 0.5 && bestCount > 0) continue; // each rounded value counted once
                int n = 0;
                foreach (double u in usable)
                    if (Math.Abs(Math.Round(u) - r) < 0.5) n++;
                // Only a strictly higher count replaces the best, so on a tie the value met first
                // wins.
                if (n > bestCount) { best = r; bestCount = n; }
            }
            return new UsualSpacing(best, bestCount, usable.Count);
        }

        /// <summary>The Place tab's opening line: "As you usually do: 300 mm (3 of 5 runs)".</summary>
        public string Words(string unit)
        {
            return "As you usually do: " + FurnitureShapes.Show(Mm, unit)
                + " (" + Count + " of " + Of + (Of == 1 ? " run)" : " runs)");
        }
    }
}
