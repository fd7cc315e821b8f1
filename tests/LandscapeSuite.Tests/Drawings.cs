using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Kerbs;
using LandscapeSuite.Drawing.Laying;
using StandIn.Host;
using Xunit;

namespace LandscapeSuite.Tests
{
    /// <summary>The small helpers the test classes share: drawings saved, opened in front and closed again,
    /// projects opened for a job, what is drawn into and read back from a drawing. Test files take them in with
    /// <c>using static LandscapeSuite.Tests.Drawings;</c>.</summary>
    internal static class Drawings
    {
        // ---- drawings and projects ----

        /// <summary>A new drawing saved at the path (under the test root when not a full path) with what
        /// <paramref name="fill"/> draws (null: nothing); its full path.</summary>
        internal static string SaveNew(string file, Action<Database, Transaction> fill = null)
        {
            string path = Path.Combine(TestRoot.Dir, file);
            using (var db0 = new Database(true, true))
            {
                using (var tr = db0.TransactionManager.StartTransaction()) { fill?.Invoke(db0, tr); tr.Commit(); }
                db0.SaveAs(path, DwgVersion.Current);
            }
            return path;
        }

        /// <summary>The saved drawing opened in front (read-only when asked) while the test runs; closed again
        /// afterwards, whatever document holds it (unless the test closed it), and the drawing that was in front is
        /// put back.</summary>
        internal static void OpenInFront(string path, Action<Document> test, bool readOnly = false)
        {
            Suite.Start();
            Document front = Suite.Drawing;
            Document doc = Application.DocumentManager.Open(path, readOnly);
            try { test(doc); }
            finally
            {
                foreach (Document d in Application.DocumentManager)
                    if (d != front && DrawingPath.Same(d.Name, path)) d.CloseAndDiscard();
                Application.DocumentManager.MdiActiveDocument = front;
            }
        }

        /// <summary>A drawing of its own, saved with what <paramref name="fill"/> draws (null: nothing) and opened in
        /// front (read-only when asked) while the test runs; closed again afterwards.</summary>
        internal static void InDrawing(string file, Action<Database, Transaction> fill, Action<Document> test, bool readOnly = false)
        {
            Suite.Start();
            OpenInFront(SaveNew(file, fill), test, readOnly);
        }

        /// <summary>A new drawing kept on disk, open in front while the test runs; closed again afterwards.</summary>
        internal static void InDrawing(string file, Action<Database> test) => InDrawing(file, null, doc => test(doc.Database));

        /// <summary>A project open for the jobs (the one open already, else a new one of this code and name).</summary>
        internal static void ProjectOpen(string code, string name)
        {
            Suite.Start();
            Db.EnsureCreated();
            if (Db.GetCurrentProject() == null) Db.SetCurrentProject(Db.CreateProject(code, name, "", "").Id);
        }

