using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using EdgeSeg = LandscapeSuite.Core.Placing.EdgeSeg;
using NearestEdge = LandscapeSuite.Core.Placing.NearestEdge;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Reads a drawing's lines into <see cref="NearestEdge"/>: the current space, and what external references
    /// in it hold.
    /// </summary>
    internal static class EdgeRead
    {
        /// <summary>More than this and the scan stops: a huge imported survey read fully is a stall on a click
        /// that is supposed to be quick.</summary>
        internal const int MaxSegments = 400000;

        internal static NearestEdge Read(Database db, double reachU)
        {
            var segs = new List<EdgeSeg>();
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Off and frozen layers are gathered once, before the walk, so each entity is
                    // checked against a set.
                    var off = OffLayers(db, tr);
                    // The current space only.
                    var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                    Walk(tr, ms, Matrix3d.Identity, off, segs, reachU, 0, false);
                    tr.Commit();
                }
            }
            // The unsampled drawing. A piece on it asks its way with a second click instead of being steered
            // off what was read: the condition says "nothing sampled yet", which is not "nothing near".
            catch (Exception e) { Fault.Note("EdgeRead — the drawing's edges were not read; a piece asks its way with a second click", e); }
            // On failure the partial segments still go in, with whatever was read before the
            // fault.
            return new NearestEdge(segs, reachU);
        }

        /// <summary>
        /// The layers a piece is not placed against: those switched off or frozen.
        /// </summary>
        private static HashSet<ObjectId> OffLayers(Database db, Transaction tr)
        {
            var off = new HashSet<ObjectId>();
            try
            {
                foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                {
                    var l = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                    if (l != null && (l.IsOff || l.IsFrozen)) off.Add(id);
                }
            }
            catch { /* unreadable layer table: nothing is treated as off */ }
            return off;
        }

        /// <summary>
        /// One space and its curves, in WCS. A block reference is followed only when it is a resolved external
        /// reference, or when the walk is already inside one; <paramref name="inXref"/> carries that. An
        /// unresolved external reference has nothing to read.
        /// </summary>
        private static void Walk(Transaction tr, BlockTableRecord btr, Matrix3d xf,
                                 HashSet<ObjectId> off, List<EdgeSeg> segs, double reachU,
                                 int depth, bool inXref)
        {
            foreach (ObjectId id in btr)
            {
                // Checked before each entity, so a nested walk stopping at the cap also ends every
                // caller's loop.
                if (segs.Count >= MaxSegments) return;
                if (id.IsErased) continue;
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || off.Contains(e.LayerId)) continue;

                var br = e as BlockReference;
                if (br != null)
                {
                    // An xref, and the blocks inside it: its definition, transformed, down to a fixed depth.
                    if (depth < 3)
                    {
                        BlockTableRecord def;
                        try { def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord; }
                        catch { continue; }
                        if (def == null) continue;
                        // Outside an xref only a resolved xref is entered; inside one, plain
                        // blocks are entered too, and an unresolved nested xref never is.
                        if ((inXref || def.IsFromExternalReference) && (!def.IsFromExternalReference || def.IsResolved))
                        {
                            Matrix3d nxf;
                            // Parent first: a point in the definition takes the block transform,
                            // then the outer one.
                            try { nxf = xf * br.BlockTransform; }
                            catch { continue; }                 // a singular transform has no edges to give
                            Walk(tr, def, nxf, off, segs, reachU, depth + 1, true);
                        }
                        continue;
                    }
                    continue;
                }

                var c = e as Curve;
                if (c == null) continue;
                if (c is Xline || c is Ray) continue;           // infinite: no end to measure to
                try { Sample(c, xf, segs, reachU); }
                catch { /* one curve that will not sample is left out */ }
            }
        }

        /// <summary>
        /// The curve chopped into chords. A line is its two endpoints; a polyline's bulges are split into chords
        /// of at most five degrees; any other curve is stepped along its length by a step that follows the reach.
        /// </summary>
        private static void Sample(Curve c, Matrix3d xf, List<EdgeSeg> segs, double reachU)
        {
            var pts = new List<Point3d>();
            var ln = c as Line;
            var pl = c as Polyline;
            if (ln != null)
            {
                pts.Add(ln.StartPoint);
                pts.Add(ln.EndPoint);
            }
            else if (pl != null)
            {
                // An open polyline with n vertices has n-1 spans; a closed one also has the span
                // back to the start.
                int n = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                for (int i = 0; i < n; i++)
                {
                    pts.Add(pl.GetPoint3dAt(i));
                    double b = pl.GetBulgeAt(i);
                    if (Math.Abs(b) > 1e-12)
                    {
                        // The chords through the bulge: what a cap's reach to an arc's middle is measured to.
                        double d0 = pl.GetDistanceAtParameter(i), d1 = pl.GetDistanceAtParameter(i + 1);
                        // The bulge is the tangent of a quarter of the sweep: b = 1 gives 180
                        // degrees, so 36 chords.
                        double sweepDeg = Math.Abs(4 * Math.Atan(b)) * 180 / Math.PI;
                        // At least 2 chords, so even a tiny bulge keeps a midpoint.
                        int steps = Math.Max(2, (int)Math.Ceiling(sweepDeg / 5));
                        for (int k = 1; k < steps; k++) pts.Add(pl.GetPointAtDist(d0 + (d1 - d0) * k / steps));
                    }
                }
                // Closes the chain: back to the first vertex when closed, otherwise the last
                // vertex.
                if (pl.NumberOfVertices > 0) pts.Add(pl.Closed ? pl.GetPoint3dAt(0) : pl.GetPoint3dAt(pl.NumberOfVertices - 1));
            }
            else
            {
                double len = Math.Abs(c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam));
                // Also refuses NaN, which a plain len <= 0 would let through.
                if (!(len > 0)) return;
                // Step is a twentieth of the reach, within 2 to 400 chords; reach 1 and length 3
                // give 60 chords.
                int steps = Math.Max(2, Math.Min(400, (int)Math.Ceiling(len / Math.Max(1e-9, reachU / 20))));
                // Min keeps a rounding overshoot at the last step from asking past the curve's
                // end.
                for (int i = 0; i <= steps; i++) pts.Add(c.GetPointAtDist(Math.Min(len, len * i / steps)));
            }

            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i].TransformBy(xf);
                var b = pts[i + 1].TransformBy(xf);
                segs.Add(new EdgeSeg(a.X, a.Y, b.X, b.Y));
            }
        }

        /// <summary>
        /// How far a block definition's drawn extents reach beyond its own insertion point on the front side, in
        /// drawing units (at the insertion's scale): <paramref name="frontIsPlusX"/> measures the right edge by
        /// the maximum X, otherwise the bottom by the minimum Y. A definition nothing is drawn in gives 0.
        /// </summary>
        internal static double FrontOf(Database db, ObjectId btrId, double scale, bool frontIsPlusX)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    Extents3d ext = new Extents3d();
                    bool any = false;
                    foreach (ObjectId id in btr)
                    {
                        var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // Attribute definitions are left out, as they are not drawn in a
                        // reference.
                        if (e == null || e is AttributeDefinition) continue;
                        Extents3d b;
                        if (!SafeExtents.TryGet(e, out b)) continue;
                        ext.AddExtents(b);
                        any = true;
                    }
                    tr.Commit();
                    if (!any) return 0;
                    double frontAtDefinitionScale = frontIsPlusX ? ext.MaxPoint.X : -ext.MinPoint.Y;
                    // A negative front, with the shape wholly behind the insertion point, counts
                    // as 0; a mirrored scale still measures by size.
                    double frontInDrawingUnits = Math.Max(0, frontAtDefinitionScale) * Math.Abs(scale);
                    return frontInDrawingUnits;
                }
            }
            catch { return 0; }
        }
    }
}
