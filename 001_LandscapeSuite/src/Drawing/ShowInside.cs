using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The suite's shapes drawn inside blocks inserted in model space: which hatches
    /// and curves a block holds, on which layers, and their hatch loops in world
    /// coordinates; and which of the counted layers are hidden (off or frozen).
    /// </summary>
    public static class ShowInside
    {
        /// <summary>
        /// Layers and BlockLayers run in parallel, one entry per matching shape per insert. An
        /// insert of a definition holding two matches adds two to each list. Rims holds hatch loops
        /// only. Blocks holds only inserts that contributed a curve.
        /// </summary>
        public sealed class Found
        {
            public int Areas, Others;
            public int Count { get { return Areas + Others; } }
            public readonly List<Point2d[]> Rims = new List<Point2d[]>();
            public readonly List<ObjectId> Blocks = new List<ObjectId>();
            public readonly List<string> Layers = new List<string>();
            
            /// <summary>The inserting block reference's own layer, in the order of Layers.</summary>
            public readonly List<string> BlockLayers = new List<string>();
        }

        /// <summary>Collects the matching hatches and curves inside the suite's blocks
        /// inserted in model space: each one's layer, the inserting reference's layer,
        /// and every hatch loop transformed by the insert to world coordinates. A
        /// hatch counts as an area, a curve as another shape.
        /// </summary>
        internal static Found Read(Document doc, Func<DBObject, bool> match)
        {
            var r = new Found();
            if (doc == null || match == null) return r;
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var model = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                    var byBlock = new Dictionary<ObjectId,
                        List<KeyValuePair<string, List<Point2d[]>>>>();
                    foreach (ObjectId mid in model)
                    {
                        string sub;
                        // The class is checked before opening, so only inserts are opened. An id
                        // whose class cannot be read is skipped.
                        try { sub = mid.ObjectClass.DxfName; } catch { continue; }
                        if (sub != "INSERT") continue;
                        var ins = tr.GetObject(mid, OpenMode.ForRead) as BlockReference;
                        if (ins == null) continue;
                        var def = tr.GetObject(ins.BlockTableRecord,
                            OpenMode.ForRead) as BlockTableRecord;
                        if (def == null || !CountEngine.IsSuiteObjectBlock(def.Name)) continue;

                        List<KeyValuePair<string, List<Point2d[]>>> layers;
                        // The cache is keyed by definition id. A definition with no matches is
                        // cached as an empty list and skipped at the count check.
                        if (!byBlock.TryGetValue(def.ObjectId, out layers))
                        {
                            // One definition is read once, however many inserts reference it.
                            layers = new List<KeyValuePair<string, List<Point2d[]>>>();
                            // Only entities held directly in the definition are read. Blocks
                            // nested inside it are not searched.
                            foreach (ObjectId id in def)
                            {
                                DBObject o;
                                try { o = tr.GetObject(id, OpenMode.ForRead); }
                                catch { continue; }
                                // Only hatches and curves reach match. A match that throws counts
                                // as no match.
                                if (!(o is Hatch || o is Curve)) continue;
                                bool like;
                                try { like = match(o); }
                                catch { like = false; }
                                if (!like) continue;
                                string lyr = ((Entity)o).Layer ?? "";
                                Hatch h = o as Hatch;
                                // A null loops value marks a curve. A hatch always gets a list,
                                // possibly empty, and the branch on null below relies on that.
                                List<Point2d[]> loops = null;
                                if (h != null)
                                {
                                    HatchRegion reg = null;
                                    try { reg = LooseHatchSource.Build(h); }
                                    catch { reg = null; }
                                    // The boundary is LooseHatchSource.Build's, the same as
                                    // every other reading route.
                                    loops = reg == null ? new List<Point2d[]>()
                                        : reg.Loops.FindAll(l => l != null && l.Length >= 3);
                                }
                                // Duplicates are appended rather than merged: the
                                // shading question is per name.
                                layers.Add(new KeyValuePair<string, List<Point2d[]>>(lyr, loops));
                            }
                            byBlock[def.ObjectId] = layers;
                        }
                        if (layers.Count == 0) continue;

                        // BlockTransform carries the insert's position, scale and rotation. For
                        // example, loop point (1,0) under an insert at (10,5) rotated 90° lands at
                        // (10,6).
                        Matrix3d m = ins.BlockTransform;
                        foreach (KeyValuePair<string, List<Point2d[]>> kv in layers)
                        {
                            r.Layers.Add(kv.Key);
                            r.BlockLayers.Add(ins.Layer ?? "");
                            if (kv.Value == null)
                            {
                                r.Others++;   // a curve: a visible count, nothing to clamp
                                if (!r.Blocks.Contains(ins.ObjectId)) r.Blocks.Add(ins.ObjectId);
                                continue;
                            }
                            // One area per hatch; its loops in world coordinates.
                            r.Areas++;
                            foreach (Point2d[] loop in kv.Value)
                            {
                                var w = new Point2d[loop.Length];
                                for (int i = 0; i < loop.Length; i++)
                                {
                                    Point3d p = new Point3d(loop[i].X, loop[i].Y, 0)
                                        .TransformBy(m);
                                    // Z after the transform is dropped. Rims are plan outlines.
                                    w[i] = new Point2d(p.X, p.Y);
                                }
                                r.Rims.Add(w);
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("ShowInside.Read", ex); }
            // If something throws part-way, whatever was gathered before the failure is returned,
            // not an empty result.
            return r;
        }

        /// <summary>
        /// Counts the given entities and the shapes found inside blocks as areas
        /// (hatches) and others, and how many of them sit on a hidden layer. Each
        /// hidden layer is listed once, under frozen or off. A shape whose own layer
        /// shows but whose inserting layer is frozen counts as hidden on that layer.
        /// A hidden thing is listed and named, never repaired.
        /// </summary>
        internal static void Hidden(Document doc, IList<ObjectId> ids, Found inside,
            List<string> off, List<string> frozen,
            out int areas, out int others, out int hidden)
        {
            // With no document, all three outputs are zero.
            areas = 0; others = 0; hidden = 0;
            if (doc == null) return;
            // Counts build in locals and are copied out at the end. A failure midway still returns
            // what was counted so far.
            int a = 0, o = 0, h = 0;
            try
            {
                using (UndoGroup.ReadLock(doc))
                {
                    LayerTable lt;
                    // 0 shown · 1 off · 2 frozen
                    Dictionary<string, int> state;
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                        state = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        // Each layer is looked up once. Names compare without case, and null is
                        // stored as "".
                        Func<string, int> layerOff = name =>
                        {
                            int c;
                            if (state.TryGetValue(name ?? "", out c)) return c;
                            c = 0;
                            try
                            {
                                // A blank or unknown layer name counts as shown.
                                if (!string.IsNullOrEmpty(name) && lt.Has(name))
                                {
                                    var rec = (LayerTableRecord)tr.GetObject(lt[name],
                                        OpenMode.ForRead);
                                    // A layer both frozen and off is reported as frozen.
                                    c = rec.IsFrozen ? 2 : (rec.IsOff ? 1 : 0);
                                }
                            }
                            catch { c = 0; }
                            state[name ?? ""] = c;
                            return c;
                        };
                        // A hidden layer goes on the frozen or the off list, once.
                        Action<string, int> stateFor = (name, s) =>
                        {
                            // A null list simply receives nothing. The counts still include the
                            // hidden shape.
                            var l = s == 2 ? frozen : off;
                            if (l != null && !l.Exists(x =>
                                string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
                                l.Add(name);
                        };

                        if (ids != null) foreach (ObjectId id in ids)
                        {
                            Entity en;
                            try { en = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                            catch { continue; }
                            if (en == null || en.IsErased) continue;
                            // Every live entity is counted, hidden or not. Anything other than a
                            // hatch counts as an other.
                            if (en is Hatch) a++; else o++;
                            int s = layerOff(en.Layer);
                            if (s > 0) { h++; stateFor(en.Layer, s); }
                        }
                        if (inside != null)
                        {
                            // All shapes inside blocks are added to the totals. The loop below
                            // only decides which are hidden.
                            a += inside.Areas; o += inside.Others;
                            for (int i = 0; i < inside.Layers.Count; i++)
                            {
                                string lay = inside.Layers[i];
                                int s = layerOff(lay);
                                // The inserting layer, when the shape's own layer shows
                                // and the inserting one is frozen.
                                if (s == 0 && i < inside.BlockLayers.Count
                                    && layerOff(inside.BlockLayers[i]) == 2)
                                { s = 2; lay = inside.BlockLayers[i]; }
                                // When the shape's own layer is off and the inserting layer is
                                // frozen, the shape is reported under its own layer as off.
                                if (s <= 0) continue;
                                h++; stateFor(lay, s);
                            }
                        }
                        tr.Commit();
                    }
                }
            }
            catch (Exception ex) { Fault.Note("ShowInside.Hidden", ex); }
            areas = a; others = o; hidden = h;
        }
    }
}
