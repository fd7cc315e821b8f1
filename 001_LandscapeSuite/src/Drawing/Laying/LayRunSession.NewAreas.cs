using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>The new areas a run has made: each sits in the eye until its record is written.</summary>
    internal sealed partial class LayRunSession
    {
        private bool AddNew(NewArea a)
        {
            TooSmall = null;
            // Loops are scaled into millimetres here; the written outline later keeps the
            // model-unit vertices, so the two must not be mixed.
            var outer = a.Outer.Flat.Select(p => p * MmPerUOrOne(MmPerU)).ToList();
            var clean = LoopClean.Clean(outer, 0.5);
            // If cleaning at 0.5 collapses the outer loop below three points, the raw loop is kept
            // so the area still has an outer; a hole that collapses is simply dropped.
            var loops = new List<IList<LayPt>> { clean.Count >= 3 ? clean : outer };
            foreach (var h in a.Holes)
            {
                var hc = LoopClean.Clean(h.Flat.Select(p => p * MmPerUOrOne(MmPerU)).ToList(), 0.5);
                if (hc.Count >= 3) loops.Add(hc);
            }
            var T = new LayPlacer.Target
            {
                Id = ObjectId.Null,
                NewHandle = a.Handle,
                BlockId = PaveId, VariantKey = PaveVk ?? "",
                Name = PaveName ?? "the new area",
                Facts = _paveFacts, Loops = loops,
                Arcs = loops.Select(x => new List<int[]>()).ToList(),
                MmPerU = MmPerU, Normal = new double[] { 0, 0, 1 },
                BuildUps = _paveUps ?? new List<BuildUp>(), Colours = _paveCols ?? new List<ItemColour>(),
                H1Pattern = _paveH1, H1Scale = _paveH1Scale, H1Angle = _paveH1Angle, H1Origin = new LayPt(0, 0)
            };
            // Net is in square millimetres, so dividing by 1e6 gives square metres: a 2000 by 1500
            // loop gives 3,000,000, that is 3 m².
            a.M2 = Net(loops) / 1e6;
            if (LayTooSmall.Refuses(a.M2))
            {
                double w, hh; LayTooSmall.Size(loops[0], UcsAngle(), out w, out hh);
                string mu = MadeUnits.Unit();
                TooSmall = LayTooSmall.Live(w, hh, mu);
                string note = "";
                // The unit note is optional: a failure leaves the refusal line without it.
                try { note = LayTooSmall.UnitNote(UnitLabel.Of(Db), ThumbnailService.ProjectUnitName()); } catch { }
                LayRun.Say(Ed, LayTooSmall.Line(w, hh, a.M2, mu) + note);     // every refusal is said — words in the bar lose the grid
                _flash = null;
                return false;
            }                                                     // too small to lay into — not drawn, not recorded
            // The handle is only issued once the area is accepted, so a refused outline never uses
            // one up.
            a.Handle = LayingNewArea.NextHandle(Run);
            // The target was built with the old handle and must carry the issued one.
            T.NewHandle = a.Handle;
            a.T = T;
            // the area a new outline lands in must not break one pattern: an area inside or on a laid one that is not recorded rests a grid of its own. C-NewLoop-Touch
            var touching = new List<LayPlacer.Target>();
            var atKey = new Dictionary<string, string>(StringComparer.Ordinal);
            try {
                using (var tr = Db.TransactionManager.StartTransaction()) {
                    // Touching areas are read before the new one is added to Targets, so the new
                    // target cannot find itself.
                    touching = TouchingLaid(tr, new List<LayPlacer.Target> { T }, atKey);
                    tr.Commit();
                }
            } catch (Exception ex) { Fault.Note("LayRun — the laid areas a new outline touches were not read", ex); }
            if (touching.Count > 0) {
                Targets.AddRange(touching);
                foreach (var g in touching.GroupBy(x => x.Record != null && !string.IsNullOrEmpty(x.Record.Floor)
                    ? "F:" + x.Record.Floor : "H:" + x.HandleText)) {   // a floor the run already holds is one group, not several
                    // Only areas the run does not already hold are joined, so reading the same
                    // laid area twice adds nothing.
                    var fresh = g.Select(x => x.HandleText).Where(h => !Run.Areas.Contains(h)).ToList();
                    if (fresh.Count > 0)
                        LayingNewArea.JoinLaid(Run, fresh, SeedValues(g.First()));
                }
            }
            NewAreas.Add(a);
            Targets.Add(T);
            // This must be read before Join adds the area, or it would never be true.
            var firstNew = (Run.Areas.Count == 0);
            var touched = LayingNewArea.Join(Run, AreaOf(T), Known());
            // a new area joined to laid ones of its variant keeps their grid
            var grid = touched.Count > 1
                ? touched.Select(TargetOf).FirstOrDefault(x => x != null && x.Laid && x.Record != null && !x.Id.IsNull)
                : null;
            if (grid != null) KeepGridOf(grid);
            if (touching.Count > 0)
                LayRun.Say(Ed, TouchWords(touching));                     // the words the run speaks, not the bar's slot
            // The first area of a run sets the joint and gap the run starts from; later areas
            // leave them.
            if (firstNew && T.Facts != null && T.Facts.Spec != null) {
                Run.Piece.VariantJoint = T.Facts.Spec.Joint;
                Run.Piece.VariantGap = T.Facts.Spec.Gap;
            }
            SceneAgain();
            ShowMarks();
            int holes = a.Holes.Count;
            _flash = LayingNewArea.Made(NewAreas.Count, NewM2, holes)
                + (touched.Count > 1 ? " It touches " + (touched.Count - 1) + (touched.Count == 2 ? " area" : " areas")
                    + " of its variant: one grid." : "");
            return true;
        }
        private double UcsAngle()
        { try { var xa = Ed.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis; return Math.Atan2(xa.Y, xa.X); } catch { return 0; } }

        private void ShowMarks()
        {
            ClearMarks();
            try {
                var tm = TransientManager.CurrentTransientManager;
                foreach (var a in NewAreas) {
                    // The outer loop is drawn first, then each hole, all as separate marks.
                    foreach (var loop in new[] { a.Outer }.Concat(a.Holes)) {
                        // the new area as its board is going to know it — point for point, in model inch, at its level
                        var pl = new Polyline();
                        // The third vertex value is the bulge, so arcs show as arcs.
                        for (int i = 0; i < loop.Verts.Count; i++) pl.AddVertexAt(i, new Point2d(loop.Verts[i][0], loop.Verts[i][1]), loop.Verts[i][2], 0, 0);
                        pl.Closed = true;
                        pl.ColorIndex = 4;                             // cyan, so a drawn outline is not the new area's
                        try { pl.Elevation = loop.Elevation; } catch { }
                        // Every mark is kept in _marks so ClearMarks can take it off again.
                        tm.AddTransient(pl, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                        _marks.Add(pl);
                    }
                }
            } catch (Exception ex) { Fault.Note("LayRun — the new areas' marks", ex); }
        }

        internal void ClearMarks()
        {
            // The draw ghost is cleared even when there are no marks.
            ClearDrawGhost();
            if (_marks.Count == 0) return;
            try {
                var tm = TransientManager.CurrentTransientManager;
                var ints = new IntegerCollection();
                foreach (var d in _marks) LandscapeSuite.Core.TransientGraveyard.EraseAndBury(tm, d, ints);
            } catch (Exception ex) { Fault.Note("LayRun — the new areas' marks did not clear", ex); }
            // The list is emptied even if erasing failed, so a broken mark is not erased twice.
            _marks.Clear();
        }
        // The outline the D key on the plan just named (DropSeed, posted by LayingPlan): traced closed entities are read. C-PlanOutline-Keys
        internal void TakeDrop()
        {
            ObjectId id;
            // A seed taken is consumed; a null id is treated as no drop.
            if (!DropSeed.TakeCurve(out id) || id.IsNull) return;
            try {
                NewArea area;
                using (var tr = Db.TransactionManager.StartTransaction()) {
                    area = OutlineOf(tr, id);
                    tr.Commit();
                }
                // A failed read leaves the run as it was, with only a note.
                if (area != null) AddNew(area);
                else _flash = "That is not a closed outline: click on a closed polyline, circle, ellipse or spline, or Click Inside · Draw It.";
            } catch (Exception ex) { Fault.Note("LayRun — the dropped outline was not read", ex); }
        }

        /// <summary>Offer the band a floor was first laid with — as a draft of the first area the run draws.
        /// The record the band lives in is read once, here: the offer is the same record's Lay field the Border
        /// Form's Apply to Border wrote.</summary>
        internal void OfferBand()
        {
            // The offer is tried once per run, and never when the run already holds a band item or
            // has placed one.
            if (_offerTried || Run == null || !string.IsNullOrEmpty(Run.Band.Item) || BandPlaced) return;
            _offerTried = true;
            string id = PaveId; string vk = PaveVk ?? "";
            var t = Current;
            // The area in hand outranks the run's paving, so the offer follows the variant
            // actually under the cursor.
            if (t != null) { id = t.BlockId; vk = t.VariantKey ?? ""; }   // the paving is read where the area is = the readings' rule
            if (string.IsNullOrEmpty(id)) return;
            try {
                Core.Borders.DraftLay lay = null; string from = null; long firstH = -1; ObjectId firstId = ObjectId.Null;
                using (var tr = Db.TransactionManager.StartTransaction()) {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForRead);
                    foreach (var oid in ms) {
                        if (oid.IsErased || oid.ObjectClass == null || oid.ObjectClass.DxfName != "HATCH") continue;
                        // Keeping only handles above the best so far means the hatch with the
                        // highest handle wins, whatever order model space yields them in.
                        if (oid.Handle.Value <= firstH) continue;
                        var h = tr.GetObject(oid, OpenMode.ForRead) as Hatch; if (h == null) continue;
                        string blockId; int slot;
                        // Only slot 0 of this paving counts: the second plan hatch would offer the
                        // same band twice.
                        if (!HatchPlacer.ReadHatchIdentity(h, out blockId, out slot) || slot != 0 || blockId != id) continue;
                        // A missing variant key reads as empty, so an area with no variant still
                        // matches the run's empty key.
                        if ((CountEngine.VariantKey(CountEngine.PlacementTags(h)) ?? "") != vk) continue;
                        var rec = BorderDraw.Read(tr, h);
                        if (rec == null || rec.Lay == null || string.IsNullOrEmpty(rec.Lay.Item)) continue;
                        lay = rec.Lay; firstH = oid.Handle.Value; firstId = oid;
                    }
                    if (!firstId.IsNull) {                                // who measured it, for the line the offer makes
                        var src = LayPlacer.Resolve(tr, Db, new List<ObjectId> { firstId }, MmPerU, null);
                        from = src.Select(g => g.Name).FirstOrDefault();
                    }
                    tr.Commit();
                }
                if (lay != null && LayingNewArea.OfferBand(Run, lay))
                    OfferedFrom = string.IsNullOrEmpty(from) || from == "the area" ? "the last area laid" : from;
            } catch (Exception ex) { Fault.Note("LayRun — the band last laid with this paving was not read", ex); }
        }

        /// <summary>After commit: the areas the run made become real — outline, then the hatches exactly as the placer
        /// would have put them, then their record. Returns new handle → the hatch's, so the model re-mirror finds them.</summary>
        internal Dictionary<string, string> MakeNewAreas(Transaction tr, Database db, List<string> lines)
        {
            var made = new Dictionary<string, string>(StringComparer.Ordinal);
            // With nothing to write, no layer, allocation or reg app is touched.
            if (NewAreas.Count == 0) return made;
            var bd = string.IsNullOrEmpty(PaveId) ? null : LandscapeSuite.Data.Db.BlockJobFirst(PaveId);
            if (bd == null) { lines.Add("the paving is no longer on the project: the new area was not written"); return made; }
            string layer = null;
            try { layer = LayerState.MappedLayer(bd, LandscapeSuite.Data.Db.GetCategoriesFlat()); }   // the written area is on the same layer the placer would put its hatch on
            catch (Exception ex) { Fault.Note("LayRun — the paving's layer", ex); }
            List<AllocatedHatch> alloc;
            try { alloc = LandscapeSuite.Data.Db.GetBlockHatches(PaveId, PaveVk ?? "") ?? new List<AllocatedHatch>(); }
            catch (Exception ex) { Fault.Note("LayRun — the paving's allocation", ex); alloc = new List<AllocatedHatch>(); }
            // Only allocated slots with a pattern count; slot 0 is the plan hatch and slot 1 the
            // second one.
            var plan0 = alloc.FirstOrDefault(x => x.Slot == 0 && !string.IsNullOrEmpty(x.Pattern));
            var plan1 = alloc.FirstOrDefault(x => x.Slot == 1 && !string.IsNullOrEmpty(x.Pattern));
            // The reg app must exist before identity XData is set on any hatch.
            HatchPlacer.EnsureRegApp(db, tr);
            string bh, bs, bt, bc, ba; CountEngine.SplitVariantKey(PaveVk ?? "", out bh, out bs, out bt, out bc, out ba);
            string vid = null;
            // An empty variant key means no variant id rather than a lookup.
            try { var vkey = CountEngine.VariantKeyOf(bh, bs, bt, bc, ba); vid = vkey.Length == 0 ? null : LandscapeSuite.Data.Db.VariantIdFor(bd.Id, vkey); } catch { vid = null; }
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            if (!string.IsNullOrEmpty(layer)) {
                // If the layer cannot be made, hatches fall back to no named layer.
                try { LayerState.Ensure(db, tr, layer, 0); }
                catch (Exception ex) { Fault.Note("LayRun — the paving's layer was not made", ex); layer = null; }
            }
            int n = 0; bool noTrue = false;
            foreach (var a in NewAreas) {
                // the values of the floor the area belongs to, else the run's own
                var fv = Run.Floors.FirstOrDefault(x => x.Contains(a.Handle));
                // An area in no floor is looked up on its own, and failing that the run's snapshot
                // is used.
                var v = Run.ValuesOf(fv ?? new List<string> { a.Handle }) ?? Run.Snapshot();
                var oid = LoopObject(tr, db, space, a.Outer, lines);
                if (oid.IsNull) { lines.Add("a new area's outline could not be written: it was left out"); continue; }
                var holes = a.Holes.Select(l => LoopObject(tr, db, space, l, lines)).Where(x => !x.IsNull).ToList();
                // the paving's own look, like the hatches around it — and the plan hatch the same way, else a laid-out area reads hatched in the model and blank inside, which is what it is meant never to do. C-NewAreaPlanHatch
                if (plan0 == null && !v.TrueSize && !noTrue) { lines.Add(LayingNewArea.NoPlanHatch(PaveName)); noTrue = true; }
                var looks = NewLooks(a.T, v, plan0, plan1);
                var h = PlanHatch(tr, db, space, oid, holes, plan0, looks[0], layer, a, lines);
                // An area without its plan hatch is left out of the result even though its outline
                // was written.
                if (h.IsNull) { lines.Add("a new area's hatch could not be made: it was left out"); continue; }
                ((Hatch)tr.GetObject(h, OpenMode.ForWrite)).XData = HatchPlacer.IdentityXData(bd.Id, bd.Name, bh, bs, bt, bc, 0, null, vid, null);
                if (looks.Count > 1) {
                    var c2 = PlanHatch(tr, db, space, oid, holes, plan1, looks[1], layer, a, null);
                    if (!c2.IsNull) ((Hatch)tr.GetObject(c2, OpenMode.ForWrite)).XData = HatchPlacer.IdentityXData(bd.Id, bd.Name, bh, bs, bt, bc, 1, null, vid, null);
                }
                // The map goes from the new area's handle to its plan hatch's handle.
                made[a.Handle] = h.Handle.ToString();
                // Clearing NewHandle with Id set marks the target as an ordinary laid area from
                // here on.
                a.T.Id = h; a.T.NewHandle = null;     // from here the area is the ordinary laid kind
                n++;
            }
            HatchTagLog.Line("laying › " + n + " new area" + (n == 1 ? "" : "s") + " written as " + (bd.Name ?? "the paving") + (layer != null ? " on " + layer : ""));
            return made;
        }

        /// <summary>The new area's outline, in its own space and the level it lies in. LN-Loop-ALTEXT.</summary>
        private static ObjectId LoopObject(Transaction tr, Database db, BlockTableRecord space, NewLoop l, List<string> lines)
        {
            // An outline already in the drawing is reused, not copied; only a loop with no live
            // curve gets a new polyline, and its id is kept on the loop so a second write finds
            // it.
            if (!l.Curve.IsNull && !l.Curve.IsErased) return l.Curve;
            try {
                var pl = new Polyline();
                for (int i = 0; i < l.Verts.Count; i++) pl.AddVertexAt(i, new Point2d(l.Verts[i][0], l.Verts[i][1]), l.Verts[i][2], 0, 0);
                pl.Closed = true;
                pl.SetDatabaseDefaults(db);
                try { pl.Elevation = l.Elevation; } catch { }
                space.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                l.Curve = pl.ObjectId;
                return pl.ObjectId;
            } catch (Exception ex) { Fault.Note("LayRun — a new area's outline was not written", ex); return ObjectId.Null; }
        }

        /// <summary>The angle and origin the paving's plan hatch takes at this bond — the placer's own, at this turn and start. LN-WriteOrigin, LN-WriteAngle</summary>
        private void PlanLook(LayPlacer.Target t, LayFloorValues v, AllocatedHatch ah, out double ang, out LayPt? origin)
        {
            double cosu, sinu;                                        // the frame the area's own level reads in — not the UCS the run left behind
            LayPlacer.UcsFrame(Db, t.Normal, out cosu, out sinu);
            // This angle only stands if the placement below fails partway; otherwise it is
            // replaced.
            ang = (cosu + (ah != null ? ah.Angle : 0)) * Math.PI / 180.0;
            origin = null;
            try {
                if (t.Facts == null || t.Facts.Spec == null || t.Loops == null || t.Loops.Count == 0) return;
                var ch = LayRunWriter.ChoiceOf(LayingWrite.ChoiceOf(v, MmPerU));
                // The plan hatch cannot start from the best fit, so it starts at the edge.
                if (ch.Start == "best") ch.Start = "edge";                      // the restored state's start, met from the plan's
                if (ch.Dir == "follow") ch.Dir = "0";                           // 'follow' needs a drawn band — gone with its area
                LaySpec sp = LayPlacer.Override(t.Facts.Spec, ch);
                if (sp == null) return;
                LayPlace vp = LayPlacer.PlaceFor(t, sp, ch, cosu, sinu);
                // The bond angle flips with the frame's sine, so a mirrored UCS turns the course
                // the other way.
                double a0 = (sinu < 0 ? -1.0 : 1.0) * t.Facts.BondAngle; // the paving's straight course, as the UCS sees it
                ang = (vp.AngleDeg - a0 + (ah != null ? ah.Angle : 0)) * Math.PI / 180.0;
                // The origin goes back from millimetres to model units, undoing the scaling the
                // loops were given.
                origin = new LayPt(vp.O.X / MmPerUOrOne(MmPerU), vp.O.Y / MmPerUOrOne(MmPerU));
            } catch (Exception ex) { Fault.Note("LayRun — the plan hatch's turn and start (the UCS's taken)", ex); }
        }
        private List<AllocatedHatch> AllocOf(string blockId, string vk)
        {
            // The key joins paving and variant with a bar, so each pair is read from the project
            // once and then reused, failures included as empty lists.
            var key = blockId + "|" + vk;
            List<AllocatedHatch> r;
            if (_allocs.TryGetValue(key, out r)) return r;
            try { r = !string.IsNullOrEmpty(blockId) ? LandscapeSuite.Data.Db.GetBlockHatches(blockId, vk ?? "") ?? new List<AllocatedHatch>() : new List<AllocatedHatch>(); }
            catch (Exception ex) { Fault.Note("LayRun — the allocation for the As a Hatch ghost", ex); r = new List<AllocatedHatch>(); }
            _allocs[key] = r;
            return r;
        }
        private static AllocatedHatch SlotOf(List<AllocatedHatch> alloc, int slot)
        { return alloc == null ? null : alloc.FirstOrDefault(x => x.Slot == slot && !string.IsNullOrEmpty(x.Pattern)); }
    }
}
