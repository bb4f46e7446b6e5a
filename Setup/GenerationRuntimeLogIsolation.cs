/*
 * Moves a Chromium debug.log out of a version's main directory into the root's logs directory, but
 * only when nothing authoritative declares that file. HasLog tests whether the file exists.
 * PreserveFromVerifiedAuthority checks the manifest text against a given digest and generation id,
 * returns early when the manifest or a PACKAGE_TREE_READY or CANDIDATE_READY receipt declares the
 * log, and otherwise pins the directory chain and renames the log under a lease bound to its
 * identity. IsDeclaredInPackage answers the per-package question for receipts.
 */
using System;
using System.Collections.Generic;
using System.IO;

// Chromium creates this file inside Main\ before the ordinary candidate
// snapshot runs, so its arrival belongs to a single version directory.  When
// that exact version has no authoritative proposal or committed receipt, the
// log is runtime exhaust rather than binary authority.  Preserve the object by
// durable same-volume rename before the unchanged attempt recovery continues;
// do not read, stream, hash, or reuse its contents.
internal static class GenerationRuntimeLogIsolation {
    internal static bool HasLog(string generationRoot) {
        // The path is relative to the version directory, so this looks at
        // <version>/main/debug.log.
        string logPath = GenerationPath.UnderRoot(generationRoot, "main/debug.log");
        return GenerationPath.RequirePlainFileOrAbsent(logPath);
    }

