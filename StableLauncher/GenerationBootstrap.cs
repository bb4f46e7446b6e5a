/*
 * Turns an authority inspection into a single launcher action: start the main program, start a
 * recovery coordinator, show a recovery id, or show a block code. Decide calls
 * GenerationAuthority.Inspect with no pointer allowed. When the result names a blocking attempt,
 * Decide uses TryGetVerifiedCoordinator to find the coordinator file recorded in that attempt's
 * journal and to confirm its hash and identity while holding it open. For an allowed authority,
 * BootstrapAdmission writes a short-lived admission record that the launcher passes to the main
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

internal sealed class GenerationBootstrapDecision
{
    public string Action;
    public string Code;
    public string RecoveryId;
    public string CoordinatorPath;
    /// <summary>
    /// An open read stream on the coordinator file, set only on a verified coordinator. The holder
    /// of the decision must dispose it.
    /// </summary>
    public FileStream CoordinatorLease;
    public GenerationAuthorityDecision Authority;
}

internal static class GenerationBootstrap
{
    public static GenerationBootstrapDecision Decide(string root)
    {
        GenerationBootstrapDecision decision = new GenerationBootstrapDecision();
        // Deep file verification is off, and a root with no pointer is not allowed. A fresh root
        // therefore never reaches START_MAIN.
        decision.Authority = GenerationAuthority.Inspect(root, null, false, false);
        decision.Code = decision.Authority.Code;
        decision.RecoveryId = decision.Authority.RecoveryId ?? "";
        if (decision.Authority.Allowed)
        {
            decision.Action = "START_MAIN";
            return decision;
        }
        // RecoveryId is only non-empty when a specific journal attempt blocked. Namespace or
        // pointer failures leave it empty and end in DISPLAY_BLOCK_CODE.
        if (!string.IsNullOrEmpty(decision.RecoveryId))
        {
            string coordinatorPath;
            FileStream coordinatorLease;
            string reason;
            if (TryGetVerifiedCoordinator(
                root,
                decision.RecoveryId,
                out coordinatorPath,
                out coordinatorLease,
                out reason))
            {
                decision.Action = "START_RECOVERY_COORDINATOR";
                decision.Code = "TXN_RECOVERY_COORDINATOR_VERIFIED";
                decision.CoordinatorPath = coordinatorPath;
                decision.CoordinatorLease = coordinatorLease;
                return decision;
            }
            decision.Action = "DISPLAY_RECOVERY_ID";
            decision.Code = "TXN_RECOVERY_COORDINATOR_UNVERIFIED:" + reason;
            return decision;
        }
        decision.Action = "DISPLAY_BLOCK_CODE";
        return decision;
    }

    public static bool TryGetVerifiedCoordinator(
        string root,
        string attemptId,
        out string coordinatorPath,
        out FileStream coordinatorLease,
        out string reason)
    {
        coordinatorPath = "";
        coordinatorLease = null;
        reason = "COORDINATOR_READY_RECEIPT_MISSING";
        try
        {
            // The id must be a single lowercase hex segment before it becomes part of the
            // transactions path.
            if (string.IsNullOrWhiteSpace(attemptId) ||
                !Regex.IsMatch(attemptId, "^[0-9a-f]{32}$"))
            {
                reason = "RECOVERY_ID_INVALID";
                return false;
            }

            GenerationAttemptInspection inspection = GenerationJournal.Inspect(
                GenerationPath.UnderRoot(root, "install/transactions/" + attemptId));
            if (inspection.Retryable)
            {
                reason = "JOURNAL_RETRY_REQUIRED:" + inspection.Code;
                return false;
            }
            if (inspection.Corrupt)
            {
                reason = "JOURNAL_CORRUPT:" + inspection.Code;
                return false;
            }

            Dictionary<string, object> ready = null;
            // Exactly one RECOVERY_COORDINATOR_READY receipt is accepted. A second one fails the
            // check instead of choosing between them.
            foreach (Dictionary<string, object> receipt in inspection.Receipts)
            {
                if (string.Equals(
                        GenerationJson.String(receipt, "state", true),
                        "RECOVERY_COORDINATOR_READY",
                        StringComparison.Ordinal))
                {
                    if (ready != null)
                    {
                        reason = "COORDINATOR_READY_RECEIPT_DUPLICATE";
                        return false;
                    }
                    ready = GenerationJson.Object(receipt, "objects");
                }
            }
            if (ready == null)
            {
                reason = "COORDINATOR_READY_RECEIPT_MISSING";
                return false;
            }

            string relative = GenerationPath.Relative(
                GenerationJson.String(ready, "coordinatorRelativePath", true));
            // The recorded coordinator path must lie under install/coordinator\. A path that is
            // only that folder name is rejected.
            string prefix = GenerationPath.Relative("install/coordinator") + "\\";
            if (!relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                reason = "COORDINATOR_SCOPE_INVALID";
                return false;
            }
            string path = GenerationPath.UnderRoot(root, relative);
            if (!File.Exists(path) ||
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                reason = "COORDINATOR_FILE_INVALID";
                return false;
            }
            // FileShare.Read lets others read but not write or delete while this stream is open.
            // Because the hash below is read through the same stream, the file that is verified is
            // the file that is held.
            coordinatorLease = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                128 * 1024,
                FileOptions.SequentialScan);
            if (!string.Equals(
                    GenerationJson.String(ready, "coordinatorSha256", true),
                    GenerationHash.Stream(coordinatorLease),
                    StringComparison.OrdinalIgnoreCase))
            {
                reason = "COORDINATOR_HASH_MISMATCH";
                coordinatorLease.Dispose();
                coordinatorLease = null;
                return false;
            }
            // The hash is checked first and the file identity second. Either mismatch closes the
            // lease before returning.
            if (!string.Equals(
                    GenerationJson.String(ready, "coordinatorIdentity", true),
                    GenerationFileIdentity.CaptureImmutableFile(path),
                    StringComparison.OrdinalIgnoreCase))
            {
                reason = "COORDINATOR_IDENTITY_MISMATCH";
                coordinatorLease.Dispose();
                coordinatorLease = null;
                return false;
            }
            coordinatorPath = path;
            reason = "VERIFIED";
            return true;
        }
        catch (Exception ex)
        {
            if (coordinatorLease != null)
            {
                try { coordinatorLease.Dispose(); } catch { }
                coordinatorLease = null;
            }
            reason = "COORDINATOR_VERIFY_FAILED:" + ex.GetType().Name;
            return false;
        }
    }
}

internal static class BootstrapAdmission
{
    /// <summary>
    /// Requires an Allowed authority. The record is written as canonical JSON named by a fresh
    /// nonce, with an expiry about two minutes after creation, and its full path is returned.
    /// </summary>
    public static string Create(string root, GenerationAuthorityDecision authority)
    {
        if (authority == null || !authority.Allowed)
        {
            throw new InvalidOperationException("BOOTSTRAP_AUTHORITY_REQUIRED");
        }

        string nonce = Guid.NewGuid().ToString("N");
        var admission = new Dictionary<string, object>();
        admission["activePointerSha256"] = authority.PointerSha256;
        admission["createdAtUtc"] = DateTime.UtcNow.ToString(
            "o",
            System.Globalization.CultureInfo.InvariantCulture);
        admission["expiresAtUtc"] = DateTime.UtcNow.AddMinutes(2).ToString(
            "o",
            System.Globalization.CultureInfo.InvariantCulture);
        admission["generationId"] = authority.GenerationId;
        admission["mainExecutableRelativePath"] = RelativeToRoot(
            root,
            authority.MainExecutable);
        admission["nonce"] = nonce;
        admission["recordKind"] = "bootstrap_admission";
        admission["schemaVersion"] = 1;
        string directory = GenerationPath.RequireOwnedPlainDirectory(
            root,
            "install/admissions",
            true);
        string path = Path.Combine(directory, nonce + ".json");
        GenerationPath.RequirePlainDirectory(directory);
        // The target is confirmed absent before CreateNewText writes it.
        GenerationPath.RequireAbsentPath(directory, nonce + ".json");
        GenerationDurableFile.CreateNewText(path, GenerationJson.Canonical(admission));
        return path;
    }

    /// <summary>
    /// Example: root C:\app and path C:\app\versions\x\main\a.exe give versions/x/main/a.exe. The
    /// trailing backslash stops a sibling such as C:\app2 from matching.
    /// </summary>
    private static string RelativeToRoot(string root, string path)
    {
        string rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        string full = Path.GetFullPath(path);
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("ADMISSION_EXECUTABLE_OUTSIDE_ROOT");
        }
        return full.Substring(rootFull.Length).Replace('\\', '/');
    }
}
