using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Tables
{
    /// <summary>
    /// Everything the Tables strip says about a Schedule table: what its buttons look like, what they
    /// decide, and how a click on the table finds its column. Deciding lives here, in one place the tests
    /// can reach without a window open: one move of the picked column, one removal, one addition, and the
    /// look — text, pictures, Total, Symbol, Colour.
    /// </summary>
    public static class TableStrip
    {
        //--- the head -------------------------------------------------------------------------------

        public const string Left = "‹";
        public const string Right = "›";
        public const string LeaveOut = "✕ Leave Out";
        public const string AddColumn = "＋ Column ▾";
        public const string Sections = "Sections ▾";
        public const string Look = "Look ▾";
        public const string SendTo = "Send To ▾";
        public const string PickFirst = "Click a cell to pick its column";
        public const string Hint = "‹ › moves the picked column · ✕ leaves it out · ＋ Column adds one before Qty · each is one Ctrl+Z";
        public const string NothingToAdd = "Every column of this schedule is on the table";

        // Send To's rows, in the order the menu offers them.
        public static readonly string[] SendRows = {
            "Excel Workbook…", "CSV Files…", "Copy as Text" };

        //--- moving and removing --------------------------------------------------------------------

        /// <summary>One move of the picked column, the result and what it says.</summary>
        public static StripAct Move(StripState s, int dir)
        {
            // A null state, nothing picked, or a move the state forbids in that direction gives an
            // empty act, so the caller changes nothing.
            if (s == null || string.IsNullOrEmpty(s.Picked) || !(dir < 0 ? s.CanLeft : s.CanRight))
                return new StripAct();
            return new StripAct {
                Cols = TableRules.MoveColumn(s.Cols, s.Picked, dir),
                Picked = s.Picked,
                Says = s.HeaderOf(s.Picked) + (dir < 0 ? " moved left" : " moved right") };
        }

        /// <summary>Leaving the picked column out, where the state allows it.</summary>
        public static StripAct Leave(StripState s)
        {
            // CanLeaveOut covers the picked column as well, so it is not checked again here.
            if (s == null || !s.CanLeaveOut)
                return new StripAct();
            return new StripAct {
                Cols = TableRules.RemoveColumn(s.Cols, s.Picked),
                Picked = null,
                Says = s.HeaderOf(s.Picked) + " left out" };
        }

        /// <summary>One column back in, before the Qty column, unless the table already has it.</summary>
        public static StripAct Add(StripState s, string key)
        {
            // A key the table already shows gives an empty act, so a column is never doubled.
            if (s == null || string.IsNullOrEmpty(key) || s.Cols.Contains(key))
                return new StripAct();
            return new StripAct {
                Cols = TableRules.AddColumn(s.Cols, key),
                Picked = key,
                Says = s.HeaderOf(key) + " added before Qty" };
        }

        //--- the Look menu --------------------------------------------------------------------------

        /// <summary>The Look menu's rows in the order it draws them, every one begun by its tick or a
        /// blank. The text heights come first, then the picture fit; the Total rows are held back on a
        /// legend, and the Symbol and Colour rows belong to the hardscape schedule alone.</summary>
        public static List<string> LookRows(StripState s)
        {
            List<string> rows = new List<string>();
            foreach (double mm in TableRules.TextHeights)
                rows.Add(Tick(Math.Abs(s.Look.TextMm - mm) < 1e-6) + "Text " + TablesDraft.FmtMm(mm) + " mm");
            rows.Add(Tick(s.Look.Fit == PictureFit.Margin) + "Pictures With a Margin");
            rows.Add(Tick(s.Look.Fit == PictureFit.Fill) + "Pictures Fill the Cell");
            // These rows must keep the same order and conditions as LookPicked, which finds each
            // pick by its row number.
            if (!s.Legend)
            {
                rows.Add(Tick(s.Look.Total) + "Total Row On");
                rows.Add(Tick(!s.Look.Total) + "Total Row Off");
            }
            if (s.Type == ScheduleBuilder.ScheduleType.Hardscape)
            {
                rows.Add(Tick(!s.Look.TrueTiles) + "Symbol as Hatch");
                rows.Add(Tick(s.Look.TrueTiles) + "Symbol as True Tiles");
                rows.Add(Tick(s.Look.Colour == TableColour.Off) + "Colour Off");
                // The Pale and Colour rows carry the plot style's black-ink note when it prints
                // black, since colour would not show on paper.
                string ink = TableFace.CtbPrintsBlack(s.Ctb) ? "  (" + TableFace.PrintsBlackWords(s.Ctb) + ")" : "";
                rows.Add(Tick(s.Look.Colour == TableColour.Pale) + "Colour Pale" + ink);
                rows.Add(Tick(s.Look.Colour == TableColour.Full) + "Colour Full" + ink);
            }
            return rows;
        }

        static string Tick(bool on)
        {
            // The blank is as wide as the tick, so the row texts line up.
            return on ? "✓ " : "     ";
        }

        /// <summary>One Look pick, the row it was picked from. Nothing when the pick changes nothing.</summary>
        public static StripAct LookPicked(StripState s, int row)
        {
            if (s == null || row < 0)
                return new StripAct();
            // The pick works on a copy, so the state's own look is untouched when nothing changes.
            TableLook look = s.Look.Copy();
            // Every pick stamps version 2 on the copy; the change test further down decides
            // whether it counts.
            look.Version = 2;
            int heights = TableRules.TextHeights.Length;
            bool hardscape = s.Type == ScheduleBuilder.ScheduleType.Hardscape;
            // The Symbol rows begin after the heights and the two picture rows, plus the two Total
            // rows where the table is not a legend: with 3 heights, row 9 on a schedule, row 7 on
            // a legend.
            int symbol = heights + (s.Legend ? 2 : 4);
            string says;
            if (row < heights)
            {
                look.TextMm = TableRules.TextHeights[row];
                says = "text " + TablesDraft.FmtMm(look.TextMm) + " mm";
            }
            else if (row == heights)
            {
                look.Fit = PictureFit.Margin;
                says = "pictures with a margin";
            }
            else if (row == heights + 1)
            {
                look.Fit = PictureFit.Fill;
                says = "pictures fill the cell";
            }
            else if (!s.Legend && row == heights + 2)
            {
                look.Total = true;
                says = "a Total row";
            }
            else if (!s.Legend && row == heights + 3)
            {
                look.Total = false;
                says = "no Total row";
            }
            else if (hardscape && row == symbol)
            {
                look.TrueTiles = false;
                says = "the Symbol as its hatch";
            }
            else if (hardscape && row == symbol + 1)
            {
                look.TrueTiles = true;
                says = "the Symbol as true tiles";
            }
            else if (hardscape && row == symbol + 2)
            {
                look.Colour = TableColour.Off;
                says = "the symbols in black ink";
            }
            else if (hardscape && row == symbol + 3)
            {
                look.Colour = TableColour.Pale;
                says = "the symbols on their colour, pale";
            }
            else if (hardscape && row == symbol + 4)
            {
                look.Colour = TableColour.Full;
                says = "the symbols in their colour";
            }
            else
                return new StripAct();
            // A pick of the row already ticked gives an empty act, so no rebuild and no undo step
            // follow.
            if (look.Same(s.Look))
                return new StripAct();
            return new StripAct { Look = look, Picked = s.Picked, Says = says };
        }

        //--- the click on the headings --------------------------------------------------------------

        /// <summary>The heading a click lands on, as a 0 based grid column, or -1 off the headings. The
        /// headings are the grid's second row; y is measured down from the grid's top.</summary>
        public static int HeadingAt(IList<double> colWidths, IList<double> rowHeights, double x, double yDown)
        {
            if (colWidths == null || rowHeights == null || rowHeights.Count < 2)
                return -1;
            // The first row is the title; only a y inside the second row counts, edges included.
            double top = rowHeights[0];
            double bottom = rowHeights[0] + rowHeights[1];
            if (yDown < top || yDown > bottom)
                return -1;
            double left = 0;
            for (int i = 0; i < colWidths.Count; i++)
            {
                // A click on a shared edge goes to the left column, since it is tested first.
                if (x >= left && x <= left + colWidths[i])
                    return i;
                left += colWidths[i];
            }
            // A click right of the last column is off the headings.
            return -1;
        }

        //--- the words the button leaves ------------------------------------------------------------

        /// <summary>What the command line says when a change went through: the table's title and the change.</summary>
        public static string Said(StripState s, StripAct a)
        {
            return s.Title + ": " + a.Says + " — rebuilt where it is, its place, layer and look kept · one Ctrl+Z (LSTABLEUPDATE)";
        }

    }
}
