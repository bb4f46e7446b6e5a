/*
 * Decides, for each version directory that a terminal install attempt recorded as created, whether
 * it must be kept, held or can be retired, and under Run it also removes the directory.
 * RecordCreated writes an ownership record into the attempt's private-staging store and binds the
 * record's identity and hash into the ready objects. Describe walks terminal and closed history
 * and uses Ready to pick attempts that carry that proof. It re-reads the bound record and asks
 * Decision, which checks active authority, rollback slots, pointer history and consumers. For
 * eligible directories under collect, Retire brackets the work with intent and complete markers so
 * an interrupted run resumes: it renames the version into a detached directory, then deletes the
 * exact recorded files. Inspect holds the root mutex and only reports; Run holds the root lease
 * and collects; both return a canonical JSON report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

internal static class GenerationRetirement
{
    /// <summary>
    /// File names inside an attempt's private-staging store: the ownership record is written once
    /// by RecordCreated, the intent and complete markers bracket a retirement, and the detached
    /// name is the directory a retired version is renamed to.
    /// </summary>
    private const string OwnershipName = "retirement-ownership-v1.json";
    private const string IntentName = "retirement-intent-v1.json";
    private const string CompleteName = "retirement-complete-v1.json";
    private const string DetachedName = "retired-version-v1";
    /// <summary>
    /// Generation ids must be "sha256-" followed by exactly 64 lowercase hex digits; \z, unlike $,
    /// also rejects a trailing newline.
    /// </summary>
    private static readonly Regex Gid = new Regex("^" + "sha256" + "-[0-9a-f]{64}\\z");

    /// <summary>
    /// Builds a dictionary from alternating key/value arguments, so Row("a", 1, "b", 2) gives {a:1,
    /// b:2}. Keys must be strings because of the cast, and a repeated key makes Add throw.
    /// </summary>
    private static Dictionary<string, object> Row(params object[] pairs)
    {
        var result = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) result.Add((string)pairs[i], pairs[i + 1]);
        return result;
    }

    /// <summary>
    /// Resolves the private-staging directory of one attempt under
    /// install/transactions/&lt;attempt&gt;.
    /// </summary>
    private static string Store(string root, string attempt)
    {
        return GenerationPath.RequireOwnedPlainDirectory(root, "install/transactions/" + attempt + "/private-staging", false);
    }

    /// <summary>
    /// Captures the identity of each manifest-declared directory. For each manifest file it records
    /// identity, length and the manifest's hash, and the manifest itself is hashed from disk. The
    /// record is published into the attempt's store, then re-observed so that its on-disk identity
    /// and SHA-256 go into ready. Ready and ReadBoundOwnership later require these stored values to
    /// match exactly.
    /// </summary>
    internal static void RecordCreated(
        string root,
        string attempt,
        string gid,
        string manifestHash,
        Dictionary<string, object> ready)
    {
        string version = GenerationPath.RequireOwnedPlainDirectory(root, "versions/" + gid, false);
        string manifest = Path.Combine(version, "generation-manifest.json");
        Dictionary<string, object> manifestObject = GenerationJson.ParseObject(GenerationDurableFile.ObserveStagedText(manifest).Payload);
        var files = new List<object>();
        var directories = new Dictionary<string, object>();
        foreach (object item in GenerationJson.Array(manifestObject, "directories"))
        {
            // Backslashes become forward slashes so these keys match the '/'-joined relative paths
            // that CheckContents builds while enumerating.
            string relative = GenerationPath.Relative((string)item).Replace('\\', '/');
            directories.Add(relative, GenerationFileIdentity.Capture(GenerationPath.RequireOwnedPlainDirectory(version, relative, false)));
        }
        foreach (Dictionary<string, object> file in GenerationJson.Array(manifestObject, "files"))
        {
            string relative = GenerationPath.Relative(GenerationJson.String(file, "relativePath", true)).Replace('\\', '/');
            string path = GenerationPath.UnderRoot(version, relative);
            files.Add(FileRow(path, relative, GenerationJson.String(file, "sha256", true)));
        }
        // The manifest is not listed in its own files array, so it is added here. Without this
        // row, CheckContents would reject it as extra content.
        files.Add(FileRow(manifest, "generation-manifest.json", GenerationHash.File(manifest)));
        string store = Store(root, attempt);
        string record = Path.Combine(store, OwnershipName);
        Dictionary<string, object> ownership = Row(
            "recordKind", "unpublished_version_ownership_v1",
            "attemptId", attempt,
            "generationId", gid,
            "manifestSha256", manifestHash,
            "rootIdentity", GenerationFileIdentity.Capture(root),
            "directoryIdentity", GenerationFileIdentity.Capture(version),
            "directories", directories,
            "files", files);
        GenerationDurableFile.PublishNewText(store, record, GenerationJson.Canonical(ownership));
        // Re-reading after publishing binds ready to the bytes actually on disk, not to the
        // in-memory payload.
        GenerationStagedText bound = GenerationDurableFile.ObserveStagedText(record);
        ready["retirementOwnershipIdentityV1"] = bound.Identity;
        ready["retirementOwnershipSha256V1"] = bound.Sha256;
    }

    /// <summary>
    /// "bytes" is the length at capture time. sha256 is the caller's expected hash and is not
    /// recomputed here; deletion in Retire later checks both.
    /// </summary>
    private static Dictionary<string, object> FileRow(string path, string relative, string expectedSha256)
    {
        return Row("path", relative,
            "identity", GenerationFileIdentity.CaptureImmutableFile(path),
            "bytes", new FileInfo(path).Length,
            "sha256", expectedSha256);
    }

    /// <summary>
    /// Returns every attempt under the transactions namespace. It throws if the namespace is
    /// missing, corrupt or retryable, or if any single attempt is not terminal, is corrupt or is
    /// retryable, so no retirement decision is made while an attempt might still be recovered.
    /// </summary>
    internal static List<GenerationAttemptInspection> TerminalHistory(string root)
    {
        GenerationTransactionNamespaceInspection namespaceInspection = GenerationJournal.InspectTransactionNamespace(root);
        if (!namespaceInspection.Exists || namespaceInspection.Corrupt || namespaceInspection.Retryable)
            throw new InvalidDataException("RETIREMENT_HISTORY_UNKNOWN");
        var terminal = new List<GenerationAttemptInspection>();
        foreach (string directory in namespaceInspection.Attempts)
        {
            GenerationAttemptInspection attempt = GenerationJournal.Inspect(directory);
            if (!attempt.Terminal || attempt.Corrupt || attempt.Retryable)
                throw new InvalidDataException("RETIREMENT_RECOVERY_ELIGIBLE_OR_UNKNOWN");
            terminal.Add(attempt);
        }
        return terminal;
    }

    /// <summary>
    /// Only ROLLED_BACK and COMMITTED attempts qualify. The loop keeps the last CANDIDATE_READY
    /// receipt's objects. Null is returned unless adoption was a same-volume directory rename and
    /// an ownership hash was bound, and every caller skips or rejects such attempts.
    /// </summary>
    private static Dictionary<string, object> Ready(GenerationAttemptInspection attempt)
    {
        if (attempt.LastState != "ROLLED_BACK" && attempt.LastState != "COMMITTED") return null;
        Dictionary<string, object> objects = null;
        foreach (Dictionary<string, object> receipt in attempt.Receipts)
            if (GenerationJson.String(receipt, "state", true) == "CANDIDATE_READY")
                objects = GenerationJson.Object(receipt, "objects");
        if (objects == null
            || GenerationJson.String(objects, "adoption", false) != "same_volume_directory_rename"
            || !objects.ContainsKey("retirementOwnershipSha256V1")) return null;
        return objects;
    }

    internal static Dictionary<string, object> OriginalOwnership(string root, string gid, GenerationAttemptInspection owner)
    {
        Dictionary<string, object> ready = Ready(owner);
        if (ready == null) throw new InvalidDataException("RETIREMENT_CREATION_PROOF_MISSING");
        // The store is the owner attempt directory's private-staging folder. The attempt directory
        // itself must be a plain directory.
        string store = GenerationPath.RequireOwnedPlainDirectory(GenerationPath.RequirePlainDirectory(owner.Directory), "private-staging", false);
        GenerationStagedText record;
        return ReadBoundOwnership(root, gid, store, owner, ready, out record);
    }

    /// <summary>
    /// Two layers of binding. The record on disk must have the identity and hash stored in the
    /// journal's ready objects, and its payload must name this attempt, this generation, the
    /// current root identity and the version directory identity that ready recorded. The record is
    /// returned through out so that Retire can bind its markers to it.
    /// </summary>
    private static Dictionary<string, object> ReadBoundOwnership(
        string root,
        string gid,
        string store,
        GenerationAttemptInspection attempt,
        Dictionary<string, object> ready,
        out GenerationStagedText record)
    {
        record = GenerationDurableFile.ObserveStagedText(Path.Combine(store, OwnershipName));
        if (record.Identity != GenerationJson.String(ready, "retirementOwnershipIdentityV1", true)
            || record.Sha256 != GenerationJson.String(ready, "retirementOwnershipSha256V1", true))
            throw new InvalidDataException("RETIREMENT_OWNERSHIP_CHANGED");
        Dictionary<string, object> ownership = GenerationJson.ParseObject(record.Payload);
        if (GenerationJson.String(ownership, "recordKind", true) != "unpublished_version_ownership_v1"
            || GenerationJson.String(ownership, "attemptId", true) != attempt.AttemptId
            || GenerationJson.String(ownership, "generationId", true) != gid
            || GenerationJson.String(ownership, "rootIdentity", true) != GenerationFileIdentity.Capture(root)
            || GenerationJson.String(ownership, "directoryIdentity", true) != GenerationJson.String(ready, "versionDirectoryIdentity", true))
            throw new InvalidDataException("RETIREMENT_OWNERSHIP_BINDING");
        return ownership;
    }

    /// <summary>
    /// Returns the ownership of the first history attempt (terminal first, then closed) whose ready
    /// versionPath is versions/&lt;gid&gt;. That attempt's last receipt must carry a new pointer
    /// whose hash, attempt id, generation and manifest hash all agree with the ownership record, or
    /// it throws. Null means no attempt created this version.
    /// </summary>
    internal static Dictionary<string, object> HistoricalReaderOwnership(string root, string gid)
    {
        List<GenerationAttemptInspection> history = TerminalHistory(root);
        history.AddRange(GenerationClosedHistory.Read(root));
        foreach (GenerationAttemptInspection attempt in history)
        {
            Dictionary<string, object> ready = Ready(attempt);
            if (ready == null || GenerationJson.String(ready, "versionPath", true).Replace('\\', '/') != "versions/" + gid)
                continue;
            string store = GenerationPath.RequireOwnedPlainDirectory(GenerationPath.RequirePlainDirectory(attempt.Directory), "private-staging", false);
            GenerationStagedText ownershipRecord;
            Dictionary<string, object> ownership = ReadBoundOwnership(root, gid, store, attempt, ready, out ownershipRecord);
            string pointer = GenerationJson.String(attempt.LastReceipt, "newPointerPayload", true);
            Dictionary<string, object> pointerObject = GenerationJson.ParseObject(pointer);
            if (GenerationHash.Text(pointer) != GenerationJson.String(attempt.LastReceipt, "newPointerSha256", true)
                || GenerationJson.String(pointerObject, "publishedAttemptId", true) != attempt.AttemptId
                || GenerationJson.String(pointerObject, "generationId", true) != gid
                || GenerationJson.String(pointerObject, "generationManifestSha256", true)
                    != GenerationJson.String(ownership, "manifestSha256", true))
                throw new InvalidDataException("RETIREMENT_HISTORY_READER_BINDING");
            return ownership;
        }
        return null;
    }

    /// <summary>
    /// Separates rollbacks that reached a PUBLISH_INTENT receipt from those that did not; Describe
    /// reports the latter as ELIGIBLE_NEVER_PUBLISHED.
    /// </summary>
    private static bool WasPublicationRolledBack(GenerationAttemptInspection attempt)
    {
        return attempt.LastState == "ROLLED_BACK"
            && attempt.Receipts.Exists(row => GenerationJson.String(row, "state", true) == "PUBLISH_INTENT");
    }

    /// <summary>
    /// Null means no hold, and it is returned at once for attempts not rolled back from
    /// publication. Otherwise integration intent history or a repairRequired flag holds. Closed
    /// published rollbacks need ready active authority and closed material history. All others must
    /// verify as RolledBackExact and have a restored pointer hash equal to the old one. For
    /// exact-old-authority recovery, the install receipt must match the initial one. Any
    /// InvalidDataException inside the try becomes HOLD_ROLLBACK_AUTHORITY.
    /// </summary>
    private static string RequirePublicationRollback(string root, GenerationAttemptInspection attempt)
    {
        if (!WasPublicationRolledBack(attempt)) return null;
        Dictionary<string, object> final = GenerationJson.Object(attempt.LastReceipt, "objects");
        if (GenerationSystemIntegrationProtocol.HasIntentHistory(attempt)
            || final.ContainsKey("repairRequired")) return "HOLD_ROLLBACK_INTEGRATION_REPAIR";
        try
        {
            if (GenerationClosedHistory.IsClosedPublishedRollback(attempt))
            {
                GenerationAuthorityDecision closedAuthority = GenerationAuthority.InspectForObservation(root);
                if (!closedAuthority.Allowed || closedAuthority.Code != "ACTIVE_GENERATION_READY")
                    return "HOLD_ROLLBACK_AUTHORITY";
                GenerationMaterialRetention.RequireClosedMaterialHistory(root, attempt, closedAuthority);
                return null;
            }
            if (GenerationRecovery.VerifyExactAttemptOutcome(root, attempt.AttemptId, true, true)
                != GenerationExactAttemptOutcome.RolledBackExact)
                return "HOLD_ROLLBACK_AUTHORITY";
            // The first receipt is read as the prepared receipt, which carries the initial old
            // install receipt hash compared below.
            Dictionary<string, object> prepared = GenerationJson.Object(attempt.Receipts[0], "objects");
            if (GenerationJson.String(final, "activePointerSha256", false)
                != GenerationJson.String(attempt.LastReceipt, "oldPointerSha256", false))
                return "HOLD_ROLLBACK_POINTER_PROOF";
            if (GenerationJson.String(final, "recovery", false)
                    == "failed_new_generation_restored_exact_old_authority"
                && GenerationJson.String(final, "installReceiptSha256", false)
                    != GenerationJson.String(prepared, "initialOldInstallReceiptSha256", false))
                return "HOLD_ROLLBACK_RECEIPT_PROOF";
            // Every PUBLISH_INTENT receipt holding a launcher pointer intent must have its
            // restoration proven; a throw from RequireRestoredHistory ends in the catch below.
            foreach (Dictionary<string, object> receipt in attempt.Receipts)
            {
                if (GenerationJson.String(receipt, "state", true) != "PUBLISH_INTENT")
                    continue;
                Dictionary<string, object> intent = GenerationJson.Object(receipt, "objects");
                if (GenerationLauncherPointerSwitch.HasIntent(intent))
                    GenerationLauncherPointerSwitch.RequireRestoredHistory(root, intent, final);
            }
            return null;
        }
        catch (InvalidDataException) { return "HOLD_ROLLBACK_AUTHORITY"; }
    }

    /// <summary>
    /// A null or empty pointer payload counts as not naming gid, without any parsing.
    /// </summary>
    private static bool NamesGeneration(string raw, string gid)
    {
        return !String.IsNullOrEmpty(raw) && GenerationJson.String(GenerationJson.ParseObject(raw), "generationId", true) == gid;
    }

    /// <summary>
    /// The order of checks sets the result. Active authority must be ready, and the current
    /// generation is kept. Rollback-slot entries are kept and labelled by whether the current
    /// committed attempt's old pointer names gid. Any old pointer in terminal history naming gid
    /// keeps it. Another attempt's new pointer naming gid holds unless adoption is settled. Only
    /// then are consumers checked. Retire calls this again after the intent marker and before
    /// release, so any change between steps becomes a hold.
    /// </summary>
    private static string Decision(
        string root,
        string gid,
        GenerationAttemptInspection owner,
        Func<string> processOrResume)
    {
        GenerationAuthorityDecision authority = GenerationAuthority.InspectForObservation(root);
        if (!authority.Allowed || authority.Code != "ACTIVE_GENERATION_READY") return "HOLD_ACTIVE_AUTHORITY";
        if (authority.GenerationId == gid) return "KEEP_CURRENT";
        if (GenerationRollbackSlot.ValidateNamespace(root).ContainsKey(gid))
        {
            // The attempt behind the active pointer is found through the pointer's
            // publishedAttemptId, and it must be a terminal commit.
            string currentAttempt = GenerationJson.String(
                GenerationJson.ParseObject(authority.PointerPayload),
                "publishedAttemptId", true);
            GenerationAttemptInspection current = GenerationJournal.Inspect(
                GenerationPath.UnderRoot(root, "install/transactions/" + currentAttempt));
            if (!current.Terminal || current.LastState != "COMMITTED") return "HOLD_ACTIVE_AUTHORITY";
            if (GenerationClosedHistory.PointerGeneration(current.LastReceipt, "oldPointerPayload") == gid)
                return "KEEP_CURRENT_COMMIT_ROLLBACK_SLOT";
            return "KEEP_ORIGINAL_ROLLBACK_SLOT";
        }
        foreach (GenerationAttemptInspection attempt in TerminalHistory(root))
        {
            if (attempt.Receipts.Exists(row => NamesGeneration(GenerationJson.String(row, "oldPointerPayload", false), gid)))
                return "KEEP_OLD_POINTER";
            if (attempt.AttemptId != owner.AttemptId
                && attempt.Receipts.Exists(row => NamesGeneration(GenerationJson.String(row, "newPointerPayload", false), gid))
                && !GenerationClosedHistory.IsSettledAdoption(root, gid, owner, attempt, authority))
                return "HOLD_OTHER_ATTEMPT";
        }
        // Consumers returns null when nothing references gid, which makes the version eligible.
        return Consumers(root, gid, processOrResume) ?? "ELIGIBLE_UNREFERENCED";
    }

    /// <summary>
    /// Checks in order: other generations sharing this one's runtime or images, launcher pointer
    /// targets (active, then fallback), unrecognised top-level directories, the process-or-download
    /// callback, and finally recorded consumer references. A null callback holds, so callers must
    /// supply one to ever reach eligibility.
    /// </summary>
    private static string Consumers(string root, string gid, Func<string> processOrResume)
    {
        string disposition = SharedComponentOwnerDisposition(root, gid, "KEEP_COMPONENT_OWNER");
        if (disposition != null) return disposition;
        try
        {
            // The pointer checks are skipped when install/launcher-pointer is absent. The trailing
            // "/" in the prefix stops versions/<gid> from matching a longer name, and the
            // comparison ignores case.
            if (GenerationPath.TryRequireOwnedPlainDirectory(root, "install/launcher-pointer"))
                foreach (bool fallback in new[] { false, true })
                {
                    string relative = fallback ? "install/launcher-pointer/fallback.json" : "install/launcher-pointer/active.json";
                    GenerationLauncherPointerRecord record;
                    if (GenerationLauncherPointerV1.TryRead(root, GenerationPath.UnderRoot(root, relative), fallback, out record)
                        && record.TargetRelativePath.StartsWith("versions/" + gid + "/", StringComparison.OrdinalIgnoreCase))
                    return "KEEP_LAUNCHER_ROUTE";
                }
        }
        catch (InvalidDataException)
        {
            return "HOLD_LAUNCHER_ROUTE_UNKNOWN";
        }
        catch (IOException)
        {
            return "HOLD_LAUNCHER_ROUTE_UNKNOWN";
        }
        catch (UnauthorizedAccessException)
        {
            return "HOLD_LAUNCHER_ROUTE_UNKNOWN";
        }
        catch (ArgumentException)
        {
            return "HOLD_LAUNCHER_ROUTE_UNKNOWN";
        }
        catch (InvalidOperationException)
        {
            return "HOLD_LAUNCHER_ROUTE_UNKNOWN";
        }
        // Top-level names this code knows about; any other directory under root is reported as an
        // unknown consumer and holds retirement.
        var known = new HashSet<string>(new[] { "versions", "install", "logs", "vms", "config", "cache", "sessions", "main", "runtime", "images", "shared", "temp" }, StringComparer.OrdinalIgnoreCase);
        foreach (string entry in Directory.GetDirectories(root))
            if (!known.Contains(Path.GetFileName(entry))) return "HOLD_UNKNOWN_CONSUMER_DIRECTORY";
        // Any non-null result from the callback holds, the same as a missing callback.
        if (processOrResume == null || processOrResume() != null) return "HOLD_RUNTIME_OR_DOWNLOAD";
        return GenerationConsumerReferences.Check(root, gid);
    }

    /// <summary>
    /// Scans terminal and closed history for other generations whose pointer places runtime or
    /// images inside versions/&lt;owner&gt;/runtime or versions/&lt;owner&gt;/images. If such a
    /// generation's version directory still exists, it returns keepCode; null means none does.
    /// Malformed ids, non-canonical payloads and I/O, data or access failures all return
    /// HOLD_COMPONENT_REFERENCE_HISTORY.
    /// </summary>
    internal static string SharedComponentOwnerDisposition(string root, string ownerGenerationId, string keepCode)
    {
        try
        {
            if (!Gid.IsMatch(ownerGenerationId ?? "")) return "HOLD_COMPONENT_REFERENCE_HISTORY";
            List<GenerationAttemptInspection> history = TerminalHistory(root);
            history.AddRange(GenerationClosedHistory.Read(root));
            string ownerRuntime = "versions/" + ownerGenerationId + "/runtime";
            string ownerImages = "versions/" + ownerGenerationId + "/images";
            foreach (GenerationAttemptInspection attempt in history)
            {
                string payload = GenerationJson.String(attempt.LastReceipt, "newPointerPayload", false);
                if (payload.Length == 0) continue;
                Dictionary<string, object> pointerObject = GenerationJson.ParseObject(payload);
                string generationId = GenerationJson.String(pointerObject, "generationId", true);
                // The stored payload must be byte-identical to its canonical re-serialisation, so
                // any formatting drift is treated as untrustworthy history.
                if (!Gid.IsMatch(generationId) || GenerationJson.Canonical(pointerObject) != payload) return "HOLD_COMPONENT_REFERENCE_HISTORY";
                if (generationId == ownerGenerationId) continue;
                string runtime = GenerationJson.String(pointerObject, "runtimeRelativePath", true);
                string images = GenerationJson.String(pointerObject, "imagesRelativePath", true);
                // Skipped when neither path equals the owner's directory or lies beneath it. The
                // "/" suffix stops versions/X/runtime2 matching versions/X/runtime, and unlike the
                // launcher route check this comparison is case-sensitive.
                if ((runtime != ownerRuntime && !runtime.StartsWith(ownerRuntime + "/", StringComparison.Ordinal))
                    && (images != ownerImages && !images.StartsWith(ownerImages + "/", StringComparison.Ordinal)))
                    continue;
                // A referencing generation whose directory is already gone no longer pins the
                // owner's components.
                if (GenerationPath.TryRequireOwnedPlainDirectory(root, "versions/" + generationId))
                    return keepCode;
            }
            return null;
        }
        catch (InvalidDataException)
        {
            return "HOLD_COMPONENT_REFERENCE_HISTORY";
        }
        catch (IOException)
        {
            return "HOLD_COMPONENT_REFERENCE_HISTORY";
        }
        catch (UnauthorizedAccessException)
        {
            return "HOLD_COMPONENT_REFERENCE_HISTORY";
        }
    }

    /// <summary>
    /// Report only: collect is false, so nothing is renamed or deleted and no interrupt callback
    /// runs.
    /// </summary>
    public static string Inspect(string root, Func<string> processOrResume)
    {
        using (GenerationRootMutex.Acquire(root)) return Describe(root, processOrResume, false, null);
    }

    /// <summary>
    /// Collecting mode under the root lease. interrupt receives stage names such as "intent",
    /// "detached" and "file-released" at the points Retire reaches them.
    /// </summary>
    internal static string Run(string root, Func<string> processOrResume, Action<string> interrupt)
    {
        using (GenerationRootLease.Acquire(root)) return Describe(root, processOrResume, true, interrupt);
    }

    private static string Describe(string root, Func<string> processOrResume, bool collect, Action<string> interrupt)
    {
        root = GenerationPath.NormalizeRoot(root);
        List<object> objects = new List<object>();
        Dictionary<string, string> decided = new Dictionary<string, string>(StringComparer.Ordinal);
        // Running total of confirmed physical bytes; checked makes overflow throw instead of
        // wrapping.
        long finalReleased = 0;
        int unknownFiles = 0;
        List<GenerationAttemptInspection> history = TerminalHistory(root);
        history.AddRange(GenerationClosedHistory.Read(root));
        foreach (GenerationAttemptInspection snapshot in history)
        {
            GenerationAttemptInspection attempt = snapshot;
            // An attempt may have been closed after the snapshot was taken. If its live
            // transactions directory is gone, the same attempt is found again in closed history by
            // id and last receipt hash, and a mismatch throws.
            string historyDirectory = GenerationPath.UnderRoot(root, "install/transactions/" + attempt.AttemptId);
            if (string.Equals(attempt.Directory, historyDirectory, StringComparison.OrdinalIgnoreCase)
                && !GenerationPath.TryRequireOwnedPlainDirectory(root, "install/transactions/" + attempt.AttemptId))
            {
                attempt = GenerationClosedHistory.Read(root).Find(
                    entry => entry.AttemptId == snapshot.AttemptId && entry.LastReceiptSha256 == snapshot.LastReceiptSha256);
                if (attempt == null) throw new InvalidDataException("CLOSED_HISTORY_SNAPSHOT_CHANGED");
            }
            Dictionary<string, object> ready = Ready(attempt);
            if (ready == null) continue;
            string versionPath = GenerationJson.String(ready, "versionPath", true).Replace('\\', '/');
            string gid = Path.GetFileName(versionPath);
            // The path must be exactly versions/<valid gid>. For example, "versions/x/sha256-…"
            // has a valid file name but fails the equality and throws.
            if (!Gid.IsMatch(gid) || versionPath != "versions/" + gid) throw new InvalidDataException("RETIREMENT_VERSION_PATH");
            string decision = Decision(root, gid, attempt, processOrResume);
            // Recording every handled gid lets the final scan of versions skip it; a later attempt
            // for the same gid overwrites the entry.
            decided[gid] = decision;
            var usage = new RetirementDiskUsage();
            int absent = 0;
            string failure = null;
            try
            {
                // Only these two decisions go further; every other decision is reported as
                // Decision computed it.
                if (decision == "KEEP_ORIGINAL_ROLLBACK_SLOT" || decision == "ELIGIBLE_UNREFERENCED")
                {
                    string store = GenerationPath.RequireOwnedPlainDirectory(GenerationPath.RequirePlainDirectory(attempt.Directory), "private-staging", false);
                    GenerationStagedText ownershipRecord;
                    Dictionary<string, object> info = ReadBoundOwnership(root, gid, store, attempt, ready, out ownershipRecord);
                    // Consumers runs again because Decision returns for rollback slots before it
                    // ever reaches the consumer checks; the publication-rollback proof follows
                    // only if no consumer holds.
                    string publicationHold = Consumers(root, gid, processOrResume) ?? RequirePublicationRollback(root, attempt);
                    IDisposable consumerLease = null;
                    try
                    {
                        // When collecting, a consumer-reference lease is held for the rest of this
                        // step, and its out code can also hold; the finally releases it.
                        if (publicationHold == null && collect) consumerLease = GenerationConsumerReferences.Acquire(root, gid, out publicationHold);
                        if (publicationHold != null) decision = publicationHold;
                        else
                        {
                            if (decision == "KEEP_ORIGINAL_ROLLBACK_SLOT")
                            {
                                // Archive gets a consumer recheck and a verifier that the version
                                // directory still has its recorded identity, tree hash and exact
                                // contents. A null result falls back to a fresh Decision, which
                                // may now return ELIGIBLE_UNREFERENCED.
                                decision = GenerationClosedHistory.Archive(root, gid, attempt, (string)info["directoryIdentity"], collect,
                                    () => Consumers(root, gid, processOrResume),
                                    () =>
                                {
                                    string current = GenerationPath.RequireOwnedPlainDirectory(root, "versions/" + gid, false);
                                    if (GenerationFileIdentity.Capture(current) != (string)info["directoryIdentity"])
                                        throw new InvalidDataException("RETIREMENT_DIRECTORY_REPLACED");
                                    GenerationTree.Verify(current, gid, (string)info["manifestSha256"], true);
                                    CheckContents(current, info, false);
                                }, interrupt)
                                    ?? Decision(root, gid, attempt, processOrResume);
                            }
                            // Not an else-if, so a rollback slot that the fresh Decision finds
                            // eligible is retired in the same pass.
                            if (decision == "ELIGIBLE_UNREFERENCED")
                            {
                                // Without collect, the report only labels why the version is
                                // eligible: rolled back after publishing, never published, or
                                // superseded by a commit.
                                if (collect)
                                {
                                    decision = Retire(root, attempt, gid, store, info, ownershipRecord, processOrResume, interrupt, usage, ref absent);
                                    if (decision == "RETIRED" || decision == "ALREADY_RETIRED")
                                    {
                                        try
                                        {
                                            // Files are already released at this point. I/O, data
                                            // or access failures while finishing the detached
                                            // directory become RETIRED_FILES_DIRECTORY_HELD, while
                                            // any other exception propagates.
                                            GenerationRetiredDirectories.Finish(
                                                root, attempt, store, DetachedName, info, usage, interrupt);
                                        }
                                        catch (Exception exception)
                                        {
                                            if (!(exception is IOException || exception is InvalidDataException
                                                || exception is UnauthorizedAccessException)) throw;
                                            decision = "RETIRED_FILES_DIRECTORY_HELD";
                                            failure = exception.Message;
                                        }
                                    }
                                }
                                else decision = WasPublicationRolledBack(attempt) ? "ELIGIBLE_ROLLED_BACK_PUBLICATION" : attempt.LastState == "ROLLED_BACK" ? "ELIGIBLE_NEVER_PUBLISHED" : "ELIGIBLE_SUPERSEDED";
                            }
                        }
                    }
                    finally
                    {
                        if (consumerLease != null) consumerLease.Dispose();
                    }
                }
            }
            catch (InvalidDataException exception)
            {
                // These exceptions turn into holds with their message kept, and the loop moves on
                // to the next attempt.
                decision = "HOLD_OWNERSHIP_OR_CONTENT_CHANGED";
                failure = exception.Message;
            }
            catch (IOException exception)
            {
                decision = "HOLD_CLEANUP_INCOMPLETE";
                failure = exception.Message;
            }
            catch (UnauthorizedAccessException exception)
            {
                decision = "HOLD_ACCESS_DENIED";
                failure = exception.Message;
            }
            // Usage is added even when Retire stopped partway, so bytes already freed are still
            // counted.
            finalReleased = checked(finalReleased + usage.ConfirmedPhysicalBytes);
            unknownFiles += usage.UnknownFiles;
            // physicalReleasedBytes is null in report-only mode, since nothing was removed.
            objects.Add(Row("generationId", gid, "attemptId", attempt.AttemptId,
                "ownedDirectoryIdentity", GenerationJson.String(ready, "versionDirectoryIdentity", true),
                "decision", decision, "releasedLogicalBytes", usage.LogicalBytes,
                "physicalReleasedBytes", collect ? (long?)usage.PhysicalBytes : null,
                "confirmedPhysicalBytes", usage.ConfirmedPhysicalBytes,
                "physicalUnknownFiles", usage.UnknownFiles,
                "removedDirectories", usage.RemovedDirectories,
                "alreadyAbsentDirectories", usage.AlreadyAbsentDirectories,
                "alreadyAbsentUncredited", absent,
                "failure", failure));
        }
        // Every versions entry not decided above, files included, is reported as current, a
        // rollback slot, or held for lack of ownership proof; names that fail the id pattern are
        // shown as <unknown>.
        Dictionary<string, GenerationRollbackSlotProof> slots = GenerationRollbackSlot.ValidateNamespace(root);
        GenerationAuthorityDecision currentAuthority = GenerationAuthority.InspectForObservation(root);
        foreach (string entry in Directory.GetFileSystemEntries(GenerationPath.RequireOwnedPlainDirectory(root, "versions", false)))
        {
            string name = Path.GetFileName(entry);
            if (decided.ContainsKey(name)) continue;
            string disposition = currentAuthority.Allowed && currentAuthority.GenerationId == name ? "KEEP_CURRENT"
                : slots.ContainsKey(name) ? "KEEP_ORIGINAL_ROLLBACK_SLOT"
                : "HOLD_NO_UNPUBLISHED_OWNERSHIP_PROOF";
            objects.Add(Row("generationId", Gid.IsMatch(name) ? name : "<unknown>", "decision", disposition));
        }
        // The total physicalReleasedBytes is given only when collecting and every file's physical
        // size was known; the confirmed total is always given.
        return GenerationJson.Canonical(Row("scope", "owned-unreferenced-generations", "objects", objects,
            "physicalReleasedBytes", collect && unknownFiles == 0 ? (object)finalReleased : null,
            "confirmedPhysicalBytes", finalReleased,
            "physicalUnknownFiles", unknownFiles));
    }

    /// <summary>
    /// Creates the marker if it is absent, then requires its payload to equal expected. A marker
    /// left by an earlier run with the same payload is accepted, so a rerun resumes instead of
    /// failing; a different payload is a conflict.
    /// </summary>
    private static void BindMarker(string store, string file, string expected)
    {
        string path = Path.Combine(store, file);
        if (!GenerationPath.RequirePlainFileOrAbsent(path)) GenerationDurableFile.PublishNewText(store, path, expected);
        if (GenerationDurableFile.ObserveStagedText(path).Payload != expected) throw new InvalidDataException("RETIREMENT_MARKER_CONFLICT");
    }

    /// <summary>
    /// An existing complete marker with the same payload gives ALREADY_RETIRED. If nothing is
    /// detached yet, the source's identity, tree and contents are verified, intent is written, the
    /// decision is rechecked, and the source is renamed into the store under pinned ancestors.
    /// Then, on a fresh run or when resuming after the rename, intent and detached identity are
    /// verified, versions/&lt;gid&gt; must not reappear, and the decision is rechecked. Each
    /// recorded file is then deleted with exact identity, size and hash before the complete marker
    /// is written.
    /// </summary>
    private static string Retire(
        string root,
        GenerationAttemptInspection attempt,
        string gid,
        string store,
        Dictionary<string, object> info,
        GenerationStagedText ownership,
        Func<string> check,
        Action<string> interrupt,
        RetirementDiskUsage usage,
        ref int absent)
    {
        GenerationPath.UnderRoot(root, "versions/" + gid);
        string trash = Path.Combine(store, DetachedName);
        string directoryIdentity = GenerationJson.String(info, "directoryIdentity", true);
        // The marker payload ties a retirement to this ownership record, this attempt's last
        // receipt and this directory identity, so markers from any other binding conflict.
        string terminal = GenerationJson.Canonical(Row(
            "ownershipSha256", ownership.Sha256,
            "ownershipIdentity", ownership.Identity,
            "terminalSha256", attempt.LastReceiptSha256,
            "directoryIdentity", directoryIdentity));
        if (GenerationPath.RequirePlainFileOrAbsent(Path.Combine(store, CompleteName)))
        {
            if (GenerationDurableFile.ObserveStagedText(Path.Combine(store, CompleteName)).Payload != terminal)
                throw new InvalidDataException("RETIREMENT_COMPLETION_CONFLICT");
            return "ALREADY_RETIRED";
        }
        if (!GenerationPath.TryRequireOwnedPlainDirectory(store, DetachedName))
        {
            string source = GenerationPath.RequireOwnedPlainDirectory(root, "versions/" + gid, false);
            if (GenerationFileIdentity.Capture(source) != directoryIdentity)
                throw new InvalidDataException("RETIREMENT_DIRECTORY_REPLACED");
            GenerationTree.Verify(source, gid, GenerationJson.String(info, "manifestSha256", true), true);
            CheckContents(source, info, false);
            BindMarker(store, IntentName, terminal);
            if (interrupt != null) interrupt("intent");
            // If the decision changed, the hold leaves the intent marker in place; a later run's
            // BindMarker accepts it because the payload is identical.
            if (Decision(root, gid, attempt, check) != "ELIGIBLE_UNREFERENCED") return "HOLD_CHANGED_AT_RECHECK";
            // Identity is checked again because the recheck above ran between verification and the
            // rename.
            if (GenerationFileIdentity.Capture(source) != directoryIdentity)
                throw new InvalidDataException("RETIREMENT_DIRECTORY_CHANGED");
            GenerationPath.RequireAbsentPath(store, DetachedName);
            var leases = new List<IDisposable>();
            try
            {
                // Pins the root-to-store chain and the source's parent during the rename; the
                // finally disposes them in reverse order of opening.
                PinToRoot(root, store, leases);
                leases.Add(GenerationFileIdentity.OpenPinnedDirectory(Path.GetDirectoryName(source)));
                using (var storeLease = GenerationFileIdentity.OpenPinnedDirectory(store))
                    GenerationFileIdentity.RenameRetiredDirectory(source, directoryIdentity, storeLease, DetachedName);
            }
            finally
            {
                for (int i = leases.Count - 1; i >= 0; i--) leases[i].Dispose();
            }
            if (interrupt != null) interrupt("detached");
        }
        if (GenerationDurableFile.ObserveStagedText(Path.Combine(store, IntentName)).Payload != terminal
            || GenerationFileIdentity.Capture(trash) != directoryIdentity)
            throw new InvalidDataException("RETIREMENT_INTENT_IDENTITY_MISMATCH");
        // A new versions/<gid> after detaching means the name was reused, and retirement holds.
        if (GenerationPath.TryRequireOwnedPlainDirectory(root, "versions/" + gid)) return "HOLD_REUSED_VERSION_NAME";
        if (Decision(root, gid, attempt, check) != "ELIGIBLE_UNREFERENCED") return "HOLD_CHANGED_BEFORE_RELEASE";
        var releaseLeases = new List<IDisposable>();
        try
        {
            PinToRoot(root, trash, releaseLeases);
            // Every recorded subdirectory of the detached tree stays pinned while its files are
            // deleted.
            foreach (string relative in GenerationJson.Object(info, "directories").Keys)
                releaseLeases.Add(GenerationFileIdentity.OpenPinnedDirectory(GenerationPath.RequireOwnedPlainDirectory(trash, relative, false)));
            // Missing files are allowed because an interrupted earlier run may already have
            // deleted some.
            CheckContents(trash, info, true);
            foreach (Dictionary<string, object> file in GenerationJson.Array(info, "files"))
            {
                string path = GenerationPath.UnderRoot(trash, GenerationJson.String(file, "path", true));
                string currentIdentity;
                // A file already gone is counted in absent, reported as alreadyAbsentUncredited,
                // and is not credited to usage.
                if (!GenerationPath.TryGetPlainFileIdentity(path, out currentIdentity)) { absent++; continue; }
                long expectedBytes = Convert.ToInt64(file["bytes"], CultureInfo.InvariantCulture);
                if (currentIdentity != GenerationJson.String(file, "identity", true)
                    || !GenerationFileIdentity.DeleteExistingRetiredFile(path, currentIdentity, expectedBytes,
                        GenerationJson.String(file, "sha256", true), usage))
                    throw new InvalidDataException("RETIREMENT_EXACT_FILE_CHANGED");
                if (interrupt != null) interrupt("file-released");
            }
            // After deletion the tree is checked again so nothing unrecorded has appeared before
            // completion is marked.
            CheckContents(trash, info, true);
            BindMarker(store, CompleteName, terminal);
            return "RETIRED";
        }
        finally
        {
            for (int i = releaseLeases.Count - 1; i >= 0; i--) releaseLeases[i].Dispose();
        }
    }

    /// <summary>
    /// Walks up from directory to root by case-insensitive string comparison; reaching an empty
    /// parent without meeting root throws. It then pins top-down: for root C:\r and directory
    /// C:\r\a\b it pins C:\r, C:\r\a, C:\r\a\b. A directory equal to root pins only root.
    /// </summary>
    internal static void PinToRoot(string root, string directory, List<IDisposable> leases)
    {
        var ancestors = new Stack<string>();
        for (string cursor = directory;
            !string.Equals(cursor, root, StringComparison.OrdinalIgnoreCase);
            cursor = Path.GetDirectoryName(cursor))
        {
            if (String.IsNullOrEmpty(cursor)) throw new InvalidDataException("RETIREMENT_CONTAINMENT");
            ancestors.Push(cursor);
        }
        leases.Add(GenerationFileIdentity.OpenPinnedDirectory(root));
        while (ancestors.Count > 0) leases.Add(GenerationFileIdentity.OpenPinnedDirectory(ancestors.Pop()));
    }

    /// <summary>
    /// Each declared directory must keep its recorded identity. Every entry directly in the top
    /// level and in declared directories must be a declared directory or a recorded file with the
    /// same identity and length. An undeclared subdirectory shows up as an unexpected entry and
    /// throws. Paths are matched case-insensitively, and allowMissing decides whether recorded
    /// files may be absent.
    /// </summary>
    private static void CheckContents(string directory, Dictionary<string, object> info, bool allowMissing)
    {
        var expected = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, object> file in GenerationJson.Array(info, "files"))
            expected.Add(GenerationJson.String(file, "path", true), file);
        Dictionary<string, object> directories = GenerationJson.Object(info, "directories");
        foreach (KeyValuePair<string, object> child in directories)
            if (GenerationFileIdentity.Capture(GenerationPath.RequireOwnedPlainDirectory(directory, child.Key, false)) != (string)child.Value)
                throw new InvalidDataException("RETIREMENT_CHILD_DIRECTORY_CHANGED");
        var declaredDirectories = new List<string>(directories.Keys);
        // The empty string stands for the top-level directory itself.
        declaredDirectories.Add("");
        foreach (string childDirectory in declaredDirectories)
        {
            string location = childDirectory == "" ? directory : GenerationPath.RequireOwnedPlainDirectory(directory, childDirectory, false);
            GenerationFileIdentity.RequireNoRetiredDirectoryStreams(location);
            foreach (string entry in Directory.GetFileSystemEntries(location))
            {
                string relative = (childDirectory == "" ? "" : childDirectory + "/") + Path.GetFileName(entry);
                if (directories.ContainsKey(relative)) continue;
                Dictionary<string, object> row;
                if (!expected.TryGetValue(relative, out row)
                    || GenerationFileIdentity.CaptureImmutableFile(entry) != GenerationJson.String(row, "identity", true)
                    || new FileInfo(entry).Length != Convert.ToInt64(row["bytes"], CultureInfo.InvariantCulture))
                    throw new InvalidDataException("RETIREMENT_EXTRA_OR_CHANGED_CONTENT");
                // Matched files are removed, so whatever remains at the end is exactly the
                // recorded files that were not found.
                expected.Remove(relative);
            }
        }
        if (!allowMissing && expected.Count != 0) throw new InvalidDataException("RETIREMENT_CONTENT_MISSING");
    }
}
