using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.UI;
using Pt = LandscapeSuite.Core.Lay.LayPt;

// =============================================================================
// WHERE THE RUN CHANGES, that the tab then says.  The clicks on the tab
// land here; the tab stays the state of the run and this says each
// change onto the scene.
// =============================================================================
namespace LandscapeSuite.Drawing.Laying
{
    // A count off the thread, dated against what was asked — when the
    // pattern or the Area changes under it, what comes back is not what
    // the tab asks for and is simply not shown.
    internal sealed partial class LayRunSession
    {
        void ReadFacts()
        {
            var f = new LayingFacts { UnitWords = UnitWords, UnitWhole = UnitWhole };
            ShapePreview();
            LayPlacer.Target t = Current, fl = FloorTarget();
            f.AreaCount = Run.Areas.Count;
            f.FloorCount = Math.Max(1, Run.Floors.Count);
            f.ThisFloorAreas = Math.Max(1, Run.CurrentFloor.Count);
            // Cleared at the start of each read; only the count branch below sets it again, and
            // only for a key not yet counted or given up, so a stale job never outlives the read.
            _countJob = null; // dated against what it was worked out for: a new read decides, per what shows
            f.NewAreas = NewAreas.Count;
            f.NewM2 = NewM2;
            f.RunM2 = Targets.Sum(x => Net(x.Loops)) / 1e6;
            f.NewHere = t != null && t.NewHandle != null;
            {
                List<string> floor = Run.CurrentFloor;
                f.HatchTurns = t == null
                    ? (_paveFacts != null && _paveFacts.Spec != null)
                    : Targets.Any(x => x.NewHandle != null && floor.Contains(x.HandleText) && x.Facts != null && x.Facts.Spec != null);
            }
            if (t == null && !string.IsNullOrEmpty(PaveId))
            {
                f.Item = PaveName ?? "";
                LaySpec pl = _paveFacts != null ? _paveFacts.Spec : null;
                if (pl != null)
                {
                    f.Size = pl.IsSet ? SizeSets.ShortWords(pl.Sizes) : N(pl.L) + " × " + N(pl.W);
                    f.SetSizes = pl.IsSet && pl.Sizes != null ? pl.Sizes.Select(z => SizeSets.ShortWords(new[] { z })).ToList() : new List<string>();
                    f.Bond = pl.Bond;
                }
            }
            if (t != null)
            {
                f.Item = ItemName(t) ?? t.Name ?? "";
                f.AreaName = t.Name;
                LaySpec sp = t.Facts != null ? t.Facts.Spec : null;
                if (sp != null)
                {
                    f.Size = sp.IsSet ? SizeSets.ShortWords(sp.Sizes) : N(sp.L) + " × " + N(sp.W);
                    f.SetSizes = sp.IsSet && sp.Sizes != null ? sp.Sizes.Select(z => SizeSets.ShortWords(new[] { z })).ToList() : new List<string>();
                    f.Bond = sp.Bond;
                }
                f.AreaM2 = Net(t.Loops) / 1e6;
                f.BuildUps = t.BuildUps.Select(b => b.Name ?? "").ToList();
                f.MixColours = t.Colours != null ? t.Colours.Count : 0;
                f.MixNames = t.Colours != null ? t.Colours.Select(c => c.Name ?? "").ToList() : new List<string>();
                // FitMix must run after the counts above have been read from t.Colours.
                FitMix(t); // the same proportion to the Area — Facts.ShowsMix decides what is worn
                if (!Run.TrueSize) { var hp = HatchLooksOf(t); f.HatchPattern = hp != null && hp.Count > 0 ? hp[0].Pattern : null; }
                // At true size: a set that cannot follow the edges, or a size
                // that does not fit, is refused now, before Lay; otherwise the
                // pieces are estimated and counted off the thread.
                if (Run.TrueSize && fl != null && fl.Loops != null && fl.Loops.Count > 0)
                {
                    LayPlacer.Choice c0 = LayRunWriter.ChoiceOf(LayingWrite.ChoiceOf(Run, MmPerU));
                    LaySpec laySpec = sp == null ? null : LayPlacer.Override(sp, c0);
                    string why = laySpec != null && LayingLive.SetCannotFollow(laySpec, Run.Field.Direction) ? LayingLive.SetFollowRefusal(laySpec) : null;
                    if (why != null) { f.Refusal = why; f.RefusalFix = "Follow the Edges lays one size: 0°, 90°, 45° or Along an Edge"; _refusalFull = why + " — Follow the Edges lays one size: 0°, 90°, 45° or Along an Edge."; }
                    else if (laySpec == null) { LaySpec over = sp != null ? sp.WithJoint(c0.Joint == "two" ? LayJoint.TwoLines : c0.Joint == "one" ? LayJoint.OneLine : sp.Joint, c0.Gap ?? sp.Gap) : null; string why2 = sp == null ? (t.Facts != null ? t.Facts.Refusal : "not readable") : LaySource.MisfitSentence(over); f.Refusal = LayingLive.ShortRefusal(over, why2); f.RefusalFix = LayingLive.RefusalFix(over); _refusalFull = why2; }
                    else
                    {
                        _refusalFull = null;
                        // a shaped Area is counted at the size it is, not at its rectangle
                        double est = LayCount.EstimatePieces(laySpec, LayCount.AreaMm2(ShapedFloor(fl.Loops)));
                        string ck = CountKey();
                        if (_count != null && _countFor == ck) { f.Pieces = _count.Pieces; f.Slivers = _count.Slivers;  f.Smallest = _count.Smallest; }
                        else
                        {
                            f.Estimated = true; f.Pieces = (long)Math.Round(est);
                            // Estimates above LiveCountCap, specs counted from area alone, and
                            // keys that already ran out their time are not counted live; the tab
                            // shows the rounded estimate instead.
                            if (est <= LiveCountCap && !LayCount.CountsFromArea(laySpec) && _countGaveUp != ck)
                            {
                                f.Counting = true;
                                var c = LayRunWriter.ChoiceOf(LayingWrite.ChoiceOf(Run, MmPerU));
                                // the place the pass off would lead with — best still waits
                                // its own place on the thread
                                if (c.Start == "best" && BestPlace() != null) c.Place = BestPlace();
                                else if (c.Start == "best") c.Start = "edge";
                                double ax, ay; LayPlacer.UcsFrame(Db, fl.Normal, out ax, out ay);
                                // Follow-the-edges lays are not counted here; their pieces come
                                // from FollowNow below.
                                if (c.Dir != "follow") _countJob = new CountJob { Key = ck, Spec = laySpec, Place = LayPlacer.PlaceFor(fl, laySpec, c, ax, ay), Loops = Copy(ShapedFloor(fl.Loops)) };
                                else f.Counting = false;
                            }
                        }
                        if (_bestCount != null && _bestFor == BestKey()) { f.BestKnown = true; f.BestSlivers = _bestCount.Slivers; f.BestSmallest = _bestCount.Smallest; }
                        f.BestNotTried = _bestGaveUp == BestKey();
                        // Follow the Edges: the followed lay's own pieces, once worked out
                        if (LayFieldValues.IsFollow(Run.Field.Direction)) { FollowLay fn = FollowNow(); f.FollowWords = LayingFollow.Words(Run.Field.Follow, fn); if (fn == null && _followWorking != null) { f.Counting = true; f.FollowWorking = LayingLive.FollowWorking(Run.Field.Direction, _followRings); } else if (fn == null && _followGaveUp != null && _followGaveUp == FollowWork.KeyOf(FollowInputNow())) f.FollowWorking = LayingLive.FollowGaveUp(Run.Field.Direction, FollowBudgetMs / 1000); if (fn != null && fn.Pieces.Count > 0) { f.Pieces = fn.Pieces.Count; f.Estimated = false; f.Counting = false; f.FollowCounted = true; f.FollowCut = FollowCount.NotWhole(fn); f.FollowThin = fn.Count(FollowKind.Sliver); } }
                    }
                }
                // what is laid down there already — a lay the run put down, or one the Area came back down with
                if (sp != null)
                {
                    f.LookLines = LookLines(t, sp);
                    f.WornBy = Targets.Count(x => LayPlacer.KeyOf(x) == LayPlacer.KeyOf(t));
                }
            }
            f.BandSits = LayingLive.SitsLine(Run.Band.Sits);
            // a band run: the scene is made and, unless border only, a band offered
            if (Run.Part == LayPart.Band && Run.Areas.Count > 0) { EnsureScene(); if (!Run.BorderOnly) OfferBand(); }
            var bandItem = Items.FirstOrDefault(i => i.Key == PanelBandKey());
            if (bandItem != null) { f.BandItem = bandItem.Name; f.BandSize = N(bandItem.L) + " × " + N(bandItem.W); f.BandOnPaving = BandIsPlacedOne(bandItem.Key); }
            // a band item offered from another Area, not yet laid as a band
            if (!string.IsNullOrEmpty(OfferedFrom) && !string.IsNullOrEmpty(Run.Band.Item) && !Run.Band.HasBand)
            {
                f.BandOfferedFrom = OfferedFrom;
                var bandPick = Items.FirstOrDefault(i => i.Key == Run.Band.Item);
                if (bandPick != null) { f.BandItem = bandPick.Name; f.BandSize = N(bandPick.L) + " × " + N(bandPick.W); }
            }
            SyncDraftHoles();
            PlanGeo bandGeo = (Run.Part == LayPart.Band || Run.Band.HasBand) ? BandGeo() : null;
            // Seams default to more than one floor on the current Area; a band plan below
            // overrides this with its own floor seams.
            f.HasSeams = Run.CurrentFloor.Count > 1; // the floors always lie edge to edge: that is where they meet
            if (Draft != null && Draft.Lays.Count > 0)
            {
                // If no lay holds the current Area, FindIndex gives -1, and this falls back to the
                // first lay.
                int laySel = Math.Max(0, Draft.Lays.FindIndex(L => L.Areas.Contains(Run.CurrentArea)));
                DraftLay cur = Draft.Lays[laySel];
                f.HasIslands = Draft.Holes(cur).Count > 0; // a centrepiece inside the Area — laid around
                if (bandGeo != null)
                {
                    f.HasSeams = bandGeo.FloorSeams.Count > 0;
                    BorderTally bt = bandGeo.Tally;
                    f.BandLengthM = bandGeo.Run / 1000.0; f.BandPieces = bandGeo.Pieces.Count; f.BandFull = bt.Full; f.BandCut = bt.Cut;
                    double laidHere = cur.Areas.Sum(a => { var fd = Draft.FieldOf(a, bandGeo); return fd != null && fd.Outer != null ? fd.Area : 0; });
                    double bandArea = bandGeo.Pieces.Where(p => p.Poly != null && p.Poly.Count >= 3).Sum(p => Math.Abs(LayMath.Area(p.Poly)));
                    f.FieldM2 = laidHere / 1e6; f.BandM2 = bandArea / 1e6;
                }
            }
            // the shape's own facts
            try { ShapeFacts(f); } catch (Exception ex) { Fault.Note("LayRun — the shape's facts were not read", ex); }
            // border only decides itself: the facts about lay don't count against it
            if (Run.BorderOnly)
            {
                f.Refusal = null; f.RefusalFix = null; _refusalFull = null;
                _countJob = null;
                BorderFacts(f);
            }
            Facts = f;
        }

