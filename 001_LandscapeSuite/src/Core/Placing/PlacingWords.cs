using System;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// The Placing card's live words: the Act button's label, the Spacing
    /// box's label, its shown text and its captions. Pure, headless-checkable.
    /// </summary>
    public static class PlacingWords
    {
        /// <summary>
        /// The Act button's label: for the "place" way "Finish" while nothing
        /// is placed, then "Finish · N Placed"; for any other way
        /// "Place <paramref name="count"/>" (never below 0).
        /// </summary>
        public static string Act(string wayId, int count)
        {
            if (string.Equals(wayId, "place", StringComparison.OrdinalIgnoreCase))
            {
                // This count is not clamped and has no culture set, unlike the Place label below.
                return count <= 0 ? "Finish"
                    : "Finish · " + count.ToString() + " Placed";
            }
            return "Place " + Math.Max(0, count).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The fresh box's label: the unit as given (or "Units") followed by
        /// " Apart".
        /// </summary>
        public static string Apart(string unit)
        {
            string u = (unit ?? "").Trim();
            return (u.Length == 0 ? "Units" : u) + " Apart";
        }

        /// <summary>
        /// The line's spacing ready to read in the Spacing box, in the
        /// project's own unit: 1 500 mm is "1.5" in a metres project, "150" in
        /// centimetres, "1500" in millimetres and feet and inches for "ft" or
        /// "in"; any other unit reads as <see cref="FurnitureShapes.Show"/>
        /// gives it.
        /// </summary>
        public static string SpacingBox(double mm, string unit)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                // Metres show up to three decimals with trailing zeros dropped: 1500 mm is "1.5".
                case "m": return Math.Round(mm / 1000.0, 3).ToString("0.###", ci);
                case "cm": return Math.Round(mm / 10.0, 1).ToString("0.#", ci);
                case "mm": return Math.Round(mm).ToString("0", ci);
                case "in":
                // Both inch and foot projects show the same feet-and-inches text.
                case "ft": return MadeUnits.FeetInches(mm);
                default: return FurnitureShapes.Show(mm, unit);
            }
        }

        /// <summary>
        /// The box's caption: always names the project's own unit ("m apart",
        /// "mm apart", "ft-in apart", "units apart" when none), and while the
        /// cursor mode is on adds " · up to the cursor".
        /// </summary>
        public static string SpacingCaption(string unit, bool cursor)
        {
            string u = (unit ?? "").Trim();
            if (u.Length == 0) u = "units";
            // Inch and foot projects share one "ft-in" caption, matching the box's feet-and-inches
            // text.
            if (u == "in" || u == "ft") u = "ft-in";
            return u + " apart" + (cursor ? " · up to the cursor" : "");
        }

        /// <summary>
        /// The caption's tip, for the typed spacing or, while cursor mode is
        /// on, for the run that follows the cursor from its start.
        /// </summary>
        public static string SpacingCaptionTip(string unit, bool cursor)
        {
            string u = (unit ?? "").Trim();
            if (!cursor)
                return "How far apart the pieces stand, centre to centre, in " + u
                    + ": type it, or step it with − and +; the count follows the length.";
            return "Cursor: move along the path and the run follows from its start up to the cursor, "
                + "one every spacing (" + u + " apart, centre to centre); the click places what the ghost shows.";
        }

        /// <summary>
        /// The box's captions: the plain one only when <paramref name="modes"/>
        /// is off, otherwise the plain one, the cursor one and the two count
        /// captions.
        /// </summary>
        public static string[] SpacingCaptions(string unit, bool modes = true)
        {
            if (!modes)
                return new[] { SpacingCaption(unit, false) };
            return new[] { SpacingCaption(unit, false), SpacingCaption(unit, true),
                PlacingTab.CountCaption(99999, unit, true),
                PlacingTab.CountCaption(0, unit, false) };
        }

        /// <summary>A length in drawing units, said in the project's unit.</summary>
        public static string Len(double drawingUnits, string unit)
        {
            return MadeUnits.SaidIn(drawingUnits * FurnitureShapes.MmPer(unit), unit);
        }

        /// <summary>The − / + step for a spacing: coarser as the spacing grows.</summary>
        public static double StepMm(double mm)
        {
            // At the band edges the coarser step is used: 500 steps by 100 and 2000 by 250.
            return mm < 500.0 ? 50.0 : mm < 2000.0 ? 100.0 : mm < 10000.0 ? 250.0 : 500.0;
        }
    }
}
