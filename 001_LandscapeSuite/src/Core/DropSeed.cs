/*
 * Holds one drop's point and picked curve in static state so that a later step can use them, and
 * finds curves near or around a point. Arm stores the point, the curve and the time. TakePoint and
 * TakeCurve each use up the arming, so each arming serves one take, and only within LifeSeconds of
 * Arm. EnclosingClosedCurve and CurveNear scan one space in a caller's open transaction: a cheap
 * extents test first, then an exact test.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.Core
{
    /// <summary>A point, and the curve picked with it, armed by a drop. It is
    /// taken only while fresh — an arming older than LifeSeconds is taken for
    /// nothing.</summary>
    public static class DropSeed
    {
        /// <summary>
        /// Freshness needs both _armed and _at; the take methods reset only _armed, so a stale
        /// point or curve stays stored until the next Arm.
        /// </summary>
        private static bool _armed;
        private static Point3d _pt;
        private static DateTime _at;
        private static ObjectId _curve = ObjectId.Null;
        public const double LifeSeconds = 8d;

        public static void Arm(Point3d worldPoint, ObjectId curve)
        {
            _pt = worldPoint;
            _curve = curve;
            _at = DateTime.Now;
            _armed = true;
        }

        public static void Clear()
        {
            _armed = false;
            _curve = ObjectId.Null;
        }

        public static bool Armed
        {
            // Example: armed at 10:00:00 and read at 10:00:08 gives 8 seconds, which is within 8,
            // so true; read at 10:00:08.5 gives false.
            get { return _armed && (DateTime.Now - _at).TotalSeconds <= LifeSeconds; }
        }

        public static bool TakePoint(out Point3d p)
        {
            // p always gets the stored point, stale or not, so callers must go by the return
            // value.
            p = _pt;
            bool fresh = Armed;
            _armed = false;
            return fresh;
        }

        public static bool TakeCurve(out ObjectId id)
        {
            id = _curve;
            // A stale arming, a null curve or an erased curve disarms and hands back
            // ObjectId.Null.
            if (!Armed || _curve.IsNull || _curve.IsErased)
            {
                _armed = false;
                id = ObjectId.Null;
                return false;
            }
            _armed = false;
            return true;
        }

        /// <summary>The smallest closed curve in the space that holds the point;
        /// ObjectId.Null when none does.</summary>
        public static ObjectId EnclosingClosedCurve(Database db, Transaction tr, ObjectId spaceId, Point3d p)
        {
            ObjectId best = ObjectId.Null;
            double bestArea = double.MaxValue;
            var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                // The class check on the ObjectId skips non-curves without opening them.
                if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Curve)))) continue;
                var c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (c == null) continue;
                bool closed = c.Closed || c is Circle || (c is Ellipse && c.Closed);
                if (!closed) continue;
                Extents3d ext;
                try { ext = c.GeometricExtents; }
                catch { continue; }
                // The XY extents test rejects most curves before the costlier ray cast.
                if (p.X < ext.MinPoint.X || p.X > ext.MaxPoint.X
                    || p.Y < ext.MinPoint.Y || p.Y > ext.MaxPoint.Y) continue;
                if (!Inside(c, p)) continue;
                double area;
                // When Area throws, the extents area stands in; that is never smaller than a true
                // area of the same shape, so such curves lose ties to measured ones.
                try { area = Math.Abs(c.Area); }
                catch { area = (ext.MaxPoint.X - ext.MinPoint.X) * (ext.MaxPoint.Y - ext.MinPoint.Y); }
                // Strict less-than keeps the first of equal areas in space order.
                if (area < bestArea)
                {
                    bestArea = area;
                    best = id;
                }
            }
            return best;
        }

        // Ray cast along a slightly tilted direction: an odd count of crossings
        // means the point is inside.
        private static bool Inside(Curve c, Point3d p)
        {
            try
            {
                using (var ray = new Ray
                {
                    BasePoint = new Point3d(p.X, p.Y, 0d),
                    UnitDir = new Vector3d(1d, 0.0001234, 0d).GetNormal()
                })
                {
                    var hits = new Point3dCollection();
                    c.IntersectWith(ray, Intersect.OnBothOperands, new Plane(), hits, IntPtr.Zero, IntPtr.Zero);
                    // Example: a point inside a rectangle crosses one edge (odd, inside); a point
                    // left of it crosses two (even, outside).
                    return hits.Count % 2 == 1;
                }
            }
            catch
            {
                // Any failure of the intersection counts as outside.
                return false;
            }
        }

        /// <summary>The curve in the space nearest to the point within
        /// <paramref name="tol"/>; ObjectId.Null when none is that close.</summary>
        public static ObjectId CurveNear(Database db, Transaction tr, ObjectId spaceId, Point3d p, double tol)
        {
            ObjectId best = ObjectId.Null;
            // Starting at tol admits only curves within tol; the <= lets a later curve at equal
            // distance replace an earlier one.
            double bestDist = tol;
            var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Curve)))) continue;
                var c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                // Ray and Xline are skipped.
                if (c == null || c is Ray || c is Xline) continue;
                Extents3d ext;
                try { ext = c.GeometricExtents; }
                catch { continue; }
                if (p.X < ext.MinPoint.X - tol || p.X > ext.MaxPoint.X + tol
                    || p.Y < ext.MinPoint.Y - tol || p.Y > ext.MaxPoint.Y + tol) continue;
                double dist;
                try
                {
                    // The point is lifted to the curve's start Z, so only the plan distance
                    // counts, not p.Z.
                    Point3d near = c.GetClosestPointTo(new Point3d(p.X, p.Y, c.StartPoint.Z), false);
                    dist = near.DistanceTo(new Point3d(p.X, p.Y, c.StartPoint.Z));
                }
                catch { continue; }
                if (dist <= bestDist)
                {
                    bestDist = dist;
                    best = id;
                }
            }
            return best;
        }
    }
}
