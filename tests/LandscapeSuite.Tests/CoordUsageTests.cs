using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.SiteUse;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class CoordUsageTests
    {
        /// <summary>A survey base: world 0,0 reads E 500000 N 100000.</summary>
        private static readonly CoordSystem Survey = new CoordSystem { Kind = ReadsIn.Base, Be = 500000, Bn = 100000 };

        /// <summary>In a drawing of its own: a point at 1000,2000 tagged as LSCOORDTAG's Every run tags it
        /// (CoordTags.RunHere, World system); the job gets the document and the point's handle.</summary>
        private static void WithTaggedPoint(string file, Action<Document, string> job)
        {
            ProjectOpen("cu", "Coords");
            InDrawing(file, null, doc =>
            {
                string h = Draw(doc, new DBPoint(new Point3d(1000, 2000, 0)))[0];
                CoordTags.RunHere(doc, new CoordTags.Request { Every = true, NewSystem = CoordSystem.World() }).Wait();
                Assert.Single(Stamps(doc.Database));
                job(doc, h);
            });
        }

        /// <summary>A change made to the drawing in a transaction of its own, under the document lock.</summary>
        private static void Change(Document doc, Action<Transaction> change)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction()) { change(tr); tr.Commit(); }
        }

        private static void MovePoint(Document doc, string h) =>
            Change(doc, tr => ((DBPoint)tr.GetObject(IdOf(doc.Database, h), OpenMode.ForWrite)).Position = new Point3d(1500, 2400, 0));

        /// <summary>The coordinate tags' stamps in model space.</summary>
        private static List<CoordStampData> Stamps(Database db) =>
            InModel<MLeader>(db, m => true).Select(m => CoordStamp.Decode(CalloutPlacer.ReadCoordWords(m, CoordStamp.App)))
                .Where(c => c != null).ToList();

        private static List<string> TagHandles(Database db) => InModel<MLeader>(db, m => true).Select(m => m.Handle.ToString()).ToList();

        // LSCOORDUPDATE (typed): a tagged point moved; the tag's stamp and printed numbers follow it.
        [Fact]
        public void UpdateMakesAMovedPointsTagFollow()
        {
            WithTaggedPoint("cu-update.dwg", (doc, h) =>
            {
                MovePoint(doc, h);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOORDUPDATE"));
                var c = Stamps(doc.Database).Single();
                Assert.Equal(new[] { 1500.0, 2400.0 }, new[] { c.X, c.Y });
                Assert.Contains("1500", c.East);
                Assert.Contains("2400", c.North);
            });
        }

        // LSCOORDKEEP, queued as the Coordinates Health row queues it: a moved point's tag keeps its old
        // numbers, the stamp remembers them as kept at the point's new place.
        [Fact]
        public void KeepLeavesAMovedPointsTagNumbersKept()
        {
            WithTaggedPoint("cu-keep.dwg", (doc, h) =>
            {
                MovePoint(doc, h);
                var tags = TagHandles(doc.Database);
                Assert.Equal(CommandOutcome.Ended, Act("LSCOORDKEEP", () => CoordTags.Keep(Application.DocumentManager.MdiActiveDocument, tags)));
                var c = Stamps(doc.Database).Single();
                Assert.True(c.Kept);
                Assert.Equal(new[] { 1000.0, 2000.0, 1500.0, 2400.0 }, new[] { c.X, c.Y, c.KX, c.KY });
                Assert.Contains("1000", c.East);
            });
        }

        // LSCOORDREMOVE (typed, answered Yes): the tag whose point was erased is removed; No keeps it.
        [Fact]
        public void RemoveTakesOutTagsWhosePointIsGone()
        {
            WithTaggedPoint("cu-remove.dwg", (doc, h) =>
            {
                Change(doc, tr => tr.GetObject(IdOf(doc.Database, h), OpenMode.ForWrite).Erase());
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOORDREMOVE", "No"));
                Assert.Single(Stamps(doc.Database));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOORDREMOVE", "Yes"));
                Assert.Empty(Stamps(doc.Database));
            });
        }

        // LSCOORDSYSTEM (typed): the drawing's system changed to a survey base; the World tag is rewritten
        // in it (stamp system and printed numbers), the point unmoved.
        [Fact]
        public void SystemRewritesOtherSystemTags()
        {
            WithTaggedPoint("cu-system.dwg", (doc, h) =>
            {
                Change(doc, tr => CoordTags.WriteSystem(doc.Database, tr, Survey));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOORDSYSTEM"));
                var c = Stamps(doc.Database).Single();
                Assert.Equal(Survey.Encode(), c.Sys);
                Assert.Contains("501000", c.East);
                Assert.Contains("102000", c.North);
            });
        }

        // LSCOORDSYSKEEP (typed): the World tag keeps printing World; the drawing's system is saved as kept.
        [Fact]
        public void SysKeepKeepsOtherSystemTags()
        {
            WithTaggedPoint("cu-syskeep.dwg", (doc, h) =>
            {
                Change(doc, tr => CoordTags.WriteSystem(doc.Database, tr, Survey));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCOORDSYSKEEP"));
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                    Assert.Equal(Survey.Encode(), CoordTags.ReadKeptSystem(doc.Database, tr));
                Assert.Contains("1000", Stamps(doc.Database).Single().East);
            });
        }
    
        /// <summary>A project of its own holding the named UCS "Grid A" (origin 100,50, turned 0.5 rad), with a
        /// drawing of it open in front that holds "Grid A" at 0,0 unturned when <paramref name="drawnApart"/>.</summary>
        private static void WithProjectUcs(string code, bool drawnApart, Action<string, Document> job)
        {
            InProjectDrawing(code, "Ucs " + code, code + ".dwg", "Plan", (p, path, doc) =>
            {
                string why;
                Assert.True(Db.NamedUcsSave(new NamedUcs { Name = "Grid A", Ox = 100, Oy = 50, Angle = 0.5 }, out why), why);
                if (drawnApart) Change(doc, tr => NamedUcsDraw.Put(doc.Database, tr, new NamedUcs { Name = "Grid A" }));
                job(path, doc);
            });
        }

        /// <summary>The drawing's UCS table: name to its nine numbers.</summary>
        private static Dictionary<string, double[]> UcsTable(Document doc)
        {
            using (var tr = doc.Database.TransactionManager.StartTransaction()) return NamedUcsDraw.Table(doc.Database, tr);
        }

        // LSUCSHEAL, queued by the named-UCS Health settle (Automatic Fixes on): the project's UCS missing from
        // the drawing is written into its UCS table.
        [Fact]
        public void UcsHealWritesTheProjectsMissingUcs()
        {
            WithProjectUcs("uh", false, (path, doc) =>
            {
                NamedUcsHealth.OnSettle();
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSUCSHEAL"));
                Assert.Equal(Db.NamedUcsByName("Grid A").Nums(), UcsTable(doc)["Grid A"], new NumsEqual());
            });
        }

        // LSUCSHEAL after the project's "Grid A" was renamed "Grid B" and then "Grid C": the drawing still holding
        // "Grid A" has it renamed "Grid C", not a second record beside it.
        [Fact]
        public void UcsHealFollowsChainedRenames()
        {
            WithProjectUcs("ur", true, (path, doc) =>
            {
                string why;
                var u = Db.NamedUcsByName("Grid A");
                u.Name = "Grid C";
                Assert.True(Db.NamedUcsSave(u, out why), why);
                NamedUcsHealth.RememberRename("Grid A", "Grid B");
                NamedUcsHealth.RememberRename("Grid B", "Grid C");
                NamedUcsHealth.OnSettle();
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSUCSHEAL"));
                Assert.Equal(new[] { "Grid C" }, UcsTable(doc).Keys.ToArray());
            });
        }

        // LSUCSTAKE (typed): the drawing's own "Grid A" standing elsewhere takes the project's numbers.
        [Fact]
        public void UcsTakeWritesTheProjectsNumbers()
        {
            WithProjectUcs("ut", true, (path, doc) =>
            {
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSUCSTAKE"));
                Assert.Equal(Db.NamedUcsByName("Grid A").Nums(), UcsTable(doc)["Grid A"], new NumsEqual());
            });
        }

        // LSUCSKEEP (typed): the drawing keeps its own "Grid A"; the table is left and its numbers are kept
        // in the project's settings for the drawing.
        [Fact]
        public void UcsKeepKeepsTheDrawingsOwnNumbers()
        {
            WithProjectUcs("uk", true, (path, doc) =>
            {
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSUCSKEEP"));
                Assert.Equal(new NamedUcs().Nums(), UcsTable(doc)["Grid A"], new NumsEqual());
                Assert.Equal("0;0;0;1;0;0;0;1;0", Db.GetSetting("pj_ucskeep_" + (DrawingPath.Key(path) ?? path) + "|grid a"));
            });
        }

        // LSSITEUSESHOW, queued as a Site Use Health row's Show queues it: the named things still in the drawing
        // are lit; when none is left it says so.
        [Fact]
        public void SiteUseShowLightsTheNamedThings()
        {
            InDrawing("su-show.dwg", null, doc =>
            {
                string[] h = Draw(doc, new Line(Point3d.Origin, new Point3d(1000, 0, 0)), new Circle(new Point3d(0, 500, 0), Vector3d.ZAxis, 100));
                SiteUseHealth.Show(new List<string> { h[0], h[1], h[1], "" }, "Entrances");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSITEUSESHOW"));
                Assert.Contains("Entrances: 2 lit", Suite.Said);
                Change(doc, tr => { foreach (string x in h) tr.GetObject(IdOf(doc.Database, x), OpenMode.ForWrite).Erase(); });
                SiteUseHealth.Show(new List<string>(h), "Entrances");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSITEUSESHOW"));
                Assert.Contains("Entrances: nothing it names is left", Suite.Said);
            });
        }

        // LSMARKFOLLOW (typed): a point marked on their drawing (LSMARK on the xref); their drawing loaded, the xref moved 1000 east;
        // the marker follows it onto the point.
        [Fact]
        public void MarkFollowPutsAMarkerBackOnItsPoint()
        {
            ProjectOpen("mf", "Marks");
            string xref = null, arch = SaveNew("mf-arch.dwg", (db, tr) => Add(db, tr, new Line(Point3d.Origin, new Point3d(10000, 0, 0))));
            InDrawing("mf-follow.dwg", (db, tr) =>
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var rec = new BlockTableRecord { Name = "arch", PathName = arch };
                ObjectId def = bt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
                xref = Add(db, tr, new BlockReference(new Point3d(100000, 0, 0), def)).Handle.ToString();
            }, doc =>
            {
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSMARK", xref, "105000,0", "", ""));
                Change(doc, tr => ((BlockReference)tr.GetObject(IdOf(doc.Database, xref), OpenMode.ForWrite))
                    .TransformBy(Matrix3d.Displacement(new Vector3d(1000, 0, 0))));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSMARKFOLLOW"));
                Assert.Contains(InModel<BlockReference>(doc.Database, b => b.Name == "LS_MARKER"), b => b.Position == new Point3d(106000, 0, 0));
            });
        }

        // LSUSAGEMOVE (typed): a usage move kept in Edit the Lists (UsageMoves.Save); a thing a tool drew that wears
        // the old usage wears the one it moved to, what it wears besides stays; kept B>C and then A>B
        // (UsageMoves.Add), a thing wearing A ends at C, where B went, not at B.
        [Fact]
        public void UsageMoveRestampsThingsWearingAMovedUsage()
        {
            InProjectDrawing("um", "Usage Moves", "um.dwg", "Plan", (p, path, doc) =>
            {
                var moves = UsageMoves.Add(new[] { new UsageMove("u-old", "u-new") }, new UsageMove("u-b", "u-c"));
                UsageMoves.Save(UsageMoves.Add(moves, new UsageMove("u-a", "u-b")));
                var border = new Line(Point3d.Origin, new Point3d(1000, 0, 0));
                var chained = new Line(Point3d.Origin, new Point3d(0, 1000, 0));
                Change(doc, tr =>
                {
                    RegisterApp(doc.Database, tr, "LS_BORDER");
                    Add(doc.Database, tr, border);
                    border.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LS_BORDER"),
                        new TypedValue((int)DxfCode.ExtendedDataInteger16, 1));
                    Assert.True(UsageStamp.Write(border, new[] { "u-old", "u-keep" }));
                    Add(doc.Database, tr, chained);
                    chained.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LS_BORDER"),
                        new TypedValue((int)DxfCode.ExtendedDataInteger16, 1));
                    Assert.True(UsageStamp.Write(chained, new[] { "u-a" }));
                });
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSUSAGEMOVE"));
                Assert.Equal(new[] { "u-new", "u-keep" }, UsageStamp.Read(Read<Line>(doc.Database, border.ObjectId)));
                Assert.Equal(new[] { "u-c" }, UsageStamp.Read(Read<Line>(doc.Database, chained.ObjectId)));
            });
        }

        // LSUSAGESHEET, queued as Presentation Settings queues its Sheet act (UsagePlan.SheetAct, no legend): the
        // "Usage Plan" layout is made with the site's viewport at 1:200 (the drawing's mm per unit / 200); asked again, it is not made twice.
        [Fact]
        public void UsagePlanMakesTheUsagePlanLayout()
        {
            ProjectOpen("up", "Usage Plan");
            InDrawing("up-sheet.dwg", null, doc =>
            {
                var said = new List<string>();
                LandscapeSuite.UI.UsagePlan.SheetAct(UsagePlanLegend.ModeOff, (line, bad) => said.Add(line));
                Assert.True(ActCommands.Pending(ActCommands.UsageSheet));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSUSAGESHEET"));
                Assert.Contains("The layout Usage Plan is made", said.Single());
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var layouts = (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead);
                    var lay = (Layout)tr.GetObject(layouts.GetAt("Usage Plan"), OpenMode.ForRead);
                    var paper = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
                    Assert.Contains(paper.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Viewport>(), v => Math.Abs(v.CustomScale - ThumbnailService.MmPerUnitOf(doc.Database) / 200.0) < 1e-9);
                }
                LandscapeSuite.UI.UsagePlan.SheetAct(UsagePlanLegend.ModeOff, (line, bad) => said.Add(line));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSUSAGESHEET"));
                Assert.Equal("A layout named Usage Plan is already in this drawing.", said.Last());
            });
        }

        private sealed class NumsEqual : IEqualityComparer<double[]>
        {
            public bool Equals(double[] a, double[] b) => a.Length == b.Length && a.Zip(b, (x, y) => Math.Abs(x - y) < 1e-9).All(t => t);
            public int GetHashCode(double[] a) => 0;
        }
}
}
