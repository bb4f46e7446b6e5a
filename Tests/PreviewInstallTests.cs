/*
 * Runs a preview install from the point where a passed preflight hands over, and checks it
 * completes, logs shortcut creation and never creates the install root. LOCALAPPDATA points at a
 * private temp folder for the run and is restored afterwards. The form's private state is written
 * through Set and read through LegalContainerTests.Field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PreviewInstallTests
{
    [Fact]
    public void PreviewInstallReachesCompletedResultWithoutTouchingInstallRoot()
    {
        // The root path sits under the temp folder but is never created, so its absence at the end
        // is meaningful.
        string temp = Path.Combine(Path.GetTempPath(), "preview-install-" + Guid.NewGuid().ToString("N"));
        string root = Path.Combine(temp, "root");
        string savedLocalAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        // The install log goes to LOCALAPPDATA\99Simulator when the root was not admitted.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", temp);
        try
        {
            InstallerOptions options = InstallerOptions.Parse(new[] { "--preview", "--offline-only", "--install-dir=" + root });
            using (InstallerForm form = new InstallerForm(options))
            {
                form.Show();
                // The preflight's drive-letter and NTFS checks need Windows, so the attempt starts
                // where a passed preflight hands over: CompleteInstallPreflight without a verdict.
                InstallerInterruption attempt = new InstallerInterruption(form.AddLog);
                // installing true and step 2 match the state a successful welcome install click
                // leaves, as the agreement-box test shows.
                Set(form, "installing", true);
                Set(form, "step", 2);
                Set(form, "interruption", attempt);
                typeof(InstallerForm).GetMethod("CompleteInstallPreflight", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { attempt, Stopwatch.GetTimestamp(), null });
                Stopwatch waited = Stopwatch.StartNew();
                // Messages are pumped for up to 60 seconds so the attempt's UI-thread work can
                // finish and clear installing.
                while (LegalContainerTests.Field<bool>(form, "installing") && waited.Elapsed < TimeSpan.FromSeconds(60))
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                // The failure message becomes the assertion text, so a failed run shows why it
                // stopped.
                Assert.True(LegalContainerTests.Field<bool>(form, "completed"), LegalContainerTests.Field<string>(form, "failureMessage"));
                Assert.Equal(100, LegalContainerTests.Field<int>(form, "progress"));
                Assert.True(LegalContainerTests.Field<bool>(form, "previewRun"));
                // The shortcut-completion line must appear in the log at installLogPath, which the
                // preview writes even though the root is never created.
                Assert.Contains("快捷方式创建完成", File.ReadAllText(LegalContainerTests.Field<string>(form, "installLogPath")));
                Assert.False(Directory.Exists(root));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", savedLocalAppData);
            // Cleanup errors are ignored so they cannot hide the test's result.
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    private static void Set(InstallerForm form, string name, object value)
    {
        typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, value);
    }
}
