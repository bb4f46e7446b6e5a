/*
 * Runs one install attempt as a journaled transaction under an install root. The Begin factories
 * take a root lease and inspect the current active generation. The constructor then builds an
 * attempt directory under a temporary name, writes its PREPARING record and any bootstrap and
 * coordinator files, and renames it into install/transactions. Callers record each package archive
 * and its extracted, reused or referenced tree. Publish then seals the candidate, renames it into
 * versions, stages a rollback slot, swaps the launcher and active-generation pointers by
 * compare-and-swap and writes the install receipt. Every step appends a journal record through
 * AppendAt; lastState from those appends decides what CompleteSystemIntegration and
 * AbortBeforePublication may still do.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

/// <summary>
/// Owns the root lease and, through initialAuthority, the reuse tree of the previous generation;
/// Dispose releases both. One instance covers one attempt directory, and its methods depend on the
/// journal state it has written so far rather than on any state read back from disk, apart from the
/// explicit GenerationJournal.Inspect calls.
/// </summary>
internal sealed class GenerationInstallTransaction : IDisposable
{
    /// <summary>
    /// Names of the building and sealed candidate directories under candidate.tmp; the constructor
    /// and Publish build the same two paths with the literals "b" and "s".
    /// </summary>
    private const string BuildingCandidateName = "b";
    private const string SealedCandidateName = "s";
    /// <summary>
    /// Package kind that gets special handling: NormalizePackageLayout forces its UnpackTo to this
    /// same value, component reuse and references accept only this kind and "images", and
    /// PointerPackagePath uses it for the runtime pointer entry.
    /// </summary>
    private const string RuntimeGenerationScope = "runtime";
    private readonly string root;
    private readonly string attemptDir;
    private readonly string transitionsDir;
    private readonly string buildingCandidate;
    /// <summary>
    /// Plan list shared with the caller; BeginCore validates it and NormalizePackageLayout may
    /// rewrite UnpackTo on its items before the transaction exists. FindPackage resolves every
    /// caller-supplied package against this list by Id.
    /// </summary>
    private readonly List<GenerationPackagePlan> packages;
    private readonly Action<string> log;
    /// <summary>
    /// May be null. The constructor calls it directly behind null checks at a few points, and
    /// everywhere else Fault wraps it, so each named fault point is just a string passed to the
    /// caller's hook.
    /// </summary>
    private readonly Action<string> faultHook;
    private readonly Action<string> interruptionObserver;
    private readonly GenerationSystemIntegrationPlan systemIntegrationPlan;
    /// <summary>
    /// Acquired in BeginCore before authority inspection and owned from then on by this instance;
    /// it is also passed to material retention, the launcher pointer switch and the commit boundary
    /// check, and Dispose releases it.
    /// </summary>
    private readonly GenerationRootLease lease;
    /// <summary>
    /// Fields written into every journal record by GenerationJournal.Append. manifestSha256 and the
    /// two newPointer entries start as empty strings and are filled in during Publish, so records
    /// appended after that point carry the new manifest and pointer hashes while earlier records
    /// carry "".
    /// </summary>
    private readonly Dictionary<string, object> common;
    /// <summary>
    /// True when either the shell bootstrap or the generation launcher payload was supplied. It
    /// switches sealing, verification and publication to the launcher-aware variants and adds the
    /// launcher pointer switch and restore to Publish and abort.
    /// </summary>
    private readonly bool thinShellMode;
    private readonly byte[] generationLauncherBytes;
    /// <summary>
    /// Snapshot of the active generation taken when the attempt began.
    /// RequireExactOldAuthorityBeforePublish and MatchesInitialOldAuthority compare later
    /// inspections against it field by field, and its ReuseTree supplies reusable and referenced
    /// package sources until CloseReuseTree disposes it.
    /// </summary>
    private readonly GenerationAuthorityDecision initialAuthority;
    /// <summary>
    /// Sequence number of the last journal record written. The constructor's PREPARING record is 1,
    /// and AppendAt advances it only after a successful append, so a failed append leaves it
    /// unchanged.
    /// </summary>
    private int seq;
    /// <summary>
    /// Hash returned for the last appended record; AppendAt passes it as the previous hash of the
    /// next record, chaining the records in order. It is also handed to material retention when an
    /// archive is recorded.
    /// </summary>
    private string previousSha = "";
    /// <summary>
    /// State name of the last successful append; AbortBeforePublication and
    /// CompleteSystemIntegration branch on it.
    /// </summary>
    private string lastState = "";
    /// <summary>
    /// Set when an append throws. The record may or may not have reached disk, so from then on
    /// AppendAt and AbortBeforePublication refuse to continue and the attempt is left to recovery.
    /// </summary>
    private bool journalAppendUncertain;
    /// <summary>
    /// Set after COMMITTED or ROLLED_BACK is appended. Publish then throws, while
    /// CompleteSystemIntegration and AbortBeforePublication return without doing anything.
    /// </summary>
    private bool terminal;
    private bool disposed;
    /// <summary>
    /// Ids of packages with a PACKAGE_ARCHIVE_READY record. Tree recording and component references
    /// require the id here first, and Publish requires this set and treeReady to have as many ids
    /// as the plan.
    /// </summary>
    private readonly HashSet<string> archiveReady = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Ids of packages with a PACKAGE_TREE_READY record, whether from a scanned tree or a component
    /// reference; adding to it doubles as the guard against recording a tree twice.
    /// </summary>
    private readonly HashSet<string> treeReady = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Tree identity hash recorded for each package; VerifyRecordedPackageAuthority recomputes
    /// every package identity and fails if it differs from the value kept here.
    /// </summary>
    private readonly Dictionary<string, string> packageTreeIdentitySha =
        new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Reuse sources registered by RecordComponentReuse and removed once RecordPackageTreeCore has
    /// checked the copied tree against them.
    /// </summary>
    private readonly Dictionary<string, GenerationTree.ReusablePackage> reusedPackages =
        new Dictionary<string, GenerationTree.ReusablePackage>(StringComparer.Ordinal);
    /// <summary>
    /// Packages whose tree stays in an owner generation instead of being copied into the candidate.
    /// Their entries redirect pointer paths and identity reads to the owner and add a
    /// componentReference row to the package digest.
    /// </summary>
    private readonly Dictionary<string, GenerationComponentReference> componentReferences =
        new Dictionary<string, GenerationComponentReference>(StringComparer.Ordinal);
    /// <summary>
    /// The four fields below are set during Publish; launcherPointerPlan stays null until the
    /// launcher switch is prepared, which AbortBeforePublication checks before restoring.
    /// </summary>
    private string namedCandidate;
    private string versionDirectory;
    private GenerationLauncherArtifact generationLauncher;
    private GenerationLauncherPointerSwitchPlan launcherPointerPlan;

    /// <summary>
    /// Turned on only through EnableSharedComponentReferences; while false,
    /// TryRecordComponentReference returns false and every package is materialized from its
    /// archive.
    /// </summary>
    internal bool SharedComponentReferencesEnabled { get; private set; }

    /// <summary>
    /// Only BeginCore calls this, with the root lease already held and the old authority inspected.
    /// If any step throws, BeginCore's catch releases the lease and reuse tree, and the half-built
    /// staging directory is left where it is.
    /// </summary>
    private GenerationInstallTransaction(
        string root,
        List<GenerationPackagePlan> packages,
        Action<string> log,
        Action<string> faultHook,
        GenerationRootLease lease,
        GenerationAuthorityDecision initialAuthority,
        Action<string> interruptionObserver,
        GenerationSystemIntegrationPlan systemIntegrationPlan,
        byte[] stableBootstrapBytes,
        byte[] shellBootstrapBytes,
        byte[] generationLauncherPayload,
        string recoveryCoordinatorSource)
    {
        // All later paths, including RelativeToRoot's prefix check, are derived from this
        // normalized root.
        this.root = GenerationPath.NormalizeRoot(root);
        this.packages = packages;
        // Replaces a null log with a no-op so later code can call log without checking.
        this.log = log ?? delegate(string ignored) { };
        this.faultHook = faultHook;
        this.interruptionObserver = interruptionObserver;
        this.lease = lease;
        // Supplying either of the thin-shell inputs turns the mode on, and then the shell,
        // launcher and stable bootstrap payloads must all be present and non-empty; a partial set
        // is rejected before anything is written.
        thinShellMode = shellBootstrapBytes != null ||
            generationLauncherPayload != null;
        if (thinShellMode)
        {
            if (shellBootstrapBytes == null || shellBootstrapBytes.Length == 0 ||
                generationLauncherPayload == null ||
                generationLauncherPayload.Length == 0 ||
                stableBootstrapBytes == null || stableBootstrapBytes.Length == 0)
            {
                throw new InvalidDataException("THIN_SHELL_RESOURCE_SET_INCOMPLETE");
            }
        }
        this.generationLauncherBytes = generationLauncherPayload;
        // Checked after the thin-shell check, so an incomplete resource set is reported ahead of a
        // missing authority.
        if (initialAuthority == null)
        {
            throw new ArgumentNullException("initialAuthority");
        }
        this.initialAuthority = initialAuthority;

        // The attempt id is a fresh GUID in 32-digit form without hyphens; it names the attempt
        // directory and is stored in common, which AttemptId reads back.
        string attempt = Guid.NewGuid().ToString("N");
        this.attemptDir =
            Path.Combine(this.root, "install", "transactions", attempt);
        this.transitionsDir = Path.Combine(this.attemptDir, "transitions");
        this.buildingCandidate =
            Path.Combine(this.attemptDir, "candidate.tmp", "b");
        // An empty pointer payload means no generation is active. A non-empty payload must be
        // identical to its own canonical re-serialization, because later steps compare pointer
        // text with ordinal string equality and write canonical text.
        string oldPointer = initialAuthority.PointerPayload ?? "";
        if (oldPointer.Length > 0)
        {
            Dictionary<string, object> verifiedPointer =
                GenerationJson.ParseObject(oldPointer);
            if (!String.Equals(
                oldPointer, GenerationJson.Canonical(verifiedPointer),
                StringComparison.Ordinal))
            {
                throw new InvalidDataException("ACTIVE_POINTER_NONCANONICAL");
            }
        }
        common = new Dictionary<string, object>();
        common["attemptId"] = attempt;
        common["manifestSha256"] = "";
        common["newPointerPayload"] = "";
        common["newPointerSha256"] = "";
        common["oldPointerPayload"] = oldPointer;
        // The old hash is "" when there was no pointer. AbortBeforePublication compares the
        // current pointer hash against this value and reads an absent pointer as "", so both cases
        // line up.
        common["oldPointerSha256"] =
            oldPointer.Length == 0 ? "" : GenerationHash.Text(oldPointer);
        // Process id plus a fresh GUID, so two attempts from the same process still get different
        // nonces. With a system integration plan the nonce is passed through
        // BindNewOwnerProcessNonce, and the returned value is the one stored and used for binding.
        string ownerNonce =
            Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) +
            "-" + Guid.NewGuid().ToString("N");
        if (systemIntegrationPlan != null)
        {
            ownerNonce = GenerationSystemIntegrationUserContext
                .BindNewOwnerProcessNonce(ownerNonce);
        }
        common["ownerProcessNonce"] = ownerNonce;
        // In thin-shell mode the shell and stable bootstrap payloads are bound into common, so
        // every journal record of this attempt carries that binding.
        if (thinShellMode)
        {
            GenerationThinShellBootstrapAuthority.BindCommon(
                common, shellBootstrapBytes, stableBootstrapBytes);
        }
        if (systemIntegrationPlan != null)
        {
            // The plan is rebuilt from only its payload and hash via FromCommon, the same two
            // values then written into common, so the instance this transaction uses matches what
            // the journal records, and it is bound to the owner nonce before use.
            GenerationSystemIntegrationPlan boundPlan =
                GenerationSystemIntegrationPlan.FromCommon(
                    new Dictionary<string, object>()
                    {
                        { "systemIntegrationPlanPayload", systemIntegrationPlan.Payload },
                        { "systemIntegrationPlanSha256", systemIntegrationPlan.Sha256 }
                    },
                    true);
            this.systemIntegrationPlan = boundPlan;
            boundPlan.BindUserContextFromOwnerProcessNonce(ownerNonce);
            common["systemIntegrationPlanPayload"] = boundPlan.Payload;
            common["systemIntegrationPlanSha256"] = boundPlan.Sha256;
        }
        else
        {
            this.systemIntegrationPlan = null;
        }
        // The attempt is assembled under a unique ".creating-" name in transaction-staging and
        // only renamed into install/transactions at the end, so the attempt directory appears
        // there only with its PREPARING record and bootstrap records already inside it.
        string stagingRoot =
            Path.Combine(this.root, "install", "transaction-staging");
        string creatingName = ".creating-" + attempt + "-" +
            Guid.NewGuid().ToString("N");
        string creatingRelative = "install/transaction-staging/" + creatingName;
        string creating = Path.Combine(stagingRoot, creatingName);
        // Both parent directories are checked first, then the attempt name and the staging name
        // are required to be absent, and only then are the staging directory and its
        // subdirectories required with the flag set to true.
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, "install/transactions", true);
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, "install/transaction-staging", true);
        GenerationPath.RequireAbsentPath(
            this.root, "install/transactions/" + attempt);
        GenerationPath.RequireAbsentPath(this.root, creatingRelative);
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, creatingRelative, true);
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, creatingRelative + "/transitions", true);
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, creatingRelative + "/downloads", true);
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, creatingRelative + "/extract", true);
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, creatingRelative + "/private-staging", true);
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, creatingRelative + "/candidate.tmp", true);
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, creatingRelative + "/candidate.tmp/b", true);
        // Identity of the staging directory itself, compared after the move to prove the rename
        // carried this same directory.
        string creatingIdentity = GenerationFileIdentity.Capture(creating);

        if (this.faultHook != null)
        {
            this.faultHook("after-attempt-staging-before-preparing");
        }
        // The first record is written straight into the staging directory with sequence 1 and an
        // empty previous hash, not through AppendAt, so seq and lastState are set by hand
        // afterwards. It records the building candidate path and every field of the initial
        // authority, with nulls written as "".
        this.previousSha = GenerationJournal.Append(
            creating,
            common,
            1,
            "",
            "PREPARING",
            Objects(
                "candidateBuildingPath", RelativeToRoot(this.buildingCandidate),
                "closedHistoryLookup", "stable-setup-terminal-history-v1",
                "initialOldPointerIdentity", initialAuthority.PointerIdentity ?? "",
                "initialOldLauncherRelativePath", initialAuthority.LauncherRelativePath ?? "",
                "initialOldLauncherSha256", initialAuthority.LauncherSha256 ?? "",
                "initialOldLauncherIdentity", initialAuthority.LauncherIdentity ?? "",
                "initialOldInstallReceiptIdentity", initialAuthority.InstallReceiptIdentity ?? "",
                "initialOldInstallReceiptPayload", initialAuthority.InstallReceiptPayload ?? "",
                "initialOldInstallReceiptSha256", initialAuthority.InstallReceiptSha256 ?? ""));
        this.seq = 1;
        this.lastState = "PREPARING";
        // Bootstrap and coordinator publication runs only when stable bootstrap bytes were given;
        // the plain Begin overloads pass null and skip it. Their journal records go into the
        // staging directory through AppendAt, continuing after PREPARING.
        if (stableBootstrapBytes != null)
        {
            if (stableBootstrapBytes.Length == 0)
            {
                throw new InvalidDataException("BOOTSTRAP_PAYLOAD_MISSING");
            }
            // Checked again here, not only in the Begin factories, so the constructor keeps the
            // rule whichever path called it.
            if (String.IsNullOrWhiteSpace(recoveryCoordinatorSource))
            {
                throw new InvalidDataException("RECOVERY_COORDINATOR_SOURCE_MISSING");
            }
            Fault("after-recovery-bootstrap-preparing");
            ObserveInterruption("stable-bootstrap-copy");
            // Thin-shell mode publishes both the shell and the legacy launcher; otherwise only the
            // stable bootstrap is ensured. The coordinator follows in both cases.
            if (thinShellMode)
            {
                EnsureThinShellBootstrapsAt(
                    creating, shellBootstrapBytes, stableBootstrapBytes);
            }
            else
            {
                EnsureStableBootstrapAt(creating, stableBootstrapBytes);
            }
            Fault("after-bootstrap-ready-before-coordinator");
            ObserveInterruption("recovery-coordinator-copy");
            EnsureRecoveryCoordinatorAt(creating, recoveryCoordinatorSource);
            this.log(
                "RECOVERY_AUTHORITY_READY_BEFORE_ATTEMPT_VISIBILITY:" + AttemptId);
            Fault("after-coordinator-ready-before-attempt-rename");
        }
        if (this.faultHook != null)
        {
            this.faultHook("after-preparing-before-attempt-rename");
        }
        // Rechecks the staging directory, the transactions parent and that the attempt name is
        // still free right before the move, because bootstrap publication ran in between.
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, creatingRelative, false);
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, "install/transactions", false);
        GenerationPath.RequireAbsentPath(
            this.root, "install/transactions/" + attempt);
        // A directory rename; the attempt becomes visible under install/transactions only through
        // this move.
        Directory.Move(creating, attemptDir);
        GenerationPath.RequireOwnedPlainDirectory(
            this.root, "install/transactions/" + attempt, false);
        // Identities are compared case-insensitively; any difference means the directory at the
        // attempt path is not the one that was staged.
        if (!String.Equals(creatingIdentity, GenerationFileIdentity.Capture(attemptDir),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("ATTEMPT_RENAME_IDENTITY_MISMATCH");
        }
        if (this.faultHook != null)
        {
            this.faultHook("after-attempt-rename");
        }
    }

    /// <summary>
    /// Read from common on every call rather than kept in a separate field, so journal contents and
    /// the id always agree.
    /// </summary>
    public string AttemptId
    {
        get
        {
            return GenerationJson.String(common, "attemptId", true);
        }
    }

    /// <summary>
    /// Each of these path properties recomputes the path and rechecks that it is an owned plain
    /// directory on every access, with the flag false, instead of caching the result.
    /// </summary>
    public string DownloadDirectory
    {
        get
        {
            return GenerationPath.RequireOwnedPlainDirectory(
                root, "install/transactions/" + AttemptId + "/downloads", false);
        }
    }

    public string CandidateDirectory
    {
        get
        {
            return GenerationPath.RequireOwnedPlainDirectory(
                root, "install/transactions/" + AttemptId +
                "/candidate.tmp/b", false);
        }
    }

    public string ExtractionRoot
    {
        get
        {
            return GenerationPath.RequireOwnedPlainDirectory(
                root, "install/transactions/" + AttemptId + "/extract", false);
        }
    }

    /// <summary>
    /// The public Begin overloads each supply the next default, ending in BeginCore with no
    /// bootstrap bytes, no coordinator, and no parked or reused authority, so the constructor skips
    /// bootstrap publication.
    /// </summary>
    public static GenerationInstallTransaction Begin(
        string root,
        List<GenerationPackagePlan> packages,
        Action<string> log,
        Action<string> faultHook)
    {
        return Begin(root, packages, log, faultHook, null);
    }

    public static GenerationInstallTransaction Begin(
        string root,
        List<GenerationPackagePlan> packages,
        Action<string> log,
        Action<string> faultHook,
        Func<string> liveProcessProbe)
    {
        return Begin(
            root, packages, log, faultHook, liveProcessProbe, null);
    }

    public static GenerationInstallTransaction Begin(
        string root,
        List<GenerationPackagePlan> packages,
        Action<string> log,
        Action<string> faultHook,
        Func<string> liveProcessProbe,
        Action<string> interruptionObserver)
    {
        return Begin(
            root, packages, log, faultHook, liveProcessProbe, interruptionObserver, null);
    }

    public static GenerationInstallTransaction Begin(
        string root,
        List<GenerationPackagePlan> packages,
        Action<string> log,
        Action<string> faultHook,
        Func<string> liveProcessProbe,
        Action<string> interruptionObserver,
        GenerationSystemIntegrationPlan systemIntegrationPlan)
    {
        return Begin(root, packages, log, faultHook, liveProcessProbe,
            interruptionObserver, systemIntegrationPlan, false);
    }

    /// <summary>
    /// When reuseInstalledComponents is true, BeginCore inspects the old generation with
    /// InspectForComponentReuse, which is what gives initialAuthority a ReuseTree for
    /// TryPrepareComponentReuse and TryRecordComponentReference.
    /// </summary>
    internal static GenerationInstallTransaction Begin(
        string root,
        List<GenerationPackagePlan> packages,
        Action<string> log,
        Action<string> faultHook,
        Func<string> liveProcessProbe,
        Action<string> interruptionObserver,
        GenerationSystemIntegrationPlan systemIntegrationPlan,
        bool reuseInstalledComponents)
    {
        return BeginCore(root, packages, log, faultHook, liveProcessProbe,
            interruptionObserver, systemIntegrationPlan, null, null, null, null, false,
            reuseInstalledComponents);
    }

    /// <summary>
    /// Checks the stable bootstrap and coordinator source here, before BeginCore acquires the
    /// lease, then runs the non-thin path with parked authority and component reuse both off.
    /// </summary>
    public static GenerationInstallTransaction BeginRecoverable(
        string root,
        List<GenerationPackagePlan> packages,
        byte[] stableBootstrapBytes,
        string recoveryCoordinatorSource,
        Action<string> log,
        Action<string> faultHook,
        Func<string> liveProcessProbe,
        Action<string> interruptionObserver,
        GenerationSystemIntegrationPlan systemIntegrationPlan)
    {
        if (stableBootstrapBytes == null || stableBootstrapBytes.Length == 0)
        {
            throw new InvalidDataException("BOOTSTRAP_PAYLOAD_MISSING");
        }
        if (String.IsNullOrWhiteSpace(recoveryCoordinatorSource))
        {
            throw new InvalidDataException("RECOVERY_COORDINATOR_SOURCE_MISSING");
        }
        return BeginCore(root, packages, log, faultHook, liveProcessProbe,
            interruptionObserver, systemIntegrationPlan,
            stableBootstrapBytes, null, null, recoveryCoordinatorSource, false, false);
    }

    /// <summary>
    /// Public form that fixes reuseInstalledComponents to false; acceptParkedAuthority defaults to
    /// false.
    /// </summary>
    public static GenerationInstallTransaction BeginThinShellRecoverable(
        string root,
        List<GenerationPackagePlan> packages,
        byte[] shellBootstrapBytes,
        byte[] generationLauncherBytes,
        byte[] legacyStableBootstrapBytes,
        string recoveryCoordinatorSource,
        Action<string> log,
        Action<string> faultHook,
        Func<string> liveProcessProbe,
        Action<string> interruptionObserver,
        GenerationSystemIntegrationPlan systemIntegrationPlan,
        bool acceptParkedAuthority = false)
    {
        return BeginThinShellRecoverable(root, packages, shellBootstrapBytes,
            generationLauncherBytes, legacyStableBootstrapBytes,
            recoveryCoordinatorSource, log, faultHook, liveProcessProbe,
            interruptionObserver, systemIntegrationPlan, acceptParkedAuthority,
            false);
    }

    /// <summary>
    /// All four resources are checked before any lease is taken. The legacy stable bootstrap bytes
    /// are passed as BeginCore's stable bootstrap argument, which the constructor requires in
    /// thin-shell mode.
    /// </summary>
    internal static GenerationInstallTransaction BeginThinShellRecoverable(
        string root,
        List<GenerationPackagePlan> packages,
        byte[] shellBootstrapBytes,
        byte[] generationLauncherBytes,
        byte[] legacyStableBootstrapBytes,
        string recoveryCoordinatorSource,
        Action<string> log,
        Action<string> faultHook,
        Func<string> liveProcessProbe,
        Action<string> interruptionObserver,
        GenerationSystemIntegrationPlan systemIntegrationPlan,
        bool acceptParkedAuthority,
        bool reuseInstalledComponents)
    {
        if (shellBootstrapBytes == null || shellBootstrapBytes.Length == 0)
        {
            throw new InvalidDataException("LAUNCHER_SHELL_RESOURCE_MISSING");
        }
        if (generationLauncherBytes == null || generationLauncherBytes.Length == 0)
        {
            throw new InvalidDataException("GENERATION_LAUNCHER_RESOURCE_MISSING");
        }
        if (legacyStableBootstrapBytes == null || legacyStableBootstrapBytes.Length == 0)
        {
            throw new InvalidDataException("LEGACY_LAUNCHER_RESOURCE_MISSING");
        }
        if (String.IsNullOrWhiteSpace(recoveryCoordinatorSource))
        {
            throw new InvalidDataException("RECOVERY_COORDINATOR_SOURCE_MISSING");
        }
        return BeginCore(root, packages, log, faultHook, liveProcessProbe,
            interruptionObserver, systemIntegrationPlan,
            legacyStableBootstrapBytes, shellBootstrapBytes,
            generationLauncherBytes, recoveryCoordinatorSource, acceptParkedAuthority,
            reuseInstalledComponents);
    }

    /// <summary>
    /// Validates and normalizes the plan, takes the root lease, picks the authority inspection,
    /// enforces the checks below and constructs the transaction. Any failure, including one inside
    /// the constructor, releases the lease and any reuse tree before rethrowing.
    /// </summary>
    private static GenerationInstallTransaction BeginCore(
        string root,
        List<GenerationPackagePlan> packages,
        Action<string> log,
        Action<string> faultHook,
        Func<string> liveProcessProbe,
        Action<string> interruptionObserver,
        GenerationSystemIntegrationPlan systemIntegrationPlan,
        byte[] stableBootstrapBytes,
        byte[] shellBootstrapBytes,
        byte[] generationLauncherBytes,
        string recoveryCoordinatorSource,
        bool acceptParkedAuthority = false,
        bool reuseInstalledComponents = false)
    {
        if (packages == null)
        {
            throw new ArgumentNullException("packages");
        }
        GenerationPackageSet.RequireValid(packages);
        // Runs after validation and before any lease, rewriting UnpackTo on runtime packages in
        // the caller's list.
        NormalizePackageLayout(packages);
        GenerationRootLease lease = GenerationRootLease.Acquire(root);
        GenerationAuthorityDecision authority = null;
        try
        {
            // A parked keep-data installation is used only when the caller allows it and one
            // exists; otherwise component reuse selects InspectForComponentReuse, and the default
            // path calls Inspect.
            authority = acceptParkedAuthority && KeepDataInstallation.Exists(root)
                ? KeepDataInstallation.ValidateParked(root, null, false)
                : reuseInstalledComponents
                    ? GenerationAuthority.InspectForComponentReuse(root)
                    : GenerationAuthority.Inspect(root, null, true, true);
            // An authority that is not allowed is still accepted when its code is
            // NO_ACTIVE_GENERATION, which is the first-install case; any other refusal code
            // becomes the exception message.
            if (!authority.Allowed && authority.Code != "NO_ACTIVE_GENERATION")
            {
                throw new InvalidOperationException(authority.Code);
            }
            if (authority.LegacyLayout)
            {
                throw new InvalidOperationException("LEGACY_LAYOUT_ADOPTION_REQUIRED");
            }
            GenerationRollbackSlot.ValidateNamespace(root);
            // The probe returns a reference to a live owning process or null/blank; a non-blank
            // reference blocks the attempt and is appended to the error code.
            string liveOwnerReference = liveProcessProbe == null
                ? null : liveProcessProbe();
            if (!String.IsNullOrWhiteSpace(liveOwnerReference))
            {
                throw new InvalidOperationException(
                    "TXN_OWNED_PROCESS_RACE_BLOCKED:" + liveOwnerReference);
            }
            return new GenerationInstallTransaction(
                root, packages, log, faultHook, lease, authority, interruptionObserver,
                systemIntegrationPlan, stableBootstrapBytes, shellBootstrapBytes,
                generationLauncherBytes, recoveryCoordinatorSource);
        }
        catch
        {
            // The transaction never took ownership of the reuse tree here, so it is disposed
            // before the lease is released.
            if (authority != null && authority.ReuseTree != null)
            {
                authority.ReuseTree.Dispose();
            }
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Public entry that appends into the already renamed attempt directory, unlike the
    /// constructor, which uses the staging directory.
    /// </summary>
    public void EnsureStableBootstrap(byte[] bootstrapBytes)
    {
        EnsureStableBootstrapAt(attemptDir, bootstrapBytes);
    }

    /// <summary>
    /// Adopts an existing bootstrap whose hash matches or publishes a new one. A new publish is
    /// bracketed by BOOTSTRAP_CREATE_INTENT and BOOTSTRAP_READY, so an interruption between them
    /// leaves an intent naming the expected hash.
    /// </summary>
    private void EnsureStableBootstrapAt(
        string transactionAttempt, byte[] bootstrapBytes)
    {
        if (bootstrapBytes == null || bootstrapBytes.Length == 0)
        {
            throw new InvalidDataException("BOOTSTRAP_PAYLOAD_MISSING");
        }
        string stablePath = Path.Combine(root, "99SimulatorLauncher.exe");
        string expectedSha = GenerationHash.Bytes(bootstrapBytes);
        // Returns true when a plain file exists and false when nothing is there; a differing hash
        // on an existing file is a conflict and nothing is overwritten.
        if (GenerationPath.RequirePlainFileOrAbsent(stablePath))
        {
            string actualSha = GenerationHash.File(stablePath);
            if (!String.Equals(
                actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("STABLE_BOOTSTRAP_CONFLICT");
            }
            AppendAt(transactionAttempt, "BOOTSTRAP_READY", Objects(
                "adoption", "verified_existing",
                "bootstrapIdentity", GenerationFileIdentity.CaptureImmutableFile(stablePath),
                "bootstrapSha256", actualSha));
            return;
        }
        AppendAt(transactionAttempt, "BOOTSTRAP_CREATE_INTENT",
            Objects("bootstrapSha256", expectedSha));
        Fault("after-bootstrap-intent-before-publish");
        GenerationDurableFile.PublishNewBytes(
            Path.Combine(transactionAttempt, "private-staging"),
            stablePath,
            bootstrapBytes);
        Fault("after-bootstrap-rename-before-ready");
        // The READY record hashes the published file again instead of reusing expectedSha, so it
        // reports what is on disk.
        AppendAt(transactionAttempt, "BOOTSTRAP_READY", Objects(
            "bootstrapIdentity", GenerationFileIdentity.CaptureImmutableFile(stablePath),
            "bootstrapSha256", GenerationHash.File(stablePath)));
    }

    /// <summary>
    /// Handles both fixed executables at the root, the legacy launcher and the shell. Each may be
    /// missing, present and current, or present in a form InspectExisting says needs migration. The
    /// files are read back under leases before BOOTSTRAP_READY is written.
    /// </summary>
    private void EnsureThinShellBootstrapsAt(
        string transactionAttempt, byte[] shellBytes, byte[] legacyBytes)
    {
        if (shellBytes == null || shellBytes.Length == 0 ||
            legacyBytes == null || legacyBytes.Length == 0)
        {
            throw new InvalidDataException("THIN_SHELL_RESOURCE_SET_INCOMPLETE");
        }
        string shellPath = Path.Combine(root, "99SimulatorShell.exe");
        string legacyPath = Path.Combine(root, "99SimulatorLauncher.exe");
        string expectedShellSha = GenerationHash.Bytes(shellBytes);
        string expectedLegacySha = GenerationHash.Bytes(legacyBytes);
        bool shellExists = GenerationPath.RequirePlainFileOrAbsent(shellPath);
        bool legacyExists = GenerationPath.RequirePlainFileOrAbsent(legacyPath);
        // InspectExisting receives the conflict code to use for this file, so an unacceptable
        // existing shell and an unacceptable existing legacy launcher fail with different codes.
        GenerationPinnedBootstrapMigrationPlan shellMigration =
            shellExists
            ? GenerationPinnedBootstrapMigration.InspectExisting(
                shellPath,
                "99SimulatorShell.exe",
                "LAUNCHER_SHELL_CONFLICT",
                shellBytes)
            : null;
        GenerationPinnedBootstrapMigrationPlan legacyMigration =
            legacyExists
            ? GenerationPinnedBootstrapMigration.InspectExisting(
                legacyPath,
                "99SimulatorLauncher.exe",
                "STABLE_BOOTSTRAP_CONFLICT",
                legacyBytes)
            : null;
        // An existing file at a fixed bootstrap path may need migration.
        // Declare the intent in the journal before publishing over it.
        if (!shellExists || !legacyExists ||
            (shellMigration != null && shellMigration.RequiresMigration) ||
            (legacyMigration != null && legacyMigration.RequiresMigration))
        {
            // The intent records which files existed at the start and which migrations apply.
            // Example: shell absent and legacy present needing migration gives
            // launcherShellInitiallyPresent "false", legacyLauncherInitiallyPresent "true" and
            // legacyLauncherMigration "known_unsigned_to_signed".
            AppendAt(transactionAttempt, "BOOTSTRAP_CREATE_INTENT", Objects(
                "bootstrapSha256", expectedLegacySha,
                "legacyLauncherInitiallyPresent", legacyExists ? "true" : "false",
                "legacyLauncherMigration",
                    legacyMigration != null && legacyMigration.RequiresMigration
                    ? "known_unsigned_to_signed" : "none",
                "launcherShellInitiallyPresent", shellExists ? "true" : "false",
                "launcherShellMigration",
                    shellMigration != null && shellMigration.RequiresMigration
                    ? "known_unsigned_to_signed" : "none",
                "launcherShellSha256", expectedShellSha));
            Fault("after-bootstrap-intent-before-publish");
            string privateStaging =
                Path.Combine(transactionAttempt, "private-staging");
            // The legacy launcher is handled before the shell, with a fault point between them.
            // When legacyExists is true, legacyMigration was set by InspectExisting, so the else
            // branch does not dereference null.
            if (!legacyExists)
            {
                GenerationDurableFile.PublishNewBytes(
                    privateStaging, legacyPath, legacyBytes);
            }
            else if (legacyMigration.RequiresMigration)
            {
                GenerationPinnedBootstrapMigration.Apply(
                    privateStaging, legacyMigration);
            }
            Fault("after-legacy-bootstrap-publish-before-shell");
            if (!shellExists)
            {
                GenerationDurableFile.PublishNewBytes(
                    privateStaging, shellPath, shellBytes);
            }
            else if (shellMigration.RequiresMigration)
            {
                GenerationPinnedBootstrapMigration.Apply(
                    privateStaging, shellMigration);
            }
            Fault("after-shell-bootstrap-publish-before-ready");
        }

        string legacyIdentity;
        // Both leases are held at once while hashing and while appending READY, so the recorded
        // identities and hashes describe the same files that were read.
        using (FileStream legacy = GenerationFileIdentity
            .OpenImmutableReadLease(legacyPath, out legacyIdentity))
        {
            string actualLegacySha = GenerationHash.Stream(legacy);
            string shellIdentity;
            using (FileStream shell = GenerationFileIdentity
                .OpenImmutableReadLease(shellPath, out shellIdentity))
            {
                string actualShellSha = GenerationHash.Stream(shell);
                if (!String.Equals(actualLegacySha, expectedLegacySha,
                    StringComparison.OrdinalIgnoreCase) ||
                    !String.Equals(actualShellSha, expectedShellSha,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "THIN_SHELL_BOOTSTRAP_READBACK_MISMATCH");
                }
                // Adoption is "migrated_known_unsigned_authority" if either file was migrated,
                // else "published_or_verified" if either was missing at the start, else
                // "verified_existing". Example: shell missing, legacy present and current gives
                // "published_or_verified".
                AppendAt(transactionAttempt, "BOOTSTRAP_READY", Objects(
                    "adoption",
                    (shellMigration != null && shellMigration.RequiresMigration) ||
                    (legacyMigration != null && legacyMigration.RequiresMigration)
                        ? "migrated_known_unsigned_authority"
                        : (!shellExists || !legacyExists
                            ? "published_or_verified" : "verified_existing"),
                    "bootstrapIdentity", legacyIdentity,
                    "bootstrapSha256", actualLegacySha,
                    "launcherShellIdentity", shellIdentity,
                    "launcherShellSha256", actualShellSha));
            }
        }
    }

    /// <summary>
    /// Public entry that records into the live attempt directory; the constructor uses the staging
    /// directory instead.
    /// </summary>
    public void EnsureRecoveryCoordinator(string sourceExecutable)
    {
        EnsureRecoveryCoordinatorAt(attemptDir, sourceExecutable);
    }

    /// <summary>
    /// Copies the coordinator executable into install/coordinator under a name made from its
    /// content hash, so equal sources map to the same file. The source is read into memory once and
    /// checked for change before anything is published.
    /// </summary>
    private void EnsureRecoveryCoordinatorAt(
        string transactionAttempt, string sourceExecutable)
    {
        if (!File.Exists(sourceExecutable))
        {
            throw new FileNotFoundException(
                "RECOVERY_COORDINATOR_SOURCE_MISSING", sourceExecutable);
        }
        byte[] bytes;
        string expectedSha;
        using (FileStream source = new FileStream(
            sourceExecutable, FileMode.Open, FileAccess.Read, FileShare.Read,
            128 * 1024, FileOptions.SequentialScan))
        {
            // The whole file must fit in a byte array indexed by int, so sources longer than
            // int.MaxValue bytes are rejected.
            if (source.Length < 0L || source.Length > int.MaxValue)
            {
                throw new InvalidDataException(
                    "RECOVERY_COORDINATOR_SOURCE_SIZE_INVALID");
            }
            // Identity is captured before hashing and again after reading so a swap of the file
            // during the read is detected.
            string sourceIdentity =
                GenerationFileIdentity.Capture(sourceExecutable);
            expectedSha = GenerationHash.Stream(source);
            bytes = new byte[(int)source.Length];
            int offset = 0;
            // Read can return fewer bytes than requested, so the loop continues until the buffer
            // is full; zero bytes before that means the file got shorter.
            while (offset < bytes.Length)
            {
                int read = source.Read(bytes, offset, bytes.Length - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException(
                        "RECOVERY_COORDINATOR_SOURCE_TRUNCATED");
                }
                offset += read;
            }
            // After the buffer is full, three conditions are required: no further byte (the file
            // did not grow), the same identity as before, and a buffer hash equal to the stream
            // hash.
            if (source.ReadByte() != -1 ||
                !String.Equals(sourceIdentity,
                    GenerationFileIdentity.Capture(sourceExecutable),
                    StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(expectedSha, GenerationHash.Bytes(bytes),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "RECOVERY_COORDINATOR_SOURCE_CHANGED");
            }
        }
        // Combined with Path.Combine, so separators are platform ones; the journal gets the
        // forward-slash form.
        string relative = Path.Combine("install", "coordinator",
            expectedSha + ".exe");
        GenerationPath.RequireOwnedPlainDirectory(
            root, "install/coordinator", true);
        string path = Path.Combine(root, relative);
        // An existing file with the same name is adopted only if its hash matches; otherwise the
        // attempt fails with a conflict rather than overwriting.
        bool alreadyExists = GenerationPath.RequirePlainFileOrAbsent(path);
        if (!alreadyExists)
        {
            AppendAt(transactionAttempt, "RECOVERY_COORDINATOR_CREATE_INTENT", Objects(
                "coordinatorRelativePath", relative.Replace('\\', '/'),
                "coordinatorSha256", expectedSha));
            Fault("after-coordinator-intent-before-publish");
            GenerationDurableFile.PublishNewBytes(
                Path.Combine(transactionAttempt, "private-staging"),
                path,
                bytes);
            Fault("after-coordinator-rename-before-ready");
        }
        else if (!String.Equals(
            GenerationHash.File(path), expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("RECOVERY_COORDINATOR_CONFLICT");
        }
        // READY is appended in both the published and the adopted cases, with adoption telling
        // them apart.
        AppendAt(transactionAttempt, "RECOVERY_COORDINATOR_READY", Objects(
            "adoption", alreadyExists ? "verified_existing" : "published_new",
            "coordinatorIdentity", GenerationFileIdentity.CaptureImmutableFile(path),
            "coordinatorRelativePath", relative.Replace('\\', '/'),
            "coordinatorSha256", expectedSha));
    }

    /// <summary>
    /// Runs the same checks and journaling as the internal variant and then disposes the returned
    /// lease at once.
    /// </summary>
    public void RecordPackageArchive(GenerationPackagePlan package, string archivePath)
    {
        string archiveIdentity;
        using (OpenAndRecordPackageArchive(
            package, archivePath, null, out archiveIdentity))
        {
        }
    }

    /// <summary>
    /// Returns the archive still open under an immutable read lease; the caller owns the stream and
    /// must dispose it. If any check or append fails, the stream is disposed here before the
    /// exception propagates.
    /// </summary>
    internal FileStream OpenAndRecordPackageArchive(
        GenerationPackagePlan package,
        string archivePath,
        string extractionSha256,
        out string archiveIdentity)
    {
        GenerationPackagePlan declared = FindPackage(package);
        string fullArchive = Path.GetFullPath(archivePath);
        // The archive must resolve inside this attempt's downloads directory and exist.
        if (!GenerationPath.IsInside(fullArchive, DownloadDirectory) ||
            !File.Exists(fullArchive))
        {
            throw new InvalidDataException("PACKAGE_ARCHIVE_PATH_INVALID:" + declared.Id);
        }
        // When extraction passes its own expected hash, it must equal the plan's hash before the
        // file is even opened.
        if (extractionSha256 != null &&
            !String.Equals(extractionSha256, declared.ArchiveSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "PACKAGE_ARCHIVE_SHA_MISMATCH:" + declared.Id);
        }
        FileStream archive = GenerationFileIdentity.OpenImmutableReadLease(
            fullArchive, out archiveIdentity, "candidate-materialization");
        try
        {
            // Hashing reports progress to the interruption observer under the phase name
            // "zip-archive-hash".
            string actualSha = GenerationHash.Stream(
                archive, interruptionObserver, "zip-archive-hash");
            if (!String.Equals(actualSha, declared.ArchiveSha256,
                StringComparison.OrdinalIgnoreCase))
            {
                // The message depends on the caller: the plain recording path reports the
                // package-specific mismatch, the extraction path reports the zip code.
                throw new InvalidDataException(extractionSha256 == null
                    ? "PACKAGE_ARCHIVE_SHA_MISMATCH:" + declared.Id
                    : "ZIP_ARCHIVE_SHA256_MISMATCH");
            }
            // Identity is captured again after hashing; a change means the leased file is not the
            // one first opened.
            if (!String.Equals(
                GenerationFileIdentity.CaptureImmutableFile(
                    fullArchive, "candidate-materialization"),
                archiveIdentity, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("ZIP_ARCHIVE_IDENTITY_CHANGED");
            }
            // The duplicate check runs after hashing and identity checks, and the id is added
            // before the append, so a failed append still leaves it marked, though
            // journalAppendUncertain then blocks further appends.
            if (!archiveReady.Add(declared.Id))
            {
                throw new InvalidOperationException(
                    "PACKAGE_ARCHIVE_ALREADY_RECORDED:" + declared.Id);
            }
            long bytes = archive.Length;
            string relative = RelativeToRoot(fullArchive);
            Append("PACKAGE_ARCHIVE_READY", Objects(
                "archiveBytes", bytes.ToString(CultureInfo.InvariantCulture),
                "archiveRelativePath", relative,
                "archiveSha256", actualSha,
                "packageId", declared.Id,
                "packageKind", declared.Kind));
            // Retention receives previousSha, which at this point is the hash of the
            // PACKAGE_ARCHIVE_READY record just appended.
            try
            {
                // Retention indexing happens after the READY fact; a failure
                // here is only logged.
                GenerationMaterialRetention.RecordArchive(
                    root, AttemptId, lease, relative, archiveIdentity,
                    bytes, actualSha, previousSha);
            }
            catch (Exception ex)
            {
                log("TRANSACTION_MATERIAL_OWNERSHIP_UNAVAILABLE:" + ex.GetType().Name);
            }
            return archive;
        }
        catch
        {
            archive.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the partial extraction helper for one plan package, resolved through FindPackage,
    /// sharing this attempt's id, lease and log.
    /// </summary>
    internal GenerationMaterialRetention.PartialExtraction CreatePartialExtraction(
        GenerationPackagePlan package)
    {
        return new GenerationMaterialRetention.PartialExtraction(
            root, AttemptId, lease, FindPackage(package), log);
    }

    /// <summary>
    /// Returns an open reuse source for a runtime or images package when the old generation has a
    /// verified package matching id, kind, version, archive hash and relative unpack path, and
    /// whose source root is the expected old runtime or images directory. Null means the caller
    /// should extract from the archive.
    /// </summary>
    internal GenerationTree.ReusablePackage TryPrepareComponentReuse(
        GenerationPackagePlan package)
    {
        GenerationPackagePlan declared = FindPackage(package);
        if (initialAuthority.ReuseTree == null ||
            (declared.Kind != RuntimeGenerationScope && declared.Kind != "images"))
        {
            return null;
        }
        string relative = GenerationPath.Relative(declared.UnpackTo);
        foreach (GenerationPackagePlan old in initialAuthority.VerifiedPackages)
        {
            if (String.Equals(old.Id, declared.Id, StringComparison.Ordinal) &&
                String.Equals(old.Kind, declared.Kind, StringComparison.Ordinal) &&
                String.Equals(old.Version, declared.Version, StringComparison.Ordinal) &&
                String.Equals(old.ArchiveSha256, declared.ArchiveSha256,
                    StringComparison.OrdinalIgnoreCase) &&
                String.Equals(GenerationPath.Relative(old.UnpackTo), relative,
                    StringComparison.Ordinal))
            {
                try
                {
                    string expectedOldRoot = declared.Kind == RuntimeGenerationScope
                        ? initialAuthority.RuntimeDirectory
                        : initialAuthority.ImagesDirectory;
                    // I/O, data and access errors while opening the old package are treated as
                    // "cannot reuse" and return null rather than failing the attempt.
                    GenerationTree.ReusablePackage source =
                        initialAuthority.ReuseTree.OpenPackage(root, relative);
                    // A source outside the expected old package root falls back
                    // to the archive.
                    if (String.Equals(
                        source.RootPath, expectedOldRoot, StringComparison.Ordinal))
                    {
                        return source;
                    }
                    source.Dispose();
                    return null;
                }
                catch (IOException) { return null; }
                catch (InvalidDataException) { return null; }
                catch (UnauthorizedAccessException) { return null; }
            }
        }
        return null;
    }

    /// <summary>
    /// Reference mode must be chosen in thin-shell mode and before any archive is recorded, so
    /// every package is recorded under the same mode.
    /// </summary>
    internal void EnableSharedComponentReferences()
    {
        if (!thinShellMode || archiveReady.Count != 0)
        {
            throw new InvalidOperationException(
                "GENERATION_COMPONENT_REFERENCE_MODE_INVALID");
        }
        SharedComponentReferencesEnabled = true;
    }

    /// <summary>
    /// Records a package as a reference to a tree owned by another generation instead of copying
    /// it. It returns false to ask for archive materialization, and throws when the call is out of
    /// order or the source does not match the resolved owner root.
    /// </summary>
    internal bool TryRecordComponentReference(
        GenerationPackagePlan package,
        GenerationTree.ReusablePackage source)
    {
        GenerationPackagePlan declared = FindPackage(package);
        if (!SharedComponentReferencesEnabled || source == null ||
            initialAuthority.ReuseTree == null ||
            (declared.Kind != RuntimeGenerationScope && declared.Kind != "images"))
        {
            return false;
        }
        // The archive receipt must already exist and the tree must not; a referenced package still
        // goes through archive recording first.
        if (!archiveReady.Contains(declared.Id) || treeReady.Contains(declared.Id))
        {
            throw new InvalidOperationException(
                "GENERATION_COMPONENT_REFERENCE_OUT_OF_ORDER");
        }
        GenerationComponentReference reference;
        if (!initialAuthority.ComponentReferences.TryGetValue(
            declared.Id, out reference))
        {
            // Without any claimed references the old generation itself is the
            // owner; otherwise fall back to archive materialization.
            if (initialAuthority.ComponentReferences.Count != 0)
            {
                return false;
            }
            // With no claimed references at all, a reference naming the old generation and its
            // manifest hash is synthesized for this package.
            reference = new GenerationComponentReference();
            reference.PackageId = declared.Id;
            reference.OwnerGenerationId = initialAuthority.GenerationId;
            reference.OwnerManifestSha256 = initialAuthority.ManifestSha256;
        }
        Dictionary<string, object> liveRow;
        string expectedSourceRoot;
        try
        {
            // Resolve returns the owner's package root and the live row; only a missing owner
            // commit is turned into a fallback, other data errors propagate.
            expectedSourceRoot = GenerationComponentReferences.Resolve(
            root, declared, reference, out liveRow);
        }
        catch (InvalidDataException ex)
        {
            if (String.Equals(ex.Message, "GENERATION_COMPONENT_OWNER_COMMIT_MISSING",
                StringComparison.Ordinal))
            {
                return false;
            }
            throw;
        }
        // The reuse source opened earlier must sit exactly at the resolved owner root; a mismatch
        // is an error, not a fallback.
        if (!String.Equals(source.RootPath, expectedSourceRoot, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "GENERATION_COMPONENT_REFERENCE_SOURCE_MISMATCH");
        }
        // The identity is projected from the old generation's reuse tree, not scanned from the
        // candidate, because the referenced files are not in the candidate.
        Dictionary<string, object> identity =
            GenerationTree.ProjectPackageIdentity(
                initialAuthority.ReuseTree,
                initialAuthority.GenerationDirectory,
                declared.UnpackTo);
        string identitySha = GenerationHash.Text(GenerationJson.Canonical(identity));
        Dictionary<string, object> readyObjects = Objects(
            "packageId", declared.Id,
            "packageKind", declared.Kind,
            "packageRootIdentity", GenerationFileIdentity.Capture(expectedSourceRoot),
            "packageTreeSha256", identitySha,
            "unpackTo", GenerationPath.Relative(declared.UnpackTo).Replace('\\', '/'));
        // The READY record for a reference carries the reference row plus the projected
        // directories and files, instead of the packageFileIdentities used for scanned trees.
        readyObjects["componentReference"] = reference.ManifestRow();
        readyObjects["directories"] = identity["directories"];
        readyObjects["files"] = identity["files"];
        Append("PACKAGE_TREE_READY", readyObjects);
        // Memory is updated only after the append succeeds. Dictionary.Add throws on a repeated
        // id, and the treeReady check above already rejects a second call for the same package.
        packageTreeIdentitySha.Add(declared.Id, identitySha);
        componentReferences.Add(declared.Id, reference);
        treeReady.Add(declared.Id);
        return true;
    }

    /// <summary>
    /// Registers the source copied into the candidate for this package; a second registration for
    /// the same id throws from Dictionary.Add. RecordPackageTreeCore consumes and removes it.
    /// </summary>
    internal void RecordComponentReuse(
        GenerationPackagePlan package, GenerationTree.ReusablePackage source)
    {
        reusedPackages.Add(FindPackage(package).Id, source);
    }

    /// <summary>
    /// Sets ReuseTree to null after disposing so a second call, from Dispose after Publish, does
    /// nothing. Later reuse or reference calls then return null or false.
    /// </summary>
    private void CloseReuseTree()
    {
        if (initialAuthority.ReuseTree == null)
        {
            return;
        }
        initialAuthority.ReuseTree.Dispose();
        initialAuthority.ReuseTree = null;
    }

    /// <summary>
    /// When no performance observer is active, the core runs directly; otherwise the core is timed
    /// as one "package-tree" measurement even if it throws.
    /// </summary>
    public void RecordPackageTree(
        GenerationPackagePlan package, string packageRoot)
    {
        InstallerPerformanceObserver performance =
            InstallerPerformanceDiagnostics.Snapshot();
        if (performance == null) { RecordPackageTreeCore(package, packageRoot); return; }
        long node = InstallerPerformanceDiagnostics.Start(performance);
        try { RecordPackageTreeCore(package, packageRoot); }
        finally { InstallerPerformanceDiagnostics.Record(performance, "package-tree",
            "measurement-window", node, 1L); }
    }

    /// <summary>
    /// Records the scanned tree of a package extracted into the building candidate. The path,
    /// archive receipt and duplicate checks run before any scan.
    /// </summary>
    private void RecordPackageTreeCore(
        GenerationPackagePlan package, string packageRoot)
    {
        GenerationPackagePlan declared = FindPackage(package);
        string expectedRoot =
            GenerationPath.UnderRoot(buildingCandidate, declared.UnpackTo);
        // The caller's path must resolve to exactly the plan's unpack location under the building
        // candidate, compared case-insensitively, and must exist.
        if (!String.Equals(Path.GetFullPath(packageRoot), expectedRoot,
            StringComparison.OrdinalIgnoreCase) || !Directory.Exists(expectedRoot))
        {
            throw new InvalidDataException("PACKAGE_TREE_PATH_INVALID:" + declared.Id);
        }
        if (!archiveReady.Contains(declared.Id))
        {
            throw new InvalidOperationException(
                "PACKAGE_TREE_BEFORE_ARCHIVE_RECEIPT:" + declared.Id);
        }
        // The id is marked before scanning, so a scan or reuse verification failure still leaves
        // it marked and a retry of this package fails as already recorded.
        if (!treeReady.Add(declared.Id))
        {
            throw new InvalidOperationException(
                "PACKAGE_TREE_ALREADY_RECORDED:" + declared.Id);
        }
        List<string> directories = GenerationTree.ScanDirectories(
            expectedRoot, interruptionObserver, "package-tree-scan");
        List<Dictionary<string, object>> files = GenerationTree.ScanFiles(
            expectedRoot, interruptionObserver, "package-tree-scan");
        GenerationTree.ReusablePackage reusable;
        // Verification uses the freshly scanned lists, so a reuse source that differs from what
        // was copied fails here before any hash is recorded.
        if (reusedPackages.TryGetValue(declared.Id, out reusable))
        {
            // A reused source is verified against the complete copied
            // candidate topology before it can influence the manifest.
            reusable.RequireCopiedTree(directories, files);
            reusedPackages.Remove(declared.Id);
        }
        // The tree hash covers a canonical object with exactly the keys directories and files;
        // ReadPackageIdentity rebuilds the same shape, which is what lets
        // VerifyRecordedPackageAuthority compare hashes later.
        string treeSha = GenerationHash.Text(GenerationJson.Canonical(
            new Dictionary<string, object>()
            {
                { "directories", directories },
                { "files", files }
            }));
        packageTreeIdentitySha[declared.Id] = treeSha;
        Dictionary<string, object> readyObjects = Objects(
            "packageId", declared.Id,
            "packageKind", declared.Kind,
            "packageRootIdentity", GenerationFileIdentity.Capture(expectedRoot),
            "packageTreeSha256", treeSha,
            "unpackTo", GenerationPath.Relative(declared.UnpackTo).Replace('\\', '/'));
        // Scanned trees carry the full per-file list in the journal record under
        // packageFileIdentities.
        readyObjects["packageFileIdentities"] = files;
        Append("PACKAGE_TREE_READY", readyObjects);
    }

    /// <summary>
    /// Publishes the candidate as a new active generation. Order: launcher file, rename b to s,
    /// leased seal, rename into versions or adopt an existing one, rollback slot,
    /// pointer-independent verification, old-authority revalidation, PUBLISH_INTENT, launcher
    /// switch, pointer CAS, post-switch verification, install receipt, and COMMITTED or
    /// SYSTEM_INTEGRATION_INTENT. Each filesystem change is preceded by an intent record.
    /// </summary>
    public GenerationPublication Publish()
    {
        if (terminal)
        {
            throw new InvalidOperationException("TRANSACTION_ALREADY_TERMINAL");
        }
        // Both sets hold only ids resolved through FindPackage, so matching counts mean every
        // planned package has both receipts.
        if (archiveReady.Count != packages.Count || treeReady.Count != packages.Count)
        {
            throw new InvalidOperationException("PACKAGE_RECEIPTS_INCOMPLETE");
        }
        // Timestamp for LogPublishStage; each stage call returns a new start so stages are timed
        // one after another.
        long publishWatch = Stopwatch.GetTimestamp();
        // Close the reuse leases before the candidate is named and sealed.
        CloseReuseTree();
        ObserveInterruption("publish-precommit");
        if (thinShellMode)
        {
            // In thin-shell mode the generation launcher is created inside the building candidate
            // before the package check and naming, so it becomes part of the sealed tree.
            generationLauncher = GenerationLauncherCandidate.PublishCreateNew(
                buildingCandidate,
                Path.Combine(attemptDir, "private-staging"),
                "99SimulatorGenerationLauncher.exe",
                generationLauncherBytes);
        }
        // Every recorded package identity is recomputed from the building candidate; any change
        // since its PACKAGE_TREE_READY record fails here.
        VerifyRecordedPackageAuthority(buildingCandidate, "publish-precommit");

        string buildingIdentity =
            GenerationFileIdentity.Capture(buildingCandidate);
        namedCandidate = Path.Combine(attemptDir, "candidate.tmp", "s");
        Dictionary<string, object> namingObjects = Objects(
            "candidateDirectoryIdentity", buildingIdentity,
            "candidateNamedPath", RelativeToRoot(namedCandidate));
        if (thinShellMode)
        {
            namingObjects["generationLauncherIdentity"] = generationLauncher.Identity;
            namingObjects["generationLauncherRelativePath"] = generationLauncher.RelativePath;
            namingObjects["generationLauncherSha256"] = generationLauncher.Sha256;
        }
        // The intent records the building identity and target path before the rename, so an
        // interrupted rename can be matched to this directory.
        Append("CANDIDATE_NAME_INTENT", namingObjects);
        string namingRoot = GenerationPath.RequireOwnedPlainDirectory(
            root, "install/transactions/" + AttemptId + "/candidate.tmp", false);
        GenerationPath.RequireOwnedPlainDirectory(
            root, "install/transactions/" + AttemptId +
                "/candidate.tmp/b", false);
        // The short "s" name must be free inside candidate.tmp before the move.
        GenerationPath.RequireAbsentPath(namingRoot, "s");
        Directory.Move(buildingCandidate, namedCandidate);
        string namedIdentity =
            GenerationFileIdentity.Capture(namedCandidate);
        if (!String.Equals(buildingIdentity, namedIdentity,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("CANDIDATE_NAME_IDENTITY_MISMATCH");
        }
        Dictionary<string, object> namedObjects = Objects(
            "candidateDirectoryIdentity", namedIdentity,
            "candidateNamedPath", RelativeToRoot(namedCandidate));
        if (thinShellMode)
        {
            // The launcher is verified at its new location after the rename and must keep the same
            // identity; the verified artifact replaces the old one for later steps.
            GenerationLauncherArtifact namedLauncher =
                GenerationLauncherCandidate.Verify(namedCandidate,
                    generationLauncher.RelativePath, generationLauncher.Sha256);
            if (!String.Equals(namedLauncher.Identity, generationLauncher.Identity,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "GENERATION_LAUNCHER_RENAME_IDENTITY_MISMATCH");
            }
            generationLauncher = namedLauncher;
            namedObjects["generationLauncherIdentity"] = generationLauncher.Identity;
            namedObjects["generationLauncherRelativePath"] = generationLauncher.RelativePath;
            namedObjects["generationLauncherSha256"] = generationLauncher.Sha256;
        }
        Append("CANDIDATE_NAMED", namedObjects);
        Fault("after-short-candidate-before-seal");
        GenerationPublication published;
        // The snapshot holds leases on the named candidate while it is checked against recorded
        // package identities and sealed; in thin-shell mode it also covers the launcher and
        // referenced components.
        using (GenerationTree.Snapshot candidateSnapshot = thinShellMode
            ? GenerationTree.CaptureLeasedForSealWithLauncher(
                namedCandidate, packages, generationLauncher,
                interruptionObserver, "publish-precommit", componentReferences)
            : GenerationTree.CaptureLeasedForSeal(
                namedCandidate, packages, interruptionObserver, "publish-precommit"))
        {
            VerifyRecordedPackageAuthority(
                namedCandidate, "publish-precommit", candidateSnapshot);
            published = thinShellMode
                ? GenerationTree.SealWithLauncher(
                    namedCandidate, packages, candidateSnapshot,
                    generationLauncher, componentReferences)
                : GenerationTree.Seal(namedCandidate, packages, candidateSnapshot);
            // Release the snapshot leases only after sealing has succeeded.
            GenerationTree.RequireSnapshotCurrent(
                candidateSnapshot, interruptionObserver, "publish-precommit");
        }
        // Sealing yields the generation id and manifest hash, which from here on define the
        // pointer, the version path and every later verification.
        publishWatch = LogPublishStage("candidate-seal", publishWatch);
        string generationId = published.GenerationId;
        // Filling common here means every later record carries the manifest hash.
        common["manifestSha256"] = published.ManifestSha256;
        // Each pointer path resolves the single plan package of that kind; a referenced package
        // points into its owner generation instead of the new one.
        string mainRelative = PointerPackagePath("app", generationId);
        string runtimeRelative = PointerPackagePath(RuntimeGenerationScope, generationId);
        string imagesRelative = PointerPackagePath("images", generationId);
        Dictionary<string, object> pointer = new Dictionary<string, object>();
        pointer["generationId"] = generationId;
        pointer["generationManifestRelativePath"] =
            "versions/" + generationId + "/generation-manifest.json";
        pointer["generationManifestSha256"] = published.ManifestSha256;
        pointer["imagesRelativePath"] = imagesRelative;
        pointer["mainRelativePath"] = mainRelative;
        if (thinShellMode)
        {
            pointer["launcherRelativePath"] =
                "versions/" + generationId + "/" + generationLauncher.RelativePath;
            pointer["launcherSha256"] = generationLauncher.Sha256;
        }
        pointer["publishedAttemptId"] = AttemptId;
        pointer["recordKind"] = "active_generation";
        pointer["runtimeRelativePath"] = runtimeRelative;
        // Stored as an integer rather than a string, unlike the other pointer fields.
        pointer["schemaVersion"] = 1;
        // Canonical text is what is staged, swapped in and later required to be identical, and
        // newPointerSha256 is hashed from it.
        string newPointer = GenerationJson.Canonical(pointer);
        common["newPointerPayload"] = newPointer;
        common["newPointerSha256"] = GenerationHash.Text(newPointer);

        versionDirectory = Path.Combine(root, "versions", generationId);
        GenerationPath.RequireOwnedPlainDirectory(root, "versions", true);
        Append("VERSION_RENAME_INTENT", Objects(
            "candidateDirectoryIdentity", namedIdentity,
            "versionPath", RelativeToRoot(versionDirectory)));
        bool adoptedExistingVersion = false;
        // TryRequireOwnedPlainDirectory returns true when the version directory already exists;
        // the candidate is then not renamed and the existing tree is verified against the new
        // manifest hash.
        if (GenerationPath.TryRequireOwnedPlainDirectory(
            root, "versions/" + generationId))
        {
            adoptedExistingVersion = true;
            // An idempotent retry is safe only after proving that the existing
            // version is the same build.
            VerifyGenerationTree(
                versionDirectory, generationId, published.ManifestSha256, false);
            Dictionary<string, object> adopted = Objects(
                "adoption", "idempotent_existing",
                "versionDirectoryIdentity", GenerationFileIdentity.Capture(versionDirectory),
                "versionPath", RelativeToRoot(versionDirectory));
            // The snapshot rows also overwrite packageTreeIdentitySha with hashes of the existing
            // version's trees, so later digest checks compare against the adopted directory rather
            // than the candidate.
            adopted["selectedPackageAuthorities"] =
                CapturePackageAuthoritySnapshot(versionDirectory, "publish-precommit");
            Append("CANDIDATE_READY", adopted);
        }
        else
        {
            // The sealed candidate must still be in place and the version name free right before
            // the rename.
            GenerationPath.RequireOwnedPlainDirectory(
                root, "install/transactions/" + AttemptId + "/candidate.tmp/s", false);
            GenerationPath.RequireAbsentPath(
                GenerationPath.RequireOwnedPlainDirectory(root, "versions", false),
                generationId);
            Directory.Move(namedCandidate, versionDirectory);
            string versionIdentity =
                GenerationFileIdentity.Capture(versionDirectory);
            if (!String.Equals(namedIdentity, versionIdentity,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("VERSION_RENAME_IDENTITY_MISMATCH");
            }
            VerifyGenerationTree(
                versionDirectory, generationId, published.ManifestSha256, false);
            Dictionary<string, object> createdIdentity = Objects(
                "adoption", "same_volume_directory_rename",
                "versionDirectoryIdentity", versionIdentity,
                "versionPath", RelativeToRoot(versionDirectory));
            // Only a newly created version is registered with retirement; an adopted version
            // already existed before this attempt.
            GenerationRetirement.RecordCreated(
                root, AttemptId, generationId, published.ManifestSha256,
                createdIdentity);
            Append("CANDIDATE_READY", createdIdentity);
        }
        if (thinShellMode)
        {
            GenerationLauncherArtifact versionLauncher =
                GenerationLauncherCandidate.Verify(
                    versionDirectory, generationLauncher.RelativePath,
                    generationLauncher.Sha256);
            // For an adopted version the launcher file is a different file with the same hash, so
            // identity is compared only after a rename of this attempt's candidate.
            if (!adoptedExistingVersion && !String.Equals(versionLauncher.Identity,
                generationLauncher.Identity, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "GENERATION_LAUNCHER_VERSION_IDENTITY_MISMATCH");
            }
            generationLauncher = versionLauncher;
        }
        Fault("after-version-rename-before-pointer");
        publishWatch = LogPublishStage("version-admission", publishWatch);

        // A rollback slot is needed only when a previous generation was active.
        string oldPointer = GenerationJson.String(common, "oldPointerPayload", false);
        if (oldPointer.Length > 0)
        {
            GenerationRollbackSlotProof slot;
            try
            {
                slot = GenerationRollbackSlot.StageOrGet(
                    root, attemptDir, oldPointer);
            }
            catch (InvalidDataException ex)
            {
                // A tree mismatch in an existing slot is mapped to the blocked-rollback code;
                // other data errors propagate unchanged.
                if (String.Equals(
                    ex.Message, "TXN_ROLLBACK_SLOT_TREE_MISMATCH",
                    StringComparison.Ordinal))
                {
                    throw new InvalidDataException("TXN_ROLLBACK_FAILED_BLOCKED");
                }
                throw;
            }
            // An existing slot is reused as verified history; only a new slot goes through intent,
            // journal inspection and reconciliation.
            bool publishedSlot = !slot.Existing;
            if (publishedSlot)
            {
                Append("ROLLBACK_POINTER_CREATE_INTENT",
                    GenerationRollbackSlot.IntentObjects(slot, root));
                Fault("after-rollback-pointer-create-intent-before-publish");
                // The journal is read back after the intent so ReconcileCreateIntent works from
                // what was durably recorded; retryable read trouble is raised as IOException and
                // corruption as a history mismatch.
                GenerationAttemptInspection intentInspection =
                    GenerationJournal.Inspect(attemptDir);
                if (intentInspection.Retryable)
                {
                    throw new IOException("ROLLBACK_SLOT_JOURNAL_IO_TRANSIENT");
                }
                if (intentInspection.Corrupt)
                {
                    throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
                }
                // A crash after publish but before READY is resolved from the
                // journaled intent.
                slot = GenerationRollbackSlot.ReconcileCreateIntent(
                    root, intentInspection);
                Fault("after-rollback-pointer-rename-before-ready");
            }
            Append("ROLLBACK_POINTER_READY", GenerationRollbackSlot.ReadyObjects(
                slot, publishedSlot ? "published_new" : "verified_existing_history"));
            // The rollback namespace is validated again after the slot is ready, matching the
            // check made in BeginCore.
            GenerationRollbackSlot.ValidateNamespace(root);
        }
        publishWatch = LogPublishStage("rollback-slot", publishWatch);

        // The tree is first verified without retaining leases, then again with leases after a
        // fault point, and the leased snapshot is what the package digest is computed against.
        VerifyGenerationTree(
            versionDirectory, generationId, published.ManifestSha256, false);
        Fault("after-final-tree-verify-before-pointer");
        GenerationPublication verifiedForPointer = VerifyGenerationTree(
            versionDirectory, generationId, published.ManifestSha256, true);
        string preSwitchPackageDigest;
        GenerationTree.Snapshot preSwitchSnapshot = verifiedForPointer.TreeSnapshot;
        try
        {
            // The digest over all package identities, sorted by id, becomes the value later checks
            // must reproduce; the snapshot must still be current after computing it.
            preSwitchPackageDigest = VerifyRecordedPackageAuthority(
                versionDirectory, "publish-precommit",
                verifiedForPointer.TreeSnapshot);
            GenerationTree.RequireSnapshotCurrent(
                verifiedForPointer.TreeSnapshot, interruptionObserver,
                "publish-precommit");
        }
        finally
        {
            if (preSwitchSnapshot != null) preSwitchSnapshot.Dispose();
        }
        publishWatch = LogPublishStage(
            "pre-pointer-tree-and-snapshot", publishWatch);
        string expectedVersion =
            GenerationFileIdentity.Capture(versionDirectory);
        // The new pointer is staged as a file in private-staging, and its identity, payload and
        // hash go into PUBLISH_INTENT before any swap.
        GenerationStagedText intendedPointer =
            GenerationDurableFile.StageNewText(
                Path.Combine(attemptDir, "private-staging",
                    "active-generation.intended-new.json"),
                newPointer);
        Fault("after-rollback-pointer-ready-before-publish-authority-recheck");
        // This recheck passes no snapshot, so identities are read again from disk, and the result
        // must equal the digest taken under leases.
        if (!String.Equals(
            VerifyRecordedPackageAuthority(
                versionDirectory, "publish-precommit"),
            preSwitchPackageDigest, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("PACKAGE_AUTHORITY_DIGEST_CHANGED");
        }
        publishWatch = LogPublishStage(
            "pre-pointer-package-recheck", publishWatch);
        KeepDataInstallation.AttachForPendingAttempt(root, attemptDir);
        // Rechecks the previous pointer, launcher and install receipt right before anything is
        // replaced; the returned decision supplies the expected identities for the launcher plan,
        // the pointer CAS and the receipt publish.
        GenerationAuthorityDecision oldAuthorityBeforePublish =
            RequireExactOldAuthorityBeforePublish();
        if (thinShellMode)
        {
            string launcherTarget =
                "versions/" + generationId + "/" +
                generationLauncher.RelativePath;
            // The launcher switch targets the launcher inside the new version directory, with its
            // hash, and is prepared from the revalidated old authority.
            launcherPointerPlan = GenerationLauncherPointerSwitch.Prepare(
                root,
                Path.Combine(attemptDir, "private-staging"),
                lease,
                launcherTarget,
                generationLauncher.Sha256,
                oldAuthorityBeforePublish);
        }
        publishWatch = LogPublishStage(
            "pre-pointer-rollback-authority-and-launch-plan", publishWatch);
        ObserveInterruption("publish-commit-drain");
        Dictionary<string, object> publishObjects = Objects(
            "expectedVersionIdentity", expectedVersion,
            "packageAuthoritySha256", preSwitchPackageDigest,
            "intendedPointerIdentity", intendedPointer.Identity,
            "intendedPointerPayload", intendedPointer.Payload,
            "intendedPointerSha256", intendedPointer.Sha256,
            "intendedPointerStagedRelativePath", RelativeToRoot(intendedPointer.Path),
            "oldPointerIdentity", oldAuthorityBeforePublish.PointerIdentity ?? "",
            "oldInstallReceiptIdentity",
                oldAuthorityBeforePublish.InstallReceiptIdentity ?? "",
            "oldInstallReceiptPayload",
                oldAuthorityBeforePublish.InstallReceiptPayload ?? "",
            "oldInstallReceiptSha256",
                oldAuthorityBeforePublish.InstallReceiptSha256 ?? "");
        if (thinShellMode)
        {
            publishObjects["generationLauncherIdentity"] = generationLauncher.Identity;
            publishObjects["generationLauncherRelativePath"] = generationLauncher.RelativePath;
            publishObjects["generationLauncherSha256"] = generationLauncher.Sha256;
            Dictionary<string, object> launcherIntent =
                launcherPointerPlan.IntentObjects();
            // Launcher intent fields are merged into the same record; a key already present is
            // rejected instead of overwritten.
            foreach (KeyValuePair<string, object> pair in launcherIntent)
            {
                if (publishObjects.ContainsKey(pair.Key))
                {
                    throw new InvalidDataException(
                        "PUBLISH_INTENT_OBJECT_COLLISION:" + pair.Key);
                }
                publishObjects[pair.Key] = pair.Value;
            }
        }
        // This record precedes every change to the launcher pointers and the active-generation
        // pointer.
        Append("PUBLISH_INTENT", publishObjects);
        Fault("after-publish-intent-before-pointer-replace");

        if (thinShellMode)
        {
            // The launcher pointers are switched and checked before the generation pointer, with
            // their fault points routed through Fault.
            GenerationLauncherPointerSwitch.Apply(
                launcherPointerPlan,
                delegate(string fault) { Fault(fault); });
            GenerationLauncherPointerSwitch.RequireApplied(
                launcherPointerPlan);
            Fault("after-launcher-switch-before-generation-pointer");
        }

        string pointerPath = Path.Combine(
            root, "install", "active-generation.json");
        string expectedOldPointer = GenerationJson.String(
            common, "oldPointerPayload", false);
        string pointerBefore = Path.Combine(
            attemptDir, "active-generation.before.json");
        // Compare-and-swap against the revalidated old state. The expected payload is the old
        // pointer text and the expected identity comes from oldAuthorityBeforePublish. When no generation was
        // active, both are "".
        GenerationDurableFile.ReplaceStagedTextCas(
            pointerPath, intendedPointer, expectedOldPointer,
            oldAuthorityBeforePublish.PointerIdentity ?? "", pointerBefore);
        // Two fault points sit back to back here, so callers can stop right after the swap under
        // either name.
        Fault("after-pointer-replace");
        Fault("after-pointer-replace-before-post-verify");
        publishWatch = LogPublishStage("pointer-cas", publishWatch);

        ObserveInterruption("publish-commit-drain");
        // After the swap the tree is verified again with leases under the commit-drain phase, and
        // its digest must still equal the pre-switch digest.
        GenerationPublication postSwitch = VerifyGenerationTree(
            versionDirectory, generationId, published.ManifestSha256, true,
            "publish-commit-drain");
        GenerationTree.Snapshot postSwitchSnapshot = postSwitch.TreeSnapshot;
        try
        {
            if (!String.Equals(
                VerifyRecordedPackageAuthority(
                    versionDirectory, "publish-commit-drain",
                    postSwitch.TreeSnapshot),
                preSwitchPackageDigest,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("PACKAGE_AUTHORITY_DIGEST_CHANGED");
            }
            GenerationTree.RequireSnapshotCurrent(
                postSwitch.TreeSnapshot, interruptionObserver,
                "publish-commit-drain");
        }
        finally
        {
            if (postSwitchSnapshot != null) postSwitchSnapshot.Dispose();
        }
        publishWatch = LogPublishStage("post-pointer-tree-and-snapshot", publishWatch);
        // The file now at the pointer path must be the staged file itself, checked by identity,
        // not only a file with equal content.
        string publishedIdentity =
            GenerationFileIdentity.CaptureImmutableFile(pointerPath);
        if (!String.Equals(publishedIdentity, intendedPointer.Identity,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("PUBLISHED_POINTER_IDENTITY_MISMATCH");
        }
        Dictionary<string, object> publishedEvidence = Objects(
            "activePointerIdentity", publishedIdentity,
            "activePointerSha256", GenerationHash.File(pointerPath));
        if (thinShellMode)
        {
            AddLauncherPointerEvidence(
                publishedEvidence, launcherPointerPlan, "published");
        }
        Append("PUBLISHED", publishedEvidence);

        // The receipt is staged, its intent recorded with the expected old receipt, then published
        // against that old payload and identity and read back by identity before
        // INSTALL_RECEIPT_READY.
        GenerationStagedText installReceipt =
            GenerationInstallReceipt.Stage(attemptDir, common, pointer);
        Fault("after-install-receipt-stage-before-intent");
        Append("INSTALL_RECEIPT_INTENT", Objects(
            "activePointerIdentity", publishedIdentity,
            "activePointerSha256", GenerationHash.File(pointerPath),
            "expectedOldInstallReceiptIdentity",
                oldAuthorityBeforePublish.InstallReceiptIdentity ?? "",
            "expectedOldInstallReceiptPayload",
                oldAuthorityBeforePublish.InstallReceiptPayload ?? "",
            "expectedOldInstallReceiptSha256",
                oldAuthorityBeforePublish.InstallReceiptSha256 ?? "",
            "generationId", generationId,
            "intendedInstallReceiptIdentity", installReceipt.Identity,
            "intendedInstallReceiptPayload", installReceipt.Payload,
            "intendedInstallReceiptSha256", installReceipt.Sha256,
            "intendedInstallReceiptStagedRelativePath",
                RelativeToRoot(installReceipt.Path)));
        string installReceiptSha =
            GenerationInstallReceipt.PublishStaged(
                root, attemptDir, common, pointer, installReceipt,
                oldAuthorityBeforePublish.InstallReceiptPayload ?? "",
                oldAuthorityBeforePublish.InstallReceiptIdentity ?? "");
        Fault("after-install-receipt-replace-before-ready");
        string installReceiptIdentity =
            GenerationFileIdentity.CaptureImmutableFile(
                Path.Combine(root, "install", "receipt.json"));
        if (!String.Equals(
            installReceiptIdentity, installReceipt.Identity,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "PUBLISHED_INSTALL_RECEIPT_IDENTITY_MISMATCH");
        }
        Append("INSTALL_RECEIPT_READY", Objects(
            "installReceiptIdentity", installReceiptIdentity,
            "installReceiptSha256", installReceiptSha));
        Fault("after-install-receipt-ready-before-final-tree-verify");
        ObserveInterruption("publish-commit-drain");
        // The journal must be readable, intact and not yet terminal before the commit boundary is
        // checked.
        GenerationAttemptInspection bootstrapLeaseJournal =
            GenerationJournal.Inspect(attemptDir);
        if (bootstrapLeaseJournal.Retryable)
        {
            throw new IOException(
                "THIN_SHELL_BOOTSTRAP_JOURNAL_IO_TRANSIENT");
        }
        if (bootstrapLeaseJournal.Corrupt || bootstrapLeaseJournal.Terminal)
        {
            throw new InvalidDataException(
                "THIN_SHELL_BOOTSTRAP_ATTEMPT_INVALID");
        }
        // Open can return null; then there is no bootstrap lease to recheck, which the null test
        // below allows for.
        using (GenerationThinShellBootstrapLease commitBootstrapLease =
            GenerationThinShellBootstrapAuthority.Open(
                root, bootstrapLeaseJournal, thinShellMode))
        {
            // The commit boundary proof is required before either outcome below, and COMMITTED
            // carries objects derived from it.
            GenerationCommitBoundaryProof boundaryProof =
                GenerationRecovery.VerifyCommitBoundaryAuthorityAndRollbackSet(
                    root, attemptDir, lease);
            if (commitBootstrapLease != null)
            {
                commitBootstrapLease.RequireCurrent();
            }
            // With no integration plan the attempt commits here and becomes terminal. With a plan
            // it stops at SYSTEM_INTEGRATION_INTENT, leaving terminal false, and
            // CompleteSystemIntegration must finish it.
            if (systemIntegrationPlan == null)
            {
                Append("COMMITTED",
                    GenerationSystemIntegrationProtocol.CommitObjects(boundaryProof));
                terminal = true;
                log("事务式 generation 已发布：" + generationId);
            }
            else
            {
                systemIntegrationPlan.RequireCurrentUserContext();
                Append("SYSTEM_INTEGRATION_INTENT", Objects(
                    "actualUserSid", GenerationSystemIntegrationUserContext.CurrentUserSid(),
                    "planSha256", systemIntegrationPlan.Sha256,
                    "registryScope", systemIntegrationPlan.RegistryScope,
                    "registryView", systemIntegrationPlan.RegistryView,
                    "targetUserSid", systemIntegrationPlan.TargetUserSid));
                Fault("after-system-integration-intent");
                log("generation 内容已发布，等待系统集成事务完成：" +
                    generationId);
            }
        }
        LogPublishStage("receipt-and-final-authority", publishWatch);
        // The returned pointer hash is computed from the same canonical text that was stored in
        // common and swapped in.
        return new GenerationPublication()
        {
            AttemptId = AttemptId,
            GenerationId = generationId,
            GenerationDirectory = versionDirectory,
            ManifestPath = Path.Combine(versionDirectory, "generation-manifest.json"),
            ManifestSha256 = published.ManifestSha256,
            PointerPath = pointerPath,
            PointerJson = newPointer,
            PointerSha256 = GenerationHash.Text(newPointer)
        };
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. Example: 25,000 ticks at a frequency of 10,000,000
    /// gives 2.500 ms, logged with three decimals.
    /// </summary>
    private long LogPublishStage(string stage, long started)
    {
        double elapsed = (Stopwatch.GetTimestamp() - started) * 1000.0 /
            Stopwatch.Frequency;
        try
        {
            log("INSTALL_PUBLISH_STAGE stage=" + stage + " elapsedMs=" +
                elapsed.ToString("F3", CultureInfo.InvariantCulture));
        }
        catch
        {
            // Stage timing is supplemental; a logging failure must not fail
            // the publish.
        }
        // The returned timestamp is taken after logging, so logging time is not charged to the
        // next stage.
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Runs the planned system integration steps after Publish stopped at the intent, resuming
    /// after the steps already journaled. It then reconciles registration when enabled and appends
    /// COMMITTED.
    /// </summary>
    public void CompleteSystemIntegration(
        Action<string, GenerationSystemIntegrationPlan, string> handler)
    {
        if (terminal)
        {
            return;
        }
        if (systemIntegrationPlan == null)
        {
            throw new InvalidOperationException("SYSTEM_INTEGRATION_PLAN_NOT_BOUND");
        }
        if (handler == null)
        {
            throw new ArgumentNullException("handler");
        }
        // The current user context is required again before and after every handler call and
        // before each record.
        systemIntegrationPlan.RequireCurrentUserContext();
        GenerationAttemptInspection integrationJournal =
            GenerationJournal.Inspect(attemptDir);
        if (integrationJournal.Retryable)
        {
            throw new IOException("SYSTEM_INTEGRATION_JOURNAL_IO_TRANSIENT");
        }
        if (integrationJournal.Corrupt || integrationJournal.Terminal)
        {
            throw new InvalidDataException("SYSTEM_INTEGRATION_ATTEMPT_INVALID");
        }
        GenerationSystemIntegrationProgress progress =
            GenerationSystemIntegrationProtocol.Inspect(integrationJournal, false);
        // Only SYSTEM_INTEGRATION_INTENT or a step record may precede this, so it cannot run
        // before Publish reached the integration stage.
        if (!String.Equals(lastState, "SYSTEM_INTEGRATION_INTENT",
            StringComparison.Ordinal) &&
            !String.Equals(lastState, "SYSTEM_INTEGRATION_STEP_READY",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException("SYSTEM_INTEGRATION_INTENT_REQUIRED");
        }

        string[] steps = GenerationSystemIntegrationPlan.Steps;
        // Resumes from the completed count in the journal. Example: with five steps and
        // CompletedSteps 2, only the steps at index 2, 3 and 4 run.
        for (int index = progress.CompletedSteps; index < steps.Length; index++)
        {
            string step = steps[index];
            // The journal is inspected again before each step, and a bootstrap lease is opened
            // from that inspection, so each step starts from the current journal.
            integrationJournal = GenerationJournal.Inspect(attemptDir);
            if (integrationJournal.Retryable)
            {
                throw new IOException("SYSTEM_INTEGRATION_JOURNAL_IO_TRANSIENT");
            }
            if (integrationJournal.Corrupt || integrationJournal.Terminal)
            {
                throw new InvalidDataException("SYSTEM_INTEGRATION_ATTEMPT_INVALID");
            }
            using (GenerationThinShellBootstrapLease bootstrapLease =
                GenerationThinShellBootstrapAuthority.Open(
                    root, integrationJournal, thinShellMode))
            {
                string disposition;
                if (systemIntegrationPlan.IsPlanned(step))
                {
                    systemIntegrationPlan.RequireCurrentUserContext();
                    handler(root, systemIntegrationPlan, step);
                    disposition = "applied";
                }
                else
                {
                    // Unplanned steps are journalled as skipped, in plan order.
                    disposition = "skipped";
                }
                // A stop here leaves the step applied but not journaled; on resume
                // progress.CompletedSteps does not count it, so the handler can be called again
                // for the same step.
                Fault("after-system-integration-action:" + step);
                systemIntegrationPlan.RequireCurrentUserContext();
                if (bootstrapLease != null)
                {
                    bootstrapLease.RequireCurrent();
                }
                Append("SYSTEM_INTEGRATION_STEP_READY", Objects(
                    "actualUserSid",
                        GenerationSystemIntegrationUserContext.CurrentUserSid(),
                    "disposition", disposition,
                    "installRoot", root,
                    "registryScope", systemIntegrationPlan.RegistryScope,
                    "registryView", systemIntegrationPlan.RegistryView,
                    "step", step,
                    "targetUserSid", systemIntegrationPlan.TargetUserSid));
                log((disposition == "applied"
                    ? "SYSTEM_INTEGRATION_STEP_APPLIED:"
                    : "SYSTEM_INTEGRATION_STEP_SKIPPED:") + step);
            }
            Fault("after-system-integration-step-ready:" + step);
        }
        // Inspect with true is called once all steps are journaled; it does not read the returned
        // progress here.
        integrationJournal = GenerationJournal.Inspect(attemptDir);
        if (integrationJournal.Retryable)
        {
            throw new IOException("SYSTEM_INTEGRATION_JOURNAL_IO_TRANSIENT");
        }
        if (integrationJournal.Corrupt || integrationJournal.Terminal)
        {
            throw new InvalidDataException("SYSTEM_INTEGRATION_ATTEMPT_INVALID");
        }
        GenerationSystemIntegrationProtocol.Inspect(
            integrationJournal, true);
        systemIntegrationPlan.RequireCurrentUserContext();
        // When enabled, two fixed handler calls run after the journaled steps without their own
        // records, before the commit.
        if (systemIntegrationPlan.Enabled)
        {
            handler(root, systemIntegrationPlan, "register-uninstall");
            handler(root, systemIntegrationPlan, "register-apk");
            systemIntegrationPlan.RequireCurrentUserContext();
            log("SYSTEM_INTEGRATION_CURRENT_USER_RECONCILED:" + AttemptId);
        }
        using (GenerationThinShellBootstrapLease commitBootstrapLease =
            GenerationThinShellBootstrapAuthority.Open(
                root, integrationJournal, thinShellMode))
        {
            GenerationCommitBoundaryProof boundaryProof =
                GenerationRecovery.VerifyCommitBoundaryAuthorityAndRollbackSet(
                    root, attemptDir, lease);
            systemIntegrationPlan.RequireCurrentUserContext();
            if (commitBootstrapLease != null)
            {
                commitBootstrapLease.RequireCurrent();
            }
            Append("COMMITTED",
                GenerationSystemIntegrationProtocol.CommitObjects(boundaryProof));
        }
        // terminal is set after the using block closes, so the commit record is written while the
        // bootstrap lease is still held.
        terminal = true;
        log("SYSTEM_INTEGRATION_COMMITTED:" + AttemptId);
    }

    /// <summary>
    /// Rolls the attempt back only while the new pointer is not in place. Any state from PUBLISHED
    /// onward requires recovery instead, and every check that cannot confirm the old state either
    /// throws or marks the journal corrupt.
    /// </summary>
    public void AbortBeforePublication(string reason)
    {
        if (terminal)
        {
            return;
        }
        if (journalAppendUncertain)
        {
            throw new InvalidOperationException("JOURNAL_APPEND_REQUIRES_RECOVERY");
        }
        // These states come after the pointer swap, so aborting would leave the published
        // generation behind; they are refused outright.
        if (String.Equals(lastState, "PUBLISHED", StringComparison.Ordinal) ||
            String.Equals(lastState, "INSTALL_RECEIPT_INTENT", StringComparison.Ordinal) ||
            String.Equals(lastState, "INSTALL_RECEIPT_READY", StringComparison.Ordinal) ||
            String.Equals(lastState, "SYSTEM_INTEGRATION_INTENT", StringComparison.Ordinal) ||
            String.Equals(lastState, "SYSTEM_INTEGRATION_STEP_READY", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("ABORT_AFTER_PUBLICATION_REQUIRES_RECOVERY");
        }
        string oldPointer = GenerationJson.String(common, "oldPointerPayload", false);
        KeepDataInstallation.AttachForPendingAttempt(root, attemptDir);
        // An abort right after ROLLBACK_POINTER_CREATE_INTENT first reconciles the slot from the
        // journal and records READY, so the rollback slot check below sees a completed slot.
        if (oldPointer.Length > 0 &&
            String.Equals(lastState, "ROLLBACK_POINTER_CREATE_INTENT",
                StringComparison.Ordinal))
        {
            GenerationAttemptInspection intentInspection =
                GenerationJournal.Inspect(attemptDir);
            if (intentInspection.Retryable)
            {
                throw new InvalidOperationException(
                    "ROLLBACK_SLOT_JOURNAL_IO_TRANSIENT");
            }
            if (intentInspection.Corrupt)
            {
                throw new InvalidOperationException(
                    "TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
            }
            GenerationRollbackSlotProof reconciled =
                GenerationRollbackSlot.ReconcileCreateIntent(root, intentInspection);
            Append("ROLLBACK_POINTER_READY", GenerationRollbackSlot.ReadyObjects(
                reconciled, "published_new"));
        }
        // With a slot recorded or the publish intended, the slot must be ready; slot errors mark
        // the journal corrupt and block, other data errors propagate.
        if (oldPointer.Length > 0 &&
            (String.Equals(lastState, "ROLLBACK_POINTER_READY", StringComparison.Ordinal) ||
                String.Equals(lastState, "PUBLISH_INTENT", StringComparison.Ordinal)))
        {
            try
            {
                GenerationRollbackSlot.RequireReady(
                    root, GenerationJournal.Inspect(attemptDir));
            }
            catch (InvalidDataException ex)
            {
                if (ex.Message.StartsWith(
                    "TXN_ROLLBACK_SLOT_", StringComparison.Ordinal))
                {
                    GenerationJournal.MarkCorrupt(attemptDir,
                        "TXN_ROLLBACK_FAILED_BLOCKED");
                    throw new InvalidOperationException(
                        "TXN_ROLLBACK_FAILED_BLOCKED");
                }
                throw;
            }
        }
        GenerationStagedText currentPointer;
        // A missing or unreadable pointer yields "", which matches oldPointerSha256 when no
        // generation was active before.
        string currentPointerSha = GenerationDurableFile.TryReadImmutableText(
            Path.Combine(root, "install", "active-generation.json"), out currentPointer)
                ? currentPointer.Sha256 : "";
        string oldPointerSha = GenerationJson.String(common, "oldPointerSha256", false);
        string expectedNewSha = GenerationJson.String(common, "newPointerSha256", false);
        // The new pointer counts as present only once a new pointer hash exists; before Publish
        // reached that point expectedNewSha is "" and this is false.
        bool newPointerPresent = expectedNewSha.Length > 0 &&
            String.Equals(currentPointerSha, expectedNewSha,
                StringComparison.OrdinalIgnoreCase);
        // Example: with no old generation and no pointer file, both hashes are "" and the old
        // state is considered present; any third hash means the pointer is unrecognized.
        bool oldPointerPresent = String.Equals(currentPointerSha, oldPointerSha,
            StringComparison.OrdinalIgnoreCase);
        if (newPointerPresent)
        {
            throw new InvalidOperationException("ABORT_AFTER_PUBLICATION_REQUIRES_RECOVERY");
        }
        if (!oldPointerPresent)
        {
            throw new InvalidOperationException("ABORT_POINTER_TOPOLOGY_UNKNOWN");
        }
        // The launcher pointers are restored whenever their switch was prepared, and the restore
        // is then verified.
        if (thinShellMode && launcherPointerPlan != null)
        {
            GenerationLauncherPointerSwitch.Restore(launcherPointerPlan, null);
            GenerationLauncherPointerSwitch.RequireRestored(launcherPointerPlan);
        }
        GenerationAuthorityDecision rollback;
        try
        {
            // Any exception from inspecting the recovery target is treated as a failed rollback;
            // only a decision flagged Retryable is reported as transient instead of blocking.
            rollback = GenerationAuthority.InspectRecoveryTarget(
                root, oldPointer, AttemptId);
        }
        catch
        {
            rollback = null;
        }
        if (rollback == null || !rollback.Allowed)
        {
            if (rollback != null && rollback.Retryable)
            {
                throw new InvalidOperationException(
                    "ROLLBACK_AUTHORITY_IO_TRANSIENT");
            }
            GenerationJournal.MarkCorrupt(attemptDir, "TXN_ROLLBACK_FAILED_BLOCKED");
            throw new InvalidOperationException("TXN_ROLLBACK_FAILED_BLOCKED");
        }
        // The recovery target must match the authority captured at Begin in every field; otherwise
        // the journal is marked corrupt and abort is blocked.
        if (!MatchesInitialOldAuthority(rollback))
        {
            GenerationJournal.MarkCorrupt(attemptDir, "TXN_ROLLBACK_FAILED_BLOCKED");
            throw new InvalidOperationException("TXN_ROLLBACK_FAILED_BLOCKED");
        }
        // ABORT_INTENT precedes parking the rollback, and ROLLED_BACK follows it, after which the
        // attempt is terminal.
        Append("ABORT_INTENT", Objects("reason", reason ?? "install_failed"));
        Dictionary<string, object> rolledBackEvidence = Objects(
            "activePointerSha256", currentPointerSha,
            "reason", reason ?? "install_failed");
        if (thinShellMode && launcherPointerPlan != null)
        {
            rolledBackEvidence["launcherPointersRestored"] = "exact_old_or_absent";
            GenerationLauncherPointerSwitch.AddRestoredEvidence(
                rolledBackEvidence, launcherPointerPlan, "restored");
        }
        KeepDataInstallation.ParkBoundRollback(root, rollback);
        Append("ROLLED_BACK", rolledBackEvidence);
        terminal = true;
    }

    /// <summary>
    /// Releases the reuse tree and root lease only; it does not abort, so a transaction disposed
    /// mid-way leaves its journal for recovery.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        CloseReuseTree();
        lease.Dispose();
    }

    private void Append(string state, Dictionary<string, object> objects)
    {
        AppendAt(attemptDir, state, objects);
    }

    /// <summary>
    /// Writes the record for nextSeq chained to previousSha, and only after success advances seq,
    /// previousSha and lastState. Example: after record 4, the next append writes 5 with the hash
    /// of 4.
    /// </summary>
    private void AppendAt(
        string transactionAttempt, string state, Dictionary<string, object> objects)
    {
        if (journalAppendUncertain)
        {
            throw new InvalidOperationException("JOURNAL_APPEND_REQUIRES_RECOVERY");
        }
        int nextSeq = seq + 1;
        try
        {
            string recordSha = GenerationJournal.Append(
                transactionAttempt, common, nextSeq, previousSha, state, objects);
            seq = nextSeq;
            previousSha = recordSha;
            lastState = state;
        }
        catch
        {
            journalAppendUncertain = true;
            throw;
        }
    }

    private GenerationAuthorityDecision RequireExactOldAuthorityBeforePublish()
    {
        // Revalidate the exact old pointer and install receipt immediately
        // before this transaction can overwrite them.
        string oldPointer = GenerationJson.String(common, "oldPointerPayload", false);
        // Access and I/O failures are reported as transient revalidation errors; any other
        // exception becomes a failed revalidation.
        GenerationAuthorityDecision target;
        try
        {
            target = GenerationAuthority.InspectRecoveryTarget(
                root, oldPointer, AttemptId);
        }
        catch (UnauthorizedAccessException)
        {
            throw new IOException("OLD_AUTHORITY_REVALIDATION_IO_TRANSIENT");
        }
        catch (IOException)
        {
            throw new IOException("OLD_AUTHORITY_REVALIDATION_IO_TRANSIENT");
        }
        catch
        {
            throw new InvalidDataException("OLD_AUTHORITY_REVALIDATION_FAILED");
        }
        if (target.Retryable)
        {
            throw new IOException("OLD_AUTHORITY_REVALIDATION_IO_TRANSIENT");
        }
        // The target must be allowed; with an old pointer it must still hold the identical pointer
        // text and a non-empty receipt payload and hash.
        if (!target.Allowed ||
            (oldPointer.Length > 0 &&
             (!String.Equals(target.PointerPayload, oldPointer,
                StringComparison.Ordinal) ||
              String.IsNullOrEmpty(target.InstallReceiptPayload) ||
              String.IsNullOrEmpty(target.InstallReceiptSha256))))
        {
            throw new InvalidDataException("OLD_AUTHORITY_REVALIDATION_FAILED");
        }
        // Every identity, path and hash of the old pointer, launcher and receipt must equal the
        // value captured at Begin, with nulls read as ""; a change means the files were replaced
        // since then.
        if (!String.Equals(target.PointerIdentity ?? "",
                initialAuthority.PointerIdentity ?? "",
                StringComparison.OrdinalIgnoreCase) ||
            !String.Equals(target.LauncherRelativePath ?? "",
                initialAuthority.LauncherRelativePath ?? "",
                StringComparison.Ordinal) ||
            !String.Equals(target.LauncherSha256 ?? "",
                initialAuthority.LauncherSha256 ?? "",
                StringComparison.OrdinalIgnoreCase) ||
            !String.Equals(target.LauncherIdentity ?? "",
                initialAuthority.LauncherIdentity ?? "",
                StringComparison.OrdinalIgnoreCase) ||
            !String.Equals(target.InstallReceiptPayload ?? "",
                initialAuthority.InstallReceiptPayload ?? "",
                StringComparison.Ordinal) ||
            !String.Equals(target.InstallReceiptSha256 ?? "",
                initialAuthority.InstallReceiptSha256 ?? "",
                StringComparison.OrdinalIgnoreCase) ||
            !String.Equals(target.InstallReceiptIdentity ?? "",
                initialAuthority.InstallReceiptIdentity ?? "",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "OLD_AUTHORITY_PHYSICAL_IDENTITY_CHANGED");
        }
        return target;
    }

    /// <summary>
    /// Same field comparison as the pre-publish check, plus the pointer payload against common; it
    /// returns false instead of throwing, including for a null decision.
    /// </summary>
    private bool MatchesInitialOldAuthority(GenerationAuthorityDecision decision)
    {
        return decision != null &&
            String.Equals(decision.PointerPayload ?? "",
                GenerationJson.String(common, "oldPointerPayload", false),
                StringComparison.Ordinal) &&
            String.Equals(decision.PointerIdentity ?? "",
                initialAuthority.PointerIdentity ?? "",
                StringComparison.OrdinalIgnoreCase) &&
            String.Equals(decision.LauncherRelativePath ?? "",
                initialAuthority.LauncherRelativePath ?? "",
                StringComparison.Ordinal) &&
            String.Equals(decision.LauncherSha256 ?? "",
                initialAuthority.LauncherSha256 ?? "",
                StringComparison.OrdinalIgnoreCase) &&
            String.Equals(decision.LauncherIdentity ?? "",
                initialAuthority.LauncherIdentity ?? "",
                StringComparison.OrdinalIgnoreCase) &&
            String.Equals(decision.InstallReceiptPayload ?? "",
                initialAuthority.InstallReceiptPayload ?? "",
                StringComparison.Ordinal) &&
            String.Equals(decision.InstallReceiptSha256 ?? "",
                initialAuthority.InstallReceiptSha256 ?? "",
                StringComparison.OrdinalIgnoreCase) &&
            String.Equals(decision.InstallReceiptIdentity ?? "",
                initialAuthority.InstallReceiptIdentity ?? "",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kinds are matched case-insensitively, and exactly one plan package of the kind is required;
    /// zero or two both throw.
    /// </summary>
    private string PointerPackagePath(string kind, string generationId)
    {
        GenerationPackagePlan selected = null;
        foreach (GenerationPackagePlan candidate in packages)
        {
            if (!String.Equals(candidate.Kind, kind, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (selected != null)
            {
                // The pointer admits exactly one package per kind.
                throw new InvalidDataException(
                    "GENERATION_PACKAGE_CARDINALITY:" + kind);
            }
            selected = candidate;
        }
        if (selected == null)
        {
            throw new InvalidDataException("GENERATION_PACKAGE_MISSING:" + kind);
        }
        GenerationComponentReference reference;
        // A referenced package's path uses its owner generation id in place of the new one.
        if (componentReferences.TryGetValue(selected.Id, out reference))
        {
            generationId = reference.OwnerGenerationId;
        }
        return GenerationComponentReferences.RelativePath(selected, generationId);
    }

    /// <summary>
    /// Matches only by Id, returns the plan's own instance rather than the argument, and rejects
    /// null or blank ids, ids not in the plan and ids that occur twice.
    /// </summary>
    private GenerationPackagePlan FindPackage(GenerationPackagePlan package)
    {
        if (package == null || String.IsNullOrWhiteSpace(package.Id))
        {
            throw new InvalidDataException("PACKAGE_REQUIRED");
        }
        GenerationPackagePlan selected = null;
        foreach (GenerationPackagePlan candidate in packages)
        {
            if (String.Equals(candidate.Id, package.Id, StringComparison.Ordinal))
            {
                if (selected != null)
                {
                    throw new InvalidDataException(
                        "PACKAGE_ID_DUPLICATE:" + package.Id);
                }
                selected = candidate;
            }
        }
        if (selected == null)
        {
            throw new InvalidDataException("PACKAGE_NOT_IN_PLAN:" + package.Id);
        }
        return selected;
    }

    private string VerifyRecordedPackageAuthority(
        string generationRoot, string phase)
    {
        return VerifyRecordedPackageAuthority(generationRoot, phase, null);
    }

    private GenerationPublication VerifyGenerationTree(
        string generationRoot, string generationId,
        string manifestSha256, bool retainLeases)
    {
        return VerifyGenerationTree(
            generationRoot, generationId, manifestSha256, retainLeases,
            "publish-precommit");
    }

    /// <summary>
    /// With retainLeases the leased variants are used and the returned publication carries a
    /// TreeSnapshot that the caller must dispose, as Publish does in its finally blocks.
    /// </summary>
    private GenerationPublication VerifyGenerationTree(
        string generationRoot, string generationId,
        string manifestSha256, bool retainLeases, string phase)
    {
        if (retainLeases)
        {
            return thinShellMode
                ? GenerationTree.VerifyLeasedWithLauncher(
                    generationRoot, generationId, manifestSha256,
                    interruptionObserver, phase)
                : GenerationTree.VerifyLeased(
                    generationRoot, generationId, manifestSha256,
                    interruptionObserver, phase);
        }
        return thinShellMode
            ? GenerationTree.VerifyWithLauncher(
                generationRoot, generationId, manifestSha256, true,
                interruptionObserver, phase)
            : GenerationTree.Verify(
                generationRoot, generationId, manifestSha256, true,
                interruptionObserver, phase);
    }

    /// <summary>
    /// Builds one digest over all packages in ordinal id order. Example: ids "runtime", "app",
    /// "images" are processed as "app", "images", "runtime", so the digest does not depend on plan
    /// order. Each recomputed identity must equal its recorded hash.
    /// </summary>
    private string VerifyRecordedPackageAuthority(
        string generationRoot, string phase, GenerationTree.Snapshot snapshot)
    {
        List<GenerationPackagePlan> ordered = new List<GenerationPackagePlan>(packages);
        ordered.Sort(delegate(GenerationPackagePlan left, GenerationPackagePlan right)
        {
            return StringComparer.Ordinal.Compare(left.Id ?? "", right.Id ?? "");
        });
        List<Dictionary<string, object>> digestRows =
            new List<Dictionary<string, object>>();
        foreach (GenerationPackagePlan package in ordered)
        {
            Dictionary<string, object> identity =
                ReadPackageIdentity(generationRoot, package, snapshot, phase);
            string actualSha = GenerationHash.Text(GenerationJson.Canonical(identity));
            string recordedSha;
            if (!packageTreeIdentitySha.TryGetValue(package.Id, out recordedSha) ||
                !String.Equals(actualSha, recordedSha, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "PACKAGE_TREE_IDENTITY_CHANGED:" + package.Id);
            }
            // Digest rows hold only the recorded hash, unpack path and any reference row, not the
            // file lists.
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["packageId"] = package.Id;
            row["packageTreeSha256"] = recordedSha;
            row["unpackTo"] = GenerationPath.Relative(package.UnpackTo).Replace('\\', '/');
            GenerationComponentReference reference;
            if (componentReferences.TryGetValue(package.Id, out reference))
            {
                row["componentReference"] = reference.ManifestRow();
            }
            digestRows.Add(row);
        }
        return GenerationHash.Text(GenerationJson.Canonical(digestRows));
    }

    /// <summary>
    /// Rows for an adopted version include full directory and file lists, and the recorded hashes
    /// are replaced with the ones read here.
    /// </summary>
    private List<Dictionary<string, object>> CapturePackageAuthoritySnapshot(
        string generationRoot, string phase)
    {
        List<GenerationPackagePlan> ordered = new List<GenerationPackagePlan>(packages);
        ordered.Sort(delegate(GenerationPackagePlan left, GenerationPackagePlan right)
        {
            return StringComparer.Ordinal.Compare(left.Id ?? "", right.Id ?? "");
        });
        List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        foreach (GenerationPackagePlan package in ordered)
        {
            Dictionary<string, object> identity =
                ReadPackageIdentity(generationRoot, package, null, phase);
            string sha = GenerationHash.Text(GenerationJson.Canonical(identity));
            packageTreeIdentitySha[package.Id] = sha;
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["directories"] = identity["directories"];
            row["files"] = identity["files"];
            row["packageId"] = package.Id;
            row["packageTreeSha256"] = sha;
            row["unpackTo"] = GenerationPath.Relative(package.UnpackTo).Replace('\\', '/');
            GenerationComponentReference reference;
            if (componentReferences.TryGetValue(package.Id, out reference))
            {
                row["componentReference"] = reference.ManifestRow();
                // For referenced packages the row also records the identity of the owner
                // generation's package root.
                row["packageRootIdentity"] = GenerationFileIdentity.Capture(
                    GenerationPath.UnderRoot(
                        root, GenerationComponentReferences.RelativePath(
                            package, reference.OwnerGenerationId)));
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Reads one package identity as directories and files from one of three sources: the owner
    /// generation for referenced packages, the given snapshot, or a fresh disk scan of the package
    /// under generationRoot.
    /// </summary>
    private Dictionary<string, object> ReadPackageIdentity(
        string generationRoot, GenerationPackagePlan package,
        GenerationTree.Snapshot snapshot, string phase)
    {
        GenerationComponentReference reference;
        if (componentReferences.TryGetValue(package.Id, out reference))
        {
            // A referenced component missing from the snapshot is captured from its owner and
            // added to the snapshot, which then holds it; without a snapshot the captured
            // component is disposed after its lists are copied.
            if (snapshot == null || snapshot.FindComponent(package.UnpackTo) == null)
            {
                // A referenced component lives in its owner generation and is
                // captured from there.
                GenerationTree.Snapshot component = GenerationComponentReferences.Capture(
                    root, package, reference, interruptionObserver, phase);
                if (snapshot != null)
                {
                    snapshot.AddComponent(package.UnpackTo, component);
                }
                try
                {
                    return new Dictionary<string, object>()
                    {
                        { "directories", component.CopyDirectories() },
                        { "files", component.CopyFiles() }
                    };
                }
                finally { if (snapshot == null) component.Dispose(); }
            }
        }
        if (snapshot != null)
        {
            return GenerationTree.ProjectPackageIdentity(
                snapshot, generationRoot, package.UnpackTo);
        }
        string path = GenerationPath.UnderRoot(generationRoot, package.UnpackTo);
        return new Dictionary<string, object>()
        {
            { "directories",
                GenerationTree.ScanDirectories(
                    path, interruptionObserver, phase) },
            { "files", GenerationTree.ScanFiles(
                path, interruptionObserver, phase) }
        };
    }

    /// <summary>
    /// Runtime packages are matched case-insensitively and always unpack to the fixed runtime
    /// directory, whatever the plan said, and must then pass the package scope check.
    /// </summary>
    private static void NormalizePackageLayout(List<GenerationPackagePlan> packages)
    {
        foreach (GenerationPackagePlan package in packages)
        {
            if (String.Equals(package.Kind, RuntimeGenerationScope,
                StringComparison.OrdinalIgnoreCase))
            {
                package.UnpackTo = RuntimeGenerationScope;
                GenerationPath.RequirePackageScope(package);
            }
        }
    }

    /// <summary>
    /// Takes alternating keys and values; a null value becomes "", and a trailing key without a
    /// value is dropped. Example: ("a", null, "b") gives only a = "".
    /// </summary>
    private Dictionary<string, object> Objects(params string[] pairs)
    {
        Dictionary<string, object> objects = new Dictionary<string, object>();
        for (int i = 0; i + 1 < pairs.Length; i += 2)
        {
            objects[pairs[i]] = pairs[i + 1] ?? "";
        }
        return objects;
    }

    private static void AddLauncherPointerEvidence(
        Dictionary<string, object> objects,
        GenerationLauncherPointerSwitchPlan plan,
        string prefix)
    {
        GenerationLauncherPointerSwitch.AddAppliedEvidence(objects, plan, prefix);
    }

    /// <summary>
    /// Returns a forward-slash path relative to the root. Example: root C:\inst and path
    /// C:\inst\install\x yields "install/x"; a path not under the root throws.
    /// </summary>
    private string RelativeToRoot(string path)
    {
        string normalizedRoot = root.TrimEnd('\\') + "\\";
        string full = Path.GetFullPath(path);
        if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("TRANSACTION_PATH_OUTSIDE_ROOT");
        }
        return full.Substring(normalizedRoot.Length).Replace('\\', '/');
    }

    /// <summary>
    /// Named points where the caller's hook can throw to simulate interruption; with no hook each
    /// call does nothing.
    /// </summary>
    private void Fault(string point)
    {
        if (faultHook != null)
        {
            faultHook(point);
        }
    }

    /// <summary>
    /// Reports the named phase to the observer before the step runs; with no observer nothing
    /// happens.
    /// </summary>
    private void ObserveInterruption(string phase)
    {
        if (interruptionObserver != null)
        {
            interruptionObserver(phase);
        }
    }
}
