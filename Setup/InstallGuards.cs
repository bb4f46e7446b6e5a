/*
 * Decides whether a folder may host or keep an installation, and clears the way for a new payload
 * before it is written. Target checks reject paths by budget, location, drive type, file system,
 * free space and directory ownership, and return the first user-facing message or null. Process
 * helpers enumerate running processes, keep only those whose executable lies under the root
 * prefix, and stop them in a fixed order: graceful emulator shutdown first, then helper and window
 * processes, refusing to force-kill an owned VM. Admission and recovery methods combine
 * generation-authority codes, keep-data parking and material retention into one decision before
 * `newPayloadInstall` runs. Manifest, version and receipt helpers check and record what is
 * installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Reflection;

/// <summary>
/// Guards and helpers for validating, recovering, cleaning and recording an
/// installation root.
/// </summary>
static class InstallGuards
{
    /// <summary>
    /// Raw version text, or null when neither attribute yields one. `ValidateManifest` parses this
    /// value rather than `InstallerVersion`, so the "unknown" placeholder never reaches a numeric
    /// comparison.
    /// </summary>
    private static readonly string InstallerVersionEvidence = ReadOwnVersion();
    /// <summary>
    /// Display form for receipts: the evidence string, or "unknown" when it is null or blank.
    /// </summary>
    public static readonly string InstallerVersion = string.IsNullOrWhiteSpace(InstallerVersionEvidence) ? "unknown" : InstallerVersionEvidence;

    /// <summary>
    /// Prefers the informational version attribute, trimmed, and falls back to the assembly
    /// version. Any reflection failure yields null.
    /// </summary>
    private static string ReadOwnVersion()
    {
        try
        {
            // Only the first informational attribute is read. A blank value falls through to the
            // assembly version instead of being returned.
            object[] attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            if (attrs.Length != 0)
            {
                string v = ((AssemblyInformationalVersionAttribute)attrs[0]).InformationalVersion;
                if (!string.IsNullOrWhiteSpace(v)) { return v.Trim(); }
            }
            Version av = Assembly.GetExecutingAssembly().GetName().Version;
            if (av != null && av.Major + av.Minor + av.Build + Math.Max(0, av.Revision) > 0) { return av.Revision >= 0 ? av.ToString(4) : av.ToString(3); }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Program directories come from `GenerationPath`. `HasOrphanRoot` and `CleanProgramDirs` both
    /// iterate this list.
    /// </summary>
    public static readonly string[] ProgramDirs = GenerationPath.ProgramDirs;
    /// <summary>
    /// Directories `CreateSkeleton` makes under the root. Data roots such as "vms" and "config" are
    /// part of the skeleton.
    /// </summary>
    public static readonly string[] SkeletonDirs = new string[]
    {
        "vms", "config", "shared", "cache", "temp", "logs", "install"
    };

    /// <summary>
    /// Returns null when the directory is acceptable, otherwise the first failing check's message.
    /// Checks run in order: empty, path budget, normalisation, UNC prefix, synced-folder segment,
    /// drive root, readiness, fixed drive, NTFS, free space, ownership. `requiredFreeBytes` of 0
    /// disables only the space check; recovery paths use that.
    /// </summary>
    public static string ValidateInstallTarget(string dir, long requiredFreeBytes)
    {
        if (string.IsNullOrWhiteSpace(dir)) return "安装目录为空";
        // The path-budget check runs on the raw selection before `GetFullPath`, so its message
        // takes precedence over every later check.
        string pathBudgetError = PayloadPathBudget.ValidateInstallRootSelection(dir);
        if (pathBudgetError != null) return pathBudgetError;

        string full;
        try { full = Path.GetFullPath(dir); }
        catch { return "安装目录路径无效"; }

        // A full path starting with two backslashes is a UNC or device path and is rejected before
        // any drive lookup.
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return "不支持网络路径，请选择本地磁盘";
        }
        if (full.IndexOf(@"\OneDrive\", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "不支持 OneDrive 同步目录，请选择普通本地目录";
        }

        // For a drive-letter path such as "D:\Games\Sim" the root is "D:\" (length 3). A shorter
        // or empty root means there is no drive letter to inspect.
        string root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root) || root.Length < 3)
        {
            return "请选择带盘符的本地路径";
        }
        DriveInfo drive;
        try { drive = new DriveInfo(root); }
        catch { return "无法识别目标磁盘"; }
        if (!drive.IsReady) return "目标磁盘不可用";
        // Removable, optical, network and RAM drives all fail here. Only `DriveType.Fixed` passes.
        if (drive.DriveType != DriveType.Fixed)
        {
            return "请选择本地固定磁盘（不支持 U 盘/光驱/网络盘）";
        }
        // The file-system name is compared case-insensitively, and the actual format is shown in
        // the message.
        if (!string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
        {
            return "目标磁盘为 " + drive.DriveFormat + " 格式，需要 NTFS 磁盘（FAT32/exFAT 无法存放模拟器数据）";
        }
        long free = drive.AvailableFreeSpace;
        if (free < requiredFreeBytes)
        {
            // Sizes are shown in GiB with one decimal place. With `requiredFreeBytes` = 8589934592
            // and 3221225472 free, the message reports "8.0" needed and "3.0" available.
            return "目标磁盘剩余空间不足（需要至少 " + (requiredFreeBytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB，当前可用 " + (free / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB）";
        }
        try
        {
            // The relative part is what lies below the drive root. "D:\Games\Sim" gives
            // "Games\Sim", and "D:\" gives an empty string.
            string relative = full.Substring(root.Length).TrimStart(new char[] { '\\' });
            if (relative.Length == 0)
            {
                GenerationPath.RequirePlainDirectory(root);
            }
            else
            {
                // `DirectoryNotFoundException` is tolerated because the target folder may not
                // exist yet. Any other exception from either ownership check turns into the
                // generic inaccessible-path message.
                try { GenerationPath.RequireOwnedPlainDirectory(root, relative, false); }
                catch (DirectoryNotFoundException) { }
            }
        }
        catch { return "安装目录路径不安全或不可访问，请更换目录或以管理员身份运行"; }
        return null;
    }

    /// <summary>
    /// Non-retirement lookup that includes the current process. It returns "name (PID n)" for the
    /// first process whose main module lies under the root, or null.
    /// </summary>
    public static string FindOwnedProcess(string rootDir)
    {
        return FindOwnedProcess(rootDir, false, false);
    }

    /// <summary>
    /// In retirement mode the image path comes from `OpenProcess` plus `QueryFullProcessImageName`
    /// rather than `MainModule`. There, an unresolved root or an unidentifiable process yields a
    /// RETIREMENT_* code instead of null, so callers treat uncertainty as a live consumer.
    /// </summary>
    internal static string FindOwnedProcess(string rootDir, bool excludeCurrent,
        bool retirement = false)
    {
        int currentPid;
        using (Process current = Process.GetCurrentProcess())
        {
            currentPid = current.Id;
        }
        string prefix;
        // A trailing backslash is forced so "C:\Sim" does not also match "C:\Simulator\x.exe".
        try { prefix = Path.GetFullPath(rootDir).TrimEnd(new char[] { '\\' }) + @"\"; }
        catch { return retirement ? "RETIREMENT_PROCESS_ROOT_UNKNOWN" : null; }
        // The buffer is allocated once and reset per process. Its capacity is passed as the size,
        // which the query updates to the written length.
        StringBuilder imagePath = retirement
            ? new StringBuilder(32768)
            : null;
        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                if (excludeCurrent && p.Id == currentPid)
                {
                    continue;
                }
                string exe;
                if (retirement)
                {
                    using (Microsoft.Win32.SafeHandles.SafeFileHandle handle = OpenProcess(
                        0x00001000, false, p.Id))
                    {
                        // An invalid handle with that specific last-error value is skipped as a
                        // non-consumer. Any other open failure, or a failed image query, throws
                        // into the catch below.
                        if (handle.IsInvalid &&
                            Marshal.GetLastWin32Error() == 87)
                        {
                            continue;
                        }
                        // The buffer is cleared before each query so text from the previous
                        // process cannot leak into this result.
                        imagePath.Length = 0;
                        uint size = (uint)imagePath.Capacity;
                        if (handle.IsInvalid || !QueryFullProcessImageName(
                            handle.DangerousGetHandle(), 0, imagePath, ref size))
                        {
                            throw new IOException(
                                "RETIREMENT_IMAGE_QUERY_FAILED");
                        }
                        exe = imagePath.ToString();
                    }
                }
                else
                {
                    // Outside retirement mode, `MainModule` access failures (for example,
                    // protected or exited processes) are swallowed by the catch and the process is
                    // skipped.
                    exe = p.MainModule == null ? null : p.MainModule.FileName;
                }
                // Matching uses the normalised executable path against the root prefix,
                // case-insensitively. Process names alone never count as a match here.
                if (!string.IsNullOrEmpty(exe) && Path.GetFullPath(exe).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return p.ProcessName + " (PID " + p.Id + ')';
                }
            }
            catch
            {
                // In retirement mode a process whose image could not be read still blocks
                // retirement when its name starts with "99", "qemu" or "emulator", or equals
                // "node" or "adb".
                if (retirement)
                {
                    try
                    {
                        string name = p.ProcessName;
                        // The name checks mix prefix and exact comparisons. "qemu-system-x86_64"
                        // matches the prefix check; "node" and "adb" must match exactly.
                        if (name.StartsWith("99", StringComparison.OrdinalIgnoreCase) ||
                            name.StartsWith("qemu", StringComparison.OrdinalIgnoreCase) ||
                            name.StartsWith("emulator", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("node", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("adb", StringComparison.OrdinalIgnoreCase))
                        {
                            return "RETIREMENT_PROCESS_IDENTITY_UNKNOWN:" + name;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch
                    {
                        // `InvalidOperationException` from `ProcessName` is ignored and the
                        // process skipped. Any other failure to read the name aborts the scan with
                        // an inventory-unknown code.
                        return "RETIREMENT_PROCESS_INVENTORY_UNKNOWN";
                    }
                }
            }
            finally
            {
                try { p.Dispose(); }
                catch { }
            }
        }
        return null;
    }

    /// <summary>
    /// Terminates running "adb" processes whose image is `adb.exe` under the root. It returns true
    /// if at least one was terminated and confirmed exited. The callback runs before each process
    /// and may throw to abort, and every `Process` in the snapshot is disposed even then.
    /// </summary>
    public static bool StopOwnedAdbDaemons(string rootDir, Action observeCancellation = null)
    {
        string prefix;
        try { prefix = Path.GetFullPath(rootDir).TrimEnd(new char[] { '\\', '/' }) + @"\"; }
        catch { return false; }
        bool stopped = false;
        Process[] processes = Process.GetProcesses();
        try
        {
            foreach (Process process in processes)
            {
                if (observeCancellation != null)
                {
                    observeCancellation();
                }
                try
                {
                    // The name filter comes before any handle access, so unrelated processes are
                    // not opened.
                    if (!string.Equals(process.ProcessName, "adb", StringComparison.OrdinalIgnoreCase)) { continue; }
                    // `Process.Handle` is used here instead of `OpenProcess`. If it cannot be
                    // obtained, the exception is caught and the process skipped.
                    if (TryStopOwnedAdbHandle(
                        process.Handle,
                        prefix,
                        TerminateProcess,
                        WaitForSingleObject))
                    {
                        stopped = true;
                    }
                }
                catch { continue; }
            }
        }
        finally
        {
            foreach (Process process in processes)
            {
                try { process.Dispose(); }
                catch { }
            }
        }
        return stopped;
    }


    /// <summary>
    /// Stops `node.exe` processes running from the cloud-agent runtime folder under the root. When
    /// the first pass stopped something, a second pass runs after 150 ms to catch processes that
    /// appeared meanwhile. The return value is true if any pass stopped one.
    /// </summary>
    public static bool StopOwnedCloudAgentHelpers(string rootDir, Action observeCancellation = null)
    {
        string prefix;
        try { prefix = Path.GetFullPath(rootDir).TrimEnd(new char[] { '\\', '/' }) + @"\"; }
        catch { return false; }
        bool stopped = false;
        // At most two passes run. A pass that finds nothing owned ends the loop immediately.
        for (int pass = 0; pass < 2; pass++)
        {
            bool foundOwned = false;
            Process[] processes = Process.GetProcesses();
            try
            {
                foreach (Process process in processes)
                {
                    if (observeCancellation != null)
                    {
                        observeCancellation();
                    }
                    try
                    {
                        if (!string.Equals(process.ProcessName, "node", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // A fresh handle is opened with the access mask needed to query, wait and
                        // terminate. A handle that cannot be opened just skips the process.
                        using (Microsoft.Win32.SafeHandles.SafeFileHandle handle = OpenProcess(
                            0x00101001, false, process.Id))
                        {
                            if (handle == null || handle.IsInvalid)
                            {
                                continue;
                            }
                            if (TryStopOwnedCloudAgentHandle(
                                handle.DangerousGetHandle(),
                                prefix,
                                TerminateProcess,
                                WaitForSingleObject))
                            {
                                stopped = true;
                                foundOwned = true;
                            }
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
            finally
            {
                foreach (Process process in processes)
                {
                    try { process.Dispose(); }
                    catch { }
                }
            }
            // The loop exits after a quiet first pass or after the second pass, whatever that pass
            // found.
            if (!foundOwned || pass > 0)
            {
                break;
            }
            if (observeCancellation != null)
            {
                observeCancellation();
            }
            // The short pause before the second pass gives newly spawned helpers time to appear.
            System.Threading.Thread.Sleep(150);
        }
        return stopped;
    }

    /// <summary>
    /// Both conditions must hold: the normalised path starts with the root prefix and ends with the
    /// cloud-agent runtime's `node.exe`. A `node.exe` elsewhere under the root does not qualify.
    /// </summary>
    internal static bool IsOwnedCloudAgentNodePath(string exePath, string rootPrefix)
    {
        if (string.IsNullOrEmpty(exePath) || string.IsNullOrEmpty(rootPrefix))
        {
            return false;
        }
        string full;
        try { full = Path.GetFullPath(exePath); }
        catch { return false; }
        return full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
            && full.EndsWith(@"\resources\cloud-agent-runtime\node.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Image check, liveness check, terminate, confirm. The terminate and wait delegates are
    /// parameters, while the image query is always the native call.
    /// </summary>
    private static bool TryStopOwnedCloudAgentHandle(
        IntPtr process,
        string prefix,
        Func<IntPtr, uint, bool> terminate,
        Func<IntPtr, uint, uint> wait)
    {
        // A zero handle, or the -1 value the API uses for the current-process pseudo-handle, is
        // refused before any native query.
        if (process == IntPtr.Zero || process == new IntPtr(-1))
        {
            return false;
        }
        StringBuilder image = new StringBuilder(32768);
        uint size = (uint)image.Capacity;
        if (!QueryFullProcessImageName(process, 0, image, ref size))
        {
            return false;
        }
        if (!IsOwnedCloudAgentNodePath(image.ToString(), prefix))
        {
            return false;
        }
        // A zero-millisecond wait must time out, meaning the process has not exited. An
        // already-exited process is reported as not stopped, so `stopped` only reflects this
        // call's own termination.
        if (wait(process, 0) != 0x00000102)
        {
            return false;
        }
        if (!terminate(process, 0))
        {
            return false;
        }
        // Success requires the process to signal within 5000 ms of `TerminateProcess`. A timeout
        // leaves the result false even though termination was requested.
        return wait(process, 5000) == 0;
    }

    /// <summary>
    /// Returns "name (PID n)" for the first running qemu or emulator process whose main module lies
    /// under the root. An unresolvable root returns null.
    /// </summary>
    internal static string FindOwnedVmProcess(string rootDir)
    {
        string prefix;
        try { prefix = Path.GetFullPath(rootDir).TrimEnd(new char[] { '\\', '/' }) + '\\'; }
        catch { return null; }
        foreach (Process process in Process.GetProcesses())
        {
            try
            {
                if (!IsVmProcessName(process.ProcessName)) { continue; }
                string exe = process.MainModule == null ? null : process.MainModule.FileName;
                if (!string.IsNullOrEmpty(exe) && Path.GetFullPath(exe).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return process.ProcessName + " (PID " + process.Id + ')';
                }
            }
            catch { continue; }
            finally { try { process.Dispose(); } catch { } }
        }
        return null;
    }

    /// <summary>
    /// Matches the launcher and shell executables by file name under the root. The `\launcher\`
    /// variant is covered by the broader file-name suffix check as well.
    /// </summary>
    internal static bool IsOwnedStatelessLauncherShimPath(string exePath, string rootPrefix)
    {
        if (string.IsNullOrEmpty(exePath) || string.IsNullOrEmpty(rootPrefix))
        {
            return false;
        }
        string full;
        try { full = Path.GetFullPath(exePath); }
        catch { return false; }
        if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return full.EndsWith(@"\launcher\99SimulatorGenerationLauncher.exe", StringComparison.OrdinalIgnoreCase)
            || full.EndsWith(@"\99SimulatorGenerationLauncher.exe", StringComparison.OrdinalIgnoreCase)
            || full.EndsWith(@"\99SimulatorShell.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shims are only stopped when no owned VM process is running. Otherwise nothing is touched and
    /// the method returns false. The current process and any VM-named process are always excluded.
    /// </summary>
    public static bool StopOwnedLauncherShims(string rootDir, Action observeCancellation = null)
    {
        string prefix;
        try
        {
            prefix = Path.GetFullPath(rootDir).TrimEnd(new char[] { '\\', '/' }) + @"\";
        }
        catch
        {
            return false;
        }
        // The VM check covers the whole root. One running owned VM blocks stopping every shim.
        if (HasOwnedVmProcess(prefix))
        {
            return false;
        }
        int currentPid = Process.GetCurrentProcess().Id;
        bool stopped = false;
        Process[] processes = Process.GetProcesses();
        try
        {
            foreach (Process process in processes)
            {
                if (observeCancellation != null)
                {
                    observeCancellation();
                }
                try
                {
                    if (process.Id == currentPid || IsVmProcessName(process.ProcessName))
                    {
                        continue;
                    }
                    // The process-name filter runs before any handle is opened. The exact image
                    // path is still verified below, so a same-named process elsewhere is left
                    // alone.
                    if (!string.Equals(process.ProcessName, "99SimulatorGenerationLauncher", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(process.ProcessName, "99SimulatorShell", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    using (Microsoft.Win32.SafeHandles.SafeFileHandle handle = OpenProcess(
                        0x00101001, false, process.Id))
                    {
                        if (handle == null || handle.IsInvalid)
                        {
                            continue;
                        }
                        IntPtr native = handle.DangerousGetHandle();
                        StringBuilder image = new StringBuilder(32768);
                        uint size = (uint)image.Capacity;
                        if (!QueryFullProcessImageName(native, 0, image, ref size))
                        {
                            continue;
                        }
                        if (!IsOwnedStatelessLauncherShimPath(image.ToString(), prefix))
                        {
                            continue;
                        }
                        // Same liveness rule as the helper stoppers: the process must still be
                        // running before termination. It only counts as stopped when it exits
                        // within 5000 ms.
                        if (WaitForSingleObject(native, 0) != 0x00000102)
                        {
                            continue;
                        }
                        if (TerminateProcess(native, 0)
                            && WaitForSingleObject(native, 5000) == 0)
                        {
                            stopped = true;
                        }
                    }
                }
                catch
                {
                }
            }
        }
        finally
        {
            foreach (Process process in processes)
            {
                try { process.Dispose(); }
                catch { }
            }
        }
        return stopped;
    }

    /// <summary>
    /// Asks owned non-VM processes with a main window to close and waits up to 5 s for each. It
    /// never kills. Windowless processes are skipped, and the whole method is skipped while an
    /// owned VM runs.
    /// </summary>
    internal static void CloseOwnedNonVmConsoleProcesses(string rootDir)
    {
        string prefix;
        try { prefix = Path.GetFullPath(rootDir).TrimEnd(new char[] { '\\', '/' }) + @"\"; }
        catch { return; }
        if (HasOwnedVmProcess(prefix))
        {
            return;
        }
        int currentPid = Process.GetCurrentProcess().Id;
        foreach (Process process in Process.GetProcesses())
        {
            try
            {
                if (process.Id == currentPid || IsVmProcessName(process.ProcessName)) { continue; }
                string exe = process.MainModule == null ? null : process.MainModule.FileName;
                if (string.IsNullOrEmpty(exe)
                    || !Path.GetFullPath(exe).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // `CloseMainWindow` only posts a close request. The bounded wait lets the process
                // shut down but does not check the outcome.
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    process.CloseMainWindow();
                    process.WaitForExit(5000);
                }
            }
            catch { continue; }
            finally { try { process.Dispose(); } catch { } }
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags,
        StringBuilder imagePath, ref uint size);

    [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode);

    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr process, uint milliseconds);

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle OpenProcess(
        uint access, bool inherit, int pid);

    /// <summary>
    /// Same liveness-and-confirm sequence as the cloud-agent stopper. Ownership here means the file
    /// name is exactly `adb.exe` and the normalised image path lies under the prefix.
    /// </summary>
    private static bool TryStopOwnedAdbHandle(
        IntPtr process,
        string prefix,
        Func<IntPtr, uint, bool> terminate,
        Func<IntPtr, uint, uint> wait)
    {
        if (process == IntPtr.Zero || process == new IntPtr(-1))
        {
            return false;
        }
        StringBuilder image = new StringBuilder(32768);
        uint size = (uint)image.Capacity;
        if (!QueryFullProcessImageName(process, 0, image, ref size))
        {
            return false;
        }
        // A malformed image path throws from `GetFullPath`, and the caller's catch treats that as
        // "not stopped".
        string fullImage = Path.GetFullPath(image.ToString());
        if (!string.Equals(Path.GetFileName(fullImage), "adb.exe", StringComparison.OrdinalIgnoreCase)
            || !fullImage.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // An adb process that has already exited is not terminated and does not make the result
        // true.
        if (wait(process, 0) != 0x00000102)
        {
            return false;
        }
        if (!terminate(process, 0))
        {
            return false;
        }
        return wait(process, 5000) == 0;
    }

    /// <summary>
    /// Picks the first existing, non-reparse `adb.exe` under the root. Candidates come from what
    /// generation authority reports, and any authority failure returns null.
    /// </summary>
    internal static string FindOwnedAdbExecutable(string rootDir)
    {
        string root;
        try { root = Path.GetFullPath(rootDir).TrimEnd('\\'); }
        catch { return null; }
        List<string> candidates = new List<string>();
        try
        {
            // Only two authority outcomes produce candidates: a ready active generation, or the
            // legacy layout. Every other code leaves the list empty and the result null.
            GenerationAuthorityDecision authority = GenerationAuthority.Inspect(
                root, null, false, true);
            if (authority.Allowed && string.Equals(
                authority.Code, "ACTIVE_GENERATION_READY", StringComparison.Ordinal))
            {
                string runtime = authority.RuntimeDirectory;
                candidates.Add(Path.Combine(runtime, "platform-tools", "adb.exe"));
                string versions = Path.Combine(runtime, "a16", "versions");
                if (Directory.Exists(versions))
                {
                    string[] directories = Directory.GetDirectories(versions);
                    Array.Sort(directories, StringComparer.OrdinalIgnoreCase);
                    foreach (string directory in directories)
                    {
                        candidates.Add(Path.Combine(
                            directory, "platform-tools", "adb.exe"));
                    }
                }
            }
            else if (authority.LegacyLayout && string.Equals(
                authority.Code, "LEGACY_LAYOUT", StringComparison.Ordinal))
            {
                // For the legacy layout, only version folders under root\runtime\a16\versions are
                // searched; there is no top-level platform-tools candidate.
                string versions = Path.Combine(root, "runtime", "a16", "versions");
                if (Directory.Exists(versions))
                {
                    string[] directories = Directory.GetDirectories(versions);
                    Array.Sort(directories, StringComparer.OrdinalIgnoreCase);
                    foreach (string directory in directories)
                    {
                        candidates.Add(Path.Combine(
                            directory, "platform-tools", "adb.exe"));
                    }
                }
            }
        }
        catch { return null; }

        // Candidates are tried in insertion order: the runtime's own platform-tools first, then
        // version folders sorted case-insensitively by name. The first to pass all checks wins.
        string prefix = root + @"\";
        foreach (string raw in candidates)
        {
            try
            {
                string full = Path.GetFullPath(raw);
                if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(full)) { continue; }
                // Both the path-chain check and the file's own reparse attribute must pass. A
                // failure of either skips to the next candidate rather than failing the search.
                GenerationPath.RequireNoReparseExistingPath(full);
                if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                return full;
            }
            catch { continue; }
        }
        return null;
    }

    /// <summary>
    /// Returns a block code whenever an owned VM exists and null otherwise. The result depends only
    /// on `ownedVmExists`.
    /// </summary>
    internal static string RawVmKillBlockReason(bool ownedVmExists, bool gracefulShutdownDispatched)
    {
        if (!ownedVmExists)
        {
            return null;
        }
        return "OWNED_VM_GRACEFUL_SHUTDOWN_UNAVAILABLE";
    }

    /// <summary>
    /// "qemu" may appear anywhere in the name, case-insensitively, while "emulator" must be the
    /// whole name. For example, "qemu-system-x86_64-headless" and "Emulator" match, but
    /// "emulator64" does not.
    /// </summary>
    private static bool IsVmProcessName(string name)
    {
        return !string.IsNullOrEmpty(name)
            && (name.IndexOf("qemu", StringComparison.OrdinalIgnoreCase) >= 0
                || string.Equals(name, "emulator", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Expects an already normalised prefix ending in a backslash. Unreadable processes are
    /// skipped, so an inaccessible owned VM is not detected.
    /// </summary>
    private static bool HasOwnedVmProcess(string prefix)
    {
        foreach (Process process in Process.GetProcesses())
        {
            try
            {
                if (!IsVmProcessName(process.ProcessName)) { continue; }
                string exe = process.MainModule == null ? null : process.MainModule.FileName;
                if (!string.IsNullOrEmpty(exe)
                    && Path.GetFullPath(exe).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch { continue; }
            finally { try { process.Dispose(); } catch { } }
        }
        return false;
    }

    /// <summary>
    /// These constants feed the `GetExtendedTcpTable` calls below: the insufficient-buffer result,
    /// the IPv4 address family, the listen state and the per-row stride.
    /// </summary>
    private const uint ErrorInsufficientBuffer = 122;
    private const int AddressFamilyInet = 2;
    private const int TcpStateListen = 2;
    private const int TcpOwnerPidRowSize = 24; // AF_INET IPv4 fields + owning PID.

    private enum TcpTableClass
    {
        OwnerPidAll = 5
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr table,
        ref int size,
        bool order,
        int addressFamily,
        TcpTableClass tableClass,
        uint reserved);

    /// <summary>
    /// Collects the IDs of processes with an IPv4 TCP socket in the listening state on `port`. Any
    /// failure to size or read the table yields an empty set, never an exception.
    /// </summary>
    private static HashSet<int> ListeningProcessIdsForPort(int port)
    {
        HashSet<int> pids = new HashSet<int>();
        int size = 0;
        // The first call passes no buffer only to learn the required size. A size of 4 or less
        // would hold just the entry-count header.
        uint first = GetExtendedTcpTable(IntPtr.Zero, ref size, false, AddressFamilyInet, TcpTableClass.OwnerPidAll, 0);
        // Any result other than insufficient-buffer on the sizing call means the table cannot be
        // read, so nothing is reported.
        if (first != ErrorInsufficientBuffer || size <= 4) { return pids; }
        IntPtr table = Marshal.AllocHGlobal(size);
        try
        {
            uint result = GetExtendedTcpTable(table, ref size, false, AddressFamilyInet, TcpTableClass.OwnerPidAll, 0);
            // The table can grow between the two calls. A non-zero result here, including a
            // renewed buffer-too-small, returns an empty set.
            if (result != 0) { return pids; }
            int count = Marshal.ReadInt32(table, 0);
            for (int index = 0; index < count; index++)
            {
                // MIB_TCPROW_OWNER_PID starts immediately after the DWORD
                // entry-count header. The local port sits eight bytes into
                // the row and the owning PID twenty.
                IntPtr row = IntPtr.Add(table, 4 + index * TcpOwnerPidRowSize);
                if (Marshal.ReadInt32(row, 0) != TcpStateListen) { continue; }
                int rawPort = Marshal.ReadInt32(row, 8);
                // The port is stored in network byte order in the low 16 bits and swapped here.
                // Port 5555 (0x15B3) is read as raw 0xB315; swapping gives (0x15 << 8) | 0xB3 =
                // 5555.
                int hostPort = ((rawPort & 0xff) << 8) | ((rawPort >> 8) & 0xff);
                if (hostPort == port)
                {
                    pids.Add(Marshal.ReadInt32(row, 20));
                }
            }
        }
        finally { Marshal.FreeHGlobal(table); }
        return pids;
    }

    /// <summary>
    /// True only when the configured port has a listening process whose exact
    /// executable is inside this generation root. The port alone is never proof.
    /// </summary>
    internal static bool IsConfiguredPortOwnedByLiveVm(string rootDir, int port)
    {
        // Out-of-range ports return false without touching the TCP table, including values over
        // 65535 that the instances regex can capture.
        if (port <= 0 || port > 65535) { return false; }
        string prefix;
        try { prefix = Path.GetFullPath(rootDir).TrimEnd('\\') + '\\'; }
        catch { return false; }
        // Every listening PID is examined, but only a VM-named process with its executable under
        // the root proves ownership.
        HashSet<int> pids = ListeningProcessIdsForPort(port);
        foreach (int pid in pids)
        {
            Process process = null;
            try
            {
                process = Process.GetProcessById(pid);
                if (!IsVmProcessName(process.ProcessName)) { continue; }
                string exe = process.MainModule == null ? null : process.MainModule.FileName;
                if (!string.IsNullOrEmpty(exe)
                    && Path.GetFullPath(exe).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch { continue; }
            finally { if (process != null) { try { process.Dispose(); } catch { } } }
        }
        return false;
    }

    private static void RequestGracefulEmulatorShutdown(string rootDir)
    {
        bool unused;
        RequestGracefulEmulatorShutdown(rootDir, out unused);
    }

    /// <summary>
    /// Asks each configured emulator that is provably live and owned to shut down through the owned
    /// adb. `dispatched` becomes true only if at least one adb call exited 0 and printed the
    /// acknowledgement line. A missing adb, an unreadable config or no ports returns with
    /// `dispatched` false.
    /// </summary>
    private static void RequestGracefulEmulatorShutdown(string rootDir, out bool dispatched)
    {
        dispatched = false;
        string adb = FindOwnedAdbExecutable(rootDir);
        if (adb == null) { return; }
        string instances;
        try { instances = File.ReadAllText(Path.Combine(rootDir, "config", "instances.json")); }
        catch { return; }
        // Port numbers are pulled from the raw JSON text by regex rather than a parser, accepting
        // 4 or 5 digits. For example, `"port": 5556` yields 5556.
        MatchCollection matches = Regex.Matches(instances, "\\\"port\\\"\\s*:\\s*(\\d{4,5})");
        if (matches.Count == 0) { return; }
        bool anyDispatched = false;
        foreach (Match match in matches)
        {
            int port;
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || !IsConfiguredPortOwnedByLiveVm(rootDir, port))
            {
                continue;
            }
            // The adb serial is derived from the port, so 5556 becomes "emulator-5556".
            string serial = "emulator-" + port.ToString(CultureInfo.InvariantCulture);
            bool acknowledged = false;
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(
                    adb, "-s " + serial + " emu kill");
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                using (Process process = new Process())
                {
                    process.StartInfo = start;
                    if (process.Start())
                    {
                        // Preserve the exit code and acknowledgement text across
                        // the timeout path. Only a fresh acknowledgement from
                        // this exact serial counts as dispatched.
                        Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                        Task<string> stderr = process.StandardError.ReadToEndAsync();
                        // Both output streams are read asynchronously before waiting, so a full
                        // pipe cannot stall adb. Past 8000 ms adb is killed and this port counts
                        // as not acknowledged.
                        if (!process.WaitForExit(8000))
                        {
                            try
                            {
                                process.Kill();
                                process.WaitForExit(1000);
                            }
                            catch { }
                        }
                        else
                        {
                            // The parameterless wait, followed by `Result` on both reader tasks,
                            // blocks until the output is fully read before it is inspected.
                            process.WaitForExit();
                            acknowledged = (process.ExitCode == 0)
                                && IsAdbEmuKillAcknowledgement(stdout.Result, stderr.Result);
                        }
                    }
                }
            }
            catch
            {
            }
            // One acknowledged port is enough to mark the whole request as dispatched.
            if (acknowledged)
            {
                anyDispatched = true;
            }
        }
        dispatched = anyDispatched;
    }

    /// <summary>
    /// Looks for a line consisting only of the acknowledgement text, case-insensitive with
    /// surrounding whitespace allowed, in either stream. Joining the streams with a newline lets a
    /// line at the end of stdout still match.
    /// </summary>
    internal static bool IsAdbEmuKillAcknowledgement(
        string standardOutput, string standardError)
    {
        string observed = standardOutput + "\n" + standardError;
        return Regex.IsMatch(
            observed,
            @"(?:^|\n)\s*OK:\s*killing emulator,\s*bye bye\s*(?:\n|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Shutdown sequence for every owned process: request graceful emulator shutdown, then poll up
    /// to 60 × 500 ms (about 30 s) for owned VM processes to exit. If one still remains,
    /// `InvalidOperationException` is thrown before anything is killed. Non-VM processes under the
    /// root are then asked to close their window and killed if still alive.
    /// </summary>
    public static void TerminateOwnedProcesses(string rootDir)
    {
        bool gracefulShutdownDispatched;
        RequestGracefulEmulatorShutdown(rootDir, out gracefulShutdownDispatched);
        string prefix;
        try { prefix = Path.GetFullPath(rootDir).TrimEnd('\\') + '\\'; }
        catch { return; }
        // Each attempt takes a fresh snapshot, and the loop ends as soon as one shows no owned VM.
        for (int attempt = 0; attempt < 60; attempt++)
        {
            bool ownedVmExists = false;
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (IsVmProcessName(process.ProcessName))
                    {
                        string observedExe = process.MainModule == null ? null : process.MainModule.FileName;
                        if (!string.IsNullOrEmpty(observedExe)
                            && Path.GetFullPath(observedExe).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            ownedVmExists = true;
                        }
                    }
                }
                catch { continue; }
                finally { try { process.Dispose(); } catch { } }
            }
            if (!ownedVmExists) { break; }
            Thread.Sleep(500);
        }

        // The VM check is repeated after polling. A VM that outlived the wait blocks all forced
        // termination.
        string earlyVmBlockReason = RawVmKillBlockReason(
            HasOwnedVmProcess(prefix),
            gracefulShutdownDispatched);
        if (earlyVmBlockReason != null)
        {
            throw new InvalidOperationException(earlyVmBlockReason);
        }
        int currentPid = Process.GetCurrentProcess().Id;
        foreach (Process process in Process.GetProcesses())
        {
            bool exeInsideRoot = false;
            bool isVmProcess = false;
            try
            {
                // The current process is never a candidate, even when it runs from inside the
                // root.
                if (process.Id != currentPid)
                {
                    string exe = process.MainModule == null ? null : process.MainModule.FileName;
                    exeInsideRoot = !string.IsNullOrEmpty(exe)
                        && Path.GetFullPath(exe).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                    isVmProcess = exeInsideRoot && IsVmProcessName(process.ProcessName);
                }
            }
            catch { exeInsideRoot = false; isVmProcess = false; }

            if (!exeInsideRoot)
            {
                try { process.Dispose(); } catch { }
                continue;
            }

            // A VM that started after the early check still aborts the loop with the same reason,
            // and this process is disposed before the throw.
            string currentVmBlockReason = RawVmKillBlockReason(
                isVmProcess,
                gracefulShutdownDispatched);
            if (currentVmBlockReason != null)
            {
                try { process.Dispose(); } catch { }
                throw new InvalidOperationException(currentVmBlockReason);
            }

            try
            {
                // Windowed processes get up to 5 s to exit cleanly. `Refresh` then updates the
                // cached state so `HasExited` reflects the outcome before any kill.
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    process.CloseMainWindow();
                    process.WaitForExit(5000);
                }
                // Without `Refresh`, `HasExited` could use stale process information after the
                // close request.
                process.Refresh();
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch { continue; }
            finally { try { process.Dispose(); } catch { } }
        }
    }

    // Strict three-part numeric policy: 3.5.4.0 and 4.1 are invalid. Leading
    // zeros are rejected and each component is capped (9-digit upper bound).
    internal static bool TryParseStrictThreePartSemver(string raw, out int major, out int minor, out int patch)
    {
        major = 0; minor = 0; patch = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        string t = raw.Trim();
        // One leading "v" or "V" is allowed. "v4.10.2" becomes "4.10.2" and parses to (4, 10, 2).
        if (t.StartsWith("v", StringComparison.OrdinalIgnoreCase)) t = t.Substring(1);
        // 0|[1-9]\d{0,8} rejects 4.1.0.7, 4.01.0, 4.1, ------, and >9 digits.
        Match m = Regex.Match(t, @"^(0|[1-9]\d{0,8})\.(0|[1-9]\d{0,8})\.(0|[1-9]\d{0,8})$", RegexOptions.CultureInvariant);
        // Components have at most nine digits, so every match fits in `int` and the parses below
        // cannot overflow.
        if (!m.Success) return false;
        return int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out major)
            && int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out minor)
            && int.TryParse(m.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out patch);
    }

    // Returns <0 when a<b, 0 when equal, >0 when a>b.
    // Sets comparable=false when either side is not strict three-part.
    internal static int CompareStrictThreePartSemver(string a, string b, out bool comparable)
    {
        // Components are compared numerically, not as text. "4.2.0" against "4.10.0" differs at
        // minor, 2 < 10, so the result is negative. If either side fails to parse, the result is 0
        // with `comparable` false.
        int am = 0, an = 0, ap = 0, bm = 0, bn = 0, bp = 0;
        comparable = TryParseStrictThreePartSemver(a, out am, out an, out ap)
                  && TryParseStrictThreePartSemver(b, out bm, out bn, out bp);
        // Callers must check `comparable`, because 0 here does not mean the versions are equal.
        if (!comparable) return 0;
        if (am != bm) return am.CompareTo(bm);
        if (an != bn) return an.CompareTo(bn);
        return ap.CompareTo(bp);
    }

    // Reads the currently installed app version from local evidence only
    // (install/receipt.json or the manifest for active-generation.json).
    // No network. Returns null when absent/unreadable/not-strict.
    internal static string TryReadInstalledProductVersion(string rootDir)
    {
        // The active generation's manifest is tried before the receipt. Any exception in either,
        // such as malformed pointer JSON, ends the whole lookup with null, without trying the
        // receipt.
        if (string.IsNullOrWhiteSpace(rootDir)) return null;
        if (!Directory.Exists(rootDir)) return null;
        try
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // JSON text up to 16 MiB is accepted, above the serializer's default limit.
            serializer.MaxJsonLength = 16777216;

            // Prefer the activated generation manifest package id=app version.
            string pointer = Path.Combine(rootDir, "install", "active-generation.json");
            // The pointer gives a generation id, which locates
            // versions\<id>\generation-manifest.json.
            if (File.Exists(pointer))
            {
                Dictionary<string, object> ptr =
                    serializer.DeserializeObject(File.ReadAllText(pointer, Encoding.UTF8)) as Dictionary<string, object>;
                if (ptr != null && ptr.ContainsKey("generationId"))
                {
                    string genId = Convert.ToString(ptr["generationId"], CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(genId))
                    {
                        string manifestPath = Path.Combine(rootDir, "versions", genId, "generation-manifest.json");
                        if (File.Exists(manifestPath))
                        {
                            Dictionary<string, object> mf =
                                serializer.DeserializeObject(File.ReadAllText(manifestPath, Encoding.UTF8)) as Dictionary<string, object>;
                            object[] pkgs = mf != null && mf.ContainsKey("packages") ? mf["packages"] as object[] : null;
                            if (pkgs != null)
                            {
                                foreach (object item in pkgs)
                                {
                                    Dictionary<string, object> p = item as Dictionary<string, object>;
                                    if (p == null) continue;
                                    string packageId = p.ContainsKey("id") ? Convert.ToString(p["id"], CultureInfo.InvariantCulture) : "";
                                    string kind = p.ContainsKey("kind") ? Convert.ToString(p["kind"], CultureInfo.InvariantCulture) : "";
                                    // A package qualifies when either its id or its kind is "app".
                                    // The first qualifying package with a strict version wins, and
                                    // non-strict ones are skipped.
                                    if (!string.Equals(packageId, "app", StringComparison.OrdinalIgnoreCase)
                                        && !string.Equals(kind, "app", StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }
                                    string ver = p.ContainsKey("version")
                                        ? Convert.ToString(p["version"], CultureInfo.InvariantCulture) : "";
                                    int major, minor, patch;
                                    if (TryParseStrictThreePartSemver(ver, out major, out minor, out patch))
                                    {
                                        return ver.Trim();
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Fall back to the install receipt record.
            string receipt = Path.Combine(rootDir, "install", "receipt.json");
            // The receipt is used only when the manifest path produced no strict version.
            if (File.Exists(receipt))
            {
                Dictionary<string, object> rcp =
                    serializer.DeserializeObject(File.ReadAllText(receipt, Encoding.UTF8)) as Dictionary<string, object>;
                if (rcp != null && rcp.ContainsKey("productVersion"))
                {
                    string ver = Convert.ToString(rcp["productVersion"], CultureInfo.InvariantCulture);
                    int major, minor, patch;
                    if (TryParseStrictThreePartSemver(ver, out major, out minor, out patch))
                    {
                        return ver.Trim();
                    }
                }
            }
        }
        catch { }
        // Null covers a missing directory, absent files, non-strict versions and any read or parse
        // failure.
        return null;
    }

    // Downgrade policy: when target app version is strict and an installed app
    // version is readable and strictly higher, return a block reason; else null.
    // Escape hatch: allowDowngrade=true skips the block (explicit intent).
    internal static string CheckDowngradeGuard(string rootDir, string targetVersion, bool allowDowngrade)
    {
        // `allowDowngrade` bypasses the check entirely, before any file is read.
        if (allowDowngrade) return null;
        string installed = TryReadInstalledProductVersion(rootDir);
        if (string.IsNullOrEmpty(installed)) return null;
        bool comparable;
        // Target against installed: with target 4.1.0 and installed 4.2.0, cmp is negative and the
        // block message is returned. A non-strict target is incomparable and passes.
        int cmp = CompareStrictThreePartSemver(targetVersion, installed, out comparable);
        if (comparable && cmp < 0)
        {
            return "INSTALLER_DOWNGRADE_BLOCKED：本机已安装更新版本（v" + installed
                + "），为保护已有设备与游戏数据，已阻止覆盖安装旧版本（v" + targetVersion
                + "）。如需回退请先卸载，或使用 --allow-downgrade=true。";
        }
        return null;
    }

    /// <summary>
    /// A root counts as orphaned when it has no install receipt but has at least one program
    /// directory other than "install". A missing root, or any I/O failure, returns false.
    /// </summary>
    public static bool HasOrphanRoot(string rootDir)
    {
        try
        {
            if (!Directory.Exists(rootDir)) { return false; }
            // A receipt alone proves the layout is known, whatever other folders exist.
            if (File.Exists(Path.Combine(rootDir, "install", "receipt.json"))) { return false; }
            foreach (string dir in ProgramDirs)
            {
                // The "install" folder is skipped because it can exist without a receipt.
                if (dir == "install") { continue; }
                if (Directory.Exists(Path.Combine(rootDir, dir))) { return true; }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Returns null when nothing still uses the root, otherwise a reason code. A download workspace
    /// consumer takes priority over the retirement-mode process inventory.
    /// </summary>
    internal static string ProbeRetirementConsumers(string root)
    {
        string retirementParent = PreparedPayloadWorkspace.FindPayloadIsolationParent(root);
        if (PreparedPayloadWorkspace.HasRetirementConsumer(root, retirementParent))
        {
            return "DOWNLOAD_WORKSPACE";
        }
        // Retirement mode turns any unidentifiable emulator-related process into a non-null
        // reason, so uncertainty blocks retirement.
        return FindOwnedProcess(root, false, true);
    }

    /// <summary>
    /// Runs after an install attempt: retention cleanup, then version retirement guarded by the
    /// consumer probe, then settling the prepared workspace. Retirement exceptions are logged as a
    /// hold and not rethrown, so the workspace step still runs.
    /// </summary>
    internal static void FinishGenerationRetention(string root, string attempt, Action<string> log,
        PreparedPayloadWorkspace preparedWorkspace = null)
    {
        GenerationMaterialRetention.CleanAndLog(root, attempt, log);
        try
        {
            // The probe is passed as a delegate, so consumers are checked when retirement asks
            // rather than once up front.
            log("VERSION_RETIREMENT " + GenerationRetirement.Run(root,
                () => ProbeRetirementConsumers(root), null));
        }
        catch (Exception ex)
        {
            log("VERSION_RETIREMENT_HOLD " + ex.GetType().Name + ": " + ex.Message);
        }
        if (preparedWorkspace != null)
        {
            preparedWorkspace.RetireSettledDirectory(root, attempt, log);
        }
    }

    /// <summary>
    /// True only when the root exists and its observed authority code starts with one of the two
    /// recovery prefixes. Inspection failures return false.
    /// </summary>
    internal static bool RequiresInstallRecovery(string rootDir)
    {
        if (!Directory.Exists(rootDir)) { return false; }
        try
        {
            string code = GenerationAuthority.InspectForObservation(rootDir).Code ?? "";
            return code.StartsWith("RECOVERY_REQUIRED:", StringComparison.Ordinal)
                || code.StartsWith("RECOVERY_RETRY_REQUIRED:", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs `newPayloadInstall` at most once, after up to three gates: pending transaction
    /// recovery, keep-data rollback parking, and retention material recovery. Every blocking
    /// condition throws instead of installing. A parked keep-data rollback returns straight after
    /// the install and skips material retention.
    /// </summary>
    internal static void RunWithTerminalMaterialRecovery(string rootDir, Action<string> log,
        Action newPayloadInstall, Func<string> liveProcessProbe,
        Action<string> setStage = null)
    {
        // Recovery revalidates the target with zero required space, so disk-space shortage never
        // blocks recovery itself.
        if (RequiresInstallRecovery(rootDir))
        {
            if (setStage != null) { setStage("正在恢复上次未完成的安装"); }
            string targetRejection = ValidateInstallTarget(rootDir, 0);
            if (targetRejection != null)
            {
                throw new InvalidDataException("RETENTION_TARGET_REJECTED:" + targetRejection);
            }
            // Recovery refuses to run without a live-process probe, because it must be able to
            // prove the root is idle.
            if (liveProcessProbe == null)
            {
                throw new InvalidDataException("RETENTION_PROCESS_GUARD_MISSING");
            }
            string recoveryReason = RecoverPendingInstallStateWithSystemIntegration(
                rootDir, log, SystemIntegration.ApplyGenerationStep, liveProcessProbe);
            if (recoveryReason != null)
            {
                throw new InvalidDataException("RETENTION_GENERATION_RECOVERY_BLOCKED:" + recoveryReason);
            }
        }
        // The keep-data branch applies when a parked rollback or its ledger exists.
        if (Directory.Exists(rootDir)
            && (KeepDataInstallation.Exists(rootDir)
                || KeepDataInstallation.HasLedger(rootDir)))
        {
            GenerationAuthorityDecision rollbackAuthority = null;
            bool rollbackParked;
            // Reading the bound ledger, checking authority and parking happen under the root
            // mutex, so no concurrent installer can change the pointer in between.
            using (GenerationRootMutex.Acquire(rootDir))
            {
                GenerationStagedText staged;
                // Parking only happens when no parked rollback exists yet but the ledger has a
                // bound active pointer. It also needs no live process and rollback authority whose
                // pointer identity equals the staged identity.
                if (!KeepDataInstallation.Exists(rootDir)
                    && KeepDataInstallation.TryReadBoundActive(rootDir, out staged))
                {
                    // A missing probe is treated like a running process, so readmission cannot
                    // proceed without proof that the root is idle.
                    if (liveProcessProbe == null || liveProcessProbe() != null)
                    {
                        throw new InvalidOperationException(
                            "KEEP_DATA_READMISSION_RUNNING_PROCESS");
                    }
                    rollbackAuthority = GenerationAuthority.InspectMaterialRetentionTarget(
                        rootDir, staged.Payload, true);
                    // A refused authority, or a pointer identity that differs from the staged one,
                    // means the rollback cannot be proven and nothing is parked.
                    if (!rollbackAuthority.Allowed
                        || rollbackAuthority.PointerIdentity != staged.Identity)
                    {
                        throw new InvalidDataException(
                            "KEEP_DATA_ROLLBACK_UNPROVEN:" + rollbackAuthority.Code);
                    }
                    KeepDataInstallation.ParkBoundRollback(rootDir, rollbackAuthority);
                }
                // The parked state is re-read after the possible park, so an existing parked
                // rollback and a fresh one are handled the same way.
                rollbackParked = KeepDataInstallation.Exists(rootDir);
                if (rollbackParked)
                {
                    KeepDataInstallation.ValidateParked(rootDir, null, false);
                }
            }
            // `newPayloadInstall` runs outside the mutex, after validation has released it.
            if (rollbackParked)
            {
                newPayloadInstall();
                return;
            }
        }
        // An empty state list means no retention material is pending, and the install proceeds
        // directly.
        List<Dictionary<string, object>> state =
            GenerationMaterialRetention.InspectRecoveryWithDiagnostic(rootDir, log, setStage);
        // 恢复失败为拦截性错误：RETENTION 前的目标准入、拥有者证明或恢复本身
        // 失败时，直接抛出，禁止继续新安装。
        if (state.Count != 0)
        {
            if (setStage != null) { setStage("正在回收上次安装的暂存材料"); }
            // Retention recovery repeats the target admission with zero required space before
            // touching any material.
            string targetRejection = ValidateInstallTarget(rootDir, 0);
            if (targetRejection != null)
            {
                throw new InvalidDataException(
                    "RETENTION_TARGET_REJECTED:" + targetRejection);
            }
            // Recovery without authority judges the root by its terminal history; otherwise the
            // receipt-based orphan test applies. Either way, an unknown root blocks recovery.
            bool stateless = GenerationMaterialRetention.IsAbsentAuthorityRecovery(state);
            bool unknownRoot = stateless
                ? !GenerationPath.TerminalHistoryHasNoOrphanProgramPayload(rootDir)
                : HasOrphanRoot(rootDir);
            if (unknownRoot)
            {
                throw new InvalidDataException(
                    "RETENTION_PREFLIGHT_REJECTED:" + LegacyLayoutAdoptionRequired);
            }
            // The live-process probe is passed on so recovery itself can refuse while owned
            // processes run.
            GenerationMaterialRetention.RecoverBeforePayload(
                rootDir, state, log, liveProcessProbe);
        }
        // Reached after successful recovery, or when nothing needed recovering.
        newPayloadInstall();
    }

    /// <summary>
    /// Returned wherever an unrecognised live layout has to be adopted before the installer may
    /// modify it.
    /// </summary>
    internal const string LegacyLayoutAdoptionRequired
        = "TXN_LEGACY_LAYOUT_ADOPTION_REQUIRED：检测到旧版 live 布局；第 2 期收编完成前不会改写或清理它。";

    /// <summary>
    /// Returns null when the root may receive a new install, otherwise a block code.
    /// Recovery-required states return null because admission recovers them separately. A ready
    /// generation, or a root with no active generation, is blocked only by orphan evidence. Legacy
    /// layouts and corrupt codes always block.
    /// </summary>
    internal static string InstallPreflightBlockReason(string rootDir)
    {
        if (!Directory.Exists(rootDir)) { return null; }
        GenerationAuthorityDecision authority;
        string code;
        try
        {
            // A parked keep-data rollback short-circuits the authority decision when no recovery
            // is pending. Validation failures throw into the catch and become a preflight-failed
            // code.
            if (KeepDataInstallation.Exists(rootDir)
                && !RequiresInstallRecovery(rootDir))
            {
                KeepDataInstallation.ValidateParked(rootDir, null, true);
                return null;
            }
            authority = GenerationAuthority.InspectForInstallPreflight(rootDir);
        }
        catch (Exception ex)
        {
            return "TXN_ACTIVE_AUTHORITY_PREFLIGHT_FAILED:"
                + ex.GetType().Name;
        }
        // A null code is treated as empty, which falls through to the orphan check at the end.
        code = authority.Code ?? "";
        if (code.StartsWith("RECOVERY_REQUIRED:", StringComparison.Ordinal)
            || code.StartsWith("RECOVERY_RETRY_REQUIRED:", StringComparison.Ordinal))
        {
            return null;
        }
        // A ready generation with leftover program folders but no receipt still needs legacy
        // adoption.
        if (authority.Allowed && code == "ACTIVE_GENERATION_READY")
        {
            if (!HasOrphanRoot(rootDir)) { return null; }
            return LegacyLayoutAdoptionRequired;
        }
        // With no active generation, the transaction namespace decides: retryable means recovery
        // is required, corrupt blocks, and existing terminal history passes only without orphan
        // payload.
        if (code == "NO_ACTIVE_GENERATION")
        {
            try
            {
                GenerationTransactionNamespaceInspection transaction
                    = GenerationJournal.InspectTransactionNamespace(rootDir);
                // A retryable transaction is reported as a recovery code, so admission can drive
                // recovery instead of failing outright.
                if (transaction.Retryable)
                {
                    return "RECOVERY_RETRY_REQUIRED:" + transaction.Code;
                }
                if (transaction.Corrupt)
                {
                    return "CORRUPT_BLOCKED:TRANSACTIONS_AUTHORITY:"
                        + transaction.Code;
                }
                if (transaction.Exists)
                {
                    // Terminal authority is historical accountability, not a
                    // blanket layout exemption. Any strict, non-current exact
                    // program payload remains orphan evidence.
                    return GenerationPath.TerminalHistoryHasNoOrphanProgramPayload(rootDir)
                        ? null
                        : LegacyLayoutAdoptionRequired;
                }
            }
            catch (Exception ex)
            {
                return "TXN_ACTIVE_AUTHORITY_PREFLIGHT_FAILED:" + ex.GetType().Name;
            }
            // With no transaction namespace at all, only the receipt-based orphan test remains.
            if (!HasOrphanRoot(rootDir)) { return null; }
            return LegacyLayoutAdoptionRequired;
        }
        // Either the legacy flag or the legacy code blocks, whatever else the authority says.
        if (authority.LegacyLayout || code == "LEGACY_LAYOUT")
        {
            return LegacyLayoutAdoptionRequired;
        }
        // Corrupt codes are passed through unchanged so the caller sees the exact authority code.
        if (code.StartsWith("CORRUPT_BLOCKED:", StringComparison.Ordinal))
        {
            return code;
        }
        // Any other authority code is judged by the orphan test alone.
        if (!HasOrphanRoot(rootDir)) { return null; }
        return LegacyLayoutAdoptionRequired;
    }

    /// <summary>
    /// Convenience overload that uses the standard system-integration step handler.
    /// </summary>
    internal static string PrepareInstallAdmission(string rootDir, Action<string> log)
    {
        return PrepareInstallAdmissionWithSystemIntegration(
            rootDir, log, SystemIntegration.ApplyGenerationStep);
    }

    /// <summary>
    /// Same default handler as `PrepareInstallAdmission`, without a live-process probe.
    /// </summary>
    internal static string RecoverPendingInstallState(string rootDir, Action<string> log)
    {
        return RecoverPendingInstallStateWithSystemIntegration(
            rootDir, log, SystemIntegration.ApplyGenerationStep);
    }

    /// <summary>
    /// Returns null when no recovery is required or when recovery succeeds. Otherwise it returns
    /// the recovery's own code, or an admission-failure code naming the exception type when
    /// recovery throws.
    /// </summary>
    internal static string RecoverPendingInstallStateWithSystemIntegration(
        string rootDir, Action<string> log,
        Action<string, GenerationSystemIntegrationPlan, string> systemIntegrationHandler,
        Func<string> liveProcessProbe = null)
    {
        // Checking first avoids running recovery on roots whose observed code carries no recovery
        // prefix.
        if (!RequiresInstallRecovery(rootDir)) { return null; }
        GenerationRecoveryResult recovery;
        try
        {
            recovery = GenerationRecovery.RecoverAllWithSystemIntegration(
                rootDir, null, log, systemIntegrationHandler, liveProcessProbe);
        }
        catch (Exception ex)
        {
            return "TXN_ADMISSION_RECOVERY_FAILED:" + ex.GetType().Name;
        }
        if (!recovery.Success) { return recovery.Code; }
        return null;
    }

    /// <summary>
    /// Recovers pending transactions found at admission time, then hands the final decision to
    /// `InstallPreflightBlockReason`, which re-inspects the root after recovery. A missing root is
    /// admitted with null.
    /// </summary>
    internal static string PrepareInstallAdmissionWithSystemIntegration(
        string rootDir, Action<string> log,
        Action<string, GenerationSystemIntegrationPlan, string> systemIntegrationHandler)
    {
        if (!Directory.Exists(rootDir)) { return null; }
        GenerationAuthorityDecision authority;
        string code;
        try
        {
            // Unlike preflight, this validation of a parked rollback passes false as its last
            // argument.
            if (KeepDataInstallation.Exists(rootDir)
                && !RequiresInstallRecovery(rootDir))
            {
                KeepDataInstallation.ValidateParked(rootDir, null, false);
                return null;
            }
            // This inspection uses the same arguments as the adb lookup, not the install-preflight
            // variant.
            authority = GenerationAuthority.Inspect(rootDir, null, false, true);
        }
        catch (Exception ex)
        {
            return "TXN_ACTIVE_AUTHORITY_PREFLIGHT_FAILED:" + ex.GetType().Name;
        }
        code = authority.Code ?? "";
        // Recovery here runs without a live-process probe. Recovery failure is returned before the
        // final preflight is consulted.
        if (code.StartsWith("RECOVERY_REQUIRED:", StringComparison.Ordinal)
            || code.StartsWith("RECOVERY_RETRY_REQUIRED:", StringComparison.Ordinal))
        {
            GenerationRecoveryResult recovery;
            try
            {
                recovery = GenerationRecovery.RecoverAllWithSystemIntegration(
                    rootDir, null, log, systemIntegrationHandler, null);
            }
            catch (Exception ex)
            {
                return "TXN_ADMISSION_RECOVERY_FAILED:" + ex.GetType().Name;
            }
            if (!recovery.Success) { return recovery.Code; }
        }
        // Successful recovery still goes through the full preflight, so leftover orphan or legacy
        // evidence can block.
        return InstallPreflightBlockReason(rootDir);
    }

    /// <summary>
    /// Clears the read-only flag on every file below `dir`, recursively. Failures on single files
    /// or on the listing are ignored. Directory attributes are left as they are.
    /// </summary>
    public static void ClearReadOnlyRecursive(string dir)
    {
        try
        {
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    FileAttributes attrs = File.GetAttributes(file);
                    if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Deletes each program directory under the root. The first failure triggers one retry after
    /// clearing read-only flags, and a second failure propagates to the caller.
    /// </summary>
    public static void CleanProgramDirs(string rootDir)
    {
        foreach (string dir in ProgramDirs)
        {
            string path = Path.Combine(rootDir, dir);
            if (!Directory.Exists(path)) { continue; }
            // Read-only files are a common cause of failed recursive deletes, so the retry clears
            // that flag first.
            try { Directory.Delete(path, true); }
            catch { ClearReadOnlyRecursive(path); Directory.Delete(path, true); }
        }
    }

    /// <summary>
    /// `CreateDirectory` leaves existing folders unchanged, so calling this on a populated root
    /// only adds missing skeleton folders.
    /// </summary>
    public static void CreateSkeleton(string rootDir)
    {
        foreach (string dir in SkeletonDirs)
        {
            Directory.CreateDirectory(Path.Combine(rootDir, dir));
        }
    }

    /// <summary>
    /// Writes install\receipt.json describing the product, the installer version and each package's
    /// id, kind, version and hash. `TryReadInstalledProductVersion` and `HasOrphanRoot` read it
    /// back, and a null manifest or package list still produces a receipt.
    /// </summary>
    public static void WriteReceipt(string rootDir, InstallerManifest manifest,
                                    List<PackageInfo> packages)
    {
        Directory.CreateDirectory(Path.Combine(rootDir, "install"));
        Dictionary<string, object> d = new Dictionary<string, object>();
        d["schemaVersion"] = 1;
        d["recordKind"] = "v2_install_receipt";
        // A missing or blank product name falls back to a fixed default name.
        d["productName"] = manifest == null || string.IsNullOrWhiteSpace(manifest.productName)
            ? "99模拟器" : manifest.productName;
        d["productVersion"] = manifest == null ? "" : manifest.version;
        d["channel"] = manifest == null || manifest.channel == null ? "" : manifest.channel;
        d["installerVersion"] = InstallerVersion;
        // The timestamp uses the round-trip "o" format in UTC, so it parses back exactly
        // regardless of culture.
        d["installedAtUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        d["layout"] = "single-root-v1";

        List<Dictionary<string, object>> pkgList = new List<Dictionary<string, object>>();
        if (packages != null)
        {
            foreach (PackageInfo p in packages)
            {
                Dictionary<string, object> entry = new Dictionary<string, object>();
                entry["id"] = p.id;
                entry["kind"] = p.kind;
                entry["version"] = p.version;
                entry["sha256"] = p.sha256;
                pkgList.Add(entry);
            }
        }
        d["packages"] = pkgList;

        string json = new JavaScriptSerializer().Serialize(d);
        string path = Path.Combine(rootDir, "install", "receipt.json");
        // The JSON goes to a .tmp sibling first, so a failed write leaves any existing receipt
        // intact.
        string temp = path + ".tmp";
        File.WriteAllText(temp, json, new UTF8Encoding(false));
        // `File.Move` fails when the destination exists, so the old receipt is deleted immediately
        // before the move.
        if (File.Exists(path)) { File.Delete(path); }
        File.Move(temp, path);
    }

    /// <summary>
    /// Returns an error when unpackTo is not a valid relative path under the
    /// generation root or targets the <c>vms</c>/<c>config</c> data roots;
    /// null when it is empty or acceptable.
    /// </summary>
    public static string ValidateUnpackTo(string unpackTo)
    {
        if (string.IsNullOrWhiteSpace(unpackTo)) { return null; }
        string relative;
        try
        {
            relative = GenerationPath.Relative(unpackTo);
        }
        catch (InvalidDataException ex)
        {
            return ex.Message;
        }
        // Only the first path segment is compared, case-insensitively. "VMS\images" becomes "vms"
        // and is rejected, while "runtime\vms" passes.
        string normalized = relative.Split('\\')[0].ToLowerInvariant();
        if (normalized == "vms" || normalized == "config")
        {
            return "UNPACK_TO_DATA_ROOT_FORBIDDEN:" + normalized;
        }
        return null;
    }
    /// <summary>
    /// Collects every error for the schema, installer-version, URL and hash checks. Package-id
    /// problems, unpack-path problems and duplicate ids return right away with what was gathered so
    /// far. The package-set plan check runs only when no error has been found.
    /// </summary>
    public static List<string> ValidateManifest(InstallerManifest manifest)
    {
        List<string> errors = new List<string>();
        if (manifest == null) { errors.Add("manifest_null"); return errors; }
        // Only schema versions 1, 2 and 3 are recognised.
        if (manifest.schemaVersion != 1 && manifest.schemaVersion != 2 && manifest.schemaVersion != 3)
        {
            errors.Add("schemaVersion_unsupported:" + manifest.schemaVersion);
        }
        // A non-zero component-references version is accepted only as 1, and only with schema 3.
        if (manifest.componentReferencesVersion != 0)
        {
            if (manifest.schemaVersion != 3 || manifest.componentReferencesVersion != 1)
            {
                errors.Add("componentReferencesVersion_unsupported:"
                    + manifest.componentReferencesVersion);
            }
        }
        Version minInstaller = null;
        // Schema 3 requires a minimum installer version. For schemas 1 and 2 it is optional, and
        // an unparseable value there is ignored.
        if (manifest.schemaVersion == 3 && string.IsNullOrWhiteSpace(manifest.minInstallerVersion))
        {
            // schema3 / installer>=0.1.0.1 mandated numeric minInstallerVersion.
            errors.Add("minInstallerVersion_required:schema3");
        }
        if (!string.IsNullOrWhiteSpace(manifest.minInstallerVersion))
        {
            if (!Version.TryParse(manifest.minInstallerVersion, out minInstaller))
            {
                if (manifest.schemaVersion == 3)
                {
                    errors.Add("minInstallerVersion_invalid:" + manifest.minInstallerVersion);
                }
            }
            else
            {
                Version current;
                // Comparison uses the raw evidence string. An informational version that does not
                // parse as `System.Version` cannot be compared, which is an error only for schema
                // 3.
                if (!Version.TryParse(InstallerVersionEvidence, out current))
                {
                    if (manifest.schemaVersion == 3)
                    {
                        errors.Add("installer_version_unavailable:schema3");
                    }
                }
                else if (current < minInstaller)
                {
                    errors.Add("installer_too_old:need>=" + manifest.minInstallerVersion);
                }
                // Schema 3 manifests may not declare a minimum below the fixed floor shown in the
                // error text.
                Version schema3Floor;
                if (manifest.schemaVersion == 3 && Version.TryParse("0.1.0.1", out schema3Floor))
                {
                    if (minInstaller < schema3Floor)
                    {
                        errors.Add("minInstallerVersion_below_schema3_floor:need>=0.1.0.1");
                    }
                }
            }
        }
        // Ids are grouped by canonical form, case-insensitively, so two ids that collide on NTFS,
        // such as "App" and "app", are caught before per-package checks.
        List<PackageInfo> packages = manifest.GetPackages();
        Dictionary<string, int> caseSeen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (PackageInfo p in packages)
        {
            string idForFold = GenerationPackageSet.CanonicalId(p == null ? null : p.id);
            int seenCount;
            caseSeen.TryGetValue(idForFold, out seenCount);
            caseSeen[idForFold] = seenCount + 1;
        }
        // Empty canonical ids are skipped here and reported as missing in the next loop.
        foreach (KeyValuePair<string, int> kv in caseSeen)
        {
            if (kv.Key.Length == 0) { continue; }
            if (kv.Value > 1)
            {
                errors.Add("package_id_collision_ntfs:" + kv.Key);
                return errors;
            }
        }
        // Each id must be non-empty and must already be in canonical form exactly. For example, if
        // canonicalising changes the raw id, it is reported as non-canonical under the canonical
        // spelling.
        for (int pi = 0; pi < packages.Count; pi++)
        {
            PackageInfo p = packages[pi];
            string raw = p == null ? "" : (p.id ?? "");
            string canonical = GenerationPackageSet.CanonicalId(raw);
            if (canonical.Length == 0)
            {
                errors.Add("package_id_missing:" + pi);
                return errors;
            }
            if (!string.Equals(raw, canonical, StringComparison.Ordinal))
            {
                errors.Add("package_id_noncanonical:" + canonical);
                return errors;
            }
            try { GenerationPackageSet.RequireCanonicalId(raw); }
            catch (InvalidDataException ex) { errors.Add(ex.Message); return errors; }
        }
        // The URL and hash checks accumulate errors. The hash must be exactly 64 hex characters
        // after trimming.
        foreach (PackageInfo p in packages)
        {
            string label = string.IsNullOrWhiteSpace(p.id) ? "(no-id)" : p.id;
            if (string.IsNullOrWhiteSpace(p.url))
            {
                errors.Add("package_url_missing:" + label);
            }
            // Hex digits of either case pass, and surrounding whitespace is ignored for this
            // check.
            if (string.IsNullOrWhiteSpace(p.sha256)
                || !Regex.IsMatch(p.sha256.Trim(), "^[0-9a-fA-F]{64}$"))
            {
                errors.Add("package_sha256_invalid:" + label);
            }
            string unpackError = ValidateUnpackTo(p.unpackTo);
            if (unpackError != null)
            {
                errors.Add("package_unpack_invalid:" + label + ":" + unpackError);
                return errors;
            }
        }
        // A path budget is only allowed in schema 3 manifests, and schema 3 budgets are checked by
        // `PayloadPathBudget`.
        if ((manifest.schemaVersion == 1 || manifest.schemaVersion == 2)
            && manifest.pathBudget != null)
        {
            errors.Add("pathBudget_forbidden:schema" + manifest.schemaVersion);
        }
        if (manifest.schemaVersion == 3)
        {
            PayloadPathBudget.ValidateSchema3(manifest, errors);
        }
        // Generation plans are built only from a manifest that passed every earlier check, and
        // plan-level failures arrive as `InvalidDataException` messages.
        if (errors.Count == 0)
        {
            try
            {
                GenerationPackageSet.RequireValid(
                    InstallerExecution.BuildGenerationPlans(packages));
            }
            catch (InvalidDataException ex)
            {
                errors.Add(ex.Message);
            }
        }
        return errors;
    }
}
