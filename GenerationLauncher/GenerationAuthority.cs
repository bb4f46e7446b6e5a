/*
 * Decides whether an install root has one fully bound active generation that may be launched,
 * reused or used as a recovery or retention target, and reports the outcome as a
 * GenerationAuthorityDecision rather than throwing for most failures. The public entry points only
 * choose flag combinations, and all of them reach the ten-argument InspectCore. That method scans
 * the transaction journal, reads or receives the active pointer, validates it, verifies the
 * version tree and install receipt against the committed attempt that published it, and then
 * resolves the main, runtime and images directories. VerifyHistoricalCommittedMaterial and
 * RequireComponentOwnerCommit use the same journal-binding checks to prove that older committed
 * publications still hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Result codes fall into families: RECOVERY_RETRY_REQUIRED marks transient IO and sets Retryable,
/// CORRUPT_BLOCKED marks invalid material, and RECOVERY_REQUIRED names an unfinished attempt in
/// RecoveryId.
/// </summary>
internal static class GenerationAuthority {
    /// <summary>
    /// A general entry point that goes through the eight-argument overload, so runtime-log
    /// isolation is on and the tree snapshot is not retained. A non-empty expectedExecutable must
    /// resolve to the same full path as the verified main executable, or the result is
    /// DIRECT_MAIN_BYPASS_BLOCKED.
    /// </summary>
    public static GenerationAuthorityDecision Inspect(string root, string expectedExecutable, bool verifyEveryFile, bool allowNoPointer) {
        return InspectCore(root, expectedExecutable, verifyEveryFile, allowNoPointer, null, null, null, null);
    }

    /// <summary>
    /// Runs full leased verification, allows a missing pointer and isolates runtime logs.
    /// retainReuseTree hands the verified tree snapshot and VerifiedPackages to the decision, so
    /// the finally block in InspectCore no longer disposes that snapshot.
    /// </summary>
    internal static GenerationAuthorityDecision InspectForComponentReuse(string root) {
        return InspectCore(
            root,
            null,
            true,
            true,
            null,
            null,
            null,
            null,
            true,
            true
        );
    }

    /// <summary>
    /// Verifies metadata only and turns log isolation off, so the runtime-log preservation step
    /// never runs. With allowNoPointer false, a root with no pointer returns NO_ACTIVE_GENERATION
    /// with Allowed false.
    /// </summary>
    public static GenerationAuthorityDecision InspectForObservation(string root) {
        return InspectCore(root, null, false, false, null, null, null, null, false, false);
    }

    /// <summary>
    /// The same as observation, except that an empty root with no legacy directories and no install
    /// receipt is Allowed.
    /// </summary>
    internal static GenerationAuthorityDecision InspectForInstallPreflight(string root) {
        return InspectCore(root, null, false, true, null, null, null, null, false, false);
    }

    /// <summary>
    /// A null or empty expectedPointerPayload means the target must have no pointer. It becomes "",
    /// and because "" is not null, any existing pointer then fails the ordinal compare and returns
    /// CORRUPT_BLOCKED:ACTIVE_AUTHORITY:RECOVERY_TARGET_POINTER_MISMATCH. An attempt whose folder
    /// name equals ignoredNonTerminalAttemptId does not raise RECOVERY_REQUIRED.
    /// </summary>
    public static GenerationAuthorityDecision InspectRecoveryTarget(string root, string expectedPointerPayload, string ignoredNonTerminalAttemptId) {
        return InspectCore(
            root,
            null,
            true,
            String.IsNullOrEmpty(expectedPointerPayload),
            ignoredNonTerminalAttemptId,
            expectedPointerPayload ?? "",
            null,
            null
        );
    }

    /// <summary>
    /// Passing "" as the ignored attempt id makes every non-terminal attempt block, because
    /// String.IsNullOrEmpty("") short-circuits the name comparison. Runtime logs are not isolated
    /// here, and full-file verification can be turned off by the caller.
    /// </summary>
    internal static GenerationAuthorityDecision InspectMaterialRetentionTarget(
        string root,
        string expectedPointerPayload,
        bool verifyEveryFile = true
    ) {
        return InspectCore(
            root,
            null,
            verifyEveryFile,
            String.IsNullOrEmpty(expectedPointerPayload),
            "",
            expectedPointerPayload ?? "",
            null,
            null,
            false,
            false
        );
    }

    /// <summary>
    /// The pointer and install receipt are supplied as strings instead of being read from install\,
    /// so no on-disk identity checks apply. The pointer payload is also passed as the expected
    /// payload, so the mismatch check always holds. forInstallPreflight turns off both full
    /// verification and log isolation.
    /// </summary>
    public static GenerationAuthorityDecision InspectDetachedRecoveryTarget(
        string root,
        string pointerPayload,
        string installReceiptPayload,
        string ignoredNonTerminalAttemptId,
        bool forInstallPreflight = false
    ) {
        pointerPayload = pointerPayload ?? "";
        installReceiptPayload = installReceiptPayload ?? "";
        // The pair must be all-or-nothing. For example, pointer "{...}" with receipt "" throws
        // here to the caller instead of returning a decision. Two empty strings take the
        // no-pointer path.
        if ((pointerPayload.Length == 0) != (installReceiptPayload.Length == 0)) {
            throw new InvalidDataException("DETACHED_RECOVERY_AUTHORITY_PAIR_INCOMPLETE");
        }
        return InspectCore(
            root,
            null,
            !forInstallPreflight,
            pointerPayload.Length == 0,
            ignoredNonTerminalAttemptId,
            pointerPayload,
            pointerPayload,
            installReceiptPayload,
            !forInstallPreflight,
            false
        );
    }

    /// <summary>
    /// Adapter that keeps the older eight-argument shape: runtime logs are isolated and the reuse
    /// tree is never retained.
    /// </summary>
    private static GenerationAuthorityDecision InspectCore(string root, string expectedExecutable, bool verifyEveryFile, bool allowNoPointer, string ignoredNonTerminalAttemptId, string expectedPointerPayload, string detachedPointerPayload, string detachedInstallReceiptPayload) {
        return InspectCore(
            root,
            expectedExecutable,
            verifyEveryFile,
            allowNoPointer,
            ignoredNonTerminalAttemptId,
            expectedPointerPayload,
            detachedPointerPayload,
            detachedInstallReceiptPayload,
            true,
            false
        );
    }

    /// <summary>
    /// The steps run in a fixed order: journal scan, pointer read, canonical and schema checks,
    /// optional runtime-log preservation, tree verification, receipt and attempt binding, directory
    /// resolution, then executable checks. Each step depends on data validated by the steps before
    /// it.
    /// </summary>
    private static GenerationAuthorityDecision InspectCore(
        string root,
        string expectedExecutable,
        bool verifyEveryFile,
        bool allowNoPointer,
        string ignoredNonTerminalAttemptId,
        string expectedPointerPayload,
        string detachedPointerPayload,
        string detachedInstallReceiptPayload,
        bool isolateRuntimeLogs,
        bool retainReuseTree = false
    ) {
        // The launcher fields start as "" so that early-return decisions carry empty strings
        // rather than nulls.
        GenerationAuthorityDecision decision = new GenerationAuthorityDecision();
        decision.Root = GenerationPath.NormalizeRoot(root);
        decision.LauncherRelativePath = "";
        decision.LauncherSha256 = "";
        decision.LauncherIdentity = "";
        // The ordinary process must not create authority merely by starting.
        GenerationPath.RequirePlainDirectory(decision.Root);
        // The journal is scanned before any pointer read, so an unfinished or damaged transaction
        // blocks use even when a valid pointer exists.
        GenerationTransactionNamespaceInspection namespaceInspection = GenerationJournal.InspectTransactionNamespace(decision.Root);
        if (namespaceInspection.Retryable) {
            decision.Retryable = true; decision.Code = "RECOVERY_RETRY_REQUIRED:" + namespaceInspection.Code; return decision;
        }
        if (namespaceInspection.Corrupt) { decision.Code="CORRUPT_BLOCKED:TRANSACTIONS_AUTHORITY:" + namespaceInspection.Code; return decision; }
        if (namespaceInspection.Exists) {
            // Attempts are checked in enumeration order, and the first retryable, corrupt or
            // non-terminal one decides the result, with its folder name recorded as RecoveryId.
            foreach (string attemptPath in namespaceInspection.Attempts) {
                GenerationAttemptInspection attemptInspection = GenerationJournal.Inspect(attemptPath);
                if (attemptInspection.Retryable) {
                    decision.Retryable = true; decision.Code = "RECOVERY_RETRY_REQUIRED:" + Path.GetFileName(attemptPath) + ":" + attemptInspection.Code; decision.RecoveryId = Path.GetFileName(attemptPath); return decision;
                }
                if (attemptInspection.Corrupt) {
                    decision.Code = "CORRUPT_BLOCKED:" + Path.GetFileName(attemptPath) + ":" + attemptInspection.Code; decision.RecoveryId = Path.GetFileName(attemptPath); return decision;
                }
                // The ignore match is ordinal, so an ignored id "abc" still blocks a folder named
                // "ABC".
                if (!attemptInspection.Terminal && (String.IsNullOrEmpty(ignoredNonTerminalAttemptId) || !String.Equals(Path.GetFileName(attemptPath), ignoredNonTerminalAttemptId, StringComparison.Ordinal))) {
                    decision.Code = "RECOVERY_REQUIRED:" + Path.GetFileName(attemptPath)+":"+attemptInspection.LastState;
                    decision.RecoveryId = Path.GetFileName(attemptPath);
                    return decision;
                }
            }
        }
        string activePath = Path.Combine(decision.Root, "install", "active-generation.json");
        bool detached = detachedPointerPayload != null;
        bool exists = true;
        // This read only probes whether the pointer exists. The payload is read again inside the
        // try block, and if the file vanishes in between, that second read throws
        // ACTIVE_POINTER_OBJECT_CHANGED.
        if (!detached) {
            try {
                GenerationStagedText staged;
                exists = GenerationDurableFile.TryReadImmutableText(activePath, out staged);
            } catch (InvalidDataException) {
                // An InvalidDataException from the probe is reported as the pointer path not being
                // a plain file.
                decision.Code="CORRUPT_BLOCKED:ACTIVE_AUTHORITY:ACTIVE_POINTER_PATH_NOT_FILE"; return decision;
            } catch (UnauthorizedAccessException) {
                decision.Retryable = true; decision.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT"; return decision;
            } catch (IOException) {
                decision.Retryable = true; decision.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT"; return decision;
            }
        }
        // This is the no-pointer branch: a detached call with an empty payload, or no pointer file
        // on disk.
        if ((detached && detachedPointerPayload.Length == 0) || (!detached && !exists)) {
            // This code carries no CORRUPT_BLOCKED prefix and is not Retryable, so callers can
            // tell a missing target pointer apart from damaged material.
            if (expectedPointerPayload != null && expectedPointerPayload.Length > 0) { decision.Allowed=false; decision.Code="RECOVERY_TARGET_POINTER_MISMATCH"; return decision; }
            // Any of the main, runtime or images directories directly under the root marks an
            // older layout, and that always denies authority.
            bool legacy = Directory.Exists(Path.Combine(decision.Root, "main")) || Directory.Exists(Path.Combine(decision.Root, "runtime")) || Directory.Exists(Path.Combine(decision.Root, "images"));
            decision.LegacyLayout = legacy;
            string receiptPath = Path.Combine(decision.Root, "install", "receipt.json");
            // In detached mode, receipt existence comes from the payload. An empty pair therefore
            // counts as no receipt, while the legacy directory probe above still reads the disk.
            bool receiptExists = detached && detachedInstallReceiptPayload.Length > 0;
            if (!detached) {
                try {
                    GenerationStagedText receipt;
                    receiptExists = GenerationDurableFile.TryReadImmutableText(receiptPath, out receipt);
                } catch (InvalidDataException) {
                    decision.Code="CORRUPT_BLOCKED:ACTIVE_AUTHORITY:INSTALL_RECEIPT_PATH_NOT_FILE"; return decision;
                } catch (UnauthorizedAccessException) {
                    decision.Retryable = true; decision.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT"; return decision;
                } catch (IOException) {
                    decision.Retryable = true; decision.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT"; return decision;
                }
            }
            // Example: allowNoPointer true, no legacy directories and no receipt gives Allowed
            // with NO_ACTIVE_GENERATION. If both legacy directories and a receipt exist, the code
            // is LEGACY_LAYOUT, because legacy is tested first.
            decision.Allowed = allowNoPointer && !legacy && !receiptExists;
            decision.Code = legacy ? "LEGACY_LAYOUT" : (receiptExists ? "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:INSTALL_RECEIPT_WITHOUT_POINTER" : "NO_ACTIVE_GENERATION");
            decision.PointerPayload = "";
            decision.PointerIdentity = "";
            decision.InstallReceiptPayload = "";
            decision.InstallReceiptSha256 = "";
            decision.InstallReceiptIdentity = "";
            return decision;
        }
        // Declared outside the try block so that the finally block can dispose the snapshot on
        // every exit unless it was handed to the decision.
        GenerationTree.Snapshot reuseSnapshot = null;
        try {
            string pointerRaw;
            string pointerIdentity = "";
            if (detached) {
                pointerRaw = detachedPointerPayload;
            }
            else {
                GenerationStagedText pointerStaged;
                // A false result here means the pointer existed at the probe but not now, so a
                // concurrent change is reported as corruption rather than as an empty root.
                if (!GenerationDurableFile.TryReadImmutableText(activePath, out pointerStaged)) {
                    throw new InvalidDataException("ACTIVE_POINTER_OBJECT_CHANGED");
                }
                pointerRaw = pointerStaged.Payload;
                pointerIdentity = pointerStaged.Identity;
            }
            // The expected payload is compared as raw text before parsing, so any byte difference
            // is a mismatch, even if the JSON is equivalent.
            if (expectedPointerPayload != null && !String.Equals(pointerRaw, expectedPointerPayload, StringComparison.Ordinal)) {
                throw new InvalidDataException("RECOVERY_TARGET_POINTER_MISMATCH");
            }
            Dictionary<string,object> pointer=GenerationJson.ParseObject(pointerRaw);
            // Parsing and re-serializing must reproduce the exact text, so differences in
            // whitespace, key order or escaping are rejected.
            if (!String.Equals(pointerRaw, GenerationJson.Canonical(pointer), StringComparison.Ordinal)) throw new InvalidDataException("ACTIVE_POINTER_NONCANONICAL");
            if (GenerationJson.Integer(pointer,"schemaVersion")!=1 || !String.Equals(GenerationJson.String(pointer,"recordKind",true),"active_generation",StringComparison.Ordinal)) throw new InvalidDataException("ACTIVE_POINTER_SCHEMA_INVALID");
            string generationId=GenerationJson.String(pointer,"generationId",true);
            // The id must be "sha256-" followed by exactly 64 lowercase hex digits. Uppercase
            // digits fail this check.
            if (!System.Text.RegularExpressions.Regex.IsMatch(generationId,"^sha256-[0-9a-f]{64}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new InvalidDataException("ACTIVE_GENERATION_ID_INVALID");
            string generationDir=GenerationPath.UnderRoot(decision.Root,"versions/"+generationId);
            // The manifest path is compared after Relative normalization and ignoring case, so
            // separator style and letter case in the recorded path do not matter.
            if (!String.Equals(GenerationPath.Relative(GenerationJson.String(pointer,"generationManifestRelativePath",true)),GenerationPath.Relative("versions/"+generationId+"/generation-manifest.json"),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ACTIVE_MANIFEST_PATH_INVALID");
            string manifestSha=GenerationJson.String(pointer,"generationManifestSha256",true);
            string pointerLauncherRelativePath=GenerationJson.String(pointer,"launcherRelativePath",false);
            string pointerLauncherSha256=GenerationJson.String(pointer,"launcherSha256",false);
            // Launcher path and hash must be present together or absent together. Their presence
            // selects the launcher-aware verification below.
            if ((pointerLauncherRelativePath.Length == 0) != (pointerLauncherSha256.Length == 0)) {
                throw new InvalidDataException("ACTIVE_LAUNCHER_POINTER_FIELDS_INCOMPLETE");
            }
            // When the generation holds a runtime log and isolation is on, the full authority
            // chain is checked once without a lease before the log is preserved, so logs move only
            // under a verified pointer. Verification then repeats below.
            if (GenerationRuntimeLogIsolation.HasLog(generationDir) && isolateRuntimeLogs) {
                GenerationPublication preverified = pointerLauncherRelativePath.Length == 0
                    ? GenerationTree.Verify(generationDir, generationId, manifestSha, false)
                    : GenerationTree.VerifyWithLauncher(generationDir, generationId, manifestSha, false);
                if (pointerLauncherRelativePath.Length > 0) {
                    // The pointer records the launcher path relative to the root, while the
                    // publication reports it relative to the generation directory, so
                    // versions/<id>/ is prefixed before comparing.
                    string preverifiedLauncher = "versions/"+generationId+"/"+preverified.LauncherRelativePath;
                    if (!String.Equals(pointerLauncherRelativePath,preverifiedLauncher,StringComparison.Ordinal)
                        || !String.Equals(pointerLauncherSha256,preverified.LauncherSha256,StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("ACTIVE_GENERATION_LAUNCHER_BINDING_INVALID");
                    }
                }
                string preverifiedReceiptRaw;
                string preverifiedReceiptIdentity = "";

                // Detached payloads are verified against the pointer directly. Otherwise the
                // receipt is read from disk and its physical identity is also returned.
                if (detached) {
                    preverifiedReceiptRaw =
                        detachedInstallReceiptPayload;
                    GenerationInstallReceipt.VerifyPayload(
                        pointer,
                        preverifiedReceiptRaw
                    );
                }
                else {
                    preverifiedReceiptRaw =
                        GenerationInstallReceipt.ReadVerifiedPayload(
                            decision.Root,
                            pointer,
                            out preverifiedReceiptIdentity
                        );
                }
                GenerationAttemptInspection preverifiedAttempt =
                    VerifyPublishedAttemptBinding(
                        decision.Root,
                        pointer,
                        pointerRaw,
                        manifestSha,
                        GenerationHash.Text(preverifiedReceiptRaw),
                        detached ? null : pointerIdentity,
                        detached ? null : preverifiedReceiptIdentity
                    );
                // Logs are preserved only when the pointer's main path is exactly this
                // generation's main directory, compared without regard to case.
                if (!String.Equals(
                    PointerDirectory(decision.Root,pointer,"mainRelativePath",generationId),
                    Path.Combine(generationDir,"main"),
                    StringComparison.OrdinalIgnoreCase
                )) {
                    throw new InvalidDataException("RUNTIME_LOG_APP_SCOPE_INVALID");
                }
                GenerationRuntimeLogIsolation.PreserveFromVerifiedAuthority(
                    decision.Root,
                    generationDir,
                    generationId,
                    manifestSha,
                    preverifiedAttempt
                );
            }
            // verifyEveryFile selects the leased variants under the "active-authority" lease name.
            // The other variants are called with false, and the launcher-aware ones are used only
            // when the pointer names a launcher.
            GenerationPublication generation = pointerLauncherRelativePath.Length == 0
                ? (verifyEveryFile ? GenerationTree.VerifyLeased(generationDir,generationId,manifestSha,null,"active-authority") : GenerationTree.Verify(generationDir,generationId,manifestSha,false))
                : (verifyEveryFile ? GenerationTree.VerifyLeasedWithLauncher(generationDir,generationId,manifestSha,null,"active-authority") : GenerationTree.VerifyWithLauncher(generationDir,generationId,manifestSha,false));
            if (pointerLauncherRelativePath.Length > 0) {
                string expectedLauncherRelativePath = "versions/"+generationId+"/"+generation.LauncherRelativePath;
                if (!String.Equals(pointerLauncherRelativePath,expectedLauncherRelativePath,StringComparison.Ordinal)
                    || !String.Equals(pointerLauncherSha256,generation.LauncherSha256,StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("ACTIVE_GENERATION_LAUNCHER_BINDING_INVALID");
                }
            }
            // The snapshot is kept so it can be rechecked after package verification, handed to a
            // reuse caller, or disposed in the finally block.
            reuseSnapshot=generation.TreeSnapshot;
            RequireSharedPointerProjection(pointer,generation);
            string installReceiptRaw;
            string installReceiptIdentity = "";

            if (detached) {
                installReceiptRaw = detachedInstallReceiptPayload;
                GenerationInstallReceipt.VerifyPayload(
                    pointer,
                    installReceiptRaw
                );
            }
            else {
                installReceiptRaw = GenerationInstallReceipt.ReadVerifiedPayload(
                    decision.Root,
                    pointer,
                    out installReceiptIdentity
                );
            }
            // The receipt hash is passed to the attempt binding, which requires the committed
            // receipt to record the same hash.
            string installReceiptSha256 = GenerationHash.Text(
                installReceiptRaw
            );
            // Detached mode passes null identities, which makes the binding skip its physical
            // identity comparison.
            GenerationAttemptInspection attempt = VerifyPublishedAttemptBinding(
                decision.Root,
                pointer,
                pointerRaw,
                manifestSha,
                installReceiptSha256,
                detached ? null : pointerIdentity,
                detached ? null : installReceiptIdentity
            );
            string mainDir=PointerDirectory(decision.Root,pointer,"mainRelativePath",generationId);
            // Runtime and images may live in another generation that owns a shared component, so
            // they resolve through the component reference rather than the version-scoped rule.
            string runtimeDir=ComponentPointerDirectory(decision.Root,pointer,generationId,generation,"runtime");
            string imagesDir=ComponentPointerDirectory(decision.Root,pointer,generationId,generation,"images");
            string exe=FindMainExecutable(mainDir);
            if (exe.Length==0) throw new InvalidDataException("ACTIVE_MAIN_EXECUTABLE_MISSING");
            // Example: with generationDir C:\r\versions\sha256-... and exe
            // C:\r\versions\sha256-...\main\a.exe, removing the prefix and the leading backslash
            // gives main\a.exe, the form used for the manifest lookup.
            string relative=exe.Substring(generationDir.TrimEnd('\\').Length).TrimStart('\\');
            string expectedShaForExe=GenerationTree.FindRecordedFileSha(generationDir,relative);
            // An empty recorded hash counts as a mismatch, so an executable that is not in the
            // manifest cannot pass.
            if (expectedShaForExe.Length==0 || !String.Equals(expectedShaForExe,GenerationHash.File(exe),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ACTIVE_MAIN_EXECUTABLE_HASH_MISMATCH");
            // Full mode verifies every package against the attempt and then confirms that the tree
            // has not changed since the snapshot. Light mode validates only the package metadata.
            if (verifyEveryFile) {
                GenerationPackageAuthority.VerifyFromAttempt(
                    generationDir,
                    attempt,
                    reuseSnapshot
                );
                GenerationTree.RequireSnapshotCurrent(
                    reuseSnapshot,
                    null,
                    "active-authority"
                );
            }
            else {
                GenerationPackageAuthority.ValidateMetadataFromAttempt(
                    generationDir,
                    attempt
                );
            }
            // Both paths are made absolute and compared without regard to case before the
            // executable is accepted.
            if (!String.IsNullOrEmpty(expectedExecutable) && !String.Equals(Path.GetFullPath(expectedExecutable),Path.GetFullPath(exe),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("DIRECT_MAIN_BYPASS_BLOCKED");
            // All outputs are set together on success, after every check has passed, so a blocked
            // decision never carries partial generation data.
            decision.Allowed=true; decision.Code="ACTIVE_GENERATION_READY"; decision.GenerationId=generationId; decision.GenerationDirectory=generationDir; decision.MainDirectory=mainDir; decision.RuntimeDirectory=runtimeDir; decision.ImagesDirectory=imagesDir; decision.ComponentReferences=generation.ComponentReferences; decision.MainExecutable=exe; decision.PointerSha256=GenerationHash.Text(pointerRaw); decision.ManifestSha256=manifestSha; decision.LauncherRelativePath=pointerLauncherRelativePath; decision.LauncherSha256=pointerLauncherSha256; decision.LauncherIdentity=pointerLauncherRelativePath.Length==0 ? "" : generation.LauncherIdentity; decision.PointerPayload=pointerRaw; decision.PointerIdentity=pointerIdentity; decision.InstallReceiptPayload=installReceiptRaw; decision.InstallReceiptSha256=installReceiptSha256; decision.InstallReceiptIdentity=installReceiptIdentity;
            // Clearing the local variable transfers ownership of the snapshot to the decision,
            // which keeps the finally block from disposing it.
            if (retainReuseTree) {
                decision.ReuseTree=reuseSnapshot;
                decision.VerifiedPackages=generation.VerifiedPackages;
                reuseSnapshot=null;
            }
            return decision;
        } catch (FileNotFoundException) {
            // The path existed a moment ago but no longer names a file: a concurrent
            // publication/recovery replaced it.
            decision.Allowed=false; decision.Code="CORRUPT_BLOCKED:ACTIVE_AUTHORITY:ACTIVE_AUTHORITY_OBJECT_CHANGED"; return decision;
        } catch (DirectoryNotFoundException) {
            // Treated the same as a vanished file: part of the verified authority was replaced
            // during the inspection.
            decision.Allowed=false; decision.Code="CORRUPT_BLOCKED:ACTIVE_AUTHORITY:ACTIVE_AUTHORITY_OBJECT_CHANGED"; return decision;
        } catch (InvalidDataException ex) {
            // The exception message becomes the code suffix, for example
            // CORRUPT_BLOCKED:ACTIVE_AUTHORITY:ACTIVE_POINTER_NONCANONICAL.
            decision.Allowed=false; decision.Code="CORRUPT_BLOCKED:ACTIVE_AUTHORITY:"+ex.Message; return decision;
        } catch (UnauthorizedAccessException) {
            // Protected-access/ACL failures are transient authority-store conditions,
            // not deployment corruption.
            decision.Allowed = false;
            // Retryable lets callers tell this case apart from CORRUPT_BLOCKED results, which keep
            // Retryable false.
            decision.Retryable = true;
            decision.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
            return decision;
        } catch (IOException ex) {
            // A PUBLISHED_ATTEMPT_IO_TRANSIENT from the binding check arrives here and is reported
            // with the generic transient code.
            decision.Allowed = false;
            decision.Retryable = true;
            // A runtime-log IO failure uses its exact private code;
            // other sharing/lock failures remain the transient family.
            decision.Code = ex.Message.StartsWith("RUNTIME_LOG_", StringComparison.Ordinal) ?
                "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY:" + ex.Message :
                "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
            return decision;
        } catch (Exception ex) {
            // Any authority-inspection failure fails closed with a structured
            // decision instead of an uncaught exception.
            decision.Allowed=false; decision.Code="CORRUPT_BLOCKED:ACTIVE_AUTHORITY:"+ex.Message; return decision;
        } finally {
            // This runs on every exit, including success, so an unretained snapshot is always
            // released.
            if (reuseSnapshot != null) {
                reuseSnapshot.Dispose();
            }
        }
    }

    /// <summary>
    /// Proves that a committed attempt still has consistent publication records, using only what
    /// its journal recorded and not current files on disk. It throws on any mismatch instead of
    /// returning a decision.
    /// </summary>
    internal static void VerifyHistoricalCommittedMaterial(
        string root,
        GenerationAttemptInspection inspection
    ) {
        // The integration protocol is always inspected here, whereas the binding check inspects it
        // only when the committed receipt yields a plan.
        GenerationSystemIntegrationProtocol.Inspect(inspection, true);
        Dictionary<string, object> committed = inspection.LastReceipt;
        string pointerRaw = GenerationJson.String(
            committed,
            "newPointerPayload",
            true
        );
        Dictionary<string, object> pointer = GenerationJson.ParseObject(pointerRaw);
        // String != is an ordinal comparison, so the pointer must be byte-canonical and name this
        // very attempt.
        if (GenerationJson.Canonical(pointer) != pointerRaw ||
            GenerationJson.String(
                pointer,
                "publishedAttemptId",
                true
            ) != inspection.AttemptId) {
            throw new InvalidDataException("RETENTION_COMMITTED_POINTER_INVALID");
        }
        Dictionary<string, object> committedObjects = GenerationJson.Object(
            committed,
            "objects"
        );
        // The return value is not used. The call is made for its checks, and the journal's own
        // recorded identities serve as the expected physical identities.
        VerifyPublishedAttemptBinding(
            root,
            pointer,
            pointerRaw,
            GenerationJson.String(
                pointer,
                "generationManifestSha256",
                true
            ),
            GenerationJson.String(
                committedObjects,
                "installReceiptSha256",
                true
            ),
            GenerationJson.String(
                committedObjects,
                "activePointerIdentity",
                true
            ),
            GenerationJson.String(
                committedObjects,
                "installReceiptIdentity",
                true
            )
        );

        Dictionary<string, object> readyObjects = null;
        Dictionary<string, object> intentObjects = null;
        Dictionary<string, object> pointerReceiptObjects = null;
        // A later receipt with the same state overwrites an earlier one, so the last record of
        // each state is the one checked.
        foreach (Dictionary<string, object> receipt in inspection.Receipts) {
            string state = GenerationJson.String(receipt, "state", true);
            if (state == "CANDIDATE_READY") {
                readyObjects = GenerationJson.Object(receipt, "objects");
            }
            if (state == "PUBLISH_INTENT") {
                intentObjects = GenerationJson.Object(receipt, "objects");
            }
            if (state == "INSTALL_RECEIPT_INTENT") {
                pointerReceiptObjects = GenerationJson.Object(receipt, "objects");
            }
        }
        // All three intermediate states must be present. A committed attempt lacking any of them
        // cannot be proven.
        if (readyObjects == null || intentObjects == null || pointerReceiptObjects == null) {
            throw new InvalidDataException("RETENTION_COMMITTED_PUBLICATION_INCOMPLETE");
        }
        string expectedAdoption = GenerationJson.String(
            readyObjects,
            "adoption",
            true
        );
        string expectedVersionIdentity = GenerationJson.String(
            readyObjects,
            "versionDirectoryIdentity",
            true
        );
        // Adoption must be one of the two listed modes. The version path must name the pointer's
        // generation, and the version identity, pointer payload, pointer hash and pointer identity
        // must agree across the ready, intent, install-receipt-intent and committed records.
        if ((expectedAdoption != "idempotent_existing" &&
            expectedAdoption != "same_volume_directory_rename") ||
            GenerationJson.String(readyObjects, "versionPath", true) !=
                "versions/" + GenerationJson.String(
                    pointer,
                    "generationId",
                    true
                ) ||
            GenerationJson.String(
                committedObjects,
                "versionDirectoryIdentity",
                true
            ) != expectedVersionIdentity ||
            GenerationJson.String(
                intentObjects,
                "expectedVersionIdentity",
                true
            ) != expectedVersionIdentity ||
            GenerationJson.String(
                intentObjects,
                "intendedPointerPayload",
                true
            ) != pointerRaw ||
            GenerationJson.String(
                intentObjects,
                "intendedPointerSha256",
                true
            ) != GenerationHash.Text(pointerRaw) ||
            GenerationJson.String(
                intentObjects,
                "intendedPointerIdentity",
                true
            ) !=
                GenerationJson.String(
                    committedObjects,
                    "activePointerIdentity",
                    true
                ) ||
            GenerationJson.String(
                pointerReceiptObjects,
                "activePointerSha256",
                true
            ) != GenerationHash.Text(pointerRaw) ||
            GenerationJson.String(
                pointerReceiptObjects,
                "activePointerIdentity",
                true
            ) !=
                GenerationJson.String(
                    committedObjects,
                    "activePointerIdentity",
                    true
                )) {
            throw new InvalidDataException("RETENTION_COMMITTED_PUBLICATION_MISMATCH");
        }
        // The intended install receipt is verified against the pointer, and its hash and identity
        // must match both the intent record and the committed objects.
        string installRaw = GenerationJson.String(
            pointerReceiptObjects,
            "intendedInstallReceiptPayload",
            true
        );
        GenerationInstallReceipt.VerifyPayload(pointer, installRaw);
        if (GenerationJson.String(
                pointerReceiptObjects,
                "intendedInstallReceiptSha256",
                true
            ) != GenerationHash.Text(installRaw) ||
            GenerationJson.String(
                committedObjects,
                "installReceiptSha256",
                true
            ) != GenerationHash.Text(installRaw) ||
            GenerationJson.String(
                pointerReceiptObjects,
                "intendedInstallReceiptIdentity",
                true
            ) !=
                GenerationJson.String(
                    committedObjects,
                    "installReceiptIdentity",
                    true
                )) {
            throw new InvalidDataException(
                "RETENTION_COMMITTED_INSTALL_RECEIPT_MISMATCH"
            );
        }
    }

    /// <summary>
    /// Succeeds only if some committed attempt adopted the owner generation's version directory by
    /// rename with the given directory identity and for the owner manifest. It signals failure by
    /// throwing IOException for unreadable history and InvalidDataException otherwise.
    /// </summary>
    internal static void RequireComponentOwnerCommit(
        string root,
        GenerationComponentReference reference,
        string directoryIdentity
    ) {
        GenerationTransactionNamespaceInspection namespaceInspection =
            GenerationJournal.InspectTransactionNamespace(root);
        if (namespaceInspection.Retryable) {
            throw new IOException("GENERATION_COMPONENT_OWNER_HISTORY_UNREADABLE");
        }
        // A missing namespace means no history at all, so an owner commit cannot be shown.
        if (!namespaceInspection.Exists || namespaceInspection.Corrupt) {
            throw new InvalidDataException(
                "GENERATION_COMPONENT_OWNER_HISTORY_INVALID"
            );
        }
        string expectedPath = "versions/" + reference.OwnerGenerationId;
        foreach (string attemptPath in namespaceInspection.Attempts) {
            GenerationAttemptInspection inspection =
                GenerationJournal.Inspect(attemptPath);
            if (inspection.Retryable) {
                throw new IOException(
                    "GENERATION_COMPONENT_OWNER_HISTORY_UNREADABLE"
                );
            }
            if (inspection.Corrupt) {
                throw new InvalidDataException(
                    "GENERATION_COMPONENT_OWNER_HISTORY_INVALID"
                );
            }
            // Non-terminal or non-committed attempts, and those recording a different manifest
            // hash, are skipped. The hash is read with required set to false.
            if (!inspection.Terminal ||
                inspection.LastState != "COMMITTED" ||
                GenerationJson.String(
                    inspection.LastReceipt,
                    "manifestSha256",
                    false
                ) != reference.OwnerManifestSha256) {
                continue;
            }
            // Find returns the first CANDIDATE_READY receipt in the list.
            Dictionary<string, object> ready = inspection.Receipts.Find(
                delegate(Dictionary<string, object> receipt) {
                    return GenerationJson.String(
                        receipt,
                        "state",
                        true
                    ) == "CANDIDATE_READY";
                }
            );
            if (ready == null) {
                continue;
            }
            Dictionary<string, object> objects = GenerationJson.Object(
                ready,
                "objects"
            );
            // Only same_volume_directory_rename adoption counts here. An idempotent_existing
            // adoption of the same directory is skipped.
            if (GenerationJson.String(
                    objects,
                    "versionPath",
                    true
                ) != expectedPath ||
                GenerationJson.String(
                    objects,
                    "versionDirectoryIdentity",
                    true
                ) != directoryIdentity ||
                GenerationJson.String(
                    objects,
                    "adoption",
                    true
                ) != "same_volume_directory_rename") {
                continue;
            }
            // The durable terminal commit transaction and its immutable
            // material must remain verified from the first adopted owner byte.
            VerifyHistoricalCommittedMaterial(root, inspection);
            return;
        }
        throw new InvalidDataException(
            "GENERATION_COMPONENT_OWNER_COMMIT_MISSING"
        );
    }

    /// <summary>
    /// Checks that the pointer was published by a committed attempt: the attempt id must be 32
    /// lowercase hex digits, name an existing folder under install/transactions, and end terminal
    /// and COMMITTED. It returns that attempt for package checks.
    /// </summary>
    private static GenerationAttemptInspection VerifyPublishedAttemptBinding(string root, Dictionary<string,object> pointer, string pointerRaw, string manifestSha, string installReceiptSha, string pointerIdentity, string installReceiptIdentity) {
        string publishedAttemptId=GenerationJson.String(pointer,"publishedAttemptId",true);
        if (!System.Text.RegularExpressions.Regex.IsMatch(publishedAttemptId,"^[0-9a-f]{32}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new InvalidDataException("ACTIVE_POINTER_PUBLISH_ATTEMPT_INVALID");
        string publishedAttemptPath=GenerationPath.UnderRoot(root,"install/transactions/"+publishedAttemptId);
        if (!Directory.Exists(publishedAttemptPath)) throw new InvalidDataException("ACTIVE_POINTER_PUBLISH_ATTEMPT_INVALID");
        GenerationAttemptInspection attempt=GenerationJournal.Inspect(publishedAttemptPath);
        // Surfaced as an IOException so that InspectCore reports a transient, retryable condition
        // rather than corruption.
        if (attempt.Retryable) throw new IOException("PUBLISHED_ATTEMPT_IO_TRANSIENT");
        if (attempt.Corrupt || !attempt.Terminal || !String.Equals(attempt.LastState,"COMMITTED",StringComparison.Ordinal)) throw new InvalidDataException("ACTIVE_POINTER_PUBLISH_ATTEMPT_INVALID");
        GenerationSystemIntegrationPlan historicalPlan =
            GenerationSystemIntegrationPlan.FromCommon(
                GenerationJournal.CommonFrom(attempt.LastReceipt),
                false
            );
        if (historicalPlan != null) {
            GenerationSystemIntegrationProtocol.Inspect(attempt, true);
        }
        Dictionary<string,object> committed=attempt.LastReceipt; Dictionary<string,object> committedObjects=GenerationJson.Object(committed,"objects");
        string expectedPointerSha=GenerationHash.Text(pointerRaw);
        // The committed receipt must repeat the exact pointer text, and its pointer hash, manifest
        // hash and receipt hash must match, with the hashes compared without regard to case.
        if (!String.Equals(GenerationJson.String(committed,"newPointerPayload",true),pointerRaw,StringComparison.Ordinal) || !String.Equals(GenerationJson.String(committed,"newPointerSha256",true),expectedPointerSha,StringComparison.OrdinalIgnoreCase) || !String.Equals(GenerationJson.String(committed,"manifestSha256",true),manifestSha,StringComparison.OrdinalIgnoreCase) || !String.Equals(GenerationJson.String(committedObjects,"activePointerSha256",true),expectedPointerSha,StringComparison.OrdinalIgnoreCase) || !String.Equals(GenerationJson.String(committedObjects,"installReceiptSha256",true),installReceiptSha,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ACTIVE_POINTER_RECEIPT_BINDING_INVALID");
        Dictionary<string,object> intentObjects=null, publishedObjects=null;
        Dictionary<string,object> finalizedObjects=null;
        // Each later receipt of a state replaces the earlier one. States not listed here are
        // ignored.
        foreach(Dictionary<string,object> receipt in attempt.Receipts) { string state=GenerationJson.String(receipt,"state",true); if(state=="PUBLISH_INTENT") intentObjects=GenerationJson.Object(receipt,"objects"); else if(state=="PUBLISHED") publishedObjects=GenerationJson.Object(receipt,"objects"); else if(state=="INSTALL_RECEIPT_READY") finalizedObjects=GenerationJson.Object(receipt,"objects"); }
        string pointerLauncherRelativePath=GenerationJson.String(pointer,"launcherRelativePath",false);
        string pointerLauncherSha256=GenerationJson.String(pointer,"launcherSha256",false);
        // Launcher mode must agree both ways. For example, a pointer naming a launcher with no
        // launcher intent in the journal fails, and so does a launcher intent with a launcher-free
        // pointer.
        bool launcherTransaction=GenerationLauncherPointerSwitch.HasIntent(intentObjects);
        if ((pointerLauncherRelativePath.Length > 0) != launcherTransaction) {
            throw new InvalidDataException(
                "ACTIVE_LAUNCHER_TRANSACTION_MODE_MISMATCH"
            );
        }
        if (launcherTransaction) {
            // The published record is the second witness that RequireLauncherJournalRecord
            // compares against the intent.
            if (publishedObjects == null) throw new InvalidDataException("ACTIVE_LAUNCHER_PUBLISHED_EVIDENCE_MISSING");
            RequireLauncherJournalRecord(
                committedObjects,
                "launcherActive",
                publishedObjects,
                "publishedLauncherActive",
                intentObjects,
                "launcherNewActive"
            );
            RequireLauncherJournalRecord(
                committedObjects,
                "launcherFallback",
                publishedObjects,
                "publishedLauncherFallback",
                intentObjects,
                "launcherDesiredFallback"
            );
            // The committed active launcher target must equal the pointer's launcher path and
            // hash, and its identity must equal the identity recorded at intent.
            if (!String.Equals(
                    GenerationJson.String(committedObjects,"launcherActiveTargetRelativePath",true),
                    pointerLauncherRelativePath,
                    StringComparison.Ordinal
                ) ||
                !String.Equals(
                    GenerationJson.String(committedObjects,"launcherActiveTargetSha256",true),
                    pointerLauncherSha256,
                    StringComparison.OrdinalIgnoreCase
                ) ||
                !String.Equals(
                    GenerationJson.String(committedObjects,"launcherActiveTargetIdentity",true),
                    GenerationJson.String(intentObjects,"generationLauncherIdentity",true),
                    StringComparison.OrdinalIgnoreCase
                )) {
                throw new InvalidDataException(
                    "ACTIVE_LAUNCHER_TERMINAL_BINDING_INVALID"
                );
            }
        }
        // These checks run only for non-detached reads. The on-disk pointer and receipt identities
        // must match those recorded when the attempt published them.
        if (pointerIdentity != null) {
            if (publishedObjects == null || !String.Equals(GenerationJson.String(publishedObjects,"activePointerIdentity",true),pointerIdentity,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ACTIVE_POINTER_PHYSICAL_IDENTITY_MISMATCH");
            if (finalizedObjects == null || !String.Equals(GenerationJson.String(finalizedObjects,"installReceiptIdentity",true),installReceiptIdentity,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("INSTALL_RECEIPT_PHYSICAL_IDENTITY_MISMATCH");
        }
        return attempt;
    }

    /// <summary>
    /// The intent value of each field is the reference, and both the terminal and published records
    /// must repeat it. For example, prefix launcherActive plus Sha256 compares launcherActiveSha256
    /// and publishedLauncherActiveSha256 with launcherNewActiveSha256.
    /// </summary>
    private static void RequireLauncherJournalRecord(
        Dictionary<string, object> terminalObjects,
        string terminalPrefix,
        Dictionary<string, object> publishedObjects,
        string publishedPrefix,
        Dictionary<string, object> intentObjects,
        string intentPrefix
    ) {
        // Payload and path fields are compared exactly, while the hash and identity fields listed
        // below are compared without regard to case.
        string[] paths = new string[] { "Payload", "TargetRelativePath" };
        string[] hashes = new string[] {
            "Sha256",
            "Identity",
            "TargetSha256",
            "TargetIdentity"
        };
        foreach (string item in paths) {
            string expected = GenerationJson.String(
                intentObjects,
                intentPrefix + item,
                true
            );
            if (!String.Equals(
                    GenerationJson.String(
                        terminalObjects,
                        terminalPrefix + item,
                        true
                    ),
                    expected,
                    StringComparison.Ordinal
                ) ||
                !String.Equals(
                    GenerationJson.String(
                        publishedObjects,
                        publishedPrefix + item,
                        true
                    ),
                    expected,
                    StringComparison.Ordinal
                )) {
                // The error names the terminal field that failed, for example
                // ACTIVE_LAUNCHER_JOURNAL_BINDING_INVALID:launcherFallbackTargetRelativePath.
                throw new InvalidDataException(
                    "ACTIVE_LAUNCHER_JOURNAL_BINDING_INVALID:" +
                    terminalPrefix + item
                );
            }
        }
        foreach (string item in hashes) {
            string expected = GenerationJson.String(
                intentObjects,
                intentPrefix + item,
                true
            );
            if (!String.Equals(
                    GenerationJson.String(
                        terminalObjects,
                        terminalPrefix + item,
                        true
                    ),
                    expected,
                    StringComparison.OrdinalIgnoreCase
                ) ||
                !String.Equals(
                    GenerationJson.String(
                        publishedObjects,
                        publishedPrefix + item,
                        true
                    ),
                    expected,
                    StringComparison.OrdinalIgnoreCase
                )) {
                throw new InvalidDataException(
                    "ACTIVE_LAUNCHER_JOURNAL_BINDING_INVALID:" +
                    terminalPrefix + item
                );
            }
        }
    }

    /// <summary>
    /// Resolves a pointer field that must lie strictly inside versions/&lt;id&gt;. The trailing
    /// separator rejects the version directory itself. For example, versions/&lt;id&gt;/main passes
    /// while versions/&lt;id&gt; fails. The target must also exist and must not be a reparse point.
    /// </summary>
    private static string PointerDirectory(string root, Dictionary<string,object> pointer, string field, string generationId) {
        string rel=GenerationPath.Relative(GenerationJson.String(pointer,field,true));
        string expectedPrefix=GenerationPath.Relative("versions/"+generationId);
        if(!rel.StartsWith(expectedPrefix+"\\",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ACTIVE_POINTER_SCOPE_INVALID:"+field);
        string dir=GenerationPath.UnderRoot(root,rel); if(!Directory.Exists(dir)) throw new InvalidDataException("ACTIVE_POINTER_TARGET_MISSING:"+field); if((File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("ACTIVE_POINTER_REPARSE_FORBIDDEN:"+field); return dir;
    }

    /// <summary>
    /// With no component references, there is nothing to project. Otherwise each runtime or images
    /// package's pointer field must exactly equal the path derived from its owning generation,
    /// which is its own generation when it has no reference.
    /// </summary>
    internal static void RequireSharedPointerProjection(
        Dictionary<string,object> pointer,
        GenerationPublication generation
    ) {
        if (generation.ComponentReferences.Count == 0) {
            return;
        }
        foreach (GenerationPackagePlan package in generation.VerifiedPackages) {
            if (package.Kind == "runtime" || package.Kind == "images") {
                GenerationComponentReference reference;
                // The result of TryGetValue is not checked. A missing entry leaves the reference
                // null, which selects the current generation as the owner.
                generation.ComponentReferences.TryGetValue(
                    package.Id,
                    out reference
                );
                string expectedRelative = GenerationComponentReferences.RelativePath(
                    package,
                    reference == null
                        ? generation.GenerationId
                        : reference.OwnerGenerationId
                );
                // This is a plain string comparison without path normalization, so separator or
                // case differences count as a mismatch.
                if (GenerationJson.String(pointer, package.Kind + "RelativePath", true) !=
                    expectedRelative) {
                    throw new InvalidDataException(
                        "GENERATION_COMPONENT_POINTER_MISMATCH:" + package.Kind
                    );
                }
            }
        }
    }

    /// <summary>
    /// Without a component reference for the kind, the directory must satisfy the version-scoped
    /// rule. With one, it lives in the owner's tree, so the pointer must carry the exact derived
    /// path and the directory is checked through RequireOwnedPlainDirectory.
    /// </summary>
    private static string ComponentPointerDirectory(
        string root,
        Dictionary<string,object> pointer,
        string generationId,
        GenerationPublication generation,
        string kind
    ) {
        string field = kind + "RelativePath";
        GenerationComponentReference reference =
            GenerationComponentReferences.ForKind(
                generation.ComponentReferences,
                generation.VerifiedPackages,
                kind
            );
        if (reference == null) {
            return PointerDirectory(root, pointer, field, generationId);
        }
        // The package is located by the reference's package id among the verified packages.
        GenerationPackagePlan package = generation.VerifiedPackages.Find(
            delegate(GenerationPackagePlan plan) {
                return plan.Id == reference.PackageId;
            }
        );
        string expectedRelative = GenerationComponentReferences.RelativePath(
            package,
            reference.OwnerGenerationId
        );
        if (GenerationJson.String(pointer, field, true) != expectedRelative) {
            throw new InvalidDataException(
                "GENERATION_COMPONENT_POINTER_MISMATCH:" + kind
            );
        }
        return GenerationPath.RequireOwnedPlainDirectory(
            root,
            expectedRelative,
            false
        );
    }

    /// <summary>
    /// Looks only for one fixed file name directly in the main directory and returns "" when it is
    /// absent, which the caller turns into ACTIVE_MAIN_EXECUTABLE_MISSING.
    /// </summary>
    private static string FindMainExecutable(string mainDir) {
        string preferred=Path.Combine(mainDir,"99模拟器.exe"); if(File.Exists(preferred)) return preferred;
        return "";
    }
}
