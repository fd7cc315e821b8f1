using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The bounding box of one block definition, drawn in its own coordinates.
    /// 
    /// AutoCAD will do this for itself, but it has to OPEN every entity in the
    /// definition to do it, opening a child block's own first, and it does
    /// that once per placement. Here a definition is measured once and every
    /// placement carries that box through its own transform.
    /// 
    /// A managed throw here could take the host down, so everything here is
    /// guarded.
    /// 
    /// One table for the whole add-in, one bag per database. A bag forgets a
    /// block when AutoCAD reports an object in it modified, appended or
    /// erased, and the whole bag goes when its database is destroyed.
    /// </summary>
    public static class SafeExtents
    {
        /// <summary>
        /// keyed by the database's unmanaged pointer, never the ObjectId,
        /// always under a lock
        /// </summary>
        static readonly Dictionary<IntPtr, Dictionary<ObjectId, Extents3d?>>
            _defs = new Dictionary<IntPtr, Dictionary<ObjectId, Extents3d?>>();

        static readonly HashSet<IntPtr> _watched = new HashSet<IntPtr>();

        /// <summary>everything this add-in has read from this process, gone</summary>
        public static void Clear()
        {
            // Only the boxes go; _watched keeps its keys, so a database already subscribed is not
            // subscribed a second time when its bag is rebuilt.
            lock (_defs) _defs.Clear();
        }

        /// <summary>One block or entity erased, for the commands that know.</summary>
        public static void Forget(ObjectId btrId)
        {
            // A null id is never a key in any bag, so there is nothing to remove.
            if (btrId.IsNull) return;
            // A definition may be nested in others whose boxes were built from its own, so a bag
            // that held it drops every box it has.
            lock (_defs)
                foreach (var bag in _defs.Values)
                    if (bag.Remove(btrId)) bag.Clear();
        }

        /// <summary>
        /// Something in the database changed. A block record is forgotten
        /// itself; for an entity, its owner is.
        /// </summary>
        static void ForgetFor(DBObject o)
        {
            try
            {
                if (o == null) return;
                // A changed block record stands for its own definition, so its own id is what gets
                // forgotten.
                if (o is BlockTableRecord) { Forget(o.ObjectId); return; }
                // An entity's owner is the block record whose box it fed; changing, adding or
                // erasing it stales that box.
                if (o is Entity) Forget(o.OwnerId);
            }
            catch { }
        }

        /// <summary>
        /// this database's boxes, created and SUBSCRIBED AT MOST ONCE, or
        /// null where it cannot be done, and then the caller simply is not
        /// cached. Extents3d is a value struct and the dictionary copies it
        /// in and out, so nothing handed back ever aliases the stored one.
        /// </summary>
        static Dictionary<ObjectId, Extents3d?> BoxesOf(ObjectId btrId)
        {
            IntPtr key;
            Database db;
            try
            {
                db = btrId.Database;
                if (db == null) return null;
                key = db.UnmanagedObject;
            }
            catch { return null; }
            // A zero pointer cannot tell one database from another, so it is not cached.
            if (key == IntPtr.Zero) return null;

            // one lock, one order: the handlers below only ever take _defs
            lock (_defs)
            {
                Dictionary<ObjectId, Extents3d?> bag;
                if (_defs.TryGetValue(key, out bag)) return bag;

                // the handlers are attached once per database, never twice
                if (!_watched.Contains(key))
                {
                    try
                    {
                        // evicted before the database is gone, so the IntPtr
                        // cannot be recycled with someone else's boxes in it
                        db.DatabaseToBeDestroyed += (s, e) =>
                        {
                            // Both sets lose the key together, so a later database at the same
                            // address starts empty and is subscribed afresh.
                            lock (_defs) { _defs.Remove(key); _watched.Remove(key); }
                        };
                        db.ObjectModified += (s, e) => ForgetFor(e.DBObject);
                        db.ObjectAppended += (s, e) => ForgetFor(e.DBObject);
                        db.ObjectErased += (s, e) => ForgetFor(e.DBObject);
                        // Added only after all four handlers are attached; if one throws, the
                        // database is left uncached for this call.
                        _watched.Add(key);
                    }
                    catch { return null; }
                }
                // A fresh bag replaces any that Clear dropped while the subscription stayed.
                _defs[key] = bag = new Dictionary<ObjectId, Extents3d?>();
                return bag;
            }
        }

        /// <summary>
        /// true for the annotation kinds: text, attributes, dimensions,
        /// leaders, tables and tolerance frames
        /// </summary>
        public static bool IsText(Entity e)
        {
            return e is DBText || e is MText || e is AttributeDefinition
                || e is AttributeReference || e is Dimension || e is MLeader
                || e is Table || e is FeatureControlFrame;
        }

        /// <summary>
        /// a placed entity's box: a block is read from its definition once
        /// (DefinitionLocal), and text is estimated from its insert point,
        /// height and content.
        /// </summary>
        public static bool TryGet(Entity e, out Extents3d ext)
        {
            ext = new Extents3d();
            if (e == null) return false;
            try
            {
                var br = e as BlockReference;
                // Depth starts at 0 here; DefinitionBox follows nested blocks up to depth 3.
                if (br != null) return OfBlockRef(br, 0, out ext);
                if (IsText(e) && OfText(e, out ext)) return true;
                // Anything neither a block nor a text is left to AutoCAD's own
                // extents.
                ext = e.GeometricExtents;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// TryGet, except that an MLeader or a Dimension is boxed by the
        /// points that locate it (TryGetByPoints).
        /// </summary>
        public static bool TryGetMark(Entity e, out Extents3d ext)
        {
            ext = new Extents3d();
            if (e == null) return false;
            if (e is MLeader || e is Dimension)
                return TryGetByPoints(e, out ext);
            return TryGet(e, out ext);
        }

        /// <summary>
        /// How a box read off a mark by its points reads. Null for the kinds
        /// TryGet reads the ordinary way.
        /// </summary>
        public static string HowBoxed(Entity e)
        {
            if (e is MLeader) return "its leader points and text spot";
            if (e is Dimension) return "its definition points";
            return null;
        }

        /// <summary>
        /// The points a mark is located by: an MLeader's leader vertices and
        /// its text location or block position; a dimension's defining
        /// points and its text position. Each read is guarded on its own.
        /// </summary>
        public static bool TryGetByPoints(Entity e, out Extents3d ext)
        {
            ext = new Extents3d();
            var pts = new List<Point3d>();
            var ml = e as MLeader;
            var d = e as Dimension;
            if (ml != null) MLeaderPoints(ml, pts);
            else if (d != null) DimensionPoints(d, pts);
            else return false;
            // NaN and infinite points would poison the merged box
            bool any = false;
            foreach (var p in pts)
            {
                // Z is checked for NaN only; an infinite Z still reaches the box.
                if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsNaN(p.Z)
                    || double.IsInfinity(p.X) || double.IsInfinity(p.Y))
                    continue;
                if (!any) { ext = new Extents3d(p, p); any = true; }
                else ext.AddPoint(p);
            }
            // False when no point could be read or every point was discarded.
            return any;
        }

        static void MLeaderPoints(MLeader ml, List<Point3d> pts)
        {
            try
            {
                foreach (int li in ml.GetLeaderIndexes())
                {
                    // A failure on one leader skips just that leader; the others are still read.
                    System.Collections.IEnumerable lines = null;
                    try { lines = ml.GetLeaderLineIndexes(li); }
                    catch { lines = null; }
                    if (lines == null) continue;
                    foreach (int qi in lines)
                    {
                        int vc = 0;
                        // A failed count reads as zero vertices, so that line adds nothing.
                        try { vc = ml.VerticesCount(qi); } catch { vc = 0; }
                        for (int i = 0; i < vc; i++)
                            try { pts.Add(ml.GetVertex(qi, i)); }
                            catch { }
                    }
                }
            }
            catch { }
            try
            {
                // 0 none, 1 block, 2 mtext
                if (ml.ContentType == ContentType.MTextContent)
                    pts.Add(ml.TextLocation);
                else if (ml.ContentType == ContentType.BlockContent)
                    pts.Add(ml.BlockPosition);
            }
            catch { }
        }

        static void DimensionPoints(Dimension d, List<Point3d> pts)
        {
            // Each getter is guarded alone, so one unreadable point drops only that point.
            Action<Func<Point3d>> add = f => { try { pts.Add(f()); } catch { } };
            var rot = d as RotatedDimension;
            if (rot != null) { add(() => rot.XLine1Point); add(() => rot.XLine2Point); add(() => rot.DimLinePoint); }
            var al = d as AlignedDimension;
            if (al != null) { add(() => al.XLine1Point); add(() => al.XLine2Point); add(() => al.DimLinePoint); }
            var p3 = d as Point3AngularDimension;
            if (p3 != null) { add(() => p3.CenterPoint); add(() => p3.XLine1Point); add(() => p3.XLine2Point); add(() => p3.ArcPoint); }
            var l2 = d as LineAngularDimension2;
            if (l2 != null) { add(() => l2.XLine1Start); add(() => l2.XLine1End); add(() => l2.XLine2Start); add(() => l2.XLine2End); add(() => l2.ArcPoint); }
            var rad = d as RadialDimension;
            if (rad != null) { add(() => rad.Center); add(() => rad.ChordPoint); }
            var dia = d as DiametricDimension;
            if (dia != null) { add(() => dia.ChordPoint); add(() => dia.FarChordPoint); }
            var arc = d as ArcDimension;
            if (arc != null) { add(() => arc.CenterPoint); add(() => arc.XLine1Point); add(() => arc.XLine2Point); add(() => arc.ArcPoint); }
            var ord = d as OrdinateDimension;
            if (ord != null) { add(() => ord.DefiningPoint); add(() => ord.LeaderEndPoint); }
            var big = d as RadialDimensionLarge;
            if (big != null) { add(() => big.Center); add(() => big.ChordPoint); add(() => big.JogPoint); add(() => big.OverrideCenter); }
            // Every dimension kind adds its text position, even one none of the casts above
            // matched.
            add(() => d.TextPosition);
        }

        /// <summary>
        /// A placed block's box: the eight corners of its definition's box
        /// carried through the placement's transform. Exact for orthogonal
        /// transforms, marginally generous for a rotated reference. Nested
        /// blocks are followed three deep.
        /// </summary>
        static bool OfBlockRef(BlockReference br, int depth, out Extents3d ext)
        {
            ext = new Extents3d();
            Extents3d? box = DefinitionBox(br.BlockTableRecord, depth);
            // Null covers an unreadable definition and one with nothing measurable in it.
            if (box == null) return false;
            var b = box.Value;
            var m = br.BlockTransform;
            bool any = false;
            double[] xs = { b.MinPoint.X, b.MaxPoint.X };
            double[] ys = { b.MinPoint.Y, b.MaxPoint.Y };
            double[] zs = { b.MinPoint.Z, b.MaxPoint.Z };
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                    {
                        // Carrying all eight corners keeps the box enclosing under rotation; for a
                        // 45° turn of a 10 by 10 box the result is about 14.14 square.
                        var p = new Point3d(xs[i], ys[j], zs[k]).TransformBy(m);
                        if (!any) { ext = new Extents3d(p, p); any = true; }
                        else ext.AddPoint(p);
                    }
            return any;
        }

        /// <summary>
        /// a BLOCK DEFINITION's bounding box in its own coordinates, before
        /// any placement is laid over it, read (or recalled) once. False for
        /// one with nothing of its own, like an empty block.
        /// </summary>
        public static bool DefinitionLocal(ObjectId btrId, out Extents3d ext)
        {
            ext = new Extents3d();
            Extents3d? box = DefinitionBox(btrId, 0);
            if (box == null) return false;
            ext = box.Value;
            return true;
        }

        static Extents3d? DefinitionBox(ObjectId btrId, int depth)
        {
            if (btrId.IsNull) return null;

            var bag = BoxesOf(btrId);
            if (bag != null)
                lock (_defs)
                {
                    Extents3d? known;
                    // A stored null is a remembered failure as well; it is returned without
                    // measuring again.
                    if (bag.TryGetValue(btrId, out known)) return known;
                }

            Extents3d? ext = null;
            try
            {
                var tm = btrId.Database.TransactionManager;
                var own = tm.TopTransaction;
                // A transaction already open belongs to the caller and is used as it is; only one
                // started here is ended here.
                bool ownIt = own == null;
                if (ownIt) own = tm.StartTransaction();
                try
                {
                    var btr = own.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr != null)
                    {
                        var box = new Extents3d();
                        bool any = false;
                        foreach (ObjectId id in btr)
                        {
                            Entity e;
                            try { e = own.GetObject(id, OpenMode.ForRead) as Entity; }
                            catch { continue; }
                            if (e == null) continue;
                            // Annotations are left out of a definition's box, so attribute and
                            // text sizes never widen a block's placement.
                            if (IsText(e)) continue; // see IsText

                            Extents3d ee;
                            var ib = e as BlockReference;
                            if (ib != null)
                            {
                                // Past three levels a nested block adds nothing, which also stops
                                // a block that contains itself.
                                if (depth >= 3) continue;
                                if (!OfBlockRef(ib, depth + 1, out ee)) continue;
                            }
                            else
                                try { ee = e.GeometricExtents; }
                                catch { continue; }

                            if (!any) { box = ee; any = true; }
                            else box.AddExtents(ee);
                        }
                        if (any) ext = box;
                    }
                }
                finally
                {
                    // Committing a read-only transaction ends it without the cost of an abort.
                    if (ownIt) { own.Commit(); own.Dispose(); }
                }
            }
            catch { ext = null; }

            if (bag != null)
                lock (_defs) bag[btrId] = ext;
            return ext;
        }

        /// <summary>
        /// A text entity's box, estimated from its insert point, rotation,
        /// height and content at 0.62 of the height per character; an MText
        /// uses its own width where it has one and counts its lines.
        /// </summary>
        static bool OfText(Entity e, out Extents3d ext)
        {
            ext = new Extents3d();
            Point3d ins;
            double height;
            string content;
            double rot = 0;
            double width;
            var dt = e as DBText;
            var mt = e as MText;
            if (dt != null)
            {
                ins = dt.Position;
                height = dt.Height;
                content = dt.TextString ?? "";
                rot = dt.Rotation;
                // A width factor of zero or less counts as 1. Example: 5 characters at height 2
                // give 5 × 2 × 0.62 = 6.2 wide.
                width = content.Length * height * 0.62 * (dt.WidthFactor > 0 ? dt.WidthFactor : 1);
            }
            else if (mt != null)
            {
                ins = mt.Location;
                height = mt.TextHeight;
                content = mt.Contents ?? "";
                rot = mt.Rotation;
                int lines = 1;
                foreach (char ch in content)
                    if (ch == '\n') lines++;
                if (content.Contains("\\P"))
                    lines += (content.Length - content.Replace("\\P", "").Length) / 2;
                width = mt.Width > 0 ? mt.Width : content.Length * height * 0.62;
                // Line spacing is taken as 1.4 times the height; 3 lines of 2.5 high make 10.5.
                height = height * lines * 1.4;
            }
            else return false;

            // A zero height would collapse the box to a line; a small positive one keeps it a
            // rectangle.
            if (height <= 0) height = 0.001;
            if (width <= 0) width = height;

            // Rotation is in radians; p1 runs along the baseline, p2 and p3 rise perpendicular to
            // it by the height.
            double c = Math.Cos(rot), s = Math.Sin(rot);
            var p0 = ins;
            var p1 = new Point3d(ins.X + width * c, ins.Y + width * s, ins.Z);
            var p2 = new Point3d(ins.X - height * s, ins.Y + height * c, ins.Z);
            var p3 = new Point3d(p1.X - height * s, p1.Y + height * c, ins.Z);
            ext = new Extents3d(p0, p0);
            ext.AddPoint(p1);
            ext.AddPoint(p2);
            ext.AddPoint(p3);
            return true;
        }
    }
}
