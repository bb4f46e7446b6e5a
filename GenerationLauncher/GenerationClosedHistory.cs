/*
 * Moves closed install attempts and the rollback slot they share into one archive group, and reads
 * those groups back with full validation. Archive checks that generation gid is neither current
 * nor the active attempt's rollback target and that no other attempt still relies on it. It then
 * publishes a plan.json and moves every selected attempt directory plus slot.json into the group
 * inside a single kernel transaction. Read and ReadVault re-check each group against its plan, the
 * live root and each attempt's journal, throwing InvalidDataException through Require on any
 * mismatch. MissingExactCode and IsSettledAdoption turn those checks into status codes or booleans
 * for callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class GenerationClosedHistory {
    /// <summary>
    /// Value that the first receipt's objects.closedHistoryLookup must hold; attempts without it
    /// are never archived or accepted on read.
    /// </summary>
    internal const string Contract = "stable-setup-terminal-history-v1";
    /// <summary>
    /// Archive groups whose attempts are all COMMITTED go here; a group with any ROLLED_BACK
    /// attempt goes to RollbackVault instead.
    /// </summary>
    private const string Vault = "install/closed-history-v1";
    private const string RollbackVault = "install/closed-history-v2";
    /// <summary>
    /// Group directory names are 64 lowercase hex characters; Archive names each group by hashing
    /// the slot identity and slot hash.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GroupName =
        new System.Text.RegularExpressions.Regex("^[0-9a-f]{64}\\z");
    private static readonly System.Text.RegularExpressions.Regex AttemptName =
        new System.Text.RegularExpressions.Regex("^[0-9a-f]{32}\\z");
    [System.Runtime.InteropServices.DllImport("KtmW32.dll",
        CharSet=System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError=true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle
        CreateTransaction(IntPtr attributes,IntPtr id,uint flags,uint isolationLevel,uint isolationFlags,uint timeout,string description);
    [System.Runtime.InteropServices.DllImport("KtmW32.dll", ExactSpelling=true, SetLastError=true)]
    private static extern bool CommitTransaction(Microsoft.Win32.SafeHandles.SafeFileHandle transaction);
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
        CharSet=System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError=true)]
    private static extern bool MoveFileTransacted(string source,string destination,IntPtr progress,IntPtr data,uint flags,Microsoft.Win32.SafeHandles.SafeFileHandle transaction);
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
        CharSet=System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError=true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle
        CreateFileTransacted(string name,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template,
        Microsoft.Win32.SafeHandles.SafeFileHandle transaction,IntPtr miniVersion,IntPtr extended);
    /// <summary>
    /// Reads field as a JSON-text string, parses it and returns its required generationId; an
    /// absent or empty payload yields "" rather than throwing.
    /// </summary>
    internal static string PointerGeneration(
        Dictionary<string,object> receipt, string field) {
        var payload = GenerationJson.String(receipt, field, false);
        return payload.Length == 0 ? "" :
            GenerationJson.String(GenerationJson.ParseObject(payload), "generationId", true);
    }
    private static bool HasContract(GenerationAttemptInspection h) {
        return h.Receipts.Count != 0 && GenerationJson.String(
            GenerationJson.Object(h.Receipts[0], "objects"), "closedHistoryLookup", false) == Contract;
    }
    /// <summary>
    /// Binds an attempt to its directory's file identity and its last receipt hash; Archive writes
    /// this into the plan, and ReadVault recomputes it and requires an exact canonical match.
    /// </summary>
    private static Dictionary<string,object> Proof(GenerationAttemptInspection h) {
        return new Dictionary<string,object>{
            {"directoryIdentity",GenerationFileIdentity.Capture(h.Directory)},
            {"terminalSha256",h.LastReceiptSha256}
        };
    }
    private static void Require(bool condition) {
        if (!condition) throw new System.IO.InvalidDataException("CLOSED_HISTORY_BINDING_INVALID");
    }
    /// <summary>
    /// One seen set spans both vaults, so an attempt id that appears twice anywhere fails Require
    /// instead of being returned twice.
    /// </summary>
    internal static List<GenerationAttemptInspection>
    Read(string root) {
        var result = new List<GenerationAttemptInspection>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        ReadVault(root, Vault, seen, result);
        ReadVault(root, RollbackVault, seen, result);
        return result;
    }
    private static void ReadVault(string root, string relative,
        HashSet<string> seen, List<GenerationAttemptInspection> result) {
        // A vault that does not exist yet is not an error; it just contributes nothing.
        if (!GenerationPath.TryRequireOwnedPlainDirectory(root,relative)) return;
        string vault=GenerationPath.RequireOwnedPlainDirectory(root,relative,false);
        foreach(var group in System.IO.Directory.GetFileSystemEntries(vault)) {
            var name=System.IO.Path.GetFileName(group); Require(GroupName.IsMatch(name));
            var groupPath=GenerationPath.RequireOwnedPlainDirectory(vault,name,false);
            var entries=new HashSet<string>(System.IO.Directory.GetFileSystemEntries(groupPath).Select(System.IO.Path.GetFileName),StringComparer.Ordinal);
            // A group without slot.json was left before the transactional move: it may be empty or
            // hold only plan.json, and anything else is rejected.
            if (!entries.Contains("slot.json")) {
                Require(entries.Count==0 || (entries.Count==1 && entries.Contains("plan.json")));
                continue;
            }
            var plan=GenerationJson.ParseObject(GenerationDurableFile.ObserveStagedText(System.IO.Path.Combine(groupPath,"plan.json")).Payload);
            var staged=GenerationDurableFile.ObserveStagedText(System.IO.Path.Combine(groupPath,"slot.json"));
            // The group name must equal the hash Archive derived from the slot, and the plan must
            // name this root and this exact slot file.
            Require(name==GenerationHash.Text(staged.Identity+"|"+staged.Sha256) &&
                GenerationJson.String(plan,"rootIdentity",true)==GenerationFileIdentity.Capture(root) &&
                GenerationJson.String(plan,"slotIdentity",true)==staged.Identity &&
                GenerationJson.String(plan,"slotSha256",true)==staged.Sha256);
            var slotPayload=GenerationJson.ParseObject(staged.Payload);
            var gid=GenerationJson.String(slotPayload,"generationId",true);
            var slot=new GenerationRollbackSlotProof{
                GenerationId=gid,RelativePath="install/rollback/"+gid+".json",
                Identity=staged.Identity,Sha256=staged.Sha256,
                GenerationDirectoryIdentity=GenerationJson.String(slotPayload,"generationDirectoryIdentity",true)};
            var attempts=GenerationJson.Object(plan,"attempts");
            // Entries are the attempt directories plus plan.json and slot.json, so three attempts
            // require exactly five entries.
            Require(attempts.Count>0 && entries.Count==attempts.Count+2);
            bool hasFailedPublication=false;int readySlots=0;
            foreach(var row in attempts) {
                // Each attempt id must be 32 hex characters, must not have been seen earlier, and
                // must have its directory in the group.
                string attemptId=row.Key; Require(AttemptName.IsMatch(attemptId) && seen.Add(attemptId) && entries.Contains(attemptId));
                // An archived attempt must no longer exist under install/transactions, so one
                // attempt can never be live and archived at once.
                GenerationPath.RequireAbsentPath(root,"install/transactions/"+attemptId);
                var attempt=GenerationJournal.Inspect(GenerationPath.RequireOwnedPlainDirectory(groupPath,attemptId,false));
                bool failedPublication=attempt.LastState=="ROLLED_BACK";
                // ROLLED_BACK is accepted only in the rollback vault, and every attempt must point
                // back to this slot's generation through its old pointer.
                Require(attempt.Terminal && !attempt.Corrupt &&
                    !attempt.Retryable &&
                    (attempt.LastState=="COMMITTED" ||
                        (relative==RollbackVault && failedPublication)) &&
                    (attempt.AttemptId==attemptId && HasContract(attempt) &&
                    PointerGeneration(attempt.LastReceipt,"oldPointerPayload") == gid) &&
                    GenerationJson.Canonical(row.Value)==GenerationJson.Canonical(Proof(attempt)));
                if (relative==RollbackVault) {
                    // Only the attempt whose history holds the slot-create intent counts as the
                    // slot's creator.
                    if (RequireSlotHistory(root,attempt,slot,null)) readySlots+=1;
                    hasFailedPublication |= failedPublication;
                }
                else GenerationRollbackSlot.RequireCommitBinding(
                    GenerationJson.Object(attempt.LastReceipt,"objects"),slot);
                result.Add(attempt);
            }
            // A rollback group must hold at least one failed publication, and exactly one of its
            // attempts must have created the slot.
            if (relative==RollbackVault) Require(hasFailedPublication && readySlots==1);
        }
    }
    /// <summary>
    /// Requires exactly one ROLLBACK_POINTER_READY receipt and at most one create intent, then
    /// checks that READY against the slot. The result tells ReadVault whether this attempt created
    /// the slot. Archive passes the live authority as current, while ReadVault passes null.
    /// </summary>
    private static bool RequireSlotHistory(string root,
        GenerationAttemptInspection h,
        GenerationRollbackSlotProof slot,
        GenerationAuthorityDecision current) {
        var ready=h.Receipts.FindAll(row => GenerationJson.String(row,"state",true)=="ROLLBACK_POINTER_READY");
        int intents=h.Receipts.FindAll(row => GenerationJson.String(row,"state",true)=="ROLLBACK_POINTER_CREATE_INTENT").Count;
        Require(ready.Count==1 && intents<=1);
        GenerationRollbackSlot.ValidateReadyReceipt(ready[0],slot,intents==1);
        if (h.LastState=="COMMITTED") GenerationRollbackSlot.RequireCommitBinding(
            GenerationJson.Object(h.LastReceipt,"objects"),slot);
        else {
            // A non-committed attempt must be a closed published rollback, and its transaction
            // material must be closed as well.
            Require(IsClosedPublishedRollback(h));
            GenerationMaterialRetention.RequireClosedMaterialHistory(
                root,h,current);
        }
        return intents==1;
    }
    /// <summary>
    /// True only when the last receipt is ROLLED_BACK with the exact-old-authority recovery and no
    /// repairRequired, and the receipt before it is a ROLLBACK_INTENT that saw the failed pointer
    /// present. Fewer than two receipts cannot meet this.
    /// </summary>
    internal static bool IsClosedPublishedRollback(
        GenerationAttemptInspection h) {
        if (h.LastState!="ROLLED_BACK" || h.Receipts.Count<2 ||
            !HasContract(h)) return false;
        var before=h.Receipts[h.Receipts.Count-2];
        var o=GenerationJson.Object(h.LastReceipt,"objects");
        return !o.ContainsKey("repairRequired") &&
            GenerationJson.String(o,"recovery",false)==
            "failed_new_generation_restored_exact_old_authority" &&
            GenerationJson.String(before,"state",true)=="ROLLBACK_INTENT" &&
            GenerationJson.String(GenerationJson.Object(before,"objects"),
                "failedPointerObserved",false)=="present";
    }
    internal static string MissingExactCode(string root,string id) {
        // A malformed id is reported as missing without touching the archive.
        if (!AttemptName.IsMatch(id)) return "EXACT_ATTEMPT_MISSING_BLOCKED";
        try {
            foreach(var h in Read(root))
                if (h.AttemptId==id) {
                    // Finding the id in the archive means it is closed history, not current; the
                    // code only distinguishes rolled-back from committed.
                    return h.LastState=="ROLLED_BACK" ?
                        "EXACT_ATTEMPT_ARCHIVED_ROLLED_BACK_NOT_CURRENT" :
                        "EXACT_ATTEMPT_ARCHIVED_COMMITTED_NOT_CURRENT";
                }
            return "EXACT_ATTEMPT_MISSING_BLOCKED";
        }
        catch (System.IO.InvalidDataException ) { return "EXACT_ATTEMPT_ARCHIVE_BINDING_BLOCKED"; }
        catch (System.IO.IOException ) { return "EXACT_ATTEMPT_ARCHIVE_IO_BLOCKED"; }
        catch (UnauthorizedAccessException ) { return "EXACT_ATTEMPT_ARCHIVE_ACCESS_BLOCKED"; }
    }
    /// <summary>
    /// An adopter is a committed attempt that re-published gid by adopting the owner's existing
    /// version directory. It counts as settled only if every check below holds. Any validation or
    /// I/O exception counts as not settled.
    /// </summary>
    internal static bool IsSettledAdoption(string root,string gid,GenerationAttemptInspection owner,GenerationAttemptInspection adopter,GenerationAuthorityDecision current) {
        if (adopter.Corrupt || adopter.Retryable || !adopter.Terminal ||
            adopter.LastState!="COMMITTED" || !HasContract(adopter) ||
            !current.Allowed || current.GenerationId==gid) return false;
        try {
            var receipt=adopter.LastReceipt;
            var newPayload=GenerationJson.String(receipt,"newPointerPayload",true);
            var newPointer=GenerationJson.ParseObject(newPayload);
            if (GenerationJson.String(newPointer,"generationId",true)!=gid ||
                GenerationJson.String(newPointer,"publishedAttemptId",true)!=
                    adopter.AttemptId ||
                adopter.Receipts.Exists(row => {
                    var payload=GenerationJson.String(row,"newPointerPayload",false);
                    return payload.Length != 0 && payload != newPayload; })) return false;
            // With a ledger present, a retained-binding file for this attempt keeps it from being
            // treated as settled.
            if (KeepDataInstallation.HasLedger(root) && GenerationPath.RequirePlainFileOrAbsent(
                    GenerationPath.UnderRoot(root,"install/retained-bindings-v1/" +
                        adopter.AttemptId + ".json"))) return false;
            var ready=adopter.Receipts.Find(row =>
                GenerationJson.String(row,"state",true)=="CANDIDATE_READY");
            if (ready==null) return false;
            var o=GenerationJson.Object(ready,"objects");
            if (GenerationJson.String(o,"adoption",true)!="idempotent_existing" ||
                GenerationJson.String(o,"versionPath",true)!="versions/"+gid)
                return false;
            // The adoption must refer to the same version directory and manifest that the owner
            // originally published for gid.
            var original=GenerationRetirement.OriginalOwnership(root,gid,owner);
            if (GenerationJson.String(o,"versionDirectoryIdentity",true)!=
                    (string)original["directoryIdentity"] ||
                GenerationJson.String(newPointer,"generationManifestSha256",true)!=
                    (string)original["manifestSha256"]) return false;
            return GenerationMaterialRetention.IsSettledForArchive(
                root,adopter.AttemptId,current.PointerPayload);
        }
        catch (System.IO.InvalidDataException) { return false; }catch (System.IO.IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Rolled-back attempts published nothing, so only committed attempts are checked against a
    /// shared component owner of their published generation. Null means no hold.
    /// </summary>
    private static string SharedOwnerPublicationArchiveGate(string root,GenerationAttemptInspection attempt) {
        if (attempt.LastState != "COMMITTED") return null;
        return GenerationRetirement.SharedComponentOwnerDisposition(root,
            PointerGeneration(attempt.LastReceipt,"newPointerPayload"),
            "KEEP_COMPONENT_OWNER_PUBLICATION");
    }
    /// <summary>
    /// Returns null once the archive has committed, or when no rollback slot is recorded for gid;
    /// otherwise it returns a KEEP_ or HOLD_ code or ELIGIBLE_. With collect false it stops after
    /// the eligibility checks and moves nothing.
    /// </summary>
    internal static string Archive(string root,string gid,GenerationAttemptInspection owner,string ownerIdentity,bool collect,Func<string> consumers,Action verifyTree,Action<string> interrupt) {
        var current=GenerationAuthority.InspectForObservation(root);
        if (!current.Allowed || current.GenerationId==gid) return "KEEP_CURRENT";
        var activePayload=GenerationJson.ParseObject(current.PointerPayload);
        var activeId=GenerationJson.String(activePayload,"publishedAttemptId",true);
        var history=GenerationRetirement.TerminalHistory(root);
        var active=history.Find(h => h.AttemptId==activeId);
        // If the active attempt's old pointer is gid, then gid is still the live rollback target
        // and its slot must stay.
        if (active==null || active.LastState!="COMMITTED" ||
            PointerGeneration(active.LastReceipt,"oldPointerPayload")==gid)
            return "KEEP_ORIGINAL_ROLLBACK_SLOT";
        GenerationRollbackSlotProof slot;
        if(!GenerationRollbackSlot.ValidateNamespace(root).TryGetValue(gid,out slot))return null;
        if(slot.GenerationDirectoryIdentity!=ownerIdentity)return "HOLD_SLOT_OWNER_IDENTITY";
        // Ordinal sorting makes the move order and the plan content the same on every run.
        var selected=new SortedDictionary<string,GenerationAttemptInspection>(StringComparer.Ordinal);
        var originals=new Dictionary<string,object>();
        foreach(var h in history) {
            // Attempts whose receipts name gid as the old pointer own the slot. Other attempts
            // that named gid as the new pointer must be settled adoptions, or the whole archive is
            // held.
            bool owns=h.Receipts.Exists(row => PointerGeneration(row,"oldPointerPayload")==gid);
            if(!owns) {
                if(h.AttemptId==owner.AttemptId) continue;
                bool adopter=h.Receipts.Exists(row => PointerGeneration(row,"newPointerPayload")==gid);
                if(!adopter||IsSettledAdoption(root,gid,owner,h,current))continue;
                return "HOLD_OTHER_ATTEMPT";
            }
            // Every owning attempt must be closed, carry the contract and end with gid as its old
            // pointer, or the slot is kept.
            if (h.AttemptId==activeId || (h.LastState!="COMMITTED" &&
                    !IsClosedPublishedRollback(h)) || !HasContract(h) ||
                    PointerGeneration(h.LastReceipt,"oldPointerPayload")!=gid)
                return "KEEP_ORIGINAL_ROLLBACK_SLOT";
            if (KeepDataInstallation.HasLedger(root) && GenerationPath.RequirePlainFileOrAbsent(
                    GenerationPath.UnderRoot(root,"install/retained-bindings-v1/" +
                        h.AttemptId + ".json"))) return "KEEP_RETAINED_INSTALLATION";
            string publicationGate=SharedOwnerPublicationArchiveGate(root,h);
            if(publicationGate!=null)return publicationGate;
            if (!GenerationMaterialRetention.IsSettledForArchive(root,
                    h.AttemptId,current.PointerPayload))
                return "HOLD_TRANSACTION_MATERIAL";
            if (h.LastState=="COMMITTED")
                GenerationAuthority.VerifyHistoricalCommittedMaterial(root,h);
            RequireSlotHistory(root,h,slot,current);
            selected.Add(h.AttemptId,h);originals.Add(h.AttemptId,Proof(h));
        }
        // No owning attempts means nothing ties the slot to closed history, so it stays.
        if (selected.Count==0) return "KEEP_ORIGINAL_ROLLBACK_SLOT";
        if(!collect)return "ELIGIBLE_CLOSED_ROLLBACK_SLOT";
        // Tree and consumer checks come before any directory or file is created.
        verifyTree();
        string held=consumers(); if(held!=null)return held;
        string slotBinding=GenerationHash.Text(slot.Identity+"|"+slot.Sha256);
        string vaultRoot=selected.Values.Any(h => h.LastState=="ROLLED_BACK") ?
            RollbackVault : Vault;
        string vault=GenerationPath.RequireOwnedPlainDirectory(GenerationPath.RequireOwnedPlainDirectory(root,vaultRoot,true),slotBinding,true);
        // The plan basis is canonical JSON, so a rerun with the same selection reproduces an
        // existing plan byte for byte.
        string basis=GenerationJson.Canonical(new Dictionary<string,object>{{"rootIdentity",GenerationFileIdentity.Capture(root)},{"slotIdentity",slot.Identity},{"slotSha256",slot.Sha256},{"attempts",originals}});
        string planPath=System.IO.Path.Combine(vault,"plan.json"); var handles=new List<IDisposable>();
        try {
            // Pinned handles on the vault, the slot's folder and the attempts' folder are held
            // until the finally block, across the transaction.
            GenerationRetirement.PinToRoot(root,vault,handles);
            handles.Add(GenerationFileIdentity.OpenPinnedDirectory(System.IO.Path.GetDirectoryName(slot.Path)));
            handles.Add(GenerationFileIdentity.OpenPinnedDirectory(System.IO.Path.GetDirectoryName(selected.Values.First().Directory)));
            // The plan is published only if absent; a plan left by an earlier run must equal this
            // basis, or the archive is held.
            if(!GenerationPath.RequirePlainFileOrAbsent(planPath))GenerationDurableFile.PublishNewText(vault,planPath,basis);
            if(GenerationDurableFile.ObserveStagedText(planPath).Payload!=basis)return "HOLD_ARCHIVE_PLAN_CONFLICT";
            // Returning before CommitTransaction disposes the transaction without committing, so
            // none of the staged moves take effect.
            using(var tx=CreateTransaction(IntPtr.Zero,IntPtr.Zero,0,0,0,0,null)) {
                if(tx.IsInvalid)return Unavailable();
                foreach(var original in selected.Values) {
                    string to=System.IO.Path.Combine(vault,original.AttemptId);
                    var bindings=(Dictionary<string,object>)originals[original.AttemptId];
                    if(!MoveAndBind(tx,original.Directory,to,
                            (string)bindings["directoryIdentity"],true))return Unavailable();
                }
                // The slot moves last, after every attempt directory, and is bound by file
                // identity rather than as a directory.
                if(!MoveAndBind(tx,slot.Path,System.IO.Path.Combine(vault,"slot.json"),slot.Identity,false))return Unavailable();
                if(interrupt!=null)interrupt("archive-staged");
                // Consumers and journals are checked again after staging, so anything that changed
                // during the moves blocks the commit.
                held=consumers();
                if(held!=null)return held;
                foreach(var original in selected.Values) {
                    var post=GenerationJournal.Inspect(original.Directory);
                    if(!post.Terminal || post.LastReceiptSha256!=original.LastReceiptSha256)return "HOLD_ARCHIVE_HISTORY_CHANGED";
                    string postGate=SharedOwnerPublicationArchiveGate(root,post);
                    if(postGate!=null)return postGate;
                    if(!GenerationMaterialRetention.IsSettledForArchive(
                        root,original.AttemptId,current.PointerPayload))
                        return "HOLD_TRANSACTION_MATERIAL";
                }
                if(!CommitTransaction(tx))return Unavailable();
            }
            if(interrupt!=null)interrupt("archive-committed");
            // After commit, both the archive and the slot namespace are read back in full; an
            // inconsistency throws rather than returning null.
            Read(root);GenerationRollbackSlot.ValidateNamespace(root);return null;
        }
        catch(DllNotFoundException) { return "HOLD_ATOMIC_ARCHIVE_UNAVAILABLE"; }
        catch(EntryPointNotFoundException) { return "HOLD_ATOMIC_ARCHIVE_UNAVAILABLE"; }
        finally {
            // Handles are released in reverse order of acquisition.
            for(int i=handles.Count-1;i>=0;i--)handles[i].Dispose();
        }
    }
    /// <summary>
    /// The Win32 error is read right after the failed call and formatted with the invariant
    /// culture.
    /// </summary>
    private static string Unavailable() { return "HOLD_ATOMIC_ARCHIVE_UNAVAILABLE:" + System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString(System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// Moves within the transaction, then reopens the destination through the same transaction and
    /// requires its file identity to match the one recorded before the move. False on any Win32
    /// failure.
    /// </summary>
    private static bool MoveAndBind(Microsoft.Win32.SafeHandles.SafeFileHandle tx,string from,string to,string identity,bool directory) {
        if(!MoveFileTransacted(from,to,IntPtr.Zero,IntPtr.Zero,0,tx))return false;
        using(var handle=CreateFileTransacted(to,0x80,7,IntPtr.Zero,3,0x02200000,IntPtr.Zero,tx,IntPtr.Zero,IntPtr.Zero)) {
            if(handle.IsInvalid)return false;GenerationFileIdentity.RequireArchiveHandleIdentity(handle,identity,directory);
        }
        return true;
    }
}
