/*
 * Checks and writes an on-disk journal of transaction transitions, kept as one directory per
 * attempt. InspectTransactionNamespace lists the attempt directories under install/transactions.
 * Inspect checks one attempt's layout, then walks its numbered receipts in order: canonical JSON,
 * self digest, schema, hash chain and allowed state transition. Append writes the next receipt as
 * a pending temp file and renames it into place. CommonFrom rebuilds Append's shared fields from a
 * receipt. A leftover pending file is reported by Inspect and moved aside by
 * QuarantinePendingForRecovery. MarkCorrupt leaves a marker that makes every later Inspect return
 * TXN_CORRUPT_BLOCKED.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
static class GenerationJournal {
    /// <summary>
    /// Final receipt names are a six-digit sequence number, a dash, an upper-case state token and
    /// ".json". For example, "000003-BOOTSTRAP_READY.json" yields seq 3 and state BOOTSTRAP_READY.
    /// The pattern accepts tokens outside AllowedStates; Inspect rejects those later as
    /// RECEIPT_UNKNOWN_STATE.
    /// </summary>
    static readonly Regex ReceiptName = new Regex(@"^([0-9]{6})-([A-Z][A-Z0-9_]*)\.json$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A pending name is a final receipt name followed by ".pending-" and 32 lower-case hex digits.
    /// This is the shape Append gives its temp file through Guid.ToString("N").
    /// </summary>
    static readonly Regex PendingReceiptName = new Regex(@"^([0-9]{6})-([A-Z][A-Z0-9_]*)\.json\.pending-[0-9a-f]{32}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Attempt directory names must be exactly 32 lower-case hex digits.
    /// </summary>
    static readonly Regex AttemptName = new Regex(@"^[0-9a-f]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the names QuarantinePendingForRecovery gives to moved files, e.g. "pending-000004-"
    /// plus 32 hex digits plus ".bin".
    /// </summary>
    static readonly Regex OrphanedPendingName = new Regex(@"^pending-[0-9]{6}-[0-9a-f]{32}\.bin$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// These are the only names allowed directly inside an attempt directory. The value tells
    /// whether the entry must be a directory (true) or a plain file (false). InspectAttemptRoot
    /// fails on any other name or on the wrong kind.
    /// </summary>
    static readonly Dictionary<string, bool> AttemptRootEntries = new Dictionary<string, bool>(StringComparer.Ordinal) {
        {"transitions",true},{"downloads",true},{"extract",true},{"candidate.tmp",true},{"private-staging",true},
        {"orphaned-pending",true},{"active-generation.before.json",false},{"install-receipt.before.json",false},
        {"CORRUPT_BLOCKED.json",false}
    };
    /// <summary>
    /// Every state a receipt may carry, in its file name or payload. IsAllowedTransition sets the
    /// order in which they may follow each other.
    /// </summary>
    static readonly HashSet<string> AllowedStates = new HashSet<string>(StringComparer.Ordinal) {
        "PREPARING","BOOTSTRAP_CREATE_INTENT","BOOTSTRAP_READY","RECOVERY_COORDINATOR_CREATE_INTENT","RECOVERY_COORDINATOR_READY",
        "ROLLBACK_POINTER_CREATE_INTENT","ROLLBACK_POINTER_READY","PACKAGE_ARCHIVE_READY",
        "PACKAGE_TREE_READY","CANDIDATE_NAME_INTENT","CANDIDATE_NAMED","VERSION_RENAME_INTENT",
        "CANDIDATE_READY","PUBLISH_INTENT","PUBLISHED","INSTALL_RECEIPT_INTENT","INSTALL_RECEIPT_READY",
        "SYSTEM_INTEGRATION_INTENT","SYSTEM_INTEGRATION_STEP_READY","COMMITTED","ABORT_INTENT","ROLLBACK_INTENT","ROLLED_BACK"
    };
    /// <summary>
    /// When the last receipt is in one of these states, Inspect reports the attempt as Terminal.
    /// </summary>
    static readonly HashSet<string> TerminalStates = new HashSet<string>(StringComparer.Ordinal) {"COMMITTED","ROLLED_BACK"};

    /// <summary>
    /// NormalizeRoot runs outside the try, so anything it throws reaches the caller instead of
    /// becoming a Corrupt or Retryable result.
    /// </summary>
    public static GenerationTransactionNamespaceInspection InspectTransactionNamespace(string root) {
        GenerationTransactionNamespaceInspection result = new GenerationTransactionNamespaceInspection();
        result.Code = "NO_TRANSACTIONS";
        string normalizedRoot = GenerationPath.NormalizeRoot(root);
        try {
            GenerationPath.RequirePlainDirectory(normalizedRoot);
            string install = Path.Combine(normalizedRoot, "install");
            FileAttributes installAttributes;
            // A missing install directory is not an error: the result stays NO_TRANSACTIONS with
            // Exists false.
            if (!TryGetAttributes(install, out installAttributes)) return result;
            // A reparse point or a plain file where the install directory should be counts as
            // corruption, not as absence.
            if ((installAttributes & FileAttributes.ReparsePoint) != 0 ||
                (installAttributes & FileAttributes.Directory) == 0) {
                return CorruptNamespace(result, "TXN_TRANSACTIONS_ROOT_INVALID");
            }
            GenerationPath.RequirePlainDirectory(install);
            string transactions = Path.Combine(install, "transactions");
            FileAttributes attributes;
            // A missing transactions directory also leaves NO_TRANSACTIONS. Exists is set only
            // once the path is found, even if it then turns out invalid.
            if (!TryGetAttributes(transactions, out attributes)) return result;
            result.Exists = true;
            if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) == 0) {
                return CorruptNamespace(result, "TXN_TRANSACTIONS_ROOT_INVALID");
            }
            GenerationPath.RequirePlainDirectory(transactions);
            string[] entries = Directory.GetFileSystemEntries(
                transactions, "*", SearchOption.TopDirectoryOnly);
            // Ordinal sorting makes Attempts come out in a fixed order and makes the first bad
            // entry, and so the reported code, the same on every run.
            Array.Sort(entries, StringComparer.Ordinal);
            foreach(string entry in entries) {
                string name = Path.GetFileName(entry);
                // No entry is skipped. One badly named file or directory fails the whole namespace
                // and leaves Attempts partly filled.
                if (!AttemptName.IsMatch(name ?? "")) return CorruptNamespace(result, "TXN_ATTEMPT_ID_INVALID");
                FileAttributes entryAttributes;
                // An attempt that vanishes between the listing and this attribute read is reported
                // as an invalid entry, not as a transient error.
                if (!TryGetAttributes(entry, out entryAttributes) ||
                    (entryAttributes & FileAttributes.ReparsePoint) != 0 ||
                    (entryAttributes & FileAttributes.Directory) == 0) {
                    return CorruptNamespace(result, "TXN_ATTEMPT_ENTRY_INVALID");
                }
                GenerationPath.RequirePlainDirectory(entry);
                result.Attempts.Add(entry);
            }
            result.Code="TRANSACTIONS_VALID";
            return result;
        } catch(UnauthorizedAccessException) { return RetryNamespace(result,"TRANSACTIONS_IO_TRANSIENT"); }
          catch(IOException) { return RetryNamespace(result,"TRANSACTIONS_IO_TRANSIENT"); }
          catch(InvalidDataException) { return CorruptNamespace(result, "TXN_TRANSACTIONS_ROOT_INVALID"); }
    }

    /// <summary>
    /// Each failure goes through Corrupt, StructuralCorrupt or Retry, so the caller can tell layout
    /// damage, content damage and passing I/O trouble apart. The first failure found decides the
    /// Code.
    /// </summary>
    public static GenerationAttemptInspection Inspect(string attemptDir) {
        GenerationAttemptInspection result = new GenerationAttemptInspection();
        // Path.GetFileName gives null for a null path. The ?? "" lets the regex reject that case
        // instead of throwing.
        result.Directory = attemptDir; result.AttemptId = Path.GetFileName(attemptDir);
        if (!AttemptName.IsMatch(result.AttemptId??"")) {
            return StructuralCorrupt(result,"TXN_ATTEMPT_ID_INVALID");
        }
        bool corruptMarkerPresent, transitionsPresent;
        string rootFailure;
        try {
            // The catch order is required by the language: the not-found exceptions derive from
            // IOException and must be caught first. Missing paths count as structural corruption;
            // access and other I/O errors are retryable.
            rootFailure=InspectAttemptRoot(attemptDir,out corruptMarkerPresent,out transitionsPresent);
        } catch(InvalidDataException) {
            return StructuralCorrupt(result,"TXN_ATTEMPT_ENTRY_INVALID");
        } catch(DirectoryNotFoundException) {
            return StructuralCorrupt(result,"TXN_ATTEMPT_ENTRY_INVALID");
        } catch(FileNotFoundException) {
            return StructuralCorrupt(result,"TXN_ATTEMPT_ENTRY_INVALID");
        } catch(UnauthorizedAccessException) {
            return Retry(result,"RECEIPT_IO_TRANSIENT");
        } catch(IOException) {
            return Retry(result,"RECEIPT_IO_TRANSIENT");
        }
        // InspectAttemptRoot signals failure with a non-empty code rather than an exception.
        // Structural is set only on these layout failures and never by Corrupt alone.
        if (!String.IsNullOrEmpty(rootFailure)) return StructuralCorrupt(result,rootFailure);
        // The marker is checked after the layout and before the transitions check. A blocked
        // attempt with a valid layout therefore reports TXN_CORRUPT_BLOCKED even when transitions
        // is missing.
        if (corruptMarkerPresent) return Corrupt(result, "TXN_CORRUPT_BLOCKED");
        string transitionDir = Path.Combine(attemptDir, "transitions");
        if (!transitionsPresent) return StructuralCorrupt(result,"TXN_ATTEMPT_ENTRY_INVALID");
        // Each tuple holds (sequence number, state from the file name, full path).
        List<Tuple<int,string,string>> files = new List<Tuple<int,string,string>>();
        List<Tuple<int,string,string>> pendingFiles = new List<Tuple<int,string,string>>();
        string[] entries;
        try { entries = Directory.GetFileSystemEntries(transitionDir, "*", SearchOption.TopDirectoryOnly); }
        catch(UnauthorizedAccessException) { return Retry(result,"RECEIPT_IO_TRANSIENT"); }
        catch(IOException) { return Retry(result,"RECEIPT_IO_TRANSIENT"); }
        // Every entry in transitions must be a plain file with a final or pending receipt name.
        // The first one that is not stops the scan.
        foreach(string entry in entries) {
            FileAttributes fileAttributes;
            // An entry that disappears after the listing means the journal changed under the
            // reader, so the attempt is treated as corrupt.
            try { fileAttributes = File.GetAttributes(entry); }
            catch(FileNotFoundException) { return Corrupt(result,"RECEIPT_OBJECT_CHANGED"); }
            catch(DirectoryNotFoundException) { return Corrupt(result,"RECEIPT_OBJECT_CHANGED"); }
            catch(UnauthorizedAccessException) { return Retry(result,"RECEIPT_IO_TRANSIENT"); }
            catch(IOException) { return Retry(result,"RECEIPT_IO_TRANSIENT"); }
            if ((fileAttributes & FileAttributes.ReparsePoint) != 0) return Corrupt(result, "RECEIPT_ENTRY_REPARSE_FORBIDDEN");
            if ((fileAttributes & FileAttributes.Directory) != 0) return Corrupt(result, "RECEIPT_ENTRY_DIRECTORY_FORBIDDEN");
            string fileName = Path.GetFileName(entry);
            Match match = ReceiptName.Match(fileName);
            if (match.Success) {
                // The regex allows exactly six digits, so the parse cannot fail or overflow; the
                // largest value is 999999.
                int seq = int.Parse(
                    match.Groups[1].Value, CultureInfo.InvariantCulture);
                files.Add(Tuple.Create(seq,match.Groups[2].Value,entry));
                continue;
            }
            Match pending = PendingReceiptName.Match(fileName);
            // A pending name with an unknown state falls through to RECEIPT_FILENAME_INVALID. A
            // final name with an unknown state is kept here and rejected later.
            if (pending.Success && AllowedStates.Contains(pending.Groups[2].Value)) {
                pendingFiles.Add(Tuple.Create(
                    int.Parse(pending.Groups[1].Value,CultureInfo.InvariantCulture),
                    pending.Groups[2].Value,entry));
                continue;
            }
            return Corrupt(result, "RECEIPT_FILENAME_INVALID");
        }
        // Sorting by seq and then by state puts duplicates next to each other. With
        // 000001-PREPARING, 000002-A and 000002-B, index 2 expects seq 3, finds 2 and reports a
        // gap or fork.
        files.Sort(delegate(Tuple<int,string,string> a, Tuple<int,string,string> b) {
            int c = a.Item1.CompareTo(b.Item1); if (c != 0) return c; return StringComparer.Ordinal.Compare(a.Item2, b.Item2);
        });
        // Having no final receipt is corruption even when a pending file exists.
        if (files.Count==0) return Corrupt(result,"RECEIPT_CHAIN_EMPTY");
        // At most one pending file is allowed, and its seq must be the final-receipt count plus
        // one. With three final receipts, only a 000004 pending name passes.
        if (pendingFiles.Count>1 || (pendingFiles.Count==1 && pendingFiles[0].Item1!=files.Count+1)) {
            return Corrupt(result,"RECEIPT_PENDING_TOPOLOGY_INVALID");
        }
        int fileCount = files.Count;
        // One slot per receipt index. Each worker writes only the indexes it claimed, so the
        // arrays need no lock. An error kind of "C" means corrupt, "R" means retry, and null means
        // parsed.
        string[] parsedRaws = new string[fileCount];
        Dictionary<string,object>[] parsedReceipts = new Dictionary<string,object>[fileCount];
        string[] parsedRawShas = new string[fileCount];
        string[] parsedErrKinds = new string[fileCount];
        string[] parsedErrCodes = new string[fileCount];
        // Parallel reading is used only when the seqs are exactly 1..n and every state is known.
        // Otherwise the sequential branch reports the precise first sequence or state error.
        bool parseDenseIds = true;
        for (int id=0;id<fileCount;id++) {
            if (files[id].Item1!=id+1 || !AllowedStates.Contains(files[id].Item2)) { parseDenseIds=false; break; }
        }
        // Chains of fewer than four receipts are read on the calling thread only.
        if (parseDenseIds && fileCount>=4) {
            int cursor = -1;
            // The worker count is between 2 and 8, limited by the processor count and never above
            // the file count. With 1 processor and 10 files: 2 workers. With 16 processors and 5
            // files: 5 workers.
            int workers = Math.Min(fileCount,Math.Max(2,Math.Min(8,Environment.ProcessorCount)));
            Thread[] threads = new Thread[workers];
            for (int t=0;t<workers;t++) {
                threads[t] = new Thread(new ThreadStart(delegate() {
                    UTF8Encoding utf8=new UTF8Encoding(false);
                    while (true) {
                        // The counter starts at -1, so the increments hand out 0, 1, 2, and so on.
                        // Each index goes to exactly one worker, and a worker stops once it draws
                        // an index past the end.
                        int idx=Interlocked.Increment(ref cursor);
                        if (idx>=fileCount) break;
                        Tuple<int,string,string> file=files[idx];
                        string raw;
                        try {
                            // CaptureImmutableFile runs before the read; its return value is not
                            // used here, only its exceptions. These map to the same codes as in
                            // the sequential branch.
                            GenerationFileIdentity.CaptureImmutableFile(file.Item3);
                            raw=File.ReadAllText(file.Item3,utf8);
                        } catch(FileNotFoundException) {
                            parsedErrKinds[idx]="C"; parsedErrCodes[idx]="RECEIPT_OBJECT_CHANGED"; continue;
                        } catch(DirectoryNotFoundException) {
                            parsedErrKinds[idx]="C"; parsedErrCodes[idx]="RECEIPT_OBJECT_CHANGED"; continue;
                        } catch(InvalidDataException exception) {
                            parsedErrKinds[idx]="C"; parsedErrCodes[idx]="RECEIPT_PARSE_FAILED:"+exception.GetType().Name; continue;
                        } catch(UnauthorizedAccessException) {
                            parsedErrKinds[idx]="R"; parsedErrCodes[idx]="RECEIPT_IO_TRANSIENT"; continue;
                        } catch(IOException) {
                            parsedErrKinds[idx]="R"; parsedErrCodes[idx]="RECEIPT_IO_TRANSIENT"; continue;
                        } catch(Exception exception) {
                            parsedErrKinds[idx]="C"; parsedErrCodes[idx]="RECEIPT_PARSE_FAILED:"+exception.GetType().Name; continue;
                        }
                        try {
                            Dictionary<string,object> receipt=GenerationJson.ParseObject(raw);
                            // The stored text must equal the canonical re-serialisation exactly.
                            // Any change in whitespace, key order or formatting fails, even when
                            // the parsed values are equal.
                            if (!String.Equals(raw,GenerationJson.Canonical(receipt),StringComparison.Ordinal)) {
                                parsedErrKinds[idx]="C"; parsedErrCodes[idx]="RECEIPT_NONCANONICAL_OR_TAMPERED"; continue;
                            }
                            // The self digest hashes the canonical payload without its own key.
                            // This mirrors Append, which computes it before adding
                            // receiptPayloadSha256. The hex comparison ignores case.
                            string recordedSelf=GenerationJson.String(receipt,"receiptPayloadSha256",true);
                            Dictionary<string,object> selfPayload=new Dictionary<string,object>(receipt);
                            selfPayload.Remove("receiptPayloadSha256");
                            if (!String.Equals(recordedSelf,GenerationHash.Text(GenerationJson.Canonical(selfPayload)),StringComparison.OrdinalIgnoreCase)) {
                                parsedErrKinds[idx]="C"; parsedErrCodes[idx]="RECEIPT_SELF_DIGEST_INVALID"; continue;
                            }
                            if (GenerationJson.Integer(receipt,"schemaVersion")!=1 ||
                                !String.Equals(GenerationJson.String(receipt,"recordKind",true),"generation_transaction_transition",StringComparison.Ordinal)) {
                                parsedErrKinds[idx]="C"; parsedErrCodes[idx]="RECEIPT_SCHEMA_INVALID"; continue;
                            }
                            // rawSha is the hash of the full stored text, self digest included. It
                            // is the value the next receipt must carry as previousReceiptSha256.
                            parsedRaws[idx]=raw; parsedReceipts[idx]=receipt; parsedRawShas[idx]=GenerationHash.Text(raw);
                        } catch(Exception exception) {
                            parsedErrKinds[idx]="C"; parsedErrCodes[idx]="RECEIPT_PARSE_FAILED:"+exception.GetType().Name;
                        }
                    }
                }));
                // Background threads cannot keep the process alive. The Join loop below still
                // waits for every one before any slot is read.
                threads[t].IsBackground=true;
                threads[t].Start();
            }
            for (int t=0;t<workers;t++) threads[t].Join();
        }
        // With an empty previousSha, the first receipt's previousReceiptSha256 must be empty. With
        // an empty previousState, IsAllowedTransition accepts only PREPARING first.
        string previousSha = "", previousState = "";
        for (int i=0;i<files.Count;i++) {
            Tuple<int,string,string> file = files[i]; int expected = i+1;
            // In the parallel case these two checks cannot fire, because parseDenseIds already
            // proved dense seqs and known states. They matter for the sequential branch.
            if (file.Item1 != expected) return Corrupt(result,"RECEIPT_SEQUENCE_GAP_OR_FORK");
            if (!AllowedStates.Contains(file.Item2)) return Corrupt(result,"RECEIPT_UNKNOWN_STATE");
            Dictionary<string,object> receipt;
            string rawSha;
            if (parseDenseIds && fileCount>=4) {
                // Worker results are checked in sequence order. The earliest bad receipt decides
                // the code, even if a later worker failed first in time.
                if (parsedErrKinds[i]=="C") return Corrupt(result,parsedErrCodes[i]);
                if (parsedErrKinds[i]=="R") return Retry(result,parsedErrCodes[i]);
                receipt=parsedReceipts[i]; rawSha=parsedRawShas[i];
                try {
                    // Chain rule: the payload's seq, state and attemptId must match the position,
                    // the file name and the directory name. previousReceiptSha256 must equal the
                    // hash of the previous receipt's full text.
                    if (GenerationJson.Integer(receipt,"seq")!=expected ||
                        !String.Equals(GenerationJson.String(receipt,"state",true),file.Item2,StringComparison.Ordinal) ||
                        !String.Equals(GenerationJson.String(receipt,"attemptId",true),result.AttemptId,StringComparison.Ordinal) ||
                        !String.Equals(GenerationJson.String(receipt,"previousReceiptSha256",false),previousSha,StringComparison.OrdinalIgnoreCase)) {
                        return Corrupt(result,"RECEIPT_HASH_CHAIN_INVALID");
                    }
                    if (!IsAllowedTransition(previousState,file.Item2)) return Corrupt(result,"RECEIPT_STATE_TRANSITION_INVALID");
                } catch(Exception exception) { return Corrupt(result,"RECEIPT_PARSE_FAILED:"+exception.GetType().Name); }
            } else {
                string raw;
                try {
                    GenerationFileIdentity.CaptureImmutableFile(file.Item3);
                    // This reads one receipt at a time and returns on its first failure. It runs
                    // for chains under four receipts or when seqs or states are irregular.
                    raw = File.ReadAllText(file.Item3, new UTF8Encoding(false));
                } catch(FileNotFoundException) {
                    return Corrupt(result,"RECEIPT_OBJECT_CHANGED");
                } catch(DirectoryNotFoundException) {
                    return Corrupt(result,"RECEIPT_OBJECT_CHANGED");
                } catch(InvalidDataException exception) {
                    return Corrupt(result, "RECEIPT_PARSE_FAILED:"+exception.GetType().Name);
                } catch(UnauthorizedAccessException) {
                    return Retry(result,"RECEIPT_IO_TRANSIENT");
                } catch(IOException) {
                    return Retry(result,"RECEIPT_IO_TRANSIENT");
                } catch(Exception exception) {
                    return Corrupt(result,"RECEIPT_PARSE_FAILED:"+exception.GetType().Name);
                }
                try {
                    receipt = GenerationJson.ParseObject(raw);
                    if (!String.Equals(raw,GenerationJson.Canonical(receipt),StringComparison.Ordinal)) {
                        return Corrupt(result,"RECEIPT_NONCANONICAL_OR_TAMPERED");
                    }
                    string recordedSelf = GenerationJson.String(receipt,"receiptPayloadSha256",true);
                    Dictionary<string,object> selfPayload=new Dictionary<string,object>(receipt);
                    selfPayload.Remove("receiptPayloadSha256");
                    if (!String.Equals(recordedSelf,GenerationHash.Text(GenerationJson.Canonical(selfPayload)),StringComparison.OrdinalIgnoreCase)) {
                        return Corrupt(result,"RECEIPT_SELF_DIGEST_INVALID");
                    }
                    if (GenerationJson.Integer(receipt,"schemaVersion")!=1 ||
                        !String.Equals(GenerationJson.String(receipt,"recordKind",true),"generation_transaction_transition",StringComparison.Ordinal)) {
                        return Corrupt(result,"RECEIPT_SCHEMA_INVALID");
                    }
                    if (GenerationJson.Integer(receipt,"seq")!=expected ||
                        !String.Equals(GenerationJson.String(receipt,"state",true),file.Item2,StringComparison.Ordinal) ||
                        !String.Equals(GenerationJson.String(receipt,"attemptId",true),result.AttemptId,StringComparison.Ordinal) ||
                        !String.Equals(GenerationJson.String(receipt,"previousReceiptSha256",false),previousSha,StringComparison.OrdinalIgnoreCase)) {
                        return Corrupt(result,"RECEIPT_HASH_CHAIN_INVALID");
                    }
                    if (!IsAllowedTransition(previousState,file.Item2)) return Corrupt(result,"RECEIPT_STATE_TRANSITION_INVALID");
                } catch(Exception exception) { return Corrupt(result,"RECEIPT_PARSE_FAILED:"+exception.GetType().Name); }
                rawSha=GenerationHash.Text(raw);
            }
            // Each accepted receipt advances the chain, so the Last* fields always describe the
            // last receipt that passed every check.
            previousSha = rawSha; result.LastSeq=expected; result.LastState=file.Item2; result.LastReceiptSha256=previousSha;
            result.LastReceipt=receipt; result.Receipts.Add(receipt); previousState=file.Item2;
        }
        // A pending receipt must also be a legal next step from the last committed state. After
        // COMMITTED or ROLLED_BACK no state is legal, so any pending file there is corruption.
        if (pendingFiles.Count==1 && !IsAllowedTransition(previousState,pendingFiles[0].Item2)) {
            return Corrupt(result,"RECEIPT_PENDING_TOPOLOGY_INVALID");
        }
        if (pendingFiles.Count==1) {
            result.PendingReceiptPath=pendingFiles[0].Item3;
            // The captured identity lets QuarantinePendingForRecovery refuse to move a file that
            // was replaced after this inspection. The final bare catch turns any other failure
            // into an identity error.
            try { result.PendingReceiptIdentity=GenerationFileIdentity.CaptureImmutableFile(result.PendingReceiptPath); }
            catch(FileNotFoundException) { return Corrupt(result,"RECEIPT_PENDING_OBJECT_CHANGED"); }
            catch(DirectoryNotFoundException) { return Corrupt(result,"RECEIPT_PENDING_OBJECT_CHANGED"); }
            catch(InvalidDataException) { return Corrupt(result,"RECEIPT_PENDING_IDENTITY_INVALID"); }
            catch(UnauthorizedAccessException) { return Retry(result,"PENDING_RECEIPT_IO_TRANSIENT"); }
            catch(IOException) { return Retry(result,"PENDING_RECEIPT_IO_TRANSIENT"); }
            catch { return Corrupt(result,"RECEIPT_PENDING_IDENTITY_INVALID"); }
        }
        result.Terminal = TerminalStates.Contains(result.LastState);
        // For example, "TERMINAL:COMMITTED" or "NON_TERMINAL:PUBLISH_INTENT".
        result.Code = result.Terminal ? "TERMINAL:"+result.LastState : "NON_TERMINAL:"+result.LastState;
        return result;
    }

    public static void MarkCorrupt(string attemptDir, string code) {
        GenerationPath.RequirePlainDirectory(attemptDir);
        string path = Path.Combine(attemptDir, "CORRUPT_BLOCKED.json");
        // An existing marker file is left untouched, so its code and time stay as first written.
        if (GenerationPath.RequirePlainFileOrAbsent(path)) return;
        Dictionary<string,object> payload=new Dictionary<string,object>();
        // The round-trip "o" format in UTC gives the same text on every culture.
        payload["blockedAtUtc"]=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture);
        payload["code"]=code;payload["recordKind"]="transaction_corrupt_block";payload["schemaVersion"]=1;
        // A later thread/process that observes the same corruption may lose the
        // create race. The first marker is authoritative; an absent loser must
        // not turn independent diagnosis into a caller exception.
        try { GenerationDurableFile.CreateNewText(path,GenerationJson.Canonical(payload)); }
        catch(IOException) { if (!GenerationPath.RequirePlainFileOrAbsent(path)) throw; }
    }

    /// <summary>
    /// Append does not check seq, previousSha or state against the existing chain. The caller must
    /// pass seq = LastSeq + 1 and the hash from the previous Append or from LastReceiptSha256, or
    /// the next Inspect reports a broken chain.
    /// </summary>
    public static string Append(string attemptDir, Dictionary<string,object> common, int seq,
        string previousSha, string state, Dictionary<string,object> objects) {
        GenerationPath.RequirePlainDirectory(attemptDir);
        GenerationPath.RequirePlainDirectory(Path.Combine(attemptDir,"transitions"));
        if (!AllowedStates.Contains(state)) throw new InvalidDataException("RECEIPT_UNKNOWN_STATE:"+state);
        Dictionary<string,object> payload = new Dictionary<string,object>();
        payload["attemptId"] = GenerationJson.String(common,"attemptId",true);
        payload["manifestSha256"] = GenerationJson.String(common,"manifestSha256",false);
        payload["newPointerPayload"] = GenerationJson.String(common,"newPointerPayload",false);
        payload["newPointerSha256"] = GenerationJson.String(common,"newPointerSha256",false);
        // A null objects argument is stored as an empty JSON object, so the key is always present.
        payload["objects"] = objects ?? new Dictionary<string,object>();
        payload["oldPointerPayload"] = GenerationJson.String(common,"oldPointerPayload",false);
        payload["oldPointerSha256"] = GenerationJson.String(common,"oldPointerSha256",false);
        payload["ownerProcessNonce"] = GenerationJson.String(common,"ownerProcessNonce",true);
        GenerationThinShellBootstrapAuthority.CopyCommonToReceipt(common, payload);
        // The plan fields are copied together whenever either key is present. CommonFrom enforces
        // the same pairing when reading them back.
        if (common.ContainsKey("systemIntegrationPlanPayload") || common.ContainsKey("systemIntegrationPlanSha256")) {
            payload["systemIntegrationPlanPayload"]=GenerationJson.String(common,"systemIntegrationPlanPayload",true);
            payload["systemIntegrationPlanSha256"]=GenerationJson.String(common,"systemIntegrationPlanSha256",true);
        }
        payload["previousReceiptSha256"] = previousSha ?? "";
        payload["recordKind"]="generation_transaction_transition";
        payload["schemaVersion"]=1;payload["seq"]=seq;payload["state"]=state;
        payload["subTransactions"]=new object[0];
        payload["writtenAtUtc"]=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture);
        // The digest covers the canonical payload as it is at this point, before
        // receiptPayloadSha256 exists. This is exactly what Inspect recomputes after removing that
        // key.
        payload["receiptPayloadSha256"]=GenerationHash.Text(GenerationJson.Canonical(payload));
        string raw = GenerationJson.Canonical(payload);
        // Seq 7 with state CANDIDATE_READY gives "000007-CANDIDATE_READY.json", which ReceiptName
        // parses back to the same values.
        string finalName = seq.ToString("D6", CultureInfo.InvariantCulture)+"-"+state+".json";
        string final = Path.Combine(attemptDir,"transitions",finalName);
        // The temp name matches PendingReceiptName. A crash before the move leaves a file Inspect
        // reports as PendingReceiptPath, not as a bad name.
        string temp = final + ".pending-" + Guid.NewGuid().ToString("N");
        GenerationDurableFile.CreateNewText(temp, raw);
        // Reading back through the same UTF-8 decoder confirms that the stored text is exactly the
        // canonical string before it is renamed into the chain.
        if (!String.Equals(File.ReadAllText(temp, new UTF8Encoding(false)),raw,StringComparison.Ordinal)) {
            throw new IOException("RECEIPT_TEMP_READBACK_MISMATCH");
        }
        string canonicalPath = GenerationPath.RequirePlainDirectory(Path.Combine(attemptDir,"transitions"));
        GenerationFileIdentity.CaptureImmutableFile(temp);
        // The final name must still be free. The move never replaces an existing receipt.
        GenerationPath.RequireAbsentPath(canonicalPath, finalName);
        File.Move(temp, final);
        // The hash of the full text is returned for the caller to pass as previousSha to the next
        // Append.
        string rawSha = GenerationHash.Text(raw);
        if (!String.Equals(File.ReadAllText(final, new UTF8Encoding(false)),raw,StringComparison.Ordinal)) {
            throw new IOException("RECEIPT_FINAL_READBACK_MISMATCH");
        }
        return rawSha;
    }
    /// <summary>
    /// Rebuilds the shared fields Append needs from an existing receipt. A journal can then be
    /// continued with the same attempt, pointer, manifest and plan values.
    /// </summary>
    public static Dictionary<string,object> CommonFrom(Dictionary<string,object> receipt) {
        Dictionary<string,object> common=new Dictionary<string,object>();
        string[] required={"attemptId","manifestSha256","newPointerPayload","newPointerSha256","oldPointerPayload",
            "oldPointerSha256","ownerProcessNonce"};
        // attemptId and ownerProcessNonce get true as the last argument and the rest get false,
        // matching the flags Append uses when writing them.
        foreach(string key in required) common[key]=GenerationJson.String(receipt,key,key=="attemptId"||key=="ownerProcessNonce");
        GenerationThinShellBootstrapAuthority.CopyReceiptToCommon(receipt, common);
        bool hasPlan=receipt.ContainsKey("systemIntegrationPlanPayload");
        bool hasPlanSha=receipt.ContainsKey("systemIntegrationPlanSha256");
        // A receipt holding only one of the two plan keys is rejected, instead of being carried
        // into a half-filled common set.
        if (hasPlan!=hasPlanSha) throw new InvalidDataException("SYSTEM_INTEGRATION_PLAN_COMMON_INCOMPLETE");
        if (hasPlan) {
            common["systemIntegrationPlanPayload"]=GenerationJson.String(receipt,"systemIntegrationPlanPayload",true);
            common["systemIntegrationPlanSha256"]=GenerationJson.String(receipt,"systemIntegrationPlanSha256",true);
        }
        return common;
    }
    /// <summary>
    /// Moves a pending receipt found by Inspect into orphaned-pending and returns a fresh Inspect
    /// of the attempt. With no pending receipt, the same inspection object is returned unchanged.
    /// </summary>
    public static GenerationAttemptInspection QuarantinePendingForRecovery(
        GenerationAttemptInspection inspection) {
        if (inspection==null) throw new ArgumentNullException("inspection");
        if (String.IsNullOrEmpty(inspection.PendingReceiptPath)) return inspection;
        string transitions=Path.Combine(inspection.Directory,"transitions");
        string pendingSource=Path.GetFullPath(inspection.PendingReceiptPath);
        // Before anything moves, the pending file must still lie inside this attempt's transitions
        // directory, exist, and have the identity Inspect recorded.
        if (!GenerationPath.IsInside(pendingSource,transitions) || !File.Exists(pendingSource) ||
            !String.Equals(GenerationFileIdentity.CaptureImmutableFile(pendingSource),
                inspection.PendingReceiptIdentity,StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("RECEIPT_PENDING_OBJECT_CHANGED");
        }
        bool quarantineExists=GenerationPath.TryRequireOwnedPlainDirectory(
            inspection.Directory,"orphaned-pending");
        string quarantine=Path.Combine(inspection.Directory,"orphaned-pending");
        // The quarantine name records the seq the pending receipt would have taken. With LastSeq 3
        // it is "pending-000004-" plus 32 hex digits plus ".bin", matching OrphanedPendingName.
        string targetName="pending-"+(inspection.LastSeq+1).ToString("D6",CultureInfo.InvariantCulture)+"-"+
            Guid.NewGuid().ToString("N")+".bin";
        string target;
        if (quarantineExists) {
            quarantine=GenerationPath.RequireOwnedPlainDirectory(
                inspection.Directory,"orphaned-pending",false);
            target=Path.Combine(quarantine,targetName);
            GenerationPath.RequirePlainDirectory(transitions);
            GenerationPath.RequirePlainDirectory(quarantine);
            // The identity is checked again just before the move, narrowing the window in which
            // the file could be swapped.
            if (!String.Equals(GenerationFileIdentity.CaptureImmutableFile(pendingSource),
                inspection.PendingReceiptIdentity,StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("RECEIPT_PENDING_OBJECT_CHANGED");
            }
            GenerationPath.RequireAbsentPath(quarantine,targetName);
            File.Move(pendingSource,target);
        } else {
            // The new quarantine is first built in a private staging directory
            // under the already-inspected attempt. The canonical name appears
            // only after the pending receipt and its parent transitions
            // directory have both been revalidated.
            string stageToken="pending-quarantine-"+Guid.NewGuid().ToString("N");
            string stageRelative="private-staging/"+stageToken;
            string stage=GenerationPath.RequireOwnedPlainDirectory(
                inspection.Directory,stageRelative,true);
            // The staging directory's identity is captured so the later rename can refuse a
            // directory that was replaced under the same path.
            string stageIdentity=GenerationFileIdentity.Capture(stage);
            string stagedTarget=Path.Combine(stage,targetName);
            bool moved=false;
            try {
                GenerationPath.RequirePlainDirectory(transitions);
                GenerationPath.RequireOwnedPlainDirectory(inspection.Directory,stageRelative,false);
                if (!String.Equals(GenerationFileIdentity.CaptureImmutableFile(pendingSource),
                    inspection.PendingReceiptIdentity,StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("RECEIPT_PENDING_OBJECT_CHANGED");
                }
                GenerationPath.RequireAbsentPath(stage,targetName);
                File.Move(pendingSource,stagedTarget);
                // Once the receipt is inside the stage, cleanup must not remove the stage. The
                // moved receipt stays in private-staging as evidence if a later step fails.
                moved=true;
                if (!String.Equals(GenerationFileIdentity.CaptureImmutableFile(stagedTarget),
                    inspection.PendingReceiptIdentity,StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("RECEIPT_PENDING_QUARANTINE_IDENTITY_CHANGED");
                }
                // The delegate checks that the stage is still the owned directory with the
                // captured identity, and that orphaned-pending is still absent.
                GenerationPath.MoveDirectoryWithTransientRetry(stage,quarantine,delegate() {
                    GenerationPath.RequireOwnedPlainDirectory(
                        inspection.Directory,stageRelative,false);
                    if (!String.Equals(stageIdentity,GenerationFileIdentity.Capture(stage),StringComparison.OrdinalIgnoreCase)) {
                        throw new InvalidDataException("RECEIPT_PENDING_QUARANTINE_STAGE_CHANGED");
                    }
                    GenerationPath.RequireAbsentPath(inspection.Directory,"orphaned-pending");
                },null);
                target=Path.Combine(quarantine,targetName);
            } catch(Exception) {
                // Only a stage that is still the same directory and still empty is removed. Errors
                // during this cleanup are ignored so the original exception is rethrown unchanged.
                if (!moved) {
                    try {
                        GenerationPath.RequireOwnedPlainDirectory(inspection.Directory,stageRelative,false);
                        if (String.Equals(stageIdentity,
                            GenerationFileIdentity.Capture(stage),StringComparison.OrdinalIgnoreCase) &&
                            Directory.GetFileSystemEntries(stage).Length==0) {
                            Directory.Delete(stage,false);
                        }
                    } catch(Exception) { }
                }
                throw;
            }
        }
        // Both branches end here. The file at its final quarantine path must still carry the
        // identity Inspect captured.
        if (!String.Equals(GenerationFileIdentity.CaptureImmutableFile(target),
            inspection.PendingReceiptIdentity,StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("RECEIPT_PENDING_QUARANTINE_IDENTITY_CHANGED");
        }
        // With the pending file gone, a new Inspect must report the same last seq and last receipt
        // hash. A transient failure is rethrown as IOException; any other difference as
        // InvalidDataException.
        GenerationAttemptInspection recheck=Inspect(inspection.Directory);
        if (recheck.Retryable) throw new IOException("RECEIPT_PENDING_QUARANTINE_RECHECK_IO_TRANSIENT");
        if (recheck.Corrupt || recheck.LastSeq!=inspection.LastSeq ||
            !String.Equals(recheck.LastReceiptSha256,inspection.LastReceiptSha256,StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("RECEIPT_PENDING_QUARANTINE_RECHECK_FAILED");
        }
        return recheck;
    }
    /// <summary>
    /// Retryable is left as it was, which for a fresh result is its default.
    /// </summary>
    static GenerationAttemptInspection Corrupt(GenerationAttemptInspection result, string code) {
        result.Corrupt=true;result.Terminal=false;result.Code=code;return result;
    }
    static GenerationAttemptInspection Retry(GenerationAttemptInspection result, string code) {
        result.Corrupt=false;result.Retryable=true;result.Terminal=false;result.Code=code;return result;
    }
    /// <summary>
    /// Returns "" when every root entry is allowed and of the right kind, or a failure code
    /// otherwise. Exceptions from the path and identity calls reach Inspect, which maps them.
    /// </summary>
    static string InspectAttemptRoot(string attemptDir, out bool corruptMarkerPresent,
        out bool transitionsPresent) {
        corruptMarkerPresent=false;transitionsPresent=false;
        GenerationPath.RequirePlainDirectory(attemptDir);
        string[] entries=Directory.GetFileSystemEntries(attemptDir,"*",SearchOption.TopDirectoryOnly);
        // Sorted order makes the first failing entry, and so the returned code, the same on every
        // run.
        Array.Sort(entries,StringComparer.Ordinal);
        foreach(string entry in entries) {
            string name=Path.GetFileName(entry); bool isDirectory;
            if (!AttemptRootEntries.TryGetValue(name,out isDirectory)) {
                return "TXN_ATTEMPT_ENTRY_INVALID";
            }
            FileAttributes attributes;
            if (!TryGetAttributes(entry,out attributes) || (attributes&FileAttributes.ReparsePoint)!=0 ||
                ((attributes&FileAttributes.Directory)!=0)!=isDirectory) {
                return "TXN_ATTEMPT_ENTRY_INVALID";
            }
            // Directories are checked as plain directories and files by capturing their identity.
            // A file that cannot be captured fails here through an exception.
            if (isDirectory) GenerationPath.RequirePlainDirectory(entry);
            else GenerationFileIdentity.CaptureImmutableFile(entry);
            if (String.Equals(name,"transitions",StringComparison.Ordinal)) {
                transitionsPresent=true;
            } else if (String.Equals(name,"CORRUPT_BLOCKED.json",StringComparison.Ordinal)) {
                corruptMarkerPresent=true;
            } else if (String.Equals(name,"orphaned-pending",StringComparison.Ordinal)) {
                string[] quarantined=Directory.GetFileSystemEntries(
                    entry,"*",SearchOption.TopDirectoryOnly);
                // The quarantine owns only non-empty evidence. An empty
                // reserved directory is therefore corruption, not a value
                // that generic deterministic cleanup may silently delete.
                if (quarantined.Length==0) {
                    return "TXN_ORPHANED_PENDING_TOPOLOGY_INVALID";
                }
                // Each quarantined item must be a plain, non-directory file with the quarantine
                // name pattern and a capturable identity.
                foreach(string child in quarantined) {
                    FileAttributes childAttributes;
                    if (!OrphanedPendingName.IsMatch(Path.GetFileName(child)??"") ||
                        !TryGetAttributes(child,out childAttributes) ||
                        (childAttributes&FileAttributes.ReparsePoint)!=0 ||
                        (childAttributes&FileAttributes.Directory)!=0) {
                        return "TXN_ORPHANED_PENDING_ENTRY_INVALID";
                    }
                    try { GenerationFileIdentity.CaptureImmutableFile(child); }
                    catch(InvalidDataException) { return "TXN_ORPHANED_PENDING_ENTRY_INVALID"; }
                }
            }
        }
        return "";
    }
    /// <summary>
    /// Only a missing path gives false. Access and other I/O errors still propagate to the caller.
    /// </summary>
    static bool TryGetAttributes(string path, out FileAttributes attributes) {
        try { attributes=File.GetAttributes(path); return true; }
        catch(FileNotFoundException) { attributes=(FileAttributes)0; return false; }
        catch(DirectoryNotFoundException) { attributes=(FileAttributes)0; return false; }
    }
    static GenerationTransactionNamespaceInspection CorruptNamespace(
        GenerationTransactionNamespaceInspection result,string code) {
        result.Corrupt=true;result.Retryable=false;result.Code=code;return result;
    }
    static GenerationTransactionNamespaceInspection RetryNamespace(
        GenerationTransactionNamespaceInspection result,string code) {
        result.Corrupt=false;result.Retryable=true;result.Code=code;return result;
    }
    /// <summary>
    /// Marks a layout failure of the attempt directory, as opposed to a problem in receipt content.
    /// </summary>
    static GenerationAttemptInspection StructuralCorrupt(
        GenerationAttemptInspection result, string code) {
        result.Structural=true;return Corrupt(result,code);
    }
    /// <summary>
    /// Gives the allowed next states for each state. The ROLLBACK_INTENT and ABORT_INTENT rules are
    /// checked first, so they apply on top of each state's normal successors.
    /// </summary>
    static bool IsAllowedTransition(string previous, string current) {
        // An empty previous state means no receipt yet; only PREPARING may start a chain.
        if (previous.Length==0) return current=="PREPARING";
        if (current=="ROLLBACK_INTENT") {
            // Rollback is allowed only from PUBLISH_INTENT onward and before COMMITTED.
            // PUBLISH_INTENT is the one state that allows both rollback and abort.
            return previous=="PUBLISH_INTENT" || previous=="PUBLISHED" ||
                previous=="INSTALL_RECEIPT_INTENT" || previous=="INSTALL_RECEIPT_READY" ||
                previous=="SYSTEM_INTEGRATION_INTENT" || previous=="SYSTEM_INTEGRATION_STEP_READY";
        }
        if (current=="ABORT_INTENT") {
            // Abort is allowed from any state before publication, including PUBLISH_INTENT. It is
            // refused after publication, after a terminal state, and when an abort or rollback is
            // already under way.
            return previous!="COMMITTED" && previous!="ROLLED_BACK" &&
                previous!="ABORT_INTENT" && previous!="ROLLBACK_INTENT" &&
                previous!="PUBLISHED" && previous!="INSTALL_RECEIPT_INTENT" &&
                previous!="INSTALL_RECEIPT_READY" &&
                previous!="SYSTEM_INTEGRATION_INTENT" && previous!="SYSTEM_INTEGRATION_STEP_READY";
        }
        if (previous=="ABORT_INTENT") return current=="ROLLED_BACK";
        if (previous=="ROLLBACK_INTENT") return current=="ROLLED_BACK";
        // The *_CREATE_INTENT steps are optional: PREPARING may go straight to BOOTSTRAP_READY,
        // and BOOTSTRAP_READY straight to RECOVERY_COORDINATOR_READY.
        if (previous=="PREPARING") return current=="BOOTSTRAP_CREATE_INTENT" || current=="BOOTSTRAP_READY";
        if (previous=="BOOTSTRAP_CREATE_INTENT") return current=="BOOTSTRAP_READY";
        if (previous=="BOOTSTRAP_READY") return current=="RECOVERY_COORDINATOR_CREATE_INTENT" || current=="RECOVERY_COORDINATOR_READY";
        if (previous=="RECOVERY_COORDINATOR_CREATE_INTENT") return current=="RECOVERY_COORDINATOR_READY";
        if (previous=="RECOVERY_COORDINATOR_READY") return current=="PACKAGE_ARCHIVE_READY";
        if (previous=="PACKAGE_ARCHIVE_READY") return current=="PACKAGE_TREE_READY";
        // PACKAGE_TREE_READY may return to PACKAGE_ARCHIVE_READY, so archive and tree pairs can
        // repeat before naming the candidate.
        if (previous=="PACKAGE_TREE_READY") return current=="PACKAGE_ARCHIVE_READY" || current=="CANDIDATE_NAME_INTENT";
        if (previous=="CANDIDATE_NAME_INTENT") return current=="CANDIDATE_NAMED";
        if (previous=="CANDIDATE_NAMED") return current=="VERSION_RENAME_INTENT";
        if (previous=="VERSION_RENAME_INTENT") return current=="CANDIDATE_READY";
        // The rollback-pointer steps are optional: CANDIDATE_READY may go directly to
        // PUBLISH_INTENT.
        if (previous=="CANDIDATE_READY") return current=="ROLLBACK_POINTER_CREATE_INTENT" || current=="ROLLBACK_POINTER_READY" || current=="PUBLISH_INTENT";
        if (previous=="ROLLBACK_POINTER_CREATE_INTENT") return current=="ROLLBACK_POINTER_READY";
        if (previous=="ROLLBACK_POINTER_READY") return current=="PUBLISH_INTENT";
        if (previous=="PUBLISH_INTENT") return current=="PUBLISHED";
        if (previous=="PUBLISHED") return current=="INSTALL_RECEIPT_INTENT";
        if (previous=="INSTALL_RECEIPT_INTENT") return current=="INSTALL_RECEIPT_READY";
        // System integration is optional: INSTALL_RECEIPT_READY may commit directly.
        if (previous=="INSTALL_RECEIPT_READY") return current=="COMMITTED" || current=="SYSTEM_INTEGRATION_INTENT";
        if (previous=="SYSTEM_INTEGRATION_INTENT") return current=="SYSTEM_INTEGRATION_STEP_READY";
        // SYSTEM_INTEGRATION_STEP_READY may repeat any number of times before COMMITTED. Every
        // other pairing reaches this line and returns false.
        return previous=="SYSTEM_INTEGRATION_STEP_READY" && (current=="SYSTEM_INTEGRATION_STEP_READY" || current=="COMMITTED");
    }
}
