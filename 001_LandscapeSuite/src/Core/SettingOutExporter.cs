/*
 * Writes a list of numbered points to a setting-out schedule, either as an .xlsx workbook built
 * with XlWorkbook or as a UTF-8 .csv file. Both writers share Heads as their column order, pass
 * Label and Layer through ExportSafe.Cell, create the target folder first and return the path they
 * were given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LandscapeSuite.Core.Xl;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The setting-out schedule: .xlsx through our own OOXML writer (no Excel needed), or .csv.
    /// </summary>
    public static class SettingOutExporter
    {
        /// <summary>
        /// One schedule row: the point number, its three coordinates and two text columns.
        /// </summary>
        public class Pt { public int No; public double X, Y, Z; public string Label, Layer; }

        /// <summary>
        /// Column order for both the xlsx header row and the csv first line; the data loops fill
        /// the columns by position in this same order, so any change here has to be made there too.
        /// </summary>
        public static readonly string[] Heads = { "Point", "X", "Y", "Z", "Label", "Layer" };

        public static string ToXlsx(List<Pt> rows, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var wb = new XlWorkbook())
            {
                var ws = wb.Worksheets.Add("Setting-out");
                ws.Cell(1, 1).Value = "SETTING-OUT SCHEDULE";
                ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 13;
                ws.Cell(2, 1).Value = "generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                                    + "   ·   " + rows.Count + " point(s)   ·   coordinates in drawing units (WCS)";

                // Rows 1 and 2 hold the title and the summary line, row 3 stays empty, the headers
                // go on row 4 and the points start on row 5.
                const int first = 4;
                for (int i = 0; i < Heads.Length; i++)
                {
                    var c = ws.Cell(first, i + 1);
                    c.Value = Heads[i];
                    c.Style.Font.Bold = true;
                    c.Style.Fill.BackgroundColor = XlColor.FromArgb(232, 240, 224);
                    c.Style.Alignment.Horizontal = XlH.Center;
                }

                int r = first + 1;
                foreach (var p in rows)
                {
                    ws.Cell(r, 1).Value = p.No;
                    // Coordinates are rounded to three decimals before they are stored, and
                    // columns 2–4 are later given the format "0.000", so 12.5 is shown as 12.500.
                    ws.Cell(r, 2).Value = Math.Round(p.X, 3);
                    ws.Cell(r, 3).Value = Math.Round(p.Y, 3);
                    ws.Cell(r, 4).Value = Math.Round(p.Z, 3);
                    ws.Cell(r, 5).Value = ExportSafe.Cell(p.Label);
                    ws.Cell(r, 6).Value = ExportSafe.Cell(p.Layer);
                    r++;
                }

                for (int c = 2; c <= 4; c++) ws.Column(c).Style.NumberFormat.Format = "0.000";
                // Runs after every value is written, so the widths fit the longest content.
                ws.AdjustColumnsToContents();
                wb.SaveAs(path);
            }
            return path;
        }

        public static string ToCsv(List<Pt> rows, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", Heads));
            // The csv keeps up to three decimals but drops trailing zeros (12.5 becomes "12.5",
            // 3.14159 becomes "3.142"). Invariant culture keeps the decimal point a '.', so it
            // never clashes with the comma separator.
            foreach (var p in rows)
                sb.AppendLine(string.Join(",", new[] {
                    p.No.ToString(CultureInfo.InvariantCulture),
                    p.X.ToString("0.###", CultureInfo.InvariantCulture),
                    p.Y.ToString("0.###", CultureInfo.InvariantCulture),
                    p.Z.ToString("0.###", CultureInfo.InvariantCulture),
                    Csv(p.Label), Csv(p.Layer)
                }));
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }

        private static string Csv(string s)
        {
            s = ExportSafe.Cell(s);
            // A field that holds a comma, a quote or a newline is wrapped in quotes, with inner
            // quotes doubled: a"b,c becomes "a""b,c".
            if (s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0)
                s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }
}
