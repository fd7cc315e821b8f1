/*
 * Reads placed schedule tables in AutoCAD drawings, keeps them current, exports them and reports
 * them for the suite's palette. TablesOnSettle scans the active drawing and compares each placed
 * table with the sheet and project count rows. It stores the result per drawing in _tblFind, marks
 * the tables, and hands changed tables with no hand edits to TablesUpdate. TablesTrail holds that
 * read back with a restartable timer while the drawing is busy. TablesUpdate makes the board
 * first, sends the rest to one TablePlacer.Update, and TablesAfter rereads on the dispatcher.
 * TablesExport and TablesCopy build sheets from a draft, and TablesProblems turns stale findings
 * into one problem per drawing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Data;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsSystem;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using static LandscapeSuite.Core.ScheduleBuilder;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// How a cell of a placed table is read — on the drawn board a
        /// cell is first mapped to its scope and block in the sheet;
        /// every other mode reads the cell as it stands.
        /// </summary>
        static Func<int, int, string> CellsOf(
            TablePlacer.Read r, LandscapeSuite.Core.Tables.TableSpec spec,
            LandscapeSuite.Core.Tables.TableSheet fresh)
        {
            // Anything but a Board spec with a fresh sheet reads straight through, so row 3,
            // column 2 is read as cell (3, 2) of the placed table.
            if (spec == null
                || spec.As != LandscapeSuite.Core.Tables.TableAs.Board
                || fresh == null)
                return (row, col) => TablePlacer.CellOf(r, row, col);
            // The grid is built once here and captured by the lambda, so every cell lookup reuses
            // it instead of rebuilding it from the sheet.
            LandscapeSuite.Core.Tables.TableBoard.Grid g =
                LandscapeSuite.Core.Tables.TableBoard.GridFor(fresh, 0, 0);
            List<LandscapeSuite.Core.Tables.SheetCol> cols = fresh.Cols;
            return (row, col) =>
            {
                int scope, block;
                // A board position that BoardCell cannot map yields null instead of a cell. A
                // mapped one is read at its (scope, block) pair, not at the row and column asked
                // for.
                if (!LandscapeSuite.Core.Tables.TableBoard.BoardCell(
                        g, cols, row, col, out scope, out block))
                    return null;
                return TablePlacer.CellOf(r, scope, block);
            };
        }

        /// <summary>The 10-character stamp as it is written, for the record.</summary>
        static string WhenOf(string at)
        {
            // A null or empty stamp gives "" and never reaches Iso.Short.
            if (string.IsNullOrEmpty(at)) return "";
            // Only the first 10 characters go on, so a 19-character stamp is cut to 10 and a
            // 7-character one is passed whole.
            return Iso.Short(at.Length >= 10 ? at.Substring(0, 10) : at);
        }

        /// <summary>
        /// Builds a schedule from the cached count rows only to read its sections. Project scope
        /// reads _tblProject, every other scope reads _tblSheet, and the last Build argument is
        /// true just for non-project scopes.
        /// </summary>
        internal List<KeyValuePair<string, string>> TablesSections(
            ScheduleType t, LandscapeSuite.Core.Tables.TableScope scope)
        {
            try
            {
                List<CountRow> rows = scope == LandscapeSuite.Core.Tables.TableScope.Project
                    ? _tblProject : _tblSheet;
                Schedule s = ScheduleBuilder.Build(
                    t, rows ?? new List<CountRow>(), CountBlocks(), CountCats(),
                    null, false, scope != LandscapeSuite.Core.Tables.TableScope.Project);
                // A copy is returned, so the caller can reorder it without touching the schedule's
                // own list. A null schedule or null sections give an empty list.
                return s != null && s.Sections != null
                    ? new List<KeyValuePair<string, string>>(s.Sections)
                    : new List<KeyValuePair<string, string>>();
            }
            catch (System.Exception e)
            {
                Fault.Note("SuitePalette.TablesSections", e);
                // Any failure is noted and the caller gets an empty list rather than an exception.
                return new List<KeyValuePair<string, string>>();
            }
        }

        internal void TablesSetSectionOrder(ScheduleType t, List<string> order)
        {
            try
            {
                // The setting key depends on the type and on whether it groups by application
                // without being hard-like, so two types can share or split a stored order.
                string key = ScheduleBuilder.SectionOrderKey(
                    t, ScheduleBuilder.GroupsByApplication(t) && !ScheduleBuilder.IsHardLike(t));
                // A null order clears the stored order to an empty string instead of merging.
                if (order == null) Db.SetSetting(key, "");
                else
                {
                    string cur = Db.GetSetting(key) ?? "";
                    string[] have = cur.Split(new[] { '\u0001' },
                        StringSplitOptions.RemoveEmptyEntries);
                    // The new order is merged into what is stored, not written over it, and is
                    // saved with the same separator.
                    Db.SetSetting(key, string.Join(
                        "\u0001", CodeRules.MergeSectionOrder(have, order).ToArray()));
                }
                // Schedules are refreshed after both clearing and merging, so the new order shows
                // at once.
                RefreshSchedulesNow();
            }
            catch (System.Exception e)
            {
                Fault.Note("SuitePalette.TablesSetSectionOrder", e);
            }
        }

        internal void TablesUpdate(List<LandscapeSuite.Core.Tables.PlacedTable> list,
                                   string path, bool auto)
        {
            // Nothing is queued for a null or empty list.
            if (list == null || list.Count == 0) return;
            // A Table laid on the drawn Schedule board is told what the
            // schedule reads — so the board is made first, and the rows
            // that asked then read the drawing as it now is.
            Action work = () =>
            {
            // Rows are reread before any spec is built, so the board and the tables see the
            // drawing as it is now.
            TablesReadRows(true);
            List<LandscapeSuite.Core.Tables.PlacedTable> rest;
            // BoardOf takes out the board spec, and rest holds every other table. The board is
            // made first because tables laid on it read what it shows.
            LandscapeSuite.Core.Tables.TableSpec bd = BoardOf(list, out rest);
            if (bd != null)
            {
                BoardMakeNow(bd);
                list = rest;
                // When the board was the only table, the work ends here without calling
                // TablePlacer.Update or TablesAfter.
                if (list.Count == 0) return;
            }
            List<TablePlacer.UpdateItem> ups =
                new List<TablePlacer.UpdateItem>();
            foreach (LandscapeSuite.Core.Tables.PlacedTable pt in list)
            {
                LandscapeSuite.Core.Tables.TableSpec s = pt.Spec();
                // Each item carries the table's handle, its spec and a freshly built sheet to
                // draw.
                ups.Add(new TablePlacer.UpdateItem { Handle = pt.Handle, Spec = s,
                    Sheet = TablesSheet(s, true) });
            }
            TablePlacer.Outcome o = TablePlacer.Update(ups);
            // Only automatic runs that finished are recorded. Each table is paired by index with
            // o.Handles, and the loop stops at the shorter of the two lists.
            if (auto && o.Done)
            {
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                for (int i = 0; i < list.Count && i < o.Handles.Count; i++)
                    Core.AutoFix.Record("tables",
                        doc != null ? doc.Name : path,
                        list[i].Title + " updated — " + list[i].Diff.Words(),
                        new[] { o.Handles[i] });
            }
            // The false argument marks this as an update, so TablesAfter logs "updated" and calls
            // StripAfter.
            TablesAfter(o, false);
            };
            // Without a path the work runs as a command in the active drawing; with one,
            // RunWhenActive runs it in that drawing.
            if (string.IsNullOrEmpty(path)) Core.ActCommands.Run("LSTABLEUPDATE", work);
            else RunWhenActive(path, "Update", "LSTABLEUPDATE", work);
        }

        void TablesAfter(TablePlacer.Outcome o, bool insert)
        {
            // Posted to the dispatcher, so the reread happens after the current work instead of
            // inside it.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    TablesReadRows(true);
                    Document doc = AcApp.DocumentManager.MdiActiveDocument;
                    // The placed tables are rescanned against the cached rows, so findings and
                    // marks follow what the update just drew.
                    List<LandscapeSuite.Core.Tables.PlacedTable> pl =
                        TablesPlaced(doc, _tblSheet, _tblProject);
                    RecordTableFindings(doc, pl);
                    TablesMarks(doc, pl);
                    // An outcome that is neither done nor cancelled, or a null one, logs nothing,
                    // though findings and marks are still refreshed.
                    if (o != null && o.Done)
                        Log((insert ? "tables › inserted "
                                    : "tables › updated ")
                            + string.Join(", ", o.Names.ToArray())
                            + " · " + o.Space + " · one undo.");
                    else if (o != null && o.Cancelled)
                        Log("tables › cancelled at point " + o.At
                        + " of " + o.Of + " — nothing was drawn.");
                    Project pr = Db.GetCurrentProject();
                    if (pr != null) RefreshNeeds(pr);
                    if (_health != null) LoadHealth();
                    // Only updates call StripAfter; inserts skip it.
                    if (!insert) StripAfter(o);
                }
                catch (System.Exception e) { Fault.Note("SuitePalette.TablesAfter", e); }
            }), System.Array.Empty<object>());
        }

        internal string[] TablesExport(LandscapeSuite.Core.Tables.TablesDraft d,
                                       LandscapeSuite.Core.Tables.TableSpec only = null)
        {
            // Returns [tone, lead, rest] for display, or null when the draft sends no schedule
            // out.
            List<ScheduleType> types = d.Going();
            if (types.Count == 0) return null;
            string dir = d.ExportDir;
            // A blank export folder falls back to the Schedules shelf.
            if (string.IsNullOrWhiteSpace(dir))
                dir = ExportFolder.Shelf("Schedules");
            List<LandscapeSuite.Core.Tables.TableSheet> sheets;
            List<string> empty;
            string tail;
            // If the folder cannot be created, the method stops before any sheet is built.
            try { Directory.CreateDirectory(dir); }
            catch (System.Exception e)
            {
                ReportExportError(e);
                return new[] { "", "Not exported", " — the folder " + dir + " cannot be written" };
            }
            sheets = new List<LandscapeSuite.Core.Tables.TableSheet>();
            empty = new List<string>();
            foreach (ScheduleType t in types)
            {
                LandscapeSuite.Core.Tables.TableSheet s =
                    TablesSheet(SpecOut(d, t, only), d.Out == LandscapeSuite.Core.Tables.WayOut.Excel);
                // Schedules with no data rows are named in empty and left out of the export.
                if (s.DataRows == 0) { empty.Add(LandscapeSuite.Core.Tables.TableRules.Name(t)); continue; }
                sheets.Add(s);
            }
            // With every schedule empty nothing is written. Two empty ones give "A, B have no rows
            // on this sheet", or "in this project" at project scope.
            if (sheets.Count == 0)
                return new[] { "warn", "Nothing to export",
                    " — " + string.Join(", ", empty.ToArray())
                    + (empty.Count == 1 ? " has" : " have") + " no rows "
                    + (d.Scope == LandscapeSuite.Core.Tables.TableScope.Project ? "in this project" : "on this sheet") };
            // The names of skipped schedules go on the end of every success message.
            tail = empty.Count > 0
                ? " · " + string.Join(", ", empty.ToArray()) + " had no rows" : "";
            try
            {
                if (d.Out == LandscapeSuite.Core.Tables.WayOut.Excel)
                {
                    string fname = (d.FileName ?? "").Trim();
                    // A blank name, or one equal to the default built from d.Counted, is renewed
                    // with the current time. A name typed in by hand is kept.
                    if (fname.Length == 0 ||
                        fname == LandscapeSuite.Core.Tables.TableRules.WorkbookName(d.FileWord, d.Counted))
                        fname = LandscapeSuite.Core.Tables.TableRules.WorkbookName(d.FileWord, DateTime.Now);
                    // Each character not allowed in a file name becomes '-'.
                    foreach (char c in Path.GetInvalidFileNameChars())
                        fname = fname.Replace(c, '-');
                    // ".xlsx" is added unless the name already ends with it, in any case.
                    if (!fname.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) fname += ".xlsx";
                    string xfile = Path.Combine(dir, fname);
                    // An existing workbook is replaced only if the user agrees. Declining returns
                    // an "idle" result and writes nothing.
                    if (File.Exists(xfile) && !Ask.Act(Resources, "Export to Excel",
                        "Replace " + fname + " in Exports?",
                        "A workbook of that name is already there.",
                        "Replace It", "Keep the One There",
                        "The one there now is lost."))
                        return new[] { "idle", "Not exported", " — " + fname + " was left as it was" };
                    string second = LandscapeSuite.Core.Tables.TableRules.ExcelSecondLine(d.Scope,
                        d.Drawing, d.ProjectDrawings, _tblCounted, d.ProjectName, d.ProjectCode);
                    ScheduleExport.ToXlsx(sheets, xfile, second);
                    // Any failure to open the workbook is swallowed, so the export still reports
                    // success.
                    if (d.OpenAfter)
                        try { System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(xfile) { UseShellExecute = true }); }
                        catch { }
                    Log("tables › " + sheets.Count + " sheet(s) → " + xfile + tail);
                    return new[] { "", "Exported " + sheets.Count + " sheet" + (sheets.Count > 1 ? "s" : ""),
                        " to " + fname + " · pictures in cells · a Total row per unit"
                        + (d.OpenAfter ? " · opening it" : " · saved in Exports") + tail };
                }
                // CSV output: each sheet gets its own name, built with its own DateTime.Now call.
                // names[i] stays paired with sheets[i] for the writes below.
                var names = new List<string>();
                var reuse = new List<string>();
                foreach (LandscapeSuite.Core.Tables.TableSheet s in sheets)
                {
                    string nm = LandscapeSuite.Core.Tables.TableRules.CsvName(d.FileWord, s.Type, DateTime.Now);
                    names.Add(nm);
                    if (File.Exists(Path.Combine(dir, nm))) reuse.Add(nm);
                }
                // A single prompt covers every CSV that already exists. Declining returns "idle"
                // before any file is written.
                if (reuse.Count > 0 && !Ask.Act(Resources, "Save CSV Files",
                    "Replace " + (reuse.Count == 1 ? reuse[0] : reuse.Count + " files") + " in Exports?",
                    string.Join("\n", reuse.ToArray())
                    + "\n\n" + (reuse.Count == 1 ? "is" : "are") + " already in Exports.",
                    "Replace " + (reuse.Count == 1 ? "It" : "Them"), "Keep the Ones There",
                    "The " + (reuse.Count == 1 ? "one" : "ones") + " there now " + (reuse.Count == 1 ? "is" : "are") + " lost."))
                    return new[] { "idle", "Not saved", " — the files in Exports were left as they were" };
                for (int i = 0; i < sheets.Count; i++)
                    ScheduleExport.ToCsv(sheets[i], Path.Combine(dir, names[i]));
                Log("tables › " + names.Count + " CSV file(s) → " + dir + tail);
                return new[] { "", "Saved " + names.Count + " file" + (names.Count > 1 ? "s" : ""),
                    " in Exports: " + string.Join(", ", names.ToArray()) + tail };
            }
            catch (System.Exception e) { ReportExportError(e); Fault.Note("SuitePalette.TablesExport", e); return new[] { "bad", "Not exported", " — " + e.Message }; }
        }

        /// <summary>The chosen schedules onto the clipboard, as text.
        /// Gives back [tone, lead, rest] to show.</summary>
        internal string[] TablesCopy(LandscapeSuite.Core.Tables.TablesDraft d,
                                     LandscapeSuite.Core.Tables.TableSpec only = null)
        {
            try
            {
                // Returns [tone, lead, rest] for display. No chosen schedule gives a "warn"
                // result, and the clipboard is left as it was.
                List<ScheduleType> types = d.Going();
                if (types.Count == 0)
                    return new[] { "warn", "Nothing copied",
                        " — no schedule goes out; ＋ one first" };
                var parts = new List<string>();
                int rows = 0;
                foreach (ScheduleType t in types)
                {
                    LandscapeSuite.Core.Tables.TableSheet s =
                        TablesSheet(SpecOut(d, t, only), false);
                    // Null sheets are skipped and add nothing to the table or row counts.
                    if (s == null) continue;
                    parts.Add(s.TabText());
                    rows += s.DataRows;
                }
                // Tables are separated by one blank line (two CRLFs) in a single clipboard text.
                Clipboard.SetText(string.Join("\r\n\r\n", parts.ToArray()));
                return new[] { "", "Copied " + parts.Count + (parts.Count == 1 ? " table" : " tables"),
                    " — " + rows + " rows with their columns, as text. Paste into "
                    + "Excel, Word or an email." };
            }
            catch (System.Exception e)
            {
                Fault.Note("SuitePalette.TablesCopy", e);
                return new[] { "bad", "Not copied", " — " + e.Message };
            }
        }

        /// <summary>The whole project's Exports folder — one folder the
        /// schedules sit in beside everything else the project sends out.</summary>
        string TablesPickFolder(string now)
        {
            try
            {
                // Returns the Schedules shelf inside the chosen folder, or null on cancel or
                // failure.
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dlg.Description = "The project's Exports folder — schedules, the BOQ, the Issue records and the handover each go in their own folder inside it.";
                    // The dialog opens at the saved export folder when it exists, otherwise at the
                    // passed-in path, otherwise at the dialog's default.
                    string cur = ExportFolder.Path();
                    if (!string.IsNullOrEmpty(cur) && Directory.Exists(cur))
                        dlg.SelectedPath = cur;
                    else if (!string.IsNullOrEmpty(now) && Directory.Exists(now))
                        dlg.SelectedPath = now;
                    // Cancelling returns null and leaves the saved export folder unchanged.
                    if (dlg.ShowDialog(new AcadOwner()) != System.Windows.Forms.DialogResult.OK)
                        return null;
                    // The chosen folder becomes the project's export folder before its Schedules
                    // shelf is returned.
                    ExportFolder.Set(dlg.SelectedPath);
                    return ProjectHomes.Shelf(dlg.SelectedPath, "Schedules");
                }
            }
            catch (System.Exception e)
            {
                Fault.Note("SuitePalette.TablesPickFolder", e);
                return null;
            }
        }

        /// <summary>
        /// Stores the placed tables for this drawing and returns true when the set of changed
        /// tables differs from the last record.
        /// </summary>
        bool RecordTableFindings(Document doc,
                                 List<LandscapeSuite.Core.Tables.PlacedTable> placed)
        {
            // Without a document nothing is recorded and false is returned.
            if (doc == null) return false;
            string key = doc.Name ?? "";
            // The signature covers only tables with changes, as handle:diff words:hand-edit count
            // joined by "|". With no changed tables it is "".
            string sig = string.Join("|", placed.Where(p => p.Changes > 0).Select(p =>
                p.Handle + ":" + p.Diff.Words() + ":" + p.Hand.Count).ToArray());
            // A drawing with no earlier record always counts as moved.
            TableFindings was; bool moved = !_tblFind.TryGetValue(key, out was) || was.Sig != sig;
            // The record is replaced even when the signature matches, so AsOf always moves
            // forward.
            _tblFind[key] = new TableFindings { All = placed, AsOf = DateTime.Now, Sig = sig };
            return moved;
        }

        void TablesForgetFindings()
        {
            // Clearing _tblAutoTried lets every change be updated automatically once more.
            _tblFind.Clear();
            _tblAutoTried.Clear();
            try
            {
                // Failures while resetting the stale lights and the ribbon count are swallowed.
                LandscapeSuite.Drawing.Lights.TablesStale(null, null);
                RibbonTab.SetStaleTables(0);
            }
            catch { }
        }

        internal void TablesForce()
        {
            // MinValue makes the quiet-window check in TablesOnSettle pass, so the read runs even
            // right after the last one.
            _tblAt = DateTime.MinValue;
            TablesOnSettle();
        }

        /// <summary>
        /// Reads the placed tables in the active drawing and remembers
        /// which have gone out of date, so the read happens exactly
        /// when the drawing is current. Tables that have changed and
        /// carry no hand edits are updated automatically, each change
        /// once, unless the suite is set to ask first.
        /// </summary>
        void TablesOnSettle()
        {
            try
            {
                // Nothing is read while no project is current.
                Project pr = Db.GetCurrentProject();
                if (pr == null) return;
                // Held while a channel is busy or a run is on — the
                // trail reads it again once things have settled.
                if (Core.Quiescence.Busy()
                    || Core.Quiescence.SuiteRunOn()
                    || Core.RedoGuard.Holds())
                { TablesTrail(); return; }
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                string doc2 = doc.Name ?? "";
                string job;
                // A drawing that is not the job's loses its findings and all of its marks.
                if (!ProjectStamp.ActiveDrawingIsJobs(out job))
                { _tblFind.Remove(doc2); TablesMarks(doc,
                      new List<LandscapeSuite.Core.Tables.PlacedTable>()); return; }
                // The same drawing (any case) read less than HeldQuietSeconds ago is deferred to
                // the trail and not rescanned.
                if (string.Equals(doc2, _tblDoc, StringComparison.OrdinalIgnoreCase)
                    && (DateTime.Now - _tblAt).TotalSeconds < HeldQuietSeconds) { TablesTrail(); return; }
                // The time and drawing are stamped before the scan, so calls arriving during the
                // quiet window are deferred.
                _tblAt = DateTime.Now; _tblDoc = doc2;
                List<TablePlacer.Read> rd = TablePlacer.Scan(doc);
                if (rd.Count == 0)
                {
                    // Whether stale tables were known is taken before the record is reset, since
                    // the reset empties it.
                    bool was = _tblFind.ContainsKey(doc2) && _tblFind[doc2].Stale.Count > 0;
                    _tblFind[doc2] = new TableFindings { AsOf = DateTime.Now };
                    // Only when one was noticed is the needs count
                    // recounted, not on every read.
                    if (was) { Project p = Db.GetCurrentProject();
                        if (p != null) RefreshNeeds(p);
                        if (_health != null) HealthAfterIdle(); }
                    // No placed tables in this drawing any more —
                    // any mark still standing is of one that was
                    // erased, so it is cleared like the rest.
                    TablesMarks(doc, new List<LandscapeSuite.Core.Tables.PlacedTable>());
                    return;
                }
                // Sheet rows fall back from SheetRowsHere to LiveCount.Rows to an empty list.
                List<CountRow> sheet = SheetRowsHere() ?? LiveCount.Rows()
                    ?? new List<CountRow>();
                List<CountRow> proj;
                // If project rows cannot be read they become empty, so tables of sheet scope are
                // still read.
                try { proj = SchedRows() ?? new List<CountRow>(); }
                catch { proj = new List<CountRow>(); }
                // The rows are passed as closures returning the lists already read.
                List<LandscapeSuite.Core.Tables.PlacedTable> placed =
                    TablesPlaced(doc, rd, () => sheet, () => proj);
                bool moved_find = RecordTableFindings(doc, placed);
                TablesMarks(doc, placed);
                // Automatic updates run only when the suite does not ask first, the drawing is not
                // locked here, and the read-only gate allows writing.
                if (!Core.AutoFix.Asks("tables") && !DrawingLock.LockedHere()
                    && Core.ReadOnlyGate.MayWriteFront("Tables Follow the Schedule"))
                {
                    List<LandscapeSuite.Core.Tables.PlacedTable> go =
                        new List<LandscapeSuite.Core.Tables.PlacedTable>();
                    foreach (var pt in placed)
                    {
                        // Unchanged tables, and tables with any hand-edited cell, are left for the
                        // user.
                        if (pt.Changes == 0 || pt.Hand.Count > 0) continue;
                        // The key joins drawing, handle and the full diff. HashSet.Add is true
                        // only the first time, so each distinct change is tried once, and a new
                        // diff on the same table is tried again.
                        string key = doc2 + "|" + pt.Handle + "|" + pt.Diff.Words()
                            + "|" + string.Join(";", pt.Diff.Lines.ToArray());
                        if (_tblAutoTried.Add(key)) go.Add(pt);
                    }
                    if (go.Count > 0)
                        TablesUpdate(go, null, true);
                }
                // Needs and health are recounted only when the findings moved, not on every read.
                if (moved_find) { Project p = Db.GetCurrentProject();
                        if (p != null) RefreshNeeds(p);
                        if (_health != null) HealthAfterIdle(); }
            }
            catch (System.Exception e) { Fault.Note("SuitePalette.TablesOnSettle", e); }
        }

        /// <summary>
        /// The follow-up read for a change this drawing cannot be
        /// read over yet. The trail is measured from the LAST event,
        /// so it reads only once the drawing has settled, and each
        /// event defers it — a command that keeps changing the drawing
        /// is read when it finishes, not while it is underway.
        /// </summary>
        void TablesTrail()
        {
            try
            {
                // The timer is made once. Its tick stops it first, so one start gives one read,
                // run inside AutomaticActs.
                if (_tblTrail == null)
                {
                    _tblTrail = new DispatcherTimer
                    { Interval = TimeSpan.FromSeconds(1.6) };
                    _tblTrail.Tick += (a, b) =>
                    {
                        _tblTrail.Stop();
                        using (Core.ActCommands.AutomaticActs()) TablesOnSettle();
                    };
                }
                // Stopping before starting restarts the 1.6-second wait, so each call pushes the
                // read later.
                _tblTrail.Stop();
                _tblTrail.Start();
            }
            catch { }
        }

        /// <summary>
        /// A placed table that has gone out of date with its schedule,
        /// one problem per drawing. An open drawing offers Update for
        /// each table and Update All; a drawing not open offers to
        /// open it.
        /// </summary>
        void TablesProblems(ProblemList list, Project p)
        {
            foreach (var kv in _tblFind)
            {
                // Drawings with no stale table raise no problem.
                List<LandscapeSuite.Core.Tables.PlacedTable> stale = kv.Value.Stale;
                if (stale.Count == 0) continue;
                string path = kv.Key;
                // Only a drawing that is open can be updated. A closed one gets an Open action and
                // keeps the time of its last read.
                bool canFix = IsOpenPath(path);
                string name = System.IO.Path.GetFileName(path);
                string key = "tables:" + path;
                // A muted drawing is skipped by its "tables:"+path key.
                if (list.Muted(key)) continue;
                var pb = new LandscapeSuite.Core.Problem
                {
                    Producer = "tables", Key = key, Family = "tables",
                    Sev = Severity.Decide,
                    Rank = 10 + LandscapeSuite.Core.DeltaFamily.Rank("tables"),
                    Icon = "▦",
                    Subject = "Out-of-Date Tables · " + stale.Count,
                    What = string.Join("; ",
                        stale.Select(s => Core.Tables.TableRules.HealthLine(s.Type, s.As, s.Space, s.Diff.RowsChanged, s.Diff.Quantities, s.Diff.Columns || s.Diff.Headings)).ToArray()),
                    Text = "Out-of-Date Tables · " + stale.Count + " — " + name + ": "
                        + string.Join("; ", stale.Select(s => Core.Tables.TableRules.HealthLine(s.Type, s.As, s.Space, s.Diff.RowsChanged, s.Diff.Quantities, s.Diff.Columns || s.Diff.Headings)).ToArray()),
                    Path = path,
                    Locates = canFix ? Locates.File : Locates.Nowhere,
                    AsOf = canFix ? default(DateTime) : kv.Value.AsOf,
                    Consequence = "Update keeps each table's layer, space, place, scope, columns and look, asks first about cells changed by hand, and is one undo.",
                    Lines = stale.Select(s => new LandscapeSuite.Core.ProblemLine
                    {
                        Text = Core.Tables.TableRules.HealthLine(s.Type, s.As, s.Space, s.Diff.RowsChanged, s.Diff.Quantities, s.Diff.Columns || s.Diff.Headings),
                        Detail = string.Join(" · ", s.Diff.Lines.Take(6).ToArray())
                            + (s.Diff.Lines.Count > 6 ? " · …" : "")
                            + (s.Hand.Count > 0 ? "  —  " + s.Hand.Count + (s.Hand.Count == 1 ? " cell" : " cells")
                            + " changed by hand: " + LandscapeSuite.Core.Tables.HandEdits.Say(s.Hand) : ""),
                        Word = canFix ? "Update" : null,
                        Door = canFix ? "tblupd:" + path + "|" + s.Handle : null,
                        Tip = "LSTABLEUPDATE — this table rebuilt where it is, as it is; one undo.",
                    }).ToList(),
                };
                // Open drawings get Update All through a "tblall:" door, and closed ones get Open
                // through a "watch:" door.
                if (canFix) { pb.Fix = "Update All"; pb.FixDoor = "tblall:" + path; }
                else { pb.Go = "Open ▸"; pb.Door = "watch:" + path; }
                list.Add(pb);
            }
        }

    }
}
