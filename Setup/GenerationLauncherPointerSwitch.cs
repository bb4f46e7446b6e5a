/*
 * Plans, performs, undoes and checks a two-file switch of launcher pointers, active.json and
 * fallback.json under install/launcher-pointer, inside a root whose lease must be held. Prepare
 * reads the current pointers and optionally checks them against a prior authority decision. It
 * then picks the desired fallback (the current active payload, or a pointer to the existing
 * launcher executable) and stages both intended files in a transaction staging directory.
 * IntentObjects flattens that plan into a dictionary, and FromIntent rebuilds and re-validates it
 * from the dictionary. Apply writes fallback then active by compare-and-swap with backups, and
 * Restore undoes them in reverse order; both use Classify's absent/old/new/ambiguous reading, so a
 * rerun after an interruption resumes or stops instead of writing twice. The Require* and evidence
 * methods check the resulting disk state or recorded history afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal static class GenerationLauncherPointerSwitch {
    /// <summary>
    /// Only the presence of the protocol key is tested here; its value is checked as exactly "v1"
    /// by FromIntent.
    /// </summary>
    public static bool HasIntent(Dictionary<string, object> objects) {
        return objects != null && objects.ContainsKey("launcherPointerProtocol");
    }

    /// <summary>
    /// Passes no authority, so none of the authority checks run, and the fallback comes from
    /// whatever active pointer is on disk, or the default launcher pointer if there is none.
    /// </summary>
    public static GenerationLauncherPointerSwitchPlan Prepare(string root, string stagingDirectory,
            GenerationRootLease lease, string newTargetRelativePath, string newTargetSha256) {
        return PrepareCore(root, stagingDirectory, lease, newTargetRelativePath,
            newTargetSha256, null);
    }

    public static GenerationLauncherPointerSwitchPlan Prepare(string root, string stagingDirectory,
            GenerationRootLease lease, string newTargetRelativePath, string newTargetSha256,
            GenerationAuthorityDecision oldAuthority) {
        // A null here is rejected rather than forwarded, because PrepareCore treats null as "no
        // authority" and would skip every authority check.
        if (oldAuthority == null) { throw new ArgumentNullException("oldAuthority"); }
        return PrepareCore(root, stagingDirectory, lease, newTargetRelativePath,
            newTargetSha256, oldAuthority);
    }

    private static GenerationLauncherPointerSwitchPlan PrepareCore(string root, string stagingDirectory,
            GenerationRootLease lease, string newTargetRelativePath, string newTargetSha256,
            GenerationAuthorityDecision oldAuthority) {
        // The lease is checked before anything is read, and it is stored on the plan so each later
        // call can recheck it through RequirePlan.
        if (lease == null) { throw new ArgumentNullException("lease"); }
        string normalizedRoot = GenerationPath.NormalizeRoot(root);
        lease.RequireHeld(normalizedRoot);
        // The authority must be allowed, final (not retryable), and name the same root as this
        // call, compared case-insensitively after both are normalized.
        if (oldAuthority != null && (!oldAuthority.Allowed || oldAuthority.Retryable
                || string.IsNullOrWhiteSpace(oldAuthority.Root)
                || !string.Equals(GenerationPath.NormalizeRoot(oldAuthority.Root),
                    normalizedRoot, StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidDataException("LAUNCHER_POINTER_OLD_AUTHORITY_INVALID");
        }
        string normalizedStaging = Path.GetFullPath(stagingDirectory);
        if (!GenerationPath.IsInside(normalizedStaging, normalizedRoot)) {
            throw new InvalidDataException("LAUNCHER_POINTER_STAGING_OUTSIDE_ROOT");
        }
        // RelativeToRoot returns forward slashes, so the prefix test works whatever separators the
        // caller used. The staging directory must be strictly below install/transactions: the
        // folder itself maps to "install/transactions" with no trailing slash and fails.
        string relativeStaging = RelativeToRoot(normalizedRoot, normalizedStaging);
        if (!relativeStaging.StartsWith("install/transactions/", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("LAUNCHER_POINTER_STAGING_SCOPE_INVALID");
        }
        GenerationPath.RequirePlainDirectory(normalizedStaging);
        GenerationPath.RequireOwnedPlainDirectory(normalizedRoot, "install/launcher-pointer", true);

        GenerationLauncherPointerSwitchPlan plan = new GenerationLauncherPointerSwitchPlan();
        plan.Lease = lease;
        plan.Root = normalizedRoot;
        plan.ActivePath = GenerationPath.UnderRoot(normalizedRoot, "install/launcher-pointer/active.json");
        plan.FallbackPath = GenerationPath.UnderRoot(normalizedRoot, "install/launcher-pointer/fallback.json");
        // TryRead's return value is ignored here; a missing file leaves the out record null, and
        // the rest of Prepare treats null as "slot absent". Only the fallback slot is read with
        // the legacy flag set.
        GenerationLauncherPointerV1.TryRead(normalizedRoot, plan.ActivePath, false, out plan.OldActive);
        GenerationLauncherPointerV1.TryRead(normalizedRoot, plan.FallbackPath, true, out plan.OldFallback);
        // Becomes true only when the authority names a launcher and that launcher matches the
        // active pointer now on disk.
        bool installerOwnsActive = false;
        if (oldAuthority != null) {
            // Null authority fields are treated as empty strings, so null and "" count the same in
            // the completeness checks below.
            string oldPayload = oldAuthority.PointerPayload ?? "";
            string oldPath = oldAuthority.LauncherRelativePath ?? "";
            string oldHash = oldAuthority.LauncherSha256 ?? "";
            string oldIdentity = oldAuthority.LauncherIdentity ?? "";
            // The three launcher fields must be all set or all empty. For example, path and hash
            // set but identity empty gives any=true and all=false, which throws.
            bool any = oldPath.Length > 0 || oldHash.Length > 0 || oldIdentity.Length > 0;
            bool all = oldPath.Length > 0 && oldHash.Length > 0 && oldIdentity.Length > 0;
            if (any != all) {
                throw new InvalidDataException("LAUNCHER_POINTER_OLD_AUTHORITY_FIELDS_INCOMPLETE");
            }
            // An empty pointer payload is the fresh case: it may name no launcher, and neither
            // pointer file may exist yet.
            if (oldPayload.Length == 0) {
                if (any) {
                    throw new InvalidDataException("LAUNCHER_POINTER_FRESH_AUTHORITY_INVALID");
                }
                if (plan.OldActive != null || plan.OldFallback != null) {
                    throw new InvalidDataException("LAUNCHER_POINTER_FRESH_ORPHAN_STATE");
                }
            } else if (!any) {
                if (plan.OldActive != null || plan.OldFallback != null) {
                    throw new InvalidDataException("LAUNCHER_POINTER_PRETHIN_ORPHAN_STATE");
                }
            } else {
                if (plan.OldActive == null) {
                    throw new InvalidDataException("LAUNCHER_POINTER_OLD_ACTIVE_MISSING");
                }
                // The target path is compared exactly, while hashes and identities ignore case,
                // the same rules SameExact uses.
                if (!string.Equals(plan.OldActive.TargetRelativePath, oldPath, StringComparison.Ordinal)
                        || !string.Equals(plan.OldActive.TargetSha256, oldHash, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(plan.OldActive.TargetIdentity, oldIdentity, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("LAUNCHER_POINTER_OLD_ACTIVE_AUTHORITY_MISMATCH");
                }
                installerOwnsActive = true;
            }
        }

        // The new active pointer is built and validated with the legacy flag off, the same setting
        // used whenever the active slot is read.
        string desiredActive = GenerationLauncherPointerV1.BuildPayload(newTargetRelativePath,
            newTargetSha256, false);
        GenerationLauncherPointerV1.ValidatePayload(normalizedRoot, desiredActive, false);
        // When there is no current active pointer, or the authority did not claim the one on disk,
        // the fallback becomes a pointer to the existing launcher executable. Otherwise it is the
        // current active payload, so the launcher being replaced stays reachable through the
        // fallback.
        string desiredFallback = plan.OldActive == null || (oldAuthority != null && !installerOwnsActive)
            ? GenerationLauncherPointerV1.BuildForExistingTarget(normalizedRoot,
                "99SimulatorLauncher.exe", true)
            : plan.OldActive.Payload;
        // The fallback counts as changed when the file is missing or its payload differs by
        // ordinal comparison. If the on-disk fallback already equals the desired one, nothing is
        // staged or written for that slot.
        plan.FallbackChanged = plan.OldFallback == null
            || !string.Equals(plan.OldFallback.Payload, desiredFallback, StringComparison.Ordinal);
        // These four paths are only named here and nothing creates them. Apply and Restore require
        // each one to be empty before the write that fills it.
        plan.FallbackBackupPath = Path.Combine(normalizedStaging, "launcher-fallback.before.json");
        plan.ActiveBackupPath = Path.Combine(normalizedStaging, "launcher-active.before.json");
        plan.FallbackRollbackDisplacedPath = Path.Combine(normalizedStaging, "launcher-fallback.rollback-displaced.json");
        plan.ActiveRollbackDisplacedPath = Path.Combine(normalizedStaging, "launcher-active.rollback-displaced.json");

        // FallbackStaged stays null when the fallback is unchanged; FromIntent mirrors this by
        // requiring the staged fallback only when launcherFallbackChanged is true.
        if (plan.FallbackChanged) {
            string fallbackPath = Path.Combine(normalizedStaging, "launcher-fallback.intended.json");
            plan.FallbackStaged = GenerationLauncherPointerV1.Stage(normalizedRoot, fallbackPath,
                desiredFallback, true);
            plan.DesiredFallback = GenerationLauncherPointerV1.FromStaged(normalizedRoot,
                plan.FallbackStaged, true);
        } else {
            // Reusing the on-disk record lets Apply and RequireApplied compare the unchanged slot
            // against the same object as "old" and as "desired".
            plan.DesiredFallback = plan.OldFallback;
        }
        string activePath = Path.Combine(normalizedStaging, "launcher-active.intended.json");
        // The active pointer is always staged, and Apply always treats the active slot as changed.
        plan.ActiveStaged = GenerationLauncherPointerV1.Stage(normalizedRoot, activePath, desiredActive, false);
        // Converting the staged text back into a record gives NewActive the hash and identity of
        // the staged file itself, which is what Classify and the readbacks compare against.
        plan.NewActive = GenerationLauncherPointerV1.FromStaged(normalizedRoot, plan.ActiveStaged, false);
        return plan;
    }

    // Always rewrite fallback to the prior-good launcher, then active. A crash
    // therefore cannot leave new active paired with the replacement fallback.
    public static void Apply(GenerationLauncherPointerSwitchPlan plan, Action<string> faultHook) {
        // The lease is checked again, since a plan may be applied long after it was prepared or
        // rebuilt from intent.
        RequirePlan(plan);
        // An unchanged fallback is passed changed=false, so ApplySlot only confirms it still reads
        // as old and writes nothing.
        ApplySlot(plan, "fallback", plan.FallbackPath, true, plan.OldFallback,
            plan.DesiredFallback, plan.FallbackStaged, plan.FallbackBackupPath,
            plan.FallbackChanged, faultHook);
        // Each named point is passed to the caller's hook, if any, between durable steps, so a
        // failure can be injected at exactly that boundary.
        Fault(faultHook, "after-launcher-fallback-readback-before-active");
        ApplySlot(plan, "active", plan.ActivePath, false, plan.OldActive, plan.NewActive,
            plan.ActiveStaged, plan.ActiveBackupPath, true, faultHook);
        Fault(faultHook, "after-launcher-active-readback");
    }

    /// <summary>
    /// Undoes Apply in reverse order: active is returned to its old state (or removed) before the
    /// fallback is touched.
    /// </summary>
    public static void Restore(GenerationLauncherPointerSwitchPlan plan, Action<string> faultHook) {
        RequirePlan(plan);
        // The active slot is passed changed=true because Apply always rewrites it.
        RestoreSlot(plan, "active", plan.ActivePath, false, plan.OldActive, plan.NewActive,
            plan.ActiveBackupPath, plan.ActiveRollbackDisplacedPath, true, faultHook);
        Fault(faultHook, "after-launcher-active-restore-before-fallback");
        RestoreSlot(plan, "fallback", plan.FallbackPath, true, plan.OldFallback,
            plan.DesiredFallback, plan.FallbackBackupPath, plan.FallbackRollbackDisplacedPath,
            plan.FallbackChanged, faultHook);
        Fault(faultHook, "after-launcher-fallback-restore");
    }

    // Classification is intentionally exact and refuses partial/in-between JSON.
    public static string Classify(string root, string path, bool allowLegacyLauncher,
            GenerationLauncherPointerRecord oldRecord, GenerationLauncherPointerRecord newRecord) {
        GenerationLauncherPointerRecord current;
        // Any failure while reading, such as malformed or half-written JSON, is reported as
        // "ambiguous" instead of propagating, so callers can refuse to act on it.
        try {
            bool exists = GenerationLauncherPointerV1.TryRead(root, path, allowLegacyLauncher, out current);
            if (!exists) {
                // A missing file is "absent" whatever the old and new records are.
                return "absent";
            }
        } catch {
            return "ambiguous";
        }
        // "old" is tested first, so if old and new were identical the slot reads as "old". A null
        // oldRecord never matches because SameExact rejects null.
        if (SameExact(current, oldRecord)) {
            return "old";
        }
        if (SameExact(current, newRecord)) {
            return "new";
        }
        return "ambiguous";
    }

    /// <summary>
    /// Every record is written with a Present flag and six string fields, and every path is stored
    /// relative to the root with forward slashes, so FromIntent can check each one against its
    /// expected location.
    /// </summary>
    public static Dictionary<string, object> IntentObjects(GenerationLauncherPointerSwitchPlan plan) {
        RequirePlan(plan);
        Dictionary<string, object> objects = new Dictionary<string, object>();
        objects["launcherPointerProtocol"] = "v1";
        objects["launcherFallbackChanged"] = plan.FallbackChanged;
        PutRecord(objects, "launcherOldActive", plan.OldActive);
        PutRecord(objects, "launcherOldFallback", plan.OldFallback);
        PutRecord(objects, "launcherNewActive", plan.NewActive);
        PutRecord(objects, "launcherDesiredFallback", plan.DesiredFallback);
        PutStaged(objects, "launcherActiveStaged", plan.Root, plan.ActiveStaged);
        PutStaged(objects, "launcherFallbackStaged", plan.Root, plan.FallbackStaged);
        objects["launcherActiveBackupRelativePath"] = RelativeToRoot(plan.Root, plan.ActiveBackupPath);
        objects["launcherFallbackBackupRelativePath"] = RelativeToRoot(plan.Root, plan.FallbackBackupPath);
        objects["launcherActiveRollbackDisplacedRelativePath"] =
            RelativeToRoot(plan.Root, plan.ActiveRollbackDisplacedPath);
        objects["launcherFallbackRollbackDisplacedRelativePath"] =
            RelativeToRoot(plan.Root, plan.FallbackRollbackDisplacedPath);
        return objects;
    }

    public static GenerationLauncherPointerSwitchPlan FromIntent(string root, string attemptDirectory,
            GenerationRootLease lease, Dictionary<string, object> objects) {
        if (objects == null) { throw new ArgumentNullException("objects"); }
        // The protocol value must be exactly "v1", compared ordinally.
        if (!string.Equals(GenerationJson.String(objects, "launcherPointerProtocol", true), "v1",
                StringComparison.Ordinal)) {
            throw new InvalidDataException("LAUNCHER_POINTER_INTENT_PROTOCOL_INVALID");
        }
        string normalizedRoot = GenerationPath.NormalizeRoot(root);
        // The attempt directory must be a plain directory inside the root; every staged and backup
        // path below is pinned to its private-staging subfolder.
        string normalizedAttempt = GenerationPath.RequirePlainDirectory(attemptDirectory);
        if (!GenerationPath.IsInside(normalizedAttempt, normalizedRoot)) {
            throw new InvalidDataException("LAUNCHER_POINTER_INTENT_ATTEMPT_OUTSIDE_ROOT");
        }
        lease.RequireHeld(normalizedRoot);

        GenerationLauncherPointerSwitchPlan plan = new GenerationLauncherPointerSwitchPlan();
        plan.Lease = lease;
        plan.Root = normalizedRoot;
        plan.ActivePath = GenerationPath.UnderRoot(normalizedRoot, "install/launcher-pointer/active.json");
        plan.FallbackPath = GenerationPath.UnderRoot(normalizedRoot, "install/launcher-pointer/fallback.json");
        // Old records are bound to the live pointer paths, while the new and desired records get
        // an empty path because they describe content, not a location.
        plan.OldActive = RecordFromIntent(normalizedRoot, objects, "launcherOldActive",
            plan.ActivePath, false);
        plan.OldFallback = RecordFromIntent(normalizedRoot, objects, "launcherOldFallback",
            plan.FallbackPath, true);
        plan.NewActive = RecordFromIntent(normalizedRoot, objects, "launcherNewActive", "", false);
        plan.DesiredFallback = RecordFromIntent(normalizedRoot, objects, "launcherDesiredFallback", "", true);
        // Must be a stored bool; a missing key or any other type throws rather than defaulting.
        plan.FallbackChanged = Boolean(objects, "launcherFallbackChanged");
        // The staging directory given to Prepare must have been attemptDirectory\private-staging.
        // Staged or backup paths recorded anywhere else fail the exact path checks below.
        string privateStaging = Path.Combine(normalizedAttempt, "private-staging");
        plan.ActiveStaged = StagedFromIntent(normalizedRoot, objects, "launcherActiveStaged",
            Path.Combine(privateStaging, "launcher-active.intended.json"), true);
        // A staged fallback is required only when the fallback changed, and an absent one must
        // have all fields empty.
        plan.FallbackStaged = StagedFromIntent(normalizedRoot, objects, "launcherFallbackStaged",
            Path.Combine(privateStaging, "launcher-fallback.intended.json"), plan.FallbackChanged);
        plan.ActiveBackupPath = ExactPathFromIntent(normalizedRoot, objects, "launcherActiveBackupRelativePath",
            Path.Combine(privateStaging, "launcher-active.before.json"));
        plan.FallbackBackupPath = ExactPathFromIntent(normalizedRoot, objects, "launcherFallbackBackupRelativePath",
            Path.Combine(privateStaging, "launcher-fallback.before.json"));
        plan.ActiveRollbackDisplacedPath = ExactPathFromIntent(normalizedRoot, objects,
            "launcherActiveRollbackDisplacedRelativePath",
            Path.Combine(privateStaging, "launcher-active.rollback-displaced.json"));
        plan.FallbackRollbackDisplacedPath = ExactPathFromIntent(normalizedRoot, objects,
            "launcherFallbackRollbackDisplacedRelativePath",
            Path.Combine(privateStaging, "launcher-fallback.rollback-displaced.json"));
        // The recorded new active must be exactly what the staged active payload validates to, so
        // the intent and the staged file cannot disagree.
        if (!SameExact(plan.NewActive, RecordFromStaged(normalizedRoot, plan.ActiveStaged, false))) {
            throw new InvalidDataException("LAUNCHER_POINTER_INTENT_ACTIVE_STAGED_MISMATCH");
        }
        if (plan.FallbackChanged) {
            if (!SameExact(plan.DesiredFallback, RecordFromStaged(normalizedRoot, plan.FallbackStaged, true))) {
                throw new InvalidDataException("LAUNCHER_POINTER_INTENT_FALLBACK_STAGED_MISMATCH");
            }
        } else if (!SameExact(plan.DesiredFallback, plan.OldFallback)) {
            throw new InvalidDataException("LAUNCHER_POINTER_INTENT_UNCHANGED_FALLBACK_MISMATCH");
        }
        // The fallback lineage is recomputed without the authority: the desired fallback must
        // equal the old active payload, or the default launcher pointer when there was no old
        // active.
        string expectedFallback = plan.OldActive == null
            ? GenerationLauncherPointerV1.BuildForExistingTarget(normalizedRoot, "99SimulatorLauncher.exe", true)
            : plan.OldActive.Payload;
        if (!string.Equals(plan.DesiredFallback.Payload, expectedFallback, StringComparison.Ordinal)) {
            throw new InvalidDataException("LAUNCHER_POINTER_INTENT_FALLBACK_LINEAGE_MISMATCH");
        }
        return plan;
    }

    public static void RequireApplied(GenerationLauncherPointerSwitchPlan plan) {
        RequirePlan(plan);
        string fallbackState = Classify(plan.Root, plan.FallbackPath, true,
            plan.OldFallback, plan.DesiredFallback);
        // A changed fallback must now read as the desired record, which Classify reports as "new";
        // an unchanged one must still read as "old".
        string expectedFallbackState = plan.FallbackChanged ? "new" : "old";
        if (!string.Equals(fallbackState, expectedFallbackState, StringComparison.Ordinal)) {
            throw new InvalidDataException("LAUNCHER_POINTER_FALLBACK_NOT_APPLIED:" + fallbackState);
        }
        if (!string.Equals(Classify(plan.Root, plan.ActivePath, false, plan.OldActive,
                plan.NewActive), "new", StringComparison.Ordinal)) {
            throw new InvalidDataException("LAUNCHER_POINTER_ACTIVE_NOT_APPLIED");
        }
        // When the fallback changed, its backup must hold the old fallback, or be absent if there
        // was none. When it did not change, no backup may exist.
        if (plan.FallbackChanged) {
            RequireBackupAfterApply(plan.Root, plan.FallbackBackupPath, true,
                plan.OldFallback, "fallback");
        } else {
            RequireBackupAbsent(plan.FallbackBackupPath, "fallback-unchanged");
        }
        // The active backup likewise must hold the old active pointer, or be absent when there was
        // no old active.
        RequireBackupAfterApply(plan.Root, plan.ActiveBackupPath, false, plan.OldActive, "active");
    }

    public static void RequireRestored(GenerationLauncherPointerSwitchPlan plan) {
        RequirePlan(plan);
        // Each slot must read exactly as its old record, or be absent when it had none before the
        // switch.
        string expectedActive = plan.OldActive == null ? "absent" : "old";
        string expectedFallback = plan.OldFallback == null ? "absent" : "old";
        if (!string.Equals(Classify(plan.Root, plan.ActivePath, false, plan.OldActive,
                    plan.NewActive), expectedActive, StringComparison.Ordinal)
                || !string.Equals(Classify(plan.Root, plan.FallbackPath, true, plan.OldFallback,
                    plan.DesiredFallback), expectedFallback, StringComparison.Ordinal)) {
            throw new InvalidDataException("LAUNCHER_POINTER_RESTORE_READBACK_MISMATCH");
        }
    }

    public static void AddAppliedEvidence(Dictionary<string, object> objects,
            GenerationLauncherPointerSwitchPlan plan, string prefix) {
        if (objects == null) { throw new ArgumentNullException("objects"); }
        if (prefix == null) { throw new ArgumentNullException("prefix"); }
        // Evidence is written only after the disk state has been checked as applied.
        RequireApplied(plan);
        // Applied records are written without a Present flag, since both slots must exist after
        // Apply.
        PutAppliedRecord(objects, prefix + "LauncherActive", plan.NewActive);
        PutAppliedRecord(objects, prefix + "LauncherFallback", plan.DesiredFallback);
    }

    public static void RequireAppliedEvidence(Dictionary<string, object> objects,
            GenerationLauncherPointerSwitchPlan plan, string prefix) {
        if (objects == null) { throw new ArgumentNullException("objects"); }
        if (prefix == null) { throw new ArgumentNullException("prefix"); }
        // Recorded evidence is accepted only if the disk still reads as applied and the stored
        // fields match the plan's records.
        RequireApplied(plan);
        RequireAppliedRecord(objects, prefix + "LauncherActive", plan.NewActive);
        RequireAppliedRecord(objects, prefix + "LauncherFallback", plan.DesiredFallback);
    }

    public static void AddRestoredEvidence(Dictionary<string, object> objects,
            GenerationLauncherPointerSwitchPlan plan, string prefix) {
        if (objects == null) { throw new ArgumentNullException("objects"); }
        if (prefix == null) { throw new ArgumentNullException("prefix"); }
        RequireRestored(plan);
        // PutRecord is used here, not PutAppliedRecord, because a slot that had no old pointer is
        // restored to absent and is stored with Present=false. With prefix "restored" these keys
        // are the ones RequireRestoredHistory and VerifyClosedRollbackRoutes read.
        PutRecord(objects, prefix + "LauncherActive", plan.OldActive);
        PutRecord(objects, prefix + "LauncherFallback", plan.OldFallback);
    }

    internal static void RequireRestoredHistory(string root, Dictionary<string, object> intent,
            Dictionary<string, object> terminal) {
        // The terminal record must declare "exact_old_or_absent", compared ordinally, before any
        // slot is examined.
        if (!string.Equals(GenerationJson.String(terminal, "launcherPointersRestored", true),
                "exact_old_or_absent", StringComparison.Ordinal)) {
            throw new InvalidDataException("RETIREMENT_ROLLBACK_LAUNCHER_EVIDENCE_MISSING");
        }
        // false selects the active slot and true the fallback slot; the same flag doubles as the
        // legacy setting for reading that slot.
        bool[] slots = { false, true };
        foreach (bool allowLegacy in slots) {
            string suffix = allowLegacy ? "Fallback" : "Active";
            string path = GenerationPath.UnderRoot(root, allowLegacy
                ? "install/launcher-pointer/fallback.json" : "install/launcher-pointer/active.json");
            // historical=false validates each stored payload through ValidatePayload with this
            // root, as for a live plan.
            GenerationLauncherPointerRecord oldRecord = RecordFromIntent(root, intent,
                "launcherOld" + suffix, path, allowLegacy, false);
            GenerationLauncherPointerRecord restored = RecordFromIntent(root, terminal,
                "restoredLauncher" + suffix, path, allowLegacy, false);
            GenerationLauncherPointerRecord current;
            // Unlike Classify, a read failure here propagates as an exception.
            GenerationLauncherPointerV1.TryRead(root, path, allowLegacy, out current);
            // The old record, the restored record and the file now on disk must all agree, with
            // absent matching only absent.
            if (!SameOrAbsent(oldRecord, restored) || !SameOrAbsent(restored, current)) {
                throw new InvalidDataException("RETIREMENT_ROLLBACK_LAUNCHER_CHANGED");
            }
        }
    }

    /// <summary>
    /// Checks recorded history rather than a live plan: historical=true makes RecordFromIntent
    /// validate each payload by rebuilding it from its target fields instead of through
    /// ValidatePayload.
    /// </summary>
    internal static void VerifyClosedRollbackRoutes(string root, string directory,
            string originalDirectory, Dictionary<string, object> publish,
            Dictionary<string, object> terminal, bool published, bool stillCurrent) {
        if (!string.Equals(GenerationJson.String(terminal, "launcherPointersRestored", true),
                "exact_old_or_absent", StringComparison.Ordinal)) {
            throw new InvalidDataException("RETENTION_ROLLBACK_LAUNCHER_EVIDENCE_MISSING");
        }
        bool[] slots = { false, true };
        foreach (bool allowLegacyLauncher in slots) {
            string suffix = allowLegacyLauncher ? "Fallback" : "Active";
            string livePath = GenerationPath.UnderRoot(root, allowLegacyLauncher
                ? "install/launcher-pointer/fallback.json" : "install/launcher-pointer/active.json");
            GenerationLauncherPointerRecord oldRecord = RecordFromIntent(root, publish,
                "launcherOld" + suffix, livePath, allowLegacyLauncher, true);
            GenerationLauncherPointerRecord restoredRecord = RecordFromIntent(root, terminal,
                "restoredLauncher" + suffix, livePath, allowLegacyLauncher, true);
            // The restored record must equal the old record from the publish intent, with absence
            // matching only absence.
            if (!SameOrAbsent(oldRecord, restoredRecord)) {
                throw new InvalidDataException("RETENTION_ROLLBACK_LAUNCHER_CHANGED");
            }
            // The live file is compared only when stillCurrent is true; otherwise the disk is not
            // consulted for this slot.
            if (stillCurrent) {
                GenerationLauncherPointerRecord liveRecord;
                GenerationLauncherPointerV1.TryRead(root, livePath, allowLegacyLauncher, out liveRecord);
                if (!SameOrAbsent(restoredRecord, liveRecord)) {
                    throw new InvalidDataException("RETENTION_ROLLBACK_LAUNCHER_CHANGED");
                }
            }
            // The active slot always counts as changed, matching Apply; the fallback uses the
            // stored flag.
            bool changed = !allowLegacyLauncher || Boolean(publish, "launcherFallbackChanged");
            GenerationLauncherPointerRecord desired = RecordFromIntent(root, publish,
                allowLegacyLauncher ? "launcherDesiredFallback" : "launcherNewActive",
                livePath, allowLegacyLauncher, true);
            // For the fallback, the desired record must keep the lineage Prepare enforces: the old
            // active's payload and target identity, or the default launcher path when there was no
            // old active.
            if (allowLegacyLauncher && desired != null) {
                GenerationLauncherPointerRecord oldActive = RecordFromIntent(root, publish,
                    "launcherOldActive", null, false, true);
                bool lineage = oldActive != null
                    ? string.Equals(desired.Payload, oldActive.Payload, StringComparison.Ordinal)
                      && string.Equals(desired.TargetIdentity, oldActive.TargetIdentity, StringComparison.Ordinal)
                    : string.Equals(desired.TargetRelativePath, "99SimulatorLauncher.exe", StringComparison.Ordinal);
                if (!lineage) {
                    throw new InvalidDataException("RETENTION_ROLLBACK_FALLBACK_LINEAGE_MISMATCH");
                }
            }
            // Every slot needs a desired record, and an unchanged slot's desired record must equal
            // its old record.
            if (desired == null || (!changed && !SameOrAbsent(oldRecord, desired))) {
                throw new InvalidDataException("RETENTION_ROLLBACK_LAUNCHER_INTENT_INVALID");
            }
            // Produces "launcher-active" or "launcher-fallback", the same file stems Prepare uses
            // in its staging directory.
            string slot = "launcher-" + suffix.ToLowerInvariant();
            // The recorded backup path must point at originalDirectory; the return value is not
            // needed, only the check.
            ExactPathFromIntent(root, publish, "launcher" + suffix + "BackupRelativePath",
                Path.Combine(originalDirectory, slot + ".before.json"));
            // The backup itself is checked in directory, where it must no longer exist.
            RequireBackupAbsent(Path.Combine(directory, slot + ".before.json"), suffix);
            ExactPathFromIntent(root, publish, "launcher" + suffix + "RollbackDisplacedRelativePath",
                Path.Combine(originalDirectory, slot + ".rollback-displaced.json"));
            GenerationStagedText displaced;
            // A displaced file may exist only for a changed slot, and it must equal the desired
            // record in payload, hash and identity, compared ordinally.
            if (GenerationDurableFile.TryReadImmutableText(
                    Path.Combine(directory, slot + ".rollback-displaced.json"), out displaced)) {
                if (!changed || !string.Equals(displaced.Payload, desired.Payload, StringComparison.Ordinal)
                        || !string.Equals(displaced.Sha256, desired.Sha256, StringComparison.Ordinal)
                        || !string.Equals(displaced.Identity, desired.Identity, StringComparison.Ordinal)) {
                    throw new InvalidDataException("RETENTION_ROLLBACK_LAUNCHER_DISPLACED_CHANGED");
                }
            } else if (published && changed) {
                throw new InvalidDataException("RETENTION_ROLLBACK_LAUNCHER_DISPLACED_MISSING");
            }
        }
    }

    private static bool SameOrAbsent(GenerationLauncherPointerRecord left,
            GenerationLauncherPointerRecord right) {
        // Two absent records count as equal, which SameExact alone would reject; an absent record
        // never equals a present one.
        return left == null ? right == null : SameExact(left, right);
    }

    private static void ApplySlot(GenerationLauncherPointerSwitchPlan plan, string slot, string path,
            bool allowLegacyLauncher, GenerationLauncherPointerRecord oldRecord,
            GenerationLauncherPointerRecord newRecord, GenerationStagedText staged,
            string backupPath, bool changed, Action<string> faultHook) {
        // Classify drives resumption, so a rerun after an interrupted Apply does not write a slot
        // twice.
        string state = Classify(plan.Root, path, allowLegacyLauncher, oldRecord, newRecord);
        // An unchanged slot must still read as "old"; anything else means the file changed since
        // planning.
        if (!changed) {
            if (!string.Equals(state, "old", StringComparison.Ordinal)) {
                throw new InvalidOperationException("LAUNCHER_POINTER_" + slot.ToUpperInvariant() + "_AMBIGUOUS");
            }
            return;
        }
        // The slot must read "absent" if it had no pointer when planned, or "old" if it had one.
        // For example, if an old record exists but the file is now missing, the state is "absent",
        // which is neither expected nor "new", so it throws.
        string expectedBefore = oldRecord == null ? "absent" : "old";
        if (string.Equals(state, expectedBefore, StringComparison.Ordinal)) {
            // The backup location must be empty, so the compare-and-swap below cannot overwrite an
            // earlier backup.
            RequireBackupAbsent(backupPath, slot);
            // The staged text is validated again just before it is written.
            GenerationLauncherPointerV1.FromStaged(plan.Root, staged, allowLegacyLauncher);
            Fault(faultHook, "before-launcher-" + slot + "-cas");
            // The expected current content is the old payload and identity, or empty strings when
            // the slot had no file; the displaced content goes to backupPath.
            GenerationDurableFile.ReplaceStagedTextCas(path, staged,
                oldRecord == null ? "" : oldRecord.Payload,
                oldRecord == null ? "" : oldRecord.Identity,
                backupPath);
            Fault(faultHook, "after-launcher-" + slot + "-cas-before-readback");
        } else if (!string.Equals(state, "new", StringComparison.Ordinal)) {
            throw new InvalidOperationException("LAUNCHER_POINTER_" + slot.ToUpperInvariant() + "_AMBIGUOUS");
        }
        // Checked on both paths, so a resumed run also proves the backup and the final content.
        RequireBackupAfterApply(plan.Root, backupPath, allowLegacyLauncher, oldRecord, slot);
        RequireExactAt(plan.Root, path, allowLegacyLauncher, newRecord,
            "LAUNCHER_POINTER_" + slot.ToUpperInvariant() + "_READBACK_MISMATCH");
    }

    private static void RestoreSlot(GenerationLauncherPointerSwitchPlan plan, string slot, string path,
            bool allowLegacyLauncher, GenerationLauncherPointerRecord oldRecord,
            GenerationLauncherPointerRecord newRecord, string backupPath,
            string displacedPath, bool changed, Action<string> faultHook) {
        // Classify compares against the old and new records, so "old" and "new" here mean the
        // planned states.
        string state = Classify(plan.Root, path, allowLegacyLauncher, oldRecord, newRecord);
        string expectedOld = oldRecord == null ? "absent" : "old";
        // An unchanged slot was never written, so it must already be in its old state, which for
        // the fallback also rules out absence.
        if (!changed) {
            if (!string.Equals(state, expectedOld, StringComparison.Ordinal)) {
                throw new InvalidOperationException("LAUNCHER_POINTER_" + slot.ToUpperInvariant()
                    + "_RESTORE_AMBIGUOUS");
            }
            return;
        }
        // Already restored, for example by an earlier interrupted Restore, so there is nothing to
        // do.
        if (string.Equals(state, expectedOld, StringComparison.Ordinal)) {
            return;
        }
        if (!string.Equals(state, "new", StringComparison.Ordinal)) {
            throw new InvalidOperationException("LAUNCHER_POINTER_" + slot.ToUpperInvariant()
                + "_RESTORE_AMBIGUOUS");
        }
        // The displaced path must be empty so the swap below cannot overwrite an earlier displaced
        // pointer.
        RequireBackupAbsent(displacedPath, slot + "-rollback-displaced");
        Fault(faultHook, "before-launcher-" + slot + "-restore");
        // With no old pointer, restoring means moving the new file aside to displacedPath, which
        // leaves the slot absent; the move is conditioned on the new payload and identity.
        if (oldRecord == null) {
            GenerationDurableFile.QuarantineTextCas(path, newRecord.Payload,
                newRecord.Identity, displacedPath);
        } else {
            // The backup written by Apply is read back and must match the old record's payload,
            // hash and identity before it is put back.
            GenerationStagedText oldStaged = GenerationDurableFile.ReadStagedText(backupPath,
                oldRecord.Payload, oldRecord.Sha256, oldRecord.Identity);
            GenerationLauncherPointerV1.FromStaged(plan.Root, oldStaged, allowLegacyLauncher);
            GenerationDurableFile.ReplaceStagedTextCas(path, oldStaged,
                newRecord.Payload, newRecord.Identity, displacedPath);
        }
        Fault(faultHook, "after-launcher-" + slot + "-restore-before-readback");
        // After the write, the slot must read as its expected old state or absent, else an
        // IOException is thrown.
        if (!string.Equals(Classify(plan.Root, path, allowLegacyLauncher, oldRecord, newRecord),
                expectedOld, StringComparison.Ordinal)) {
            throw new IOException("LAUNCHER_POINTER_" + slot.ToUpperInvariant() + "_RESTORE_READBACK_MISMATCH");
        }
    }

    private static void RequirePlan(GenerationLauncherPointerSwitchPlan plan) {
        // A plan without a lease is rejected like a null plan, and the lease must still be held
        // for the plan's root.
        if (plan == null || plan.Lease == null) { throw new ArgumentNullException("plan"); }
        plan.Lease.RequireHeld(plan.Root);
    }

    private static void RequireBackupAfterApply(string root, string backupPath,
            bool allowLegacyLauncher, GenerationLauncherPointerRecord oldRecord, string slot) {
        // With no old pointer Apply had nothing to back up, so any readable file at the backup
        // path is unexpected.
        if (oldRecord == null) {
            GenerationStagedText unexpected;
            if (GenerationDurableFile.TryReadImmutableText(backupPath, out unexpected)) {
                throw new InvalidOperationException("LAUNCHER_POINTER_" + slot.ToUpperInvariant()
                    + "_UNEXPECTED_BACKUP");
            }
            return;
        }
        // The backup must match the old record in payload, hash and identity, and must still
        // validate as a pointer for this slot.
        GenerationStagedText staged = GenerationDurableFile.ReadStagedText(backupPath,
            oldRecord.Payload, oldRecord.Sha256, oldRecord.Identity);
        GenerationLauncherPointerV1.FromStaged(root, staged, allowLegacyLauncher);
    }

    private static void RequireExactAt(string root, string path, bool allowLegacyLauncher,
            GenerationLauncherPointerRecord wanted, string code) {
        GenerationLauncherPointerRecord current;
        // A missing file and a differing file both raise an IOException carrying the caller's
        // code.
        if (!GenerationLauncherPointerV1.TryRead(root, path, allowLegacyLauncher, out current)
                || !SameExact(current, wanted)) {
            throw new IOException(code);
        }
    }

    private static bool SameExact(GenerationLauncherPointerRecord left,
            GenerationLauncherPointerRecord right) {
        // Returns false if either side is null. Payload and target path must match exactly, while
        // hashes and identities ignore case.
        return left != null && right != null
            && string.Equals(left.Payload, right.Payload, StringComparison.Ordinal)
            && string.Equals(left.Sha256, right.Sha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Identity, right.Identity, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.TargetRelativePath, right.TargetRelativePath, StringComparison.Ordinal)
            && string.Equals(left.TargetSha256, right.TargetSha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.TargetIdentity, right.TargetIdentity, StringComparison.OrdinalIgnoreCase);
    }

    private static void RequireBackupAbsent(string path, string label) {
        GenerationStagedText existing;
        // Any readable file at the path counts as occupied; the label names the slot or role in
        // the message.
        if (GenerationDurableFile.TryReadImmutableText(path, out existing)) {
            throw new InvalidOperationException("LAUNCHER_POINTER_BACKUP_OCCUPIED:" + label);
        }
    }

    private static void PutRecord(Dictionary<string, object> objects, string prefix,
            GenerationLauncherPointerRecord record) {
        // An absent record becomes Present=false plus six empty strings, the exact shape
        // RecordFromIntent accepts for absence.
        objects[prefix + "Present"] = record != null;
        objects[prefix + "Payload"] = record == null ? "" : record.Payload;
        objects[prefix + "Sha256"] = record == null ? "" : record.Sha256;
        objects[prefix + "Identity"] = record == null ? "" : record.Identity;
        objects[prefix + "TargetRelativePath"] = record == null ? "" : record.TargetRelativePath;
        objects[prefix + "TargetSha256"] = record == null ? "" : record.TargetSha256;
        objects[prefix + "TargetIdentity"] = record == null ? "" : record.TargetIdentity;
    }

    private static void PutAppliedRecord(Dictionary<string, object> objects, string prefix,
            GenerationLauncherPointerRecord record) {
        // Applied evidence cannot describe an absent slot, so a null record throws instead of
        // being written as empty.
        if (record == null) {
            throw new InvalidDataException("LAUNCHER_POINTER_APPLIED_RECORD_MISSING:" + prefix);
        }
        objects[prefix + "Payload"] = record.Payload;
        objects[prefix + "Sha256"] = record.Sha256;
        objects[prefix + "Identity"] = record.Identity;
        objects[prefix + "TargetRelativePath"] = record.TargetRelativePath;
        objects[prefix + "TargetSha256"] = record.TargetSha256;
        objects[prefix + "TargetIdentity"] = record.TargetIdentity;
    }

    private static void RequireAppliedRecord(Dictionary<string, object> objects, string prefix,
            GenerationLauncherPointerRecord record) {
        // The same case rules as SameExact are used, so evidence whose hash differs only in letter
        // case still matches.
        if (record == null
                || !string.Equals(GenerationJson.String(objects, prefix + "Payload", true), record.Payload, StringComparison.Ordinal)
                || !string.Equals(GenerationJson.String(objects, prefix + "Sha256", true), record.Sha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GenerationJson.String(objects, prefix + "Identity", true), record.Identity, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GenerationJson.String(objects, prefix + "TargetRelativePath", true), record.TargetRelativePath, StringComparison.Ordinal)
                || !string.Equals(GenerationJson.String(objects, prefix + "TargetSha256", true), record.TargetSha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GenerationJson.String(objects, prefix + "TargetIdentity", true), record.TargetIdentity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("LAUNCHER_POINTER_APPLIED_EVIDENCE_MISMATCH:" + prefix);
        }
    }

    private static void PutStaged(Dictionary<string, object> objects, string prefix,
            string root, GenerationStagedText staged) {
        objects[prefix + "Present"] = staged != null;
        objects[prefix + "Payload"] = staged == null ? "" : staged.Payload;
        objects[prefix + "Sha256"] = staged == null ? "" : staged.Sha256;
        objects[prefix + "Identity"] = staged == null ? "" : staged.Identity;
        // The staged file's path is stored relative to the root so StagedFromIntent can pin it to
        // the expected location.
        objects[prefix + "RelativePath"] = staged == null ? "" : RelativeToRoot(root, staged.Path);
    }

    internal static GenerationLauncherPointerRecord RecordFromIntent(string root,
            Dictionary<string, object> objects, string prefix, string path, bool allowLegacyLauncher,
            bool historical = false) {
        bool present = Boolean(objects, prefix + "Present");
        string payload = GenerationJson.String(objects, prefix + "Payload", false);
        string sha = GenerationJson.String(objects, prefix + "Sha256", false);
        string identity = GenerationJson.String(objects, prefix + "Identity", false);
        string target = GenerationJson.String(objects, prefix + "TargetRelativePath", false);
        string targetSha = GenerationJson.String(objects, prefix + "TargetSha256", false);
        string targetIdentity = GenerationJson.String(objects, prefix + "TargetIdentity", false);
        // An absent record must have every field empty. For historical records, each key must also
        // exist and hold a string.
        if (!present) {
            if (historical) {
                string[] required = { "Payload", "Sha256", "Identity",
                    "TargetRelativePath", "TargetSha256", "TargetIdentity" };
                foreach (string suffix in required) {
                    if (!objects.ContainsKey(prefix + suffix)
                            || !(objects[prefix + suffix] is string)) {
                        throw new InvalidDataException("LAUNCHER_POINTER_HISTORICAL_RECORD_INCOMPLETE");
                    }
                }
            }
            if (payload.Length != 0 || sha.Length != 0 || identity.Length != 0
                    || target.Length != 0 || targetSha.Length != 0 || targetIdentity.Length != 0) {
                throw new InvalidDataException("LAUNCHER_POINTER_INTENT_ABSENT_RECORD_INVALID:" + prefix);
            }
            return null;
        }
        // A present record needs a non-empty payload and identity, and its hash must equal
        // GenerationHash.Text of the payload, ignoring case.
        if (payload.Length == 0 || identity.Length == 0
                || !string.Equals(sha, GenerationHash.Text(payload), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("LAUNCHER_POINTER_INTENT_RECORD_INVALID:" + prefix);
        }
        GenerationLauncherPointerRecord validated;
        // For historical records, the payload must rebuild exactly from the stored target path and
        // hash, and the target identity must be non-empty; this replaces ValidatePayload.
        if (historical) {
            if (targetIdentity.Length == 0 || GenerationLauncherPointerV1.BuildPayload(
                        target, targetSha, allowLegacyLauncher) != payload) {
                throw new InvalidDataException("LAUNCHER_POINTER_HISTORICAL_TARGET_INVALID");
            }
            validated = new GenerationLauncherPointerRecord {
                Payload = payload, TargetRelativePath = target,
                TargetSha256 = targetSha, TargetIdentity = targetIdentity };
        } else {
            validated = GenerationLauncherPointerV1.ValidatePayload(root, payload, allowLegacyLauncher);
        }
        // The stored target fields must agree with those derived from the payload, so no field can
        // be edited on its own.
        if (!string.Equals(validated.TargetRelativePath, target, StringComparison.Ordinal)
                || !string.Equals(validated.TargetSha256, targetSha, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(validated.TargetIdentity, targetIdentity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("LAUNCHER_POINTER_INTENT_TARGET_INVALID:" + prefix);
        }
        // The location, hash and identity come from the stored intent, not from any file read
        // here.
        validated.Path = path;
        validated.Sha256 = sha;
        validated.Identity = identity;
        return validated;
    }

    private static GenerationStagedText StagedFromIntent(string root, Dictionary<string, object> objects,
            string prefix, string expectedPath, bool required) {
        bool present = Boolean(objects, prefix + "Present");
        string payload = GenerationJson.String(objects, prefix + "Payload", false);
        string sha = GenerationJson.String(objects, prefix + "Sha256", false);
        string identity = GenerationJson.String(objects, prefix + "Identity", false);
        string relative = GenerationJson.String(objects, prefix + "RelativePath", false);
        // When required is true, an absent staged entry throws; otherwise absence must come with
        // every field empty.
        if (!present) {
            if (required || payload.Length != 0 || sha.Length != 0
                    || identity.Length != 0 || relative.Length != 0) {
                throw new InvalidDataException("LAUNCHER_POINTER_INTENT_STAGED_MISSING:" + prefix);
            }
            return null;
        }
        if (payload.Length == 0 || identity.Length == 0 || relative.Length == 0
                || !string.Equals(sha, GenerationHash.Text(payload), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("LAUNCHER_POINTER_INTENT_STAGED_INVALID:" + prefix);
        }
        string path = GenerationPath.UnderRoot(root, relative);
        // The staged path resolved under the root must equal the expected path, compared
        // case-insensitively after full-path normalization.
        if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("LAUNCHER_POINTER_INTENT_STAGED_PATH_INVALID:" + prefix);
        }
        return new GenerationStagedText { Path = path, Payload = payload, Sha256 = sha, Identity = identity };
    }

    private static GenerationLauncherPointerRecord RecordFromStaged(string root,
            GenerationStagedText staged, bool allowLegacyLauncher) {
        // Validates the staged payload and attaches the staged file's path, hash and identity to
        // the resulting record. The staged text must not be null; FromIntent only calls this for a
        // fallback staged entry that was required.
        GenerationLauncherPointerRecord record = GenerationLauncherPointerV1.ValidatePayload(
            root, staged.Payload, allowLegacyLauncher);
        record.Path = staged.Path;
        record.Sha256 = staged.Sha256;
        record.Identity = staged.Identity;
        return record;
    }

    private static string ExactPathFromIntent(string root, Dictionary<string, object> objects,
            string key, string expectedPath) {
        // The stored relative path is resolved under the root and must resolve to exactly the
        // expected location; the resolved path is returned.
        string path = GenerationPath.UnderRoot(root, GenerationJson.String(objects, key, true));
        if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(expectedPath),
                StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("LAUNCHER_POINTER_INTENT_PATH_INVALID:" + key);
        }
        return path;
    }

    private static bool Boolean(Dictionary<string, object> objects, string key) {
        object value;
        // Only a real bool is accepted. For example, the string "true" throws.
        if (objects.TryGetValue(key, out value) && value is bool) {
            return (bool)value;
        }
        throw new InvalidDataException("JSON_BOOLEAN_REQUIRED:" + key);
    }

    private static string RelativeToRoot(string root, string path) {
        // One trailing backslash is enforced on the root, so a path equal to the root itself fails
        // the prefix test. For example, root C:\G and path C:\G\install\transactions\t1 give
        // "install/transactions/t1".
        string normalizedRoot = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        string normalizedPath = Path.GetFullPath(path);
        if (!normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("LAUNCHER_POINTER_PATH_OUTSIDE_ROOT");
        }
        return normalizedPath.Substring(normalizedRoot.Length).Replace('\\', '/');
    }

    private static void Fault(Action<string> faultHook, string point) {
        // A null hook makes every fault point a no-op.
        if (faultHook != null) {
            faultHook(point);
        }
    }
}
