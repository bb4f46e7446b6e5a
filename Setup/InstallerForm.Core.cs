using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

// Installer window core: install, progress and uninstall state, the host methods that
// InstallerExecution calls, thread marshalling, automated start and closing.
internal sealed partial class InstallerForm : Form, IInstallerExecutionHost
{
    // ====== install state ======
    private readonly InstallerOptions options;
    private string installDir;
    // 1 welcome, 2 progress, 3 result.
    private int step = 1;
    private bool createDesktopShortcut = true;
    private bool createStartMenuShortcut = true;
    private bool launchAfterInstall = true;
    private bool completed;
    private bool failed;
    private string failureMessage = "";
    private bool previewRun;
    private WindowsAccelerationState windowsAcceleration = WindowsAccelerationState.Unchecked;
    private string installedVersion = "";
    // About 5.5 GB until the manifest describes the install.
    private long requiredDiskBytes = 5905580032L;
    private string installLogPath = "";
    private bool installRootAdmitted;
    private long reclaimedRuntimeBytes;
    private bool sessionJournalWarningReported;
    private readonly InstallerTranscript transcript = new InstallerTranscript();
    private readonly List<string> logs = new List<string>();
    private volatile bool closeWhenTerminal;
    private bool terminalCloseAuthorized;
    private bool closeConfirmationOpen;
    private Action pendingPreflightCompletion;
    private volatile bool cloudMetaLoading;
    private volatile bool cloudMetaReady;
    private string cloudMetaError = "";
    private readonly ManualResetEvent cloudMetaDoneEvent = new ManualResetEvent(false);
    private bool agreementAccepted;

    // ====== progress state ======
    private readonly List<InstallTask> tasks = new List<InstallTask>();
    private int progress;
    private string currentStage = "准备安装";
    private long totalBytes;
    private long downloadedBytes;
    private double speedBytesPerSecond;
    private bool installing;
    private bool installCancelArmed;
    private volatile bool cancelRequested;
    private InstallerInterruption interruption;
    private readonly Stopwatch installElapsed = new Stopwatch();
    private readonly System.Windows.Forms.Timer installUiTimer = new System.Windows.Forms.Timer();
    private Thread worker;
    private readonly object candidateMoveLock = new object();
    private readonly object parallelInterruptionLock = new object();

    // ====== uninstall state ======
    private bool uninstallMode;
    // 1 confirm, 4 running, 5 done or failed.
    private int uninstallStep;
    private string uninstallRoot = "";
    private string uninstallDataGb = "";
    private string uninstallDataSizeError = "";
    private string uninstallDataSnapshot = "";
    private bool uninstallDeleteData;
    private bool uninstallFailed;
    private string uninstallFailReason = "";
    private bool uninstalling;
    private bool uninstallPurgeHandedOff;
    private bool uninstallPurgeConfirmed;

    // No thread, disk or network work here: render-shot builds the form without showing it.
    internal InstallerForm(InstallerOptions options)
    {
        this.options = options;
        installDir = options.InstallDir;
        // Automated runs have no welcome click; bundled runs were admitted by RequireLegalAdmission.
        agreementAccepted = options.Silent || options.AutoStart;
        Text = "99模拟器安装器";
        Icon icon = LoadInstallerIcon();
        if (icon != null) Icon = icon;
        InitTasks();
        InitLayout();
        installUiTimer.Interval = 250;
        installUiTimer.Tick += delegate { Invalidate(); };
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Posted so the install starts once the message loop runs with a real handle.
        if (!uninstallMode && (options.Silent || options.AutoStart))
            BeginInvoke((MethodInvoker)StartAutomatedInstall);
    }

