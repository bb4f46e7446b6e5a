/*
 * Decides whether a candidate generation id still has consumers under a root directory. It returns
 * either a reason code, or a disposable object that keeps open the files it read. Acquire scans
 * the tree twice. The first pass builds an ordered observation log. The second pass repeats the
 * scan while keeping every opened file handle, and the two logs must match exactly. The scan
 * covers empty domain directories, the instance registry and its backup, each registered AVD's
 * config, hardware ini, disk chain and snapshot, migration backups, the config allow-list, and the
 * cache generation tree. Any failed check throws a private Decision carrying the reason code; KEEP
 * reasons mean the candidate itself is still referenced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Each instance is used for one pass only: Scan accumulates observations, counters, visited sets
/// and held handles in fields, so Acquire builds a fresh instance for each pass.
/// </summary>
internal sealed class GenerationConsumerReferences : IDisposable {
    /// <summary>
    /// Carries the reason code as its message; it is thrown from any depth of the scan and caught
    /// only in Acquire, where the message becomes the decision.
    /// </summary>
    private sealed class Decision : Exception {
        public Decision(string code): base(code) {}
    }
    /// <summary>
    /// A generation id is the literal prefix "sha256-" followed by 64 lowercase hex digits; \z
    /// rejects the trailing newline that $ would still accept.
    /// </summary>
    private static readonly Regex Gid = new Regex("^sha256-[0-9a-f]{64}\\z");
    /// <summary>
    /// AVD names and instance keys are limited to ASCII letters, digits, underscore and hyphen, so
    /// they cannot add separators or dots when combined into paths.
    /// </summary>
    private static readonly Regex Name = new Regex("^[A-Za-z0-9_-]+\\z");
    /// <summary>
    /// The second constructor argument makes decoding throw on invalid UTF-8.
    /// DecoderFallbackException is an ArgumentException, so Acquire reports malformed text as
    /// HOLD_CONSUMER_INPUT_INVALID.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Case-insensitive ordinal comparer used for file names, AVD names and physical paths.
    /// </summary>
    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// The only per-AVD writable disk leaves: they are the only names accepted as direct AVD disks,
    /// as relative qcow backing names, and as media paths resolved inside the AVD directory.
    /// </summary>
    private static readonly string[] DiskNames = new string[] {
        "userdata-qemu.img", "userdata-qemu.img.qcow2", "cache.img", "cache.img.qcow2",
        "encryptionkey.img", "encryptionkey.img.qcow2", "sdcard.img"
    };
    /// <summary>
    /// Every key here must appear exactly once in a migration-backup config.ini; BackupSource
    /// counts these to prove the set is complete.
    /// </summary>
    private static readonly HashSet<string> BackupConfigKeys = new HashSet<string>(StringComparer.Ordinal) {
        "avd.ini.encoding","AvdId","abi.type","hw.cpu.arch","image.sysdir.1","hw.ramSize","hw.cpu.ncore","hw.lcd.density",
        "hw.lcd.width","hw.lcd.height","disk.dataPartition.size","hw.gpu.enabled","hw.gpu.mode","hw.screen","hw.rotaryInput",
        "hw.keyboard","hw.mainKeys","hw.sdCard","hw.lcd.vsync","tag.id","tag.display"
    };
    /// <summary>
    /// Accepted in a backup config.ini but not counted toward the required set.
    /// </summary>
    private static readonly HashSet<string> OptionalBackupConfigKeys = new HashSet<string>(StringComparer.Ordinal) {
        "hw.gltransport"
    };
    /// <summary>
    /// The only .img leaves allowed directly inside a cached system-image directory; each one's
    /// first page must also match a listed digest.
    /// </summary>
    private static readonly HashSet<string> SdkDiskLeaves = new HashSet<string>(StringComparer.Ordinal) {
        "encryptionkey.img","ramdisk.img","system_dlkm.img","system.img","userdata.img","vendor.img"
    };
    /// <summary>
    /// Accepted values of GenerationHash.Bytes over the first 512 bytes of an SDK disk leaf; any
    /// other leading page holds the generation.
    /// </summary>
    private static readonly HashSet<string> VerifiedRawProbePages = new HashSet<string>(StringComparer.Ordinal) {
        "9bdd1c0fe0cd2473aabdf0e1673904d053d021e48a44ea8b41b3f18ed8e0eb18",
        "92bf5b6012c8a3e47cec7f41afa0ec577da2647c377fefdaac0a69e11e8884a4",
        "bc39f738d3665a1f4045d9a8762acc14e9dccc1dcb8e627564b15da0b2be8c45",
        "1e22862cad48276c36d88a8687c0d87b951ff28f099da06754a16b2c71fc165c",
        "076a27c79e5ace2a3d47f9dd2e83e4ff6ea8872b3c2218f66c92b89b55f36560",
        "0feff7a0ff111c22b5947e313681d846517e2c2c2c23d8d7943f1bf576fbbce1"
    };
    /// <summary>
    /// Relative runtime paths whose sha256 field, in either a version manifest or a historical
    /// reader record, must equal the paired value before SDK disk leaves are accepted.
    /// </summary>
    private static readonly Dictionary<string, string> ProbeRuntimeFiles = new Dictionary<string, string>(StringComparer.Ordinal) {
        { "runtime/emulator/runtime-identity.json", "18eca6425aa8abd7c050f6dc85e2d7f95a0f8baeab1f3eb29b8af9924fe21fb4" },
        { "runtime/emulator/qemu-img.exe", "5cf0798da6eb773da8b56108ac8e2d5359f77a94c72bd6161b03e36fdc2703b9" },
        { "runtime/emulator/qemu/windows-x86_64/qemu-system-x86_64.exe", "f2a0eb64bdbdae916f5b464303448fffbb45f8e240ad748867555db86b6f3b01" },
        { "runtime/emulator/qemu/windows-x86_64/qemu-system-x86_64-headless.exe", "95513ddb774f4947965e6a04b275086ddde61635ccb0dd6cf9b03fe996cb1bce" }
    };
    /// <summary>
    /// root is the validated plain directory, candidate is the generation under test, and vms is
    /// root\vms.
    /// </summary>
    private readonly string root, candidate, vms;
    /// <summary>
    /// Running count of directory entries enumerated across the whole pass, capped at 32768 in
    /// Children.
    /// </summary>
    private int entries;
    /// <summary>
    /// Running total of bytes read through Small in this pass, capped at 32 MiB; a file read twice
    /// counts twice.
    /// </summary>
    private long textBytes;
    /// <summary>
    /// Set only on Acquire's second pass; it makes Read keep newly opened streams in held instead
    /// of closing them.
    /// </summary>
    private bool retainFiles;
    /// <summary>
    /// Ordered log of directory identities, sorted name lists, file identities and lengths, content
    /// hashes and backing paths. The two passes compare it element by element, so every scan step
    /// must visit inputs in a deterministic order.
    /// </summary>
    private readonly List<string> observations = new List<string>();
    /// <summary>
    /// Disks already walked in this pass. A top-level Disk call returns early for these, so a disk
    /// named from config, hardware ini and snapshot is read only once.
    /// </summary>
    private readonly HashSet<string> inspectedDisks = new HashSet<string>(Names);
    /// <summary>
    /// The .avd and .ini names claimed by registry rows from either registry file; Scan then
    /// rejects any vms entry not claimed here.
    /// </summary>
    private readonly HashSet<string> registeredAvds = new HashSet<string>(Names);
    /// <summary>
    /// Retained read streams keyed by path. They are opened with FileShare.Read, so other processes
    /// cannot open these files for writing while the returned object is alive.
    /// </summary>
    private readonly Dictionary<string, FileStream> held = new Dictionary<string, FileStream>(Names);
    /// <summary>
    /// Paths that some qcow header declared as raw-format backing; a non-qcow disk is accepted only
    /// once its path is in this set.
    /// </summary>
    private readonly HashSet<string> declaredRaw = new HashSet<string>(Names);
    /// <summary>
    /// generationId was already validated by Acquire; the root must be a plain directory or
    /// construction throws.
    /// </summary>
    private GenerationConsumerReferences(string rootPath, string gid) {
        root = GenerationPath.RequirePlainDirectory(rootPath);
        candidate = gid;
        vms = Path.Combine(root, "vms");
    }
    /// <summary>
    /// Central assertion: a false condition throws Decision with the given reason code.
    /// </summary>
    private static void Require(bool ok, string reason) { if (!ok) throw new Decision(reason); }

    /// <summary>
    /// Disposing releases every retained handle, which ends the hold that a successful Acquire
    /// handed to its caller.
    /// </summary>
    public void Dispose() {
        foreach (FileStream stream in held.Values) stream.Dispose();
        held.Clear();
    }
    /// <summary>
    /// Runs a full Acquire and releases the handles at once. A using block on a null result is a
    /// no-op, so failures simply return the reason code; null means no consumer was found.
    /// </summary>
    internal static string Check(string root, string generationId) {
        string decision; using (Acquire(root, generationId, out decision)) return decision;
    }
    /// <summary>
    /// On success, returns the second-pass instance with decision null. On any failure it returns
    /// null and sets decision to a reason code.
    /// </summary>
    internal static IDisposable Acquire(string root, string generationId, out string decision) {
        // This default is the result for the early return on a null or malformed generation id.
        decision = "HOLD_INVALID_GENERATION";
        if (generationId == null || !Gid.IsMatch(generationId)) return null;
        GenerationConsumerReferences held = null;
        try {
            // The first pass keeps no handles; it only produces the baseline observation log.
            var first = new GenerationConsumerReferences(root, generationId); first.Scan();
            held = new GenerationConsumerReferences(root, generationId);
            // The second pass re-reads everything and keeps each file open, so a file cannot be
            // rewritten once it has been observed.
            held.retainFiles = true; held.Scan();
            // Equal logs show that no directory listing, file identity, length, write time, hash
            // or backing path changed between the passes; otherwise the generation is held.
            Require(first.observations.SequenceEqual(held.observations), "HOLD_CONSUMERS_CHANGED");
            // Clearing the local before finally runs keeps the successful instance from being
            // disposed; ownership of its handles passes to the caller.
            var result = held; held = null; decision = null; return result;
        } catch (Decision e) { decision = e.Message; }
        catch (IOException) { decision = "HOLD_CONSUMER_INPUT_UNREADABLE"; }
        catch (UnauthorizedAccessException) { decision = "HOLD_CONSUMER_INPUT_UNREADABLE"; }
        catch (ArgumentException) { decision = "HOLD_CONSUMER_INPUT_INVALID"; }
        catch (InvalidOperationException) { decision = "HOLD_CONSUMER_INPUT_INVALID"; }
        catch (FormatException) { decision = "HOLD_CONSUMER_INPUT_INVALID"; }
        catch (NotSupportedException) { decision = "HOLD_CONSUMER_INPUT_UNSUPPORTED"; }
        catch (System.Security.SecurityException) { decision = "HOLD_CONSUMER_INPUT_UNREADABLE"; }
        catch (InvalidDataException) { decision = "HOLD_CONSUMER_INPUT_INVALID"; }
        finally { if (held != null) held.Dispose(); }
        // Reached only after one of the handlers above has set the decision.
        return null;
    }
    /// <summary>
    /// Logs the directory's identity and its sorted child names, then returns those names; every
    /// directory the scan inspects goes through here.
    /// </summary>
    private string[] Children(string directory) {
        string path = GenerationPath.RequirePlainDirectory(directory);
        observations.Add("dir:" + path + ":" + GenerationFileIdentity.Capture(path));
        var names = new List<string>();
        foreach (string entry in Directory.EnumerateFileSystemEntries(path)) {
            // The counter is per pass, not per directory, so the limit bounds the total inventory
            // the scan will enumerate.
            Require(++entries <= 32768, "HOLD_CONSUMER_INVENTORY_LIMIT");
            names.Add(Path.GetFileName(entry));
        }
        // Ordinal sorting removes file-system enumeration order from both the returned array and
        // the log, which keeps the two passes comparable.
        names.Sort(StringComparer.Ordinal);
        observations.Add("names:" + string.Join("|", names.ToArray()));
        return names.ToArray();
    }
    /// <summary>
    /// Case-insensitive membership test over an array of names.
    /// </summary>
    private static bool Has(string[] names, string name) { return Array.Exists(names, n => Names.Equals(n, name)); }
    /// <summary>
    /// The dir is trimmed and one backslash appended, so C:\a\b is under C:\a but C:\ab is not, and
    /// the dir itself does not count as under itself.
    /// </summary>
    private static bool Under(string path, string dir) {
        // Physical paths compare case-insensitively.
        return path.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns null when the key is missing or the value is not a string; for example, a numeric
    /// value yields null.
    /// </summary>
    private static string Field(Dictionary<string, object> row, string key) { object value; return row.TryGetValue(key, out value) ? value as string : null; }
    /// <summary>
    /// Non-object values, including JSON null, hold with HOLD_CONSUMER_OBJECT_UNKNOWN.
    /// </summary>
    private static Dictionary<string, object> Object(object value) { var map = value as Dictionary<string, object>; Require(map != null, "HOLD_CONSUMER_OBJECT_UNKNOWN"); return map; }
    /// <summary>
    /// Accepts only a drive-letter absolute path with no further colon and no "." or ".." segment,
    /// then returns the full path with trailing separators removed; for example, "C:/x/vms/"
    /// becomes "C:\x\vms".
    /// </summary>
    private static string Normal(string path) {
        Require(!string.IsNullOrEmpty(path) && Regex.IsMatch(path, "^[a-zA-Z]:[\\\\/]") && path.IndexOf(':', 2) < 0 &&
            !Array.Exists(path.Split('\\', '/'), x => x == ".." || x == "."), "HOLD_EXTERNAL_OR_AMBIGUOUS_PATH");
        return Path.GetFullPath(path).TrimEnd('\\', '/');
    }
    /// <summary>
    /// Opens or reuses a stream, proves that its identity matches the path, logs it, runs the
    /// reader from offset zero, and rechecks the path identity afterwards.
    /// </summary>
    private T Read<T>(string path, Func<FileStream, T> reader, bool immutableProof = false) {
        string expected;
        // The expected identity comes from the path before opening; the handle check below proves
        // the opened stream is that same single-link regular file.
        Require(GenerationPath.TryGetPlainFileIdentity(path, out expected), "HOLD_CONSUMER_FILE_MISSING");
        FileStream stream;
        // A path read earlier in this pass may already be held, for example a disk reached both
        // directly and as a backing file; its stream is reused.
        bool borrowed = held.TryGetValue(path, out stream);
        if (!borrowed) stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        bool retained = borrowed;
        try {
            // A reused stream is left wherever the previous reader stopped, so every read starts
            // again from byte zero.
            stream.Position = 0;
            Require(GenerationFileIdentity.RequireSingleLinkRegularFileHandle(stream, "consumer") == expected,
                "HOLD_CONSUMER_FILE_CHANGED");
            // Length and last-write ticks are logged alongside the identity, so a rewrite between
            // the two passes changes the log even when the identity does not.
            observations.Add(path + ":" + expected + ":" + stream.Length + ":" + File.GetLastWriteTimeUtc(path).Ticks);
            // Files read with immutableProof, such as the generation manifest, are never retained.
            if (retainFiles && !borrowed && !immutableProof) {
                // Limits the number of retained handles in one pass to 2048.
                Require(held.Count < 2048, "HOLD_CONSUMER_HANDLE_LIMIT");
                held.Add(path, stream);
                retained = true;
            }
            // The reader may itself call Read or Disk recursively; nested calls work on different
            // paths and streams.
            var result = reader(stream);
            // The identity is captured again after reading, so a replacement during the read is
            // detected.
            Require(GenerationFileIdentity.CaptureImmutableFile(path) == expected, "HOLD_CONSUMER_FILE_CHANGED");
            return result;
        } finally { if (!retained) stream.Dispose(); }
    }
    /// <summary>
    /// Reads exactly count bytes. Stream.Read may return fewer than requested, so it loops, and a
    /// zero-byte read before count means the file ended early.
    /// </summary>
    private static byte[] Bytes(Stream stream, int count) {
        byte[] bytes = new byte[count];
        int offset = 0;
        while (offset < count) {
            int n = stream.Read(bytes, offset, count - offset);
            Require(n > 0, "HOLD_CONSUMER_FILE_TRUNCATED");
            offset += n;
        }
        return bytes;
    }
    /// <summary>
    /// Reads a whole file of at most 2 MiB into memory, counts it toward the 32 MiB pass budget,
    /// and logs its content hash.
    /// </summary>
    private byte[] Small(string path, bool immutableProof = false) { return Read(path, stream => {
        Require(stream.Length <= 2 * 1024 * 1024, "HOLD_CONSUMER_RECORD_LIMIT");
        Require((textBytes += stream.Length) <= 32L * 1024 * 1024, "HOLD_CONSUMER_RECORD_LIMIT");
        // The cast is safe here because the length was just bounded to 2 MiB.
        byte[] bytes = Bytes(stream, (int)stream.Length);
        observations.Add(GenerationHash.Bytes(bytes));
        return bytes;
    }, immutableProof); }
    /// <summary>
    /// Decodes with strict UTF-8 and parses a top-level JSON object.
    /// </summary>
    private Dictionary<string, object> Json(string path) { return GenerationJson.ParseObject(Utf8.GetString(Small(path))); }
    /// <summary>
    /// Returns gid when it is well formed and differs from the candidate. Equality yields the
    /// caller's reason, which is a KEEP code at every call site; a malformed id holds as
    /// unattributed.
    /// </summary>
    private string CheckGid(string gid, string reason) {
        Require(gid != null && Gid.IsMatch(gid), "HOLD_GENERATION_UNATTRIBUTED");
        Require(gid != candidate, reason); return gid;
    }
    /// <summary>
    /// The order of steps is fixed: domains, vms and config listings, both registry files,
    /// migration backups, orphan checks, the config allow-list, then the cache. The observation log
    /// depends on this order.
    /// </summary>
    private void Scan() {
        // Each of these domains may be absent; if present as an owned plain directory it must be
        // empty.
        foreach (string domain in new string[] { "sessions", "shared", "temp", "main", "runtime", "images" }) {
            if (GenerationPath.TryRequireOwnedPlainDirectory(root, domain)) Require(Children(Path.Combine(root, domain)).Length == 0,
                domain == "sessions" ? "HOLD_EXTERNAL_SESSION" : "HOLD_SHARED_OR_LEGACY_DOMAIN");
        }
        // Names in vms are the physical AVD entries each registry row must account for.
        string[] avds = GenerationPath.TryRequireOwnedPlainDirectory(root, "vms") ? Children(vms) : new string[0];
        string configDir = Path.Combine(root, "config");
        string[] config = GenerationPath.TryRequireOwnedPlainDirectory(root, "config") ? Children(configDir) : new string[0];
        // A migration-backup directory requires both registry files, and is removed from the
        // physical list so it is not counted as an orphan or as AVD content.
        bool hasMigrationBackup = Array.IndexOf(avds, "migration-backup") >= 0;
        // Maps each AVD name to the installed generation named by its registry rows; it is filled
        // only when a migration backup exists.
        var migrationDestinations = new Dictionary<string, string>(StringComparer.Ordinal);
        if (hasMigrationBackup) {
            Require(Has(config, "instances.json") && Has(config, "instances.json.bak"), "HOLD_MIGRATION_BACKUP_REGISTRY");
            avds = Array.FindAll(avds, delegate (string name) { return name != "migration-backup"; });
        }
        bool registryPresent = false;
        // instances.json is processed before instances.json.bak, and each is validated separately
        // against the same physical list.
        foreach (string file in new string[] { "instances.json", "instances.json.bak" }) {
            if (!Has(config, file)) continue;
            registryPresent = true;
            // Recording the map size before the .bak file lets the next check detect an AVD that
            // appears only in the backup registry.
            int observedBeforeRegistry = migrationDestinations.Count; Registry(Json(Path.Combine(configDir, file)), avds, hasMigrationBackup ? migrationDestinations : null);
            // Registry already rejects a conflicting generation for an AVD seen in both files;
            // this check also rejects a new name introduced only by the .bak.
            if (hasMigrationBackup && file == "instances.json.bak")
                Require(migrationDestinations.Count == observedBeforeRegistry, "HOLD_MIGRATION_BACKUP_REGISTRY");
        }
        if (hasMigrationBackup) MigrationBackups(migrationDestinations);
        // With no registry file at all, any vms entry is an orphan.
        Require(registryPresent || avds.Length == 0, "HOLD_ORPHAN_AVD");
        // registeredAvds holds names from both registry files, so an entry claimed by either one
        // passes.
        foreach (string name in avds) Require(registeredAvds.Contains(name), "HOLD_ORPHAN_AVD");
        // Every config entry must be free of reparse points and appear in the allow-list below, or
        // match modem-nv-ram- followed by digits; anything else holds as an unknown consumer.
        foreach (string name in config) {
            GenerationPath.RequireNoReparseExistingPath(Path.Combine(configDir, name));
            if (name == "windows-session-stop") {
                // Any stop request that cannot be shown to be finished and expired holds the
                // generation.
                Require(!HasActiveWindowsSessionStop(Path.Combine(configDir, name)), "HOLD_EXTERNAL_SESSION");
            }
            // Settings and GPU selections are portable user intent, not tied to
            // an installed generation.
            if (!Has(new string[] { "instances.json", "instances.json.bak", "settings.json", "settings.json.bak",
                "gpu-selection.json", "learned-launch-orientations.json", "update-feed.json", "gpupref-migrated-v2",
                "advancedFeatures.ini", "adbkey", "adbkey.pub", "emu-last-feature-flags.protobuf",
                "emu-update-last-check.ini", "userid", "apk-install-staging", "appinfo", "cache", "cloud-remote",
                "electron-user-data", "keymaps", "localappdata", "macros", "mnq99-shell", "mnq99-topbar",
                "tmp", "feedback", "high-refresh-present", "windows-session-stop" }, name)
                && !Regex.IsMatch(name, "^modem-nv-ram-[0-9]+\\z")) throw new Decision("HOLD_UNKNOWN_CONFIG_CONSUMER");
        }
        // The cache check runs last, after all registry and config checks have passed.
        Cache();
    }
    /// <summary>
    /// Returns false only if the directory is empty or every request in it is a finished, expired
    /// one; any unexpected shape counts as active.
    /// </summary>
    private bool HasActiveWindowsSessionStop(string dir) {
        string[] requests = Children(dir); if (requests.Length == 0) return false;
        // Current time in milliseconds since the Unix epoch, compared with each request's
        // expiresAtMs.
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        foreach (string request in requests) {
            // Request directory names must be exactly 32 lowercase hex digits.
            if (!Regex.IsMatch(request, "^[a-f0-9]{32}\\z")) return true;
            string child = Path.Combine(dir, request);
            try {
                GenerationPath.RequireNoReparseExistingPath(child);
                // A file in place of a request directory counts as active.
                if (!Directory.Exists(child)) return true;
                string[] childEntries = Children(child);
                bool hasRequest = false, hasResult = false;
                // Only request.json, result.txt and an optional diagnostic.txt may be present;
                // both of the first two are required.
                foreach (string entry in childEntries) {
                    if (entry == "request.json") hasRequest = true;
                    else if (entry == "result.txt") hasResult = true;
                    else if (entry != "diagnostic.txt") return true;
                }
                if (!hasRequest || !hasResult) return true;
                string resultPath = Path.Combine(child, "result.txt");
                string requestPath = Path.Combine(child, "request.json");
                GenerationPath.RequireNoReparseExistingPath(resultPath);
                GenerationPath.RequireNoReparseExistingPath(requestPath);
                // Reading through Small also logs the result's identity and content, so a rewrite
                // between passes changes the observation log.
                string result = Utf8.GetString(Small(resultPath));
                // Match the Windows worker's bounded terminal-result recognizer.
                // Anything outside the exact known terminal schema remains active.
                if (result.Length > 4096 || result.IndexOf("MNQ99_SESSION_WORKER_ERROR:", StringComparison.Ordinal) >= 0) return true;
                // With Multiline, a single matching line is enough; \r? lets a CRLF-terminated
                // line match.
                if (!Regex.IsMatch(result, "^MNQ99_SESSION_STOP:[A-Za-z0-9_-]+=[a-z_]+\\r?$", RegexOptions.Multiline)) return true;
                var row = Json(requestPath); object version, expires;
                if (!row.TryGetValue("schemaVersion", out version)
                    || !row.TryGetValue("expiresAtMs", out expires)) return true;
                // A non-numeric schemaVersion makes Convert throw; the catch below then treats the
                // request as active.
                if (Convert.ToInt64(version, CultureInfo.InvariantCulture) != 1) return true;
                if (Field(row, "requestId") != request) return true;
                // The expiry must be an integer value; other values throw and count as active.
                long expiresAtMs = Convert.ToInt64(expires, CultureInfo.InvariantCulture);
                // A request counts as expired only when now is strictly later than its expiry; for
                // example, expiresAtMs 1000 and now 1000 is still active.
                if (now <= expiresAtMs) return true;
            } catch { return true; }
        }
        return false;
    }
    /// <summary>
    /// Validates every row of one registry file against the physical vms names; destinations is
    /// non-null only when a migration backup exists.
    /// </summary>
    private void Registry(Dictionary<string, object> map, string[] physical, Dictionary<string, string> destinations) {
        var names = new HashSet<string>(Names);
        // Ordinal key sorting fixes the row order, which keeps the observation log stable across
        // passes.
        foreach (KeyValuePair<string, object> entry in new SortedDictionary<string, object>(map, StringComparer.Ordinal)) {
            // This reserved key must hold an empty object; any entry in it holds with
            // HOLD_AVD_RECOVERY.
            if (entry.Key == "$avdReservationAbandonments") { Require(Object(entry.Value).Count == 0, "HOLD_AVD_RECOVERY"); continue; }
            var row = Object(entry.Value); string avd = Field(row, "avdName"); Guid instanceUuid;
            // The key and avdName must match Name, instanceUuid must parse as a non-empty Guid,
            // and avdName must be unique within this file, compared case-insensitively.
            Require(Name.IsMatch(entry.Key) && avd != null && Name.IsMatch(avd) && Guid.TryParse(Field(row, "instanceUuid"), out instanceUuid)
                && instanceUuid != Guid.Empty && names.Add(avd), "HOLD_INSTANCE_IDENTITY_UNKNOWN");
            // A row whose installed generation is the candidate keeps it.
            string gid = CheckGid(Field(row, "installedGenerationId"), "KEEP_INSTANCE_GENERATION");
            if (destinations != null) {
                string priorDestination;
                // An AVD named in both registry files must point to the same installed generation.
                Require(!destinations.TryGetValue(avd, out priorDestination) || priorDestination == gid,
                    "HOLD_MIGRATION_BACKUP_REGISTRY");
                destinations[avd] = gid;
            }
            object owner;
            // A present, non-null runtime owner or recovery record means the instance is in use or
            // mid-recovery.
            if (row.TryGetValue("runtimeOwner", out owner) && owner != null) throw new Decision("HOLD_RUNTIME_RECEIPT");
            foreach (string recoveryField in new[] { "avdDeletionTombstone", "avdReservationJournal", "avdMediaRecoveryOperation" }) {
                object recovery;
                if (row.TryGetValue(recoveryField, out recovery) && recovery != null) throw new Decision("HOLD_AVD_RECOVERY");
            }
            // Only a missing key or a boolean false passes; true, null or a string all hold.
            if (row.TryGetValue("avdMediaRecoveryRequired", out owner) && !Equals(false, owner)) throw new Decision("HOLD_AVD_RECOVERY");
            string prepare = Field(row, "prepareGeneration"); string preparedGid = null;
            // prepareGeneration is a JSON document stored as a string, limited to 131072
            // characters; its generation must differ from the candidate, and its four digest
            // fields must each be 64 lowercase hex digits.
            if (!string.IsNullOrEmpty(prepare)) {
                Require(prepare.Length <= 131072, "HOLD_SNAPSHOT_FORMAT");
                var snapshot = GenerationJson.ParseObject(prepare);
                preparedGid = CheckGid(Field(snapshot, "installedGenerationId"), "KEEP_SNAPSHOT_GENERATION");
                foreach (string digestField in new[] { "activePointerSha256", "imageManifestSha256", "imageFingerprint", "runtimeIdentity" })
                    Require(Regex.IsMatch(Field(snapshot, digestField) ?? "", "^[0-9a-f]{64}\\z"), "HOLD_UNATTRIBUTED_SNAPSHOT");
            }
            // Only a complete pair of name.avd and name.ini directly under vms satisfies a row.
            string avdDir = Path.Combine(vms, avd + ".avd"), avdIni = Path.Combine(vms, avd + ".ini");
            // Runtime cleanup leaves intact root pairs only; partial deletion must hold.
            Require(Has(physical, avd + ".avd") && Has(physical, avd + ".ini"), "HOLD_INCOMPLETE_AVD");
            // Claims both names so the orphan check in Scan accepts them.
            registeredAvds.Add(avd + ".avd"); registeredAvds.Add(avd + ".ini");
            // The ownership receipt must name this instance and AVD, and its containment root, AVD
            // directory and root ini path must normalize to the paths derived here.
            var ownership = GenerationJson.Object(row, "avdOwnershipReceipt");
            Require(GenerationJson.String(ownership, "instanceId", true) == entry.Key && Field(ownership, "avdName") == avd
                && Names.Equals(Normal(Field(ownership, "containmentRoot")), vms) && Names.Equals(Normal(Field(ownership, "avdDir")), avdDir)
                && Names.Equals(Normal(Field(ownership, "rootIniPath")), avdIni), "HOLD_AVD_OWNER_CHANGED");
            var avdIdentity = GenerationJson.Object(ownership, "avdDirIdentity"); ulong dev, ino;
            // The recorded dev and ino must prefix the directory's current identity string,
            // formatted as 8 and 16 hex digits; for example, dev 5 and ino 255 give
            // "00000005:00000000000000ff:".
            Require(ulong.TryParse(Field(avdIdentity, "dev"), out dev) && ulong.TryParse(Field(avdIdentity, "ino"), out ino)
                && GenerationFileIdentity.Capture(avdDir).StartsWith(dev.ToString("x8") + ":" + ino.ToString("x16") + ":", StringComparison.OrdinalIgnoreCase),
                "HOLD_AVD_OWNER_CHANGED");
            // The root ini must contain exactly one path entry, and it must normalize to the AVD
            // directory.
            string iniPath = Ini(avdIni, "path", true)[0];
            Require(Names.Equals(Normal(iniPath), avdDir), "HOLD_AVD_OWNER_CHANGED");
            string[] avdEntries = Children(avdDir); string config = Path.Combine(avdDir, "config.ini");
            // Rejects secondary sysdirs and resolves every *path key in config.ini before the
            // primary sysdir is read.
            ConfigOverrides(config, avdDir);
            // The primary sysdir must lie under cache\generations or versions, and its first
            // segment is the image generation, which must differ from the candidate.
            string sysdir = Normal(Ini(config, "image.sysdir.1", true)[0]), imageGeneration = GenPath(sysdir, "KEEP_AVD_IMAGE_GENERATION");
            var expectedSysdir = (Field(row, "sysdir") ?? "").Replace('\\', '/').TrimEnd('/');
            // The row's sysdir must look like system-images/android-N/tag/abi; combined under
            // cache\generations\gid\sdk, it must equal the config's sysdir, and its generation
            // must equal the row's.
            Require(Regex.IsMatch(expectedSysdir, "^system-images/android-[0-9]+/[a-zA-Z0-9._-]+/[a-zA-Z0-9_-]+\\z")
                && gid == imageGeneration && Names.Equals(sysdir, Normal(Path.Combine(root, "cache", "generations", gid, "sdk", expectedSysdir))),
                "HOLD_CONFLICTING_INSTANCE_IMAGE");
            GenerationPath.RequirePlainDirectory(sysdir);
            // hardware-qemu.ini is optional; when present, its media references are resolved and
            // it must name a system partition.
            if (Has(avdEntries, "hardware-qemu.ini")) Hardware(Path.Combine(avdDir, "hardware-qemu.ini"), avdDir);
            foreach (string item in avdEntries) {
                // Known disk leaves have their qcow chain walked; any other image-like extension
                // holds as an unknown disk.
                if (Has(DiskNames, item)) Disk(Path.Combine(avdDir, item), avdDir, 0);
                else {
                    if (item.EndsWith(".img", StringComparison.OrdinalIgnoreCase) || item.EndsWith(".qcow2", StringComparison.OrdinalIgnoreCase) || item.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase)) throw new Decision("HOLD_UNKNOWN_DISK");
                    // Every other entry is an expected terminal artifact of the pinned runtime.
                    Require(Has(new string[] { "config.ini", "AVD.conf", "hardware-qemu.ini", "snapshots", "data",
                        "modem_simulator", "bootcompleted.ini", "emulator-user.ini", "initrd", "multiinstance.lock",
                        "netsim.ini", "qemu-version.txt", "quickbootChoice.ini", "read-snapshot.txt",
                        "version_num.cache", "snapshot.trace" }, item), "HOLD_UNKNOWN_AVD_CONTENT");
                    // Allowed non-disk entries must also be free of reparse points.
                    GenerationPath.RequireNoReparseExistingPath(Path.Combine(avdDir, item));
                }
            }
            // The userdata disk is mandatory for every registered AVD.
            Require(Has(avdEntries, "userdata-qemu.img"), "HOLD_INCOMPLETE_AVD");
            string[] snapshots = Has(avdEntries, "snapshots") ? Children(Path.Combine(avdDir, "snapshots")) : new string[0];
            // The only snapshot allowed is default_boot, and it needs a prepared generation and a
            // ready status.
            Require(snapshots.Length == 0 || (snapshots.Length == 1 && snapshots[0] == "default_boot"), "HOLD_UNKNOWN_SNAPSHOT");
            if (snapshots.Length != 0) {
                Require(preparedGid != null && Field(row, "prepareStatus") == "ready", "HOLD_UNATTRIBUTED_SNAPSHOT");
                string snap = Path.Combine(avdDir, "snapshots", "default_boot"), snapHardware = Path.Combine(snap, "hardware.ini");
                string[] saved = Children(snap);
                string[] savedLeaves = new[] { "compatible.pb", "hardware.ini", "ram.bin", "ram.img", "screenshot.png", "snapshot.pb", "textures.bin" };
                // The snapshot must contain exactly these seven leaves and nothing else.
                Require(saved.Length == savedLeaves.Length && Array.TrueForAll(savedLeaves, delegate (string leaf) { return Has(saved, leaf); }),
                    "HOLD_SNAPSHOT_CONTENT_UNKNOWN");
                foreach (string leaf in savedLeaves) {
                    string path = Path.Combine(snap, leaf);
                    Read(path, delegate (FileStream stream) {
                        // Every leaf except compatible.pb must be non-empty; reading through Read
                        // also logs the leaf and, on the second pass, keeps it open.
                        Require(leaf == "compatible.pb" || stream.Length > 0, "HOLD_SNAPSHOT_INCOMPLETE");
                        return 0;
                    });
                }
                // The snapshot's hardware.ini gets the same media checks as hardware-qemu.ini, and
                // snapshot.pb is parsed for its image table.
                Hardware(snapHardware, avdDir); Snapshot(Small(Path.Combine(snap, "snapshot.pb")), avdDir);
            } else Require(Field(row, "prepareStatus") != "ready", "HOLD_MISSING_READY_SNAPSHOT");
        }
        // Every row has already proved that its .avd and .ini exist, so an entry count of exactly
        // twice the row count rules out extra vms entries.
        Require(physical.Length == names.Count * 2, "HOLD_REGISTRY_AVD_MISMATCH");
    }
    /// <summary>
    /// Validates one backup directory, which must hold exactly config.ini and its checksum sidecar,
    /// and returns the source generation named by the backed-up sysdir.
    /// </summary>
    private string BackupSource(string path, string avdName) {
        string[] entries = Children(path);
        Require(entries.Length == 2 && Array.IndexOf(entries, "config.ini") >= 0
            && Array.IndexOf(entries, "config.ini.sha256.json") >= 0, "HOLD_MIGRATION_BACKUP_CONTENT");
        byte[] config = Small(Path.Combine(path, "config.ini"));
        // The sidecar must match byte for byte, including key order and the trailing newline; a
        // 10-byte config gives {"version":1,"bytes":10,"sha256":"<hash>"} followed by a newline.
        string expectedSidecar = "{\"version\":1,\"bytes\":" + config.Length.ToString(CultureInfo.InvariantCulture)
            + ",\"sha256\":\"" + GenerationHash.Bytes(config) + "\"}\n";
        Require(Utf8.GetString(Small(Path.Combine(path, "config.ini.sha256.json"))) == expectedSidecar,
            "HOLD_MIGRATION_BACKUP_CHECKSUM");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty lines are skipped, and each line splits at its first '='. Keys must be known and
        // unique, and values non-empty; only image.sysdir.1 may contain a colon or slash.
        foreach (string raw in Utf8.GetString(config).Split('\n')) {
            string line = raw.TrimEnd('\r'); if (line.Length == 0) continue;
            int split = line.IndexOf('='); Require(split > 0 && line.IndexOf('\0') < 0, "HOLD_MIGRATION_BACKUP_CONFIG");
            string key = line.Substring(0, split), value = line.Substring(split + 1);
            Require((BackupConfigKeys.Contains(key) || OptionalBackupConfigKeys.Contains(key)) && !values.ContainsKey(key)
                && value.Length > 0 && (key == "image.sysdir.1" || value.IndexOfAny(new[] { ':', '/', '\\' }) < 0),
                "HOLD_MIGRATION_BACKUP_CONFIG");
            values.Add(key, value);
        }
        // Counting the required keys that were seen proves all of them are present.
        int required = 0; foreach (string key in BackupConfigKeys) if (values.ContainsKey(key)) required++;
        Require(required == BackupConfigKeys.Count && values["AvdId"] == avdName
            && values["avd.ini.encoding"] == "UTF-8" && values["abi.type"] == "x86_64",
            "HOLD_MIGRATION_BACKUP_CONFIG");
        // The sysdir must normalize to a path under root\cache\generations.
        string sysdir = Normal(values["image.sysdir.1"]), generationRoot = Path.Combine(root, "cache", "generations");
        Require(Under(sysdir, generationRoot), "HOLD_MIGRATION_BACKUP_PATH");
        // The path must be gid\sdk\system-images\android-N\tag\x86_64, with the tag equal to
        // tag.id; the first segment is returned as the source generation.
        string[] rel = sysdir.Substring(generationRoot.Length + 1).Split('\\');
        Require(rel.Length == 6 && Gid.IsMatch(rel[0]) && rel[1] == "sdk" && rel[2] == "system-images"
            && Regex.IsMatch(rel[3], "^android-[0-9]+\\z") && Regex.IsMatch(rel[4], "^[A-Za-z0-9._-]+\\z")
            && rel[4] == values["tag.id"] && rel[5] == "x86_64", "HOLD_MIGRATION_BACKUP_PATH");
        GenerationPath.RequirePlainDirectory(sysdir);
        return rel[0];
    }
    /// <summary>
    /// Backup directories are named avd-gid-&lt;64 hex&gt;, and their AVD must appear in the
    /// registry. Each AVD's backups must form an unbroken chain back from its current generation,
    /// and the candidate may not appear as a source in it.
    /// </summary>
    private void MigrationBackups(Dictionary<string,string> destinations) {
        string backup = Path.Combine(vms, "migration-backup");
        string[] entries = Children(backup); Require(entries.Length != 0, "HOLD_MIGRATION_BACKUP_INCOMPLETE");
        var backupGeneration = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (string entry in entries) {
            Match match = Regex.Match(entry, "^([A-Za-z0-9_-]+)-gid-([0-9a-f]{64})\\z");
            // Backups for an AVD that no registry row names hold the generation.
            Require(match.Success && destinations.ContainsKey(match.Groups[1].Value), "HOLD_MIGRATION_BACKUP_LAYOUT");
            string avdName = match.Groups[1].Value;
            Dictionary<string, string> sources;
            if (!backupGeneration.TryGetValue(avdName, out sources))
                backupGeneration.Add(avdName, sources = new Dictionary<string, string>(StringComparer.Ordinal));
            // At most 64 backups per AVD.
            Require(sources.Count < 64, "HOLD_MIGRATION_BACKUP_LIMIT");
            // The key is the hex from the directory name and the value is the source generation
            // read from its config.
            sources.Add(match.Groups[2].Value, BackupSource(Path.Combine(backup, entry), avdName));
        }
        // Breadth-first walk from each AVD's registry destination. A backup links source to
        // destination when its key equals GenerationHash.Text of source, a NUL, and destination.
        // Example: destination D is reached by the backup keyed on S1 and D; then S1 becomes a
        // destination reached by the backup keyed on S0 and S1.
        bool candidateReachable = false;
        foreach (KeyValuePair<string, Dictionary<string, string>> generation in backupGeneration) {
            var obsolete = new Dictionary<string, string>(generation.Value, StringComparer.Ordinal);
            var added = new HashSet<string>(StringComparer.Ordinal); var pending = new Queue<string>();
            pending.Enqueue(destinations[generation.Key]);
            while (pending.Count > 0) {
                string destination = pending.Dequeue();
                // Each generation is expanded only once, which ends cycles.
                if (!added.Add(destination)) continue;
                foreach (KeyValuePair<string, string> source in generation.Value) {
                    // Backups already consumed, self-transitions and non-matching keys are
                    // skipped.
                    if (!obsolete.ContainsKey(source.Key) || source.Value == destination || GenerationHash.Text(source.Value + "\0" + destination) != source.Key) continue;
                    obsolete.Remove(source.Key); pending.Enqueue(source.Value);
                    if (source.Value == candidate) candidateReachable = true;
                }
            }
            // A backup not reached from the current destination is an unexplained transition.
            Require(obsolete.Count == 0, "HOLD_MIGRATION_BACKUP_TRANSITION");
        }
        // The candidate reached as any backup source keeps the generation.
        Require(!candidateReachable, "KEEP_MIGRATION_BACKUP_GENERATION");
    }
    /// <summary>
    /// Collects the trimmed values of every line whose trimmed key equals key, case-insensitively;
    /// Trim also removes a CR from CRLF lines.
    /// </summary>
    private string[] Ini(string path, string key, bool exactlyOne) {
        var values = new List<string>();
        foreach (string line in Utf8.GetString(Small(path)).Split('\n')) {
            int split = line.IndexOf('=');
            if (split <= 0 || !line.Substring(0, split).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            values.Add(line.Substring(split + 1).Trim());
        }
        // Missing or duplicate entries are ambiguous ownership and must not fall through to disposal.
        Require(!exactlyOne || values.Count == 1, "HOLD_INI_REFERENCE_UNKNOWN");
        return values.ToArray();
    }
    /// <summary>
    /// Requires the normalized path to lie under cache\generations or versions, with at least one
    /// segment after the generation id, and returns that id after rejecting the candidate.
    /// </summary>
    private string GenPath(string raw, string reason) {
        string path = Normal(raw);
        // cache\generations is tried first; the owner found decides where the relative segments
        // start.
        string owner = Array.Find(new[] { Path.Combine(root, "cache", "generations"), Path.Combine(root, "versions") }, delegate (string x) { return Under(path, x); });
        Require(owner != null, "HOLD_EXTERNAL_OR_AMBIGUOUS_PATH");
        var rel = path.Substring(owner.Length + 1).Split('\\'); Require(rel.Length >= 2, "HOLD_GENERATION_PATH_UNKNOWN");
        string gid = CheckGid(rel[0], reason); GenerationPath.RequireNoReparseExistingPath(path); return gid;
    }
    /// <summary>
    /// Any image.sysdir key other than image.sysdir.1 holds. GenPath runs first, so a secondary
    /// sysdir inside the candidate reports KEEP instead of HOLD; non-empty *path values go through
    /// MediaPath.
    /// </summary>
    private void ConfigOverrides(string path, string avd) {
        foreach (string line in Utf8.GetString(Small(path)).Split('\n')) {
            int split = line.IndexOf('='); if (split <= 0) continue;
            string key = line.Substring(0, split).Trim(), value = line.Substring(split + 1).Trim();
            if (key.StartsWith("image.sysdir.", StringComparison.OrdinalIgnoreCase) && key != "image.sysdir.1") {
                GenPath(value, "KEEP_AVD_IMAGE_GENERATION"); throw new Decision("HOLD_SECONDARY_IMAGE_SYSDIR");
            }
            if (key.EndsWith("path", StringComparison.OrdinalIgnoreCase) && value.Length > 0) MediaPath(value, avd, "KEEP_AVD_MEDIA_PATH");
        }
    }
    /// <summary>
    /// Every key ending in path must be unique, case-insensitively, even when empty. Non-empty
    /// values are resolved as media, and a non-empty disk.systemPartition.initPath must be present.
    /// </summary>
    private void Hardware(string path, string avd) {
        bool systemDisk = false;
        var hardwareKeys = new HashSet<string>(Names);
        foreach (string line in Utf8.GetString(Small(path)).Split('\n')) {
            int split = line.IndexOf('='); if (split < 1) continue;
            string key = line.Substring(0, split).Trim(), value = line.Substring(split + 1).Trim();
            if (!key.EndsWith("path", StringComparison.OrdinalIgnoreCase)) continue;
            Require(hardwareKeys.Add(key), "HOLD_DUPLICATE_HARDWARE_REFERENCE");
            if (value.Length == 0) continue;
            MediaPath(value, avd, "KEEP_HARDWARE_IMAGE");
            if (key.Equals("disk.systemPartition.initPath", StringComparison.OrdinalIgnoreCase)) {
                systemDisk = true;
            }
        }
        Require(systemDisk, "HOLD_HARDWARE_REFERENCE_UNKNOWN");
    }
    /// <summary>
    /// Resolves one media reference: a known disk leaf directly inside this AVD is walked as a
    /// disk; anything else must belong to a non-candidate generation and be a plain file or absent.
    /// </summary>
    private void MediaPath(string value, string avd, string reason) {
        string path = Normal(value);
        // Runtime metadata may retain an absolute path from an earlier launch. Only
        // this exact AVD's immediate writable disks are authoritative; all other
        // media still require the owning generation and must stay safely absent.
        if (Names.Equals(Path.GetDirectoryName(path), avd) && Has(DiskNames, Path.GetFileName(path))) {
            // The same inspectedDisks check as for direct disks applies, so a disk already walked
            // is not read again.
            Disk(path, avd, 0);
            return;
        }
        GenPath(path, reason);
        Require(GenerationPath.RequirePlainFileOrAbsent(path), "HOLD_REFERENCED_MEDIA_MISSING");
    }
    /// <summary>
    /// Big-endian reads: bytes 00 00 01 00 give 256; U64 takes the high 32 bits first.
    /// </summary>
    private static uint U32(byte[] b, int p) { return ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3]; }
    private static ulong U64(byte[] b, int p) { return ((ulong)U32(b, p) << 32) | U32(b, p + 4); }
    /// <summary>
    /// Walks one disk and its backing chain, up to eight backing levels, classifying each file as a
    /// qcow image or a raw file.
    /// </summary>
    private void Disk(string path, string avd, int depth) {
        Require(depth <= 8, "HOLD_DISK_BACKING_DEPTH");
        // Only top-level calls skip disks already inspected; recursive backing visits always
        // re-read.
        if (depth == 0 && inspectedDisks.Contains(path)) return;
        Read(path, stream => {
        // Reads at most 104 header bytes; a file shorter than 4 bytes is unknown.
        byte[] h = Bytes(stream, (int)Math.Min(stream.Length, 104)); Require(h.Length >= 4, "HOLD_UNKNOWN_DISK");
        // When the first word is not the qcow magic, the file is treated as raw. A .qcow2 name is
        // not allowed for a raw file.
        if (U32(h, 0) != 0x514649fbu) {
            Require(!path.EndsWith(".qcow2", StringComparison.OrdinalIgnoreCase), "HOLD_UNKNOWN_DISK");
            // A raw disk not yet declared is accepted only at top level, and only after walking
            // its .qcow2 sibling. For example, userdata-qemu.img.qcow2 declaring raw backing
            // userdata-qemu.img adds it to declaredRaw, and the check after this block then
            // passes.
            if (!declaredRaw.Contains(path)) {
                Require(depth == 0 && GenerationPath.RequirePlainFileOrAbsent(path + ".qcow2"),
                    "HOLD_UNPROVEN_RAW_DISK");
                Disk(path + ".qcow2", avd, depth + 1);
            }
            Require(declaredRaw.Contains(path), "HOLD_UNPROVEN_RAW_DISK");
            return 0;
        }
        // Header fields: ver at byte 4, off as 8 bytes at 8, len as 4 bytes at 16; 72 bytes are
        // needed before any of them are trusted.
        Require(h.Length >= 72, "HOLD_QCOW_HEADER"); uint ver = U32(h, 4); ulong off = U64(h, 8), len = U32(h, 16);
        // Version 2 is accepted, or version 3 with a full 104-byte header and a zero 64-bit word
        // at 72.
        Require(ver == 2 || (ver == 3 && h.Length >= 104 && U64(h, 72) == 0), "HOLD_QCOW_FEATURE");
        // Backing offset and length must be both zero or both non-zero.
        Require((len == 0) == (off == 0), "HOLD_QCOW_HEADER");
        // bits must be 9 to 21, the 64-bit word at 24 non-zero, and the word at 32 zero.
        uint bits = U32(h, 20); Require(bits >= 9 && bits <= 21 && U64(h, 24) > 0 && U32(h, 32) == 0, "HOLD_QCOW_HEADER");
        // Header extensions must end before the backing name, or, with no backing, within the
        // first 2^bits bytes of the file; for example, bits 16 on a 1 MiB file give a limit of
        // 65536.
        long limit = len == 0 ? Math.Min(stream.Length, 1L << (int)bits) : (long)off;
        // The backing name is at most 4096 bytes, starts within the first MiB, and must lie inside
        // the file.
        Require(len <= 4096 && (len == 0 || (off <= 1048576 && off + len <= (ulong)stream.Length)), "HOLD_QCOW_BACKING_UNKNOWN");
        // Extensions start at 72 for version 2, or at the 32-bit header length at offset 100 for
        // version 3, which must be at least 104.
        int first = ver == 2 ? 72 : (int)U32(h, 100); Require(first >= (ver == 2 ? 72 : 104) && first <= limit, "HOLD_QCOW_HEADER");
        stream.Position = first; string format = null; int extensions = 0;
        // Each extension is an 8-byte type and length header, followed by a payload padded to 8
        // bytes. A zero type with zero length ends the list, and the number of extensions read is
        // bounded.
        while (true) {
            Require(extensions <= 32 && stream.Position + 8 <= limit, "HOLD_QCOW_EXTENSION");
            byte[] head = Bytes(stream, 8); uint kind = U32(head, 0), length = U32(head, 4);
            if (kind == 0) { Require(length == 0, "HOLD_QCOW_EXTENSION"); break; }
            // Padding rounds the length up to a multiple of 8; a length of 5 advances 8 bytes past
            // the header.
            long next = (stream.Position + ((length + 7L) & ~7L)); Require(next <= limit, "HOLD_QCOW_EXTENSION");
            // The format extension may appear once, with at most 8 bytes, and is decoded as the
            // backing format name. The only other accepted type is skipped unread.
            if (kind == 0xe2792aca) { Require(format == null && length <= 8, "HOLD_QCOW_EXTENSION"); format = Utf8.GetString(Bytes(stream, (int)length)); }
            else Require(kind == 0x6803f857, "HOLD_QCOW_EXTENSION");
            stream.Position = next; extensions++;
        }
        // Without a backing file, no format extension may appear.
        if (off == 0) {
            Require(format == null, "HOLD_QCOW_BACKING_UNKNOWN");
            return 0;
        }
        Require(format == "raw" || format == "qcow2", "HOLD_UNKNOWN_BACKING_FORMAT");
        stream.Position = (long)off; string backingName = Utf8.GetString(Bytes(stream, (int)len)), backing;
        // A rooted backing name is normalized; a relative one must be a known disk leaf, resolved
        // inside the AVD directory.
        if (Path.IsPathRooted(backingName)) backing = Normal(backingName);
        else { Require(Has(DiskNames, backingName), "HOLD_EXTERNAL_OR_AMBIGUOUS_BACKING"); backing = Path.Combine(avd, backingName); }
        // Logging the backing path makes a changed chain visible between the two passes.
        observations.Add("backing:" + backing);
        // A backing file outside this AVD holds in all cases; GenPath runs first so a backing
        // inside the candidate reports KEEP.
        if (!Names.Equals(Path.GetDirectoryName(backing), avd)) {
            GenPath(backing, "KEEP_SHARED_DISK_BACKING");
            throw new Decision("HOLD_SHARED_DISK_BACKING_CHAIN");
        }
        // The backing must be a different known disk leaf in the same AVD directory.
        Require(!Names.Equals(path, backing) && Has(DiskNames, Path.GetFileName(backing)), "HOLD_QCOW_BACKING_UNKNOWN");
        // A raw backing is recorded before recursion, so the raw branch of the recursive call
        // accepts it.
        if (format == "raw") declaredRaw.Add(backing);
        Disk(backing, avd, depth + 1);
        return 0;
        });
        // Recorded only after the whole chain has passed.
        inspectedDisks.Add(path);
    }
    /// <summary>
    /// Decodes a base-128 varint with the low 7-bit group first; bytes AC 02 give 44 + (2 &lt;&lt;
    /// 7) = 300. At shift 63 only 0 or 1 fits in 64 bits.
    /// </summary>
    private static ulong Var(byte[] b, ref int pos, int end) {
        ulong value = 0; for (int shift = 0; shift <= 63; shift += 7) {
            Require(pos < end, "HOLD_SNAPSHOT_PROTO"); byte raw = b[pos++];
            Require(shift < 63 || raw <= 1, "HOLD_SNAPSHOT_PROTO"); value |= (ulong)(raw & 127) << shift; if (raw < 128) return value;
        }
        throw new Decision("HOLD_SNAPSHOT_PROTO");
    }
    /// <summary>
    /// Walks protobuf fields from start to end and calls visit with the field number, wire type,
    /// varint value, payload offset and payload length. Only wire types 0, 1, 2 and 5 are accepted;
    /// any other type yields a negative size and holds.
    /// </summary>
    private static void Proto(byte[] b, int start, int end, Action<int, int, ulong, int, int> visit) {
        int pos = start;
        while (pos < end) {
            // The key must be non-zero and fit in 32 bits; field is the key shifted right by 3,
            // and wire is its low 3 bits.
            ulong key = Var(b, ref pos, end); Require(key > 0 && key <= 4294967295UL, "HOLD_SNAPSHOT_PROTO");
            int wire = (int)(key & 7), field = (int)(key >> 3), value = pos; ulong scalar = 0; int length = 0;
            if (wire == 0) scalar = Var(b, ref pos, end);
            else {
                long size = wire == 2 ? (long)Var(b, ref pos, end) : wire == 5 ? 4 : wire == 1 ? 8 : -1;
                // A length must fit in the remaining range; because end minus pos is an int, any
                // oversized length is rejected before the cast.
                Require(size >= 0 && size <= end - pos, "HOLD_SNAPSHOT_PROTO"); value = pos; length = (int)size; pos += length;
            }
            visit(field, wire, scalar, value, length);
        }
    }
    /// <summary>
    /// Field 1 must appear once as a varint with the single accepted value, and field 13 must be an
    /// empty byte field. Each field 3 is a nested image entry. Fields 2 through 21 are otherwise
    /// accepted unread; any other field holds.
    /// </summary>
    private void Snapshot(byte[] data, string avd) {
        int version = 0; var types = new HashSet<int>();
        Proto(data, 0, data.Length, delegate (int field, int wire, ulong value, int at, int len) {
            if (field == 1) { Require(version == 0 && wire == 0 && value == 89214, "HOLD_SNAPSHOT_VERSION"); version = (int)value; return; }
            if (field == 13) { Require(wire == 2 && len == 0, "HOLD_SNAPSHOT_PARENT"); return; }
            if (field == 3) {
                Require(wire == 2, "HOLD_SNAPSHOT_PROTO"); int type = 0; bool? present = null; string path = null;
                // Inside an image entry: type 1 to 11 once, path once, presence 0 or 1 once;
                // varint fields 4 and 5 are tolerated, and anything else holds.
                Proto(data, at, at + len, delegate (int f, int w, ulong n, int p, int length) {
                    if (f == 1) { Require(type == 0 && w == 0 && n >= 1 && n <= 11, "HOLD_SNAPSHOT_IMAGE_SCHEMA"); type = (int)n; }
                    else if (f == 2) { Require(path == null && w == 2, "HOLD_SNAPSHOT_IMAGE_SCHEMA"); path = Utf8.GetString(data, p, length); }
                    else if (f == 3) { Require(!present.HasValue && w == 0 && n <= 1, "HOLD_SNAPSHOT_IMAGE_SCHEMA"); present = n != 0; }
                    else Require((f == 4 || f == 5) && w == 0, "HOLD_SNAPSHOT_IMAGE_SCHEMA");
                });
                // Each type may occur only once, and type, presence and path must all be set.
                Require(types.Add(type) && type != 0 && present.HasValue && path != null, "HOLD_SNAPSHOT_IMAGE_SCHEMA");
                // A non-empty path is resolved as media; an empty path is allowed only when the
                // entry is marked not present.
                if (path.Length != 0) MediaPath(path, avd, "KEEP_SNAPSHOT_IMAGE"); else Require(!present.Value, "HOLD_SNAPSHOT_IMAGE_PATH"); return;
            }
            Require(field >= 2 && field <= 21, "HOLD_SNAPSHOT_SCHEMA");
        });
        // The version must have been seen, and all 11 image types must be present exactly once.
        Require(version != 0 && types.Count == 11, "HOLD_INCOMPLETE_SNAPSHOT_IMAGE_TABLE");
    }
    // Recursively verify the cache's data tree; only the two known modem inputs
    // are allowed as leaves.
    private void CheckModemTree(string path, string prefix) {
        // The allowed children at each level are the next path segments of these two files under
        // the prefix. For "data", that is {"misc"}; for "data/misc/modem_simulator", it is
        // {"iccprofile_for_sim0.xml", "etc"}.
        string[] modemFiles = { "data/misc/modem_simulator/iccprofile_for_sim0.xml",
            "data/misc/modem_simulator/etc/modem_simulator/files/numeric_operator.xml" };
        var allow = new HashSet<string>(StringComparer.Ordinal);
        foreach (string f in modemFiles) if (f.StartsWith(prefix + "/", StringComparison.Ordinal))
            allow.Add(f.Substring(prefix.Length + 1).Split('/')[0]);
        string[] children = Children(path);
        // The count and membership checks together require exactly the allowed set at each level,
        // with no extras and nothing missing.
        Require(children.Length == allow.Count && Array.TrueForAll(children, delegate (string x) { return allow.Contains(x); }), "HOLD_UNKNOWN_CACHE_CONSUMER");
        foreach (string name in children) {
            string relative = prefix + "/" + name, child = Path.Combine(path, name);
            // A listed leaf must be a plain file; any other allowed name is recursed into as a
            // directory.
            if (Array.IndexOf(modemFiles, relative) >= 0) Require(GenerationPath.RequirePlainFileOrAbsent(child), "HOLD_CACHE_AUTHORITY_UNKNOWN");
            else CheckModemTree(child, relative);
        }
    }
    /// <summary>
    /// Proves the generation's runtime files. Without versions\gid, a historical reader ownership
    /// record must exist, and its files are matched by the "path" field.
    /// </summary>
    private void RequireProbeRuntime(string gid) {
        string versionPath = "versions/" + gid;
        if (!GenerationPath.TryRequireOwnedPlainDirectory(root, versionPath)) {
            var reader = GenerationRetirement.HistoricalReaderOwnership(root, gid);
            Require(reader != null, "HOLD_CACHE_RUNTIME_UNPROVEN");
            RequireRuntimeFiles(reader, "path");
            return;
        }
        string manifestPath = Path.Combine(root, "versions", gid, "generation-manifest.json");
        // The manifest is read with immutableProof, so it is checked and logged but never
        // retained.
        var manifest = GenerationJson.ParseObject(Utf8.GetString(Small(manifestPath, true)));
        // The recorded id and canonical hash must both agree with the directory's id; Substring(7)
        // drops the "sha256-" prefix.
        Require(Field(manifest, "generationId") == gid && Field(manifest, "recordKind") == "immutable_generation_tree"
            && Field(manifest, "canonicalManifestSha256") == gid.Substring(7), "HOLD_CACHE_RUNTIME_UNPROVEN");
        // The canonical JSON of the manifest, without its id and hash fields, must hash to the
        // id's hex, so the manifest certifies its own id.
        var body = new Dictionary<string, object>(manifest);
        body.Remove("generationId"); body.Remove("canonicalManifestSha256"); body.Remove("treeIdentitySha256");
        Require(GenerationHash.Text(GenerationJson.Canonical(body)) == gid.Substring(7), "HOLD_CACHE_RUNTIME_UNPROVEN");
        RequireRuntimeFiles(manifest, "relativePath");
    }
    /// <summary>
    /// Each probe runtime path must appear exactly once, with its expected sha256; rows for other
    /// paths are ignored.
    /// </summary>
    private static void RequireRuntimeFiles(Dictionary<string, object> manifest, string field) {
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (object value in GenerationJson.Array(manifest, "files")) {
            var row = Object(value); string rel = Field(row, field), digest;
            if (rel != null && ProbeRuntimeFiles.TryGetValue(rel, out digest)) {
                Require(found.Add(rel) && Field(row, "sha256") == digest, "HOLD_CACHE_RUNTIME_UNPROVEN");
            }
        }
        Require(found.Count == ProbeRuntimeFiles.Count, "HOLD_CACHE_RUNTIME_UNPROVEN");
    }
    /// <summary>
    /// The cache may contain only generations. Each generation directory must be empty or hold
    /// exactly sdk and sysimg-authority.json, with a single-path SDK tree down to a checked image
    /// directory.
    /// </summary>
    private void Cache() {
        if (!GenerationPath.TryRequireOwnedPlainDirectory(root, "cache")) return;
        string cache = Path.Combine(root, "cache");
        foreach (string domain in Children(cache)) {
            Require(domain == "generations", "HOLD_UNKNOWN_CACHE_CONSUMER");
            string generations = Path.Combine(cache, domain);
            foreach (string gid in Children(generations)) {
                Require(Gid.IsMatch(gid), "HOLD_UNKNOWN_CACHE_CONSUMER");
                string generation = Path.Combine(generations, gid), proof = Path.Combine(generation, "sysimg-authority.json");
                string[] children = Children(generation);
                foreach (string childGeneration in children) Require(childGeneration == "sdk" || childGeneration == "sysimg-authority.json", "HOLD_UNKNOWN_CACHE_CONSUMER");
                // An empty generation directory needs no proof.
                if (children.Length == 0) continue;
                Require(Has(children, "sdk") && Has(children, "sysimg-authority.json"), "HOLD_CACHE_AUTHORITY_UNKNOWN");
                // The proof must name this generation, place sysimgDir under sdk\system-images,
                // and carry a 64-hex fingerprint.
                var row = Json(proof); string sysimg = Normal(Field(row, "sysimgDir"));
                Require(Field(row, "generationId") == gid && Under(sysimg, Path.Combine(generation, "sdk", "system-images"))
                    && Regex.IsMatch(Field(row, "fingerprint") ?? "", "^[0-9a-f]{64}\\z"), "HOLD_CACHE_AUTHORITY_UNKNOWN");
                // Walks from sdk down each segment of sysimgDir, requiring exactly one matching
                // child at each level; for example, sdk then system-images, android-30, default,
                // x86_64.
                string cur = Path.Combine(generation, "sdk");
                // A proven SDK layout has one canonical child at each level.
                foreach (string part in sysimg.Substring(cur.Length + 1).Split('\\')) {
                    string[] tree = Children(cur);
                    Require(tree.Length == 1 && Names.Equals(tree[0], part), "HOLD_UNKNOWN_CACHE_CONSUMER"); cur = Path.Combine(cur, part);
                }
                bool proofShapeChecked = false;
                // Entries of the final image directory: known .img leaves, a data tree, or a small
                // fixed set of metadata files.
                foreach (string child in Children(cur)) {
                    string absolute = Path.Combine(cur, child);
                    GenerationPath.RequireNoReparseExistingPath(absolute);
                    if (child.EndsWith(".img", StringComparison.OrdinalIgnoreCase)) {
                        Require(SdkDiskLeaves.Contains(child), "HOLD_UNKNOWN_CACHE_CONSUMER");
                        // The runtime proof runs at most once per generation, and only when at
                        // least one .img leaf exists.
                        if (!proofShapeChecked) { RequireProbeRuntime(gid); proofShapeChecked = true; }
                        Read(absolute, stream => {
                            // A disk leaf shorter than 512 bytes, or whose first 512 bytes hash to
                            // an unlisted value, holds.
                            Require(stream.Length >= 512 && VerifiedRawProbePages.Contains(GenerationHash.Bytes(Bytes(stream, 512))),
                                "HOLD_UNPROVEN_SDK_DISK_FORMAT"); return 0; });
                    } else if (child == "data") CheckModemTree(absolute, "data");
                    else Require(Has(new string[] { "kernel-ranchu", "build.prop", "advancedFeatures.ini", "source.properties", "VerifiedBootParams.textproto" }, child), "HOLD_UNKNOWN_CACHE_CONSUMER");
                }
            }
        }
    }
}
