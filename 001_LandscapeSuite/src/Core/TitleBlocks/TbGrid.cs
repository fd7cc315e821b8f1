using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// The grid under a title block: its columns and rows, and the bricks filling it.
    /// Works on any template; reads no geometry but its own.
    /// </summary>
    public static class TbGrid
    {
        // Drags snap to this (mm) so cells line up against cells and a sheet's difference
        // shows as itself, not as hairs.
        public const double Snap = 0.05;

        /// <summary>A brick's place as page rectangles: x, y, width, height of its cell.</summary>
        public static double[] Rect(TbTemplate t, TbBrick b)
        {
            // Offsets sum every column or row before the brick; width and height sum the spanned
            // ones, e.g. cols 10,20,30 with Col 1, ColSpan 2 give x 10, w 50.
            TbGridSpec g = t.GridOf(b.Area);
            double x = 0, y = 0, w = 0, h = 0;
            for (int i = 0; i < g.Cols.Count; i++)
            {
                if (i < b.Col) x += g.Cols[i];
                else if (i < b.Col + b.ColSpan) w += g.Cols[i];
            }
            for (int i = 0; i < g.Rows.Count; i++)
            {
                if (i < b.Row) y += g.Rows[i];
                else if (i < b.Row + b.RowSpan) h += g.Rows[i];
            }
            return new[] { x, y, w, h };
        }

        /// <summary>The brick filling a cell of one half (null for a cell no brick fills).</summary>
        public static TbBrick At(TbTemplate t, string area, int col, int row)
        {
            foreach (TbBrick b in t.Bricks)
            {
                if (b == null || b.Area != area) continue;
                if (col >= b.Col && col < b.Col + b.ColSpan && row >= b.Row && row < b.Row + b.RowSpan) return b;
            }
            return null;
        }

        /// <summary>The cell a point falls in: x, y in mm from the half's own corner.</summary>
        public static bool CellAt(TbGridSpec g, double x, double y, out int col, out int row)
        {
            col = -1; row = -1;
            if (g == null || x < 0 || y < 0) return false;
            double acc = 0;
            // A point on a boundary belongs to the earlier cell; a point past the last edge finds
            // none and returns false.
            for (int i = 0; i < g.Cols.Count; i++) { acc += g.Cols[i]; if (x <= acc) { col = i; break; } }
            acc = 0;
            for (int i = 0; i < g.Rows.Count; i++) { acc += g.Rows[i]; if (y <= acc) { row = i; break; } }
            return col >= 0 && row >= 0;
        }

        /// <summary>
        /// Whether a template is written tight enough for her pad to read: no brick off its
        /// half's grid; no two bricks over one cell; no cell uncovered; every column and row
        /// with a size. Returns what is wrong, or null.
        /// </summary>
        public static string Check(TbTemplate t)
        {
            if (t == null) return "no template";
            foreach (string area in new[] { "strip", "band" })
            {
                // A half the template does not have is skipped entirely, so its bricks go
                // unchecked.
                if ((area == "strip") ? !t.HasStrip : !t.HasBand) continue;
                TbGridSpec g = t.GridOf(area);
                string[,] taken = new string[g.Cols.Count, g.Rows.Count];
                foreach (TbBrick b in t.Bricks)
                {
                    if (b == null || b.Area != area) continue;
                    // Bounds are tested before marking so the taken array is never indexed out of
                    // range.
                    if (b.Col < 0 || b.Row < 0 || b.ColSpan < 1 || b.RowSpan < 1
                        || b.Col + b.ColSpan > g.Cols.Count || b.Row + b.RowSpan > g.Rows.Count)
                        return TbBricks.NameOf(b.Kind) + " sits off the " + area + "'s grid.";
                    for (int c = b.Col; c < b.Col + b.ColSpan; c++)
                        for (int r = b.Row; r < b.Row + b.RowSpan; r++)
                        {
                            if (taken[c, r] != null) return TbBricks.NameOf(b.Kind) + " and another brick fill the same cell.";
                            taken[c, r] = b.Id;
                        }
                }
                for (int c = 0; c < g.Cols.Count; c++)
                    for (int r = 0; r < g.Rows.Count; r++)
                        if (taken[c, r] == null)
                            return "a cell of the " + area + " has no brick (column " + (c + 1) + ", row " + (r + 1) + ").";
                // Written as !(w > 0) so NaN widths are also refused.
                foreach (double w in g.Cols) if (!(w > 0)) return "a column of the " + area + " has no width.";
                foreach (double h in g.Rows) if (!(h > 0)) return "a row of the " + area + " has no height.";
            }
            return null;
        }

        /// <summary>
        /// Cover every empty rectangle of a half's grid with spacer bricks, so a pad built
        /// from a part grid reads like any other.
        /// </summary>
        public static int Fill(TbTemplate t, string area)
        {
            TbGridSpec g = t.GridOf(area);
            int cols = g.Cols.Count, rows = g.Rows.Count, n = 0;
            if (cols == 0 || rows == 0) return 0;
            bool[,] taken = new bool[cols, rows];
            foreach (TbBrick b in t.Bricks)
            {
                if (b == null || b.Area != area) continue;
                // Bricks hanging off the grid are clipped rather than refused, so Fill may run
                // before Check.
                for (int c = Math.Max(0, b.Col); c < Math.Min(cols, b.Col + b.ColSpan); c++)
                    for (int r = Math.Max(0, b.Row); r < Math.Min(rows, b.Row + b.RowSpan); r++)
                        taken[c, r] = true;
            }
            // Row-major greedy fill: each free cell grows right as far as free, then down while
            // that whole run is free, so one spacer covers each rectangle found.
            for (int r0 = 0; r0 < rows; r0++)
                for (int c0 = 0; c0 < cols; c0++)
                {
                    if (taken[c0, r0]) continue;
                    int cs = c0;
                    while (cs + 1 < cols && !taken[cs + 1, r0]) cs++;
                    int rs = r0;
                    while (rs + 1 < rows)
                    {
                        bool clear = true;
                        for (int c = c0; c <= cs; c++) if (taken[c, rs + 1]) { clear = false; break; }
                        if (!clear) break;
                        rs++;
                    }
                    for (int c = c0; c <= cs; c++)
                        for (int r = r0; r <= rs; r++)
                            taken[c, r] = true;
                    t.Bricks.Add(TbBricks.New(t, "spacer", area, c0, r0, cs - c0 + 1, rs - r0 + 1));
                    n++;
                }
            return n;
        }

        /// <summary>
        /// The divider at an x the pointer is dragged to: an existing one within the snap, or
        /// the one column the x falls within split there, pushing the rest over. Returns the
        /// divider as an index (0..n), or -1.
        /// </summary>
        public static int ColLine(TbTemplate t, string area, double x)
        {
            TbGridSpec g = t.GridOf(area);
            double acc = 0;
            for (int i = 0; i <= g.Cols.Count; i++)
            {
                // Within Snap of an existing divider that divider is reused, so a second drag to
                // the same place never makes a hair-thin column.
                if (Math.Abs(acc - x) <= Snap) return i;
                if (i == g.Cols.Count) break;
                double to = acc + g.Cols[i];
                // Splits only strictly inside a column by more than Snap from both edges;
                // otherwise -1, with the grid unchanged.
                if (x > acc + Snap && x < to - Snap)
                {
                    g.Cols[i] = x - acc;
                    g.Cols.Insert(i + 1, to - x);
                    foreach (TbBrick b in t.Bricks)
                    {
                        if (b == null || b.Area != area) continue;
                        // Bricks right of the split shift one column; a brick straddling it widens
                        // by one so it still covers the same span.
                        if (b.Col > i) b.Col++;
                        else if (b.Col + b.ColSpan > i) b.ColSpan++;
                    }
                    return i + 1;
                }
                acc = to;
            }
            return -1;
        }

        /// <summary>The divider at a y the pointer is dragged to; see <see cref="ColLine"/>.</summary>
        public static int RowLine(TbTemplate t, string area, double y)
        {
            TbGridSpec g = t.GridOf(area);
            double acc = 0;
            for (int i = 0; i <= g.Rows.Count; i++)
            {
                if (Math.Abs(acc - y) <= Snap) return i;
                if (i == g.Rows.Count) break;
                double to = acc + g.Rows[i];
                if (y > acc + Snap && y < to - Snap)
                {
                    g.Rows[i] = y - acc;
                    g.Rows.Insert(i + 1, to - y);
                    foreach (TbBrick b in t.Bricks)
                    {
                        if (b == null || b.Area != area) continue;
                        if (b.Row > i) b.Row++;
                        else if (b.Row + b.RowSpan > i) b.RowSpan++;
                    }
                    return i + 1;
                }
                acc = to;
            }
            return -1;
        }

        /// <summary>
        /// Every divider no brick begins or ends at is taken away, so her count of columns
        /// and rows is what she has. Returns how many were removed.
        /// </summary>
        public static int Collapse(TbTemplate t, string area)
        {
            TbGridSpec g = t.GridOf(area);
            int n = 0;
            // Walks from the right so removing column i leaves the lower indices still to check
            // unchanged; the outer edge 0 is never removed.
            for (int i = g.Cols.Count - 1; i >= 1; i--)
            {
                bool meets = false;
                foreach (TbBrick b in t.Bricks)
                {
                    if (b == null || b.Area != area) continue;
                    // A divider is kept while any brick starts or ends on it in this half.
                    if (b.Col == i || b.Col + b.ColSpan == i) { meets = true; break; }
                }
                if (meets) continue;
                g.Cols[i - 1] += g.Cols[i];
                g.Cols.RemoveAt(i);
                foreach (TbBrick b in t.Bricks)
                {
                    if (b == null || b.Area != area) continue;
                    if (b.Col >= i) b.Col--; else if (b.Col + b.ColSpan > i) b.ColSpan--;
                }
                n++;
            }
            for (int i = g.Rows.Count - 1; i >= 1; i--)
            {
                bool meets = false;
                foreach (TbBrick b in t.Bricks)
                {
                    if (b == null || b.Area != area) continue;
                    if (b.Row == i || b.Row + b.RowSpan == i) { meets = true; break; }
                }
                if (meets) continue;
                g.Rows[i - 1] += g.Rows[i];
                g.Rows.RemoveAt(i);
                foreach (TbBrick b in t.Bricks)
                {
                    if (b == null || b.Area != area) continue;
                    if (b.Row >= i) b.Row--; else if (b.Row + b.RowSpan > i) b.RowSpan--;
                }
                n++;
            }
            return n;
        }

        /// <summary>
        /// One brick's cell split into n equal parts in a direction, the brick keeping the
        /// first and spacers taking the rest. Returns why it refused, or null.
        /// </summary>
        public static string Split(TbTemplate t, string id, int n, bool across)
        {
            TbBrick b = t == null ? null : t.Find(id);
            if (b == null) return "no brick picked.";
            if (n < 2 || n > 8) return "a cell splits into 2 to 8.";
            double[] r = Rect(t, b);
            double span = across ? r[2] : r[3];
            // Each part must be at least 2 mm: a 7 mm cell splits into 3 (2.33 mm) but not into 4
            // (1.75 mm).
            if (span / n < 2.0) return "too small to split into " + n + " (each part would be under 2 mm).";
            double[] at = new double[n + 1];
            for (int i = 0; i <= n; i++)
                at[i] = (across ? r[0] : r[1]) + span * i / n;
            // All dividers are made first, then looked up again, since each split shifts the
            // indices of those after it.
            for (int i = 1; i < n; i++)
                if (across) ColLine(t, b.Area, at[i]); else RowLine(t, b.Area, at[i]);
            int[] lines = new int[n + 1];
            for (int i = 0; i <= n; i++)
                lines[i] = across ? ColLine(t, b.Area, at[i]) : RowLine(t, b.Area, at[i]);
            // The brick keeps only the first part; spacers fill the rest with its span in the
            // other direction.
            if (across) { b.Col = lines[0]; b.ColSpan = lines[1] - lines[0]; }
            else { b.Row = lines[0]; b.RowSpan = lines[1] - lines[0]; }
            for (int i = 1; i < n; i++)
            {
                TbBrick c = across
                    ? TbBricks.New(t, "spacer", b.Area, lines[i], b.Row, lines[i + 1] - lines[i], b.RowSpan)
                    : TbBricks.New(t, "spacer", b.Area, b.Col, lines[i], b.ColSpan, lines[i + 1] - lines[i]);
                t.Bricks.Add(c);
            }
            return null;
        }

        /// <summary>
        /// Two adjoining bricks made into one, the kept brick taking the other one's cell.
        /// Refusals name the cure.
        /// </summary>
        public static string Merge(TbTemplate t, string keepId, string goId)
        {
            TbBrick a = t == null ? null : t.Find(keepId);
            TbBrick b = t == null ? null : t.Find(goId);
            if (a == null || b == null || a == b) return "pick two bricks side by side.";
            if (a.Area != b.Area) return "a brick of the strip and one of the band cannot merge.";
            // The two must share one whole side exactly, so the merged pair is always a rectangle.
            bool across = a.Row == b.Row && a.RowSpan == b.RowSpan
                && (a.Col + a.ColSpan == b.Col || b.Col + b.ColSpan == a.Col);
            bool down = a.Col == b.Col && a.ColSpan == b.ColSpan
                && (a.Row + a.RowSpan == b.Row || b.Row + b.RowSpan == a.Row);
            if (!across && !down) return "together they would not make a rectangle — they must share a whole side.";
            if (across) { int c0 = Math.Min(a.Col, b.Col); a.ColSpan += b.ColSpan; a.Col = c0; }
            else { int r0 = Math.Min(a.Row, b.Row); a.RowSpan += b.RowSpan; a.Row = r0; }
            t.Bricks.Remove(b);
            // Collapse then removes the divider the merge left unused, so the grid count stays
            // what the bricks show.
            Collapse(t, a.Area);
            return null;
        }

        /// <summary>The brick on a side of another, the edge meeting it whole; null alone.</summary>
        public static TbBrick Neighbour(TbTemplate t, TbBrick b, string dir)
        {
            if (t == null || b == null) return null;
            foreach (TbBrick o in t.Bricks)
            {
                if (o == null || o == b || o.Area != b.Area) continue;
                switch (dir)
                {
                    case "up": if (o.Col == b.Col && o.ColSpan == b.ColSpan && o.Row + o.RowSpan == b.Row) return o; break;
                    case "down": if (o.Col == b.Col && o.ColSpan == b.ColSpan && b.Row + b.RowSpan == o.Row) return o; break;
                    case "left": if (o.Row == b.Row && o.RowSpan == b.RowSpan && o.Col + o.ColSpan == b.Col) return o; break;
                    case "right": if (o.Row == b.Row && o.RowSpan == b.RowSpan && b.Col + b.ColSpan == o.Col) return o; break;
                }
            }
            return null;
        }

        /// <summary>
        /// Put a brick back to a spacer in place — a number, title or logo given back to the
        /// grid, keeping its cell and its id.
        /// </summary>
        public static void Remove(TbTemplate t, string id)
        {
            TbBrick b = t == null ? null : t.Find(id);
            if (b == null) return;
            TbBrick s = TbBricks.New(t, "spacer", b.Area, b.Col, b.Row, b.ColSpan, b.RowSpan);
            // Keeping the id and list position lets selections and references to the brick survive
            // the swap.
            s.Id = b.Id;
            t.Bricks[t.Bricks.IndexOf(b)] = s;
        }

        /// <summary>
        /// Swap a brick's kind in place (spacer to number to title, and back), keeping its
        /// cell and its id. Returns the new brick, or null.
        /// </summary>
        public static TbBrick Swap(TbTemplate t, string id, string kind)
        {
            TbBrick b = t == null ? null : t.Find(id);
            if (b == null || TbBricks.Of(kind) == null) return null;
            TbBrick c = TbBricks.New(t, kind, b.Area, b.Col, b.Row, b.ColSpan, b.RowSpan);
            c.Id = b.Id;
            if (b.TextMm > 0 && kind != "spacer") c.TextMm = b.TextMm; // her size of it carries over
            t.Bricks[t.Bricks.IndexOf(b)] = c;
            return c;
        }

        /// <summary>
        /// Set a column or row to a size, rounded to half a millimetre, the others unchanged.
        /// </summary>
        public static string SetSize(TbTemplate t, string area, bool col, int index, double mm)
        {
            TbGridSpec g = t == null ? null : t.GridOf(area);
            if (g == null) return "no grid.";
            List<double> l = col ? g.Cols : g.Rows;
            if (index < 0 || index >= l.Count) return "no such " + (col ? "column" : "row") + ".";
            // Written as !(mm >= 2.0) so NaN is refused too; accepted sizes round to the half
            // millimetre, e.g. 12.26 becomes 12.5.
            if (!(mm >= 2.0) || mm > 2000.0) return "a " + (col ? "column" : "row") + " is 2 to 2000 mm.";
            l[index] = Math.Round(mm * 2, MidpointRounding.AwayFromZero) / 2;
            return null;
        }

        /// <summary>"w × h mm" of a brick, for the toolbar.</summary>
        public static string SizeText(TbTemplate t, TbBrick b)
        {
            double[] r = Rect(t, b);
            return r[2].ToString("0.#", CultureInfo.InvariantCulture) + " × "
                + r[3].ToString("0.#", CultureInfo.InvariantCulture) + " mm";
        }

        /// <summary>
        /// The bricks other than spacers whose cell is lower than the least height each needs.
        /// </summary>
        public static List<TbBrick> TooSmall(TbTemplate t)
        {
            List<TbBrick> found = new List<TbBrick>();
            if (t == null) return found;
            foreach (TbBrick b in t.Bricks)
                if (b != null && b.Kind != "spacer" && Rect(t, b)[3] + 0.01 < TbBricks.MinHeight(b))
                    found.Add(b);
            return found;
        }
    }
}
