/*
 * Describes the installer's JSON manifest and checks package archives against per-package file
 * lists. JavaScriptSerializer fills InstallerManifest and PackageInfo by public field name, and
 * GetPackages then flattens the packages array together with the top-level app and runtime
 * entries. HydrateFromOptions loads each package's file-list bytes and caches them only when their
 * digest matches. VerifyZipStream then confirms that a zip holds exactly the listed files, each
 * with the listed length and SHA-256, and that the list names this archive's own outer digest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

// 清单对象由 JavaScriptSerializer 按公有字段名反序列化。
internal sealed class InstallerManifest
{
    public int schemaVersion;
    public int componentReferencesVersion;
    public string productName;                 // 产品规范名
    public string version;
    public string notes;
    public int minDiskGb;

    public string minInstallerVersion;

    public string channel;

    public PayloadPathBudgetInfo pathBudget;

    public PackageInfo app;
    public PackageInfo runtime;
    public PackageInfo[] packages;

    // 返回全部包（含顶层 app/runtime）
    public List<PackageInfo> GetPackages()
    {
        // The result holds the non-null items of packages in array order, then app, then runtime;
        // a null packages array adds nothing.
        List<PackageInfo> list = new List<PackageInfo>();
        if (packages != null)
        {
            foreach (PackageInfo p in packages)
            {
                if (p != null)
                {
                    list.Add(p);
                }
            }
        }
        // 旧版单包布局下没有 id 字段会是 null，补一个语言无关的稳定键
        if (app != null)
        {
            // The defaults are written back into app itself, so repeated calls and later readers
            // see the same id and name.
            if (string.IsNullOrWhiteSpace(app.id)) { app.id = "app"; }
            if (string.IsNullOrWhiteSpace(app.name)) { app.name = "99模拟器主程序"; }
            list.Add(app);
        }
        if (runtime != null)
        {
            if (string.IsNullOrWhiteSpace(runtime.id)) { runtime.id = "runtime"; }
            if (string.IsNullOrWhiteSpace(runtime.name)) { runtime.name = "运行环境"; }
            list.Add(runtime);
        }
        return list;
    }
}

internal sealed class PackageInfo
{
    public string id;
    public string name;
    public string kind;
    public string version;
    public string url;
    public string sha256;
    public long size;
    public string extract;
    public string unpackTo;
    // 不参与 JSON 序列化。
    [ScriptIgnore]
    public PackagePathBudgetInfo pathBudget;
    public RuntimeIdentityInfo identity;

    // 包内文件清单的定位符与摘要；字节经摘要核对后缓存，不参与 JSON 序列化。
    public string fileManifestEntry;
    public string fileManifestSha256;
    [ScriptIgnore]
    public byte[] fileManifestBytes;
}

// 按包内文件清单逐条核对归档内容（路径、长度、sha256）。
internal static class ArchiveFileManifestVerifier
{
    /// <summary>
    /// Anchored pattern for exactly 64 hex digits in either case, so surrounding whitespace fails
    /// unless the value is trimmed first.
    /// </summary>
    private static readonly Regex Sha256Re =
        new Regex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A 4 MiB cap on a file list, applied both when loading one and when verifying with one.
    /// </summary>
    private const int MaxFileManifestBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Returns a forward-slash relative path or null. Backslashes become slashes and leading
    /// slashes are dropped, so "\\bin\\a.dll" yields "bin/a.dll". A trailing slash, a NUL, any
    /// colon ("C:/x"), an empty segment ("a//b") or a "." or ".." segment ("a/../b") gives null.
    /// </summary>
    public static string NormalizeRelativePath(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        string p = raw.Replace('\\', '/').TrimStart('/');
        if (p.Length == 0 || p.EndsWith("/", StringComparison.Ordinal))
        {
            return null;
        }
        if (p.IndexOf('\0') >= 0 || p.IndexOf(':') >= 0)
        {
            return null;
        }
        string[] parts = p.Split('/');
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0 || parts[i] == "." || parts[i] == "..")
            {
                return null;
            }
        }
        return p;
    }

    /// <summary>
    /// Returns true only when every check passes; a failed check, a parse error or an I/O exception
    /// yields false instead of throwing. Argument and digest checks come first, so the zip is not
    /// opened for a file list whose bytes do not match expectedManifestSha256.
    /// </summary>
    public static bool VerifyZipStream(
        Stream archive,
        string expectedOuterSha256,
        byte[] manifestBytes,
        string expectedManifestSha256,
        Action<string> observer)
    {
        if (archive == null || manifestBytes == null || manifestBytes.Length == 0
            || manifestBytes.Length > MaxFileManifestBytes)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(expectedOuterSha256)
            || !Sha256Re.IsMatch(expectedOuterSha256))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(expectedManifestSha256)
            || !Sha256Re.IsMatch(expectedManifestSha256))
        {
            return false;
        }
        // The file-list bytes must hash to the digest the installer manifest carries, compared
        // after trimming and ignoring case.
        if (!string.Equals(GenerationHash.Bytes(manifestBytes),
                expectedManifestSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        FileManifestDto doc;
        Dictionary<string, FileManifestEntryDto> wanted;
        long originalPosition;
        try
        {
            System.Web.Script.Serialization.JavaScriptSerializer ser =
                new System.Web.Script.Serialization.JavaScriptSerializer();
            // UTF-8 decoding yields no more characters than bytes, so a list within the 4 MiB cap
            // stays under this 8M-character limit.
            ser.MaxJsonLength = 8 * 1024 * 1024;
            string text = System.Text.Encoding.UTF8.GetString(manifestBytes);
            // GetString keeps a leading byte-order mark as U+FEFF, so it is removed before
            // parsing.
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }
            doc = ser.Deserialize<FileManifestDto>(text);
        }
        catch
        {
            return false;
        }
        // The list must use schema 1, have a non-empty entry array whose length equals entryCount,
        // and name the same outer archive digest the caller expects; a list written for another
        // archive is refused.
        if (doc == null || doc.schemaVersion != 1
            || doc.entries == null || doc.entries.Length == 0
            || doc.entryCount != doc.entries.Length
            || !string.Equals((doc.outerArchiveSha256 ?? "").Trim(),
                expectedOuterSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Keys are normalized paths compared without case, so "Bin/A.dll" and "bin/a.dll" are one
        // file and a list naming both is refused as a duplicate.
        wanted = new Dictionary<string, FileManifestEntryDto>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < doc.entries.Length; i++)
        {
            FileManifestEntryDto e = doc.entries[i];
            if (e == null || e.bytes < 0
                || string.IsNullOrWhiteSpace(e.sha256)
                || !Sha256Re.IsMatch(e.sha256.Trim()))
            {
                return false;
            }
            string key = NormalizeRelativePath(e.path);
            if (key == null || wanted.ContainsKey(key))
            {
                return false;
            }
            wanted[key] = e;
        }
        originalPosition = archive.Position;
        try
        {
            archive.Position = 0;
            HashSet<string> seenFile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // leaveOpen is true, so disposing the ZipArchive leaves the caller's stream open for
            // the rewind to 0 on success.
            using (ZipArchive zip = new ZipArchive(archive, ZipArchiveMode.Read, true))
            {
                // One 1 MiB buffer is reused for every entry, and the observer fires once per
                // chunk read, so a 2.5 MiB entry reports three times.
                byte[] buffer = new byte[1024 * 1024];
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string rawName = (entry.FullName ?? "").Replace('\\', '/');
                    if (rawName.EndsWith("/", StringComparison.Ordinal))
                    {
                        continue; // 目录条目跳过
                    }
                    string key = NormalizeRelativePath(rawName);
                    // seenFile catches two zip entries that normalize to the same key, such as
                    // "a\\b.txt" and "A/b.txt".
                    if (key == null || !seenFile.Add(key))
                    {
                        return false; // 非规范/空路径/路径碰撞 恒非法
                    }
                    FileManifestEntryDto want;
                    if (!wanted.TryGetValue(key, out want))
                    {
                        return false; // 含额外未列条目
                    }
                    long total = 0;
                    string actualSha;
                    using (Stream entryStream = entry.Open())
                    using (SHA256 sha = SHA256.Create())
                    {
                        int n;
                        while ((n = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (observer != null)
                            {
                                observer("file-manifest-entry-hash");
                            }
                            sha.TransformBlock(buffer, 0, n, null, 0);
                            total += n;
                        }
                        // A zero-length final block finishes the streamed hash, and the digest is
                        // written as lowercase hex for the case-insensitive comparison.
                        sha.TransformFinalBlock(buffer, 0, 0);
                        StringBuilder hex = new StringBuilder(64);
                        byte[] digest = sha.Hash;
                        for (int i = 0; i < digest.Length; i++)
                        {
                            hex.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                        }
                        actualSha = hex.ToString();
                    }
                    if (total != want.bytes
                        || !string.Equals(actualSha, want.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }
            // Every zip file was already listed and unique, so equal counts prove that no listed
            // file is absent from the archive.
            if (seenFile.Count != wanted.Count)
            {
                return false;
            }
            archive.Position = 0;
            return true;
        }
        catch
        {
            // Restoring the position is best effort; a stream that cannot seek again still yields
            // false.
            try
            {
                archive.Position = originalPosition;
            }
            catch
            {
            }
            return false;
        }
    }

    /// <summary>
    /// A null plan gives false; otherwise the plan's archive digest and cached file list are passed
    /// through unchanged.
    /// </summary>
    public static bool VerifyPlanZipStream(FileStream archive,
        GenerationPackagePlan plan, Action<string> observer)
    {
        if (plan == null)
        {
            return false;
        }
        return VerifyZipStream(archive, plan.ArchiveSha256,
            plan.FileManifestBytes, plan.FileManifestSha256, observer);
    }

    // 从候选容器或清单所在目录读取各包的文件清单字节，摘要相符才缓存。
    public static void HydrateFromOptions(InstallerManifest manifest, InstallerOptions options)
    {
        if (manifest == null || manifest.packages == null || options == null)
        {
            return;
        }
        string outerZip = (!string.IsNullOrWhiteSpace(options.CandidateContainerPath)
            && File.Exists(options.CandidateContainerPath))
                ? options.CandidateContainerPath : null;
        string looseDir = (!string.IsNullOrWhiteSpace(options.Manifest)
            && !options.Manifest.StartsWith(InstallerOptions.InlineManifestPrefix, StringComparison.Ordinal)
            && File.Exists(options.Manifest))
                ? Path.GetDirectoryName(Path.GetFullPath(options.Manifest)) : null;
        // The outer zip is opened lazily once, shared by all packages, and disposed in finally.
        ZipArchive openZip = null;
        try
        {
            foreach (PackageInfo pkg in manifest.packages)
            {
                if (pkg == null)
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(pkg.fileManifestEntry)
                    || string.IsNullOrWhiteSpace(pkg.fileManifestSha256)
                    || !Sha256Re.IsMatch(pkg.fileManifestSha256.Trim()))
                {
                    continue;
                }
                string entryPath = NormalizeRelativePath(pkg.fileManifestEntry);
                if (entryPath == null)
                {
                    continue;
                }
                byte[] cached = null;
                if (outerZip != null)
                {
                    if (openZip == null)
                    {
                        openZip = ZipFile.OpenRead(outerZip);
                    }
                    ZipArchiveEntry zipEntry = openZip.GetEntry(entryPath);
                    // An entry that is empty or over the cap leaves cached null, so the loose-file
                    // fallback still gets its turn.
                    if (zipEntry != null && zipEntry.Length > 0 && zipEntry.Length <= MaxFileManifestBytes)
                    {
                        using (Stream s = zipEntry.Open())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            cached = ms.ToArray();
                        }
                    }
                }
                if (cached == null && looseDir != null)
                {
                    // entryPath is already normalized, so it has no ".." segment or drive and
                    // resolves under looseDir.
                    string looseEntry = Path.Combine(looseDir,
                        entryPath.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(looseEntry))
                    {
                        FileInfo fi = new FileInfo(looseEntry);
                        if (fi.Length > 0 && fi.Length <= MaxFileManifestBytes)
                        {
                            cached = File.ReadAllBytes(looseEntry);
                        }
                    }
                }
                // On a digest mismatch, fileManifestBytes keeps whatever value it had.
                if (cached != null && string.Equals(GenerationHash.Bytes(cached),
                        pkg.fileManifestSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    pkg.fileManifestBytes = cached;
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (openZip != null)
            {
                try { openZip.Dispose(); } catch { }
            }
        }
    }

    // JavaScriptSerializer 要求公开字段承载。
    private sealed class FileManifestDto
    {
        public int schemaVersion;
        public string outerArchiveSha256;
        /// <summary>
        /// This must equal entries.Length, or VerifyZipStream refuses the whole list.
        /// </summary>
        public int entryCount;
        public FileManifestEntryDto[] entries;
    }

    private sealed class FileManifestEntryDto
    {
        public string path;
        public long bytes;
        public string sha256;
    }
}

internal sealed class RuntimeIdentityInfo
{
    public string version;
    public string upstreamCommit;
    public string patchSetSha256;
    public Dictionary<string, string> artifacts;
}

internal sealed class PayloadPathBudgetInfo
{
    public string algorithm;
    public PackagePathBudgetInfo[] packages;
}

internal sealed class PackagePathBudgetInfo
{
    public string id;
    public int? unpackToUtf16;
    public int? maxMemberUtf16;
    public int? maxStagedMemberUtf16;
    public int? maxMemberParentUtf16;
    public int? maxComponentUtf16;
    public string longestNormalizedMember;
    public string longestStagedNormalizedMember;
}
