/*
 * Recomputes a generation's package authority digest from the receipts of a publish attempt and
 * checks it against the expected digest. The public overloads read the expected digest from the
 * single PUBLISH_INTENT receipt when it is not passed in, and all of them end in
 * VerifyFromAttemptCore. That method gathers per-package rows from PACKAGE_TREE_READY receipts or
 * from a CANDIDATE_READY selected set and requires exactly three packages. It checks each row
 * against the component references read from the generation root. When trees are verified, it also
 * checks each row against live content from a fresh capture, a supplied snapshot or a directory
 * scan. ValidateMetadataFromAttempt takes the same path but checks component packages only by
 * metadata, and any mismatch throws InvalidDataException with a code naming the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

static class GenerationPackageAuthority
{
    /// <summary>
    /// Reads the expected digest from the attempt's receipts and verifies trees by reading them
    /// from disk. Exactly one PUBLISH_INTENT receipt must exist: a second one throws DUPLICATE and
    /// none throws MISSING. The digest is that receipt's objects.packageAuthoritySha256.
    /// </summary>
    public static string VerifyFromAttempt(string generationRoot, GenerationAttemptInspection inspection)
    {
        Dictionary<string, object> authority = null;
        foreach (Dictionary<string, object> row in inspection.Receipts)
        {
            if (!string.Equals(GenerationJson.String(row, "state", true), "PUBLISH_INTENT", StringComparison.Ordinal))
                continue;
            if (authority != null)
                throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_DUPLICATE");
            authority = GenerationJson.Object(row, "objects");
        }
        if (authority == null)
            throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_MISSING");
        return VerifyFromAttempt(
            generationRoot,
            inspection,
            GenerationJson.String(authority, "packageAuthoritySha256", true));
    }

    /// <summary>
    /// Uses the same receipt lookup as the overload above, but live tree identities come from the
    /// given snapshot rather than fresh disk reads. A null snapshot behaves like that overload.
    /// </summary>
    public static string VerifyFromAttempt(
        string generationRoot,
        GenerationAttemptInspection inspection,
        GenerationTree.Snapshot snapshot)
    {
        Dictionary<string, object> authority = null;
        foreach (Dictionary<string, object> row in inspection.Receipts)
        {
            if (!string.Equals(GenerationJson.String(row, "state", true), "PUBLISH_INTENT", StringComparison.Ordinal))
                continue;
            if (authority != null)
                throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_DUPLICATE");
            authority = GenerationJson.Object(row, "objects");
        }
        if (authority == null)
            throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_MISSING");
        return VerifyFromAttempt(
            generationRoot,
            inspection,
            GenerationJson.String(authority, "packageAuthoritySha256", true),
            snapshot);
    }

    public static string VerifyFromAttempt(
        string generationRoot,
        GenerationAttemptInspection inspection,
        string expectedAuthoritySha256)
    {
        // A null snapshot makes the core capture or scan each package from disk.
        return VerifyFromAttempt(generationRoot, inspection, expectedAuthoritySha256, null);
    }

    public static string VerifyFromAttempt(
        string generationRoot,
        GenerationAttemptInspection inspection,
        string expectedAuthoritySha256,
        GenerationTree.Snapshot snapshot)
    {
        // verifyTrees is true, so each package's recorded tree hash is compared with live content.
        return VerifyFromAttemptCore(
            generationRoot,
            inspection,
            expectedAuthoritySha256,
            snapshot,
            true);
    }

    // Verifies the transaction-scoped authority without re-reading the
    // package trees.
    public static string ValidateMetadataFromAttempt(
        string generationRoot,
        GenerationAttemptInspection inspection)
    {
        Dictionary<string, object> authority = null;
        foreach (Dictionary<string, object> row in inspection.Receipts)
        {
            if (!string.Equals(GenerationJson.String(row, "state", true), "PUBLISH_INTENT", StringComparison.Ordinal))
                continue;
            if (authority != null)
                throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_DUPLICATE");
            authority = GenerationJson.Object(row, "objects");
        }
        if (authority == null)
            throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_MISSING");
        // Passes a null snapshot with verifyTrees false. Component packages go through
        // RequireCurrentComponentMetadata, and packages without a component reference get only
        // their recorded hashes checked.
        return VerifyFromAttemptCore(
            generationRoot,
            inspection,
            GenerationJson.String(authority, "packageAuthoritySha256", true),
            null,
            false);
    }

    /// <summary>
    /// Returns the recomputed digest only when it matches expectedAuthoritySha256, ignoring case.
    /// Each earlier check throws instead of returning.
    /// </summary>
    private static string VerifyFromAttemptCore(
        string generationRoot,
        GenerationAttemptInspection inspection,
        string expectedAuthoritySha256,
        GenerationTree.Snapshot snapshot,
        bool verifyTrees)
    {
        List<GenerationPackagePlan> transactionPackages;
        // claims maps a package id to the component reference recorded for this generation
        // version. transactionPackages holds the plans that supply each claimed package's unpack
        // layout below.
        Dictionary<string, GenerationComponentReference> claims =
            GenerationComponentReferences.ReadVersion(
                generationRoot,
                out transactionPackages);
        Dictionary<string, Dictionary<string, object>> rowsByPackage =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        object[] selected = null;
        // Receipts are read in order, so a later CANDIDATE_READY with a selected set replaces an
        // earlier one. A PACKAGE_TREE_READY that repeats a package id throws. A CANDIDATE_READY
        // without selectedPackageAuthorities is ignored.
        foreach (Dictionary<string, object> row in inspection.Receipts)
        {
            string state = GenerationJson.String(row, "state", true);
            Dictionary<string, object> objects = GenerationJson.Object(row, "objects");
            object selectedRows;
            if (string.Equals(state, "CANDIDATE_READY", StringComparison.Ordinal) &&
                objects.TryGetValue("selectedPackageAuthorities", out selectedRows))
            {
                selected = GenerationJson.Array(objects, "selectedPackageAuthorities");
            }
            else if (string.Equals(state, "PACKAGE_TREE_READY", StringComparison.Ordinal))
            {
                string packageId = GenerationJson.String(objects, "packageId", true);
                if (rowsByPackage.ContainsKey(packageId))
                    throw new InvalidDataException("PACKAGE_AUTHORITY_DUPLICATE:" + packageId);
                rowsByPackage[packageId] = objects;
            }
        }
        if (selected != null)
        {
            // The candidate's selected set replaces the individual
            // package-tree receipts.
            rowsByPackage.Clear();
            foreach (object value in selected)
            {
                Dictionary<string, object> row = value as Dictionary<string, object>;
                if (row == null)
                    throw new InvalidDataException("PACKAGE_AUTHORITY_ROW_INVALID");
                string packageId = GenerationJson.String(row, "packageId", true);
                if (rowsByPackage.ContainsKey(packageId))
                    throw new InvalidDataException("PACKAGE_AUTHORITY_DUPLICATE:" + packageId);
                // Keep the committed row constant.
                rowsByPackage[packageId] = row;
            }
        }

        // Exactly three packages must be present. For example, two tree receipts and no selected
        // set throw PACKAGE_AUTHORITY_CARDINALITY:2.
        if (rowsByPackage.Count != 3)
        {
            throw new InvalidDataException(
                "PACKAGE_AUTHORITY_CARDINALITY:" + rowsByPackage.Count.ToString());
        }
        List<string> packageIds = new List<string>(rowsByPackage.Keys);
        // Ordinal sorting fixes the row order, so the canonical JSON, and hence the digest, does
        // not depend on receipt order.
        packageIds.Sort(StringComparer.Ordinal);

        List<Dictionary<string, object>> authorityRows =
            new List<Dictionary<string, object>>();
        foreach (string packageId in packageIds)
        {
            Dictionary<string, object> claimed = rowsByPackage[packageId];
            string selectedLayout = GenerationPath.Relative(
                GenerationJson.String(claimed, "unpackTo", true));
            GenerationComponentReference expectedReference;
            object suppliedReference;
            bool expectReference = claims.TryGetValue(packageId, out expectedReference);
            bool hasReference = claimed.TryGetValue("componentReference", out suppliedReference);
            // A package listed in claims must carry an identical componentReference, compared as
            // canonical JSON, and a package not listed must carry none.
            if (expectReference != hasReference ||
                (expectReference &&
                    GenerationJson.Canonical(suppliedReference) !=
                    GenerationJson.Canonical(expectedReference.ManifestRow())))
            {
                throw new InvalidDataException(
                    "PACKAGE_COMPONENT_REFERENCE_MISMATCH:" + packageId);
            }

            Dictionary<string, object> live = null;
            if (expectReference)
            {
                GenerationPackagePlan transactionPackage = transactionPackages.Find(
                    delegate(GenerationPackagePlan plan) { return plan.Id == packageId; });
                // The plan's unpack path must equal the layout recorded in the receipt row, both
                // normalized by GenerationPath.Relative.
                if (GenerationPath.Relative(transactionPackage.UnpackTo) != selectedLayout)
                    throw new InvalidDataException(
                        "PACKAGE_COMPONENT_REFERENCE_LAYOUT_MISMATCH:" + packageId);
                // Uses the final path segment of generationRoot as the version name.
                string installRoot = GenerationComponentReferences.RootFromVersion(
                    generationRoot,
                    Path.GetFileName(generationRoot));
                string expectedRootIdentity = GenerationJson.String(
                    claimed,
                    "packageRootIdentity",
                    true);
                // A component package is checked in one of three ways: captured from disk, read
                // from the supplied snapshot, or, with verifyTrees false, compared by metadata
                // only.
                if (verifyTrees && snapshot == null)
                {
                    using (GenerationTree.Snapshot component =
                        GenerationComponentReferences.Capture(
                            installRoot,
                            transactionPackage,
                            expectedReference,
                            null,
                            "active-authority"))
                    {
                        // The captured root identity must equal the one recorded in the receipt
                        // before its directory and file lists become the live identity.
                        if (component.RootIdentity != expectedRootIdentity)
                        {
                            throw new InvalidDataException(
                                "PACKAGE_COMPONENT_ROOT_IDENTITY_CHANGED:" + packageId);
                        }
                        live = new Dictionary<string, object>
                        {
                            {"directories", component.CopyDirectories()},
                            {"files", component.CopyFiles()}
                        };
                    }
                }
                else if (verifyTrees)
                {
                    // The snapshot must hold a component at this layout with the recorded root
                    // identity. A missing component throws the same ROOT_IDENTITY_CHANGED code.
                    GenerationTree.Snapshot component = snapshot.FindComponent(selectedLayout);
                    if (component == null ||
                        component.RootIdentity != expectedRootIdentity)
                    {
                        throw new InvalidDataException(
                            "PACKAGE_COMPONENT_ROOT_IDENTITY_CHANGED:" + packageId);
                    }
                    live = GenerationTree.ProjectPackageIdentity(
                        snapshot,
                        generationRoot,
                        selectedLayout);
                }
                else
                {
                    // Check the component's metadata only; its file contents
                    // are not rehashed here.
                    RequireCurrentComponentMetadata(
                        installRoot,
                        transactionPackage,
                        expectedReference,
                        claimed);
                }
            }
            else if (verifyTrees)
            {
                // A package without a component reference lives under the generation root. Its
                // identity is projected from the snapshot or, with no snapshot, built from a scan
                // of its directory.
                live = snapshot == null
                    ? new Dictionary<string, object>()
                    : GenerationTree.ProjectPackageIdentity(
                        snapshot,
                        generationRoot,
                        selectedLayout);
                if (snapshot == null)
                {
                    string packageRoot = GenerationPath.UnderRoot(
                        generationRoot,
                        selectedLayout);
                    live["directories"] = GenerationTree.ScanDirectories(packageRoot);
                    live["files"] = GenerationTree.ScanFiles(packageRoot);
                }
            }
            string selectedSha = GenerationJson.String(claimed, "packageTreeSha256", true);
            // The recorded tree hash must be exactly 64 lowercase hex characters, although the
            // comparisons below ignore case.
            if (!Regex.IsMatch(selectedSha, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant))
                throw new InvalidDataException("PACKAGE_TREE_IDENTITY_INVALID:" + packageId);
            object selectedDirectoriesValue;
            // When the receipt row embeds its directory and file lists, their canonical JSON must
            // hash to the recorded value. With verifyTrees, the live identity must also serialize
            // to exactly that JSON.
            if (claimed.TryGetValue("directories", out selectedDirectoriesValue))
            {
                Dictionary<string, object> selectedIdentity =
                    new Dictionary<string, object>
                    {
                        {"directories", GenerationJson.Array(claimed, "directories")},
                        {"files", GenerationJson.Array(claimed, "files")}
                    };
                string selectedJson = GenerationJson.Canonical(selectedIdentity);
                if (!string.Equals(selectedSha, GenerationHash.Text(selectedJson), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("PACKAGE_TREE_IDENTITY_CHANGED:" + packageId);
                if (verifyTrees && !string.Equals(
                    GenerationJson.Canonical(live),
                    selectedJson,
                    StringComparison.Ordinal))
                    throw new InvalidDataException("PACKAGE_TREE_IDENTITY_CHANGED:" + packageId);
            }
            // With verifyTrees, the live identity's hash must also match, which covers rows that
            // carry only the hash.
            if (verifyTrees && !string.Equals(
                GenerationHash.Text(GenerationJson.Canonical(live)),
                selectedSha,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("PACKAGE_TREE_IDENTITY_CHANGED:" + packageId);
            }
            // Each authority row holds the package identity, layout and
            // reference.
            Dictionary<string, object> authorityRow = new Dictionary<string, object>();
            authorityRow["packageId"] = packageId;
            authorityRow["packageTreeSha256"] = selectedSha;
            // Backslashes become forward slashes, so a layout written with either separator
            // contributes the same text to the digest.
            authorityRow["unpackTo"] = selectedLayout.Replace('\\', '/');
            if (expectReference)
            {
                // Takes the reference from claims, which has already been shown equal to the
                // supplied one above.
                authorityRow["componentReference"] = expectedReference.ManifestRow();
            }
            authorityRows.Add(authorityRow);
        }
        // The digest covers the three rows in package-id order.
        string computed = GenerationHash.Text(GenerationJson.Canonical(authorityRows));
        if (!string.Equals(computed, expectedAuthoritySha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("PACKAGE_AUTHORITY_DIGEST_MISMATCH");
        return computed;
    }

    /// <summary>
    /// Checks a component package without hashing file contents. The resolved root's identity, its
    /// directory list and its file metadata must each equal the receipt's evidence.
    /// </summary>
    private static void RequireCurrentComponentMetadata(
        string installRoot,
        GenerationPackagePlan package,
        GenerationComponentReference reference,
        Dictionary<string, object> evidence)
    {
        Dictionary<string, object> currentRow;
        string componentRoot = GenerationComponentReferences.Resolve(
            installRoot,
            package,
            reference,
            out currentRow);
        string expectedRootIdentity = GenerationJson.String(evidence, "packageRootIdentity", true);
        if (GenerationFileIdentity.Capture(componentRoot) != expectedRootIdentity)
        {
            throw new InvalidDataException(
                "PACKAGE_COMPONENT_ROOT_IDENTITY_CHANGED:" + package.Id);
        }
        List<Dictionary<string, object>> expectedFiles =
            new List<Dictionary<string, object>>();
        // Copies each evidence file row and removes its sha256, so the comparison below covers
        // file metadata but not content hashes.
        object[] identityFiles = GenerationJson.Array(evidence, "files");
        foreach (object value in identityFiles)
        {
            Dictionary<string, object> row =
                new Dictionary<string, object>((Dictionary<string, object>)value);
            row.Remove("sha256");
            expectedFiles.Add(row);
        }
        // The root identity is captured again after the scans, so a root that changes between the
        // first check and the scans also fails.
        if (GenerationJson.Canonical(GenerationTree.ScanDirectories(componentRoot)) !=
                GenerationJson.Canonical(GenerationJson.Array(evidence, "directories")) ||
            GenerationJson.Canonical(GenerationTree.ScanFileMetadata(
                componentRoot,
                null,
                "active-authority")) != GenerationJson.Canonical(expectedFiles) ||
            GenerationFileIdentity.Capture(componentRoot) != expectedRootIdentity)
        {
            throw new InvalidDataException(
                "PACKAGE_COMPONENT_FILE_IDENTITY_CHANGED:" + package.Id);
        }
    }
}
