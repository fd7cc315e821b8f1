using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Kerbs;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Switch projects, and say so. Every step is timed: the register is pointed at the
        /// new project, the old project's cards close, caches are forgotten, the library
        /// reloads and the schedules are queued. The command line names the switch.
        /// </summary>
        private void SwitchProjectTimed(string id, string code)
        {
            try
            {
                using (SwitchLog.Time("Db.SetCurrentProject")) Db.SetCurrentProject(id);
                // The switch goes on only when the register really took the new id; when it did
                // not, no card closes, no cache is dropped and no switch is logged, so the palette
                // stays on the old project as a whole.
                if (!BecameCurrent(id)) return;
                using (SwitchLog.Time("the recent projects list")) NoteRecentProject(id);
                using (SwitchLog.Time("the old project's cards closed")) CloseJobCards("the project switched");
                using (SwitchLog.Time("the project's caches forgotten (palette)")) InvalidateJobCaches();
                using (SwitchLog.Time("the project button")) RefreshProjectPill(false);
                using (SwitchLog.Time("the library reloaded (ReloadLibrary)")) ReloadLibrary();
                using (SwitchLog.Time("the schedules queued for Idle (RefreshSchedulesNow after the switch)")) QueueSchedulesAfterSwitch();
                // A failure after the project changed is swallowed, so the switch still logs and
                // the open drawing's tags are still healed.
                using (SwitchLog.Time("after the project changed (AfterJobChanged, the findings queued for Idle)")) try { AfterJobChangedSoon(id); } catch { }
                Log("project › switched to " + code + ".");
                using (SwitchLog.Time("the open drawing's tags healed (TagAutoRefreshOnActivate)")) try
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc != null && doc.Database != null) TagAutoRefreshOnActivate(doc.Database, doc.Name ?? "");
                }
                catch (Exception ex) { Fault.Note("SuitePalette — the open drawing's tags after the project switch", ex); }
                using (SwitchLog.Time("the tag check armed")) try { ArmTagHealthTrail(); } catch { }
            }
            catch (Exception ex) { Log("project › " + ex.Message); }
        }

        /// <summary>
        /// Recognise the active drawing against the current project's register: take the
        /// register's id, give the register the file's id, follow a moved file, or give a
        /// copy an id of its own.
        /// </summary>
        private void RecogniseActive()
        {
            // Never read a busy drawing's stamp mid-command; the next refresh asks again.
            if (Quiescence.Busy()) return;
            var head = Db.GetCurrentProject();
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (head == null || doc == null) return;
            var path = DrawingPath.Saved(doc.Name);
            // An unsaved drawing or an export-format file is never recognised against the
            // register.
            if (path == null || DrawingPath.IsExportFormat(path)) return;
            string stamp, regJobId;
            // Recognition goes on only when both the stamp and the drawing id read, and the stamp
            // names the current project exactly (ordinal match); a drawing stamped for another
            // project is left alone here.
            if (!ProjectStamp.TryReadBoth(doc.Database, out stamp, out regJobId) || !string.Equals(stamp, head.Id, StringComparison.Ordinal)) return;
            var verdict = DrawingRecognise.Of(path, regJobId, Db.ListedDrawings(head.Id), System.IO.File.Exists, DrawingMoves.SaveAsFrom(path));
            switch (verdict.Kind)
            {
                default:
                    return;
                case Recognised.TakeRowId:
                    if (!ReadOnlyDrawing.Is(doc.IsReadOnly, path)) ProjectStamp.WriteId(verdict.Row.Id, false);   // a view writes no stamp
                    return;
                case Recognised.RowTakesFileId:
                    Db.SetDrawingId(head.Id, path, regJobId);
                    return;
                case Recognised.Moved:
                    // The lock and the project's state are refreshed only when the register
                    // actually followed the move.
                    if (DrawingMoves.Follow(head.Id, verdict.Row.Path, path, msg => Log("project › " + msg)))
                    {
                        RefreshWrongJobLock();
                        try { AfterJobChanged(); } catch { }
                    }
                    return;
                case Recognised.Copy:
                    if (ReadOnlyDrawing.Is(doc.IsReadOnly, path)) return;   // a view writes no stamp
                    // The save-as trail and the twin record are forgotten only after the new id
                    // was written, so a failed write leaves them for the next try.
                    if (ProjectStamp.WriteId(DrawingId.New(), true))
                    {
                        DrawingMoves.ForgetSaveAs(path);
                        DrawingTwinHealth.Forget(verdict.Row.Id, path);   // the identity changed — so does who stands with this copy
                        Log("file › " + DrawingRecognise.CopyLine(path, verdict.Row.Path));
                        RefreshWrongJobLock();
                    }
                    return;
                case Recognised.Twin:
                    // A twin left behind as a copy gets an id of its own; the register's row
                    // keeps the file that stands.
                    if (DrawingTwinHealth.LeftAsCopy(verdict.Row.Id, path) && !ReadOnlyDrawing.Is(doc.IsReadOnly, path))
                    {
                        if (ProjectStamp.WriteId(DrawingId.New(), true))
                        {
                            DrawingTwinHealth.Forget(verdict.Row.Id, path);
                            Log("file › " + DrawingRecognise.CopyLine(path, verdict.Row.Path));
                            RefreshWrongJobLock();
                        }
                        // Once the twin counts as a left copy, the case ends here, even when the
                        // stamp write failed, so it is not also noted as a twin.
                        return;
                    }
                    DrawingMoves.NoteTwin(head.Id, verdict.Row.Id, path);
                    return;
            }
        }

        /// <summary>
        /// When the open drawing is a member of the current project's register but its
        /// embedded stamp disagrees, rewrite the stamp (and the register's id) to the
        /// current project. No-op when they already agree.
        /// </summary>
        private void HealStampFromRegister()
        {
            try
            {
                if (Quiescence.Busy()) return;
                var head = Db.GetCurrentProject();
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (head == null || doc == null) return;
                // The write gate comes before any register read, so a read-only drawing never
                // reaches the stamp write below.
                if (!ReadOnlyGate.MayWrite(doc, "the stamp heal")) return;  // read-only never writes
                var path = doc.Name ?? "";
                if (!System.IO.Path.IsPathRooted(path)) return;
                // Is this drawing a MEMBER of the current project's register (by saved path)?
                bool isMember = false;
                foreach (ProjectDrawing d in Db.GetProjectDrawings(head.Id))
                    if (DrawingPath.Same(d.Path, path)) { isMember = true; break; }
                // Only a file listed (by saved path) in the current project's register is healed;
                // an unlisted drawing keeps its stamp.
                if (!isMember) return;
                string drawingRow;
                if (!ProjectStamp.TryRead(doc.Database, out drawingRow)) return;
                // A stamp that already names the current project needs no write and no lock
                // refresh.
                if (drawingRow == head.Id) return;                                        // already in step
                // A file another project's register claims is never taken over here.
                if (drawingRow != null && ProjectStamp.OwnedByAnother(path, head.Id) != null) return;
                string _u;
                // The register's id is changed only when the write succeeded and handed back an
                // id; a failed write leaves the register as it was.
                if (ProjectStamp.Write(head.Id, Db.DrawingIdOf(head.Id, path), out _u) && _u != null) Db.SetDrawingId(head.Id, path, _u);
                RefreshWrongJobLock();
            }
            catch (Exception ex) { Fault.Note("HealStampFromRegister", ex); }
        }

        /// <summary>
        /// The callout bubble's name, for the activity log.
        /// </summary>
        private static string BubbleNameForLog()
        {
            // Any failure shows "?" in the log line instead of stopping the lock refresh;
            // "(project)" marks a bubble that matches the callout_bubble setting exactly.
            try { var b = Db.ChosenCalloutBlock(); if (b == null) return "none"; var set = Db.GetSetting("callout_bubble"); bool own = !string.IsNullOrEmpty(set) && string.Equals(set, b.Id, StringComparison.Ordinal); return b.Name + (own ? " (project)" : " (office default)"); } catch { return "?"; }
        }

        /// <summary>
        /// Does the active drawing belong to the current project? Reads the one verdict,
        /// remembers it, logs a change of state and hands the answer to the schedules.
        /// </summary>
        private void RefreshWrongJobLock()
        {
            try
            {
                var head = Db.GetCurrentProject();
                VerdictFacts facts;
                var v = ProjectStamp.ActiveVerdict(false, out facts);
                var stamp = facts.Stamp; ActiveDrawingStamp = stamp;
                var docName = facts.DocName;
                var regOwner = facts.RegOwner;
                var locked = v.Locked;
                var strayCopy = v.StrayCopy;
                var isExport = v.Export;
                _wrongJobStamp = locked ? stamp : null;
                _wrongJobTwin = v.Twin;
                _wrongJobExportKind = v.ExportKind;
                _wrongJobRegOwner = locked ? regOwner : null;
                WrongJobShort = locked ? v.Short : "";
                // WrongJobWhy keeps its last value when unlocked; readers check the lock state
                // before using it.
                if (locked) WrongJobWhy = v.Why;
                _wrongJobKind = v.Kind; _wrongJobFacts = facts; _wrongJobFor = docName;
                if (head != null && !string.IsNullOrEmpty(docName)) DrawingLock.Remember(head.Id, DrawingPath.Saved(docName) ?? docName, locked);
                // The log line is written on the first pass and afterwards only when the lock
                // state changes, so repeated refreshes do not flood the log.
                if (locked != _wasLocked || !_lockLogged)
                {
                    _lockLogged = true;
                    // Only the first 8 characters of the stamp are shown; a 36-character id
                    // appears as its first 8 and an ellipsis, and a shorter one whole.
                    Log("lock › drawing stamp: " + (string.IsNullOrEmpty(stamp) ? "none" : stamp.Substring(0, Math.Min(8, stamp.Length)) + "…") +
                        " · project: " + (head != null ? head.Code : "none") + " · register: " + (regOwner ?? "none") +
                        " · bubble: " + BubbleNameForLog() + " → " + (locked ? "LOCKED" : "ok") + (strayCopy ? "  (stamp matches, NOT in the register)" : "") + (isExport ? "  (a " + _wrongJobExportKind + " — never a project drawing)" : "") +
                        (regOwner != null && string.IsNullOrEmpty(stamp) ? "  (no stamp, but another project's register claims it)" : "") + (locked ? "  — " + (WrongJobShort.Length > 0 ? WrongJobShort : WrongJobWhy) : ""));
                }
                // The lock changing refreshes Project Items.
                if (locked != _wasLocked) { try { ProjectItemsRefresh(); } catch { } }
                // The WrongJob* getters answer from _wasLocked, so they return null once this
                // refresh finds the drawing unlocked.
                _wasLocked = locked;
                // The schedules' answer: a banner word while locked; null lifts it.
                DrawingLock.Set(locked ? (WrongJobShort.Length > 0 ? WrongJobShort : WrongJobWhy) : null,
                                locked ? WrongJobWhy : null,
                                locked ? _wrongJobTwin : null,
                                docName);
                try { PaintScheduleWhere(); } catch { }
            }
            catch (Exception ex) { Log("lock › " + ex.Message); }
        }

        // Refuse an act when the drawing is locked to another project, or when its role
        // (a Sheet file) takes no model drawing.
        private bool LockedDoor(string what)
        {
            // The project lock is checked first; the Sheet-file refusal logs its own line.
            if (DrawingLock.Refuse(what)) return true;
            if (!DrawingRole.RefuseHere(what, true)) return false;
            try { Log(what + " › refused — a Sheet file takes no model drawing"); } catch { }
            return true;
        }

        /// <summary>
        /// These answers are given only while the last refresh found the drawing locked; otherwise
        /// null, whatever the fields still hold.
        /// </summary>
        internal string WrongJobTwin { get { return _wasLocked ? _wrongJobTwin : null; } }

        internal string WrongJobExportKind { get { return _wasLocked ? _wrongJobExportKind : null; } }

        internal string WrongJobRegOwner { get { return _wasLocked ? _wrongJobRegOwner : null; } }

        internal bool WrongJobLocked { get { return _wasLocked; } }

        internal string ActiveDrawingStamp { get; private set; }

        /// <summary>Reads the active drawing's stamp afresh; keeps the last known one when the read finds none.</summary>
        internal string ReadActiveDrawingStamp()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) { ActiveDrawingStamp = null; return null; }
                string stamp;
                // The stamp is read under a read lock of the document.
                using (UndoGroup.ReadLock(doc)) stamp = ProjectStamp.Read(doc.Database);
                // An empty read keeps the last known stamp instead of clearing it; only a missing
                // document clears it.
                if (!string.IsNullOrEmpty(stamp)) ActiveDrawingStamp = stamp;
            }
            catch { }
            return ActiveDrawingStamp;
        }

        // The banner's Switch button: make the drawing's own project current.
        internal void WrongJobSwitch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_wrongJobStamp)) return;
                try
                {
                    var head = Db.GetCurrentProject();
                    // Nothing happens when the drawing's project is already current, so the cards
                    // and caches are not thrown away for nothing.
                    if (head != null && string.Equals(head.Id, _wrongJobStamp, StringComparison.Ordinal)) return;
                }
                catch { }
                Db.SetCurrentProject(_wrongJobStamp);
                // As in the timed switch, the rest runs only when the new project really became
                // current.
                if (!BecameCurrent(_wrongJobStamp)) return;
                CloseJobCards("the project switched");
                InvalidateJobCaches();
                RefreshProjectPill(false);
                ReloadLibrary();
                RefreshSchedulesNow();
                try { AfterJobChanged(); } catch { }
                Log("project › switched to the drawing's project.");
            }
            catch (Exception ex) { Log("project › " + ex.Message); }
        }

        // A read-only drawing joins the list without a stamp.
        private void AddReadOnlyDrawing(Project p, string path)
        {
            Db.AddProjectDrawing(p.Id, path, System.IO.Path.GetFileNameWithoutExtension(path));
            Log("project › " + ReadOnlyDrawing.AddedLine(path, p.Code));
            Db.LatelyAdd("drawing", System.IO.Path.GetFileNameWithoutExtension(path) + " added to the drawing list (read-only)");
            AfterJobChanged();
            RefreshWrongJobLock();
        }

        // The banner's Add button: stamp the active drawing for the current project and
        // list it there, moving it off another project's list when it belonged there.
        internal void WrongJobAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var head = Db.GetCurrentProject();
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (head == null || doc == null) return;
                var path = doc.Name ?? "";
                // A drawing that was never saved has no rooted path that exists on disk, so it
                // cannot be listed.
                if (!System.IO.Path.IsPathRooted(path) || !System.IO.File.Exists(path))
                {
                    MessageBox.Show("Save this drawing first — a project's register lists files, and this one has never been saved.", Brand.Product, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The register owner comes first; only when no other register claims the file is
                // the drawing's own stamp used to name a project, by code and name.
                string owner = ProjectStamp.OwnedByAnother(path, head.Id);
                if (owner == null)
                {
                    try
                    {
                        var stamp = ProjectStamp.Read(doc.Database);
                        if (!string.IsNullOrEmpty(stamp) && !string.Equals(stamp, head.Id, StringComparison.Ordinal))
                        {
                            foreach (Project p in Db.GetProjects())
                                if (p != null && p.Id == stamp) { owner = p.Code + " — " + p.Name; break; }
                        }
                    }
                    catch { }
                }
                if (ReadOnlyDrawing.Is(doc.IsReadOnly, path))
                {
                    // A read-only drawing cannot be stamped, so one owned by another project
                    // cannot move and is only reported; one with no owner is listed without a
                    // stamp.
                    if (owner != null) { Log("project › " + ReadOnlyDrawing.CannotMoveLine(path, owner)); return; }
                    AddReadOnlyDrawing(head, path);
                    return;
                }
                // The default answer is No, so dismissing the question never moves a drawing off
                // another project.
                if (owner != null && MessageBox.Show("This drawing belongs to " + owner + ".\n\nMove it to " + head.Code + " — " + head.Name + "?\n\nIt leaves " + owner + "'s drawing list and is stamped for " + head.Code + ": from now on it counts in " + head.Code + ", not there. A drawing lives in one project at a time.",
                        "Move This Drawing?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                Recognition asCopy = null;
                try
                {
                    string fileStamp, fileId;
                    // A drawing already stamped for this project is checked first: a moved file is
                    // followed rather than listed twice, and a copy or twin at a different path
                    // gets a new id below.
                    if (ProjectStamp.TryReadBoth(doc.Database, out fileStamp, out fileId) && string.Equals(fileStamp, head.Id, StringComparison.Ordinal))
                    {
                        var seen = DrawingRecognise.Of(path, fileId, Db.ListedDrawings(head.Id), System.IO.File.Exists, DrawingMoves.SaveAsFrom(path));
                        if (seen.Kind == Recognised.Moved)
                        {
                            if (DrawingMoves.Follow(head.Id, seen.Row.Path, path, msg => Log("project › " + msg)))
                            {
                                AfterJobChanged();
                                RefreshWrongJobLock();
                            }
                            return;
                        }
                        if (seen.Row != null && !DrawingPath.Same(seen.Row.Path, path) && (seen.Kind == Recognised.Copy || seen.Kind == Recognised.Twin))
                            asCopy = seen;
                    }
                }
                catch { asCopy = null; }
                string drawingId;
                // The stamp is written before any register change; when it fails the drawing stays
                // on its old project's list and nothing is added.
                if (!ProjectStamp.Write(head.Id, asCopy != null ? DrawingId.New() : null, asCopy != null, out drawingId))
                {
                    Log("project › " + System.IO.Path.GetFileName(path) + " was NOT added to " + head.Code + " — its stamp could not be written (the command line says why)" + (owner != null ? "; it stays on " + owner + "'s list" : "") + ".");
                    return;
                }
                if (owner != null)
                {
                    string stuck;
                    foreach (string left in Db.LeaveOtherProjects(head.Id, path, out stuck))
                        Log("project › " + System.IO.Path.GetFileName(path) + " left " + left + "'s drawing list (moved to " + head.Code + ").");
                    // A register that could not be changed is named, so the drawing may briefly be
                    // listed in two projects.
                    if (stuck != null)
                        Log("project › ⚠ " + System.IO.Path.GetFileName(path) + " may still be on " + stuck + "'s drawing list — that project's file could not be changed; take it off there in its Drawings window.");
                }
                Db.AddProjectDrawing(head.Id, path, System.IO.Path.GetFileNameWithoutExtension(path), drawingId);
                if (asCopy != null)
                {
                    DrawingTwinHealth.CopyFacts(asCopy.Row.Path, path);
                    DrawingTwinHealth.Forget(asCopy.Row.Id, path);
                    DrawingMoves.ForgetSaveAs(path);
                    Log("project › " + DrawingTwinHealth.AddedAsNewLine(path, asCopy.Row.Path, head.Code));
                }
                else Log("project › " + System.IO.Path.GetFileName(path) + " added to " + head.Code + " and stamped.");
                Db.LatelyAdd("drawing", System.IO.Path.GetFileNameWithoutExtension(path) + " added to the drawing list");
                AfterJobChanged();
            }
            catch (Exception ex) { Log("project › " + ex.Message); }
            // The lock is refreshed even after an error or early return inside the try, except for
            // the early returns before it, which return from the method.
            RefreshWrongJobLock();
        }

        // A project card, remembered until it closes, so a project switch can close it.
        private void TrackJobWindow(Window w)
        {
            if (w == null) return;
            _jobCards.Add(w);
            // The card leaves the list as soon as it closes, so the list holds only open cards
            // between switches.
            w.Closed += (s, e) => _jobCards.Remove(w);
        }

        /// <summary>
        /// Every project card closes at the switch, with one line to say why: the tracked
        /// cards, drawings, bill of quantities, sheets, sets, history, Project Health,
        /// Project Items and the schedules. Open library windows are disarmed.
        /// </summary>
        private void CloseJobWindows(string why) { CloseJobWindows(why, true); }

        /// <summary>
        /// The project-change close.
        /// </summary>
        private void CloseJobCards(string why) { CloseJobWindows(why, false); }

        private void CloseJobWindows(string why, bool all)
        {
            int closed = 0;
            // The loop works on a copy of the list, because each card's Closed handler removes it
            // from _jobCards and would otherwise change the list mid-loop.
            foreach (var w in new List<Window>(_jobCards))
            {
                try { if (w != null && w.IsLoaded) { w.Close(); closed++; } } catch { }
            }
            // The list is cleared even when a Close threw, so a card that failed to close is no
            // longer tracked for the next switch.
            _jobCards.Clear();
            try { if (_drawingsWin != null) { _drawingsWin.Close(); closed++; } } catch { }
            try { if (_boq != null) { _boq.Close(); closed++; } } catch { }
            try { if (SheetsWindow.CloseOpen()) closed++; } catch { }
            try { if (SetUpTheSetWindow.CloseOpen()) closed++; } catch { }
            try { if (HistoryWindow.CloseOpen()) closed++; } catch { }
            try { if (_health != null) { _health.Close(); closed++; } }
            catch { }
            // The health counts are cleared even when no health window was open, so the old
            // project's numbers do not stay on the ribbon.
            try { RibbonTab.SetHealthCount(0); TabPainter.SetHealthCounts(null); } catch { }
            try { if (_items != null) { _items.Close(); closed++; } }
            catch { }
            // The force flag is raised just for this Close and always lowered in the finally, even
            // when Close throws, so a later close of the schedules window runs without it.
            try { if (_schedWin != null) { _schedForceClose = true; _schedWin.Close(); closed++; } }
            catch { } finally { _schedForceClose = false; }
            // The library windows that are open are disarmed.
            foreach (var kv in new List<KeyValuePair<string, LibraryFinderWindow>>(_libWins)) { try { if (kv.Value != null && kv.Value.IsLoaded) kv.Value.DisarmForJobEnd(); } catch { } }
            // Nothing is logged when no window was open.
            if (closed > 0) Log("project › " + closed + " project window(s) closed — " + why + ".");
        }

        /// <summary>
        /// Hand the suite's ways of using kerbs to the kerb engine once the palette is
        /// loaded: open a kerb's card, pick a part in Project Items, add a kerb or edging
        /// along a paving's edge.
        /// </summary>
        private void InstallKerbs()
        {
            KerbCheckRows.OpenCard = (itemId, vk) =>
            {
                // The card opens later on the palette's dispatcher, not inside the kerb engine's
                // call.
                Dispatcher.BeginInvoke(new Action(() =>
                { try { var d = Db.BlockJobFirst(itemId); if (d != null) ShowDataSheet(d, false, vk, false, true); } catch (Exception ex) { Fault.Note("SuitePalette — Match Again did not open the card", ex); } }));
            };
            PartsWindow.PickInItems = (role, whom, take) => ItemsForLaying(w => w.PickForPart(role, whom, take));
            InstallTypeProps();
            KerbCheckRows.AddEdge = handle =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { ItemsForLaying(w => w.PickForPart("Kerb or Edging", "the paving's edge", (id, vk, name) =>
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var d = Db.BlockJobFirst(id);
                            if (d == null) return;
                            // A picked item that is not a run variant is refused with a message,
                            // and no edge is drawn.
                            if (!PlacingRoads.IsRun(id, vk))
                            { ItemsSay(d.Name + " " + ProjectItemsWindow.VariantWords(vk) + " is not a kerb or an edging: pick a Kerb or Edging variant (its card's Application).", true); return; }
                            DoKerbEdge(d, vk, handle);
                        }));
                    })); }
                    catch (Exception ex) { Fault.Note("SuitePalette — Add a Kerb or Edging did not open Project Items", ex); }
                }));
            };
        }

        /// <summary>
        /// What a run line of this kerb costs and leaves on paper — its variant's own
        /// numbers, falling back to its Size. The engine is shown values; it never reads
        /// the database itself.
        /// </summary>
        internal static KerbSpec KerbSpecOf(BlockDef def, string variantKey)
        {
            Dictionary<string, string> vals = null;
            // A failed read leaves vals null, and KerbSpec.Of gets null; a null variant key is
            // passed on as an empty string.
            try { string baseline; vals = Db.VariantValsOf(def.Id, variantKey ?? "", out baseline); }
            catch (Exception ex) { Fault.Note("SuitePalette.KerbSpecOf — the variant's kerb numbers were not read (its Size is used)", ex); }
            return KerbSpec.Of(def == null ? null : def.Id, variantKey ?? "", vals);
        }

        /// <summary>Along a Path — this kerb, and only this kerb.</summary>
        private void DoKerbRun(BlockDef def, string variantKey)
        {
            if (LockedDoor("place")) return;
            def = GuardGuest(def); if (def == null) return;
            // A path run waits for any of the three placers to finish; the edge run below checks
            // only two of them.
            if (KerbRun.IsBusy || KerbEdgeRun.IsBusy || LinearPlacer.IsBusy) { Log("kerb › finish the current run first."); return; }
            if (string.IsNullOrEmpty(variantKey)) { ItemsSay("Pick a variant to draw the kerb.", true); return; }
            var layer = LayerFor(def, "Runs");
            KerbRun.FenceStart(def.Id, variantKey);
            var ask = new KerbEdgeRun.Ask { Item = def, VariantKey = variantKey, Layer = layer, Spec = KerbSpecOf(def, variantKey) };
            var fam = KerbRun.FamilyOf(def.Id, variantKey);
            if (fam != null && fam.Lacks().Length > 0) Log("kerb › " + def.Name + "'s family: " + fam.Words() + " — " + fam.Lacks() + " (cut from the Straight where needed).");
            Log("kerb › " + def.Name + " · " + ProjectItemsWindow.VariantWords(variantKey) + " — Along a Path: draw its face with PLINE, Esc when done…");
            // What was drawn comes back by callback and is reported on the main thread.
            KerbRun.DrawLoop(ask, (made, len) =>
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log(made > 0
                        ? "kerb › " + made + " run(s) of " + def.Name + " · " + BillUnits.Said(BillUnits.Len(len), "0.##", BillUnits.LenWord()) + " on " + layer + "."
                        : "kerb › nothing drawn.");
                    RefreshCoverage(true);
                })));
        }

        /// <summary>
        /// Round an edge — the paving you pick, and its kerb along its edges.
        /// </summary>
        private void DoKerbEdge(BlockDef def, string variantKey, string areaHandle = null)
        {
            if (LockedDoor("place")) return;
            def = GuardGuest(def); if (def == null) return;
            if (KerbEdgeRun.IsBusy || LinearPlacer.IsBusy) { Log("kerb › finish the current run first."); return; }
            if (string.IsNullOrEmpty(variantKey)) { ItemsSay("Pick a variant to draw the kerb.", true); return; }
            var layer = LayerFor(def, "Runs");
            KerbRun.FenceStart(def.Id, variantKey);
            var ask = new KerbEdgeRun.Ask
            {
                Item = def, VariantKey = variantKey, Sym = LinearSymOf(def, false), Layer = layer,
                Spec = KerbSpecOf(def, variantKey), OffsetMm = KerbRun.Next.EdgeOffsetMm, Inside = KerbRun.Next.EdgeInside,
                AreaHandle = areaHandle,
            };
            Log("kerb › " + def.Name + " · " + ProjectItemsWindow.VariantWords(variantKey) + " — Round an Edge: pick the paving, then its edges…");
            KerbEdgeRun.Pick(ask, (made, len) =>
            {
                // RoadSay is called on the callback's own thread, before the dispatcher hop; only
                // the log and the coverage refresh wait for the UI thread.
                PlacingRun.RoadSay(made, len);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log(made > 0
                        ? "kerb › " + made + " kerb(s) along the edge · " + BillUnits.Said(BillUnits.Len(len), "0.##", BillUnits.LenWord()) + " on " + layer + "."
                        : "kerb › nothing drawn.");
                    RefreshCoverage(true);
                }));
            });
        }
    }
}
