/*
 * Swaps existing plant placements in model space for another symbol while keeping each placement's
 * identity and annotation links. The entry points differ in how they choose the objects. One takes
 * every reference of one plant in the active drawing, one takes whatever shares a key with a user
 * selection, one takes a caller's id list, and one restyles inside a given database. ReplaceEach
 * builds each replacement block or hatch and copies tags, attributes and identity XData into it.
 * It erases the source only after the new object exists, and records an old→new handle map. That
 * map is stored in LastRehome and pushed to block tags, PieceRuns and callouts so they follow the
 * new objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    public static partial class BlockPlacer
    {
        /// <summary>
        /// Centre of the reference's extents in X and Y, keeping its insertion Z; e.g. extents
        /// (0,0)–(4,2) with Position.Z 5 give (2,1,5).
        /// </summary>
        internal static Point3d MiddleOf(BlockReference br)
        {
            Extents3d ext;
            // When the extents can't be read, the insertion point is returned instead, and a null
            // reference yields the origin.
            if (br != null && SafeExtents.TryGet(br, out ext))
                return new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2.0,
                                   (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0,
                                   br.Position.Z);          // keep its own plane — it is a plant in
                                                            // space, not a hole in the floor
            return br != null ? br.Position : Point3d.Origin;
        }

        /// <summary>
        /// Replaces every model-space placement of this plant in the active document. The count
        /// from the replacement is reported as 0 whenever the pulse says it was cancelled.
        /// </summary>
        public static int ReplacePlantSymbolHere(BlockDef plant, CategorySymbol newSym,
                                                 string insertLayer,
                                                 double spreadMeters,
                                                 ActPulse pulse)
        {
            int n = ReplacePlantSymbolActive(plant, newSym, insertLayer, spreadMeters, pulse);
            return pulse != null && pulse.Cancelled ? 0 : n;
        }

        /// <summary>
        /// Same replacement with no progress pulse, so no ticks are sent.
        /// </summary>
        private static int ReplacePlantSymbolActive(BlockDef plant, CategorySymbol newSym,
                                                    string insertLayer,
                                                    double spreadMeters)
        {
            return ReplacePlantSymbolActive(plant, newSym, insertLayer, spreadMeters, null);
        }

        /// <summary>
        /// Gathers model-space entities whose plant id equals plant.Id inside the document
        /// callback, then replaces them with reuseBlockScale true so each new reference keeps the
        /// old one's scale factors. replaced is set from inside the lambda and stays 0 when nothing
        /// matched.
        /// </summary>
        private static int ReplacePlantSymbolActive(BlockDef plant, CategorySymbol newSym,
                                                    string insertLayer,
                                                    double spreadMeters,
                                                    ActPulse pulse)
        {
            int replaced = 0;
            CommandBridge.RunInDocument((doc, tr) =>
            {
                BlockTableRecord ms = ModelSpace(doc.Database, tr);
                List<ObjectId> ids = new List<ObjectId>();
                foreach (ObjectId id2 in ms)
                {
                    Entity e = tr.GetObject(id2, OpenMode.ForRead) as Entity;
                    if (PlantIdOfEntity(e) == plant.Id) ids.Add(id2);
                }
                // No match: the callback ends without replacing anything or refreshing the screen.
                if (ids.Count == 0) return;
                replaced = ReplaceEach(doc, tr, ms, ids, newSym, plant, spreadMeters, insertLayer,
                                       true, pulse);
                Application.UpdateScreen();
            });
            return replaced;
        }

        /// <summary>
        /// Restyles this plant's block references in db to symbol sym and returns how many now wear
        /// exactly sym.Id. skipped counts hatch targets, references that could not be read, and
        /// references whose worn symbol differs from the request; those last ones are still
        /// replaced.
        /// </summary>
        public static int RestylePlantSymbolInDb(Database db, BlockDef plant, CategorySymbol sym,
                                                 string insertLayer, out int skipped)
        {
            skipped = 0;
            if (db == null || plant == null || sym == null) return 0;
            int replaced = 0;
            int skip = 0;
            var rehome = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // The working database is switched to db for the whole run and restored in the
            // finally, including on the early return when no definition is found.
            Database save = HostApplicationServices.WorkingDatabase;
            try
            {
                HostApplicationServices.WorkingDatabase = db;
                Transaction tr = db.TransactionManager.StartTransaction();
                // The using disposes the transaction, so the early return, which skips Commit,
                // leaves db unchanged.
                using (tr)
                {
                    BlockTableRecord ms = ModelSpace(db, tr);
                    List<ObjectId> ids = new List<ObjectId>();
                    foreach (ObjectId id in ms)
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null) continue;
                        if (PlantIdOfEntity(e) != plant.Id) continue;
                        // Only block references that carry a symbol id in XData and differ from
                        // sym.Id are restyled; references without that id are left alone.
                        if (!(e is BlockReference)) continue;
                        string want = CountEngine.SymbolIdFromXData(e);
                        if (want == null) continue;
                        if (string.Equals(want, sym.Id, StringComparison.OrdinalIgnoreCase)) continue;
                        ids.Add(id);
                    }

                    if (ids.Count > 0)
                    {
                        // A hatch symbol can't stand in for a block reference here, so every
                        // candidate is reported as skipped and nothing is changed.
                        if (sym.IsHatch)
                        {
                            skip += ids.Count;
                        }
                        else
                        {
                            // The request carries the plant's identity with the target symbol's
                            // source, units, dynamic flag and id; Wear yields the block record to
                            // insert, or a null id.
                            BlockDef def = new BlockDef();
                            def.Id               = plant.Id;
                            def.CategoryId       = plant.CategoryId;
                            def.Domain           = plant.Domain;
                            def.Name             = "LS_P_*";
                            def.SourceRelPath    = sym.SourceRelPath;
                            def.Units            = sym.Units;
                            def.IsDynamic        = sym.IsDynamic;
                            def.SymbolId         = sym.Id;
                            ObjectId defId = PlacementDefinitions.Wear(db, tr, def);
                            // Without a definition every candidate counts as skipped and the
                            // uncommitted transaction is discarded.
                            if (defId.IsNull)
                            {
                                skipped = ids.Count;
                                return 0;
                            }

                            // worn is the symbol id actually taken, and truth tells whether it
                            // equals the request. It only decides whether each swap counts as
                            // replaced or skipped.
                            string worn = SymbolTruth.Worn(sym.Id, def.SymbolId, def.SymbolUnknown);
                            bool truth = SymbolTruth.Took(sym.Id, worn);
                            // The layer and the registered application are set up once, before the
                            // loop, for every new reference.
                            ObjectId layerId = LayerState.Ensure(db, tr, insertLayer, 0);
                            HatchPlacer.EnsureRegApp(db, tr);
                            foreach (ObjectId id in ids)
                            {
                                BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                                if (br == null) { skip++; continue; }
                                // The old reference's dimensions, application, laying pattern and
                                // finish tags are carried into the new identity XData.
                                Dictionary<string, string> carry = CountEngine.PlacementTags(br);
                                string carrySize = null, carryApp = null, carryPat = null, carryFin = null;
                                if (carry != null)
                                {
                                    carry.TryGetValue("dimensions",     out carrySize);
                                    carry.TryGetValue("application",    out carryApp);
                                    carry.TryGetValue("laying_pattern", out carryPat);
                                    carry.TryGetValue("finish",         out carryFin);
                                }

                                // The new reference keeps position, rotation and scale factors
                                // exactly; unlike ReplaceEach, no unit or spread scaling is
                                // applied here.
                                BlockReference nbr = new BlockReference(br.Position, defId)
                                {
                                    Rotation = br.Rotation, ScaleFactors = br.ScaleFactors
                                };
                                if (!layerId.IsNull) nbr.LayerId = layerId;
                                ms.AppendEntity(nbr);
                                tr.AddNewlyCreatedDBObject(nbr, true);
                                // Identity XData uses side -1 and the worn symbol id, plus the old
                                // reference's variant and job, and is passed through
                                // UsageCarry.Keep together with the source reference.
                                nbr.XData = LandscapeSuite.Drawing.SiteUse.UsageCarry.Keep(br, HatchPlacer.IdentityXData(
                                                                plant.Id, plant.Name,
                                                                carrySize, carryApp, carryPat, carryFin,
                                                                -1, worn,
                                                                HatchPlacer.ReadVariantId(br),
                                                                HatchPlacer.JobOfPlacement(br)));
                                // The old handle is mapped to the new one so annotations can be
                                // moved onto it; a failure here only loses that one entry.
                                try { rehome[br.Handle.ToString()] = nbr.Handle.ToString(); } catch { }
                                // The old reference is opened for write with
                                // forceOpenOnLockedLayer true, so references on locked layers are
                                // still erased.
                                var erase2 = (Entity)tr.GetObject(id, OpenMode.ForWrite, false, true);
                                erase2.Erase();

                                // The swap has happened in both branches; only the tally differs.
                                if (truth)
                                {
                                    replaced++;
                                }
                                else
                                {
                                    skip++;
                                }
                            }
                            // Each follower sits in its own try, so a failure in one doesn't stop
                            // the others or prevent the commit.
                            if (rehome.Count > 0)
                            {
                                try { LandscapeSuite.Annotation.BlockTagPlacer.Rehome(db, tr, rehome); }
                                catch { }
                                try { PieceRuns.Rehome(db, tr, rehome); }
                                catch { }
                                try
                                {
                                    // The flag is the inverse of AutoFix.Asks("replaced"). Only
                                    // when it is true is an AutoFix record written, naming the
                                    // followed count and the new handles, e.g. "… — 1 tag followed
                                    // …" or "… — 3 tags …".
                                    bool restyleVanishIsNews = !AutoFix.Asks("replaced");
                                    int followed = CalloutPlacer.FollowReplaced(db, tr, rehome,
                                                                                plant.Id, plant.Name,
                                                                                vanishIsNews: restyleVanishIsNews);
                                    if (followed > 0 && restyleVanishIsNews)
                                        AutoFix.Record("replaced", DrawingOf.Path(db),
                                            plant.Name + " — " + followed.ToString() + " tag"
                                            + (followed == 1 ? "" : "s") + " followed the new symbol",
                                            rehome.Values);
                                }
                                catch (System.Exception fx)
                                {
                                    Fault.Note("RestyleSymbol — tags follow", fx);
                                }
                            }
                        }
                    }
                    // Commit is reached only when no early return happened.
                    tr.Commit();
                }
            }
            finally
            {
                HostApplicationServices.WorkingDatabase = save;
            }

            // The early return path sets skipped itself; this is the normal path.
            skipped = skip;
            return replaced;
        }

        /// <summary>
        /// Prompts for blocks or hatches depending on the target's kind. It then replaces every
        /// model-space entity that shares a match key with any selected one, not just the picked
        /// objects, and reports the count in the command line.
        /// </summary>
        public static int ReplaceSelected(CategorySymbol target, string insertLayer,
                                          double spreadMeters, BlockDef plant)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            Editor ed = doc.Editor;
            // Focus is moved to the drawing view so the selection prompt takes input there; any
            // failure is ignored.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            bool wantHatch = target != null && target.IsHatch;
            var opts = new PromptSelectionOptions
            {
                MessageForAdding =
                    "\n" + Brand.LinePrefix + " Select " + (wantHatch ? "hatch(es)" : "block(s)")
                    + " to REPLACE with \"" + plant.Name + "\" (every matching one is swapped): "
            };
            // The DxfCode.Start filter lets the user pick only INSERT or only HATCH entities,
            // matching the target kind.
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, wantHatch ? "HATCH" : "INSERT") });
            PromptSelectionResult sel = ed.GetSelection(opts, filter);
            if (sel.Status != PromptStatus.OK) return 0;

            int replaced = 0;
            CommandBridge.RunInDocument((doc2, tr) =>
            {
                BlockTableRecord ms = ModelSpace(doc2.Database, tr);
                // Keys are de-duplicated, so selecting ten copies of one plant yields a single
                // key.
                var keys = new HashSet<string>();
                foreach (ObjectId sid in sel.Value.GetObjectIds())
                {
                    Entity e = tr.GetObject(sid, OpenMode.ForRead) as Entity;
                    string k = MatchKey(e, tr);
                    if (k != null) keys.Add(k);
                }
                // When nothing selected has a key, no replacement runs, but the message below
                // still reports 0.
                if (keys.Count == 0) return;

                var ids = new List<ObjectId>();
                foreach (ObjectId id in ms)
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    string k = MatchKey(e, tr);
                    if (k != null && keys.Contains(k)) ids.Add(id);
                }

                // reuseBlockScale false: new references get the uniform scale worked out from
                // units and spread.
                replaced = ReplaceEach(doc2, tr, ms, ids, target, plant, spreadMeters, insertLayer,
                                       reuseBlockScale: false);
                Application.UpdateScreen();
            });

            ed.WriteMessage("\n" + Brand.LinePrefix + " {0} entity(ies) replaced with {1}.\n", replaced, plant.Name);
            return replaced;
        }

        /// <summary>
        /// For callers that already hold a transaction and an id list. Any missing argument returns
        /// 0 without touching the drawing. aboutMiddle places new references at the centre of the
        /// old extents.
        /// </summary>
        public static int ReplaceInPlace(Document doc, Transaction tr, List<ObjectId> ids,
                                         CategorySymbol target, BlockDef item,
                                         double spreadMeters, string insertLayer,
                                         ActPulse pulse = null,
                                         bool aboutMiddle = false)
        {
            if (doc == null || tr == null || ids == null || ids.Count == 0 || target == null || item == null) return 0;
            BlockTableRecord ms = ModelSpace(doc.Database, tr);
            return ReplaceEach(doc, tr, ms, ids, target, item, spreadMeters, insertLayer,
                               reuseBlockScale: false, pulse: pulse,
                               aboutMiddle: aboutMiddle);
        }

        /// <summary>
        /// Core swap for both blocks and hatches. For block targets it resolves one definition and
        /// one scale up front, then rebuilds each entity. Sources are erased only after their
        /// replacement exists, and every success adds an old→new handle pair that is pushed to
        /// annotations after the loop. Hatches that can't be rebuilt are kept and reported.
        /// </summary>
        private static int ReplaceEach(Document doc, Transaction tr, BlockTableRecord ms,
                                       List<ObjectId> ids, CategorySymbol target,
                                       BlockDef plant, double spreadMeters,
                                       string insertLayer, bool reuseBlockScale,
                                       ActPulse pulse = null,
                                       bool aboutMiddle = false)
        {
            Database db = doc.Database;
            int replaced = 0, hatchSkipped = 0, loopUnreadable = 0, buildFailed = 0;
            // LastRehome is cleared first so an early return doesn't leave the previous run's map
            // in place.
            LastRehome = null;
            var rehome = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ObjectId defId = ObjectId.Null;
            double scale = 1.0;
            // worn starts as the requested id; only the block path uses it, while hatch identity
            // XData is written with null in that position.
            string worn = target.Id;

            if (!target.IsHatch)
            {
                var pdef = new BlockDef();
                pdef.Id               = plant.Id;
                pdef.CategoryId       = plant.CategoryId;
                pdef.Domain           = plant.Domain;
                // A block already made for the target lends its name; otherwise the name is the
                // pattern "LS_P_*".
                pdef.Name             = target.Made != null ? target.Made.Name : "LS_P_*";
                pdef.SourceRelPath    = target.SourceRelPath;
                pdef.Units            = target.Units;
                pdef.IsDynamic        = target.IsDynamic;
                pdef.MadeBlock        = target.Made;
                pdef.SymbolId         = target.Id;
                // Carry the kind's OWN light-look link across a style switch
                // — a “Small fern” must come out a Small fern, not the clump
                // the target style merely happens to offer.
                pdef.PlacementLightVariantId = plant.PlacementLightVariantId;
                // When no block was made for the target and every selected object
                // is already this item, resolve the definition through the shared
                // wear path.
                defId = target.Made == null && AllOfItem(tr, ids, plant.Id)
                    ? PlacementDefinitions.Wear(db, tr, pdef)
                    : EnsureBlockDef(db, tr, pdef);
                // No definition means nothing can be placed, so the run ends before any entity is
                // touched.
                if (defId.IsNull)
                {
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Symbol file not found.\n");
                    return 0;
                }
                // The definition actually taken — this row's identity must say
                // which symbol was worn, not the style's requested id.
                worn = SymbolTruth.Worn(target.Id, pdef.SymbolId, pdef.SymbolUnknown);
                // Missing drawing units also end the run with 0, before any entity is changed.
                string drawingUnits = DrawingUnits(db, doc.Editor);
                if (drawingUnits == null) return 0;
                // A symbol with units other than "unitless" is scaled from its units to the
                // drawing's.
                if (pdef.Units != null && pdef.Units != "unitless")
                    scale = UnitScale.Factor(pdef.Units, drawingUnits);

                // A positive spread rescales so one symbol unit spans spreadMeters. For example,
                // if MetersPer gives 0.001 for the units and the spread is 1.5, the factor is
                // multiplied by 1500. Zero or negative spread leaves the unit factor alone.
                if (spreadMeters > 0)
                {
                    double symUnit = (pdef.Units != null && pdef.Units != "unitless")
                                     ? MetersPer(pdef.Units)
                                     : MetersPer(drawingUnits);
                    scale *= spreadMeters / symUnit;
                }

                // A light variant forces scale 1, overriding both unit and spread scaling.
                if (!string.IsNullOrEmpty(plant.PlacementLightVariantId))
                    scale = 1.0;
            }

            // The layer id is used only by new block references; hatches take a layer name
            // instead.
            ObjectId layerId = LayerState.Ensure(db, tr, insertLayer, 0);
            HatchPlacer.EnsureRegApp(db, tr);

            // Builds the five values [size, application, pattern, finish, variant id]. For the
            // same plant (case-insensitive, null as empty) with a chosen size id, the plant's
            // chosen values are used. For the same plant without one, the entity's own tags and
            // variant are used. For any other plant, the plant's defaults and VariantIdOf(plant)
            // are used.
            Func<Entity, string[]> carryOf = ent0 =>
            {
                bool sameKind = string.Equals(PlantIdOfEntity(ent0) ?? "", plant.Id ?? "",
                                              StringComparison.OrdinalIgnoreCase);
                if (sameKind && !string.IsNullOrEmpty(plant.PlacementSizeId))
                    return new[] { plant.PlacementSize, plant.PlacementApp,
                                   plant.PlacementPattern, plant.PlacementFinish, plant.PlacementSizeId };
                if (sameKind)
                {
                    string d, a, p, fs;
                    ReadPlacementTags(ent0, out d, out a, out p, out fs);
                    return new[] { d, a, p, fs, HatchPlacer.ReadVariantId(ent0) };
                }
                else
                    return new[] { plant.PlacementSize, plant.PlacementApp, plant.PlacementPattern,
                                   plant.PlacementFinish, HatchPlacer.VariantIdOf(plant) };
            };

            int tick = 0;
            foreach (ObjectId id in ids)
            {
                // Ticks run 1 to ids.Count, counting skipped ids as well.
                if (pulse != null)
                    pulse.Tick(++tick, ids.Count);

                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;

                if (target.IsHatch)
                {
                    // A non-hatch entity can't become a hatch; it is counted under hatchSkipped
                    // and left untouched.
                    var hSrc = e as Hatch;
                    if (hSrc == null) { hatchSkipped++; continue; }
                    // An empty insertLayer keeps the source hatch's own layer.
                    string layer = string.IsNullOrEmpty(insertLayer) ? e.Layer : insertLayer;
                    // An associative hatch is replaced by a NEW associative hatch
                    // bound to the SAME boundary object(s); any other hatch is
                    // rebuilt from its own explicit loops. The original is erased
                    // ONLY after the new one is built.
                    ObjectId nh = ObjectId.Null;
                    try
                    {
                        if (hSrc.Associative)
                        {
                            // The associative path is tried only when boundary objects are
                            // actually attached; an empty collection falls through to the loop
                            // copy.
                            ObjectIdCollection assoc0 = hSrc.GetAssociatedObjectIds();
                            if (assoc0 != null && assoc0.Count > 0)
                                nh = HatchPlacer.CreateAssociativeHatch(
                                    tr, ms, db, target, assoc0, layer, plant.Id, plant.Name);
                        }
                    }
                    catch { /* defensive — fall through to explicit-profile path */ }

                    if (nh.IsNull)
                    {
                        // Never build a “replacement” from a part-read outline.
                        // An unreadable loop is LOUD and the ORIGINAL is kept.
                        var loops = new List<HatchPlacer.LoopCopy>();
                        // A loop that can't be fully read leaves the source in place and is
                        // reported in the loopUnreadable message.
                        if (!HatchPlacer.ExtractLoops(hSrc, out loops))
                        {
                            loopUnreadable++;
                            continue;
                        }
                        nh = HatchPlacer.CreateHatchLike(tr, ms, db, target, hSrc, loops, layer,
                                                         plant.Id, plant.Name);
                    }
                    // A hatch that could NOT be rebuilt must NOT be erased —
                    // the original stays EXACTLY AS IT WAS, loudly.
                    if (nh.IsNull) { buildFailed++; continue; }

                    // Carry the literal placement identity across the style switch — clone,
                    // never forge (boundary-gate XData via IdentityXData).
                    try
                    {
                        string[] cg = carryOf(hSrc);
                        string hatchKind;
                        int hatchSide;
                        // The source's side is carried over when its hatch identity reads;
                        // otherwise -1.
                        int hatchIdOf = HatchPlacer.ReadHatchIdentity(hSrc,
                                                out hatchKind,
                                                out hatchSide) ? hatchSide : -1;
                        // The new hatch is opened with forceOpenOnLockedLayer so its XData can be
                        // written even on a locked layer; a failure here keeps the hatch without
                        // carried identity.
                        var nhEnt = tr.GetObject(nh, OpenMode.ForWrite, false, true) as Entity;
                        if (nhEnt != null)
                            nhEnt.XData = LandscapeSuite.Drawing.SiteUse.UsageCarry.Keep(hSrc, HatchPlacer.IdentityXData(
                                plant.Id, plant.Name, cg[0], cg[1], cg[2], cg[3],
                                hatchIdOf, null, cg[4], HatchPlacer.JobOfPlacement(hSrc)));
                    }
                    catch { }

                    // RE-HOME: this hatch's callout line + label points at it by
                    // HANDLE; when the object is replaced, the rep must move to
                    // the REPLACEMENT's handle or the tag stops pairing with it.
                    try { rehome[hSrc.Handle.ToString()] = nh.Handle.ToString(); }
                    catch { }

                    // Erasing comes last, only after the replacement exists and its handle is
                    // mapped.
                    var eraseH = (Entity)tr.GetObject(id, OpenMode.ForWrite, false, true);
                    eraseH.Erase();
                    replaced++;
                    continue;
                }

                var srcBr = e as BlockReference;
                // When the target is a block, a hatch or other non-block source is likewise
                // counted as skipped.
                if (srcBr == null) { hatchSkipped++; continue; }

                // The middle point is used only when aboutMiddle is set and the plant has no light
                // variant; otherwise the old insertion point is kept.
                BlockReference br = new BlockReference(
                    (aboutMiddle && string.IsNullOrEmpty(plant.PlacementLightVariantId))
                        ? MiddleOf(srcBr) : srcBr.Position,
                    defId)
                {
                    // Rotation always carries over; scale is either copied per axis or the uniform
                    // factor computed above.
                    Rotation = srcBr.Rotation,
                    ScaleFactors = reuseBlockScale ? srcBr.ScaleFactors
                                                   : new Scale3d(scale)
                };
                if (!layerId.IsNull) br.LayerId = layerId;

                ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                // The source's attribute texts are gathered by tag (case-insensitive, first
                // non-erased wins) and handed to FillAttributes. A failure is logged and the
                // replacement still goes ahead.
                try
                {
                    var blk = tr.GetObject(defId, OpenMode.ForRead) as BlockTableRecord;
                    if (blk != null && blk.HasAttributeDefinitions)
                    {
                        var srcAtts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (ObjectId aid in srcBr.AttributeCollection)
                        {
                            var ar = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference;
                            if (ar != null && !ar.IsErased && !srcAtts.ContainsKey(ar.Tag))
                                srcAtts[ar.Tag] = ar.TextString;
                        }
                        FillAttributes(tr, blk, br, plant, srcAtts);
                    }
                }
                catch (Exception ex) { Fault.Note("ReplaceEach — attributes", ex); }

                // Identity uses side -1 and the worn symbol id, passed through UsageCarry.Keep
                // with the source reference.
                string[] carry = carryOf(srcBr);
                br.XData = LandscapeSuite.Drawing.SiteUse.UsageCarry.Keep(srcBr, HatchPlacer.IdentityXData(
                                plant.Id, plant.Name, carry[0], carry[1], carry[2], carry[3],
                                -1, worn, carry[4],
                                HatchPlacer.JobOfPlacement(srcBr)));

                // RE-HOME: block counterpart of the hatch wiring — follow the
                // replaced object to its NEW handle (see the hatch branch).
                try { rehome[srcBr.Handle.ToString()] = br.Handle.ToString(); }
                catch { }

                // The source reference is opened for write even on a locked layer and erased after
                // its replacement is in place.
                var erase2 = (Entity)tr.GetObject(id, OpenMode.ForWrite, false, true);
                erase2.Erase();
                ++replaced;
            }

            // RE-HOME: every replaced object (hatch OR block) has a rehome entry
            // oldHandle → replacementHandle. Push that map once to the block
            // tags, to PieceRuns and to the callouts, so nothing silently
            // loses its link.
            LastRehome = rehome;
            // The map is stored before it is pushed, so callers can read it even if a follower
            // fails.
            if (rehome.Count > 0)
            {
                try { LandscapeSuite.Annotation.BlockTagPlacer.Rehome(db, tr, rehome); }
                catch { }
                try { PieceRuns.Rehome(db, tr, rehome); }
                catch { }
                try
                {
                    // As in the restyle path, the AutoFix record is written only when
                    // Asks("replaced") is false and some callouts followed.
                    bool symbolVanishIsNews = !AutoFix.Asks("replaced");
                    int followed = CalloutPlacer.FollowReplaced(db, tr, rehome,
                                                                plant.Id, plant.Name,
                                                                vanishIsNews:
                                                                    symbolVanishIsNews);
                    if (followed > 0 && symbolVanishIsNews)
                        AutoFix.Record("replaced", DrawingOf.Path(db),
                            plant.Name + " — " + followed.ToString() + " tag"
                            + (followed == 1 ? "" : "s") + " followed the replaced plant",
                            rehome.Values);
                }
                catch (System.Exception fx)
                {
                    Fault.Note("ReplaceSelected — tags follow", fx);
                }
            }

            // Each kind of skip gets its own command-line line, printed only when its count is
            // above zero.
            if (hatchSkipped > 0)
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " {0} skipped (block↔hatch can't cross-replace).\n", hatchSkipped);
            if (loopUnreadable > 0)
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " {0} hatch(es) were LEFT EXACTLY AS THEY ARE — their boundary could not be read in full, and a replacement built on a part-read outline would carry the wrong m² with the original gone. Nothing was erased.\n", loopUnreadable);
            if (buildFailed > 0)
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " {0} hatch(es) were LEFT EXACTLY AS THEY ARE — the replacement could not be created (pattern missing?), so the original was kept rather than erased for nothing.\n", buildFailed);
            return replaced;
        }

        /// <summary>
        /// Reads the four placement tags; every output stays null when the tags are missing or
        /// reading them throws.
        /// </summary>
        private static void ReadPlacementTags(Entity ent, out string size, out string app,
                                              out string pattern, out string finish)
        {
            size = app = pattern = finish = null;
            try
            {
                var t = CountEngine.PlacementTags(ent);
                if (t == null) return;
                string v;
                if (t.TryGetValue("dimensions", out v)) size = v;
                if (t.TryGetValue("application", out v)) app = v;
                if (t.TryGetValue("laying_pattern", out v)) pattern = v;
                if (t.TryGetValue("finish", out v)) finish = v;
            }
            catch { }
        }

        /// <summary>
        /// Key used to match a selection against model space. A plant id wins over everything else.
        /// Otherwise a block name (the base definition for dynamic blocks, so their anonymous
        /// variants match) or a hatch pattern name is used. Prefixes keep the three kinds from
        /// colliding: "plant:X", "block:X", "hatch:X".
        /// </summary>
        private static string MatchKey(Entity ent, Transaction tr)
        {
            if (ent == null) return null;
            string pid = PlantIdOfEntity(ent);
            if (pid != null) return "plant:" + pid;
            var br = ent as BlockReference;
            if (br != null)
            {
                try
                {
                    ObjectId cat = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                    BlockTableRecord rec = (BlockTableRecord)tr.GetObject(cat, OpenMode.ForRead);
                    // References to xrefs or layout records get no key, so they never match and
                    // are never replaced.
                    if (rec.IsFromExternalReference || rec.IsLayout) return null;
                    return "block:" + rec.Name;
                }
                catch { return null; }
            }
            var hat = ent as Hatch;
            if (hat != null)
            {
                try { return "hatch:" + hat.PatternName; }
                catch { return null; }
            }
            return null;
        }
    }
}
