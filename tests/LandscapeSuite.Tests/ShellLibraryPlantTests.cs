using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Codes;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Data;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    /// <summary>Jobs of the suite shell, Many Seats, the library's codes and block definitions, and the plants.</summary>
    [Collection("Suite")]
    public class ShellLibraryPlantTests
    {
        static ObjectId Layer(Database db, Transaction tr, string name)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            var l = new LayerTableRecord { Name = name };
            ObjectId id = lt.Add(l);
            tr.AddNewlyCreatedDBObject(l, true);
            return id;
        }

        // LSPREVIEWTIDY: a drawing opened with the old dry run's preview layer is tidied on the next idle moment, as
        // its own command: the marks on the layer go, then the layer; the rest of the drawing stays.
        [Fact]
        public void PreviewLeftoversAreErasedWithTheirLayer()
        {
            InDrawing("na-preview.dwg", (db, tr) =>
            {
                ObjectId layer = Layer(db, tr, "L-ANNO-X-PREVIEW");
                Add(db, tr, new Line(Point3d.Origin, new Point3d(100, 0, 0)) { LayerId = layer });
                Add(db, tr, new Circle(Point3d.Origin, Vector3d.ZAxis, 50));
            }, doc =>
            {
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSPREVIEWTIDY"));
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Assert.False(((LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead)).Has("L-ANNO-X-PREVIEW"));
                    Assert.IsType<Circle>(ModelSpace<Entity>(doc.Database, tr).Single());
                }
            });
        }

        // A line on the preview layer inside a block's definition is no mark of the dry run's: Tidy leaves the layer
        // the block still draws on.
        [Fact]
        public void PreviewTidyKeepsALayerABlockStillUses()
        {
            InDrawing("na-preview-block.dwg", (db, tr) =>
            {
                ObjectId layer = Layer(db, tr, "L-ANNO-X-PREVIEW");
                Add(db, tr, new Line(Point3d.Origin, new Point3d(100, 0, 0)) { LayerId = layer }, CircleBlock(db, tr, "tree", 50));
            }, doc =>
            {
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSPREVIEWTIDY"));
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                    Assert.True(((LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead)).Has("L-ANNO-X-PREVIEW"));
            });
        }

        // LSCOMMENTBIND / LSCOMMENTUNBIND: Sheet binds every comment with a spot in this drawing as a revision cloud
        // and its delta on the revision's layer, stamped with the comment's number; Unbind's Sheet takes out exactly
        // what Bind wrote and leaves the user's own lines.
        [Fact]
        public void BindDrawsTheCommentsCloudsAndUnbindTakesThemOut()
        {
            Suite.Start();
            Db.EnsureCreated();
            string before = Db.CurrentProjectId();
            Project p = Db.CreateProject("NA1", "NA1 Comments", "", "");
            ManySeats.Set(true);
            try
            {
                InDrawing("na-bind.dwg", (db, tr) => Add(db, tr, new Line(Point3d.Origin, new Point3d(10, 10, 0))), doc =>
                {
                    CommentLine snap = CommentStore.NewLine(CommentLine.Snap);
                    snap.Words = "Widen the path";
                    snap.Spots.Add(new CommentSpot { Drawing = doc.Name, X0 = 1000, Y0 = 2000, X1 = 5000, Y1 = 4000 });
                    Comment c = CommentStore.Create(Db.ProjectFileOf(p.Id), snap, null, null, out string why);
                    Assert.True(c != null, why);

                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOMMENTBIND", "Sheet"));
                    Assert.Contains("1 comment bound into na-bind as Rev ", Suite.Said);
                    Database db = doc.Database;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var ours = ModelSpace<Entity>(db, tr).Where(e => e.GetXDataForApplication("LS_COMMENT") != null).ToList();
                        Assert.Equal(2, ours.Count);
                        Assert.All(ours, e => Assert.Equal(c.Number.ToString(), Convert.ToString(e.GetXDataForApplication("LS_COMMENT").AsArray()[1].Value)));
                        Assert.All(ours, e => Assert.Equal(ours[0].Layer, e.Layer));
                        Assert.Contains(" cloud on " + ours[0].Layer + " ", Suite.Said);
                        var cloud = ours.OfType<Polyline>().Single();
                        Assert.True(cloud.Closed);
                        Assert.Equal(new Point3d(1000, 2000, 0), cloud.GeometricExtents.MinPoint, new PointNear(200));
                        var delta = ours.OfType<BlockReference>().Single();
                        Assert.Equal("LS_REVDELTA", delta.Name);
                        Assert.Contains(delta.AttributeCollection.Cast<ObjectId>().Select(a => ((AttributeReference)tr.GetObject(a, OpenMode.ForRead)).TextString), t => t == c.No);
                    }

                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOMMENTUNBIND", "Sheet"));
                    Assert.Contains("1 comment's bound cloud taken out of na-bind", Suite.Said);
                    using (var tr = db.TransactionManager.StartTransaction())
                        Assert.IsType<Line>(ModelSpace<Entity>(db, tr).Single());
                });
            }
            finally { ManySeats.Set(false); Db.SetCurrentProject(before ?? ""); }
        }

        // LSBLOCKTIDY typed: two definitions marked as the same item and look that draw alike are one: the placed one
        // of the second copy is re-pointed to the first (nothing moves) and the second copy is purged.
        [Fact]
        public void BlockTidyMergesCopiesThatDrawAlike()
        {
            InDrawing("na-tidy.dwg", (db, tr) =>
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                string mark = new PlacementDefs.Mark { Item = "na-ash", Look = "sym:na" }.Format();
                foreach (string name in new[] { "Ash A", "Ash B" })
                {
                    var def = new BlockTableRecord { Name = name, Comments = mark };
                    ObjectId id = bt.Add(def);
                    tr.AddNewlyCreatedDBObject(def, true);
                    Add(db, tr, new Circle(Point3d.Origin, Vector3d.ZAxis, 500), id);
                    Add(db, tr, new BlockReference(new Point3d(name == "Ash A" ? 0 : 3000, 0, 0), id));
                }
            }, doc =>
            {
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSBLOCKTIDY"));
                Assert.Contains("LSBLOCKTIDY: 0 readable names given, 1 copy merged (1 placed ones re-pointed, nothing moved) — one Ctrl+Z.", Suite.Said);
                Database db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    Assert.False(bt.Has("Ash B"));
                    var refs = ModelSpace<Entity>(db, tr).OfType<BlockReference>().ToList();
                    Assert.All(refs, r => Assert.Equal(bt["Ash A"], r.BlockTableRecord));
                    Assert.Equal(new[] { 0.0, 3000.0 }, refs.Select(r => r.Position.X).OrderBy(x => x));
                }
            });
        }

        // LSCLOSEGAPS / LSCODELETGO, queued as the Close the Gaps window queues them: closing the gaps slides TR-3 and
        // TR-4 up to TR-2 and TR-3; a code that never went out on an issue is not let go (Close the Gaps moves it).
        [Fact]
        public void CodeGapsCloseAndAnUnissuedCodeIsNotLetGo()
        {
            Suite.Start();
            Db.EnsureCreated();
            string before = Db.CurrentProjectId();
            Db.CreateProject("NA2", "NA2 Codes", "", "");
            try
            {
                Db.RecordProjectCodes(new List<Db.CodeAssignment>
                {
                    new Db.CodeAssignment { BlockId = "na-a", Code = "TR-1", ItemName = "Ash" },
                    new Db.CodeAssignment { BlockId = "na-b", Code = "TR-3", ItemName = "Beech" },
                    new Db.CodeAssignment { BlockId = "na-c", Code = "TR-4", ItemName = "Cherry" },
                });
                GapResult res = null;
                ActCommands.Run("LSCLOSEGAPS", () => res = Db.CloseGaps(""));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCLOSEGAPS"));
                Assert.True(res.Ok, res.Blocked);
                Assert.Equal("Other Codes \u00b7 1 gap closed \u00b7 2 codes slid", res.Line);
                Assert.Equal(new Dictionary<string, string> { ["na-a"] = "TR-1", ["na-b"] = "TR-2", ["na-c"] = "TR-3" }, Codes());

                ActCommands.Run("LSCODELETGO", () => res = Db.LetGo("TR-2"));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCODELETGO"));
                Assert.False(res.Ok);
                Assert.Equal("TR-2 never went out on an issue; Close the Gaps moves it.", res.Blocked);
                Assert.Equal("TR-2", Codes()["na-b"]);
            }
            finally { Db.SetCurrentProject(before ?? ""); }
        }

        sealed class PointNear : IEqualityComparer<Point3d>
        {
            readonly double _tol;
            internal PointNear(double tol) { _tol = tol; }
            public bool Equals(Point3d a, Point3d b) => a.DistanceTo(b) <= _tol;
            public int GetHashCode(Point3d p) => 0;
        }
    }
}
