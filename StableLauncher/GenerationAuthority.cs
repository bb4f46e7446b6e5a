/*
 * Decides whether an install root has a verified active generation and reports the outcome through
 * a GenerationAuthorityDecision whose Code, Allowed and Retryable fields describe it, instead of
 * throwing for most failures. The three public entry points all feed InspectCore. InspectCore
 * first scans the transaction journal namespace and each attempt in it. It then reads the active
 * pointer, either from disk or from payloads the caller supplies. Finally it checks, in order, the
 * pointer's canonical form, its schema, the generation tree, the install receipt, the publishing
 * attempt and the main executable. VerifyPublishedAttemptBinding ties the pointer and receipt to a
 * committed journal attempt, and PointerDirectory keeps each named directory inside its own
 * generation folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

internal static class GenerationAuthority
{
    /// <summary>
    /// Launch-time check. When expectedExecutable is non-empty, it must resolve to the same file as
    /// the main executable that is found. allowNoPointer decides whether a root with no pointer and
    /// no receipt counts as allowed. No attempt is ignored, and the pointer text is not compared
    /// with any expected value.
    /// </summary>
    public static GenerationAuthorityDecision Inspect(string root, string expectedExecutable, bool verifyEveryFile, bool allowNoPointer)
    {
        return InspectCore(root, expectedExecutable, verifyEveryFile, allowNoPointer, null, null, null, null);
    }

    /// <summary>
    /// Always verifies every file. A null expectation becomes "", so the ordinal check in
    /// InspectCore still runs: with an empty expectation, any pointer that exists with non-empty
    /// text ends as CORRUPT_BLOCKED:ACTIVE_AUTHORITY:RECOVERY_TARGET_POINTER_MISMATCH. The named
    /// attempt may stay non-terminal without blocking the result.
    /// </summary>
    public static GenerationAuthorityDecision InspectRecoveryTarget(string root, string expectedPointerPayload, string ignoredNonTerminalAttemptId)
    {
        return InspectCore(
            root,
            null,
            true,
            string.IsNullOrEmpty(expectedPointerPayload),
            ignoredNonTerminalAttemptId,
            expectedPointerPayload ?? "",
            null,
            null);
    }

    public static GenerationAuthorityDecision InspectDetachedRecoveryTarget(
        string root,
        string pointerPayload,
        string installReceiptPayload,
        string ignoredNonTerminalAttemptId)
    {
        pointerPayload = pointerPayload ?? "";
        installReceiptPayload = installReceiptPayload ?? "";
        // The two payloads must both be empty or both be non-empty. A pointer without a receipt,
        // or the reverse, throws here instead of returning a decision.
        if ((pointerPayload.Length == 0) != (installReceiptPayload.Length == 0))
        {
            throw new InvalidDataException("DETACHED_RECOVERY_AUTHORITY_PAIR_INCOMPLETE");
        }

        // The pointer text is passed both as the expected payload and as the detached payload, so
        // the equality check always holds. The on-disk pointer and receipt are never read.
        // Physical identity checks are skipped because null identities are passed on.
        return InspectCore(
            root,
            null,
            true,
            pointerPayload.Length == 0,
            ignoredNonTerminalAttemptId,
            pointerPayload,
            pointerPayload,
            installReceiptPayload);
    }

    /// <summary>
    /// The first check that fails sets Code and returns, so later checks never run. Exceptions from
    /// root normalization and namespace inspection happen before the try block and reach the
    /// caller.
    /// </summary>
    private static GenerationAuthorityDecision InspectCore(
        string root,
        string expectedExecutable,
        bool verifyEveryFile,
        bool allowNoPointer,
        string ignoredNonTerminalAttemptId,
        string expectedPointerPayload,
        string detachedPointerPayload,
        string detachedInstallReceiptPayload)
    {
        var decision = new GenerationAuthorityDecision();
        decision.Root = GenerationPath.NormalizeRoot(root);
        GenerationPath.RequirePlainDirectory(decision.Root);

        GenerationTransactionNamespaceInspection namespaceInspection =
            GenerationJournal.InspectTransactionNamespace(decision.Root);
        // A retryable namespace is tested before a corrupt one, so a namespace that is both
        // reports retry.
        if (namespaceInspection.Retryable)
        {
            decision.Retryable = true;
            decision.Code = "RECOVERY_RETRY_REQUIRED:" + namespaceInspection.Code;
            return decision;
        }

        if (namespaceInspection.Corrupt)
        {
            decision.Code = "CORRUPT_BLOCKED:TRANSACTIONS_AUTHORITY:" + namespaceInspection.Code;
            return decision;
        }

        if (namespaceInspection.Exists)
        {
            // Attempts are visited in the order the namespace inspection returns them. The first
            // retryable, corrupt or non-terminal attempt stops the scan, and its folder name
            // becomes RecoveryId, which GenerationBootstrap uses to look up a coordinator.
            foreach (string attempt in namespaceInspection.Attempts)
            {
                GenerationAttemptInspection inspection = GenerationJournal.Inspect(attempt);
                if (inspection.Retryable)
                {
                    decision.Retryable = true;
                    decision.Code = "RECOVERY_RETRY_REQUIRED:" +
                        Path.GetFileName(attempt) + ":" + inspection.Code;
                    decision.RecoveryId = Path.GetFileName(attempt);
                    return decision;
                }

                if (inspection.Corrupt)
                {
                    decision.Code = "CORRUPT_BLOCKED:" +
                        Path.GetFileName(attempt) + ":" + inspection.Code;
                    decision.RecoveryId = Path.GetFileName(attempt);
                    return decision;
                }

                if (!inspection.Terminal)
                {
                    // Only a non-terminal attempt can be skipped, and only when its folder name
                    // matches ignoredNonTerminalAttemptId by ordinal comparison. Retryable or
                    // corrupt attempts block even if they carry that id.
                    if (string.IsNullOrEmpty(ignoredNonTerminalAttemptId) ||
                        !string.Equals(
                            Path.GetFileName(attempt),
                            ignoredNonTerminalAttemptId,
                            StringComparison.Ordinal))
                    {
                        decision.Code = "RECOVERY_REQUIRED:" + Path.GetFileName(attempt) +
                            ":" + inspection.LastState;
                        decision.RecoveryId = Path.GetFileName(attempt);
                        return decision;
                    }
                }
            }
        }

        string pointerPath = Path.Combine(decision.Root, "install", "active-generation.json");
        bool hasDetachedAuthority = detachedPointerPayload != null;
        // Starts true so detached mode skips the disk probe. In that mode the emptiness test below
        // decides whether a pointer is present.
        bool pointerExists = true;
        if (!hasDetachedAuthority)
        {
            try
            {
                GenerationStagedText pointerProbe;
                // This probe only establishes whether the pointer exists. The payload and identity
                // are read again inside the main try block.
                pointerExists = GenerationDurableFile.TryReadImmutableText(pointerPath, out pointerProbe);
            }
            catch (InvalidDataException)
            {
                decision.Code = "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:ACTIVE_POINTER_PATH_NOT_FILE";
                return decision;
            }
            catch (UnauthorizedAccessException)
            {
                decision.Retryable = true;
                decision.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
                return decision;
            }
            catch (IOException)
            {
                decision.Retryable = true;
                decision.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
                return decision;
            }
        }

        if ((hasDetachedAuthority && detachedPointerPayload.Length == 0) ||
            (!hasDetachedAuthority && !pointerExists))
        {
            // A caller that expected a specific pointer gets a mismatch when none exists. This
            // code has no CORRUPT_BLOCKED prefix.
            if (expectedPointerPayload != null && expectedPointerPayload.Length > 0)
            {
                decision.Allowed = false;
                decision.Code = "RECOVERY_TARGET_POINTER_MISMATCH";
                return decision;
            }

            // Any one of these three top-level folders marks the root as using the legacy layout.
            bool legacy = Directory.Exists(Path.Combine(decision.Root, "main")) ||
                Directory.Exists(Path.Combine(decision.Root, "runtime")) ||
                Directory.Exists(Path.Combine(decision.Root, "images"));
            decision.LegacyLayout = legacy;
            string receiptPath = Path.Combine(decision.Root, "install", "receipt.json");
            // In detached mode the pair rule means an empty pointer always comes with an empty
            // receipt, so this is false there.
            bool hasReceipt = hasDetachedAuthority && detachedInstallReceiptPayload.Length > 0;
            if (!hasDetachedAuthority)
            {
                try
                {
                    GenerationStagedText receiptProbe;
                    hasReceipt = GenerationDurableFile.TryReadImmutableText(
                        receiptPath,
                        out receiptProbe);
                }
                catch (InvalidDataException)
                {
                    decision.Code =
                        "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:INSTALL_RECEIPT_PATH_NOT_FILE";
                    return decision;
                }
                catch (UnauthorizedAccessException)
                {
                    decision.Retryable = true;
                    decision.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
                    return decision;
                }
                catch (IOException)
                {
                    decision.Retryable = true;
                    decision.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
                    return decision;
                }
            }
            // Allowed only when the caller permits no pointer, no legacy folder exists and no
            // receipt exists. GenerationBootstrap passes allowNoPointer false, so a fresh root
            // yields NO_ACTIVE_GENERATION with Allowed false. For Code, the legacy layout takes
            // precedence over an orphan receipt.
            decision.Allowed = allowNoPointer && !legacy && !hasReceipt;
            decision.Code = legacy
                ? "LEGACY_LAYOUT"
                : (hasReceipt ? "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:INSTALL_RECEIPT_WITHOUT_POINTER" : "NO_ACTIVE_GENERATION");
            // These are set to empty strings so callers never see null for a root with no pointer.
            decision.PointerPayload = "";
            decision.PointerIdentity = "";
            decision.InstallReceiptPayload = "";
            decision.InstallReceiptSha256 = "";
            decision.InstallReceiptIdentity = "";
            return decision;
        }

        try
        {
            string pointerRaw;
            string pointerIdentity = "";
            if (hasDetachedAuthority)
            {
                pointerRaw = detachedPointerPayload;
            }
            else
            {
                GenerationStagedText pointerProbe;
                if (!GenerationDurableFile.TryReadImmutableText(pointerPath, out pointerProbe))
                {
                    // The pointer existed at the probe but is gone now. This is reported as a
                    // changed object, not a missing pointer.
                    throw new InvalidDataException("ACTIVE_POINTER_OBJECT_CHANGED");
                }
                pointerRaw = pointerProbe.Payload;
                pointerIdentity = pointerProbe.Identity;
            }

            // The raw text is compared ordinally before parsing, so any byte difference fails,
            // even if the JSON is equivalent.
            if (expectedPointerPayload != null &&
                !string.Equals(pointerRaw, expectedPointerPayload, StringComparison.Ordinal))
            {
                throw new InvalidDataException("RECOVERY_TARGET_POINTER_MISMATCH");
            }

            Dictionary<string, object> pointer = GenerationJson.ParseObject(pointerRaw);
            // The pointer must be exactly its own canonical serialization. Extra whitespace or a
            // different key order is rejected, so the hash computed later and the text recorded in
            // the journal refer to the same bytes.
            if (!string.Equals(pointerRaw, GenerationJson.Canonical(pointer), StringComparison.Ordinal))
            {
                throw new InvalidDataException("ACTIVE_POINTER_NONCANONICAL");
            }

            if (GenerationJson.Integer(pointer, "schemaVersion") != 1 ||
                !string.Equals(GenerationJson.String(pointer, "recordKind", true), "active_generation", StringComparison.Ordinal))
            {
                throw new InvalidDataException("ACTIVE_POINTER_SCHEMA_INVALID");
            }

            string generationId = GenerationJson.String(pointer, "generationId", true);
            // For example "sha256-" followed by 64 lowercase hex digits. Uppercase digits or any
            // other prefix fail.
            if (!Regex.IsMatch(generationId, "^sha256-[0-9a-f]{64}$", RegexOptions.CultureInvariant))
            {
                throw new InvalidDataException("ACTIVE_GENERATION_ID_INVALID");
            }

            string generationDir = GenerationPath.UnderRoot(decision.Root, "versions/" + generationId);
            string manifestRelative = GenerationPath.Relative(
                GenerationJson.String(pointer, "generationManifestRelativePath", true));
            // After normalization, the manifest path must name
            // versions/<id>/generation-manifest.json for this same id, compared
            // case-insensitively.
            if (!string.Equals(
                manifestRelative,
                GenerationPath.Relative("versions/" + generationId + "/generation-manifest.json"),
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("ACTIVE_MANIFEST_PATH_INVALID");
            }

            string manifestSha = GenerationJson.String(pointer, "generationManifestSha256", true);
            // The tree is checked against the pointer's manifest hash. Whether every file is
            // hashed depends on verifyEveryFile.
            GenerationTree.Verify(generationDir, generationId, manifestSha, verifyEveryFile);
            string receiptRaw;
            string receiptIdentity = "";
            if (hasDetachedAuthority)
            {
                receiptRaw = detachedInstallReceiptPayload;
                // A detached receipt is checked against the parsed pointer. The disk path reads
                // and verifies the receipt file and also returns its physical identity.
                GenerationInstallReceipt.VerifyPayload(pointer, receiptRaw);
            }
            else
            {
                receiptRaw = GenerationInstallReceipt.ReadVerifiedPayload(
                    decision.Root,
                    pointer,
                    out receiptIdentity);
            }
            string receiptSha = GenerationHash.Text(receiptRaw);
            // Passing null identities in detached mode turns off the physical identity comparison
            // inside the binding check.
            GenerationAttemptInspection publishInspection = VerifyPublishedAttemptBinding(
                decision.Root,
                pointer,
                pointerRaw,
                manifestSha,
                receiptSha,
                hasDetachedAuthority ? null : pointerIdentity,
                hasDetachedAuthority ? null : receiptIdentity);

            // Each of the three directories must lie under versions/<id>, exist and not be a
            // reparse point, or the whole inspection fails.
            string mainDir = PointerDirectory(decision.Root, pointer, "mainRelativePath", generationId);
            string runtimeDir = PointerDirectory(decision.Root, pointer, "runtimeRelativePath", generationId);
            string imagesDir = PointerDirectory(decision.Root, pointer, "imagesRelativePath", generationId);
            string mainExe = FindMainExecutable(mainDir);
            if (mainExe.Length == 0)
            {
                throw new InvalidDataException("ACTIVE_MAIN_EXECUTABLE_MISSING");
            }

            // This strips the generation folder prefix from the executable path. For example,
            // generationDir C:\r\versions\sha256-… with mainExe C:\r\versions\sha256-…\main\x.exe
            // gives main\x.exe. It relies on mainDir being inside generationDir, which
            // PointerDirectory enforces.
            string mainRel = mainExe.Substring(generationDir.TrimEnd(new char[] { '\\' }).Length).TrimStart(new char[] { '\\' });
            string mainSha = GenerationTree.FindRecordedFileSha(generationDir, mainRel);
            // An empty recorded hash means the manifest does not list the executable. Either that
            // case or a current file hash that differs blocks the launch.
            if (mainSha.Length == 0 || !string.Equals(mainSha, GenerationHash.File(mainExe), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("ACTIVE_MAIN_EXECUTABLE_HASH_MISMATCH");
            }
            GenerationPackageAuthority.VerifyFromAttempt(generationDir, publishInspection);

            if (!string.IsNullOrEmpty(expectedExecutable))
            {
                // Both paths are resolved to full form and compared case-insensitively. A mismatch
                // means the caller expected an executable other than the active one.
                if (!string.Equals(Path.GetFullPath(expectedExecutable), Path.GetFullPath(mainExe), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("DIRECT_MAIN_BYPASS_BLOCKED");
                }
            }

            decision.Allowed = true;
            decision.Code = "ACTIVE_GENERATION_READY";
            decision.GenerationId = generationId;
            decision.GenerationDirectory = generationDir;
            decision.MainDirectory = mainDir;
            decision.RuntimeDirectory = runtimeDir;
            decision.ImagesDirectory = imagesDir;
            decision.MainExecutable = mainExe;
            // The pointer hash is recomputed from the exact text. BootstrapAdmission copies this
            // value into the admission record.
            decision.PointerSha256 = GenerationHash.Text(pointerRaw);
            decision.ManifestSha256 = manifestSha;
            decision.PointerPayload = pointerRaw;
            decision.PointerIdentity = pointerIdentity;
            decision.InstallReceiptPayload = receiptRaw;
            decision.InstallReceiptSha256 = receiptSha;
            decision.InstallReceiptIdentity = receiptIdentity;
            return decision;
        }
        catch (FileNotFoundException)
        {
            decision.Allowed = false;
            decision.Code = "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:ACTIVE_AUTHORITY_OBJECT_CHANGED";
            return decision;
        }
        catch (DirectoryNotFoundException)
        {
            decision.Allowed = false;
            decision.Code = "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:ACTIVE_AUTHORITY_OBJECT_CHANGED";
            return decision;
        }
        catch (InvalidDataException ex)
        {
            decision.Allowed = false;
            decision.Code = "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:" + ex.Message;
            return decision;
        }
        catch (UnauthorizedAccessException)
        {
            decision.Allowed = false;
            decision.Retryable = true;
            decision.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
            return decision;
        }
        catch (IOException)
        {
            decision.Allowed = false;
            decision.Retryable = true;
            decision.Code = "RECOVERY_RETRY_REQUIRED:ACTIVE_AUTHORITY_IO_TRANSIENT";
            return decision;
        }
        catch (Exception ex)
        {
            decision.Allowed = false;
            decision.Code = "CORRUPT_BLOCKED:ACTIVE_AUTHORITY:" + ex.Message;
            return decision;
        }
    }

    /// <summary>
    /// The pointer must name a committed journal attempt whose last receipt recorded this exact
    /// pointer text, its hash, the manifest hash and the install receipt hash. The inspection is
    /// returned so package verification can use the same attempt.
    /// </summary>
    private static GenerationAttemptInspection VerifyPublishedAttemptBinding(
        string root,
        Dictionary<string, object> pointer,
        string pointerRaw,
        string manifestSha,
        string installReceiptSha,
        string pointerIdentity,
        string installReceiptIdentity)
    {
        string attemptId = GenerationJson.String(pointer, "publishedAttemptId", true);
        // The attempt id must be exactly 32 lowercase hex digits before it is joined into the
        // transactions path.
        if (!Regex.IsMatch(attemptId, "^[0-9a-f]{32}$", RegexOptions.CultureInvariant))
        {
            throw new InvalidDataException("ACTIVE_POINTER_PUBLISH_ATTEMPT_INVALID");
        }

        string attemptDir = GenerationPath.UnderRoot(
            root,
            "install/transactions/" + attemptId);
        if (!Directory.Exists(attemptDir))
        {
            throw new InvalidDataException("ACTIVE_POINTER_PUBLISH_ATTEMPT_INVALID");
        }

        GenerationAttemptInspection inspection = GenerationJournal.Inspect(attemptDir);
        if (inspection.Retryable)
        {
            // Thrown as IOException so the catch in InspectCore reports it as retryable rather
            // than corrupt.
            throw new IOException("PUBLISHED_ATTEMPT_IO_TRANSIENT");
        }
        if (inspection.Corrupt ||
            !inspection.Terminal ||
            !string.Equals(inspection.LastState, "COMMITTED", StringComparison.Ordinal))
        {
            throw new InvalidDataException("ACTIVE_POINTER_PUBLISH_ATTEMPT_INVALID");
        }

        Dictionary<string, object> receipt = inspection.LastReceipt;
        Dictionary<string, object> objects = GenerationJson.Object(receipt, "objects");
        string pointerSha = GenerationHash.Text(pointerRaw);
        // The payload is compared ordinally. The hashes are compared case-insensitively, so hex
        // case written by either side does not matter.
        if (!string.Equals(
                GenerationJson.String(receipt, "newPointerPayload", true),
                pointerRaw,
                StringComparison.Ordinal) ||
            !string.Equals(
                GenerationJson.String(receipt, "newPointerSha256", true),
                pointerSha,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                GenerationJson.String(receipt, "manifestSha256", true),
                manifestSha,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                GenerationJson.String(objects, "activePointerSha256", true),
                pointerSha,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                GenerationJson.String(objects, "installReceiptSha256", true),
                installReceiptSha,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("ACTIVE_POINTER_RECEIPT_BINDING_INVALID");
        }

        if (pointerIdentity != null)
        {
            Dictionary<string, object> publishedObjects = null;
            Dictionary<string, object> installObjects = null;
            // Every receipt is scanned. If a state appears more than once, the last one seen
            // supplies the objects that are compared.
            foreach (Dictionary<string, object> candidate in inspection.Receipts)
            {
                string state = GenerationJson.String(candidate, "state", true);
                if (state == "PUBLISHED")
                {
                    publishedObjects = GenerationJson.Object(candidate, "objects");
                }
                else if (state == "INSTALL_RECEIPT_READY")
                {
                    installObjects = GenerationJson.Object(candidate, "objects");
                }
            }
            if (publishedObjects == null ||
                !string.Equals(
                    GenerationJson.String(publishedObjects, "activePointerIdentity", true),
                    pointerIdentity,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("ACTIVE_POINTER_PHYSICAL_IDENTITY_MISMATCH");
            }
            if (installObjects == null ||
                !string.Equals(
                    GenerationJson.String(installObjects, "installReceiptIdentity", true),
                    installReceiptIdentity,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("INSTALL_RECEIPT_PHYSICAL_IDENTITY_MISMATCH");
            }
        }

        return inspection;
    }

    /// <summary>
    /// Example: for field mainRelativePath, the value must start with the normalized
    /// versions/&lt;id&gt; prefix followed by a backslash. A value equal to the generation folder
    /// itself, or one naming a sibling such as versions/&lt;id&gt;x, fails with
    /// ACTIVE_POINTER_SCOPE_INVALID.
    /// </summary>
    private static string PointerDirectory(string root, Dictionary<string, object> pointer, string field, string generationId)
    {
        string rel = GenerationPath.Relative(GenerationJson.String(pointer, field, true));
        string expectedPrefix = GenerationPath.Relative("versions/" + generationId);
        if (!rel.StartsWith(expectedPrefix + "\\", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("ACTIVE_POINTER_SCOPE_INVALID:" + field);
        }
        string dir = GenerationPath.UnderRoot(root, rel);
        if (!Directory.Exists(dir))
        {
            throw new InvalidDataException("ACTIVE_POINTER_TARGET_MISSING:" + field);
        }
        // A junction or symbolic link is rejected even if it sits inside the generation folder.
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("ACTIVE_POINTER_REPARSE_FORBIDDEN:" + field);
        }
        return dir;
    }

    /// <summary>
    /// Looks only for one fixed file name directly in mainDir. An empty return tells InspectCore
    /// the executable is missing.
    /// </summary>
    private static string FindMainExecutable(string mainDir)
    {
        string candidate = Path.Combine(mainDir, "99模拟器.exe");
        if (File.Exists(candidate))
        {
            return candidate;
        }
        return "";
    }
}
