using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LandscapeSuite.Core.Laying
{
    // The problem framework meeting the paper side: the sheets' note, and the
    // words the sheets door and its rows use.
    public static class SheetProblems
    {
        public const string NoteKey = "paper:sheets";

        // The door the note's fix opens.
        public const string OpenSheetsDoor = "sheets:open";

        // The sheet entry for a file and layout.
        public static SheetEntry For(
            System.Collections.Generic.IEnumerable<SheetEntry> entries, string file, string layout)
        {
            // Files compare as the same drawing and layouts ignore case; a null layout matches an
            // empty one.
            return entries == null ? null
                : entries.FirstOrDefault(e => e != null
                    && DrawingPath.Same(e.File, file)
                    && string.Equals(e.Layout ?? "", layout ?? "", StringComparison.OrdinalIgnoreCase));
        }

        // "3 things" is "3 to look at".
        public static string ChipWords(int n)
        {
            return n > 0 ? n + " to Look At" : "";
        }

        // Where a sheet problem's fix is done: on the sheet's own paper, or in the
        // drawing the row's fix lives in.
        public static string Where(SheetRow row, string sheetFile)
        {
            string fixFile = SheetIndex.FixFile(row, sheetFile);
            // "On its own paper" only when the fix is on paper and in this very file; a fix on
            // paper in another drawing names that drawing.
            return SheetIndex.OnOwnPaper(row) && DrawingPath.Same(fixFile, sheetFile)
                ? "on its own paper"
                : "in " + SheetIndex.Short(fixFile);
        }

        // The actuator's words for a row.
        public static string ActWords(SheetRow row, string sheetFile)
        {
            string where = Where(row, sheetFile);
            // Compared with the exact text Where returns, so the two strings have to stay the
            // same.
            return where == "on its own paper" ? "Open & Fix" : "Open & Fix " + where;
        }

        public static int Things(System.Collections.Generic.IEnumerable<SheetEntry> entries)
        {
            // Only entries that have been read count; null entries are skipped.
            return entries == null ? 0
                : entries.Where(e => e != null && e.Read).Sum(e => e.Count);
        }

        public static string NoteWords(int things, int stops)
        {
            // Nothing to say gives "", and Note then returns no problem at all.
            if (things <= 0 && stops <= 0) return "";
            string s = "The sheets have " + things + (things == 1 ? " thing" : " things") + " to look at";
            // The count and the verb follow the stops number: one "stops", several "stop".
            if (stops > 0) s += ", " + stops + (stops == 1 ? " stops" : " stop") + " the issue";
            return s + " · Open Sheets ›";
        }

        // The state-level Problem: top rank, advisory, and its fix is the door
        // that opens the sheets.
        public static Problem Note(int things, int stops)
        {
            string words = NoteWords(things, stops);
            // Without words there is no note, so the caller gets null when nothing needs looking
            // at.
            if (words.Length == 0) return null;

            return new Problem
            {
                Producer = "paper",
                Key = NoteKey,
                Sev = Severity.Know,
                Rank = 99,
                Icon = "▭",
                Family = null,
                Kind = "paper",
                Subject = "The Sheets",
                What = words,
                Text = words,
                Fix = "Open Sheets",
                FixWord = "Open Sheets",
                FixDoor = OpenSheetsDoor,
                NoteAct = true,
                // It knows no one sheet.
                Locates = Locates.Nowhere
            };
        }

        // The sheets button's own words, with the same count the note speaks.
        public static string ButtonWords(int things)
        {
            // Same count as the note, so the button and the note never disagree.
            return things <= 0 ? "Sheets" : "Sheets · " + things;
        }
    }
}
