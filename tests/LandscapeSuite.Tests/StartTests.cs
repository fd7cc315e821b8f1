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
    }
}
