/*
 * Ties WindowsAccelerationSetup's launch and user-action decisions to each
 * WindowsAccelerationState, and checks the result screen's later link. The first click on the link
 * declines the offer without changing the launch choice; the next click on that rectangle toggles
 * it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Xunit;

public class WindowsAccelerationTests
{
    // The result screen offers the enable button for exactly three states and withholds launching
    // for those, while enabling runs, and until the restart.
    [Fact]
    public void LaunchAndUserActionFollowTheStates()
    {
        // Every enum value is checked. The three offer states need user action, and those plus
        // Enabling and RestartRequired block launching.
        foreach (WindowsAccelerationState state in Enum.GetValues(typeof(WindowsAccelerationState)))
        {
            bool offer = state == WindowsAccelerationState.AehdNoRebootOffered
                || state == WindowsAccelerationState.EnableOffered
                || state == WindowsAccelerationState.InstalledUnavailable;
            bool blocked = offer || state == WindowsAccelerationState.Enabling || state == WindowsAccelerationState.RestartRequired;
            Assert.Equal(offer, WindowsAccelerationSetup.NeedsUserAction(state));
            Assert.Equal(!blocked, WindowsAccelerationSetup.CanLaunch(state));
        }
        // The count is pinned at 12, so a new state fails here until the expectations above cover
        // it. Unchecked is 0, the value an unset enum field holds.
        Assert.Equal(12, Enum.GetValues(typeof(WindowsAccelerationState)).Length);
        Assert.Equal(0, (int)WindowsAccelerationState.Unchecked);
    }

    // "稍后处理" on the result screen declines the offer; the launch box then takes clicks.
    [Fact]
    public void LaterLinkDeclinesTheOfferAndFreesTheLaunchBox()
    {
        InstallerOptions options = InstallerOptions.Parse(new[] { "--install-dir=" + Path.Combine(Path.GetTempPath(), "later-link-root") });
        using (InstallerForm form = new InstallerForm(options))
        {
            // The complete screen is prepared first, then the state is forced to EnableOffered so
            // the later link applies.
            form.PrepareForShot("complete");
            typeof(InstallerForm).GetField("windowsAcceleration", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(form, WindowsAccelerationState.EnableOffered);
            Rectangle later = LegalContainerTests.Field<Rectangle>(form, "laterRect");
            bool launch = LegalContainerTests.Field<bool>(form, "launchAfterInstall");
            // The first click must decline the offer and leave launchAfterInstall as it was.
            LegalContainerTests.Click(form, later);
            Assert.Equal(WindowsAccelerationState.Declined, LegalContainerTests.Field<WindowsAccelerationState>(form, "windowsAcceleration"));
            Assert.Equal(launch, LegalContainerTests.Field<bool>(form, "launchAfterInstall"));
            // After declining, a click on the same rectangle flips launchAfterInstall.
            LegalContainerTests.Click(form, later);
            Assert.Equal(!launch, LegalContainerTests.Field<bool>(form, "launchAfterInstall"));
        }
    }
}
