internal static class GenerationRecovery
{
    /// <summary>
    /// Overload with no root lease. If the publish intent carries a launcher pointer switch, the
    /// full overload throws COMMIT_BOUNDARY_ROOT_LEASE_REQUIRED, so only attempts without a
    /// launcher switch can be checked through this entry point.
    /// </summary>
    public static GenerationCommitBoundaryProof VerifyCommitBoundaryAuthorityAndRollbackSet(string root, string attemptDir)
    {
        return VerifyCommitBoundaryAuthorityAndRollbackSet(root, attemptDir, null);
    }

    /// <summary>
    /// Overload with no retained tree lease. The version tree is verified here through
    /// GenerationTree, and its snapshot is disposed before the method returns instead of being left
    /// with a caller-held lease.
    /// </summary>
    public static GenerationCommitBoundaryProof VerifyCommitBoundaryAuthorityAndRollbackSet(
        string root, string attemptDir, GenerationRootLease rootLease)
    {
        return VerifyCommitBoundaryAuthorityAndRollbackSet(root, attemptDir, rootLease, null);
    }

    /// <summary>
    /// Proves that the attempt's journal stops at a commit boundary and that the live pointer, live
    /// install receipt, version tree, launcher switch, rollback backups and rollback slot all match
    /// the values bound in its receipts. The returned proof carries the observed hashes and
    /// identities; RecoverAttempt turns it into the COMMITTED receipt objects. Data mismatches
    /// throw InvalidDataException with a specific code, and a retryable journal read throws
    /// IOException. The method only reads and verifies; it writes nothing.
    /// </summary>
    internal static GenerationCommitBoundaryProof VerifyCommitBoundaryAuthorityAndRollbackSet(
        string root, string attemptDir, GenerationRootLease rootLease, GenerationCommitTreeLease retainedTree)
    {
        var inspection = GenerationJournal.Inspect(attemptDir);
        // A retryable journal read is raised as IOException, not as a data error, so callers that
        // map IO exceptions to transient codes can retry instead of blocking the attempt.
        if (inspection.Retryable)
            throw new System.IO.IOException("COMMIT_BOUNDARY_JOURNAL_IO_TRANSIENT");
        // Only the last three forward states count as a commit boundary: receipt published, system
        // integration intended, or an integration step recorded. An earlier state such as
        // PUBLISHED, any terminal state, or a corrupt journal throws
        // COMMIT_BOUNDARY_ATTEMPT_STATE_INVALID.
        bool commitBoundary = string.Equals(inspection.LastState, "INSTALL_RECEIPT_READY", System.StringComparison.Ordinal)
            || string.Equals(inspection.LastState, "SYSTEM_INTEGRATION_INTENT", System.StringComparison.Ordinal)
            || string.Equals(inspection.LastState, "SYSTEM_INTEGRATION_STEP_READY", System.StringComparison.Ordinal);
        if (inspection.Corrupt || inspection.Terminal || !commitBoundary)
            throw new System.IO.InvalidDataException("COMMIT_BOUNDARY_ATTEMPT_STATE_INVALID");
        var common = GenerationJournal.CommonFrom(inspection.LastReceipt);
        // Applies only when the common record carries a system-integration plan. A journal ending
        // in SYSTEM_INTEGRATION_STEP_READY must have completed every entry of Steps. For example,
        // if Steps has three entries and two are recorded, it throws
        // SYSTEM_INTEGRATION_INCOMPLETE. INSTALL_RECEIPT_READY and SYSTEM_INTEGRATION_INTENT are
        // not held to the step count.
        if (GenerationSystemIntegrationPlan.FromCommon(common, false) != null)
        {
            bool integrationReady = string.Equals(
                inspection.LastState, "SYSTEM_INTEGRATION_STEP_READY", System.StringComparison.Ordinal);
            var integrationProgress = GenerationSystemIntegrationProtocol.Inspect(inspection, false);
            if (integrationReady
                && integrationProgress.CompletedSteps != GenerationSystemIntegrationPlan.Steps.Length)
                throw new System.IO.InvalidDataException("SYSTEM_INTEGRATION_INCOMPLETE");
        }
        // RequirePublishIntent checks the PUBLISH_INTENT objects against the common record and the
        // PREPARING receipt before any field from them is trusted below.
        var publish = RequirePublishIntent(root, inspection, common);
        GenerationLauncherPointerSwitchPlan launcherSwitch = null;
        // This method calls RequireApplied but not Apply, so it confirms that a launcher switch
        // has already landed rather than performing one. The plan is kept so that its target and
        // evidence can be compared further down and copied into the proof.
        if (GenerationLauncherPointerSwitch.HasIntent(publish))
        {
            if (rootLease == null)
                throw new System.InvalidOperationException("COMMIT_BOUNDARY_ROOT_LEASE_REQUIRED");
            launcherSwitch = GenerationLauncherPointerSwitch.FromIntent(root, attemptDir, rootLease, publish);
            GenerationLauncherPointerSwitch.RequireApplied(launcherSwitch);
        }
        // StagedFromIntent checks that the intended pointer's hash matches its payload and that
        // its staged path resolves to this attempt's private-staging file. It does not read the
        // file itself.
        var expectedPointer = StagedFromIntent(root, attemptDir, publish,
            "intendedPointer", "active-generation.intended-new.json");
        // The intended pointer is accepted only in canonical form: reserializing the parsed object
        // must reproduce the payload exactly. Any whitespace or key-order difference throws
        // COMMIT_BOUNDARY_POINTER_NONCANONICAL.
        var newPointer = GenerationJson.ParseObject(expectedPointer.Payload);
        if (!string.Equals(expectedPointer.Payload, GenerationJson.Canonical(newPointer), System.StringComparison.Ordinal))
            throw new System.IO.InvalidDataException("COMMIT_BOUNDARY_POINTER_NONCANONICAL");
        // The INSTALL_RECEIPT_INTENT receipt must bind the same pointer identity and hash as the
        // publish intent, and the same old receipt values. The staged receipt payload is then
        // checked against the new pointer by VerifyPayload.
        var installIntent = RequireInstallReceiptIntent(root, inspection, publish, expectedPointer, newPointer);
        var expectedReceipt = StagedFromIntent(root, attemptDir, installIntent,
            "intendedInstallReceipt", "install-receipt.intended-new.json");
        GenerationInstallReceipt.VerifyPayload(newPointer, expectedReceipt.Payload);
        // Both observation receipts must exist. FindReceipt returns the first receipt with that
        // state in journal order.
        var published = FindReceipt(inspection, "PUBLISHED");
        var installReady = FindReceipt(inspection, "INSTALL_RECEIPT_READY");
        if (published == null || installReady == null)
            throw new System.IO.InvalidDataException("COMMIT_BOUNDARY_OBSERVATION_MISSING");
        var publishedObjects = GenerationJson.Object(published, "objects");
        var readyObjects = GenerationJson.Object(installReady, "objects");
        // The identities and hashes recorded when the pointer and receipt were published must
        // equal the intended ones. Identity and hash comparisons ignore case throughout this
        // class, while payload comparisons are ordinal.
        if (!string.Equals(GenerationJson.String(publishedObjects, "activePointerIdentity", true),
                expectedPointer.Identity, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(publishedObjects, "activePointerSha256", true),
                expectedPointer.Sha256, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(readyObjects, "installReceiptIdentity", true),
                expectedReceipt.Identity, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(readyObjects, "installReceiptSha256", true),
                expectedReceipt.Sha256, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("COMMIT_BOUNDARY_OBSERVATION_MISMATCH");
        // With a launcher switch, the PUBLISHED receipt must also carry the applied-switch
        // evidence under the "published" label.
        if (launcherSwitch != null)
            GenerationLauncherPointerSwitch.RequireAppliedEvidence(publishedObjects, launcherSwitch, "published");
        // The new pointer names the generation. Its directory is root/versions/<generationId>, and
        // its manifest hash is what the tree must verify against.
        var generationId = GenerationJson.String(newPointer, "generationId", true);
        var version = System.IO.Path.Combine(root, "versions", generationId);
        var expectedManifest = GenerationJson.String(newPointer, "generationManifestSha256", true);
        GenerationPublication versionPublication;
        // With a retained tree lease, the caller's lease re-proves the tree and keeps owning the
        // snapshot. Otherwise a fresh leased verification is made, and the launcher-aware variant
        // is used when a launcher switch is present so that the launcher fields are populated.
        if (retainedTree != null)
            versionPublication = retainedTree.RequireCurrent(
                root, attemptDir, rootLease, version, generationId, expectedManifest, launcherSwitch != null);
        else
            versionPublication = launcherSwitch == null
                ? GenerationTree.VerifyLeased(
                    version, generationId, expectedManifest,
                    null, "commit-boundary-authority")
                : GenerationTree.VerifyLeasedWithLauncher(
                    version, generationId, expectedManifest,
                    null, "commit-boundary-authority");
        // Pointer projection, package authority and snapshot currency are checked while the
        // snapshot is open. The finally block disposes the snapshot only when it was created here,
        // never one owned by a retained tree lease.
        try
        {
            GenerationAuthority.RequireSharedPointerProjection(newPointer, versionPublication);
            GenerationPackageAuthority.VerifyFromAttempt(
                version, inspection, GenerationJson.String(publish, "packageAuthoritySha256", true),
                versionPublication.TreeSnapshot);
            // The snapshot is checked again after package verification, so a tree that changed
            // during the checks above fails here instead of being accepted.
            GenerationTree.RequireSnapshotCurrent(
                versionPublication.TreeSnapshot, null, "commit-boundary-authority");
        }
        finally
        {
            if (retainedTree == null)
                versionPublication.TreeSnapshot.Dispose();
        }
        // The launcher path is rebuilt from the generation. For example, generationId "g1" and
        // LauncherRelativePath "bin/a.exe" give "versions/g1/bin/a.exe". That path must equal the
        // pointer's launcherRelativePath and the switch's new active target. The publish intent
        // must carry the generation-relative path, and the hash and identity must agree across all
        // three sources.
        if (launcherSwitch != null)
        {
            var launcherRelative = "versions/" + generationId + "/"
                + versionPublication.LauncherRelativePath;
            if (!string.Equals(GenerationJson.String(newPointer, "launcherRelativePath", true),
                    launcherRelative, System.StringComparison.Ordinal)
                || !string.Equals(GenerationJson.String(newPointer, "launcherSha256", true),
                    versionPublication.LauncherSha256,
                    System.StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GenerationJson.String(publish, "generationLauncherRelativePath", true),
                    versionPublication.LauncherRelativePath, System.StringComparison.Ordinal)
                || !string.Equals(GenerationJson.String(publish, "generationLauncherSha256", true),
                    versionPublication.LauncherSha256, System.StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GenerationJson.String(publish, "generationLauncherIdentity", true),
                    versionPublication.LauncherIdentity, System.StringComparison.OrdinalIgnoreCase)
                || !string.Equals(launcherSwitch.NewActive.TargetRelativePath,
                    launcherRelative, System.StringComparison.Ordinal)
                || !string.Equals(launcherSwitch.NewActive.TargetSha256,
                    versionPublication.LauncherSha256, System.StringComparison.OrdinalIgnoreCase)
                || !string.Equals(launcherSwitch.NewActive.TargetIdentity,
                    versionPublication.LauncherIdentity, System.StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException(
                    "COMMIT_BOUNDARY_GENERATION_LAUNCHER_MISMATCH");
        }
        // The version directory's captured identity must be the one PUBLISH_INTENT expected, so a
        // directory replaced at the same path is rejected.
        var versionIdentity = GenerationFileIdentity.Capture(version);
        if (!string.Equals(versionIdentity, GenerationJson.String(publish, "expectedVersionIdentity", true),
                System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("COMMIT_BOUNDARY_VERSION_IDENTITY_MISMATCH");
        // The old values are read as optional. An empty old pointer payload means there was no
        // prior pointer. In that case the rollback identities below stay empty, and the backup
        // comparison is skipped.
        var oldPointerPayload = GenerationJson.String(common, "oldPointerPayload", false);
        var oldPointerSha = GenerationJson.String(common, "oldPointerSha256", false);
        var oldPointerIdentity = GenerationJson.String(publish, "oldPointerIdentity", false);
        var oldReceiptPayload = GenerationJson.String(publish, "oldInstallReceiptPayload", false);
        var oldReceiptSha = GenerationJson.String(publish, "oldInstallReceiptSha256", false);
        var oldReceiptIdentity = GenerationJson.String(publish, "oldInstallReceiptIdentity", false);
        var rollbackPointerObserved = "";
        var rollbackReceiptObserved = "";
        // With a prior pointer, both backups in the attempt directory must hold the old payloads
        // exactly, with matching hashes and identities. A missing backup reads as empty text and
        // therefore fails here.
        if (oldPointerPayload.Length > 0)
        {
            var backupPointerPath = System.IO.Path.Combine(attemptDir, "active-generation.before.json");
            var backupReceiptPath = System.IO.Path.Combine(attemptDir, "install-receipt.before.json");
            var backupPointer = ReadOptionalImmutableText(backupPointerPath, out rollbackPointerObserved);
            var backupReceipt = ReadOptionalImmutableText(backupReceiptPath, out rollbackReceiptObserved);
            if (!string.Equals(backupPointer, oldPointerPayload, System.StringComparison.Ordinal)
                || !string.Equals(GenerationHash.Text(backupPointer), oldPointerSha, System.StringComparison.OrdinalIgnoreCase)
                || !string.Equals(rollbackPointerObserved, oldPointerIdentity, System.StringComparison.OrdinalIgnoreCase)
                || !string.Equals(backupReceipt, oldReceiptPayload, System.StringComparison.Ordinal)
                || !string.Equals(GenerationHash.Text(backupReceipt), oldReceiptSha, System.StringComparison.OrdinalIgnoreCase)
                || !string.Equals(rollbackReceiptObserved, oldReceiptIdentity, System.StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("COMMIT_BOUNDARY_ROLLBACK_SET_MISMATCH");
        }
        // The rollback slot must verify as ready. Its relative path, hash and identities are
        // copied into the proof.
        var rollbackSlot = GenerationRollbackSlot.RequireReady(root, inspection);
        // The live pointer and receipt must be the intended new ones by payload, hash and file
        // identity. A missing file reads as "" with an empty identity and fails the comparison.
        var livePointerPath = System.IO.Path.Combine(root, "install", "active-generation.json");
        var receiptPath = System.IO.Path.Combine(root, "install", "receipt.json");
        string livePointerIdentity;
        var livePointer = ReadOptionalImmutableText(livePointerPath, out livePointerIdentity);
        string liveReceiptIdentity;
        var liveReceipt = ReadOptionalImmutableText(receiptPath, out liveReceiptIdentity);
        if (!string.Equals(livePointer, expectedPointer.Payload, System.StringComparison.Ordinal)
            || !string.Equals(GenerationHash.Text(livePointer), expectedPointer.Sha256, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(livePointerIdentity, expectedPointer.Identity, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(liveReceipt, expectedReceipt.Payload, System.StringComparison.Ordinal)
            || !string.Equals(GenerationHash.Text(liveReceipt), expectedReceipt.Sha256, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(liveReceiptIdentity, expectedReceipt.Identity, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("COMMIT_BOUNDARY_LIVE_AUTHORITY_MISMATCH");
        // The pointer and receipt identities come from the live read just made. The rollback
        // identities come from the backups, or are empty when there was no prior pointer.
        var proof = new GenerationCommitBoundaryProof();
        proof.PointerSha256 = expectedPointer.Sha256;
        proof.PointerIdentity = livePointerIdentity;
        proof.InstallReceiptSha256 = expectedReceipt.Sha256;
        proof.InstallReceiptIdentity = liveReceiptIdentity;
        proof.RollbackPointerIdentity = rollbackPointerObserved;
        proof.RollbackInstallReceiptIdentity = rollbackReceiptObserved;
        proof.RollbackSlotRelativePath = rollbackSlot.RelativePath;
        proof.RollbackSlotSha256 = rollbackSlot.Sha256;
        proof.RollbackSlotIdentity = rollbackSlot.Identity;
        proof.RollbackGenerationDirectoryIdentity = rollbackSlot.GenerationDirectoryIdentity;
        proof.VersionDirectoryIdentity = versionIdentity;
        // Launcher fields are filled only when a switch was intended. Otherwise they are left
        // unset on the proof.
        if (launcherSwitch != null)
        {
            proof.LauncherActivePayload = launcherSwitch.NewActive.Payload;
            proof.LauncherActiveSha256 = launcherSwitch.NewActive.Sha256;
            proof.LauncherActiveIdentity = launcherSwitch.NewActive.Identity;
            proof.LauncherActiveTargetRelativePath = launcherSwitch.NewActive.TargetRelativePath;
            proof.LauncherActiveTargetSha256 = launcherSwitch.NewActive.TargetSha256;
            proof.LauncherActiveTargetIdentity = launcherSwitch.NewActive.TargetIdentity;
            proof.LauncherFallbackPayload = launcherSwitch.DesiredFallback.Payload;
            proof.LauncherFallbackSha256 = launcherSwitch.DesiredFallback.Sha256;
            proof.LauncherFallbackIdentity = launcherSwitch.DesiredFallback.Identity;
            proof.LauncherFallbackTargetRelativePath = launcherSwitch.DesiredFallback.TargetRelativePath;
            proof.LauncherFallbackTargetSha256 = launcherSwitch.DesiredFallback.TargetSha256;
            proof.LauncherFallbackTargetIdentity = launcherSwitch.DesiredFallback.TargetIdentity;
        }
        return proof;
    }

    /// <summary>
    /// Without an integration handler, an attempt whose plan needs integration stops with
    /// SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED if integration was already intended, or with a
    /// transient code so it can be retried with a handler.
    /// </summary>
    public static GenerationRecoveryResult RecoverAll(string root, string onlyAttemptId, System.Action<string> log)
    {
        return RecoverAllWithSystemIntegration(root, onlyAttemptId, log, null);
    }

    /// <summary>
    /// Recovers every pending attempt under root, or only onlyAttemptId when one is given. The
    /// result starts as success with NO_RECOVERY_NEEDED. The first failure returns at once with
    /// Success false and a code: prefixes RECOVERY_RETRY_REQUIRED for transient problems and
    /// CORRUPT_BLOCKED for data problems, or a bare system-integration code. Later attempts are
    /// left untouched.
    /// </summary>
    public static GenerationRecoveryResult RecoverAllWithSystemIntegration(
        string root, string onlyAttemptId, System.Action<string> log,
        System.Action<string, GenerationSystemIntegrationPlan, string> systemIntegrationHandler,
        System.Func<string> liveProcessProbe = null)
    {
        var result = new GenerationRecoveryResult();
        result.Success = true;
        result.Code = "NO_RECOVERY_NEEDED";
        // Exact mode restricts recovery to one attempt directory name and also requires a final
        // outcome check of that attempt.
        bool exactAttemptRequested = !string.IsNullOrEmpty(onlyAttemptId);
        result.ExactAttemptId = exactAttemptRequested ? onlyAttemptId : "";
        result.ExactAttemptOutcome = GenerationExactAttemptOutcome.Unknown;
        bool exactAttemptFound = false;
        // The mutex is held only for a namespace preflight. When no transactions namespace exists,
        // the rollback slots are validated and the method returns without ever taking the root
        // lease. The mutex is released before the lease is acquired.
        using (GenerationRootMutex.Acquire(root))
        {
            var preflight = GenerationJournal.InspectTransactionNamespace(root);
            if (preflight.Retryable)
            {
                result.Success = false;
                result.Code = "RECOVERY_RETRY_REQUIRED:" + preflight.Code;
                return result;
            }
            if (preflight.Corrupt)
            {
                result.Success = false;
                result.Code = "CORRUPT_BLOCKED:TRANSACTIONS_AUTHORITY:" + preflight.Code;
                return result;
            }
            // With no transactions namespace there is nothing to recover. Exact mode then fails
            // with EXACT_ATTEMPT_MISSING_BLOCKED, because the requested attempt cannot be proven.
            if (!preflight.Exists)
            {
                // Invalid rollback slot data blocks as corrupt, while access-denied and IO errors
                // become a retryable code. UnauthorizedAccessException is caught before
                // IOException, and the same mapping repeats for each rollback-slot validation
                // below.
                try { GenerationRollbackSlot.ValidateEntries(root); GenerationRollbackSlot.ValidateNamespace(root); }
                catch (System.IO.InvalidDataException ex)
                { result.Success = false; result.Code = "CORRUPT_BLOCKED:ROLLBACK_AUTHORITY:" + ex.Message; return result; }
                catch (System.UnauthorizedAccessException)
                { result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT"; return result; }
                catch (System.IO.IOException)
                { result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT"; return result; }
                if (exactAttemptRequested)
                {
                    result.Success = false;
                    result.Code = "EXACT_ATTEMPT_MISSING_BLOCKED";
                }
                return result;
            }
        }
        using (var rootLease = GenerationRootLease.Acquire(root))
        {
            // A non-null probe result means a target process is running, and recovery refuses to
            // proceed until it is gone.
            if (liveProcessProbe != null && liveProcessProbe() != null)
            {
                result.Success = false;
                result.Code = "RECOVERY_TARGET_PROCESS_PRESENT";
                return result;
            }
            // The exclusive root lease is the ownership gate. Do not hold the
            // mutex while waiting for system-integration progress.
            var namespaceInspection = GenerationJournal.InspectTransactionNamespace(root);
            if (namespaceInspection.Retryable)
            {
                result.Success = false;
                result.Code = "RECOVERY_RETRY_REQUIRED:" + namespaceInspection.Code;
                return result;
            }
            if (namespaceInspection.Corrupt)
            {
                result.Success = false;
                result.Code = "CORRUPT_BLOCKED:TRANSACTIONS_AUTHORITY:" + namespaceInspection.Code;
                return result;
            }
            // Slot entries are validated before attempts are inspected. The namespace-level slot
            // validation runs either in the no-namespace branch or after all attempts have been
            // inspected.
            try { GenerationRollbackSlot.ValidateEntries(root); }
            catch (System.IO.InvalidDataException ex)
            { result.Success = false; result.Code = "CORRUPT_BLOCKED:ROLLBACK_AUTHORITY:" + ex.Message; return result; }
            catch (System.UnauthorizedAccessException)
            { result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT"; return result; }
            catch (System.IO.IOException)
            { result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT"; return result; }
            if (!namespaceInspection.Exists)
            {
                try { GenerationRollbackSlot.ValidateNamespace(root); }
                catch (System.IO.InvalidDataException ex)
                { result.Success = false; result.Code = "CORRUPT_BLOCKED:ROLLBACK_AUTHORITY:" + ex.Message; return result; }
                catch (System.UnauthorizedAccessException)
                { result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT"; return result; }
                catch (System.IO.IOException)
                { result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT"; return result; }
                // Same exact-mode rule as in the preflight: a requested attempt with no namespace
                // is blocked, while a plain run reports that no recovery was needed.
                if (exactAttemptRequested)
                {
                    result.Success = false;
                    result.Code = "EXACT_ATTEMPT_MISSING_BLOCKED";
                }
                return result;
            }
            // Every attempt is inspected before any is recovered, and one retryable or corrupt
            // attempt stops the whole run, including in exact mode for other attempts. A
            // non-structural corrupt attempt gets a corrupt marker first, while a structural one
            // is reported without a marker write. A failed marker write turns into a retry code.
            var inspections = new System.Collections.Generic.List<GenerationAttemptInspection>();
            foreach (var dir in namespaceInspection.Attempts)
            {
                var inspection = GenerationJournal.Inspect(dir);
                if (inspection.Retryable)
                {
                    result.Success = false;
                    result.Code = "RECOVERY_RETRY_REQUIRED:" + System.IO.Path.GetFileName(dir) + ":" + inspection.Code;
                    return result;
                }
                if (inspection.Corrupt)
                {
                    if (!inspection.Structural && !TryMarkCorrupt(dir, inspection.Code))
                    {
                        result.Success = false;
                        result.Code = "RECOVERY_RETRY_REQUIRED:" + System.IO.Path.GetFileName(dir) + ":CORRUPT_MARKER_IO_TRANSIENT";
                        return result;
                    }
                    result.Success = false;
                    result.Code = "CORRUPT_BLOCKED:" + System.IO.Path.GetFileName(dir) + ":" + inspection.Code;
                    return result;
                }
                inspections.Add(inspection);
                // Exact mode matches the directory name ordinally, so the case must match.
                if (string.Equals(System.IO.Path.GetFileName(dir), onlyAttemptId, System.StringComparison.Ordinal))
                    exactAttemptFound = true;
            }
            // When the requested attempt has no open directory, GenerationClosedHistory supplies
            // the result code.
            if (exactAttemptRequested && !exactAttemptFound)
            {
                result.Success = false;
                result.Code = GenerationClosedHistory.MissingExactCode(root, onlyAttemptId);
                return result;
            }
            // Exact mode refuses while any other attempt is still open. For example, requesting
            // "a2" while "a1" ends in PUBLISHED returns RECOVERY_REQUIRED:a1:PUBLISHED.
            if (exactAttemptRequested)
            {
                foreach (var inspection in inspections)
                    if (!string.Equals(inspection.AttemptId, onlyAttemptId, System.StringComparison.Ordinal)
                        && !inspection.Terminal)
                    {
                        result.Success = false;
                        result.Code = "RECOVERY_REQUIRED:" + inspection.AttemptId + ":" + inspection.LastState;
                        return result;
                    }
            }
            try { GenerationRollbackSlot.ValidateNamespace(root); }
            catch (System.IO.InvalidDataException ex)
            { result.Success = false; result.Code = "CORRUPT_BLOCKED:ROLLBACK_AUTHORITY:" + ex.Message; return result; }
            catch (System.UnauthorizedAccessException)
            { result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT"; return result; }
            catch (System.IO.IOException)
            { result.Success = false; result.Code = "RECOVERY_RETRY_REQUIRED:ROLLBACK_SLOT_IO_TRANSIENT"; return result; }
            // Attempts are processed in namespace order. Terminal ones are skipped, and in exact
            // mode all but the requested one are skipped too. The first non-recovered attempt ends
            // the run.
            foreach (var inspection in inspections)
            {
                var attemptDir = inspection.Directory;
                if (exactAttemptRequested && !string.Equals(inspection.AttemptId, onlyAttemptId, System.StringComparison.Ordinal))
                    continue;
                if (!inspection.Terminal)
                {
                    var current = inspection;
                    // A pending receipt is quarantined first, and the returned inspection replaces
                    // the stale one. Data errors and unexpected exceptions mark the attempt
                    // corrupt, while access and IO errors return a retry code without any marker.
                    if (!string.IsNullOrEmpty(current.PendingReceiptPath))
                    {
                        try { current = GenerationJournal.QuarantinePendingForRecovery(current); }
                        catch (System.IO.InvalidDataException pendingEx)
                        {
                            var pendingReason = "PENDING_RECOVERY_FAILED:" + pendingEx.Message;
                            if (!TryMarkCorrupt(attemptDir, pendingReason))
                            {
                                result.Success = false;
                                result.Code = "RECOVERY_RETRY_REQUIRED:" + System.IO.Path.GetFileName(attemptDir) + ":CORRUPT_MARKER_IO_TRANSIENT";
                                return result;
                            }
                            result.Success = false;
                            result.Code = "CORRUPT_BLOCKED:" + System.IO.Path.GetFileName(attemptDir) + ":" + pendingReason;
                            return result;
                        }
                        catch (System.UnauthorizedAccessException)
                        {
                            result.Success = false;
                            result.Code = "RECOVERY_RETRY_REQUIRED:" + System.IO.Path.GetFileName(attemptDir) + ":PENDING_QUARANTINE_IO_TRANSIENT";
                            return result;
                        }
                        catch (System.IO.IOException)
                        {
                            result.Success = false;
                            result.Code = "RECOVERY_RETRY_REQUIRED:" + System.IO.Path.GetFileName(attemptDir) + ":PENDING_QUARANTINE_IO_TRANSIENT";
                            return result;
                        }
                        catch (System.Exception pendingFailure)
                        {
                            var pendingReason = "PENDING_RECOVERY_FAILED:" + pendingFailure.Message;
                            if (!TryMarkCorrupt(attemptDir, pendingReason))
                            {
                                result.Success = false;
                                result.Code = "RECOVERY_RETRY_REQUIRED:" + System.IO.Path.GetFileName(attemptDir) + ":CORRUPT_MARKER_IO_TRANSIENT";
                                return result;
                            }
                            result.Success = false;
                            result.Code = "CORRUPT_BLOCKED:" + System.IO.Path.GetFileName(attemptDir) + ":" + pendingReason;
                            return result;
                        }
                    }
                    // RecoverAttempt normally returns a reason string. Escaping exceptions are
                    // mapped here: rollback-slot data errors keep their TXN_ROLLBACK_SLOT_
                    // message, other data and unexpected errors become
                    // TXN_ACTIVE_GENERATION_INVALID, and IO errors become JOURNAL_IO_TRANSIENT.
                    string reason;
                    try
                    {
                        reason = RecoverAttempt(root, current, rootLease, systemIntegrationHandler, log);
                    }
                    catch (System.IO.InvalidDataException invalidRollbackSlot)
                    {
                        reason = invalidRollbackSlot.Message.StartsWith(
                            "TXN_ROLLBACK_SLOT_", System.StringComparison.Ordinal)
                            ? invalidRollbackSlot.Message : "TXN_ACTIVE_GENERATION_INVALID";
                    }
                    catch (System.UnauthorizedAccessException)
                    {
                        reason = "JOURNAL_IO_TRANSIENT";
                    }
                    catch (System.IO.IOException)
                    {
                        reason = "JOURNAL_IO_TRANSIENT";
                    }
                    catch (System.Exception)
                    {
                        reason = "TXN_ACTIVE_GENERATION_INVALID";
                    }
                    // Reasons other than RECOVERED are sorted in three ways. The two
                    // system-integration codes are returned bare and leave no corrupt marker.
                    // Reasons ending in IO_TRANSIENT are retried; for example,
                    // ROLLBACK_AUTHORITY_IO_TRANSIENT becomes
                    // RECOVERY_RETRY_REQUIRED:<dir>:ROLLBACK_AUTHORITY_IO_TRANSIENT. All other
                    // reasons mark the attempt corrupt.
                    if (!string.Equals(reason, "RECOVERED", System.StringComparison.Ordinal))
                    {
                        if (string.Equals(reason, "SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED",
                                System.StringComparison.Ordinal)
                            || string.Equals(reason, "SYSTEM_INTEGRATION_USER_CONTEXT_PENDING",
                                System.StringComparison.Ordinal))
                        {
                            result.Success = false;
                            result.Code = reason;
                            return result;
                        }
                        if (reason.EndsWith("IO_TRANSIENT", System.StringComparison.Ordinal))
                        {
                            result.Success = false;
                            result.Code = "RECOVERY_RETRY_REQUIRED:" + System.IO.Path.GetFileName(attemptDir) + ":" + reason;
                            return result;
                        }
                        if (!TryMarkCorrupt(attemptDir, reason))
                        {
                            result.Success = false;
                            result.Code = "RECOVERY_RETRY_REQUIRED:" + System.IO.Path.GetFileName(attemptDir) + ":CORRUPT_MARKER_IO_TRANSIENT";
                            return result;
                        }
                        result.Success = false;
                        result.Code = "CORRUPT_BLOCKED:" + System.IO.Path.GetFileName(attemptDir) + ":" + reason;
                        return result;
                    }
                    // Code is set to RECOVERED after each success, so a run that recovers at least
                    // one attempt ends with that code instead of NO_RECOVERY_NEEDED.
                    result.RecoveredAttempts++;
                    result.Code = "RECOVERED";
                    // Logs the recovered attempt's directory name through the optional log
                    // callback.
                    if (log != null) log("已恢复安装事务：" + System.IO.Path.GetFileName(attemptDir));
                }
            }
            // In exact mode, the attempt must end with a provable outcome even if it was already
            // terminal and therefore skipped above. Unknown is thrown and caught by the bare catch
            // as EXACT_ATTEMPT_OUTCOME_UNKNOWN_BLOCKED. IO errors give a retry code, and the
            // outcome is reset to Unknown on every failure.
            if (exactAttemptRequested)
            {
                try
                {
                    result.ExactAttemptOutcome = VerifyExactAttemptOutcome(
                        root, onlyAttemptId, false, true);
                    if (result.ExactAttemptOutcome == GenerationExactAttemptOutcome.Unknown)
                        throw new System.IO.InvalidDataException("EXACT_ATTEMPT_OUTCOME_UNKNOWN");
                }
                catch (System.UnauthorizedAccessException)
                {
                    result.Success = false;
                    result.Code = "RECOVERY_RETRY_REQUIRED:" + onlyAttemptId + ":EXACT_ATTEMPT_OUTCOME_IO_TRANSIENT";
                    result.ExactAttemptOutcome = GenerationExactAttemptOutcome.Unknown;
                    return result;
                }
                catch (System.IO.IOException)
                {
                    result.Success = false;
                    result.Code = "RECOVERY_RETRY_REQUIRED:" + onlyAttemptId + ":EXACT_ATTEMPT_OUTCOME_IO_TRANSIENT";
                    result.ExactAttemptOutcome = GenerationExactAttemptOutcome.Unknown;
                    return result;
                }
                catch
                {
                    result.Success = false;
                    result.Code = "EXACT_ATTEMPT_OUTCOME_UNKNOWN_BLOCKED";
                    result.ExactAttemptOutcome = GenerationExactAttemptOutcome.Unknown;
                    return result;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Classifies a terminal attempt as committed or rolled back, after proving that live state
    /// still matches that outcome. A corrupt or open journal throws EXACT_ATTEMPT_NOT_TERMINAL.
    /// Terminal states other than COMMITTED and ROLLED_BACK return Unknown. readOnly selects
    /// retention-style inspections instead of the live authority and recovery-target checks.
    /// </summary>
    internal static GenerationExactAttemptOutcome VerifyExactAttemptOutcome(
        string root, string attemptId, bool readOnly = false, bool verifyEveryFile = true)
    {
        // The journal path is always root/install/transactions/<attemptId>, resolved through
        // GenerationPath.UnderRoot.
        var inspection = GenerationJournal.Inspect(GenerationPath.UnderRoot(root, "install/transactions/" + attemptId));
        if (inspection.Retryable)
            throw new System.IO.IOException("EXACT_ATTEMPT_OUTCOME_IO_TRANSIENT");
        if (inspection.Corrupt || !inspection.Terminal)
            throw new System.IO.InvalidDataException("EXACT_ATTEMPT_NOT_TERMINAL");
        var common = GenerationJournal.CommonFrom(inspection.LastReceipt);
        // The protocol inspection's result is discarded, so only exceptions it raises affect the
        // outcome. It is asked for the stricter check only when the common record carries a plan.
        if (string.Equals(inspection.LastState, "COMMITTED", System.StringComparison.Ordinal))
        {
            var plan = GenerationSystemIntegrationPlan.FromCommon(common, false);
            GenerationSystemIntegrationProtocol.Inspect(inspection, plan != null);
            var pointerPayload = GenerationJson.String(common, "newPointerPayload", true);
            var pointer = GenerationJson.ParseObject(pointerPayload);
            // The published pointer must name this attempt. A pointer published by attempt "b"
            // fails EXACT_COMMIT_PUBLISHED_ATTEMPT_MISMATCH when attempt "a" is being checked.
            if (!string.Equals(GenerationJson.String(pointer, "publishedAttemptId", true), attemptId,
                System.StringComparison.Ordinal))
                throw new System.IO.InvalidDataException("EXACT_COMMIT_PUBLISHED_ATTEMPT_MISMATCH");
            // Both decision sources must allow the pointer and report exactly this payload. They
            // must also report the pointer identity stored in the COMMITTED receipt objects, so a
            // byte-identical file recreated later does not pass.
            var decision = readOnly
                ? GenerationAuthority.InspectMaterialRetentionTarget(
                    root, pointerPayload, verifyEveryFile)
                : GenerationAuthority.Inspect(
                    root, null, true, false);
            if (decision.Retryable)
                throw new System.IO.IOException("EXACT_COMMIT_AUTHORITY_IO_TRANSIENT");
            if (!decision.Allowed
                || !string.Equals(decision.PointerPayload, pointerPayload, System.StringComparison.Ordinal)
                || !string.Equals(decision.PointerIdentity,
                    GenerationJson.String(
                        GenerationJson.Object(inspection.LastReceipt, "objects"), "activePointerIdentity", true),
                    System.StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("EXACT_COMMIT_LIVE_AUTHORITY_MISMATCH");
            // The thin-shell witness is optional. When present it must still be current. It is
            // disposed before the outcome is returned.
            using (var thinShellWitness = GenerationThinShellBootstrapAuthority.Open(
                root, inspection, false))
            {
                if (thinShellWitness != null)
                    thinShellWitness.RequireCurrent();
            }
            return GenerationExactAttemptOutcome.CommittedExact;
        }
        if (string.Equals(inspection.LastState, "ROLLED_BACK", System.StringComparison.Ordinal))
        {
            // When a kept-data installation exists, its parked-state validation supplies the
            // decision. Otherwise readOnly chooses between retention-target and recovery-target
            // inspection of the old pointer. Either way, the decision must equal the initial old
            // authority recorded in PREPARING.
            var oldPointerPayload = GenerationJson.String(common, "oldPointerPayload", false);
            var rollbackDecision = KeepDataInstallation.Exists(root)
                ? KeepDataInstallation.ValidateParked(root, null, false)
                : readOnly
                ? GenerationAuthority.InspectMaterialRetentionTarget(
                    root, oldPointerPayload, verifyEveryFile)
                : GenerationAuthority.InspectRecoveryTarget(root, oldPointerPayload, "");
            if (rollbackDecision.Retryable)
                throw new System.IO.IOException("EXACT_ROLLBACK_AUTHORITY_IO_TRANSIENT");
            if (!rollbackDecision.Allowed || !MatchesInitialOldAuthority(inspection, common, rollbackDecision))
                throw new System.IO.InvalidDataException("EXACT_ROLLBACK_LIVE_AUTHORITY_MISMATCH");
            // A rolled-back attempt that had recorded system-integration intent must carry
            // repairRequired true as a bool. RecoverFailedPublicationCore writes that flag when it
            // resumes such a rollback intent.
            if (GenerationSystemIntegrationProtocol.HasIntentHistory(inspection))
            {
                object repair;
                if (!GenerationJson.Object(
                        inspection.LastReceipt, "objects").TryGetValue("repairRequired", out repair)
                    || !(repair is bool) || !(bool)repair)
                    throw new System.IO.InvalidDataException(
                        "EXACT_ROLLBACK_REPAIR_EVIDENCE_MISSING");
            }
            return GenerationExactAttemptOutcome.RolledBackExact;
        }
        return GenerationExactAttemptOutcome.Unknown;
    }

    /// <summary>
    /// Returns false only for access or IO errors while writing the marker; callers turn that into
    /// CORRUPT_MARKER_IO_TRANSIENT. Any other exception propagates.
    /// </summary>
    private static bool TryMarkCorrupt(string attempt, string code)
    {
        try { GenerationJournal.MarkCorrupt(attempt, code); return true; }
        catch (System.UnauthorizedAccessException) { return false; }
        catch (System.IO.IOException) { return false; }
    }

    /// <summary>
    /// Recovers one open attempt and returns RECOVERED or a reason code. The route depends on the
    /// last state and on the live pointer hash: a pending rollback-slot creation is completed
    /// first, ROLLBACK_INTENT resumes rollback, the new pointer drives the attempt forward to
    /// COMMITTED, the old pointer records an abort, and any other pointer gives a topology code.
    /// </summary>
    private static string RecoverAttempt(
        string root, GenerationAttemptInspection inspection, GenerationRootLease rootLease,
        System.Action<string, GenerationSystemIntegrationPlan, string> systemIntegrationHandler,
        System.Action<string> log)
    {
        var common = GenerationJournal.CommonFrom(inspection.LastReceipt);
        // Called before any branch, so that a kept-data installation is attached for this attempt
        // whichever route is taken.
        KeepDataInstallation.AttachForPendingAttempt(root, inspection.Directory);
        // Finishes an interrupted rollback-slot creation. It reconciles the slot, appends
        // ROLLBACK_POINTER_READY with the next sequence number chained to the last receipt hash,
        // then re-inspects the journal and refreshes common so that the later branches see the new
        // last state.
        if (string.Equals(inspection.LastState, "ROLLBACK_POINTER_CREATE_INTENT", System.StringComparison.Ordinal))
        {
            var createdSlot = GenerationRollbackSlot.ReconcileCreateIntent(root, inspection);
            RecoveryFault("after-rollback-slot-reconcile-before-ready");
            GenerationJournal.Append(inspection.Directory, common, inspection.LastSeq + 1,
                inspection.LastReceiptSha256, "ROLLBACK_POINTER_READY",
                GenerationRollbackSlot.ReadyObjects(createdSlot, "published_new"));
            inspection = GenerationJournal.Inspect(inspection.Directory);
            if (inspection.Retryable) return "ROLLBACK_SLOT_JOURNAL_IO_TRANSIENT";
            if (inspection.Corrupt) return "TXN_ROLLBACK_SLOT_HISTORY_MISMATCH";
            common = GenerationJournal.CommonFrom(inspection.LastReceipt);
        }
        // Once ROLLBACK_POINTER_READY is recorded, the slot must still verify before any pointer
        // decision is made.
        if (FindReceipt(inspection, "ROLLBACK_POINTER_READY") != null)
            GenerationRollbackSlot.RequireReady(root, inspection);
        var pointerPath = System.IO.Path.Combine(root, "install", "active-generation.json");
        string liveIdentity;
        // A missing pointer hashes as "", so it matches an empty oldPointerSha256 for a first
        // install. An empty newPointerSha256 can never enter the forward branch.
        var live = ReadOptionalImmutableText(pointerPath, out liveIdentity);
        var livePointerSha = live.Length == 0 ? "" : GenerationHash.Text(live);
        var oldPointerSha = GenerationJson.String(common, "oldPointerSha256", false);
        var newPointerSha = GenerationJson.String(common, "newPointerSha256", false);
        var lastSeq = inspection.LastSeq;
        var previous = inspection.LastReceiptSha256;
        var attemptDir = inspection.Directory;
        var objects = new System.Collections.Generic.Dictionary<string, object>();
        // A recorded ROLLBACK_INTENT is always resumed, whatever the live pointer currently shows.
        if (string.Equals(inspection.LastState, "ROLLBACK_INTENT", System.StringComparison.Ordinal))
            return RecoverFailedPublication(root, inspection, rootLease, common, ref lastSeq, ref previous);
        // The live pointer is already the new one, so publication happened and the attempt is
        // driven forward. Every listed exception type raised inside this block falls back to
        // RecoverFailedPublication, with the sequence number and previous hash as far as they have
        // advanced.
        if (newPointerSha.Length > 0 && string.Equals(livePointerSha, newPointerSha, System.StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var newPointerPayload = GenerationJson.String(common, "newPointerPayload", true);
                var intent = RequirePublishIntent(root, inspection, common);
                GenerationLauncherPointerSwitchPlan launcherSwitch = null;
                // Unlike the commit-boundary check, recovery applies the launcher switch itself
                // and then confirms it, so a switch interrupted midway is completed before
                // generation verification.
                if (GenerationLauncherPointerSwitch.HasIntent(intent))
                {
                    launcherSwitch = GenerationLauncherPointerSwitch.FromIntent(
                        root, attemptDir, rootLease, intent);
                    GenerationLauncherPointerSwitch.Apply(
                        launcherSwitch,
                        delegate(string point) { RecoveryFault(point); });
                    GenerationLauncherPointerSwitch.RequireApplied(launcherSwitch);
                    RecoveryFault("after-recovery-launcher-switch-before-generation-verify");
                }
                var stagedIntent = StagedFromIntent(
                    root, inspection.Directory, intent,
                    "intendedPointer", "active-generation.intended-new.json");
                string livePublishedIdentity;
                // The live pointer must be the staged intended file itself, by payload and
                // identity, not merely equal content.
                var livePublished = ReadOptionalImmutableText(pointerPath, out livePublishedIdentity);
                if (!string.Equals(livePublished, stagedIntent.Payload, System.StringComparison.Ordinal)
                    || !string.Equals(livePublishedIdentity, stagedIntent.Identity, System.StringComparison.OrdinalIgnoreCase))
                    throw new System.IO.InvalidDataException("RECOVERY_LIVE_POINTER_IDENTITY_MISMATCH");
                var pointer = GenerationJson.ParseObject(newPointerPayload);
                var generationId = GenerationJson.String(pointer, "generationId", true);
                var versionDirectory = System.IO.Path.Combine(root, "versions", generationId);
                var expectedManifest = GenerationJson.String(
                    pointer, "generationManifestSha256", true);
                // The version tree is verified here with the non-leased GenerationTree calls. The
                // launcher variant is used when a switch exists, so that LauncherRelativePath,
                // LauncherSha256 and LauncherIdentity are available.
                var versionPublication = launcherSwitch == null
                    ? GenerationTree.Verify(
                        versionDirectory, generationId, expectedManifest, true)
                    : GenerationTree.VerifyWithLauncher(
                        versionDirectory, generationId, expectedManifest, true);
                GenerationAuthority.RequireSharedPointerProjection(
                    pointer, versionPublication);
                // Same launcher bindings as in the commit-boundary check, but without the
                // publish-intent fields. For example, generationId "g1" with launcher "bin/a.exe"
                // must appear as "versions/g1/bin/a.exe" in both the pointer and the switch
                // target.
                if (launcherSwitch != null)
                {
                    var launcherRelative = "versions/" + generationId + "/"
                        + versionPublication.LauncherRelativePath;
                    if (!string.Equals(GenerationJson.String(pointer, "launcherRelativePath", true),
                            launcherRelative, System.StringComparison.Ordinal)
                        || !string.Equals(GenerationJson.String(pointer, "launcherSha256", true),
                            versionPublication.LauncherSha256, System.StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(launcherSwitch.NewActive.TargetRelativePath,
                            launcherRelative, System.StringComparison.Ordinal)
                        || !string.Equals(launcherSwitch.NewActive.TargetSha256,
                            versionPublication.LauncherSha256, System.StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(launcherSwitch.NewActive.TargetIdentity,
                            versionPublication.LauncherIdentity, System.StringComparison.OrdinalIgnoreCase))
                        throw new System.IO.InvalidDataException(
                            "RECOVERY_GENERATION_LAUNCHER_MISMATCH");
                }
                GenerationPackageAuthority.VerifyFromAttempt(
                    versionDirectory, inspection,
                    GenerationJson.String(intent, "packageAuthoritySha256", true));
                // If the journal has not yet reached PUBLISHED or a later forward state, PUBLISHED
                // is appended now with the live pointer hash and identity plus launcher evidence.
                // Otherwise the existing PUBLISHED observation must equal the staged intended
                // pointer.
                if (!string.Equals(inspection.LastState, "PUBLISHED", System.StringComparison.Ordinal)
                    && !string.Equals(inspection.LastState, "INSTALL_RECEIPT_INTENT", System.StringComparison.Ordinal)
                    && !string.Equals(inspection.LastState, "INSTALL_RECEIPT_READY", System.StringComparison.Ordinal)
                    && !string.Equals(inspection.LastState, "SYSTEM_INTEGRATION_INTENT", System.StringComparison.Ordinal)
                    && !string.Equals(inspection.LastState, "SYSTEM_INTEGRATION_STEP_READY", System.StringComparison.Ordinal))
                {
                    objects = new System.Collections.Generic.Dictionary<string, object>();
                    objects["recoveredPointerSha256"] = livePointerSha;
                    objects["activePointerSha256"] = livePointerSha;
                    objects["activePointerIdentity"] = livePublishedIdentity;
                    if (launcherSwitch != null)
                        GenerationLauncherPointerSwitch.AddAppliedEvidence(
                            objects, launcherSwitch, "published");
                    previous = GenerationJournal.Append(
                        attemptDir, common, ++lastSeq, previous, "PUBLISHED", objects);
                }
                else
                {
                    var publishedObjects = GenerationJson.Object(
                        FindReceipt(inspection, "PUBLISHED"), "objects");
                    if (!string.Equals(
                            GenerationJson.String(publishedObjects, "activePointerIdentity", true),
                            stagedIntent.Identity, System.StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(
                            GenerationJson.String(publishedObjects, "activePointerSha256", true),
                            stagedIntent.Sha256, System.StringComparison.OrdinalIgnoreCase))
                        throw new System.IO.InvalidDataException(
                            "PUBLISHED_POINTER_OBSERVATION_MISMATCH");
                    if (launcherSwitch != null)
                        GenerationLauncherPointerSwitch.RequireAppliedEvidence(
                            publishedObjects, launcherSwitch, "published");
                }
                GenerationStagedText intentReceipt;
                // If no INSTALL_RECEIPT_INTENT exists, the new receipt is staged and the intent is
                // appended. The intent binds the old receipt values from PUBLISH_INTENT and stores
                // the staged path relative to root, for example
                // "install/transactions/a1/private-staging/install-receipt.intended-new.json". On
                // resume, the recorded intent is reloaded and checked instead.
                if (FindReceipt(inspection, "INSTALL_RECEIPT_INTENT") == null)
                {
                    intentReceipt = GenerationInstallReceipt.Stage(attemptDir, common, pointer);
                    objects = new System.Collections.Generic.Dictionary<string, object>();
                    objects["activePointerSha256"] = livePointerSha;
                    objects["activePointerIdentity"] = livePublishedIdentity;
                    objects["expectedOldInstallReceiptIdentity"] = GenerationJson.String(intent, "oldInstallReceiptIdentity", false);
                    objects["expectedOldInstallReceiptPayload"] = GenerationJson.String(intent, "oldInstallReceiptPayload", false);
                    objects["expectedOldInstallReceiptSha256"] = GenerationJson.String(intent, "oldInstallReceiptSha256", false);
                    objects["generationId"] = generationId;
                    objects["intendedInstallReceiptIdentity"] = intentReceipt.Identity;
                    objects["intendedInstallReceiptPayload"] = intentReceipt.Payload;
                    objects["intendedInstallReceiptSha256"] = intentReceipt.Sha256;
                    objects["intendedInstallReceiptStagedRelativePath"] = RelativeToRoot(root, intentReceipt.Path);
                    previous = GenerationJournal.Append(attemptDir, common, ++lastSeq, previous, "INSTALL_RECEIPT_INTENT", objects);
                }
                else
                {
                    var installIntent = RequireInstallReceiptIntent(root, inspection, intent, stagedIntent, pointer);
                    intentReceipt = StagedFromIntent(
                        root, inspection.Directory, installIntent,
                        "intendedInstallReceipt", "install-receipt.intended-new.json");
                }
                // If READY is already recorded, the live receipt must be the intended one and
                // match the READY observation. Otherwise the staged receipt is published against
                // the expected old payload and identity, its live identity is captured again and
                // compared, and READY is appended.
                var installReady = FindReceipt(inspection, "INSTALL_RECEIPT_READY");
                string receiptSha;
                if (installReady != null)
                {
                    string readyReceiptObserved;
                    var liveReceiptPayload = GenerationInstallReceipt.ReadVerifiedPayload(
                        root, pointer, out readyReceiptObserved);
                    receiptSha = GenerationHash.Text(liveReceiptPayload);
                    if (!string.Equals(liveReceiptPayload, intentReceipt.Payload, System.StringComparison.Ordinal)
                        || !string.Equals(readyReceiptObserved, intentReceipt.Identity, System.StringComparison.OrdinalIgnoreCase))
                        throw new System.IO.InvalidDataException("INSTALL_RECEIPT_READY_LIVE_IDENTITY_MISMATCH");
                    var readyObjects = GenerationJson.Object(installReady, "objects");
                    if (!string.Equals(
                            GenerationJson.String(readyObjects, "installReceiptIdentity", true),
                            intentReceipt.Identity, System.StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(
                            GenerationJson.String(readyObjects, "installReceiptSha256", true),
                            intentReceipt.Sha256, System.StringComparison.OrdinalIgnoreCase))
                        throw new System.IO.InvalidDataException(
                            "INSTALL_RECEIPT_READY_OBSERVATION_MISMATCH");
                }
                else
                {
                    receiptSha = GenerationInstallReceipt.PublishStaged(
                        root, attemptDir, common, pointer, intentReceipt,
                        GenerationJson.String(intent, "oldInstallReceiptPayload", false),
                        GenerationJson.String(intent, "oldInstallReceiptIdentity", false));
                    var verifiedReceiptIdentity = GenerationFileIdentity.CaptureImmutableFile(
                        System.IO.Path.Combine(root, "install", "receipt.json"));
                    if (!string.Equals(verifiedReceiptIdentity, intentReceipt.Identity, System.StringComparison.OrdinalIgnoreCase))
                        throw new System.IO.InvalidDataException("RECOVERED_INSTALL_RECEIPT_IDENTITY_MISMATCH");
                    objects = new System.Collections.Generic.Dictionary<string, object>();
                    objects["installReceiptIdentity"] = verifiedReceiptIdentity;
                    objects["installReceiptSha256"] = receiptSha;
                    previous = GenerationJournal.Append(
                        attemptDir, common, ++lastSeq, previous, "INSTALL_RECEIPT_READY", objects);
                }
                // The journal is reread so that the integration logic sees the receipts just
                // appended. A transient read stops here with a retryable code, and a corrupt one
                // returns TXN_ACTIVE_GENERATION_INVALID.
                inspection = GenerationJournal.Inspect(attemptDir);
                if (inspection.Retryable) return "SYSTEM_INTEGRATION_JOURNAL_IO_TRANSIENT";
                if (inspection.Corrupt) return "TXN_ACTIVE_GENERATION_INVALID";
                common = GenerationJournal.CommonFrom(inspection.LastReceipt);
                var systemPlan = GenerationSystemIntegrationPlan.FromCommon(common, false);
                if (systemPlan != null)
                {
                    // Without a handler, an attempt that already recorded integration intent
                    // cannot move forward or back and is blocked. One that has not is reported as
                    // transient, so a later run with a handler can retry it.
                    if (systemIntegrationHandler == null)
                        return GenerationSystemIntegrationProtocol.HasIntentHistory(inspection)
                            ? "SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED"
                            : "SYSTEM_INTEGRATION_HANDLER_IO_TRANSIENT";
                    // A user context that cannot be bound from the owner process nonce leaves the
                    // attempt pending rather than corrupt. The caller returns
                    // SYSTEM_INTEGRATION_USER_CONTEXT_PENDING without writing a marker.
                    try
                    {
                        systemPlan.BindUserContextFromOwnerProcessNonce(
                            GenerationJson.String(common, "ownerProcessNonce", true));
                    }
                    catch (System.IO.InvalidDataException contextException)
                    {
                        if (log != null)
                            log("SYSTEM_INTEGRATION_USER_CONTEXT_PENDING:" + inspection.AttemptId
                                + ":" + contextException.Message);
                        return "SYSTEM_INTEGRATION_USER_CONTEXT_PENDING";
                    }
                    var currentContextFailure = systemPlan.ValidateCurrentUserContext();
                    if (currentContextFailure != null)
                    {
                        if (log != null)
                            log("SYSTEM_INTEGRATION_USER_CONTEXT_PENDING:" + inspection.AttemptId
                                + ":" + currentContextFailure);
                        return "SYSTEM_INTEGRATION_USER_CONTEXT_PENDING";
                    }
                    // The sequence number and chain hash are reset from the fresh inspection, so
                    // later appends follow the journal as reread.
                    lastSeq = inspection.LastSeq;
                    previous = inspection.LastReceiptSha256;
                    // SYSTEM_INTEGRATION_INTENT is appended only when the journal still ends at
                    // INSTALL_RECEIPT_READY. A resumed attempt already has it, so it is not
                    // written twice.
                    if (string.Equals(inspection.LastState, "INSTALL_RECEIPT_READY",
                            System.StringComparison.Ordinal))
                    {
                        objects = new System.Collections.Generic.Dictionary<string, object>();
                        objects["actualUserSid"] = GenerationSystemIntegrationUserContext.CurrentUserSid();
                        objects["planSha256"] = systemPlan.Sha256;
                        objects["registryScope"] = systemPlan.RegistryScope;
                        objects["registryView"] = systemPlan.RegistryView;
                        objects["targetUserSid"] = systemPlan.TargetUserSid;
                        previous = GenerationJournal.Append(
                            attemptDir, common, ++lastSeq, previous,
                            "SYSTEM_INTEGRATION_INTENT", objects);
                        inspection = GenerationJournal.Inspect(attemptDir);
                    }
                    // Integration resumes at the first step not yet recorded. The log names that
                    // step, or "commit" when all steps are done.
                    var progress = GenerationSystemIntegrationProtocol.Inspect(inspection, false);
                    var steps = GenerationSystemIntegrationPlan.Steps;
                    var nextStep = progress.CompletedSteps < steps.Length
                        ? steps[progress.CompletedSteps] : "commit";
                    if (log != null)
                        log("SYSTEM_INTEGRATION_RECOVERY_OBSERVED:" + inspection.AttemptId
                            + ":" + nextStep);
                    // Each remaining step rereads the journal, and a journal that is unreadable,
                    // corrupt or terminal blocks forward-only instead of rolling back. The user
                    // context is validated before and after the handler runs. A handler exception
                    // goes to RecoverFailedPublication, which returns
                    // SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED because integration intent is now in
                    // the journal.
                    for (int systemStep = progress.CompletedSteps; systemStep < steps.Length; systemStep++)
                    {
                        var operation = steps[systemStep];
                        inspection = GenerationJournal.Inspect(attemptDir);
                        if (inspection.Retryable)
                            return "SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED";
                        if (inspection.Corrupt || inspection.Terminal)
                            return "SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED";
                        using (var thinShellWitness = GenerationThinShellBootstrapAuthority.Open(
                            root, inspection, false))
                        {
                            var contextFailure = systemPlan.ValidateCurrentUserContext();
                            if (contextFailure != null)
                            {
                                if (log != null)
                                    log("SYSTEM_INTEGRATION_USER_CONTEXT_PENDING:" + inspection.AttemptId + ":" + contextFailure);
                                return "SYSTEM_INTEGRATION_USER_CONTEXT_PENDING";
                            }
                            string operationDisposition;
                            // Steps the plan does not include are still recorded, with disposition
                            // "skipped", so the completed-step count keeps advancing through Steps
                            // in order.
                            if (systemPlan.IsPlanned(operation))
                            {
                                try { systemIntegrationHandler(root, systemPlan, operation); }
                                catch { return RecoverFailedPublication(root, inspection, rootLease, common, ref lastSeq, ref previous); }
                                operationDisposition = "applied";
                            }
                            else operationDisposition = "skipped";
                            contextFailure = systemPlan.ValidateCurrentUserContext();
                            if (contextFailure != null)
                            {
                                if (log != null)
                                    log("SYSTEM_INTEGRATION_USER_CONTEXT_PENDING:" + inspection.AttemptId
                                        + ":" + contextFailure);
                                return "SYSTEM_INTEGRATION_USER_CONTEXT_PENDING";
                            }
                            if (thinShellWitness != null)
                                thinShellWitness.RequireCurrent();
                            // Each STEP_READY receipt records the step, its disposition, the
                            // install root, the registry scope and view, and the actual and target
                            // user SIDs.
                            objects = new System.Collections.Generic.Dictionary<string, object>();
                            objects["actualUserSid"] = GenerationSystemIntegrationUserContext.CurrentUserSid();
                            objects["disposition"] = operationDisposition;
                            objects["installRoot"] = root;
                            objects["registryScope"] = systemPlan.RegistryScope;
                            objects["registryView"] = systemPlan.RegistryView;
                            objects["step"] = operation;
                            objects["targetUserSid"] = systemPlan.TargetUserSid;
                            previous = GenerationJournal.Append(
                                attemptDir, common, ++lastSeq, previous,
                                "SYSTEM_INTEGRATION_STEP_READY", objects);
                            if (log != null)
                                log((string.Equals(
                                        operationDisposition, "applied", System.StringComparison.Ordinal)
                                        ? "SYSTEM_INTEGRATION_STEP_APPLIED:"
                                        : "SYSTEM_INTEGRATION_STEP_SKIPPED:") + operation);
                        }
                    }
                    // After the loop, the journal must still be open and readable, and the
                    // protocol is inspected in its complete form before the final registry
                    // reconcile.
                    inspection = GenerationJournal.Inspect(attemptDir);
                    if (inspection.Retryable)
                        return "SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED";
                    if (inspection.Corrupt || inspection.Terminal)
                        return "SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED";
                    GenerationSystemIntegrationProtocol.Inspect(inspection, true);
                    var currentContextBeforeFinal = systemPlan.ValidateCurrentUserContext();
                    if (currentContextBeforeFinal != null)
                    {
                        if (log != null)
                            log("SYSTEM_INTEGRATION_USER_CONTEXT_PENDING:" + inspection.AttemptId
                                + ":" + currentContextBeforeFinal);
                        return "SYSTEM_INTEGRATION_USER_CONTEXT_PENDING";
                    }
                    // For an enabled plan, the handler runs register-uninstall and then
                    // register-apk again for the current user. An InvalidOperationException whose
                    // message starts with a user-context or registry prefix leaves the attempt
                    // pending. Any other exception is rethrown to the outer catch and so reaches
                    // RecoverFailedPublication.
                    if (systemPlan.Enabled)
                    {
                        try
                        {
                            systemIntegrationHandler(root, systemPlan, "register-uninstall");
                            systemIntegrationHandler(root, systemPlan, "register-apk");
                        }
                        catch (System.InvalidOperationException registryReconcileException)
                        {
                            if (registryReconcileException.Message.StartsWith(
                                    "SYSTEM_INTEGRATION_USER_CONTEXT",
                                    System.StringComparison.Ordinal)
                                || registryReconcileException.Message.StartsWith(
                                    "SYSTEM_INTEGRATION_REGISTRY_",
                                    System.StringComparison.Ordinal))
                            {
                                if (log != null)
                                    log("SYSTEM_INTEGRATION_USER_CONTEXT_PENDING:"
                                        + inspection.AttemptId + ":"
                                        + registryReconcileException.Message);
                                return "SYSTEM_INTEGRATION_USER_CONTEXT_PENDING";
                            }
                            throw;
                        }
                        var currentContextAfterReconcile = systemPlan.ValidateCurrentUserContext();
                        if (currentContextAfterReconcile != null)
                            return "SYSTEM_INTEGRATION_USER_CONTEXT_PENDING";
                        if (log != null)
                            log("SYSTEM_INTEGRATION_CURRENT_USER_RECONCILED:" + inspection.AttemptId);
                    }
                }
                // The commit is proven under the thin-shell witness. The full commit-boundary
                // proof runs again with the lease, then the user context and witness are
                // rechecked. COMMITTED is appended only after those checks, with objects built
                // from the proof. Without a plan, the journal ends at INSTALL_RECEIPT_READY, which
                // the proof accepts.
                using (var thinShellWitness = GenerationThinShellBootstrapAuthority.Open(
                    root, inspection, false))
                {
                    var committedProof = VerifyCommitBoundaryAuthorityAndRollbackSet(
                        root, attemptDir, rootLease);
                    if (systemPlan != null)
                    {
                        var currentContextFailure = systemPlan.ValidateCurrentUserContext();
                        if (currentContextFailure != null)
                        {
                            if (log != null)
                                log("SYSTEM_INTEGRATION_USER_CONTEXT_PENDING:" + inspection.AttemptId
                                    + ":" + currentContextFailure);
                            return "SYSTEM_INTEGRATION_USER_CONTEXT_PENDING";
                        }
                    }
                    if (thinShellWitness != null)
                        thinShellWitness.RequireCurrent();
                    var committedObjects = GenerationSystemIntegrationProtocol.CommitObjects(committedProof);
                    GenerationJournal.Append(
                        attemptDir, common, ++lastSeq, previous, "COMMITTED", committedObjects);
                }
                if (systemPlan != null && log != null)
                    log("SYSTEM_INTEGRATION_COMMITTED:" + inspection.AttemptId);
                return "RECOVERED";
            }
            catch (System.IO.FileNotFoundException) { return RecoverFailedPublication(root, inspection, rootLease, common, ref lastSeq, ref previous); }
            catch (System.IO.DirectoryNotFoundException) { return RecoverFailedPublication(root, inspection, rootLease, common, ref lastSeq, ref previous); }
            catch (System.IO.InvalidDataException) { return RecoverFailedPublication(root, inspection, rootLease, common, ref lastSeq, ref previous); }
            catch (System.InvalidOperationException) { return RecoverFailedPublication(root, inspection, rootLease, common, ref lastSeq, ref previous); }
            catch (System.UnauthorizedAccessException) { return RecoverFailedPublication(root, inspection, rootLease, common, ref lastSeq, ref previous); }
            catch (System.IO.IOException) { return RecoverFailedPublication(root, inspection, rootLease, common, ref lastSeq, ref previous); }
        }

        // The live pointer is still the old one, or both are empty for a first install. If
        // PUBLISHED was recorded, the rollback path finds no failed-pointer evidence and ends as
        // TXN_ROLLBACK_FAILED_BLOCKED. It ends as SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED instead
        // when the journal holds integration intent.
        if (string.Equals(livePointerSha, oldPointerSha, System.StringComparison.OrdinalIgnoreCase))
        {
            if (FindReceipt(inspection, "PUBLISHED") != null)
                return RecoverFailedPublication(root, inspection, rootLease, common, ref lastSeq, ref previous);
            var intentRecord = FindReceipt(inspection, "PUBLISH_INTENT");
            GenerationLauncherPointerSwitchPlan launcherSwitch = null;
            // A launcher switch is undone only when PUBLISH_INTENT exists. Before that point the
            // intent fields needed to rebuild the switch plan are not in the journal.
            if (intentRecord != null)
            {
                var intent = RequirePublishIntent(root, inspection, common);
                if (GenerationLauncherPointerSwitch.HasIntent(intent))
                {
                    launcherSwitch = GenerationLauncherPointerSwitch.FromIntent(
                        root, attemptDir, rootLease, intent);
                    GenerationLauncherPointerSwitch.Restore(
                        launcherSwitch,
                        delegate(string point) { RecoveryFault(point); });
                    GenerationLauncherPointerSwitch.RequireRestored(launcherSwitch);
                    RecoveryFault("after-recovery-launcher-restore-before-old-authority");
                }
            }
            var oldPointerPayload = GenerationJson.String(common, "oldPointerPayload", false);
            GenerationAuthorityDecision rollbackDecision;
            // Any exception from the recovery-target inspection becomes a null decision, which
            // blocks the rollback. Only an explicit Retryable decision gives the transient code.
            try { rollbackDecision = GenerationAuthority.InspectRecoveryTarget(root, oldPointerPayload, System.IO.Path.GetFileName(attemptDir)); }
            catch { rollbackDecision = null; }
            if (rollbackDecision != null && rollbackDecision.Retryable)
                return "ROLLBACK_AUTHORITY_IO_TRANSIENT";
            if (rollbackDecision == null || !rollbackDecision.Allowed
                || !MatchesInitialOldAuthority(inspection, common, rollbackDecision))
                return "TXN_ROLLBACK_FAILED_BLOCKED";
            // ABORT_INTENT is written unless it is already the last state, so a resumed abort does
            // not record it twice.
            if (!string.Equals(inspection.LastState, "ABORT_INTENT", System.StringComparison.Ordinal))
            {
                objects = new System.Collections.Generic.Dictionary<string, object>();
                objects["recovery"] = "pre_publish_old_generation_preserved";
                previous = GenerationJournal.Append(attemptDir, common, ++lastSeq, previous, "ABORT_INTENT", objects);
            }
            objects = new System.Collections.Generic.Dictionary<string, object>();
            objects["activePointerSha256"] = livePointerSha;
            if (launcherSwitch != null)
            {
                objects["launcherPointersRestored"] = "exact_old_or_absent";
                GenerationLauncherPointerSwitch.AddRestoredEvidence(
                    objects, launcherSwitch, "restored");
            }
            // The rollback decision is parked before ROLLED_BACK is appended, so a terminal
            // receipt is written only after parking succeeded.
            KeepDataInstallation.ParkBoundRollback(root, rollbackDecision);
            GenerationJournal.Append(attemptDir, common, ++lastSeq, previous, "ROLLED_BACK", objects);
            return "RECOVERED";
        }
        // The live pointer is neither the old nor the new one. With integration history the
        // attempt is blocked forward-only; otherwise the caller marks it corrupt with
        // RECOVERY_POINTER_TOPOLOGY_UNKNOWN.
        if (GenerationSystemIntegrationProtocol.HasIntentHistory(inspection))
            return "SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED";
        return "RECOVERY_POINTER_TOPOLOGY_UNKNOWN";
    }

    /// <summary>
    /// Guards entry to rollback. The journal is reread, and a rollback is refused once
    /// system-integration intent exists unless the journal already ends in ROLLBACK_INTENT. Data
    /// and state exceptions become TXN_ROLLBACK_FAILED_BLOCKED, and access or IO errors become
    /// ROLLBACK_AUTHORITY_IO_TRANSIENT.
    /// </summary>
    private static string RecoverFailedPublication(
        string root, GenerationAttemptInspection inspection,
        GenerationRootLease rootLease, System.Collections.Generic.Dictionary<string, object> common,
        ref int seq, ref string previous)
    {
        try
        {
            var fresh = GenerationJournal.Inspect(inspection.Directory);
            // Whether the passed-in inspection already requires forward-only protection decides
            // which code a failed reread gets. A retryable or corrupt reread of a protected
            // attempt still reports forward-only blocked.
            bool forwardOnlyProtectionRequired =
                !string.Equals(inspection.LastState, "ROLLBACK_INTENT", System.StringComparison.Ordinal)
                && GenerationSystemIntegrationProtocol.HasIntentHistory(inspection)
                && !AllowLegacySystemIntegrationRollbackForTest();
            if (fresh.Retryable)
                return forwardOnlyProtectionRequired
                    ? "SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED"
                    : "SYSTEM_INTEGRATION_JOURNAL_IO_TRANSIENT";
            if (fresh.Corrupt)
                return forwardOnlyProtectionRequired
                    ? "SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED"
                    : "TXN_ACTIVE_GENERATION_INVALID";
            // seq and previous are reset from the fresh journal, so appends in the core chain to
            // the true last receipt and not to counters carried over from the failed forward path.
            inspection = fresh;
            seq = inspection.LastSeq;
            previous = inspection.LastReceiptSha256;
            if (!string.Equals(inspection.LastState, "ROLLBACK_INTENT",
                    System.StringComparison.Ordinal)
                && GenerationSystemIntegrationProtocol.HasIntentHistory(inspection)
                && !AllowLegacySystemIntegrationRollbackForTest())
                return "SYSTEM_INTEGRATION_FORWARD_ONLY_BLOCKED";
            return RecoverFailedPublicationCore(
                root, inspection, rootLease, common, ref seq, ref previous);
        }
        catch (System.IO.FileNotFoundException) { return "TXN_ROLLBACK_FAILED_BLOCKED"; }
        catch (System.IO.DirectoryNotFoundException) { return "TXN_ROLLBACK_FAILED_BLOCKED"; }
        catch (System.IO.InvalidDataException) { return "TXN_ROLLBACK_FAILED_BLOCKED"; }
        catch (System.InvalidOperationException) { return "TXN_ROLLBACK_FAILED_BLOCKED"; }
        catch (System.UnauthorizedAccessException) { return "ROLLBACK_AUTHORITY_IO_TRANSIENT"; }
        catch (System.IO.IOException) { return "ROLLBACK_AUTHORITY_IO_TRANSIENT"; }
    }

    /// <summary>
    /// Returns false, so the forward-only guard in RecoverFailedPublication is never lifted.
    /// </summary>
    private static bool AllowLegacySystemIntegrationRollbackForTest()
    {
        return false;
    }

    /// <summary>
    /// Restores the exact old pointer and install receipt after a failed publication, through a
    /// ROLLBACK_INTENT written first. Failed new files are moved into the attempt's private-staging
    /// quarantine, and the old ones come back from the attempt's .before backups. It then proves
    /// the restored pair, restores launcher pointers, checks the old authority and appends
    /// ROLLED_BACK. It can be resumed at any step.
    /// </summary>
    private static string RecoverFailedPublicationCore(
        string root, GenerationAttemptInspection inspection,
        GenerationRootLease rootLease, System.Collections.Generic.Dictionary<string, object> common,
        ref int seq, ref string previous)
    {
        var attemptDir = inspection.Directory;
        var oldPointerPayload = GenerationJson.String(common, "oldPointerPayload", false);
        var newPointerPayload = GenerationJson.String(common, "newPointerPayload", true);
        var oldPointerSha = GenerationJson.String(common, "oldPointerSha256", false);
        var newPointerSha = GenerationJson.String(common, "newPointerSha256", true);
        // The common record's hashes must match its payloads, and an empty old payload must have
        // an empty old hash.
        if (!string.Equals(oldPointerSha, oldPointerPayload.Length == 0 ? "" : GenerationHash.Text(oldPointerPayload), System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(newPointerSha, GenerationHash.Text(newPointerPayload), System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("ROLLBACK_POINTER_COMMON_INVALID");
        var publishIntentRecord = RequirePublishIntent(root, inspection, common);
        GenerationLauncherPointerSwitchPlan launcherSwitch = null;
        if (GenerationLauncherPointerSwitch.HasIntent(publishIntentRecord))
            launcherSwitch = GenerationLauncherPointerSwitch.FromIntent(
                root, attemptDir, rootLease, publishIntentRecord);
        var intendedPointer = StagedFromIntent(root, attemptDir, publishIntentRecord,
            "intendedPointer", "active-generation.intended-new.json");
        var oldReceiptPayload = GenerationJson.String(publishIntentRecord, "oldInstallReceiptPayload", false);
        var oldReceiptSha = GenerationJson.String(publishIntentRecord, "oldInstallReceiptSha256", false);
        var oldInstallReceiptIdentity = GenerationJson.String(publishIntentRecord, "oldInstallReceiptIdentity", false);
        var oldPointerIdentity = GenerationJson.String(publishIntentRecord, "oldPointerIdentity", false);
        // The old pointer and old receipt must be both present or both absent, with hashes
        // matching payloads and identities present whenever a prior pointer exists. For example,
        // an old pointer with an empty old receipt throws ROLLBACK_OLD_RECEIPT_SNAPSHOT_INVALID.
        if ((oldPointerPayload.Length == 0) != (oldReceiptPayload.Length == 0)
            || !string.Equals(oldReceiptSha, oldReceiptPayload.Length == 0 ? "" : GenerationHash.Text(oldReceiptPayload), System.StringComparison.OrdinalIgnoreCase)
            || (oldPointerPayload.Length > 0
                && (string.IsNullOrEmpty(oldPointerIdentity) || string.IsNullOrEmpty(oldInstallReceiptIdentity))))
            throw new System.IO.InvalidDataException("ROLLBACK_OLD_RECEIPT_SNAPSHOT_INVALID");
        var newPointer = GenerationJson.ParseObject(newPointerPayload);
        System.Collections.Generic.Dictionary<string, object> installReceiptIntent = null;
        GenerationStagedText intendedInstallReceipt = null;
        // If no INSTALL_RECEIPT_INTENT was recorded, intendedInstallReceipt stays null. The code
        // below then requires that the live receipt was never changed.
        if (FindReceipt(inspection, "INSTALL_RECEIPT_INTENT") != null)
        {
            installReceiptIntent = RequireInstallReceiptIntent(
                root, inspection, publishIntentRecord, intendedPointer, newPointer);
            intendedInstallReceipt = StagedFromIntent(
                root, attemptDir, installReceiptIntent,
                "intendedInstallReceipt", "install-receipt.intended-new.json");
        }
        // A backup may already be gone because an earlier restore consumed it. When it is still
        // present, it must be the exact old pointer by payload, hash and identity.
        var backupPointerPath = System.IO.Path.Combine(
            attemptDir, "active-generation.before.json");
        GenerationStagedText backupPointer;
        var backupPointerAlreadyGone = !GenerationDurableFile.TryReadImmutableText(
            backupPointerPath, out backupPointer);
        if (!backupPointerAlreadyGone)
        {
            if (!string.Equals(backupPointer.Payload, oldPointerPayload, System.StringComparison.Ordinal)
                || !string.Equals(backupPointer.Sha256, oldPointerSha, System.StringComparison.OrdinalIgnoreCase)
                || !string.Equals(backupPointer.Identity, oldPointerIdentity, System.StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("ROLLBACK_OLD_POINTER_BACKUP_INVALID");
        }
        // Same rule for the receipt backup: it may be absent, but when present it must be the
        // exact old receipt.
        var backupReceiptPath = System.IO.Path.Combine(
            attemptDir, "install-receipt.before.json");
        GenerationStagedText backupReceipt;
        var backupReceiptAlreadyGone = !GenerationDurableFile.TryReadImmutableText(
            backupReceiptPath, out backupReceipt);
        if (!backupReceiptAlreadyGone)
        {
            if (!string.Equals(backupReceipt.Payload, oldReceiptPayload, System.StringComparison.Ordinal)
                || !string.Equals(backupReceipt.Sha256, oldReceiptSha, System.StringComparison.OrdinalIgnoreCase)
                || !string.Equals(backupReceipt.Identity, oldInstallReceiptIdentity, System.StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("ROLLBACK_OLD_RECEIPT_BACKUP_INVALID");
        }
        // The old pointer and receipt must form an allowed recovery target before any live file is
        // touched. A retryable answer returns a transient code without writing anything.
        var oldDecision = GenerationAuthority.InspectDetachedRecoveryTarget(
            root, oldPointerPayload, oldReceiptPayload, System.IO.Path.GetFileName(attemptDir), false);
        if (oldDecision.Retryable) return "ROLLBACK_AUTHORITY_IO_TRANSIENT";
        if (!oldDecision.Allowed || !string.Equals(oldDecision.PointerPayload ?? "", oldPointerPayload, System.StringComparison.Ordinal)
            || !string.Equals(oldDecision.InstallReceiptPayload ?? "", oldReceiptPayload, System.StringComparison.Ordinal))
            throw new System.IO.InvalidDataException("ROLLBACK_OLD_AUTHORITY_INVALID");

        var pointerPath = System.IO.Path.Combine(root, "install", "active-generation.json");
        var receiptPath = System.IO.Path.Combine(root, "install", "receipt.json");
        var pointerQuarantine = System.IO.Path.Combine(attemptDir, "private-staging", "active-generation.failed-new.json");
        var receiptQuarantine = System.IO.Path.Combine(attemptDir, "private-staging", "install-receipt.failed-new.json");
        string livePointerIdentity;
        var livePointer = ReadOptionalImmutableText(pointerPath, out livePointerIdentity);
        string liveReceiptIdentity;
        var liveReceipt = ReadOptionalImmutableText(receiptPath, out liveReceiptIdentity);
        bool rollbackIntentResume = string.Equals(inspection.LastState, "ROLLBACK_INTENT", System.StringComparison.Ordinal);
        // The live pointer must be exactly the new or the old one, and its identity must match the
        // side it equals. With no prior pointer, a missing live file counts as old, because both
        // payload and identity are "".
        var pointerAtNew = string.Equals(livePointer, intendedPointer.Payload, System.StringComparison.Ordinal);
        var pointerAtOld = string.Equals(livePointer, oldPointerPayload, System.StringComparison.Ordinal);
        if (!(pointerAtNew || pointerAtOld)
            || (pointerAtNew && !string.Equals(livePointerIdentity, intendedPointer.Identity, System.StringComparison.OrdinalIgnoreCase))
            || (pointerAtOld && !string.Equals(livePointerIdentity, oldPointerIdentity, System.StringComparison.OrdinalIgnoreCase)))
            throw new System.IO.InvalidDataException("ROLLBACK_LIVE_POINTER_OBJECT_MISMATCH");
        // Three live receipt states are accepted. The first two are the intended receipt and the
        // old receipt. The third is a missing live receipt although an old one existed and an
        // intent was recorded, with the backup still on disk to restore from.
        var receiptAtIntended = intendedInstallReceipt != null && string.Equals(
            liveReceipt, intendedInstallReceipt.Payload, System.StringComparison.Ordinal);
        var receiptAtOld = string.Equals(liveReceipt, oldReceiptPayload, System.StringComparison.Ordinal);
        var receiptAbsentBeforeFirstPublish = liveReceipt.Length == 0
            && oldReceiptPayload.Length > 0 && intendedInstallReceipt != null && !backupReceiptAlreadyGone;
        if (!(receiptAtIntended || receiptAtOld || receiptAbsentBeforeFirstPublish)
            || (receiptAtIntended && !string.Equals(liveReceiptIdentity, intendedInstallReceipt.Identity, System.StringComparison.OrdinalIgnoreCase))
            || (receiptAtOld && !string.Equals(liveReceiptIdentity, oldInstallReceiptIdentity, System.StringComparison.OrdinalIgnoreCase)))
            throw new System.IO.InvalidDataException("ROLLBACK_LIVE_RECEIPT_OBJECT_MISMATCH");
        // Without an install-receipt intent, the live receipt must still be the old one.
        if (intendedInstallReceipt == null && !receiptAtOld)
            throw new System.IO.InvalidDataException("ROLLBACK_RECEIPT_CHANGED_WITHOUT_INTENT");
        // If PUBLISHED was recorded but the pointer is already old, and no rollback intent
        // captured that, there is nothing that shows where the failed pointer went, so the
        // rollback is refused.
        if (!rollbackIntentResume
            && pointerAtOld && FindReceipt(inspection, "PUBLISHED") != null)
            throw new System.IO.InvalidDataException("ROLLBACK_FAILED_POINTER_EVIDENCE_MISSING");
        // Restoring a prior pointer or receipt needs its backup. A new live value with its backup
        // already gone cannot be reversed.
        if (oldPointerPayload.Length > 0 && pointerAtNew && backupPointerAlreadyGone)
            throw new System.IO.InvalidDataException("ROLLBACK_OLD_POINTER_BACKUP_REQUIRED");
        if (oldReceiptPayload.Length > 0
            && (receiptAtIntended || receiptAbsentBeforeFirstPublish) && backupReceiptAlreadyGone)
            throw new System.IO.InvalidDataException("ROLLBACK_OLD_RECEIPT_BACKUP_REQUIRED");

        // When no receipt intent exists, the failed receipt is recorded as empty values.
        var failedReceiptPayload = intendedInstallReceipt == null ? "" : intendedInstallReceipt.Payload;
        var failedReceiptSha = intendedInstallReceipt == null ? "" : intendedInstallReceipt.Sha256;
        var failedReceiptIdentity = intendedInstallReceipt == null ? "" : intendedInstallReceipt.Identity;
        // On a fresh rollback, present or absent is taken from the live files now. On resume, the
        // values recorded in the intent are used and must be exactly "present" or "absent".
        var failedPointerObserved = pointerAtNew ? "present" : "absent";
        var failedReceiptObserved = receiptAtIntended ? "present" : "absent";
        if (rollbackIntentResume)
        {
            var intentObjects = GenerationJson.Object(inspection.LastReceipt, "objects");
            failedPointerObserved = GenerationJson.String(intentObjects, "failedPointerObserved", true);
            failedReceiptObserved = GenerationJson.String(intentObjects, "failedInstallReceiptObserved", true);
            if ((failedPointerObserved != "present" && failedPointerObserved != "absent")
                || (failedReceiptObserved != "present" && failedReceiptObserved != "absent"))
                throw new System.IO.InvalidDataException("ROLLBACK_INTENT_OBSERVATION_INVALID");
            // On resume, the intent's four bindings must match the values recomputed from the
            // journal, so a resume cannot restore anything other than what the intent recorded.
            RequireRollbackBinding(intentObjects, "failedPointer", intendedPointer.Payload, intendedPointer.Sha256, intendedPointer.Identity);
            RequireRollbackBinding(intentObjects, "rollbackPointer", oldPointerPayload, oldPointerSha, oldPointerIdentity);
            RequireRollbackBinding(intentObjects, "oldInstallReceipt", oldReceiptPayload, oldReceiptSha, oldInstallReceiptIdentity);
            RequireRollbackBinding(intentObjects, "failedInstallReceipt", failedReceiptPayload, failedReceiptSha, failedReceiptIdentity);
        }
        else
        {
            // The fresh ROLLBACK_INTENT stores every payload, hash and identity involved. A later
            // resume reads these back instead of depending on the live state.
            var rollbackObjects = new System.Collections.Generic.Dictionary<string, object>();
            rollbackObjects["failedInstallReceiptIdentity"] = failedReceiptIdentity ?? "";
            rollbackObjects["failedInstallReceiptPayload"] = failedReceiptPayload;
            rollbackObjects["failedInstallReceiptSha256"] = failedReceiptSha;
            rollbackObjects["failedInstallReceiptObserved"] = failedReceiptObserved;
            rollbackObjects["failedPointerIdentity"] = intendedPointer.Identity;
            rollbackObjects["failedPointerObserved"] = failedPointerObserved;
            rollbackObjects["failedPointerPayload"] = intendedPointer.Payload;
            rollbackObjects["failedPointerSha256"] = intendedPointer.Sha256;
            rollbackObjects["oldInstallReceiptIdentity"] = oldInstallReceiptIdentity;
            rollbackObjects["oldInstallReceiptPayload"] = oldReceiptPayload;
            rollbackObjects["oldInstallReceiptSha256"] = oldReceiptSha;
            rollbackObjects["rollbackPointerIdentity"] = oldPointerIdentity;
            rollbackObjects["rollbackPointerPayload"] = oldPointerPayload;
            rollbackObjects["rollbackPointerSha256"] = oldPointerSha;
            previous = GenerationJournal.Append(attemptDir, common, ++seq, previous, "ROLLBACK_INTENT", rollbackObjects);
            RecoveryFault("after-rollback-intent");
        }
        // On resume, a pointer already back at old with the failed pointer observed present means
        // it was quarantined. The quarantine file must therefore hold the intended pointer
        // exactly. The same applies to the receipt.
        if (rollbackIntentResume && pointerAtOld && failedPointerObserved == "present")
            GenerationDurableFile.ReadStagedText(pointerQuarantine,
                intendedPointer.Payload, intendedPointer.Sha256, intendedPointer.Identity);
        if (rollbackIntentResume && receiptAtOld && failedReceiptObserved == "present")
            GenerationDurableFile.ReadStagedText(receiptQuarantine,
                intendedInstallReceipt.Payload, intendedInstallReceipt.Sha256, intendedInstallReceipt.Identity);
        // A pointer still at new on resume is only consistent if the intent saw it present.
        if (rollbackIntentResume && pointerAtNew && failedPointerObserved != "present")
            throw new System.IO.InvalidDataException("ROLLBACK_POINTER_OBSERVATION_MISMATCH");
        if (rollbackIntentResume && receiptAtIntended && failedReceiptObserved != "present")
            throw new System.IO.InvalidDataException("ROLLBACK_RECEIPT_OBSERVATION_MISMATCH");
        // Move the failed pointer only after its identity/hash is durable in the intent.
        livePointer = ReadOptionalImmutableText(pointerPath, out livePointerIdentity);
        // If the pointer is not yet old, it must still be the intended file, and the quarantine
        // slot must be empty. With no prior pointer, the live file is moved into quarantine.
        // Otherwise the backup replaces it by compare-and-swap on the intended payload and
        // identity, and the failed file goes to quarantine.
        if (!string.Equals(livePointer, oldPointerPayload, System.StringComparison.Ordinal))
        {
            if (!string.Equals(livePointer, intendedPointer.Payload, System.StringComparison.Ordinal)
                || !string.Equals(livePointerIdentity, intendedPointer.Identity, System.StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("ROLLBACK_POINTER_THIRD_VALUE");
            GenerationStagedText quarantine;
            if (GenerationDurableFile.TryReadImmutableText(pointerQuarantine, out quarantine))
                throw new System.IO.InvalidDataException("ROLLBACK_POINTER_QUARANTINE_OCCUPIED");
            if (oldPointerPayload.Length == 0)
                GenerationDurableFile.QuarantineTextCas(pointerPath, intendedPointer.Payload, intendedPointer.Identity, pointerQuarantine);
            else
            {
                var oldPointer = new GenerationStagedText();
                oldPointer.Path = backupPointerPath;
                oldPointer.Payload = oldPointerPayload;
                oldPointer.Sha256 = oldPointerSha;
                oldPointer.Identity = oldPointerIdentity;
                GenerationDurableFile.ReplaceStagedTextCas(
                    pointerPath, oldPointer, intendedPointer.Payload, intendedPointer.Identity, pointerQuarantine);
            }
        }
        RecoveryFault("after-rollback-pointer-restore");
        // The receipt is restored after the pointer. A missing receipt with an old one expected is
        // refilled from the backup, with "" as the expected current payload and identity.
        // Otherwise the live receipt must be the intended one, and it is either quarantined or
        // replaced by the backup in the same way as the pointer.
        liveReceipt = ReadOptionalImmutableText(receiptPath, out liveReceiptIdentity);
        if (!string.Equals(liveReceipt, oldReceiptPayload, System.StringComparison.Ordinal))
        {
            if (liveReceipt.Length == 0 && oldReceiptPayload.Length > 0)
            {
                var oldReceipt = new GenerationStagedText();
                oldReceipt.Path = backupReceiptPath;
                oldReceipt.Payload = oldReceiptPayload;
                oldReceipt.Sha256 = oldReceiptSha;
                oldReceipt.Identity = oldInstallReceiptIdentity;
                GenerationDurableFile.ReplaceStagedTextCas(receiptPath, oldReceipt, "", "", receiptQuarantine);
            }
            else
            {
                if (intendedInstallReceipt == null
                    || !string.Equals(liveReceipt, intendedInstallReceipt.Payload, System.StringComparison.Ordinal)
                    || !string.Equals(liveReceiptIdentity, intendedInstallReceipt.Identity, System.StringComparison.OrdinalIgnoreCase))
                    throw new System.IO.InvalidDataException("ROLLBACK_LIVE_FAILED_RECEIPT_IDENTITY_MISMATCH");
                GenerationStagedText quarantine;
                if (GenerationDurableFile.TryReadImmutableText(receiptQuarantine, out quarantine))
                    throw new System.IO.InvalidDataException("ROLLBACK_RECEIPT_QUARANTINE_OCCUPIED");
                if (oldReceiptPayload.Length == 0)
                    GenerationDurableFile.QuarantineTextCas(receiptPath, intendedInstallReceipt.Payload, intendedInstallReceipt.Identity, receiptQuarantine);
                else
                {
                    var oldReceipt = new GenerationStagedText();
                    oldReceipt.Path = backupReceiptPath;
                    oldReceipt.Payload = oldReceiptPayload;
                    oldReceipt.Sha256 = oldReceiptSha;
                    oldReceipt.Identity = oldInstallReceiptIdentity;
                    GenerationDurableFile.ReplaceStagedTextCas(
                        receiptPath, oldReceipt, intendedInstallReceipt.Payload, intendedInstallReceipt.Identity, receiptQuarantine);
                }
            }
        }
        RecoveryFault("after-rollback-receipt-restore");
        // Both live files are read back after the moves and must equal the old pair by payload and
        // identity before the launcher is touched.
        string finalPointerIdentity;
        var finalPointer = ReadOptionalImmutableText(pointerPath, out finalPointerIdentity);
        string finalReceiptIdentity;
        var finalReceipt = ReadOptionalImmutableText(receiptPath, out finalReceiptIdentity);
        if (!string.Equals(finalPointer, oldPointerPayload, System.StringComparison.Ordinal)
            || !string.Equals(finalPointerIdentity, oldPointerIdentity, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(finalReceipt, oldReceiptPayload, System.StringComparison.Ordinal)
            || !string.Equals(finalReceiptIdentity, oldInstallReceiptIdentity, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("ROLLBACK_AUTHORITY_PAIR_READBACK_MISMATCH");
        // Launcher pointers are restored only after the pointer and receipt are back at old, then
        // confirmed restored.
        if (launcherSwitch != null)
        {
            GenerationLauncherPointerSwitch.Restore(
                launcherSwitch,
                delegate(string point) { RecoveryFault(point); });
            GenerationLauncherPointerSwitch.RequireRestored(launcherSwitch);
            RecoveryFault("after-rollback-launcher-restore-before-old-authority");
        }
        // The recovered live state must be an allowed recovery target whose pointer and receipt
        // payloads and identities are exactly the old ones. Null decision fields compare as "".
        var decision = GenerationAuthority.InspectRecoveryTarget(
            root, oldPointerPayload, System.IO.Path.GetFileName(attemptDir));
        if (decision.Retryable)
            return "ROLLBACK_AUTHORITY_IO_TRANSIENT";
        if (!decision.Allowed
            || !string.Equals(decision.PointerPayload ?? "", oldPointerPayload, System.StringComparison.Ordinal)
            || !string.Equals(decision.PointerIdentity ?? "", oldPointerIdentity, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(decision.InstallReceiptPayload ?? "", oldReceiptPayload, System.StringComparison.Ordinal)
            || !string.Equals(decision.InstallReceiptIdentity ?? "", oldInstallReceiptIdentity, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("ROLLBACK_LIVE_OLD_AUTHORITY_INVALID");
        RecoveryFault("after-rollback-authority-verify-before-terminal-proof");
        // Before ROLLED_BACK is written, the quarantined failed files must match what was
        // observed, both backups must be gone, and the live pair must still be the old one.
        VerifyRollbackTerminalEvidence(
            root, backupPointerPath, backupReceiptPath,
            pointerQuarantine, failedPointerObserved, intendedPointer,
            receiptQuarantine, failedReceiptObserved, intendedInstallReceipt,
            oldPointerPayload, oldPointerIdentity, oldReceiptPayload, oldInstallReceiptIdentity);
        // The terminal objects record the old hashes and the recovery marker string that
        // VerifyClosedPublicationRollback later requires.
        var rolledBackObjects = new System.Collections.Generic.Dictionary<string, object>();
        rolledBackObjects["activePointerSha256"] = oldPointerSha;
        rolledBackObjects["installReceiptSha256"] = oldReceiptSha;
        rolledBackObjects["recovery"] = "failed_new_generation_restored_exact_old_authority";
        // repairRequired is set only when a recorded rollback intent is resumed after
        // system-integration intent. VerifyExactAttemptOutcome requires this flag for such
        // attempts.
        if (rollbackIntentResume && GenerationSystemIntegrationProtocol.HasIntentHistory(inspection))
        {
            rolledBackObjects["repairRequired"] = true;
            rolledBackObjects["repairReason"] = "legacy_system_integration_split_authority";
        }
        if (launcherSwitch != null)
        {
            rolledBackObjects["launcherPointersRestored"] = "exact_old_or_absent";
            GenerationLauncherPointerSwitch.AddRestoredEvidence(
                rolledBackObjects, launcherSwitch, "restored");
        }
        // As in the abort path, the decision is parked before the terminal receipt is appended.
        KeepDataInstallation.ParkBoundRollback(root, decision);
        GenerationJournal.Append(attemptDir, common, ++seq, previous, "ROLLED_BACK", rolledBackObjects);
        return "RECOVERED";
    }

    /// <summary>
    /// Re-verifies a closed ROLLED_BACK publication rollback. It expects at least two receipts and
    /// reads the receipt before the terminal one as the rollback intent bindings. The terminal
    /// receipt is used as the common record. Intent paths are resolved against
    /// install/transactions/&lt;AttemptId&gt;, while quarantine and backup evidence is read from
    /// journal.Directory.
    /// </summary>
    internal static void VerifyClosedPublicationRollback(
        string root, GenerationAttemptInspection journal, GenerationAuthorityDecision current)
    {
        var terminal = journal.LastReceipt;
        var objects = GenerationJson.Object(terminal, "objects");
        var preparing = GenerationJson.Object(journal.Receipts[journal.Receipts.Count - 2], "objects");
        var attemptDirectory = GenerationPath.UnderRoot(
            root, "install/transactions/" + journal.AttemptId);
        var publish = RequirePublishIntent(root, journal, terminal, true, attemptDirectory);
        var oldPointer = GenerationJson.String(terminal, "oldPointerPayload", false);
        var oldReceiptPayload = GenerationJson.String(publish, "oldInstallReceiptPayload", false);
        var oldReceiptSha = GenerationJson.String(publish, "oldInstallReceiptSha256", false);
        // The terminal objects must carry the exact rollback recovery marker and the old receipt
        // hash.
        if (GenerationJson.String(objects, "recovery", true) != "failed_new_generation_restored_exact_old_authority"
            || !objects.ContainsKey("installReceiptSha256")
            || GenerationJson.String(objects, "installReceiptSha256", false) != oldReceiptSha)
            throw new System.IO.InvalidDataException("RETENTION_ROLLBACK_RECEIPT_PROOF_INVALID");
        RequireRollbackBinding(preparing, "rollbackPointer", oldPointer,
            GenerationJson.String(terminal, "oldPointerSha256", false),
            GenerationJson.String(publish, "oldPointerIdentity", false));
        RequireRollbackBinding(preparing, "oldInstallReceipt", oldReceiptPayload, oldReceiptSha,
            GenerationJson.String(publish, "oldInstallReceiptIdentity", false));

        var intended = StagedFromIntent(
            root, attemptDirectory, publish, "intendedPointer",
            "active-generation.intended-new.json");
        var pointer = GenerationJson.ParseObject(intended.Payload);
        if (!string.Equals(GenerationJson.Canonical(pointer), intended.Payload, System.StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(pointer, "publishedAttemptId", true), journal.AttemptId,
                System.StringComparison.Ordinal))
            throw new System.IO.InvalidDataException("RETENTION_ROLLBACK_PUBLICATION_MISMATCH");
        // The CANDIDATE_READY version path must be "versions/<generationId>" for the intended
        // pointer. Its directory identity must equal the publish intent's expected identity,
        // compared ordinally here.
        var candidate = GenerationJson.Object(FindReceipt(journal, "CANDIDATE_READY"), "objects");
        var versionRelative = "versions/" + GenerationJson.String(pointer, "generationId", true);
        if (!string.Equals(GenerationJson.String(candidate, "versionPath", true), versionRelative,
                System.StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(candidate, "versionDirectoryIdentity", true),
                GenerationJson.String(publish, "expectedVersionIdentity", true),
                System.StringComparison.Ordinal))
            throw new System.IO.InvalidDataException("RETENTION_ROLLBACK_CANDIDATE_MISMATCH");
        RequireRollbackBinding(preparing, "failedPointer", intended.Payload, intended.Sha256, intended.Identity);
        GenerationStagedText intendedReceipt = null;
        if (FindReceipt(journal, "INSTALL_RECEIPT_INTENT") != null)
        {
            var receiptIntent = RequireInstallReceiptIntent(
                root, journal, publish, intended, pointer, attemptDirectory);
            intendedReceipt = StagedFromIntent(
                root, attemptDirectory, receiptIntent, "intendedInstallReceipt",
                "install-receipt.intended-new.json");
        }
        RequireRollbackBinding(preparing, "failedInstallReceipt",
            intendedReceipt == null ? "" : intendedReceipt.Payload,
            intendedReceipt == null ? "" : intendedReceipt.Sha256,
            intendedReceipt == null ? "" : intendedReceipt.Identity);
        // The quarantined failed pointer and receipt must match what the rollback intent observed,
        // and both .before backups must no longer exist.
        var attemptStaging = System.IO.Path.Combine(journal.Directory, "private-staging");
        string failedPointerObserved = GenerationJson.String(preparing, "failedPointerObserved", true);
        VerifyFailedNewEvidence(
            System.IO.Path.Combine(attemptStaging, "active-generation.failed-new.json"),
            failedPointerObserved, intended,
            "ROLLBACK_FAILED_POINTER_EVIDENCE_MISMATCH");
        VerifyFailedNewEvidence(
            System.IO.Path.Combine(attemptStaging, "install-receipt.failed-new.json"),
            GenerationJson.String(preparing, "failedInstallReceiptObserved", true), intendedReceipt,
            "ROLLBACK_FAILED_RECEIPT_EVIDENCE_MISMATCH");
        RequireEvidencePathAbsent(System.IO.Path.Combine(journal.Directory,
            "active-generation.before.json"), "ROLLBACK_POINTER_BACKUP_REAPPEARED");
        RequireEvidencePathAbsent(System.IO.Path.Combine(journal.Directory,
            "install-receipt.before.json"), "ROLLBACK_RECEIPT_BACKUP_REAPPEARED");

        // The old authority is compared only while the current pointer payload is still the old
        // one. After a later publication has replaced it, this check is skipped.
        bool oldAuthorityCurrent = current != null && current.PointerPayload == oldPointer;
        if (oldAuthorityCurrent && !MatchesInitialOldAuthority(journal, terminal, current))
            throw new System.IO.InvalidDataException("RETENTION_ROLLBACK_LIVE_AUTHORITY_CHANGED");
        // The launcher intent must agree with the pointer and the generation launcher path before
        // the closed rollback routes are verified. A restored-launcher marker without a launcher
        // intent is a mode mismatch.
        if (GenerationLauncherPointerSwitch.HasIntent(publish))
        {
            if (GenerationJson.String(publish, "launcherNewActiveTargetRelativePath", true)
                    != GenerationJson.String(pointer, "launcherRelativePath", true)
                || GenerationJson.String(pointer, "launcherRelativePath", true)
                    != versionRelative + "/" + GenerationJson.String(publish, "generationLauncherRelativePath", true)
                || GenerationJson.String(publish, "launcherNewActiveTargetSha256", true)
                    != GenerationJson.String(pointer, "launcherSha256", true)
                || GenerationJson.String(publish, "launcherNewActiveTargetIdentity", true)
                    != GenerationJson.String(publish, "generationLauncherIdentity", true))
                throw new System.IO.InvalidDataException(
                    "RETENTION_ROLLBACK_LAUNCHER_INTENT_INVALID");
            GenerationLauncherPointerSwitch.VerifyClosedRollbackRoutes(
                root, attemptStaging,
                System.IO.Path.Combine(attemptDirectory, "private-staging"),
                publish, objects,
                string.Equals(failedPointerObserved, "present",
                    System.StringComparison.Ordinal),
                oldAuthorityCurrent);
        }
        else if (objects.ContainsKey("launcherPointersRestored"))
            throw new System.IO.InvalidDataException("RETENTION_ROLLBACK_LAUNCHER_MODE_MISMATCH");
    }

    /// <summary>
    /// Reads prefix+"Payload", prefix+"Sha256" and prefix+"Identity", for example
    /// failedPointerPayload. Each must be a string, the payload must be equal ordinally, and the
    /// hash and identity ignore case. A missing key or a non-string value throws
    /// ROLLBACK_INTENT_SNAPSHOT_INVALID.
    /// </summary>
    private static void RequireRollbackBinding(
        System.Collections.Generic.Dictionary<string, object> record, string prefix,
        string payload, string sha, string identity)
    {
        object actualPayload;
        object actualSha;
        object actualIdentity;
        if (!record.TryGetValue(prefix + "Payload", out actualPayload)
            || !record.TryGetValue(prefix + "Sha256", out actualSha)
            || !record.TryGetValue(prefix + "Identity", out actualIdentity)
            || !(actualPayload is string) || !(actualSha is string) || !(actualIdentity is string)
            || (string)actualPayload != payload
            || !string.Equals((string)actualSha, sha, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals((string)actualIdentity, identity, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("ROLLBACK_INTENT_SNAPSHOT_INVALID");
    }

    /// <summary>
    /// Final rollback proof. The failed-new evidence must match, both backups must be absent, and
    /// the live pointer and receipt must be the old payloads with the old identities, an empty old
    /// value matching a missing file.
    /// </summary>
    private static void VerifyRollbackTerminalEvidence(
        string root, string pointerBackup, string receiptBackup,
        string failedPointerPath, string failedPointerObserved, GenerationStagedText intendedPointer,
        string failedReceiptPath, string failedReceiptObserved, GenerationStagedText intendedReceipt,
        string oldPointer, string oldPointerIdentity,
        string oldReceipt, string oldReceiptIdentity)
    {
        VerifyFailedNewEvidence(failedPointerPath, failedPointerObserved, intendedPointer,
            "ROLLBACK_FAILED_POINTER_EVIDENCE_MISMATCH");
        VerifyFailedNewEvidence(failedReceiptPath, failedReceiptObserved, intendedReceipt,
            "ROLLBACK_FAILED_RECEIPT_EVIDENCE_MISMATCH");
        RequireEvidencePathAbsent(pointerBackup, "ROLLBACK_POINTER_BACKUP_REAPPEARED");
        RequireEvidencePathAbsent(receiptBackup, "ROLLBACK_RECEIPT_BACKUP_REAPPEARED");
        string pointerIdentity;
        string receiptIdentity;
        var livePointer = ReadOptionalImmutableText(
            System.IO.Path.Combine(root, "install", "active-generation.json"), out pointerIdentity);
        var liveReceipt = ReadOptionalImmutableText(
            System.IO.Path.Combine(root, "install", "receipt.json"), out receiptIdentity);
        if (!string.Equals(livePointer, oldPointer, System.StringComparison.Ordinal)
            || !string.Equals(pointerIdentity, oldPointerIdentity, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(liveReceipt, oldReceipt, System.StringComparison.Ordinal)
            || !string.Equals(receiptIdentity, oldReceiptIdentity, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("ROLLBACK_TERMINAL_AUTHORITY_MISMATCH");
    }

    /// <summary>
    /// "present" requires the file to hold the intended text exactly, and throws if there is no
    /// intended value. "absent" requires no readable file. Any other observed value throws the
    /// given code.
    /// </summary>
    private static void VerifyFailedNewEvidence(
        string path, string observed, GenerationStagedText intended, string code)
    {
        if (string.Equals(observed, "present", System.StringComparison.Ordinal))
        {
            if (intended == null)
                throw new System.IO.InvalidDataException(code);
            GenerationDurableFile.ReadStagedText(
                path, intended.Payload, intended.Sha256, intended.Identity);
            return;
        }
        if (!string.Equals(observed, "absent", System.StringComparison.Ordinal))
            throw new System.IO.InvalidDataException(code);
        GenerationStagedText ignored;
        if (GenerationDurableFile.TryReadImmutableText(path, out ignored))
            throw new System.IO.InvalidDataException(code);
    }

    /// <summary>
    /// Fails with the given code if any readable file exists at path.
    /// </summary>
    private static void RequireEvidencePathAbsent(string path, string code)
    {
        GenerationStagedText ignored;
        if (GenerationDurableFile.TryReadImmutableText(path, out ignored))
            throw new System.IO.InvalidDataException(code);
    }

    /// <summary>
    /// Returns the first receipt in journal order whose state matches ordinally, or null if there
    /// is none.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> FindReceipt(GenerationAttemptInspection inspection, string state)
    {
        foreach (var receipt in inspection.Receipts)
            if (string.Equals(GenerationJson.String(receipt, "state", true), state, System.StringComparison.Ordinal)) return receipt;
        return null;
    }

    /// <summary>
    /// Returns false instead of throwing when PREPARING or the decision is missing. Decision fields
    /// are coalesced to "". For a first install, an empty old pointer, old receipt and launcher
    /// values therefore match a decision whose fields are null.
    /// </summary>
    internal static bool MatchesInitialOldAuthority(
        GenerationAttemptInspection inspection, System.Collections.Generic.Dictionary<string, object> common,
        GenerationAuthorityDecision decision)
    {
        var preparing = FindReceipt(inspection, "PREPARING");
        if (preparing == null || decision == null) return false;
        var preparingObjects = GenerationJson.Object(preparing, "objects");
        var oldPointer = GenerationJson.String(common, "oldPointerPayload", false);
        var oldPointerSha = GenerationJson.String(common, "oldPointerSha256", false);
        var oldReceipt = GenerationJson.String(preparingObjects, "initialOldInstallReceiptPayload", false);
        var oldReceiptSha = GenerationJson.String(preparingObjects, "initialOldInstallReceiptSha256", false);
        return string.Equals(oldPointerSha, oldPointer.Length == 0 ? "" : GenerationHash.Text(oldPointer), System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(decision.PointerPayload ?? "", oldPointer, System.StringComparison.Ordinal)
            && string.Equals(decision.PointerIdentity ?? "", GenerationJson.String(preparingObjects, "initialOldPointerIdentity", false), System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(decision.LauncherRelativePath ?? "",
                GenerationJson.String(preparingObjects, "initialOldLauncherRelativePath", false),
                System.StringComparison.Ordinal)
            && string.Equals(decision.LauncherSha256 ?? "",
                GenerationJson.String(preparingObjects, "initialOldLauncherSha256", false),
                System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(decision.LauncherIdentity ?? "",
                GenerationJson.String(preparingObjects, "initialOldLauncherIdentity", false),
                System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(oldReceiptSha, oldReceipt.Length == 0 ? "" : GenerationHash.Text(oldReceipt), System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(decision.InstallReceiptPayload ?? "", oldReceipt, System.StringComparison.Ordinal)
            && string.Equals(decision.InstallReceiptSha256 ?? "", oldReceiptSha, System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(decision.InstallReceiptIdentity ?? "", GenerationJson.String(preparingObjects, "initialOldInstallReceiptIdentity", false), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads PUBLISH_INTENT and proves that it is bound to the common record's new pointer and to
    /// the initial old authority in PREPARING. historical and originalDirectory let closed-attempt
    /// checks resolve staged paths against the attempt's original location.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> RequirePublishIntent(
        string root, GenerationAttemptInspection inspection,
        System.Collections.Generic.Dictionary<string, object> common,
        bool historical = false, string originalDirectory = null)
    {
        var record = FindReceipt(inspection, "PUBLISH_INTENT");
        if (record == null) throw new System.IO.InvalidDataException("PUBLISH_INTENT_MISSING");
        var objects = GenerationJson.Object(record, "objects");
        var intendedPointer = StagedFromIntent(root, originalDirectory ?? inspection.Directory, objects,
            "intendedPointer", "active-generation.intended-new.json");
        var newPointer = GenerationJson.String(common, "newPointerPayload", true);
        var newPointerSha = GenerationJson.String(common, "newPointerSha256", true);
        if (!string.Equals(intendedPointer.Payload, newPointer, System.StringComparison.Ordinal)
            || !string.Equals(intendedPointer.Sha256, newPointerSha, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("PUBLISH_INTENT_POINTER_COMMON_MISMATCH");
        var oldPointerPayload = GenerationJson.String(common, "oldPointerPayload", false);
        var oldPointerIdentity = GenerationJson.String(objects, "oldPointerIdentity", false);
        var oldReceiptPayload = GenerationJson.String(objects, "oldInstallReceiptPayload", false);
        var oldReceiptSha = GenerationJson.String(objects, "oldInstallReceiptSha256", false);
        var oldReceiptIdentity = GenerationJson.String(objects, "oldInstallReceiptIdentity", false);
        // The old pointer, its identity, the old receipt and its identity must be all empty or all
        // set. For example, an old pointer with an empty oldPointerIdentity throws
        // PUBLISH_INTENT_OLD_AUTHORITY_INVALID.
        if ((oldPointerPayload.Length == 0) != (oldPointerIdentity.Length == 0)
            || (oldPointerPayload.Length == 0) != (oldReceiptPayload.Length == 0)
            || (oldReceiptPayload.Length == 0) != (oldReceiptIdentity.Length == 0)
            || !string.Equals(oldReceiptSha, oldReceiptPayload.Length == 0 ? "" : GenerationHash.Text(oldReceiptPayload), System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("PUBLISH_INTENT_OLD_AUTHORITY_INVALID");
        var preparingRecord = FindReceipt(inspection, "PREPARING");
        if (preparingRecord == null)
            throw new System.IO.InvalidDataException("PREPARING_RECEIPT_MISSING");
        var preparing = GenerationJson.Object(preparingRecord, "objects");
        // The launcher binding is checked before the initial authority comparison. Either failure
        // throws a distinct code.
        RequireOldLauncherIntentBinding(root, objects, preparing, historical);
        if (!string.Equals(GenerationJson.String(preparing, "initialOldPointerIdentity", false), oldPointerIdentity, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(preparing, "initialOldInstallReceiptPayload", false), oldReceiptPayload, System.StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(preparing, "initialOldInstallReceiptSha256", false), oldReceiptSha, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(preparing, "initialOldInstallReceiptIdentity", false), oldReceiptIdentity, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("PUBLISH_INTENT_INITIAL_AUTHORITY_MISMATCH");
        return objects;
    }

    /// <summary>
    /// Enforces consistent launcher modes. The three initial launcher values in PREPARING must be
    /// all set or all empty. Without a switch, neither initial values nor present flags may exist.
    /// With a switch but no initial launcher, both old records must be absent, with all six fields
    /// empty. With an initial launcher, the old active record must exist and match both the intent
    /// and PREPARING.
    /// </summary>
    private static void RequireOldLauncherIntentBinding(
        string root, System.Collections.Generic.Dictionary<string, object> publishObjects,
        System.Collections.Generic.Dictionary<string, object> preparingObjects, bool historical)
    {
        var path = GenerationJson.String(preparingObjects, "initialOldLauncherRelativePath", false);
        var sha = GenerationJson.String(preparingObjects, "initialOldLauncherSha256", false);
        var identity = GenerationJson.String(preparingObjects, "initialOldLauncherIdentity", false);
        bool anyInitialValue = path.Length > 0 || sha.Length > 0 || identity.Length > 0;
        bool completeInitialValue = path.Length > 0 && sha.Length > 0 && identity.Length > 0;
        if (anyInitialValue != completeInitialValue)
            throw new System.IO.InvalidDataException("PUBLISH_INTENT_INITIAL_LAUNCHER_FIELDS_INCOMPLETE");
        bool launcherSwitchExpected =
            GenerationLauncherPointerSwitch.HasIntent(publishObjects);
        bool publishObservedPresentFlags =
            publishObjects.ContainsKey("launcherOldActivePresent")
            || publishObjects.ContainsKey("launcherOldFallbackPresent");
        if (!launcherSwitchExpected)
        {
            if (anyInitialValue || publishObservedPresentFlags)
                throw new System.IO.InvalidDataException(
                    "PUBLISH_INTENT_LAUNCHER_MODE_MISMATCH");
            return;
        }
        // Both present flags must be real booleans once a switch is intended. A missing key or a
        // non-bool value throws JSON_BOOLEAN_REQUIRED.
        bool activePresent = RequiredBoolean(publishObjects, "launcherOldActivePresent");
        bool fallbackPresent = RequiredBoolean(publishObjects, "launcherOldFallbackPresent");
        if (!anyInitialValue)
        {
            if (activePresent || fallbackPresent)
                throw new System.IO.InvalidDataException(
                    "PUBLISH_INTENT_POINTERLESS_OLD_LAUNCHER_PRESENT");
            RequireAbsentLauncherIntentRecord(publishObjects, "launcherOldActive");
            RequireAbsentLauncherIntentRecord(publishObjects, "launcherOldFallback");
            return;
        }
        if (!activePresent)
            throw new System.IO.InvalidDataException("PUBLISH_INTENT_OLD_LAUNCHER_ACTIVE_MISSING");
        // The old active record is rebuilt from the intent and compared field by field with the
        // intent's stored values. Its target must also equal the launcher recorded in PREPARING.
        var active = GenerationLauncherPointerSwitch.RecordFromIntent(
            root, publishObjects, "launcherOldActive", null, false, historical);
        string activeSha = GenerationJson.String(publishObjects, "launcherOldActiveSha256", true);
        string activeIdentity = GenerationJson.String(publishObjects, "launcherOldActiveIdentity", true);
        string activeTargetRel = GenerationJson.String(
            publishObjects, "launcherOldActiveTargetRelativePath", true);
        string activeTargetSha = GenerationJson.String(
            publishObjects, "launcherOldActiveTargetSha256", true);
        string activeTargetIdentity = GenerationJson.String(
            publishObjects, "launcherOldActiveTargetIdentity", true);
        if (activeIdentity.Length == 0
            || !string.Equals(active.Sha256, activeSha, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(active.TargetRelativePath, activeTargetRel, System.StringComparison.Ordinal)
            || !string.Equals(active.TargetSha256, activeTargetSha, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(active.TargetIdentity, activeTargetIdentity, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(activeTargetRel, path, System.StringComparison.Ordinal)
            || !string.Equals(activeTargetSha, sha, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(activeTargetIdentity, identity, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("PUBLISH_INTENT_OLD_LAUNCHER_AUTHORITY_MISMATCH");
    }

    /// <summary>
    /// Each of the six prefixed keys must exist and be an empty string. For example, a missing
    /// launcherOldActiveTargetSha256 throws with the prefix appended.
    /// </summary>
    private static void RequireAbsentLauncherIntentRecord(
        System.Collections.Generic.Dictionary<string, object> objects, string prefix)
    {
        foreach (string suffix in new string[] {
            "Payload", "Sha256", "Identity", "TargetRelativePath",
            "TargetSha256", "TargetIdentity" })
        {
            object value;
            if (!objects.TryGetValue(prefix + suffix, out value)
                || !(value is string) || ((string)value).Length != 0)
                throw new System.IO.InvalidDataException(
                    "PUBLISH_INTENT_ABSENT_LAUNCHER_RECORD_INVALID:" + prefix);
        }
    }

    private static bool RequiredBoolean(
        System.Collections.Generic.Dictionary<string, object> objects, string key)
    {
        object value;
        if (!objects.TryGetValue(key, out value) || !(value is bool))
            throw new System.IO.InvalidDataException("JSON_BOOLEAN_REQUIRED:" + key);
        return (bool)value;
    }

    /// <summary>
    /// Loads INSTALL_RECEIPT_INTENT and checks the staged receipt against the pointer. It requires
    /// the intent's pointer identity and hash to equal the intended pointer, and its expected old
    /// receipt values to equal those in PUBLISH_INTENT.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> RequireInstallReceiptIntent(
        string root, GenerationAttemptInspection inspection,
        System.Collections.Generic.Dictionary<string, object> publishObjects,
        GenerationStagedText intendedPointer,
        System.Collections.Generic.Dictionary<string, object> pointer,
        string originalDirectory = null)
    {
        var record = FindReceipt(inspection, "INSTALL_RECEIPT_INTENT");
        if (record == null) throw new System.IO.InvalidDataException("INSTALL_RECEIPT_INTENT_MISSING");
        var objects = GenerationJson.Object(record, "objects");
        var intendedReceipt = StagedFromIntent(
            root, originalDirectory ?? inspection.Directory, objects, "intendedInstallReceipt",
            "install-receipt.intended-new.json");
        GenerationInstallReceipt.VerifyPayload(pointer, intendedReceipt.Payload);
        if (!string.Equals(GenerationJson.String(objects, "activePointerIdentity", true), intendedPointer.Identity, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "activePointerSha256", true), intendedPointer.Sha256, System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "expectedOldInstallReceiptPayload", false), GenerationJson.String(publishObjects, "oldInstallReceiptPayload", false), System.StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(objects, "expectedOldInstallReceiptSha256", false), GenerationJson.String(publishObjects, "oldInstallReceiptSha256", false), System.StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "expectedOldInstallReceiptIdentity", false), GenerationJson.String(publishObjects, "oldInstallReceiptIdentity", false), System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("INSTALL_RECEIPT_INTENT_AUTHORITY_MISMATCH");
        return objects;
    }

    /// <summary>
    /// Builds staged text from prefix+"Payload", "Sha256", "Identity" and "StagedRelativePath"
    /// without reading the file. The hash must match the payload. The path, resolved under root and
    /// normalized, must equal attemptDir/private-staging/expectedFileName, ignoring case.
    /// </summary>
    private static GenerationStagedText StagedFromIntent(
        string root, string attemptDir, System.Collections.Generic.Dictionary<string, object> objects,
        string prefix, string expectedFileName)
    {
        var result = new GenerationStagedText();
        result.Payload = GenerationJson.String(objects, prefix + "Payload", true);
        result.Sha256 = GenerationJson.String(objects, prefix + "Sha256", true);
        result.Identity = GenerationJson.String(objects, prefix + "Identity", true);
        if (!string.Equals(result.Sha256, GenerationHash.Text(result.Payload), System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("INTENDED_STAGED_TEXT_SHA_MISMATCH:" + prefix);
        var relative = GenerationJson.String(objects, prefix + "StagedRelativePath", true);
        result.Path = GenerationPath.UnderRoot(root, relative);
        var expected = System.IO.Path.Combine(attemptDir, "private-staging", expectedFileName);
        if (!string.Equals(System.IO.Path.GetFullPath(result.Path), System.IO.Path.GetFullPath(expected), System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("INTENDED_STAGED_TEXT_PATH_MISMATCH:" + prefix);
        return result;
    }

    /// <summary>
    /// Converts a path under root into a forward-slash relative path. For example, root "C:\app"
    /// and path "C:\app\install\x.json" give "install/x.json". A trailing backslash on root is
    /// trimmed first, and a path outside root throws.
    /// </summary>
    private static string RelativeToRoot(string root, string path)
    {
        string rootPrefix = System.IO.Path.GetFullPath(root).TrimEnd('\\') + "\\";
        string full = System.IO.Path.GetFullPath(path);
        if (!full.StartsWith(rootPrefix, System.StringComparison.OrdinalIgnoreCase))
            throw new System.IO.InvalidDataException("PATH_OUTSIDE_ROOT:" + path);
        return full.Substring(rootPrefix.Length).Replace('\\', '/');
    }

    /// <summary>
    /// A missing or unreadable file yields "" and an empty identity, so absence compares equal to
    /// empty expected values throughout this class.
    /// </summary>
    private static string ReadOptionalImmutableText(string path, out string identity)
    {
        GenerationStagedText text;
        if (!GenerationDurableFile.TryReadImmutableText(path, out text))
        { identity = ""; return ""; }
        identity = text.Identity;
        return text.Payload;
    }

    private static void RecoveryFault(string point) { }
}
