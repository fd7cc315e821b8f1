using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Access;
using LandscapeSuite.Drawing.CarParks;
using LandscapeSuite.Drawing.Walkways;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class SiteAccessTests
    {
        // ---- drawing helpers ----

        /// <summary>A new drawing of its own, open in front while the test runs, with a project open; closed afterwards.</summary>
        static void InDrawing(string file, Action<Document> test)
        {
            ProjectOpen("nc", "Site and Access");
            Drawings.InDrawing(file, null, test);
        }

        /// <summary>A closed polyline through these x,y pairs in the front drawing's model space; its id.</summary>
        static ObjectId Outline(params double[] xy)
        {
            Document doc = Suite.Drawing;
            using (doc.LockDocument()) return DrawPolyline(doc.Database, true, xy);
        }

        /// <summary>A 50 × 20 m car park laid in the front drawing as its window's Lay the Car Park does: the site
        /// outline's lay queued under LSCARPARK, then the command run. Its bays.</summary>
        static List<Entity> Lot(Document doc)
        {
            double k = ThumbnailService.MmPerUnitOf(doc.Database);
            ObjectId site = Outline(0, 0, 50000 / k, 0, 50000 / k, 20000 / k, 0, 20000 / k);
            var spec = new CarParkSpec
            {
                Site = new List<LayPt> { new LayPt(0, 0), new LayPt(50000, 0), new LayPt(50000, 20000), new LayPt(0, 20000) },
                EntryA = new LayPt(20000, 0), EntryB = new LayPt(26000, 0),
            };
            CarParkResult res = CarParkLive.Lay(spec, CarParkProfile.Resolve(out _));
            ActCommands.Run(ActCommands.CarPark, () => CarParkPlacer.Place(doc, site, res, k, out _));
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed(ActCommands.CarPark));
            return OnLayer(doc.Database, "L-PARK-BAY");
        }

        // ---- jobs ----

        // LSCARPARK: Lay the Car Park (queued from its window) draws the frame, aisles and bays in the site outline.
        [Fact]
        public void CarParkIsLaidInItsSite()
        {
            InDrawing("nc-lot.dwg", doc =>
            {
                List<Entity> bays = Lot(doc);
                Assert.Equal(24, bays.Count);
                Assert.Single(OnLayer(doc.Database, "L-PARK-FRAME"));
                Assert.NotEmpty(OnLayer(doc.Database, "L-PARK-AISLE"));
                double k = ThumbnailService.MmPerUnitOf(doc.Database);
                Assert.All(bays.Cast<BlockReference>(), b => Assert.True(b.Position.X > 0 && b.Position.X < 50000 / k && b.Position.Y > 0 && b.Position.Y < 20000 / k));
            });
        }

        // LSCARPARK: the accessible bay's own zone is striped in the zone's paint (yellow), not the bay's white line.
        [Fact]
        public void AccessibleBayZoneIsStripedInItsPaint()
        {
            OnNewProject("nc-paint", false, (pid, home) =>
            {
                CarParkType acc = CarParkTypes.ForJob().Single(t => t.Id == CarParkTypes.Accessible);
                acc.ZonePaint = "Yellow";
                Assert.True(CarParkTypes.Save(acc));
                Drawings.InDrawing("nc-paint.dwg", null, doc =>
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var bay = (BlockTableRecord)tr.GetObject(Lot(doc).Cast<BlockReference>()
                            .Single(b => b.Name.Contains("Accessible")).BlockTableRecord, OpenMode.ForRead);
                        Assert.Contains(bay.Cast<ObjectId>(), id => ((Entity)tr.GetObject(id, OpenMode.ForRead)).ColorIndex == 2);
                    }
                });
            });
        }

        // LSCARPARKBAYTYPE: a picked bay made EV; its row is laid again with one EV bay more and as many bays.
        [Fact]
        public void BayTypeMakesThePickedBayEv()
        {
            InDrawing("nc-baytype.dwg", doc =>
            {
                List<Entity> bays = Lot(doc);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCARPARKBAYTYPE", bays[0].Handle.ToString(), "EV"));
                Assert.Contains("B-1 made EV, the row re-arranged · 24 bays (+0) · 1 Accessible · 5 EV ·", Suite.Said);
                Assert.Equal(24, OnLayer(doc.Database, "L-PARK-BAY").Count);
                Assert.All(bays, b => Assert.True(b.ObjectId.IsErased));
            });
        }

        // LSCARPARKAPPLYTYPE: the type is named as typed (its start is enough), the bays picked wear it; Enter ends.
        [Fact]
        public void ApplyTypeGivesThePickedBaysTheType()
        {
            InDrawing("nc-apply.dwg", doc =>
            {
                List<Entity> bays = Lot(doc);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCARPARKAPPLYTYPE", "fam", bays[0].Handle.ToString(), ""));
                Assert.Contains("P-1 laid again: 24 → 24 bays, the row re-arranged.", Suite.Said);
                Assert.Contains("1 bay made Family. One Ctrl+Z takes it back.", Suite.Said);
            });
        }

        // LSCARPARKRELAY: a car park whose bay was erased by hand is laid again on its frame, whole.
        [Fact]
        public void RelayLaysTheCarParkAgainOnItsFrame()
        {
            InDrawing("nc-relay.dwg", doc =>
            {
                List<Entity> bays = Lot(doc);
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    tr.GetObject(bays[3].ObjectId, OpenMode.ForWrite).Erase();
                    tr.Commit();
                }
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCARPARKRELAY", bays[0].Handle.ToString()));
                Assert.Contains("P-1 laid again on its frame · 24 bays", Suite.Said);
                Assert.Equal(24, OnLayer(doc.Database, "L-PARK-BAY").Count);
            });
        }

        // LSCARPARKSELECT: a bay picked selects its whole car park (bays, aisles, frame) as the pickfirst set.
        [Fact]
        public void SelectTakesTheWholeCarPark()
        {
            InDrawing("nc-select.dwg", doc =>
            {
                List<Entity> bays = Lot(doc);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCARPARKSELECT", bays[5].Handle.ToString()));
                Assert.Contains("selected: P-1 · 24 bays.", Suite.Said);
                PromptSelectionResult sel = doc.Editor.SelectImplied();
                Assert.Equal(PromptStatus.OK, sel.Status);
                ObjectId[] ids = sel.Value.GetObjectIds();
                Assert.All(bays, b => Assert.Contains(b.ObjectId, ids));
                Assert.Contains(OnLayer(doc.Database, "L-PARK-FRAME")[0].ObjectId, ids);
                doc.Editor.SetImpliedSelection(new ObjectId[0]);
            });
        }

        // LSWALKWAY (LSCARPARKWALK takes the same path): a walkway drawn inside the car park like a PLINE is laid
        // as its line, at the type's width.
        [Fact]
        public void WalkwayIsLaidInsideTheCarPark()
        {
            InDrawing("nc-walk.dwg", doc =>
            {
                Lot(doc);
                double k = ThumbnailService.MmPerUnitOf(doc.Database);
                string P(double x, double y) => (x / k) + "," + (y / k);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSWALKWAY", P(10000, 10000), P(40000, 10000), ""));
                Assert.Contains("P-1 · WK-1 laid: Main Route 30000 mm at 1800 mm", Suite.Said);
                var line = (Polyline)OnLayer(doc.Database, "L-WALK-LINE").Single();
                Assert.Equal(30000 / k, line.Length, 6);
            });
        }

        // LSWALKWAY from the aisle into a planting island: its kerb cut is One-Way, a wall each side and no flares.
        [Fact]
        public void OneWayKerbCutHasWallsAndNoFlares()
        {
            InDrawing("nc-oneway.dwg", doc =>
            {
                Lot(doc);
                double k = ThumbnailService.MmPerUnitOf(doc.Database);
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSWALKWAY", (18000 / k) + "," + (8000 / k), (18000 / k) + "," + (1000 / k), ""));
                Assert.Contains("WK-1 laid: Main Route 7000 mm at 1800 mm · no bays out · 1 kerb cut (1 One-Way)", Suite.Said);
                var walk = (BlockReference)OnLayer(doc.Database, "L-WALK-PAVE").Single();
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    List<string> roles = ((BlockTableRecord)tr.GetObject(walk.BlockTableRecord, OpenMode.ForRead)).Cast<ObjectId>()
                        .Select(id => WalkwayIdentity.Read(tr.GetObject(id, OpenMode.ForRead))?.Role).ToList();
                    Assert.Equal(2, roles.Count(r => r == "cut-oneway-wall"));
                    Assert.DoesNotContain(roles, r => r != null && r.EndsWith("flare"));
                }
            });
        }

        // LSROUTES: the route from the car park's accessible bay to the door is walked, listed and shown until Esc; the
        // Esc watch it leaves on Idle finds no key down when the command ends, and after every later one.
        [Fact]
        public void RouteFromTheAccessibleBayToTheDoorIsWalkedAndShown()
        {
            InDrawing("nc-routes.dwg", doc =>
            {
                Lot(doc);
                double k = ThumbnailService.MmPerUnitOf(doc.Database);
                Suite.RunLicensed("LSACCDOOR", (23000 / k) + "," + (500 / k), "Main Door");
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSROUTES"));
                Assert.Contains("LSROUTES › 1 route walked", Suite.Said);
                Assert.Contains("OK    P-1 B-5 → Main Door · 10621 mm", Suite.Said);
                Assert.Contains("the routes are shown in their tone", Suite.Said);
            });
        }

        // LSACCDOOR: the door clicked is marked as an accessible entrance under the name typed.
        [Fact]
        public void AccessibleEntranceIsMarkedAtTheDoor()
        {
            InDrawing("nc-door.dwg", doc =>
            {
                Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSACCDOOR", "2000,3000", "Main Door"));
                Assert.Contains("Main Door marked: the accessible routes go to it.", Suite.Said);
                var mark = (BlockReference)OnLayer(doc.Database, ToolLayersEntrances()).Single();
                Assert.Equal(new Point3d(2000, 3000, 0), mark.Position);
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    Assert.Equal("Main Door", EntranceMark.Read(mark, tr).Name);
            });
        }

        static string ToolLayersEntrances() => ToolLayers.Of(ToolLayers.Entrances);

        // LSRAMPFITS: the fits a 300 mm rise over 6 m allows are listed (a straight 1:20 needs its foot landing too),
        // and nothing is drawn.
        [Fact]
        public void RampFitsAreListedAndNothingDrawn()
        {
            Suite.Start();
            int before = OnLayer(Suite.Drawing.Database, "L-ACC-RAMP").Count;
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRAMPFITS", "-80000,0", "0", "-80000,6000", "300"));
            Assert.Contains("LSRAMPFITS › 1. Switchback 1:20 · turn west · 2 flights of 3000 mm", Suite.Said);
            Assert.Contains("LSRAMPFITS › not: Straight 1:20 needs 7500 mm (1 flight of 6000 mm, a landing at the foot) — your path is 6000 mm", Suite.Said);
            Assert.Contains("LSRAMPFITS › nothing drawn — LSRAMP lays one of these", Suite.Said);
            Assert.Equal(before, OnLayer(Suite.Drawing.Database, "L-ACC-RAMP").Count);
        }

        // LSRAMP: a 600 mm rise over 6 m is laid as a switchback of the last ramp item, whose variant names a handrail;
        // the rails down both sides of the whole run are counted under that handrail with the ramp.
        [Fact]
        public void SwitchbackCountsItsRailsUnderTheVariantsHandrail()
        {
            OnNewProject("nc-rail", false, (pid, home) =>
            {
                using (new LibraryTrees(("Hardscape", 1, "L-SITE")))
                {
                    string item = Db.RegisterBlock(Db.GetCategoriesFlat().First(c => c.ParentId == null).Id, "Ramp Slab", null, null, null, null, false, null, "mm");
                    Db.CopyItemIntoJob(item, true);
                    string key = CountEngine.VariantKeyOf("1500", "", "", "");
                    Assert.True(Db.SetVariantVal(Db.VariantIdFor(item, key), VariantVals.RailItem, "rail-item|v"));
                    AccessPlace.Keep("ramp", AccessPlace.ItemOf(item, key));
                    Drawings.InDrawing("nc-rail.dwg", null, doc =>
                    {
                        Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRAMP", "0,0", "0", "0,6000", "600", ""));
                        Assert.Contains("R-1 laid: Switchback 1:20 · turn west · 2 flights of 6000 mm · walk 22050 mm · rails 19200 mm + 12900 mm", Suite.Said);
                        AccessCount.Tally rail = AccessDraw.CountsOf(OnLayer(doc.Database, "L-ACC-RAMP").Single()).Single(t => t.Kind == AccessCount.Rail);
                        Assert.Equal("rail-item|v", rail.ItemKey);
                        Assert.Equal(32100, rail.Mm, 0);
                    });
                }
            });
        }
    }
}
