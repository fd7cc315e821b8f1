using System;
using System.Collections.Generic;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// What a sheet's title says: the words typed by hand for it, kept in the project's
    /// settings under "pj_tb_title_&lt;sheet-id&gt;", else the title the sheet set gives it.
    /// Also words the leave-out of General Notes and why an action is not available.
    /// </summary>
    public static class SheetTitles
    {
        public const string KeyTyped = "pj_tb_title_";

        public const string TypeAct = "Type Its Own Title…";
        public const string GiveBackAct = "Give the Title Back";
        public const string NotesAct = "Leave Out Notes…";
        public const string TypedChip = "Title Typed by Hand";

        /// Whitespace runs to one space, leading and trailing whitespace dropped.
        public static string Clean(string words)
        {
            // Builds the result in one pass; a space is written only before a later non-space, so
            // "  a \t b  " becomes "a b" and null or all-whitespace gives "".
            var sb = new StringBuilder();
            bool gap = false;
            string text = words ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    // A gap counts only after something was written, which is what drops leading
                    // whitespace; trailing whitespace sets the gap but nothing follows to emit it.
                    gap = sb.Length > 0;
                    continue;
                }
                if (gap) { sb.Append(' '); gap = false; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The typed words, tidied, or null when the sheet has none.</summary>
        public static string Typed(string sheetId)
        {
            if (string.IsNullOrEmpty(sheetId)) return null;
            try
            {
                string v = Clean(Db.GetSetting(KeyTyped + sheetId));
                // A stored value that tidies to "" reads as no typed title, so a blanked setting
                // behaves the same as a dropped one.
                return v.Length > 0 ? v : null;
            }
            catch (Exception ex) { Fault.Note("SheetTitles.Typed " + sheetId, ex); return null; }
        }

        public static bool IsTyped(ProjectSheet s) => s != null && Typed(s.Id) != null;

        /// <summary>
        /// Use words as this sheet's typed title. Empty words, or words equal to its own title,
        /// give the title back instead. Returns whether typed words were saved.
        /// </summary>
        public static bool Type(ProjectSheet s, string words, string own)
        {
            if (s == null || string.IsNullOrEmpty(s.Id)) return false;
            string v = Clean(words);
            // Both sides are tidied before an exact, case-sensitive compare, so "Site  Plan"
            // equals "Site Plan" but "site plan" is still kept as typed.
            if (v.Length == 0 || string.Equals(v, Clean(own), StringComparison.Ordinal)) { GiveBack(s); return false; }
            Db.SetSetting(KeyTyped + s.Id, v);
            return true;
        }

        public static bool GiveBack(ProjectSheet s)
        {
            if (s == null || string.IsNullOrEmpty(s.Id)) return false;
            // Read before dropping so the result says whether there was a typed title to give
            // back.
            bool had = Typed(s.Id) != null;
            try { Db.DropSetting(KeyTyped + s.Id); }
            catch (Exception ex) { Fault.Note("SheetTitles.GiveBack " + s.Id, ex); Db.SetSetting(KeyTyped + s.Id, ""); }
            return had;
        }

        /// <summary>ONE sheet's title: its typed words, else what the sheet set gives it.</summary>
        public static string For(ProjectSheet s, SheetSet.Ctx ctx)
        {
            if (s == null) return "";
            string typed = Typed(s.Id);
            // The typed words win; the set's title is tidied too, so both paths return the same
            // spacing.
            return typed != null ? typed : Clean(SheetSet.TitleFor(s, ctx));
        }

        /// <summary>As above, building the context from the current project. For the caller holding ONE sheet.</summary>
        public static string For(ProjectSheet s)
        {
            if (s == null) return "";
            string typed = Typed(s.Id);
            if (typed != null) return typed;
            try
            {
                var pj = Db.GetCurrentProject();
                var sheets = pj != null ? Db.GetSheets(pj.Id) : new List<ProjectSheet>();
                // A null project still gets a context, built over an empty sheet list.
                return Clean(SheetSet.TitleFor(s, SheetSet.CtxFor(pj, sheets, null)));
            }
            catch (Exception ex) { Fault.Note("SheetTitles.For " + s.Id, ex); return Clean(s.Title); }
        }

        /// <summary>
        /// How many General Notes this sheet shows, and how many non-empty notes the project has
        /// in all, so "Notes 6 of 8" is counted the same way wherever it is said.
        /// </summary>
        public static int NotesShown(string sheetId, List<TbNote> notes, out int all)
        {
            all = 0;
            // Null notes and notes that are empty or whitespace are not counted, so "all" matches
            // the notes that can be shown.
            if (notes != null) foreach (TbNote n in notes) if (n != null && !string.IsNullOrWhiteSpace(n.Text)) all += 1;
            return TbProjectWords.NotesFor(sheetId, notes).Count;
        }

        /// <summary>
        /// A leave-out's face on the drawing: "" while the sheet shows every General Note,
        /// or "Notes 6 of 8".
        /// </summary>
        public static string NotesWords(int shown, int all)
        {
            // No notes, or every note shown, gives "" so nothing is drawn; a shown count above all
            // is treated as all shown.
            if (all <= 0 || shown >= all) return "";
            // A negative shown count is printed as 0, so 3 notes with -1 shown reads "Notes 0 of
            // 3".
            return "Notes " + Math.Max(0, shown) + " of " + all;
        }

        /// <summary>
        /// The sentence after a leave-out is saved: who was changed, how many General Notes
        /// are left out and what the sheet now prints.
        /// </summary>
        public static string NotesSaid(string who, int shown, int all)
        {
            // Unlike NotesWords this does not guard all being zero; 0 of 0 reads as every note
            // shown.
            if (shown >= all) return who + " shows every General Note again · saved";
            int left = all - shown;
            // With 6 of 8 shown: "… leaves out 2 of the 8 General Notes · it prints Notes 6 of 8 ·
            // saved".
            return who + " leaves out " + left + " of the " + all + " General Notes · it prints Notes " + shown
                + " of " + all + " · saved";
        }

        /// <summary>
        /// Why the title CANNOT be typed or given back, in the user's own words, or null when it can:
        /// a missing file, a drawing not on the project's list, or no office title block.
        /// </summary>
        public static string WhyTitleOff(string state, bool hasBlock, string project)
        {
            // The file and drawing-list states are checked before the block, so the first blocking
            // reason is the one reported.
            if (state == "miss") return "Its file is not where it was · Find Its File… first";
            if (state == "ghost") return "Its drawing is not on the project's drawing list · add it in Drawings first";
            if (!hasBlock) return Word(project) + " has no office title block yet · Teach the Office Block first (How the Set Is Made ▸ The Title Block)";
            return null;
        }

        /// <summary>As above for leaving out notes — also refused on the Shared Frame or without notes.</summary>
        public static string WhyNotesOff(string state, bool hasBlock, bool sharedFrame, int notes, string project)
        {
            // Everything that stops the title also stops the notes, and is reported first.
            string w = WhyTitleOff(state, hasBlock, project);
            if (w != null) return w;
            if (sharedFrame) return "The notes are in the Shared Frame, the same on every sheet · with Each Sheet Its Own a sheet may leave some out";
            if (notes <= 0) return Word(project) + " has no General Notes yet · Project Info ▸ General Notes";
            return null;
        }

        static string Word(string project)
        {
            string s = (project ?? "").Trim();
            // A blank or null project name reads as "The project" so the sentence still starts
            // with a subject.
            return s.Length > 0 ? s : "The project";
        }
    }
}
