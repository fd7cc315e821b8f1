using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using MDoc = Autodesk.AutoCAD.ApplicationServices.Document;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The Office block's health rows for Manage: sheets whose block is out of date, text that
    /// does not fit, drawings still waiting on Write Them, the Shared Frame's rows, and layouts
    /// of the open drawing that lack the block or have it off its frame.
    /// </summary>
    public static class OfficeBlockHealth
    {
        /// <summary>Cached "now" signatures per sheet id, with the UTC time they were taken.</summary>
        private static readonly Dictionary<string, KeyValuePair<DateTime, string>> _now =
            new Dictionary<string, KeyValuePair<DateTime, string>>(StringComparer.Ordinal);

        /// <summary>The last rows read from the open drawing's layouts, keyed on the document name.</summary>
        private static readonly Dictionary<string, List<Problem>> _putOn =
            new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The sheet paths the last check found out of date, plus every drawing Write Them is
        /// still waiting on, without duplicates.
        /// </summary>
        public static List<string> StaleAndWaiting()
        {
            // A copy of the last check's stale list, so callers cannot change the cached one.
            List<string> all = new List<string>(_stalePaths);
            foreach (string path in OfficeBlockWriteThem.Waiting())
            {
                // Waiting paths are compared case-insensitively, so the same drawing spelled in
                // different case is listed once.
                if (!all.Contains(path, StringComparer.OrdinalIgnoreCase)) all.Add(path);
            }
            return all;
        }

        /// <summary>
        /// Forgets <paramref name="sheetId"/>'s cached reading so the next check re-reads it.
        /// </summary>
        public static void Forget(string sheetId)
        {
            if (sheetId == null) return;
            // Locked because the cache is also written from NowSig.
            lock (_now) _now.Remove(sheetId);
        }

        /// <summary>Adds the Office's rows to the job's check list: text that doesn't fit, stale
        /// sheets, sheets waiting on Write Them, the Shared Frame's rows and the open drawing's
        /// layouts.  Swallowed: health is best-effort.</summary>
        public static void Problems(Project p, ProblemList list)
        {
            if (p == null || list == null) return;
            TbTemplate t = null;
            // With no template, or no taught boxes, there is nothing to compare, so no rows are
            // added at all.
            try { t = TbStore.Current(); }
            catch { }
            if (t == null || t.Teach == null || t.Teach.Boxes.Count == 0) return;
            List<ProjectSheet> sheets;
            // With no readable register there are no rows, including the Shared Frame and layout
            // rows.
            try { sheets = Db.GetSheets(p.Id) ?? new List<ProjectSheet>(); }
            catch { return; }
            List<ProjectSheetSig> sigs = new List<ProjectSheetSig>();
            List<string> missing = new List<string>();
            foreach (ProjectSheet s in sheets)
            {
                if (s == null || string.IsNullOrEmpty(s.Id)) continue;
                string sheet = Called(s);
                try
                {
                    List<string[]> words = TbWrite.NoFitRead(Db.GetSetting("pj_tb_nofit_" + s.Id));
                    Problem fit = TbWriteHealth.FitRow(sheet, s.Id, s.Path, words);
                    if (fit != null) list.Add(fit);
                    string kept, saved;
                    TbWrite.SigRead(Db.GetSetting("pj_tb_wsig_" + s.Id), out kept, out saved);
                    // SigRead's outputs are used without a null check, so an unwritten sheet is
                    // expected to come back with an empty kept signature.
                    if (kept.Length == 0) continue;   // this sheet was never written: nothing to be stale
                    ProjectSheetSig sig = new ProjectSheetSig { Id = s.Id, Name = sheet, Path = s.Path ?? "", Kept = kept };
                    // A missing file is reported by name in the stale row, not as a stale sheet.
                    sig.Missing = string.IsNullOrEmpty(s.Path) || !System.IO.File.Exists(s.Path);
                    if (sig.Missing) { missing.Add(sheet); continue; }
                    sig.Open = DrawingFactsReader.OpenDocFor(s.Path) != null;
                    // Only a sheet whose drawing is not open gets a fresh signature.
                    if (!sig.Open) sig.Now = NowSig(p, t, s, saved);
                    sigs.Add(sig);
                }
                catch (Exception ex) { Fault.Note("OfficeBlockHealth — sheet " + sheet, ex); }
            }
            // Every drawing Write Them could not get yet.
            HashSet<string> waiting = new HashSet<string>(OfficeBlockWriteThem.Waiting(), StringComparer.OrdinalIgnoreCase);
            // The waiting row is built before the stale filter so a path can never appear in both
            // rows.
            Problem waitRow = TbWriteHealth.WaitRow(waiting.Select(x => System.IO.Path.GetFileNameWithoutExtension(x)).ToList(),
                                                    waiting.ToList());
            if (waitRow != null) list.Add(waitRow);
            // A sheet Write Them is already waiting on is left to the waiting row above.
            List<ProjectSheetSig> stale = TbWriteHealth.Stale(sigs).Where(x => !waiting.Contains(x.Path)).ToList();
            // Replaced wholesale on every check, never appended, so Write Them only ever sees the
            // latest reading. Sheets Write Them already waits on are left out, and paths are
            // de-duplicated case-insensitively.
            _stalePaths = stale.Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Problem staleRow = TbWriteHealth.StaleRow(stale.Select(x => x.Name).ToList(), _stalePaths, missing);
            if (staleRow != null) list.Add(staleRow);
            // Frame rows are only added while the frame is shared.
            if (TbFrame.Shared()) FrameRows(p, t, list);
            PutOn(p, t, list);
        }

        /// <summary>The Shared Frame's rows: its text that doesn't fit, and the frame write that
        /// is still waiting.</summary>
        private static void FrameRows(Project p, TbTemplate t, ProblemList list)
        {
            try
            {
                string real = TitleFrame.FilePath(p, t.Teach);
                // When the frame file isn't located, the name it would be written under is shown
                // instead.
                string file = real == null ? TbFrame.FileName(p.Code, t.Teach) : System.IO.Path.GetFileName(real);
                List<string[]> words = TbWrite.NoFitRead(Db.GetSetting("pj_tb_nofit_frame"));
                Problem open = TbWriteHealth.FitRow("The Shared Frame", "frame", real, words);
                if (open != null) list.Add(open);
                string wait = Db.GetSetting("pj_tb_frame_wait");
                Problem pin = TbFrame.WaitRow(wait, file);
                if (pin != null) list.Add(pin);
            }
            catch (Exception ex) { Fault.Note("OfficeBlockHealth.FrameRows", ex); }
        }

        /// <summary>The sheet's called name — number and title — for a row and the note against it,
        /// falling back to the title alone or the layout when a sheet isn't numbered.</summary>
        private static string Called(ProjectSheet s)
        {
            string number = (s.Number ?? "").Trim(), title = (s.Title ?? "").Trim();
            // "12" plus "Planting" gives "12 Planting"; an unnumbered sheet gives "Planting", then
            // the layout name, then "a sheet".
            return number.Length > 0 ? number + (title.Length > 0 ? " " + title : "") : title.Length > 0 ? title : s.Layout ?? "a sheet";
        }

        /// <summary>The signature a sheet's Write would produce right now, cached per sheet id for
        /// 20 seconds so a repeated check does not plan the sheet again.</summary>
        private static string NowSig(Project p, TbTemplate t, ProjectSheet sheet, string keptScale)
        {
            lock (_now)
            {
                KeyValuePair<DateTime, string> hit;
                if (_now.TryGetValue(sheet.Id, out hit))
                {
                    // A cached reading younger than 20 seconds is reused. A reading taken at
                    // 10:00:00 serves checks until 10:00:19.999, and the next check after that
                    // plans the sheet again.
                    if ((DateTime.UtcNow - hit.Key).TotalSeconds < 20) return hit.Value;
                }
            }
            // A failed plan caches the empty signature for the same 20 seconds, so a broken sheet
            // is not re-planned on every check.
            string sig = "";
            // The plan runs outside the lock so a slow plan does not block Forget or another
            // sheet's lookup. Two checks racing on one sheet may both plan it, and the last write
            // wins.
            try { sig = TbWrite.Plan(TbFrame.ForSheets(t.Teach), TbContext.For(p, sheet, keptScale), null, null, null, null).Sig; }
            catch (Exception ex) { Fault.Note("OfficeBlockHealth.NowSig", ex); }
            lock (_now) _now[sheet.Id] = new KeyValuePair<DateTime, string>(DateTime.UtcNow, sig);
            return sig;
        }

        /// <summary>
        /// Reads the open drawing's paper-space layouts that the register knows as sheets and
        /// reports those that carry no Office block and those whose block is off its frame.  While
        /// a redo is under way the rows from the last reading are used instead.
        /// </summary>
        private static void PutOn(Project p, TbTemplate t, ProblemList list)
        {
            MDoc doc;
            try { doc = AcApp.DocumentManager.MdiActiveDocument; }
            catch { return; }
            if (doc == null) return;
            List<Problem> rows = null;
            // Layouts are not read during a redo. The rows last stored for this document name are
            // replayed, and nothing is added if this document was never read.
            if (RedoGuard.Holds())
            {
                lock (_putOn) _putOn.TryGetValue(doc.Name, out rows);
                if (rows != null) { foreach (Problem r in rows) list.Add(r); }
                return;
            }
            try
            {
                string mode;
                // Only a drawing stamped as this job's is read; any other open drawing adds no
                // layout rows.
                if (!ProjectStamp.ActiveDrawingIsJobs(out mode)) return;
                string open = DrawingPath.Saved(doc.Name);
                // An unsaved drawing has no path to match against the register, so it is skipped.
                if (open == null) return;
                List<string> bare = new List<string>();
                List<string> off = new List<string>();
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead))
                    {
                        Layout lay = tr.GetObject(e.Value, OpenMode.ForRead) as Layout;
                        if (lay == null || string.Equals(lay.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                        // Layouts the register does not know as sheets are ignored, even when they
                        // lack the block.
                        if (TbContext.SheetFor(p, open, lay.LayoutName) == null) continue;
                        // A layout that already carries the title block counts as fine, and the
                        // Office lookup is not run for it.
                        if (TbDwg.OnLayout(tr, lay).Count > 0) continue;   // the block is there
                        OfficeBlockWriter.Found f;
                        // An Office block was found but not as the title block, so it is only
                        // checked against its frame. The layout is not counted as bare.
                        if ((f = OfficeBlockWriter.Find(tr, lay, t.Teach)) != null)
                        {
                            if (TitleFrame.OffFrame(tr, f)) off.Add(lay.LayoutName);
                            continue;
                        }
                        bare.Add(lay.LayoutName);
                    }
                    // The transaction only reads; committing ends it without the cost of an abort.
                    tr.Commit();
                }
                rows = new List<Problem>();
                Problem r1 = TbWriteHealth.PutOnRow(System.IO.Path.GetFileNameWithoutExtension(open), open, bare, t.Teach.Paper);
                if (r1 != null) rows.Add(r1);
                Problem r2 = TbFrame.OffRow(System.IO.Path.GetFileNameWithoutExtension(open), open, off);
                if (r2 != null) rows.Add(r2);
                // Rows are stored even when empty so a later redo replays "no problems" rather
                // than nothing.
                lock (_putOn) _putOn[doc.Name] = rows;
            }
            catch (Exception ex) { Fault.Note("OfficeBlockHealth.PutOn", ex); }
            // When reading fails, rows stays null and nothing is added; the stored rows from an
            // earlier reading are kept but not used here.
            if (rows != null) { foreach (Problem r in rows) list.Add(r); }
        }

        /// <summary>Acts on one of the section's repair doors ("tbwrite:…"); returns true when the
        /// door belonged to it.</summary>
        public static bool Door(string door, SuitePalette view)
        {
            if (string.IsNullOrEmpty(door) || !door.StartsWith("tbwrite:", StringComparison.Ordinal)) return false;
            try
            {
                if (door == "tbwrite:writethem")
                {
                    // Copied before the deferred run because the next check replaces _stalePaths,
                    // and the command may run after that.
                    List<string> paths = new List<string>(_stalePaths);
                    // With nothing stale the door is still claimed, but no command is started.
                    if (paths.Count > 0)
                        ActCommands.Run("LSTBWRITETHEM", () => OfficeBlockWriteThem.Run(paths));
                    return true;
                }
                if (door.StartsWith("tbwrite:title:", StringComparison.Ordinal))
                {
                    if (view != null) view.ShowSheets();
                    return true;
                }
                if (door.StartsWith("tbwrite:smaller:", StringComparison.Ordinal))
                {
                    Smaller(door.Substring("tbwrite:smaller:".Length));
                    return true;
                }
                if (door.StartsWith("tbwrite:offframe:", StringComparison.Ordinal))
                {
                    ActCommands.Run("LSTBUPDATE", () => TitleBlockAct.Update(false, false));
                    return true;
                }
                if (door == "tbwrite:frame")
                {
                    TitleFrame.WriteNow();
                    return true;
                }
                if (door.StartsWith("tbwrite:puton:", StringComparison.Ordinal))
                {
                    ActCommands.Run("LSTBUPDATE", () => TitleBlockAct.PutOfficeOn());
                    return true;
                }
            }
            catch (Exception ex) { Fault.Note("OfficeBlockHealth.Door " + door, ex); }
            // Any "tbwrite:" door is claimed even when it is unrecognised or its action threw, so
            // no other section tries to handle it.
            return true;
        }

        /// <summary>
        /// "Make the Title Fit": every word box whose text did not fit on the sheet is set to step
        /// down past its width, the template is saved, and the open drawing is updated.
        /// </summary>
        private static void Smaller(string sheetId)
        {
            TbTemplate t = TbStore.Current();
            if (t == null || t.Teach == null) return;
            HashSet<string> offenders = new HashSet<string>(
                TbWrite.NoFitRead(Db.GetSetting("pj_tb_nofit_" + sheetId)).Select(x => x[0]), StringComparer.Ordinal);
            int changed = 0;
            foreach (TbTaught b in t.Teach.Boxes)
            {
                // Word boxes that didn't fit and don't already step down.
                if (!offenders.Contains(b.Name ?? "Box") || !b.IsWords || b.Sit.Past == "smaller") continue;
                b.Sit.Past = "smaller";
                changed++;
            }
            // When nothing changed, the template is not saved and the drawing is not updated.
            if (changed == 0)
            {
                Say("Make the Title Fit: the box already steps down to 1.8 mm — Shorter Title is the answer.");
                return;
            }
            // The save reports its failure as an error string; an empty or null string means it
            // was saved.
            string err = TbStore.Save(t, true);
            if (!string.IsNullOrEmpty(err))
            {
                Say("Make the Title Fit: not saved, " + err);
                return;
            }
            // Pluralises the count, so 1 gives "1 box" and 3 gives "3 boxes".
            Say("Make the Title Fit: " + changed.ToString() + " box" + (changed == 1 ? "" : "es")
                + " now step down past their width; the sheet follows.");
            // Update the open drawing when it carries a title block.
            try { if (TitleBlockAct.ActiveCarries() || OfficeInFront()) ActCommands.Run("LSTBUPDATE", () => TitleBlockAct.Update(false, false)); }
            catch { }
        }

        /// <summary>True when a paper-space layout of the open drawing carries the taught block,
        /// unless it is only an xref that is not the frame.  Swallowed: any failure says no.</summary>
        public static bool OfficeInFront()
        {
            try
            {
                MDoc doc = AcApp.DocumentManager.MdiActiveDocument;
                TbTemplate t = TbStore.Current();
                if (doc == null || t == null || t.Teach == null || t.Teach.Boxes.Count == 0) return false;
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    bool onSheet = false;
                    foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead))
                    {
                        Layout lay = tr.GetObject(e.Value, OpenMode.ForRead) as Layout;
                        if (lay == null || string.Equals(lay.LayoutName, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                        OfficeBlockWriter.Found f = OfficeBlockWriter.Find(tr, lay, t.Teach);
                        // An xref copy of the block counts only when it is the frame itself.
                        if (f == null || (f.Xref && !f.Frame)) continue;
                        onSheet = true;
                        break;
                    }
                    tr.Commit();
                    return onSheet;
                }
            }
            catch (Exception ex) { Fault.Note("OfficeBlockHealth.OfficeInFront", ex); return false; }
        }

        /// <summary>Says one quiet command-line note, swallowed.</summary>
        private static void Say(string s)
        {
            try
            {
                MDoc doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n");
            }
            catch { }
        }

        /// <summary>The sheet paths the last check found out of date — Write Them's list.</summary>
        private static List<string> _stalePaths = new List<string>();
    }
}