    internal static void PreserveFromVerifiedAuthority(string root,
                                                       string generationRoot,
                                                       string generationId,
                                                       string manifestSha,
                                                       GenerationAttemptInspection inspection) {
        string generation = GenerationPath.RequireOwnedPlainDirectory(generationRoot, "main", false);
        string logPath = GenerationPath.UnderRoot(generation, "debug.log");
        string logIdentity;
        // No plain file at the log path means nothing to preserve; the identity captured here is
        // the one every later check compares against.
        if (!GenerationPath.TryGetPlainFileIdentity(logPath, out logIdentity)) {
            return;
        }

        // Bind the verified manifest row to its exact bytes before walking the
        // embedded deployment observations. A declared package file is an
        // output tree entry, not preserved runtime exhaust.
        GenerationStagedText manifestText;
        // Digest comparison ignores hex case; a missing or unreadable manifest fails the same way
        // as a changed one.
        if (!GenerationDurableFile.TryReadImmutableText(Path.Combine(generationRoot, "generation-manifest.json"),
                                                        out manifestText) ||
            !string.Equals(manifestText.Sha256, manifestSha, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("RUNTIME_LOG_MANIFEST_BINDING_CHANGED");
        }
        Dictionary<string, object> manifest = GenerationJson.ParseObject(manifestText.Payload);
        // The payload must already be canonical JSON and must name the expected generation.
        if (!string.Equals(manifestText.Payload, GenerationJson.Canonical(manifest), StringComparison.Ordinal) ||
            !string.Equals(GenerationJson.String(manifest, "generationId", true), generationId,
                           StringComparison.Ordinal)) {
            throw new InvalidDataException("RUNTIME_LOG_MANIFEST_BINDING_CHANGED");
        }
        // Manifest rows use paths relative to the version directory, so the log appears as
        // 'main/debug.log'; a match in any letter case marks it as declared output and leaves it
        // in place.
        foreach (object raw in GenerationJson.Array(manifest, "files")) {
            var observation = raw as Dictionary<string, object>;
            if (observation == null) {
                throw new InvalidDataException("RUNTIME_LOG_MANIFEST_ROW_INVALID");
            }
            if (string.Equals(GenerationJson.String(observation, "relativePath", true),
                              "main/debug.log", StringComparison.OrdinalIgnoreCase)) {
                return;
            }
        }
        // Each receipt's objects map is read before its state is checked. A PACKAGE_TREE_READY
        // receipt is tested as one package, and a CANDIDATE_READY receipt through each
        // selectedPackageAuthorities row when that key exists; any declaration stops the move.
        foreach (Dictionary<string, object> receipt in inspection.Receipts) {
            Dictionary<string, object> objects = GenerationJson.Object(receipt, "objects");
            if (GenerationJson.String(receipt, "state", true) == "PACKAGE_TREE_READY" &&
                IsDeclaredInPackage(objects)) {
                return;
            }
            object selected;
            if (GenerationJson.String(receipt, "state", true) == "CANDIDATE_READY" &&
                objects.TryGetValue("selectedPackageAuthorities", out selected)) {
                foreach (object raw in GenerationJson.Array(objects, "selectedPackageAuthorities")) {
                    var package = raw as Dictionary<string, object>;
                    if (package == null) {
                        throw new InvalidDataException("PACKAGE_AUTHORITY_ROW_INVALID");
                    }
                    if (IsDeclaredInPackage(package)) {
                        return;
                    }
                }
            }
        }

        // Guid 'N' format gives 32 hex digits without hyphens, producing a name like
        // chromium-debug-<32 hex>.log.
        string destinationName = "chromium-debug-" + Guid.NewGuid().ToString("N") + ".log";
        if (!GenerationPath.IsSafeComponent(destinationName) ||
            !destinationName.StartsWith("chromium-debug-", StringComparison.Ordinal) ||
            !destinationName.EndsWith(".log", StringComparison.Ordinal)) {
            throw new InvalidDataException("RUNTIME_LOG_DESTINATION_NAME_INVALID");
        }

        var handles = new List<Microsoft.Win32.SafeHandles.SafeFileHandle>();
        try {
            // Consolidate the successor's private authority hierarchy for the
            // native rename, then pin the exact source under Main\ before
            // deriving its lease.  The pins carry post-unlock service ACL /
            // reparse rechecks; disposing exact leases erases repeated opens.
            handles.Add(GenerationFileIdentity.OpenPinnedDirectory(root));
            handles.Add(GenerationFileIdentity.OpenPinnedDirectory(
                Path.Combine(root, "versions")));
            handles.Add(GenerationFileIdentity.OpenPinnedDirectory(generationRoot));
            handles.Add(GenerationFileIdentity.OpenPinnedDirectory(generation));
            string logs = GenerationPath.RequireOwnedPlainDirectory(root, "logs", true);
            Microsoft.Win32.SafeHandles.SafeFileHandle logsHandle =
                GenerationFileIdentity.OpenPinnedDirectory(logs);
            handles.Add(logsHandle);
            // Destination absence is checked here, before the lease opens, and again just before
            // renaming.
            string destination = GenerationPath.RequireAbsentPath(logs, destinationName);
            using (FileStream lease =
                       GenerationFileIdentity.OpenRuntimeLogRenameLease(logPath, logIdentity)) {
                // The lease must refer to a single-link regular file with the identity seen at the
                // start, and the path must still resolve to it; a hard-linked or replaced log
                // fails.
                if (!string.Equals(logIdentity,
                                   GenerationFileIdentity.RequireSingleLinkRegularFileHandle(
                                       lease, "runtime-log"),
                                   StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(logIdentity,
                                   GenerationFileIdentity.CaptureImmutableFile(logPath),
                                   StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("RUNTIME_LOG_SOURCE_CHANGED");
                }

                // A later winning mutator owns its destination; do not inspect
                // or overwrite contents at a losing pathname here.
                GenerationPath.RequireAbsentPath(logs, destinationName);
                // The rename targets the pinned logs handle plus a bare name rather than a path,
                // and afterwards the destination must show the original identity.
                GenerationFileIdentity.RenameRuntimeLogLease(lease, logsHandle, destinationName);
                if (!string.Equals(logIdentity, GenerationFileIdentity.CaptureImmutableFile(destination),
                                   StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("RUNTIME_LOG_PRESERVED_OBJECT_CHANGED");
                }
                return;
            }
        } finally {
            // Handles are released in reverse order after the using block has closed the lease, on
            // success and failure alike.
            for (int index = handles.Count - 1; index >= 0; index--) {
                handles[index].Dispose();
            }
        }
    }

    private static bool IsDeclaredInPackage(Dictionary<string, object> package) {
        // Only packages unpacked to main can declare the log; their file rows are relative to
        // main, so the match below is on 'debug.log'.
        if (!string.Equals(GenerationJson.String(package, "unpackTo", true), "main",
                           StringComparison.OrdinalIgnoreCase)) {
            return false;
        }
        // Rows may list files under 'files' or under 'packageFileIdentities'; 'files' is used when
        // both exist.
        string filesField = package.ContainsKey("files") ? "files" : "packageFileIdentities";
        foreach (object raw in GenerationJson.Array(package, filesField)) {
            var file = raw as Dictionary<string, object>;
            if (file == null) {
                throw new InvalidDataException("PACKAGE_AUTHORITY_ROW_INVALID");
            }
            if (string.Equals(GenerationJson.String(file, "relativePath", true), "debug.log",
                              StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }
        return false;
    }
}
