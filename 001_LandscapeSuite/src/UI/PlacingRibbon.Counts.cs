using System;
using System.Linq;

namespace LandscapeSuite.UI
{
    public static partial class PlacingRibbon
    {
        /// <summary>
        /// A chooser of counts: its cells' words in one line, split at '@'; cell c stands for
        /// counts[c], a cell past the counts for rest. tip says each cell's number, width is the
        /// whole chooser's, Columns to a row; a press hands pick the cell's number.
        /// </summary>
        private static LsChooser Chooser(string words, int[] counts, int columns, Func<int, string> tip,
            int rest, double width, Action<int> pick)
        {
            string[] cells = (words ?? "").Split('@').Select(w => w.Trim()).ToArray();
            int[] stand = cells.Select((w, c) => counts != null && c < counts.Length ? counts[c] : rest).ToArray();
            // The cell width is what the columns leave, each with its 2 px after (ChooserWidth).
            double cellW = width / Math.Max(1, columns) - 2;
            LsChooser tiles = Chooser(cells, new string[0], columns, cellW, c => pick(stand[c]));
            tiles.Tips = stand.Select(tip).ToArray();
            return tiles;
        }
    }
}
