using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing;

// Coordinate tags laid in batches: the first native tag becomes the run's template, and each
// further tag is a copy of it dressed with its own lines and stamp and hung from its own arrow.
public static partial class CalloutPlacer
{
    /// <summary>The bubble's east and north attribute definitions: the tags its library entry
    /// maps, else EASTING and NORTHING. False when the block has neither.</summary>
    private static bool CoordAttdefs(BlockTableRecord bt, Transaction tr, out ObjectId e, out ObjectId n)
    {
        e = n = ObjectId.Null;
        if (bt == null) return false;
        string et = EastTag, nt = NorthTag;
        string defName = bt.Name ?? "";
        if (!string.Equals(defName, CoordPlainName, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                foreach (CalloutBlock cb in Db.TagBubbles())
                    if (cb != null && cb.IsCoordBubble && string.Equals(CoordDefName(cb.Id), defName, StringComparison.OrdinalIgnoreCase))
                    { et = cb.EastAttr; nt = cb.NorthAttr; break; }
            }
            catch { }
        }
        foreach (ObjectId aid in bt)
        {
            if (tr.GetObject(aid, OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
            if (e.IsNull && string.Equals(ad.Tag, et, StringComparison.OrdinalIgnoreCase)) e = aid;
            else if (n.IsNull && string.Equals(ad.Tag, nt, StringComparison.OrdinalIgnoreCase)) n = aid;
        }
        return !e.IsNull || !n.IsNull;
    }

    // Where the bubble sits from the end of the landing, on each side: the placed side as
    // measured, the other its mirror across the landing.
    private static void LearnShifts(CoordLayRun run, MLeader ml, Vector3d X, int side)
    {
        Point3d landEnd = Point3d.Origin;
        bool found = false;
        foreach (int li in ml.GetLeaderIndexes())
            foreach (int ln in ml.GetLeaderLineIndexes(li))
            {
                int nv = ml.VerticesCount(ln);
                if (nv > 0 && !found) { landEnd = ml.GetVertex(ln, nv - 1); found = true; }
            }
        if (!found) return;
        Vector3d x = X.Length > 1e-12 ? X.GetNormal() : Vector3d.XAxis;
        Vector3d d = ml.BlockPosition - landEnd;
        double along = d.DotProduct(x);
        Vector3d across = d - x * along;
        double[] own = { d.X, d.Y };
        Vector3d m = across - x * along;
        double[] other = { m.X, m.Y };
        if (side < 0) { run.ShiftL = own; run.ShiftR = other; }
        else { run.ShiftR = own; run.ShiftL = other; }
    }

    /// <summary>The run's template: the first tag laid natively, and the bubble's place beside its
    /// landing on each side.</summary>
    internal static void TakeCoordTemplate(Database db, ComputedTagSession s, CoordLayRun run, ObjectId tagId, CoordLayTag t)
    {
        if (run == null || tagId.IsNull || t == null) return;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var ml = tr.GetObject(tagId, OpenMode.ForRead) as MLeader;
            if (ml != null && !ml.IsErased)
            {
                run.Template = tagId;
                run.TemplateArrow = t.Arrow;
                LearnShifts(run, ml, s.X, t.Side);
            }
            tr.Commit();
        }
    }

    // Hangs a tag from its arrow along its own angle, length and landing, its bubble at the
    // run's shift for its side.
    private static void HangCoord(MLeader ml, ComputedTagSession s, CoordLayRun run, CoordLayTag t)
    {
        double sd = t.Side >= 0 ? 1 : -1;
        Vector3d dir = s.X * Math.Cos(t.Angle) + s.Y * Math.Sin(t.Angle);
        Point3d bend = t.Arrow + dir * t.Len;
        double land = t.Land > 0 ? t.Land : s.Dogleg;
        foreach (int li in ml.GetLeaderIndexes())
        {
            foreach (int ln in ml.GetLeaderLineIndexes(li))
            {
                int nv = ml.VerticesCount(ln);
                if (nv > 0) { ml.SetVertex(ln, 0, t.Arrow); ml.SetVertex(ln, nv - 1, bend); }
            }
            try { ml.SetDogleg(li, s.X * (sd * land)); } catch { }
        }
        double[] sh = sd < 0 ? run.ShiftL : run.ShiftR;
        Point3d landEnd = bend + s.X * (sd * land);
        ml.BlockPosition = sh != null ? landEnd + new Vector3d(sh[0], sh[1], 0) : landEnd + s.X * (sd * s.BubbleHalfW);
    }

    /// <summary>Lays a batch as copies of the run's template. stop is asked before each tag
    /// (pressed tells it stopped the batch); drew is told of each tag laid. shipped is false when
    /// the batch could not be laid this way (no template, or a copy refused its lines), and the
    /// run then goes native. Returns the tags laid, in order.</summary>
    internal static List<ObjectId> LayCoordBatch(Database db, ComputedTagSession s, CoordLayRun run, List<CoordLayTag> tags,
        Func<bool> stop, Action drew, out bool pressed, out bool shipped)
    {
        pressed = false; shipped = true;
        var ids = new List<ObjectId>();
        if (run == null || !run.Ready || tags == null) { shipped = false; return ids; }
        var k = (Kit)s.K;
        foreach (CoordLayTag t in tags)
        {
            if (stop != null && stop()) { pressed = true; break; }
            if (!run.Knows(t.Side)) { shipped = false; break; }
            ObjectId made = ObjectId.Null;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var tmpl = tr.GetObject(run.Template, OpenMode.ForRead) as MLeader;
                if (tmpl == null || tmpl.IsErased) { shipped = false; break; }
                var map = new IdMapping();
                db.DeepCloneObjects(new ObjectIdCollection(new[] { run.Template }), tmpl.OwnerId, map, false);
                var ml = tr.GetObject(map[run.Template].Value, OpenMode.ForWrite) as MLeader;
                if (ml == null) { shipped = false; break; }
                double rot = 0; try { rot = ml.BlockRotation; } catch { }
                if (!RewriteCoordLines(ml, tr, t.East, t.North))
                {
                    ml.Erase();
                    tr.Commit();
                    shipped = false;
                    break;
                }
                try { ml.BlockRotation = rot; } catch { }
                if (k != null && !k.Layer.IsNull) ml.LayerId = k.Layer;
                StampCoord(db, tr, ml, t.Stamp);
                TagOriginStamp.Act(ml, db, tr);
                HangCoord(ml, s, run, t);
                made = ml.ObjectId;
                tr.Commit();
            }
            ids.Add(made);
            run.Copied++;
            drew?.Invoke();
        }
        return ids;
    }

