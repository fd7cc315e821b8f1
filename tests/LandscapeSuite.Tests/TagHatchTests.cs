using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Laying;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class TagHatchTests
    {
        // ---- drawing helpers ----

        /// <summary>The library seeded and a project open, as a user has them before any of these jobs.</summary>
        static Project Job()
        {
            Suite.Start();
            Db.EnsureCreated();
            Seeder.Run();
            return Db.GetCurrentProject() ?? Db.CreateProject("th", "Tag Hatch", "", "");
        }

        /// <summary>A plant of the Softscape shelf taken into the open project; its id.</summary>
        static string SoftItem(string name)
        {
            Category soft = Db.GetCategoriesFlat().First(c => c.Name == "Softscape");
            string id = Db.RegisterBlock(soft.Id, name, null, null, null, null, false, null, "mm");
            Assert.True(Db.CopyItemIntoJob(id, true));
            return id;
        }

        /// <summary>A pattern file of the library's imported hatches: rows 10 apart, or a three-family motif.</summary>
        static string Pattern(string name, string lines)
        {
            Directory.CreateDirectory(HatchImporter.HatchesDir);
            File.WriteAllText(Path.Combine(HatchImporter.HatchesDir, name + ".pat"), "*" + name + ", test\n" + lines);
            return name;
        }

        static ObjectId Block(Database db, Transaction tr, string name, params Entity[] ents)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var b = new BlockTableRecord { Name = name };
            ObjectId id = bt.Add(b);
            tr.AddNewlyCreatedDBObject(b, true);
            foreach (var e in ents) { b.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
            return id;
        }

        /// <summary>A square bed hatch (user lines at 15°) stamped as the plant, drawn into model space; its id.</summary>
        static ObjectId Bed(Database db, Transaction tr, string item, string name)
        {
            RegisterApp(db, tr, HatchPlacer.AppName);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var h = new Hatch();
            ms.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);
            h.PatternAngle = Math.PI / 12;
            h.PatternSpace = 500;
            h.SetHatchPattern(HatchPatternType.UserDefined, "_USER");
            h.AppendLoop(HatchLoopTypes.Polyline,
                new Point2dCollection { new Point2d(0, 0), new Point2d(5000, 0), new Point2d(5000, 5000), new Point2d(0, 5000), new Point2d(0, 0) },
                new DoubleCollection(new double[5]));
            h.XData = new ResultBuffer(new TypedValue(1001, HatchPlacer.AppName), new TypedValue(1000, item), new TypedValue(1000, name));
            return h.ObjectId;
        }

        /// <summary>A drawing of the project kept on disk: one soft bed built while World was current, its site
        /// frame kept as UCS "Site" at 30°.</summary>
        static string BedDrawing(string file, string item)
        {
            string path = Path.Combine(TestRoot.Dir, file);
            using (var db = new Database(true, true))
            {
                using (var tr = db.TransactionManager.StartTransaction()) { Bed(db, tr, item, "Oak Bed"); tr.Commit(); }
                db.SaveAs(path, DwgVersion.Current);
            }
            SiteFrame.Set(path, new HatchSite.Frame("Site", 30));
            return path;
        }

        static double Deg(double rad) => Math.Round(rad * 180 / Math.PI, 6);

        // ---- jobs ----

        // Project Health on a closed drawing: a soft bed built from World in a drawing whose site is turned 30° is one
        // "off the site" row, with its Show door and the Turn Them Square fix.
        [Fact]
        public void HealthListsBedsBuiltOffTheSite()
        {
            Job();
            string path = BedDrawing("health.dwg", SoftItem("Oak"));
            ClosedRows.ReadResult read = ClosedJudges.Read(path, new[] { "hatchsite" }, null);
            Problem row = Assert.Single(read.Rows["hatchsite"]);
            Assert.Equal("1 bed's lines run off the site", row.Text);
            Assert.Equal("1 bed built from another UCS than the site (UCS \"Site\" at 30°)", row.What);
            Assert.Equal("hsite:square", row.FixDoor);
            ProblemLine line = Assert.Single(row.Lines);
            Assert.Equal("Oak Bed · 30° off the site", line.Text);
            Assert.StartsWith("hsite:show|", line.Door);
        }

        // LSHATCHSQUARE (Health's Turn Them Square): the bed is rebuilt from the site, its lines now at the site's 30°
        // plus its own 15°, its pattern angle as its card shows it.
        [Fact]
        public void TurnThemSquareRebuildsBedsFromTheSite()
        {
            Job();
            string path = BedDrawing("square.dwg", SoftItem("Birch"));
            Document front = Suite.Drawing;
            Document doc = Application.DocumentManager.Open(path, false);
            try
            {
                Assert.Equal(CommandOutcome.Ended, Act(ActCommands.HatchSquare, HatchSiteHealth.Square));
                Assert.Contains("Hatch Lines › 1 of 1 bed turned square to UCS \"Site\" at 30° · one Ctrl+Z puts them back.", Suite.Said);
                ObjectId bed;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                    bed = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead)).Cast<ObjectId>().Single();
                Hatch h = Read<Hatch>(doc.Database, bed);
                Assert.Equal(45, Deg(h.GetPatternDefinitionAt(0).Angle));
                Assert.Equal(15, Deg(h.PatternAngle));
                Assert.True(doc.Editor.CurrentUserCoordinateSystem.IsEqualTo(Matrix3d.Identity));
            }
            finally { doc.CloseAndDiscard(); Application.DocumentManager.MdiActiveDocument = front; }
        }

        // LSLENSGO (As It Prints): on a sheet whose viewport shows two callouts with overlapping bubbles, the sheet is
        // judged, a Touching row stands and its print mark is lit red with a white number; Esc leaves the marks, LSLENS
        // turns them off.
        [Fact]
        public void AsItPrintsMarksTouchingTagsOnTheirSheet()
        {
            Project p = Job();
            string path = Path.Combine(TestRoot.Dir, "sheet.dwg");
            using (var db0 = new Database(true, true)) db0.SaveAs(path, DwgVersion.Current);
            DrawingRole.Set(path, DrawingRole.Sheet);
            Db.AddProjectDrawing(p.Id, path, "Sheet");
            Document front = Suite.Drawing;
            Document doc = Application.DocumentManager.Open(path, false);
            try
            {
                Database db = doc.Database;
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    RegisterApp(db, tr, "LS_CALLOUT");
                    ObjectId bubble = Block(db, tr, "LS_BUBBLE", new Circle(Point3d.Origin, Vector3d.ZAxis, 400));
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    foreach (double x in new[] { 0.0, 600.0 })
                    {
                        var ml = new MLeader();
                        ms.AppendEntity(ml);
                        tr.AddNewlyCreatedDBObject(ml, true);
                        ml.ContentType = ContentType.BlockContent;
                        ml.BlockContentId = bubble;
                        ml.BlockPosition = new Point3d(x, 0, 0);
                        ml.AddLeaderLine(new Point3d(x, -1500, 0));
                        ml.XData = new ResultBuffer(new TypedValue(1001, "LS_CALLOUT"), new TypedValue(1000, "oak"), new TypedValue(1000, "Oak"));
                    }
                    // The sheet: a title block frame with two attributes over the A3 paper, a viewport at 1:100.
                    var lo = (Layout)tr.GetObject(LayoutManager.Current.CreateLayout("A1"), OpenMode.ForWrite);
                    lo.Initialize();
                    var frame = new Polyline();
                    foreach (var pt in new[] { new Point2d(0, 0), new Point2d(420, 0), new Point2d(420, 297), new Point2d(0, 297) })
                        frame.AddVertexAt(frame.NumberOfVertices, pt, 0, 0, 0);
                    frame.Closed = true;
                    var defs = new[] { new AttributeDefinition(new Point3d(400, 10, 0), "", "TITLE", "Title", ObjectId.Null),
                                       new AttributeDefinition(new Point3d(400, 20, 0), "", "NO", "No", ObjectId.Null) };
                    var tb = new BlockReference(Point3d.Origin, Block(db, tr, "FRAME", new Entity[] { frame }.Concat(defs).ToArray()));
                    var ps = (BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForWrite);
                    ps.AppendEntity(tb);
                    tr.AddNewlyCreatedDBObject(tb, true);
                    foreach (var def in defs)
                    {
                        var ar = new AttributeReference();
                        ar.SetAttributeFromBlock(def, tb.BlockTransform);
                        ar.TextString = "x";
                        tb.AttributeCollection.AppendAttribute(ar);
                        tr.AddNewlyCreatedDBObject(ar, true);
                    }
                    var vp = (Viewport)tr.GetObject(lo.GetViewports()[1], OpenMode.ForWrite);
                    vp.CenterPoint = new Point3d(200, 150, 0);
                    vp.Width = 300;
                    vp.Height = 200;
                    vp.ViewCenter = new Point2d(300, 0);
                    vp.CustomScale = 0.01;
                    tr.Commit();
                }

                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSLENSGO"));
                SheetRow touch = Assert.Single(SheetStore.Of(path).Rows, r => r.Kind == SheetKind.Touching);
                Assert.Equal("1 pair of tags touch on Viewport 1", touch.Sentence);
                Assert.Contains("As It Prints is on A1", Suite.Said);

                Lights.LightSet set = Lights._sets[(int)Lights.Set.Prints];
                PrintMark mark = set.Prints.Single(m => m.Red);
                MText number = set.Drawn.Select(d => d.Obj).OfType<MText>().Single(t => t.Contents == mark.Number.ToString());
                Assert.Equal(new byte[] { 255, 255, 255 }, Rgb(number));
                Assert.Contains(set.Drawn.Select(d => d.Obj).OfType<Hatch>(), d => Rgb(d).SequenceEqual(LightLook.Red));
                Lights.ClearEsc();
                Assert.Same(set, Lights._sets[(int)Lights.Set.Prints]);

                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSLENS"));
                Assert.Contains("As It Prints is off.", Suite.Said);
                Assert.Null(Lights._sets[(int)Lights.Set.Prints]);
            }
            finally { doc.CloseAndDiscard(); Application.DocumentManager.MdiActiveDocument = front; }
        }

        static byte[] Rgb(Entity e) => new[] { e.Color.Red, e.Color.Green, e.Color.Blue };

        // LSPLANTHATCH (the plant card's new hatch, followed by its placed beds): a typed 5 mm repeat of a pattern
        // whose rows lie 10 apart makes the bed annotative at scale 0.5.
        [Fact]
        public void PlantHatchRestyleSetsTheRepeatOnPaper()
        {
            Job();
            string pattern = Pattern("LSROWS", "0, 0,0, 0,10\n");
            string plant = "plant-" + Guid.NewGuid().ToString("N");
            Database db = Suite.Drawing.Database;
            ObjectId bed;
            using (Suite.Drawing.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction()) { bed = Bed(db, tr, plant, "Oak"); tr.Commit(); }

            var ah = new AllocatedHatch { Pattern = pattern, Scale = 1, PaperMm = 5, PaperTyped = true };
            int restyled = 0;
            Assert.Equal(CommandOutcome.Ended, Act(ActCommands.PlantHatch, () => restyled = HatchPlacer.RestylePlantHatches(plant, ah)));
            Assert.Equal(1, restyled);
            Hatch h = Read<Hatch>(db, bed);
            Assert.Equal(pattern, h.PatternName);
            Assert.Equal(0.5, h.PatternScale, 9);
            Assert.Equal(AnnotativeStates.True, h.Annotative);
        }

        // ---- the rules the jobs rest on ----

        static TagSpacing.Tag Tag(string name, double cx, double cy, double half, params double[][] segs)
        {
            var t = new TagSpacing.Tag
            {
                Name = name, Handle = name,
                Quad = new[] { cx - half, cy - half, cx + half, cy - half, cx + half, cy + half, cx - half, cy + half }
            };
            for (int i = 0; i < segs.Length; i++) { t.Segs.Add(segs[i]); t.FromArrow.Add(i == 0); }
            return t;
        }

        static TagSpacing.Pair PairOf(TagSpacing.Tag a, TagSpacing.Tag b)
        {
            var v = TagSpacing.Judge(new[] { a, b }, new TagSpacing.Rules { K = 1, Gap = 2, Corridor = 4 }, null);
            return v.Touch.Concat(v.Close).SingleOrDefault();
        }

        // Each pair is judged for the first thing that clashes: bubbles, a leader by a bubble (half the corridor), then
        // leaders; leaders meeting where both leave their arrows, and a stack, are let be.
        [Fact]
        public void SpacingNamesWhatClashes()
        {
            var far = new[] { 100.0, -50, 100, -20 };
            Assert.Equal("1 mm apart · Gap Between Tags asks 2 mm", TagSpacing.Words(PairOf(Tag("a", 0, 0, 5), Tag("b", 11, 0, 5))));
            Assert.Equal("the bubbles touch", TagSpacing.Words(PairOf(Tag("a", 0, 0, 5), Tag("b", 9, 0, 5))));
            Assert.Null(PairOf(Tag("a", 0, 0, 5), Tag("b", 12, 0, 5)));

            TagSpacing.Pair through = PairOf(Tag("a", 0, 0, 5, new[] { 50.0, 0, 5, 0 }), Tag("b", 30, 0, 5, far));
            Assert.Equal(TagSpacing.Reason.LeaderByBubble, through.Why);
            Assert.Equal("a leader runs through a bubble", TagSpacing.Words(through));
            Assert.Equal("a leader 1.5 mm from a bubble · the Leader Corridor asks 2 mm",
                TagSpacing.Words(PairOf(Tag("a", 0, 0, 5, new[] { 50.0, 6.5, 5, 6.5 }), Tag("b", 30, 0, 5, far))));
            Assert.Null(PairOf(Tag("a", 0, 0, 5, new[] { 50.0, 8, 5, 8 }), Tag("b", 30, 0, 5, far)));

            var a = Tag("a", 0, 0, 5, new[] { 40.0, -40, 40, 40 }, new[] { 40.0, 40, 5, 0 });
            var b = Tag("b", 0, 80, 5, new[] { 20.0, 0, 60, 0 }, new[] { 60.0, 0, 5, 80 });
            Assert.Equal("the leaders cross", TagSpacing.Words(PairOf(a, b)));
            var fromOne = Tag("b", 80, 0, 5, new[] { 40.0, -40, 75, -5 });
            Assert.Null(PairOf(a, fromOne));
            var s1 = Tag("s1", 0, 0, 5); var s2 = Tag("s2", 9, 0, 5);
            s1.Stack = s2.Stack = true;
            Assert.Null(PairOf(s1, s2));
        }

        // The verdict lights touching tags red and the rest amber (too close, no clear spot, leader past its length),
        // each with its reason; a touch outweighs a closeness.
        [Fact]
        public void SpacingVerdictLightsRedAndAmberWithReasons()
        {
            var tags = new List<TagSpacing.Tag>
            {
                Tag("A", 0, 0, 5), Tag("B", 9, 0, 5), Tag("C", 20, 0, 5),
                Tag("D", 100, 0, 5), Tag("E", 200, 0, 5),
            };
            tags[3].NoRoom = true;
            tags[4].LongLeader = true;
            tags[4].LongWords = TagSpacing.LongBy(30, 20, 0.5, 1, false);
            TagSpacing.Verdict v = TagSpacing.Judge(tags, new TagSpacing.Rules { K = 1, Gap = 2, Corridor = 4 }, null);
            Assert.Equal(new[] { 0, 1 }, v.Red());
            Assert.Equal(new[] { 2, 3, 4 }, v.Amber());
            Assert.Equal("with A: the bubbles touch", v.Why[1]);
            Assert.Equal("with B: 1 mm apart · Gap Between Tags asks 2 mm", v.Why[2]);
            Assert.Equal("laid where there was no clear spot", v.Why[3]);
            Assert.Equal("its leader is 30 mm, past the 20 mm Leader Length", v.Why[4]);
            Assert.Equal(new[] { 3 }, v.Alone);
            Assert.Equal("1 touching · 2 too close · 1 leader too long", TagSpacing.Counts(v.TouchingCount, v.TooCloseCount, v.TooLongCount));

            TagSpacing.Verdict focus = TagSpacing.Judge(tags, new TagSpacing.Rules { K = 1, Gap = 2, Corridor = 4 }, new[] { 2 });
            Assert.Empty(focus.Touch);
            Assert.Equal(new[] { 1, 2 }, focus.Amber());
        }

        // A bed is off the site when its first line, less its .pat family and its pattern angle, is not the site's
        // bearing; reversed lines run the same way, and solid, true-size and unread beds are not judged.
        [Fact]
        public void SiteJudgesPatternedBedsOnly()
        {
            HatchSite.Bed B(string name, double first, double pattern, double family = 0) =>
                new HatchSite.Bed { Name = name, FirstLineDeg = first, PatternAngleDeg = pattern, FamilyDeg = family };
            var beds = new[]
            {
                B("world", 15, 15), B("site", 45, 15), B("reversed", 225, 15), B("family", 120, 45, 45), B("hair", 45.04, 15),
                new HatchSite.Bed { Name = "solid", Solid = true, FirstLineDeg = 0 },
                new HatchSite.Bed { Name = "tile", LaidTrueSize = true, FirstLineDeg = 0 },
                new HatchSite.Bed { Name = "unread" },
            };
            var off = HatchSite.OffBeds(beds, HatchSite.Parse(HatchSite.Text(new HatchSite.Frame("Site", 30))));
            Assert.Equal(new[] { "world" }, off.Select(kv => kv.Key.Name));
            Assert.Equal(-30, off[0].Value, 9);
            Assert.Null(HatchSite.Parse(HatchSite.Text(null)));
        }

        // One repeat on paper: as typed; else a motif at its own 8 mm, a module at true size where it prints 5–10 mm,
        // else plain lines at 2 mm; nothing where the pattern's repeat is not known.
        [Fact]
        public void PaperRepeatIsTypedOrWorkedOut()
        {
            Job();
            string rows = Pattern("LSROWS", "0, 0,0, 0,10\n");
            string motif = Pattern("LSWAVE", "0, 0,0, 0,10, 5,-5\n60, 0,0, 0,10, 5,-5\n120, 0,0, 0,10, 5,-5\n");
            double Mm(string pattern, bool typed, double module, double den) =>
                HatchPaper.Effective(new AllocatedHatch { Pattern = pattern, PaperMm = 4, PaperTyped = typed, ModuleMm = module }, den, false);
            Assert.Equal(4, Mm(rows, true, 0, 100));
            Assert.Equal(8, Mm(motif, false, 600, 100));
            Assert.Equal(6, Mm(rows, false, 600, 100), 9);
            Assert.Equal(2, Mm(rows, false, 600, 50));
            Assert.Equal(0, Mm("LSNOSUCH", true, 0, 100));
            Assert.Equal(600, HatchPaper.ModuleOfKey(CountEngine.VariantKeyOf("600×300×50", "", "", "")));
        }

        // A schedule's size columns read in the project's unit: metres as millimetres or feet and inches, a pot kept in
        // centimetres going to inches only for an imperial unit, a range side by side and a word as it is.
        [Fact]
        public void ScheduleSizesReadInTheProjectsUnit()
        {
            Assert.Equal("1800 – 2400", ScheduleBuilder.SizeCell("1.8 – 2.4", "mature_height_m", "mm"));
            Assert.Equal("Indefinite", ScheduleBuilder.SizeCell("Indefinite", "mature_height_m", "mm"));
            Assert.Equal("Pot (cm)", ScheduleBuilder.SizeHeader("Pot (m)", "pot_size_cm", "mm"));
            Assert.Equal("Height (ft-in)", ScheduleBuilder.SizeHeader("Height (m)", "mature_height_m", "ft"));
            Assert.Equal("25", ScheduleBuilder.SizeCell("25", "pot_size_cm", "m"));
            Assert.Equal("5'-10 7/8\"", ScheduleBuilder.SizeCell("1.8", "mature_height_m", "ft"));
            Assert.Equal("9 13/16\"", ScheduleBuilder.SizeCell("25", "pot_size_cm", "in"));
        }
    }
}