        static List<System.Collections.Generic.IList<LayPt>> Copy(IList<System.Collections.Generic.IList<LayPt>> loops)
        {
            // Each loop is copied into a new list, so the count running off the thread is not
            // working on lists the session may change.
            return loops.Select(l => (System.Collections.Generic.IList<LayPt>)new List<LayPt>(l)).ToList();
        }

        /// <summary>
        /// Net area means the outer loop minus every other loop, each taken as absolute, so winding
        /// does not matter. For example, an outer loop of 10,000 with a hole of 1,500 gives 8,500.
        /// Empty or null gives 0.
        /// </summary>
        static double Net(IList<System.Collections.Generic.IList<LayPt>> loops)
        {
            if (loops == null || loops.Count == 0) return 0;
            var outer = LayPlacer.Outer(loops); double a = Math.Abs(LayMath.Area(outer));
            // The outer loop is found by reference, so a hole that is a separate list with the
            // same points is still subtracted.
            foreach (var l in loops) if (!ReferenceEquals(l, outer)) a -= Math.Abs(LayMath.Area(l));
            return a;
        }

        // Refused — names why in the prompt, once per reason.
        void SayRefusal()
        {
            if (Run.BorderOnly)
            {
                string wb = LayingBorder.WhyNotLay(Run, Facts);
                if (wb != null && _refusalSaid != wb) { _refusalSaid = wb; LayRun.Say(Ed, wb + " — nothing written."); }
                return;
            }
            // Each full reason is said only once; the same refusal on a later refresh stays silent
            // until the reason changes.
            if (Facts.Refusal == null || _refusalSaid == _refusalFull) return;
            _refusalSaid = _refusalFull;
            LayRun.Say(Ed, (_refusalFull ?? Facts.Refusal) + (string.IsNullOrEmpty(Facts.RefusalFix) ? "" : " — " + Facts.RefusalFix + "."));
        }

