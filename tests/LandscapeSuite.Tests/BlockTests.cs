using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    // The shared Core helpers behind the library's pictures and units, the block harvest and the
    // project's drawing register.
    [Collection("Suite")]
    public class BlockTests
    {
        /// <summary>A drawing of a circle and a line (and an attribute definition with this tag), in a unit, saved at path.</summary>
        static string Figure(string path, UnitsValue units, string tag)
        {
            using (var db = new Database(true, true))
            {
                db.Insunits = units;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var parts = new List<Entity> { new Circle(Point3d.Origin, Vector3d.ZAxis, 2), new Line(new Point3d(-2, 0, 0), new Point3d(2, 0, 0)) };
                    if (tag != null) parts.Add(new AttributeDefinition(Point3d.Origin, "Oak", tag, "?", ObjectId.Null));
                    foreach (var e in parts) { ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
                    tr.Commit();
                }
                db.SaveAs(path, DwgVersion.Current);
            }
            return path;
        }

        /// <summary>A block definition (a circle) in the database, inserted n times into model space; the inserts' handles.</summary>
        static string[] Inserts(Database db, string name, int n, double x0)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId defId = CircleBlock(db, tr, name, 500);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var got = new List<string>();
                for (int i = 0; i < n; i++)
                {
                    var br = new BlockReference(new Point3d(x0 + i * 2000, 0, 0), defId);
                    ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
                    got.Add(br.Handle.ToString());
                }
                tr.Commit();
                return got.ToArray();
            }
        }

        /// <summary>A drawing holding n inserts of a block, saved at path (its write time moved on, as a later save moves it).</summary>
        static string Planted(string path, string name, int n, int minutes)
        {
            using (var db = new Database(true, true))
            {
                Inserts(db, name, n, 0);
                db.SaveAs(path, DwgVersion.Current);
            }
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(minutes));
            return path;
        }

        /// <summary>A new project, current for the body with the unit given ("" none); the project current before is put back.</summary>
        static void InProject(string code, string unit, Action<Project> body)
        {
            Suite.Start();
            Db.EnsureCreated();
            string was = Db.CurrentProjectId();
            Project p = Db.CreateProject(code, "Block Test " + code, "C", "T");
            Db.SetSetting("pj_unit", unit);
            try { body(p); }
            finally { Db.SetCurrentProject(was); }
        }

        /// <summary>A shelf of the test's own for the body. Its root is not in the library, so the library's own tree is left
        /// as the other tests find it: the shelf goes again afterwards with what was filed on it.</summary>
        static void OnShelf(string name, Action<Category> body)
        {
            Suite.Start();
            string id = Db.AddCategory("bt-root-" + name, name, 90, null);
            try { body(Db.Library.Categories().Single(c => c.Id == id)); }
            finally
            {
                foreach (var b in Db.GetAllBlocks().Where(b => b.CategoryId == id)) Db.DeleteBlock(b.Id);
                Db.RemoveCategory(id);
            }
        }

        static string Lib(string rel) => Path.Combine(Db.LibraryRoot, rel.Replace('/', Path.DirectorySeparatorChar));

        // Harvest: every drawing of a folder is filed on the shelf with the unit and attributes it declares, and drawn as
        // its thumbnail; a second run leaves what is already there alone.
        [Fact]
        public void HarvestFilesAFolderOfDrawingsIntoTheLibrary()
        {
            OnShelf("Harvest Trees", shelf =>
            {
                string dir = Path.Combine(TestRoot.Dir, "harvest-in");
                Directory.CreateDirectory(dir);
                Figure(Path.Combine(dir, "Oak: Tree.dwg"), UnitsValue.Meters, "SPECIES");
                Figure(Path.Combine(dir, "Bare.dwg"), UnitsValue.Undefined, null);

                BatchHarvest.Result r = BatchHarvest.Run(dir, shelf.Id, false, null);
                Assert.Equal(2, r.Registered);
                Assert.Contains("Oak: Tree — registered (m), 1 attribute(s)", r.Lines);
                Assert.Contains("Bare — registered (unitless)", r.Lines);

                BlockDef oak = Db.GetAllBlocks().Single(b => b.CategoryId == shelf.Id && b.Name == "Oak: Tree");
                Assert.Equal("Blocks/Harvest Trees/Harvest Trees/Oak- Tree.dwg", oak.SourceRelPath);
                Assert.Equal("m", oak.Units);
                Assert.Equal("Oak", Db.Library.Item(oak.Id).Attrs["SPECIES"]);
                using (var db = new Database(false, true))
                {
                    db.ReadDwgFile(Lib(oak.SourceRelPath), FileShare.Read, true, "");
                    Assert.Equal(UnitsValue.Meters, db.Insunits);
                }
                Assert.True(File.Exists(oak.ThumbPath));
                Assert.True(File.Exists(ThumbnailService.PreviewCachePath(oak.Id)));
                using (var png = new Bitmap(oak.ThumbPath)) Assert.NotEqual(png.GetPixel(0, 128).ToArgb(), png.GetPixel(8, 128).ToArgb());

                BatchHarvest.Result again = BatchHarvest.Run(dir, shelf.Id, false, null);
                Assert.Equal(0, again.Registered);
                Assert.Equal(2, again.Skipped);
            });
        }

        // A card saved with new units while its own drawing is gone: nothing moves, and the drawing filed under the
        // name it is saved with, another card's, keeps its own units.
        [Fact]
        public void SavingACardWithoutItsDrawingLeavesAnotherCardsDrawingAlone()
        {
            OnShelf("Save Trees", shelf =>
            {
                string elms = Db.AddCategory(shelf.Id, "Elms", 1, null);
                try
                {
                    string other = Path.Combine(Db.LibraryRoot, "Blocks", "Save Trees", "Elms", "Elm.dwg");
                    Directory.CreateDirectory(Path.GetDirectoryName(other));
                    Figure(other, UnitsValue.Millimeters, null);
                    string id = Db.RegisterBlock(elms, "Old Elm", "Elm.dwg", null, null, null, false, null, "mm");
                    BlockDef card = Db.GetAllBlocks().Single(b => b.Id == id);

                    Assert.True(LibraryItemSave.Apply(card, new LibraryItemSave.Input { Name = "Elm", CategoryId = elms, Units = "m" }, out string note, out string error), error);
                    using (var db = new Database(false, true))
                    {
                        db.ReadDwgFile(other, FileShare.Read, true, "");
                        Assert.Equal(UnitsValue.Millimeters, db.Insunits);
                    }
                }
                finally
                {
                    foreach (var b in Db.GetAllBlocks().Where(b => b.CategoryId == elms)) Db.DeleteBlock(b.Id);
                    Db.RemoveCategory(elms);
                }
            });
        }

        // The project's count from its register: closed drawings are read once and stored, read again only when the
        // file changes, a missing one is said, and an open one is counted as it stands.
        [Fact]
        public void ProjectCountRescansOnlyChangedDrawings()
        {
            InProject("bt-scan", "", p =>
            {
                string dir = Path.Combine(TestRoot.Dir, "scan");
                Directory.CreateDirectory(dir);
                string a = Planted(Path.Combine(dir, "a.dwg"), "Scan Oak", 3, 0), b = Planted(Path.Combine(dir, "b.dwg"), "Scan Oak", 2, 0);
                Db.AddProjectDrawing(p.Id, a, "A");
                Db.AddProjectDrawing(p.Id, b, "B");
                Db.AddProjectDrawing(p.Id, Path.Combine(dir, "gone.dwg"), "Gone");

                Assert.Equal(5, JobCount.Rows().Single(r => r.Name == "Scan Oak").Qty);
                Assert.True(DrawingScanner.JudgedNow(a) && DrawingScanner.JudgedNow(b));
                Assert.Equal(3, Db.GetDrawingCounts(a).Single().Handles.Split(' ').Length);

                Planted(b, "Scan Oak", 4, 5);
                DrawingScanner.RescanResult rr;
                var rows = DrawingScanner.ProjectTotals(p.Id, Db.BlocksJobFirst(), Db.GetCategoriesFlat(), out rr, false);
                Assert.Equal("1 drawing read · 1 unchanged · 1 missing from disk", rr.Summary());
                Assert.Equal(7, rows.Single(r => r.Name == "Scan Oak").Qty);

                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(a, false);
                try
                {
                    Inserts(doc.Database, "Scan Oak", 1, 90000);
                    rows = DrawingScanner.ProjectTotals(p.Id, Db.BlocksJobFirst(), Db.GetCategoriesFlat(), out rr, true);
                    Assert.Equal("1 drawing read · 1 open, counted live · 1 missing from disk", rr.Summary());
                    Assert.Equal(8, rows.Single(r => r.Name == "Scan Oak").Qty);
                }
                finally { doc.CloseAndDiscard(); }
            });
        }

        // A block picked in the drawing in front is taken out to a file of its own (once, however many of its inserts
        // were picked) and filed as a symbol on a shelf, with its drawing's unit and its thumbnail.
        [Fact]
        public void BlockPickedInTheDrawingIsFiledAsASymbol()
        {
            OnShelf("Harvest Shrubs", shelf =>
            {
                string[] picked = Inserts(Suite.Drawing.Database, "BT Shrub", 2, -400000);
                HostIO.Input.Add(string.Join(" ", picked));
                List<BlockHarvester.Harvest> got = BlockHarvester.FromBlocksInDrawing();
                BlockHarvester.Harvest h = Assert.Single(got);
                Assert.Equal("BT Shrub", h.SuggestedName);
                Assert.True(h.IsTemp && File.Exists(h.SourcePath));

                string id = SymbolIntake.FileAndAddSymbol(shelf, h, "Shrub");
                CategorySymbol sym = Db.GetCategorySymbol(id);
                Assert.Equal("mm", sym.Units);
                Assert.True(File.Exists(Lib(sym.SourceRelPath)));
                Assert.False(File.Exists(h.SourcePath));
                Assert.True(File.Exists(Db.ResolvePicture(sym.ThumbPath)));
                using (var db = new Database(false, true))
                {
                    db.ReadDwgFile(Lib(sym.SourceRelPath), FileShare.Read, true, "");
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                        Assert.Single(((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).Cast<ObjectId>());
                }
            });
        }

        // A variant dressed in a hatch gets its overlay picture at once: the pattern's lines over a 5 m patch, laid in
        // the unit its scale is kept for (a metre project: 0.25 m apart, 20 lines).
        [Fact]
        public void VariantOverlayIsDrawnFromItsHatches()
        {
            InProject("bt-ovl", "m", p =>
            {
                string hatches = LibraryHome.HatchesSearch(Db.LibraryRoot)[0];
                Directory.CreateDirectory(hatches);
                File.WriteAllText(Path.Combine(hatches, "BTROWS.pat"), "*BTROWS, rows 250 apart\n0, 0,125, 0,250\n");
                string item = "bt-paving", key = CountEngine.VariantKeyOf("600x300", "", "", "");

                VariantDraws.Write(item, key, new[] { new AllocatedHatch { Slot = 0, Pattern = "BTROWS", Scale = 0.001 } }, null);
                string png = ThumbnailService.OverlayThumbCached(item, key);
                Assert.NotNull(png);
                Assert.NotEqual(png, ThumbnailService.OverlayThumbCached(item, ""));
                using (var bmp = new Bitmap(png))
                {
                    int rows = 0;
                    bool was = false;
                    for (int y = 0; y < bmp.Height; y++)
                    {
                        bool ink = bmp.GetPixel(bmp.Width / 2, y).GetBrightness() < 0.6;
                        if (ink && !was) rows++;
                        was = ink;
                    }
                    Assert.Equal(20, rows);
                }
            });
        }

        // LSCARPARKROW in a drawing drawn in metres: 15 units of kerb are 15 m, six 2.5 m bays, said in metres.
        [Fact]
        public void CarParkRowReadsAMetreDrawingInMetres()
        {
            Suite.Start();
            string was = Db.CurrentProjectId();
            Database db = Suite.Drawing.Database;
            UnitsValue unit = db.Insunits;
            Db.SetCurrentProject("");
            db.Insunits = UnitsValue.Meters;
            try
            {
                string kerb;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var pl = new Polyline();
                    pl.AddVertexAt(0, new Point2d(0, -300), 0, 0, 0);
                    pl.AddVertexAt(1, new Point2d(20, -300), 0, 0, 0);
                    ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
                    tr.Commit();
                    kerb = pl.Handle.ToString();
                }
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCARPARKROW", kerb, "", "0,-300", "15,-300"));
                Assert.Contains("Kerb Row · 6 bays (2.50 × 5.50 m) · 15.00 m of kerb", Suite.Said);
            }
            finally { db.Insunits = unit; Db.SetCurrentProject(was); }
        }

        // Millimetres per unit: the project's unit governs every drawing but one that keeps its own; with no project
        // unit the drawing's declared unit; with neither, 1.
        [Fact]
        public void MillimetresPerUnitFollowTheProjectUnlessTheDrawingKeepsItsOwn()
        {
            InProject("bt-unit", "", p =>
            {
                string path = Figure(Path.Combine(TestRoot.Dir, "metres.dwg"), UnitsValue.Meters, null);
                using (var metres = new Database(false, true))
                using (var none = new Database(true, true))
                {
                    metres.ReadDwgFile(path, FileShare.Read, true, "");
                    none.Insunits = UnitsValue.Undefined;
                    Assert.Equal(1000, ThumbnailService.MmPerUnitOf(metres));
                    Assert.Equal("unitless", ThumbnailService.UnitShortOf(none));
                    Assert.Equal(1, ThumbnailService.MmPerUnitOf(none));

                    Db.SetSetting("pj_unit", "mm");
                    Assert.Equal(1, ThumbnailService.MmPerUnitOf(metres));
                    Db.SetSetting(ThumbnailService.UnitAckKeyFor(path), "1");
                    Assert.Equal(1000, ThumbnailService.MmPerUnitOf(metres));
                    Assert.Null(ThumbnailService.UnitAckKeyFor("metres.dwg"));
                }
            });
        }

        // A picture drawn again under its own file's name lands on that file, as the library's re-render passes
        // expect; a hatch symbol's own swatch is the one its cached look finds.
        [Fact]
        public void PicturesDrawnAgainLandOnTheirOwnFile()
        {
            Suite.Start();
            string dwg = Figure(Path.Combine(TestRoot.Dir, "sym.dwg"), UnitsValue.Millimeters, null);
            string thumb = ThumbnailService.RenderSymbolThumb(dwg, "sym_bt1");
            Assert.Equal("sym_bt1.png", Path.GetFileName(thumb));
            Assert.Equal(thumb, ThumbnailService.RenderSymbolThumb(dwg, Path.GetFileNameWithoutExtension(thumb)));

            var hatch = new CategorySymbol { Id = "bt-hatch", Kind = "hatch", HatchPattern = "SOLID" };
            string swatch = ThumbnailService.RenderHatchSwatch(hatch, "sym_bt2");
            Assert.Equal(swatch, ThumbnailService.RenderHatchSwatch(hatch, Path.GetFileNameWithoutExtension(swatch)));
            string own = ThumbnailService.EnsureSymbolThumb(hatch);
            Assert.Equal(own, ThumbnailService.SymbolOverlayThumbCached(hatch));
        }

        // Clearing a material's own hatches inside a project takes out that project's copy only: the library's
        // hatch stays for the library and every other project.
        [Fact]
        public void ClearingHatchesInAProjectLeavesTheLibrarysHatch()
        {
            Suite.Start();
            Db.EnsureCreated();
            string was = Db.CurrentProjectId();
            try
            {
                Db.SetCurrentProject("");
                Db.SetBlockHatch("bt-clear", "", 0, "ANSI31", 1, 0, null);
                InProject("bt-clr", "m", p =>
                {
                    Db.SetBlockHatch("bt-clear", "", 0, "ANSI37", 1, 0, null);
                    Db.ClearBlockHatches("bt-clear", "");
                    Assert.Empty(Db.GetBlockHatches("bt-clear", ""));
                });
                Db.SetCurrentProject("");
                Assert.Equal("ANSI31", Db.GetBlockHatches("bt-clear", "").Single().Pattern);
            }
            finally { Db.SetCurrentProject(was ?? ""); }
        }

        // A saved drawing that stops wearing a band pattern lets it leave the project file only when no other
        // drawing wears it, whatever case that drawing spells its name in.
        [Fact]
        public void APatternAnotherDrawingWearsStaysInTheProject()
        {
            InProject("bt-pat", "m", p =>
            {
                Assert.True(Db.AddJobPattern("BTBAND", "*BTBAND, band\n0, 0,0, 0,100\n", "band"));
                Db.RecordPatternUse(Path.Combine(TestRoot.Dir, "band-a.dwg"), new[] { "BTBAND" });
                Db.RecordPatternUse(Path.Combine(TestRoot.Dir, "band-b.dwg"), new[] { "btband" });
                Assert.Empty(Db.RecordPatternUse(Path.Combine(TestRoot.Dir, "band-a.dwg"), new string[0]));
                Assert.Contains("BTBAND", Db.JobPatternNames());
            });
        }
    }
}
