/*
 * Launcher entry point that sends special repair arguments to repair routines, or else takes a
 * lease on the install root, asks the bootstrap for a decision and acts on it. A START_MAIN
 * decision verifies integration, creates an admission and starts the main executable with the
 * original arguments re-quoted. START_RECOVERY_COORDINATOR hands control to a coordinator process,
 * and any other action shows a blocking warning. The root lease and any coordinator lease carried
 * by the decision are released in a finally block, and the exit code reports which path ran.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

internal static class StableLauncherProgram
{
    /// <summary>
    /// Wait limit passed to GenerationRootLease.Acquire: 12000 ms, or 12 seconds.
    /// </summary>
    private const int StartupRootLeaseWaitMilliseconds = 12000;

    [STAThread]
    private static int Main(string[] args)
    {
        // Any of the three repair-writer flags, in any position, takes priority and returns before
        // a lease is taken or a decision is made.
        if (args != null)
        {
            for (var index = 0; index < args.Length; index++)
            {
                var argument = args[index];
                if (String.Equals(argument, "--repair-system-integration-writer-only", StringComparison.Ordinal) ||
                    String.Equals(argument, "--repair-system-integration-only", StringComparison.Ordinal) ||
                    String.Equals(argument, "--integration-repair-writer", StringComparison.Ordinal))
                {
                    return GenerationApkAssociationRepair.RunRepairWriterOnly();
                }
            }
        }

        // The post-install supervisor runs only when its flag is the sole argument. Combined with
        // other arguments, it falls through to normal startup.
        if (args != null
            && args.Length == 1
            && String.Equals(args[0], "--postcheck-system-integration-only", StringComparison.Ordinal))
        {
            return GenerationApkAssociationRepair.RunPostInstallSupervisor();
        }

        // Declared outside the try so the finally block can release whatever was obtained. The
        // exit code stays 0 unless a later branch changes it.
        GenerationRootLease rootLease = null;
        GenerationBootstrapDecision decision = null;
        var bootstrapExitCode = 0;

        try
        {
            var installRoot = StableLauncherInstallRoot.Resolve(
                Assembly.GetExecutingAssembly().Location,
                AppDomain.CurrentDomain.BaseDirectory);

            // The lease is acquired first so the decision is made while the install root is held.
            rootLease = GenerationRootLease.Acquire(installRoot, StartupRootLeaseWaitMilliseconds);
            decision = GenerationBootstrap.Decide(installRoot);

            switch (decision.Action)
            {
                case "START_MAIN":
                {
                    GenerationApkAssociationRepair.VerifyAtAuthorizedStartup(
                        installRoot,
                        decision.Authority);
                    var admission = BootstrapAdmission.Create(
                        installRoot,
                        decision.Authority);

                    try
                    {
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = decision.Authority.MainExecutable,
                            WorkingDirectory = decision.Authority.MainDirectory,
                            UseShellExecute = false,
                            Arguments = JoinArguments(args)
                        };
                        // The admission value reaches the main process only through this
                        // environment variable, not through its arguments.
                        startInfo.EnvironmentVariables["MNQ99_BOOTSTRAP_ADMISSION"] = admission;

                        var process = Process.Start(startInfo);

                        if (process == null)
                            throw new InvalidOperationException("MAIN_PROCESS_START_FAILED");

                        // Polls every 25 ms while the admission still exists as a file, stopping
                        // after 400 polls (about 10 seconds). Startup returns 0 either way.
                        for (var waitedMs = 0; waitedMs < 10000 && File.Exists(admission); waitedMs += 25)
                            System.Threading.Thread.Sleep(25);
                    }
                    catch
                    {
                        // Removes any leftover admission file before rethrowing, so the outer
                        // handler reports the original error. A failure to delete is ignored.
                        try
                        {
                            if (File.Exists(admission))
                                File.Delete(admission);
                        }
                        catch { }
                        throw;
                    }

                    break;
                }

                case "START_RECOVERY_COORDINATOR":
                {
                    // Releases the root lease before the coordinator starts, then nulls it so the
                    // finally block does not dispose it a second time.
                    rootLease.Dispose();
                    rootLease = null;

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = decision.CoordinatorPath,
                        WorkingDirectory = Path.GetDirectoryName(decision.CoordinatorPath),
                        UseShellExecute = false,
                        Arguments = "--recover=" + Quote(decision.RecoveryId)
                            + " --install-root=" + Quote(installRoot)
                    };

                    var process = Process.Start(startInfo);

                    if (process == null)
                        throw new InvalidOperationException("RECOVERY_PROCESS_START_FAILED");

                    // Exit code 2 means recovery was handed off. The launcher does not wait for
                    // the coordinator.
                    bootstrapExitCode = 2;
                    break;
                }

                default:
                {
                    // A recovery line is appended only when the decision carries a non-empty
                    // recovery ID.
                    var recovery = String.IsNullOrEmpty(decision.RecoveryId)
                        ? ""
                        : "\r\n恢复编号：" + decision.RecoveryId;

                    MessageBox.Show(
                        "99 模拟器当前不能安全启动。\r\n"
                            + decision.Code + recovery,
                        "99 模拟器 - 安全启动阻断",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    // Exit code 3 means the decision blocked startup.
                    bootstrapExitCode = 3;
                    break;
                }
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(
                "99 模拟器启动检查失败。\r\n" + error.Message,
                "99 模拟器 - 启动失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            // Any failure while resolving, leasing, deciding or starting ends here, with exit code
            // 4 after an error dialog.
            bootstrapExitCode = 4;
        }
        finally
        {
            // Each release swallows its own exceptions, so cleanup never replaces the exit code
            // being returned.
            if (decision != null && decision.CoordinatorLease != null)
            {
                try { decision.CoordinatorLease.Dispose(); } catch { }
            }
            if (rootLease != null)
            {
                try { rootLease.Dispose(); } catch { }
            }
        }

        return bootstrapExitCode;
    }

    private static string JoinArguments(string[] args)
    {
        // A null or empty argument array forwards no arguments.
        if (args == null || args.Length == 0)
            return "";

        var builder = new StringBuilder();
        for (var index = 0; index < args.Length; index++)
        {
            if (index > 0)
                builder.Append(' ');

            // Each argument is quoted on its own and joined with single spaces, so the child
            // process parses back the same argument list.
            builder.Append(Quote(args[index]));
        }

        return builder.ToString();
    }

    private static string Quote(string value)
    {
        if (value == null)
            value = "";

        // A non-empty value with no whitespace or quote passes through unchanged. An empty or null
        // value becomes "" so it still counts as an argument.
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            return value;

        var builder = new StringBuilder();
        builder.Append('"');

        // Backslashes are counted instead of copied, because under Windows command-line parsing
        // their meaning depends on the character that follows them.
        var backslashes = 0;
        foreach (var character in value)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }

            if (character == '"')
            {
                // Backslashes before a quote are doubled, and one more escapes the quote itself.
                // For example, x"y becomes x\"y, and x\"y becomes x\\\"y.
                builder.Append('\\', backslashes * 2 + 1);
                builder.Append('"');
                backslashes = 0;
                continue;
            }

            // Backslashes not followed by a quote are literal and are copied as they are.
            builder.Append('\\', backslashes);
            backslashes = 0;
            builder.Append(character);
        }

        // Trailing backslashes are doubled so they do not escape the closing quote. For example,
        // C:\my dir\ becomes "C:\my dir\\".
        builder.Append('\\', backslashes * 2);
        builder.Append('"');

        return builder.ToString();
    }
}
