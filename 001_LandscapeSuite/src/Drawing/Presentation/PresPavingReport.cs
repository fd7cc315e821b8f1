/*
 * Turns counters that callers fill in into one line of text, adding each non-zero part after a
 * middle dot in a fixed order.
 */
using System.Globalization;

#pragma warning disable CA1416

namespace LandscapeSuite.Drawing.Presentation
{
    /// <summary>
    /// Summary of the paved areas a presentation plan run drew, as one line of text.
    /// </summary>
    public sealed class PresPavingReport
    {
        /// <summary>
        /// Line only reads these values, and any count left at zero adds nothing.
        /// </summary>
        public int Areas, Drawn, Kept, Swept, Grey, MixFirst;
        public int Blocks, Tiles, Small, Capped, NoCells;
        public int Left;
        public string Plot = "";
        public long Millis;

        public string Line()
        {
            // With no areas, only a positive Swept gives text; otherwise the result is empty.
            if (Areas == 0)
            {
                return Swept <= 0 ? ""
                    : "the paving's old look taken away (" + Swept + ")";
            }

            string s = Areas + " paved area" + (Areas == 1 ? "" : "s");
            // Both counts show only when some areas were drawn and some kept; Areas 3 with Kept 3
            // and Drawn 0 gives "3 paved areas as they were".
            if (Drawn > 0 && Kept > 0) s += " (" + Drawn + " drawn, " + Kept + " as they were)";
            else if (Kept > 0 && Drawn == 0) s += " as they were";
            if (Tiles > 0)
                s += " \u00b7 " + Tiles.ToString("N0", CultureInfo.InvariantCulture) + " tiles in five shades";
            if (Small > 0)
                s += " \u00b7 " + Small + " in one shade (tiles under 1 mm on paper)";
            if (Capped > 0)
                s += " \u00b7 " + Capped + " in one shade (past " + 20000.ToString("N0", CultureInfo.InvariantCulture)
                  + " tiles an area, or " + 100000.ToString("N0", CultureInfo.InvariantCulture) + " an act)";
            if (NoCells > 0)
                s += " \u00b7 " + NoCells + " in one shade (the hatch's lines close no tile)";
            if (Blocks > 0) s += " \u00b7 " + Blocks + " car park block" + (Blocks == 1 ? "" : "s");
            // Plot must not be null, since its Length is read.
            if (Plot.Length > 0) s += " \u00b7 " + Plot;
            if (Grey > 0) s += " \u00b7 " + Grey + " grey (typed colour only)";
            if (MixFirst > 0)
                s += " \u00b7 " + MixFirst + " mix" + (MixFirst == 1 ? "" : "es") + " in "
                  + (MixFirst == 1 ? "its" : "their") + " first colour (not laid)";
            return s;
        }
    }
}