        // Whether Lay would not do what was asked (border only: whether a laying plan waits).
        public bool LayRefused { get { return Run.BorderOnly ? LayingBorder.WhyNotLay(Run, Facts) != null : (Facts.Refusal != null && Run.TrueSize  && Run.Floors.Count <= 1); } }

        // One press from the Laid Area tab: a value or a number is set on
        // every floor, a click asks its question, an opener picks on its own.
        void ApplyPending()
        {
            // Pending is cleared before it is handled, so a press that throws is not tried again
            // on the next pass.
            LayPress p = Pending; Pending = null;
            if (p == null || string.IsNullOrEmpty(p.Key)) return;
            try
            {
                LayAct a = LayingKeys.Of(p.Key);
                if (a == null) return;
                switch (a.Kind)
                {
                    case LayActKind.Value: Run.OnEveryFloor(() => Apply(p.Key, 0), h => SeedValues(TargetOf(h))); break;
                    // An explicit number wins. Otherwise mix keys step by plain addition, other
                    // keys step through LayingKeys.Stepped in the sign of Step, and a zero step
                    // applies the current value again.
                    case LayActKind.Number: Run.OnEveryFloor(() => { double on = p.Number != null ? (double)p.Number : (p.Step != 0 && LayingMix.IsMixKey(p.Key) ? NumberNow(p.Key) + p.Step : (p.Step != 0 ? LayingKeys.Stepped(NumberNow(p.Key), Math.Abs(p.Step), p.Step < 0 ? -1 : 1) : NumberNow(p.Key))); Apply(p.Key, on); }, h => SeedValues(TargetOf(h))); break;
                    case LayActKind.Click: Keyword(p.Key); break;
                    // Opens returns before the log line and the refresh, because Press handles its
                    // own.
                    case LayActKind.Opens: Press(p.Key, p.Number, p.Step); return;
                    default: return;
                }
                HatchTagLog.Line("laying › the Laid Area tab's " + (p + "") + " made on " + Run.Areas.Count + (Run.Areas.Count == 1 ? " area" : " areas"));
                Refresh(false);
            }
            catch (System.Exception ex) { Fault.Note("LayRun — the Laid Area tab's press was not made; the run opens as the area is", ex); }
        }

