using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
namespace LandscapeSuite.Excel;

/// <summary>
/// LandscapeSuite.Excel — the Excel room the ClosedXML adapter talks to.
///
/// The landscape writes a workbook through ClosedXML by name and knows nothing of ClosedXML's own shape.
/// What crosses the hand-off is the op vocabulary — ordinary values (an int is a worksheet, a double is a
/// width, a string is a value or a format) handed over as one array, because a hand-off does not carry
/// method overloads.
///
/// <para>
/// <paramref name="ops" /> is what the landscape wrote on its side of the boundary, an ordered list of
/// arrays, the first element the operation name:
/// </para>
/// <para>
/// <c>("sheet", name)</c> · <c>("v", sheet, row, col, value)</c> — value a string, a number or a boolean,
/// a <c>null</c> one leaving the cell empty · <c>("f", sheet, row, col, "=FORMULA")</c> ·
/// <c>("merge", sheet, r1, c1, r2, c2)</c> ·
/// <c>("cw", sheet, column, width)</c> · <c>("rh", sheet, row, height)</c> ·
/// <c>("st", sheet, "r", r1, c1, r2, c2, key, value)</c> or <c>("st", sheet, "col", 0, column, 0, column, key, value)</c>, the keys
/// <c>bold</c> · <c>strike</c> · <c>size</c> · <c>fcolor</c> · <c>fill</c> · <c>numfmt</c> · <c>h</c> · <c>v</c> · <c>wrap</c> ·
/// <c>btop</c> · <c>bout</c> · <c>bin</c>, the flags booleans, a colour an 0xRRGGBB number, the alignments
/// 0 left · 1 centre · 2 right and 0 top · 1 centre · 2 bottom, the borders 0 none · 1 thin · 2 hair · 3 medium ·
/// <c>("adjust", sheet)</c> · <c>("picfit", sheet, row, column, path, maxW, maxH, enlarge, outW, outH, rowHeight)</c> ·
/// <c>("picsize", sheet, row, column, path, offX, offY, width, height)</c>.
/// </para>
///
/// <para>
/// A picture whose file is absent or which ClosedXML cannot place leaves its cell empty and is reported
/// in what comes back.
/// </para>
///
/// <para>Version 1 of the replay.</para>
/// </summary>
public static class XlReplay
{
    /// <summary>The version of this replay.</summary>
    public const int Version = 1;

    /// <summary>
    /// ClosedXML's own version and where it was loaded from.
    /// </summary>
    public static string Probe()
    {
        try {
            var asm = typeof(XLWorkbook).Assembly;
            // Location can be empty when the assembly was not loaded from a file.
            return "ClosedXML " + asm.GetName().Version + " · " + asm.Location;
        } catch (Exception e) {
            return "ClosedXML ? (" + e.Message + ")";
        }
    }

    /// <summary>Writes the ops into an .xlsx; returns what was said and could not be done faithfully.</summary>
    public static string[] Write(IList<object[]> ops, string path)
    {
        var said = new List<string>();
        using (var book = new XLWorkbook()) {
            var sheets = new List<IXLWorksheet>();
            // A null op list writes a workbook with no sheets.
            for (int k = 0; k < (ops == null ? 0 : ops.Count); k++) {
                var op = ops[k];
                // Empty or null ops are skipped without a note.
                if (op == null || op.Length == 0) {
                    continue;
                }
                switch (op[0] as string) {
                    case "sheet":
                        // Sheets are numbered by the order of their "sheet" ops, starting at 0,
                        // and later ops refer to them by that index.
                        sheets.Add(book.Worksheets.Add(Str(op, 1)));
                        break;
                    case "v":
                        SetValue(Sh(sheets, op).Cell(Int(op, 2), Int(op, 3)), op[4]);
                        break;
                    case "f":
                        Sh(sheets, op).Cell(Int(op, 2), Int(op, 3)).FormulaA1 = Str(op, 4);
                        break;
                    case "merge":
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
                        // A failed auto-fit is reported and the write goes on.
                        try {
                            Sh(sheets, op).Columns().AdjustToContents();
                        } catch (Exception e) {
                            said.Add("AdjustToContents did not run (the columns keep their widths): " + e.GetType().Name + ": " + e.Message);
                        }
                        break;
                    case "picfit":
                        PicFit(Sh(sheets, op), op, said);
                        break;
                    case "picsize":
                        PicSize(Sh(sheets, op), op, said);
                        break;
                    default:
                        // An unknown operation stops the write before SaveAs, so no file is
                        // written for a partly understood list.
                        throw new ArgumentException("the Excel room does not know the operation '" + (op[0] as string) + "' (#" + k + ")");
                }
            }
            // Saving happens only after every op has run; an exception earlier means no file is
            // written.
            book.SaveAs(path);
        }
        return said.ToArray();
    }

