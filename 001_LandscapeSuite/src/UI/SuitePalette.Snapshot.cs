/*
 * Handles a change of the Project Unit and keeps save-time snapshots of project drawings in step
 * with their open AutoCAD databases. ApplyUnitChange sorts the project's drawings into
 * open-writable, closed and missing, asks before going on, takes an automatic snapshot, then
 * starts a batch over the writable open ones. HookSaveSnapshot attaches handlers to each live
 * database, keyed by its native pointer, and shares two pieces of state with the other methods.
 * _saveHooked maps that key to the document name it was hooked under, and _dirtyDbs holds the keys
 * of databases with unsaved edits. SaveComplete clears the dirty mark and posts SnapshotAfterSave,
 * RecordAtSave and the follow-ups to the Dispatcher, while RefreshSnapshotOnOpen and
 * DeferSnapshotToIdle move a snapshot to the next Idle through _snapDeferred and _openRefresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ClosedXML.Excel;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.IO;
using Autodesk.AutoCAD.Geometry;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using WpfCheck = System.Windows.Controls.CheckBox;
using WpfGroup = System.Windows.Controls.GroupBox;
using WpfPanel = System.Windows.Controls.Panel;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        // Every Project Unit change goes through here and warns you first: an open drawing is set
        // and counted in front of you (one undo each; you save it), a closed one is put aside and
        // tells you when you open it, and a missing one is noted. Returns false when you back out,
        // restoring the old unit setting.
        internal bool ApplyUnitChange(Project p, string prevU, string uv, Window owner, out string result)
        {
            // The out value is set first so that every early return leaves a defined result, and a
            // null previous unit is read as empty.
            result = "";
            prevU = prevU ?? "";
            // A null project or a null new unit returns false without touching the stored setting.
            if (p == null || uv == null) return false;
            // The comparison is ordinal and case-sensitive, so "m" to "M" still counts as a
            // change, while an identical value succeeds with nothing done.
            if (string.Equals(uv, prevU, StringComparison.Ordinal)) return true;
            var drawings = Db.GetProjectDrawings(p.Id);
            var openedNames = new List<string>();
            var closedNames = new List<string>();
            var missingNames = new List<string>();
            var snapshotPaths = new List<string>();
            // Drawings are de-duplicated by normalised path, ignoring case, and the raw path is
            // used when Normalize gives null. A drawing listed twice is therefore counted once,
            // under its first entry.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in drawings)
            {
                if (d == null || string.IsNullOrEmpty(d.Path)) continue;
                var nd = DrawingPath.Normalize(d.Path) ?? d.Path;
                if (!seen.Add(nd)) continue;
                // A drawing flagged missing, or one whose file is not on disk, only goes to the
                // missing list and is never opened or written.
                if (d.Missing || !File.Exists(d.Path)) { missingNames.Add(d.FileName); continue; }
                var open = DrawingFactsReader.OpenDocFor(d.Path);
                var ro = false;
                // If reading IsReadOnly throws, ro stays false and the open drawing is treated as
                // writable.
                if (open != null) { try { ro = open.IsReadOnly; } catch { } }
                // Only open, writable drawings reach snapshotPaths, which later decides the batch.
                // An open read-only drawing joins the closed list with a marker instead.
                if (open != null && !ro)
                {
                    openedNames.Add(d.FileName); snapshotPaths.Add(d.Path);
                }
                else closedNames.Add(d.FileName + (open != null ? " (open read-only)" : ""));
            }
            // prevName is only for display; an empty previous unit reads as "unset" in the dialog,
            // the log and the result.
            var prevName = prevU.Length > 0 ? prevU : "unset";
            // The question is asked only when the new unit is non-empty and the project has at
            // least one drawing. Clearing the unit, or a project with no drawings, goes on without
            // a dialog and without a snapshot.
            if (uv.Length > 0 && openedNames.Count + closedNames.Count + missingNames.Count > 0)
            {
                var go = false;
                try
                {
                    var ask = new AskWindow(owner, "Change the Project Unit",
                        "Nothing converts: the numbers stay, the unit they are read in changes.",
                        "Change to " + uv);
                    ask.Para("The project unit changes from *" + prevName + "* to *" + uv + "*.");
                    var grd = Hn.Table(ask, 96);
                    // The suffix is joined to the list branch only, because + binds tighter than
                    // ?:. With nothing open the cell reads just "none".
                    Hn.Row(ask, grd, "Open (" + openedNames.Count + ")",
                        openedNames.Count == 0 ? "none" : string.Join(", ", openedNames.ToArray())
                        + " — set in front of you, one undo each; you save them");
                    Hn.Row(ask, grd, "Closed (" + closedNames.Count + ")",
                        closedNames.Count == 0 ? "none" : string.Join(", ", closedNames.ToArray())
                        + " — never written; set when each is opened, Project Health lists them");
                    // The missing row is added only when something is missing, while the open and
                    // closed rows always appear.
                    if (missingNames.Count > 0)
                        Hn.Row(ask, grd, "Missing (" + missingNames.Count + ")",
                            string.Join(", ", missingNames.ToArray()) + " — not on disk; Project Health lists them");
                    grd.Margin = new Thickness(0, 8, 0, 0);
                    ask.Body.Children.Add(grd);
                    // With no owner the dialog is centred on screen and parented to the AutoCAD
                    // main window by handle. A failure there is ignored and the dialog still
                    // shows.
                    if (owner == null)
                    {
                        ask.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        try { new System.Windows.Interop.WindowInteropHelper(ask).Owner = AcApp.MainWindow.Handle; } catch { }
                    }
                    // ShowDialog returns bool?, so only an explicit true counts as going ahead;
                    // closing the window counts as backing out.
                    go = ask.ShowDialog() == true;
                }
                catch (Exception ex) { Fault.Note("ApplyUnitChange — the question did not open", ex); go = false; }
                if (!go)
                {
                    // Backing out writes prevU back to the "pj_unit" setting, so the project keeps
                    // its old unit, and returns false with a result naming it.
                    Db.SetSetting("pj_unit", prevU);
                    Log("project › the unit change was cancelled; nothing was rewritten.");
                    result = "the unit stays " + prevName;
                    return false;
                }
                // Every drawing that is not flagged missing and is not among the open, writable
                // paths goes to the automatic snapshot. The path test is a raw, case-insensitive
                // match against snapshotPaths.
                var drawn = new HashSet<string>(snapshotPaths, StringComparer.OrdinalIgnoreCase);
                var openPaths = new List<string>();
                foreach (var d in drawings)
                    if (d != null && !d.Missing && !string.IsNullOrEmpty(d.Path) && !drawn.Contains(d.Path))
                        openPaths.Add(d.Path);
                try
                {
                    string why;
                    // When no snapshot comes back, why may carry the reason. Only a non-null
                    // reason is logged.
                    var snap = SnapshotTake.Automatic(openPaths, "Changing the Unit to " + (uv.Length == 0 ? "None" : uv), out why);
                    if (snap != null)
                        Log("unit › a snapshot first: " + snap.Shown + " (" + snap.Items.Count + " drawing" + (snap.Items.Count == 1 ? "" : "s") + ")");
                    else if (why != null)
                        Log("unit › no snapshot was taken before the unit change — " + why);
                }
                catch (Exception ex) { Fault.Note("SuitePalette — no snapshot was taken before the unit change", ex); }
            }
            UnitsValue uvv;
            // If the unit is cleared or TryUnitValue cannot read it, snapshotPaths is emptied, so
            // no batch starts and no open drawing is written; the closed and missing counts are
            // still reported.
            if (uv.Length == 0 || !TryUnitValue(uv, out uvv)) snapshotPaths.Clear();
            // The live count is unbound and marked suspect, then recounted, the schedules
            // refreshed and the library reloaded. Each step is guarded on its own, so one failure
            // does not skip the rest.
            try { LiveCount.Rebind(null, null); } catch { }
            try { LiveCount.MarkSuspect(); } catch { }
            try { RunCount(false); RefreshSchedulesNow(); } catch { }
            try { ReloadLibrary(); } catch { }
            var batchStarted = false;
            try
            {
                // BeginBatch is only called when there are paths. Its return value alone decides
                // whether the result says the open drawings were set.
                batchStarted = snapshotPaths.Count > 0 && BeginBatch(snapshotPaths, "Unit change");
                // The note about closed drawings is logged whether or not a batch started.
                if (closedNames.Count > 0)
                    Log("unit › " + closedNames.Count + " closed drawing(s) not written — opened, each is fixed in front of you "
                        + "(Project Health: Open & Fix sets " + uv + " and re-measures its tag quantities, one undo).");
            }
            catch (Exception ex) { Fault.Note("unit change → the open drawings", ex); }
            // Example: from "mm" to "m" with a batch over 2 open drawings, 1 closed and none
            // missing, the result reads "unit mm → m · 2 open drawings set — save them, 1 set when
            // it opens — Project Health lists it".
            var tell = new List<string>();
            if (batchStarted) tell.Add(snapshotPaths.Count + " open drawing" + (snapshotPaths.Count == 1 ? "" : "s")
                + " set — save " + (snapshotPaths.Count == 1 ? "it" : "them"));
            if (closedNames.Count > 0) tell.Add(closedNames.Count + " set when " + (closedNames.Count == 1 ? "it opens" : "they open"));
            if (missingNames.Count > 0) tell.Add(missingNames.Count + " missing");
            result = "unit " + prevName + " → " + (uv.Length > 0 ? uv : "unset")
                     + (tell.Count > 0 ? " · " + string.Join(", ", tell.ToArray()) : "")
                     + (closedNames.Count + missingNames.Count > 0
                        ? " — Project Health lists " + (closedNames.Count + missingNames.Count == 1 ? "it" : "them") : "");
            // The method returns true once past the question, even when no batch started.
            try { PjOut.Text = result; } catch { }
            return true;
        }

        /// <summary>
        /// Errors from Fault.Act are swallowed, but Flash is not guarded, so an exception there
        /// reaches the caller.
        /// </summary>
        internal void Log(string message)
        {
            try { Fault.Act(message); } catch { }
            Flash(message);
        }

        // Opens the change history of the current project at the given revision.
        private void LogResponse(ProjectRevision rev)
        {
            // Nothing happens without a current project or a revision. AfterJobChanged is handed
            // to the history window as its callback, and an error opening it is only flashed.
            var proj = Db.GetCurrentProject();
            if (proj == null || rev == null) return;
            try { HistoryWindow.Open(proj, rev.Id, () => { AfterJobChanged(); }); }
            catch (Exception ex) { Flash(ex.Message); }
        }

        /// <summary>
        /// The native pointer of the database serves as its identity key. Zero stands for a null,
        /// disposed or unreadable database, and callers treat zero as no key.
        /// </summary>
        private static IntPtr KeyOf(AcDb.Database db)
        {
            try { return db == null || db.IsDisposed ? IntPtr.Zero : db.UnmanagedObject; } catch { return IntPtr.Zero; }
        }

        // The key the register's doors use: the drawing's normalised path.
        private static string BillKey(string path)
        {
            // Falls back to the raw path and then to an empty string, so the key is never null.
            return DrawingPath.Normalize(path) ?? path ?? "";
        }

        // Which open drawings carry edits nobody has kept: a database that ObjectAppended,
        // ObjectModified or ObjectErased reached, and whose SaveComplete has not yet cleared.
        private HashSet<string> DirtyOpenPaths()
        {
            // The set holds normalised saved paths, compared case-insensitively. A document for
            // which DrawingPath.Saved gives null is left out, as is one whose check throws.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Document doc in AcApp.DocumentManager)
                {
                    try
                    {
                        if (doc.Database == null || !_dirtyDbs.Contains(KeyOf(doc.Database))) continue;
                        var saved = DrawingPath.Saved(doc.Name);
                        if (saved != null) paths.Add(DrawingPath.Normalize(saved) ?? saved);
                    }
                    catch { }
                }
            }
            catch { }
            return paths;
        }

        // SaveComplete carries the path it wrote, so every save of a drawing on this
        // project's list takes its snapshot.
        private void HookSaveSnapshot(Document doc)
        {
            // The name is read before the key check so that a document whose Name throws is still
            // hooked under an empty name.
            var db = doc == null ? null : doc.Database;
            if (db == null) return;
            var key = KeyOf(db);
            string name;
            try { name = doc.Name ?? ""; } catch { name = ""; }
            // A null document or database, or a zero key, returns with no hooks attached.
            if (key == IntPtr.Zero) return;
            // The Database.UnmanagedObject of a closed drawing can come back at the address a
            // new one takes. Drop the entries whose database is gone or whose document is not
            // the one the key was made for, so the hooks here are made once per live database.
            try
            {
                // live maps each open database's key to its document's current name, and is built
                // fresh on every call.
                var live = new Dictionary<IntPtr, string>();
                foreach (Document d in AcApp.DocumentManager)
                {
                    try { var k = KeyOf(d.Database); if (k != IntPtr.Zero) live[k] = d.Name ?? ""; } catch { }
                }
                var stale = new List<IntPtr>();
                foreach (var e in _saveHooked)
                {
                    string nm;
                    // An entry is stale when its key is no longer live, or when the live document
                    // at that key has a different name. Its hook record and its dirty mark are
                    // both dropped.
                    if (!live.TryGetValue(e.Key, out nm) || !string.Equals(nm, e.Value, StringComparison.OrdinalIgnoreCase))
                        stale.Add(e.Key);
                }
                foreach (var k in stale) { _saveHooked.Remove(k); _dirtyDbs.Remove(k); }
            }
            catch { }
            string prior;
            // The same key under the same name returns here, so handlers attach once per key and
            // name. The same key under a new name is hooked again.
            if (_saveHooked.TryGetValue(key, out prior)
                && string.Equals(prior, name, StringComparison.OrdinalIgnoreCase)) return;
            _saveHooked[key] = name;
            // The active drawing with unsaved changes already counts as edited.
            try
            {
                // A non-zero DBMOD means the active drawing has unsaved changes. When that drawing
                // is this database (by SameDrawing.Is), it starts out dirty.
                if (AcApp.DocumentManager.MdiActiveDocument is Document act
                    && SameDrawing.Is(act.Database, db)
                    && Convert.ToInt32(AcApp.GetSystemVariable("DBMOD")) != 0)
                    _dirtyDbs.Add(key);
            }
            catch { }
            // While SuiteReading.Active is set, object events do not mark the database dirty. The
            // closures capture the key, not the document.
            ObjectEventHandler markDirty = (s, e) => { if (!SuiteReading.Active) _dirtyDbs.Add(key); };
            db.ObjectAppended += markDirty;
            db.ObjectModified += markDirty;
            db.ObjectErased += (s, e) => { if (!SuiteReading.Active) _dirtyDbs.Add(key); };
            // A drawing already open may carry facts older than today's judge; its snapshot is retaken.
            try { RefreshSnapshotOnOpen(doc, db); }
            catch (Exception ex) { Fault.Note("SuitePalette.RefreshSnapshotOnOpen", ex); }
            // hookedName is shared by both save handlers. It is updated on a first save or a swap,
            // so later saves compare against the newest path.
            var hookedName = name;
            db.BeginSave += (s, e) =>
            {
                try
                {
                    // The change number is recorded before the write under the file's key, falling
                    // back to hookedName when the event has no file name. Recovery copies record
                    // nothing.
                    var fileArg = (e != null ? e.FileName : null);
                    if (!IsAutosaveOrBak(fileArg))
                        ClosedRows.BeforeSave(FrontRows.KeyOf(fileArg ?? hookedName), DrawingChange.Of(db));
                }
                catch { }
            };
            db.SaveComplete += (s, e) =>
            {
                string path = null;
                try { path = (e != null ? e.FileName : null); } catch { }
                // Autosave and backup writes return before anything else, leaving the dirty mark
                // in place.
                if (IsAutosaveOrBak(path)) return;
                // On "first" and "swap" the hooked name and _saveHooked take the new path. The
                // follow-up work is posted through the Dispatcher instead of running inside the
                // save event.
                var fresh = DrawingPath.SaveKind(hookedName, path);
                if (fresh == "first")
                {
                    hookedName = path; _saveHooked[key] = path;
                    try { Dispatcher.BeginInvoke(new Action(delegate { try { RefreshWrongJobLock(); ProjectItemsRefresh(); } catch { } })); } catch { }
                }
                if (fresh == "swap")
                {
                    var fromPath = hookedName; hookedName = path; _saveHooked[key] = path;
                    var toPath = path;
                    try { Dispatcher.BeginInvoke(new Action(delegate { AfterFileSwap(fromPath, toPath); })); } catch { }
                }
                // An export returns before the dirty mark is cleared, so the drawing's own file
                // still counts as unsaved and no snapshot is taken.
                if (DrawingPath.IsExportFormat(path)) return;
                _dirtyDbs.Remove(key);
                // An empty path from the event falls back to the document's name.
                if (string.IsNullOrEmpty(path)) { try { path = doc.Name; } catch { } }
                var captured = path;
                var changeAfter = 0L;
                // The change number after the write is read now, before the posted work runs, so
                // edits made in between do not shift it; it is zero if the read fails.
                try { changeAfter = DrawingChange.Of(db); } catch { changeAfter = 0L; }
                try
                {
                    // The posted order is snapshot, row record, write-back pulse, then tag health.
                    // SnapshotAfterSave catches its own errors and each later step is guarded on
                    // its own.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        using (var saveWatch = Perf.Watch("snapshot after save"))
                        {
                            SnapshotAfterSave(doc, db, captured);
                        }
                        // The rows of the drawing as it was written.
                        try { RecordAtSave(captured, changeAfter); } catch (Exception rx) { Fault.Note("SuitePalette — the last-save record", rx); }
                        // A write-back that held back for this save now lands on this saved fact.
                        try { WorkCopyPulse.AfterDrawingSave(); } catch (Exception pulseEx) { Fault.Note("SuitePalette — the write-back after a save", pulseEx); }
                        try { TagHealthForceOnIdle(); } catch { }
                    }));
                }
                catch { }
            };
        }

        // A drawing saved under this project records its rows with the change number read
        // when the save began (or, failing that, the one after the write) and the change
        // number after the write.
        private void RecordAtSave(string path, long changeAfter)
        {
            // Needs a path, a current project, and a path that is one of the project's drawings.
            if (string.IsNullOrEmpty(path)) return;
            var proj = Db.GetCurrentProject();
            if (proj == null || !IsProjectDrawing(path)) return;
            // Example: if BeginSave recorded 41 and the write leaves 42, the rows are saved as
            // (41, 42). With nothing recorded (0), both numbers are 42.
            var changeBefore = ClosedRows.ChangeAtBeginSave(FrontRows.KeyOf(path));
            if (ClosedRows.Saved(proj.Id, path,
                    changeBefore != 0 ? changeBefore : changeAfter, changeAfter, DateTime.Now))
                Fault.Act("health › " + System.IO.Path.GetFileName(path) + "'s rows recorded at its save");
        }

        /// <summary>
        /// same is true when the new path matches one of the current project's drawings; the log
        /// line and the follow-ups branch on it.
        /// </summary>
        private void AfterFileSwap(string from, string to)
        {
            try
            {
                var cur = Db.GetCurrentProject();
                var same = false;
                if (cur != null)
                    foreach (var pd in Db.GetProjectDrawings(cur.Id))
                        if (pd != null && DrawingPath.Same(pd.Path, to)) { same = true; break; }
                Log("file › " + DrawingPath.SwapLine(from, to, same));
                // A save-as to a file that is not on the project is noted as a move, and the
                // copy is recognised.
                if (!same)
                {
                    // A save-as that leaves the project is recorded as a move, and the active
                    // drawing is recognised again.
                    DrawingMoves.SawSaveAs(from, to);
                    try { RecogniseActive(); } catch (Exception ix) { Fault.Note("AfterFileSwap — the copy's id", ix); }
                }
                // The lock is refreshed before LockedHere is read below, so the warning reflects
                // the new file.
                RefreshWrongJobLock();
                try { ProjectItemsRefresh(); } catch { }
                if (cur != null) { try { RefreshNeeds(cur); } catch { } try { LoadHealth(); } catch { } }
                // The warning is modal, and the target is marked as warned only after it closes.
                if (cur != null && !same && DrawingLock.LockedHere())
                    System.Windows.MessageBox.Show(
                        DrawingLock.Why + "\n\nNothing here is counted, stamped or watched; every "
                        + "door that touches the drawing refuses until you are back on one of the "
                        + "project's drawings.",
                        Brand.Product + " — the file changed under you",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                if (cur != null && !same && DrawingLock.LockedHere()) DrawingLock.MarkWarned(to);
            }
            catch (Exception ex) { Fault.Note("SuitePalette.AfterFileSwap", ex); }
        }

        private static bool IsAutosaveOrBak(string path)
        {
            // Recovery copies here cover autosave and backup files alike, as
            // SafeDwg.IsRecoveryCopy decides.
            return SafeDwg.IsRecoveryCopy(path);
        }

        // Retake the snapshot of a project drawing just opened when today's judge has not
        // settled it, or when the scan on record no longer matches the file on disk.
        private void RefreshSnapshotOnOpen(Document doc, AcDb.Database db)
        {
            // Any missing piece returns quietly, and a name that is not a rooted path is skipped.
            if (doc == null || db == null) return;
            var proj = Db.GetCurrentProject();
            if (proj == null) return;
            string path = null;
            try { path = doc.Name; } catch { return; }
            if (string.IsNullOrEmpty(path) || !System.IO.Path.IsPathRooted(path)) return;
            if (IsAutosaveOrBak(path)) return;
            var registered = false;
            foreach (var pd in Db.GetProjectDrawings(proj.Id))
                if (DrawingPath.Same(pd.Path, path)) { registered = true; break; }
            if (!registered) return;
            // Unsaved edits cannot be re-read from disk.
            if (_dirtyDbs.Contains(KeyOf(db))) return;
            // Even when today's judge has settled the file, the stored scan must be Ok and match
            // the file's UTC write time in ticks, as a string, and its length. A rewrite outside
            // AutoCAD changes the ticks and forces a retake. If the check throws, no retake is
            // made.
            var needsSnap = !DrawingScanner.JudgedNow(path);
            if (!needsSnap)
            {
                try
                {
                    var fi = new System.IO.FileInfo(path);
                    DrawingScanInfo info = null;
                    foreach (var i in Db.GetDrawingScans())
                        if (string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)) { info = i; break; }
                    needsSnap = !(info != null && info.Ok
                        && info.Mtime == fi.LastWriteTimeUtc.Ticks.ToString()
                        && info.Size == fi.Length);
                }
                catch { needsSnap = false; }
            }
            if (!needsSnap) return;
            // _openRefresh marks this as an open-time retake, which DeferSnapshotToIdle drops if
            // edits arrive first.
            _openRefresh.Add(path);
            DeferSnapshotToIdle(doc, db, path);
            Log("register › " + System.IO.Path.GetFileName(path) + " — its snapshot is retaken by today's judge.");
        }

        // Runs SnapshotAfterSave once on the next idle, one hook per path. An opened drawing
        // that gained unsaved edits before then is left alone.
        private void DeferSnapshotToIdle(Document owner, AcDb.Database db, string path)
        {
            // Only one deferred snapshot is pending per path, and later calls for the same path
            // return at once.
            if (_snapDeferred.Contains(path)) return;
            _snapDeferred.Add(path);
            EventHandler h = null;
            // The handler removes itself from Idle first, so it runs exactly once.
            h = (s, e) =>
            {
                try { AcApp.Idle -= h; } catch { }
                _snapDeferred.Remove(path);
                // Only an open-time retake is cancelled by edits; a deferral that came from a save
                // runs regardless.
                if (_openRefresh.Contains(path) && _dirtyDbs.Contains(KeyOf(db))) { _openRefresh.Remove(path); return; }
                SnapshotAfterSave(owner, db, path);
                // If SnapshotAfterSave deferred again because a command was still running, the
                // path is pending once more, so its open-time mark is kept for the next Idle.
                if (!_snapDeferred.Contains(path)) _openRefresh.Remove(path);
            };
            // If hooking Idle fails, the pending mark is removed so a later call can try again.
            try { AcApp.Idle += h; }
            catch { _snapDeferred.Remove(path); }
        }

        // Saving a drawing records what it holds now. A drawing that isn't on the active
        // project is left alone. A save whose command is still running when this fires
        // defers the scan to the next idle.
        private void SnapshotAfterSave(Document owner, AcDb.Database db, string path)
        {
            // The whole body sits in one try, so any failure is noted instead of escaping into a
            // Dispatcher or Idle callback.
            try
            {
            if (string.IsNullOrEmpty(path)) return;
            // With no document given, the open document whose database is the saved one
            // stands in.
            if (owner == null)
                try
                {
                    Document resolved = null;
                    foreach (Document d in AcApp.DocumentManager)
                        if (SameDrawing.Is(d.Database, db)) { resolved = d; break; }
                    owner = resolved;
                }
                catch { }
            // A document that cannot be found, or is already disposed, ends the snapshot silently.
            var gone = owner == null;
            if (!gone) { try { gone = owner.IsDisposed; } catch { gone = true; } }
            if (gone) return;
            // ReadOnlyGate can refuse this document, and then nothing is recorded.
            if (!ReadOnlyGate.MayRecordFacts(owner, "its counts, layers and save-time facts")) return;
            var proj = Db.GetCurrentProject();
            if (proj == null) return;
            var registered = false;
            foreach (var pd in Db.GetProjectDrawings(proj.Id))
                if (DrawingPath.Same(pd.Path, path)) { registered = true; break; }
            if (!registered) return;
            // Only the unit is recorded here.
            try { ThumbnailService.RecordDwgUnit(path, BlockHarvester.UnitsShort(db.Insunits)); } catch { }
            // The drawing's declared scale.
            try { Ink.RecordScale(path, db); } catch { }
            if (owner == null)
                try { foreach (Document d in AcApp.DocumentManager) if (SameDrawing.Is(d.Database, db)) { owner = d; break; } }
                catch { }
            if (owner == null) { Fault.Note("SuitePalette.SnapshotAfterSave — no document for the saved database", new InvalidOperationException("snapshot skipped: " + path)); return; }
            // A document closed in the meantime is skipped.
            var ownerDisposed = false;
            try { ownerDisposed = owner.IsDisposed; }
            catch { ownerDisposed = true; }
            if (ownerDisposed) return;
            string inProgress = null;
            // Commands that Quiescence.Ours accepts are treated as no command, so they do not
            // cause a deferral.
            try { inProgress = owner.CommandInProgress; if (Quiescence.Ours(inProgress)) inProgress = null; } catch { }
            if (!string.IsNullOrEmpty(inProgress))
            {
                DeferSnapshotToIdle(owner, db, path);
                return;
            }
            // The read lock is held across the scan and all the recordings below, and released as
            // the using block ends.
            using (var read = UndoGroup.ReadLock(owner))
            {
                DrawingScanner.SnapshotOpenDoc(path, db, CountBlocks(), CountCats());
                // The save also keeps the band patterns the drawing wears now; what left the
                // project file is reported.
                try
                {
                    // RecordPatternUse returns the patterns that left the project file, and only a
                    // non-empty list is logged.
                    var dropped = Db.RecordPatternUse(path, DwgPatterns.OfDatabase(db));
                    if (dropped.Count > 0)
                        Log("patterns › " + dropped.Count + " band pattern(s) no drawing wears any "
                            + "more left the project file.");
                }
                catch (Exception patternEx) { Fault.Note("SuitePalette.SnapshotAfterSave — the drawing's patterns were not recorded", patternEx); }
                // The drawing's bad hatches.
                try { CountEngine.RecordBadHatches(path, db); } catch { }
                // The sheets' current look.
                try { Drawing.CutLookReader.RecordAtSave(path, db); }
                catch (Exception lkEx) { Fault.Note("SuitePalette.SnapshotAfterSave — the sheets' looks were not kept", lkEx); }
            }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.SnapshotAfterSave - the saved drawing's snapshot", ex); }
        }

        /// <summary>
        /// The flag picks the sheets window over the drawings window.
        /// </summary>
        private void OpenDrawingsWindow(bool openSheetsTab)
        {
            // Both windows need a project to open.
            var cur = Db.GetCurrentProject();
            if (cur == null) { Flash("no project selected."); return; }
            if (openSheetsTab) { ShowSheets(); return; }
            ShowDrawings();
        }

        // The bill of everything the project holds — its registered drawings, or the open
        // drawing when none are registered.
        private void PjBoq_Click(object sender, RoutedEventArgs e)
        {
            // Without a project only the status line changes.
            var proj = Db.GetCurrentProject();
            if (proj == null) { PjOut.Text = "no project selected."; return; }
            try
            {
                var n = Db.GetProjectDrawings(proj.Id).Count;
                PjOut.Text = n > 0 ? "reading " + n + " registered drawing(s) for the bill…"
                            : "counting the open drawing for the bill…";
            } catch { }
            // Let the status text land before the bill holds the thread.
            Dispatcher.BeginInvoke(new Action(delegate { PjBoqOpen(proj); }),
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs on the Dispatcher at Background priority, after the status text set by PjBoq_Click.
        /// </summary>
        private void PjBoqOpen(Project proj)
        {
            try
            {
                List<CountRow> rows;
                var drawings = Db.GetProjectDrawings(proj.Id);
                // With no registered drawings, a count is run first when _lastCount is null or
                // empty, and those rows are used for the bill.
                if (drawings.Count == 0)
                {
                    // No drawings registered on this project — the open drawing's count stands in.
                    if (_lastCount == null || _lastCount.Count == 0) RunCount(false);
                    rows = _lastCount;
                    PjOut.Text = "BOQ from the open drawing — no drawings registered.";
                }
                else
                {
                    DrawingScanner.RescanResult bill;
                    using (var watch = Perf.Watch("boq project scan")) {
                        // Each registered drawing's totals come from ProjectTotals. The watch
                        // records the drawing count, and the scan's notes are logged one by one.
                        rows = DrawingScanner.ProjectTotals(proj.Id, CountBlocks(), CountCats(), out bill, false);
                        watch.Items = drawings.Count; }
                    PjOut.Text = "BOQ over " + drawings.Count + " registered drawing(s) — " + bill.Summary();
                    foreach (var line in bill.Notes) Log("watch › " + line);
                }
                ShowBoq(proj, rows);
            }
            catch (Exception ex) { PjOut.Text = ex.Message; }
        }

        /// <summary>
        /// True only when the active document has a saved path that matches a registered drawing;
        /// any exception gives false.
        /// </summary>
        private static bool ActiveDrawingRegistered(Project p)
        {
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                var active = DrawingPath.Saved(doc.Name);
                if (active == null) return false; // unsaved → nothing to associate
                foreach (var d in Db.GetProjectDrawings(p.Id))
                    if (!string.IsNullOrEmpty(d.Path) && DrawingPath.Same(d.Path, active)) return true;
            }
            catch { }
            return false;
        }
    }
}