        // The followed edges for the shape that would be laid right now —
        // null when it cannot be said yet (no Area read, nothing to lay).
        // A pattern with no angle of its own is measured off the UCS.
        FollowInput FollowInputNow()
        {
            LayPlacer.Target t = Current;
            LaySpec sp = t != null && t.Facts != null ? t.Facts.Spec : null;
            if (sp == null || t.Loops == null || t.Loops.Count == 0) return null;
            var c = LayingKeys.Follows(Run);
            // along a run — measure the direction off the UCS the way the
            // placement does (LayPlacer.UcsFrame), so the two agree.
            if (!string.IsNullOrEmpty(c.Pattern) && double.IsNaN(c.Angle))
            {
                double ax, ay; LayPlacer.UcsFrame(Db, t.Normal, out ax, out ay);
                c.Angle = ax;
            }
            // The tab's choice overrides the spec when it can; if the override gives null, the
            // Area's own spec is used.
            FollowUnit u = FollowCount.UnitOf(LayPlacer.Override(sp, LayRunWriter.ChoiceOf(LayingWrite.ChoiceOf(Run, MmPerU))) ?? sp);
            return c.Input(t.Loops.Select(l => (System.Collections.Generic.IList<Pt>)new List<Pt>(l)).ToList(), u, t.Arcs);
        }

