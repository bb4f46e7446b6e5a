/*
 * Recovers interrupted install transactions kept under a root's transactions namespace. Each
 * attempt keeps a hash-chained journal of receipts whose last state decides whether recovery rolls
 * forward or rolls back. Rolling forward means publishing the staged install receipt and appending
 * COMMITTED; rolling back means restoring the exact old pointer and receipt pair and appending
 * ROLLED_BACK. RecoverAll is the entry point: it holds the root lease, inspects every attempt,
 * then calls RecoverAttempt, which picks a path by comparing the live active-generation.json hash
 * with the journal's old and new hashes. The seq and previous values are passed by ref so that
 * each Append links to the receipt written just before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class GenerationRecovery {
    /// <summary>
    /// Requires the journal's last state to be INSTALL_RECEIPT_READY. It then cross-checks the
    /// staged pointer and receipt named by the intents, the PUBLISHED and INSTALL_RECEIPT_READY
    /// observations, the generation tree, the package authority, the version directory identity,
    /// the before-backups, the rollback slot and the live files. It returns the proof that
    /// RecoverAttempt copies into the COMMITTED receipt. A retryable journal raises IOException,
    /// which RecoverAll maps to JOURNAL_IO_TRANSIENT. Every other mismatch raises
    /// InvalidDataException.
    /// </summary>
    public static GenerationCommitBoundaryProof VerifyCommitBoundaryAuthorityAndRollbackSet(string root, string attemptDir) {
        // The journal is re-inspected from disk rather than taken from a caller. An
        // INSTALL_RECEIPT_READY receipt appended just before this call is therefore the last state
        // seen here.
        GenerationAttemptInspection inspection = GenerationJournal.Inspect(attemptDir);
        // IOException rather than InvalidDataException, so that RecoverAll reports a retry and
        // does not mark the attempt corrupt.
        if (inspection.Retryable) throw new IOException("COMMIT_BOUNDARY_JOURNAL_IO_TRANSIENT");
        // Only a clean, non-terminal journal whose last receipt is INSTALL_RECEIPT_READY may cross
        // the commit boundary. A journal that is already COMMITTED or ROLLED_BACK is rejected
        // here.
        if (inspection.Corrupt || inspection.Terminal || !string.Equals(inspection.LastState, "INSTALL_RECEIPT_READY", StringComparison.Ordinal)) {
            throw new InvalidDataException("COMMIT_BOUNDARY_ATTEMPT_STATE_INVALID");
        }
        Dictionary<string, object> common = GenerationJournal.CommonFrom(inspection.LastReceipt);
        // RequirePublishIntent also checks the publish intent against the common block and the
        // PREPARING snapshot. Its objects supply the old authority values used further down.
        Dictionary<string, object> publishObjects = RequirePublishIntent(root, inspection, common);
        GenerationStagedText stagedPointer = StagedFromIntent(root, attemptDir, publishObjects, "intendedPointer", "active-generation.intended-new.json");
        // The pointer is parsed from the journaled payload, not read from the live file.
        Dictionary<string, object> pointer = GenerationJson.ParseObject(stagedPointer.Payload);
        // The payload must equal its own canonical re-serialization character for character. Two
        // payloads that parse to the same object but differ in whitespace or key order would hash
        // differently, so a non-canonical one is refused.
        if (!string.Equals(stagedPointer.Payload, GenerationJson.Canonical(pointer), StringComparison.Ordinal)) throw new InvalidDataException("COMMIT_BOUNDARY_POINTER_NONCANONICAL");
        // The install receipt intent must name the same pointer identity and hash as the publish
        // intent, and the same expected old receipt.
        Dictionary<string, object> intentObjects = RequireInstallReceiptIntent(root, inspection, publishObjects, stagedPointer, pointer);
        GenerationStagedText stagedReceipt = StagedFromIntent(root, attemptDir, intentObjects, "intendedInstallReceipt", "install-receipt.intended-new.json");
        // The staged receipt payload must agree with the pointer it describes before it is treated
        // as the receipt to commit.
        GenerationInstallReceipt.VerifyPayload(pointer, stagedReceipt.Payload);
        // FindReceipt returns the first receipt with that state, so these are the earliest
        // PUBLISHED and INSTALL_RECEIPT_READY receipts in the journal.
        Dictionary<string, object> published = FindReceipt(inspection, "PUBLISHED");
        Dictionary<string, object> installReady = FindReceipt(inspection, "INSTALL_RECEIPT_READY");
        if (published == null || installReady == null) throw new InvalidDataException("COMMIT_BOUNDARY_OBSERVATION_MISSING");
        Dictionary<string, object> publishedObjects = GenerationJson.Object(published, "objects");
        Dictionary<string, object> readyObjects = GenerationJson.Object(installReady, "objects");
        // Each recorded observation must name the staged objects. Hashes and identities are
        // compared case-insensitively, payloads ordinally, as throughout this class.
        if (!string.Equals(GenerationJson.String(publishedObjects, "activePointerIdentity", true), stagedPointer.Identity, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(publishedObjects, "activePointerSha256", true), stagedPointer.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(readyObjects, "installReceiptIdentity", true), stagedReceipt.Identity, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(readyObjects, "installReceiptSha256", true), stagedReceipt.Sha256, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("COMMIT_BOUNDARY_OBSERVATION_MISMATCH");
        }
        string generationId = GenerationJson.String(pointer, "generationId", true);
        // The generation lives at root/versions/<generationId>. Its contents are verified against
        // the manifest hash that the pointer carries.
        string generationDir = Path.Combine(root, "versions", generationId);
        string expectedManifest = GenerationJson.String(pointer, "generationManifestSha256", true);
        GenerationTree.Verify(generationDir, generationId, expectedManifest, true);
        // The package authority hash is the one recorded at publish intent, not one recomputed
        // now.
        GenerationPackageAuthority.VerifyFromAttempt(generationDir, inspection, GenerationJson.String(publishObjects, "packageAuthoritySha256", true));
        // The directory identity must still equal the one expected at publish intent. A directory
        // replaced after that point fails even if its contents verify.
        string versionDirectoryIdentity = GenerationFileIdentity.Capture(generationDir);
        if (!string.Equals(versionDirectoryIdentity, GenerationJson.String(publishObjects, "expectedVersionIdentity", true), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("COMMIT_BOUNDARY_VERSION_IDENTITY_MISMATCH");
        }

        // These old values are all empty for an install with no previous pointer. In that case the
        // before-backup checks are skipped and both rollback identities stay empty strings in the
        // proof.
        string oldPointerPayload = GenerationJson.String(common, "oldPointerPayload", false);
        string oldPointerSha = GenerationJson.String(common, "oldPointerSha256", false);
        string oldPointerIdentity = GenerationJson.String(publishObjects, "oldPointerIdentity", false);
        string oldReceiptPayload = GenerationJson.String(publishObjects, "oldInstallReceiptPayload", false);
        string oldReceiptSha = GenerationJson.String(publishObjects, "oldInstallReceiptSha256", false);
        string oldReceiptIdentity = GenerationJson.String(publishObjects, "oldInstallReceiptIdentity", false);
        string rollbackPointerIdentity = "";
        string rollbackReceiptIdentity = "";
        if (oldPointerPayload.Length > 0) {
            string beforePointerIdentity;
            // ReadOptionalImmutableText returns an empty payload and identity for a missing file.
            // A missing backup therefore fails the comparison whenever the old snapshot had
            // content.
            string beforePointer = ReadOptionalImmutableText(Path.Combine(attemptDir, "active-generation.before.json"), out beforePointerIdentity);
            string beforeReceiptIdentity;
            string beforeReceipt = ReadOptionalImmutableText(Path.Combine(attemptDir, "install-receipt.before.json"), out beforeReceiptIdentity);
            // Each backup must match the journaled old snapshot three ways: exact payload, hash of
            // that payload, and file identity. A copy with the same bytes but a different identity
            // is rejected.
            if (!string.Equals(beforePointer, oldPointerPayload, StringComparison.Ordinal)
                || !string.Equals(GenerationHash.Text(beforePointer), oldPointerSha, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(beforePointerIdentity, oldPointerIdentity, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(beforeReceipt, oldReceiptPayload, StringComparison.Ordinal)
                || !string.Equals(GenerationHash.Text(beforeReceipt), oldReceiptSha, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(beforeReceiptIdentity, oldReceiptIdentity, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("COMMIT_BOUNDARY_ROLLBACK_SET_MISMATCH");
            }
            rollbackPointerIdentity = beforePointerIdentity;
            rollbackReceiptIdentity = beforeReceiptIdentity;
        }

        // The rollback slot must be in its ready state before commit. Its path, hash and
        // identities become part of the proof.
        GenerationRollbackSlotProof rollbackSlot = GenerationRollbackSlot.RequireReady(root, inspection);

        string livePointerIdentity;
        // The live pointer and receipt must be the staged objects themselves: same text, same hash
        // and same file identity as recorded in the intents.
        string livePointer = ReadOptionalImmutableText(Path.Combine(root, "install", "active-generation.json"), out livePointerIdentity);
        string liveReceiptIdentity;
        string liveReceipt = ReadOptionalImmutableText(Path.Combine(root, "install", "receipt.json"), out liveReceiptIdentity);
        if (!string.Equals(livePointer, stagedPointer.Payload, StringComparison.Ordinal)
            || !string.Equals(GenerationHash.Text(livePointer), stagedPointer.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(livePointerIdentity, stagedPointer.Identity, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(liveReceipt, stagedReceipt.Payload, StringComparison.Ordinal)
            || !string.Equals(GenerationHash.Text(liveReceipt), stagedReceipt.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(liveReceiptIdentity, stagedReceipt.Identity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("COMMIT_BOUNDARY_LIVE_AUTHORITY_MISMATCH");
        }

        // The live identities are returned; the checks above have already made them equal to the
        // staged ones.
        return new GenerationCommitBoundaryProof {
            PointerSha256 = stagedPointer.Sha256,
            PointerIdentity = livePointerIdentity,
            InstallReceiptSha256 = stagedReceipt.Sha256,
            InstallReceiptIdentity = liveReceiptIdentity,
            RollbackPointerIdentity = rollbackPointerIdentity,
            RollbackInstallReceiptIdentity = rollbackReceiptIdentity,
            RollbackSlotRelativePath = rollbackSlot.RelativePath,
            RollbackSlotSha256 = rollbackSlot.Sha256,
            RollbackSlotIdentity = rollbackSlot.Identity,
            RollbackGenerationDirectoryIdentity = rollbackSlot.GenerationDirectoryIdentity,
            VersionDirectoryIdentity = versionDirectoryIdentity
        };
    }

    /// <summary>
    /// Runs recovery for every attempt, or only for onlyAttemptId when one is given. It returns at
    /// the first attempt that needs a retry or is blocked. Codes starting with
    /// RECOVERY_RETRY_REQUIRED leave the attempt untouched. Codes starting with CORRUPT_BLOCKED
    /// follow a corrupt marker written to the attempt, except for structural corruption found
    /// during inspection. Success stays true only if every non-terminal attempt in scope recovered,
    /// and RecoveredAttempts counts them.
    /// </summary>
    public static GenerationRecoveryResult RecoverAll(string root, string onlyAttemptId, Action<string> log) {
        // If no attempt in scope is non-terminal, this default code is what gets returned.
        GenerationRecoveryResult result = new GenerationRecoveryResult { Success = true, Code = "NO_RECOVERY_NEEDED" };
        // An empty or null id selects all attempts.
        bool exactMode = !String.IsNullOrEmpty(onlyAttemptId);
        bool sawExact = false;
        // The lease spans every step below. Each early return leaves the using block, so the lease
        // is released on every path.
        using (GenerationRootLease.Acquire(root)) {
        GenerationTransactionNamespaceInspection transactionNamespace = GenerationJournal.InspectTransactionNamespace(root);
        // A retryable namespace is checked before a corrupt one, so a transient read error is
        // never reported as corruption.
        if (transactionNamespace.Retryable) {
            result.Success = false;
            result.Code = "RECOVERY_RETRY_REQUIRED:" + transactionNamespace.Code;
            return result;
        }
        if (transactionNamespace.Corrupt) {
            result.Success = false;
            result.Code = "CORRUPT_BLOCKED:TRANSACTIONS_AUTHORITY:" + transactionNamespace.Code;
            return result;
        }
        try {
            // Rollback slot entries are validated before any attempt is touched.
            // InvalidDataException means corruption. UnauthorizedAccessException and IOException,
            // including FileNotFoundException, mean a retry.
            GenerationRollbackSlot.ValidateEntries(root);
        } catch (InvalidDataException ex) {
            result.Success = false;
            result.Code = "CORRUPT_BLOCKED:ROLLBACK_AUTHORITY:" + ex.Message;
            return result;
        } catch (UnauthorizedAccessException) {
            result.Success = false;
            result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT";
            return result;
        } catch (IOException) {
            result.Success = false;
            result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT";
            return result;
        }
        // With no transactions namespace there is nothing to recover, but the rollback slot
        // namespace is still validated. In exact mode the requested attempt cannot exist, so the
        // result is blocked.
        if (!transactionNamespace.Exists) {
            try {
                GenerationRollbackSlot.ValidateNamespace(root);
            } catch (InvalidDataException ex) {
                result.Success = false;
                result.Code = "CORRUPT_BLOCKED:ROLLBACK_AUTHORITY:" + ex.Message;
                return result;
            } catch (UnauthorizedAccessException) {
                result.Success = false;
                result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT";
                return result;
            } catch (IOException) {
                result.Success = false;
                result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT";
                return result;
            }
            if (exactMode) { result.Success = false; result.Code = "EXACT_ATTEMPT_MISSING_BLOCKED"; }
            return result;
        }
        List<GenerationAttemptInspection> inspections = new List<GenerationAttemptInspection>();
        // Every attempt is inspected before any is recovered. One busy or corrupt attempt
        // therefore blocks the whole run, including attempts listed before it.
        foreach (string attempt in transactionNamespace.Attempts) {
            GenerationAttemptInspection inspection = GenerationJournal.Inspect(attempt);
            if (inspection.Retryable) {
                result.Success = false;
                result.Code = "RECOVERY_RETRY_REQUIRED:" + Path.GetFileName(attempt) + ":" + inspection.Code;
                return result;
            }
            if (inspection.Corrupt) {
                // Structural corruption is reported without writing a marker. Other corruption is
                // marked first, and a marker that cannot be written turns the result into a retry.
                if (!inspection.Structural && !TryMarkCorrupt(attempt, inspection.Code)) {
                    result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:" + Path.GetFileName(attempt) + ":CORRUPT_MARKER_IO_TRANSIENT"; return result;
                }
                result.Success = false;
                result.Code = "CORRUPT_BLOCKED:" + Path.GetFileName(attempt) + ":" + inspection.Code;
                return result;
            }
            inspections.Add(inspection);
            // The match is against the attempt directory's file name, compared ordinally.
            if (String.Equals(Path.GetFileName(attempt), onlyAttemptId, StringComparison.Ordinal)) sawExact = true;
        }
        if (exactMode && !sawExact) { result.Success = false; result.Code = "EXACT_ATTEMPT_MISSING_BLOCKED"; return result; }
        // In exact mode every other attempt must already be terminal. For example, another attempt
        // B whose last state is PUBLISHED makes the result RECOVERY_REQUIRED:B:PUBLISHED, and
        // nothing is recovered.
        if (exactMode) {
            foreach (GenerationAttemptInspection inspection in inspections) {
                if (!String.Equals(inspection.AttemptId, onlyAttemptId, StringComparison.Ordinal) && !inspection.Terminal) {
                    result.Success = false; result.Code = "RECOVERY_REQUIRED:" + inspection.AttemptId + ":" + inspection.LastState; return result;
                }
            }
        }
        try {
            // The rollback slot namespace is validated again, now that the transactions namespace
            // is known to exist and every attempt has passed inspection.
            GenerationRollbackSlot.ValidateNamespace(root);
        } catch (InvalidDataException ex) {
            result.Success = false;
            result.Code = "CORRUPT_BLOCKED:ROLLBACK_AUTHORITY:" + ex.Message;
            return result;
        } catch (UnauthorizedAccessException) {
            result.Success = false;
            result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT";
            return result;
        } catch (IOException) {
            result.Success = false;
            result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT";
            return result;
        }
        // Attempts are recovered in the order the namespace listed them.
        foreach (GenerationAttemptInspection originalInspection in inspections) {
            string attempt = originalInspection.Directory;
            if (exactMode && !String.Equals(originalInspection.AttemptId, onlyAttemptId, StringComparison.Ordinal)) continue;
            GenerationAttemptInspection inspection = originalInspection;
            if (inspection.Terminal) continue;
            // A pending receipt is quarantined first. The returned inspection replaces the
            // original, so RecoverAttempt sees the journal as it stands after quarantine.
            if (!String.IsNullOrEmpty(inspection.PendingReceiptPath)) {
                try {
                    inspection = GenerationJournal.QuarantinePendingForRecovery(inspection);
                } catch (InvalidDataException ex) {
                    string pendingCode = "PENDING_RECOVERY_FAILED:" + ex.Message;
                    if (!TryMarkCorrupt(attempt, pendingCode)) {
                        result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:" + Path.GetFileName(attempt) + ":CORRUPT_MARKER_IO_TRANSIENT"; return result;
                    }
                    result.Success = false; result.Code = "CORRUPT_BLOCKED:" + Path.GetFileName(attempt) + ":" + pendingCode; return result;
                } catch (UnauthorizedAccessException) {
                    result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:" + Path.GetFileName(attempt) + ":PENDING_QUARANTINE_IO_TRANSIENT"; return result;
                } catch (IOException) {
                    result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:" + Path.GetFileName(attempt) + ":PENDING_QUARANTINE_IO_TRANSIENT"; return result;
                } catch (Exception ex) {
                    string pendingCode = "PENDING_RECOVERY_FAILED:" + ex.Message;
                    if (!TryMarkCorrupt(attempt, pendingCode)) {
                        result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:" + Path.GetFileName(attempt) + ":CORRUPT_MARKER_IO_TRANSIENT"; return result;
                    }
                    result.Success = false; result.Code = "CORRUPT_BLOCKED:" + Path.GetFileName(attempt) + ":" + pendingCode; return result;
                }
            }
            string recovered;
            try {
                // RecoverAttempt returns a code instead of throwing for most outcomes. Exceptions
                // that escape it are mapped here: InvalidDataException messages starting with
                // TXN_ROLLBACK_SLOT_ are kept as they are, other invalid data and any other
                // exception become TXN_ACTIVE_GENERATION_INVALID, and access or IO errors become
                // JOURNAL_IO_TRANSIENT.
                recovered = RecoverAttempt(root, inspection);
            } catch (InvalidDataException ex) {
                recovered = ex.Message.StartsWith("TXN_ROLLBACK_SLOT_", StringComparison.Ordinal) ? ex.Message : "TXN_ACTIVE_GENERATION_INVALID";
            } catch (UnauthorizedAccessException) { recovered = "JOURNAL_IO_TRANSIENT"; } catch (IOException) { recovered = "JOURNAL_IO_TRANSIENT"; } catch { recovered = "TXN_ACTIVE_GENERATION_INVALID"; }
            if (!String.Equals(recovered, "RECOVERED", StringComparison.Ordinal)) {
                if (recovered.EndsWith("IO_TRANSIENT", StringComparison.Ordinal)) {
                    result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:" + Path.GetFileName(attempt) + ":" + recovered; return result;
                }
                if (!TryMarkCorrupt(attempt, recovered)) {
                    result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:" + Path.GetFileName(attempt) + ":CORRUPT_MARKER_IO_TRANSIENT"; return result;
                }
                result.Success = false;
                result.Code = "CORRUPT_BLOCKED:" + Path.GetFileName(attempt) + ":" + recovered;
                return result;
            }
            // Code is set to RECOVERED only after at least one attempt recovers. The log callback
            // is optional and receives the attempt directory name.
            result.RecoveredAttempts++;
            result.Code = "RECOVERED";
            if (log != null) log("已恢复安装事务：" + Path.GetFileName(attempt));
        }
        }
        return result;
    }

    /// <summary>
    /// Returns false only for access or IO failures while writing the marker. Any other exception
    /// from MarkCorrupt propagates to the caller.
    /// </summary>
    private static bool TryMarkCorrupt(string attempt, string code) {
        try { GenerationJournal.MarkCorrupt(attempt, code); return true; }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Chooses and runs a recovery path for one non-terminal attempt. It first finishes a pending
    /// rollback slot creation, then reads the live pointer hash and takes one of four paths.
    /// ROLLBACK_INTENT resumes the rollback. A live hash equal to newPointerSha256 rolls forward to
    /// COMMITTED. A live hash equal to oldPointerSha256 records an abort. Anything else returns
    /// RECOVERY_POINTER_TOPOLOGY_UNKNOWN.
    /// </summary>
    private static string RecoverAttempt(string root, GenerationAttemptInspection inspection) {
        Dictionary<string, object> common = GenerationJournal.CommonFrom(inspection.LastReceipt);
        // An interrupted rollback slot creation is reconciled and then recorded as
        // ROLLBACK_POINTER_READY, chained to the last receipt with the next sequence number.
        if (String.Equals(inspection.LastState, "ROLLBACK_POINTER_CREATE_INTENT",
                          StringComparison.Ordinal)) {
            GenerationRollbackSlotProof proof = GenerationRollbackSlot.ReconcileCreateIntent(root, inspection);
            RecoveryFault("after-rollback-slot-reconcile-before-ready");
            GenerationJournal.Append(inspection.Directory, common, inspection.LastSeq + 1,
                inspection.LastReceiptSha256, "ROLLBACK_POINTER_READY",
                GenerationRollbackSlot.ReadyObjects(proof, "published_new"));
            // The journal is re-read so that the state, sequence and previous hash used below
            // include the READY receipt just written. A re-read that is retryable or corrupt ends
            // recovery with its own code.
            inspection = GenerationJournal.Inspect(inspection.Directory);
            if (inspection.Retryable) return "ROLLBACK_SLOT_JOURNAL_IO_TRANSIENT";
            if (inspection.Corrupt) return "TXN_ROLLBACK_SLOT_HISTORY_MISMATCH";
            common = GenerationJournal.CommonFrom(inspection.LastReceipt);
        }
        // Once READY has been recorded, the slot must still be ready. An InvalidDataException
        // thrown here reaches RecoverAll, which keeps messages starting with TXN_ROLLBACK_SLOT_.
        if (FindReceipt(inspection, "ROLLBACK_POINTER_READY") != null) {
            GenerationRollbackSlot.RequireReady(root, inspection);
        }
        string activePath = Path.Combine(root, "install", "active-generation.json");
        string activeIdentity;
        string activePayload = ReadOptionalImmutableText(activePath, out activeIdentity);
        // A missing pointer hashes to the empty string. For a first install with no old pointer,
        // oldPointerSha256 is also empty, so an absent pointer takes the abort path at the
        // old-hash comparison below.
        string activeSha = activePayload.Length == 0 ? "" : GenerationHash.Text(activePayload);
        string oldSha = GenerationJson.String(common, "oldPointerSha256", false);
        string newSha = GenerationJson.String(common, "newPointerSha256", false);
        // seq and previous start from the journal's last receipt. Each Append below receives ++seq
        // and the previous hash, and returns the hash that the next Append links to.
        int seq = inspection.LastSeq;
        string previous = inspection.LastReceiptSha256;
        string attemptDir = inspection.Directory;
        Dictionary<string, object> objects = new Dictionary<string, object>();

        // A resumed rollback is continued before the live pointer is looked at. A partly restored
        // pointer could otherwise match either hash and send recovery down the wrong path.
        if (String.Equals(inspection.LastState, "ROLLBACK_INTENT", StringComparison.Ordinal)) {
            return RecoverFailedPublication(root, inspection, common, ref seq, ref previous);
        }

        // The new pointer is live, so recovery rolls forward. newSha must be non-empty, so an
        // absent pointer never counts as the new one.
        if (newSha.Length > 0 && String.Equals(activeSha, newSha, StringComparison.OrdinalIgnoreCase)) {
            try {
                string newPointerPayload = GenerationJson.String(common, "newPointerPayload", true);
                Dictionary<string, object> publishObjects = RequirePublishIntent(root, inspection, common);
                GenerationStagedText stagedPointer = StagedFromIntent(root, inspection.Directory,
                    publishObjects, "intendedPointer", "active-generation.intended-new.json");
                // The live pointer must be the staged file itself, with the same identity, not
                // merely a file with the same text.
                if (!string.Equals(ReadOptionalImmutableText(activePath, out activeIdentity),
                    stagedPointer.Payload, StringComparison.Ordinal)
                    || !String.Equals(activeIdentity, stagedPointer.Identity,
                        StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("RECOVERY_LIVE_POINTER_IDENTITY_MISMATCH");
                }
                Dictionary<string, object> pointer = GenerationJson.ParseObject(newPointerPayload);
                string generationId = GenerationJson.String(pointer, "generationId", true);
                string generationDir = Path.Combine(root, "versions", generationId);
                GenerationTree.Verify(generationDir, generationId,
                    GenerationJson.String(pointer, "generationManifestSha256", true), true);
                GenerationPackageAuthority.VerifyFromAttempt(generationDir, inspection,
                    GenerationJson.String(publishObjects, "packageAuthoritySha256", true));
                // Before PUBLISHED has been recorded, it is recorded now with the observed hash
                // and identity. Once it exists, its recorded observation must name the staged
                // pointer.
                if (!(String.Equals(inspection.LastState, "PUBLISHED", StringComparison.Ordinal)
                    || String.Equals(inspection.LastState, "INSTALL_RECEIPT_INTENT", StringComparison.Ordinal)
                    || String.Equals(inspection.LastState, "INSTALL_RECEIPT_READY", StringComparison.Ordinal))) {
                    objects["recoveredPointerSha256"] = activeSha;
                    objects["activePointerSha256"] = activeSha;
                    objects["activePointerIdentity"] = activeIdentity;
                    previous = GenerationJournal.Append(attemptDir, common, ++seq, previous, "PUBLISHED", objects);
                } else {
                    Dictionary<string, object> publishedObjects = GenerationJson.Object(
                        FindReceipt(inspection, "PUBLISHED"), "objects");
                    if (!string.Equals(GenerationJson.String(publishedObjects, "activePointerIdentity", true),
                        stagedPointer.Identity, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(GenerationJson.String(publishedObjects, "activePointerSha256", true),
                            stagedPointer.Sha256, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("PUBLISHED_POINTER_OBSERVATION_MISMATCH");
                    }
                }
                GenerationStagedText stagedReceipt;
                // No install receipt intent yet: the receipt is staged and the intent recorded
                // before anything is published. When an intent already exists, the staged receipt
                // it names is reused instead of staging a new one.
                if (!String.Equals(inspection.LastState, "INSTALL_RECEIPT_INTENT", StringComparison.Ordinal)
                    && !String.Equals(inspection.LastState, "INSTALL_RECEIPT_READY", StringComparison.Ordinal)) {
                    stagedReceipt = GenerationInstallReceipt.Stage(attemptDir, common, pointer);
                    objects = new Dictionary<string, object>();
                    objects["activePointerSha256"] = activeSha;
                    objects["activePointerIdentity"] = activeIdentity;
                    // The expected old receipt values are copied from the publish intent.
                    // RequireInstallReceiptIntent later checks that the two agree.
                    objects["expectedOldInstallReceiptIdentity"] = GenerationJson.String(publishObjects, "oldInstallReceiptIdentity", false);
                    objects["expectedOldInstallReceiptPayload"] = GenerationJson.String(publishObjects, "oldInstallReceiptPayload", false);
                    objects["expectedOldInstallReceiptSha256"] = GenerationJson.String(publishObjects, "oldInstallReceiptSha256", false);
                    objects["generationId"] = generationId;
                    objects["intendedInstallReceiptIdentity"] = stagedReceipt.Identity;
                    objects["intendedInstallReceiptPayload"] = stagedReceipt.Payload;
                    objects["intendedInstallReceiptSha256"] = stagedReceipt.Sha256;
                    // The staged path is stored relative to root with forward slashes.
                    // StagedFromIntent resolves it again and requires it to be
                    // private-staging/install-receipt.intended-new.json under this attempt.
                    objects["intendedInstallReceiptStagedRelativePath"] = RelativeToRoot(root, stagedReceipt.Path);
                    previous = GenerationJournal.Append(attemptDir, common, ++seq, previous, "INSTALL_RECEIPT_INTENT", objects);
                } else {
                    Dictionary<string, object> intentObjects = RequireInstallReceiptIntent(root,
                        inspection, publishObjects, stagedPointer, pointer);
                    stagedReceipt = StagedFromIntent(root, inspection.Directory, intentObjects,
                        "intendedInstallReceipt", "install-receipt.intended-new.json");
                }
                // At INSTALL_RECEIPT_READY the receipt is already live, so it is only checked
                // against the staged receipt and the READY observation. Otherwise the staged
                // receipt is published against the old receipt's payload and identity, and READY
                // is appended.
                if (String.Equals(inspection.LastState, "INSTALL_RECEIPT_READY", StringComparison.Ordinal)) {
                    string receiptIdentity;
                    string receiptPayload = GenerationInstallReceipt.ReadVerifiedPayload(root, pointer, out receiptIdentity);
                    string receiptSha = GenerationHash.Text(receiptPayload);
                    if (!string.Equals(receiptPayload, stagedReceipt.Payload, StringComparison.Ordinal)
                        || !string.Equals(receiptIdentity, stagedReceipt.Identity, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("INSTALL_RECEIPT_READY_LIVE_IDENTITY_MISMATCH");
                    }
                    Dictionary<string, object> readyObjects = GenerationJson.Object(
                        FindReceipt(inspection, "INSTALL_RECEIPT_READY"), "objects");
                    if (!string.Equals(GenerationJson.String(readyObjects, "installReceiptIdentity", true),
                        stagedReceipt.Identity, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(GenerationJson.String(readyObjects, "installReceiptSha256", true),
                            stagedReceipt.Sha256, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("INSTALL_RECEIPT_READY_OBSERVATION_MISMATCH");
                    }
                } else {
                    string receiptSha = GenerationInstallReceipt.PublishStaged(root, attemptDir,
                        common, pointer, stagedReceipt,
                        GenerationJson.String(publishObjects, "oldInstallReceiptPayload", false),
                        GenerationJson.String(publishObjects, "oldInstallReceiptIdentity", false));
                    // The identity check confirms that receipt.json is now the staged file, not
                    // some other file with the same text.
                    string receiptIdentity = GenerationFileIdentity.CaptureImmutableFile(
                        Path.Combine(root, "install", "receipt.json"));
                    if (!string.Equals(receiptIdentity, stagedReceipt.Identity, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("RECOVERED_INSTALL_RECEIPT_IDENTITY_MISMATCH");
                    }
                    objects = new Dictionary<string, object>();
                    objects["installReceiptIdentity"] = receiptIdentity;
                    objects["installReceiptSha256"] = receiptSha;
                    previous = GenerationJournal.Append(attemptDir, common, ++seq, previous, "INSTALL_RECEIPT_READY", objects);
                }
                // Re-runs the full commit boundary check. It re-inspects the journal, so the
                // INSTALL_RECEIPT_READY receipt just appended is what it sees as the last state.
                GenerationCommitBoundaryProof proof = VerifyCommitBoundaryAuthorityAndRollbackSet(root, attemptDir);
                objects = new Dictionary<string, object>();
                objects["activePointerSha256"] = proof.PointerSha256;
                objects["activePointerIdentity"] = proof.PointerIdentity;
                objects["installReceiptSha256"] = proof.InstallReceiptSha256;
                objects["installReceiptIdentity"] = proof.InstallReceiptIdentity;
                objects["rollbackPointerIdentity"] = proof.RollbackPointerIdentity;
                objects["rollbackInstallReceiptIdentity"] = proof.RollbackInstallReceiptIdentity;
                objects["rollbackSlotRelativePath"] = proof.RollbackSlotRelativePath;
                objects["rollbackSlotPayloadSha256"] = proof.RollbackSlotSha256;
                objects["rollbackSlotIdentity"] = proof.RollbackSlotIdentity;
                objects["rollbackGenerationDirectoryIdentity"] = proof.RollbackGenerationDirectoryIdentity;
                objects["versionDirectoryIdentity"] = proof.VersionDirectoryIdentity;
                // COMMITTED is the last receipt written, so the hash Append returns is not needed.
                GenerationJournal.Append(attemptDir, common, ++seq, previous, "COMMITTED", objects);
                return "RECOVERED";
            } catch (FileNotFoundException) {
                return RecoverFailedPublication(root, inspection, common, ref seq, ref previous);
            } catch (DirectoryNotFoundException) {
                return RecoverFailedPublication(root, inspection, common, ref seq, ref previous);
            } catch (InvalidDataException) {
                return RecoverFailedPublication(root, inspection, common, ref seq, ref previous);
            } catch (InvalidOperationException) {
                return RecoverFailedPublication(root, inspection, common, ref seq, ref previous);
            }
        }

        // The old pointer is live. With a PUBLISHED receipt already recorded, the rollback path
        // rejects this state: RecoverFailedPublicationCore throws when the old pointer is live,
        // PUBLISHED exists and no rollback is being resumed.
        if (String.Equals(activeSha, oldSha, StringComparison.OrdinalIgnoreCase)) {
            if (FindReceipt(inspection, "PUBLISHED") != null) return RecoverFailedPublication(root, inspection, common, ref seq, ref previous);
            string oldPayload = GenerationJson.String(common, "oldPointerPayload", false);
            GenerationAuthorityDecision oldDecision;
            // Any failure while inspecting the old target counts as a failed decision and blocks
            // the attempt.
            try { oldDecision = GenerationAuthority.InspectRecoveryTarget(root, oldPayload, Path.GetFileName(attemptDir)); }
            catch { oldDecision = null; }
            if (oldDecision != null && oldDecision.Retryable) return "ROLLBACK_AUTHORITY_IO_TRANSIENT";
            // The live old authority must equal the snapshot taken at PREPARING. A pointer or
            // receipt that changed since then blocks the attempt instead of being recorded as
            // rolled back.
            if (oldDecision == null || !oldDecision.Allowed
                || !MatchesInitialOldAuthority(inspection, common, oldDecision)) {
                return "TXN_ROLLBACK_FAILED_BLOCKED";
            }
            // ABORT_INTENT is written at most once. A resumed abort whose last state is already
            // ABORT_INTENT goes straight to ROLLED_BACK.
            if (!String.Equals(inspection.LastState, "ABORT_INTENT", StringComparison.Ordinal)) {
                objects["recovery"] = "pre_publish_old_generation_preserved";
                previous = GenerationJournal.Append(attemptDir, common, ++seq, previous, "ABORT_INTENT", objects);
            }
            objects = new Dictionary<string, object>();
            objects["activePointerSha256"] = activeSha;
            GenerationJournal.Append(attemptDir, common, ++seq, previous, "ROLLED_BACK", objects);
            return "RECOVERED";
        }
        return "RECOVERY_POINTER_TOPOLOGY_UNKNOWN";
    }

    /// <summary>
    /// Maps failures of the rollback to codes. Missing files, invalid data and invalid operations
    /// become TXN_ROLLBACK_FAILED_BLOCKED. Access and other IO errors become
    /// ROLLBACK_AUTHORITY_IO_TRANSIENT, which RecoverAll treats as a retry. Because seq and
    /// previous are passed by ref, the caller's values advance with every Append made inside.
    /// </summary>
    private static string RecoverFailedPublication(string root, GenerationAttemptInspection inspection,
        Dictionary<string, object> common, ref int seq, ref string previous) {
        try {
            return RecoverFailedPublicationCore(root, inspection, common, ref seq, ref previous);
        } catch (FileNotFoundException) {
            return "TXN_ROLLBACK_FAILED_BLOCKED";
        } catch (DirectoryNotFoundException) {
            return "TXN_ROLLBACK_FAILED_BLOCKED";
        } catch (InvalidDataException) {
            return "TXN_ROLLBACK_FAILED_BLOCKED";
        } catch (InvalidOperationException) {
            return "TXN_ROLLBACK_FAILED_BLOCKED";
        } catch (UnauthorizedAccessException) {
            return "ROLLBACK_AUTHORITY_IO_TRANSIENT";
        } catch (IOException) {
            return "ROLLBACK_AUTHORITY_IO_TRANSIENT";
        }
    }

    /// <summary>
    /// Restores the exact old pointer and receipt after a failed publication. First it validates
    /// the journal snapshots, the backups and the old authority. Then it classifies the live
    /// objects as old or new and records or re-checks a ROLLBACK_INTENT. Next it moves each new
    /// object to a failed-new quarantine file, restoring the old one from its backup where one
    /// existed. Finally it reads everything back, verifies the terminal evidence and appends
    /// ROLLED_BACK.
    /// </summary>
    private static string RecoverFailedPublicationCore(string root, GenerationAttemptInspection inspection,
        Dictionary<string, object> common, ref int seq, ref string previous) {
        string attemptDir = inspection.Directory;
        string oldPayload = GenerationJson.String(common, "oldPointerPayload", false);
        string newPayload = GenerationJson.String(common, "newPointerPayload", true);
        string oldSha = GenerationJson.String(common, "oldPointerSha256", false);
        string newSha = GenerationJson.String(common, "newPointerSha256", true);
        // The common block must be self-consistent: each hash must be the hash of its payload. An
        // empty old payload must come with an empty old hash.
        if (!string.Equals(oldSha, oldPayload.Length == 0 ? "" : GenerationHash.Text(oldPayload), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(newSha, GenerationHash.Text(newPayload), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("ROLLBACK_POINTER_COMMON_INVALID");
        }
        Dictionary<string, object> publishObjects = RequirePublishIntent(root, inspection, common);
        GenerationStagedText stagedNewPointer = StagedFromIntent(root, attemptDir, publishObjects,
            "intendedPointer", "active-generation.intended-new.json");
        string oldPointerIdentity = GenerationJson.String(publishObjects, "oldPointerIdentity", false);
        string oldReceiptPayload = GenerationJson.String(publishObjects, "oldInstallReceiptPayload", false);
        string oldReceiptSha = GenerationJson.String(publishObjects, "oldInstallReceiptSha256", false);
        string oldReceiptIdentity = GenerationJson.String(publishObjects, "oldInstallReceiptIdentity", false);
        // The old pointer and old receipt must both exist or both be absent, the receipt hash must
        // match its payload, and an existing old pair must carry both identities. For example, an
        // old pointer recorded with an empty old receipt payload is rejected.
        if ((oldPayload.Length == 0) != (oldReceiptPayload.Length == 0)
            || !string.Equals(oldReceiptSha, oldReceiptPayload.Length == 0 ? "" : GenerationHash.Text(oldReceiptPayload), StringComparison.OrdinalIgnoreCase)
            || (oldPayload.Length > 0 && (String.IsNullOrEmpty(oldPointerIdentity) || String.IsNullOrEmpty(oldReceiptIdentity)))) {
            throw new InvalidDataException("ROLLBACK_OLD_RECEIPT_SNAPSHOT_INVALID");
        }
        Dictionary<string, object> newPointer = GenerationJson.ParseObject(newPayload);
        Dictionary<string, object> intentObjects = null;
        GenerationStagedText stagedNewReceipt = null;
        // A staged new receipt exists only if an install receipt intent was recorded. When it is
        // null, the live receipt must still be the old one.
        if (FindReceipt(inspection, "INSTALL_RECEIPT_INTENT") != null) {
            intentObjects = RequireInstallReceiptIntent(root, inspection, publishObjects, stagedNewPointer, newPointer);
            stagedNewReceipt = StagedFromIntent(root, attemptDir, intentObjects,
                "intendedInstallReceipt", "install-receipt.intended-new.json");
        }
        string pointerBackup = Path.Combine(attemptDir, "active-generation.before.json");
        GenerationStagedText oldPointerBackup;
        // A backup is optional at this point. One that exists must match the old snapshot in
        // payload, hash and identity.
        bool hasPointerBackup = GenerationDurableFile.TryReadImmutableText(pointerBackup, out oldPointerBackup);
        if (hasPointerBackup && (!String.Equals(oldPointerBackup.Payload, oldPayload, StringComparison.Ordinal)
            || !String.Equals(oldPointerBackup.Sha256, oldSha, StringComparison.OrdinalIgnoreCase)
            || !String.Equals(oldPointerBackup.Identity, oldPointerIdentity, StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidDataException("ROLLBACK_OLD_POINTER_BACKUP_INVALID");
        }
        string receiptBackup = Path.Combine(attemptDir, "install-receipt.before.json");
        GenerationStagedText oldReceiptBackup;
        bool hasReceiptBackup = GenerationDurableFile.TryReadImmutableText(receiptBackup, out oldReceiptBackup);
        if (hasReceiptBackup && (!String.Equals(oldReceiptBackup.Payload, oldReceiptPayload, StringComparison.Ordinal)
            || !String.Equals(oldReceiptBackup.Sha256, oldReceiptSha, StringComparison.OrdinalIgnoreCase)
            || !String.Equals(oldReceiptBackup.Identity, oldReceiptIdentity, StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidDataException("ROLLBACK_OLD_RECEIPT_BACKUP_INVALID");
        }

        // The old pair is checked as a recovery target before any live file is read or changed.
        GenerationAuthorityDecision rollbackAuthority = GenerationAuthority.InspectDetachedRecoveryTarget(
            root, oldPayload, oldReceiptPayload, Path.GetFileName(attemptDir));
        if (rollbackAuthority.Retryable) return "ROLLBACK_AUTHORITY_IO_TRANSIENT";
        if (!rollbackAuthority.Allowed
            || !String.Equals(rollbackAuthority.PointerPayload ?? "", oldPayload, StringComparison.Ordinal)
            || !String.Equals(rollbackAuthority.InstallReceiptPayload ?? "", oldReceiptPayload, StringComparison.Ordinal)) {
            throw new InvalidDataException("ROLLBACK_OLD_AUTHORITY_INVALID");
        }

        string livePointerPath = Path.Combine(root, "install", "active-generation.json");
        string liveReceiptPath = Path.Combine(root, "install", "receipt.json");
        string livePointerIdentity;
        string livePointer = ReadOptionalImmutableText(livePointerPath, out livePointerIdentity);
        string liveReceiptIdentity;
        string liveReceipt = ReadOptionalImmutableText(liveReceiptPath, out liveReceiptIdentity);
        // The live pointer must be either the staged new pointer or the old payload, with the
        // matching identity. For a first install with no pointer, the empty old payload and empty
        // identity match an absent file.
        bool observedNewPointer = String.Equals(livePointer, stagedNewPointer.Payload, StringComparison.Ordinal);
        bool observedOldPointer = String.Equals(livePointer, oldPayload, StringComparison.Ordinal);
        if (!observedNewPointer && !observedOldPointer
            || observedNewPointer && !String.Equals(livePointerIdentity, stagedNewPointer.Identity, StringComparison.OrdinalIgnoreCase)
            || observedOldPointer && !String.Equals(livePointerIdentity, oldPointerIdentity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("ROLLBACK_LIVE_POINTER_OBJECT_MISMATCH");
        }
        bool observedNewReceipt = stagedNewReceipt != null && String.Equals(liveReceipt, stagedNewReceipt.Payload, StringComparison.Ordinal);
        bool observedOldReceipt = String.Equals(liveReceipt, oldReceiptPayload, StringComparison.Ordinal);
        // An absent receipt is accepted only when an old receipt existed, a new receipt intent was
        // recorded and the receipt backup is present. The restore below then puts the old receipt
        // back from that backup.
        bool observedMissingReceiptWithOldPayload = liveReceipt.Length == 0 && oldReceiptPayload.Length > 0
            && stagedNewReceipt != null && hasReceiptBackup;
        if (!observedNewReceipt && !observedOldReceipt && !observedMissingReceiptWithOldPayload
            || observedNewReceipt && !String.Equals(liveReceiptIdentity, stagedNewReceipt.Identity, StringComparison.OrdinalIgnoreCase)
            || observedOldReceipt && !String.Equals(liveReceiptIdentity, oldReceiptIdentity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("ROLLBACK_LIVE_RECEIPT_OBJECT_MISMATCH");
        }
        // Without a receipt intent, the receipt must never have left its old state.
        if (stagedNewReceipt == null && !observedOldReceipt) {
            throw new InvalidDataException("ROLLBACK_RECEIPT_CHANGED_WITHOUT_INTENT");
        }
        bool rollbackResumed = String.Equals(inspection.LastState, "ROLLBACK_INTENT", StringComparison.Ordinal);
        // A fresh rollback that finds the old pointer live after PUBLISHED was recorded has no
        // evidence of what happened to the published pointer, so it is blocked.
        if (!rollbackResumed && observedOldPointer && FindReceipt(inspection, "PUBLISHED") != null) {
            throw new InvalidDataException("ROLLBACK_FAILED_POINTER_EVIDENCE_MISSING");
        }
        // Whenever the new pointer or receipt is live over an existing old one, its backup must
        // exist, because the restore step reads the old object from that backup.
        if (oldPayload.Length > 0 && observedNewPointer && !hasPointerBackup) {
            throw new InvalidDataException("ROLLBACK_OLD_POINTER_BACKUP_REQUIRED");
        }
        if (oldReceiptPayload.Length > 0 && (observedNewReceipt || observedMissingReceiptWithOldPayload) && !hasReceiptBackup) {
            throw new InvalidDataException("ROLLBACK_OLD_RECEIPT_BACKUP_REQUIRED");
        }

        string failedReceiptPayload = stagedNewReceipt == null ? "" : stagedNewReceipt.Payload;
        string failedReceiptSha = stagedNewReceipt == null ? "" : stagedNewReceipt.Sha256;
        string failedReceiptIdentity = stagedNewReceipt == null ? "" : stagedNewReceipt.Identity;
        // For a fresh rollback, present or absent reflects the live files now. On resume the
        // recorded values are used instead, since a partial restore may already have moved the new
        // objects away.
        string failedPointerObserved = observedNewPointer ? "present" : "absent";
        string failedReceiptObserved = observedNewReceipt ? "present" : "absent";
        string failedReceiptPayloadObserved;
        string failedReceiptShaObserved;
        // On resume, every value recorded in ROLLBACK_INTENT must equal what is recomputed from
        // the intents and the common block. Only then is the earlier observation trusted.
        if (rollbackResumed) {
            Dictionary<string, object> observations = GenerationJson.Object(inspection.LastReceipt, "objects");
            string oldReceiptPayloadObserved = GenerationJson.String(observations, "oldInstallReceiptPayload", false);
            string oldReceiptShaObserved = GenerationJson.String(observations, "oldInstallReceiptSha256", false);
            string oldReceiptIdentityObserved = GenerationJson.String(observations, "oldInstallReceiptIdentity", false);
            failedReceiptPayloadObserved = GenerationJson.String(observations, "failedInstallReceiptPayload", false);
            failedReceiptShaObserved = GenerationJson.String(observations, "failedInstallReceiptSha256", false);
            failedPointerObserved = GenerationJson.String(observations, "failedPointerObserved", true);
            failedReceiptObserved = GenerationJson.String(observations, "failedInstallReceiptObserved", true);
            if (failedPointerObserved != "present" && failedPointerObserved != "absent"
                || failedReceiptObserved != "present" && failedReceiptObserved != "absent") {
                throw new InvalidDataException("ROLLBACK_INTENT_OBSERVATION_INVALID");
            }
            if (!string.Equals(GenerationJson.String(observations, "failedPointerPayload", true), stagedNewPointer.Payload, StringComparison.Ordinal)
                || !string.Equals(GenerationJson.String(observations, "failedPointerSha256", true), stagedNewPointer.Sha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GenerationJson.String(observations, "failedPointerIdentity", true), stagedNewPointer.Identity, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GenerationJson.String(observations, "rollbackPointerPayload", false), oldPayload, StringComparison.Ordinal)
                || !string.Equals(GenerationJson.String(observations, "rollbackPointerSha256", false), oldSha, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GenerationJson.String(observations, "rollbackPointerIdentity", false), oldPointerIdentity, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(oldReceiptPayloadObserved, oldReceiptPayload, StringComparison.Ordinal)
                || !string.Equals(oldReceiptShaObserved, oldReceiptSha, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(oldReceiptIdentityObserved, oldReceiptIdentity, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(failedReceiptPayloadObserved, failedReceiptPayload, StringComparison.Ordinal)
                || !string.Equals(failedReceiptShaObserved, failedReceiptSha, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GenerationJson.String(observations, "failedInstallReceiptIdentity", false), failedReceiptIdentity, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("ROLLBACK_INTENT_SNAPSHOT_INVALID");
            }
        } else {
            // For a fresh rollback, the full failed and rollback snapshot is journaled before any
            // live file changes. A crash after this point resumes through the ROLLBACK_INTENT path
            // in RecoverAttempt.
            Dictionary<string, object> rollback = new Dictionary<string, object>();
            rollback["failedInstallReceiptIdentity"] = failedReceiptIdentity ?? "";
            rollback["failedInstallReceiptPayload"] = failedReceiptPayload;
            rollback["failedInstallReceiptSha256"] = failedReceiptSha;
            rollback["failedInstallReceiptObserved"] = failedReceiptObserved;
            rollback["failedPointerIdentity"] = stagedNewPointer.Identity;
            rollback["failedPointerObserved"] = failedPointerObserved;
            rollback["failedPointerPayload"] = stagedNewPointer.Payload;
            rollback["failedPointerSha256"] = stagedNewPointer.Sha256;
            rollback["oldInstallReceiptIdentity"] = oldReceiptIdentity;
            rollback["oldInstallReceiptPayload"] = oldReceiptPayload;
            rollback["oldInstallReceiptSha256"] = oldReceiptSha;
            rollback["rollbackPointerIdentity"] = oldPointerIdentity;
            rollback["rollbackPointerPayload"] = oldPayload;
            rollback["rollbackPointerSha256"] = oldSha;
            previous = GenerationJournal.Append(attemptDir, common, ++seq, previous, "ROLLBACK_INTENT", rollback);
            RecoveryFault("after-rollback-intent");
        }

        // The quarantine files for the new objects sit in the attempt's private-staging directory.
        string failedPointerPath = Path.Combine(attemptDir, "private-staging", "active-generation.failed-new.json");
        string failedReceiptPath = Path.Combine(attemptDir, "private-staging", "install-receipt.failed-new.json");
        // On resume, if the new pointer was present and the old one is now live, the pointer must
        // already have been quarantined. The failed-new file is checked against the staged text,
        // hash and identity.
        if (rollbackResumed && observedOldPointer && String.Equals(failedPointerObserved, "present", StringComparison.Ordinal)) {
            GenerationDurableFile.ReadStagedText(failedPointerPath, stagedNewPointer.Payload,
                stagedNewPointer.Sha256, stagedNewPointer.Identity);
        }
        if (rollbackResumed && observedOldReceipt && String.Equals(failedReceiptObserved, "present", StringComparison.Ordinal)) {
            GenerationDurableFile.ReadStagedText(failedReceiptPath, stagedNewReceipt.Payload,
                stagedNewReceipt.Sha256, stagedNewReceipt.Identity);
        }
        // On resume, a new object that is still live must have been recorded as present. Otherwise
        // the recorded observation contradicts the disk.
        if (rollbackResumed && observedNewPointer && !String.Equals(failedPointerObserved, "present", StringComparison.Ordinal)) {
            throw new InvalidDataException("ROLLBACK_POINTER_OBSERVATION_MISMATCH");
        }
        if (rollbackResumed && observedNewReceipt && !String.Equals(failedReceiptObserved, "present", StringComparison.Ordinal)) {
            throw new InvalidDataException("ROLLBACK_RECEIPT_OBSERVATION_MISMATCH");
        }

        // The pointer is re-read. If it is not yet the old payload, it must be the staged new
        // pointer with its identity; anything else is a third value and is refused.
        livePointer = ReadOptionalImmutableText(livePointerPath, out livePointerIdentity);
        if (!String.Equals(livePointer, oldPayload, StringComparison.Ordinal)) {
            if (!String.Equals(livePointer, stagedNewPointer.Payload, StringComparison.Ordinal)
                || !String.Equals(livePointerIdentity, stagedNewPointer.Identity, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("ROLLBACK_POINTER_THIRD_VALUE");
            }
            GenerationStagedText failedPointerEvidence;
            bool pointerEvidenceOccupied = GenerationDurableFile.TryReadImmutableText(
                failedPointerPath, out failedPointerEvidence);
            // An occupied quarantine file would be overwritten or confuse the evidence, so the
            // rollback stops instead.
            if (pointerEvidenceOccupied) {
                throw new InvalidDataException("ROLLBACK_POINTER_QUARANTINE_OCCUPIED");
            }
            // With no old pointer, the new pointer is only moved to quarantine. Rollback then
            // leaves no pointer, which matches the empty old payload.
            if (oldPayload.Length == 0) {
                GenerationDurableFile.QuarantineTextCas(livePointerPath, stagedNewPointer.Payload,
                    stagedNewPointer.Identity, failedPointerPath);
            } else {
                // The restore source is the backup file, described by the old snapshot's values.
                // The backup's identity was checked to equal the old pointer identity, so the
                // restored pointer keeps that identity.
                GenerationStagedText restoredPointer = new GenerationStagedText();
                restoredPointer.Path = pointerBackup;
                restoredPointer.Payload = oldPayload;
                restoredPointer.Sha256 = oldSha;
                restoredPointer.Identity = oldPointerIdentity;
                GenerationDurableFile.ReplaceStagedTextCas(livePointerPath, restoredPointer,
                    stagedNewPointer.Payload, stagedNewPointer.Identity, failedPointerPath);
            }
        }
        RecoveryFault("after-rollback-pointer-restore");

        liveReceipt = ReadOptionalImmutableText(liveReceiptPath, out liveReceiptIdentity);
        if (!String.Equals(liveReceipt, oldReceiptPayload, StringComparison.Ordinal)) {
            // An absent receipt over an existing old one is restored from the backup, with an
            // empty expected live payload and identity.
            if (liveReceipt.Length == 0 && oldReceiptPayload.Length > 0) {
                GenerationStagedText restoredReceipt = new GenerationStagedText();
                restoredReceipt.Path = receiptBackup;
                restoredReceipt.Payload = oldReceiptPayload;
                restoredReceipt.Sha256 = oldReceiptSha;
                restoredReceipt.Identity = oldReceiptIdentity;
                GenerationDurableFile.ReplaceStagedTextCas(liveReceiptPath, restoredReceipt,
                    "", "", failedReceiptPath);
            } else if (stagedNewReceipt != null && String.Equals(liveReceipt, stagedNewReceipt.Payload, StringComparison.Ordinal)
                && String.Equals(liveReceiptIdentity, stagedNewReceipt.Identity, StringComparison.OrdinalIgnoreCase)) {
                GenerationStagedText failedReceiptEvidence;
                bool receiptEvidenceOccupied = GenerationDurableFile.TryReadImmutableText(
                    failedReceiptPath, out failedReceiptEvidence);
                if (receiptEvidenceOccupied) {
                    throw new InvalidDataException("ROLLBACK_RECEIPT_QUARANTINE_OCCUPIED");
                }
                if (oldReceiptPayload.Length == 0) {
                    GenerationDurableFile.QuarantineTextCas(liveReceiptPath, stagedNewReceipt.Payload,
                        stagedNewReceipt.Identity, failedReceiptPath);
                } else {
                    GenerationStagedText restoredReceipt = new GenerationStagedText();
                    restoredReceipt.Path = receiptBackup;
                    restoredReceipt.Payload = oldReceiptPayload;
                    restoredReceipt.Sha256 = oldReceiptSha;
                    restoredReceipt.Identity = oldReceiptIdentity;
                    GenerationDurableFile.ReplaceStagedTextCas(liveReceiptPath, restoredReceipt,
                        stagedNewReceipt.Payload, stagedNewReceipt.Identity, failedReceiptPath);
                }
            } else {
                throw new InvalidDataException("ROLLBACK_LIVE_FAILED_RECEIPT_IDENTITY_MISMATCH");
            }
        }
        RecoveryFault("after-rollback-receipt-restore");
        // Both files are read back. They must equal the old pair exactly, identities included,
        // before the restored authority is inspected.
        livePointer = ReadOptionalImmutableText(livePointerPath, out livePointerIdentity);
        liveReceipt = ReadOptionalImmutableText(liveReceiptPath, out liveReceiptIdentity);
        if (!String.Equals(livePointer, oldPayload, StringComparison.Ordinal)
            || !String.Equals(livePointerIdentity, oldPointerIdentity, StringComparison.OrdinalIgnoreCase)
            || !String.Equals(liveReceipt, oldReceiptPayload, StringComparison.Ordinal)
            || !String.Equals(liveReceiptIdentity, oldReceiptIdentity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("ROLLBACK_AUTHORITY_PAIR_READBACK_MISMATCH");
        }
        // The restored pair is checked again as a recovery target, and the decision must name
        // exactly the old payloads and identities.
        GenerationAuthorityDecision restoredAuthority = GenerationAuthority.InspectRecoveryTarget(
            root, oldPayload, Path.GetFileName(attemptDir));
        if (restoredAuthority.Retryable) return "ROLLBACK_AUTHORITY_IO_TRANSIENT";
        if (!restoredAuthority.Allowed || !string.Equals(restoredAuthority.PointerPayload ?? "", oldPayload, StringComparison.Ordinal)
            || !string.Equals(restoredAuthority.PointerIdentity ?? "", oldPointerIdentity, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(restoredAuthority.InstallReceiptPayload ?? "", oldReceiptPayload, StringComparison.Ordinal)
            || !string.Equals(restoredAuthority.InstallReceiptIdentity ?? "", oldReceiptIdentity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("ROLLBACK_LIVE_OLD_AUTHORITY_INVALID");
        }
        RecoveryFault("after-rollback-authority-verify-before-terminal-proof");
        // Checks quarantine and backup evidence against the recorded observations before the
        // terminal receipt is written.
        VerifyRollbackTerminalEvidence(root, pointerBackup, receiptBackup, failedPointerPath,
            failedPointerObserved, stagedNewPointer, failedReceiptPath, failedReceiptObserved,
            stagedNewReceipt, oldPayload, oldPointerIdentity, oldReceiptPayload, oldReceiptIdentity);

        // ROLLED_BACK records the old pointer and receipt hashes, both empty for a first install.
        Dictionary<string, object> terminal = new Dictionary<string, object>();
        terminal["activePointerSha256"] = oldSha;
        terminal["installReceiptSha256"] = oldReceiptSha;
        terminal["recovery"] = "failed_new_generation_restored_exact_old_authority";
        GenerationJournal.Append(attemptDir, common, ++seq, previous, "ROLLED_BACK", terminal);
        return "RECOVERED";
    }

    /// <summary>
    /// Checks the disk state a finished rollback must leave behind. Each failed-new quarantine file
    /// must agree with its recorded observation, and both before-backups must be gone. The live
    /// pointer and receipt must still be the old pair with the old identities.
    /// </summary>
    private static void VerifyRollbackTerminalEvidence(string root, string pointerBackup,
        string receiptBackup, string failedPointerPath, string failedPointerObserved,
        GenerationStagedText intendedPointer, string failedReceiptPath,
        string failedReceiptObserved, GenerationStagedText intendedReceipt,
        string oldPointer, string oldPointerIdentity, string oldReceipt, string oldReceiptIdentity) {
        VerifyFailedNewEvidence(failedPointerPath, failedPointerObserved, intendedPointer,
            "ROLLBACK_FAILED_POINTER_EVIDENCE_MISMATCH");
        VerifyFailedNewEvidence(failedReceiptPath, failedReceiptObserved, intendedReceipt,
            "ROLLBACK_FAILED_RECEIPT_EVIDENCE_MISMATCH");
        // The backups are expected to be gone once the restore has used them. A backup still
        // present here fails with a REAPPEARED code.
        RequireEvidencePathAbsent(pointerBackup, "ROLLBACK_POINTER_BACKUP_REAPPEARED");
        RequireEvidencePathAbsent(receiptBackup, "ROLLBACK_RECEIPT_BACKUP_REAPPEARED");
        string livePointerIdentity;
        string livePointer = ReadOptionalImmutableText(
            Path.Combine(root, "install", "active-generation.json"), out livePointerIdentity);
        string liveReceiptIdentity;
        string liveReceipt = ReadOptionalImmutableText(
            Path.Combine(root, "install", "receipt.json"), out liveReceiptIdentity);
        if (!string.Equals(livePointer, oldPointer, StringComparison.Ordinal)
            || !string.Equals(livePointerIdentity, oldPointerIdentity, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(liveReceipt, oldReceipt, StringComparison.Ordinal)
            || !string.Equals(liveReceiptIdentity, oldReceiptIdentity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("ROLLBACK_TERMINAL_AUTHORITY_MISMATCH");
        }
    }

    /// <summary>
    /// For present, the intended object must be known and the quarantine file must hold its exact
    /// text, hash and identity. For absent, no quarantine file may exist. Any other observed value
    /// fails with the given code.
    /// </summary>
    private static void VerifyFailedNewEvidence(string path, string observed,
        GenerationStagedText intended, string code) {
        if (string.Equals(observed, "present", StringComparison.Ordinal)) {
            if (intended == null) throw new InvalidDataException(code);
            GenerationDurableFile.ReadStagedText(path, intended.Payload, intended.Sha256, intended.Identity);
            return;
        }
        if (!string.Equals(observed, "absent", StringComparison.Ordinal)) throw new InvalidDataException(code);
        GenerationStagedText unexpected;
        if (GenerationDurableFile.TryReadImmutableText(path, out unexpected)) throw new InvalidDataException(code);
    }

    /// <summary>
    /// Throws the given code if a readable immutable text exists at path.
    /// </summary>
    private static void RequireEvidencePathAbsent(string path, string code) {
        GenerationStagedText unexpected;
        if (GenerationDurableFile.TryReadImmutableText(path, out unexpected)) throw new InvalidDataException(code);
    }

    /// <summary>
    /// Scans receipts in journal order and returns the first whose required state field matches
    /// ordinally, or null when there is none.
    /// </summary>
    private static Dictionary<string, object> FindReceipt(GenerationAttemptInspection inspection, string state) {
        foreach (Dictionary<string, object> receipt in inspection.Receipts) {
            if (String.Equals(GenerationJson.String(receipt, "state", true), state, StringComparison.Ordinal)) return receipt;
        }
        return null;
    }

    /// <summary>
    /// Returns true only when the PREPARING receipt exists and the decision's pointer and receipt
    /// match that initial snapshot in payload, hash and identity. The common block's old hash must
    /// also agree with its payload. A missing PREPARING receipt or a null decision gives false.
    /// </summary>
    private static bool MatchesInitialOldAuthority(GenerationAttemptInspection inspection,
        Dictionary<string, object> common, GenerationAuthorityDecision decision) {
        Dictionary<string, object> prepare = FindReceipt(inspection, "PREPARING");
        if (prepare == null || decision == null) return false;

        Dictionary<string, object> objects = GenerationJson.Object(prepare, "objects");
        string oldPayload = GenerationJson.String(common, "oldPointerPayload", false);
        string oldSha = GenerationJson.String(common, "oldPointerSha256", false);
        string initialReceiptPayload = GenerationJson.String(objects, "initialOldInstallReceiptPayload", false);
        string initialReceiptSha = GenerationJson.String(objects, "initialOldInstallReceiptSha256", false);
        return String.Equals(oldSha, oldPayload.Length == 0 ? "" : GenerationHash.Text(oldPayload), StringComparison.OrdinalIgnoreCase)
            && String.Equals(decision.PointerPayload ?? "", oldPayload, StringComparison.Ordinal)
            && String.Equals(decision.PointerIdentity ?? "",
                GenerationJson.String(objects, "initialOldPointerIdentity", false), StringComparison.OrdinalIgnoreCase)
            && String.Equals(initialReceiptSha,
                initialReceiptPayload.Length == 0 ? "" : GenerationHash.Text(initialReceiptPayload), StringComparison.OrdinalIgnoreCase)
            && String.Equals(decision.InstallReceiptPayload ?? "", initialReceiptPayload, StringComparison.Ordinal)
            && String.Equals(decision.InstallReceiptSha256 ?? "", initialReceiptSha, StringComparison.OrdinalIgnoreCase)
            && String.Equals(decision.InstallReceiptIdentity ?? "",
                GenerationJson.String(objects, "initialOldInstallReceiptIdentity", false), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds the PUBLISH_INTENT receipt and returns its objects after three checks. Its intended
    /// pointer must equal the common block's new pointer. Its old authority fields must be
    /// consistent with each other. They must also equal the initial snapshot recorded at PREPARING.
    /// </summary>
    private static Dictionary<string, object> RequirePublishIntent(string root, GenerationAttemptInspection inspection,
        Dictionary<string, object> common) {
        Dictionary<string, object> intent = FindReceipt(inspection, "PUBLISH_INTENT");
        if (intent == null) throw new InvalidDataException("PUBLISH_INTENT_MISSING");
        Dictionary<string, object> objects = GenerationJson.Object(intent, "objects");
        GenerationStagedText pointer = StagedFromIntent(root, inspection.Directory, objects,
            "intendedPointer", "active-generation.intended-new.json");
        if (!String.Equals(pointer.Payload, GenerationJson.String(common, "newPointerPayload", true), StringComparison.Ordinal)
            || !String.Equals(pointer.Sha256, GenerationJson.String(common, "newPointerSha256", true), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PUBLISH_INTENT_POINTER_COMMON_MISMATCH");
        }
        string oldPayload = GenerationJson.String(common, "oldPointerPayload", false);
        string oldIdentity = GenerationJson.String(objects, "oldPointerIdentity", false);
        string oldReceiptPayload = GenerationJson.String(objects, "oldInstallReceiptPayload", false);
        string oldReceiptSha = GenerationJson.String(objects, "oldInstallReceiptSha256", false);
        string oldReceiptIdentity = GenerationJson.String(objects, "oldInstallReceiptIdentity", false);
        // The old values must be all present or all absent together. For a first install, the old
        // pointer payload, pointer identity, receipt payload and receipt identity are all empty,
        // and the receipt hash must be empty too.
        if ((oldPayload.Length == 0) != (oldIdentity.Length == 0)
            || (oldPayload.Length == 0) != (oldReceiptPayload.Length == 0)
            || (oldReceiptPayload.Length == 0) != (oldReceiptIdentity.Length == 0)
            || !String.Equals(oldReceiptSha, oldReceiptPayload.Length == 0 ? "" : GenerationHash.Text(oldReceiptPayload), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PUBLISH_INTENT_OLD_AUTHORITY_INVALID");
        }
        // Matching PREPARING shows that the old authority recorded at publish intent is the one
        // observed when the attempt began.
        Dictionary<string, object> prepare = FindReceipt(inspection, "PREPARING");
        if (prepare == null) throw new InvalidDataException("PREPARING_RECEIPT_MISSING");
        Dictionary<string, object> prepareObjects = GenerationJson.Object(prepare, "objects");
        if (!String.Equals(GenerationJson.String(prepareObjects, "initialOldPointerIdentity", false), oldIdentity, StringComparison.OrdinalIgnoreCase)
            || !String.Equals(GenerationJson.String(prepareObjects, "initialOldInstallReceiptPayload", false), oldReceiptPayload, StringComparison.Ordinal)
            || !String.Equals(GenerationJson.String(prepareObjects, "initialOldInstallReceiptSha256", false), oldReceiptSha, StringComparison.OrdinalIgnoreCase)
            || !String.Equals(GenerationJson.String(prepareObjects, "initialOldInstallReceiptIdentity", false), oldReceiptIdentity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PUBLISH_INTENT_INITIAL_AUTHORITY_MISMATCH");
        }
        return objects;
    }

    /// <summary>
    /// Finds the INSTALL_RECEIPT_INTENT receipt and returns its objects. The staged receipt must
    /// agree with the pointer. The intent must name the intended pointer's identity and hash and
    /// the same expected old receipt as the publish intent.
    /// </summary>
    private static Dictionary<string, object> RequireInstallReceiptIntent(string root, GenerationAttemptInspection inspection,
        Dictionary<string, object> publishObjects, GenerationStagedText intendedPointer,
        Dictionary<string, object> pointer) {
        Dictionary<string, object> intent = FindReceipt(inspection, "INSTALL_RECEIPT_INTENT");
        if (intent == null) throw new InvalidDataException("INSTALL_RECEIPT_INTENT_MISSING");
        Dictionary<string, object> objects = GenerationJson.Object(intent, "objects");
        GenerationStagedText stagedReceipt = StagedFromIntent(root, inspection.Directory, objects,
            "intendedInstallReceipt", "install-receipt.intended-new.json");
        GenerationInstallReceipt.VerifyPayload(pointer, stagedReceipt.Payload);
        if (!string.Equals(GenerationJson.String(objects, "activePointerIdentity", true),
                intendedPointer.Identity, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "activePointerSha256", true),
                intendedPointer.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "expectedOldInstallReceiptPayload", false),
                GenerationJson.String(publishObjects, "oldInstallReceiptPayload", false), StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(objects, "expectedOldInstallReceiptSha256", false),
                GenerationJson.String(publishObjects, "oldInstallReceiptSha256", false), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "expectedOldInstallReceiptIdentity", false),
                GenerationJson.String(publishObjects, "oldInstallReceiptIdentity", false), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("INSTALL_RECEIPT_INTENT_AUTHORITY_MISMATCH");
        }
        return objects;
    }

    /// <summary>
    /// Builds the staged-text description from journal fields named by prefix. For example,
    /// intendedPointer reads intendedPointerPayload, intendedPointerSha256, intendedPointerIdentity
    /// and intendedPointerStagedRelativePath. Only the journaled values are checked here; the file
    /// itself is not read.
    /// </summary>
    private static GenerationStagedText StagedFromIntent(string root, string attemptDir,
        Dictionary<string, object> objects, string prefix, string expectedFileName) {
        GenerationStagedText staged = new GenerationStagedText();
        staged.Payload = GenerationJson.String(objects, prefix + "Payload", true);
        staged.Sha256 = GenerationJson.String(objects, prefix + "Sha256", true);
        staged.Identity = GenerationJson.String(objects, prefix + "Identity", true);
        // The recorded hash must be the hash of the recorded payload, or the entry is rejected.
        if (!String.Equals(staged.Sha256, GenerationHash.Text(staged.Payload), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("INTENDED_STAGED_TEXT_SHA_MISMATCH:" + prefix);
        }
        string relative = GenerationJson.String(objects, prefix + "StagedRelativePath", true);
        // The recorded relative path must resolve under root. Its full path must then equal
        // private-staging/<expectedFileName> inside this attempt, compared case-insensitively.
        staged.Path = GenerationPath.UnderRoot(root, relative);
        string expected = Path.Combine(attemptDir, "private-staging", expectedFileName);
        if (!String.Equals(Path.GetFullPath(staged.Path), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("INTENDED_STAGED_TEXT_PATH_MISMATCH:" + prefix);
        }
        return staged;
    }

    /// <summary>
    /// Converts a path under root to a forward-slash relative path. For root C:\app and path
    /// C:\app\t\a.json the result is t/a.json.
    /// </summary>
    private static string RelativeToRoot(string root, string path) {
        // The trailing separator keeps a sibling such as C:\app2 from passing the prefix test.
        string fullRoot = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        string full = Path.GetFullPath(path);
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("PATH_OUTSIDE_ROOT:" + path);
        }
        return full.Substring(fullRoot.Length).Replace('\\', '/');
    }

    /// <summary>
    /// Returns the payload and identity of an immutable text file, or empty strings for both when
    /// TryReadImmutableText reports nothing to read. Callers compare against empty strings to mean
    /// absent.
    /// </summary>
    private static string ReadOptionalImmutableText(string path, out string identity) {
        GenerationStagedText staged;
        if (!GenerationDurableFile.TryReadImmutableText(path, out staged)) {
            identity = "";
            return "";
        }
        identity = staged.Identity;
        return staged.Payload;
    }

    private static void RecoveryFault(string point) {
    }
}
