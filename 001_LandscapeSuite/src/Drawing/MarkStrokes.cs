/*
 * Reads a symbol's drawing file into a side database and flattens its visible model-space entities
 * into point strokes for a picture of the mark. OfSymbol turns a symbol's relative path into a
 * file path through BlockPlacer and passes it to Read. Read serves a cached shape when the file's
 * last-write time is unchanged, and otherwise loads the file and sends each entity through
 * StrokeOf. Every read that gets past the existence check stores its result, null included, under
 * the path and stamp. StrokeOf turns circles, arcs, lines, polylines and other curves into point
 * chains and drops everything else.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lighting;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    internal static class MarkStrokes
    {
        internal static MarkShape OfSymbol(CategorySymbol sym)
        {
            // A missing symbol gives no shape rather than an exception.
            if (sym == null) return null;
            return Read(BlockPlacer.SourcePathOf(new BlockDef { SourceRelPath = sym.SourceRelPath }));
        }

        // keyed by path + last-write time, so an edited symbol re-reads
        private static readonly Dictionary<string, KeyValuePair<DateTime, MarkShape>>
            _cache = new Dictionary<string, KeyValuePair<DateTime, MarkShape>>(StringComparer.OrdinalIgnoreCase);

        internal static MarkShape Read(string path)
        {
            // An empty or absent path returns null before the cache is touched, so nothing is
            // stored for it.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            DateTime stamp;
            try { stamp = System.IO.File.GetLastWriteTimeUtc(path); }
            catch { stamp = DateTime.MinValue; }
            lock (_cache)
            {
                KeyValuePair<DateTime, MarkShape> hit;
                // A newer write time misses here and falls through to a fresh read that overwrites
                // this entry.
                if (_cache.TryGetValue(path, out hit) && hit.Key == stamp) return hit.Value;
            }

            MarkShape shape = null;
            try
            {
                using (Database wdb = new Database(false, true)) // no initial drawing
                {
                    // DXF files go through DxfIn, and every other extension is read as a drawing
                    // shared for reading.
                    if (path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
                        WorkingKeep.DxfIn(wdb, path, "MarkStrokes");
                    else
                        SafeRead.Read(wdb, path, FileOpenMode.OpenForReadAndAllShare, true, null);
                    using (OpenCloseTransaction tr = wdb.TransactionManager.StartOpenCloseTransaction())
                    {
                        shape = new MarkShape();
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                            SymbolUtilityServices.GetBlockModelSpaceId(wdb), OpenMode.ForRead);
                        foreach (ObjectId id in ms)
                        {
                            Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (e == null || !e.Visible) continue;
                            MarkStroke s = StrokeOf(e);
                            // Strokes with no points are dropped, so a file with only text or
                            // blocks yields a non-null shape with zero strokes.
                            if (s != null && s.Pts.Count > 0) shape.Strokes.Add(s);
                        }
                        tr.Commit();
                    }
                }
            }
            catch (Exception ex)
            { Fault.Note("MarkStrokes.Read — " + path + " was not read; the card shows no picture of its mark", ex); shape = null; }

            // A failed read is cached as null with its stamp, so the file is not reopened until
            // its write time changes.
            lock (_cache) _cache[path] =
                new KeyValuePair<DateTime, MarkShape>(stamp, shape);
            return shape;
        }

        // One child entity as points — curves become chains of short segments.
        private static MarkStroke StrokeOf(Entity e)
        {
            Circle ci = e as Circle;
            // Circles become 48 segments and arcs 32, using the entity's own angles.
            if (ci != null) return MarkStroke.Circle(ci.Center.X, ci.Center.Y, ci.Radius, 48);
            Arc ar = e as Arc;
            if (ar != null)
                return MarkStroke.Arc(ar.Center.X, ar.Center.Y, ar.Radius, ar.StartAngle, ar.EndAngle, 32);
            Line ln = e as Line;
            if (ln != null) return MarkStroke.Line(ln.StartPoint.X, ln.StartPoint.Y,
                                            ln.EndPoint.X, ln.EndPoint.Y);
            Polyline pl = e as Polyline;
            if (pl != null)
            {
                // A polyline counts as filled when it has any constant width.
                MarkStroke s = new MarkStroke { Closed = pl.Closed, Filled = pl.ConstantWidth > 0 };
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    var p = pl.GetPoint2dAt(i);
                    s.Pts.Add(new[] { p.X, p.Y });
                    double b = pl.GetBulgeAt(i);
                    bool last = i == pl.NumberOfVertices - 1;
                    // The last vertex's bulge only matters on a closed polyline, where it shapes
                    // the closing segment.
                    if (Math.Abs(b) > 1e-9 && (!last || pl.Closed))
                    {
                        try
                        {
                            var arc = pl.GetArcSegment2dAt(i);
                            double p0 = arc.GetParameterOf(arc.StartPoint),
                                   p1 = arc.GetParameterOf(arc.EndPoint);
                            // This adds 11 interior points at twelfths of the arc. The arc's end
                            // is the next vertex, which is added on the following pass.
                            for (int k = 1; k < 12; k++)
                            {
                                var q = arc.EvaluatePoint(p0 + (p1 - p0) * k / 12.0);
                                s.Pts.Add(new[] { q.X, q.Y });
                            }
                        }
                        catch { }
                    }
                }
                return s;
            }
            Curve cv = e as Curve;
            if (cv != null)
            {
                try
                {
                    MarkStroke s = new MarkStroke { Closed = cv.Closed };
                    double a = cv.StartParam, b = cv.EndParam;
                    // This takes 33 samples with both ends included. For example, params 0 to 2
                    // are sampled at steps of 0.0625.
                    for (int i = 0; i <= 32; i++)
                    {
                        Point3d q = cv.GetPointAtParameter(a + (b - a) * i / 32.0);
                        s.Pts.Add(new[] { q.X, q.Y });
                    }
                    return s;
                }
                catch { return null; }
            }
            return null; // a block, text, a hatch — not part of a flat mark
        }
    }
}
