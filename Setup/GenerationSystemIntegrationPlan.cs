/*
 * Defines the system integration plan, the user context it is bound to, and the journal checks
 * over its progress. Create turns four settings into canonical JSON plus its hash, and FromCommon
 * rebuilds and re-verifies that pair from a receipt's common fields. The owner process nonce
 * carries the target user SID, registry scope and registry view: BindNewOwnerProcessNonce appends
 * them, Parse reads them back, and ValidateCurrent compares them with the running process. Inspect
 * replays journal receipts and requires one intent followed by step records in the fixed Steps
 * order, each marked applied or skipped as IsPlanned decides. Lease and data holders for bootstrap
 * files close the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Security.Principal;

// Immutable, self-verifying selection of the system integration steps.
internal sealed class GenerationSystemIntegrationPlan
{
    public const string WriteUninstallerStep = "write-uninstaller";
    public const string RegisterUninstallStep = "register-uninstall";
    public const string RegisterApkStep = "register-apk";
    public const string DesktopShortcutStep = "desktop-shortcut";
    public const string StartMenuShortcutStep = "start-menu-shortcut";

    // This order is a protocol constant; steps are journaled in this same order.
    private static readonly string[] OrderedStepNames = new string[]
    {
        WriteUninstallerStep,
        RegisterUninstallStep,
        RegisterApkStep,
        DesktopShortcutStep,
        StartMenuShortcutStep
    };

    public string ProductVersion;
    public bool Enabled;
    public bool CreateDesktopShortcut;
    public bool CreateStartMenuShortcut;
    public string Payload;
    public string Sha256;
    // Not part of the payload digest.
    public string TargetUserSid;
    public string RegistryScope;
    public string RegistryView;

    /// <summary>
    /// Returns a fresh copy each time, so a caller cannot reorder or overwrite the shared protocol
    /// order.
    /// </summary>
    public static string[] Steps { get { return (string[])OrderedStepNames.Clone(); } }

    public static GenerationSystemIntegrationPlan Create(
        string productVersion,
        bool enabled,
        bool createDesktopShortcut,
        bool createStartMenuShortcut)
    {
        // A null version is stored as empty, while an embedded NUL character is rejected.
        if (productVersion == null)
            productVersion = "";
        if (productVersion.IndexOf('\0') >= 0)
            throw new InvalidDataException("SYSTEM_INTEGRATION_VERSION_INVALID");
        // The payload is the canonical JSON of exactly these six keys, and Sha256 is
        // GenerationHash.Text over that text, so plans with equal settings get the same payload
        // and digest.
        string payload = GenerationJson.Canonical(
            new Dictionary<string, object>
            {
                { "createDesktopShortcut", createDesktopShortcut },
                { "createStartMenuShortcut", createStartMenuShortcut },
                { "enabled", enabled },
                { "productVersion", productVersion },
                { "recordKind", "generation_system_integration_plan" },
                { "schemaVersion", 1 }
            });
        return new GenerationSystemIntegrationPlan
        {
            ProductVersion = productVersion,
            Enabled = enabled,
            CreateDesktopShortcut = createDesktopShortcut,
            CreateStartMenuShortcut = createStartMenuShortcut,
            Payload = payload,
            Sha256 = GenerationHash.Text(payload)
        };
    }

    public static GenerationSystemIntegrationPlan FromCommon(
        Dictionary<string, object> common,
        bool required)
    {
        // Both fields are read as optional, and the checks below treat an empty value as absent.
        string payload = GenerationJson.String(common, "systemIntegrationPlanPayload", false);
        string digest = GenerationJson.String(common, "systemIntegrationPlanSha256", false);
        // If neither field is present there is no plan: this returns null when the plan is
        // optional and throws when it is required.
        if (payload.Length == 0 && digest.Length == 0)
        {
            if (required)
                throw new InvalidDataException("SYSTEM_INTEGRATION_PLAN_REQUIRED");
            return null;
        }
        // This rejects the case where only one field is present, and the case where the digest
        // does not match the payload's hash, ignoring hex case.
        if (payload.Length == 0 || digest.Length == 0
            || !string.Equals(GenerationHash.Text(payload), digest, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SYSTEM_INTEGRATION_PLAN_DIGEST_INVALID");
        Dictionary<string, object> map = GenerationJson.ParseObject(payload);
        // Serializing the parsed object again must give back the same text, so JSON with a
        // matching digest but different spacing or key order is still rejected.
        if (!string.Equals(payload, GenerationJson.Canonical(map), StringComparison.Ordinal))
            throw new InvalidDataException("SYSTEM_INTEGRATION_PLAN_NONCANONICAL");
        if (GenerationJson.Integer(map, "schemaVersion") != 1
            || !string.Equals(
                GenerationJson.String(map, "recordKind", true),
                "generation_system_integration_plan",
                StringComparison.Ordinal))
            throw new InvalidDataException("SYSTEM_INTEGRATION_PLAN_SCHEMA_INVALID");
        // Rebuilding through Create and comparing both payload and digest proves the payload holds
        // exactly the fields Create writes. An extra key passes the canonical check above but
        // changes Create's output, so it fails here.
        GenerationSystemIntegrationPlan plan = Create(
            GenerationJson.String(map, "productVersion", false),
            Boolean(map, "enabled"),
            Boolean(map, "createDesktopShortcut"),
            Boolean(map, "createStartMenuShortcut"));
        if (!string.Equals(plan.Payload, payload, StringComparison.Ordinal)
            || !string.Equals(plan.Sha256, digest, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SYSTEM_INTEGRATION_PLAN_CANONICAL_MISMATCH");
        return plan;
    }

    /// <summary>
    /// Write-uninstaller is always planned, the registration steps follow Enabled, and each
    /// shortcut also needs its own flag. With Enabled true and CreateDesktopShortcut false,
    /// desktop-shortcut is skipped while the first three steps are planned; any other step name
    /// throws.
    /// </summary>
    public bool IsPlanned(string step)
    {
        if (string.Equals(step, WriteUninstallerStep, StringComparison.Ordinal))
            return true;
        if (string.Equals(step, RegisterUninstallStep, StringComparison.Ordinal)
            || string.Equals(step, RegisterApkStep, StringComparison.Ordinal))
            return Enabled;
        if (string.Equals(step, DesktopShortcutStep, StringComparison.Ordinal))
            return Enabled && CreateDesktopShortcut;
        if (string.Equals(step, StartMenuShortcutStep, StringComparison.Ordinal))
            return Enabled && CreateStartMenuShortcut;
        throw new InvalidDataException("SYSTEM_INTEGRATION_STEP_UNKNOWN:" + step);
    }

    /// <summary>
    /// Copies the SID, scope and view parsed from the bound nonce onto the plan without touching
    /// Payload or Sha256; a nonce without a valid binding throws.
    /// </summary>
    public void BindUserContextFromOwnerProcessNonce(string ownerProcessNonce)
    {
        GenerationSystemIntegrationUserContext context =
            GenerationSystemIntegrationUserContext.Parse(ownerProcessNonce);
        TargetUserSid = context.TargetUserSid;
        RegistryScope = context.RegistryScope;
        RegistryView = context.RegistryView;
    }

    /// <summary>
    /// Returns null when the bound context matches the running process and a reason code otherwise;
    /// RequireCurrentUserContext turns a code into an InvalidOperationException.
    /// </summary>
    public string ValidateCurrentUserContext()
    {
        return GenerationSystemIntegrationUserContext.ValidateCurrent(
            TargetUserSid,
            RegistryScope,
            RegistryView);
    }

    public void RequireCurrentUserContext()
    {
        string reason = ValidateCurrentUserContext();
        if (reason != null)
            throw new InvalidOperationException(reason);
    }

    /// <summary>
    /// The value must be a real boolean, so a missing key or a string such as "true" throws.
    /// </summary>
    private static bool Boolean(Dictionary<string, object> map, string key)
    {
        object value;
        if (!map.TryGetValue(key, out value) || !(value is bool))
            throw new InvalidDataException("JSON_BOOLEAN_REQUIRED:" + key);
        return (bool)value;
    }
}

/// <summary>
/// Appends the user and registry context to an owner process nonce, parses it back, and checks it
/// against the current process.
/// </summary>
internal sealed class GenerationSystemIntegrationUserContext
{
    public const string CurrentUserScope = "HKCU";
    private const string SidPrefix = "|user-sid=";
    private const string ScopePrefix = "|registry-scope=";
    private const string ViewPrefix = "|registry-view=";
    /// <summary>
    /// Matches "S-" followed by digits and at least one dash-number group, so "S-1-5" passes while
    /// "S-1" and "S-1-x" fail.
    /// </summary>
    private static readonly Regex SidPattern = new Regex("^S-[0-9]+(?:-[0-9]+)+$", RegexOptions.CultureInvariant);

    public string TargetUserSid;
    public string RegistryScope;
    public string RegistryView;

    public static string CurrentUserSid()
    {
        // Throws instead of returning an empty SID when the current identity has no user SID.
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        {
            if (identity == null || identity.User == null || string.IsNullOrWhiteSpace(identity.User.Value))
                throw new InvalidOperationException("SYSTEM_INTEGRATION_CURRENT_USER_SID_UNAVAILABLE");
            return identity.User.Value;
        }
    }

    public static string CurrentRegistryView()
    {
        // The view follows the bitness of this process, not that of the operating system.
        return Environment.Is64BitProcess ? "64" : "32";
    }

    public static string BindNewOwnerProcessNonce(string nonce)
    {
        return BindOwnerProcessNonceForUser(nonce, CurrentUserSid(), CurrentRegistryView());
    }

    /// <summary>
    /// A nonce containing "|" is rejected so the appended prefixes cannot also occur inside it. The
    /// scope is always HKCU. For example, nonce "abc" with SID S-1-5-21-1-2-3 and view 64 gives
    /// "abc|user-sid=S-1-5-21-1-2-3|registry-scope=HKCU|registry-view=64".
    /// </summary>
    internal static string BindOwnerProcessNonceForUser(string nonce, string sid, string view)
    {
        if (string.IsNullOrWhiteSpace(nonce) || nonce.IndexOf('|') >= 0)
            throw new InvalidDataException("SYSTEM_INTEGRATION_OWNER_NONCE_INVALID");
        RequireSid(sid);
        RequireView(view);
        return nonce + SidPrefix + sid + ScopePrefix + CurrentUserScope + ViewPrefix + view;
    }

    public static GenerationSystemIntegrationUserContext Parse(string nonce)
    {
        if (string.IsNullOrWhiteSpace(nonce))
            throw new InvalidDataException("SYSTEM_INTEGRATION_USER_CONTEXT_BINDING_MISSING");
        int sidIndex = nonce.IndexOf(SidPrefix, StringComparison.Ordinal);
        int scopeIndex = nonce.IndexOf(ScopePrefix, StringComparison.Ordinal);
        int viewIndex = nonce.IndexOf(ViewPrefix, StringComparison.Ordinal);
        // The first occurrence of each prefix is used. The prefixes must appear in order, each
        // followed by a non-empty value. The part before the SID prefix must be non-empty, and no
        // "|" may follow the view prefix.
        if (sidIndex <= 0 || scopeIndex <= sidIndex + SidPrefix.Length || viewIndex <= scopeIndex + ScopePrefix.Length
            || nonce.IndexOf('|', viewIndex + ViewPrefix.Length) >= 0)
            throw new InvalidDataException("SYSTEM_INTEGRATION_USER_CONTEXT_BINDING_MISSING");
        // In the example above, the SID runs from just after "|user-sid=" up to
        // "|registry-scope=", which gives S-1-5-21-1-2-3.
        string sid = nonce.Substring(sidIndex + SidPrefix.Length, scopeIndex - sidIndex - SidPrefix.Length);
        string scope = nonce.Substring(scopeIndex + ScopePrefix.Length, viewIndex - scopeIndex - ScopePrefix.Length);
        string view = nonce.Substring(viewIndex + ViewPrefix.Length);
        RequireSid(sid);
        if (!string.Equals(scope, CurrentUserScope, StringComparison.Ordinal))
            throw new InvalidDataException("SYSTEM_INTEGRATION_REGISTRY_SCOPE_INVALID");
        RequireView(view);
        return new GenerationSystemIntegrationUserContext
        {
            TargetUserSid = sid,
            RegistryScope = scope,
            RegistryView = view
        };
    }

    /// <summary>
    /// Takes the actual SID and view as parameters and returns the first failed rule, or null if
    /// all pass. The rules are checked in this order: missing values, scope other than HKCU, view
    /// other than 32 or 64, SID mismatch ignoring case, then view mismatch.
    /// </summary>
    internal static string Validate(
        string targetSid,
        string scope,
        string view,
        string actualSid,
        string actualView)
    {
        if (string.IsNullOrWhiteSpace(targetSid) || string.IsNullOrWhiteSpace(scope) || string.IsNullOrWhiteSpace(view))
            return "SYSTEM_INTEGRATION_USER_CONTEXT_BINDING_MISSING";
        if (!string.Equals(scope, CurrentUserScope, StringComparison.Ordinal))
            return "SYSTEM_INTEGRATION_REGISTRY_SCOPE_INVALID";
        if (!string.Equals(view, "64", StringComparison.Ordinal)
            && !string.Equals(view, "32", StringComparison.Ordinal))
            return "SYSTEM_INTEGRATION_REGISTRY_VIEW_INVALID";
        if (!string.Equals(targetSid, actualSid, StringComparison.OrdinalIgnoreCase))
            return "SYSTEM_INTEGRATION_USER_CONTEXT_MISMATCH";
        if (!string.Equals(view, actualView, StringComparison.Ordinal))
            return "SYSTEM_INTEGRATION_REGISTRY_VIEW_MISMATCH";
        return null;
    }

    public static string ValidateCurrent(string targetSid, string scope, string view)
    {
        return Validate(targetSid, scope, view, CurrentUserSid(), CurrentRegistryView());
    }

    private static void RequireSid(string sid)
    {
        if (string.IsNullOrWhiteSpace(sid) || !SidPattern.IsMatch(sid))
            throw new InvalidDataException("SYSTEM_INTEGRATION_USER_SID_INVALID");
    }

    private static void RequireView(string view)
    {
        if (!string.Equals(view, "64", StringComparison.Ordinal)
            && !string.Equals(view, "32", StringComparison.Ordinal))
            throw new InvalidDataException("SYSTEM_INTEGRATION_REGISTRY_VIEW_INVALID");
    }
}

internal sealed class GenerationSystemIntegrationProgress
{
    // Number of fixed protocol steps whose success record is committed and verified.
    public int CompletedSteps;
}

internal static class GenerationSystemIntegrationProtocol
{
    /// <summary>
    /// Returns true at the first receipt whose state is SYSTEM_INTEGRATION_INTENT; a null
    /// inspection counts as having no history.
    /// </summary>
    public static bool HasIntentHistory(GenerationAttemptInspection inspection)
    {
        if (inspection == null)
            return false;
        foreach (Dictionary<string, object> receipt in inspection.Receipts)
        {
            if (string.Equals(
                GenerationJson.String(receipt, "state", true),
                "SYSTEM_INTEGRATION_INTENT",
                StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Copies the proof's pointer, receipt, rollback and version-directory values under eleven
    /// fixed keys. The twelve launcher keys are added only when LauncherActivePayload is non-empty.
    /// </summary>
    public static Dictionary<string, object> CommitObjects(GenerationCommitBoundaryProof proof)
    {
        if (proof == null)
            throw new ArgumentNullException("proof");
        Dictionary<string, object> objects = new Dictionary<string, object>();
        objects["activePointerSha256"] = proof.PointerSha256;
        objects["activePointerIdentity"] = proof.PointerIdentity;
        objects["installReceiptSha256"] = proof.InstallReceiptSha256;
        objects["installReceiptIdentity"] = proof.InstallReceiptIdentity;
        objects["rollbackPointerIdentity"] = proof.RollbackPointerIdentity;
        objects["rollbackInstallReceiptIdentity"] = proof.RollbackInstallReceiptIdentity;
        objects["rollbackSlotRelativePath"] = proof.RollbackSlotRelativePath;
        objects["rollbackSlotPayloadSha256"] = proof.RollbackSlotSha256;
        objects["rollbackSlotIdentity"] = proof.RollbackSlotIdentity;
        objects["rollbackGenerationDirectoryIdentity"] = proof.RollbackGenerationDirectoryIdentity;
        objects["versionDirectoryIdentity"] = proof.VersionDirectoryIdentity;
        if (!string.IsNullOrEmpty(proof.LauncherActivePayload))
        {
            objects["launcherActivePayload"] = proof.LauncherActivePayload;
            objects["launcherActiveSha256"] = proof.LauncherActiveSha256;
            objects["launcherActiveIdentity"] = proof.LauncherActiveIdentity;
            objects["launcherActiveTargetRelativePath"] = proof.LauncherActiveTargetRelativePath;
            objects["launcherActiveTargetSha256"] = proof.LauncherActiveTargetSha256;
            objects["launcherActiveTargetIdentity"] = proof.LauncherActiveTargetIdentity;
            objects["launcherFallbackPayload"] = proof.LauncherFallbackPayload;
            objects["launcherFallbackSha256"] = proof.LauncherFallbackSha256;
            objects["launcherFallbackIdentity"] = proof.LauncherFallbackIdentity;
            objects["launcherFallbackTargetRelativePath"] = proof.LauncherFallbackTargetRelativePath;
            objects["launcherFallbackTargetSha256"] = proof.LauncherFallbackTargetSha256;
            objects["launcherFallbackTargetIdentity"] = proof.LauncherFallbackTargetIdentity;
        }
        return objects;
    }

    public static GenerationSystemIntegrationProgress Inspect(
        GenerationAttemptInspection inspection,
        bool requireComplete)
    {
        if (inspection == null || inspection.LastReceipt == null)
            throw new InvalidDataException("SYSTEM_INTEGRATION_ATTEMPT_REQUIRED");
        // The plan comes only from the last receipt's common fields and is optional, so a journal
        // that never had a plan yields null here.
        GenerationSystemIntegrationPlan plan = GenerationSystemIntegrationPlan.FromCommon(
            GenerationJournal.CommonFrom(inspection.LastReceipt),
            false);
        GenerationSystemIntegrationProgress result = new GenerationSystemIntegrationProgress();
        bool intentSeen = false;
        string[] steps = GenerationSystemIntegrationPlan.Steps;
        foreach (Dictionary<string, object> receipt in inspection.Receipts)
        {
            string state = GenerationJson.String(receipt, "state", true);
            bool hasPlan = receipt.ContainsKey("systemIntegrationPlanPayload")
                || receipt.ContainsKey("systemIntegrationPlanSha256");
            if (plan == null)
            {
                // With no plan, no receipt may carry plan fields, an intent or a step state; other
                // receipts are skipped and the result stays at zero steps.
                if (hasPlan || state == "SYSTEM_INTEGRATION_INTENT" || state == "SYSTEM_INTEGRATION_STEP_READY")
                    throw new InvalidDataException("SYSTEM_INTEGRATION_PLAN_HISTORY_INVALID");
                continue;
            }
            // With a plan, every receipt of every state must carry exactly this payload and a
            // digest equal to it, ignoring hex case.
            if (!hasPlan
                || !string.Equals(
                    GenerationJson.String(receipt, "systemIntegrationPlanPayload", true),
                    plan.Payload,
                    StringComparison.Ordinal)
                || !string.Equals(
                    GenerationJson.String(receipt, "systemIntegrationPlanSha256", true),
                    plan.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SYSTEM_INTEGRATION_PLAN_HISTORY_INVALID");
            if (state == "SYSTEM_INTEGRATION_INTENT")
            {
                // The intent may appear only once and before any step, and its objects.planSha256
                // must name this plan.
                if (intentSeen || result.CompletedSteps != 0)
                    throw new InvalidDataException("SYSTEM_INTEGRATION_INTENT_DUPLICATE");
                if (!string.Equals(
                    GenerationJson.String(GenerationJson.Object(receipt, "objects"), "planSha256", true),
                    plan.Sha256,
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SYSTEM_INTEGRATION_INTENT_PLAN_MISMATCH");
                intentSeen = true;
                continue;
            }
            if (state == "SYSTEM_INTEGRATION_STEP_READY")
            {
                // A step must follow the intent, may not exceed the five protocol steps, must be
                // the next name in Steps, and must have the disposition IsPlanned gives. For
                // Enabled true, desktop off and start menu on, the run is applied, applied,
                // applied, skipped, applied, which ends at CompletedSteps 5.
                if (!intentSeen || result.CompletedSteps >= steps.Length)
                    throw new InvalidDataException("SYSTEM_INTEGRATION_STEP_TOPOLOGY_INVALID");
                Dictionary<string, object> objects = GenerationJson.Object(receipt, "objects");
                string step = GenerationJson.String(objects, "step", true);
                string disposition = GenerationJson.String(objects, "disposition", true);
                if (!string.Equals(step, steps[result.CompletedSteps], StringComparison.Ordinal))
                    throw new InvalidDataException("SYSTEM_INTEGRATION_STEP_ORDER_INVALID");
                string expected = plan.IsPlanned(step) ? "applied" : "skipped";
                if (!string.Equals(disposition, expected, StringComparison.Ordinal))
                    throw new InvalidDataException("SYSTEM_INTEGRATION_STEP_DISPOSITION_INVALID");
                result.CompletedSteps++;
            }
        }
        if (plan != null)
        {
            if ((intentSeen || result.CompletedSteps != 0) && !intentSeen)
                throw new InvalidDataException("SYSTEM_INTEGRATION_INTENT_MISSING");
            // Without requireComplete the verified count is returned as it stands, for example 2
            // after write-uninstaller and register-uninstall. With it, the intent and all five
            // steps are needed.
            if (requireComplete)
            {
                if (!intentSeen || result.CompletedSteps != steps.Length)
                    throw new InvalidDataException("SYSTEM_INTEGRATION_INCOMPLETE");
            }
        }
        return result;
    }
}

// Holds read leases on the two bootstrap files and checks that their identities are unchanged.
internal sealed class GenerationThinShellBootstrapLease : IDisposable
{
    private readonly string shellPath;
    private readonly string shellIdentity;
    private readonly FileStream shellLease;
    private readonly string legacyPath;
    private readonly string legacyIdentity;
    private readonly FileStream legacyLease;
    private bool disposed;

    /// <summary>
    /// The lease takes ownership of both streams and disposes them in Dispose.
    /// </summary>
    internal GenerationThinShellBootstrapLease(
        string shellPathValue,
        string shellIdentityValue,
        FileStream shellLeaseValue,
        string legacyPathValue,
        string legacyIdentityValue,
        FileStream legacyLeaseValue)
    {
        shellPath = shellPathValue;
        shellIdentity = shellIdentityValue;
        shellLease = shellLeaseValue;
        legacyPath = legacyPathValue;
        legacyIdentity = legacyIdentityValue;
        legacyLease = legacyLeaseValue;
    }

    /// <summary>
    /// Recaptures the identity at both paths and throws if either differs from the one recorded
    /// when the lease was built; after Dispose it throws ObjectDisposedException.
    /// </summary>
    public void RequireCurrent()
    {
        if (disposed)
            throw new ObjectDisposedException("GenerationThinShellBootstrapLease");
        if (!string.Equals(
                GenerationFileIdentity.CaptureImmutableFile(shellPath),
                shellIdentity,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                GenerationFileIdentity.CaptureImmutableFile(legacyPath),
                legacyIdentity,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("THIN_SHELL_BOOTSTRAP_PATH_IDENTITY_CHANGED");
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        // The finally releases the legacy stream even if disposing the shell stream throws.
        try { shellLease.Dispose(); }
        finally { legacyLease.Dispose(); }
    }
}

/// <summary>
/// Plain field holder that computes nothing, so whoever fills it must keep WantedSha256,
/// WantedBytes and RequiresMigration consistent.
/// </summary>
internal sealed class GenerationPinnedBootstrapMigrationPlan
{
    public string TargetPath;
    public string LeafName;
    public string ObservedIdentity;
    public string ObservedSha256;
    public string WantedSha256;
    public byte[] WantedBytes;
    public bool RequiresMigration;
}
