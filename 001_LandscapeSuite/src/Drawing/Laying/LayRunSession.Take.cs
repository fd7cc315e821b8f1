using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Drawing.Laying
{
    internal sealed partial class LayRunSession
    {
        /// <summary>
        /// Which layer's stone to pick: the motif's next layer, else its only one, else the one asked for.
        /// The stone is then picked for that layer.
        /// </summary>
        void PickStone(LayShapeValues sh)
        {
            List<string> layers = sh.Motif.Layers;
            if (layers.Count == 0)
            {
                _flash = "the motif has no layers to give a stone";
                return;
            }
            // A layer still without a stone comes first; the question below is asked only when
            // every layer has one and there are several.
            string which = LayingMotifs.NextLayer(sh);
            if (which == null)
            {
                if (layers.Count == 1) which = layers[0];
                else
                {
                    string l = string.Join(" · ", layers.Select((l2, i) => (i + 1).ToString(CultureInfo.InvariantCulture) + " " + l2));
                    var k = Ed.GetInteger(new PromptIntegerOptions("\nChange the stone of which layer (" + l + ") <1>: ")
                    {
                        AllowNone = true, LowerLimit = 1, UpperLimit = layers.Count, DefaultValue = 1, UseDefaultValue = true
                    });
                    // Cancel keeps the stones; Enter (None) takes the default, the first layer.
                    if (k.Status != PromptStatus.OK && k.Status != PromptStatus.None) { _flash = "the stones stay as they are"; return; }
                    // The prompt counts from 1; the list from 0, so an answer of 2 picks
                    // layers[1].
                    which = layers[k.Status == PromptStatus.OK ? k.Value - 1 : 0];
                }
            }
            if (LayingHooks.PickBand == null)
            {
                LayRun.Say(Ed, "Project Items is not open in this session: the motif's stones can't be picked now.");
                return;
            }
            // The layer is captured before the callback, which may run after this method has
            // returned.
            string forLayer = which;
            LayingHooks.PickBand("the " + forLayer + " Layer", (blockId, vk, name) =>
            {
                // The pick may come back after the run has ended; nothing is set then.
                if (!Live) return;
                if (!LayingMotifs.SetStone(Run, forLayer, BorderItem.KeyOf(blockId, vk), name)) return;
                string more = LayingMotifs.NextLayer(LayingShapes.Picked(Run));
                _flash = forLayer + " is " + (name ?? "the picked paving") + (more != null ? " · next: " + more + " (With)" : " · every layer has its stone");
                Refresh(false);
            });
        }

        /// <summary>
        /// Picks the plant the shape is planted with, and how that plant is drawn.
        /// </summary>
        void PickPlant()
        {
            if (LayingHooks.PickPlant == null)
            {
                LayRun.Say(Ed, "Project Items is not open in this session: the shape's plant can't be picked now.");
                return;
            }
            LayingHooks.PickPlant("the Shape", (itemId, size, name) =>
            {
                if (!Live) return;
                string draws; double perM2;
                if (!PlantHow(itemId, size, name, out draws, out perM2)) { Refresh(false); return; }
                if (!LayingMotifs.SetPlant(Run, BorderItem.KeyOf(itemId, size ?? ""), name, draws, perM2)) return;
                LayShapeValues sh = LayingShapes.Picked(Run);
                // A plant left undrawable keeps the message PlantHow set, unless it found a way to
                // draw it.
                if (string.IsNullOrEmpty(_flash) || draws != "")
                    _flash = (sh == null ? "the shape" : sh.Name ?? "the shape") + " is planted with " + (name ?? "the picked plant")
                           + (draws == "area" ? ": a bed drawn as an area" : draws == "plants" ? ": a bed drawn as plants" : "")
                           + (sh != null && sh.Changed ? " · Lay draws it again" : "");
                Refresh(false);
            });
        }

        /// <summary>
        /// How the shape's plant is drawn: as an area when it has a hatch, else as plants, at its own density per m²
        /// or, when it has no crown to go by, at the one asked for. False = the question was cancelled.
        /// </summary>
        private bool PlantHow(string itemId, string size, string name, out string draws, out double perM2)
        {
            draws = ""; perM2 = 0;
            var pt = new Core.Placing.PlacingType { ItemId = itemId, Size = size ?? "", Domain = "soft", Name = name };
            // A failed or null resolve keeps the plain type built above, so the plant is still
            // judged by its own id.
            try { if (BedConvert.Resolve != null) pt = BedConvert.Resolve(pt) ?? pt; } catch (System.Exception ex) { Fault.Note("LayRun — the shape's plant was not read", ex); }
            if (pt.IsHatch) { draws = "area"; return true; }
            // True, not false: the plant is still set, only with no way to draw a bed.
            if (pt.SymDef == null && !pt.Generic) { _flash = (name ?? "the plant") + " has nothing to draw a bed with: give it a symbol or a hatch on its card"; return true; }
            draws = "plants";
            if (pt.DensityPerM2 > 0) { perM2 = pt.DensityPerM2; return true; }
            // A plant with a touching crown, or no way to ask, keeps 0 per m² and draws at its
            // crown spacing without a question.
            if (BedConvert.TouchingCrown(itemId) > 0 || BedConvert.AskDensity == null) return true;
            var answer = 0.0;
            try { answer = BedConvert.AskDensity(itemId, "Plant the Shape"); } catch (System.Exception ex) { Fault.Note("LayRun — the plants per m² question", ex); }
            // A negative answer means the question was cancelled; 0 means no density was given.
            if (answer < 0) { _flash = "cancelled: the shape's plant stays as it was"; return false; }
            perM2 = answer > 0 ? answer : 0;
            return true;
        }

        internal double NewM2
        {
            get { return NewAreas.Sum(a => a.M2); }
        }

        /// <summary>Sets the paving being laid: its tile facts, build-ups, colours and plan hatch H1 (pattern, scale, angle).</summary>
        internal void SetPave(string itemId, string vk, string name)
        {
            PaveId = itemId; PaveVk = vk ?? ""; PaveName = name;
            try { _paveFacts = LaySource.For(itemId, PaveVk); } catch (System.Exception ex) { Fault.Note("LayRun — the paving's tile was not read", ex); _paveFacts = null; }
            try { _paveUps = BuildUpReads.Of(itemId, PaveVk); } catch (System.Exception ex) { Fault.Note("LayRun — the paving's build-ups", ex); _paveUps = new List<BuildUp>(); }
            try { _paveCols = VariantColours.Of(ItemColours.Of(Data.Db.ItemProps(itemId)), VariantColours.SlotOf(PaveVk)); } catch (System.Exception ex) { Fault.Note("LayRun — the paving's colours", ex); _paveCols = new List<ItemColour>(); }
            _paveH1 = null; _paveH1Scale = 1; _paveH1Angle = 0;
            try
            {
                foreach (var h in Data.Db.GetBlockHatches(itemId, PaveVk))
                {
                    // Only the first slot-0 hatch with a pattern is used as H1; the rest are
                    // passed over.
                    if (h.Slot != 0 || string.IsNullOrEmpty(h.Pattern)) continue;
                    _paveH1 = h.Pattern;
                    // A scale of 0 or less falls back to 1.
                    _paveH1Scale = h.Scale > 0 ? h.Scale : 1;
                    // The angle is stored in degrees and kept in radians: 90 gives about 1.5708.
                    _paveH1Angle = h.Angle * Math.PI / 180.0;
                    break;
                }
            }
            catch (System.Exception ex) { Fault.Note("LayRun — the paving's plan hatch was not read", ex); }
            if (string.IsNullOrEmpty(PaveName))
                try { var b = Data.Db.BlockJobFirst(itemId); PaveName = b != null ? b.Name : null; } catch { }
            if (Run != null) Run.PaveName = PaveName;
        }
        internal LayFacts PaveFacts { get { return _paveFacts; } }

        /// <summary>
        /// [New Area]: a click inside a laid hatch takes that area; otherwise the outline around the click (picked or
        /// traced, as the run's new way says) becomes a new area of this run's paving. A shape run gets nothing; a
        /// border-only run goes to its host pick.
        /// </summary>
        internal bool TryNewArea(Point3d wcs, double tolMm)
        {
            // A shape run takes no new areas, so a click there adds nothing.
            if (Run == null || Run.Part == LayPart.Shape) return false;                 // a shape run is painting a shape: there is no paving to give a new outline
            // A new click clears the too-small note from the last one.
            TooSmall = null;
            if (Run.BorderOnly) return TryHost(wcs, tolMm);
            // A laid hatch under the click wins over tracing a new outline around it.
            if (TakeDrawn(wcs)) return true;

            if (string.IsNullOrEmpty(PaveId)) { _flash = "This run has no item to pave a new outline as: pick one with the What picture."; return false; }
            string why;
            NewArea na = Run.NewWay == LayNewWay.PickOutlines
                ? PickOutline(wcs, tolMm / MmPerUOrOne(MmPerU), out why)
                : TraceInside(wcs, out why);
            if (na == null) { _flash = why ?? "No closed outline on screen holds that point — if part of the outline is off screen, zoom out, or use Pick Outlines · Draw It."; return false; }
            return AddNew(na);
        }

        /// <summary>A click inside a laid hatch (its box first, then its loops) takes the smallest such hatch whole, through TakeHatch. Hatches already in the run, kind 2 and bands are passed over. False when there is none.</summary>
        private bool TakeDrawn(Point3d wcs)
        {
            AcDb.ObjectId hit = AcDb.ObjectId.Null;
            try
            {
                using (AcDb.Transaction tr = Db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                    // Hatches already in the run are skipped here, so clicking one of them falls
                    // through to a new outline instead of taking it twice.
                    var done = new System.Collections.Generic.HashSet<AcDb.ObjectId>(Targets.Where(t => !t.Id.IsNull).Select(t => t.Id));
                    double best = double.MaxValue;
                    foreach (AcDb.ObjectId id in ms)
                    {
                        if (id.IsErased || id.ObjectClass == null || id.ObjectClass.DxfName != "HATCH" || done.Contains(id)) continue;
                        var h = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                        string pat; int kind; Extents3d e;
                        if (h == null || !HatchPlacer.ReadHatchIdentity(h, out pat, out kind) || kind == 2 || BorderDraw.IsBand(h) || !SafeExtents.TryGet(h, out e)) continue;
                        if (wcs.X < e.MinPoint.X || wcs.X > e.MaxPoint.X || wcs.Y < e.MinPoint.Y || wcs.Y > e.MaxPoint.Y) continue;
                        var lps = LayHatch.Loops(h, MmPerU, null);
                        // The pick is tried only after the box test, so most hatches away from the
                        // click never have their loops built; the click is scaled to plan mm to
                        // match the loops.
                        if (lps == null || lps.Count == 0 || LayEdgePick.Pick(new LayPt(wcs.X * MmPerU, wcs.Y * MmPerU), lps, 0, 1).Kind != EdgeHitKind.Inside) continue;  // its BOX first, then its bulges: one cheap test for most
                        double area = (e.MaxPoint.X - e.MinPoint.X) * (e.MaxPoint.Y - e.MinPoint.Y);
                        // Box area, not loop area, ranks the hits, so a small hatch lying inside a
                        // larger one wins the click even when both hold it.
                        if (area < best) { best = area; hit = id; }                                      // smallest first
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Fault.Note("LayRun — a paving under the click was not read", ex); return false; }
            if (hit.IsNull) return false;
            return TakeHatch(hit);
        }

        /// <summary>
        /// Takes the area of a picked hatch into the run whole, with the rest of its laid floor. Laid areas of the same
        /// paving that touch it join in the same pick, except in a border-only run. A hit already in the run, or one
        /// that is not a placed area, takes nothing and says why.
        /// </summary>
        internal bool TakeHatch(AcDb.ObjectId hit)
        {
            var reads = new List<string>();
            List<LayPlacer.Target> placed;
            var laid = new List<LayPlacer.Target>();
            var touchOf = new Dictionary<string, string>(StringComparer.Ordinal);
            LayPlacer.Target first;
            using (AcDb.Transaction tr = Db.TransactionManager.StartTransaction())
            {
                placed = LayPlacer.Resolve(tr, Db, new System.Collections.Generic.List<AcDb.ObjectId> { hit }, MmPerU, reads);
                var growthIds = new List<AcDb.ObjectId>();
                foreach (LayPlacer.Target t in placed)
                {
                    if (!t.Laid || t.Record == null || string.IsNullOrEmpty(t.Record.Floor)) continue;
                    var h = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
                    if (h == null) continue;
                    // Each laid hatch brings the other hatches of its floor, so a floor split
                    // across several hatches is always taken whole; duplicates and run members are
                    // left out.
                    foreach (Hatch cpl in LayHatch.FloorOf(h, t.Record, tr))
                        if (!growthIds.Contains(cpl.ObjectId) && !Targets.Any(x => x.Id == cpl.ObjectId) && !placed.Any(x => x.Id == cpl.ObjectId))
                            growthIds.Add(cpl.ObjectId);
                }
                if (growthIds.Count > 0) placed.AddRange(LayPlacer.Resolve(tr, Db, growthIds, MmPerU, null));
                // Taken areas already in the run are dropped after the floor growth, so a click on
                // a run hatch ends with an empty list and the "in this run already" message below.
                placed = placed.Where(t => !Targets.Any(x => !x.Id.IsNull && x.Id == t.Id)).ToList();
                // A border-only run never gathers touching laid areas; it keeps only the hatch it
                // picked and its floor.
                if (placed.Count > 0 && !Run.BorderOnly)
                    laid = TouchingLaid(tr, placed, touchOf);
                tr.Commit();
            }
            if (placed.Count == 0)
            {
                if (Targets.Any(x => !x.Id.IsNull && x.Id == hit))
                    _flash = "That area is in this run already: it is the one being set now.";
                else
                    _flash = reads.Count > 0 ? reads[0] : "That paving is not a placed hardscape area of this project: nothing taken.";
                // True even when nothing was taken: the click was handled, and the reason is in
                // the flash.
                return true;
            }
            first = placed[0];
            TooSmall = null;
            Targets.AddRange(placed);
            // A laid floor joins as one by its handles with the first area's seed values; anything
            // else joins area by area, each by its own outline.
            if (first.Laid && first.Record != null && !string.IsNullOrEmpty(first.Record.Floor))
                LayingNewArea.JoinLaid(Run, placed.Select(t => t.HandleText).ToList(), SeedValues(first));
            else
                foreach (LayPlacer.Target t in placed)
                    LayingNewArea.Join(Run, AreaOf(t), Known());
            // The run's paving is set from the first taken area only when the run has none yet, so
            // an existing choice is never replaced by a click.
            if (string.IsNullOrEmpty(PaveId))
                SetPave(first.BlockId, first.VariantKey, ItemName(first) ?? first.Name);
            SceneAgain();
            _flash = LayingNewArea.Joined(first.Name, Net(first.Loops) / 1000000.0, Run.CurrentFloor.Count > 1);
            // Touching areas are added after the first message is shown on the command line, so
            // both the take and the gathering are reported, the gathering last.
            if (laid.Count > 0)
            {
                Targets.AddRange(laid);
                JoinGathered(laid, touchOf);
                LayRun.Say(Ed, _flash);
                _flash = TouchWords(laid);
            }
            return true;
        }

        /// <summary>
        /// The laid areas of the same paving and variant whose loops touch the given areas, with the rest of their laid
        /// floors. Their loops come from their own plan hatches (LayHatch.Loops, mm). A failed read gives none.
        /// touchOf: the handle text of each gathered area → the area it touched.
        /// </summary>
        internal List<LayPlacer.Target> TouchingLaid(AcDb.Transaction tr, IList<LayPlacer.Target> of, Dictionary<string, string> touchOf)
        {
            var add = new List<LayPlacer.Target>();
            if (tr == null || of == null || of.Count == 0) return add;
            try
            {
                // each area's box (plan mm, padded 5 mm): a hatch is checked against these before its loops are read
                var areas = of.Where(t => t != null && !string.IsNullOrEmpty(t.BlockId) && t.Loops != null && t.Loops.Count > 0).ToList();
                if (areas.Count == 0) return add;
                // Padding the boxes by 5 mm keeps areas that meet edge to edge inside each other's
                // boxes despite rounding.
                var bounds = areas
                    .Select(t => { double x0, y0, x1, y1; LayMath.Bounds(t.Loops.SelectMany(l => l).ToList(), out x0, out y0, out x1, out y1); return new[] { x0 - 5, y0 - 5, x1 + 5, y1 + 5 }; })
                    .ToList();
                var mine = new System.Collections.Generic.HashSet<AcDb.ObjectId>(Targets.Where(t => !t.Id.IsNull).Select(t => t.Id));
                foreach (LayPlacer.Target t in of) if (t != null && !t.Id.IsNull) mine.Add(t.Id);   // the areas' own hatches are never a touch
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                var ids = new List<AcDb.ObjectId>();
                var which = new Dictionary<AcDb.ObjectId, string>();
                foreach (AcDb.ObjectId id in ms)
                {
                    // A hatch of the run or of the given areas never counts as touching them.
                    if (id.IsErased || id.ObjectClass == null || id.ObjectClass.DxfName != "HATCH" || mine.Contains(id)) continue;         // the area's own hatch: its inside is its own, not a touch
                    var h = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                    string pat; int kind;
                    if (h == null || !HatchPlacer.ReadHatchIdentity(h, out pat, out kind) || kind == 2
                        || !areas.Any(t => string.Equals(t.BlockId, pat, StringComparison.Ordinal)) || BorderDraw.IsBand(h)) continue;
                    LayRecord laidRec;
                    if (!LayHatch.IsLaid(h, out laidRec) || laidRec == null) continue;
                    string vk = CountEngine.VariantKey(CountEngine.PlacementTags(h)) ?? "";
                    Extents3d eh;
                    if (!SafeExtents.TryGet(h, out eh)) continue;
                    double hx0 = eh.MinPoint.X * MmPerU, hy0 = eh.MinPoint.Y * MmPerU, hx1 = eh.MaxPoint.X * MmPerU, hy1 = eh.MaxPoint.Y * MmPerU;
                    IList<IList<LayPt>> bu = null;
                    for (int i = 0; i < areas.Count; i++)
                    {
                        LayPlacer.Target t = areas[i];
                        // Only areas with the same block and variant count, and the hatch's box
                        // must reach the area's padded box before any loops are read.
                        if (!string.Equals(t.BlockId, pat, StringComparison.Ordinal) || (t.VariantKey ?? "") != vk
                            || hx1 < bounds[i][0] || hx0 > bounds[i][2] || hy1 < bounds[i][1] || hy0 > bounds[i][3]) continue;
                        // The hatch's loops are read at most once, by the first area whose box it
                        // reaches; a hatch with no readable loops is given up for every area.
                        if (bu == null) { bu = LayHatch.Loops(h, MmPerU, null); if (bu == null || bu.Count == 0) break; }
                        // A hatch joins through the first area it touches; touchOf keeps that one
                        // area only.
                        if (LayFloor.Touches(t.Loops, bu)) { ids.Add(id); which[id] = t.HandleText; break; }
                    }
                }
                if (ids.Count == 0) return add;
                // Hatches that resolve to areas not laid are dropped, so only laid paving joins.
                add = LayPlacer.Resolve(tr, Db, ids, MmPerU, null).Where(x => x.Laid).ToList();
                foreach (LayPlacer.Target t in add)
                {
                    string w;
                    if (which.TryGetValue(t.Id, out w)) touchOf[t.HandleText] = w;      // which area each was gathered through
                }
                var growth = new System.Collections.Generic.List<AcDb.ObjectId>();          // the rest of each gathered laid floor too
                foreach (LayPlacer.Target t in add.ToList())
                {
                    if (t.Record == null || string.IsNullOrEmpty(t.Record.Floor)) continue;
                    var h = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
                    if (h == null) continue;
                    // Floor growth skips the run's own hatches and the ones already gathered, so a
                    // floor shared with the given areas is not taken twice.
                    foreach (Hatch cpl in LayHatch.FloorOf(h, t.Record, tr))
                        if (!mine.Contains(cpl.ObjectId) && !growth.Contains(cpl.ObjectId) && !add.Any(x => x.Id == cpl.ObjectId))
                            growth.Add(cpl.ObjectId);
                }
                if (growth.Count > 0) add.AddRange(LayPlacer.Resolve(tr, Db, growth, MmPerU, null));
                HatchTagLog.Line("laying › " + add.Count + (add.Count == 1 ? " laid area" : " laid areas")
                          + " of the same paving touching the run's joined it as one floor");
            }
            catch (System.Exception ex)
            {
                // On any failure the whole gathering is thrown away, so a partial list of touching
                // areas never joins the run.
                Fault.Note("LayRun — the laid areas touching the run were not read; the run keeps its own areas", ex);
                add = new List<LayPlacer.Target>();
            }
            return add;
        }
    }
}
