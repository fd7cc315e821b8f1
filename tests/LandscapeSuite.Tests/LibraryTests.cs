using System.IO;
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
    }
}
