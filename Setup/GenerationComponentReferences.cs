/*
 * Validates and resolves cross-generation component references, where a generation's runtime or
 * images package is taken from another owner generation under versions/ instead of being stored in
 * the borrower. Read and ReadVersion parse a manifest's componentRefs rows and check their shape,
 * order and package scope, and ForKind picks the reference for one package kind. Resolve turns a
 * reference into the owner's component directory after proving the owner manifest's digest,
 * canonical form and matching package plan. Capture then pins that directory and compares a leased
 * snapshot with the owner's declared rows, and RequireRetainedCurrent re-resolves each reference
 * against an existing snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

// Immutable versions borrow each BIND_EXPLICIT runtime/images package tree
// from its exact launcher-selected owner. Staging still copies this complete
// content into its on-volume candidate, but never under Main: adjacent
// AppData\Local\Chromium\... output would retain the Program Files Information
// Store claim. Ordinary generations keep the self-contained Main shape.
internal sealed class GenerationComponentReference {
    /// <summary>
    /// Key of the borrowed package; Read requires it to name a runtime or images plan of the
    /// borrower and requires rows to be in strictly ascending ordinal order of this value.
    /// </summary>
    internal string PackageId;
    /// <summary>
    /// Must match the sha256-plus-64-lowercase-hex pattern and differ from the borrower's own
    /// generation id; it also names the owner directory under versions/.
    /// </summary>
    internal string OwnerGenerationId;
    /// <summary>
    /// 64 lowercase hex digits, compared exactly, case included, against the digest of the owner's
    /// generation-manifest.json text in Resolve.
    /// </summary>
    internal string OwnerManifestSha256;

    /// <summary>
    /// Emits exactly the three keys Read accepts; Read rejects any row that does not have exactly
    /// three entries.
    /// </summary>
    internal Dictionary<string, object> ManifestRow() {
        return new Dictionary<string, object> {
            { "ownerGenerationId", OwnerGenerationId },
            { "ownerManifestSha256", OwnerManifestSha256 },
            { "packageId", PackageId }
        };
    }
}

internal static class GenerationComponentReferences {
    /// <summary>
    /// Anchored with \A and \z so the whole string must match, and only lowercase hex digits are
    /// accepted.
    /// </summary>
    private static readonly Regex GenerationId = new Regex("\\Asha256-[0-9a-f]{64}\\z",
        RegexOptions.CultureInvariant);
    private static readonly Regex Sha256 = new Regex("\\A[0-9a-f]{64}\\z",
        RegexOptions.CultureInvariant);

    // The embedded authority contains exactly the fields emitted by the
    // launcher and keeps package order irrelevant while rejecting omission.
    internal static Dictionary<string, GenerationComponentReference> Read(
        Dictionary<string, object> manifest,
        List<GenerationPackagePlan> packages,
        string borrowerId) {
        // Keys follow PackageId as written, compared ordinally; a manifest without componentRefs
        // yields this empty map, which ForKind treats as no borrowing.
        var result = new Dictionary<string, GenerationComponentReference>(StringComparer.Ordinal);
        if (!manifest.ContainsKey("componentRefs")) {
            return result;
        }
        object[] raw = GenerationJson.Array(manifest, "componentRefs");
        // An empty array is rejected rather than treated like an absent key, and more than two
        // rows fail as well.
        if (raw.Length == 0 || raw.Length > 2) {
            throw new InvalidDataException("GENERATION_COMPONENT_REFERENCE_CARDINALITY");
        }
        // Because this starts as the empty string, the ascending check below also rejects an empty
        // PackageId, since comparing two empty strings gives zero.
        string previous = "";
        foreach (object value in raw) {
            var row = value as Dictionary<string, object>;
            if (row == null || row.Count != 3) {
                throw new InvalidDataException("GENERATION_COMPONENT_REFERENCE_INVALID");
            }
            var reference = new GenerationComponentReference {
                PackageId = GenerationJson.String(row, "packageId", true),
                OwnerGenerationId = GenerationJson.String(row, "ownerGenerationId", true),
                OwnerManifestSha256 = GenerationJson.String(row, "ownerManifestSha256", true)
            };
            // Requiring each PackageId to sort strictly after the previous one rejects duplicates,
            // so result.Add cannot throw, and fixes one accepted row order: 'images' then
            // 'runtime' passes while the reverse fails. A reference whose owner is the borrower
            // itself is also refused.
            if (StringComparer.Ordinal.Compare(previous, reference.PackageId) >= 0 ||
                !GenerationId.IsMatch(reference.OwnerGenerationId) ||
                !Sha256.IsMatch(reference.OwnerManifestSha256) ||
                reference.OwnerGenerationId == borrowerId) {
                throw new InvalidDataException("GENERATION_COMPONENT_REFERENCE_INVALID");
            }
            // The package must appear in the borrower's own plan list, and only runtime and images
            // kinds may be borrowed; anything else fails with the scope error.
            GenerationPackagePlan package = packages.Find(plan => plan.Id == reference.PackageId);
            if (package == null || (package.Kind != "runtime" && package.Kind != "images")) {
                throw new InvalidDataException("GENERATION_COMPONENT_REFERENCE_SCOPE");
            }
            result.Add(reference.PackageId, reference);
            previous = reference.PackageId;
        }
        return result;
    }

    internal static GenerationComponentReference ForKind(
        Dictionary<string, GenerationComponentReference> references,
        List<GenerationPackagePlan> packages,
        string kind) {
        // With no references the package list is never searched, so the null plan list that
        // ReadVersion returns for unborrowed generations is harmless here.
        if (references.Count == 0) {
            return null;
        }
        // Find returns the first plan of this kind, so only that plan's reference is considered;
        // null comes back when no plan has the kind or that plan is not borrowed.
        GenerationPackagePlan package = packages.Find(plan => plan.Kind == kind);
        GenerationComponentReference reference;
        return package != null && references.TryGetValue(package.Id, out reference) ? reference : null;
    }

    internal static Dictionary<string, GenerationComponentReference>
    ReadVersion(string generationRoot, out List<GenerationPackagePlan> plans) {
        // Reads the staged manifest in the given version directory; its own generationId becomes
        // the borrower id that Read forbids as an owner.
        Dictionary<string, object> manifest = GenerationJson.ParseObject(
            GenerationDurableFile.ObserveStagedText(
                Path.Combine(generationRoot, "generation-manifest.json")).Payload);
        // Packages are parsed only when componentRefs exists; otherwise plans stays null and Read
        // returns its empty map before touching the list.
        plans = manifest.ContainsKey("componentRefs")
            ? GenerationTree.ParsePackages(GenerationJson.Array(manifest, "packages"))
            : null;
        return Read(manifest, plans, GenerationJson.String(manifest, "generationId", true));
    }

    // The launcher owns component selection. Bind its exact package identity,
    // extraction root, and every component byte to the declared owner.
    internal static bool Matches(GenerationPackagePlan expected, GenerationPackagePlan actual) {
        // Id, Kind and Version compare ordinally, the archive digest ignores hex case, and
        // UnpackTo is compared in its GenerationPath.Relative normalized form on both sides.
        return expected.Id == actual.Id &&
               expected.Kind == actual.Kind &&
               expected.Version == actual.Version &&
               string.Equals(expected.ArchiveSha256, actual.ArchiveSha256,
                             StringComparison.OrdinalIgnoreCase) &&
               GenerationPath.Relative(expected.UnpackTo) == GenerationPath.Relative(actual.UnpackTo);
    }

    internal static string RelativePath(GenerationPackagePlan package, string generationId) {
        // Example: generation sha256-<64 hex> with UnpackTo 'runtime\bin' gives
        // 'versions/sha256-<64 hex>/runtime/bin', with backslashes turned into forward slashes.
        return "versions/" + generationId + "/" +
               GenerationPath.Relative(package.UnpackTo).Replace('\\', '/');
    }

    // CandidatePackager passes its temporary candidate directly; the borrower's
    // identity is therefore the compatibility check below.
    internal static string RootFromVersion(string generationRoot, string borrowerId) {
        // Trailing backslashes are removed so GetFileName returns the generation directory name
        // rather than an empty string.
        string generation = Path.GetFullPath(generationRoot).TrimEnd('\\');
        string versions = Path.GetDirectoryName(generation);
        // The path must end in versions\<borrowerId> with a well-formed id; the 'versions' name
        // check is case-sensitive.
        if (Path.GetFileName(generation) != borrowerId ||
            Path.GetFileName(versions) != "versions" ||
            !GenerationId.IsMatch(borrowerId)) {
            throw new InvalidDataException("GENERATION_COMPONENT_REFERENCE_VERSION_PATH");
        }
        // Returns the directory above versions; for C:\Root\versions\sha256-<64 hex> this is
        // C:\Root.
        return Path.GetDirectoryName(versions);
    }

    internal static string Resolve(string root,
                                   GenerationPackagePlan package,
                                   GenerationComponentReference reference,
                                   out Dictionary<string, object> ownerManifest) {
        // Rejects a plan and a reference that name different packages, and repeats Read's
        // runtime-or-images scope check.
        if (package.Id != reference.PackageId ||
            (package.Kind != "runtime" && package.Kind != "images")) {
            throw new InvalidDataException("GENERATION_COMPONENT_REFERENCE_SCOPE");
        }
        // Resolve the owner as a complete committed authority, not by checking
        // whether browser.dll happened to remain named in versions/.
        string owner = GenerationPath.RequireOwnedPlainDirectory(
            root, "versions/" + reference.OwnerGenerationId, false);
        // Identity of the owner directory taken before any reading; it is passed to the commit
        // check and compared again at the end to detect replacement during resolution.
        string observedIdentity = GenerationFileIdentity.Capture(owner);
        string manifestPath = Path.Combine(owner, "generation-manifest.json");
        GenerationStagedText ownerText =
            GenerationDurableFile.ObserveStagedText(manifestPath);
        ownerManifest = GenerationJson.ParseObject(ownerText.Payload);
        // All four must hold: the text digest equals the reference, the manifest names the
        // referenced generation, the owner does not itself borrow components so references never
        // chain, and the payload is already canonical JSON.
        if (ownerText.Sha256 != reference.OwnerManifestSha256 ||
            GenerationJson.String(ownerManifest, "generationId", true) !=
            reference.OwnerGenerationId ||
            ownerManifest.ContainsKey("componentRefs") ||
            GenerationJson.Canonical(ownerManifest) != ownerText.Payload) {
            throw new InvalidDataException("GENERATION_COMPONENT_OWNER_MANIFEST_INVALID");
        }
        // Verifies the whole owner tree against its manifest digest before any package from it is
        // used.
        GenerationTree.Verify(owner, reference.OwnerGenerationId,
                              reference.OwnerManifestSha256, false);
        List<GenerationPackagePlan> ownerPackages = GenerationTree.ParsePackages(
            GenerationJson.Array(ownerManifest, "packages"));
        // The owner must carry exactly one package of the borrowed kind, and some owner plan must
        // agree with the borrower's plan on every field Matches compares.
        if (ownerPackages.FindAll(plan => plan.Kind == package.Kind).Count != 1 ||
            !ownerPackages.Exists(plan => Matches(package, plan))) {
            throw new InvalidDataException("GENERATION_COMPONENT_OWNER_PACKAGE_MISMATCH");
        }
        // Keep rollback, retirement, package repair, and candidate
        // construction under the same canonical root-lifecycle exclusion.
        GenerationAuthority.RequireComponentOwnerCommit(root, reference, observedIdentity);
        // After the commit check, the owner directory and its manifest file must still show the
        // identities seen earlier; otherwise the owner changed underneath and the call fails.
        if (GenerationFileIdentity.Capture(owner) != observedIdentity ||
            GenerationFileIdentity.CaptureImmutableFile(manifestPath) != ownerText.Identity) {
            throw new InvalidDataException("GENERATION_COMPONENT_OWNER_CHANGED");
        }
        // Returns the component directory inside the owner, built from the borrower's UnpackTo,
        // which Matches has shown equals the owner's.
        return GenerationPath.RequireOwnedPlainDirectory(
            root, RelativePath(package, reference.OwnerGenerationId), false);
    }

    // Verify the declared tree, then hold both Versions and package-file names
    // so neither ordinary retirement nor a competing Main copy can interpose.
    internal static GenerationTree.Snapshot Capture(string root,
                                                    GenerationPackagePlan package,
                                                    GenerationComponentReference reference,
                                                    Action<string> observer,
                                                    string phase) {
        Dictionary<string, object> ownerManifest;
        string owner = Resolve(root, package, reference, out ownerManifest);
        // On success these pins pass to the snapshot through HoldDirectories; on any failure the
        // catch block releases them.
        var pinned = new List<IDisposable>();
        GenerationTree.Snapshot snapshot = null;
        try {
            // Pin the owner before rebuilding Main and the snapshot. This binds
            // staged package names to the same referenced root used for Main.
            GenerationRetirement.PinToRoot(root, owner, pinned);
            Dictionary<string, object> beforeCapture;
            // Resolving again after pinning confirms the pinned owner is still committed and still
            // yields the same component path.
            if (Resolve(root, package, reference, out beforeCapture) != owner) {
                throw new InvalidDataException("GENERATION_COMPONENT_OWNER_CHANGED");
            }
            snapshot = GenerationTree.CaptureLeased(owner, observer, phase);
            // Each directory in the captured tree is pinned too, so names inside the component
            // cannot be swapped until the pins are released.
            foreach (string name in snapshot.CopyDirectories()) {
                pinned.Add(GenerationFileIdentity.OpenPinnedDirectory(
                    GenerationPath.UnderRoot(owner, name)));
            }

            // Example: UnpackTo 'runtime' gives prefix 'runtime/', so an owner row
            // 'runtime/lib/a.dll' becomes 'lib/a.dll', relative to the component directory the
            // snapshot was taken from; the bare 'runtime' row has no trailing slash and is left
            // out.
            string componentPrefix = GenerationPath.Relative(package.UnpackTo)
                .Replace('\\', '/') + "/";
            var directories = new List<string>();
            // foreach casts every entry to string, so a non-string directory row throws
            // InvalidCastException.
            foreach (string relative in GenerationJson.Array(ownerManifest, "directories")) {
                if (relative.StartsWith(componentPrefix, StringComparison.Ordinal)) {
                    directories.Add(relative.Substring(componentPrefix.Length));
                }
            }
            var declaredFiles = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> file in GenerationJson.Array(ownerManifest, "files")) {
                string relative = GenerationJson.String(file, "relativePath", true);
                if (relative.StartsWith(componentPrefix, StringComparison.Ordinal)) {
                    // The row is copied before relativePath is rewritten, so the parsed owner
                    // manifest keeps its original paths.
                    var mounted = new Dictionary<string, object>(file);
                    mounted["relativePath"] = relative.Substring(componentPrefix.Length);
                    declaredFiles.Add(mounted);
                }
            }
            // The owner package is held read-through until this snapshot is
            // sealed. Compare only its strict manifest-file schema here; live
            // inodes and volumes are diagnostic in the non-service development
            // lane and must never decide component bytes or directory shape.
            List<Dictionary<string, object>> mountedFiles = snapshot.CopyFiles();
            foreach (Dictionary<string, object> mountedFile in mountedFiles) {
                mountedFile.Remove("fileIdentity");
            }
            // A component with no declared files fails, as does any difference between declared
            // and captured directory lists or file rows once both are rendered as canonical JSON.
            if (declaredFiles.Count == 0 ||
                !String.Equals(GenerationJson.Canonical(directories),
                               GenerationJson.Canonical(snapshot.CopyDirectories()),
                               StringComparison.Ordinal) ||
                !String.Equals(GenerationJson.Canonical(declaredFiles),
                               GenerationJson.Canonical(mountedFiles),
                               StringComparison.Ordinal)) {
                throw new InvalidDataException("GENERATION_COMPONENT_OWNER_CONTENT_CHANGED");
            }
            GenerationTree.RequireSnapshotCurrent(snapshot, observer, phase);
            // Hands the pins to the snapshot; from here this method does not dispose them.
            snapshot.HoldDirectories(pinned);
            return snapshot;
        } catch {
            // Disposes the snapshot first, then releases pins in reverse order of acquisition
            // before rethrowing the original exception.
            if (snapshot != null) {
                snapshot.Dispose();
            }
            for (int index = pinned.Count - 1; index >= 0; index--) {
                pinned[index].Dispose();
            }
            throw;
        }
    }

    internal static void RequireRetainedCurrent(string root,
                                                List<GenerationPackagePlan> packages,
                                                Dictionary<string, GenerationComponentReference> references,
                                                GenerationTree.Snapshot snapshot) {
        // Packages without a reference are skipped; for each borrowed one, the snapshot's
        // component at its UnpackTo must exist and its root path must equal, ordinally, the owner
        // directory Resolve yields now.
        foreach (GenerationPackagePlan package in packages) {
            GenerationComponentReference reference;
            if (!references.TryGetValue(package.Id, out reference)) {
                continue;
            }
            GenerationTree.Snapshot child = snapshot.FindComponent(package.UnpackTo);
            Dictionary<string, object> ownerManifest;
            string owner = Resolve(root, package, reference, out ownerManifest);
            if (child == null || !String.Equals(child.RootPath, owner, StringComparison.Ordinal)) {
                throw new InvalidDataException("GENERATION_COMPONENT_OWNER_CHANGED");
            }
        }
    }
}
