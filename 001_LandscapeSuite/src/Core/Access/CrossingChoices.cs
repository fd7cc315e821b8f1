/*
 * Builds the rows offered for a crossing and finds which row given cells stand for. Without a
 * record, or where IslandMm is not positive, every type in CrossingTypes.All gets a row with a
 * reason. Where the path leaves an island, the rows are Raised Table, Kerb Cut, Cut Through,
 * Zebra, Painted Lines and Flush Paved. The Kerb Cut, Zebra and Painted Lines rows take their
 * Offered from the Kerb Cut end option that WalkwayPlan.StripEndOptions returns. Picked matches an
 * end row by its End word and any other row by type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Walkways;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// What a pedestrian crossing can be where it stands — the word list
    /// offered for it.
    /// </summary>
    public static class CrossingChoices
    {
        /// <summary>
        /// The words, given where the crossing is and what it is. Off an
        /// island: every crossing type. Where a path leaves an island:
        /// everything that end offers, Kerb Cut offered only when it fits.
        /// </summary>
        public static List<CrossingChoice> For(CrossingRecord rec, CarParkProfile p, Func<double, string> len, Func<double, string> bare)
        {
            // Both default formatters show millimetres as metres to two places; for example, 1500
            // gives "1.50 m" and "1.50".
            if (len == null) len = v => (v / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " m";
            if (bare == null) bare = v => (v / 1000.0).ToString("0.00", CultureInfo.InvariantCulture);
            var list = new List<CrossingChoice>();
            // The current type is carried by the Kerb Cut and Cut Through rows, so choosing an end
            // keeps the crossing's type.
            var cur = rec != null && rec.Cells != null ? rec.Cells.Type : CrossingType.Zebra;

            // The negated test also treats a NaN island as no island.
            if (rec == null || !(rec.IslandMm > 0))
            {
                foreach (var t in CrossingTypes.All)
                    list.Add(new CrossingChoice
                    {
                        Word = CrossingTypes.Word(t), Type = t,
                        Why = t == CrossingType.RaisedTable ? "the path keeps its level across the aisle; ramps along the traffic"
                            : t == CrossingType.FlushPaved ? "paved flush across the aisle; no kerb cut"
                            : t == CrossingType.PaintedLines ? "two lines along its sides; the path comes down to it"
                            : "bars across the aisle; the path comes down to it",
                    });
                return list;
            }

            // The path width comes from the record, else from the cells' width, else 1500 mm.
            var path = rec.PathMm > 0 ? rec.PathMm
                : rec.Cells != null ? rec.Cells.WidthMm : 1500;
            var ends = WalkwayPlan.StripEndOptions(rec.IslandMm, path, p, rec.KerbMm, len);
            // When no Kerb Cut option comes back, a bare option holding only the word is used.
            var kc = ends.Find(x => x.Word == "Kerb Cut") ?? new WalkwayPlan.EndOption { Word = "Kerb Cut" };
            var ramp = WalkwayRefuges.RampRunMm(p, rec.KerbMm);
            // With the default formatter this reads, for example, "needs 4.50 m, this island is
            // 3.00 m".
            var why = "needs " + len(kc.NeedMm) + ", this island is " + len(kc.HaveMm);

            list.Add(new CrossingChoice
            {
                Word = "Raised Table", Type = CrossingType.RaisedTable,
                Why = "a path in an island starts here: it keeps its level across the aisle",
            });
            // Kerb Cut shows amber when it does not fit, and its reason spells out the need as two
            // ramps plus the path width.
            list.Add(new CrossingChoice
            {
                Word = "Kerb Cut", Type = cur, End = "kerbcut",
                Offered = kc.Offered, Amber = !kc.Offered,
                Why = kc.Offered
                    ? "two ramps " + bare(ramp) + " beside the " + bare(path) + " path fit the island's " + bare(rec.IslandMm)
                    : why + " (two ramps " + bare(ramp) + " + the path " + bare(path) + "; the path never tilts)",
            });
            list.Add(new CrossingChoice
            {
                Word = "Cut Through", Type = cur, End = "cutthrough",
                Why = "the island cut at aisle level where the path leaves it — always possible",
            });
            // Zebra and Painted Lines depend on a kerb cut for the path to come down, so they are
            // offered only when the kerb cut fits.
            foreach (var t in new[] { CrossingType.Zebra, CrossingType.PaintedLines })
                list.Add(new CrossingChoice
                {
                    Word = CrossingTypes.Word(t), Type = t, Offered = kc.Offered,
                    Why = "the path comes down by a kerb cut" + (kc.Offered ? "" : " — " + why),
                });
            list.Add(new CrossingChoice
            {
                Word = "Flush Paved", Type = CrossingType.FlushPaved,
                Why = "paved flush across the aisle; no kerb cut",
            });
            return list;
        }

        /// <summary>
        /// Which row stands for these cells — the kerb-cut / cut-through
        /// ends are rows of their own, two crossings can share a type.
        /// </summary>
        public static int Picked(IList<CrossingChoice> rows, CrossingCells c)
        {
            // A result of -1 means no row matches.
            if (rows == null || c == null) return -1;
            var end = c.End ?? "";
            // With an end, the first row carrying that end matches. Without one, only a row
            // without an end can match, so Zebra cells pick the Zebra row, not the Kerb Cut row
            // that also carries Zebra.
            for (var i = 0; i < rows.Count; i++)
                if (end.Length > 0 ? rows[i].End == end : rows[i].End.Length == 0 && rows[i].Type == c.Type)
                    return i;
            return -1;
        }
    }
}
