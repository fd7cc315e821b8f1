using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    // Turns a bed's tags into the other kind of tag. A box gathers the bed's
    // tags into one bed bubble (CalloutPlacer.LayBedBox). A leader lays one
    // tag per scheduled item (BlockTagPlacer). Only the picked beds are
    // turned, and each turn is done inside one undo group.
    internal static class BedTagTurn
    {
        // The beds the picked tags belong to, once each, in the order picked.
        // A pick that is not a bed's tag is counted in notBed.
        internal static List<string> BedsOf(Database db, Transaction tr,
            IEnumerable<ObjectId> picked, out int notBed)
        {
            notBed = 0;
            var beds = new List<string>();
            // The map stays null until it is needed, so BedOfTag may receive null for picks that
            // are bed tags.
            Dictionary<string, string> owner = null;     // a tag -> its bed, built once, if a non-bed tag is picked
            // A null pick list is treated as empty, which returns no beds and a notBed of zero.
            foreach (var id in picked ?? new ObjectId[0])
            {
                MLeader ml = null;
                try
                {
                    if (!id.IsNull && !id.IsErased)
                        ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                }
                catch { ml = null; }
                if (ml == null) { notBed++; continue; }
                // The plant-to-bed map is built only on the first pick that is not a bed tag, and
                // at most once; a run of only bed tags never scans plants.
                if (owner == null && !CalloutPlacer.IsBedTag(ml))
                    owner = CalloutPlacer.BedOfPlants(db, tr);       // only when needed — no plant scan for a clicked bed tag
                string bk = CalloutPlacer.BedOfTag(db, tr, ml, owner);
                if (string.IsNullOrEmpty(bk)) { notBed++; continue; }   // not a bed tag
                // Each bed is kept once, in the order of its first pick; List.Contains is linear,
                // which is fine for a handful of beds.
                if (!beds.Contains(bk)) beds.Add(bk);
            }
            return beds;
        }

        // The command, Turn Into a Box, for the tags already picked. A bed
        // that already wears only a box is counted, not rebuilt; plants that
        // keep a bubble of their own are counted and said once.
        internal static string ToBox(Document doc, ObjectId[] picked)
        {
            if (doc == null || picked == null || picked.Length == 0)
                return "Turn Into a Box: no tag picked.";
            int boxes = 0, gone = 0, already = 0, notBed = 0, noRoom = 0, kept = 0;
            double ang = CalloutPlacer.UcsAngle(doc);
            // Any write failure inside the lambda leaves writeOk false, and the message reports
            // that nothing was changed.
            bool writeOk = CommandBridge.RunInDocument((d, tr) =>
            {
                Database db = d.Database;
                List<string> beds = BedsOf(db, tr, picked, out notBed);
                if (beds.Count == 0) return;
                var ctx = CalloutPlacer.LoadCtxPublic();          // loaded once, for the box's own slice and new plant bubbles
                CalloutPlacer.Kit kit = CalloutPlacer.BuildKitPublic(db, tr, ctx);
                foreach (string bk in beds)
                {
                    List<ObjectId> keptBoxes, leaders, others;
                    CalloutPlacer.BedTagsOf(db, tr, bk, out keptBoxes, out leaders, out others);
                    // A bed with a box and no leaders is counted and left alone; a bed with a box
                    // and leaders still falls through and gets a fresh box.
                    if (keptBoxes.Count > 0 && leaders.Count == 0) { already++; continue; }   // already one of a kind
                    var gathered = new List<ObjectId>();
                    gathered.AddRange(leaders);
                    // Half-made boxes join the gathered list so that they are erased with the
                    // leaders and handed to LayBedBox, and a bed never ends with two boxes.
                    gathered.AddRange(keptBoxes);                 // a half-made box is rebuilt over, never left beside a new one
                    kept += others.Count;                         // plants keeping their own bubble — said once
                    foreach (ObjectId id in gathered)
                    {
                        try
                        {
                            Entity e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            if (e != null && !e.IsErased) { e.Erase(); gone++; }
                        }
                        catch (System.Exception ex) { Fault.Note("BedTagTurn.ToBox — a tag did not go", ex); }
                    }
                    bool room;
                    ObjectId box = CalloutPlacer.LayBedBox(db, tr, kit, ctx, bk, ang, gathered, out room);
                    if (!box.IsNull) { boxes++; if (!room) noRoom++; }
                }
            });
            if (!writeOk) return "Turn Into a Box stopped: nothing was changed (Fault Log has the reason).";
            // With no box laid and no bed already boxed, a nonzero notBed means every pick missed
            // a bed, so that reason is given instead of a plain "nothing".
            if (boxes == 0 && already == 0)
                return notBed > 0
                    ? "Turn Into a Box: that tag is not a bed's — only a bed the suite drew (Fill an Area, a bed drawn as plants) has a box."
                    : "Turn Into a Box: nothing to turn.";
            var parts = new List<string>();
            if (boxes > 0)
            {
                parts.Add(boxes + (boxes == 1 ? " bed is" : " beds are") + " one box now, " + gone + " tag" + (gone == 1 ? "" : "s") + " gone into it");
            }
            if (already > 0) parts.Add(already + (already == 1 ? " bed already was" : " beds already were"));
            if (noRoom > 0) parts.Add(noRoom + " box" + (noRoom == 1 ? "" : "es") + " found no clear spot and touch" + (noRoom == 1 ? "es" : "") + " another tag");
            if (kept > 0) parts.Add(kept + " plant" + (kept == 1 ? "" : "s") + " keep their own bubble and are not in the box");
            return "Turn Into a Box: " + string.Join(" · ", parts.ToArray()) + " · one Ctrl+Z puts the leaders back.";
        }

        // The command, Turn Into a Leader — each given bed's boxes erased and
        // one leader tag laid on every scheduled item, undoable by Ctrl+Z.
        // On Esc the whole turn is undone.
        internal static async Task ToLeaderHere(Document doc, List<string> beds)
        {
            if (doc == null || beds == null || beds.Count == 0) return;
            // The command refuses to start while any other tagging command is busy, before it
            // opens the undo group or the progress window.
            if (TagRun.IsBusy || BlockTagPlacer.IsBusy || HatchTagAll.IsBusy || CalloutPlacer.IsBusy)
            {
                Say(doc, "Turn Into a Leader: another tagging command is still running — nothing was changed.");
                return;
            }
            Editor ed = doc.Editor;
            Database db = doc.Database;
            bool undo = false, escaped = false;
            int gone = 0, laid = 0;
            TagProgress.OpenFor("Plants", 0, "Turn Into a Leader");
            try
            {
                undo = await UndoGroup.Open(ed);
                // These are the bed's live plants, resolved from their handles, and they are the
                // only items planned. Plants whose handle does not resolve are skipped.
                var scope = new HashSet<ObjectId>();
                bool readOk = CommandBridge.RunInDocument((d, tr) =>
                {
                    foreach (string bk in beds)
                    {
                        List<ObjectId> keptBoxes, leaders, others;
                        CalloutPlacer.BedTagsOf(db, tr, bk, out keptBoxes, out leaders, out others);
                        foreach (ObjectId id in keptBoxes)
                        {
                            Entity e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            if (e != null && !e.IsErased) { e.Erase(); gone++; }
                        }
                        foreach (var kv in CalloutPlacer.BedAlive(db, tr, CalloutPlacer.BedRecord(db, tr, bk)))
                        {
                            ObjectId p;
                            if (CalloutPlacer.TryHandle(db, kv.Key, out p) && !p.IsNull) scope.Add(p);
                        }
                    }
                });
                if (!readOk)
                {
                    Say(doc, "Turn Into a Leader stopped: nothing was changed (Fault Log has the reason).");
                    return;
                }
                // With no live plants, the boxes are still erased and nothing is laid.
                if (scope.Count > 0)
                {
                    TagPlan plan = BlockTagPlacer.PlanAtOnce(doc, scope, BedLook.Leader);
                    // An Esc during planning skips laying; the finally block then undoes the
                    // erased boxes.
                    if (plan.Stopped && plan.StopWhy == "Esc") escaped = true;
                    else if (plan.Tags.Count > 0)
                    {
                        BlockTagPlacer.AtOnceResult r = await BlockTagPlacer.LayAtOnce(doc, plan);
                        laid = r.Placed.Count;
                        if (r.Escaped) escaped = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("BedTagTurn.ToLeader", ex);
                Say(doc, "Turn Into a Leader stopped: " + ex.Message);
            }
            finally
            {
                // The undo group is closed before the U runs, so the U takes back the whole turn
                // as one step rather than a partial group.
                bool wrote = await UndoGroup.CloseOk(ed, undo);
                TagProgress.Close();
                if (escaped && wrote)
                {
                    // The turn is already written under its own undo group, so one U takes back
                    // the erased boxes and any laid tags together; it runs only when the group was
                    // closed with a write.
                    try { await SuiteUndo.Async(ed, "_.U"); }
                    catch (System.Exception ex) { Fault.Note("BedTagTurn.ToLeader — the U of Esc", ex); }
                }
            }
            // The message is sent after the finally block, so it describes the drawing as it
            // stands after any undo.
            Say(doc, escaped
                ? "Turn Into a Leader cancelled (Esc): the box" + (gone == 1 ? " is" : "es are") + " back."
                : "Turn Into a Leader: " + gone + " box" + (gone == 1 ? "" : "es") + " gone · " + laid + " tag" + (laid == 1 ? "" : "s") + " laid, one per item, each its leader to one plant at the bed's edge · one Ctrl+Z puts the box back.");
        }

        private static void Say(Document doc, string line)
        {
            // Both outputs swallow failures, so a broken editor or log cannot turn a finished turn
            // into an error.
            try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n"); }
            catch { }
            try { Fault.Act("tags › " + line); } catch { }
        }
    }
}