        // The followed lay for the input now — off the thread, the count's
        // own way: dated against the input it was worked out for, one at a
        // time and nothing worked out twice for the same key.  Until it
        // comes back, null.
        FollowLay FollowNow()
        {
            try
            {
            FollowInput want = FollowInputNow();
            if (want == null) return null;
            string key = FollowWork.KeyOf(want);
            // A result already held for this key is returned without asking FollowWork again.
            if (_followFor == key) return _follow;
            FollowLay begun;
            if (FollowWork.TryDone(key, out begun)) { _follow = begun; _followFor = key; _followWorking = null; return begun; }
            // not worked out, and not being: only a new input can start one
            if (_followGaveUp == key || _followWorking == key) return null;
            // Other followed lays are stopped first, so only the one for this key keeps running.
            FollowWork.StopAllBut(key);
            _followWorking = key;
            _followRings = want.Pattern == "circular" ? FollowWork.RingsOf(want) : 0;
            // The dispatcher is captured here on the UI thread, because the continuation runs on a
            // pool thread and must post its result back.
            var disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            FollowWork.Start(want, key, FollowBudgetMs).ContinueWith(done =>
            {
                FollowLay fl = done.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? done.Result : null;
                double ms = sw.Elapsed.TotalMilliseconds;
                try
                {
                    disp.BeginInvoke((Action)(() =>
                    {
                        // A result that comes back after the session changed, or after a newer
                        // input took over, is dropped. _followWorking is left as it is for the
                        // newer work.
                        if (!ReferenceEquals(LayRun.Now, this) || _followWorking != key) return;
                        _followWorking = null;
                        // A null result marks the key as given up, so FollowNow never starts it
                        // again for the same input. Only a changed input can start new work.
                        if (fl == null) _followGaveUp = key; else { _follow = fl; _followFor = key; }
                        HatchTagLog.Line("laying › the followed lay " + (fl != null ? "worked out: " + fl.Pieces.Count.ToString("N0", Inv) + " pieces" : "given up (past its " + (FollowBudgetMs / 1000) + " s, or stopped)") + " in " + LayStartClock.Ms(ms) + " ms, off the thread" + (_followRings > 0 ? " · " + _followRings + " rings" : ""));
                        Quiet();
                    }));
                }
                catch { }
            });
            return null;
            }
            catch (Exception ex) { Fault.Note("LayRun — the followed edges were not read", ex); return null; }
        }

        // A followed lay still working when Lay presses — Lay waits for it
        // off the thread; Esc stops it and nothing is written.
        bool WaitForFollow()
        {
            try
            {
            if (!LayFieldValues.IsFollow(Run.Field.Direction) || !Run.TrueSize) return true;
            FollowInput want = FollowInputNow();
            if (want == null) return true;
            string key = FollowWork.KeyOf(want);
            FollowLay done;
            if (FollowWork.TryDone(key, out done)) return true;
            FollowWork.StopAllBut(key);
            int rings = want.Pattern == "circular" ? FollowWork.RingsOf(want) : 0;
            LayRun.Say(Ed, LayingLive.FollowWorking(Run.Field.Direction, rings) + " Esc stops it: nothing is written.");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int tries = 0; tries < 3; tries++) // a few tries, not forever
            {
                // This call passes a budget of 0, unlike FollowNow, which passes FollowBudgetMs.
                // The wait is bounded by up to three tries and by Esc, polled every 100 ms.
                var t = FollowWork.Start(want, key, 0);
                // Esc stops all followed work and returns false, so the caller writes nothing.
                while (!t.Wait(100)) if (HostApplicationServices.Current.UserBreak()) { FollowWork.StopAllBut(null); HatchTagLog.Line("laying › Lay stopped by Esc while the followed lay was worked out (" + LayStartClock.Ms(sw.Elapsed.TotalMilliseconds) + " ms)"); return false; }
                if (t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && t.Result != null) break;
            }
            HatchTagLog.Line("laying › Lay waited " + LayStartClock.Ms(sw.Elapsed.TotalMilliseconds) + " ms for the followed lay, off the thread");
            return true;
            }
            catch (Exception ex) { Fault.Note("LayRun — Lay did not wait for the followed lay; the writer lays it", ex); return true; }
        }

