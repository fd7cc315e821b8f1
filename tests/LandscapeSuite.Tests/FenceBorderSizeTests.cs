using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Kerbs;
using LandscapeSuite.Drawing.Laying;
using LandscapeSuite.Drawing.Types;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class FenceBorderSizeTests : IClassFixture<FenceBorderSizeTests.Items>
    {
        /// <summary>The project the jobs run in: a kerb (Kerb HB2, 125 × 255 × 915) on a Hardscape tree. The tree
        /// is made here when the library has none yet, and taken out again at the end.</summary>
        public sealed class Items : LibraryTrees
        {
            internal readonly string Pid, Kerb, Fence, Sett, Bench;

            public Items() : base(("Hardscape", 2, "L-SITE"), ("Furniture", 2, "L-FURN"))
            {
                Pid = Db.CreateProject("fbs", "Fences Borders Sizes", "", "").Id;
                Kerb = Item("Hardscape", "Kerb HB2");
                Fence = Item("Hardscape", "Fence Closeboard");
                Sett = Item("Hardscape", "Granite Sett");
                Db.VariantIdFor(Sett, SettKey);
                Bench = Item("Furniture", "Bench Oak");
            }
        }

        static readonly string FenceKey = CountEngine.Sep + "1800x2400" + CountEngine.Sep + "Fence";
        static readonly string SettKey = CountEngine.Sep + "200x100";
        readonly string _kerb, _fence, _sett, _bench;

        public FenceBorderSizeTests(Items project)
        {
            Db.SetCurrentProject(project.Pid);
            _kerb = project.Kerb;
            _fence = project.Fence;
            _sett = project.Sett;
            _bench = project.Bench;
        }

        // ---- drawing helpers ----

        /// <summary>A reference to a one-circle block of the given name (made when missing) at (x, y).</summary>
        static ObjectId Insert(Database db, string name, double x, double y)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = Add(db, tr, new BlockReference(new Point3d(x, y, 0), CircleBlock(db, tr, name, 100)));
                tr.Commit();
                return br.ObjectId;
            }
        }

        static List<RunRecord> Runs(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction()) return RunRecords.ReadAll(db, tr);
        }

        /// <summary>What the drawing's only run draws in its pieces' block, and their extents.</summary>
        static List<Entity> Pieces(Database db, out Extents3d ext)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                RunRecord rec = RunRecords.ReadAll(db, tr).Single();
                var br = (BlockReference)tr.GetObject(RunRecords.ByHandle(db, rec.Pieces[0].Handle), OpenMode.ForRead);
                var all = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(i => (Entity)tr.GetObject(i, OpenMode.ForRead)).ToList();
                ext = new Extents3d();
                foreach (Entity e in all) ext.AddExtents(e.GeometricExtents);
                return all;
            }
        }

        /// <summary>A Granite Sett band (200 × 100) laid round the closed outline the point is inside, as the Project
        /// Items tile's Border press queues it (LayRun.Border) and the border run lays it on Enter; its border id.</summary>
        string Band(Database db, string inside)
        {
            LayRun.Border(db, _sett, SettKey, "Granite Sett");
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSBORDER", inside, ""));
            using (var tr = db.TransactionManager.StartTransaction()) return BorderDraw.HostedBands(tr, db).Single().BorderId;
        }

        static BorderDraw.HostedBand HostedBand(Database db, out Extents3d ext)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                BorderDraw.HostedBand b = BorderDraw.HostedBands(tr, db).Single();
                ext = ((Entity)tr.GetObject(b.Hatches.Single(), OpenMode.ForRead)).GeometricExtents;
                return b;
            }
        }

        static void Move(Database db, ObjectId id, double dx, double dy)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(new Vector3d(dx, dy, 0)));
                tr.Commit();
            }
        }

        /// <summary>The bench's sizes on the project, as its card saves them (Db.SetJobBlockSizes): one 1800 × 600
        /// size of the given id and length; the size as read back.</summary>
        BlockSize BenchSize(string id, string l)
        {
            Assert.True(Db.SetJobBlockSizes(_bench, new List<BlockSize> { new BlockSize { Id = id, L = l, W = "600", Thickness = "450", Unit = "mm" } }));
            return Db.GetBlockSizes(_bench).Single();
        }

        /// <summary>A bench piece placed with the given size's block, as a symbol cell makes a furniture size's block
        /// (MadeFor, SizeBlockDefs.Ensure), wearing the bench's tags; the reference's id.</summary>
        ObjectId BenchPiece(Database db, BlockSize size, double x, double y, params string[] tags)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var made = FurnitureShapes.MadeFor(size, out string why);
                Assert.True(made != null, why);
                var def = new BlockDef { Id = _bench, CategoryId = Db.BlockJobFirst(_bench).CategoryId, Name = "Bench Oak", Domain = "furn", MadeBlock = made };
                ObjectId defId = SizeBlockDefs.Ensure(db, tr, def);
                Assert.False(defId.IsNull);
                var br = Add(db, tr, new BlockReference(new Point3d(x, y, 0), defId));
                SizePieces.WriteTags(db, tr, br, _bench, "Bench Oak", tags);
                tr.Commit();
                return br.ObjectId;
            }
        }

        static Extents3d DefExtents(Database db, ObjectId piece)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = (BlockReference)tr.GetObject(piece, OpenMode.ForRead);
                var ext = new Extents3d();
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead))
                    ext.AddExtents(((Entity)tr.GetObject(id, OpenMode.ForRead)).GeometricExtents);
                return ext;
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

        static PlacementDefs.Mark Marker(Database db, ObjectId piece)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = (BlockReference)tr.GetObject(piece, OpenMode.ForRead);
                return PlacementDefs.Mark.Parse(((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Comments);
            }
        }

        static void Scale(Database db, ObjectId piece, double k)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                ((BlockReference)tr.GetObject(piece, OpenMode.ForWrite)).ScaleFactors = new Scale3d(k, k, k);
                tr.Commit();
            }
        }

        // ---- family 6: runs, fences, hosted pieces ----

        // LSRUNUPGRADE (Health's Upgrade, queued as its row queues it): a 10 m polyline carrying the kerb drawn the
        // old way (a line type) is asked its side (Right) and laid as a kerb run: its face moved half a width
        // toward the road, a run record with side -1 and its pieces.
        [Fact]
        public void RunUpgradeLaysAnOldStyleLineAsAKerbRun()
        {
            InDrawing("runupgrade.dwg", db =>
            {
                ObjectId line = DrawPolyline(db, false, 0, 0, 10000, 0);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
                    if (!rat.Has(HatchPlacer.AppName)) { var r = new RegAppTableRecord { Name = HatchPlacer.AppName }; rat.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
                    var pl = (Polyline)tr.GetObject(line, OpenMode.ForWrite);
                    pl.XData = HatchPlacer.IdentityXData(_kerb, "Kerb HB2", "125x255x915", "Kerb");
                    pl.ConstantWidth = 125;
                    tr.Commit();
                }
                using (var tr = db.TransactionManager.StartTransaction())
                    Assert.Single(KerbOldRuns.Rows(db, tr, null));
                KerbOldRuns.Door(new[] { "kerb", "upgrade", HandleOf(line) });
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRUNUPGRADE", "Right"));
                RunRecord rec = Runs(db).Single();
                Assert.Equal(-1, rec.Side);
                Assert.Equal(HandleOf(line), rec.EdgeHandle);
                Pieces(db, out Extents3d pieces);
                Assert.Equal(-62.5, pieces.MinPoint.Y, 6);
                Assert.Equal(62.5, pieces.MaxPoint.Y, 6);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var pl = (Polyline)tr.GetObject(line, OpenMode.ForRead);
                    Assert.Equal(0, pl.ConstantWidth);
                    Assert.Equal(62.5, pl.GetPoint2dAt(0).Y, 6);
                    Assert.Empty(KerbOldRuns.Rows(db, tr, null));
                }
                Assert.Contains("Upgrade · 1 run is laid as kerb runs now", Suite.Said);
            });
        }

        // LSFENCESET (the placed-fence tab's post-centres box, queued as its press queues it): a 10 m fence laid
        // from its card's start values (posts at 2500: 5 posts, 4 panels) is laid again with posts at 1500 centres,
        // equal per stretch: 8 posts, 7 panels, the new centres kept in the run's record. How It Stands' On the Edge,
        // pressed then, stands it on the edge, and its record says so.
        [Fact]
        public void FenceSetLaysAFenceAgainAtNewPostCentres()
        {
            InDrawing("fenceset.dwg", db =>
            {
                ObjectId face = DrawPolyline(db, false, 0, 0, 10000, 0);
                KerbRun.FenceStart(_fence, FenceKey);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ask = new KerbEdgeRun.Ask { Item = Db.BlockJobFirst(_fence), VariantKey = FenceKey };
                    Assert.True(KerbRun.LayNew(db, tr, (Curve)tr.GetObject(face, OpenMode.ForWrite), ask, null, "path"));
                    tr.Commit();
                }
                RunRecord rec = Runs(db).Single();
                Assert.Equal(2500, KerbRule.Parse(rec.Extra).Fence.CentresMm);
                Document doc = Application.DocumentManager.MdiActiveDocument;
                ActCommands.Run("LSFENCESET", () => FenceEdit.Apply(doc, new[] { rec.Id }, FenceTab.ActCentres, 1500));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSFENCESET"));
                Assert.Equal(1500, KerbRule.Parse(Runs(db).Single().Extra).Fence.CentresMm);
                Assert.Equal(16, Pieces(db, out _).Count);
                Assert.Contains("the fence redrawn: 8 posts · 7 panels · 8 post footings · one Ctrl+Z takes it back.", Suite.Said);
                ActCommands.Run("LSFENCESET", () => FenceEdit.Apply(doc, new[] { rec.Id }, FenceTab.ActWay + ":" + KerbRule.WayEdge, null));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSFENCESET"));
                Assert.Equal(KerbRule.WayEdge, KerbRule.Parse(Runs(db).Single().Extra).Way);
            });
        }

        // LSRUNREDRAW (Health's Redraw of Detail Level Out of Date, queued as its row queues it): a kerb run drawn
        // fine (11 pieces and the near line), the scale then typed as 1:500: the run is drawn again coarse (one
        // line, its back) and no longer reads stale.
        [Fact]
        public void RunRedrawDrawsAStaleRunAtTheDrawingsLevel()
        {
            InDrawing("runredraw.dwg", db =>
            {
                LayKerbRun(db, _kerb, 0, 0, 10000, 0);
                Assert.Equal(12, Pieces(db, out _).Count);
                string path = DrawingOf.Path(db);
                Ink.SetTypedDenominator(path, 500);
                try
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                        Assert.Single(KerbDetailHealth.Stale(db, tr, out _, out _));
                    KerbDetailHealth.Door(new[] { "kerb", "redraw" });
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRUNREDRAW"));
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        Assert.Empty(KerbDetailHealth.Stale(db, tr, out string now, out _));
                        Assert.Equal("coarse", now);
                    }
                    Assert.IsType<Polyline>(Pieces(db, out _).Single());
                    Assert.Contains(";lvl=coarse;", Runs(db).Single().Extra);
                    Assert.Contains("laid again on its face", Suite.Said);
                }
                finally { Ink.SetTypedDenominator(path, 0); }
            });
        }

        // LSPIECEFOLLOW (Health's Follow All, queued as its door queues it): a light set 600 off a tree, aimed at it;
        // the tree moved 1000 along: the light is put back 600 off the tree where it stands now.
        [Fact]
        public void PieceFollowPutsALightBackAtItsMovedTree()
        {
            InDrawing("piecefollow.dwg", db =>
            {
                ObjectId tree = Insert(db, "Tree", 0, 0);
                ObjectId light = Insert(db, "Uplight", -600, 0);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    PieceTag.WriteHost(tr, db, (Entity)tr.GetObject(light, OpenMode.ForWrite), HandleOf(tree), 600, 0);
                    tr.Commit();
                }
                Move(db, tree, 1000, 0);
                using (var tr = db.TransactionManager.StartTransaction())
                    Assert.True(HostedPieces.Read(db, tr).Single().Moved);
                HostedPieces.Door("hosted:followall");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSPIECEFOLLOW"));
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    Assert.Equal(new Point3d(400, 0, 0), ((BlockReference)tr.GetObject(light, OpenMode.ForRead)).Position);
                    Assert.False(HostedPieces.Read(db, tr).Single().Moved);
                }
                Assert.Contains("Follow · 1 piece is back at its tree.", Suite.Said);
            });
        }

        // ---- borders ----

        // LSBORDER (Project Items' Border press, queued; a click inside a closed outline, Enter lays): a 200 × 100
        // sett band goes inside the 6 × 4 m outline, 192 pieces over 19.2 m, as one band hatch hosted by the outline.
        [Fact]
        public void BorderLaysABandRoundAnOutlineHostedByIt()
        {
            InDrawing("border.dwg", db =>
            {
                ObjectId outline = DrawPolyline(db, true, 0, 0, 6000, 0, 6000, 4000, 0, 4000);
                Band(db, "3000,2000");
                BorderDraw.HostedBand band = HostedBand(db, out Extents3d ext);
                Assert.Equal(HandleOf(outline), band.Record.Host);
                Assert.Equal(192, band.Record.Pieces);
                Assert.Equal(new Point3d(0, 0, 0), ext.MinPoint);
                Assert.Equal(new Point3d(6000, 4000, 0), ext.MaxPoint);
                Assert.Contains("Granite Sett round Your outline (your polyline) · Inside · 19.20 m · 192 pieces · 0 cut.", Suite.Said);
            });
        }

        // LSBORDERRELAY (Health's Re-Lay, queued as its row queues it): the outline moved 1000 up, the band is laid
        // again on it as it stands now and no longer reads out of date.
        [Fact]
        public void BorderRelayLaysTheBandOnItsMovedOutline()
        {
            InDrawing("borderrelay.dwg", db =>
            {
                ObjectId outline = DrawPolyline(db, true, 0, 0, 6000, 0, 6000, 4000, 0, 4000);
                string bid = Band(db, "3000,2000");
                Move(db, outline, 0, 1000);
                BorderHostHealth.Door(BorderHostWords.RelayDoor(bid));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSBORDERRELAY"));
                BorderDraw.HostedBand band = HostedBand(db, out Extents3d ext);
                Assert.Equal(1000, ext.MinPoint.Y, 6);
                Assert.Equal(5000, ext.MaxPoint.Y, 6);
                using (var tr = db.TransactionManager.StartTransaction())
                    Assert.Equal(HostVerdict.Fine, band.Record.Judge(true, BorderHostRecord.PrintOf(
                        RunHostStamp.Print(db, (Entity)tr.GetObject(outline, OpenMode.ForRead)), new string[0])));
                Assert.Contains("laid again on its outline: 19.20 → 19.20 m, 192 → 192 pieces.", Suite.Said);
            });
        }

        // LSBORDERLETGO (Health's Let Go, queued): the outline erased, the band stays where it is and forgets it.
        [Fact]
        public void BorderLetGoForgetsAGoneOutline()
        {
            InDrawing("borderletgo.dwg", db =>
            {
                ObjectId outline = DrawPolyline(db, true, 0, 0, 6000, 0, 6000, 4000, 0, 4000);
                string bid = Band(db, "3000,2000");
                ObjectId hatch = HostedBand(db, out _).Hatches.Single();
                using (var tr = db.TransactionManager.StartTransaction()) { tr.GetObject(outline, OpenMode.ForWrite).Erase(); tr.Commit(); }
                BorderHostHealth.Door(BorderHostWords.LetGoDoor(bid));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSBORDERLETGO"));
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    Assert.Empty(BorderDraw.HostedBands(tr, db));
                    var band = (Entity)tr.GetObject(hatch, OpenMode.ForRead);
                    Assert.False(band.IsErased);
                    Assert.Null(BorderDraw.ReadHost(tr, band));
                }
            });
        }

        // ---- furniture sizes ----

        // LSSIZESTAMP (typed, or Health's Stamp Them): a bench piece known only by its size's words
        // (S:1800×600×450) learns the size by its id (V:b1800); typed again, there is nothing left to stamp.
        [Fact]
        public void SizeStampGivesAPieceItsSizesId()
        {
            InDrawing("sizestamp.dwg", db =>
            {
                ObjectId piece = BenchPiece(db, BenchSize("b1800", "1800"), 0, 0, "S:1800×600×450");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSIZESTAMP"));
                Assert.Equal(new[] { "S:1800×600×450", "V:b1800" }, Tags(db, piece).OrderBy(t => t).ToArray());
                Assert.Contains("LSSIZESTAMP: 1 piece drawn before now knows its size by its id", Suite.Said);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSIZESTAMP"));
                Assert.Contains("LSSIZESTAMP: every piece here already knows its size by its id.", Suite.Said);
            });
        }

        // LSSIZEFOLLOW (Health's Follow, queued as its door queues it): the bench size drawn 1800 long, then made
        // 2000 on the project: its block is drawn again at 2000 and no longer reads changed.
        [Fact]
        public void SizeFollowRedrawsAPieceAtItsChangedSize()
        {
            InDrawing("sizefollow.dwg", db =>
            {
                ObjectId piece = BenchPiece(db, BenchSize("b1800", "1800"), 0, 0, "V:b1800");
                Assert.Equal(1800, DefExtents(db, piece).MaxPoint.X - DefExtents(db, piece).MinPoint.X, 6);
                BenchSize("b1800", "2000");
                using (var tr = db.TransactionManager.StartTransaction()) Assert.Single(SizeFollow.Read(db, tr, "").Stale);
                SizeHealth.Door("sizes:follow");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSIZEFOLLOW"));
                Assert.Equal(2000, DefExtents(db, piece).MaxPoint.X - DefExtents(db, piece).MinPoint.X, 6);
                using (var tr = db.TransactionManager.StartTransaction()) Assert.Empty(SizeFollow.Read(db, tr, "").Stale);
                Assert.Contains("LSSIZEFOLLOW: 1 piece follows the size as the project has it now", Suite.Said);
            });
        }

        // LSSIZEKEEP (Health's Keep Their Look, queued): the size made 2000 on the project, the piece keeps its
        // 1800 look, and the check passes it until the size changes again.
        [Fact]
        public void SizeKeepKeepsAPiecesLookAfterItsSizeChanged()
        {
            InDrawing("sizekeep.dwg", db =>
            {
                ObjectId piece = BenchPiece(db, BenchSize("b1800", "1800"), 0, 0, "V:b1800");
                BenchSize("b1800", "2000");
                SizeHealth.Door("sizes:keep");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSIZEKEEP"));
                Assert.Equal(1800, DefExtents(db, piece).MaxPoint.X - DefExtents(db, piece).MinPoint.X, 6);
                using (var tr = db.TransactionManager.StartTransaction()) Assert.Empty(SizeFollow.Read(db, tr, "").Stale);
                Assert.StartsWith("size@", Marker(db, piece).Keep);
            });
        }

        // LSSIZEPUTBACK (Not As Its Size's Put Back, queued as its row queues it): a bench piece scaled 2 is put
        // back to its size's own scale.
        [Fact]
        public void SizePutBackScalesAPieceBackToItsSize()
        {
            InDrawing("sizeputback.dwg", db =>
            {
                ObjectId piece = BenchPiece(db, BenchSize("b1800", "1800"), 0, 0, "V:b1800");
                Scale(db, piece, 2);
                NotAsSizeAct.Door("notasback", "");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSIZEPUTBACK"));
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    Assert.Equal(1, ((BlockReference)tr.GetObject(piece, OpenMode.ForRead)).ScaleFactors.X, 9);
                    Assert.Empty(NotAsSizeRead.Read(db, tr, "").Found);
                }
                Assert.Contains("LSSIZEPUTBACK: 1 piece as its size again", Suite.Said);
            });
        }

        // LSSIZEKEEPAS (Not As Its Size's Keep It, queued): a bench piece scaled 1.5 stays so; its KS: line keeps
        // the ratio, and the check is silent about it.
        [Fact]
        public void SizeKeepAsKeepsAScaledPieceAsDrawn()
        {
            InDrawing("sizekeepas.dwg", db =>
            {
                ObjectId piece = BenchPiece(db, BenchSize("b1800", "1800"), 0, 0, "V:b1800");
                Scale(db, piece, 1.5);
                NotAsSizeAct.Door("notaskeep", "");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSIZEKEEPAS"));
                Assert.Contains("KS:1.5", Tags(db, piece));
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    Assert.Equal(1.5, ((BlockReference)tr.GetObject(piece, OpenMode.ForRead)).ScaleFactors.X, 9);
                    Assert.Empty(NotAsSizeRead.Read(db, tr, "").Found);
                }
            });
        }

        // LSDETAIL (Health's Redraw of Detail Level Out of Date, queued): a bench size drawn fine, the scale then
        // typed as 1:500: its block is drawn again coarse and its marker says so.
        [Fact]
        public void DetailRedrawsASizeBlockAtTheDrawingsLevel()
        {
            InDrawing("detail.dwg", db =>
            {
                ObjectId piece = BenchPiece(db, BenchSize("b1800", "1800"), 0, 0, "V:b1800");
                Assert.Equal("fine", Marker(db, piece).Lvl);
                string path = DrawingOf.Path(db);
                Ink.SetTypedDenominator(path, 500);
                try
                {
                    SizeHealth.Door("sizes:detail");
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSDETAIL"));
                    Assert.Equal("coarse", Marker(db, piece).Lvl);
                    using (var tr = db.TransactionManager.StartTransaction())
                        Assert.Empty(LandscapeSuite.Drawing.Parts.FurnLevelAct.Read(db, tr).Stale);
                    Assert.Contains("1 furniture size redrawn Coarse at 1:500: the outline only — 1 piece follows", Suite.Said);
                }
                finally { Ink.SetTypedDenominator(path, 0); }
            });
        }

        // LSTHISONESAVE (This One's Save, queued as its card queues PieceAct.Save with the edit its boxes make): a
        // bench hosted by a tree 1000 above it, 90° typed in its Facing box, turns to 90° about its insertion point and
        // wears the new facing; the typed facing is not overridden by a turn toward its host.
        [Fact]
        public void ThisOneSaveTurnsAPieceAsTheCardSays()
        {
            InDrawing("thisonesave.dwg", db =>
            {
                ObjectId piece = BenchPiece(db, BenchSize("b1800", "1800"), 0, 0, "V:b1800");
                ObjectId tree = Insert(db, "Tree", 0, 1000);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    PieceTag.WriteHost(tr, db, (Entity)tr.GetObject(piece, OpenMode.ForWrite), HandleOf(tree), 1000, 0);
                    tr.Commit();
                }
                Document doc = Application.DocumentManager.MdiActiveDocument;
                var hs = new[] { HandleOf(piece) };
                PieceView shown = PieceProps.View(ThisOnePick.Read(doc, hs, _bench, true).Pieces);
                PieceEdit edit = PieceProps.EditOf(shown, "90", null, "", shown.Comments ?? "", false);
                ActCommands.Run("LSTHISONESAVE", () => PieceAct.Save(doc, hs, edit));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSTHISONESAVE"));
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var br = (BlockReference)tr.GetObject(piece, OpenMode.ForRead);
                    Assert.Equal(90, br.Rotation * 180 / Math.PI, 6);
                    Assert.True(br.Position.DistanceTo(Point3d.Origin) < 1e-6);
                }
                Assert.Contains("FA:90", Tags(db, piece));
                Assert.Contains("LSTHISONESAVE: 1 piece — facing 90° — one Ctrl+Z.", Suite.Said);
            });
        }

        // LSTHISONEHOST (This One's Pick Host, queued; the tree picked): a bench 1000 from a tree takes the tree
        // as its host, its offset 1000 kept in its words and its piece tag.
        [Fact]
        public void ThisOneHostGivesAPieceItsPickedHost()
        {
            InDrawing("thisonehost.dwg", db =>
            {
                ObjectId piece = BenchPiece(db, BenchSize("b1800", "1800"), 0, 0, "V:b1800");
                ObjectId tree = Insert(db, "Tree", 1000, 0);
                Document doc = Application.DocumentManager.MdiActiveDocument;
                ActCommands.Run("LSTHISONEHOST", () => PieceAct.PickHost(doc, new[] { HandleOf(piece) }));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSTHISONEHOST", HandleOf(tree)));
                Assert.Contains("HO:" + HandleOf(tree), Tags(db, piece));
                Assert.Contains("OF:1000", Tags(db, piece));
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    PieceTag.Record t = PieceTag.Read((Entity)tr.GetObject(piece, OpenMode.ForRead));
                    Assert.Equal(HandleOf(tree), t.HostHandle);
                    Assert.Equal(1000, t.HostMm, 6);
                }
                Assert.Contains("LSTHISONEHOST: 1 piece now has BlockReference as host — one Ctrl+Z.", Suite.Said);
            });
        }

        // LSFIXEXTEND (typed, the bench picked): the piece takes the extended root, stamped FR:ext on it.
        [Fact]
        public void FixExtendGivesAPieceTheExtendedRoot()
        {
            InDrawing("fixextend.dwg", db =>
            {
                ObjectId piece = BenchPiece(db, BenchSize("b1800", "1800"), 0, 0, "V:b1800");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSFIXEXTEND", HandleOf(piece)));
                Assert.Contains("FR:ext", Tags(db, piece));
                Assert.Contains("1 piece takes the extended root (the root × 1.5, its footing with it)", Suite.Said);
            });
        }

        // LSFIXKEEP (Health's Keep on the standard root, queued as its row queues it): the piece is stamped as kept
        // (FK:) so the fixing row goes for it.
        [Fact]
        public void FixKeepKeepsAPieceOnTheStandardRoot()
        {
            InDrawing("fixkeep.dwg", db =>
            {
                ObjectId piece = BenchPiece(db, BenchSize("b1800", "1800"), 0, 0, "V:b1800");
                SizeHealth.Door("sizes:fixkeep:root|" + HandleOf(piece));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSFIXKEEP"));
                Assert.Contains("FK:root", Tags(db, piece));
                Assert.Contains("1 piece is kept as it is on the standard root; the row goes for it.", Suite.Said);
            });
        }
    }
}