    private static IXLWorksheet Sh(List<IXLWorksheet> sheets, object[] op)
    {
        // The sheet index sits at position 1 in every op, including "st", whose style target is at
        // position 2.
        int i = Int(op, 1);
        if (i < 0 || i >= sheets.Count) {
            throw new ArgumentException("the Excel room has no sheet #" + i + " for '" + op[0] + "'");
        }
        return sheets[i];
    }

    /// <summary>A value into a cell; what is neither a string nor a boolean is taken as a number.</summary>
    private static void SetValue(IXLCell c, object v)
    {
        if (v == null) {
            c.Value = Blank.Value;
        } else if (v is string s) {
            c.Value = s;
        } else if (v is bool b) {
            c.Value = b;
        } else {
            // Values that cannot be converted make Convert throw, which ends the write.
            c.Value = Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A style over a cell or a column; an <see cref="IXLRangeBase"/> is either.</summary>
    private static void Style(IXLWorksheet ws, object[] op)
    {
        // For a column style, position 4 holds the column. For a cell range style, positions 3
        // to 6 are r1, c1, r2, c2.
        IXLStyle st = Str(op, 2) == "col"
            ? ws.Column(Int(op, 4)).Style
            : ws.Range(Int(op, 3), Int(op, 4), Int(op, 5), Int(op, 6)).Style;
        var key = Str(op, 7);
        var v = op[8];
        switch (key) {
            case "bold":
                st.Font.Bold = (bool)v;
                break;
            case "strike":
                st.Font.Strikethrough = (bool)v;
                break;
            case "size":
                st.Font.FontSize = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                break;
            case "fcolor":
                st.Font.FontColor = Color(v);
                break;
            case "fill":
                st.Fill.BackgroundColor = Color(v);
                break;
            case "h":
                var h = Convert.ToInt32(v, CultureInfo.InvariantCulture);
                // Any value other than 0 or 2 gives centred alignment.
                st.Alignment.Horizontal = h == 2 ? XLAlignmentHorizontalValues.Right : h == 0 ? XLAlignmentHorizontalValues.Left : XLAlignmentHorizontalValues.Center;
                break;
            case "v":
                var vv = Convert.ToInt32(v, CultureInfo.InvariantCulture);
                // As with horizontal alignment, any value other than 0 or 2 gives centre.
                st.Alignment.Vertical = vv == 2 ? XLAlignmentVerticalValues.Bottom : vv == 0 ? XLAlignmentVerticalValues.Top : XLAlignmentVerticalValues.Center;
                break;
            case "wrap":
                st.Alignment.WrapText = (bool)v;
                break;
            case "numfmt":
                // A non-string format becomes the empty format.
                st.NumberFormat.Format = v as string ?? "";
                break;
            case "btop":
                st.Border.TopBorder = Border(v);
                break;
            case "bout":
                st.Border.OutsideBorder = Border(v);
                break;
            case "bin":
                st.Border.InsideBorder = Border(v);
                break;
            default:
                throw new ArgumentException("the Excel room does not know the style '" + key + "'");
        }
    }

    private static XLColor Color(object v)
    {
        var c = Convert.ToInt32(v, CultureInfo.InvariantCulture);
        // The colour is taken from the low 24 bits as 0xRRGGBB. Example: 0x336699 gives red 0x33,
        // green 0x66 and blue 0x99. Any higher bits are ignored.
        return XLColor.FromArgb((c >> 16) & 0xff, (c >> 8) & 0xff, c & 0xff);
    }

    private static XLBorderStyleValues Border(object v)
    {
        var b = Convert.ToInt32(v, CultureInfo.InvariantCulture);
        // Any code outside 1 to 3, including negative numbers, means no border.
        return b == 1 ? XLBorderStyleValues.Thin : b == 2 ? XLBorderStyleValues.Hair : b == 3 ? XLBorderStyleValues.Medium : XLBorderStyleValues.None;
    }

    /// <summary>
    /// A picture scaled to fit within maxW × maxH (enlarged only when asked), centred in an outW × outH
    /// area of its cell, the row then given the requested height.
    /// </summary>
    private static void PicFit(IXLWorksheet ws, object[] op, List<string> said)
    {
        int row = Int(op, 2), col = Int(op, 3);
        string path = Str(op, 4);
        try {
            double mw = Dbl(op, 5), mh = Dbl(op, 6);
            bool enlarge = (bool)op[7];
            int outW = Int(op, 8), outH = Int(op, 9);
            double rowHpx = Dbl(op, 10);
            // The first placement only attaches the picture to its cell; the offsets are set again
            // once the size is known.
            IXLPicture p = ws.AddPicture(path).MoveTo(ws.Cell(row, col), 2, 2);
            // Fit scale is the smaller of the two ratios, so neither side exceeds its limit.
            // Example: a 400×200 picture with maxW 100 and maxH 100 gives min(0.25, 0.5) = 0.25,
            // which makes it 100×50. Max(1, …) keeps a zero-sized picture from dividing by zero.
            double scale = Math.Min(mw / Math.Max(1, p.Width), mh / Math.Max(1, p.Height));
            // A picture that already fits has a scale of 1 or more and stays at its own size
            // unless enlarge is set; shrinking always happens.
            if (scale < 1.0 || enlarge) {
                p.Scale(scale, false);
            }
            // Centring runs after scaling because it needs the scaled size. Example: outW 120 and
            // width 100 give an offset of 10. The offset never goes below 2, even when the picture
            // is larger than the area.
            p.MoveTo(ws.Cell(row, col), Math.Max(2, (outW - p.Width) / 2), Math.Max(2, (outH - p.Height) / 2));
            if (rowHpx > 0) {
                ws.Row(row).Height = rowHpx;
            }
        } catch (Exception e) {
            // Clearing the cell is best effort; an error here is swallowed so the picture's own
            // failure is still reported.
            try {
                ws.Cell(row, col).Value = "";
            } catch {
            }
            // A failed picture becomes a note in the result instead of ending the whole write.
            said.Add("a picture was not put in row " + row + ", column " + col + " (" + Path.GetFileName(path ?? "") + "): " + e.GetType().Name + ": " + e.Message);
        }
    }

    private static void PicSize(IXLWorksheet ws, object[] op, List<string> said)
    {
        int row = Int(op, 2), col = Int(op, 3);
        string path = Str(op, 4);
        try {
            IXLPicture p = ws.AddPicture(path).MoveTo(ws.Cell(row, col), Int(op, 5), Int(op, 6));
            p.WithSize(Int(op, 7), Int(op, 8));
        } catch (Exception e) {
            said.Add("a picture was not put in row " + row + ", column " + col + " (" + Path.GetFileName(path ?? "") + "): " + e.GetType().Name + ": " + e.Message);
        }
    }

    private static string Str(object[] op, int i)
    {
        // A missing trailing string reads as null; Int and Dbl have no such guard and throw when
        // the index is out of range.
        return i < op.Length ? op[i] as string : null;
    }

    private static int Int(object[] op, int i)
    {
        return Convert.ToInt32(op[i], CultureInfo.InvariantCulture);
    }

    private static double Dbl(object[] op, int i)
    {
        return Convert.ToDouble(op[i], CultureInfo.InvariantCulture);
    }
}