        /// <summary>A project of its own open with one drawing of it (filed under the title) saved on disk in a
        /// folder of its own, opened in front; the project and drawing that were current are put back afterwards.</summary>
        internal static void InProjectDrawing(string code, string name, string file, string title, Action<Project, string, Document> job)
        {
            Suite.Start();
            Db.EnsureCreated();
            Project was = Db.GetCurrentProject();
            Project p = Db.CreateProject(code, name, "", "");
            Db.SetCurrentProject(p.Id);
            string dir = Path.Combine(TestRoot.Dir, code + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = SaveNew(Path.Combine(dir, file));
            Db.AddProjectDrawing(p.Id, path, title);
            try { OpenInFront(path, doc => job(p, path, doc)); }
            finally { Db.SetCurrentProject(was?.Id ?? ""); }
        }

        /// <summary>A job on a new project, opened as the suite opens one (current, claimed by this seat), with Many
        /// Seats on or off; the project open before, and Many Seats off, come back after it.</summary>
        internal static void OnNewProject(string code, bool manySeats, Action<string, string> job, string client = "", string town = "")
        {
            Suite.Start();
            Db.EnsureCreated();
            string before = Db.CurrentProjectId();
            Project p = Db.CreateProject(code, code + " Seats", client, town);
            if (manySeats) ManySeats.Set(true);
            try { job(p.Id, Db.ProjectFileOf(p.Id)); }
            finally { ManySeats.Set(false); Db.SetCurrentProject(before ?? ""); }
        }

        /// <summary>The codes of the open project by item.</summary>
        internal static Dictionary<string, string> Codes() => Db.GetProjectCodes().ToDictionary(a => a.BlockId, a => a.Code);

        // ---- drawing into model space ----

        internal static void RegisterApp(Database db, Transaction tr, string app)
        {
            var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
            if (rat.Has(app)) return;
            var r = new RegAppTableRecord { Name = app };
            rat.Add(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }

        /// <summary>The entity added to model space (or to the block given); the entity.</summary>
        internal static T Add<T>(Database db, Transaction tr, T e, ObjectId? into = null) where T : Entity
        {
            var rec = (BlockTableRecord)tr.GetObject(into ?? SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            rec.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            return e;
        }

        /// <summary>Entities drawn into the drawing's model space; their handles.</summary>
        internal static string[] Draw(Document doc, params Entity[] ents)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                foreach (var e in ents) { ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
                tr.Commit();
                return ents.Select(e => e.Handle.ToString()).ToArray();
            }
        }

        /// <summary>A polyline through these x,y pairs drawn into model space, closed or open; its id.</summary>
        internal static ObjectId DrawPolyline(Database db, bool closed, params double[] xy)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = Add(db, tr, new Polyline());
                for (int i = 0; i < xy.Length; i += 2) pl.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
                pl.Closed = closed;
                tr.Commit();
                return pl.ObjectId;
            }
        }

        /// <summary>The definition of a block of this name, a circle of the radius, made when missing; its id.</summary>
        internal static ObjectId CircleBlock(Database db, Transaction tr, string name, double radius)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            if (bt.Has(name)) return bt[name];
            var def = new BlockTableRecord { Name = name };
            ObjectId id = bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
            var c = new Circle(Point3d.Origin, Vector3d.ZAxis, radius);
            def.AppendEntity(c);
            tr.AddNewlyCreatedDBObject(c, true);
            return id;
        }

