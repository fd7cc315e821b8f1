using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Lighting;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class SheetLayerLightTests
    {
        /// <summary>A project of its own open with one drawing of it saved on disk, opened in front; the project and
        /// drawing that were current are put back afterwards.</summary>
        static void InJob(Action<Project, string, Document> job) =>
            InProjectDrawing("pc", "Sheets Layers Lights", "sheet.dwg", "Sheet", job);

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

        /// <summary>A small A3 title block as a DXF beside the drawing (its frame, a strip of three labelled boxes) taught and
        /// saved as the Title Block window's From a File… and Save do.</summary>
        static void TeachFromDxf(string path)
        {
            string dxf = Path.Combine(Path.GetDirectoryName(path), "tb-a3.dxf");
            var g = new List<string> { "0", "SECTION", "2", "ENTITIES", "0", "LWPOLYLINE", "8", "0", "70", "1", "10", "0", "20", "0",
                "10", "420", "20", "0", "10", "420", "20", "297", "10", "0", "20", "297" };
            void Line(int x1, int y1, int x2, int y2) => g.AddRange(new[] { "0", "LINE", "8", "0", "10", x1 + "", "20", y1 + "", "11", x2 + "", "21", y2 + "" });
            Line(330, 10, 330, 287);
            Line(410, 10, 410, 287);
            foreach (int y in new[] { 287, 240, 190, 10 }) Line(330, y, 410, y);
            foreach (var (y, w) in new[] { (280, "PROJECT NAME:"), (232, "DRAWING TITLE:"), (182, "DRAWING NO:") })
                g.AddRange(new[] { "0", "TEXT", "8", "0", "10", "332", "20", y + "", "40", "2.5", "1", w });
            g.AddRange(new[] { "0", "ENDSEC", "0", "EOF" });
            File.WriteAllLines(dxf, g);
            TbCameIn came = TbLoose.Read(TbDxf.Read(dxf));
            TbTeaching teach = TbTeaching.From(came);
            teach.Source = dxf;
            TbTemplate t = TbFace.FromBoxes(teach.ToBoxes(), came.Paper, null);
            t.Teach = teach;
            t.Name = "tb-a3";
            Assert.Null(TbStore.Save(t, true));
        }

        // LSTBFRAME and LSTBUPDATE on an office block taught from a DXF: the shared frame is written from the DXF; the
        // block put on a sheet (Health's Put the Office A3 On) is named as its file, and found and written again.
        [Fact]
        public void OfficeBlockTaughtFromADxfIsFramedAndWritten()
        {
            InJob((p, path, doc) =>
            {
                TeachFromDxf(path);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.TbFrame));
                Assert.Contains("the shared frame written: ", Suite.Said);
                ObjectId lid;
                using (doc.LockDocument()) lid = LayoutManager.Current.CreateLayout("L-102");
                DrawingRole.Set(path, DrawingRole.Sheet);
                Assert.True(Db.AddSheet(p.Id, path, "L-102", "L-102", "Planting"));
                Assert.Equal(CommandOutcome.Ended, Act(ActCommands.TbUpdate, () => TitleBlockAct.PutOfficeOn()));
                Assert.Equal("tb-a3", In<BlockReference>(doc, Read<Layout>(doc.Database, lid).BlockTableRecordId).Single().Name);
                Assert.Equal(CommandOutcome.Ended, Act(ActCommands.TbUpdate, () => TitleBlockAct.Update(false, false)));
                Assert.Contains("brought up to date: 1 layout · 2 cells written · L-102: the office block, 2 boxes written.", Suite.Said);
            });
        }

        static Polyline Pline(bool closed, params double[] xy)
        {
            var pl = new Polyline { Closed = closed };
            for (int i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            return pl;
        }

        /// <summary>An act queued under its command the way its window queues it, then the command run with the answers.</summary>
        static T Queued<T>(string command, Func<T> act, params string[] answers)
        {
            T said = default(T);
            bool ran = false;
            ActCommands.Run(command, () => { said = act(); ran = true; });
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(command, answers));
            Assert.True(ran);
            return said;
        }

        static void Metres(Document doc) { using (doc.LockDocument()) doc.Database.Insunits = UnitsValue.Meters; }

        // LSKEYPLANPATH (Pick the Path): the picked polyline becomes the key plan's path, kept in millimetres.
        [Fact]
        public void KeyPlanPathTakesThePickedPolyline()
        {
            InJob((p, path, doc) =>
            {
                Metres(doc);
                string road = Draw(doc, Pline(false, 0, 0, 100, 0, 200, 50))[0];
                var k = new SheetSet.KeyPlan { Mode = "path" };
                Assert.Null(Queued("LSKEYPLANPATH", () => KeyPlanDraw.PickPath(k), road));
                Assert.Equal(new[] { 0.0, 0, 100000, 0, 200000, 50000 }, k.Path.SelectMany(v => v).ToArray());
            });
        }

        // LSKEYPLANFIT (Fit to the Site): a picked 200 x 100 m outline at 1:200 on A1 frames is covered by one row of
        // two cuts whose corner is the site's top left; an open polyline is refused and leaves the plan as it was.
        [Fact]
        public void KeyPlanFitCoversThePickedSite()
        {
            InJob((p, path, doc) =>
            {
                Metres(doc);
                string[] h = Draw(doc, Pline(true, 0, 0, 200, 0, 200, 100, 0, 100), Pline(false, 0, 0, 200, 0, 200, 100));
                var k = new SheetSet.KeyPlan();
                SheetSet.FitResult r = null;
                Assert.Equal("that polyline is not closed: the site's outline is a closed one", Queued("LSKEYPLANFIT", () => KeyPlanDraw.PickSite(k, out r), h[1]));
                Assert.Empty(k.Site);
                Assert.Null(Queued("LSKEYPLANFIT", () => KeyPlanDraw.PickSite(k, out r), h[0]));
                Assert.Equal(new[] { 1, 2, 2 }, new[] { k.Rows, k.Cols, r.Kept });
                Assert.Equal(new[] { 0.0, 100000 }, new[] { k.OriginX, k.OriginY });
                Assert.Equal("outline", k.SiteFrom);
                Assert.Equal(200000, k.Site[2][0]);
            });
        }

        // LSKEYPLANDRAW (Draw the Key Plan): every frame of the set drawn on the key plan's layer at its size in the
        // drawing's unit with its label centred on it; drawn again with a layout current, the last drawing is replaced
        // and the frames stay in model space.
        [Fact]
        public void KeyPlanDrawDrawsTheFramesOnce()
        {
            InJob((p, path, doc) =>
            {
                Metres(doc);
                var k = new SheetSet.KeyPlan { Rows = 1, Cols = 2 };
                Assert.Null(Queued("LSKEYPLANDRAW", () => KeyPlanDraw.Draw(k)));
                ObjectId paper = SheetLayout(doc, path);
                Assert.Null(Queued("LSKEYPLANDRAW", () => KeyPlanDraw.Draw(k)));
                Assert.Empty(In<Entity>(doc, paper));
                ObjectId ms = SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);
                Polyline[] frames = In<Polyline>(doc, ms);
                Assert.Equal(2, frames.Length);
                Assert.True(frames.All(f => f.Layer == KeyPlanDraw.Layer && f.Closed));
                Assert.Equal(new Point3d(136.8, -104, 0), frames[1].GeometricExtents.MinPoint);
                Assert.Equal(new Point3d(288.8, 0, 0), frames[1].GeometricExtents.MaxPoint);
                DBText[] labels = In<DBText>(doc, ms);
                Assert.Equal(new[] { "A1", "A2" }, labels.Select(t => t.TextString).ToArray());
                Assert.Equal(AttachmentPoint.MiddleCenter, labels[1].Justify);
                Assert.True(labels[1].AlignmentPoint.IsEqualTo(new Point3d(212.8, -52, 0)));
                Assert.True(k.Drawn);
            });
        }

        /// <summary>A block definition of the given attribute tags (and a circle), and one insert of it in model space
        /// at a point with its attributes; the insert.</summary>
        static BlockReference Insert(Document doc, string name, Point3d at, params string[] tagWords)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);
                ObjectId defId;
                if (bt.Has(name)) defId = bt[name];
                else
                {
                    var def = new BlockTableRecord { Name = name };
                    defId = bt.Add(def);
                    tr.AddNewlyCreatedDBObject(def, true);
                    var c = new Circle { Radius = 5 };
                    def.AppendEntity(c);
                    tr.AddNewlyCreatedDBObject(c, true);
                    for (int i = 0; i < tagWords.Length; i += 2)
                    {
                        var ad = new AttributeDefinition(Point3d.Origin, "", tagWords[i], tagWords[i], ObjectId.Null) { Height = 2.5 };
                        def.AppendEntity(ad);
                        tr.AddNewlyCreatedDBObject(ad, true);
                    }
                }
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                var br = new BlockReference(at, defId);
                ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                for (int i = 0; i < tagWords.Length; i += 2)
                {
                    var ar = new AttributeReference { Tag = tagWords[i], TextString = tagWords[i + 1], Position = at };
                    br.AttributeCollection.AppendAttribute(ar);
                    tr.AddNewlyCreatedDBObject(ar, true);
                }
                tr.Commit();
                return br;
            }
        }

        static void Stamp(Document doc, ObjectId id, string mark, string letter, string sheetId, string part, string sheetTags)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockPlacer.EnsureApp(doc.Database, tr, "LS_SECMARK");
                SectionMarkDraw.Stamp((Entity)tr.GetObject(id, OpenMode.ForWrite), mark, letter, sheetId, part, sheetTags);
                tr.Commit();
            }
        }

        // LSSECTIONBLOCK typed: the picked office block becomes the section mark, each attribute told what it holds
        // (guessed from its tag, else asked), kept for the office and the project.
        [Fact]
        public void SectionBlockRecordsTheOfficeMarker()
        {
            InJob((p, path, doc) =>
            {
                string[] keys = { "anno_secmark_block", "anno_secmark_from", "anno_secmark_map", "anno_secmark_dyn" };
                string[] was = keys.Select(Db.GetSetting).ToArray();
                try
                {
                    BlockReference br = Insert(doc, "OFFICE-SEC", Point3d.Origin, "LETTER", "A", "DWGNO", "L-1", "X9", "");
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSECTIONBLOCK", br.Handle.ToString(), "Title"));
                    Assert.Contains("Your office's section mark is now 'OFFICE-SEC' (one look)", Suite.Said);
                    Assert.Equal("OFFICE-SEC", Db.GetSetting("anno_secmark_block"));
                    Assert.Equal("OFFICE-SEC", Db.GetSetting("pj_anno_secmark_block"));
                    Dictionary<string, string> map = SectionMarks.UnpackMap(Db.GetSetting("pj_anno_secmark_map"));
                    Assert.Equal(new[] { "Letter", "Sheet", "Title" }, new[] { map["LETTER"], map["DWGNO"], map["X9"] });
                }
                finally { for (int i = 0; i < keys.Length; i++) Db.SetSetting(keys[i], was[i]); }
            });
        }

        // LSSECTIONFOLLOW typed: a section mark tied to a sheet whose number moved on takes the sheet's number.
        [Fact]
        public void SectionFollowRewritesTheSheetNumber()
        {
            InJob((p, path, doc) =>
            {
                DrawingRole.Set(path, DrawingRole.Sheet);
                Assert.True(Db.AddSheet(p.Id, path, "A1", "L-101", "Planting"));
                ProjectSheet sheet = Db.GetSheets(p.Id).Single();
                BlockReference br = Insert(doc, "SEC", Point3d.Origin, "LETTER", "A", "DWG-NO", "L-100");
                Stamp(doc, br.ObjectId, Guid.NewGuid().ToString("N"), "A", sheet.Id, "section", "DWG-NO");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSECTIONFOLLOW"));
                Assert.Contains("Section marks follow their sheets: A now reads DRG-sheet-000001 (1 mark)", Suite.Said);
                Dictionary<string, string> cells = Cells(doc, br);
                Assert.Equal("DRG-sheet-000001", cells["DWG-NO"]);
                Assert.Equal("A", cells["LETTER"]);
            });
        }

        // LSSECTIONTURN (Health's Turn Them Into Your Block): a section drawn the old way, two stamped bubbles and a
        // cut line, becomes one section block at its first bubble keeping its letter; the old pieces are erased.
        [Fact]
        public void SectionTurnMakesOldSectionsOneBlock()
        {
            InJob((p, path, doc) =>
            {
                BlockReference a = Insert(doc, "OLDMARK", new Point3d(1000, 2000, 0), "LETTER", "B");
                BlockReference b = Insert(doc, "OLDMARK", new Point3d(6000, 2000, 0), "LETTER", "B");
                string cut = Draw(doc, new Line(new Point3d(1000, 2000, 0), new Point3d(6000, 2000, 0)))[0];
                string mark = Guid.NewGuid().ToString("N");
                Stamp(doc, a.ObjectId, mark, "B", "", "mark", "");
                Stamp(doc, b.ObjectId, mark, "B", "", "mark", "");
                Stamp(doc, doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(cut, 16)), 0), mark, "B", "", "cut", "");
                ActCommands.Run(SectionOld.TurnCmd, SectionOldHealth.Turn);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(SectionOld.TurnCmd));
                Assert.Contains("Sections › Section B is now one section block each", Suite.Said);
                BlockReference one = In<Entity>(doc, SymbolUtilityServices.GetBlockModelSpaceId(doc.Database)).Cast<BlockReference>().Single();
                Assert.Equal(new Point3d(1000, 2000, 0), one.Position);
                Assert.Equal("L-ANNO-SECT", one.Layer);
                SectionMarkDraw.Read1 st = SectionMarkDraw.ReadStamp(one);
                Assert.Equal(new[] { mark, "B", "section" }, new[] { st.Mark, st.Letter, st.Part });
            });
        }

        /// <summary>The command line falls idle behind the test licence, as it does after a licensed command.</summary>
        static void IdleLicensed()
        {
            DateTime now = DateTime.UtcNow;
            LandscapeSuite.Core.Licence.Licence.UseForTest(new LandscapeSuite.Core.Licence.LicencePayload
            {
                Pc = LandscapeSuite.Core.Licence.PcParts.This.Code, Kind = "paid",
                IssuedAt = now.AddDays(-1), EndsAt = now.AddDays(30), OfflineUntil = now.AddDays(7),
            }, now);
            try { Session.Dispatcher.Idle(); }
            finally { LandscapeSuite.Core.Licence.Licence.UseForTest(null, now); }
        }

        // LSSHEETVPON (queued on idle when a listed layout is first shown): a sheet file made by Make Their Files holds its
        // layout's viewport off and marked, its layout listed under the file; shown, the marked viewport turns on and the
        // layout comes off the list; a viewport not marked stays off.
        [Fact]
        public void SheetVpOnTurnsTheNewSheetsViewportOnAtFirstShowing()
        {
            InJob((p, path, doc) =>
            {
                string file = Path.Combine(Path.GetDirectoryName(path), "L-101.dwg");
                var row = new SheetMakerPlan.Row { Layout = "A1", File = file, Frame = new SheetSet.Frame { Cx = 5000, Cy = 3000 } };
                SheetFileMake.Result made = SheetFileMake.Make(p, SheetFileMake.Jobs(new List<SheetMakerPlan.Row> { row }, "", null, null), null, 100, 400, 250, 1);
                Assert.Equal(file, made.Made.Single());
                string key = SheetVpOn.KeyFor(file);
                Assert.Equal("A1", Db.GetSetting(key));
                OpenInFront(file, sheet =>
                {
                    ObjectId marked, other;
                    using (sheet.LockDocument())
                    using (var tr = sheet.Database.TransactionManager.StartTransaction())
                    {
                        var lo = (Layout)tr.GetObject(LayoutManager.Current.GetLayoutId("A1"), OpenMode.ForRead);
                        var ps = (BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForWrite);
                        marked = ps.Cast<ObjectId>().Single(id => tr.GetObject(id, OpenMode.ForRead) is Viewport);
                        Assert.False(((Viewport)tr.GetObject(marked, OpenMode.ForRead)).On);
                        var b = new Viewport { Width = 20, Height = 15 };
                        other = ps.AppendEntity(b);
                        tr.AddNewlyCreatedDBObject(b, true);
                        tr.Commit();
                    }
                    using (sheet.LockDocument()) LayoutManager.Current.CurrentLayout = "A1";
                    IdleLicensed();
                    Assert.Contains("A1: its viewport is on", Suite.Said);
                    using (var tr = sheet.Database.TransactionManager.StartTransaction())
                    {
                        var a = (Viewport)tr.GetObject(marked, OpenMode.ForRead);
                        Assert.True(a.On);
                        Assert.False(((Viewport)tr.GetObject(other, OpenMode.ForRead)).On);
                    }
                    Assert.True(string.IsNullOrEmpty(Db.GetSetting(key)));
                });
            });
        }

        // LSLENSHERE (As It Prints on the drawing as it stands): typed in model space of a sheet drawing it does not move
        // the tab itself but hands the sheet on to LSLENSGO, which opens it with As It Prints on; LSLENS turns it off.
        [Fact]
        public void LensHereHandsTheSheetOnToLensGo()
        {
            InJob((p, path, doc) =>
            {
                SheetLayout(doc, path);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.TbPut));
                using (doc.LockDocument()) LayoutManager.Current.CurrentLayout = "Model";
                try
                {
                    int at = Suite.Said.Length;
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSLENSHERE"));
                    string said = Suite.Said.Substring(at);
                    int go = said.IndexOf("Command: _.LSLENSGO", StringComparison.Ordinal);
                    Assert.True(go >= 0 && go < said.IndexOf("As It Prints is on A1", StringComparison.Ordinal));
                    Assert.Equal("A1", LayoutManager.Current.CurrentLayout);
                    Assert.True(LandscapeSuite.Drawing.Laying.AsItPrints.On);
                }
                finally { if (LandscapeSuite.Drawing.Laying.AsItPrints.On) Suite.RunLicensed("LSLENS"); }
                Assert.False(LandscapeSuite.Drawing.Laying.AsItPrints.On);
            });
        }

        /// <summary>Layers made in the drawing, each frozen and/or off as asked.</summary>
        static void Layers(Document doc, params (string name, bool frozen, bool off)[] layers)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                foreach (var l in layers)
                {
                    var r = new LayerTableRecord { Name = l.name, IsFrozen = l.frozen, IsOff = l.off };
                    lt.Add(r);
                    tr.AddNewlyCreatedDBObject(r, true);
                }
                tr.Commit();
            }
        }

        static void Stamped(Document doc, string handle, ResultBuffer stamp)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockPlacer.EnsureApp(doc.Database, tr, HatchPlacer.AppName);
                ((Entity)tr.GetObject(doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0), OpenMode.ForWrite)).XData = stamp;
                tr.Commit();
            }
        }

        // LSLAYERSHOW (the layer row's Show the Hidden Ones): the hidden layers that hold the suite's items are thawed
        // and turned on; a hidden layer holding only hand-drawn lines, and an empty one, stay hidden.
        [Fact]
        public void LayerShowThawsHiddenLayersThatHoldItems()
        {
            InJob((p, path, doc) =>
            {
                Layers(doc, ("L-PLNT", true, true), ("L-SKETCH", false, true), ("L-EMPTY", true, false));
                string[] h = Draw(doc, new Circle(Point3d.Origin, Vector3d.ZAxis, 500) { Layer = "L-PLNT" },
                    new Line(Point3d.Origin, new Point3d(10, 0, 0)) { Layer = "L-SKETCH" });
                Stamped(doc, h[0], HatchPlacer.IdentityXData(Guid.NewGuid().ToString(), "Oak", null, null));
                ActCommands.Run(ActCommands.LayerShow, () => LandscapeSuite.UI.LayerActsUi.ShowHidden(null));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.LayerShow));
                Assert.Contains("LSLAYERSHOW: 1 layer thawed and turned on — one undo.", Suite.Said);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                    LayerTableRecord L(string n) => (LayerTableRecord)tr.GetObject(lt[n], OpenMode.ForRead);
                    Assert.False(L("L-PLNT").IsFrozen || L("L-PLNT").IsOff);
                    Assert.True(L("L-SKETCH").IsOff);
                    Assert.True(L("L-EMPTY").IsFrozen);
                }
            });
        }

        // LSLAYERPURGE and LSLAYERMERGE typed (each asks in a window before it writes, and WPF does not run here):
        // Remove Empty offers only an empty layer of ours outside the standard, neither the user's own empty layer
        // nor a layer of ours holding a line, so here it says there is none; Merge Into asks at the command line which
        // layer to merge and refuses one the drawing lacks.
        [Fact]
        public void LayerPurgeAndMergeTypedOfferOnlyWhatTheyMay()
        {
            InJob((p, path, doc) =>
            {
                Layers(doc, ("MINE", false, false), ("L-USED", false, false));
                Draw(doc, new Line(Point3d.Origin, new Point3d(10, 0, 0)) { Layer = "L-USED" });
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.LayerPurge));
                Assert.Contains("Remove Empty — no empty layer of ours outside the standard in sheet.", Suite.Said);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.LayerMerge, "L-GONE"));
                Assert.Contains("Merge Into — L-GONE is not in sheet.", Suite.Said);
            });
        }

        // LSANNOFIX typed: the drawing's text styles take the standard's annotative flag, on where it says on and off
        // where it says off.
        [Fact]
        public void AnnoFixGivesTextStylesTheStandardsAnnotativeFlag()
        {
            InJob((p, path, doc) =>
            {
                List<AnnoStyle> std = AnnoStandard.Defaults();
                std[0].Annotative = 1;
                std[1].Annotative = 0;
                Assert.True(Db.SaveAnnoStandardProject(std, out string error), error);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.AnnoFix));
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var texts = (TextStyleTable)tr.GetObject(doc.Database.TextStyleTableId, OpenMode.ForRead);
                    Func<AnnoStyle, AnnotativeStates> flag = a => ((TextStyleTableRecord)tr.GetObject(texts[a.DrawingName], OpenMode.ForRead)).Annotative;
                    Assert.Equal(new[] { AnnotativeStates.True, AnnotativeStates.False }, new[] { flag(std[0]), flag(std[1]) });
                }
            });
        }

        /// <summary>A tag of the item as the suite lays it: an MLeader whose bubble block carries a CODE attribute,
        /// showing the code given; its id.</summary>
        static ObjectId CodeTag(Document doc, string item, string name, string code, Point3d at)
        {
            Database db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                BlockPlacer.EnsureApp(db, tr, "LS_CALLOUT");
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                ObjectId bubble, codeDef;
                if (bt.Has("PC_BUBBLE"))
                {
                    bubble = bt["PC_BUBBLE"];
                    codeDef = ((BlockTableRecord)tr.GetObject(bubble, OpenMode.ForRead)).Cast<ObjectId>().First(i => tr.GetObject(i, OpenMode.ForRead) is AttributeDefinition);
                }
                else
                {
                    var b = new BlockTableRecord { Name = "PC_BUBBLE" };
                    bubble = bt.Add(b);
                    tr.AddNewlyCreatedDBObject(b, true);
                    var c = new Circle(Point3d.Origin, Vector3d.ZAxis, 400);
                    b.AppendEntity(c);
                    tr.AddNewlyCreatedDBObject(c, true);
                    var ad = new AttributeDefinition(Point3d.Origin, "", "CODE", "Code", ObjectId.Null) { Height = 250 };
                    codeDef = b.AppendEntity(ad);
                    tr.AddNewlyCreatedDBObject(ad, true);
                }
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var ml = new MLeader();
                ms.AppendEntity(ml);
                tr.AddNewlyCreatedDBObject(ml, true);
                ml.ContentType = ContentType.BlockContent;
                ml.BlockContentId = bubble;
                ml.BlockPosition = at;
                ml.AddLeaderLine(at - new Vector3d(1000, 1500, 0));
                ml.SetBlockAttribute(codeDef, new AttributeReference { Tag = "CODE", TextString = code });
                ml.XData = new ResultBuffer(new TypedValue(1001, "LS_CALLOUT"), new TypedValue(1000, item), new TypedValue(1000, name));
                tr.Commit();
                return ml.ObjectId;
            }
        }

        static string CodeOn(Document doc, ObjectId tag)
        {
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ml = (MLeader)tr.GetObject(tag, OpenMode.ForRead);
                ObjectId def = ((BlockTableRecord)tr.GetObject(ml.BlockContentId, OpenMode.ForRead)).Cast<ObjectId>().First(i => tr.GetObject(i, OpenMode.ForRead) is AttributeDefinition);
                return ml.GetBlockAttribute(def).TextString;
            }
        }

        // LSRECODE typed: every tag that does not wear its item's code in the project's register takes it; a tag
        // already wearing its code, and a tag of an item with no code, are left alone; run again, nothing is due.
        [Fact]
        public void RecodeGivesTagsTheProjectsCode()
        {
            InJob((p, path, doc) =>
            {
                Db.RecordProjectCodes(new List<Db.CodeAssignment>
                {
                    new Db.CodeAssignment { BlockId = "pc-oak", Code = "T01", ItemName = "Oak" },
                    new Db.CodeAssignment { BlockId = "pc-ash", Code = "T02", ItemName = "Ash" },
                });
                ObjectId oak = CodeTag(doc, "pc-oak", "Oak", "Q9", new Point3d(0, 0, 0));
                ObjectId ash = CodeTag(doc, "pc-ash", "Ash", "T02", new Point3d(5000, 0, 0));
                ObjectId yew = CodeTag(doc, "pc-yew", "Yew", "Y1", new Point3d(9000, 0, 0));
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.Recode));
                Assert.Contains("LSRECODE: 1 tag took the project's codes.", Suite.Said);
                Assert.Equal(new[] { "T01", "T02", "Y1" }, new[] { CodeOn(doc, oak), CodeOn(doc, ash), CodeOn(doc, yew) });
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.Recode));
                Assert.EndsWith("LSRECODE: every tag already wears the project's code.\n", Suite.Said);
            });
        }

        /// <summary>A lighting code's block as the suite defines it (its mark naming the item and code v1), a body
        /// 200 across, placed once in model space; the block.</summary>
        static ObjectId LightCode(Document doc, string item)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);
                var b = new BlockTableRecord { Name = "PC-LAMP-L1", Comments = new PlacementDefs.Mark { Item = item, Look = "code:v1" }.Format() };
                ObjectId def = bt.Add(b);
                tr.AddNewlyCreatedDBObject(b, true);
                var c = new Circle(Point3d.Origin, Vector3d.ZAxis, 100);
                b.AppendEntity(c);
                tr.AddNewlyCreatedDBObject(c, true);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                var br = new BlockReference(new Point3d(1000, 1000, 0), def);
                ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                tr.Commit();
                return def;
            }
        }

        static double BodyRadius(Document doc, ObjectId def)
        {
            using (var tr = doc.Database.TransactionManager.StartTransaction())
                return ((Circle)tr.GetObject(((BlockTableRecord)tr.GetObject(def, OpenMode.ForRead)).Cast<ObjectId>().Single(), OpenMode.ForRead)).Radius;
        }

        // LSLIGHTSCALE typed: a placed lighting code drawn before light sizes followed the scale is redrawn at the
        // drawing's typed 1:200: its body scaled so the mark prints its shelf's 3.5 mm, its block stamped with the
        // scale; typed again, nothing is out of step.
        [Fact]
        public void LightScaleRedrawsCodesAtTheDrawingsScale()
        {
            InJob((p, path, doc) =>
            {
                ObjectId def = LightCode(doc, "pc-lamp");
                Db.SetSetting(Ink.ScaleKeyFor(path), "200");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.LightScale));
                Assert.Contains("1 code (1 light) redrawn for 1:200", Suite.Said);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var b = (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead);
                    LightStamp st = LightInkDefs.StampOf(b);
                    Assert.Equal(new[] { 200, 3.5 }, new[] { st.Den, st.MarkMm });
                }
                // the 200 across body now prints its 3.5 mm at 1:200: 700 across
                Assert.Equal(350, BodyRadius(doc, def), 6);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.LightScale));
                Assert.EndsWith("Every light here is already drawn for 1:200.\n", Suite.Said);
            });
        }

        // LSLIGHTBEAMS (the light sheet's cone saved): a strip of the code gets its glow, one offset each side at the
        // throw on the beam layer; the cone removed, the glows go.
        [Fact]
        public void LightBeamsRebakeTheGlowOfTheCodesStrips()
        {
            InJob((p, path, doc) =>
            {
                string strip = Draw(doc, Pline(false, 0, 0, 10000, 0))[0];
                Stamped(doc, strip, new ResultBuffer(new TypedValue(1001, HatchPlacer.AppName), new TypedValue(1000, "V:pc-v1")));
                Assert.Equal(1, Queued("LSLIGHTBEAMS", () => LightPlacer.RetrofitBeams("pc-v1", 30, 2000, "L-LITE-BEAM")));
                Assert.Contains("beam › 1 placed fitting(s) of this article re-baked to 30° @ 2000 mm on L-LITE-BEAM.", Suite.Said);
                ObjectId ms = SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);
                Polyline[] glows = In<Polyline>(doc, ms).Where(e => e.Layer == "L-LITE-BEAM").ToArray();
                Assert.Equal(new[] { -2000.0, 2000 }, glows.Select(g => g.GetPoint3dAt(0).Y).OrderBy(y => y).ToArray());
                Assert.Equal(1, Queued("LSLIGHTBEAMS", () => LightPlacer.RetrofitBeams("pc-v1", 0, 0, "L-LITE-BEAM")));
                Assert.Contains("stripped of their cones", Suite.Said);
                Assert.Equal(strip, In<Entity>(doc, ms).Single().Handle.ToString());
            });
        }

        // LSLIGHTMARK (the light sheet's mark size of a shelf): the shelf's placed codes are redrawn at the scale they
        // were stamped with, their mark now the shelf's new size; a code of another shelf is left as it was.
        [Fact]
        public void LightMarkRedrawsTheShelfsCodesAtItsNewSize()
        {
            InJob((p, path, doc) =>
            {
                using (new LibraryTrees(("Lighting", 9, "L-LITE")))
                {
                    string shelf = Db.GetCategoriesFlat().First().Id;
                    string lamp = Db.RegisterBlock(shelf, "PC Lamp", null, null, null, null, false, null, "mm");
                    Assert.True(Db.CopyItemIntoJob(lamp, true));
                    ObjectId def = LightCode(doc, lamp);
                    Db.SetSetting(Ink.ScaleKeyFor(path), "200");
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.LightScale));
                    Db.SetSetting(Ink.ScaleKeyFor(path), "100");
                    Db.SetSetting(LightInk.MarkKey(shelf), "5");
                    Assert.Equal(1, Queued(ActCommands.LightMark, () => LightInkDefs.RedrawShelf(Application.DocumentManager.MdiActiveDocument, shelf)));
                    // 5 mm at the stamped 1:200 (not the drawing's 1:100 now): 1000 across
                    Assert.Equal(500, BodyRadius(doc, def), 6);
                    Assert.Equal(0, Queued(ActCommands.LightMark, () => LightInkDefs.RedrawShelf(Application.DocumentManager.MdiActiveDocument, "another shelf")));
                    Assert.Equal(500, BodyRadius(doc, def), 6);
                }
            });
        }

        // LSBEDTAGBOX typed on one of a bed's leader tags: the bed's two leader tags go into one box tag stamped for the
        // bed, its row the item's project code over its three plants.
        [Fact]
        public void BedTagBoxGathersTheBedsTagsIntoOneBox()
        {
            InJob((p, path, doc) =>
            {
                using (new LibraryTrees(("Softscape", 1, "L-PLNT")))
                {
                    string oak = Db.RegisterBlock(Db.GetCategoriesFlat().First().Id, "PC Oak", null, null, null, null, false, null, "mm");
                    Assert.True(Db.CopyItemIntoJob(oak, true));
                    Db.RecordProjectCodes(new List<Db.CodeAssignment> { new Db.CodeAssignment { BlockId = oak, Code = "OK1", ItemName = "PC Oak" } });
                    ObjectId[] tags = Bed(doc, oak, "FPCBED");
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.BedTagBox, tags[0].Handle.ToString()));
                    Assert.Contains("Turn Into a Box: 1 bed is one box now, 2 tags gone into it", Suite.Said);
                    MLeader box = In<MLeader>(doc, SymbolUtilityServices.GetBlockModelSpaceId(doc.Database)).Single();
                    Assert.DoesNotContain(box.ObjectId, tags);
                    BedTagLaw.Stamp st = CalloutPlacer.ReadBedStamp(box);
                    Assert.True(st.IsBox);
                    Assert.Equal(new[] { "FPCBED", "OK1 ×3" }, new[] { st.Bed, st.Shown });
                }
            });
        }

        // LSBEDTAGLEADER typed on a bed's box (the drawing at 1:200): the box goes and the bed's item gets one leader tag
        // stamped for the bed.
        [Fact]
        public void BedTagLeaderTurnsTheBedsBoxIntoALeader()
        {
            InJob((p, path, doc) =>
            {
                bool madeTree = !Db.HasCategories();
                if (madeTree) Db.AddCategory(null, "Softscape", 1, "L-PLNT");
                try
                {
                    string oak = Db.RegisterBlock(Db.GetCategoriesFlat().First().Id, "PC Oak", null, null, null, null, false, null, "mm");
                    Assert.True(Db.CopyItemIntoJob(oak, true));
                    Db.RecordProjectCodes(new List<Db.CodeAssignment> { new Db.CodeAssignment { BlockId = oak, Code = "OK1", ItemName = "PC Oak" } });
                    Db.SetSetting(Ink.ScaleKeyFor(path), "200");
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.BedTagBox, Bed(doc, oak, "FPCBED")[0].Handle.ToString()));
                    ObjectId ms = SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);
                    MLeader box = In<MLeader>(doc, ms).Single();
                    Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.BedTagLeader, box.Handle.ToString()));
                    Assert.Contains("Turn Into a Leader: 1 box gone · 1 tag laid", Suite.Said);
                    MLeader tag = In<MLeader>(doc, ms).Single();
                    Assert.NotEqual(box.ObjectId, tag.ObjectId);
                    BedTagLaw.Stamp st = CalloutPlacer.ReadBedStamp(tag);
                    Assert.False(st.IsBox);
                    Assert.Equal(new[] { "FPCBED", oak }, new[] { st.Bed, st.Item });
                }
                finally
                {
                    if (madeTree)
                    {
                        using (var c = Db.OpenForTest()) Db.ExecForTest(c, "DELETE FROM categories;");
                        Db.LibraryChanged();
                    }
                }
            });
        }

        /// <summary>A bed the suite drew: three plants of the item under a fill record of the bed's name, and two leader
        /// tags of the item stamped for the bed; the tags.</summary>
        static ObjectId[] Bed(Document doc, string item, string bed)
        {
            Database db = doc.Database;
            var tags = new List<ObjectId>();
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                BlockPlacer.EnsureApp(db, tr, HatchPlacer.AppName);
                BlockPlacer.EnsureApp(db, tr, "LS_CALLOUT");
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                var plant = new BlockTableRecord { Name = "PC-OAK" };
                ObjectId pdef = bt.Add(plant);
                tr.AddNewlyCreatedDBObject(plant, true);
                var c = new Circle(Point3d.Origin, Vector3d.ZAxis, 300);
                plant.AppendEntity(c);
                tr.AddNewlyCreatedDBObject(c, true);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var rec = new FillRecord { Name = bed };
                rec["kind"] = "fill";
                foreach (var at in new[] { new Point3d(2000, 2000, 0), new Point3d(6000, 2000, 0), new Point3d(4000, 6000, 0) })
                {
                    var br = new BlockReference(at, pdef);
                    rec.Plants.Add(ms.AppendEntity(br));
                    tr.AddNewlyCreatedDBObject(br, true);
                    br.XData = HatchPlacer.IdentityXData(item, "PC Oak", null, null);
                }
                rec.Outers.Add(new List<LayPt> { new LayPt(0, 0), new LayPt(8000, 0), new LayPt(8000, 8000), new LayPt(0, 8000) });
                rec.Write(db, tr);
                foreach (var at in new[] { new Point3d(-2000, 2000, 0), new Point3d(10000, 2000, 0) })
                {
                    var ml = new MLeader();
                    tags.Add(ms.AppendEntity(ml));
                    tr.AddNewlyCreatedDBObject(ml, true);
                    ml.ContentType = ContentType.MTextContent;
                    ml.MText = new MText { Contents = "OK1", Location = at };
                    ml.AddLeaderLine(new Point3d(2000, 2000, 0));
                    ml.XData = new ResultBuffer(new TypedValue(1001, "LS_CALLOUT"), new TypedValue(1000, item), new TypedValue(1000, "PC Oak"));
                    Assert.True(CalloutPlacer.StampBed(ml, db, tr, new BedTagLaw.Stamp { Bed = bed, Item = item, Look = BedLook.Leader }));
                }
                tr.Commit();
            }
            return tags.ToArray();
        }
    }
}
