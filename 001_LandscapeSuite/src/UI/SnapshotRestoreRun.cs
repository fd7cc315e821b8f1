using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.Snapshots;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// SnapshotRestoreRun — carries the restore out, and waits for it.
    ///
    /// A restore is not done in a loop inside the command: it carries on
    /// one move at a time while AutoCAD is idle, and waits while a
    /// command is running in the drawing in front.
    ///
    /// The moves, in order: the drawings asked for are saved, a
    /// snapshot of now is taken (to show afterwards what there was),
    /// the open drawings are closed, their files are put back from the
    /// snapshot, and the closed drawings are opened again. A drawing
    /// that did not close keeps its file as it is.
    /// </summary>
    internal static class SnapshotRestoreRun
    {
        private sealed class Run
        {
            public Snap Snap;
            public List<Item> Items;
            public List<SnapshotRestore.Dwg> Dwgs;
            public List<SnapshotRestore.Step> Steps;
            public int At;
            public bool Save;
            public List<SnapshotRestore.Dwg> ToSave;
            public List<SnapshotRestore.Dwg> ToClose;
            public int SaveAt, CloseAt;
            public bool SaveSent, CloseTried;
            /// <summary>
            /// Every wait is measured against this time; each move resets it to a new limit.
            /// </summary>
            public DateTime Until;      // when the current move is given up
            public string BackTo;       // the drawing that was in front

            public readonly List<string> Done = new List<string>();
            public readonly List<string> NotDone = new List<string>();
            public readonly List<string> Reopened = new List<string>();
            /// <summary>
            /// Paths compare without case, as Windows file paths do.
            /// </summary>
            public readonly HashSet<string> Closed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> NotClosed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public Snap Now;
        }

        private static Run _run;

        public static bool Busy { get { return _run != null; } }

        public static bool Start(Snap snap, List<Item> items, List<SnapshotRestore.Dwg> dwgs,
                                 bool save, out string why)
        {
            why = null;
            // Only one restore at a time, since the run is kept in one static field.
            if (_run != null)
            {
                why = "a restore is already under way — it says on the command line when it is done";
                return false;
            }

            Run x = new Run
            {
                Snap = snap, Items = items, Dwgs = dwgs, Save = save,
                Steps = SnapshotRestore.Steps(dwgs, save),
                ToSave = SnapshotRestore.ToSave(dwgs, save),
                ToClose = SnapshotRestore.OpenHere(dwgs),
                Until = DateTime.Now.AddSeconds(120),
            };
            try
            {
                Document d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Only a drawing that has been saved to a file gives a path here; an unsaved front
                // drawing gives none.
                string front = d == null ? null : DrawingPath.Saved(d.Name);
                // The drawing in front is put back in front afterwards —
                // unless it is one of the drawings being restored.
                if (front != null && !dwgs.Any(f => DrawingFactsReader.SamePath(f.Path, front)))
                    x.BackTo = front;
            }
            catch { x.BackTo = null; }

            // The run is set before hooking Idle, so the first idle turn finds it; if hooking
            // fails, it is cleared again.
            _run = x;
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle; }
            catch (System.Exception e) { _run = null; why = "the restore could not start (" + e.Message + ")"; return false; }

            Line("Restore › " + string.Join(", ", dwgs.Select(d => d.Name).ToArray()) + " from " + snap.Name + ": "
                 + (x.ToSave.Count > 0 ? "saving " + string.Join(", ", x.ToSave.Select(d => d.Name).ToArray()) + " first, then "
                                       : "")
                 + "a snapshot of now, then "
                 + (x.ToClose.Count == 1 ? x.ToClose[0].Name + " is closed, put back and opened again"
                                         : "the open drawings are closed, put back and opened again") + ".");
            return true;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            Run r = _run;
            // The handler can still fire after the run has ended; it then only unhooks itself.
            if (r == null) { Unhook(); return; }
            try { StepOnce(r); }
            catch (System.Exception x)
            {
                Fault.Note("SnapshotRestoreRun", x);
                // Any error stops the whole run; what was already done stays done and is listed.
                r.NotDone.Add("stopped by an error: " + x.Message);
                Finish(r);
            }
        }

        private static void StepOnce(Run r)
        {
            DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            Document front = dm.MdiActiveDocument;

            // Nothing is done while a command is running in the drawing in front.
            if (front != null && !string.IsNullOrEmpty(Cmd(front)))
            {
                if (Late(r)) Stop(r, "a command kept running in " + Nm(front.Name));
                return;
            }

            // The steps end with Done, which no case takes, so reaching it falls out of the
            // switch to Finish; clamping only keeps the index in range.
            SnapshotRestore.Step step = r.Steps[Math.Min(r.At, r.Steps.Count - 1)];
            switch (step)
            {
                case SnapshotRestore.Step.Save:
                {
                    // All drawings are saved, or there were none to save; the next move gets 60
                    // seconds.
                    if (r.SaveAt >= r.ToSave.Count) { Next(r, 60); return; }
                    SnapshotRestore.Dwg item = r.ToSave[r.SaveAt];
                    Document d = DrawingFactsReader.OpenDocFor(item.Path);
                    if (d == null) { Stop(r, item.Name + " closed before it was saved"); return; }

                    if (!r.SaveSent)
                    {
                        // The drawing is brought to the front before its save is sent.
                        if (!ReferenceEquals(front, d))
                        {
                            // Switching the front drawing takes effect on a later idle turn, so
                            // this turn ends and the next one checks again.
                            dm.MdiActiveDocument = d;
                            if (Late(r)) Stop(r, item.Name + " did not come to the front to be saved");
                            return;
                        }

                        // The save is sent as a queued command, run once this turn gives control
                        // back; it does not finish within this call.
                        QueuedCommand.Mark();
                        d.SendStringToExecute("_.QSAVE ", true, false, false);
                        r.SaveSent = true;
                        // Each save gets its own 120 seconds, counted from when it was sent.
                        r.Until = DateTime.Now.AddSeconds(120);
                        return;
                    }

                    // The save counts as done once no command is running in
                    // the drawing and it has no unsaved changes left.
                    if (!string.IsNullOrEmpty(Cmd(d)) || SnapshotTake.Dirty(d))
                    {
                        // Still going, or AutoCAD is asking something — keep
                        // waiting until the time runs out.
                        if (Late(r)) Stop(r, item.Name + " was not saved (AutoCAD may be asking something)");
                        return;
                    }
                    Line("Restore › saved " + item.Name + ".");
                    r.SaveAt++;
                    r.SaveSent = false;
                    r.Until = DateTime.Now.AddSeconds(120);
                    return;
                }

                case SnapshotRestore.Step.Snapshot:
                {
                    Snap now; string whyNot;
                    // The snapshot of now covers the same files that are about to be replaced, so
                    // the final report can point to it.
                    now = SnapshotTake.Automatic(r.Items.Select(i => i.Original),
                                                 "Restoring " + r.Snap.Name, out whyNot);
                    if (now == null) { Stop(r, "the snapshot of now could not be taken" + (whyNot != null ? " (" + whyNot + ")" : "")); return; }
                    r.Now = now;
                    Next(r, 30);
                    return;
                }

                case SnapshotRestore.Step.Close:
                {
                    if (r.CloseAt >= r.ToClose.Count) { Next(r, 30); return; }
                    SnapshotRestore.Dwg item = r.ToClose[r.CloseAt];
                    Document d = DrawingFactsReader.OpenDocFor(item.Path);
                    // A drawing found already closed counts as closed by this run, so it is opened
                    // again afterwards.
                    if (d == null) { r.Closed.Add(item.Path); r.CloseAt++; r.CloseTried = false; r.Until = DateTime.Now.AddSeconds(30); return; }

                    // CloseAndDiscard has been asked for; each idle turn checks again whether the
                    // drawing has gone, until the 30 seconds run out.
                    if (r.CloseTried)
                    {
                        // A close that was asked for and did not happen in
                        // time is left behind and named.
                        if (Late(r))
                        {
                            r.NotDone.Add(item.Name + " (it did not close)");
                            r.NotClosed.Add(item.Path);
                            r.CloseAt++; r.CloseTried = false; r.Until = DateTime.Now.AddSeconds(30);
                        }
                        return;
                    }
                    // A command still running in the drawing is waited out until the deadline; the
                    // drawing is then named as not closed and the move goes on to the next one.
                    if (!string.IsNullOrEmpty(Cmd(d))) { if (Late(r)) { r.NotDone.Add(item.Name + " (it did not close: a command was running in it)"); r.NotClosed.Add(item.Path); r.CloseAt++; r.Until = DateTime.Now.AddSeconds(30); } return; }
                    r.CloseTried = true;
                    // The drawing is closed without saving, which is why the save move comes first
                    // when saving was asked for.
                    try { DocumentExtension.CloseAndDiscard(d); }
                    catch (System.Exception x) { r.NotDone.Add(item.Name + " (it did not close: " + x.Message + ")"); r.NotClosed.Add(item.Path); r.CloseAt++; r.CloseTried = false; return; }
                    Line("Restore › closed " + item.Name + ".");
                    return;
                }

                case SnapshotRestore.Step.Replace:
                {
                    foreach (Item it in r.Items)
                    {
                        string who = Nm(it.Original);
                        // A drawing that did not close has its file left as it is.
                        if (r.NotClosed.Any(x => DrawingFactsReader.SamePath(x, it.Original))) continue;
                        bool openGo = false;
                        try { openGo = DrawingFactsReader.OpenDocFor(it.Original) != null; }
                        catch { openGo = true; }
                        string why;
                        // Each file is copied back from its place inside the snapshot folder; one
                        // that fails is named and the rest carry on.
                        if (SafeDwg.ReplaceFromCopy(Path.Combine(r.Snap.Folder, it.Rel), it.Original, openGo, out why))
                        { r.Done.Add(who); SheetFiles.Forget(it.Original); }
                        else r.NotDone.Add(who + " (" + why + ")");
                    }
                    Next(r, 60);
                    return;
                }

                case SnapshotRestore.Step.Reopen:
                {
                    // Each drawing is checked on its own; one that cannot be
                    // opened again does not stop the others.
                    foreach (SnapshotRestore.Dwg d in SnapshotRestore.ReopenOrder(r.Dwgs))
                    {
                        // Only drawings this run saw closed are opened again; one left open or
                        // never open here is left alone.
                        if (!r.Closed.Contains(d.Path)) continue;            // not closed here
                        if (DrawingFactsReader.OpenDocFor(d.Path) != null) continue;  // already open again
                        if (!File.Exists(d.Path)) continue;                   // not there to open
                        // Each drawing opens read-only if it was read-only before.
                        try { dm.Open(d.Path, d.ReadOnly); r.Reopened.Add(d.Name); }
                        catch (System.Exception e) { r.NotDone.Add(d.Name + " was put back but did not open again (" + e.Message + ") — open it yourself"); }
                    }
                    if (r.BackTo != null)
                    {
                        try
                        {
                            Document f = DrawingFactsReader.OpenDocFor(r.BackTo);
                            if (f != null) dm.MdiActiveDocument = f;
                        }
                        catch { }
                    }
                    Next(r, 10);
                    return;
                }
            }
            Finish(r);
        }

        // ---- pacing ----

        private static void Next(Run r, int seconds)
        { r.At++; r.Until = DateTime.Now.AddSeconds(seconds); }

        private static bool Late(Run r) { return DateTime.Now > r.Until; }

        // ---- the end of one restore ----

        private static void Stop(Run r, string why)
        {
            // The reason says whether anything had been closed or replaced yet.
            bool nothing = r.Steps.IndexOf(SnapshotRestore.Step.Close) < 0 || r.At < r.Steps.IndexOf(SnapshotRestore.Step.Close);
            r.NotDone.Add(why + (nothing ? " — nothing was closed or replaced" : ""));
            Finish(r);
        }

        private static void Finish(Run r)
        {
            // Unhooking and clearing _run come before the report, so a new restore can start as
            // soon as it is written.
            Unhook();
            _run = null;
            Line(SnapshotRestore.DoneLine(r.Snap.Name, r.Done, r.NotDone,
                 r.Now != null ? r.Now.Shown : null, r.Reopened));
        }

        // ---- the small parts ----

        private static void Unhook()
        { try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; } catch { } }

        private static string Cmd(Document d)
        { try { return d == null ? "" : (d.CommandInProgress ?? ""); } catch { return "?"; } }

        private static string Nm(string p) { return Path.GetFileNameWithoutExtension(p ?? "") ?? ""; }

        private static void Line(string s)
        {
            try
            {
                Document d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Messages go to whichever drawing is in front; with no drawing open, only the log
                // gets them.
                if (d != null) d.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n");
            }
            catch { }
            try { Fault.Act("snapshots › " + s); } catch { }
        }
    }
}
