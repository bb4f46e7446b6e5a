/*
 * Recomputes a digest over exactly three package rows taken from an attempt's receipts and checks
 * it against an expected digest, throwing InvalidDataException with a coded message on any
 * disagreement. The public overloads either take the expected digest directly or read it from the
 * attempt's single PUBLISH_INTENT receipt, then all funnel into VerifyFromAttemptCore. The core
 * gathers package evidence from PACKAGE_TREE_READY receipts, or from a CANDIDATE_READY receipt's
 * compact list when one exists. It checks each package's component reference, root identity and
 * tree digest against either a full tree view (fresh capture, supplied snapshot or disk scan) or,
 * in metadata-only mode, RequireCurrentComponentMetadata. On success it returns the recomputed
 * digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

internal static class GenerationPackageAuthority
{
    /// <summary>
    /// The expected digest is packageAuthoritySha256 from the one PUBLISH_INTENT receipt's objects;
    /// zero or two such receipts throw before any package is examined.
    /// </summary>
    public static string VerifyFromAttempt(string generationRoot, GenerationAttemptInspection inspection)
    {
        Dictionary<string, object> target = null;
        foreach (Dictionary<string, object> receipt in inspection.Receipts)
        {
            if (string.Equals(GenerationJson.String(receipt, "state", true), "PUBLISH_INTENT", StringComparison.Ordinal))
            {
                // A second PUBLISH_INTENT throws even if both carry the same digest, so the
                // expected value is never chosen from several candidates.
                if (target != null)
                {
                    throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_DUPLICATE");
                }
                target = GenerationJson.Object(receipt, "objects");
            }
        }
        if (target == null)
        {
            throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_MISSING");
        }
        return VerifyFromAttempt(generationRoot, inspection, GenerationJson.String(target, "packageAuthoritySha256", true));
    }

    /// <summary>
    /// Same PUBLISH_INTENT lookup as the overload above, but the caller's snapshot is passed on, so
    /// tree identities are projected from it instead of being captured or scanned again.
    /// </summary>
    public static string VerifyFromAttempt(string generationRoot, GenerationAttemptInspection inspection, GenerationTree.Snapshot snapshot)
    {
        Dictionary<string, object> target = null;
        foreach (Dictionary<string, object> receipt in inspection.Receipts)
        {
            if (string.Equals(GenerationJson.String(receipt, "state", true), "PUBLISH_INTENT", StringComparison.Ordinal))
            {
                if (target != null)
                {
                    throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_DUPLICATE");
                }
                target = GenerationJson.Object(receipt, "objects");
            }
        }
        if (target == null)
        {
            throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_MISSING");
        }
        return VerifyFromAttempt(generationRoot, inspection, GenerationJson.String(target, "packageAuthoritySha256", true), snapshot);
    }

    public static string VerifyFromAttempt(string generationRoot, GenerationAttemptInspection inspection, string expectedAuthoritySha256)
    {
        // A null snapshot makes the core capture referenced components and scan unreferenced ones
        // from disk.
        return VerifyFromAttempt(generationRoot, inspection, expectedAuthoritySha256, null);
    }

    public static string VerifyFromAttempt(string generationRoot, GenerationAttemptInspection inspection, string expectedAuthoritySha256, GenerationTree.Snapshot snapshot)
    {
        return VerifyFromAttemptCore(generationRoot, inspection, expectedAuthoritySha256, snapshot, true);
    }

    /// <summary>
    /// Runs the core with verifyTrees false: no current tree identity is built, referenced
    /// components go through RequireCurrentComponentMetadata, and unreferenced ones only have their
    /// recorded digests checked for format and inline consistency.
    /// </summary>
    public static string ValidateMetadataFromAttempt(string generationRoot, GenerationAttemptInspection inspection)
    {
        Dictionary<string, object> target = null;
        foreach (Dictionary<string, object> receipt in inspection.Receipts)
        {
            if (string.Equals(GenerationJson.String(receipt, "state", true), "PUBLISH_INTENT", StringComparison.Ordinal))
            {
                if (target != null)
                {
                    throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_DUPLICATE");
                }
                target = GenerationJson.Object(receipt, "objects");
            }
        }
        if (target == null)
        {
            throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_MISSING");
        }
        return VerifyFromAttemptCore(
            generationRoot,
            inspection,
            GenerationJson.String(target, "packageAuthoritySha256", true),
            null,
            false);
    }

    private static string VerifyFromAttemptCore(
        string generationRoot,
        GenerationAttemptInspection inspection,
        string expectedAuthoritySha256,
        GenerationTree.Snapshot snapshot,
        bool verifyTrees)
    {
        List<GenerationPackagePlan> components;
        // references is keyed by package id; components is kept so the matching plan can be found
        // by id further down.
        Dictionary<string, GenerationComponentReference> references = GenerationComponentReferences.ReadVersion(generationRoot, out components);
        Dictionary<string, Dictionary<string, object>> selected = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        // If several CANDIDATE_READY receipts carry selectedPackageAuthorities, each overwrites
        // this, so the last one in receipt order is used.
        object[] compactAuthorities = null;
        foreach (Dictionary<string, object> receipt in inspection.Receipts)
        {
            string state = GenerationJson.String(receipt, "state", true);
            Dictionary<string, object> objects = GenerationJson.Object(receipt, "objects");
            // A CANDIDATE_READY receipt without the key falls through and is skipped by the
            // PACKAGE_TREE_READY test below.
            if (string.Equals(state, "CANDIDATE_READY", StringComparison.Ordinal) && objects.ContainsKey("selectedPackageAuthorities"))
            {
                compactAuthorities = GenerationJson.Array(objects, "selectedPackageAuthorities");
                continue;
            }
            if (!string.Equals(state, "PACKAGE_TREE_READY", StringComparison.Ordinal))
            {
                continue;
            }
            string packageId = GenerationJson.String(objects, "packageId", true);
            if (selected.ContainsKey(packageId))
            {
                throw new InvalidDataException("PACKAGE_AUTHORITY_DUPLICATE:" + packageId);
            }
            selected[packageId] = objects;
        }

        // When a compact list exists it replaces the PACKAGE_TREE_READY evidence entirely, though
        // duplicates among those receipts have already thrown above.
        if (compactAuthorities != null)
        {
            selected.Clear();
            foreach (object entry in compactAuthorities)
            {
                Dictionary<string, object> objects = entry as Dictionary<string, object>;
                if (objects == null)
                {
                    throw new InvalidDataException("PACKAGE_AUTHORITY_ROW_INVALID");
                }
                string packageId = GenerationJson.String(objects, "packageId", true);
                if (selected.ContainsKey(packageId))
                {
                    throw new InvalidDataException("PACKAGE_AUTHORITY_DUPLICATE:" + packageId);
                }
                selected[packageId] = objects;
            }
        }

        // Exactly three packages are required; for example two PACKAGE_TREE_READY receipts and no
        // compact list throws PACKAGE_AUTHORITY_CARDINALITY:2.
        if (selected.Count != 3)
        {
            throw new InvalidDataException("PACKAGE_AUTHORITY_CARDINALITY:" + selected.Count);
        }
        // Ordinal sorting makes the row order, and so the final digest, independent of receipt
        // order.
        List<string> ids = new List<string>(selected.Keys);
        ids.Sort(StringComparer.Ordinal);
        List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        foreach (string packageId in ids)
        {
            Dictionary<string, object> evidence = selected[packageId];
            string unpackTo = GenerationPath.Relative(GenerationJson.String(evidence, "unpackTo", true));
            GenerationComponentReference reference;
            object recordedReference;
            bool hasReference = references.TryGetValue(packageId, out reference);
            bool recordedHasReference = evidence.TryGetValue("componentReference", out recordedReference);
            // The reference must exist both in the current version and in the evidence, or in
            // neither; when present, the canonical JSON of the recorded row and the current
            // manifest row must be identical.
            if (hasReference != recordedHasReference ||
                (hasReference && GenerationJson.Canonical(recordedReference) != GenerationJson.Canonical(reference.ManifestRow())))
            {
                throw new InvalidDataException("PACKAGE_COMPONENT_REFERENCE_MISMATCH:" + packageId);
            }
            Dictionary<string, object> currentIdentity = null;
            if (hasReference)
            {
                GenerationPackagePlan package = components.Find(delegate (GenerationPackagePlan plan) { return plan.Id == packageId; });
                // The current plan's unpack path must equal the recorded one after both are made
                // relative.
                if (GenerationPath.Relative(package.UnpackTo) != unpackTo)
                {
                    throw new InvalidDataException("PACKAGE_COMPONENT_REFERENCE_LAYOUT_MISMATCH:" + packageId);
                }
                // The install root is derived from generationRoot and its last path segment.
                string installRoot = GenerationComponentReferences.RootFromVersion(generationRoot, Path.GetFileName(generationRoot));
                string recordedRootIdentity = GenerationJson.String(evidence, "packageRootIdentity", true);
                // Three cases: no snapshot means a fresh capture, a snapshot means a lookup in it,
                // and metadata-only mode means no tree identity at all.
                if (verifyTrees && snapshot == null)
                {
                    // The capture is disposed at the end of the using block, so directories and
                    // files are copied out into currentIdentity before that.
                    using (GenerationTree.Snapshot resolved = GenerationComponentReferences.Capture(installRoot, package, reference, null, "active-authority"))
                    {
                        if (resolved.RootIdentity != recordedRootIdentity)
                        {
                            throw new InvalidDataException("PACKAGE_COMPONENT_ROOT_IDENTITY_CHANGED:" + packageId);
                        }
                        currentIdentity = new Dictionary<string, object>
                        {
                            { "directories", resolved.CopyDirectories() },
                            { "files", resolved.CopyFiles() }
                        };
                    }
                }
                else if (verifyTrees)
                {
                    // The component is found by its unpack path; a missing component is reported
                    // the same way as a changed root identity.
                    GenerationTree.Snapshot resolved = snapshot.FindComponent(unpackTo);
                    if (resolved == null || resolved.RootIdentity != recordedRootIdentity)
                    {
                        throw new InvalidDataException("PACKAGE_COMPONENT_ROOT_IDENTITY_CHANGED:" + packageId);
                    }
                    currentIdentity = GenerationTree.ProjectPackageIdentity(snapshot, generationRoot, unpackTo);
                }
                else
                {
                    RequireCurrentComponentMetadata(installRoot, package, reference, evidence);
                }
            }
            else if (verifyTrees)
            {
                // For an unreferenced package with a snapshot the identity is projected from it;
                // without one it starts empty and is filled by scanning the package directory
                // under generationRoot.
                currentIdentity = snapshot == null
                    ? new Dictionary<string, object>()
                    : GenerationTree.ProjectPackageIdentity(snapshot, generationRoot, unpackTo);
                if (snapshot == null)
                {
                    string packageRoot = GenerationPath.UnderRoot(generationRoot, unpackTo);
                    currentIdentity["directories"] = GenerationTree.ScanDirectories(packageRoot);
                    currentIdentity["files"] = GenerationTree.ScanFiles(packageRoot);
                }
            }
            // The recorded digest must be exactly 64 lowercase hex characters; uppercase is
            // rejected here even though the comparisons below ignore case.
            string treeSha = GenerationJson.String(evidence, "packageTreeSha256", true);
            if (!Regex.IsMatch(treeSha, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant))
            {
                throw new InvalidDataException("PACKAGE_TREE_IDENTITY_INVALID:" + packageId);
            }
            object inlineDirectories;
            // Inline lists are optional; when directories is present, files is required too, and
            // their canonical hash must match treeSha.
            if (evidence.TryGetValue("directories", out inlineDirectories))
            {
                string inlineCanonical = GenerationJson.Canonical(new Dictionary<string, object>
                {
                    { "directories", GenerationJson.Array(evidence, "directories") },
                    { "files", GenerationJson.Array(evidence, "files") }
                });
                if (!string.Equals(treeSha, GenerationHash.Text(inlineCanonical), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("PACKAGE_TREE_IDENTITY_CHANGED:" + packageId);
                }
                // With tree verification, the current identity must also canonicalize to the same
                // text as the inline lists, not just hash the same.
                if (verifyTrees && !string.Equals(GenerationJson.Canonical(currentIdentity), inlineCanonical, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("PACKAGE_TREE_IDENTITY_CHANGED:" + packageId);
                }
            }
            // This check applies even without inline lists; in metadata-only mode it is skipped,
            // leaving treeSha checked only for format and against inline lists.
            if (verifyTrees && !string.Equals(GenerationHash.Text(GenerationJson.Canonical(currentIdentity)), treeSha, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("PACKAGE_TREE_IDENTITY_CHANGED:" + packageId);
            }
            // Each row holds only the id, the tree digest, unpackTo with forward slashes and, when
            // present, the reference row, so root identity and file lists affect the digest only
            // through treeSha.
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["packageId"] = packageId;
            row["packageTreeSha256"] = treeSha;
            row["unpackTo"] = unpackTo.Replace('\\', '/');
            if (hasReference)
            {
                row["componentReference"] = reference.ManifestRow();
            }
            rows.Add(row);
        }
        string authority = GenerationHash.Text(GenerationJson.Canonical(rows));
        // The comparison ignores case, and the method returns the recomputed value rather than the
        // expected argument.
        if (!string.Equals(authority, expectedAuthoritySha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("PACKAGE_AUTHORITY_DIGEST_MISMATCH");
        }
        return authority;
    }

    /// <summary>
    /// For a referenced component in metadata-only mode, checks the resolved root identity, then
    /// scans directories and file metadata, then checks the root identity again, so a change made
    /// during the scan is also reported.
    /// </summary>
    private static void RequireCurrentComponentMetadata(
        string installRoot,
        GenerationPackagePlan package,
        GenerationComponentReference reference,
        Dictionary<string, object> evidence)
    {
        Dictionary<string, object> currentRow;
        string packageRoot = GenerationComponentReferences.Resolve(installRoot, package, reference, out currentRow);
        string recordedRootIdentity = GenerationJson.String(evidence, "packageRootIdentity", true);
        if (GenerationFileIdentity.Capture(packageRoot) != recordedRootIdentity)
        {
            throw new InvalidDataException("PACKAGE_COMPONENT_ROOT_IDENTITY_CHANGED:" + package.Id);
        }
        List<Dictionary<string, object>> expectedFiles = new List<Dictionary<string, object>>();
        foreach (object item in GenerationJson.Array(evidence, "files"))
        {
            // Each recorded file entry is copied before sha256 is removed, leaving the evidence
            // untouched; only the remaining fields are compared with the metadata scan.
            Dictionary<string, object> source = new Dictionary<string, object>((Dictionary<string, object>)item);
            source.Remove("sha256");
            expectedFiles.Add(source);
        }
        if (GenerationJson.Canonical(GenerationTree.ScanDirectories(packageRoot)) != GenerationJson.Canonical(GenerationJson.Array(evidence, "directories")) ||
            GenerationJson.Canonical(GenerationTree.ScanFileMetadata(packageRoot, null, "active-authority")) != GenerationJson.Canonical(expectedFiles) ||
            GenerationFileIdentity.Capture(packageRoot) != recordedRootIdentity)
        {
            throw new InvalidDataException("PACKAGE_COMPONENT_FILE_IDENTITY_CHANGED:" + package.Id);
        }
    }
}
