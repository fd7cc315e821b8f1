/*
 * Builds a drawing on disk that holds an erased line and an xref reference named "arch", then
 * reopens it. LSMARK is run through the licensed dispatcher with the xref's handle, a point and
 * two Enters as answers. The test checks the suite's message and that an "LS_MARKER" block
 * reference stands at the clicked point.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;
using StandIn.Host;
using Xunit;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class SweepTests
    {
        // LSMARK in a drawing saved after a line in it was erased, and opened again: their drawing (the xref)
        // is picked, the point on it clicked, its kind and name taken by Enter; the marker stands at the point.
        [Fact]
        public void MarkIsPlacedInADrawingOpenedAgain()
        {
            Suite.Start();
            Db.EnsureCreated();
            // A project must be current before the command runs, so one is created only when none
            // is.
            if (Db.GetCurrentProject() == null) Db.SetCurrentProject(Db.CreateProject("mb", "Marks", "", "").Id);
            string path = Path.Combine(TestRoot.Dir, "mb-marks.dwg");
            string xref;
            using (var db = new Database(true, true))
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var gone = new Line(Point3d.Origin, new Point3d(1000, 0, 0));
                    ms.AppendEntity(gone);
                    tr.AddNewlyCreatedDBObject(gone, true);
                    // The line is erased within its own transaction, so the saved file carries an
                    // erased object into the reopened drawing.
                    gone.Erase();
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                    var arch = new BlockTableRecord { Name = "arch", PathName = Path.Combine(TestRoot.Dir, "mb-arch.dwg") };
                    ObjectId def = bt.Add(arch);
                    tr.AddNewlyCreatedDBObject(arch, true);
                    var br = new BlockReference(new Point3d(100000, 0, 0), def);
                    ms.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);
                    // The handle is kept as text because it is the answer to the command's first
                    // prompt, which picks the xref.
                    xref = br.Handle.ToString();
                    tr.Commit();
                }
                db.SaveAs(path, DwgVersion.Current);
            }
            // The drawing in front is kept so the finally block can make it active again.
            Document front = Suite.Drawing;
            Document doc = Application.DocumentManager.Open(path, false);
            try
            {
                // Answers go in prompt order: the xref's handle, then a point 5000 right of its
                // insertion at 100000, then two Enters for kind and name.
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSMARK", xref, "105000,0", "", ""));
                Assert.Contains("Entrance 1 (Entrance) marked on arch", Suite.Said);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                    Assert.Contains(ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>(),
                        b => b.Name == "LS_MARKER" && b.Position == new Point3d(105000, 0, 0));
                }
            }
            finally { doc.CloseAndDiscard(); Application.DocumentManager.MdiActiveDocument = front; }
        }
    }
}
