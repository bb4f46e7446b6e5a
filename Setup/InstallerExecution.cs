/*
 * Runs one transactional install from a manifest, and adds small helpers that build
 * rounded-rectangle paths. The manifest is loaded and validated, one plan is built per package,
 * and the three embedded launcher executables are read before any recovery or disk change happens.
 * Then, under a per-root mutex, a recoverable transaction is opened, the prepared payloads are
 * moved into it, each package is staged, and the result is published and integrated with the
 * system. When at most one package needs fresh extraction, packages are staged one by one;
 * otherwise fresh packages are extracted in parallel and committed in index order. If anything
 * fails, the transaction is aborted when not yet published, and same-run recovery decides whether
 * the attempt counts as installed or the original error is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Normalized values for one package, built by BuildGenerationPlans in the same order as the
/// manifest packages. Null strings become "", and kind and both hashes are trimmed and lowercased.
/// </summary>
internal sealed class GenerationPackagePlan
{
    public string Id;
    public string Kind;
    public string Version;
    public string ArchiveSha256;
    public string UnpackTo;
    public string FileManifestEntry;
    public string FileManifestSha256;
    public byte[] FileManifestBytes;
    /// <summary>
    /// Set only when both FileManifestBytes and a non-blank FileManifestSha256 are present;
    /// otherwise it stays null.
    /// </summary>
    public Func<FileStream, GenerationPackagePlan, Action<string>, bool> FileManifestVerifier;
}

/// <summary>
/// Holds the prepared archive paths and owns one workspace until disposal.
/// </summary>
internal sealed class PreparedPayloadSet : IDisposable
{
    public readonly List<string> Archives = new List<string>();
    public PreparedPayloadWorkspace Workspace;

    /// <summary>
    /// Returns "" when there is no workspace, including after Dispose.
    /// </summary>
    public string DirectoryPath { get { return Workspace == null ? "" : Workspace.DirectoryPath; } }

    public void PreserveForRetry()
    {
        if (Workspace != null) { Workspace.PreserveForRetry(); }
    }

    public void Dispose()
    {
        // The field is cleared before disposing, so a second Dispose does nothing. Run disposes
        // this set explicitly and again at the end of its using block.
        var ownedWorkspace = Workspace;
        Workspace = null;
        if (ownedWorkspace != null) { ownedWorkspace.Dispose(); }
    }
}

/// <summary>
/// Holds one package that was extracted ahead of time on a worker thread, together with its archive
/// lease and staging directory.
/// </summary>
internal sealed class PreExtractedPackageResult : IDisposable
{
    internal readonly PackageInfo Package;
    internal readonly GenerationPackagePlan Plan;
    internal readonly string StagingPath;
    internal readonly GenerationInstallTransaction.PreExtractedArchiveLease ArchiveLease;
    internal readonly GenerationInstallTransaction.PreScannedPackageTree PreScannedTree;
    /// <summary>
    /// While this stays false, Dispose deletes the staging directory; setting it keeps the
    /// directory.
    /// </summary>
    internal bool Committed;

    internal PreExtractedPackageResult(
        PackageInfo package,
        GenerationPackagePlan plan,
        string stagingPath,
        GenerationInstallTransaction.PreExtractedArchiveLease archiveLease,
        GenerationInstallTransaction.PreScannedPackageTree preScannedTree)
    {
        Package = package;
        Plan = plan;
        StagingPath = stagingPath;
        ArchiveLease = archiveLease;
        PreScannedTree = preScannedTree;
    }

    public void Dispose()
    {
        // The lease is released whether or not the package was committed.
        if (ArchiveLease != null) { ArchiveLease.Dispose(); }
        if (!Committed && !string.IsNullOrEmpty(StagingPath) && Directory.Exists(StagingPath))
        {
            // Deletion errors are swallowed, so disposal from a finally block cannot replace an
            // exception that is already propagating.
            try { Directory.Delete(StagingPath, true); } catch { }
        }
    }
}

/// <summary>
/// Carries the inputs of one install and hands all UI, payload and extraction work to the host.
/// </summary>
internal sealed class InstallerExecution
{
    private readonly string installDir;
    private readonly InstallerOptions options;
    private readonly string executablePath;
    private readonly bool createDesktopShortcut;
    private readonly bool createStartMenuShortcut;
    private readonly IInstallerExecutionHost host;

    internal InstallerExecution(
        string installDir,
        InstallerOptions options,
        string executablePath,
        bool createDesktopShortcut,
        bool createStartMenuShortcut,
        IInstallerExecutionHost host)
    {
        this.installDir = installDir;
        this.options = options;
        this.executablePath = executablePath;
        this.createDesktopShortcut = createDesktopShortcut;
        this.createStartMenuShortcut = createStartMenuShortcut;
        this.host = host;
    }

    /// <summary>
    /// The install body runs inside terminal material recovery, which receives a logger, a finder
    /// for processes owned by installDir, and a stage reporter.
    /// </summary>
    internal void Run()
    {
        host.SetStage("正在检查安装环境与恢复状态");
        InstallGuards.RunWithTerminalMaterialRecovery(
            installDir,
            delegate (string message) { host.AddLog(message); },
            RunTransactionalManifestInstallAfterMaterialRecovery,
            delegate { return InstallGuards.FindOwnedProcess(installDir); },
            delegate (string message) { host.SetStage(message); });
    }

    /// <summary>
    /// Every check that can reject the manifest, and every read of an embedded resource, happens
    /// before pending-state recovery or any change to the install directory.
    /// </summary>
    private void RunTransactionalManifestInstallAfterMaterialRecovery()
    {
        host.SetTask(0, "进行中");
        host.SetStage("正在读取并检查安装清单");
        host.AddLog("正在读取事务式安装清单...（来源：" + options.ManifestSource + "）");
        var manifest = LoadManifest(options.Manifest);
        // Runs before ValidateManifest, so validation sees the manifest after hydration from the
        // options.
        ArchiveFileManifestVerifier.HydrateFromOptions(manifest, options);

        var issues = InstallGuards.ValidateManifest(manifest);
        if (issues.Count > 0) { throw new InvalidOperationException("安装清单不合格：" + string.Join("；", issues.ToArray())); }
        var downgradeIssue = InstallGuards.CheckDowngradeGuard(installDir, manifest.version, options.AllowDowngrade);
        if (downgradeIssue != null) { throw new InvalidOperationException(downgradeIssue); }
        var selectedPathIssue = PayloadPathBudget.ValidateInstallRoot(installDir, manifest);
        if (selectedPathIssue != null) { throw new InvalidOperationException(selectedPathIssue); }
        var packages = manifest.GetPackages();
        // The plan list has the same order as packages, and later loops index both lists with the
        // same packageIndex.
        var generationPlans = BuildGenerationPlans(packages);
        GenerationPackageSet.RequireValid(generationPlans);
        byte[] launcherShellPayload = ReadLauncherShellPayload();
        byte[] generationLauncherPayload = ReadGenerationLauncherPayload();
        byte[] stableLauncherPayload = ReadStableLauncherPayload();

        // A transaction left pending by an earlier run is recovered first; if recovery reports an
        // issue, this run stops.
        if (InstallGuards.RequiresInstallRecovery(installDir))
        {
            host.SetStage("正在恢复上次未完成的安装");
            host.AddLog("检测到未完成的安装事务，正在先行恢复...");
            var recoveryIssue = InstallGuards.RecoverPendingInstallState(installDir, delegate (string message) { host.AddLog(message); });
            if (recoveryIssue != null) { throw new InvalidOperationException(recoveryIssue); }
            host.AddLog("上次安装事务已恢复，继续准备本次安装。");
        }
        host.SetStage("正在检查安装暂存文件");
        PreparedPayloadWorkspace.RecoverExisting(installDir, delegate (string message) { host.AddLog(message); });
        // The disk requirement never goes below 8 GB. For example, minDiskGb 5 gives 8 × 1024³ =
        // 8589934592 bytes, and minDiskGb 20 gives 21474836480 bytes.
        var requiredBytes = Math.Max(8L, manifest.minDiskGb) * 1024L * 1024L * 1024L;
        host.DescribeInstall(requiredBytes, manifest.version ?? "");
        var targetIssue = InstallGuards.ValidateInstallTarget(installDir, requiredBytes);
        if (targetIssue != null) { throw new InvalidOperationException(targetIssue); }
        host.SetDownloadTotal(packages);
        host.SetTask(0, "已完成");
        // The using block disposes the workspace if anything throws before the payloads are moved
        // into the transaction.
        using (var payloads = host.PreparePayloadsBeforeTransaction(manifest, packages))
        {
            var workspace = payloads.Workspace;
            // The path budget is checked again once payloads are hydrated, because the first check
            // only had the manifest.
            var payloadPathIssue = PayloadPathBudget.ValidateHydratedInstallRoot(installDir, packages);
            if (payloadPathIssue != null) { throw new InvalidOperationException(payloadPathIssue); }
            host.SetStage("正在检查安装目录并准备候选版本");
            // The mutex is held across admission, the transaction, recovery and retention cleanup.
            using (GenerationRootMutex.Acquire(installDir))
            {
                if (Directory.Exists(installDir) && KeepDataInstallation.Exists(installDir))
                {
                    // When a kept-data installation exists, a running process owned by the install
                    // directory stops the install.
                    if (InstallGuards.FindOwnedProcess(installDir, true, false) != null)
                    {
                        throw new InvalidOperationException("KEEP_DATA_RESTORE_RUNNING_PROCESS");
                    }
                    host.AddLog("重装准备期间保留的原安装继续停用");
                }
                var admissionIssue = InstallGuards.PrepareInstallAdmission(
                    installDir, delegate (string message) { host.AddLog(message); });
                if (admissionIssue != null) { throw new InvalidOperationException(admissionIssue); }
                host.AdmitInstallRoot();
                // The failure is stored rather than rethrown, so recovery runs only after the
                // transaction's using block has disposed it.
                Exception installationFailure = null;
                string observedAttemptId = "";
                // observedAttemptId is filled only on failure and drives recovery;
                // cleanupAttemptId serves the success path.
                string cleanupAttemptId = "";
                var systemIntegrationPlan = GenerationSystemIntegrationPlan.Create(
                    manifest.version,
                    options.SystemIntegrationEnabled,
                    createDesktopShortcut,
                    createStartMenuShortcut);
                using (var transaction = GenerationInstallTransaction.BeginThinShellRecoverable(
                           installDir,
                           generationPlans,
                           launcherShellPayload,
                           generationLauncherPayload,
                           stableLauncherPayload,
                           executablePath,
                           delegate (string message) { host.AddLog(message); },
                           null,
                           delegate { return InstallGuards.FindOwnedProcess(installDir); },
                           delegate (string interruptedAttemptId) { host.ObserveInterruption(interruptedAttemptId); },
                           systemIntegrationPlan,
                           true,
                           true))
                {
                    cleanupAttemptId = transaction.AttemptId;
                    // Separates failures before Publish returned, which need an abort, from
                    // failures during system integration, which go straight to recovery.
                    var publicationCommitted = false;
                    try
                    {
                        if (manifest.componentReferencesVersion == 1)
                        {
                            transaction.EnableSharedComponentReferences();
                        }
                        // Returns one entry per package, by package index; the reuse marker string
                        // means the installed component is kept.
                        var transactionArchives = host.MovePreparedPayloadsIntoTransaction(
                            manifest, packages, payloads, transaction);
                        // The archives now belong to the transaction, so the workspace is released
                        // here instead of at the end of the using block.
                        payloads.Dispose();
                        host.SetProgress(76, "安装文件准备完成");
                        host.SetTask(3, "进行中");
                        var reusedPackageIndexes = new List<int>();
                        var freshPackageIndexes = new List<int>();
                        // Each package is either reused, when it carries the marker or the
                        // transaction accepts its plan, or fresh. The fresh list stays in
                        // ascending index order.
                        for (var packageIndex = 0; packageIndex < packages.Count; packageIndex++)
                        {
                            if (string.Equals(
                                    transactionArchives[packageIndex], "::REUSE_INSTALLED_COMPONENT::",
                                    StringComparison.Ordinal)
                                || transaction.CanReuseExistingComponent(generationPlans[packageIndex]))
                            {
                                reusedPackageIndexes.Add(packageIndex);
                            }
                            else
                            {
                                freshPackageIndexes.Add(packageIndex);
                            }
                        }
                        // With zero or one fresh package, all packages are handled one by one in
                        // index order.
                        if (freshPackageIndexes.Count <= 1)
                        {
                            for (var packageIndex = 0; packageIndex < packages.Count; packageIndex++)
                            {
                                var pkg = packages[packageIndex];
                                var plan = generationPlans[packageIndex];
                                host.ThrowIfCanceled();
                                var archive = transactionArchives[packageIndex];
                                host.SetProgress(80, "正在准备安装组件：" + host.SafeName(pkg));
                                var stagedPackage = host.ExtractPackageToCandidate(pkg, plan, archive, transaction);
                                if (stagedPackage != null)
                                {
                                    host.SetStage("正在校验已准备的组件：" + host.SafeName(pkg));
                                    host.VerifyRuntimeIdentity(pkg, plan, transaction.CandidateDirectory);
                                    transaction.RecordPackageTree(plan, stagedPackage);
                                }
                                // Progress runs from 80 to 88 with integer division. For example,
                                // with 4 packages, after index 1 it shows 80 + 8·2/4 = 84.
                                host.SetProgress(80 + 8 * (packageIndex + 1) / packages.Count, "");
                            }
                        }
                        else
                        {
                            // Shared with the worker tasks. The reused loop below updates it
                            // before any task starts, and after that it changes only through
                            // Interlocked.
                            var doneCount = 0;
                            foreach (var packageIndex in reusedPackageIndexes)
                            {
                                var pkg = packages[packageIndex];
                                var plan = generationPlans[packageIndex];
                                host.ThrowIfCanceled();
                                var archive = transactionArchives[packageIndex];
                                host.SetProgress(80, "正在沿用已校验组件：" + host.SafeName(pkg));
                                var stagedPackage = host.ExtractPackageToCandidate(
                                    pkg, plan, archive, transaction);
                                if (stagedPackage != null)
                                {
                                    host.VerifyRuntimeIdentity(pkg, plan, transaction.CandidateDirectory);
                                    transaction.RecordPackageTree(plan, stagedPackage);
                                }
                                doneCount++;
                                host.SetProgress(80 + 8 * doneCount / packages.Count, "");
                            }
                            // Extract the large archives on worker threads concurrently, then
                            // commit the package trees into the transaction on this thread in
                            // the original index order.
                            host.SetProgress(80, "正在并行解压并校验组件...");
                            // Fresh packages are sorted by size, largest first, so the biggest
                            // archives start extracting first. Equal sizes keep their index order,
                            // which makes the sort deterministic.
                            var orderedFresh = freshPackageIndexes.ToArray();
                            Array.Sort(orderedFresh, delegate (int a, int b)
                            {
                                var larger = packages[b].size.CompareTo(packages[a].size);
                                return larger == 0 ? a.CompareTo(b) : larger;
                            });
                            // Indexed by package index rather than by sort position, so each task
                            // writes its own slot and the commit loop can read the slots in index
                            // order.
                            var staged = new PreExtractedPackageResult[packages.Count];
                            Exception firstExtractError = null;
                            try
                            {
                                var tasks = new Task[orderedFresh.Length];
                                for (var offset = 0; offset < orderedFresh.Length; offset++)
                                {
                                    var index = orderedFresh[offset];
                                    tasks[offset] = Task.Factory.StartNew(delegate ()
                                    {
                                        try
                                        {
                                            // Once any task has failed, tasks that have not
                                            // started yet return without extracting.
                                            if (Volatile.Read(ref firstExtractError) != null) { return; }
                                            host.ThrowIfCanceled();
                                            staged[index] = host.PreExtractPackageForParallelCommit(
                                                packages[index], generationPlans[index],
                                                transactionArchives[index], transaction);
                                            var doneNow = Interlocked.Increment(ref doneCount);
                                            host.SetProgress(80 + 8 * doneNow / packages.Count, "");
                                        }
                                        catch (Exception error)
                                        {
                                            // Only the first error is kept; later errors are
                                            // dropped.
                                            Interlocked.CompareExchange(ref firstExtractError, error, null);
                                        }
                                    }, TaskCreationOptions.LongRunning);
                                }
                                // Each task catches its own exceptions, so the error that counts
                                // is the stored one, rethrown below with its original stack trace.
                                Task.WaitAll(tasks);
                                if (firstExtractError != null)
                                {
                                    ExceptionDispatchInfo.Capture(firstExtractError).Throw();
                                }
                                // Commits happen on this thread in ascending package index,
                                // whatever order the extractions finished in.
                                for (var offset = 0; offset < freshPackageIndexes.Count; offset++)
                                {
                                    var index = freshPackageIndexes[offset];
                                    host.ThrowIfCanceled();
                                    host.CommitPreExtractedPackageToCandidate(staged[index], transaction);
                                }
                            }
                            finally
                            {
                                // Runs on both success and failure: every staged result releases
                                // its lease and, unless committed, deletes its staging directory.
                                for (var staleIndex = 0; staleIndex < staged.Length; staleIndex++)
                                {
                                    if (staged[staleIndex] != null)
                                    {
                                        staged[staleIndex].Dispose();
                                        staged[staleIndex] = null;
                                    }
                                }
                            }
                        }
                        host.SetTask(3, "已完成");

                        host.SetTask(4, "进行中");
                        host.SetProgress(91, "正在校验并切换完整版本");
                        host.RecordSessionMilestone(InstallerSessionMilestone.PUBLISH_BEGIN);
                        // Publish reports progress through the callback. If it returns, the
                        // publication is committed, and a later failure no longer aborts the
                        // transaction.
                        var publication = transaction.Publish(
                            delegate (int progressPercent, string message)
                            {
                                host.SetProgress(progressPercent, message);
                                return;
                            });
                        publicationCommitted = true;
                        host.RecordSessionMilestone(InstallerSessionMilestone.PUBLISH_COMPLETE);
                        host.AddLog("唯一 active-generation 指针已提交：" + publication.GenerationId);
                        host.AddLog("事务安装回执已写入 install\\receipt.json");
                        host.SetTask(4, "已完成");
                        host.SetProgress(95, "完整版本发布完成");

                        host.SetTask(5, "进行中");
                        host.SetProgress(97, "正在完成安装设置与安全校验");
                        host.RecordSessionMilestone(InstallerSessionMilestone.SYSTEM_INTEGRATION_BEGIN);
                        // System integration runs after publication; if it fails, recovery below
                        // decides the outcome.
                        transaction.CompleteSystemIntegration(SystemIntegration.ApplyGenerationStep);
                        SystemIntegration.StartPostInstallCheck(installDir, publication.PointerJson, delegate (string message) { host.AddLog(message); });
                        host.RecordSessionMilestone(InstallerSessionMilestone.SYSTEM_INTEGRATION_COMPLETE);
                        host.ReportGenerationRetention();
                    }
                    catch (Exception error)
                    {
                        // The failure and attempt id are recorded for recovery. An abort is tried
                        // only before publication, and an abort error is only logged, so the
                        // original failure is the one kept.
                        installationFailure = error;
                        observedAttemptId = transaction.AttemptId;
                        if (!publicationCommitted)
                        {
                            try
                            {
                                transaction.AbortBeforePublication("installer_flow_failed");
                            }
                            catch (Exception abortError)
                            {
                                host.AddLog("安装事务无法安全收口：" + abortError.Message);
                            }
                        }
                    }
                }
                // Runs after the transaction has been disposed; recovery sees the attempt id
                // recorded in the catch block.
                if (installationFailure != null)
                {
                    host.SetStage("正在恢复安装事务");
                    GenerationRecoveryResult recovery;
                    try
                    {
                        recovery = GenerationRecovery.RecoverAllWithSystemIntegration(
                            installDir,
                            observedAttemptId,
                            delegate (string message) { host.AddLog(message); },
                            SystemIntegration.ApplyGenerationStep,
                            null);
                    }
                    catch (Exception recoveryError)
                    {
                        host.AddLog("安装事务同轮恢复调用失败：" + recoveryError.Message);
                        // The original failure becomes the inner exception, so both the install
                        // error and the recovery error are reported.
                        throw new InvalidOperationException(
                            "GATE1_SAME_RUN_POST_CAS_RECOVERY_FAILED:RECOVERY_CALL_THROWN", installationFailure);
                    }
                    if (!recovery.Success)
                    {
                        throw new InvalidOperationException(
                            "GATE1_SAME_RUN_POST_CAS_RECOVERY_FAILED:" + recovery.Code, installationFailure);
                    }
                    // If recovery shows the exact attempt was committed, the run finishes
                    // retention and returns normally, and the original failure is not rethrown.
                    if (recovery.ExactAttemptOutcome == GenerationExactAttemptOutcome.CommittedExact)
                    {
                        host.ReportGenerationRetention();
                        host.AddLog("安装事务已在同轮恢复并完成系统集成：" + observedAttemptId);
                        host.SetProgress(99, "正在清理安装材料");
                        InstallGuards.FinishGenerationRetention(
                            installDir, observedAttemptId,
                            delegate (string message) { host.AddLog(message); },
                            workspace);
                        host.SetTask(5, "已完成");
                        return;
                    }
                    // Any outcome other than committed or rolled back stops the install with a
                    // blocking code.
                    if (recovery.ExactAttemptOutcome != GenerationExactAttemptOutcome.RolledBackExact)
                    {
                        throw new InvalidOperationException(
                            "GATE1_SAME_RUN_POST_CAS_RECOVERY_FAILED:EXACT_ATTEMPT_OUTCOME_UNKNOWN_BLOCKED",
                            installationFailure);
                    }
                    host.SetStage("正在清理安装材料");
                    InstallGuards.FinishGenerationRetention(
                        installDir, observedAttemptId,
                        delegate (string message) { host.AddLog(message); },
                        workspace);
                    // For a rolled-back attempt, cleanup runs first, then the original failure is
                    // rethrown with its stack trace.
                    ExceptionDispatchInfo.Capture(installationFailure).Throw();
                    throw new InvalidOperationException("GATE1_SAME_RUN_POST_CAS_RECOVERY_UNREACHABLE");
                }
                // Success path: retention is finished for the transaction's own attempt id.
                host.SetProgress(99, "正在清理安装材料");
                InstallGuards.FinishGenerationRetention(
                    installDir, cleanupAttemptId,
                    delegate (string message) { host.AddLog(message); },
                    workspace);
                host.SetTask(5, "已完成");
                return;
            }
        }
    }

    /// <summary>
    /// Builds one plan per package, in the same order. RequireCanonicalId runs on each id, and
    /// UnpackTo comes from PayloadPathBudget.
    /// </summary>
    internal static List<GenerationPackagePlan> BuildGenerationPlans(List<PackageInfo> packages)
    {
        var plans = new List<GenerationPackagePlan>();
        foreach (var pkg in packages)
        {
            var plan = new GenerationPackagePlan();
            plan.Id = GenerationPackageSet.RequireCanonicalId(pkg.id);
            plan.Kind = pkg.kind == null ? "" : pkg.kind.Trim().ToLowerInvariant();
            plan.Version = pkg.version == null ? "" : pkg.version.Trim();
            plan.ArchiveSha256 = pkg.sha256 == null ? "" : pkg.sha256.Trim().ToLowerInvariant();
            plan.FileManifestEntry = pkg.fileManifestEntry == null ? "" : pkg.fileManifestEntry.Trim();
            plan.FileManifestSha256 = pkg.fileManifestSha256 == null
                ? "" : pkg.fileManifestSha256.Trim().ToLowerInvariant();
            plan.FileManifestBytes = pkg.fileManifestBytes;
            if (plan.FileManifestBytes != null && !string.IsNullOrWhiteSpace(plan.FileManifestSha256))
            {
                plan.FileManifestVerifier = ArchiveFileManifestVerifier.VerifyPlanZipStream;
            }
            plan.UnpackTo = PayloadPathBudget.CanonicalUnpackTo(pkg);
            plans.Add(plan);
        }
        return plans;
    }

    private static byte[] ReadStableLauncherPayload()
    {
        return ReadEmbeddedExecutable("stable-launcher.exe", "STABLE_BOOTSTRAP_RESOURCE_MISSING",
            "STABLE_BOOTSTRAP_RESOURCE_EMPTY");
    }

    private static byte[] ReadLauncherShellPayload()
    {
        return ReadEmbeddedExecutable("launcher-shell.exe", "LAUNCHER_SHELL_RESOURCE_MISSING",
            "LAUNCHER_SHELL_RESOURCE_EMPTY");
    }

    private static byte[] ReadGenerationLauncherPayload()
    {
        return ReadEmbeddedExecutable("generation-launcher.exe", "GENERATION_LAUNCHER_RESOURCE_MISSING",
            "GENERATION_LAUNCHER_RESOURCE_EMPTY");
    }

    /// <summary>
    /// Reads a manifest resource of this assembly fully into memory. A missing resource throws
    /// InvalidDataException with missingCode, and a zero-length one throws with emptyCode.
    /// </summary>
    private static byte[] ReadEmbeddedExecutable(
        string resourceName,
        string missingCode,
        string emptyCode)
    {
        if (string.IsNullOrEmpty(resourceName))
        {
            throw new ArgumentException("resourceName");
        }
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
        {
            if (stream == null) { throw new InvalidDataException(missingCode); }
            using (var output = new MemoryStream())
            {
                stream.CopyTo(output);
                var payload = output.ToArray();
                if (payload.Length == 0) { throw new InvalidDataException(emptyCode); }
                return payload;
            }
        }
    }

    /// <summary>
    /// The source is first tried as an inline encoded manifest, then as a local file read as UTF-8,
    /// and otherwise downloaded as a UTF-8 string. A null deserialization result throws.
    /// </summary>
    internal static InstallerManifest LoadManifest(string source)
    {
        string raw;
        if (!InstallerOptions.TryDecodeInlineManifest(source, out raw))
        {
            if (File.Exists(source)) { raw = File.ReadAllText(source, Encoding.UTF8); }
            else { using (var client = new WebClient()) { client.Encoding = Encoding.UTF8; raw = client.DownloadString(source); } }
        }
        var serializer = new JavaScriptSerializer();
        var manifest = serializer.Deserialize<InstallerManifest>(raw);
        if (manifest == null) { throw new InvalidOperationException("安装清单格式无效"); }
        return manifest;
    }
}

/// <summary>
/// Drawing helpers that fill or outline a rounded rectangle and dispose the path they create.
/// </summary>
internal static class GraphicsExtensions
{
    public static void FillRoundedRectangle(this Graphics g, Brush brush, Rectangle bounds, int radius)
    {
        using (var path = CreateRoundedRectangle(bounds, radius)) { g.FillPath(brush, path); }
    }

    public static void DrawRoundedRectangle(this Graphics g, Pen pen, Rectangle bounds, int radius)
    {
        using (var path = CreateRoundedRectangle(bounds, radius)) { g.DrawPath(pen, path); }
    }

    /// <summary>
    /// Adds four quarter arcs clockwise from the top-left corner by moving one arc box around the
    /// corners, then closes the figure. With bounds (0,0,100,40) and radius 8, the diameter is 16
    /// and the boxes sit at (0,0), (84,0), (84,24) and (0,24). The diameter is at least 1, and the
    /// caller disposes the path.
    /// </summary>
    internal static GraphicsPath CreateRoundedRectangle(Rectangle bounds, int radius)
    {
        var diameter = Math.Max(1, radius * 2);
        var path = new GraphicsPath();
        var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }
}
