/*
 * Runs the title block actions on the active AutoCAD drawing, and each public action first passes
 * the same Gate checks. Once those pass, the drawing work happens inside a lambda handed to
 * CommandBridge.RunInDocument, which supplies the document and a Transaction. Results reach the
 * user through Say, which also keeps the latest message in Last. Put writes the project template
 * on the current layout, and joins that layout to the set if the drawing is registered. Update
 * rewrites layouts that already carry the block or fills the taught office block, PutOfficeOn
 * places the office block where none exists, and ActiveCarries only reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Plan-side actions of the title block, each run in the document
    /// through the command bridge.
    /// </summary>
    public static class TitleBlockAct
    {
        /// <summary>
        /// Holds the text of the most recent Say call, even when no editor was there to print it.
        /// </summary>
        public static string Last { get; private set; }

        /// <summary>
        /// Reports one line to the command line with the brand prefix, for example
        /// "\n&lt;prefix&gt; no project is open…\n".
        /// </summary>
        private static void Say(Document doc, string s)
        {
            // Last is set before the write, so a caller can still read the message when doc is
            // null or the editor throws.
            Last = s;
            // An editor failure is swallowed so that reporting can never turn a finished action
            // into an exception.
            try { doc?.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n"); }
            catch { }
        }

        /// <summary>
        /// Common gate: a drawing open, a project open, the drawing the
        /// project's, and a title block template that checks out.
        /// </summary>
        private static string Gate(out Document doc, out Project p,
                                   out TbTemplate t)
        {
            // The checks run in order and return the first failure's text, or null when all pass.
            // Only a null result guarantees that doc, p and t are all set, and a failed check can
            // hand a null doc on to Say.
            doc = Application.DocumentManager.MdiActiveDocument;
            p = null;
            t = null;
            if (doc == null)
                return "open one of the project's drawings first.";
            p = Db.GetCurrentProject();
            if (p == null)
                return "no project is open — a title block is a project's.";
            string err;
            // The reason given by ActiveDrawingIsJobs is preferred, and the fixed sentence covers
            // a null one.
            if (!ProjectStamp.ActiveDrawingIsJobs(out err))
                return err ?? "the drawing in front is not this project's.";
            t = TbStore.Current();
            if (t == null)
                return "the project has no title block yet — make one in "
                     + "Sheets ▸ The Title Block (LSTITLEBLOCK).";
            // TbGrid.Check returns null for a writable template and otherwise a reason, which is
            // appended to the message.
            string why = TbGrid.Check(t);
            if (why != null) return "the title block cannot be written: " + why;
            return null;
        }

        /// <summary>Put the title block on the CURRENT layout of the active
        /// drawing, from the project's template. The layout becomes a
        /// sheet of the set once the drawing is saved and registered.</summary>
        public static int Put()
        {
            Document dwg; Project p; TbTemplate t;
            string why = Gate(out dwg, out p, out t);
            if (why != null) { Say(dwg, why); return -1; }

            // If reading the current layout throws, layout stays null and the Model/empty refusal
            // below handles it.
            string layout = null;
            try { layout = LayoutManager.Current.CurrentLayout; }
            catch { }
            if (string.IsNullOrEmpty(layout)
                || string.Equals(layout, "Model", StringComparison.OrdinalIgnoreCase))
            {
                Say(dwg, "go to a layout tab first — the title block goes on paper.");
                return -1;
            }

            // A null path means the drawing has no saved location, and every sheet lookup below is
            // skipped for it.
            string path = DrawingPath.Saved(dwg.Name);
            bool joined = false;
            ProjectSheet sheet = path == null ? null
                : TbContext.SheetFor(p, path, layout);
            // The set is joined only when all three hold: no sheet matches yet, the drawing is
            // saved, and the project lists it among its drawings.
            if (sheet == null && path != null && Registered(p, path))
            {
                // Known to the set but its layout not yet a sheet: join it.
                try
                {
                    // A count above zero counts as joined, and the sheet is looked up again so its
                    // number can be reported.
                    joined = SheetSet.JoinLayouts(
                        p, path, new[] { layout }, null, true) > 0;
                    sheet = TbContext.SheetFor(p, path, layout);
                }
                catch (System.Exception ex)
                {
                    // A join failure is noted but not reported, and the block is still written
                    // without a sheet.
                    Fault.Note("TitleBlockAct.Put — the layout did not join "
                             + "the set", ex);
                }
            }

            TitleBlockWriter.Done done = null;
            // An unsaved or unlisted layout still gets a ProjectSheet with an empty path or title,
            // so TbContext.For always has a sheet to read.
            ProjectSheet stand = sheet ?? new ProjectSheet
                { Path = path ?? "", Layout = layout, Title = "" };
            bool okW = CommandBridge.RunInDocument(
                new Action<Document, Transaction>((d, tr) =>
                {
                    // The layout is reopened by name inside the bridge's transaction, since the
                    // earlier name lookup held no object.
                    var l = (Layout)tr.GetObject(
                        LayoutManager.Current.GetLayoutId(layout),
                        OpenMode.ForRead);
                    double tw;
                    // ScaleOf gives the scale text and, through tw, the twist, and both go into
                    // the cell context.
                    string scale = TitleBlockWriter.ScaleOf(tr, d.Database,
                                                            l, out tw);
                    var ctx = TbContext.For(p, stand, scale);
                    ctx.Twist = tw;
                    // False here plays the role of Update's takeSource, so this write never takes
                    // the source.
                    done = TitleBlockWriter.Write(d, tr, l, t, ctx, false);
                }));
            // A true result with done still null is treated as a failure too, because the lambda
            // may not have reached Write.
            if (!okW || done == null)
            {
                Say(dwg, "the title block was not written (the command line "
                       + "said why).");
                return -1;
            }

            // Written 1 gives "1 cell written" and Written 3 gives "3 cells written".
            string first = "title block on " + layout + " (" + done.Paper + "): "
                         + done.Written + " cell" + (done.Written == 1 ? "" : "s")
                         + " written";
            if (done.Kept > 0)
                first += " · " + done.Kept + " typed by hand kept ("
                       + string.Join(", ", done.KeptTags) + ")";
            // Only one sheet note is added: joined, unsaved, or saved but not in the project's
            // Drawings.
            if (joined && sheet != null)
                first += " · joined the set as " + (string.IsNullOrEmpty(sheet.Number)
                    ? "a sheet" : sheet.Number);
            else if (sheet == null && path == null)
                first += " · save the drawing to make this layout a sheet of "
                       + "the set";
            else if (sheet == null)
                first += " · this drawing is not in the project's Drawings — "
                       + "add it to number this sheet";
            foreach (var n in done.Notes) first += " · " + n;
            Say(dwg, first + ".");
            // The value returned on success is the count of cells written, and every refusal gives
            // -1.
            return done.Written;
        }

        /// <summary>Write the project template onto every layout of the
        /// active drawing that already carries one (or onto the current
        /// layout only), and fill a taught office block on the others unless
        /// taking the source. Cells typed by hand survive.</summary>
        public static int Update(bool takeSource, bool onlyCurrent)
        {
            Document dwg; Project p; TbTemplate t;
            string why = Gate(out dwg, out p, out t);
            if (why != null) { Say(dwg, why); return -1; }

            string path = DrawingPath.Saved(dwg.Name);
            string current = null;
            try { current = LayoutManager.Current.CurrentLayout; }
            catch { }

            var results = new List<TitleBlockWriter.Done>();
            var office = new List<OfficeBlockWriter.Done>();
            // Taught means the template has an office block with at least one box, which lets
            // layouts without the project block be filled.
            bool taught = t.Teach != null && t.Teach.Boxes.Count > 0;
            int found = 0;
            // Forgetting the repathed frames starts a clean record that ReloadRepathed, passed to
            // the bridge, can act on.
            TitleFrame.ForgetRepathed();
            bool ok = CommandBridge.RunInDocument(
                new Action<Document, Transaction>((d, tr) =>
                {
                    var dict = (DBDictionary)tr.GetObject(
                        d.Database.LayoutDictionaryId, OpenMode.ForRead);
                    // Every layout in the drawing's layout dictionary is visited, and Model is
                    // skipped.
                    foreach (DBDictionaryEntry de in dict)
                    {
                        var l = tr.GetObject(de.Value, OpenMode.ForRead) as Layout;
                        if (l == null
                            || string.Equals(l.LayoutName, "Model",
                                             StringComparison.OrdinalIgnoreCase))
                            continue;
                        // If reading the current layout failed, current is null, so with
                        // onlyCurrent no layout matches and found stays 0.
                        if (onlyCurrent && !string.Equals(l.LayoutName, current,
                                StringComparison.OrdinalIgnoreCase))
                            continue;
                        bool carries = TbDwg.OnLayout(tr, l).Count > 0;
                        // A layout without the block gets the taught office
                        // block filled in, but not when taking the source.
                        if (!carries && (!taught || takeSource))
                            continue;

                        double tw;
                        string scale = TitleBlockWriter.ScaleOf(tr, d.Database,
                                                                l, out tw);
                        var sheet = path == null ? null
                            : TbContext.SheetFor(p, path, l.LayoutName);
                        var ctx = TbContext.For(p, sheet ?? new ProjectSheet
                            { Path = path ?? "", Layout = l.LayoutName }, scale);
                        ctx.Twist = tw;
                        // A carrying layout is rewritten with takeSource passed through, and any
                        // other layout goes to the office writer.
                        if (carries)
                        {
                            found++;
                            results.Add(TitleBlockWriter.Write(
                                d, tr, l, t, ctx, takeSource));
                        }
                        else
                        {
                            var dn = OfficeBlockWriter.Write(
                                d.Database, tr, l, t.Teach, ctx);
                            // Office writes count toward found only when the office block was
                            // actually found (NoBlock false).
                            if (!dn.NoBlock) { found++; office.Add(dn); }
                        }
                    }
                }), TitleFrame.ReloadRepathed);
            if (!ok)
            {
                Say(dwg, "the title blocks were not brought up to date (the "
                       + "command line said why).");
                return -1;
            }
            // Finding nothing gives 0 rather than -1: the action worked but had nothing to update.
            if (found == 0)
            {
                Say(dwg, (onlyCurrent ? "this layout carries" : "no layout of "
                       + "this drawing carries") + " no title block "
                       + "(Health ▸ Put the Office A0 On).");
                return 0;
            }
            int cellsW = 0, kept = 0;
            var keptTags = new List<string>();
            foreach (var dn in results)
            {
                cellsW += dn.Written; kept += dn.Kept;
                // Kept tags are prefixed with their layout, for example a tag on A-101 becomes
                // "A-101 TAG", so tags from several layouts stay apart.
                foreach (var tag in dn.KeptTags) keptTags.Add(dn.Layout + " " + tag);
            }
            // Office writes add their cells to the total, but their kept counts are not added in.
            foreach (var d in office) cellsW += d.Written;
            string msg = (takeSource ? "took the source on " : "brought up to date: ")
                       + found + " layout" + (found == 1 ? "" : "s") + " · "
                       + cellsW + " cell" + (cellsW == 1 ? "" : "s") + " written";
            if (kept > 0)
                msg += " · " + kept + " typed by hand kept (" + string.Join(", ", keptTags) + ")";
            foreach (var d in office) msg += " · " + OfficeBlockWriter.Words(d);
            Say(dwg, msg + ".");
            // The total from both writers is returned, for example 12 project cells plus 5 office
            // cells gives 17.
            return cellsW;
        }

        /// <summary>Put the office's own title block on every sheet layout
        /// of the active drawing that carries none, and fill its cells.</summary>
        public static int PutOfficeOn()
        {
            Document dwg; Project p; TbTemplate t;
            string why = Gate(out dwg, out p, out t);
            if (why != null) { Say(dwg, why); return -1; }
            // Without taught boxes the office block has no cells to fill, so the action refuses.
            if (t.Teach == null || t.Teach.Boxes.Count == 0)
            { Say(dwg, "teach the office block first (Sheets ▸ The Title Block)."); return -1; }
            string path = DrawingPath.Saved(dwg.Name);
            // Saving comes first because only a saved path can match a layout to a sheet of the
            // set.
            if (path == null)
            { Say(dwg, "save the drawing first: its layouts become sheets of "
                     + "the set once it is saved."); return -1; }

            var done = new List<string>();
            string refused = null;
            var words = new List<OfficeBlockWriter.Done>();
            bool ok = CommandBridge.RunInDocument(
                new Action<Document, Transaction>((d, tr) =>
                {
                    var dict = (DBDictionary)tr.GetObject(
                        d.Database.LayoutDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry de in dict)
                    {
                        var l = tr.GetObject(de.Value, OpenMode.ForRead) as Layout;
                        if (l == null || string.Equals(l.LayoutName, "Model",
                            StringComparison.OrdinalIgnoreCase)) continue;
                        var sheet = TbContext.SheetFor(p, path, l.LayoutName);
                        if (sheet == null) continue;               // a sheet of the set
                        // Layouts that already carry the project block or the office block are
                        // left untouched, so running this twice adds nothing.
                        if (TbDwg.OnLayout(tr, l).Count > 0) continue;
                        if (OfficeBlockWriter.Find(tr, l, t.Teach) != null) continue;
                        string why2 = OfficeBlockWriter.PutOn(d.Database, tr, l,
                                                              t.Teach, path);
                        // The first refusal ends the loop, so layouts visited after it are not
                        // tried and the reason is reported once.
                        if (why2 != null) { refused = why2; break; }
                        done.Add(l.LayoutName);
                        double tw;
                        var ctx = TbContext.For(p, sheet,
                            TitleBlockWriter.ScaleOf(tr, d.Database, l, out tw));
                        ctx.Twist = tw;
                        words.Add(OfficeBlockWriter.Write(
                            d.Database, tr, l, t.Teach, ctx));
                    }
                }));
            // A refusal before any layout succeeded counts as a failure and is reported ahead of
            // the bridge result.
            if (refused != null && done.Count == 0)
            { Say(dwg, "the office block was not put on: " + refused + "."); return -1; }
            if (!ok)
            { Say(dwg, "the office block was not put on (the command line said why)."); return -1; }
            // With no refusal and nothing done, every sheet layout was already covered.
            string msg = done.Count == 0 ? "every sheet here already wears the office block"
                       : "the office block on " + string.Join(", ", done.ToArray());
            foreach (var d in words) msg += " · " + OfficeBlockWriter.Words(d);
            if (refused != null) msg += " · the rest not: " + refused;
            Say(dwg, msg + ".");
            // Returns how many layouts got the office block, or -1 on refusal or bridge failure.
            return done.Count;
        }

        /// <summary>True when the active drawing is the project's and carries
        /// a title block on at least one layout. Read-only.</summary>
        public static bool ActiveCarries()
        {
            try
            {
                var dwg = Application.DocumentManager.MdiActiveDocument;
                if (dwg == null) return false;
                // A drawing that is not this project's is not read at all.
                string boundary;
                // The boundary message is not used; a drawing from outside the project just gives
                // false.
                if (!ProjectStamp.ActiveDrawingIsJobs(out boundary)) return false;
                // The read lock and transaction are opened only for looking, and unlike the other
                // loops, Model is checked too.
                using (UndoGroup.ReadLock(dwg))
                using (var tr = dwg.Database.TransactionManager.StartTransaction())
                {
                    bool any = false;
                    var dict = (DBDictionary)tr.GetObject(
                        dwg.Database.LayoutDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry de in dict)
                    {
                        var l = tr.GetObject(de.Value, OpenMode.ForRead) as Layout;
                        if (l != null && TbDwg.OnLayout(tr, l).Count > 0)
                        { any = true; break; }
                    }
                    // The commit only ends the read transaction, since nothing was opened for
                    // write.
                    tr.Commit();
                    return any;
                }
            }
            catch (System.Exception ex)
            { Fault.Note("TitleBlockAct.ActiveCarries", ex); return false; }
        }

        private static bool Registered(Project p, string path)
        {
            try
            {
                // A drawing counts as registered when any project drawing's path matches by
                // SamePath, with a null path compared as empty. Any exception gives false.
                foreach (var d in Db.GetProjectDrawings(p.Id))
                    if (d != null && DrawingFactsReader.SamePath(
                            d.Path ?? "", path))
                        return true;
            }
            catch { }
            return false;
        }
    }
}
