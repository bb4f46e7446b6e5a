/*
 * Keeps and checks an append-only journal of state receipts for each transaction attempt under
 * root/install/transactions/<32-hex id>/transitions. InspectTransactionNamespace lists the attempt
 * directories, and Inspect checks one attempt: first its root layout, then each committed receipt
 * in sequence order (canonical JSON, self-digest, schema, hash link to the previous receipt, legal
 * state step), then at most one leftover pending receipt. Append writes the next receipt through a
 * pending temp name and a rename, and returns the hash that the following receipt must cite; it
 * trusts the caller's seq and previous hash, which Inspect checks later.
 * QuarantinePendingForRecovery moves a leftover pending receipt into orphaned-pending and then
 * re-inspects. MarkCorrupt writes a marker that makes every later Inspect report
 * TXN_CORRUPT_BLOCKED.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
internal static class GenerationJournal
{
    /// <summary>
    /// Six-digit sequence plus an uppercase state name; "000003-PUBLISH_INTENT.json" gives sequence
    /// 3 and state PUBLISH_INTENT. The state is checked against AllowedStates only later, after
    /// sorting.
    /// </summary>
    static readonly Regex ReceiptName = new Regex("^([0-9]{6})-([A-Z][A-Z0-9_]*)\\.json$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Same shape plus ".pending-" and 32 lowercase hex digits, which is exactly the temp name
    /// Append builds with Guid format "N".
    /// </summary>
    static readonly Regex PendingReceiptName = new Regex("^([0-9]{6})-([A-Z][A-Z0-9_]*)\\.json\\.pending-[0-9a-f]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// An attempt id is exactly 32 lowercase hex characters, so uppercase hex or any other length
    /// is rejected.
    /// </summary>
    static readonly Regex AttemptName = new Regex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Names produced by QuarantinePendingForRecovery, for example "pending-000005-" followed by 32
    /// hex digits and ".bin".
    /// </summary>
    static readonly Regex OrphanedPendingName = new Regex("^pending-[0-9]{6}-[0-9a-f]{32}\\.bin$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Whitelist for the top level of an attempt directory: true means the entry must be a
    /// directory, false means it must be a file. InspectAttemptRoot treats any other name as
    /// structural corruption.
    /// </summary>
    static readonly Dictionary<string, bool> AttemptRootEntries = new Dictionary<string, bool>(StringComparer.Ordinal)
    {
        { "transitions", true },
        { "downloads", true },
        { "extract", true },
        { "candidate.tmp", true },
        { "private-staging", true },
        { "orphaned-pending", true },
        { "active-generation.before.json", false },
        { "install-receipt.before.json", false },
        { "CORRUPT_BLOCKED.json", false }
    };
    /// <summary>
    /// States accepted in receipt file names and by Append; which state may follow which is decided
    /// in IsAllowedTransition.
    /// </summary>
    static readonly HashSet<string> AllowedStates = new HashSet<string>(StringComparer.Ordinal)
    {
        "PREPARING", "BOOTSTRAP_CREATE_INTENT", "BOOTSTRAP_READY",
        "RECOVERY_COORDINATOR_CREATE_INTENT", "RECOVERY_COORDINATOR_READY",
        "ROLLBACK_POINTER_CREATE_INTENT", "ROLLBACK_POINTER_READY",
        "PACKAGE_ARCHIVE_READY", "PACKAGE_TREE_READY", "CANDIDATE_NAME_INTENT",
        "CANDIDATE_NAMED", "VERSION_RENAME_INTENT", "CANDIDATE_READY",
        "PUBLISH_INTENT", "PUBLISHED", "INSTALL_RECEIPT_INTENT",
        "INSTALL_RECEIPT_READY", "SYSTEM_INTEGRATION_INTENT",
        "SYSTEM_INTEGRATION_STEP_READY", "COMMITTED", "ABORT_INTENT",
        "ROLLBACK_INTENT", "ROLLED_BACK"
    };
    /// <summary>
    /// Only these two end an attempt; Inspect sets Terminal when the last verified receipt carries
    /// one of them.
    /// </summary>
    static readonly HashSet<string> TerminalStates = new HashSet<string>(StringComparer.Ordinal) { "COMMITTED", "ROLLED_BACK" };

    /// <summary>
    /// Walks root/install/transactions and stops at the first bad entry. A missing install or
    /// transactions directory leaves the default NO_TRANSACTIONS code. Exists is set only once
    /// transactions is found, so a later corrupt result still reports Exists as true.
    /// </summary>
    public static GenerationTransactionNamespaceInspection InspectTransactionNamespace(string root)
    {
        GenerationTransactionNamespaceInspection result = new GenerationTransactionNamespaceInspection();
        // Stays as the code for both absent-directory returns below.
        result.Code = "NO_TRANSACTIONS";
        string normalizedRoot = GenerationPath.NormalizeRoot(root);
        try
        {
            GenerationPath.RequirePlainDirectory(normalizedRoot);
            string install = Path.Combine(normalizedRoot, "install");
            FileAttributes installAttributes;
            if (!TryGetAttributes(install, out installAttributes)) return result;
            // A reparse point or a plain file named install is reported as corrupt instead of
            // being followed or skipped.
            if ((installAttributes & FileAttributes.ReparsePoint) != 0 || (installAttributes & FileAttributes.Directory) == 0) return CorruptNamespace(result, "TXN_TRANSACTIONS_ROOT_INVALID");
            GenerationPath.RequirePlainDirectory(install);
            string transactions = Path.Combine(install, "transactions");
            FileAttributes attributes;
            // Exists stays false on this path, which tells "no transactions directory" apart from
            // "empty transactions directory".
            if (!TryGetAttributes(transactions, out attributes)) return result;
            result.Exists = true;
            if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) == 0) return CorruptNamespace(result, "TXN_TRANSACTIONS_ROOT_INVALID");
            GenerationPath.RequirePlainDirectory(transactions);
            string[] entries = Directory.GetFileSystemEntries(transactions, "*", SearchOption.TopDirectoryOnly);
            // Ordinal sorting fixes the order of Attempts and makes the same bad entry be reported
            // first on every run.
            Array.Sort(entries, StringComparer.Ordinal);
            foreach (string entry in entries)
            {
                string name = Path.GetFileName(entry);
                // A stray file such as "readme.txt" fails here before its attributes are read.
                if (!AttemptName.IsMatch(name ?? "")) return CorruptNamespace(result, "TXN_ATTEMPT_ID_INVALID");
                FileAttributes entryAttributes;
                // An entry that disappears between listing and the attribute read also counts as
                // invalid here, not as transient.
                if (!TryGetAttributes(entry, out entryAttributes) || (entryAttributes & FileAttributes.ReparsePoint) != 0 || (entryAttributes & FileAttributes.Directory) == 0)
                    return CorruptNamespace(result, "TXN_ATTEMPT_ENTRY_INVALID");
                GenerationPath.RequirePlainDirectory(entry);
                result.Attempts.Add(entry);
            }
            result.Code = "TRANSACTIONS_VALID";
            return result;
        }
        catch (UnauthorizedAccessException) { return RetryNamespace(result, "TRANSACTIONS_IO_TRANSIENT"); }
        catch (IOException) { return RetryNamespace(result, "TRANSACTIONS_IO_TRANSIENT"); }
        catch (InvalidDataException) { return CorruptNamespace(result, "TXN_TRANSACTIONS_ROOT_INVALID"); }
    }

    /// <summary>
    /// Checks one attempt and classifies it as structural corrupt, corrupt, retryable, or valid
    /// with a TERMINAL:/NON_TERMINAL: code such as "NON_TERMINAL:PUBLISHED". Fields are filled in
    /// as receipts pass, so a corrupt result still carries LastSeq and LastReceipt of the verified
    /// prefix.
    /// </summary>
    public static GenerationAttemptInspection Inspect(string attemptDir)
    {
        GenerationAttemptInspection result = new GenerationAttemptInspection();
        result.Directory = attemptDir;
        result.AttemptId = Path.GetFileName(attemptDir);
        // A null file name falls back to "", which the pattern rejects.
        if (!AttemptName.IsMatch(result.AttemptId ?? "")) return StructuralCorrupt(result, "TXN_ATTEMPT_ID_INVALID");
        bool corruptMarkerPresent;
        bool transitionsPresent;
        string structuralCode;
        // FileNotFoundException and DirectoryNotFoundException derive from IOException, so they
        // must be caught before it; otherwise a vanished entry would come out as retryable instead
        // of structural.
        try { structuralCode = InspectAttemptRoot(attemptDir, out corruptMarkerPresent, out transitionsPresent); }
        catch (InvalidDataException) { return StructuralCorrupt(result, "TXN_ATTEMPT_ENTRY_INVALID"); }
        catch (DirectoryNotFoundException) { return StructuralCorrupt(result, "TXN_ATTEMPT_ENTRY_INVALID"); }
        catch (FileNotFoundException) { return StructuralCorrupt(result, "TXN_ATTEMPT_ENTRY_INVALID"); }
        catch (UnauthorizedAccessException) { return Retry(result, "RECEIPT_IO_TRANSIENT"); }
        catch (IOException) { return Retry(result, "RECEIPT_IO_TRANSIENT"); }
        if (!String.IsNullOrEmpty(structuralCode)) return StructuralCorrupt(result, structuralCode);
        // The marker is checked after the layout but before any receipt is read, so a blocked
        // attempt is reported without parsing its journal.
        if (corruptMarkerPresent) return Corrupt(result, "TXN_CORRUPT_BLOCKED");
        string journal = Path.Combine(attemptDir, "transitions");
        if (!transitionsPresent) return StructuralCorrupt(result, "TXN_ATTEMPT_ENTRY_INVALID");
        List<Tuple<int, string, string>> receipts = new List<Tuple<int, string, string>>();
        List<Tuple<int, string, string>> pendingReceipts = new List<Tuple<int, string, string>>();
        string[] entries;
        try { entries = Directory.GetFileSystemEntries(journal, "*", SearchOption.TopDirectoryOnly); }
        catch (UnauthorizedAccessException) { return Retry(result, "RECEIPT_IO_TRANSIENT"); }
        catch (IOException) { return Retry(result, "RECEIPT_IO_TRANSIENT"); }
        foreach (string entry in entries)
        {
            FileAttributes attributes;
            // An entry that vanishes after listing counts as a changed object and is reported as
            // corrupt, not retryable.
            try { attributes = File.GetAttributes(entry); }
            catch (FileNotFoundException) { return Corrupt(result, "RECEIPT_OBJECT_CHANGED"); }
            catch (DirectoryNotFoundException) { return Corrupt(result, "RECEIPT_OBJECT_CHANGED"); }
            catch (UnauthorizedAccessException) { return Retry(result, "RECEIPT_IO_TRANSIENT"); }
            catch (IOException) { return Retry(result, "RECEIPT_IO_TRANSIENT"); }
            if ((attributes & FileAttributes.ReparsePoint) != 0) return Corrupt(result, "RECEIPT_ENTRY_REPARSE_FORBIDDEN");
            if ((attributes & FileAttributes.Directory) != 0) return Corrupt(result, "RECEIPT_ENTRY_DIRECTORY_FORBIDDEN");
            string name = Path.GetFileName(entry);
            // Committed names are only collected here; their states and sequence numbers are
            // checked after sorting.
            Match committed = ReceiptName.Match(name);
            if (committed.Success)
            {
                int sequence = Int32.Parse(committed.Groups[1].Value, CultureInfo.InvariantCulture);
                receipts.Add(Tuple.Create(sequence, committed.Groups[2].Value, entry));
                continue;
            }
            Match pending = PendingReceiptName.Match(name);
            // Everything else, including a pending name with an unknown state, is reported as a
            // bad file name.
            if (!pending.Success || !AllowedStates.Contains(pending.Groups[2].Value)) return Corrupt(result, "RECEIPT_FILENAME_INVALID");
            pendingReceipts.Add(Tuple.Create(Int32.Parse(pending.Groups[1].Value, CultureInfo.InvariantCulture), pending.Groups[2].Value, entry));
        }
        // Sorting by sequence and then by state puts duplicates next to each other. With
        // 000001-PREPARING, 000002-A and 000002-B, B lands at index 2 where 3 is expected, and the
        // loop reports a fork.
        receipts.Sort(delegate(Tuple<int, string, string> a, Tuple<int, string, string> b)
        {
            int order = a.Item1.CompareTo(b.Item1);
            if (order == 0) return StringComparer.Ordinal.Compare(a.Item2, b.Item2);
            return order;
        });
        if (receipts.Count == 0) return Corrupt(result, "RECEIPT_CHAIN_EMPTY");
        // At most one pending receipt is allowed, and it must be the next sequence: with four
        // committed receipts only 000005 fits. This uses Count as the last sequence, which the
        // loop below confirms by rejecting gaps.
        if (pendingReceipts.Count > 1 || (pendingReceipts.Count == 1 && pendingReceipts[0].Item1 != receipts.Count + 1))
            return Corrupt(result, "RECEIPT_PENDING_TOPOLOGY_INVALID");
        // The first receipt must cite an empty previous hash, which is what Append writes when
        // previousSha is null.
        string previous = "";
        string previousState = "";
        for (int i = 0; i < receipts.Count; i++)
        {
            Tuple<int, string, string> item = receipts[i];
            int expected = i + 1;
            if (item.Item1 != expected) return Corrupt(result, "RECEIPT_SEQUENCE_GAP_OR_FORK");
            if (!AllowedStates.Contains(item.Item2)) return Corrupt(result, "RECEIPT_UNKNOWN_STATE");
            string canonical;
            Dictionary<string, object> receipt;
            try
            {
                // Only the checks of this call matter here; its returned identity is discarded,
                // and an InvalidDataException from it becomes RECEIPT_PARSE_FAILED.
                GenerationFileIdentity.CaptureImmutableFile(item.Item3);
                canonical = File.ReadAllText(item.Item3, new UTF8Encoding(false));
            }
            catch (FileNotFoundException) { return Corrupt(result, "RECEIPT_OBJECT_CHANGED"); }
            catch (DirectoryNotFoundException) { return Corrupt(result, "RECEIPT_OBJECT_CHANGED"); }
            catch (InvalidDataException exception) { return Corrupt(result, "RECEIPT_PARSE_FAILED:" + exception.GetType().Name); }
            catch (UnauthorizedAccessException) { return Retry(result, "RECEIPT_IO_TRANSIENT"); }
            catch (IOException) { return Retry(result, "RECEIPT_IO_TRANSIENT"); }
            catch (Exception exception) { return Corrupt(result, "RECEIPT_PARSE_FAILED:" + exception.GetType().Name); }
            try
            {
                receipt = GenerationJson.ParseObject(canonical);
                // Re-serialising must reproduce the stored text exactly, so any change in spacing,
                // key order or number form is caught.
                if (!String.Equals(canonical, GenerationJson.Canonical(receipt), StringComparison.Ordinal)) return Corrupt(result, "RECEIPT_NONCANONICAL_OR_TAMPERED");
                string stored = GenerationJson.String(receipt, "receiptPayloadSha256", true);
                // The digest covers the receipt without its own digest field, which mirrors Append
                // computing it before adding the key.
                Dictionary<string, object> selfPayload = new Dictionary<string, object>(receipt);
                selfPayload.Remove("receiptPayloadSha256");
                if (!String.Equals(stored, GenerationHash.Text(GenerationJson.Canonical(selfPayload)), StringComparison.OrdinalIgnoreCase)) return Corrupt(result, "RECEIPT_SELF_DIGEST_INVALID");
                if (GenerationJson.Integer(receipt, "schemaVersion") != 1 || !String.Equals(GenerationJson.String(receipt, "recordKind", true), "generation_transaction_transition", StringComparison.Ordinal)) return Corrupt(result, "RECEIPT_SCHEMA_INVALID");
                // Each receipt must agree with its file name, its directory and its predecessor.
                // previousReceiptSha256 must equal the hash of the previous receipt's full text,
                // including that receipt's own digest field.
                if (GenerationJson.Integer(receipt, "seq") != expected || !String.Equals(GenerationJson.String(receipt, "state", true), item.Item2, StringComparison.Ordinal) || !String.Equals(GenerationJson.String(receipt, "attemptId", true), result.AttemptId, StringComparison.Ordinal) || !String.Equals(GenerationJson.String(receipt, "previousReceiptSha256", false), previous, StringComparison.OrdinalIgnoreCase)) return Corrupt(result, "RECEIPT_HASH_CHAIN_INVALID");
                if (!IsAllowedTransition(previousState, item.Item2)) return Corrupt(result, "RECEIPT_STATE_TRANSITION_INVALID");
            }
            catch (Exception exception) { return Corrupt(result, "RECEIPT_PARSE_FAILED:" + exception.GetType().Name); }
            // This hash of the full text is what the next receipt must cite, and it is the same
            // value Append returns.
            previous = GenerationHash.Text(canonical);
            result.LastSeq = expected;
            result.LastState = item.Item2;
            result.LastReceiptSha256 = previous;
            result.LastReceipt = receipt;
            result.Receipts.Add(receipt);
            previousState = item.Item2;
        }
        // The pending receipt's state must also be a legal successor of the last committed state.
        if (pendingReceipts.Count == 1 && !IsAllowedTransition(previousState, pendingReceipts[0].Item2))
            return Corrupt(result, "RECEIPT_PENDING_TOPOLOGY_INVALID");
        if (pendingReceipts.Count == 1)
        {
            result.PendingReceiptPath = pendingReceipts[0].Item3;
            // The captured identity lets QuarantinePendingForRecovery detect a replaced or
            // modified pending file before it moves it.
            try { result.PendingReceiptIdentity = GenerationFileIdentity.CaptureImmutableFile(result.PendingReceiptPath); }
            catch (FileNotFoundException) { return Corrupt(result, "RECEIPT_PENDING_OBJECT_CHANGED"); }
            catch (DirectoryNotFoundException) { return Corrupt(result, "RECEIPT_PENDING_OBJECT_CHANGED"); }
            catch (InvalidDataException) { return Corrupt(result, "RECEIPT_PENDING_IDENTITY_INVALID"); }
            catch (UnauthorizedAccessException) { return Retry(result, "PENDING_RECEIPT_IO_TRANSIENT"); }
            catch (IOException) { return Retry(result, "PENDING_RECEIPT_IO_TRANSIENT"); }
            catch { return Corrupt(result, "RECEIPT_PENDING_IDENTITY_INVALID"); }
        }
        // For example, a last state of ROLLED_BACK gives Terminal true and the code
        // "TERMINAL:ROLLED_BACK".
        result.Terminal = TerminalStates.Contains(result.LastState);
        result.Code = result.Terminal ? "TERMINAL:" + result.LastState : "NON_TERMINAL:" + result.LastState;
        return result;
    }

    /// <summary>
    /// Writes CORRUPT_BLOCKED.json, which AttemptRootEntries allows as a file and which makes
    /// Inspect return TXN_CORRUPT_BLOCKED from then on.
    /// </summary>
    public static void MarkCorrupt(string attemptDir, string code)
    {
        GenerationPath.RequirePlainDirectory(attemptDir);
        string marker = Path.Combine(attemptDir, "CORRUPT_BLOCKED.json");
        // When the check returns true, the call ends without writing, so the code recorded first
        // is kept.
        if (GenerationPath.RequirePlainFileOrAbsent(marker)) return;
        Dictionary<string, object> value = new Dictionary<string, object>();
        value["blockedAtUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        value["code"] = code;
        value["recordKind"] = "transaction_corrupt_block";
        value["schemaVersion"] = 1;
        // The file must be new. If the write fails with an IOException but a marker is there on
        // re-check, the error is dropped; otherwise it propagates.
        try { GenerationDurableFile.CreateNewText(marker, GenerationJson.Canonical(value)); }
        catch (IOException) { if (!GenerationPath.RequirePlainFileOrAbsent(marker)) throw; }
    }

    /// <summary>
    /// Builds the receipt for seq and state, writes it under a pending temp name, reads it back,
    /// confirms the final name is free and renames it. The returned hash must be passed as
    /// previousSha for seq+1. A wrong seq or previous hash is not rejected here, but Inspect
    /// rejects it later.
    /// </summary>
    public static string Append(string attemptDir, Dictionary<string, object> common, int seq, string previousSha, string state, Dictionary<string, object> objects)
    {
        GenerationPath.RequirePlainDirectory(attemptDir);
        GenerationPath.RequirePlainDirectory(Path.Combine(attemptDir, "transitions"));
        if (!AllowedStates.Contains(state)) throw new InvalidDataException("RECEIPT_UNKNOWN_STATE:" + state);
        Dictionary<string, object> payload = new Dictionary<string, object>();
        payload["attemptId"] = GenerationJson.String(common, "attemptId", true);
        payload["manifestSha256"] = GenerationJson.String(common, "manifestSha256", false);
        payload["newPointerPayload"] = GenerationJson.String(common, "newPointerPayload", false);
        payload["newPointerSha256"] = GenerationJson.String(common, "newPointerSha256", false);
        // A null objects argument becomes an empty dictionary, so the key is always present in the
        // receipt.
        payload["objects"] = objects ?? new Dictionary<string, object>();
        payload["oldPointerPayload"] = GenerationJson.String(common, "oldPointerPayload", false);
        payload["oldPointerSha256"] = GenerationJson.String(common, "oldPointerSha256", false);
        payload["ownerProcessNonce"] = GenerationJson.String(common, "ownerProcessNonce", true);
        GenerationThinShellBootstrapAuthority.CopyCommonToReceipt(common, payload);
        // The two plan fields are copied together; CommonFrom rejects a receipt that has only one
        // of them.
        if (common.ContainsKey("systemIntegrationPlanPayload") || common.ContainsKey("systemIntegrationPlanSha256"))
        {
            payload["systemIntegrationPlanPayload"] = GenerationJson.String(common, "systemIntegrationPlanPayload", true);
            payload["systemIntegrationPlanSha256"] = GenerationJson.String(common, "systemIntegrationPlanSha256", true);
        }
        // A null previous hash is stored as "", which Inspect expects on receipt 1.
        payload["previousReceiptSha256"] = previousSha ?? "";
        payload["recordKind"] = "generation_transaction_transition";
        payload["schemaVersion"] = 1;
        payload["seq"] = seq;
        payload["state"] = state;
        payload["subTransactions"] = new object[] { };
        // Round-trip "o" format in UTC. The timestamp makes each written receipt's content, and
        // therefore its hash, distinct.
        payload["writtenAtUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // The digest is taken before the key is added, so the stored value covers every other
        // field.
        payload["receiptPayloadSha256"] = GenerationHash.Text(GenerationJson.Canonical(payload));
        string content = GenerationJson.Canonical(payload);
        // For example, seq 7 and state PUBLISHED give "000007-PUBLISHED.json".
        string finalPath = Path.Combine(attemptDir, "transitions", seq.ToString("D6", CultureInfo.InvariantCulture) + "-" + state + ".json");
        // This name matches PendingReceiptName, so a crash before the rename leaves a pending
        // receipt that Inspect accepts only as the single next-sequence entry.
        string temp = finalPath + ".pending-" + Guid.NewGuid().ToString("N");
        GenerationDurableFile.CreateNewText(temp, content);
        if (!String.Equals(File.ReadAllText(temp, new UTF8Encoding(false)), content, StringComparison.Ordinal))
            throw new IOException("RECEIPT_TEMP_READBACK_MISMATCH");
        string journalPath = GenerationPath.RequirePlainDirectory(Path.Combine(attemptDir, "transitions"));
        GenerationFileIdentity.CaptureImmutableFile(temp);
        // The final name must not exist yet; the two-argument File.Move also refuses to overwrite
        // an existing destination.
        GenerationPath.RequireAbsentPath(journalPath, Path.GetFileName(finalPath));
        File.Move(temp, finalPath);
        
        // post-write verification
        if (!String.Equals(File.ReadAllText(finalPath, new UTF8Encoding(false)), content, StringComparison.Ordinal))
            throw new IOException("RECEIPT_FINAL_READBACK_MISMATCH");
            
        // This is the hash of the exact bytes written, the same value Inspect computes for the
        // chain link.
        return GenerationHash.Text(content);
    }

    /// <summary>
    /// Rebuilds the common dictionary from a stored receipt, mirroring Append's field copying with
    /// the same true/false arguments per key, so later receipts can be appended with the same
    /// values.
    /// </summary>
    public static Dictionary<string, object> CommonFrom(Dictionary<string, object> receipt)
    {
        Dictionary<string, object> common = new Dictionary<string, object>();
        foreach (string key in new string[] {"attemptId","manifestSha256","newPointerPayload","newPointerSha256","oldPointerPayload","oldPointerSha256","ownerProcessNonce"})
            common[key] = GenerationJson.String(receipt, key, key == "attemptId" || key == "ownerProcessNonce");
        GenerationThinShellBootstrapAuthority.CopyReceiptToCommon(receipt, common);
        bool hasPlan = receipt.ContainsKey("systemIntegrationPlanPayload");
        bool hasHash = receipt.ContainsKey("systemIntegrationPlanSha256");
        // A receipt carrying only one of the plan fields is rejected rather than half-copied.
        if (hasPlan != hasHash) throw new InvalidDataException("SYSTEM_INTEGRATION_PLAN_COMMON_INCOMPLETE");
        if (hasPlan)
        {
            common["systemIntegrationPlanPayload"] = GenerationJson.String(receipt, "systemIntegrationPlanPayload", true);
            common["systemIntegrationPlanSha256"] = GenerationJson.String(receipt, "systemIntegrationPlanSha256", true);
        }
        return common;
    }

    /// <summary>
    /// Moves the pending receipt that Inspect recorded out of transitions into orphaned-pending,
    /// checking its identity before and after each move, then returns a fresh inspection. If
    /// orphaned-pending is absent, the file is first moved into a new staging directory, and that
    /// whole directory is then renamed to orphaned-pending. This way orphaned-pending never exists
    /// empty, which InspectAttemptRoot would reject.
    /// </summary>
    public static GenerationAttemptInspection QuarantinePendingForRecovery(GenerationAttemptInspection inspection)
    {
        if (inspection == null) throw new ArgumentNullException("inspection");
        // With nothing pending, the given inspection is returned unchanged.
        if (String.IsNullOrEmpty(inspection.PendingReceiptPath)) return inspection;
        string journalPath = Path.Combine(inspection.Directory, "transitions");
        string pendingPath = Path.GetFullPath(inspection.PendingReceiptPath);
        // The file must still lie inside this attempt's transitions directory and still have the
        // identity captured during Inspect.
        if (!GenerationPath.IsInside(pendingPath, journalPath) ||
            !File.Exists(pendingPath) ||
            !String.Equals(GenerationFileIdentity.CaptureImmutableFile(pendingPath), inspection.PendingReceiptIdentity, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("RECEIPT_PENDING_OBJECT_CHANGED");
        bool directoryExists = GenerationPath.TryRequireOwnedPlainDirectory(
            inspection.Directory, "orphaned-pending");
        string orphanPath = Path.Combine(inspection.Directory, "orphaned-pending");
        // Named after the sequence it would have taken: LastSeq 4 gives "pending-000005-" plus 32
        // hex digits plus ".bin", matching OrphanedPendingName.
        string quarantineName = "pending-" +
            (inspection.LastSeq + 1).ToString("D6", CultureInfo.InvariantCulture) +
            "-" + Guid.NewGuid().ToString("N") + ".bin";
        string targetPath;
        if (directoryExists)
        {
            orphanPath = GenerationPath.RequireOwnedPlainDirectory(
                inspection.Directory, "orphaned-pending", false);
            targetPath = Path.Combine(orphanPath, quarantineName);
            GenerationPath.RequirePlainDirectory(journalPath);
            GenerationPath.RequirePlainDirectory(orphanPath);
            // The identity is checked again right before the move, to narrow the window between
            // check and rename.
            if (!String.Equals(
                    GenerationFileIdentity.CaptureImmutableFile(pendingPath),
                    inspection.PendingReceiptIdentity,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("RECEIPT_PENDING_OBJECT_CHANGED");
            GenerationPath.RequireAbsentPath(orphanPath, quarantineName);
            File.Move(pendingPath, targetPath);
        }
        else
        {
            // A fresh random name under private-staging keeps this staging directory separate from
            // any other.
            string stagingName = "pending-quarantine-" + Guid.NewGuid().ToString("N");
            string stagingRelative = "private-staging/" + stagingName;
            string stagingPath = GenerationPath.RequireOwnedPlainDirectory(
                inspection.Directory, stagingRelative, true);
            // The staging directory's identity is recorded so it can be proven unchanged before
            // the final rename and before cleanup.
            string stagingIdentity = GenerationFileIdentity.Capture(stagingPath);
            string stagedPath = Path.Combine(stagingPath, quarantineName);
            // Cleanup depends on this flag: after the file has moved, the pending bytes live in
            // the staging directory, so that directory is never deleted.
            bool fileMoved = false;
            try
            {
                GenerationPath.RequirePlainDirectory(journalPath);
                GenerationPath.RequireOwnedPlainDirectory(
                    inspection.Directory, stagingRelative, false);
                if (!String.Equals(
                        GenerationFileIdentity.CaptureImmutableFile(pendingPath),
                        inspection.PendingReceiptIdentity,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("RECEIPT_PENDING_OBJECT_CHANGED");
                GenerationPath.RequireAbsentPath(stagingPath, quarantineName);
                File.Move(pendingPath, stagedPath);
                fileMoved = true;
                // The moved file must still have the original identity before the directory
                // carrying it is published.
                if (!String.Equals(
                        GenerationFileIdentity.CaptureImmutableFile(stagedPath),
                        inspection.PendingReceiptIdentity,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("RECEIPT_PENDING_QUARANTINE_IDENTITY_CHANGED");
                GenerationPath.RequireOwnedPlainDirectory(
                    inspection.Directory, stagingRelative, false);
                if (!String.Equals(
                        stagingIdentity,
                        GenerationFileIdentity.Capture(stagingPath),
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("RECEIPT_PENDING_QUARANTINE_STAGE_CHANGED");
                // orphaned-pending must still be absent; the rename then makes it appear already
                // holding exactly one file.
                GenerationPath.RequireAbsentPath(
                    inspection.Directory, "orphaned-pending");
                Directory.Move(stagingPath, orphanPath);
                targetPath = Path.Combine(orphanPath, quarantineName);
            }
            catch
            {
                // The staging directory is deleted only if it is unchanged and empty, and only
                // non-recursively. Any failure in that cleanup is ignored so that the original
                // exception is the one rethrown.
                if (!fileMoved)
                {
                    try
                    {
                        GenerationPath.RequireOwnedPlainDirectory(
                            inspection.Directory, stagingRelative, false);
                        if (String.Equals(
                                stagingIdentity,
                                GenerationFileIdentity.Capture(stagingPath),
                                StringComparison.OrdinalIgnoreCase) &&
                            Directory.GetFileSystemEntries(stagingPath).Length == 0)
                            Directory.Delete(stagingPath, false);
                    }
                    catch { }
                }
                throw;
            }
        }
        // Prove the exact pending bytes are retained before re-inspecting
        // the attempt.
        if (!String.Equals(
                GenerationFileIdentity.CaptureImmutableFile(targetPath),
                inspection.PendingReceiptIdentity,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("RECEIPT_PENDING_QUARANTINE_IDENTITY_CHANGED");
        // Re-inspection must see the same last sequence and last hash with no pending entry left.
        // A transient result becomes IOException; any other difference becomes
        // InvalidDataException.
        GenerationAttemptInspection refreshed = Inspect(inspection.Directory);
        if (refreshed.Retryable)
            throw new IOException("RECEIPT_PENDING_QUARANTINE_RECHECK_IO_TRANSIENT");
        if (refreshed.Corrupt || refreshed.LastSeq != inspection.LastSeq ||
            !String.Equals(refreshed.LastReceiptSha256, inspection.LastReceiptSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("RECEIPT_PENDING_QUARANTINE_RECHECK_FAILED");
        return refreshed;
    }

    /// <summary>
    /// Retryable and Structural are left as they are, so callers that set them earlier keep them.
    /// </summary>
    static GenerationAttemptInspection Corrupt(GenerationAttemptInspection result, string code)
    {
        result.Corrupt = true;
        result.Terminal = false;
        result.Code = code;
        return result;
    }

    /// <summary>
    /// Clears Corrupt so that a transient error never reads as corruption.
    /// </summary>
    static GenerationAttemptInspection Retry(GenerationAttemptInspection result, string code)
    {
        result.Corrupt = false;
        result.Retryable = true;
        result.Terminal = false;
        result.Code = code;
        return result;
    }

    // Structural admissibility of the attempt root: only known entries of the
    // expected kind are allowed, and the orphaned-pending directory may hold
    // only non-empty sets of well-named quarantined pending files.
    static string InspectAttemptRoot(
        string attemptDir,
        out bool corruptMarkerPresent,
        out bool transitionsPresent)
    {
        // Returns "" when the root is acceptable or a failure code otherwise. Exceptions from the
        // helpers propagate to Inspect, which maps them to structural or retryable results.
        corruptMarkerPresent = false;
        transitionsPresent = false;
        GenerationPath.RequirePlainDirectory(attemptDir);
        string[] entries = Directory.GetFileSystemEntries(
            attemptDir, "*", SearchOption.TopDirectoryOnly);
        // Sorting makes the same invalid entry be reported first on every run.
        Array.Sort(entries, StringComparer.Ordinal);
        foreach (string entry in entries)
        {
            string name = Path.GetFileName(entry);
            bool isDirectory;
            if (!AttemptRootEntries.TryGetValue(name, out isDirectory))
                return "TXN_ATTEMPT_ENTRY_INVALID";
            FileAttributes attributes;
            // The entry kind must match the table, so a file named "transitions" or a directory
            // named "CORRUPT_BLOCKED.json" fails, as does a reparse point or a vanished entry.
            if (!TryGetAttributes(entry, out attributes) ||
                (attributes & FileAttributes.ReparsePoint) != 0 ||
                ((attributes & FileAttributes.Directory) != 0) != isDirectory)
                return "TXN_ATTEMPT_ENTRY_INVALID";
            if (isDirectory)
            {
                GenerationPath.RequirePlainDirectory(entry);
            }
            else
            {
                // Files such as the marker and the *.before.json files go through the
                // immutable-file check; its result is discarded.
                GenerationFileIdentity.CaptureImmutableFile(entry);
            }
            if (String.Equals(name, "transitions", StringComparison.Ordinal)) transitionsPresent = true;
            else if (String.Equals(name, "CORRUPT_BLOCKED.json", StringComparison.Ordinal)) corruptMarkerPresent = true;
            else if (String.Equals(name, "orphaned-pending", StringComparison.Ordinal))
            {
                string[] quarantined = Directory.GetFileSystemEntries(
                    entry, "*", SearchOption.TopDirectoryOnly);
                // An empty orphaned-pending directory is rejected; QuarantinePendingForRecovery's
                // staging path exists so that this case never arises.
                if (quarantined.Length == 0) return "TXN_ORPHANED_PENDING_TOPOLOGY_INVALID";
                foreach (string artifact in quarantined)
                {
                    FileAttributes artifactAttributes;
                    if (!OrphanedPendingName.IsMatch(Path.GetFileName(artifact) ?? "") ||
                        !TryGetAttributes(artifact, out artifactAttributes) ||
                        (artifactAttributes & FileAttributes.ReparsePoint) != 0 ||
                        (artifactAttributes & FileAttributes.Directory) != 0)
                        return "TXN_ORPHANED_PENDING_ENTRY_INVALID";
                    // InvalidDataException becomes an entry code here; other exceptions reach
                    // Inspect's handlers.
                    try { GenerationFileIdentity.CaptureImmutableFile(artifact); }
                    catch (InvalidDataException) { return "TXN_ORPHANED_PENDING_ENTRY_INVALID"; }
                }
            }
        }
        return "";
    }

    /// <summary>
    /// Reports a missing file or directory as false. Any other exception, such as access denied,
    /// propagates to the caller.
    /// </summary>
    static bool TryGetAttributes(string path, out FileAttributes attributes)
    {
        try
        {
            attributes = File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException) { attributes = 0; return false; }
        catch (DirectoryNotFoundException) { attributes = 0; return false; }
    }

    /// <summary>
    /// Namespace counterpart of Corrupt; it also clears Retryable.
    /// </summary>
    static GenerationTransactionNamespaceInspection CorruptNamespace(
        GenerationTransactionNamespaceInspection result, string code)
    {
        result.Corrupt = true;
        result.Retryable = false;
        result.Code = code;
        return result;
    }

    /// <summary>
    /// Namespace counterpart of Retry; it clears Corrupt.
    /// </summary>
    static GenerationTransactionNamespaceInspection RetryNamespace(
        GenerationTransactionNamespaceInspection result, string code)
    {
        result.Corrupt = false;
        result.Retryable = true;
        result.Code = code;
        return result;
    }

    /// <summary>
    /// Marks layout failures apart from chain failures, in addition to setting the corrupt code.
    /// </summary>
    static GenerationAttemptInspection StructuralCorrupt(GenerationAttemptInspection result, string code)
    {
        result.Structural = true;
        return Corrupt(result, code);
    }

    /// <summary>
    /// State machine for consecutive receipts. The empty previous state allows only PREPARING.
    /// Neither COMMITTED nor ROLLED_BACK passes any check below, so nothing may follow a terminal
    /// state. PUBLISH_INTENT is the one state that can lead to both ABORT_INTENT and
    /// ROLLBACK_INTENT.
    /// </summary>
    static bool IsAllowedTransition(string previous, string current)
    {
        if (previous.Length == 0) return current == "PREPARING";
        // Rollback requests are accepted only once PUBLISH_INTENT is durable;
        // abort requests only before publication has completed.
        if (current == "ROLLBACK_INTENT")
            return previous == "PUBLISH_INTENT" ||
                previous == "PUBLISHED" ||
                previous == "INSTALL_RECEIPT_INTENT" ||
                previous == "INSTALL_RECEIPT_READY" ||
                previous == "SYSTEM_INTEGRATION_INTENT" ||
                previous == "SYSTEM_INTEGRATION_STEP_READY";
        if (current == "ABORT_INTENT")
            return previous != "COMMITTED" && previous != "ROLLED_BACK" &&
                previous != "ABORT_INTENT" && previous != "ROLLBACK_INTENT" &&
                previous != "PUBLISHED" && previous != "INSTALL_RECEIPT_INTENT" &&
                previous != "INSTALL_RECEIPT_READY" &&
                previous != "SYSTEM_INTEGRATION_INTENT" &&
                previous != "SYSTEM_INTEGRATION_STEP_READY";
        // Both abort and rollback may only end in ROLLED_BACK.
        if (previous == "ABORT_INTENT") return current == "ROLLED_BACK";
        if (previous == "ROLLBACK_INTENT") return current == "ROLLED_BACK";
        // The *_CREATE_INTENT steps are optional: PREPARING may go straight to BOOTSTRAP_READY,
        // and likewise for the coordinator and rollback pointer steps.
        if (previous == "PREPARING")
            return current == "BOOTSTRAP_CREATE_INTENT" ||
                current == "BOOTSTRAP_READY";
        if (previous == "BOOTSTRAP_CREATE_INTENT")
            return current == "BOOTSTRAP_READY";
        if (previous == "BOOTSTRAP_READY")
            return current == "RECOVERY_COORDINATOR_CREATE_INTENT" ||
                current == "RECOVERY_COORDINATOR_READY";
        if (previous == "RECOVERY_COORDINATOR_CREATE_INTENT")
            return current == "RECOVERY_COORDINATOR_READY";
        if (previous == "RECOVERY_COORDINATOR_READY")
            return current == "PACKAGE_ARCHIVE_READY";
        if (previous == "PACKAGE_ARCHIVE_READY")
            return current == "PACKAGE_TREE_READY";
        // Going back to PACKAGE_ARCHIVE_READY allows repeated archive/tree pairs before the
        // candidate is named.
        if (previous == "PACKAGE_TREE_READY")
            return current == "PACKAGE_ARCHIVE_READY" || current == "CANDIDATE_NAME_INTENT";
        if (previous == "CANDIDATE_NAME_INTENT") return current == "CANDIDATE_NAMED";
        if (previous == "CANDIDATE_NAMED") return current == "VERSION_RENAME_INTENT";
        if (previous == "VERSION_RENAME_INTENT") return current == "CANDIDATE_READY";
        // The rollback pointer steps may be skipped entirely, going straight from CANDIDATE_READY
        // to PUBLISH_INTENT.
        if (previous == "CANDIDATE_READY")
            return current == "ROLLBACK_POINTER_CREATE_INTENT" ||
                current == "ROLLBACK_POINTER_READY" || current == "PUBLISH_INTENT";
        if (previous == "ROLLBACK_POINTER_CREATE_INTENT")
            return current == "ROLLBACK_POINTER_READY";
        if (previous == "ROLLBACK_POINTER_READY") return current == "PUBLISH_INTENT";
        if (previous == "PUBLISH_INTENT") return current == "PUBLISHED";
        if (previous == "PUBLISHED") return current == "INSTALL_RECEIPT_INTENT";
        if (previous == "INSTALL_RECEIPT_INTENT") return current == "INSTALL_RECEIPT_READY";
        // Commit directly, or go through one or more system integration steps first.
        if (previous == "INSTALL_RECEIPT_READY")
            return current == "COMMITTED" || current == "SYSTEM_INTEGRATION_INTENT";
        if (previous == "SYSTEM_INTEGRATION_INTENT")
            return current == "SYSTEM_INTEGRATION_STEP_READY";
        // SYSTEM_INTEGRATION_STEP_READY may repeat any number of times before COMMITTED; every
        // unlisted pair returns false.
        return previous == "SYSTEM_INTEGRATION_STEP_READY" &&
            (current == "SYSTEM_INTEGRATION_STEP_READY" || current == "COMMITTED");
    }
}
