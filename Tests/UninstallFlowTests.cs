/*
 * Covers two uninstall refusals that must happen before anything on disk changes. RunPurge must
 * refuse a missing or malformed parent identity, and ExecuteStaged must refuse an empty data
 * snapshot. Each test builds a GUID-named root with a marker subfolder, checks the marker
 * survives, and deletes the root in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class UninstallFlowTests
{
    // The purge refuses before waiting or touching the root when the parent identity is missing
    // (parsed as 0) or malformed (parsed as -1).
    [Theory]
    [InlineData("--purge-parent-start-utc-ticks=638000000000000000")]
    [InlineData("--purge-parent-pid=x12 --purge-parent-start-utc-ticks=638000000000000000")]
    [InlineData("--purge-parent-pid=12")]
    [InlineData("--purge-parent-pid=12 --purge-parent-start-utc-ticks=-5")]
    public void PurgeRefusesMissingOrMalformedParent(string parent)
    {
        string root = Path.Combine(Path.GetTempPath(), "uninstall-purge-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "vms"));
        try
        {
            // The root and both snapshot arguments are always present, so only the parent
            // arguments differ between cases.
            List<string> args = new List<string> { "--uninstall-purge", "--root=" + root, "--data-snapshot=abc", "--root-snapshot=def" };
            // Splitting on spaces turns a case into one or two separate arguments.
            args.AddRange(parent.Split(' '));
            TextWriter stderr = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            // The purge must return 26 and write UNINSTALL_PURGE_ARGUMENTS_INVALID to stderr,
            // which is captured and then restored.
            try { Assert.Equal(26, UninstallFlow.RunPurge(InstallerOptions.Parse(args.ToArray()))); }
            finally { Console.SetError(stderr); }
            Assert.Contains("UNINSTALL_PURGE_ARGUMENTS_INVALID", captured.ToString());
            // The surviving vms folder shows the root was left untouched.
            Assert.True(Directory.Exists(Path.Combine(root, "vms")));
        }
        finally { Directory.Delete(root, true); }
    }

    // Deleting without the data snapshot the purge needs fails before any stage, and the reason
    // lands in logs/uninstall.log, which the window reveals.
    [Fact]
    public void DeleteWithoutDataSnapshotStopsBeforeAnyStage()
    {
        string root = Path.Combine(Path.GetTempPath(), "uninstall-flow-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "main"));
        try
        {
            int reported = 0;
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() =>
                UninstallFlow.ExecuteStaged(root, true, "", false, delegate (int idx, string status) { reported++; }));
            Assert.Equal("UNINSTALL_DATA_SNAPSHOT_MISSING", error.Message);
            Assert.Equal(0, reported);
            Assert.True(Directory.Exists(Path.Combine(root, "main")));
            // The refusal is still logged under the root as a failure at stage 0.
            Assert.Contains("UNINSTALL_FAILED stage=0", File.ReadAllText(Path.Combine(root, "logs", "uninstall.log")));
        }
        finally { Directory.Delete(root, true); }
    }
}
