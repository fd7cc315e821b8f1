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
    /// saying where it was counted, its heads, its rows with the pictures in their cells, and a
    /// Total row per unit), or one CSV file per schedule.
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
                    int cols = Math.Max(1, s.Cols.Count);
                    ws.Cell(1, 1).Value = ExportSafe.Cell(s.Title ?? "");
                    ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 13;
                    if (!string.IsNullOrEmpty(second)) ws.Cell(2, 1).Value = ExportSafe.Cell(second);
                    const int head = 4;
                    for (int c = 0; c < s.Cols.Count; c++)
                    {
                        var cell = ws.Cell(head, c + 1);
                        cell.Value = ExportSafe.Cell(s.Cols[c].Header ?? "");
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = XlColor.FromArgb(232, 240, 224);
                        cell.Style.Alignment.Horizontal = XlH.Center;
                        cell.Style.Border.OutsideBorder = XlBorderStyle.Thin;
                        if (s.Cols[c].IsPicture) ws.Column(c + 1).Width = 11;
                    }
                    int r = head + 1;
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
                        for (int c = 0; c < s.Cols.Count; c++)
                        {
                            var cell = ws.Cell(r, c + 1);
                            string pic = c < row.Cells.Count && row.Cells[c] != null ? row.Cells[c].ImagePath : null;
                            if (s.Cols[c].IsPicture && !string.IsNullOrEmpty(pic) && File.Exists(pic))
                            {
                                ws.AddPictureFitted(r, c + 1, pic, PicCellPx - 4, PicRowPx - 4, true, PicCellPx, PicRowPx, PicRowPt);
                                pictured = true;
                            }
                            else cell.Value = Value(c < row.Texts.Count ? row.Texts[c] : "");
                            cell.Style.Alignment.Vertical = XlV.Center;
                            cell.Style.Alignment.Horizontal = s.Cols[c].Align == CellAlign.Left ? XlH.Left
                                : s.Cols[c].Align == CellAlign.Right ? XlH.Right : XlH.Center;
                            cell.Style.Border.OutsideBorder = XlBorderStyle.Hair;
                        }
                        if (row.Sub) ws.Range(r, 1, r, cols).Style.Font.Bold = true;
                        if (!pictured) ws.Row(r).Height = 16;
                        r++;
                    }
                    foreach (UnitTotal t in s.Totals)
                    {
                        // A Total row per unit: the label and its unit first, the sum under the quantities.
                        ws.Cell(r, 1).Value = TableSheet.TotalLabel + (string.IsNullOrEmpty(t.Unit) ? "" : " (" + t.Unit + ")");
                        ws.Cell(r, 1).Style.Font.Bold = true;
                        int at = s.QtyCol >= 0 ? s.QtyCol + 1 : cols;
                        if (at == 1 && cols > 1) at = cols;
                        ws.Cell(r, at).Value = t.Count ? Math.Round(t.Value) : Math.Round(t.Value, 2);
                        ws.Cell(r, at).Style.Font.Bold = true;
                        ws.Range(r, 1, r, cols).Style.Border.TopBorder = XlBorderStyle.Thin;
                        r++;
                    }
                    ws.AdjustColumnsToContents();
                }
                wb.SaveAs(path);
            }
            return path;
        }

        public static string ToCsv(TableSheet s, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", s.Cols.Select(c => Csv(c.Header)).ToArray()));
            foreach (SheetRow row in s.Rows)
            {
                if (row.Section) { sb.AppendLine(Csv(row.SectionPlain ?? row.SectionName ?? "")); continue; }
                var cells = new List<string>();
                for (int c = 0; c < s.Cols.Count; c++)
                    cells.Add(Csv(s.Cols[c].IsPicture && c < row.Cells.Count && row.Cells[c] != null && string.IsNullOrEmpty(c < row.Texts.Count ? row.Texts[c] : null)
                        ? Path.GetFileName(row.Cells[c].ImagePath ?? "") : (c < row.Texts.Count ? row.Texts[c] : "")));
                sb.AppendLine(string.Join(",", cells.ToArray()));
            }
            foreach (UnitTotal t in s.Totals)
                sb.AppendLine(Csv(TableSheet.TotalLabel) + "," + (t.Count ? Math.Round(t.Value).ToString(Inv) : Math.Round(t.Value, 2).ToString("0.##", Inv)) + "," + Csv(t.Unit));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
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
