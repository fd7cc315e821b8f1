using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    public class CountTests : IClassFixture<CountTests.Counting>
    {
        /// <summary>The project these tests count in: a plant (Oak) on the Softscape tree and a paving (Slab) on
        /// the Hardscape tree, both on the project. The two trees are made here when the library has none yet,
        /// and taken out again at the end, so the library is left as these tests found it.</summary>
        public sealed class Counting : LibraryTrees
        {
            internal readonly string Pid, Oak, Slab;

            public Counting() : base(("Softscape", 1, "L-PLNT"), ("Hardscape", 2, "L-SITE"))
            {
                Pid = Db.CreateProject("cnt", "Counting", "A Client", "A Town").Id;
                Oak = Item("Softscape", "Oak");
                Slab = Item("Hardscape", "Slab");
            }
        }

        readonly string _oak, _slab;

        public CountTests(Counting project)
        {
            Db.SetCurrentProject(project.Pid);
            _oak = project.Oak;
            _slab = project.Slab;
        }

        /// <summary>A block of this name (a circle) placed in model space, stamped as the suite stamps what it
        /// places (none: as drawn by hand); its handle.</summary>
        static string Place(Database db, string block, Point3d at, ResultBuffer stamp)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var br = new BlockReference(at, CircleBlock(db, tr, block, 500));
                Add(db, tr, br, stamp);
                tr.Commit();
                return br.Handle.ToString();
            }
        }

        /// <summary>A w × h rectangle hatched at (x, y), stamped; its handle.</summary>
        static string Area(Database db, double x, double y, double w, double h, ResultBuffer stamp)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var hatch = new Hatch();
                Add(db, tr, hatch, stamp);
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                hatch.AppendLoop(HatchLoopTypes.Polyline,
                    new Point2dCollection { new Point2d(x, y), new Point2d(x + w, y), new Point2d(x + w, y + h), new Point2d(x, y + h), new Point2d(x, y) },
                    new DoubleCollection { 0, 0, 0, 0, 0 });
                hatch.EvaluateHatch(true);
                tr.Commit();
                return hatch.Handle.ToString();
            }
        }

        static void Add(Database db, Transaction tr, Entity e, ResultBuffer stamp)
        {
            Drawings.Add(db, tr, e);
            if (stamp == null) return;
            RegisterApp(db, tr, HatchPlacer.AppName);
            e.XData = stamp;
        }

        static string LayerOf(string handle)
        {
            Database db = Suite.Drawing.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
                return ((Entity)tr.GetObject(IdOf(db, handle), OpenMode.ForRead)).Layer;
        }

        // LSSTANDARDFIX: what the suite placed and left on layer 0 goes to its tree's layer, read by the item
        // its stamp names; a block drawn by hand with the same name has no stamp and stays.
        [Fact]
        public void StandardFixPutsPlacedThingsOnTheirLayer()
        {
            Database db = Suite.Drawing.Database;
            string plant = Place(db, "Oak", new Point3d(0, 90000, 0), HatchPlacer.IdentityXData(_oak, "Oak", null, null));
            string paving = Area(db, 0, 92000, 4000, 3000, HatchPlacer.IdentityXData(_slab, "Slab", "600x600", null, null, null, 0));
            string byHand = Place(db, "Oak", new Point3d(2000, 90000, 0), null);
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSTANDARDFIX"));
            Assert.Equal("L-PLNT", LayerOf(plant));
            Assert.Equal("L-SITE", LayerOf(paving));
            Assert.Equal("0", LayerOf(byHand));
        }

        // LSBUILDUPSECTION: the picked area's variant is read from its stamp; the variant id it carries names
        // the variant as it is called now (renamed since it was placed), so the build-up kept under the new
        // name is drawn.
        [Fact]
        public void BuildUpSectionDrawsTheBuildUpOfThePlacedVariant()
        {
            string was = CountEngine.VariantKeyOf("600x600", "Grey", null, null), now = CountEngine.VariantKeyOf("600x600", "Silver Grey", null, null);
            string vid = Db.VariantIdFor(_slab, was);
            Assert.True(Db.RenameVariant(_slab, was, now));
            Db.SaveVariantBuildUps(_slab, now, new List<VariantBuildUp> { new VariantBuildUp { Layers =
            {
                new BuildUpLayer { Name = "Slab", ThicknessMm = 50 },
                new BuildUpLayer { Name = "Bedding", ThicknessMm = 30 },
            } } });
            string area = Area(Suite.Drawing.Database, 0, 96000, 4000, 3000, HatchPlacer.IdentityXData(_slab, "Slab", "600x600", "Grey", null, null, 0, null, vid));
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSBUILDUPSECTION", area, "", "0,100000"));
            Assert.Contains("LSBUILDUPSECTION › Slab — 80 mm deep", Suite.Said);
        }

        // The count of a drawing: a placement counts under the item its stamp names, a block drawn by hand
        // under the item of its block's name; Hardscape rows split by variant, a plant with no sizes does
        // not; an overlay top's area is the hatch's below it and is not counted again.
        [Fact]
        public void CountReadsEachPlacementUnderItsItemAndVariant()
        {
            var db = new Database(true, true);
            Place(db, "Oak", new Point3d(0, 0, 0), HatchPlacer.IdentityXData(_oak, "Oak", "Big", null));
            Place(db, "Oak", new Point3d(1000, 0, 0), HatchPlacer.IdentityXData(_oak, "Oak", "Small", null));
            Place(db, "Oak", new Point3d(2000, 0, 0), null);
            Area(db, 0, 5000, 4000, 3000, HatchPlacer.IdentityXData(_slab, "Slab", "600x600", null, null, null, 0));
            Area(db, 0, 5000, 4000, 3000, HatchPlacer.IdentityXData(_slab, "Slab", "600x600", null, null, null, 1));
            Area(db, 0, 9000, 1000, 1000, HatchPlacer.IdentityXData(_slab, "Slab", "600x600", null, null, null, 0));
            Area(db, 0, 11000, 2000, 1000, HatchPlacer.IdentityXData(_slab, "Slab", "300x300", null, null, null, 0));

            List<CountRow> rows = CountEngine.ScanDatabase(db, Db.BlocksJobFirst(), Db.GetCategoriesFlat());
            Assert.Equal(3, rows.Count);
            Assert.Equal(3, rows.Single(r => r.Id == _oak).Qty);
            CountRow big = rows.Single(r => r.Id == _slab && CountEngine.VariantKey(r.Variant) == CountEngine.VariantKeyOf("600x600", null, null, null));
            Assert.Equal(2, big.Areas);
            Assert.Equal(13000000, big.AreaM2, 3);
            Assert.Equal(2000000, rows.Single(r => r.Id == _slab && r != big).AreaM2, 3);
        }

        // A stored key follows its item: a key stored under the item's name reads under its id now, and the
        // key under the id has the name form as its older spelling; an item no longer known keeps its key.
        [Fact]
        public void StoredKeysFollowTheItemTheyName()
        {
            string vk = CountEngine.VariantKeyOf("600x600", null, null, null);
            Assert.Equal(_slab + vk, CountEngine.CurrentItemKey("Slab" + vk));
            Assert.Equal("Slab" + vk, CountEngine.LegacyItemKey(_slab + vk));
            Assert.Equal("Slab" + vk, CountEngine.NameForKey(_slab + vk));
            Assert.Equal("Gone" + vk, CountEngine.CurrentItemKey("Gone" + vk));
            Assert.Null(CountEngine.LegacyItemKey("Gone" + vk));
        }

        // The tag layer of an item is the one the project keeps for the item's tree, the item named by its id or
        // its name; a tree that keeps none gives none.
        [Fact]
        public void TagLayerIsTheOneTheItemsTreeKeeps()
        {
            Db.SetSetting(TagLayers.LayerKey("Softscape"), "L-PLNT-TAGS");
            Assert.Equal("L-PLNT-TAGS", TagLayers.LayerForItem(_oak));
            Assert.Equal("L-PLNT-TAGS", TagLayers.LayerForItem("Oak"));
            Assert.Equal("", TagLayers.LayerForItem(_slab));
        }

        // What a drawing is tagged in is the tree its card on the project's Drawings list is filed under; a
        // drawing filed under none, or not on the list, tags everything.
        [Fact]
        public void DrawingIsTaggedInTheTreeItsCardNames()
        {
            string dir = Path.Combine(TestRoot.Dir, "counting");
            string planting = Path.Combine(dir, "Planting.dwg"), general = Path.Combine(dir, "General.dwg");
            Db.AddProjectDrawing(Db.CurrentProjectId(), planting, "Planting");
            Db.AddProjectDrawing(Db.CurrentProjectId(), general, "General");
            Db.SetDrawingCategory(Db.CurrentProjectId(), planting, "Softscape");
            Assert.Equal("soft", TagKind.OfDrawing(planting));
            Assert.Null(TagKind.OfDrawing(general));
            Assert.Null(TagKind.OfDrawing(Path.Combine(dir, "Elsewhere.dwg")));
        }
    }
}
