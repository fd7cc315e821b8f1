/*
 * Works through a list of drawing paths one drawing at a time, driven by AutoCAD's Idle event.
 * BeginBatch takes an automatic snapshot of the drawings that are not open, resets the run's
 * counters, remembers the active drawing and hooks Esc and Idle. After that, each Idle call moves
 * UnitBatchStep one phase along: open or activate the drawing, run the batch command (or go
 * straight to saving), wait for its result, send QSAVE, wait until DBMOD reads 0, then close the
 * drawing if the batch opened it. FinishUnitBatch unhooks both handlers, logs a summary, returns
 * to the drawing that was active at the start, clears the _batch* options through ResetBatch and
 * runs any follow-up action. DeltaFindings and ConflictFindings build the Delta problem rows from
 * several separate builders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// Returns true only when the batch was armed. It returns false when a batch is already
        /// running, which a non-null _unitBatch marks, when the list is null or empty, or when the
        /// snapshot reported an error. Callers set the _batch* options before calling it.
        /// </summary>
        private bool BeginBatch(List<string> paths, string what)
        {
            if (_unitBatch != null)
            {
                Flash("a batch is running — Esc stops it after the current drawing.");
                return false;
            }
            if (paths == null || paths.Count == 0)
                return false;

            // _batchNoSnap applies to one run only. It is cleared here, so the next batch takes a
            // snapshot again unless a caller sets the flag again.
            if (_batchNoSnap)
            {
                _batchNoSnap = false;
            }
            else
            {
                try
                {
                    // Only paths with no document open in this session go to the snapshot.
                    // Drawings already open are left out of it.
                    var closed = new List<string>();
                    foreach (string path in paths)
                    {
                        if (!string.IsNullOrEmpty(path) && DrawingFactsReader.OpenDocFor(path) == null)
                            closed.Add(path);
                    }
                    string error;
                    LandscapeSuite.Core.Snapshots.Snap snap = SnapshotTake.Automatic(closed, string.IsNullOrEmpty(what) ? "Open & Fix All" : what, out error);
                    // A null snap with no error does not stop the batch. Only a reported error
                    // stops it, and in that case nothing has been written yet.
                    if (snap == null && error != null)
                    {
                        Log("Δ › " + (what ?? "the batch") + " did not start — the snapshot before it failed: " + error);
                        Flash("nothing was written — the snapshot before the batch failed (" + error + ")");
                        return false;
                    }
                    if (snap != null)
                        Log("Δ › a snapshot first: " + snap.Shown + " (" + snap.Items.Count + " drawing" + (snap.Items.Count == 1 ? "" : "s") + ")");
                }
                catch (Exception ex)
                {
                    // An exception thrown while taking the snapshot is only noted, and the batch
                    // still starts. A returned error, by contrast, stops it above.
                    Fault.Note("SuitePalette.BeginBatch — the automatic snapshot", ex);
                }
            }

            // The paths are copied into a new list, so later changes to the caller's list do not
            // affect the run.
            _unitBatch = new List<string>(paths);
            _unitBatchAt = 0;
            _unitBatchCancel = false;
            _unitBatchDone = 0;
            _unitBatchSkipped = 0;
            _unitBatchPhase = 0;
            // int.MinValue means "no result yet". Phase 4 waits while it holds this value, and any
            // real result, including -1, differs from it.
            _unitBatchResult = int.MinValue;
            _unitBatchNotes = new List<string>();
            _unitBatchStarted = DateTime.Now;
            try
            {
                Document active = AcApp.DocumentManager.MdiActiveDocument;
                // The active drawing's name is kept so that FinishUnitBatch can bring that drawing
                // back to the front.
                _unitBatchBack = active == null ? null : active.Name;
            }
            catch
            {
                _unitBatchBack = null;
            }
            HookBatchEsc();
            _unitBatchWhat = string.IsNullOrEmpty(what) ? "Open & Fix All" : what;
            Log("Δ › " + _unitBatchWhat + " — " + _unitBatch.Count + " drawing" + (_unitBatch.Count == 1 ? "" : "s") + "; Esc stops after the current one.");
            TellHealthBatch();
            // The method returns straight away. The batch itself runs later, one UnitBatchStep per
            // Idle event, until FinishUnitBatch removes the handler.
            AcApp.Idle += UnitBatchStep;
            return true;
        }

        /// <summary>
        /// _unitBatchEscHooked prevents a second subscription. If subscribing throws, the batch
        /// still runs, but Esc cannot stop it.
        /// </summary>
        private void HookBatchEsc()
        {
            if (_unitBatchEscHooked)
                return;
            try
            {
                AcApp.PreTranslateMessage += UnitBatchKey;
                _unitBatchEscHooked = true;
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.HookBatchEsc — Esc will not stop the batch", ex);
            }
        }

        /// <summary>
        /// Esc only raises _unitBatchCancel. Phase 0 checks that flag before it starts the next
        /// drawing, so the drawing in progress is always finished first. 0x0100 and 27 are the
        /// key-down message and the Escape key code.
        /// </summary>
        private void UnitBatchKey(object sender, PreTranslateMessageEventArgs e)
        {
            try
            {
                // WM_KEYDOWN with VK_ESCAPE
                if (_unitBatch != null && e.Message.message == 0x0100 && (int)e.Message.wParam == 27)
                {
                    _unitBatchCancel = true;
                    Log("Δ › stopping after the current drawing…");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each Idle call does at most one phase and then returns. The phases run in the order 0,
        /// 1, 4, 2, 3. Every path that skips a drawing increments _unitBatchAt and sets the phase
        /// back to 0, so no drawing is attempted twice.
        /// </summary>
        private void UnitBatchStep(object sender, EventArgs e)
        {
            try
            {
                // The batch state has already been cleared, but this handler is still attached, so
                // it detaches itself.
                if (_unitBatch == null)
                {
                    Unhook();
                    return;
                }
                DocumentCollection docs = AcApp.DocumentManager;
                if (_unitBatchAt >= _unitBatch.Count)
                {
                    FinishUnitBatch();
                    return;
                }
                // TellHealthBatch is called once per new index. FinishUnitBatch sets
                // _unitBatchTold to -1, so index 0 of the next batch is reported as well.
                if (_unitBatchTold != _unitBatchAt)
                {
                    _unitBatchTold = _unitBatchAt;
                    TellHealthBatch();
                }
                string path = _unitBatch[_unitBatchAt];
                string name = Path.GetFileName(path);
                // The open document is looked up again on every step, because drawings open, close
                // and change focus between Idle calls.
                Document openDoc = DrawingFactsReader.OpenDocFor(path);

                // 0 — open the next drawing and bring it to the front
                if (_unitBatchPhase == 0)
                {
                    // Cancellation is honoured only here, between drawings. Esc pressed during
                    // phase 1, 4 or 2 takes effect once the current drawing reaches phase 0 again.
                    if (_unitBatchCancel)
                    {
                        FinishUnitBatch();
                        return;
                    }
                    // Records whether the drawing was already open before the batch reached it.
                    // Later phases use this to decide whether to close and discard the drawing and
                    // whether to save it.
                    _unitBatchWasOpen = openDoc != null;
                    // With _batchOpenOnly set, a drawing that is closed is skipped and is never
                    // opened.
                    if (openDoc == null && _batchOpenOnly)
                    {
                        _unitBatchSkipped++;
                        _unitBatchNotes.Add(name + " — closed since the Save; it takes it when it opens");
                        Log("Δ › skipped " + name + " — " + _unitBatchNotes[_unitBatchNotes.Count - 1] + ".");
                        _unitBatchAt++;
                        return;
                    }
                    if (openDoc == null)
                    {
                        // A missing file and a file that SafeDwg.HeldElsewhere reports are both
                        // skipped before any open is tried. The note tells the two cases apart by
                        // File.Exists.
                        if (!File.Exists(path) || SafeDwg.HeldElsewhere(path))
                        {
                            _unitBatchSkipped++;
                            _unitBatchNotes.Add(name + (File.Exists(path) ? " is open in another AutoCAD" : " is missing"));
                            Log("Δ › skipped " + name + " — " + _unitBatchNotes[_unitBatchNotes.Count - 1] + ".");
                            _unitBatchAt++;
                            return;
                        }
                        try
                        {
                            // The false argument asks for a writable open. Phase 1 still reads
                            // IsReadOnly afterwards and skips the drawing if it came up read-only.
                            docs.Open(path, false);
                        }
                        catch (Exception ex)
                        {
                            _unitBatchSkipped++;
                            _unitBatchNotes.Add(name + " could not be opened (" + ex.Message + ")");
                            Log("Δ › skipped " + name + " — could not be opened.");
                            _unitBatchAt++;
                            return;
                        }
                        Log("Δ › " + (_unitBatchAt + 1) + " of " + _unitBatch.Count + " · " + name + " — opening…");
                    }
                    else if (docs.MdiActiveDocument != openDoc)
                    {
                        docs.MdiActiveDocument = openDoc;
                    }
                    _unitBatchPhase = 1;
                    // Phase 1 has SettleHealthHeartbeatSec seconds to find this drawing in front
                    // and quiet before the drawing counts as skipped.
                    _unitBatchWaitUntil = DateTime.Now.AddSeconds(SettleHealthHeartbeatSec);
                    return;
                }

                // 1 — the drawing is in front: run the command, or go straight to the save
                if (_unitBatchPhase == 1)
                {
                    Document active = docs.MdiActiveDocument;
                    bool ready;
                    // Ready only when the active document is this path and Quiescence.Quiet
                    // returns true for it. Any other document in front counts as not ready.
                    if (active != null && DrawingFactsReader.SamePath(active.Name ?? "", path))
                        ready = Quiescence.Quiet(active);
                    else
                        ready = false;
                    if (!ready)
                    {
                        // Until the deadline passes, this step just returns and is tried again on
                        // the next Idle call. After the deadline the drawing counts as skipped.
                        if (DateTime.Now > _unitBatchWaitUntil)
                        {
                            _unitBatchSkipped++;
                            _unitBatchNotes.Add(name + " never came to the front — AutoCAD may be asking something");
                            Log("Δ › " + name + " — AutoCAD is asking something, or it did not open; skipped.");
                            _unitBatchPhase = 0;
                            _unitBatchAt++;
                        }
                        return;
                    }
                    // If reading IsReadOnly throws, the drawing is treated as writable.
                    bool readOnly = false;
                    try
                    {
                        readOnly = active.IsReadOnly;
                    }
                    catch
                    {
                    }
                    if (readOnly)
                    {
                        _unitBatchSkipped++;
                        _unitBatchNotes.Add(name + " opened read-only");
                        Log("Δ › " + name + " opened read-only — skipped.");
                        // Only a drawing the batch opened itself is closed with its changes
                        // discarded. A drawing the user had open stays open.
                        if (!_unitBatchWasOpen)
                        {
                            try
                            {
                                active.CloseAndDiscard();
                            }
                            catch
                            {
                            }
                        }
                        _unitBatchPhase = 0;
                        _unitBatchAt++;
                        return;
                    }
                    // When DrawingLock.LockedHere returns true, the drawing is skipped and stays
                    // open.
                    if (DrawingLock.LockedHere())
                    {
                        _unitBatchSkipped++;
                        _unitBatchNotes.Add(name + " is locked — not this project's drawing");
                        Log("Δ › " + name + " is locked — skipped.");
                        _unitBatchPhase = 0;
                        _unitBatchAt++;
                        return;
                    }
                    // In save-only mode the result is preset to 1. Traced through phase 4: count 1
                    // is neither negative nor zero, the result log and the leave-open check are
                    // both passed over, and QSAVE is sent.
                    if (_batchSaveOnly)
                    {
                        _unitBatchResult = 1;
                        _unitBatchPhase = 4;
                        _unitBatchWaitUntil = DateTime.Now.AddSeconds(SettleHealthHeartbeatSec);
                        // Phase 4 gets two deadlines, a short settle deadline and a hard one of
                        // 600 seconds. Both go to BatchWait.GiveUp.
                        _unitBatchHardUntil = DateTime.Now.AddSeconds(600);
                        return;
                    }
                    // The result is reset before the command is queued, so phase 4 cannot take a
                    // value left over from the previous drawing.
                    _unitBatchResult = int.MinValue;
                    Document target = active;
                    // _batchPrep receives the path before the command runs. If it throws, the
                    // failure is noted and the drawing still goes on to its command.
                    if (_batchPrep != null)
                    {
                        try
                        {
                            _batchPrep(path);
                        }
                        catch (Exception ex)
                        {
                            Fault.Note("SuitePalette.UnitBatchStep — the batch's read", ex);
                        }
                    }
                    // The action and path are copied into locals, so the queued lambda uses the
                    // values from this moment. A later ResetBatch that nulls _batchAct does not
                    // change what runs.
                    Func<Document, string, int> batchAct = _batchAct;
                    string batchPath = path;
                    // The command name falls back to LSUNIT. The finally block stores -1 even when
                    // the action throws, so phase 4 sees a failure instead of waiting until it
                    // times out. The exception still leaves the lambda.
                    ActCommands.Run(_batchCommand ?? "LSUNIT", () =>
                    {
                        int result = -1;
                        try
                        {
                            // When no custom action is set, UnitFixApply is the default. It
                            // returns the number of tags re-measured, or -1.
                            result = batchAct != null ? batchAct(target, batchPath) : UnitFixApply(target);
                        }
                        finally
                        {
                            _unitBatchResult = result;
                        }
                    });
                    _unitBatchPhase = 4;
                    _unitBatchWaitUntil = DateTime.Now.AddSeconds(SettleHealthHeartbeatSec);
                    _unitBatchHardUntil = DateTime.Now.AddSeconds(600);
                    return;
                }

                // 4 — wait for the command's result, then save or leave open
                if (_unitBatchPhase == 4)
                {
                    Document doc = openDoc;
                    // Keeps waiting while no result has arrived or while the drawing is no longer
                    // open. The branches after this one therefore always have a non-null doc.
                    if (_unitBatchResult == int.MinValue || doc == null)
                    {
                        bool busy = false;
                        try
                        {
                            string inProgress = "";
                            try
                            {
                                // A non-empty CommandInProgress counts as busy. If reading it
                                // throws, it is treated as empty.
                                inProgress = doc == null ? "" : (doc.CommandInProgress ?? "");
                            }
                            catch
                            {
                                inProgress = "";
                            }
                            // Busy when a modal dialog is up, when execution is inside
                            // ActCommands, when a command is in progress, or when the batch
                            // command is still pending. An exception while checking counts as not
                            // busy.
                            busy = ActCommands.ModalNow || ActCommands.Inside || inProgress.Length > 0 || ActCommands.Pending(_batchCommand ?? "LSUNIT");
                        }
                        catch
                        {
                            busy = false;
                        }
                        // BatchWait.GiveUp decides whether to stop waiting, from the
                        // missing-document and busy flags and the two deadlines. When it gives up,
                        // the drawing is skipped and is neither saved nor closed.
                        if (BatchWait.GiveUp(false, doc == null, busy, DateTime.Now, _unitBatchWaitUntil, _unitBatchHardUntil))
                        {
                            _unitBatchSkipped++;
                            _unitBatchNotes.Add(name + " — " + (_batchAct == null ? "the unit command" : "its command") + " did not run; left open");
                            Log("Δ › " + name + " — " + (_batchAct == null ? "the unit command" : "its command") + " did not run; skipped, left open for you.");
                            _unitBatchPhase = 0;
                            _unitBatchAt++;
                        }
                        return;
                    }
                    int count = _unitBatchResult;
                    // The result is consumed and reset to the sentinel, so it cannot be read again
                    // for the next drawing.
                    _unitBatchResult = int.MinValue;
                    // A negative result always means failure. Zero means "nothing to do" only when
                    // _batchZeroIsNothing is set. Otherwise a 0 is logged, for example as "0 tags
                    // re-measured", and the drawing is still saved.
                    if (count < 0 || (count == 0 && _batchZeroIsNothing))
                    {
                        _unitBatchSkipped++;
                        _unitBatchNotes.Add(name + (count < 0 ? (_batchAct == null ? " — the unit could not be set" : " — it could not be done") : " — nothing left to do in it"));
                        if (!_unitBatchWasOpen)
                        {
                            try
                            {
                                // doc cannot be null here, because the null case returned in the
                                // waiting branch above.
                                doc.CloseAndDiscard();
                            }
                            catch
                            {
                            }
                        }
                        _unitBatchPhase = 0;
                        _unitBatchAt++;
                        return;
                    }
                    // Minutes are truncated, so for the first minute no time is shown.
                    int minutes = (int)(DateTime.Now - _unitBatchStarted).TotalMinutes;
                    // The estimate is elapsed minutes divided by drawings already passed, times
                    // drawings left including this one. For example, 10 minutes at index 4 of 12
                    // gives 10/4*8, which is 20 minutes. At index 0 no estimate is given.
                    int left = _unitBatchAt > 0 ? (int)((DateTime.Now - _unitBatchStarted).TotalMinutes / _unitBatchAt * (_unitBatch.Count - _unitBatchAt)) : 0;
                    if (!_batchSaveOnly)
                    {
                        Log("Δ › " + (_unitBatchAt + 1) + " of " + _unitBatch.Count + " · " + name + " — "
                            + (_batchSay != null ? _batchSay(count) : "unit set, " + count + " tag" + (count == 1 ? "" : "s") + " re-measured")
                            + (minutes > 0 ? " · " + minutes + " min" + (left > 0 ? " · about " + left + " min left" : "") : "") + ".");
                    }
                    if (!_batchSaveOnly)
                    {
                        // Outside save-only mode, a drawing the user had open is left unsaved
                        // unless _batchSaveOpen is set. _batchLeaveOpen leaves every drawing
                        // unsaved. Either way the drawing counts as done.
                        if ((_unitBatchWasOpen && !_batchSaveOpen) || _batchLeaveOpen)
                        {
                            Log("Δ › " + name + (_unitBatchWasOpen ? " was open — left open, not saved." : " — left open for you to look at, not saved."));
                            _unitBatchDone++;
                            _unitBatchPhase = 0;
                            _unitBatchAt++;
                            return;
                        }
                    }
                    QueuedCommand.Mark();
                    // "_." calls the built-in English command name, and the trailing space ends
                    // the command. The flags activate the document and turn off echo.
                    doc.SendStringToExecute("_.QSAVE ", true, false, false);
                    _unitBatchPhase = 2;
                    // The save has 120 seconds to show up as DBMOD 0 before the drawing is left
                    // open.
                    _unitBatchWaitUntil = DateTime.Now.AddSeconds(120);
                    return;
                }

                // 2 — the save is sent; wait for it to land
                if (_unitBatchPhase == 2)
                {
                    Document active = docs.MdiActiveDocument;
                    bool saved = false;
                    try
                    {
                        // GetSystemVariable reads the active document, so the path and quiet
                        // checks must pass first. DBMOD equal to 0 means there are no unsaved
                        // changes, and that is taken as the save having landed.
                        if (active != null && DrawingFactsReader.SamePath(active.Name ?? "", path) && Quiescence.Quiet(active))
                        {
                            object dbmod = AcApp.GetSystemVariable("DBMOD");
                            saved = dbmod != null && Convert.ToInt32(dbmod) == 0;
                        }
                    }
                    catch
                    {
                        saved = false;
                    }
                    if (!saved)
                    {
                        // A save that times out is noted, but it is counted neither as done nor as
                        // skipped.
                        if (DateTime.Now > _unitBatchWaitUntil)
                        {
                            _unitBatchNotes.Add(name + " — the save did not finish; left open");
                            Log("Δ › " + name + " — the save did not finish; left open for you.");
                            _unitBatchPhase = 0;
                            _unitBatchAt++;
                        }
                        return;
                    }
                    Log("Δ › saved " + name + ".");
                    // Phase 3 has no check of its own. Any phase value other than 0, 1, 4 and 2
                    // falls through to the closing code on the next Idle call.
                    _unitBatchPhase = 3;
                    return;
                }

                // 3 — saved: close what the batch opened, then the next drawing
                if (openDoc != null && _unitBatchWasOpen)
                {
                    // A drawing the user had open is saved and stays open.
                    Log("Δ › " + name + " was open — saved, left open.");
                }
                else if (openDoc != null)
                {
                    try
                    {
                        // The batch opened this drawing and the save has already landed, so
                        // discarding only closes the window.
                        openDoc.CloseAndDiscard();
                        Log("Δ › closed " + name + ".");
                    }
                    catch (Exception ex)
                    {
                        // If closing fails, that is recorded in the notes, and the drawing still
                        // counts as done.
                        _unitBatchNotes.Add(name + " stayed open (" + ex.Message + ")");
                    }
                }
                _unitBatchDone++;
                _unitBatchPhase = 0;
                _unitBatchAt++;
            }
            catch (Exception ex)
            {
                // Any exception ends the whole batch, and its message becomes the last note in the
                // summary.
                Fault.Note("SuitePalette.UnitBatchStep", ex);
                _unitBatchNotes.Add("stopped by an error: " + ex.Message);
                FinishUnitBatch();
            }
        }

        /// <summary>
        /// stoppedAfter is set only when Esc stopped the run with drawings both behind and ahead.
        /// For 12 drawings and Esc pressed during the 5th, it names the 5th and reports "5 of 12
        /// done", a count that includes skipped drawings.
        /// </summary>
        private void FinishUnitBatch()
        {
            Unhook();
            int total = _unitBatch == null ? 0 : _unitBatch.Count;
            string stoppedAfter = _unitBatchCancel && _unitBatchAt < total && _unitBatchAt > 0 ? Path.GetFileName(_unitBatch[_unitBatchAt - 1]) : null;
            string summary = "Δ › " + (_unitBatchWhat ?? "Open & Fix All") + " — " + _unitBatchDone + (_batchSaveOnly ? " saved" : " fixed")
                + (_unitBatchSkipped > 0 ? " · " + _unitBatchSkipped + " skipped: " + string.Join("; ", _unitBatchNotes.ToArray()) : "")
                + (stoppedAfter != null ? " · stopped after " + stoppedAfter + " — " + _unitBatchAt + " of " + total + " done; the rest keep their rows" : "") + ".";
            Log(summary);
            Action then;
            try
            {
                // The drawing that was active when the batch began is brought back only if it is
                // still open and is not already in front.
                if (!string.IsNullOrEmpty(_unitBatchBack))
                {
                    Document back = DrawingFactsReader.OpenDocFor(_unitBatchBack);
                    DocumentCollection docs = AcApp.DocumentManager;
                    if (back != null && docs.MdiActiveDocument != back)
                    {
                        docs.MdiActiveDocument = back;
                        Log("Δ › back in " + Path.GetFileName(_unitBatchBack) + ".");
                    }
                }
            }
            catch
            {
            }
            // The state is cleared before the follow-up runs. A null _unitBatch lets BeginBatch
            // accept a new batch and makes any leftover Idle call unhook.
            _unitBatch = null;
            _unitBatchPhase = 0;
            _unitBatchTold = -1;
            // Read before TakeBatchThen, because ResetBatch inside it nulls _batchAct.
            bool acted = _batchAct != null;
            // TakeBatchThen clears every option before the follow-up is invoked at the end, so a
            // follow-up that starts another batch begins from default options.
            then = TakeBatchThen();
            if (acted)
            {
                try
                {
                    LiveCount.MarkSuspect();
                }
                catch
                {
                }
            }
            try
            {
                // The rebind and the suspect mark run after every batch, whether or not a custom
                // action ran. Failures here are ignored.
                LiveCount.Rebind(null, null);
                LiveCount.MarkSuspect();
            }
            catch
            {
            }
            TellHealthBatch();
            AfterDeltaDoor(null);
            // The follow-up runs last, after the summary, the return to the first drawing and the
            // Health update.
            if (then != null)
                then();
        }

        /// <summary>
        /// Puts every per-run option back to its default. Callers set the ones they need before
        /// each BeginBatch.
        /// </summary>
        private void ResetBatch()
        {
            _batchAct = null;
            _batchPrep = null;
            _batchCommand = null;
            _batchSay = null;
            _batchZeroIsNothing = false;
            _batchThen = null;
            _batchNoSnap = false;
            _batchSaveOnly = false;
            _batchSaveOpen = false;
            _batchLeaveOpen = false;
            _batchOpenOnly = false;
        }

        /// <summary>
        /// Copies done, skipped and notes, so the follow-up sees the totals from this finish even
        /// if a new batch starts later. The returned action notes any exception the follow-up
        /// throws instead of letting it escape.
        /// </summary>
        private Action TakeBatchThen()
        {
            Action<int, int, List<string>> then = _batchThen;
            int done = _unitBatchDone;
            int skipped = _unitBatchSkipped;
            List<string> notes = _unitBatchNotes != null ? new List<string>(_unitBatchNotes) : new List<string>();
            ResetBatch();
            if (then == null)
                return null;
            return () =>
            {
                try
                {
                    then(done, skipped, notes);
                }
                catch (Exception ex)
                {
                    Fault.Note("SuitePalette.FinishUnitBatch — what follows the batch", ex);
                }
            };
        }

        /// <summary>
        /// Calling this more than once has no further effect. Removing a handler that is not
        /// attached does nothing, and the Esc removal is guarded by its flag.
        /// </summary>
        private void Unhook()
        {
            try
            {
                AcApp.Idle -= UnitBatchStep;
            }
            catch
            {
            }
            if (_unitBatchEscHooked)
            {
                try
                {
                    AcApp.PreTranslateMessage -= UnitBatchKey;
                }
                catch
                {
                }
                _unitBatchEscHooked = false;
            }
        }

        /// <summary>
        /// Returns -1 when the project's unit has no matching UnitsValue or when it cannot be
        /// written. Otherwise it returns the number of tags re-measured, which is 0 if the refresh
        /// throws. The unit is written under a document lock inside UndoGroup.ActLock.
        /// </summary>
        private int UnitFixApply(Document doc)
        {
            string unitName = ThumbnailService.ProjectUnitName() ?? "?";
            UnitsValue unit;
            if (!TryUnitValue(unitName, out unit))
            {
                // An unmappable unit name, including the "?" used when there is none, is reported
                // in PjOut before anything is changed.
                PjOut.Text = "the project's unit (" + unitName + ") is not one I can write into a drawing.";
                return -1;
            }
            int count = 0;
            using (UndoGroup.ActLock(doc))
            {
                try
                {
                    using (doc.LockDocument())
                    {
                        doc.Database.Insunits = unit;
                    }
                }
                catch (Exception ex)
                {
                    Flash("could not set the unit: " + ex.Message);
                    return -1;
                }
                try
                {
                    // A failed refresh leaves count at 0. The unit stays written, and by default
                    // the drawing is still saved.
                    count = LandscapeSuite.Drawing.CalloutPlacer.RefreshHatchTagAreas();
                }
                catch
                {
                }
            }
            try
            {
                // After the unit is set, the setting under the key that UnitAckKeyFor returns for
                // this drawing is overwritten. Nothing is written when no key is returned.
                string ackKey = ThumbnailService.UnitAckKeyFor(doc.Name ?? "");
                if (ackKey != null)
                    Db.SetSetting(ackKey, "");
            }
            catch
            {
            }
            return count;
        }

        /// <summary>
        /// Logs the text and then calls AfterJobChanged. A failure in either is noted rather than
        /// thrown.
        /// </summary>
        private void NoteConflict(string text)
        {
            try
            {
                Log("Δ › " + text);
                AfterJobChanged();
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.NoteConflict", ex);
            }
        }

        /// <summary>
        /// _builtOf is cleared before RenderAllSchedules, so the schedules are rebuilt instead of
        /// reused. Any failure in this sequence is ignored.
        /// </summary>
        private void RefreshDeltaCards()
        {
            try
            {
                ReloadLibrary();
                RefreshDeltaMap(true);
                _builtOf.Clear();
                RenderAllSchedules(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The Delta status properties are set first, so they are current even when no project is
        /// open. Each row builder sits in its own try, so one failing family does not drop the
        /// others. unitPaths collects the paths of the unit rows and is passed to four of the later
        /// builders.
        /// </summary>
        internal List<LandscapeSuite.Core.Problem> DeltaFindings()
        {
            var problems = new List<LandscapeSuite.Core.Problem>();
            // The set of current keys is rebuilt on every call. The post-pass and the mute expiry
            // below read it.
            _deltaKeysNow.Clear();
            Project project = Db.GetCurrentProject();
            DeltaLastRead = _deltaReadAt;
            DeltaCouldNotRead = _deltaUnread;
            DeltaNoDrawingOpen = !AnyDrawingOpen();
            DeltaReadFromSave = new List<string>(DrawingScanner.LastReadFromSave ?? new List<string>());
            // With no project, an empty list is returned and _deltaLast is left as it was.
            if (project == null)
                return problems;

            Dictionary<string, DrawingScanInfo> scans = ScanIndex();
            var unitPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (LandscapeSuite.Core.Problem problem in UnitFindings(project, scans))
                {
                    problems.Add(problem);
                    // A null path is stored as an empty string.
                    unitPaths.Add(problem.Path ?? "");
                }
            }
            catch (Exception ex)
            {
                Fault.Note("DeltaFindings — the unit rows did not build", ex);
            }
            try
            {
                problems.AddRange(UnreadFindings(scans, unitPaths));
            }
            catch (Exception ex)
            {
                Fault.Note("DeltaFindings — the unread rows did not build", ex);
            }
            try
            {
                problems.AddRange(ConflictFindings(scans, unitPaths));
            }
            catch (Exception ex)
            {
                Fault.Note("DeltaFindings — the conflict rows did not build", ex);
            }
            try
            {
                problems.AddRange(TagFindings(scans, unitPaths));
            }
            catch (Exception ex)
            {
                Fault.Note("DeltaFindings — the tag rows did not build", ex);
            }
            try
            {
                problems.AddRange(VariantRuleFindings());
            }
            catch (Exception ex)
            {
                Fault.Note("DeltaFindings — the variant rule rows did not build", ex);
            }
            try
            {
                problems.AddRange(UntaggedFindings(scans, unitPaths));
            }
            catch (Exception ex)
            {
                Fault.Note("DeltaFindings — the missing-tag rows did not build", ex);
            }

            DateTime now = DateTime.Now;
            foreach (LandscapeSuite.Core.Problem problem in problems)
            {
                // Rows without a key are left out of the post-pass but stay in the returned list.
                if (problem == null || string.IsNullOrEmpty(problem.Key))
                    continue;
                // A row still carrying the generic "Δ" producer gets its family's word from
                // DeltaFamily.Word.
                if (problem.Producer == "Δ" && !string.IsNullOrEmpty(problem.Family))
                    problem.Producer = DeltaFamily.Word(problem.Family);
                _deltaKeysNow.Add(problem.Key);
                DateTime fixedAt;
                // A key fixed less than SettleHealthHeartbeatSec seconds ago that shows up again
                // is marked as undone. An older entry is removed once its key is seen again.
                // Entries whose key does not reappear are kept.
                if (_deltaFixedAt.TryGetValue(problem.Key, out fixedAt))
                {
                    if ((now - fixedAt).TotalSeconds < SettleHealthHeartbeatSec)
                        problem.Undone = "undone a moment ago";
                    else
                        _deltaFixedAt.Remove(problem.Key);
                }
            }
            // Mutes are expired only when _deltaRanClean is set. ExpireInStore receives this
            // call's key set, and a non-zero result is logged.
            if (_deltaRanClean)
            {
                try
                {
                    int expired = DeltaMutes.ExpireInStore(_deltaKeysNow);
                    if (expired > 0)
                        Log("Δ › " + expired + " mute" + (expired == 1 ? "" : "s") + " expired — the finding is gone.");
                }
                catch (Exception ex)
                {
                    Fault.Note("DeltaFindings — the mute expiry did not run", ex);
                }
            }
            _deltaLast = problems;
            return problems;
        }

        /// <summary>
        /// Groups the style conflicts by DefId, VariantKey, Kind and Delta family, and builds one
        /// finding per group. Conflicts with no DefId, or whose family comes back null, are
        /// dropped. If building a group throws, the group becomes a blocking "unread" row instead.
        /// </summary>
        private List<LandscapeSuite.Core.Problem> ConflictFindings(Dictionary<string, DrawingScanInfo> scans, HashSet<string> unitPaths)
        {
            var problems = new List<LandscapeSuite.Core.Problem>();
            if (_conflicts == null || _conflicts.Count == 0)
                return problems;

            var groups = new List<List<StyleConflict>>();
            var byKey = new Dictionary<string, List<StyleConflict>>(StringComparer.Ordinal);
            foreach (StyleConflict conflict in _conflicts)
            {
                if (conflict == null || string.IsNullOrEmpty(conflict.DefId))
                    continue;
                string kind = conflict.Kind ?? "";
                // For the kinds h1, h2 and ph, the second argument is true when the conflict is a
                // Notice or has an empty Current. For every other kind it is false.
                string family = AuditRules.DeltaFamilyOf(kind, (kind == "h1" || kind == "h2" || kind == "ph") && (conflict.Notice || string.IsNullOrEmpty(conflict.Current)));
                if (family == null)
                    continue;
                // The key parts are joined with newlines. The separate groups list keeps the
                // groups in the order they first appear.
                string key = conflict.DefId + "\n" + conflict.VariantKey + "\n" + kind + "\n" + family;
                List<StyleConflict> group;
                if (!byKey.TryGetValue(key, out group))
                {
                    group = new List<StyleConflict>();
                    byKey[key] = group;
                    groups.Add(group);
                }
                group.Add(conflict);
            }
            // The grouped lists pass through LaidAreaRow.Fold, keyed by Kind and by DefId plus
            // VariantKey, before any findings are built.
            groups = LandscapeSuite.Core.Laying.LaidAreaRow.Fold<StyleConflict>(groups, c => c.Kind, c => c.DefId + "\n" + c.VariantKey);

            // The memo is shared by every FindingFor call in this pass.
            var memo = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach (List<StyleConflict> group in groups)
            {
                try
                {
                    LandscapeSuite.Core.Problem problem = FindingFor(group, scans, unitPaths, memo);
                    if (problem != null)
                        problems.Add(problem);
                }
                catch (Exception ex)
                {
                    StyleConflict first = group[0];
                    Fault.Note("DeltaFindings — " + (first.DefName ?? first.DefId) + " / " + first.Kind, ex);
                    // This error row is keyed "delta:<DefId>:<Kind>:err". It ranks 3, blocks, sets
                    // CouldNotRun, and its text carries the exception message.
                    problems.Add(new LandscapeSuite.Core.Problem
                    {
                        Producer = "Δ",
                        Key = "delta:" + first.DefId + ":" + first.Kind + ":err",
                        Family = "unread",
                        ItemId = first.DefId,
                        Kind = first.Kind,
                        Sev = Severity.Blocks,
                        Rank = 3,
                        Icon = DeltaFamily.Glyph("unread"),
                        CouldNotRun = true,
                        Text = (first.DefName ?? "an item") + " — this item could not be checked (" + ex.Message + "). Read All Drawings Again in Health."
                    });
                }
            }
            return problems;
        }
    }
}
