/*
 * Moves an installation's active generation pointer aside into a parked record when data is kept,
 * and later moves it back, checking each time that it still agrees with a committed journal and a
 * per-attempt binding record. Park checks the live pointer, writes a binding under
 * install/retained-bindings-v1 named by the published attempt id, then moves
 * active-generation.json to the parked path with a compare-and-swap on its identity.
 * ValidateParked is the shared check used after parking and before restoring.
 * AttachForPendingAttempt moves the parked pointer back for a pending attempt, and
 * ParkBoundRollback parks it again after a rollback when a binding exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

internal static class KeepDataInstallation
{
    internal const string ParkedName = "retained-active-generation.v1.json";
    internal static void Park(string root)
    {
        // An existing parked record means parking already happened, so the call only revalidates
        // and does not look for the active pointer, which is gone by then.
        if (Exists(root)) { ValidateParked(root); return; }
        GenerationAuthorityDecision active = GenerationAuthority.InspectForObservation(root);
        if (!active.Allowed || active.Code != "ACTIVE_GENERATION_READY") throw new InvalidOperationException("UNINSTALL_KEEP_DATA_DEPENDENCIES_UNRESOLVED_HOLD:" + active.Code);
        GenerationAuthorityDecision target = GenerationAuthority.InspectMaterialRetentionTarget(root, active.PointerPayload, true);
        // Both inspections must report the same pointer identity; a different one means the
        // pointer changed between the two reads, and parking stops before anything is written.
        if (!target.Allowed || target.PointerIdentity != active.PointerIdentity) throw new InvalidDataException("KEEP_DATA_CURRENT_AUTHORITY_CHANGED");
        string attempt = GenerationJson.String(GenerationJson.ParseObject(target.PointerPayload), "publishedAttemptId", true);
        // The binding is written before the pointer moves, because ValidateParked on the next
        // steps requires it to exist and match.
        RequireBinding(root, attempt, target.PointerIdentity, target.InstallReceiptIdentity, true);
        // The move happens only if the active file still holds the payload and identity inspected
        // above.
        GenerationDurableFile.QuarantineTextCas(Active(root), active.PointerPayload, active.PointerIdentity, ParkedPath(root));
        ValidateParked(root);
    }
    internal static string ParkedPath(string root) { return GenerationPath.UnderRoot(root, "install/retained-active-generation.v1.json"); }
    internal static bool Exists(string root) { return Directory.Exists(root) && GenerationPath.TryRequireOwnedPlainDirectory(root, "install") && GenerationPath.RequirePlainFileOrAbsent(ParkedPath(root)); }
    static string Active(string root) { return GenerationPath.UnderRoot(root, "install/active-generation.json"); }
    static void RequireBinding(string root, string attempt, string pointerId, string receiptId, bool create)
    {
        string installDir = GenerationPath.RequireOwnedPlainDirectory(root, "install", false), dir = GenerationPath.RequireOwnedPlainDirectory(root, "install/retained-bindings-v1", create), path = Path.Combine(dir, attempt + ".json");
        // The payload records the upper-cased normalized root and the captured identities of the
        // root and install directories. A binding read back after the tree was moved or recreated
        // therefore differs from the recomputed payload, and the comparison below fails.
        string payload = GenerationJson.Canonical(new Dictionary<string, object>{{"schemaVersion",1},{"recordKind","retained_installation_binding"},{"originalRoot",GenerationPath.NormalizeRoot(root).ToUpperInvariant()},{"rootIdentity",GenerationFileIdentity.Capture(root)},{"installDirectoryIdentity",GenerationFileIdentity.Capture(installDir)},{"publishedAttemptId",attempt},{"activePointerIdentity",pointerId},{"installReceiptIdentity",receiptId}});
        // An existing binding file is never rewritten; it is only compared with the recomputed
        // payload.
        if (create && !GenerationPath.RequirePlainFileOrAbsent(path)) GenerationDurableFile.PublishNewText(dir, path, payload);
        if (GenerationDurableFile.ObserveStagedText(path).Payload != payload) throw new InvalidDataException("KEEP_DATA_ORIGINAL_ROOT_BINDING_MISMATCH");
    }
    internal static GenerationAuthorityDecision ValidateParked(string root, string pendingAttempt = null, bool forInstallPreflight = false)
    {
        GenerationStagedText parked = GenerationDurableFile.ObserveStagedText(ParkedPath(root)), receipt = GenerationDurableFile.ObserveStagedText(GenerationPath.UnderRoot(root, "install/receipt.json"));
        // A live active pointer next to a parked one is treated as a duplicate, not as a recovery
        // state.
        if (GenerationPath.RequirePlainFileOrAbsent(Active(root))) throw new InvalidDataException("KEEP_DATA_DUPLICATE_ACTIVE_POINTER");
        string attempt = GenerationJson.String(GenerationJson.ParseObject(parked.Payload), "publishedAttemptId", true);
        // The id must be exactly 32 lowercase hex characters. \z also rejects a trailing newline,
        // which $ would accept, before the id is used as a path segment.
        if (!Regex.IsMatch(attempt, "^[0-9a-f]{32}\\z")) throw new InvalidDataException("KEEP_DATA_INVALID_ATTEMPT");
        GenerationAttemptInspection journal = GenerationJournal.Inspect(GenerationPath.UnderRoot(root, "install/transactions/" + attempt));
        if (journal.Corrupt || journal.Retryable || journal.LastState != "COMMITTED") throw new InvalidDataException("KEEP_DATA_COMMIT_UNPROVEN");
        Dictionary<string, object> objects = GenerationJson.Object(journal.LastReceipt, "objects");
        // Both the parked pointer and the receipt must still have the identities that the
        // committed journal's last receipt recorded for them.
        if (!string.Equals(parked.Identity, GenerationJson.String(objects, "activePointerIdentity", true), StringComparison.OrdinalIgnoreCase) || !string.Equals(receipt.Identity, GenerationJson.String(objects, "installReceiptIdentity", true), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("KEEP_DATA_RECORD_IDENTITY_CHANGED");
        RequireBinding(root, attempt, parked.Identity, receipt.Identity, false);
        GenerationAuthorityDecision decision = GenerationAuthority.InspectDetachedRecoveryTarget(root, parked.Payload, receipt.Payload, pendingAttempt, forInstallPreflight);
        if (!decision.Allowed || decision.Code != "ACTIVE_GENERATION_READY") throw new InvalidDataException("KEEP_DATA_PRESERVATION_UNVERIFIED:" + decision.Code);
        // The parked file's identities replace those in the decision, so that callers
        // compare-and-swap against the parked file.
        decision.PointerIdentity = parked.Identity; decision.InstallReceiptIdentity = receipt.Identity; return decision;
    }
    internal static bool HasLedger(string root) { return GenerationPath.TryRequireOwnedPlainDirectory(root, "install") && GenerationPath.TryRequireOwnedPlainDirectory(root, "install/retained-bindings-v1"); }
    static bool HasBinding(string root, string pointer)
    {
        if (string.IsNullOrEmpty(pointer) || !HasLedger(root)) return false;
        string attempt = GenerationJson.String(GenerationJson.ParseObject(pointer), "publishedAttemptId", true);
        if (!Regex.IsMatch(attempt, "^[0-9a-f]{32}\\z")) throw new InvalidDataException("KEEP_DATA_INVALID_ATTEMPT");
        // Only the presence of the binding file is checked here; its contents are compared by
        // RequireBinding.
        return GenerationPath.RequirePlainFileOrAbsent(GenerationPath.UnderRoot(root, "install/retained-bindings-v1/" + attempt + ".json"));
    }
    internal static bool TryReadBoundActive(string root, out GenerationStagedText active)
    { return GenerationDurableFile.TryReadImmutableText(Active(root), out active) && HasBinding(root, active.Payload); }
    internal static void AttachForPendingAttempt(string root, string attemptDir)
    {
        if (!Exists(root)) return;
        GenerationAttemptInspection journal = GenerationJournal.Inspect(attemptDir);
        // The pending attempt must be non-terminal, not retryable, and its directory name must
        // equal its journal's attempt id.
        if (journal.Corrupt || journal.Retryable || journal.Terminal || journal.AttemptId != Path.GetFileName(attemptDir)) throw new InvalidDataException("KEEP_DATA_PENDING_ATTEMPT_UNPROVEN");
        GenerationAuthorityDecision parked = ValidateParked(root, journal.AttemptId);
        if (!GenerationRecovery.MatchesInitialOldAuthority(journal, GenerationJournal.CommonFrom(journal.LastReceipt), parked)) throw new InvalidDataException("KEEP_DATA_PENDING_ROLLBACK_BINDING_MISMATCH");
        // This is the reverse move: the parked record becomes the active pointer again, guarded by
        // the parked identity.
        GenerationDurableFile.QuarantineTextCas(ParkedPath(root), parked.PointerPayload, parked.PointerIdentity, Active(root));
    }
    internal static void ParkBoundRollback(string root, GenerationAuthorityDecision original)
    {
        if (original == null || !original.Allowed) throw new InvalidDataException("KEEP_DATA_ROLLBACK_UNPROVEN");
        // A pointer without a binding is left in place and nothing is parked.
        if (!HasBinding(root, original.PointerPayload)) return;
        string attempt = GenerationJson.String(GenerationJson.ParseObject(original.PointerPayload), "publishedAttemptId", true);
        RequireBinding(root, attempt, original.PointerIdentity, original.InstallReceiptIdentity, false);
        GenerationDurableFile.QuarantineTextCas(Active(root), original.PointerPayload, original.PointerIdentity, ParkedPath(root));
    }
}
