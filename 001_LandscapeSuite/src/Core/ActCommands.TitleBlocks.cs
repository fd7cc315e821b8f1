/*
 * Registers AutoCAD commands for tiles, title blocks, sizes, land use, walkways and item cards,
 * most of which either hand over to Execute when an act is queued under their name or run a typed
 * body. The queue lookup takes Gate, and the typed bodies run with Inside and Current set, both
 * cleared in a finally. Later, TakeLater and RunLater form a second path: a Func<Task> body is
 * queued per command name in _later, the command is sent to the editor, and that command can then
 * take and await the body in its own command. Step commands refuse to run unless a sent flag or
 * pending state says they were requested. ActQueue keeps first-in-first-out acts per command name,
 * and ActPulse reports progress on long bodies and stops them on Esc.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Laying;
using LandscapeSuite.Drawing.SiteUse;
using LandscapeSuite.Drawing.Types;

using LandscapeSuite.Drawing.CarParks;
using LandscapeSuite.Drawing.Walkways;
using LandscapeSuite.UI;

namespace LandscapeSuite.Core
{
    public static partial class ActCommands
    {
        /// <summary>A queued run goes to Execute; a typed one opens the
        /// pending tile, or asks for one.</summary>
        [CommandMethod(ActCommands.TileEdit, CommandFlags.UsePickSet)]
        public static void CmdTileEdit()
        {
            // The lock covers only the lookup; Execute and the typed path below run after it is
            // released.
            bool queued;
            lock (Gate) queued = _queued.ContainsKey(TileEdit);
            if (queued)
            {
                // When an act waits under this name, the queued run takes over and the typed path
                // is skipped entirely.
                Execute(TileEdit); return;
            }

            // Inside and Current say that a suite command is running and which one; After uses
            // Current as its label, and the finally clears both even when the body throws.
            Inside = true;
            Current = TileEdit;
            try
            {
                // A tile handed over before the command is opened directly; with none, the typed
                // path asks for one.
                var ask = TileRoom.TakePending();
                if (ask != null) TileRoom.Open(ask);
                else TileRoom.Typed();
            }
            catch (Exception ex)
            {
                // The exception is recorded under the command's label, then its message is shown
                // on the command line.
                Fault.Note("ActCommands.LSTILEEDIT", ex);
                Say("LSTILEEDIT stopped: " + ex.Message);
            }
            finally { Inside = false; Current = null; }
        }

        private static readonly ActQueue _queued = new ActQueue();

        private static readonly object Gate = new object();

        /// <summary>The tile's read: a step that runs only when it was sent,
        /// never typed.</summary>
        [CommandMethod("LSTILESTEPREAD", CommandFlags.UsePickSet | CommandFlags.NoUndoMarker)]
        public static void CmdTileRead()
        {
            // A typed LSTILESTEPREAD finds the flag false and only prints a hint.
            if (!_tileReadSent)
            {
                Say("that is a step of the tile, never typed: double-click the tile's frame, or LSTILEEDIT opens the tile.");
                return;
            }
            // The flag is cleared before the read, so one send allows exactly one run, and it
            // stays cleared even if Read throws.
            _tileReadSent = false;
            // Unlike the save and close steps, the read runs without setting Inside or Current.
            try { PieceRun.Read(); }
            catch (Exception ex) { Fault.Note("ActCommands.LSTILESTEPREAD — the tile's read", ex); }
        }

        [CommandMethod(ActCommands.TileSave, CommandFlags.Modal)]
        public static void CmdTileSave()
        {
            // PieceRun.SavePending decides whether the save was requested; without it the command
            // prints a hint and changes nothing.
            if (!PieceRun.SavePending)
            {
                Say("that is a step of the tile, never typed: Save the Tile on the tile's tab keeps it; LSTILEEDIT opens the tile.");
                return;
            }
            Inside = true; Current = TileSave;
            try { PieceRun.Save(); }
            catch (Exception ex) { Fault.Note("ActCommands.LSTILESTEPSAVE — Save the Tile", ex); }
            finally { Inside = false; Current = null; }
        }

        // ---- Sent, never registered till now: LSTILETIDY · LSTILESTEPROOM · LSTILESTEPDONE ·
        //      LSSITEBOUNDARY · LSSITEBUILDING · LSCARD ----

        /// <summary>Tidy Them on Health's Old Tile Frames row: the erase it queued, as one command
        /// so one Ctrl+Z puts it all back.</summary>
        [CommandMethod(ActCommands.TileTidy, CommandFlags.Modal)]
        public static void CmdTileTidy() { Execute(TileTidy); }

        /// <summary>The Block Editor opened on the tile: its room is set up. A step the tile sends,
        /// never typed.</summary>
        [CommandMethod(ActCommands.TileRoomStep, CommandFlags.Modal)]
        public static void CmdTileRoom()
        {
            // TakeRoomSent gates the run: false means the command did not come from the tile, so
            // only the hint is printed.
            if (!TileEditorRoom.TakeRoomSent())
            {
                Say("that is a step of the tile, never typed: LSTILEEDIT opens the tile.");
                return;
            }
            try { TileEditorRoom.Room(); }
            catch (Exception ex) { Fault.Note("ActCommands.LSTILESTEPROOM — the tile's room", ex); }
        }

        /// <summary>The Block Editor closed on the tile: what was drawn is saved, or the edit
        /// block goes. A step the tile sends, never typed.</summary>
        [CommandMethod(ActCommands.TileDoneStep, CommandFlags.Modal)]
        public static void CmdTileDone()
        {
            // Same gate as the room step, through TakeDoneSent; the close also marks Inside and
            // Current while Done runs.
            if (!TileEditorRoom.TakeDoneSent())
            {
                Say("that is a step of the tile, never typed: LSTILEEDIT opens the tile.");
                return;
            }
            Inside = true; Current = TileDoneStep;
            try { TileEditorRoom.Done(); }
            catch (Exception ex) { Fault.Note("ActCommands.LSTILESTEPDONE — the tile's close", ex); }
            finally { Inside = false; Current = null; }
        }

        /// <summary>
        /// Both site commands pass their typed body to Typed with the command name, with no queue
        /// check of their own.
        /// </summary>
        [CommandMethod(ActCommands.SiteBoundary, CommandFlags.Modal)]
        public static void CmdSiteBoundary() { Typed(SiteBoundary, SitePickCommand.TypedBoundary); }
        [CommandMethod(ActCommands.SiteBuilding, CommandFlags.Modal)]
        public static void CmdSiteBuilding() { Typed(SiteBuilding, SitePickCommand.TypedBuilding); }

        /// <summary>Open Its Card: the card of what the right-click menu or the double-click
        /// handed over, else of the pick set.</summary>
        [CommandMethod(ActCommands.Card, CommandFlags.UsePickSet)]
        public static void CmdCard()
        {
            try
            {
                // With no active document the command ends silently; Say would print nothing
                // either.
                var doc = CoreApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // Ids handed over by the context menu or double-click come first; only when none
                // are pending is the pick-first set read.
                var ids = HatchContextMenu.TakePending(doc);
                if (ids == null)
                {
                    var sel = doc.Editor.SelectImplied();
                    // A failed or empty pick-first set leaves ids null, which ends the command
                    // with a hint.
                    if (sel.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && sel.Value != null && sel.Value.Count > 0)
                        ids = sel.Value.GetObjectIds();
                }
                if (ids == null) { Say("Open Its Card: nothing picked — right-click a plant, an area or a kerb run."); return; }
                string id, vk, picked; bool found;
                // ReadCard runs in one transaction, committed after the read; id and vk go on to
                // the data sheet, picked is not used further.
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                { found = HatchContextMenu.ReadCard(tr, ids, out id, out vk, out picked); tr.Commit(); }
                if (!found) { Say("Open Its Card: what was picked is none of the suite's items — it has no card."); return; }
                // The palette is made sure of first; when OpenDataSheet is null no sheet opens and
                // no message is printed.
                PluginEntry.EnsurePalette();
                if (HatchContextMenu.OpenDataSheet != null) HatchContextMenu.OpenDataSheet(id, vk);
            }
            catch (Exception ex) { Stopped(Card, ex); }
        }

        /// <summary>
        /// Writes one line, prefixed with Brand.LinePrefix, to the active document's command line;
        /// with no document nothing is written, and any exception is swallowed so a failed message
        /// never disturbs the caller's own error handling.
        /// </summary>
        private static void Say(string s)
        {
            try
            {
                var doc = CoreApp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n");
            }
            catch { }
        }

        /// <summary>The typed title block opens through TypedTitleBlock when
        /// one is set; otherwise the command runs its queued body.</summary>
        [CommandMethod(ActCommands.TitleBlock)]
        public static void CmdTitleBlock()
        {
            // A set TypedTitleBlock runs and returns, even when it throws, so Execute is reached
            // only when the delegate is null.
            if (TypedTitleBlock != null)
            { try { TypedTitleBlock(); } catch (Exception ex) { Fault.Note("ActCommands.LSTITLEBLOCK", ex); } return; }
            Execute(ActCommands.TitleBlock);
        }

        [CommandMethod(ActCommands.TbPut)]
        public static void CmdTbPut()
        {
            // Queued acts go to Execute; otherwise the typed body below runs through Typed.
            bool queued;
            lock (Gate) queued = _queued.ContainsKey(TbPut);
            if (queued) { Execute(TbPut); return; }
            Typed(TbPut, () => TitleBlockAct.Put());
        }
        [CommandMethod(ActCommands.TbWriteThem)]
        public static void CmdTbWriteThem()
        {
            bool queued;
            lock (Gate) queued = _queued.ContainsKey(TbWriteThem);
            if (queued) { Execute(TbWriteThem); return; }
            // The stale and waiting blocks found by OfficeBlockHealth are passed straight to the
            // write.
            Typed(TbWriteThem, () => OfficeBlockWriteThem.Run(OfficeBlockHealth.StaleAndWaiting()));
        }
        [CommandMethod(ActCommands.TbFrame)]
        public static void CmdTbFrame()
        {
            bool queued;
            lock (Gate) queued = _queued.ContainsKey(TbFrame);
            if (queued) { Execute(TbFrame); return; }
            Typed(TbFrame, () => TitleFrame.Run());
        }
        /// <summary>
        /// No typed path: this command only runs what was queued for it.
        /// </summary>
        [CommandMethod(ActCommands.TbFrameLoad)]
        public static void CmdTbFrameLoad() { Execute(ActCommands.TbFrameLoad); }
        /// <summary>Register the body to run after the given command.</summary>
        public static void After(string command, Action act)
        {
            // A null act, an empty command or no active document returns without registering
            // anything.
            if (act == null || string.IsNullOrEmpty(command)) return;
            Document doc = null;
            try { doc = CoreApp.DocumentManager.MdiActiveDocument; } catch { doc = null; }
            if (doc == null) return;
            // The wait is registered inside the AutomaticActs scope, which is disposed as soon as
            // WaitForEnd returns; with no Current command, a fixed phrase names the act before it.
            using (AutomaticActs())
                WaitForEnd(doc, command, act, Current ?? "the act before it");
        }
        [CommandMethod(ActCommands.TbUpdate)]
        public static void CmdTbUpdate()
        {
            bool queued;
            lock (Gate) queued = _queued.ContainsKey(TbUpdate);
            if (queued) { Execute(TbUpdate); return; }
            Typed(TbUpdate, () => TitleBlockAct.Update(false, false));
        }
        [CommandMethod(ActCommands.TbImport)]
        public static void CmdTbImport()
        {
            bool queued;
            lock (Gate) queued = _queued.ContainsKey(TbImport);
            if (queued) { Execute(TbImport); return; }
            // Past the queue check, a set TypedTbImport runs and returns; only without it does
            // Execute run.
            if (TypedTbImport != null)
            { try { TypedTbImport(); } catch (Exception ex) { Fault.Note("ActCommands.LSTBIMPORT", ex); } return; }
            Execute(TbImport);
        }

        /// <summary>
        /// Queued acts, or a missing typed body, go to Execute; otherwise DrawingLock may refuse,
        /// and the typed body runs with Inside and Current set and errors passed to Stopped.
        /// </summary>
        private static void QueuedOr(string command, Action typed)
        {
            bool queued;
            lock (Gate) queued = _queued.ContainsKey(command);
            if (queued || typed == null) { Execute(command); return; }
            // A refusal ends the command before Inside is set, so there is nothing to reset.
            if (DrawingLock.Refuse(command)) return;
            Inside = true; Current = command;
            try { typed(); }
            catch (Exception ex) { Stopped(command, ex); }
            finally { Inside = false; Current = null; }
        }

        [CommandMethod(ActCommands.SizeStamp)]
        public static void CmdSizeStamp()
        {
            // The active document is read when the body runs, not when the command is registered.
            QueuedOr(SizeStamp, () => SizePieces.StampDrawing(CoreApp.DocumentManager.MdiActiveDocument));
        }
        [CommandMethod(ActCommands.SizeFollow)]
        public static void CmdSizeFollow()
        {
            QueuedOr(SizeFollow, () => LandscapeSuite.Drawing.Types.SizeFollow.Follow(CoreApp.DocumentManager.MdiActiveDocument, null));
        }
        /// <summary>
        /// These commands have no typed path and only run what was queued under their names.
        /// </summary>
        [CommandMethod(ActCommands.SizeKeep)]
        public static void CmdSizeKeep() { Execute(SizeKeep); }
        [CommandMethod(ActCommands.ThisOneSave)]
        public static void CmdThisOneSave() { Execute(ThisOneSave); }
        [CommandMethod(ActCommands.ThisOneHost)]
        public static void CmdThisOneHost() { Execute(ThisOneHost); }
        [CommandMethod(ActCommands.SizePutBack)]
        public static void CmdSizePutBack() { Execute(SizePutBack); }
        [CommandMethod(ActCommands.SizeKeepAs)]
        public static void CmdSizeKeepAs() { Execute(SizeKeepAs); }
        [CommandMethod(ActCommands.DrawingIdCmd)]
        public static void CmdDrawingId() { Execute(DrawingIdCmd); }
        [CommandMethod(ActCommands.PreviewTidyCmd)]
        public static void CmdPreviewTidy() { Execute(PreviewTidyCmd); }

        /// <summary>Queue the body for the command and send the command, so
        /// the body runs in its own command. False when nothing was sent.</summary>
        internal static bool Later(string command, Func<Task> body)
        {
            // Missing command, body or document returns false before anything is queued.
            if (string.IsNullOrEmpty(command) || body == null) return false;
            var doc = CoreApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            // One queue per command name, matched case-insensitively; TakeLater dequeues in the
            // order bodies were added.
            lock (Gate)
            {
                Queue<Func<Task>> q;
                if (!_later.TryGetValue(command, out q))
                    _later[command] = q = new Queue<Func<Task>>();
                q.Enqueue(body);
            }
            bool sent;
            try
            {
                // QueuedCommand.Mark runs before the send; the underscore and dot prefixes send
                // the global, undefined-bypassing command name, and the trailing space ends it
                // like Enter.
                QueuedCommand.Mark();
                doc.SendStringToExecute("_." + command + " ", true, false, true);
                sent = true;
            }
            catch (Exception ex)
            {
                // On a failed send the body just added is taken back out, so a later send of the
                // same command does not run it.
                lock (Gate)
                {
                    Queue<Func<Task>> q;
                    if (_later.TryGetValue(command, out q) && q.Count > 0)
                    {
                        // Queue has no Remove, so it is copied to a list, the first entry equal to
                        // body is removed and the rest kept in order: [A, B, body] becomes [A, B].
                        var rest = new List<Func<Task>>(q);
                        rest.Remove(body);
                        _later[command] = new Queue<Func<Task>>(rest);
                    }
                }
                Fault.Note("ActCommands.Later — " + command + " was not sent; nothing was done", ex);
                // The user is told to press it again; the message itself may fail without effect.
                try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + command + " did not start. Press it again.\n"); }
                catch { }
                sent = false;
            }
            return sent;
        }

        /// <summary>
        /// Returns false when the command has no queue or an empty one; emptied queues stay in
        /// _later and read as nothing queued.
        /// </summary>
        internal static bool TakeLater(string command, out Func<Task> body)
        {
            body = null;
            lock (Gate)
            {
                Queue<Func<Task>> q;
                if (!_later.TryGetValue(command, out q) || q.Count == 0) return false;
                body = q.Dequeue();
                return body != null;
            }
        }

        /// <summary>
        /// The log line is best effort; any exception from the body, thrown before or after its
        /// first await, goes to Stopped.
        /// </summary>
        internal static async Task RunLater(string command, Func<Task> body)
        {
            try { Fault.Act(command + " › the run, in its own command"); }
            catch { }
            try { await body(); }
            catch (Exception ex) { Stopped(command, ex); }
        }

        // ---- Allocate the land — LSUSAGE · LSZONE · LSUSAGECARD · LSZONEUNDER ----
        // The body lives in Drawing.SiteUse.UsageCommand.

        [CommandMethod(ActCommands.UsageAllocate, CommandFlags.UsePickSet)]
        public static void CmdUsage() { UsageRun(UsageAllocate, UsageCommand.Typed); }
        [CommandMethod(ActCommands.UsageZone, CommandFlags.UsePickSet)]
        public static void CmdZone() { UsageRun(UsageZone, UsageCommand.ZoneTyped); }
        [CommandMethod(ActCommands.UsageCard, CommandFlags.UsePickSet)]
        public static void CmdUsageCard() { UsageRun(UsageCard, UsageCommand.CardTyped); }
        [CommandMethod(ActCommands.UsageUnder, CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public static void CmdZoneUnder() { UsageRun(UsageUnder, UsageCommand.UnderTyped); }
        [CommandMethod("LSUSAGEMOVE")]
        public static void CmdUsageMove() { UsageRun("LSUSAGEMOVE", UsageMoveCommand.Typed); }

        /// <summary>
        /// Unlike QueuedOr there is no queue check and no DrawingLock; a failure is recorded and
        /// its message printed under the command name.
        /// </summary>
        private static void UsageRun(string cmd, Action body)
        {
            Inside = true; Current = cmd;
            try
            {
                body();
            }
            catch (Exception ex)
            {
                Fault.Note("ActCommands." + cmd, ex);
                try
                {
                    var doc = CoreApp.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                        doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + cmd + " stopped: " + ex.Message + "\n");
                }
                catch { }
            }
            finally { Inside = false; Current = null; }
        }

        [CommandMethod(ActCommands.SiteUseShow, CommandFlags.Redraw)]
        public static void CmdSiteUseShow() { Execute(SiteUseShow); }
        [CommandMethod(ActCommands.UsagePlan)]
        public static void CmdUsagePlan() { Execute(UsagePlan); }
        [CommandMethod(ActCommands.UsageSheet)]
        public static void CmdUsageSheet() { Execute(UsageSheet); }

        [CommandMethod(ActCommands.Walkway)]
        public static void CmdWalkway()
        {
            // Drawing a walkway passes false and editing passes true as CarParkRun's last
            // argument.
            CarParkRun(Walkway, () => WalkwayJig.Typed(), false);
        }
        [CommandMethod(ActCommands.WalkwayEditCmd, CommandFlags.UsePickSet)]
        public static void CmdWalkwayEdit()
        {
            CarParkRun(WalkwayEditCmd, () => WalkwayEdit.Typed(), true);
        }
        [CommandMethod(ActCommands.WalkwaySave)]
        public static void CmdWalkwaySave()
        {
            // With nothing queued, a typed LSWALKWAYSAVE does nothing and prints nothing.
            bool queued;
            lock (Gate) queued = _queued.ContainsKey(WalkwaySave);
            if (queued) Execute(WalkwaySave);
        }

        [CommandMethod(ActCommands.WalkwayTypesCmd)]
        public static void CmdWalkwayTypes()
        {
            CarParkWindow(WalkwayTypesCmd,
                () => LandscapeSuite.UI.WalkwayWindow.OpenType(null, null));
        }

        /// <summary>
        /// Three command names, compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> ReadsOnly =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            { TbImport, TbWriteThem, TbFrame };

        private static readonly List<Waiting> _waiting = new List<Waiting>();

        private static readonly object PickGate = new object();
        private static DateTime _ribbonPickAt = DateTime.MinValue;

        private static readonly Dictionary<string, Queue<Func<Task>>> _later =
            new Dictionary<string, Queue<Func<Task>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Pairs a document with the act meant for it.
        /// </summary>
        private sealed class PendingView
        {
            public Document Doc;
            public Action   Act;
        }

        /// <summary>
        /// Dispose counts once even if called twice, and never takes _automatic below zero.
        /// </summary>
        private sealed class AutoScope : IDisposable
        {
            private bool _done;

            public void Dispose()
            {
                if (_done) return;
                _done = true;
                if (_automatic > 0) _automatic--;
            }
        }

        /// <summary>
        /// One act waiting on a command in a document, with whether it is automatic and when the
        /// wait began.
        /// </summary>
        private sealed class Waiting
        {
            public Document Doc;
            public string   Command;
            public Action   Act;
            public bool     Automatic;
            public DateTime Since;
        }
    }

    /// <summary>Acts queued per command name, taken first in, first out.</summary>
    internal sealed class ActQueue
    {
        /// <summary>
        /// Holds no lock of its own; the checks in ActCommands take Gate around ContainsKey.
        /// </summary>
        private readonly Dictionary<string, List<Action>> _by =
            new Dictionary<string, List<Action>>(StringComparer.OrdinalIgnoreCase);

        public void Add(string command, Action act)
        {
            List<Action> list;
            if (!_by.TryGetValue(command, out list))
                _by[command] = list = new List<Action>();
            list.Add(act);
        }

        /// <summary>
        /// First in, first out, and the key is removed once its list empties, so ContainsKey is
        /// true only while an act waits: after Add("X", a) and Add("x", b), TryTake("X") gives a,
        /// then b, then false.
        /// </summary>
        public bool TryTake(string command, out Action act)
        {
            act = null;
            List<Action> list;
            if (!_by.TryGetValue(command, out list) || list.Count == 0)
            {
                _by.Remove(command);
                return false;
            }
            act = list[0];
            list.RemoveAt(0);
            if (list.Count == 0) _by.Remove(command);
            return true;
        }

        /// <summary>
        /// Removes the last equal entry, the most recently added: [a, b, a] becomes [a, b]; an
        /// emptied list drops its key.
        /// </summary>
        public void Withdraw(string command, Action act)
        {
            List<Action> list;
            if (!_by.TryGetValue(command, out list)) return;
            int at = list.LastIndexOf(act);
            if (at >= 0) list.RemoveAt(at);
            if (list.Count == 0) _by.Remove(command);
        }

        public bool ContainsKey(string command)
        {
            return _by.ContainsKey(command);
        }

        /// <summary>
        /// Unknown names count as zero.
        /// </summary>
        public int CountOf(string command)
        {
            List<Action> list;
            if (!_by.TryGetValue(command, out list)) return 0;
            return list.Count;
        }
    }

    /// <summary>Progress for a long body: a line every Every steps once the
    /// total is above SayAbove, and a stop on Esc.</summary>
    public sealed class ActPulse
    {
        /// <summary>
        /// With these values a total of 500 prints at i = 0, 50, 100 and so on, while a total of
        /// 200 or less never prints.
        /// </summary>
        public const int SayAbove = 200;
        public const int Every    = 50;

        private readonly Autodesk.AutoCAD.EditorInput.Editor _ed;
        private readonly string _what;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>Esc was pressed and acknowledged — the body must
        /// stop at its own boundary and roll back.</summary>
        public bool Cancelled { get; private set; }

        /// <summary>
        /// The default label is used for null or empty labels too.
        /// </summary>
        public ActPulse(Autodesk.AutoCAD.EditorInput.Editor ed) : this(ed, "Δ") { }
        public ActPulse(Autodesk.AutoCAD.EditorInput.Editor ed, string what)
        {
            _ed = ed;
            _what = string.IsNullOrEmpty(what) ? "Δ" : what;
        }

        public void Tick(int i, int total)
        {
            // Once cancelled, every later Tick throws at once, whatever its numbers.
            if (Cancelled)
                throw new System.OperationCanceledException("Esc — nothing changed");

            // Esc is checked only on ticks that print, so small totals are never stopped here.
            if (total <= SayAbove || i % Every != 0) return;
            try
            {
                // N0 groups digits by the current culture, giving lines like "Δ › 1,050 of
                // 2,400…".
                if (_ed != null)
                    _ed.WriteMessage("\n" + Brand.LinePrefix + " " + _what + " › " + i.ToString("N0") + " of " + total.ToString("N0") + "…");
            }
            catch { }

            // The key check follows the printed line; the throw carries the message that nothing
            // changed.
            if (EscPressed())
            {
                Cancelled = true;
                throw new System.OperationCanceledException("Esc — nothing changed");
            }
        }

        /// <summary>Is Esc being pressed, or has AutoCAD seen a user break?</summary>
        public static bool EscPressed()
        {
            try
            {
                // AutoCAD's user break is asked first, and any failure there falls through to the
                // key state.
                if (Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.UserBreak())
                    return true;
            }
            catch { }
            // 0x1B is the Escape virtual-key code, and the high bit 0x8000 is set while the key is
            // down at the moment of the call.
            try { return (GetAsyncKeyState(0x1B) & 0x8000) != 0; }
            catch { return false; }
        }
    }
}
