using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StandIn.Host;
using Xunit;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class StartTests
    {
        // The suite starts as the host starts it (the stand-in for WPF beside it): Initialize runs and says so,
        // without a licence the gate refuses an LS command at the drawing's lock, and QUIT ends through Terminate.
        [Fact]
        public void StartsBehindTheLicenceGateAndQuits()
        {
            Suite.Start();
            Assert.Contains(BuildInfo.Stamp + " loaded.", Suite.Said);

            Assert.Equal(CommandOutcome.Vetoed, Session.Dispatcher.Run("LSBOQ"));
            Assert.Contains("LSBOQ: the drawing's lock was refused", Suite.Said);

            Assert.True(Session.Quit());
        }

        // The theme the start installs holds, once each, every Hn*, Pe* and Pw* key the suite's code asks for by
        // name: FindResource throws on a missing key (a TryFind line may go without).
        [Fact]
        public void ThemeHoldsEveryKeyTheCodeAsksFor()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "001_LandscapeSuite"))) dir = Path.GetDirectoryName(dir);
            string src = Path.Combine(dir, "001_LandscapeSuite", "src");
            string theme = File.ReadAllText(Path.Combine(src, "UI", "AppTheme.xaml"));
            var wrong = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories).SelectMany(File.ReadAllLines)
                .Where(l => !l.Contains("TryFind")).SelectMany(l => Regex.Matches(l, "\"((?:Hn|Pe|Pw)[A-Z]\\w*)\"").Cast<Match>())
                .Select(m => m.Groups[1].Value).Distinct().Where(k => Regex.Matches(theme, "x:Key=\"" + k + "\"").Count != 1);
            Assert.Empty(wrong);
        }
    }
}
