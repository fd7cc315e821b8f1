/*
 * Handles palette actions on drawing health. One action writes the project's unit into the active
 * drawing and re-measures its hatch tags. Others open or bring forward a drawing, after checking
 * its lock, or hold an action until a drawing is active by polling the AutoCAD Idle event. Problem
 * mutes are kept as one comma-separated setting. The settle check reads the active drawing's tags
 * and, when a unit sweep or heal is due, queues the LSTAGHEAL command. That command runs
 * SettleHealAct, which checks the tags again before it writes, because the drawing may have
 * changed since it was queued. Both methods share the per-drawing state _tagHealth,
 * _tagHealthByDoc and _unitSweepDone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        /// <summary>Writes the project's unit into the active drawing and
        /// re-measures its hatch tags; the drawing must be saved afterwards.</summary>
        private void UnitMixDoor()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.Database == null) { return; }
            bool readOnly = false;
            // If reading IsReadOnly throws, the drawing is treated as writable.
            try { readOnly = doc.IsReadOnly; } catch { }
            // The read-only test comes before any write, so a drawing that cannot be saved is left
            // exactly as it was.
            if (readOnly)
            {
                PjOut.Text = Path.GetFileName(doc.Name ?? "") + " is open READ-ONLY (locked elsewhere?) — a fix here cannot be saved, so nothing was changed. Free the file, reopen it, then fix.";
                return;
            }
            // A null key is taken to mean the drawing has no saved name, and the method stops
            // before changing anything.
            string ackKey = ThumbnailService.UnitAckKeyFor(doc.Name ?? "");
            string projectUnit = ThumbnailService.ProjectUnitName() ?? "?";
            // The drawing's current unit is read before the write so the final message can name
            // the unit it returns to if the user doesn't save.
            string drawingUnit = BlockHarvester.UnitsShort(doc.Database.Insunits);
            if (ackKey == null)
            {
                PjOut.Text = "this drawing has never been saved, so it cannot carry the exception yet — save it first.";
                return;
            }
            UnitsValue unit;
            // Only the five short names in TryUnitValue map to a unit. An unknown project unit
            // becomes "?" above, fails here and stops the method.
            if (!TryUnitValue(projectUnit, out unit))
            {
                PjOut.Text = "the project's unit (" + projectUnit + ") is not one I can write into a drawing.";
                return;
            }
            int remeasured = 0;
            // The unit write and the re-measure sit under one ActLock.
            using (UndoGroup.ActLock(doc))
            {
                try
                {
                    using (doc.LockDocument())
                    {
                        // If this write throws, the method returns before the re-measure, before
                        // the ack key is cleared and before any recount.
                        doc.Database.Insunits = unit;
                    }
                }
                catch (Exception ex)
                {
                    Flash("could not set the unit: " + ex.Message);
                    return;
                }
                // The result is negative when the re-measure is refused, zero or more otherwise.
                // If it throws, remeasured stays 0 and the message reads as if nothing needed
                // re-measuring.
                try { remeasured = CalloutPlacer.RefreshHatchTagAreas(); } catch { }
            }
            // The ack setting is emptied once the unit is written, even if the re-measure was
            // refused.
            try { Db.SetSetting(ackKey, ""); } catch { }
            if (remeasured < 0)
            {
                PjOut.Text = "the unit is " + projectUnit + " in memory, but the tags were not re-measured — the re-measure was refused (the drawing is busy). It is asked again on the next settle; save after that.";
            }
            else
            {
                // For example, 3 gives " · 3 tags re-measured" and 1 gives " · 1 tag re-measured",
                // while 0 leaves the count out of the message.
                PjOut.Text = "this drawing is " + projectUnit + " now" + (remeasured > 0 ? " · " + remeasured.ToString() + " tag" + (remeasured == 1 ? "" : "s") + " re-measured" : "") + " — SAVE it, or it goes back to " + drawingUnit + ".";
            }
            // Rebind and MarkSuspect each sit in their own try, so a failure in one doesn't skip
            // the other or the recount.
            try { LiveCount.Rebind(null, null); } catch { }
            try { LiveCount.MarkSuspect(); } catch { }
            try
            {
                // RunCount and RefreshSchedulesNow share one try, so if RunCount throws the
                // schedules are not refreshed.
                RunCount(false);
                RefreshSchedulesNow();
            }
            catch { }
            // The needs list is refreshed last so it reads the counts produced above.
            Project project = Db.GetCurrentProject();
            if (project != null) { RefreshNeeds(project); }
        }

        private void OpenFaultNote()
        {
            try
            {
                string why;
                // Returns the written path, or null or empty with the reason placed in why.
                string path = Fault.WriteSessionFaults(out why);
                if (string.IsNullOrEmpty(path))
                {
                    Log("faults › " + (why ?? "nothing to report."));
                    return;
                }
                Log("faults › written: " + path);
                try
                {
                    // The path is quoted so spaces in it reach Notepad as a single argument. If
                    // Notepad can't be started, the file is revealed instead.
                    Process.Start("notepad.exe", "\"" + path + "\"");
                }
                catch
                {
                    FaultReport.Reveal(path);
                }
            }
            catch (Exception ex)
            {
                Log("faults › " + ex.Message);
            }
        }

        private void OpenFaultReport()
        {
            ShowSendReport();
        }

        private void RingAndLog(string path)
        {
            try
            {
                // With marks off, nothing is highlighted or logged.
                if (!MarksOn) { return; }
                // Pending state is read before highlighting so the method can later tell that a
                // pending change was used up without lighting anything.
                bool hadPending = WatchPulse.HasPending(path);
                int lit = WatchPulse.HighlightChangesIn(path);
                if (lit > 0)
                {
                    Log("watch › lit " + lit.ToString() + " change(s) in grey — Came · Went · Moved. Esc clears.");
                }
                else if (hadPending && !WatchPulse.HasPending(path))
                {
                    // Reached only when a change was pending before the call, is gone after it,
                    // and nothing was lit.
                    Log("watch › the change had nothing to point at (quantity moved but positions were only just primed — marks work from the next change).");
                }
            }
            catch { }
        }

        private Problem ProblemForDoor(string door)
        {
            try
            {
                // Returns null for an empty door, for no problem list, and when the search throws.
                if (string.IsNullOrEmpty(door) || _problems == null) { return null; }
                // The first problem in All() order whose Door or FixDoor matches wins, and later
                // matches are ignored.
                foreach (Problem problem in _problems.All())
                {
                    if (problem != null && (problem.Door == door || problem.FixDoor == door))
                    {
                        return problem;
                    }
                }
            }
            catch { }
            return null;
        }

        private void RunWhenActive(string path, string what, Action act)
        {
            // With a null command, the act later runs directly on idle and not through
            // ActCommands.Run.
            RunWhenActive(path, what, null, act);
        }

        /// <summary>Runs the act once the given drawing is the active one,
        /// waiting up to three seconds of idle time for it to come forward.</summary>
        private void RunWhenActive(string path, string what, string command, Action act)
        {
            // Already inside an ActCommands run with a named command: if the wanted drawing is
            // already active, the act runs at once instead of waiting for idle.
            if (command != null && ActCommands.Inside)
            {
                try
                {
                    Document active = AcApp.DocumentManager.MdiActiveDocument;
                    string activeName = active != null ? (active.Name ?? "") : "";
                    string wanted;
                    // If GetFullPath throws, the raw string is compared instead. Paths are
                    // compared without regard to case.
                    try { wanted = Path.GetFullPath(path ?? ""); } catch { wanted = path ?? ""; }
                    try { activeName = Path.GetFullPath(activeName); } catch { }
                    // An empty path matches any active drawing.
                    if (string.IsNullOrEmpty(wanted) || string.Equals(activeName, wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        act.Invoke();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // A failure in the inline run is noted and returns; it doesn't fall through to
                    // the idle wait.
                    Fault.Note("SuitePalette.RunWhenActive — inline " + what, ex);
                    return;
                }
            }
            string full;
            try { full = Path.GetFullPath(path ?? ""); } catch { full = path ?? ""; }
            // The deadline is three seconds of wall-clock time from now. Idle ticks before it
            // either act or keep waiting.
            DateTime until = DateTime.Now.AddSeconds(3d);
            // The handler is declared first so the lambda can remove itself from Idle.
            EventHandler tick = null;
            tick = (sender, e) =>
            {
                try
                {
                    Document active = AcApp.DocumentManager.MdiActiveDocument;
                    string activeName = active != null ? (active.Name ?? "") : "";
                    try { activeName = Path.GetFullPath(activeName); } catch { }
                    bool isActive = string.IsNullOrEmpty(full) || string.Equals(activeName, full, StringComparison.OrdinalIgnoreCase);
                    // Not active yet and still before the deadline, so this tick waits for the
                    // next idle.
                    if (!isActive && DateTime.Now < until) { return; }
                    // The handler is unhooked once, either on success or at the deadline, so the
                    // act never runs twice.
                    try { AcApp.Idle -= tick; } catch { }
                    if (!isActive)
                    {
                        Log(what + " › " + Path.GetFileName(full) + " did not become the active drawing — nothing done.");
                        PjOut.Text = "open " + Path.GetFileName(full) + " first, then press again.";
                        return;
                    }
                    if (command != null)
                    {
                        // With a command, the act is routed through ActCommands.Run under that
                        // command name.
                        ActCommands.Run(command, act);
                    }
                    else
                    {
                        act.Invoke();
                    }
                }
                catch (Exception ex)
                {
                    // The handler is also unhooked on an exception, so a failing act isn't retried
                    // on every idle.
                    try { AcApp.Idle -= tick; } catch { }
                    Fault.Note("SuitePalette.RunWhenActive — " + what, ex);
                }
            };
            try
            {
                // If hooking Idle throws, the act runs immediately, without any check of the
                // active drawing.
                AcApp.Idle += tick;
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.RunWhenActive — hook", ex);
                try
                {
                    act.Invoke();
                }
                catch (Exception actEx)
                {
                    Fault.Note("SuitePalette.RunWhenActive — act", actEx);
                }
            }
        }

        internal void OpenProjectDrawing(string path)
        {
            // Delegates to WatchOpen.
            WatchOpen(path);
        }

        /// <summary>Brings an open drawing forward, or opens it — read-only,
        /// after asking, when its lock is held elsewhere.</summary>
        private void WatchOpen(string path)
        {
            try
            {
                // A missing or empty path only flashes a message.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    Flash("that file isn't there.");
                    return;
                }
                string full;
                try { full = Path.GetFullPath(path); } catch { full = path; }
                DocumentCollection docs = AcApp.DocumentManager;
                // Open drawings are matched by saved full path, without regard to case. A drawing
                // whose saved path is null is skipped.
                foreach (Document doc in docs)
                {
                    string saved = DrawingPath.Saved(doc.Name);
                    if (saved != null && string.Equals(saved, full, StringComparison.OrdinalIgnoreCase))
                    {
                        // If the drawing is already in front, its pending changes are highlighted;
                        // otherwise it is made active. Either way nothing is opened.
                        if (ReferenceEquals(docs.MdiActiveDocument, doc))
                        {
                            RingAndLog(path);
                        }
                        else
                        {
                            docs.MdiActiveDocument = doc;
                        }
                        return;
                    }
                }
                string locked = null;
                try
                {
                    // A lock held elsewhere sets a reason. If the check throws, its message
                    // becomes the reason, so the user is still asked.
                    if (SafeDwg.HeldElsewhere(full))
                    {
                        string sibling = SafeDwg.SiblingHoldingLock(full);
                        locked = sibling != null
                            ? "its lock is held by " + sibling + ", open in this AutoCAD (a DXF shares the DWG's lock file); close it first"
                            : "it is open in another session";
                    }
                }
                catch (Exception ex)
                {
                    locked = "its lock could not be checked (" + ex.Message + ")";
                }
                bool readOnly = false;
                if (locked != null)
                {
                    // Anything but Yes leaves the drawing unopened.
                    if (MessageBox.Show(Path.GetFileName(full) + " is locked — " + locked + ".\n\nOpen it READ-ONLY to look? Nothing can be fixed or saved in it until it is free.",
                            Brand.Product, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                    {
                        Flash("left alone — it is locked.");
                        return;
                    }
                    readOnly = true;
                }
                // The path is opened as given, not the full path, and read-only only after the
                // user agreed above.
                docs.Open(path, readOnly);
            }
            catch (Exception ex)
            {
                Flash(ex.Message);
            }
        }

        private static HashSet<string> OpenDrawingNames()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Document doc in AcApp.DocumentManager)
                {
                    // Only the file name is kept, so two drawings with one name in different
                    // folders give a single entry; the set ignores case.
                    try { names.Add(Path.GetFileName(doc.Name ?? "")); } catch { }
                }
            }
            catch { }
            return names;
        }

        private static bool TryUnitValue(string name, out UnitsValue u)
        {
            // Matching is exact and case-sensitive, so "MM" fails. On failure u is Undefined.
            switch (name)
            {
                case "mm": u = UnitsValue.Millimeters; return true;
                case "cm": u = UnitsValue.Centimeters; return true;
                case "m": u = UnitsValue.Meters; return true;
                case "in": u = UnitsValue.Inches; return true;
                case "ft": u = UnitsValue.Feet; return true;
                default: u = UnitsValue.Undefined; return false;
            }
        }

        private void MuteProblem(string key)
        {
            if (string.IsNullOrEmpty(key)) { return; }
            // Empty entries are dropped and the HashSet removes duplicates, so "a,,b" plus "a"
            // gives {a, b}. The saved order is the set's order, not the original one.
            HashSet<string> mutes = new HashSet<string>((Db.GetSetting("pj_mutes") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            mutes.Add(key);
            // Stale watch mutes are pruned before saving so the setting doesn't grow with deleted
            // files.
            PruneMutes(mutes);
            Db.SetSetting("pj_mutes", string.Join(",", mutes.ToArray()));
        }

        private void PjNeedMute_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            // The mute key comes from the clicked element's Tag. A sender that isn't a
            // FrameworkElement, or has no string Tag, does nothing.
            string key = element == null ? null : element.Tag as string;
            if (string.IsNullOrEmpty(key)) { return; }
            // Uses the same read, add, prune and write steps as MuteProblem.
            HashSet<string> mutes = new HashSet<string>((Db.GetSetting("pj_mutes") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            mutes.Add(key);
            PruneMutes(mutes);
            Db.SetSetting("pj_mutes", string.Join(",", mutes.ToArray()));
            Project project = Db.GetCurrentProject();
            if (project != null) { RefreshNeeds(project); }
            PjOut.Text = "check muted for this project — the whole check, not this one row. \"show all\" on the ⚠ list brings them back.";
        }

        /// <summary>Drops watch mutes whose file no longer exists.</summary>
        private static void PruneMutes(HashSet<string> keys)
        {
            try
            {
                List<string> gone = new List<string>();
                // Keys are gathered first and removed afterwards, because removing from a HashSet
                // while iterating it throws.
                foreach (string key in keys)
                {
                    // "watch:" is six characters, so Substring(6) is the path; for example
                    // "watch:D.dwg" checks "D.dwg".
                    if (key != null && key.StartsWith("watch:") && !File.Exists(key.Substring(6)))
                    {
                        gone.Add(key);
                    }
                }
                foreach (string key in gone)
                {
                    keys.Remove(key);
                }
            }
            catch { }
        }

        private void PjNeedUnmute_Click(object sender, MouseButtonEventArgs e)
        {
            // Clears every mute, watch mutes included.
            Db.SetSetting("pj_mutes", "");
            Project project = Db.GetCurrentProject();
            if (project != null) { RefreshNeeds(project); }
            Log("problems › every muted check is back.");
        }

        /// <summary>Checks the active drawing's tags once edits settle, queues
        /// the heal and late unit sweep, and refreshes the needs list when its
        /// signature changes or the heartbeat is due.</summary>
        private void TagHealthOnSettle()
        {
            try
            {
                // While the placer is busy, a trailing check is armed instead of reading tags now.
                if (CalloutPlacer.IsBusy)
                {
                    ArmTagHealthTrail();
                    return;
                }
                if (Quiescence.Busy() || Quiescence.SuiteRunOn())
                {
                    ArmTagHealthTrail();
                    return;
                }
                Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) { return; }
                string name = doc.Name ?? "";
                // The re-arm is a one-shot. It is cleared before the name is compared, so a re-arm
                // meant for another drawing is dropped.
                string rearm = _tagRefreshRearm;
                if (rearm != null)
                {
                    _tagRefreshRearm = null;
                    if (DrawingFactsReader.SamePath(name, rearm))
                    {
                        TagAutoRefreshOnActivate(doc.Database, name);
                    }
                }
                string why;
                // For a drawing that isn't a job drawing, the skip is logged once per drawing by
                // remembering its name, and its health is cleared.
                if (!ProjectStamp.ActiveDrawingIsJobs(out why))
                {
                    if (!string.Equals(name, _tagHealthSkippedDoc, StringComparison.OrdinalIgnoreCase))
                    {
                        _tagHealthSkippedDoc = name;
                        Log("tags › not checking this drawing: " + why + ".");
                    }
                    _tagHealth = null;
                    TagStatusPane.Set(0);
                    if (_countHeld && _problems != null)
                    {
                        // While the count is held, count health is recomputed from the problems
                        // even when tags aren't checked.
                        CountHealth(_problems);
                    }
                    return;
                }
                _tagHealthSkippedDoc = null;
                bool sameDoc = string.Equals(name, _tagHealthDoc, StringComparison.OrdinalIgnoreCase);
                // The gap is the last check's duration in seconds, clamped to between 0.5 and 2.
                // For example, 300 ms gives 0.5 s, 1200 ms gives 1.2 s and 5000 ms gives 2 s.
                double minGap = Math.Min(2d, Math.Max(0.5, _tagHealthMs / 1000d));
                if (sameDoc && (DateTime.Now - _tagHealthAt).TotalSeconds < minGap)
                {
                    // The same drawing checked too recently is deferred to the trail instead of
                    // skipped outright.
                    ArmTagHealthTrail();
                    return;
                }
                _tagHealthAt = DateTime.Now;
                try
                {
                    // A pending trail is stopped because this run does the check itself.
                    if (_tagHealthTrail != null) { _tagHealthTrail.Stop(); }
                }
                catch { }
                // True on the first run too, since _tagHealthDoc is then unset.
                bool switched = !sameDoc;
                _tagHealthDoc = name;
                _tagHealth = CalloutPlacer.CheckTags();
                List<string> heals = CalloutPlacer.HealLines(_tagHealth);
                // The heal gate is pruned against the current heal lines before this settle
                // decides whether to act.
                TagRuns.HealGate.Prune(name, heals);
                bool afterUndo = RedoGuard.TakeAfterUndo();
                // After an undo, the faults are left in the gate as they are, and writing is
                // disabled below.
                if (afterUndo)
                {
                    TagRuns.HealGate.Leave(name, heals);
                    if (heals.Count > 0)
                    {
                        try
                        {
                            AnnoLog.Line("settle-heal › after an undo: " + heals.Count.ToString() + " fault(s) left as the undo put them");
                        }
                        catch { }
                    }
                }
                // No heal or sweep writes after an undo or when ReadOnlyGate refuses.
                bool mayWrite = !afterUndo && ReadOnlyGate.MayWrite(doc, "tag heals on settle");
                bool unitDue = false;
                bool healDue = false;
                try
                {
                    // The unit sweep is due only once per drawing, only on a check that ran, when
                    // some tag's unit word drifts, and when "qty" is not set to ask.
                    unitDue = mayWrite && _tagHealth != null && _tagHealth.Ran && !_unitSweepDone.Contains(name) && HasUnitWordDrift(_tagHealth) && !AutoFix.Asks("qty");
                    healDue = mayWrite && _tagHealth != null && _tagHealth.Ran && !_tagHealth.Clean && CalloutPlacer.WouldHeal(_tagHealth);
                }
                catch (Exception ex)
                {
                    Fault.Note("SuitePalette.TagHealthOnSettle — would it heal", ex);
                }
                // Nothing is queued while a modal act is running.
                if ((unitDue || healDue) && !ActCommands.ModalNow)
                {
                    // The name and flag are copied into locals so the queued act gets these
                    // values.
                    string healDoc = name;
                    bool unitAsked = unitDue;
                    using (ActCommands.AutomaticActs())
                    {
                        ActCommands.Run("LSTAGHEAL", new Action(() => SettleHealAct(healDoc, unitAsked)));
                    }
                }
                // The stored duration sets the next throttle gap above.
                try { _tagHealthByDoc[name] = _tagHealth; } catch { }
                try { _tagHealthMs = _tagHealth != null ? _tagHealth.Ms : 0; } catch { }
                try
                {
                    RecordTagFindings(name, _tagHealth);
                    RecordTagGroups(name, _tagHealth);
                }
                catch { }
                try
                {
                    // The bad-hatch count is recorded only if the checked drawing is still active
                    // and facts may be recorded, under a read lock.
                    Document active = AcApp.DocumentManager.MdiActiveDocument;
                    if (active != null
                        && string.Equals(active.Name ?? "", name, StringComparison.OrdinalIgnoreCase)
                        && ReadOnlyGate.MayRecordFacts(active, "its bad-hatch count"))
                    {
                        using (UndoGroup.ReadLock(active))
                        {
                            CountEngine.RecordBadHatches(name, active.Database);
                        }
                    }
                }
                catch { }
                string faultSig = FaultSig(_tagHealth);
                if (switched || faultSig != _tagHealthSig)
                {
                    _tagHealthSig = faultSig;
                    // Highlights are cleared only when the drawing switched or the fault signature
                    // changed, and the tags are clean or unchecked.
                    if (_tagHealth == null || _tagHealth.Clean)
                    {
                        try { CalloutPlacer.ClearHighlights(); } catch { }
                    }
                }
                // The LR1 and spacing checks run on every settle that gets this far.
                Lr1OnSettle(doc, name, switched);
                SpacingOnSettle(doc, name);
                try
                {
                    Project project = Db.GetCurrentProject();
                    if (project != null)
                    {
                        int openDocs = 0;
                        try { openDocs = AcApp.DocumentManager.Count; } catch { }
                        string sig = SettleHealthSig(project.Id, name, faultSig, _tagHealthByDoc.Count, _deltaVer, _lr1Sig + "#" + _spacingSig,
                            CountEngine.CachedBadHatches(name), Db.SettingWrites, Db.LibraryStamp, openDocs);
                        DateTime now = DateTime.Now;
                        // A held count forces a refresh; otherwise NeedsRefreshDue decides by
                        // signature and heartbeat.
                        if (_countHeld || NeedsRefreshDue(_settleNeedsSig, _settleNeedsAt, sig, switched, now))
                        {
                            RefreshNeeds(project);
                            // The signature is rebuilt after RefreshNeeds, so the stored value
                            // holds any counters the refresh moved, not the values read before it.
                            _settleNeedsSig = SettleHealthSig(project.Id, name, faultSig, _tagHealthByDoc.Count, _deltaVer, _lr1Sig + "#" + _spacingSig,
                                CountEngine.CachedBadHatches(name), Db.SettingWrites, Db.LibraryStamp, openDocs);
                            _settleNeedsAt = now;
                        }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.TagHealthOnSettle", ex);
            }
        }

        /// <summary>The queued settle act: the late unit sweep first, then the
        /// automatic heal of miscounted tags, each recorded in the fix ledger.</summary>
        private void SettleHealAct(string name, bool unitAsked)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            // The drawing may have changed between queueing and running; if the named drawing is
            // no longer active, nothing is done.
            if (doc == null || !string.Equals(doc.Name ?? "", name ?? "", StringComparison.OrdinalIgnoreCase)) { return; }
            if (!ReadOnlyGate.MayWrite(doc, "tag heals on settle")) { return; }
            List<CalloutPlacer.HealedNote> healed = null;
            // The tags are checked again because the health read at settle time may be stale by
            // now.
            _tagHealth = CalloutPlacer.CheckTags();
            try
            {
                // The due conditions from the settle check are tested again against the fresh
                // health.
                if (unitAsked && _tagHealth != null && _tagHealth.Ran && !_unitSweepDone.Contains(name) && HasUnitWordDrift(_tagHealth) && !AutoFix.Asks("qty"))
                {
                    int remeasured = CalloutPlacer.RefreshHatchTagAreas();
                    if (remeasured > 0)
                    {
                        AutoFix.Record("qty", name, remeasured.ToString() + " hatch tag quantit" + (remeasured == 1 ? "y" : "ies") + " re-measured in " + (ThumbnailService.ProjectUnitName() ?? "the project's unit"), null);
                    }
                    // Zero or more counts as done for this drawing. A negative result means
                    // refused, and the sweep is asked again later.
                    if (remeasured >= 0)
                    {
                        _unitSweepDone.Add(name);
                        // Clearing the refused note lets a later refusal be logged once again.
                        _unitSweepRefusedSaid.Remove(name);
                        AnnoLog.Line("settle-heal › the missed unit sweep completed late — " + remeasured.ToString() + " tag(s) re-measured into the project's unit");
                    }
                    else if (_unitSweepRefusedSaid.Add(name))
                    {
                        AnnoLog.Line("settle-heal › the missed unit sweep was refused — the drawing is busy or declares another unit than the project; asked again on a later settle");
                    }
                    if (remeasured > 0)
                    {
                        // Tags are checked again after re-measuring so the heal below sees the new
                        // quantities.
                        _tagHealth = CalloutPlacer.CheckTags();
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.TagHealthOnSettle — late unit sweep", ex);
            }
            try
            {
                if (_tagHealth != null && _tagHealth.Ran && !_tagHealth.Clean)
                {
                    // The signature before healing is handed to the heal gate along with the
                    // result.
                    string before = CalloutPlacer.HealSig(_tagHealth);
                    healed = CalloutPlacer.AutoHealMiscounts(_tagHealth);
                    if (healed != null && healed.Count > 0)
                    {
                        try
                        {
                            List<string> says = new List<string>();
                            // At most three notes are shown. Five heals log three of them followed
                            // by "…".
                            for (int i = 0; i < healed.Count && i < 3; i++)
                            {
                                says.Add(healed[i].Say);
                            }
                            AnnoLog.Line("settle-heal › " + healed.Count.ToString() + " act(s) — " + string.Join("  ·  ", says.ToArray()) + (healed.Count > 3 ? "  ·  …" : ""));
                        }
                        catch { }
                        try
                        {
                            Document active = AcApp.DocumentManager.MdiActiveDocument;
                            string activePath = active != null ? active.Name : null;
                            List<AutoFix.Act> acts = new List<AutoFix.Act>(healed.Count);
                            foreach (CalloutPlacer.HealedNote note in healed)
                            {
                                if (note == null) { continue; }
                                string handle = null;
                                try
                                {
                                    // The handle stays null when the note has no tag.
                                    if (!note.TagId.IsNull)
                                    {
                                        handle = note.TagId.Handle.ToString();
                                    }
                                }
                                catch { }
                                AutoFix.Act act = new AutoFix.Act();
                                // A note without a rule is recorded under "follow".
                                act.Rule = note.Rule ?? "follow";
                                act.Path = activePath;
                                act.What = note.Say;
                                act.Handles = handle == null ? null : new[] { handle };
                                acts.Add(act);
                            }
                            AutoFix.RecordMany(acts);
                        }
                        catch (Exception ex)
                        {
                            Fault.Note("SuitePalette.TagHealthOnSettle — the ledger", ex);
                        }
                        _tagHealth = CalloutPlacer.CheckTags();
                        // The gate gets the before signature, the count and the after signature;
                        // the after signature is null when the recheck didn't run.
                        TagRuns.HealGate.Acted(name, before, healed.Count, _tagHealth != null && _tagHealth.Ran ? CalloutPlacer.HealSig(_tagHealth) : null);
                    }
                    else
                    {
                        // A heal attempt that changed nothing is still recorded, with zero acts.
                        TagRuns.HealGate.Acted(name, before, 0, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.TagHealthOnSettle — auto-heal", ex);
            }
            // The per-drawing cache is updated whether or not anything was healed.
            try { _tagHealthByDoc[name] = _tagHealth; } catch { }
        }

        /// <summary>Reads the active drawing's tags and hatches afresh, as a settle does: its tag
        /// health (with its findings and groups) and its bad-hatch count, so the re-measure and the
        /// needs list that follow work from the drawing as it is now.</summary>
        private void InterpretHatches()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            string name = doc.Name ?? "";
            // _tagHealthDoc is set but _tagHealthAt is not, so the next settle's throttle still
            // measures from the last settle check.
            _tagHealthDoc = name;
            _tagHealth = CalloutPlacer.CheckTags();
            try
            {
                _tagHealthByDoc[name] = _tagHealth;
                RecordTagFindings(name, _tagHealth);
                RecordTagGroups(name, _tagHealth);
                // The bad-hatch count is recorded only when facts may be recorded, and read under
                // a read lock.
                if (ReadOnlyGate.MayRecordFacts(doc, "its bad-hatch count"))
                    using (UndoGroup.ReadLock(doc)) CountEngine.RecordBadHatches(name, doc.Database);
            }
            catch (Exception ex) { Fault.Note("SuitePalette.InterpretHatches", ex); }
        }

        internal static string SettleHealthSig(string project, string doc, string faultSig, int tagDocs, int deltaVer, string lr1Sig, int badHatches, int settingWrites, int libStamp, int openDocs)
        {
            // Invariant culture keeps the numbers the same under every locale. The drawing name is
            // lowercased so a change in case alone doesn't alter the signature. The ten fields are
            // joined by newlines.
            CultureInfo inv = CultureInfo.InvariantCulture;
            return project + "\n" + (doc ?? "").ToLowerInvariant() + "\n" + faultSig + "\n" + tagDocs.ToString(inv) + "\n" + deltaVer.ToString(inv) + "\n" + lr1Sig + "\n" + badHatches.ToString(inv) + "\n" + settingWrites.ToString(inv) + "\n" + libStamp.ToString(inv) + "\n" + openDocs.ToString(inv);
        }

        internal static bool NeedsRefreshDue(string lastSig, DateTime lastAt, string sig, bool switched, DateTime now)
        {
            // A switch or a first run is always due.
            if (switched || lastSig == null) { return true; }
            // Any change in any signature field makes a refresh due.
            if (!string.Equals(lastSig, sig, StringComparison.Ordinal)) { return true; }
            // An unchanged signature is due only after the heartbeat. For example, a last refresh
            // 10 s ago is due once SettleHealthHeartbeatSec is at most 10.
            return (now - lastAt).TotalSeconds >= SettleHealthHeartbeatSec;
        }

        /// <summary>True when a tag's stated unit word differs from the unit
        /// word of its measured truth.</summary>
        internal static bool HasUnitWordDrift(CalloutPlacer.TagHealth h)
        {
            try
            {
                foreach (CalloutPlacer.TagFault fault in h.Faults)
                {
                    // Null faults, sentinel faults and bad-hatch faults are skipped.
                    if (fault == null || fault.IsSentinel || fault.BadHatch) { continue; }
                    string says = LastWord(fault.Says);
                    string truth = LastWord(fault.Truth);
                    // Drift is true only when both last words are unit words and differ. For
                    // example, "m" against "mm" drifts, but "M" against "m" does not.
                    if (says != null && truth != null && IsUnitWord(says) && IsUnitWord(truth) && !string.Equals(says, truth, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }
            // Also false when the scan throws, as it would for a null h.
            return false;
        }
    }
}
