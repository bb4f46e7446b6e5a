/*
 * Draws the installer's progress scene and its completion or failure scene, and drives each
 * install attempt from the click to the final result. StartInstall checks legal consent, resets
 * all per-attempt state, paints the progress scene and starts a foreground thread that runs the
 * preflight checks. The preflight verdict comes back through CompleteInstallPreflight, which
 * either rejects the attempt or starts RunInstallWorker. The worker runs the real or preview
 * install and ends in CompleteCommittedInstall, which may probe Windows hardware acceleration
 * before calling SetCompleted. The InstallerInterruption stored in `interruption` identifies the
 * current attempt, and callbacks whose captured attempt no longer matches it are dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

// Installer window: welcome, progress and completion scenes.
internal sealed partial class InstallerForm : Form, IInstallerExecutionHost
{
    // ====== progress scene ======

    private void DrawDownloadMeta(Graphics g)
    {
        using (FontPx(22, FontStyle.Bold))
        using (var info = FontPx(20, FontStyle.Regular))
        {
            // Byte counts are formatted before the branch, so both layouts show the same "done /
            // total" prefix.
            string done = FormatBytes(downloadedBytes);
            string total = FormatBytes(totalBytes);
            string rightLine;
            // The completion wording appears only when a total is known and has been reached. With
            // totalBytes still 0, the speed and remaining-time layout is always used.
            if (totalBytes > 0 && downloadedBytes >= totalBytes)
            {
                rightLine = done + " / " + total + "    下载完成，正在继续安装";
            }
            else
            {
                // Speeds of 1 byte per second or less show the placeholder. Higher speeds are
                // truncated to whole bytes before formatting, so 2048.7 B/s is formatted as 2048
                // bytes.
                string speed = speedBytesPerSecond > 1 ? (FormatBytes((long)speedBytesPerSecond) + "/s") : "-- MB/s";
                string remaining = BuildRemainingText();
                rightLine = done + " / " + total + "    " + speed + "    " + remaining;
            }

            DrawText(g, rightLine, info, Color.FromArgb(178, 188, 205), R(780f, 430f, 548f, 38f), ContentAlignment.MiddleRight);
        }
    }

    /// <summary>
    /// Tasks are laid out as rows 56 units apart, starting at 560. The third task (i = 2) therefore
    /// sits at 672. Row colours depend only on the task's status string.
    /// </summary>
    private void DrawTaskList(Graphics g)
    {
        using (var heading = FontPx(24, FontStyle.Bold))
            DrawText(g, "安装任务", heading, Color.White, R(548f, 506f, 200f, 36f), ContentAlignment.MiddleLeft);

        int top = 560;
        for (int i = 0; i < tasks.Count; i++)
        {
            InstallTask task = tasks[i];
            float iconX = 548f;
            DrawTaskIcon(g, R(iconX, top, 32f, 32f), task.Status);

            using (var name = FontPx(22, FontStyle.Regular))
            using (var status = FontPx(20, FontStyle.Regular))
            {
                // Completed and in-progress statuses share the same blue. Every other status,
                // including waiting, uses grey.
                Color textColor = task.Status == "已完成" ? Color.FromArgb(29, 178, 255) :
                    task.Status == "进行中" ? Color.FromArgb(29, 178, 255) :
                    Color.FromArgb(138, 148, 166);
                // Only the waiting status dims the task name. Completed, in-progress and failed
                // names all use the brighter colour.
                DrawText(g, task.Name, name, task.Status == "等待中" ? Color.FromArgb(135, 145, 165) : Color.FromArgb(210, 220, 236), R(iconX + 46f, top - 4, 230f, 40f), ContentAlignment.MiddleLeft);
                DrawText(g, task.Status, status, textColor, R(838f, top - 4, 90f, 40f), ContentAlignment.MiddleRight);
            }

            // The separator line is drawn 42 units below the row top, just above where the next
            // row starts 56 units down.
            using (var line = new Pen(Color.FromArgb(32, 74, 91, 118), D(1)))
                g.DrawLine(line, D(548), D(top + 42), D(918), D(top + 42));

            top += 56;
        }
    }

    private void DrawLogPanel(Graphics g)
    {
        using (var heading = FontPx(24, FontStyle.Bold))
            DrawText(g, "详细日志", heading, Color.White, R(994f, 506f, 220f, 36f), ContentAlignment.MiddleLeft);

        Rectangle logRect = R(966f, 548f, 405f, 330f);
        using (var fill = new LinearGradientBrush(logRect, Color.FromArgb(66, 13, 28, 52), Color.FromArgb(42, 8, 18, 35), 90f))
        using (var border = new Pen(Color.FromArgb(76, 84, 108, 145), D(1)))
        {
            g.FillRoundedRectangle(fill, logRect, D(8));
            g.DrawRoundedRectangle(border, logRect, D(8));
        }

        // Only the newest eight log lines are drawn. With 20 entries, first is 12 and entries
        // 12–19 appear. With fewer than eight entries, all of them are drawn.
        int first = Math.Max(0, logs.Count - 8);
        // Rows step by 32 from 565, so the eighth row lands at 789, inside the panel that starts
        // at 548 and is 330 tall.
        int y = 565;
        using (var font = FontPx(19, FontStyle.Regular))
        {
            for (int i = first; i < logs.Count; i++)
            {
                // The colour comes from a substring match. A line containing the failure word is
                // red even if it also contains the progress word.
                Color color = logs[i].IndexOf("失败", StringComparison.Ordinal) >= 0 ? Color.FromArgb(255, 116, 142) :
                    logs[i].IndexOf("进度", StringComparison.Ordinal) >= 0 ? Color.FromArgb(32, 183, 255) :
                    Color.FromArgb(150, 160, 180);
                DrawText(g, logs[i], font, color, R(986f, y, 350f, 30f), ContentAlignment.MiddleLeft);
                y += 32;
            }
        }
    }

    // ====== completion / failure scene ======

    private void DrawComplete(Graphics g)
    {
        // The result scene treats anything other than `completed` as a failure, including
        // cancellation.
        bool ok = completed;

        DrawAmbientGlow(g, RC(260f, 12f, 240f, 160f), ok ? Color.FromArgb(56, 52, 211, 153) : Color.FromArgb(56, 244, 63, 94));

        // status banner (76px mark) + fixed text rows sit above the summary card
        DrawResultBadge(g, RC(342f, 42f, 76f, 76f), ok);
        using (Font titleFont = FontPx(26, FontStyle.Bold), subFont = FontPx(13.5f, FontStyle.Regular))
        {
            // On success, a preview run takes the preview title before any acceleration state is
            // looked at. Otherwise, only four acceleration states get special titles and all
            // others get the plain success title.
            string title = ok ? (previewRun ? "预览完成" : windowsAcceleration == WindowsAccelerationState.AehdNoRebootOffered ? "安装完成 · 一键启用加速" : windowsAcceleration == WindowsAccelerationState.EnableOffered ? "安装完成 · 需开启硬件加速" : windowsAcceleration == WindowsAccelerationState.InstalledUnavailable ? "安装完成 · 需修复硬件加速" : windowsAcceleration == WindowsAccelerationState.RestartRequired ? "硬件加速已开启 · 请重启电脑" : "安装完成") : "安装未完成";
            string resultDetail = failureMessage;
            // The detail is rewritten only when the failure names candidate.tmp and also contains
            // either the Chinese access-denied text or the English word "denied". Other failures
            // are shown verbatim.
            if (!ok && !string.IsNullOrEmpty(resultDetail)
                && resultDetail.IndexOf("candidate.tmp", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (resultDetail.IndexOf("访问被拒绝", StringComparison.Ordinal) >= 0
                    || resultDetail.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    resultDetail = "安装目录正被安全软件或系统扫描占用，请稍后重试或将安装目录加入白名单";
                }
            }

            // A failure with an empty message falls back to a generic retry and disk-space hint,
            // so the note row is never blank.
            string note = ok ? (previewRun ? "联调预览已跑通，未写入真实文件" : WindowsAccelerationCompletionText())
                             : (string.IsNullOrEmpty(resultDetail) ? "请重试，或检查磁盘空间后再装一次" : resultDetail);
            DrawUiText(g, title, titleFont, ok ? CTitle : CWarnTitle,
                       RC(40f, 132f, 680f, 36f),
                       StringAlignment.Center, StringAlignment.Center, false);
            DrawUiText(g, note, subFont, ok ? CSubText : CWarnNote,
                       RC(56f, 170f, 648f, 42f),
                       StringAlignment.Center, StringAlignment.Center, true);
        }

        // ---- summary card: location / version (or log path on failure) ----
        Rectangle summary = RC(160f, 222f, 440f, 86f);
        using (var summaryFill = new SolidBrush(Color.FromArgb(225, CCardBg)))
        using (var summaryBorder = new Pen(CCardBorder, 1f))
        {
            g.FillRoundedRectangle(summaryFill, summary, D(12));
            // The border rectangle is one unit smaller in width and height so the 1-pixel stroke
            // stays inside the filled area.
            g.DrawRoundedRectangle(summaryBorder, new Rectangle(summary.X, summary.Y, summary.Width - 1, summary.Height - 1), D(12));
        }

        using (var info = FontPx(12.5f, FontStyle.Regular))
        {
            if (ok)
            {
                UiLeft(g, "安装位置", info, CHintText, RC(180f, 232f, 68f, 20f));
                UiLeft(g, installDir, info, CBodyText, RC(254f, 232f, 330f, 20f));
                UiLeft(g, "产品版本", info, CHintText, RC(180f, 266f, 68f, 20f));
                // The version comes from ProductVersionText, which shows "-" until DescribeInstall
                // has reported a non-blank version.
                UiLeft(g, "v" + ProductVersionText() + "  ·  Android 17", info, CAccentGlow, RC(254f, 266f, 330f, 20f));
            }
            else
            {
                UiLeft(g, "安装位置", info, CHintText, RC(180f, 232f, 68f, 20f));
                UiLeft(g, installDir, info, CBodyText, RC(254f, 232f, 330f, 20f));
                UiLeft(g, "日志路径", info, CHintText, RC(180f, 266f, 68f, 20f));
                // StartInstall resets installLogPath to an empty string, so this placeholder
                // appears whenever no log path was recorded for the attempt.
                UiLeft(g, string.IsNullOrEmpty(installLogPath) ? "日志未能保存" : installLogPath, info, CSubText, RC(254f, 266f, 330f, 20f));
            }
        }

        if (ok)
        {
            using (var check = FontPx(13.5f, FontStyle.Regular))
            using (var hint = FontPx(11.5f, FontStyle.Regular))
            {
                // The launch checkbox appears only when the acceleration state allows launching,
                // and it is always drawn unchecked in a preview run. States needing user action
                // show a "later" label instead. States that are neither show nothing in this row.
                if (WindowsAccelerationSetup.CanLaunch(windowsAcceleration))
                {
                    DrawSpecCheckbox(g, RC(304f, 334f, 18f, 18f), launchAfterInstall && !previewRun, null, Rectangle.Empty);
                    UiLeft(g, "立即启动 99模拟器", check, CBodyText, RC(332f, 331f, 180f, 22f));
                }
                else if (WindowsAccelerationSetup.NeedsUserAction(windowsAcceleration))
                    DrawUiText(g, "稍后处理", check, CLink, RC(260f, 331f, 240f, 22f), StringAlignment.Center, StringAlignment.Center, false);
                string reclaimedText = ReclaimedRuntimeText();
                // The reclaimed-space hint is hidden in preview runs and whenever
                // ReclaimedRuntimeText returns an empty string.
                if (!previewRun && reclaimedText.Length > 0)
                    DrawUiText(g, reclaimedText, hint, CHintText, RC(40f, 428f, 680f, 18f), StringAlignment.Center, StringAlignment.Center, false);
            }
        }

        // bottom buttons
        if (ok)
        {
            // The primary label follows the acceleration state first. The "try it now" label is
            // used only when launching is allowed, the user opted to launch and this is not a
            // preview; otherwise the label is "finish".
            string primary = windowsAcceleration == WindowsAccelerationState.AehdNoRebootOffered ? "一键启用加速（免重启）" :
                windowsAcceleration == WindowsAccelerationState.EnableOffered ? "一键开启硬件加速" :
                windowsAcceleration == WindowsAccelerationState.InstalledUnavailable ? "一键修复硬件加速" :
                windowsAcceleration == WindowsAccelerationState.Enabling ? "正在开启…" :
                windowsAcceleration == WindowsAccelerationState.RestartRequired ? "稍后手动重启" :
                (WindowsAccelerationSetup.CanLaunch(windowsAcceleration) && launchAfterInstall && !previewRun ? "立即体验" : "完成");
            DrawSpecPrimaryButton(g, finishRect, primary);
        }
        else
        {
            // A failed attempt replaces the single primary button with open-log and retry buttons.
            DrawSpecOutlineButton(g, installOpenLogRect, "打开日志");
            DrawSpecPrimaryButton(g, installRetryRect, "重试安装");
        }
    }

    /// <summary>
    /// Maps each acceleration state to the note under the title. WhpxAvailable and
    /// OtherBackendPresent share one text, and any state not listed falls through to the generic
    /// "files ready" text.
    /// </summary>
    private string WindowsAccelerationCompletionText()
    {
        switch (windowsAcceleration)
        {
            case WindowsAccelerationState.AehdNoRebootOffered:
                return "点击下方按钮 3 秒启用硬件加速引擎，无需重启电脑即可立即畅玩";
            case WindowsAccelerationState.AehdAutoEnabled:
                return "99模拟器与硬件加速引擎已自动配置完成，无需重启电脑，可直接体验";
            case WindowsAccelerationState.EnableOffered:
                return "检测到系统已启用安全隔离，需开启系统原生硬件加速并重启一次电脑";
            case WindowsAccelerationState.Enabling:
                return "正在配置硬件加速引擎，请稍候（如弹出管理员授权窗口请点「是」）";
            case WindowsAccelerationState.RestartRequired:
                return "硬件加速已开启，重启一次电脑后打开 99模拟器即可永久畅玩";
            case WindowsAccelerationState.InstalledUnavailable:
                return "加速组件已勾选但未生效（常见于虚拟化引导被关闭），点下方按钮一键修复并重启电脑";
            case WindowsAccelerationState.Declined:
                return "本次未启用硬件加速，您可在打开 99模拟器后随时一键启用";
            case WindowsAccelerationState.EnableFailed:
                return "硬件加速启用未完成，您可在打开 99模拟器后查看引导";
            case WindowsAccelerationState.Unconfirmed:
                return "硬件加速尚未确认可用";
            case WindowsAccelerationState.WhpxAvailable:
            case WindowsAccelerationState.OtherBackendPresent:
                return "99模拟器已安装，硬件加速已就绪，可直接开始体验";
            case WindowsAccelerationState.Unchecked:
                return "99模拟器已成功安装，可以开始使用了";
            default:
                return "99模拟器安装文件已就绪";
        }
    }

    // filled circle status mark with a stroked check or cross
    private void DrawResultBadge(Graphics g, Rectangle box, bool ok)
    {
        // Success and failure differ only in colours; the badge geometry is the same for both.
        Color fill = ok ? CSuccessBg : CWarnBg;
        Color edge = ok ? Color.FromArgb(110, 52, 211, 153) : Color.FromArgb(120, 251, 113, 133);
        Color mark = ok ? CSuccessMark : CWarnNote;

        using (var fillBrush = new SolidBrush(fill))
        using (var edgePen = new Pen(edge, Math.Max(1.2f, D(1.5f))))
        {
            g.FillEllipse(fillBrush, box);
            // The ring is inset by one unit on each side so the stroke is not clipped at the edge
            // of the box.
            g.DrawEllipse(edgePen, new Rectangle(box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2));
        }

        // Both pen widths have a floor, so the mark never gets thinner than 2.2 units however
        // small the scaled value is.
        using (var markPen = new Pen(mark, Math.Max(2.2f, D(2.8f))))
        {
            markPen.StartCap = LineCap.Round;
            markPen.EndCap = LineCap.Round;
            float x = box.X, y = box.Y, sx = box.Width, sy = box.Height;
            // Check points are fractions of the box. For a 76-unit box they are about (22.8,
            // 39.5), (33.4, 50.2) and (54.0, 27.4), measured from its top-left corner.
            if (ok)
                g.DrawLines(markPen, new[]
                {
                    new PointF(x + sx * 0.30f, y + sy * 0.52f),
                    new PointF(x + sx * 0.44f, y + sy * 0.66f),
                    new PointF(x + sx * 0.71f, y + sy * 0.36f)
                });
            else
            {
                // The cross is two diagonals spanning 34% to 66% of the box, so it stays centred
                // for any box size.
                g.DrawLine(markPen, x + sx * 0.34f, y + sy * 0.34f, x + sx * 0.66f, y + sy * 0.66f);
                g.DrawLine(markPen, x + sx * 0.66f, y + sy * 0.34f, x + sx * 0.34f, y + sy * 0.66f);
            }
        }
    }

    private string ProductVersionText()
    {
        // A blank or whitespace-only version counts as missing.
        if (!string.IsNullOrWhiteSpace(installedVersion))
            return installedVersion;
        return "-";
    }

    /// <summary>
    /// Both lists have five rows spaced 54 units apart from 560. In the real list, the two shortcut
    /// rows reflect the chosen options. Every glyph shares one checked state taken from
    /// `completed`.
    /// </summary>
    private void DrawCompleteChecklist(Graphics g)
    {
        string[] rows;
        if (previewRun)
        {
            rows = new[] { "下载器界面验证通过", "模拟下载流程完成", "校验与解压状态已跑通",
                "快捷方式创建等待主程序包接入", "真实 .apk 关联等待接入" };
        }
        else
        {
            rows = new[] { "99模拟器安装成功", "运行环境校验通过",
                createDesktopShortcut ? "桌面快捷方式已创建" : "未创建桌面快捷方式",
                createStartMenuShortcut ? "开始菜单快捷方式已创建" : "未创建开始菜单快捷方式",
                "已关联 .apk 文件" };
        }

        int top = 560;
        for (int i = 0; i < rows.Length; i++)
        {
            Rectangle check = R(648f, top, 30f, 30f);
            DrawCheckBoxGlyph(g, check, completed);
            using (var text = FontPx(23, FontStyle.Regular))
                DrawText(g, rows[i], text, Color.FromArgb(214, 222, 236), R(704f, top - 6, 500f, 42f), ContentAlignment.MiddleLeft);

            using (var line = new Pen(Color.FromArgb(32, 74, 91, 118), D(1)))
                g.DrawLine(line, D(648), D(top + 46), D(1292), D(top + 46));

            top += 54;
        }
    }

    /// <summary>
    /// The `installing` flag makes a second click during an attempt a no-op. Logs, transcript and
    /// per-attempt log and reclaim state are cleared before the consent check, so a rejected click
    /// also starts from a clean slate.
    /// </summary>
    private void StartInstall()
    {
        if (installing) return;
        logs.Clear();
        transcript.Reset();
        sessionJournalWarningReported = false;
        installLogPath = "";
        installRootAdmitted = false;
        reclaimedRuntimeBytes = 0;
        // Without a candidate legal bundle, the welcome-page agreement flag decides. With one, the
        // consent store must have accepted that exact bundle. A refusal records
        // LEGAL_CONSENT_REQUIRED and shows a dialog only when the run is neither silent nor
        // auto-started.
        if (!(options.CandidateLegalBundle == null
            ? agreementAccepted : options.LegalConsent.IsAcceptedFor(options.CandidateLegalBundle)))
        {
            PersistInstallOutcome(false, "LEGAL_CONSENT_REQUIRED");
            if (!options.Silent && !options.AutoStart)
                MessageBox.Show(this, "请先阅读并同意用户许可协议和隐私政策。",
                    "99模拟器安装器", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // This single timestamp is the baseline for both the progress-view latency and the
        // preflight-complete latency logged later.
        long clickAcceptedTick = Stopwatch.GetTimestamp();
        if (options.SessionJournal != null) options.SessionJournal.BeginAttempt();
        AppendLogLine("INSTALL_CLICK_ACCEPTED utc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // Step 2 is the progress scene. RestoreWelcomeAfterPreflightRejection returns to step 1.
        step = 2;
        progress = 0;
        downloadedBytes = 0;
        totalBytes = 0;
        speedBytesPerSecond = 0;
        currentStage = "正在检查安装环境";
        installing = true;
        installCancelArmed = false;
        completed = false;
        failed = false;
        previewRun = false;
        windowsAcceleration = WindowsAccelerationState.Unchecked;
        failureMessage = "";
        cancelRequested = false;
        // A fresh InstallerInterruption is created for every attempt. Its reference identity is
        // what later callbacks compare against to tell whether they still belong to the current
        // attempt.
        interruption = new InstallerInterruption(AddLog);
        closeWhenTerminal = false;
        terminalCloseAuthorized = false;
        InitTasks();
        tasks[0].Status = "进行中";
        installElapsed.Restart();
        installUiTimer.Start();
        // Update forces a synchronous paint after Invalidate, so the progress scene is on screen
        // before the latency is measured and before any preflight work starts.
        Invalidate();
        Update();
        // Ticks are converted to milliseconds as delta × 1000 / Frequency. For example, 30,000
        // ticks at a 10 MHz frequency give 3 ms.
        long progressVisibleMs = (long)((Stopwatch.GetTimestamp() - clickAcceptedTick) * 1000.0 / Stopwatch.Frequency);
        AppendLogLine("INSTALL_PROGRESS_VIEW_SHOWN utc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            + " elapsedMs=" + progressVisibleMs.ToString(CultureInfo.InvariantCulture));
        AppendLogLine("INSTALL_PREFLIGHT_BEGIN utc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        RecordSessionMilestone(InstallerSessionMilestone.PREFLIGHT_BEGIN);
        // The directory and the attempt are copied into locals, so the thread keeps working on
        // this attempt's values even if the fields are replaced later.
        string targetForCheck = installDir;
        InstallerInterruption attempt = interruption;
        worker = new Thread(() => RunInstallPreflight(targetForCheck, attempt, clickAcceptedTick));
        // This is a foreground thread, so the process stays alive until preflight finishes.
        worker.IsBackground = false;
        worker.Start();
    }

    /// <summary>
    /// Any exception from the checks becomes the verdict text. A null verdict means nothing blocked
    /// the install, and a non-null one goes down the same rejection path as an ordinary block
    /// message.
    /// </summary>
    private void RunInstallPreflight(string installDir, InstallerInterruption attempt, long clickAcceptedTick)
    {
        // Manifest/meta are prepared after the progress scene is on screen. A
        // failed preparation hands its verdict to the same rejection path.
        string verdict;
        try { verdict = CheckInstallPreflight(installDir, attempt); }
        catch (Exception ex) { verdict = ex.Message; }
        Ui(() => CompleteInstallPreflight(attempt, clickAcceptedTick, verdict));
    }

    private string CheckInstallPreflight(string installDir, InstallerInterruption attempt)
    {
        // Observe is called at every phase boundary, giving the attempt's interruption a
        // checkpoint between checks.
        attempt.Observe("preflight-recovery-check");

        // Cloud path: the manifest is fetched only after the progress scene is
        // visible; a preparation failure returns through this method's verdict
        // and therefore the ordinary rejection path.
        if (options.DeferredCloudManifest && string.IsNullOrWhiteSpace(options.Manifest))
        {
            SetStage("正在连接云端安装源");
            if (!cloudMetaLoading && !cloudMetaReady)
                StartCloudMetaBackgroundLoad();
            while (!cloudMetaDoneEvent.WaitOne(120))
            {
                attempt.Observe("preflight-cloud-meta-wait");
            }
            attempt.Observe("preflight-cloud-meta-ready");
            // Both a manifest and a legal bundle must exist after loading. If either is missing,
            // the verdict is the network message, with the load error appended on a new line when
            // there is one.
            if (string.IsNullOrWhiteSpace(options.Manifest) || options.CandidateLegalBundle == null)
            {
                string diagnostic = string.IsNullOrWhiteSpace(cloudMetaError) ? "" : "\n（诊断信息：" + cloudMetaError + "）";
                return "无法连接在线安装源，请检查网络后重试，或点击「选择本地 .99sim」进行离线安装。" + diagnostic;
            }
            // StartInstall accepted the welcome-page flag because no bundle existed then. This
            // records that acceptance against the bundle just fetched, so the consent store
            // matches it.
            if (agreementAccepted && !options.LegalConsent.IsAcceptedFor(
                    options.CandidateLegalBundle))
                options.LegalConsent.AcceptInteractive(options.CandidateLegalBundle);
        }

        // If any of the three recovery sources may apply, the disk-space requirement drops to
        // zero. Otherwise 8 GiB (8,589,934,592 bytes) is required; the 8L literal keeps the
        // product in long arithmetic, so it does not overflow int.
        bool recoveryPossible = TimePreflightCheck("recovery", () =>
            InstallGuards.RequiresInstallRecovery(installDir)
            || GenerationMaterialRetention.HasPossibleRecovery(installDir)
            || PreparedPayloadWorkspace.HasPossibleRecovery(installDir));

        attempt.Observe("preflight-target-check");
        long requiredBytes = recoveryPossible ? 0L : 8L * 1024 * 1024 * 1024;
        // Checks run in a fixed order: target, processes, then install authority. Each returns
        // null to continue, and the first non-null message becomes the verdict.
        string targetBlock = TimePreflightCheck("target", () =>
            InstallGuards.ValidateInstallTarget(installDir, requiredBytes));
        if (targetBlock != null) return targetBlock;

        attempt.Observe("preflight-process-check");
        string processBlock = TimePreflightCheck("process",
            () => CheckInstallProcesses(installDir, attempt));
        if (processBlock != null) return processBlock;

        attempt.Observe("preflight-install-authority");
        SetStage("正在检查现有安装状态");
        return TimePreflightCheck("authority",
            () => InstallGuards.InstallPreflightBlockReason(installDir));
    }

    /// <summary>
    /// The phase time is logged in `finally`, so a check that throws is still timed. The exception
    /// still propagates to RunInstallPreflight.
    /// </summary>
    private T TimePreflightCheck<T>(string phase, Func<T> check)
    {
        var phaseTimer = Stopwatch.StartNew();
        try
        {
            return check();
        }
        finally
        {
            AddLog("INSTALL_PREFLIGHT_PHASE phase=" + phase + " elapsedMs="
                + phaseTimer.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Owned ADB daemons and cloud-agent helpers are stopped first, then the directory is searched
    /// again. Only a process that survives this cleanup goes through the close gate. A denied
    /// receipt logs its line and returns its user message; null means the directory is free.
    /// </summary>
    private string CheckInstallProcesses(string installDir, InstallerInterruption attempt)
    {
        string owned = InstallGuards.FindOwnedProcess(installDir);
        if (owned != null)
        {
            SetStage("正在关闭占用安装目录的进程");
            InstallGuards.StopOwnedAdbDaemons(installDir, () =>
                attempt.Observe("preflight-stop-owned-adb"));
            InstallGuards.StopOwnedCloudAgentHelpers(installDir, () =>
                attempt.Observe("preflight-stop-owned-cloud-agent"));
            owned = InstallGuards.FindOwnedProcess(installDir);
        }
        if (owned != null)
        {
            InstallProcessCloseReceipt receipt = InstallOverwriteProcessGate.TryClose(installDir, owned, () =>
                attempt.Observe("preflight-close-owned-process"));
            if (!receipt.Allowed)
            {
                AddLog(receipt.LogLine);
                return receipt.UserMessage;
            }
        }
        return null;
    }

    private void CompleteInstallPreflight(InstallerInterruption attempt, long clickAcceptedTick, string verdict)
    {
        // Late results from a superseded or finished attempt are ignored by comparing the captured
        // attempt with the current interruption.
        if (!installing || !ReferenceEquals(interruption, attempt)) return;
        // While the close-confirmation dialog is open, the whole completion is parked as a
        // closure. A later parked completion overwrites an earlier one.
        if (closeConfirmationOpen)
        {
            pendingPreflightCompletion = () => CompleteInstallPreflight(attempt, clickAcceptedTick, verdict);
            return;
        }
        try { attempt.Observe("preflight-completion"); }
        catch (OperationCanceledException) { SetCompleted(false, "安装已取消"); return; }

        // Silent runs treat a rejection as a terminal failure. Interactive runs record the
        // outcome, return to the welcome scene and only then show the modal message, so the
        // welcome scene is already restored behind it.
        if (verdict != null)
        {
            // A meta failure is answered by the same verdict channel as every
            // other rejection.
            if (options.Silent)
            {
                SetCompleted(false, verdict);
                return;
            }
            PersistInstallOutcome(false, verdict);
            RestoreWelcomeAfterPreflightRejection();
            MessageBox.Show(this, verdict, "99模拟器安装器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        long preflightCompleteMs = (long)((Stopwatch.GetTimestamp() - clickAcceptedTick) * 1000.0 / Stopwatch.Frequency);
        AppendLogLine("INSTALL_PREFLIGHT_COMPLETE utc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            + " elapsedMs=" + preflightCompleteMs.ToString(CultureInfo.InvariantCulture));
        RecordSessionMilestone(InstallerSessionMilestone.PREFLIGHT_COMPLETE);
        // The `worker` field now refers to the install worker, replacing the finished preflight
        // thread. This thread is foreground as well.
        worker = new Thread(RunInstallWorker);
        worker.IsBackground = false;
        worker.Start();
        // Arming cancel is queued rather than done inline. Before arming, it re-checks that the
        // same attempt is still installing on step 2, since the worker may already have finished
        // or failed by then.
        BeginInvoke((MethodInvoker)delegate
        {
            if (installing && step == 2 && ReferenceEquals(interruption, attempt))
            {
                installCancelArmed = true;
                Invalidate();
            }
        });
    }

    /// <summary>
    /// Stops the timers and resets step, progress, stage and tasks. Logs and failureMessage are
    /// left as they are.
    /// </summary>
    private void RestoreWelcomeAfterPreflightRejection()
    {
        installElapsed.Stop();
        installUiTimer.Stop();
        installing = false;
        installCancelArmed = false;
        step = 1;
        progress = 0;
        currentStage = "准备安装";
        InitTasks();
        Invalidate();
        Update();
    }

    /// <summary>
    /// Receives the disk requirement and version from the execution run. ProductVersionText later
    /// reads the version for the completion card.
    /// </summary>
    void IInstallerExecutionHost.DescribeInstall(long bytes, string version)
    {
        requiredDiskBytes = bytes;
        installedVersion = version;
    }

    void IInstallerExecutionHost.SetDownloadTotal(List<PackageInfo> packages)
    {
        SetDownloadTotal(packages);
    }

    /// <summary>
    /// Only sets the admission flag, which StartInstall clears for each attempt.
    /// </summary>
    void IInstallerExecutionHost.AdmitInstallRoot()
    {
        installRootAdmitted = true;
    }

    /// <summary>
    /// Zeros the reclaimed-byte count before logging, so the logged reclaim reflects retention
    /// rather than any earlier tally.
    /// </summary>
    void IInstallerExecutionHost.ReportGenerationRetention()
    {
        reclaimedRuntimeBytes = 0;
        AddReclaimedRuntimeLog();
    }

    /// <summary>
    /// Runs on the worker thread. A preview run simulates the install; otherwise InstallerExecution
    /// runs with this form as its host. Cancellation and any other exception both start the
    /// terminal drain before recording failure, cancellation with the fixed cancelled message and
    /// other exceptions with their own message.
    /// </summary>
    private void RunInstallWorker()
    {
        RecordSessionMilestone(InstallerSessionMilestone.WORKER_BEGIN);
        try
        {
            interruption.Observe("worker-begin");
            if (options.PreviewMode)
            {
                previewRun = true;
                AddLog("预览模式：未配置真实下载包");
                RunPreviewInstall();
            }
            else
            {
                new InstallerExecution(installDir, options, Application.ExecutablePath,
                    createDesktopShortcut, createStartMenuShortcut, this).Run();
            }

            interruption.Observe("worker-complete");
            CompleteCommittedInstall();
        }
        catch (OperationCanceledException)
        {
            interruption.BeginTerminalDrain("terminal-cleanup");
            SetCompleted(false, "安装已取消");
        }
        catch (Exception ex) { interruption.BeginTerminalDrain("terminal-cleanup"); SetCompleted(false, ex.Message); }
    }

    // Success becomes terminal before this worker exits; the Windows
    // acceleration probe runs first when the install is interactive.
    private void CompleteCommittedInstall()
    {
        // The probe runs only for interactive, non-preview installs with system integration
        // enabled, and only when no cancel or close-on-terminal was requested. Skipped runs stay
        // Unchecked, which also suppresses the probe log line.
        WindowsAccelerationState observed = WindowsAccelerationState.Unchecked;
        if (!options.Silent && !options.PreviewMode && options.SystemIntegrationEnabled
            && !cancelRequested && !closeWhenTerminal)
        {
            // The terminal drain starts before the probe, and cancel is disarmed on the UI side
            // while the stage text changes.
            interruption.BeginTerminalDrain("acceleration-probe");
            Ui(() =>
            {
                installCancelArmed = false;
                currentStage = "正在检查 Windows 硬件加速";
            });
            observed = WindowsAccelerationSetup.Probe();
            // Automatic AEHD installation is attempted only when the probe offers it and the run
            // is not offline-only. Success requires return code 0 and one of the two installed
            // tags. Any other code except 1223 falls back to the WHPX probe.
            if (observed == WindowsAccelerationState.AehdNoRebootOffered && !options.OfflineOnly)
            {
                Ui(() => { currentStage = "正在配置硬件加速引擎（免重启）…"; });
                string aehdTag;
                int aehdRc = AehdWhqlDriverInstaller.Install("online", out aehdTag);
                AppendLogLine("AEHD_AUTO_INSTALL rc=" + aehdRc + " tag=" + aehdTag);
                if (aehdRc == 0 && (string.Equals(aehdTag, "AehdInstalled", StringComparison.Ordinal)
                        || string.Equals(aehdTag, "AehdAlreadyInstalled", StringComparison.Ordinal)))
                    observed = WindowsAccelerationState.AehdAutoEnabled;
                else if (aehdRc == 1223) // UAC declined — keep the no-reboot offer state
                    observed = WindowsAccelerationState.AehdNoRebootOffered;
                else
                    observed = WindowsAccelerationSetup.ProbeWhpxFallback();
            }
        }
        // The acceleration state and the success result are applied in one Ui callback, so the
        // result scene never renders success with a stale state.
        Ui(() =>
        {
            windowsAcceleration = observed;
            if (observed != WindowsAccelerationState.Unchecked)
                AppendLogLine("WINDOWS_ACCELERATION_PROBE state=" + observed);
            SetCompleted(true, "");
        });
    }

    // The button grant is the only way from an already-committed result into
    // Windows administration. The result surface remains usable on denial.
    private void BeginWindowsAccelerationSetup()
    {
        // Does nothing unless the install completed interactively, outside preview, with system
        // integration enabled, and the current state needs user action.
        if (!completed || options.Silent || options.PreviewMode || !options.SystemIntegrationEnabled
            || !WindowsAccelerationSetup.NeedsUserAction(windowsAcceleration))
            return;
        bool tryAehdFirst = windowsAcceleration == WindowsAccelerationState.AehdNoRebootOffered;
        // Switching to Enabling right away makes the button show its busy label before the thread
        // starts.
        windowsAcceleration = WindowsAccelerationState.Enabling;
        AppendLogLine("WINDOWS_ACCELERATION_SETUP authorized=true mode=" + (tryAehdFirst ? "aehd_no_reboot" : "whpx"));
        Invalidate();
        // Unlike the install threads, this is a background thread. The AEHD branch mirrors the
        // automatic path, but its fallback is Enable(true) rather than a probe. Return code 1223
        // restores the no-reboot offer.
        var thread = new Thread(() =>
        {
            WindowsAccelerationState result;
            if (tryAehdFirst && !options.OfflineOnly)
            {
                string manualTag;
                int manualRc = AehdWhqlDriverInstaller.Install("online", out manualTag);
                AppendLogLine("AEHD_MANUAL_INSTALL rc=" + manualRc + " tag=" + manualTag);
                if (manualRc == 0 && (string.Equals(manualTag, "AehdInstalled", StringComparison.Ordinal)
                        || string.Equals(manualTag, "AehdAlreadyInstalled", StringComparison.Ordinal)))
                    result = WindowsAccelerationState.AehdAutoEnabled;
                else
                    result = manualRc == 1223
                        ? WindowsAccelerationState.AehdNoRebootOffered
                        : WindowsAccelerationSetup.Enable(true);
            }
            else
            {
                result = WindowsAccelerationSetup.Enable(false);
            }
            // The final state replaces Enabling and is logged, so the note and button labels
            // update on the next paint.
            Ui(() =>
            {
                windowsAcceleration = result;
                AppendLogLine("WINDOWS_ACCELERATION_SETUP state=" + result);
                Invalidate();
            });
        }) { IsBackground = true };
        thread.Start();
    }
}
