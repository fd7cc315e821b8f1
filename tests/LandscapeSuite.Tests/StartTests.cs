using System.IO;
using System.Reflection;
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
            var said = new StringWriter();
            TextWriter was = HostIO.Out;
            HostIO.Out = said;
            try
            {
                Session.Start();
                Assembly suite = typeof(PluginEntry).Assembly;
                Session.Load(suite);
                string stamp = (string)suite.GetType("LandscapeSuite.BuildInfo")
                    .GetProperty("Stamp", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
                Assert.Contains(stamp + " loaded.", said.ToString());

                Assert.Equal(CommandOutcome.Vetoed, Session.Dispatcher.Run("LSBOQ"));
                Assert.Contains("LSBOQ: the drawing's lock was refused", said.ToString());

                Assert.True(Session.Quit());
            }
            finally { HostIO.Out = was; }
        }
    }
}
