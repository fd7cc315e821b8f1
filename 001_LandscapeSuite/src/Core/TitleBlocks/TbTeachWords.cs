/*
 * Works out the text a taught title-block box reads back for one sheet. A logo box gets nothing,
 * and a "same" box gets its fixed words. Any other box has its canonical source name pick a branch
 * that reads the sheet, the naming context, the project, the people or the last revision held in a
 * TbSheetCtx. Branches are tried in order and the first match returns. A null ctx is allowed;
 * those branches then fall back to the box's stored Value, and so does any source no branch knows.
 * Any exception is noted through Fault.Note and the stored Value is returned instead.
 */
using System;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks
{
    // The words a teach mark reads back for its box — from the sheet, the issue
    // or the project it names, or its own stored value when nothing better is
    // known.
    public static class TbTeachWords
    {
        public static string For(TbTaught b, TbSheetCtx c)
        {
            if (b == null) return "";
            if (b.IsLogo) return "";                // a PICTURE — there is no word to hold it to
            if (b.Prints == "same") return b.SameWords ?? "";
            ProjectSheet sh = c == null ? null : c.Sheet;
            SheetSet.Ctx ctx = c == null ? null : c.Ctx;
            Project p = c == null ? null : c.P;
            // The source name goes through TbSources.Canon first, so the exact ordinal comparisons
            // below only match its canonical spelling.
            string from = TbSources.Canon(b.From ?? "");
            try
            {
                // A number box ignores the source branches and asks TbFace for the one part its
                // source names.
                if (b.Kind == "number") return TbFace.PartValue(TbFace.PartOfCell(new TbBox { ComesFrom = b.From }), sh, ctx);
                // The title from SheetSet.TitleFor wins; if it comes back empty while a sheet
                // exists, the sheet's own stored Title is used instead.
                if (from == "The Sheet ▸ Its Title") { string tt = (sh != null && ctx != null) ? SheetSet.TitleFor(sh, ctx) : ""; return (!string.IsNullOrEmpty(tt) || sh == null) ? (tt ?? "") : (sh.Title ?? ""); }
                if (from == "The Sheet ▸ Its Number") return (sh != null && ctx != null) ? SheetSet.NumberForTitleBlock(sh, ctx) : "";
                // A scale already gathered on the ctx wins; only when it is blank is one built
                // from the paper's scale by ScaleOf.
                if (from == "The Sheet ▸ Its Scale") return (c != null && !string.IsNullOrEmpty(c.Scale)) ? c.Scale : ScaleOf(ctx);
                // An empty revision text prints as a dash rather than leaving the box blank.
                if (from == "The Issue ▸ Its Revision") { string rv = (sh != null && ctx != null) ? SheetSet.RevTextOf(sh, ctx) : ""; return string.IsNullOrEmpty(rv) ? "—" : rv; }
                // A blank stage keeps the box's stored words; a known stage is trimmed and printed
                // in capitals.
                if (from == "The Issue ▸ Its Stage") { string st = c != null ? (c.Stage ?? "").Trim() : ""; return st.Length == 0 ? (b.Value ?? "") : st.ToUpperInvariant(); }
                // "Its Paper" — checked before the project branches below.
                if (from.EndsWith("▸ Its Paper", StringComparison.Ordinal) || from.EndsWith("▸ Paper", StringComparison.Ordinal))
                {
                    string pap = (ctx != null && ctx.Kp != null) ? (ctx.Kp.Paper ?? "") : "";
                    return pap.Length > 0 ? pap : (b.Value ?? "");
                }
                if (from == "The Project ▸ Its Name") return p == null ? b.Value : (p.Name ?? "");
                if (from == "The Project ▸ Its Address") return (p != null && !string.IsNullOrEmpty(p.Location)) ? p.Location : b.Value;
                if (from == "The Sheet ▸ Its Discipline") { string d = c != null ? TbValues.Source("info.discipline", c) : ""; return string.IsNullOrEmpty(d) ? b.Value : d; }
                if (from.StartsWith("People ▸", StringComparison.Ordinal))
                {
                    string role = TbIssued.RoleOf(b);
                    // The role comes from TbIssued.RoleOf, and the chosen person's name is
                    // shortened by TbIssued.Initials; without a role or a ctx the box is blank.
                    return role == null || c == null ? "" : TbIssued.Initials(TbValues.PersonOf(role, c));
                }
                if (from == "The Issue ▸ Its Status") return TbValues.IssuedStatus(c);
                // The StartsWith test also catches any source whose name begins with the
                // issue-date source's name.
                if (from == "The Issue ▸ Its Date" || from.StartsWith("The Issue ▸ Its Date", StringComparison.Ordinal))
                {
                    ProjectRevision last = TbValues.LastRevOf(c);
                    return (last == null || string.IsNullOrEmpty(last.Date)) ? (b.Value ?? "") : TbIssued.DateWords(last.Date);
                }
            }
            catch (Exception ex) { Fault.Note("TbTeachWords.For", ex); }
            // Reached when no branch matches, or after a branch has thrown and been noted.
            return b.Value ?? "";
        }

        private static string ScaleOf(SheetSet.Ctx ctx)
        {
            // Prefixes "1:" to the paper scale formatted by TbFace.Num with pattern "0"; a
            // missing, zero or negative scale, or any exception, gives an empty string.
            try { return (ctx != null && ctx.Kp != null && ctx.Kp.Scale > 0) ? "1:" + TbFace.Num(ctx.Kp.Scale, "0") : ""; } catch { return ""; }
        }
    }
}
