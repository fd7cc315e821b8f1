/*
 * Places light fittings as block references and keeps a beam wedge (a cone polyline) baked inside
 * each fitting's block definition. PlaceLoop prepares the definition and layers in one locked
 * transaction, then loops over picked points; each insert gets its own transaction, with optional
 * aiming through AimJig. RetrofitBeams later sweeps model space for one article id, rebakes or
 * strips the wedge in the matching definitions, and redraws the glow offsets around loose curves.
 * Both paths pass through BakeBeamIntoDefinition, which builds the shape with Wedge. Drawing units
 * come from a millimetres-per-unit factor, so throw distances are given in millimetres.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;

namespace LandscapeSuite.Drawing
{
    public static class LightPlacer
    {
        /// <summary>
        /// Set at the start of every PlaceLoop call, even when no drawing is open.
        /// </summary>
        public static double LastThrow { get; private set; }

        /// <summary>
        /// Returns how many references were committed. A failure partway still returns the count
        /// placed so far, because each insert commits on its own.
        /// </summary>
        public static int PlaceLoop(Data.BlockDef def, string insertLayer, string displayName,
            double beamDeg, double throwDist, bool askAim, string beamLayer)
        {
            // The beam lands on its own shared layer, created on demand. An empty name falls back to the built-in cone layer
            if (string.IsNullOrEmpty(beamLayer)) beamLayer = BeamLayers.Prefix;
            LastThrow = throwDist;
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { AcadApp.ShowAlertDialog("Open a drawing first."); return 0; }
            var ed = doc.Editor;
            string what = displayName ?? def.Name;
            int placed = 0;
            try
            {
            // Moves focus to the drawing view so the point prompts go there; a failure is ignored.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            // A false answer about the insert layer stops the command before anything is created.
            if (!BlockPlacer.SayLayerState(ed, doc.Database, insertLayer)) return 0;
            // One lock around the whole definition work; the layers are created before the loop runs
            ObjectId btrId;
            ObjectId blId = ObjectId.Null, cvId = ObjectId.Null;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                bool created;
                // Null comes back when the source file is missing. The transaction is still
                // committed before returning 0, so work already done in it is kept.
                btrId = BlockPlacer.EnsureBlockDef(doc.Database, tr, def, (string)null, out created);
                if (btrId.IsNull) { tr.Commit(); ed.WriteMessage("\n" + Brand.LinePrefix + " Source file not found: {0}\n", def.SourceRelPath); return 0; }
                blId = LayerState.Ensure(doc.Database, tr, insertLayer, 0);
                if (beamDeg > 0 && throwDist > 0)
                {
                    cvId = LayerState.Ensure(doc.Database, tr, beamLayer, 8);
                    // Both the beam angle and the throw must be positive to draw a wedge;
                    // otherwise no beam layer is made.
                    BakeBeamIntoDefinition(tr, btrId, cvId, beamDeg, throwDist);
                }
                // A freshly created definition without a beam still gets its cone stamp written
                else if (created) BakeBeamIntoDefinition(tr, btrId, ObjectId.Null, 0, 0);
                tr.Commit();
            }
            ed.WriteMessage("\n" + Brand.LinePrefix + " Placing {0}. Pick a point, then turn to aim (Enter = 0\u00b0). Esc to finish.\n", what);
            if (beamDeg > 0 && throwDist > 0) ed.WriteMessage(Brand.LinePrefix +
                " beam {0:0.#}\u00b0 drawn at {1} throw on layer {2} — freeze that layer to hide this category's cones and nothing else.\n",
                beamDeg, LandscapeSuite.Core.Types.MadeUnits.Words(throwDist), beamLayer);
            // A seeded point lets the loop run exactly once: the first pass uses the seed and the
            // next pass breaks at the top.
            bool seeded = DropSeed.TakePoint(out var seedPt);
            bool consumedSeed = false;
            var ask = new FarPointAsk(doc);
            while (true)
            {
                // Stops after the single seeded placement.
                if (seeded && consumedSeed) break;
                Point3d at;
                if (!seeded)
                {
                    var ppo = new PromptPointOptions("\nPlacement point (Esc to finish): ");
                    ppo.AllowNone = false;
                    var pr2 = ed.GetPoint(ppo);
                    if (pr2.Status != PromptStatus.OK) break;
                    at = pr2.Value;
                }
                else { at = seedPt; consumedSeed = true; }
                var ucs = ed.CurrentUserCoordinateSystem;
                // Picked points are in UCS and are moved to WCS. The seed point skips both the
                // transform and the FarPointAsk check.
                var atWcs = seeded ? at : at.TransformBy(ucs); // the seeded point is already WCS
                if (!seeded && !ask.Accept(atWcs)) continue; // refused point; re-pick
                var xWcs = Vector3d.XAxis.TransformBy(ucs);
                // The default rotation is the angle of the UCS X axis in world coordinates, so
                // fittings line up with the current UCS. A UCS turned 90° about Z gives xWcs =
                // (0,1,0) and seedRot = π/2.
                double seedRot = Math.Atan2(xWcs.Y, xWcs.X), rot = 0;
                bool aborted = false;
                if (askAim)
                {
                    using (doc.LockDocument())
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // The preview reference is added to the drawing inside the transaction so
                        // the jig can turn a real entity. Aborting the transaction removes it.
                        var peek = new BlockReference(atWcs, btrId) { Rotation = seedRot };
                        if (!blId.IsNull) peek.LayerId = blId;
                        var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                        ms.AppendEntity(peek); tr.AddNewlyCreatedDBObject(peek, true);
                        var jig = new AimJig(peek, atWcs, BlockPlacer.UcsBase(ed, atWcs), what, seedRot);
                        var pr = ed.Drag(jig);
                        // Esc during aiming rolls back this fitting and ends the whole placement
                        // loop.
                        if (pr.Status == PromptStatus.Cancel) { aborted = true; tr.Abort(); }
                        else
                        {
                            // Any other non-cancel result keeps the reference: OK uses the aimed
                            // angle, anything else keeps the UCS-aligned default.
                            rot = pr.Status == PromptStatus.OK ? jig.Rotation : seedRot;
                            peek.Rotation = rot;
                            BlockPlacer.FillAttributes(tr, (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead), peek, def, null);
                            HatchPlacer.EnsureRegApp(doc.Database, tr);
                            // The identity xdata marks the reference as this article.
                            // RetrofitBeams later finds it again through
                            // HatchPlacer.ReadVariantId.
                            peek.XData = HatchPlacer.IdentityXData(def.Id, what, def.PlacementSize, def.PlacementApp, def.PlacementPattern, def.PlacementFinish, -1, def.SymbolId, HatchPlacer.VariantIdOf(def), null);
                            tr.Commit(); placed++;
                            try { ed.UpdateScreen(); } catch { }
                        }
                    }
                    if (aborted) break;
                    // The aim branch has already committed, so the plain insert below is skipped.
                    continue;
                }
                // Without aiming, the fitting keeps the UCS-aligned rotation.
                rot = seedRot;
                //insert + attributes + xdata in one transaction
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                    var br = new BlockReference(atWcs, btrId) { Rotation = rot };
                    if (!blId.IsNull) br.LayerId = blId;
                    ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
                    BlockPlacer.FillAttributes(tr, btr, br, def, null);
                    HatchPlacer.EnsureRegApp(doc.Database, tr);
                    br.XData = HatchPlacer.IdentityXData(def.Id, what, def.PlacementSize, def.PlacementApp, def.PlacementPattern, def.PlacementFinish, -1, def.SymbolId, HatchPlacer.VariantIdOf(def), null);
                    tr.Commit(); placed++;
                }
                try { ed.UpdateScreen(); } catch { }
            }
            }
            catch (System.Exception ex)
            {
                // The exception is logged and shown. It is not rethrown, so the caller still gets
                // the count.
                LandscapeSuite.Core.Fault.Note("LightPlacer.PlaceLoop", ex);
                try { ed.WriteMessage("\n" + Brand.LinePrefix + " placing failed — " + ex.Message + "\n"); } catch { }
            }
            return placed;
        }

        /// <summary>Retroactive flip of the beam bake on the placed fittings of one article — our blocks only; foreign symbols are never touched. beamDeg &gt; 0 and throwDist &gt; 0 = redraw the wedge on the given layer; otherwise the wedge is erased.</summary>
        public static int RetrofitBeams(string variantId, double beamDeg, double throwDist, string beamLayer, LandscapeSuite.Core.BeamUndo.Snap undoAnchor = null)
        {
            // An empty article id matches nothing, so the drawing is not opened for changes.
            if (string.IsNullOrEmpty(variantId)) return 0;
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            if (string.IsNullOrEmpty(beamLayer)) beamLayer = BeamLayers.Prefix;
            int touched = 0;
            bool revived = false; // a layer this article's beams were hidden on, now shown again so the answer is visible
            // One lock around the whole sweep. Collect the definitions of our blocks that carry this article id
            try
            {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Only model space is swept, whatever space is current.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                // A set, so a definition shared by many references is rebaked once. touched still
                // counts every reference.
                var es = new System.Collections.Generic.HashSet<ObjectId>();
                // Loose curves carrying this article id get glow offsets; the glows drawn earlier are erased and redrawn
                var glows = new System.Collections.Generic.List<Curve>();
                var glowIds = new System.Collections.Generic.List<ObjectId>();
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null || ent.IsErased) continue;
                    var br = ent as BlockReference;
                    if (br != null)
                    {
                        // References of other articles are skipped before their definition is
                        // opened.
                        if (!string.Equals(HatchPlacer.ReadVariantId(br), variantId, StringComparison.Ordinal)) continue;
                        var id2 = br.BlockTableRecord;
                        var btr = tr.GetObject(id2, OpenMode.ForRead) as BlockTableRecord;
                        // Only definitions that PresNames.IsOurs accepts are rebaked; other
                        // symbols with the same article id are left alone.
                        if (btr == null || !PresNames.IsOurs(btr.Name, btr.Comments)) continue;
                        es.Add(id2); touched++;
                    }
                    else
                    {
                        var crv = ent as Curve;
                        if (crv == null) continue;
                        // an existing glow of this article
                        if (string.Equals(GlowIdOf(crv), variantId, StringComparison.Ordinal)) { glowIds.Add(id); continue; }
                        // Curves on a beam layer are skipped, so glow output is not offset again.
                        if (BeamLayers.IsBeamLayer(crv.Layer)) continue;
                        if (!string.Equals(HatchPlacer.ReadVariantId(crv), variantId, StringComparison.Ordinal)) continue;
                        // Such a curve is a glow source; it counts toward touched like a fitting.
                        glows.Add(crv); touched++;
                    }
                }
                // Even with nothing to change, the undo snapshot is appended and committed.
                if (es.Count == 0 && glows.Count == 0 && glowIds.Count == 0) { LandscapeSuite.Core.BeamUndoAcad.Append(tr, doc.Database, undoAnchor); tr.Commit(); return 0; } // an empty save still arms the undo
                // The layer is created even when the beam is being stripped, because the
                // definitions are rebaked with this id.
                var bl = LayerState.Ensure(doc.Database, tr, beamLayer, 8);
                // A hidden beam layer is shown again so the redrawn cones are visible
                if (beamDeg > 0 && throwDist > 0 && !bl.IsNull)
                {
                    try
                    {
                        var bld = tr.GetObject(bl, OpenMode.ForRead) as LayerTableRecord;
                        if (bld != null && (bld.IsFrozen || bld.IsOff))
                        {
                            bld.UpgradeOpen();
                            if (bld.IsFrozen) bld.IsFrozen = false;
                            if (bld.IsOff) bld.IsOff = false;
                            revived = true;
                        }
                    }
                    catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("LightPlacer.RetrofitBeams — " + beamLayer + " is hidden and could not be shown", ex); }
                }
                // With a zero angle or throw this erases the wedge in each definition and draws
                // none.
                foreach (var id2 in es) BakeBeamIntoDefinition(tr, id2, bl, beamDeg, throwDist);
                // Old glows are always erased. They are redrawn below only when the beam is
                // positive, so stripping also removes glows.
                foreach (var gid in glowIds) { try { tr.GetObject(gid, OpenMode.ForWrite).Erase(); } catch { } }
                if (glows.Count > 0 && beamDeg > 0 && throwDist > 0)
                {
                    EnsureGlowApp(doc.Database, tr);
                    ms.UpgradeOpen();
                    double mmU = 1;
                    try { mmU = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(doc.Database); } catch { mmU = 1; }
                    // A failed lookup, a zero, a negative or a NaN factor all fall back to 1.
                    if (!(mmU > 0)) mmU = 1;
                    // The throw is in millimetres and is divided into drawing units. With 3000 mm
                    // and 1000 mm per unit, each offset lies 3 units from the curve.
                    foreach (var crv in glows) GlowRun(tr, ms, crv, bl, variantId, throwDist / mmU);
                }
                LandscapeSuite.Core.BeamUndoAcad.Append(tr, doc.Database, undoAnchor);
                tr.Commit();
            }
            // A regen makes existing references show their changed definitions.
            try { doc.Editor.Regen(); } catch { }
            }
            catch (System.Exception ex)
            {
                // Any failure leaves the placed cones as they were; the cause goes to the fault log
                LandscapeSuite.Core.Fault.Note("LightPlacer.RetrofitBeams — the placed cones were not touched", ex);
                // The transaction is disposed without commit, so every change in the sweep is
                // rolled back.
                return 0;
            }
            try
            {
                // The report runs after commit. Its wording depends on whether anything matched,
                // whether a beam was drawn or stripped, and whether the layer had to be shown
                // again.
                doc.Editor.WriteMessage(touched > 0
                    ? "\n" + Brand.LinePrefix + " beam › " + touched + " placed fitting(s) of this article " +
                      (beamDeg > 0 && throwDist > 0 ? "re-baked to " + beamDeg.ToString("0.#") + "° @ " + LandscapeSuite.Core.Types.MadeUnits.Words(throwDist) : "stripped of their cones") +
                      " on " + beamLayer + (revived ? " — that layer was HIDDEN and has been shown." : "") + ".\n"
                    : "\n" + Brand.LinePrefix + " beam › no placed fitting wears THIS article code — a beam answer reaches one code only. If the fittings are another code of the same item, open the sheet on that code (its variants list) and set the beam there.\n");
            }
            catch { }
            return touched;
        }

        // Glow offsets carry their own registered application holding the article id
        const string GlowApp = "LS_GLOW";
        /// <summary>
        /// Registers the glow application name once; the xdata written in GlowRun needs it to exist
        /// first.
        /// </summary>
        static void EnsureGlowApp(Database db, Transaction tr)
        {
            var rt = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (rt.Has(GlowApp)) return;
            rt.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = GlowApp }; rt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
        }
        /// <summary>
        /// Returns the first string (code 1000) in the glow xdata, or null when there is none or
        /// reading fails.
        /// </summary>
        static string GlowIdOf(DBObject o)
        {
            try
            {
                var rb = o.GetXDataForApplication(GlowApp);
                if (rb == null) return null;
                foreach (TypedValue tv in rb) if (tv.TypeCode == 1000) return tv.Value as string;
            }
            catch { }
            return null;
        }
        /// <summary>Parallel offsets of a glow run, ±throwDist, on the beam layer, tagged with the article id</summary>
        static void GlowRun(Transaction tr, BlockTableRecord ms, Curve run, ObjectId beamLayerId, string variantId, double throwDist)
        {
            // Writes one offset set at +throwDist and one at −throwDist. The value must already be
            // in drawing units.
            double d = throwDist;
            foreach (double sgn in new[] { d, -d })
            {
                DBObjectCollection off = null;
                // A side whose offset fails is skipped without stopping the other side.
                try { off = run.GetOffsetCurves(sgn); } catch { }
                if (off == null) continue;
                foreach (DBObject o in off)
                {
                    var e = o as Entity;
                    // Results that are not entities are disposed instead of added.
                    if (e == null) { try { o.Dispose(); } catch { } continue; }
                    e.LayerId = beamLayerId;
                    ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true);
                    // Xdata is set after the entity is in the database and carries the article id
                    // that GlowIdOf reads back.
                    e.XData = new ResultBuffer(new[] { new TypedValue(1001, GlowApp), new TypedValue(1000, variantId) });
                }
            }
        }

        /// <summary>
        /// Opens the definition for write. Callers must hold a transaction and, as both callers do,
        /// a document lock.
        /// </summary>
        internal static void BakeBeamIntoDefinition(Transaction tr, ObjectId btrId, ObjectId beamLayerId, double beamDeg, double throwDist)
        {
            var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForWrite);
            // A light whose cone the stamp engine draws is handed over to it
            if (LightInkDefs.StampOf(btr) != null)
            {
                // Definitions carrying a stamp are drawn by LightInkDefs, and none of the code
                // below runs for them.
                LightInkDefs.BakeCone(tr, btrId, beamLayerId, beamDeg, throwDist);
                return;
            }
            double mm = 1.0;
            // A failed lookup, a zero, a negative or a NaN factor fall back to 1, so the throw is
            // then used as drawing units unchanged.
            try { mm = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(btr.Database); } catch { mm = 1.0; }
            if (!(mm > 0.0)) mm = 1.0;
            string gsBefore = null;
            // The geometry signature is taken before the edit and again after, so ConeRebaked
            // receives both.
            try { gsBefore = PlacementDefinitions.GeoSignature(tr, btr); } catch { gsBefore = null; }
            //erase the previous wedge: everything on a beam layer inside the definition
            foreach (ObjectId id in btr)
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                // Any entity on any beam layer in the definition counts as the old wedge and is
                // erased, not only entities on the given layer.
                if (ent == null || !BeamLayers.IsBeamLayer(ent.Layer)) continue;
                ent.UpgradeOpen(); ent.Erase();
            }
            if (beamDeg > 0 && throwDist > 0)
            {
                // The wedge sits at the definition origin pointing along +X; each reference's own
                // position and rotation place and aim it.
                var w = Wedge(Point3d.Origin, 0, beamDeg, throwDist / mm);
                w.LayerId = beamLayerId;
                btr.AppendEntity(w); tr.AddNewlyCreatedDBObject(w, true);
            }
            // The cone is recorded in the definition's mark; a failure here only costs the stamp
            try
            {
                // The stamp is written only when the comments parse as a mark, and only if
                // ConeRebaked returns a new one.
                var mk = PlacementDefs.Mark.Parse(btr.Comments);
                if (mk != null)
                {
                    string st = LandscapeSuite.Core.Types.TypeFollow.ConeStamp(beamDeg, throwDist);
                    string gs = null;
                    try { gs = PlacementDefinitions.GeoSignature(tr, btr); } catch { gs = null; }
                    var m2 = PlacementDefs.ConeRebaked(mk, st, gsBefore, gs);
                    if (m2 != null) btr.Comments = m2.Format();
                }
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("LightPlacer.BakeBeamIntoDefinition — the cone stamp was not written", ex); }
        }

        /// <summary>The beam wedge as a closed polyline: apex at the point, arc at the throw. A near-omni beam becomes a full disc.</summary>
        static Polyline Wedge(Point3d at, double aim, double beamDeg, double throwDist)
        {
            var pl = new Polyline();
            // half is half the beam in radians; 60° gives π/6.
            double half = beamDeg * Math.PI / 360.0;
            // From 355° up, two vertices with bulge 1 (each a semicircle) make a closed circle of
            // radius throwDist around the point.
            if (beamDeg >= 355) // near-omni -> full disc
            {
                pl.AddVertexAt(0, new Point2d(at.X - throwDist, at.Y), 1.0, 0, 0);
                pl.AddVertexAt(1, new Point2d(at.X + throwDist, at.Y), 1.0, 0, 0);
                pl.Closed = true;
                return pl;
            }
            //17 points along the edge, each segment bulged to a circular arc
            double bulge = Math.Tan((2.0 * half) / 16 / 4);
            // Vertex 0 is the apex. Its zero bulge makes the first side a straight line out to the
            // arc.
            pl.AddVertexAt(0, new Point2d(at.X, at.Y), 0, 0, 0);
            for (int i = 0; i <= 16; i++)
            {
                // The arc points run evenly from aim − half to aim + half at radius throwDist.
                double a = aim - half + (2.0 * half) * i / 16.0;
                pl.AddVertexAt(i + 1,
                    new Point2d(at.X + Math.Cos(a) * throwDist, at.Y + Math.Sin(a) * throwDist),
                    i == 16 ? 0 : bulge, 0, 0);
            }
            pl.Closed = true;
            return pl;
        }

        /// <summary>Turns the placed block with the cursor to aim it.</summary>
        private class AimJig : EntityJig
        {
            /// <summary>
            /// _at is the placement point used for the angle, and _baseUcs is the rubber-band base
            /// point shown to the user.
            /// </summary>
            private readonly Point3d _at, _baseUcs;
            private readonly string _name;
            private double _rot;
            public double Rotation { get { return _rot; } }
            public AimJig(BlockReference bref, Point3d at, Point3d baseUcs, string name, double seed) : base(bref)
            {
                _at = at; _baseUcs = baseUcs; _name = name; _rot = seed;
            }
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                var opt = new JigPromptPointOptions("\nAim " + _name + " (Enter = as drawn): ");
                opt.UserInputControls = UserInputControls.NullResponseAccepted
                    | UserInputControls.Accept3dCoordinates;
                opt.BasePoint = _baseUcs; opt.UseBasePoint = true;
                var pr = prompts.AcquirePoint(opt);
                // Any non-OK input, Enter included, ends sampling with Cancel.
                if (pr.Status != PromptStatus.OK) return SamplerStatus.Cancel;
                var d = pr.Value - _at;
                // A cursor on the placement point gives no direction, so the rotation is left as
                // it is.
                if (d.Length < 1e-9) return SamplerStatus.NoChange;
                double a = Math.Atan2(d.Y, d.X);
                // An angle change under 1e-6 radians is treated as no change, so the jig does not
                // redraw.
                if (Math.Abs(a - _rot) < 1e-6) return SamplerStatus.NoChange;
                _rot = a; return SamplerStatus.OK;
            }
            protected override bool Update()
            {
                ((BlockReference)Entity).Rotation = _rot; return true;
            }
        }
    }

    internal sealed class CommentMark
    {
        /// <summary>
        /// Holds only data and has no behaviour of its own; State defaults to 'F' and Space to
        /// "Model".
        /// </summary>
        public int Number;
        public string No = ""; public char State = 'F'; public string Letter = "";
        public Point2d[] Corners;
        public string Space = "Model";
        public bool Bound;
        public bool Hot;
    }

}
