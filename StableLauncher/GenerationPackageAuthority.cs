/*
 * Recomputes a digest over the package set of a generation attempt and checks it against an
 * expected value, using the attempt's receipts and the unpacked trees on disk. The first overload
 * finds the attempt's single PUBLISH_INTENT receipt and passes its packageAuthoritySha256 to the
 * second overload. The second overload gathers one row per package, rescans each package's unpack
 * directory, and checks the scan against the row's committed tree hash. It then hashes the rows it
 * built. Any mismatch throws InvalidDataException with a code string, and success returns the
 * computed digest.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal static class GenerationPackageAuthority
{
    public static string VerifyFromAttempt(string generationRoot, GenerationAttemptInspection inspection)
    {
        // A second PUBLISH_INTENT throws, so exactly one must be present.
        Dictionary<string, object> intent = null;
        foreach (var receipt in inspection.Receipts)
        {
            if (string.Equals(GenerationJson.String(receipt, "state", true), "PUBLISH_INTENT", StringComparison.Ordinal))
            {
                if (intent != null) throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_DUPLICATE");
                intent = GenerationJson.Object(receipt, "objects");
            }
        }
        if (intent == null) throw new InvalidDataException("PACKAGE_AUTHORITY_PUBLISH_INTENT_MISSING");
        return VerifyFromAttempt(generationRoot, inspection, GenerationJson.String(intent, "packageAuthoritySha256", true));
    }

    public static string VerifyFromAttempt(
        string generationRoot,
        GenerationAttemptInspection inspection,
        string expectedAuthoritySha256)
    {
        var rows = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        // If several CANDIDATE_READY receipts carry selectedPackageAuthorities, the last one in
        // receipt order wins.
        object[] selectedRows = null;
        foreach (var receipt in inspection.Receipts)
        {
            string state = GenerationJson.String(receipt, "state", true);
            var objects = GenerationJson.Object(receipt, "objects");
            object rawSelected;
            if (string.Equals(state, "CANDIDATE_READY", StringComparison.Ordinal)
                && objects.TryGetValue("selectedPackageAuthorities", out rawSelected))
            {
                selectedRows = GenerationJson.Array(objects, "selectedPackageAuthorities");
            }
            else if (string.Equals(state, "PACKAGE_TREE_READY", StringComparison.Ordinal))
            {
                string packageId = GenerationJson.String(objects, "packageId", true);
                if (rows.ContainsKey(packageId)) throw new InvalidDataException("PACKAGE_AUTHORITY_DUPLICATE:" + packageId);
                rows[packageId] = objects;
            }
        }
        if (selectedRows != null)
        {
            // A selection list replaces every PACKAGE_TREE_READY row. Duplicate ids among those
            // rows have already thrown in the loop above.
            rows.Clear();
            foreach (object rawRow in selectedRows)
            {
                var row = rawRow as Dictionary<string, object>;
                if (row == null) throw new InvalidDataException("PACKAGE_AUTHORITY_ROW_INVALID");
                var packageId = GenerationJson.String(row, "packageId", true);
                if (rows.ContainsKey(packageId)) throw new InvalidDataException("PACKAGE_AUTHORITY_DUPLICATE:" + packageId);
                rows[packageId] = row;
            }
        }
        // Exactly three distinct packages are required. For example, two rows give
        // "PACKAGE_AUTHORITY_CARDINALITY:2".
        if (rows.Count != 3) throw new InvalidDataException("PACKAGE_AUTHORITY_CARDINALITY:" + rows.Count);
        var packageIds = new List<string>(rows.Keys);
        // Ordinal sorting makes the authority list, and so its digest, independent of receipt
        // order.
        packageIds.Sort(StringComparer.Ordinal);
        var authority = new List<Dictionary<string, object>>();
        foreach (string packageId in packageIds)
        {
            var row = rows[packageId];
            // The recorded path is made relative and resolved under generationRoot before the
            // directory is scanned.
            string unpackTo = GenerationPath.Relative(GenerationJson.String(row, "unpackTo", true));
            string unpackAbsolute = GenerationPath.UnderRoot(generationRoot, unpackTo);
            var liveTree = new Dictionary<string, object>();
            liveTree["directories"] = GenerationTree.ScanDirectories(unpackAbsolute);
            liveTree["files"] = GenerationTree.ScanFiles(unpackAbsolute);
            string liveTreeSha = GenerationHash.Text(GenerationJson.Canonical(liveTree));
            string committedTreeSha = GenerationJson.String(row, "packageTreeSha256", true);
            object recordedInventoryRaw;
            // A row that carries its own inventory must match the live scan as canonical text. Its
            // committed hash must also be the hash of that inventory. This catches both on-disk
            // changes and a row whose hash does not describe its listed contents.
            if (row.TryGetValue("directories", out recordedInventoryRaw))
            {
                string recordedInventory = GenerationJson.Canonical(new Dictionary<string, object>
                {
                    ["directories"] = GenerationJson.Array(row, "directories"),
                    ["files"] = GenerationJson.Array(row, "files")
                });
                if (!string.Equals(GenerationJson.Canonical(liveTree), recordedInventory, StringComparison.Ordinal)
                    || !string.Equals(
                        committedTreeSha,
                        GenerationHash.Text(recordedInventory),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("PACKAGE_TREE_IDENTITY_CHANGED:" + packageId);
                }
            }
            // Hex digests are compared case-insensitively, so "AB" and "ab" match.
            if (!string.Equals(
                    liveTreeSha,
                    committedTreeSha,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("PACKAGE_TREE_IDENTITY_CHANGED:" + packageId);
            }
            var authorityRow = new Dictionary<string, object>();
            authorityRow["packageId"] = packageId;
            authorityRow["packageTreeSha256"] = committedTreeSha;
            // Backslashes become forward slashes, so the digest does not depend on the path
            // separator used when recording.
            authorityRow["unpackTo"] = unpackTo.Replace('\\', '/');
            authority.Add(authorityRow);
        }
        // Only packageId, packageTreeSha256 and unpackTo per package feed the digest. Other row
        // fields do not affect it.
        string authoritySha = GenerationHash.Text(GenerationJson.Canonical(authority));
        if (!string.Equals(authoritySha, expectedAuthoritySha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("PACKAGE_AUTHORITY_DIGEST_MISMATCH");
        return authoritySha;
    }
}
