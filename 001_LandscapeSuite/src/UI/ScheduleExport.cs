using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Core.Xl;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The schedules as files: a workbook with one sheet per schedule (its title, the line
    /// saying where it was counted, its heads, its rows with the pictures in their cells, each
    /// quantity a number with its unit in the column beside it, and a Total row per unit summing
    /// that unit's rows), or one CSV file per schedule (Section, Qty and Unit in their own columns).
    /// </summary>
    internal static class ScheduleExport
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Column and row sizes for a picture cell: the picture is fitted in the box.
        const int PicCellPx = 64, PicRowPx = 48;
        const double PicRowPt = 38;

        public static string ToXlsx(IList<TableSheet> sheets, string path, string second)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var wb = new XlWorkbook())
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (TableSheet s in sheets ?? new List<TableSheet>())
                {
                    var ws = wb.Worksheets.Add(SheetName(s, names));
                    // A Unit column stands right of Qty; X is where a schedule column sits on the sheet.
                    int q = s.QtyCol, cols = Math.Max(1, s.Cols.Count + (q >= 0 ? 1 : 0));
                    Func<int, int> X = c => c + 1 + (q >= 0 && c > q ? 1 : 0);
                    ws.Cell(1, 1).Value = ExportSafe.Cell(s.Title ?? "");
                    ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 13;
                    if (!string.IsNullOrEmpty(second)) ws.Cell(2, 1).Value = ExportSafe.Cell(second);
                    const int head = 4;
                    for (int c = 0; c < s.Cols.Count; c++) ws.Cell(head, X(c)).Value = ExportSafe.Cell(s.Cols[c].Header ?? "");
                    if (q >= 0) ws.Cell(head, q + 2).Value = "Unit";
                    var band = ws.Range(head, 1, head, cols).Style;
                    band.Font.Bold = true;
                    band.Fill.BackgroundColor = XlColor.FromArgb(232, 240, 224);
                    band.Alignment.Horizontal = XlH.Center;
                    band.Border.OutsideBorder = XlBorderStyle.Thin;
                    band.Border.InsideBorder = XlBorderStyle.Thin;
                    int r = head + 1, first = r;
                    foreach (SheetRow row in s.Rows)
                    {
                        if (row.Section)
                        {
                            ws.Cell(r, 1).Value = ExportSafe.Cell(row.SectionPlain ?? row.SectionName ?? "");
                            ws.Cell(r, 1).Style.Font.Bold = true;
                            if (cols > 1) ws.Range(r, 1, r, cols).Merge();
                            r++;
                            continue;
                        }
                        bool pictured = false;
                        // The row's quantity as numbers, one a unit; a sub-line keeps its words.
                        List<TableSheet.QtyValue> qv = row.Sub ? new List<TableSheet.QtyValue>() : s.QtyValues(row.Qty);
                        for (int c = 0; c < s.Cols.Count; c++)
                        {
                            var cell = ws.Cell(r, X(c));
                            string pic = c < row.Cells.Count && row.Cells[c] != null ? row.Cells[c].ImagePath : null;
                            if (s.Cols[c].IsPicture && !string.IsNullOrEmpty(pic) && File.Exists(pic))
                            {
                                ws.AddPictureFitted(r, X(c), pic, PicCellPx - 4, PicRowPx - 4, true, PicCellPx, PicRowPx, PicRowPt);
                                pictured = true;
                            }
                            else if (c == q && qv.Count > 0) Qty(ws, r, q, qv[0]);
                            else cell.Value = Value(c < row.Texts.Count ? row.Texts[c] : "");
                            cell.Style.Alignment.Vertical = XlV.Center;
                            cell.Style.Alignment.Horizontal = s.Cols[c].Align == CellAlign.Left ? XlH.Left
                                : s.Cols[c].Align == CellAlign.Right ? XlH.Right : XlH.Center;
                            cell.Style.Border.OutsideBorder = XlBorderStyle.Hair;
                        }
                        if (row.Sub) ws.Range(r, 1, r, cols).Style.Font.Bold = true;
                        if (!pictured) ws.Row(r).Height = 16;
                        r++;
                        // A quantity in more than one unit (a count and an area) takes a line for each further unit.
                        for (int k = 1; k < qv.Count; k++) Qty(ws, r++, q, qv[k]);
                    }
                    int last = r - 1;
                    foreach (UnitTotal t in s.Totals)
                    {
                        // A Total row per unit: the label and its unit first, under the quantities the sum of that unit's rows.
                        ws.Cell(r, 1).Value = TableSheet.TotalLabel + (string.IsNullOrEmpty(t.Unit) ? "" : " (" + t.Unit + ")");
                        ws.Cell(r, 1).Style.Font.Bold = true;
                        int at = q >= 0 ? q + 1 : cols;
                        if (at == 1 && cols > 1) at = cols;
                        ws.Cell(r, at).FormulaA1 = TableRules.TotalFormula(TableRules.ColumnLetter(q + 1), TableRules.ColumnLetter(q + 2), first, last, t.Unit);
                        ws.Cell(r, at).Style.NumberFormat.Format = TableSheet.XlQtyFormat(t.Count);
                        ws.Cell(r, at).Style.Font.Bold = true;
                        ws.Range(r, 1, r, cols).Style.Border.TopBorder = XlBorderStyle.Thin;
                        r++;
                    }
                    ws.AdjustColumnsToContents();
                    // A picture column is widened after the fit (which would narrow it to its head), so its pictures sit in their cells.
                    for (int c = 0; c < s.Cols.Count; c++) if (s.Cols[c].IsPicture) ws.Column(X(c)).Width = 11;
                }
                wb.SaveAs(path);
            }
            return path;
        }

        public static string ToCsv(TableSheet s, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var sb = new StringBuilder();
            // The sheet's own rows of words: each line its section, Qty a number with its unit beside it.
            List<List<string>> rows = s.TextRows();
            int q = 1 + s.Cols.Take(s.QtyCol).Count(c => !c.IsPicture);
            foreach (UnitTotal t in s.Totals)
            {
                // A Total line per unit, its sum under Qty and its unit under Unit.
                var line = rows[0].Select(h => "").ToList();
                line[0] = TableSheet.TotalLabel;
                line[q] = t.Count ? Math.Round(t.Value).ToString(Inv) : Math.Round(t.Value, 2).ToString("0.##", Inv);
                line[q + 1] = t.Unit;
                rows.Add(line);
            }
            foreach (List<string> row in rows) sb.AppendLine(string.Join(",", row.Select(Csv).ToArray()));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }

        // A quantity as a number in its cell, shown as a count or to two places, its unit beside it.
        static void Qty(XlWorksheet ws, int r, int q, TableSheet.QtyValue v)
        {
            ws.Cell(r, q + 1).Value = v.Value;
            ws.Cell(r, q + 1).Style.NumberFormat.Format = TableSheet.XlQtyFormat(v.Count);
            ws.Cell(r, q + 2).Value = v.Unit;
            var both = ws.Range(r, q + 1, r, q + 2).Style;
            both.Alignment.Horizontal = XlH.Center;
            both.Border.OutsideBorder = XlBorderStyle.Hair;
            both.Border.InsideBorder = XlBorderStyle.Hair;
        }

        // A cell that reads as a plain number is written as one, so it sums in Excel.
        static object Value(string text)
        {
            string t = (text ?? "").Trim();
            double v;
            if (t.Length > 0 && t.Length < 16 && double.TryParse(t, NumberStyles.Float, Inv, out v)) return v;
            return ExportSafe.Cell(text ?? "");
        }

        static string Csv(string text)
        {
            string t = ExportSafe.Cell(text ?? "");
            return t.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + t.Replace("\"", "\"\"") + "\"" : t;
        }

        // A worksheet name: the schedule's title, without the characters Excel refuses, at most 31, never twice.
        static string SheetName(TableSheet s, HashSet<string> taken)
        {
            string n = new string((s.Title ?? "").Where(ch => "[]:*?/\\".IndexOf(ch) < 0).ToArray()).Trim();
            if (n.Length == 0) n = ScheduleBuilder.TypeName(s.Type);
            if (n.Length > 31) n = n.Substring(0, 31);
            string pick = n;
            for (int i = 2; taken.Contains(pick); i++) { string tail = " " + i.ToString(Inv); pick = (n.Length + tail.Length > 31 ? n.Substring(0, 31 - tail.Length) : n) + tail; }
            taken.Add(pick);
            return pick;
        }
    }
}
