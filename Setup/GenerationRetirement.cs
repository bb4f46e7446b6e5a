/*
 * Decides, for each version directory that an install attempt created by a same-volume directory
 * rename, whether it must be kept, held, or may be retired, and in collecting mode deletes the
 * eligible ones. RecordCreated snapshots the identities, sizes and hashes of a new version's
 * manifest directories and files into an ownership record, and binds that record's identity and
 * hash into the attempt's ready objects. Describe walks terminal and closed attempt history,
 * re-reads each bound ownership record, and asks Decision and Consumers whether anything still
 * refers to the generation. It then archives rollback slots or calls Retire, which writes an
 * intent marker, renames the directory into private staging, deletes only files matching the
 * record and writes a completion marker, so an interrupted run can resume. RetirementScanContext
 * caches authority, slots and history for one Describe call and is invalidated after anything that
 * can change them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

internal static class GenerationRetirement {
    /// <summary>
    /// Generation ids are "sha256-" followed by exactly 64 lowercase hex digits; \z anchors the
    /// real end of the string, so a trailing newline is rejected where $ would accept it.
    /// </summary>
    static readonly Regex Gid = new Regex("^sha256-[0-9a-f]{64}\\z");
    /// <summary>
    /// Names used inside an attempt's private-staging directory: the ownership record, the intent
    /// and completion markers, and the directory name a retired version is renamed to.
    /// </summary>
    const string OwnershipName = "retirement-ownership-v1.json";
    const string IntentName = "retirement-intent-v1.json";
    const string CompleteName = "retirement-complete-v1.json";
    const string DetachedName = "retired-version-v1";

    /// <summary>
    /// Builds a dictionary from alternating key/value arguments; an odd argument count throws when
    /// the missing value is read, and a repeated key throws from Add.
    /// </summary>
    static Dictionary<string, object> Row(params object[] pairs) {
        var r = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) r.Add((string)pairs[i], pairs[i + 1]);
        return r;
    }

    /// <summary>
    /// Resolves install/transactions/&lt;attempt&gt;/private-staging under the root, requiring it
    /// to be an owned plain directory.
    /// </summary>
    static string Store(string root, string attempt) {
        return GenerationPath.RequireOwnedPlainDirectory(
            root, "install/transactions/" + attempt + "/private-staging", false);
    }

    /// <summary>
    /// Records what a freshly created version directory contains so that later retirement can
    /// delete exactly that and nothing else. The record is published into the attempt's staging
    /// store, re-observed, and its identity and hash are written into ready; ReadBoundOwnership
    /// later refuses a record whose identity or hash no longer match those two values.
    /// </summary>
    internal static void RecordCreated(string root, string attempt, string gid,
            string manifestHash, Dictionary<string, object> ready) {
        // The version directory must already exist under versions/<gid> as an owned plain
        // directory.
        string dir = GenerationPath.RequireOwnedPlainDirectory(root, "versions/" + gid, false);
        string manifestPath = Path.Combine(dir, "generation-manifest.json");
        var manifest = GenerationJson.ParseObject(
            GenerationDurableFile.ObserveStagedText(manifestPath).Payload);
        var files = new List<object>();
        var directories = new Dictionary<string, object>();
        foreach (object o in GenerationJson.Array(manifest, "directories")) {
            // Backslashes become forward slashes so these keys match the "/"-joined relative paths
            // that CheckContents builds when listing directories.
            string relative = GenerationPath.Relative((string)o).Replace('\\', '/');
            string p = GenerationPath.RequireOwnedPlainDirectory(dir, relative, false);
            // Each directory's identity is captured now; Add throws if the manifest lists the same
            // relative directory twice.
            directories.Add(relative, GenerationFileIdentity.Capture(p));
        }
        object[] manifestFiles = GenerationJson.Array(manifest, "files");
        int manifestCount = manifestFiles.Length;
        // Four or more files are captured in parallel; each result goes into its own index slot,
        // so the final order still follows the manifest.
        if (manifestCount >= 4) {
            var rows = new object[manifestCount];
            Exception firstError = null;
            var parallel = new ParallelOptions {
                MaxDegreeOfParallelism = Math.Min(manifestCount, Math.Max(2, Math.Min(8, Environment.ProcessorCount))),
            };
            Parallel.For(0, manifestCount, parallel, delegate (int idx, ParallelLoopState st) {
                // Once any worker has stored an error, the rest stop taking new indices instead of
                // capturing more identities.
                if (Volatile.Read(ref firstError) != null) {
                    st.Stop();
                    return;
                }
                try {
                    var row = (Dictionary<string, object>)manifestFiles[idx];
                    string relative = GenerationPath.Relative(GenerationJson.String(row, "relativePath", true)).Replace('\\', '/');
                    string path = GenerationPath.UnderRoot(dir, relative);
                    rows[idx] = FileRow(path, relative, GenerationJson.String(row, "sha256", true));
                } catch (Exception ex) {
                    // Only the first exception is kept; CompareExchange leaves later ones
                    // unstored.
                    Interlocked.CompareExchange(ref firstError, ex, null);
                    st.Stop();
                }
            });
            // Rethrows the first worker exception with its original stack trace.
            if (firstError != null) ExceptionDispatchInfo.Capture(firstError).Throw();
            // Copied in index order so the files list matches manifest order whatever order the
            // workers finished in.
            for (int i = 0; i < manifestCount; ++i) files.Add(rows[i]);
        } else {
            // Fewer than four files are captured on the calling thread in manifest order.
            foreach (var o in manifestFiles) {
                var row = (Dictionary<string, object>)o;
                string relative = GenerationPath.Relative(GenerationJson.String(row, "relativePath", true)).Replace('\\', '/');
                string path = GenerationPath.UnderRoot(dir, relative);
                files.Add(FileRow(path, relative, GenerationJson.String(row, "sha256", true)));
            }
        }
        // The manifest itself is added last with a hash computed from its current bytes, so
        // retirement also checks and deletes it.
        files.Add(FileRow(manifestPath, "generation-manifest.json", GenerationHash.File(manifestPath)));
        string store = Store(root, attempt);
        string record = Path.Combine(store, OwnershipName);
        // Root and directory identities bind the record to this exact root and version directory
        // object, not just to their paths.
        var ownership = Row(
            "recordKind", "unpublished_version_ownership_v1",
            "attemptId", attempt, "generationId", gid,
            "manifestSha256", manifestHash,
            "rootIdentity", GenerationFileIdentity.Capture(root),
            "directoryIdentity", GenerationFileIdentity.Capture(dir),
            "directories", directories, "files", files);
        // Publishing and then re-observing means the identity and hash written into ready describe
        // the record as stored, not the in-memory text.
        GenerationDurableFile.PublishNewText(store, record,
            GenerationJson.Canonical(ownership));
        GenerationStagedText bound = GenerationDurableFile.ObserveStagedText(record);
        // Ready later requires retirementOwnershipSha256V1 to treat an attempt as owning a
        // retirable directory; both values are compared in ReadBoundOwnership.
        ready["retirementOwnershipIdentityV1"] = bound.Identity;
        ready["retirementOwnershipSha256V1"] = bound.Sha256;
    }

    /// <summary>
    /// The identity and length are read from the file now, while the hash is the one the caller
    /// expects; only the manifest row's hash comes from reading the file.
    /// </summary>
    static Dictionary<string, object> FileRow(string path, string relative, string expectedSha256) {
        return Row("path", relative,
            "identity", GenerationFileIdentity.CaptureImmutableFile(path),
            "bytes", new FileInfo(path).Length,
            "sha256", expectedSha256);
    }

    // ── history helpers ──

    internal static List<GenerationAttemptInspection> TerminalHistory(string root) {
        // Any attempt that is not terminal, or is corrupt or retryable, makes the whole call
        // throw, so no retirement decision is taken while an attempt could still be recovered.
        GenerationTransactionNamespaceInspection ns =
            GenerationJournal.InspectTransactionNamespace(root);
        // A missing, corrupt or retryable transaction namespace throws as well.
        if (!ns.Exists || ns.Corrupt || ns.Retryable) {
            throw new InvalidDataException("RETIREMENT_HISTORY_UNKNOWN");
        }
        var terminal = new List<GenerationAttemptInspection>();
        foreach (string directory in ns.Attempts) {
            GenerationAttemptInspection inspection =
                GenerationJournal.Inspect(directory);
            if (!inspection.Terminal || inspection.Corrupt || inspection.Retryable) {
                throw new InvalidDataException(
                    "RETIREMENT_RECOVERY_ELIGIBLE_OR_UNKNOWN");
            }
            terminal.Add(inspection);
        }
        // Caller appends closed history if needed
        return terminal;
    }

    /// <summary>
    /// Only ROLLED_BACK or COMMITTED attempts qualify. The objects of the last CANDIDATE_READY
    /// receipt win, since later matches overwrite earlier ones. Null means the attempt holds no
    /// creation proof: no ready receipt, a different adoption kind, or no ownership hash.
    /// </summary>
    static Dictionary<string, object> Ready(GenerationAttemptInspection h) {
        if (h.LastState != "ROLLED_BACK" && h.LastState != "COMMITTED") return null;
        Dictionary<string, object> ready = null;
        foreach (Dictionary<string, object> r in h.Receipts) {
            if (GenerationJson.String(r, "state", true) == "CANDIDATE_READY")
                ready = GenerationJson.Object(r, "objects");
        }
        if (ready == null || !(GenerationJson.String(ready, "adoption", false)
                == "same_volume_directory_rename")
            || !ready.ContainsKey("retirementOwnershipSha256V1")) return null;
        return ready;
    }

    /// <summary>
    /// Returns the verified ownership record for a known owner attempt, throwing when that attempt
    /// has no creation proof.
    /// </summary>
    internal static Dictionary<string, object> OriginalOwnership(string root,
            string gid, GenerationAttemptInspection owner) {
        Dictionary<string, object> ready = Ready(owner);
        if (ready == null) throw new InvalidDataException("RETIREMENT_CREATION_PROOF_MISSING");
        // The store is taken from the attempt's own directory, which may be a closed-history
        // location rather than install/transactions/<attempt>.
        string store = GenerationPath.RequireOwnedPlainDirectory(
            GenerationPath.RequirePlainDirectory(owner.Directory), "private-staging", false);
        GenerationStagedText unused;
        return ReadBoundOwnership(root, gid, store, owner, ready, out unused);
    }

    /// <summary>
    /// Checks in order: the record's identity and hash against those bound in ready at creation,
    /// then its kind, attempt id, generation id, the root identity captured now, and the directory
    /// identity recorded as versionDirectoryIdentity. Any mismatch throws; the observed record is
    /// returned through the out parameter for Retire's completion text.
    /// </summary>
    static Dictionary<string, object> ReadBoundOwnership(string root, string gid,
            string store, GenerationAttemptInspection h, Dictionary<string, object> ready,
            out GenerationStagedText record) {
        record = GenerationDurableFile.ObserveStagedText(Path.Combine(store, OwnershipName));
        if (record.Identity != GenerationJson.String(ready,
                "retirementOwnershipIdentityV1", true) || record.Sha256
                != GenerationJson.String(ready, "retirementOwnershipSha256V1", true))
            throw new InvalidDataException("RETIREMENT_OWNERSHIP_CHANGED");
        Dictionary<string, object> ownership = GenerationJson.ParseObject(record.Payload);
        // Root identity is captured live here, so a record copied to or left on a replaced root is
        // rejected.
        if (GenerationJson.String(ownership, "recordKind", true)
                != "unpublished_version_ownership_v1"
                || GenerationJson.String(ownership, "attemptId", true) != h.AttemptId
                || GenerationJson.String(ownership, "generationId", true) != gid
                || GenerationJson.String(ownership, "rootIdentity", true)
                != GenerationFileIdentity.Capture(root)
                || GenerationJson.String(ownership, "directoryIdentity", true)
                != GenerationJson.String(ready, "versionDirectoryIdentity", true)) {
            throw new InvalidDataException("RETIREMENT_OWNERSHIP_BINDING");
        }
        return ownership;
    }

    /// <summary>
    /// Finds the first history attempt whose ready versionPath is versions/&lt;gid&gt; and returns
    /// its ownership record after proving the attempt's last receipt published that same
    /// generation; returns null when no attempt names the generation.
    /// </summary>
    internal static Dictionary<string, object> HistoricalReaderOwnership(
            string root, string gid) {
        var history = TerminalHistory(root);
        history.AddRange(GenerationClosedHistory.Read(root));
        foreach (GenerationAttemptInspection h in history) {
            Dictionary<string, object> ready = Ready(h);
            if (ready == null || GenerationJson.String(ready, "versionPath", true)
                    .Replace('\\', '/') != "versions/" + gid) continue;
            string store = GenerationPath.RequireOwnedPlainDirectory(
                GenerationPath.RequirePlainDirectory(h.Directory),
                "private-staging", false);
            GenerationStagedText record;
            Dictionary<string, object> ownership =
                ReadBoundOwnership(root, gid, store, h, ready, out record);
            // The published pointer text must hash to newPointerSha256 and name this attempt, this
            // generation and the manifest hash stored in the ownership record; otherwise it throws
            // rather than trying later history entries.
            string reader = GenerationJson.String(h.LastReceipt,
                "newPointerPayload", true);
            Dictionary<string, object> published =
                GenerationJson.ParseObject(reader);
            if (GenerationHash.Text(reader) != GenerationJson.String(h.LastReceipt,
                    "newPointerSha256", true)
                    || GenerationJson.String(published,
                    "publishedAttemptId", true) != h.AttemptId
                    || GenerationJson.String(published, "generationId", true) != gid
                    || GenerationJson.String(published,
                    "generationManifestSha256", true)
                    != GenerationJson.String(ownership, "manifestSha256", true)) {
                throw new InvalidDataException("RETIREMENT_HISTORY_READER_BINDING");
            }
            return ownership;
        }
        return null;
    }

    /// <summary>
    /// True only for a ROLLED_BACK attempt that has at least one PUBLISH_INTENT receipt, meaning it
    /// got as far as intending to publish before rolling back.
    /// </summary>
    static bool WasPublicationRolledBack(GenerationAttemptInspection h) {
        return h.LastState == "ROLLED_BACK"
            && h.Receipts.Exists(row =>
                GenerationJson.String(row, "state", true) == "PUBLISH_INTENT");
    }

    /// <summary>
    /// Returns null when a rollback places no hold on retirement, otherwise a HOLD code. Attempts
    /// that never reached publish intent pass straight through. Integration intent history or a
    /// repairRequired flag holds. Closed published rollbacks need ready active authority and closed
    /// material history. Other rollbacks must prove the exact rolled-back outcome, pointer and
    /// receipt equality, and restored launcher pointer history. Any InvalidDataException along the
    /// way becomes HOLD_ROLLBACK_AUTHORITY.
    /// </summary>
    static string RequirePublicationRollback(string root, GenerationAttemptInspection h) {
        if (!WasPublicationRolledBack(h)) return null;
        // Here ready is the last receipt's objects, not the CANDIDATE_READY objects that Ready
        // returns.
        Dictionary<string, object> ready = GenerationJson.Object(h.LastReceipt, "objects");
        if (GenerationSystemIntegrationProtocol.HasIntentHistory(h)
                || ready.ContainsKey("repairRequired"))
            return "HOLD_ROLLBACK_INTEGRATION_REPAIR";
        try {
            if (GenerationClosedHistory.IsClosedPublishedRollback(h)) {
                GenerationAuthorityDecision authority =
                    GenerationAuthority.InspectForObservation(root);
                if (!authority.Allowed || authority.Code != "ACTIVE_GENERATION_READY")
                    return "HOLD_ROLLBACK_AUTHORITY";
                GenerationMaterialRetention.RequireClosedMaterialHistory(root, h,
                    authority);
                return null;
            }
            // The exact-outcome check must report RolledBackExact; any other outcome holds.
            if (GenerationRecovery.VerifyExactAttemptOutcome(root, h.AttemptId,
                    true, true) != GenerationExactAttemptOutcome.RolledBackExact) {
                return "HOLD_ROLLBACK_AUTHORITY";
            }
            // Objects of the first receipt in the journal, which hold
            // initialOldInstallReceiptSha256.
            Dictionary<string, object> prepared =
                GenerationJson.Object(h.Receipts[0], "objects");
            // The pointer active after the rollback must hash the same as the pointer that was
            // replaced, proving the old pointer came back unchanged.
            if (GenerationJson.String(ready, "activePointerSha256", false)
                    != GenerationJson.String(h.LastReceipt,
                        "oldPointerSha256", false)) {
                return "HOLD_ROLLBACK_POINTER_PROOF";
            }
            // Only for this recovery kind must the install receipt hash equal the initial old
            // install receipt hash.
            if (GenerationJson.String(ready, "recovery", false)
                    == "failed_new_generation_restored_exact_old_authority"
                    && GenerationJson.String(ready, "installReceiptSha256", false)
                    != GenerationJson.String(prepared, "initialOldInstallReceiptSha256", false))
                return "HOLD_ROLLBACK_RECEIPT_PROOF";
            // Every PUBLISH_INTENT receipt that carried a launcher pointer switch intent must have
            // its restored history proven.
            foreach (Dictionary<string, object> receipt in h.Receipts) {
                if (GenerationJson.String(receipt, "state", true) == "PUBLISH_INTENT") {
                    Dictionary<string, object> intended =
                        GenerationJson.Object(receipt, "objects");
                    if (GenerationLauncherPointerSwitch.HasIntent(intended))
                        GenerationLauncherPointerSwitch.RequireRestoredHistory(root,
                            intended, ready);
                }
            }
            return null;
        } catch (InvalidDataException) {
            return "HOLD_ROLLBACK_AUTHORITY";
        }
    }

    /// <summary>
    /// Null or empty pointer text names nothing; otherwise the parsed payload's generationId is
    /// compared exactly.
    /// </summary>
    static bool NamesGeneration(string raw, string gid) {
        return !string.IsNullOrEmpty(raw)
            && GenerationJson.String(GenerationJson.ParseObject(raw), "generationId", true) == gid;
    }

    /// <summary>
    /// Ordered checks where the first match wins: active authority not ready holds; the current
    /// generation is kept; a rollback slot is kept; an old pointer anywhere in history keeps;
    /// another attempt's unsettled new pointer holds; then Consumers; otherwise eligible. Without
    /// scanCtx every read is fresh, which Retire relies on for its rechecks.
    /// </summary>
    static string Decision(string root, string gid, GenerationAttemptInspection owner,
            Func<string> processOrResume, RetirementScanContext scanCtx = null) {
        GenerationAuthorityDecision current = scanCtx != null
            ? scanCtx.GetCurrent() : GenerationAuthority.InspectForObservation(root);
        if (!current.Allowed || current.Code != "ACTIVE_GENERATION_READY")
            return "HOLD_ACTIVE_AUTHORITY";
        if (current.GenerationId == gid) return "KEEP_CURRENT";
        Dictionary<string, GenerationRollbackSlotProof> slots = scanCtx != null
            ? scanCtx.GetSlots() : GenerationRollbackSlot.ValidateNamespace(root);
        // For a slot, the outcome depends on the attempt that published the current pointer.
        // Example: winner COMMITTED whose oldPointerPayload names gid gives
        // KEEP_CURRENT_COMMIT_ROLLBACK_SLOT; any other old generation gives
        // KEEP_ORIGINAL_ROLLBACK_SLOT.
        if (slots.ContainsKey(gid)) {
            // The winner journal is found through publishedAttemptId in the current pointer
            // payload.
            GenerationAttemptInspection winner = scanCtx != null
                ? scanCtx.GetActiveJournal(current) : GenerationJournal.Inspect(
                GenerationPath.UnderRoot(root,
                    "install/transactions/" + GenerationJson.String(
                        GenerationJson.ParseObject(current.PointerPayload),
                        "publishedAttemptId", true)));
            // A winner that is not terminal and COMMITTED holds instead of deciding which slot
            // this is.
            if (!winner.Terminal || winner.LastState != "COMMITTED")
                return "HOLD_ACTIVE_AUTHORITY";
            return GenerationClosedHistory.PointerGeneration(winner.LastReceipt,
                "oldPointerPayload") == gid
                ? "KEEP_CURRENT_COMMIT_ROLLBACK_SLOT"
                : "KEEP_ORIGINAL_ROLLBACK_SLOT";
        }
        // Old-pointer references are checked per row before other-attempt references, so a keep
        // from an earlier row returns before a later row can produce a hold.
        foreach (GenerationAttemptInspection row in scanCtx != null ? scanCtx.GetTerminal() : TerminalHistory(root)) {
            if (row.Receipts.Exists(receipt =>
                    NamesGeneration(GenerationJson.String(receipt, "oldPointerPayload", false), gid))) {
                return "KEEP_OLD_POINTER";
            }
            // The owner's own receipts naming gid in a new pointer are expected and are not
            // treated as a competing reference.
            if (row.AttemptId != owner.AttemptId) {
                bool references = row.Receipts.Exists(receipt =>
                    NamesGeneration(GenerationJson.String(receipt, "newPointerPayload", false), gid));
                if (references && !GenerationClosedHistory.IsSettledAdoption(root, gid,
                        owner, row, current)) return "HOLD_OTHER_ATTEMPT";
            }
        }
        return Consumers(root, gid, processOrResume, scanCtx) ?? "ELIGIBLE_UNREFERENCED";
    }

    /// <summary>
    /// Returns a KEEP or HOLD code when anything could still use the generation, or whatever
    /// GenerationConsumerReferences.Check returns as the last step. Steps: borrowers of shared
    /// components, launcher routes, unrecognised root directories, the runtime or download
    /// callback, then consumer references.
    /// </summary>
    static string Consumers(string root, string gid, Func<string> processOrResume,
            RetirementScanContext scanCtx = null) {
        string keepOwner = SharedComponentOwnerDisposition(root, gid,
            "KEEP_COMPONENT_OWNER", scanCtx);
        if (keepOwner != null) return keepOwner;
        try {
            // The launcher pointer checks run only when install/launcher-pointer exists as an
            // owned plain directory.
            if (GenerationPath.TryRequireOwnedPlainDirectory(root, "install/launcher-pointer")) {
                // The active route is checked first, then the fallback; the trailing slash in the
                // prefix means only targets inside versions/<gid> count, compared
                // case-insensitively.
                foreach (bool fallback in new bool[] { false, true }) {
                    string path = GenerationPath.UnderRoot(root,
                        fallback ? "install/launcher-pointer/fallback.json"
                            : "install/launcher-pointer/active.json");
                    GenerationLauncherPointerRecord route;
                    if (GenerationLauncherPointerV1.TryRead(root, path, fallback, out route)
                            && route.TargetRelativePath.StartsWith(
                                "versions/" + gid + "/",
                                StringComparison.OrdinalIgnoreCase)) {
                        return "KEEP_LAUNCHER_ROUTE";
                    }
                }
            }
        } catch (InvalidDataException) { return "HOLD_LAUNCHER_ROUTE_UNKNOWN"; }
        catch (IOException) { return "HOLD_LAUNCHER_ROUTE_UNKNOWN"; }
        catch (UnauthorizedAccessException) { return "HOLD_LAUNCHER_ROUTE_UNKNOWN"; }
        catch (ArgumentException) { return "HOLD_LAUNCHER_ROUTE_UNKNOWN"; }
        catch (InvalidOperationException) { return "HOLD_LAUNCHER_ROUTE_UNKNOWN"; }

        // Any root child directory outside this case-insensitive list is treated as a possible
        // consumer and holds; GetDirectories ignores plain files at the root.
        var known = new HashSet<string>(new[] {
            "versions", "install", "logs", "vms", "config", "cache", "sessions",
            "main", "runtime", "images", "shared", "temp" },
            StringComparer.OrdinalIgnoreCase);
        foreach (string child in Directory.GetDirectories(root))
            if (!known.Contains(Path.GetFileName(child)))
                return "HOLD_UNKNOWN_CONSUMER_DIRECTORY";
        // A null callback holds as well as a callback that reports something; only a callback
        // returning null lets the check continue.
        if (processOrResume == null || processOrResume() != null)
            return "HOLD_RUNTIME_OR_DOWNLOAD";
        return GenerationConsumerReferences.Check(root, gid);
    }

    /// <summary>
    /// Returns keepCode when another generation's published pointer borrows runtime or images from
    /// inside versions/&lt;owner&gt; and that borrower's own directory still exists; null when
    /// there is no living borrower. Example: owner A, an attempt that published B with
    /// runtimeRelativePath "versions/A/runtime/x", and versions/B present gives keepCode.
    /// </summary>
    internal static string SharedComponentOwnerDisposition(string root,
            string ownerGenerationId, string keepCode,
            RetirementScanContext scanCtx = null) {
        try {
            // A malformed owner id holds before history is read; null is tested as an empty
            // string.
            if (!Gid.IsMatch(ownerGenerationId ?? ""))
                return "HOLD_COMPONENT_REFERENCE_HISTORY";
            // The cached full history is used when a context is given; otherwise terminal and
            // closed history are read fresh.
            List<GenerationAttemptInspection> history = scanCtx != null ? scanCtx.GetAllHistory() : null;
            if (history == null) {
                history = TerminalHistory(root);
                history.AddRange(GenerationClosedHistory.Read(root));
            }
            string runtimePrefix = "versions/" + ownerGenerationId + "/runtime";
            string imagesPrefix = "versions/" + ownerGenerationId + "/images";
            foreach (GenerationAttemptInspection h in history) {
                string raw = GenerationJson.String(h.LastReceipt, "newPointerPayload", false);
                // Attempts whose last receipt has an empty new pointer payload published nothing
                // and are skipped.
                if (raw.Length == 0) continue;
                Dictionary<string, object> p = GenerationJson.ParseObject(raw);
                string referencedGid = GenerationJson.String(p, "generationId", true);
                // Each payload must name a well-formed generation and be canonical, meaning
                // re-serialising it reproduces the stored text exactly; otherwise the whole check
                // holds.
                if (!Gid.IsMatch(referencedGid)
                        || GenerationJson.Canonical(p) != raw)
                    return "HOLD_COMPONENT_REFERENCE_HISTORY";
                // The owner's own publications are not borrowers.
                if (referencedGid == ownerGenerationId) continue;
                string runtime = GenerationJson.String(p, "runtimeRelativePath", true);
                string images = GenerationJson.String(p, "imagesRelativePath", true);
                // A path matches when it equals the owner's runtime or images directory or lies
                // below it; the comparison is ordinal and case-sensitive, unlike the launcher
                // route check.
                if (runtime != runtimePrefix
                        && !runtime.StartsWith(runtimePrefix + "/",
                            StringComparison.Ordinal)
                        && images != imagesPrefix
                        && !images.StartsWith(imagesPrefix + "/",
                            StringComparison.Ordinal))
                    continue;
                if (GenerationPath.TryRequireOwnedPlainDirectory(root,
                        "versions/" + referencedGid)) return keepCode;
            }
            return null;
        } catch (InvalidDataException) { return "HOLD_COMPONENT_REFERENCE_HISTORY"; }
        catch (IOException) { return "HOLD_COMPONENT_REFERENCE_HISTORY"; }
        catch (UnauthorizedAccessException) {
            return "HOLD_COMPONENT_REFERENCE_HISTORY";
        }
    }

    /// <summary>
    /// Read-only report taken under the root mutex; nothing is archived or deleted.
    /// </summary>
    public static string Inspect(string root, Func<string> processOrResume) {
        using (GenerationRootMutex.Acquire(root)) return Describe(root, processOrResume, false, null);
    }

    /// <summary>
    /// Collecting run under the root lease; interrupt receives stage names from Retire and the
    /// archive and finish helpers.
    /// </summary>
    internal static string Run(string root, Func<string> processOrResume, Action<string> interrupt) {
        using (GenerationRootLease.Acquire(root)) return Describe(root, processOrResume, true, interrupt);
    }

    /// <summary>
    /// Pass 0 decides every generation with creation proof. In collect mode later passes revisit
    /// only KEEP_COMPONENT_OWNER generations, because retiring a borrower may free its owner;
    /// passes stop when one retires nothing. Passes are capped at 8 and at the history count: 3
    /// entries allow up to 3 passes, 20 allow 8. Returns canonical JSON with one row per generation
    /// plus totals.
    /// </summary>
    static string Describe(string root, Func<string> processOrResume, bool collect,
            Action<string> interrupt) {
        root = GenerationPath.NormalizeRoot(root);
        var objects = new List<object>();
        var decisions = new Dictionary<string, string>(StringComparer.Ordinal);
        long total = 0; int unknownFiles = 0;
        var ctx = new RetirementScanContext(root);

        // A copy of the cached history, so invalidating the context later does not swap out the
        // list being iterated.
        var history = new List<GenerationAttemptInspection>(ctx.GetAllHistory());

        // Maps each generation id to its row in objects, so later passes replace that row instead
        // of appending a second one.
        var historyIndex = new Dictionary<string, int>(StringComparer.Ordinal);

        const int maxPasses = 8;
        int passesNeeded = collect ? Math.Min(Math.Max(1, history.Count), maxPasses) : 1;
        for (int pass = 0; pass < passesNeeded; ++pass) {
            int updated = 0;
            foreach (GenerationAttemptInspection snapshotEntry in history) {
                var h = snapshotEntry;
                // If the snapshot came from the live transactions directory and that directory has
                // since disappeared, the same attempt is looked up in closed history by attempt id
                // and last receipt hash; not finding it throws.
                string liveDir = GenerationPath.UnderRoot(root, "install/transactions/" + h.AttemptId);
                if (string.Equals(h.Directory, liveDir, StringComparison.OrdinalIgnoreCase)
                    && !GenerationPath.TryRequireOwnedPlainDirectory(root,
                        "install/transactions/" + h.AttemptId)) {
                    h = GenerationClosedHistory.Read(root).Find(entry =>
                        entry.AttemptId == snapshotEntry.AttemptId
                        && entry.LastReceiptSha256 == snapshotEntry.LastReceiptSha256);
                    if (h == null) throw new InvalidDataException(
                        "CLOSED_HISTORY_SNAPSHOT_CHANGED");
                }
                var info = Ready(h);
                // Attempts without creation proof produce no row.
                if (info == null) continue;
                string path = GenerationJson.String(info, "versionPath", true).Replace('\\', '/');
                string gid = Path.GetFileName(path);
                // The version path must be exactly versions/<gid> with a well-formed id.
                if (!Gid.IsMatch(gid) || path != "versions/" + gid)
                    throw new InvalidDataException("RETIREMENT_VERSION_PATH");
                // After pass 0, only generations previously held as KEEP_COMPONENT_OWNER are
                // decided again.
                if (pass > 0 && !(decisions.TryGetValue(gid, out string prev)
                    && prev == "KEEP_COMPONENT_OWNER")) continue;
                string decision = Decision(root, gid, h, processOrResume, ctx);
                decisions[gid] = decision;
                var usage = new RetirementDiskUsage();
                int absent = 0; string failure = null;
                try {
                    // Only these two decisions read the ownership record and may touch disk; any
                    // other decision is reported as it stands.
                    if (decision == "KEEP_ORIGINAL_ROLLBACK_SLOT"
                            || decision == "ELIGIBLE_UNREFERENCED") {
                        string store = GenerationPath.RequireOwnedPlainDirectory(
                            GenerationPath.RequirePlainDirectory(h.Directory),
                            "private-staging", false);
                        GenerationStagedText record;
                        var ownership = ReadBoundOwnership(root, gid, store, h, info, out record);
                        // Consumers is checked again here with the context, then the rollback
                        // rules; the first non-null code becomes the decision.
                        string publicationHold = Consumers(root, gid, processOrResume, ctx)
                            ?? RequirePublicationRollback(root, h);
                        IDisposable reader = null;
                        try {
                            // In collect mode a reader handle is acquired from consumer
                            // references, which may itself report a hold; the handle is disposed
                            // in the finally below.
                            if (publicationHold == null && collect)
                                reader = GenerationConsumerReferences.Acquire(root, gid,
                                    out publicationHold);
                            if (publicationHold != null) decision = publicationHold;
                            else {
                                // Rollback-slot originals go to Archive with a consumers recheck
                                // and a check that the live directory is still the recorded
                                // object, matches its manifest and has exactly the recorded
                                // contents. A null result from Archive re-runs Decision against
                                // the refreshed context.
                                if (decision == "KEEP_ORIGINAL_ROLLBACK_SLOT") {
                                    string archived =
                                        GenerationClosedHistory.Archive(root, gid, h,
                                            (string)ownership["directoryIdentity"],
                                            collect,
                                            () => Consumers(root, gid, processOrResume),
                                            delegate () {
                                                string live = GenerationPath.RequireOwnedPlainDirectory(root, "versions/" + gid, false);
                                                if (GenerationFileIdentity.Capture(live)
                                                        != (string)ownership["directoryIdentity"])
                                                    throw new InvalidDataException(
                                                        "RETIREMENT_DIRECTORY_REPLACED");
                                                GenerationTree.Verify(live, gid,
                                                    (string)ownership["manifestSha256"],
                                                    true);
                                                CheckContents(live, ownership, false);
                                            }, interrupt);
                                    // Archiving can change slots and history, so cached reads are
                                    // dropped before deciding again.
                                    if (collect) ctx.Invalidate();
                                    if (archived == null)
                                        archived = Decision(root, gid, h,
                                            processOrResume, ctx);
                                    decision = archived;
                                }
                                if (decision == "ELIGIBLE_UNREFERENCED") {
                                    if (collect) {
                                        // Retire's result replaces the decision, and the context
                                        // is invalidated because versions and history may have
                                        // changed.
                                        decision = Retire(root, h, gid, store,
                                            ownership, record,
                                            processOrResume, interrupt, usage,
                                            ref absent);
                                        ctx.Invalidate();
                                        if (decision == "RETIRED" || decision
                                                == "ALREADY_RETIRED") {
                                            // Only a fresh retirement counts toward another pass;
                                            // ALREADY_RETIRED still runs Finish so an interrupted
                                            // cleanup resumes.
                                            if (decision == "RETIRED") ++updated;
                                            try {
                                                GenerationRetiredDirectories.Finish(
                                                    root, h, store, DetachedName,
                                                    ownership, usage, interrupt);
                                            } catch (Exception ex) {
                                                // I/O, data and access failures from Finish
                                                // downgrade the decision to
                                                // RETIRED_FILES_DIRECTORY_HELD with the message
                                                // kept; any other exception propagates.
                                                if (!(ex is IOException
                                                    || ex is InvalidDataException
                                                    || ex is UnauthorizedAccessException))
                                                    throw;
                                                decision =
                                                    "RETIRED_FILES_DIRECTORY_HELD";
                                                failure = ex.Message;
                                            }
                                        }
                                    } else {
                                        // Inspect mode labels eligible generations by cause: a
                                        // rolled-back publication, a rollback that never
                                        // published, or a superseded commit.
                                        decision = WasPublicationRolledBack(h)
                                            ? "ELIGIBLE_ROLLED_BACK_PUBLICATION"
                                            : h.LastState == "ROLLED_BACK"
                                            ? "ELIGIBLE_NEVER_PUBLISHED"
                                            : "ELIGIBLE_SUPERSEDED";
                                    }
                                }
                            }
                        } finally { if (reader != null) reader.Dispose(); }
                    }
                } catch (InvalidDataException ex) {
                    decision = "HOLD_OWNERSHIP_OR_CONTENT_CHANGED"; failure = ex.Message;
                } catch (IOException ex) {
                    decision = "HOLD_CLEANUP_INCOMPLETE"; failure = ex.Message;
                } catch (UnauthorizedAccessException ex) {
                    decision = "HOLD_ACCESS_DENIED"; failure = ex.Message;
                }
                decisions[gid] = decision;
                // checked makes an overflowing byte total throw instead of wrapping.
                checked { total += usage.ConfirmedPhysicalBytes; }
                unknownFiles += usage.UnknownFiles;
                var row = Row(
                    "generationId", gid, "attemptId", h.AttemptId,
                    "ownedDirectoryIdentity",
                    GenerationJson.String(info, "versionDirectoryIdentity", true),
                    "decision", decision,
                    "releasedLogicalBytes", usage.LogicalBytes,
                    "physicalReleasedBytes", collect ? (object)usage.PhysicalBytes : null,
                    "confirmedPhysicalBytes", usage.ConfirmedPhysicalBytes,
                    "physicalUnknownFiles", usage.UnknownFiles,
                    "removedDirectories", usage.RemovedDirectories,
                    "alreadyAbsentDirectories", usage.AlreadyAbsentDirectories,
                    "alreadyAbsentUncredited", absent, "failure", failure);
                // Later passes overwrite the row this generation got in an earlier pass.
                if (pass > 0 && historyIndex.TryGetValue(gid, out int existingIdx)) {
                    objects[existingIdx] = row;
                } else {
                    historyIndex[gid] = objects.Count;
                    objects.Add(row);
                }
            }
            if (updated == 0) break;
            ctx.Invalidate();
        }
        // Every entry under versions that got no decision, files included since
        // GetFileSystemEntries lists both, gets a residual code: current, rollback slot, or held
        // for lack of proof. Names that are not valid ids are reported as "<unknown>".
        Dictionary<string, GenerationRollbackSlotProof> slots = ctx.GetSlots();
        GenerationAuthorityDecision authority = ctx.GetCurrent();
        string versions = GenerationPath.RequireOwnedPlainDirectory(root, "versions", false);
        foreach (string entry in Directory.GetFileSystemEntries(versions)) {
            string gid = Path.GetFileName(entry);
            if (decisions.ContainsKey(gid)) continue;
            string residual = authority.Allowed && authority.GenerationId == gid ? "KEEP_CURRENT"
                : slots.ContainsKey(gid) ? "KEEP_ORIGINAL_ROLLBACK_SLOT"
                : "HOLD_NO_UNPUBLISHED_OWNERSHIP_PROOF";
            objects.Add(Row("generationId", Gid.IsMatch(gid) ? gid : "<unknown>",
                "decision", residual));
        }
        // The total physical release is reported only when collecting and no file had an unknown
        // physical size; the confirmed total and unknown count are always included.
        return GenerationJson.Canonical(Row("scope", "owned-unreferenced-generations",
            "objects", objects,
            "physicalReleasedBytes", collect && unknownFiles == 0 ? (object)total : null,
            "confirmedPhysicalBytes", total, "physicalUnknownFiles", unknownFiles));
    }

    /// <summary>
    /// Writes the marker if absent, then requires its contents to equal expected. Repeating with
    /// the same text succeeds, while an existing marker with different text throws
    /// RETIREMENT_MARKER_CONFLICT.
    /// </summary>
    static void BindMarker(string store, string file, string expected) {
        string path = Path.Combine(store, file);
        if (!GenerationPath.RequirePlainFileOrAbsent(path))
            GenerationDurableFile.PublishNewText(store, path, expected);
        if (GenerationDurableFile.ObserveStagedText(path).Payload != expected)
            throw new InvalidDataException("RETIREMENT_MARKER_CONFLICT");
    }

    /// <summary>
    /// Resumable retirement driven by markers in the store; info is the parsed ownership record and
    /// ownership its observed staged text. A completion marker means done; a missing detached
    /// directory means the rename has not happened; otherwise deletion resumes from the detached
    /// copy. Interrupt stages are "intent", "detached" and "file-released".
    /// </summary>
    static string Retire(string root, GenerationAttemptInspection h, string gid,
            string store, Dictionary<string, object> info, GenerationStagedText ownership,
            Func<string> check, Action<string> interrupt, RetirementDiskUsage usage,
            ref int absent) {
        string version = GenerationPath.UnderRoot(root, "versions/" + gid);
        string detached = Path.Combine(store, DetachedName);
        string directoryIdentity = GenerationJson.String(info, "directoryIdentity", true);
        // The same text is used for the intent and completion markers, binding the ownership hash
        // and identity, the terminal receipt hash and the directory identity, so a resumed run can
        // prove it continues this retirement.
        string completion = GenerationJson.Canonical(Row(
            "ownershipSha256", ownership.Sha256,
            "ownershipIdentity", ownership.Identity,
            "terminalSha256", h.LastReceiptSha256,
            "directoryIdentity", directoryIdentity));
        // A completion marker with matching text returns ALREADY_RETIRED; with other text it
        // throws.
        if (GenerationPath.RequirePlainFileOrAbsent(Path.Combine(store, CompleteName))) {
            if (GenerationDurableFile.ObserveStagedText(
                    Path.Combine(store, CompleteName)).Payload != completion)
                throw new InvalidDataException("RETIREMENT_COMPLETION_CONFLICT");
            return "ALREADY_RETIRED";
        }

        // Before the rename, the live directory must still be the recorded object with verified
        // manifest and exact contents, the intent marker is bound, and the decision is re-taken
        // with fresh reads.
        if (!GenerationPath.TryRequireOwnedPlainDirectory(store, DetachedName)) {
            string live = GenerationPath.RequireOwnedPlainDirectory(
                root, "versions/" + gid, false);
            if (GenerationFileIdentity.Capture(live) != directoryIdentity)
                throw new InvalidDataException("RETIREMENT_DIRECTORY_REPLACED");
            GenerationTree.Verify(live, gid,
                GenerationJson.String(info, "manifestSha256", true), true);
            CheckContents(live, info, false);
            BindMarker(store, IntentName, completion);
            if (interrupt != null) interrupt("intent");
            if (Decision(root, gid, h, check) != "ELIGIBLE_UNREFERENCED")
                return "HOLD_CHANGED_AT_RECHECK";
            // The identity is checked again after the recheck, right before renaming.
            if (GenerationFileIdentity.Capture(live) != directoryIdentity)
                throw new InvalidDataException("RETIREMENT_DIRECTORY_CHANGED");
            // The detached name must be absent immediately before the rename.
            GenerationPath.RequireAbsentPath(store, DetachedName);
            var parentLeases = new List<IDisposable>();
            try {
                // The chain from root to the store and the live directory's parent stay pinned
                // during the rename and are released in reverse order of opening.
                PinToRoot(root, store, parentLeases);
                parentLeases.Add(GenerationFileIdentity.OpenPinnedDirectory(
                    Path.GetDirectoryName(live)));
                using (SafeFileHandle parent = GenerationFileIdentity.OpenPinnedDirectory(store)) {
                    GenerationFileIdentity.RenameRetiredDirectory(live,
                        directoryIdentity, parent, DetachedName);
                }
            } finally {
                for (int i = parentLeases.Count - 1; i >= 0; --i)
                    parentLeases[i].Dispose();
            }
            if (interrupt != null) interrupt("detached");
        }
        // Both the fresh and the resumed path meet here: the intent marker must carry this
        // completion text and the detached directory must be the recorded object.
        if (GenerationDurableFile.ObserveStagedText(
                Path.Combine(store, IntentName)).Payload != completion
            || GenerationFileIdentity.Capture(detached) != directoryIdentity) {
            throw new InvalidDataException("RETIREMENT_INTENT_IDENTITY_MISMATCH");
        }
        // A directory that reappears at versions/<gid> after detaching holds rather than deleting
        // anything.
        if (GenerationPath.TryRequireOwnedPlainDirectory(root, "versions/" + gid))
            return "HOLD_REUSED_VERSION_NAME";
        // A second fresh decision before any file is deleted; anything other than eligible stops
        // with nothing released.
        if (Decision(root, gid, h, check) != "ELIGIBLE_UNREFERENCED")
            return "HOLD_CHANGED_BEFORE_RELEASE";
        var leases = new List<IDisposable>();
        try {
            // The detached directory and each recorded subdirectory stay pinned while files are
            // deleted.
            PinToRoot(root, detached, leases);
            var directories = GenerationJson.Object(info, "directories");
            foreach (string relative in directories.Keys) {
                leases.Add(GenerationFileIdentity.OpenPinnedDirectory(
                    GenerationPath.RequireOwnedPlainDirectory(
                        detached, relative, false)));
            }
            // Missing files are allowed because an interrupted run may already have deleted some;
            // extra or changed files still throw.
            CheckContents(detached, info, true);
            var files = GenerationJson.Array(info, "files");
            // Parallel deletion runs only without an interrupt hook and with more than one file;
            // otherwise the sequential path can report "file-released" after each file.
            if (interrupt == null && files.Length > 1) {
                int fileCount = files.Length;
                var paths = new string[fileCount];
                var fileIdentities = new string[fileCount];
                var fileBytes = new long[fileCount];
                var fileShas = new string[fileCount];
                for (int i = 0; i < fileCount; i++) {
                    var p = (Dictionary<string, object>)files[i];
                    paths[i] = GenerationPath.UnderRoot(detached,
                        GenerationJson.String(p, "path", true));
                    fileIdentities[i] = GenerationJson.String(p, "identity", true);
                    fileBytes[i] = Convert.ToInt64(p["bytes"], CultureInfo.InvariantCulture);
                    fileShas[i] = GenerationJson.String(p, "sha256", true);
                }
                var deleteOrder = new int[fileCount];
                for (int i = 0; i < fileCount; i++) deleteOrder[i] = i;
                // Largest files are deleted first, ties by manifest index. Example: sizes [10, 50,
                // 50] give order [1, 2, 0].
                Array.Sort(deleteOrder, (a, b) => {
                    int cmp = fileBytes[b].CompareTo(fileBytes[a]);
                    return cmp != 0 ? cmp : a.CompareTo(b);
                });
                int nextIdx = -1;
                int localAbsent = 0;
                Exception firstErr = null;
                object usageLock = new object();
                // Thread count uses the same 2..8 clamp of processor count, capped at the file
                // count.
                int threadCount = Math.Min(fileCount,
                    Math.Max(2, Math.Min(8, Environment.ProcessorCount)));
                var threads = new Thread[threadCount];
                for (int t = 0; t < threadCount; t++) {
                    threads[t] = new Thread(() => {
                        while (true) {
                            if (Volatile.Read(ref firstErr) != null) return;
                            // nextIdx starts at -1 so the first Increment yields slot 0; each slot
                            // is handed to exactly one thread.
                            int slot = Interlocked.Increment(ref nextIdx);
                            if (slot >= fileCount) return;
                            int i = deleteOrder[slot];
                            try {
                                string id;
                                // A file already gone is counted as absent without credit rather
                                // than treated as an error.
                                if (!GenerationPath.TryGetPlainFileIdentity(paths[i], out id)) {
                                    Interlocked.Increment(ref localAbsent);
                                    continue;
                                }
                                var fileUsage = new RetirementDiskUsage();
                                // The current identity must equal the recorded one and the delete
                                // helper must confirm the exact file; either failure throws.
                                if (id != fileIdentities[i]
                                    || !GenerationFileIdentity.DeleteExistingRetiredFile(
                                        paths[i], id, fileBytes[i], fileShas[i], fileUsage))
                                    throw new InvalidDataException("RETIREMENT_EXACT_FILE_CHANGED");
                                // Each file's usage is measured separately and merged under the
                                // lock; an unknown physical size marks the total unknown instead
                                // of crediting this file.
                                lock (usageLock) {
                                    if (fileUsage.UnknownFiles != 0)
                                        usage.MarkUnknown();
                                    else
                                        usage.Released(fileBytes[i], fileUsage.PhysicalBytes);
                                }
                            } catch (Exception ex) {
                                Interlocked.CompareExchange(ref firstErr, ex, null);
                                return;
                            }
                        }
                    });
                    threads[t].IsBackground = true;
                    threads[t].Start();
                }
                // All threads are joined before the first stored error is rethrown, so no deletion
                // is still running when Retire returns.
                for (int t = 0; t < threadCount; t++) threads[t].Join();
                absent += localAbsent;
                if (firstErr != null) throw firstErr;
            } else {
                foreach (object o in files) {
                    var file = (Dictionary<string, object>)o;
                    string path = GenerationPath.UnderRoot(detached, GenerationJson.String(file, "path", true));
                    string id;
                    if (!GenerationPath.TryGetPlainFileIdentity(path, out id)) { ++absent; continue; }
                    long bytes = Convert.ToInt64(file["bytes"], CultureInfo.InvariantCulture);
                    if (id != GenerationJson.String(file, "identity", true)
                        || !GenerationFileIdentity.DeleteExistingRetiredFile(path, id, bytes,
                            GenerationJson.String(file, "sha256", true), usage))
                        throw new InvalidDataException("RETIREMENT_EXACT_FILE_CHANGED");
                    if (interrupt != null) interrupt("file-released");
                }
            }
            // A final check with missing files allowed, then the completion marker records that
            // this retirement finished.
            CheckContents(detached, info, true);
            BindMarker(store, CompleteName, completion);
            return "RETIRED";
        } finally {
            for (int i = leases.Count - 1; i >= 0; --i) leases[i].Dispose();
        }
    }

    /// <summary>
    /// Walks parent names from directory up to root, comparing case-insensitively; running out of
    /// parents first throws RETIREMENT_CONTAINMENT. Pins are opened root first, then downward, so
    /// callers release them in reverse. Example: root C:\r and directory C:\r\a\b pin C:\r, C:\r\a,
    /// C:\r\a\b; a directory equal to root pins only the root.
    /// </summary>
    internal static void PinToRoot(string root, string directory,
            List<IDisposable> leases) {
        var chain = new Stack<string>();
        for (string cur = directory;
             !string.Equals(cur, root, StringComparison.OrdinalIgnoreCase);
             cur = Path.GetDirectoryName(cur)) {
            if (string.IsNullOrEmpty(cur)) throw new InvalidDataException(
                "RETIREMENT_CONTAINMENT");
            chain.Push(cur);
        }
        leases.Add(GenerationFileIdentity.OpenPinnedDirectory(root));
        while (chain.Count > 0)
            leases.Add(GenerationFileIdentity.OpenPinnedDirectory(chain.Pop()));
    }

    /// <summary>
    /// Every recorded subdirectory must keep its identity, and every entry found in the top
    /// directory or a recorded subdirectory, other than recorded subdirectories, must be a recorded
    /// file with the same identity and length. Recorded files not found throw unless allowMissing;
    /// expected paths are keyed case-insensitively and a duplicate path throws on Add.
    /// </summary>
    static void CheckContents(string directory, Dictionary<string, object> info,
            bool allowMissing) {
        var expected = new Dictionary<string, Dictionary<string, object>>(
            StringComparer.OrdinalIgnoreCase);
        foreach (object o in GenerationJson.Array(info, "files")) {
            var row = (Dictionary<string, object>)o;
            expected.Add(GenerationJson.String(row, "path", true), row);
        }
        var directories = GenerationJson.Object(info, "directories");
        foreach (KeyValuePair<string, object> child in directories) {
            if (GenerationFileIdentity.Capture(GenerationPath.RequireOwnedPlainDirectory(
                    directory, child.Key, false)) != (string)child.Value)
                throw new InvalidDataException("RETIREMENT_CHILD_DIRECTORY_CHANGED");
        }
        var directoryRelatives = new List<string>(directories.Keys);
        // The empty relative path stands for the top directory itself.
        directoryRelatives.Add("");
        // Collect files that are not declared; parallel-check them if numerous.
        var observedFiles = new List<Tuple<string, string>>();
        foreach (string relative in directoryRelatives) {
            string directoryPath = relative == ""
                ? directory : GenerationPath.RequireOwnedPlainDirectory(directory, relative, false);
            GenerationFileIdentity.RequireNoRetiredDirectoryStreams(directoryPath);
            foreach (string entry in Directory.GetFileSystemEntries(directoryPath)) {
                string r = (relative == "" ? "" : relative + "/") + Path.GetFileName(entry);
                // Entries that are recorded directories are skipped; an unrecorded subdirectory is
                // treated as a file and fails the lookup.
                if (directories.ContainsKey(r)) continue;
                observedFiles.Add(Tuple.Create(r, entry));
            }
        }
        // At eight or more entries, the dictionary lookups and removals stay on the calling
        // thread, since Dictionary is not safe for concurrent writes, and only identity and length
        // comparisons run in parallel.
        if (observedFiles.Count >= 8) {
            // Resolve declared rows on caller thread; compare observed in parallel.
            var rowsToCheck = new Dictionary<string, object>[observedFiles.Count];
            for (int i = 0; i < observedFiles.Count; ++i) {
                Dictionary<string, object> row;
                if (!expected.TryGetValue(observedFiles[i].Item1, out row))
                    throw new InvalidDataException("RETIREMENT_EXTRA_OR_CHANGED_CONTENT");
                rowsToCheck[i] = row;
                // Removing each observed path marks it seen, so whatever remains in expected
                // afterwards was not found.
                expected.Remove(observedFiles[i].Item1);
            }
            Exception firstError = null;
            var parallel = new ParallelOptions {
                MaxDegreeOfParallelism = Math.Min(observedFiles.Count, Math.Max(2, Math.Min(8, Environment.ProcessorCount))),
            };
            Parallel.For(0, observedFiles.Count, parallel, delegate (int i, ParallelLoopState st) {
                if (Volatile.Read(ref firstError) != null) {
                    st.Stop();
                    return;
                }
                try {
                    string path = observedFiles[i].Item2;
                    var row = rowsToCheck[i];
                    if (GenerationFileIdentity.CaptureImmutableFile(path)
                            != GenerationJson.String(row, "identity", true)
                        || new FileInfo(path).Length != Convert.ToInt64(row["bytes"],
                            CultureInfo.InvariantCulture))
                        throw new InvalidDataException("RETIREMENT_EXTRA_OR_CHANGED_CONTENT");
                } catch (Exception ex) {
                    Interlocked.CompareExchange(ref firstError, ex, null);
                    st.Stop();
                }
            });
            if (firstError != null) ExceptionDispatchInfo.Capture(firstError).Throw();
        } else {
            // Fewer than eight entries are checked sequentially with the same lookup, identity and
            // length rules.
            foreach (var pair in observedFiles) {
                Dictionary<string, object> row;
                if (!expected.TryGetValue(pair.Item1, out row)
                    || GenerationFileIdentity.CaptureImmutableFile(pair.Item2)
                        != GenerationJson.String(row, "identity", true)
                    || new FileInfo(pair.Item2).Length != Convert.ToInt64(
                        row["bytes"], CultureInfo.InvariantCulture))
                    throw new InvalidDataException("RETIREMENT_EXTRA_OR_CHANGED_CONTENT");
                expected.Remove(pair.Item1);
            }
        }
        if (!allowMissing && expected.Count != 0)
            throw new InvalidDataException("RETIREMENT_CONTENT_MISSING");
    }

    // Query-scoped memo for bulk decision cycle — one object for all history scans
    // within a single Describe/Run call.  Nothing persists across queries.
    internal sealed class RetirementScanContext {
        readonly string root;
        /// <summary>
        /// Each cached value stays null until its getter first loads it; Invalidate clears them
        /// all.
        /// </summary>
        GenerationAuthorityDecision current;
        Dictionary<string, GenerationRollbackSlotProof> slots;
        List<GenerationAttemptInspection> terminal;
        List<GenerationAttemptInspection> allHistory;
        GenerationAttemptInspection activeJournal;
        /// <summary>
        /// A separate flag records that the active journal was loaded, independent of the value the
        /// inspection returned.
        /// </summary>
        bool activeJournalLoaded;
        public RetirementScanContext(string root) { this.root = root; }

        public void Invalidate() {
            current = null; slots = null; terminal = null;
            allHistory = null; activeJournal = null; activeJournalLoaded = false;
        }

        public GenerationAuthorityDecision GetCurrent() {
            if (current == null)
                current = GenerationAuthority.InspectForObservation(root);
            return current;
        }

        public Dictionary<string, GenerationRollbackSlotProof> GetSlots() {
            if (slots == null)
                slots = GenerationRollbackSlot.ValidateNamespace(root);
            return slots;
        }

        public List<GenerationAttemptInspection> GetTerminal() {
            if (terminal == null)
                terminal = GenerationRetirement.TerminalHistory(root);
            return terminal;
        }

        /// <summary>
        /// Built from the cached terminal list plus closed history; Describe copies the returned
        /// list before iterating.
        /// </summary>
        public List<GenerationAttemptInspection> GetAllHistory() {
            if (allHistory == null) {
                var all = new List<GenerationAttemptInspection>(GetTerminal());
                all.AddRange(GenerationClosedHistory.Read(root));
                allHistory = all;
            }
            return allHistory;
        }

        public GenerationAttemptInspection GetActiveJournal(
                GenerationAuthorityDecision cur) {
            // The first call's pointer determines the cached journal; later calls return it
            // whatever decision they pass, until Invalidate.
            if (!activeJournalLoaded) {
                string attempt = GenerationJson.String(
                    GenerationJson.ParseObject(cur.PointerPayload),
                    "publishedAttemptId", true);
                activeJournal = GenerationJournal.Inspect(GenerationPath.UnderRoot(
                    root, "install/transactions/" + attempt));
                activeJournalLoaded = true;
            }
            return activeJournal;
        }
    }
}
