/*
 * Lays the block tags (multileaders) that BlockTagPlan has worked out, and keeps track of them
 * afterwards. Each planned tag is created through CalloutPlacer, then marked as ours with XData in
 * a separate committed step. Tags that cannot be marked are erased again. Tags belonging to a
 * clump get their member list and a wire, and tags laid at a clashing spot are ringed in red.
 * There are three entry paths: Place runs the whole drawing or a selection in command context
 * inside one undo group; PlanAtOnce followed by LayAtOnce plans and then lays in two passes;
 * PlaceOne tags a single block. The static IsBusy flag guards the run paths. OwnerHandle, SetOwner
 * and Rehome read or re-point the XData stamp that these runs write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.UI;

#pragma warning disable 1591

namespace LandscapeSuite.Annotation
{
    public static class BlockTagPlacer
    {
        public const string TypeTag = "BLOCKTAG";
        public const string TypeWire = "CLUMPWIRE";
        public const string WireLayerDefault = "L-ANNO-WIRE";

        /// <summary>
        /// Read from settings on every access. Every stamp read or write uses this name, so a tag
        /// stamped under a different name is not found by ReadStamp, SetOwner or Rehome.
        /// </summary>
        public static string AppName { get { return AnnoSettings.Text("anno.RegAppName", "LSUITE_ANNO"); } }
        public static string WireLayer { get { return ToolLayers.Of(ToolLayers.TagWires); } }

        /// <summary>
        /// Set while LayAtOnce or Place is running and cleared in their finally blocks. Place
        /// refuses to start while this flag or CalloutPlacer.IsBusy is set.
        /// </summary>
        public static bool IsBusy { get; private set; }
        /// <summary>
        /// Both runs reset this to 0 at their start. Only Place sets it again, to the number of
        /// drifted tags it removed, once the run has finished.
        /// </summary>
        public static int LastDrifted { get; private set; }

        /// <summary>
        /// One report row per laid tag or bed box. Past, Under and LandPast are copied from the
        /// engine's tag, and Domain is the job block's domain for the tag's pid ("" when unknown).
        /// </summary>
        internal sealed class AtOnceTag
        {
            public ObjectId Id;
            public bool NoRoom, Past, Under, LandPast;
            public int Plants;
            public string Domain = "";
        }

        /// <summary>
        /// Escaped is set by Esc or a native break. Stop holds the user-facing reason after three
        /// native failures in a row.
        /// </summary>
        internal sealed class AtOnceResult
        {
            public readonly List<AtOnceTag> Placed = new List<AtOnceTag>();
            public int Plants;
            public bool Escaped;
            public string Stop;
        }

        /// <summary>
        /// Builds the plan in a locked, committed transaction and lays nothing. The caller hands
        /// the result to LayAtOnce.
        /// </summary>
        internal static TagPlan PlanAtOnce(Document doc, HashSet<ObjectId> scope, BedLook? bedLook = null)
        {
            var sw = Stopwatch.StartNew();
            AnnoLog.Banner("BLOCK TAGS — THE ONE TAG ALL (at once, no dry run)");
            AnnoLog.Config();
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Committing keeps whatever the plan builder wrote to the database; a transaction
                // disposed without a commit is aborted.
                TagPlan plan = BlockTagPlan.Build(doc, tr, sw, scope, true, null, null, false, bedLook);
                tr.Commit();
                return plan;
            }
        }

        // The outcome of laying one planned tag: NativeFailed = AutoCAD did not create the
        // leader; Unstamped = the tag could not be stamped as ours and was removed.
        private sealed class LaidTag
        {
            public ObjectId Id = ObjectId.Null;
            public bool NativeFailed;
            public bool Unstamped;
            public List<string> ClumpMembers;
        }

        // Lay every tag in the plan: first each tag that has a winning position, then each
        // one that only has a least-bad spot. Returns what was laid.
        internal static async Task<AtOnceResult> LayAtOnce(Document doc, TagPlan plan)
        {
            var r = new AtOnceResult();
            // A null document or plan returns an empty result without ever touching IsBusy.
            if (doc == null || plan == null) return r;
            Database db = doc.Database;
            int nativeNulls = 0;
            var clumpRecords = new List<KeyValuePair<ObjectId, List<string>>>();
            // Per-pid cache of job-block domains, so Db.GetJobBlock runs at most once per pid. A
            // lookup that throws or finds no block is cached as "". A null pid is keyed as "".
            var domainOf = new Dictionary<string, string>(StringComparer.Ordinal);
            Func<string, string> dom = pid =>
            {
                string d;
                if (domainOf.TryGetValue(pid ?? "", out d)) return d;
                try { BlockDef bd = Db.GetJobBlock(pid); d = bd == null ? "" : (bd.Domain ?? ""); }
                catch { d = ""; }
                return domainOf[pid ?? ""] = d;
            };
            // Raised before the loop and lowered in the finally block, so an exception cannot
            // leave the placer marked busy.
            IsBusy = true; LastDrifted = 0;
            try
            {
                // Pass 0 lays each tag's Win. Pass 1 lays LeastBad, but only for tags without a
                // Win, so no tag is laid twice. Example: tag A has a Win and tag B has only a
                // LeastBad. Pass 0 lays A and skips B; pass 1 skips A and lays B with NoRoom true.
                for (int pass = 0; pass < 2 && !r.Escaped && r.Stop == null; pass++)
                    foreach (PlannedTag t in plan.Tags)
                    {
                        LeaderLadder.Candidate c = pass == 0 ? t.Win : t.Win == null ? t.LeastBad : null;
                        // Tags without a seat have no anchor point and are skipped in both passes.
                        if (c == null || t.Seat == null) continue;
                        // The break only leaves the foreach. The for condition then sees Escaped
                        // and does not start the second pass.
                        if (BlockTagPlan.UserPressedEsc()) { r.Escaped = true; break; }
                        LaidTag laid = await LayTag(doc, db, plan, t, c);
                        if (laid.NativeFailed)
                        {
                            // When CalloutPlacer.TakeNativeBreak reports true, the run ends as
                            // though Esc had been pressed.
                            if (CalloutPlacer.TakeNativeBreak()) { r.Escaped = true; break; }
                            AnnoLog.Line("  #" + t.Index + " FAILED (native command)");
                            // Three native failures in a row stop the run. Any other outcome
                            // resets the count at the next step, so fail, fail, success, fail
                            // leaves the count at 1.
                            if (++nativeNulls >= 3) { r.Stop = NativeStopReason(doc, db); AnnoLog.Line("  STOPPED — " + r.Stop); break; }
                            continue;
                        }
                        nativeNulls = 0;
                        if (laid.Unstamped)
                            AnnoLog.Line("  #" + t.Index + " REMOVED (could not be stamped as ours) — this block is still untagged");
                        else
                        {
                            Tidy.TidyTag et = t.EngineTag;
                            TagProgress.Drew();
                            // The domain is looked up only for tags that were actually laid, and
                            // NoRoom marks the second-pass ones.
                            r.Placed.Add(new AtOnceTag { Id = laid.Id, NoRoom = pass == 1, Plants = t.Count, Domain = dom(t.Pid),
                                Past = et != null && et.Past, Under = et != null && et.Under, LandPast = et != null && et.LandingPast });
                            r.Plants += t.Count;
                            if (laid.ClumpMembers != null) clumpRecords.Add(new KeyValuePair<ObjectId, List<string>>(laid.Id, laid.ClumpMembers));
                            AnnoLog.Line("  #" + t.Index + (pass == 1 ? " NO ROOM, laid at its least-bad spot (left selected): " : " placed at ") + c.Describe);
                        }
                    }
                // Clump records are written even after a native stop, but not after Esc. Bed boxes
                // additionally need no stop and at least one group in the plan.
                if (!r.Escaped) WriteClumpRecords(doc, db, clumpRecords);
                if (!r.Escaped && r.Stop == null && plan.BedBoxes.Count > 0) LayBedBoxes(doc, db, plan, r);
                AnnoLog.Line("REPORT (at once): placed=" + r.Placed.Count + " plants=" + r.Plants + (r.Escaped ? " · Esc" : "") + (r.Stop != null ? " · stopped: " + r.Stop : ""));
            }
            finally { IsBusy = false; }
            return r;
        }

        // The package's structure box per bed — one label naming the bed and its items.
        private static void LayBedBoxes(Document doc, Database db, TagPlan plan, AtOnceResult r)
        {
            // The UCS angle is read once, outside the transaction, and shared by every bed box.
            double ang = CalloutPlacer.UcsAngle(doc);
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // One context and kit serve every bed box in this single transaction.
                    CalloutPlacer.Ctx cx = CalloutPlacer.LoadCtxPublic();
                    CalloutPlacer.Kit k = CalloutPlacer.BuildKitPublic(db, tr, cx);
                    foreach (BedTagLaw.Group g in plan.BedBoxes)
                    {
                        if (BlockTagPlan.UserPressedEsc()) { r.Escaped = true; break; }
                        bool clumpNoRoom;
                        // The out flag is read inverted below: false is logged as NO ROOM and
                        // stored as NoRoom true.
                        ObjectId bid = CalloutPlacer.LayBedBox(db, tr, k, cx, g.Bed, ang, null, out clumpNoRoom);
                        if (bid.IsNull) { AnnoLog.Line("  bed box NOT laid (its bed has no plant left): " + g.Bed); continue; }
                        // The group's members are released from every tag except the new box, so
                        // each plant is named by this box alone.
                        CalloutPlacer.ReleaseMembersExcept(db, tr, k, cx, g.Members, new HashSet<ObjectId> { bid });
                        TagProgress.Drew();
                        r.Placed.Add(new AtOnceTag { Id = bid, NoRoom = !clumpNoRoom, Plants = g.Members.Count });
                        r.Plants += g.Members.Count;
                        AnnoLog.Line("  bed box " + g.Bed + " · " + g.Items.Count + " item(s) · " + g.Members.Count + " plant(s)" + (clumpNoRoom ? "" : " · NO ROOM, laid at its least-bad spot"));
                    }
                    // A single commit covers all boxes. Boxes laid before an Esc are kept. An
                    // exception skips the commit, so none of this transaction's boxes survive, and
                    // the catch only logs.
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("BlockTagPlacer.LayBedBoxes", ex); AnnoLog.Line("bed boxes NOT laid — " + ex.Message); }
        }

        /// <summary>
        /// A null scope means the whole drawing.
        /// </summary>
        public static void Place(Action<int, int, int> onDone) { Place(null, onDone); }

        public static void Place(HashSet<ObjectId> scope, Action<int, int, int> onDone)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // onDone is still called, with zeros, when there is no active document or a run is
            // already busy, so callers always get an answer.
            if (doc == null) { if (onDone != null) onDone(0, 0, 0); return; }
            if (IsBusy || CalloutPlacer.IsBusy) { if (onDone != null) onDone(0, 0, 0); return; }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            // The run executes later inside the document's command context. Place returns at once,
            // and results arrive only through onDone.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInCommandContextAsync(async delegate (object o)
            {
                IsBusy = true; LastDrifted = 0;
                int placed = 0, kept = 0, skipped = 0;
                int r1 = 0, r2 = 0, r3 = 0, canopy = 0, negotiated = 0, failed = 0, abandoned = 0, phantoms = 0;
                int drifted = 0;
                bool escaped = false;
                int nativeNulls = 0;                      // native failures in a row
                string nativeStop = null;

                Stopwatch sw = Stopwatch.StartNew();
                Editor ed = doc.Editor;
                Database db = doc.Database;
                bool undoOpen = false;
                try
                {
                    AnnoLog.Banner("BLOCK TAGS v2 — REAL RUN");
                    AnnoLog.Config();
                    // Awaited before UNDO BEgin, so whatever this step changes is outside the
                    // run's undo group.
                    await BlockTagX.Marks.PopOrErase(doc, ed, BlockTagX.ClearMarkers, AnnoLog.Line);

                    await SuiteUndo.Async(ed, "_.UNDO", "_BEgin");          // the whole real run: ONE undo
                    // Set only after BEgin has been sent, so the finally block sends End only for
                    // a bracket that was actually opened.
                    undoOpen = true;
                    AnnoLog.Line("GAP FILL — every tag already in the drawing stays where it is and obstructs, EXCEPT the ones whose arrow has drifted off the block they name: those are removed and re-laid" + (scope != null ? " (of the selected blocks, only the untagged ones are tagged)" : ""));

                    // A dry run's markers are only a preview's own working space — never a tag.
                    // Clear them BEFORE the placement survey.
                    int marks = 0;
                    try
                    {
                        // Markers are counted and cleared in their own document operation. A
                        // failure here is ignored.
                        CommandBridge.RunInDocument((d, tr) => { marks = BlockTagX.ClearMarkers(d.Database, tr); });
                    }
                    catch { /* no markers is the normal state */ }
                    if (marks > 0) AnnoLog.Line(marks + " dry-run marker(s) cleared (the preview's own throwaway layer — never a tag)");

                    TagPlan plan;
                    using (doc.LockDocument())
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // The plan is built and committed before any tag is removed or laid, and
                        // the scope limits which blocks it covers.
                        plan = BlockTagPlan.Build(doc, tr, sw, scope, true, null, null, true);
                        tr.Commit();
                    }
                    // Thrown before any removal or placement. The handler at the TagRefreshFailed
                    // catch reports that nothing was placed, and the undo bracket is still closed.
                    if (plan.RollCallBroken)
                        throw new TagRefreshFailed("the check for which blocks already have a tag did not complete (" + plan.RollCallWhy + "), so every member of every count-leader group would have been given a SECOND tag. Nothing was placed and nothing was deleted — the drawing is exactly as it was.");
                    // Only a warning: the run carries on with the plan as built.
                    if (plan.RollCallLost > 0)
                        ed.WriteMessage("\n" + Brand.LinePrefix + " WARNING: " + plan.RollCallLost + " existing tag(s) could not be fully read while working out what was already tagged. Any block they label that is not one of ours reads as untagged and is about to be given a SECOND tag — check those, or Ctrl+Z (see " + Brand.ThisPcFolder + "\\Logs\\anno.log).\n");
                    try
                    {
                        // Compares a fresh fingerprint with the preview's. The result only
                        // produces a note, and any exception is swallowed.
                        string moved = BlockTagPlan.WhatChangedSincePreview(BlockTagPlan.Fingerprint(doc, scope), plan.Tags.Count);
                        if (moved != null) { AnnoLog.Line("NOTE: changed since the dry run — " + moved); ed.WriteMessage("\n" + Brand.LinePrefix + " NOTE: " + moved + " changed since the dry run — what gets placed may differ from the preview you saw.\n"); }
                    }
                    catch { /* a changed drawing never stops a run */ }
                    // Copied only for the scoreboard written at the end.
                    negotiated = plan.Negotiated;
                    if (plan.AdriftTags.Count > 0)
                    {
                        int rm, miss; string whyLeft;
                        // Drifted tags must be gone before their blocks are re-tagged. If removal
                        // fails, the run aborts before placing anything, so no block ends up with
                        // two tags.
                        if (!CalloutPlacer.RemoveTags(doc, plan.AdriftTags, out rm, out miss, out whyLeft))
                            throw new TagRefreshFailed("the tag(s) that had drifted off their block could not be removed (" + whyLeft + "). They are still in the drawing and this run had planned a fresh tag for each of their blocks, so going ahead would have put a SECOND tag on top of a first. Nothing was placed and nothing was deleted.");
                        drifted = rm;
                        AnnoLog.Line("drift: removed " + rm + " of " + miss + " tag(s) that had drifted off the block they name — their blocks are tagged again below, in one undo group with the rest");
                        ed.WriteMessage("\n" + Brand.LinePrefix + " " + rm + " tag(s) had drifted off the block they name — removed, and re-laid through the plan.\n");
                    }
                    if (plan.AdriftUnjudged > 0)
                        AnnoLog.Line("drift: " + plan.AdriftUnjudged + " tag(s) could NOT be judged for drift and were left exactly as they are");
                    var clumpRecords = new List<KeyValuePair<ObjectId, List<string>>>();

                    // The first loop lays winners only. Once stopped or escaped, each remaining
                    // tag is counted as abandoned instead of breaking out, so notAttempted covers
                    // every tag left. Example: ten winners whose 3rd, 4th and 5th fail natively
                    // give placed 2, failed 3 and abandoned 5.
                    foreach (PlannedTag t in plan.Tags)
                    {
                        if (t.Win == null) continue;
                        if (nativeStop != null) { abandoned++; continue; }
                        if (escaped || BlockTagPlan.UserPressedEsc()) { escaped = true; abandoned++; continue; }
                        LaidTag laid = await LayTag(doc, db, plan, t, t.Win);
                        if (laid.NativeFailed)
                        {
                            failed++;
                            AnnoLog.Line("  #" + t.Index + " FAILED (native command)");
                            if (++nativeNulls >= 3)
                            {
                                nativeStop = NativeStopReason(doc, db);
                                AnnoLog.Line("  STOPPED — " + nativeStop);
                            }
                            continue;
                        }
                        if (laid.Unstamped)
                        {
                            // A tag we cannot stamp is invisible to every later run — it would
                            // either count as real or stack the next tag on itself.
                            failed++; phantoms++;
                            // An unstamped tag was still created by AutoCAD, so it breaks a run of
                            // native failures.
                            nativeNulls = 0;
                            AnnoLog.Line("  #" + t.Index + " REMOVED (could not be stamped as ours) — a tag we cannot track would be erased by the next ⟳ Update anyway; this block is still untagged");
                            continue;
                        }
                        nativeNulls = 0;
                        placed++;
                        if (laid.ClumpMembers != null) clumpRecords.Add(new KeyValuePair<ObjectId, List<string>>(laid.Id, laid.ClumpMembers));
                        // Any round other than 1 or 2 is counted in r3.
                        if (t.Win.Round == 1) r1++; else if (t.Win.Round == 2) r2++; else r3++;
                    }

                    // The still-unplaced take their least-bad position, tag by tag, and are
                    // ringed red afterwards.
                    var clashNums = new List<int>();
                    var clashIds = new List<ObjectId>();
                    foreach (PlannedTag t in plan.Tags)
                    {
                        if (t.Win != null) continue;
                        if (nativeStop != null) { abandoned++; continue; }
                        if (escaped || BlockTagPlan.UserPressedEsc()) { escaped = true; abandoned++; continue; }
                        // Only tags with neither a Win nor a LeastBad reach skipped.
                        if (t.LeastBad == null) { skipped++; AnnoLog.Line("  #" + t.Index + " NOT PLACED — no position at all"); continue; }
                        LaidTag laid = await LayTag(doc, db, plan, t, t.LeastBad);
                        if (laid.NativeFailed)
                        {
                            failed++;
                            AnnoLog.Line("  #" + t.Index + " FAILED (native command)");
                            if (++nativeNulls >= 3)
                            {
                                nativeStop = NativeStopReason(doc, db);
                                AnnoLog.Line("  STOPPED — " + nativeStop);
                            }
                            continue;
                        }
                        if (laid.Unstamped)
                        {
                            failed++; phantoms++;
                            nativeNulls = 0;
                            AnnoLog.Line("  #" + t.Index + " REMOVED (could not be stamped as ours) — this block is still untagged");
                            continue;
                        }
                        nativeNulls = 0;
                        // A least-bad placement counts both as placed and as kept (clashing).
                        placed++; kept++;
                        if (laid.ClumpMembers != null) clumpRecords.Add(new KeyValuePair<ObjectId, List<string>>(laid.Id, laid.ClumpMembers));
                        clashNums.Add(t.Index); clashIds.Add(laid.Id);
                        AnnoLog.Line("  #" + t.Index + " PLACED CLASHING at the least-clashing spot: " + t.LeastBad.Describe
                            + "\n      AT THIS SPOT it overlaps: " + (t.LeastBadHits ?? "(not recorded)")
                            + "\n      (rejected over the whole search: " + t.Blockers + ")");
                    }
                    // Written after both loops, even after Esc or a native stop. LayAtOnce, by
                    // contrast, skips this on Esc.
                    WriteClumpRecords(doc, db, clumpRecords);
                    // Rings are drawn only after every tag and clump record exists.
                    int marked = MarkClashing(doc, plan, clashNums, clashIds);
                    if (marked > 0) AnnoLog.Line("ringed " + marked + " clashing tag(s) in red");
                    // A safety stop's text is shown as it is; any other stop names its cause and
                    // how many tags were worked out.
                    if (plan.Stopped)
                        ed.WriteMessage(TidyBridge.IsSafetyStop(plan.StopWhy) ? "\n" + Brand.LinePrefix + " " + plan.StopWhy + "\n"
                            : "\n" + Brand.LinePrefix + " STOPPED by " + plan.StopWhy + " — only " + plan.Processed + " tag(s) were worked out.\n");
                    if (nativeStop != null)
                        ed.WriteMessage("\n" + Brand.LinePrefix + " " + nativeStop + " Stopped after " + placed + " tag(s); " + abandoned + " were not attempted.\n");
                    AnnoLog.Line("REPORT: placed=" + placed + " clashing=" + kept + " skipped=" + skipped
                        + " failed=" + failed + " phantoms=" + phantoms + " drifted=" + drifted
                        + " notAttempted=" + abandoned);
                    // An empty plan that was stopped prints neither summary; the stop message
                    // above is all the user sees.
                    if (plan.Tags.Count == 0 && !plan.Stopped)
                        ed.WriteMessage("\n" + Brand.LinePrefix + " block tags v2: every block already has a tag — nothing to fill in. Nothing was placed and nothing was deleted.\n");
                    else if (plan.Tags.Count > 0)
                    {
                        // Ctrl+Z can undo the whole run because every change after UNDO BEgin
                        // falls inside the one bracket.
                        ed.WriteMessage("\n" + Brand.LinePrefix + " block tags v2: " + placed + " placed (Laid with "
                            + Tidy.TidyLayouts.NameOf(plan.Layout)
                            + (canopy > 0 ? " · " + canopy + " over a canopy" : "") + ")"
                            + (kept > 0 ? " · " + kept + " CLASHING, ringed in red" : "")
                            + (phantoms > 0 ? " · " + phantoms + " REMOVED (could not be marked as ours — those blocks are still untagged)" : "")
                            + (drifted > 0 ? " · " + drifted + " drifted tag(s) removed and RE-LAID" : "")
                            + ". Every other existing tag was left untouched · Ctrl+Z undoes the whole run.\n");
                        if (plan.LimitsLine != null)
                            ed.WriteMessage("\n" + Brand.LinePrefix + " " + plan.LimitsLine + ".\n");
                    }
                }
                catch (TagRefreshFailed errF)
                {
                    // TagRefreshFailed messages are already worded for the user, so they are shown
                    // without the exception type.
                    AnnoLog.Line("ABORTED — " + errF.Message);
                    try { ed.WriteMessage("\n" + Brand.LinePrefix + " block tags: nothing was placed — " + errF.Message + "\n"); } catch { }
                }
                catch (Exception e)
                {
                    AnnoLog.Line("EX " + e);
                    try { ed.WriteMessage("\n" + Brand.LinePrefix + " block tags failed: {0}\n", e.Message); } catch { }
                }
                finally
                {
                    // Close the undo bracket on every path out.
                    if (undoOpen) { try { await SuiteUndo.Async(ed, "_.UNDO", "_End"); } catch { } }
                    // Cleared before the regen, so a regen failure cannot leave the placer busy.
                    IsBusy = false;
                    try { ed.Regen(); } catch { }
                }
                // This code runs after the try/finally on every path, including caught exceptions,
                // so the scoreboard and onDone always happen. An exception thrown by onDone is
                // swallowed.
                sw.Stop();
                AnnoLog.Scoreboard("BLOCKTAGS_V2", placed, r1, r2, r3, negotiated, kept, sw.ElapsedMilliseconds);
                LastDrifted = drifted;
                if (onDone != null) try { onDone(placed, kept, skipped); } catch { }
            }, null);
        }

        // Why the real run stopped, said in the user's words.
        private static string NativeStopReason(Document doc, Database db)
        {
            string layer = null;
            // Each read may fail independently. A null layer or null facts falls through to the
            // generic message, which prints "?" for an unknown layer.
            try { layer = CalloutPlacer.LoadPrefs().Layer; } catch { }
            LayerFacts f = null;
            try { using (UndoGroup.ReadLock(doc)) f = LayerState.Read(db, layer); } catch { }
            string head = "AutoCAD would not create the leader 3 times running — ";
            // A locked layer is reported ahead of a hidden one. A layer that is both locked and
            // frozen gets only the unlock advice.
            if (f != null && f.Locked)
                return head + "the tag layer \"" + layer + "\" is locked. Unlock it and run the tags again.";
            if (f != null && f.Invisible)
                return head + "the tag layer \"" + layer + "\" is " + f.HiddenNote() + ".";
            return head + "check the tag layer \"" + (layer ?? "?") + "\" is unlocked and thawed, and that the callout style exists.";
        }

        /// <summary>
        /// The outcome of tagging exactly ONE block where its label fits around everything
        /// already in the drawing: the new tag, or a null id when the block is already tagged
        /// or there is no room at all.
        /// </summary>
        public class OneResult
        {
            /// <summary>
            /// Null unless a tag was laid and stamped.
            /// </summary>
            public ObjectId Id;
            public bool Clashing;
            public bool AlreadyTagged;
            /// <summary>
            /// Set when the plan produced no tag and was stopped with a reason.
            /// </summary>
            public string Stop;
            /// <summary>
            /// The tag was created but could not be stamped, so it was erased again.
            /// </summary>
            public bool Unstamped;
            // Where it ended up, for the record.
            public string Where;
            public string Hits;
            public string Limits;
            public bool Past;
            public bool Under;
        }

        public static async Task<OneResult> PlaceOne(Document doc, Database db,
            ObjectId blockId, string code, string qty, string pid, string display, string vslug)
        {
            // The public overload always rings a clashing result in red.
            return await PlaceOne(doc, db, blockId, code, qty, pid, display, vslug, true);
        }

        internal static async Task<OneResult> PlaceOne(Document doc, Database db,
            ObjectId blockId, string code, string qty, string pid, string display, string vslug,
            bool ring)
        {
            var res = new OneResult { Id = ObjectId.Null };
            // The plan covers only this block, and the caller's code and qty go to the plan
            // builder.
            var only = new HashSet<ObjectId> { blockId };
            TagPlan plan;
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                plan = BlockTagPlan.Build(doc, tr, null, only, false, code, qty, false);
                tr.Commit();
            }
            // Zero tags from a stopped plan with a reason becomes Stop. Zero tags from a plan that
            // was not stopped is read as AlreadyTagged.
            if (plan.Tags.Count == 0 && plan.Stopped && plan.StopWhy != null)
            {
                res.Stop = TidyBridge.IsSafetyStop(plan.StopWhy) ? plan.StopWhy : "Stopped by " + plan.StopWhy + " — nothing placed.";
                return res;   // the safety guard, or the single-tag track's STOP gate
            }
            if (plan.Tags.Count == 0) { res.AlreadyTagged = true; return res; }
            PlannedTag t = plan.Tags[0];
            // The winner is preferred and the least-bad spot is the fallback. With neither, the
            // result has a null Id and no flag set.
            LeaderLadder.Candidate c = t.Win ?? t.LeastBad;
            if (c == null) return res;                  // no room, said by the caller
            var pt = new Point3d(t.Seat.P.X, t.Seat.P.Y, 0);
            // Unlike LayTag, this uses the caller's code, qty, pid, display and vslug rather than
            // values computed from the session.
            ObjectId id = await CalloutPlacer.PlaceComputedTag(doc, db, plan.Sess, pt, c.AngleRad, c.Length,
                code, qty, pid, display, c.Side, vslug, c.BubbleAttach, c.Landing);
            // A native failure also returns a null Id with no flag set.
            if (id.IsNull) return res;
            // Two attempts. The second StampOurs runs only when the first returns false.
            if (!StampOurs(doc, id, TypeTag, t.Pid, t.Seat.Owner) && !StampOurs(doc, id, TypeTag, t.Pid, t.Seat.Owner))
            {
                // One retry, then no: a tag this run cannot stamp would be invisible to the
                // very run that made it — found before it is reported as placed.
                EraseIt(doc, id);
                res.Unstamped = true;
                AnnoLog.Line("  TAG ONE REMOVED (could not be stamped as ours) — the block is still untagged");
                return res;
            }
            res.Id = id;
            res.Where = c.Describe;
            res.Limits = plan.LimitsLine;
            if (t.EngineTag != null) { res.Past = t.EngineTag.Past; res.Under = t.EngineTag.Under; }
            // No winner means the tag sits at its least-bad spot. It is ringed only when ring is
            // true.
            if (t.Win == null)
            {
                res.Clashing = true;
                res.Hits = t.LeastBadHits;
                var nums = new List<int> { t.Index };
                var ids = new List<ObjectId> { id };
                if (ring) MarkClashing(doc, plan, nums, ids);
                AnnoLog.Line("  TAG ONE placed clashing at " + c.Describe
                    + "\n      AT THIS SPOT it overlaps: " + (t.LeastBadHits ?? "(not recorded)"));
            }
            else
                AnnoLog.Line("  TAG ONE placed at " + c.Describe);
            return res;
        }

        // Lay one planned tag at a chosen position.
        private static async Task<LaidTag> LayTag(Document doc, Database db, TagPlan plan,
            PlannedTag t, LeaderLadder.Candidate c)
        {
            // The seat's point is flattened to z = 0.
            var pt = new Point3d(t.Seat.P.X, t.Seat.P.Y, 0);
            // An empty variant key becomes null for both the code and the slug.
            string code = CalloutPlacer.ComputedCode(plan.Sess, t.Pid, t.Display, string.IsNullOrEmpty(t.Vk) ? null : t.Vk);
            string slug = string.IsNullOrEmpty(t.Vk) ? null : CountEngine.VariantSlug(t.Vk);
            // Bed-package tags show the plain count in invariant culture (12 plants gives "12").
            // Others get CalloutPlacer's computed quantity text.
            string qty = t.Clump != null && t.Clump.Bed != null
                ? t.Count.ToString(CultureInfo.InvariantCulture)
                : CalloutPlacer.ComputedCountQty(plan.Sess, t.Pid, t.Count);
            ObjectId id = await CalloutPlacer.PlaceComputedTag(doc, db, plan.Sess, pt, c.AngleRad, c.Length,
                code, qty, t.Pid, t.Display, c.Side, slug, c.BubbleAttach, c.Landing);
            var res = new LaidTag();
            // No stamp is attempted when AutoCAD created nothing.
            if (id.IsNull) { res.NativeFailed = true; return res; }
            // One retry, then no: a tag this run cannot stamp is invisible to reruns.
            if (!StampOurs(doc, id, TypeTag, t.Pid, t.Seat.Owner) && !StampOurs(doc, id, TypeTag, t.Pid, t.Seat.Owner))
            {
                EraseIt(doc, id);
                res.Unstamped = true;
                return res;
            }
            res.Id = id;
            // The bed stamp is written in its own transaction and committed only when StampBed
            // returns true. A failure is logged, but the tag still counts as laid.
            if (t.Clump != null && t.Clump.Bed != null)
            {
                // A bed package stamps its bed and item on the tag.
                try
                {
                    using (doc.LockDocument())
                    using (Transaction bt = db.TransactionManager.StartTransaction())
                    {
                        if (CalloutPlacer.StampBed((Entity)bt.GetObject(id, OpenMode.ForWrite), db, bt,
                            new BedTagLaw.Stamp { Bed = t.Clump.Bed, Item = t.Pid ?? "", Look = BedLook.Leader }))
                            bt.Commit();
                    }
                }
                catch (Exception ex) { AnnoLog.Line("  #" + t.Index + " bed stamp NOT written — " + ex.Message); }
            }
            // Clump owners: the full member list is recorded on the tag itself so the whole
            // clump can be found again. Single owners skip it — no record means "just this block".
            if (t.Clump != null && t.Clump.Members.Count >= 2)
            {
                // Null members and empty owner handles are dropped before counting. Three members
                // with one empty owner still record 2; two members with one empty owner record
                // none.
                var mem = new List<string>();
                foreach (BlockInfo m in t.Clump.Members)
                    if (m != null && !string.IsNullOrEmpty(m.Owner)) mem.Add(m.Owner);
                if (mem.Count >= 2) res.ClumpMembers = mem;
            }
            return res;
        }

        // Write the recorded member lists onto the laid tags, release the members from every
        // other tag, and lay one wire per clump (drawn FROM the recorded members, so it joins
        // every one of them).
        private static void WriteClumpRecords(Document doc, Database db,
            List<KeyValuePair<ObjectId, List<string>>> records)
        {
            // No records means no transaction is opened.
            if (records == null || records.Count == 0) return;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CalloutPlacer.Ctx cx = CalloutPlacer.LoadCtxPublic();
                    CalloutPlacer.Kit k = CalloutPlacer.BuildKitPublic(db, tr, cx);
                    // All claimed owner handles (compared case-insensitively) and all new tag ids
                    // are gathered first, so one release call frees every member from any tag
                    // other than its new clump tag.
                    var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var keep = new HashSet<ObjectId>();
                    foreach (var kv in records)
                    {
                        keep.Add(kv.Key);
                        foreach (string o in kv.Value) claimed.Add(o);
                    }
                    CalloutPlacer.ReleaseMembersExcept(db, tr, k, cx, claimed, keep);
                    // A record that fails is logged and skipped. The others are still stamped and
                    // wired, and then committed together.
                    foreach (var kv in records)
                        try
                        {
                            CalloutPlacer.StampTagMembers((Entity)tr.GetObject(kv.Key, OpenMode.ForWrite), db, tr, kv.Value);
                            CalloutPlacer.EnsureWire(db, tr, cx, kv.Key, kv.Value);
                        }
                        catch (Exception ex) { AnnoLog.Line("  clump record NOT written — " + ex.Message); }
                    tr.Commit();
                }
                AnnoLog.Line("clump records written: " + records.Count + " (members by handle; one wire each, drawn from them)");
            }
            catch (Exception ex) { AnnoLog.Line("clump records NOT written — " + ex.Message); }
        }

        // ---- the stamp ------------------------------------------------------------------

        // type / identity / owner handle from our XData; false when the entity carries none.
        private static bool ReadStamp(Entity e, string app, out string type, out string identity, out string owner)
        {
            // Reads the first three 1000 strings in order as type, identity and owner, skipping
            // the 1001 app name and the 1070 version. This returns true whenever a type string is
            // present, even if owner stays null.
            type = null; identity = null; owner = null;
            try
            {
                ResultBuffer rb = e.GetXDataForApplication(app);
                if (rb == null) return false;
                int n = 0;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != 1000) continue;
                    string s = tv.Value as string;
                    if (n == 0) type = s; else if (n == 1) identity = s; else { owner = s; break; }
                    n++;
                }
                return type != null;
            }
            catch { return false; }
        }

        // Stamp a tag as OURS, in its own committed step, and SAY when it would not take.
        // sourceHandle is the handle of the block the tag describes — the authoritative owner
        // link; the display text is never matched against a block to decide ownership. A tag
        // we cannot stamp is invisible to every later run, so the place pass removes it.
        private static bool StampOurs(Document doc, ObjectId id, string type, string identity, string sourceHandle)
        {
            // Runs in its own transaction. When Stamp fails, the early return skips the commit, so
            // disposal aborts the change. TagOriginStamp.Act runs only after a successful stamp.
            try
            {
                bool took;
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Entity e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                    took = Stamp(e, doc.Database, tr, type, identity, sourceHandle);
                    if (!took) return false;
                    Drawing.TagOriginStamp.Act(e, doc.Database, tr);
                    tr.Commit();
                }
                return took;
            }
            catch (Exception ex) { AnnoLog.Line("  STAMP FAILED for " + identity + " — " + ex.Message + " (an unstamped tag is invisible to every later run)"); return false; }
        }

        /// <summary>
        /// Best-effort erase in its own transaction. A null id or any failure leaves things as they
        /// are.
        /// </summary>
        private static void EraseIt(Document doc, ObjectId id)
        {
            if (id.IsNull) return;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
                    tr.Commit();
                }
            }
            catch { /* could not be removed either — nothing more to do */ }
        }

        /// <summary>
        /// Registers the app name in the RegApp table when it is missing, because AutoCAD rejects
        /// XData for an unregistered application.
        /// </summary>
        private static bool Stamp(Entity e, Database db, Transaction tr, string type, string identity, string sourceHandle)
        {
            try
            {
                string app = AppName;
                RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                if (!rat.Has(app))
                {
                    rat.UpgradeOpen();
                    var rec = new RegAppTableRecord { Name = app };
                    rat.Add(rec);
                    tr.AddNewlyCreatedDBObject(rec, true);
                }
                // The schema version comes from settings and is stored as a 16-bit integer under
                // code 1070.
                short ver = (short)AnnoSettings.Int("anno.XDataSchemaVersion", 1, 1, 999);
                // Layout: the app name, then type, identity and owner as 1000 strings, then the
                // version. A null identity or owner is written as "", so readers later see "" and
                // not null.
                e.XData = new ResultBuffer(
                    new TypedValue(1001, app),
                    new TypedValue(1000, type),
                    new TypedValue(1000, identity ?? ""),
                    new TypedValue(1000, sourceHandle ?? ""),
                    new TypedValue(1070, ver));
                Drawing.TagOriginStamp.Fresh(e, db, tr);
                return true;
            }
            catch (Exception ex) { AnnoLog.Line("  STAMP FAILED (" + type + ") for " + identity + " — " + ex.Message); return false; }
        }

        // ---- owner handles ----------------------------------------------------------------

        public static string OwnerHandle(Entity e) { return OwnerHandle(e, AppName); }

        /// <summary>
        /// Returns "" for a null entity, an unstamped entity, or any type other than BLOCKTAG (a
        /// CLUMPWIRE stamp, for example).
        /// </summary>
        public static string OwnerHandle(Entity e, string app)
        {
            if ((object)e == null) return "";
            string type, identity, owner;
            if (!ReadStamp(e, app, out type, out identity, out owner)) return "";
            if (!string.Equals(type, TypeTag, StringComparison.Ordinal)) return "";
            return owner ?? "";
        }

        // Re-point ONE tag's owner handle, keeping its identity. Returns false for anything
        // that is not one of OURS — a foreign object's XData is none of our business, even
        // with a familiar app name on it.
        public static bool SetOwner(Entity tag, Database db, Transaction tr, string newHandle)
        {
            // Keeps the type and the identity string and rewrites the whole stamp through Stamp,
            // which also renews the origin stamp. An empty new handle or a non-BLOCKTAG stamp
            // returns false.
            try
            {
                if ((object)tag == null || string.IsNullOrEmpty(newHandle)) return false;
                ResultBuffer rb = tag.GetXDataForApplication(AppName);
                if (rb == null) return false;      // no stamp at all -> not ours at all
                string type = null, what = null;
                int n = 0;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != 1000) continue;
                    string s = tv.Value as string;
                    if (n == 0) type = s; else if (n == 1) what = s; else break;
                    n++;
                }
                if (!string.Equals(type, TypeTag, StringComparison.Ordinal)) return false;
                return Stamp(tag, db, tr, TypeTag, what, newHandle);
            }
            catch { return false; }
        }

        // Re-aim every tag in model space whose owner handle is a key of oldToNew (old handle
        // -> new) at its new block. Returns the number re-aimed.
        public static int Rehome(Database db, Transaction tr, Dictionary<string, string> oldToNew)
        {
            // Only model-space multileaders are scanned. Example: with {"2A3" -> "4F1"}, a tag
            // owned by 2A3 is restamped with owner 4F1, keeps its identity, and adds 1 to the
            // count. Keys are matched with the dictionary's own comparer.
            if ((object)db == null || (object)tr == null || oldToNew == null || oldToNew.Count == 0) return 0;
            int re = 0;
            try
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId tid in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    MLeader ml;
                    try { ml = tr.GetObject(tid, OpenMode.ForRead) as MLeader; } catch { continue; }
                    if ((object)ml == null) continue;
                    string want;
                    try { want = OwnerHandle(ml); } catch { continue; }
                    string now;
                    // Untagged entities, owners with no mapping, and mappings to an empty handle
                    // are all left alone.
                    if (string.IsNullOrEmpty(want) || !oldToNew.TryGetValue(want, out now) || string.IsNullOrEmpty(now)) continue;
                    try
                    {
                        ResultBuffer rb = ml.GetXDataForApplication(AppName);
                        if (rb == null) continue;
                        string type = null, what = null;
                        int n = 0;
                        foreach (TypedValue tv in rb)
                        {
                            if (tv.TypeCode != 1000) continue;
                            string s = tv.Value as string;
                            if (n == 0) type = s; else if (n == 1) what = s; else break;
                            n++;
                        }
                        if (!string.Equals(type, TypeTag, StringComparison.Ordinal)) continue;
                        // The tag is opened again for write only when it is being re-aimed. Any
                        // failure skips just this tag.
                        if (Stamp((Entity)tr.GetObject(tid, OpenMode.ForWrite), db, tr, TypeTag, what, now)) re++;
                    }
                    catch { /* one tag that will not re-aim is no reason to stop the sweep */ }
                }
            }
            catch { }
            return re;
        }

        // Every tag laid at a clashing spot is ringed in RED so it is hard to miss. `ids[i]`
        // is the tag laid for `nums[i]`; the ring follows the rectangle each tag actually
        // covers. Returns the count; failure only means no ring was added.
        private static int MarkClashing(Document doc, TagPlan plan,
            List<int> nums, List<ObjectId> ids)
        {
            // An empty list returns at once. Every rectangle is measured under a read lock first,
            // and a single failure there means no ring at all.
            if (nums.Count == 0) return 0;
            var rects = new List<double[]>();
            try
            {
                using (UndoGroup.ReadLock(doc))
                    foreach (ObjectId oid in ids)
                        rects.Add(CalloutPlacer.ComputedBubbleRealRect(doc.Database, plan.Sess, oid, 0));
            }
            catch { return 0; }
            int n = 0;
            // The rings are drawn in their own document operation, and their count is returned.
            try { CommandBridge.RunInDocument((d, tr) => { n = BlockTagX.MarkClashes(d.Database, tr, nums, rects); }); }
            catch { /* no ring */ }
            return n;
        }
    }
}
