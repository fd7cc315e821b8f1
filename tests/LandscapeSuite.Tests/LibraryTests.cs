using System.IO;
using System.Linq;
using LandscapeSuite.Data;
using Xunit;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class LibraryTests
    {
        // A fresh machine: the library is created and migrated, seeded once, and takes a new project
        // that becomes current and keeps its settings.
        [Fact]
        public void FreshLibraryIsSeededAndTakesANewProject()
        {
            Assert.True(Directory.Exists(TestRoot.Dir));
            Db.EnsureCreated();
            Assert.Contains("category tree seeded", Seeder.Run());
            Assert.Equal("library ready", Seeder.Run());

            Project p = Db.CreateProject("t1", "Test One", "A Client", "A Town");
            Assert.Equal("T1", p.Code);
            Assert.Equal(p.Id, Db.GetCurrentProject().Id);

            Db.SetSetting("pj_unit", "m");
            Assert.Equal("m", Db.GetSetting("pj_unit"));
        }

        // A project's own laying pattern promoted into the library keeps its bond, bond angle and joint maximum.
        [Fact]
        public void PromotedLayingPatternKeepsItsBondAndJointMax()
        {
            Drawings.ProjectOpen("lp", "Laying Patterns");
            string id = Db.AddJobLayingPattern("Promoted Bond", null);
            Db.SetLayingPatternBond(id, "herringbone", 45);
            Db.SetLayingPatternJointMax(id, 6);
            Db.PromoteLayingPattern(id);

            Assert.False(Db.IsJobLayingPattern(id));
            LayingPattern p = Db.GetLayingPatterns().Single(x => x.Id == id);
            Assert.Equal("HERRINGBONE", p.Bond);
            Assert.Equal(45.0, p.BondAngle);
            Assert.Equal((double?)6, p.JointMax);
        }
    }
}
