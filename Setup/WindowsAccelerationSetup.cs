using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

/// <summary>
/// Windows acceleration as the result screen sees it. Unchecked (0) means no probe ran.
/// </summary>
internal enum WindowsAccelerationState
{
    Unchecked = 0,
    Unconfirmed,
    WhpxAvailable,
    OtherBackendPresent,
    AehdNoRebootOffered,
    AehdAutoEnabled,
    EnableOffered,
    InstalledUnavailable,
    Enabling,
    RestartRequired,
    Declined,
    EnableFailed
}

/// <summary>
/// Probes the acceleration backends and enables the Windows Hypervisor Platform through an elevated
/// copy of this program, as AehdWhqlDriverInstaller does for the driver.
/// </summary>
internal static class WindowsAccelerationSetup
{
    private const int ErrorCancelled = 1223;
    private const int DismRebootRequired = 3010;
    private const int ApplyTimeoutMilliseconds = 600000;
    private const uint PfVirtFirmwareEnabled = 21;
    private const int WhvCapabilityCodeHypervisorPresent = 0;

    [DllImport("kernel32.dll")]
    private static extern bool IsProcessorFeaturePresent(uint feature);

    // WinHvPlatform.dll exists only while the HypervisorPlatform feature is installed.
    [DllImport("WinHvPlatform.dll")]
    private static extern int WHvGetCapability(int code, out int buffer, uint bufferSize, out uint written);

    /// <summary>
    /// A present AEHD device is a ready backend. A running WHPX wins next. Otherwise AEHD is offered
    /// when the firmware exposes virtualization to Windows and no security isolation (VBS or memory
    /// integrity) is configured; else the WHPX state decides. Unconfirmed when a check fails.
    /// </summary>
    internal static WindowsAccelerationState Probe()
    {
        try
        {
            if (AehdWhqlDriverInstaller.IsDeviceReady()) return WindowsAccelerationState.OtherBackendPresent;
            WindowsAccelerationState whpx = ProbeWhpxFallback();
            if (whpx == WindowsAccelerationState.WhpxAvailable) return whpx;
            if (IsProcessorFeaturePresent(PfVirtFirmwareEnabled) && !SecurityIsolationConfigured())
                return WindowsAccelerationState.AehdNoRebootOffered;
            return whpx;
        }
        catch
        {
            return WindowsAccelerationState.Unconfirmed;
        }
    }

    /// <summary>
    /// Feature missing: EnableOffered. Installed with the hypervisor running: WhpxAvailable.
    /// Installed without it (hypervisor launch turned off): InstalledUnavailable.
    /// </summary>
    internal static WindowsAccelerationState ProbeWhpxFallback()
    {
        try
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return WindowsAccelerationState.Unconfirmed;
            int present;
            uint written;
            try
            {
                if (WHvGetCapability(WhvCapabilityCodeHypervisorPresent, out present, 4, out written) != 0)
                    return WindowsAccelerationState.Unconfirmed;
            }
            catch (DllNotFoundException)
            {
                return WindowsAccelerationState.EnableOffered;
            }
            return present != 0 ? WindowsAccelerationState.WhpxAvailable : WindowsAccelerationState.InstalledUnavailable;
        }
        catch
        {
            return WindowsAccelerationState.Unconfirmed;
        }
    }

    /// <summary>
    /// After a failed AEHD attempt, WHPX may already be running, so it is probed first. Otherwise the
    /// elevated apply step runs; 1223 is the declined prompt. A successful apply needs a restart
    /// unless WHPX already answers.
    /// </summary>
    internal static WindowsAccelerationState Enable(bool afterAehdAttempt)
    {
        if (afterAehdAttempt && ProbeWhpxFallback() == WindowsAccelerationState.WhpxAvailable)
            return WindowsAccelerationState.WhpxAvailable;
        try
        {
            string self = Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrEmpty(self) || !File.Exists(self)) return WindowsAccelerationState.EnableFailed;
            using (Process p = Process.Start(new ProcessStartInfo
            {
                FileName = self,
                WorkingDirectory = Path.GetDirectoryName(self) ?? Environment.SystemDirectory,
                Arguments = "--apply-windows-acceleration-elevated=true",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            }))
            {
                if (p == null || !p.WaitForExit(ApplyTimeoutMilliseconds) || p.ExitCode != 0)
                    return WindowsAccelerationState.EnableFailed;
            }
            return ProbeWhpxFallback() == WindowsAccelerationState.WhpxAvailable
                ? WindowsAccelerationState.WhpxAvailable : WindowsAccelerationState.RestartRequired;
        }
        catch (Win32Exception ex)
        {
            return ex.NativeErrorCode == ErrorCancelled ? WindowsAccelerationState.Declined : WindowsAccelerationState.EnableFailed;
        }
        catch
        {
            return WindowsAccelerationState.EnableFailed;
        }
    }

    /// <summary>
    /// Runs elevated: enables the HypervisorPlatform feature (3010 means a restart is needed) and
    /// sets the hypervisor to launch at boot. Returns 0, or the exit code of the failing tool (1 when
    /// it could not be started). Details go to console output only.
    /// </summary>
    internal static int ApplyElevated()
    {
        int dism = RunSystemTool("dism.exe", "/Online /Enable-Feature /FeatureName:HypervisorPlatform /All /NoRestart /Quiet");
        if (dism != 0 && dism != DismRebootRequired)
        {
            Console.WriteLine("WINDOWS_ACCELERATION_ELEVATED_ERROR:dism:" + dism);
            return dism;
        }
        int bcd = RunSystemTool("bcdedit.exe", "/set hypervisorlaunchtype auto");
        if (bcd != 0)
        {
            Console.WriteLine("WINDOWS_ACCELERATION_ELEVATED_ERROR:bcdedit:" + bcd);
            return bcd;
        }
        return 0;
    }

    internal static bool NeedsUserAction(WindowsAccelerationState state)
    {
        return state == WindowsAccelerationState.AehdNoRebootOffered
            || state == WindowsAccelerationState.EnableOffered
            || state == WindowsAccelerationState.InstalledUnavailable;
    }

    /// <summary>
    /// Launching waits while an offer is open, while enabling runs, and until the restart.
    /// </summary>
    internal static bool CanLaunch(WindowsAccelerationState state)
    {
        return !NeedsUserAction(state)
            && state != WindowsAccelerationState.Enabling
            && state != WindowsAccelerationState.RestartRequired;
    }

    private static bool SecurityIsolationConfigured()
    {
        using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            return DwordIsOne(machine, @"SYSTEM\CurrentControlSet\Control\DeviceGuard", "EnableVirtualizationBasedSecurity")
                || DwordIsOne(machine, @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled");
        }
    }

    private static bool DwordIsOne(RegistryKey root, string subKey, string value)
    {
        using (RegistryKey k = root.OpenSubKey(subKey, false))
        {
            object v = k == null ? null : k.GetValue(value);
            return v is int && (int)v == 1;
        }
    }

    private static int RunSystemTool(string name, string arguments)
    {
        // A 32-bit process reaches the 64-bit tools through Sysnative.
        string dir = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative")
            : Environment.SystemDirectory;
        try
        {
            using (Process p = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(dir, name),
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("WINDOWS_ACCELERATION_ELEVATED_ERROR:" + name + ":" + ex.GetType().Name);
            return 1;
        }
    }
}
