/*
 * Renders a SendReport as a PDF and as an Excel worksheet. Build walks the report from top to
 * bottom with a Pen that holds the PlainPdf and the current baseline Y. It draws the header, then
 * the check rows grouped by sheet, the general rows and the stop line, then the files grouped by
 * party. Before each block, Pen.Need starts a new page if the block would cross the bottom margin.
 * Pdf and WritePdf add a footer callback that gets the page number and page count. Fill writes the
 * same wordings with the files before the check, and Keep saves the PDF into the per-PC folder,
 * reporting failure through its out parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LandscapeSuite.Core.Xl;

namespace LandscapeSuite.Core.SendOut
{
    /// <summary>The Report written out: a plain PDF, drawn page by page at fixed
    /// column positions, with red for a Stop and amber for a To Look At; and the
    /// same wordings on an Excel sheet.</summary>
    public static class SendReportFiles
    {
        /// <summary>
        /// These are 0xRRGGBB values. Excel is given the same colours as separate components (Red
        /// is 192, 57, 43 there), so change both places together.
        /// </summary>
        const int Ink = 0x1E2329, Ink2 = 0x4A5160, Ink3 = 0x8A8F98, Red = 0xC0392B,
                  Amber = 0xB7791F, Green = 0x2F855A, Edge = 0xD5D9E0, Shade = 0xF1F3F6;
        /// <summary>
        /// These are the left and right text edges in points. R - L, which is 770, is the full
        /// width used for wrapping and the group band.
        /// </summary>
        const double L = 36, R = 806;
        /// <summary>
        /// Used as the worksheet name, the PDF section heading and an Excel column heading.
        /// </summary>
        public const string SheetName = "What Happened";

        /// <summary>The Report as a PDF, in one piece.</summary>
        public static byte[] Pdf(SendReport r)
        {
            // The callback gets page p of n once every page exists, which is why the footer can
            // show the total.
            return Build(r).Bytes(r.Title,
                (p, n) => r.Title + " · " + r.At.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " · page " + p + " of " + n);
        }
        public static void WritePdf(SendReport r, string path)
        {
            Build(r).Save(path, r.Title,
                (p, n) => r.Title + " · " + r.At.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " · page " + p + " of " + n);
        }

        static PlainPdf Build(SendReport r)
        {
            var pen = new Pen { P = new PlainPdf() };
            pen.P.NewPage();
            // Y is measured upward from the bottom of the page, so each step down the page
            // subtracts from it.
            pen.Y = 551;

            pen.P.Text(L, pen.Y, 15, true, Ink, r.Title);
            pen.Y -= 16;
            pen.P.Text(L, pen.Y, 9, false, Ink2, (string.IsNullOrEmpty(r.Project) ? "" : r.Project + " · ") +
                                                 r.StateWord + " · " + r.StateLine);
            pen.Y -= 22;

            pen.P.Text(L, pen.Y, 12, true, Ink, "The Check");
            // Placed at x 126 so the counts sit on the same baseline to the right of the heading.
            pen.P.Text(126, pen.Y, 9, false, Ink2, SendReport.Counts(r.Check) +
                (r.Check != null ? " · " + SendCheck.CheckedLine(r.Check) : ""));
            pen.Y -= 14;
            if (r.Check == null)
            {
                pen.P.Text(L, pen.Y, 9, false, Ink3, "The Check has not run."); pen.Y -= 14;
            }
            else
            {
                Heads(pen, CheckCols, "FILE", "STATE", "WHAT WILL HAPPEN");
                foreach (var g in r.Check.Sheets)
                {
                    GroupHead(pen, SendReport.GroupHead(g), g.Stops, g.Amber, g.Fine);
                    foreach (var row in g.Rows) CheckRow(pen, row);
                }
                if (r.Check.General.Count > 0)
                {
                    var gs = r.Check.General;
                    GroupHead(pen, "Fonts, Plot Style, Names, Clashes",
                              gs.Count(x => x.Tone == SendCheck.Tone.Stop), gs.Count(x => x.Tone == SendCheck.Tone.Amber), gs.Count(x => x.Tone == SendCheck.Tone.Fine));
                    // Rows are ordered by the integer value of Tone, highest first.
                    // OrderByDescending is stable, so rows with the same tone keep their original
                    // order.
                    foreach (var row in gs.OrderByDescending(x => (int)x.Tone)) CheckRow(pen, row);
                }
                // Reserves room so the stop line is not started on the last few points of a page.
                pen.Need(30);
                pen.Y -= 6;
                var stop = SendCheck.StopLine(r.Check);
                // A null StopLine means nothing stops the send, and the green fallback wording is
                // shown. Either way the text is wrapped to at most 3 lines.
                foreach (var line in PlainPdf.Wrap(stop ?? "Nothing stops the send.", 9.5, true, R - L, 3))
                { pen.P.Text(L, pen.Y, 9.5, true, stop != null ? Red : Green, line); pen.Y -= 12; }
                pen.P.Text(L, pen.Y, 8.5, false, Ink2, "Amber ones go as described and are listed on the transmittal.");
                pen.Y -= 22;
            }

            // 60 points keeps the section heading from sitting alone at the foot of a page.
            pen.Need(60);
            pen.P.Text(L, pen.Y, 12, true, Ink, SheetName);
            pen.P.Text(L + 110, pen.Y, 9, false, r.State == SendReport.Outcome.Stopped ? Red : Ink2, r.StateWord);
            pen.Y -= 14;
            // A SentWhole report with no parties also lands here. It gets the "nothing sent yet"
            // wording, because only Stopped picks the other text.
            if (r.State == SendReport.Outcome.NothingSentYet || r.Parties.Count == 0)
            {
                foreach (var line in PlainPdf.Wrap(r.State == SendReport.Outcome.Stopped
                    ? "The send stopped before any file was finished: the Issues shelf is unchanged."
                    : "Nothing has been sent yet: this report holds The Check alone. What Happened lists every file, what was done to it, its size and SHA-256 once the package is built.",
                    9, false, R - L, 3))
                { pen.P.Text(L, pen.Y, 9, false, Ink2, line); pen.Y -= 12; }
            }
            else
            {
                Heads(pen, DoneCols, "FILE", "WHAT HAPPENED", "SIZE", "SHA-256");
                foreach (var p in r.Parties)
                {
                    // Passing -1 for the counts makes GroupHead leave off the right-hand counts
                    // for party heads.
                    GroupHead(pen, p.Head + (string.IsNullOrEmpty(p.Zip) ? "" : "  —  " + p.Zip +
                              (p.ZipBytes >= 0 ? " · " + SendReport.Size(p.ZipBytes) : "")), -1, -1, -1);
                    foreach (var f in p.Files) DoneRow(pen, f);
                }
            }
            if (r.Kept.Count > 0)
            {
                pen.Need(30);
                pen.Y -= 6;
                // Fit keeps the Kept list to one line, however many entries there are.
                pen.P.Text(L, pen.Y, 8.5, false, Ink2, PlainPdf.Fit("Kept: " + string.Join(" · ", r.Kept.ToArray()), 8.5, false, R - L));
                pen.Y -= 12;
            }
            return pen.P;
        }

        static readonly double[] CheckCols = { L + 12, L + 294, L + 450 };   // FILE · STATE · WHAT WILL HAPPEN
        static readonly double[] DoneCols = { L + 12, L + 264, L + 564, L + 616 }; // FILE · WHAT HAPPENED · SIZE · SHA-256

        sealed class Pen
        {
            public PlainPdf P;
            public double Y;
            /// <summary>
            /// If h more points would bring the baseline below 40, a new page starts at 555. For
            /// example, with Y at 60, Need(30) gives 30, which is below 40, so a new page is
            /// started.
            /// </summary>
            public void Need(double h) { if (Y - h < 40) { P.NewPage(); Y = 555; } }
        }

        static void Heads(Pen pen, double[] cols, params string[] words)
        {
            pen.Need(20);
            // Only as many words as there are columns are drawn. A rule is then drawn 5 points
            // under the labels.
            for (int i = 0; i < cols.Length && i < words.Length; i++)
                pen.P.Text(cols[i], pen.Y, 7.5, true, Ink3, words[i]);
            pen.Y -= 5;
            pen.P.Line(L, pen.Y, R, pen.Y, 0.6, Edge);
            pen.Y -= 11;
        }

        static void GroupHead(Pen pen, string text, int stops, int amber, int fine)
        {
            pen.Need(30);
            // The shaded band is 15 points tall and starts 4 below the baseline, so it sits behind
            // the text.
            pen.P.Box(L, pen.Y - 4, R - L, 15, Shade);
            pen.P.Text(L + 4, pen.Y, 9, true, Ink, PlainPdf.Fit(text, 9, true, 520));
            if (stops >= 0)
            {
                // With 2 stops, no amber and 5 fine, this gives "2 Stop · 5 Fine". The zero amber
                // part is dropped and the text is red.
                string counts = (stops > 0 ? stops + " Stop" + (stops == 1 ? "s" : "") + " · " : "")
                    + (amber > 0 ? amber + " to Look At · " : "") + fine + " Fine";
                // The counts are right-aligned by measuring the text and ending it 4 points inside
                // R.
                pen.P.Text(R - 4 - PlainPdf.Measure(counts, 8, false), pen.Y, 8, false,
                    stops > 0 ? Red : amber > 0 ? Amber : Green, counts);
            }
            pen.Y -= 17;
        }

        static void CheckRow(Pen pen, SendCheck.Row x)
        {
            var under = new List<string>();
            // Each newline-separated note line is wrapped to at most 2 lines. The width shrinks by
            // 10 points for each level of depth: 746 at depth 0.
            foreach (var l in (x.Under ?? "").Split('\n')) under.AddRange(PlainPdf.Wrap(l, 7.5, false, R - CheckCols[0] - 12 - x.Depth * 10, 2));
            // The 11-point row, the 2-point gap and 9.5 points per note line are reserved
            // together, so a row never splits from its notes across pages.
            pen.Need(13 + under.Count * 9.5);
            int tone = x.Tone == SendCheck.Tone.Stop ? Red : x.Tone == SendCheck.Tone.Amber ? Amber : Green;
            pen.P.Box(L + 2, pen.Y - 0.5, 5, 6, tone);
            double indent = x.Depth * 10;
            // "(theirs)" marks xrefs that are neither ours nor missing. A nested row gets a corner
            // mark.
            string file = (x.Depth > 0 ? "└ " : "") + x.File + (x.Kind == SendCheck.Kind.Xref && !x.Ours && !x.Missing ? "  (theirs)" : "");
            // Only top-level rows are bold. The file text is fitted to the FILE column less the
            // indent.
            pen.P.Text(CheckCols[0] + indent, pen.Y, 8.5, x.Depth == 0, Ink, PlainPdf.Fit(file, 8.5, x.Depth == 0, CheckCols[1] - CheckCols[0] - 8 - indent));
            // Fine states are grey, while other states take their tone colour.
            pen.P.Text(CheckCols[1], pen.Y, 8.5, false, x.Tone == SendCheck.Tone.Fine ? Ink2 : tone, PlainPdf.Fit(x.State, 8.5, false, CheckCols[2] - CheckCols[1] - 8));
            pen.P.Text(CheckCols[2], pen.Y, 8.5, false, x.Tone == SendCheck.Tone.Stop ? Red : Ink2, PlainPdf.Fit(x.Will, 8.5, false, R - CheckCols[2]));
            pen.Y -= 11;
            foreach (var line in under) { pen.P.Text(CheckCols[0] + indent + 12, pen.Y, 7.5, false, Ink3, line); pen.Y -= 9.5; }
            pen.Y -= 2;
        }

        static void DoneRow(Pen pen, SendReport.FileDone f)
        {
            // The note is wrapped to the WHAT HAPPENED column width, 564 - 264 - 8 = 292 points,
            // for at most 2 lines.
            var note = PlainPdf.Wrap(f.Note, 7.5, false, DoneCols[2] - DoneCols[1] - 8, 2);
            pen.Need(13 + note.Count * 9.5);
            pen.P.Text(DoneCols[0], pen.Y, 8.5, false, Ink, PlainPdf.Fit(f.Name, 8.5, false, DoneCols[1] - DoneCols[0] - 8));
            pen.P.Text(DoneCols[1], pen.Y, 8.5, false, Ink2, PlainPdf.Fit(f.What, 8.5, false, DoneCols[2] - DoneCols[1] - 8));
            pen.P.Text(DoneCols[2], pen.Y, 8.5, false, Ink2, f.Lines > 1 ? f.Lines + " lines" : SendReport.Size(f.Bytes));
            // The full hash is printed at 6.5 pt so it fits the last column.
            pen.P.Text(DoneCols[3], pen.Y, 6.5, false, Ink3, string.IsNullOrEmpty(f.Sha256) ? "—" : f.Sha256);
            pen.Y -= 11;
            foreach (var line in note) { pen.P.Text(DoneCols[1] + 8, pen.Y, 7.5, false, Ink3, line); pen.Y -= 9.5; }
            pen.Y -= 2;
        }

        // ----- the same as an Excel workbook -------------------
        public static XlWorksheet Fill(XlWorkbook wb, SendReport r)
        {
            var ws = wb.AddWorksheet(SheetName);
            // row is the next free sheet row and is moved on by hand after every write.
            int row = 1;
            ws.Cell(row, 1).Value = r.Title;
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 13;
            row++;
            ws.Cell(row, 1).Value = r.StateWord;
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 2).Value = r.StateLine;
            row++;
            ws.Cell(row, 1).Value = "Written";
            ws.Cell(row, 2).Value = r.At.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // Adding 2 leaves a blank row before the file table.
            row += 2;

            Head(ws, row, "Party", "File", SheetName, "Size (MB)", "SHA-256"); row++;
            if (r.State == SendReport.Outcome.NothingSentYet || r.Parties.Count == 0)
            {
                ws.Cell(row, 1).Value = r.State == SendReport.Outcome.Stopped ? "Nothing was sent: the send stopped before the package was whole" : "Nothing has been sent yet";
                ws.Cell(row, 1).Style.Font.FontColor = XlColor.FromArgb(138, 143, 152);
                row++;
            }
            else
            {
                foreach (var p in r.Parties)
                    foreach (var f in p.Files)
                    {
                        // The party head is repeated on every file row, so each row stands alone
                        // when sorted or filtered.
                        ws.Cell(row, 1).Value = p.Head;
                        ws.Cell(row, 2).Value = f.Name;
                        ws.Cell(row, 3).Value = f.What + (string.IsNullOrEmpty(f.Note) ? "" : " · " + f.Note);
                        if (f.Bytes >= 0)
                        {
                            // The value is rounded to 3 decimals but displayed with one. 1572864
                            // bytes is stored as 1.5 and shown as "1.5".
                            ws.Cell(row, 4).Value = Math.Round(f.Bytes / 1048576.0, 3);
                            ws.Cell(row, 4).Style.NumberFormat.Format = "0.0";
                        }
                        ws.Cell(row, 5).Value = string.IsNullOrEmpty(f.Sha256) ? "" : f.Sha256;
                        row++;
                    }
            }

            row++;
            ws.Cell(row, 1).Value = "The Check";
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 2).Value = SendReport.Counts(r.Check) + (r.Check != null ? " · " + SendCheck.CheckedLine(r.Check) : "");
            row++;
            Head(ws, row, "Sheet", "File", "State", "What Will Happen", "Send", "Note"); row++;
            if (r.Check != null)
            {
                foreach (var g in r.Check.Sheets)
                    foreach (var x in g.Rows) row = CheckLine(ws, row, g.Name, x);
                // The general rows have no sheet of their own, so they are labelled "All Sheets".
                foreach (var x in r.Check.General.OrderByDescending(v => (int)v.Tone)) row = CheckLine(ws, row, "All Sheets", x);
            }
            ws.Column(1).Width = 30; ws.Column(2).Width = 34; ws.Column(3).Width = 26; ws.Column(4).Width = 56;
            ws.Column(5).Width = 10; ws.Column(6).Width = 50;
            return ws;
        }

        /// <summary>
        /// Nesting is shown with two spaces per depth level. It returns the next free row.
        /// </summary>
        static int CheckLine(XlWorksheet ws, int row, string sheet, SendCheck.Row x)
        {
            ws.Cell(row, 1).Value = sheet;
            ws.Cell(row, 2).Value = new string(' ', x.Depth * 2) + (x.Depth > 0 ? "└ " : "") + x.File;
            ws.Cell(row, 3).Value = x.State;
            ws.Cell(row, 4).Value = x.Will;
            ws.Cell(row, 5).Value = SendReport.ToneWord(x.Tone);
            // These are the same red and amber as the PDF's Red and Amber constants.
            if (x.Tone != SendCheck.Tone.Fine) ws.Cell(row, 5).Style.Font.FontColor = x.Tone == SendCheck.Tone.Stop ? XlColor.FromArgb(192, 57, 43) : XlColor.FromArgb(183, 121, 31);
            // Multi-line notes are joined with " · " so they fit in one cell.
            ws.Cell(row, 6).Value = (x.Under ?? "").Replace("\n", " · ");
            return row + 1;
        }

        static void Head(XlWorksheet ws, int row, params string[] words)
        {
            for (int i = 0; i < words.Length; i++)
            {
                ws.Cell(row, i + 1).Value = words[i];
                ws.Cell(row, i + 1).Style.Font.Bold = true;
                ws.Cell(row, i + 1).Style.Fill.BackgroundColor = XlColor.FromArgb(241, 243, 246);
            }
        }

        public static void WriteXlsx(SendReport r, string path)
        {
            // The folder is created first so SaveAs has somewhere to write. The using block
            // disposes the workbook even if saving fails.
            using (var wb = new XlWorkbook()) { Fill(wb, r); var dir = Path.GetDirectoryName(Path.GetFullPath(path)); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir); wb.SaveAs(path); }
        }

        /// <summary>Kept as a PDF in this PC's send reports folder. Never throws.</summary>
        public static string Keep(SendReport r, out string error)
        {
            // It returns the saved path with error null. On any exception it logs through
            // Fault.Note, sets error to the message and returns null.
            error = null;
            try
            {
                var dir = ThisPc.SendReports;
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, r.FileName(".pdf"));
                // An existing file is not overwritten when FreeName gives another name. If
                // FreeName returns null, the original path is used.
                if (File.Exists(path)) path = ThisPc.FreeName(path) ?? path;
                WritePdf(r, path);
                return path;
            }
            catch (Exception ex) { Fault.Note("SendReportFiles.Keep", ex); error = ex.Message; return null; }
        }
    }
}
