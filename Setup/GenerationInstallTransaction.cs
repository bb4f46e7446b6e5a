/*
 * Runs one install attempt as a journaled transaction under an install root. Each step is appended
 * to the attempt journal together with the hash returned by the previous append. The Begin
 * variants check the plan and the current authority while holding a root lease. The constructor
 * writes PREPARING, and in recoverable modes also the bootstrap and recovery coordinator entries,
 * inside a staging directory, then renames that directory to install/transactions/<attemptId>.
 * Callers record every package's archive before its tree, then call Publish, which seals the
 * candidate, renames it into versions/<id> and swaps the active pointer by compare-and-swap. After
 * that they call either CompleteSystemIntegration or AbortBeforePublication, and finally Dispose,
 * which releases the open streams, tree leases and root lease.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

/// <summary>
/// Owns the root lease from BeginCore until Dispose. The fields seq, previousSha and lastState
/// follow the last journal entry that was written without error, and the public steps check
/// lastState and the receipt sets before they act.
/// </summary>
internal sealed class GenerationInstallTransaction : IDisposable {
    /// <summary>
    /// A static lock, so every instance in the process takes its turn in AppendAt. Two transactions
    /// can therefore never write journal entries at the same moment.
    /// </summary>
    internal static readonly object JournalIoSync = new object();
    /// <summary>
    /// The candidate directory is built under this name. Publish renames it to the sealed name and
    /// journals CANDIDATE_NAME_INTENT before doing so.
    /// </summary>
    private const string BuildingCandidateName = "b";
    private const string SealedCandidateName = "s";
    /// <summary>
    /// Used both as the package kind to compare against and as the forced UnpackTo for runtime
    /// packages in NormalizePackageLayout.
    /// </summary>
    private const string RuntimeGenerationScope = "runtime";
    /// <summary>
    /// Holds an open read stream on an archive together with the identity and hash checked on it.
    /// When ReconstructedViaFileManifest is true, Sha256 holds the plan's expected hash, not the
    /// hash computed from the stream.
    /// </summary>
    internal sealed class VerifiedArchive {
        internal readonly FileStream Stream;
        internal readonly string Identity;
        internal readonly string Sha256;
        internal readonly bool ReconstructedViaFileManifest;
        internal VerifiedArchive(FileStream stream, string identity, string sha256,
                                 bool reconstructedViaFileManifest = false) {
            Stream = stream; Identity = identity; Sha256 = sha256;
            ReconstructedViaFileManifest = reconstructedViaFileManifest;
        }
    }
    /// <summary>
    /// Carries a verified archive from BorrowTransferredArchiveForPreExtract to
    /// CommitPreExtractedPackageArchive. The commit always disposes the lease, and Dispose closes
    /// the stream at most once.
    /// </summary>
    internal sealed class PreExtractedArchiveLease : IDisposable {
        internal readonly GenerationPackagePlan Expected;
        internal readonly string FullPath;
        internal readonly VerifiedArchive Verified;
        private bool disposed;

        internal PreExtractedArchiveLease(GenerationPackagePlan expected, string fullPath,
                                          VerifiedArchive verified) {
            Expected = expected; FullPath = fullPath; Verified = verified;
        }
        internal FileStream Stream { get { return Verified.Stream; } }
        internal string Identity { get { return Verified.Identity; } }
        public void Dispose() {
            if (disposed) { return; }
            disposed = true;
            if (Verified != null && Verified.Stream != null) {
                // Errors while closing the stream are swallowed, so Dispose never throws. This
                // matters because Dispose runs in CommitPreExtractedPackageArchive's finally
                // block.
                try { Verified.Stream.Dispose(); } catch { }
            }
        }
    }
    /// <summary>
    /// The result of scanning a staging directory before it moves into the candidate.
    /// StagingRootIdentity is compared against the moved root's identity. IdentitySha is the hash
    /// of the canonical JSON of the directories and files lists, and it must equal what later
    /// verification computes.
    /// </summary>
    internal sealed class PreScannedPackageTree {
        internal readonly string StagingRootIdentity;
        internal readonly List<string> Directories;
        internal readonly List<Dictionary<string, object>> Files;
        internal readonly string IdentitySha;
        internal PreScannedPackageTree(string stagingRootIdentity, List<string> directories,
                                       List<Dictionary<string, object>> files, string identitySha) {
            StagingRootIdentity = stagingRootIdentity;
            Directories = directories; Files = files; IdentitySha = identitySha;
        }
    }
    /// <summary>
    /// root is normalized once in the constructor. attemptDir is
    /// install/transactions/&lt;attemptId&gt;, and buildingCandidate is attemptDir/candidate.tmp/b.
    /// </summary>
    private readonly string root, attemptDir, transitionsDir, buildingCandidate;
    private readonly List<GenerationPackagePlan> packages;
    private readonly Action<string> log;
    private readonly Action<string> faultHook;
    private readonly Action<string> interruptionObserver;
    private readonly GenerationSystemIntegrationPlan systemIntegrationPlan;
    private readonly GenerationRootLease lease;
    /// <summary>
    /// The fields passed to every journal append. manifestSha256 and
    /// newPointerPayload/newPointerSha256 stay empty until Publish fills them, so entries written
    /// earlier carry empty values.
    /// </summary>
    private readonly Dictionary<string, object> common;
    /// <summary>
    /// True when either the shell bootstrap or the launcher payload is given. It switches on
    /// launcher publication inside the candidate, launcher-aware sealing and verification, and the
    /// launcher pointer switch.
    /// </summary>
    private readonly bool thinShellMode;
    private readonly byte[] generationLauncherBytes;
    private readonly GenerationAuthorityDecision initialAuthority;
    /// <summary>
    /// seq starts at 1 after PREPARING. previousSha is the hash returned by the last append and
    /// chains the next entry to it.
    /// </summary>
    private int seq;
    private string previousSha = "";
    /// <summary>
    /// The state name of the last entry written without error. Publish, CompleteSystemIntegration
    /// and AbortBeforePublication decide what is allowed from it.
    /// </summary>
    private string lastState = "";
    /// <summary>
    /// Set when an append throws, because the entry may or may not be on disk. From then on
    /// AppendAt and AbortBeforePublication refuse with JOURNAL_APPEND_REQUIRES_RECOVERY.
    /// </summary>
    private bool journalAppendUncertain;
    /// <summary>
    /// terminal is set after COMMITTED or ROLLED_BACK. Publish then throws, and
    /// CompleteSystemIntegration and AbortBeforePublication return without doing anything.
    /// </summary>
    private bool terminal, disposed;
    private string namedCandidate, versionDirectory;
    private GenerationLauncherArtifact generationLauncher;
    private GenerationCommitTreeLease commitTreeLease;
    private GenerationLauncherPointerSwitchPlan launcherPointerPlan;
    internal bool SharedComponentReferencesEnabled { get; private set; }
    /// <summary>
    /// IDs of packages with a PACKAGE_ARCHIVE_READY entry. Publish requires its count, and that of
    /// treeReady, to equal the number of packages in the plan.
    /// </summary>
    private readonly HashSet<string> archiveReady = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Archives checked by VerifyTransferredArchive but not yet recorded, each holding its open
    /// stream. The borrow and record methods remove an entry to take over its stream, and Dispose
    /// closes whatever is left.
    /// </summary>
    private readonly Dictionary<string, VerifiedArchive> transferredArchives =
        new Dictionary<string, VerifiedArchive>(StringComparer.Ordinal);
    private readonly HashSet<string> treeReady = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// The tree hash per package as recorded in PACKAGE_TREE_READY. VerifyRecordedPackageAuthority
    /// later requires each package's freshly computed hash to equal it.
    /// </summary>
    private readonly Dictionary<string, string> packageTreeIdentitySha = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Reuse sources registered by RecordComponentReuse. RecordPackageTreeCore checks the copied
    /// tree against the source and removes the entry.
    /// </summary>
    private readonly Dictionary<string, GenerationTree.ReusablePackage> reusedPackages =
        new Dictionary<string, GenerationTree.ReusablePackage>(StringComparer.Ordinal);
    /// <summary>
    /// Packages recorded as references to another generation's tree, not copied. They change
    /// pointer paths, authority digests and how package identity is read.
    /// </summary>
    private readonly Dictionary<string, GenerationComponentReference> componentReferences =
        new Dictionary<string, GenerationComponentReference>(StringComparer.Ordinal);
    /// <summary>
    /// Guards the receipt sets and dictionaries above. Hashing and scanning run outside this lock,
    /// and only the check-and-publish steps run under it.
    /// </summary>
    private readonly object archiveTransferLock = new object();
    /// <summary>
    /// Makes the interruption observer run one call at a time when several
    /// PreScanExtractedPackageTree calls scan at once.
    /// </summary>
    private readonly object interruptionObserverLock = new object();

    /// <summary>
    /// The attempt directory is laid out under a staging name, the PREPARING entry (and in
    /// recoverable modes the bootstrap and coordinator entries) is written there, and only then is
    /// the directory renamed to its attempt name. The attempt therefore never appears without its
    /// first journal entries. The lease passed in is disposed by BeginCore if this constructor
    /// throws.
    /// </summary>
    private GenerationInstallTransaction(string root, List<GenerationPackagePlan> packages, Action<string> log, Action<string> faultHook,
                                         GenerationRootLease lease, GenerationAuthorityDecision initialAuthority,
                                         Action<string> interruptionObserver,
                                         GenerationSystemIntegrationPlan systemIntegrationPlan, byte[] stableBootstrapBytes,
                                         byte[] shellBootstrapBytes, byte[] generationLauncherPayload, string recoveryCoordinatorSource) {
        this.root = GenerationPath.NormalizeRoot(root);
        this.packages = packages;
        // A null log becomes a no-op delegate, so later calls need no null checks.
        this.log = log ?? delegate(string _) {};
        this.faultHook = faultHook;
        this.interruptionObserver = interruptionObserver;
        this.lease = lease;
        // Either of the two payloads switches thin-shell mode on, and then all three payloads must
        // be non-empty. For example, shell bytes with a null launcher payload set the mode and
        // then throw THIN_SHELL_RESOURCE_SET_INCOMPLETE.
        thinShellMode = shellBootstrapBytes != null || generationLauncherPayload != null;
        if (thinShellMode && (shellBootstrapBytes == null || shellBootstrapBytes.Length == 0 ||
            generationLauncherPayload == null || generationLauncherPayload.Length == 0 ||
            stableBootstrapBytes == null || stableBootstrapBytes.Length == 0)) {
            throw new InvalidDataException("THIN_SHELL_RESOURCE_SET_INCOMPLETE");
        }
        generationLauncherBytes = generationLauncherPayload;
        if (initialAuthority == null) { throw new ArgumentNullException("initialAuthority"); }
        this.initialAuthority = initialAuthority;
        // The "N" format gives 32 hex digits with no dashes. The value names the attempt directory
        // and goes into every journal entry.
        string attemptId = Guid.NewGuid().ToString("N");
        attemptDir = Path.Combine(this.root, "install", "transactions", attemptId);
        transitionsDir = Path.Combine(attemptDir, "transitions");
        buildingCandidate = Path.Combine(attemptDir, "candidate.tmp", BuildingCandidateName);
        string oldPointer = initialAuthority.PointerPayload ?? "";
        // The old pointer must equal its own canonical form exactly. Later steps compare pointer
        // payloads as ordinal strings, so any formatting difference would make those comparisons
        // fail.
        if (oldPointer.Length > 0) {
            Dictionary<string, object> parsedPointer = GenerationJson.ParseObject(oldPointer);
            if (!string.Equals(oldPointer, GenerationJson.Canonical(parsedPointer), StringComparison.Ordinal)) {
                throw new InvalidDataException("ACTIVE_POINTER_NONCANONICAL");
            }
        }
        common = new Dictionary<string, object>();
        common["attemptId"] = attemptId;
        common["manifestSha256"] = "";
        common["newPointerPayload"] = "";
        common["newPointerSha256"] = "";
        common["oldPointerPayload"] = oldPointer;
        // With no active generation both old pointer fields stay empty. AbortBeforePublication
        // treats an unreadable or absent pointer file as hash "", which then matches this empty
        // value.
        common["oldPointerSha256"] = oldPointer.Length == 0 ? "" : GenerationHash.Text(oldPointer);
        // The process ID joined with a random GUID, for example "1234-<32 hex>". When a system
        // integration plan is given, the value is replaced by the result of binding it to the user
        // context.
        string ownerNonce = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N");
        if (systemIntegrationPlan != null) {
            ownerNonce = GenerationSystemIntegrationUserContext.BindNewOwnerProcessNonce(ownerNonce);
        }
        common["ownerProcessNonce"] = ownerNonce;
        if (thinShellMode) {
            GenerationThinShellBootstrapAuthority.BindCommon(common, shellBootstrapBytes, stableBootstrapBytes);
        }
        if (systemIntegrationPlan != null) {
            // The plan is rebuilt from its own payload and hash through FromCommon. The normalized
            // plan is stored, bound to the owner nonce, and its payload and hash are written into
            // common, so every entry records the normalized plan.
            GenerationSystemIntegrationPlan normalizedPlan = GenerationSystemIntegrationPlan.FromCommon(
                new Dictionary<string, object> {
                    { "systemIntegrationPlanPayload", systemIntegrationPlan.Payload },
                    { "systemIntegrationPlanSha256", systemIntegrationPlan.Sha256 }
                }, true);
            this.systemIntegrationPlan = normalizedPlan;
            normalizedPlan.BindUserContextFromOwnerProcessNonce(ownerNonce);
            common["systemIntegrationPlanPayload"] = normalizedPlan.Payload;
            common["systemIntegrationPlanSha256"] = normalizedPlan.Sha256;
        } else {
            this.systemIntegrationPlan = null;
        }
        string transactionStaging = Path.Combine(this.root, "install", "transaction-staging");
        // The staging name includes the attempt ID and a second GUID, which keeps two constructors
        // from colliding on the same staging directory.
        string preparingName = ".creating-" + attemptId + "-" + Guid.NewGuid().ToString("N");
        string stagingRelative = "install/transaction-staging/" + preparingName;
        string preparing = Path.Combine(transactionStaging, preparingName);
        // Both parent directories must be owned plain directories. The attempt name and the
        // staging name must both be absent before the staging tree is built.
        GenerationPath.RequireOwnedPlainDirectory(this.root, "install/transactions", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, "install/transaction-staging", true);
        GenerationPath.RequireAbsentPath(this.root, "install/transactions/" + attemptId);
        GenerationPath.RequireAbsentPath(this.root, stagingRelative);
        // The subdirectories are made in the staging tree before the rename. The attempt directory
        // therefore already holds transitions, downloads, extract, private-staging and
        // candidate.tmp/b when it first appears.
        GenerationPath.RequireOwnedPlainDirectory(this.root, stagingRelative, true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, stagingRelative + "/transitions", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, stagingRelative + "/downloads", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, stagingRelative + "/extract", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, stagingRelative + "/private-staging", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, stagingRelative + "/candidate.tmp", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, stagingRelative + "/candidate.tmp/b", true);
        // Captured before the rename and compared with attemptDir's identity afterwards. This
        // proves the renamed directory is the same one that was prepared.
        string preparingIdentity = GenerationFileIdentity.Capture(preparing);
        if (this.faultHook != null) { this.faultHook("after-attempt-staging-before-preparing"); }
        // The first entry has sequence 1 and an empty previous hash and is written into the
        // staging directory. It stores the initial authority's pointer, launcher and receipt
        // fields, which the old-authority checks later compare against.
        previousSha = GenerationJournal.Append(preparing, common, 1, "", "PREPARING", Objects(
            "candidateBuildingPath", RelativeToRoot(buildingCandidate),
            "closedHistoryLookup", "stable-setup-terminal-history-v1",
            "initialOldPointerIdentity", initialAuthority.PointerIdentity ?? "",
            "initialOldLauncherRelativePath", initialAuthority.LauncherRelativePath ?? "",
            "initialOldLauncherSha256", initialAuthority.LauncherSha256 ?? "",
            "initialOldLauncherIdentity", initialAuthority.LauncherIdentity ?? "",
            "initialOldInstallReceiptIdentity", initialAuthority.InstallReceiptIdentity ?? "",
            "initialOldInstallReceiptPayload", initialAuthority.InstallReceiptPayload ?? "",
            "initialOldInstallReceiptSha256", initialAuthority.InstallReceiptSha256 ?? ""));
        seq = 1; lastState = "PREPARING";
        // A non-null stableBootstrapBytes means a recoverable start. The bootstrap and coordinator
        // are published, and their READY entries appended, before the attempt is renamed into
        // view.
        if (stableBootstrapBytes != null) {
            if (stableBootstrapBytes.Length == 0) {
                throw new InvalidDataException("BOOTSTRAP_PAYLOAD_MISSING");
            }
            if (string.IsNullOrWhiteSpace(recoveryCoordinatorSource)) {
                throw new InvalidDataException("RECOVERY_COORDINATOR_SOURCE_MISSING");
            }
            Fault("after-recovery-bootstrap-preparing");
            ObserveInterruption("stable-bootstrap-copy");
            // Thin-shell mode publishes both the shell and the legacy bootstrap, while the other
            // mode publishes only the legacy bootstrap.
            if (thinShellMode) {
                EnsureThinShellBootstrapsAt(preparing, shellBootstrapBytes, stableBootstrapBytes);
            } else {
                EnsureStableBootstrapAt(preparing, stableBootstrapBytes);
            }
            Fault("after-bootstrap-ready-before-coordinator");
            ObserveInterruption("recovery-coordinator-copy");
            EnsureRecoveryCoordinatorAt(preparing, recoveryCoordinatorSource);
            this.log("RECOVERY_AUTHORITY_READY_BEFORE_ATTEMPT_VISIBILITY:" + AttemptId);
            Fault("after-coordinator-ready-before-attempt-rename");
        }
        if (this.faultHook != null) { this.faultHook("after-preparing-before-attempt-rename"); }
        // The delegate checks its conditions again before the move: the staging directory is owned
        // and plain, and the attempt name is still absent.
        GenerationPath.MoveDirectoryWithTransientRetry(preparing, attemptDir,
            delegate() {
                GenerationPath.RequireOwnedPlainDirectory(this.root, stagingRelative, false);
                GenerationPath.RequireOwnedPlainDirectory(this.root, "install/transactions", false);
                GenerationPath.RequireAbsentPath(this.root, "install/transactions/" + attemptId);
            }, this.log);
        GenerationPath.RequireOwnedPlainDirectory(this.root, "install/transactions/" + attemptId, false);
        // The identity is compared without regard to case, because identities are compared that
        // way throughout this class.
        if (!string.Equals(preparingIdentity, GenerationFileIdentity.Capture(attemptDir), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("ATTEMPT_RENAME_IDENTITY_MISMATCH");
        }
        if (this.faultHook != null) { this.faultHook("after-attempt-rename"); }
    }

    /// <summary>
    /// Read from common each time. The value is set once in the constructor and never changed.
    /// </summary>
    public string AttemptId { get { return GenerationJson.String(common, "attemptId", true); } }
    /// <summary>
    /// Each access checks again that the directory under this attempt is an owned plain directory
    /// and returns its path.
    /// </summary>
    public string DownloadDirectory {
        get { return GenerationPath.RequireOwnedPlainDirectory(root, "install/transactions/" + AttemptId + "/downloads", false); }
    }
    /// <summary>
    /// Refers to the building name b. Publish renames that directory to s, so this property belongs
    /// to the phase before publication.
    /// </summary>
    public string CandidateDirectory {
        get { return GenerationPath.RequireOwnedPlainDirectory(root, "install/transactions/" + AttemptId + "/candidate.tmp/b", false); }
    }
    public string ExtractionRoot {
        get { return GenerationPath.RequireOwnedPlainDirectory(root, "install/transactions/" + AttemptId + "/extract", false); }
    }

    /// <summary>
    /// The Begin overloads fill the missing arguments with null or false and end in BeginCore with
    /// no bootstrap, so those attempts record no recovery authority.
    /// </summary>
    public static GenerationInstallTransaction Begin(string root, List<GenerationPackagePlan> packages, Action<string> log, Action<string> faultHook) {
        return Begin(root, packages, log, faultHook, null);
    }
    public static GenerationInstallTransaction Begin(string root, List<GenerationPackagePlan> packages, Action<string> log, Action<string> faultHook, Func<string> liveProcessProbe) {
        return Begin(root, packages, log, faultHook, liveProcessProbe, null);
    }
    public static GenerationInstallTransaction Begin(string root, List<GenerationPackagePlan> packages, Action<string> log, Action<string> faultHook,
                                                     Func<string> liveProcessProbe, Action<string> interruptionObserver) {
        return Begin(root, packages, log, faultHook, liveProcessProbe, interruptionObserver, null);
    }
    public static GenerationInstallTransaction Begin(string root, List<GenerationPackagePlan> packages, Action<string> log, Action<string> faultHook,
                                                     Func<string> liveProcessProbe, Action<string> interruptionObserver,
                                                     GenerationSystemIntegrationPlan systemIntegrationPlan) {
        return Begin(root, packages, log, faultHook, liveProcessProbe, interruptionObserver,
            systemIntegrationPlan, false);
    }
    internal static GenerationInstallTransaction Begin(string root, List<GenerationPackagePlan> packages,
            Action<string> log, Action<string> faultHook, Func<string> liveProcessProbe,
            Action<string> interruptionObserver, GenerationSystemIntegrationPlan systemIntegrationPlan,
            bool reuseInstalledComponents) {
        return BeginCore(root, packages, log, faultHook, liveProcessProbe, interruptionObserver,
            systemIntegrationPlan, null, null, null, null, false, reuseInstalledComponents);
    }
    /// <summary>
    /// The recoverable start in legacy mode. It checks the bootstrap and coordinator inputs before
    /// the lease is taken, then passes null shell and launcher payloads, so thinShellMode stays
    /// false.
    /// </summary>
    public static GenerationInstallTransaction BeginRecoverable(string root, List<GenerationPackagePlan> packages,
            byte[] stableBootstrapBytes, string recoveryCoordinatorSource, Action<string> log, Action<string> faultHook,
            Func<string> liveProcessProbe, Action<string> interruptionObserver, GenerationSystemIntegrationPlan systemIntegrationPlan) {
        if (stableBootstrapBytes == null || stableBootstrapBytes.Length == 0) { throw new InvalidDataException("BOOTSTRAP_PAYLOAD_MISSING"); }
        if (string.IsNullOrWhiteSpace(recoveryCoordinatorSource)) { throw new InvalidDataException("RECOVERY_COORDINATOR_SOURCE_MISSING"); }
        return BeginCore(root, packages, log, faultHook, liveProcessProbe, interruptionObserver,
            systemIntegrationPlan, stableBootstrapBytes, null, null, recoveryCoordinatorSource);
    }
    /// <summary>
    /// The public variant never reuses installed components. It forwards acceptParkedAuthority and
    /// fixes reuse to false.
    /// </summary>
    public static GenerationInstallTransaction BeginThinShellRecoverable(string root, List<GenerationPackagePlan> packages,
            byte[] shellBootstrapBytes, byte[] generationLauncherBytes, byte[] legacyStableBootstrapBytes,
            string recoveryCoordinatorSource, Action<string> log, Action<string> faultHook,
            Func<string> liveProcessProbe, Action<string> interruptionObserver,
            GenerationSystemIntegrationPlan systemIntegrationPlan, bool acceptParkedAuthority = false) {
        return BeginThinShellRecoverable(root, packages, shellBootstrapBytes, generationLauncherBytes,
            legacyStableBootstrapBytes, recoveryCoordinatorSource, log, faultHook, liveProcessProbe,
            interruptionObserver, systemIntegrationPlan, acceptParkedAuthority, false);
    }
    /// <summary>
    /// Each of the four inputs is checked with its own error code before the root lease is
    /// acquired, so a missing resource never takes the lease.
    /// </summary>
    internal static GenerationInstallTransaction BeginThinShellRecoverable(string root, List<GenerationPackagePlan> packages,
            byte[] shellBootstrapBytes, byte[] generationLauncherBytes, byte[] legacyStableBootstrapBytes,
            string recoveryCoordinatorSource, Action<string> log, Action<string> faultHook,
            Func<string> liveProcessProbe, Action<string> interruptionObserver,
            GenerationSystemIntegrationPlan systemIntegrationPlan, bool acceptParkedAuthority,
            bool reuseInstalledComponents) {
        if (shellBootstrapBytes == null || shellBootstrapBytes.Length == 0) {
            throw new InvalidDataException("LAUNCHER_SHELL_RESOURCE_MISSING");
        }
        if (generationLauncherBytes == null || generationLauncherBytes.Length == 0) {
            throw new InvalidDataException("GENERATION_LAUNCHER_RESOURCE_MISSING");
        }
        if (legacyStableBootstrapBytes == null || legacyStableBootstrapBytes.Length == 0) {
            throw new InvalidDataException("LEGACY_LAUNCHER_RESOURCE_MISSING");
        }
        if (string.IsNullOrWhiteSpace(recoveryCoordinatorSource)) {
            throw new InvalidDataException("RECOVERY_COORDINATOR_SOURCE_MISSING");
        }
        return BeginCore(root, packages, log, faultHook, liveProcessProbe, interruptionObserver,
            systemIntegrationPlan, legacyStableBootstrapBytes, shellBootstrapBytes, generationLauncherBytes,
            recoveryCoordinatorSource, acceptParkedAuthority, reuseInstalledComponents);
    }
    /// <summary>
    /// Checks the package plan, forces runtime packages to unpack to "runtime", takes the root
    /// lease and picks an authority decision. If anything fails, including the constructor, the
    /// reuse tree and the lease are disposed and the exception is rethrown.
    /// </summary>
    private static GenerationInstallTransaction BeginCore(string root, List<GenerationPackagePlan> packages,
            Action<string> log, Action<string> faultHook, Func<string> liveProcessProbe,
            Action<string> interruptionObserver, GenerationSystemIntegrationPlan systemIntegrationPlan,
            byte[] stableBootstrapBytes, byte[] shellBootstrapBytes, byte[] generationLauncherBytes,
            string recoveryCoordinatorSource, bool acceptParkedAuthority = false,
            bool reuseInstalledComponents = false) {
        if (packages == null) { throw new ArgumentNullException("packages"); }
        GenerationPackageSet.RequireValid(packages);
        NormalizePackageLayout(packages);
        GenerationRootLease lease = GenerationRootLease.Acquire(root);
        GenerationAuthorityDecision authority = null;
        try {
            // A parked keep-data installation is used only when the caller accepts it and one
            // exists. Otherwise the reuse flag chooses a component-reuse inspection or the full
            // inspection.
            authority = acceptParkedAuthority && KeepDataInstallation.Exists(root)
                ? KeepDataInstallation.ValidateParked(root, null, false)
                : reuseInstalledComponents ? GenerationAuthority.InspectForComponentReuse(root)
                : GenerationAuthority.Inspect(root, null, true, true);
            // NO_ACTIVE_GENERATION is the single refusal that is let through, so a fresh install
            // can start. Any other refusal throws using the authority's code.
            if (!authority.Allowed && authority.Code != "NO_ACTIVE_GENERATION") {
                throw new InvalidOperationException(authority.Code);
            }
            if (authority.LegacyLayout) {
                throw new InvalidOperationException("LEGACY_LAYOUT_ADOPTION_REQUIRED");
            }
            GenerationRollbackSlot.ValidateNamespace(root);
            // The probe returns a description of a live process that would race with the
            // transaction. Any non-blank answer blocks the start and is placed in the exception
            // message.
            string liveOwner = liveProcessProbe == null ? null : liveProcessProbe();
            if (!string.IsNullOrWhiteSpace(liveOwner)) {
                throw new InvalidOperationException("TXN_OWNED_PROCESS_RACE_BLOCKED:" + liveOwner);
            }
            return new GenerationInstallTransaction(root, packages, log, faultHook, lease, authority,
                interruptionObserver, systemIntegrationPlan, stableBootstrapBytes, shellBootstrapBytes,
                generationLauncherBytes, recoveryCoordinatorSource);
        } catch {
            // The reuse tree may hold open handles on the installed generation, so it is closed on
            // failure. On success the transaction keeps it until CloseReuseTree.
            if (authority != null && authority.ReuseTree != null) {
                authority.ReuseTree.Dispose();
            }
            lease.Dispose();
            throw;
        }
    }

    public void EnsureStableBootstrap(byte[] bootstrapBytes) {
        EnsureStableBootstrapAt(attemptDir, bootstrapBytes);
    }

    /// <summary>
    /// Either adopts an existing legacy bootstrap whose hash matches or publishes a new one. It
    /// journals an intent before publishing, so recovery can see a file it may have created, and
    /// ends with BOOTSTRAP_READY in both cases.
    /// </summary>
    private void EnsureStableBootstrapAt(string transactionAttempt, byte[] bootstrapBytes) {
        if (bootstrapBytes == null || bootstrapBytes.Length == 0) {
            throw new InvalidDataException("BOOTSTRAP_PAYLOAD_MISSING");
        }
        string target = Path.Combine(root, GenerationThinShellBootstrapAuthority.LegacyRelativePath);
        string expected = GenerationHash.Bytes(bootstrapBytes);
        bool present = GenerationPath.RequirePlainFileOrAbsent(target);
        // An existing file with a different hash is a conflict. A matching file is recorded as
        // verified_existing with its identity, and no intent is written.
        if (present) {
            string existing = GenerationHash.File(target);
            if (!string.Equals(existing, expected, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("STABLE_BOOTSTRAP_CONFLICT");
            }
            AppendAt(transactionAttempt, "BOOTSTRAP_READY", Objects("adoption", "verified_existing", "bootstrapIdentity",
                GenerationFileIdentity.CaptureImmutableFile(target), "bootstrapSha256", existing));
            return;
        }
        AppendAt(transactionAttempt, "BOOTSTRAP_CREATE_INTENT", Objects("bootstrapSha256", expected));
        Fault("after-bootstrap-intent-before-publish");
        GenerationDurableFile.PublishNewBytes(Path.Combine(transactionAttempt, "private-staging"),
            target, bootstrapBytes);
        Fault("after-bootstrap-rename-before-ready");
        AppendAt(transactionAttempt, "BOOTSTRAP_READY", Objects("bootstrapIdentity",
            GenerationFileIdentity.CaptureImmutableFile(target), "bootstrapSha256",
            GenerationHash.File(target)));
    }

    /// <summary>
    /// Inspects both bootstrap files, writes a single intent when either is missing or needs
    /// migration, publishes or migrates the legacy file before the shell file, then reads both
    /// back. The READY adoption value is migrated_known_unsigned_authority if either was migrated,
    /// published_or_verified if either was missing, and verified_existing otherwise.
    /// </summary>
    private void EnsureThinShellBootstrapsAt(string transactionAttempt, byte[] shellBytes, byte[] legacyBytes) {
        if (shellBytes == null || shellBytes.Length == 0 || legacyBytes == null || legacyBytes.Length == 0) {
            throw new InvalidDataException("THIN_SHELL_RESOURCE_SET_INCOMPLETE");
        }
        string shellTarget = Path.Combine(root, GenerationThinShellBootstrapAuthority.ShellRelativePath);
        string launcherTarget = Path.Combine(root, GenerationThinShellBootstrapAuthority.LegacyRelativePath);
        string expectedShell = GenerationHash.Bytes(shellBytes);
        string expectedLauncher = GenerationHash.Bytes(legacyBytes);
        bool shellPresent = GenerationPath.RequirePlainFileOrAbsent(shellTarget);
        bool launcherPresent = GenerationPath.RequirePlainFileOrAbsent(launcherTarget);
        // Each existing file is inspected against the expected bytes, with a conflict code of its
        // own. A file that is absent gets no migration plan.
        GenerationPinnedBootstrapMigrationPlan shellMigration = shellPresent
            ? GenerationPinnedBootstrapMigration.InspectExisting(
                shellTarget, GenerationThinShellBootstrapAuthority.ShellRelativePath, "LAUNCHER_SHELL_CONFLICT", shellBytes)
            : null;
        GenerationPinnedBootstrapMigrationPlan launcherMigration = launcherPresent
            ? GenerationPinnedBootstrapMigration.InspectExisting(
                launcherTarget, GenerationThinShellBootstrapAuthority.LegacyRelativePath, "STABLE_BOOTSTRAP_CONFLICT", legacyBytes)
            : null;

        // For example, the shell present and current but the launcher absent gives an intent with
        // legacyLauncherInitiallyPresent "false" and launcherShellInitiallyPresent "true". Only
        // the launcher is then published.
        if (!shellPresent || !launcherPresent ||
            (shellMigration != null && shellMigration.RequiresMigration) ||
            (launcherMigration != null && launcherMigration.RequiresMigration)) {
            AppendAt(transactionAttempt, "BOOTSTRAP_CREATE_INTENT", Objects(
                "bootstrapSha256", expectedLauncher,
                "legacyLauncherInitiallyPresent", launcherPresent ? "true" : "false",
                "legacyLauncherMigration", launcherMigration != null && launcherMigration.RequiresMigration
                    ? "known_unsigned_to_signed" : "none",
                "launcherShellInitiallyPresent", shellPresent ? "true" : "false",
                "launcherShellMigration", shellMigration != null && shellMigration.RequiresMigration
                    ? "known_unsigned_to_signed" : "none",
                "launcherShellSha256", expectedShell));
            Fault("after-bootstrap-intent-before-publish");
            string privateDirectory = Path.Combine(transactionAttempt, "private-staging");
            // launcherMigration is only dereferenced when launcherPresent is true, which is
            // exactly when it was created. The same holds for shellMigration below.
            if (!launcherPresent) {
                GenerationDurableFile.PublishNewBytes(privateDirectory, launcherTarget, legacyBytes);
            } else if (launcherMigration.RequiresMigration) {
                GenerationPinnedBootstrapMigration.Apply(privateDirectory, launcherMigration);
            }
            Fault("after-legacy-bootstrap-publish-before-shell");
            if (!shellPresent) {
                GenerationDurableFile.PublishNewBytes(privateDirectory, shellTarget, shellBytes);
            } else if (shellMigration.RequiresMigration) {
                GenerationPinnedBootstrapMigration.Apply(privateDirectory, shellMigration);
            }
            Fault("after-shell-bootstrap-publish-before-ready");
        }

        // Both streams stay open while they are hashed and until BOOTSTRAP_READY is appended. The
        // recorded identities and hashes come from the opened streams, not from a later lookup by
        // path.
        string launcherIdentity;
        using (FileStream launcherStream = GenerationFileIdentity.OpenImmutableReadLease(
            launcherTarget, out launcherIdentity)) {
            string actualLauncher = GenerationHash.Stream(launcherStream);
            string shellIdentity;
            using (FileStream shellStream = GenerationFileIdentity.OpenImmutableReadLease(
                shellTarget, out shellIdentity)) {
                string actualShell = GenerationHash.Stream(shellStream);
                if (!string.Equals(actualLauncher, expectedLauncher, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(actualShell, expectedShell, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_READBACK_MISMATCH");
                }
                AppendAt(transactionAttempt, "BOOTSTRAP_READY", Objects(
                    "adoption", (shellMigration != null && shellMigration.RequiresMigration) ||
                        (launcherMigration != null && launcherMigration.RequiresMigration) ? "migrated_known_unsigned_authority" :
                        (!shellPresent || !launcherPresent ? "published_or_verified" : "verified_existing"),
                    "bootstrapIdentity", launcherIdentity, "bootstrapSha256", actualLauncher,
                    "launcherShellIdentity", shellIdentity, "launcherShellSha256", actualShell));
            }
        }
    }

    public void EnsureRecoveryCoordinator(string sourceExecutable) {
        EnsureRecoveryCoordinatorAt(attemptDir, sourceExecutable);
    }

    /// <summary>
    /// Reads the whole source into memory, checks that it did not change during the read, and then
    /// publishes it under a name made from its hash. Publishing follows the same intent-then-ready
    /// pattern as the bootstrap.
    /// </summary>
    private void EnsureRecoveryCoordinatorAt(string transactionAttempt, string sourceExecutable) {
        if (!File.Exists(sourceExecutable)) {
            throw new FileNotFoundException("RECOVERY_COORDINATOR_SOURCE_MISSING", sourceExecutable);
        }
        byte[] coordinatorBytes;
        string expected;
        using (FileStream source = new FileStream(sourceExecutable, FileMode.Open, FileAccess.Read,
                FileShare.Read, 128 * 1024, FileOptions.SequentialScan)) {
            // The buffer is indexed by int, so lengths above int.MaxValue are rejected before
            // allocation.
            if (source.Length < 0 || source.Length > int.MaxValue) {
                throw new InvalidDataException("RECOVERY_COORDINATOR_SOURCE_SIZE_INVALID");
            }
            string before = GenerationFileIdentity.Capture(sourceExecutable);
            expected = GenerationHash.Stream(source);
            coordinatorBytes = new byte[(int)source.Length];
            // Read may return fewer bytes than asked for, so the loop keeps going until the buffer
            // is full. A zero return before then is treated as truncation.
            int offset = 0;
            while (offset < coordinatorBytes.Length) {
                int count = source.Read(coordinatorBytes, offset, coordinatorBytes.Length - offset);
                if (count <= 0) { throw new EndOfStreamException("RECOVERY_COORDINATOR_SOURCE_TRUNCATED"); }
                offset += count;
            }
            // Three checks show the file was stable: no byte remains past the expected length, the
            // identity is the same as before, and the stream hash equals the hash of the buffered
            // bytes. Any failure throws RECOVERY_COORDINATOR_SOURCE_CHANGED.
            if (source.ReadByte() >= 0 ||
                    !string.Equals(before, GenerationFileIdentity.Capture(sourceExecutable), StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(expected, GenerationHash.Bytes(coordinatorBytes), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("RECOVERY_COORDINATOR_SOURCE_CHANGED");
            }
        }

        // The file name is the content hash, so identical coordinator bytes map to one file. For
        // example, a hash "ab…" gives install/coordinator/ab….exe.
        string relative = Path.Combine("install", "coordinator", expected + ".exe");
        GenerationPath.RequireOwnedPlainDirectory(root, "install/coordinator", true);
        string target = Path.Combine(root, relative);
        bool present = GenerationPath.RequirePlainFileOrAbsent(target);
        // A missing target is published after an intent. An existing target must hash to the same
        // value. Both paths record READY, with an adoption of published_new or verified_existing.
        if (!present) {
            AppendAt(transactionAttempt, "RECOVERY_COORDINATOR_CREATE_INTENT", Objects(
                "coordinatorRelativePath", relative.Replace('\\', '/'), "coordinatorSha256", expected));
            Fault("after-coordinator-intent-before-publish");
            GenerationDurableFile.PublishNewBytes(Path.Combine(transactionAttempt, "private-staging"),
                target, coordinatorBytes);
            Fault("after-coordinator-rename-before-ready");
        } else if (!string.Equals(GenerationHash.File(target), expected, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("RECOVERY_COORDINATOR_CONFLICT");
        }
        AppendAt(transactionAttempt, "RECOVERY_COORDINATOR_READY", Objects(
            "adoption", present ? "verified_existing" : "published_new",
            "coordinatorIdentity", GenerationFileIdentity.CaptureImmutableFile(target),
            "coordinatorRelativePath", relative.Replace('\\', '/'), "coordinatorSha256", expected));
    }

    /// <summary>
    /// Records the archive through OpenAndRecordPackageArchive and closes the returned stream at
    /// once. No extraction hash is passed, so the package-specific mismatch code is used.
    /// </summary>
    public void RecordPackageArchive(GenerationPackagePlan package, string archivePath) {
        string unusedArchiveIdentity;
        using (OpenAndRecordPackageArchive(package, archivePath, null, out unusedArchiveIdentity)) { }
    }

    /// <summary>
    /// Opens the reuse package only to learn whether it is available, and the using block disposes
    /// it again.
    /// </summary>
    internal bool CanReuseExistingComponent(GenerationPackagePlan package) {
        using (GenerationTree.ReusablePackage reusable = TryPrepareComponentReuse(package)) {
            return reusable != null;
        }
    }

    /// <summary>
    /// Makes ready an archive for extraction without recording it yet. It takes a stream already
    /// checked by VerifyTransferredArchive when one exists, or checks the file now, then confirms
    /// the file identity and hands the stream to a lease that CommitPreExtractedPackageArchive
    /// records later.
    /// </summary>
    internal PreExtractedArchiveLease BorrowTransferredArchiveForPreExtract(
            GenerationPackagePlan package, string archivePath, string extractionSha256) {
        GenerationPackagePlan expected = FindPackage(package);
        string fullPath = RequireArchivePath(expected, archivePath);
        // When the caller gives an extraction hash, it must equal the plan's archive hash. A null
        // hash skips this check.
        if (extractionSha256 != null && !string.Equals(extractionSha256,
            expected.ArchiveSha256, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PACKAGE_ARCHIVE_SHA_MISMATCH:" + expected.Id);
        }
        VerifiedArchive verified;
        bool fromInspection = false;
        lock (archiveTransferLock) {
            if (archiveReady.Contains(expected.Id)) {
                throw new InvalidOperationException("PACKAGE_ARCHIVE_ALREADY_RECORDED:" + expected.Id);
            }
            if (transferredArchives.TryGetValue(expected.Id, out verified)) {
                // The pre-checked stream must be for the same full path, compared without regard
                // to case, and must carry the expected hash.
                if (!string.Equals(fullPath, verified.Stream.Name, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("ZIP_ARCHIVE_IDENTITY_CHANGED");
                }
                if (!string.Equals(verified.Sha256, expected.ArchiveSha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("PACKAGE_ARCHIVE_SHA_MISMATCH:" + expected.Id);
                }
                // Removing the entry hands the stream from the dictionary to this call. Dispose
                // will no longer close it, and the lease or the catch below must.
                transferredArchives.Remove(expected.Id);
                fromInspection = true;
            }
        }
        if (!fromInspection) {
            // The extract flag only chooses the error code AuthenticateArchive throws on a hash
            // mismatch.
            verified = AuthenticateArchive(expected, fullPath, extractionSha256 != null);
        }
        try {
            RequireCurrentArchive(fullPath, verified);
            return new PreExtractedArchiveLease(expected, fullPath, verified);
        } catch {
            // No lease reaches the caller on this path, so the stream is closed here.
            verified.Stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks the file identity again, marks the package archive-ready and appends
    /// PACKAGE_ARCHIVE_READY. The lease is disposed in finally whether this succeeds or fails, so a
    /// lease can be committed only once.
    /// </summary>
    internal void CommitPreExtractedPackageArchive(PreExtractedArchiveLease leased) {
        if (leased == null) { throw new ArgumentNullException("leased"); }
        try {
            RequireCurrentArchive(leased.FullPath, leased.Verified);
            string sha = leased.Verified.Sha256;
            long length = leased.Verified.Stream.Length;
            string relative = RelativeToRoot(leased.FullPath);
            string identity = leased.Verified.Identity;
            lock (archiveTransferLock) {
                // Taking the receipt and appending under one lock keeps two commits for the same
                // package from both writing an entry.
                if (!archiveReady.Add(leased.Expected.Id)) {
                    throw new InvalidOperationException("PACKAGE_ARCHIVE_ALREADY_RECORDED:" + leased.Expected.Id);
                }
                Dictionary<string, object> archiveReadyObjects = Objects(
                    "archiveBytes", length.ToString(CultureInfo.InvariantCulture),
                    "archiveRelativePath", relative,
                    "archiveSha256", sha, "packageId", leased.Expected.Id, "packageKind", leased.Expected.Kind);
                // Archives accepted through the file manifest carry two extra fields. The manifest
                // hash is lower-cased, and a null manifest hash becomes "".
                if (leased.Verified.ReconstructedViaFileManifest) {
                    archiveReadyObjects["reconstructedViaFileManifest"] = "true";
                    archiveReadyObjects["fileManifestSha256"] = (leased.Expected.FileManifestSha256 ?? "").ToLowerInvariant();
                }
                Append("PACKAGE_ARCHIVE_READY", archiveReadyObjects);
                // A failure here is only logged, since the PACKAGE_ARCHIVE_READY entry is already
                // written. previousSha now names that entry.
                try {
                    GenerationMaterialRetention.RecordArchive(root, AttemptId, lease,
                        relative, identity, length, sha, previousSha);
                } catch (Exception ex) {
                    log("TRANSACTION_MATERIAL_OWNERSHIP_UNAVAILABLE:" + ex.GetType().Name);
                }
            }
        } finally {
            leased.Dispose();
        }
    }

    /// <summary>
    /// Scans directories and then files under the staging root, hashes the canonical JSON of both
    /// lists, and requires the root identity to be unchanged across the scan. The result is valid
    /// only for that root until it is moved.
    /// </summary>
    internal PreScannedPackageTree PreScanExtractedPackageTree(string stagingRoot) {
        GenerationPath.RequirePlainDirectory(stagingRoot);
        string stagingIdentity = GenerationFileIdentity.Capture(stagingRoot);
        // The wrapper puts every observer call under interruptionObserverLock, so scans that run
        // at the same time call the observer one at a time. With no observer, the scans get null.
        Action<string> observer = interruptionObserver == null ? null
            : delegate(string phase) {
                lock (interruptionObserverLock) { interruptionObserver(phase); }
            };
        List<string> directories = GenerationTree.ScanDirectories(stagingRoot,
            observer, "package-tree-scan");
        List<Dictionary<string, object>> files = GenerationTree.ScanFiles(stagingRoot,
            observer, "package-tree-scan");
        string identitySha = GenerationHash.Text(GenerationJson.Canonical(
            new Dictionary<string, object> { { "directories", directories }, { "files", files } }));
        if (!string.Equals(GenerationFileIdentity.Capture(stagingRoot), stagingIdentity,
                StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PACKAGE_TREE_STAGING_IDENTITY_CHANGED");
        }
        return new PreScannedPackageTree(stagingIdentity, directories, files, identitySha);
    }

    /// <summary>
    /// A null pre-scan falls back to RecordPackageTree, which scans again after the move. Either
    /// way, timing is recorded when a performance observer is active.
    /// </summary>
    internal void RecordPreScannedPackageTree(GenerationPackagePlan package, string packageRoot,
            PreScannedPackageTree preScanned) {
        if (preScanned == null) {
            RecordPackageTree(package, packageRoot);
            return;
        }
        InstallerPerformanceObserver performance = InstallerPerformanceDiagnostics.Snapshot();
        if (performance == null) {
            RecordPreScannedPackageTreeCore(package, packageRoot, preScanned);
            return;
        }
        long started = InstallerPerformanceDiagnostics.Start(performance);
        try {
            RecordPreScannedPackageTreeCore(package, packageRoot, preScanned);
        } finally {
            InstallerPerformanceDiagnostics.Record(
                performance, "package-tree", "measurement-window", started, 1);
        }
    }

    /// <summary>
    /// Records a tree from a scan taken before the staging directory was moved into the candidate.
    /// Because the moved root has the same identity as the scanned staging root, the earlier scan
    /// describes it.
    /// </summary>
    private void RecordPreScannedPackageTreeCore(GenerationPackagePlan package, string packageRoot,
            PreScannedPackageTree preScanned) {
        GenerationPackagePlan expected = FindPackage(package);
        string expectedRoot = GenerationPath.UnderRoot(buildingCandidate, expected.UnpackTo);
        if (!string.Equals(Path.GetFullPath(packageRoot), expectedRoot, StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(expectedRoot)) { throw new InvalidDataException("PACKAGE_TREE_PATH_INVALID:" + expected.Id); }
        // The staging tree was scanned before the atomic move.  The immediately-following
        // candidate identity must match it exactly; no second fresh full traversal is needed.
        string rootIdentity = GenerationFileIdentity.Capture(expectedRoot);
        if (!string.Equals(rootIdentity, preScanned.StagingRootIdentity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PACKAGE_TREE_MOVE_IDENTITY_CHANGED:" + expected.Id);
        }
        lock (archiveTransferLock) {
            // The archive receipt must come first and the tree may be recorded only once. Both
            // checks, the hash store and the append all run under one lock.
            if (!archiveReady.Contains(expected.Id)) { throw new InvalidOperationException("PACKAGE_TREE_BEFORE_ARCHIVE_RECEIPT:" + expected.Id); }
            if (!treeReady.Add(expected.Id)) { throw new InvalidOperationException("PACKAGE_TREE_ALREADY_RECORDED:" + expected.Id); }
            packageTreeIdentitySha[expected.Id] = preScanned.IdentitySha;
            Dictionary<string, object> treePayload = Objects(
                "packageId", expected.Id, "packageKind", expected.Kind, "packageRootIdentity", rootIdentity,
                "packageTreeSha256", preScanned.IdentitySha,
                "unpackTo", GenerationPath.Relative(expected.UnpackTo).Replace('\\', '/'));
            treePayload["packageFileIdentities"] = preScanned.Files;
            Append("PACKAGE_TREE_READY", treePayload);
        }
    }

    /// <summary>
    /// Checks a finished download before it is recorded. Duplicates are checked under the lock, the
    /// hash and the caller's ZIP path budget are checked outside it, and then duplicates are
    /// checked again before acceptTransfer runs and the stream is stored.
    /// </summary>
    internal void VerifyTransferredArchive(string packageId, string archivePath, string manifestSha256,
            Action<FileStream> verifyZipPathBudget, Action<string> acceptTransfer) {
        GenerationPackagePlan expected;
        string fullPath;
        VerifiedArchive verified;
        lock (archiveTransferLock) {
            expected = FindPackage(packageId);
            fullPath = RequireArchivePath(expected, archivePath);
            if (!string.Equals(manifestSha256, expected.ArchiveSha256, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("PACKAGE_ARCHIVE_SHA_MISMATCH:" + expected.Id);
            }
            // A package already recorded, or already waiting in transferredArchives, cannot be
            // checked a second time.
            if (archiveReady.Contains(expected.Id) || transferredArchives.ContainsKey(expected.Id)) {
                throw new InvalidOperationException("PACKAGE_ARCHIVE_ALREADY_RECORDED:" + expected.Id);
            }
        }
        verified = AuthenticateArchive(expected, fullPath, true);
        try {
            verifyZipPathBudget(verified.Stream);
            RequireCurrentArchive(fullPath, verified);
            // The expensive SHA and ZIP admission remain outside the lock. Publishing the
            // completed transfer into the exclusive transaction is then atomic.
            lock (archiveTransferLock) {
                // Checked again because another thread may have recorded or stored the same
                // package while this one was hashing.
                if (archiveReady.Contains(expected.Id) || transferredArchives.ContainsKey(expected.Id)) {
                    throw new InvalidOperationException("PACKAGE_ARCHIVE_ALREADY_RECORDED:" + expected.Id);
                }
                // If acceptTransfer throws, the stream is not stored and the catch closes it.
                acceptTransfer(verified.Identity);
                transferredArchives.Add(expected.Id, verified);
            }
        } catch {
            verified.Stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The resolved path must lie inside this attempt's download directory and name an existing
    /// file. Otherwise the package-specific path error is thrown.
    /// </summary>
    private string RequireArchivePath(GenerationPackagePlan expected, string archivePath) {
        string fullPath = Path.GetFullPath(archivePath);
        if (!GenerationPath.IsInside(fullPath, DownloadDirectory) || !File.Exists(fullPath)) {
            throw new InvalidDataException("PACKAGE_ARCHIVE_PATH_INVALID:" + expected.Id);
        }
        return fullPath;
    }

    /// <summary>
    /// Opens a read lease on the archive and hashes it. If the hash differs, the package's file
    /// manifest verifier is tried, but only when the verifier, the manifest bytes and the manifest
    /// hash are all present.
    /// </summary>
    private VerifiedArchive AuthenticateArchive(GenerationPackagePlan expected, string path,
            bool extract) {
        string identity;
        FileStream lease = GenerationFileIdentity.OpenImmutableReadLease(path, out identity, "candidate-materialization");
        try {
            string sha = GenerationHash.Stream(lease, interruptionObserver, "zip-archive-hash");
            if (!string.Equals(sha, expected.ArchiveSha256, StringComparison.OrdinalIgnoreCase)) {
                if (expected.FileManifestVerifier != null
                    && expected.FileManifestBytes != null
                    && !string.IsNullOrWhiteSpace(expected.FileManifestSha256)
                    && expected.FileManifestVerifier(lease, expected, interruptionObserver)) {
                    // A manifest-verified archive is rewound to position 0 and returned with the
                    // plan's expected hash, so later receipts record the expected value.
                    lease.Position = 0;
                    return new VerifiedArchive(lease, identity, expected.ArchiveSha256,
                                               reconstructedViaFileManifest: true);
                }
                // For example, a hash mismatch with no manifest verifier throws
                // ZIP_ARCHIVE_SHA256_MISMATCH when extract is true, and
                // PACKAGE_ARCHIVE_SHA_MISMATCH:<id> otherwise.
                throw new InvalidDataException(extract ? "ZIP_ARCHIVE_SHA256_MISMATCH" : "PACKAGE_ARCHIVE_SHA_MISMATCH:" + expected.Id);
            }
            return new VerifiedArchive(lease, identity, sha);
        } catch {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The archive must have only its default data stream, and its current immutable identity must
    /// still equal the identity captured when it was opened.
    /// </summary>
    private static void RequireCurrentArchive(string fullPath, VerifiedArchive archive) {
        GenerationFileIdentity.RequireDefaultDataStreamOnly(fullPath);
        if (!string.Equals(GenerationFileIdentity.CaptureImmutableFile(fullPath, "candidate-materialization"),
                archive.Identity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("ZIP_ARCHIVE_IDENTITY_CHANGED");
        }
    }

    /// <summary>
    /// Records the archive and returns its open stream, which the caller then owns. A transfer
    /// already checked is used when one exists. Otherwise the file is checked now.
    /// </summary>
    internal FileStream OpenAndRecordPackageArchive(GenerationPackagePlan package, string archivePath,
            string extractionSha256, out string archiveIdentity) {
        GenerationPackagePlan expected = FindPackage(package);
        string fullPath = RequireArchivePath(expected, archivePath);
        if (extractionSha256 != null && !string.Equals(extractionSha256, expected.ArchiveSha256, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PACKAGE_ARCHIVE_SHA_MISMATCH:" + expected.Id);
        }
        VerifiedArchive verified;
        bool alreadyInspected = false;
        lock (archiveTransferLock) {
            if (transferredArchives.TryGetValue(expected.Id, out verified)) {
                if (!string.Equals(fullPath, verified.Stream.Name, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("ZIP_ARCHIVE_IDENTITY_CHANGED");
                }
                if (!string.Equals(verified.Sha256, expected.ArchiveSha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("PACKAGE_ARCHIVE_SHA_MISMATCH:" + expected.Id);
                }
                transferredArchives.Remove(expected.Id);
                alreadyInspected = true;
            }
        }
        if (!alreadyInspected) {
            verified = AuthenticateArchive(expected, fullPath, extractionSha256 != null);
        }
        // From here on this method owns the stream, and it closes the stream on any failure before
        // returning.
        FileStream lease = verified.Stream;
        archiveIdentity = verified.Identity;
        try {
            RequireCurrentArchive(fullPath, verified);
            string sha = verified.Sha256;
            long length = lease.Length;
            string relative = RelativeToRoot(fullPath);
            lock (archiveTransferLock) {
                // A second record for the same package throws here, after the stream was opened.
                // The catch then closes that stream.
                if (!archiveReady.Add(expected.Id)) { throw new InvalidOperationException("PACKAGE_ARCHIVE_ALREADY_RECORDED:" + expected.Id); }
                // The manifest-reconstructed branch adds the same two extra fields as
                // CommitPreExtractedPackageArchive. The other fields are identical in both
                // branches.
                if (verified.ReconstructedViaFileManifest) {
                    Append("PACKAGE_ARCHIVE_READY", Objects(
                        "archiveBytes", length.ToString(CultureInfo.InvariantCulture),
                        "archiveRelativePath", relative,
                        "archiveSha256", sha, "packageId", expected.Id, "packageKind", expected.Kind,
                        "reconstructedViaFileManifest", "true",
                        "fileManifestSha256", (expected.FileManifestSha256 ?? "").ToLowerInvariant()));
                } else {
                    Append("PACKAGE_ARCHIVE_READY", Objects(
                        "archiveBytes", length.ToString(CultureInfo.InvariantCulture),
                        "archiveRelativePath", relative,
                        "archiveSha256", sha, "packageId", expected.Id, "packageKind", expected.Kind));
                }
                // As in the commit path, retention errors are only logged because the receipt
                // entry is already written.
                try {
                    GenerationMaterialRetention.RecordArchive(root, AttemptId, this.lease,
                        relative, archiveIdentity, length, sha, previousSha);
                } catch (Exception ex) {
                    log("TRANSACTION_MATERIAL_OWNERSHIP_UNAVAILABLE:" + ex.GetType().Name);
                }
            }
            return lease;
        } catch {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Records an archive receipt for a runtime or images package that needs no download. The entry
    /// has zero bytes, an empty path, the plan's hash and reusedWithoutDownload "true", and no
    /// retention record is made.
    /// </summary>
    internal void RecordArchiveReusedWithoutDownload(GenerationPackagePlan package) {
        GenerationPackagePlan expected = FindPackage(package);
        if (expected.Kind != RuntimeGenerationScope && expected.Kind != "images") {
            throw new InvalidOperationException("PACKAGE_ARCHIVE_DIRECT_REUSE_FORBIDDEN:" + expected.Id);
        }
        lock (archiveTransferLock) {
            if (!archiveReady.Add(expected.Id)) { throw new InvalidOperationException("PACKAGE_ARCHIVE_ALREADY_RECORDED:" + expected.Id); }
            Append("PACKAGE_ARCHIVE_READY", Objects("archiveBytes", "0", "archiveRelativePath", "",
                "archiveSha256", expected.ArchiveSha256, "packageId", expected.Id, "packageKind", expected.Kind,
                "reusedWithoutDownload", "true"));
        }
    }

    /// <summary>
    /// Binds a partial-extraction record to this root, attempt, lease and the package found in the
    /// plan.
    /// </summary>
    internal GenerationMaterialRetention.PartialExtraction CreatePartialExtraction(GenerationPackagePlan package) {
        return new GenerationMaterialRetention.PartialExtraction(root, AttemptId, lease, FindPackage(package), log);
    }

    /// <summary>
    /// Returns an open reusable package only when the initial authority kept a reuse tree, the kind
    /// is runtime or images, and a verified installed package matches id, kind, version, archive
    /// hash and unpack path. The caller must dispose the result.
    /// </summary>
    internal GenerationTree.ReusablePackage TryPrepareComponentReuse(GenerationPackagePlan package) {
        lock (archiveTransferLock) {
            GenerationPackagePlan expected = FindPackage(package);
            if (initialAuthority.ReuseTree == null ||
                (expected.Kind != RuntimeGenerationScope && expected.Kind != "images")) { return null; }
            string expectedRelative = GenerationPath.Relative(expected.UnpackTo);
            foreach (GenerationPackagePlan candidateExpected in initialAuthority.VerifiedPackages) {
                if (string.Equals(candidateExpected.Id, expected.Id, StringComparison.Ordinal) &&
                    string.Equals(candidateExpected.Kind, expected.Kind, StringComparison.Ordinal) &&
                    string.Equals(candidateExpected.Version, expected.Version, StringComparison.Ordinal) &&
                    string.Equals(candidateExpected.ArchiveSha256, expected.ArchiveSha256, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(GenerationPath.Relative(candidateExpected.UnpackTo), expectedRelative, StringComparison.Ordinal)) {
                    try {
                        string accepted = expected.Kind == RuntimeGenerationScope
                            ? initialAuthority.RuntimeDirectory : initialAuthority.ImagesDirectory;
                        GenerationTree.ReusablePackage reusable = initialAuthority.ReuseTree.OpenPackage(root, expectedRelative);
                        // The opened package's root must equal the runtime or images directory the
                        // authority accepted. Otherwise it is disposed and null is returned.
                        if (!string.Equals(reusable.RootPath, accepted, StringComparison.Ordinal)) {
                            reusable.Dispose();
                            return null;
                        }
                        return reusable;
                    } catch (IOException) {
                        return null;
                    } catch (InvalidDataException) {
                        return null;
                    } catch (UnauthorizedAccessException) {
                        return null;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Allowed only in thin-shell mode and before any archive is recorded, so no archive is
    /// recorded before the mode changes.
    /// </summary>
    internal void EnableSharedComponentReferences() {
        if (!thinShellMode || archiveReady.Count != 0) {
            throw new InvalidOperationException("GENERATION_COMPONENT_REFERENCE_MODE_INVALID");
        }
        SharedComponentReferencesEnabled = true;
    }

    /// <summary>
    /// Records a package as a reference to another generation's tree. It must come after the
    /// archive receipt and before any tree receipt, and it returns false when references are off,
    /// no source or reuse tree exists, or the kind is neither runtime nor images.
    /// </summary>
    internal bool TryRecordComponentReference(GenerationPackagePlan package, GenerationTree.ReusablePackage source) {
        lock (archiveTransferLock) {
            GenerationPackagePlan expected = FindPackage(package);
            if (!SharedComponentReferencesEnabled || source == null || initialAuthority.ReuseTree == null ||
                (expected.Kind != RuntimeGenerationScope && expected.Kind != "images")) {
                return false;
            }
            if (!archiveReady.Contains(expected.Id) || treeReady.Contains(expected.Id)) {
                throw new InvalidOperationException("GENERATION_COMPONENT_REFERENCE_OUT_OF_ORDER");
            }
            GenerationComponentReference reference;
            // When the authority lists no references at all, a new one is made that points at the
            // authority's own generation. When it lists others but not this package, reuse is
            // refused. For example, references only for images and a request for runtime returns
            // false.
            if (!initialAuthority.ComponentReferences.TryGetValue(expected.Id, out reference)) {
                if (initialAuthority.ComponentReferences.Count != 0) { return false; }
                reference = new GenerationComponentReference {
                    PackageId = expected.Id,
                    OwnerGenerationId = initialAuthority.GenerationId,
                    OwnerManifestSha256 = initialAuthority.ManifestSha256
                };
            }
            Dictionary<string, object> identity;
            string expectedRoot;
            // A donor without a commit is skipped; any other invalid data still blocks.
            try {
                // Only GENERATION_COMPONENT_OWNER_COMMIT_MISSING turns into false. Every other
                // data error propagates.
                expectedRoot = GenerationComponentReferences.Resolve(root, expected, reference, out identity);
            } catch (System.IO.InvalidDataException ex) {
                if (ex.Message != "GENERATION_COMPONENT_OWNER_COMMIT_MISSING") {
                    throw;
                }
                return false;
            }
            if (!string.Equals(source.RootPath, expectedRoot, StringComparison.Ordinal)) {
                throw new InvalidDataException("GENERATION_COMPONENT_REFERENCE_SOURCE_MISMATCH");
            }
            // The recorded tree identity is projected from the reuse tree at the package's
            // UnpackTo. Its hash is what VerifyRecordedPackageAuthority later compares against.
            Dictionary<string, object> treeIdentity = GenerationTree.ProjectPackageIdentity(
                initialAuthority.ReuseTree, initialAuthority.GenerationDirectory, expected.UnpackTo);
            string treeSha = GenerationHash.Text(GenerationJson.Canonical(treeIdentity));
            Dictionary<string, object> payload = Objects(
                "packageId", expected.Id, "packageKind", expected.Kind,
                "packageRootIdentity", GenerationFileIdentity.Capture(expectedRoot), "packageTreeSha256", treeSha,
                "unpackTo", GenerationPath.Relative(expected.UnpackTo).Replace('\\', '/'));
            payload["componentReference"] = reference.ManifestRow();
            payload["directories"] = treeIdentity["directories"];
            payload["files"] = treeIdentity["files"];
            Append("PACKAGE_TREE_READY", payload);
            // These Add calls cannot meet duplicates, since treeReady was checked above under the
            // same lock.
            packageTreeIdentitySha.Add(expected.Id, treeSha);
            componentReferences.Add(expected.Id, reference);
            treeReady.Add(expected.Id);
            return true;
        }
    }

    /// <summary>
    /// Add throws if the same package is registered twice. The entry is consumed by
    /// RecordPackageTreeCore.
    /// </summary>
    internal void RecordComponentReuse(GenerationPackagePlan package, GenerationTree.ReusablePackage source) {
        lock (archiveTransferLock) {
            reusedPackages.Add(FindPackage(package).Id, source);
        }
    }

    /// <summary>
    /// Setting the field to null makes later TryPrepareComponentReuse calls return null and lets
    /// Dispose call this again without disposing twice.
    /// </summary>
    private void CloseReuseTree() {
        if (initialAuthority.ReuseTree == null) { return; }
        initialAuthority.ReuseTree.Dispose();
        initialAuthority.ReuseTree = null;
    }

    /// <summary>
    /// The timing wrapper around RecordPackageTreeCore. It records one package-tree measurement
    /// when a performance observer is active.
    /// </summary>
    public void RecordPackageTree(GenerationPackagePlan package, string packageRoot) {
        InstallerPerformanceObserver performance = InstallerPerformanceDiagnostics.Snapshot();
        if (performance == null) {
            RecordPackageTreeCore(package, packageRoot);
            return;
        }
        long started = InstallerPerformanceDiagnostics.Start(performance);
        try {
            RecordPackageTreeCore(package, packageRoot);
        } finally {
            InstallerPerformanceDiagnostics.Record(
                performance, "package-tree", "measurement-window", started, 1);
        }
    }

    /// <summary>
    /// Checks the path, takes the tree receipt under the lock before scanning so that a second call
    /// for the same package fails early, scans outside the lock, and then checks any reuse source
    /// and appends the entry under the lock.
    /// </summary>
    private void RecordPackageTreeCore(GenerationPackagePlan package, string packageRoot) {
        GenerationPackagePlan expected = FindPackage(package);
        string expectedRoot = GenerationPath.UnderRoot(buildingCandidate, expected.UnpackTo);
        // The given root must resolve to the package's UnpackTo under the building candidate and
        // must exist.
        if (!string.Equals(Path.GetFullPath(packageRoot), expectedRoot, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(expectedRoot)) {
            throw new InvalidDataException("PACKAGE_TREE_PATH_INVALID:" + expected.Id);
        }
        lock (archiveTransferLock) {
            if (!archiveReady.Contains(expected.Id)) { throw new InvalidOperationException("PACKAGE_TREE_BEFORE_ARCHIVE_RECEIPT:" + expected.Id); }
            if (!treeReady.Add(expected.Id)) { throw new InvalidOperationException("PACKAGE_TREE_ALREADY_RECORDED:" + expected.Id); }
        }
        List<string> directories = GenerationTree.ScanDirectories(expectedRoot, interruptionObserver, "package-tree-scan");
        List<Dictionary<string, object>> files = GenerationTree.ScanFiles(expectedRoot, interruptionObserver, "package-tree-scan");
        string identitySha = GenerationHash.Text(GenerationJson.Canonical(new Dictionary<string, object> {
            { "directories", directories }, { "files", files } }));
        string rootIdentity = GenerationFileIdentity.Capture(expectedRoot);
        lock (archiveTransferLock) {
            GenerationTree.ReusablePackage reused;
            // When the package was copied from a reuse source, the scanned lists must match that
            // source, and the source entry is then removed.
            if (reusedPackages.TryGetValue(expected.Id, out reused)) {
                reused.RequireCopiedTree(directories, files);
                reusedPackages.Remove(expected.Id);
            }
            packageTreeIdentitySha[expected.Id] = identitySha;
            Dictionary<string, object> treePayload = Objects(
                "packageId", expected.Id, "packageKind", expected.Kind, "packageRootIdentity", rootIdentity,
                "packageTreeSha256", identitySha,
                "unpackTo", GenerationPath.Relative(expected.UnpackTo).Replace('\\', '/'));
            treePayload["packageFileIdentities"] = files;
            Append("PACKAGE_TREE_READY", treePayload);
        }
    }

    public GenerationPublication Publish() {
        return Publish(null);
    }
    /// <summary>
    /// Turns a fully received candidate into the active generation. It names and seals the
    /// candidate, renames it into versions, makes ready the rollback slot, checks the tree and
    /// package digests again, and swaps the launcher and generation pointers. It then writes the
    /// install receipt and commits, or stops at SYSTEM_INTEGRATION_INTENT when a plan is bound.
    /// </summary>
    public GenerationPublication Publish(Action<int, string> reportProgress) {
        if (terminal) { throw new InvalidOperationException("TRANSACTION_ALREADY_TERMINAL"); }
        // Every package in the plan needs both an archive receipt and a tree receipt, whether
        // written by extraction or by a component reference.
        if (archiveReady.Count != packages.Count || treeReady.Count != packages.Count) {
            throw new InvalidOperationException("PACKAGE_RECEIPTS_INCOMPLETE");
        }
        long previousStageTicks = Stopwatch.GetTimestamp();
        // The reuse tree is closed first, which releases its handles on the installed generation
        // before sealing and pointer changes.
        CloseReuseTree();
        ObserveInterruption("publish-precommit");
        if (thinShellMode) {
            // In thin-shell mode the launcher is written into the building candidate, so it is
            // part of the tree that gets sealed.
            generationLauncher = GenerationLauncherCandidate.PublishCreateNew(
                buildingCandidate, Path.Combine(attemptDir, "private-staging"),
                "99SimulatorGenerationLauncher.exe", generationLauncherBytes);
        }
        string buildingIdentity = GenerationFileIdentity.Capture(buildingCandidate);
        namedCandidate = Path.Combine(attemptDir, "candidate.tmp", SealedCandidateName);
        Dictionary<string, object> intentObjects = Objects("candidateDirectoryIdentity", buildingIdentity,
            "candidateNamedPath", RelativeToRoot(namedCandidate));
        if (thinShellMode) {
            intentObjects["generationLauncherIdentity"] = generationLauncher.Identity;
            intentObjects["generationLauncherRelativePath"] = generationLauncher.RelativePath;
            intentObjects["generationLauncherSha256"] = generationLauncher.Sha256;
        }
        // Journal the new name before creating it.
        Append("CANDIDATE_NAME_INTENT", intentObjects);
        // Before each try, the delegate checks that the b and candidate.tmp directories are still
        // owned and that the sealed name is absent.
        GenerationPath.MoveDirectoryWithTransientRetry(buildingCandidate, namedCandidate,
            delegate() {
                string retainedCandidates = GenerationPath.RequireOwnedPlainDirectory(root,
                    "install/transactions/" + AttemptId + "/candidate.tmp", false);
                GenerationPath.RequireOwnedPlainDirectory(root,
                    "install/transactions/" + AttemptId + "/candidate.tmp/b", false);
                GenerationPath.RequireAbsentPath(retainedCandidates, SealedCandidateName);
            }, log);
        string namedIdentity = GenerationFileIdentity.Capture(namedCandidate);
        if (!string.Equals(buildingIdentity, namedIdentity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("CANDIDATE_NAME_IDENTITY_MISMATCH");
        }
        Dictionary<string, object> namedObjects = Objects("candidateDirectoryIdentity", namedIdentity,
            "candidateNamedPath", RelativeToRoot(namedCandidate));
        if (thinShellMode) {
            // The launcher is checked again after the rename, and its identity must be unchanged.
            // The verified artifact then replaces the old one for later steps.
            GenerationLauncherArtifact namedLauncher = GenerationLauncherCandidate.Verify(namedCandidate,
                generationLauncher.RelativePath, generationLauncher.Sha256);
            if (!string.Equals(namedLauncher.Identity, generationLauncher.Identity, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("GENERATION_LAUNCHER_RENAME_IDENTITY_MISMATCH");
            }
            generationLauncher = namedLauncher;
            namedObjects["generationLauncherIdentity"] = generationLauncher.Identity;
            namedObjects["generationLauncherRelativePath"] = generationLauncher.RelativePath;
            namedObjects["generationLauncherSha256"] = generationLauncher.Sha256;
        }
        Append("CANDIDATE_NAMED", namedObjects);
        Fault("after-short-candidate-before-seal");
        GenerationPublication sealedPublication;
        // The snapshot is checked against the recorded package digests before sealing, and checked
        // again for currency after sealing. The tree sealed is therefore the tree that was
        // received.
        using (GenerationTree.Snapshot namedSnapshot = thinShellMode
            ? GenerationTree.CaptureLeasedForSealWithLauncher(namedCandidate, packages,
                generationLauncher, interruptionObserver, "publish-precommit", componentReferences)
            : GenerationTree.CaptureLeasedForSeal(
                namedCandidate, packages, interruptionObserver, "publish-precommit")) {
            VerifyRecordedPackageAuthority(namedCandidate, "publish-precommit", namedSnapshot);
            sealedPublication = thinShellMode
                ? GenerationTree.SealWithLauncher(namedCandidate, packages, namedSnapshot,
                    generationLauncher, componentReferences)
                : GenerationTree.Seal(namedCandidate, packages, namedSnapshot);
            GenerationTree.RequireSnapshotCurrent(namedSnapshot, interruptionObserver, "publish-precommit");
        }
        // Each LogPublishStage call returns a fresh timestamp, so every logged time covers only
        // its own stage.
        previousStageTicks = LogPublishStage("candidate-seal", previousStageTicks);

        // Progress 93 is reported with a short status message. Later steps report 95, 96 and 98.
        if (reportProgress != null) { reportProgress(93, "正在校验并写入版本目录"); }
        string generationId = sealedPublication.GenerationId;
        // From here on, journal entries carry the sealed manifest hash through common.
        common["manifestSha256"] = sealedPublication.ManifestSha256;
        // Each kind must match exactly one package. A referenced package points at its owner
        // generation's path, not at the new generation.
        string mainPath = PointerPackagePath("app", generationId);
        string runtimePath = PointerPackagePath(RuntimeGenerationScope, generationId);
        string imagesPath = PointerPackagePath("images", generationId);
        Dictionary<string, object> pointerObject = new Dictionary<string, object>();
        pointerObject["generationId"] = generationId;
        pointerObject["generationManifestRelativePath"] = "versions/" + generationId + "/generation-manifest.json";
        pointerObject["generationManifestSha256"] = sealedPublication.ManifestSha256;
        pointerObject["imagesRelativePath"] = imagesPath;
        pointerObject["mainRelativePath"] = mainPath;
        if (thinShellMode) {
            pointerObject["launcherRelativePath"] = "versions/" + generationId + "/" + generationLauncher.RelativePath;
            pointerObject["launcherSha256"] = generationLauncher.Sha256;
        }
        pointerObject["publishedAttemptId"] = AttemptId;
        pointerObject["recordKind"] = "active_generation";
        pointerObject["runtimeRelativePath"] = runtimePath;
        pointerObject["schemaVersion"] = 1;
        // The pointer is serialized in canonical form, and its hash goes into common so
        // AbortBeforePublication can tell whether it was published.
        string newPointer = GenerationJson.Canonical(pointerObject);
        common["newPointerPayload"] = newPointer;
        common["newPointerSha256"] = GenerationHash.Text(newPointer);

        // Rename the attempt-unique validated build root directly as the
        // versions/<generation-id> root.
        versionDirectory = Path.Combine(root, "versions", generationId);
        GenerationPath.RequireOwnedPlainDirectory(root, "versions", true);
        // The intent is journaled before checking whether the version directory exists, so both
        // branches below follow one recorded intent.
        Append("VERSION_RENAME_INTENT", Objects("candidateDirectoryIdentity", namedIdentity,
            "versionPath", RelativeToRoot(versionDirectory)));
        bool versionDirectoryExists = false;
        // The existing branch checks the tree without leases and rebuilds the package digests from
        // the existing tree, overwriting the recorded hashes. The sealed candidate stays under the
        // attempt directory.
        if (GenerationPath.TryRequireOwnedPlainDirectory(root, "versions/" + generationId)) {
            // An identical generation already exists; verify the version independently.
            versionDirectoryExists = true;
            VerifyGenerationTree(versionDirectory, generationId, sealedPublication.ManifestSha256, false);
            Dictionary<string, object> existingCandidateReady = Objects("adoption", "idempotent_existing",
                "versionDirectoryIdentity", GenerationFileIdentity.Capture(versionDirectory), "versionPath", RelativeToRoot(versionDirectory));
            existingCandidateReady["selectedPackageAuthorities"] = CapturePackageAuthoritySnapshot(
                versionDirectory, "publish-precommit");
            Append("CANDIDATE_READY", existingCandidateReady);
        } else {
            // Before the move, the delegate checks that the sealed source is still owned and that
            // the target is still absent under versions.
            GenerationPath.MoveDirectoryWithTransientRetry(namedCandidate, versionDirectory,
                delegate() {
                    // The concrete named source remains the build root until this exact rename.
                    GenerationPath.RequireOwnedPlainDirectory(root, "install/transactions/" + AttemptId + "/candidate.tmp/s", false);
                    string versions = GenerationPath.RequireOwnedPlainDirectory(root, "versions", false);
                    GenerationPath.RequireAbsentPath(versions, generationId);
                }, log);
            string versionIdentity = GenerationFileIdentity.Capture(versionDirectory);
            if (!string.Equals(namedIdentity, versionIdentity, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("VERSION_RENAME_IDENTITY_MISMATCH");
            }
            VerifyGenerationTree(versionDirectory, generationId, sealedPublication.ManifestSha256, false);
            Dictionary<string, object> candidateReadyAdoption = Objects(
                "adoption", "same_volume_directory_rename",
                "versionDirectoryIdentity", versionIdentity, "versionPath", RelativeToRoot(versionDirectory));
            // The new version is recorded as created before CANDIDATE_READY, using the same
            // adoption fields.
            GenerationRetirement.RecordCreated(root, AttemptId, generationId,
                sealedPublication.ManifestSha256, candidateReadyAdoption);
            Append("CANDIDATE_READY", candidateReadyAdoption);
        }
        if (thinShellMode) {
            GenerationLauncherArtifact versionedLauncher = GenerationLauncherCandidate.Verify(
                versionDirectory, generationLauncher.RelativePath, generationLauncher.Sha256);
            // Identity equality is required only for a freshly renamed version. In an existing
            // version the launcher is another file that merely has the same path and hash.
            if (!versionDirectoryExists &&
                !string.Equals(versionedLauncher.Identity, generationLauncher.Identity, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("GENERATION_LAUNCHER_VERSION_IDENTITY_MISMATCH");
            }
            generationLauncher = versionedLauncher;
        }
        Fault("after-version-rename-before-pointer");
        previousStageTicks = LogPublishStage("version-admission", previousStageTicks);
        if (reportProgress != null) { reportProgress(95, "正在准备版本回退保护"); }
        string oldPointer = GenerationJson.String(common, "oldPointerPayload", false);
        GenerationRollbackSlotProof rollbackSlot;
        // A rollback slot is needed only when an old pointer exists. A first install skips this
        // block.
        if (oldPointer.Length > 0) {
            try {
                rollbackSlot = GenerationRollbackSlot.StageOrGet(root, attemptDir, oldPointer);
            } catch (InvalidDataException ex) {
                // A slot tree mismatch is turned into TXN_ROLLBACK_FAILED_BLOCKED. Other data
                // errors are rethrown unchanged.
                if (string.Equals(ex.Message,
                        "TXN_ROLLBACK_SLOT_TREE_MISMATCH", StringComparison.Ordinal)) {
                    throw new InvalidDataException("TXN_ROLLBACK_FAILED_BLOCKED");
                }
                throw;
            }
            // A slot that did not exist is published through an intent, then a journal inspection,
            // then reconciliation. A slot that already existed is recorded as
            // verified_existing_history.
            bool published = rollbackSlot.Existing == false;
            if (published) {
                Append("ROLLBACK_POINTER_CREATE_INTENT", GenerationRollbackSlot.IntentObjects(rollbackSlot, root));
                Fault("after-rollback-pointer-create-intent-before-publish");
                GenerationAttemptInspection pointerIntentSnapshot = GenerationJournal.Inspect(attemptDir);
                // A retryable inspection throws IOException and a corrupt one throws a data error.
                // Reconciliation therefore runs only on an inspection that is readable and intact.
                if (pointerIntentSnapshot.Retryable) { throw new IOException("ROLLBACK_SLOT_JOURNAL_IO_TRANSIENT"); }
                if (pointerIntentSnapshot.Corrupt) { throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH"); }
                rollbackSlot = GenerationRollbackSlot.ReconcileCreateIntent(root, pointerIntentSnapshot);
                Fault("after-rollback-pointer-rename-before-ready");
            }
            Append("ROLLBACK_POINTER_READY", GenerationRollbackSlot.ReadyObjects(
                rollbackSlot, published ? "published_new" : "verified_existing_history"));
            GenerationRollbackSlot.ValidateNamespace(root);
        }
        previousStageTicks = LogPublishStage("rollback-slot", previousStageTicks);
        if (reportProgress != null) { reportProgress(96, "正在执行发布前最终校验"); }
        Fault("after-final-tree-verify-before-pointer");
        // The final check retains leases and returns a snapshot, which the using block disposes
        // after the rechecks.
        GenerationPublication publishedCandidate = VerifyGenerationTree(versionDirectory, generationId,
            sealedPublication.ManifestSha256, true);
        string packageAuthoritySha;
        string expectedVersionIdentity;
        GenerationStagedText intendedPointer;
        using (publishedCandidate.TreeSnapshot) {
            // The package digest is computed, the staged pointer is written, component references
            // are checked as retained, and the digest is computed again. The two results must be
            // equal, so nothing changed while the pointer was being staged.
            packageAuthoritySha = VerifyRecordedPackageAuthority(versionDirectory,
                "publish-precommit", publishedCandidate.TreeSnapshot);
            GenerationTree.RequireSnapshotCurrent(publishedCandidate.TreeSnapshot,
                interruptionObserver, "publish-precommit");
            previousStageTicks = LogPublishStage("pre-pointer-tree-and-snapshot",
                previousStageTicks);
            expectedVersionIdentity = GenerationFileIdentity.Capture(versionDirectory);
            intendedPointer = GenerationDurableFile.StageNewText(Path.Combine(
                attemptDir, "private-staging", "active-generation.intended-new.json"), newPointer);
            Fault("after-rollback-pointer-ready-before-publish-authority-recheck");
            GenerationComponentReferences.RequireRetainedCurrent(root, packages, componentReferences,
                publishedCandidate.TreeSnapshot);
            GenerationTree.RequireSnapshotCurrent(publishedCandidate.TreeSnapshot,
                interruptionObserver, "publish-precommit");
            if (!string.Equals(VerifyRecordedPackageAuthority(versionDirectory, "publish-precommit",
                publishedCandidate.TreeSnapshot), packageAuthoritySha, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("PACKAGE_AUTHORITY_DIGEST_CHANGED");
            }
        }

        previousStageTicks = LogPublishStage("pre-pointer-package-recheck",
            previousStageTicks, "retained-immutable-handles");
        if (reportProgress != null) { reportProgress(98, "正在切换至新版本"); }
        // Keep-data state is attached to this pending attempt before the old authority is checked
        // again and the pointer is switched.
        KeepDataInstallation.AttachForPendingAttempt(root, attemptDir);
        // The old pointer, launcher and receipt must be physically the same as when the attempt
        // began. This value also supplies the expected old identities for the CAS replacements.
        GenerationAuthorityDecision oldAuthorityBeforePublish = RequireExactOldAuthorityBeforePublish();
        if (thinShellMode) {
            string generationLauncherTarget = "versions/" + generationId + "/" + generationLauncher.RelativePath;
            launcherPointerPlan = GenerationLauncherPointerSwitch.Prepare(root,
                Path.Combine(attemptDir, "private-staging"), lease, generationLauncherTarget,
                generationLauncher.Sha256, oldAuthorityBeforePublish);
        }
        previousStageTicks = LogPublishStage("pre-pointer-rollback-authority-and-launch-plan",
            previousStageTicks);
        ObserveInterruption("publish-commit-drain");
        // The intent records everything recovery needs to finish or undo the switch: version
        // identity, package digest, the staged pointer and the old pointer and receipt identities.
        Dictionary<string, object> publishIntentObjects = Objects(
            "expectedVersionIdentity", expectedVersionIdentity,
            "packageAuthoritySha256", packageAuthoritySha,
            "intendedPointerIdentity", intendedPointer.Identity,
            "intendedPointerPayload", intendedPointer.Payload,
            "intendedPointerSha256", intendedPointer.Sha256,
            "intendedPointerStagedRelativePath", RelativeToRoot(intendedPointer.Path),
            "oldPointerIdentity", oldAuthorityBeforePublish.PointerIdentity ?? "",
            "oldInstallReceiptIdentity", oldAuthorityBeforePublish.InstallReceiptIdentity ?? "",
            "oldInstallReceiptPayload", oldAuthorityBeforePublish.InstallReceiptPayload ?? "",
            "oldInstallReceiptSha256", oldAuthorityBeforePublish.InstallReceiptSha256 ?? "");
        if (thinShellMode) {
            publishIntentObjects["generationLauncherIdentity"] = generationLauncher.Identity;
            publishIntentObjects["generationLauncherRelativePath"] = generationLauncher.RelativePath;
            publishIntentObjects["generationLauncherSha256"] = generationLauncher.Sha256;
            // Entries from the launcher plan are merged in. A key that is already present throws
            // rather than being overwritten.
            foreach (KeyValuePair<string, object> prepared in launcherPointerPlan.IntentObjects()) {
                if (publishIntentObjects.ContainsKey(prepared.Key)) {
                    throw new InvalidDataException("PUBLISH_INTENT_OBJECT_COLLISION:" + prepared.Key);
                }
                publishIntentObjects[prepared.Key] = prepared.Value;
            }
        }
        Append("PUBLISH_INTENT", publishIntentObjects);
        Fault("after-publish-intent-before-pointer-replace");
        // The launcher pointers are switched and checked before the generation pointer is
        // replaced.
        if (thinShellMode) {
            GenerationLauncherPointerSwitch.Apply(launcherPointerPlan, delegate(string point) { Fault(point); });
            GenerationLauncherPointerSwitch.RequireApplied(launcherPointerPlan);
            Fault("after-launcher-switch-before-generation-pointer");
        }
        string pointerPath = Path.Combine(root, "install", "active-generation.json");
        string oldPointerPayload = GenerationJson.String(common, "oldPointerPayload", false);
        string oldPointerCapture = Path.Combine(attemptDir, "active-generation.before.json");
        // Compare-and-swap: the pointer is replaced only when it still holds the old payload and
        // identity, and the old file is kept in the attempt directory.
        GenerationDurableFile.ReplaceStagedTextCas(pointerPath, intendedPointer, oldPointerPayload,
            oldAuthorityBeforePublish.PointerIdentity ?? "",
            oldPointerCapture);
        Fault("after-pointer-replace");
        Fault("after-pointer-replace-before-post-verify");

        previousStageTicks = LogPublishStage("pointer-cas", previousStageTicks);
        ObserveInterruption("publish-commit-drain");
        // Opens the commit tree lease and replaces publishedCandidate with a fresh leased
        // publication. That snapshot is checked against the package digest recorded in
        // PUBLISH_INTENT.
        this.commitTreeLease = GenerationCommitTreeLease.Open(root, attemptDir, lease, versionDirectory,
            generationId, sealedPublication.ManifestSha256, thinShellMode, interruptionObserver, out publishedCandidate);
        if (!string.Equals(VerifyRecordedPackageAuthority(versionDirectory, "publish-commit-drain",
            publishedCandidate.TreeSnapshot), packageAuthoritySha, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PACKAGE_AUTHORITY_DIGEST_CHANGED");
        }
        GenerationTree.RequireSnapshotCurrent(publishedCandidate.TreeSnapshot,
            interruptionObserver, "publish-commit-drain");
        previousStageTicks = LogPublishStage("post-pointer-tree-and-snapshot",
            previousStageTicks);
        // The active pointer's identity must equal the staged file's identity, which shows the
        // staged file itself became the pointer.
        string activeIdentity = GenerationFileIdentity.CaptureImmutableFile(pointerPath);
        if (!string.Equals(activeIdentity, intendedPointer.Identity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PUBLISHED_POINTER_IDENTITY_MISMATCH");
        }
        Dictionary<string, object> publishedObjects = Objects("activePointerIdentity", activeIdentity,
            "activePointerSha256", GenerationHash.File(pointerPath));
        if (thinShellMode) { AddLauncherPointerEvidence(publishedObjects, launcherPointerPlan, "published"); }
        // After PUBLISHED, AbortBeforePublication refuses and recovery has to finish the attempt.
        Append("PUBLISHED", publishedObjects);
        // The install receipt follows the same stage, intent, publish and read-back steps as the
        // pointer, against the old receipt payload and identity.
        GenerationStagedText installReceiptStaged = GenerationInstallReceipt.Stage(attemptDir,
            common, pointerObject);
        Fault("after-install-receipt-stage-before-intent");
        Append("INSTALL_RECEIPT_INTENT", Objects(
            "activePointerIdentity", activeIdentity,
            "activePointerSha256", GenerationHash.File(pointerPath),
            "expectedOldInstallReceiptIdentity", oldAuthorityBeforePublish.InstallReceiptIdentity ?? "",
            "expectedOldInstallReceiptPayload", oldAuthorityBeforePublish.InstallReceiptPayload ?? "",
            "expectedOldInstallReceiptSha256", oldAuthorityBeforePublish.InstallReceiptSha256 ?? "",
            "generationId", generationId,
            "intendedInstallReceiptIdentity", installReceiptStaged.Identity,
            "intendedInstallReceiptPayload", installReceiptStaged.Payload,
            "intendedInstallReceiptSha256", installReceiptStaged.Sha256,
            "intendedInstallReceiptStagedRelativePath", RelativeToRoot(installReceiptStaged.Path)));
        string installReceiptPublishedSha = GenerationInstallReceipt.PublishStaged(root, attemptDir,
            common, pointerObject, installReceiptStaged, oldAuthorityBeforePublish.InstallReceiptPayload ?? "",
            oldAuthorityBeforePublish.InstallReceiptIdentity ?? "");
        Fault("after-install-receipt-replace-before-ready");
        string installReceiptActualIdentity = GenerationFileIdentity.CaptureImmutableFile(
            Path.Combine(root, "install", "receipt.json"));
        if (!string.Equals(installReceiptActualIdentity, installReceiptStaged.Identity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PUBLISHED_INSTALL_RECEIPT_IDENTITY_MISMATCH");
        }
        Append("INSTALL_RECEIPT_READY", Objects(
            "installReceiptIdentity", installReceiptActualIdentity,
            "installReceiptSha256", installReceiptPublishedSha));
        Fault("after-install-receipt-ready-before-final-tree-verify");
        ObserveInterruption("publish-commit-drain");
        // The journal must be readable, not corrupt and not terminal before the commit proof is
        // built.
        GenerationAttemptInspection criticalSnapshot = GenerationJournal.Inspect(attemptDir);
        if (criticalSnapshot.Retryable) { throw new IOException("THIN_SHELL_BOOTSTRAP_JOURNAL_IO_TRANSIENT"); }
        if (criticalSnapshot.Corrupt || criticalSnapshot.Terminal) {
            throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_ATTEMPT_INVALID");
        }
        // When the call returns a bootstrap lease, it is checked current before either entry below
        // is appended.
        using (GenerationThinShellBootstrapLease bootstrapLease = GenerationThinShellBootstrapAuthority
                .Open(root, criticalSnapshot, thinShellMode)) {
            GenerationCommitBoundaryProof commitProof = GenerationRecovery.VerifyCommitBoundaryAuthorityAndRollbackSet(
                root, attemptDir, lease, commitTreeLease);
            if (bootstrapLease != null) { bootstrapLease.RequireCurrent(); }
            // With no plan, the attempt commits here and releases the commit tree lease. With a
            // plan, it stops at SYSTEM_INTEGRATION_INTENT and stays open for
            // CompleteSystemIntegration.
            if (systemIntegrationPlan == null) {
                Append("COMMITTED", GenerationSystemIntegrationProtocol.CommitObjects(commitProof));
                terminal = true;
                CloseCommitTreeLease();
                log("事务式 generation 已发布：" + generationId);
            } else {
                systemIntegrationPlan.RequireCurrentUserContext();
                Append("SYSTEM_INTEGRATION_INTENT", Objects(
                    "actualUserSid", GenerationSystemIntegrationUserContext.CurrentUserSid(),
                    "planSha256", systemIntegrationPlan.Sha256,
                    "registryScope", systemIntegrationPlan.RegistryScope,
                    "registryView", systemIntegrationPlan.RegistryView,
                    "targetUserSid", systemIntegrationPlan.TargetUserSid));
                Fault("after-system-integration-intent");
                log("generation 内容已发布，等待系统集成事务完成：" + generationId);
            }
        }
        LogPublishStage("receipt-and-final-authority", previousStageTicks,
            "retained-post-pointer-immutable-handles");
        return new GenerationPublication {
            AttemptId = AttemptId,
            GenerationId = generationId,
            GenerationDirectory = versionDirectory,
            ManifestPath = Path.Combine(versionDirectory, "generation-manifest.json"),
            ManifestSha256 = sealedPublication.ManifestSha256,
            PointerPath = pointerPath,
            PointerJson = newPointer,
            PointerSha256 = GenerationHash.Text(newPointer)
        };
    }

    /// <summary>
    /// For example, 2,500,000 timestamp ticks at a Frequency of 10,000,000 log "elapsedMs=250.000".
    /// Exceptions from the log are swallowed, and a fresh timestamp is returned for the next stage.
    /// </summary>
    private long LogPublishStage(string stage, long started, string packageProof = null) {
        double elapsedMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        try {
            log("INSTALL_PUBLISH_STAGE stage=" + stage + " elapsedMs=" +
                elapsedMs.ToString("F3", CultureInfo.InvariantCulture));
            if (packageProof != null) {
                log("INSTALL_PUBLISH_PROOF stage=" + stage + " payload=" + packageProof);
            }
        } catch {
        }
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Applies the system integration steps after publication and then commits. It resumes after
    /// the steps the journal already shows as completed, checks the journal before each step,
    /// appends STEP_READY for every step, and commits at the end.
    /// </summary>
    public void CompleteSystemIntegration(Action<string, GenerationSystemIntegrationPlan, string> handler) {
        // A terminal transaction returns at once, so a second call after COMMITTED does nothing.
        if (terminal) { return; }
        if (systemIntegrationPlan == null) { throw new InvalidOperationException("SYSTEM_INTEGRATION_PLAN_NOT_BOUND"); }
        if (handler == null) { throw new ArgumentNullException("handler"); }
        systemIntegrationPlan.RequireCurrentUserContext();
        GenerationAttemptInspection inspection = GenerationJournal.Inspect(attemptDir);
        if (inspection.Retryable) { throw new IOException("SYSTEM_INTEGRATION_JOURNAL_IO_TRANSIENT"); }
        if (inspection.Corrupt || inspection.Terminal) { throw new InvalidDataException("SYSTEM_INTEGRATION_ATTEMPT_INVALID"); }
        GenerationSystemIntegrationProgress progress = GenerationSystemIntegrationProtocol.Inspect(inspection, false);
        // Only the intent or a step entry may be the last state. Any other state means Publish did
        // not stop at system integration.
        if (lastState != "SYSTEM_INTEGRATION_INTENT" && lastState != "SYSTEM_INTEGRATION_STEP_READY") {
            throw new InvalidOperationException("SYSTEM_INTEGRATION_INTENT_REQUIRED");
        }
        string[] steps = GenerationSystemIntegrationPlan.Steps;
        // Resumes from the journal's count. For example, with four steps and CompletedSteps 2,
        // only steps[2] and steps[3] run.
        for (int i = progress.CompletedSteps; i < steps.Length; i++) {
            string step = steps[i];
            inspection = GenerationJournal.Inspect(attemptDir);
            if (inspection.Retryable) { throw new IOException("SYSTEM_INTEGRATION_JOURNAL_IO_TRANSIENT"); }
            if (inspection.Corrupt || inspection.Terminal) { throw new InvalidDataException("SYSTEM_INTEGRATION_ATTEMPT_INVALID"); }
            using (GenerationThinShellBootstrapLease bootstrapLease = GenerationThinShellBootstrapAuthority
                    .Open(root, inspection, thinShellMode)) {
                string disposition;
                // Steps the plan does not include are still recorded, as "skipped", so the journal
                // shows every step in order.
                if (systemIntegrationPlan.IsPlanned(step)) {
                    systemIntegrationPlan.RequireCurrentUserContext();
                    handler(root, systemIntegrationPlan, step);
                    disposition = "applied";
                } else {
                    disposition = "skipped";
                }
                Fault("after-system-integration-action:" + step);
                systemIntegrationPlan.RequireCurrentUserContext();
                if (bootstrapLease != null) { bootstrapLease.RequireCurrent(); }
                Append("SYSTEM_INTEGRATION_STEP_READY", Objects(
                    "actualUserSid", GenerationSystemIntegrationUserContext.CurrentUserSid(),
                    "disposition", disposition, "installRoot", root,
                    "registryScope", systemIntegrationPlan.RegistryScope,
                    "registryView", systemIntegrationPlan.RegistryView,
                    "step", step, "targetUserSid", systemIntegrationPlan.TargetUserSid));
                log((disposition == "applied" ? "SYSTEM_INTEGRATION_STEP_APPLIED:" : "SYSTEM_INTEGRATION_STEP_SKIPPED:") + step);
            }
            Fault("after-system-integration-step-ready:" + step);
        }
        inspection = GenerationJournal.Inspect(attemptDir);
        if (inspection.Retryable) { throw new IOException("SYSTEM_INTEGRATION_JOURNAL_IO_TRANSIENT"); }
        if (inspection.Corrupt || inspection.Terminal) { throw new InvalidDataException("SYSTEM_INTEGRATION_ATTEMPT_INVALID"); }
        // Passing true to the protocol inspection checks the finished step set before anything is
        // committed.
        GenerationSystemIntegrationProtocol.Inspect(inspection, true);
        systemIntegrationPlan.RequireCurrentUserContext();
        // An enabled plan calls the handler for the two registration names on every completion
        // run, after all steps are recorded and before COMMITTED.
        if (systemIntegrationPlan.Enabled) {
            handler(root, systemIntegrationPlan, "register-uninstall");
            handler(root, systemIntegrationPlan, "register-apk");
            systemIntegrationPlan.RequireCurrentUserContext();
            log("SYSTEM_INTEGRATION_CURRENT_USER_RECONCILED:" + AttemptId);
        }
        using (GenerationThinShellBootstrapLease bootstrapLease = GenerationThinShellBootstrapAuthority
                .Open(root, inspection, thinShellMode)) {
            long previousStageTicks = Stopwatch.GetTimestamp();
            GenerationCommitBoundaryProof commitProof = GenerationRecovery.VerifyCommitBoundaryAuthorityAndRollbackSet(
                root, attemptDir, lease, commitTreeLease);
            systemIntegrationPlan.RequireCurrentUserContext();
            if (bootstrapLease != null) { bootstrapLease.RequireCurrent(); }
            Append("COMMITTED", GenerationSystemIntegrationProtocol.CommitObjects(commitProof));
            // The payload label depends only on whether a commit tree lease was open.
            LogSystemIntegrationCommit(previousStageTicks, commitTreeLease != null);
        }
        terminal = true; CloseCommitTreeLease();
        log("SYSTEM_INTEGRATION_COMMITTED:" + AttemptId);
    }

    private void LogSystemIntegrationCommit(long started, bool retainedTree) {
        double elapsedMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
        try {
            log("INSTALL_SYSTEM_INTEGRATION_COMMIT elapsedMs=" +
                elapsedMs.ToString("F3", CultureInfo.InvariantCulture) +
                " payload=" + (retainedTree ? "retained-post-pointer-immutable-handles" : "full-verification"));
        } catch {
        }
    }

    /// <summary>
    /// Rolls an unpublished attempt back to the old authority. It refuses after publication or
    /// after an uncertain append, finishes a half-made rollback slot, checks that the pointer still
    /// holds the old hash, restores the launcher pointers, and checks that the recovered authority
    /// equals the initial one before parking it and writing ROLLED_BACK.
    /// </summary>
    public void AbortBeforePublication(string reason) {
        if (terminal) { return; }
        if (journalAppendUncertain) {
            throw new InvalidOperationException("JOURNAL_APPEND_REQUIRES_RECOVERY");
        }
        // PUBLISH_INTENT is missing from this list because the pointer may not have been replaced
        // yet. The pointer hash check below decides that case.
        if (lastState == "PUBLISHED" || lastState == "INSTALL_RECEIPT_INTENT" || lastState == "INSTALL_RECEIPT_READY" || lastState == "SYSTEM_INTEGRATION_INTENT" || lastState == "SYSTEM_INTEGRATION_STEP_READY") {
            throw new InvalidOperationException("ABORT_AFTER_PUBLICATION_REQUIRES_RECOVERY");
        }
        string oldPointerPayload = GenerationJson.String(common, "oldPointerPayload", false);
        KeepDataInstallation.AttachForPendingAttempt(root, attemptDir);
        // When the last entry is a rollback slot intent, the slot is reconciled and marked ready
        // first, so the check below finds it ready.
        if (oldPointerPayload.Length > 0 && lastState == "ROLLBACK_POINTER_CREATE_INTENT") {
            GenerationAttemptInspection pointerIntentSnapshot = GenerationJournal.Inspect(attemptDir);
            if (pointerIntentSnapshot.Retryable) { throw new InvalidOperationException("ROLLBACK_SLOT_JOURNAL_IO_TRANSIENT"); }
            if (pointerIntentSnapshot.Corrupt) { throw new InvalidOperationException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH"); }
            GenerationRollbackSlotProof slot = GenerationRollbackSlot.ReconcileCreateIntent(root, pointerIntentSnapshot);
            Append("ROLLBACK_POINTER_READY", GenerationRollbackSlot.ReadyObjects(slot, "published_new"));
        }
        if (oldPointerPayload.Length > 0 && (lastState == "ROLLBACK_POINTER_READY" || lastState == "PUBLISH_INTENT")) {
            try {
                GenerationRollbackSlot.RequireReady(root, GenerationJournal.Inspect(attemptDir));
            } catch (InvalidDataException ex) {
                // Only rollback slot errors mark the journal corrupt and block. Other data errors
                // are rethrown unchanged.
                if (ex.Message.StartsWith("TXN_ROLLBACK_SLOT_", StringComparison.Ordinal)) {
                    GenerationJournal.MarkCorrupt(attemptDir, "TXN_ROLLBACK_FAILED_BLOCKED");
                    throw new InvalidOperationException("TXN_ROLLBACK_FAILED_BLOCKED");
                }
                throw;
            }
        }
        GenerationStagedText pointer;
        // An absent or unreadable pointer gives "". For example, on a first install oldSha is ""
        // too, so the topology check passes.
        string current = GenerationDurableFile.TryReadImmutableText(Path.Combine(root, "install", "active-generation.json"), out pointer) ? pointer.Sha256 : "";
        string oldSha = GenerationJson.String(common, "oldPointerSha256", false);
        string newSha = GenerationJson.String(common, "newPointerSha256", false);
        // A pointer already at the new hash means publication happened and only recovery may go
        // on. Any hash other than the old one is unknown topology.
        if (newSha.Length > 0 && string.Equals(current, newSha, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("ABORT_AFTER_PUBLICATION_REQUIRES_RECOVERY");
        }
        if (!string.Equals(current, oldSha, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("ABORT_POINTER_TOPOLOGY_UNKNOWN");
        }
        if (thinShellMode && launcherPointerPlan != null) {
            GenerationLauncherPointerSwitch.Restore(launcherPointerPlan, null);
            GenerationLauncherPointerSwitch.RequireRestored(launcherPointerPlan);
        }
        GenerationAuthorityDecision restoredAuthority;
        // Any exception during inspection counts as a failed rollback, which marks the journal
        // corrupt and throws TXN_ROLLBACK_FAILED_BLOCKED.
        try { restoredAuthority = GenerationAuthority.InspectRecoveryTarget(root, oldPointerPayload, AttemptId); }
        catch { restoredAuthority = null; }
        if (restoredAuthority == null || !restoredAuthority.Allowed) {
            // Only a decision that came back as not allowed but retryable throws a transient error
            // and leaves the journal unmarked.
            if (restoredAuthority != null && restoredAuthority.Retryable) {
                throw new InvalidOperationException("ROLLBACK_AUTHORITY_IO_TRANSIENT");
            }
            GenerationJournal.MarkCorrupt(attemptDir, "TXN_ROLLBACK_FAILED_BLOCKED");
            throw new InvalidOperationException("TXN_ROLLBACK_FAILED_BLOCKED");
        }
        if (!MatchesInitialOldAuthority(restoredAuthority)) {
            GenerationJournal.MarkCorrupt(attemptDir, "TXN_ROLLBACK_FAILED_BLOCKED");
            throw new InvalidOperationException("TXN_ROLLBACK_FAILED_BLOCKED");
        }
        // ABORT_INTENT is appended before the rollback is parked, and ROLLED_BACK after it.
        Append("ABORT_INTENT", Objects("reason", reason ?? "install_failed"));
        Dictionary<string, object> abortObjects = Objects("activePointerSha256", current,
            "reason", reason ?? "install_failed");
        if (thinShellMode && launcherPointerPlan != null) {
            abortObjects["launcherPointersRestored"] = "exact_old_or_absent";
            GenerationLauncherPointerSwitch.AddRestoredEvidence(abortObjects, launcherPointerPlan, "restored");
        }
        KeepDataInstallation.ParkBoundRollback(root, restoredAuthority);
        Append("ROLLED_BACK", abortObjects);
        terminal = true;
    }

    /// <summary>
    /// Closes the transferred archive streams, the commit tree lease and the reuse tree. The root
    /// lease is released in finally even if these throw. No journal entry is written, so an open
    /// attempt is left for recovery.
    /// </summary>
    public void Dispose() {
        if (disposed) { return; }
        disposed = true;
        try {
            foreach (VerifiedArchive archive in transferredArchives.Values) { archive.Stream.Dispose(); }
            transferredArchives.Clear();
            CloseCommitTreeLease(); CloseReuseTree();
        } finally { lease.Dispose(); }
    }
    private void CloseCommitTreeLease() {
        if (commitTreeLease == null) { return; }
        commitTreeLease.Dispose(); commitTreeLease = null;
    }

    private void Append(string state, Dictionary<string, object> objects) {
        AppendAt(attemptDir, state, objects);
    }

    /// <summary>
    /// Appends under the process-wide lock and advances the chain only when the append succeeds.
    /// For example, with seq 5 it writes sequence 6. If that throws, seq stays 5, the flag is set
    /// and every later append refuses.
    /// </summary>
    private void AppendAt(string transactionAttempt, string state, Dictionary<string, object> objects) {
        lock (GenerationInstallTransaction.JournalIoSync) {
            if (journalAppendUncertain) { throw new InvalidOperationException("JOURNAL_APPEND_REQUIRES_RECOVERY"); }
            int next = seq + 1;
            try {
                string hash = GenerationJournal.Append(transactionAttempt, common, next, previousSha, state, objects);
                seq = next; previousSha = hash; lastState = state;
            } catch { journalAppendUncertain = true; throw; }
        }
    }

    /// <summary>
    /// Inspects the old pointer again as a recovery target. Access and IO errors become a transient
    /// IOException, and any other error becomes a revalidation failure.
    /// </summary>
    private GenerationAuthorityDecision RequireExactOldAuthorityBeforePublish() {
        string oldPayload = GenerationJson.String(common, "oldPointerPayload", false);
        GenerationAuthorityDecision revalidated;
        try {
            revalidated = GenerationAuthority.InspectRecoveryTarget(root, oldPayload, AttemptId);
        } catch (UnauthorizedAccessException) {
            throw new IOException("OLD_AUTHORITY_REVALIDATION_IO_TRANSIENT");
        } catch (IOException) {
            throw new IOException("OLD_AUTHORITY_REVALIDATION_IO_TRANSIENT");
        } catch {
            throw new InvalidDataException("OLD_AUTHORITY_REVALIDATION_FAILED");
        }
        if (revalidated.Retryable) { throw new IOException("OLD_AUTHORITY_REVALIDATION_IO_TRANSIENT"); }
        // With an old pointer, the payload must be identical and a receipt must exist. With none,
        // only the Allowed flag is checked.
        if (!revalidated.Allowed ||
            (oldPayload.Length > 0 && (!string.Equals(revalidated.PointerPayload, oldPayload, StringComparison.Ordinal) ||
                string.IsNullOrEmpty(revalidated.InstallReceiptPayload) || string.IsNullOrEmpty(revalidated.InstallReceiptSha256)))) {
            throw new InvalidDataException("OLD_AUTHORITY_REVALIDATION_FAILED");
        }
        // Every pointer, launcher and receipt identity, path and hash must equal the values
        // captured at the start. Nulls are treated as "".
        if (!string.Equals(revalidated.PointerIdentity ?? "", initialAuthority.PointerIdentity ?? "", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(revalidated.LauncherRelativePath ?? "", initialAuthority.LauncherRelativePath ?? "", StringComparison.Ordinal) ||
            !string.Equals(revalidated.LauncherSha256 ?? "", initialAuthority.LauncherSha256 ?? "", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(revalidated.LauncherIdentity ?? "", initialAuthority.LauncherIdentity ?? "", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(revalidated.InstallReceiptPayload ?? "", initialAuthority.InstallReceiptPayload ?? "", StringComparison.Ordinal) ||
            !string.Equals(revalidated.InstallReceiptSha256 ?? "", initialAuthority.InstallReceiptSha256 ?? "", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(revalidated.InstallReceiptIdentity ?? "", initialAuthority.InstallReceiptIdentity ?? "", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("OLD_AUTHORITY_PHYSICAL_IDENTITY_CHANGED");
        }
        return revalidated;
    }

    /// <summary>
    /// Null gives false. Otherwise the decision must match the old pointer payload in common and
    /// every identity, path and hash captured at the start, using the same comparisons as
    /// RequireExactOldAuthorityBeforePublish.
    /// </summary>
    private bool MatchesInitialOldAuthority(GenerationAuthorityDecision decision) {
        return decision != null &&
            string.Equals(decision.PointerPayload ?? "", GenerationJson.String(common, "oldPointerPayload", false), StringComparison.Ordinal) &&
            string.Equals(decision.PointerIdentity ?? "", initialAuthority.PointerIdentity ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(decision.LauncherRelativePath ?? "", initialAuthority.LauncherRelativePath ?? "", StringComparison.Ordinal) &&
            string.Equals(decision.LauncherSha256 ?? "", initialAuthority.LauncherSha256 ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(decision.LauncherIdentity ?? "", initialAuthority.LauncherIdentity ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(decision.InstallReceiptPayload ?? "", initialAuthority.InstallReceiptPayload ?? "", StringComparison.Ordinal) &&
            string.Equals(decision.InstallReceiptSha256 ?? "", initialAuthority.InstallReceiptSha256 ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(decision.InstallReceiptIdentity ?? "", initialAuthority.InstallReceiptIdentity ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kinds are matched without regard to case, and exactly one package may have each kind. For
    /// example, an images package referencing owner generation g1 while publishing g2 gives g1's
    /// path.
    /// </summary>
    private string PointerPackagePath(string kind, string generationId) {
        GenerationPackagePlan found = null;
        foreach (GenerationPackagePlan package in packages) {
            if (string.Equals(package.Kind, kind, StringComparison.OrdinalIgnoreCase)) {
                if (found != null) { throw new InvalidDataException("GENERATION_PACKAGE_CARDINALITY:" + kind); }
                found = package;
            }
        }
        if (found == null) { throw new InvalidDataException("GENERATION_PACKAGE_MISSING:" + kind); }
        GenerationComponentReference reference;
        if (componentReferences.TryGetValue(found.Id, out reference)) {
            generationId = reference.OwnerGenerationId;
        }
        return GenerationComponentReferences.RelativePath(found, generationId);
    }

    private GenerationPackagePlan FindPackage(GenerationPackagePlan package) {
        return FindPackage(package == null ? null : package.Id);
    }
    /// <summary>
    /// IDs are matched by ordinal comparison. A blank ID, an ID missing from the plan, or an ID
    /// listed twice each throws its own data error.
    /// </summary>
    private GenerationPackagePlan FindPackage(string packageId) {
        if (string.IsNullOrWhiteSpace(packageId)) { throw new InvalidDataException("PACKAGE_REQUIRED"); }
        GenerationPackagePlan found = null;
        foreach (GenerationPackagePlan candidate in packages) {
            if (string.Equals(candidate.Id, packageId, StringComparison.Ordinal)) {
                if (found != null) { throw new InvalidDataException("PACKAGE_ID_DUPLICATE:" + packageId); }
                found = candidate;
            }
        }
        if (found == null) { throw new InvalidDataException("PACKAGE_NOT_IN_PLAN:" + packageId); }
        return found;
    }

    /// <summary>
    /// The leased variants return a publication that holds a tree snapshot, which the caller
    /// disposes. The thin-shell variants also check the launcher.
    /// </summary>
    private GenerationPublication VerifyGenerationTree(string generationRoot, string generationId,
            string manifestSha256, bool retainLeases) {
        if (retainLeases) {
            return thinShellMode
                ? GenerationTree.VerifyLeasedWithLauncher(generationRoot, generationId, manifestSha256,
                    interruptionObserver, "publish-precommit")
                : GenerationTree.VerifyLeased(generationRoot, generationId, manifestSha256,
                    interruptionObserver, "publish-precommit");
        }
        return thinShellMode
            ? GenerationTree.VerifyWithLauncher(generationRoot, generationId, manifestSha256,
                true, interruptionObserver, "publish-precommit")
            : GenerationTree.Verify(generationRoot, generationId, manifestSha256,
                true, interruptionObserver, "publish-precommit");
    }

    /// <summary>
    /// Orders packages by ID using ordinal comparison, so the digest does not depend on plan order.
    /// Each package's current identity hash must equal the recorded one, and the result is the hash
    /// of the canonical list of per-package entries.
    /// </summary>
    private string VerifyRecordedPackageAuthority(string generationRoot, string phase,
            GenerationTree.Snapshot snapshot) {
        List<GenerationPackagePlan> ordered = new List<GenerationPackagePlan>(packages);
        ordered.Sort(delegate(GenerationPackagePlan left, GenerationPackagePlan right) {
            return StringComparer.Ordinal.Compare(left.Id ?? "", right.Id ?? "");
        });
        List<Dictionary<string, object>> authority = new List<Dictionary<string, object>>();
        foreach (GenerationPackagePlan package in ordered) {
            Dictionary<string, object> identity = ReadPackageIdentity(generationRoot, package, snapshot, phase);
            string actualSha = GenerationHash.Text(GenerationJson.Canonical(identity));
            string priorSha;
            // A package with no recorded hash also throws, so a package that never got a tree
            // receipt cannot pass.
            if (!packageTreeIdentitySha.TryGetValue(package.Id, out priorSha) ||
                    !string.Equals(actualSha, priorSha, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("PACKAGE_TREE_IDENTITY_CHANGED:" + package.Id);
            }
            Dictionary<string, object> entry = new Dictionary<string, object>();
            entry["packageId"] = package.Id; entry["packageTreeSha256"] = priorSha;
            entry["unpackTo"] = GenerationPath.Relative(package.UnpackTo).Replace('\\', '/');
            GenerationComponentReference reference;
            if (componentReferences.TryGetValue(package.Id, out reference)) {
                entry["componentReference"] = reference.ManifestRow();
            }
            authority.Add(entry);
        }
        return GenerationHash.Text(GenerationJson.Canonical(authority));
    }

    /// <summary>
    /// Scans the version directory without a snapshot and overwrites the recorded hashes with what
    /// it finds. The returned list includes directories, files and, for references, the owner
    /// root's identity.
    /// </summary>
    private List<Dictionary<string, object>> CapturePackageAuthoritySnapshot(string generationRoot,
            string phase) {
        List<GenerationPackagePlan> ordered = new List<GenerationPackagePlan>(packages);
        ordered.Sort(delegate(GenerationPackagePlan left, GenerationPackagePlan right) {
            return StringComparer.Ordinal.Compare(left.Id ?? "", right.Id ?? "");
        });
        List<Dictionary<string, object>> authority = new List<Dictionary<string, object>>();
        foreach (GenerationPackagePlan package in ordered) {
            Dictionary<string, object> identity = ReadPackageIdentity(generationRoot, package, null, phase);
            string sha = GenerationHash.Text(GenerationJson.Canonical(identity));
            packageTreeIdentitySha[package.Id] = sha;
            Dictionary<string, object> entry = new Dictionary<string, object>();
            entry["directories"] = identity["directories"];
            entry["files"] = identity["files"];
            entry["packageId"] = package.Id; entry["packageTreeSha256"] = sha;
            entry["unpackTo"] = GenerationPath.Relative(package.UnpackTo).Replace('\\', '/');
            GenerationComponentReference reference;
            if (componentReferences.TryGetValue(package.Id, out reference)) {
                entry["componentReference"] = reference.ManifestRow();
                string ownerRoot = GenerationPath.UnderRoot(root,
                    GenerationComponentReferences.RelativePath(package, reference.OwnerGenerationId));
                entry["packageRootIdentity"] = GenerationFileIdentity.Capture(ownerRoot);
            }
            authority.Add(entry);
        }
        return authority;
    }

    /// <summary>
    /// A referenced package not yet in the snapshot is captured from its owner generation. The
    /// snapshot, when given, takes ownership of that capture. Without a snapshot, the capture is
    /// disposed after its lists are copied.
    /// </summary>
    private Dictionary<string, object> ReadPackageIdentity(string generationRoot,
            GenerationPackagePlan package, GenerationTree.Snapshot snapshot,
            string phase) {
        GenerationComponentReference reference;
        if (componentReferences.TryGetValue(package.Id, out reference) &&
                (snapshot == null || snapshot.FindComponent(package.UnpackTo) == null)) {
            GenerationTree.Snapshot ownerSnapshot = GenerationComponentReferences.Capture(
                root, package, reference, interruptionObserver, phase);
            if (snapshot != null) { snapshot.AddComponent(package.UnpackTo, ownerSnapshot); }
            try {
                return new Dictionary<string, object> {
                    { "directories", ownerSnapshot.CopyDirectories() },
                    { "files", ownerSnapshot.CopyFiles() }
                };
            } finally {
                if (snapshot == null) { ownerSnapshot.Dispose(); }
            }
        }
        // Non-referenced packages come from the snapshot when one is given, and otherwise from a
        // fresh directory and file scan under generationRoot.
        if (snapshot != null) { return GenerationTree.ProjectPackageIdentity(snapshot, generationRoot, package.UnpackTo); }
        string expectedRoot = GenerationPath.UnderRoot(generationRoot, package.UnpackTo);
        return new Dictionary<string, object> {
            { "directories", GenerationTree.ScanDirectories(expectedRoot, interruptionObserver, phase) },
            { "files", GenerationTree.ScanFiles(expectedRoot, interruptionObserver, phase) }
        };
    }

    /// <summary>
    /// This changes the caller's plan objects: every runtime package's UnpackTo is set to "runtime"
    /// and then its scope is checked.
    /// </summary>
    private static void NormalizePackageLayout(List<GenerationPackagePlan> packages) {
        foreach (GenerationPackagePlan package in packages) {
            if (string.Equals(package.Kind, RuntimeGenerationScope, StringComparison.OrdinalIgnoreCase)) {
                package.UnpackTo = RuntimeGenerationScope;
                GenerationPath.RequirePackageScope(package);
            }
        }
    }
    /// <summary>
    /// Treats arguments as key-value pairs. A lone trailing key is ignored and null values become
    /// "". For example, Objects("a", null, "b") gives {a: ""}.
    /// </summary>
    private Dictionary<string, object> Objects(params string[] pairs) {
        Dictionary<string, object> result = new Dictionary<string, object>();
        for (int i = 0; i + 1 < pairs.Length; i += 2) { result[pairs[i]] = pairs[i + 1] ?? ""; }
        return result;
    }

    private static void AddLauncherPointerEvidence(Dictionary<string, object> objects,
            GenerationLauncherPointerSwitchPlan plan, string prefix) {
        GenerationLauncherPointerSwitch.AddAppliedEvidence(objects, plan, prefix);
    }

    /// <summary>
    /// The path must lie under the root with a separator after it. For example,
    /// &lt;root&gt;\install\x gives "install/x", and a path outside the root throws
    /// TRANSACTION_PATH_OUTSIDE_ROOT.
    /// </summary>
    private string RelativeToRoot(string path) {
        string rootWithSlash = root.TrimEnd('\\') + "\\"; string full = Path.GetFullPath(path);
        if (!full.StartsWith(rootWithSlash, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("TRANSACTION_PATH_OUTSIDE_ROOT"); }
        return full.Substring(rootWithSlash.Length).Replace('\\', '/');
    }
    /// <summary>
    /// Fault points and interruption phases are no-ops when no hook or observer was given.
    /// </summary>
    private void Fault(string point) { if (faultHook != null) { faultHook(point); } }
    private void ObserveInterruption(string phase) {
        if (interruptionObserver != null) { interruptionObserver(phase); }
    }
}
