/*
 * Keeps a verified generation directory pinned from verification until commit. Open checks the
 * root lease and takes an immutable read lease on generation-manifest.json. It then verifies the
 * tree, with or without the launcher, and hands back the resulting GenerationPublication through
 * an out parameter. Later, RequireCurrent is called with the same arguments and throws unless the
 * binding, root lease, retained snapshot, manifest identity and component references all still
 * match. Dispose releases the snapshot and the manifest lease but leaves the root lease with the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Plain holder filled by tree verification; once a GenerationCommitTreeLease wraps it, that lease
/// disposes its TreeSnapshot.
/// </summary>
internal sealed class GenerationPublication
{
    public Dictionary<string, GenerationComponentReference> ComponentReferences;
    public string AttemptId;
    public string GenerationId;
    public string GenerationDirectory;
    public string ManifestPath;
    public string ManifestSha256;
    public string PointerPath;
    public string PointerJson;
    public string PointerSha256;
    public string LauncherRelativePath;
    public string LauncherSha256;
    public string LauncherIdentity;
    public GenerationTree.Snapshot TreeSnapshot;
    public List<GenerationPackagePlan> VerifiedPackages;
}

// Holds the root lease, the manifest read lease and the retained tree snapshot
// of a verified generation directory.
internal sealed class GenerationCommitTreeLease : IDisposable
{
    private readonly string attemptDirectory;
    private readonly GenerationRootLease rootLease;
    private readonly bool requireLauncher;
    private readonly FileStream manifestLease;
    private readonly string manifestIdentity;
    private readonly GenerationPublication publication;
    private bool disposed;

    private GenerationCommitTreeLease(
        string attemptDirectory,
        GenerationRootLease rootLease,
        bool requireLauncher,
        FileStream manifestLease,
        string manifestIdentity,
        GenerationPublication publication)
    {
        this.attemptDirectory = attemptDirectory;
        this.rootLease = rootLease;
        this.requireLauncher = requireLauncher;
        this.manifestLease = manifestLease;
        this.manifestIdentity = manifestIdentity;
        this.publication = publication;
    }

    internal static GenerationCommitTreeLease Open(
        string root,
        string attemptDirectory,
        GenerationRootLease rootLease,
        string versionDirectory,
        string generationId,
        string manifestSha256,
        bool requireLauncher,
        Action<string> interruptionObserver,
        out GenerationPublication publication)
    {
        rootLease.RequireHeld(root);
        string manifestIdentity;
        // The manifest lease is taken and its identity recorded before the tree is verified, so
        // RequireCurrent compares against the file as it stood during verification.
        FileStream manifestLease = GenerationFileIdentity.OpenImmutableReadLease(
            Path.Combine(versionDirectory, "generation-manifest.json"),
            out manifestIdentity,
            "publish-commit-drain");
        try
        {
            publication = requireLauncher
                ? GenerationTree.VerifyLeasedWithLauncher(
                    versionDirectory,
                    generationId,
                    manifestSha256,
                    interruptionObserver,
                    "publish-commit-drain")
                : GenerationTree.VerifyLeased(
                    versionDirectory,
                    generationId,
                    manifestSha256,
                    interruptionObserver,
                    "publish-commit-drain");
            return new GenerationCommitTreeLease(
                attemptDirectory, rootLease, requireLauncher, manifestLease, manifestIdentity, publication);
        }
        catch
        {
            // If verification throws, no lease object exists yet to own the manifest stream, so it
            // is released here before rethrowing; on success the returned object owns it.
            manifestLease.Dispose();
            throw;
        }
    }

    // Proves that the binding, the retained tree, the manifest and the component references
    // are still the ones captured when the lease was opened.
    internal GenerationPublication RequireCurrent(
        string root,
        string attemptDirectory,
        GenerationRootLease rootLease,
        string versionDirectory,
        string generationId,
        string manifestSha256,
        bool requireLauncher)
    {
        // The binding checks run before any filesystem work. The root lease must be the very same
        // instance, directories compare ignoring case, the generation id must match exactly, and
        // the manifest digest compares ignoring hex case.
        if (disposed
            || !ReferenceEquals(this.rootLease, rootLease)
            || requireLauncher != this.requireLauncher
            || !string.Equals(this.attemptDirectory, attemptDirectory, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(publication.GenerationDirectory, versionDirectory, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(publication.GenerationId, generationId, StringComparison.Ordinal)
            || !string.Equals(
                publication.ManifestSha256,
                manifestSha256,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("COMMIT_BOUNDARY_RETAINED_TREE_BINDING_CHANGED");
        rootLease.RequireHeld(root);
        publication.TreeSnapshot.RequireLeased();
        // Recaptures the manifest identity from disk; a different value means the file at
        // ManifestPath is no longer the one leased in Open.
        if (!string.Equals(
            manifestIdentity,
            GenerationFileIdentity.CaptureImmutableFile(publication.ManifestPath),
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("COMMIT_BOUNDARY_RETAINED_MANIFEST_CHANGED");
        GenerationComponentReferences.RequireRetainedCurrent(
            root,
            publication.VerifiedPackages,
            publication.ComponentReferences,
            publication.TreeSnapshot);
        return publication;
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        // The finally releases the manifest lease even if disposing the snapshot throws. The
        // disposed flag makes later Dispose calls no-ops and makes RequireCurrent fail with a
        // binding error.
        try { publication.TreeSnapshot.Dispose(); }
        finally { manifestLease.Dispose(); }
    }
}
