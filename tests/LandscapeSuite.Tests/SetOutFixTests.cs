using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.SetOut;
using LandscapeSuite.Drawing.Types;
using LandscapeSuite.UI;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class SetOutFixTests : IClassFixture<SetOutFixTests.Items>
    {
        /// <summary>The project the jobs run in: a bench on a Furniture tree (made when the library has none yet).</summary>
        public sealed class Items : LibraryTrees
        {
            internal readonly string Pid, Bench;

            public Items() : base(("Furniture", 2, "L-FURN"))
            {
                Pid = Db.CreateProject("sof", "Set Out and Fixings", "", "").Id;
                Bench = Item("Furniture", "Bench Oak");
            }
        }

        readonly string _bench;

        public SetOutFixTests(Items project)
        {
            Db.SetCurrentProject(project.Pid);
            _bench = project.Bench;
        }

        /// <summary>A bench piece of an 1800 × 600 seat size whose Construction is root fixed, its block made as a
        /// symbol cell makes it (MadeFor, SizeBlockDefs.Ensure) and wearing its size's id; the reference's id.</summary>
        ObjectId RootFixedBench(Database db)
        {
            Assert.True(Db.SetJobBlockSizes(_bench, new List<BlockSize> { new BlockSize
                { Id = "b1800", L = "1800", W = "600", Thickness = "450", Unit = "mm", Construction = "shelf=seat\nslot.fix=root" } }));
            BlockSize size = Db.GetBlockSizes(_bench).Single();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var made = FurnitureShapes.MadeFor(size, out string why);
                Assert.True(made != null, why);
                var def = new BlockDef { Id = _bench, CategoryId = Db.BlockJobFirst(_bench).CategoryId, Name = "Bench Oak", Domain = "furn", MadeBlock = made };
                var br = Add(db, tr, new BlockReference(Point3d.Origin, SizeBlockDefs.Ensure(db, tr, def)));
                SizePieces.WriteTags(db, tr, br, _bench, "Bench Oak", new[] { "V:b1800", "FR:ext" });
                tr.Commit();
                return br.ObjectId;
            }
        }

        static List<string> Tags(Database db, ObjectId piece)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                SizePieces.ReadTags(tr.GetObject(piece, OpenMode.ForRead), out _, out _, out List<string> tags);
                return tags;
            }
        }

        // LSFIXCHANGE (Health's Change the fixing, queued as its row queues it; Surface Bolted answered): the
        // root-fixed bench on the extended root is stamped bolted (FX:bolted) and leaves the extended root.
        [Fact]
        public void FixChangeStampsAPieceWithAnotherFixing()
        {
            InDrawing("fixchange.dwg", db =>
            {
                ObjectId piece = RootFixedBench(db);
                SizeHealth.Door("sizes:fixchange:" + HandleOf(piece));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSFIXCHANGE", "SurfaceBolted"));
                List<string> tags = Tags(db, piece);
                Assert.Contains("FX:bolted", tags);
                Assert.DoesNotContain("FR:ext", tags);
                Assert.Contains("1 piece is now Surface Bolted — its size is unchanged", Suite.Said);
            });
        }

        /// <summary>A 10 m line and a one-circle block 2 m off it at chainage 5 m, set out from the line with
        /// dimensions as Dimension From a Line writes it (SetOutFromActs.WriteDims); the line then moved 1 m up, so
        /// the thing reads as set out from a moved line. The block's id; the line's handle.</summary>
        static ObjectId SetOutFromMovedLine(Database db, out ObjectId line)
        {
            line = DrawPolyline(db, false, 0, 0, 10000, 0);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = Add(db, tr, new BlockReference(new Point3d(5000, 2000, 0), CircleBlock(db, tr, "Tree", 100)));
                var q = new SetOutFromActs.DimRequest { Line = line, Mode = DimMode.Dimensions };
                q.Things.Add(br.ObjectId);
                SetOutFromActs.WriteDims(db, tr, q);
                ((Entity)tr.GetObject(line, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(new Vector3d(0, 1000, 0)));
                Assert.Equal(FromVerdict.LineMoved, Verdict(db, tr));
                tr.Commit();
                return br.ObjectId;
            }
        }

        static FromVerdict Verdict(Database db, Transaction tr) => SetOutFromActs.Judge(db, tr, SetOutRead.Read(db, tr)).Single().Verdict;

        static Point3d At(Database db, ObjectId id) => Read<BlockReference>(db, id).Position;

        // LSSETOUTFOLLOW (Health's Follow on a From a Moved Line row, queued by its door): the line moved 1 m up,
        // the tree follows it to the same chainage and offset (5000, 3000) and reads fresh again.
        [Fact]
        public void SetOutFollowPutsAThingBackFromItsMovedLine()
        {
            InDrawing("setoutfollow.dwg", db =>
            {
                ObjectId tree = SetOutFromMovedLine(db, out _);
                SetOutHealth.Door("setout:follow1:" + HandleOf(tree));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSETOUTFOLLOW"));
                Assert.True(At(db, tree).DistanceTo(new Point3d(5000, 3000, 0)) < 1e-6);
                using (var tr = db.TransactionManager.StartTransaction()) Assert.Equal(FromVerdict.Fresh, Verdict(db, tr));
                Assert.Contains("1 thing is back at the chainage and offset from the line as it is now", Suite.Said);
            });
        }

        // LSSETOUTKEEP (Health's Keep As Is on the same row, queued): the tree stays at (5000, 2000), its stamp
        // takes the new 1 m offset and it reads fresh.
        [Fact]
        public void SetOutKeepTakesTheNewOffset()
        {
            InDrawing("setoutkeep.dwg", db =>
            {
                ObjectId tree = SetOutFromMovedLine(db, out _);
                SetOutHealth.Door("setout:keep:" + HandleOf(tree));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSETOUTKEEP"));
                Assert.True(At(db, tree).DistanceTo(new Point3d(5000, 2000, 0)) < 1e-6);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    FromJudged j = SetOutFromActs.Judge(db, tr, SetOutRead.Read(db, tr)).Single();
                    Assert.Equal(FromVerdict.Fresh, j.Verdict);
                    Assert.Equal(1000, Math.Abs(j.Stamp.Off), 3);
                }
                Assert.Contains("1 setting out kept as found", Suite.Said);
            });
        }

        /// <summary>A one-circle block at (x, y) numbered as a setting-out point as LSSOP numbers a pick
        /// (SetOutActs.WriteMarks, the drawing showing tags and table: its number and its marker drawn on it); the block's id.</summary>
        static ObjectId NumberedTree(Database db, double x, double y)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = Add(db, tr, new BlockReference(new Point3d(x, y, 0), CircleBlock(db, tr, "Tree", 100)));
                var q = new SetOutActs.MarkRequest { NewShows = SetOutShows.Both };
                q.Things.Add(br.ObjectId);
                SetOutActs.WriteMarks(db, tr, q, out _);
                tr.Commit();
                return br.ObjectId;
            }
        }

        static SetOutReading SetOut(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction()) return SetOutRead.Read(db, tr);
        }

        /// <summary>A set-out command typed with the suite's palette open, as in AutoCAD: the palette is a WPF window
        /// that cannot be built here, so a bare one stands in for it while the command runs.</summary>
        static CommandOutcome Typed(string command, params string[] answers)
        {
            PluginEntry.View = (SuitePalette)FormatterServices.GetUninitializedObject(typeof(SuitePalette));
            try { return Suite.RunLicensed(command, answers); }
            finally { PluginEntry.View = null; }
        }

        // LSSOP on a drawing never set out: its first press records Both, numbers the two spots clicked and draws
        // their markers (World asked for once, as the drawing has no system yet).
        [Fact]
        public void FirstSoPointsSetsBothAndDrawsTheMarkers()
        {
            InDrawing("sopfirst.dwg", db =>
            {
                Assert.Equal(CommandOutcome.Ended, Typed("LSSOP", "1000,1000", "4000,1000", "", "World"));
                SetOutReading r = SetOut(db);
                Assert.Equal(SetOutShows.Both, r.Shows);
                Assert.Equal(2, r.Markers.Count);
                Assert.Contains("This drawing is set out from now on: it shows tags and a table (Both)", Suite.Said);
            });
        }

        // LSSOSHOWS on a drawing with no points: Enter takes Both, then a Survey Base at 1000,1000 read as E500000
        // N200000; the system asked for is kept on the drawing with the shows, for the next press to read.
        [Fact]
        public void SoShowsKeepsTheSystemOnADrawingWithNoPoints()
        {
            InDrawing("soshows.dwg", db =>
            {
                Assert.Equal(CommandOutcome.Ended, Typed("LSSOSHOWS", "", "Base", "1000,1000", "500000", "200000", ""));
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    Assert.Equal(SetOutShows.Both, SetOutStore.ShowsOf(db, tr));
                    Assert.Equal(ReadsIn.Base, CoordTags.ReadSystem(db, tr).Kind);
                }
            });
        }

        // LSSOFOLLOW (Health's Follow on the Out of Step row, queued by its door): a numbered tree moved 3 m
        // east, its marker follows it to where it stands now.
        [Fact]
        public void SoFollowBringsAMarkerBackOntoItsMovedPoint()
        {
            InDrawing("sofollow.dwg", db =>
            {
                ObjectId tree = NumberedTree(db, 1000, 1000);
                string h = HandleOf(tree);
                SetOutMarker was = SetOut(db).MarkerOf(h);
                Assert.True(new Point2d(was.X, was.Y).GetDistanceTo(new Point2d(1000, 1000)) < 1e-6);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    ((Entity)tr.GetObject(tree, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(new Vector3d(3000, 0, 0)));
                    tr.Commit();
                }
                SetOutHealth.Door("setout:follow");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSOFOLLOW"));
                SetOutMarker now = SetOut(db).MarkerOf(h);
                Assert.True(new Point2d(now.X, now.Y).GetDistanceTo(new Point2d(4000, 1000)) < 1e-6);
                Assert.Contains("Follow: ", Suite.Said);
            });
        }

        // LSSOTAKEOUT (Health's Take Them Out on the Without a Coordinate Tag row, queued; Yes answered): the
        // numbered tree loses its number and its marker; the tree stays.
        [Fact]
        public void SoTakeOutTakesAPointsNumberAndMarkerOff()
        {
            InDrawing("sotakeout.dwg", db =>
            {
                ObjectId tree = NumberedTree(db, 1000, 1000);
                Assert.NotNull(SetOut(db).MarkerOf(HandleOf(tree)));
                SetOutHealth.Door("setout:takeout:untagged");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSOTAKEOUT", "Yes"));
                SetOutReading r = SetOut(db);
                Assert.Empty(r.Things);
                Assert.Null(r.MarkerOf(HandleOf(tree)));
                Assert.False(Read<BlockReference>(db, tree).IsErased);
            });
        }

        // LSSOEDGE (Slivers at a Bed Edge's Move the Edge to the Joint, queued by its door with the sliver's
        // area|edge|shift; Yes answered): a 3 × 2 m bed hatched from its outline, its east edge moved 50 east onto
        // the joint: the outline's two east corners stand at x 3050, the others stay.
        [Fact]
        public void SoEdgeMovesABedEdgeOntoTheJoint()
        {
            InDrawing("soedge.dwg", db =>
            {
                ObjectId outline = DrawPolyline(db, true, 0, 0, 3000, 0, 3000, 2000, 0, 2000);
                string bed;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var hatch = Add(db, tr, new Hatch { Associative = true });
                    hatch.AppendLoop(HatchLoopTypes.External, new ObjectIdCollection { outline });
                    bed = hatch.Handle.ToString();
                    tr.Commit();
                }
                SetOutHealth.Door("setout:edge:" + bed + "|3000|0|3000|2000|-50");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSOEDGE", "Yes"));
                var pl = Read<Polyline>(db, outline);
                Assert.Equal(new[] { 0.0, 3050, 3050, 0 }, Enumerable.Range(0, 4).Select(i => pl.GetPoint2dAt(i).X).ToArray());
                Assert.Equal(new[] { 0.0, 0, 2000, 2000 }, Enumerable.Range(0, 4).Select(i => pl.GetPoint2dAt(i).Y).ToArray());
                Assert.Contains("the edge is on the joint", Suite.Said);
            });
        }
    }
}
