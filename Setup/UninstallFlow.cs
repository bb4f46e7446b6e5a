using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

/// <summary>
/// The five uninstall stages the window shows, and the purge process that removes the root once
/// the uninstaller (which may run from inside the root) has exited.
/// </summary>
internal static class UninstallFlow
{
    internal const int FailedExitCode = 26;
    internal const string LogName = "uninstall.log";

    /// <summary>
    /// Stages: 0 stop owned helpers and require no owned process; 1 park the active generation
    /// (keep) or delete the program folders (delete); 2 clear caches and logs (delete only); 3 remove
    /// this root's shortcuts, registrations and owned driver; 4 keep the data, or hand the final
    /// delete to a purge process. Returns true when the purge was handed off. Data folders are never
    /// touched here.
    /// </summary>
    internal static bool ExecuteStaged(string root, bool deleteData, string dataSnapshot, bool systemIntegrationEnabled, Action<int, string> report)
    {
        int stage = 0;
        Log(root, "UNINSTALL_BEGIN root=" + root + " mode=" + (deleteData ? "delete" : "keep") + " systemIntegration=" + systemIntegrationEnabled);
        try
        {
            // The purge refuses to run without the snapshot, so nothing is removed without it.
            if (deleteData && string.IsNullOrEmpty(dataSnapshot)) throw new InvalidOperationException("UNINSTALL_DATA_SNAPSHOT_MISSING");
            InstallGuards.StopOwnedAdbDaemons(root);
            InstallGuards.StopOwnedCloudAgentHelpers(root);
            InstallGuards.StopOwnedLauncherShims(root);
            InstallGuards.CloseOwnedNonVmConsoleProcesses(root);
            // The uninstaller itself may run from the root, so it is left out.
            string running = InstallGuards.FindOwnedProcess(root, true);
            if (running != null)
            {
                if (!deleteData) throw new InvalidOperationException("KEEP_DATA_RUNNING_PROCESS:" + running);
                InstallProcessCloseReceipt close = InstallOverwriteProcessGate.TryClose(root, running,
                    InstallGuards.TerminateOwnedProcesses, delegate (string r) { return InstallGuards.FindOwnedProcess(r, true); });
                Log(root, close.LogLine);
                if (!close.Allowed) throw new InvalidOperationException(close.Code + "：请先关闭全部 99 模拟器窗口后重试（" + running + "）");
            }
            Done(root, report, stage++);

            if (deleteData)
            {
                // The lease file lives in install, which is deleted, so only the root mutex is held.
                using (GenerationRootMutex.Acquire(root)) InstallGuards.CleanProgramDirs(root);
            }
            else
            {
                using (GenerationRootLease.Acquire(root)) KeepDataInstallation.Park(root);
            }
            Done(root, report, stage++);

            if (deleteData)
            {
                foreach (string name in new string[] { "cache", "sessions", "temp" }) DeleteTree(Path.Combine(root, name));
                string logs = Path.Combine(root, "logs");
                if (Directory.Exists(logs))
                {
                    foreach (string file in Directory.GetFiles(logs))
                    {
                        if (string.Equals(Path.GetFileName(file), LogName, StringComparison.OrdinalIgnoreCase)) continue;
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    foreach (string dir in Directory.GetDirectories(logs)) DeleteTree(dir);
                }
            }
            Done(root, report, stage++);

            if (systemIntegrationEnabled)
            {
                SystemIntegrationRemovalPlan removed = SystemIntegration.RemoveForUninstall(root);
                Log(root, "UNINSTALL_SYSTEM_INTEGRATION_REMOVED desktop=" + removed.RemoveDesktopShortcut + " startMenu=" + removed.RemoveStartMenuShortcut
                    + " uninstallEntry=" + removed.RemoveUninstallEntry + " apkRegistration=" + removed.RemoveApkRegistration + " apkAssociation=" + removed.RemoveApkAssociation);
                AehdWhqlDriverInstaller.TryCleanupOwnedOnUninstall();
            }
            Done(root, report, stage++);

            bool handedOff = false;
            if (deleteData)
            {
                HandOffPurge(root, dataSnapshot);
                handedOff = true;
            }
            Done(root, report, stage);
            return handedOff;
        }
        catch (Exception ex)
        {
            Log(root, "UNINSTALL_FAILED stage=" + stage + " " + ex.GetType().Name + " " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// The --uninstall-purge worker. Refuses a missing or malformed parent identity (pid/ticks 0 or
    /// -1 as parsed) or empty root and snapshots, waits for the exact parent to exit, then deletes
    /// the root only when the root and its vms/config data are still those the user confirmed.
    /// Returns 0, or 26 on any failure.
    /// </summary>
    internal static int RunPurge(InstallerOptions options)
    {
        try
        {
            string root = options.Root;
            int self;
            using (Process current = Process.GetCurrentProcess()) self = current.Id;
            if (options.UninstallPurgeParentPid <= 0 || options.UninstallPurgeParentStartUtcTicks <= 0
                || options.UninstallPurgeParentPid == self || string.IsNullOrWhiteSpace(root)
                || string.IsNullOrWhiteSpace(options.UninstallRootSnapshot) || string.IsNullOrWhiteSpace(options.UninstallDataSnapshot))
                throw new InvalidDataException("UNINSTALL_PURGE_ARGUMENTS_INVALID");
            WaitForExactParentExit(options.UninstallPurgeParentPid, options.UninstallPurgeParentStartUtcTicks);
            if (!string.Equals(GenerationFileIdentity.Capture(root), options.UninstallRootSnapshot, StringComparison.Ordinal))
                throw new InvalidDataException("UNINSTALL_PURGE_ROOT_CHANGED");
            AllocatedDirectoriesMeasurement data = SystemIntegration.CaptureAllocatedDirectories(
                new string[] { Path.Combine(root, "vms"), Path.Combine(root, "config") });
            if (!string.Equals(data.Identity, options.UninstallDataSnapshot, StringComparison.Ordinal))
                throw new InvalidDataException("UNINSTALL_PURGE_DATA_CHANGED");
            DeleteTree(root);
            Console.WriteLine("UNINSTALL_PURGE_OK root=" + root);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("UNINSTALL_PURGE_FAILED " + ex.GetType().Name + " " + ex.Message);
            return FailedExitCode;
        }
    }

    /// <summary>
    /// Copies this program outside the root (the uninstaller may run from inside it) and starts the
    /// copy as the purge process, bound to this process by pid and start time.
    /// </summary>
    private static void HandOffPurge(string root, string dataSnapshot)
    {
        string rootSnapshot = GenerationFileIdentity.Capture(root);
        string dir = Path.Combine(Path.GetTempPath(), "99SimulatorUninstall-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string copy = Path.Combine(dir, "99SimulatorUninstallPurge.exe");
        File.Copy(Assembly.GetExecutingAssembly().Location, copy);
        int pid;
        long startTicks;
        using (Process current = Process.GetCurrentProcess())
        {
            pid = current.Id;
            startTicks = current.StartTime.ToUniversalTime().Ticks;
        }
        string args = "--uninstall-purge=true --root=\"" + GenerationPath.NormalizeRoot(root) + "\" --data-snapshot=" + dataSnapshot
            + " --root-snapshot=" + rootSnapshot + " --purge-parent-pid=" + pid.ToString(CultureInfo.InvariantCulture)
            + " --purge-parent-start-utc-ticks=" + startTicks.ToString(CultureInfo.InvariantCulture);
        // The working folder is the copy's own, so the purge holds nothing open inside the root.
        using (Process purge = Process.Start(new ProcessStartInfo
        {
            FileName = copy,
            Arguments = args,
            WorkingDirectory = dir,
            UseShellExecute = false,
            CreateNoWindow = true
        }))
        {
            if (purge == null) throw new InvalidOperationException("UNINSTALL_PURGE_START_FAILED");
            Log(root, "UNINSTALL_PURGE_HANDED_OFF pid=" + purge.Id.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Returns at once when the pid is gone or now belongs to another process; otherwise waits
    /// without a timeout.
    /// </summary>
    private static void WaitForExactParentExit(int pid, long startUtcTicks)
    {
        Process parent;
        try { parent = Process.GetProcessById(pid); }
        catch (ArgumentException) { return; }
        using (parent)
        {
            try
            {
                if (parent.StartTime.ToUniversalTime().Ticks != startUtcTicks) return;
            }
            catch (InvalidOperationException) { return; }
            parent.WaitForExit();
        }
    }

    private static void DeleteTree(string path)
    {
        if (!Directory.Exists(path)) return;
        try { Directory.Delete(path, true); }
        catch { InstallGuards.ClearReadOnlyRecursive(path); Directory.Delete(path, true); }
    }

    private static void Done(string root, Action<int, string> report, int stage)
    {
        Log(root, "UNINSTALL_STAGE_DONE stage=" + stage);
        report(stage, "已完成");
    }

    /// <summary>
    /// Appends to logs\uninstall.log; never creates a missing root, and write errors are ignored.
    /// </summary>
    private static void Log(string root, string line)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
            string dir = Path.Combine(root, "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, LogName),
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine, new UTF8Encoding(false));
        }
        catch
        {
        }
    }
}
