using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Items drawn as lines (edgings, kerbs' faces, fences, LED strips): a run is the person's own
    /// curve, moved to the item's Runs layer, given the item's line style (its linetype, scale and
    /// colour) and stamped with the item's identity, so the count finds it and bills its length.
    /// </summary>
    public static class LinearPlacer
    {
        /// <summary>True while a draw or adopt gesture is in hand (not re-entrant).</summary>
        public static bool IsBusy { get; private set; }

        /// <summary>The curve's length in drawing units; 0 when it cannot be measured.</summary>
        public static double CurveLength(Curve c)
        {
            if (c == null) return 0;
            try { return Math.Abs(c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam)); }
            catch { return 0; }
        }

        /// <summary>The line style's linetype, loaded into the drawing when it is not there yet.</summary>
        public static void EnsureAppearance(Database db, CategorySymbol sym)
        {
            if (db == null || sym == null || string.IsNullOrEmpty(sym.LinearLinetype)) return;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                LayerState.EnsureLinetype(db, tr, sym.LinearLinetype);
                tr.Commit();
            }
        }

        /// <summary>
        /// Gets the drawing ready for runs on a layer: the layer exists and the identity's
        /// application is registered, before any run is stamped in the same transaction.
        /// </summary>
        public static void PrepareRuns(Database db, Transaction tr, string layer)
        {
            if (db == null || tr == null) return;
            if (!string.IsNullOrEmpty(layer)) LayerState.Ensure(db, tr, layer, 0);
            HatchPlacer.EnsureRegApp(db, tr);
        }

        /// <summary>
        /// Makes a curve a run of the item: on its layer (a refused move is listed in
        /// <paramref name="moves"/>), in the line style when one is given, and stamped with the
        /// item's identity and variant.
        /// </summary>
        public static void StampRun(Database db, Transaction tr, Curve run, BlockDef def, CategorySymbol sym,
            string layer, LayerMoveFailures moves)
        {
            if (db == null || tr == null || run == null || def == null) return;
            if (!run.IsWriteEnabled) run.UpgradeOpen();
            if (!string.IsNullOrEmpty(layer)) LayerState.Move(db, tr, run, layer, moves);
            if (sym != null) Style(db, tr, run, sym);
            HatchPlacer.EnsureRegApp(db, tr);
            run.XData = HatchPlacer.IdentityXData(def.Id, def.Name, def.PlacementSize, def.PlacementApp,
                def.PlacementPattern, def.PlacementFinish, -1, sym == null ? null : sym.Id, HatchPlacer.VariantIdOf(def), null);
        }

        /// <summary>The line style on one run: its linetype when the drawing has it, its scale, its colour.</summary>
        private static void Style(Database db, Transaction tr, Entity run, CategorySymbol sym)
        {
            if (!string.IsNullOrEmpty(sym.LinearLinetype)
                && !LayerState.EnsureLinetype(db, tr, sym.LinearLinetype).IsNull)
                run.Linetype = sym.LinearLinetype;
            run.LinetypeScale = sym.LinearLtScale > 0 ? sym.LinearLtScale : 1.0;
            var color = HatchImporter.SpecToColor(sym.LinearColor);
            if (color != null) run.Color = color;
        }

        /// <summary>
        /// Gives every placed run of the item in the drawing in front the (new) line style.
        /// Returns how many runs were restyled.
        /// </summary>
        public static int RestyleRuns(string itemId, CategorySymbol sym)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || sym == null || string.IsNullOrEmpty(itemId)) return 0;
            int n = 0;
            CommandBridge.RunInDocument((d, tr) =>
            {
                var db = d.Database;
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId bid in bt)
                {
                    var btr = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                    // Runs stand in model space and on layouts, not inside block definitions.
                    if (!btr.IsLayout) continue;
                    foreach (ObjectId id in btr)
                    {
                        var c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                        if (c == null || c.IsErased) continue;
                        string code, name;
                        if (!CountEngine.PlantIdentity(c, out code, out name)
                            || !string.Equals(code, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                        c.UpgradeOpen();
                        Style(db, tr, c, sym);
                        n++;
                    }
                }
            });
            return n;
        }

        /// <summary>
        /// One line drawn by the person, point by point as PLINE asks (Close closes it), appended
        /// to the current space. True when the gesture is over: Esc, or Enter before a line was
        /// begun; false when a line was finished with Enter and another may follow.
        /// </summary>
        public static Task<bool> DrawPline(Editor ed)
        {
            var pts = new List<Point3d>();
            bool closed = false, over = false;
            var first = ed.GetPoint(new PromptPointOptions("\nSpecify start point: ") { AllowNone = true });
            if (first.Status != PromptStatus.OK) return Task.FromResult(true);
            pts.Add(first.Value);
            while (true)
            {
                var po = new PromptPointOptions(pts.Count < 3 ? "\nSpecify next point: " : "\nSpecify next point [Close]: ")
                { AllowNone = true, UseBasePoint = true, BasePoint = pts[pts.Count - 1] };
                if (pts.Count >= 3) po.Keywords.Add("Close");
                var pr = ed.GetPoint(po);
                if (pr.Status == PromptStatus.OK) { pts.Add(pr.Value); continue; }
                if (pr.Status == PromptStatus.Keyword) { closed = true; break; }
                // Enter ends this line; Esc ends it and the gesture, keeping what was drawn as PLINE does.
                over = pr.Status != PromptStatus.None;
                break;
            }
            if (pts.Count < 2) return Task.FromResult(true);
            var db = ed.Document.Database;
            var ucs = ed.CurrentUserCoordinateSystem;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                for (int i = 0; i < pts.Count; i++)
                {
                    var w = pts[i].TransformBy(ucs);
                    pl.AddVertexAt(i, new Point2d(w.X, w.Y), 0, 0, 0);
                }
                pl.Closed = closed;
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                space.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();
            }
            return Task.FromResult(over);
        }

        /// <summary>
        /// Draw runs of the item until the person draws no line: each line is one run, laid with
        /// its own undo group. onDone gets the runs made and their length in the job's unit.
        /// </summary>
        public static void DrawLoop(BlockDef def, CategorySymbol sym, string layer, Action<int, double> onDone = null)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || def == null || IsBusy) { if (onDone != null) onDone(0, 0); return; }
            Application.DocumentManager.ExecuteInCommandContextAsync(async o =>
            {
                IsBusy = true;
                var ed = doc.Editor; var db = doc.Database;
                int made = 0; double len = 0;
                try
                {
                    try { EnsureAppearance(db, sym); } catch { }
                    ed.WriteMessage("\n" + Brand.LinePrefix + " " + def.Name + " — draw its runs (Enter ends a run); Esc when you're done.\n");
                    while (true)
                    {
                        bool ug = await UndoGroup.Open(ed);
                        try
                        {
                            var newIds = new List<ObjectId>();
                            ObjectEventHandler onAppend = (s, e) =>
                            {
                                try { if (e.DBObject is Curve) newIds.Add(e.DBObject.ObjectId); }
                                catch { }
                            };
                            db.ObjectAppended += onAppend;
                            bool over;
                            try { over = await DrawPline(ed); }
                            finally { db.ObjectAppended -= onAppend; }
                            newIds.RemoveAll(id => id.IsNull || id.IsErased);
                            if (newIds.Count == 0) break;
                            int got = 0; double lenU = 0;
                            var moves = new LayerMoveFailures();
                            CommandBridge.RunInDocument((d, tr) =>
                            {
                                PrepareRuns(d.Database, tr, layer);
                                foreach (var id in newIds)
                                {
                                    var c = tr.GetObject(id, OpenMode.ForWrite) as Curve;
                                    if (c == null || c.IsErased) continue;
                                    StampRun(d.Database, tr, c, def, sym, layer, moves);
                                    lenU += CurveLength(c); got++;
                                }
                            });
                            made += got; len += lenU * CountEngine.JobPerUnitOf(db);
                            if (got > 0)
                                ed.WriteMessage("\n" + Brand.LinePrefix + " + " + def.Name + " · total "
                                    + BillUnits.Said(BillUnits.Len(len), "0.##", BillUnits.LenWord()) + "\n");
                            if (moves.Any) ed.WriteMessage("\n" + Brand.LinePrefix + " " + moves.Sentence("run", "runs") + "\n");
                            if (over) break;
                        }
                        finally { await UndoGroup.Close(ed, ug); }
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("LinearPlacer.DrawLoop", ex);
                    ed.WriteMessage("\n" + Brand.LinePrefix + " the run stopped: " + ex.Message + "\n");
                }
                finally { IsBusy = false; }
                try { if (onDone != null) onDone(made, len); } catch { }
            }, null);
        }

        /// <summary>
        /// The lines the person selects (or has selected) become runs of the item, in one act.
        /// onDone gets the runs adopted and their length in the job's unit.
        /// </summary>
        public static void AdoptSelected(BlockDef def, CategorySymbol sym, string layer, Action<int, double> onDone = null)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || def == null || IsBusy) { if (onDone != null) onDone(0, 0); return; }
            int made = 0; double len = 0;
            IsBusy = true;
            try
            {
                var ed = doc.Editor; var db = doc.Database;
                ObjectId[] ids = null;
                var implied = ed.SelectImplied();
                if (implied.Status == PromptStatus.OK && implied.Value != null && implied.Value.Count > 0)
                    ids = implied.Value.GetObjectIds();
                else
                {
                    var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE,LINE,ARC,CIRCLE,SPLINE,ELLIPSE") });
                    var sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n" + Brand.LinePrefix + " Select the lines to adopt as " + def.Name + ": " }, filter);
                    if (sel.Status == PromptStatus.OK && sel.Value != null) ids = sel.Value.GetObjectIds();
                }
                if (ids == null || ids.Length == 0) return;
                try { EnsureAppearance(db, sym); } catch { }
                var moves = new LayerMoveFailures();
                double lenU = 0;
                CommandBridge.RunInDocument((d, tr) =>
                {
                    PrepareRuns(d.Database, tr, layer);
                    foreach (var id in ids)
                    {
                        if (id.IsNull || id.IsErased || id.Database != d.Database) continue;
                        var c = tr.GetObject(id, OpenMode.ForWrite) as Curve;
                        if (c == null) continue;
                        StampRun(d.Database, tr, c, def, sym, layer, moves);
                        lenU += CurveLength(c); made++;
                    }
                });
                len = lenU * CountEngine.JobPerUnitOf(db);
                if (moves.Any) ed.WriteMessage("\n" + Brand.LinePrefix + " " + moves.Sentence("run", "runs") + "\n");
            }
            catch (Exception ex) { Fault.Note("LinearPlacer.AdoptSelected", ex); }
            finally
            {
                IsBusy = false;
                try { if (onDone != null) onDone(made, len); } catch { }
            }
        }
    }
}
