using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>
    /// A kerb-drawn row or lay-by (KerbRowPlan) put into the drawing: its line pieces, its bays and
    /// islands dressed as the car park draws them, the lay-by's new kerb on the street-kerb layer,
    /// and the old kerb cut back where the lay-by takes its place. Plans are in model mm; the
    /// drawing is in its own units.
    /// </summary>
    public static class KerbRowDraw
    {
        public const string StreetKerbLayer = "L-STREET-KERB";

        private static readonly HashSet<string> LineRoles = new HashSet<string>
            { "turn", "kerbstrip", "paintstrip", "divider", "midline", "gore" };

        /// <summary>A run of points with its bulges as an open polyline, scaled by k (mm to units).</summary>
        public static Polyline PlArcs(CarParkIslandBlock.Rounded r, double k)
        {
            var pl = new Polyline();
            if (r == null) return pl;
            for (int i = 0; i < r.Pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(r.Pts[i].X * k, r.Pts[i].Y * k), i < r.Bulges.Count ? r.Bulges[i] : 0, 0, 0);
            return pl;
        }

        private static Polyline Pl(IList<LayPt> pts, bool closed, double k)
        {
            var pl = new Polyline();
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X * k, pts[i].Y * k), 0, 0, 0);
            pl.Closed = closed;
            return pl;
        }

        private static ObjectId Put(BlockTableRecord owner, Transaction tr, Entity e, CarParkIdentity.Tag tag)
        {
            var id = owner.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            e.XData = CarParkIdentity.XData(tag);
            return id;
        }

        /// <summary>
        /// Draws the plan into the owner (the kerb's own space), tagged with the car park's id;
        /// returns what was drawn.
        /// </summary>
        public static List<ObjectId> Draw(Database db, Transaction tr, ObjectId ownerId, KerbRowPlan plan,
            double mmPerU, double z, string carParkId, string jobId)
        {
            var ids = new List<ObjectId>();
            if (plan == null) return ids;
            if (!(mmPerU > 0)) mmPerU = 1;
            double k = 1.0 / mmPerU;
            CarParkDraw.EnsureLayers(db, tr);
            CarParkIdentity.EnsureApp(db, tr);
            ObjectId arrow, access;
            CarParkDraw.EnsureBlocks(db, tr, out arrow, out access);
            var owner = (BlockTableRecord)tr.GetObject(ownerId, OpenMode.ForWrite);

            // The line pieces, as the car park draws them: a midline open, an open four-sided
            // piece on three sides, every other closed.
            foreach (var pc in plan.Pieces)
            {
                if (!LineRoles.Contains(pc.Role) || pc.Q == null || pc.Q.Count < 2) continue;
                var pl = pc.Role == "midline" ? Pl(pc.Q, false, k)
                    : (pc.Open && pc.Q.Count == 4 ? Pl(new[] { pc.Q[0], pc.Q[3], pc.Q[2], pc.Q[1] }, false, k) : Pl(pc.Q, true, k));
                pl.Layer = CarParkDraw.LayerOf(pc.Role); pl.ColorIndex = 256; pl.Elevation = z;
                ids.Add(Put(owner, tr, pl, new CarParkIdentity.Tag { CarParkId = carParkId, Role = pc.Role, BayId = pc.Id, JobId = jobId }));
            }

            // The bays and islands, dressed with the project's types.
            var typed = new List<CarParkDraw.TypedPiece>();
            int island = 0, bay = 0;
            foreach (var pc in plan.Pieces)
            {
                if (LineRoles.Contains(pc.Role) || pc.Q == null || pc.Q.Count < 3) continue;
                string id = pc.Id;
                if (string.IsNullOrEmpty(id)) id = pc.Role == "island" || pc.Role == "offer" ? "I-" + (++island) : "B-" + (++bay);
                typed.Add(new CarParkDraw.TypedPiece { Role = pc.Role == "offer" ? "island" : pc.Role, Id = id, Q = pc.Q, Elevation = z, Zones = pc.Zones });
            }
            if (typed.Count > 0)
            {
                var dress = CarParkDraw.DressFor(db, tr, carParkId, "Planting");
                ids.AddRange(CarParkDraw.Dress(db, tr, owner, typed, null, dress, mmPerU, carParkId, jobId));
            }

            // The lay-by's new kerb: street work, on its own layer.
            if (plan.Layby && (plan.CutKerbArcs != null || plan.CutKerb != null))
            {
                var kerb = plan.CutKerbArcs != null ? PlArcs(plan.CutKerbArcs, k) : Pl(plan.CutKerb, false, k);
                kerb.LayerId = LayerState.Ensure(db, tr, StreetKerbLayer, 9);
                kerb.ColorIndex = 256; kerb.Elevation = z;
                ids.Add(Put(owner, tr, kerb, new CarParkIdentity.Tag { CarParkId = carParkId, Role = "kerb", JobId = jobId }));
            }
            return ids;
        }

        /// <summary>
        /// Cuts the old kerb back between two distances along it (drawing units): the part between
        /// goes, the parts outside stay as their own lines with the kerb's look. Returns the words
        /// that say what was done, or "" when nothing was cut.
        /// </summary>
        public static string CutOld(Transaction tr, Curve cv, double a, double b, bool closed)
        {
            if (tr == null || cv == null) return "";
            double len;
            try { len = Math.Abs(cv.GetDistanceAtParameter(cv.EndParam) - cv.GetDistanceAtParameter(cv.StartParam)); }
            catch { return ""; }
            if (a > b) { var t = a; a = b; b = t; }
            a = Math.Max(0, a); b = Math.Min(len, b);
            if (!(len > 0) || b - a < 1e-9) return "";
            var keep = new List<Entity>();
            if (closed && cv.Closed)
            {
                // A closed kerb keeps one piece, from the lay-by's end round to its start.
                var tail = Piece(cv, b, len); var head = Piece(cv, 0, a);
                var joined = Join(tail as Polyline, head as Polyline);
                if (joined != null) keep.Add(joined);
                else { if (tail != null) keep.Add(tail); if (head != null) keep.Add(head); }
            }
            else
            {
                if (a > 1e-9) { var p = Piece(cv, 0, a); if (p != null) keep.Add(p); }
                if (len - b > 1e-9) { var p = Piece(cv, b, len); if (p != null) keep.Add(p); }
            }
            var owner = (BlockTableRecord)tr.GetObject(cv.OwnerId, OpenMode.ForWrite);
            foreach (var e in keep)
            {
                e.SetPropertiesFrom(cv);
                owner.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
            }
            if (!cv.IsWriteEnabled) cv.UpgradeOpen();
            cv.Erase();
            return "The old kerb is cut back where the lay-by takes its place: "
                + (keep.Count == 0 ? "none of it is left." : keep.Count + (keep.Count == 1 ? " piece stays" : " pieces stay") + " on its layer.");
        }

        /// <summary>The part of a curve between two distances along it, as its own entity.</summary>
        private static Entity Piece(Curve cv, double d0, double d1)
        {
            if (d1 - d0 < 1e-9) return null;
            var p0 = cv.GetPointAtDist(d0); var p1 = cv.GetPointAtDist(d1);
            var ln = cv as Line;
            if (ln != null) return new Line(p0, p1);
            var ar = cv as Arc;
            if (ar != null && ar.Radius > 0)
                return new Arc(ar.Center, ar.Normal, ar.Radius, ar.StartAngle + d0 / ar.Radius, ar.StartAngle + d1 / ar.Radius);
            var pl = cv as Polyline;
            if (pl != null)
            {
                var o = new Polyline();
                int n = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                int v = 0;
                for (int i = 0; i < n; i++)
                {
                    double s0 = pl.GetDistanceAtParameter(i), s1 = pl.GetDistanceAtParameter(i + 1);
                    if (s1 <= d0 + 1e-12 || s0 >= d1 - 1e-12) continue;
                    double from = Math.Max(s0, d0), to = Math.Min(s1, d1);
                    var at = pl.GetPointAtDist(from);
                    double bulge = pl.GetBulgeAt(i);
                    // A part of an arc keeps its share of the arc's turn.
                    double part = s1 - s0 > 1e-12 ? (to - from) / (s1 - s0) : 0;
                    o.AddVertexAt(v++, new Point2d(at.X, at.Y), Math.Tan(Math.Atan(bulge) * part), 0, 0);
                }
                o.AddVertexAt(v, new Point2d(p1.X, p1.Y), 0, 0, 0);
                o.Elevation = pl.Elevation;
                return o;
            }
            // Any other curve is followed in short straight steps.
            var s = new Polyline();
            int steps = 64;
            for (int i = 0; i <= steps; i++)
            {
                var q = cv.GetPointAtDist(d0 + (d1 - d0) * i / steps);
                s.AddVertexAt(i, new Point2d(q.X, q.Y), 0, 0, 0);
            }
            s.Elevation = p0.Z;
            return s;
        }

        /// <summary>Two polylines end to start as one; null when either is not a polyline.</summary>
        private static Polyline Join(Polyline first, Polyline then)
        {
            if (first == null || then == null) return null;
            var o = new Polyline();
            int v = 0;
            for (int i = 0; i < first.NumberOfVertices - 1; i++) o.AddVertexAt(v++, first.GetPoint2dAt(i), first.GetBulgeAt(i), 0, 0);
            for (int i = 0; i < then.NumberOfVertices; i++) o.AddVertexAt(v++, then.GetPoint2dAt(i), then.GetBulgeAt(i), 0, 0);
            o.Elevation = first.Elevation;
            return o;
        }
    }
}
