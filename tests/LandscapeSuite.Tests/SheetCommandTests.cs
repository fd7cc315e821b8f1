using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class SheetCommandTests
    {
        /// <summary>A project open with one drawing of it saved on disk, which is opened in front and drawn into
        /// (<see cref="Drawings.InProjectDrawing"/>).</summary>
        static void InDrawing(string file, Action<Project, string, Document> job) =>
            InProjectDrawing("kb", "Sheets", file, Path.GetFileNameWithoutExtension(file), job);

        static Entity[] In(Database db, ObjectId space)
        {
            using (var tr = db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(space, OpenMode.ForRead))
                    .Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToArray();
        }

        // LSXREFRELATIVE typed in a sheet: an xref saved by a full path that is gone but whose file lies beside the
        // sheet is re-pointed by a relative path; one found nowhere keeps its path and is named.
        [Fact]
        public void XrefRelativeRepointsFullPaths()
        {
            InDrawing("sheet.dwg", (p, path, doc) =>
            {
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), "plan.dwg"), "");
                ObjectId plan, trees;
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);
                    plan = bt.Add(new BlockTableRecord { Name = "plan", PathName = @"C:\Jobs\Work\plan.dwg" });
                    trees = bt.Add(new BlockTableRecord { Name = "trees", PathName = @"C:\Jobs\Work\trees.dwg" });
                    tr.Commit();
                }
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.XrefRelative));
                Assert.Contains("Make the Paths Relative › 1 xref re-pointed by a relative path · 1 left as they were (trees: not found, or on another drive)", Suite.Said);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Assert.Equal(@".\plan.dwg", ((BlockTableRecord)tr.GetObject(plan, OpenMode.ForRead)).PathName);
                    Assert.Equal(@"C:\Jobs\Work\trees.dwg", ((BlockTableRecord)tr.GetObject(trees, OpenMode.ForRead)).PathName);
                }
            });
        }

        // LSREVCLOUDS as the palette's Propose the Clouds batch queues it: a sheet file's issued sheet kept a tree of
        // the plan inside its cut that the plan no longer counts, so a cloud rings the spot on the sheet's paper, seen
        // through its viewport at 1:100, on the next letter's layer with the letter in its triangle, tagged with the sheet.
        [Fact]
        public void RevCloudsRingWhatLeftAnIssuedCut()
        {
            InDrawing("sheet.dwg", (p, path, doc) =>
            {
                ObjectId paper;
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var lo = (Layout)tr.GetObject(LayoutManager.Current.CreateLayout("A1"), OpenMode.ForWrite);
                    lo.Initialize();
                    paper = lo.BlockTableRecordId;
                    var vp = (Viewport)tr.GetObject(lo.GetViewports()[1], OpenMode.ForWrite);
                    vp.CenterPoint = new Point3d(200, 150, 0);
                    vp.Width = 300;
                    vp.Height = 200;
                    vp.ViewCenter = new Point2d(15000, 10000);
                    vp.CustomScale = 0.01;
                    tr.Commit();
                }
                DrawingRole.Set(path, DrawingRole.Sheet);
                Assert.True(Db.AddSheet(p.Id, path, "A1", "L-101", "Planting"));
                ProjectSheet sheet = Db.GetSheets(p.Id).Single();
                Db.AddRevision(p.Id, "A", "", "First issue", "kb");
                Db.IssueSheets(new[] { sheet.Id }, "A", "Issued");
                string plan = Path.Combine(Path.GetDirectoryName(path), "plan.dwg");
                Db.SetSetting(IssueFiles.CutKey + sheet.Id, IssueFiles.ItemsJson("A", new Dictionary<string, List<string[]>>
                    { { plan, new List<string[]> { new[] { "Oak", "2F@12000,9000,500" } } } }));

                ActCommands.Run(ActCommands.RevClouds, () => RevClouds.ProposeHere());
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.RevClouds));
                Assert.Contains("1 cloud proposed on 1 sheet (L-REV-B)", Suite.Said);
                Entity[] ours = In(doc.Database, paper).Where(e => e.GetXDataForApplication(RevClouds.App) != null).ToArray();
                Assert.Equal(3, ours.Length);
                var cloud = (Polyline)ours[0];
                Extents3d box = cloud.GeometricExtents;
                Assert.True(cloud.Closed && box.MinPoint.X < 170 && box.MaxPoint.X > 170 && box.MinPoint.Y < 140 && box.MaxPoint.Y > 140);
                Assert.Equal(sheet.Id, ours[0].GetXDataForApplication(RevClouds.App).AsArray()[1].Value);
                Assert.Equal("B", ours.OfType<DBText>().Single().TextString);
                Assert.True(ours.All(e => e.Layer == "L-REV-B"));
            });
        }
    }
}
