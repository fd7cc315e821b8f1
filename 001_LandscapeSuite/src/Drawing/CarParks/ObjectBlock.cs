using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>
    /// One drawn object (a walkway, steps, a ramp, a kerb cut) made ONE block: its loose pieces go
    /// into a definition of the suite's reserved access shelf (SS-AC-…, which the count reads as
    /// the suite's own object block), and one reference of it takes their place, carrying the
    /// object's XData.
    /// </summary>
    public static class ObjectBlock
    {
        /// <summary>The shelf the object blocks are named under (PlacementDefs.Reserved).</summary>
        public const string Shelf = "SS-AC";

        /// <summary>
        /// The pieces moved into the object's block and replaced by one reference on
        /// <paramref name="layer"/>. A second wrap of the same object empties and refills its
        /// definition. Null when there was nothing to wrap.
        /// </summary>
        public static ObjectId? Wrap(Transaction tr, Database db, BlockTableRecord owner, List<Entity> parts,
            string kind, string name, string id, string layer, ResultBuffer xdata)
        {
            if (tr == null || db == null || owner == null || parts == null) return null;
            var live = new List<Entity>();
            foreach (Entity e in parts) if (e != null && !e.IsErased) live.Add(e);
            if (live.Count == 0) return null;

            // The block's base is the lower-left corner of what it holds, so its grip sits on it.
            Point3d basePt = Point3d.Origin;
            bool any = false;
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = 0;
            foreach (Entity e in live)
            {
                try
                {
                    Extents3d x = e.GeometricExtents;
                    if (x.MinPoint.X < x0) x0 = x.MinPoint.X;
                    if (x.MinPoint.Y < y0) { y0 = x.MinPoint.Y; }
                    if (!any) z0 = x.MinPoint.Z;
                    any = true;
                }
                catch { }
            }
            if (any) basePt = new Point3d(x0, y0, z0);

            string blockName = NameOf(kind, name, id);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord btr;
            ObjectId defId;
            if (bt.Has(blockName))
            {
                defId = bt[blockName];
                btr = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForWrite);
                foreach (ObjectId old in btr)
                {
                    try { tr.GetObject(old, OpenMode.ForWrite).Erase(); }
                    catch (Exception ex) { Fault.Note("ObjectBlock — an old piece of " + blockName + " stayed", ex); }
                }
            }
            else
            {
                if (!bt.IsWriteEnabled) bt.UpgradeOpen();
                btr = new BlockTableRecord { Name = blockName, Origin = Point3d.Origin };
                defId = bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
            }
            btr.Comments = (kind ?? "") + " · " + (name ?? "") + " · " + (id ?? "");

            // Each piece is copied into the definition, moved by the base, and the loose one erased.
            Matrix3d toBlock = Matrix3d.Displacement(Point3d.Origin - basePt);
            foreach (Entity e in live)
            {
                var copy = (Entity)e.Clone();
                copy.TransformBy(toBlock);
                btr.AppendEntity(copy);
                tr.AddNewlyCreatedDBObject(copy, true);
                if (!e.IsWriteEnabled) e.UpgradeOpen();
                e.Erase();
            }

            // The one reference in the pieces' place.
            var br = new BlockReference(basePt, defId);
            br.SetDatabaseDefaults(db);
            if (!string.IsNullOrEmpty(layer))
            {
                try { br.Layer = layer; } catch (Exception ex) { Fault.Note("ObjectBlock — " + blockName + " stays on the current layer", ex); }
            }
            if (!owner.IsWriteEnabled) owner.UpgradeOpen();
            ObjectId refId = owner.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            if (xdata != null) XDataGuard.Set(br, xdata, "an object block's identity");
            return refId;
        }

        /// <summary>
        /// Whether a piece is already counted on its own: it carries a placement stamp, or it is a
        /// reference of one of the suite's object blocks. Such a piece is never wrapped.
        /// </summary>
        public static bool Counted(Entity e)
        {
            if (e == null) return false;
            try
            {
                if (CountEngine.ItemKeyFromXData(e) != null) return true;
                var br = e as BlockReference;
                return br != null && CountEngine.IsSuiteObjectBlock(br.Name);
            }
            catch { return false; }
        }

        /// <summary>SS-AC-&lt;kind&gt;-&lt;name&gt;-&lt;the id's first eight&gt;, in the letters a block name
        /// may carry.</summary>
        private static string NameOf(string kind, string name, string id)
        {
            string k = Safe(kind); if (k.Length == 0) k = "Object";
            string n = Safe(name);
            string i = Safe(id).ToUpperInvariant();
            if (i.Length > 8) i = i.Substring(0, 8);
            return Shelf + "-" + k + (n.Length > 0 ? "-" + n : "") + (i.Length > 0 ? "-" + i : "");
        }

        private static string Safe(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "") if (char.IsLetterOrDigit(c)) sb.Append(c);
            string o = sb.ToString();
            return o.Length > 40 ? o.Substring(0, 40) : o;
        }
    }
}
