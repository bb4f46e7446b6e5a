/*
 * Runs one install attempt under a root directory. It reserves a private attempt directory, builds
 * a candidate generation inside it, and publishes that generation. Publishing renames the
 * candidate into versions/ and swaps the active pointer file and the install receipt. Every step
 * appends a journal record, chained by passing each append's returned hash into the next. Begin
 * validates the package set, takes a root lease and inspects the current authority; the
 * constructor then promotes the attempt directory with a PREPARING record. Callers record the
 * bootstrap, the coordinator, each package archive and then its tree, then call Publish or
 * AbortBeforePublication, and finally Dispose to release the lease.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Instances can only come from Begin, because the constructor is private. Each instance holds the
/// root lease it was given until Dispose.
/// </summary>
internal sealed class GenerationInstallTransaction : IDisposable
{
    /// <summary>
    /// Root after NormalizeRoot. Every relative path written to the journal is taken against it by
    /// RelativeToRoot.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// install/transactions/&lt;attemptId&gt;. This path exists only after the constructor's final
    /// rename has succeeded.
    /// </summary>
    private readonly string attemptDir;
    private readonly string transitionsDir;
    /// <summary>
    /// attemptDir/candidate.tmp/.building-&lt;attemptId&gt;. Packages are unpacked under it, and
    /// Publish renames it to candidate.tmp/&lt;generationId&gt;.
    /// </summary>
    private readonly string buildingCandidate;
    private readonly List<GenerationPackagePlan> packages;
    private readonly Action<string> log;
    /// <summary>
    /// Called with a named point between steps so a step can be interrupted on purpose; a null hook
    /// turns every point into a no-op.
    /// </summary>
    private readonly Action<string> faultHook;
    private readonly GenerationRootLease lease;
    /// <summary>
    /// Fields carried into every journal append. The manifest and new-pointer entries start empty
    /// and are filled in by Publish before the records that need them.
    /// </summary>
    private readonly Dictionary<string, object> common;
    /// <summary>
    /// Authority snapshot taken in Begin. Publish and AbortBeforePublication compare the live
    /// pointer and receipt against it to detect any change since the attempt started.
    /// </summary>
    private readonly GenerationAuthorityDecision initialAuthority;
    /// <summary>
    /// Sequence number of the last record that was appended. It is 1 after PREPARING, and Append
    /// writes seq + 1.
    /// </summary>
    private int seq;
    /// <summary>
    /// Hash returned by the last successful append. It is passed into the next append as its
    /// predecessor, and is empty only for the first record.
    /// </summary>
    private string previousSha = "";
    /// <summary>
    /// State name of the last record known to be written. AbortBeforePublication decides what to
    /// reconcile from this value.
    /// </summary>
    private string lastState = "";
    /// <summary>
    /// Set when an append throws, because the record may or may not have reached disk. Once set,
    /// Append and AbortBeforePublication refuse to continue and leave the attempt to recovery.
    /// </summary>
    private bool journalAppendUncertain;
    /// <summary>
    /// Set only after COMMITTED in Publish or ROLLED_BACK in AbortBeforePublication. Publish
    /// refuses to run again, and Abort becomes a no-op.
    /// </summary>
    private bool terminal;
    private bool disposed;
    private string namedCandidate;
    private string versionDirectory;
    /// <summary>
    /// Plan ids that already have a PACKAGE_ARCHIVE_READY record. RecordPackageTree requires
    /// membership, and Publish requires a full count.
    /// </summary>
    private readonly HashSet<string> archiveReady = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> treeReady = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Tree hash per package id, set by RecordPackageTree or by CapturePackageAuthoritySnapshot
    /// when an existing version is adopted. VerifyRecordedPackageAuthority checks live trees
    /// against these values.
    /// </summary>
    private readonly Dictionary<string, string> packageTreeIdentitySha = new Dictionary<string, string>(StringComparer.Ordinal);

    private GenerationInstallTransaction(string root, List<GenerationPackagePlan> packages, Action<string> log, Action<string> faultHook,
        GenerationRootLease lease, GenerationAuthorityDecision initialAuthority)
    {
        this.root = GenerationPath.NormalizeRoot(root);
        this.packages = packages;
        this.log = log ?? delegate (string value) { };
        this.faultHook = faultHook;
        this.lease = lease;
        if (initialAuthority == null) throw new ArgumentNullException("initialAuthority");
        this.initialAuthority = initialAuthority;
        // GUID in "N" format (32 hex digits, no dashes). It names the attempt directory and the
        // building leaf, and is stored in common.
        string attemptId = Guid.NewGuid().ToString("N");
        attemptDir = Path.Combine(this.root, "install", "transactions", attemptId);
        transitionsDir = Path.Combine(attemptDir, "transitions");
        buildingCandidate = Path.Combine(attemptDir, "candidate.tmp", ".building-" + attemptId);
        string oldPointerPayload = initialAuthority.PointerPayload ?? "";
        string initialInstallReceiptPayload = initialAuthority.InstallReceiptPayload ?? "";
        string initialInstallReceiptSha256 = initialAuthority.InstallReceiptSha256 ?? "";
        string initialInstallReceiptIdentity = initialAuthority.InstallReceiptIdentity ?? "";
        // A non-empty old pointer must reparse and re-serialize to exactly the same text. A
        // pointer with, for example, extra whitespace or reordered keys stops the attempt before
        // anything is written.
        if (oldPointerPayload.Length > 0)
        {
            Dictionary<string, object> oldPointer = GenerationJson.ParseObject(oldPointerPayload);
            if (!string.Equals(oldPointerPayload, GenerationJson.Canonical(oldPointer), StringComparison.Ordinal)) throw new InvalidDataException("ACTIVE_POINTER_NONCANONICAL");
        }
        common = new Dictionary<string, object>();
        common["attemptId"] = attemptId;
        common["manifestSha256"] = "";
        common["newPointerPayload"] = "";
        common["newPointerSha256"] = "";
        common["oldPointerPayload"] = oldPointerPayload;
        // An empty old pointer, meaning there is no active generation, gets an empty hash instead
        // of the hash of an empty string. AbortBeforePublication relies on this when it compares
        // against a missing pointer file.
        common["oldPointerSha256"] = oldPointerPayload.Length == 0 ? "" : GenerationHash.Text(oldPointerPayload);
        // Current process id joined to a fresh GUID, so two attempts from a reused process id
        // still carry different nonces.
        common["ownerProcessNonce"] = System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
        string staging = Path.Combine(this.root, "install", "transaction-staging");
        // The pending leaf adds a second GUID to the attempt id, so a leftover pending directory
        // from an earlier crash cannot share its name.
        string pendingLeaf = ".creating-" + attemptId + "-" + Guid.NewGuid().ToString("N");
        string pendingRelative = "install/transaction-staging/" + pendingLeaf;
        string pending = Path.Combine(staging, pendingLeaf);
        // The parent directories are required with the flag true before anything is reserved. The
        // re-checks just before the rename pass false.
        GenerationPath.RequireOwnedPlainDirectory(this.root, "install/transactions", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, "install/transaction-staging", true);
        // The final attempt path must not exist yet; the move below also relies on the target
        // being free.
        GenerationPath.RequireAbsentPath(this.root, "install/transactions/" + attemptId);
        // A crash may leave an anonymous pending directory; it has no valid owner
        // key until it is atomically promoted below.  Create it privately, write
        // an identity-checked journal, durably promote the exact directory, then
        // verify the promoted directory by its previously recorded identity.
        GenerationPath.RequireAbsentPath(this.root, pendingRelative);
        // The full subtree (transitions, downloads, extract, private-staging and the building
        // candidate) is laid out inside pending. The attempt directory therefore appears with all
        // its parts in one rename.
        GenerationPath.RequireOwnedPlainDirectory(this.root, pendingRelative, true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, pendingRelative + "/transitions", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, pendingRelative + "/downloads", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, pendingRelative + "/extract", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, pendingRelative + "/private-staging", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, pendingRelative + "/candidate.tmp", true);
        GenerationPath.RequireOwnedPlainDirectory(this.root, pendingRelative + "/candidate.tmp/.building-" + attemptId, true);
        // Identity of the pending directory, captured before the rename and compared with the
        // promoted directory after it.
        string pendingIdentity = GenerationFileIdentity.Capture(pending);
        if (this.faultHook != null) this.faultHook("after-attempt-staging-before-preparing");
        // Record 1, with an empty predecessor hash, is written into pending itself. The promoted
        // directory therefore already holds PREPARING together with the candidate path and the
        // initial old pointer and receipt data.
        previousSha = GenerationJournal.Append(pending, common, 1, "", "PREPARING", Objects(
            "candidateBuildingPath", RelativeToRoot(buildingCandidate),
            "initialOldPointerIdentity", initialAuthority.PointerIdentity ?? "",
            "initialOldInstallReceiptIdentity", initialInstallReceiptIdentity,
            "initialOldInstallReceiptPayload", initialInstallReceiptPayload,
            "initialOldInstallReceiptSha256", initialInstallReceiptSha256));
        seq = 1;
        lastState = "PREPARING";
        if (this.faultHook != null) this.faultHook("after-preparing-before-attempt-rename");
        // Pending, the parent and the free target name are checked again right before the move,
        // after the journal write and the fault point.
        GenerationPath.RequireOwnedPlainDirectory(this.root, pendingRelative, false);
        GenerationPath.RequireOwnedPlainDirectory(this.root, "install/transactions", false);
        GenerationPath.RequireAbsentPath(this.root, "install/transactions/" + attemptId);
        Directory.Move(pending, attemptDir);
        GenerationPath.RequireOwnedPlainDirectory(this.root, "install/transactions/" + attemptId, false);
        string attemptPostRenameIdentity = GenerationFileIdentity.Capture(attemptDir);
        // The promoted directory must have the identity captured while it was still pending;
        // otherwise the attempt directory is not the one that was prepared.
        if (!string.Equals(pendingIdentity, attemptPostRenameIdentity, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ATTEMPT_RENAME_IDENTITY_MISMATCH");
        if (this.faultHook != null) this.faultHook("after-attempt-rename");
    }

    public string AttemptId
    {
        // Read from common rather than from a field, so the journal and the path accessors always
        // use the same id.
        get { return GenerationJson.String(common, "attemptId", true); }
    }

    // Every accessor revalidates the exact attempt/candidate boundaries
    // immediately before its caller uses the path.
    public string DownloadDirectory
    {
        get
        {
            return GenerationPath.RequireOwnedPlainDirectory(root, "install/transactions/" + AttemptId + "/downloads", false);
        }
    }

    public string CandidateDirectory
    {
        get
        {
            // Same location as buildingCandidate. It only resolves until Publish renames the
            // candidate to its generation id.
            return GenerationPath.RequireOwnedPlainDirectory(root, "install/transactions/" + AttemptId + "/candidate.tmp/.building-" + AttemptId, false);
        }
    }

    public string ExtractionRoot
    {
        get
        {
            return GenerationPath.RequireOwnedPlainDirectory(root, "install/transactions/" + AttemptId + "/extract", false);
        }
    }

    public static GenerationInstallTransaction Begin(string root, List<GenerationPackagePlan> packages, Action<string> log, Action<string> faultHook)
    {
        // Passes no probe, so the live-owner check in the other overload is skipped.
        return Begin(root, packages, log, faultHook, null);
    }

    public static GenerationInstallTransaction Begin(string root, List<GenerationPackagePlan> packages, Action<string> log, Action<string> faultHook, Func<string> liveProcessProbe)
    {
        // The package set is checked before the lease is taken, so a bad plan never touches the
        // root.
        if (packages == null) throw new ArgumentNullException("packages");
        ValidatePackageSet(packages);
        // From here on, every failure path releases the lease in the catch below. On success, the
        // lease passes to the new transaction, and Dispose releases it there.
        GenerationRootLease lease = GenerationRootLease.Acquire(root);
        try
        {
            GenerationAuthorityDecision initial = GenerationAuthority.Inspect(root, null, true, true);
            // A missing active generation is accepted, as for a first install. Any other refusal
            // is thrown with its code as the message.
            if (!initial.Allowed && initial.Code != "NO_ACTIVE_GENERATION") throw new InvalidOperationException(initial.Code);
            if (initial.LegacyLayout) throw new InvalidOperationException("LEGACY_LAYOUT_ADOPTION_REQUIRED");
            GenerationRollbackSlot.ValidateNamespace(root);
            // The probe returns the name of a live owner, if any. A non-blank answer blocks the
            // attempt and puts that name into the exception message.
            string liveOwner = liveProcessProbe != null ? liveProcessProbe() : null;
            if (!string.IsNullOrWhiteSpace(liveOwner)) throw new InvalidOperationException("TXN_OWNED_PROCESS_RACE_BLOCKED:" + liveOwner);
            return new GenerationInstallTransaction(root, packages, log, faultHook, lease, initial);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    public void EnsureStableBootstrap(byte[] bootstrapBytes)
    {
        // A null or empty payload is rejected before any journal record, so no intent record is
        // written for it.
        if (bootstrapBytes == null || bootstrapBytes.Length == 0) throw new InvalidDataException("BOOTSTRAP_PAYLOAD_MISSING");
        string bootstrapPath = Path.Combine(root, "99SimulatorLauncher.exe");
        string bootstrapSha = GenerationHash.Bytes(bootstrapBytes);
        // A true result is treated as an existing file. Its hash must match the payload; a match
        // is adopted as verified_existing with no intent record, and a mismatch throws
        // STABLE_BOOTSTRAP_CONFLICT.
        if (GenerationPath.RequirePlainFileOrAbsent(bootstrapPath))
        {
            string actual = GenerationHash.File(bootstrapPath);
            if (!string.Equals(actual, bootstrapSha, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("STABLE_BOOTSTRAP_CONFLICT");
            Append("BOOTSTRAP_READY", Objects(
                "adoption", "verified_existing",
                "bootstrapIdentity", GenerationFileIdentity.CaptureImmutableFile(bootstrapPath),
                "bootstrapSha256", actual));
            return;
        }
        // The intent is journaled before the file is published, so a crash between the two leaves
        // BOOTSTRAP_CREATE_INTENT without a matching READY.
        Append("BOOTSTRAP_CREATE_INTENT", Objects("bootstrapSha256", bootstrapSha));
        GenerationDurableFile.PublishNewBytes(Path.Combine(attemptDir, "private-staging"), bootstrapPath, bootstrapBytes);
        Fault("after-bootstrap-rename-before-ready");
        // The READY hash is re-read from the published file rather than reused from the payload.
        Append("BOOTSTRAP_READY", Objects(
            "bootstrapIdentity", GenerationFileIdentity.CaptureImmutableFile(bootstrapPath),
            "bootstrapSha256", GenerationHash.File(bootstrapPath)));
    }

    public void EnsureRecoveryCoordinator(string sourceExecutable)
    {
        // The source executable is read into memory once, so the bytes that are hashed are the
        // same bytes that get published.
        if (!File.Exists(sourceExecutable)) throw new FileNotFoundException("RECOVERY_COORDINATOR_SOURCE_MISSING", sourceExecutable);
        string coordinatorSha;
        byte[] coordinatorBytes;
        using (FileStream source = new FileStream(sourceExecutable, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan))
        {
            // The whole file must fit in one byte array, so lengths above int.MaxValue are
            // rejected.
            if (source.Length < 0L || source.Length > int.MaxValue) throw new InvalidDataException("RECOVERY_COORDINATOR_SOURCE_SIZE_INVALID");
            // Source identity is captured before reading and compared after reading, to catch
            // replacement while the file is open.
            string before = GenerationFileIdentity.Capture(sourceExecutable);
            coordinatorSha = GenerationHash.Stream(source);
            coordinatorBytes = new byte[checked((int)source.Length)];
            int offset = 0;
            // Read can return fewer bytes than requested, so the loop fills the buffer in chunks.
            // A zero return before the buffer is full means the file got shorter.
            while (offset < coordinatorBytes.Length)
            {
                int chunk = source.Read(coordinatorBytes, offset, coordinatorBytes.Length - offset);
                if (chunk <= 0) throw new EndOfStreamException("RECOVERY_COORDINATOR_SOURCE_TRUNCATED");
                offset += chunk;
            }
            // Three checks must all pass: no byte remains past the expected length, the identity
            // is unchanged, and the buffer hashes to the same value as the stream. Any failure
            // throws RECOVERY_COORDINATOR_SOURCE_CHANGED.
            if (source.ReadByte() != -1 || !string.Equals(before, GenerationFileIdentity.Capture(sourceExecutable), StringComparison.OrdinalIgnoreCase) || !string.Equals(coordinatorSha, GenerationHash.Bytes(coordinatorBytes), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("RECOVERY_COORDINATOR_SOURCE_CHANGED");
        }
        string coordinatorDir = Path.Combine("install", "coordinator");
        // The file is named by its own SHA-256. Identical contents map to the same path, and
        // different builds sit side by side.
        string coordinatorRelative = Path.Combine(coordinatorDir, coordinatorSha + ".exe");
        GenerationPath.RequireOwnedPlainDirectory(root, "install/coordinator", true);
        var coordinatorPath = Path.Combine(root, coordinatorRelative);
        bool existing = GenerationPath.RequirePlainFileOrAbsent(coordinatorPath);
        string actual = existing ? GenerationHash.File(coordinatorPath) : null;
        // An existing file at the content-addressed name with a different hash is a conflict
        // rather than something to overwrite.
        if (existing && !string.Equals(actual, coordinatorSha, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("RECOVERY_COORDINATOR_CONFLICT");
        if (!existing)
        {
            // Intent is recorded only when a new file will be published. Paths in the journal
            // always use forward slashes.
            Append("RECOVERY_COORDINATOR_CREATE_INTENT", Objects("coordinatorRelativePath", coordinatorRelative.Replace(Path.DirectorySeparatorChar, '/'), "coordinatorSha256", coordinatorSha));
            GenerationDurableFile.PublishNewBytes(Path.Combine(attemptDir, "private-staging"), coordinatorPath, coordinatorBytes);
            Fault("after-coordinator-rename-before-ready");
        }
        // READY is appended in both cases. The adoption field tells recovery whether this attempt
        // created the file.
        Append("RECOVERY_COORDINATOR_READY", Objects(
            "adoption", existing ? "verified_existing" : "published_new",
            "coordinatorIdentity", GenerationFileIdentity.CaptureImmutableFile(coordinatorPath),
            "coordinatorRelativePath", coordinatorRelative.Replace(Path.DirectorySeparatorChar, '/'),
            "coordinatorSha256", coordinatorSha));
    }

    public void RecordPackageArchive(GenerationPackagePlan package, string archivePath)
    {
        // The plan is resolved by id, and the plan's own fields are used afterwards, not the
        // caller's copy.
        GenerationPackagePlan plan = FindPackage(package);
        string full = Path.GetFullPath(archivePath);
        // The full path must lie inside the download directory, as re-resolved by the accessor,
        // and must exist.
        if (!GenerationPath.IsInside(full, DownloadDirectory) || !File.Exists(full)) throw new InvalidDataException("PACKAGE_ARCHIVE_PATH_INVALID:" + plan.Id);
        string sha = GenerationHash.File(full);
        if (!string.Equals(sha, plan.ArchiveSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PACKAGE_ARCHIVE_SHA_MISMATCH:" + plan.Id);
        // The duplicate check comes after the hash check, so a repeated call with a wrong file
        // reports the hash mismatch first.
        if (!archiveReady.Add(plan.Id)) throw new InvalidOperationException("PACKAGE_ARCHIVE_ALREADY_RECORDED:" + plan.Id);
        Append("PACKAGE_ARCHIVE_READY", Objects(
            "archiveBytes", new FileInfo(full).Length.ToString(CultureInfo.InvariantCulture),
            "archiveRelativePath", RelativeToRoot(full),
            "archiveSha256", sha,
            "packageId", plan.Id,
            "packageKind", plan.Kind));
    }

    public void RecordPackageTree(GenerationPackagePlan package, string packageRoot)
    {
        GenerationPackagePlan plan = FindPackage(package);
        // The tree must sit exactly at the plan's UnpackTo under the building candidate. The
        // comparison is case-insensitive on full paths.
        string expected = GenerationPath.UnderRoot(buildingCandidate, plan.UnpackTo);
        if (!string.Equals(Path.GetFullPath(packageRoot), expected, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(expected)) throw new InvalidDataException("PACKAGE_TREE_PATH_INVALID:" + plan.Id);
        // Order rule: the archive receipt first, then the tree; each id gets at most one tree
        // record.
        if (!archiveReady.Contains(plan.Id)) throw new InvalidOperationException("PACKAGE_TREE_BEFORE_ARCHIVE_RECEIPT:" + plan.Id);
        if (!treeReady.Add(plan.Id)) throw new InvalidOperationException("PACKAGE_TREE_ALREADY_RECORDED:" + plan.Id);
        List<string> directories = GenerationTree.ScanDirectories(expected);
        List<Dictionary<string, object>> files = GenerationTree.ScanFiles(expected);
        // Tree hash is the hash of canonical JSON {directories, files} from the scans.
        // VerifyRecordedPackageAuthority and CapturePackageAuthoritySnapshot use the same formula,
        // so changing one means changing all three.
        string treeSha = GenerationHash.Text(GenerationJson.Canonical(new Dictionary<string, object> { { "directories", directories }, { "files", files } }));
        packageTreeIdentitySha[plan.Id] = treeSha;
        Dictionary<string, object> fields = Objects(
            "packageId", plan.Id,
            "packageKind", plan.Kind,
            "packageRootIdentity", GenerationFileIdentity.Capture(expected),
            "packageTreeSha256", treeSha,
            "unpackTo", GenerationPath.Relative(plan.UnpackTo).Replace(Path.DirectorySeparatorChar, '/'));
        // The file list is added after Objects because it is not a string, and Objects would not
        // accept it.
        fields["packageFileIdentities"] = files;
        Append("PACKAGE_TREE_READY", fields);
    }

    public GenerationPublication Publish()
    {
        if (terminal) throw new InvalidOperationException("TRANSACTION_ALREADY_TERMINAL");
        // ValidatePackageSet fixes the plan at three unique ids, and both sets hold plan ids only.
        // A count of 3 in each therefore means every package has both receipts.
        if (archiveReady.Count != packages.Count || treeReady.Count != packages.Count) throw new InvalidOperationException("PACKAGE_RECEIPTS_INCOMPLETE");
        // Trees must still match their recorded hashes before sealing, so the seal covers exactly
        // what was recorded.
        VerifyRecordedPackageAuthority(buildingCandidate);
        GenerationPublication sealedPublication = GenerationTree.Seal(buildingCandidate, packages);
        string generationId = sealedPublication.GenerationId;
        // From here on, every appended record carries the manifest hash.
        common["manifestSha256"] = sealedPublication.ManifestSha256;

        // Each call requires exactly one package of its kind, and yields versions/<id>/<UnpackTo>
        // with forward slashes.
        string mainPath = PointerPackagePath("app", generationId);
        string runtimePath = PointerPackagePath("runtime", generationId);
        string imagesPath = PointerPackagePath("images", generationId);
        Dictionary<string, object> pointer = new Dictionary<string, object>();
        pointer["generationId"] = generationId;
        pointer["generationManifestRelativePath"] = "versions/" + generationId + "/generation-manifest.json";
        pointer["generationManifestSha256"] = sealedPublication.ManifestSha256;
        pointer["imagesRelativePath"] = imagesPath;
        pointer["mainRelativePath"] = mainPath;
        pointer["publishedAttemptId"] = AttemptId;
        pointer["recordKind"] = "active_generation";
        pointer["runtimeRelativePath"] = runtimePath;
        pointer["schemaVersion"] = 1;
        // Canonical JSON makes the pointer bytes deterministic; its hash is placed in common for
        // all later records.
        string pointerJson = GenerationJson.Canonical(pointer);
        common["newPointerPayload"] = pointerJson;
        common["newPointerSha256"] = GenerationHash.Text(pointerJson);

        // First move: building name to generation name, inside the attempt. The identity is
        // journaled as intent and checked again after the rename.
        string candidateIdentity = GenerationFileIdentity.Capture(buildingCandidate);
        namedCandidate = Path.Combine(attemptDir, "candidate.tmp", generationId);
        Append("CANDIDATE_NAME_INTENT", Objects("candidateDirectoryIdentity", candidateIdentity, "candidateNamedPath", RelativeToRoot(namedCandidate)));
        string admittedCandidateParent = GenerationPath.RequireOwnedPlainDirectory(root, "install/transactions/" + AttemptId + "/candidate.tmp", false);
        GenerationPath.RequireOwnedPlainDirectory(root, "install/transactions/" + AttemptId + "/candidate.tmp/.building-" + AttemptId, false);
        // The generation-named slot inside candidate.tmp must be free.
        GenerationPath.RequireAbsentPath(admittedCandidateParent, generationId);
        Directory.Move(buildingCandidate, namedCandidate);
        string namedIdentity = GenerationFileIdentity.Capture(namedCandidate);
        if (!string.Equals(candidateIdentity, namedIdentity, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("CANDIDATE_NAME_IDENTITY_MISMATCH");
        Append("CANDIDATE_NAMED", Objects("candidateDirectoryIdentity", namedIdentity, "candidateNamedPath", RelativeToRoot(namedCandidate)));

        versionDirectory = Path.Combine(root, "versions", generationId);
        GenerationPath.RequireOwnedPlainDirectory(root, "versions", true);
        Append("VERSION_RENAME_INTENT", Objects("candidateDirectoryIdentity", namedIdentity, "versionPath", RelativeToRoot(versionDirectory)));
        // If versions/<generationId> already exists, it is verified against the new manifest and
        // adopted in place. The named candidate then stays inside the attempt directory.
        if (GenerationPath.TryRequireOwnedPlainDirectory(root, "versions/" + generationId))
        {
            GenerationTree.Verify(versionDirectory, generationId, sealedPublication.ManifestSha256, true);
            Dictionary<string, object> adopted = Objects(
                "adoption", "idempotent_existing",
                "versionDirectoryIdentity", GenerationFileIdentity.Capture(versionDirectory),
                "versionPath", RelativeToRoot(versionDirectory));
            // Adoption rescans the existing tree, which also replaces the recorded tree hashes.
            // Later authority checks in Publish therefore compare against the adopted tree.
            adopted["selectedPackageAuthorities"] = CapturePackageAuthoritySnapshot(versionDirectory);
            Append("CANDIDATE_READY", adopted);
        }
        else
        {
            // Otherwise the named candidate moves into versions/. Its identity must survive the
            // rename, and the tree is verified at its final location.
            GenerationPath.RequireOwnedPlainDirectory(root, "install/transactions/" + AttemptId + "/candidate.tmp/" + generationId, false);
            GenerationPath.RequireAbsentPath(GenerationPath.RequireOwnedPlainDirectory(root, "versions", false), generationId);
            Directory.Move(namedCandidate, versionDirectory);
            string versionIdentity = GenerationFileIdentity.Capture(versionDirectory);
            if (!string.Equals(namedIdentity, versionIdentity, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("VERSION_RENAME_IDENTITY_MISMATCH");
            GenerationTree.Verify(versionDirectory, generationId, sealedPublication.ManifestSha256, true);
            Append("CANDIDATE_READY", Objects("adoption", "same_volume_directory_rename", "versionDirectoryIdentity", versionIdentity, "versionPath", RelativeToRoot(versionDirectory)));
        }
        Fault("after-version-rename-before-pointer");

        string oldPointerPayload = GenerationJson.String(common, "oldPointerPayload", false);
        // A rollback slot is staged only when an old pointer existed; a first install skips this
        // block.
        if (oldPointerPayload.Length > 0)
        {
            GenerationRollbackSlotProof slot;
            try { slot = GenerationRollbackSlot.StageOrGet(root, attemptDir, oldPointerPayload); }
            catch (InvalidDataException ex) { if (string.Equals(ex.Message, "TXN_ROLLBACK_SLOT_TREE_MISMATCH", StringComparison.Ordinal)) throw new InvalidDataException("TXN_ROLLBACK_FAILED_BLOCKED"); throw; }
            bool createdSlot = !slot.Existing;
            if (createdSlot)
            {
                Append("ROLLBACK_POINTER_CREATE_INTENT", GenerationRollbackSlot.IntentObjects(slot, root));
                Fault("after-rollback-pointer-create-intent-before-publish");
                // After the intent, the journal is re-read from disk. A retryable read becomes an
                // IOException, corruption becomes a data error, and otherwise the slot proof is
                // rebuilt from the journal.
                GenerationAttemptInspection slotJournal = GenerationJournal.Inspect(attemptDir);
                if (slotJournal.Retryable) throw new IOException("ROLLBACK_SLOT_JOURNAL_IO_TRANSIENT");
                if (slotJournal.Corrupt) throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
                slot = GenerationRollbackSlot.ReconcileCreateIntent(root, slotJournal);
                Fault("after-rollback-pointer-rename-before-ready");
            }
            Append("ROLLBACK_POINTER_READY", GenerationRollbackSlot.ReadyObjects(slot, createdSlot ? "published_new" : "verified_existing_history"));
            GenerationRollbackSlot.ValidateNamespace(root);
        }
        // The tree is verified on both sides of the fault point, so an interruption there cannot
        // leave an unchecked tree going into the pointer swap.
        GenerationTree.Verify(versionDirectory, generationId, sealedPublication.ManifestSha256, true);
        Fault("after-final-tree-verify-before-pointer");

        GenerationTree.Verify(versionDirectory, generationId, sealedPublication.ManifestSha256, true);
        // Digest over sorted (id, tree hash, UnpackTo) rows. It is recomputed after staging and
        // after the swap, and must stay equal each time.
        string publishPackageDigest = VerifyRecordedPackageAuthority(versionDirectory);
        string verifiedVersionIdentity = GenerationFileIdentity.Capture(versionDirectory);
        GenerationStagedText stagedPointer = GenerationDurableFile.StageNewText(Path.Combine(attemptDir, "private-staging", "active-generation.intended-new.json"), pointerJson);
        Fault("after-rollback-pointer-ready-before-publish-authority-recheck");
        if (!string.Equals(VerifyRecordedPackageAuthority(versionDirectory), publishPackageDigest, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PACKAGE_AUTHORITY_DIGEST_CHANGED");
        // Live pointer and receipt must still match the Begin snapshot both logically and by
        // physical identity.
        GenerationAuthorityDecision oldDecision = RequireExactOldAuthorityBeforePublish();
        // From this record on, the journal holds both the expected old and the intended new
        // pointer and receipt identities, including the staged pointer's path.
        Append("PUBLISH_INTENT", Objects(
            "expectedVersionIdentity", verifiedVersionIdentity,
            "packageAuthoritySha256", publishPackageDigest,
            "intendedPointerIdentity", stagedPointer.Identity,
            "intendedPointerPayload", stagedPointer.Payload,
            "intendedPointerSha256", stagedPointer.Sha256,
            "intendedPointerStagedRelativePath", RelativeToRoot(stagedPointer.Path),
            "oldPointerIdentity", oldDecision.PointerIdentity ?? "",
            "oldInstallReceiptIdentity", oldDecision.InstallReceiptIdentity ?? "",
            "oldInstallReceiptPayload", oldDecision.InstallReceiptPayload ?? "",
            "oldInstallReceiptSha256", oldDecision.InstallReceiptSha256 ?? ""));
        Fault("after-publish-intent-before-pointer-replace");

        string pointerPath = Path.Combine(root, "install", "active-generation.json");
        string expectedOldPointer = GenerationJson.String(common, "oldPointerPayload", false);
        string backupPath = Path.Combine(attemptDir, "active-generation.before.json");
        // Compare-and-swap: the replace is given the expected old payload and identity, and a
        // backup path inside the attempt directory.
        GenerationDurableFile.ReplaceStagedTextCas(
            pointerPath,
            stagedPointer,
            expectedOldPointer,
            oldDecision.PointerIdentity ?? "",
            backupPath);
        Fault("after-pointer-replace");
        Fault("after-pointer-replace-before-post-verify");

        // After the swap, the tree and the package digest are checked again. The live pointer must
        // be the staged file by identity, not just by content.
        GenerationTree.Verify(versionDirectory, generationId, sealedPublication.ManifestSha256, true);
        if (!string.Equals(VerifyRecordedPackageAuthority(versionDirectory), publishPackageDigest, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PACKAGE_AUTHORITY_DIGEST_CHANGED");
        string activePointerIdentity = GenerationFileIdentity.CaptureImmutableFile(pointerPath);
        if (!string.Equals(activePointerIdentity, stagedPointer.Identity, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PUBLISHED_POINTER_IDENTITY_MISMATCH");
        Append("PUBLISHED", Objects("activePointerIdentity", activePointerIdentity, "activePointerSha256", GenerationHash.File(pointerPath)));

        // The receipt follows the same pattern as the pointer: stage, journal intent with old and
        // new values, publish against the old payload and identity, then confirm the live file's
        // identity.
        GenerationStagedText stagedReceipt = GenerationInstallReceipt.Stage(
            attemptDir, common, pointer);
        Fault("after-install-receipt-stage-before-intent");
        Append("INSTALL_RECEIPT_INTENT", Objects(
            "activePointerIdentity", activePointerIdentity,
            "activePointerSha256", GenerationHash.File(pointerPath),
            "expectedOldInstallReceiptIdentity", oldDecision.InstallReceiptIdentity ?? "",
            "expectedOldInstallReceiptPayload", oldDecision.InstallReceiptPayload ?? "",
            "expectedOldInstallReceiptSha256", oldDecision.InstallReceiptSha256 ?? "",
            "generationId", generationId,
            "intendedInstallReceiptIdentity", stagedReceipt.Identity,
            "intendedInstallReceiptPayload", stagedReceipt.Payload,
            "intendedInstallReceiptSha256", stagedReceipt.Sha256,
            "intendedInstallReceiptStagedRelativePath", RelativeToRoot(stagedReceipt.Path)));
        string installReceiptSha = GenerationInstallReceipt.PublishStaged(
            root, attemptDir, common, pointer, stagedReceipt,
            oldDecision.InstallReceiptPayload ?? "",
            oldDecision.InstallReceiptIdentity ?? "");
        Fault("after-install-receipt-replace-before-ready");
        string readReceiptIdentity = GenerationFileIdentity.CaptureImmutableFile(
            Path.Combine(root, "install", "receipt.json"));
        if (!string.Equals(readReceiptIdentity, stagedReceipt.Identity, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("PUBLISHED_INSTALL_RECEIPT_IDENTITY_MISMATCH");
        Append("INSTALL_RECEIPT_READY", Objects(
            "installReceiptIdentity", readReceiptIdentity,
            "installReceiptSha256", installReceiptSha));
        Fault("after-install-receipt-ready-before-final-tree-verify");
        // The commit proof comes from re-inspecting the root and journal. COMMITTED records the
        // pointer, receipt and rollback identities that this re-inspection returned.
        GenerationCommitBoundaryProof boundary = GenerationRecovery.VerifyCommitBoundaryAuthorityAndRollbackSet(root, attemptDir);
        Append("COMMITTED", Objects(
            "activePointerSha256", boundary.PointerSha256,
            "activePointerIdentity", boundary.PointerIdentity,
            "installReceiptSha256", boundary.InstallReceiptSha256,
            "installReceiptIdentity", boundary.InstallReceiptIdentity,
            "rollbackPointerIdentity", boundary.RollbackPointerIdentity,
            "rollbackInstallReceiptIdentity", boundary.RollbackInstallReceiptIdentity,
            "rollbackSlotRelativePath", boundary.RollbackSlotRelativePath,
            "rollbackSlotPayloadSha256", boundary.RollbackSlotSha256,
            "rollbackSlotIdentity", boundary.RollbackSlotIdentity,
            "rollbackGenerationDirectoryIdentity", boundary.RollbackGenerationDirectoryIdentity,
            "versionDirectoryIdentity", boundary.VersionDirectoryIdentity));
        // Terminal is set only here. Any throw earlier leaves the transaction open, with lastState
        // naming the last journaled step.
        terminal = true;
        log("事务式 generation 已发布：" + generationId);
        return new GenerationPublication
        {
            AttemptId = AttemptId,
            GenerationId = generationId,
            GenerationDirectory = versionDirectory,
            ManifestPath = Path.Combine(versionDirectory, "generation-manifest.json"),
            ManifestSha256 = sealedPublication.ManifestSha256,
            PointerPath = pointerPath,
            PointerJson = pointerJson,
            PointerSha256 = GenerationHash.Text(pointerJson)
        };
    }

    public void AbortBeforePublication(string reason)
    {
        // After COMMITTED or ROLLED_BACK this is a no-op, so calling it in a finally block is
        // harmless.
        if (terminal) return;
        if (journalAppendUncertain) throw new InvalidOperationException("JOURNAL_APPEND_REQUIRES_RECOVERY");
        // Once the pointer has been swapped, abort refuses and leaves the attempt to recovery.
        if (lastState == "PUBLISHED" || lastState == "INSTALL_RECEIPT_INTENT" || lastState == "INSTALL_RECEIPT_READY") throw new InvalidOperationException("ABORT_AFTER_PUBLICATION_REQUIRES_RECOVERY");
        string oldPointerPayload = GenerationJson.String(common, "oldPointerPayload", false);
        // If the last record is the slot create intent, the slot is reconciled from the journal
        // and READY is appended first. lastState then becomes ROLLBACK_POINTER_READY, and the next
        // block checks it.
        if (oldPointerPayload.Length > 0 && string.Equals(lastState, "ROLLBACK_POINTER_CREATE_INTENT", StringComparison.Ordinal))
        {
            GenerationAttemptInspection slotJournal = GenerationJournal.Inspect(attemptDir);
            if (slotJournal.Retryable) throw new InvalidOperationException("ROLLBACK_SLOT_JOURNAL_IO_TRANSIENT");
            if (slotJournal.Corrupt) throw new InvalidOperationException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
            GenerationRollbackSlotProof slot = GenerationRollbackSlot.ReconcileCreateIntent(root, slotJournal);
            Append("ROLLBACK_POINTER_READY", GenerationRollbackSlot.ReadyObjects(slot, "published_new"));
        }
        // With a ready slot or a publish intent on record, the slot must still be intact.
        // Slot-named errors mark the journal corrupt and block; other data errors are rethrown.
        if (oldPointerPayload.Length > 0 && (string.Equals(lastState, "ROLLBACK_POINTER_READY", StringComparison.Ordinal) || string.Equals(lastState, "PUBLISH_INTENT", StringComparison.Ordinal)))
        {
            try { GenerationRollbackSlot.RequireReady(root, GenerationJournal.Inspect(attemptDir)); }
            catch (InvalidDataException ex)
            {
                if (ex.Message.StartsWith("TXN_ROLLBACK_SLOT_", StringComparison.Ordinal))
                {
                    GenerationJournal.MarkCorrupt(attemptDir, "TXN_ROLLBACK_FAILED_BLOCKED");
                    throw new InvalidOperationException("TXN_ROLLBACK_FAILED_BLOCKED");
                }
                throw;
            }
        }

        GenerationStagedText pointerStage;
        // Current pointer hash, or empty when no readable pointer exists. For a first install,
        // oldSha is also empty, so a missing pointer matches it.
        string currentSha = GenerationDurableFile.TryReadImmutableText(Path.Combine(root, "install", "active-generation.json"), out pointerStage) ? pointerStage.Sha256 : "";
        string oldSha = GenerationJson.String(common, "oldPointerSha256", false);
        string newSha = GenerationJson.String(common, "newPointerSha256", false);
        // A live pointer equal to the new one means the swap happened. A live pointer equal to
        // neither the new nor the old one is unknown, so both cases refuse.
        if (newSha.Length > 0 && string.Equals(currentSha, newSha, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("ABORT_AFTER_PUBLICATION_REQUIRES_RECOVERY");
        if (!string.Equals(currentSha, oldSha, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("ABORT_POINTER_TOPOLOGY_UNKNOWN");
        GenerationAuthorityDecision restored;
        // Any exception while inspecting the restored target is treated as a failed inspection,
        // which leads to blocking below.
        try { restored = GenerationAuthority.InspectRecoveryTarget(root, oldPointerPayload, AttemptId); }
        catch { restored = null; }
        if (restored == null || !restored.Allowed)
        {
            // Only a returned decision marked Retryable avoids marking the journal corrupt.
            if (restored != null && restored.Retryable) throw new InvalidOperationException("ROLLBACK_AUTHORITY_IO_TRANSIENT");
            GenerationJournal.MarkCorrupt(attemptDir, "TXN_ROLLBACK_FAILED_BLOCKED");
            throw new InvalidOperationException("TXN_ROLLBACK_FAILED_BLOCKED");
        }
        // The restored authority must equal the Begin snapshot in payload, pointer identity and
        // receipt payload, hash and identity.
        if (!MatchesInitialOldAuthority(restored))
        {
            GenerationJournal.MarkCorrupt(attemptDir, "TXN_ROLLBACK_FAILED_BLOCKED");
            throw new InvalidOperationException("TXN_ROLLBACK_FAILED_BLOCKED");
        }
        // ABORT_INTENT and ROLLED_BACK are appended back to back; a null reason is recorded as
        // install_failed in both.
        Append("ABORT_INTENT", Objects("reason", reason ?? "install_failed"));
        Append("ROLLED_BACK", Objects("activePointerSha256", currentSha, "reason", reason ?? "install_failed"));
        terminal = true;
    }

    /// <summary>
    /// Dispose only releases the lease, once. It does not abort the attempt or remove its
    /// directory, so an unfinished attempt stays on disk.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lease.Dispose();
    }

    /// <summary>
    /// The counters and lastState advance only after the append returns. Any exception marks the
    /// journal as uncertain, because the record may have been partly written.
    /// </summary>
    private void Append(string state, Dictionary<string, object> objects)
    {
        if (journalAppendUncertain) throw new InvalidOperationException("JOURNAL_APPEND_REQUIRES_RECOVERY");
        int nextSeq = seq + 1;
        try
        {
            string nextSha = GenerationJournal.Append(attemptDir, common, nextSeq, previousSha, state, objects);
            seq = nextSeq;
            previousSha = nextSha;
            lastState = state;
        }
        catch
        {
            journalAppendUncertain = true;
            throw;
        }
    }

    /// <summary>
    /// Access and IO errors while inspecting are reported as transient IOExceptions, and any other
    /// exception as a revalidation failure. A Retryable decision is also reported as transient.
    /// </summary>
    private GenerationAuthorityDecision RequireExactOldAuthorityBeforePublish()
    {
        string expected = GenerationJson.String(common, "oldPointerPayload", false);
        GenerationAuthorityDecision current;
        try { current = GenerationAuthority.InspectRecoveryTarget(root, expected, AttemptId); }
        catch (UnauthorizedAccessException) { throw new IOException("OLD_AUTHORITY_REVALIDATION_IO_TRANSIENT"); }
        catch (IOException) { throw new IOException("OLD_AUTHORITY_REVALIDATION_IO_TRANSIENT"); }
        catch { throw new InvalidDataException("OLD_AUTHORITY_REVALIDATION_FAILED"); }
        if (current.Retryable) throw new IOException("OLD_AUTHORITY_REVALIDATION_IO_TRANSIENT");
        // With an old pointer, the live payload must match it exactly, and the receipt payload and
        // hash must be present. A first install needs only Allowed to be true.
        if (!current.Allowed ||
            (expected.Length > 0 && (!string.Equals(current.PointerPayload, expected, StringComparison.Ordinal) ||
                string.IsNullOrEmpty(current.InstallReceiptPayload) || string.IsNullOrEmpty(current.InstallReceiptSha256))))
        {
            throw new InvalidDataException("OLD_AUTHORITY_REVALIDATION_FAILED");
        }
        // Even if the content is equal, a different pointer or receipt identity from Begin means a
        // file was replaced, and this throws OLD_AUTHORITY_PHYSICAL_IDENTITY_CHANGED.
        if (!string.Equals(current.PointerIdentity ?? "", initialAuthority.PointerIdentity ?? "", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(current.InstallReceiptPayload ?? "", initialAuthority.InstallReceiptPayload ?? "", StringComparison.Ordinal) ||
            !string.Equals(current.InstallReceiptSha256 ?? "", initialAuthority.InstallReceiptSha256 ?? "", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(current.InstallReceiptIdentity ?? "", initialAuthority.InstallReceiptIdentity ?? "", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("OLD_AUTHORITY_PHYSICAL_IDENTITY_CHANGED");
        return current;
    }

    /// <summary>
    /// Same five comparisons as the publish check, but it returns false instead of throwing and
    /// does not require a receipt to be present. Null fields count as empty.
    /// </summary>
    private bool MatchesInitialOldAuthority(GenerationAuthorityDecision decision)
    {
        return decision != null &&
            string.Equals(decision.PointerPayload ?? "", GenerationJson.String(common, "oldPointerPayload", false), StringComparison.Ordinal) &&
            string.Equals(decision.PointerIdentity ?? "", initialAuthority.PointerIdentity ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(decision.InstallReceiptPayload ?? "", initialAuthority.InstallReceiptPayload ?? "", StringComparison.Ordinal) &&
            string.Equals(decision.InstallReceiptSha256 ?? "", initialAuthority.InstallReceiptSha256 ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(decision.InstallReceiptIdentity ?? "", initialAuthority.InstallReceiptIdentity ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kind is matched case-insensitively across all plans. Two matches or none throw, even though
    /// ValidatePackageSet has already counted kinds.
    /// </summary>
    private string PointerPackagePath(string kind, string generationId)
    {
        GenerationPackagePlan selected = null;
        foreach (GenerationPackagePlan package in packages)
            if (string.Equals(package.Kind, kind, StringComparison.OrdinalIgnoreCase))
            {
                if (selected != null) throw new InvalidDataException("GENERATION_PACKAGE_CARDINALITY:" + kind);
                selected = package;
            }
        if (selected == null) throw new InvalidDataException("GENERATION_PACKAGE_MISSING:" + kind);
        return "versions/" + generationId + "/" + GenerationPath.Relative(selected.UnpackTo).Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Id is matched ordinally and must be unique. The plan's own instance is returned, so
    /// caller-supplied Kind, UnpackTo or hash values are never used.
    /// </summary>
    private GenerationPackagePlan FindPackage(GenerationPackagePlan package)
    {
        if (package == null || string.IsNullOrWhiteSpace(package.Id)) throw new InvalidDataException("PACKAGE_REQUIRED");
        GenerationPackagePlan selected = null;
        foreach (GenerationPackagePlan item in packages)
            if (string.Equals(item.Id, package.Id, StringComparison.Ordinal))
            {
                if (selected != null) throw new InvalidDataException("PACKAGE_ID_DUPLICATE:" + package.Id);
                selected = item;
            }
        if (selected == null) throw new InvalidDataException("PACKAGE_NOT_IN_PLAN:" + package.Id);
        return selected;
    }

    /// <summary>
    /// Plans are sorted by ordinal id, so the digest does not depend on list order. Each tree is
    /// rescanned and must equal its recorded hash, and an id with no recorded hash throws.
    /// </summary>
    private string VerifyRecordedPackageAuthority(string generationRoot)
    {
        List<GenerationPackagePlan> ordered = new List<GenerationPackagePlan>(packages);
        ordered.Sort(delegate (GenerationPackagePlan left, GenerationPackagePlan right) { return StringComparer.Ordinal.Compare(left.Id ?? "", right.Id ?? ""); });
        List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        foreach (GenerationPackagePlan package in ordered)
        {
            string packageRoot = GenerationPath.UnderRoot(generationRoot, package.UnpackTo);
            string current = GenerationHash.Text(GenerationJson.Canonical(new Dictionary<string, object> { { "directories", GenerationTree.ScanDirectories(packageRoot) }, { "files", GenerationTree.ScanFiles(packageRoot) } }));
            string expected;
            if (!packageTreeIdentitySha.TryGetValue(package.Id, out expected) || !string.Equals(current, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PACKAGE_TREE_IDENTITY_CHANGED:" + package.Id);
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["packageId"] = package.Id; row["packageTreeSha256"] = expected; row["unpackTo"] = GenerationPath.Relative(package.UnpackTo).Replace(Path.DirectorySeparatorChar, '/');
            rows.Add(row);
        }
        // The digest covers only id, recorded hash and UnpackTo, not the full listings.
        return GenerationHash.Text(GenerationJson.Canonical(rows));
    }

    /// <summary>
    /// Same scan and hash formula as the verify step, but the results are written into the recorded
    /// hashes instead of checked. The returned rows include the full directory and file listings.
    /// </summary>
    private List<Dictionary<string, object>> CapturePackageAuthoritySnapshot(string generationRoot)
    {
        List<GenerationPackagePlan> ordered = new List<GenerationPackagePlan>(packages);
        ordered.Sort(delegate (GenerationPackagePlan left, GenerationPackagePlan right) { return StringComparer.Ordinal.Compare(left.Id ?? "", right.Id ?? ""); });
        List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        foreach (GenerationPackagePlan package in ordered)
        {
            string packageRoot = GenerationPath.UnderRoot(generationRoot, package.UnpackTo);
            List<string> directories = GenerationTree.ScanDirectories(packageRoot);
            List<Dictionary<string, object>> files = GenerationTree.ScanFiles(packageRoot);
            string treeSha = GenerationHash.Text(GenerationJson.Canonical(new Dictionary<string, object> { { "directories", directories }, { "files", files } }));
            packageTreeIdentitySha[package.Id] = treeSha;
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["directories"] = directories;
            row["files"] = files;
            row["packageId"] = package.Id;
            row["packageTreeSha256"] = treeSha;
            row["unpackTo"] = GenerationPath.Relative(package.UnpackTo).Replace(Path.DirectorySeparatorChar, '/');
            rows.Add(row);
        }
        return rows;
    }

    // Admit exactly one of the three fixed kinds and one unique package id
    // each; everything else is rejected.
    private static void ValidatePackageSet(List<GenerationPackagePlan> packages)
    {
        // Exactly three plans. With three unique ids and each of app, runtime and images counted
        // once, no other kind can fit.
        if (packages.Count != 3) throw new InvalidDataException("GENERATION_PACKAGE_COUNT:" + packages.Count.ToString(CultureInfo.InvariantCulture));
        HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
        Dictionary<string, int> kinds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (GenerationPackagePlan package in packages)
        {
            GenerationPath.RequirePackageScope(package);
            if (string.IsNullOrWhiteSpace(package.Id) || !ids.Add(package.Id)) throw new InvalidDataException("PACKAGE_ID_INVALID_OR_DUPLICATE");
            // Archive hash must be exactly 64 hex digits in either case; comparisons elsewhere
            // ignore case.
            if (string.IsNullOrWhiteSpace(package.ArchiveSha256) || !Regex.IsMatch(package.ArchiveSha256, "^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant))
                throw new InvalidDataException("PACKAGE_ARCHIVE_SHA_INVALID:" + package.Id);
            int count;
            // Kinds are tallied case-insensitively, and a null kind counts as "". For example,
            // "app", "App" and "images" give app=2 and runtime=0, and the check below rejects the
            // set.
            kinds.TryGetValue(package.Kind ?? "", out count); kinds[package.Kind ?? ""] = count + 1;
        }
        foreach (string requiredKind in new string[] { "app", "runtime", "images" })
        {
            int count;
            kinds.TryGetValue(requiredKind, out count);
            if (count != 1) throw new InvalidDataException("GENERATION_PACKAGE_CARDINALITY:" + requiredKind + ":" + count.ToString(CultureInfo.InvariantCulture));
        }
    }

    private Dictionary<string, object> Objects(params string[] pairs)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        // Arguments are read as key,value pairs; a trailing key with no value is dropped. Null
        // values are stored as empty strings.
        for (int i = 0; i + 1 < pairs.Length; i += 2) result[pairs[i]] = pairs[i + 1] ?? "";
        return result;
    }

    private string RelativeToRoot(string path)
    {
        // The root is given one trailing backslash before the prefix test. For example, root C:\R
        // and path C:\R\install\a give "install/a", while a path outside the root throws.
        string normalized = root.TrimEnd('\\') + "\\";
        string absolute = Path.GetFullPath(path);
        if (!absolute.StartsWith(normalized, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("TRANSACTION_PATH_OUTSIDE_ROOT");
        return absolute.Substring(normalized.Length).Replace(Path.DirectorySeparatorChar, '/');
    }

    private void Fault(string point)
    {
        // Any exception the hook throws propagates, stopping the current step at exactly that
        // point.
        if (faultHook != null) faultHook(point);
    }
}
