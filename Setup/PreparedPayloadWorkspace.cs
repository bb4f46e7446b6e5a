/*
 * Keeps a crash-safe ledger of downloaded payload archives in a per-install-root directory outside
 * that root, held by an exclusive lock file that stores the ledger itself. The lock file has two
 * fixed 32 KiB slots; Persist writes each new generation to the alternate slot and reads it back,
 * and Load picks the valid slot with the higher sequence. Each archive entry moves through
 * planned, creating, active, transfer, then moved or consumed (or abandoned), then deleting and
 * deleted, and RequireEntrySemantics checks every entry's fields on each load and write. Open
 * creates or resumes the workspace and recovers ended entries, Dispose deletes ended archives
 * acquired in this session and logs the CleanupResult counters, and RetireSettledDirectory removes
 * the lock file and directory after disposal once all entries are settled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// An instance holds the lease stream and a pinned directory handle until Dispose; after Dispose
/// lease is null, so RequireCurrent rejects every ledger read or write through it.
/// </summary>
internal sealed class PreparedPayloadWorkspace : IDisposable
{
    internal const string Prefix = ".99simulator-download-";
    private const string LeaseName = ".owner.lock";
    /// <summary>
    /// The lock file is exactly two slots, 2 * 32768 = 65536 bytes; any other non-zero length fails
    /// Load.
    /// </summary>
    private const int SlotBytes = 32 * 1024;
    /// <summary>
    /// Slot header: 8-byte ASCII marker, 4-byte payload length, 64-character hash text, so 8 + 4 +
    /// 64 = 76 and the JSON may use at most 32768 - 76 = 32692 bytes.
    /// </summary>
    private const int HeaderBytes = 76;
    /// <summary>
    /// Enforced in Load and when BindArchive adds a new name; rebinding an existing name does not
    /// grow the count.
    /// </summary>
    private const int MaxArchives = 8;
    private FileStream lease;
    private SafeFileHandle directoryLease;
    private string directoryIdentity;
    private string leaseIdentity;
    private string installRoot;
    private readonly string ownedDirectory;
    /// <summary>
    /// Set when Persist fails; afterwards RequireCurrent throws, Dispose skips deletions and
    /// RetireSettledDirectory returns without acting.
    /// </summary>
    private bool poisoned;
    private Action<string> log;
    /// <summary>
    /// Last committed generation. The next write goes to slot (sequence + 1) % 2, so after sequence
    /// 4 the write of generation 5 lands in slot 1 and slot 0 keeps generation 4.
    /// </summary>
    private long sequence;
    private Dictionary<string, object> record;
    /// <summary>
    /// On the creation path this dictionary is the same object stored under record's "entries", and
    /// Persist serializes record, so edits to entries reach disk through it.
    /// </summary>
    private Dictionary<string, object> entries;
    /// <summary>
    /// Full paths of archives touched in this session, mapped to their identity; a null value means
    /// only the create intent was recorded, and Dispose counts such paths as unknown.
    /// </summary>
    private readonly Dictionary<string, string> acquiredArchives =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Identities already counted in physicalUnknownFiles, so one file raises that counter at most
    /// once.
    /// </summary>
    private readonly HashSet<string> uncertainAllocations =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Throws on invalid UTF-8, which ReadSlot turns into a null (unusable) slot.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Walks up from the install root's parent to the nearest existing ancestor; for a root
    /// C:\A\B\root with C:\A\B missing but C:\A present, the result is C:\A.
    /// </summary>
    internal static string FindPayloadIsolationParent(string installRoot)
    {
        var parent = Path.GetDirectoryName(installRoot);
        while (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) parent = Path.GetDirectoryName(parent);
        if (!string.IsNullOrEmpty(parent)) return GenerationPath.RequirePlainDirectory(parent);
        // The install root and all of its descendants are deliberately unusable
        // as an allocation parent: files beneath them disappear with that root
        // during many ordinary failure cleanups, taking the leases with them.
        foreach (var candidateValue in
            new[] { Path.GetTempPath(), AppDomain.CurrentDomain.BaseDirectory })
        {
            string candidate;
            try {
                // GetFullPath can throw on a malformed value; such a candidate is skipped rather
                // than failing the search.
                candidate = Path.GetFullPath(candidateValue).TrimEnd('\\', '/');
            }
            catch { continue; }
            if (Directory.Exists(candidate) &&
                !GenerationPath.IsInside(candidate, installRoot)) {
                return GenerationPath.RequirePlainDirectory(candidate);
            }
        }
        // Reached only when the root has no existing ancestor and neither fallback exists outside
        // the root.
        throw new InvalidOperationException(
            "PAYLOAD_DOWNLOAD_ISOLATION_OUTSIDE_ROOT_UNAVAILABLE");
    }

    internal Dictionary<string, object> CleanupResult { get; private set; }
    public string DirectoryPath { get; private set; }

    /// <summary>
    /// Upper-casing and trimming trailing separators makes "c:\x\" and "C:\X" the same root, both
    /// for the directory name and for the root bound into the record.
    /// </summary>
    private static string CanonicalRoot(string path)
    {
        return Path.GetFullPath(path).TrimEnd('\\', '/').ToUpperInvariant();
    }

    internal static string NameForInstallRoot(string root)
    {
        // Keep the canonical name within the conservative path budget while
        // retaining 128 bits of collision resistance.
        return Prefix + GenerationHash.Text(CanonicalRoot(root)).Substring(0, 32);
    }

    /// <summary>
    /// observeOnly opens an existing ledger for inspection: it requires the full two-slot size up
    /// front, because Load would otherwise take the creation path and write, and it skips recovery
    /// and hiding.
    /// </summary>
    private PreparedPayloadWorkspace(string root, string directory,
        FileStream owner, Action<string> logValue, bool observeOnly = false)
    {
        DirectoryPath = ownedDirectory = directory;
        lease = owner;
        installRoot = CanonicalRoot(root); log = logValue;
        // All counters start at zero and only grow through Count; physicalReleasedBytes is
        // recomputed on each Count.
        CleanupResult = new Dictionary<string, object> {
            {"released",0L},{"releasedBytes",0L},{"skipped",0L},{"failed",0L},
            {"unknown",0L},{"transferred",0L},{"movedObserved",0L},
            {"confirmedPhysicalBytes",0L},{"physicalUnknownFiles",0L},
            {"physicalReleasedBytes",0L}
        };
        try {
            directoryLease = GenerationFileIdentity.OpenPinnedDirectory(directory);
            directoryIdentity = GenerationFileIdentity.Capture(directory);
            leaseIdentity = GenerationFileIdentity.RequireSingleLinkRegularFileHandle(
                owner, LeaseName);
            if (observeOnly && owner.Length != 2L * SlotBytes)
                throw new InvalidDataException("PAYLOAD_LIFETIME_UNINITIALIZED");
            // Recovery of ended entries runs before hiding; a hide IOException is only logged so
            // the workspace still opens.
            Load(); if (!observeOnly) { RecoverEnded();
                try { GenerationFileIdentity.HidePinnedDirectory(
                    directory, directoryLease, directoryIdentity); }
                catch (IOException e) { try { if (log != null) log(
                    "INSTALLER_PRETRANSACTION_WORKSPACE_HIDE_FAILED:" + e.Message); }
                    catch {} } }
        } catch { if (directoryLease != null) directoryLease.Dispose(); throw; }
    }

    /// <summary>
    /// Order matters: the parent is checked, the derived directory is refused if it lies inside the
    /// install root, created only when absent, and then locked through its lease file before the
    /// ledger is loaded.
    /// </summary>
    public static PreparedPayloadWorkspace Open(string root, string parent, Action<string> log)
    {
        var safeParent = GenerationPath.RequirePlainDirectory(parent);
        var name = NameForInstallRoot(root);
        var directory = Path.Combine(safeParent, name);
        if (GenerationPath.IsInside(directory, root))
            throw new InvalidOperationException(
                "PAYLOAD_DOWNLOAD_ISOLATION_INSIDE_INSTALL_ROOT");
        if (!Directory.Exists(directory)) {
            GenerationPath.RequireAbsentPath(safeParent, name);
            Directory.CreateDirectory(directory);
        }
        directory = GenerationPath.RequirePlainDirectory(directory);
        string leasePath = Path.Combine(directory, LeaseName);
        FileStream file = null;
        try {
            // A missing lock file is accepted only in an empty directory, so a pre-existing
            // directory with content but no lock is never adopted.
            if (!GenerationPath.RequirePlainFileOrAbsent(leasePath) &&
                Directory.GetFileSystemEntries(directory).Length != 0)
                throw new InvalidDataException("PAYLOAD_DOWNLOAD_WORKSPACE_UNOWNED");
            // FileShare.None makes the lock exclusive; a second opener gets an IOException,
            // reported as in use. WriteThrough pairs with the flush in Persist.
            try { file = new FileStream(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 4096, FileOptions.WriteThrough); }
            catch (IOException e) { throw new InvalidOperationException(
                    "PAYLOAD_DOWNLOAD_WORKSPACE_IN_USE", e); }
            GenerationFileIdentity.RequireSingleLinkRegularFileHandle(
                file, LeaseName);
            // The constructor loads or creates the ledger and runs recovery before the open is
            // logged.
            var workspace = new PreparedPayloadWorkspace(root, directory, file, log);
            if (log != null) log("INSTALLER_PRETRANSACTION_WORKSPACE_OPENED:" +
                directory + ";cleanup=" + GenerationJson.Canonical(workspace.CleanupResult));
            return workspace;
        } catch { if (file != null) file.Dispose(); throw; }
    }

    /// <summary>
    /// Returns false when no owned directory exists, and true when the lock file is absent, the
    /// directory holds anything besides the lock, or any entry is unsettled. Opening the lock with
    /// FileShare.None throws while a live workspace holds it.
    /// </summary>
    internal static bool HasRetirementConsumer(string root, string parent)
    {
        string name = NameForInstallRoot(root);
        if (!GenerationPath.TryRequireOwnedPlainDirectory(parent, name)) return false;
        string directory = GenerationPath.RequireOwnedPlainDirectory(parent, name, false);
        string leasePath = Path.Combine(directory, LeaseName);
        if (!GenerationPath.RequirePlainFileOrAbsent(leasePath)) return true;
        using (var stream = new FileStream(leasePath, FileMode.Open,
                FileAccess.Read, FileShare.None))
        using (var workspace = new PreparedPayloadWorkspace(root, directory, stream,
                null, true))
            return Directory.GetFileSystemEntries(directory).Length != 1 ||
                !workspace.EntriesAreSettled();
    }

    /// <summary>
    /// An empty ledger counts as settled. A moved entry counts only with destinationVerified true,
    /// so moves recorded by RecoverEnded with verification false keep the workspace unsettled.
    /// </summary>
    private bool EntriesAreSettled()
    {
        foreach (Dictionary<string, object> entry in entries.Values) {
            string state = S(entry, "state");
            if (state != "deleted" && !(state == "moved" && VerifiedField(entry)))
                return false;
        }
        return true;
    }

    // This is the only removal path for the workspace directory and its
    // ownership lock. It runs only after disposal and requires every archive
    // to be settled.
    internal void RetireSettledDirectory(string root, string attempt, Action<string> report)
    {
        // Returns silently unless this instance is disposed, not poisoned, has at least one entry,
        // all entries are settled, and the root matches the bound one.
        if (lease != null || poisoned || entries.Count == 0 || !EntriesAreSettled() ||
            CanonicalRoot(root) != installRoot) return;
        // At least one entry must belong to the given attempt, so only the attempt that used this
        // workspace retires it.
        if (!entries.Values.Cast<Dictionary<string, object>>().Any(entry =>
                entry.ContainsKey("attemptId") &&
                S(entry, "attemptId") == attempt)) return;
        string parent = Path.GetDirectoryName(ownedDirectory);
        string leasePath = Path.Combine(ownedDirectory, LeaseName);
        try {
            // The root mutex and a pinned parent are held across both verification and deletion,
            // so checks and removal see the same objects.
            using (GenerationRootMutex.Acquire(root))
            using (GenerationFileIdentity.OpenPinnedDirectory(parent)) {
                if (!GenerationPath.TryRequireOwnedPlainDirectory(
                        parent, Path.GetFileName(ownedDirectory)) ||
                    !GenerationPath.RequirePlainFileOrAbsent(leasePath)) return;
                string digest;
                using (var stream = new FileStream(leasePath, FileMode.Open,
                        FileAccess.Read, FileShare.None)) {
                    // The lock is reopened read-only through an observe-only instance and must
                    // match this instance's remembered directory identity, lease identity and
                    // record, with both slots readable and the lock file as the only entry.
                    using (var verified = new PreparedPayloadWorkspace(root,
                            ownedDirectory, stream, null, true)) {
                        if (verified.directoryIdentity != directoryIdentity ||
                            verified.leaseIdentity != leaseIdentity ||
                            GenerationJson.Canonical(verified.record) !=
                                GenerationJson.Canonical(record) ||
                            !verified.EntriesAreSettled() ||
                            verified.ReadSlot(0) == null ||
                            verified.ReadSlot(1) == null ||
                            Directory.GetFileSystemEntries(ownedDirectory).Length != 1)
                            return;
                        GenerationFileIdentity.RequireNoRetiredDirectoryStreams(ownedDirectory);
                        // The content digest, with the expected 65536-byte length, is passed to
                        // the deletion so a lock file changed after verification is not removed.
                        digest = GenerationHash.Stream(stream);
                    }
                }
                Hit("workspace-before-retire-owner", leasePath);
                if (!GenerationFileIdentity.DeleteExistingOwnedFile(leasePath,
                        leaseIdentity, 2L * SlotBytes, null, digest))
                    throw new IOException("WORKSPACE_OWNER_CHANGED");
                Hit("workspace-before-retire-directory", ownedDirectory);
                GenerationFileIdentity.RemoveOwnedEmptyDirectory(
                    ownedDirectory, directoryIdentity, null);
            }
            if (report != null) report("INSTALLER_PRETRANSACTION_WORKSPACE_RETIRED:" +
                ownedDirectory);
        } catch (Exception e) {
            try { if (report != null) report(
                "INSTALLER_PRETRANSACTION_WORKSPACE_RETIRE_HOLD:" +
                e.GetType().Name + ":" + e.Message); } catch {}
        }
    }

    internal static bool HasPossibleRecovery(string root)
    {
        try {
            // Any exception, including a missing isolation parent, yields false.
            return Directory.Exists(Path.Combine(
                FindPayloadIsolationParent(root), NameForInstallRoot(root)));
        } catch { return false; }
    }

    internal static void RecoverExisting(string root, Action<string> log)
    {
        var parent = FindPayloadIsolationParent(root);
        if (!Directory.Exists(Path.Combine(parent, NameForInstallRoot(root)))) return;
        // Open runs recovery of ended entries in the constructor; disposing then logs the
        // resulting counters.
        using (var workspace = Open(root, parent, log))
            workspace.PreserveForRetry();
    }

    /// <summary>
    /// Besides the disposed and poisoned checks, the directory and lease file must still have the
    /// identities captured at open; a replaced directory or lock file fails here before any ledger
    /// access.
    /// </summary>
    private void RequireCurrent()
    {
        if (lease == null || poisoned)
            throw new InvalidOperationException("PAYLOAD_LIFETIME_NOT_CURRENT");
        GenerationPath.RequirePlainDirectory(DirectoryPath);
        if (GenerationFileIdentity.Capture(DirectoryPath) != directoryIdentity ||
            GenerationFileIdentity.RequireSingleLinkRegularFileHandle(
                lease, LeaseName) != leaseIdentity)
            throw new InvalidDataException("PAYLOAD_LIFETIME_OBJECT_CHANGED");
    }

    private static string S(Dictionary<string, object> value, string key)
    { return GenerationJson.String(value, key, true); }
    /// <summary>
    /// Works for values boxed as int or long; a missing key throws.
    /// </summary>
    private static long N(Dictionary<string, object> value, string key)
    { return Convert.ToInt64(value[key], CultureInfo.InvariantCulture); }
    /// <summary>
    /// The checked add throws on overflow. physicalReleasedBytes mirrors confirmedPhysicalBytes
    /// only while unknown, failed and physicalUnknownFiles are all zero; after one failed delete it
    /// becomes null and stays null, since counters never decrease.
    /// </summary>
    private void Count(string key, long amount)
    {
        CleanupResult[key] = checked(N(CleanupResult, key) + amount);
        CleanupResult["physicalReleasedBytes"] =
            N(CleanupResult, "unknown") == 0 && N(CleanupResult, "failed") == 0 &&
            N(CleanupResult, "physicalUnknownFiles") == 0
                ? CleanupResult["confirmedPhysicalBytes"] : null;
    }
    private static void Hit(string name, string path) { }

    /// <summary>
    /// Returns null for a short read, wrong marker, length outside 2..32692, hash mismatch,
    /// non-canonical JSON or sequence below 1; Load and Persist treat null as an unusable slot.
    /// </summary>
    private Dictionary<string, object> ReadSlot(int index)
    {
        try {
            byte[] buffer = new byte[SlotBytes];
            lease.Position = index * SlotBytes;
            int offset = 0;
            while (offset < buffer.Length) {
                int count = lease.Read(buffer, offset, buffer.Length - offset);
                if (count <= 0) break;
                offset += count;
            }
            if (offset != buffer.Length ||
                Encoding.ASCII.GetString(buffer, 0, 8) != "B1LIFE01") return null;
            // Written with BitConverter in Persist, so reader and writer use the same byte order.
            int length = BitConverter.ToInt32(buffer, 8);
            if (length < 2 || length > SlotBytes - HeaderBytes) return null;
            string json = Utf8.GetString(buffer, HeaderBytes, length);
            if (Encoding.ASCII.GetString(buffer, 12, 64) !=
                GenerationHash.Text(json)) return null;
            var value = GenerationJson.ParseObject(json);
            // Re-serializing must reproduce the stored text exactly, so a slot with equivalent but
            // differently written JSON is rejected.
            if (GenerationJson.Canonical(value) != json || N(value, "sequence") < 1) return null;
            return value;
        } // Another endpoint may be truncating/replacing this fixed slot.
        // Treat momentary I/O absence as an uninitialized candidate; the slot
        // sequences still prove whether a committed generation is missing.
        catch (Exception e) { if (e is OutOfMemoryException) throw; return null; }
    }

    private void Load()
    {
        RequireCurrent();
        // An empty lock file is accepted only when it is the directory's sole entry.
        if (lease.Length == 0) {
            // This is the creation path only.
            if (Directory.GetFileSystemEntries(DirectoryPath).Length != 1)
                throw new InvalidDataException("PAYLOAD_LIFETIME_LEGACY_UNKNOWN");
            entries = new Dictionary<string, object>(StringComparer.Ordinal);
            record = new Dictionary<string, object> { {"schemaVersion",1},
                {"root",installRoot},{"directoryIdentity",directoryIdentity},{"leaseIdentity",leaseIdentity},
                {"entries",entries},{"releasedLogicalBytes",0L}
            };
            // The length is set first so both slots exist; with sequence 0 the first Persist
            // writes generation 1 into slot 1, and slot 0 stays zero-filled, which ReadSlot reads
            // as null.
            lease.SetLength(2 * SlotBytes); Persist(); return;
        }
        if (lease.Length != 2 * SlotBytes)
            throw new InvalidDataException("PAYLOAD_LIFETIME_RECORD_SIZE");
        var primary = ReadSlot(0); var backup = ReadSlot(1);
        if (primary == null && backup == null)
            throw new InvalidDataException("PAYLOAD_LIFETIME_RECORD_UNKNOWN");
        // Equal sequences are allowed only with identical content; differing content at one
        // sequence cannot be ordered.
        if (primary != null && backup != null && N(primary, "sequence") ==
            N(backup, "sequence") && GenerationJson.Canonical(primary) !=
            GenerationJson.Canonical(backup)) throw new InvalidDataException(
            "PAYLOAD_LIFETIME_SEQUENCE_CONFLICT");
        // The higher sequence wins: primary at 6 and backup at 7 selects the backup. On a tie the
        // backup is taken, which the check above proves identical.
        record = primary == null ? backup : backup == null ? primary :
            N(primary, "sequence") > N(backup, "sequence") ? primary : backup;
        sequence = N(record, "sequence");
        // The record must be bound to this root, directory and lease file, so a ledger copied into
        // another workspace is refused.
        if (N(record, "schemaVersion") != 1 || S(record, "root") != installRoot ||
            S(record, "directoryIdentity") != directoryIdentity ||
            S(record, "leaseIdentity") != leaseIdentity)
            throw new InvalidDataException("PAYLOAD_LIFETIME_BINDING_CHANGED");
        entries = GenerationJson.Object(record, "entries");
        if (entries.Count > MaxArchives || N(record, "releasedLogicalBytes") < 0)
            throw new InvalidDataException("PAYLOAD_LIFETIME_BOUND");
        foreach (var item in entries)
            RequireEntrySemantics(Path.Combine(DirectoryPath, item.Key),
                item.Value as Dictionary<string, object>);
    }

    /// <summary>
    /// An empty string passes; callers decide whether empty is allowed.
    /// </summary>
    private static string TextField(Dictionary<string, object> entry, string key)
    {
        if (!entry.TryGetValue(key, out object value) || !(value is string text))
            throw new InvalidDataException("PAYLOAD_LIFETIME_STRING_REQUIRED:" + key);
        return text;
    }
    /// <summary>
    /// Only non-negative int or long values pass; other numeric types are rejected.
    /// </summary>
    private static long ByteField(Dictionary<string, object> entry, string key)
    {
        if (!entry.TryGetValue(key, out object value) ||
            (!(value is int) && !(value is long)) ||
            Convert.ToInt64(value, CultureInfo.InvariantCulture) < 0)
            throw new InvalidDataException("PAYLOAD_LIFETIME_BYTES_REQUIRED:" + key);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }
    private static bool VerifiedField(Dictionary<string, object> entry)
    {
        if (!entry.TryGetValue("destinationVerified", out object value) ||
            !(value is bool verified))
            throw new InvalidDataException("PAYLOAD_LIFETIME_VERIFICATION_REQUIRED");
        return verified;
    }
    /// <summary>
    /// File identities must end in ":1"; directory identities allow a final field of 1 to 10 digits
    /// with no leading zero.
    /// </summary>
    private static void IdentityField(string value, bool directory)
    {
        if (!Regex.IsMatch(value, directory
                ? "^[0-9a-f]{8}:[0-9a-f]{16}:[1-9][0-9]{0,9}$"
                : "^[0-9a-f]{8}:[0-9a-f]{16}:1$",
                RegexOptions.CultureInvariant))
            throw new InvalidDataException("PAYLOAD_LIFETIME_IDENTITY_REQUIRED");
    }

    /// <summary>
    /// Validates one entry against its state: required fields, their formats and the exact set of
    /// allowed keys.
    /// </summary>
    private void RequireEntrySemantics(string path, Dictionary<string, object> entry)
    {
        RequireArchiveTarget(path);
        if (entry == null || !Regex.IsMatch(S(entry, "packageSha256"), "^[0-9a-f]{64}$"))
            throw new InvalidDataException("PAYLOAD_LIFETIME_ENTRY_INVALID");
        string state = S(entry, "state"), identity = TextField(entry, "identity");
        if (!new[] { "planned", "creating", "active", "transfer", "consumed",
                "abandoned", "deleting", "deleted", "moved" }.Contains(state))
            throw new InvalidDataException("PAYLOAD_LIFETIME_STATE_INVALID");
        var allowed = new HashSet<string>(new[] {
            "packageSha256", "state", "identity" }, StringComparer.Ordinal);
        if (state is "planned" or "creating") {
            if (identity != "")
                throw new InvalidDataException("PAYLOAD_LIFETIME_CREATE_IDENTITY");
        } else {
            IdentityField(identity, false);
            string origin = state;
            // endedState records whether the file reached deletion from consumed or abandoned, and
            // deleteBytes the length to delete.
            if (state is "deleting" or "deleted") {
                // Durable proof of which transfer boundary had ended before a
                // physical delete can resume. Recovery never has to infer an
                // ownership boundary from a file's remaining syntax.
                origin = S(entry, "endedState");
                if (origin is not "consumed" and not "abandoned")
                    throw new InvalidDataException("PAYLOAD_LIFETIME_DELETE_ORIGIN_REQUIRED");
                ByteField(entry, "deleteBytes");
                allowed.Add("endedState"); allowed.Add("deleteBytes");
            }
            // The transfer fields are all-or-nothing: once any one is present, all seven must be
            // valid.
            bool transferFields = new[] {
                "attemptId","transferMode","target","targetDirectoryIdentity",
                "targetIdentity","transferBytes","destinationVerified"}.Any(entry.ContainsKey);
            bool acceptedConsumed = origin == "consumed";
            if (transferFields || acceptedConsumed || state == "transfer" || state == "moved") {
                foreach (string key in new[] { "attemptId","transferMode","target",
                        "targetDirectoryIdentity","targetIdentity","transferBytes",
                        "destinationVerified" }) allowed.Add(key);
                string attempt = S(entry, "attemptId"),
                    mode = S(entry, "transferMode"), target = S(entry, "target");
                // The target must already be a normalized full path equal, ignoring case, to
                // installRoot\install\transactions\<attempt>\downloads\<archive name>.
                if (!Regex.IsMatch(attempt, "^[0-9a-f]{32}$") ||
                    (mode != "move" && mode != "copy") ||
                    !Path.IsPathRooted(target) ||
                    !string.Equals(target, Path.GetFullPath(target),
                        StringComparison.Ordinal) ||
                    !string.Equals(target, Path.Combine(installRoot,
                        "install", "transactions", attempt, "downloads",
                        Path.GetFileName(path)), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("PAYLOAD_LIFETIME_TRANSFER_SCOPE");
                IdentityField(S(entry, "targetDirectoryIdentity"), true);
                string targetIdentity = TextField(entry, "targetIdentity");
                long bytes = ByteField(entry, "transferBytes");
                bool verified = VerifiedField(entry);
                if (targetIdentity != "") {
                    IdentityField(targetIdentity, false);
                    // A move must keep the source object, so its target identity equals the source
                    // identity; a copy must yield a different identity.
                    if ((mode == "move") != (targetIdentity == identity))
                        throw new InvalidDataException(
                            "PAYLOAD_LIFETIME_TRANSFER_OBJECT_RELATION");
                }
                // A consumed origin requires an accepted, verified copy, and once deleting,
                // deleteBytes must equal transferBytes.
                if (acceptedConsumed) {
                    if (mode != "copy" || !verified || targetIdentity == "" ||
                        ((state == "deleting" || state == "deleted") &&
                         ByteField(entry, "deleteBytes") != bytes))
                        throw new InvalidDataException(
                            "PAYLOAD_LIFETIME_ACCEPTED_COPY_REQUIRED");
                } else if (state == "moved") {
                    if (mode != "move" || targetIdentity != identity)
                        throw new InvalidDataException(
                            "PAYLOAD_LIFETIME_MOVED_OBJECT_REQUIRED");
                } else if (verified) {
                    throw new InvalidDataException(
                        "PAYLOAD_LIFETIME_UNFINISHED_TRANSFER_VERIFIED");
                }
            }
            if (origin == "abandoned") {
                allowed.Add("endReason");
                if (S(entry, "endReason") != "sha-rejected")
                    throw new InvalidDataException("PAYLOAD_LIFETIME_ABANDON_REASON_REQUIRED");
            }
        }
        // Any leftover key fails, for example endReason on an entry whose origin is consumed.
        if (entry.Keys.Any(key => !allowed.Contains(key)))
            throw new InvalidDataException("PAYLOAD_LIFETIME_STATE_FIELD_CONFLICT");
    }

    private void Persist()
    {
        // Every state transition is fail-closed: a failed check or a partial
        // write poisons this handle.
        RequireCurrent();
        try {
            // Every entry is rechecked before writing, so an invalid transition is never
            // committed.
            foreach (var item in entries)
                RequireEntrySemantics(Path.Combine(DirectoryPath, item.Key),
                    item.Value as Dictionary<string, object>);
            record["sequence"] = checked(sequence + 1);
            string json = GenerationJson.Canonical(record);
            byte[] payload = Utf8.GetBytes(json);
            if (payload.Length > SlotBytes - HeaderBytes)
                throw new InvalidDataException("PAYLOAD_LIFETIME_RECORD_OVERSIZE");
            byte[] slot = new byte[SlotBytes];
            Encoding.ASCII.GetBytes("B1LIFE01").CopyTo(slot, 0);
            BitConverter.GetBytes(payload.Length).CopyTo(slot, 8);
            Encoding.ASCII.GetBytes(GenerationHash.Text(json)).CopyTo(slot, 12);
            payload.CopyTo(slot, HeaderBytes);
            // The write goes to the slot not holding the current generation, so a torn write
            // leaves the previous one readable.
            lease.Position = ((sequence + 1) % 2) * SlotBytes;
            lease.Write(slot, 0, slot.Length);
            // sequence advances only after the flush to disk; the read-back then proves the new
            // slot holds exactly the serialized record.
            lease.Flush(true); sequence++;
            var stored = ReadSlot((int)(sequence % 2));
            if (stored == null || GenerationJson.Canonical(stored) != json)
                throw new IOException("PAYLOAD_LIFETIME_READBACK_FAILED");
        } catch { poisoned = true; throw; }
    }

    /// <summary>
    /// The path must sit directly in the workspace and be named payload-&lt;8 hex&gt;.pkg with a
    /// first digit 0-7: payload-7fffffff.pkg passes, payload-80000000.pkg fails.
    /// </summary>
    internal void RequireArchiveTarget(string path)
    {
        RequireCurrent();
        string full = Path.GetFullPath(path);
        if (!string.Equals(Path.GetDirectoryName(full), DirectoryPath,
                StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(
                full), "^payload-[0-7][0-9a-f]{7}\\.pkg$",
                RegexOptions.CultureInvariant))
            throw new InvalidDataException("PAYLOAD_DOWNLOAD_TARGET_NOT_WORKSPACE_ARCHIVE");
    }

    private Dictionary<string, object> Entry(string path)
    {
        RequireArchiveTarget(path);
        if (!entries.TryGetValue(Path.GetFileName(path), out object value))
            throw new InvalidDataException("PAYLOAD_LIFETIME_PACKAGE_NOT_BOUND");
        return (Dictionary<string, object>)value;
    }

    /// <summary>
    /// The hash is lower-cased first. An unfinished entry with the same hash is a no-op resume; a
    /// deleted or moved entry is replaced by a fresh planned one only after its path is absent.
    /// </summary>
    internal void BindArchive(string path, string packageSha256)
    {
        RequireArchiveTarget(path);
        string sha = (packageSha256 ?? "").ToLowerInvariant();
        if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
            throw new InvalidDataException("PAYLOAD_LIFETIME_PACKAGE_SHA_REQUIRED");
        string name = Path.GetFileName(path);
        if (entries.TryGetValue(name, out object existing)) {
            var entry = (Dictionary<string, object>)existing;
            if (S(entry, "state") != "deleted" && S(entry, "state") != "moved") {
                // Resume exactly the supplied package.  An ended object remains
                // unusable until physical deletion makes the path absent.
                if (S(entry, "packageSha256") != sha)
                    throw new InvalidDataException("PAYLOAD_LIFETIME_RESUME_PACKAGE_CHANGED");
                // Ended entries must finish physical deletion before the name can be reused.
                if (new[] { "consumed", "abandoned", "deleting" }.Contains(S(entry, "state")))
                    throw new InvalidDataException("PAYLOAD_LIFETIME_ENDED_PENDING");
                return;
            }
            GenerationPath.RequireAbsentPath(DirectoryPath, name);
        } else {
            if (entries.Count >= MaxArchives)
                throw new InvalidDataException("PAYLOAD_LIFETIME_ARCHIVE_LIMIT");
            GenerationPath.RequireAbsentPath(DirectoryPath, name);
        }
        entries[name] = new Dictionary<string, object> {
            {"packageSha256",sha},{"state","planned"},{"identity",""}
        };
        Persist();
    }

    /// <summary>
    /// The create intent is persisted before the file exists, and the path is tracked with a null
    /// identity until AcquireArchive supplies one.
    /// </summary>
    internal void RequireNewArchive(string path)
    {
        var entry = Entry(path);
        if (S(entry, "state") != "planned" && S(entry, "state") != "creating")
            throw new InvalidDataException("PAYLOAD_LIFETIME_MISSING_ACTIVE_OBJECT");
        GenerationPath.RequireAbsentPath(DirectoryPath, Path.GetFileName(path));
        entry["state"] = "creating";
        Persist();
        acquiredArchives[Path.GetFullPath(path)] = null;
        Hit("workspace-after-create-intent", path);
    }

    /// <summary>
    /// A new file must come from creating; reacquiring requires active or transfer with the same
    /// identity. Reacquiring a transfer entry returns it to active while its transfer fields
    /// remain, so destinationVerified must still be false.
    /// </summary>
    internal void AcquireArchive(string path, string identity, bool newlyCreated)
    {
        var entry = Entry(path);
        string state = S(entry, "state");
        if (identity == null || identity == "" ||
            (newlyCreated ? state != "creating" :
                (state != "active" && state != "transfer") ||
                S(entry, "identity") != identity))
            throw new InvalidDataException("PAYLOAD_DOWNLOAD_ACQUIRED_OBJECT_CHANGED");
        entry["identity"] = identity; entry["state"] = "active"; Persist();
        acquiredArchives[Path.GetFullPath(path)] = identity;
    }

    /// <summary>
    /// The source must be active with its recorded identity, and the target absent in the scoped
    /// downloads folder. sameVolume selects move, otherwise copy; target identity starts empty and
    /// verification false.
    /// </summary>
    internal void BeginTransfer(string source, string target, bool sameVolume, string attemptId)
    {
        var entry = Entry(source);
        if (S(entry, "state") != "active" ||
            S(entry, "identity") != GenerationFileIdentity.CaptureImmutableFile(source))
            throw new InvalidDataException("PAYLOAD_TRANSFER_SOURCE_NOT_OWNED");
        string full = Path.GetFullPath(target);
        string directory = GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(full));
        if (!Regex.IsMatch(attemptId ?? "", "^[0-9a-f]{32}$") ||
            !string.Equals(full, Path.Combine(installRoot, "install", "transactions",
                attemptId, "downloads", Path.GetFileName(source)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("PAYLOAD_TRANSFER_TARGET_SCOPE");
        GenerationPath.RequireAbsentPath(directory, Path.GetFileName(full));
        entry["attemptId"] = attemptId;
        entry["state"] = "transfer";
        entry["transferMode"] = sameVolume ? "move" : "copy";
        entry["target"] = full;
        entry["targetDirectoryIdentity"] = GenerationFileIdentity.Capture(directory);
        entry["targetIdentity"] = "";
        entry["transferBytes"]=new FileInfo(source).Length;
        entry["destinationVerified"]=false;
        Persist();
        Hit("workspace-before-transfer", source);
    }

    /// <summary>
    /// For a move the observed target must be the source object itself.
    /// </summary>
    internal void ObserveTransferTarget(string source, string targetIdentity)
    {
        var entry = Entry(source);
        if (S(entry, "state") != "transfer" || targetIdentity == null ||
            targetIdentity == "" || (S(entry, "transferMode") == "move" &&
                S(entry, "identity") != targetIdentity))
            throw new InvalidDataException("PAYLOAD_TRANSFER_TARGET_IDENTITY");
        entry["targetIdentity"] = targetIdentity; Persist();
        Hit("workspace-after-transfer-object", source);
    }

    /// <summary>
    /// Acceptance rechecks path, target identity, target directory identity and byte length against
    /// what BeginTransfer recorded.
    /// </summary>
    internal void AcceptTransfer(string source, string target, string targetIdentity)
    {
        var entry = Entry(source);
        if (S(entry, "state") != "transfer" || S(entry, "target") != Path.GetFullPath(target) ||
            S(entry, "targetIdentity") != targetIdentity ||
            GenerationFileIdentity.CaptureImmutableFile(target) != targetIdentity ||
            GenerationFileIdentity.Capture(Path.GetDirectoryName(target)) !=
                S(entry, "targetDirectoryIdentity") ||
            new FileInfo(target).Length != N(entry, "transferBytes"))
            throw new InvalidDataException("PAYLOAD_TRANSFER_ACCEPTANCE_CHANGED");
        if (S(entry, "transferMode") == "move") {
            // This generation forbids a stale source name after a
            // successful move.
            GenerationPath.RequireAbsentPath(
                DirectoryPath, Path.GetFileName(source));
            // Removing the path from acquiredArchives keeps Dispose from treating the moved file
            // as this workspace's.
            entry["state"] = "moved"; acquiredArchives.Remove(Path.GetFullPath(source));
            Count("transferred", 1);
        } else {
            // A copy leaves the source in place, so it must be unchanged; the consumed state then
            // makes it eligible for deletion.
            if (GenerationFileIdentity.CaptureImmutableFile(source) != S(entry, "identity"))
                throw new InvalidDataException("PAYLOAD_TRANSFER_SOURCE_CHANGED");
            entry["state"]="consumed";
        }
        entry["destinationVerified"]=true;
        Persist();
        Hit("workspace-after-transfer-accepted", source);
    }

    /// <summary>
    /// Only an archive acquired in this session with an unchanged identity may be discarded; after
    /// deletion the same package hash is rebound as planned.
    /// </summary>
    internal void DeleteArchiveForRetry(string path)
    {
        var entry = Entry(path);
        if (!acquiredArchives.TryGetValue(Path.GetFullPath(path), out string identity) ||
            identity != S(entry, "identity"))
            throw new InvalidDataException("PAYLOAD_RETRY_FILE_OWNERSHIP_CHANGED");
        entry["state"] = "abandoned"; entry["endReason"] = "sha-rejected"; Persist();
        DeleteEnded(path, entry, true);
        if (S(entry, "state") != "deleted")
            throw new InvalidDataException("PAYLOAD_RETRY_DELETE_INCOMPLETE");
        acquiredArchives.Remove(Path.GetFullPath(path));
        string sha = S(entry, "packageSha256");
        BindArchive(path, sha);
    }

    /// <summary>
    /// Ended entries are deleted. A move transfer whose source is gone becomes an unverified moved
    /// entry only when the target lies in the root with the recorded directory and source
    /// identities; anything else is counted, never deleted.
    /// </summary>
    private void RecoverEnded()
    {
        foreach (var item in entries) {
            var entry = (Dictionary<string, object>)item.Value;
            string path = Path.Combine(DirectoryPath, item.Key);
            string state = S(entry, "state");
            if (state == "consumed" || state == "abandoned" || state == "deleting") {
                DeleteEnded(path, entry);
            } else if (state == "transfer" && S(entry, "transferMode") == "move" &&
                !File.Exists(path)) {
                string target = S(entry, "target");
                if (GenerationPath.IsInside(target, installRoot) && File.Exists(target) &&
                    GenerationFileIdentity.Capture(Path.GetDirectoryName(target)) ==
                        S(entry, "targetDirectoryIdentity") &&
                    GenerationFileIdentity.CaptureImmutableFile(target) == S(entry, "identity")) {
                    // A crash window can move the object but lose its ledger
                    // field. The bound target identity and moved source name
                    // make that unverified observation rerunnable.
                    entry["targetIdentity"] = S(entry, "identity"); entry["state"] = "moved";
                    entry["destinationVerified"]=false;
                    Persist();  Count("movedObserved", 1);
                } else {
                    Count("unknown", 1); // never delete an unverified move
                }
            } else Count("skipped", 1);
        }
    }

    /// <summary>
    /// Identity and length are proven, deleting with endedState and deleteBytes is persisted before
    /// the physical delete, then deleted is persisted; a crash in between leaves a deleting entry
    /// that a later open resumes with the recorded length.
    /// </summary>
    private void DeleteEnded(string path, Dictionary<string, object> entry,
        bool mustReplace = false)
    {
        var diskUsage = new RetirementDiskUsage();
        bool mayHaveReleased = false;
        try {
            RequireCurrent();
            // No existence check precedes this physical proof.
            string present;
            // A path that is not a plain file cannot be proven, so its identity is noted once as
            // physically uncertain.
            if (!GenerationPath.TryGetPlainFileIdentity(path, out present)) {
                if (uncertainAllocations.Add(S(entry, "identity")))
                    Count("physicalUnknownFiles", 1);
                Count("unknown", 1);
                return;
            }
            if (present != S(entry, "identity")) { Count("unknown", 1); return; }
            long fileLength = new FileInfo(path).Length;
            // A consumed file must still have the transferred length; a resumed delete must match
            // the recorded deleteBytes.
            if (S(entry, "state") == "consumed" &&
                N(entry, "transferBytes") != fileLength) {
                Count("unknown", 1); return;
            }
            if (S(entry, "state") == "deleting" &&
                N(entry, "deleteBytes") != fileLength) {
                Count("unknown", 1); return;
            }
            if (S(entry, "state") != "deleting") {
                entry["endedState"] = S(entry, "state");
                entry["deleteBytes"] = fileLength;
                entry["state"] = "deleting"; Persist();
            }
            Hit("workspace-before-exact-delete", path);
            // A content digest is checked only for consumed files, whose hash was accepted.
            string digest = S(entry, "endedState") == "consumed"
                ? S(entry, "packageSha256") : null;
            if (!GenerationFileIdentity.DeleteExistingOwnedFile(
                    path, present, fileLength, diskUsage, digest)) {
                Count("failed", 1); return;
            }
            // Between the physical delete and the persisted deleted state, a failure means space
            // may already be freed, so the catch records the file as uncertain.
            mayHaveReleased = true; Hit("workspace-after-exact-delete", path);
            entry["state"] = "deleted";
            record["releasedLogicalBytes"] = checked(N(record, "releasedLogicalBytes") +
                fileLength); Persist(); mayHaveReleased = false;
            Count("confirmedPhysicalBytes", diskUsage.ConfirmedPhysicalBytes);
            Count("physicalUnknownFiles", diskUsage.UnknownFiles);
            Count("released", 1); Count("releasedBytes", fileLength);
        }
        catch (RetirementStreamGuardUnavailable e) {
            // The entry stays in its current state, so a later open can retry.
            Count("skipped", 1);
            if (mustReplace)
                throw new InvalidDataException(
                    "下载包校验失败，系统暂时无法安全替换已保留的文件，请稍后重试。 " +
                    e.Message, e);
        }
        catch {
            if (mayHaveReleased || diskUsage.UnknownFiles != 0) {
                if (uncertainAllocations.Add(S(entry, "identity")))
                    Count("physicalUnknownFiles", 1);
            }
            Count("failed", 1);
        }
    }

    public void PreserveForRetry() { }

    /// <summary>
    /// Repeated calls return at once. Only archives acquired in this session are handled: entries
    /// with no identity count as unknown, ended ones are deleted, others are skipped.
    /// </summary>
    public void Dispose()
    {
        var owner = lease;
        if (owner == null) return;
        try {
            Hit("workspace-before-dispose", DirectoryPath);
            Hit("workspace-cleanup", DirectoryPath);
            if (!poisoned) foreach (var item in acquiredArchives) {
                if (string.IsNullOrEmpty(item.Value)) { Count("unknown", 1); continue; }
                var entry = Entry(item.Key);
                if (S(entry, "state") == "abandoned" || S(entry, "state") == "consumed" || S(entry, "state") == "deleting") {
                    DeleteEnded(item.Key, entry);
                } else Count("skipped", 1);
            }
        }
        finally {
            // Clearing the lease makes later ledger calls fail and satisfies the disposed check in
            // RetireSettledDirectory; the log is written before the lock and directory handles are
            // released.
            acquiredArchives.Clear(); lease = null;
            DirectoryPath = null;
            try { if (log != null) log("INSTALLER_WORKSPACE_LIFETIME_RESULT:" +
                GenerationJson.Canonical(CleanupResult)); } catch {}
            owner.Dispose();
            if (directoryLease != null) directoryLease.Dispose();
        }
    }
}
