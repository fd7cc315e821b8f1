using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Laying;
using LandscapeSuite.Drawing.Kerbs;
using LandscapeSuite.Data;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Kerbs;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class RunShapeTests : IClassFixture<RunShapeTests.Kerbs>
    {
        /// <summary>The project the runs are laid in: a kerb (Kerb HB2, 125 × 255 × 915) on a Hardscape tree's Kerbs
        /// shelf. The tree is made here when the library has none yet, and taken out again at the end.</summary>
        public sealed class Kerbs : LibraryTrees
        {
            internal readonly string Pid, Kerb;

            public Kerbs() : base(("Hardscape", 2, "L-SITE"))
            {
                Pid = Db.CreateProject("runs", "Runs", "", "").Id;
                Kerb = Item("Hardscape", "Kerb HB2");
            }
        }

        readonly string _kerb;

        public RunShapeTests(Kerbs project)
        {
            Db.SetCurrentProject(project.Pid);
            _kerb = project.Kerb;
        }

        // ---- jobs ----

        static void Dump(Database db, string what)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Console.WriteLine("== " + what);
                foreach (var r in RunRecords.ReadAll(db, tr)) Console.WriteLine("REC " + r.Name + " side " + r.Side + " extra " + r.Extra + " pieces " + r.Pieces.Count);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId i in ms) { var e = (Entity)tr.GetObject(i, OpenMode.ForRead); Console.WriteLine("ENT " + e.GetType().Name + " " + e.Layer + " " + e.Handle);
                  if (e is BlockReference br) { var b = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead); Console.WriteLine("  BLK " + b.Name + " n=" + b.Cast<ObjectId>().Count()); foreach (ObjectId j in b) { var x=(Entity)tr.GetObject(j, OpenMode.ForRead); Console.WriteLine("    " + x.GetType().Name + " " + (x is Polyline q ? " area " + q.Area + " ext " + q.GeometricExtents.MinPoint + " " + q.GeometricExtents.MaxPoint : "")); } } }
            }
        }

        /// <summary>A kerb run round the first edge of a closed area outline, hosted by it, as Round an Edge lays
        /// each picked chain (its face set off by the kerb's width, the host stamped, KerbRun.LayNew); the face's id.</summary>
        ObjectId EdgeRun(Database db, ObjectId area)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ent = (Entity)tr.GetObject(area, OpenMode.ForRead);
                var ask = new KerbEdgeRun.Ask { Item = Db.BlockJobFirst(_kerb), VariantKey = KerbKey };
                List<KerbLoop> loops = KerbEdgeRun.AreaBulgeLoops(ent);
                var picked = new HashSet<string>();
                KerbEdges.Toggle(picked, 0, 0);
                EdgeChain c = KerbEdges.Chains(loops, picked).Single();
                Polyline face = KerbEdgeRun.FaceOf(loops, c, 125, false);
                Add(db, tr, face);
                var host = RunHost.ForKerb(HandleOf(area), RunHostStamp.Print(db, ent), c.Keys, 125, 0, RunHost.KindOf(KerbSpec.Of(KerbKey, null)), false);
                host.Side = KerbEdgeRun.BackSide(face, loops, 125, false);
                RunHostStamp.Write(db, tr, face, host);
                Assert.True(KerbRun.LayNew(db, tr, face, ask, host, "edge"));
                tr.Commit();
                return face.ObjectId;
            }
        }

        static HostVerdict Verdict(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction()) return HostedRuns.Read(db, tr).Single().Verdict;
        }

        static void Move(Database db, ObjectId id, double dy)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(new Vector3d(0, dy, 0)));
                tr.Commit();
            }
        }

        /// <summary>The run's record (the drawing's only run) and the extents of its pieces' block.</summary>
        static RunRecord Laid(Database db, out Extents3d pieces)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                RunRecord rec = RunRecords.ReadAll(db, tr).Single();
                var br = (BlockReference)tr.GetObject(RunRecords.ByHandle(db, rec.Pieces[0].Handle), OpenMode.ForRead);
                pieces = new Extents3d();
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead))
                    pieces.AddExtents(((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents);
                return rec;
            }
        }

        // LSRUNFLIP (typed, the run's face picked): a 10 m kerb run laid with its back on the left (pieces at
        // y 0..125) is laid again the other way about its line: side -1 in its record, pieces at y -125..0.
        [Fact]
        public void RunFlipLaysTheRunOnTheOtherSide()
        {
            InDrawing("runflip.dwg", db =>
            {
                ObjectId face = LayKerbRun(db, _kerb, 0, 0, 10000, 0);
                Laid(db, out Extents3d before);
                Assert.Equal(125, before.MaxPoint.Y, 6);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRUNFLIP", HandleOf(face)));
                RunRecord rec = Laid(db, out Extents3d after);
                Assert.Equal(-1, rec.Side);
                Assert.Equal(-125, after.MinPoint.Y, 6);
                Assert.Equal(0, after.MaxPoint.Y, 6);
                Assert.Contains("Kerb HB2 KH12.525.5915 laid again on its face: 11 pieces (1 cut) · 10.00 m · its back now on its right", Suite.Said);
            });
        }

        // LSRUNPIECE (typed: the run, a point on it, Upstand, 0): the upstand is taken down to flush from the
        // clicked chainage on, kept in the run's rule (150 from 0, 0 from 5000).
        [Fact]
        public void RunPieceSetsAnUpstandFromTheClickOn()
        {
            InDrawing("runpiece.dwg", db =>
            {
                ObjectId face = LayKerbRun(db, _kerb, 0, 0, 10000, 0);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRUNPIECE", HandleOf(face), "5000,0", "Upstand", "0"));
                Assert.Contains(";up=0:150,5000:0;", Laid(db, out _).Extra);
                Assert.Contains("its upstand 0 mm from there on · one Ctrl+Z takes it back.", Suite.Said);
            });
        }

        // LSRELAYRUN (typed, a piece of the run picked): after its face was moved 1000 up, the kerb run is
        // laid again on the face where it stands now, into the same reference.
        [Fact]
        public void RelayRunLaysAKerbRunOnItsMovedFace()
        {
            InDrawing("relayrun.dwg", db =>
            {
                ObjectId face = LayKerbRun(db, _kerb, 0, 0, 10000, 0);
                string piece = Laid(db, out _).Pieces[0].Handle;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    ((Entity)tr.GetObject(face, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(new Vector3d(0, 1000, 0)));
                    tr.Commit();
                }
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRELAYRUN", piece));
                RunRecord rec = Laid(db, out Extents3d now);
                Assert.Equal(piece, rec.Pieces[0].Handle);
                Assert.Equal(1000, now.MinPoint.Y, 6);
                Assert.Equal(1125, now.MaxPoint.Y, 6);
            });
        }

        // LSRUNSECTION (typed: the run, where the detail goes): the kerb's section is drawn as a 1:10 detail on
        // the detail layer, beside the run.
        [Fact]
        public void RunSectionDrawsTheKerbsDetail()
        {
            InDrawing("runsection.dwg", db =>
            {
                ObjectId face = LayKerbRun(db, _kerb, 0, 0, 10000, 0);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRUNSECTION", HandleOf(face), "2000,-3000"));
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var detail = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                        .Cast<ObjectId>().Select(i => (Entity)tr.GetObject(i, OpenMode.ForRead)).Where(e => e.Layer == "L-DETL-KERB").ToList();
                    Assert.Equal(7, detail.Count);
                    Assert.Contains(detail.OfType<DBText>(), t => t.TextString.Contains("KH12.525.5915"));
                }
                Assert.Contains("Kerb Section · KH12.525.5915 drawn for a 1:10 detail (7 objects on L-DETL-KERB)", Suite.Said);
            });
        }

        // LSRUNFOLLOW (Health's Follow, queued as its row queues it): a kerb round an area's edge, the area moved
        // 1000 up: the run's face is set off the moved edge again (y -125 → 875), its pieces laid on it, host fine.
        [Fact]
        public void RunFollowLaysAHostedRunOnItsMovedHost()
        {
            InDrawing("runfollow.dwg", db =>
            {
                ObjectId area = DrawPolyline(db, true, 0, 0, 10000, 0, 10000, 5000, 0, 5000);
                ObjectId face = EdgeRun(db, area);
                Move(db, area, 1000);
                Assert.Equal(HostVerdict.Moved, Verdict(db));
                ActCommands.Run("LSRUNFOLLOW", () => HostedRuns.Follow(null));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRUNFOLLOW"));
                Assert.Equal(HostVerdict.Fine, Verdict(db));
                using (var tr = db.TransactionManager.StartTransaction())
                    Assert.Equal(875, ((Polyline)tr.GetObject(face, OpenMode.ForRead)).GetPoint2dAt(0).Y, 6);
                Laid(db, out Extents3d pieces);
                Assert.Equal(875, pieces.MinPoint.Y, 6);
                Assert.Equal(1000, pieces.MaxPoint.Y, 6);
                Assert.Contains("Follow · 1 run is back at its host", Suite.Said);
            });
        }

        // LSRUNKEEP (Health's Keep As Is, queued): the area moved, the run stays where it is and takes the host
        // as it stands now, so it no longer reads as moved.
        [Fact]
        public void RunKeepTakesTheMovedHostAsItStands()
        {
            InDrawing("runkeep.dwg", db =>
            {
                ObjectId area = DrawPolyline(db, true, 0, 0, 10000, 0, 10000, 5000, 0, 5000);
                ObjectId face = EdgeRun(db, area);
                Move(db, area, 1000);
                ActCommands.Run("LSRUNKEEP", () => HostedRuns.Keep(null));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRUNKEEP"));
                Assert.Equal(HostVerdict.Fine, Verdict(db));
                using (var tr = db.TransactionManager.StartTransaction())
                    Assert.Equal(-125, ((Polyline)tr.GetObject(face, OpenMode.ForRead)).GetPoint2dAt(0).Y, 6);
                Assert.Contains("Keep As Is · 1 run stays where it is", Suite.Said);
            });
        }

        // LSRUNLETGO (Health's Let Go, queued): the area erased, the run keeps its place and loses its host stamp.
        [Fact]
        public void RunLetGoClearsAGoneHost()
        {
            InDrawing("runletgo.dwg", db =>
            {
                ObjectId area = DrawPolyline(db, true, 0, 0, 10000, 0, 10000, 5000, 0, 5000);
                ObjectId face = EdgeRun(db, area);
                using (var tr = db.TransactionManager.StartTransaction()) { tr.GetObject(area, OpenMode.ForWrite).Erase(); tr.Commit(); }
                Assert.Equal(HostVerdict.Missing, Verdict(db));
                ActCommands.Run("LSRUNLETGO", () => HostedRuns.LetGo(null));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRUNLETGO"));
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    Assert.Empty(HostedRuns.Read(db, tr));
                    Assert.Null(RunHostStamp.Read((Entity)tr.GetObject(face, OpenMode.ForRead)));
                }
                Assert.Contains("Let Go · 1 run keeps its place and no longer has a host.", Suite.Said);
            });
        }

        // LSSHAPEGRID (Health's Put It on the Grid, queued as its row queues it): a 1200 × 600 shape laid on a
        // 600 stack-bond field and then moved (130, 40) goes onto the grid: its middle on a joint along (1200 wide
        // keeps whole tiles) and a tile centre across (600 high), so it stands where it was laid and its record follows.
        [Fact]
        public void ShapeGridPutsAMovedShapeBackOnTheTileGrid()
        {
            InDrawing("shapegrid.dwg", db =>
            {
                ObjectId field = HardscapeArea(db, 0, 0, 6000, 6000, new LaySpec(LayBond.Stack, 600, 600));
                ObjectId line = MovedShape(db, field, "g1", "Pad", 1200, 1200, 2400, 1800, new Vector3d(130, 40, 0));
                ActCommands.Run(ActCommands.ShapeGrid, () => ShapeHealth.PutOnGrid(Application.DocumentManager.MdiActiveDocument, "g1"));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.ShapeGrid));
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var pl = (Polyline)tr.GetObject(line, OpenMode.ForRead);
                    Assert.Equal(new Point2d(1200, 1200), pl.GetPoint2dAt(0));
                    ShapeRecord rec = ShapeWriter.RecordOf(tr, db, HandleOf(line));
                    Assert.Equal(1200, rec.LineFirst.Value.X, 6);
                    Assert.Equal(1200, rec.Drawn[0].X, 6);
                    Assert.Equal(1200, rec.Drawn[0].Y, 6);
                }
                Assert.Contains("Pad on the grid (a joint along, a tile centre across), moved 136", Suite.Said);
            });
        }

        // A 1000 × 600 shape moved (130, 40) keeps the larger end pieces: a joint on its middle along leaves 500 at
        // each end where a tile centre would leave 200, so it goes back 30 onto the joint, and 40 onto a tile centre across.
        [Fact]
        public void ShapeGridKeepsTheLargerEndPieces()
        {
            InDrawing("shapegrid-ends.dwg", db =>
            {
                ObjectId field = HardscapeArea(db, 0, 0, 6000, 6000, new LaySpec(LayBond.Stack, 600, 600));
                ObjectId line = MovedShape(db, field, "g2", "Bed", 1200, 1200, 2200, 1800, new Vector3d(130, 40, 0));
                ActCommands.Run(ActCommands.ShapeGrid, () => ShapeHealth.PutOnGrid(Application.DocumentManager.MdiActiveDocument, "g2"));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.ShapeGrid));
                using (var tr = db.TransactionManager.StartTransaction())
                    Assert.Equal(new Point2d(1300, 1200), ((Polyline)tr.GetObject(line, OpenMode.ForRead)).GetPoint2dAt(0));
                Assert.Contains("Bed on the grid (a joint along, a tile centre across), moved 50", Suite.Said);
            });
        }
    }
}
