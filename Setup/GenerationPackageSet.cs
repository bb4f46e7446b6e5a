/*
 * Validates the package list of a generation. The list must hold exactly three entries, one of
 * each kind app, runtime and images, and each needs a canonical, path-safe id and a 64-digit hex
 * archive digest. RequireValid makes one pass that checks each id through RequireCanonicalId and
 * counts kinds, then checks the counts. Only after every package has passed does it give each one
 * to GenerationPath.RequirePackageScope. Each failure throws InvalidDataException with a code that
 * names the broken rule.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

internal static class GenerationPackageSet
{
    private static readonly string[] RequiredKinds = new string[] { "app", "runtime", "images" };

    /// <summary>
    /// Null becomes empty, and trimming plus invariant lowercasing make " App " and "app" the same
    /// id.
    /// </summary>
    public static string CanonicalId(string value)
    {
        return (value ?? "").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Returns the id only if it is already in canonical form, so "App" fails with NONCANONICAL:app
    /// instead of being rewritten. Null, empty or whitespace-only input fails as ID_REQUIRED.
    /// </summary>
    public static string RequireCanonicalId(string value)
    {
        string canonical = CanonicalId(value);
        if (canonical.Length == 0)
            throw new System.IO.InvalidDataException("GENERATION_PACKAGE_ID_REQUIRED");
        // NTFS compares case-insensitively, so O and o collide. Require the manifest spelling itself
        // to be canonical instead of trusting every caller to normalize before path composition.
        if (!string.Equals(value, canonical, StringComparison.Ordinal))
            throw new System.IO.InvalidDataException("GENERATION_PACKAGE_ID_NONCANONICAL:" + canonical);
        // The 255-character cap applies to the canonical text, and the path-component rule itself
        // is left to GenerationPath.IsSafeComponent.
        if (canonical.Length > 255 || !GenerationPath.IsSafeComponent(canonical))
            throw new System.IO.InvalidDataException("GENERATION_PACKAGE_ID_COMPONENT_INVALID:" + canonical);
        return canonical;
    }

    public static void RequireValid(List<GenerationPackagePlan> packages)
    {
        if (packages == null)
            throw new System.IO.InvalidDataException("GENERATION_PACKAGE_SET_REQUIRED");
        if (packages.Count != 3)
            throw new System.IO.InvalidDataException("GENERATION_PACKAGE_COUNT:" + packages.Count);
        // Ids reaching this set are already canonical, so a second package with the same id fails
        // Add and is reported as a collision.
        HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> kindCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < packages.Count; index++)
        {
            GenerationPackagePlan package = packages[index];
            if (package == null)
                throw new System.IO.InvalidDataException("GENERATION_PACKAGE_REQUIRED:" + index);
            string id = RequireCanonicalId(package.Id);
            if (!ids.Add(id))
                throw new System.IO.InvalidDataException("GENERATION_PACKAGE_ID_COLLISION_NTFS:" + id);
            // Kinds are normalized rather than required to be canonical, so a kind of "Runtime "
            // counts as runtime.
            string kind = (package.Kind ?? "").Trim().ToLowerInvariant();
            if (kind.Length == 0)
                throw new System.IO.InvalidDataException("GENERATION_PACKAGE_KIND_REQUIRED:" + id);
            bool known = false;
            foreach (string requiredKind in RequiredKinds)
                if (string.Equals(kind, requiredKind, StringComparison.Ordinal))
                    known = true;
            if (!known)
                throw new System.IO.InvalidDataException("GENERATION_PACKAGE_KIND_FORBIDDEN:" + id + ":" + kind);
            int seen;
            kindCounts.TryGetValue(kind, out seen);
            kindCounts[kind] = seen + 1;
            // Digits a-f are accepted in either case, but the digest must be exactly 64 characters
            // with no surrounding whitespace.
            if (string.IsNullOrWhiteSpace(package.ArchiveSha256)
                || !Regex.IsMatch(package.ArchiveSha256, "^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant))
                throw new System.IO.InvalidDataException("PACKAGE_ARCHIVE_SHA_INVALID:" + id);
        }
        // Duplicates are reported before missing kinds. With three packages of kinds app, app and
        // runtime, this throws KIND_DUPLICATE:app:2 and never reaches the missing images check.
        foreach (string requiredKind in RequiredKinds)
        {
            int count;
            kindCounts.TryGetValue(requiredKind, out count);
            if (count > 1)
                throw new System.IO.InvalidDataException("GENERATION_PACKAGE_KIND_DUPLICATE:" + requiredKind + ":" + count);
        }
        foreach (string requiredKind in RequiredKinds)
        {
            int count;
            kindCounts.TryGetValue(requiredKind, out count);
            if (count == 0)
                throw new System.IO.InvalidDataException("GENERATION_PACKAGE_KIND_MISSING:" + requiredKind);
        }
        foreach (GenerationPackagePlan package in packages)
            GenerationPath.RequirePackageScope(package);
    }
}