        /// <summary>A w × h hardscape area placed at (x, y) as the suite places one (item "slab" unless another is
        /// named), laid at true size with the given tile when <paramref name="lay"/> is not null; its id.</summary>
        internal static ObjectId HardscapeArea(Database db, double x, double y, double w, double h, LaySpec lay, string item = "slab")
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                RegisterApp(db, tr, HatchPlacer.AppName);
                var hatch = Add(db, tr, new Hatch());
                hatch.SetHatchPattern(HatchPatternType.UserDefined, lay == null ? "_USER" : LayPattern.PatName(lay));
                hatch.AppendLoop(HatchLoopTypes.Polyline,
                    new Point2dCollection { new Point2d(x, y), new Point2d(x + w, y), new Point2d(x + w, y + h), new Point2d(x, y + h), new Point2d(x, y) },
                    new DoubleCollection(new double[5]));
                hatch.XData = HatchPlacer.IdentityXData(item, "Slab", "600x600", null, null, null, 0);
                if (lay != null) LayHatch.Write(tr, db, hatch, new LayRecord { Spec = lay });
                tr.Commit();
                return hatch.ObjectId;
            }
        }

        /// <summary>A rectangle from (x0, y0) to (x1, y1) recorded as a shape of the field, as laying writes one (its
        /// line tagged, its record stamped where it was laid), then moved off that place; its line.</summary>
        internal static ObjectId MovedShape(Database db, ObjectId field, string id, string name, double x0, double y0, double x1, double y1, Vector3d moved)
        {
            ObjectId line = DrawPolyline(db, true, x0, y0, x1, y0, x1, y1, x0, y1);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(line, OpenMode.ForWrite);
                var rec = new ShapeRecord { Id = id, Name = name, Owner = HandleOf(field) };
                rec.Lines.Add(HandleOf(line));
                rec.Drawn = new List<LayPt> { new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(x0, y1) };
                rec.StampLine(rec.Drawn);
                ShapeWriter.Tag(tr, db, pl, id);
                ShapeWriter.WriteRecord(tr, pl, rec);
                pl.TransformBy(Matrix3d.Displacement(moved));
                tr.Commit();
            }
            return line;
        }

        /// <summary>The variant key of the kerb the run tests lay (Kerb HB2, 125 × 255 × 915).</summary>
        internal static readonly string KerbKey = CountEngine.Sep + "125x255x915" + CountEngine.Sep + "Kerb";

        /// <summary>A run of the kerb laid along a polyline through the given points, as Along a Path lays each drawn
        /// face (KerbRun.LayNew); the face's id.</summary>
        internal static ObjectId LayKerbRun(Database db, string kerb, params double[] xy)
        {
            ObjectId face = DrawPolyline(db, false, xy);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ask = new KerbEdgeRun.Ask { Item = Db.BlockJobFirst(kerb), VariantKey = KerbKey };
                Assert.True(KerbRun.LayNew(db, tr, (Curve)tr.GetObject(face, OpenMode.ForWrite), ask, null, "path"));
                tr.Commit();
            }
            return face;
        }

        // ---- reading back ----

        internal static string HandleOf(ObjectId id) => id.Handle.ToString();

        /// <summary>The id of the object under this handle (hex).</summary>
        internal static ObjectId IdOf(Database db, string handle) => db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);

        /// <summary>The object read in a transaction of its own (erased ones too).</summary>
        internal static T Read<T>(Database db, ObjectId id) where T : DBObject
        {
            using (var tr = db.TransactionManager.StartTransaction()) return (T)tr.GetObject(id, OpenMode.ForRead, true);
        }

        internal static T Read<T>(Document doc, string handle) where T : DBObject => Read<T>(doc.Database, IdOf(doc.Database, handle));

        /// <summary>The model space entities of the type, read in one transaction.</summary>
        internal static List<T> ModelSpace<T>(Database db, Transaction tr) where T : Entity =>
            ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();

        /// <summary>The model space entities of the type that pass <paramref name="which"/>, read in a transaction of their own.</summary>
        internal static List<T> InModel<T>(Database db, Func<T, bool> which) where T : Entity
        {
            using (var tr = db.TransactionManager.StartTransaction()) return ModelSpace<T>(db, tr).Where(which).ToList();
        }

        /// <summary>The model space entities on the layer.</summary>
        internal static List<Entity> OnLayer(Database db, string layer) => InModel<Entity>(db, e => e.Layer == layer);

        // ---- commands ----

        /// <summary>A queued act as its window or Health row queues it, then its command through the dispatcher.</summary>
        internal static CommandOutcome Act(string command, Action act)
        {
            ActCommands.Run(command, act);
            return Suite.RunLicensed(command);
        }
    }

    /// <summary>A class fixture's library trees: the root trees are made when the library has none yet, and taken out
    /// again at the end (also usable round one job), so the library is left as the tests found it.</summary>
    public class LibraryTrees : IDisposable
    {
        readonly bool _madeTrees;

        public LibraryTrees(params (string name, int order, string layer)[] roots)
        {
            Suite.Start();
            Db.EnsureCreated();
            _madeTrees = !Db.HasCategories();
            if (_madeTrees)
                foreach (var root in roots) Db.AddCategory(null, root.name, root.order, root.layer);
        }

        /// <summary>An item registered on the root tree of this name and taken into the open project; its id.</summary>
        protected static string Item(string root, string name)
        {
            Category tree = Db.GetCategoriesFlat().First(c => c.ParentId == null && c.Name == root);
            string id = Db.RegisterBlock(tree.Id, name, null, null, null, null, false, null, "mm");
            Db.CopyItemIntoJob(id, true);
            return id;
        }

        public void Dispose()
        {
            if (!_madeTrees) return;
            using (var c = Db.OpenForTest()) Db.ExecForTest(c, "DELETE FROM categories;");
            Db.LibraryChanged();
        }
    }
}
