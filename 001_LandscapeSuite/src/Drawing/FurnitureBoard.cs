using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The Furniture Board: the whole catalogue of Site Furniture this project has,
    /// drawn on A3 paper the designers print with. LSSCHEDULE is for the drawing in
    /// front; this is the PROJECT's. One command does it all: the pages (each
    /// stamped LSBOARD, then an overflow page…), joined to the sheet set by path,
    /// the title block on new pages, and the PDF on Exports ▸ Schedules.
    /// </summary>
    public static class FurnitureBoard
    {
        /// <summary>
        /// Resolved once per load, so the per-entity class check in Find never opens an object that
        /// is not a table.
        /// </summary>
        private static readonly Autodesk.AutoCAD.Runtime.RXClass TableClass =
            Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Table));

        /// <summary>A board page already in the drawing.</summary>
        public sealed class Page
        {
            public string Layout = "";
            public string Handle = "";
            /// <summary>
            /// No is the page number read from the stamp, never below 1; Of is the page count the
            /// stamp carries; TabOrder only breaks ties between pages with the same number.
            /// </summary>
            public int No, Of, TabOrder;
        }

        // The layouts this drawing already stamps as a Furniture Board, in page
        // order — ownership is the LSBOARD stamp, nothing else. Writes nothing.
        public static List<Page> Find(Database db, Transaction tr)
        {
            var pages = new List<Page>();
            foreach (DBDictionaryEntry de in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
            {
                Layout lay;
                // A layout that cannot be opened is skipped, so one damaged entry costs its own
                // pages and not the whole search.
                try { lay = tr.GetObject(de.Value, OpenMode.ForRead) as Layout; }
                catch { continue; }
                if (lay == null || lay.ModelType) continue;
                BlockTableRecord btr;
                try { btr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead); }
                catch { continue; }
                foreach (ObjectId id in btr)
                {
                    try
                    {
                        // The class test works on the id alone, so only tables are ever opened.
                        if (id.IsErased || !id.ObjectClass.IsDerivedFrom(TableClass)) continue;
                        var t = tr.GetObject(id, OpenMode.ForRead) as Table;
                        var st = t == null ? null : TableInserter.ReadStamp(t);
                        // A table counts as a page only when its stamp says Board; a layout's name
                        // never makes it one.
                        if (st == null || !st.Board) continue;   // not a board (ownership is the stamp)
                        pages.Add(new Page { Layout = lay.LayoutName, Handle = t.Handle.ToString(),
                                             No = Math.Max(1, st.Page), Of = st.Pages, TabOrder = lay.TabOrder });
                    }
                    catch (Exception ex) { Fault.Note("FurnitureBoard.Find — one table was not read", ex); }
                }
            }
            // Pages are sorted by stamped number first, then tab order, so two tables stamped as
            // page 2 keep a fixed order and the earlier tab comes first.
            return pages.OrderBy(p => p.No).ThenBy(p => p.TabOrder).ToList();
        }

        // The board pages of the document's drawing, read under a read lock.
        // No document, or a redo running, reads nothing. Never a change.
        public static List<Page> FindHere(Document doc)
        {
            var pages = new List<Page>();
            // The empty list is also what a read failure returns, so callers cannot tell "no
            // board" apart from "not read".
            if (doc == null || RedoGuard.Holds()) return pages;
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                { pages = Find(doc.Database, tr); tr.Commit(); }
            }
            catch (Exception ex) { Fault.Note("FurnitureBoard.FindHere", ex); }
            return pages;
        }

        // ---------------------------------------------------------------- make

        /// <summary>The outcome of LSBOARD.</summary>
        public sealed class Outcome
        {
            public int Pieces, Pages;
            public bool Done;
            public List<string> Made = new List<string>();        // the layouts the command added
            public List<string> Redrawn = new List<string>();     // the existing ones it drew again
            public List<string> Emptied = new List<string>();     // board layouts taken off (board only)
            public List<string> Notes = new List<string>();       // what the reader is told about
        }

        /// <summary>
        /// Draw the Furniture Board for project <paramref name="p"/> (the active
        /// document's): the pages the drawing already carries are drawn again in
        /// place, a page the pieces overflow onto is a new A3 layout (with the
        /// project's title block when one is set). Every page is stamped LSBOARD,
        /// and new pages join the sheet set BY PATH with their titles. The whole
        /// inside is RunInDocument's — one transaction, one undo for everything.
        /// A refusal comes back as Done = false.
        /// </summary>
        public static Outcome Make(Project p, TableSpec spec, int pieces,
            Func<TableSpec, TableSheet> sheetFor)
        {
            // The page count comes from the piece count alone, before any drawing is opened, so a
            // refused or failed run still reports how many pages the board would need.
            var o = new Outcome { Pieces = pieces, Pages = TableBoard.PagesFor(pieces) };
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || p == null || spec == null || sheetFor == null) return o;
            string now;                          // a job stamped into ANOTHER drawing stays out
            // When the drawing is stamped to another job, nothing is written; the message it gives
            // back is used when there is one.
            if (!ProjectStamp.ActiveDrawingIsJobs(out now))
            {
                Say(doc, now ?? "the drawing in front is not this project's — no board made.");
                return o;
            }

            // The title block: only when the project has one set and it can be written.
            TbTemplate tb = null;
            try
            {
                tb = TbStore.Current();
                // The template is checked once here so that a broken one is dropped before the
                // transaction, and every page then shares one decision.
                if (tb != null && TbGrid.Check(tb) != null)
                {
                    o.Notes.Add("the project's title block cannot be written (" + TbGrid.Check(tb)
                                + ") — the pages carry the board only");
                    tb = null;
                }
            }
            catch (Exception ex) { Fault.Note("FurnitureBoard — the title block template", ex); }
            if (tb == null)
            {
                // The fallback note is skipped when the "cannot be written" note is already there,
                // so the reader gets one reason and not two.
                if (!o.Notes.Any(n => n.StartsWith("the project's title block", StringComparison.Ordinal)))
                    o.Notes.Add("no title block yet (Sheets ▸ The Title Block): the pages carry the board only");
            }
            var made = new List<string>();
            bool ok = CommandBridge.RunInDocument((d, tr) =>
            {
                Database db = d.Database;
                LayoutManager lm = LayoutManager.Current;
                // THIS drawing's existing boards, by stamp (never by layout name).
                var existing = Find(db, tr);
                ObjectId ownLayer = LayerState.Ensure(db, tr, TableRules.LayerNow(), 0);

                for (int page = 1; page <= o.Pages; page++)
                {
                    // Only the first table stamped with each page number is drawn again; a second
                    // table with the same number is left alone.
                    Page ep = existing.FirstOrDefault(x => x.No == page);
                    Layout lay = null;
                    // A page drawn before is drawn again where it stood: its place,
                    // direction, normal and layer are kept, its old table erased.
                    Point3d? existingAt = null;
                    Vector3d direction = Vector3d.XAxis, normal = Vector3d.ZAxis;
                    ObjectId layerId = ownLayer;
                    // The old table gives its position, direction, normal and layer before it is
                    // erased, and its owner's layout becomes the page, even if that layout has
                    // been renamed since.
                    if (ep != null && TablePlacer.TryId(db, ep.Handle, out ObjectId old))
                    {
                        var erase = (Table)tr.GetObject(old, OpenMode.ForWrite);
                        existingAt = erase.Position;
                        direction = erase.Direction;
                        normal = erase.Normal;
                        layerId = erase.LayerId;
                        var owner = (BlockTableRecord)tr.GetObject(erase.OwnerId, OpenMode.ForRead);
                        lay = (Layout)tr.GetObject(owner.LayoutId, OpenMode.ForWrite);
                        erase.Erase();
                    }
                    // A stamp whose handle no longer resolves counts as a missing page, so a new
                    // layout is made for it.
                    bool fresh = lay == null;
                    if (fresh)
                    {
                        // For example, if "Furniture Board 2" is taken, this tries "(2)", "(3)"
                        // and so on, never overwriting an existing layout.
                        string name = FreeName(lm, TableBoard.LayoutName(page));
                        ObjectId lid = lm.CreateLayout(name);
                        lay = (Layout)tr.GetObject(lid, OpenMode.ForWrite);
                        SheetFileMake.PageSetup(lay, "A3", o.Notes);
                        // A failed Initialize is only logged; the page goes on with the viewports
                        // and paper size it already has.
                        try { lay.Initialize(); }
                        catch (Exception ex) { Fault.Note("FurnitureBoard — Layout.Initialize on " + name, ex); }
                        ClearViewports(tr, lay);
                        if (tb != null)
                        {
                            try
                            {
                                // The sheet's title carries its page, so the title block shows the
                                // same "n of m" that the sheet set is given later.
                                var sheet = new ProjectSheet { Path = d.Name, Layout = name,
                                                               Title = Title(page, o.Pages), TitlePattern = true };
                                TitleBlockWriter.Write(db, tr, lay, tb, TbContext.For(p, sheet, "NTS"), false);
                            }
                            catch (Exception ex)
                            {
                                Fault.Note("FurnitureBoard — the title block on " + name, ex);
                                o.Notes.Add("the title block was not put on " + name + " (" + ex.Message + ")");
                            }
                        }
                        made.Add(name);
                    }

                    // The paper's drawing area, inside the title block when there is one.
                    Point3d corner;
                    double unit, ax, ay, aw, ah;
                    Area(lay, tb, out corner, out unit, out ax, out ay, out aw, out ah);
                    // Each page draws from its own copy of the spec, so setting Page and Pages
                    // never changes the caller's spec.
                    TableSpec ps = spec.Copy();
                    ps.As = TableAs.Board;
                    ps.Type = ScheduleBuilder.ScheduleType.SiteFurniture;
                    ps.Scope = TableScope.Project;
                    ps.Page = page;
                    ps.Pages = o.Pages;
                    TableSheet ts = sheetFor(ps);
                    var btr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
                    Table tbl = TableInserter.DrawBoard(ts, db, tr, btr, layerId, aw, ah);

                    // Placed at the drawing area's top left; taken where it was when
                    // the page was drawn before, and turned back to its own direction.
                    Point3d at = existingAt ?? new Point3d(corner.X + ax * unit, corner.Y + (ay + ah) * unit, 0);
                    tbl.TransformBy(Matrix3d.Displacement(at - Point3d.Origin));
                    // The table is drawn along X with a Z normal; a redrawn table is turned back
                    // to the direction it had before.
                    if (existingAt.HasValue) TableInserter.ReorientLike(tbl, at, direction, normal);
                    TableInserter.Stamp(tbl, tr, db, ps, ts.Image(), "LSBOARD");

                    // Fresh layouts were already listed in made, so a page is never reported as
                    // both made and redrawn.
                    if (!fresh) o.Redrawn.Add(lay.LayoutName);
                }
                // A board page beyond the last one is taken off: its table goes; the
                // layout itself — an empty sheet the drawing may have printed — is the
                // user's to delete.
                {
                    // This also removes pages left over when the piece count shrinks, such as
                    // stamped pages 3 and 4 when only 2 are now needed.
                    foreach (Page h in existing.Where(h => h.No > o.Pages))
                        if (TablePlacer.TryId(db, h.Handle, out ObjectId oh))
                        { ((Table)tr.GetObject(oh, OpenMode.ForWrite)).Erase(); o.Emptied.Add(h.Layout); }
                }
                return;
            });
            // Since RunInDocument is a single transaction, a refusal leaves nothing half-made, so
            // Made stays empty and Done stays false.
            if (!ok) { Say(doc, "LSBOARD: the board was not made (the command line said why)."); return o; }
            o.Done = true;
            o.Made.AddRange(made);

            // Join the new pages to the sheet set BY PATH, and title every entry the
            // join added for a new page with its board page.
            if (made.Count > 0)
            {
                try
                {
                    // Sheet ids taken before the join let only the entries it adds be retitled;
                    // sheets the user titled earlier keep their titles.
                    var before = new HashSet<string>(Db.GetSheets(p.Id).Select(x => x.Id), StringComparer.Ordinal);
                    SheetSet.JoinLayouts(p, doc.Name, made, null, true);
                    foreach (ProjectSheet st in Db.GetSheets(p.Id))
                        if (!before.Contains(st.Id) && XrefPaths.SamePath(st.Path, doc.Name))
                        {
                            int pg = TableBoard.PageOfLayout(st.Layout);
                            // Only the layouts this run made are retitled; other layouts of the
                            // same drawing added by the join keep their join titles.
                            if (made.Contains(st.Layout, StringComparer.OrdinalIgnoreCase))
                            { st.Title = Title(Math.Max(1, pg), o.Pages); st.TitlePattern = true; Db.UpdateSheet(st); }
                        }
                    SheetSet.SettleJob(p);
                }
                catch (Exception ex)
                {
                    Fault.Note("FurnitureBoard — the new pages did not join the set", ex);
                    // The board itself is already committed, so a failed join is only reported and
                    // never undoes the pages.
                    o.Notes.Add("the new pages did not join the set (" + ex.Message + ") — they join when the drawing is read again");
                }
            }
            Say(doc, Line(o));
            return o;
        }

        /// <summary>A page's title — the family's one name, with its page number.</summary>
        public static string Title(int page, int pages)
        {
            string basic = TableRules.TitleOf(ScheduleBuilder.ScheduleType.SiteFurniture, TableAs.Board);
            // For example, page 2 of 3 gives "<title> 2 of 3", and a single page has no number.
            return pages > 1 ? basic + " " + page + " of " + pages : basic;
        }

        /// <summary>The line the command line and the Furniture card's status read.</summary>
        public static string Line(Outcome o)
        {
            if (o == null) return "";
            var t = "LSBOARD: " + Title(1, 1) + " · " + o.Pieces.ToString() + " piece" + (o.Pieces == 1 ? "" : "s")
                   + " on " + o.Pages + " page" + (o.Pages == 1 ? "" : "s");
            if (o.Made.Count > 0) t += " · made " + string.Join(", ", o.Made.ToArray());
            if (o.Redrawn.Count > 0) t += " · drawn again " + string.Join(", ", o.Redrawn.ToArray());
            if (o.Emptied.Count > 0) t += " · no pieces left on " + string.Join(", ", o.Emptied.ToArray())
                                       + " (its board taken off; the layout is yours to delete)";
            if (o.Pieces == 0) t += " · no Site Furniture is drawn and coded in the project yet";
            // Duplicate notes are merged, because a note like a page-setup warning may be added
            // once per new page.
            if (o.Notes.Count > 0) t += " · " + string.Join(" · ", o.Notes.Distinct().ToArray());
            return t + " · one undo.";
        }

        // The paper's drawing area in its drawing units: the template's own bands
        // (the drawing area is what is LEFT after the band deflations) — falling
        // back to the paper with the 10mm gutter the inserter has always kept.
        // ---------------------------------------------------------------- area

        private static void Area(Layout lay, TbTemplate tb, out Point3d corner, out double u,
            out double ax, out double ay, out double aw, out double ah)
        {
            double pw, ph;
            TitleBlockWriter.Paper(lay, out pw, out ph, out corner, out u);
            // A zero, negative or NaN scale falls back to 1; the negated test catches NaN as well.
            if (!(u > 0)) u = 1;
            if (!(pw > 0) || !(ph > 0)) TbTemplate.PaperSize("A3", out pw, out ph);
            // The default is a 10mm gutter on each side: on an A3 landscape sheet of 420x297 that
            // gives a 400x277 area starting at (10,10).
            ax = 10; ay = 10; aw = pw - 20; ah = ph - 20;        // default
            if (tb == null) return;
            try
            {
                double[] da = TbReflow.Lay(tb, pw, ph).DrawingArea;
                // A template area of 10 or less in either direction is not used, because the 4mm
                // clearance on each side would leave 2mm or less.
                if (da != null && da.Length >= 4 && da[2] > 10 && da[3] > 10)
                {
                    const double clear = 4;                      // mm off the line
                    ax = da[0] + clear; ay = da[1] + clear;
                    aw = da[2] - 2 * clear; ah = da[3] - 2 * clear;
                }
            }
            catch (Exception ex)
            { Fault.Note("FurnitureBoard — the drawing area was not read; the paper inside its margin", ex); }
        }

        // ---------------------------------------------------------------- pages

        // The first 'Furniture Board' (n) free of the drawing's layout names.
        private static string FreeName(LayoutManager lm, string want)
        {
            if (!lm.LayoutExists(want)) return want;
            // After (99) a short random suffix is used, so a name is always returned, though it is
            // not checked against existing layouts.
            for (int n = 2; n < 100; n++)
            { string c = want + " (" + n + ")"; if (!lm.LayoutExists(c)) return c; }
            return want + " " + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        // A fresh drawing's default layout ships with a viewport over its paper —
        // left, it would print behind the drawing area. The board prints the table
        // and the title block only.
        private static void ClearViewports(Transaction tr, Layout lay)
        {
            try
            {
                ObjectIdCollection vps = lay.GetViewports();
                if (vps == null) return;
                // Index 0 is skipped, because erasing the paper space viewport would break the
                // layout.
                for (int i = 1; i < vps.Count; i++)       // 0 is the paper space viewport
                {
                    var vp = tr.GetObject(vps[i], OpenMode.ForWrite) as Viewport;
                    if (vp != null && !vp.IsErased) vp.Erase();
                }
            }
            catch (Exception ex) { Fault.Note("FurnitureBoard — a default viewport was left", ex); }
        }

        private static void Say(Document doc, string s)
        {
            // Write failures are swallowed, since a message that cannot be shown must never stop a
            // command.
            try { if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n"); }
            catch { }
        }

        // ------------------------------------------------------------------ PDF

        // One file name per publish (the date stamp).
        public static string PdfName(string projectWord, DateTime when)
            => ProjectHomes.FileName(
                string.IsNullOrEmpty(projectWord) ? "Project" : projectWord,
                "Furniture Board", when, ".pdf");

        // Why the board cannot be sent as a PDF yet — named, with what to do.
        // Pure: null when it can be sent.
        public static string PdfRefusal(int pages, bool onDisk, bool modified)
        {
            // The checks run in order: no board, then not saved, then unsaved changes, so the
            // first missing step is the one named.
            if (pages == 0)
                return "this drawing has no Furniture Board yet — LSBOARD (Tables ▸ Furniture Board) makes it";
            if (!onDisk)
                return "the drawing is not saved yet — PUBLISH prints the saved file: save it, then send the board again";
            if (modified)
                return "the drawing has changes not saved — PUBLISH prints the saved file: save it (QSAVE), then send the board again";
            return null;
        }

        // Publishes every board page of the drawing in front into one PDF on
        // Exports ▸ Schedules, and says when PUBLISH is done.
        public static string Pdf(Project p)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            var pages = FindHere(doc);
            bool onDisk = false, modified = false;
            // PUBLISH reads the file on disk, so an unsaved drawing, or one whose name has no
            // file, is refused before anything is queued.
            try { onDisk = System.IO.File.Exists(doc.Name ?? ""); }
            catch { onDisk = false; }
            try { modified = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("DBMOD")) != 0; }
            catch { modified = false; }
            string refused = PdfRefusal(pages.Count, onDisk, modified);
            if (refused != null)
            {
                string say = "LSBOARDPDF: " + refused + ".";
                Say(doc, say);
                return say;
            }
            string file = null;
            try { file = System.IO.Path.Combine(ExportFolder.Shelf("Schedules"),
                                                PdfName(ProjectHomes.Word(p), DateTime.Now)); }
            catch (Exception ex) { Fault.Note("FurnitureBoard.Pdf — the file's name", ex); }
            var pg = pages.Select(x => new IssuePdf.Page { Path = doc.Name, Layout = x.Layout,
                                                           Title = Title(x.No, pages.Count) }).ToList();
            // The time is taken before Publish so that WhenFinished compares against a moment
            // before the job started.
            DateTime before = DateTime.UtcNow;
            string err = file == null ? "the project's Exports folder could not be named"
                                      : IssuePublish.Publish(pg, file);
            if (err == null)
            {
                string name = System.IO.Path.GetFileName(file);
                IssuePublish.WhenFinished(file, pg.Count, before, (finished, how) =>
                {
                    // The callback can run after the user has switched drawings, so it speaks to
                    // whichever document is in front and falls back to this one.
                    Say(Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument ?? doc,
                        finished ? "LSBOARDPDF: " + name + " finished (" + how + ") on Exports ▸ Schedules."
                                 : "LSBOARDPDF: " + name + " was not made (" + how + "). Send the board again.");
                });
            }
            string say2 = err == null
                ? "LSBOARDPDF: " + Title(1, 1) + " · " + pg.Count + " page" + (pg.Count == 1 ? "" : "s")
                  + " through AutoCAD's PUBLISH → " + System.IO.Path.GetFileName(file) + " on Exports ▸ Schedules"
                  + " — PUBLISH says when it is done."
                : "LSBOARDPDF: the board's PDF was not published: " + err + ".";
            Say(doc, say2);
            return say2;
        }
    }
}
