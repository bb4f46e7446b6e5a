/*
 * Records the launcher shell and legacy launcher digests in four common JSON fields, and checks
 * them against attempt receipts and the live files. BindCommon writes the four fields from
 * resource bytes. The copy methods move a complete group between a common map and a receipt. Open
 * reads an attempt's receipt history and requires the same full group on every receipt. It needs
 * exactly one BOOTSTRAP_READY receipt whose digests agree with that group. It then opens both
 * files under read leases and compares their live digests and identities. On success it hands the
 * open streams to a lease object. When no receipt carries the group, Open returns null unless a
 * binding is required or a pointer-switch intent was recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

internal static class GenerationThinShellBootstrapAuthority
{
    public const string ShellRelativePath = "99SimulatorShell.exe";
    public const string LegacyRelativePath = "99SimulatorLauncher.exe";
    /// <summary>
    /// Lowercase hex only. An uppercase digest fails here, even though comparisons elsewhere ignore
    /// case.
    /// </summary>
    private static readonly Regex Sha256 = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The four fields form one group: a map holds all of them or none.
    /// </summary>
    private static readonly string[] CommonKeys =
    {
        "launcherShellRelativePath", "launcherShellSha256",
        "legacyLauncherRelativePath", "legacyLauncherSha256"
    };

    /// <summary>
    /// Overwrites any existing group. The digests come from GenerationHash, so they are lowercase
    /// and pass the Sha256 pattern.
    /// </summary>
    public static void BindCommon(Dictionary<string, object> common, byte[] shellBytes, byte[] legacyBytes)
    {
        if (common == null) throw new ArgumentNullException("common");
        if (shellBytes == null || shellBytes.Length == 0 || legacyBytes == null || legacyBytes.Length == 0)
            throw new InvalidDataException("THIN_SHELL_RESOURCE_SET_INCOMPLETE");
        common["launcherShellRelativePath"] = ShellRelativePath;
        common["launcherShellSha256"] = GenerationHash.Bytes(shellBytes);
        common["legacyLauncherRelativePath"] = LegacyRelativePath;
        common["legacyLauncherSha256"] = GenerationHash.Bytes(legacyBytes);
    }

    public static void CopyCommonToReceipt(Dictionary<string, object> common, Dictionary<string, object> receipt)
    {
        if (common == null) throw new ArgumentNullException("common");
        if (receipt == null) throw new ArgumentNullException("receipt");
        // A source without any group field copies nothing. A partial or malformed group throws
        // inside RequireCommonGroup.
        if (!RequireCommonGroup(common, false)) return;
        foreach (string key in CommonKeys) receipt[key] = GenerationJson.String(common, key, true);
    }

    public static void CopyReceiptToCommon(Dictionary<string, object> receipt, Dictionary<string, object> common)
    {
        if (receipt == null) throw new ArgumentNullException("receipt");
        if (common == null) throw new ArgumentNullException("common");
        // Same all-or-none rule as CopyCommonToReceipt, in the opposite direction.
        if (!RequireCommonGroup(receipt, false)) return;
        foreach (string key in CommonKeys) common[key] = GenerationJson.String(receipt, key, true);
    }

    public static GenerationThinShellBootstrapLease Open(
        string root,
        GenerationAttemptInspection inspection,
        bool required)
    {
        if (inspection == null || inspection.LastReceipt == null)
            throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_ATTEMPT_REQUIRED");

        // The last receipt decides whether the attempt is bound at all. The full history is then
        // required to agree with it.
        bool lastHasBinding = RequireCommonGroup(inspection.LastReceipt, false);
        bool hasSwitchIntent = false;
        Dictionary<string, object> ready = null;
        foreach (Dictionary<string, object> receipt in inspection.Receipts)
        {
            // Every receipt must carry a non-empty state string, or parsing throws here.
            string state = GenerationJson.String(receipt, "state", true);
            if (string.Equals(state, "PUBLISH_INTENT", StringComparison.Ordinal) &&
                GenerationLauncherPointerSwitch.HasIntent(GenerationJson.Object(receipt, "objects")))
                hasSwitchIntent = true;
            if (string.Equals(state, "BOOTSTRAP_READY", StringComparison.Ordinal))
            {
                // A second BOOTSTRAP_READY receipt is rejected rather than choosing between them.
                if (ready != null) throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_READY_DUPLICATE");
                ready = receipt;
            }
        }
        if (!lastHasBinding)
        {
            // For an unbound attempt, no receipt in the history may carry even one group field.
            foreach (Dictionary<string, object> receipt in inspection.Receipts)
                if (HasAnyCommonField(receipt)) throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_COMMON_HISTORY_INVALID");
            // An unbound attempt is acceptable only when the caller does not require a binding and
            // no publish intent includes a pointer switch.
            if (required || hasSwitchIntent) throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_COMMON_REQUIRED");
            return null;
        }

        string shellRelative = GenerationJson.String(inspection.LastReceipt, "launcherShellRelativePath", true);
        string shellSha = GenerationJson.String(inspection.LastReceipt, "launcherShellSha256", true);
        string legacyRelative = GenerationJson.String(inspection.LastReceipt, "legacyLauncherRelativePath", true);
        string legacySha = GenerationJson.String(inspection.LastReceipt, "legacyLauncherSha256", true);
        foreach (Dictionary<string, object> receipt in inspection.Receipts)
        {
            // Every receipt must carry the full group with the same four values as the last
            // receipt, compared exactly (ordinal).
            if (!RequireCommonGroup(receipt, true) ||
                !string.Equals(GenerationJson.String(receipt, "launcherShellRelativePath", true), shellRelative, StringComparison.Ordinal) ||
                !string.Equals(GenerationJson.String(receipt, "launcherShellSha256", true), shellSha, StringComparison.Ordinal) ||
                !string.Equals(GenerationJson.String(receipt, "legacyLauncherRelativePath", true), legacyRelative, StringComparison.Ordinal) ||
                !string.Equals(GenerationJson.String(receipt, "legacyLauncherSha256", true), legacySha, StringComparison.Ordinal))
                throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_COMMON_HISTORY_INVALID");
        }
        if (ready == null) throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_READY_MISSING");
        Dictionary<string, object> readyObjects = GenerationJson.Object(ready, "objects");
        string readyShellSha = GenerationJson.String(readyObjects, "launcherShellSha256", true);
        // In the ready receipt, the legacy launcher appears under the bootstrap keys rather than
        // the legacy names.
        string readyLegacySha = GenerationJson.String(readyObjects, "bootstrapSha256", true);
        string readyShellIdentity = GenerationJson.String(readyObjects, "launcherShellIdentity", true);
        string readyLegacyIdentity = GenerationJson.String(readyObjects, "bootstrapIdentity", true);
        if (!string.Equals(readyShellSha, shellSha, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(readyLegacySha, legacySha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_READY_SHA_MISMATCH");

        // Both relative paths are resolved under the normalised root, and the files are opened
        // there.
        string normalizedRoot = GenerationPath.NormalizeRoot(root);
        string shellPath = GenerationPath.UnderRoot(normalizedRoot, shellRelative);
        string legacyPath = GenerationPath.UnderRoot(normalizedRoot, legacyRelative);
        FileStream shellStream = null;
        FileStream legacyStream = null;
        try
        {
            string observedLegacyIdentity;
            // The legacy file is opened and hashed first, then the shell. Both leases stay open,
            // so neither file can be swapped while the other is checked.
            legacyStream = GenerationFileIdentity.OpenImmutableReadLease(legacyPath, out observedLegacyIdentity);
            string liveLegacySha = GenerationHash.Stream(legacyStream);
            string observedShellIdentity;
            shellStream = GenerationFileIdentity.OpenImmutableReadLease(shellPath, out observedShellIdentity);
            string liveShellSha = GenerationHash.Stream(shellStream);
            // The live content must match the receipt digests, and the live identities must match
            // those recorded in the ready receipt.
            if (!string.Equals(liveLegacySha, legacySha, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(liveShellSha, shellSha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_LIVE_SHA_MISMATCH");
            if (!string.Equals(observedLegacyIdentity, readyLegacyIdentity, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(observedShellIdentity, readyShellIdentity, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_LIVE_IDENTITY_MISMATCH");
            GenerationThinShellBootstrapLease lease = new GenerationThinShellBootstrapLease(
                shellPath, observedShellIdentity, shellStream,
                legacyPath, observedLegacyIdentity, legacyStream);
            // Ownership of both streams passes to the lease. Clearing the locals stops the finally
            // block from closing them.
            shellStream = null;
            legacyStream = null;
            // The lease's own RequireCurrent check runs before it is returned.
            lease.RequireCurrent();
            return lease;
        }
        finally
        {
            // This runs only when Open fails before the handover: any stream still owned here is
            // closed.
            if (shellStream != null) shellStream.Dispose();
            if (legacyStream != null) legacyStream.Dispose();
        }
    }

    /// <summary>
    /// Returns false when no group field is present, or throws if one was required. If any field is
    /// present, all four must exist. The paths must equal the fixed names, and the digests must be
    /// 64 lowercase hex characters.
    /// </summary>
    private static bool RequireCommonGroup(Dictionary<string, object> value, bool required)
    {
        if (!HasAnyCommonField(value))
        {
            if (required) throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_COMMON_REQUIRED");
            return false;
        }
        foreach (string key in CommonKeys)
            if (!value.ContainsKey(key)) throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_COMMON_INCOMPLETE");
        if (!string.Equals(GenerationJson.String(value, "launcherShellRelativePath", true), ShellRelativePath, StringComparison.Ordinal) ||
            !string.Equals(GenerationJson.String(value, "legacyLauncherRelativePath", true), LegacyRelativePath, StringComparison.Ordinal))
            throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_COMMON_PATH_INVALID");
        string shellSha = GenerationJson.String(value, "launcherShellSha256", true);
        string legacySha = GenerationJson.String(value, "legacyLauncherSha256", true);
        if (!Sha256.IsMatch(shellSha) || !Sha256.IsMatch(legacySha))
            throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_COMMON_SHA_INVALID");
        return true;
    }

    private static bool HasAnyCommonField(Dictionary<string, object> value)
    {
        // A null map counts as having no group fields.
        if (value == null) return false;
        foreach (string key in CommonKeys) if (value.ContainsKey(key)) return true;
        return false;
    }
}
