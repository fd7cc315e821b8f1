/*
 * Finds which cells of a placed table were typed over by hand, and words them for a message. Find
 * walks the stored image in grid order, reads each live cell through the supplied callback, and
 * compares the two with TableDiff.SameText. Check collects one label per differing cell, and Say
 * turns those labels into one short phrase.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Tables
{
    /// <summary>Resolving what somebody typed into a table they should have synchronised.</summary>
    public static class HandEdits
    {
        public static List<string> Find(TableImage placed, Func<int, int, string> cellNow)
        {
            var hit = new List<string>();
            if (placed == null || cellNow == null) return hit;
            Check(hit, "Title", placed.Title, Read(cellNow, 0, 0));
            // Column headings are read from grid row 1, under the title at row 0.
            for (int c = 0; c < placed.ColHeads.Count; c++) Check(hit, placed.ColHeads[c] + " heading", placed.ColHeads[c], Read(cellNow, 1, c));
            for (int r = 0; r < placed.Rows.Count; r++)
            {
                // Image row r is read from grid row 2 + r, so image row 0 sits just below the
                // headings.
                ImageRow row = placed.Rows[r]; int gr = 2 + r;
                for (int c = 0; c < row.Cells.Count; c++)
                {
                    string was = row.Cells[c];
                    if (was == null) continue;
                    // A band's body is never read (band rows are not data).  A
                    // total's blank cells are skipped; only its written cells
                    // are compared.
                    if (row.Kind == 's' && c > 0) continue;
                    if (row.Kind == 't' && was.Length == 0) continue;
                    // The label is the band's plain text, "Total", or the row key plus its column
                    // heading. For example, key "T1" in a column headed "Qty" gives "T1 Qty".
                    string who = row.Kind == 's' ? (string.IsNullOrEmpty(was) ? "a section" : TableRules.PlainText(was)) + " band"
                        : row.Kind == 't' ? "Total"
                        : (string.IsNullOrEmpty(row.Key) ? "a row" : row.Key) + " " + (c < placed.ColHeads.Count ? placed.ColHeads[c] : "cell");
                    Check(hit, who, was, Read(cellNow, gr, c));
                }
            }
            return hit;
        }

        private static string Read(Func<int, int, string> f, int r, int c)
        {
            // Any exception from the reader becomes null, and Check skips null, so a cell that
            // cannot be read is never reported.
            try { return f(r, c); } catch { return null; }
        }

        private static void Check(List<string> o, string who, string was, string now)
        {
            if (now == null || was == null || TableDiff.SameText(was, now)) return;
            // Each label is kept once, so two differing cells that share a label count as one
            // edit.
            if (!o.Contains(who)) o.Add(who);
        }

        public static string Say(IList<string> edits)
        {
            if (edits == null || edits.Count == 0) return "";
            var shown = new List<string>();
            for (int i = 0; i < edits.Count && i < 3; i++) shown.Add(edits[i]);
            // Five edits give the first three, joined by commas, followed by " and 2 more".
            return string.Join(", ", shown.ToArray()) + (edits.Count > 3 ? " and " + (edits.Count - 3) + " more" : "");
        }
    }
}
