using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using StandIn.Host;
using Xunit;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class SheetLayerLightTests
    {
        /// <summary>A project of its own open with one drawing of it saved on disk, opened in front; the project and
        /// drawing that were current are put back afterwards.</summary>
        static void InJob(Action<Project, string, Document> job)
        {
            Suite.Start();
            Db.EnsureCreated();
            Project was = Db.GetCurrentProject();
            Project p = Db.CreateProject("pc", "Sheets Layers Lights", "", "");
            Db.SetCurrentProject(p.Id);
            string dir = Path.Combine(TestRoot.Dir, "pc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "sheet.dwg");
            using (var db0 = new Database(true, true)) db0.SaveAs(path, DwgVersion.Current);
            Db.AddProjectDrawing(p.Id, path, "Sheet");
            Document front = Suite.Drawing;
            Document doc = Application.DocumentManager.Open(path, false);
            try { job(p, path, doc); }
            finally
            {
                doc.CloseAndDiscard();
                Application.DocumentManager.MdiActiveDocument = front;
                Db.SetCurrentProject(was?.Id ?? "");
            }
        }

        static T[] In<T>(Document doc, ObjectId space) where T : Entity
        {
            using (var tr = doc.Database.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(space, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToArray();
        }

        static Dictionary<string, string> Cells(Document doc, BlockReference br)
        {
            using (var tr = doc.Database.TransactionManager.StartTransaction())
                return br.AttributeCollection.Cast<ObjectId>().Select(a => (AttributeReference)tr.GetObject(a, OpenMode.ForRead))
                    .ToDictionary(a => a.Tag, a => a.IsMTextAttribute ? a.MTextAttribute.Contents : a.TextString);
        }

        /// <summary>The project's starter title block in use and a sheet layout A1 made current; its paper space.</summary>
        static ObjectId SheetLayout(Document doc, string path)
        {
            Assert.Null(TbStore.Save(TbDiff.Starter("Office"), true));
            DrawingRole.Set(path, DrawingRole.Sheet);
            using (doc.LockDocument())
            {
                ObjectId lid = LayoutManager.Current.CreateLayout("A1");
                LayoutManager.Current.CurrentLayout = "A1";
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                    return ((Layout)tr.GetObject(lid, OpenMode.ForRead)).BlockTableRecordId;
            }
        }

        static void SetCell(Document doc, BlockReference br, string tag, string words)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId a in br.AttributeCollection)
                {
                    var ar = (AttributeReference)tr.GetObject(a, OpenMode.ForWrite);
                    if (ar.Tag == tag) ar.TextString = words;
                }
                tr.Commit();
            }
        }

        // LSTBPUT typed on a layout of a project's sheet drawing: the layout joins the set and the project's title block
        // stands on its paper, its cells written from the project.
        [Fact]
        public void TbPutWritesTheTitleBlock()
        {
            InJob((p, path, doc) =>
            {
                ObjectId paper = SheetLayout(doc, path);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.TbPut));
                Assert.Contains("title block on A1 (", Suite.Said);
                Assert.Contains("· joined the set as ", Suite.Said);
                Assert.Equal("A1", Db.GetSheets(p.Id).Single().Layout);
                var br = In<BlockReference>(doc, paper).Single();
                Dictionary<string, string> cells = Cells(doc, br);
                Assert.Equal("Sheets Layers Lights", cells["PROJECT"]);
                Assert.Equal("NTS", cells["SCALE"]);
            });
        }

        // LSTBUPDATE as the project's window queues it: the title block is written again from the project as it now
        // is, and a cell typed by hand since stays.
        [Fact]
        public void TbUpdateRewritesAndKeepsHandTypedCells()
        {
            InJob((p, path, doc) =>
            {
                ObjectId paper = SheetLayout(doc, path);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.TbPut));
                var br = In<BlockReference>(doc, paper).Single();
                SetCell(doc, br, "TITLE-1", "Planting Plan");
                p.Name = "Riverside Park";
                Db.UpdateProject(p);
                ActCommands.Run(ActCommands.TbUpdate, () => TitleBlockAct.Update(false, false));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.TbUpdate));
                Assert.Contains("brought up to date: 1 layout · ", Suite.Said);
                Assert.Contains("1 typed by hand kept (A1 TITLE-1).", Suite.Said);
                Dictionary<string, string> cells = Cells(doc, In<BlockReference>(doc, paper).Single());
                Assert.Equal("Riverside Park", cells["PROJECT"]);
                Assert.Equal("Planting Plan", cells["TITLE-1"]);
            });
        }
    }
}
