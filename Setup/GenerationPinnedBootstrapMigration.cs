/*
 * Upgrades one of two bootstrap executables in place, only along a fixed list of digest pairs.
 * InspectExisting hashes the live target and builds a plan. A target that already matches the
 * wanted bytes needs nothing. A target whose digest is the admitted predecessor of the wanted
 * digest is marked for migration. Any other content throws the caller's conflict code. Apply then
 * stages the new bytes and confirms the target still has the inspected digest and identity. It
 * swaps the files with File.Replace, keeping the old file as a backup, and checks both results. If
 * the displaced file is not the inspected one, it tries to restore it and then fails.
 */
using System;
using System.IO;

internal static class GenerationPinnedBootstrapMigration
{
    /// <summary>
    /// The only two leaf names allowed. Each has one admitted predecessor digest and one successor
    /// digest below.
    /// </summary>
    private const string ShellLeaf = "99SimulatorShell.exe";
    private const string LegacyLeaf = "99SimulatorLauncher.exe";
    private const string UnsignedShellProtocolV1Sha256 = "fde86cc12a85d58d69d911bc3d654fa225e1f18ebe7e26210fa7da5e462de776";
    private const string SignedShellProtocolV1Sha256 = "7f52a2f7948cf411537d4c6033ac2e94c92903af7e56c79295ae7fe2870559c5";
    private const string UnsignedLegacyProtocolV1Sha256 = "cf474dd26fec29c38fcf8ce932180e7689996242c6b28291e078356d7f08b0c8";
    private const string SignedLegacyProtocolV1Sha256 = "12fac11b252a34e44423edc27a663f26279737cc709444bd7be289b1046c1246";

