using System;
using System.Windows.Forms;

/// <summary>
/// Entry point of 99SimulatorSetup.exe. Raw-argument checks and the session journal come before
/// parsing, because parsing may already read a container or the network. Each helper mode returns
/// its own exit code; the window modes return what the form leaves in Environment.ExitCode.
/// </summary>
internal static class SetupProgram
{
    [STAThread]
    private static int Main(string[] args)
    {
        string rawError = InstallerPerformanceDiagnosticAdmission.ValidateRawArguments(args);
        if (rawError != null)
        {
            Console.Error.WriteLine(rawError);
            return 2;
        }
        // The journal is started from the raw arguments, before parsing, so it exists even when
        // parsing reads a container or the network.
        InstallerSessionJournal journal = InstallerSessionJournal.StartForNormalInstall(args);
        InstallerOptions options = InstallerOptions.Parse(args);
        options.SessionJournal = journal;
        InstallerPerformanceDiagnosticSession diagnostics = null;
        // The ?? runs TryStart only when the parsed mode is valid; on a mode error, diagnostics
        // stays null and nothing is started.
        string modeError = InstallerPerformanceDiagnosticAdmission.ValidateParsedMode(options)
            ?? InstallerPerformanceDiagnosticAdmission.TryStart(options, out diagnostics);
        if (modeError != null)
        {
            Console.Error.WriteLine(modeError);
            return 2;
        }
        options.PerformanceDiagnosticsSession = diagnostics;

        // Helper modes are checked in this order and the first set option wins; later options in
        // the same command line are ignored.
        if (!string.IsNullOrWhiteSpace(options.SelfCheckPath))
        {
            SelfCheck.Run(options);
            return 0;
        }
        if (!string.IsNullOrWhiteSpace(options.RenderShot))
        {
            Application.EnableVisualStyles();
            try
            {
                RenderShot.Run(options);
            }
            catch (ArgumentException error)
            {
                Console.Error.WriteLine(error.Message);
                return 2;
            }
            return 0;
        }
        if (!string.IsNullOrWhiteSpace(options.RecoveryAttemptId))
        {
            return RunRecoveryCoordinator(options);
        }
        if (!string.IsNullOrWhiteSpace(options.ApplyAehdInstallElevatedDir))
        {
            return AehdWhqlDriverInstaller.ApplyElevated(options.ApplyAehdInstallElevatedDir);
        }
        if (options.UninstallAehdDriverElevated)
        {
            return AehdWhqlDriverInstaller.UninstallOwnedElevated();
        }
        if (!string.IsNullOrWhiteSpace(options.InstallAehdDriverSource))
        {
            string tag;
            int code = AehdWhqlDriverInstaller.Install(options.InstallAehdDriverSource, out tag);
            Console.WriteLine("AEHD_INSTALL " + tag + " exitCode=" + code);
            return code;
        }
        if (options.ApplyWindowsAccelerationElevated)
        {
            return WindowsAccelerationSetup.ApplyElevated();
        }
        if (options.EnableWindowsAcceleration)
        {
            WindowsAccelerationState state = WindowsAccelerationSetup.Enable(false);
            Console.WriteLine("WINDOWS_ACCELERATION " + state);
            return WindowsAccelerationSetup.CanLaunch(state) ? 0 : 1;
        }
        if (options.UninstallPurge)
        {
            return UninstallFlow.RunPurge(options);
        }

        // Uninstall needs no legal admission; every other window run must pass it first.
        if (!options.Uninstall)
        {
            try
            {
                options.RequireLegalAdmission();
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
                if (!options.Silent) MessageBox.Show(error.Message, "99模拟器安装器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The diagnostics session is closed as failed here because the window, which would
                // otherwise complete it, never opens.
                if (diagnostics != null) diagnostics.Complete(false, error.Message);
                // Exit code 3 separates a refused admission from argument errors, which return 2.
                return 3;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (InstallerForm form = new InstallerForm(options))
        {
            // Uninstall mode is set before Run, so the first state the window shows is already the
            // uninstall one.
            if (options.Uninstall) form.EnterUninstallMode(options.Root);
            Application.Run(form);
        }
        // A window closed without completing diagnostics is recorded as a failure, so no session
        // is left open.
        if (diagnostics != null && !diagnostics.IsCompleted) diagnostics.Complete(false, "INSTALLER_WINDOW_CLOSED");
        return Environment.ExitCode;
    }

    /// <summary>
    /// The launchers start the coordinator copy under install\coordinator, which lives inside the
    /// root, so the live-process probe leaves out this process. The retention audit runs only
    /// after a definite outcome for the named attempt.
    /// </summary>
    private static int RunRecoveryCoordinator(InstallerOptions options)
    {
        InstallerTranscript transcript = new InstallerTranscript();
        string root = options.Root;
        Action<string> log = delegate (string line) { transcript.Add(line); Console.WriteLine(line); };
        GenerationRecoveryResult result;
        try
        {
            // The probe passes true, so this coordinator process does not count as an owned live
            // process.
            result = GenerationRecovery.RecoverAllWithSystemIntegration(root, options.RecoveryAttemptId, log,
                SystemIntegration.ApplyGenerationStep, () => InstallGuards.FindOwnedProcess(root, true));
        }
        catch (Exception error)
        {
            log("RECOVERY_FAILED " + error.GetType().Name + " " + error.Message);
            // The transcript is persisted on failure too, so the failure line is kept under the
            // root.
            transcript.PersistWithPolicy(root, true);
            return 1;
        }
        log("RECOVERY_RESULT success=" + result.Success + " code=" + result.Code
            + " outcome=" + result.ExactAttemptOutcome);
        // A successful run whose exact-attempt outcome is Unknown skips the audit.
        if (result.Success && result.ExactAttemptOutcome != GenerationExactAttemptOutcome.Unknown)
        {
            RecoveryRetentionAudit.Run(root, options.RecoveryAttemptId, result);
        }
        transcript.PersistWithPolicy(root, true);
        return result.Success ? 0 : 1;
    }
}
