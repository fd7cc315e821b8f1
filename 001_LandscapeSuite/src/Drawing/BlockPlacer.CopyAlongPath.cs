using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Placement commands: copying a block along a path and filling an area.
    /// </summary>
    public static partial class BlockPlacer
    {
        /// <summary>Copy a placed suite block along a drawn path (LINE / LWPOLYLINE / ARC):
        /// distances measured from where the block sits on the path. Run repeatedly for more blocks/paths;
        /// ESC ends. Rows are spaced with the floating spacing panel. Returns total copies.</summary>
        public static int CopyBlocksAlongPath()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Application.ShowAlertDialog("Open a drawing first."); return 0; }
            Editor ed = doc.Editor;
            int total = 0;

            try
            {
                using (doc.LockDocument())
                {
                    Database db = doc.Database;
                    // paths and blocks are drawn in the drawing's own unit — confirm it
                    // instead of guessing a default.
                    string unitOverride = DrawingUnits(db, ed);
                    if (unitOverride == null)
                    {
                        ed.WriteMessage("\n" + Brand.LinePrefix + " Copy along path needs to know what the drawing is drawn in — cancelled.\n");
                        return 0;
                    }
                    double mPerU = MetersPer(unitOverride);
                    ed.WriteMessage("\n" + Brand.LinePrefix + " COPY ALONG PATH — pick a block (the first in the chain), then the guide path. Esc to finish.\n");

                    // Each pass handles one block and one path. Esc at either prompt ends the
                    // loop, while failures skip only the current pass.
                    while (true)
                    {
                        // keep keyboard focus on the drawing view
                        try { Utils.SetFocusToDwgView(); } catch { }
                        // pick the source block
                        var pe = new PromptEntityOptions("\n" + Brand.LinePrefix + " Pick the BLOCK to copy (first in the chain)  [Esc = finish]: ");
                        pe.SetRejectMessage("\nPick a block/plant already placed."); pe.AddAllowedClass(typeof(BlockReference), false);
                        var r = ed.GetEntity(pe);
                        if (r.Status != PromptStatus.OK) break;
                        ObjectId srcId = r.ObjectId;

                        // a copy along a path must carry a record id: the schedule
                        // and BOQ resolve copies through it, so an unregistered
                        // block's copies would count as zero. Refuse up front and say so.
                        bool regId = false; string regName = null;
                        Point3d srcPos;
                        double edge;
                        using (var tr0 = db.TransactionManager.StartTransaction())
                        {
                            var srcRef = tr0.GetObject(srcId, OpenMode.ForRead) as BlockReference;
                            if (srcRef == null) { tr0.Commit(); continue; }
                            // A block counts as registered only when its id can be read and is
                            // non-empty; an empty id is treated the same as none.
                            regId = HatchPlacer.TryReadBlockId(srcRef, out string sid) && !string.IsNullOrEmpty(sid);
                            if (!regId) { try { regName = srcRef.Name; } catch { regName = "that block"; } }
                            srcPos = srcRef.Position;
                            // half the larger side of the source symbol's extents
                            edge = 0; try { if (!SafeExtents.TryGet(srcRef, out Extents3d se)) throw new InvalidOperationException("the symbol's extents could not be read"); edge = Math.Max(se.MaxPoint.X - se.MinPoint.X, se.MaxPoint.Y - se.MinPoint.Y) / 2.0; } catch { }
                            tr0.Commit();
                        }
                        if (!regId) { ed.WriteMessage("\n" + Brand.LinePrefix + " " + (regName ?? "that block") + " was not placed by the suite, so its copies would count as nothing — not in the schedule, not in the BOQ. Pick a suite item, or register this one first: 📦 Library tab → ＋ Register → \"From block in drawing\". Skipped.\n"); continue; }
                        // The guide is offset through the block's position, so the
                        // rows are measured from where the block sits.
                        if (edge <= 0) edge = 0.5;            // nothing to measure (empty block): half a unit and carry on
                        double defSpacing = edge * 2.0;       // default spacing: the symbol's full width

                        try { Utils.SetFocusToDwgView(); } catch { }
                        var pg = new PromptEntityOptions("\n" + Brand.LinePrefix + " Select the guide PATH (line / polyline / arc)  [Esc = finish]: ");
                        pg.SetRejectMessage("\nPick a line, polyline or arc."); pg.AddAllowedClass(typeof(Curve), false);
                        var rg = ed.GetEntity(pg);
                        if (rg.Status != PromptStatus.OK) break;
                        Curve crvSrc = null;
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            if (tr.GetObject(rg.ObjectId, OpenMode.ForRead) is Curve c)
                                try { crvSrc = ((DBObject)c).Clone() as Curve; } catch { }
                            tr.Commit();
                        }
                        if (crvSrc == null) { ed.WriteMessage("\nCan't use that path — skipped.\n"); continue; }

                        try
                        {
                            // bring the path through the block: the chain then runs
                            // along the line wherever the block was picked.
                            crvSrc = OffsetThroughPoint(crvSrc, srcPos, out string whyOff);
                            if (whyOff != null) ed.WriteMessage("\n" + Brand.LinePrefix + " " + whyOff + ".\n");
                            // where the block sits ALONG the run — the row starts there,
                            // not at the path's beginning.
                            double anchor = 0; bool anOk = false; string anWhy = null;
                            try
                            {
                                Point3d foot = crvSrc.GetClosestPointTo(srcPos, false);
                                // Distance is measured along the offset curve, not the original,
                                // so the anchor matches the curve that RunLiveArray walks. If
                                // GetDistAtPoint throws, the fallback goes through the curve
                                // parameter instead.
                                try { anchor = crvSrc.GetDistAtPoint(foot); anOk = true; }
                                catch
                                {
                                    try
                                    {
                                        anchor = crvSrc.GetDistanceAtParameter(crvSrc.GetParameterAtPoint(foot));
                                        anOk = true;
                                    }
                                    catch (System.Exception ex) { anWhy = ex.Message; }
                                }
                            }
                            catch (System.Exception ex) { anWhy = ex.Message; }
                            // If the projection fails, anchor stays 0, so the row is measured from
                            // the path's start point instead of from the block.
                            if (!anOk) { LandscapeSuite.Core.Fault.Note("BlockPlacer.CopyAlongPath/anchor", new InvalidOperationException("anchor projection failed: " + (anWhy ?? "?"))); ed.WriteMessage("\n" + Brand.LinePrefix + " could not work out where the block sits on that path (" + (anWhy ?? "?") + ") — the row starts at the path's beginning.\n"); }
                            _liveTitle = "Copy Along a Path";
                            // Both flags are true: the guide is drawn, and the anchor position is
                            // skipped because the source block already occupies it. This is why
                            // pts never includes the original.
                            RunLiveArray(doc, ed, crvSrc, anchor, edge, defSpacing, mPerU, true, true, out var pts, out double actualM, out string copyNote);
                            if (pts.Count == 0) continue;

                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                // The current space is opened for write even if it is on a locked
                                // layer (forceOpenOnLockedLayer). Copies go wherever the user is
                                // working, whether model or paper space.
                                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false, true);
                                // The source is re-opened in a new transaction because the earlier
                                // one is closed; if it was erased meanwhile, nothing is placed for
                                // this pass.
                                var src = tr.GetObject(srcId, OpenMode.ForRead) as BlockReference;
                                if (src == null) { tr.Commit(); continue; }
                                foreach (Point3d pt in pts)
                                {
                                    var copy = src.Clone() as BlockReference;
                                    if (copy == null) continue;
                                    copy.Position = pt;
                                    space.AppendEntity(copy); tr.AddNewlyCreatedDBObject(copy, true);
                                    // a block's attributes are separate objects and are not
                                    // part of Clone() — copy each and move it with the block.
                                    try
                                    {
                                        // The displacement is taken from the source block's
                                        // position to each target point. Because it is applied to
                                        // attribute clones that keep their source positions, each
                                        // attribute ends up at the same offset from its copy that
                                        // it had from the source.
                                        var move = Matrix3d.Displacement(src.Position.GetVectorTo(pt));
                                        foreach (ObjectId aid in src.AttributeCollection)
                                        {
                                            if (!(tr.GetObject(aid, OpenMode.ForRead) is AttributeReference aSrc) || aSrc.IsErased) continue;
                                            var aCopy = aSrc.Clone() as AttributeReference; if (aCopy == null) continue;
                                            aCopy.TransformBy(move);
                                            // AppendAttribute must come before
                                            // AddNewlyCreatedDBObject, as with the block itself:
                                            // the attribute needs an owner before the transaction
                                            // adopts it.
                                            copy.AttributeCollection.AppendAttribute(aCopy);
                                            tr.AddNewlyCreatedDBObject(aCopy, true);
                                        }
                                    }
                                    catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("CopyAlongPath — attributes", ex); }
                                    total++;
                                }
                                tr.Commit();
                            }
                            ed.UpdateScreen();
                            ed.WriteMessage("\n" + Brand.LinePrefix + " + {0} copy(ies) ({1}).\n", pts.Count, copyNote ?? "spacing " + actualM.ToString("0.##") + " m");
                        }
                        finally { try { crvSrc.Dispose(); } catch { } }
                    }
                }
            }
            catch (System.Exception ex) { ed.WriteMessage("\n" + Brand.LinePrefix + " Copy along path failed: {0}\n", ex.Message); }
            // The total counts copies from every pass, including passes committed before a later
            // exception.
            if (total > 0) ed.WriteMessage("\n" + Brand.LinePrefix + " {0} copy(ies) placed along path.\n", total);
            return total;
        }

        /// <summary>Live placement of a row along the guide: the ghost follows the cursor, spacing is set in
        /// the floating spacing panel, and a click (or the Full keyword) returns the points to place.</summary>
        private static void RunLiveArray(Document doc, Editor ed, Curve guide, double anchorDist, double ghostR, double defSpacing, double mPerU, bool drawGuide, bool skipAnchor, out List<Point3d> pts, out double spacingMeters)
            => RunLiveArray(doc, ed, guide, anchorDist, ghostR, defSpacing, mPerU, drawGuide, skipAnchor, out pts, out spacingMeters, out _);

        /// <param name="note">OUT text describing the spacing used ("even: …" or "exact …"); null when nothing was set.</param>
        private static void RunLiveArray(Document doc, Editor ed, Curve guide, double anchorDist, double ghostR, double defSpacing, double mPerU, bool drawGuide, bool skipAnchor, out List<Point3d> pts, out double spacingMeters, out string note)
        {
            note = null;
            pts = new List<Point3d>();
            // Before the session runs, the reported spacing is the default converted to metres.
            // When the unit factor is not positive it is treated as 1, so drawing units are shown
            // as if they were metres.
            spacingMeters = defSpacing * (mPerU > 0 ? mPerU : 1.0);
            PathPlaceSession sess = null;
            PointMonitorEventHandler monitor = null;
            LandscapeSuite.UI.SpacingToolWindow panel = null;
            // DYNMODE off for the duration: the inline dynamic-input box competes with the panel for typed digits.
            object dynModeOld = null;
            // The old value is captured before DYNMODE is turned off. When reading it fails,
            // DYNMODE is neither changed nor restored.
            try { dynModeOld = Application.GetSystemVariable("DYNMODE"); } catch { }
            try
            {
                if (dynModeOld != null) try { Application.SetSystemVariable("DYNMODE", 0); } catch { }
                bool evenNow = LandscapeSuite.UI.SpacingToolWindow.EvenSetting;
                sess = new PathPlaceSession(guide, anchorDist, defSpacing, ghostR, drawGuide, mPerU, skipAnchor, ed, evenNow);
                var s = sess;
                monitor = (o, e) => { try { s.UpdateCursor(e.Context.ComputedPoint); } catch { } };
                ed.PointMonitor += monitor;

                // the floating spacing panel for this array
                try
                {
                    panel = new LandscapeSuite.UI.SpacingToolWindow(
                        sess.SpacingMeters,
                        onChanged: m => s.SetSpacingMeters(m));
                    panel.TitleWay = _liveTitle ?? "Along a Path";
                    panel.EnableEven(evenNow,
                        onEven: b => s.SetEven(b),
                        onCount: d => s.NudgeCount(d));
                    panel.Show();
                    var pnl = panel;
                    sess.Readout = (txt, warn) => { try { pnl.SetReadout(txt, warn); } catch { } };
                    sess.PushReadout();     // explain starting/incomplete/end state immediately
                }
                catch { }

                try { Utils.SetFocusToDwgView(); } catch { }
                // click places the row; the "Full" keyword fills the whole path
                var ppo = new PromptPointOptions("");
                ppo.SetMessageAndKeywords("\n" + Brand.LinePrefix + " Move to fit + click to PLACE the row, or [Full] path (spacing in the panel · Esc cancels): ", "Full");
                PromptPointResult p = ed.GetPoint(ppo);
                // The monitor and panel are removed right after the prompt so that no cursor
                // update reaches the session while points are read. The finally block repeats this
                // only for the error path, since both are nulled here.
                ed.PointMonitor -= monitor;
                monitor = null;
                if (panel != null)
                {
                    try { panel.Close(); } catch { }
                    panel = null;
                }
                // Only the exact keyword "Full" fills the path. A cancel or any other status
                // leaves pts empty, so the caller places nothing.
                bool full = p.Status == PromptStatus.Keyword && p.StringResult == "Full";
                if (full) sess.FillFull();          // Full: fill the path, then finish
                if (p.Status == PromptStatus.OK || full)
                    pts = new List<Point3d>(sess.Points);   // whatever is placed is what gets committed
                // This is the spacing actually achieved; in even mode it can differ from the
                // target set in the panel, and the note reports both.
                spacingMeters = sess.ActualSpacingMeters;       // the achieved row spacing
                note = sess.Even ? "even: " + sess.ActualSpacingMeters.ToString("0.##") + " m, target " + sess.SpacingMeters.ToString("0.##") + " m" : "exact " + sess.SpacingMeters.ToString("0.##") + " m";
                sess.ClearGhost();
            }
            finally
            {
                if (monitor != null) try { ed.PointMonitor -= monitor; } catch { }
                if (panel != null) try { panel.Close(); } catch { }
                if (sess != null) try { sess.ClearGhost(); } catch { }
                // restore DYNMODE
                if (dynModeOld != null) try { Application.SetSystemVariable("DYNMODE", dynModeOld); } catch { }
            }
        }

        /// <summary>Return a copy of <paramref name="guide"/> offset so the picked point sits on it.
        /// Picks the signed offset that tracks the pick best; falls back to a plain shift of the
        /// whole guide if the curve type can't be offset. Returns the original when no shift is needed.</summary>
        private static Curve OffsetThroughPoint(Curve guide, Point3d pt)
            => OffsetThroughPoint(guide, pt, out _);

        /// <summary>Offset-run variant that REPORTS when the path could not be
        /// brought onto the point — the caller warns, because the row then
        /// follows the path as drawn.</summary>
        private static Curve OffsetThroughPoint(Curve guide, Point3d pt, out string why)
        {
            why = null;
            try
            {
                Point3d near0 = guide.GetClosestPointTo(pt, false);
                double d0 = pt.DistanceTo(near0);
                // Accepting only a near-exact hit (1e-9 drawing units) means a block sitting on
                // the drawn path keeps the guide unchanged, and the same instance is returned, so
                // the caller's later Dispose still releases exactly one curve.
                if (d0 < 1e-9) return guide;  // already on the guide — no offset
                Curve best = null; double bestErr = double.MaxValue;
                // Both signs are tried because which side a positive offset goes to depends on the
                // curve's direction, so the pick's side cannot be known in advance.
                foreach (double dist in new[] { d0, -d0 })
                {
                    DBObjectCollection cs = null;
                    try { cs = guide.GetOffsetCurves(dist); } catch { }
                    if (cs == null) continue;
                    foreach (DBObject o in cs)
                    {
                        if (!(o is Curve c)) { try { o.Dispose(); } catch { } continue; }
                        double err = double.MaxValue;
                        try { err = pt.DistanceTo(c.GetClosestPointTo(pt, false)); } catch { }
                        if (err < bestErr)
                        {
                            // Only the closest candidate survives; every other curve returned by
                            // GetOffsetCurves is disposed here, because those curves are not
                            // database-resident and would otherwise leak.
                            if (best != null) try { best.Dispose(); } catch { }
                            best = c; bestErr = err;
                        }
                        else { try { c.Dispose(); } catch { } }
                    }
                }
                // An offset is accepted only if it passes within a quarter of the original
                // distance of the pick (plus 1e-6). For example, with the block 2.0 units off the
                // path, the best candidate must land within 0.5 units, or the whole-curve shift
                // below is used instead.
                if (best != null && bestErr < d0 * 0.25 + 1e-6) { try { guide.Dispose(); } catch { } return best; }
                if (best != null) try { best.Dispose(); } catch { }
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("BlockPlacer.OffsetThroughPoint/offset", ex); }
            // fallback: shift the entire guide so its nearest point coincides with the pick
            try
            {
                Point3d near = guide.GetClosestPointTo(pt, false);
                // The shift moves the curve rigidly by the vector from its nearest point to the
                // pick. This keeps the path's shape, unlike an offset, so arcs keep their radius
                // rather than being made concentric.
                guide.TransformBy(Matrix3d.Displacement(pt - near));
                // verify — report when the shifted path still misses the pick
                Point3d chk = guide.GetClosestPointTo(pt, false);
                double err = pt.DistanceTo(chk);
                // Tolerance 1e-6 drawing units. When the nearest point moves after the shift, the
                // miss is reported and the row still uses the shifted path.
                if (err > 1e-6) why = "the path could not be brought onto the block (off by " + err.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " units) — the row follows the path as drawn";
            }
            catch (System.Exception ex
            ) { LandscapeSuite.Core.Fault.Note("BlockPlacer.OffsetThroughPoint/shift", ex);
                why = "the path could not be brought onto the block (" + ex.Message + ") — the row follows the path as drawn";
            }
            return guide;
        }


        /// <summary>Places copies of a library block inside a closed area.
        /// Units via <paramref name="unitOverride"/>. Returns count placed.</summary>
        public static int FillArea(BlockDef def, string insertLayer, string unitOverride,
            double spreadMeters, string displayName)
            => FillArea(def, insertLayer, unitOverride, spreadMeters, displayName, 0, null);
    }
}
