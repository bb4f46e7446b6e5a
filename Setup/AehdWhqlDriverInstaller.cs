/*
 * Installs a kernel driver from a staged folder of three files (.Sys, .cat, .Inf) and removes it
 * only if this code created it. Install either downloads and extracts a zip or uses a local
 * folder. It checks each file against a fixed SHA-256 and its Authenticode signer, then relaunches
 * its own executable elevated and waits for it to exit. ApplyElevated clears conflicting services,
 * runs the INF, starts the "aehd" service and confirms that the "AEHD" DOS device exists. When the
 * service did not exist beforehand, it writes an HKLM ownership marker, and UninstallOwnedElevated
 * and TryCleanupOwnedOnUninstall act only while that marker is present.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

internal static class AehdWhqlDriverInstaller
{
    internal const string DefaultDriverOssUrl = "https://downloads.example/Windows/drivers/aehd-2.2-whql.zip";
    /// <summary>
    /// Pinned lowercase hex digests from Sha256File; every comparison ignores case, so uppercase
    /// input would also match.
    /// </summary>
    internal const string ExpectedArchiveSha256 = "b8be9911c985544bc353ad6d6d7d519787e24a6bec0cb4828eff3e2b6dd40264";
    internal const string ExpectedSysSha256 = "03e0f9fa171608f25c05c7df9bc8ab717b02f037630efa10ff53113f88afe468";
    internal const string ExpectedCatSha256 = "a5ca8f88fab638c56373686471a096aa431d6842bef66b5baff5e5afd30a658c";
    internal const string ExpectedInfSha256 = "7d0162ace31044dfd0a0a9866564f831cf8e041d9f6d7f0379cfc5cfd3c9c570";
    /// <summary>
    /// Key under HKEY_LOCAL_MACHINE holding the ownership marker plus the installed version and
    /// .Sys hash; it is always opened through the 64-bit registry view.
    /// </summary>
    internal const string OwnershipRegSubKey = "SOFTWARE\\ralvaLin";
    internal const string OwnershipRegValue = "AehdOwnedBy99";
    internal const string DriverVersion = "2.2.0.0";

    /// <summary>
    /// Win32 access masks and service states passed to or compared with the service control manager
    /// imports below.
    /// </summary>
    private const uint ScManagerAllAccess = 0xF003F;
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceAllAccess = 0xF01FF;
    private const uint ServiceQueryStatus = 0x0004;
    private const uint ServiceStart = 0x0010;
    private const uint ServiceControlStop = 0x0001;
    private const uint ServiceRunning = 0x00000004;
    private const uint ServiceStopped = 0x00000001;
    /// <summary>
    /// Compared with GetLastWin32Error after StartServiceW and with Win32Exception.NativeErrorCode
    /// after an elevated launch.
    /// </summary>
    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// Returns nothing, so a failed INF install is not seen here; ApplyElevated notices it later
    /// when the "aehd" service cannot be opened or started.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern void InstallHinfSectionW(IntPtr hwnd, IntPtr hinst, string cmdLine, int nCmdShow);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern IntPtr OpenSCManagerW(string machine, string database, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern IntPtr OpenServiceW(IntPtr manager, string name, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool StartServiceW(IntPtr service, uint numArgs, IntPtr args);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(IntPtr service, uint control, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Returns the number of characters written, or 0 when the device name is not defined;
    /// IsDeviceReady relies on that zero.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint QueryDosDeviceW(string device, StringBuilder target, uint capacity);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WinTrustData data);

    /// <summary>
    /// Seven DWORDs in default sequential layout, matching the Win32 SERVICE_STATUS buffer filled
    /// by ControlService and QueryServiceStatus.
    /// </summary>
    private struct ServiceStatus
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    /// <summary>
    /// Field order and sizes must match the native WINTRUST_DATA, and cbStruct must be set to the
    /// marshalled size, or WinVerifyTrust rejects the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters, two per byte of
    /// the 32-byte digest.
    /// </summary>
    private static string Sha256File(string path)
    {
        using (var sha = SHA256.Create())
        {
            using (var s = File.OpenRead(path))
            {
                var hash = sha.ComputeHash(s);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// A file passes only if two checks both succeed: its signing certificate subject contains the
    /// given text (case-insensitive), and WinVerifyTrust returns 0. An unsigned file makes
    /// CreateFromSignedFile throw, which surfaces as SIGNATURE_CHECK_EX.
    /// </summary>
    private static bool VerifyAuthenticodeSigner(string filePath, string requiredSubjectSubstr, out string error)
    {
        error = "";
        try
        {
            var cert = X509Certificate.CreateFromSignedFile(filePath);
            if (cert == null || string.IsNullOrEmpty(cert.Subject) ||
                cert.Subject.IndexOf(requiredSubjectSubstr, StringComparison.OrdinalIgnoreCase) < 0)
            {
                error = "SIGNER_SUBJECT_MISMATCH:" + Path.GetFileName(filePath);
                return false;
            }

            Guid policyActionGuid = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            WinTrustFileInfo fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                pcwszFilePath = filePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            // The native structure needs a pointer to the file info, so the info is copied into
            // unmanaged memory, which the finally block releases.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                // dwUnionChoice 1 selects the pFile member; dwStateAction 1 runs the verification
                // and keeps state data that must be released afterwards.
                WinTrustData trustData = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = 2u,
                    fdwRevocationChecks = 0u,
                    dwUnionChoice = 1u,
                    pFile = pFile,
                    dwStateAction = 1u,
                    dwProvFlags = 0x00000100u
                };

                int result = WinVerifyTrust(IntPtr.Zero, ref policyActionGuid, ref trustData);
                // Re-calling with state action 2 releases the state from the first call; its
                // result is ignored and only the first result decides.
                trustData.dwStateAction = 2u;
                WinVerifyTrust(IntPtr.Zero, ref policyActionGuid, ref trustData);

                if (result != 0)
                {
                    error = "WINVERIFYTRUST_FAILED:" + Path.GetFileName(filePath) + ":0x" + result.ToString("X8", CultureInfo.InvariantCulture);
                    return false;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pFile);
            }
            return true;
        }
        catch (Exception ex)
        {
            error = "SIGNATURE_CHECK_EX:" + ex.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the folder holds aehd.Sys, aehd.cat and aehd.Inf, all three hashes
    /// match, and both signer checks pass. Checks run in that order and stop at the first failure,
    /// whose code lands in error. infPath is set as soon as the folder exists, even if validation
    /// later fails.
    /// </summary>
    internal static bool ValidateStagedDriverDirectory(string dir, out string infPath, out string error)
    {
        infPath = "";
        error = "";
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            error = "AEHD_STAGE_DIR_MISSING";
            return false;
        }
        string sys = Path.Combine(dir, "aehd.Sys");
        string cat = Path.Combine(dir, "aehd.cat");
        infPath = Path.Combine(dir, "aehd.Inf");
        if (!File.Exists(sys) || !File.Exists(cat) || !File.Exists(infPath))
        {
            error = "AEHD_DRIVER_FILES_MISSING";
            return false;
        }
        if (!string.Equals(Sha256File(sys), ExpectedSysSha256, StringComparison.OrdinalIgnoreCase))
        {
            error = "AEHD_SYS_SHA256_MISMATCH";
            return false;
        }
        if (!string.Equals(Sha256File(cat), ExpectedCatSha256, StringComparison.OrdinalIgnoreCase))
        {
            error = "AEHD_CAT_SHA256_MISMATCH";
            return false;
        }
        if (!string.Equals(Sha256File(infPath), ExpectedInfSha256, StringComparison.OrdinalIgnoreCase))
        {
            error = "AEHD_INF_SHA256_MISMATCH";
            return false;
        }
        // The signer helper writes its own error code through the shared out parameter, so no
        // extra assignment is needed here.
        if (!VerifyAuthenticodeSigner(sys, "Google LLC", out error))
        {
            return false;
        }
        if (!VerifyAuthenticodeSigner(cat, "Microsoft Windows Hardware Compatibility Publisher", out error))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Needs only connect and query rights. It returns false both when the service is absent and
    /// when the service manager cannot be opened, so callers cannot tell these cases apart.
    /// </summary>
    private static bool ServiceExists(string name)
    {
        IntPtr scm = OpenSCManagerW(null, null, ScManagerConnect);
        if (scm == IntPtr.Zero)
        {
            return false;
        }
        try
        {
            IntPtr svc = OpenServiceW(scm, name, ServiceQueryStatus);
            if (svc == IntPtr.Zero)
            {
                return false;
            }
            CloseServiceHandle(svc);
            return true;
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// Treats the driver as ready exactly when the "AEHD" DOS device name resolves; the target text
    /// in the buffer is not used.
    /// </summary>
    internal static bool IsDeviceReady()
    {
        var buf = new StringBuilder(1024);
        return QueryDosDeviceW("AEHD", buf, (uint)buf.Capacity) != 0;
    }

    /// <summary>
    /// Any failure, including a missing key or a value that is not a DWORD, counts as not owned. A
    /// REG_DWORD comes back as an int, so only a stored 1 returns true.
    /// </summary>
    internal static bool IsOwnedByralvaLin()
    {
        try
        {
            using (var root = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var k = root.OpenSubKey(OwnershipRegSubKey, false))
            {
                if (k == null)
                {
                    return false;
                }
                object v = k.GetValue(OwnershipRegValue);
                return v is int && (int)v == 1;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Registry errors are swallowed, so a successful install can leave no marker; later uninstall
    /// paths would then treat the driver as not owned and leave it alone.
    /// </summary>
    private static void WriteOwnershipMarker()
    {
        try
        {
            using (var root = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var k = root.CreateSubKey(OwnershipRegSubKey))
            {
                if (k != null)
                {
                    k.SetValue(OwnershipRegValue, 1, RegistryValueKind.DWord);
                    k.SetValue("AehdDriverVersion", DriverVersion, RegistryValueKind.String);
                    k.SetValue("AehdSysSha256", ExpectedSysSha256, RegistryValueKind.String);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// DeleteValue with false tolerates values already absent; the key itself is left in place.
    /// </summary>
    private static void ClearOwnershipMarker()
    {
        try
        {
            using (var root = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var k = root.OpenSubKey(OwnershipRegSubKey, true))
            {
                if (k != null)
                {
                    k.DeleteValue(OwnershipRegValue, false);
                    k.DeleteValue("AehdDriverVersion", false);
                    k.DeleteValue("AehdSysSha256", false);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sends a stop without checking the result, then polls up to 15 times at 120 ms (about 1.8 s)
    /// for the stopped state. It deletes the service whether or not it stopped, so deletion may
    /// only take effect once the service stops.
    /// </summary>
    private static void StopAndDeleteServiceBestEffort(IntPtr scm, string serviceName)
    {
        IntPtr svc = OpenServiceW(scm, serviceName, ServiceAllAccess);
        if (svc == IntPtr.Zero)
        {
            return;
        }
        try
        {
            ServiceStatus st;
            ControlService(svc, ServiceControlStop, out st);
            for (int i = 0; i < 15; i++)
            {
                if (QueryServiceStatus(svc, out st) && st.dwCurrentState == ServiceStopped)
                {
                    break;
                }
                Thread.Sleep(120);
            }
            DeleteService(svc);
        }
        finally
        {
            CloseServiceHandle(svc);
        }
    }

    /// <summary>
    /// Runs in the elevated process. It returns 0 on success or when the device is already present,
    /// and 21 to 26 for validation, INF, service manager, open, start and device-ready failures.
    /// The staged folder is validated again here instead of trusting the unelevated caller.
    /// </summary>
    internal static int ApplyElevated(string stagedDir)
    {
        string inf;
        string err;
        if (!ValidateStagedDriverDirectory(stagedDir, out inf, out err))
        {
            Console.WriteLine("AEHD_ELEVATED_ERROR:" + err);
            return 21;
        }
        if (IsDeviceReady())
        {
            return 0;
        }

        // Must be recorded before the cleanup below deletes the service. It decides both whether a
        // failed start removes the service and whether this install claims ownership.
        bool preexistingAehdService = ServiceExists("aehd");
        IntPtr scmClean = OpenSCManagerW(null, null, ScManagerAllAccess);
        if (scmClean != IntPtr.Zero)
        {
            try
            {
                // The "gvm" service is always removed, but "aehd" is removed only if it already
                // existed. The INF then installs over a clean registration.
                StopAndDeleteServiceBestEffort(scmClean, "gvm");
                if (preexistingAehdService)
                {
                    StopAndDeleteServiceBestEffort(scmClean, "aehd");
                }
            }
            finally
            {
                CloseServiceHandle(scmClean);
            }
        }

        string prevDir = Environment.CurrentDirectory;
        try
        {
            // The INF path in the command line is relative (.\aehd.Inf), so the current directory
            // must point at the staged folder while the section runs. It is restored afterwards,
            // and a failed restore is ignored.
            Environment.CurrentDirectory = stagedDir;
            InstallHinfSectionW(IntPtr.Zero, IntPtr.Zero, "DefaultInstall 132 .\\aehd.Inf", 0);
        }
        catch (Exception ex)
        {
            Console.WriteLine("AEHD_ELEVATED_ERROR:INSTALL_INF:" + ex.GetType().Name);
            return 22;
        }
        finally
        {
            try { Environment.CurrentDirectory = prevDir; } catch { }
        }

        IntPtr scm = OpenSCManagerW(null, null, ScManagerAllAccess);
        if (scm == IntPtr.Zero)
        {
            return 23;
        }
        try
        {
            IntPtr svc = OpenServiceW(scm, "aehd", ServiceStart | ServiceQueryStatus);
            if (svc == IntPtr.Zero)
            {
                return 24;
            }
            try
            {
                // A start failure with ERROR_SERVICE_ALREADY_RUNNING (1056) counts as success; any
                // other error prints its code and returns 25.
                bool started = StartServiceW(svc, 0, IntPtr.Zero);
                if (!started)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    if (lastError != ErrorServiceAlreadyRunning)
                    {
                        Console.WriteLine("AEHD_ELEVATED_ERROR:START_SERVICE:" + lastError);
                        // Only a service created by this run is rolled back; a service that
                        // existed before is left registered.
                        if (!preexistingAehdService)
                        {
                            StopAndDeleteServiceBestEffort(scm, "aehd");
                        }
                        return 25;
                    }
                }
                // Polls up to 25 times at 200 ms (about 5 s) for the running state. The loop does
                // not fail on timeout; the device check below decides.
                for (int i = 0; i < 25; i++)
                {
                    ServiceStatus st;
                    if (QueryServiceStatus(svc, out st) && st.dwCurrentState == ServiceRunning)
                    {
                        break;
                    }
                    Thread.Sleep(200);
                }
            }
            finally
            {
                CloseServiceHandle(svc);
            }

            if (!IsDeviceReady())
            {
                Console.WriteLine("AEHD_ELEVATED_ERROR:DEVICE_NOT_READY");
                if (!preexistingAehdService)
                {
                    StopAndDeleteServiceBestEffort(scm, "aehd");
                }
                return 26;
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }

        // The ownership marker is written only when no "aehd" service existed before this run, so
        // uninstall later removes only what this code installed.
        if (!preexistingAehdService)
        {
            WriteOwnershipMarker();
        }
        return 0;
    }

    /// <summary>
    /// Returns 0 when the marker is absent (nothing to do) and 1 when the service manager cannot be
    /// opened, which keeps the marker so a later attempt can retry. Otherwise it stops and deletes
    /// the service and clears the marker even if the service was already gone.
    /// </summary>
    internal static int UninstallOwnedElevated()
    {
        if (!IsOwnedByralvaLin())
        {
            return 0;
        }

        IntPtr scm = OpenSCManagerW(null, null, ScManagerAllAccess);
        if (scm == IntPtr.Zero)
        {
            return 1;
        }
        try
        {
            IntPtr svc = OpenServiceW(scm, "aehd", ServiceAllAccess);
            if (svc != IntPtr.Zero)
            {
                try
                {
                    ServiceStatus st;
                    ControlService(svc, ServiceControlStop, out st);
                    // Waits up to 20 polls at 150 ms (about 3 s) for the stop, then deletes
                    // regardless.
                    for (int i = 0; i < 20; i++)
                    {
                        if (QueryServiceStatus(svc, out st) && st.dwCurrentState == ServiceStopped)
                        {
                            break;
                        }
                        Thread.Sleep(150);
                    }
                    DeleteService(svc);
                }
                finally
                {
                    CloseServiceHandle(svc);
                }
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }

        ClearOwnershipMarker();
        return 0;
    }

    /// <summary>
    /// Without elevation it cannot touch the service, so it relaunches its own executable with the
    /// uninstall flag through the "runas" verb. It waits up to 30 s and ignores the exit code, a
    /// declined consent prompt and every other exception.
    /// </summary>
    internal static void TryCleanupOwnedOnUninstall()
    {
        if (!IsOwnedByralvaLin())
        {
            return;
        }
        try
        {
            string self = Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrEmpty(self) || !File.Exists(self))
            {
                return;
            }
            var cleanupArgs = "--uninstall-aehd-driver-elevated=true";
            using (Process cleanup = Process.Start(new ProcessStartInfo
            {
                FileName = self,
                WorkingDirectory = Path.GetDirectoryName(self) ?? Environment.SystemDirectory,
                Arguments = cleanupArgs,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            }))
            {
                if (cleanup != null)
                {
                    cleanup.WaitForExit(30000);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns 0 with "AehdAlreadyInstalled" or "AehdInstalled" on success, 1223 with "Declined"
    /// when elevation is refused, and otherwise a nonzero code with a "Failed:" tag. source is
    /// either "online" (use the default download), an http or https URL, or a local folder that
    /// already holds the three files.
    /// </summary>
    internal static int Install(string source, out string resultTag)
    {
        resultTag = "Failed:Unknown";
        if (IsDeviceReady())
        {
            resultTag = "AehdAlreadyInstalled";
            return 0;
        }

        string stagingRoot = null;
        string stagedDir = source;
        try
        {
            // A null source throws here and is reported through the general catch as a Failed tag.
            bool online = string.Equals(source, "online", StringComparison.OrdinalIgnoreCase)
                || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || source.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

            string inf;
            string err;
            if (online)
            {
                string url = string.Equals(source, "online", StringComparison.OrdinalIgnoreCase)
                    ? DefaultDriverOssUrl
                    : source;
                // A fresh folder under the temp path named with a GUID, so concurrent runs do not
                // collide; the finally block deletes it recursively.
                stagingRoot = Path.Combine(Path.GetTempPath(), "99sim-aehd-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stagingRoot);
                string zipPath = Path.Combine(stagingRoot, "aehd-2.2-whql.zip");
                using (var wc = new WebClient())
                {
                    wc.DownloadFile(url, zipPath);
                }
                // The whole archive must match its pinned hash before anything is extracted; a
                // mismatch returns 21, the same code as a failed folder validation.
                if (!string.Equals(Sha256File(zipPath), ExpectedArchiveSha256, StringComparison.OrdinalIgnoreCase))
                {
                    resultTag = "Failed:ArchiveSha256Mismatch";
                    return 21;
                }
                string extracted = Path.Combine(stagingRoot, "driver");
                Directory.CreateDirectory(extracted);
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    foreach (var e in zip.Entries)
                    {
                        // Only the three driver files at the archive root are extracted. For
                        // example, "\aehd.Sys" becomes "/aehd.Sys" and then "aehd.Sys", which
                        // matches, while "sub/aehd.Sys" keeps its folder prefix and is skipped.
                        // Duplicate entries overwrite each other.
                        string name = e.FullName.Replace('\\', '/').TrimStart('/');
                        if (!string.Equals(name, "aehd.Sys", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(name, "aehd.cat", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(name, "aehd.Inf", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        e.ExtractToFile(Path.Combine(extracted, Path.GetFileName(name)), true);
                    }
                }
                stagedDir = extracted;
            }

            // Validating before elevation avoids a consent prompt for files that would fail
            // anyway; the elevated process validates again on its own.
            if (!ValidateStagedDriverDirectory(stagedDir, out inf, out err))
            {
                resultTag = "Failed:" + err;
                return 21;
            }

            string self = Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrEmpty(self) || !File.Exists(self))
            {
                resultTag = "Failed:SelfExeMissing";
                return 1;
            }

            // The staged path is wrapped in quotes so folders with spaces survive as one argument.
            var args = "--apply-aehd-install-elevated=\"" + stagedDir + "\"";
            using (Process p = Process.Start(new ProcessStartInfo
            {
                FileName = self,
                WorkingDirectory = Path.GetDirectoryName(self) ?? Environment.SystemDirectory,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            }))
            {
                // Process.Start can return null when the shell reuses an existing process; this is
                // reported as a failure rather than waited on.
                if (p == null)
                {
                    resultTag = "Failed:SpawnNull";
                    return 1;
                }
                if (!p.WaitForExit(60000))
                {
                    resultTag = "Failed:Timeout";
                    return 1;
                }
                // Success requires both a zero exit code and the device being visible from this
                // process. A zero exit without the device becomes exit code 1 with tag
                // "ElevatedExit_0".
                if (p.ExitCode == 0 && IsDeviceReady())
                {
                    resultTag = "AehdInstalled";
                    return 0;
                }
                resultTag = "Failed:ElevatedExit_" + p.ExitCode;
                return p.ExitCode != 0 ? p.ExitCode : 1;
            }
        }
        catch (Win32Exception ex)
        {
            // Declining the consent prompt raises Win32Exception with ERROR_CANCELLED (1223),
            // which is returned unchanged so callers can tell a refusal from a failure.
            if (ex.NativeErrorCode == ErrorCancelled)
            {
                resultTag = "Declined";
                return ErrorCancelled;
            }
            resultTag = "Failed:Win32_" + ex.NativeErrorCode;
            return 1;
        }
        catch (Exception ex)
        {
            resultTag = "Failed:" + ex.GetType().Name;
            return 1;
        }
        finally
        {
            if (stagingRoot != null)
            {
                try { Directory.Delete(stagingRoot, true); } catch { }
            }
        }
    }
}