    public static GenerationPinnedBootstrapMigrationPlan InspectExisting(
        string target,
        string leafName,
        string conflictCode,
        byte[] wantedBytes)
    {
        if (wantedBytes == null || wantedBytes.Length == 0) throw new InvalidDataException("THIN_SHELL_RESOURCE_SET_INCOMPLETE");
        // The leaf name must be the target's file name exactly (ordinal) and one of the two known
        // leaves.
        if (!string.Equals(Path.GetFileName(target), leafName, StringComparison.Ordinal) ||
            (leafName != ShellLeaf && leafName != LegacyLeaf)) throw new InvalidDataException("SIGNED_BOOTSTRAP_MIGRATION_PATH_INVALID");
        Snapshot before = Observe(target);
        string wantedSha = GenerationHash.Bytes(wantedBytes);
        GenerationPinnedBootstrapMigrationPlan plan = new GenerationPinnedBootstrapMigrationPlan();
        plan.TargetPath = target; plan.LeafName = leafName;
        plan.ObservedIdentity = before.Identity; plan.ObservedSha256 = before.Sha256; plan.WantedSha256 = wantedSha;
        plan.WantedBytes = wantedBytes;
        // Digest comparisons ignore case. A match returns a plan with RequiresMigration false,
        // which Apply treats as a no-op.
        if (string.Equals(before.Sha256, wantedSha, StringComparison.OrdinalIgnoreCase)) return plan;
        string admittedOldSha;
        // Migration is allowed only when the wanted digest is the known successor for this leaf
        // and the live file has exactly its known predecessor digest. Any other live content is a
        // conflict.
        if (!TryGetAdmittedPair(leafName, wantedSha, out admittedOldSha) ||
            !string.Equals(before.Sha256, admittedOldSha, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(conflictCode);
        plan.RequiresMigration = true;
        return plan;
    }

    public static void Apply(string privateStaging, GenerationPinnedBootstrapMigrationPlan plan)
    {
        if (plan == null || !plan.RequiresMigration) return;
        GenerationPath.RequirePlainDirectory(privateStaging);
        // The bytes are hashed again, so any change to the plan's array after inspection is caught
        // before anything is written.
        if (!string.Equals(GenerationHash.Bytes(plan.WantedBytes), plan.WantedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SIGNED_BOOTSTRAP_MIGRATION_RESOURCE_CHANGED");
        // The staged name gets a fresh GUID, so it does not collide with earlier attempts.
        string staged = Path.Combine(privateStaging, ".signed-migration-" + plan.LeafName + "-" + Guid.NewGuid().ToString("N"));
        // The backup name is fixed per leaf and must be absent before the replace.
        string preserved = Path.Combine(privateStaging, plan.LeafName + ".unsigned-protocol-v1.before");
        string stagedSeal = null;
        try
        {
            // The seal returned here is what the finally block uses to delete the staged file if
            // the swap never happens.
            GenerationDurableFile.CreateNewBytes(staged, plan.WantedBytes, out stagedSeal);
            Snapshot afterStage = Observe(staged);
            if (!string.Equals(afterStage.Sha256, plan.WantedSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("SIGNED_BOOTSTRAP_MIGRATION_STAGE_HASH_MISMATCH");
            GenerationPath.RequireAbsentPath(privateStaging, Path.GetFileName(preserved));
            // The target is checked again against the inspected digest and identity, so a file
            // that changed after InspectExisting is not overwritten.
            Snapshot current = Observe(plan.TargetPath);
            if (!string.Equals(current.Sha256, plan.ObservedSha256, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(current.Identity, plan.ObservedIdentity, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("SIGNED_BOOTSTRAP_MIGRATION_SOURCE_CHANGED");
            GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(staged));
            GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(plan.TargetPath));
            // The staged file takes the target's name and the old target moves to the backup path,
            // in one call. The true flag ignores metadata merge errors.
            File.Replace(staged, plan.TargetPath, preserved, true);
            // After the replace the staged file no longer sits at its staged path, so the cleanup
            // seal is dropped.
            stagedSeal = null;
            Snapshot displaced = Observe(preserved);
            Snapshot replaced = Observe(plan.TargetPath);
            // The backup must be the very file that was inspected, by both digest and identity.
            // Otherwise a different file was swapped out.
            if (!string.Equals(displaced.Sha256, plan.ObservedSha256, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(displaced.Identity, plan.ObservedIdentity, StringComparison.OrdinalIgnoreCase))
            {
                // Restore only an object proven to be the staged signature.
                if (string.Equals(replaced.Sha256, plan.WantedSha256, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(replaced.Identity, afterStage.Identity, StringComparison.OrdinalIgnoreCase))
                {
                    string rejected = preserved + ".rejected-" + Guid.NewGuid().ToString("N");
                    GenerationPath.RequireAbsentPath(privateStaging, Path.GetFileName(rejected));
                    File.Replace(preserved, plan.TargetPath, rejected, true);
                    // After the restore, the target must be the displaced object again.
                    if (!string.Equals(Observe(plan.TargetPath).Identity, displaced.Identity, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("SIGNED_BOOTSTRAP_MIGRATION_RESTORE_IDENTITY_MISMATCH");
                }
                // This branch throws even after a successful restore, so the caller never treats
                // the migration as done.
                throw new InvalidOperationException("SIGNED_BOOTSTRAP_MIGRATION_DISPLACED_OBJECT_MISMATCH");
            }
            // The published file must be the staged object itself, not merely equal content.
            if (!string.Equals(replaced.Sha256, plan.WantedSha256, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(replaced.Identity, afterStage.Identity, StringComparison.OrdinalIgnoreCase))
                throw new IOException("SIGNED_BOOTSTRAP_MIGRATION_PUBLISHED_OBJECT_MISMATCH");
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot hide the exception that caused them.
            try { GenerationFileIdentity.DeleteOwnedFile(staged, stagedSeal); }
            catch { }
        }
    }

    /// <summary>
    /// The file is hashed under a read lease, and the identity is then captured again. A path that
    /// pointed at a different file during hashing throws instead of returning a mixed snapshot.
    /// </summary>
    private static Snapshot Observe(string path)
    {
        string identity;
        string sha;
        using (FileStream stream = GenerationFileIdentity.OpenImmutableReadLease(path, out identity))
        {
            sha = GenerationHash.Stream(stream);
            string stableIdentity = GenerationFileIdentity.CaptureImmutableFile(path);
            if (!string.Equals(identity, stableIdentity, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SIGNED_BOOTSTRAP_MIGRATION_PATH_IDENTITY_CHANGED");
        }
        return new Snapshot { Identity = identity, Sha256 = sha };
    }

    /// <summary>
    /// Each leaf has exactly one admitted successor. If there is no match, the output is "" and the
    /// result is false.
    /// </summary>
    private static bool TryGetAdmittedPair(string leafName, string wantedSha, out string admittedOldSha)
    {
        if (string.Equals(leafName, ShellLeaf, StringComparison.Ordinal) &&
            string.Equals(wantedSha, SignedShellProtocolV1Sha256, StringComparison.OrdinalIgnoreCase))
        { admittedOldSha = UnsignedShellProtocolV1Sha256; return true; }
        if (string.Equals(leafName, LegacyLeaf, StringComparison.Ordinal) &&
            string.Equals(wantedSha, SignedLegacyProtocolV1Sha256, StringComparison.OrdinalIgnoreCase))
        { admittedOldSha = UnsignedLegacyProtocolV1Sha256; return true; }
        admittedOldSha = ""; return false;
    }

    private sealed class Snapshot { public string Identity; public string Sha256; }
}
