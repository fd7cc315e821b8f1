using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace LandscapeSuite.Core
{
    public static partial class ActCommands
    {
        /// <summary>
        /// Section marks: the section line follows its polyline again in the active drawing, run now or queued.
        /// </summary>
        [CommandMethod("LSSECTIONFOLLOW", CommandFlags.Modal)]
        public static void CmdSectionFollow()
        {
            QueuedOr("LSSECTIONFOLLOW", () =>
                Drawing.SectionMarkDraw.Follow(Application.DocumentManager.MdiActiveDocument, false));
        }

        [CommandMethod(SetOutShowsCmd, CommandFlags.Modal)]
        public static async void CmdSetOutShows()
        {
            // a queued copy runs while the PM is still writing: wait for that write, then ask (v0.29)
            if (TakeLater(SetOutShowsCmd, out var later)) { await RunLater(SetOutShowsCmd, later); return; }
            // While a run of this command is queued, a fresh press executes the queued one instead
            // of starting a second.
            bool queued; lock (Gate) { queued = _queued.ContainsKey(SetOutShowsCmd); }
            if (queued) { Execute(SetOutShowsCmd); return; }
            try
            {
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob("Setting Out", false)) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null || DrawingLock.Refuse(SetOutShowsCmd)) return;
                Core.SetOut.SetOutShows was;
                // The read lock and short transaction only read the current shows; the prompt that
                // follows happens outside them.
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                { was = Drawing.SetOut.SetOutStore.ShowsOf(doc.Database, tr); tr.Commit(); }
                SwitchShows(doc, was);
            }
            catch (Exception ex) { Stopped(SetOutShowsCmd, ex); }
        }

        [CommandMethod(SetOutFollowPts, CommandFlags.Modal)]
        public static void CmdSetOutFollowPts()
        {
            bool queued; lock (Gate) { queued = _queued.ContainsKey(SetOutFollowPts); }
            if (queued) { Execute(SetOutFollowPts); return; }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || DrawingLock.Refuse(SetOutFollowPts)) return;
            // Inside and Current mark the running command for other handlers. They are always
            // reset in finally, even when the act throws.
            Inside = true; Current = SetOutFollowPts;
            try { Drawing.SetOut.SetOutActs.Follow(doc, false); }
            catch (Exception ex) { Stopped(SetOutFollowPts, ex); }
            finally { Inside = false; Current = null; }
        }

        [CommandMethod(SetOutTakeOut, CommandFlags.Modal)]
        public static void CmdSetOutTakeOut()
        {
            bool queued; lock (Gate) { queued = _queued.ContainsKey(SetOutTakeOut); }
            if (queued) { Execute(SetOutTakeOut); return; }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || DrawingLock.Refuse(SetOutTakeOut)) return;
            Inside = true; Current = SetOutTakeOut;
            try { Drawing.SetOut.SetOutActs.TakeOut(doc, "step"); }
            catch (Exception ex) { Stopped(SetOutTakeOut, ex); }
            finally { Inside = false; Current = null; }
        }

        // `async` since v0.28: the PM now draws the tags first; its write waits out the drawing and says
        // "building", so a second tag press must not start while that write is running. A copy that is
        // already queued takes its "Yes" the same way Setting-Out Info takes its letter — it waits.
        [CommandMethod(SetOutPoints, CommandFlags.Modal | CommandFlags.UsePickSet)]
        public static async void CmdSetOutPoints()
        {
            if (TakeLater(SetOutPoints, out var later)) { await RunLater(SetOutPoints, later); return; }
            bool queued; lock (Gate) { queued = _queued.ContainsKey(SetOutPoints); }
            if (queued) { Execute(SetOutPoints); return; }
            try
            {
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob("Setting-Out Points", false)) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (DrawingLock.Refuse(SetOutPoints)) return;
                // the items may be left selected (pick-first): then no prompts are asked
                var req = new Drawing.SetOut.SetOutActs.MarkRequest();
                req.Turn = Drawing.SetOut.SetOutMarks.UcsTurn(doc.Editor); // east-of-the-drawing, not X (v0.17)
                Core.SetOut.SetOutShows was; // what the drawing showed before this press
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                { was = Drawing.SetOut.SetOutStore.ShowsOf(doc.Database, tr); tr.Commit(); }
                if (!SetOutPick(doc, req, out bool switchAsked)) return;
                if (switchAsked) { SwitchShows(doc, was); return; }
                // An empty pick only stops here once the drawing is already set out. On an unset
                // drawing it goes on, so that the first press still sets the shows to Both.
                if (req.Things.Count == 0 && req.Spots.Count == 0 && was != Core.SetOut.SetOutShows.Unset)
                { doc.Editor.WriteMessage("\n" + Core.Brand.LinePrefix + " LSSOP: nothing picked — nothing numbered.\n"); return; }
                // A first tagging records Both on the request, so the write stores it. It also
                // updates was, so that the tag branch below is taken.
                if (was == Core.SetOut.SetOutShows.Unset) { req.NewShows = was = Core.SetOut.SetOutShows.Both; // first tagging: tags + table
                    doc.Editor.WriteMessage("\n" + Core.Brand.LinePrefix + " This drawing is set out from now on: it shows tags and a table (Both) — LSSOP ▸ Shows changes it. The junctions where soft meets hard become points by themselves."); }
                // every question of the act is asked here, before it runs; the part that runs later asks nothing
                if (!Core.SetOut.Shows.HasTags(was))
                { // a table-only drawing: the numbers are the whole act, no confirmation
                    // WriteMarks fills this message; it is said only after the run has left the
                    // document context.
                    string untagOnly = null;
                    Inside = true; Current = SetOutPoints;
                    try { CommandBridge.RunInDocument((d, tr) => Drawing.SetOut.SetOutActs.WriteMarks(d.Database, tr, req, out untagOnly)); }
                    finally { Inside = false; Current = null; }
                    Drawing.SetOut.SetOutActs.Say(doc, untagOnly + " — one Ctrl+Z takes it back."); return;
                }
                // The coordinate system is asked for now, while the user is still at the prompt.
                // The deferred part must not ask anything, so a missing answer ends the act before
                // any write.
                if (Drawing.CoordTags.Kept(doc) == null)
                { // first tagging: the question is asked now, while the press that asked for it is still answerable
                    req.NewSystem = Drawing.CoordTags.Ask(doc, null);
                    if (req.NewSystem == null)
                    { doc.Editor.WriteMessage("\n" + Core.Brand.LinePrefix + " LSSOP: nothing chosen — nothing numbered.\n"); return; }
                }
                // The tag drawing is deferred to a queued run. The marks and tags happen there so
                // they form one undo act with the tags.
                Later(SetOutPoints, () => Drawing.SetOut.SetOutActs.RunWithTagsHere(doc, SetOutPoints, d =>
                {
                    string line = null; System.Collections.Generic.List<Core.SetOut.CoordAnchor> anchors = null;
                    // ONE crossing: the marks, then the anchors they produce, in one run
                    CommandBridge.RunInDocument((dd, tr) =>
                    { anchors = Drawing.SetOut.SetOutActs.WriteMarks(dd.Database, tr, req, out line);
                        // The anchors from WriteMarks are replaced by anchors read back from the
                        // drawing after the write. This way every point gets a tag, not only the
                        // newly numbered ones.
                        anchors = Drawing.SetOut.SetOutActs.Anchors(tr, Drawing.SetOut.SetOutRead.Read(dd.Database, tr)); });
                    Drawing.SetOut.SetOutActs.Say(d, line + " — their coordinate tags follow; one Ctrl+Z takes the whole act back.");
                    return anchors;
                }, req.NewSystem));
            }
            catch (Exception ex) { Stopped(SetOutPoints, ex); }
        }

        /// <summary>
        /// Reading the LSSOP ask (GetPoint + keywords + GetSelection). An implied selection
        /// counts as the answer; otherwise a click names a POINT or a block by its coordinate tag's
        /// address, and Select opens a picker — but only a POINT or a block is accepted from it.
        /// </summary>
        private static bool SetOutPick(Document doc, Drawing.SetOut.SetOutActs.MarkRequest q, out bool switchAsked)
        {
            switchAsked = false;
            var ed = doc.Editor; var db = doc.Database;
            ObjectId[] implied = null;
            try
            { var sel = ed.SelectImplied();
                if (sel.Status == PromptStatus.OK && sel.Value != null && sel.Value.Count > 0) implied = sel.Value.GetObjectIds(); }
            catch (Exception ex) { Fault.Note("ActCommands.LSSOP — the pick-first set", ex); }
            // A pick-first set is taken as the complete answer and no prompts follow. It is
            // cleared so that the same selection does not feed the next command.
            if (implied != null && implied.Length > 0)
            { q.Things.AddRange(Pickable(doc, implied)); try { ed.SetImpliedSelection(new ObjectId[0]); } catch { /* clearing it is optional */ } return true; }
            // the drawing's existing points: read once, matched against clicks in plain arithmetic
            var existing = new List<KeyValuePair<ObjectId, Autodesk.AutoCAD.Geometry.Point3d>>();
            using (UndoGroup.ReadLock(doc))
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (var id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    // Reading the class name is cheaper than opening the object. Ids whose class
                    // cannot be read are skipped rather than stopping the scan.
                    string cls; try { cls = id.ObjectClass.DxfName; } catch { continue; }
                    if (cls != "INSERT" && cls != "POINT") continue;
                    // Only inserts and points that carry a coordinate anchor can be hit by a
                    // click. Other blocks are ignored here, though Select may still pick them.
                    var an = Drawing.CoordTags.AnchorOf(tr.GetObject(id, OpenMode.ForRead) as Entity);
                    if (an != null) existing.Add(new KeyValuePair<ObjectId, Autodesk.AutoCAD.Geometry.Point3d>(id, new Autodesk.AutoCAD.Geometry.Point3d(an.X, an.Y, an.Z)));
                }
                tr.Commit();
            }
            // Fallback tolerance if the drawing's unit factor can't be read: 0.5 is then taken
            // as-is in drawing units. With a factor of 1000 (millimetre drawings) the click
            // tolerance becomes 500.
            double near = 0.5; // half a metre in the drawing's own units
            try { near = 0.5 * Core.Ink.FactorOf(db); } catch { near = 0.5; }
            while (true)
            {
                int picked = q.Things.Count + q.Spots.Count;
                var pp = new PromptPointOptions("\n" + Core.Brand.LinePrefix + (picked == 0
                    ? " Select things to set out, or click spots [Select/Shows] <Enter = done>: "
                    : " Next thing or spot [Select] <Enter = done, " + picked + " picked>: "));
                // Shows is only offered before anything is picked. Once a pick exists the press is
                // committed to numbering, so it can no longer turn into a switch.
                pp.Keywords.Add("Select"); if (picked == 0) pp.Keywords.Add("Shows"); pp.AppendKeywordsToMessage = false;
                pp.AllowNone = true;
                var pr = ed.GetPoint(pp);
                // Enter ends the loop and counts as a completed pick, even with nothing picked.
                // The caller then decides whether an empty pick means anything.
                if (pr.Status == PromptStatus.None) return true;
                if (pr.Status == PromptStatus.Keyword)
                {
                    if (pr.StringResult == "Shows") { switchAsked = true; return true; }
                    var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT,INSERT") });
                    var sel = ed.GetSelection(new PromptSelectionOptions
                    { MessageForAdding = "\n" + Core.Brand.LinePrefix + " Select the things to set out: " }, filter);
                    if (sel.Status == PromptStatus.OK && sel.Value != null)
                        q.Things.AddRange(Pickable(doc, sel.Value.GetObjectIds()));
                    continue;
                }
                // Escape or any other non-OK status cancels the whole act. Things already picked
                // are discarded because the caller returns without writing.
                if (pr.Status != PromptStatus.OK) return false;
                // Clicks come back in the user coordinate system, while the stored anchors are in
                // world coordinates. Both must be in world coordinates before they can be
                // compared.
                var p = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                // Only existing points closer than the tolerance count as hits, and the nearest
                // one wins. A click with no point within reach becomes a new spot instead. The
                // distance is measured in plan only, ignoring Z.
                var hit = ObjectId.Null; double best = near;
                foreach (var e in existing)
                {
                    double dx = e.Value.X - p.X, dy = e.Value.Y - p.Y, d = Math.Sqrt(dx * dx + dy * dy);
                    if (d < best) { best = d; hit = e.Key; }
                }
                if (!hit.IsNull) q.Things.AddRange(Pickable(doc, new[] { hit }));
                else q.Spots.Add(new Autodesk.AutoCAD.Geometry.Point3d(p.X, p.Y, 0));
            }
        }

        /// <summary>POINT or a non-special block reference (a point that is not a tag) from a set of ids.</summary>
        private static List<ObjectId> Pickable(Document doc, ObjectId[] ids)
        {
            var outIds = new List<ObjectId>();
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    // Ids from another database or erased objects are dropped. This matters
                    // because a pick-first set can hold stale ids.
                    if (id.IsNull || id.IsErased || id.Database != doc.Database) continue;
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent is DBPoint) { outIds.Add(id); continue; }
                    var br = ent as BlockReference;
                    if (br == null) continue;
                    var def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    // Xref and layout blocks are excluded. Any other block reference counts as a
                    // point drawn as a block.
                    if (def != null && !def.IsFromExternalReference && !def.IsLayout) outIds.Add(id); // a point drawn as a block, not a title block
                }
                tr.Commit();
            }
            return outIds;
        }

        /// <summary>
        /// The drawing-only switch: Tags / Table / Both, offering what the drawing shows now as the default.
        /// </summary>
        internal static void SwitchShows(Document doc, Core.SetOut.SetOutShows was)
        {
            var ed = doc.Editor;
            var pk = new PromptKeywordOptions("\n" + Core.Brand.LinePrefix + " This Drawing Shows [Tags/Table/Both] <" + (was == Core.SetOut.SetOutShows.Unset ? "Both" : was.ToString()) + ">: ");
            pk.Keywords.Add("Tags"); pk.Keywords.Add("Table"); pk.Keywords.Add("Both");
            pk.Keywords.Default = was == Core.SetOut.SetOutShows.Unset ? "Both" : was.ToString();
            pk.AllowNone = true; pk.AppendKeywordsToMessage = false;
            var r = ed.GetKeywords(pk);
            // Enter takes the default; any other non-OK result, such as Escape, changes nothing.
            if (r.Status != PromptStatus.OK && r.Status != PromptStatus.None) return;
            var to = Core.SetOut.Shows.Parse(r.Status == PromptStatus.None ? pk.Keywords.Default : r.StringResult);
            ApplyShows(doc, to);
        }

        /// <summary>
        /// Changes what a drawing shows. A table shows at once; the tags wait for the second part.
        /// Returns the message said.
        /// </summary>
        internal static string ApplyShows(Document doc, Core.SetOut.SetOutShows to)
        { return ApplyShows(doc, to, null); }

        /// <summary>
        /// <paramref name="dropAnswered"/>: the answer to dropping the tags when it is already given; null asks here.
        /// </summary>
        internal static string ApplyShows(Document doc, Core.SetOut.SetOutShows to, bool? dropAnswered)
        {
            if (doc == null || to == Core.SetOut.SetOutShows.Unset) return null;
            var ed = doc.Editor;
            int coordinated; using (UndoGroup.ReadLock(doc)) using (var tr = doc.Database.TransactionManager.StartTransaction())
            { coordinated = Drawing.SetOut.SetOutActs.TagsOnPoints(doc.Database, tr,
                Drawing.SetOut.SetOutRead.Read(doc.Database, tr)).Count; tr.Commit(); }
            bool drop = false;
            // Dropping tags is asked only when the switch removes tags and some points actually
            // have them. An answer of No, or no answer at all, keeps everything unchanged.
            if (!Core.SetOut.Shows.HasTags(to) && coordinated > 0)
            { if (dropAnswered.HasValue) drop = dropAnswered.Value;
              else { var pk = new PromptKeywordOptions("\n" + Core.Brand.LinePrefix + " " + Core.SetOut.Shows.TableOnlyQuestion(coordinated) + " [Yes/No] <No>: ");
                  pk.Keywords.Add("Yes"); pk.Keywords.Add("No"); pk.Keywords.Default = "No"; pk.AllowNone = true; pk.AppendKeywordsToMessage = false;
                  var r = ed.GetKeywords(pk); drop = r.Status == PromptStatus.OK && r.StringResult == "Yes"; }
                if (!drop) { Drawing.SetOut.SetOutActs.Say(doc, "Kept — the coordinate tags stay; nothing changed."); return "Kept — the coordinate tags stay; nothing changed."; }
            }
            // Table-only writes happen at once in one run; no deferred part is needed.
            if (!Core.SetOut.Shows.HasTags(to))
            { // the first part: a table shows at once
                int dropped = 0;
                CommandBridge.RunInDocument((d, tr) => dropped = Drawing.SetOut.SetOutActs.WriteShows(d.Database, tr, to, drop));
                string said = Core.SetOut.Shows.Switched(to, dropped, false);
                Drawing.SetOut.SetOutActs.Say(doc, said); return said;
            }
            var system = Drawing.CoordTags.Kept(doc);
            if (system == null) { system = Drawing.CoordTags.Ask(doc, null);
                if (system == null) { Drawing.SetOut.SetOutActs.Say(doc, "No coordinate system chosen — nothing changed."); return "No coordinate system chosen — nothing changed."; } }
            else system = null; // the kept answer; the second part finds it itself
            var newSys = system;
            Later(SetOutShowsCmd, () => Drawing.SetOut.SetOutActs.RunWithTagsHere(doc, SetOutShowsCmd, d =>
            { System.Collections.Generic.List<Core.SetOut.CoordAnchor> anchors = null;
                // ONE crossing: the show itself, then the anchors it produces — see LSSOP above.
                CommandBridge.RunInDocument((dd, tr) => { Drawing.SetOut.SetOutActs.WriteShows(dd.Database, tr, to, false);
                    anchors = Drawing.SetOut.SetOutActs.Anchors(tr, Drawing.SetOut.SetOutRead.Read(dd.Database, tr)); });
                Drawing.SetOut.SetOutActs.Say(d, Core.SetOut.Shows.Switched(to, 0, true)); return anchors; }, newSys));
            return Core.SetOut.Shows.Switched(to, 0, true);
        }

        [CommandMethod(SetOutRenumber, CommandFlags.Modal)]
        public static void CmdSetOutRenumber()
        {
            bool queued; lock (Gate) { queued = _queued.ContainsKey(SetOutRenumber); }
            if (queued) { Execute(SetOutRenumber); return; }
            try
            {
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob("Renumber Setting-Out Points", false)) return;
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (DrawingLock.Refuse(SetOutRenumber)) return;
                Renumber(doc);
            }
            catch (Exception ex) { Stopped(SetOutRenumber, ex); }
        }

        /// <summary>
        /// Plans the renumbering of the whole drawing, asks, and writes it as one act. Returns the message said.
        /// </summary>
        internal static string Renumber(Document doc)
        {
            Core.SetOut.SpNumbers.RenumberPlan plan;
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            { plan = Drawing.SetOut.SetOutActs.PlanRenumber(Drawing.SetOut.SetOutRead.Read(doc.Database, tr)); tr.Commit(); }
            // With nothing to renumber, the plan's own message is said and no prompt is shown.
            if (plan.Nothing)
            { Drawing.SetOut.SetOutActs.Say(doc, Core.SetOut.SpNumbers.Question(plan, 12)); return Core.SetOut.SpNumbers.Question(plan, 12); }
            var pk = new PromptKeywordOptions("\n" + Core.Brand.LinePrefix + " " + Core.SetOut.SpNumbers.Question(plan, 12) + " [Yes/No] <No>: ");
            pk.Keywords.Add("Yes"); pk.Keywords.Add("No"); pk.Keywords.Default = "No"; pk.AllowNone = true; pk.AppendKeywordsToMessage = false;
            var r = doc.Editor.GetKeywords(pk);
            // Only an explicit Yes writes; Enter, No and Escape all keep the numbers.
            if (r.Status != PromptStatus.OK || r.StringResult != "Yes")
            { Drawing.SetOut.SetOutActs.Say(doc, "kept — no number changed."); return "Kept — no number changed."; }
            int changed = 0;
            Inside = true; Current = SetOutRenumber;
            try { CommandBridge.RunInDocument((d, tr) =>
                  changed = Drawing.SetOut.SetOutActs.WriteRenumber(d.Database, tr, plan)); }
            finally { Inside = false; Current = null; }
            // Plural example: changed = 1 gives "1 setting-out number changed", and changed = 3
            // gives "3 setting-out numbers changed".
            string did = changed + " setting-out number" + (changed == 1 ? "" : "s") + " changed; the points run 1 to "
                       + plan.Count + ". A placed table reads Out of Date until it is updated (Tables ▸ Update). One Ctrl+Z takes it back.";
            Drawing.SetOut.SetOutActs.Say(doc, did); return did;
        }

        [CommandMethod(SetOutEdge, CommandFlags.Modal)]
        public static void CmdSetOutEdge() { Execute(SetOutEdge); }
    }
}
