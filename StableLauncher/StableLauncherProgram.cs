/*
 * Launcher entry point that uses its own folder as the install root. It holds a root lease, asks
 * GenerationBootstrap for an action and carries it out. It returns 0 after starting the main
 * program, 2 after starting a recovery coordinator, 3 after showing a block message and 4 after
 * any failure. Leases are released in the finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class StableLauncherProgram
{
    [STAThread]
    static int Main(string[] args)
    {
        string root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
        GenerationRootLease rootLease = null;
        GenerationBootstrapDecision decision = null;
        try
        {
            rootLease = GenerationRootLease.Acquire(root);
            decision = GenerationBootstrap.Decide(root);
            if (decision.Action == "START_MAIN")
            {
                string admission = BootstrapAdmission.Create(root, decision.Authority);
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = decision.Authority.MainExecutable;
                    psi.WorkingDirectory = decision.Authority.MainDirectory;
                    psi.UseShellExecute = false;
                    psi.Arguments = JoinArguments(args);
                    // The admission record's path reaches the main process only through this
                    // environment variable.
                    psi.EnvironmentVariables["MNQ99_BOOTSTRAP_ADMISSION"] = admission;
                    Process process = Process.Start(psi);
                    if (process == null)
                    {
                        throw new InvalidOperationException("MAIN_PROCESS_START_FAILED");
                    }
                    // Waits up to 400 × 25 ms, about 10 seconds, for the admission file to
                    // disappear. It returns 0 whether or not that happens.
                    for (int attempt = 0;
                         attempt < 400 && File.Exists(admission);
                         attempt++)
                    {
                        Thread.Sleep(25);
                    }
                }
                catch
                {
                    // If starting or waiting fails, the admission file is removed, and the rethrow
                    // leads to the outer catch and exit code 4.
                    try
                    {
                        if (File.Exists(admission))
                        {
                            File.Delete(admission);
                        }
                    }
                    catch
                    {
                    }
                    throw;
                }
                return 0;
            }
            if (decision.Action == "START_RECOVERY_COORDINATOR")
            {
                // The root lease is released before the coordinator starts. The coordinator lease
                // in the decision stays open until the finally block.
                rootLease.Dispose();
                rootLease = null;
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = decision.CoordinatorPath;
                psi.WorkingDirectory = Path.GetDirectoryName(decision.CoordinatorPath);
                psi.UseShellExecute = false;
                psi.Arguments = "--recover=" + Quote(decision.RecoveryId) +
                    " --install-root=" + Quote(root);
                if (Process.Start(psi) == null)
                {
                    throw new InvalidOperationException("RECOVERY_PROCESS_START_FAILED");
                }
                return 2;
            }
            string suffix = string.IsNullOrEmpty(decision.RecoveryId)
                ? ""
                : "\r\n恢复编号：" + decision.RecoveryId;
            MessageBox.Show(
                "99 模拟器当前不能安全启动。\r\n" + decision.Code + suffix,
                "99 模拟器 - 安全启动阻断",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return 3;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "99 模拟器启动检查失败。\r\n" + ex.Message,
                "99 模拟器 - 启动失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 4;
        }
        finally
        {
            // The coordinator lease is closed only here, so it stays open across the coordinator's
            // Process.Start.
            if (decision != null && decision.CoordinatorLease != null)
            {
                try { decision.CoordinatorLease.Dispose(); } catch { }
            }
            if (rootLease != null)
            {
                try { rootLease.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Each argument is quoted on its own, so the started process receives the same argument list.
    /// </summary>
    private static string JoinArguments(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            return "";
        }
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < args.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }
            sb.Append(Quote(args[i]));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Follows Windows command-line quoting: backslashes are doubled only before a quote or the
    /// closing quote. For example, a\"b becomes "a\\\"b", C:\My Dir\ becomes "C:\My Dir\\", and an
    /// empty string becomes "".
    /// </summary>
    private static string Quote(string value)
    {
        if (value == null)
        {
            value = "";
        }
        if (value.Length > 0 && value.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0)
        {
            return value;
        }
        StringBuilder sb = new StringBuilder();
        sb.Append('"');
        int slashes = 0;
        foreach (char ch in value)
        {
            if (ch == '\\')
            {
                slashes++;
                continue;
            }
            if (ch == '"')
            {
                sb.Append('\\', slashes * 2 + 1);
                sb.Append('"');
                slashes = 0;
                continue;
            }
            sb.Append('\\', slashes);
            slashes = 0;
            sb.Append(ch);
        }
        sb.Append('\\', slashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}
