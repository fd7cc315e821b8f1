using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The key plan in the open drawing: its path, its base point and its site outline picked
    /// there, and its frames drawn there, each exactly the frame at the scale, on the key plan's
    /// layer. The key plan keeps millimetres; the drawing its own unit. Each pick answers null
    /// when it took, or why it did not.
    /// </summary>
    public static class KeyPlanDraw
    {
        /// <summary>The XData the drawn frames carry, so a new draw replaces the last one.</summary>
        private const string App = "LS_KEYPLAN";

        /// <summary>The layer the frames are drawn on.</summary>
        public static string Layer { get { return ToolLayers.Of(ToolLayers.KeyPlan); } }

        private static Document Doc() { return CoreApp.DocumentManager.MdiActiveDocument; }

        // 0 where neither the project nor the drawing declares a unit (MmPerUnitOf reads 1 there).
        private static double MmPerUnit(Database db)
        {
            if (ThumbnailService.ProjectUnitName() == null && ThumbnailService.UnitNameToMm(ThumbnailService.UnitShortOf(db)) <= 0) return 0;
            return ThumbnailService.MmPerUnitOf(db);
        }

        /// <summary>The angle of the drawing's current UCS X axis, degrees; null with no drawing.</summary>
        public static double? CurrentUcsAngle()
        {
            Document doc = Doc();
            if (doc == null) return null;
            try
            {
                Vector3d x = doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis;
                return Math.Atan2(x.Y, x.X) * 180.0 / Math.PI;
            }
            catch (Exception ex) { Fault.Note("KeyPlanDraw.CurrentUcsAngle", ex); return null; }
        }

        /// <summary>The vertices of a picked polyline, in world drawing units.</summary>
        private static List<double[]> PickPolyline(Document doc, string ask, bool closed, out string why)
        {
            why = null;
            var pe = new PromptEntityOptions("\n" + Brand.LinePrefix + " " + ask);
            pe.SetRejectMessage("\nA polyline, please.");
            pe.AddAllowedClass(typeof(Polyline), false);
            PromptEntityResult r = doc.Editor.GetEntity(pe);
            if (r.Status != PromptStatus.OK) { why = "nothing was picked"; return null; }
            var pts = new List<double[]>();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var pl = tr.GetObject(r.ObjectId, OpenMode.ForRead) as Polyline;
                if (pl == null) { why = "that is not a polyline"; return null; }
                if (closed && !pl.Closed && pl.NumberOfVertices >= 3
                    && pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(pl.NumberOfVertices - 1)) > 1e-6)
                { why = "that polyline is not closed: the site's outline is a closed one"; return null; }
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point3d p = pl.GetPoint3dAt(i);
                    pts.Add(new[] { p.X, p.Y });
                }
                tr.Commit();
            }
            return pts;
        }

        /// <summary>The path the frames follow: a polyline along the road, kept in mm.</summary>
        public static string PickPath(SheetSet.KeyPlan k)
        {
            if (k == null) return "there is no key plan";
            Document doc = Doc();
            if (doc == null) return "no drawing is open";
            double mm = MmPerUnit(doc.Database);
            if (mm <= 0) return "the drawing declares no unit; set its unit first";
            string why;
            var pts = PickPolyline(doc, "Select the polyline the frames follow (the road's centre line): ", false, out why);
            if (pts == null) return why;
            if (pts.Count < 2) return "a path needs two points or more";
            k.Path.Clear();
            foreach (var p in pts) k.Path.Add(new[] { p[0] * mm, p[1] * mm });
            k.UcsAngle = CurrentUcsAngle() ?? k.UcsAngle;
            return null;
        }

        /// <summary>The site's closed outline: the set is fitted to it (see SheetSet.FitToSite).</summary>
        public static string PickSite(SheetSet.KeyPlan k, out SheetSet.FitResult result)
        {
            result = null;
            if (k == null) return "there is no key plan";
            Document doc = Doc();
            if (doc == null) return "no drawing is open";
            string why;
            var pts = PickPolyline(doc, "Select the site's closed outline: ", true, out why);
            if (pts == null) return why;
            result = SheetSet.FitToSite(k, pts, MmPerUnit(doc.Database));
            if (result.Refused != null) return result.Refused;
            k.SiteFrom = "outline";
            return null;
        }

        /// <summary>The grid's base point, and with <paramref name="angle"/> a second point for
        /// the grid's angle.</summary>
        public static string PickBase(SheetSet.KeyPlan k, bool angle)
        {
            if (k == null) return "there is no key plan";
            Document doc = Doc();
            if (doc == null) return "no drawing is open";
            double mm = MmPerUnit(doc.Database);
            if (mm <= 0) return "the drawing declares no unit; set its unit first";
            Editor ed = doc.Editor;
            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            PromptPointResult a = ed.GetPoint(new PromptPointOptions("\n" + Brand.LinePrefix + " Pick the key plan's base point (the top left of the first frame): "));
            if (a.Status != PromptStatus.OK) return "no base point was picked";
            Point3d wa = a.Value.TransformBy(ucs);
            double ang = k.Angle;
            if (angle)
            {
                var ob = new PromptPointOptions("\n" + Brand.LinePrefix + " Pick a second point along the frames' rows: ") { UseBasePoint = true, BasePoint = a.Value };
                PromptPointResult b = ed.GetPoint(ob);
                if (b.Status != PromptStatus.OK) return "no second point was picked for the angle";
                Point3d wb = b.Value.TransformBy(ucs);
                if (wa.DistanceTo(wb) < 1e-9) return "the two points are the same: the angle needs two apart";
                ang = Math.Atan2(wb.Y - wa.Y, wb.X - wa.X) * 180.0 / Math.PI;
            }
            k.OriginX = wa.X * mm; k.OriginY = wa.Y * mm;
            k.Angle = ang;
            k.UcsAngle = CurrentUcsAngle() ?? k.UcsAngle;
            return null;
        }

        /// <summary>Draws every frame of the set, replacing the frames drawn before; null when
        /// they are drawn, else why not.</summary>
        public static string Draw(SheetSet.KeyPlan k)
        {
            if (k == null) return "there is no key plan";
            Document doc = Doc();
            if (doc == null) return "no drawing is open";
            Database db = doc.Database;
            double mm = MmPerUnit(db);
            if (mm <= 0) return "the drawing declares no unit; set its unit first";
            List<SheetSet.Frame> frames = SheetSet.Frames(k);
            if (frames.Count == 0) return "the set has no frames: set the paper and the scale first";
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LandscapeSuite.Drawing.BlockPlacer.EnsureApp(db, tr, App);
                string layer = Layer;
                LayerState.Ensure(db, tr, layer);
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // The frames drawn before are erased, so the drawing holds one key plan.
                foreach (ObjectId id in space)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e.GetXDataForApplication(App) == null) continue;
                    e.UpgradeOpen();
                    e.Erase();
                }
                foreach (SheetSet.Frame f in frames)
                {
                    double ar = f.A * Math.PI / 180.0, ca = Math.Cos(ar), sa = Math.Sin(ar);
                    double hw = f.W / 2, hh = f.H / 2;
                    double[][] u = { new[] { -hw, hh }, new[] { hw, hh }, new[] { hw, -hh }, new[] { -hw, -hh } };
                    var pl = new Polyline();
                    for (int i = 0; i < 4; i++)
                        pl.AddVertexAt(i, new Point2d((f.Cx + u[i][0] * ca - u[i][1] * sa) / mm, (f.Cy + u[i][0] * sa + u[i][1] * ca) / mm), 0, 0, 0);
                    pl.Closed = true;
                    pl.Layer = layer;
                    space.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    XDataGuard.Set(pl, new ResultBuffer(new TypedValue(1001, App), new TypedValue(1000, f.Key ?? "")), "a key plan frame");
                    var at = new Point3d(f.Cx / mm, f.Cy / mm, 0);
                    var t = new DBText
                    {
                        Position = at,
                        Justify = AttachmentPoint.MiddleCenter,
                        AlignmentPoint = at,
                        TextString = string.IsNullOrEmpty(f.Label) ? f.I.ToString(System.Globalization.CultureInfo.InvariantCulture) : f.Label,
                        Height = Math.Min(f.W, f.H) / 10 / mm,
                        Rotation = ar,
                        Layer = layer,
                    };
                    space.AppendEntity(t);
                    tr.AddNewlyCreatedDBObject(t, true);
                    XDataGuard.Set(t, new ResultBuffer(new TypedValue(1001, App), new TypedValue(1000, f.Key ?? "")), "a key plan frame's label");
                }
                tr.Commit();
            }
            k.Drawn = true;
            return null;
        }
    }
}
