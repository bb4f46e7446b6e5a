/*
 * Installs the product's payload packages and reports progress to the form while it does so.
 * RunPreviewInstall only animates the task list and progress bar and writes nothing.
 * RunManifestInstall works in place: for each package it downloads, verifies and extracts, then
 * publishes the retained runtimes, cleans up, adds system integrations and writes a receipt. The
 * transactional path runs in two steps. PreparePayloadsBeforeTransaction fills a workspace outside
 * the install root with one entry per package, and MovePreparedPayloadsIntoTransaction then moves
 * those entries into the transaction's download directory and verifies them. DownloadPackage is
 * shared by both paths, and it may replace options.RemoteContainer, which changes the download
 * source for every later package.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

internal sealed partial class InstallerForm : Form, IInstallerExecutionHost {
    /// <summary>
    /// Checks only the install-root selection, since there is no manifest. It then walks tasks 0 to
    /// 5 with fixed sleeps and invented byte counts. SleepWithCancel and ThrowIfCanceled are the
    /// only points where a cancel can stop it.
    /// </summary>
    private void RunPreviewInstall() {
        string pathBudgetError = PayloadPathBudget.ValidateInstallRootSelection(installDir);
        if (pathBudgetError != null) {
            throw new InvalidOperationException(pathBudgetError);
        }
        SetTask(0, "进行中");
        SleepWithCancel(350);
        AddLog("正在检查安装目录...");
        AddLog("预览模式：不会写入用户选择的安装目录");
        SetTask(0, "已完成");
        SetProgress(8, "准备安装环境");
        SetTask(1, "进行中");
        SetStage("正在下载运行环境");
        for (int i = 0; i <= 100; i += 2) {
            ThrowIfCanceled();
            int downloadPercent = i;
            // Maps download percent 0..100 onto overall progress 8..68. For example, i=50 gives
            // 8+30=38, i=2 gives 8+Round(1.2)=9, and i=100 gives 68.
            int overallPercent = 8 + (int)Math.Round(downloadPercent * 0.6);
            // Fakes a fixed total of 1,900,000,000 bytes, so at 34% downloaded is 646,000,000.
            long downloaded = (long)(1900000000L * (downloadPercent / 100.0));
            // downloadPercent, overallPercent and downloaded are declared inside the loop, so each
            // queued UI delegate captures its own values rather than the loop's final ones.
            Ui(delegate {
                // A cancel that arrives after the delegate was queued leaves the fields untouched.
                if (cancelRequested) return;
                progress = Math.Min(68, overallPercent);
                totalBytes = 1900000000L;
                downloadedBytes = downloaded;
                speedBytesPerSecond = 8500000;
                currentStage = "正在下载运行环境";
                // The loop steps by 2, so each of the even milestones 10, 20, 34 and 68 is reached
                // exactly once.
                if (downloadPercent == 10) AppendLogLine("正在连接下载节点...");
                if (downloadPercent == 20) AppendLogLine("开始下载运行环境...");
                if (downloadPercent == 34) AppendLogLine("已启用断点续传");
                if (downloadPercent == 68) AppendLogLine("下载进度 68%");
            });
            SleepWithCancel(70);
        }
        SetTask(1, "已完成");
        SetProgress(68, "下载运行环境完成");
        SetTask(2, "进行中");
        SetProgress(72, "正在校验安装文件");
        AddLog("等待文件校验");
        SleepWithCancel(650);
        AddLog("SHA256 校验通过");
        SetTask(2, "已完成");
        SetProgress(76, "校验安装文件完成");
        SetTask(3, "进行中");
        SetProgress(80, "正在解压运行环境");
        AddLog("正在解压运行环境...");
        SleepWithCancel(900);
        AddLog("运行环境解压完成");
        SetTask(3, "已完成");
        SetProgress(88, "解压运行环境完成");
        SetTask(4, "进行中");
        SetProgress(91, "正在校验并切换完整版本");
        SleepWithCancel(500);
        AddLog("运行环境配置完成");
        SetTask(4, "已完成");
        SetProgress(95, "配置运行环境完成");
        SetTask(5, "进行中");
        SetProgress(97, "正在完成安装设置与安全校验");
        SleepWithCancel(450);
        AddLog("快捷方式创建完成");
        SetTask(5, "已完成");
        SetProgress(99, "创建快捷方式完成");
    }

    /// <summary>
    /// Every validation comes before any directory is created: the manifest contents, the path
    /// budget, the generation plans, free disk space and the target. A bad manifest or target
    /// therefore throws without touching the disk.
    /// </summary>
    private void RunManifestInstall() {
        SetTask(0, "进行中");
        AddLog("正在读取安装清单...（来源：" + options.ManifestSource + "）");
        var manifest = InstallerExecution.LoadManifest(options.Manifest);
        ArchiveFileManifestVerifier.HydrateFromOptions(manifest, options);
        var problems = InstallGuards.ValidateManifest(manifest);
        if (problems.Count > 0) {
            throw new InvalidOperationException("安装清单不合格：" + string.Join("；", problems.ToArray()));
        }
        string pathBudgetError = PayloadPathBudget.ValidateInstallRoot(installDir, manifest);
        if (pathBudgetError != null) {
            throw new InvalidOperationException(pathBudgetError);
        }
        List<PackageInfo> packages = manifest.GetPackages();
        GenerationPackageSet.RequireValid(InstallerExecution.BuildGenerationPlans(packages));
        // Requires at least 8 GB. For example, minDiskGb=20 gives 21,474,836,480 bytes, while 0 or
        // 5 falls back to 8 GB.
        long requiredDisk = Math.Max(8L, manifest.minDiskGb) * 1024L * 1024L * 1024L;
        requiredDiskBytes = requiredDisk;
        installedVersion = manifest.version ?? "";
        string targetProblem = InstallGuards.ValidateInstallTarget(installDir, requiredDisk);
        if (targetProblem != null) {
            throw new InvalidOperationException(targetProblem);
        }
        SetDownloadTotal(packages);
        // The install root and temp\downloads are created only after all the checks above have
        // passed.
        Directory.CreateDirectory(installDir);
        string downloadDir = Path.Combine(installDir, "temp", "downloads");
        Directory.CreateDirectory(downloadDir);

        // 0 核对清单 → 完成
        SetTask(0, "已完成");
        SetProgress(8, "准备安装环境");

        // 逐个包：下载 → 完整性校验 → 解压；runtime 与 images 全部成功后才发布
        long completedOffset = 0;
        // Captured before any extraction. Publish is reached only if every package downloads,
        // verifies and extracts, because any throw in the loop skips it.
        var retention = RuntimeRetention.Capture(installDir, packages, AddLog);
        for (int i = 0; i < packages.Count; i++) {
            PackageInfo package = packages[i];
            ThrowIfCanceled();
            SetTask(1, "进行中");
            string downloadedPath = DownloadPackage(package, downloadDir, completedOffset);
            SetTask(1, "已完成");
            SetProgress(68, "安装包获取完成");
            SetTask(2, "进行中");
            SetProgress(72, "正在校验安装文件");
            // One automatic retry: any verification failure other than cancellation downloads the
            // package again and verifies once more. A second failure propagates, and cancellation
            // is rethrown unchanged.
            try {
                VerifyPackage(package, downloadedPath);
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception) {
                AddLog("校验失败，自动重新获取" + SafeName(package) + "...");
                downloadedPath = DownloadPackage(package, downloadDir, completedOffset);
                VerifyPackage(package, downloadedPath);
            }
            // Adds the actual file length, not the manifest size. Math.Max keeps the offset from
            // going down.
            completedOffset += Math.Max(0L, new FileInfo(downloadedPath).Length);
            SetTask(2, "已完成");
            SetProgress(76, "校验安装文件完成");
            SetTask(3, "进行中");

            SetProgress(80, "正在解压" + SafeName(package));
            // Extraction is followed right away by a runtime identity check for the same package,
            // before the next package is fetched.
            ExtractPackage(package, downloadedPath, installDir);
            VerifyRuntimeIdentity(package, installDir);
            SetTask(3, "已完成");
            SetProgress(88, "解压运行环境完成");
        }
        retention.Publish();

        SetTask(4, "进行中");
        SetProgress(91, "正在校验并切换完整版本");

        AddLog("正在创建目录骨架...");
        InstallGuards.CreateSkeleton(installDir);
        AddLog("正在清理下载缓存...");
        // Cache removal is best effort, so a leftover or locked file cannot fail an install that
        // has otherwise finished.
        try { Directory.Delete(downloadDir, true); } catch { }
        try {
            // Removes both the staging directory under StagingDirName and temp\staging. Errors are
            // ignored for the same reason as above.
            string stagingDir = Path.Combine(installDir, StagingDirName);
            if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
            string legacyStaging = Path.Combine(installDir, "temp", "staging");
            if (Directory.Exists(legacyStaging)) Directory.Delete(legacyStaging, true);
        } catch { }
        SetTask(4, "已完成");
        SetProgress(95, "配置运行环境完成");
        SetTask(5, "进行中");
        SetProgress(97, "正在完成安装设置与安全校验");
        // Integrations are added before the receipt is written, so the receipt is the last step
        // that records the install.
        PublishSystemIntegrations(manifest.version);
        CommitInstallReceipt(manifest, packages, retention);
        // 5 创建快捷方式 → 完成
        SetTask(5, "已完成");
        SetProgress(99, "安装完成");
    }

    /// <summary>
    /// Writes the receipt first and only then prunes runtimes from the retention, so older runtimes
    /// are removed only once a receipt exists. The bytes pruned are stored for
    /// ReclaimedRuntimeText.
    /// </summary>
    private void CommitInstallReceipt(
        InstallerManifest manifest,
        List<PackageInfo> packages,
        RuntimeRetention retention) {
        InstallGuards.WriteReceipt(installDir, manifest, packages);
        AddLog("安装回执已写入 install\\receipt.json");
        reclaimedRuntimeBytes = retention.PruneAfterReceipt();
        AddReclaimedRuntimeLog();
    }

    /// <summary>
    /// Any exception from a single integration step is logged and the install continues.
    /// ObserveInterruption marks a checkpoint before and after each step.
    /// </summary>
    private void PublishSystemIntegrations(string productVersion) {
        try {
            ObserveInterruption("system-integration-drain");
            SystemIntegration.WriteUninstaller(installDir);
            ObserveInterruption("system-integration-drain");
            AddLog("卸载程序已写入");
        } catch (Exception unEx) {
            AddLog("卸载程序写入失败（不影响主程序）：" + unEx.Message);
        }
        // Plan turns the enabled flag and the two shortcut choices into an ordered list of steps.
        // An empty list logs one skip message and returns.
        var planned = SystemIntegration.Plan(
            options.SystemIntegrationEnabled,
            createDesktopShortcut,
            createStartMenuShortcut);
        ObserveInterruption("system-integration-drain");
        if (planned.Count == 0) {
            AddLog("验证安装：已跳过卸载注册项、APK 关联和快捷方式");
            return;
        }
        // The product exe is looked up lazily. Once found, it is reused for the second shortcut.
        // If it was not found, the next shortcut step searches again and logs the skip again.
        string productExe = null;
        foreach (var stepKind in planned) {
            ObserveInterruption("system-integration-drain");
            try {
                switch (stepKind) {
                    case SystemIntegrationStep.RegisterUninstall:
                        SystemIntegration.RegisterUninstall(installDir, productVersion);
                        AddLog("已注册到 Windows 应用列表");
                        break;
                    case SystemIntegrationStep.RegisterApkAssociation:
                        SystemIntegration.RegisterApkAssociation(installDir);
                        AddLog("已关联 .apk 安装包（双击直接装入模拟器）");
                        break;
                    case SystemIntegrationStep.CreateDesktopShortcut:
                    case SystemIntegrationStep.CreateStartMenuShortcut:
                        if (productExe == null) productExe = SystemIntegration.FindProductExe(installDir);
                        if (productExe == null) AddLog("未找到主程序 exe（载荷未含 main 包），跳过快捷方式");
                        else if (stepKind == SystemIntegrationStep.CreateDesktopShortcut) {
                            // Both shortcuts point at the same exe with its folder as the working
                            // directory. Only the shortcut path differs between the two.
                            SystemIntegration.CreateShortcut(
                                SystemIntegration.DesktopShortcutPath(), productExe,
                                Path.GetDirectoryName(productExe), null);
                            AddLog("桌面快捷方式已创建（打开主控台）");
                        } else {
                            SystemIntegration.CreateShortcut(
                                SystemIntegration.StartMenuShortcutPath(), productExe,
                                Path.GetDirectoryName(productExe), null);
                            AddLog("开始菜单快捷方式已创建（打开多开管理器）");
                        }
                        break;
                }
            } catch (Exception intEx) {
                AddLog("系统集成步骤失败（不影响主程序）：" + stepKind + ":" + intEx.Message);
            }
            ObserveInterruption("system-integration-drain");
        }
    }

    /// <summary>
    /// Removes a rejected archive through the workspace, so the workspace stays consistent with the
    /// files on disk.
    /// </summary>
    private static void DeletePreparedArchiveForRetry(
        string path,
        PreparedPayloadWorkspace workspace) {
        workspace.DeleteArchiveForRetry(path);
    }

    /// <summary>
    /// 增量变更只下载发生变化的组件包；未变化组件沿用本机已安装代。
    /// 下载前按「install/active-generation.json → versions/&lt;generationId&gt;/generation-manifest.json」核对，
    /// 标识、类型、版本、解压位置与 SHA 一致且已安装目录仍在时跳过下载。
    /// 未使用远程容器且本机或候选容器已带该包时不复用。
    /// </summary>
    private bool CanSkipDownloadForInstalledComponent(
        string installRoot,
        PackageInfo package) {
        // Only packages of kind runtime or images that carry a full 64-character SHA-256 can be
        // reused. Every other package is always fetched.
        if (package == null || string.IsNullOrWhiteSpace(installRoot)) return false;
        string kind = (package.kind ?? "").Trim().ToLowerInvariant();
        if (kind != "runtime" && kind != "images") return false;
        string wantSha = (package.sha256 ?? "").Trim().ToLowerInvariant();
        if (wantSha.Length != 64) return false;
        bool useRemoteContainer = options.RemoteContainer != null;
        string localZip = ResolveLocalPackagePath(package.url);
        bool candidateHasEntry = !string.IsNullOrEmpty(options.CandidateContainerPath)
            && InstallerOptions.ContainerContainsEntry(options.CandidateContainerPath, package.url);
        // Without a remote container, a package that is available locally or in the candidate
        // container is taken from there rather than reused.
        if (!useRemoteContainer && (!string.IsNullOrEmpty(localZip) || candidateHasEntry)) return false;

        try {
            string activeFile = Path.Combine(installRoot, "install", "active-generation.json");
            if (!File.Exists(activeFile)) return false;
            // Caps each JSON document at 16 MiB.
            var js = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            var active = js.DeserializeObject(File.ReadAllText(activeFile, Encoding.UTF8)) as Dictionary<string, object>;
            if (active == null || !active.ContainsKey("generationId")) return false;
            string gen = Convert.ToString(active["generationId"], CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(gen)) return false;
            string genManifestPath = Path.Combine(installRoot, "versions", gen, "generation-manifest.json");
            if (!File.Exists(genManifestPath)) return false;
            var genJson = js.DeserializeObject(File.ReadAllText(genManifestPath, Encoding.UTF8)) as Dictionary<string, object>;
            if (genJson == null || !genJson.ContainsKey("packages")) return false;
            object[] pkgs = genJson["packages"] as object[];
            if (pkgs == null) return false;
            // Both unpack paths are normalised to forward slashes, so "a\b" in one file matches
            // "a/b" in the other.
            string needUnpack = GenerationPath.Relative(package.unpackTo ?? "").Replace('\\', '/');
            foreach (object entry in pkgs) {
                Dictionary<string, object> generationPackage = entry as Dictionary<string, object>;
                if (generationPackage == null) continue;
                string id = generationPackage.ContainsKey("id") ? Convert.ToString(generationPackage["id"], CultureInfo.InvariantCulture) : "";
                string generationKind = generationPackage.ContainsKey("kind") ? Convert.ToString(generationPackage["kind"], CultureInfo.InvariantCulture) : "";
                string generationVersion = generationPackage.ContainsKey("version") ? Convert.ToString(generationPackage["version"], CultureInfo.InvariantCulture) : "";
                string generationSha = generationPackage.ContainsKey("archiveSha256") ? Convert.ToString(generationPackage["archiveSha256"], CultureInfo.InvariantCulture) : "";
                string generationUnpack = generationPackage.ContainsKey("unpackTo") ? Convert.ToString(generationPackage["unpackTo"], CultureInfo.InvariantCulture).Replace('\\', '/') : "";
                // All five fields must match. Id, version and unpack path are compared exactly,
                // while kind and SHA ignore case because wantSha was lowercased.
                if (!string.Equals(id, package.id, StringComparison.Ordinal)) continue;
                if (!string.Equals(generationKind, kind, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(generationVersion, (package.version ?? ""), StringComparison.Ordinal)) continue;
                if (!string.Equals(generationUnpack, needUnpack, StringComparison.Ordinal)) continue;
                if (!string.Equals(generationSha, wantSha, StringComparison.OrdinalIgnoreCase)) continue;
                // The installed folder comes from active-generation.json, not from the generation
                // manifest. If that folder is missing, the scan moves on to the remaining entries.
                string unpackKey = (kind == "runtime") ? "runtimeRelativePath" : "imagesRelativePath";
                string unpackRel = active.ContainsKey(unpackKey)
                    ? Convert.ToString(active[unpackKey], CultureInfo.InvariantCulture)
                    : "";
                if (string.IsNullOrWhiteSpace(unpackRel)) continue;
                string resolved = Path.Combine(installRoot, unpackRel);
                if (!Directory.Exists(resolved)) continue;
                return true;
            }
        } catch { }
        return false;
    }

    /// <summary>
    /// Fills a workspace outside the install root, with Archives kept in package order. A reused
    /// package gets the sentinel instead of a path. On any failure the workspace is kept for a
    /// retry, disposed and the exception rethrown, so no half-prepared set is returned.
    /// </summary>
    public PreparedPayloadSet PreparePayloadsBeforeTransaction(
        InstallerManifest manifest,
        List<PackageInfo> packages) {
        string installRootIdentity = PayloadPathBudget.CanonicalInstallRoot(installDir);
        string pendingParent = PreparedPayloadWorkspace.FindPayloadIsolationParent(installRootIdentity);
        var prepared = new PreparedPayloadSet();
        prepared.Workspace = PreparedPayloadWorkspace.Open(
            installRootIdentity,
            pendingParent,
            AddLog);
        string boundedDownloadDir = prepared.DirectoryPath;
        // The workspace must lie outside the canonical install root. If it were inside, it could
        // collide with files the transaction is about to replace.
        if (GenerationPath.IsInside(boundedDownloadDir, installRootIdentity)) {
            throw new InvalidOperationException("PAYLOAD_DOWNLOAD_ISOLATION_INSIDE_INSTALL_ROOT");
        }
        try {
            long bytesBefore = 0;
            for (int index = 0; index < packages.Count; index++) {
                PackageInfo package = packages[index];
                ThrowIfCanceled();

                if (CanSkipDownloadForInstalledComponent(installRootIdentity, package)) {
                    AddLog("检测到本机已安装同校验组件，跳过下载直接复用：" + SafeName(package));
                    SetStage("跳过下载，沿用本机组件：" + SafeName(package));
                    prepared.Archives.Add(ReuseExistingComponentSentinel);
                    // A reused package has no file here, so its manifest size advances progress
                    // instead.
                    bytesBefore += Math.Max(0L, package.size);
                    UpdateDownloadProgress(bytesBefore, 0);
                    continue;
                }
                SetTask(1, "进行中");
                SetTask(2, "等待中");
                string packagePath = DownloadPackage(package, boundedDownloadDir, bytesBefore, index, prepared.Workspace);
                SetTask(1, "已完成");
                try {
                    SetTask(2, "进行中");
                    VerifyPackageAndPathBudget(manifest, package, packagePath);
                } catch (OperationCanceledException) {
                    throw;
                } catch (Exception shaEx) {
                    // Only an InvalidDataException whose message is exactly
                    // ZIP_ARCHIVE_SHA256_MISMATCH is retried. Every other failure propagates,
                    // which is stricter than the retry in RunManifestInstall.
                    if (!(shaEx is InvalidDataException)
                        || !string.Equals(
                            shaEx.Message,
                            "ZIP_ARCHIVE_SHA256_MISMATCH",
                            StringComparison.Ordinal)) {
                        throw;
                    }
                    // The rejected archive is deleted first, because the new download reuses the
                    // same index-based file name.
                    DeletePreparedArchiveForRetry(packagePath, prepared.Workspace);
                    AddLog("校验失败，自动重新获取" + SafeName(package) + "...");
                    SetTask(1, "进行中");
                    SetTask(2, "等待中");
                    packagePath = DownloadPackage(package, boundedDownloadDir, bytesBefore, index, prepared.Workspace);
                    SetTask(1, "已完成");
                    SetTask(2, "进行中");
                    VerifyPackageAndPathBudget(manifest, package, packagePath);
                }
                // Each entry is added at the position of its package, which
                // MovePreparedPayloadsIntoTransaction depends on.
                prepared.Archives.Add(packagePath);
                // Progress offsets use the real file length of each finished archive.
                bytesBefore += Math.Max(0L, new FileInfo(packagePath).Length);
            }
            SetTask(1, "已完成");
            SetTask(2, "已完成");
            SetProgress(76, "安装文件与路径预算校验完成");
            return prepared;
        } catch (OperationCanceledException) {
            prepared.PreserveForRetry();
            prepared.Dispose();
            throw;
        } catch {
            prepared.PreserveForRetry();
            prepared.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Transfers each prepared archive into the transaction's download directory under its
    /// index-based name and checks the file identity around every transfer. It then verifies
    /// SHA-256 and the path budget inside the transaction. The returned list matches the packages
    /// by index, with the sentinel kept for reused components.
    /// </summary>
    public List<string> MovePreparedPayloadsIntoTransaction(
        InstallerManifest manifest,
        List<PackageInfo> packages,
        PreparedPayloadSet prepared,
        GenerationInstallTransaction transaction) {
        // One entry per package is required, and sentinels count as entries. A null or short set
        // is rejected before anything moves.
        if (prepared == null
            || prepared.Archives.Count != packages.Count) {
            throw new InvalidDataException("PAYLOAD_PREPARED_SET_INVALID");
        }
        string transactionDownloadDir = transaction.DownloadDirectory;
        var movedArchives = new List<string>(packages.Count);
        var movedPackageIndexes = new List<int>(packages.Count);
        for (int index = 0; index < packages.Count; index++) {
            ObserveInterruption("transaction-payload-transfer");
            string source = prepared.Archives[index];
            if (string.Equals(source, ReuseExistingComponentSentinel, StringComparison.Ordinal)) {
                AddLog("跳过转入，直接沿用原安装代组件：" + SafeName(packages[index]));
                movedArchives.Add(ReuseExistingComponentSentinel);
                continue;
            }
            SetStage("正在转入已校验的安装包：" + SafeName(packages[index]));
            // The source must not be a reparse point. Its identity is captured before the transfer
            // so a later change of file can be detected.
            GenerationPath.RequireNoReparseExistingPath(source);
            string sourceIdentity = GenerationFileIdentity.CaptureImmutableFile(source);
            string target = GenerationPath.RequireAbsentPath(
                transactionDownloadDir,
                PayloadPathBudget.TransactionArchiveFileName(index));
            // Volumes are compared by path root, ignoring case. "C:\x" and "c:\y" count as the
            // same volume and are renamed; "D:\y" is copied.
            bool sameVolume = string.Equals(
                Path.GetPathRoot(source),
                Path.GetPathRoot(target),
                StringComparison.OrdinalIgnoreCase);
            // The workspace records the transfer, with the transaction attempt id, before any
            // bytes move.
            prepared.Workspace.BeginTransfer(source, target, sameVolume, transaction.AttemptId);
            if (sameVolume) {
                // A rename keeps the file's identity, so the target must report the same identity
                // as the source did before the move.
                File.Move(source, target);
                prepared.Workspace.ObserveTransferTarget(
                    source,
                    GenerationFileIdentity.CaptureImmutableFile(target));
                GenerationPath.RequireNoReparseExistingPath(target);
                if (!string.Equals(
                    sourceIdentity,
                    GenerationFileIdentity.CaptureImmutableFile(target),
                    StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("PAYLOAD_PREPARED_MOVE_IDENTITY_CHANGED");
                }
            } else {
                // Across volumes the file is copied in 1 MiB blocks. The source allows only shared
                // reading, and CreateNew fails if the target already exists. WriteThrough together
                // with Flush(true) pushes the data to disk before the handles close.
                using (var sourceHandle = new FileStream(
                    source,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    1024 * 1024,
                    FileOptions.SequentialScan)) {
                    using (var targetHandle = new FileStream(
                        target,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        1024 * 1024,
                        FileOptions.WriteThrough | FileOptions.SequentialScan)) {
                        // The opened source handle must be the same single-link regular file whose
                        // identity was captured before the transfer.
                        string openedSource = GenerationFileIdentity.RequireSingleLinkRegularFileHandle(
                            sourceHandle,
                            Path.GetFileName(source));
                        if (!string.Equals(sourceIdentity, openedSource, StringComparison.OrdinalIgnoreCase)) {
                            throw new InvalidDataException("PAYLOAD_PREPARED_COPY_SOURCE_CHANGED");
                        }
                        string openedTarget = GenerationFileIdentity.RequireSingleLinkRegularFileHandle(
                            targetHandle,
                            Path.GetFileName(target));
                        // The target's identity is reported to the workspace before copying, so an
                        // interrupted copy can still be traced to this transfer.
                        prepared.Workspace.ObserveTransferTarget(source, openedTarget);
                        byte[] copyBuffer = new byte[1024 * 1024];
                        int copyRead;
                        while ((copyRead = sourceHandle.Read(copyBuffer, 0, copyBuffer.Length)) > 0) {
                            // Provides a cancel checkpoint after each block read.
                            ObserveInterruption("transaction-payload-transfer");
                            targetHandle.Write(copyBuffer, 0, copyRead);
                        }
                        targetHandle.Flush(true);
                    }
                }
                // The source is identified again after the copy to prove it did not change during
                // it. The second capture on the target checks it is still a plain file and its
                // result is not kept.
                if (!string.Equals(
                    sourceIdentity,
                    GenerationFileIdentity.CaptureImmutableFile(source),
                    StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("PAYLOAD_PREPARED_COPY_SOURCE_CHANGED");
                }
                GenerationFileIdentity.CaptureImmutableFile(target);
            }
            movedArchives.Add(target);
            movedPackageIndexes.Add(index);
        }
        // A single moved archive is verified on the calling thread. Two or more are verified in
        // parallel.
        if (movedPackageIndexes.Count == 1) {
            int index = movedPackageIndexes[0];
            PackageInfo package = packages[index];
            string source = prepared.Archives[index];
            // movedArchives holds one entry per package, sentinels included, so a package index
            // also addresses its moved path.
            string target = movedArchives[index];
            SetStage("正在校验安装文件与路径预算");
            AddLog("正在校验" + SafeName(package) + "的 SHA256 与路径预算...");
            transaction.VerifyTransferredArchive(
                package.id,
                target,
                (package.sha256 ?? "").Trim(),
                delegate(FileStream archive) {
                    PayloadPathBudget.VerifyTransferredArchivePathBudget(
                        package,
                        archive,
                        manifest != null && manifest.schemaVersion == 3,
                        ObserveInterruption);
                },
                delegate(string targetIdentity) {
                    // The workspace accepts a transfer only through this callback, which receives
                    // the verified target identity.
                    prepared.Workspace.AcceptTransfer(source, target, targetIdentity);
                });
            AddLog("SHA256 与路径预算校验通过：" + SafeName(package));
        } else if (movedPackageIndexes.Count > 1) {
            SetStage("正在并行校验安装文件与路径预算");
            // Sorts the largest packages first, with ties broken by index. For example, sizes [10,
            // 50, 50] at indexes 0, 1 and 2 give the order 1, 2, 0.
            movedPackageIndexes.Sort(delegate(int left, int right) {
                long leftSize = packages[left].size;
                long rightSize = packages[right].size;
                int largerFirst = rightSize.CompareTo(leftSize);
                return largerFirst != 0 ? largerFirst : left.CompareTo(right);
            });
            object observerLock = new object();
            Exception firstVerificationError = null;
            // Once any task has stored an error, the other tasks stop at their next checkpoint.
            // The lock serialises ObserveInterruption, because several threads call it.
            Action<string> safeObserver = delegate(string interruptionPoint) {
                if (Volatile.Read(ref firstVerificationError) != null)
                    throw new OperationCanceledException();
                lock (observerLock)
                    ObserveInterruption(interruptionPoint);
            };
            bool isSchema3 = manifest != null && manifest.schemaVersion == 3;
            Task[] verificationTasks = new Task[movedPackageIndexes.Count];
            for (int verificationSlot = 0; verificationSlot < movedPackageIndexes.Count; verificationSlot++) {
                int index = movedPackageIndexes[verificationSlot];
                // LongRunning gives each verification its own thread. index is declared inside the
                // loop, so each task captures its own package.
                verificationTasks[verificationSlot] = Task.Factory.StartNew(delegate {
                    try {
                        PackageInfo package = packages[index];
                        string source = prepared.Archives[index];
                        string target = movedArchives[index];
                        AddLog("正在校验" + SafeName(package) + "的 SHA256 与路径预算...");
                        transaction.VerifyTransferredArchive(
                            package.id,
                            target,
                            (package.sha256 ?? "").Trim(),
                            delegate(FileStream archive) {
                                PayloadPathBudget.VerifyTransferredArchivePathBudget(
                                    package,
                                    archive,
                                    isSchema3,
                                    safeObserver);
                            },
                            delegate(string targetIdentity) {
                                prepared.Workspace.AcceptTransfer(source, target, targetIdentity);
                            });
                        AddLog("SHA256 与路径预算校验通过：" + SafeName(package));
                    } catch (Exception verificationException) {
                        // Only the first exception is kept. The OperationCanceledException raised
                        // in the other tasks by safeObserver is discarded.
                        Interlocked.CompareExchange(
                            ref firstVerificationError,
                            verificationException,
                            null);
                    }
                }, TaskCreationOptions.LongRunning);
            }
            // No task faults, because every exception is caught inside it. The outcome is read
            // from firstVerificationError instead.
            Task.WaitAll(verificationTasks);
            if (firstVerificationError != null) {
                // Rethrows the stored exception with its original stack trace.
                ExceptionDispatchInfo.Capture(firstVerificationError).Throw();
            }
        }
        return movedArchives;
    }

    /// <summary>
    /// For a null manifest or a schema version other than 3, the archive is measured and the result
    /// stored in package.pathBudget. For schema 3 the SHA and archive are checked against the
    /// package without assigning pathBudget.
    /// </summary>
    private void VerifyPackageAndPathBudget(
        InstallerManifest manifest,
        PackageInfo package,
        string path) {
        SetStage("正在校验安装文件与路径预算");
        if (manifest == null || manifest.schemaVersion != 3) {
            AddLog("正在校验" + SafeName(package) + "的 SHA256 与路径预算...");
            package.pathBudget = PayloadPathBudget.MeasureShaAuthorizedArchive(
                package,
                path,
                ObserveInterruption);
            AddLog("SHA256 与路径预算校验通过：" + SafeName(package));
            return;
        }
        AddLog("正在校验" + SafeName(package) + "的 SHA256 与路径预算...");
        PayloadPathBudget.RequireShaAndArchiveMatch(package, path, ObserveInterruption);
        AddLog("SHA256 与路径预算校验通过：" + SafeName(package));
    }

    /// <summary>
    /// Returns an empty string for zero or negative bytes. At 100 MiB or more the value is shown in
    /// GB, so 150 MiB becomes "0.1 GB". From 1 MiB it is shown in MB (5 MiB gives "5.0 MB"), from 1
    /// KiB in KB (1536 gives "1.5 KB"), and below that in bytes (500 gives "500 B").
    /// </summary>
    private string ReclaimedRuntimeText() {
        if (reclaimedRuntimeBytes <= 0) return "";
        if (reclaimedRuntimeBytes >= 100L * 1024L * 1024L) {
            return "已回收 " + (reclaimedRuntimeBytes / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }
        if (reclaimedRuntimeBytes >= 1024L * 1024L) {
            return "已回收 " + (reclaimedRuntimeBytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }
        if (reclaimedRuntimeBytes >= 1024L) {
            return "已回收 " + (reclaimedRuntimeBytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
        }
        return "已回收 " + reclaimedRuntimeBytes.ToString(CultureInfo.InvariantCulture) + " B";
    }

    /// <summary>
    /// Logs only when something was reclaimed.
    /// </summary>
    private void AddReclaimedRuntimeLog() {
        string text = ReclaimedRuntimeText();
        if (text.Length > 0) {
            AddLog(text);
        }
    }

    /// <summary>
    /// Tries sources in order: a local file, the remote container, the full online container when
    /// not offline-only and a candidate container is set, and finally a direct HTTP(S) URL. When
    /// boundedPackageIndex is given, the file takes the transaction's index-based name. The cache
    /// directory is checked again after the write and the target's identity captured.
    /// </summary>
    private string DownloadPackage(PackageInfo package, string cacheDir, long completedBefore, int boundedPackageIndex = -1, PreparedPayloadWorkspace workspace = null) {
        if (string.IsNullOrWhiteSpace(package.url)) throw new InvalidOperationException(SafeName(package) + "未配置下载地址");
        GenerationPath.RequirePlainDirectory(cacheDir);
        string fileName = boundedPackageIndex < 0 ? BuildPackageFileName(package) : PayloadPathBudget.TransactionArchiveFileName(boundedPackageIndex);
        string target = Path.Combine(cacheDir, fileName);
        // Binds the target path to the expected SHA-256 before any source is consulted.
        if (workspace != null) workspace.BindArchive(target, package.sha256);
        SetStage("正在查找安装包：" + SafeName(package));
        string localPath = ResolveLocalPath(package.url, target, boundedPackageIndex, workspace);
        if (!string.IsNullOrEmpty(localPath)) {
            // A local path that already is the target is not copied. Its current size simply
            // advances progress.
            if (!string.Equals(Path.GetFullPath(localPath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) {
                SetStage("正在读取本地安装包：" + SafeName(package));
                CopyLocalPackage(package, localPath, target, completedBefore, workspace);
            } else {
                long size = new FileInfo(target).Length;
                UpdateDownloadProgress(completedBefore + size, 0);
            }
            AddLog(SafeName(package) + "本地读取完成");
        } else if (options.RemoteContainer != null) {
            SetStage("正在在线下载安装包：" + SafeName(package));
            AddLog("开始从 OSS 在线下载" + SafeName(package) + "...");
            DownloadRemoteContainerMember(package, target, completedBefore, workspace);
            AddLog(SafeName(package) + "在线下载完成");
        } else if (!options.OfflineOnly && !string.IsNullOrEmpty(options.CandidateContainerPath)) {
            // The URL is chosen from FallbackContainerUrl, then ExplicitContainerUrl, then the
            // built-in default. The older zip fallback is allowed only when one of the two options
            // is set.
            string fullFallback = !string.IsNullOrWhiteSpace(options.FallbackContainerUrl)
                ? options.FallbackContainerUrl.Trim()
                : !string.IsNullOrWhiteSpace(options.ExplicitContainerUrl)
                    ? options.ExplicitContainerUrl.Trim()
                    : "https://oss.example/Windows/product.pkg";
            bool allowLegacyZipFallback = !string.IsNullOrWhiteSpace(options.FallbackContainerUrl)
                || !string.IsNullOrWhiteSpace(options.ExplicitContainerUrl);
            AddLog("跨版本增量包缺少组件「" + SafeName(package) + "」，自动从在线完整容器补齐：" + fullFallback);
            SetStage("跨版本补齐缺失组件：" + SafeName(package));
            try {
                RemoteContainerIndex full = RemoteContainerIndex.FetchIndex(fullFallback, allowLegacyZipFallback, 0, false);
                // The container entry is looked up by the file name part of the package URL.
                string wantName = Path.GetFileName(package.url ?? "");
                if (!full.Entries.ContainsKey(wantName)) {
                    throw new InvalidOperationException("在线完整容器未找到缺失组件：" + wantName);
                }
                // Replacing the shared container sends every later package in this run through the
                // remote-container branch. It also lets CanSkipDownloadForInstalledComponent reuse
                // components.
                options.RemoteContainer = full;
                DownloadRemoteContainerMember(package, target, completedBefore, workspace);
                AddLog(SafeName(package) + "跨版本在线补齐完成");
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception downloadEx) {
                throw new InvalidOperationException(
                    "增量安装包缺少组件「" + SafeName(package) + "」，且本机组件版本不匹配、在线自动补齐失败：" + downloadEx.Message,
                    downloadEx);
            }
        } else {
            bool isHttpUrl;
            Uri parsedDownloadUrl;
            // Only absolute http or https URLs are downloaded directly. Anything else means the
            // package was expected next to the installer.
            isHttpUrl = Uri.TryCreate(package.url, UriKind.Absolute, out parsedDownloadUrl)
                && (parsedDownloadUrl.Scheme == Uri.UriSchemeHttp || parsedDownloadUrl.Scheme == Uri.UriSchemeHttps);
            if (!isHttpUrl) {
                throw new InvalidOperationException("完整包缺失或文件名不匹配：未在安装器所在目录找到「" + BuildPackageFileName(package) + "」。请确认安装器与完整包（latest.json 及各 .zip）在同一文件夹、文件名与 latest.json 一致后重试。");
            }
            SetStage("正在下载安装包：" + SafeName(package));
            AddLog("开始下载" + SafeName(package) + "...");
            DownloadHttpPackage(package, target, completedBefore, workspace);
            AddLog(SafeName(package) + "下载完成");
        }
        GenerationPath.RequirePlainDirectory(cacheDir);
        GenerationFileIdentity.CaptureImmutableFile(target);
        return target;
    }

    /// <summary>
    /// The same as the overload below, with no workspace to consult.
    /// </summary>
    private static FileStream OpenOwnedDownloadTarget(
        string target,
        bool append) {
        return OpenOwnedDownloadTarget(target, append, null);
    }

    /// <summary>
    /// Returns an exclusive read-write stream. A missing file is created new and registered as new.
    /// An existing file is reopened only if it is still the object seen before opening; append then
    /// seeks to the end, otherwise the file is truncated. The stream is disposed if any check
    /// fails.
    /// </summary>
    private static FileStream OpenOwnedDownloadTarget(
        string target,
        bool append,
        PreparedPayloadWorkspace workspace) {
        if (workspace != null) {
            workspace.RequireArchiveTarget(target);
        }
        string parent = GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target));
        string leaf = Path.GetFileName(target);
        string plainIdentity;
        // If no plain-file identity can be read, the target is treated as absent, and
        // RequireAbsentPath together with CreateNew make sure nothing already sits at that path.
        if (!GenerationPath.TryGetPlainFileIdentity(target, out plainIdentity)) {
            if (workspace != null) {
                workspace.RequireNewArchive(target);
            }
            GenerationPath.RequireAbsentPath(parent, leaf);
            var created = new FileStream(
                target,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                1024 * 1024,
                FileOptions.SequentialScan);
            try {
                string identity = GenerationFileIdentity.RequireSingleLinkRegularFileHandle(
                    created,
                    leaf);
                if (workspace != null) {
                    workspace.AcquireArchive(target, identity, true);
                }
                return created;
            } catch {
                created.Dispose();
                throw;
            }
        }
        GenerationPath.RequirePlainDirectory(parent);
        var existing = new FileStream(
            target,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.None,
            1024 * 1024,
            FileOptions.SequentialScan);
    try {
      string openedIdentity = GenerationFileIdentity.RequireSingleLinkRegularFileHandle(
        existing,
        leaf);
      // Catches the file being replaced between the identity lookup and the open.
      if (!string.Equals(
        openedIdentity,
        plainIdentity,
        StringComparison.OrdinalIgnoreCase)) {
        throw new InvalidDataException("DOWNLOAD_TARGET_OBJECT_CHANGED");
      }
      if (workspace != null) {
        workspace.AcquireArchive(target, openedIdentity, false);
      }
      if (append) {
        existing.Seek(0, SeekOrigin.End);
      } else {
        existing.SetLength(0);
      }
      return existing;
    } catch {
      existing.Dispose();
      throw;
    }
    }
}
