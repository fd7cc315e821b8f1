using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    // Rubbish bins along a bench run: where a bin lands and which way it faces, kept off
    // AutoCAD so the rule answers the same on every machine.
    //
    // The rule: a bin beside every Nth bench along the run, and always beside the last,
    // a gap the user sets in millimetres past the bench — turned to FACE THE SAME WAY AS THE BENCH.
    //
    // Benches are counted per side of the path, in chainage order.
    //
    // "Face the same way" is relative to the BENCH's own front, which the run can turn: a
    // bench rotated 180° faces the other way, so its bin faces the other way too.
    /// <summary>
    /// Run bins.
    /// </summary>
    public static class RunBins
    {
        // The default — every OTHER bench, 300 mm past it.
        /// <summary>
        /// Defines the <see cref="DefaultEveryN"/>.
        /// </summary>
        public const int DefaultEveryN = 2;
        /// <summary>
        /// Defines the <see cref="DefaultGapMm"/>.
        /// </summary>
        public const double DefaultGapMm = 300;

        // A bin's own row band, past the benches' rows.
        /// <summary>
        /// Defines the <see cref="BinRow"/>.
        /// </summary>
        public const int BinRow = 50;

        // True when bench #i is the one that gets a bin: every Nth, counting from the first.
        // The last bench of the run ALWAYS gets one.
        /// <summary>
        /// Forms or returns gets.
        /// </summary>
        /// <param name="i">I.</param>
        /// <param name="count">Count.</param>
        /// <param name="everyN">Every n.</param>
        /// <returns>The result.</returns>
        public static bool Gets(int i, int count, int everyN)
        {
            // An index outside the run, or an empty run, never gets a bin.
            if (count <= 0 || i < 0 || i >= count)
            {
                return false;
            }

            // An everyN of zero or below is read as 1, every bench, rather than dividing by zero.
            var n = Math.Max(1, everyN);
            // Counted from index 0: with 7 benches and N = 3, benches 0, 3 and 6 get bins; with 6
            // benches, 0, 3 and the last, 5, do, so 3 bins.
            return i % n == 0 || i == count - 1;
        }

        // How many of the run's count the rule gives a bin to — shown before the commit
        // ("4 bins").
        /// <summary>
        /// Forms or returns count for.
        /// </summary>
        /// <param name="count">Count.</param>
        /// <param name="everyN">Every n.</param>
        /// <returns>The result.</returns>
        public static int CountFor(int count, int everyN)
        {
            // Walks the same rule as Gets, so the count shown before commit matches the bins laid.
            // A count of 0 or below gives 0.
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                if (Gets(i, count, everyN))
                {
                    n++;
                }
            }

            return n;
        }

        // A bench's rotation turns its own front: facing = rotation for a piece of +X front,
        // rotation-90 otherwise, settled to 0-360 by RunStations.Norm.
        /// <summary>
        /// Forms or returns facing of rotation.
        /// </summary>
        /// <param name="rotDeg">Rot deg.</param>
        /// <param name="frontIsPlusX">Front is plus x.</param>
        /// <returns>The result.</returns>
        public static double FacingOfRotation(double rotDeg, bool frontIsPlusX)
        {
            // A piece whose front is not +X is taken to face 90° behind its rotation: rotation 90
            // with a non +X front faces 0.
            return RunStations.Norm(frontIsPlusX ? rotDeg : rotDeg - 90.0);
        }

        // The bins for a run's laid pieces, as RunPieces like the benches'. One bin per
        // chosen bench, reachU along the bench's rotation, turned to face the bench's front,
        // on the bins' own row band.
        /// <summary>
        /// Returns the bins for the benches.
        /// </summary>
        /// <param name="benches">Benches.</param>
        /// <param name="everyN">Every n.</param>
        /// <param name="reachU">Reach u.</param>
        /// <param name="benchPlusX">Bench plus x.</param>
        /// <param name="binPlusX">Bin plus x.</param>
        /// <returns>The result.</returns>
        public static List<RunPiece> For(
            IList<RunPiece> benches, int everyN, double reachU, bool benchPlusX, bool binPlusX)
        {
            var result = new List<RunPiece>();
            // Null or empty input gives an empty list, never null.
            if (benches == null || benches.Count == 0)
            {
                return result;
            }

            // One group per side and row of the path; benches only, never a bin already laid.
            foreach (var g in benches
                         .Where(b => b != null && b.Letter == 0 && b.Row < BinRow)
                         .GroupBy(b => b.Side * 16 + b.Row))
            {
                // Chainage is the walk order along the run; the Station breaks a chainage tie.
                var row = g.OrderBy(b => b.Chainage).ThenBy(b => b.Station).ToList();
                for (int i = 0; i < row.Count; i++)
                {
                    if (!Gets(i, row.Count, everyN))
                    {
                        continue;
                    }

                    var bench = row[i];
                    // A bench with no rotation is taken as facing 0 rather than spreading NaN into
                    // the bin's place.
                    var rot = double.IsNaN(bench.RotDeg) ? 0.0 : bench.RotDeg;
                    var rad = rot * Math.PI / 180.0;
                    var facing = FacingOfRotation(rot, benchPlusX);
                    // The bin is pushed reachU along the bench's own rotation, not along the path,
                    // so a bench turned 180° puts its bin on the other side. Its row is BinRow
                    // plus the bench's row, so bins keep per-row bands and are never counted as
                    // benches.
                    result.Add(new RunPiece
                    {
                        X = bench.X + Math.Cos(rad) * reachU,
                        Y = bench.Y + Math.Sin(rad) * reachU,
                        Letter = 1,                  // the bin
                        Side = bench.Side,
                        Row = BinRow + bench.Row,
                        Station = bench.Station,
                        Chainage = bench.Chainage,
                        AngleDeg = bench.AngleDeg,
                        Mid = bench.Mid,
                        RotDeg = RunStations.RotationFor(facing, binPlusX),
                    });
                }
            }

            return result;
        }

        // How far from a bench its bin lands: the bench's end, the gap and the bin's back,
        // none below zero.
        /// <summary>
        /// Reaches value.
        /// </summary>
        /// <param name="benchEndU">Bench end u.</param>
        /// <param name="gapU">Gap u.</param>
        /// <param name="binBackU">Bin back u.</param>
        /// <returns>The result.</returns>
        public static double Reach(double benchEndU, double gapU, double binBackU)
        {
            // Each part is clamped to zero on its own, so a negative gap cannot pull the bin back
            // into the bench: Reach(600, -100, 200) is 800.
            return Math.Max(0, benchEndU) + Math.Max(0, gapU) + Math.Max(0, binBackU);
        }

        // The sentence said of the bins: how many, beside which benches, how far past.
        /// <summary>
        /// Forms or returns words.
        /// </summary>
        /// <param name="bins">Bins.</param>
        /// <param name="binName">Bin name.</param>
        /// <param name="everyN">Every n.</param>
        /// <param name="gapWords">Gap words.</param>
        /// <returns>The result.</returns>
        public static string Words(int bins, string binName, int everyN, string gapWords)
        {
            // No bins, no sentence.
            if (bins <= 0)
            {
                return "";
            }

            var n = Math.Max(1, everyN);
            // For N = 2 this reads "beside every 2nd bench and the last".
            var pattern = n == 1
                ? "beside every bench"
                : "beside every " + Ordinal(n) + " bench and the last";
            return "With a bin: " + bins.ToString(CultureInfo.InvariantCulture) + " × "
                   + (binName ?? "bin") + ", " + pattern
                   + (string.IsNullOrEmpty(gapWords) ? "" : " · " + gapWords + " past its end");
        }

        /// <summary>
        /// Returns the ordinal.
        /// </summary>
        /// <param name="n">N.</param>
        /// <returns>The result.</returns>
        public static string Ordinal(int n)
        {
            int m = n % 100;
            int d = n % 10;
            string end;
            // 11, 12 and 13 (and 111, 112…) take "th", not "st", "nd" or "rd".
            if (m >= 11 && m <= 13)
            {
                end = "th";
            }
            else switch (d)
            {
                case 1: end = "st"; break;
                case 2: end = "nd"; break;
                case 3: end = "rd"; break;
                default: end = "th"; break;
            }

            return n.ToString(CultureInfo.InvariantCulture) + end;
        }

        // True for a piece whose shelf is the bins shelf. The bins shelf's words sit in one
        // place here so a checker asks THIS, not a list of its own.
        /// <summary>
        /// Returns whether the shelf is the bins shelf.
        /// </summary>
        /// <param name="shelf">Shelf.</param>
        /// <returns>The result.</returns>
        public static bool IsBinShelf(string shelf)
        {
            var s = (shelf ?? "").ToLowerInvariant();
            // Any shelf holding "bin" or "litter", in any case, counts, so "Bins" and "Litter
            // Bins" both match.
            return s.Contains("bin") || s.Contains("litter");
        }

    }
}
