using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Holds no fields; every entry point ends in the ten-argument InspectCore, so the guard order is
/// the same for every caller.
/// </summary>
internal static class GenerationAuthority {
    /// <summary>
    /// Runs with runtime-log isolation on and no tree retention. When expectedExecutable is
    /// non-empty, it must resolve to the same full path as the discovered main executable, or the
    /// result is DIRECT_MAIN_BYPASS_BLOCKED after all other checks have passed.
    /// </summary>
    public static GenerationAuthorityDecision Inspect(string root, string expectedExecutable, bool verifyEveryFile, bool allowNoPointer) {
        // The four nulls mean that no non-terminal attempt is exempt, no pointer payload is
        // compared, and the pointer and receipt are read from disk rather than supplied detached.
        return InspectCore(root, expectedExecutable, verifyEveryFile, allowNoPointer, null, null, null, null);
    }

    // Component reuse needs every current package leaf. Retain the exact tree
    // snapshot validated here so reuse does not add a second eager SHA pass.
    internal static GenerationAuthorityDecision InspectForComponentReuse(string root) {
        // Passing retainReuseTree makes InspectCore hand the verified snapshot and
        // VerifiedPackages to the decision instead of disposing the snapshot in its finally block.
        // The snapshot is then left undisposed on the returned decision. Runtime-log isolation is
        // off here.
        return InspectCore(root, null, true, true, null, null, null, null, true, true);
    }

    // Observation must explain an authority fault without performing file I/O
    // proportional to the installed runtime or image payload. Policy::Launch
    // still retains the verify-every-file trust boundary; policy::Repair must
    // also complete its tree identity survey before constructing its plan.
    public static GenerationAuthorityDecision InspectForObservation(string root) {
        // With every flag false, packages are only metadata-checked through
        // ValidateMetadataFromAttempt, the log preservation step is skipped, and a root without a
        // pointer is never Allowed even though it still reports NO_ACTIVE_GENERATION.
        return InspectCore(root, null, false, false, null, null, null, null, false, false);
    }

    // Installer authority discovery still rejects every payload defect before
    // installation, while service/launcher starts can use lighter metadata
    // authority and leave bulk SHA verification to repair policy. Keeping one
    // entrypoint avoids divergent guard order.
    internal static GenerationAuthorityDecision InspectForInstallPreflight(string root) {
        // A first/no-active install has no packages to hash. Repair and the
        // launcher retain deep package verification before starting code.
        return InspectCore(root, null, false, true, null, null, null, null, false, false);
    }

    // Policy::Recover needs the occupied root's last known-good package
    // authority for one in-memory rebuild after ordinary activation/launch
    // rejects the pointer. The caller must have already proven that this
    // terminal attempt still owns the current pointer's bytes; no file from the
    // failed target is trusted, and v1.1.8's pointer-only fallback is never
    // upgraded into package authority by Recover.
    public static GenerationAuthorityDecision InspectRecoveryTarget(string root, string expectedPointerPayload, string ignoredNonTerminalAttemptId) {
        // A null or empty expectation becomes "" and turns on allowNoPointer. The check in
        // InspectCore then compares "" with any pointer that is present, so only an absent pointer
        // is accepted. A non-empty expectation must equal the on-disk bytes exactly, and if the
        // pointer is missing the result is RECOVERY_TARGET_POINTER_MISMATCH.
        return InspectCore(root, null, true, string.IsNullOrEmpty(expectedPointerPayload), ignoredNonTerminalAttemptId, expectedPointerPayload ?? "", null, null);
    }

    // Installer preflight must validate an idempotent install against the same
    // current active authority used by recover/launch, including the intended
    // update target while it remains the recorded publish authority.
    internal static GenerationAuthorityDecision InspectMaterialRetentionTarget(string root, string expectedPointerPayload, bool verifyEveryFile = true) {
        // The "" passed for the ignored attempt behaves like null, because InspectCore tests it
        // with string.IsNullOrEmpty, so every non-terminal attempt still blocks. Hashing every
        // file is the default but can be lowered by the caller.
        return InspectCore(root, null, verifyEveryFile, string.IsNullOrEmpty(expectedPointerPayload), "", expectedPointerPayload ?? "", null, null, false, false);
    }

    // Policy::Recover also validates the continuing installer's intended final
    // terminal authority while that installer retains the step lock. This
    // narrow variant exempts only the supplied non-terminal recovery attempt;
    // normal idle Recover still rejects every non-terminal attempt before this
    // helper is reached, so an unowned crash continues to fail closed.
    public static GenerationAuthorityDecision InspectDetachedRecoveryTarget(string root, string pointerPayload, string installReceiptPayload, string ignoredNonTerminalAttemptId, bool forInstallPreflight = false) {
        // Nulls are normalised to "" so the pairing test below sees only lengths.
        pointerPayload = pointerPayload ?? "";
        installReceiptPayload = installReceiptPayload ?? "";
        // Pointer and receipt must be both empty or both present. For example, a pointer payload
        // with an empty receipt throws here, before InspectCore, so the caller gets an exception
        // instead of a decision code.
        if ((pointerPayload.Length == 0) != (installReceiptPayload.Length == 0)) {
            throw new InvalidDataException("DETACHED_RECOVERY_AUTHORITY_PAIR_INCOMPLETE");
        }
        // The same payload is passed as both expected and detached, so the equality test in
        // InspectCore always passes and the real proof is the journal binding. Detached mode
        // passes null identities, so physical file identities are not compared. Install preflight
        // turns off full hashing and log isolation. An empty pair goes to the no-pointer branch as
        // an Allowed NO_ACTIVE_GENERATION unless legacy directories exist.
        return InspectCore(root, null, !forInstallPreflight, pointerPayload.Length == 0, ignoredNonTerminalAttemptId, pointerPayload, pointerPayload, installReceiptPayload, !forInstallPreflight, false);
    }

