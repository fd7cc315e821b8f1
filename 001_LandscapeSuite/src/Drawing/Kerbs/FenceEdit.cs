using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Core = LandscapeSuite.Core;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Kerbs
{
    /// <summary>
    /// The fence's read-back: put a finished run How It Stands / Where It Sits /
    /// the wall it's on / pieces / post spacing right, by Changes… — the same
    /// sentence the card reads, kept with the run.
    /// </summary>
    public static class FenceEdit
    {
        /// <summary>
        /// Which wall a run's wall-face fence stands on, read the way the card reads
        /// it — the wall's first tally code, else the wall run's name —
        /// so a fence-line slip on the wall says which wall the slip is for.
        /// Empty when the run doesn't follow a wall (or the wall is gone); never throws.
        /// </summary>
        internal static string WallNameOf(Database db, Transaction tr, KerbRule rule)
        {
            try
            {
                if (rule == null || rule.Way != "onwall") return "";
                string wallHandle = rule.Fence != null ? rule.Fence.WallHandle : "";
                if (string.IsNullOrEmpty(wallHandle)) return "";
                ObjectId wallId = RunRecords.ByHandle(db, wallHandle);
                if (wallId.IsNull || wallId.IsErased) return "";
                string runId = KerbRun.RunIdOf(tr.GetObject(wallId, OpenMode.ForRead));
                RunRecord rec = runId.Length == 0 ? null : RunRecords.Read(db, tr, runId);
                if (rec == null) return "";
                KerbRule wallRule = KerbRule.Parse(rec.Extra);
                string code = wallRule.Tally.Count > 0 ? wallRule.Tally[0].Code : "";
                return string.IsNullOrEmpty(code) ? (rec.Name ?? "") : code;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Changes… over the fences in <paramref name="runIds"/>: <paramref name="act"/>
        /// is a FenceTab ChangesAct ("FenceWay:…", FenceWallFix, FenceSits,
        /// FenceSize:FF, FenceSpace — wants a number — FenceSide, FenceFollows);
        /// "FenceWay:onwall" stands each run on a wall picked here.
        /// Every changed run is laid again. Returns what happened, for the Say line.
        /// </summary>
        public static string Apply(Document doc, IList<string> runIds, string act, double? number)
        {
            if (doc == null || runIds == null || runIds.Count == 0 || string.IsNullOrEmpty(act)) return "";
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // "FenceWay:onwall" gives way = "onwall"; any other act leaves way null and is handed
            // to FenceTab.Apply per run.
            string way = act.StartsWith("FenceWay:", StringComparison.Ordinal) ? act.Substring("FenceWay".Length + 1) : null;
            ObjectId wallPick = ObjectId.Null;
            // The wall is picked before the transaction opens, so a cancelled pick returns
            // "nothing changed" with no run touched.
            if (way == "onwall")
            {
                PromptEntityOptions peo = new PromptEntityOptions(
                    "\n" + Core.Brand.LinePrefix + " On a Wall — select the wall run the fence stands on (its line or its pieces): ");
                peo.SetRejectMessage("\nPick a wall run's line or its pieces.");
                peo.AddAllowedClass(typeof(Curve), false);
                peo.AddAllowedClass(typeof(BlockReference), false);
                PromptEntityResult pr = ed.GetEntity(peo);
                if (pr.Status != PromptStatus.OK) return "nothing changed";
                wallPick = pr.ObjectId;
            }
            int done = 0;
            var said = new List<string>();
            CommandBridge.RunInDocument(delegate(Document d, Transaction tr)
            {
                Curve wall = null;
                if (!wallPick.IsNull)
                {
                    // The pick may be the wall's line or one of its pieces; either way its run
                    // record leads back to the wall run's edge, which is the curve the fences
                    // stand on.
                    string wid = KerbRun.RunIdOf(tr.GetObject(wallPick, OpenMode.ForRead));
                    RunRecord wr = wid.Length == 0 ? null : RunRecords.Read(db, tr, wid);
                    ObjectId wwid = wr == null ? ObjectId.Null : RunRecords.ByHandle(db, wr.EdgeHandle);
                    wall = wwid.IsNull || wwid.IsErased ? null : tr.GetObject(wwid, OpenMode.ForRead) as Curve;
                    // A pick that leads to no live wall edge stops the whole batch before any
                    // fence is touched; done stays 0, so only this message is said.
                    if (wall == null) { said.Add("that is not a wall run laid by the suite"); return; }
                }
                foreach (string id in runIds)
                {
                    RunRecord rec = RunRecords.Read(db, tr, id);
                    // Ids that are not kerb runs, or whose edge is gone, are skipped without a
                    // message.
                    if (rec == null || rec.Kind != "kerb") continue;
                    ObjectId eid = RunRecords.ByHandle(db, rec.EdgeHandle);
                    // The edge is opened for write because RunHostStamp.Clear and
                    // KerbOnWall.Restand may change it before the run is built again.
                    Curve edge = eid.IsNull || eid.IsErased ? null : tr.GetObject(eid, OpenMode.ForWrite) as Curve;
                    if (edge == null) continue;
                    KerbRule r = KerbRule.Parse(rec.Extra);
                    // Runs written before fence values existed get a default set, so
                    // FenceTab.Apply and the GroundFix default below always have an object to
                    // write to.
                    if (r.Fence == null) r.Fence = new FenceRunVals();
                    bool refit = false;
                    if (way != null)
                    {
                        // the card's "How It Stands": under the fence, against its wall,
                        // or on its line
                        if (way == "onwall")
                        {
                            Polyline pl = edge as Polyline;
                            // Only a polyline edge can be restood on a wall; any other curve
                            // reports the failure and that run is skipped.
                            if (pl == null || !KerbOnWall.Restand(db, tr, pl, r, wall))
                            { said.Add((rec.Name ?? "the fence") + " could not be stood on that wall"); continue; }
                        }
                        else
                        {
                            // Leaving the wall drops the host stamp, so the run no longer shows as
                            // riding that wall.
                            RunHostStamp.Clear(db, tr, edge);
                            // "edge" is set when chosen; every other choice becomes "path".
                            r.Way = way == "edge" ? "edge" : "path";
                            // A fence coming off a wall gets a "footing" ground fix when it had
                            // none.
                            if (string.IsNullOrEmpty(r.Fence.GroundFix)) r.Fence.GroundFix = "footing";
                        }
                    }
                    else
                    {
                        // A change FenceTab does not take skips this run without a message, and
                        // the run is not laid again.
                        if (!FenceTab.Apply(r.Fence, act, number)) continue;
                        // a wall fence stands under the wall: a change to how it sits
                        // redraws it on the same wall
                        refit = r.Way == "onwall" && (act == "FenceWallFix" || act == "FenceSits"
                            || act == "FenceSize:FF" || act == "FenceFollows");
                        // Where It Stands on the line: a line fence's side and off-line
                        // distance come from the side the card chose and the build's
                        // post size (KerbRun.PostMmOf); a wall fence's side is the
                        // wall's and never set here
                        if (act == "FenceSide" && r.Way != "onwall")
                        {
                            // s and off are written into the rule so the rebuild sets the line
                            // fence's side and off-line distance.
                            int s; double off;
                            FenceTab.LineSideOf(r.Fence.LineSide, KerbRun.PostMmOf(r.ItemId, r.PickedKey), out s, out off);
                            r.Side = s; r.OffsetMm = off;
                        }
                    }
                    if (refit)
                    {
                        // the fence's own wall
                        ObjectId wid2 = RunRecords.ByHandle(db, r.Fence.WallHandle ?? "");
                        Curve wall2 = wid2.IsNull || wid2.IsErased ? null : tr.GetObject(wid2, OpenMode.ForRead) as Curve;
                        Polyline wplm = edge as Polyline;
                        // When the restand fails, the fence's place from before is kept and the
                        // run is still laid again below.
                        if (wall2 == null || wplm == null || !KerbOnWall.Restand(db, tr, wplm, r, wall2))
                            said.Add((rec.Name ?? "the fence") + "'s wall is gone: its place on the wall was kept");
                    }
                    // The first piece's id is passed to Build; it is null when the run has no
                    // pieces.
                    ObjectId pieceId = rec.Pieces.Count > 0 ? RunRecords.ByHandle(db, rec.Pieces[0].Handle) : ObjectId.Null;
                    KerbLaid chain;
                    ObjectId group = KerbRun.Build(db, tr, edge, r, rec.Id, pieceId, out chain);
                    // A run that cannot be built is named and counted out; the edge and rule
                    // changes made above are not written to the record.
                    if (group.IsNull) { said.Add((rec.Name ?? "the fence") + " could not be laid again"); continue; }
                    KerbRun.WriteRecord(db, tr, edge, r, rec.Id, group);
                    // LastLive holds the last built run's summary; with several fences the Say
                    // line shows only that one.
                    KerbRun.LastLive = KerbRun.LiveOf(r, chain);
                    done++;
                }
            });
            string word = done == 1 ? "the fence" : done + " fences";
            // With nothing done the collected reasons are said on their own; otherwise they follow
            // the redrawn count. Example: 2 done, 1 failure gives "2 fences redrawn: … · X could
            // not be laid again · one Ctrl+Z takes it back."
            string back = done == 0 ? (said.Count > 0 ? string.Join(" · ", said.ToArray()) : "nothing changed")
                : word + " redrawn: " + KerbRun.LastLive
                + (said.Count > 0 ? " · " + string.Join(" · ", said.ToArray()) : "")
                + " · one Ctrl+Z takes it back.";
            RunRecords.Say(ed, back);
            return back;
        }

        /// <summary>
        /// After a grip edit moves a finished fence's edge, same as KerbRun.Relay:
        /// each named run's record is read and the run relaid.
        /// </summary>
        public static void Relay(Document doc, IList<string> runIds)
        {
            if (doc == null || runIds == null) return;
            foreach (string id in runIds)
            {
                RunRecord rec;
                // Each record is read in its own short transaction that is committed before
                // KerbRun.Relay runs, so Relay is handed a record and not an open transaction.
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                { rec = RunRecords.Read(doc.Database, tr, id); tr.Commit(); }
                if (rec != null) KerbRun.Relay(doc, rec, null);
            }
        }

        /// <summary>
        /// The fence card's read of a pick: which finished runs the pick names —
        /// pieces OR edges, every run once — as fences, each with everything the
        /// card reads, and pick.Other when any pick is not a fence's. faces: the
        /// fence's own edge entity per fence, in pick order (the picked fence
        /// first) — the card highlights exactly those.
        /// </summary>
        public static PlacedFencePick ReadPick(Document doc, ObjectId[] picked, out List<ObjectId> faces)
        {
            var pick = new PlacedFencePick();
            faces = new List<ObjectId>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Database db = doc.Database;
            // lengths are read in millimetres, whatever the drawing's units
            double mmPerUnit = 1.0;
            // A failing or non-positive read falls back to 1, which treats drawing units as
            // millimetres.
            try { mmPerUnit = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db); } catch { mmPerUnit = 1.0; }
            if (!(mmPerUnit > 0)) mmPerUnit = 1.0;
            // The read lock and transaction cover the whole pick, and the transaction is committed
            // even though nothing is written.
            using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in picked)
                {
                    try
                    {
                        string runId = KerbRun.RunIdOf(tr.GetObject(id, OpenMode.ForRead));
                        RunRecord rec = runId.Length == 0 ? null : RunRecords.Read(db, tr, runId);
                        // Any pick that is not part of a kerb run marks the pick as mixed and adds
                        // no fence.
                        if (rec == null || rec.Kind != "kerb") { pick.Other = true; continue; }
                        KerbRule rule = KerbRule.Parse(rec.Extra);
                        if (!string.Equals(HardKind.RunSort(rule.ItemId, rule.PickedKey), "Fence", StringComparison.OrdinalIgnoreCase))
                        { pick.Other = true; continue; }
                        // The duplicate check comes after the fence checks, so a second piece of a
                        // run already read is dropped quietly and does not mark the pick as mixed.
                        if (!seen.Add(runId)) continue;
                        ObjectId eid = RunRecords.ByHandle(db, rec.EdgeHandle);
                        Curve edge = eid.IsNull || eid.IsErased ? null : tr.GetObject(eid, OpenMode.ForRead) as Curve;
                        var info = new PlacedFenceInfo
                        {
                            Handle = rec.EdgeHandle ?? "", RunId = runId,
                            ItemId = rule.ItemId, VariantKey = rule.PickedKey,
                            Name = rule.ItemName ?? "",
                            Way = rule.Way ?? "path", Vals = rule.Fence ?? StartOf(rule),
                            WallName = WallNameOf(db, tr, rule),
                            LengthMm = edge == null ? 0 : LinearPlacer.CurveLength(edge) * mmPerUnit,
                            Code = CodeOf(rule),
                        };
                        // the bill as stamped on the run's first piece
                        if (rec.Pieces.Count > 0)
                        {
                            ObjectId pieceId = RunRecords.ByHandle(db, rec.Pieces[0].Handle);
                            if (!pieceId.IsNull && !pieceId.IsErased)
                                info.Bill = KerbRun.BillOf(tr.GetObject(pieceId, OpenMode.ForRead))
                                            ?? new List<SiteBillLine>();
                        }
                        pick.Fences.Add(info);
                        // A fence whose edge is gone is still listed but adds nothing to faces, so
                        // faces can be shorter than pick.Fences.
                        if (edge != null) faces.Add(edge.ObjectId);
                    }
                    catch { pick.Other = true; }
                }
                tr.Commit();
            }
            return pick;
        }

        private static FenceRunVals StartOf(KerbRule rule)
        {
            try
            {
                string err;
                // err is not read; if the lookup throws, the catch below returns default values.
                var v = Db.VariantValsOf(rule.ItemId, rule.PickedKey, out err);
                return FenceTab.Start(FenceCard.Of(rule.PickedKey, v));
            }
            catch { return new FenceRunVals(); }
        }

        private static string CodeOf(KerbRule rule)
        {
            try
            {
                BlockDef def = Db.BlockJobFirst(rule.ItemId);
                return def == null ? "" : (LandscapeSuite.Core.VariantCode.Of(def, rule.PickedKey) ?? "");
            }
            catch { return ""; }
        }

    }
}
