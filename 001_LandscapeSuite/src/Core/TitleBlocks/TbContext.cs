/*
 * Two helpers for title blocks. TbContext gathers what one sheet's title-block values need into a
 * TbSheetCtx, in three steps: the register and stage, the sheet's revision history, and the people
 * and party picks. Each step has its own try, so a failure is passed to Fault.Note and the later
 * steps still run. TbContext also finds a register row by file and layout, and reads which sheet
 * ids a revision's issue record lists. TbDiff compares a job's copy of a template with the shelf
 * copy and turns the differences into short readable strings. It also builds a starter strip
 * template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks
{
    // The project records a sheet's title-block cells need, gathered in one
    // pass: the sheet's own register row, the project's revisions, the
    // people and parties picks, and the stage wording.
    public static class TbContext
    {
        // The register row (project sheet) of the given file/layout, or null.
        public static LandscapeSuite.Data.ProjectSheet SheetFor(LandscapeSuite.Data.Project p, string path, string layout)
        {
            // A null project or an empty layout returns null without reading the database; a null
            // path is compared as "".
            if (p == null || string.IsNullOrEmpty(layout)) return null;
            try
            {
                // The layout is matched trimmed and case-insensitively, and the file through
                // DrawingFactsReader.SamePath; the first sheet that matches both wins.
                foreach (LandscapeSuite.Data.ProjectSheet s in LandscapeSuite.Data.Db.GetSheets(p.Id))
                    if (s != null && string.Equals((s.Layout ?? "").Trim(), layout.Trim(), StringComparison.OrdinalIgnoreCase)
                        && DrawingFactsReader.SamePath(s.Path ?? "", path ?? "")) return s;
            }
            catch (Exception ex) { Fault.Note("TbContext.SheetFor", ex); }
            // Reached when no sheet matches, or when reading the sheets threw.
            return null;
        }

        // Everything a sheet's values need, in one record.
        public static TbSheetCtx For(LandscapeSuite.Data.Project p, LandscapeSuite.Data.ProjectSheet s, string scale)
        {
            // A null scale is stored as "", so callers can test Length; with a null project the
            // record comes back holding only these three values.
            TbSheetCtx c = new TbSheetCtx { P = p, Sheet = s, Scale = scale ?? "" };
            if (p == null) return c;
            try
            {
                List<LandscapeSuite.Data.ProjectSheet> sheets = LandscapeSuite.Data.Db.GetSheets(p.Id);
                // The context is built from every sheet of the project, not just this one; Stage
                // falls back to "" when it has none.
                c.Ctx = SheetSet.CtxFor(p, sheets, null);
                c.Stage = c.Ctx.Stage ?? "";
            }
            catch (Exception ex) { Fault.Note("TbContext.For — the register", ex); }
            try
            {
                SheetRevs.Ctx rc = SheetRevs.Load(p.Id);
                c.RevStyle = rc.Style;
                // Without a sheet the history is empty, so Revs is empty and the people step below
                // loads no revision picks.
                c.Steps = s != null ? rc.History(s) : new List<SheetRevs.Step>();
                c.Revs = new List<LandscapeSuite.Data.ProjectRevision>();
                // Revs keeps the history's order, oldest first, one entry per step.
                foreach (SheetRevs.Step st in c.Steps) c.Revs.Add(st.Rev);
            }
            catch (Exception ex) { Fault.Note("TbContext.For — the revisions", ex); }
            try
            {
                c.People = TbPeople.LoadPeople();
                c.Parties = TbPeople.LoadParties();
                // The office's last picks, this sheet's own picks and texts,
                // and each revision's picks with this sheet's own
                // differences laid over them.
                c.LastPicks = TbPeople.LoadMap("pj_tb_last_people");
                // Per-sheet picks and texts are keyed by the sheet id, so a sheet without an id
                // has none.
                if (s != null && !string.IsNullOrEmpty(s.Id))
                {
                    c.SheetPicks = TbPeople.LoadMap("pj_tb_sheet_people_" + s.Id);
                    c.SheetTexts = TbPeople.LoadMap("pj_tb_sheet_text_" + s.Id);
                }
                // Revisions with no id are skipped and get no entry in RevPicks.
                foreach (LandscapeSuite.Data.ProjectRevision rv in c.Revs)
                    if (rv != null && !string.IsNullOrEmpty(rv.Id))
                    {
                        Dictionary<string, string> picks = TbPeople.LoadMap("pj_tb_rev_people_" + rv.Id);
                        // The sheet's own differences are written over the revision's picks, so on
                        // a shared key the sheet wins. For example, a revision pick of "Drawn By"
                        // = "A" with a sheet difference "Drawn By" = "B" ends as "B".
                        if (s != null && !string.IsNullOrEmpty(s.Id))
                            foreach (KeyValuePair<string, string> kv in TbIssued.DiffersOf(rv.Id, s.Id))
                                picks[kv.Key] = kv.Value;
                        // Keyed by revision id; a revision id seen twice keeps the later map.
                        c.RevPicks[rv.Id] = picks;
                    }
            }
            catch (Exception ex) { Fault.Note("TbContext.For — the people", ex); }
            return c;
        }

        // The revisions in the sheet's history, oldest first as the history
        // gives them.
        public static List<LandscapeSuite.Data.ProjectRevision> RevsOf(LandscapeSuite.Data.Project p, LandscapeSuite.Data.ProjectSheet s)
        {
            List<LandscapeSuite.Data.ProjectRevision> all = new List<LandscapeSuite.Data.ProjectRevision>();
            // Unlike For, this has no try, so an exception from SheetRevs.Load reaches the caller.
            if (p == null || s == null) return all;
            foreach (SheetRevs.Step st in SheetRevs.Load(p.Id).History(s)) all.Add(st.Rev);
            return all;
        }

        // The sheet ids a revision's issue record lists. Null: no record is
        // stored for that revision.
        public static System.Collections.Generic.HashSet<string> IssuedIds(string revId)
        {
            string j = Db.GetSetting("pj_issue_sheets_" + revId);
            // A missing or blank setting returns null, while a record that lists no ids returns an
            // empty set. Callers can tell "no record" from "nothing issued".
            if (string.IsNullOrWhiteSpace(j)) return null;
            Json.Node n = Json.Parse(j);
            Json.Node sheets = n == null ? null : n["sheets"];
            System.Collections.Generic.HashSet<string> ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // Only items of the "sheets" array that carry a non-empty "id" are kept; repeated ids
            // collapse to one.
            if (sheets != null && sheets.Items != null)
                foreach (Json.Node it in sheets.Items)
                {
                    Json.Node id = it == null ? null : it["id"];
                    if (id != null && !string.IsNullOrEmpty(id.AsString)) ids.Add(id.AsString);
                }
            return ids;
        }
    }

    // Shelf diff strings, one pass: what the job's copy of a template
    // carries that the shelf one does not, and the other way.
    public static class TbDiff
    {
        // The readable list of differences. Geometry in millimetres,
        // options by name.
        public static List<string> Of(TbTemplate shelf, TbTemplate job)
        {
            List<string> d = new List<string>();
            // A null template on either side gives no differences rather than a failure.
            if (shelf == null || job == null) return d;
            if (shelf.Shape != job.Shape) d.Add(ShapeWord(shelf.Shape) + " → " + ShapeWord(job.Shape));
            // Strip width and band height are compared only when both templates have that part,
            // within the 0.05 mm tolerance of Same.
            if (!Same(shelf.Strip.Width, job.Strip.Width) && job.HasStrip && shelf.HasStrip)
                d.Add("strip " + Mm(shelf.Strip.Width) + " → " + Mm(job.Strip.Width) + " mm");
            if (!Same(shelf.Band.Height, job.Band.Height) && job.HasBand && shelf.HasBand)
                d.Add("band " + Mm(shelf.Band.Height) + " → " + Mm(job.Band.Height) + " mm");
            if (!string.Equals(shelf.Paper, job.Paper, StringComparison.OrdinalIgnoreCase))
                d.Add("drawn on " + job.Paper + " (was " + shelf.Paper + ")");
            // Shelf bricks indexed by id; if two share an id, the later one is the one compared.
            Dictionary<string, TbBrick> byId = new Dictionary<string, TbBrick>(StringComparer.Ordinal);
            foreach (TbBrick b in shelf.Bricks) if (b != null && !string.IsNullOrEmpty(b.Id)) byId[b.Id] = b;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<string> added = new List<string>(), gone = new List<string>(), kind = new List<string>(), moved = new List<string>();
            foreach (TbBrick nb in job.Bricks)
            {
                if (nb == null) continue;
                TbBrick ob;
                // A job brick with no id, or with an id the shelf lacks, is new; new spacers are
                // not reported.
                if (nb.Id == null || !byId.TryGetValue(nb.Id, out ob)) { if (nb.Kind != "spacer") added.Add("+ " + Name(nb)); continue; }
                seen.Add(nb.Id);
                if (ob.Kind != nb.Kind)
                {
                    // A spacer turned into a real brick reads as added, a real brick turned into a
                    // spacer reads as gone, and any other kind change reads "old → new".
                    if (ob.Kind == "spacer") added.Add("+ " + Name(nb)); else if (nb.Kind == "spacer") gone.Add("− " + Name(ob)); else kind.Add(Name(ob) + " → " + Name(nb));
                    continue;
                }
                if (nb.Kind == "spacer") continue;
                // Slots 2 and 3 of each rectangle are reported as the size in mm, and slots 0 and
                // 1 decide whether the brick moved.
                double[] oo = TbGrid.Rect(shelf, ob), on = TbGrid.Rect(job, nb);
                // Only one of area, size or position is reported per brick, in that order of
                // weight; label and option changes can still add lines of their own.
                if (ob.Area != nb.Area) moved.Add(Name(nb) + " moved to the " + nb.Area);
                else if (!Same(oo[2], on[2]) || !Same(oo[3], on[3])) moved.Add(Name(nb) + " " + Mm(oo[2]) + " × " + Mm(oo[3]) + " → " + Mm(on[2]) + " × " + Mm(on[3]));
                else if (!Same(oo[0], on[0]) || !Same(oo[1], on[1])) moved.Add(Name(nb) + " moved");
                if (!string.Equals(ob.Label ?? "", nb.Label ?? "", StringComparison.Ordinal)) moved.Add(Name(nb) + " labelled \"" + nb.Label + "\"");
                if (!SameOpts(ob, nb)) moved.Add(Name(nb) + " options");
            }
            // Shelf bricks the job never matched by id are gone; spacers are left out.
            foreach (TbBrick ob in shelf.Bricks) if (ob != null && ob.Kind != "spacer" && (ob.Id == null || !seen.Contains(ob.Id))) gone.Add("− " + Name(ob));
            // The order is added, gone, kind, moved, then template-wide settings. Line shows only
            // the first four, so this order decides what a reader sees first.
            d.AddRange(added);
            d.AddRange(gone);
            d.AddRange(kind);
            d.AddRange(moved);
            // Any RevDir other than "up" is worded as top-down.
            if (shelf.RevDir != job.RevDir) d.Add(job.RevDir == "up" ? "revisions bottom-up" : "revisions top-down");
            if (!string.Equals(shelf.DatePattern, job.DatePattern, StringComparison.Ordinal)) d.Add("date " + job.DatePattern);
            if (!string.Equals(shelf.RevStyle, job.RevStyle, StringComparison.Ordinal)) d.Add(job.RevStyle == "numbers" ? "revisions numbered 0, 1, 2" : "revisions lettered A, B, C");
            if (!Same(shelf.MarginL, job.MarginL) || !Same(shelf.MarginR, job.MarginR) || !Same(shelf.MarginT, job.MarginT) || !Same(shelf.MarginB, job.MarginB)) d.Add("sheet margins");
            return d;
        }

        public static string Line(string shelfName, List<string> diffs)
        {
            string what = string.IsNullOrEmpty(shelfName) ? "the shelf copy" : shelfName;
            if (diffs == null || diffs.Count == 0) return "the same as " + what;
            // With more than four differences the rest are counted: six differences show four and
            // "and 2 more".
            List<string> head = diffs.Count > 4 ? diffs.GetRange(0, 4) : diffs;
            return "differs from " + what + " by: " + string.Join(" · ", head.ToArray()) + (diffs.Count > 4 ? " · and " + (diffs.Count - 4) + " more" : "");
        }

        static string Name(TbBrick b)
        {
            string n = TbBricks.NameOf(b.Kind);
            // A party shows its role, and a people brick its roles, so two bricks of one kind can
            // be told apart in the list.
            if (b.Kind == "party" && !string.IsNullOrWhiteSpace(b.Option("role", ""))) n += " (" + b.Option("role", "") + ")";
            if (b.Kind == "people" && TbBricks.Roles(b).Count > 0) n += " (" + string.Join(", ", TbBricks.Roles(b).ToArray()) + ")";
            return n;
        }

        static bool SameOpts(TbBrick a, TbBrick b)
        {
            // Options are compared over the union of both bricks' keys, each read through Option
            // with "" as the default.
            if (a.Required != b.Required || !Same(a.TextMm, b.TextMm) || a.ShowLabel != b.ShowLabel) return false;
            HashSet<string> ks = new HashSet<string>(a.Opt.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (string k in b.Opt.Keys) ks.Add(k);
            foreach (string k in ks)
                if (!string.Equals(a.Option(k, ""), b.Option(k, ""), StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Values closer than 0.05 count as equal, so 27.5 and 27.54 are the same width.
        /// </summary>
        static bool Same(double a, double b) { return Math.Abs(a - b) < 0.05; }
        /// <summary>
        /// One decimal at most, invariant culture: 27.54 prints "27.5" and 45 prints "45".
        /// </summary>
        static string Mm(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Any shape other than "band" or "both" is worded as a strip.
        /// </summary>
        static string ShapeWord(string s) { return s == "band" ? "a band" : s == "both" ? "a strip and a band" : "a strip"; }

        // A starter template: one strip on A1 paper, the full paper height
        // less the margins, three columns wide, with the common bricks
        // stacked from the top down.
        public static TbTemplate Starter(string name)
        {
            TbTemplate t = new TbTemplate
            {
                Id = Guid.NewGuid().ToString(), Name = string.IsNullOrEmpty(name) ? "Title Block" : name,
                Shape = "strip", Paper = "A1",
            };
            // 594 mm is the height of A1 paper; the strip fills it less the template's top and
            // bottom margins.
            double h = 594.0 - t.MarginT - t.MarginB;
            // Three columns, 82 mm wide in all.
            t.Strip.Cols.AddRange(new double[] { 27, 27.5, 27.5 });
            // The second row takes whatever height the others leave.
            List<double> rowsMm = new List<double> { 45, 0, 60, 24, 24, 16, 11.5, 13.5, 20, 13.5 };
            // The fixed rows sum to 227.5 mm, the zero row adding nothing. With margins of 20 mm
            // in all, h is 574 and the second row gets 346.5 mm.
            double fixedM = 0;
            foreach (double v in rowsMm) fixedM += v;
            rowsMm[1] = h - fixedM;
            t.Strip.Rows.AddRange(rowsMm);
            // The arguments are column, row, column span and row span. Every brick spans all three
            // columns except scale, date and Rev, which share row 6 one column each.
            Add(t, "keyMap", 0, 0, 3, 1);
            Add(t, "notes", 0, 1, 3, 1);
            Add(t, "revTable", 0, 2, 3, 1);
            Add(t, "projectName", 0, 3, 3, 1);
            TbBrick cl = Add(t, "client", 0, 4, 3, 1);
            // The roles are one semicolon-separated option; Name in this class lists them back
            // through TbBricks.Roles.
            Add(t, "people", 0, 5, 3, 1).Opt["roles"] = "Drawn By;Checked By";
            Add(t, "scale", 0, 6, 1, 1);
            Add(t, "date", 1, 6, 1, 1);
            Add(t, "revLetter", 2, 6, 1, 1);
            Add(t, "stage", 0, 7, 3, 1);
            Add(t, "title", 0, 8, 3, 1);
            Add(t, "number", 0, 9, 3, 1);
            // Client is limited to a single line after it is placed.
            cl.Opt["lines"] = "1";
            return t;
        }

        static TbBrick Add(TbTemplate t, string kind, int c, int r, int cs, int rs)
        {
            // Each starter brick is created in the "strip" area, matching the template's only
            // shape.
            TbBrick b = TbBricks.New(t, kind, "strip", c, r, cs, rs);
            t.Bricks.Add(b);
            return b;
        }
    }
}
