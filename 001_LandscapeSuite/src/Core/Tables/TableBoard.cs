/*
 * Turns a table sheet into a board of tiles, one tile per piece, with PerRow tiles across and
 * RowsPerPage tile rows on each page. Shape removes section and sub rows, puts the column header
 * in front of count-like cells, cuts the rows down to one page and left-aligns every column.
 * GridFor then sizes a grid from the shaped sheet, and TileAt, PicRow and LineRow map a tile index
 * to grid rows. BoardCell maps a table-image cell position into that grid, and PagesFor,
 * LayoutName and PageOfLayout convert between page numbers and layout names. Shape should run
 * before GridFor, which counts at most PerPage rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ScheduleBuilder = LandscapeSuite.Core.ScheduleBuilder;

namespace LandscapeSuite.Core.Tables
{
    public static class TableBoard
    {
        public const int PerRow  = 3;
        public const int RowsPerPage = 2;
        /// <summary>
        /// Six tiles per page; PagesFor, Shape, GridFor and BoardCell all page by this number.
        /// </summary>
        public const int PerPage = PerRow * RowsPerPage;
        public const string Paper = "A3";
        public const string LayoutWord = "Furniture Board";
        public const string MakeCommand = "LSBOARD";
        public const string PdfCommand = "LSBOARDPDF";
        public const double BareMargin = 10.0;

        /// <summary>
        /// Column keys offered by default, in this order; Default keeps only the ones that are
        /// available.
        /// </summary>
        public static readonly string[] DefaultKeys = { "image", "code", "name", "brand", "size", "finish", "qty" };

        /// <summary>
        /// Geometry of one board page. Counts are in grid rows, and sizes are in the same units as
        /// the area passed to GridFor.
        /// </summary>
        public sealed class Grid
        {
            /// <summary>
            /// Lines is the number of text lines per tile, and Pic is 1 when there is a picture
            /// row, else 0. TileRows is the number of tile rows used, Rows is the total number of
            /// grid rows including the title row, and Tiles is the number of tiles on the page.
            /// </summary>
            public int Lines, Pic, TileRows, Rows, Tiles;
            public double W, ColW, TitleH, PicH, LineH, TextMm;
            /// <summary>
            /// Title plus each tile row's picture and text lines. For example, 2 tile rows with Pic
            /// 1, PicH 96.25 and 4 lines of 4.75 give 7.7 + 2 × 115.25 = 238.2.
            /// </summary>
            public double H => TitleH + TileRows * (Pic * PicH + Lines * LineH);
        }

        /// <summary>
        /// Keys whose cell text gets the column header put in front of it in Shape, so a bare
        /// number on a tile still shows what it counts.
        /// </summary>
        private static readonly HashSet<string> Named = new HashSet<string>(StringComparer.Ordinal)
            { "qty", "seats", "seats_all" };

        /// <summary>
        /// Keeps the DefaultKeys order and skips duplicates. A null list accepts every default key,
        /// and an empty list gives no columns.
        /// </summary>
        public static List<string> Default(IList<string> available)
        {
            var cols = new List<string>();
            foreach (string k in DefaultKeys)
                if (available == null || available.Contains(k))
                    if (!cols.Contains(k)) cols.Add(k);
            return cols;
        }

        /// <summary>
        /// Ceiling division with a floor of one page: 0 or negative pieces give 1, 6 pieces give 1
        /// and 7 give 2.
        /// </summary>
        public static int PagesFor(int pieces)
            => Math.Max(1, (Math.Max(0, pieces) + PerPage - 1) / PerPage);

        /// <summary>
        /// Page 1, and anything below it, uses the bare layout word; later pages add the number, so
        /// page 3 gives "Furniture Board 3".
        /// </summary>
        public static string LayoutName(int page)
            => page <= 1 ? LayoutWord : LayoutWord + " " + page.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Reverses LayoutName and ignores case. The bare word is page 1, and a suffix of plain
        /// digits that is 2 or more is that page. Anything else gives 0, including "Furniture Board
        /// 1" and a suffix with a sign or spaces.
        /// </summary>
        public static int PageOfLayout(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            if (string.Equals(name, LayoutWord, StringComparison.OrdinalIgnoreCase)) return 1;
            string head = LayoutWord + " ";
            if (!name.StartsWith(head, StringComparison.OrdinalIgnoreCase)) return 0;
            int n;
            return int.TryParse(name.Substring(head.Length),
                       NumberStyles.None, CultureInfo.InvariantCulture, out n) && n >= 2
                ? n : 0;
        }

        public static void Shape(LandscapeSuite.Core.Tables.TableSheet s, TableSpec spec)
        {
            if (s == null) return;
            // One tile per piece, so heads and sections cannot be carried into it.
            s.Rows.RemoveAll(r => r.Section || r.Sub);
            // For each named column the cell text gets the header in front of it: header "Qty" and
            // cell "4" become "Qty 4". Line breaks in the header become spaces, and empty cells
            // stay empty.
            for (int c = 0; c < s.Cols.Count; c++)
            {
                if (!Named.Contains(s.Cols[c].Key)) continue;
                string head = TableRules.PlainText(s.Cols[c].Header ?? "").Replace("\n", " ").Trim();
                foreach (var r in s.Rows)
                    if (c < r.Texts.Count && !string.IsNullOrEmpty(r.Texts[c]) && head.Length > 0)
                        r.Texts[c] = head + " " + r.Texts[c];
            }
            // With page 0 or no spec, every row is kept. Total is never below page, so the page
            // being shaped always counts as one of the pages.
            int page = spec == null ? 0 : spec.Page;
            int total = spec == null ? 0 : Math.Max(spec.Pages, page);
            if (page > 0)
            {
                int first = (page - 1) * PerPage;
                // The last page takes every remaining row, so rows past PerPage are placed there
                // and not dropped. For example, page 2 of 2 with 14 rows keeps rows 6 to 13, which
                // is eight tiles.
                int end = page >= total ? s.Rows.Count : Math.Min(s.Rows.Count, page * PerPage);
                // A page that starts past the last row gives an empty row list, so GetRange is
                // never called out of range.
                s.Rows = first >= s.Rows.Count ? new List<SheetRow>()
                    : s.Rows.GetRange(first, Math.Max(0, end - first));
                // Only boards with more than one page get the suffix, such as " · 2 of 3".
                if (total > 1) s.Title = s.Title + " · " + page + " of " + total;
            }
            foreach (var c in s.Cols) c.Align = CellAlign.Left;
        }

        /// <summary>
        /// For a photo column whose own cell has nothing to draw, the row's "symbol" cell is used
        /// in its place when that cell has a picture. In every other case the cell is returned
        /// unchanged.
        /// </summary>
        public static ScheduleBuilder.Cell TileCell(SheetCol col, ScheduleBuilder.Cell cell,
            IDictionary<string, ScheduleBuilder.Cell> row)
        {
            if (col == null || col.Kind != ScheduleBuilder.CellKind.Photo) return cell;
            if (HasPicture(cell) || row == null) return cell;
            ScheduleBuilder.Cell sym;
            return row.TryGetValue("symbol", out sym) && HasPicture(sym) ? sym : cell;
        }

        /// <summary>
        /// Any one of the image path, the source or id fields, or a tile spec counts as a picture;
        /// null has none.
        /// </summary>
        public static bool HasPicture(ScheduleBuilder.Cell c)
            => c != null && (!string.IsNullOrEmpty(c.ImagePath) || !string.IsNullOrEmpty(c.SymbolSource)
                || !string.IsNullOrEmpty(c.HatchSymbolId) || !string.IsNullOrEmpty(c.OverlayBlockId)
                || c.TileSpec != null || !string.IsNullOrEmpty(c.FurnSizeId));

        /// <summary>
        /// A Photo-kind column wins even when an IsPicture column comes before it; -1 means there
        /// is no picture column.
        /// </summary>
        public static int PictureCol(IList<LandscapeSuite.Core.Tables.SheetCol> cols)
        {
            if (cols == null) return -1;
            for (int i = 0; i < cols.Count; i++)
                if (cols[i].Kind == ScheduleBuilder.CellKind.Photo) return i;
            for (int i = 0; i < cols.Count; i++)
                if (cols[i].IsPicture) return i;
            return -1;
        }

        /// <summary>
        /// Indices of the non-picture columns, in order. Position j in this list is the tile's text
        /// line j used by LineRow and BoardCell.
        /// </summary>
        public static List<int> LineCols(IList<LandscapeSuite.Core.Tables.SheetCol> cols)
        {
            var w = new List<int>();
            if (cols == null) return w;
            for (int i = 0; i < cols.Count; i++) if (!cols[i].IsPicture) w.Add(i);
            return w;
        }

        public static Grid GridFor(TableSheet s, double areaW, double areaH)
        {
            var g = new Grid();
            var cols = s != null ? s.Cols : new List<LandscapeSuite.Core.Tables.SheetCol>();
            g.TextMm = s != null && s.Look != null && s.Look.TextMm > 0
                ? s.Look.TextMm : 2.5;
            // There is always at least one text line, so an empty or picture-only sheet still gets
            // a tile height.
            g.Lines = Math.Max(1, LineCols(cols).Count);
            g.Pic = PictureCol(cols) >= 0 ? 1 : 0;
            // The tile count is capped at PerPage, and there is always at least one tile row.
            g.Tiles = Math.Min(PerPage, s != null ? s.Rows.Count : 0);
            g.TileRows = Math.Max(1, (g.Tiles + PerRow - 1) / PerRow);
            // For example, 5 pieces, a picture column and 4 text columns give 2 tile rows and 1 +
            // 2 × (1 + 4) = 11 grid rows.
            g.Rows = 1 + g.TileRows * (g.Pic + g.Lines);
            // A zero, negative or NaN area falls back to 400 by 260.
            if (!(areaW > 0)) areaW = 400;
            if (!(areaH > 0)) areaH = 260;
            g.W = areaW;
            g.ColW = areaW / PerRow;
            g.TitleH = g.TextMm * TableFace.TitleScale * 2.2;
            g.LineH = g.TextMm * 1.9;
            if (g.Pic == 1)
            {
                // The picture height is the smaller of two values: the height left per tile row
                // after the title and two rows' worth of text lines, and 0.75 of the column width
                // less margins. It is never less than four text heights. For 400 × 260 at 2.5, fit
                // = (260 − 7.7 − 38) / 2 = 107.15 and aspect = (133.33 − 5) × 0.75 = 96.25, so
                // PicH = 96.25.
                double fit = (areaH - g.TitleH - 2 * g.Lines * g.LineH) / RowsPerPage;
                double aspect = (g.ColW - 2 * g.TextMm) * 0.75;
                g.PicH = Math.Max(g.TextMm * 4.0, Math.Min(fit, aspect));
            }
            return g;
        }

        /// <summary>
        /// Tiles fill row by row, so tile 4 is at tile row 1, column 1.
        /// </summary>
        public static void TileAt(int i, out int tileRow, out int tileCol)
        {
            tileRow = i / PerRow;
            tileCol = i % PerRow;
        }

        /// <summary>
        /// Row 0 is the title; after it, each tile row takes Pic + Lines grid rows, starting with
        /// its picture row.
        /// </summary>
        public static int PicRow(Grid g, int tileRow)
            => 1 + tileRow * (g.Pic + g.Lines);

        public static int LineRow(Grid g, int tileRow, int j)
            => 1 + tileRow * (g.Pic + g.Lines) + g.Pic + j;

        /// <summary>
        /// Image row 0, column 0 is the title, and image row 1 has no place. Body rows from 2,
        /// matching TableImage.FirstBodyRow, become tiles in order. Picture columns and tiles past
        /// one page return false with -1 in both outputs.
        /// </summary>
        public static bool BoardCell(Grid g, IList<LandscapeSuite.Core.Tables.SheetCol> cols,
            int imgRow, int imgCol, out int row, out int col)
        {
            row = -1; col = -1;
            if (imgRow == 0)
            {
                if (imgCol != 0) return false;
                row = 0; col = 0; return true;
            }
            if (imgRow < 2 || g == null) return false;
            int t = imgRow - 2;
            if (t >= PerPage) return false;
            // With text columns 1 to 4, image cell (5, 3) gives j = 2 and tile 3. That is tile row
            // 1, column 0, so the grid cell is (9, 0).
            int j = LineCols(cols).IndexOf(imgCol);
            if (j < 0) return false;
            int tr, tc;
            TileAt(t, out tr, out tc);
            row = LineRow(g, tr, j);
            col = tc;
            return true;
        }
    }
}
