/*
 * Validates, stages and reconciles rollback slot files: canonical JSON records under
 * install/rollback, one per generation, each named "<generationId>.json" and bound to the tree
 * under versions/<generationId>. Scanning reads every slot file, rebuilds its expected payload
 * from the generation tree, and checks the file against it. ValidateNamespace then checks the
 * slots against the transaction journal's receipts. StageOrGet either reuses a matching slot or
 * writes a new payload into the attempt's private-staging directory. ReconcileCreateIntent moves
 * that staged file into place, and RequireReady checks the READY receipt. Each scan shares one
 * cache of verified generation trees, so repeated checks of one generation only recompare its
 * directory identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class GenerationRollbackSlot {
    /// <summary>
    /// Fixed name of the staged slot file inside an attempt's private-staging directory, so an
    /// attempt can hold only one staged slot. The same name is also spelled out literally in
    /// StageOrGet and ValidateIntent, so all three must stay in step.
    /// </summary>
    private const string StagedName = "rollback-slot.intended.json";
    /// <summary>
    /// One generation tree verified during a scan: the publication that verification returned and
    /// the directory identity captured after it. VerifyGenerationMetadata reuses an entry only
    /// while a fresh identity capture still equals DirectoryIdentity.
    /// </summary>
    private sealed class VerifiedGenerationCacheEntry {
        public GenerationPublication Publication;
        public string DirectoryIdentity;
    }
    /// <summary>
    /// Generation ids are "sha256-" followed by exactly 64 lowercase hex digits; uppercase hex does
    /// not match.
    /// </summary>
    private static readonly Regex GenerationName = new Regex("^sha256-[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Slot file names are a generation id plus ".json" (7 + 64 + 5 = 76 characters), so removing
    /// the last five characters gives the id back.
    /// </summary>
    private static readonly Regex SlotName = new Regex("^sha256-[0-9a-f]{64}\\.json$", RegexOptions.CultureInvariant);
    private static readonly Regex Sha256 = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Checks each slot file in isolation: its name, a plain-file identity, a non-empty immutable
    /// read, and its payload against the generation tree. It also rejects two files that report the
    /// same generation id. Journal history is not consulted and nothing is returned.
    /// </summary>
    public static void ValidateEntries(string root) {
        string normalized = GenerationPath.NormalizeRoot(root);
        Dictionary<string, bool> identities = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Tree-verification cache shared by every entry in this one scan.
        Dictionary<string, VerifiedGenerationCacheEntry> verified = new Dictionary<string, VerifiedGenerationCacheEntry>(StringComparer.Ordinal);
        // When either directory fails the Try check there is nothing to scan, and the method
        // returns without error.
        if (!GenerationPath.TryRequireOwnedPlainDirectory(normalized, "install")
            || !GenerationPath.TryRequireOwnedPlainDirectory(normalized, "install/rollback")) {
            return;
        }
        string directory = GenerationPath.RequireOwnedPlainDirectory(normalized, "install/rollback", false);
        string[] entries = Directory.GetFileSystemEntries(directory, "*", SearchOption.TopDirectoryOnly);
        // Ordinal sort fixes the scan order, so the same bad entry raises the first error on every
        // run.
        Array.Sort(entries, StringComparer.Ordinal);
        foreach (string entry in entries) {
            string name = Path.GetFileName(entry);
            // Any entry whose name does not fit the slot pattern fails the whole scan; such
            // entries are never skipped. The ?? "" keeps a null name from reaching the regex.
            if (!SlotName.IsMatch(name ?? "")) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_ENTRY_INVALID");
            }
            string before;
            // An entry that has a slot-like name but fails the plain-file identity check, such as
            // a directory, is also rejected.
            if (!GenerationPath.TryGetPlainFileIdentity(entry, out before)) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_ENTRY_INVALID");
            }
            GenerationStagedText snapshot;
            // An empty payload counts as invalid, even though the read itself succeeded.
            if (!GenerationDurableFile.TryReadImmutableText(entry, out snapshot) || snapshot.Payload.Length == 0) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_ENTRY_INVALID");
            }
            // The name without ".json" goes in as the expected id, and ValidatePayload requires
            // the payload's generationId to equal it.
            GenerationRollbackSlotProof proof = ValidatePayload(
                normalized,
                snapshot.Payload,
                name.Substring(0, name.Length - 5),
                verified
            );
            if (identities.ContainsKey(proof.GenerationId)) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_IDENTITY_MISMATCH");
            }
            identities.Add(proof.GenerationId, true);
        }
        // The rollback directory is required once more after the loop, so the scan succeeds only
        // if the check passes both before and after the entries are read.
        GenerationPath.RequireOwnedPlainDirectory(normalized, "install/rollback", false);
    }
    /// <summary>
    /// Returns one proof per slot file, keyed by generation id, with its path, file identity and
    /// hash filled in. It then runs ValidateHistory even when install/rollback is absent, so
    /// journal receipts that name slots still have to agree with an empty set.
    /// </summary>
    public static Dictionary<string, GenerationRollbackSlotProof> ValidateNamespace(string root) {
        string normalized = GenerationPath.NormalizeRoot(root);
        Dictionary<string, GenerationRollbackSlotProof> proofs = new Dictionary<string, GenerationRollbackSlotProof>(StringComparer.Ordinal);
        Dictionary<string, VerifiedGenerationCacheEntry> verified = new Dictionary<string, VerifiedGenerationCacheEntry>(StringComparer.Ordinal);
        if (GenerationPath.TryRequireOwnedPlainDirectory(normalized, "install")
            && GenerationPath.TryRequireOwnedPlainDirectory(normalized, "install/rollback")) {
            string directory = GenerationPath.RequireOwnedPlainDirectory(normalized, "install/rollback", false);
            string[] entries = Directory.GetFileSystemEntries(directory, "*", SearchOption.TopDirectoryOnly);
            Array.Sort(entries, StringComparer.Ordinal);
            foreach (string entry in entries) {
                string name = Path.GetFileName(entry);
                if (!SlotName.IsMatch(name ?? "")) {
                    throw new InvalidDataException("TXN_ROLLBACK_SLOT_ENTRY_INVALID");
                }
                string before;
                if (!GenerationPath.TryGetPlainFileIdentity(entry, out before)) {
                    throw new InvalidDataException("TXN_ROLLBACK_SLOT_ENTRY_INVALID");
                }
                GenerationStagedText snapshot;
                if (!GenerationDurableFile.TryReadImmutableText(entry, out snapshot) || snapshot.Payload.Length == 0) {
                    throw new InvalidDataException("TXN_ROLLBACK_SLOT_ENTRY_INVALID");
                }
                GenerationRollbackSlotProof proof = ValidatePayload(
                    normalized,
                    snapshot.Payload,
                    name.Substring(0, name.Length - 5),
                    verified
                );
                // ValidatePayload sets only the content-derived fields; these lines add the
                // file-level ones, and Existing marks the proof as read from disk.
                proof.Path = entry;
                proof.RelativePath = "install/rollback/" + name;
                proof.Identity = snapshot.Identity;
                proof.Sha256 = snapshot.Sha256;
                proof.Existing = true;
                // The identity taken before the read must equal the identity of the snapshot that
                // was read, so a file swapped between the two observations fails.
                if (!string.Equals(before, snapshot.Identity, StringComparison.OrdinalIgnoreCase)
                    || proofs.ContainsKey(proof.GenerationId)) {
                    throw new InvalidDataException("TXN_ROLLBACK_SLOT_IDENTITY_MISMATCH");
                }
                proofs.Add(proof.GenerationId, proof);
            }
            GenerationPath.RequireOwnedPlainDirectory(normalized, "install/rollback", false);
        }
        // Passing the same cache lets the Describe calls inside ValidateHistory reuse tree
        // verifications from the slot scan while the directory identities still match.
        ValidateHistory(normalized, proofs, verified);
        return proofs;
    }
    /// <summary>
    /// oldPointerPayload is the pointer JSON that Describe turns into the desired slot. If a slot
    /// for that generation already exists, it is returned only when its payload and directory
    /// identity both match. Otherwise a new file is staged in attemptDir and returned with Staged
    /// set and Existing false, which IntentObjects requires.
    /// </summary>
    public static GenerationRollbackSlotProof StageOrGet(string root, string attemptDir, string oldPointerPayload) {
        Dictionary<string, GenerationRollbackSlotProof> namespaceProofs = ValidateNamespace(root);
        GenerationRollbackSlotProof desired = Describe(root, oldPointerPayload);
        GenerationRollbackSlotProof existing;
        // An existing slot with the same id but different content raises an error and is never
        // overwritten.
        if (namespaceProofs.TryGetValue(desired.GenerationId, out existing)) {
            if (!string.Equals(existing.Payload, desired.Payload, StringComparison.Ordinal)
                || !string.Equals(
                    existing.GenerationDirectoryIdentity,
                    desired.GenerationDirectoryIdentity,
                    StringComparison.OrdinalIgnoreCase
                )) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_PAYLOAD_MISMATCH");
            }
            existing.Existing = true;
            return existing;
        }
        // Staging is refused while any attempt's last state is a create intent for this same
        // generation id.
        RequireNoPendingCreator(root, desired.GenerationId);
        GenerationPath.RequireOwnedPlainDirectory(root, "install/rollback", true);
        string stagedPath = Path.Combine(attemptDir, "private-staging", StagedName);
        // The staged file must not exist yet, so a leftover from an earlier try in this attempt
        // fails the call instead of being reused. This literal must match StagedName.
        GenerationPath.RequireAbsentPath(attemptDir, "private-staging/rollback-slot.intended.json");
        // The proof's Identity and Sha256 come from the staged file. ReconcileCreateIntent later
        // requires the moved file to keep exactly this identity.
        desired.Staged = GenerationDurableFile.StageNewText(stagedPath, desired.Payload);
        desired.Identity = desired.Staged.Identity;
        desired.Sha256 = desired.Staged.Sha256;
        desired.Existing = false;
        return desired;
    }
    /// <summary>
    /// Recovers an attempt that recorded a CREATE_INTENT receipt but no READY receipt. Exactly one
    /// of the staged file or the final slot may exist. If the staged file is there, it is checked
    /// against the intent, moved into install/rollback and read back. The namespace is then
    /// validated again, and no staged file may remain. A second call after a completed move takes
    /// the final-present path, so the call can be repeated.
    /// </summary>
    public static GenerationRollbackSlotProof ReconcileCreateIntent(
        string root,
        GenerationAttemptInspection inspection
    ) {
        Dictionary<string, GenerationRollbackSlotProof> currentNamespace = ValidateNamespace(root);
        Dictionary<string, object> receipt = FindReceipt(inspection, "ROLLBACK_POINTER_CREATE_INTENT");
        if (receipt == null || FindReceipt(inspection, "ROLLBACK_POINTER_READY") != null) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_INTENT_MISSING");
        }
        GenerationRollbackSlotProof intent = ValidateIntent(root, inspection, receipt);
        string stagedPath = Path.Combine(inspection.Directory, "private-staging", StagedName);
        GenerationStagedText staged;
        bool stagedPresent = GenerationDurableFile.TryReadImmutableText(stagedPath, out staged);
        GenerationRollbackSlotProof finalProof;
        bool finalPresent = currentNamespace.TryGetValue(intent.GenerationId, out finalProof);
        // If both files exist or neither does, the intent cannot be resolved. Staged-only means
        // the move is still to do; final-only means a move already happened.
        if (stagedPresent == finalPresent) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_TOPOLOGY_MISMATCH");
        }
        if (stagedPresent) {
            if (!string.Equals(staged.Payload, intent.Payload, StringComparison.Ordinal)
                || !string.Equals(staged.Sha256, intent.Sha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(staged.Identity, intent.Identity, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_STAGED_IDENTITY_MISMATCH");
            }
            GenerationPath.RequireOwnedPlainDirectory(root, "install/rollback", false);
            // The target must be absent, which agrees with finalPresent being false in this
            // branch.
            GenerationPath.RequireAbsentPath(root, intent.RelativePath);
            // intent.Identity is the staged file's identity, so the read-back below requires the
            // move to keep that identity unchanged.
            File.Move(staged.Path, intent.Path);
            GenerationStagedText after;
            if (!GenerationDurableFile.TryReadImmutableText(intent.Path, out after)
                || !string.Equals(after.Payload, intent.Payload, StringComparison.Ordinal)
                || !string.Equals(after.Sha256, intent.Sha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(after.Identity, intent.Identity, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_IDENTITY_MISMATCH");
            }
        }
        // A full revalidation, history included, after any move. The returned slot must carry the
        // intent's payload, hash and identity.
        Dictionary<string, GenerationRollbackSlotProof> finalNamespace = ValidateNamespace(root);
        if (!finalNamespace.TryGetValue(intent.GenerationId, out finalProof)
            || !string.Equals(finalProof.Payload, intent.Payload, StringComparison.Ordinal)
            || !string.Equals(finalProof.Sha256, intent.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(finalProof.Identity, intent.Identity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_IDENTITY_MISMATCH");
        }
        GenerationStagedText leftover;
        // After reconciliation the staged file must be gone.
        if (GenerationDurableFile.TryReadImmutableText(
            Path.Combine(inspection.Directory, "private-staging", StagedName), out leftover)) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_TOPOLOGY_MISMATCH");
        }
        return finalProof;
    }
    /// <summary>
    /// Reads oldPointerPayload from the common section of the last receipt. If it is empty there
    /// was no previous pointer: any rollback receipt is then a history mismatch, and a proof with
    /// every string empty is returned. Otherwise a READY receipt and a matching slot are required.
    /// Adoption is expected to be "published_new" only when this attempt also has a create intent.
    /// </summary>
    public static GenerationRollbackSlotProof RequireReady(
        string root,
        GenerationAttemptInspection inspection
    ) {
        // Read as not required; an empty result is treated as "no old pointer".
        string oldPointerPayload = GenerationJson.String(
            GenerationJournal.CommonFrom(inspection.LastReceipt),
            "oldPointerPayload",
            false
        );
        if (oldPointerPayload.Length == 0) {
            if (FindReceipt(inspection, "ROLLBACK_POINTER_CREATE_INTENT") != null
                || FindReceipt(inspection, "ROLLBACK_POINTER_READY") != null) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
            }
            return EmptyProof();
        }
        Dictionary<string, object> ready = FindReceipt(inspection, "ROLLBACK_POINTER_READY");
        if (ready == null) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_READY_MISSING");
        }
        Dictionary<string, GenerationRollbackSlotProof> namespaceProofs = ValidateNamespace(root);
        GenerationRollbackSlotProof desired = Describe(root, oldPointerPayload);
        GenerationRollbackSlotProof proof;
        if (!namespaceProofs.TryGetValue(desired.GenerationId, out proof)) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_READY_MISSING");
        }
        bool created = FindReceipt(inspection, "ROLLBACK_POINTER_CREATE_INTENT") != null;
        ValidateReadyReceipt(ready, proof, created);
        return proof;
    }
    /// <summary>
    /// Turns a pointer payload into the slot proof it implies. The input must already be canonical
    /// JSON: parsing and re-serializing must give the exact same string, so extra whitespace fails.
    /// It then checks id and manifest hash formats, verifies the generation tree, and checks the
    /// pointer's path fields. The slot payload is built from the id, hash and directory identity
    /// alone.
    /// </summary>
    private static GenerationRollbackSlotProof Describe(
        string root,
        string pointerPayload,
        Dictionary<string, VerifiedGenerationCacheEntry> verified = null
    ) {
        Dictionary<string, object> parsed;
        try {
            parsed = GenerationJson.ParseObject(pointerPayload);
            // The NONCANONICAL message never reaches callers; the catch below replaces it. Parse
            // exceptions of other types pass through unchanged.
            if (!string.Equals(pointerPayload, GenerationJson.Canonical(parsed), StringComparison.Ordinal)) {
                throw new InvalidDataException("NONCANONICAL");
            }
        } catch (InvalidDataException) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_POINTER_INVALID");
        }
        string generationId = GenerationJson.String(parsed, "generationId", true);
        string manifestSha = GenerationJson.String(parsed, "generationManifestSha256", true);
        // Both values are format-checked before the id is used to build any path.
        if (!GenerationName.IsMatch(generationId) || !Sha256.IsMatch(manifestSha)) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_POINTER_INVALID");
        }
        GenerationPublication publication;
        string generationIdentity = VerifyGenerationMetadata(
            root,
            generationId,
            manifestSha,
            verified,
            out publication
        );
        // The publication is passed here, so generations with component references get the
        // shared-projection check.
        RequirePointerProjection(parsed, generationId, manifestSha, publication);
        // Two pointers naming the same generation yield the same slot payload as long as the
        // generation's directory identity has not changed.
        string payload = GenerationJson.Canonical(Descriptor(generationId, manifestSha, generationIdentity));
        return new GenerationRollbackSlotProof {
            GenerationId = generationId,
            RelativePath = "install/rollback/" + generationId + ".json",
            Path = Path.Combine(GenerationPath.NormalizeRoot(root), "install", "rollback", generationId + ".json"),
            Payload = payload,
            Sha256 = GenerationHash.Text(payload),
            GenerationDirectoryIdentity = generationIdentity
        };
    }
    /// <summary>
    /// Checks a stored slot payload. It needs exactly 9 keys, schemaVersion as the int 1, canonical
    /// form, the fixed recordKind, and an id equal to the file name. It also checks the path fields
    /// and the verified tree, and the whole payload must equal a freshly built Descriptor. Errors
    /// are collapsed into two codes: GENERATION_ or TXN_ROLLBACK_SLOT_TREE_ messages and missing
    /// files become TREE_MISMATCH; other data errors become PAYLOAD_MISMATCH.
    /// </summary>
    private static GenerationRollbackSlotProof ValidatePayload(
        string root,
        string payload,
        string filenameGenerationId,
        Dictionary<string, VerifiedGenerationCacheEntry> verified = null
    ) {
        try {
            Dictionary<string, object> map = GenerationJson.ParseObject(payload);
            object versionObject;
            // 9 is the key count of Descriptor. The "is int" test relies on the parser returning
            // an int for 1.
            if (map.Count != 9
                || !map.TryGetValue("schemaVersion", out versionObject)
                || !(versionObject is int)
                || (int)versionObject != 1
                || !string.Equals(payload, GenerationJson.Canonical(map), StringComparison.Ordinal)
                || !string.Equals(
                    GenerationJson.String(map, "recordKind", true),
                    "immutable_generation_rollback_slot",
                    StringComparison.Ordinal
                )) {
                throw new InvalidDataException("SCHEMA");
            }
            string generationId = GenerationJson.String(map, "generationId", true);
            string manifestSha = GenerationJson.String(map, "generationManifestSha256", true);
            if (!string.Equals(generationId, filenameGenerationId, StringComparison.Ordinal)) {
                throw new InvalidDataException("FILENAME");
            }
            // No publication is passed, so the shared-projection branch is never taken here;
            // runtime and images must be the generation's own paths.
            RequirePointerProjection(map, generationId, manifestSha);
            GenerationPublication publication;
            string generationIdentity = VerifyGenerationMetadata(
                root,
                generationId,
                manifestSha,
                verified,
                out publication
            );
            // The identity stored in the file must equal the directory's identity now, so a
            // generation tree whose identity has changed since the slot was written invalidates
            // the slot.
            if (!string.Equals(
                    GenerationJson.String(map, "generationDirectoryIdentity", true),
                    generationIdentity,
                    StringComparison.OrdinalIgnoreCase
                )
                || !string.Equals(
                    payload,
                    GenerationJson.Canonical(Descriptor(generationId, manifestSha, generationIdentity)),
                    StringComparison.Ordinal
                )) {
                throw new InvalidDataException("IDENTITY");
            }
            return new GenerationRollbackSlotProof {
                GenerationId = generationId,
                Payload = payload,
                Sha256 = GenerationHash.Text(payload),
                GenerationDirectoryIdentity = generationIdentity
            };
        } catch (InvalidDataException error) {
            if (error.Message.StartsWith("GENERATION_", StringComparison.Ordinal)
                || error.Message.StartsWith("TXN_ROLLBACK_SLOT_TREE_", StringComparison.Ordinal)) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_TREE_MISMATCH");
            }
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_PAYLOAD_MISMATCH");
        } catch (FileNotFoundException) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_TREE_MISMATCH");
        } catch (DirectoryNotFoundException) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_TREE_MISMATCH");
        }
    }
    /// <summary>
    /// Builds the six objects of a READY receipt, matching the count of 6 in ValidateReadyReceipt.
    /// That check accepts adoption only as "published_new" or "verified_existing_history", and it
    /// compares proof.Identity, so Identity must be set.
    /// </summary>
    public static Dictionary<string, object> ReadyObjects(
        GenerationRollbackSlotProof proof,
        string adoption
    ) {
        return new Dictionary<string, object> {
            {"adoption", adoption},
            {"rollbackGenerationDirectoryIdentity", proof.GenerationDirectoryIdentity},
            {"rollbackGenerationId", proof.GenerationId},
            {"rollbackSlotIdentity", proof.Identity},
            {"rollbackSlotPayloadSha256", proof.Sha256},
            {"rollbackSlotRelativePath", proof.RelativePath}
        };
    }
    /// <summary>
    /// Builds the seven objects of a CREATE_INTENT receipt, matching the count of 7 in
    /// ValidateIntent. The staged path is written relative to root, and ValidateIntent compares it
    /// exactly with
    /// "install/transactions/&lt;attemptId&gt;/private-staging/rollback-slot.intended.json". The
    /// staged file must therefore sit in that attempt directory.
    /// </summary>
    public static Dictionary<string, object> IntentObjects(GenerationRollbackSlotProof proof, string root) {
        if (proof.Staged == null) {
            throw new InvalidOperationException("ROLLBACK_SLOT_STAGED_OBJECT_REQUIRED");
        }
        return new Dictionary<string, object> {
            {"rollbackGenerationDirectoryIdentity", proof.GenerationDirectoryIdentity},
            {"rollbackGenerationId", proof.GenerationId},
            {"rollbackSlotPayload", proof.Payload},
            {"rollbackSlotPayloadSha256", proof.Sha256},
            {"rollbackSlotRelativePath", proof.RelativePath},
            {"rollbackSlotStagedIdentity", proof.Staged.Identity},
            {"rollbackSlotStagedRelativePath", RelativeToRoot(root, proof.Staged.Path)}
        };
    }
    /// <summary>
    /// The nine-key slot record. All paths are relative, use forward slashes, and sit under
    /// versions/&lt;generationId&gt;.
    /// </summary>
    private static Dictionary<string, object> Descriptor(
        string generationId,
        string manifestSha,
        string generationIdentity
    ) {
        return new Dictionary<string, object> {
            {"generationDirectoryIdentity", generationIdentity},
            {"generationId", generationId},
            {"generationManifestRelativePath", "versions/" + generationId + "/generation-manifest.json"},
            {"generationManifestSha256", manifestSha},
            {"imagesRelativePath", "versions/" + generationId + "/images"},
            {"mainRelativePath", "versions/" + generationId + "/main"},
            {"recordKind", "immutable_generation_rollback_slot"},
            {"runtimeRelativePath", "versions/" + generationId + "/runtime"},
            {"schemaVersion", 1}
        };
    }

    /// <summary>
    /// Accepts "versions/&lt;id&gt;/images" itself or a subpath of it whose segments are all
    /// non-empty and none of which is "." or "..", with no backslash or colon anywhere. For
    /// example, "versions/X/images/a/b" passes, while "versions/X/images/", "versions/X/images//a",
    /// "versions/X/images/../b" and "versions/X/imagesfoo" all fail.
    /// </summary>
    private static bool IsGenerationImagesPath(string value, string generationId) {
        if (string.IsNullOrEmpty(value)) {
            return false;
        }
        if (value.IndexOf('\\') >= 0 || value.IndexOf(':') >= 0) {
            return false;
        }
        string prefix = "versions/" + generationId + "/images";
        if (string.Equals(value, prefix, StringComparison.Ordinal)) {
            return true;
        }
        if (!value.StartsWith(prefix + "/", StringComparison.Ordinal)) {
            return false;
        }
        string rest = value.Substring(prefix.Length + 1);
        if (rest.Length == 0) {
            return false;
        }
        string[] segments = rest.Split(new char[] { '/' });
        for (int i = 0; i < segments.Length; i++) {
            string segment = segments[i];
            if (segment.Length == 0) {
                return false;
            }
            if (segment == "." || segment == "..") {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// The manifest and main paths must always be exactly the generation's own. Runtime and images
    /// are checked here only when the generation has no component references; otherwise
    /// GenerationAuthority checks the map against the publication. A null generation always counts
    /// as not shared.
    /// </summary>
    private static void RequirePointerProjection(
        Dictionary<string, object> map,
        string generationId,
        string manifestSha,
        GenerationPublication generation = null
    ) {
        bool sharedProjection = generation != null
            && generation.ComponentReferences.Count > 0;
        if (!GenerationName.IsMatch(generationId ?? "")
            || !Sha256.IsMatch(manifestSha ?? "")
            || !string.Equals(
                GenerationJson.String(map, "generationManifestRelativePath", true),
                "versions/" + generationId + "/generation-manifest.json",
                StringComparison.Ordinal
            )
            || !string.Equals(
                GenerationJson.String(map, "mainRelativePath", true),
                "versions/" + generationId + "/main",
                StringComparison.Ordinal
            )
            || (!sharedProjection && (!string.Equals(
                    GenerationJson.String(map, "runtimeRelativePath", true),
                    "versions/" + generationId + "/runtime",
                    StringComparison.Ordinal
                )
                || !IsGenerationImagesPath(GenerationJson.String(map, "imagesRelativePath", true), generationId)))
        ) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_POINTER_INVALID");
        }
        if (sharedProjection) {
            GenerationAuthority.RequireSharedPointerProjection(map, generation);
        }
    }

    /// <summary>
    /// Returns the directory identity of versions/&lt;id&gt;. Without a cache hit, it captures the
    /// identity, verifies the tree, captures again and fails if the two captures differ, so the
    /// tree must not change during verification. A cache hit skips verification and only compares a
    /// fresh capture with the stored identity.
    /// </summary>
    private static string VerifyGenerationMetadata(
        string root,
        string generationId,
        string manifestSha,
        Dictionary<string, VerifiedGenerationCacheEntry> verified,
        out GenerationPublication publication
    ) {
        string generationDir = GenerationPath.UnderRoot(root, "versions/" + generationId);
        // Example key: "sha256-<64 hex>|<manifest hash in lowercase>". Hashes that differ only in
        // case therefore share one entry.
        string cacheKey = generationId + "|" + (manifestSha ?? "").ToLowerInvariant();
        VerifiedGenerationCacheEntry cached;
        if (verified != null && verified.TryGetValue(cacheKey, out cached)) {
            string currentIdentity = GenerationFileIdentity.Capture(generationDir);
            if (!string.Equals(
                    cached.DirectoryIdentity,
                    currentIdentity,
                    StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_TREE_MISMATCH");
            }
            publication = cached.Publication;
            return currentIdentity;
        }
        string first = GenerationFileIdentity.Capture(generationDir);
        publication = GenerationTree.Verify(generationDir, generationId, manifestSha, false);
        string second = GenerationFileIdentity.Capture(generationDir);
        if (!string.Equals(first, second, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_TREE_MISMATCH");
        }
        if (verified != null) {
            verified[cacheKey] = new VerifiedGenerationCacheEntry {
                Publication = publication,
                DirectoryIdentity = second
            };
        }
        return second;
    }
    /// <summary>
    /// Cross-checks every transaction attempt's receipts, in order, against the slots on disk. Each
    /// attempt may have at most one CREATE_INTENT and one READY. A READY must name a present slot,
    /// and when an intent came earlier in the same attempt it must match that intent too. A
    /// COMMITTED receipt with an old pointer needs an earlier READY; one without an old pointer
    /// must carry no rollback fields. Per-id counts are checked at the end.
    /// </summary>
    private static void ValidateHistory(
        string root,
        Dictionary<string, GenerationRollbackSlotProof> slots,
        Dictionary<string, VerifiedGenerationCacheEntry> verified = null
    ) {
        Dictionary<string, int> rolledBack = new Dictionary<string, int>(StringComparer.Ordinal);
        Dictionary<string, int> pending = new Dictionary<string, int>(StringComparer.Ordinal);
        Dictionary<string, int> created = new Dictionary<string, int>(StringComparer.Ordinal);
        GenerationTransactionNamespaceInspection history = GenerationJournal.InspectTransactionNamespace(root);
        // Retryable states become IOException and corrupt ones InvalidDataException, so callers
        // can tell transient failures from bad data.
        if (history.Retryable) throw new IOException("ROLLBACK_SLOT_HISTORY_IO_TRANSIENT");
        if (history.Corrupt) throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
        foreach (string dir in history.Attempts) {
            GenerationAttemptInspection attempt = GenerationJournal.Inspect(dir);
            if (attempt.Retryable) throw new IOException("ROLLBACK_SLOT_HISTORY_IO_TRANSIENT");
            if (attempt.Corrupt) throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
            Dictionary<string, object> intent = null;
            GenerationRollbackSlotProof creatorIntent = null;
            GenerationRollbackSlotProof ready = null;
            foreach (Dictionary<string, object> receipt in attempt.Receipts) {
                string state = GenerationJson.String(receipt, "state", true);
                if (state == "ROLLBACK_POINTER_CREATE_INTENT") {
                    if (intent != null) throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
                    intent = receipt;
                    // Each intent rebuilds its expected proof from the pointer, verifying the tree
                    // through the shared cache.
                    creatorIntent = ValidateIntent(root, attempt, receipt, verified);
                } else if (state == "ROLLBACK_POINTER_READY") {
                    if (ready != null) throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
                    Dictionary<string, object> common = GenerationJournal.CommonFrom(receipt);
                    GenerationRollbackSlotProof desired = Describe(
                        root,
                        GenerationJson.String(common, "oldPointerPayload", true),
                        verified
                    );
                    if (!slots.TryGetValue(desired.GenerationId, out ready)) {
                        throw new InvalidDataException("TXN_ROLLBACK_SLOT_READY_MISSING");
                    }
                    // The expected adoption depends on whether a create intent appeared earlier in
                    // this attempt's receipt order.
                    ValidateReadyReceipt(receipt, ready, creatorIntent != null);
                    if (creatorIntent != null) {
                        RequireCreatorBinding(creatorIntent, ready);
                    }
                    Increment(rolledBack, ready.GenerationId);
                } else if (state == "COMMITTED") {
                    // COMMITTED takes oldPointerPayload from the top level of the receipt, while
                    // READY takes it from the common section.
                    string oldPayload = GenerationJson.String(receipt, "oldPointerPayload", false);
                    Dictionary<string, object> objects = GenerationJson.Object(receipt, "objects");
                    if (oldPayload.Length > 0) {
                        if (ready == null) throw new InvalidDataException("TXN_ROLLBACK_SLOT_COMMIT_BINDING_MISMATCH");
                        RequireCommitBinding(objects, ready);
                    } else if (GenerationJson.String(objects, "rollbackSlotRelativePath", false).Length > 0
                        || GenerationJson.String(objects, "rollbackSlotPayloadSha256", false).Length > 0
                        || GenerationJson.String(objects, "rollbackSlotIdentity", false).Length > 0
                        || GenerationJson.String(objects, "rollbackGenerationDirectoryIdentity", false).Length > 0) {
                        throw new InvalidDataException("TXN_ROLLBACK_SLOT_COMMIT_BINDING_MISMATCH");
                    }
                }
            }
            // An attempt with an intent but no READY must have stopped at CREATE_INTENT, and
            // exactly one of its staged or final files must exist. An attempt with both must have
            // no staged file left.
            if (creatorIntent != null) {
                Increment(created, creatorIntent.GenerationId);
                if (ready == null) {
                    if (!string.Equals(
                            attempt.LastState,
                            "ROLLBACK_POINTER_CREATE_INTENT",
                            StringComparison.Ordinal)) {
                        throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
                    }
                    ValidatePendingTopology(attempt, creatorIntent, slots);
                    Increment(pending, creatorIntent.GenerationId);
                } else {
                    GenerationStagedText unexpected;
                    if (GenerationDurableFile.TryReadImmutableText(
                        Path.Combine(attempt.Directory, "private-staging", StagedName), out unexpected)) {
                        throw new InvalidDataException("TXN_ROLLBACK_SLOT_TOPOLOGY_MISMATCH");
                    }
                }
            }
        }
        // The union of ids seen in slots or in any counter, so every id is checked once.
        Dictionary<string, bool> all = new Dictionary<string, bool>(StringComparer.Ordinal);
        AddKeys(all, slots.Keys);
        AddKeys(all, rolledBack.Keys);
        AddKeys(all, pending.Keys);
        AddKeys(all, created.Keys);
        foreach (string id in all.Keys) {
            int rolled = Count(rolledBack, id);
            int pendingCount = Count(pending, id);
            int createdCount = Count(created, id);
            bool present = slots.ContainsKey(id);
            // Across all attempts each id must have exactly one creator and at most one pending
            // intent. A present slot is either pending (no READY yet, pending 1) or adopted (READY
            // count above 0, pending 0). An absent slot is allowed only as a pending intent that
            // is still staged. Example: one attempt with intent and READY plus another with READY
            // only gives created 1, rolled 2, pending 0, which passes.
            if (createdCount != 1 || pendingCount > 1) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
            }
            if (present) {
                if ((rolled == 0 && pendingCount != 1) || (rolled > 0 && pendingCount != 0)) {
                    throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
                }
            } else if (rolled != 0 || pendingCount != 1) {
                throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
            }
        }
    }
    /// <summary>
    /// All six fields must agree. Identity compares the intent's staged identity with the final
    /// file's identity, so the move must keep it.
    /// </summary>
    private static void RequireCreatorBinding(
        GenerationRollbackSlotProof intent,
        GenerationRollbackSlotProof final
    ) {
        if (!string.Equals(intent.GenerationId, final.GenerationId, StringComparison.Ordinal)
            || !string.Equals(intent.RelativePath, final.RelativePath, StringComparison.Ordinal)
            || !string.Equals(intent.Payload, final.Payload, StringComparison.Ordinal)
            || !string.Equals(intent.Sha256, final.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(intent.Identity, final.Identity, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                intent.GenerationDirectoryIdentity,
                final.GenerationDirectoryIdentity,
                StringComparison.OrdinalIgnoreCase
            )) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_CREATOR_BINDING_MISMATCH");
        }
    }
    /// <summary>
    /// The objects must have exactly seven keys. The expected proof is rebuilt from the receipt's
    /// top-level oldPointerPayload, and six recorded fields are compared with it. The staged
    /// identity cannot be derived, so it is taken from the receipt as is. The returned proof's
    /// Staged describes the file in this attempt's private-staging directory.
    /// </summary>
    private static GenerationRollbackSlotProof ValidateIntent(
        string root,
        GenerationAttemptInspection inspection,
        Dictionary<string, object> receipt,
        Dictionary<string, VerifiedGenerationCacheEntry> verified = null
    ) {
        Dictionary<string, object> objects = GenerationJson.Object(receipt, "objects");
        if (objects.Count != 7) throw new InvalidDataException("TXN_ROLLBACK_SLOT_INTENT_MISMATCH");
        string oldPayload = GenerationJson.String(receipt, "oldPointerPayload", true);
        GenerationRollbackSlotProof expected = Describe(root, oldPayload, verified);
        // Forward-slash path keyed by attempt id; it must equal what RelativeToRoot produced in
        // IntentObjects.
        string relativeStaged = "install/transactions/" + inspection.AttemptId
            + "/private-staging/rollback-slot.intended.json";
        if (!string.Equals(GenerationJson.String(objects, "rollbackGenerationId", true), expected.GenerationId, StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(objects, "rollbackGenerationDirectoryIdentity", true), expected.GenerationDirectoryIdentity, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "rollbackSlotPayload", true), expected.Payload, StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(objects, "rollbackSlotPayloadSha256", true), expected.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "rollbackSlotRelativePath", true), expected.RelativePath, StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(objects, "rollbackSlotStagedRelativePath", true), relativeStaged, StringComparison.Ordinal)) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_INTENT_MISMATCH");
        }
        expected.Identity = GenerationJson.String(objects, "rollbackSlotStagedIdentity", true);
        expected.Staged = new GenerationStagedText {
            Path = Path.Combine(inspection.Directory, "private-staging", StagedName),
            Payload = expected.Payload,
            Sha256 = expected.Sha256,
            Identity = expected.Identity
        };
        return expected;
    }
    /// <summary>
    /// Exactly six objects, with adoption "published_new" for the creating attempt and
    /// "verified_existing_history" otherwise. The remaining fields must equal the proof.
    /// </summary>
    internal static void ValidateReadyReceipt(
        Dictionary<string, object> receipt,
        GenerationRollbackSlotProof proof,
        bool created
    ) {
        Dictionary<string, object> objects = GenerationJson.Object(receipt, "objects");
        if (objects.Count != 6
            || !string.Equals(GenerationJson.String(objects, "adoption", true), created ? "published_new" : "verified_existing_history", StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(objects, "rollbackGenerationId", true), proof.GenerationId, StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(objects, "rollbackGenerationDirectoryIdentity", true), proof.GenerationDirectoryIdentity, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "rollbackSlotRelativePath", true), proof.RelativePath, StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(objects, "rollbackSlotPayloadSha256", true), proof.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "rollbackSlotIdentity", true), proof.Identity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_IDENTITY_MISMATCH");
        }
    }
    /// <summary>
    /// Checks only these four fields and no key count, so commit objects may carry other keys.
    /// </summary>
    internal static void RequireCommitBinding(Dictionary<string, object> objects, GenerationRollbackSlotProof proof) {
        if (!string.Equals(GenerationJson.String(objects, "rollbackSlotRelativePath", true), proof.RelativePath, StringComparison.Ordinal)
            || !string.Equals(GenerationJson.String(objects, "rollbackSlotPayloadSha256", true), proof.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "rollbackSlotIdentity", true), proof.Identity, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(GenerationJson.String(objects, "rollbackGenerationDirectoryIdentity", true), proof.GenerationDirectoryIdentity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_COMMIT_BINDING_MISMATCH");
        }
    }
    /// <summary>
    /// Uses the same rule as ReconcileCreateIntent: exactly one of the staged file or the final
    /// slot exists, and whichever exists must match the intent's payload, hash and identity.
    /// </summary>
    private static void ValidatePendingTopology(
        GenerationAttemptInspection inspection,
        GenerationRollbackSlotProof desired,
        Dictionary<string, GenerationRollbackSlotProof> slots
    ) {
        GenerationStagedText staged;
        bool stagedPresent = GenerationDurableFile.TryReadImmutableText(desired.Staged.Path, out staged);
        GenerationRollbackSlotProof final;
        bool finalPresent = slots.TryGetValue(desired.GenerationId, out final);
        if (stagedPresent == finalPresent) throw new InvalidDataException("TXN_ROLLBACK_SLOT_TOPOLOGY_MISMATCH");
        if (stagedPresent && (!string.Equals(staged.Payload, desired.Payload, StringComparison.Ordinal)
            || !string.Equals(staged.Sha256, desired.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(staged.Identity, desired.Identity, StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_STAGED_IDENTITY_MISMATCH");
        }
        if (finalPresent && (!string.Equals(final.Payload, desired.Payload, StringComparison.Ordinal)
            || !string.Equals(final.Sha256, desired.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(final.Identity, desired.Identity, StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_IDENTITY_MISMATCH");
        }
    }
    /// <summary>
    /// Only attempts whose last state is CREATE_INTENT for this id block staging; an attempt that
    /// has moved past its intent does not.
    /// </summary>
    private static void RequireNoPendingCreator(string root, string generationId) {
        GenerationTransactionNamespaceInspection history = GenerationJournal.InspectTransactionNamespace(root);
        foreach (string dir in history.Attempts) {
            GenerationAttemptInspection attempt = GenerationJournal.Inspect(dir);
            if (attempt.Retryable) throw new IOException("ROLLBACK_SLOT_HISTORY_IO_TRANSIENT");
            if (attempt.Corrupt) throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
            if (string.Equals(attempt.LastState, "ROLLBACK_POINTER_CREATE_INTENT", StringComparison.Ordinal)) {
                Dictionary<string, object> intent = FindReceipt(attempt, "ROLLBACK_POINTER_CREATE_INTENT");
                if (intent != null && string.Equals(
                    GenerationJson.String(GenerationJson.Object(intent, "objects"), "rollbackGenerationId", true),
                    generationId,
                    StringComparison.Ordinal)) {
                    throw new InvalidDataException("TXN_ROLLBACK_SLOT_HISTORY_MISMATCH");
                }
            }
        }
    }
    /// <summary>
    /// Returns the first receipt with the given state, in receipt order, or null if there is none.
    /// </summary>
    private static Dictionary<string, object> FindReceipt(
        GenerationAttemptInspection inspection,
        string state
    ) {
        foreach (Dictionary<string, object> receipt in inspection.Receipts) {
            if (string.Equals(GenerationJson.String(receipt, "state", true), state, StringComparison.Ordinal)) return receipt;
        }
        return null;
    }
    /// <summary>
    /// All strings are empty; Staged stays null and Existing false.
    /// </summary>
    private static GenerationRollbackSlotProof EmptyProof() {
        return new GenerationRollbackSlotProof {
            GenerationId = "",
            RelativePath = "",
            Path = "",
            Payload = "",
            Sha256 = "",
            Identity = "",
            GenerationDirectoryIdentity = ""
        };
    }
    /// <summary>
    /// Returns the path relative to root with forward slashes, compared case-insensitively. The
    /// backslash appended to root keeps "C:\appX" from passing as inside "C:\app". Example: root
    /// "C:\app" and "C:\app\install\transactions\a1\private-staging\rollback-slot.intended.json"
    /// give "install/transactions/a1/private-staging/rollback-slot.intended.json".
    /// </summary>
    private static string RelativeToRoot(string root, string path) {
        string normalizedRoot = GenerationPath.NormalizeRoot(root).TrimEnd('\\') + "\\";
        string normalizedPath = Path.GetFullPath(path);
        if (!normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("TXN_ROLLBACK_SLOT_PATH_OUTSIDE_ROOT");
        }
        return normalizedPath.Substring(normalizedRoot.Length).Replace('\\', '/');
    }
    /// <summary>
    /// Missing keys count as 0, so the first Increment stores 1.
    /// </summary>
    private static void Increment(Dictionary<string, int> counts, string key) {
        counts[key] = Count(counts, key) + 1;
    }
    private static int Count(Dictionary<string, int> counts, string key) {
        int value; return counts.TryGetValue(key, out value) ? value : 0;
    }
    /// <summary>
    /// Adds each key only once, so the union holds no duplicates.
    /// </summary>
    private static void AddKeys(Dictionary<string, bool> destination, ICollection<string> keys) {
        foreach (string key in keys) if (!destination.ContainsKey(key)) destination.Add(key, true);
    }
}
