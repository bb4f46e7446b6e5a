/*
 * Two setup checks. One copies the test assembly under the uninstaller's file name, runs it under
 * mono with a self-check report path, and reads the JSON report for mode and root. The other feeds
 * RecoveryRetentionAudit.Run a hand-built recovery result and inspects what it writes to standard
 * error. Audit swaps Console.Error for a StringWriter and restores it in a finally block, so a
 * throwing audit never leaves the console redirected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public class FaultMendTests
{
    // The setup started under the uninstaller's file name, as the system-integration step writes
    // it, parses as an uninstall of its own folder.
    [Fact]
    public void SetupUnderTheUninstallerNameIsAnUninstall()
    {
        // A GUID suffix keeps repeated or parallel runs apart, and this exact folder string is
        // what the report's root must equal.
        string dir = Path.Combine(Path.GetTempPath(), "uninstaller-name-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string exe = Path.Combine(dir, "Uninstall 99模拟器.exe");
            // Copying the assembly that defines InstallerOptions gives a runnable setup whose only
            // difference is its file name, so uninstall mode can come only from that name.
            File.Copy(typeof(InstallerOptions).Assembly.Location, exe);
            string report = Path.Combine(dir, "selfcheck.json");
            // The executable path and the --selfcheck argument are each quoted because the temp
            // path and the file name can contain spaces.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" \"--selfcheck=" + report + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // Standard error is drained before the wait; a redirected pipe left unread can
                // fill and block the child, and the one-minute wait would then fail.
                process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
            }
            var fields = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(report));
            Assert.Equal("uninstall", fields["mode"]);
            Assert.Equal(dir, fields["root"]);
        }
        finally { Directory.Delete(dir, true); }
    }

    // The retention audit runs only after a definite outcome for the exact attempt; Unknown is
    // refused at admission, a definite outcome passes it.
    [Fact]
    public void RetentionAuditAdmitsOnlyADefiniteOutcome()
    {
        Assert.Contains("RECOVERY_EXACT_OUTCOME_REQUIRED", Audit(GenerationExactAttemptOutcome.Unknown));
        Assert.DoesNotContain("RECOVERY_EXACT_OUTCOME_REQUIRED", Audit(GenerationExactAttemptOutcome.CommittedExact));
    }

    /// <summary>
    /// Builds a successful result for attempt-1 with the given outcome and audits it with the same
    /// attempt id. Both outcomes must log RECOVERY_RETENTION_HOLD, so callers compare only the
    /// admission code in the returned text.
    /// </summary>
    private static string Audit(GenerationExactAttemptOutcome outcome)
    {
        GenerationRecoveryResult result = new GenerationRecoveryResult();
        result.Success = true;
        result.ExactAttemptId = "attempt-1";
        result.ExactAttemptOutcome = outcome;
        TextWriter stderr = Console.Error;
        StringWriter captured = new StringWriter();
        Console.SetError(captured);
        try { RecoveryRetentionAudit.Run(Path.GetTempPath(), "attempt-1", result); }
        finally { Console.SetError(stderr); }
        Assert.Contains("RECOVERY_RETENTION_HOLD", captured.ToString());
        return captured.ToString();
    }
}
