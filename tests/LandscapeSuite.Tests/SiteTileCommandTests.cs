using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.SiteUse;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class SiteTileCommandTests
    {
        /// <summary>A polyline through these x,y pairs drawn into model space, closed or open; its handle.</summary>
        static string Outline(bool closed, params double[] xy) => HandleOf(DrawPolyline(Suite.Drawing.Database, closed, xy));

        static List<SitePick> Picks(string kind)
        {
            Database db = Suite.Drawing.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
                return SitePicks.Read(db, tr).Where(p => p.Kind == kind).ToList();
        }

        // LSSITEBOUNDARY: an open line is refused and asked again; the closed outline picked then is the plot.
        [Fact]
        public void SiteBoundaryKeepsTheClosedOutlinePicked()
        {
            Suite.Start();
            string open = Outline(false, 300000, 0, 320000, 0, 320000, 10000);
            string plot = Outline(true, 300000, 0, 320000, 0, 320000, 10000, 300000, 10000);
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSITEBOUNDARY", open, plot));
            Assert.Contains("that is not a closed outline", Suite.Said);
            Assert.Contains("Site Boundary kept: ", Suite.Said);
            SitePick kept = Picks(SitePicks.KindPlot).Single();
            Assert.Equal(plot, kept.Handle);
            Assert.Equal(4, kept.Loop.Count);
        }

        // LSSITEBUILDING: each outline picked is added to the buildings; Clear forgets them all.
        [Fact]
        public void SiteBuildingAddsOutlinesAndClearForgetsThem()
        {
            Suite.Start();
            int before = Picks(SitePicks.KindBuilding).Count;
            string house = Outline(true, 330000, 0, 331000, 0, 331000, 1000, 330000, 1000);
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSITEBUILDING", house));
            Assert.Contains("Building outline kept: ", Suite.Said);
            Assert.Equal(before + 1, Picks(SitePicks.KindBuilding).Count);
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSITEBUILDING", "Clear"));
            Assert.Contains("The building outlines are forgotten", Suite.Said);
            Assert.Empty(Picks(SitePicks.KindBuilding));
        }
    
        // LSTILETIDY: Tidy Them on Health's Old Tile Frames row queues its erase (Erase the Frames Only) under this
        // command; the suite's frame goes, the line drawn in it stays.
        [Fact]
        public void TileTidyErasesTheOldFramesOnly()
        {
            Suite.Start();
            Database db = Suite.Drawing.Database;
            TileFrame f = DrawnTileDraw.Frame(new DrawnTileDef { Name = "Kc Tile", W = 400, H = 300 });
            ObjectId drawn;
            ObjectId[] parts;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var line = new Line(new Point3d(f.X0 + 10, f.Y0 + 10, 0), new Point3d(f.X0 + 100, f.Y0 + 100, 0));
                drawn = ms.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
                parts = DrawnTileDraw.OldFrames(db, tr).SelectMany(o => o.Parts).ToArray();
                tr.Commit();
            }
            Assert.NotEmpty(parts);
            ActCommands.Run(ActCommands.TileTidy, () => TileFrameHealth.Erase(false));
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSTILETIDY"));
            Assert.Contains("Old Tile Frames › 1 old tile frame taken away", Suite.Said);
            Assert.All(parts, id => Assert.True(id.IsErased));
            Assert.False(drawn.IsErased);
        }
    }
}
