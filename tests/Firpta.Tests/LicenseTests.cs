/*
 * Checks trial launch counting and refusal of a bad passcode against the license state that
 * persists between runs. The counts are compared relative to each other because earlier runs may
 * already have used launches.
 */
using Xunit;

namespace Lanreria.Firpta.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void EachLaunchCountsOnceForAnUnregisteredUser()
        {
            // Each call adds one launch. The test checks only the step between two calls, not an
            // absolute count.
            LicenseState first = LicenseManager.LoadAndIncrementTrial();
            LicenseState second = LicenseManager.LoadAndIncrementTrial();
            Assert.False(second.IsRegistered);
            Assert.Equal(first.TrialLaunchesUsed + 1, second.TrialLaunchesUsed);
            // GetState reports the same count as the last increment and does not add a launch
            // itself.
            Assert.Equal(second.TrialLaunchesUsed, LicenseManager.GetState().TrialLaunchesUsed);
        }

        [Fact]
        public void AWrongPasscodeIsRefusedAndLeavesTheTrialInForce()
        {
            // Register returns false for a passcode it does not accept, and the state stays
            // unregistered.
            Assert.False(LicenseManager.Register("00000-00000-00000-00000"));
            Assert.False(LicenseManager.GetState().IsRegistered);
        }
    }
}
