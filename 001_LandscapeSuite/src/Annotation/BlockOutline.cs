using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;

namespace LandscapeSuite.Annotation
{
    /// <summary>
    /// The geometry of a symbol's LOOK (the drawn entities on the presentation layers), computed straight from the
    /// drawn geometry. Pieces on LS-PRES-SYMBOL are not counted as the look. Block-nested geometry is walked
    /// one level deep, transformed into the definition's space.</summary>
    public static class BlockOutline
    {
        private static readonly System.Collections.Generic.Dictionary<ObjectId, Point2d[]> Cache = new System.Collections.Generic.Dictionary<ObjectId, Point2d[]>();

        public static void ClearCache()
        {
            // Both sets are cleared under the one lock, so Dressed never names a definition whose
            // cached hull is gone. Call this after block definitions change, because cached
            // entries are never refreshed on their own.
            lock (Cache) { Cache.Clear(); Dressed.Clear(); }
        }

        /// <summary>A drawn piece of the symbol's LOOK: an entity on one of our presentation layers other than
        /// LS-PRES-SYMBOL.</summary>
        public static bool IsLookPiece(Entity e)
        {
            string layer;
            // An entity whose layer cannot be read is treated as not part of the look.
            try { layer = e.Layer; } catch { return false; }
            if (!PresLayers.IsOurs(layer)) return false;            // never a layer that is not ours
            return !string.Equals(layer, "LS-PRES-SYMBOL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Definitions whose outline was built from a hull of non-look pieces while the block also carried
        /// look pieces.</summary>
        private static readonly System.Collections.Generic.HashSet<ObjectId> Dressed = new System.Collections.Generic.HashSet<ObjectId>();

        /// <summary>The bounding rectangle (minX, minY, maxX, maxY) of the symbol's world hull, or null when there is
        /// no hull or the block's definition is not dressed.</summary>
        public static double[]? WorldRectIfDressed(BlockReference br, Transaction tr)
        {
            Point2d[]? pts = WorldHull(br, tr);
            if (pts == null) return null;
            // This check must come after WorldHull, because the first WorldHull call for a
            // definition is what adds it to Dressed.
            lock (Cache) { if (!Dressed.Contains(br.BlockTableRecord)) return null; }
            // The hull here always has at least three points, so these sentinels are always
            // replaced.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (Point2d p in pts) { if (p.X < minX) minX = p.X; if (p.Y < minY) minY = p.Y; if (p.X > maxX) maxX = p.X; if (p.Y > maxY) maxY = p.Y; }
            return new[] { minX, minY, maxX, maxY };
        }

        /// <summary>The drawn pieces' convex-hull outline, cached per block definition in <see cref="Cache"/> and
        /// transformed into WORLD space through the reference's <c>BlockTransform</c>. Returns <c>null</c> when there
        /// is no hull of at least three points.</summary>
        public static Point2d[]? WorldHull(BlockReference br, Transaction tr)
        {
            if (br == null || tr == null) return null;
            try
            {
                ObjectId defId = br.BlockTableRecord;
                Point2d[]? hull;
                lock (Cache)
                {
                    if (!Cache.TryGetValue(defId, out hull))
                    {
                        var pts = new List<Point2d>();
                        var all = new List<Point2d>();
                        int look = 0;
                        try
                        {
                            var btr = tr.GetObject(defId, OpenMode.ForRead) as BlockTableRecord;
                            // If the walk throws partway through, the hull is built from whatever
                            // was collected before the failure.
                            if (btr != null) Collect(btr, tr, pts, all, ref look, Matrix3d.Identity, 0);
                        }
                        catch { }
                        hull = Hull(pts);
                        // Without a hull of the non-look pieces, fall back to every drawn piece.
                        if (hull == null && look > 0) hull = Hull(all);
                        else if (hull != null && look > 0) Dressed.Add(defId);
                        // A null result is stored as well, so a block with no usable geometry is
                        // not walked again until ClearCache runs.
                        Cache[defId] = hull;                                          // null is cached too
                    }
                }
                if (hull == null || hull.Length < 3) return null;
                Matrix3d m = br.BlockTransform;                       // definition → model, rotation included
                var world = new Point2d[hull.Length];
                for (int i = 0; i < hull.Length; i++)
                {
                    // Hull points live in the definition's XY plane at Z = 0 before the block
                    // transform is applied.
                    Point3d w = new Point3d(hull[i].X, hull[i].Y, 0).TransformBy(m);
                    world[i] = new Point2d(w.X, w.Y);
                }
                return world;
            }
            catch { return null; }
        }

        private static void Collect(BlockTableRecord btr, Transaction tr, List<Point2d> pts, List<Point2d> all,
            ref int look, Matrix3d xform, int depth)
        {
            foreach (ObjectId id in btr)
            {
                Entity? e; try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null) continue;
                bool piece = IsLookPiece(e);
                if (piece) look++;
                if (e is BlockReference nested)
                {
                    // At depth 1 a reference still counts toward look when it is on a look layer,
                    // but its block is not walked.
                    if (depth >= 1) continue;                 // one level of nesting only
                    try
                    {
                        var ndef = tr.GetObject(nested.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        if (ndef != null)
                        {
                            if (piece)
                            {
                                // A reference on a look layer sends its whole contents to the full
                                // set only. A separate counter keeps its inner pieces out of the
                                // outer look count.
                                int nestedLook = 0;                                      // look count unchanged
                                Collect(ndef, tr, all, all, ref nestedLook, xform * nested.BlockTransform, depth + 1);
                            }
                            else Collect(ndef, tr, pts, all, ref look, xform * nested.BlockTransform, depth + 1);
                        }
                    }
                    catch { /* unreadable block — skip it */ }
                    continue;                                 // a reference is never sampled itself; its block is walked instead
                }
                // Look pieces go to the full set only; everything else goes to both.
                try { if (piece) Sample(e, xform, all); else { Sample(e, xform, pts); Sample(e, xform, all); } }
                catch { /* a curve that will not evaluate contributes nothing */ }
            }
        }

        private static void Add(List<Point2d> pts, Point3d p, Matrix3d m)
        {
            Point3d w = p.TransformBy(m);
            pts.Add(new Point2d(w.X, w.Y));
        }

        /// <summary>Number of sub-intervals a bulged polyline segment is sampled in.</summary>
        private const double ProbePerArc = 4;

        private static void Sample(Entity e, Matrix3d m, List<Point2d> pts)
        {
            if (e is Polyline pl)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Add(pts, pl.GetPoint3dAt(i), m);
                    // A bulged segment pokes its arc outside the chord between its vertices, so points along the arc are sampled too.
                    double bulge = 0;
                    try { bulge = pl.GetBulgeAt(i); } catch { }
                    // On a closed polyline the last vertex's segment runs back to vertex 0.
                    bool hasNext = i + 1 < pl.NumberOfVertices || pl.Closed;      // Last open vertex has no outgoing segment
                    if (Math.Abs(bulge) > 1e-9 && hasNext)
                    {
                        try
                        {
                            CircularArc3d arc = pl.GetArcSegmentAt(i);
                            // With ProbePerArc = 4, k runs 1..3, adding points at 1/4, 1/2 and 3/4
                            // of the arc's parameter range. The arc's end point is added as the
                            // next vertex, or as vertex 0 when the segment closes the polyline.
                            for (int k = 1; k < ProbePerArc; k++)               // k=0 is the vertex just added
                                Add(pts, arc.EvaluatePoint(arc.GetParameterOf(arc.StartPoint) + (arc.GetParameterOf(arc.EndPoint) - arc.GetParameterOf(arc.StartPoint)) * k / ProbePerArc), m);
                        }
                        catch { }
                    }
                }
                return;
            }
            if (e is Line ln)
            {
                Add(pts, ln.StartPoint, m);                                     // A Line's endpoints are its extents
                Add(pts, ln.EndPoint, m);
                return;
            }
            if (e is Circle ci)
            {
                // Twelve points evenly spaced around the circle.
                for (int s = 0; s < 12; s++)
                {
                    // Each step is 30 degrees, so s = 0..11 covers 0 to 330 degrees.
                    double a = s * Math.PI / 6;
                    Add(pts, new Point3d(ci.Center.X + ci.Radius * Math.Cos(a), ci.Center.Y + ci.Radius * Math.Sin(a), ci.Center.Z), m);
                }
                return;
            }
            if (e is Arc ar)
            {                                                                   // Same, but only the span the arc actually covers
                double start = ar.StartAngle, end = ar.EndAngle;
                // For example, start 350° (6.109) and end 10° (0.175) give end = 6.458, a 20° span
                // sampled in 8 steps of 2.5°.
                if (end < start) end += 2 * Math.PI;                            // An arc is counter-clockwise, so the span may wrap the seam
                for (int s = 0; s <= 8; s++)
                {
                    // s runs to 8 inclusive, so both arc endpoints are included: nine points in
                    // all.
                    double a = start + (end - start) * s / 8;
                    Add(pts, new Point3d(ar.Center.X + ar.Radius * Math.Cos(a), ar.Center.Y + ar.Radius * Math.Sin(a), ar.Center.Z), m);
                }
                return;
            }
            // Ellipses, splines, etc: fall back to the corners of the extents.
            try
            {
                // Extents corners are taken with Z = 0, in the space the entity lives in, before
                // xform is applied.
                if (!SafeExtents.TryGet(e, out var ext)) throw new InvalidOperationException("no extents");
                Add(pts, new Point3d(ext.MinPoint.X, ext.MinPoint.Y, 0), m);
                Add(pts, new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, 0), m);
                Add(pts, new Point3d(ext.MaxPoint.X, ext.MaxPoint.Y, 0), m);
                Add(pts, new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, 0), m);
            }
            catch { /* no extents — nothing to add */ }
        }

        /// <summary>Convex hull (Andrew's monotone chain), counter-clockwise in XY. Returns null when there are
        /// fewer than three points or the hull has fewer than three vertices.</summary>
        public static Point2d[]? Hull(List<Point2d> pts)
        {
            if (pts == null || pts.Count < 3) return null;
            var sorted = new List<Point2d>(pts);
            // Ties on X are broken by Y, so duplicate points sit next to each other and are
            // removed by the cross test.
            sorted.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));  // Sorted by X, then Y
            int n = sorted.Count;
            // Each input point is pushed at most once per chain, so 2n slots always suffice.
            var h = new Point2d[n * 2];
            int k = 0;
            for (int i = 0; i < n; i++)                              // Lower chain — only vertices ON the hull survive
            {
                while (k >= 2 && Cross(h[k - 2], h[k - 1], sorted[i]) <= 0) k--;
                h[k++] = sorted[i];
            }
            // The upper chain may not pop below this index, which keeps the lower chain's last
            // point. That point is also the upper chain's first point.
            int lower = k + 1;
            for (int i = n - 2; i >= 0; i--)                         // Upper chain — retraces back to the first vertex
            {
                while (k >= lower && Cross(h[k - 2], h[k - 1], sorted[i]) <= 0) k--;
                h[k++] = sorted[i];
            }
            // k counts the first point twice, because the upper chain ends on it. So k < 4 means
            // fewer than three distinct vertices, as happens when all points are collinear.
            if (k < 4) return null;                              // Fewer than three distinct hull vertices
            var outline = new Point2d[k - 1];                        // last point is the start again
            Array.Copy(h, outline, k - 1);
            return outline;
        }

        private static double Cross(Point2d o, Point2d a, Point2d b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }
}
