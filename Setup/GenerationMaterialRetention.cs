/*
 * Retains and then releases the private material that an install transaction attempt owned:
 * downloaded archives, extracted package trees and partially extracted files. It works only once
 * the attempt's journal is terminal. Every ownership or deletion fact is a canonical JSON record
 * in a per-attempt store, named by a hashed key, and is written only if absent or proven equal.
 * Evaluate is the central path: it pins directories, checks journal and authority, validates
 * partial records, walks receipts to delete owned files, then reports leftovers and writes a run
 * summary. Preview runs only count eligible files; recovery previews every attempt to build
 * admissions and replays them under one root lease.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class GenerationMaterialRetention {
    /// <summary>
    /// Path of the record store relative to an attempt directory; recovery discovery also probes
    /// this path to decide whether an attempt has ever kept retention records.
    /// </summary>
    private const string DirectoryName = "private-staging/terminal-material-retention-v1";
    /// <summary>
    /// Record file names embed the first 32 characters of the hash text of a path or id, so one
    /// logical object always maps to one record file and a second writer lands in CreateOrRequire's
    /// equality check.
    /// </summary>
    private static string Key(string relative) { return GenerationHash.Text(relative).Substring(0, 32); }
    /// <summary>
    /// Builds a row from alternating key and value arguments, e.g. Map("a", 1, "b", 2) gives {a:1,
    /// b:2}; a repeated key throws from Add, and an odd count runs past the end of the array.
    /// </summary>
    private static Dictionary<string, object> Map(params object[] pairs) {
        Dictionary<string, object> row = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) row.Add((string)pairs[i], pairs[i + 1]);
        return row;
    }
    /// <summary>
    /// Only exactly 32 lowercase hex characters are accepted, so the id can carry no separator or
    /// dot segment into the transaction path; null and every other shape throw before any path is
    /// built.
    /// </summary>
    private static string Attempt(string root, string id) {
        if (id == null || !System.Text.RegularExpressions.Regex.IsMatch(id, "^[0-9a-f]{32}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new InvalidDataException("RETENTION_ATTEMPT_INVALID");
        return GenerationPath.UnderRoot(root, "install/transactions/" + id);
    }
    /// <summary>
    /// Opens a pinned handle on the drive root and then on each component down to the target, in
    /// that order; e.g. C:\a\b pins C:\, C:\a and C:\a\b. Every handle goes into held, and the
    /// caller must pass held to Close. Components are split on backslash only.
    /// </summary>
    private static void PinDirectory(string path, List<IDisposable> held) {
        string full = Path.GetFullPath(path), current = Path.GetPathRoot(full);
        held.Add(GenerationFileIdentity.OpenPinnedDirectory(current));
        foreach (string part in full.Substring(current.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)) {
            current = Path.Combine(current, part);
            held.Add(GenerationFileIdentity.OpenPinnedDirectory(current));
        }
    }
    /// <summary>
    /// Disposes pins in reverse order of opening, so the deepest directory is released before its
    /// parents.
    /// </summary>
    private static void Close(List<IDisposable> held) { for (int i = held.Count - 1; i >= 0; --i) held[i].Dispose(); }
    /// <summary>
    /// Identity header shared by every record. Because it carries captured identities of the root
    /// and the attempt directory, a record written for a directory that was later replaced no
    /// longer matches a freshly built row.
    /// </summary>
    private static Dictionary<string, object> Binding(string root, string id) {
        return Map(
            "schemaVersion", 1,
            "rootIdentity", GenerationFileIdentity.Capture(root),
            "attemptId", id,
            "attemptIdentity", GenerationFileIdentity.Capture(Attempt(root, id)));
    }
    /// <summary>
    /// Pins the attempt chain, then requires private-staging and the nested store to be owned plain
    /// directories, creating them only when create is true, and pins each one. Parent before child
    /// is needed because the store lives inside private-staging.
    /// </summary>
    private static string Store(string root, string id, List<IDisposable> held, bool create = true) {
        string attempt = Attempt(root, id);
        PinDirectory(attempt, held);
        GenerationPath.RequireOwnedPlainDirectory(attempt, "private-staging", create);
        held.Add(GenerationFileIdentity.OpenPinnedDirectory(Path.Combine(attempt, "private-staging")));
        string store = GenerationPath.RequireOwnedPlainDirectory(attempt, DirectoryName, create);
        held.Add(GenerationFileIdentity.OpenPinnedDirectory(store));
        return store;
    }
    /// <summary>
    /// Reads a record under an immutable read lease, refuses anything over 64 KiB before reading,
    /// and decodes strict UTF-8 (invalid bytes throw) into a single JSON object.
    /// </summary>
    private static Dictionary<string, object> Read(string path) {
        string identity; using (FileStream stream = GenerationFileIdentity.OpenImmutableReadLease(path, out identity)) {
            if (stream.Length > 64 * 1024) throw new InvalidDataException("RETENTION_RECORD_OVERSIZE");
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true))) return GenerationJson.ParseObject(reader.ReadToEnd());
        }
    }
    /// <summary>
    /// Two rows match only when their canonical JSON texts are ordinally equal; any differing or
    /// extra field fails with RETENTION_RECORD_MISMATCH.
    /// </summary>
    private static void RequireRowMatch(Dictionary<string, object> actual, Dictionary<string, object> wanted) {
        if (!string.Equals(GenerationJson.Canonical(actual), GenerationJson.Canonical(wanted), StringComparison.Ordinal)) throw new InvalidDataException("RETENTION_RECORD_MISMATCH");
    }
    private static void RequireRecord(string path, Dictionary<string, object> wanted) { RequireRowMatch(Read(path), wanted); }
    /// <summary>
    /// Idempotent record writer: an existing plain file must already hold exactly this row,
    /// otherwise the file is created new. The 64 KiB bound matches Read, so every record written
    /// here can be read back.
    /// </summary>
    private static void CreateOrRequire(string store, string path, Dictionary<string, object> wanted) {
        string canonical = GenerationJson.Canonical(wanted);
        if (Encoding.UTF8.GetByteCount(canonical) > 64 * 1024) throw new InvalidDataException("RETENTION_RECORD_OVERSIZE");
        if (GenerationPath.RequirePlainFileOrAbsent(path)) { RequireRecord(path, wanted); return; }
        GenerationDurableFile.CreateNewText(path, canonical);
    }
    /// <summary>
    /// Called while the root lease is held, to write archive-&lt;key&gt;.json binding an archive
    /// path to its file identity, size and hashes. Evaluate later requires this record before
    /// deleting the archive; without it the archive is reported as NO_ARCHIVE_OWNERSHIP and kept.
    /// </summary>
    internal static void RecordArchive(string root, string id, GenerationRootLease lease, string relative, string identity, long bytes, string sha, string receiptSha) {
        lease.RequireHeld(root);
        List<IDisposable> held = new List<IDisposable>();
        try {
            string store = Store(root, id, held);
            Dictionary<string, object> row = Binding(root, id);
            row["recordKind"] = "transaction_archive_ownership";
            row["relativePath"] = relative;
            row["fileIdentity"] = identity;
            row["bytes"] = bytes;
            row["sha256"] = sha;
            row["receiptSha256"] = receiptSha;
            CreateOrRequire(store, Path.Combine(store, "archive-" + Key(relative) + ".json"), row);
        } finally { Close(held); }
    }
    /// <summary>
    /// Returns the hash of the canonical form of the single PACKAGE_ARCHIVE_READY receipt for the
    /// package. No such receipt throws RECEIPT_REQUIRED, and two or more throw AMBIGUOUS, so a
    /// stage record is always tied to exactly one archive receipt.
    /// </summary>
    private static string ArchiveReceipt(GenerationAttemptInspection journal, string package) {
        string selected = null;
        foreach (Dictionary<string, object> receipt in journal.Receipts) {
            if (GenerationJson.String(receipt, "state", true) != "PACKAGE_ARCHIVE_READY") continue;
            if (GenerationJson.String(GenerationJson.Object(receipt, "objects"), "packageId", true) != package) continue;
            if (selected != null) throw new InvalidDataException("PARTIAL_ARCHIVE_AMBIGUOUS");
            selected = GenerationHash.Text(GenerationJson.Canonical(receipt));
        }
        if (selected == null) throw new InvalidDataException("PARTIAL_ARCHIVE_RECEIPT_REQUIRED");
        return selected;
    }
    /// <summary>
    /// createdEmpty is fixed to true because FileCreated refuses a stream that already has bytes;
    /// declaredBytes is the length the file is meant to reach.
    /// </summary>
    private static Dictionary<string, object> PartialFileWithSha(string stageSha, string package, string relative, string identity, long bytes) {
        return Map(
            "recordKind", "partial_extract_file_v1",
            "stageRecordSha256", stageSha,
            "packageId", package,
            "relativePath", relative,
            "fileIdentity", identity,
            "declaredBytes", bytes,
            "createdEmpty", true);
    }
    /// <summary>
    /// Chains the file record to its stage by hashing the canonical stage row; any change to the
    /// stage row changes stageRecordSha256 and breaks every file record derived from it.
    /// </summary>
    private static Dictionary<string, object> PartialFile(Dictionary<string, object> stage, string relative, string identity, long bytes) {
        return PartialFileWithSha(GenerationHash.Text(GenerationJson.Canonical(stage)), (string)stage["packageId"], relative, identity, bytes);
    }
    /// <summary>
    /// Chains the flush record to the exact file record by hash and repeats its declared length.
    /// </summary>
    private static Dictionary<string, object> PartialFlush(Dictionary<string, object> file) {
        return Map("recordKind", "partial_extract_flush_v1", "fileRecordSha256", GenerationHash.Text(GenerationJson.Canonical(file)), "flushed", true, "bytes", file["declaredBytes"]);
    }
    /// <summary>
    /// Move intent names the stage hash, the stage directory identity and the candidate path the
    /// stage directory is about to be moved to.
    /// </summary>
    private static Dictionary<string, object> PartialMove(Dictionary<string, object> stage) {
        return Map(
            "recordKind", "partial_extract_move_intent_v1",
            "stageRecordSha256", GenerationHash.Text(GenerationJson.Canonical(stage)),
            "stageIdentity", stage["stageIdentity"], "candidateRelativePath", stage["candidateRelativePath"]);
    }
    /// <summary>
    /// Accepts only a boxed int or long that is zero or more; a missing key, a string, a double or
    /// a negative number throws with the key name appended.
    /// </summary>
    private static long PartialNumber(Dictionary<string, object> row, string key) {
        object raw;
        if (!row.TryGetValue(key, out raw) || (!(raw is int) && !(raw is long)) || Convert.ToInt64(raw, CultureInfo.InvariantCulture) < 0) throw new InvalidDataException("PARTIAL_NUMBER_INVALID:" + key);
        return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// File identities must end in the literal suffix 1, while directory identities may end in any
    /// positive integer without a leading zero; the two leading groups must be 8 and 16 lowercase
    /// hex digits.
    /// </summary>
    private static string PartialIdentity(Dictionary<string, object> row, string key, bool file) {
        string value = GenerationJson.String(row, key, true);
        if (!System.Text.RegularExpressions.Regex.IsMatch(value, file ? "^[0-9a-f]{8}:[0-9a-f]{16}:1$" : "^[0-9a-f]{8}:[0-9a-f]{16}:[1-9][0-9]*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new InvalidDataException("PARTIAL_IDENTITY_INVALID");
        return value;
    }
    /// <summary>
    /// One validated file record of a package whose tree has not reached PACKAGE_TREE_READY, with
    /// its stage row, expected file row and flush and move state.
    /// </summary>
    private sealed class PartialRow { internal Dictionary<string, object> Stage, File; internal string Path, Key; internal bool Flushed, Moved; }
    /// <summary>
    /// Proves every part-*.json in the store against the journal and the attempt binding, throwing
    /// on the first inconsistency. Only rows for unfinished packages are returned; records of
    /// finished packages are proven and owned but not returned.
    /// </summary>
    private static PartialValidation ReadPartials(string root, string id, string store, GenerationAttemptInspection journal) {
        List<PartialRow> rows = new List<PartialRow>();
        Dictionary<string, Dictionary<string, object>> stages = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        Dictionary<string, string> stageShas = new Dictionary<string, string>(StringComparer.Ordinal);
        Dictionary<string, long> expectedEntries = new Dictionary<string, long>(StringComparer.Ordinal);
        Dictionary<string, bool> movedByPkg = new Dictionary<string, bool>(StringComparer.Ordinal);
        HashSet<string> ownedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> completedPackages = new HashSet<string>(StringComparer.Ordinal);
        // Packages with a PACKAGE_TREE_READY receipt have their files removed through the tree
        // receipt in Evaluate, so their partial rows are validated here but left out of the
        // result.
        foreach (Dictionary<string, object> receipt in journal.Receipts) {
            if (GenerationJson.String(receipt, "state", true) != "PACKAGE_TREE_READY") continue;
            completedPackages.Add(GenerationJson.String(GenerationJson.Object(receipt, "objects"), "packageId", true));
        }
        var paths = Directory.GetFiles(store, "part-*.json");
        // Upper bound on part files: up to 3 packages, each with one stage and one move record
        // plus a file and a flush record per entry, i.e. 3 * (2 + 2 * 16384) = 98310 files.
        if (paths.Length > 3 * (2 + 2 * PartialExtraction.MaximumEntries)) throw new InvalidDataException("PARTIAL_RECORD_COUNT_BOUND");
        List<string> partFilePaths = new List<string>();
        Dictionary<string, object> binding = null;
        foreach (string path in paths) {
            string name = Path.GetFileName(path);
            if (name.StartsWith("part-stage-", StringComparison.Ordinal)) {
                Dictionary<string, object> row = Read(path);
                string package = GenerationPackageSet.RequireCanonicalId(GenerationJson.String(row, "packageId", true));
                // At most three stage records, and no package may appear twice.
                if (stages.Count >= 3 || stages.ContainsKey(package)) throw new InvalidDataException("PARTIAL_PACKAGE_BOUND");
                // The candidate must lie under this attempt's candidate.tmp/b/, and the remainder
                // must equal its own GenerationPath.Relative form with forward slashes, so any
                // path that Relative would rewrite is refused.
                string candidatePrefix = "install/transactions/" + id + "/candidate.tmp/b/", candidate = GenerationJson.String(row, "candidateRelativePath", true);
                if (!candidate.StartsWith(candidatePrefix, StringComparison.Ordinal) || GenerationPath.Relative(candidate.Substring(candidatePrefix.Length)).Replace('\\', '/') != candidate.Substring(candidatePrefix.Length)) throw new InvalidDataException("PARTIAL_CANDIDATE_SCOPE");
                long entryCount = PartialNumber(row, "entryCount");
                if (entryCount > PartialExtraction.MaximumEntries) throw new InvalidDataException("PARTIAL_ENTRY_BOUND");
                // The binding is captured once and copied for each stage record.
                if (binding == null) binding = Binding(root, id);
                // The expected row is rebuilt from the journal, the binding and individually
                // validated fields, then compared whole, so every field of the stored record is
                // proven rather than trusted.
                Dictionary<string, object> wanted = new Dictionary<string, object>(binding, StringComparer.Ordinal);
                wanted["recordKind"] = "partial_extract_stage_v1";
                wanted["packageId"] = package;
                wanted["archiveReceiptSha256"] = ArchiveReceipt(journal, package);
                wanted["stageRelativePath"] = "install/transactions/" + id + "/extract/" + package;
                wanted["stageIdentity"] = PartialIdentity(row, "stageIdentity", false);
                wanted["candidateRelativePath"] = candidate;
                wanted["entryCount"] = entryCount;
                // The file name must be the key of the package id, so a valid row stored under
                // another name is still refused.
                if (name != "part-stage-" + Key(package) + ".json") throw new InvalidDataException("PARTIAL_RECORD_NAME");
                RequireRowMatch(row, wanted);
                stages.Add(package, wanted);
                stageShas.Add(package, GenerationHash.Text(GenerationJson.Canonical(wanted)));
                expectedEntries.Add(package, entryCount);
                ownedPaths.Add(path);
            } else if (name.StartsWith("part-file-", StringComparison.Ordinal)) {
                partFilePaths.Add(path);
            }
        }
        // A move record exists only if BeforeMove ran; when present it must match the validated
        // stage exactly, and the per-package moved flag decides where the stage directory may now
        // be.
        foreach (KeyValuePair<string, Dictionary<string, object>> entry in stages) {
            string package = entry.Key;
            Dictionary<string, object> stage = entry.Value;
            string movePath = Path.Combine(store, "part-move-" + Key(package) + ".json");
            bool moved = GenerationPath.RequirePlainFileOrAbsent(movePath);
            if (moved) {
                RequireRecord(movePath, PartialMove(stage));
                ownedPaths.Add(movePath);
            }
            movedByPkg[package] = moved;
        }
        // File records are checked after all stages because each needs its stage hash and moved
        // flag.
        if (partFilePaths.Count > 0) {
            int partFilePathCount = partFilePaths.Count;
            PartialFileCheck[] fileChecks = new PartialFileCheck[partFilePathCount];
            Exception fileScanError = null;
            // Each check writes only its own array slot, so parallel checks do not share state. A
            // record whose package has no stage is flagged OrphanPackage and is never added to
            // ownedPaths, which makes the final ownership pass throw.
            Action<int> checkPartialFile = delegate(int fileIndex) {
                string path = partFilePaths[fileIndex];
                Dictionary<string, object> row = Read(path);
                string package = GenerationJson.String(row, "packageId", true);
                Dictionary<string, object> stage;
        if (!stages.TryGetValue(package, out stage)) {
                    fileChecks[fileIndex] = new PartialFileCheck { OrphanPackage = true, Path = path };
                    return;
                }
                string relative = GenerationJson.String(row, "relativePath", true);
                if (GenerationPath.Relative(relative).Replace('\\', '/') != relative) throw new InvalidDataException("PARTIAL_RELATIVE_INVALID");
                string identity = PartialIdentity(row, "fileIdentity", true);
                Dictionary<string, object> wanted = PartialFileWithSha(
                    stageShas[package], package, relative, identity,
                    PartialNumber(row, "declaredBytes"));
                string key = Key(package + "/" + relative);
                if (Path.GetFileName(path) != "part-file-" + key + ".json") throw new InvalidDataException("PARTIAL_RECORD_NAME");
                RequireRowMatch(row, wanted);
                bool moved = movedByPkg[package];
                string flushPath = Path.Combine(store, "part-flush-" + key + ".json");
                bool flushed = GenerationPath.RequirePlainFileOrAbsent(flushPath);
                if (flushed) RequireRecord(flushPath, PartialFlush(wanted));
                // A package cannot have been moved while one of its files lacks a flush record.
                if (moved && !flushed) throw new InvalidDataException("PARTIAL_MOVE_WITHOUT_FLUSH");
                fileChecks[fileIndex] = new PartialFileCheck { Package = package, Identity = identity, Path = path,
                    FlushPath = flushed ? flushPath : null, Key = key, Stage = stage, Wanted = wanted, Flushed = flushed, Moved = moved };
            };
            // With 16 or more records, checks run in parallel with between 2 and 8 workers, capped
            // by the count; e.g. 20 records on 4 processors gives 4 workers. The first exception
            // is kept, the loop is stopped and that exception is rethrown with its original stack.
            if (partFilePathCount >= 16) {
                ParallelOptions parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Math.Min(partFilePathCount, Math.Max(2, Math.Min(8, Environment.ProcessorCount))) };
                System.Threading.Tasks.Parallel.For(0, partFilePathCount, parallelOptions, delegate(int fileIndex, System.Threading.Tasks.ParallelLoopState loopState) {
                    if (System.Threading.Volatile.Read(ref fileScanError) != null) { loopState.Stop(); return; }
                    try { checkPartialFile(fileIndex); }
                    catch (Exception error) { System.Threading.Interlocked.CompareExchange(ref fileScanError, error, null); loopState.Stop(); }
                });
                if (fileScanError != null) ExceptionDispatchInfo.Capture(fileScanError).Throw();
            } else {
                // Below 16 records the checks run in order and the first exception propagates
                // directly.
                for (int fileIndex = 0; fileIndex < partFilePathCount; ++fileIndex) checkPartialFile(fileIndex);
            }
            // Counting runs sequentially in index order after the scan because HashSet and
            // Dictionary are not thread-safe; each package's counter and identity set start empty.
            Dictionary<string, HashSet<string>> seenIdentities = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            Dictionary<string, int> seenCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string package in stages.Keys) { seenIdentities[package] = new HashSet<string>(StringComparer.Ordinal); seenCounts[package] = 0; }
            for (int fileIndex = 0; fileIndex < partFilePathCount; ++fileIndex) {
                PartialFileCheck check = fileChecks[fileIndex];
                if (check == null || check.OrphanPackage) continue;
                int count = seenCounts[check.Package] + 1; seenCounts[check.Package] = count;
                // A repeated file identity within a package, or more files than the stage's
                // entryCount, rejects the whole store.
                if (!seenIdentities[check.Package].Add(check.Identity) || count > expectedEntries[check.Package]) throw new InvalidDataException("PARTIAL_FILE_COUNT_OR_IDENTITY");
                ownedPaths.Add(check.Path);
                if (check.FlushPath != null) ownedPaths.Add(check.FlushPath);
                if (!completedPackages.Contains(check.Package)) rows.Add(new PartialRow { Stage = check.Stage, File = check.Wanted, Path = check.Path, Key = check.Key, Flushed = check.Flushed, Moved = check.Moved });
            }
        }
        // Every part-* file must have been proven: orphan file records, flush or move files
        // without a valid parent, and unknown part kinds all throw here.
        foreach (string path in paths) if (!ownedPaths.Contains(path)) throw new InvalidDataException("PARTIAL_ORPHAN_OR_UNKNOWN_RECORD");
        return new PartialValidation { Rows = rows, Stages = stages, MovedByPkg = movedByPkg, Completed = completedPackages };
    }
    private sealed class PartialValidation { internal List<PartialRow> Rows; internal Dictionary<string, Dictionary<string, object>> Stages; internal Dictionary<string, bool> MovedByPkg; internal HashSet<string> Completed; }
    private sealed class PartialFileCheck { internal string Package, Identity, Path, FlushPath, Key; internal Dictionary<string, object> Stage, Wanted; internal bool Flushed, Moved, OrphanPackage; }
    /// <summary>
    /// Deletes each unfinished partial file through DeleteRow, then inventories the stage
    /// directories of unfinished packages. Failures on one row or location are recorded as failed
    /// dispositions and do not stop the others; only cancellation from the row loop propagates.
    /// </summary>
    private static void CleanPartials(string root, string id, string store, GenerationAttemptInspection journal, Dictionary<string, object> result, Action<string> observer, bool preview, PartialValidation validatedPartials = null) {
        PartialValidation validated = validatedPartials ?? ReadPartials(root, id, store, journal);
        List<PartialRow> rows = validated.Rows;
        foreach (PartialRow row in rows) {
            string stagePath = GenerationPath.UnderRoot(root, (string)row.Stage["stageRelativePath"]);
            string candidatePath = GenerationPath.UnderRoot(root, (string)row.Stage["candidateRelativePath"]);
            string scope = null; List<IDisposable> held = new List<IDisposable>();
            try {
                // A moved package may be at the stage path or the candidate path; exactly one
                // existing location with the recorded stage identity is accepted as the container.
                foreach (string location in row.Moved ? new[] { stagePath, candidatePath } : new[] { stagePath }) {
                    if (!Directory.Exists(location)) continue;
                    PinDirectory(location, held);
                    if (GenerationFileIdentity.Capture(location) != (string)row.Stage["stageIdentity"]) throw new InvalidDataException("PARTIAL_STAGE_REPLACED");
                    if (scope != null) throw new InvalidDataException("PARTIAL_LOCATION_AMBIGUOUS");
                    scope = location;
                }
                // No proven location means the file cannot be tied to its container, so it is
                // skipped rather than deleted.
                if (scope == null) { Note(result, "skipped", "PARTIAL_MOVED_OR_UNPROVEN_LOCATION", (string)row.File["relativePath"], 0); continue; }
                string filePath = GenerationPath.UnderRoot(scope, (string)row.File["relativePath"]);
                // The root-relative path is obtained by dropping the root and one separator; e.g.
                // root C:\R\ trims to C:\R (4 characters), so C:\R\x\f gives x/f.
                string relative = filePath.Substring(root.TrimEnd('\\').Length + 1).Replace('\\', '/');
                long length = (long)row.File["declaredBytes"], observed = 0;
                string intentPath = Path.Combine(store, "intent-" + Key(relative) + ".json");
                // An intent record means an earlier pass already committed to deleting this file
                // at that size, so its bytes are used even if the file is now gone.
                if (GenerationPath.RequirePlainFileOrAbsent(intentPath)) observed = PartialNumber(Read(intentPath), "bytes");
                else if (GenerationPath.RequirePlainFileOrAbsent(filePath)) {
                    string fileIdentity;
                    using (FileStream lease = GenerationFileIdentity.OpenImmutableReadLease(filePath, out fileIdentity)) {
                        if (fileIdentity != (string)row.File["fileIdentity"]) throw new InvalidDataException("PARTIAL_FILE_REPLACED");
                        observed = lease.Length;
                    }
                }
                // A file longer than declared, or a flushed file still present at any other
                // length, is refused as changed progress.
                if (observed > length || (row.Flushed && File.Exists(filePath) && observed != length)) throw new InvalidDataException("PARTIAL_PROGRESS_LENGTH_CHANGED");
                // The observed length, not the declared one, is passed on, so an unflushed partial
                // file is matched and deleted at its current size.
                DeleteRow(root, id, store, journal.LastReceiptSha256, GenerationHash.Text(GenerationJson.Canonical(row.File)),
                    relative, (string)row.File["fileIdentity"], observed, scope, (string)row.Stage["stageIdentity"],
                    result, observer, preview);
            } catch (OperationCanceledException) { throw; } catch (Exception error) {
                Note(result, "failed", error.GetType().Name + ":" + error.Message, (string)row.File["relativePath"], 0);
            } finally { Close(held); }
        }
        // Inventory pass: files inside an unfinished package's directories that have no file
        // record, and any reparse point, are reported as unknown and left in place.
        foreach (KeyValuePair<string, Dictionary<string, object>> ownedStage in validated.Stages) {
            string package = ownedStage.Key; Dictionary<string, object> stage = ownedStage.Value;
            if (validated.Completed.Contains(package)) continue;
            HashSet<string> recordedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Recorded paths are relative to the package directory, the same base as rel below,
            // and compared case-insensitively.
            foreach (PartialRow row in rows) if ((string)row.Stage["packageId"] == package) recordedPaths.Add((string)row.File["relativePath"]);
            foreach (string location in validated.MovedByPkg.ContainsKey(package) && validated.MovedByPkg[package]
                ? new[] { (string)stage["stageRelativePath"], (string)stage["candidateRelativePath"] }
                : new[] { (string)stage["stageRelativePath"] }) {
                string current = GenerationPath.UnderRoot(root, location);
                if (!Directory.Exists(current)) continue;
                List<IDisposable> held = new List<IDisposable>();
                try {
                    PinDirectory(current, held);
                    if (GenerationFileIdentity.Capture(current) != (string)stage["stageIdentity"]) throw new InvalidDataException("PARTIAL_STAGE_REPLACED");
                    Queue<string> pending = new Queue<string>(); pending.Enqueue(current);
                    int entries = 0;
                    while (pending.Count > 0) {
                        string directory = pending.Dequeue();
                        using (GenerationFileIdentity.OpenPinnedDirectory(directory)) {
                            foreach (string entry in Directory.EnumerateFileSystemEntries(directory)) {
                                // The inventory stops with an error after 65536 entries per
                                // location.
                                if (++entries > 65536) throw new InvalidDataException("PARTIAL_INVENTORY_BOUND");
                                string rel = entry.Substring(current.Length + 1).Replace('\\', '/');
                                FileAttributes attributes = File.GetAttributes(entry);
                                // Reparse points are reported and never followed, so the walk
                                // stays inside the pinned directory tree.
                                if ((attributes & FileAttributes.ReparsePoint) != 0) { Note(result, "unknown", "PARTIAL_LINK_RETAINED", rel, 0); continue; }
                                if ((attributes & FileAttributes.Directory) != 0) pending.Enqueue(entry);
                                else if (!recordedPaths.Contains(rel)) Note(result, "unknown", "PARTIAL_UNOWNED_CREATION_OR_INSERTION", rel, 0);
                            }
                        }
                    }
                } catch (Exception error) { Note(result, "failed", error.GetType().Name + ":" + error.Message, location, 0); } finally { Close(held); }
            }
        }
    }
    /// <summary>
    /// Counter keys must already exist in the result as boxed long values; every Note increments
    /// its status key through this.
    /// </summary>
    private static void Count(Dictionary<string, object> result, string key) { result[key] = (long)result[key] + 1L; }
    /// <summary>
    /// Records one disposition and bumps its status counter; physicalReleasedBytes is attached only
    /// to released rows.
    /// </summary>
    private static void Note(Dictionary<string, object> result, string status, string code, string relative, long bytes, long? physicalBytes = null) {
        Count(result, status);
        Dictionary<string, object> disposition = Map("status", status, "code", code, "relativePath", relative, "logicalBytes", bytes);
        if (status == "released") disposition["physicalReleasedBytes"] = physicalBytes;
        ((List<object>)result["files"]).Add(disposition);
    }
    /// <summary>
    /// Builds the compact run row: the file list is replaced by its count and a hash of all
    /// dispositions, plus at most 16 failed or unknown examples; e.g. 20 such rows give 16 examples
    /// and failureExamplesOmitted 4.
    /// </summary>
    private static Dictionary<string, object> Summary(Dictionary<string, object> result) {
        Dictionary<string, object> summary = new Dictionary<string, object>(result);
        List<object> dispositions = (List<object>)result["files"]; summary.Remove("files");
        summary["fileDispositionCount"] = dispositions.Count;
        summary["fileDispositionsSha256"] = GenerationHash.Text(GenerationJson.Canonical(dispositions));
        // Bound only the cached row: complete disposition identity remains in the hash.
        List<object> examples = new List<object>(); long omitted = 0;
        foreach (object item in dispositions) {
            Dictionary<string, object> row = (Dictionary<string, object>)item;
            if ((string)row["status"] != "failed" && (string)row["status"] != "unknown") continue;
            if (examples.Count < 16) examples.Add(row); else ++omitted;
        }
        summary["failureExamples"] = examples; summary["failureExamplesOmitted"] = omitted;
        return summary;
    }
    /// <summary>
    /// Runs queued archive deletions. A single item is deleted inline; otherwise worker threads
    /// each take the next index and fill a private result map, which are merged after all joins in
    /// the original queue order, so dispositions keep receipt order.
    /// </summary>
    private static void FlushPendingArchiveDeletes(string root, string attemptId, string store, string terminalSha, List<Tuple<string, string, string, long, string, string, string>> items, Dictionary<string, object> result) {
        int count = items.Count;
        if (count == 0) return;
        if (count == 1) { var only = items[0]; DeleteRow(root, attemptId, store, terminalSha, only.Item1, only.Item2, only.Item3, only.Item4, only.Item5, only.Item6, result, null, false, only.Item7); return; }
        var itemResults = new Dictionary<string, object>[count];
        Exception workerCancel = null;
        // Worker count is between 2 and 4, capped by the item count; e.g. 3 items on 8 processors
        // gives 3, and 10 items on 1 processor gives 2.
        int workerCount = Math.Min(count, Math.Max(2, Math.Min(4, Environment.ProcessorCount)));
        // The shared cursor starts at -1 so the first Interlocked.Increment hands out index 0 and
        // every index goes to exactly one worker.
        int nextCursor = -1;
        Thread[] threads = new Thread[workerCount];
        for (int tIdx = 0; tIdx < workerCount; tIdx++) {
            threads[tIdx] = new Thread(() => {
                while (true) {
                    if (Volatile.Read(ref workerCancel) != null) return;
                    int idx = Interlocked.Increment(ref nextCursor);
                    if (idx >= count) return;
                    var it = items[idx];
                    Dictionary<string, object> itemResult = Map("schemaVersion", 1, "attemptId", attemptId, "status", "DEFERRED",
                        "releasedBytes", 0L, "released", 0L, "skipped", 0L, "failed", 0L, "unknown", 0L, "eligible", 0L,
                        "physicalReleasedBytes", null, "confirmedPhysicalBytes", 0L, "physicalUnknownFiles", 0L, "files", new List<object>());
                    try {
                        DeleteRow(root, attemptId, store, terminalSha, it.Item1, it.Item2, it.Item3, it.Item4, it.Item5, it.Item6,
                            itemResult, null, false, it.Item7);
                        itemResults[idx] = itemResult;
                    } catch (OperationCanceledException oce) {
                        Interlocked.CompareExchange(ref workerCancel, oce, null);
                        break;
                    }
                }
            }) { IsBackground = true };
            threads[tIdx].Start();
        }
        for (int tIdx = 0; tIdx < workerCount; tIdx++) threads[tIdx].Join();
        if (workerCancel != null) throw workerCancel;
        var fileList = (List<object>)result["files"];
        for (int i = 0; i < count; i++) {
            Dictionary<string, object> itemResult = itemResults[i];
            // Slots left empty by a stopped worker are skipped during the merge.
            if (itemResult == null) continue;
            // Byte totals use checked addition, so an overflowing sum throws instead of wrapping.
            result["releasedBytes"] = checked((long)result["releasedBytes"] + (long)itemResult["releasedBytes"]);
            result["released"] = (long)result["released"] + (long)itemResult["released"];
            result["skipped"] = (long)result["skipped"] + (long)itemResult["skipped"];
            result["failed"] = (long)result["failed"] + (long)itemResult["failed"];
            result["unknown"] = (long)result["unknown"] + (long)itemResult["unknown"];
            result["eligible"] = (long)result["eligible"] + (long)itemResult["eligible"];
            result["confirmedPhysicalBytes"] = checked((long)result["confirmedPhysicalBytes"] + (long)itemResult["confirmedPhysicalBytes"]);
            result["physicalUnknownFiles"] = (long)result["physicalUnknownFiles"] + (long)itemResult["physicalUnknownFiles"];
            fileList.AddRange((List<object>)itemResult["files"]);
        }
    }
    /// <summary>
    /// Two-phase delete of one owned file. It proves the container and the file identity, writes an
    /// intent record, deletes only through DeleteExistingOwnedFile, then writes a deleted record.
    /// Reruns read these records to tell already-released, reappeared and unproven files apart.
    /// </summary>
    private static void DeleteRow(string root, string id, string store, string terminalSha, string receiptSha,
        string relative, string identity, long bytes, string containerPath, string containerIdentity,
        Dictionary<string, object> result, Action<string> observer, bool preview, string expectedSha256 = null) {
        List<IDisposable> held = new List<IDisposable>();
        RetirementDiskUsage physical = new RetirementDiskUsage();
        // True only between a proven delete and the durable deleted record; a failure in that
        // window counts the file as physically unknown because its bytes are gone without a
        // completion record.
        bool mayHaveObservedAbsentBytes = false;
        try {
            string path = GenerationPath.UnderRoot(root, relative);
            PinDirectory(Path.GetDirectoryName(path), held);
            // Negative sizes and a container whose identity differs from the recorded one stop the
            // row before any record is read or written.
            if (bytes < 0 || !string.Equals(GenerationFileIdentity.Capture(containerPath), containerIdentity, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("RETENTION_CONTAINER_CHANGED");
            Dictionary<string, object> wanted = Binding(root, id);
            wanted["recordKind"] = "terminal_material_delete";
            wanted["terminalReceiptSha256"] = terminalSha;
            wanted["sourceReceiptSha256"] = receiptSha;
            wanted["relativePath"] = relative;
            wanted["fileIdentity"] = identity;
            wanted["bytes"] = bytes;
            string deleteKey = Key(relative);
            string intent = Path.Combine(store, "intent-" + deleteKey + ".json");
            string deleted = Path.Combine(store, "deleted-" + deleteKey + ".json");
            bool exists = GenerationPath.RequirePlainFileOrAbsent(path);
            // With a deleted record present, both intent and deleted records must match; a file
            // found again at the path is reported as reappeared and is never deleted a second
            // time.
            if (GenerationPath.RequirePlainFileOrAbsent(deleted)) { RequireRecord(intent, wanted); RequireRecord(deleted, wanted); Note(result, "skipped", exists ? "PATH_REAPPEARED_AFTER_RELEASE" : "ALREADY_RELEASED", relative, bytes); return; }
            // Absent with no deleted record cannot be proven released by this code, so it counts
            // as unknown and physically unknown.
            if (!exists) { Count(result, "physicalUnknownFiles"); Note(result, "unknown", "ABSENT_WITHOUT_COMPLETION", relative, bytes); return; }
            // Identity and exact length must both match, otherwise the file is kept and reported
            // as skipped.
            if (!string.Equals(GenerationFileIdentity.CaptureImmutableFile(path), identity, StringComparison.OrdinalIgnoreCase) || new FileInfo(path).Length != bytes) {
                Note(result, "skipped", "FILE_IDENTITY_CHANGED", relative, bytes); return;
            }
            // An existing intent is checked before the preview exit, so a conflicting intent is
            // reported even in preview.
            if (GenerationPath.RequirePlainFileOrAbsent(intent)) RequireRecord(intent, wanted);
            if (preview) { Note(result, "eligible", "EXACT_OWNED_MATERIAL_PRESENT", relative, bytes); return; }
            // The intent is made durable before deletion, so an interruption after the delete
            // leaves evidence that a rerun reports as absent without completion.
            CreateOrRequire(store, intent, wanted);
            if (observer != null) observer("material-before-delete");
            if (!GenerationFileIdentity.DeleteExistingOwnedFile(path, identity, bytes, physical, expectedSha256)) { Note(result, "unknown", "DELETE_NOT_PROVEN", relative, bytes); return; }
            mayHaveObservedAbsentBytes = true;
            if (observer != null) observer("material-after-delete");
            CreateOrRequire(store, deleted, wanted);
            mayHaveObservedAbsentBytes = false;
            result["releasedBytes"] = checked((long)result["releasedBytes"] + bytes);
            result["confirmedPhysicalBytes"] = checked((long)result["confirmedPhysicalBytes"] + physical.ConfirmedPhysicalBytes);
            result["physicalUnknownFiles"] = (long)result["physicalUnknownFiles"] + physical.UnknownFiles;
            Note(result, "released", "DELETED_EXACT_OBJECT", relative, bytes, physical.PhysicalBytes);
        } catch (OperationCanceledException) { throw; } catch (RetirementStreamGuardUnavailable error) { Note(result, "skipped", error.Message, relative, bytes); }
        catch (Exception error) {
            if (mayHaveObservedAbsentBytes || physical.UnknownFiles != 0) Count(result, "physicalUnknownFiles");
            Note(result, "failed", error.GetType().Name + ":" + error.Message, relative, bytes);
        } finally { Close(held); }
    }
    /// <summary>
    /// Builds the key=value log suffix; physicalReleasedBytes prints as unknown while it is still
    /// null.
    /// </summary>
    private static string MaterialSpaceLog(Dictionary<string, object> result) {
        return ":releasedLogicalBytes=" + result["releasedBytes"] + ":released=" + result["released"] +
            ":skipped=" + result["skipped"] + ":failed=" + result["failed"] + ":unknown=" + result["unknown"] +
            ":physicalReleasedBytes=" + (result["physicalReleasedBytes"] ?? "unknown") +
            ":confirmedPhysicalBytes=" + result["confirmedPhysicalBytes"] +
            ":physicalUnknownFiles=" + result["physicalUnknownFiles"];
    }
    internal static void CleanAndLog(string root, string attemptId, Action<string> log) {
        Dictionary<string, object> result = Clean(root, attemptId, null);
        if (log != null) log("TRANSACTION_MATERIAL_RETENTION:" + attemptId + MaterialSpaceLog(result));
    }
    /// <summary>
    /// Non-preview run without admission: Evaluate takes its own root lease and checks the exact
    /// attempt outcome instead of a closed-material pointer.
    /// </summary>
    public static Dictionary<string, object> Clean(string root, string attemptId, Action<string> observer) {
        return Evaluate(root, attemptId, observer, false, null);
    }
    /// <summary>
    /// Settled means a preview with the given pointer found nothing failed, unknown or eligible,
    /// and every disposition is ALREADY_RELEASED; any skipped row, e.g. UNRECORDED_DOWNLOAD, makes
    /// it unsettled, while an empty file list counts as settled.
    /// </summary>
    internal static bool IsSettledForArchive(string root, string id, string activePointer) {
        Dictionary<string, object> result = Evaluate(root, id, null, true, null, null, null, activePointer);
        if ((long)result["failed"] != 0 || (long)result["unknown"] != 0 || (long)result["eligible"] != 0) return false;
        foreach (object fileObject in (List<object>)result["files"]) {
            var file = (Dictionary<string, object>)fileObject;
            if ((string)file["code"] != "ALREADY_RELEASED") return false;
        }
        return true;
    }
    internal static List<Dictionary<string, object>> InspectRecovery(string root) { return InspectRecoveryWithDiagnostic(root, null, null); }
    internal static List<Dictionary<string, object>> InspectRecoveryWithDiagnostic(string root, Action<string> diagnostic) { return InspectRecoveryWithDiagnostic(root, diagnostic, null); }
    /// <summary>
    /// Builds one admission row per terminal attempt whose preview shows eligible or unknown
    /// material. Until some attempt is found to have a store, any error yields an empty list; after
    /// that, every error is rethrown as RETENTION_RECOVERY_ADMISSION_UNKNOWN.
    /// </summary>
    internal static List<Dictionary<string, object>> InspectRecoveryWithDiagnostic(string root, Action<string> diagnostic, Action<string> setStage) {
        List<Dictionary<string, object>> admissions = new List<Dictionary<string, object>>();
        bool possible = false;
        try {
            if (!Directory.Exists(root)) return admissions;
            GenerationTransactionNamespaceInspection namespaceInspection = GenerationJournal.InspectTransactionNamespace(root);
            List<string> stores = new List<string>();
            foreach (string attempt in namespaceInspection.Attempts) {
                // Attribute lookup is the existence probe; not-found exceptions mean no store, and
                // any other exception marks recovery as possible before rethrowing.
                try { File.GetAttributes(Path.Combine(attempt, DirectoryName)); possible = true; stores.Add(attempt); }
                catch (FileNotFoundException) {} catch (DirectoryNotFoundException) {}
                catch { possible = true; throw; }
            }
            if (!possible) return admissions;
            // Once a store exists, the transaction namespace must exist and be neither corrupt nor
            // retryable.
            if (namespaceInspection.Corrupt || namespaceInspection.Retryable || !namespaceInspection.Exists)
                throw new InvalidDataException("RETENTION_CLOSED_NAMESPACE_REQUIRED");
            // An existing but empty active pointer is refused; an absent one means no active
            // generation, which then must be proven by RequireAbsentCurrentAuthority.
            GenerationStagedText active; bool activeExists = GenerationDurableFile.TryReadImmutableText(Path.Combine(root, "install", "active-generation.json"), out active);
            if (activeExists && string.IsNullOrEmpty(active.Payload)) throw new InvalidDataException("RETENTION_ACTIVE_AUTHORITY_EMPTY");
            string pointer = activeExists ? active.Payload : "";
            // The batch context carries authority, rollback namespace and journal checks done here
            // once, so the parallel previews below can skip repeating them.
            BatchRetentionContext batch = new BatchRetentionContext();
            if (pointer.Length == 0) RequireAbsentCurrentAuthority(root, false);
            else { batch.Current = GenerationAuthority.InspectMaterialRetentionTarget(root, pointer, false); if (!batch.Current.Allowed) throw new InvalidDataException("RETENTION_INSTALLED_AUTHORITY_CHANGED"); }
            batch.CurrentValidated = true;
            GenerationRollbackSlot.ValidateNamespace(root);
            batch.RollbackNamespaceValidated = true;
            int total = stores.Count;
            GenerationAttemptInspection[] inspections = new GenerationAttemptInspection[total];
            for (int z = 0; z < total; ++z) {
                string store = stores[z];
                GenerationAttemptInspection journal = GenerationJournal.Inspect(store);
                // Every attempt that owns a store must have a sound terminal journal.
                if (journal.Corrupt || journal.Retryable || !journal.Terminal) throw new InvalidDataException("RETENTION_CLOSED_HISTORY_REQUIRED");
                // Journals are keyed by full path, case-insensitively, matching Evaluate's lookup
                // by Path.GetFullPath of the attempt directory.
                batch.InspectedAttempts[Path.GetFullPath(store)] = journal;
                inspections[z] = journal;
            }
            Dictionary<string, object>[] previews = new Dictionary<string, object>[total];
            Exception evalErr = null;
            int completedCount = 0;
            // Progress text with a 0/total count is reported only when more than one attempt is
            // previewed.
            if (setStage != null && total > 1) setStage("正在检查历史安装状态 (0/" + total + ")");
            if (total < 2) {
                if (total == 1) previews[0] = Evaluate(root, Path.GetFileName(stores[0]), null, true, null, null, null, pointer, batch);
            } else {
                // Parallel previews use between 2 and 8 workers; the first exception stops the
                // loop and is rethrown with its original stack.
                ParallelOptions parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Math.Min(total, Math.Max(2, Math.Min(8, Environment.ProcessorCount))) };
                System.Threading.Tasks.Parallel.For(0, total, parallelOptions, delegate(int index, System.Threading.Tasks.ParallelLoopState state) {
                    if (System.Threading.Volatile.Read(ref evalErr) != null) { state.Stop(); return; }
                    try {
                        string attemptId = Path.GetFileName(stores[index]);
                        previews[index] = Evaluate(root, attemptId, null, true, null, null, null, pointer, batch);
                        int doneNow = System.Threading.Interlocked.Increment(ref completedCount);
                        if (setStage != null) setStage("正在检查历史安装状态 (" + doneNow + "/" + total + ")");
                    } catch (Exception error) { System.Threading.Interlocked.CompareExchange(ref evalErr, error, null); state.Stop(); }
                });
                if (evalErr != null) ExceptionDispatchInfo.Capture(evalErr).Throw();
            }
            for (int index = 0; index < total; ++index) {
                string attemptId = Path.GetFileName(stores[index]);
                Dictionary<string, object> preview = previews[index];
                // Any failed disposition aborts the whole inspection. For a well-formed attempt
                // id, the diagnostic names the first failed row's code when it matches a known
                // prefix, otherwise MATERIAL_PROOF_UNAVAILABLE.
                if ((long)preview["failed"] != 0) {
                    if (diagnostic != null && System.Text.RegularExpressions.Regex.IsMatch(attemptId, "^[0-9a-f]{32}$")) {
                        string reason = "MATERIAL_PROOF_UNAVAILABLE";
                        foreach (Dictionary<string, object> failureRow in (List<object>)preview["files"]) {
                            if ((string)failureRow["status"] != "failed") continue;
                            // Drops an optional leading exception type name and keeps the prefixed
                            // upper-case code up to a colon or the end; e.g.
                            // InvalidDataException:RETENTION_TERMINAL_CHANGED gives
                            // RETENTION_TERMINAL_CHANGED.
                            System.Text.RegularExpressions.Match code = System.Text.RegularExpressions.Regex.Match(
                                (string)failureRow["code"],
                                 @"^(?:[A-Za-z]+Exception:)?((?:RETENTION|ROLLBACK|LAUNCHER_POINTER|PUBLISH_INTENT|INTENDED_STAGED_TEXT|STAGED_TEXT|PARTIAL|SYSTEM_INTEGRATION|INSTALL_RECEIPT|ACTIVE_POINTER|ACTIVE_LAUNCHER|JSON|TXN)_[A-Z0-9_]{1,88})(?::|$)");
                            if (!code.Success) break;
                            reason = code.Groups[1].Value;
                            break;
                        }
                        diagnostic("RETENTION_RECOVERY_DETAIL attempt=" + attemptId + " reason=" + reason);
                    }
                    throw new InvalidDataException("RETENTION_EXISTING_RECOVERY_UNREADABLE");
                }
                // Attempts with nothing eligible or unknown need no recovery and produce no
                // admission.
                if ((long)preview["eligible"] == 0 && (long)preview["unknown"] == 0) continue;
                // Evaluate rebuilds this exact row and compares it canonically, so any change to
                // root, attempt, terminal receipt or pointer between inspection and recovery is
                // refused.
                Dictionary<string, object> row = Binding(root, attemptId);
                row["terminalReceiptSha256"] = inspections[index].LastReceiptSha256;
                row["activePointerPayload"] = pointer; row["materialLifetime"] = "closed_private_material_v1";
                admissions.Add(row);
            }
        } catch (Exception error) { if (possible) throw new InvalidDataException("RETENTION_RECOVERY_ADMISSION_UNKNOWN", error); admissions.Clear(); }
        return admissions;
    }
    /// <summary>
    /// Each admission must carry the pointer payload as a string; the empty string stands for no
    /// active generation.
    /// </summary>
    private static string RecoveryPointer(Dictionary<string, object> admission) {
        object value;
        if (!admission.TryGetValue("activePointerPayload", out value) || !(value is string)) throw new InvalidDataException("RETENTION_RECOVERY_POINTER_REQUIRED");
        return (string)value;
    }
    /// <summary>
    /// All admissions must share one pointer; the result is true only when that shared pointer is
    /// empty, and false for an empty list.
    /// </summary>
    internal static bool IsAbsentAuthorityRecovery(List<Dictionary<string, object>> admissions) {
        if (admissions.Count == 0) return false;
        string pointer = RecoveryPointer(admissions[0]);
        foreach (var admission in admissions) if (!string.Equals(pointer, RecoveryPointer(admission), StringComparison.Ordinal)) throw new InvalidDataException("RETENTION_RECOVERY_POINTER_AMBIGUOUS");
        return pointer.Length == 0;
    }
    /// <summary>
    /// The field must be present, a string and empty; anything else throws with the key name.
    /// </summary>
    private static void RequireEmptyAuthorityField(Dictionary<string, object> row, string key) {
        object value; if (!row.TryGetValue(key, out value) || !(value is string) || ((string)value).Length != 0) throw new InvalidDataException("RETENTION_ABSENT_AUTHORITY_FIELD_INVALID:" + key);
    }
    /// <summary>
    /// Proves there is no active generation now: authority must answer NO_ACTIVE_GENERATION, no
    /// orphan program payload may exist, and neither the active pointer nor the install receipt may
    /// be readable.
    /// </summary>
    private static void RequireAbsentCurrentAuthority(string root, bool verifyEveryFile) {
        GenerationAuthorityDecision current = GenerationAuthority.InspectMaterialRetentionTarget(root, "", verifyEveryFile);
        if (!current.Allowed || current.Code != "NO_ACTIVE_GENERATION" || !GenerationPath.TerminalHistoryHasNoOrphanProgramPayload(root))
            throw new InvalidDataException("RETENTION_ABSENT_AUTHORITY_CHANGED");
        GenerationStagedText ignored;
        if (GenerationDurableFile.TryReadImmutableText(Path.Combine(root, "install", "active-generation.json"), out ignored) ||
            GenerationDurableFile.TryReadImmutableText(Path.Combine(root, "install", "receipt.json"), out ignored)) throw new InvalidDataException("RETENTION_ABSENT_AUTHORITY_CHANGED");
    }
    /// <summary>
    /// For an attempt that started with no active generation: it must end ROLLED_BACK straight
    /// after ABORT_INTENT, no receipt may name an old pointer or reach publication, install
    /// receipt, rollback or integration states or a launcher switch intent, and the first and last
    /// receipts must carry empty authority fields.
    /// </summary>
    private static void RequireAbsentOriginalAuthority(GenerationAttemptInspection journal) {
        if (journal.LastState != "ROLLED_BACK" || journal.Receipts.Count < 2 || GenerationJson.String(journal.Receipts[journal.Receipts.Count - 2], "state", true) != "ABORT_INTENT")
            throw new InvalidDataException("RETENTION_ABSENT_ROLLBACK_PROOF_REQUIRED");
        foreach (Dictionary<string, object> receipt in journal.Receipts) {
            RequireEmptyAuthorityField(receipt, "oldPointerPayload"); RequireEmptyAuthorityField(receipt, "oldPointerSha256");
            string state = GenerationJson.String(receipt, "state", true);
            if (state == "PUBLISH_INTENT" || state == "PUBLISHED" || state == "INSTALL_RECEIPT_INTENT" || state == "INSTALL_RECEIPT_READY" ||
                state == "ROLLBACK_INTENT" || state == "SYSTEM_INTEGRATION_INTENT" || state == "SYSTEM_INTEGRATION_STEP_READY" ||
                GenerationLauncherPointerSwitch.HasIntent(GenerationJson.Object(receipt, "objects"))) throw new InvalidDataException("RETENTION_ABSENT_PUBLICATION_OR_INTEGRATION_INTENT");
        }
        var start = GenerationJson.Object(journal.Receipts[0], "objects");
        foreach (string key in new[] { "initialOldPointerIdentity", "initialOldInstallReceiptPayload", "initialOldInstallReceiptSha256",
            "initialOldInstallReceiptIdentity", "initialOldLauncherRelativePath", "initialOldLauncherSha256", "initialOldLauncherIdentity" })
            RequireEmptyAuthorityField(start, key);
        var last = GenerationJson.Object(journal.LastReceipt, "objects"); RequireEmptyAuthorityField(last, "activePointerSha256");
    }
    /// <summary>
    /// Cheap check with no validation of records: true as soon as any attempt has a store
    /// directory. Every error, and a corrupt or retryable namespace, yields false.
    /// </summary>
    internal static bool HasPossibleRecovery(string root) {
        try {
            if (!Directory.Exists(root)) return false;
            GenerationTransactionNamespaceInspection inspection = GenerationJournal.InspectTransactionNamespace(root);
            if (inspection.Corrupt || inspection.Retryable) return false;
            foreach (string attempt in inspection.Attempts) if (Directory.Exists(Path.Combine(attempt, DirectoryName))) return true;
        } catch {}
        return false;
    }
    /// <summary>
    /// Replays admissions while holding the root pin and root lease. Authority is revalidated with
    /// every file verified, then each admission is run as a real clean under the held lease; the
    /// first incomplete result throws, leaving earlier attempts' deletions in place.
    /// </summary>
    internal static void RecoverBeforePayload(string root, List<Dictionary<string, object>> admissions, Action<string> log, Func<string> liveProcessProbe) {
        if (admissions.Count == 0) return;
        List<IDisposable> rootPin = new List<IDisposable>();
        try {
            PinDirectory(root, rootPin);
            using (GenerationRootLease lease = GenerationRootLease.Acquire(root)) {
                // A missing probe counts the same as a live or unknown process.
                if (liveProcessProbe == null || liveProcessProbe() != null) throw new InvalidDataException("RETENTION_TARGET_PROCESS_PRESENT_OR_UNKNOWN");
                string pointer = RecoveryPointer(admissions[0]);
                BatchRetentionContext batch = new BatchRetentionContext();
                if (pointer.Length == 0) RequireAbsentCurrentAuthority(root, true);
                else { batch.Current = GenerationAuthority.InspectMaterialRetentionTarget(root, pointer, true); if (!batch.Current.Allowed) throw new InvalidDataException("RETENTION_INSTALLED_AUTHORITY_CHANGED"); }
                batch.CurrentValidated = true;
                GenerationRollbackSlot.ValidateNamespace(root);
                batch.RollbackNamespaceValidated = true;
                foreach (Dictionary<string, object> admission in admissions) {
                    if (!string.Equals(pointer, RecoveryPointer(admission), StringComparison.Ordinal)) throw new InvalidDataException("RETENTION_RECOVERY_POINTER_AMBIGUOUS");
                    string id = GenerationJson.String(admission, "attemptId", true);
                    Dictionary<string, object> result = Evaluate(root, id, null, false, admission, liveProcessProbe, lease, null, batch);
                    if (log != null) log("TRANSACTION_MATERIAL_RECOVERY:" + id + MaterialSpaceLog(result));
                    if ((long)result["failed"] != 0 || (long)result["unknown"] != 0) throw new InvalidDataException("RETENTION_RECOVERY_INCOMPLETE");
                }
            }
        } finally { Close(rootPin); }
    }
    /// <summary>
    /// Per-batch cache of validation already done by the caller. Current stays null when the
    /// pointer is empty, and the flags let Evaluate skip repeating authority and rollback-namespace
    /// checks.
    /// </summary>
    private sealed class BatchRetentionContext {
        public GenerationAuthorityDecision Current;
        public bool CurrentValidated, RollbackNamespaceValidated;
        public readonly Dictionary<string, GenerationAttemptInspection> InspectedAttempts =
            new Dictionary<string, GenerationAttemptInspection>(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Runs one attempt. preview only counts eligible files and writes nothing; admission replays a
    /// recovery row and requires a liveness probe; admittedLease means the caller already holds the
    /// root lease; closedMaterialPointer selects closed-history checks instead of exact-outcome
    /// verification.
    /// </summary>
    private static Dictionary<string, object> Evaluate(string root, string attemptId, Action<string> observer, bool preview, Dictionary<string, object> admission, Func<string> liveProcessProbe = null, GenerationRootLease admittedLease = null, string closedMaterialPointer = null, BatchRetentionContext batchContext = null) {
        // physicalReleasedBytes stays null unless the run ends with nothing failed or unknown.
        var result = Map("schemaVersion", 1, "attemptId", attemptId, "status", "DEFERRED",
            "releasedBytes", 0L, "released", 0L, "skipped", 0L, "failed", 0L, "unknown", 0L,
            "eligible", 0L, "physicalReleasedBytes", null, "confirmedPhysicalBytes", 0L,
            "physicalUnknownFiles", 0L, "files", new List<object>());
        List<IDisposable> held = new List<IDisposable>();
        try {
            root = GenerationPath.RequirePlainDirectory(root);
            string attempt = Attempt(root, attemptId);
            PinDirectory(attempt, held);
            // A lease is taken only for a real clean without an admitted lease; a null resource in
            // using is allowed and is simply not disposed.
            using (preview || admittedLease != null ? null : GenerationRootLease.Acquire(root)) {
            if (admittedLease != null) admittedLease.RequireHeld(root);
            // The admission must still describe the same root, attempt, terminal receipt and
            // pointer, and no target process may be running.
            if (admission != null) {
                var current = Binding(root, attemptId);
                current["terminalReceiptSha256"] = admission["terminalReceiptSha256"];
                current["activePointerPayload"] = admission["activePointerPayload"];
                current["materialLifetime"] = "closed_private_material_v1";
                if (GenerationJson.Canonical(current) != GenerationJson.Canonical(admission)) throw new InvalidDataException("RETENTION_ADMISSION_IDENTITY_CHANGED");
                if (liveProcessProbe == null || liveProcessProbe() != null) throw new InvalidDataException("RETENTION_TARGET_PROCESS_PRESENT_OR_UNKNOWN");
                closedMaterialPointer = (string)admission["activePointerPayload"];
            }
            // Pins the transitions directory and holds a read lease on each receipt file for the
            // whole run, so the journal read below cannot change while material is deleted.
            string transitions = Path.Combine(attempt, "transitions"); held.Add(GenerationFileIdentity.OpenPinnedDirectory(transitions));
            foreach (string receiptPath in Directory.GetFiles(transitions)) {
                string ignored; held.Add(GenerationFileIdentity.OpenImmutableReadLease(receiptPath, out ignored));
            }
            GenerationAttemptInspection journal;
            // A journal cached by the batch is reused only in preview; real cleans always
            // reinspect.
            if (!preview || batchContext == null || !batchContext.InspectedAttempts.TryGetValue(Path.GetFullPath(attempt), out journal))
                journal = GenerationJournal.Inspect(attempt);
            if (journal.Corrupt || journal.Retryable || !journal.Terminal) throw new InvalidDataException("RETENTION_TERMINAL_AUTHORITY_REQUIRED");
            if (admission != null && !string.Equals(journal.LastReceiptSha256, (string)admission["terminalReceiptSha256"], StringComparison.Ordinal)) throw new InvalidDataException("RETENTION_TERMINAL_CHANGED");
            object repairRaw;
            // A repairRequired flag, when present, must be the boolean false.
            if (GenerationJson.Object(journal.LastReceipt, "objects").TryGetValue("repairRequired", out repairRaw)) {
                if (!(repairRaw is bool) || (bool)repairRaw) throw new InvalidDataException("RETENTION_SYSTEM_REPAIR_UNRESOLVED");
            }
            // With a pointer, the current authority and the attempt's closed history are proven;
            // an empty pointer additionally requires that the attempt never touched an original
            // authority.
            if (closedMaterialPointer != null) {
                GenerationAuthorityDecision current = null;
                if (closedMaterialPointer.Length == 0) {
                    if (batchContext == null || !batchContext.CurrentValidated) RequireAbsentCurrentAuthority(root, false);
                    RequireAbsentOriginalAuthority(journal);
                } else {
                    current = batchContext != null && batchContext.CurrentValidated && batchContext.Current != null
                        ? batchContext.Current : GenerationAuthority.InspectMaterialRetentionTarget(root, closedMaterialPointer, false);
                    if (!current.Allowed) throw new InvalidDataException("RETENTION_INSTALLED_AUTHORITY_CHANGED");
                }
                RequireClosedMaterialHistory(root, journal, current);
            } else if (GenerationRecovery.VerifyExactAttemptOutcome(
                root, attemptId, true, !preview && admittedLease == null) == GenerationExactAttemptOutcome.Unknown)
                throw new InvalidDataException("RETENTION_EXACT_OUTCOME_UNKNOWN");
            if (batchContext == null || !batchContext.RollbackNamespaceValidated) GenerationRollbackSlot.ValidateNamespace(root);
            // The store is created only by a direct real clean; preview and admission recovery
            // require an existing store.
            string store = Store(root, attemptId, held, !preview && admission == null);
            // Partial records are validated before anything is deleted, so an invalid partial
            // store aborts the run before archives or trees are touched.
            PartialValidation partials = ReadPartials(root, attemptId, store, journal);
            HashSet<string> ownedPathKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pendingArchiveDeletes = new List<Tuple<string, string, string, long, string, string, string>>();
            // Receipts are processed in journal order; each receipt's canonical hash is the source
            // hash written into the delete records it causes.
            foreach (Dictionary<string, object> receipt in journal.Receipts) {
                string state = GenerationJson.String(receipt, "state", true);
                Dictionary<string, object> objects = GenerationJson.Object(receipt, "objects");
                string receiptSha = GenerationHash.Text(GenerationJson.Canonical(receipt));
                if (state == "PACKAGE_ARCHIVE_READY") {
                    string relative, directory, fileIdentity, directoryIdentity; long bytes;
                    // A reused package must have an empty archive path, archiveBytes "0" and kind
                    // runtime or images; anything else throws.
                    if (string.Equals(GenerationJson.String(objects, "reusedWithoutDownload", false), "true", StringComparison.Ordinal)) {
                        // The empty-path shape is valid only for package kinds
                        // that never owned an archive.  A mutated download
                        // kind must fail rather than being treated as absent.
                        string emptyArchivePath = GenerationJson.String(objects, "archiveRelativePath", false);
                        string emptyArchiveBytes = GenerationJson.String(objects, "archiveBytes", true);
                        string emptyArchivePackageKind = GenerationJson.String(objects, "packageKind", true);
                        if (emptyArchivePath.Length != 0 || !string.Equals(emptyArchiveBytes, "0", StringComparison.Ordinal) ||
                            (emptyArchivePackageKind != "runtime" && emptyArchivePackageKind != "images"))
                            throw new InvalidDataException("RETENTION_REUSED_ARCHIVE_CONTRACT_INVALID");
                        continue;
                    }
                    relative = GenerationJson.String(objects, "archiveRelativePath", true); string downloadsPrefix = "install/transactions/" + attemptId + "/downloads/";
                    // Archives must sit directly in this attempt's downloads directory; a nested
                    // path or another attempt's path throws.
                    if (!relative.StartsWith(downloadsPrefix, StringComparison.Ordinal) || relative.Substring(downloadsPrefix.Length).Contains("/")) throw new InvalidDataException("RETENTION_ARCHIVE_PATH_INVALID");
                    // Owned archive paths are remembered so the leftover scan below does not
                    // report them.
                    ownedPathKeys.Add(GenerationPath.UnderRoot(root, relative));
                    string ownershipRecord = Path.Combine(store, "archive-" + Key(relative) + ".json");
                    if (!GenerationPath.RequirePlainFileOrAbsent(ownershipRecord)) { Note(result, "skipped", "NO_ARCHIVE_OWNERSHIP", relative, 0); continue; }
                    Dictionary<string, object> ownershipRow = Read(ownershipRecord), identityRow = Binding(root, attemptId);
                    identityRow["recordKind"] = "transaction_archive_ownership"; identityRow["relativePath"] = relative;
                    identityRow["fileIdentity"] = GenerationJson.String(ownershipRow, "fileIdentity", true);
                    // Size comes from the receipt's decimal string and is compared with the
                    // ownership record through the rebuilt row, so size, hash, identity and
                    // receipt must all agree.
                    identityRow["bytes"] = long.Parse(GenerationJson.String(objects, "archiveBytes", true), CultureInfo.InvariantCulture);
                    identityRow["sha256"] = GenerationJson.String(objects, "archiveSha256", true);
                    identityRow["receiptSha256"] = receiptSha;
                    RequireRecord(ownershipRecord, identityRow);
                    directory = Path.Combine(attempt, "downloads"); directoryIdentity = GenerationFileIdentity.Capture(directory);
                    fileIdentity = (string)identityRow["fileIdentity"]; bytes = (long)identityRow["bytes"];
                    // Real cleans without an observer queue archives for threaded deletion;
                    // preview and observed runs delete inline so observer events fire on the
                    // calling thread in receipt order.
                    if (!preview && observer == null) {
                        pendingArchiveDeletes.Add(Tuple.Create(receiptSha, relative, fileIdentity, bytes, directory, directoryIdentity,
                            (string)identityRow["sha256"]));
                    } else DeleteRow(root, attemptId, store, journal.LastReceiptSha256, receiptSha, relative,
                        fileIdentity, bytes, directory, directoryIdentity, result, observer, preview, (string)identityRow["sha256"]);
                } else if (state == "PACKAGE_TREE_READY") {
                    // Queued archives are deleted before the next tree receipt is handled.
                    if (pendingArchiveDeletes.Count > 0) { FlushPendingArchiveDeletes(root, attemptId, store, journal.LastReceiptSha256, pendingArchiveDeletes, result); pendingArchiveDeletes.Clear(); }
                    // Trees given by componentReference are skipped here.
                    if (objects.ContainsKey("componentReference")) continue;
                    string unpack = GenerationPath.Relative(GenerationJson.String(objects, "unpackTo", true));
                    string packageIdentity = GenerationJson.String(objects, "packageRootIdentity", true);
                    string selected = null;
                    // The package may be under candidate b or s; a directory whose identity
                    // differs is skipped, and two matching directories throw.
                    foreach (string candidate in new[] { "b", "s" }) {
                        string candidatePackage = Path.Combine(attempt, "candidate.tmp", candidate);
                        if (!Directory.Exists(candidatePackage)) continue;
                        string path = GenerationPath.UnderRoot(candidatePackage, unpack);
                        if (!Directory.Exists(path)) continue;
                        GenerationPath.RequirePlainDirectory(path);
                        if (!string.Equals(GenerationFileIdentity.Capture(path), packageIdentity, StringComparison.OrdinalIgnoreCase)) { Note(result, "skipped", "CANDIDATE_IDENTITY_CHANGED", unpack, 0); continue; }
                        if (selected != null) throw new InvalidDataException("RETENTION_PACKAGE_AMBIGUOUS");
                        selected = path;
                    }
                    if (selected == null) continue;
                    object[] rawFiles = GenerationJson.Array(objects, "packageFileIdentities");
                    // Real cleans without an observer delete a tree of more than one file on
                    // worker threads; otherwise files go through DeleteRow one by one below.
                    if (!preview && observer == null && rawFiles.Length > 1) {
                        int fileCount = rawFiles.Length;
                        string rootCanonical = root.TrimEnd('\\');
                        string[] relatives = new string[fileCount], fileIdentities = new string[fileCount], shas = new string[fileCount];
                        long[] sizes = new long[fileCount];
                        for (int i = 0; i < fileCount; ++i) {
                            Dictionary<string, object> item = (Dictionary<string, object>)rawFiles[i];
                            string absolute = GenerationPath.UnderRoot(selected, GenerationJson.String(item, "relativePath", true));
                            relatives[i] = absolute.Substring(rootCanonical.Length + 1).Replace('\\', '/');
                            fileIdentities[i] = GenerationJson.String(item, "fileIdentity", true);
                            sizes[i] = Convert.ToInt64(item["bytes"], CultureInfo.InvariantCulture);
                            shas[i] = GenerationJson.String(item, "sha256", true);
                        }

                        // Files are handed out largest first, ties by manifest index; e.g. sizes
                        // [5, 9, 5] give order [1, 0, 2]. Results are stored by manifest index, so
                        // the merged list stays in manifest order.
                        int[] deletionOrder = new int[fileCount];
                        for (int i = 0; i < fileCount; ++i) deletionOrder[i] = i;
                        Array.Sort(deletionOrder, delegate(int leftIndex, int rightIndex) {
                            int bySize = sizes[rightIndex].CompareTo(sizes[leftIndex]);
                            return bySize != 0 ? bySize : leftIndex.CompareTo(rightIndex);
                        });

                        var itemResults = new Dictionary<string, object>[fileCount];
                        Exception workerCancel = null; int nextCursor = -1;
                        // Between 2 and 8 workers, capped by the file count; the loop,
                        // cancellation handling and merge mirror FlushPendingArchiveDeletes.
                        int workerCount = Math.Min(fileCount, Math.Max(2, Math.Min(8, Environment.ProcessorCount)));
                        Thread[] threads = new Thread[workerCount];
                        for (int tIdx = 0; tIdx < workerCount; ++tIdx) {
                            threads[tIdx] = new Thread(() => {
                                while (true) {
                                    if (Volatile.Read(ref workerCancel) != null) return;
                                    int order = Interlocked.Increment(ref nextCursor);
                                    if (order >= fileCount) return;
                                    int itemOrder = deletionOrder[order];
                                    Dictionary<string, object> itemResult = Map("schemaVersion", 1, "attemptId", attemptId, "status", "DEFERRED",
                                        "releasedBytes", 0L, "released", 0L, "skipped", 0L, "failed", 0L, "unknown", 0L, "eligible", 0L,
                                        "physicalReleasedBytes", null, "confirmedPhysicalBytes", 0L, "physicalUnknownFiles", 0L, "files", new List<object>());
                                    try {
                                        DeleteRow(root, attemptId, store, journal.LastReceiptSha256, receiptSha, relatives[itemOrder],
                                            fileIdentities[itemOrder], sizes[itemOrder], selected, packageIdentity, itemResult, null, false, shas[itemOrder]);
                                        itemResults[itemOrder] = itemResult;
                                    } catch (OperationCanceledException oce) {
                                        Interlocked.CompareExchange(ref workerCancel, oce, null);
                                        break;
                                    }
                                }
                            })
                            { IsBackground = true };
                            threads[tIdx].Start();
                        }
                        for (int tIdx = 0; tIdx < workerCount; ++tIdx) threads[tIdx].Join();
                        if (workerCancel != null) throw workerCancel;
                        var fileList = (List<object>)result["files"];
                        for (int i = 0; i < fileCount; ++i) {
                            Dictionary<string, object> itemResult = itemResults[i];
                            if (itemResult == null) continue;
                            result["releasedBytes"] = checked((long)result["releasedBytes"] + (long)itemResult["releasedBytes"]);
                            result["released"] = (long)result["released"] + (long)itemResult["released"];
                            result["skipped"] = (long)result["skipped"] + (long)itemResult["skipped"];
                            result["failed"] = (long)result["failed"] + (long)itemResult["failed"];
                            result["unknown"] = (long)result["unknown"] + (long)itemResult["unknown"];
                            result["eligible"] = (long)result["eligible"] + (long)itemResult["eligible"];
                            result["confirmedPhysicalBytes"] = checked((long)result["confirmedPhysicalBytes"] + (long)itemResult["confirmedPhysicalBytes"]);
                            result["physicalUnknownFiles"] = (long)result["physicalUnknownFiles"] + (long)itemResult["physicalUnknownFiles"];
                            fileList.AddRange((List<object>)itemResult["files"]);
                        }
                        continue;
                    }
                    foreach (Dictionary<string, object> wanted in rawFiles) {
                        string relative = GenerationPath.UnderRoot(selected, GenerationJson.String(wanted, "relativePath", true))
                            .Substring(root.TrimEnd('\\').Length + 1).Replace('\\', '/');
                        DeleteRow(root, attemptId, store, journal.LastReceiptSha256, receiptSha, relative, GenerationJson.String(wanted, "fileIdentity", true),
                            Convert.ToInt64(wanted["bytes"], CultureInfo.InvariantCulture), selected, packageIdentity, result, observer, preview,
                            GenerationJson.String(wanted, "sha256", true));
                    }
                }
            }
            // Archives queued after the last tree receipt are flushed here.
            if (pendingArchiveDeletes.Count > 0) { FlushPendingArchiveDeletes(root, attemptId, store, journal.LastReceiptSha256, pendingArchiveDeletes, result); pendingArchiveDeletes.Clear(); }
            // Uses the partial validation computed before deletion instead of rereading the store.
            CleanPartials(root, attemptId, store, journal, result, observer, preview, partials);
            // Download entries not named by an archive receipt are reported and kept.
            PinDirectory(Path.Combine(attempt, "downloads"), held);
            string[] leftovers = Directory.GetFileSystemEntries(Path.Combine(attempt, "downloads")); Array.Sort(leftovers, StringComparer.Ordinal);
            foreach (string entry in leftovers) if (!ownedPathKeys.Contains(entry))
                Note(result, "skipped", "UNRECORDED_DOWNLOAD", "downloads/" + Path.GetFileName(entry), 0);
            string extract = Path.Combine(attempt, "extract");
            // A non-empty extract directory is reported and kept.
            if (Directory.Exists(extract)) { PinDirectory(extract, held);
                if (Directory.GetFileSystemEntries(extract).Length != 0) Note(result, "skipped", "UNRECORDED_EXTRACT_RETAINED", "extract", 0); }
            result["status"] = preview ? "READ_ONLY_MATERIAL_ADMISSION" : "FINISHED_WITH_SEPARATE_DISPOSITIONS";
            // Physical release is published only when nothing failed, nothing is unknown and every
            // deleted file's physical size was confirmed.
            if (!preview && (long)result["failed"] == 0 && (long)result["unknown"] == 0 && (long)result["physicalUnknownFiles"] == 0)
                result["physicalReleasedBytes"] = result["confirmedPhysicalBytes"];
            result["terminalReceiptSha256"] = journal.LastReceiptSha256;
            // A pass that released nothing, had no failure or unknown, and saw only
            // ALREADY_RELEASED rows is treated as closed.
            bool alreadyClosed = (long)result["released"] == 0 && (long)result["failed"] == 0 && (long)result["unknown"] == 0;
            foreach (object fileObject in (List<object>)result["files"]) alreadyClosed = alreadyClosed && string.Equals((string)((Dictionary<string, object>)fileObject)["code"], "ALREADY_RELEASED", StringComparison.Ordinal);
            // An already-closed run is a query.  Write the compact run row only
            // after a pass that observed removal/failure/unknown state.
            if (!preview && !alreadyClosed) { Dictionary<string, object> compactResult = Summary(result);
                // The run record is named by the key of its own canonical content, so an identical
                // summary maps to the same file.
                CreateOrRequire(store, Path.Combine(store, "run-" + Key(GenerationJson.Canonical(compactResult)) + ".json"), compactResult);
            }
            }
        } catch (OperationCanceledException) { throw; }
        catch (Exception error) { Note(result, "failed", error.GetType().Name + ":" + error.Message, "", 0); }
        finally { Close(held); }
        return result;
    }
    /// <summary>
    /// Proves an attempt's history left the original authority intact. Every receipt must name the
    /// same old pointer and hash, and the initial install receipt fields must be present exactly
    /// when a pointer was. A committed attempt is checked by historical material, and a rolled-back
    /// one by how its rollback ended.
    /// </summary>
    internal static void RequireClosedMaterialHistory(string root, GenerationAttemptInspection journal, GenerationAuthorityDecision current) {
        Dictionary<string, object> first = journal.Receipts[0]; string pointer = GenerationJson.String(first, "oldPointerPayload", false);
        // An empty pointer pairs with an empty hash, never with the hash of the empty string.
        string pointerSha = pointer.Length == 0 ? "" : GenerationHash.Text(pointer);
        foreach (Dictionary<string, object> receipt in journal.Receipts)
            if (GenerationJson.String(receipt, "oldPointerPayload", false) != pointer || GenerationJson.String(receipt, "oldPointerSha256", false) != pointerSha)
                throw new InvalidDataException("RETENTION_INITIAL_AUTHORITY_HISTORY_CHANGED");
        Dictionary<string, object> firstObjects = GenerationJson.Object(first, "objects");
        string initialInstallReceiptPayload = GenerationJson.String(firstObjects, "initialOldInstallReceiptPayload", false);
        if ((pointer.Length == 0) != (initialInstallReceiptPayload.Length == 0) ||
            GenerationJson.String(firstObjects, "initialOldInstallReceiptSha256", false) != (initialInstallReceiptPayload.Length == 0 ? "" : GenerationHash.Text(initialInstallReceiptPayload)) ||
            (pointer.Length == 0) != (GenerationJson.String(firstObjects, "initialOldPointerIdentity", false).Length == 0) ||
            (initialInstallReceiptPayload.Length == 0) != (GenerationJson.String(firstObjects, "initialOldInstallReceiptIdentity", false).Length == 0))
            throw new InvalidDataException("RETENTION_INITIAL_AUTHORITY_PAIR_INVALID");
        if (pointer.Length > 0) GenerationInstallReceipt.VerifyPayload(GenerationJson.ParseObject(pointer), initialInstallReceiptPayload);
        if (journal.LastState == "COMMITTED") { GenerationAuthority.VerifyHistoricalCommittedMaterial(root, journal); return; }
        if (journal.LastState != "ROLLED_BACK" || journal.Receipts.Count < 2 || GenerationSystemIntegrationProtocol.HasIntentHistory(journal))
            throw new InvalidDataException("RETENTION_ROLLBACK_LIFETIME_UNKNOWN");
        Dictionary<string, object> lastObjects = GenerationJson.Object(journal.LastReceipt, "objects");
        string lastPointer = GenerationJson.String(journal.LastReceipt, "oldPointerPayload", false), lastPointerSha = lastPointer.Length == 0 ? "" : GenerationHash.Text(lastPointer);
        if (!lastObjects.ContainsKey("activePointerSha256") || GenerationJson.String(journal.LastReceipt, "oldPointerSha256", false) != lastPointerSha ||
            GenerationJson.String(lastObjects, "activePointerSha256", false) != lastPointerSha) throw new InvalidDataException("RETENTION_ROLLBACK_POINTER_PROOF_INVALID");
        // The receipt before ROLLED_BACK decides the proof: a rollback intent is checked against
        // the current authority, and an abort intent requires that publication never advanced.
        string previous = GenerationJson.String(journal.Receipts[journal.Receipts.Count - 2], "state", true);
        if (previous == "ROLLBACK_INTENT") { GenerationRecovery.VerifyClosedPublicationRollback(root, journal, current); return; }
        if (previous != "ABORT_INTENT") throw new InvalidDataException("RETENTION_ROLLBACK_RESTORATION_UNKNOWN");
        foreach (Dictionary<string, object> receipt in journal.Receipts) {
            string state = GenerationJson.String(receipt, "state", true);
            if (state == "PUBLISHED" || state == "INSTALL_RECEIPT_INTENT" || state == "ROLLBACK_INTENT") throw new InvalidDataException("RETENTION_ROLLBACK_RESTORATION_UNKNOWN");
            if (state == "PUBLISH_INTENT" && GenerationLauncherPointerSwitch.HasIntent(GenerationJson.Object(receipt, "objects")))
                throw new InvalidDataException("RETENTION_ROLLBACK_LAUNCHER_RESTORATION_UNKNOWN");
        }
    }
    /// <summary>
    /// Records partial-extraction ownership while an active transaction extracts one package, in
    /// order StageCreated, then FileCreated and FileFlushed per file, then BeforeMove. All steps
    /// are best-effort: the first error disables the instance, releases its pins and logs once, and
    /// later calls do nothing.
    /// </summary>
    internal sealed class PartialExtraction {
        internal const int MaximumEntries = 16384;
        private readonly string root, id, package, unpack;
        private readonly GenerationRootLease lease; private readonly Action<string> log;
        /// <summary>
        /// disabled is volatile so Optional can skip quickly without taking the lock; stateLock
        /// guards the pin list and the store fields that concurrent file callbacks read.
        /// </summary>
        private Dictionary<string, object> stageRow; private string store, storeIdentity, stage; private int ownedCount; private volatile bool disabled;
        private readonly object stateLock = new object();
        private readonly List<IDisposable> fileRecordPins = new List<IDisposable>();
        internal PartialExtraction(string root, string id, GenerationRootLease lease, GenerationPackagePlan package, Action<string> log) {
            this.root = root; this.id = id; this.lease = lease; this.package = package.Id;
            unpack = GenerationPath.Relative(package.UnpackTo).Replace('\\', '/'); this.log = log;
        }
        /// <summary>
        /// Each step first requires the root lease to still be held. The disable, pin release and
        /// log happen once even if several threads fail together.
        /// </summary>
        private void Optional(Action action) {
            if (disabled) return;
            try { lease.RequireHeld(root); action(); }
            catch (Exception error) {
                bool logDisable = false;
                lock (stateLock) {
                    if (!disabled) { disabled = true; GenerationMaterialRetention.Close(fileRecordPins); fileRecordPins.Clear(); logDisable = true; }
                }
                if (logDisable && log != null)
                    log("PARTIAL_EXTRACT_OWNERSHIP_UNAVAILABLE:" + error.GetType().Name);
            }
        }
        internal void ReleaseFileRecordPins() { lock (stateLock) { GenerationMaterialRetention.Close(fileRecordPins); fileRecordPins.Clear(); } }
        /// <summary>
        /// File records may be written only while StageCreated's store pins are still held, and the
        /// store's identity must equal the one captured then.
        /// </summary>
        private string RequireFileRecordStore() {
            string pinnedStore, pinnedIdentity;
            lock (stateLock) {
                if (fileRecordPins.Count == 0) throw new InvalidDataException("PARTIAL_RECORD_STORE_NOT_PINNED");
                pinnedStore = store;
                pinnedIdentity = storeIdentity;
            }
            string checkedStore = GenerationPath.RequirePlainDirectory(pinnedStore);
            if (!string.Equals(pinnedIdentity, GenerationFileIdentity.Capture(checkedStore), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("PARTIAL_RECORD_STORE_CHANGED");
            return checkedStore;
        }
        private void RequireStoreIdentity(string checkedStore) {
            if (!string.Equals(storeIdentity, GenerationFileIdentity.Capture(checkedStore), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("PARTIAL_RECORD_STORE_CHANGED");
        }
        /// <summary>
        /// Checks the entry bound and that path is exactly this package's extract stage, then reads
        /// the journal under the transaction's journal lock and requires it to be non-terminal. It
        /// then writes the stage record and keeps the store pins for later file records.
        /// </summary>
        public void StageCreated(string path, int entryCount) { Optional(delegate {
            if (entryCount < 0 || entryCount > MaximumEntries) throw new InvalidDataException("PARTIAL_ENTRY_BOUND");
            string relative = "install/transactions/" + id + "/extract/" + package;
            stage = GenerationPath.UnderRoot(root, relative);
            if (!string.Equals(stage, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PARTIAL_STAGE_SCOPE");
            GenerationPath.RequirePlainDirectory(stage);
            GenerationAttemptInspection journal;
            lock (GenerationInstallTransaction.JournalIoSync) journal = GenerationJournal.Inspect(GenerationMaterialRetention.Attempt(root, id));
            if (journal.Corrupt || journal.Retryable || journal.Terminal)
                throw new InvalidDataException("PARTIAL_ACTIVE_TRANSACTION_REQUIRED");
            string archiveReceiptSha = GenerationMaterialRetention.ArchiveReceipt(journal, package);
            stageRow = GenerationMaterialRetention.Binding(root, id);
            stageRow["recordKind"] = "partial_extract_stage_v1";
            stageRow["packageId"] = package;
            stageRow["archiveReceiptSha256"] = archiveReceiptSha;
            stageRow["stageRelativePath"] = relative;
            stageRow["stageIdentity"] = GenerationFileIdentity.Capture(stage);
            stageRow["candidateRelativePath"] = "install/transactions/" + id + "/candidate.tmp/b/" + unpack;
            stageRow["entryCount"] = entryCount;
            // These pins stay open until ReleaseFileRecordPins or a disable, and
            // RequireFileRecordStore depends on them.
            store = GenerationMaterialRetention.Store(root, id, fileRecordPins);
            storeIdentity = GenerationFileIdentity.Capture(store);
            GenerationMaterialRetention.CreateOrRequire(store, Path.Combine(store, "part-stage-" + GenerationMaterialRetention.Key(package) + ".json"), stageRow);
        }); }
        /// <summary>
        /// Each created file takes a slot atomically, so concurrent callers cannot exceed
        /// entryCount. The file must still be empty, must lie inside the stage, and its identity is
        /// read from the open handle.
        /// </summary>
        public void FileCreated(string path, FileStream stream, long declaredBytes) { Optional(delegate {
            if (stageRow == null || declaredBytes < 0 || Interlocked.Increment(ref ownedCount) > Convert.ToInt32(stageRow["entryCount"], CultureInfo.InvariantCulture)) throw new InvalidDataException("PARTIAL_FILE_BOUND");
            if (stream.Length != 0) throw new InvalidDataException("PARTIAL_INITIAL_FILE_NOT_EMPTY");
            string relative = GenerationPath.Relative(path.Substring(stage.Length + 1)).Replace('\\', '/');
            if (!string.Equals(GenerationPath.UnderRoot(stage, relative), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PARTIAL_FILE_SCOPE");
            Dictionary<string, object> wanted = GenerationMaterialRetention.PartialFile(
                stageRow, relative, GenerationFileIdentity.RequireSingleLinkRegularFileHandle(stream, path), declaredBytes);
            string currentStore = RequireFileRecordStore();
            GenerationMaterialRetention.CreateOrRequire(currentStore, Path.Combine(currentStore, "part-file-" + GenerationMaterialRetention.Key(package + "/" + relative) + ".json"), wanted);
        }); }
        /// <summary>
        /// The stream must have reached its declared length. The file record is re-proven with the
        /// handle's current identity before the flush record is written.
        /// </summary>
        public void FileFlushed(string path, FileStream stream, long declaredBytes) { Optional(delegate {
            if (stageRow == null || stream.Length != declaredBytes) throw new InvalidDataException("PARTIAL_FLUSH_LENGTH");
            string relative = GenerationPath.Relative(path.Substring(stage.Length + 1)).Replace('\\', '/');
            Dictionary<string, object> wanted = GenerationMaterialRetention.PartialFile(
                stageRow, relative, GenerationFileIdentity.RequireSingleLinkRegularFileHandle(stream, path), declaredBytes);
            string key = GenerationMaterialRetention.Key(package + "/" + relative), currentStore = RequireFileRecordStore();
            GenerationMaterialRetention.RequireRecord(Path.Combine(currentStore, "part-file-" + key + ".json"), wanted);
            GenerationMaterialRetention.CreateOrRequire(currentStore, Path.Combine(currentStore, "part-flush-" + key + ".json"), GenerationMaterialRetention.PartialFlush(wanted));
        }); }
        /// <summary>
        /// The destination must be the recorded candidate and the stage identity unchanged. A fresh
        /// store pin chain, without creating, must match the recorded store identity, and the move
        /// record is written before the move so recovery searches both locations.
        /// </summary>
        public void BeforeMove(string destination) { Optional(delegate {
            if (stageRow == null || !string.Equals(GenerationPath.UnderRoot(root, (string)stageRow["candidateRelativePath"]), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase) || GenerationFileIdentity.Capture(stage) != (string)stageRow["stageIdentity"]) throw new InvalidDataException("PARTIAL_MOVE_SCOPE");
            List<IDisposable> heldMoveStore = new List<IDisposable>();
            try {
                string currentStore = GenerationMaterialRetention.Store(root, id, heldMoveStore, false);
                RequireStoreIdentity(currentStore);
                GenerationMaterialRetention.CreateOrRequire(currentStore, Path.Combine(currentStore, "part-move-" + GenerationMaterialRetention.Key(package) + ".json"), GenerationMaterialRetention.PartialMove(stageRow));
            } finally { GenerationMaterialRetention.Close(heldMoveStore); }
        }); }
    }
}
