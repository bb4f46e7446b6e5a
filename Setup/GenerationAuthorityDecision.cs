/*
 * A plain record of mutable fields with no behaviour: permission and retry flags with a code,
 * resolved directory and executable paths, SHA-256 and identity strings for pointer, manifest,
 * launcher and install receipt, raw payload text, a reuse tree snapshot and a list of verified
 * package plans.
 */
using System.Collections.Generic;

internal sealed class GenerationAuthorityDecision
{
    public Dictionary<string, GenerationComponentReference> ComponentReferences;
    public bool Allowed;
    public bool Retryable;
    public bool LegacyLayout;
    public string Code;
    public string RecoveryId;
    public string Root;
    public string GenerationId;
    public string GenerationDirectory;
    public string MainDirectory;
    public string RuntimeDirectory;
    public string ImagesDirectory;
    public string MainExecutable;
    public string PointerSha256;
    public string PointerIdentity;
    public string ManifestSha256;
    public string LauncherRelativePath;
    public string LauncherSha256;
    public string LauncherIdentity;
    public string PointerPayload;
    public string InstallReceiptPayload;
    public string InstallReceiptSha256;
    public string InstallReceiptIdentity;
    public GenerationTree.Snapshot ReuseTree;
    public List<GenerationPackagePlan> VerifiedPackages;
}
