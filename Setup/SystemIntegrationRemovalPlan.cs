#if MAKE_SETUP_EXE
using System.Collections.Generic;
using System.Security.Cryptography;

internal sealed class AllocatedDirectoriesMeasurement
{
    public long Bytes;
    public string Identity;

    internal HashSet<string> Rows;
}

internal sealed class SystemIntegrationRemovalPlan
{
    public bool RemoveDesktopShortcut;
    public bool RemoveStartMenuShortcut;
    public bool RemoveUninstallEntry;
    public bool RemoveApkRegistration;
    public bool RemoveApkAssociation;
}
#endif
