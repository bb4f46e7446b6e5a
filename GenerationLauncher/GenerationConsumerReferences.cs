/*
 * Decides whether a candidate generation id is free of consumers under a launcher root. It walks
 * the root's domain directories, the AVD registries, migration backups, AVD media and qcow backing
 * chains, saved snapshots and the generations cache. At the first structure that references the
 * candidate, or that it cannot classify, it throws a Decision carrying a reason code. Acquire
 * scans twice, first without holding anything and then keeping read handles open, and returns the
 * holder only when both scans produced identical observation lists; Dispose releases those
 * handles. Check wraps Acquire and returns only the code, where null means nothing blocks the
 * candidate. Counters bound entries, text bytes and handles so oversized trees end in a HOLD code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Security;

/// <summary>
/// Structural classifier for the complete incompatible-generation consumer
/// graph. Declared state, unreferenced backups, alternate sysdir properties,
/// external qcow bases and unknown protobuf shapes all default to KEEP.
/// </summary>
internal sealed class GenerationConsumerReferences : IDisposable
{
    /// <summary>
    /// Generation ids are "sha256-" plus 64 lowercase hex digits; \z rather than $ also rejects a
    /// trailing newline.
    /// </summary>
    private static readonly Regex Gid=new Regex("^sha256-[0-9a-f]{64}\\z",RegexOptions.CultureInvariant);
    /// <summary>
    /// Instance keys and AVD names may hold only ASCII letters, digits, underscore and hyphen, so
    /// they join into paths without separators or dot segments.
    /// </summary>
    private static readonly Regex Name=new Regex("^[A-Za-z0-9_-]+\\z",RegexOptions.CultureInvariant);
    /// <summary>
    /// No BOM, and throwOnInvalid is true: malformed UTF-8 throws a DecoderFallbackException, an
    /// ArgumentException, which Acquire maps to HOLD_CONSUMER_INPUT_INVALID.
    /// </summary>
    private static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
    /// <summary>
    /// Case-insensitive name comparison, matching the Windows backslash paths this class builds and
    /// splits.
    /// </summary>
    private static readonly StringComparer Names=StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// The AVD-local disk leaf names. They are accepted as disk files in an AVD directory, as
    /// relative qcow backing names, and as media references that stay inside the AVD.
    /// </summary>
    private static readonly string[] DiskNames=new[]{"userdata-qemu.img","userdata-qemu.img.qcow2","cache.img","cache.img.qcow2","encryptionkey.img","encryptionkey.img.qcow2","sdcard.img"};
    /// <summary>
    /// BackupSource requires a backup config.ini to contain each of these keys exactly once and no
    /// other key.
    /// </summary>
    private static readonly HashSet<string> BackupConfigKeys=new HashSet<string>(StringComparer.Ordinal){"avd.ini.encoding","AvdId","abi.type","hw.cpu.arch","image.sysdir.1","hw.ramSize","hw.cpu.ncore","hw.lcd.density","hw.lcd.width","hw.lcd.height",
        "disk.dataPartition.size","hw.gpu.enabled","hw.gpu.mode","hw.screen","hw.rotaryInput","hw.keyboard","hw.mainKeys","hw.sdCard","hw.lcd.vsync","tag.id","tag.display"};
    /// <summary>
    /// The only .img leaves allowed directly inside a cached system-image directory.
    /// </summary>
    private static readonly HashSet<string> SdkDiskLeaves=new HashSet<string>(StringComparer.Ordinal){"encryptionkey.img","ramdisk.img","system_dlkm.img","system.img","userdata.img","vendor.img"};
    /// <summary>
    /// Accepted SHA-256 digests of the first 512 bytes of those cached .img files; any other
    /// leading page ends in HOLD_UNPROVEN_SDK_DISK_FORMAT.
    /// </summary>
    private static readonly HashSet<string> VerifiedRawProbePages=new HashSet<string>(StringComparer.Ordinal){
        "9bdd1c0fe0cd2473aabdf0e1673904d053d021e48a44ea8b41b3f18ed8e0eb18","92bf5b6012c8a3e47cec7f41afa0ec577da2647c377fefdaac0a69e11e8884a4",
        "bc39f738d3665a1f4045d9a8762acc14e9dccc1dcb8e627564b15da0b2be8c45","1e22862cad48276c36d88a8687c0d87b951ff28f099da06754a16b2c71fc165c",
        "076a27c79e5ace2a3d47f9dd2e83e4ff6ea8872b3c2218f66c92b89b55f36560","0feff7a0ff111c22b5947e313681d846517e2c2c2c23d8d7943f1bf576fbbce1"};
    /// <summary>
    /// Runtime files, keyed by manifest path, with the sha256 each must carry in the owning
    /// manifest before cached .img files are accepted; RequireRuntimeFiles needs every entry.
    /// </summary>
    private static readonly Dictionary<string,string> ProbeRuntimeFiles=new Dictionary<string,string>(StringComparer.Ordinal){
        {"runtime/emulator/runtime-identity.json","18eca6425aa8abd7c050f6dc85e2d7f95a0f8baeab1f3eb29b8af9924fe21fb4"},
        {"runtime/emulator/qemu-img.exe","5cf0798da6eb773da8b56108ac8e2d5359f77a94c72bd6161b03e36fdc2703b9"},
        {"runtime/emulator/qemu/windows-x86_64/qemu-system-x86_64.exe","f2a0eb64bdbdae916f5b464303448fffbb45f8e240ad748867555db86b6f3b01"},
        {"runtime/emulator/qemu/windows-x86_64/qemu-system-x86_64-headless.exe","95513ddb774f4947965e6a04b275086ddde61635ccb0dd6cf9b03fe996cb1bce"}};
    /// <summary>
    /// Carries a reason code as its message. Require throws it and only Acquire catches it, so any
    /// check at any depth ends the whole scan with that code.
    /// </summary>
    private sealed class Decision:Exception{public Decision(string code):base(code){}}
    /// <summary>
    /// root is the validated root directory, candidate is the id under test, and vms is root\vms.
    /// </summary>
    private readonly string root,candidate,vms;
    /// <summary>
    /// entries counts entries returned by every Children call of one scan; textBytes sums the
    /// lengths of all files read through Small.
    /// </summary>
    private int entries;long textBytes;
    /// <summary>
    /// Set only on the second scan in Acquire, where it makes Read keep streams open in held.
    /// </summary>
    private bool retainFiles;
    /// <summary>
    /// Ordered trace of directory identities, sorted listings, file identities, lengths, write
    /// times, content hashes and disk backing paths; Acquire compares the two scans' traces element
    /// by element.
    /// </summary>
    private readonly List<string> observations=new List<string>();
    /// <summary>
    /// inspectedDisks lets Disk skip a path already inspected at depth 0; registeredAvds collects
    /// the ".avd" and ".ini" names claimed by registry entries so Scan can find orphans.
    /// </summary>
    private readonly HashSet<string> inspectedDisks=new HashSet<string>(Names),registeredAvds=new HashSet<string>(Names);
    /// <summary>
    /// Streams opened with FileShare.Read by the retaining scan, keyed by path. While they stay
    /// open, other opens for writing fail; Dispose ends that.
    /// </summary>
    private readonly Dictionary<string,FileStream> held=new Dictionary<string,FileStream>(Names);
    /// <summary>
    /// Paths a qcow header declared as raw backing; a disk without the qcow magic is accepted only
    /// once its path is in this set.
    /// </summary>
    private readonly HashSet<string> declaredRaw=new HashSet<string>(Names);
    /// <summary>
    /// gid is not checked here; Acquire validates it against Gid before constructing.
    /// </summary>
    private GenerationConsumerReferences(string rootPath,string gid)
    {root=GenerationPath.RequirePlainDirectory(rootPath);candidate=gid;vms=Path.Combine(root,"vms");}
    /// <summary>
    /// Every check in the scan goes through this, turning a false condition into a Decision with
    /// the given code.
    /// </summary>
    private static void Require(bool ok,string reason){if(!ok)throw new Decision(reason);}
    public void Dispose()
    {
        // Closing the held streams ends the hold that Acquire handed to its caller.
        foreach(FileStream stream in held.Values)stream.Dispose();
        held.Clear();
    }
    /// <summary>
    /// The handles the retaining scan took are released as soon as the code is known. Only the
    /// null-or-code result survives the call.
    /// </summary>
    internal static string Check(string root,string generationId)
    {
        string decision;
        using(Acquire(root,generationId,out decision))return decision;
    }
    internal static IDisposable Acquire(string root,string generationId,out string decision)
    {
        // Default result; it is also what a null or malformed id leaves in place when no scan
        // runs.
        decision="HOLD_INVALID_GENERATION";
        if(generationId==null||!Gid.IsMatch(generationId))return null;
        GenerationConsumerReferences holdingConsumers=null;
        try
        {
            // The probe holds no handles; its trace is the baseline for the retaining scan.
            GenerationConsumerReferences probe=new GenerationConsumerReferences(root,generationId);probe.Scan();
            holdingConsumers=new GenerationConsumerReferences(root,generationId);
            holdingConsumers.retainFiles=true;
            holdingConsumers.Scan();
            // Any difference between the scans blocks the hold, such as an added file, a changed
            // identity, length, write time, content hash or backing path.
            Require(probe.observations.SequenceEqual(holdingConsumers.observations),"HOLD_CONSUMERS_CHANGED");
            // Clear the local before returning so the finally block does not dispose the holder
            // the caller now owns.
            GenerationConsumerReferences returned=holdingConsumers;holdingConsumers=null;
            decision=null;return returned;
        }
        catch(Decision decided){decision=decided.Message;}
        catch(IOException){decision="HOLD_CONSUMER_INPUT_UNREADABLE";}
        catch(UnauthorizedAccessException){decision="HOLD_CONSUMER_INPUT_UNREADABLE";}
        catch(ArgumentException){decision="HOLD_CONSUMER_INPUT_INVALID";}
        catch(InvalidOperationException){decision="HOLD_CONSUMER_INPUT_INVALID";}
        catch(FormatException){decision="HOLD_CONSUMER_INPUT_INVALID";}
        catch(NotSupportedException){decision="HOLD_CONSUMER_INPUT_UNSUPPORTED";}
        catch(SecurityException){decision="HOLD_CONSUMER_INPUT_UNREADABLE";}
        catch(InvalidDataException){decision="HOLD_CONSUMER_INPUT_INVALID";}
        finally{if(holdingConsumers!=null)holdingConsumers.Dispose();}
        // Reached only after a caught exception, with decision set and any partly built holder
        // already disposed.
        return null;
    }
    /// <summary>
    /// Checks that the directory is plain, records its identity, and returns its entry names sorted
    /// ordinally. The sorted list is also recorded, so the trace does not depend on enumeration
    /// order.
    /// </summary>
    private string[] Children(string directory)
    {
        string full=GenerationPath.RequirePlainDirectory(directory);
        observations.Add("dir:"+full+":"+GenerationFileIdentity.Capture(full));
        List<string> names=new List<string>();
        foreach(string path in Directory.EnumerateFileSystemEntries(full))
        {
            // The limit covers the whole scan, not one directory: 32768 entries summed across
            // every listing.
            Require(++entries<=32768,"HOLD_CONSUMER_INVENTORY_LIMIT");
            names.Add(Path.GetFileName(path));
        }
        names.Sort(StringComparer.Ordinal);
        observations.Add("names:"+String.Join("|",names.ToArray()));
        return names.ToArray();
    }
    /// <summary>
    /// Case-insensitive membership test, unlike the ordinal Array.IndexOf used for
    /// "migration-backup".
    /// </summary>
    private static bool Has(string[] names,string name){return Array.Exists(names,n=>Names.Equals(n,name));}
    /// <summary>
    /// Strict descendant test with a backslash boundary. Under("C:\r\vms\a","C:\r\vms") is true,
    /// while "C:\r\vms2" and "C:\r\vms" itself are not under "C:\r\vms".
    /// </summary>
    private static bool Under(string path,string dir){return path.StartsWith(dir.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Yields null both for a missing key and for a value that is not a string.
    /// </summary>
    private static string Field(Dictionary<string,object> row,string key){object v;return row.TryGetValue(key,out v)?v as string:null;}
    private static Dictionary<string,object> Object(object value){var r=value as Dictionary<string,object>;Require(r!=null,"HOLD_CONSUMER_OBJECT_UNKNOWN");return r;}
    /// <summary>
    /// Accepts only drive-letter absolute paths with no further colon and no "." or ".." segments,
    /// then resolves and strips trailing separators. "C:/a/b/" becomes "C:\a\b". UNC, relative and
    /// "C:\a\..\b" paths all end in HOLD_EXTERNAL_OR_AMBIGUOUS_PATH.
    /// </summary>
    private static string Normal(string path)
    {
        Require(!String.IsNullOrEmpty(path)&&Regex.IsMatch(path,"^[a-zA-Z]:[\\\\/]")&&path.IndexOf(':',2)<0&&!Array.Exists(path.Split(new char[]{'\\','/'}),x=>x==".."||x=="."),"HOLD_EXTERNAL_OR_AMBIGUOUS_PATH");
        return Path.GetFullPath(path).TrimEnd('\\','/');
    }
    /// <summary>
    /// Captures the path identity, opens or reuses a stream, and checks the handle's identity
    /// against it. It then records the observation, runs the reader, and checks that the identity
    /// is unchanged afterwards, so a file replaced during the read ends in
    /// HOLD_CONSUMER_FILE_CHANGED.
    /// </summary>
    private T Read<T>(string path,Func<FileStream,T> reader,bool immutableProof=false)
    {
        string before;
        Require(GenerationPath.TryGetPlainFileIdentity(path,out before),"HOLD_CONSUMER_FILE_MISSING");
        // Reuse happens when one scan reads a path twice; config.ini, for example, is read by
        // ConfigOverrides and again by Ini.
        FileStream stream;bool reused=held.TryGetValue(path,out stream);
        if(!reused)stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        bool retained=reused;
        try
        {
            // A reused stream was left where the previous reader stopped, so it is rewound before
            // the identity check and the new read.
            stream.Position=0;
            Require(GenerationFileIdentity.RequireSingleLinkRegularFileHandle(stream,"consumer")==before,"HOLD_CONSUMER_FILE_CHANGED");
            observations.Add(path+":"+before+":"+stream.Length+":"+File.GetLastWriteTimeUtc(path).Ticks);
            // Reads marked immutableProof, such as the generation manifest, are never held even in
            // the retaining scan.
            if(retainFiles&&!reused&&!immutableProof)
            {
                // At most 2048 held handles per scan.
                Require(held.Count<2048,"HOLD_CONSUMER_HANDLE_LIMIT");
                held.Add(path,stream);
                retained=true;
            }
            T value=reader(stream);
            Require(GenerationFileIdentity.CaptureImmutableFile(path)==before,"HOLD_CONSUMER_FILE_CHANGED");
            return value;
        }
        finally{if(!retained)stream.Dispose();}
    }
    /// <summary>
    /// Reads exactly count bytes, looping over partial reads. A zero-length read before count is
    /// reached means the file is shorter than expected.
    /// </summary>
    private static byte[] Bytes(Stream stream,int count)
    {
        byte[] bytes=new byte[count];int offset=0;
        while(offset<count)
        {
            int read=stream.Read(bytes,offset,count-offset);
            Require(read>0,"HOLD_CONSUMER_FILE_TRUNCATED");offset+=read;
        }
        return bytes;
    }
    /// <summary>
    /// Whole-file read capped at 2 MiB per file and 32 MiB per scan. The content hash goes into the
    /// trace, so an in-place edit that keeps the length still makes the two scans differ.
    /// </summary>
    private byte[] Small(string path,bool immutableProof=false)
    {
        return Read(path,stream=>
        {
            Require(stream.Length<=2097152,"HOLD_CONSUMER_RECORD_LIMIT");
            Require((textBytes+=stream.Length)<=33554432,"HOLD_CONSUMER_RECORD_LIMIT");
            byte[] bytes=Bytes(stream,(int)stream.Length);observations.Add(GenerationHash.Bytes(bytes));return bytes;
        },immutableProof);
    }
    /// <summary>
    /// Decodes strictly as UTF-8 and parses the text as a JSON object.
    /// </summary>
    private Dictionary<string,object> Json(string path){return GenerationJson.ParseObject(Utf8.GetString(Small(path)));}
    /// <summary>
    /// A missing or malformed id is unattributed and blocks with HOLD. An id equal to the candidate
    /// yields the caller's KEEP code, and any other id is returned.
    /// </summary>
    private string CheckGid(string gid,string reason)
    {
        Require(gid!=null&&Gid.IsMatch(gid),"HOLD_GENERATION_UNATTRIBUTED");
        Require(gid!=candidate,reason);
        return gid;
    }
    /// <summary>
    /// Order: empty legacy domains, vms and config listings, the registries (with backups), orphan
    /// AVDs, the config allowlist, then the generations cache.
    /// </summary>
    private void Scan()
    {
        string[] domains={"sessions","shared","temp","main","runtime","images"};
        // Each of these domains, when present as an owned directory, must be empty; a non-empty
        // "sessions" is an external session.
        foreach(string domain in domains)if(GenerationPath.TryRequireOwnedPlainDirectory(root,domain))Require(Children(Path.Combine(root,domain)).Length==0,domain=="sessions"?"HOLD_EXTERNAL_SESSION":"HOLD_SHARED_OR_LEGACY_DOMAIN");
        string[] avds=GenerationPath.TryRequireOwnedPlainDirectory(root,"vms")?Children(vms):new string[0];
        string config=Path.Combine(root,"config");
        string[] configs=GenerationPath.TryRequireOwnedPlainDirectory(root,"config")?Children(config):new string[0];
        // Exact, case-sensitive match, so "Migration-Backup" stays in avds and later fails as an
        // orphan.
        bool hasBackup=Array.IndexOf(avds,"migration-backup")>=0;
        Dictionary<string,string> destinations=new Dictionary<string,string>(StringComparer.Ordinal);
        if(hasBackup)
        {
            // A backup tree is interpreted only when both registries exist; it is then removed
            // from the AVD names the registries must account for.
            Require(Has(configs,"instances.json")&&Has(configs,"instances.json.bak"),"HOLD_MIGRATION_BACKUP_REGISTRY");
            avds=Array.FindAll(avds,name=>name!="migration-backup");
        }
        bool livePresent=false;
        foreach(string registryName in new[]{"instances.json","instances.json.bak"})
        {
            if(!Has(configs,registryName))continue;
            // Tracks how many AVDs have destination gids before this registry adds its own.
            livePresent=true;int destinationCount=destinations.Count;
            Registry(Json(Path.Combine(config,registryName)),avds,hasBackup?destinations:null);
            // instances.json.bak may not introduce an AVD missing from instances.json. A different
            // gid for the same AVD is rejected inside Registry.
            if(hasBackup&&registryName=="instances.json.bak")Require(destinations.Count==destinationCount,"HOLD_MIGRATION_BACKUP_REGISTRY");
        }
        if(hasBackup)MigrationBackups(destinations);
        // Without any registry, no AVD directory may exist at all.
        Require(livePresent||avds.Length==0,"HOLD_ORPHAN_AVD");
        foreach(string avd in avds)Require(registeredAvds.Contains(avd),"HOLD_ORPHAN_AVD");
        foreach(string name in configs)
        {
            GenerationPath.RequireNoReparseExistingPath(Path.Combine(config,name));
            // The session-stop directory must be empty.
            if(name=="windows-session-stop")Require(Children(Path.Combine(config,name)).Length==0,"HOLD_EXTERNAL_SESSION");
            // Any config entry outside this list, or the numbered modem-nv-ram files, is an
            // unknown consumer.
            if(!Has(new[]{"instances.json","instances.json.bak","settings.json","settings.json.bak","gpu-selection.json","gpupref-migrated-v2","advancedFeatures.ini","adbkey","adbkey.pub","emu-last-feature-flags.protobuf","emu-update-last-check.ini","userid","apk-install-staging","appinfo","cloud-remote","electron-user-data","localappdata","mnq99-shell","mnq99-topbar","tmp","feedback","high-refresh-present","windows-session-stop"},name) && !Regex.IsMatch(name,"^modem-nv-ram-[0-9]+\\z"))
                throw new Decision("HOLD_UNKNOWN_CONFIG_CONSUMER");
        }
        // The cache is inspected last, after every AVD consumer has been ruled out.
        Cache();
    }
    /// <summary>
    /// Validates one registry map entry by entry. It checks identity, installed and snapshot
    /// generations, and the ownership receipt against the physical AVD files. It then inspects
    /// config, hardware, disks and saved snapshots. destinations is non-null only when backups
    /// exist, and collects each AVD's installed gid.
    /// </summary>
    private void Registry(Dictionary<string,object> map,string[] physical,Dictionary<string,string> destinations)
    {
        HashSet<string> instanceNames=new HashSet<string>(Names);
        // Ordinal key order keeps the trace identical between scans.
        foreach(var entry in new SortedDictionary<string,object>(map,StringComparer.Ordinal))
        {
            // The reserved abandonments key is allowed only as an empty object.
            if(entry.Key=="$avdReservationAbandonments"){Require(Object(entry.Value).Count==0,"HOLD_AVD_RECOVERY");continue;}
            var instance=Object(entry.Value);string avd=Field(instance,"avdName");Guid uuid;
            // The key and avdName must match Name, the UUID must be non-empty, and no two entries
            // may share an AVD name.
            Require(Name.IsMatch(entry.Key)&&avd!=null&&Name.IsMatch(avd)&&Guid.TryParse(Field(instance,"instanceUuid"),out uuid)&&uuid!=Guid.Empty&&instanceNames.Add(avd),"HOLD_INSTANCE_IDENTITY_UNKNOWN");
            // An instance installed from the candidate keeps it; an unattributed one blocks with
            // HOLD.
            string gid=CheckGid(Field(instance,"installedGenerationId"),"KEEP_INSTANCE_GENERATION");
            // Across both registries an AVD may map to only one gid.
            if(destinations!=null){string claimed;Require(!destinations.TryGetValue(avd,out claimed)||claimed==gid,"HOLD_MIGRATION_BACKUP_REGISTRY");destinations[avd]=gid;}
            // runtimeOwner and the recovery fields count as absent only when missing or JSON null.
            object runtime;Require(!instance.TryGetValue("runtimeOwner",out runtime)||runtime==null,"HOLD_RUNTIME_RECEIPT");
            foreach(string recoveryField in new[]{"avdDeletionTombstone","avdReservationJournal","avdMediaRecoveryOperation"})
                Require(!instance.TryGetValue(recoveryField,out runtime)||runtime==null,"HOLD_AVD_RECOVERY");
            // Only a literal boolean false passes; a missing key also passes.
            Require(!instance.TryGetValue("avdMediaRecoveryRequired",out runtime)||Equals(false,runtime),"HOLD_AVD_RECOVERY");
            // prepareGeneration holds a JSON document as a string. An empty string means no
            // snapshot generation, and the ready-snapshot checks below then block.
            string snapshot=Field(instance,"prepareGeneration");string snapshotGeneration=null;
            if(!String.IsNullOrEmpty(snapshot))
            {
                Require(snapshot.Length<=131072,"HOLD_SNAPSHOT_FORMAT");
                var record=GenerationJson.ParseObject(snapshot);
                snapshotGeneration=CheckGid(Field(record,"installedGenerationId"),"KEEP_SNAPSHOT_GENERATION");
                foreach(string fingerprintField in new[]{"activePointerSha256","imageManifestSha256","imageFingerprint","runtimeIdentity"})
                    Require(Regex.IsMatch(Field(record,fingerprintField)??"","^[0-9a-f]{64}\\z"),"HOLD_UNATTRIBUTED_SNAPSHOT");
            }
            string avdDir=Path.Combine(vms,avd+".avd");string rootIni=Path.Combine(vms,avd+".ini");
            // Both the .avd directory and the .ini file must be listed under vms.
            Require(Has(physical,avd+".avd")&&Has(physical,avd+".ini"),"HOLD_INCOMPLETE_AVD");
            registeredAvds.Add(avd+".avd");registeredAvds.Add(avd+".ini");
            var owner=GenerationJson.Object(instance,"avdOwnershipReceipt");
            // The ownership receipt must name this key and AVD, and its recorded paths must
            // resolve exactly to vms, the .avd directory and the root .ini.
            Require(GenerationJson.String(owner,"instanceId",true)==entry.Key&&Field(owner,"avdName")==avd&&Names.Equals(Normal(Field(owner,"containmentRoot")),vms)&&Names.Equals(Normal(Field(owner,"avdDir")),avdDir)&&Names.Equals(Normal(Field(owner,"rootIniPath")),rootIni),"HOLD_AVD_OWNER_CHANGED");
            var ownerDirectory=GenerationJson.Object(owner,"avdDirIdentity");ulong owningDevice,owningFile;
            // Formats the decimal dev and ino as 8 and 16 hex digits. dev 1 with ino 255 must
            // prefix the captured identity as "00000001:00000000000000ff:".
            Require(UInt64.TryParse(Field(ownerDirectory,"dev"),out owningDevice)&&UInt64.TryParse(Field(ownerDirectory,"ino"),out owningFile)&&GenerationFileIdentity.Capture(avdDir).StartsWith(owningDevice.ToString("x8")+":"+owningFile.ToString("x16")+":",StringComparison.OrdinalIgnoreCase),"HOLD_AVD_OWNER_CHANGED");
            // The root .ini must hold exactly one "path" key resolving to the same .avd directory.
            string physicalRoot=Ini(rootIni,"path",true)[0];Require(Names.Equals(Normal(physicalRoot),avdDir),"HOLD_AVD_OWNER_CHANGED");
            string[] children=Children(avdDir);
            string configPath=Path.Combine(avdDir,"config.ini");
            // Rejects secondary sysdirs and checks every *path override before image.sysdir.1 is
            // read.
            ConfigOverrides(configPath,avdDir);
            string sysdir=Normal(Ini(configPath,"image.sysdir.1",true)[0]);string imageGeneration=GenPath(sysdir,"KEEP_AVD_IMAGE_GENERATION");
            string declaredSysdir=(Field(instance,"sysdir")??"").Replace('\\','/').TrimEnd('/');
            // The declared sysdir must look like "system-images/android-34/google_apis/x86_64".
            // With installed gid G, config's image.sysdir.1 must equal
            // root\cache\generations\G\sdk plus that path, so the image generation must equal G.
            Require(Regex.IsMatch(declaredSysdir,"^system-images/android-[0-9]+/[a-zA-Z0-9._-]+/[a-zA-Z0-9_-]+\\z") &&gid==imageGeneration && Names.Equals(sysdir,Normal(Path.Combine(root,"cache","generations",gid,"sdk",declaredSysdir))),"HOLD_CONFLICTING_INSTANCE_IMAGE");
            GenerationPath.RequirePlainDirectory(sysdir);
            if(Has(children,"hardware-qemu.ini"))Hardware(Path.Combine(avdDir,"hardware-qemu.ini"),avdDir);
            // Known disk leaves are inspected as disks; any other .img, .qcow2 or .vmdk is an
            // unknown disk.
            foreach(string leaf in children)
                if(Has(DiskNames,leaf))Disk(Path.Combine(avdDir,leaf),avdDir,0);
                else
                {
                    if(leaf.EndsWith(".img",StringComparison.OrdinalIgnoreCase)||leaf.EndsWith(".qcow2",StringComparison.OrdinalIgnoreCase)||leaf.EndsWith(".vmdk",StringComparison.OrdinalIgnoreCase))
                        throw new Decision("HOLD_UNKNOWN_DISK");
                    // Other entries must be on this allowlist and must not be reparse points.
                    Require(Has(new[]{"config.ini","AVD.conf","hardware-qemu.ini","snapshots","data","modem_simulator","bootcompleted.ini","emulator-user.ini","initrd","multiinstance.lock","netsim.ini","qemu-version.txt","quickbootChoice.ini","read-snapshot.txt","version_num.cache","snapshot.trace"},leaf),"HOLD_UNKNOWN_AVD_CONTENT");
                    GenerationPath.RequireNoReparseExistingPath(Path.Combine(avdDir,leaf));
                }
            Require(Has(children,"userdata-qemu.img"),"HOLD_INCOMPLETE_AVD");
            string[] snapshots=Has(children,"snapshots")?Children(Path.Combine(avdDir,"snapshots")):new string[0];
            // The only saved snapshot allowed is "default_boot".
            Require(snapshots.Length==0||(snapshots.Length==1 && snapshots[0]=="default_boot"),"HOLD_UNKNOWN_SNAPSHOT");
            if(snapshots.Length!=0)
            {
                // A saved snapshot needs an attributed snapshot generation and prepareStatus
                // "ready"; without one, "ready" blocks as a missing snapshot.
                Require(snapshotGeneration!=null && Field(instance,"prepareStatus")=="ready","HOLD_UNATTRIBUTED_SNAPSHOT");
                string saved=Path.Combine(avdDir,"snapshots","default_boot");string[] savedFiles=Children(saved);
                string[] required={"compatible.pb","hardware.ini","ram.bin","ram.img","screenshot.png","snapshot.pb","textures.bin"};
                // Exactly these seven files, no more.
                Require(savedFiles.Length==required.Length&&Array.TrueForAll(required,x=>Has(savedFiles,x)),"HOLD_SNAPSHOT_CONTENT_UNKNOWN");
                // Every file is opened and traced; only compatible.pb may be empty.
                foreach(string leaf in required)
                    Read(Path.Combine(saved,leaf),stream=>{Require(leaf=="compatible.pb"||stream.Length>0,"HOLD_SNAPSHOT_INCOMPLETE");return 0;});
                Hardware(Path.Combine(saved,"hardware.ini"),avdDir);
                Snapshot(Small(Path.Combine(saved,"snapshot.pb")),avdDir);
            }
            else Require(Field(instance,"prepareStatus")!="ready","HOLD_MISSING_READY_SNAPSHOT");
        }
        // Each instance accounts for exactly two vms entries. Since this runs per registry, both
        // registries must list the same number of instances.
        Require(physical.Length==instanceNames.Count*2,"HOLD_REGISTRY_AVD_MISMATCH");
    }
    /// <summary>
    /// A backup entry must hold only config.ini and its checksum record. The config must hold the
    /// full key set, with a sysdir inside a cached generation's x86_64 system image. The gid named
    /// by that sysdir path is returned.
    /// </summary>
    private string BackupSource(string path,string avdName)
    {
        string[] backupFiles=Children(path);
        Require(backupFiles.Length==2&&Array.IndexOf(backupFiles,"config.ini")>=0&&Array.IndexOf(backupFiles,"config.ini.sha256.json")>=0,"HOLD_MIGRATION_BACKUP_CONTENT");
        byte[] bytes=Small(Path.Combine(path,"config.ini"));
        // Byte-exact expected record: for a 5-byte config it is
        // {"version":1,"bytes":5,"sha256":"<hex>"} followed by "\n", so whitespace or key order
        // changes fail.
        string expected="{\"version\":1,\"bytes\":"+bytes.Length.ToString(CultureInfo.InvariantCulture)+",\"sha256\":\""+GenerationHash.Bytes(bytes)+"\"}\n";
        Require(Utf8.GetString(Small(Path.Combine(path,"config.ini.sha256.json")))==expected,"HOLD_MIGRATION_BACKUP_CHECKSUM");
        Dictionary<string,string> values=new Dictionary<string,string>(StringComparer.Ordinal);
        foreach(string rawLine in Utf8.GetString(bytes).Split('\n'))
        {
            // CRLF endings are accepted and blank lines skipped.
            string line=rawLine.TrimEnd('\r');if(line.Length==0)continue;
            int separator=line.IndexOf('=');
            Require(separator>0&&line.IndexOf('\0')<0,"HOLD_MIGRATION_BACKUP_CONFIG");
            string key=line.Substring(0,separator),value=line.Substring(separator+1);
            // Keys must be known and unique and values non-empty. Only image.sysdir.1 may contain
            // ':', '/' or '\'.
            Require(BackupConfigKeys.Contains(key)&&!values.ContainsKey(key)&&value.Length>0&&(key=="image.sysdir.1"||value.IndexOfAny(new char[]{':','/','\\'})<0),"HOLD_MIGRATION_BACKUP_CONFIG");
            values.Add(key,value);
        }
        Require(values.Count==BackupConfigKeys.Count&&values["AvdId"]==avdName&&values["avd.ini.encoding"]=="UTF-8"&&values["abi.type"]=="x86_64","HOLD_MIGRATION_BACKUP_CONFIG");
        string sysdir=Normal(values["image.sysdir.1"]),cacheRoot=Path.Combine(root,"cache","generations");
        Require(Under(sysdir,cacheRoot),"HOLD_MIGRATION_BACKUP_PATH");
        // Relative to the cache root, the path must be
        // <gid>\sdk\system-images\android-N\<tag>\x86_64, and <tag> must equal tag.id.
        string[] parts=sysdir.Substring(cacheRoot.Length+1).Split('\\');
        Require(parts.Length==6&&Gid.IsMatch(parts[0])&&parts[1]=="sdk"&&parts[2]=="system-images"&&Regex.IsMatch(parts[3],"^android-[0-9]+\\z")&&Regex.IsMatch(parts[4],"^[A-Za-z0-9._-]+\\z") && parts[4]==values["tag.id"]&&parts[5]=="x86_64","HOLD_MIGRATION_BACKUP_PATH");
        GenerationPath.RequirePlainDirectory(sysdir);
        return parts[0];
    }
    /// <summary>
    /// Backup names are "&lt;avd&gt;-gid-&lt;64 hex&gt;", and each entry's sysdir yields a source
    /// gid. From the AVD's current gid D, a breadth-first walk follows an entry with key K and
    /// source S when the hash of S+"\0"+D equals K, then continues from S. Every entry must be
    /// reached, and reaching the candidate keeps it.
    /// </summary>
    private void MigrationBackups(Dictionary<string,string> destinations)
    {
        string backup=Path.Combine(vms,"migration-backup");
        string[] entries=Children(backup);
        Require(entries.Length!=0,"HOLD_MIGRATION_BACKUP_INCOMPLETE");
        Dictionary<string,Dictionary<string,string>> live=new Dictionary<string,Dictionary<string,string>>(StringComparer.Ordinal);
        foreach(string name in entries)
        {
            Match parsed=Regex.Match(name,"^([A-Za-z0-9_-]+)-gid-([0-9a-f]{64})\\z");
            // Backups may exist only for AVDs whose destination gid the registries recorded.
            Require(parsed.Success&&destinations.ContainsKey(parsed.Groups[1].Value),"HOLD_MIGRATION_BACKUP_LAYOUT");
            string avd=parsed.Groups[1].Value;Dictionary<string,string> sources;
            if(!live.TryGetValue(avd,out sources))live.Add(avd,sources=new Dictionary<string,string>(StringComparer.Ordinal));
            // At most 64 backups per AVD.
            Require(sources.Count<64,"HOLD_MIGRATION_BACKUP_LIMIT");
            sources.Add(parsed.Groups[2].Value,BackupSource(Path.Combine(backup,name),avd));
        }
        bool candidateReachable=false;
        foreach(KeyValuePair<string,Dictionary<string,string>> group in live)
        {
            Dictionary<string,string> undiscovered=new Dictionary<string,string>(group.Value,StringComparer.Ordinal);
            HashSet<string> reached=new HashSet<string>(StringComparer.Ordinal);
            Queue<string> pending=new Queue<string>();pending.Enqueue(destinations[group.Key]);
            while(pending.Count!=0)
            {
                // The reached set stops cycles from revisiting a gid.
                string gid=pending.Dequeue();if(!reached.Add(gid))continue;
                foreach(KeyValuePair<string,string> source in group.Value)
                    if(undiscovered.ContainsKey(source.Key)&&source.Value!=gid&&GenerationHash.Text(source.Value+"\0"+gid)==source.Key)
                    { undiscovered.Remove(source.Key);pending.Enqueue(source.Value);if(source.Value==candidate)candidateReachable=true; }
            }
            // A backup no transition chain leads to cannot be attributed.
            Require(undiscovered.Count==0,"HOLD_MIGRATION_BACKUP_TRANSITION");
        }
        // Checked after all groups, so a broken chain in any group is reported before KEEP.
        Require(!candidateReachable,"KEEP_MIGRATION_BACKUP_GENERATION");
    }
    /// <summary>
    /// Collects the trimmed value of every line whose trimmed key matches case-insensitively; lines
    /// without '=' are ignored. With exactlyOne, zero or several matches both block.
    /// </summary>
    private string[] Ini(string path,string key,bool exactlyOne)
    {
        List<string> values=new List<string>();
        foreach(string raw in Utf8.GetString(Small(path)).Split('\n')){int split=raw.IndexOf('=');if(split>0&&raw.Substring(0,split).Trim().Equals(key,StringComparison.OrdinalIgnoreCase))values.Add(raw.Substring(split+1).Trim());}
        Require(!exactlyOne||values.Count==1,"HOLD_INI_REFERENCE_UNKNOWN");
        return values.ToArray();
    }
    /// <summary>
    /// Requires a path strictly below a generation directory in cache\generations or versions. The
    /// first segment is that generation's id, passed through CheckGid; the path must not cross a
    /// reparse point.
    /// </summary>
    private string GenPath(string raw,string reason)
    {
        string path=Normal(raw),cacheRoot=Path.Combine(root,"cache","generations"),versionRoot=Path.Combine(root,"versions");
        string domain=Array.Find(new[]{cacheRoot,versionRoot},x=>Under(path,x));Require(domain!=null,"HOLD_EXTERNAL_OR_AMBIGUOUS_PATH");
        // At least two segments, so a bare generation directory is rejected.
        string[] parts=path.Substring(domain.Length+1).Split('\\');Require(parts.Length>=2,"HOLD_GENERATION_PATH_UNKNOWN");
        string gid=CheckGid(parts[0],reason);GenerationPath.RequireNoReparseExistingPath(path);return gid;
    }
    private void ConfigOverrides(string path,string avd)
    {
        foreach(string raw in Utf8.GetString(Small(path)).Split('\n'))
        {
            int split=raw.IndexOf('=');if(split<=0)continue;string key=raw.Substring(0,split).Trim(),value=raw.Substring(split+1).Trim();
            // The secondary sysdir's generation is checked first so the candidate still yields
            // KEEP; otherwise any secondary sysdir blocks.
            if(key.StartsWith("image.sysdir.",StringComparison.OrdinalIgnoreCase)&&key!="image.sysdir.1"){GenPath(value,"KEEP_AVD_IMAGE_GENERATION");throw new Decision("HOLD_SECONDARY_IMAGE_SYSDIR");}
            // Every non-empty key ending in "path" is treated as a media reference.
            if(key.EndsWith("path",StringComparison.OrdinalIgnoreCase)&&value.Length>0)MediaPath(value,avd,"KEEP_AVD_MEDIA_PATH");
        }
    }
    /// <summary>
    /// Each *path key may appear once. Non-empty values are media references, and a non-empty
    /// disk.systemPartition.initPath is mandatory.
    /// </summary>
    private void Hardware(string path,string avd)
    {
        bool systemPartition=false;HashSet<string> seen=new HashSet<string>(Names);
        foreach(string raw in Utf8.GetString(Small(path)).Split('\n'))
        {
            int split=raw.IndexOf('=');if(split<1)continue;string key=raw.Substring(0,split).Trim(),value=raw.Substring(split+1).Trim();
            if(key.EndsWith("path",StringComparison.OrdinalIgnoreCase)){Require(seen.Add(key),"HOLD_DUPLICATE_HARDWARE_REFERENCE");if(value.Length!=0){MediaPath(value,avd,"KEEP_HARDWARE_IMAGE");if(key.Equals("disk.systemPartition.initPath",StringComparison.OrdinalIgnoreCase))systemPartition=true;}}
        }
        Require(systemPartition,"HOLD_HARDWARE_REFERENCE_UNKNOWN");
    }
    private void MediaPath(string value,string avd,string reason)
    {
        string path=Normal(value);
        // A known disk directly in the AVD directory is inspected as a disk; anything else must
        // lie inside a generation tree.
        if(Names.Equals(Path.GetDirectoryName(path),avd)&&Has(DiskNames,Path.GetFileName(path))){Disk(path,avd,0);return;}
        GenPath(path,reason);
        // Requires GenerationPath.RequirePlainFileOrAbsent to return true for the media path.
        Require(GenerationPath.RequirePlainFileOrAbsent(path),"HOLD_REFERENCED_MEDIA_MISSING");
    }
    /// <summary>
    /// Big-endian readers, the byte order of qcow headers.
    /// </summary>
    private static uint U32(byte[] b,int p){return ((uint)b[p]<<24)|((uint)b[p+1]<<16)|((uint)b[p+2]<<8)|b[p+3];}
    private static ulong U64(byte[] b,int p){return ((ulong)U32(b,p)<<32)|U32(b,p+4);}
    /// <summary>
    /// Reads a qcow header, up to 104 bytes, and validates version, flags and extensions. It then
    /// follows the backing file within the AVD directory, to a depth of 8. Any backing outside the
    /// AVD is shared, giving KEEP for the candidate and HOLD otherwise.
    /// </summary>
    private void Disk(string path,string avd,int depth)
    {
        Require(depth<=8,"HOLD_DISK_BACKING_DEPTH");
        // Only top-level calls are skipped; backing files are re-read so each chain is traced in
        // full.
        if(depth==0&&inspectedDisks.Contains(path))return;
        Read(path,s=>{
            byte[] h=Bytes(s,(int)Math.Min(s.Length,104));Require(h.Length>=4,"HOLD_UNKNOWN_DISK");
            // Without the qcow magic, a .qcow2 name fails. Otherwise the path must be declared
            // raw; if it is not yet, the depth-0 sibling path+".qcow2" is inspected first and must
            // declare this path as its raw backing.
            if(U32(h,0)!=0x514649fb){Require(!path.EndsWith(".qcow2",StringComparison.OrdinalIgnoreCase),"HOLD_UNKNOWN_DISK");if(!declaredRaw.Contains(path)){Require(depth==0&&GenerationPath.RequirePlainFileOrAbsent(path+".qcow2"),"HOLD_UNPROVEN_RAW_DISK");Disk(path+".qcow2",avd,depth+1);}Require(declaredRaw.Contains(path),"HOLD_UNPROVEN_RAW_DISK");return 0;}Require(h.Length>=72,"HOLD_QCOW_HEADER");
            uint version=U32(h,4);ulong backingOffset=U64(h,8);uint backingLength=U32(h,16);
            // Version 2, or version 3 with a zero incompatible-feature field at offset 72, is
            // accepted. Backing offset and length must be both zero or both non-zero.
            Require(version==2u||(version==3u&&h.Length>=104&&U64(h,72)==0),"HOLD_QCOW_FEATURE");Require((backingLength==0)==(backingOffset==0),"HOLD_QCOW_HEADER");
            // Cluster bits must be 9 to 21, the virtual size non-zero, and the encryption method
            // zero.
            uint bits=U32(h,20);Require(bits>=9&&bits<=21&&U64(h,24)>0&&U32(h,32)==0,"HOLD_QCOW_HEADER");
            // Extensions must end before the backing name, or within the first cluster if there is
            // none: 16 cluster bits give 65536.
            long limit=backingLength==0?Math.Min(s.Length,1L<<(int)bits):(long)backingOffset;
            // The backing name must be at most 4096 bytes, start within the first MiB and fit
            // inside the file.
            Require(backingLength<=4096&&(backingLength==0||(backingOffset<=1048576 &&!(backingOffset+backingLength>(ulong)s.Length))),"HOLD_QCOW_BACKING_UNKNOWN");
            // Version 3 takes the extension start from the header-length field at offset 100.
            int extensionPosition=(int)(version==2u?72:U32(h,100));Require(extensionPosition>=(version==2u?72:104)&&!(extensionPosition>limit),"HOLD_QCOW_HEADER");
            s.Position=extensionPosition;string extensionBacking=null;int extensions=0;
            while(true)
            {
                // Each extension is a magic and a length; a zero magic with zero length ends the
                // list, and the count is bounded.
                Require(extensions<=32&&!(s.Position+8>limit),"HOLD_QCOW_EXTENSION");byte[] e=Bytes(s,8);uint magic=U32(e,0),length=U32(e,4);
                if(magic==0){Require(length==0,"HOLD_QCOW_EXTENSION");break;}
                // Payloads are padded to 8 bytes: a 5-byte payload advances 8.
                long next=s.Position+((length+7L)&~7L);Require(next<=limit,"HOLD_QCOW_EXTENSION");
                // The backing-format extension may appear once with at most 8 bytes; the only
                // other accepted type is skipped.
                if(magic==0xe2792aca){Require(extensionBacking==null&&!(length>8),"HOLD_QCOW_EXTENSION");extensionBacking=Utf8.GetString(Bytes(s,(int)length));}
                else Require(magic==0x6803f857,"HOLD_QCOW_EXTENSION");
                s.Position=next;extensions++;
            }
            if(backingLength==0){Require(extensionBacking==null,"HOLD_QCOW_BACKING_UNKNOWN");return 0;}
            Require(extensionBacking=="raw"||extensionBacking=="qcow2","HOLD_UNKNOWN_BACKING_FORMAT");s.Position=(long)backingOffset;
            // A relative backing name must be one of the known disk leaves, resolved inside the
            // AVD directory.
            string relative=Utf8.GetString(Bytes(s,(int)backingLength));string backing=Path.IsPathRooted(relative)?Normal(relative):null;
            if(backing==null){Require(Has(DiskNames,relative),"HOLD_EXTERNAL_OR_AMBIGUOUS_BACKING");backing=Path.Combine(avd,relative);}
            observations.Add("backing:"+backing);
            // Backing outside the AVD directory yields KEEP if its generation is the candidate,
            // HOLD otherwise.
            if(!Names.Equals(Path.GetDirectoryName(backing),avd)){GenPath(backing,"KEEP_SHARED_DISK_BACKING");throw new Decision("HOLD_SHARED_DISK_BACKING_CHAIN");}
            Require(!Names.Equals(path,backing)&&Has(DiskNames,Path.GetFileName(backing)),"HOLD_QCOW_BACKING_UNKNOWN");
            // Records a raw backing before recursing, so the raw check in the nested call
            // succeeds.
            if(extensionBacking=="raw")declaredRaw.Add(backing);Disk(backing,avd,depth+1);return 0;
        },false);
        // Marked only after the whole chain passed.
        inspectedDisks.Add(path);
    }
    /// <summary>
    /// Decodes a protobuf varint bounded by end. The tenth byte may only be 0 or 1, which rejects
    /// values above 64 bits.
    /// </summary>
    private static ulong Var(byte[] b,ref int pos,int end)
    {
        ulong value=0;for(int shift=0;shift<=63;shift+=7){Require(pos<end,"HOLD_SNAPSHOT_PROTO");byte x=b[pos++];Require(shift<63||x<=1,"HOLD_SNAPSHOT_PROTO");value|=(ulong)(x&127)<<shift;if(x<128)return value;}throw new Decision("HOLD_SNAPSHOT_PROTO");
    }
    /// <summary>
    /// Walks protobuf fields from start to end. Wire types 0, 1, 2 and 5 are accepted, and group
    /// types fail. For each field it passes the number, wire type, varint value, and the payload's
    /// start and length.
    /// </summary>
    private static void Proto(byte[] b,int start,int end,Action<int,int,ulong,int,int> visit)
    {
        int p=start;while(p<end){ulong key=Var(b,ref p,end);Require(key>0&&key<=uint.MaxValue,"HOLD_SNAPSHOT_PROTO");int wire=(int)(key&7),field=(int)(key>>3),valueStart=p,len=0;ulong n=0;
            if(wire==0)n=Var(b,ref p,end);else
            {
                long size=wire==2?(long)Var(b,ref p,end):wire==5?4:wire==1?8:-1;Require(size>=0&&(ulong)size<=(ulong)(end-p),"HOLD_SNAPSHOT_PROTO");valueStart=p;len=(int)size;p+=len;
            }
            visit(field,wire,n,valueStart,len);
        }
    }
    private void Snapshot(byte[] data,string avd)
    {
        int version=0;HashSet<int> types=new HashSet<int>();
        Proto(data,0,data.Length,(field,wire,value,at,len)=>{
            // Field 1 must appear once, as a varint equal to the expected version value.
            if(field==1){Require(version==0&&wire==0&&value==89214,"HOLD_SNAPSHOT_VERSION");version=(int)value;return;}
            // Field 13 must be an empty length-delimited value.
            if(field==13){Require(wire==2&&len==0,"HOLD_SNAPSHOT_PARENT");return;}
            // Each field 3 is an image entry with a type of 1 to 11, a path, a presence flag, and
            // optional varint fields 4 and 5.
            if(field==3)
            {
                Require(wire==2,"HOLD_SNAPSHOT_PROTO");int type=0;bool? present=null;string path=null;
                Proto(data,at,at+len,(f,w,n,p,l)=>{
                    if(f==1){Require(type==0&&w==0&&n>=1&&n<=11,"HOLD_SNAPSHOT_IMAGE_SCHEMA");type=(int)n;}
                    else if(f==2){Require(path==null&&w==2,"HOLD_SNAPSHOT_IMAGE_SCHEMA");path=Utf8.GetString(data,p,l);}
                    else if(f==3){Require(present==null&&w==0&&n<=1,"HOLD_SNAPSHOT_IMAGE_SCHEMA");present=n!=0;}
                    else Require((f==4||f==5)&&w==0,"HOLD_SNAPSHOT_IMAGE_SCHEMA");});
                // Types may not repeat, and type, presence and path are all required.
                Require(types.Add(type)&&type!=0&&present!=null&&path!=null,"HOLD_SNAPSHOT_IMAGE_SCHEMA");
                // A non-empty path is a media reference; an empty path is allowed only for an
                // image marked not present.
                if(path.Length!=0)MediaPath(path,avd,"KEEP_SNAPSHOT_IMAGE");else Require(!present.Value,"HOLD_SNAPSHOT_IMAGE_PATH");
                return;
            }
            // Any other top-level field outside 2 to 21 is unknown.
            Require(field>=2&&field<=21,"HOLD_SNAPSHOT_SCHEMA");
        });
        // Distinct types limited to 1 to 11 with a count of 11 means each type appears exactly
        // once.
        Require(version!=0&&types.Count==11,"HOLD_INCOMPLETE_SNAPSHOT_IMAGE_TABLE");
    }
    /// <summary>
    /// Allows only directories leading to the two modem files. For prefix "data" the allowed name
    /// is "misc"; under "data/misc/modem_simulator" it is "iccprofile_for_sim0.xml" and "etc". Each
    /// directory must contain exactly its allowed names.
    /// </summary>
    private void CheckModemTree(string path,string prefix)
    {
        string[] allowedRelatives={"data/misc/modem_simulator/iccprofile_for_sim0.xml","data/misc/modem_simulator/etc/modem_simulator/files/numeric_operator.xml"};
        HashSet<string> allow=new HashSet<string>(StringComparer.Ordinal);
        foreach(string p in allowedRelatives)if(p.StartsWith(prefix+"/",StringComparison.Ordinal))allow.Add(p.Substring(prefix.Length+1).Split('/')[0]);
        string[] children=Children(path);Require(children.Length==allow.Count&&Array.TrueForAll(children,x=>allow.Contains(x)),"HOLD_UNKNOWN_CACHE_CONSUMER");
        foreach(string name in children)
        {
            string relative=prefix+"/"+name,child=Path.Combine(path,name);
            if(Array.IndexOf(allowedRelatives,relative)>=0)Require(GenerationPath.RequirePlainFileOrAbsent(child),"HOLD_CACHE_AUTHORITY_UNKNOWN");
            else CheckModemTree(child,relative);
        }
    }
    /// <summary>
    /// With an owned versions/&lt;gid&gt; directory, its manifest must name the gid and kind, and
    /// its canonical form without the id fields must hash to the gid's hex part. Substring(7) drops
    /// "sha256-". Otherwise historical reader ownership must exist; either way the runtime files
    /// must be proven.
    /// </summary>
    private void RequireProbeRuntime(string gid)
    {string runtime="versions/"+gid;if(!GenerationPath.TryRequireOwnedPlainDirectory(root,runtime)){var historical=GenerationRetirement.HistoricalReaderOwnership(root,gid);Require(historical!=null,"HOLD_CACHE_RUNTIME_UNPROVEN");RequireRuntimeFiles(historical,"path");return;}string manifestPath=Path.Combine(root,"versions",gid,"generation-manifest.json");var manifest=GenerationJson.ParseObject(Utf8.GetString(Small(manifestPath,true)));Require(Field(manifest,"generationId")==gid && Field(manifest,"recordKind")=="immutable_generation_tree" && Field(manifest,"canonicalManifestSha256")==gid.Substring(7),"HOLD_CACHE_RUNTIME_UNPROVEN");
        var unsigned=new Dictionary<string,object>(manifest);unsigned.Remove("generationId");unsigned.Remove("canonicalManifestSha256");unsigned.Remove("treeIdentitySha256");Require(GenerationHash.Text(GenerationJson.Canonical(unsigned))==gid.Substring(7),"HOLD_CACHE_RUNTIME_UNPROVEN");RequireRuntimeFiles(manifest,"relativePath");}
    // Require every owning manifest entry whose path and digest are in the
    // probe allowlist; the allowlist must be covered completely.
    private static void RequireRuntimeFiles(Dictionary<string,object> manifest,string field)
    {
        // Manifest rows outside the allowlist are ignored; an allowlisted path listed twice
        // blocks.
        HashSet<string> proven=new HashSet<string>(StringComparer.Ordinal);
        foreach(object item in GenerationJson.Array(manifest,"files"))
        {
            var row=Object(item);string path=Field(row,field),sha;
            if(path!=null&&ProbeRuntimeFiles.TryGetValue(path,out sha))
            {Require(proven.Add(path)&&Field(row,"sha256")==sha,"HOLD_CACHE_RUNTIME_UNPROVEN");}
        }
        Require(proven.Count==ProbeRuntimeFiles.Count,"HOLD_CACHE_RUNTIME_UNPROVEN");
    }
    /// <summary>
    /// Only "generations" may exist under cache, and each entry must be a gid directory that is
    /// empty or holds exactly sdk and sysimg-authority.json. The authority's sysimgDir must be
    /// reached by a single-child directory chain. Cached .img files need a proven runtime and a
    /// known first page.
    /// </summary>
    private void Cache()
    {
        if(!GenerationPath.TryRequireOwnedPlainDirectory(root,"cache"))return;string cache=Path.Combine(root,"cache");
        foreach(string item in Children(cache))
        {
            Require(item=="generations","HOLD_UNKNOWN_CACHE_CONSUMER");string generationRoot=Path.Combine(cache,item);
            foreach(string gid in Children(generationRoot))
            {
                Require(Gid.IsMatch(gid),"HOLD_UNKNOWN_CACHE_CONSUMER");
                string p=Path.Combine(generationRoot,gid);string[] children=Children(p);
                foreach(string child in children)Require(child=="sdk"||child=="sysimg-authority.json","HOLD_UNKNOWN_CACHE_CONSUMER");
                if(children.Length!=0)
                {
                    Require(Has(children,"sdk")&&Has(children,"sysimg-authority.json"),"HOLD_CACHE_AUTHORITY_UNKNOWN");
                    var authority=Json(Path.Combine(p,"sysimg-authority.json"));string sysimg=Normal(Field(authority,"sysimgDir"));
                    Require(Field(authority,"generationId")==gid&&Under(sysimg,Path.Combine(p,"sdk","system-images"))&&Regex.IsMatch(Field(authority,"fingerprint")??"","^[0-9a-f]{64}\\z"),"HOLD_CACHE_AUTHORITY_UNKNOWN");
                    string cursor=Path.Combine(p,"sdk");
                    // Each level must hold exactly the next expected segment: for
                    // sdk\system-images\android-34\x86_64 there are three single-child checks.
                    foreach(string expected in sysimg.Substring(cursor.Length+1).Split('\\')){string[] chain=Children(cursor);Require(chain.Length==1&&Names.Equals(chain[0],expected),"HOLD_UNKNOWN_CACHE_CONSUMER");cursor=Path.Combine(cursor,expected);}
                    bool probeRuntimeRequired=false;
                    foreach(string leaf in Children(cursor))
                    {
                        string full=Path.Combine(cursor,leaf);
                        GenerationPath.RequireNoReparseExistingPath(full);
                        if(leaf.EndsWith(".img",StringComparison.OrdinalIgnoreCase))
                        {
                            Require(SdkDiskLeaves.Contains(leaf),"HOLD_UNKNOWN_CACHE_CONSUMER");
                            // Proven once per generation directory, and only when it holds a
                            // cached .img file.
                            if(!probeRuntimeRequired){RequireProbeRuntime(gid);probeRuntimeRequired=true;}
                            // Hashes the first 512 bytes and requires a listed digest.
                            Read(full,stream=>{Require(stream.Length>=512&&VerifiedRawProbePages.Contains(GenerationHash.Bytes(Bytes(stream,512))),"HOLD_UNPROVEN_SDK_DISK_FORMAT");return 0;});
                        }
                        else if(leaf=="data")CheckModemTree(full,"data");
                        else Require(Has(new[]{"kernel-ranchu","build.prop","advancedFeatures.ini","source.properties","VerifiedBootParams.textproto"},leaf),"HOLD_UNKNOWN_CACHE_CONSUMER");
                    }
                }
            }
        }
    }
}