    /// <summary>A batch-laid tag checked against its plan: its arrow where asked and its two lines
    /// as asked; one that is off is hung and written again.</summary>
    internal static void CheckCoordTag(Database db, ComputedTagSession s, CoordLayRun run, ObjectId id, CoordLayTag t)
    {
        if (id.IsNull || t == null) return;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
            if (ml == null || ml.IsErased) { tr.Commit(); return; }
            Point3d? arrow = null;
            foreach (int li in ml.GetLeaderIndexes())
                foreach (int ln in ml.GetLeaderLineIndexes(li))
                    if (arrow == null && ml.VerticesCount(ln) > 0) arrow = ml.GetVertex(ln, 0);
            string e, n;
            bool linesOk = ReadCoordPrinted(ml, tr, out e, out n) && e == (t.East ?? "") && n == (t.North ?? "");
            double tol = Math.Max(Tol, TagLr1.MoveTol(t.Arrow));
            bool arrowOk = arrow.HasValue && arrow.Value.DistanceTo(t.Arrow) <= tol;
            if (linesOk && arrowOk) { tr.Commit(); return; }
            ml.UpgradeOpen();
            if (!linesOk) RewriteCoordLines(ml, tr, t.East, t.North);
            if (!arrowOk) HangCoord(ml, s, run, t);
            tr.Commit();
        }
        run.Corrected++;
    }

    /// <summary>Every coordinate tag rewritten in the look set now (prefix and decimals), from the
    /// point its stamp keeps. Returns how many changed.</summary>
    private static int RestyleCoordTags(Database db, Transaction tr)
    {
        CoordLook look = CoordLook.Load();
        int n = 0;
        foreach (ObjectId id in ModelSpaceRead(db, tr))
        {
            MLeader ml;
            try { ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; } catch { continue; }
            if (ml == null || ml.IsErased || !IsCoordTag(ml)) continue;
            CoordStampData d = CoordStamp.Decode(ReadCoordWords(ml, CoordStamp.App) ?? new List<string>());
            if (d == null) continue;
            CoordStampData r = CoordStamp.Restyled(d, null, look.Prefix, look.Decimals);
            string east = r.Kept ? r.KEast : r.East, north = r.Kept ? r.KNorth : r.North;
            string pe, pn;
            if (ReadCoordPrinted(ml, tr, out pe, out pn) && pe == east && pn == north && d.East == r.East && d.North == r.North) continue;
            ml.UpgradeOpen();
            if (!RewriteCoordLines(ml, tr, east, north)) continue;
            StampCoord(db, tr, ml, CoordStamp.Encode(r));
            n++;
        }
        return n;
    }
}
