/*
 * Replays a list of operation arrays into a new ClosedXML workbook and saves it to a path. Element
 * 0 of each array names the operation, and the rest are positional arguments read through Str, Int
 * and Dbl with the invariant culture. Later operations refer to a sheet by its zero-based position
 * among earlier 'sheet' operations, so a sheet must be added before anything uses it. Failed
 * pictures and column fits become messages that Write returns; an unknown operation, a bad sheet
 * index or a bad argument throws before SaveAs, so no file is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace LandscapeSuite.Excel
{
    public static class XlReplay
    {
        public const int Version = 1;

        /// <summary>
        /// Reports the version and file location of the loaded ClosedXML assembly, or the exception
        /// message if reflection fails.
        /// </summary>
        public static string Probe()
        {
            try
            {
                Assembly asm = typeof(XLWorkbook).Assembly;
                return "ClosedXML " + asm.GetName().Version?.ToString() + " · " + asm.Location;
            }
            catch (Exception ex)
            {
                return "ClosedXML ? (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Returns the warnings collected during replay, so an empty array means every picture and
        /// column fit went in. A null ops list is treated as an empty one.
        /// </summary>
        public static string[] Write(IList<object[]> ops, string path)
        {
            var said = new List<string>();
            using (var wb = new XLWorkbook())
            {
                var sheets = new List<IXLWorksheet>();
                for (int n = 0; n < (ops == null ? 0 : ops.Count); n++)
                {
                    object[] op = ops[n];
                    // Null or empty entries are skipped rather than rejected.
                    if (op == null || op.Length == 0) continue;
                    // A non-string first element gives a null kind, which matches no case, so the
                    // default branch throws.
                    string kind = op[0] as string;
                    switch (kind)
                    {
                        case "sheet":
                            // The new sheet's index is its order among 'sheet' operations: the
                            // first sheet added is 0, the second is 1.
                            sheets.Add(wb.Worksheets.Add(Str(op, 1)));
                            break;
                        case "v":
                            // Layout: [kind, sheet, row, column, value]. Rows and columns are
                            // 1-based, as ClosedXML uses them.
                            SetValue(Sh(sheets, op).Cell(Int(op, 2), Int(op, 3)), op[4]);
                            break;
                        case "f":
                            // Str returns null when the formula argument is missing.
                            Sh(sheets, op).Cell(Int(op, 2), Int(op, 3)).FormulaA1 = Str(op, 4);
                            break;
                        case "merge":
                            // Arguments are first row, first column, last row, last column.
                            Sh(sheets, op).Range(Int(op, 2), Int(op, 3), Int(op, 4), Int(op, 5)).Merge();
                            break;
                        case "cw":
                            Sh(sheets, op).Column(Int(op, 2)).Width = Dbl(op, 3);
                            break;
                        case "rh":
                            Sh(sheets, op).Row(Int(op, 2)).Height = Dbl(op, 3);
                            break;
                        case "st":
                            Style(Sh(sheets, op), op);
                            break;
                        case "adjust":
                            // A failed fit does not stop the replay; it is recorded in said and
                            // the loop goes on.
                            try { Sh(sheets, op).Columns().AdjustToContents(); }
                            catch (Exception ex)
                            {
                                said.Add("AdjustToContents did not run (the columns keep their widths): "
                                         + ex.GetType().Name + ": " + ex.Message);
                            }
                            break;
                        case "picfit":
                            PicFit(Sh(sheets, op), op, said);
                            break;
                        case "picsize":
                            PicSize(Sh(sheets, op), op, said);
                            break;
                        default:
                            // n counts every entry in ops, including the skipped null or empty
                            // ones, so the number matches the caller's list position.
                            throw new ArgumentException("the Excel room does not know the operation '" + kind
                                                        + "' (#" + n.ToString() + ")");
                    }
                }
                wb.SaveAs(path);
            }
            return said.ToArray();
        }

        /// <summary>
        /// op[1] is the sheet's position. For example, after two 'sheet' operations, 1 selects the
        /// second sheet and 2 throws.
        /// </summary>
        private static IXLWorksheet Sh(List<IXLWorksheet> sheets, object[] op)
        {
            int idx = Int(op, 1);
            if (idx < 0 || idx >= sheets.Count)
                throw new ArgumentException("the Excel room has no sheet #" + idx.ToString()
                                            + " for '" + op[0]?.ToString() + "'");
            return sheets[idx];
        }

        /// <summary>
        /// Null blanks the cell, and strings and bools are stored as they are, so a numeric string
        /// stays text. Anything else must convert to double, and an object such as a DateTime
        /// throws InvalidCastException.
        /// </summary>
        private static void SetValue(IXLCell c, object v)
        {
            if (v == null) { c.Value = Blank.Value; return; }
            string s = v as string;
            if (s != null) { c.Value = s; return; }
            if (v is bool) { c.Value = (bool)v; return; }
            c.Value = Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For "col", the column number is read from op[4]; otherwise op[3] to op[6] give first
        /// row, first column, last row and last column. op[7] names the property and op[8] carries
        /// its value.
        /// </summary>
        private static void Style(IXLWorksheet ws, object[] op)
        {
            IXLStyle st = Str(op, 2) == "col"
                ? ws.Column(Int(op, 4)).Style
                : ws.Range(Int(op, 3), Int(op, 4), Int(op, 5), Int(op, 6)).Style;
            string what = Str(op, 7);
            object value = op[8];
            switch (what)
            {
                case "bold":
                    // The cast throws unless value is a boxed bool; the integer 1, for example,
                    // fails.
                    st.Font.Bold = (bool)value;
                    return;
                case "strike":
                    st.Font.Strikethrough = (bool)value;
                    return;
                case "size":
                    st.Font.FontSize = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    return;
                case "fcolor":
                    st.Font.FontColor = Color(value);
                    return;
                case "fill":
                    st.Fill.BackgroundColor = Color(value);
                    return;
                case "h":
                {
                    int h = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    // 0 means left, 2 means right, and any other number centers.
                    st.Alignment.Horizontal = h == 2 ? XLAlignmentHorizontalValues.Right
                                            : h == 0 ? XLAlignmentHorizontalValues.Left
                                            : XLAlignmentHorizontalValues.Center;
                    return;
                }
                case "v":
                {
                    int v = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    // 0 means top, 2 means bottom, and any other number centers.
                    st.Alignment.Vertical = v == 2 ? XLAlignmentVerticalValues.Bottom
                                          : v == 0 ? XLAlignmentVerticalValues.Top
                                          : XLAlignmentVerticalValues.Center;
                    return;
                }
                case "wrap":
                    st.Alignment.WrapText = (bool)value;
                    return;
                case "numfmt":
                    // A null or non-string value sets an empty format.
                    st.NumberFormat.Format = value as string ?? "";
                    return;
                case "btop":
                    st.Border.TopBorder = Border(value);
                    return;
                case "bout":
                    st.Border.OutsideBorder = Border(value);
                    return;
                case "bin":
                    st.Border.InsideBorder = Border(value);
                    return;
                default:
                    throw new ArgumentException("the Excel room does not know the style '" + what + "'");
            }
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer. For example, 0x336699 gives red 51, green 102 and blue 153;
        /// bits above the low 24 are dropped by the masks.
        /// </summary>
        private static XLColor Color(object v)
        {
            int rgb = Convert.ToInt32(v, CultureInfo.InvariantCulture);
            return XLColor.FromArgb(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255);
        }

        /// <summary>
        /// Codes 1 to 3 select thin, hair and medium, and every other number, such as 0, removes
        /// the border.
        /// </summary>
        private static XLBorderStyleValues Border(object v)
        {
            switch (Convert.ToInt32(v, CultureInfo.InvariantCulture))
            {
                case 1: return XLBorderStyleValues.Thin;
                case 2: return XLBorderStyleValues.Hair;
                case 3: return XLBorderStyleValues.Medium;
                default: return XLBorderStyleValues.None;
            }
        }

        /// <summary>
        /// Fits a picture within maxW by maxH pixels, keeping its aspect ratio, then centers it in
        /// a cellW by cellH box anchored at the cell with at least 2 pixels of margin. Layout after
        /// the file: maxW, maxH, grow, cellW, cellH, rowH.
        /// </summary>
        private static void PicFit(IXLWorksheet ws, object[] op, List<string> said)
        {
            int row = Int(op, 2);
            int col = Int(op, 3);
            string file = Str(op, 4);
            try
            {
                double maxW = Dbl(op, 5);
                double maxH = Dbl(op, 6);
                bool grow = (bool)op[7];
                int cellW = Int(op, 8);
                int cellH = Int(op, 9);
                double rowH = Dbl(op, 10);
                // The picture is placed first at offset 2,2 so that Width and Height report its
                // natural size before scaling.
                IXLPicture pic = ws.AddPicture(file).MoveTo(ws.Cell(row, col), 2, 2);
                // The smaller ratio keeps both sides inside the limits, and Math.Max(1, ...)
                // avoids division by zero. For example, a 400×200 picture with limits 200×150 gets
                // k = min(0.5, 0.75) = 0.5 and becomes 200×100.
                double k = Math.Min(maxW / Math.Max(1, pic.Width), maxH / Math.Max(1, pic.Height));
                // Pictures larger than the limits always shrink; smaller ones are enlarged only
                // when grow is true.
                if (k < 1.0 | grow)
                    pic.Scale(k, false);
                // Offsets use integer pixel division. For example, a cellW of 300 and a width of
                // 200 give 50, and a picture wider than the box falls back to 2.
                pic.MoveTo(ws.Cell(row, col), Math.Max(2, (cellW - pic.Width) / 2), Math.Max(2, (cellH - pic.Height) / 2));
                // A rowH of zero or less leaves the row height unchanged.
                if (rowH > 0.0)
                    ws.Row(row).Height = rowH;
            }
            catch (Exception ex)
            {
                // The anchor cell is blanked on failure. That step is guarded too, so an error
                // there cannot stop the message from being recorded.
                try { ws.Cell(row, col).Value = ""; } catch { }
                said.Add("a picture was not put in row " + row.ToString() + ", column " + col.ToString()
                         + " (" + Path.GetFileName(file ?? "") + "): " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// op[5] and op[6] are pixel offsets inside the cell, and op[7] and op[8] are the exact
        /// width and height, with no aspect-ratio fitting. Failures are recorded as in PicFit, but
        /// the cell is left as it is.
        /// </summary>
        private static void PicSize(IXLWorksheet ws, object[] op, List<string> said)
        {
            int row = Int(op, 2);
            int col = Int(op, 3);
            string file = Str(op, 4);
            try
            {
                ws.AddPicture(file).MoveTo(ws.Cell(row, col), Int(op, 5), Int(op, 6)).WithSize(Int(op, 7), Int(op, 8));
            }
            catch (Exception ex)
            {
                said.Add("a picture was not put in row " + row.ToString() + ", column " + col.ToString()
                         + " (" + Path.GetFileName(file ?? "") + "): " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A missing trailing argument or a non-string value yields null instead of throwing.
        /// </summary>
        private static string Str(object[] op, int i)
        {
            if (i >= op.Length) return null;
            return op[i] as string;
        }

        /// <summary>
        /// Int and Dbl index directly, so a short array throws IndexOutOfRangeException, and a null
        /// element converts to 0.
        /// </summary>
        private static int Int(object[] op, int i)
        {
            return Convert.ToInt32(op[i], CultureInfo.InvariantCulture);
        }

        private static double Dbl(object[] op, int i)
        {
            return Convert.ToDouble(op[i], CultureInfo.InvariantCulture);
        }
    }
}