    private static GenerationAuthorityDecision InspectCore(string root, string expectedExecutable, bool verifyEveryFile, bool allowNoPointer, string ignoredNonTerminalAttemptId, string expectedPointerPayload, string detachedPointerPayload, string detachedInstallReceiptPayload) {
        // The short overload always isolates runtime logs and never retains the tree.
        return InspectCore(root, expectedExecutable, verifyEveryFile, allowNoPointer, ignoredNonTerminalAttemptId, expectedPointerPayload, detachedPointerPayload, detachedInstallReceiptPayload, true, false);
    }

    // `isolateRuntimeLogs` replaces only a plausible runtime Player.log. That
    // file is always rejected in Program Files, so observation can isolate it
    // without authenticating an additional unrelated package file.
    private static GenerationAuthorityDecision InspectCore(string root, string expectedExecutable, bool verifyEveryFile, bool allowNoPointer, string ignoredNonTerminalAttemptId, string expectedPointerPayload, string detachedPointerPayload, string detachedInstallReceiptPayload, bool isolateRuntimeLogs, bool retainReuseTree = false) {
        // The launcher fields start as empty strings so that every early return carries non-null
        // values.
        GenerationAuthorityDecision d = new GenerationAuthorityDecision();
        d.Root = GenerationPath.NormalizeRoot(root);
        d.LauncherRelativePath = "";
        d.LauncherSha256 = "";
        d.LauncherIdentity = "";
        // These calls run outside the try block, so a bad root throws to the caller instead of
        // becoming a code.
        GenerationPath.RequirePlainDirectory(d.Root);
        // The namespace is checked before the pointer: a retryable or corrupt namespace blocks
        // before any attempt or pointer is read.
        GenerationTransactionNamespaceInspection ns = GenerationJournal.InspectTransactionNamespace(d.Root);
        if (ns.Retryable) {
            d.Retryable = true;
            d.Code = "RECOVERY_RETRY_REQUIRED:" + ns.Code;
            return d;
        }
        if (ns.Corrupt) {
            d.Code = "CORRUPT_BLOCKED:TRANSACTIONS_AUTHORITY:" + ns.Code;
            return d;
        }
        if (ns.Exists) {
            // The loop stops at the first blocking attempt in the order ns.Attempts lists them,
            // and RecoveryId names that attempt's directory.
            foreach (string txDir in ns.Attempts) {
                GenerationAttemptInspection txInspection = GenerationJournal.Inspect(txDir);
                // A retryable attempt is reported before a corrupt one, and both are reported
                // before the terminal test.
                if (txInspection.Retryable) {
                    d.Retryable = true;
                    d.Code = "RECOVERY_RETRY_REQUIRED:" + Path.GetFileName(txDir) + ":" + txInspection.Code;
                    d.RecoveryId = Path.GetFileName(txDir);
                    return d;
                }
                if (txInspection.Corrupt) {
                    d.Code = "CORRUPT_BLOCKED:" + Path.GetFileName(txDir) + ":" + txInspection.Code;
                    d.RecoveryId = Path.GetFileName(txDir);
                    return d;
                }
                // An open attempt passes only when its directory name equals
                // ignoredNonTerminalAttemptId ordinally. For example, with the id "ab…" exempt,
                // any other open attempt yields RECOVERY_REQUIRED:<name>:<LastState>.
                if (!txInspection.Terminal &&
                    (string.IsNullOrEmpty(ignoredNonTerminalAttemptId) ||
                     !string.Equals(Path.GetFileName(txDir), ignoredNonTerminalAttemptId, StringComparison.Ordinal))) {
                    d.Code = "RECOVERY_REQUIRED:" + Path.GetFileName(txDir) + ":" + txInspection.LastState;
                    d.RecoveryId = Path.GetFileName(txDir);
                    return d;
                }
            }
        }
        // The fixed pointer location is install\active-generation.json under the root.
        string pointer = Path.Combine(d.Root, "install", "active-generation.json");
        // In detached mode the pointer file is never opened; its bytes come from the caller.
        bool pointerDetached = detachedPointerPayload != null;
        // This starts true so that in detached mode the absence test below depends only on the
        // payload length.
        bool hasActivePointer = true;
        if (!pointerDetached) {
            try {
                // This payload is discarded; the pointer is read again inside the try block, and
                // the identity from that second read is the one checked.
                GenerationStagedText pointerText;
                // Reject only a genuinely absent final leaf. Every other name
                // form/access failure is inspected by the shared Win32 object
                // path below so retries and corruption remain typed.
                hasActivePointer = GenerationDurableFile.TryReadImmutableText(pointer, out pointerText);
            } catch (InvalidDataException) {
                // InvalidDataException from the read means the name exists but is not a plain
                // file, which blocks permanently.
                d.Code = "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:ACTIVE_POINTER_PATH_NOT_FILE";
                return d;
            } catch (UnauthorizedAccessException) {
                // An authored follow-up ACL deny/restore race is transient to
                // the same reparse-safe installer/repair policy used for an
                // already-open name rather than corrupting authority.
                d.Retryable = true;
                d.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
                return d;
            } catch (IOException) {
                d.Retryable = true;
                d.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
                return d;
            }
        }
        // This branch handles "no active pointer": an empty detached payload or a missing pointer
        // file.
        if ((pointerDetached && detachedPointerPayload.Length == 0) || (!pointerDetached && !hasActivePointer)) {
            // A caller that expected specific bytes cannot accept their absence.
            if (expectedPointerPayload != null && expectedPointerPayload.Length > 0) {
                d.Allowed = false;
                d.Code = "RECOVERY_TARGET_POINTER_MISMATCH";
                return d;
            }
            // Any of main, runtime or images directly under the root counts as the legacy layout,
            // and that blocks even when absence is allowed.
            bool legacyAtRoot = Directory.Exists(Path.Combine(d.Root, "main")) || Directory.Exists(Path.Combine(d.Root, "runtime")) || Directory.Exists(Path.Combine(d.Root, "images"));
            d.LegacyLayout = legacyAtRoot;
            string receipt = Path.Combine(d.Root, "install", "receipt.json");
            // Detached recover always supplies a non-empty receipt payload; a
            // detached no-active target has neither authority and remains
            // inactive. Keep that preflight invariant without touching disk.
            bool activeInstallReceipt = pointerDetached && detachedInstallReceiptPayload.Length > 0;
            // Only the on-disk path reads receipt.json; its read failures map to codes the same
            // way as the pointer's.
            if (!pointerDetached) {
                try {
                    GenerationStagedText receiptText;
                    activeInstallReceipt = GenerationDurableFile.TryReadImmutableText(receipt, out receiptText);
                } catch (InvalidDataException) {
                    d.Code = "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:INSTALL_RECEIPT_PATH_NOT_FILE";
                    return d;
                } catch (UnauthorizedAccessException) {
                    d.Retryable = true;
                    d.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
                    return d;
                } catch (IOException) {
                    d.Retryable = true;
                    d.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
                    return d;
                }
            }
            // Legacy layout takes precedence over a stray receipt when the code is chosen. For
            // example, with no pointer, a receipt present and no legacy directories, Allowed is
            // false and the code is INSTALL_RECEIPT_WITHOUT_POINTER. With no receipt, Allowed
            // follows allowNoPointer.
            d.Allowed = allowNoPointer && !legacyAtRoot && !activeInstallReceipt;
            d.Code = legacyAtRoot ? "LEGACY_LAYOUT" : (activeInstallReceipt ? "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:INSTALL_RECEIPT_WITHOUT_POINTER" : "NO_ACTIVE_GENERATION");
            // Payload and identity fields are set to "" so callers can compare them without null
            // checks.
            d.PointerPayload = "";
            d.PointerIdentity = "";
            d.InstallReceiptPayload = "";
            d.InstallReceiptSha256 = "";
            d.InstallReceiptIdentity = "";
            return d;
        }
        // This is disposed in the finally block unless it is handed to the decision for reuse.
        GenerationTree.Snapshot retainedTree = null;
        try {
            string pointerRaw;
            string pointerIdentity = "";
            if (pointerDetached) {
                pointerRaw = detachedPointerPayload;
            } else {
                GenerationStagedText pointerSnapshot;
                // If the pointer disappears between the first and second reads, it is treated as a
                // changed object and blocks as corrupt.
                if (!GenerationDurableFile.TryReadImmutableText(pointer, out pointerSnapshot)) {
                    throw new InvalidDataException("ACTIVE_POINTER_OBJECT_CHANGED");
                }
                pointerRaw = pointerSnapshot.Payload;
                pointerIdentity = pointerSnapshot.Identity;
            }
            // Comparison is ordinal and byte-exact; an empty expectation rejects any pointer that
            // is present.
            if (expectedPointerPayload != null && !string.Equals(pointerRaw, expectedPointerPayload, StringComparison.Ordinal)) {
                throw new InvalidDataException("RECOVERY_TARGET_POINTER_MISMATCH");
            }
            // The pointer is parsed and re-serialised, and the text must round-trip unchanged. A
            // whitespace or key-order variant is rejected, so one set of bytes has one hash that
            // can match the journal.
            Dictionary<string, object> pointerDict = GenerationJson.ParseObject(pointerRaw);
            if (!string.Equals(pointerRaw, GenerationJson.Canonical(pointerDict), StringComparison.Ordinal)) {
                throw new InvalidDataException("ACTIVE_POINTER_NONCANONICAL");
            }
            // Only schemaVersion 1 with recordKind "active_generation" is accepted.
            if (GenerationJson.Integer(pointerDict, "schemaVersion") != 1 || !string.Equals(GenerationJson.String(pointerDict, "recordKind", true), "active_generation", StringComparison.Ordinal)) {
                throw new InvalidDataException("ACTIVE_POINTER_SCHEMA_INVALID");
            }
            string id = GenerationJson.String(pointerDict, "generationId", true);
            // The id must be "sha256-" followed by 64 lowercase hex digits, 71 characters in all.
            // This keeps the versions/<id> path built next to a single plain segment.
            if (!Regex.IsMatch(id, "^sha256-[0-9a-f]{64}$", RegexOptions.CultureInvariant)) {
                throw new InvalidDataException("ACTIVE_GENERATION_ID_INVALID");
            }
            string genDir = GenerationPath.UnderRoot(d.Root, "versions/" + id);
            // The manifest path must equal versions/<id>/generation-manifest.json once both sides
            // are normalised, compared without regard to case.
            if (!string.Equals(GenerationPath.Relative(GenerationJson.String(pointerDict, "generationManifestRelativePath", true)), GenerationPath.Relative("versions/" + id + "/generation-manifest.json"), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("ACTIVE_MANIFEST_PATH_INVALID");
            }
            // The manifest hash is taken from the pointer; tree verification and the journal
            // binding both check it.
            string manifestSha = GenerationJson.String(pointerDict, "generationManifestSha256", true);
            string pointerLauncherRaw = GenerationJson.String(pointerDict, "launcherRelativePath", false);
            string pointerLauncherSha = GenerationJson.String(pointerDict, "launcherSha256", false);
            bool pointerLauncherPresent = pointerLauncherRaw.Length > 0;
            // v1.1.8 schema-1 active pointers have no launcher fields; a partial
            // field pair is corruption rather than either layout.
            if (pointerLauncherRaw.Length == 0 != (pointerLauncherSha.Length == 0)) {
                throw new InvalidDataException("ACTIVE_LAUNCHER_POINTER_FIELDS_INCOMPLETE");
            }
            // Isolation runs only when a log is present and the caller allowed it.
            bool runtimeLogMobility = GenerationRuntimeLogIsolation.HasLog(genDir) && isolateRuntimeLogs;
            if (runtimeLogMobility) {
                // Before the log is moved, a light verification, with launcher, receipt and
                // journal binding, proves authority. The log is touched only after that, and the
                // full check below runs afterwards.
                GenerationPublication preRepairVerified = pointerLauncherRaw.Length == 0 ? GenerationTree.Verify(genDir, id, manifestSha, false) : GenerationTree.VerifyWithLauncher(genDir, id, manifestSha, false);
                if (pointerLauncherPresent) {
                    string expectedLauncherPath = "versions/" + id + "/" + preRepairVerified.LauncherRelativePath;
                    if (!string.Equals(pointerLauncherRaw, expectedLauncherPath, StringComparison.Ordinal) ||
                        !string.Equals(pointerLauncherSha, preRepairVerified.LauncherSha256, StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("ACTIVE_GENERATION_LAUNCHER_BINDING_INVALID");
                    }
                }
                string receiptRaw;
                string receiptIdentity;
                if (pointerDetached) {
                    receiptRaw = detachedInstallReceiptPayload;
                    receiptIdentity = "";
                    GenerationInstallReceipt.VerifyPayload(pointerDict, receiptRaw);
                } else {
                    receiptRaw = GenerationInstallReceipt.ReadVerifiedPayload(d.Root, pointerDict, out receiptIdentity);
                }
                GenerationAttemptInspection repairAttempt = VerifyPublishedAttemptBinding(d.Root, pointerDict, pointerRaw, manifestSha, GenerationHash.Text(receiptRaw), pointerDetached ? null : pointerIdentity, pointerDetached ? null : receiptIdentity);
                // The main directory must be exactly <genDir>\main before logs are moved out of
                // it.
                if (!string.Equals(PointerDirectory(d.Root, pointerDict, "mainRelativePath", id), Path.Combine(genDir, "main"), StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("RUNTIME_LOG_APP_SCOPE_INVALID");
                }
                GenerationRuntimeLogIsolation.PreserveFromVerifiedAuthority(d.Root, genDir, id, manifestSha, repairAttempt);
            }
            // The leased variants with "active-authority" hash every file; the plain variants pass
            // false. The launcher variants are used when the pointer names a launcher.
            GenerationPublication generation = pointerLauncherRaw.Length == 0
                ? (verifyEveryFile ? GenerationTree.VerifyLeased(genDir, id, manifestSha, null, "active-authority") : GenerationTree.Verify(genDir, id, manifestSha, false))
                : (verifyEveryFile ? GenerationTree.VerifyLeasedWithLauncher(genDir, id, manifestSha, null, "active-authority") : GenerationTree.VerifyWithLauncher(genDir, id, manifestSha, false));
            // The expected launcher path joins "versions/<id>/" with the manifest's launcher path,
            // compared ordinally; the hash is compared without regard to case. For example, a
            // manifest path "bin/l.exe" must appear in the pointer as
            // "versions/sha256-<hex>/bin/l.exe".
            if (pointerLauncherPresent) {
                string expectedLauncherPath = "versions/" + id + "/" + generation.LauncherRelativePath;
                if (!string.Equals(pointerLauncherRaw, expectedLauncherPath, StringComparison.Ordinal) ||
                    !string.Equals(pointerLauncherSha, generation.LauncherSha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("ACTIVE_GENERATION_LAUNCHER_BINDING_INVALID");
                }
            }
            // The snapshot is captured right after verification so the finally block disposes it
            // even if a later check throws.
            retainedTree = generation.TreeSnapshot;
            RequireSharedPointerProjection(pointerDict, generation);
            string receiptPayload;
            string receiptIdentityValue;
            if (pointerDetached) {
                receiptPayload = detachedInstallReceiptPayload;
                receiptIdentityValue = "";
                // A detached receipt is checked against the pointer in memory, and no receipt
                // identity exists.
                GenerationInstallReceipt.VerifyPayload(pointerDict, receiptPayload);
            } else {
                receiptPayload = GenerationInstallReceipt.ReadVerifiedPayload(d.Root, pointerDict, out receiptIdentityValue);
            }
            // The receipt's text hash is what the terminal journal receipt must record.
            string receiptSha = GenerationHash.Text(receiptPayload);
            GenerationAttemptInspection publishAttempt = VerifyPublishedAttemptBinding(d.Root, pointerDict, pointerRaw, manifestSha, receiptSha, pointerDetached ? null : pointerIdentity, pointerDetached ? null : receiptIdentityValue);
            string mainDir = PointerDirectory(d.Root, pointerDict, "mainRelativePath", id);
            // Runtime and images may live under another owner generation when a component
            // reference exists; main is always scoped to this generation.
            string runtimeDir = ComponentPointerDirectory(d.Root, pointerDict, id, generation, "runtime");
            string imagesDir = ComponentPointerDirectory(d.Root, pointerDict, id, generation, "images");
            // An empty return means the fixed executable is absent.
            string exe = FindMainExecutable(mainDir);
            if (exe.Length == 0) {
                throw new InvalidDataException("ACTIVE_MAIN_EXECUTABLE_MISSING");
            }
            // genDir is stripped from the path as a prefix. For example, genDir
            // C:\R\versions\sha256-x and exe C:\R\versions\sha256-x\main\<exe> give main\<exe>.
            string exeRel = exe.Substring(genDir.TrimEnd('\\').Length).TrimStart('\\');
            string exeSha = GenerationTree.FindRecordedFileSha(genDir, exeRel);
            // The executable is hashed even in light mode. A missing recorded hash counts as a
            // mismatch.
            if (exeSha.Length == 0 || !string.Equals(exeSha, GenerationHash.File(exe), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("ACTIVE_MAIN_EXECUTABLE_HASH_MISMATCH");
            }
            // Full mode verifies packages against the publish attempt using the retained snapshot,
            // then requires that the snapshot is still current, catching changes made during
            // verification. Light mode checks metadata only.
            if (verifyEveryFile) {
                GenerationPackageAuthority.VerifyFromAttempt(genDir, publishAttempt, retainedTree);
                GenerationTree.RequireSnapshotCurrent(retainedTree, null, "active-authority");
            } else {
                GenerationPackageAuthority.ValidateMetadataFromAttempt(genDir, publishAttempt);
            }
            // Full paths are compared without regard to case, so a different spelling of the same
            // path still matches.
            if (!string.IsNullOrEmpty(expectedExecutable) && !string.Equals(Path.GetFullPath(expectedExecutable), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("DIRECT_MAIN_BYPASS_BLOCKED");
            }
            d.Allowed = true;
            d.Code = "ACTIVE_GENERATION_READY";
            d.GenerationId = id;
            d.GenerationDirectory = genDir;
            d.MainDirectory = mainDir;
            d.RuntimeDirectory = runtimeDir;
            d.ImagesDirectory = imagesDir;
            d.ComponentReferences = generation.ComponentReferences;
            d.MainExecutable = exe;
            // The pointer hash is taken from the raw canonical bytes, the same value the journal
            // binding compared.
            d.PointerSha256 = GenerationHash.Text(pointerRaw);
            d.ManifestSha256 = manifestSha;
            d.LauncherRelativePath = pointerLauncherRaw;
            d.LauncherSha256 = pointerLauncherSha;
            // The launcher identity comes from the verified tree, and only when the pointer names
            // a launcher.
            d.LauncherIdentity = pointerLauncherPresent ? generation.LauncherIdentity : "";
            d.PointerPayload = pointerRaw;
            d.PointerIdentity = pointerIdentity;
            d.InstallReceiptPayload = receiptPayload;
            d.InstallReceiptSha256 = receiptSha;
            d.InstallReceiptIdentity = receiptIdentityValue;
            // The snapshot is handed over and the local is cleared, so the finally block leaves it
            // undisposed for the caller.
            if (retainReuseTree) {
                d.ReuseTree = retainedTree;
                d.VerifiedPackages = generation.VerifiedPackages;
                retainedTree = null;
            }
            return d;
        } catch (FileNotFoundException) {
            d.Allowed = false;
            d.Code = "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:ACTIVE_AUTHORITY_OBJECT_CHANGED";
            return d;
        } catch (DirectoryNotFoundException) {
            d.Allowed = false;
            d.Code = "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:ACTIVE_AUTHORITY_OBJECT_CHANGED";
            return d;
        } catch (InvalidDataException ex) {
            d.Allowed = false;
            d.Code = "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:" + ex.Message;
            return d;
        } catch (UnauthorizedAccessException) {
            d.Allowed = false;
            d.Retryable = true;
            d.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
            return d;
        } catch (IOException ex) {
            d.Allowed = false;
            d.Retryable = true;
            // Runtime-log isolation is a pre-selection integrity
            // transaction. Its own typed marker must remain visible so the user
            // is told to retry that guarded retention step instead of being told
            // an arbitrary open/request leaf is the failing path.
            d.Code = ex.Message.StartsWith("RUNTIME_LOG_", StringComparison.Ordinal)
                ? "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY:" + ex.Message
                : "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
            return d;
        } catch (Exception ex) {
            d.Allowed = false;
            d.Code = "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:" + ex.Message;
            return d;
        } finally {
            // The snapshot is disposed on every path except a successful reuse handoff.
            if (retainedTree != null) {
                retainedTree.Dispose();
            }
        }
    }

    /// <summary>
    /// Validates the exact committed material named by already verified v2
    /// retention records. This intentionally does not select an active
    /// Generation: it proves the inactive receipt/journal/pointer triad for a
    /// later system-only rollback without becoming a second launch authority.
    /// </summary>
    internal static void VerifyHistoricalCommittedMaterial(string root, GenerationAttemptInspection inspection) {
        // The system integration protocol is inspected before any material is read from the
        // receipts.
        GenerationSystemIntegrationProtocol.Inspect(inspection, true);
        Dictionary<string, object> finalReceipt = inspection.LastReceipt;
        // The committed pointer comes from the final receipt and must be canonical and name this
        // same attempt.
        string pointerRaw = GenerationJson.String(finalReceipt, "newPointerPayload", true);
        Dictionary<string, object> pointer = GenerationJson.ParseObject(pointerRaw);
        if (GenerationJson.Canonical(pointer) != pointerRaw ||
            GenerationJson.String(pointer, "publishedAttemptId", true) != inspection.AttemptId) {
            throw new InvalidDataException("RETENTION_COMMITTED_POINTER_INVALID");
        }
        Dictionary<string, object> objects = GenerationJson.Object(finalReceipt, "objects");
        // The attempt is passed as pre-verified. The id check above guarantees a match, so the
        // journal is not read again. The identities come from the terminal objects, so the binding
        // compares journal records with each other, not with files on disk.
        VerifyPublishedAttemptBinding(
            root,
            pointer,
            pointerRaw,
            GenerationJson.String(pointer, "generationManifestSha256", true),
            GenerationJson.String(objects, "installReceiptSha256", true),
            GenerationJson.String(objects, "activePointerIdentity", true),
            GenerationJson.String(objects, "installReceiptIdentity", true),
            inspection);
        Dictionary<string, object> activatedObjects = null;
        Dictionary<string, object> publishIntentObjects = null;
        Dictionary<string, object> receiptIntentObjects = null;
        // If a state repeats, the later receipt overwrites the earlier one.
        foreach (Dictionary<string, object> receipt in inspection.Receipts) {
            string state = GenerationJson.String(receipt, "state", true);
            if (state == "CANDIDATE_READY") activatedObjects = GenerationJson.Object(receipt, "objects");
            if (state == "PUBLISH_INTENT") publishIntentObjects = GenerationJson.Object(receipt, "objects");
            if (state == "INSTALL_RECEIPT_INTENT") receiptIntentObjects = GenerationJson.Object(receipt, "objects");
        }
        if (activatedObjects == null || publishIntentObjects == null || receiptIntentObjects == null) {
            throw new InvalidDataException("RETENTION_COMMITTED_PUBLICATION_INCOMPLETE");
        }
        string adoption = GenerationJson.String(activatedObjects, "adoption", true);
        string versionDirectoryIdentity = GenerationJson.String(activatedObjects, "versionDirectoryIdentity", true);
        // `&&` binds tighter than `||`, so adoption must be one of the two values. The version
        // path, directory identity and pointer payload, hash and identity must then agree across
        // the activation, publish-intent, receipt-intent and terminal records. These `!=`
        // comparisons are ordinal and case-sensitive.
        if (adoption != "idempotent_existing" && adoption != "same_volume_directory_rename"
            || GenerationJson.String(activatedObjects, "versionPath", true) != "versions/" + GenerationJson.String(pointer, "generationId", true)
            || GenerationJson.String(objects, "versionDirectoryIdentity", true) != versionDirectoryIdentity
            || GenerationJson.String(publishIntentObjects, "expectedVersionIdentity", true) != versionDirectoryIdentity
            || GenerationJson.String(publishIntentObjects, "intendedPointerPayload", true) != pointerRaw
            || GenerationJson.String(publishIntentObjects, "intendedPointerSha256", true) != GenerationHash.Text(pointerRaw)
            || GenerationJson.String(publishIntentObjects, "intendedPointerIdentity", true) != GenerationJson.String(objects, "activePointerIdentity", true)
            || GenerationJson.String(receiptIntentObjects, "activePointerSha256", true) != GenerationHash.Text(pointerRaw)
            || GenerationJson.String(receiptIntentObjects, "activePointerIdentity", true) != GenerationJson.String(objects, "activePointerIdentity", true)) {
            throw new InvalidDataException("RETENTION_COMMITTED_PUBLICATION_MISMATCH");
        }
        // The receipt payload named in the intent is checked against the pointer. Its hash must
        // then match both the intent and the terminal record, and its identity must match as well.
        string receiptPayload = GenerationJson.String(receiptIntentObjects, "intendedInstallReceiptPayload", true);
        GenerationInstallReceipt.VerifyPayload(pointer, receiptPayload);
        if (GenerationJson.String(receiptIntentObjects, "intendedInstallReceiptSha256", true) != GenerationHash.Text(receiptPayload)
            || GenerationJson.String(objects, "installReceiptSha256", true) != GenerationHash.Text(receiptPayload)
            || GenerationJson.String(receiptIntentObjects, "intendedInstallReceiptIdentity", true) != GenerationJson.String(objects, "installReceiptIdentity", true)) {
            throw new InvalidDataException("RETENTION_COMMITTED_INSTALL_RECEIPT_MISMATCH");
        }
    }

    // Installer continues from its detached step token after its own owner
    // attempt has activated the physical publish lock. Historical ownership is
    // therefore required separately but with exactly the same receipt,
    // package/launcher identity, snapshot and material-binding proof used for
    // an ordinary committed attempt. A same-directory retry cannot become a
    // second owner or a forged ownership receipt.
    internal static void RequireComponentOwnerCommit(string root, GenerationComponentReference reference, string directoryIdentity) {
        // A retryable history throws IOException, while a missing or corrupt namespace throws
        // InvalidDataException.
        GenerationTransactionNamespaceInspection ns = GenerationJournal.InspectTransactionNamespace(root);
        if (ns.Retryable) throw new IOException("GENERATION_COMPONENT_OWNER_HISTORY_UNREADABLE");
        if (!ns.Exists || ns.Corrupt) throw new InvalidDataException("GENERATION_COMPONENT_OWNER_HISTORY_INVALID");
        string ownerPath = "versions/" + reference.OwnerGenerationId;
        // The first attempt that matches every filter wins, in the order ns.Attempts lists them.
        foreach (string txDir in ns.Attempts) {
            GenerationAttemptInspection txInspection = GenerationJournal.Inspect(txDir);
            if (txInspection.Retryable) throw new IOException("GENERATION_COMPONENT_OWNER_HISTORY_UNREADABLE");
            if (txInspection.Corrupt) throw new InvalidDataException("GENERATION_COMPONENT_OWNER_HISTORY_INVALID");
            // Only attempts that are terminal and COMMITTED can prove ownership.
            if (!txInspection.Terminal || txInspection.LastState != "COMMITTED") continue;
            if (GenerationJson.String(txInspection.LastReceipt, "manifestSha256", false) != reference.OwnerManifestSha256) continue;
            // List.Find returns the first CANDIDATE_READY receipt, or null if there is none.
            Dictionary<string, object> activation = txInspection.Receipts.Find(delegate(Dictionary<string, object> receipt) {
                return GenerationJson.String(receipt, "state", true) == "CANDIDATE_READY";
            });
            if (activation == null) continue;
            Dictionary<string, object> activationObjects = GenerationJson.Object(activation, "objects");
            // Only a same_volume_directory_rename adoption counts here; idempotent_existing is
            // accepted by VerifyHistoricalCommittedMaterial but not for ownership. The directory
            // identity must equal the one supplied.
            if (GenerationJson.String(activationObjects, "versionPath", true) != ownerPath
                || GenerationJson.String(activationObjects, "versionDirectoryIdentity", true) != directoryIdentity
                || GenerationJson.String(activationObjects, "adoption", true) != "same_volume_directory_rename") continue;
            // A failure here propagates, so a matching but inconsistent attempt throws instead of
            // letting the loop try the next attempt.
            VerifyHistoricalCommittedMaterial(root, txInspection);
            return;
        }
        throw new InvalidDataException("GENERATION_COMPONENT_OWNER_COMMIT_MISSING");
    }

    private static GenerationAttemptInspection VerifyPublishedAttemptBinding(string root, Dictionary<string, object> pointer, string pointerRaw, string manifestSha, string installReceiptSha, string pointerIdentity, string installReceiptIdentity, GenerationAttemptInspection preverified = null) {
        string publishAttemptId = GenerationJson.String(pointer, "publishedAttemptId", true);
        // The attempt id must be exactly 32 lowercase hex digits before it is used as a path
        // segment.
        if (!Regex.IsMatch(publishAttemptId, "^[0-9a-f]{32}$", RegexOptions.CultureInvariant)) {
            throw new InvalidDataException("ACTIVE_POINTER_PUBLISH_ATTEMPT_INVALID");
        }
        string publishAttemptDir = GenerationPath.UnderRoot(root, "install/transactions/" + publishAttemptId);
        if (!Directory.Exists(publishAttemptDir)) {
            throw new InvalidDataException("ACTIVE_POINTER_PUBLISH_ATTEMPT_INVALID");
        }
        // The pre-verified inspection is reused only when its id matches; otherwise the journal is
        // read from disk.
        GenerationAttemptInspection publishAttempt = preverified != null
            && string.Equals(preverified.AttemptId, publishAttemptId, StringComparison.Ordinal)
            ? preverified
            : GenerationJournal.Inspect(publishAttemptDir);
        // A retryable journal throws IOException, which InspectCore reports as transient.
        if (publishAttempt.Retryable) {
            throw new IOException("PUBLISHED_ATTEMPT_IO_TRANSIENT");
        }
        if (publishAttempt.Corrupt || !publishAttempt.Terminal || !string.Equals(publishAttempt.LastState, "COMMITTED", StringComparison.Ordinal)) {
            throw new InvalidDataException("ACTIVE_POINTER_PUBLISH_ATTEMPT_INVALID");
        }
        GenerationSystemIntegrationPlan systemIntegrationPlan = GenerationSystemIntegrationPlan.FromCommon(
            GenerationJournal.CommonFrom(publishAttempt.LastReceipt), false);
        // Protocol inspection runs only when the common record yields a system-integration plan.
        if (systemIntegrationPlan != null) GenerationSystemIntegrationProtocol.Inspect(publishAttempt, true);
        Dictionary<string, object> publishReceipt = publishAttempt.LastReceipt;
        Dictionary<string, object> terminalObjects = GenerationJson.Object(publishReceipt, "objects");
        string pointerSha = GenerationHash.Text(pointerRaw);
        // The terminal receipt must record the exact pointer bytes, their hash twice, the manifest
        // hash and the receipt hash. Text is compared ordinally and hashes without regard to case.
        if (!string.Equals(GenerationJson.String(publishReceipt, "newPointerPayload", true), pointerRaw, StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(publishReceipt, "newPointerSha256", true), pointerSha, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(publishReceipt, "manifestSha256", true), manifestSha, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(terminalObjects, "activePointerSha256", true), pointerSha, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(terminalObjects, "installReceiptSha256", true), installReceiptSha, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("ACTIVE_POINTER_RECEIPT_BINDING_INVALID");
        }
        Dictionary<string, object> publishIntentObjects = null;
        Dictionary<string, object> publishedObjects = null;
        Dictionary<string, object> receiptReady = null;
        // The else-if chain keeps the last receipt of each state.
        foreach (Dictionary<string, object> receipt in publishAttempt.Receipts) {
            string state = GenerationJson.String(receipt, "state", true);
            if (state == "PUBLISH_INTENT") publishIntentObjects = GenerationJson.Object(receipt, "objects");
            else if (state == "PUBLISHED") publishedObjects = GenerationJson.Object(receipt, "objects");
            else if (state == "INSTALL_RECEIPT_READY") receiptReady = GenerationJson.Object(receipt, "objects");
        }
        string pointerLauncherPath = GenerationJson.String(pointer, "launcherRelativePath", false);
        string pointerLauncherSha = GenerationJson.String(pointer, "launcherSha256", false);
        bool expectsLauncherTransaction = GenerationLauncherPointerSwitch.HasIntent(publishIntentObjects);
        // A pointer that names a launcher requires a launcher switch in the publish intent, and a
        // pointer without one must have none.
        if ((pointerLauncherPath.Length > 0) != expectsLauncherTransaction) {
            throw new InvalidDataException("ACTIVE_LAUNCHER_TRANSACTION_MODE_MISMATCH");
        }
        if (expectsLauncherTransaction) {
            if (publishedObjects == null) {
                throw new InvalidDataException("ACTIVE_LAUNCHER_PUBLISHED_EVIDENCE_MISSING");
            }
            // Active and fallback launcher records must each be identical across terminal,
            // published and intent objects.
            RequireLauncherJournalRecord(terminalObjects, "launcherActive", publishedObjects, "publishedLauncherActive", publishIntentObjects, "launcherNewActive");
            RequireLauncherJournalRecord(terminalObjects, "launcherFallback", publishedObjects, "publishedLauncherFallback", publishIntentObjects, "launcherDesiredFallback");
            // The launcher target in the terminal record must match the pointer's path and hash
            // and the identity from the intent.
            if (!string.Equals(GenerationJson.String(terminalObjects, "launcherActiveTargetRelativePath", true), pointerLauncherPath, StringComparison.Ordinal)
                || !string.Equals(GenerationJson.String(terminalObjects, "launcherActiveTargetSha256", true), pointerLauncherSha, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GenerationJson.String(terminalObjects, "launcherActiveTargetIdentity", true), GenerationJson.String(publishIntentObjects, "generationLauncherIdentity", true), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("ACTIVE_LAUNCHER_TERMINAL_BINDING_INVALID");
            }
        }
        // Identities are null only in detached mode, which skips these physical checks.
        if (pointerIdentity != null) {
            if (publishedObjects == null || !string.Equals(GenerationJson.String(publishedObjects, "activePointerIdentity", true), pointerIdentity, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("ACTIVE_POINTER_PHYSICAL_IDENTITY_MISMATCH");
            }
            if (receiptReady == null || !string.Equals(GenerationJson.String(receiptReady, "installReceiptIdentity", true), installReceiptIdentity, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("INSTALL_RECEIPT_PHYSICAL_IDENTITY_MISMATCH");
            }
        }
        return publishAttempt;
    }

    // The canonical pointer and terminal v2 receipt represent one authority:
    // every launcher byte/path field must be exactly equal to the immutable
    // commit intent and physical publication evidence. No field is derived by
    // reconciling a mutable launcher file with the two adjacent objects.
    private static void RequireLauncherJournalRecord(Dictionary<string, object> terminalObjects, string terminalPrefix, Dictionary<string, object> publishedObjects, string publishedPrefix, Dictionary<string, object> intentObjects, string intentPrefix) {
        // Path and payload fields are compared ordinally, while hash and identity fields ignore
        // case. For example, "launcherActive" plus "Sha256" is checked against
        // publishedLauncherActiveSha256 and launcherNewActiveSha256.
        string[] textFields = new string[] { "Payload", "TargetRelativePath" };
        string[] hashFields = new string[] { "Sha256", "Identity", "TargetSha256", "TargetIdentity" };
        foreach (string suffix in textFields) {
            string expected = GenerationJson.String(intentObjects, intentPrefix + suffix, true);
            if (!string.Equals(GenerationJson.String(terminalObjects, terminalPrefix + suffix, true), expected, StringComparison.Ordinal)
                || !string.Equals(GenerationJson.String(publishedObjects, publishedPrefix + suffix, true), expected, StringComparison.Ordinal)) {
                throw new InvalidDataException("ACTIVE_LAUNCHER_JOURNAL_BINDING_INVALID:" + terminalPrefix + suffix);
            }
        }
        foreach (string suffix in hashFields) {
            string expected = GenerationJson.String(intentObjects, intentPrefix + suffix, true);
            if (!string.Equals(GenerationJson.String(terminalObjects, terminalPrefix + suffix, true), expected, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(GenerationJson.String(publishedObjects, publishedPrefix + suffix, true), expected, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("ACTIVE_LAUNCHER_JOURNAL_BINDING_INVALID:" + terminalPrefix + suffix);
            }
        }
    }

    /// <summary>
    /// Resolves a pointer directory field that must lie strictly inside this generation.
    /// </summary>
    private static string PointerDirectory(string root, Dictionary<string, object> pointer, string field, string generationId) {
        string relative = GenerationPath.Relative(GenerationJson.String(pointer, field, true));
        string expectedPrefix = GenerationPath.Relative("versions/" + generationId);
        // The backslash after the prefix rejects both the generation directory itself and a
        // sibling such as versions\<id>x.
        if (!relative.StartsWith(expectedPrefix + "\\", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("ACTIVE_POINTER_SCOPE_INVALID:" + field);
        }
        string dir = GenerationPath.UnderRoot(root, relative);
        if (!Directory.Exists(dir)) {
            throw new InvalidDataException("ACTIVE_POINTER_TARGET_MISSING:" + field);
        }
        // A directory that is a reparse point is rejected even when it exists.
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) {
            throw new InvalidDataException("ACTIVE_POINTER_REPARSE_FORBIDDEN:" + field);
        }
        return dir;
    }

    /// <summary>
    /// Returns early when there are no component references. Otherwise each runtime or images
    /// package's pointer path must equal the path computed for its owner generation. A missing
    /// reference leaves the variable null, and the generation's own id is used instead.
    /// </summary>
    internal static void RequireSharedPointerProjection(Dictionary<string, object> pointer, GenerationPublication generation) {
        if (generation.ComponentReferences.Count == 0) return;
        foreach (GenerationPackagePlan plan in generation.VerifiedPackages) {
            if (plan.Kind == "runtime" || plan.Kind == "images") {
                GenerationComponentReference reference;
                generation.ComponentReferences.TryGetValue(plan.Id, out reference);
                string expected = GenerationComponentReferences.RelativePath(plan, reference == null ? generation.GenerationId : reference.OwnerGenerationId);
                if (GenerationJson.String(pointer, plan.Kind + "RelativePath", true) != expected) throw new InvalidDataException("GENERATION_COMPONENT_POINTER_MISMATCH:" + plan.Kind);
            }
        }
    }

    /// <summary>
    /// Without a component reference, the directory resolves inside this generation like main. With
    /// one, the pointer field must equal the owner-relative path, and that path must be an owned
    /// plain directory.
    /// </summary>
    private static string ComponentPointerDirectory(string root, Dictionary<string, object> pointer, string generationId, GenerationPublication generation, string kind) {
        string field = kind + "RelativePath";
        GenerationComponentReference reference = GenerationComponentReferences.ForKind(generation.ComponentReferences, generation.VerifiedPackages, kind);
        if (reference == null) return PointerDirectory(root, pointer, field, generationId);
        string expected = GenerationComponentReferences.RelativePath(generation.VerifiedPackages.Find(delegate(GenerationPackagePlan plan) { return plan.Id == reference.PackageId; }), reference.OwnerGenerationId);
        if (GenerationJson.String(pointer, field, true) != expected) throw new InvalidDataException("GENERATION_COMPONENT_POINTER_MISMATCH:" + kind);
        return GenerationPath.RequireOwnedPlainDirectory(root, expected, false);
    }

    /// <summary>
    /// Only the fixed executable name in the main directory is accepted; an empty result makes the
    /// caller block with ACTIVE_MAIN_EXECUTABLE_MISSING.
    /// </summary>
    private static string FindMainExecutable(string mainDir) {
        string expected = Path.Combine(mainDir, "99模拟器.exe");
        if (File.Exists(expected)) {
            return expected;
        }
        return "";
    }
}
