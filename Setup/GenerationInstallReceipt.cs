/*
 * Builds, stages, publishes and verifies a canonical JSON install receipt that binds the installed
 * state to one generation pointer. Stage derives the receipt from the pointer and the attempt's
 * common record. It checks the pointer hash against newPointerSha256 and writes the receipt once
 * into the attempt's private staging area, returning an earlier staged copy if one is readable.
 * PublishStaged then replaces root/install/receipt.json with the staged text by compare-and-swap,
 * keeping a backup in the attempt directory. Verify and ReadVerifiedPayload reread the published
 * file and apply the same VerifyPayload checks used at every stage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

// Install receipt for an immutable-generation publication.
internal static class GenerationInstallReceipt
{
    public static GenerationStagedText Stage(string attemptDir, Dictionary<string, object> common, Dictionary<string, object> pointer)
    {
        // The hash is taken over the canonical pointer text, so key order or spacing in the source
        // pointer cannot change it. A mismatch means common describes a different pointer.
        string pointerSha = GenerationHash.Text(GenerationJson.Canonical(pointer));
        if (!string.Equals(pointerSha, GenerationJson.String(common, "newPointerSha256", true), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("INSTALL_RECEIPT_POINTER_SHA_MISMATCH");
        }

        Dictionary<string, object> receipt = new Dictionary<string, object>();
        receipt["activePointerSha256"] = pointerSha;
        receipt["attemptId"] = GenerationJson.String(common, "attemptId", true);
        // The timestamp makes each freshly built receipt differ, but VerifyPayload does not check
        // it, so an older staged receipt still passes.
        receipt["committedAtUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        receipt["generationId"] = GenerationJson.String(pointer, "generationId", true);
        receipt["generationManifestSha256"] = GenerationJson.String(pointer, "generationManifestSha256", true);
        receipt["layout"] = "immutable-generation-v1";
        receipt["recordKind"] = "immutable_generation_install_receipt";
        receipt["schemaVersion"] = 1;
        string raw = GenerationJson.Canonical(receipt);
        // Verifying before staging catches a pointer whose publishedAttemptId disagrees with
        // common's attemptId, since both feed the same field.
        VerifyPayload(pointer, raw);

        string stagedPath = Path.Combine(attemptDir, "private-staging", "install-receipt.intended-new.json");
        GenerationStagedText existing;
        // On a retry the already staged receipt is returned instead of the new one, keeping staged
        // bytes stable across runs, provided it still matches the pointer.
        if (GenerationDurableFile.TryReadImmutableText(stagedPath, out existing))
        {
            VerifyPayload(pointer, existing.Payload);
            return existing;
        }
        return GenerationDurableFile.StageNewText(stagedPath, raw);
    }

    public static string PublishStaged(string root, string attemptDir, Dictionary<string, object> common, Dictionary<string, object> pointer, GenerationStagedText staged, string expectedExisting, string expectedExistingIdentity)
    {
        if (!string.Equals(GenerationHash.Text(GenerationJson.Canonical(pointer)), GenerationJson.String(common, "newPointerSha256", true), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("INSTALL_RECEIPT_POINTER_SHA_MISMATCH");
        }
        if (staged == null)
        {
            throw new ArgumentNullException("staged");
        }
        VerifyPayload(pointer, staged.Payload);

        string target = Path.Combine(root, "install", "receipt.json");
        GenerationStagedText published;
        // Published bytes equal to the staged bytes mean an earlier run already published this
        // receipt. The identities must agree as well.
        if (GenerationDurableFile.TryReadImmutableText(target, out published) && string.Equals(published.Payload, staged.Payload, StringComparison.Ordinal))
        {
            if (!string.Equals(published.Identity, staged.Identity, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("INSTALL_RECEIPT_SAME_BYTES_DIFFERENT_IDENTITY");
            }
            GenerationStagedText stillStaged;
            // Identical published bytes while the staged file is still readable at its own path is
            // rejected as an alias rather than treated as done.
            if (GenerationDurableFile.TryReadImmutableText(staged.Path, out stillStaged))
            {
                throw new InvalidDataException("INSTALL_RECEIPT_STAGED_AND_PUBLISHED_ALIAS_INVALID");
            }
            return staged.Sha256;
        }

        string backupPath = Path.Combine(attemptDir, "install-receipt.before.json");
        // The replace only proceeds if the target still matches expectedExisting and
        // expectedExistingIdentity. The prior receipt is kept at backupPath.
        GenerationDurableFile.ReplaceStagedTextCas(target, staged, expectedExisting, expectedExistingIdentity, backupPath);
        // The file on disk is rehashed to confirm the replace actually left the staged bytes in
        // place.
        if (!string.Equals(GenerationHash.File(target), staged.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("INSTALL_RECEIPT_READBACK_MISMATCH");
        }
        return staged.Sha256;
    }

    public static void Verify(string root, Dictionary<string, object> pointer)
    {
        string identity;
        // The identity is discarded; callers of Verify only need success or an exception.
        ReadVerifiedPayload(root, pointer, out identity);
    }

    public static string ReadVerifiedPayload(string root, Dictionary<string, object> pointer, out string identity)
    {
        GenerationStagedText published;
        if (!GenerationDurableFile.TryReadImmutableText(Path.Combine(root, "install", "receipt.json"), out published))
        {
            throw new InvalidDataException("INSTALL_RECEIPT_MISSING");
        }
        identity = published.Identity;
        VerifyPayload(pointer, published.Payload);
        return published.Payload;
    }

    public static void VerifyPayload(Dictionary<string, object> pointer, string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            throw new InvalidDataException("INSTALL_RECEIPT_MISSING");
        }
        Dictionary<string, object> receipt = GenerationJson.ParseObject(raw);
        // Round-trip check: raw must equal the re-canonicalized parse. Valid values with extra
        // whitespace or a different key order are therefore rejected.
        if (!string.Equals(raw, GenerationJson.Canonical(receipt), StringComparison.Ordinal))
        {
            throw new InvalidDataException("INSTALL_RECEIPT_NONCANONICAL");
        }
        if (GenerationJson.Integer(receipt, "schemaVersion") != 1 ||
            !string.Equals(GenerationJson.String(receipt, "recordKind", true), "immutable_generation_install_receipt", StringComparison.Ordinal) ||
            !string.Equals(GenerationJson.String(receipt, "layout", true), "immutable-generation-v1", StringComparison.Ordinal))
        {
            throw new InvalidDataException("INSTALL_RECEIPT_SCHEMA_INVALID");
        }
        string pointerRaw = GenerationJson.Canonical(pointer);
        // attemptId is matched against the pointer's publishedAttemptId, not against common.
        // Hashes compare case-insensitively and ids compare ordinally.
        if (!string.Equals(GenerationJson.String(receipt, "activePointerSha256", true), GenerationHash.Text(pointerRaw), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(GenerationJson.String(receipt, "generationId", true), GenerationJson.String(pointer, "generationId", true), StringComparison.Ordinal) ||
            !string.Equals(GenerationJson.String(receipt, "generationManifestSha256", true), GenerationJson.String(pointer, "generationManifestSha256", true), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(GenerationJson.String(receipt, "attemptId", true), GenerationJson.String(pointer, "publishedAttemptId", true), StringComparison.Ordinal))
        {
            throw new InvalidDataException("INSTALL_RECEIPT_AUTHORITY_MISMATCH");
        }
    }
}
