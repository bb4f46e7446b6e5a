/*
 * Tracks the files an install transaction attempt downloads or extracts, and later deletes them
 * once that attempt's journal is terminal, keeping a per-attempt store of small canonical JSON
 * records. While the transaction runs, RecordArchive and the PartialExtraction callbacks write
 * ownership records. Evaluate rebuilds each expected record from the journal and requires an exact
 * canonical match. It deletes only files whose identity and length still match, writing an intent
 * record before each deletion and a deleted record after it, so a rerun can tell finished
 * deletions from interrupted ones. Each outcome goes into a shared result dictionary of counters
 * and per-file dispositions. InspectRecoveryWithDiagnostic produces admission rows that
 * RecoverBeforePayload later replays under one root lease.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

internal static class GenerationMaterialRetention
{
    /// <summary>
    /// Store location relative to an attempt directory. InspectRecoveryWithDiagnostic and
    /// HasPossibleRecovery also probe for this path to decide whether an attempt has any material
    /// to inspect.
    /// </summary>
    private const string DirectoryName = "private-staging/terminal-material-retention-v1";
    /// <summary>
    /// Record file names take the first 32 characters of the hash of a relative path or package
    /// key. Equal inputs therefore always name the same record file, which lets CreateOrRequire
    /// treat a repeated write as a no-op.
    /// </summary>
    private static string Key(string relative) { return GenerationHash.Text(relative).Substring(0, 32); }
    /// <summary>
    /// Reads the arguments as alternating key/value pairs. An odd count runs past the end of the
    /// array, and a repeated key makes Dictionary.Add throw.
    /// </summary>
    private static Dictionary<string,object> Map(params object[] pairs)
    {
        Dictionary<string,object> result = new Dictionary<string,object>();
        for (int i = 0; i < pairs.Length; i += 2) { result.Add((string)pairs[i], pairs[i + 1]); }
        return result;
    }
    private static string Attempt(string root, string id)
    {
        // The id must be exactly 32 lowercase hex characters before it is joined into a path, so
        // null, separators or dot segments never reach UnderRoot.
        if (id == null || !Regex.IsMatch(id, "^[0-9a-f]{32}$", RegexOptions.CultureInvariant)) { throw new InvalidDataException("RETENTION_ATTEMPT_INVALID"); }
        return GenerationPath.UnderRoot(root, "install/transactions/" + id);
    }
    /// <summary>
    /// Opens a pinned handle on every directory from the volume root down to the path, appending
    /// them root first. For example, C:\a\b adds handles for C:\, C:\a and C:\a\b. If an open
    /// throws, the handles already added stay in the list so the caller's finally can still close
    /// them.
    /// </summary>
    private static void PinDirectory(string path, List<IDisposable> held)
    {
        string full = Path.GetFullPath(path); string current = Path.GetPathRoot(full);
        held.Add(GenerationFileIdentity.OpenPinnedDirectory(current));
        foreach (string part in full.Substring(current.Length).Split(new char[] {Path.DirectorySeparatorChar}, StringSplitOptions.RemoveEmptyEntries)) { current = Path.Combine(current, part); held.Add(GenerationFileIdentity.OpenPinnedDirectory(current)); }
    }
    /// <summary>
    /// Disposes the handles in reverse order, so the innermost directory is released before its
    /// parents.
    /// </summary>
    private static void Close(List<IDisposable> held) { for (int i = held.Count - 1; i >= 0; i--) { held[i].Dispose(); } }
    /// <summary>
    /// Common header for every record. It binds the record to the captured identity of the root and
    /// of the attempt directory, so a replaced root or attempt directory makes later canonical
    /// comparisons fail.
    /// </summary>
    private static Dictionary<string,object> Binding(string root, string id)
    {
        return Map("schemaVersion", 1, "rootIdentity", GenerationFileIdentity.Capture(root), "attemptId", id, "attemptIdentity", GenerationFileIdentity.Capture(Attempt(root, id)));
    }
    /// <summary>
    /// Pins the attempt chain, then requires private-staging and the store to be owned plain
    /// directories and pins both. Callers that must not add directories (preview, admission-driven
    /// recovery and the later partial callbacks) pass create as false.
    /// </summary>
    private static string Store(string root, string id, List<IDisposable> held, bool create = true)
    {
        string attempt = Attempt(root, id);
        PinDirectory(attempt, held);
        GenerationPath.RequireOwnedPlainDirectory(attempt, "private-staging", create);
        held.Add(GenerationFileIdentity.OpenPinnedDirectory(Path.Combine(attempt, "private-staging")));
        string store = GenerationPath.RequireOwnedPlainDirectory(attempt, DirectoryName, create);
        held.Add(GenerationFileIdentity.OpenPinnedDirectory(store));
        return store;
    }
    /// <summary>
    /// Opens the record under an immutable read lease and refuses anything over 65536 bytes before
    /// reading. The decoder is built to throw on invalid UTF-8 bytes instead of replacing them.
    /// </summary>
    private static Dictionary<string,object> Read(string path)
    {
        string identity;
        using (FileStream stream = GenerationFileIdentity.OpenImmutableReadLease(path, out identity))
        {
            if (stream.Length > 65536L) { throw new InvalidDataException("RETENTION_RECORD_OVERSIZE"); }
            using (StreamReader reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true))) { return GenerationJson.ParseObject(reader.ReadToEnd()); }
        }
    }
    /// <summary>
    /// Compares ordinal canonical JSON of the stored record and the rebuilt record, so any
    /// difference in any field, including type, rejects the record.
    /// </summary>
    private static void RequireRecord(string path, Dictionary<string,object> wanted)
    {
        if (!string.Equals(GenerationJson.Canonical(Read(path)), GenerationJson.Canonical(wanted), StringComparison.Ordinal)) { throw new InvalidDataException("RETENTION_RECORD_MISMATCH"); }
    }
    /// <summary>
    /// Writes a record idempotently: an existing file must already hold exactly this record, and
    /// otherwise a new file is created. The size check runs first so nothing is written that Read
    /// would later reject as oversize.
    /// </summary>
    private static void CreateOrRequire(string store, string path, Dictionary<string,object> wanted)
    {
        string text = GenerationJson.Canonical(wanted);
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 65536) { throw new InvalidDataException("RETENTION_RECORD_OVERSIZE"); }
        if (GenerationPath.RequirePlainFileOrAbsent(path)) { RequireRecord(path, wanted); return; }
        GenerationDurableFile.CreateNewText(path, text);
    }
    /// <summary>
    /// Needs the caller's root lease. Evaluate later rebuilds this same record from the
    /// PACKAGE_ARCHIVE_READY receipt, taking bytes, sha256 and the receipt hash from the journal,
    /// so the values passed here must equal what the journal records. A repeat call with equal
    /// values changes nothing, and a call with different values throws RETENTION_RECORD_MISMATCH.
    /// </summary>
    internal static void RecordArchive(string root, string id, GenerationRootLease lease, string relative, string identity, long bytes, string sha, string receiptSha)
    {
        lease.RequireHeld(root); List<IDisposable> held = new List<IDisposable>();
        try { string store = Store(root, id, held); Dictionary<string,object> record = Binding(root, id); record["recordKind"] = "transaction_archive_ownership"; record["relativePath"] = relative; record["fileIdentity"] = identity; record["bytes"] = bytes; record["sha256"] = sha; record["receiptSha256"] = receiptSha; CreateOrRequire(store, Path.Combine(store, "archive-" + Key(relative) + ".json"), record); } finally { Close(held); }
    }
    /// <summary>
    /// Finds the one PACKAGE_ARCHIVE_READY receipt for the package and returns the hash of its
    /// canonical form. No match throws RECEIPT_REQUIRED, and a second match throws AMBIGUOUS.
    /// </summary>
    private static string ArchiveReceipt(GenerationAttemptInspection journal, string package)
    {
        string result = null;
        foreach (Dictionary<string,object> receipt in journal.Receipts)
        {
            if (GenerationJson.String(receipt, "state", true) == "PACKAGE_ARCHIVE_READY" && GenerationJson.String(GenerationJson.Object(receipt, "objects"), "packageId", true) == package)
            {
                if (result != null) { throw new InvalidDataException("PARTIAL_ARCHIVE_AMBIGUOUS"); }
                result = GenerationHash.Text(GenerationJson.Canonical(receipt));
            }
        }
        if (result == null) { throw new InvalidDataException("PARTIAL_ARCHIVE_RECEIPT_REQUIRED"); }
        return result;
    }
    /// <summary>
    /// A file record embeds the hash of its stage record, so it only validates against that exact
    /// stage. createdEmpty is fixed to true because FileCreated refuses a stream that is not empty.
    /// </summary>
    private static Dictionary<string,object> PartialFile(Dictionary<string,object> stage, string relative, string identity, long bytes)
    {
        return Map("recordKind", "partial_extract_file_v1", "stageRecordSha256", GenerationHash.Text(GenerationJson.Canonical(stage)),
            "packageId", stage["packageId"], "relativePath", relative, "fileIdentity", identity, "declaredBytes", bytes, "createdEmpty", true);
    }
    /// <summary>
    /// Chains to the hash of the file record and copies declaredBytes as the flushed length.
    /// </summary>
    private static Dictionary<string,object> PartialFlush(Dictionary<string,object> file)
    {
        return Map("recordKind", "partial_extract_flush_v1", "fileRecordSha256", GenerationHash.Text(GenerationJson.Canonical(file)), "flushed", true, "bytes", file["declaredBytes"]);
    }
    /// <summary>
    /// Chains to the stage record and repeats the stage identity and candidate path the move is
    /// expected to reach.
    /// </summary>
    private static Dictionary<string,object> PartialMove(Dictionary<string,object> stage)
    {
        return Map("recordKind", "partial_extract_move_intent_v1", "stageRecordSha256", GenerationHash.Text(GenerationJson.Canonical(stage)), "stageIdentity", stage["stageIdentity"], "candidateRelativePath", stage["candidateRelativePath"]);
    }
    /// <summary>
    /// Accepts only a boxed int or long that is zero or more. A missing key, a negative value or
    /// any other boxed type, such as a string, throws with the key name appended.
    /// </summary>
    private static long PartialNumber(Dictionary<string,object> row, string key)
    {
        object value;
        if (!row.TryGetValue(key, out value) || !(value is int || value is long) || Convert.ToInt64(value, CultureInfo.InvariantCulture) < 0L) { throw new InvalidDataException("PARTIAL_NUMBER_INVALID:" + key); }
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Both forms need 8 and 16 lowercase hex fields. For files the last field must be exactly 1,
    /// while for the stage directory it may be any positive integer without a leading zero.
    /// </summary>
    private static string PartialIdentity(Dictionary<string,object> row, string key, bool file)
    {
        string value = GenerationJson.String(row, key, true);
        if (!Regex.IsMatch(value, file ? "^[0-9a-f]{8}:[0-9a-f]{16}:1$" : "^[0-9a-f]{8}:[0-9a-f]{16}:[1-9][0-9]*$", RegexOptions.CultureInvariant)) { throw new InvalidDataException("PARTIAL_IDENTITY_INVALID"); }
        return value;
    }
    /// <summary>
    /// Checks the whole set of part-*.json records and returns only the file rows of packages with
    /// no PACKAGE_TREE_READY receipt. Stage records are checked first, then, for each stage, its
    /// move record, file records and flush records. Any file left unclaimed at the end throws, so
    /// one stray or unmatched record rejects the whole store.
    /// </summary>
    private static List<PartialRow> ReadPartials(string root, string id, string store, GenerationAttemptInspection journal)
    {
        List<PartialRow> rows = new List<PartialRow>();
        Dictionary<string,Dictionary<string,object>> stages = new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);
        // Claimed paths compare case-insensitively, while ready holds the package ids taken from
        // PACKAGE_TREE_READY receipts.
        HashSet<string> claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase), ready = new HashSet<string>(StringComparer.Ordinal);
        foreach (Dictionary<string,object> receipt in journal.Receipts) { if (GenerationJson.String(receipt, "state", true) == "PACKAGE_TREE_READY") { ready.Add(GenerationJson.String(GenerationJson.Object(receipt, "objects"), "packageId", true)); } }
        string[] all = Directory.GetFiles(store, "part-*.json");
        // Each package can hold at most MaximumEntries file records plus as many flush records,
        // one stage record and one move record, which is 2E+2. Three packages allow 6E+6, or 98310
        // records with E at 16384.
        if (all.Length > PartialExtraction.MaximumEntries * 6 + 6) { throw new InvalidDataException("PARTIAL_RECORD_COUNT_BOUND"); }
        foreach (string path in all)
        {
            // Only stage records are read in this pass. Other prefixes are claimed in the
            // per-stage pass below, or left unclaimed and reported as orphans.
            if (!Path.GetFileName(path).StartsWith("part-stage-", StringComparison.Ordinal)) { continue; }
            Dictionary<string,object> row = Read(path);
            string package = GenerationPackageSet.RequireCanonicalId(GenerationJson.String(row, "packageId", true));
            // At most three packages may have a stage record. A second stage record for the same
            // package is caught here, before the file name check.
            if (stages.Count >= 3 || stages.ContainsKey(package)) { throw new InvalidDataException("PARTIAL_PACKAGE_BOUND"); }
            string fixedPrefix = "install/transactions/" + id + "/candidate.tmp/b/"; string candidate = GenerationJson.String(row, "candidateRelativePath", true);
            // The candidate must sit under this attempt's candidate.tmp/b and already be in the
            // normalized form GenerationPath.Relative yields with forward slashes. Any remainder
            // that normalization would rewrite is rejected.
            if (!candidate.StartsWith(fixedPrefix, StringComparison.Ordinal) || GenerationPath.Relative(candidate.Substring(fixedPrefix.Length)).Replace('\\', '/') != candidate.Substring(fixedPrefix.Length)) { throw new InvalidDataException("PARTIAL_CANDIDATE_SCOPE"); }
            long entries = PartialNumber(row, "entryCount"); if (entries > PartialExtraction.MaximumEntries) { throw new InvalidDataException("PARTIAL_ENTRY_BOUND"); }
            // Only stageIdentity, candidateRelativePath and entryCount are copied from the record
            // itself. Every other field is rebuilt from the binding and the journal, so
            // RequireRecord proves them independently.
            Dictionary<string,object> wanted = Binding(root, id); wanted["recordKind"] = "partial_extract_stage_v1"; wanted["packageId"] = package;
            wanted["archiveReceiptSha256"] = ArchiveReceipt(journal, package); wanted["stageRelativePath"] = "install/transactions/" + id + "/extract/" + package;
            wanted["stageIdentity"] = PartialIdentity(row, "stageIdentity", false); wanted["candidateRelativePath"] = candidate; wanted["entryCount"] = entries;
            // The file name must be the key of its own packageId, so a record cannot be placed
            // under another package's name.
            if (Path.GetFileName(path) != "part-stage-" + Key(package) + ".json") { throw new InvalidDataException("PARTIAL_RECORD_NAME"); }
            RequireRecord(path, wanted); stages.Add(package, wanted); claimed.Add(path);
        }
        foreach (KeyValuePair<string,Dictionary<string,object>> stagePair in stages)
        {
            string package = stagePair.Key; Dictionary<string,object> stage = stagePair.Value; string moveRecord = Path.Combine(store, "part-move-" + Key(package) + ".json");
            // A move record marks that BeforeMove ran for this package, and it must match the
            // intent rebuilt from this stage.
            bool moved = GenerationPath.RequirePlainFileOrAbsent(moveRecord);
            if (moved) { RequireRecord(moveRecord, PartialMove(stage)); claimed.Add(moveRecord); }
            int count = 0; HashSet<string> seenIdentity = new HashSet<string>(StringComparer.Ordinal);
            // Scans every record again for each stage and keeps the file records whose packageId
            // matches. A file record naming a package with no stage record is never claimed, and
            // ends as an orphan.
            foreach (string fileRecord in all)
            {
                if (!Path.GetFileName(fileRecord).StartsWith("part-file-", StringComparison.Ordinal)) { continue; }
                Dictionary<string,object> file = Read(fileRecord); if (GenerationJson.String(file, "packageId", true) != package) { continue; }
                string relative = GenerationJson.String(file, "relativePath", true); if (GenerationPath.Relative(relative).Replace('\\', '/') != relative) { throw new InvalidDataException("PARTIAL_RELATIVE_INVALID"); }
                // File identities must be unique within the package, and the count of file records
                // must not go beyond the stage's entryCount.
                string identity = PartialIdentity(file, "fileIdentity", true); if (!seenIdentity.Add(identity) || ++count > PartialNumber(stage, "entryCount")) { throw new InvalidDataException("PARTIAL_FILE_COUNT_OR_IDENTITY"); }
                Dictionary<string,object> expected = PartialFile(stage, relative, identity, PartialNumber(file, "declaredBytes"));
                // The key covers both the package and the relative path. The same key names the
                // flush record and matches the naming FileCreated uses.
                string key = Key(package + "/" + relative); if (Path.GetFileName(fileRecord) != "part-file-" + key + ".json") { throw new InvalidDataException("PARTIAL_RECORD_NAME"); }
                RequireRecord(fileRecord, expected); claimed.Add(fileRecord);
                string flushRecord = Path.Combine(store, "part-flush-" + key + ".json");
                bool flushed = GenerationPath.RequirePlainFileOrAbsent(flushRecord);
                if (flushed) { RequireRecord(flushRecord, PartialFlush(expected)); claimed.Add(flushRecord); }
                // Once a move is recorded, every file of that package must also have a flush
                // record.
                if (moved && !flushed) { throw new InvalidDataException("PARTIAL_MOVE_WITHOUT_FLUSH"); }
                // Packages that reached PACKAGE_TREE_READY are still checked above but yield no
                // rows, since Evaluate deletes their files through the receipt's file list
                // instead.
                if (!ready.Contains(package)) { rows.Add(new PartialRow { Stage = stage, File = expected, Path = fileRecord, Key = key, Flushed = flushed, Moved = moved }); }
            }
        }
        foreach (string path in all) { if (!claimed.Contains(path)) { throw new InvalidDataException("PARTIAL_ORPHAN_OR_UNKNOWN_RECORD"); } }
        return rows;
    }
    /// <summary>
    /// Deletes files left by extractions that never reached PACKAGE_TREE_READY, then inventories
    /// those packages' directories for entries no record accounts for. Each row's failure is noted
    /// as failed and processing goes on with the next row, while cancellation still propagates.
    /// </summary>
    private static void CleanPartials(string root, string id, string store, GenerationAttemptInspection journal, Dictionary<string,object> result, Action<string> observer, bool preview)
    {
        List<PartialRow> rows = ReadPartials(root, id, store, journal);
        foreach (PartialRow row in rows)
        {
            string stage = GenerationPath.UnderRoot(root, (string)row.Stage["stageRelativePath"]), candidate = GenerationPath.UnderRoot(root, (string)row.Stage["candidateRelativePath"]);
            string location = null; List<IDisposable> held = new List<IDisposable>();
            try
            {
                // A moved stage may now sit at the candidate path, so both places are checked.
                // Whichever directory exists must carry the recorded stage identity.
                foreach (string candidateLocation in row.Moved ? new string[] {stage, candidate} : new string[] {stage})
                {
                    if (!Directory.Exists(candidateLocation)) { continue; }
                    PinDirectory(candidateLocation, held);
                    if (GenerationFileIdentity.Capture(candidateLocation) != (string)row.Stage["stageIdentity"]) { throw new InvalidDataException("PARTIAL_STAGE_REPLACED"); }
                    // Finding the stage identity at both places is treated as ambiguous, and the
                    // row is not deleted.
                    if (location != null) { throw new InvalidDataException("PARTIAL_LOCATION_AMBIGUOUS"); }
                    location = candidateLocation;
                }
                // Neither location exists, so there is no proven directory to delete from.
                if (location == null) { Note(result, "skipped", "PARTIAL_MOVED_OR_UNPROVEN_LOCATION", (string)row.File["relativePath"], 0L); continue; }
                string path = GenerationPath.UnderRoot(location, (string)row.File["relativePath"]);
                // Turns the full path back into a root-relative path with forward slashes. For
                // example, root C:\r\ trims to C:\r (length 4), so the substring starts at index
                // 5.
                string relative = path.Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace('\\', '/');
                long declared = (long)row.File["declaredBytes"], progress = 0L;
                string intent = Path.Combine(store, "intent-" + Key(relative) + ".json");
                // An existing intent record means an earlier deletion of this path started, and
                // its recorded bytes are reused so DeleteRow rebuilds the same record. Without
                // one, the length comes from the file itself, opened under a lease whose identity
                // must still match the file record.
                if (GenerationPath.RequirePlainFileOrAbsent(intent)) { progress = PartialNumber(Read(intent), "bytes"); }
                else if (GenerationPath.RequirePlainFileOrAbsent(path)) { string identity; using (FileStream observed = GenerationFileIdentity.OpenImmutableReadLease(path, out identity)) { if (identity != (string)row.File["fileIdentity"]) { throw new InvalidDataException("PARTIAL_FILE_REPLACED"); } progress = observed.Length; } }
                // Progress may never exceed the declared size. A flushed file that still exists
                // must be exactly the declared size.
                if (progress > declared || (row.Flushed && File.Exists(path) && progress != declared)) { throw new InvalidDataException("PARTIAL_PROGRESS_LENGTH_CHANGED"); }
                // The source receipt for a partial file is the hash of its file record, and the
                // container is the proven stage location with its recorded identity.
                DeleteRow(root, id, store, journal.LastReceiptSha256, GenerationHash.Text(GenerationJson.Canonical(row.File)), relative, (string)row.File["fileIdentity"], progress, location, (string)row.Stage["stageIdentity"], result, observer, preview);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { Note(result, "failed", error.GetType().Name + ":" + error.Message, (string)row.File["relativePath"], 0L); }
            finally { Close(held); }
        }
        // Stage records were already checked by ReadPartials at the start of this method, so this
        // pass reads them directly.
        foreach (string path in Directory.GetFiles(store, "part-stage-*.json"))
        {
            Dictionary<string,object> stage = Read(path);
            string package = (string)stage["packageId"];
            bool finished = false; foreach (Dictionary<string,object> receipt in journal.Receipts) { if (GenerationJson.String(receipt, "state", true) == "PACKAGE_TREE_READY" && GenerationJson.String(GenerationJson.Object(receipt, "objects"), "packageId", true) == package) { finished = true; } }
            if (finished) { continue; }
            // A finished package's lexical admission is spent; an unfinished
            // package may only retire objects under its own temp boundary.
            HashSet<string> knownPackageFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Known files are compared case-insensitively by their path relative to the stage
            // directory. The inventory below builds its childRelative the same way.
            foreach (PartialRow known in rows) { if ((string)known.Stage["packageId"] == package) { knownPackageFiles.Add((string)known.File["relativePath"]); } }
            // As in the deletion pass, a recorded move adds the candidate path to the places
            // inventoried.
            bool movedForInventory = GenerationPath.RequirePlainFileOrAbsent(Path.Combine(store, "part-move-" + Key(package) + ".json"));
            foreach (string relative in movedForInventory ? new string[] {(string)stage["stageRelativePath"], (string)stage["candidateRelativePath"]} : new string[] {(string)stage["stageRelativePath"]})
            {
                string location = GenerationPath.UnderRoot(root, relative);
                if (!Directory.Exists(location)) { continue; }
        List<IDisposable> inventoryHeld = new List<IDisposable>();
        try
        {
            // The directory must still carry the recorded stage identity before anything under it
            // is listed.
            PinDirectory(location, inventoryHeld);
            if (GenerationFileIdentity.Capture(location) != (string)stage["stageIdentity"]) { throw new InvalidDataException("PARTIAL_STAGE_REPLACED"); }
            // Breadth-first walk with one shared budget of 65536 entries for the whole location.
            // Going beyond it throws, and the throw is caught below as a failed disposition.
            Queue<string> queue = new Queue<string>(); queue.Enqueue(location); int entryBudget = 0;
            while (queue.Count > 0)
            {
                string directory = queue.Dequeue();
                // Reparse points are noted and never descended into, and directories are queued.
                // Files with no partial record are noted as unknown and left in place, while
                // recorded files were already handled by DeleteRow.
                using (GenerationFileIdentity.OpenPinnedDirectory(directory)) { foreach (string entry in Directory.EnumerateFileSystemEntries(directory)) { if (++entryBudget > 65536) { throw new InvalidDataException("PARTIAL_INVENTORY_BOUND"); } string childRelative = entry.Substring(location.Length + 1).Replace('\\', '/'); FileAttributes attributes = File.GetAttributes(entry); if ((attributes & FileAttributes.ReparsePoint) != 0) { Note(result, "unknown", "PARTIAL_LINK_RETAINED", childRelative, 0L); } else if ((attributes & FileAttributes.Directory) != 0) { queue.Enqueue(entry); } else if (!knownPackageFiles.Contains(childRelative)) { Note(result, "unknown", "PARTIAL_UNOWNED_CREATION_OR_INSERTION", childRelative, 0L); } } }
            }
        }
        catch (Exception error) { Note(result, "failed", error.GetType().Name + ":" + error.Message, relative, 0L); }
        finally { Close(inventoryHeld); }
            }
        }
    }
    /// <summary>
    /// Unboxes the current value as long, so the key must already exist with a long value, as
    /// Evaluate seeds it.
    /// </summary>
    private static void Count(Dictionary<string,object> result, string key) { result[key] = (long) result[key] + 1L; }
    /// <summary>
    /// The status doubles as the counter name, so it must be one of the seeded counters: released,
    /// skipped, failed, unknown or eligible. Only released dispositions carry
    /// physicalReleasedBytes.
    /// </summary>
    private static void Note(Dictionary<string,object> result, string status, string code, string relative, long bytes, long? physicalBytes = null)
    {
        Count(result, status);
        Dictionary<string,object> file = Map("status", status, "code", code, "relativePath", relative, "logicalBytes", bytes);
        if (status == "released") { file["physicalReleasedBytes"] = physicalBytes; }
        ((List<object>)result["files"]).Add(file);
    }
    /// <summary>
    /// Makes a shallow copy of the result and replaces the file list with its count and a hash of
    /// its canonical form. Up to 16 failed or unknown dispositions are kept as examples. For
    /// example, 20 such dispositions give 16 examples and failureExamplesOmitted 4.
    /// </summary>
    private static Dictionary<string,object> Summary(Dictionary<string,object> result)
    {
        Dictionary<string,object> copy = new Dictionary<string,object>(result); List<object> files = (List<object>)result["files"]; copy.Remove("files"); copy["fileDispositionCount"] = files.Count; copy["fileDispositionsSha256"] = GenerationHash.Text(GenerationJson.Canonical(files));
        List<object> examples = new List<object>(); long omitted = 0L;
        foreach (Dictionary<string,object> file in files) { if ((string)file["status"] == "failed" || (string)file["status"] == "unknown") { if (examples.Count < 16) { examples.Add(file); } else { omitted++; } } }
        copy["failureExamples"] = examples; copy["failureExamplesOmitted"] = omitted;
        return copy;
    }
    /// <summary>
    /// Deletes one owned file in a fixed order: check the container, handle an earlier completion,
    /// confirm the file is present and unchanged, write the intent, delete, write the deleted
    /// record, then add up the counts. An interruption between the intent and deleted records
    /// leaves the intent in place, so a rerun rebuilds an equal record and goes on.
    /// committedPhysicalDelete is true only while the file is gone but its deleted record is not
    /// yet written.
    /// </summary>
    private static void DeleteRow(string root, string id, string store, string terminalSha, string receiptSha, string relative, string identity, long bytes, string containerPath, string containerIdentity, Dictionary<string,object> result, Action<string> observer, bool preview, string expectedSha256 = null)
    {
        List<IDisposable> held = new List<IDisposable>(); RetirementDiskUsage usage = new RetirementDiskUsage(); bool committedPhysicalDelete = false;
        try
        {
            string path = GenerationPath.UnderRoot(root, relative);
            PinDirectory(Path.GetDirectoryName(path), held);
            // A negative byte count or a container whose identity differs from the one given stops
            // the row before any record is built.
            if (bytes < 0L || !string.Equals(GenerationFileIdentity.Capture(containerPath), containerIdentity, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("RETENTION_CONTAINER_CHANGED"); }
            Dictionary<string,object> record = Binding(root, id);
            record["recordKind"] = "terminal_material_delete"; record["terminalReceiptSha256"] = terminalSha; record["sourceReceiptSha256"] = receiptSha;
            record["relativePath"] = relative; record["fileIdentity"] = identity; record["bytes"] = bytes;
            string key = Key(relative), intent = Path.Combine(store, "intent-" + key + ".json"), deleted = Path.Combine(store, "deleted-" + key + ".json");
            bool present = GenerationPath.RequirePlainFileOrAbsent(path);
            // A deleted record means this path was released earlier, and its matching intent
            // record must still exist. A file now present at the path is reported as having
            // reappeared, not deleted a second time.
            if (GenerationPath.RequirePlainFileOrAbsent(deleted)) { RequireRecord(intent, record); RequireRecord(deleted, record); Note(result, "skipped", present ? "PATH_REAPPEARED_AFTER_RELEASE" : "ALREADY_RELEASED", relative, bytes); return; }
            // A missing file with no deleted record cannot be shown to be released, so it counts
            // as both unknown and physically unknown.
            if (!present) { Count(result, "physicalUnknownFiles"); Note(result, "unknown", "ABSENT_WITHOUT_COMPLETION", relative, bytes); return; }
            // A different identity or length means the file is no longer the recorded object, so
            // it is skipped and left on disk.
            if (!string.Equals(GenerationFileIdentity.CaptureImmutableFile(path), identity, StringComparison.OrdinalIgnoreCase) || new FileInfo(path).Length != bytes) { Note(result, "skipped", "FILE_IDENTITY_CHANGED", relative, bytes); return; }
            // An intent record left from an earlier run must describe this same deletion.
            if (GenerationPath.RequirePlainFileOrAbsent(intent)) { RequireRecord(intent, record); }
            // Preview stops here, before writing any record, and only reports that the file is
            // eligible.
            if (preview) { Note(result, "eligible", "EXACT_OWNED_MATERIAL_PRESENT", relative, bytes); return; }
            // The intent record is made durable before the delete, which is what lets a rerun
            // recognize an interrupted deletion.
            CreateOrRequire(store, intent, record);
            if (observer != null) { observer("material-before-delete"); }
            // A false result means the deletion could not be confirmed. The row is then reported
            // as unknown, and no deleted record is written.
            if (!GenerationFileIdentity.DeleteExistingOwnedFile(path, identity, bytes, usage, expectedSha256)) { Note(result, "unknown", "DELETE_NOT_PROVEN", relative, bytes); return; }
            committedPhysicalDelete = true;
            if (observer != null) { observer("material-after-delete"); }
            CreateOrRequire(store, deleted, record);
            committedPhysicalDelete = false;
            // Checked addition makes an overflow throw. The catch below then records the row as
            // failed.
            result["releasedBytes"] = checked((long) result["releasedBytes"] + bytes);
            result["confirmedPhysicalBytes"] = checked((long) result["confirmedPhysicalBytes"] + usage.ConfirmedPhysicalBytes);
            result["physicalUnknownFiles"] = (long) result["physicalUnknownFiles"] + usage.UnknownFiles;
            Note(result, "released", "DELETED_EXACT_OBJECT", relative, bytes, usage.PhysicalBytes);
        }
        catch (OperationCanceledException) { throw; }
        catch (RetirementStreamGuardUnavailable error) { Note(result, "skipped", error.Message, relative, bytes); }
        catch (Exception error) { if (committedPhysicalDelete || usage.UnknownFiles != 0) { Count(result, "physicalUnknownFiles"); } Note(result, "failed", error.GetType().Name + ":" + error.Message, relative, bytes); }
        finally { Close(held); }
    }
    /// <summary>
    /// Builds the colon-separated counter suffix for a log line. physicalReleasedBytes prints as
    /// unknown while it is still null.
    /// </summary>
    private static string MaterialSpaceLog(Dictionary<string,object> result)
    {
        return ":releasedLogicalBytes=" + result["releasedBytes"] + ":released=" + result["released"] + ":skipped=" + result["skipped"] + ":failed=" + result["failed"] + ":unknown="
            + result["unknown"] + ":physicalReleasedBytes=" + (result["physicalReleasedBytes"] ?? "unknown") + ":confirmedPhysicalBytes=" + result["confirmedPhysicalBytes"] + ":physicalUnknownFiles=" + result["physicalUnknownFiles"];
    }
    /// <summary>
    /// Runs a full, non-preview clean that takes its own root lease, then logs the counters under
    /// the attempt id.
    /// </summary>
    internal static void CleanAndLog(string root, string attemptId, Action<string> log)
    {
        Dictionary<string,object> result = Clean(root, attemptId, null);
        if (log != null) { log("TRANSACTION_MATERIAL_RETENTION:" + attemptId + MaterialSpaceLog(result)); }
    }
    /// <summary>
    /// Non-preview evaluation with no admission. It takes its own root lease, creates the store if
    /// needed and checks the attempt outcome through GenerationRecovery.
    /// </summary>
    public static Dictionary<string,object> Clean(string root, string attemptId, Action<string> observer)
    {
        return Evaluate(root, attemptId, observer, false, null, null);
    }
    /// <summary>
    /// Runs a read-only evaluation against the given pointer. It reports settled only when nothing
    /// failed, is unknown or is eligible, and every disposition is ALREADY_RELEASED. A single
    /// skipped entry, such as an unrecorded download, returns false, while an empty disposition
    /// list returns true.
    /// </summary>
    internal static bool IsSettledForArchive(string root, string id, string activePointer)
    {
        Dictionary<string,object> result = Evaluate(root, id, null, true, null, null, null, activePointer);
        if ((long)result["failed"] != 0L || (long)result["unknown"] != 0L || (long)result["eligible"] != 0L) { return false; }
        foreach (object value in (List<object>)result["files"])
        {
            if ((string)((Dictionary<string,object>)value)["code"] != "ALREADY_RELEASED") { return false; }
        }
        return true;
    }
    internal static List<Dictionary<string,object>> InspectRecovery(string root)
    {
        return InspectRecoveryWithDiagnostic(root, null);
    }
    /// <summary>
    /// Finds terminal attempts that still hold material to retire and returns one admission row for
    /// each. Once any attempt has a store, every failure is wrapped in
    /// RETENTION_RECOVERY_ADMISSION_UNKNOWN. Before that, failures produce an empty list.
    /// </summary>
    internal static List<Dictionary<string,object>> InspectRecoveryWithDiagnostic(string root, Action<string> diagnostic)
    {
        List<Dictionary<string,object>> result = new List<Dictionary<string,object>>();
        bool materialPresent = false;
        try
        {
            if (!Directory.Exists(root)) { return result; }
            GenerationTransactionNamespaceInspection scan = GenerationJournal.InspectTransactionNamespace(root);
            List<string> candidates = new List<string>();
            foreach (string attempt in scan.Attempts)
            {
                // File.GetAttributes also succeeds for directories, so any existing entry at the
                // store path counts. Errors other than not-found also mark material as present and
                // propagate.
                try { File.GetAttributes(Path.Combine(attempt, DirectoryName)); materialPresent = true; candidates.Add(attempt); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                catch { materialPresent = true; throw; }
            }
            if (!materialPresent) { return result; }
            // Material exists, so the transaction namespace must be intact and complete before
            // anything is admitted.
            if (scan.Corrupt || scan.Retryable || !scan.Exists) { throw new InvalidDataException("RETENTION_CLOSED_NAMESPACE_REQUIRED"); }
            GenerationStagedText activeText;
            bool activePresent = GenerationDurableFile.TryReadImmutableText(Path.Combine(root, "install", "active-generation.json"), out activeText);
            // A pointer file with an empty payload is rejected, keeping the empty string to mean
            // that no active pointer exists.
            if (activePresent && string.IsNullOrEmpty(activeText.Payload)) { throw new InvalidDataException("RETENTION_ACTIVE_AUTHORITY_EMPTY"); }
            string activePayload = activePresent ? activeText.Payload : "";
            foreach (string attempt in candidates)
            {
                GenerationAttemptInspection journal = GenerationJournal.Inspect(attempt);
                if (journal.Corrupt || journal.Retryable || !journal.Terminal) { throw new InvalidDataException("RETENTION_CLOSED_HISTORY_REQUIRED"); }
                string id = Path.GetFileName(attempt);
                // Read-only evaluation of each attempt against the pointer captured once for all
                // of them, so every admission shares one pointer.
                Dictionary<string,object> admission = Evaluate(root, id, null, true, null, null, null, activePayload);
                if ((long)admission["failed"] != 0L)
                {
                    // The diagnostic fires only for an id of the expected form, since the id goes
                    // into the diagnostic text.
                    if (diagnostic != null && Regex.IsMatch(id, "^[0-9a-f]{32}$"))
                    {
                        string diagnosticCode = "MATERIAL_PROOF_UNAVAILABLE";
                        foreach (Dictionary<string,object> disposition in (List<object>)admission["files"])
                        {
                            if ((string)disposition["status"] != "failed") { continue; }
                            // Only the first failed disposition is examined. An optional
                            // exception-type prefix is dropped and one of the listed code families
                            // is kept. For example,
                            // InvalidDataException:RETENTION_TERMINAL_CHANGED yields
                            // RETENTION_TERMINAL_CHANGED, and any other shape leaves
                            // MATERIAL_PROOF_UNAVAILABLE.
                            System.Text.RegularExpressions.Match code = System.Text.RegularExpressions.Regex.Match((string)disposition["code"], "^(?:[A-Za-z]+Exception:)?((?:RETENTION|ROLLBACK|LAUNCHER_POINTER|PUBLISH_INTENT|INTENDED_STAGED_TEXT|STAGED_TEXT)_[A-Z0-9_]{1,88})(?::|$)");
                            if (code.Success) { diagnosticCode = code.Groups[1].Value; }
                            break;
                        }
                        diagnostic("RETENTION_RECOVERY_DETAIL attempt=" + id + " reason=" + diagnosticCode);
                    }
                    throw new InvalidDataException("RETENTION_EXISTING_RECOVERY_UNREADABLE");
                }
                // Only attempts with eligible or unknown files are admitted. The row is the
                // binding plus the terminal receipt hash and pointer, which Evaluate later
                // rebuilds and compares.
                if ((long)admission["eligible"] != 0L || (long)admission["unknown"] != 0L)
                {
                    Dictionary<string,object> row = Binding(root, id);
                    row["terminalReceiptSha256"] = journal.LastReceiptSha256;
                    row["activePointerPayload"] = activePayload;
                    row["materialLifetime"] = "closed_private_material_v1";
                    result.Add(row);
                }
            }
        }
        catch (Exception error) { if (materialPresent) { throw new InvalidDataException("RETENTION_RECOVERY_ADMISSION_UNKNOWN", error); } result.Clear(); }
        return result;
    }
    /// <summary>
    /// The pointer must be present as a string. The empty string means no active generation existed
    /// at inspection time.
    /// </summary>
    private static string RecoveryPointer(Dictionary<string,object> admission)
    {
        object pointer;
        if (!admission.TryGetValue("activePointerPayload", out pointer) || !(pointer is string)) { throw new InvalidDataException("RETENTION_RECOVERY_POINTER_REQUIRED"); }
        return (string)pointer;
    }
    /// <summary>
    /// Every admission must carry the same pointer, and the method returns true only when that
    /// shared pointer is empty. An empty list returns false.
    /// </summary>
    internal static bool IsAbsentAuthorityRecovery(List<Dictionary<string,object>> admissions)
    {
        if (admissions.Count == 0) { return false; }
        string pointer = RecoveryPointer(admissions[0]);
        foreach (Dictionary<string,object> admission in admissions) { if (!string.Equals(pointer, RecoveryPointer(admission), StringComparison.Ordinal)) { throw new InvalidDataException("RETENTION_RECOVERY_POINTER_AMBIGUOUS"); } }
        return pointer.Length == 0;
    }
    /// <summary>
    /// The field must exist, be a string and be empty. A missing key or a non-string value fails
    /// just like a non-empty one.
    /// </summary>
    private static void RequireEmptyAuthorityField(Dictionary<string,object> row, string key)
    {
        object value;
        if (!row.TryGetValue(key, out value) || !(value is string) || ((string)value).Length != 0) { throw new InvalidDataException("RETENTION_ABSENT_AUTHORITY_FIELD_INVALID:" + key); }
    }
    /// <summary>
    /// Proves that no generation is active now: the authority check must answer
    /// NO_ACTIVE_GENERATION, no orphaned program payload may exist, and neither the active pointer
    /// file nor the install receipt may be readable.
    /// </summary>
    private static void RequireAbsentCurrentAuthority(string root, bool verifyEveryFile)
    {
        GenerationAuthorityDecision decision = GenerationAuthority.InspectMaterialRetentionTarget(root, "", verifyEveryFile);
        if (!decision.Allowed || decision.Code != "NO_ACTIVE_GENERATION" || !GenerationPath.TerminalHistoryHasNoOrphanProgramPayload(root)) { throw new InvalidDataException("RETENTION_ABSENT_AUTHORITY_CHANGED"); }
        GenerationStagedText stale;
        if (GenerationDurableFile.TryReadImmutableText(Path.Combine(root, "install", "active-generation.json"), out stale) || GenerationDurableFile.TryReadImmutableText(Path.Combine(root, "install", "receipt.json"), out stale)) { throw new InvalidDataException("RETENTION_ABSENT_AUTHORITY_CHANGED"); }
    }
    /// <summary>
    /// For an empty pointer, the attempt must have ended ROLLED_BACK directly after ABORT_INTENT.
    /// No receipt may carry an old pointer, or reach publication, install receipt, rollback or
    /// system-integration states, or a launcher switch intent. The first receipt's initial
    /// authority fields and the last receipt's active pointer hash must all be empty.
    /// </summary>
    private static void RequireAbsentOriginalAuthority(GenerationAttemptInspection journal)
    {
        if (journal.LastState != "ROLLED_BACK" || journal.Receipts.Count < 2 || GenerationJson.String(journal.Receipts[journal.Receipts.Count - 2], "state", true) != "ABORT_INTENT") { throw new InvalidDataException("RETENTION_ABSENT_ROLLBACK_PROOF_REQUIRED"); }
        foreach (Dictionary<string,object> receipt in journal.Receipts)
        {
            RequireEmptyAuthorityField(receipt, "oldPointerPayload"); RequireEmptyAuthorityField(receipt, "oldPointerSha256");
            string state = GenerationJson.String(receipt, "state", true);
            if (state == "PUBLISH_INTENT" || state == "PUBLISHED" || state == "INSTALL_RECEIPT_INTENT" || state == "INSTALL_RECEIPT_READY" || state == "ROLLBACK_INTENT" || state == "SYSTEM_INTEGRATION_INTENT" || state == "SYSTEM_INTEGRATION_STEP_READY" || GenerationLauncherPointerSwitch.HasIntent(GenerationJson.Object(receipt, "objects"))) { throw new InvalidDataException("RETENTION_ABSENT_PUBLICATION_OR_INTEGRATION_INTENT"); }
        }
        Dictionary<string,object> objects = GenerationJson.Object(journal.Receipts[0], "objects");
        foreach (string key in new string[] {"initialOldPointerIdentity", "initialOldInstallReceiptPayload", "initialOldInstallReceiptSha256", "initialOldInstallReceiptIdentity", "initialOldLauncherRelativePath", "initialOldLauncherSha256", "initialOldLauncherIdentity"}) { RequireEmptyAuthorityField(objects, key); }
        RequireEmptyAuthorityField(GenerationJson.Object(journal.LastReceipt, "objects"), "activePointerSha256");
    }
    /// <summary>
    /// A cheap probe that reports whether any attempt has a store. A damaged namespace or any
    /// exception counts as false.
    /// </summary>
    internal static bool HasPossibleRecovery(string root)
    {
        try
        {
            if (!Directory.Exists(root)) { return false; }
            GenerationTransactionNamespaceInspection scan = GenerationJournal.InspectTransactionNamespace(root);
            if (scan.Corrupt || scan.Retryable) { return false; }
            foreach (string attempt in scan.Attempts) { if (Directory.Exists(Path.Combine(attempt, DirectoryName))) { return true; } }
        }
        catch { }
        return false;
    }
    /// <summary>
    /// Replays admissions under one root lease, after a live-process probe and a full authority
    /// check with verifyEveryFile true. The first admission whose pointer differs, or whose
    /// evaluation leaves failed or unknown files, throws and stops the remaining admissions.
    /// </summary>
    internal static void RecoverBeforePayload(string root, List<Dictionary<string,object>> admissions, Action<string> log, Func<string> liveProcessProbe)
    {
        if (admissions.Count == 0) { return; }
        List<IDisposable> held = new List<IDisposable>();
        try
        {
            PinDirectory(root, held);
            using (GenerationRootLease lease = GenerationRootLease.Acquire(root))
            {
                // The probe returns null only when no target process is running, so a missing
                // probe or any non-null answer blocks recovery.
                if (liveProcessProbe == null || liveProcessProbe() != null) { throw new InvalidDataException("RETENTION_TARGET_PROCESS_PRESENT_OR_UNKNOWN"); }
                string pointer = RecoveryPointer(admissions[0]);
                if (pointer.Length == 0) { RequireAbsentCurrentAuthority(root, true); }
                else if (!GenerationAuthority.InspectMaterialRetentionTarget(root, pointer, true).Allowed) { throw new InvalidDataException("RETENTION_INSTALLED_AUTHORITY_CHANGED"); }
                foreach (Dictionary<string,object> admission in admissions)
                {
                    if (!string.Equals(pointer, RecoveryPointer(admission), StringComparison.Ordinal)) { throw new InvalidDataException("RETENTION_RECOVERY_POINTER_AMBIGUOUS"); }
                    string id = GenerationJson.String(admission, "attemptId", true);
                    Dictionary<string,object> result = Evaluate(root, id, null, false, admission, liveProcessProbe, lease);
                    if (log != null) { log("TRANSACTION_MATERIAL_RECOVERY:" + id + MaterialSpaceLog(result)); }
                    if ((long)result["failed"] != 0L || (long)result["unknown"] != 0L) { throw new InvalidDataException("RETENTION_RECOVERY_INCOMPLETE"); }
                }
            }
        }
        finally { Close(held); }
    }
    /// <summary>
    /// Does the work for clean, preview and recovery. It pins the attempt, checks the terminal
    /// journal and authority, and validates partial records before deleting anything. It then
    /// deletes archive and package files named by receipts, cleans partials, and reports leftovers
    /// it does not own. Any exception other than cancellation ends as a single failed disposition
    /// with an empty path, so callers read failures from the result, never from an exception.
    /// </summary>
    private static Dictionary<string,object> Evaluate(string root, string attemptId, Action<string> observer, bool preview, Dictionary<string,object> admission, Func<string> liveProcessProbe, GenerationRootLease admittedLease = null, string closedMaterialPointer = null)
    {
        // Every counter starts as a boxed long so Count and the casts can unbox it.
        // physicalReleasedBytes stays null unless the run ends with nothing failed or unknown.
        Dictionary<string,object> result = Map("schemaVersion", 1, "attemptId", attemptId, "status", "DEFERRED", "releasedBytes", 0L, "released", 0L,
            "skipped", 0L, "failed", 0L, "unknown", 0L, "eligible", 0L, "physicalReleasedBytes", null, "confirmedPhysicalBytes", 0L, "physicalUnknownFiles", 0L, "files", new List<object>());
        List<IDisposable> held = new List<IDisposable>();
        try
        {
            root = GenerationPath.RequirePlainDirectory(root);
            string attempt = Attempt(root, attemptId); PinDirectory(attempt, held);
            // Preview runs and runs given an admitted lease take no lease of their own. A using
            // block over null is valid C# and disposes nothing.
            using (preview || admittedLease != null ? null : GenerationRootLease.Acquire(root))
            {
                if (admittedLease != null) { admittedLease.RequireHeld(root); }
                // An admission must rebuild to the same canonical row, which proves the root and
                // attempt identities have not changed since inspection.
                if (admission != null)
                {
                    Dictionary<string,object> expected = Binding(root, attemptId);
                    expected["terminalReceiptSha256"] = admission["terminalReceiptSha256"];
                    expected["activePointerPayload"] = admission["activePointerPayload"];
                    expected["materialLifetime"] = "closed_private_material_v1";
                    if (GenerationJson.Canonical(expected) != GenerationJson.Canonical(admission)) { throw new InvalidDataException("RETENTION_ADMISSION_IDENTITY_CHANGED"); }
                    if (liveProcessProbe == null || liveProcessProbe() != null) { throw new InvalidDataException("RETENTION_TARGET_PROCESS_PRESENT_OR_UNKNOWN"); }
                    closedMaterialPointer = (string)admission["activePointerPayload"];
                }
                string transitions = Path.Combine(attempt, "transitions"); held.Add(GenerationFileIdentity.OpenPinnedDirectory(transitions));
                // Each transition file is held under a read lease until the finally block, so the
                // journal inspected next is read while these leases are held.
                foreach (string transition in Directory.GetFiles(transitions)) { string identity; held.Add(GenerationFileIdentity.OpenImmutableReadLease(transition, out identity)); }
                GenerationAttemptInspection journal = GenerationJournal.Inspect(attempt);
                if (journal.Corrupt || journal.Retryable || !journal.Terminal) { throw new InvalidDataException("RETENTION_TERMINAL_AUTHORITY_REQUIRED"); }
                if (admission != null && !string.Equals(journal.LastReceiptSha256, (string)admission["terminalReceiptSha256"], StringComparison.Ordinal)) { throw new InvalidDataException("RETENTION_TERMINAL_CHANGED"); }
                object repair;
                // repairRequired, when present, must be the boolean false. True or any other type
                // blocks retention.
                if (GenerationJson.Object(journal.LastReceipt, "objects").TryGetValue("repairRequired", out repair)) { if (!(repair is bool) || (bool)repair) { throw new InvalidDataException("RETENTION_SYSTEM_REPAIR_UNRESOLVED"); } }
                // A pointer, given by an admission or by a caller, switches to proving the closed
                // history against that authority. Without one, the exact attempt outcome must be
                // known.
                if (closedMaterialPointer != null)
                {
                    GenerationAuthorityDecision current = null;
                    if (closedMaterialPointer.Length == 0) { RequireAbsentCurrentAuthority(root, false); RequireAbsentOriginalAuthority(journal); }
                    else
                    {
                        current = GenerationAuthority.InspectMaterialRetentionTarget(root, closedMaterialPointer, false);
                        if (!current.Allowed) { throw new InvalidDataException("RETENTION_INSTALLED_AUTHORITY_CHANGED"); }
                    }
                    RequireClosedMaterialHistory(root, journal, current);
                }
                else if (GenerationRecovery.VerifyExactAttemptOutcome(root, attemptId, true, !preview && admittedLease == null) == GenerationExactAttemptOutcome.Unknown) { throw new InvalidDataException("RETENTION_EXACT_OUTCOME_UNKNOWN"); }
                GenerationRollbackSlot.ValidateNamespace(root);
                // The store is created only by a non-preview run with no admission. Preview and
                // recovery require it to exist already.
                string store = Store(root, attemptId, held, !preview && admission == null);
                // Checks every partial record up front, so a bad partial record fails the whole
                // evaluation before any deletion.
                ReadPartials(root, attemptId, store, journal);
                HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Dictionary<string,object> receipt in journal.Receipts)
                {
                    string state = GenerationJson.String(receipt, "state", true); Dictionary<string,object> objects = GenerationJson.Object(receipt, "objects"); string sha = GenerationHash.Text(GenerationJson.Canonical(receipt));
                    if (state == "PACKAGE_ARCHIVE_READY")
                    {
                        string relative = GenerationJson.String(objects, "archiveRelativePath", true); string downloads = "install/transactions/" + attemptId + "/downloads/";
                        // An archive must sit directly inside this attempt's downloads directory.
                        // Any deeper path is rejected.
                        if (!relative.StartsWith(downloads, StringComparison.Ordinal) || relative.Substring(downloads.Length).Contains("/")) { throw new InvalidDataException("RETENTION_ARCHIVE_PATH_INVALID"); }
                        known.Add(GenerationPath.UnderRoot(root, relative));
                        string recordPath = Path.Combine(store, "archive-" + Key(relative) + ".json");
                        // An archive without an ownership record is not proven to belong here, so
                        // it is kept and reported as skipped.
                        if (!GenerationPath.RequirePlainFileOrAbsent(recordPath)) { Note(result, "skipped", "NO_ARCHIVE_OWNERSHIP", relative, 0L); continue; }
                        Dictionary<string,object> record = Read(recordPath);
                        Dictionary<string,object> wanted = Binding(root, attemptId); wanted["recordKind"] = "transaction_archive_ownership"; wanted["relativePath"] = relative;
                        // The file identity comes from the record, but the byte count and hash
                        // come from the receipt, so the ownership record must agree with the
                        // journal.
                        wanted["fileIdentity"] = GenerationJson.String(record, "fileIdentity", true); wanted["bytes"] = long.Parse(GenerationJson.String(objects, "archiveBytes", true), CultureInfo.InvariantCulture);
                        wanted["sha256"] = GenerationJson.String(objects, "archiveSha256", true); wanted["receiptSha256"] = sha;
                        RequireRecord(recordPath, wanted);
                        // The container identity is captured now and checked inside DeleteRow
                        // after its parent chain is pinned, which detects a downloads directory
                        // replaced between the two calls.
                        string owner = Path.Combine(attempt, "downloads"); DeleteRow(root, attemptId, store, journal.LastReceiptSha256, sha, relative, (string)wanted["fileIdentity"], (long)wanted["bytes"], owner, GenerationFileIdentity.Capture(owner), result, observer, preview, (string)wanted["sha256"]);
                    }
                    else if (state == "PACKAGE_TREE_READY" && !objects.ContainsKey("componentReference"))
                    {
                        string unpack = GenerationPath.Relative(GenerationJson.String(objects, "unpackTo", true));
                        string expectedIdentity = GenerationJson.String(objects, "packageRootIdentity", true); string match = null;
                        // The package tree may sit in slot b or slot s. A slot with a changed
                        // identity is skipped, and two matching slots are ambiguous.
                        foreach (string slot in new string[] {"b", "s"})
                        {
                            string candidateRoot = Path.Combine(attempt, "candidate.tmp", slot); if (!Directory.Exists(candidateRoot)) { continue; }
                            string candidate = GenerationPath.UnderRoot(candidateRoot, unpack);
                            if (!Directory.Exists(candidate)) { continue; }
                            GenerationPath.RequirePlainDirectory(candidate);
                            if (!string.Equals(GenerationFileIdentity.Capture(candidate), expectedIdentity, StringComparison.OrdinalIgnoreCase)) { Note(result, "skipped", "CANDIDATE_IDENTITY_CHANGED", unpack, 0L); continue; }
                            if (match != null) { throw new InvalidDataException("RETENTION_PACKAGE_AMBIGUOUS"); }
                            match = candidate;
                        }
                        if (match == null) { continue; }
                        foreach (Dictionary<string,object> file in GenerationJson.Array(objects, "packageFileIdentities"))
                        {
                            // Joins the package-relative path under the matched tree, then strips
                            // the root to get the root-relative path DeleteRow expects.
                            string relative = GenerationPath.UnderRoot(match, GenerationJson.String(file, "relativePath", true)).Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace('\\', '/');
                            DeleteRow(root, attemptId, store, journal.LastReceiptSha256, sha, relative, GenerationJson.String(file, "fileIdentity", true), Convert.ToInt64(file["bytes"], CultureInfo.InvariantCulture), match, expectedIdentity, result, observer, preview, GenerationJson.String(file, "sha256", true));
                        }
                    }
                }
                // Partial cleanup runs after the receipt-driven deletions, and rechecks the
                // partial records before it deletes anything.
                CleanPartials(root, attemptId, store, journal, result, observer, preview);
                PinDirectory(Path.Combine(attempt, "downloads"), held);
                // Leftovers are sorted ordinally so dispositions come out in a stable order.
                // Entries not named by an archive receipt are reported but never deleted.
                string[] leftovers = Directory.GetFileSystemEntries(Path.Combine(attempt, "downloads")); Array.Sort(leftovers, StringComparer.Ordinal);
                foreach (string path in leftovers) { if (!known.Contains(path)) { Note(result, "skipped", "UNRECORDED_DOWNLOAD", "downloads/" + Path.GetFileName(path), 0L); } }
                string extract = Path.Combine(attempt, "extract");
                // Anything still in extract is retained and reported as one entry.
                if (Directory.Exists(extract)) { PinDirectory(extract, held); if (Directory.GetFileSystemEntries(extract).Length != 0) { Note(result, "skipped", "UNRECORDED_EXTRACT_RETAINED", "extract", 0L); } }
                result["status"] = preview ? "READ_ONLY_MATERIAL_ADMISSION" : "FINISHED_WITH_SEPARATE_DISPOSITIONS";
                // Physical bytes are reported only when nothing failed, nothing is unknown and no
                // file has unproven disk usage.
                if (!preview && (long)result["failed"] == 0L && (long)result["unknown"] == 0L && (long)result["physicalUnknownFiles"] == 0L) { result["physicalReleasedBytes"] = result["confirmedPhysicalBytes"]; }
                result["terminalReceiptSha256"] = journal.LastReceiptSha256;
                // A durable empty record is written only when there is an
                // actual retirement decision. Repeating recovery after every
                // disposition is already spent must not grow the closed store.
                bool alreadyRetiredEverything = (long)result["released"] == 0L && (long)result["failed"] == 0L && (long)result["unknown"] == 0L;
                // The check passes vacuously when the file list is empty. A single skipped
                // disposition, for example, makes a run record necessary.
                foreach (Dictionary<string,object> itemResult in (List<object>)result["files"]) { alreadyRetiredEverything = alreadyRetiredEverything && string.Equals((string)itemResult["code"], "ALREADY_RELEASED", StringComparison.Ordinal); }
                if (!preview && !alreadyRetiredEverything)
                {
                    Dictionary<string,object> run = Summary(result);
                    // The run record is named from the hash of its own summary, so an identical
                    // rerun maps to the same file and CreateOrRequire adds nothing.
                    CreateOrRequire(store, Path.Combine(store, "run-" + Key(GenerationJson.Canonical(run)) + ".json"), run);
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) { Note(result, "failed", error.GetType().Name + ":" + error.Message, "", 0L); }
        finally { Close(held); }
        return result;
    }
    /// <summary>
    /// Requires every receipt to carry the first receipt's old pointer payload and its hash, and
    /// checks that the initial authority fields come in consistent pairs. A committed attempt is
    /// then checked against the committed material, and a rolled-back one against how it was rolled
    /// back.
    /// </summary>
    internal static void RequireClosedMaterialHistory(string root, GenerationAttemptInspection journal, GenerationAuthorityDecision current)
    {
        Dictionary<string,object> first = journal.Receipts[0];
        string payload = GenerationJson.String(first, "oldPointerPayload", false);
        string pointerSha = payload.Length == 0 ? "" : GenerationHash.Text(payload);
        foreach (Dictionary<string,object> receipt in journal.Receipts)
        {
            if (GenerationJson.String(receipt, "oldPointerPayload", false) != payload || GenerationJson.String(receipt, "oldPointerSha256", false) != pointerSha) { throw new InvalidDataException("RETENTION_INITIAL_AUTHORITY_HISTORY_CHANGED"); }
        }
        Dictionary<string,object> objects = GenerationJson.Object(first, "objects");
        string installReceipt = GenerationJson.String(objects, "initialOldInstallReceiptPayload", false);
        // Pointer payload and install receipt payload are either both empty or both present. The
        // receipt hash must match its payload, and each identity must be present exactly when its
        // payload is.
        if ((payload.Length == 0) != (installReceipt.Length == 0) || GenerationJson.String(objects, "initialOldInstallReceiptSha256", false) != (installReceipt.Length == 0 ? "" : GenerationHash.Text(installReceipt)) || ((payload.Length == 0) != (GenerationJson.String(objects, "initialOldPointerIdentity", false).Length == 0)) || ((installReceipt.Length == 0) != (GenerationJson.String(objects, "initialOldInstallReceiptIdentity", false).Length == 0))) { throw new InvalidDataException("RETENTION_INITIAL_AUTHORITY_PAIR_INVALID"); }
        if (payload.Length > 0) { GenerationInstallReceipt.VerifyPayload(GenerationJson.ParseObject(payload), installReceipt); }
        if (journal.LastState == "COMMITTED") { GenerationAuthority.VerifyHistoricalCommittedMaterial(root, journal); return; }
        // Anything other than COMMITTED must be ROLLED_BACK with at least two receipts and no
        // system-integration intent history.
        if (journal.LastState != "ROLLED_BACK" || journal.Receipts.Count < 2 || GenerationSystemIntegrationProtocol.HasIntentHistory(journal)) { throw new InvalidDataException("RETENTION_ROLLBACK_LIFETIME_UNKNOWN"); }
        Dictionary<string,object> last = GenerationJson.Object(journal.LastReceipt, "objects");
        string oldPayload = GenerationJson.String(journal.LastReceipt, "oldPointerPayload", false); string oldSha = oldPayload.Length == 0 ? "" : GenerationHash.Text(oldPayload);
        // The last receipt must show the active pointer restored to the old pointer's hash. Both
        // values are empty when there was no old pointer.
        if (!last.ContainsKey("activePointerSha256") || GenerationJson.String(journal.LastReceipt, "oldPointerSha256", false) != oldSha || GenerationJson.String(last, "activePointerSha256", false) != oldSha) { throw new InvalidDataException("RETENTION_ROLLBACK_POINTER_PROOF_INVALID"); }
        string predecessor = GenerationJson.String(journal.Receipts[journal.Receipts.Count - 2], "state", true);
        // After a ROLLBACK_INTENT, the publication rollback is checked against the current
        // authority decision, which is null when the pointer is empty.
        if (predecessor == "ROLLBACK_INTENT") { GenerationRecovery.VerifyClosedPublicationRollback(root, journal, current); return; }
        // After an ABORT_INTENT, nothing may have been published or have started a rollback, and
        // no publish intent may carry a launcher switch.
        if (predecessor != "ABORT_INTENT") { throw new InvalidDataException("RETENTION_ROLLBACK_RESTORATION_UNKNOWN"); }
        foreach (Dictionary<string,object> receipt in journal.Receipts)
        {
            string state = GenerationJson.String(receipt, "state", true);
            if (state == "PUBLISHED" || state == "INSTALL_RECEIPT_INTENT" || state == "ROLLBACK_INTENT") { throw new InvalidDataException("RETENTION_ROLLBACK_RESTORATION_UNKNOWN"); }
            if (state == "PUBLISH_INTENT" && GenerationLauncherPointerSwitch.HasIntent(GenerationJson.Object(receipt, "objects"))) { throw new InvalidDataException("RETENTION_ROLLBACK_LAUNCHER_RESTORATION_UNKNOWN"); }
        }
    }
    /// <summary>
    /// Callbacks used while one package is extracting, expected in the order StageCreated,
    /// FileCreated and FileFlushed for each file, then BeforeMove. Each one first requires the root
    /// lease. The first failure disables all later callbacks and logs the error type, so extraction
    /// goes on without ownership records and ReadPartials later decides what the recorded set
    /// proves.
    /// </summary>
    internal sealed class PartialExtraction
    {
        /// <summary>
        /// Used both as the per-stage entry limit and in ReadPartials' bound on the total record
        /// count.
        /// </summary>
        internal const int MaximumEntries = 16384;
        private readonly string root, id, package, unpack; private readonly GenerationRootLease lease;
        private readonly Action<string> log;
        /// <summary>
        /// stageRow and stage are set only by a successful StageCreated, and later callbacks
        /// require stageRow. ownedCount counts FileCreated calls against entryCount.
        /// </summary>
        private Dictionary<string,object> stageRow; private string store, stage; private int ownedCount; private bool disabled;
        internal PartialExtraction(string root, string id, GenerationRootLease lease, GenerationPackagePlan package, Action<string> log)
        {
            this.root = root; this.id = id; this.lease = lease; this.package = package.Id; this.unpack = GenerationPath.Relative(package.UnpackTo).Replace('\\', '/'); this.log = log;
        }
        /// <summary>
        /// A failure sets disabled, which turns every later call into a no-op.
        /// </summary>
        private void Optional(Action action)
        {
            if (disabled) { return; }
            try { lease.RequireHeld(root); action(); } catch (Exception error) { disabled = true; if (log != null) { log("PARTIAL_EXTRACT_OWNERSHIP_UNAVAILABLE:" + error.GetType().Name); } }
        }
        /// <summary>
        /// The path must be exactly this attempt's extract/&lt;package&gt; directory, and the
        /// journal must still be non-terminal. Exactly one archive receipt must exist for the
        /// package. The stage record also fixes the candidate path under slot b and the declared
        /// entry count.
        /// </summary>
        public void StageCreated(string path, int entryCount)
        {
            Optional(delegate
            {
                if (entryCount < 0 || entryCount > MaximumEntries) { throw new InvalidDataException("PARTIAL_ENTRY_BOUND"); }
                string relative = "install/transactions/" + id + "/extract/" + package; stage = GenerationPath.UnderRoot(root, relative);
                if (!string.Equals(stage, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("PARTIAL_STAGE_SCOPE"); }
                GenerationPath.RequirePlainDirectory(stage);
                GenerationAttemptInspection journal = GenerationJournal.Inspect(Attempt(root, id));
                if (journal.Corrupt || journal.Retryable || journal.Terminal) { throw new InvalidDataException("PARTIAL_ACTIVE_TRANSACTION_REQUIRED"); }
                string archiveSha = ArchiveReceipt(journal, package);
                stageRow = Binding(root, id); stageRow["recordKind"] = "partial_extract_stage_v1"; stageRow["packageId"] = package; stageRow["archiveReceiptSha256"] = archiveSha;
                stageRow["stageRelativePath"] = relative; stageRow["stageIdentity"] = GenerationFileIdentity.Capture(stage);
                stageRow["candidateRelativePath"] = "install/transactions/" + id + "/candidate.tmp/b/" + unpack; stageRow["entryCount"] = entryCount;
                List<IDisposable> held = new List<IDisposable>();
                try { store = Store(root, id, held); CreateOrRequire(store, Path.Combine(store, "part-stage-" + Key(package) + ".json"), stageRow); } finally { Close(held); }
            });
        }
        /// <summary>
        /// Records a newly created, still empty file under the stage. A call after the stage's
        /// entryCount files are recorded, or a negative declared size, throws and disables the
        /// remaining callbacks.
        /// </summary>
        public void FileCreated(string path, FileStream stream, long declaredBytes)
        {
            Optional(delegate
            {
                if (stageRow == null || declaredBytes < 0L || ++ownedCount > Convert.ToInt32(stageRow["entryCount"], CultureInfo.InvariantCulture)) { throw new InvalidDataException("PARTIAL_FILE_BOUND"); }
                if (stream.Length != 0L) { throw new InvalidDataException("PARTIAL_INITIAL_FILE_NOT_EMPTY"); }
                // Takes the text after the stage path and separator. The check on the next line
                // confirms that this text rejoins to the same full path.
                string relative = GenerationPath.Relative(path.Substring(stage.Length + 1)).Replace('\\', '/');
                if (!string.Equals(GenerationPath.UnderRoot(stage, relative), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("PARTIAL_FILE_SCOPE"); }
                Dictionary<string,object> row = PartialFile(stageRow, relative, GenerationFileIdentity.RequireSingleLinkRegularFileHandle(stream, path), declaredBytes);
                List<IDisposable> held = new List<IDisposable>();
                // Store is called only to pin and check the directories. The record goes into the
                // store path saved by StageCreated.
                try { Store(root, id, held, false); CreateOrRequire(store, Path.Combine(store, "part-file-" + Key(package + "/" + relative) + ".json"), row); } finally { Close(held); }
            });
        }
        public void FileFlushed(string path, FileStream stream, long declaredBytes)
        {
            Optional(delegate
            {
                // The stream still owns its length accounting here. Do not ask
                // the filesystem to stat this open path synchronously per file.
                if (stageRow == null || stream.Length != declaredBytes) { throw new InvalidDataException("PARTIAL_FLUSH_LENGTH"); }
                // The flush record is written only if the file record still matches, which also
                // proves the handle's identity is the one recorded at creation.
                string relative = GenerationPath.Relative(path.Substring(stage.Length + 1)).Replace('\\', '/');
                Dictionary<string,object> file = PartialFile(stageRow, relative, GenerationFileIdentity.RequireSingleLinkRegularFileHandle(stream, path), declaredBytes);
                string key = Key(package + "/" + relative); List<IDisposable> held = new List<IDisposable>();
                try { Store(root, id, held, false); RequireRecord(Path.Combine(store, "part-file-" + key + ".json"), file); CreateOrRequire(store, Path.Combine(store, "part-flush-" + key + ".json"), PartialFlush(file)); } finally { Close(held); }
            });
        }
        /// <summary>
        /// The destination must be the candidate path fixed at stage creation, and the stage
        /// directory must keep its recorded identity. ReadPartials later requires every file to be
        /// flushed once this move record exists.
        /// </summary>
        public void BeforeMove(string destination)
        {
            Optional(delegate
            {
                if (stageRow == null || !string.Equals(GenerationPath.UnderRoot(root, (string)stageRow["candidateRelativePath"]), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase) || GenerationFileIdentity.Capture(stage) != (string)stageRow["stageIdentity"]) { throw new InvalidDataException("PARTIAL_MOVE_SCOPE"); }
                List<IDisposable> held = new List<IDisposable>();
                try { Store(root, id, held, false); CreateOrRequire(store, Path.Combine(store, "part-move-" + Key(package) + ".json"), PartialMove(stageRow)); } finally { Close(held); }
            });
        }
    }
    /// <summary>
    /// One validated partial file. Flushed and Moved say whether a flush record and the package
    /// move record exist.
    /// </summary>
    private sealed class PartialRow { internal Dictionary<string,object> Stage; internal Dictionary<string,object> File; internal string Path, Key; internal bool Flushed, Moved; }
}
