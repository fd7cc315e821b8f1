// Stand-in for the AutoCAD API: the editor's view (kept as numbers; nothing is drawn), its screen, and the
// boundary tracer. The screen is SCREENSIZE pixels and shows the view's Width by Height about its CenterPoint.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public partial class Editor
    {
        internal Point2d ViewCenter = new Point2d(0, 0);
        internal double ViewHeight = 100;
        internal Point3d ViewTarget = Point3d.Origin;
        internal Vector3d ViewDirection = Vector3d.ZAxis;
        internal double ViewTwist;

        public ViewTableRecord GetCurrentView()
        {
            var v = new ViewTableRecord();
            v.CenterPoint = ViewCenter;
            v.Height = ViewHeight;
            v.Width = ViewHeight * Views.Aspect();
            v.Target = ViewTarget;
            v.ViewDirection = ViewDirection;
            v.ViewTwist = ViewTwist;
            return v;
        }

        /// <summary>Shows the view: the whole of its width and height fits the screen, whose aspect is kept.</summary>
        public void SetCurrentView(ViewTableRecord value)
        {
            ViewCenter = value.CenterPoint;
            ViewHeight = Math.Max(value.Height, value.Width / Views.Aspect());
            ViewTarget = value.Target;
            ViewDirection = value.ViewDirection;
            ViewTwist = value.ViewTwist;
            _doc.RaiseViewChanged();
        }

        /// <summary>The viewport the editor works in: the tiled "*Active" record in model space, else the layout's paper viewport.</summary>
        public ObjectId ActiveViewportId
        {
            get
            {
                Database db = _doc.Database;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    if (db.TileMode) return ActiveRecordId(tr, db);
                    var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                    foreach (ObjectId id in space)
                        if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Viewport) return id;
                }
                return ObjectId.Null;
            }
        }

        static ObjectId ActiveRecordId(Transaction tr, Database db)
        {
            var table = (ViewportTable)tr.GetObject(db.ViewportTableId, OpenMode.ForRead);
            return table.Has("*Active") ? table["*Active"] : ObjectId.Null;
        }

        /// <summary>Writes the editor's view and UCS into the tiled "*Active" viewport record.</summary>
        public void UpdateTiledViewportsInDatabase()
        {
            Database db = _doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                ObjectId id = ActiveRecordId(tr, db);
                if (id.IsNull) return;
                var vp = (ViewportTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                vp.CenterPoint = ViewCenter;
                vp.Height = ViewHeight;
                vp.Width = ViewHeight * Views.Aspect();
                vp.Target = ViewTarget;
                vp.ViewDirection = ViewDirection;
                vp.ViewTwist = ViewTwist;
                CoordinateSystem3d ucs = CurrentUserCoordinateSystem.CoordinateSystem3d;
                vp.SetUcs(ucs.Origin, ucs.Xaxis, ucs.Yaxis);
                tr.Commit();
            }
        }

        /// <summary>Takes the editor's view and UCS from the tiled "*Active" viewport record.</summary>
        public void UpdateTiledViewportsFromDatabase()
        {
            Database db = _doc.Database;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                ObjectId id = ActiveRecordId(tr, db);
                if (id.IsNull) return;
                var vp = (ViewportTableRecord)tr.GetObject(id, OpenMode.ForRead);
                ViewCenter = vp.CenterPoint;
                ViewHeight = vp.Height;
                ViewTarget = vp.Target;
                ViewDirection = vp.ViewDirection;
                ViewTwist = vp.ViewTwist;
                CoordinateSystem3d ucs = vp.Ucs;
                CurrentUserCoordinateSystem = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                    ucs.Origin, ucs.Xaxis, ucs.Yaxis, ucs.Zaxis);
            }
            _doc.RaiseViewChanged();
        }

        /// <summary>Works on the paper of the layout (the first layout when the Model tab is current).</summary>
        public void SwitchToPaperSpace()
        {
            if (_doc.Database.TileMode) Views.TileMode(_doc.Database, false);
            ApplicationServices.Core.Application.SetSystemVariable("CVPORT", 1);
        }

        /// <summary>
        /// The closed curves of the current space round the seed point; the smallest one is the boundary (and,
        /// with islands, the closed curves lying wholly inside it). Copies, in no database, are handed back.
        /// </summary>
        public DBObjectCollection TraceBoundary(Point3d seedPoint, bool detectIslands)
        {
            var loops = new List<KeyValuePair<ObjectId, List<Point3d>>>();
            var result = new DBObjectCollection();
            Database db = _doc.Database;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in space)
                    if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Curve c && c.Closed)
                        loops.Add(new KeyValuePair<ObjectId, List<Point3d>>(id, Views.Sample(c)));
                var around = loops.Where(l => Views.Inside(l.Value, seedPoint)).OrderBy(l => Views.Area(l.Value)).ToList();
                if (around.Count == 0) return result;
                var outer = around[0];
                result.Add(((Curve)tr.GetObject(outer.Key, OpenMode.ForRead)).Clone() as DBObject);
                if (detectIslands)
                    foreach (var l in loops)
                        if (l.Key != outer.Key && l.Value.All(p => Views.Inside(outer.Value, p)) && !Views.Inside(l.Value, seedPoint))
                            result.Add(((Curve)tr.GetObject(l.Key, OpenMode.ForRead)).Clone() as DBObject);
            }
            return result;
        }
    }

    internal static class Views
    {
        /// <summary>TILEMODE: on makes the Model tab current, off the first paper layout (in tab order).</summary>
        internal static void TileMode(Database db, bool on)
        {
            string name = "Model";
            if (!on)
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    name = dict.Cast<DBDictionaryEntry>().Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead))
                        .Where(l => !l.ModelType).OrderBy(l => l.TabOrder).Select(l => l.LayoutName).FirstOrDefault();
                }
            if (name == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The drawing has no paper layout.");
            LayoutManager.Current.CurrentLayout = name;
            SystemVariables.Set("CVPORT", on ? 2 : 1);
        }

        internal static Point2d ScreenSize()
        {
            object s = SystemVariables.Get("SCREENSIZE");
            return s is Point2d p ? p : new Point2d(1600, 900);
        }

        internal static double Aspect() { Point2d s = ScreenSize(); return s.X / s.Y; }

        /// <summary>A screen pixel (from the top left) to the world point under it, in a plan view.</summary>
        internal static Point3d ScreenToWorld(Editor ed, double px, double py)
        {
            Point2d s = ScreenSize();
            double unit = ed.ViewHeight / s.Y;
            return new Point3d(ed.ViewCenter.X + (px - s.X / 2) * unit, ed.ViewCenter.Y + (s.Y / 2 - py) * unit, 0);
        }

        /// <summary>Points along the curve, close enough to stand for it in plan.</summary>
        internal static List<Point3d> Sample(Curve c)
        {
            var pts = new List<Point3d>();
            const int n = 96;
            double a = c.StartParam, b = c.EndParam;
            for (int i = 0; i < n; i++) pts.Add(c.GetPointAtParameter(a + (b - a) * i / n));
            return pts;
        }

        internal static bool Inside(List<Point3d> poly, Point3d p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        internal static double Area(List<Point3d> poly)
        {
            double s = 0;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) s += (poly[j].X + poly[i].X) * (poly[j].Y - poly[i].Y);
            return Math.Abs(s) / 2;
        }
    }
}
