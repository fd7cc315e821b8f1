using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using StandIn.Host;
using Xunit;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class CommandTests
    {
        static BlockReference[] RefsOnLayer(string layer)
        {
            Database db = Suite.Drawing.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead))
                    .OfType<BlockReference>().Where(b => b.Layer == layer).ToArray();
            }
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
    }
}
