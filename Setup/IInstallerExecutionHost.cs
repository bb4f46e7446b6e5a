/*
 * Lets an install run report progress, poll for cancellation and hand package work back to its
 * window without depending on the form class; InstallerForm implements it and marshals the
 * reporting calls onto its UI thread.
 */
using System.Collections.Generic;

/// <summary>
/// What InstallerExecution needs from the window that runs it: progress, log, cancellation and
/// the package steps that the form carries out.
/// </summary>
internal interface IInstallerExecutionHost
{
    void SetStage(string stage);
    void AddLog(string message);
    void SetTask(int index, string status);
    void SetProgress(int percent, string stage);
    /// <summary>
    /// Throws OperationCanceledException once a cancel has been requested, so the run stops at
    /// whichever step polls next.
    /// </summary>
    void ThrowIfCanceled();
    void ObserveInterruption(string point);
    void RecordSessionMilestone(InstallerSessionMilestone milestone);
    void DescribeInstall(long bytes, string version);
    void SetDownloadTotal(List<PackageInfo> packages);
    void AdmitInstallRoot();
    void ReportGenerationRetention();
    PreparedPayloadSet PreparePayloadsBeforeTransaction(InstallerManifest manifest, List<PackageInfo> packages);
    /// <summary>
    /// Takes the PreparedPayloadSet that PreparePayloadsBeforeTransaction returned, so the two are
    /// called in that order.
    /// </summary>
    List<string> MovePreparedPayloadsIntoTransaction(InstallerManifest manifest, List<PackageInfo> packages, PreparedPayloadSet prepared, GenerationInstallTransaction transaction);
    string SafeName(PackageInfo package);
    string ExtractPackageToCandidate(PackageInfo package, GenerationPackagePlan plan, string archivePath, GenerationInstallTransaction transaction);
    void VerifyRuntimeIdentity(PackageInfo package, GenerationPackagePlan plan, string installDir);
    PreExtractedPackageResult PreExtractPackageForParallelCommit(PackageInfo package, GenerationPackagePlan plan, string archivePath, GenerationInstallTransaction transaction);
    /// <summary>
    /// Takes the result of PreExtractPackageForParallelCommit.
    /// </summary>
    void CommitPreExtractedPackageToCandidate(PreExtractedPackageResult staged, GenerationInstallTransaction transaction);
}
