using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.PlacementDefs;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Types
{
    /// <summary>Defining a size's block: one style + one size = one definition. Several recipes
    /// may share one definition (a Pillow Table is a Sofa's basket with same-size pillows on
    /// top), so a rename fans out through every look that uses it.</summary>
    internal static class SizeBlockDefs
    {
        private static bool Plain(BlockTableRecord b)
            => b != null && !b.IsErased && !b.IsLayout && !b.IsFromExternalReference
               && !b.IsDependent && !b.IsAnonymous;

        /// <summary>The marked definitions: a Marker and a size look, narrowed to one item and
        /// one look when those are given. Layouts, external references, dependent and
        /// anonymous blocks are left out.</summary>
        internal static List<KeyValuePair<ObjectId, Found>> MarkedOf(Transaction tr, BlockTable bt, string itemId, string look)
        {
            var vh = new List<KeyValuePair<ObjectId, Found>>();
            foreach (ObjectId id in bt)
            {
                try
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    // Layouts, external references, dependent and anonymous blocks are never
                    // matched.
                    if (!Plain(br)) continue;       // not the model space's own block
                    var m = Mark.Parse(br.Comments);
                    if (m == null || !SizeBlocks.IsSizeLook(m.Look)) continue;
                    // The item is compared case-insensitively, but the look is compared ordinally.
                    if (itemId != null && !string.Equals(m.Item, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                    if (look != null && !string.Equals(m.Look, look, StringComparison.Ordinal)) continue;
                    int refs = 0;
                    // If the reference count cannot be read, it counts as 0, which ranks the
                    // definition last in Ensure.
                    try { refs = br.GetBlockReferenceIds(true, false).Count; } catch { refs = 0; }
                    vh.Add(new KeyValuePair<ObjectId, Found>(id, new Found { Name = br.Name, Mark = m, Refs = refs }));
                }
                catch { }
            }
            return vh;
        }

        /// <summary>The size code as the drawing will spell it — the size's own name made safe
        /// for a block name. The size's id may be longer than a block-name suffix allows; the
        /// id itself never shortens.</summary>
        private static string SuffixFor(string itemId, string sizeId)
        {
            try
            {
                var job = Db.BlockJobFirst(itemId);
                var size = (Db.GetBlockSizes(itemId) ?? new List<BlockSize>())
                               .FirstOrDefault(s => string.Equals(s.Id, sizeId, StringComparison.OrdinalIgnoreCase));
                // An unknown size, or a failed read, falls back to Id8 of the size id.
                if (size == null) return SizeBlocks.Id8(sizeId);
                return SizeBlocks.SuffixOf(job == null ? "" : job.Name, size);
            }
            catch (Exception ex)
            {
                Fault.Note("SizeBlockDefs — the size's words were not read", ex);
                return SizeBlocks.Id8(sizeId);
            }
        }

        /// <summary>A size block's definition — the model's first choice: one that already
        /// defines this style and size wins (so a Placement Graph read and a Jobber drawing
        /// land on the same definition, whichever ran first); otherwise the definition's
        /// chosen name is made, or the size's own name if the model gave this one none.
        /// Returns the id; Null when the model could not draw.</summary>
        internal static ObjectId Ensure(Database db, Transaction tr, BlockDef def)
        {
            var made = def == null ? null : def.MadeBlock;
            if (made == null || db == null || tr == null) return ObjectId.Null;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (string.IsNullOrEmpty(def.Id) || string.IsNullOrEmpty(made.SizeId))
            {
                // Without a definition identity the by-mark search below cannot be trusted —
                // a shared legacy name could hand back somebody else's definition. This is
                // Jobber's topper-pillow libraries and the like: one name, drawn by shape.
                def.Name = made.Name;
                // This is a lookup by name only. An existing block of that name is returned as it
                // stands, never redrawn and never marked.
                if (bt.Has(made.Name)) return bt[made.Name];
                return FurnitureBlockMaker.Make(db, tr, made.Name, made.Geom, null, made.Parts, LevelNow(db));
            }
            string look = SizeBlocks.LookOf(made.SizeId);
            var marked = MarkedOf(tr, bt, def.Id, look);
            if (marked.Count > 0)
            {
                // Several definitions can carry the same item and size mark. The most used one
                // wins first, so no existing placements move. A tie goes to the one whose marker
                // version matches the model's, and then to the ordinally smallest name, so
                // repeated calls always pick the same definition.
                var vh = marked
                    .OrderByDescending(f => f.Value.Refs)
                    .ThenByDescending(f => string.Equals(f.Value.Mark.Ver, made.Ver, StringComparison.OrdinalIgnoreCase))
                    .ThenBy(f => f.Value.Name, StringComparer.Ordinal)
                    .First();
                def.Name = vh.Value.Name;
                return vh.Key;
            }
            // The name is only chosen once no marked definition exists. Its suffix comes from the
            // size's own name, not its id, which can run longer than a block-name suffix allows.
            var name = PlacementDefinitions.NameFor(tr, bt, def.Id, def.CategoryId, "furn", look, SuffixFor(def.Id, made.SizeId), null);
            var m2 = SizeBlocks.MarkFor(def.Id, made.SizeId, made.Ver);
            var level = LevelNow(db);
            // The level is read once and handed to both the marker and the maker, so the stamped
            // Lvl and the weight the lines were drawn at cannot disagree.
            m2.Lvl = Core.Parts.FurnLevel.Code(level);          // the weight the lineweight class carries
            var id = FurnitureBlockMaker.Make(db, tr, name, made.Geom, m2.Format(), made.Parts, level);
            if (!id.IsNull)
            {
                // Stamp the outline the model meant (Kept / Geo / Lvl belong to Seal): without
                // this a new definition's own lines read as a hand-edit until the file is
                // sealed a second time, and a Kept Size could never be read as such.
                try
                {
                    // The Geo signature can only be taken after Make has drawn the pieces, so the
                    // marker is written a second time here. If this write fails, the definition is
                    // still returned, only without its Geo stamp.
                    var br = (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                    m2.Geo = PlacementDefinitions.GeoSignature(tr, br);
                    br.Comments = m2.Format();
                }
                catch (Exception ex) { Fault.Note("SizeBlockDefs — the marker's drawing stamp was not written on " + name, ex); }
                // def.Name is set only when a definition was made. On a Null id it keeps whatever
                // it held before.
                def.Name = name;
            }
            return id;
        }

        /// <summary>Draw the model again into a definition both ways can resolve — the marker
        /// and the live definition. The what-if search looks a style and size up by the Comment
        /// the baker stamped, and ApplyDims / Convert / OpenJob check that marker against the
        /// spreadsheet before anything: a redraw that left a stale marker, or written the new
        /// stamp where no definition could be reached, would turn a refresh into a broken page.
        /// The marker is proven AFTER the draw — a geometry the baker's dialect does
        /// not cover must refuse with a why, not be stamped as kept.</summary>
        internal static bool Redraw(Database db, Transaction tr, ObjectId defId, string itemId, BlockSize size, out string why)
        {
            why = null;
            string refusal;
            var made = LandscapeSuite.Core.FurnitureShapes.MadeFor(size, out refusal);
            if (made == null) { why = refusal; return false; }
            var br = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForWrite);
            if (br.IsDynamicBlock) { why = "it is a dynamic block"; return false; }
            var level = LevelNow(db);
            FurnitureBlockMaker.Redraw(db, tr, br, made.Geom, made.Parts, level);
            // An existing marker is kept and updated in place. A definition without one gets a
            // fresh marker for this item and size.
            var m = Mark.Parse(br.Comments) ?? SizeBlocks.MarkFor(itemId, size.Id, made.Ver);
            // An item already on the marker is kept even when itemId differs.
            m.Item = string.IsNullOrEmpty(m.Item) ? itemId : m.Item;
            m.Look = SizeBlocks.LookOf(size.Id);
            m.Units = "mm";
            m.Ver = made.Ver;
            // Clearing Keep and Kept undoes any earlier "keep as drawn" choice, because the lines
            // were just replaced.
            m.Keep = "";                                       // a fresh geometry has been edited by no one
            m.Kept = "";
            m.Lvl = Core.Parts.FurnLevel.Code(level);
            // The signature is taken from the redrawn lines, so the next edit check compares
            // against this shape.
            m.Geo = PlacementDefinitions.GeoSignature(tr, br);
            br.Comments = m.Format();
            SafeExtents.Forget(defId);                          // a retained Regen boundary saw the old shape
            BlockPlacer.ForgetGhost(defId);                     // …and so may a cached picture of it
            // Every placement that uses the definition is flagged, one at a time. A placement that
            // cannot be opened is skipped, so one locked reference does not abort the redraw.
            foreach (var refId in PlacementDefinitions.RefsWearing(tr, db, defId))
            {
                try
                {
                    if (tr.GetObject(refId, OpenMode.ForWrite) is BlockReference r)
                        r.RecordGraphicsModified(true);          // open windows repaint the draw-over
                }
                catch { }
            }
            return true;
        }

        /// <summary>The thickness the weight at hand calls for (the plotted scale, else the
        /// display's, else the view height — the same blowup the surfaces use).</summary>
        internal static Core.Parts.PartLevel LevelNow(Database db)
        {
            double denom = 0;
            try
            {
                string detail;                                  // the test's words are not needed here
                // The plot denominator's explanation text is discarded.
                denom = Ink.PlotDenominatorOf(db, out detail);
            }
            catch { denom = 0; }                                // a read-only window: the view height leads
            // A zero denominator, whether from failure or no answer, is left to FurnLevel.Of to
            // resolve.
            return Core.Parts.FurnLevel.Of(denom);               // and the blackest reading stands when nothing answers
        }

        /// <summary>Make a drawn definition's pieces again at the weight at hand — the cheap
        /// move that re-spends the same drawing at a new scale (a dialog OK's only action
        /// after the scale changed): shapes only, nothing migrated or remeasured. The marker
        /// is proven after the draw, like any other redraw.</summary>
        internal static bool RedrawLevel(Database db, Transaction tr, ObjectId defId, BlockSize size,
                                         Core.Parts.PartLevel level, out string why)
        {
            why = null;
            // The definition is opened for read and upgraded only after every refusal check has
            // passed, so a refused call writes nothing.
            var br = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
            var m = Mark.Parse(br.Comments);
            if (m == null || !SizeBlocks.IsSizeLook(m.Look)) { why = "it is not a size's block"; return false; }
            if (br.IsDynamicBlock) { why = "it is a dynamic block"; return false; }
            // Only a block whose marker still judges Same against the size is re-weighted. A
            // changed size needs the full Redraw, which also rewrites Item, Look, Ver and Keep.
            if (SizeBlocks.Judge(m, size) != SizeBlocks.State.Same) { why = "its size changed since it was drawn (Pieces Follow Their Size redraws it)"; return false; }
            if (!string.IsNullOrEmpty(m.Kept)) { why = "its lines were edited and kept as drawn (Not As Its Size's Keep It)"; return false; }
            // An empty Geo means the marker predates geometry stamping, so the edit check is
            // skipped. If the signature cannot be read, it is also treated as unedited.
            if (!string.IsNullOrEmpty(m.Geo))
            {
                string geoNow = null;
                try { geoNow = PlacementDefinitions.GeoSignature(tr, br); }
                catch { geoNow = null; }
                if (geoNow != null && !string.Equals(geoNow, m.Geo, StringComparison.OrdinalIgnoreCase))
                { why = "its lines were edited in the drawing (Not As Its Size: Put It Back first)"; return false; }
            }
            string refusal;
            var made = LandscapeSuite.Core.FurnitureShapes.MadeFor(size, out refusal);
            if (made == null) { why = refusal; return false; }
            // The move goes from read to write on the same open object, so no second GetObject is
            // needed.
            br.UpgradeOpen();
            FurnitureBlockMaker.Redraw(db, tr, br, made.Geom, made.Parts, level);
            // Only Lvl and Geo change here. Item, Look, Ver and Keep are left as they were.
            m.Lvl = Core.Parts.FurnLevel.Code(level);
            m.Geo = PlacementDefinitions.GeoSignature(tr, br);
            br.Comments = m.Format();
            SafeExtents.Forget(defId);                          // a retained Regen boundary saw the old weight
            BlockPlacer.ForgetGhost(defId);                     // …and so may a cached picture of it
            foreach (var refId in PlacementDefinitions.RefsWearing(tr, db, defId))
            {
                try
                {
                    if (tr.GetObject(refId, OpenMode.ForWrite) is BlockReference r)
                        r.RecordGraphicsModified(true);          // open windows repaint the draw-over
                }
                catch { }
            }
            return true;
        }

        /// <summary>Tidy one marked definition into the model's look: rename it, stamp a fresh
        /// marker and repoint the looks that used the old name. Returns whether the look is a
        /// size's look at all.</summary>
        internal static bool TidyOne(Transaction tr, BlockTable bt, string itemId, string look, ObjectId intoId, ref string intoName)
        {
            if (!SizeBlocks.IsSizeLook(look)) return false;
            string sizeId = SizeBlocks.SizeIdOf(look);
            var br = (BlockTableRecord)tr.GetObject(intoId, OpenMode.ForWrite);
            string from = br.Name;
            string ver, lvl;
            // The legacy level is parsed from the old name before the rename overwrites it. ver is
            // read but not used.
            SizeBlocks.LegacyParts(from, out ver, out lvl);
            // The category is passed as null here, unlike in Ensure.
            string to = PlacementDefinitions.NameFor(tr, bt, itemId, null, "furn", look, SuffixFor(itemId, sizeId), null);
            br.Name = to;
            // A name with no recognisable level part is marked "old".
            var m = SizeBlocks.MarkFor(itemId, sizeId, lvl ?? "old");
            m.Geo = PlacementDefinitions.GeoSignature(tr, br);
            br.Comments = m.Format();
            // Looks are repointed after the rename, by name, from the old name to the new one.
            // Every recipe sharing the definition follows.
            PlacementDefinitions.RepointLooks(tr, bt, from, to);
            intoName = to;
            return true;
        }

        /// <summary>Stamp the geometry reading a marked definition never had — a drawing laid
        /// before its size said whether its own lines were edited, one the Marker cannot be
        /// found in (Make It Agree), or a chart this build's model cannot span (its own look).
        /// Returns whether the definition is a size's block at all.</summary>
        internal static bool MarkLegacy(Transaction tr, string itemId, string look, ObjectId id)
        {
            if (!SizeBlocks.IsSizeLook(look)) return false;
            var br = (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            string ver, lvl;
            SizeBlocks.LegacyParts(br.Name, out ver, out lvl);
            // The name stays as it is. Only a fresh marker with a Geo signature of the current
            // lines is written, so those lines count as the unedited baseline.
            var m = SizeBlocks.MarkFor(itemId, SizeBlocks.SizeIdOf(look), lvl ?? "old");
            m.Geo = PlacementDefinitions.GeoSignature(tr, br);
            br.Comments = m.Format();
            return true;
        }
    }
}
