/*
 * Decides at startup whether the active install generation may run, may hand off to a verified
 * crash-recovery coordinator, or may only show a code, and separately observes the per-user .apk
 * file-association registry entries without writing them. Decide reads the authority first; when
 * it is blocked but carries a recovery id, TryGetVerifiedCoordinator checks the attempt journal's
 * single ready receipt and the coordinator's scope, hash and identity, and hands back an open read
 * lease. BootstrapAdmission writes a short-lived admission record for an allowed generation, and
 * StableLauncherInstallRoot derives the install root from the launcher's own location.
 * RunPostInstallSupervisor waits for the installer parent to exit, then samples the registration
 * at growing delays, holding the root lease only during each check, and logs every outcome.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

/// <summary>
/// Result of a bootstrap decision; Action is one of START_MAIN, START_RECOVERY_COORDINATOR,
/// DISPLAY_RECOVERY_ID or DISPLAY_BLOCK_CODE as set by the shown code.
/// </summary>
internal sealed class GenerationBootstrapDecision
{
    public string Action;
    public string Code;
    public string RecoveryId;
    public string CoordinatorPath;
    /// <summary>
    /// Open read handle on the verified coordinator file, set only for START_RECOVERY_COORDINATOR;
    /// whoever receives the decision must dispose it.
    /// </summary>
    public FileStream CoordinatorLease;
    public GenerationAuthorityDecision Authority;
}

internal static class GenerationBootstrap
{
    /// <summary>
    /// Checks in a fixed order: an allowed authority wins outright, then a non-empty recovery id
    /// leads to coordinator verification, and only when neither applies is the authority's own
    /// block code shown.
    /// </summary>
    public static GenerationBootstrapDecision Decide(string root)
    {
        GenerationBootstrapDecision decision = new GenerationBootstrapDecision();
        decision.Authority = GenerationAuthority.InspectForObservation(root);
        decision.Code = decision.Authority.Code;
        // Normalized to empty so the later IsNullOrEmpty test handles both null and empty the same
        // way.
        decision.RecoveryId = decision.Authority.RecoveryId ?? "";
        if (decision.Authority.Allowed)
        {
            decision.Action = "START_MAIN";
            return decision;
        }
        if (!String.IsNullOrEmpty(decision.RecoveryId))
        {
            string coordinator; FileStream lease; string reason;
            if (TryGetVerifiedCoordinator(root, decision.RecoveryId, out coordinator, out lease, out reason))
            {
                decision.Action = "START_RECOVERY_COORDINATOR";
                decision.Code = "TXN_RECOVERY_COORDINATOR_VERIFIED";
                decision.CoordinatorPath = coordinator;
                decision.CoordinatorLease = lease;
                return decision;
            }
            decision.Action = "DISPLAY_RECOVERY_ID";
            // The failure reason is appended so the displayed code records which verification step
            // failed.
            decision.Code = "TXN_RECOVERY_COORDINATOR_UNVERIFIED:" + reason;
            return decision;
        }
        decision.Action = "DISPLAY_BLOCK_CODE";
        return decision;
    }

    /// <summary>
    /// Every failure path returns false with a reason and leaves coordinatorPath empty and the
    /// lease null; on success the caller owns the returned open lease.
    /// </summary>
    public static bool TryGetVerifiedCoordinator(string root, string attemptId, out string coordinatorPath, out FileStream coordinatorLease, out string reason)
    {
        coordinatorPath = "";
        coordinatorLease = null;
        reason = "COORDINATOR_READY_RECEIPT_MISSING";
        try
        {
            // Only exactly 32 lowercase hex characters are accepted, which also keeps the id from
            // adding path segments to the transactions directory it is joined under.
            if (String.IsNullOrWhiteSpace(attemptId) || !Regex.IsMatch(attemptId, "^[0-9a-f]{32}$")) { reason = "RECOVERY_ID_INVALID"; return false; }
            GenerationAttemptInspection inspection = GenerationJournal.Inspect(GenerationPath.UnderRoot(root, "install/transactions/" + attemptId));
            if (inspection.Retryable) { reason = "JOURNAL_RETRY_REQUIRED:" + inspection.Code; return false; }
            if (inspection.Corrupt) { reason = "JOURNAL_CORRUPT:" + inspection.Code; return false; }
            Dictionary<string, object> readyObjects = null;
            // The whole receipt list is scanned so a second RECOVERY_COORDINATOR_READY receipt is
            // reported as a duplicate instead of silently using the first.
            foreach (Dictionary<string, object> receipt in inspection.Receipts)
            {
                if (String.Equals(GenerationJson.String(receipt, "state", true), "RECOVERY_COORDINATOR_READY", StringComparison.Ordinal))
                {
                    if (readyObjects != null) { reason = "COORDINATOR_READY_RECEIPT_DUPLICATE"; return false; }
                    readyObjects = GenerationJson.Object(receipt, "objects");
                }
            }
            if (readyObjects == null) { reason = "COORDINATOR_READY_RECEIPT_MISSING"; return false; }
            string relative = GenerationPath.Relative(GenerationJson.String(readyObjects, "coordinatorRelativePath", true));
            // The trailing separator makes a sibling such as install/coordinatorX fail the prefix
            // test; only paths inside the coordinator directory pass.
            string prefix = GenerationPath.Relative("install/coordinator") + "\\";
            if (!relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { reason = "COORDINATOR_SCOPE_INVALID"; return false; }
            string path = GenerationPath.UnderRoot(root, relative);
            // Reparse points are refused so a link cannot redirect the verified path to another
            // file.
            if (!File.Exists(path) || ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)) { reason = "COORDINATOR_FILE_INVALID"; return false; }
            // The handle is opened with FileShare.Read, so other writers cannot open the file
            // while it is held, and the hash below is computed through this same handle.
            coordinatorLease = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan);
            if (!String.Equals(GenerationJson.String(readyObjects, "coordinatorSha256", true), GenerationHash.Stream(coordinatorLease), StringComparison.OrdinalIgnoreCase)) { reason = "COORDINATOR_HASH_MISMATCH"; coordinatorLease.Dispose(); coordinatorLease = null; return false; }
            // The identity is compared only after the hash matched; on either mismatch the lease
            // is closed before returning so no handle leaks.
            if (!String.Equals(GenerationJson.String(readyObjects, "coordinatorIdentity", true), GenerationFileIdentity.CaptureImmutableFile(path), StringComparison.OrdinalIgnoreCase)) { reason = "COORDINATOR_IDENTITY_MISMATCH"; coordinatorLease.Dispose(); coordinatorLease = null; return false; }
            coordinatorPath = path;
            reason = "VERIFIED";
            return true;
        }
        catch (Exception ex)
        {
            // Covers exceptions thrown after the lease was opened, such as during hashing or
            // identity capture.
            if (coordinatorLease != null) { try { coordinatorLease.Dispose(); } catch { } coordinatorLease = null; }
            reason = "COORDINATOR_VERIFY_FAILED:" + ex.GetType().Name;
            return false;
        }
    }
}

internal static class BootstrapAdmission
{
    /// <summary>
    /// Writes a fresh record binding the authority's pointer hash, generation id and main
    /// executable path to a random nonce, and returns the new file's full path; a disallowed or
    /// null authority throws before anything is written.
    /// </summary>
    public static string Create(string root, GenerationAuthorityDecision authority)
    {
        if (authority == null || !authority.Allowed) { throw new InvalidOperationException("BOOTSTRAP_AUTHORITY_REQUIRED"); }
        // Format "N" gives 32 hex digits with no dashes, which also serves as the file name.
        string nonce = Guid.NewGuid().ToString("N");
        Dictionary<string, object> fields = new Dictionary<string, object>();
        // The record expires two minutes after creation; the two UtcNow reads are separate, so the
        // gap between the timestamps can be a little over two minutes.
        fields["activePointerSha256"] = authority.PointerSha256; fields["createdAtUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); fields["expiresAtUtc"] = DateTime.UtcNow.AddMinutes(2.0).ToString("o", CultureInfo.InvariantCulture);
        fields["generationId"] = authority.GenerationId; fields["mainExecutableRelativePath"] = RelativeToRoot(root, authority.MainExecutable); fields["nonce"] = nonce; fields["recordKind"] = "bootstrap_admission"; fields["schemaVersion"] = 1;
        string directory = GenerationPath.RequireOwnedPlainDirectory(root, "install/admissions", true);
        string path = Path.Combine(directory, nonce + ".json");
        // The absence check runs before CreateNewText, so an existing file with the same nonce
        // name stops the write.
        GenerationPath.RequirePlainDirectory(directory); GenerationPath.RequireAbsentPath(directory, nonce + ".json");
        GenerationDurableFile.CreateNewText(path, GenerationJson.Canonical(fields));
        return path;
    }

    private static string RelativeToRoot(string root, string path)
    {
        // Trimming and re-adding one backslash makes C:\inst and C:\inst\ both become C:\inst\;
        // for C:\inst\versions\g\main.exe the result is versions/g/main.exe, and the root itself
        // is rejected because it lacks the trailing separator.
        string normalized = Path.GetFullPath(root).TrimEnd('\\') + "\\"; string full = Path.GetFullPath(path);
        if (!full.StartsWith(normalized, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("ADMISSION_EXECUTABLE_OUTSIDE_ROOT"); }
        return full.Substring(normalized.Length).Replace('\\', '/');
    }
}

internal static class StableLauncherInstallRoot
{
    private const string VersionsDirectoryName = "versions";
    private const string LauncherDirectoryName = "launcher";
    private const string GenerationIdPrefix = "sha256-";

    /// <summary>
    /// Accepts only the layout &lt;install&gt;\versions\sha256-&lt;64 lowercase
    /// hex&gt;\launcher\&lt;exe&gt; and returns the normalized &lt;install&gt; directory; every
    /// other shape throws InvalidDataException with a specific code.
    /// </summary>
    public static string Resolve(string executablePath, string baseDirectory)
    {
        if (String.IsNullOrWhiteSpace(executablePath)) {
            throw new InvalidDataException("LAUNCHER_EXECUTABLE_PATH_MISSING");
        }
        if (String.IsNullOrWhiteSpace(baseDirectory)) {
            throw new InvalidDataException("LAUNCHER_BASE_DIRECTORY_MISSING");
        }
        string executable = Path.GetFullPath(executablePath);
        string executableDirectory = Path.GetDirectoryName(executable);
        string launcherDirectory = GenerationPath.NormalizeRoot(baseDirectory);
        // The running executable must sit directly in the base directory the process reports, so a
        // copy run from elsewhere is refused.
        if (!String.Equals(GenerationPath.NormalizeRoot(executableDirectory),
                           GenerationPath.NormalizeRoot(launcherDirectory),
                           StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("LAUNCHER_EXECUTABLE_BASE_MISMATCH");
        }
        GenerationPath.RequireNoReparseExistingPath(executable);
        if (!File.Exists(executable) || ((File.GetAttributes(executable) & FileAttributes.Directory) != 0)) {
            throw new InvalidDataException("GENERATION_LAUNCHER_FILE_INVALID");
        }

        DirectoryInfo generationDirectory = new DirectoryInfo(launcherDirectory);
        if (!String.Equals(generationDirectory.Name, LauncherDirectoryName, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("GENERATION_LAUNCHER_LAYOUT_INVALID");
        }
        DirectoryInfo generationRootDirectory = generationDirectory.Parent;
        DirectoryInfo versionsDirectory = generationRootDirectory == null ? null : generationRootDirectory.Parent;
        DirectoryInfo installDirectory = versionsDirectory == null ? null : versionsDirectory.Parent;
        if (generationRootDirectory == null || versionsDirectory == null || installDirectory == null ||
            !String.Equals(versionsDirectory.Name, VersionsDirectoryName, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("GENERATION_LAUNCHER_LAYOUT_INVALID");
        }
        RequireGenerationId(generationRootDirectory.Name);
        string normalizedInstallRoot = GenerationPath.NormalizeRoot(installDirectory.FullName);
        // Rebuilding the path from its parts and comparing case-insensitively rejects any
        // executable path that UnderRoot would not produce from these same names.
        string expectedExecutable = GenerationPath.UnderRoot(
            normalizedInstallRoot,
            "versions/" + generationRootDirectory.Name + "/launcher/" + Path.GetFileName(executable));
        if (!String.Equals(expectedExecutable, executable, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("GENERATION_LAUNCHER_PATH_MISMATCH");
        }
        GenerationPath.RequirePlainDirectory(launcherDirectory);
        return normalizedInstallRoot;
    }

    private static void RequireGenerationId(string value)
    {
        // Length must be 7 plus 64, so sha256- followed by exactly 64 characters; the loop then
        // allows only 0-9 and a-f, and uppercase hex fails.
        if (value == null || value.Length != GenerationIdPrefix.Length + 64 ||
            !value.StartsWith(GenerationIdPrefix, StringComparison.Ordinal)) {
            throw new InvalidDataException("GENERATION_LAUNCHER_ID_INVALID");
        }
        for (int i = GenerationIdPrefix.Length; i < value.Length; ++i) {
            char character = value[i];
            bool digit = character >= '0' && character <= '9';
            bool lowerHex = character >= 'a' && character <= 'f';
            if (!digit && !lowerHex) {
                throw new InvalidDataException("GENERATION_LAUNCHER_ID_INVALID");
            }
        }
    }
}

internal static class GenerationApkAssociationRepair
{
    public const string PostCheckOnlyArgument = "--postcheck-system-integration-only";
    public const string WriterOnlyArgument = "--repair-system-integration-writer-only";
    public const string RetiredRepairOnlyArgument = "--repair-system-integration-only";
    public const string ParentPidEnvironment = "MNQ99_POST_INSTALL_PARENT_PID";
    public const string ParentStartUtcTicksEnvironment = "MNQ99_POST_INSTALL_PARENT_START_UTC_TICKS";
    private const string ProgId = "99Simulator.apk";
    private const string ProgIdKey = @"Software\Classes\99Simulator.apk";
    private const string ExtensionKey = @"Software\Classes\.apk";
    private const string OpenWithKey = @"Software\Classes\.apk\OpenWithProgids";
    private const string RenamedApkVerbKey = @"Software\Classes\*\shell\99Simulator.InstallRenamedApk";
    private const string RenamedApkVerbAppliesTo = "System.ItemName:\".apk.\"";
    private const string CapabilitiesKey = @"Software\99Simulator\Capabilities";
    private const string RegisteredApplicationsKey = @"Software\RegisteredApplications";
    private const string RegisteredApplicationName = "99Simulator";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\99Simulator";
    private const string UninstallerName = "Uninstall 99模拟器.exe";
    /// <summary>
    /// Value passed as the string kind to AssocQueryStringByKey, asking for the command line of a
    /// verb.
    /// </summary>
    private const uint AssocStrCommand = 1u;
    /// <summary>
    /// With 120 tries and 100 ms between them, a busy root is retried for about 11.9 seconds of
    /// sleep before giving up.
    /// </summary>
    private const int ActiveRootLeaseRetryCount = 120;
    private const int ActiveRootLeaseRetryDelayMilliseconds = 100;

    [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint AssocQueryStringByKey(
        uint flags,
        uint str,
        Microsoft.Win32.SafeHandles.SafeRegistryHandle associationKey,
        string extra,
        StringBuilder output,
        ref uint outputCharacters);

    /// <summary>
    /// Every expected per-user value must match exactly; a missing key or value yields null from
    /// RegistryString and fails the comparison.
    /// </summary>
    private static bool RegistrationMatches(string root, string command, string iconValue, string applicationKey)
    {
        if (RegistryString(ExtensionKey, "") != ProgId ||
            RegistryString(@"Software\Classes\99Simulator.apk\DefaultIcon", "") != iconValue ||
            RegistryString(@"Software\Classes\99Simulator.apk\shell\open\command", "") != command ||
            RegistryString(OpenWithKey, ProgId) != "" ||
            RegistryString(applicationKey + @"\shell\open\command", "") != command ||
            RegistryString(RenamedApkVerbKey, "AppliesTo") != RenamedApkVerbAppliesTo ||
            RegistryString(@"Software\Classes\*\shell\99Simulator.InstallRenamedApk\command", "") != command ||
            RegistryString(CapabilitiesKey + @"\FileAssociations", ".apk") != ProgId ||
            RegistryString(RegisteredApplicationsKey, RegisteredApplicationName) != CapabilitiesKey ||
            !ProgIdResolvesToCommand(command)) {
            return false;
        }
        string uninstaller = GenerationPath.UnderRoot(root, UninstallerName);
        // When RequirePlainFileOrAbsent returns false, the match is decided without checking the
        // uninstall entry.
        if (!GenerationPath.RequirePlainFileOrAbsent(uninstaller)) {
            return true;
        }
        string uninstallString = "\"" + uninstaller + "\" --uninstall --root=\"" + root + "\"";
        return RegistryString(UninstallKey, "InstallLocation") == root &&
               RegistryString(UninstallKey, "UninstallString") == uninstallString;
    }

    /// <summary>
    /// Asks the shell through AssocQueryStringByKey what command the ProgId key's open verb
    /// resolves to, so the result reflects what the shell would actually run.
    /// </summary>
    private static bool ProgIdResolvesToCommand(string command)
    {
        using (Microsoft.Win32.RegistryKey progIdKey = OpenSubKey(ProgIdKey, false)) {
            if (progIdKey == null) {
                return false;
            }
            StringBuilder buffer = new StringBuilder(32768);
            uint characters = (uint)buffer.Capacity;
            // A zero return is success; any other result, or an empty buffer, is treated as no
            // match.
            uint result = AssocQueryStringByKey(0, AssocStrCommand, progIdKey.Handle, "open", buffer, ref characters);
            if (result != 0 || buffer.Length == 0) {
                return false;
            }
            return String.Equals(buffer.ToString(), command, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Never throws: every failure becomes false with a code in error, and exception type and
    /// message are included for unexpected failures.
    /// </summary>
    public static bool TryVerify(string root, out string error)
    {
        error = null;
        try {
            string normalizedRoot = GenerationPath.NormalizeRoot(root);
            string launcher = GenerationPath.UnderRoot(normalizedRoot, "99SimulatorShell.exe");
            string icon = GenerationPath.UnderRoot(normalizedRoot, "install\\assets\\apk-file-icon.ico");
            if (!GenerationPath.RequirePlainFileOrAbsent(launcher) ||
                !GenerationPath.RequirePlainFileOrAbsent(icon)) {
                error = "SYSTEM_INTEGRATION_VERIFY_ASSET_MISSING";
                return false;
            }
            // For a launcher at <root>\<shell>.exe this gives "<root>\<shell>.exe" --install-apk
            // "%1", the same string every registry command value is compared against.
            string command = "\"" + launcher + "\" --install-apk \"%1\"";
            string iconValue = "\"" + icon + "\",0";
            string applicationKey = @"Software\Classes\Applications\" + Path.GetFileName(launcher);
            bool ok = RegistrationMatches(normalizedRoot, command, iconValue, applicationKey);
            if (!ok) {
                error = "SYSTEM_INTEGRATION_VERIFY_MISMATCH";
            }
            return ok;
        }
        catch (Exception ex) {
            error = "SYSTEM_INTEGRATION_VERIFY_FAILED:" + ex.GetType().Name + ":" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads the committed journal of the attempt named by the active pointer and returns that
    /// attempt's system-integration plan flag; false with a null error means the plan is disabled,
    /// and false with an error means the check itself failed.
    /// </summary>
    private static bool ActiveGenerationSystemIntegrationEnabled(
        string root,
        GenerationAuthorityDecision authority,
        out string error)
    {
        error = null;
        try {
            if (authority == null || String.IsNullOrEmpty(authority.PointerPayload)) {
                throw new InvalidDataException("SYSTEM_INTEGRATION_ACTIVE_POINTER_MISSING");
            }
            Dictionary<string, object> pointer = GenerationJson.ParseObject(authority.PointerPayload);
            string publishedAttemptId = GenerationJson.String(pointer, "publishedAttemptId", true);
            if (!Regex.IsMatch(publishedAttemptId, "^[0-9a-f]{32}$", RegexOptions.CultureInvariant)) {
                throw new InvalidDataException("SYSTEM_INTEGRATION_ACTIVE_ATTEMPT_INVALID");
            }
            GenerationAttemptInspection inspection = GenerationJournal.Inspect(
                GenerationPath.UnderRoot(GenerationPath.NormalizeRoot(root), "install/transactions/" + publishedAttemptId));
            if (inspection.Retryable) {
                // A transient journal state is raised as IOException so the error string
                // distinguishes it from a corrupt or non-committed attempt.
                throw new IOException("SYSTEM_INTEGRATION_ACTIVE_ATTEMPT_IO_TRANSIENT");
            }
            // The attempt must be terminal, readable and last in COMMITTED state; anything else
            // cannot supply a trusted plan.
            if (inspection.Corrupt || !inspection.Terminal ||
                !String.Equals(inspection.LastState, "COMMITTED", StringComparison.Ordinal)) {
                throw new InvalidDataException("SYSTEM_INTEGRATION_ACTIVE_ATTEMPT_INVALID");
            }
            Dictionary<string, object> receiptCommon = GenerationJournal.CommonFrom(inspection.LastReceipt);
            GenerationSystemIntegrationPlan plan = GenerationSystemIntegrationPlan.FromCommon(receiptCommon, true);
            // The plan is bound to the owner process nonce recorded in the receipt before the
            // current user context is required to match it.
            plan.BindUserContextFromOwnerProcessNonce(
                GenerationJson.String(receiptCommon, "ownerProcessNonce", true));
            plan.RequireCurrentUserContext();
            return plan.Enabled;
        }
        catch (Exception ex) {
            error = "SYSTEM_INTEGRATION_ACTIVE_PLAN_FAILED:" + ex.GetType().Name + ":" + ex.Message;
            return false;
        }
    }

    // Startup is an observer, never a repair writer. Unknown, stale, pending,
    // corrupt, or third-party-owned state is observed and logged, but no
    // per-user or machine registration is silently repaired during launch.
    public static void VerifyAtAuthorizedStartup(string root, GenerationAuthorityDecision authority)
    {
        // Any exception is logged rather than thrown, so startup continues whatever this
        // observation finds.
        try {
            string error;
            if (!ActiveGenerationSystemIntegrationEnabled(root, authority, out error)) {
                AppendRepairLog(root, "STARTUP_SKIPPED", error ?? "system-integration-disabled");
                return;
            }
            string observationError;
            bool ok = TryVerify(root, out observationError);
            AppendRepairLog(root, ok ? "STARTUP_VALID" : "STARTUP_OBSERVATION_FAILED", observationError);
        }
        catch (Exception ex) {
            AppendRepairLog(root, "STARTUP_OBSERVATION_FAILED", ex.GetType().Name + ":" + ex.Message);
        }
    }

    private static GenerationRootLease AcquireActiveRootLeaseWithRetry(string root, string role)
    {
        // Only TRANSACTION_BUSY failures are retried; any other exception from Acquire escapes on
        // the first attempt.
        for (int attempt = 0; attempt < ActiveRootLeaseRetryCount; ++attempt) {
            try {
                return GenerationRootLease.Acquire(root);
            }
            catch (InvalidOperationException ex) when (
                ex.Message != null && ex.Message.StartsWith("TRANSACTION_BUSY:", StringComparison.Ordinal)) {
                // On the last attempt the busy error is wrapped in a role-specific code instead of
                // sleeping once more.
                if (attempt + 1 >= ActiveRootLeaseRetryCount) {
                    throw new InvalidOperationException("SYSTEM_INTEGRATION_" + role + "_LEASE_BUSY", ex);
                }
                Thread.Sleep(ActiveRootLeaseRetryDelayMilliseconds);
            }
        }
        // Reached only if the retry count were zero or less, so the loop never ran.
        throw new InvalidOperationException("SYSTEM_INTEGRATION_" + role + "_LEASE_BUSY");
    }

    /// <summary>
    /// Returns a scope holding the root lease and a START_MAIN decision, but only when the running
    /// executable is the authority's own launcher; on any failure every acquired resource is
    /// released and the exception is rethrown.
    /// </summary>
    private static ActiveGenerationScope RequireActiveSelf(
        string root,
        string executable,
        string role)
    {
        GenerationRootLease rootLease = null;
        GenerationBootstrapDecision decision = null;
        try {
            string normalizedRoot = GenerationPath.NormalizeRoot(root);
            rootLease = AcquireActiveRootLeaseWithRetry(normalizedRoot, role);
            // Post-check and writer only observe the authority, so they must
            // not execute bootstrap's crash-recovery coordinator. Other roles
            // go through the full bootstrap decision.
            if (String.Equals(role, "POSTCHECK", StringComparison.Ordinal) ||
                String.Equals(role, "WRITER", StringComparison.Ordinal)) {
                GenerationAuthorityDecision authority = GenerationAuthority.InspectForObservation(normalizedRoot);
                decision = new GenerationBootstrapDecision();
                decision.Authority = authority;
                decision.Action = authority.Allowed ? "START_MAIN" : "DISPLAY_BLOCK_CODE";
                decision.Code = authority.Code;
                decision.RecoveryId = authority.RecoveryId ?? "";
            }
            else {
                decision = GenerationBootstrap.Decide(normalizedRoot);
            }
            // A START_RECOVERY_COORDINATOR decision from Decide also fails here, and the catch
            // block then closes its coordinator lease.
            if (!String.Equals(decision.Action, "START_MAIN", StringComparison.Ordinal) ||
                decision.Authority == null) {
                throw new InvalidDataException("SYSTEM_INTEGRATION_" + role + "_AUTHORITY_NOT_ACTIVE");
            }
            if (String.IsNullOrEmpty(decision.Authority.LauncherRelativePath)) {
                throw new InvalidDataException("SYSTEM_INTEGRATION_" + role + "_LAUNCHER_PATH_MISSING");
            }
            string expectedExecutable = GenerationPath.UnderRoot(normalizedRoot,
                decision.Authority.LauncherRelativePath);
            if (!String.Equals(Path.GetFullPath(executable), expectedExecutable,
                               StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("SYSTEM_INTEGRATION_" + role + "_LAUNCHER_NOT_ACTIVE");
            }
            // The locals are cleared after moving into the scope so the catch block cannot dispose
            // resources the caller now owns.
            ActiveGenerationScope scope = new ActiveGenerationScope();
            scope.RootLease = rootLease;
            scope.Decision = decision;
            rootLease = null;
            decision = null;
            return scope;
        }
        catch {
            if (decision != null && decision.CoordinatorLease != null) {
                try { decision.CoordinatorLease.Dispose(); } catch { }
            }
            if (rootLease != null) {
                try { rootLease.Dispose(); } catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// The lease is held only for the duration of a single verification and is released by the
    /// using block before returning.
    /// </summary>
    private static bool VerifyAsActive(
        string root,
        string executable,
        string role,
        out string error)
    {
        using (RequireActiveSelf(root, executable, role)) {
            return TryVerify(root, out error);
        }
    }

    /// <summary>
    /// Sleeps before each of the seven samples; they add up to 900000 ms, so the last sample runs
    /// about fifteen minutes after the installer exits.
    /// </summary>
    private static readonly int[] PostInstallObservationDelaysMilliseconds = {
        1000, 4000, 15000, 45000, 115000, 420000, 300000
    };

    /// <summary>
    /// Waits only for the exact installer process named in the environment, using its start time to
    /// tell it apart from a later process that reused the same PID.
    /// </summary>
    private static void WaitForExactInstallerExit(out string detail)
    {
        string pidText = Environment.GetEnvironmentVariable(ParentPidEnvironment) ?? "";
        string ticksText = Environment.GetEnvironmentVariable(ParentStartUtcTicksEnvironment) ?? "";
        int parentPid;
        long expectedStartTicks;
        int currentPid;
        using (Process current = Process.GetCurrentProcess()) {
            currentPid = current.Id;
        }
        // NumberStyles.None rejects signs, spaces and separators, and a PID equal to this
        // process's own is refused so it can never wait on itself.
        if (!Int32.TryParse(pidText, NumberStyles.None, CultureInfo.InvariantCulture, out parentPid) ||
            !Int64.TryParse(ticksText, NumberStyles.None, CultureInfo.InvariantCulture, out expectedStartTicks) ||
            parentPid <= 0 || expectedStartTicks <= 0 || parentPid == currentPid) {
            throw new InvalidDataException("SYSTEM_INTEGRATION_POSTCHECK_PARENT_IDENTITY_INVALID");
        }

        Process parent;
        try {
            parent = Process.GetProcessById(parentPid);
        }
        catch (ArgumentException) {
            detail = "parent-already-exited pid=" + parentPid.ToString(CultureInfo.InvariantCulture);
            return;
        }
        using (parent) {
            long startTicks;
            try {
                startTicks = parent.StartTime.ToUniversalTime().Ticks;
            }
            catch (InvalidOperationException) {
                detail = "parent-exited-before-inspection pid=" + parentPid.ToString(CultureInfo.InvariantCulture);
                return;
            }
            // A different start time means the PID now belongs to another process, so no wait
            // happens.
            if (startTicks != expectedStartTicks) {
                detail = "parent-pid-reused pid=" + parentPid.ToString(CultureInfo.InvariantCulture);
                return;
            }
            // Blocks with no timeout until the installer exits.
            parent.WaitForExit();
            detail = "parent-exited pid=" + parentPid.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Returns 0 when all samples match or integration is disabled, and 5 on any failure;
    /// exceptions are logged, not thrown.
    /// </summary>
    public static int RunPostInstallSupervisor()
    {
        string root = null;
        try {
            string executable = Assembly.GetExecutingAssembly().Location;
            // Derive the installation root from the process model.
            root = StableLauncherInstallRoot.Resolve(
                executable,
                AppDomain.CurrentDomain.BaseDirectory);
            string parentDetail;
            WaitForExactInstallerExit(out parentDetail);

            // Observe the verified immutable registration after the installer
            // has had time to settle. A third-party overwrite is an observed
            // mismatch, not authorization to 'heal' it. The current process
            // must first hold the authorized root lease and still own the
            // active pointer; stale/pending generations skip observation and
            // never trigger repair.
            string skipError;
            using (ActiveGenerationScope activeScope = RequireActiveSelf(root, executable, "POSTCHECK")) {
                // The lease is released when this using block ends, before the long sampling loop,
                // so other lease holders are not blocked between samples.
                if (!ActiveGenerationSystemIntegrationEnabled(root, activeScope.Decision.Authority, out skipError)) {
                    AppendRepairLog(root, skipError == null ? "POSTCHECK_SKIPPED" : "FAILED",
                        skipError ?? "system-integration-disabled");
                    return skipError == null ? 0 : 5;
                }
            }

            int failures = 0;
            string lastVerificationError = null;
            int sampleCount = PostInstallObservationDelaysMilliseconds.Length;
            for (int sampleIndex = 0; sampleIndex < sampleCount; ++sampleIndex) {
                // Every sample runs even after a mismatch, so the log shows each sample's state
                // instead of stopping at the first failure.
                Thread.Sleep(PostInstallObservationDelaysMilliseconds[sampleIndex]);
                string verificationError;
                bool ok;
                try {
                    ok = VerifyAsActive(root, executable, "POSTCHECK", out verificationError);
                }
                catch (Exception sampleException) {
                    ok = false;
                    verificationError = sampleException.GetType().Name + ":" + sampleException.Message;
                }
                string detail = parentDetail +
                    " sample=" + (sampleIndex + 1).ToString(CultureInfo.InvariantCulture) +
                    "/" + sampleCount.ToString(CultureInfo.InvariantCulture);
                if (ok) {
                    // Log positive intermediate samples too. Without this, a
                    // subsequent mismatch would prove instability while obscuring
                    // whether earlier samples had already been overwritten.
                    AppendRepairLog(root, "OBSERVATION_VALID", detail);
                }
                else {
                    ++failures;
                    lastVerificationError = verificationError;
                    AppendRepairLog(root, "MISMATCH", detail + " " + verificationError);
                }
            }
            if (failures != 0) {
                AppendRepairLog(root, "FAILED",
                    parentDetail + " samples=" + sampleCount.ToString(CultureInfo.InvariantCulture) +
                    " failedSamples=" + failures.ToString(CultureInfo.InvariantCulture) + " " +
                    lastVerificationError);
                return 5;
            }

            // Nothing was written by this process, so the result never implies
            // that a repair occurred.
            AppendRepairLog(root, "VERIFIED_STABLE_NO_REPAIR",
                parentDetail + " samples=" + sampleCount.ToString(CultureInfo.InvariantCulture) + " failedSamples=0");
            return 0;
        }
        catch (Exception ex) {
            // If the failure came before root was resolved, root is still null and AppendRepairLog
            // writes nothing.
            AppendRepairLog(root, "FAILED", ex.GetType().Name + ":" + ex.Message);
            return 5;
        }
    }

    public static int RunRepairWriterOnly()
    {
        return 0;
    }

    /// <summary>
    /// Best effort: nothing is written when root is empty or the logs directory is missing, and
    /// every exception is swallowed so logging can never change a caller's result.
    /// </summary>
    private static void AppendRepairLog(string root, string result, string detail)
    {
        try {
            if (String.IsNullOrEmpty(root)) {
                return;
            }
            string logs = GenerationPath.UnderRoot(root, "logs");
            if (!Directory.Exists(logs)) {
                return;
            }
            string path = GenerationPath.UnderRoot(root, "logs\\system-integration.log");
            // Each record starts with a round-trip UTC timestamp and the current user's SID;
            // view=64 matches the 64-bit registry view that OpenSubKey reads.
            string line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " APK_ASSOCIATION_POST_INSTALL_" + result +
                " sid=" + WindowsIdentity.GetCurrent().User.Value + " view=64 root=" + root;
            if (!String.IsNullOrEmpty(detail)) {
                // Carriage returns and newlines are replaced by spaces so every record stays on
                // one log line.
                line += " " + detail.Replace('\r', ' ').Replace('\n', ' ');
            }
            // UTF-8 is written without a byte order mark.
            File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
        }
        catch {
        }
    }

    /// <summary>
    /// Always reads under the current user hive in the 64-bit registry view; returns null when the
    /// key is missing, and the caller owns the returned key.
    /// </summary>
    private static Microsoft.Win32.RegistryKey OpenSubKey(string path, bool writable)
    {
        using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64)) {
            return baseKey.OpenSubKey(path, writable);
        }
    }

    private static string RegistryString(string keyPath, string name)
    {
        using (Microsoft.Win32.RegistryKey key = OpenSubKey(keyPath, false)) {
            // Missing keys, missing values and non-string values all come back as null.
            return key == null ? null : key.GetValue(name) as string;
        }
    }

    /// <summary>
    /// Holds the leases taken by RequireActiveSelf; disposal closes the coordinator lease first,
    /// then the root lease, each in its own try so one failure does not skip the other.
    /// </summary>
    private sealed class ActiveGenerationScope : IDisposable
    {
        public GenerationRootLease RootLease;
        public GenerationBootstrapDecision Decision;

        public void Dispose()
        {
            if (Decision != null && Decision.CoordinatorLease != null) {
                try { Decision.CoordinatorLease.Dispose(); } catch { }
            }
            if (RootLease != null) {
                try { RootLease.Dispose(); } catch { }
            }
        }
    }
}
