using System;
using Xunit;

public class WindowsAccelerationTests
{
    // The result screen offers the enable button for exactly three states and withholds launching
    // for those, while enabling runs, and until the restart.
    [Fact]
    public void LaunchAndUserActionFollowTheStates()
    {
        foreach (WindowsAccelerationState state in Enum.GetValues(typeof(WindowsAccelerationState)))
        {
            bool offer = state == WindowsAccelerationState.AehdNoRebootOffered
                || state == WindowsAccelerationState.EnableOffered
                || state == WindowsAccelerationState.InstalledUnavailable;
            bool blocked = offer || state == WindowsAccelerationState.Enabling || state == WindowsAccelerationState.RestartRequired;
            Assert.Equal(offer, WindowsAccelerationSetup.NeedsUserAction(state));
            Assert.Equal(!blocked, WindowsAccelerationSetup.CanLaunch(state));
        }
        Assert.Equal(12, Enum.GetValues(typeof(WindowsAccelerationState)).Length);
        Assert.Equal(0, (int)WindowsAccelerationState.Unchecked);
    }
}
