/*
 * Helpers for the installer window, grouped around four jobs. The first is the cancel and close
 * flow, which works through the installing, cancelRequested and closeWhenTerminal flags and the
 * interruption object. The second finds package files, trying a local path first and otherwise
 * copying an entry out of a zip container with a durable flush and timing records. The third
 * covers staging-path checks, hashing, byte and time text, and asset loading. The last is a set of
 * drawing helpers that convert design pixels through scale, so every control is drawn in the same
 * proportions at any window size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

internal sealed partial class InstallerForm : Form, IInstallerExecutionHost
{
    /// <summary>
    /// Runs from the cancel button. It does nothing when no install is running or a cancel has
    /// already been accepted. If the interruption is already draining, it only arranges to close
    /// once a terminal state is reached.
    /// </summary>
    private void ConfirmCancel()
    {
        if (!installing) { return; }
        if (interruption.IsDraining)
        {
            RequestCloseAfterTerminal("cancel-button");
            return;
        }
        if (cancelRequested) { return; }
        // installing is checked again after the modal dialog, because the install can finish while
        // the question is on screen, and there would then be nothing left to cancel.
        if (MessageBox.Show(this, "确定要取消安装吗？已下载的临时文件会保留用于后续断点续传。", "取消安装", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes && installing)
        {
            // When the interruption refuses the cancellation, the cancel request becomes a
            // close-after-terminal request instead. In that case cancelRequested stays false.
            if (!interruption.TryRequestCancellation("cancel-button"))
            {
                RequestCloseAfterTerminal("cancel-button");
                return;
            }
            // Stage text is set and speed is zeroed so the remaining-time text falls back to "--".
            // Update forces a repaint now, not on the next message loop pass.
            cancelRequested = true;
            currentStage = "正在安全停止安装，请稍候";
            speedBytesPerSecond = 0;
            AddLog("用户请求取消安装");
            Invalidate();
            Update();
        }
    }

    /// <summary>
    /// Idempotent: repeated calls keep closeWhenTerminal true and refresh the stage text, but the
    /// log line is written only on the first call, when the flag was still false. entry only labels
    /// that log line.
    /// </summary>
    private void RequestCloseAfterTerminal(string entry)
    {
        bool first = !closeWhenTerminal;
        closeWhenTerminal = true;
        currentStage = "正在完成安全提交，完成后关闭";
        if (first) { AddLog("完成后关闭请求已受理：" + entry); }
        Invalidate();
        Update();
    }

    /// <summary>
    /// Runs from the window X. While the Windows acceleration state is Enabling, or while a close
    /// confirmation is already showing, it returns without doing anything, so one click cannot open
    /// a second dialog.
    /// </summary>
    private void RequestClose()
    {
        if (windowsAcceleration == WindowsAccelerationState.Enabling) { return; }
        if (closeConfirmationOpen) { return; }
        // 卸载中点窗口X 只标记"完成后关闭"，不弹框、不触发取消。
        if (uninstalling)
        {
            closeWhenTerminal = true;
            currentStage = "正在完成安全卸载，完成后关闭";
            Invalidate();
            Update();
            return;
        }
        // While installing, the order of checks matters. A draining interruption or an already
        // accepted cancel never shows the dialog; they only set closeWhenTerminal so the window
        // closes on its own later.
        if (installing)
        {
            if (interruption.IsDraining)
            {
                RequestCloseAfterTerminal("window-x");
                return;
            }
            if (cancelRequested)
            {
                closeWhenTerminal = true;
                currentStage = "正在安全停止安装，请稍候";
                speedBytesPerSecond = 0;
                Invalidate();
                Update();
                return;
            }
            // This flag blocks re-entry while the modal box is open. The finally block clears it
            // whatever answer was given.
            closeConfirmationOpen = true;
            try
            {
                if (MessageBox.Show(this, "安装正在进行，关闭会取消当前安装。确定关闭吗？", "99模拟器安装器", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { return; }
                // 用户确认弹框期间安装可能已经完成
                if (!installing) { Close(); return; }
                // Unlike ConfirmCancel, a successful request here sets both cancelRequested and
                // closeWhenTerminal, so the window closes by itself after the stop.
                if (!interruption.TryRequestCancellation("window-x"))
                {
                    RequestCloseAfterTerminal("window-x");
                    return;
                }
                cancelRequested = true;
                closeWhenTerminal = true;
                currentStage = "正在安全停止安装，请稍候";
                speedBytesPerSecond = 0;
                AddLog("窗口关闭请求已受理；到达安全终态后自动关闭");
                Invalidate();
                Update();
            }
            finally
            {
                closeConfirmationOpen = false;
                // Any pendingPreflightCompletion is taken and cleared before it is invoked, so it
                // runs at most once even if it calls back into this method. It runs on every path
                // out of the dialog, including No.
                var completion = pendingPreflightCompletion;
                pendingPreflightCompletion = null;
                if (completion != null) { completion(); }
            }
            return;
        }
        Close();
    }

    /// <summary>
    /// The dialog opens on the current installDir. Only an OK result replaces installDir and
    /// repaints; Cancel leaves it as it was.
    /// </summary>
    private void BrowseInstallDir()
    {
        using (var dialog = new FolderBrowserDialog())
        {
            dialog.Description = "选择 99模拟器安装位置";
            dialog.ShowNewFolderButton = true;
            dialog.SelectedPath = installDir;
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                installDir = dialog.SelectedPath;
                Invalidate();
            }
        }
    }

    /// <summary>
    /// Does nothing before completion, in a preview run, or when the acceleration state does not
    /// allow a launch.
    /// </summary>
    private void TryLaunchInstalledApp()
    {
        if (!completed || previewRun) { return; }
        if (!WindowsAccelerationSetup.CanLaunch(windowsAcceleration)) { return; }
        var fromRegistry = SystemIntegration.FindProductExe(installDir);
        // A non-null FindProductExe result is the only path tried. Otherwise the executable is
        // looked for at the install root and then under app. The first file that exists is
        // started.
        foreach (var exe in fromRegistry != null ? new[] { fromRegistry } : new[] { Path.Combine(installDir, "99模拟器.exe"), Path.Combine(installDir, "app", "99模拟器.exe") })
        {
            if (File.Exists(exe))
            {
                Process.Start(exe);
                return;
            }
        }
        // Reached only when no candidate file exists.
        MessageBox.Show(this, "主程序包尚未接入，当前无法启动正式程序。", "99模拟器安装器", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Sums the declared package sizes. One null package or one size of zero or less makes the
    /// whole total 0, meaning unknown. For example, sizes 100, 0 and 50 give 0, not 150. With total
    /// 0, BuildRemainingText shows "--".
    /// </summary>
    private void SetDownloadTotal(List<PackageInfo> packages)
    {
        long total = 0;
        foreach (var package in packages)
        {
            if (package == null || package.size <= 0)
            {
                total = 0;
                break;
            }
            total += package.size;
        }
        // Only the finished total is written to totalBytes, and that write goes through Ui.
        Ui(new MethodInvoker(delegate { totalBytes = total; }));
    }

    // 本地包路径优先；没有本地文件时才从单包内取一份。
    private string ResolveLocalPath(string url, string containerTarget, int boundedPackageIndex = -1, PreparedPayloadWorkspace workspace = null)
    {
        // ResolveLocalPackagePath returns "" for web URLs and for missing files, and that empty
        // result is what sends the call on to the container.
        var local = ResolveLocalPackagePath(url);
        if (!string.IsNullOrEmpty(local)) { return local; }
        return ExtractFromContainer(url, containerTarget, boundedPackageIndex, workspace);
    }

    /// <summary>
    /// Copies a zip entry into the target file and then calls Flush(true), which writes FileStream
    /// and operating-system buffers through to disk before the caller treats the file as complete.
    /// Both arguments are required.
    /// </summary>
    internal static void CopyContainerEntryDurably(Stream input, FileStream output)
    {
        if (input == null) { throw new ArgumentNullException("input"); }
        if (output == null) { throw new ArgumentNullException("output"); }
        var observer = InstallerPerformanceDiagnostics.Snapshot();
        // With no diagnostics observer, the framework copy runs with a 1 MiB buffer. With an
        // observer, a manual 80 KiB loop times reads and writes separately, and each time is
        // reported against the total byte count.
        if (observer == null) { input.CopyTo(output, 1048576); }
        else
        {
            var buffer = new byte[81920];
            long readTicks = 0;
            long writeTicks = 0;
            long bytes = 0;
            while (true)
            {
                long readStart = Stopwatch.GetTimestamp();
                int count = input.Read(buffer, 0, buffer.Length);
                readTicks += Stopwatch.GetTimestamp() - readStart;
                // A read returning 0 marks the end of the entry stream. Only bytes actually read
                // are written and counted.
                if (count == 0) { break; }
                long writeStart = Stopwatch.GetTimestamp();
                output.Write(buffer, 0, count);
                writeTicks += Stopwatch.GetTimestamp() - writeStart;
                bytes += count;
            }
            InstallerPerformanceDiagnostics.RecordElapsed(observer, "container-materialization", "zip-extract-read", readTicks, bytes);
            InstallerPerformanceDiagnostics.RecordElapsed(observer, "container-materialization", "target-write", writeTicks, bytes);
        }
        long start = InstallerPerformanceDiagnostics.Start(observer);
        output.Flush(true);
        InstallerPerformanceDiagnostics.Record(observer, "container-materialization", "durable-flush", start, 1);
    }

    /// <summary>
    /// Returns the full destination path on success. It returns "" for a blank or rooted entry
    /// name, a blank destination, no container holding the entry, a missing entry, or any
    /// exception. A rooted entry name is rejected before any archive is opened.
    /// </summary>
    private string ExtractFromContainer(string entryName, string destination, int boundedPackageIndex = -1, PreparedPayloadWorkspace workspace = null)
    {
        if (string.IsNullOrWhiteSpace(entryName)) { return ""; }
        if (Path.IsPathRooted(entryName)) { return ""; }
        if (string.IsNullOrWhiteSpace(destination)) { return ""; }
        var observer = InstallerPerformanceDiagnostics.Snapshot();
        long measureStart = InstallerPerformanceDiagnostics.Start(observer);
        long logical = 0;
        try
        {
            long preflightStart = InstallerPerformanceDiagnostics.Start(observer);
            var assemblyDir = Path.GetDirectoryName(Application.ExecutablePath);
            // The candidate container from options is used when it holds the entry. Otherwise a
            // container is searched for next to the executable.
            var container = InstallerOptions.ContainerContainsEntry(options.CandidateContainerPath, entryName)
                ? options.CandidateContainerPath
                : InstallerOptions.FindContainerContaining(assemblyDir, entryName);
            if (string.IsNullOrEmpty(container))
            {
                InstallerPerformanceDiagnostics.Record(observer, "container-materialization", "zip-preflight", preflightStart, 0);
                return "";
            }
            var fullDestination = Path.GetFullPath(destination);
            var destinationParent = GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(fullDestination));
            // For a bounded package index, the destination must be exactly
            // TransactionArchiveFileName(index) in its parent directory. The names are compared
            // without regard to case. The exception thrown here is caught below, so the caller
            // sees "" and a log line.
            if (boundedPackageIndex >= 0)
            {
                var expected = Path.Combine(destinationParent, PayloadPathBudget.TransactionArchiveFileName(boundedPackageIndex));
                if (!string.Equals(fullDestination, expected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("PAYLOAD_CONTAINER_TARGET_NAME_INVALID");
                }
            }
            using (var archive = ZipFile.OpenRead(container))
            {
                var entry = archive.GetEntry(entryName);
                // logical holds the uncompressed entry length, clamped to 0 or more. The finally
                // block reports it for the measurement window even when the extraction fails.
                logical = entry == null ? 0 : Math.Max(0L, entry.Length);
                InstallerPerformanceDiagnostics.Record(observer, "container-materialization", "zip-preflight", preflightStart, entry != null ? 1L : 0L);
                if (entry == null) { return ""; }
                SetStage("正在读取本地安装包：" + entryName);
                AddLog("从单包取出" + entryName + "...");
                using (var input = entry.Open())
                using (var output = OpenOwnedDownloadTarget(fullDestination, false, workspace))
                {
                    CopyContainerEntryDurably(input, output);
                }
            }
            // The file identity is captured only after the streams are disposed and the data has
            // been flushed.
            GenerationFileIdentity.CaptureImmutableFile(fullDestination, "container-materialization");
            return fullDestination;
        }
        catch (Exception ex)
        {
            AddLog("单包读取失败：" + ex.Message);
            return "";
        }
        finally
        {
            // The measurement window is recorded on every exit, including early returns and
            // failures.
            InstallerPerformanceDiagnostics.Record(observer, "container-materialization", "measurement-window", measureStart, logical);
        }
    }

    // 判断路径是否位于任一进程的暂存目录下
    internal static bool IsAnyOwnedStagingPath(string path)
    {
        // Both inputs are made absolute with GetFullPath, and the temp directory is the staging
        // parent. A malformed path makes GetFullPath throw, which is reported as false.
        try
        {
            int pid;
            return TryGetOwnedStagingPid(Path.GetFullPath(path), Path.GetFullPath(Path.GetTempPath()), out pid);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same test as IsAnyOwnedStagingPath, but the caller supplies already resolved paths, and
    /// these are neither normalized nor guarded against exceptions.
    /// </summary>
    internal static bool IsAnyOwnedStagingPhysicalPath(string physicalPath, string physicalTempRoot)
    {
        int pid;
        return TryGetOwnedStagingPid(physicalPath, physicalTempRoot, out pid);
    }

    /// <summary>
    /// Slashes are unified and trailing separators trimmed. The path must then lie strictly below
    /// the parent, and the parent + "\\" prefix stops "C:\TempX" from matching "C:\Temp". Only the
    /// first segment under the parent counts: it must be StagingPrefix followed by digits. For
    /// example, parent C:\Temp and path C:\Temp\&lt;StagingPrefix&gt;42\a\b give pid 42.
    /// </summary>
    private static bool TryGetOwnedStagingPid(string path, string stagingParent, out int pid)
    {
        pid = 0;
        var normalizedPath = (path ?? "").Replace('/', '\\').TrimEnd('\\');
        var normalizedParent = (stagingParent ?? "").Replace('/', '\\').TrimEnd('\\');
        if (normalizedPath.Length <= normalizedParent.Length || normalizedParent.Length == 0 || !normalizedPath.StartsWith(normalizedParent + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var relative = normalizedPath.Substring(normalizedParent.Length + 1);
        int separator = relative.IndexOf('\\');
        var topName = separator < 0 ? relative : relative.Substring(0, separator);
        if (!topName.StartsWith(StagingPrefix, StringComparison.OrdinalIgnoreCase)) { return false; }
        // NumberStyles.None allows only digits, so a sign, spaces or an empty suffix all fail and
        // leave pid at 0.
        return int.TryParse(topName.Substring(StagingPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out pid);
    }

    // 从本地文件或文件路径 URL 得到安装包路径，URL 为空或本身就是网址时返回空串
    public static string ResolveLocalPackagePath(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) { return ""; }
        Uri uri;
        try
        {
            // Errors while probing next to the executable are swallowed, so the later checks still
            // run.
            if (!Path.IsPathRooted(url))
            {
                var exeDir = Path.GetDirectoryName(Application.ExecutablePath);
                if (!string.IsNullOrEmpty(exeDir))
                {
                    var candidate = Path.Combine(exeDir, url);
                    if (File.Exists(candidate)) { return Path.GetFullPath(candidate); }
                }
            }
        }
        catch
        {
        }
        if (File.Exists(url)) { return Path.GetFullPath(url); }
        if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsFile && File.Exists(uri.LocalPath))
        {
            return uri.LocalPath;
        }
        return "";
    }

    // 取 URL 最后一段作为文件名，取不到时退回包 id。
    private string BuildPackageFileName(PackageInfo package)
    {
        string fileName = "";
        Uri uri;
        if (Uri.TryCreate(package.url, UriKind.Absolute, out uri))
        {
            fileName = Path.GetFileName(uri.LocalPath);
        }
        else
        {
            fileName = Path.GetFileName(package.url);
        }
        // A URL ending in "/" gives an empty name, so the name falls back to the canonical package
        // id plus ".pkg".
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = SafeId(package) + ".pkg";
        }
        return fileName;
    }

    private static string ComputeSha256(string path)
    {
        return ComputeSha256(path, null, null);
    }

    /// <summary>
    /// Opens the file read-only and disposes it after hashing.
    /// </summary>
    private static string ComputeSha256(string path, Action<string> observer, string phase)
    {
        using (var stream = File.OpenRead(path))
        {
            return ComputeSha256(stream, observer, phase);
        }
    }

    private static string ComputeSha256(Stream stream)
    {
        return ComputeSha256(stream, null, null);
    }

    /// <summary>
    /// Every overload ends here, so each hash is computed by GenerationHash.Stream.
    /// </summary>
    private static string ComputeSha256(Stream stream, Action<string> observer, string phase)
    {
        return GenerationHash.Stream(stream, observer, phase);
    }

    /// <summary>
    /// Shows "--" when speed is 1 B/s or less or nothing remains. This also covers an unknown total
    /// of 0. Under 60 seconds the value is rounded to seconds, otherwise to minutes, with a floor
    /// of 1. For example, 90 MB left at 1 MB/s is 90 s, shown as 2 minutes.
    /// </summary>
    private string BuildRemainingText()
    {
        if (speedBytesPerSecond <= 1 || totalBytes <= downloadedBytes) { return "剩余约 --"; }
        // speedBytesPerSecond is positive here, so the division cannot be by zero.
        double seconds = (totalBytes - downloadedBytes) / speedBytesPerSecond;
        if (seconds < 60)
        {
            return "剩余约 " + Math.Max(1, (int)Math.Round(seconds)).ToString(CultureInfo.InvariantCulture) + " 秒";
        }
        return "剩余约 " + Math.Max(1, (int)Math.Round(seconds / 60)).ToString(CultureInfo.InvariantCulture) + " 分钟";
    }

    /// <summary>
    /// Uses binary units with one decimal and the invariant culture. For example, 1536 gives "1.5
    /// KB" and 1073741824 gives "1.0 GB". Values under 1024 are shown as whole bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1073741824L)
        {
            return (bytes / 1024d / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }
        if (bytes >= 1048576L)
        {
            return (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }
        if (bytes >= 1024L)
        {
            return (bytes / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
        }
        return bytes.ToString(CultureInfo.InvariantCulture) + " B";
    }

    /// <summary>
    /// Uses the name, then the id, then a generic label. It never returns null or blank text.
    /// </summary>
    public string SafeName(PackageInfo package)
    {
        if (package == null) { return "安装包"; }
        if (!string.IsNullOrWhiteSpace(package.name)) { return package.name; }
        if (!string.IsNullOrWhiteSpace(package.id)) { return package.id; }
        return "安装包";
    }

    private string SafeId(PackageInfo package)
    {
        return GenerationPackageSet.RequireCanonicalId(package == null ? null : package.id);
    }

    // 单引号按 PowerShell 双写规则转义
    private static string EscapePowerShell(string value)
    {
        // Makes the value fit inside a single-quoted PowerShell string. For example, it's becomes
        // it''s. value must not be null.
        return value.Replace("'", "''");
    }

    // 找不到 assets 目录里的横幅就返回空串
    private string FindBrandPanel()
    {
        // Candidates are tried in order: the base directory's assets, the parent's assets, then
        // two paths under the current directory. The first existing file wins.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        foreach (var candidate in new[]
        {
            Path.Combine(baseDir, "assets", "installer-brand-panel.png"),
            Path.Combine(baseDir, "..", "assets", "installer-brand-panel.png"),
            Path.Combine(Environment.CurrentDirectory, "design", "installer-flow", "installer-brand-panel.png"),
            Path.Combine(Environment.CurrentDirectory, "assets", "installer-brand-panel.png")
        })
        {
            var full = Path.GetFullPath(candidate);
            if (File.Exists(full)) { return full; }
        }
        return "";
    }

    // 优先读嵌入资源里的 logo，退回 assets 目录
    private Image LoadAppLogo()
    {
        try
        {
            // The embedded resource is tried first. The decoded image is copied into a new Bitmap,
            // so it stays valid after the stream is disposed.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app-logo.png"))
            {
                if (stream != null)
                {
                    using (var image = Image.FromStream(stream))
                    {
                        return new Bitmap(image);
                    }
                }
            }
        }
        catch
        {
        }
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Unreadable or undecodable files are skipped. Returns null when no source works, so
        // callers must handle a missing logo.
        foreach (var candidate in new[] { Path.Combine(baseDir, "assets", "app-logo.png"), Path.Combine(baseDir, "..", "assets", "app-logo.png") })
        {
            try
            {
                var full = Path.GetFullPath(candidate);
                if (!File.Exists(full)) { continue; }
                using (var image = Image.FromFile(full))
                {
                    return new Bitmap(image);
                }
            }
            catch
            {
            }
        }
        return null;
    }

    // 找不到图标文件时退回本安装器自身的关联图标
    private Icon LoadInstallerIcon()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        foreach (var candidate in new[]
        {
            Path.Combine(baseDir, "assets", "installer-icon.ico"),
            Path.Combine(baseDir, "..", "assets", "installer-icon.ico"),
            Path.Combine(Environment.CurrentDirectory, "resources", "assets", "brand", "installer-icon.ico")
        })
        {
            var full = Path.GetFullPath(candidate);
            if (File.Exists(full))
            {
                try
                {
                    // new Icon(icon, icon.Size) makes a separate copy, so the file-backed icon can
                    // be disposed. A file that fails to load moves on to the next candidate.
                    using (var icon = new Icon(full))
                    {
                        return new Icon(icon, icon.Size);
                    }
                }
                catch
                {
                }
            }
        }
        try
        {
            // Falls back to the icon associated with the running executable, or null if that also
            // fails.
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            return null;
        }
    }

    // ------------------------------------------------------------------
    // 绘制基元：把设计稿 px 按缩放比例换算成窗口坐标。
    // ------------------------------------------------------------------

    private int D(float value)
    {
        // Math.Round defaults to rounding halves to even. At scale 1.5, D(3) = Round(4.5) = 4 and
        // D(5) = Round(7.5) = 8.
        return (int)Math.Round(value * scale);
    }

    private System.Drawing.Rectangle R(float x, float y, float w, float h)
    {
        return new System.Drawing.Rectangle(D(x), D(y), D(w), D(h));
    }

    private Font FontPx(float px, FontStyle style)
    {
        // Font size is given in pixels and never drops below 8 px, however small scale gets.
        return new Font("Microsoft YaHei UI", Math.Max(8, px * scale), style, GraphicsUnit.Pixel);
    }

    private void DrawText(Graphics g, string text, Font font, Color color, System.Drawing.Rectangle rect, ContentAlignment alignment)
    {
        // Long text is cut with an ellipsis. NoPrefix keeps "&" literal. Any alignment other than
        // MiddleCenter or MiddleRight is drawn left-aligned and vertically centered.
        TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        if (alignment == ContentAlignment.MiddleCenter)
        {
            flags |= TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
        }
        else if (alignment == ContentAlignment.MiddleRight)
        {
            flags |= TextFormatFlags.Right | TextFormatFlags.VerticalCenter;
        }
        else
        {
            flags |= TextFormatFlags.VerticalCenter;
        }
        TextRenderer.DrawText(g, text, font, rect, color, flags);
    }

    // 不加省略号、不裁剪，让文字按自然宽度绘制。
    private void DrawTextNoClip(Graphics g, string text, Font font, Color color, System.Drawing.Rectangle rect, ContentAlignment alignment)
    {
        // Uses the same alignment mapping as DrawText, but text may spill outside rect.
        TextFormatFlags flags = TextFormatFlags.NoClipping | TextFormatFlags.NoPrefix;
        if (alignment == ContentAlignment.MiddleCenter)
        {
            flags |= TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
        }
        else if (alignment == ContentAlignment.MiddleRight)
        {
            flags |= TextFormatFlags.Right | TextFormatFlags.VerticalCenter;
        }
        else
        {
            flags |= TextFormatFlags.VerticalCenter;
        }
        TextRenderer.DrawText(g, text, font, rect, color, flags);
    }

    // 用 GenericTypographic 无缩进量度后，把符号居中画在目标区域内。
    private void DrawCenteredGlyph(Graphics g, string text, Font font, Color color, System.Drawing.Rectangle rect)
    {
        using (var brush = new SolidBrush(color))
        using (var fmt = (StringFormat)StringFormat.GenericTypographic.Clone())
        {
            // GenericTypographic measures without padding, and MeasureTrailingSpaces counts
            // trailing spaces. The measured box therefore matches the ink closely enough to center
            // it. The result is then moved one scaled pixel right and one up.
            fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            var measured = g.MeasureString(text, font, rect.Size, fmt);
            float left = rect.Left + (rect.Width - measured.Width) / 2f + D(1);
            float top = rect.Top + (rect.Height - measured.Height) / 2f - D(1);
            g.DrawString(text, font, brush, left, top, fmt);
        }
    }

    private void DrawInputBox(Graphics g, System.Drawing.Rectangle rect, string text)
    {
        using (var fill = new LinearGradientBrush(rect, Color.FromArgb(60, 10, 23, 43), Color.FromArgb(36, 7, 16, 31), 90f))
        using (var pen = new Pen(Color.FromArgb(90, 78, 95, 125), D(1)))
        using (var font = FontPx(22, FontStyle.Regular))
        {
            g.FillRoundedRectangle(fill, rect, D(6));
            g.DrawRoundedRectangle(pen, rect, D(6));
            using (var shine = new Pen(Color.FromArgb(34, 180, 214, 255), D(1)))
            {
                g.DrawLine(shine, rect.Left + D(8), rect.Top + D(1), rect.Right - D(8), rect.Top + D(1));
            }
            // The text area is inset 18 design px from the left and ends 10 px before the right
            // edge.
            DrawText(g, text, font, Color.FromArgb(190, 199, 213), new System.Drawing.Rectangle(rect.Left + D(18), rect.Top, rect.Width - D(28), rect.Height), ContentAlignment.MiddleLeft);
        }
    }

    private void DrawCheckbox(Graphics g, System.Drawing.Rectangle box, bool checkedValue, string label, bool muted)
    {
        DrawCheckBoxGlyph(g, box, checkedValue);
        using (var font = FontPx(22, FontStyle.Regular))
        {
            Color color = muted ? Color.FromArgb(160, 170, 188) : Color.FromArgb(216, 224, 238);
            // Converting box.Left and box.Top back to design px by dividing by scale lets R
            // rescale them. The label starts 42 px right of the box and 6 px above it.
            DrawText(g, label, font, color, R(box.Left / scale + 42, box.Top / scale - 6, 600, 48), ContentAlignment.MiddleLeft);
        }
    }

    private void DrawCheckBoxGlyph(Graphics g, System.Drawing.Rectangle box, bool checkedValue)
    {
        using (var fill = new SolidBrush(checkedValue ? Color.FromArgb(38, 148, 255) : Color.FromArgb(18, 28, 48)))
        using (var pen = new Pen(checkedValue ? Color.FromArgb(78, 190, 255) : Color.FromArgb(84, 98, 126), D(1)))
        {
            g.FillRoundedRectangle(fill, box, D(5));
            g.DrawRoundedRectangle(pen, box, D(5));
        }
        // Tick points are fixed design-px offsets from the box corners, so the mark is placed for
        // boxes drawn at the expected size.
        if (checkedValue)
        {
            using (var tick = new Pen(Color.White, D(3)))
            {
                tick.StartCap = LineCap.Round;
                tick.EndCap = LineCap.Round;
                g.DrawLine(tick, box.Left + D(8), box.Top + D(16), box.Left + D(14), box.Top + D(23));
                g.DrawLine(tick, box.Left + D(14), box.Top + D(23), box.Right - D(7), box.Top + D(8));
            }
        }
    }

    // 灰色轮廓按钮，可选在左侧画齿轮图标。
    private void DrawOutlineButton(Graphics g, System.Drawing.Rectangle rect, string text, bool withGear)
    {
        using (var fill = new LinearGradientBrush(rect, Color.FromArgb(48, 17, 31, 54), Color.FromArgb(31, 9, 19, 38), 90f))
        using (var pen = new Pen(Color.FromArgb(145, 132, 151, 181), D(1)))
        using (var font = FontPx(26, FontStyle.Bold))
        {
            g.FillRoundedRectangle(fill, rect, D(6));
            g.DrawRoundedRectangle(pen, rect, D(6));
            System.Drawing.Rectangle textRect = rect;
            // With a gear, a 32 px icon sits 40 px from the left edge, vertically centered, and
            // the centered text area moves to start at 78 px.
            if (withGear)
            {
                DrawGear(g, new System.Drawing.Rectangle(rect.Left + D(40), rect.Top + (rect.Height / 2) - D(16), D(32), D(32)));
                textRect = new System.Drawing.Rectangle(rect.Left + D(78), rect.Top, rect.Width - D(90), rect.Height);
            }
            DrawText(g, text, font, Color.FromArgb(218, 226, 240), textRect, ContentAlignment.MiddleCenter);
        }
    }

    private void DrawPrimaryButton(Graphics g, System.Drawing.Rectangle rect, string text)
    {
        using (var fill = new LinearGradientBrush(rect, Color.FromArgb(25, 95, 255), Color.FromArgb(27, 220, 235), 0f))
        using (var pen = new Pen(Color.FromArgb(120, 95, 238, 255), D(2)))
        using (var font = FontPx(30, FontStyle.Bold))
        {
            // The glow is drawn first, 4 px outside the button, so the fill painted afterwards
            // covers its inner part.
            var glowRect = new System.Drawing.Rectangle(rect.Left - D(4), rect.Top - D(4), rect.Width + D(8), rect.Height + D(8));
            using (var glow = new Pen(Color.FromArgb(35, 28, 210, 255), D(6)))
            {
                g.DrawRoundedRectangle(glow, glowRect, D(9));
            }
            g.FillRoundedRectangle(fill, rect, D(7));
            g.DrawRoundedRectangle(pen, rect, D(7));
            // The label always gets "  > " appended.
            DrawText(g, text + "  > ", font, Color.White, rect, ContentAlignment.MiddleCenter);
        }
    }

    private void DrawDangerButton(Graphics g, System.Drawing.Rectangle rect, string text)
    {
        using (var fill = new LinearGradientBrush(rect, Color.FromArgb(225, 18, 58), Color.FromArgb(72, 36, 91), 0f))
        using (var pen = new Pen(Color.FromArgb(220, 255, 58, 100), D(2)))
        using (var font = FontPx(29, FontStyle.Bold))
        {
            g.FillRoundedRectangle(fill, rect, D(7));
            g.DrawRoundedRectangle(pen, rect, D(7));
            DrawText(g, text, font, Color.White, rect, ContentAlignment.MiddleCenter);
        }
    }

    private void DrawDivider(Graphics g, int x1, int y, int x2)
    {
        using (var pen = new Pen(Color.FromArgb(48, 80, 96, 122), D(1)))
        {
            g.DrawLine(pen, D(x1), D(y), D(x2), D(y));
        }
    }

    /// <summary>
    /// pct is expected to be 0 to 100. The fill width is the inner width times pct / 100 in integer
    /// arithmetic, with a minimum of D(8). For example, at scale 1 with width 406: 400 * 50 / 100 =
    /// 200, and 0% still shows 8 px.
    /// </summary>
    private void DrawProgressBar(Graphics g, System.Drawing.Rectangle rect, int pct)
    {
        using (var track = new LinearGradientBrush(rect, Color.FromArgb(58, 13, 28, 50), Color.FromArgb(34, 7, 16, 32), 90f))
        using (var border = new Pen(Color.FromArgb(90, 88, 108, 138), D(1)))
        {
            // A corner radius of half the height gives a fully rounded pill shape.
            g.FillRoundedRectangle(track, rect, rect.Height / 2);
            g.DrawRoundedRectangle(border, rect, rect.Height / 2);
        }
        var bar = new System.Drawing.Rectangle(rect.Left + D(3), rect.Top + D(3), Math.Max(D(8), (rect.Width - D(6)) * pct / 100), rect.Height - D(6));
        using (var fill = new LinearGradientBrush(bar, Color.FromArgb(40, 230, 245), Color.FromArgb(99, 88, 255), 0f))
        {
            g.FillRoundedRectangle(fill, bar, bar.Height / 2);
        }
        using (var shine = new Pen(Color.FromArgb(80, 245, 255, 255), D(1)))
        {
            g.DrawLine(shine, bar.Left + D(8), bar.Top + D(3), bar.Right - D(8), bar.Top + D(3));
        }
    }

    // 任务状态图标：已完成画勾选框，进行中画圆弧，其余画时钟。
    private void DrawTaskIcon(Graphics g, System.Drawing.Rectangle rect, string status)
    {
        // The status strings are compared exactly. Anything other than the two known values gets
        // the clock icon.
        if (status == "已完成")
        {
            DrawCheckBoxGlyph(g, rect, true);
            return;
        }
        if (status == "进行中")
        {
            using (var arc = new Pen(Color.FromArgb(40, 168, 255), D(4)))
            {
                // The arc starts at -70 degrees and sweeps 270 degrees, leaving a gap in the
                // circle.
                g.DrawArc(arc, rect, -70f, 270f);
            }
        }
        else
        {
            using (var pen = new Pen(Color.FromArgb(118, 130, 151), D(2)))
            {
                g.DrawEllipse(pen, rect);
                // The clock hands go from the center up to 8 px below the top, and from the center
                // toward the lower right.
                g.DrawLine(pen, rect.Left + rect.Width / 2, rect.Top + D(8), rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
                g.DrawLine(pen, rect.Left + rect.Width / 2, rect.Top + rect.Height / 2, rect.Right - D(8), rect.Bottom - D(9));
            }
        }
    }
}
