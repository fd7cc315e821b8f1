using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using StandIn.Host;
using Xunit;
using static LandscapeSuite.Tests.Drawings;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class CommandTests
    {
        static BlockReference[] RefsOnLayer(string layer) => OnLayer(layer).OfType<BlockReference>().ToArray();

        static Entity[] OnLayer(string layer) => Drawings.OnLayer(Suite.Drawing.Database, layer).ToArray();

        /// <summary>A straight open polyline drawn into model space, as a user draws a kerb line; its handle.</summary>
        static string Kerb(Point2d from, Point2d to) => HandleOf(DrawPolyline(Suite.Drawing.Database, false, from.X, from.Y, to.X, to.Y));

        static bool HasStyle(ObjectId tableId, string name)
        {
            using (Transaction tr = Suite.Drawing.Database.TransactionManager.StartTransaction())
                return ((SymbolTable)tr.GetObject(tableId, OpenMode.ForRead)).Has(name);
        }

        // LSRAMP: the low and high ends and their levels are asked, the fit is laid where it is clicked.
        [Fact]
        public void RampIsLaidBetweenItsEndsAndLevels()
        {
            int before = RefsOnLayer("L-ACC-RAMP").Length;
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSRAMP", "0,0", "0", "0,6000", "300", "0,3000"));
            Assert.Contains("R-1 laid: Switchback 1:20", Suite.Said);
            Assert.Equal(before + 1, RefsOnLayer("L-ACC-RAMP").Length);
        }

        // LSUCSSET: with no named UCS in the project, Enter sets World current.
        [Fact]
        public void UcsSetTakesWorldByDefault()
        {
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSUCSSET", ""));
            Assert.Contains("World is current", Suite.Said);
        }

        // LSSTEPS: the bottom and top and their levels are asked; a rise of 450 mm is three 150 mm steps.
        [Fact]
        public void StepsAreLaidBetweenTwoLevels()
        {
            Suite.Start();
            int before = RefsOnLayer("L-ACC-STEPS").Length;
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSSTEPS", "-50000,0", "0", "-50000,2000", "450", "-49000,1000"));
            Assert.Contains("laid: Steps 3 × 150 mm · going 300 mm · 1 flight", Suite.Said);
            Assert.Equal(before + 1, RefsOnLayer("L-ACC-STEPS").Length);
        }

        // LSCARPARKROW: a row of bays behind a kerb, from where it starts to where it ends: 15 m of kerb holds six 2500 mm bays.
        [Fact]
        public void CarParkRowLaysBaysAlongTheKerb()
        {
            Suite.Start();
            string kerb = Kerb(new Point2d(0, -100000), new Point2d(20000, -100000));
            int before = RefsOnLayer("L-PARK-BAY").Length;
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCARPARKROW", kerb, "", "0,-100000", "15000,-100000"));
            Assert.Contains("Kerb Row · 6 bays (2500 × 5500 mm) · 15000 mm of kerb", Suite.Said);
            Assert.Equal(before + 6, RefsOnLayer("L-PARK-BAY").Length);
        }

        // LSCROSSING: the aisle edge is clicked, then Enter lays the crossing where the jig stands.
        [Fact]
        public void CrossingIsLaidOnEnter()
        {
            Suite.Start();
            string edge = Kerb(new Point2d(0, -200000), new Point2d(20000, -200000));
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSCROSSING", edge, ""));
            Assert.Matches(@"LSCROSSING › CR-\d+ · Zebra · Fits\. Zebra 2400 mm across a 6000 mm aisle", Suite.Said);
        }

        // LSPENTEST: the pen test sheet is drawn on its own layer, and the count it prints is what it drew.
        [Fact]
        public void PenTestSheetIsDrawnOnItsLayer()
        {
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSPENTEST"));
            Match said = Regex.Match(Suite.Said, @"the Pen Test Sheet: (\d+) objects on L-PEN-TEST\.");
            Assert.True(said.Success, Suite.Said);
            Assert.True(int.Parse(said.Groups[1].Value) > 0);
            Assert.Equal(int.Parse(said.Groups[1].Value), OnLayer("L-PEN-TEST").Length);
        }

        // LSANNOFIX: the standard's annotation styles are written into the drawing.
        [Fact]
        public void AnnotationStylesAreWritten()
        {
            Assert.Equal(CommandOutcome.Ended, Suite.RunLicensed("LSANNOFIX"));
            Assert.Matches(@"Write the Annotation Styles · \d+ styles written", Suite.Said);
            Database db = Suite.Drawing.Database;
            Assert.True(HasStyle(db.DimStyleTableId, "LS-DIM"));
            Assert.True(HasStyle(db.TextStyleTableId, "LS-2.5"));
        }
    }
}