        // What the count was worked out for, and only that — the floor
        // being counted, the choice, whether it starts at the best spot,
        // the shape and the item — so a field changed and changed back, or
        // one that never changes what the count reads, finds the count
        // still there rather than starting it all over.
        string CountKey()
        {
            LayChoiceData c = LayingWrite.ChoiceOf(Run, MmPerU);
            // Floor, choice, the "best" start only when a best spot exists, shape and item; any
            // field left out of this key does not start a new count.
            return string.Join(",", Run.CurrentFloor) + "|" + (c + "") + "|" + (c.Start == "best" && BestPlace() != null ? "best" : "") + "|" + _shapeFor + "|" + ItemKey();
        }

        // Off the thread, boxed at TimeBoxMs; the result comes back on the
        // UI thread, and only a count still asked for is shown.
        void StartCount()
        {
            // The job is taken and cleared in one step, so a second call before the next read
            // starts nothing; the same key already running is not started twice.
            CountJob job = _countJob; _countJob = null;
            if (job == null || _countRunning == job.Key) return;
            // Any earlier count still running is cancelled before this one starts, so at most one
            // count is being worked out at any time.
            try { if (_countStop != null) _countStop.Cancel(); } catch { }
            var stop = new CancellationTokenSource();
            // The time box starts now, on the UI thread, not when the task begins to run, so any
            // time spent waiting in the thread pool counts against it.
            stop.CancelAfter(TimeBoxMs);
            _countStop = stop;
            _countRunning = job.Key;
            var disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            System.Threading.Tasks.Task.Run(() =>
            {
                LayCountResult r = null;
                try
                {
                    using (LayCount.StopWhen(() => stop.IsCancellationRequested))
                        r = LayCount.CountLoops(job.Loops, job.Spec as LaySpec, job.Place, false);
                }
                catch (System.Exception ex) { Fault.Note("LayRun — the count off the thread", ex); }
                // This is read before posting back, so a count that finished just as the time box
                // ran out is still treated as late.
                bool late = stop.IsCancellationRequested;
                disp.BeginInvoke((Action)(() =>
                {
                    // Results from a session that is no longer current, or for a key that has
                    // since been replaced, are dropped here on the UI thread rather than shown.
                    if (!ReferenceEquals(LayRun.Now, this) || _countRunning != job.Key) return; // a different run's count, gone
                    _countRunning = null;
                    // The count is marked as given up only when it used close to the whole time
                    // box; a count that failed or stopped early leaves the key open, so a later
                    // read may start it again.
                    if (late || r == null || r.Stopped) { if (sw.ElapsedMilliseconds >= 3950) _countGaveUp = job.Key; } // one that ran out its time is not started again for the same key
                    else { _count = r; _countFor = job.Key; }
                    HatchTagLog.Line("laying › counted " + ((r != null && !late) ? r.Pieces.ToString("N0", Inv) + " pieces" : "nothing (given up)") + " in " + LayStartClock.Ms(sw.Elapsed.TotalMilliseconds) + " ms, off the thread");
                    Quiet();
                    if (Run.Part == LayPart.Field) StartBest(); // the best spot is looked for after the count
                }));
            });
        }

        // Says the count on the tab: the facts read again and the panels shown.
        void Quiet()
        {
            try
            {
                ReadFacts();
                Host.Panels = LayingTab.Panels(Run, Facts, null);
                LayingRibbon.Show(Host);
                // The job that ReadFacts just set up is cleared, so showing a count never starts
                // another count from here.
                _countJob = null;
            }
            catch (Exception ex) { Fault.Note("LayRun — the tab did not say the count", ex); }
        }

        // What the best spot was looked for: the Area, the floor, the
        // direction, the edge, the joint, the gap, true size, the shapes
        // and the item.
        string BestKey()
        {
            LayChoiceData c = LayingWrite.ChoiceOf(Run, MmPerU);
            // Any change to one of these fields makes the best spot found earlier stale; an
            // earlier give-up for the old key no longer applies.
            return Run.CurrentArea + "|" + string.Join(",", Run.CurrentFloor) + "|" + c.Dir + "|" + c.DirValue.ToString("R", Inv) + "|" + c.Edge + "|" + c.Joint + "|" + c.Gap + "|" + Run.TrueSize + "|" + ShapesKey() + "|" + ItemKey();
        }
    }
}
