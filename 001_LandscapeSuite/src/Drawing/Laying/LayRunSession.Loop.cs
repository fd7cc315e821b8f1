using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>One live lay run: the loop that reads clicks, typed options and ribbon presses,
    /// and ends as a drawing (one undoable write) or as nothing (the canvas cleared, the
    /// choices held).</summary>
    internal sealed partial class LayRunSession
    {
        public void Loop()
        {
            // ApplyPending pulls any click the ribbon made while no prompt was open.
            var cv = Canvas as LayCanvas;
            if (cv != null) cv.AfterRefined = CanvasRefined;     // Circle/Ellipse's parts, pushed when the layer is done
            Refresh(true);
            HookView(true);
            ApplyPending();
            try
            {
                for (; ; )
                {
                    var o = new PromptPointOptions("\n"
                        + LayingKeys.Prompt(Run, Waiting, _clicks.Count)
                        + (Waiting == null && Run.Areas.Count > 0 ? " <Lay>" : "") + ": ") { AllowNone = true };
                    o.AppendKeywordsToMessage = false;   // the ribbon's panel says the choices
                    // The ruled line: its first end STAYS while the second is taken.
                    bool lineUp = Waiting == "ByHand" && _clicks.Count == 1;
                    if (lineUp)
                    {
                        o.BasePoint = _lineFrom.TransformBy(Ed.CurrentUserCoordinateSystem.Inverse());
                        o.UseBasePoint = true;
                        o.UseDashedLine = false;
                    }
                    if (Waiting == "DrawIt" && _drawPts.Count > 0)   // the elastic: the last vertex runs to the cursor
                    {
                        o.BasePoint = _drawPts[_drawPts.Count - 1].TransformBy(Ed.CurrentUserCoordinateSystem.Inverse());
                        o.UseBasePoint = true;
                        o.UseDashedLine = false;
                    }
                    foreach (var act in LayingKeys.For(Run.Part, false))
                        try { o.Keywords.Add(act.Key, act.Key, act.Key, false, true); }
                        catch (Exception ex) { Fault.Note("LayRun — a keyword", ex); }
                    if (lineUp) try { Ed.PointMonitor += OnLine; }
                        catch (Exception ex) { Fault.Note("LayRun — the line's watch", ex); }
                    PromptPointResult pr;
                    // Set only for the length of GetPoint, so a press reaching Press between
                    // prompts does not try to answer a prompt that is not open.
                    _mainWaiting = true;                 // a ribbon press meant for THIS prompt may use SendStringToExecute
                    try { pr = Ed.GetPoint(o); }
                    finally { _mainWaiting = false;
                        if (lineUp) try { Ed.PointMonitor -= OnLine; } catch { } }
                    // Reset after every answer, whatever its status. Without it, SendKey's
                    // one-send guard would refuse every later ribbon press.
                    Answer.Reset();                       // this prompt is decided; a new one may ask again
                    // _end is cleared before each answer, so an end asked for by a keyword or an
                    // Enter holds only for this pass of the loop.
                    _end = LayEnd.None;
                    if (pr.Status == PromptStatus.Keyword)
                    {
                        Keyword(pr.StringResult);
                    }
                    else if (pr.Status == PromptStatus.OK)
                    {
                        Click(pr.Value.TransformBy(Ed.CurrentUserCoordinateSystem));
                    }
                    else if (pr.Status == PromptStatus.None)
                    {
                        if (Waiting == "DrawBand") { EndDrawn(); Waiting = null; }   // Enter ends the drawn band
                        else if (Waiting == "DrawIt") { EndDrawIt(); Waiting = null; _clicks.Clear(); }   // Enter ends the shape
                        else if (Waiting == "ByHand") { LayingKeys.LineLetGo(Run, _lineWas, _lineWasAngle); Waiting = null; _clicks.Clear(); _flash = "no line: the direction is as it was"; }   // Enter inside the line's own prompt: the direction stays
                        else if (Waiting != null) { Waiting = null; }                // the option asked nothing more
                        else if (Run.BorderOnly && LayRefused) { _refusalSaid = null; SayRefusal(); }   // Enter at the prompt IS Lay — it may not do what the button refuses
                        else if (Run.Areas.Count == 0) { _flash = "Nothing to lay yet: click inside an outline to pave it"; }   // Enter before any outline must not end with NOTHING said
                        else if (LayRefused) { _refusalSaid = null; SayRefusal(); }   // Enter at the prompt IS Lay — it may not do what the button refuses
                        else _end = LayEnd.Lay;
                    }
                    else if (Waiting == "ByHand") { LayingKeys.LineLetGo(Run, _lineWas, _lineWasAngle); Waiting = null; _clicks.Clear(); _flash = "no line: the direction is as it was"; }   // Esc inside the line's prompt lets the line go, not the run
                    else if (Waiting == "DrawIt") { LetGoDrawIt(); Waiting = null; _clicks.Clear(); }
                    else if (Waiting != null) { Waiting = null; _clicks.Clear(); }
                    else _end = LayEnd.Cancel;
                    // Lay writes the drawing and ends the run, so the loop returns without another
                    // Refresh. Every end path leaves the loop, so the finally unhooks the view
                    // exactly once.
                    if (_end == LayEnd.Lay) { Lay(); return; }
                    // SwitchWay runs only after Cancel has cleared the canvas and hidden the
                    // ribbon. The other way's command is queued over a run that has already ended.
                    if (_end == LayEnd.Cancel) { Cancel(); SwitchWay(); return; }
                    if (_end == LayEnd.EditPiece) { _ended = true; PieceRun.Begin(this); return; }   // this run's document becomes the piece editor's
                    Refresh(false);
                }
            }
            finally { HookView(false); }
        }

        static bool Listed(LayAct a)                       // the slide shows the OPTIONS
            { return a.Key != "What" && a.Key != "TakeIt" && a.Key != "Cancel" && a.Kind != LayActKind.Opens; }
        void Lay()
        {
            // When the followed line has not landed, laying would place points against no line, so
            // the run cancels instead.
            if (!Run.BorderOnly && !WaitForFollow()) { Cancel(); return; }   // a followed pick's line must land before its points
            _ended = true;
            FollowLay followLine;                             // a Follow area's line — read BEFORE the drawing is written
            string laidArea;
            // The canvas is cleared before the undoable write, so no leftover preview is caught
            // inside the undo step.
            try { Canvas.Clear(); } catch (Exception ex) { Fault.Note("LayRun — the canvas did not clear before Lay", ex); }   // not AFTER the undoable work
            ClearMarks();
            UI.LayingRibbon.Hide();
            // A border run writes the border only, with no follow line and no near-fit record.
            if (Run.BorderOnly) { LayRunWriter.WriteBorder(this); return; }
            followLine = null;
            laidArea = Run.CurrentArea;
            try
            {
                // Reading the followed line can fail without stopping Lay. It only feeds the
                // near-fit record, and with null the record is written empty.
                if (LayFieldValues.IsFollow(Run.Field.Direction))
                    followLine = FollowNow();
            }
            catch (Exception ex) { Fault.Note("LayRun — the followed lay was not read for its near fit", ex); }
            // Written before RecordNearFit, so a failure in the record cannot touch the drawing.
            LayRunWriter.Write(this);
            RecordNearFit(followLine, laidArea);                // the band's quiet record — AFTER the drawing, its own small write
        }

        /// <summary>After the drawing: write the band's leftover near fits (none when the
        /// pass was clean) to its record. Its own try — the drawing is done.</summary>
        void RecordNearFit(FollowLay fl, string area)
        {
            try
            {
                if (string.IsNullOrEmpty(area) || LandscapeSuite.Data.Db.GetCurrentProject() == null) return;
                string path = DrawingPath.Saved(Doc.Name) ?? Doc.Name;
                string dk = BandFitHealth.RecordKey(DrawingPath.Key(path), area);
                string val = BandFitHealth.RecordValue(fl != null && fl.Mode == FollowMode.Graph
                    && fl.Graph != null ? fl.Graph.NearFits : null);
                // An empty value is written only when an older record exists to clear. A clean
                // first lay writes nothing.
                if (val.Length > 0 || !string.IsNullOrEmpty(LandscapeSuite.Data.Db.GetSetting(dk)))   // a clean re-lay with no old record: no write
                    LandscapeSuite.Data.Db.SetSetting(dk, val);
            }
            catch (Exception ex) { Fault.Note("LayRun — the band's near fit was not recorded", ex); }
        }

        /// <summary>Way Lay / Way Border: the run has ENDED — open the other way over the same
        /// document, queued only when the command state allows it (QueuedCommand).</summary>
        void SwitchWay()
        {
            // Taken and cleared at once, so a second Cancel cannot start the other way twice.
            var next = _switchTo; _switchTo = null;
            if (next == null || Doc == null) return;
            try
            {
                string cmd;
                if (next == "WayBorder")
                {
                    // start the picker on the paving the run had, by whatever route it was picked
                    string id = PaveId, vk = PaveVk, nm = PaveName;
                    var cur = Current;
                    // A run started without an item pick falls back to the current tile's block
                    // and variant.
                    if (string.IsNullOrEmpty(id) && cur != null) { id = cur.BlockId; vk = cur.VariantKey; }
                    LayingDoors.NextBorder(Db, id, vk, nm, null);
                    cmd = "LSBORDER";
                }
                else
                {
                    var it = Items != null ? Items.FirstOrDefault(i => i.Key == Run.Band.Item) : null;
                    if (it == null || string.IsNullOrEmpty(it.BlockId))
                    { LayRun.Say(Ed, "Lay needs a paving: pick the band first (its picture), then Lay."); return; }
                    LayingDoors.NextPave(Db, it.BlockId, it.VariantKey, it.Name);
                    cmd = "LSLAY";
                }
                // The command is queued only when QueuedCommand allows it. Otherwise the next
                // way's choices are set, but nothing starts it.
                if (QueuedCommand.Marked()) Doc.SendStringToExecute("_." + cmd + " ", true, false, true);
            }
            catch (Exception ex) { Fault.Note("LayRun — the other way was not started", ex); }
        }

        void Cancel()
        {
            _ended = true;                                   // no more prompts, no more Say
            try { FollowWork.StopAllBut(null); } catch { }
            try { Canvas.Clear(); } catch (Exception ex) { Fault.Note("LayRun — the canvas did not clear on Cancel", ex); } ClearMarks(); UI.LayingRibbon.Hide();
            if (Run.BorderOnly) { LayRun.Say(Ed, "Nothing drawn. The border run ended."); return; }
            int kept = NewAreas.Count;
            // Esc on a fresh item pick with no areas still holds the pick, so the next Lay opens
            // on it.
            if (kept > 0 || (Run.Areas.Count == 0 && !string.IsNullOrEmpty(PaveId)))   // Esc with nothing laid: a fresh pick is itself a choice
            {
                LayingHeld.HoldNew(Run, LayPlacer.KeyOf(new LayPlacer.Target { BlockId = PaveId, VariantKey = PaveVk ?? "" }));
                // Areas that were there before the run are held apart from the new ones.
                if (Run.Areas.Any(a => !LayingNewArea.IsNew(a))) LayingHeld.Hold(Run);
                LayRun.Say(Ed, kept > 0 ? LayingNewArea.Cancelled(kept, NewM2) : "Nothing drawn. Your choices are held for the next Lay.");
                return;
            }
            // Cancelling on an area that is already laid holds no choices, because the laid area
            // stays as it is.
            if (Route != null && Route.Door == LayDoor.LaidArea) { LayRun.Say(Ed, "cancelled — nothing written: the area stays as it was laid."); return; }
            LayingHeld.Hold(Run);   // the next LSLAY opens to what this one had
            LayRun.Say(Ed, (Run.OutOfDate ? "kept as it is" : "cancelled") + " — nothing written. Your choices are held for these areas while AutoCAD is open: LSLAY on them puts them back.");
        }

        /// <summary>Quit: everything off, the canvas cleared.</summary>
        public void Close()
        {
            _ended = true;                                   // no more prompts, no more Say
            try { FollowWork.Forget(); } catch { }
            try { Canvas.Clear(); } catch (Exception ex) { Fault.Note("LayRun — the canvas did not clear", ex); } ClearMarks(); UI.LayingRibbon.Hide();
            CancelBest();
        }

        void Keyword(string key)
        {
            var k = LayingKeys.Of(key);
            if (k == null) return;
            if (k.Key == "WayLay" || k.Key == "WayBorder")       // lay an Area ↔ lay a Border without Esc: Cancel ends, the other opens
            { if ((k.Key == "WayBorder") == Run.BorderOnly) return; _switchTo = k.Key; _end = LayEnd.Cancel; return; }
            if (Run.BorderOnly && !LayingBorder.Allows(k.Key))   // a word that cannot land in a border run is refused here
            { _flash = BorderOnlyWords; return; }
            switch (k.Kind)
            {
                // Typed "Lay" goes through the same three checks, in the same order, as Enter at
                // the prompt, so typing and pressing can never differ.
                case LayActKind.Ends: if (k.Key == "Lay" && Run.BorderOnly && LayRefused) { _refusalSaid = null; SayRefusal(); return; } if (k.Key == "Lay" && Run.Areas.Count == 0) { _flash = "Nothing to lay yet: click inside an outline to pave it"; return; } if (k.Key == "Lay" && LayRefused) { _refusalSaid = null; SayRefusal(); return; } _end = k.Key == "Lay" ? LayEnd.Lay : k.Key == "EditPiece" ? LayEnd.EditPiece : LayEnd.Cancel; break;              // typing "Lay" is refused as the button is
                case LayActKind.Number:
                    double cur = NumberNow(k.Key);
                    var g = new PromptDoubleOptions("\n" + k.Words
                        + (k.Key == "Gap" ? ", mm" : LayingMix.IsShare(k.Key) ? ", %" : k.Key == "MixBand" ? ", tiles" : LayingRings.IsCourses(k.Key) ? ", courses" : ", degrees in your UCS") + " <" + cur.ToString("0.#", Inv) + ">: ")
                    { AllowNone = true, AllowNegative = k.Key == "Angle", AllowZero = k.Key == "Angle" || LayingMix.IsShare(k.Key) };   // Enter keeps cur
                    var dr = Ed.GetDouble(g);
                    // Enter and Esc leave the value as it was. Only an OK status applies it.
                    if (dr.Status == PromptStatus.OK) Apply(k.Key, dr.Value);          // Enter keeps it
                    break;
                case LayActKind.Opens:
                    if (k.Key == "TheMix") { UI.LayingRibbon.ToggleSlide("Field"); break; }
                    if (k.Key == "More")
                    {
                        var m = new PromptKeywordOptions("\nMore [Custom/AlongALine/FollowEdges] <Custom>: ") { AllowNone = true };
                        m.AppendKeywordsToMessage = false;
                        // Typing AlongALine sends the ByHand key, so it goes through ByHand's own
                        // handling in Keyword.
                        m.Keywords.Add("Custom"); m.Keywords.Add("ByHand", "AlongALine", "AlongALine"); m.Keywords.Add("FollowEdges");
                        m.Keywords.Default = "Custom";
                        var mr = Ed.GetKeywords(m);
                        // The chosen word goes back through Keyword, so More's options behave
                        // exactly like their own keywords.
                        if (mr.Status == PromptStatus.OK) Keyword(mr.StringResult);
                        break;
                    }
                    Open(k.Key); break;
                case LayActKind.Click:
                    // Drawing the shape comes before any Apply, so a shape cancelled partway
                    // leaves the run as it was.
                    if (k.Key == "ShapeAdd") { DrawShape(); break; }       // BEFORE Apply: a cancel must leave the run exactly as it was
                    if (k.Key == "ShapeRemove") { AskRemove(); break; }
                    if (k.Key == "ByHand") LineBegins();                   // the direction as it stands is kept, to go back to
                    if (k.Key == "DrawIt") DrawItBegins();
                    // The option takes effect first, and its point is then read by the next loop
                    // pass through Waiting.
                    Apply(k.Key, 0); Waiting = k.Key; _clicks.Clear(); break;   // waits on a point
                default: Apply(k.Key, 0); break;
            }
        }

        /// <summary>Applies a finished action and sets its one line of flow.</summary>
        void Apply(string key, double number)
        {
            var c = Context();
            c.Number = number;
            LayingKeys.Apply(Run, key, c);
            // Only the areas of the current floor are marked to lay separately. Areas on other
            // floors keep their setting.
            if (key == "Separately") foreach (var a in Run.CurrentFloor) SplitAreas.Add(a);   // THIS floor's areas are laid each on its own
            if (key == "TakeIt") _flash = "Best Cuts taken · Ctrl+Z after Lay undoes";   // said once — no dialog, no OK
            if (key == "Lens") LensSeat.Keep(Run.Lens, "lay");
            if (key == "Hatch" || key == "TrueSize")
                if (!string.IsNullOrEmpty(PaveId))   // only for a run started from an item pick
                    try { LandscapeSuite.Data.Db.SetSettingIfChanged("place_paving_laid", LayingNewArea.SeatWord(Run.TrueSize)); } catch (Exception ex) { Fault.Note("LayRun — the seat's Laid was not kept", ex); }
        }

        /// <summary>What the run can see now, for the actions to read.</summary>
        LayActContext Context()
        {
            var c = new LayActContext { HasIslands = Facts.HasIslands, HasSeams = Facts.HasSeams, HasTree = Facts.HasTree };
            var cur = Current;
            if (cur != null)
            {
                c.BuildUps = cur.BuildUps.Select(b => b.Name ?? "").ToList();
                // With no placement yet there's nothing to read.
                if (PlaceNow(out var asLaid))
                {
                    // the laid direction, less this tile's bond angle, in the UCS the Angle row offers
                    LayPlacer.UcsFrame(Db, cur.Normal, out double ux, out double uy);
                    // The sign of the bond angle follows the UCS y axis, so the angle shown stays
                    // right in a mirrored UCS.
                    double als = cur.Facts != null ? (uy < 0 ? -1.0 : 1.0) * cur.Facts.BondAngle : 0;
                    c.AngleNowInUcs = LayFrame.Norm180(LayFrame.ToUcs(ux, uy, asLaid.AngleDeg - als));
                    // A MmPerU of zero or less counts as 1, so the origin is never divided by
                    // zero. For example, with MmPerU 1000, an O of 2500 reads as 2.5 drawing
                    // units.
                    c.OriginNow = asLaid.O * (1.0 / (MmPerU > 0 ? MmPerU : 1));   // the laid start, back in drawing units — the Origin panel's readout
                }
            }
            return c;
        }

        /// <summary>The number a number option's prompt shows as its default.</summary>
        double NumberNow(string key)
        { return key == "Gap" ? Run.Piece.Gap : key == "Angle" ? Run.Field.Angle : key == "Span" ? (Run.Field.Follow != null && Run.Field.Follow.Span > 0 ? Run.Field.Follow.Span : 1500) : LayingRings.IsCourses(key) ? LayingRings.NumberOf(Run, key) : LayingMix.NumberOf(Run, key); }

        /// <summary>A ribbon button pressed — for a number option a null step-less number
        /// keeps the current value; a step moves the value up or down from it.</summary>
        public void Press(string key, double? number, double step)
        {
            // A press after the run has ended, or from another run, is dropped.
            if (!Live) return;
            var k = LayingKeys.Of(key);
            if (k == null) return;
            if (Run.BorderOnly && !LayingBorder.Allows(k.Key)) return;
            switch (k.Kind)
            {
                case LayActKind.Value:
                    // When the option changes what the next prompt asks, the word is sent to the
                    // open prompt so that prompt gives way. This happens only while a prompt is
                    // open and only if nothing has answered it yet.
                    if (LayingKeys.AsksAgain(Run, key) && _mainWaiting && SendKey(key)) return;   // picking CHANGES what the next prompt is: send the word to the prompt
                    Apply(key, 0);
                    Refresh(false);                                      // redraws on the spot
                    break;
                case LayActKind.Number:
                    // A mix steps by adding the step to its current value. Other numbers step
                    // through LayingKeys.Stepped with the size and sign of the step kept apart.
                    double v = number ?? (step != 0 && LayingMix.IsMixKey(key) ? NumberNow(key) + step   // a mix's steps run from ITS current value
                        : step != 0 ? LayingKeys.Stepped(NumberNow(key), Math.Abs(step), step < 0 ? -1 : 1) : NumberNow(key));
                    Apply(key, v);
                    Refresh(false);
                    break;
                case LayActKind.Opens:
                    // Pinning the slide open, rather than toggling it, keeps a second click on
                    // More from closing what the first opened.
                    if (key == "More") { UI.LayingRibbon.PinSlide("Field", true); break; }   // a click on More must not CLOSE the fold More opens
                    if (key == "TheMix") { UI.LayingRibbon.ToggleSlide("Field"); break; }
                    Open(key); break;
                default:
                    SendKey(key);   // send the word, AutoCAD's prompt takes it
                    break;
            }
        }

        /// <summary>Answers AutoCAD's waiting prompt with a word — and does NOTHING when this
        /// prompt was already answered. Returns whether it sent.</summary>
        bool SendKey(string key)
        {
            // A second press on the same prompt is dropped. Sending it would reach the prompt
            // after this one.
            if (!Answer.TrySend()) return false;   // ONE send per prompt
            // Marking before sending lets SwitchWay tell the command state apart for this queued
            // word.
            try { QueuedCommand.Mark(); Doc.SendStringToExecute("_" + key + " ", true, false, false); }
            catch (Exception ex) { Fault.Note("LayRun — a press did not reach the prompt", ex); }
            return true;
        }

        /// <summary>What a gallery is being asked to choose from — run state, read when
        /// opened: the build-ups of the current tile.</summary>
        public IList<string> ListFor(string key)
        {
            if (key == "LaidOn")
            {
                var c = Current;                          // the tile the area carries — its build-ups
                return c == null ? new List<string>() : c.BuildUps.Select(b => b.Name ?? "").ToList();
            }
            return null;
        }

        /// <summary>A gallery tile was clicked.</summary>
        public void Picked(string key, int index)
        {
            if (!Live) return;                            // the gallery survived the run — a late pick lands nowhere
            if (key == "LaidOn")
            {
                // An index outside the current build-ups is ignored, for example a tile clicked
                // after the list changed.
                var c = Current; if (c == null || index < 0 || index >= c.BuildUps.Count) return;
                Run.Field.LaidOn = c.BuildUps[index].Name;
                Refresh(false);
                return;
            }
        }

        /// <summary>
        /// Requires both that the run has not ended and that it is the current run, so a gallery or
        /// panel left open answers nothing once a newer run has started.
        /// </summary>
        public bool Live { get { return !_ended && LayRun.Now == this; } }   // a gallery click must hear no ghost
        /// <summary>The band-pick's refusal, in the item's own words: a missing size when the
        /// item could carry one, else why it is not on the band list.</summary>
        string NotABand(string blockId, string vk, string name)
        {
            bool carries;
            var why = BorderScene.WhyNotBand(blockId, vk, out carries);
            string code = null;
            try { var bd = string.IsNullOrEmpty(blockId) ? null : LandscapeSuite.Data.Db.BlockJobFirst(blockId); if (bd != null) code = VariantCode.Of(bd, vk ?? ""); }
            catch (Exception ex) { Fault.Note("LayRun — the picked variant's code was not read; its words stand", ex); }
            // An item that could carry a size is told the size is missing. Any other item is told
            // why it is not on the band list, named by its code when it has one.
            return carries ? LayingPick.NoSize(name, code)
                : LayingPick.NotOnBandList(!string.IsNullOrWhiteSpace(code) ? code : (name ?? "That variant"), why);
        }

        void Open(string key)
        {
            try
            {
                if (key == "BandItem")
                {
                    if (LayingHooks.PickBand == null && LayingHooks.PickBandOn == null) { LayRun.Say(Ed, "Project Items is not open in this session: the band can't be picked now."); return; }
                    var cur = Items.FirstOrDefault(i => i.Key == PanelBandKey());
                    Action<string, string, string> got = (blockId, vk, name) =>
                    {
                        // The picking panel can outlive the run, so a pick that comes after the
                        // run has ended is ignored.
                        if (!Live) return;            // the panel lives on: a late pick is not THIS run's choice
                        string k = BorderItem.KeyOf(blockId, vk);
                        if (!Items.Any(i => i.Key == k))   // a band this run hasn't loaded yet
                        {
                            try { bool first = Draft == null; EnsureScene();              // builds the scene now if it failed before
                                // Items are read again, and the draft reopened, only when the
                                // scene already existed or the key is still missing once it has
                                // been built.
                                if (!first || !Items.Any(i => i.Key == k)) { Items = BorderScene.Items(); if (Scene != null) OpenDraft(); } }
                            catch (Exception ex) { Fault.Note("LayRun — the border items were not read again", ex); }
                            // When the scene was tried and no draft could be made, this drawing's
                            // own reason is shown, not the more general "not a band" message.
                            if (Draft == null && _sceneTried) { _flash = "the band can't be worked out here: the outlines round it could not be read · nothing will be laid · What Went Wrong has the details"; Refresh(false); return; }   // this drawing's failure says ITS reason
                        }
                        if (!Items.Any(i => i.Key == k)) { _flash = NotABand(blockId, vk, name); Refresh(false); return; }
                        // Only the band's key is stored here. The band is drawn at the next Lay.
                        Run.Band.Item = k;                                 // the chosen band lands on the next Lay
                        _flash = "the band is " + (name ?? "the picked item") + (Run.Band.HasBand ? " now" : ": Round or an edge says where it goes");
                        Refresh(false);
                    };
                    if (LayingHooks.PickBandOn != null)
                        LayingHooks.PickBandOn("the Band",
                            cur != null ? cur.BlockId : null, cur != null ? cur.VariantKey : null, got);
                    else LayingHooks.PickBand("the Band", got);
                    return;
                }
                if (key == "ShapeWith")
                { PickWith(); return; }
                if (LayingRings.IsRingWith(key))
                { PickRingWith(LayingRings.IndexOf(key, "RingWith")); return; }
                if (key == "What")    // choose the item now — the drawing is unchanged
                {
                    var cur = Current;                              // the picked tile first — else the carried block
                    string blockId = cur != null ? cur.BlockId : PaveId;
                    string vk = cur != null ? cur.VariantKey : PaveVk;
                    // With no tile and no carried block there is nothing to start the dialog from,
                    // so nothing opens.
                    if (string.IsNullOrEmpty(blockId)) return;
                    if (LayingHooks.PickItem == null) { LayRun.Say(Ed, "Project Items is not open in this session: the item can't be changed now."); return; }
                    _flash = "Project Items: pick another paving and its variant, Lay With This — Lay lays it, one Ctrl+Z";
                    Refresh(false);                                 // the words show while the dialog is up
                    LayingHooks.PickItem("the Area", blockId, vk, (newBlock, newVk, newName) =>
                    {
                        // The dialog's answer can arrive after Esc. It must not change a run that
                        // has ended.
                        if (!Live) return;            // a pick after Esc must not decide a run
                        _flash = TakeItem(newBlock, newVk, newName);
                        Refresh(false);
                    });
                    return;
                }
                if (key == "NewVariant")
                {
                    var it2 = Items.FirstOrDefault(i => i.Key == Run.Band.Item);
                    var bl = it2 != null ? it2.BlockId : (Current != null ? Current.BlockId : null);
                    if (bl != null && LayingHooks.NewVariant != null) LayingHooks.NewVariant(bl);
                }
            }
            catch (Exception ex) { Fault.Note("LayRun — a window over the run", ex); }
        }
    }
}
