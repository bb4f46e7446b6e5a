/*
 * Data records for switching launcher pointers. A staged text file is described by path, payload,
 * digest and identity. A pointer record adds its target's relative path, digest and identity. The
 * switch plan gathers old, new and desired pointer records, staged copies, backup and displaced
 * paths and a root lease. An artifact record adds size. The plan is the only type with behaviour,
 * and it hands that to GenerationLauncherPointerSwitch.
 */
using System.Collections.Generic;
using System.IO;

internal sealed class GenerationStagedText
{
    public string Path;
    public string Payload;
    public string Sha256;
    public string Identity;
}

internal sealed class GenerationLauncherPointerRecord
{
    public string Path;
    public string Payload;
    public string Sha256;
    public string Identity;
    public string TargetRelativePath;
    public string TargetSha256;
    public string TargetIdentity;
}

internal sealed class GenerationLauncherPointerSwitchPlan
{
    /// <summary>
    /// Unlike the other plan fields, the lease is internal.
    /// </summary>
    internal GenerationRootLease Lease;
    public string Root;
    public string ActivePath;
    public string FallbackPath;
    public GenerationLauncherPointerRecord OldActive;
    public GenerationLauncherPointerRecord OldFallback;
    public GenerationLauncherPointerRecord NewActive;
    public GenerationLauncherPointerRecord DesiredFallback;
    public GenerationStagedText ActiveStaged;
    public GenerationStagedText FallbackStaged;
    public bool FallbackChanged;
    public string ActiveBackupPath;
    public string FallbackBackupPath;
    public string ActiveRollbackDisplacedPath;
    public string FallbackRollbackDisplacedPath;
    /// <summary>
    /// Delegates to the static GenerationLauncherPointerSwitch.IntentObjects, passing this plan.
    /// </summary>
    public Dictionary<string, object> IntentObjects()
    {
        return GenerationLauncherPointerSwitch.IntentObjects(this);
    }
}

internal sealed class GenerationLauncherArtifact
{
    public string Path;
    public string RelativePath;
    public long Bytes;
    public string Sha256;
    public string Identity;
}
