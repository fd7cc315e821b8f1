using System;
using LandscapeSuite.Core.Licence;
using Xunit;

namespace LandscapeSuite.Tests
{
    [Collection("Suite")]
    public class LicenceTests
    {
        static LicencePayload Paid(DateTime now) => new LicencePayload
        {
            Pc = PcParts.This.Code, Kind = "paid",
            IssuedAt = now.AddDays(-1), EndsAt = now.AddDays(30), OfflineUntil = now.AddDays(7),
        };

        // Only a licence for this PC, within its dates and with a clock that has not gone back, lets the
        // suite run; each other case names its own state.
        [Fact]
        public void StateFollowsTheLicenceItsDatesAndThisPc()
        {
            DateTime now = DateTime.UtcNow;
            try
            {
                Licence.UseForTest(null, now);
                Assert.Equal(LicenceState.NoLicence, Licence.State(now));

                Licence.UseForTest(Paid(now), now);
                Assert.Equal(LicenceState.Ok, Licence.State(now));
                Assert.Equal(LicenceState.ClockWrong, Licence.State(now.AddDays(-2)));

                // Past dates rather than a clock moved on: the clock the licence has seen only moves forward, and the
                // commands tested after this one run today.
                LicencePayload offline = Paid(now);
                offline.OfflineUntil = now.AddDays(-1);
                Licence.UseForTest(offline, now);
                Assert.Equal(LicenceState.OfflineTooLong, Licence.State(now));
                LicencePayload ended = Paid(now);
                ended.EndsAt = now.AddDays(-1);
                Licence.UseForTest(ended, now);
                Assert.Equal(LicenceState.Ended, Licence.State(now));

                LicencePayload other = Paid(now);
                other.Pc = "another-pc";
                Licence.UseForTest(other, now);
                Assert.Equal(LicenceState.NoLicence, Licence.State(now));
            }
            finally { Licence.UseForTest(null, now); }
        }
    }
}