    private void StartAutomatedInstall()
    {
        StartInstall();
        // A silent run that could not start (no consent) has nothing left to wait for.
        if (options.Silent && !installing)
        {
            terminalCloseAuthorized = true;
            Close();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        bool idle = !installing && !uninstalling && windowsAcceleration != WindowsAccelerationState.Enabling;
        if (!terminalCloseAuthorized && !idle)
        {
            e.Cancel = true;
            // The window's X takes the confirming path of RequestClose.
            if (e.CloseReason == CloseReason.UserClosing)
                BeginInvoke((MethodInvoker)RequestClose);
        }
        base.OnFormClosing(e);
    }

    // Runs the action on the UI thread and waits; inline on it or before the handle exists.
    private void Ui(MethodInvoker action)
    {
        try
        {
            if (InvokeRequired) Invoke(action);
            else action();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    public void AddLog(string message)
    {
        AppendLogLine(message);
    }

    private void AppendLogLine(string line)
    {
        // logs and transcript are only touched on the UI thread.
        if (InvokeRequired)
        {
            Ui(delegate { AppendLogLine(line); });
            return;
        }
        logs.Add(line);
        transcript.Add(line);
        Invalidate();
    }

    public void SetStage(string stage)
    {
        Ui(delegate { currentStage = stage; Invalidate(); });
    }

    public void SetTask(int index, string status)
    {
        Ui(delegate
        {
            if (index < 0 || index >= tasks.Count) return;
            tasks[index].Status = status;
            Invalidate();
        });
    }

    public void SetProgress(int percent, string stage)
    {
        Ui(delegate
        {
            progress = Math.Max(0, Math.Min(100, percent));
            if (!string.IsNullOrEmpty(stage)) currentStage = stage;
            Invalidate();
        });
    }

    private void UpdateDownloadProgress(long downloadedSoFar, double bytesPerSecond)
    {
        Ui(delegate
        {
            // An update queued before a cancel must not overwrite the state the cancel has set.
            if (cancelRequested) return;
            downloadedBytes = downloadedSoFar;
            speedBytesPerSecond = bytesPerSecond;
            // Downloads fill 8–68% of overall progress.
            if (totalBytes > 0)
                progress = Math.Min(68, 8 + (int)Math.Round(60.0 * downloadedSoFar / totalBytes));
            Invalidate();
        });
    }

    private void SetCompleted(bool ok, string message)
    {
        Ui(delegate
        {
            // Only the first terminal result of an attempt counts.
            if (!installing) return;
            installing = false;
            installCancelArmed = false;
            completed = ok;
            failed = !ok;
            failureMessage = ok ? "" : (message ?? "");
            step = 3;
            speedBytesPerSecond = 0;
            if (ok) progress = 100;
            installElapsed.Stop();
            installUiTimer.Stop();
            AppendLogLine(ok ? "INSTALL_RESULT success" : "INSTALL_RESULT failed: " + failureMessage);
            PersistInstallOutcome(ok, message);
            Invalidate();
            if (closeWhenTerminal || options.Silent)
            {
                terminalCloseAuthorized = true;
                BeginInvoke((MethodInvoker)delegate { try { Close(); } catch { } });
            }
        });
    }

    // Writes the outcome without changing the scene: diagnostics report, log file, exit code.
    private void PersistInstallOutcome(bool ok, string message)
    {
        string reportError = options.PerformanceDiagnosticsSession == null ? ""
            : options.PerformanceDiagnosticsSession.Complete(ok, message);
        if (!string.IsNullOrEmpty(reportError)) transcript.Add(reportError);
        // The install root takes the log only once admitted, and never in a preview.
        installLogPath = transcript.PersistWithPolicy(installDir, installRootAdmitted && !previewRun);
        Environment.ExitCode = ok && string.IsNullOrEmpty(reportError) ? 0 : 1;
    }

    public void RecordSessionMilestone(InstallerSessionMilestone milestone)
    {
        InstallerSessionJournal journal = options.SessionJournal;
        if (journal == null) return;
        journal.Record(milestone);
        // A journal write failure is logged once per attempt.
        if (!sessionJournalWarningReported && !string.IsNullOrEmpty(journal.WriteError))
        {
            sessionJournalWarningReported = true;
            AddLog("会话日志保存失败：" + journal.WriteError);
        }
    }

    public void ThrowIfCanceled()
    {
        if (cancelRequested) throw new OperationCanceledException();
    }

    private void SleepWithCancel(int milliseconds)
    {
        for (int left = milliseconds; left > 0; left -= 100)
        {
            ThrowIfCanceled();
            Thread.Sleep(Math.Min(100, left));
        }
        ThrowIfCanceled();
    }

    public void ObserveInterruption(string point)
    {
        InstallerInterruption current = interruption;
        if (current != null) current.Observe(point);
    }

    private void InitTasks()
    {
        tasks.Clear();
        foreach (string name in new[] { "检查安装环境", "下载运行环境", "校验安装文件", "解压运行环境", "配置运行环境", "创建快捷方式" })
            tasks.Add(new InstallTask(name, "等待中"));
    }

    // Loads the deferred cloud manifest and legal bundle; the preflight waits on cloudMetaDoneEvent.
    private void StartCloudMetaBackgroundLoad()
    {
        cloudMetaDoneEvent.Reset();
        cloudMetaError = "";
        cloudMetaLoading = true;
        Thread loader = new Thread(delegate ()
        {
            try
            {
                string manifest;
                LegalBundle bundle;
                string error;
                RemoteContainerIndex index = RemoteContainerIndex.LoadManifestAndLegal(options.DeferredCloudContainerUrl,
                    options.DeferredCloudAllowLoopback, out manifest, out bundle, out error);
                // As in ResolveDefaultManifest: index, manifest and bundle must all be present.
                if (index != null && !string.IsNullOrEmpty(manifest) && bundle != null)
                {
                    options.RemoteContainer = index;
                    options.CandidateLegalBundle = bundle;
                    options.Manifest = manifest;
                    options.ManifestSource = "cloud-container";
                    options.ManifestResolutionError = "";
                    cloudMetaReady = true;
                }
                else cloudMetaError = string.IsNullOrWhiteSpace(error) ? "remote_container_incomplete" : error;
            }
            catch (Exception ex) { cloudMetaError = "remote_container_failed:" + ex.Message; }
            finally
            {
                cloudMetaLoading = false;
                cloudMetaDoneEvent.Set();
            }
        });
        loader.IsBackground = true;
        loader.Start();
    }

    private static string FormatUninstallAllocatedGiB(long bytes)
    {
        return (bytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture);
    }

    private static string BuildUninstallPurgeWarningNote(string gb)
    {
        return "将释放约 " + gb + " GB 磁盘空间，删除后无法恢复，请先备份重要数据";
    }
}
