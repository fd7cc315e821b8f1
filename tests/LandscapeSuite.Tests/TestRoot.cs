using System;
using System.IO;

namespace LandscapeSuite.Tests
{
    /// <summary>One fresh folder for the whole test run, set as LANDSCAPESUITE_TEST_ROOT before the suite
    /// first reads it: the library, the projects and the per-PC folders all go there.</summary>
    internal static class TestRoot
    {
        internal static readonly string Dir = Make();

        static string Make()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ls-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT", dir);
            return dir;
        }
    }
}
