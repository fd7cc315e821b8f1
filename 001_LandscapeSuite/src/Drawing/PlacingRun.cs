using System;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    public static class PlacingRun
    {
        static bool _carry;       // the next clump run was chained from the last one
        static int _chainCount;   // every clump finished so far of this stretch of work
        // ---- Project Items wiring: how our pieces find the shared pane ----
        public static Func<List<PlacingType>> Types;
        public static Func<PlacingType, PlacingType> Resolve;      // make a symbol card into what it draws before it is read
        public static Func<PlacingType, PlacingType> PickSymbol;
        public static Action<PlacingType, string, int> Placed;  // an engine reporting what it did (Way key, items placed)
        public static Action TypesTaken;                        // the item list was read later and handed to the pane
        public static Action OpenItems;

        /// START UNDO · The drawing's change counter when the run began (0 when it could not be read).
        public static long CommandStartChange;

        static string _nextWay;
        static PlacingType _nextType;

        // A mix handed on to the next fill run.
        static List<MixShare> _nextMix;

        public static Func<string, string, string, PlacingType> TypeFor;
        static RunRule _nextRule;   // a card's rule, taken by the next path run

        static int _actsThisRun;    // placing acts finished this run — a Cancel takes them back
        static bool _cancelled;     // the user ended this run with Cancel (not Finish)

        // Opens the pane a run draws from.
        public static Func<string, PlacingType, WayPane> Host;
        static WayPane _window;
        static bool _active;        // a run is drawing this frame (Cancel ends it)
        static bool _handedOn;      // a follow-on command has been queued
        static bool _symbolFirst;    // a symbol was chosen before the item to draw
        static DateTime _handedAt;   // when the hand-on was set

        // The road's own act, started on the pane's thread.
        public static Action<string, PlacingType, string> RoadAct;

        // Marks that the next command comes from this run.
        static void HandOn()
        {
            _handedOn = true;
            _handedAt = DateTime.UtcNow;
        }

        // PRESS TIMING: a press starts the watch, and each later step is logged with the time since.
        static readonly System.Diagnostics.Stopwatch _press = new System.Diagnostics.Stopwatch();

        internal static void Pressed(string what)
        {
            _press.Reset();
            _press.Start();
            HatchTagLog.Line("place · " + what);
        }
        internal static void Mark(string what)
        {
            // Steps more than 30 seconds after a press are not logged, so a stale watch does not
            // time unrelated work.
            if (!_press.IsRunning || _press.ElapsedMilliseconds > 30000) return;
            HatchTagLog.Line("place · " + what + " · +" + _press.ElapsedMilliseconds + " ms");
        }

        public static WayPane Pane { get { return _window; } }

        // ---------------------------------------------------------------- the engine on the run

        static void Start(Document doc, string wayId, PlacingType t)
        {
            // A paving is handed to LSLAY instead.
            if (string.Equals(wayId, "lay", StringComparison.OrdinalIgnoreCase)
                || (t != null && PlacingRoads.IsPaving(t)))
            {
                if (t != null) PaveHandOff(doc, t);
                return;
            }
            // An unknown way falls back to place.
            PlacingWay way = PlacingWays.Of(wayId) ?? PlacingWays.Of("place");
            Pressed("pressed " + way.Id + " · " + way.Command + " sent");
            _nextWay = way.Id;
            _nextType = t;
            try
            {
                QueuedCommand.Mark();
                doc.SendStringToExecute("_." + way.Command + " ", true, false, true);
            }
            catch (Exception e) { Fault.Note("PlacingRun — " + way.Command + " was not started", e); }
        }

        // A chained clump run keeps its count; any other run starts the count afresh.
        static void TakeCarry(string wayId)
        {
            // The carry is taken once and cleared, whatever the way. A carry reaching a way other
            // than clump still resets the count.
            bool carried = _carry;
            _carry = false;
            if (!carried || !string.Equals(wayId, "clump", StringComparison.OrdinalIgnoreCase)) _chainCount = 0;
        }

        /// CHAIN · A finished clump queues the next clump run with the same item; the count
        /// rides along so the next clump reads all the work done so far.
        static void Chain(Document doc, WayPane panel, PlacingType t, int placed)
        {
            // The running total is carried into the next clump engine through Dispatch. Example:
            // clumps of 5 and then 3 hand on 8.
            _chainCount += placed;
            _carry = true;
            HandOn();
            _nextWay = "clump";
            _nextType = t;
            Keep(t, panel);
            try
            {
                QueuedCommand.Mark();
                doc.SendStringToExecute("_.LSCLUMP ", true, false, true);
            }
            catch (Exception e)
            {
                Fault.Note("PlacingRun — the next clump was not started", e);
                // If the command could not be queued, the carry and the hand-on are cleared, so
                // the next run starts its count afresh and On goes false.
                _carry = false;
                _handedOn = false;
            }
        }

        // Once a generic item gets a real symbol, its placed instances are swapped to it.
        static void SwapGenerics(PlacingType got)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null || got == null || got.SymDef == null) return;
                string unit = BlockPlacer.UnitOfDrawing(doc);
                if (unit == null) return;
                BlockPlacer.Prepared pr = BlockPlacer.Prepare(doc, got, unit);
                if (pr != null) BlockPlacer.SwapGenerics(doc, got.ItemId, pr);
            }
            catch (Exception e)
            {
                Fault.Note("PlacingRun — the generic plants were not swapped", e);
            }
        }

        // ---------------------------------------------------------------- the run

        /// <summary>NEXT MIX · A mix of more than one share, seeded into the next fill run and
        /// taken once. null clears it.</summary>
        public static void NextMix(List<MixShare> mix)
        {
            // A single-share or empty mix is dropped, because only a real mix is seeded into the
            // fill run.
            _nextMix = mix != null && mix.Count > 1 ? mix : null;
        }

        static List<MixShare> TakeMix(string wayId)
        {
            List<MixShare> mix = _nextMix;
            _nextMix = null;
            // The mix is cleared even when the next way is not fill, so it never waits around for
            // a later fill run.
            if (mix == null || !string.Equals(wayId, "fill", StringComparison.OrdinalIgnoreCase)) return null;
            return mix;
        }

        /// <summary>PATH · Start the way again with the card's rule, taken by the next path run.</summary>
        public static void DrawMoreOf(Document doc, string wayId, PlacingType t, RunRule rule)
        {
            _nextRule = rule;
            Start(doc, wayId, t);
        }

        static RunRule TakeRule(string wayId)
        {
            RunRule r = _nextRule;
            _nextRule = null;
            // The rule is used up by whichever run comes next; only a path run applies it.
            if (r == null || !string.Equals(wayId, "path", StringComparison.OrdinalIgnoreCase)) return null;
            return r;
        }

        // ---- the hand-on for a drawn item ----

        public static PlacingType TakeNext(string wayId)
        {
            // The item is handed over only to the way it was queued for, and a mismatch leaves it
            // waiting.
            if (_nextType == null
                || !string.Equals(_nextWay, wayId, StringComparison.OrdinalIgnoreCase))
                return null;
            PlacingType t = _nextType;
            _nextType = null;
            _nextWay = null;
            return t;
        }

        public static void Run(string wayId, PlacingType type)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Mark("command started");
            // A run that cannot read the counter records 0, and EmptyStep then never treats it as
            // empty.
            try { CommandStartChange = DrawingChange.Of(doc.Database); }
            catch { CommandStartChange = 0; }
            Editor ed = doc.Editor;
            PlacingWay way = PlacingWays.Of(wayId) ?? PlacingWays.Of("place");

            string unit = BlockPlacer.UnitOfDrawing(doc);
            if (unit == null) return;
            Mark("the drawing's unit read");
            List<PlacingType> types = null;
            // The list is read up front only when the pane has no items yet or no type was given;
            // otherwise it is read later, once the pane is idle, so the run starts without waiting
            // for it.
            bool rebuild = _window != null && _window.HasTypes && type != null;
            if (!rebuild)
            {
                try { types = Types != null ? Types() : new List<PlacingType>(); }
                catch (Exception e) { Fault.Note("PlacingRun — the Type list was not built", e); types = new List<PlacingType>(); }
                Mark("the item list read");
            }
            // A card without a symbol that needs none is resolved to what it draws.
            if (type != null && type.SymDef == null && !type.NeedsSymbol) type = Resolved(type);
            if (type != null && PlacingRoads.IsPaving(type)) { PaveHandOff(doc, type); return; }
            string unitWords = UnitWarnAtRun.Say(doc, out string unitWhole);
            // This must run before any hand-on in this run sets the carry again, or a chained
            // clump would lose its count.
            TakeCarry(way.Id);
            // This is cleared for this run only after the carry is read; a hand-on set during the
            // run then tells the finally block to leave the pane and counts alone.
            _handedOn = false;
            WayPane panel = TakePane(doc, way.Id, type, types, unit);
            if (panel == null) return;
            panel.UnitWords = unitWords;
            panel.UnitWhole = unitWhole;
            Mark("the way's values ready");
            if (rebuild) TypesLater(panel);
            List<MixShare> mix = TakeMix(way.Id);
            if (mix != null) panel.StartMix(mix);
            RunRule rule = TakeRule(way.Id);
            // This must come before the loop, since a path engine reads its rule only once.
            if (rule != null) panel.UseRule(rule);   // before the run begins: PATH reads its rule once, up front
            // A symbol pressed before the way: pick it first.
            if (_symbolFirst)
            {
                _symbolFirst = false;
                // A type that already has a proper symbol skips the picker even when Symbol was
                // pressed first.
                if (type != null && (type.NeedsSymbol || type.Generic)) type = Symbol(panel, type);
            }
            _active = true;
            try
            {
                while (true)
                {
                    // ROAD & KERB: the road's own act runs from the pane; a paving goes to LSLAY.
                    if (type != null && PlacingRoads.IsRoad(type))
                    {
                        PlacingMemory.Last = type;
                        if (PlacingRoads.IsPaving(type))
                        {
                            panel.SetIdle();
                            PaveHandOff(doc, type);
                            return;
                        }
                        // The act runs at once only when Act was pressed on the pane and this way
                        // takes the road; the flag is still used up when the way does not take the
                        // road.
                        if (PlacingWays.Takes(type, way.Id) && TakeActNow())
                        {
                            RoadHandOff(panel, way.Id, type);
                            return;
                        }
                        string road = WaitForRoad(ed, panel, way.Id, type);
                        if (road == null) return;     // Esc
                        // PType swaps the item and loops, so the new item gets its own branch:
                        // road, own run or symbol.
                        if (road == "PType") { type = Switch(panel); continue; }
                        if (road == "PWay") { NextWay(doc, panel, type); return; }
                        if (road == "PAct")
                        {
                            // An act on a way the road does not take waits for another press.
                            if (!PlacingWays.Takes(type, way.Id)) continue;
                            RoadHandOff(panel, way.Id, type);
                            return;
                        }
                        continue;
                    }
                    if (type != null && PlacingOwnRuns.Takes(way.Id, type))
                    {
                        PlacingMemory.Last = type;
                        PlacingOutcome done = PlacingOwnRuns.Run(doc, panel, way.Id, type, unit);
                        if (done == null) return;
                        if (done.Placed > 0) After(way.Id, type, panel, done);
                        if (done.Keyword == "PType")
                        {
                            // A switch after placing restarts the command, so each placed batch
                            // stays a separate act for undo.
                            if (done.Placed > 0) { CarryOn(doc, panel, way.Id); return; }
                            type = Switch(panel);
                            continue;
                        }
                        if (done.Keyword == "PWay") { NextWay(doc, panel, type); return; }
                        if (done.Keyword == "PSymbol") { type = Symbol(panel, type); continue; }
                        if (!_cancelled && ActedAgain(way.Id, done)) Again(doc, panel, way.Id, type);
                        return;
                    }
                    if (type != null && !type.IsHatch)
                    {
                        // An item whose symbol is still unchosen runs the symbol picker right here.
                        if (type.NeedsSymbol || type.SymDef == null)
                        {
                            if (PickSymbol != null)
                            {
                                PlacingType chosen = Symbol(panel, type);
                                // A picker that returns the same symbol-less card also ends up
                                // here, since Symbol returns the card it was given when nothing is
                                // chosen.
                                if (chosen == null || chosen.NeedsSymbol || chosen.SymDef == null)
                                {
                                    // No item at all, or the picker cancelled: stop before any placing.
                                    try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + type.Name
                                        + " has no symbol yet: nothing drawn. Pick Its Symbol… beside"
                                        + " its name in Project Items, then press the way again."); }
                                    catch { }
                                    return;
                                }
                                type = chosen;
                                continue;
                            }
                        }
                    }
                    // Nothing read yet (or no symbol to draw): the listing waits in Project Items.
                    if (type == null || type.NeedsSymbol || type.SymDef == null)
                    {
                        // A hatch without a symbol also waits here, because the only way forward
                        // is a press on the pane.
                        string action = WaitForPanel(ed, panel, type);
                        if (action == null) return;   // Esc
                        if (action == "PType") { type = Switch(panel); continue; }
                        if (action == "PSymbol") { type = Symbol(panel, type); continue; }
                        if (action == "PWay") { NextWay(doc, panel, type); return; }
                        continue;
                    }
                    BlockPlacer.Prepared pr = BlockPlacer.Prepare(doc, type, unit);
                    if (pr == null) return;           // the symbol could not be prepared
                    Mark("the item's block prepared");
                    PlacingMemory.Last = type;
                    PlacingInFlower.Alone(panel, type);
                    PlacingOutcome outcome = Dispatch(doc, panel, way.Id, type, pr);
                    if (outcome == null) return;      // Esc ends the whole run
                    if (outcome.Placed > 0) After(way.Id, type, panel, outcome);
                    // CHAIN: a clump that finished with no keyword starts the next clump.
                    if (!_cancelled && way.Id == "clump" && outcome.Placed > 0 && outcome.Keyword == null)
                    { Chain(doc, panel, type, outcome.Placed); return; }
                    // A type switch is honoured from any way's pane.
                    if (outcome.Keyword == "PType")
                    {
                        // A way that drew something starts again with the new type.
                        if (outcome.Placed > 0) { CarryOn(doc, panel, way.Id); return; }
                        type = Switch(panel);
                        continue;
                    }
                    if (outcome.Keyword == "PSymbol") { type = Symbol(panel, type); continue; }
                    // A way button ends the run and starts that way.
                    if (outcome.Keyword == "PWay") { NextWay(doc, panel, type); return; }
                    // A way that finished its run (and was not cancelled) starts again.
                    if (!_cancelled && ActedAgain(way.Id, outcome)) Again(doc, panel, way.Id, type);
                    return;
                }
            }
            finally
            {
                // This is cleared before the take-back, so a Cancel arriving later goes down the
                // path for an idle run.
                _active = false;
                try
                {
                    // The pane is set idle only when nothing was handed on and it is still the
                    // adopted pane; a follow-on run or a newer pane owns it otherwise.
                    if (!_handedOn && ReferenceEquals(panel, _window)) panel.SetIdle();
                }
                catch (Exception e) { Fault.Note("PlacingRun — the way did not wait", e); }
                // Both undos are never queued together: when the cancelled acts are taken back,
                // the empty step is already folded into that count.
                if (!TakeBack(doc)) DropEmptyStep(doc);
                // The act count survives a hand-on so the next queued run keeps adding to it, and
                // a later Cancel takes back the whole chain.
                if (!_handedOn) _actsThisRun = 0;
            }
        }

        /// <summary>UNDO · How many of a run's drawn acts Cancel takes back: all of them when the
        /// run was cancelled, 0 when it was finished. Atomic.</summary>
        internal static int TakeBackAtEnd(bool cancelled, int actsAtEnd)
        {
            // A finished run keeps its work, so anything other than a cancel with at least one act
            // gives 0.
            return cancelled && actsAtEnd > 0 ? actsAtEnd : 0;
        }

        internal static int ActsThisRun { get { return _actsThisRun; } }

        /// UNDO · The steps one run's Cancel undoes: one per act, one more for an empty step.
        /// 0 ⇒ no undo. Atomic.
        internal static int TakeBackSteps(int acts, bool emptyStep)
        {
            // With no acts, nothing is undone even when the step is empty, so a finished run never
            // loses its own step here. Example: 3 acts plus an empty step gives 4; 0 acts gives 0.
            return acts > 0 ? acts + (emptyStep ? 1 : 0) : 0;
        }

        internal static string TakeBackCommand(int steps)
        {
            // The count is written with the invariant culture so the command line always reads
            // plain digits. Example: 4 gives "_.UNDO 4 ", and the trailing space ends the input.
            return steps <= 0 ? null : "_.UNDO " + steps.ToString(CultureInfo.InvariantCulture) + " ";
        }

        /// START UNDO · True when the drawing's change counter has not moved since the run began
        /// and UNDO is on and not limited to one step. Atomic.
        internal static bool EmptyStep(long atStart, long now, int undoCtl)
        {
            // Both counters must be read (a start of 0 means the read failed, so nothing counts as
            // empty), the counter must be unmoved, UNDOCTL bit 1 must be set and bit 2 clear.
            // Example: start 42, now 42, UNDOCTL 5 gives true; UNDOCTL 7 gives false.
            return atStart != 0 && now == atStart && (undoCtl & 1) != 0 && (undoCtl & 2) == 0;
        }

        static int UndoCtl()
        {
            try { return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("UNDOCTL")); }
            catch { return 0; }
        }

        // Cancel entry. Outside a run the acts of the last run are undone right away; inside a
        // run the run's own finish takes them back.
        public static void CancelRun()
        {
            try
            {
                int acts = _actsThisRun;
                // With no run drawing, the last run's acts are undone here, with no empty-step
                // check. Inside a run only the flag is set, and Run's finally block does the undo.
                if (!_active)
                {
                    // The count is cleared before queueing, so a second Cancel undoes nothing
                    // more.
                    _actsThisRun = 0;
                    string cmd = TakeBackCommand(TakeBackSteps(acts, false));
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (cmd != null && doc != null) SuiteUndo.Queue(doc, cmd);
                    EndRun();
                    return;
                }
                _cancelled = true;                   // the run's finish takes its acts back
                EndRun();
            }
            catch (Exception e)
            {
                Fault.Note("PlacingRun — Cancel did not take the run back", e);
            }
        }

        static bool TakeBack(Document doc)
        {
            int steps = TakeBackAtEnd(_cancelled, _actsThisRun);
            _cancelled = false;
            if (steps <= 0 || doc == null) return false;
            try
            {
                bool emptyStep = EmptyStep(CommandStartChange, DrawingChange.Of(doc.Database), UndoCtl());
                string cmd = TakeBackCommand(TakeBackSteps(steps, emptyStep));
                if (cmd == null) return false;
                _handedOn = false;
                SuiteUndo.Queue(doc, cmd);
                return true;
            }
            catch (Exception e)
            {
                Fault.Note("PlacingRun — the run was not taken back", e);
                return false;
            }
        }

        // START UNDO · A run that changed nothing queues one UNDO for its empty step.
        static void DropEmptyStep(Document doc)
        {
            try
            {
                if (doc == null || _handedOn) return;
                if (!EmptyStep(CommandStartChange, DrawingChange.Of(doc.Database), UndoCtl())) return;
                SuiteUndo.Queue(doc, "_.UNDO 1 ");
            }
            catch (Exception e)
            {
                Fault.Note("PlacingRun — the run's empty undo step was not taken back", e);
            }
        }

        public static bool Active { get { return _active; } }

        // A run is drawing, or one was just handed on and its command is about to start.
        public static bool On
        {
            get
            {
                if (_active) return true;
                // The 3-second window covers the gap between queueing the follow-on command and
                // its Run setting the active flag; a hand-on whose command never starts stops
                // counting after that.
                return _handedOn && (DateTime.UtcNow - _handedAt).TotalSeconds < 3;
            }
        }

        // While a selection is running, a pane press is remembered and read after it ends.
        static bool _selecting;
        static string _pendingKw;
        internal static void Selecting(bool on) { _selecting = on; if (on) _pendingKw = null; }
        internal static string TakePending() { string k = _pendingKw; _pendingKw = null; return k; }

        static WayPane TakePane(Document doc, string wayId, PlacingType type, List<PlacingType> types, string unit)
        {
            try
            {
                WayPane pane = Host != null ? Host(wayId, type) : null;
                if (pane == null)
                {
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Project Items did not open, so there is nothing to draw from.\n");
                    return null;
                }
                Mark("Project Items took the run");
                Adopt(pane);
                pane.Reopen(wayId, type, types, unit);
                return pane;
            }
            catch (Exception e)
            {
                Fault.Note("PlacingRun — Project Items' way did not open", e);
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Project Items' way did not open: " + e.Message + "\n");
                return null;
            }
        }

        // The item list is read once the pane is idle and handed to it then.
        static void TypesLater(WayPane panel)
        {
            try
            {
                // ApplicationIdle lets the pane draw first; the list may then be built after the
                // run has moved on.
                panel.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    try
                    {
                        List<PlacingType> types;
                        using (Perf.Watch("place · the item list, after the tab"))
                            types = Types != null ? Types() : null;
                        if (types == null) return;
                        panel.TakeTypes(types);
                        if (TypesTaken != null) TypesTaken();
                    }
                    catch (Exception e) { Fault.Note("PlacingRun — the Type list was not read after the tab", e); }
                }));
            }
            catch (Exception e) { Fault.Note("PlacingRun — the Type list was not queued", e); }
        }

        // The pane's presses are answered here from now on.
        public static void Adopt(WayPane w)
        {
            // Adopting the same pane again is skipped, so its Asked handler is not set twice.
            if (w == null || ReferenceEquals(w, _window)) return;
            WayPane me = w;
            // The handler captures this pane so a press is answered for the pane that received it,
            // even after another pane is adopted.
            w.Asked = kw => Answer(me, kw);
            _window = w;
            PlacingRibbon.Follow(w);
        }

        public static void Forget(WayPane w)
        {
            if (ReferenceEquals(_window, w)) _window = null;
            PlacingRibbon.Forget(w);
        }

        // Called by the place window when the user answers its keyword prompt.
        internal static void Answer(WayPane panel, string kw)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || panel == null) return;

            // A press while a road is drawing ends the road's prompt first.
            if (!_active && RoadOn(panel)) { RoadPress(doc, kw); return; }
            if (_active)
            {
                // A keyword typed into a running selection would be read as selection input, so
                // the selection is ended first and the keyword is kept for TakePending.
                if (_selecting)
                {
                    // The keyword is remembered and the selection is ended with Esc.
                    _pendingKw = kw;
                    // A single Esc ends only the selection, and the command goes on to read the
                    // pending keyword.
                    try { QueuedCommand.Mark(); doc.SendStringToExecute("\u0003", true, false, false); }
                    catch (Exception e) { Fault.Note("PlacingRun — the selection was not left for the pane's " + kw, e); }
                    return;
                }
                // The keyword goes to the running prompt.
                try { QueuedCommand.Mark(); doc.SendStringToExecute("_" + kw + " ", true, false, false); }
                catch (Exception e) { Fault.Note("PlacingRun — the pane's " + kw + " did not reach the prompt", e); }
                return;
            }
            // Refused when another command is running.
            if (OtherCommandRunning())
            {
                panel.SetFoot("Finish or Esc the Command Running First", true);
                return;
            }
            string wayId = panel.WayId;
            PlacingType type = panel.Type;
            if (kw == "PWay")
            {
                wayId = panel.PendingWay ?? wayId;
                PlacingType picked = panel.TakePendingWayType();
                if (picked != null) type = picked;
            }
            else if (kw == "PType")
            {
                type = panel.PendingType ?? type;
            }
            else if (kw == "PSymbol")
            {
                _symbolFirst = true;
            }
            // An act pressed on a road runs the road's act as soon as the run starts.
            if (kw == "PAct" && PlacingRoads.IsRoad(type)) _actNow = true;
            Start(doc, wayId, type);
        }

        static bool OtherCommandRunning()
        {
            try
            {
                object v = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE");
                // CMDACTIVE may arrive boxed as a short or an int; any other type counts as no
                // command running.
                int s = v is short ? (short)v : v is int ? (int)v : 0;
                return s != 0;
            }
            catch { return false; }
        }

        public static void EndRun()
        {
            if (!_active)
            {
                if (RoadOn(_window)) CancelRoad(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
                return;
            }
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The run's prompt is ended with Esc when the run's command was queued by us.
                if (doc != null && QueuedCommand.Marked()) doc.SendStringToExecute("\u0003\u0003", true, false, false);
            }
            catch (Exception e)
            {
                Fault.Note("PlacingRun — the run was not ended", e);
            }
        }

        // ---- the road's act ----

        public static void ActNow()
        {
            _actNow = true;
        }

        /// The act's go-ahead, read once by the next road run.
        static bool _actNow;
        static bool TakeActNow()
        {
            bool on = _actNow;
            _actNow = false;
            return on;
        }

        // The road waits for its act, another item or another way from the pane; Esc ends.
        static string WaitForRoad(Editor ed, WayPane panel, string wayId, PlacingType t)
        {
            string kind = Core.Placing.PlacingKinds.Of(t);
            if (!PlacingWays.Takes(t, wayId))
            {
                panel.SetReadout(t.Name + " is not drawn " + (PlacingWays.Of(wayId)
                    ?? PlacingWays.Of("place")).Name.ToLowerInvariant()
                    + ": pick one of its ways in the Way row.", true);
                panel.SetFoot("Pick Another Way · Esc Ends", true);
            }
            else
            {
                panel.SayRoadAct();
                panel.SetReadout(t.Title + ": "
                    + PlacingRoads.Hint(t, kind, wayId, panel.RoadChoice), false);
                panel.SetFoot("Press " + PlacingRoads.Act(t, kind, wayId, panel.RoadChoice) + " · Esc Ends", false);
            }
            PromptKeywordOptions kwOpts = new PromptKeywordOptions("\n" + Brand.LinePrefix
                + " Press the act in Project Items, or pick another item or way (Esc ends): ");
            kwOpts.AllowNone = false;
            BlockPlacer.Quiet(kwOpts.Keywords);
            kwOpts.AppendKeywordsToMessage = false;
            PromptResult r = ed.GetKeywords(kwOpts);
            return r.Status == PromptStatus.OK || r.Status == PromptStatus.Keyword ? r.StringResult : null;
        }

        // The road's act is started on the pane's thread once this command has ended.
        static void RoadHandOff(WayPane panel, string wayId, PlacingType t)
        {
            HandOn();
            string choice = panel.RoadChoice;
            // An earlier press still pending is dropped, so it is not replayed when this road
            // ends.
            _roadPending = null;
            panel.SetHandedOff(true);
            try
            {
                // The act is queued on the pane's dispatcher at Background priority so it runs
                // after the current command returns.
                panel.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try { if (RoadAct != null) RoadAct(wayId, t, choice); }
                    catch (Exception e) { Fault.Note("PlacingRun — the road did not start", e); }
                }));
            }
            catch (Exception e) { Fault.Note("PlacingRun — the road was not handed on", e); }
        }

        // A paving is laid by LSLAY.
        static void PaveHandOff(Document doc, PlacingType t)
        {
            HandOn();
            try { HatchTagLog.Line("place · " + t.Title + " is a paving: Lay (LSLAY), its area made inside the run"); }
            catch { }
            try { Laying.LayRun.Pave(doc.Database, t.ItemId, t.Pick, t.Name); }
            catch (Exception e) { Fault.Note("PlacingRun — the paving was not handed to LSLAY", e); }
        }

        // A press that arrived while a road was drawing, taken once the road has ended.
        static string _roadPending;
        internal static bool RoadOn(WayPane p) { return p != null && p.HandedOff && p.RoadDrawing; }

        /// Each count drawn on the road is told on the pane's live line.
        public static void RoadSay(int n, double length)
        {
            WayPane p = _window;
            if (!RoadOn(p)) return;
            try
            {
                string kind = Core.Placing.PlacingKinds.Of(p.Type);
                string line = PlacingRoads.Drawn(p.Type, kind, p.WayId, n,
                    Core.BillUnits.Len(length), Core.BillUnits.LenWord());
                if (line != null) p.Dispatcher.BeginInvoke((Action)(() => p.SayRoadLive(line)));
            }
            catch (Exception e) { Fault.Note("PlacingRun — the road's count did not reach the tab", e); }
        }
        public static void RoadSayWords(string words)
        {
            WayPane p = _window;
            if (!RoadOn(p) || string.IsNullOrEmpty(words)) return;
            try { p.Dispatcher.BeginInvoke((Action)(() => p.SayRoadLive(words))); }
            catch (Exception e) { Fault.Note("PlacingRun — the kerb's Live did not reach the tab", e); }
        }
        static void RoadPress(Document doc, string kw)
        {
            // An Act press only ends the road. Any other press is kept and answered once RoadEnded
            // fires.
            if (kw != "PAct") _roadPending = kw;     // an act only ends the road; anything else goes on after
            CancelRoad(doc);
        }
        static void CancelRoad(Document doc)
        {
            try
            {
                if (doc != null && QueuedCommand.Marked())
                    doc.SendStringToExecute("\u0003\u0003", true, false, false);
            }
            catch (Exception e) { Fault.Note("PlacingRun — the road's prompt was not ended", e); }
        }

        // The road's command has ended: the pane goes idle, and a queued press is answered.
        public static void RoadEnded(WayPane panel)
        {
            if (panel == null) return;
            bool handed = RoadOn(panel);
            string pending = _roadPending;
            _roadPending = null;
            panel.SetIdle();
            // A pending press is replayed only when the road was really handed off and drawing,
            // and only when a document is open.
            if (!handed) return;
            if (pending == null) return;
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null) return;
            Answer(panel, pending);
        }

        /// A run that placed something, ended with no keyword and was not cancelled starts its
        /// way again — except the plain place way. Atomic.
        internal static bool ActedAgain(string wayId, PlacingOutcome o)
        {
            // A cancelled outcome, a keyword, or nothing placed never restarts the way.
            if (o == null || o.Placed <= 0 || o.Keyword != null || o.Cancelled) return false;
            return !string.Equals(wayId, "place", StringComparison.OrdinalIgnoreCase);
        }

        static void Again(Document doc, WayPane panel, string wayId, PlacingType t)
        {
            HandOn();
            Keep(t, panel);
            Start(doc, wayId, t);
        }

        /// Start the same way again with the type the pane has pending.
        static void CarryOn(Document doc, WayPane panel, string wayId)
        {
            PlacingType next = Resolved(panel.PendingType);
            if (next == null) return;
            HandOn();
            Start(doc, wayId, next);
        }

        // ---------------------------------------------------------------- way dispatch

        static PlacingOutcome Dispatch(Document doc, WayPane panel, string wayId,
            PlacingType t, BlockPlacer.Prepared pr)
        {
            // A card with a piece, or the edge way, always goes to the piece engine, ahead of the
            // way switch.
            if (t.Piece != null || wayId == "edge") return BlockPlacer.PanelPiece(doc, panel, wayId, t, pr);
            switch (wayId)
            {
                case "path": return BlockPlacer.PanelRun(doc, panel, t, pr, panel.PathV);
                case "fill": return BlockPlacer.PanelFillArea(doc, panel, t, pr, panel.FillV);
                // Only the clump engine receives the carried count.
                case "clump": return BlockPlacer.PanelClump(doc, panel, t, pr, panel.ClumpV, _chainCount);
                default: return BlockPlacer.PanelPlace(doc, panel, t, pr);
            }
        }

        // ---------------------------------------------------------------- waiting

        // THE PANE IS THE PROMPT: the item is picked in Project Items' list, never on the
        // command line — the pane decides or Esc ends.
        static string WaitForPanel(Editor ed, WayPane panel, PlacingType t)
        {
            // A hatch draws as an area, so the prompt asks for an item instead of a symbol.
            bool hatch = t != null && t.IsHatch;
            string what = t == null || hatch
                ? "Pick what to draw in Project Items' list"
                : "Pick " + t.Name + "'s symbol: Pick Its Symbol… beside its name in Project Items";
            panel.SetReadout(t == null
                ? "Pick what to draw in the list: the project's things, the last drawn on top."
                : hatch
                    ? t.Name + " draws as an area. To draw it as plants, set How It Draws ▸ Draw As to Plants on its card (or right-click a placed bed); the area itself is placed from Project Items."
                    : t.Name + " has no symbol yet. Pick Its Symbol… beside its name, and the ghost appears.",
                t != null);
            panel.SetFoot(t == null || hatch ? "Pick What to Draw in the List · Esc Ends" : "Pick Its Symbol · Esc Ends", t != null);
            PromptKeywordOptions kwOpts = new PromptKeywordOptions("\n" + Brand.LinePrefix + " " + what + " (Esc ends): ");
            kwOpts.AllowNone = false;
            BlockPlacer.Quiet(kwOpts.Keywords);
            kwOpts.AppendKeywordsToMessage = false;
            PromptResult r = ed.GetKeywords(kwOpts);
            return r.Status == PromptStatus.OK || r.Status == PromptStatus.Keyword ? r.StringResult : null;
        }

        // The type a handed-over item stands for; the item itself when there is no resolver
        // or it resolves to nothing.
        static PlacingType Resolved(PlacingType t)
        {
            if (t == null) return null;
            // A resolver that returns null, or throws, leaves the card as it is.
            try { return Resolve != null ? Resolve(t) ?? t : t; }
            catch (Exception e) { Fault.Note("PlacingRun — the type was not resolved", e); return t; }
        }

        static PlacingType Switch(WayPane panel)
        {
            PlacingType t = Resolved(panel.PendingType);
            panel.SetType(t);
            return t;
        }

        static PlacingType Symbol(WayPane panel, PlacingType t)
        {
            if (t == null || PickSymbol == null) return t;
            PlacingType next = null;
            try { next = PickSymbol(t); }
            catch (Exception e) { Fault.Note("PlacingRun — the symbol picker", e); }
            // If the picker is cancelled or throws, the old card is kept and the pane is left
            // unchanged.
            if (next == null) return t;
            panel.SetType(next);
            // Placed generics are swapped only when the choice goes from generic to real.
            if (t.Generic && !next.Generic) SwapGenerics(next);
            return next;
        }

        // A way button pressed while a command waits starts the new way; Lay hands a paving on.
        static void NextWay(Document doc, WayPane panel, PlacingType t)
        {
            // Lay never starts a command. It hands on only a paving and otherwise does nothing.
            if (string.Equals(panel.PendingWay, "lay", StringComparison.OrdinalIgnoreCase))
            {
                PlacingType lay = panel.TakePendingWayType() ?? t;
                if (lay != null && PlacingRoads.IsPaving(lay))
                {
                    panel.SetIdle();
                    PaveHandOff(doc, lay);
                }
                return;
            }
            PlacingWay way = PlacingWays.Of(panel.PendingWay);
            if (way == null) return;
            Keep(t, panel);
            PlacingType seeded = panel.TakePendingWayType();
            // The pending type is resolved only after the old type's values are kept, so they are
            // stored under the item that drew them.
            if (seeded != null) t = Resolved(seeded);   // the Type row's press brings its own type
            HandOn();
            Start(doc, way.Id, t);
        }

        static void Keep(PlacingType t, WayPane panel)
        {
            if (t == null) return;
            PlacingMemory.KeepPath(t.Key, panel.PathV);
            PlacingMemory.KeepFill(t.Key, panel.FillV);
            ClumpMemory.Keep(t.Key, panel.ClumpV);
        }

        // After an act that placed something: remember it, count it and tell the listeners.
        static void After(string wayId, PlacingType t, WayPane panel, PlacingOutcome o)
        {
            PlacingMemory.Drawn(t.Key);
            // Counted once per placing act, and Cancel undoes one step per act.
            _actsThisRun++;
            // Path spacing is stored only when the outcome reports a positive spacing.
            if (wayId == "path" && o.SpacingMm > 0) PlacingMemory.Ran(t.Key, o.SpacingMm);
            Keep(t, panel);
            try { if (Placed != null) Placed(t, wayId, o.Placed); }
            catch (Exception e) { Fault.Note("PlacingRun — the engine's follow-ups after " + wayId, e); }
        }
    }
}
