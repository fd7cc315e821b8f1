/*
 * Writes the comments to an .xlsx sheet on the Issues shelf of the current project's Exports
 * folder, one row per comment in the order given. Row 1 is a title, row 3 holds the headings, and
 * comments start at row 4. The method returns the file path, or null with the reason in why.
 * Failures in making the folder or writing the book are caught and reported that way. A picture
 * that fails to load is noted and skipped, and its row is still written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LandscapeSuite.Core.Xl;

namespace LandscapeSuite.Core.Comments
{
    /// <summary>
    /// The comments as the Comment Response Sheet.
    /// </summary>
    /// <remarks>
    /// One row a comment: No / Drawing / Spot / Comment / From / Response / Fixed By / Checked / State,
    /// with the snapped spot's picture laid in its cell. It is written to the Issues shelf of the
    /// project's Exports folder.
    /// </remarks>
    public static class CommentSheet
    {
        /// <summary>The word the file is named after.</summary>
        public const string What = "Comment Response Sheet";

        /// <summary>Writes the sheet — one row a comment. Returns the file, or null with why.</summary>
        public static string Write(string jobFile, string projectWord, IList<Comment> comments, out string why)
        {
            why = null;
            // A null or empty list is refused before any folder is touched.
            if (comments == null || comments.Count == 0) { why = "there is no comment to put on the sheet."; return null; }
            string folder = ProjectHomes.Shelf(ProjectHomes.CurrentExports(), "Issues");
            if (string.IsNullOrEmpty(folder)) { why = "the project's Exports folder is not known."; return null; }
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) { why = "the Exports folder could not be made: " + ex.Message; return null; }
            // One timestamp is used for both the file name and the title, so they agree.
            DateTime when = SeatClock.Now;
            string file = Path.Combine(folder, ProjectHomes.FileName(projectWord, What, when, ".xlsx"));
            try
            {
                using (var book = new XlWorkbook())
                {
                    XlWorksheet s = book.Worksheets.Add("Comments");
                    // The count is the number of comments passed in, which is the number of rows
                    // written.
                    s.Cell(1, 1).Value = projectWord + " · Comment Response Sheet · " + when.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + " · " + comments.Count.ToString() + " shown";
                    s.Cell(1, 1).Style.Font.Bold = true;
                    string[] head = { "No", "Drawing", "Spot", "Comment", "From", "Response", "Fixed By", "Checked", "State" };
                    for (int c = 0; c < head.Length; c++)
                    {
                        XlCell cell = s.Cell(3, c + 1); cell.Value = head[c];
                        cell.Style.Font.Bold = true; cell.Style.Fill.BackgroundColor = XlColor.FromHtml("#E8E8E8");
                    }
                    s.Column(1).Width = 7; s.Column(2).Width = 12; s.Column(3).Width = 26; s.Column(4).Width = 44;
                    s.Column(5).Width = 18; s.Column(6).Width = 36; s.Column(7).Width = 16; s.Column(8).Width = 16; s.Column(9).Width = 12;
                    // Row 2 is left empty between the title and the headings.
                    int row = 4;
                    foreach (Comment c in comments)
                    {
                        // Only the first spot supplies the picture for the Spot column; that
                        // column gets no text.
                        CommentSpot sp = c.Spots.Count > 0 ? c.Spots[0] : null;
                        s.Cell(row, 1).Value = c.No;
                        var drawings = new List<string>();
                        // Drawing names are de-duplicated by exact, case-sensitive match in
                        // first-seen order, so spots in A.dwg, B.dwg and A.dwg give "A, B".
                        foreach (CommentSpot x in c.Spots) { string d = Path.GetFileNameWithoutExtension(x.Drawing ?? ""); if (!drawings.Contains(d)) drawings.Add(d); }
                        s.Cell(row, 2).Value = string.Join(", ", drawings.ToArray());
                        s.Cell(row, 4).Value = c.Text;
                        s.Cell(row, 5).Value = FromWords(c);
                        // A comment left as it is shows its reason in place of a response.
                        s.Cell(row, 6).Value = c.State == CommentState.LeftAsItIs ? "Left as it is: " + c.Reason : c.Response;
                        // Empty when FixedAt is null, which covers comments never fixed and
                        // comments reopened since.
                        s.Cell(row, 7).Value = c.FixedAt.HasValue ? c.FixerName + " " + c.FixedAt.Value.ToString("d MMM", CultureInfo.InvariantCulture) : "";
                        s.Cell(row, 8).Value = c.ClosedAt.HasValue ? c.CheckerName + " " + c.ClosedAt.Value.ToString("d MMM", CultureInfo.InvariantCulture) : "";
                        s.Cell(row, 9).Value = c.StateWords;
                        s.Row(row).Height = 80;
                        s.Range(row, 1, row, 9).Style.Alignment.Vertical = XlV.Top;
                        s.Range(row, 1, row, 9).Style.Alignment.WrapText = true;
                        // When there is no spot, or PicturePath returns null, the cell stays
                        // without a picture.
                        string pic = sp == null ? null : CommentStore.PicturePath(jobFile, c.Number, sp.Picture);
                        // A picture failure is only noted, so one bad image does not stop the
                        // sheet.
                        if (pic != null) { try { s.AddPictureSized(row, 3, pic, 2, 2, 170, 106); } catch (Exception ex) { Fault.Note("CommentSheet — a picture was not put in its cell", ex); } }
                        row++;
                    }
                    // A failure while saving goes to the outer catch, and the caller gets null
                    // with the message.
                    book.SaveAs(file);
                }
                return file;
            }
            catch (Exception ex) { why = "the sheet was not written: " + ex.Message; Fault.Note("CommentSheet.Write", ex); return null; }
        }

        private static string FromWords(Comment c)
        {
            switch (c.From)
            {
                // A client's own words follow "Client" after a dot.
                case "client": return "Client" + (string.IsNullOrEmpty(c.Reply) ? "" : " · " + c.Reply);
                case "colleague": return c.WriterName + " (a colleague)";
                default: return c.WriterName;
            }
        }
    }
}
