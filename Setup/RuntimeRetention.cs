/*
 * Keeps at most two runtime version directories under root\runtime\a16\versions: the one being
 * installed and one rollback. Capture reads the old active-runtime.json pointer, validates the
 * versions it names and chooses the rollback. Publish writes the new pointer through a temporary
 * file and reads it back. PruneAfterReceipt then deletes the other version directories, but only
 * when Publish succeeded and pruning is still allowed. Any doubt clears allowPrune and logs a
 * warning instead of deleting. Examples are a missing or non-unique runtime package, a bad name, a
 * reparse point or a pointer that changed. The calls are meant to run in order: Capture, Publish,
 * PruneAfterReceipt.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class RuntimeRetention {
    /// <summary>
    /// This caps the keep set in PruneAfterReceipt: the current version plus at most one rollback.
    /// </summary>
    private const int RetainedVersionCount = 2;
    private readonly string root;
    private readonly string versions;
    private readonly string pointer;
    private readonly Action<string> log;
    private string current;
    private string rollback;
    private string publishedJson;
    /// <summary>
    /// Starts true and is only ever cleared, never set back.
    /// </summary>
    private bool allowPrune = true;
    private RuntimeRetention(string root, Action<string> log) { this.root=Path.GetFullPath(root); versions=Path.Combine(this.root,"runtime","a16","versions"); pointer=Path.Combine(this.root,"runtime","a16","active-runtime.json"); this.log=log; }
    private void Warn(string reason) { log("运行环境保留警告：跳过清理（"+reason+"）"); }
    /// <summary>
    /// Takes the name from a relative path and rejects anything unsafe. "runtime\a16\versions\v1.2"
    /// with prefix "runtime/a16/versions/" gives "v1.2". "versions/a/b" is rejected because '/' is
    /// not allowed, "v1." for its trailing dot, and "versions/con.x" because its first dot segment
    /// is a reserved device name. The prefix match ignores case.
    /// </summary>
    private static string VersionName(string relative,string prefix) { if(relative==null) return null; string value=relative.Replace('\\','/'); if(!value.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) return null; string name=value.Substring(prefix.Length); if(!Regex.IsMatch(name,"^[A-Za-z0-9][A-Za-z0-9._-]*$")||name.EndsWith(".",StringComparison.Ordinal)) return null; if(Regex.IsMatch(name.Split('.')[0],"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$",RegexOptions.IgnoreCase)) return null; return name; }
    /// <summary>
    /// Walks from the path up to its drive root and throws at the first existing element that is a
    /// reparse point; elements that do not exist are skipped.
    /// </summary>
    private static void NoReparseAncestors(string path) { for(string cursor=Path.GetFullPath(path);!String.IsNullOrEmpty(cursor);cursor=Path.GetDirectoryName(cursor)) { if((File.Exists(cursor)||Directory.Exists(cursor))&&(File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0) throw new IOException("路径含重解析点："+cursor); } }
    /// <summary>
    /// Passing the name back through VersionName checks the name itself. The parent check then
    /// confirms the result is a direct child of versions.
    /// </summary>
    private string VersionPath(string name) { if(VersionName("versions/"+name,"versions/")!=name) throw new IOException("版本目录名无效"); string path=Path.GetFullPath(Path.Combine(versions,name)); if(!String.Equals(Path.GetDirectoryName(path),versions,StringComparison.OrdinalIgnoreCase)) throw new IOException("版本目录越界"); NoReparseAncestors(path); return path; }
    /// <summary>
    /// Recurses depth-first. A directory is added only after all its contents, so the list holds
    /// children before parents and the non-recursive deletes in PruneAfterReceipt can succeed.
    /// </summary>
    private void Inventory(string path,System.Collections.Generic.List<string> files,System.Collections.Generic.List<string> directories) { NoReparseAncestors(path); foreach(string entry in Directory.GetFileSystemEntries(path)) { FileAttributes a=File.GetAttributes(entry); if((a&FileAttributes.ReparsePoint)!=0) throw new IOException("版本中含重解析点："+entry); if((a&FileAttributes.Directory)!=0) Inventory(entry,files,directories); else files.Add(entry); } directories.Add(path); }
    /// <summary>
    /// Only the throws matter here: a missing directory or a reparse point anywhere inside. The
    /// collected lists are discarded.
    /// </summary>
    private void ValidateVersion(string name) { string path=VersionPath(name); if(!Directory.Exists(path)) throw new IOException("版本目录不存在："+name); Inventory(path,new System.Collections.Generic.List<string>(),new System.Collections.Generic.List<string>()); }
    public static RuntimeRetention Capture(string root,System.Collections.Generic.List<PackageInfo> packages,Action<string> log) {
        RuntimeRetention retention=new RuntimeRetention(root,log);
        System.Collections.Generic.List<PackageInfo> candidates=packages.FindAll(delegate(PackageInfo package) { return package!=null&&String.Equals(package.kind,"runtime",StringComparison.OrdinalIgnoreCase); });
        // Without exactly one runtime package, nothing is published or pruned.
        if(candidates.Count!=1) { retention.allowPrune=false; retention.Warn("没有唯一的版本化运行环境包"); return retention; }
        PackageInfo runtime=candidates[0];
        retention.current=VersionName(runtime.unpackTo,"runtime/a16/versions/");
        string extract=(runtime.extract??"").Trim().ToLowerInvariant();
        // current is cleared here as well, so Publish later writes nothing.
        if(retention.current==null||(extract!="zip"&&extract!="tar"&&extract!="tar.gz"&&extract!="tgz")) { retention.current=null; retention.allowPrune=false; retention.Warn("运行环境落位目录或解压方式无效"); return retention; }
        try {
            NoReparseAncestors(retention.pointer); NoReparseAncestors(retention.versions);
            string oldActive=null,oldRollback=null;
            if(File.Exists(retention.pointer)) {
                System.Collections.Generic.Dictionary<string,object> data=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(retention.pointer));
                object value;
                // Pointer paths are relative to runtime\a16, in the form "versions/<name>".
                if(data==null||!data.TryGetValue("runtimeRelativePath",out value)||(oldActive=VersionName(value as string,"versions/"))==null) throw new IOException("原活动指针无效");
                retention.ValidateVersion(oldActive);
                // The rollback entry is optional, but if present it must be a valid name,
                // different from the active one, and exist on disk.
                if(data.TryGetValue("rollbackRuntimeRelativePath",out value)) { oldRollback=VersionName(value as string,"versions/"); if(oldRollback==null||String.Equals(oldActive,oldRollback,StringComparison.OrdinalIgnoreCase)) throw new IOException("原回滚指针无效"); retention.ValidateVersion(oldRollback); }
            } else if(Directory.Exists(retention.pointer)) throw new IOException("原活动指针不是文件");
            // With an old pointer of active v1 and rollback v0, installing v2 makes v1 the
            // rollback, while reinstalling v1 keeps v0. Without a pointer, rollback stays null and
            // the scan below chooses one.
            retention.rollback=!String.Equals(oldActive,retention.current,StringComparison.OrdinalIgnoreCase)?oldActive:oldRollback;
            if(retention.rollback==null&&Directory.Exists(retention.versions)) {
                System.Collections.Generic.List<DirectoryInfo> candidatesList=new System.Collections.Generic.List<DirectoryInfo>();
                // Directories that fail validation are warned about and skipped as rollback
                // candidates, but that does not stop pruning.
                foreach(string directory in Directory.GetDirectories(retention.versions)) { string name=Path.GetFileName(directory); if(!String.Equals(name,retention.current,StringComparison.OrdinalIgnoreCase)) { try { retention.ValidateVersion(name); candidatesList.Add(new DirectoryInfo(directory)); } catch(Exception error) { retention.Warn(error.Message); } } }
                // Newest LastWriteTimeUtc comes first; on a tie the ordinally smaller name wins,
                // so "a" comes before "b".
                candidatesList.Sort(delegate(DirectoryInfo a,DirectoryInfo b) { int ordered=b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); return ordered==0?StringComparer.Ordinal.Compare(a.Name,b.Name):ordered; });
                if(candidatesList.Count>0) { retention.rollback=candidatesList[0].Name; log("运行环境保留：首次安装或旧指针无回滚记录，按修改时间、目录名选取回滚版本 "+retention.rollback); }
            }
        } catch(Exception error) { retention.allowPrune=false; retention.Warn(error.Message); }
        return retention;
    }
    public void Publish() {
        publishedJson=null;
        // When Capture found no valid current, nothing is written and publishedJson stays null, so
        // PruneAfterReceipt does nothing.
        if(current==null) return;
        // The temporary file sits beside the pointer, so Replace or Move stays in the same
        // directory.
        string temporary=pointer+"."+Guid.NewGuid().ToString("N")+".tmp";
        try {
            NoReparseAncestors(pointer); ValidateVersion(current);
            System.Collections.Generic.Dictionary<string,object> data=new System.Collections.Generic.Dictionary<string,object>();
            data["runtimeRelativePath"]="versions/"+current;
            if(rollback!=null) data["rollbackRuntimeRelativePath"]="versions/"+rollback;
            string json=new JavaScriptSerializer().Serialize(data);
            using(FileStream stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { byte[] bytes=new UTF8Encoding(false).GetBytes(json); stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
            NoReparseAncestors(pointer);
            // File.Replace swaps in the new content when a pointer already exists; otherwise the
            // file is moved into place.
            if(File.Exists(pointer)) File.Replace(temporary,pointer,null); else File.Move(temporary,pointer);
            NoReparseAncestors(pointer);
            // publishedJson is set only after this exact read-back matches. ConfirmPointer later
            // compares against that same text.
            if(!String.Equals(File.ReadAllText(pointer),json,StringComparison.Ordinal)) throw new IOException("活动指针写入后校验失败");
            publishedJson=json; log("运行环境活动指针已写入：versions/"+current);
        } catch(Exception error) {
            // Pruning is turned off before rethrowing, so no old version is deleted after a failed
            // publish.
            allowPrune=false; throw new IOException("运行环境活动指针保存失败；未清理任何旧版本："+error.Message,error);
        } finally { try { NoReparseAncestors(temporary); if(File.Exists(temporary)) File.Delete(temporary); } catch { } }
    }
    /// <summary>
    /// Throws if the pointer text differs from what Publish wrote, or if the current or rollback
    /// directory no longer validates and exists.
    /// </summary>
    private void ConfirmPointer() {
        NoReparseAncestors(pointer);
        if(!String.Equals(File.ReadAllText(pointer),publishedJson,StringComparison.Ordinal)) throw new IOException("活动指针已改变");
        if(!Directory.Exists(VersionPath(current))) throw new IOException("当前版本目录已改变");
        if(rollback!=null&&!Directory.Exists(VersionPath(rollback))) throw new IOException("回滚版本目录已改变");
    }
    public long PruneAfterReceipt() {
        // Returns 0 without touching the disk when pruning was disabled or nothing was published.
        if(!allowPrune||publishedJson==null) return 0;
        long released=0;
        try {
            ConfirmPointer();
            System.Collections.Generic.HashSet<string> keep=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            keep.Add(current);
            // current is already in the set, so with a limit of 2 any non-null rollback is added.
            if(rollback!=null&&keep.Count<RetainedVersionCount) keep.Add(rollback);
            foreach(string directoryPath in Directory.GetDirectories(versions)) {
                string name=Path.GetFileName(directoryPath); if(keep.Contains(name)) continue;
                try {
                    // The pointer is checked again before each directory, file and folder delete,
                    // so a pointer change stops deleting part-way.
                    ConfirmPointer(); string path=VersionPath(name);
                    System.Collections.Generic.List<string> files=new System.Collections.Generic.List<string>(), dirs=new System.Collections.Generic.List<string>(); Inventory(path,files,dirs);
                    // Only the sizes of files confirmed gone count toward the total.
                    foreach(string file in files) { ConfirmPointer(); NoReparseAncestors(file); long length=new FileInfo(file).Length; File.Delete(file); if(!File.Exists(file)) released+=length; }
                    foreach(string dir in dirs) { ConfirmPointer(); NoReparseAncestors(dir); Directory.Delete(dir,false); }
                    log("已清理旧运行环境："+name);
                } catch(Exception error) { Warn(name+"："+error.Message+"；下次安装重试"); }
            }
        } catch(Exception error) { Warn(error.Message); }
        // Returns the total bytes of the files that were deleted.
        return released;
    }
}
