/*
 * Checks that a GenerationSystemIntegrationPlan admits steps for each combination of the enabled,
 * desktop and start-menu flags. It also checks that ApplyGenerationStep rejects an unknown step
 * name with a coded message.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class SystemIntegrationTests
{
    // The steps CompleteSystemIntegration and recovery hand to ApplyGenerationStep are those the
    // plan admits; the uninstaller is always written, the rest need the options.
    [Theory]
    [InlineData(false, false, false, "write-uninstaller")]
    [InlineData(false, true, false, "write-uninstaller")]
    [InlineData(false, false, true, "write-uninstaller")]
    [InlineData(false, true, true, "write-uninstaller")]
    [InlineData(true, false, false, "write-uninstaller,register-uninstall,register-apk")]
    [InlineData(true, true, false, "write-uninstaller,register-uninstall,register-apk,desktop-shortcut")]
    [InlineData(true, false, true, "write-uninstaller,register-uninstall,register-apk,start-menu-shortcut")]
    [InlineData(true, true, true, "write-uninstaller,register-uninstall,register-apk,desktop-shortcut,start-menu-shortcut")]
    public void PlannedStepsFollowTheInstallOptions(bool enabled, bool desktop, bool startMenu, string expected)
    {
        GenerationSystemIntegrationPlan plan = GenerationSystemIntegrationPlan.Create("1.0.0", enabled, desktop, startMenu);
        List<string> planned = new List<string>();
        // Steps is walked in its declared order, so the expected string also fixes the order of
        // planned steps.
        foreach (string step in GenerationSystemIntegrationPlan.Steps)
        {
            if (plan.IsPlanned(step)) planned.Add(step);
        }
        Assert.Equal(expected, string.Join(",", planned.ToArray()));
        // The legacy window path selects the same registration and shortcut steps.
        Assert.Equal(planned.Count - 1, SystemIntegration.Plan(enabled, desktop, startMenu).Count);
    }

    [Fact]
    public void ApplyGenerationStepRefusesAnUnknownStep()
    {
        GenerationSystemIntegrationPlan plan = GenerationSystemIntegrationPlan.Create("1.0.0", true, true, true);
        InvalidDataException error = Assert.Throws<InvalidDataException>(
            () => SystemIntegration.ApplyGenerationStep(Path.GetTempPath(), plan, "register-file-types"));
        Assert.Equal("SYSTEM_INTEGRATION_STEP_UNKNOWN:register-file-types", error.Message);
    }
}
