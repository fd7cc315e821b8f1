/*
 * Builds the Cutting List text for one hatch and caches it per hatch handle. The cache entry is
 * reused only while a signature of pattern, origin, angle, scale, loop count, area, file name and
 * loop vertices stays the same. Work scales everything to millimetres with the database's
 * mm-per-unit factor. For a shape hatch it counts the pieces inside the shape, or the whole and
 * cut pieces it was given when its role is "bits". For any other hatch it gathers inner loops
 * drawn wholly by shapes and tallies the pieces cut round them. RingCentre separately finds the
 * centre of a shape drawn as a ring, and every failure ends in "" or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using MoreInteriorPts = System.Collections.Generic.IList<LandscapeSuite.Core.Lay.LayPt>;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>For a hatch that has shapes cut out of it, counts the pieces cut round those shapes for the Cutting List; for a hatch that is itself a shape, counts the pieces inside it, or the whole and cut pieces it was given.</summary>
    internal static class ShapeTally
    {
        internal static LayPt? RingCentre(Hatch h)
        {
            try
            {
                if (h == null || !ShapeWriter.IsShape(h)) return null;
                var loops = BorderDraw.RawLoops(h);
                if (loops.Count == 0) return null;
                var ring = loops[0];
                // Only a loop of two vertices whose bulges both have magnitude 1 passes. That is
                // two semicircles, so the loop is a full circle whose centre is the midpoint of
                // the two vertices. For example, (0,0) and (10,0) give (5,0), which becomes
                // (5000,0) when f is 1000.
                if (ring.Count != 2 || Math.Abs(Math.Abs(ring.Bulge[0]) - 1) > 1e-6 || Math.Abs(Math.Abs(ring.Bulge[1]) - 1) > 1e-6) return null;
                var f = ThumbnailService.MmPerUnitOf(h.Database);
                // Written as !(f > 0) so that zero, negative and NaN factors all fall back to 1.
                if (!(f > 0)) f = 1;
                return new LayPt(((ring.X[0] + ring.X[1]) / 2.0) * f, ((ring.Y[0] + ring.Y[1]) / 2.0) * f);
            }
            catch { return null; }
        }

        internal static string OfGrid(Hatch h, LayRecord rec)
        {
            try
            {
                if (h == null || rec == null || rec.Spec == null || h.Database == null) return "";
                var mine = ShapeWriter.IsShape(h);
                // With fewer than two loops an ordinary hatch has no inner loop, so nothing can be
                // cut round a shape.
                if (!mine && h.NumberOfLoops < 2) return "";
                var area = 0.0;
                try { area = h.Area; } catch { }
                var key = h.Handle.ToString();
                // R uses the round-trip format, so any change in these doubles changes the
                // signature. Area is rounded to 6 places first.
                var sig = string.Join("|", new[] { h.PatternName, R(h.Origin.X), R(h.Origin.Y), R(h.PatternAngle), R(h.PatternScale), h.NumberOfLoops.ToString(Inv), R(Math.Round(area, 6)), h.Database.Filename ?? "", LoopSig(h) });
                // A hit needs the same handle and an unchanged signature. Work runs outside the
                // lock, so two callers may compute the same hatch and the later write wins.
                lock (Gate) if (_memo.TryGetValue(key, out var hit) && hit.Key == sig) return hit.Value;
                var value = Work(h, rec, mine);
                lock (Gate) _memo[key] = new KeyValuePair<string, string>(sig, value);
                return value;
            }
            catch (Exception ex)
            {
                Fault.Note("ShapeTally — a hatch's pieces cut round its shapes are not on the Cutting List", ex);
                return "";
            }
        }

        private static string Work(Hatch h, LayRecord rec, bool mine)
        {
            var f = ThumbnailService.MmPerUnitOf(h.Database);
            if (!(f > 0)) f = 1;
            var raw = BorderDraw.RawLoops(h);
            // raw[0] is the outer loop. Inner loops with no boundary handles cannot be traced to
            // shapes, so there is nothing to tally.
            if (!mine && !raw.Skip(1).Any(l => l.Handles.Count > 0)) return "";

            var pieces = LayHatch.Loops(h, f, null);
            if (pieces == null || pieces.Count == 0) return "";
            // The origin is scaled into millimetres to match the pieces, and the pattern angle is
            // turned from radians into degrees.
            var place = new LayPlace(new LayPt(h.Origin.X * f, h.Origin.Y * f), h.PatternAngle * 180.0 / Math.PI);
            var db = h.Database;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                if (mine)
                {
                    if (ShapeWriter.Role(h) == "bits")
                    {
                        var c = LayCount.CountLoops(pieces, rec.Spec, place, false, null);
                        // Slivers are reported together with cut pieces.
                        return ShapeCuts.Given(c.Full, c.Cut + c.Slivers).Write();
                    }
                    var kind = raw.Count > 0 ? KindOf(tr, db, raw[0]) : "the shape";
                    return ShapeCuts.Lines(ShapeCuts.Inside(pieces, kind, rec.Spec, place)).Write();
                }
                var holes = new List<KeyValuePair<MoreInteriorPts, string>>();
                for (var i = 1; i < raw.Count; i++)
                {
                    var loop = raw[i];
                    // A loop counts as a hole only when every entity bounding it is a shape.
                    if (loop.Handles.Count == 0 || !loop.Handles.All(x => IsShapeLine(tr, db, x))) continue;
                    // Arcs are sampled at a step of 0.5/f in drawing units, which is 0.5 mm once
                    // the points are multiplied by f.
                    var pts = loop.Count >= 2
                        ? LayShapes.SampleBulges(Enumerable.Range(0, loop.Count).Select(j => new LayPt(loop.X[j], loop.Y[j])).ToList(), loop.Bulge, 0.5 / f).Select(p => p * f).ToList()
                        : null;
                    // Fewer than three points, as from a single-vertex circle loop, fall back to
                    // reading the first entity as a circle.
                    if (pts == null || pts.Count < 3) pts = LoopFromLine(tr, db, loop.Handles[0], f);
                    if (pts != null && pts.Count >= 3) holes.Add(new KeyValuePair<MoreInteriorPts, string>(pts, KindOf(tr, db, loop)));
                }
                if (holes.Count == 0) return "";
                return ShapeCuts.Lines(ShapeCuts.RoundShapes(pieces, holes, rec.Spec, place)).Write();
            }
        }

        /// <summary>
        /// Names the loop's shape. A Circle entity wins at once, and a loop bounded by a single
        /// Polyline uses that polyline's vertices and bulges. Otherwise the loop's own vertices
        /// decide, with a one-vertex loop taken as a circle. Entities that cannot be read are
        /// passed over.
        /// </summary>
        private static string KindOf(Transaction tr, Database db, RawLoop l)
        {
            foreach (var x in l.Handles)
            {
                var id = ShapeWriter.IdOf(db, x);
                if (id.IsNull) continue;
                try
                {
                    var o = tr.GetObject(id, OpenMode.ForRead);
                    if (o is Circle) return "the circle";
                    var p = o as Polyline;
                    if (p != null && l.Handles.Count == 1)
                    {
                        var pts = new List<LayPt>();
                        var bulges = new List<double>();
                        for (var i = 0; i < p.NumberOfVertices; i++)
                        {
                            var q = p.GetPoint2dAt(i); pts.Add(new LayPt(q.X, q.Y));
                            bulges.Add(p.GetBulgeAt(i));
                        }
                        return ShapeCuts.KindOf(pts, bulges);
                    }
                }
                catch { }
            }
            return l.Count == 1 ? "the circle" : ShapeCuts.KindOf(Enumerable.Range(0, l.Count).Select(j => new LayPt(l.X[j], l.Y[j])).ToList(), l.Bulge);
        }

        private static List<LayPt> LoopFromLine(Transaction tr, Database db, string handle, double f)
        {
            var id = ShapeWriter.IdOf(db, handle);
            if (id.IsNull) return null;
            try
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Circle c)) return null;
                // The centre is moved into the plane of the circle's normal before its X and Y are
                // used.
                var cen = c.Center.TransformBy(Matrix3d.WorldToPlane(c.Normal));
                return LayShapes.Circle(new LayPt(cen.X * f, cen.Y * f), c.Radius * f);
            }
            catch { return null; }
        }

        private static bool IsShapeLine(Transaction tr, Database db, string handle)
        {
            var id = ShapeWriter.IdOf(db, handle);
            if (id.IsNull) return false;
            try { return ShapeWriter.IsShape(tr.GetObject(id, OpenMode.ForRead)); }
            catch { return false; }
        }

        private static string R(double v) => v.ToString("R", Inv);

        private static string LoopSig(Hatch h)
        {
            var parts = new List<string>();
            foreach (var l in BorderDraw.RawLoops(h))
            {
                // Each loop opens with "/", so the vertex lists of neighbouring loops cannot run
                // together into the same signature.
                parts.Add("/");
                for (var j = 0; j < l.Count; j++) parts.Add(R(l.X[j]) + "," + R(l.Y[j]));
            }
            return string.Join(";", parts);
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, KeyValuePair<string, string>> _memo = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);
    }
}
