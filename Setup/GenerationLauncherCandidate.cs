/*
 * Writes and checks the launcher executable of a candidate generation, which must sit at
 * launcher/<name>.exe under the candidate root. PublishCreateNew stores the bytes through a
 * staging directory and then calls Verify, which hashes the file under a read lease and records
 * its identity. ManifestValue and FromManifest convert between that artifact and the manifest's
 * launcher row, and RequireArtifact re-verifies a stored artifact against the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

// Candidate launcher authority. The launcher may be absent
// from a proof-harness candidate, but otherwise it is durable, digest-bound,
// and identity-checked under the sealed candidate root.
internal static class GenerationLauncherCandidate {
    /// <summary>
    /// Accepts either hex case and digests are compared case-insensitively; ManifestValue
    /// lowercases before writing.
    /// </summary>
    private static readonly Regex Sha256 = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

    public static GenerationLauncherArtifact PublishCreateNew(string candidateRoot,
                                                              string stagingDirectory,
                                                              string fileName,
                                                              byte[] launcherBytes) {
        if (launcherBytes == null || launcherBytes.Length == 0) {
            throw new InvalidDataException("GENERATION_LAUNCHER_BYTES_REQUIRED");
        }
        // The name must be one safe path component longer than four characters ending in .exe, so
        // '.exe' alone is refused.
        if (!GenerationPath.IsSafeComponent(fileName) ||
            fileName.Length <= 4 ||
            !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("GENERATION_LAUNCHER_NAME_INVALID");
        }
        string root = GenerationPath.RequirePlainDirectory(candidateRoot);
        string staging = GenerationPath.RequirePlainDirectory(stagingDirectory);
        // Staging inside the candidate is refused, so the staged file is never placed in the
        // candidate tree.
        if (GenerationPath.IsInside(staging, root)) {
            throw new InvalidDataException("GENERATION_LAUNCHER_STAGING_INSIDE_CANDIDATE");
        }
        GenerationPath.RequireOwnedPlainDirectory(root, "launcher", true);
        string destination = GenerationPath.UnderRoot(root, "launcher/" + fileName);
        GenerationDurableFile.PublishNewBytes(staging, destination, launcherBytes);
        // Re-reads the published file and checks it against the digest of the in-memory bytes, so
        // the returned artifact describes what is actually on disk.
        return Verify(root, "launcher/" + fileName, GenerationHash.Bytes(launcherBytes));
    }

    public static GenerationLauncherArtifact Verify(string candidateRoot,
                                                    string relativePath,
                                                    string expectedSha256) {
        string relative = RequireRelativePath(relativePath);
        if (!Sha256.IsMatch(expectedSha256 ?? "")) {
            throw new InvalidDataException("GENERATION_LAUNCHER_SHA_INVALID");
        }
        string root = GenerationPath.RequirePlainDirectory(candidateRoot);
        string path = GenerationPath.UnderRoot(root, relative);
        string before;
        long bytes;
        string sha;
        // The identity captured when the lease opens is compared again after hashing; a differing
        // value means the file was replaced while being read.
        using (FileStream stream = GenerationFileIdentity.OpenImmutableReadLease(path, out before)) {
            bytes = stream.Length;
            sha = GenerationHash.Stream(stream);
            if (!string.Equals(before, GenerationFileIdentity.CaptureImmutableFile(path),
                               StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("GENERATION_LAUNCHER_IDENTITY_CHANGED");
            }
        }
        // The returned Sha256 is the computed value, not the caller's expected string, so its case
        // follows GenerationHash.Stream.
        if (!string.Equals(sha, expectedSha256, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("GENERATION_LAUNCHER_SHA_MISMATCH");
        }
        return new GenerationLauncherArtifact {
            Path = path,
            RelativePath = relative,
            Bytes = bytes,
            Sha256 = sha,
            Identity = before
        };
    }

    public static Dictionary<string, object> ManifestValue(GenerationLauncherArtifact launcher) {
        if (launcher == null) {
            throw new ArgumentNullException("launcher");
        }
        Dictionary<string, object> value = new Dictionary<string, object> {
            { "relativePath", RequireRelativePath(launcher.RelativePath) }
        };
        // The path is validated before the digest, so a bad path is reported first; the stored
        // digest is always lowercase.
        if (!Sha256.IsMatch(launcher.Sha256 ?? "")) {
            throw new InvalidDataException("GENERATION_LAUNCHER_SHA_INVALID");
        }
        value["sha256"] = launcher.Sha256.ToLowerInvariant();
        return value;
    }

    public static GenerationLauncherArtifact FromManifest(string generationRoot,
                                                          Dictionary<string, object> manifest,
                                                          bool required) {
        object raw;
        // A missing key and an explicit null are treated alike: absent when optional, an error
        // when required.
        if (!manifest.TryGetValue("launcher", out raw) || raw == null) {
            if (required) {
                throw new InvalidDataException("GENERATION_LAUNCHER_MANIFEST_REQUIRED");
            }
            return null;
        }
        var value = raw as Dictionary<string, object>;
        if (value == null) {
            throw new InvalidDataException("GENERATION_LAUNCHER_MANIFEST_INVALID");
        }
        return Verify(generationRoot,
                      GenerationJson.String(value, "relativePath", true),
                      GenerationJson.String(value, "sha256", true));
    }

    public static void RequireArtifact(string candidateRoot, GenerationLauncherArtifact launcher) {
        if (launcher == null) {
            throw new InvalidDataException("GENERATION_LAUNCHER_REQUIRED");
        }
        GenerationLauncherArtifact current = Verify(candidateRoot, launcher.RelativePath, launcher.Sha256);
        // Beyond the digest, the full path, byte length and file identity must all match the
        // earlier artifact, so an identical copy put in place of the original still fails.
        if (!string.Equals(Path.GetFullPath(current.Path), Path.GetFullPath(launcher.Path),
                           StringComparison.OrdinalIgnoreCase) ||
            current.Bytes != launcher.Bytes ||
            !string.Equals(current.Identity, launcher.Identity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("GENERATION_LAUNCHER_ARTIFACT_CHANGED");
        }
    }

    private static string RequireRelativePath(string value) {
        // Bind the manifest's canonical wire string itself. GenerationPath may
        // trim equivalent padding, so normalized comparison would accept a
        // distinct digest-bearing manifest representation.
        if (string.IsNullOrWhiteSpace(value) || value.IndexOf('\\') >= 0) {
            throw new InvalidDataException("GENERATION_LAUNCHER_PATH_NONCANONICAL");
        }
        string normalized = GenerationPath.Relative(value);
        // Any difference between the input and its normalized form, with separators mapped back to
        // '/', rejects the value.
        if (!string.Equals(normalized.Replace('\\', '/'), value, StringComparison.Ordinal)) {
            throw new InvalidDataException("GENERATION_LAUNCHER_PATH_NONCANONICAL");
        }
        string[] components = normalized.Split(new[] { '\\' });
        // The first component matches 'launcher' ignoring case, but the ordinal round-trip above
        // already requires the value's exact text to survive normalization.
        if (components.Length != 2 ||
            !string.Equals(components[0], "launcher", StringComparison.OrdinalIgnoreCase) ||
            components[1].Length <= 4 ||
            !components[1].EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("GENERATION_LAUNCHER_PATH_INVALID");
        }
        return value;
    }
}
