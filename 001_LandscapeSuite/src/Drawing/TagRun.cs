/*
 * Runs the shared tagging commands from one request to one report. Run refuses at once when
 * nothing is wanted or another tagging run is busy; otherwise it queues Body in the command
 * context. Body may first lift tags for a re-lay and ask the question through AskFirst, which can
 * narrow the Request to the drawing's kind. It then lays plant, area and run tags, stamps amber
 * and no-room tags, judges spacing and builds the line. Drawing changes go into one undo group
 * tracked by a TagRuns.UndoShape, and entities appended while it is open are collected so a cancel
 * can take them back. The outcome goes to the caller's callback, and spacing findings become
 * report doors that light their tags when pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using LandscapeSuite.Annotation;
using LandscapeSuite.Annotation.Tidy;
using LandscapeSuite.Core;
using LandscapeSuite.UI;
using WpfDispatcherPriority = System.Windows.Threading.DispatcherPriority;
using WpfDispatcher = System.Windows.Threading.Dispatcher;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The shared run behind the tagging commands: ask once what to tag, lay the plants',
    /// areas' and runs' tags inside one undo group, and report what was laid.
    /// </summary>
    public static class TagRun
    {
        // One line when a second tagging command arrives while another is still running.
        private const string BusyLine = "another tagging command is still running — nothing was placed. Finish or cancel it (Esc) and try again.";

        /// <summary>A run is laying its tags.</summary>
        public static bool IsBusy { get; private set; }

        /// <summary>
        /// True while this run or any of the three placers it drives is busy; Run and AskFirst both
        /// refuse on it, so a second command does not start laying while one is under way.
        /// </summary>
        private static bool Busy()
        {
            return IsBusy || BlockTagPlacer.IsBusy || HatchTagAll.IsBusy || CalloutPlacer.IsBusy;
        }

        /// <summary>
        /// Carries a command's wishes into Run and is filled in by AskFirst. Body later reads back
        /// the scopes, untagged counts and kind texts set there. Asked marks that the question was
        /// already put, and Nothing marks that the question ended because there was nothing to tag.
        /// </summary>
        public sealed class Request
        {
            public bool Selected;
            public bool Blocks;
            public bool Hatches;
            public bool BlocksOut;
            public bool HatchesOut;
            public bool Runs;
            /// <summary>
            /// Scopes set by AskFirst only when the whole of the drawing's kind is chosen;
            /// otherwise they stay as the caller gave them.
            /// </summary>
            public HashSet<ObjectId> RunScope;
            public HashSet<ObjectId> BlockScope;
            /// <summary>
            /// Areas are scoped by their handle text rather than by ObjectId, compared ordinally.
            /// </summary>
            public HashSet<string> HatchScope;
            /// <summary>
            /// A non-empty list makes Body open the undo group before anything else and, when
            /// started from a layout, lay the tags in Model.
            /// </summary>
            public List<ObjectId> Erase;
            /// <summary>
            /// Named in the cancel line and in the fault note when the body throws.
            /// </summary>
            public string Command = "LSTAGALL";
            public bool Asked;
            public bool Nothing;
            /// <summary>
            /// Untagged counts taken when the question was asked; Body opens the progress with them
            /// and measures a Finish Now shortfall against them.
            /// </summary>
            public int UntaggedB;
            public int UntaggedH;
            /// <summary>
            /// Kind texts from AskFirst: the line naming what was left of other kinds, the label
            /// handed to the area placer, and the domain given to the tally.
            /// </summary>
            public string KindLeft;
            public string KindLabel;
            public string AreaDomain;
        }

        /// <summary>
        /// Result handed to onDone: counts, the report line, and the ids that found no room or were
        /// stamped amber. An Outcome left at its defaults is what a refused run or a missing
        /// document or request gets.
        /// </summary>
        public sealed class Outcome
        {
            public bool Cancelled;
            public int Tags;
            public int Plants;
            public int Hatches;
            public int NoRoom;
            public int Amber;
            public string Line;
            public readonly List<ObjectId> NoRoomIds = new List<ObjectId>();
            public readonly List<ObjectId> AmberIds = new List<ObjectId>();
        }

        /// <summary>
        /// Synchronous entry. A missing document or request, nothing wanted, and a busy refusal all
        /// call onDone before returning, without queuing anything. Otherwise Body runs inside
        /// ExecuteInCommandContextAsync, and onDone is called from there with its outcome after Run
        /// itself has returned.
        /// </summary>
        public static void Run(Document doc, Request req, Action<Outcome> onDone)
        {
            if (doc == null || req == null) { Done(onDone, new Outcome()); return; }
            // With none of plants, areas or runs wanted, only the nothing line is said and onDone
            // still gets an Outcome carrying it.
            if (!req.Blocks && !req.Hatches && !req.Runs)
            {
                Outcome o = new Outcome { Line = TagRuns.Nothing(req.Selected, false, false) };
                Say(doc, o.Line);
                Done(onDone, o);
                return;
            }
            if (Busy())
            {
                Say(doc, BusyLine);
                Done(onDone, new Outcome());
                return;
            }
            // Once per real command, before its transaction: a refused click never warns.
            UnitWarnAtRun.Say(doc);
            // Focus is moved to the drawing view; a failure there is swallowed and the run goes
            // on.
            try { Utils.SetFocusToDwgView(); } catch { }
            Application.DocumentManager.ExecuteInCommandContextAsync(
                async delegate
                {
                    Outcome r = await Body(doc, req);
                    Done(onDone, r);
                }, null);
        }

        /// <summary>
        /// Does the work in order: the re-lay erase, the question when it has not been asked, then
        /// plants, areas and runs, then the stamps and spacing. In finally it heals, repaints,
        /// reads the sheets, closes the group and rolls back on cancel; after that it builds the
        /// report. The group is opened lazily through openGroup, only when a step has something to
        /// draw.
        /// </summary>
        private static async Task<Outcome> Body(Document doc, Request req)
        {
            Outcome result = new Outcome();
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Tracks whether the group is open, how much was drawn, whether Esc cancelled and how
            // many groups there were; every open, close, roll-back and extra repaint decision
            // below goes through it.
            TagRuns.UndoShape shape = new TagRuns.UndoShape();
            List<ObjectId> appended = new List<ObjectId>();
            // Collects each entity appended while the group is open; the list feeds shape.Drew
            // and, on a cancel whose U fails, EraseAll. Exceptions inside the handler are
            // swallowed so they do not escape the database event.
            ObjectEventHandler watch = delegate(object s, ObjectEventArgs e)
            {
                try { if (shape.Open && e.DBObject is Entity) appended.Add(e.DBObject.ObjectId); }
                catch { }
            };
            bool ug = false;
            bool repainted = false;
            bool lit = false;
            // Opens the undo group only when shape allows it, and is handed to the area and run
            // placers so they join the same group only if they get to draw. ug keeps whether the
            // open succeeded, for CloseOk later.
            Func<Task> openGroup = async delegate
            {
                if (!shape.MayOpen()) return;
                ug = await UndoGroup.Open(ed);
                shape.Opened(ug);
            };
            List<BlockTagPlacer.AtOnceTag> blocks = new List<BlockTagPlacer.AtOnceTag>();
            HatchTagAll.AtOnce hatch = null;
            string blocksLimits = null;
            string stop = null;
            CalloutPlacer.SpacingRead spacing = null;
            // Stay true unless the plants or the areas found something to lay; the nothing line
            // needs both to be true.
            bool nothingB = true;
            bool nothingH = true;
            // Set when laying the plants reported its own stop; the areas and runs are then
            // skipped.
            bool nativeStop = false;
            bool blocksCut = false;  // the plants' run ended at Finish Now: left untagged, named below.
            bool hatchCut = false;   // likewise for the areas.
            // How many plant tags the engine stopped early, named at the end of the line through
            // EarlyWords.
            int earlyB = 0;
            List<ObjectId> runTags = new List<ObjectId>();
            // Filled by the run placer with hedge-row tags and counted in the tally as Hedges.
            List<ObjectId> hedgeTags = new List<ObjectId>();

            // Re-lay: the listed tags are erased inside the run's undo group, so a cancel
            // puts every one of them back.
            string backTo = null;
            if (req.Erase != null && req.Erase.Count > 0)
            {
                await openGroup();
                try
                {
                    // From a layout the tags are laid in the Model tab; the layout is put back afterwards.
                    if (!db.TileMode)
                    {
                        backTo = LayoutManager.Current.CurrentLayout;
                        LayoutManager.Current.CurrentLayout = "Model";
                        HatchTagLog.Line("re-lay › from the layout " + backTo + ": laid in the Model tab, as Tag All lays, then back to " + backTo);
                    }
                }
                catch (Exception ex)
                {
                    // Reset so finally does not try to return to a layout the run never left.
                    backTo = null;
                    Fault.Note("TagRun — Re-Lay could not go to the Model tab", ex);
                }
                HatchTagLog.Line("re-lay › " + req.Erase.Count + " tag(s) lifted and laid again: only these ("
                    + (req.HatchScope != null ? req.HatchScope.Count : 0) + " area(s), "
                    + (req.BlockScope != null ? req.BlockScope.Count : 0) + " plant(s))");
                // Counts only objects actually erased; ids already erased are passed over, and an
                // id that fails to open is skipped without stopping the rest.
                int erased = 0;
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in req.Erase)
                        {
                            try
                            {
                                DBObject o = tr.GetObject(id, OpenMode.ForWrite, false);
                                if (o != null && !o.IsErased) { o.Erase(); erased++; }
                            }
                            catch { }
                        }
                        tr.Commit();
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("TagRun — the tags to re-lay were not lifted", ex);
                }
                // The erasures count as drawn, so the group's later close, heal and roll-back
                // decisions see them.
                shape.Drew(erased);
            }

            // Tag Selected and a request already asked skip the question; otherwise it is asked
            // here, inside the command context. A false answer returns either the nothing line or
            // a cancel line and lays nothing.
            if (!req.Selected && !req.Asked)
            {
                if (!AskFirst(doc, req))
                {
                    if (req.Nothing) return new Outcome { Line = TagRuns.Nothing(false, req.Blocks, req.Hatches) };
                    return new Outcome { Cancelled = true, Line = "Tag All cancelled — nothing was placed." };
                }
            }
            // Read only after AskFirst, since the question is what fills these in on the request.
            int untaggedB = req.UntaggedB;
            int untaggedH = req.UntaggedH;
            string kindLeft = req.KindLeft;
            string kindLabel = req.KindLabel;
            string areaDomain = req.AreaDomain;
            // Set after the question, so a refused or cancelled question leaves no busy flag;
            // cleared again in finally.
            IsBusy = true;
            TagProgress.Open(untaggedB, untaggedH, req.Selected ? "Tag Selected" : "Tag All");
            try
            {
                // Subscribed inside the try so the finally below unsubscribes it on every path
                // out.
                db.ObjectAppended += watch;
                if (req.Blocks)
                {
                    TagProgress.Finding(false, untaggedB, AnnoSettings.Layout(false) == "today");
                    // The plants are planned first; the group is opened only when the plan has
                    // tags or bed boxes to draw.
                    TagPlan plan = BlockTagPlacer.PlanAtOnce(doc, req.BlockScope);
                    // A run ended by Finish Now is not a stop to report; Esc is not a finish.
                    blocksCut = plan.Stopped && plan.StopWhy == "time budget" && TagProgress.FinishPressed;
                    earlyB = plan.Engine != null ? plan.Engine.StoppedEarly : 0;
                    // Esc during planning cancels the whole run through shape, and each later step
                    // checks shape.Cancelled before it starts.
                    if (plan.Stopped && plan.StopWhy == "Esc") shape.Esc();
                    // Nothing is laid when the check for already-tagged plants did not complete.
                    else if (plan.RollCallBroken)
                    {
                        stop = "no plant was tagged — the check for which plants already have a tag did not complete (" + (plan.RollCallWhy ?? "reason not recorded") + ")";
                    }
                    else if (plan.Tags.Count > 0 || plan.BedBoxes.Count > 0)
                    {
                        nothingB = false;
                        blocksLimits = plan.LimitsLine;
                        // The progress names how many tags are new, already flagged, or waiting for a place.
                        await openGroup();
                        // Example: 10 planned tags, of which 2 have no place (Win null) and 3 are
                        // flagged past or under, give waiting 2, alreadyBed 3 and newBed 5.
                        int alreadyBed = 0; int newBed = 0; int waiting = 0;
                        foreach (PlannedTag pt in plan.Tags)
                        {
                            if (pt.Win == null) { waiting++; continue; }
                            if (pt.EngineTag != null && (pt.EngineTag.Past || pt.EngineTag.Under)) alreadyBed++;
                            else newBed++;
                        }
                        TagProgress.Drawing(false, plan.Tags.Count, newBed, alreadyBed, waiting);
                        // The placed tags returned here drive the amber and no-room stamps, the
                        // spacing judgment and the tally below.
                        BlockTagPlacer.AtOnceResult rb = await BlockTagPlacer.LayAtOnce(doc, plan);
                        blocks = rb.Placed;
                        // Test seam only — null in every product run.
                        Action<Document, List<BlockTagPlacer.AtOnceTag>> afterBlockTags = TestSeam.AfterBlockTags;
                        if (afterBlockTags != null) afterBlockTags(doc, blocks);
                        if (rb.Escaped) shape.Esc();
                        // A stop from laying also sets nativeStop, which keeps the areas and runs
                        // from starting.
                        if (rb.Stop != null) { stop = rb.Stop; nativeStop = true; }
                    }
                    else if (plan.Stopped && plan.StopWhy != null && !blocksCut)
                    {
                        // For a safety stop the text after the 'Nothing placed: ' prefix is kept;
                        // any other reason is reported as 'stopped by' it. A Finish Now cut does
                        // not reach this branch.
                        stop = "no plant was tagged — " + (TidyBridge.IsSafetyStop(plan.StopWhy)
                            ? plan.StopWhy.Substring("Nothing placed: ".Length) : "stopped by " + plan.StopWhy);
                    }
                }
                if (!shape.Cancelled && req.Hatches && !nativeStop)
                {
                    // The area placer gets the shared openGroup so it joins the same undo group,
                    // along with the kind label from the question.
                    hatch = new HatchTagAll.AtOnce { OpenGroup = openGroup, Label = kindLabel };
                    await HatchTagAll.Body(doc, 0, 0, 0, false, req.HatchScope, hatch);
                    // Areas count as nothing either by the placer's own flag, or when none were
                    // placed and there is neither a note nor a stop.
                    nothingH = hatch.NothingToTag || (hatch.Placed.Count == 0 && hatch.Note == null && hatch.Stop == null);
                    if (hatch.Escaped) shape.Esc();
                    // 'Finish Now' as the areas' stop marks them as cut and keeps it out of the
                    // stop line.
                    hatchCut = hatch.Stop == "Finish Now";
                    // A stop already set by the plants is not overwritten.
                    if (hatch.Stop != null && stop == null && !hatchCut) stop = hatch.Stop;
                    // A note becomes the stop line only when nothing stopped earlier; its trailing
                    // period is trimmed before it is joined in.
                    if (hatch.Note != null && stop == null) stop = "no hatch was tagged — " + hatch.Note.TrimEnd('.');
                }
                if (!shape.Cancelled && req.Runs && !nativeStop)
                {
                    // A failure in the run placer is noted and the run goes on to the stamps with
                    // runTags left empty.
                    try { runTags = await CalloutPlacer.TagRunsAtOnce(doc, db, req.RunScope, hedgeTags, openGroup); }
                    catch (Exception ex) { Fault.Note("TagRun — the runs' tags", ex); }
                }
                // The laid tags that ended past or under their area are stamped amber.
                if (!shape.Cancelled)
                {
                    // Plant and area tags are gathered into one list so TagLr1 stamps them in one
                    // call; the Hatch flag tells which side each came from.
                    List<TagLr1.Amber> amber = new List<TagLr1.Amber>();
                    foreach (BlockTagPlacer.AtOnceTag bt in blocks)
                        if (TagRuns.Amber(bt.Past, bt.Under))
                            amber.Add(new TagLr1.Amber { Id = bt.Id, Hatch = false, Past = bt.Past, Under = bt.Under });
                    if (hatch != null)
                        foreach (HatchTagAll.Laid lh in hatch.Placed)
                            if (TagRuns.Amber(lh.Past, lh.Under))
                                amber.Add(new TagLr1.Amber { Id = lh.Id, Hatch = true, Past = lh.Past, Under = lh.Under });
                    if (amber.Count > 0) TagLr1.Stamp(doc, amber);
                    // The tags that found no room get their own stamp.
                    foreach (TagLr1.Amber amberItem in amber) result.AmberIds.Add(amberItem.Id);
                    List<ObjectId> noRoomTagged = new List<ObjectId>();
                    // drawn holds the plant and area tags of this run, not the run tags; it is the
                    // set the spacing is judged over.
                    List<ObjectId> drawn = new List<ObjectId>();
                    foreach (BlockTagPlacer.AtOnceTag bt in blocks)
                    {
                        drawn.Add(bt.Id);
                        if (bt.NoRoom) noRoomTagged.Add(bt.Id);
                    }
                    if (hatch != null)
                        foreach (HatchTagAll.Laid lh in hatch.Placed)
                        {
                            drawn.Add(lh.Id);
                            if (lh.NoRoom) noRoomTagged.Add(lh.Id);
                        }
                    if (noRoomTagged.Count > 0) TagRoom.Stamp(doc, noRoomTagged);
                    // The spacing half of the report, judged over the tags this run drew.
                    if (drawn.Count > 0) spacing = CalloutPlacer.JudgeSpacing(doc, drawn, shape.Open);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("TagRun — " + req.Command, ex);
                // An exception keeps any stop line already set; only when none was set does its
                // message become the stop.
                if (stop == null) stop = "it stopped: " + ex.Message;
            }
            finally
            {
                // Unsubscribed first, so anything the heal and repaint steps below add is not
                // collected as appended.
                try { db.ObjectAppended -= watch; } catch { }
                // Back to the layout the re-lay started from.
                if (backTo != null && !shape.Cancelled)
                {
                    try { LayoutManager.Current.CurrentLayout = backTo; }
                    catch (Exception ex) { Fault.Note("TagRun — back to the layout after Re-Lay", ex); }
                }
                // Appended entities are added to the erased count, so Drawn reflects both what was
                // lifted and what was laid.
                shape.Drew(appended.Count);
                // The heal, repaint, spacing display and sheet read run only when the group is
                // open, nothing cancelled the run and something was drawn.
                if (shape.Open && !shape.Cancelled && shape.Drawn > 0)
                {
                    // Before the repaint, so what it draws is on screen with the rest.
                    try { CalloutPlacer.HealInsideTheRun(doc); }
                    catch (Exception ex) { Fault.Note("TagRun — the heal inside the run", ex); }
                    // One repaint at the end; with the spacing findings shown on the same ink.
                    try { ed.Regen(); repainted = true; } catch { }
                    if (spacing != null)
                    {
                        try { CalloutPlacer.ShowSpacing(doc, spacing); } catch { }
                        lit = true;
                    }
                    // The sheets are read once the last tag is down, inside the group.
                    try { LandscapeSuite.Drawing.Laying.SheetWatch.ReadNow(doc); }
                    catch (Exception ex) { Fault.Note("TagRun — the sheets were not read after the run", ex); }
                }
                // CloseOk's result is given to shape, which then decides whether a roll-back is
                // needed.
                if (shape.MayClose()) shape.Ended(await UndoGroup.CloseOk(ed, ug));
                if (shape.RollBack())
                {
                    // One U takes back the group; failing that, everything appended is erased.
                    if (!await UndoOnce(ed)) EraseAll(doc, appended);
                }
                // Cleared in finally, so an exception anywhere above still frees the next tagging
                // command.
                IsBusy = false;
                TagProgress.Close(true);
                // A second repaint after the group closes, when TagRuns judges it needed from the
                // first repaint, the group count, the cancel and the drawn count.
                if (TagRuns.AfterTheGroup(repainted, shape.Groups, shape.Cancelled, shape.Drawn))
                {
                    try { ed.Regen(); } catch { }
                }
            }

            // Example: 4 plant tags, 3 area tags and 2 run tags give a total of 9; a cancel
            // reports this total in its line.
            int total = blocks.Count + (hatch != null ? hatch.Placed.Count : 0) + runTags.Count;
            if (shape.Cancelled)
            {
                // A cancel has no result to hold the progress window on.
                TagProgress.DismissEnded();
                result.Cancelled = true;
                result.Line = TagRuns.Cancelled(req.Command, total);
                Say(doc, result.Line);
                return result;
            }
            // Limits keeps only the landing lines from each side, and only from a side that placed
            // at least one tag.
            TagRuns.Tally t = new TagRuns.Tally
            {
                Selected = req.Selected,
                BlocksOut = req.BlocksOut,
                HatchesOut = req.HatchesOut,
                Stop = stop,
                KindLeft = kindLeft,
                Limits = TagRuns.JoinLimits(blocks.Count > 0 ? TagRuns.OnlyLandings(blocksLimits) : null,
                                            hatch != null && hatch.Placed.Count > 0 ? TagRuns.OnlyLandings(hatch.LimitsLine) : null),
                Placed = total,
            };
            // Spacing counts are copied only when a verdict exists; the same counts later decide
            // which report doors are made.
            if (spacing != null && spacing.Verdict != null)
            {
                t.Touching = spacing.Verdict.TouchingCount;
                t.TooClose = spacing.Verdict.TooCloseCount;
                t.TooLong = spacing.Verdict.TooLongCount;
            }
            // AddThings sums the plants per domain; the Things total becomes the outcome's plant
            // count.
            foreach (BlockTagPlacer.AtOnceTag bt in blocks)
            {
                t.AddThings(bt.Domain, bt.Plants);
                if (bt.NoRoom) result.NoRoomIds.Add(bt.Id);
            }
            if (hatch != null)
            {
                t.Hatches = hatch.Areas.Count;
                t.HatchTags = hatch.Placed.Count;
                t.AreaDomain = areaDomain;
                // The no-room ids come from the same flags as the stamp above, now gathered for
                // the outcome and its count.
                foreach (HatchTagAll.Laid lh in hatch.Placed) if (lh.NoRoom) result.NoRoomIds.Add(lh.Id);
            }
            t.Runs = runTags.Count;
            t.Hedges = hedgeTags.Count;
            t.NoRoom = result.NoRoomIds.Count;
            result.Tags = total;
            result.Plants = t.Things;
            result.Hatches = t.Hatches;
            result.NoRoom = t.NoRoom;
            result.Amber = result.AmberIds.Count;
            // The nothing line is used only when nothing was placed, nothing stopped, neither side
            // found anything and Finish Now cut neither side; otherwise the full report with its
            // paper door is used.
            result.Line = total == 0 && stop == null && nothingB && nothingH && !blocksCut && !hatchCut
                ? TagRuns.Nothing(req.Selected, req.Blocks, req.Hatches)
                : TagRuns.WithPaperDoor(TagRuns.Report(t), t);
            // Needs both the Finish Now press and at least one side actually cut.
            if (TagProgress.FinishWasPressed && (blocksCut || hatchCut))
            {
                // The run ended at Finish Now, and the line says so: what was left unreached
                // on each side, counted against what was untagged when the run began.
                List<string> noun = new List<string>();
                // Example: 20 plants untagged at the start and 12 tagged gives '8 plants'; with no
                // start count it gives 'the plants', and with nothing left that side adds no part.
                string one = Finish(blocksCut, untaggedB, t.Things, "plant", "plants");
                if (one != null) noun.Add(one);
                string one2 = Finish(hatchCut, untaggedH, t.Hatches, "area", "areas");
                if (one2 != null) noun.Add(one2);
                List<string> part = new List<string>();
                // A side that was wanted but not cut is named as having drawn what it had, on its
                // own side of the unreached part.
                if (!blocksCut && req.Blocks) part.Add("the plants drew what they had");
                if (noun.Count > 0) part.Add(string.Join(" and ", noun.ToArray()) + " not reached, left untagged");
                else part.Add("everything was reached");
                if (!hatchCut && req.Hatches && hatch != null) part.Add("the areas drew what they had");
                // The report's trailing period is trimmed so the Finish Now part ends the sentence
                // with its own period.
                result.Line = (result.Line ?? "").TrimEnd('.') + " · Finish Now: " + string.Join(" · ", part.ToArray()) + ".";
            }
            // Early stops are added per side. Example: earlyB 2 with no area early stops adds only
            // EarlyWords(2); with both above zero, each part is prefixed 'plants ' or 'areas '.
            int early = hatch != null ? hatch.Early : 0;
            List<string> parts = new List<string>();
            if (earlyB > 0) parts.Add((early > 0 ? "plants " : "") + TidyEngine.EarlyWords(earlyB));
            if (early > 0) parts.Add((earlyB > 0 ? "areas " : "") + TidyEngine.EarlyWords(early));
            if (parts.Count > 0) result.Line = (result.Line ?? "").TrimEnd('.') + " · " + string.Join(" · ", parts.ToArray()) + ".";
            Say(doc, result.Line);
            if (spacing != null && TagRuns.AfterTheGroup(lit, shape.Groups, shape.Cancelled, shape.Drawn))
            {
                // The spacing findings shown again after the group's own repaint.
                try { CalloutPlacer.ShowSpacing(doc, spacing); } catch { }
            }
            // The report's doors, one per kind of finding; a door that cannot be made leaves the line as it is.
            try { ReportDoors(doc, t, spacing); }
            catch (Exception ex) { Fault.Note("TagRun — the report's doors", ex); TagProgress.DismissEnded(); }
            return result;
        }

        /// <summary>
        /// Turn the report's doors into <see cref="TagProgress.EndDoor"/>s and hold the progress
        /// window open with them. No doors, or no spacing verdict, means the window is dismissed.
        /// </summary>
        private static void ReportDoors(Document doc, TagRuns.Tally t, CalloutPlacer.SpacingRead sp)
        {
            // The document name builds the doors and is carried into each press, so a press can
            // check that the active drawing is still the one reported on.
            string path = doc != null ? doc.Name ?? "" : "";
            List<TagRuns.ReportDoor> doors = TagRuns.ReportDoors(path,
                t != null ? t.Touching : 0, t != null ? t.TooClose : 0, t != null ? t.TooLong : 0);
            if (doors.Count == 0 || sp == null || sp.Verdict == null) { TagProgress.DismissEnded(); return; }
            // The dispatcher of the thread building the doors is captured; each press is queued
            // back onto it at Normal priority rather than run inside the button's own call.
            WpfDispatcher main = WpfDispatcher.CurrentDispatcher;
            List<TagProgress.EndDoor> made = new List<TagProgress.EndDoor>();
            foreach (TagRuns.ReportDoor d in doors)
            {
                // A local per door, so each press delegate keeps the door it was made for.
                TagRuns.ReportDoor door = d;
                made.Add(new TagProgress.EndDoor
                {
                    Words = door.Words,
                    Tip = door.Tip,
                    Press = delegate { main.BeginInvoke(WpfDispatcherPriority.Normal, (Action)delegate
                    {
                        try { PressDoor(path, door, sp); }
                        catch (Exception ex) { Fault.Note("TagRun — a report door", ex); }
                    }); },
                });
            }
            TagProgress.ShowEnded(TagRuns.ReportHead(t), made);
        }

        /// <summary>
        /// Open a report door: show the finding in the suite palette and light the tags it names
        /// on the drawing — past the Limits with a chip, or the touching or too-close pairs.
        /// </summary>
        private static void PressDoor(string path, TagRuns.ReportDoor d, CalloutPlacer.SpacingRead sp)
        {
            // The palette is shown even when the active drawing differs; the lighting below goes
            // ahead only when the active document matches the path and a verdict exists.
            SuitePalette view = PluginEntry.View;
            if (view != null) view.ShowHealthAt(new LandscapeSuite.Core.HealthLanding { Key = d.Key, Path = path });
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || !DrawingFactsReader.SamePath(doc.Name, path) || sp == null || sp.Verdict == null) return;
            // DoorTags picks the verdict's tag indexes for this door's kind, IdsOf turns them into
            // ids, and ids null or erased since the run are dropped.
            List<int> which = TagRuns.DoorTags(d.Kind, sp.Verdict);
            List<ObjectId> ids = sp.IdsOf(which);
            ids.RemoveAll(delegate(ObjectId id) { return id.IsNull || id.IsErased; });
            if (ids.Count == 0) return; // erased since the run — the line above is the record
            // 'toolong' lights the tags past the Limits with a chip counting them; the other kinds
            // mark the touching or close pair places, each taken at its pair's X and Y with Z 0.
            if (d.Kind == "toolong") Lights.Show(doc, ids, LightCase.PastLimits, LightLook.ShowChip(d.Title, ids.Count));
            else
            {
                bool touch = d.Kind == "touching";
                List<Point3d> places = new List<Point3d>();
                foreach (TagSpacing.Pair p in touch ? sp.Verdict.Touch : sp.Verdict.Close)
                    places.Add(new Point3d(p.X, p.Y, 0));
                CalloutPlacer.ShowSpacingPlaces(doc, ids, places, touch, false);
            }
        }

        /// <summary>How many plants (or areas) are untagged; 0 when not wanted or when they cannot be counted.</summary>
        private static int CountUntagged(Document doc, bool wanted, bool hatches)
        {
            // A side not wanted returns 0, so the two counts can be added; a failure is noted and
            // also returns 0.
            if (!wanted || doc == null) return 0;
            try
            {
                // A read transaction committed after counting; the out values from the untagged
                // readers are not used here.
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    int count;
                    if (hatches)
                    {
                        int a; int u; string why;
                        count = HatchTagAll.UntaggedHatchIds(doc.Database, tr, out a, out u, out why).Count;
                    }
                    else
                    {
                        int a; string why;
                        count = CalloutPlacer.UntaggedBlockIds(doc.Database, tr, null, out a, out why, true).Count;
                    }
                    tr.Commit();
                    return count;
                }
            }
            catch (Exception ex) { Fault.Note("TagRun — the count for the question", ex); return 0; }
        }

        /// <summary>The one question before a tag command draws: untagged counts, timing, the drawing's kind.</summary>
        internal static bool AskFirst(Document doc, Request req)
        {
            // Returns false on a refusal, a cancel or nothing to tag, and true with the Request
            // filled in. Tag Selected skips the question, leaving counts 0 and kind texts null.
            if (doc == null || req == null) return false;
            if (Busy()) { Say(doc, BusyLine); return false; }
            // The unit warning comes before the question; a refused re-entry returned above.
            UnitWarnAtRun.Say(doc);
            // Marked before the question, so Body does not ask a second time.
            req.Asked = true;
            int untaggedB = 0; int untaggedH = 0; string kindLeft = null; string kindLabel = null; string areaDomain = null;
            if (!req.Selected)
            {
                int past; double secs;
                // The last run's timing gives seconds per item for the estimate. Example: 50 items
                // in 25 seconds gives 0.5; with no past items it is 0.
                TagProgress.LastTiming(out past, out secs);
                string kind = KindOf(doc);
                // With a known kind the untagged things are split by it; a null split, from an
                // unknown kind or a failed split, falls back to plain counts.
                KindSplit split = kind == null ? null : SplitByKind(doc, kind, req.Blocks, req.Hatches, req.Runs);
                if (split == null)
                {
                    untaggedB = CountUntagged(doc, req.Blocks, false);
                    untaggedH = CountUntagged(doc, req.Hatches, true);
                    // When the kind is unknown, every kind is counted too, so the runs and the
                    // per-kind totals can join the nothing check and the headline.
                    KindSplit everyKind = kind == null ? SplitByKind(doc, null, req.Blocks, req.Hatches, req.Runs, true) : null;
                    // Nothing to tag is one line, judged over every kind when the drawing's kind is unknown.
                    if (TagRuns.NothingToTag(everyKind != null, untaggedB + (everyKind == null ? 0 : everyKind.AllB), untaggedH + (everyKind == null ? 0 : everyKind.AllH), everyKind == null ? 0 : everyKind.AllR))
                    {
                        req.Nothing = true; Say(doc, TagRuns.Nothing(false, req.Blocks, req.Hatches)); return false;
                    }
                    string headline = everyKind != null && everyKind.AllB + everyKind.AllH + everyKind.AllR > 0
                        ? TagKind.AskAll(everyKind.All, past > 0 ? secs / past : 0)
                        : TagRuns.AskLine(untaggedB, untaggedH, past > 0 ? secs / past : 0);
                    if (headline != null)
                    {
                        bool ok = false;
                        try { ok = TagAllAskWindow.Ask(headline, TagRuns.TimedFrom(past, secs)); }
                        catch (Exception ex) { Fault.Note("TagRun — the Tag All question", ex); ok = true; }
                        if (!ok) { AskedCancel(doc); return false; }
                    }
                }
                else if (split.AllB + split.AllH + split.AllR > 0)
                {
                    bool proceed = false; bool whole = true;
                    TagAllAskWindow.KindAsk ask = new TagAllAskWindow.KindAsk
                    {
                        Domain = kind, KindBlocks = split.KindB, KindHatches = split.KindH,
                        AllBlocks = split.AllB, AllHatches = split.AllH, KindRuns = split.KindR, AllRuns = split.AllR,
                        KindHedges = split.KindHedges, Others = split.Others, All = split.All,
                        PerItem = past > 0 ? secs / past : 0,
                    };
                    try { proceed = TagAllAskWindow.AskKind(ask, TagRuns.TimedFrom(past, secs), out whole); }
                    catch (Exception ex)
                    {
                        Fault.Note("TagRun — the Tag All question (the drawing's kind)", ex);
                        // When the kind question throws, the run proceeds only if the drawing's
                        // kind has something untagged, and then as whole.
                        proceed = split.KindB + split.KindH + split.KindR > 0; whole = true;
                    }
                    if (!proceed) { AskedCancel(doc); return false; }
                    if (whole)
                    {
                        req.BlockScope = split.Blocks; req.HatchScope = split.Hatches;
                        // A part with nothing of the drawing's kind to tag does not run.
                        if (split.Blocks.Count == 0) req.Blocks = false;
                        if (split.Hatches.Count == 0) req.Hatches = false;
                        // What was asked is what it does.
                        req.RunScope = split.Runs;
                        if (split.Runs.Count == 0) req.Runs = false;
                        // The progress and Finish Now counts then measure only the kind's plants
                        // and areas.
                        untaggedB = split.KindB; untaggedH = split.KindH;
                        kindLeft = TagKind.LeftLine(split.Others);
                        kindLabel = TagKind.RunLabel(kind);
                        areaDomain = kind;
                    }
                    else { untaggedB = split.AllB; untaggedH = split.AllH; }
                }
                else if (TagRuns.NothingToTag(true, split.AllB, split.AllH, split.AllR))
                {
                    req.Nothing = true; Say(doc, TagRuns.Nothing(false, req.Blocks, req.Hatches)); return false;
                }
            }
            // Written back only on success, for Body to read after the question.
            req.UntaggedB = untaggedB; req.UntaggedH = untaggedH;
            req.KindLeft = kindLeft; req.KindLabel = kindLabel; req.AreaDomain = areaDomain;
            return true;
        }

        /// <summary>
        /// Says the same cancel line that Body returns on a cancelled question.
        /// </summary>
        private static Outcome AskedCancel(Document doc)
        {
            Outcome o = new Outcome { Cancelled = true, Line = "Tag All cancelled — nothing was placed." };
            Say(doc, o.Line);
            return o;
        }


        /// <summary>What this drawing is tagged in, or null when the drawing's kind cannot be read (then Tag All tags everything).</summary>
        private static string KindOf(Document doc)
        {
            try { return TagKind.OfDrawing(doc == null ? null : doc.Name); }
            catch (Exception ex) { Fault.Note("TagRun — the drawing's kind; it tags everything", ex); return null; }
        }

        /// <summary>
        /// Kind counts are the untagged things of the drawing's kind, All counts every untagged
        /// thing. The sets become the Request's scopes, and Others and All count per TagKind key of
        /// domain and shape.
        /// </summary>
        private sealed class KindSplit
        {
            public int KindB, KindH, AllB, AllH;
            public int KindR, AllR;
            public readonly HashSet<ObjectId> Runs = new HashSet<ObjectId>();
            public int KindHedges; // the kind's runs that are hedge rows
            public readonly HashSet<ObjectId> Blocks = new HashSet<ObjectId>();
            public readonly HashSet<string> Hatches = new HashSet<string>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> Others = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, int> All = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        /// <summary>What Tag All would tag in untagged things, split by what this drawing is tagged in and what belongs to anything else.</summary>
        private static KindSplit SplitByKind(Document doc, string kind, bool blocks, bool hatches, bool runs = false, bool everyKind = false)
        {
            // Without a kind, only a call counting every kind goes on.
            if (doc == null || (string.IsNullOrEmpty(kind) && !everyKind)) return null;
            KindSplit k = new KindSplit();
            try
            {
                List<Data.Category> cats = null;
                try { cats = Data.Db.GetCategoriesFlat(); }
                catch (Exception ex) { Fault.Note("TagRun — the categories for the kind", ex); }
                // Block definitions are looked up once per name and cached, a failed lookup cached
                // as null.
                Dictionary<string, Data.BlockDef> defs = new Dictionary<string, Data.BlockDef>(StringComparer.Ordinal);
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // Gives the domain of an object through its plant identity, block definition
                    // and the categories; null when it cannot be opened or has no plant identity
                    // or definition.
                    Func<ObjectId, string> DomainOf = delegate(ObjectId id)
                    {
                        string def, legacy;
                        DBObject o;
                        try { o = tr.GetObject(id, OpenMode.ForRead); } catch { return null; }
                        if (o == null || !CountEngine.PlantIdentity(o, out def, out legacy) || string.IsNullOrEmpty(def)) return null;
                        Data.BlockDef d;
                        if (!defs.TryGetValue(def, out d)) { try { d = Data.Db.BlockJobFirst(def); } catch { d = null; } defs[def] = d; }
                        return d != null ? Core.Domain.Of(d, cats) : null;
                    };
                    // Both counters bump a count per key. Example: two untagged blocks of one
                    // domain outside the kind give Others[key] = 2 and All[key] = 2.
                    Action<string, string> AddOther = delegate(string dm, string shape)
                    { string key = TagKind.Key(dm, shape); int nrec; k.Others.TryGetValue(key, out nrec); k.Others[key] = nrec + 1; };
                    Action<string, string> AddAll = delegate(string dm, string shape)
                    { string key = TagKind.Key(dm, shape); int nrec; k.All.TryGetValue(key, out nrec); k.All[key] = nrec + 1; };

                    if (blocks)
                    {
                        int bAll; string bWhy;
                        foreach (ObjectId id in CalloutPlacer.UntaggedBlockIds(doc.Database, tr, null, out bAll, out bWhy, true))
                        {
                            k.AllB++;
                            string dm = DomainOf(id);
                            AddAll(dm, "block");
                            // TagKind.Takes decides membership; in a call counting every kind, the
                            // kind passed in is null.
                            if (TagKind.Takes(kind, dm, true)) { k.KindB++; k.Blocks.Add(id); } else AddOther(dm, "block");
                        }
                    }
                    if (hatches)
                    {
                        int hAll; int hUnread; string hWhy;
                        foreach (ObjectId id in HatchTagAll.UntaggedHatchIds(doc.Database, tr, out hAll, out hUnread, out hWhy))
                        {
                            k.AllH++;
                            string dm = DomainOf(id);
                            AddAll(dm, "area");
                            // An area is scoped by its handle; one whose handle cannot be read counts with the others.
                            string handle = null; try { handle = tr.GetObject(id, OpenMode.ForRead).Handle.ToString(); } catch { }
                            if (handle != null && TagKind.Takes(kind, dm, true)) { k.KindH++; k.Hatches.Add(handle); }
                            else AddOther(dm, "area");
                        }
                    }
                    // Runs join the question, counted the same way; a hedge row is named as one.
                    if (runs)
                        foreach (ObjectId id in CalloutPlacer.UntaggedRunIdsFor(doc.Database, tr))
                        {
                            k.AllR++;
                            string dm = DomainOf(id);
                            // A HedgePlantsOf result of 0 or more marks a hedge row; the shape
                            // name then keeps hedges and runs apart in the counts.
                            bool hedge = CalloutPlacer.HedgePlantsOf(tr, id) >= 0;
                            string shape = hedge ? "hedge" : "run";
                            AddAll(dm, shape);
                            if (TagKind.Takes(kind, dm, true)) { k.KindR++; if (hedge) k.KindHedges++; k.Runs.Add(id); }
                            else AddOther(dm, shape);
                        }
                    tr.Commit();
                }
                return k;
            }
            catch (Exception ex) { Fault.Note("TagRun — the untagged by kind; asked without the kind", ex); return null; }
        }

        /// <summary>When Finish Now ended this run, what it left unreached of what was untagged when it began.</summary>
        private static string Finish(bool cut, int before, int done, string noun, string plural)
        {
            if (!cut) return null;
            // A start count of 0 or less means none was taken, so the side is named without a
            // number.
            if (before <= 0) return "the " + plural;
            // Math.Max keeps an over-count from going negative: 5 untagged and 7 done gives 0, and
            // so no text.
            int left = Math.Max(0, before - done);
            return left > 0 ? left + " " + (left == 1 ? noun : plural) : null;
        }

        /// <summary>One U that takes back the run's group, tried a second time when the first throws.</summary>
        private static async Task<bool> UndoOnce(Editor ed)
        {
            // True once a U completes; a second failure is noted, and false sends the caller to
            // EraseAll.
            try { await SuiteUndo.Async(ed, "_.U"); return true; }
            catch { }
            try { await SuiteUndo.Async(ed, "_.U"); return true; }
            catch (Exception ex)
            {
                Fault.Note("TagRun — the U that cancels the run", ex);
                return false;
            }
        }

        /// <summary>Erases everything the run appended, when the U could not take it back.</summary>
        private static void EraseAll(Document doc, List<ObjectId> ids)
        {
            if (doc == null || ids == null || ids.Count == 0) return;
            try
            {
                // The document is locked for the write; each id that is null, already erased or
                // fails to open is skipped, and the rest are still erased.
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        try
                        {
                            if (id.IsNull || id.IsErased) continue;
                            Entity e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            if (e != null && !e.IsErased) e.Erase();
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("TagRun.EraseAll", ex); }
        }

        private static void Say(Document doc, string line)
        {
            // Empty lines are not written; the line goes to the command line with the brand prefix
            // and to Fault.Act, each failure swallowed on its own.
            if (string.IsNullOrEmpty(line)) return;
            try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n"); }
            catch { }
            try { Fault.Act("tags › " + line); }
            catch { }
        }

        private static void Done(Action<Outcome> onDone, Outcome o)
        {
            // The callback's exceptions are swallowed, so they do not escape into Run or the
            // command context.
            if (onDone == null) return;
            try { onDone(o); }
            catch { }
        }
    }
}
