using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>The placed pieces that carry a working zone, and the drawing's scale they are read in.</summary>
    public sealed class WorkingZoneFacts
    {
        public readonly List<ZonePiece> Pieces = new List<ZonePiece>();
        public double MmPerU = 1000;
    }

    /// <summary>
    /// Reads the pieces whose shelf has a working zone rule (WorkingZones): each placed block of
    /// such an item, with its footprint as four corners on its own axes, in drawing units.
    /// </summary>
    public static class WorkingZoneRead
    {
        public static WorkingZoneFacts Read(Database db, Transaction tr)
        {
            var f = new WorkingZoneFacts();
            if (db == null || tr == null) return f;
            try { f.MmPerU = ThumbnailService.MmPerUnitOf(db); } catch { f.MmPerU = 1000; }
            if (!(f.MmPerU > 0)) f.MmPerU = 1000;
            List<Category> cats;
            try { cats = Db.GetCategoriesFlat(); } catch { return f; }
            var shelfOf = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null || br.IsErased) continue;
                string itemId;
                if (!HatchPlacer.TryReadBlockId(br, out itemId) || string.IsNullOrEmpty(itemId)) continue;
                BlockDef def;
                // Each item is looked up once; an item the project does not hold is cached as null.
                if (!shelfOf.TryGetValue(itemId, out def))
                {
                    try { def = Db.BlockJobFirst(itemId); } catch { def = null; }
                    shelfOf[itemId] = def;
                }
                if (def == null) continue;
                string shelf = Domain.SubName(def.CategoryId, cats);
                if (!WorkingZones.HasZone(shelf)) continue;
                var p = PieceOf(br, shelf, def.Name);
                if (p != null) f.Pieces.Add(p);
            }
            return f;
        }

        /// <summary>One placed block as a zone piece; null when it has no footprint.</summary>
        internal static ZonePiece PieceOf(BlockReference br, string shelf, string name)
        {
            var box = Box(br);
            if (box == null) return null;
            string size = null;
            try { size = HatchPlacer.ReadVariantId(br); } catch { size = null; }
            return new ZonePiece
            {
                Handle = br.IsNewObject || br.ObjectId.IsNull ? "" : br.Handle.ToString(),
                Name = name ?? "",
                Shelf = shelf ?? "",
                SizeId = size ?? "",
                Box = box,
            };
        }

        /// <summary>
        /// The block's footprint on its own axes: its extents as drawn unturned at its place, then
        /// turned with it. Corner 0, then along its X, then across, in order.
        /// </summary>
        internal static LayPt[] Box(BlockReference br)
        {
            try
            {
                var flat = (BlockReference)br.Clone();
                flat.Rotation = 0;
                Extents3d e;
                if (!SafeExtents.TryGet(flat, out e)) return null;
                var turn = Matrix3d.Rotation(br.Rotation, Vector3d.ZAxis, br.Position);
                var pts = new[]
                {
                    new Point3d(e.MinPoint.X, e.MinPoint.Y, 0), new Point3d(e.MaxPoint.X, e.MinPoint.Y, 0),
                    new Point3d(e.MaxPoint.X, e.MaxPoint.Y, 0), new Point3d(e.MinPoint.X, e.MaxPoint.Y, 0),
                };
                var box = new LayPt[4];
                for (int i = 0; i < 4; i++)
                {
                    var w = pts[i].TransformBy(turn);
                    box[i] = new LayPt(w.X, w.Y);
                }
                flat.Dispose();
                return box;
            }
            catch { return null; }
        }
    }
}
