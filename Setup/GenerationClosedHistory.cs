/*
 * Moves the closed history of a generation's rollback slot out of the live install tree into vault
 * groups named by a content hash, and checks those groups again when they are read. Archive looks
 * at every terminal attempt that named the generation as its old or new pointer. It then writes
 * plan.json with each selected attempt's directory identity and terminal receipt hash, and moves
 * the journals and the slot file into the group inside one kernel transaction. Read walks both
 * vaults, recomputes every binding in the plan, and throws InvalidDataException at the first
 * mismatch. MissingExactCode turns that walk into status codes, and Archive calls Read after
 * committing, so anything it writes must pass the same checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// All members are static and keep no state between calls, so each call reads the disk again.
/// </summary>
internal static class GenerationClosedHistory
{
	/// <summary>
	/// The value expected in objects.closedHistoryLookup of an attempt's first receipt. Attempts
	/// without it are never selected by Archive and are never accepted from a vault.
	/// </summary>
	internal const string Contract = "stable-setup-terminal-history-v1";
	/// <summary>
	/// Holds groups whose attempts are all COMMITTED. Archive picks RollbackVault as soon as any
	/// selected attempt is ROLLED_BACK, and ReadVault accepts ROLLED_BACK attempts only there.
	/// </summary>
	private const string Vault = "install/closed-history-v1";
	private const string RollbackVault = "install/closed-history-v2";
	/// <summary>
	/// Group directory names must equal GenerationHash.Text of "slotIdentity|slotSha256". The \z
	/// anchor rejects a trailing newline, which $ would let through.
	/// </summary>
	private static readonly Regex GroupName = new Regex("^[0-9a-f]{64}\\z");
	private static readonly Regex AttemptName = new Regex("^[0-9a-f]{32}\\z");

	/// <summary>
	/// The Kernel Transaction Manager lets all moves for one group commit together or not at all.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("KtmW32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
	private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateTransaction(IntPtr attributes, IntPtr id, uint flags, uint isolationLevel, uint isolationFlags, uint timeout, string description);
	[System.Runtime.InteropServices.DllImport("KtmW32.dll", SetLastError = true)]
	private static extern bool CommitTransaction(Microsoft.Win32.SafeHandles.SafeFileHandle transaction);
	[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
	private static extern bool MoveFileTransacted(string source, string destination, IntPtr progress, IntPtr data, uint flags, Microsoft.Win32.SafeHandles.SafeFileHandle transaction);
	[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
	private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileTransacted(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template, Microsoft.Win32.SafeHandles.SafeFileHandle transaction, IntPtr miniVersion, IntPtr extended);

	/// <summary>
	/// Reads a pointer payload that a receipt stores as JSON text and returns its generationId. It
	/// returns "" when the field is missing or empty, and a non-empty payload must contain
	/// generationId.
	/// </summary>
	internal static string PointerGeneration(System.Collections.Generic.Dictionary<string, object> receipt, string field)
	{
		string pointer = GenerationJson.String(receipt, field, false);
		return pointer.Length == 0 ? "" : GenerationJson.String(GenerationJson.ParseObject(pointer), "generationId", true);
	}
	/// <summary>
	/// Returns false for an attempt with no receipts, because the contract is looked up only in the
	/// first receipt.
	/// </summary>
	private static bool HasContract(GenerationAttemptInspection h)
	{
		return h.Receipts.Count != 0 && GenerationJson.String(GenerationJson.Object(h.Receipts[0], "objects"), "closedHistoryLookup", false) == Contract;
	}
	/// <summary>
	/// This is the record stored for each attempt in plan.json. ReadVault rebuilds it after the
	/// move and compares canonical JSON, so the directory identity must survive the move and the
	/// terminal receipt must not change afterwards.
	/// </summary>
	private static System.Collections.Generic.Dictionary<string, object> Proof(GenerationAttemptInspection h)
	{
		return new System.Collections.Generic.Dictionary<string, object>{{ "directoryIdentity", GenerationFileIdentity.Capture(h.Directory) }, { "terminalSha256", h.LastReceiptSha256 }};
	}
	/// <summary>
	/// Every binding failure raises this one code, which MissingExactCode maps to
	/// EXACT_ATTEMPT_ARCHIVE_BINDING_BLOCKED.
	/// </summary>
	private static void Require(bool condition)
	{
		if (!condition) throw new InvalidDataException("CLOSED_HISTORY_BINDING_INVALID");
	}
	internal static System.Collections.Generic.List<GenerationAttemptInspection> Read(string root)
	{
		System.Collections.Generic.List<GenerationAttemptInspection> result = new System.Collections.Generic.List<GenerationAttemptInspection>();
		// Both vaults share this set, so an attempt id that appears twice anywhere in the archive
		// makes the whole read throw.
		System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
		ReadVault(root, Vault, seen, result);
		ReadVault(root, RollbackVault, seen, result);
		return result;
	}
	private static void ReadVault(string root, string relative, System.Collections.Generic.HashSet<string> seen, System.Collections.Generic.List<GenerationAttemptInspection> result)
	{
		// A vault directory that does not exist yet adds nothing to the result.
		if (!GenerationPath.TryRequireOwnedPlainDirectory(root, relative)) return;
		string vault = GenerationPath.RequireOwnedPlainDirectory(root, relative, false);
		foreach (string group in Directory.GetFileSystemEntries(vault))
		{
			string groupName = Path.GetFileName(group);
			// Every entry in a vault must be a group directory with a well-formed name, so a stray
			// file fails the read.
			Require(GroupName.IsMatch(groupName));
			string dir = GenerationPath.RequireOwnedPlainDirectory(vault, groupName, false);
			System.Collections.Generic.HashSet<string> names = new System.Collections.Generic.HashSet<string>(Directory.GetFileSystemEntries(dir).Select(Path.GetFileName), StringComparer.Ordinal);
			// Archive writes plan.json before its transaction starts, so a group without slot.json
			// is a run that never committed. That group may hold only the plan or nothing at all,
			// and it adds no attempts.
			if (!names.Contains("slot.json"))
			{
				Require(names.Count == 0 || (names.Count == 1 && names.Contains("plan.json")));
				continue;
			}
			System.Collections.Generic.Dictionary<string, object> declaredValue = GenerationJson.ParseObject(GenerationDurableFile.ObserveStagedText(Path.Combine(dir, "plan.json")).Payload);
			GenerationStagedText slotOnDisk = GenerationDurableFile.ObserveStagedText(Path.Combine(dir, "slot.json"));
			// The group name must be the hash of the archived slot's identity and hash. The plan
			// must also have been written for this root and must name that same slot.
			Require(groupName == GenerationHash.Text(slotOnDisk.Identity + "|" + slotOnDisk.Sha256) && GenerationJson.String(declaredValue, "rootIdentity", true) == GenerationFileIdentity.Capture(root) && GenerationJson.String(declaredValue, "slotIdentity", true) == slotOnDisk.Identity && GenerationJson.String(declaredValue, "slotSha256", true) == slotOnDisk.Sha256);
			System.Collections.Generic.Dictionary<string, object> slotValue = GenerationJson.ParseObject(slotOnDisk.Payload);
			string groupGeneration = GenerationJson.String(slotValue, "generationId", true);
			// RelativePath is rebuilt from the generation id. The slot itself is bound by identity
			// and hash, not by where it now sits.
			GenerationRollbackSlotProof slot = new GenerationRollbackSlotProof{GenerationId = groupGeneration, RelativePath = "install/rollback/" + groupGeneration + ".json", Identity = slotOnDisk.Identity, Sha256 = slotOnDisk.Sha256, GenerationDirectoryIdentity = GenerationJson.String(slotValue, "generationDirectoryIdentity", true)};
			System.Collections.Generic.Dictionary<string, object> planned = GenerationJson.Object(declaredValue, "attempts");
			// The group must hold exactly the planned attempts plus plan.json and slot.json. For
			// example, two planned attempts require exactly four entries.
			Require(planned.Count > 0 && names.Count == planned.Count + 2);
			bool sawRolledBack = false;
			int proofCount = 0;
			foreach (System.Collections.Generic.KeyValuePair<string, object> item in planned)
			{
				string id = item.Key;
				Require(AttemptName.IsMatch(id) && seen.Add(id) && names.Contains(id));
				// An archived attempt must no longer appear in the live transactions directory.
				GenerationPath.RequireAbsentPath(root, "install/transactions/" + id);
				GenerationAttemptInspection h = GenerationJournal.Inspect(GenerationPath.RequireOwnedPlainDirectory(dir, id, false));
				bool attemptRolledBack = h.LastState == "ROLLED_BACK";
				// COMMITTED is accepted in both vaults, but ROLLED_BACK only in the rollback
				// vault. The recomputed proof must match what the plan recorded before the move.
				Require(h.Terminal && !h.Corrupt && !h.Retryable &&
				        (h.LastState == "COMMITTED" || (relative == RollbackVault && attemptRolledBack)) &&
				        h.AttemptId == id && HasContract(h) &&
				        PointerGeneration(h.LastReceipt, "oldPointerPayload") == groupGeneration &&
				        GenerationJson.Canonical(item.Value) == GenerationJson.Canonical(Proof(h)));
				if (relative == RollbackVault)
				{
					// No current authority exists when reading from a vault, so null is passed on.
					// proofCount counts the attempts that logged the slot's create intent.
					if (RequireSlotHistory(root, h, slot, null)) proofCount += 1;
					sawRolledBack = sawRolledBack || attemptRolledBack;
				}
				else GenerationRollbackSlot.RequireCommitBinding(GenerationJson.Object(h.LastReceipt, "objects"), slot);
				result.Add(h);
			}
			// A rollback-vault group needs at least one rolled-back attempt and exactly one
			// creator of the slot. One committed creator plus one rolled-back attempt passes, but
			// two creators fail.
			if (relative == RollbackVault) Require(sawRolledBack && proofCount == 1);
		}
	}
	/// <summary>
	/// Checks that the attempt's receipts readied the rollback pointer once and returns whether
	/// this attempt also recorded the create intent. ReadVault passes current as null, and Archive
	/// passes the live authority through to the material-history check.
	/// </summary>
	private static bool RequireSlotHistory(string root, GenerationAttemptInspection h, GenerationRollbackSlotProof slot, GenerationAuthorityDecision current)
	{
		System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> ready = h.Receipts.FindAll(row => GenerationJson.String(row, "state", true) == "ROLLBACK_POINTER_READY");
		int creates = h.Receipts.FindAll(row => GenerationJson.String(row, "state", true) == "ROLLBACK_POINTER_CREATE_INTENT").Count;
		// Exactly one READY receipt must exist. At most one CREATE_INTENT may exist, because the
		// slot may have been created by a different attempt.
		Require(ready.Count == 1 && creates <= 1);
		GenerationRollbackSlot.ValidateReadyReceipt(ready[0], slot, creates == 1);
		if (h.LastState == "COMMITTED") GenerationRollbackSlot.RequireCommitBinding(GenerationJson.Object(h.LastReceipt, "objects"), slot);
		else
		{
			// A non-committed attempt reaching here must be a closed published rollback. Anything
			// else throws instead of returning false.
			Require(IsClosedPublishedRollback(h));
			GenerationMaterialRetention.RequireClosedMaterialHistory(root, h, current);
		}
		return creates == 1;
	}
	/// <summary>
	/// Returns false instead of throwing, so callers can fall back to a keep code. The receipt just
	/// before the terminal must be ROLLBACK_INTENT, having seen the failed pointer present, and the
	/// terminal must restore the old authority with no repair pending.
	/// </summary>
	internal static bool IsClosedPublishedRollback(GenerationAttemptInspection h)
	{
		if (h.LastState != "ROLLED_BACK" || h.Receipts.Count < 2 || !HasContract(h)) return false;
		System.Collections.Generic.Dictionary<string, object> intent = h.Receipts[h.Receipts.Count - 2];
		System.Collections.Generic.Dictionary<string, object> terminal = GenerationJson.Object(h.LastReceipt, "objects");
		return !terminal.ContainsKey("repairRequired") &&
			GenerationJson.String(terminal, "recovery", false) == "failed_new_generation_restored_exact_old_authority" &&
			GenerationJson.String(intent, "state", true) == "ROLLBACK_INTENT" &&
			GenerationJson.String(GenerationJson.Object(intent, "objects"), "failedPointerObserved", false) == "present";
	}
	internal static string MissingExactCode(string root, string id)
	{
		// An id that is not 32 lowercase hex digits cannot be archived, so it is reported missing
		// without reading the disk.
		if (!AttemptName.IsMatch(id)) return "EXACT_ATTEMPT_MISSING_BLOCKED";
		try
		{
			// Read validates the whole archive first, so a bad group anywhere blocks the answer
			// even for an unrelated id.
			foreach (GenerationAttemptInspection h in Read(root)) if (h.AttemptId == id) return h.LastState == "ROLLED_BACK" ? "EXACT_ATTEMPT_ARCHIVED_ROLLED_BACK_NOT_CURRENT" : "EXACT_ATTEMPT_ARCHIVED_COMMITTED_NOT_CURRENT";
			return "EXACT_ATTEMPT_MISSING_BLOCKED";
		}
		catch (InvalidDataException) { return "EXACT_ATTEMPT_ARCHIVE_BINDING_BLOCKED"; }
		catch (IOException) { return "EXACT_ATTEMPT_ARCHIVE_IO_BLOCKED"; }
		catch (UnauthorizedAccessException) { return "EXACT_ATTEMPT_ARCHIVE_ACCESS_BLOCKED"; }
	}
	/// <summary>
	/// Decides whether a committed attempt that republished gid by adopting the existing version
	/// may stay behind when gid's slot is archived. Any failed check, or any data, IO or access
	/// error, counts as not settled.
	/// </summary>
	internal static bool IsSettledAdoption(string root, string gid, GenerationAttemptInspection owner, GenerationAttemptInspection adopter, GenerationAuthorityDecision current)
	{
		if (adopter.Corrupt || adopter.Retryable || !adopter.Terminal || adopter.LastState != "COMMITTED" || !HasContract(adopter) || !current.Allowed || current.GenerationId == gid) return false;
		try
		{
			System.Collections.Generic.Dictionary<string, object> terminal = adopter.LastReceipt;
			string pointerText = GenerationJson.String(terminal, "newPointerPayload", true);
			System.Collections.Generic.Dictionary<string, object> pointer = GenerationJson.ParseObject(pointerText);
			// The terminal pointer must name gid and this adopter. No earlier receipt may carry a
			// different new pointer payload.
			if (GenerationJson.String(pointer, "generationId", true) != gid || GenerationJson.String(pointer, "publishedAttemptId", true) != adopter.AttemptId || adopter.Receipts.Exists(row => {
				string text = GenerationJson.String(row, "newPointerPayload", false);
				return text.Length != 0 && text != pointerText;
			})) return false;
			// An installation that still keeps a retained binding for this attempt is treated as
			// in use.
			if (KeepDataInstallation.HasLedger(root) && GenerationPath.RequirePlainFileOrAbsent(GenerationPath.UnderRoot(root, "install/retained-bindings-v1/" + adopter.AttemptId + ".json"))) return false;
			System.Collections.Generic.Dictionary<string, object> staged = adopter.Receipts.Find(row => GenerationJson.String(row, "state", true) == "CANDIDATE_READY");
			if (staged == null) return false;
			System.Collections.Generic.Dictionary<string, object> staging = GenerationJson.Object(staged, "objects");
			if (GenerationJson.String(staging, "adoption", true) != "idempotent_existing" || GenerationJson.String(staging, "versionPath", true) != "versions/" + gid) return false;
			System.Collections.Generic.Dictionary<string, object> ownership = GenerationRetirement.OriginalOwnership(root, gid, owner);
			// The adopted version directory and manifest hash must match the original owner's.
			// This shows the adopter reused the owner's material and did not replace it.
			if (GenerationJson.String(staging, "versionDirectoryIdentity", true) != (string)ownership["directoryIdentity"] || GenerationJson.String(pointer, "generationManifestSha256", true) != (string)ownership["manifestSha256"]) return false;
			return GenerationMaterialRetention.IsSettledForArchive(root, adopter.AttemptId, current.PointerPayload);
		}
		catch (InvalidDataException) { return false; }
		catch (IOException) { return false; }
		catch (UnauthorizedAccessException) { return false; }
	}
	// Returns null when no shared owner publication constrains the owner archive.
	private static string SharedOwnerPublicationArchiveGate(string root, GenerationAttemptInspection attempt)
	{
		// Only committed attempts published a new pointer, so all other attempts are never held
		// here.
		if (attempt.LastState != "COMMITTED") return null;
		return GenerationRetirement.SharedComponentOwnerDisposition(root, PointerGeneration(attempt.LastReceipt, "newPointerPayload"), "KEEP_COMPONENT_OWNER_PUBLICATION", null);
	}
	/// <summary>
	/// Returns null after archiving gid's slot history and checking it again, and also returns null
	/// when gid has no slot. Otherwise it returns a KEEP_, HOLD_ or ELIGIBLE_ code, or a code from
	/// consumers or the shared-publication gate. With collect false it stops after the checks, and
	/// verifyTree runs before any write. consumers is asked before the moves and again before
	/// commit, and interrupt receives a stage name.
	/// </summary>
	internal static string Archive(string root, string gid, GenerationAttemptInspection owner, string ownerIdentity, bool collect, Func<string> consumers, Action verifyTree, Action<string> interrupt)
	{
		GenerationAuthorityDecision current = GenerationAuthority.InspectForObservation(root);
		if (!current.Allowed || current.GenerationId == gid) return "KEEP_CURRENT";
		string activeId = GenerationJson.String(GenerationJson.ParseObject(current.PointerPayload), "publishedAttemptId", true);
		System.Collections.Generic.List<GenerationAttemptInspection> history = GenerationRetirement.TerminalHistory(root);
		GenerationAttemptInspection activeAttempt = history.Find(h => h.AttemptId == activeId);
		// When the active attempt's old pointer is gid, gid's slot is still the live rollback
		// target.
		if (activeAttempt == null || activeAttempt.LastState != "COMMITTED" || PointerGeneration(activeAttempt.LastReceipt, "oldPointerPayload") == gid) return "KEEP_ORIGINAL_ROLLBACK_SLOT";
		GenerationRollbackSlotProof rollbackSlot;
		System.Collections.Generic.Dictionary<string, GenerationRollbackSlotProof> slots = GenerationRollbackSlot.ValidateNamespace(root);
		// No slot means nothing is moved, and the caller gets the same null as success.
		if (!slots.TryGetValue(gid, out rollbackSlot)) return null;
		// The slot must belong to the owner's generation directory that the caller identified.
		if (rollbackSlot.GenerationDirectoryIdentity != ownerIdentity) return "HOLD_SLOT_OWNER_IDENTITY";
		// Ordinal sorting fixes the order of the moves and of the plan's attempts.
		System.Collections.Generic.SortedDictionary<string, GenerationAttemptInspection> selected = new System.Collections.Generic.SortedDictionary<string, GenerationAttemptInspection>(StringComparer.Ordinal);
		System.Collections.Generic.Dictionary<string, object> planned = new System.Collections.Generic.Dictionary<string, object>();
		foreach (GenerationAttemptInspection h in history)
		{
			// Attempts that never replaced gid matter only if they published gid. Such an attempt
			// blocks archiving unless it is a settled adoption.
			if (!h.Receipts.Exists(row => PointerGeneration(row, "oldPointerPayload") == gid))
			{
				if (h.AttemptId == owner.AttemptId) continue;
				if (!h.Receipts.Exists(row => PointerGeneration(row, "newPointerPayload") == gid) || IsSettledAdoption(root, gid, owner, h, current)) continue;
				return "HOLD_OTHER_ATTEMPT";
			}
			// Every attempt that replaced gid must be closed, non-active and under the contract,
			// and its terminal receipt must still name gid as the old pointer.
			if (h.AttemptId == activeId || (h.LastState != "COMMITTED" && !IsClosedPublishedRollback(h)) || !HasContract(h) || PointerGeneration(h.LastReceipt, "oldPointerPayload") != gid) return "KEEP_ORIGINAL_ROLLBACK_SLOT";
			if (KeepDataInstallation.HasLedger(root) && GenerationPath.RequirePlainFileOrAbsent(GenerationPath.UnderRoot(root, "install/retained-bindings-v1/" + h.AttemptId + ".json"))) return "KEEP_RETAINED_INSTALLATION";
			string sharedPublication = SharedOwnerPublicationArchiveGate(root, h);
			if (sharedPublication != null) return sharedPublication;
			if (!GenerationMaterialRetention.IsSettledForArchive(root, h.AttemptId, current.PointerPayload)) return "HOLD_TRANSACTION_MATERIAL";
			if (h.LastState == "COMMITTED") GenerationAuthority.VerifyHistoricalCommittedMaterial(root, h);
			// A broken slot history throws InvalidDataException here instead of returning a code.
			RequireSlotHistory(root, h, rollbackSlot, current);
			selected.Add(h.AttemptId, h);
			planned[h.AttemptId] = Proof(h);
		}
		if (selected.Count == 0) return "KEEP_ORIGINAL_ROLLBACK_SLOT";
		if (!collect) return "ELIGIBLE_CLOSED_ROLLBACK_SLOT";
		verifyTree();
		string heldBeforeMove = consumers();
		if (heldBeforeMove != null) return heldBeforeMove;
		string slotHash = GenerationHash.Text(rollbackSlot.Identity + "|" + rollbackSlot.Sha256);
		// This choice matches ReadVault's rule that ROLLED_BACK attempts are accepted only in the
		// rollback vault.
		string vaultRelative = selected.Values.Any(h => h.LastState == "ROLLED_BACK") ? RollbackVault : Vault;
		string archiveRoot = GenerationPath.RequireOwnedPlainDirectory(
			GenerationPath.RequireOwnedPlainDirectory(root, vaultRelative, true), slotHash, true);
		// The plan carries exactly the fields that ReadVault compares against the root, the slot
		// and each attempt.
		string payload = GenerationJson.Canonical(new System.Collections.Generic.Dictionary<string, object>{{ "rootIdentity", GenerationFileIdentity.Capture(root) }, { "slotIdentity", rollbackSlot.Identity }, { "slotSha256", rollbackSlot.Sha256 }, { "attempts", planned }});
		string plan = Path.Combine(archiveRoot, "plan.json");
		// Pins keep the archive path, the slot's directory and the attempts' parent directory held
		// open until the finally block.
		System.Collections.Generic.List<IDisposable> pins = new System.Collections.Generic.List<IDisposable>();
		try
		{
			GenerationRetirement.PinToRoot(root, archiveRoot, pins);
			pins.Add(GenerationFileIdentity.OpenPinnedDirectory(Path.GetDirectoryName(rollbackSlot.Path)));
			pins.Add(GenerationFileIdentity.OpenPinnedDirectory(Path.GetDirectoryName(selected.Values.First().Directory)));
			// A plan left by an interrupted run is reused only if it is identical, so retrying the
			// same selection is allowed but a changed selection is held.
			if (!GenerationPath.RequirePlainFileOrAbsent(plan)) GenerationDurableFile.PublishNewText(archiveRoot, plan, payload);
			if (GenerationDurableFile.ObserveStagedText(plan).Payload != payload) return "HOLD_ARCHIVE_PLAN_CONFLICT";
			// All-zero arguments give default security, no timeout and no description.
			using (Microsoft.Win32.SafeHandles.SafeFileHandle tx = CreateTransaction(IntPtr.Zero, IntPtr.Zero, 0, 0, 0, 0, null))
			{
				if (tx.IsInvalid) return Unavailable();
				foreach (GenerationAttemptInspection h in selected.Values)
				{
					string to = Path.Combine(archiveRoot, h.AttemptId);
					System.Collections.Generic.Dictionary<string, object> expected = (System.Collections.Generic.Dictionary<string, object>)planned[h.AttemptId];
					// Returning before CommitTransaction leaves every staged move uncommitted.
					if (!MoveAndBind(tx, h.Directory, to, (string)expected["directoryIdentity"], true)) return Unavailable();
				}
				if (!MoveAndBind(tx, rollbackSlot.Path, Path.Combine(archiveRoot, "slot.json"), rollbackSlot.Identity, false)) return Unavailable();
				if (interrupt != null) interrupt("archive-staged");
				// Consumers are asked again after the moves are staged but before commit.
				string heldAfterStaging = consumers();
				if (heldAfterStaging != null) return heldAfterStaging;
				foreach (GenerationAttemptInspection h in selected.Values)
				{
					// Each journal is read again at its original path. Its terminal receipt hash
					// must still equal the one written into the plan.
					GenerationAttemptInspection after = GenerationJournal.Inspect(h.Directory);
					if (!after.Terminal || after.LastReceiptSha256 != h.LastReceiptSha256) return "HOLD_ARCHIVE_HISTORY_CHANGED";
					string afterPublication = SharedOwnerPublicationArchiveGate(root, after);
					if (afterPublication != null) return afterPublication;
					if (!GenerationMaterialRetention.IsSettledForArchive(root, h.AttemptId, current.PointerPayload)) return "HOLD_TRANSACTION_MATERIAL";
				}
				if (!CommitTransaction(tx)) return Unavailable();
			}
			if (interrupt != null) interrupt("archive-committed");
			// Read throws if the committed group fails validation, so a bad archive surfaces as an
			// exception rather than null.
			Read(root);
			GenerationRollbackSlot.ValidateNamespace(root);
			return null;
		}
		catch (DllNotFoundException) { return "HOLD_ATOMIC_ARCHIVE_UNAVAILABLE"; }
		catch (EntryPointNotFoundException) { return "HOLD_ATOMIC_ARCHIVE_UNAVAILABLE"; }
		finally { for (int i = pins.Count - 1; i >= 0; i--) pins[i].Dispose(); }
	}
	/// <summary>
	/// Must be called straight after the failing P/Invoke so the captured last error belongs to
	/// that call. For example, error 2 gives the suffix ":2".
	/// </summary>
	private static string Unavailable()
	{
		return "HOLD_ATOMIC_ARCHIVE_UNAVAILABLE:" + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture);
	}
	private static bool MoveAndBind(Microsoft.Win32.SafeHandles.SafeFileHandle tx, string from, string to, string identity, bool directory)
	{
		// Flags 0 omit MOVEFILE_REPLACE_EXISTING, so the move fails if the destination already
		// exists.
		if (!MoveFileTransacted(from, to, IntPtr.Zero, IntPtr.Zero, 0, tx)) return false;
		// Opens the moved path in the same transaction with FILE_READ_ATTRIBUTES,
		// read/write/delete sharing and OPEN_EXISTING. Backup semantics allow opening directories,
		// and open-reparse-point keeps links from being followed.
		using (Microsoft.Win32.SafeHandles.SafeFileHandle h = CreateFileTransacted(to,
			0x00000080, 0x00000007, IntPtr.Zero,
			3, 0x02000000 | 0x00200000, IntPtr.Zero, tx, IntPtr.Zero, IntPtr.Zero))
		{
			if (h.IsInvalid) return false;
			// The moved object must still have the identity recorded before the move, which binds
			// the archive to the exact directory or file that was selected.
			GenerationFileIdentity.RequireArchiveHandleIdentity(h, identity, directory);
		}
		return true;
	}
}
