using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The wire drawn through a run of fittings: a polyline on the Wires layer, straight from
    /// fitting to fitting or lazy (a smooth curve through them). Drawing only, never counted.
    /// </summary>
    public static class WireRun
    {
        /// <summary>Draws the wire through the points, in the space given, in the caller's transaction.</summary>
        public static ObjectId Chain(Database db, Transaction tr, BlockTableRecord space, List<Point3d> pts, bool lazy)
        {
            if (db == null || tr == null || space == null || pts == null || pts.Count < 2) return ObjectId.Null;
            var run = lazy ? Lazy(pts) : pts;
            var pl = new Polyline();
            pl.SetDatabaseDefaults(db);
            for (int i = 0; i < run.Count; i++) pl.AddVertexAt(i, new Point2d(run[i].X, run[i].Y), 0, 0, 0);
            pl.Elevation = pts[0].Z;
            pl.LayerId = LayerState.Ensure(db, tr, ToolLayers.Of(ToolLayers.Wires), 8);
            if (!space.IsWriteEnabled) space.UpgradeOpen();
            var id = space.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            return id;
        }

        /// <summary>
        /// A smooth run through the points (Catmull-Rom, eight steps a gap), ending on the last
        /// point; the points themselves stay on it.
        /// </summary>
        private static List<Point3d> Lazy(List<Point3d> p)
        {
            var o = new List<Point3d>();
            for (int i = 0; i < p.Count - 1; i++)
            {
                Point3d p0 = p[Math.Max(0, i - 1)], p1 = p[i], p2 = p[i + 1], p3 = p[Math.Min(p.Count - 1, i + 2)];
                for (int k = 0; k < 8; k++)
                {
                    double t = k / 8.0, t2 = t * t, t3 = t2 * t;
                    double x = 0.5 * (2 * p1.X + (-p0.X + p2.X) * t + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2
                                      + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3);
                    double y = 0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * t + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2
                                      + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3);
                    o.Add(new Point3d(x, y, p1.Z));
                }
            }
            o.Add(p[p.Count - 1]);
            return o;
        }

        /// <summary>
        /// Wire fittings already placed: each one picked in turn (Enter ends), and the wire drawn
        /// through them as one act — straight when linear, else lazy.
        /// </summary>
        public static void Start(bool linear)
        {
            var doc = Acad.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Acad.DocumentManager.ExecuteInCommandContextAsync(async o =>
            {
                var ed = doc.Editor;
                var pts = new List<Point3d>();
                try
                {
                    while (true)
                    {
                        var pe = new PromptEntityOptions("\n" + Brand.LinePrefix + (pts.Count == 0
                            ? " Wire: pick the first fitting: " : " Next fitting <Enter = done, " + pts.Count + " picked>: "));
                        pe.SetRejectMessage("\na fitting is a block.");
                        pe.AddAllowedClass(typeof(BlockReference), false);
                        pe.AllowNone = true;
                        var pr = ed.GetEntity(pe);
                        if (pr.Status != PromptStatus.OK) break;
                        using (var tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            var br = tr.GetObject(pr.ObjectId, OpenMode.ForRead) as BlockReference;
                            if (br != null) pts.Add(br.Position);
                            tr.Commit();
                        }
                    }
                    if (pts.Count < 2)
                    {
                        ed.WriteMessage("\n" + Brand.LinePrefix + " Wire: a wire needs two fittings — nothing drawn.\n");
                        return;
                    }
                    bool ug = await UndoGroup.Open(ed);
                    try
                    {
                        CommandBridge.RunInDocument((d, tr) =>
                        {
                            var space = (BlockTableRecord)tr.GetObject(d.Database.CurrentSpaceId, OpenMode.ForWrite);
                            Chain(d.Database, tr, space, pts, !linear);
                        });
                    }
                    finally { await UndoGroup.Close(ed, ug); }
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Wire through " + pts.Count + " fittings, "
                        + (linear ? "straight" : "lazy") + " — drawing only, never counted. One Ctrl+Z takes it back.\n");
                }
                catch (Exception ex) { Fault.Note("WireRun.Start", ex); }
            }, null);
        }
    }
}
