using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing
{
    /// <summary>Puts a plant into the drawing. Definitions come from the plant's own drawing file.</summary>
    public static partial class BlockPlacer
    {
        static BlockTableRecord ModelSpace(Database db, Transaction tr)
            => (BlockTableRecord)tr.GetObject(
                ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite, false, true);

        /// <summary>Swaps one plant for another everywhere it is placed in the current drawing's model space; each
        /// placement is replaced where it sat. Returns how many were replaced.</summary>
        public static int ChangePlant(BlockDef from, BlockDef to, CategorySymbol sym,
                                      string insertLayer, double spreadMeters)
        {
            if (from == null || to == null || sym == null) return 0;
            int replaced = 0;
            CommandBridge.RunInDocument((doc, tr) =>
            {
                var ms = ModelSpace(doc.Database, tr);
                // Ids are collected first and replaced afterwards, so model space is not changed
                // while it is being enumerated.
                var victims = new List<ObjectId>();
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Matching is by the xdata item id, so placements of other items sharing the
                    // block name are left alone.
                    if (ent == null || PlantIdOfEntity(ent) != from.Id) continue;
                    // Null means every placement; otherwise only the listed ones are switched.
                    if (ChangeOnly != null && !ChangeOnly.Contains(id)) continue;
                    victims.Add(id);
                }
                // With nothing to replace, no replacement runs and the screen is not refreshed.
                if (victims.Count == 0) return;
                replaced = ReplaceEach(doc, tr, ms, victims, sym, to, spreadMeters, insertLayer, false, null, false);
                ACApp.UpdateScreen();
            });
            // The count is set inside the document callback; if the callback does not run, 0 is
            // returned.
            return replaced;
        }

        /// <summary>Swaps one item's definition for a new one in every variant that carries it.
        /// Returns how many were switched.</summary>
        public static int ReassignPlant(BlockDef from, BlockDef to)
        {
            if (from == null || to == null) return 0;
            int n = HardscapeRetag.ChangeItemAllVariants(from.Id, to.Id, to.Name);
            // A failed screen refresh is ignored so the count of switched variants still comes
            // back.
            try { ACApp.UpdateScreen(); } catch { }
            return n;
        }

        static bool AllOfItem(Transaction tr, List<ObjectId> ids, string itemId)
        {
            if (ids == null || string.IsNullOrEmpty(itemId)) return false;
            int checkedCount = 0;
            foreach (var id in ids)
            {
                try
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    checkedCount++;
                    // Ids compare without regard to case here, while ChangePlant compares them
                    // exactly.
                    if (!string.Equals(PlantIdOfEntity(br), itemId, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                catch { return false; }
            }
            // The list must hold at least one block reference, and all of them must carry the item
            // id; an exception on any id answers false.
            return checkedCount > 0;
        }

        /// <summary>Item id from the block's xdata — displayName alone is not unique across systems.</summary>
        internal static string PlantIdOfEntity(Entity ent)
        {
            try
            {
                if (ent == null) return null;
                var rb = ent.GetXDataForApplication("LS_PLANT");
                if (rb == null) return null;
                foreach (TypedValue tv in rb)
                    if (tv.TypeCode == 1000) return tv.Value as string;
            }
            catch { }
            return null;
        }

        static double DefSpan(Database db, ObjectId btrId, string onlyLayer = null)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    Extents3d ext = new Extents3d(); bool any = false;
                    foreach (ObjectId id in btr)
                    {
                        try
                        {
                            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;
                            if (onlyLayer != null && !string.Equals(ent.Layer, onlyLayer, StringComparison.OrdinalIgnoreCase)) continue;
                            if (!SafeExtents.TryGet(ent, out var ex)) continue;
                            ext.AddExtents(ex); any = true;
                        }
                        catch { }
                    }
                    // The transaction only reads, and committing it ends it without a rollback.
                    tr.Commit();
                    // A definition with no measurable entities, or on a layer that none use, gives
                    // 0; any failure gives 0 too.
                    if (!any) return 0;
                    // The span is the larger of width and height, so a block 4 wide and 2 tall
                    // gives 4.
                    return Math.Max(ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y);
                }
            }
            catch { return 0; }
        }

        /// <summary>Puts a definition into the destination drawing when it does not have it yet.</summary>
        internal static ObjectId EnsureBlockDef(Database dest, Transaction tr, BlockDef def)
            => EnsureBlockDef(dest, tr, def, null, out _);

        /// <summary>The scale one placement gets: the unit conversion, and with a spread given, that size over the
        /// length of one unit in metres.</summary>
        internal static double PlacementScale(string useUnits, string dwgU, double spreadMeters)
        {
            double scale = 1;
            if (useUnits != null && useUnits != "unitless")
                scale = UnitScale.Factor(useUnits, dwgU);

            // The spread is a linear size in metres.
            if (spreadMeters > 0)
            {
                // Without use units, or with them "unitless", the metre length comes from the
                // drawing's own units, the same units the conversion was skipped for.
                double medium = useUnits != null && useUnits != "unitless"
                    ? MetersPer(useUnits) : MetersPer(dwgU);
                // Worked example: spread 3 m with units "cm" gives 3 / 0.01 = 300 drawing units
                // per block unit, multiplied into the unit conversion above.
                scale *= spreadMeters / medium;
            }
            return scale;
        }

        /// <summary>Tells the user, once, when a reused definition wears a look other than the one asked for.</summary>
        internal static void SayDrawingsLook(Editor ed, string itemName, bool reused, string asked, string worn)
        {
            // Nothing is said for a fresh definition, an empty request, or a look that already
            // matches without regard to case; a null worn look counts as empty.
            if (!reused || ed == null || string.IsNullOrEmpty(asked)
                || string.Equals(asked, worn ?? "", StringComparison.OrdinalIgnoreCase)) return;
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + (itemName ?? "This item") + " is drawn with this drawing's look: its symbol changed, and the ones placed here wear the old one. Project Health ▸ Update Them changes them all.\n"); }
            catch { }
        }

        internal static ObjectId EnsureBlockDef(Database dest, Transaction tr, BlockDef def, string look, out bool reused)
        {
            reused = false;
            // A resizable block is built from its parts.
            if (def != null && def.MadeBlock != null)
                return Types.SizeBlockDefs.Ensure(dest, tr, def);

            // A request definition.
            if (def != null && PlacementDefs.IsRequest(def.Name))
                return PlacementDefinitions.Ensure(dest, tr, def, look, out reused);

            var bt = (BlockTable)tr.GetObject(dest.BlockTableId, OpenMode.ForRead);
            // A definition already in the drawing is reused as it stands; its source file is not
            // read again.
            if (bt.Has(def.Name)) return bt[def.Name];

            string path = SourcePathOf(def);
            // A missing source path or file gives a null id; SourceMissingWords gives the user the
            // reason.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                return ObjectId.Null;

            // The source database is disposed after Insert copies the definition into the
            // destination drawing.
            using (var src = new Database(false, true))
            {
                // The extension test ignores case, so ".DXF" files also go through the DXF reader.
                if (path.ToLowerInvariant().EndsWith(".dxf")) WorkingKeep.DxfIn(src, path, "BlockPlacer");
                else SafeRead.Read(src, path, FileOpenMode.OpenForReadAndAllShare, true, null);
                return dest.Insert(def.Name, src, false);
            }
        }

        /// <summary>Why the drawing for a definition cannot be found, in words for the user.</summary>
        internal static string SourceMissingWords(BlockDef def)
        {
            string path = SourcePathOf(def);
            return string.IsNullOrEmpty(path)
                ? (def != null && !string.IsNullOrEmpty(def.Name) ? def.Name + ": i" : "I") + "ts drawing file is missing from the project. Project Health ▸ No Copy of Their File takes it from the library, or Update From the Library on its card."
                : "Source file not found: " + path;
        }

        /// <summary>Where the drawing for a definition lives now — <see cref="Db.ResolveSource"/>.</summary>
        internal static string SourcePathOf(BlockDef def)
        {
            if (def == null) return null;
            // A resolve failure is logged and gives null, which callers treat as a missing source.
            try { return Db.ResolveSource(def); } catch (Exception e) { Fault.Note("BlockPlacer.SourcePathOf — the source could not be resolved", e); return null; }
        }

        /// <summary>Announces the state of a layer (frozen, off, locked) and answers what <see cref="LayerState.Announce"/> answers.</summary>
        internal static bool SayLayerState(Editor ed, Database db, string layer)
            => LayerState.Announce(ed, LayerState.Read(db, layer));

        internal static void FillAttributes(Transaction tr, BlockTableRecord btr, BlockReference bref,
                                            BlockDef def, System.Collections.Generic.IDictionary<string, string> keep = null)
        {
            foreach (ObjectId attId in btr)
            {
                var attDef = tr.GetObject(attId, OpenMode.ForRead) as AttributeDefinition;
                // Constant attributes are left out; no reference is made for them.
                if (attDef == null || attDef.Constant) continue;
                var attRef = new AttributeReference();
                // Setting from the block with the reference's transform places the attribute at
                // the insertion's position, scale and rotation.
                attRef.SetAttributeFromBlock(attDef, bref.BlockTransform);
                // A kept value wins; otherwise the item's own value, otherwise the definition's default.
                if (keep != null && keep.TryGetValue(attDef.Tag, out string kept)) attRef.TextString = kept;
                else attRef.TextString = def.Attrs != null && def.Attrs.TryGetValue(attDef.Tag, out string v)
                    ? v : attDef.TextString;
                bref.AttributeCollection.AppendAttribute(attRef);
                // The reference is appended to the block reference before it is registered with
                // the transaction.
                tr.AddNewlyCreatedDBObject(attRef, true);
            }
        }

        // ---- placement areas --------------------------------------------------------------------------------
        // A picked bed is the closed boundary curve and the closed curves drawn inside it, which become its islands.

        internal static FillArea AreaOf(Database db, Transaction tr, ObjectId id)
        {
            if (id.IsNull || id.IsErased) return null;
            var c = tr.GetObject(id, OpenMode.ForRead) as Curve;
            var pts = new System.Collections.Generic.List<Point2d>();
            // Open curves other than circles yield no points, and any result under three points is
            // no area.
            if (c != null && (c.Closed || c is Circle)) FlattenClosedCurve(c, pts);
            if (pts.Count < 3) return null;

            var outer = pts.Select(p => new LayPt(p.X, p.Y)).ToList();
            // If extents cannot be read, the default box is used for the island search.
            Extents3d box; try { box = c.GeometricExtents; } catch { box = new Extents3d(); }
            // Islands are sought in the space that owns the outline; a curve with no owner falls
            // back to the current space.
            ObjectId space = c.OwnerId.IsNull ? db.CurrentSpaceId : c.OwnerId;
            return BedWithIslands(db, tr, space, outer, box, new HashSet<ObjectId> { id });
        }

        /// <summary>A bed and what sits inside it. An island is a closed curve inside the outer box and loop, and not
        /// one of the skipped curves.</summary>
        static FillArea BedWithIslands(Database db, Transaction tr, ObjectId spaceId,
                                       List<LayPt> outer, Extents3d box,
                                       System.Collections.Generic.ICollection<ObjectId> skip)
        {
            var spaceBtr = tr.GetObject(spaceId, OpenMode.ForRead) as BlockTableRecord
                           ?? (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            var rxCurve = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Curve));
            var holes = new List<List<LayPt>>();

            foreach (ObjectId id in spaceBtr)
            {
                // Skipping the picked outline or lines keeps the bed's own boundary from being
                // taken as its island.
                if (skip.Contains(id) || id.IsErased) continue;
                // Checking the object class from the id filters out non-curves without opening
                // each entity.
                if (id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(rxCurve)) continue;
                var c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (c == null) continue;
                if (!(c.Closed || c is Circle)) continue;

                Extents3d ce;
                try { ce = c.GeometricExtents; } catch { continue; }
                // A curve reaching past the outer box on any side cannot be inside the bed; this
                // cheap test runs before the costlier flatten and loop check.
                if (ce.MinPoint.X < box.MinPoint.X || ce.MinPoint.Y < box.MinPoint.Y
                    || ce.MaxPoint.X > box.MaxPoint.X || ce.MaxPoint.Y > box.MaxPoint.Y)
                    continue;

                var loop = new List<Point2d>();
                FlattenClosedCurve(c, loop);
                var hole = loop.Select(p => new LayPt(p.X, p.Y)).ToList();
                if (Core.Placing.FillArea.LoopInside(hole, outer)) holes.Add(hole);
            }

            var area = new FillArea(outer);
            foreach (var h in holes)
                if (!holes.Any(o => !ReferenceEquals(o, h) && Core.Placing.FillArea.LoopInside(h, o)))
                    area.Islands.Add(h); // an island inside another island is not a hole of the bed
            return area;
        }

        /// <summary>Vertices of every picked curve, or false when any is gone.</summary>
        static bool LinesOf(Transaction tr, IEnumerable<ObjectId> ids,
                            List<List<LayPt>> lines, List<bool> closed)
        {
            foreach (var id in ids)
            {
                // One missing or erased curve fails the whole set rather than building a face from
                // part of the lines.
                if (id.IsNull || id.IsErased) return false;
                var c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                var path = c == null ? null : PathOf(c);
                // A path of fewer than two points cannot form a line, so it counts as gone.
                if (path == null || path.Count < 2) return false;

                var pts = new List<LayPt>();
                for (int i = 0; i < path.Count; i++) pts.Add(new LayPt(path.X(i), path.Y(i)));
                lines.Add(pts); closed.Add(path.Closed);
            }
            return true;
        }

        /// <summary>The enclosed face of lines the user picked, with what is drawn inside it as its holes. Null comes
        /// with the reason in <paramref name="why"/>.</summary>
        internal static FillArea AreaOfLines(Database db, Transaction tr, IList<string> handles,
                                             double gapU, double seedX, double seedY, out string why)
        {
            why = null;
            var ids = (handles ?? new List<string>()).Select(h => RunRecords.ByHandle(db, h)).ToList();
            // An empty handle list or any handle that no longer resolves stops here with the same
            // reason as an erased line.
            if (ids.Count == 0 || ids.Any(i => i.IsNull)) { why = "a line round it is gone"; return null; }

            var lines = new List<List<LayPt>>(); var closed = new List<bool>();
            if (!LinesOf(tr, ids, lines, closed)) { why = "a line round it is gone"; return null; }

            // The face builder sets its own reason when it returns null, so why is passed through
            // unchanged.
            var outer = BedLines.Face(lines, closed, gapU, seedX, seedY, out why);
            if (outer == null) return null;

            // Islands are looked for in the space of the first line, within the face's box.
            var dbj = tr.GetObject(ids[0], OpenMode.ForRead);
            var space = dbj.OwnerId.IsNull ? db.CurrentSpaceId : dbj.OwnerId;
            // The box takes an unbounded Z range so islands at any elevation pass the extents
            // test; only X and Y are compared.
            var box = new Extents3d(
                new Point3d(outer.Min(p => p.X), outer.Min(p => p.Y), -1e99),
                new Point3d(outer.Max(p => p.X), outer.Max(p => p.Y), 1e99));
            return BedWithIslands(db, tr, space, outer, box, new HashSet<ObjectId>(ids));
        }
    }
}
