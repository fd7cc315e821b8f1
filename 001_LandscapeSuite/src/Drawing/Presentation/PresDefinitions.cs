/*
 * Builds, for each species in a presentation scene, one block definition that holds the library
 * symbol plus a generated "Look", and moves that species' block references onto it. Dress runs the
 * whole sequence per species, all inside the caller's transaction. It makes sure the layers exist,
 * copies or reuses the definition and retargets instances. It then erases the old Look, moves the
 * symbol entities to LS-PRES-SYMBOL, measures the symbol, draws the new Look, shifts it onto the
 * base point and forces the references to redraw. The Look is drawn from a PresForm whose outlines
 * are in unit coordinates, scaled by half the symbol diameter. Each definition's Comments string
 * carries a "src:" source name that RefreshSymbol later reads back through SourceNameOf.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;

namespace LandscapeSuite.Drawing.Presentation
{
    // The block definitions, and the copying of them.
    public static class PresDefinitions
    {
        /// <summary>
        /// The layer that holds the library symbol's entities, matched case-insensitively. Strip
        /// and MoveToOrigin skip it, SymbolDiameter measures only it, and RefreshSymbol erases only
        /// it.
        /// </summary>
        private const string SymbolLayer = "LS-PRES-SYMBOL";

        // Copy every species' definition from the shipped library and point its
        // instances at the copy. Idempotent.
        //
        // Returns a report, not a count.
        public static PresDressReport Dress(Database db, Transaction tr, PresScene scene,
                                            PresPalette palette, PresRecord record)
        {
            // Without refresh, an existing definition keeps its symbol entities and only its Look
            // is redrawn.
            return Dress(db, tr, scene, palette, record, false);
        }
        /// <summary>
        /// The work for each species runs in its own try, so one failing species is counted in
        /// Skipped and the loop moves on. Entities already changed for that species stay in the
        /// transaction unless the caller aborts it.
        /// </summary>
        public static PresDressReport Dress(Database db, Transaction tr, PresScene scene,
                                            PresPalette palette, PresRecord record, bool refresh)
        {
            PresDressReport report = new PresDressReport();
            // Opened for write because Clone adds a new record to the block table.
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            // Runs before any drawing so every layer name used below exists, and so locked
            // presentation layers are unlocked before Strip tries to erase from them.
            EnsureLayers(db, tr, scene);
            foreach (PresSceneSpecies g in scene.Species)
            {
                try
                {
                    // A species with no instances is skipped: no definition is made and it is not
                    // counted anywhere in the report.
                    if (g.Instances.Count == 0) continue;
                    // The dynamic-block check only applies while no copy exists yet. If reading
                    // the source fails, the empty catch lets the species go on to Clone, which
                    // opens the same source again.
                    if (!bt.Has(g.DefinitionName))
                    {
                        // A dynamic block keeps its own shape and is not copied.
                        try
                        {
                            BlockTableRecord source = (BlockTableRecord)tr.GetObject(g.SourceDefinition, OpenMode.ForRead);
                            if (source.IsDynamicBlock)
                            {
                                // The species is counted as Dynamic, not in Species or Instances,
                                // and its instances stay on the library definition.
                                report.Dynamic++;
                                report.Notes.Add(g.Species.Name + " — a dynamic symbol, left as it is");
                                continue;
                            }
                        }
                        catch { }
                    }
                    ObjectId defId;
                    // An existing copy is reused. With refresh on, its symbol entities are
                    // replaced, and Refreshed counts only the calls that returned true.
                    if (bt.Has(g.DefinitionName)) { defId = bt[g.DefinitionName];
                        if (refresh && RefreshSymbol(db, tr, bt,
                            (BlockTableRecord)tr.GetObject(defId, OpenMode.ForWrite))) report.Refreshed++;
                    }
                    else defId = Clone(db, tr, bt, g);

                    foreach (PresInstance ins in g.Instances)
                    {
                        // Instances already on the copy are left alone, which is what makes a
                        // second Dress run move nothing.
                        if (ins.Definition == defId) continue;
                        try
                        {
                            BlockReference br = (BlockReference)tr.GetObject(ins.Id, OpenMode.ForWrite);
                            br.BlockTableRecord = defId;
                            ins.Definition = defId;
                            report.Retargeted++;
                        }
                        catch (Exception ex)
                        {
                            report.Skipped++;
                            // Skipped is shared with whole-species failures, so the cap of three
                            // logged notes counts both kinds of failure together.
                            if (report.Skipped <= 3) Fault.Note("PresDefinitions — " + g.Species.Name + " · one instance was not moved to its definition", ex);
                        }
                    }

                    // The scene holds one definition per species; draw the look
                    // once, into it.
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForWrite);
                    // Strip runs first and throws if any old Look entity cannot be erased. The
                    // species then drops to the outer catch instead of getting a second Look drawn
                    // over the old one.
                    Strip(tr, btr);
                    // On a first dress the cloned entities still sit on the library's layers, so
                    // this moves them onto LS-PRES-SYMBOL. Later runs find them there already and
                    // leave them alone.
                    SymbolToItsLayer(db, tr, btr, g);
                    // The symbol's own size, read after the strip. If nothing was
                    // measured, the previous value stands.
                    double blockD = SymbolDiameter(tr, btr);
                    // A zero result means no symbol entity could be measured, so the last stored
                    // diameter stays in effect for Draw.
                    if (blockD > 0) g.BlockDiameter = blockD;
                    // The median instance scale turns the species height in metres into block
                    // units, so shadows suit most instances, not only the largest or smallest.
                    double midScale = MedianScale(g);
                    // Draw lays the whole Look out around (0,0) in block units, using
                    // BlockDiameter through rb.
                    Draw(db, tr, btr, g, scene.MetresPerUnit, midScale, record);
                    // Draw centres the Look on (0,0). This shifts it onto the definition's base
                    // point, which is the point SymbolDiameter measured the symbol from.
                    MoveToOrigin(tr, btr);
                    // Runs only after every change to this definition's contents is done.
                    SafeExtents.Forget(defId);
                    // The comment is rebuilt every time. The "src:" name is carried over from the
                    // previous comment (Clone wrote it on the first pass), and the record's
                    // signature, or the shipped "pencil" record's when none is given, is appended.
                    // A missing src becomes an empty name, which later makes RefreshSymbol return
                    // false.
                    try { string src = SourceNameOf(btr); btr.Comments = "Landscape Suite — " + g.Species.Name + " with its Look · src:" + (src ?? "") + " · " + (record ?? PresRecord.ShippedByKey("pencil")).GeometrySignature(); }
                    catch { }
                    // Touch the references to this definition so they redraw.
                    try
                    {
                        // The two true flags ask only for direct references and force their ids to
                        // be valid. Each reference's failure is swallowed so one bad reference
                        // does not stop the rest.
                        foreach (ObjectId rid in btr.GetBlockReferenceIds(true, true))
                        {
                            try
                            {
                                BlockReference r = tr.GetObject(rid, OpenMode.ForWrite) as BlockReference;
                                if (r != null && !r.IsErased)
                                {
                                    // Marks the reference's graphics as changed so its display
                                    // picks up the new definition contents.
                                    r.RecordGraphicsModified(true);
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                    // Reached only after every step above has succeeded. Instances adds the
                    // species' full instance count, including any instance that failed to
                    // retarget.
                    report.Species++;
                    report.Instances += g.Instances.Count;
                }
                catch (Exception ex)
                {
                    // Any exception here, including Strip's, counts the whole species once as
                    // Skipped and adds a note to the report.
                    report.Skipped++;
                    report.Notes.Add(g.Species.Name + " — not dressed");
                    Fault.Note("PresDefinitions — " + g.Species.Name + " was not dressed", ex);
                }
            }
            return report;
        }

        // Point one species' instances at its definition copy.
        //
        // Returns how many instances were moved. Idempotent: an instance already on
        // the copy is left alone.
        public static int Retarget(Transaction tr, BlockTable bt, PresSceneSpecies g)
        {
            // Never creates a copy: with no definition of that name there is nothing to point at,
            // so the result is 0.
            if (!bt.Has(g.DefinitionName)) return 0;
            ObjectId id = bt[g.DefinitionName];
            int moved = 0;
            foreach (PresInstance ins in g.Instances)
            {
                if (ins.Definition == id) continue;
                try
                {
                    BlockReference br = (BlockReference)tr.GetObject(ins.Id, OpenMode.ForWrite);
                    br.BlockTableRecord = id;
                    ins.Definition = id;
                    moved++;
                }
                catch (Exception ex) { Fault.Note("PresDefinitions.Retarget — " + g.Species.Name, ex); }
            }
            return moved;
        }

        // Shift the drawn Look (not the symbol) by the definition's origin.
        private static void MoveToOrigin(Transaction tr, BlockTableRecord btr)
        {
            Point3d origin = btr.Origin;
            // An origin within 1e-9 of zero on every axis needs no shift.
            if (Math.Abs(origin.X) < 1e-9 && Math.Abs(origin.Y) < 1e-9 && Math.Abs(origin.Z) < 1e-9) return;
            Matrix3d shift = Matrix3d.Displacement(origin.GetAsVector());
            foreach (ObjectId id in btr)
            {
                try
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e.IsErased) continue;
                    // Only Look entities move: anything on a foreign layer or on LS-PRES-SYMBOL
                    // keeps its place.
                    if (!PresLayers.IsOurs(e.Layer) || string.Equals(e.Layer, SymbolLayer, StringComparison.OrdinalIgnoreCase)) continue;
                    // The entity was opened for read while scanning and must be upgraded before
                    // TransformBy can change it.
                    e.UpgradeOpen();
                    e.TransformBy(shift);
                }
                catch (Exception ex) { Fault.Note("PresDefinitions.MoveToOrigin", ex); }
            }
        }

        /// <summary>
        /// Returns the upper median of the instance scales: {1, 2, 3, 4} sorts to index 4/2 = 2,
        /// giving 3. A species with no instances yields 1.
        /// </summary>
        private static double MedianScale(PresSceneSpecies g)
        {
            List<double> scales = new List<double>();
            foreach (PresInstance ins in g.Instances) scales.Add(ins.Scale);
            scales.Sort();
            return scales.Count != 0 ? scales[scales.Count / 2] : 1;
        }

        /// <summary>
        /// The new record gets the species' definition name and copies the source's base point and
        /// units, so existing instance positions still line up. It must be added to the block table
        /// and the transaction before DeepCloneObjects, because the clones need its id as their
        /// owner. An empty source gives an empty definition.
        /// </summary>
        private static ObjectId Clone(Database db, Transaction tr, BlockTable bt, PresSceneSpecies g)
        {
            BlockTableRecord source = (BlockTableRecord)tr.GetObject(g.SourceDefinition, OpenMode.ForRead);
            BlockTableRecord copy = new BlockTableRecord();
            copy.Name = g.DefinitionName;
            copy.Origin = source.Origin;
            copy.Units = source.Units;
            copy.Comments = "Landscape Suite — " + g.Species.Name + " with its Look · src:" + source.Name;
            ObjectId copyId = bt.Add(copy);
            tr.AddNewlyCreatedDBObject(copy, true);
            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (ObjectId id in source) ids.Add(id);
            if (ids.Count > 0)
            {
                IdMapping map = new IdMapping();
                // The copied entities keep their source layers here; Dress later moves them to
                // LS-PRES-SYMBOL.
                db.DeepCloneObjects(ids, copyId, map, false);
            }
            return copyId;
        }

        /// <summary>
        /// Reads the text after the first "src:" up to the next " · ", trimmed. For "Landscape
        /// Suite — Oak with its Look · src:TREE-A · geo:x" it returns "TREE-A". If there is no
        /// "src:" it returns null, and with no later separator it returns the rest of the string.
        /// </summary>
        public static string SourceNameOf(BlockTableRecord btr)
        {
            try
            {
                string c = btr.Comments ?? "";
                int i = c.IndexOf("src:", StringComparison.Ordinal);
                if (i < 0) return null;
                string rest = c.Substring(i + 4);
                int j = rest.IndexOf(" · ", StringComparison.Ordinal);
                return (j < 0 ? rest : rest.Substring(0, j)).Trim();
            }
            catch { return null; }
        }

        // The old symbol is erased and a fresh one copied from the library; nothing
        // else is touched. False when the library has no definition to copy from.
        private static bool RefreshSymbol(Database db, Transaction tr, BlockTable bt, BlockTableRecord own)
        {
            string source = SourceNameOf(own);
            // The source must be a definition in the same drawing's block table; a missing or
            // empty name leaves the copy unchanged.
            if (string.IsNullOrEmpty(source) || !bt.Has(source)) return false;
            BlockTableRecord src = (BlockTableRecord)tr.GetObject(bt[source], OpenMode.ForRead);
            // Ids are gathered first and erased in a second loop, so the record is not changed
            // while it is being enumerated.
            List<ObjectId> old = new List<ObjectId>();
            foreach (ObjectId id in own)
            {
                try
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e != null && string.Equals(e.Layer, SymbolLayer, StringComparison.OrdinalIgnoreCase)) old.Add(id);
                }
                catch { }
            }
            foreach (ObjectId id in old)
            {
                try { ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase(); }
                catch (Exception ex)
                {
                    Fault.Note("PresDefinitions.RefreshSymbol — the old copy was not erased", ex);
                    // Stops at the first erase that fails. Entities already erased stay erased and
                    // nothing new is copied in.
                    return false;
                }
            }
            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (ObjectId id in src) ids.Add(id);
            if (ids.Count > 0)
            {
                IdMapping map = new IdMapping();
                // The fresh copies land on their library layers. Dress then runs Strip and
                // SymbolToItsLayer on this same record, which moves them to LS-PRES-SYMBOL.
                db.DeepCloneObjects(ids, ((DBObject)own).ObjectId, map, false);
            }
            return true;
        }

        // Entities that are not on our layers move to LS-PRES-SYMBOL and keep the
        // colour they showed: their layer's colour, or the first instance's colour
        // for layer 0 and ByBlock.
        private static void SymbolToItsLayer(Database db, Transaction tr, BlockTableRecord btr, PresSceneSpecies g)
        {
            // The first instance stands in for every instance when working out the colour the
            // symbol showed.
            PresInstance first = g.Instances.Count > 0 ? g.Instances[0] : null;
            Color shown = null;
            try
            {
                if (first != null)
                {
                    BlockReference br = (BlockReference)tr.GetObject(first.Id, OpenMode.ForRead);
                    LayerTableRecord layer = (LayerTableRecord)tr.GetObject(br.LayerId, OpenMode.ForRead);
                    // Both ByLayer and ByBlock on the reference resolve to the colour of the
                    // reference's own layer; an explicit colour is kept as it is. Any failure
                    // leaves shown null.
                    shown = br.Color.IsByLayer ? layer.Color : br.Color.IsByBlock ? layer.Color : br.Color;
                }
            }
            catch { }
            foreach (ObjectId id in btr)
            {
                try
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Non-entities and entities already on a layer that IsOurs accepts are left as
                    // they are, so a second run changes nothing.
                    if (e == null || PresLayers.IsOurs(e.Layer)) continue;
                    e.UpgradeOpen();
                    if (e.Color.IsByLayer)
                    {
                        Color layerColor = null;
                        // Layer "0" inside a block shows the inserting reference's properties, so
                        // its colour is taken from the first instance. The name match is exact and
                        // case-sensitive.
                        if (string.Equals(e.Layer, "0", StringComparison.Ordinal)) layerColor = shown;
                        else
                        {
                            try
                            {
                                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                                if (lt.Has(e.Layer))
                                    layerColor = ((LayerTableRecord)tr.GetObject(lt[e.Layer], OpenMode.ForRead)).Color;
                            }
                            catch { }
                        }
                        // If no colour could be found, the entity stays ByLayer and will take
                        // LS-PRES-SYMBOL's colour once its layer changes below.
                        if (layerColor != null) e.Color = layerColor;
                    }
                    else if (e.Color.IsByBlock && shown != null)
                    {
                        e.Color = shown;
                    }
                    // The layer is changed only after the colour has been fixed, because the
                    // ByLayer lookup above reads the entity's original layer.
                    e.Layer = SymbolLayer;
                }
                catch (Exception ex)
                {
                    Fault.Note("PresDefinitions — a symbol entity was not moved to LS-PRES-SYMBOL", ex);
                }
            }
        }

        /// <summary>
        /// Returns the largest distance of any point from (0,0). For points (0.6, 0.8) and (0.3, 0)
        /// it returns 1. An empty array gives 0.
        /// </summary>
        private static double Reach(Pt[] o)
        {
            double r = 0;
            foreach (Pt p in o) r = Math.Max(r, Math.Sqrt(p.X * p.X + p.Y * p.Y));
            return r;
        }

        // The "geo:" part of a definition's comment.
        public static string SignatureOf(BlockTableRecord btr)
        {
            try
            {
                string c = btr.Comments ?? "";
                int i = c.IndexOf("geo:", StringComparison.Ordinal);
                return i < 0 ? "" : c.Substring(i);
            }
            catch { return ""; }
        }

        // The symbol's own size: how far the symbol entities reach from the origin,
        // taken at the 75th percentile and doubled into a diameter. Text, leaders
        // and dimensions are not counted.
        private static double SymbolDiameter(Transaction tr, BlockTableRecord btr)
        {
            // Distances are measured from the base point, before MoveToOrigin, so they match where
            // the symbol sits relative to insertion.
            Point3d origin = btr.Origin;
            List<double> reaches = new List<double>();
            foreach (ObjectId id in btr)
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                catch { continue; }
                if (e == null || !string.Equals(e.Layer, SymbolLayer, StringComparison.OrdinalIgnoreCase)) continue;
                if (e is DBText || e is MText || e is AttributeDefinition || e is Leader || e is MLeader || e is Dimension) continue;
                Extents3d ext;
                if (!SafeExtents.TryGet(e, out ext)) continue;
                // Takes the farthest of the four extents corners from the base point in the XY
                // plane. This is the entity's worst-case reach, not its true outline.
                double far = 0;
                foreach (double x in new double[] { ext.MinPoint.X, ext.MaxPoint.X })
                {
                    foreach (double y in new double[] { ext.MinPoint.Y, ext.MaxPoint.Y })
                    {
                        far = Math.Max(far, Math.Sqrt((x - origin.X) * (x - origin.X) + (y - origin.Y) * (y - origin.Y)));
                    }
                }
                // Entities with zero reach, such as a point exactly on the base point, are dropped
                // so they do not pull the percentile down.
                if (far > 1e-9) reaches.Add(far);
            }
            if (reaches.Count == 0) return 0;
            reaches.Sort();
            // With reaches {1, 2, 3, 4}, floor(4 × 0.75) = 3 picks 4, giving a diameter of 8. With
            // five reaches, floor(3.75) = 3 picks the fourth smallest, and Math.Min keeps a single
            // reach at index 0.
            return reaches[Math.Min(reaches.Count - 1, (int)Math.Floor(reaches.Count * 0.75))] * 2;
        }

        // Erase the previous Look (everything on our layers but the symbol).
        private static void Strip(Transaction tr, BlockTableRecord btr)
        {
            // Gathers the ids first, then erases them in a second pass, so the record is not
            // changed while it is being enumerated.
            List<ObjectId> old = new List<ObjectId>();
            foreach (ObjectId id in btr)
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                catch { continue; }
                if (e != null && PresLayers.IsOurs(e.Layer) && !string.Equals(e.Layer, SymbolLayer, StringComparison.OrdinalIgnoreCase))
                    old.Add(id);
            }
            int failed = 0;
            foreach (ObjectId id in old)
            {
                try { ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase(); }
                catch (Exception ex)
                {
                    // Only the first failure is logged; the count goes into the exception below.
                    if (failed++ == 0) Fault.Note("PresDefinitions — a definition's Look could not be stripped (a locked LS-PRES layer?)", ex);
                }
            }
            // Throwing here makes Dress skip drawing for this species, so two Looks are never left
            // stacked in one definition.
            if (failed > 0)
                throw new InvalidOperationException(failed.ToString() + " entities of the old Look could not be erased — unlock the LS-PRES layers");
        }

        public static void EnsureLayers(Database db, Transaction tr, PresScene scene)
        {
            // The fixed names are the layers Draw and its helpers assign. After this, shadow
            // layers are added for each quarter, and fill, bloom and ground-cover layers for each
            // species code. A repeated name is harmless: once added, the next check finds it and
            // skips it.
            List<string> names = new List<string>
            {
                "LS-PRES-EDGE", "LS-PRES-INNER", "LS-PRES-BRANCH", "LS-PRES-CENTRE", "LS-PRES-HATCH",
                "LS-PRES-CLUSTER", "LS-PRES-SHADE", "LS-PRES-BARE", "LS-PRES-CODE", "LS-PRES-TONE",
                "LS-PRES-FRAME", "LS-PRES-PLACE", "LS-PRES-SYMBOL", "LS-PRES-LIGHT", "LS-PRES-CENTREDOT",
                "LS-PRES-BUBBLE", "LS-PRES-NAME", "LS-PRES-GCSYM", "LS-PRES-SPOKES", "LS-PRES-LAWNTUFT",
                "LS-PRES-LAWNDOT", "LS-PRES-FINE", "LS-PRES-STRAND"
            };
            // Two layers per quarter, one for the solid shadow and one for its hatched version.
            foreach (string quarter in PresLayers.Quarters)
            {
                names.Add(PresLayers.Shadow(quarter));
                names.Add(PresLayers.ShadowHatched(quarter));
            }
            // A null scene still gets the fixed and shadow layers, but no per-species layers.
            if (scene != null)
            {
                foreach (PresSceneSpecies g in scene.Species)
                {
                    names.Add(PresLayers.Fill(g.Species.Code));
                    names.Add(PresLayers.Bloom(g.Species.Code));
                    names.Add(PresLayers.GcDisc(g.Species.Code));
                }
            }
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            foreach (string name in names)
            {
                // An existing layer is only unlocked; its colour, on/off state and plot flag are
                // left as the user set them. Unlock failures are ignored.
                if (lt.Has(name))
                {
                    try
                    {
                        LayerTableRecord existing = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForRead);
                        if (existing.IsLocked)
                        {
                            existing.UpgradeOpen();
                            existing.IsLocked = false;
                        }
                    }
                    catch { }
                    continue;
                }
                LayerTableRecord layer = new LayerTableRecord();
                layer.Name = name;
                // New layers are grey, except LS-PRES-SYMBOL, which gets ACI colour 7.
                layer.Color = name == SymbolLayer ? Color.FromColorIndex(ColorMethod.ByAci, 7) : Color.FromRgb(120, 120, 120);
                // New layers start switched off, so nothing shows until something turns them on.
                layer.IsOff = true;
                // Only LS-PRES-FRAME is created as non-plotting.
                layer.IsPlottable = name != "LS-PRES-FRAME";
                lt.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }
        }

        private static void Draw(Database db, Transaction tr, BlockTableRecord btr, PresSceneSpecies g,
                                 double metresPerUnit, double scale, PresRecord record)
        {
            PresSpecies sp = g.Species;
            // A null record falls back to a wobble of 0.02, scalloping on and the non-circle
            // outline.
            PresForm form = PresForms.Get(sp.Form, record != null ? record.Wobble : 0.02, record == null || record.Scallop, record != null && record.Outline == "circle");
            // Form outlines are in units where 1 is the crown radius, so every Scaled call
            // multiplies by rb, half the measured symbol diameter.
            double rb = g.BlockDiameter / 2;
            string code = sp.Code;
            // Height is converted into block units for one instance at the median scale, with each
            // divisor floored at 1e-6. Example: 10 m with 0.001 metres per unit at scale 1 gives
            // 10000 units.
            double height = sp.HeightM / Math.Max(1e-6, metresPerUnit) / Math.Max(1e-6, scale);
            // Shadow length is cut to 0.9 for palms, 0.55 for columnar forms and 0.7 for every
            // other form.
            double shadowFactor = sp.Form == "palm" ? 0.9 : sp.Form == "columnar" ? 0.55 : 0.7;

            // Sun shadows, one per quarter of the day.
            foreach (string quarter in PresLayers.Quarters)
            {
                // Ground-cover (Leaflets) and floating (Pads) forms get no sun shadows at all.
                if (form.Leaflets != null || form.Pads != null) break;
                double length = height * PresLayers.ShadowKOf(quarter) * shadowFactor;
                double dir = PresLayers.ShadowDir(quarter);
                double dx = length * Math.Cos(dir);
                double dy = length * Math.Sin(dir);
                // Each shadow is the crown outline moved by the shadow vector; palms use 0.8 of
                // the radius. The shadow is drawn twice, solid and hatched, on that quarter's two
                // layers.
                Pt[] shadow = form.Fronds != null ? Scaled(form.Outline, rb * 0.8, dx, dy) : Scaled(form.Outline, rb, dx, dy);
                Solid(tr, btr, shadow, PresLayers.Shadow(quarter));
                Pattern(tr, btr, shadow, PresLayers.ShadowHatched(quarter), rb * 0.09, 45);
            }

            // The special forms are checked in a fixed order: fronds, leaflets, leaves, pads. The
            // first one present draws its own Look plus the code bubble and returns, so none of
            // the crown drawing below runs.
            if (form.Fronds != null)
            {
                DrawPalm(tr, btr, form, rb, code);
                DrawCode(tr, btr, rb, code, sp.Name);
                return;
            }
            if (form.Leaflets != null)
            {
                DrawGcPlant(tr, btr, rb, code, record);
                // Ground-cover plants get a bubble half the usual size.
                DrawCode(tr, btr, rb * 0.5, code, sp.Name);
                return;
            }
            if (form.Leaves != null)
            {
                DrawRosette(tr, btr, form, rb, code);
                DrawCode(tr, btr, rb, code, sp.Name);
                return;
            }
            if (form.Pads != null)
            {
                DrawFloating(tr, btr, form, rb, sp);
                DrawCode(tr, btr, rb, code, sp.Name);
                return;
            }

            Pt[] outline = Scaled(form.Outline, rb, 0, 0);
            // Loose fill replaces the single fill with three translucent and opaque envelopes plus
            // soft shade and light blobs. It also turns off the clipped shade and light crescents
            // further down.
            bool loose = record != null && record.Fill == "loose";
            double pm = PresLayers.ShadowDir("PM");
            if (loose)
            {
                double reach = Reach(form.Outline);
                double wobble = Math.Max(0.05, record.Wobble * 1.4);
                // The envelope offset is 0.06 rb toward the afternoon shadow direction, so rb 2
                // gives 0.12, and each inner layer moves it back toward the centre.
                double ox = 0.06 * rb * Math.Cos(pm);
                double oy = 0.06 * rb * Math.Sin(pm);
                int count = form.Outline.Length;
                // The three fills use envelopes at 1.1, 1.02 and 0.9 of the outline's reach, with
                // transparency 72, 40, then the layer's own. Fixed seeds 29 to 43 make every
                // redraw come out the same.
                Solid(tr, btr, Scaled(PresForms.Envelope(new[] { new double[] { 0, 0, reach * 1.1 } }, count, wobble, 29), rb, ox, oy), PresLayers.Fill(code), 72);
                Solid(tr, btr, Scaled(PresForms.Envelope(new[] { new double[] { 0, 0, reach * 1.02 } }, count, wobble, 31), rb, ox * 0.8, oy * 0.8), PresLayers.Fill(code), 40);
                Solid(tr, btr, Scaled(PresForms.Envelope(new[] { new double[] { 0, 0, reach * 0.9 } }, count, wobble, 37), rb, ox * 0.5, oy * 0.5), PresLayers.Fill(code));
                // The shade blob sits 0.28 toward the afternoon direction and the light blob 0.36
                // the opposite way, at 0.42 and 0.3 of the reach.
                Solid(tr, btr, Scaled(PresForms.Envelope(new[] { new double[] { 0.28 * Math.Cos(pm), 0.28 * Math.Sin(pm), reach * 0.42 } }, 60, wobble, 41), rb, 0, 0), "LS-PRES-SHADE");
                Solid(tr, btr, Scaled(PresForms.Envelope(new[] { new double[] { -0.36 * Math.Cos(pm), -0.36 * Math.Sin(pm), reach * 0.3 } }, 60, wobble, 43), rb, 0, 0), "LS-PRES-LIGHT");
            }
            else if (form.Gaps != null)
            {
                // Forms with gaps get their fill with the gap outlines cut out as holes.
                SolidHoles(tr, btr, outline, GapsScaled(form, rb), PresLayers.Fill(code));
            }
            else
            {
                Solid(tr, btr, outline, PresLayers.Fill(code));
            }

            // The shade is the outline pulled in, ray by ray, to a copy shrunk to 0.96 and shifted
            // 0.32 toward the afternoon direction. At least four points are needed before it is
            // drawn.
            Pt[] shade = RadialClip(form.Outline, 0.32 * Math.Cos(pm), 0.32 * Math.Sin(pm), 0.96);
            if (shade.Length > 3 && !loose)
            {
                Pt[] shadeScaled = Scaled(shade, rb, 0, 0);
                // Only gaps lying wholly inside the shade become holes in it; a gap crossing the
                // shade's edge would give a malformed loop.
                List<Pt[]> gaps = GapsWithin(GapsScaled(form, rb), shadeScaled);
                if (gaps.Count > 0) SolidHoles(tr, btr, shadeScaled, gaps, "LS-PRES-SHADE");
                else Solid(tr, btr, shadeScaled, "LS-PRES-SHADE");
            }
            // The light is the band of the outline left uncovered by that same shifted copy, which
            // lies on the side away from the shift.
            Pt[] light = Crescent(form.Outline, 0.32 * Math.Cos(pm), 0.32 * Math.Sin(pm), 0.96);
            if (light.Length > 3 && !loose)
                Solid(tr, btr, Scaled(light, rb, 0, 0), "LS-PRES-LIGHT");

            if (form.Clusters != null)
            {
                foreach (double[] cluster in form.Clusters)
                    Solid(tr, btr, Scaled(PresForms.ClusterOutline(cluster), rb, 0, 0), "LS-PRES-CLUSTER");
            }

            // Blooms, scattered by a seed taken from the code.
            if (!string.IsNullOrEmpty(sp.FlowerHex) && sp.BloomMonths != null && sp.BloomMonths.Length != 0)
            {
                // The seed depends only on the code's length, so codes of equal length get the
                // same bloom pattern.
                long seed = 17 + code.Length;
                for (int k = 0; k < 12; k++)
                {
                    // A Lehmer step with multiplier 16807 modulo 2^31 − 1. Each bloom uses three
                    // draws: an angle, a distance of 0.1 to 0.9 and a size of 0.1 to 0.22, all in
                    // crown radii.
                    seed = seed * 16807L % 2147483647L;
                    double angle = seed / 2147483647.0 * Math.PI * 2;
                    seed = seed * 16807L % 2147483647L;
                    double dist = 0.1 + seed / 2147483647.0 * 0.8;
                    seed = seed * 16807L % 2147483647L;
                    double size = 0.1 + seed / 2147483647.0 * 0.12;
                    Solid(tr, btr, Scaled(PresForms.ClusterOutline(new double[] { dist * Math.Cos(angle), dist * Math.Sin(angle), size }), rb, 0, 0), PresLayers.Bloom(code));
                }
            }

            Pt[] wedge = HalfWedge(form.Outline, pm);
            // The half wedge is the afternoon-facing part of the outline, hatched at 54 degrees
            // when the form asks for it.
            if (wedge.Length > 3 && form.HalfHatch)
                Pattern(tr, btr, Scaled(wedge, rb, 0, 0), "LS-PRES-HATCH", rb * 0.09, 54);
            if (form.Hatch)
                Pattern(tr, btr, outline, "LS-PRES-HATCH", rb * 0.16, 45);
            if (form.Inner != null)
                Poly(tr, btr, Scaled(form.Inner, rb, 0, 0), "LS-PRES-INNER", true, 0);
            if (form.Spiral != null)
                Poly(tr, btr, Scaled(form.Spiral, rb, 0, 0), form.SpiralIsSkeleton ? "LS-PRES-BRANCH" : "LS-PRES-INNER", false, 0);
            // The form's own branches are used when it has them. Otherwise dense non-deciduous
            // forms get short stubs and every other form gets the full skeleton.
            foreach (PresBranch branch in form.Branches ?? (form.Dense && sp.Habit != "deciduous" ? Stubs() : Skeleton()))
                Branch(tr, btr, branch, rb, "LS-PRES-BRANCH");

            // Spokes past the edge.
            long spokeSeed = 41 + code.Length;
            for (int k = 0; k < 8; k++)
            {
                spokeSeed = spokeSeed * 16807L % 2147483647L;
                // Eight spokes start 45 degrees apart and are jittered by up to ±0.25 rad. Their
                // lengths run from 1.12 to 1.34 crown radii, so each one reaches past the edge.
                double angle = k / 8.0 * Math.PI * 2 + (spokeSeed / 2147483647.0 - 0.5) * 0.5;
                spokeSeed = spokeSeed * 16807L % 2147483647L;
                double length = 1.12 + spokeSeed / 2147483647.0 * 0.22;
                PresBranch spoke = new PresBranch();
                spoke.Path = new Pt[] { new Pt(0, 0), new Pt(length * Math.Cos(angle), length * Math.Sin(angle)) };
                spoke.Weight = 1.1;
                Branch(tr, btr, spoke, rb, "LS-PRES-SPOKES");
            }
            if (form.Strands != null)
            {
                foreach (Pt[] strand in form.Strands)
                    Poly(tr, btr, Scaled(strand, rb, 0, 0), "LS-PRES-STRAND", false, 0);
            }
            if (form.Culms != null)
            {
                foreach (double[] culm in form.Culms)
                {
                    // Each culm is read as centre x, y and radius in crown units, drawn as a
                    // 14-sided disc with fill, shade and a fine outline.
                    Pt[] disc = Scaled(CirclePts(culm[0], culm[1], culm[2], 14), rb, 0, 0);
                    Solid(tr, btr, disc, PresLayers.Fill(code));
                    Solid(tr, btr, disc, "LS-PRES-SHADE");
                    Poly(tr, btr, disc, "LS-PRES-FINE", true, 0);
                }
            }
            if (form.Tendrils != null)
            {
                foreach (Pt[] tendril in form.Tendrils)
                    Poly(tr, btr, Scaled(tendril, rb, 0, 0), "LS-PRES-BRANCH", false, 0);
            }
            // The edge outline is drawn after all the fills, then the centre marks follow.
            Poly(tr, btr, outline, "LS-PRES-EDGE", true, 0);
            if (!form.NoCentre)
            {
                // DotCentre puts a dot of 0.05 rb on both centre layers. Otherwise LS-PRES-CENTRE
                // gets a cross with 0.1 rb arms and only LS-PRES-CENTREDOT gets the dot.
                if (form.DotCentre)
                {
                    Dot(tr, btr, rb * 0.05, "LS-PRES-CENTRE");
                    Dot(tr, btr, rb * 0.05, "LS-PRES-CENTREDOT");
                }
                else
                {
                    Cross(tr, btr, rb * 0.1, "LS-PRES-CENTRE");
                    Dot(tr, btr, rb * 0.05, "LS-PRES-CENTREDOT");
                }
            }
            // Deciduous species also get the full skeleton on LS-PRES-BARE, whatever branches were
            // drawn above.
            if (sp.Habit == "deciduous")
            {
                foreach (PresBranch branch in Skeleton())
                    Branch(tr, btr, branch, rb, "LS-PRES-BARE");
            }
            DrawCode(tr, btr, rb, code, sp.Name);
        }

        private static void DrawPalm(Transaction tr, BlockTableRecord btr, PresForm form, double rb, string code)
        {
            // Only the first frond is checked: if it has a ready-made Body, every frond is assumed
            // to have one.
            if (form.Fronds.Count > 0 && form.Fronds[0].Body != null)
            {
                foreach (PresFrond frond in form.Fronds)
                    Solid(tr, btr, Scaled(frond.Body, rb, 0, 0), PresLayers.Fill(code));
                foreach (PresFrond frond in form.Fronds)
                {
                    Poly(tr, btr, Scaled(frond.Mid, rb, 0, 0), "LS-PRES-BRANCH", false, 0);
                    foreach (Pt[] leaflet in frond.Leaflets)
                        Poly(tr, btr, Scaled(leaflet, rb, 0, 0), "LS-PRES-FINE", false, 0);
                }
                // The crown disc is drawn last so it covers the frond bases where they meet at the
                // centre.
                Pt[] crown = Scaled(CirclePts(0, 0, form.PalmCentre, 20), rb, 0, 0);
                Solid(tr, btr, crown, PresLayers.Fill(code));
                Solid(tr, btr, crown, "LS-PRES-SHADE");
                Poly(tr, btr, crown, "LS-PRES-EDGE", true, 0);
                return;
            }
            foreach (PresFrond frond in form.Fronds)
            {
                // With no ready-made body, one is built from the origin, out along the tips of the
                // even leaflets, to the midrib tip, and back along the odd ones. With four
                // leaflets that is origin, L0, L2, tip, L3, L1, using each leaflet's second point.
                // Every leaflet needs at least two points and Mid at least one.
                List<Pt> body = new List<Pt> { new Pt(0, 0) };
                for (int i = 0; i < frond.Leaflets.Count; i += 2) body.Add(frond.Leaflets[i][1]);
                body.Add(frond.Mid[frond.Mid.Length - 1]);
                for (int i = frond.Leaflets.Count - 1; i >= 0; i--)
                {
                    if (i % 2 == 1) body.Add(frond.Leaflets[i][1]);
                }
                Pt[] bodyPts = body.ToArray();
                Solid(tr, btr, Scaled(bodyPts, rb, 0, 0), PresLayers.Fill(code));
                Poly(tr, btr, Scaled(frond.Mid, rb, 0, 0), "LS-PRES-BRANCH", false, 0);
                foreach (Pt[] leaflet in frond.Leaflets)
                    Poly(tr, btr, Scaled(leaflet, rb, 0, 0), "LS-PRES-INNER", false, 0);
                Poly(tr, btr, Scaled(bodyPts, rb, 0, 0), "LS-PRES-EDGE", true, 0);
            }
            // The ring is a true circle of radius PalmCentre × rb rather than a polygon.
            Circle ring = new Circle(Point3d.Origin, Vector3d.ZAxis, rb * form.PalmCentre);
            ring.Layer = "LS-PRES-EDGE";
            btr.AppendEntity(ring);
            tr.AddNewlyCreatedDBObject(ring, true);
            Dot(tr, btr, rb * 0.03, "LS-PRES-CENTRE");
        }

        private static void DrawGcPlant(Transaction tr, BlockTableRecord btr, double rb, string code, PresRecord record)
        {
            // The species' own form is ignored here in favour of a scalloped round one. Unlike
            // Draw, a null record gives the circle outline.
            PresForm form = PresForms.Get("round", record != null ? record.Wobble : 0.02, true, record == null || record.Outline == "circle");
            double k = 0.92;
            // The disc is 0.92 of the full radius, so the plant sits just inside the symbol's
            // measured size.
            Pt[] disc = Scaled(form.Outline, rb * k, 0, 0);
            Solid(tr, btr, disc, PresLayers.GcDisc(code));
            double pm = PresLayers.ShadowDir("PM");
            Pt[] shade = RadialClip(form.Outline, 0.32 * Math.Cos(pm), 0.32 * Math.Sin(pm), 0.96);
            if (shade.Length > 3)
                Solid(tr, btr, Scaled(shade, rb * k, 0, 0), "LS-PRES-SHADE");
            Pt[] light = Crescent(form.Outline, 0.32 * Math.Cos(pm), 0.32 * Math.Sin(pm), 0.96);
            if (light.Length > 3)
                Solid(tr, btr, Scaled(light, rb * k, 0, 0), "LS-PRES-LIGHT");
            if (form.Inner != null)
                Poly(tr, btr, Scaled(form.Inner, rb * k, 0, 0), "LS-PRES-INNER", true, 0);
            Poly(tr, btr, disc, "LS-PRES-EDGE", true, 0);
            // The same outline is drawn on both LS-PRES-EDGE and LS-PRES-GCSYM, so either layer
            // alone shows the edge.
            Poly(tr, btr, disc, "LS-PRES-GCSYM", true, 0);
            // A ten-sided centre mark of radius 0.16 × 0.92 rb, about 0.147 rb.
            Pt[] centre = new Pt[10];
            for (int i = 0; i < 10; i++)
            {
                double angle = i / 10.0 * Math.PI * 2;
                centre[i] = new Pt(rb * k * 0.16 * Math.Cos(angle), rb * k * 0.16 * Math.Sin(angle));
            }
            Solid(tr, btr, centre, "LS-PRES-GCSYM");
        }

        // A bubble with the species code in it, and the name beside it.
        private static void DrawCode(Transaction tr, BlockTableRecord btr, double rb, string code, string name)
        {
            // The bubble radius is 0.28 rb, floored at 0.001 so a zero diameter still gives a
            // valid circle.
            double radius = Math.Max(rb * 0.28, 0.001);
            Circle bubble = new Circle(Point3d.Origin, Vector3d.ZAxis, radius);
            bubble.Layer = "LS-PRES-BUBBLE";
            btr.AppendEntity(bubble);
            tr.AddNewlyCreatedDBObject(bubble, true);
            int chars = Math.Max(1, (code ?? "").Length);
            // The code shrinks to fit the bubble. Three characters give 1.7 / 2.16 ≈ 0.79 of the
            // radius, while one or two characters hit the 0.9 cap. A null or empty code counts as
            // one character.
            double textHeight = Math.Min(radius * 0.9, 1.7 * radius / (0.72 * chars));
            DBText codeText = new DBText { TextString = code ?? "", Height = textHeight };
            codeText.Layer = "LS-PRES-CODE";
            // Middle-centre alignment positions the text by AlignmentPoint, which puts the code's
            // centre on the origin.
            codeText.HorizontalMode = TextHorizontalMode.TextMid;
            codeText.VerticalMode = TextVerticalMode.TextVerticalMid;
            codeText.AlignmentPoint = Point3d.Origin;
            codeText.Position = Point3d.Origin;
            btr.AppendEntity(codeText);
            tr.AddNewlyCreatedDBObject(codeText, true);
            // The name is left-aligned just outside the crown at 1.08 rb, at 0.7 of the bubble
            // radius.
            DBText nameText = new DBText { TextString = name ?? "", Height = radius * 0.7 };
            nameText.Layer = "LS-PRES-NAME";
            nameText.HorizontalMode = TextHorizontalMode.TextLeft;
            nameText.VerticalMode = TextVerticalMode.TextVerticalMid;
            nameText.AlignmentPoint = new Point3d(rb * 1.08, 0, 0);
            nameText.Position = new Point3d(rb * 1.08, 0, 0);
            btr.AppendEntity(nameText);
            tr.AddNewlyCreatedDBObject(nameText, true);
        }

        /// <summary>
        /// Returns a new array with each point multiplied by r and then moved by (dx, dy); the
        /// input array is not changed.
        /// </summary>
        private static Pt[] Scaled(Pt[] pts, double r, double dx, double dy)
        {
            Pt[] result = new Pt[pts.Length];
            for (int i = 0; i < pts.Length; i++)
                result[i] = new Pt(pts[i].X * r + dx, pts[i].Y * r + dy);
            return result;
        }

        private static void Solid(Transaction tr, BlockTableRecord btr, Pt[] pts, string layer)
        {
            Solid(tr, btr, pts, layer, -1);
        }

        /// <summary>
        /// Fewer than three points draws nothing. Transparency −1 keeps the layer's transparency;
        /// otherwise the value is a percentage capped at 90 and turned into alpha, so 72 gives
        /// round(255 × 28 / 100) = 71.
        /// </summary>
        private static void Solid(Transaction tr, BlockTableRecord btr, Pt[] pts, string layer, int transparency)
        {
            if (pts == null || pts.Length < 3) return;
            Hatch hatch = new Hatch();
            hatch.SetDatabaseDefaults();
            ByLayer(hatch);
            hatch.Layer = layer;
            if (transparency >= 0)
                hatch.Transparency = new Transparency((byte)Math.Round(255 * (100 - Math.Min(90, transparency)) / 100d));
            btr.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            hatch.Associative = false;
            Point2dCollection verts = new Point2dCollection();
            DoubleCollection bulges = new DoubleCollection();
            foreach (Pt p in pts)
            {
                verts.Add(new Point2d(p.X, p.Y));
                bulges.Add(0);
            }
            // The loop is closed by repeating the first point, and zero bulges keep every segment
            // straight.
            verts.Add(new Point2d(pts[0].X, pts[0].Y));
            bulges.Add(0);
            hatch.AppendLoop(HatchLoopTypes.Polyline, verts, bulges);
            hatch.EvaluateHatch(true);
        }

        private static void ByLayer(Entity e)
        {
            // Colour index 256 is ByLayer, so each hatch takes its colour, weight and transparency
            // from the LS-PRES layer it sits on.
            e.ColorIndex = 256;
            e.LineWeight = LineWeight.ByLayer;
            e.Transparency = new Transparency(TransparencyMethod.ByLayer);
        }

        /// <summary>
        /// Draws a line hatch inside the closed point loop. Fewer than three points or a spacing of
        /// zero or less draws nothing.
        /// </summary>
        private static void Pattern(Transaction tr, BlockTableRecord btr, Pt[] pts, string layer, double spacing, double angleDeg)
        {
            if (pts == null || pts.Length < 3 || spacing <= 0) return;
            Hatch hatch = new Hatch();
            hatch.SetDatabaseDefaults();
            ByLayer(hatch);
            hatch.Layer = layer;
            btr.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31");
            hatch.PatternScale = Math.Max(0.0001, spacing / 0.125);
            // ANSI31 lines already run at 45 degrees, so 45 is subtracted to make angleDeg the
            // actual line direction; 45 gives zero rotation.
            hatch.PatternAngle = angleDeg * Math.PI / 180 - Math.PI / 4;
            hatch.Associative = false;
            Point2dCollection verts = new Point2dCollection();
            DoubleCollection bulges = new DoubleCollection();
            foreach (Pt p in pts)
            {
                verts.Add(new Point2d(p.X, p.Y));
                bulges.Add(0);
            }
            verts.Add(new Point2d(pts[0].X, pts[0].Y));
            bulges.Add(0);
            hatch.AppendLoop(HatchLoopTypes.Polyline, verts, bulges);
            hatch.EvaluateHatch(true);
        }

        private static void Poly(Transaction tr, BlockTableRecord btr, Pt[] pts, string layer, bool closed, double width)
        {
            // Fewer than two points draws nothing. Every vertex gets the same start and end width,
            // and all calls in this class pass 0.
            if (pts == null || pts.Length < 2) return;
            Polyline pl = new Polyline(pts.Length);
            for (int i = 0; i < pts.Length; i++)
                pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, width, width);
            pl.Closed = closed;
            pl.Layer = layer;
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }

        // A tapering branch: a quadratic curve through three points, otherwise a
        // straight line from the first point to the last.
        private static void Branch(Transaction tr, BlockTableRecord btr, PresBranch b, double rb, string layer)
        {
            // The path is in crown units and scaled by rb about the origin, with no offset.
            Pt[] path = b.Path;
            if (path == null || path.Length < 2) return;
            Polyline pl = new Polyline(9);
            // The base width is 0.035 rb times the weight; rb 2 and weight 1 give 0.07.
            double width = rb * 0.035 * b.Weight;
            for (int i = 0; i <= 8; i++)
            {
                double t = i / 8.0;
                Pt p;
                // Only a path of exactly three points is curved. Paths of two or four or more
                // points become a straight line from the first point to the last, and any middle
                // points are ignored.
                if (path.Length == 3)
                {
                    p = new Pt((1 - t) * (1 - t) * path[0].X + 2 * (1 - t) * t * path[1].X + t * t * path[2].X,
                               (1 - t) * (1 - t) * path[0].Y + 2 * (1 - t) * t * path[1].Y + t * t * path[2].Y);
                }
                else
                {
                    p = new Pt(path[0].X + (path[path.Length - 1].X - path[0].X) * t,
                               path[0].Y + (path[path.Length - 1].Y - path[0].Y) * t);
                }
                // Each of the nine vertices tapers from its own width to the next one's, down to
                // 0.3 of the base at the tip. The last vertex ends at 0.2125, which carries
                // nothing because the polyline is open.
                double startWidth = width * (1 - t * 0.7);
                pl.AddVertexAt(i, new Point2d(p.X * rb, p.Y * rb), 0, startWidth, width * (1 - (t + 0.125) * 0.7));
            }
            pl.Layer = layer;
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }

        /// <summary>
        /// Two lines through the origin, each 2k long.
        /// </summary>
        private static void Cross(Transaction tr, BlockTableRecord btr, double k, string layer)
        {
            Line horizontal = new Line(new Point3d(-k, 0, 0), new Point3d(k, 0, 0));
            horizontal.Layer = layer;
            btr.AppendEntity(horizontal);
            tr.AddNewlyCreatedDBObject(horizontal, true);
            Line vertical = new Line(new Point3d(0, -k, 0), new Point3d(0, k, 0));
            vertical.Layer = layer;
            btr.AppendEntity(vertical);
            tr.AddNewlyCreatedDBObject(vertical, true);
        }

        private static void Dot(Transaction tr, BlockTableRecord btr, double r, string layer)
        {
            // A twelve-sided filled polygon stands in for a round dot.
            Pt[] pts = new Pt[12];
            for (int i = 0; i < 12; i++)
            {
                double angle = i / 12.0 * Math.PI * 2;
                pts[i] = new Pt(r * Math.Cos(angle), r * Math.Sin(angle));
            }
            Solid(tr, btr, pts, layer);
        }

        private static void DrawRosette(Transaction tr, BlockTableRecord btr, PresForm form, double rb, string code)
        {
            foreach (PresLeaf leaf in form.Leaves)
            {
                Pt[] blade = Scaled(leaf.Blade, rb, 0, 0);
                Solid(tr, btr, blade, PresLayers.Fill(code));
                // Only leaves of the first whorl get shade, so the inner whorls read as lighter.
                if (leaf.Whorl == 0) Solid(tr, btr, blade, "LS-PRES-SHADE");
                Poly(tr, btr, Scaled(leaf.Mid, rb, 0, 0), "LS-PRES-STRAND", false, 0);
                Poly(tr, btr, blade, "LS-PRES-EDGE", true, 0);
                Poly(tr, btr, Scaled(leaf.Spine, rb, 0, 0), "LS-PRES-FINE", false, 0);
            }
            Dot(tr, btr, rb * 0.04, "LS-PRES-CENTRE");
            Dot(tr, btr, rb * 0.04, "LS-PRES-CENTREDOT");
        }

        private static void DrawFloating(Transaction tr, BlockTableRecord btr, PresForm form, double rb, PresSpecies sp)
        {
            string code = sp.Code;
            foreach (PresPad pad in form.Pads)
            {
                Pt[] outline = Scaled(pad.Outline, rb, 0, 0);
                Solid(tr, btr, outline, PresLayers.Fill(code));
                foreach (Pt[] shade in pad.Shade)
                    Solid(tr, btr, Scaled(shade, rb, 0, 0), "LS-PRES-SHADE");
                foreach (Pt[] vein in pad.Veins)
                    Poly(tr, btr, Scaled(vein, rb, 0, 0), "LS-PRES-FINE", false, 0);
                Poly(tr, btr, outline, "LS-PRES-EDGE", true, 0);
            }
            // A flower is drawn only when the species has a flower colour and the form provides
            // one.
            if (!string.IsNullOrEmpty(sp.FlowerHex) && form.Flower != null)
            {
                double[] flower = form.Flower;
                Pt[] petals = Scaled(PresForms.ClusterOutline(flower), rb, 0, 0);
                // The eye is 0.1625 of the flower radius and is cut out as a hole. Transparency 0
                // makes the petals fully opaque rather than following the layer.
                Pt[] eye = Scaled(CirclePts(flower[0], flower[1], flower[2] * 0.1625, 12), rb, 0, 0);
                SolidHoles(tr, btr, petals, new List<Pt[]> { eye }, PresLayers.Bloom(code), 0);
            }
        }

        private static void SolidHoles(Transaction tr, BlockTableRecord btr, Pt[] outer, List<Pt[]> holes, string layer)
        {
            SolidHoles(tr, btr, outer, holes, layer, -1);
        }

        private static void SolidHoles(Transaction tr, BlockTableRecord btr, Pt[] outer, List<Pt[]> holes, string layer, int transparency)
        {
            if (outer == null || outer.Length < 3) return;
            // With no holes this falls back to a plain solid fill, with the same point-count rule.
            if (holes == null || holes.Count == 0)
            {
                Solid(tr, btr, outer, layer, transparency);
                return;
            }
            Hatch hatch = new Hatch();
            hatch.SetDatabaseDefaults();
            ByLayer(hatch);
            hatch.Layer = layer;
            if (transparency >= 0)
                hatch.Transparency = new Transparency((byte)Math.Round(255 * (100 - Math.Min(90, transparency)) / 100d));
            btr.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            hatch.Associative = false;
            // Normal style fills alternately inward from the outer loop, so each hole loop stays
            // empty.
            hatch.HatchStyle = HatchStyle.Normal;
            Action<Pt[], HatchLoopTypes> addLoop = (pts, kind) =>
            {
                Point2dCollection verts = new Point2dCollection();
                DoubleCollection bulges = new DoubleCollection();
                foreach (Pt p in pts)
                {
                    verts.Add(new Point2d(p.X, p.Y));
                    bulges.Add(0);
                }
                verts.Add(new Point2d(pts[0].X, pts[0].Y));
                bulges.Add(0);
                hatch.AppendLoop(kind, verts, bulges);
            };
            // The outer loop is flagged External; holes are plain polyline loops, and any hole
            // with fewer than three points is dropped.
            addLoop(outer, HatchLoopTypes.External | HatchLoopTypes.Polyline);
            foreach (Pt[] hole in holes)
            {
                if (hole != null && hole.Length >= 3) addLoop(hole, HatchLoopTypes.Polyline);
            }
            hatch.EvaluateHatch(true);
        }

        /// <summary>
        /// Scales each gap outline of the form by rb; a null form or a form with no gaps gives an
        /// empty list.
        /// </summary>
        private static List<Pt[]> GapsScaled(PresForm form, double rb)
        {
            List<Pt[]> result = new List<Pt[]>();
            if (form == null || form.Gaps == null) return result;
            foreach (double[] gap in form.Gaps)
                result.Add(Scaled(PresForms.GapOutline(gap), rb, 0, 0));
            return result;
        }

        // The gaps that lie wholly inside the shape.
        private static List<Pt[]> GapsWithin(List<Pt[]> gaps, Pt[] shape)
        {
            List<Pt[]> result = new List<Pt[]>();
            if (gaps == null || shape == null || shape.Length < 3) return result;
            foreach (Pt[] gap in gaps)
            {
                bool within = true;
                // Only the gap's vertices are tested, so a gap whose edge bulges out between two
                // inside vertices still counts as inside.
                foreach (Pt p in gap)
                {
                    if (!Inside(p, shape)) { within = false; break; }
                }
                if (within) result.Add(gap);
            }
            return result;
        }

        /// <summary>
        /// Even-odd ray casting along +X. A horizontal edge never passes the first test, so its
        /// zero height is never divided by. Points exactly on an edge may fall either way.
        /// </summary>
        private static bool Inside(Pt p, Pt[] poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Pt a = poly[i];
                Pt b = poly[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Returns n points counterclockwise, the first at angle 0.
        /// </summary>
        private static Pt[] CirclePts(double cx, double cy, double r, int n)
        {
            Pt[] pts = new Pt[n];
            for (int i = 0; i < n; i++)
            {
                double angle = (double)i / n * Math.PI * 2;
                pts[i] = new Pt(cx + r * Math.Cos(angle), cy + r * Math.Sin(angle));
            }
            return pts;
        }

        /// <summary>
        /// Five short curved stubs 72 degrees apart, turned by 0.3 rad, reaching 0.46 of the radius
        /// with weight 0.86.
        /// </summary>
        private static List<PresBranch> Stubs()
        {
            List<PresBranch> branches = new List<PresBranch>();
            for (int i = 0; i < 5; i++)
            {
                double angle = i / 5.0 * Math.PI * 2 + 0.3;
                PresBranch stub = new PresBranch();
                stub.Path = new Pt[]
                {
                    new Pt(0, 0),
                    new Pt(0.24 * Math.Cos(angle + 0.15), 0.24 * Math.Sin(angle + 0.15)),
                    new Pt(0.46 * Math.Cos(angle), 0.46 * Math.Sin(angle))
                };
                stub.Weight = 0.86;
                branches.Add(stub);
            }
            return branches;
        }

        /// <summary>
        /// Five limbs reaching 0.9 of the radius, each with a thinner twig that starts halfway
        /// along and bends counterclockwise to 0.85.
        /// </summary>
        private static List<PresBranch> Skeleton()
        {
            List<PresBranch> branches = new List<PresBranch>();
            for (int i = 0; i < 5; i++)
            {
                double angle = i / 5.0 * Math.PI * 2 + 0.3;
                PresBranch limb = new PresBranch();
                limb.Path = new Pt[]
                {
                    new Pt(0, 0),
                    new Pt(0.45 * Math.Cos(angle + 0.2), 0.45 * Math.Sin(angle + 0.2)),
                    new Pt(0.9 * Math.Cos(angle), 0.9 * Math.Sin(angle))
                };
                limb.Weight = 1;
                branches.Add(limb);
                PresBranch twig = new PresBranch();
                twig.Path = new Pt[]
                {
                    new Pt(0.5 * Math.Cos(angle), 0.5 * Math.Sin(angle)),
                    new Pt(0.7 * Math.Cos(angle + 0.3), 0.7 * Math.Sin(angle + 0.3)),
                    new Pt(0.85 * Math.Cos(angle + 0.55), 0.85 * Math.Sin(angle + 0.55))
                };
                twig.Weight = 0.6;
                branches.Add(twig);
            }
            return branches;
        }

        // The run of outline points facing the direction, closed at the origin.
        private static Pt[] HalfWedge(Pt[] outline, double dir)
        {
            int n = outline.Length;
            int start = -1;
            double ux = Math.Cos(dir);
            double uy = Math.Sin(dir);
            // A point faces the direction when its dot product with the unit vector is zero or
            // more.
            Func<int, bool> facing = i => outline[i].X * ux + outline[i].Y * uy >= 0;
            for (int i = 0; i < n; i++)
            {
                // The run starts at the first facing point whose predecessor does not face,
                // wrapping around the end of the array.
                if (facing(i) && !facing((i + n - 1) % n)) { start = i; break; }
            }
            // With no such start, either every point faces and the whole outline is returned
            // without the origin, or none does and the result is empty.
            if (start < 0) return facing(0) ? outline : new Pt[0];
            List<Pt> wedge = new List<Pt>();
            for (int k = 0; k < n; k++)
            {
                int i = (start + k) % n;
                // Only the first continuous facing run is taken; the origin closes it into a
                // wedge.
                if (!facing(i)) break;
                wedge.Add(outline[i]);
            }
            wedge.Add(new Pt(0, 0));
            return wedge.ToArray();
        }

        // The part of the outline that lies outside a shrunk and shifted copy of
        // itself, as a closed band.
        private static Pt[] Crescent(Pt[] outline, double dx, double dy, double k)
        {
            int n = outline.Length;
            // A copy of the outline scaled by k and moved by (dx, dy), against which each outline
            // point is tested.
            Pt[] moved = new Pt[n];
            for (int i = 0; i < n; i++)
                moved[i] = new Pt(outline[i].X * k + dx, outline[i].Y * k + dy);
            Pt[] outer = new Pt[n];
            Pt[] inner = new Pt[n];
            bool[] outside = new bool[n];
            for (int j = 0; j < n; j++)
            {
                double angle = Math.Atan2(outline[j].Y, outline[j].X);
                double length = Math.Sqrt(outline[j].X * outline[j].X + outline[j].Y * outline[j].Y);
                double ux = Math.Cos(angle);
                double uy = Math.Sin(angle);
                double hit = 0;
                // Intersects the ray from the origin through this vertex with every edge of the
                // moved copy. t is the distance along the ray and s the position along the edge,
                // and the farthest hit within the edge is kept. A ray that misses leaves hit at 0.
                for (int p = 0; p < n; p++)
                {
                    Pt a = moved[p];
                    Pt b = moved[(p + 1) % n];
                    double ex = b.X - a.X;
                    double ey = b.Y - a.Y;
                    double den = ux * ey - uy * ex;
                    if (Math.Abs(den) < 1e-12) continue;
                    double t = (a.X * ey - a.Y * ex) / den;
                    double s = (a.X * uy - a.Y * ux) / den;
                    if (t >= 0 && s >= 0 && s <= 1 && t > hit) hit = t;
                }
                outer[j] = outline[j];
                inner[j] = new Pt(ux * hit, uy * hit);
                // A vertex counts as outside the moved copy only when it lies more than 0.0001
                // beyond the hit.
                outside[j] = length > hit + 0.0001;
            }
            int start = -1;
            for (int i = 0; i < n; i++)
            {
                if (outside[i] && !outside[(i + n - 1) % n]) { start = i; break; }
            }
            // No start exists when no vertex is outside, or when every vertex is; both cases
            // return an empty band.
            if (start < 0) return new Pt[0];
            List<Pt> rim = new List<Pt>();
            List<Pt> back = new List<Pt>();
            for (int k2 = 0; k2 < n; k2++)
            {
                int i = (start + k2) % n;
                if (!outside[i]) break;
                rim.Add(outer[i]);
                back.Add(inner[i]);
            }
            // The rim runs outward along the outline, then back along the hit points in reverse,
            // giving one closed band. Only the first outside run is used.
            back.Reverse();
            rim.AddRange(back);
            if (rim.Count < 3) return new Pt[0];
            return rim.ToArray();
        }

        // The outline clipped, ray by ray from the origin, to a shrunk and shifted
        // copy of itself.
        private static Pt[] RadialClip(Pt[] outline, double dx, double dy, double k)
        {
            int n = outline.Length;
            Pt[] moved = new Pt[n];
            for (int i = 0; i < n; i++)
                moved[i] = new Pt(outline[i].X * k + dx, outline[i].Y * k + dy);
            List<Pt> clipped = new List<Pt>();
            for (int j = 0; j < n; j++)
            {
                // Each vertex is tested along the ray from the origin, in the same way as in
                // Crescent.
                double angle = Math.Atan2(outline[j].Y, outline[j].X);
                double length = Math.Sqrt(outline[j].X * outline[j].X + outline[j].Y * outline[j].Y);
                double ux = Math.Cos(angle);
                double uy = Math.Sin(angle);
                double hit = 0;
                for (int p = 0; p < n; p++)
                {
                    Pt a = moved[p];
                    Pt b = moved[(p + 1) % n];
                    double ex = b.X - a.X;
                    double ey = b.Y - a.Y;
                    double den = ux * ey - uy * ex;
                    if (Math.Abs(den) < 1e-12) continue;
                    double t = (a.X * ey - a.Y * ex) / den;
                    double s = (a.X * uy - a.Y * ux) / den;
                    if (t >= 0 && s >= 0 && s <= 1 && t > hit) hit = t;
                }
                // Each vertex is pulled in to the moved copy's boundary when that lies nearer. A
                // vertex at distance 1 with a hit at 0.8 moves to 0.8 along the same direction.
                double r = Math.Min(length, hit);
                // Vertices whose ray misses the moved copy end up at the origin and are dropped,
                // so the result can have fewer points than the outline.
                if (r > 1e-6) clipped.Add(new Pt(ux * r, uy * r));
            }
            return clipped.ToArray();
        }
    }
}
