/*
 * Turns package archives into installed directory trees and rejects zip contents that are unsafe
 * or ambiguous. In the transactional path, ExtractPackageToCandidateCore checks the extract kind
 * and the archive hash format. It then either takes an already-verified component (by reference or
 * by copying it) or extracts the hashed archive into a per-package staging directory. Finally it
 * moves that directory into the candidate tree under candidateMoveLock. Preflight normalizes every
 * entry path, rejects special entry types, and registers each path prefix in case-insensitive maps
 * before anything is written. The lookup helpers enumerate directories and resolve long names so
 * callers can demand exact-case plain directories and files with no reparse points. ExtractPackage
 * is a separate path that writes directly into a fixed install root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal sealed partial class InstallerForm : Form, IInstallerExecutionHost {
    /// <summary>
    /// Returns the candidate directory the package was placed at, or null when the component was
    /// recorded as a shared reference and nothing was materialized. Both the reuse-sentinel branch
    /// and the archive branch end with the same locked parent-creation, conflict check and move
    /// sequence.
    /// </summary>
    private string ExtractPackageToCandidateCore(
        PackageInfo package,
        GenerationPackagePlan plan,
        string archivePath,
        GenerationInstallTransaction transaction) {
        // A null extract becomes empty and so fails the zip check with EXTRACT_INVALID. The tar
        // variants get their own FORBIDDEN code because this path only handles zip.
        string extract = package.extract == null ? "" : package.extract.Trim().ToLowerInvariant();
        if (extract == "tar.gz" || extract == "tgz" || extract == "tar") throw new InvalidDataException("GENERATION_PACKAGE_EXTRACT_FORBIDDEN:" + extract);
        if (extract != "zip") throw new InvalidDataException("GENERATION_PACKAGE_EXTRACT_INVALID:" + SafeId(package));
        string extractionRoot = transaction.ExtractionRoot;
        string packageId = GenerationPackageSet.RequireCanonicalId(plan.Id);
        // Staging is named by the canonical package id under the transaction's extraction root. It
        // must not exist yet, so two plans with the same id cannot share a stage.
        string staging = GenerationPath.RequireAbsentPath(extractionRoot, packageId);
        List<ExtractedDllEvidence> dlls;
        string expectedArchiveSha = (package.sha256 ?? "").Trim();
        // The package must declare exactly 64 hex digits. This is checked before any
        // partial-extraction record exists, so a malformed manifest leaves nothing to clean up.
        if (!Regex.IsMatch(expectedArchiveSha, "^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant)) {
            throw new InvalidDataException("GENERATION_PACKAGE_ARCHIVE_SHA_REQUIRED:" + packageId);
        }
        // Created before any file is written, so every staged file and the final move can be
        // tracked for the transaction's retention and cleanup.
        GenerationMaterialRetention.PartialExtraction partial = transaction.CreatePartialExtraction(plan);
        // The sentinel means no archive was downloaded. Reuse is then mandatory: a null reuse
        // source throws rather than falling back to a download.
        if (string.Equals(archivePath, ReuseExistingComponentSentinel, StringComparison.Ordinal)) {
            using (var reusableSource = transaction.TryPrepareComponentReuse(plan)) {
                if (reusableSource == null) throw new InvalidDataException("REUSABLE_COMPONENT_VERIFICATION_FAILED:" + packageId);
                transaction.RecordArchiveReusedWithoutDownload(plan);
                // With shared references on, the runtime identity is checked at the source root
                // first. A successful reference record ends the method with null and no copy.
                if (transaction.SharedComponentReferencesEnabled) {
                    ObserveInterruption("shared-component-record");
                    VerifyRuntimeIdentityAtPath(package, reusableSource.RootPath);
                    if (transaction.TryRecordComponentReference(plan, reusableSource)) {
                        AddLog("沿用原安装代组件（零下载零拷贝）：" + SafeName(package));
                        SetStage("正在沿用已校验的组件：" + SafeName(package));
                        return null;
                    }
                }
                // Reached when shared references are off or the reference was not recorded: the
                // verified tree is copied byte for byte into staging instead.
                transaction.RecordComponentReuse(plan, reusableSource);
                SetStage("正在本地复用已安装组件：" + SafeName(package));
                AddLog("正在从本机已校验安装代复制组件（零下载）：" + SafeName(package));
                CopyVerifiedTreeToStage(reusableSource.RootPath, staging, ObserveInterruption, partial);
                string relDirect = GenerationPath.Relative(plan.UnpackTo);
                string candDirect = transaction.CandidateDirectory;
                string destDirect = GenerationPath.UnderRoot(candDirect, relDirect);
                // Same atomic parent-creation and destination check as the archive path further
                // down, so the two paths cannot race each other in the candidate tree.
                lock (candidateMoveLock) {
                    string destParentDirect = EnsureZipDirectoryChain(candDirect, Path.GetDirectoryName(relDirect));
                    // FindMappedFileSystemEntry matches case-insensitively, so an existing entry
                    // in any casing counts as a conflict.
                    if (FindMappedFileSystemEntry(destParentDirect, Path.GetFileName(relDirect)) != null) throw new InvalidDataException("GENERATION_PACKAGE_DESTINATION_CONFLICT:" + relDirect);
                    partial.BeforeMove(destDirect);
                    // The delegate restates what the move depends on: staging and the parent are
                    // still plain directories and the destination leaf is still absent.
                    GenerationPath.MoveDirectoryWithTransientRetry(staging, destDirect, delegate {
                        GenerationPath.RequirePlainDirectory(staging);
                        GenerationPath.RequirePlainDirectory(destParentDirect);
                        GenerationPath.RequireAbsentPath(destParentDirect, Path.GetFileName(relDirect));
                    }, AddLog);
                }
                GenerationPath.RequirePlainDirectory(destDirect);
                AddLog(SafeName(package) + "已零下载复用到未发布 candidate：" + relDirect);
                return destDirect;
            }
        }
        // Reuse is decided only after the exact origin package coordinate is open and hashed. A
        // package-relative root is never enough: the same unpacksTo is intentionally reused by many
        // packages, so "installed\Game" means different contents in Dificil, EN and future plans.
        bool reused = false;
        // reusableSource may be null. The extraction step receives it and reports through
        // onReuseDecision whether the installed copy was used instead of archive bytes.
        using (var reusableSource = transaction.TryPrepareComponentReuse(plan)) {
            // The transaction opens and records the archive and returns an identity string. The
            // extraction compares that identity against the file again after reading it.
            using (var archiveStream = transaction.OpenAndRecordPackageArchive(plan, archivePath, expectedArchiveSha, out string archiveIdentity))
            dlls = ExtractVerifiedArchiveLeaseToStage(archiveStream, archiveIdentity, staging,
                ObserveInterruption, partial, reusableSource, useInstalled => {
                    // Captured so the log line near the end can say the content came from the
                    // installed version.
                    reused = useInstalled;
                    if (reused) {
                        transaction.RecordComponentReuse(plan, reusableSource);
                        SetStage("正在复用已安装组件：" + SafeName(package));
                    } else {
                        SetStage("正在解压安装组件：" + SafeName(package));
                        AddLog("正在解压 zip 到事务候选区：" + SafeName(package));
                    }
                },
                delegate {
                    // Returning true means the component is taken by reference. The null check
                    // just below treats a null evidence list as that outcome.
                    if (!transaction.SharedComponentReferencesEnabled) return false;
                    ObserveInterruption("shared-component-record");
                    VerifyRuntimeIdentityAtPath(package, reusableSource.RootPath);
                    if (!transaction.TryRecordComponentReference(plan, reusableSource)) return false;
                    AddLog("沿用原安装代组件：" + SafeName(package));
                    SetStage("正在沿用已校验的组件：" + SafeName(package));
                    return true;
                });
        }
        if (dlls == null) return null; // behaviorally reused: no archive materials were produced.
        string unpackTo = GenerationPath.Relative(plan.UnpackTo);
        string candidate = transaction.CandidateDirectory;
        string destination = GenerationPath.UnderRoot(candidate, unpackTo);
        // Parent creation and emptiness checking must be one atomic set transition; otherwise
        // two packages targeting root and installed\Game can both pass preflight, then see each
        // other's freshly-created parent as an unexpected leftover.
        lock (candidateMoveLock) {
            // For unpackTo "installed\Game" this creates or validates candidate\installed and
            // returns it; the leaf "Game" must then be absent. A single-component unpackTo yields
            // an empty parent, so the candidate root itself is used.
            string destParent = EnsureZipDirectoryChain(candidate, Path.GetDirectoryName(unpackTo));
            if (FindMappedFileSystemEntry(destParent, Path.GetFileName(unpackTo)) != null) throw new InvalidDataException("GENERATION_PACKAGE_DESTINATION_CONFLICT:" + unpackTo);
            partial.BeforeMove(destination);
            GenerationPath.MoveDirectoryWithTransientRetry(staging, destination, delegate {
                GenerationPath.RequirePlainDirectory(staging);
                GenerationPath.RequirePlainDirectory(destParent);
                GenerationPath.RequireAbsentPath(destParent, Path.GetFileName(unpackTo));
            }, AddLog);
        }
        GenerationPath.RequirePlainDirectory(destination);
        // Checks the placed DLLs against the evidence rows collected during zip preflight, after
        // the move so the final location is what gets verified.
        VerifyExtractedDlls(destination, dlls);
        if (reused) AddLog("已从已安装版本复制到事务候选区：" + SafeName(package));
        AddLog(SafeName(package) + "已落位到未发布 candidate：" + unpackTo);
        return destination;
    }

    // Legacy side-by-side installer continues to use the old fixed-destination extractor. The
    // transaction installer uses ExtractPackageToCandidate instead: it never touches these roots.
    private void ExtractPackage(PackageInfo package, string archivePath, string installRoot) {
        // Null, empty or "none" leaves the downloaded file in place and extracts nothing.
        string extract = package.extract == null ? "" : package.extract.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(extract) || extract == "none") {
            AddLog(SafeName(package) + "未配置解压方式，保留下载文件");
            return;
        }
        // A leftover staging directory from an earlier run is deleted recursively and recreated,
        // so old files cannot mix into this extraction.
        string staging = Path.Combine(installRoot, StagingDirName, SafeId(package));
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        List<ExtractedDllEvidence> dlls = new List<ExtractedDllEvidence>();
        if (extract == "zip") {
            AddLog("正在解压 zip：" + SafeName(package));
            dlls = ExtractZipToStage(archivePath, staging);
        } else if (extract == "tar.gz" || extract == "tgz" || extract == "tar") {
            AddLog("正在解压 tar：" + SafeName(package));
            RunProcess("tar.exe", "-xf \"" + archivePath + "\" -C \"" + staging + "\"");
        } else {
            AddLog("未知解压方式 " + extract + "，保留下载文件");
            return;
        }
        // unpackTo is validated only after extraction; a rejected value throws with staging still
        // populated.
        string violation = InstallGuards.ValidateUnpackTo(package.unpackTo);
        if (violation != null) throw new InvalidOperationException(violation);
        // A blank unpackTo means the install root itself. Forward slashes become backslashes
        // before joining.
        string destination = string.IsNullOrWhiteSpace(package.unpackTo)
            ? installRoot : Path.Combine(installRoot, package.unpackTo.Replace('/', '\\').Trim());
        AddLog("正在落位到 " + (string.IsNullOrWhiteSpace(package.unpackTo) ? "安装根" : package.unpackTo) + " ...");
        MoveDirectoryContents(staging, destination);
        VerifyExtractedDlls(destination, dlls);
        // Cleanup failures are swallowed after a successful placement; leftover staging or archive
        // files do not fail the install.
        try { Directory.Delete(staging, true); } catch { }
        try { File.Delete(archivePath); } catch { }
        AddLog(SafeName(package) + "解压完成");
    }

    private static List<ZipExtractionPlanEntry> PreflightZipEntries(ZipArchive zip, string fullStaging, out List<ExtractedDllEvidence> dllEvidence) {
        return PreflightZipEntries(zip, fullStaging, out dllEvidence, null);
    }

    /// <summary>
    /// Checks the stage first. Then for each entry in archive order it normalizes the path, checks
    /// the entry type, records DLL evidence and registers the path in both maps. It also confirms
    /// that the path resolves inside the stage. Nothing is written, so a conflict anywhere rejects
    /// the archive before any file exists.
    /// </summary>
    private static List<ZipExtractionPlanEntry> PreflightZipEntries(ZipArchive zip, string fullStaging, out List<ExtractedDllEvidence> dllEvidence, Action<string> interruptionObserver) {
        InstallerPerformanceObserver performance = InstallerPerformanceDiagnostics.Snapshot();
        long performanceStart = InstallerPerformanceDiagnostics.Start(performance);
        List<ZipExtractionPlanEntry> planned = null;
        try {
        ValidateZipStageBeforePreflight(fullStaging);
        dllEvidence = new List<ExtractedDllEvidence>();
        planned = new List<ZipExtractionPlanEntry>();
        // Case-insensitive keys make "A\x" and "a\x" land on one node, so RegisterZipPath can
        // compare the stored spelling and report a case conflict.
        Dictionary<string, ZipPathNode> logicalPaths = new Dictionary<string, ZipPathNode>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ZipPathNode> stagedPaths = new Dictionary<string, ZipPathNode>(StringComparer.OrdinalIgnoreCase);
        int ordinal = 0;
        foreach (ZipArchiveEntry entry in zip.Entries) {
            // Every entry, directory or file, consumes an ordinal, so EntryIndex matches the
            // position in zip.Entries.
            int entryIndex = ordinal++;
            if (interruptionObserver != null) interruptionObserver("zip-preflight");
            bool isDirectory;
            string relative = RequireCanonicalZipEntryPath(entry.FullName, out isDirectory);
            RequireSafeZipEntryType(entry, isDirectory);
            // The staged path equals the logical path here, but it is tracked in its own map under
            // its own error label.
            string physical = relative;
            ExtractedDllEvidence dllEvidenceRow = null;
            // Evidence is kept only for file entries whose name ends in .dll in any case;
            // directories named like DLLs are skipped.
            if (!isDirectory && relative.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) {
                dllEvidenceRow = new ExtractedDllEvidence { RelativePath = relative };
                dllEvidence.Add(dllEvidenceRow);
            }
            RegisterZipPath(logicalPaths, relative, isDirectory, "ZIP_LOGICAL");
            RegisterZipPath(stagedPaths, physical, isDirectory, "ZIP_STAGED");
            RequireUnderZipStage(fullStaging, physical);
            planned.Add(new ZipExtractionPlanEntry {
                Entry = entry, EntryIndex = entryIndex, LogicalRelative = relative,
                StagedRelative = physical, IsDirectory = isDirectory, DllEvidence = dllEvidenceRow
            });
        }
        return planned;
        } finally {
            // Runs on success and failure alike. It records zero when the stage check threw before
            // the list existed, otherwise the number of entries planned so far.
            InstallerPerformanceDiagnostics.Record(performance, "candidate-materialization", "zip-preflight", performanceStart, planned == null ? 0 : planned.Count);
        }
    }

    private static string RequireCanonicalZipEntryPath(string value, out bool isDirectory) { return PayloadPathBudget.NormalizeMember(value, out isDirectory); }

    /// <summary>
    /// Cuts the name at the first dot and trims trailing spaces and dots before comparing.
    /// "nul.txt" becomes NUL and "Com1 .log" becomes COM1, both true. "COM0" is false because only
    /// digits 1 to 9 and the superscripts one to three count.
    /// </summary>
    private static bool IsDosDeviceName(string component) {
        string basename = component;
        int firstDot = basename.IndexOf('.');
        if (firstDot >= 0) basename = basename.Substring(0, firstDot);
        basename = basename.TrimEnd(' ', '.');
        string device = basename.ToUpperInvariant();
        if (device == "CON" || device == "PRN" || device == "AUX" || device == "NUL"
            || device == "CLOCK$" || device == "CONIN$" || device == "CONOUT$") return true;
        if (device.Length == 4 && (device.StartsWith("COM", StringComparison.Ordinal) || device.StartsWith("LPT", StringComparison.Ordinal))) {
            char suffix = device[3];
            if ((suffix >= '1' && suffix <= '9') || suffix == '\u00B9' || suffix == '\u00B2' || suffix == '\u00B3') return true;
        }
        return false;
    }

    // ExternalAttributes is the ZIP-entry type authority. Reject dangling/directory reparse
    // representations before extraction, including common Unix POSIX bits and explicit NTFS
    // reparse flags on both directory and file entries.
    private static void RequireSafeZipEntryType(ZipArchiveEntry entry, bool isDirectory) {
        // Under the common zip convention, the low bits carry DOS attributes and the high 16 bits
        // carry a Unix mode, whose type field is read with the 0xF000 mask.
        uint attrs = (uint)entry.ExternalAttributes;
        if ((attrs & 0x400) != 0) throw new InvalidDataException("ZIP_REPARSE_ENTRY_FORBIDDEN:" + entry.FullName);
        uint unixType = (attrs >> 16) & 0xF000;
        // Allowed Unix types are none, directory and regular file; symlinks, devices, FIFOs and
        // sockets are rejected.
        if (unixType != 0 && unixType != 0x4000 && unixType != 0x8000) throw new InvalidDataException("ZIP_UNIX_SPECIAL_ENTRY_FORBIDDEN:" + entry.FullName);
        // The attribute bits must agree with the trailing-separator directory flag from path
        // normalization, in both the Unix and the DOS encodings.
        if ((unixType == 0x4000 && !isDirectory) || (unixType == 0x8000 && isDirectory) || ((attrs & 0x10) != 0 && !isDirectory)) throw new InvalidDataException("ZIP_ENTRY_TYPE_MISMATCH:" + entry.FullName);
        if (isDirectory && entry.Length != 0) throw new InvalidDataException("ZIP_DIRECTORY_HAS_DATA:" + entry.FullName);
    }

    /// <summary>
    /// Registers every prefix of the path. Intermediate components become implicit directories and
    /// the final one is explicit. After "a\b.dll", a later "a" directory entry just marks "a"
    /// explicit. "A\c" fails with CASE_CONFLICT, "a\b.dll\x" fails with TYPE_CONFLICT, and a second
    /// "a\b.dll" fails with DUPLICATE.
    /// </summary>
    private static void RegisterZipPath(Dictionary<string, ZipPathNode> nodes, string relative, bool leafIsDirectory, string label) {
        // Splits on backslash only, relying on normalization having already converted separators.
        string[] parts = relative.Split('\\');
        string current = "";
        for (int i = 0; i < parts.Length; i++) {
            current = current.Length == 0 ? parts[i] : current + "\\" + parts[i];
            bool last = i == parts.Length - 1;
            bool isDirectory = !last || leafIsDirectory;
            ZipPathNode existing;
            if (nodes.TryGetValue(current, out existing)) {
                if (!string.Equals(existing.Spelling, current, StringComparison.Ordinal)) throw new InvalidDataException(label + "_CASE_CONFLICT:" + relative);
                if (existing.IsDirectory != isDirectory) throw new InvalidDataException(label + "_TYPE_CONFLICT:" + relative);
                if (last && existing.IsExplicit) throw new InvalidDataException(label + "_DUPLICATE:" + relative);
                if (last) existing.IsExplicit = true;
            } else {
                nodes.Add(current, new ZipPathNode { Spelling = current, IsDirectory = isDirectory, IsExplicit = last });
            }
        }
    }

    // Keep this as a last-line confinement proof after path rejection; it also protects the new
    // leased/transactional candidate tree from future callers adding another destination source.
    private static string RequireUnderZipStage(string fullStaging, string relative) {
        // The trailing backslash stops a sibling such as "C:\stage2" from passing a prefix test
        // for "C:\stage". GetFullPath has already collapsed any ".." segments.
        string stageRoot = Path.GetFullPath(fullStaging).TrimEnd('\\') + "\\";
        string full = Path.GetFullPath(Path.Combine(fullStaging, relative));
        if (!full.StartsWith(stageRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ZIP_PATH_OUTSIDE_STAGE:" + relative);
        return full;
    }

    private static void ValidateZipStageBeforePreflight(string fullStaging) {
        // The stage itself may be absent; it is created only in PrepareZipStageAfterPreflight. If
        // it exists, it must match the requested case exactly and be an empty plain directory.
        string parent = Path.GetDirectoryName(fullStaging);
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) throw new InvalidDataException("ZIP_STAGE_PARENT_MISSING:" + fullStaging);
        GenerationPath.RequireNoReparseExistingPath(parent);
        string existing = FindMappedFileSystemEntry(parent, Path.GetFileName(fullStaging));
        if (existing == null) return;
        if (!string.Equals(Path.GetFileName(existing), Path.GetFileName(fullStaging), StringComparison.Ordinal)) throw new InvalidDataException("ZIP_STAGE_CASE_CONFLICT:" + fullStaging);
        FileAttributes attrs = File.GetAttributes(existing);
        if ((attrs & FileAttributes.ReparsePoint) != 0 || (attrs & FileAttributes.Directory) == 0) throw new InvalidDataException("ZIP_STAGE_NOT_PLAIN_DIRECTORY:" + fullStaging);
        GenerationPath.RequireNoReparseExistingPath(existing);
        if (Directory.GetFileSystemEntries(existing).Length != 0) throw new InvalidDataException("ZIP_STAGE_NOT_EMPTY:" + fullStaging);
    }

    // This may create the simple candidate destination, but only in the second extraction pass after
    // header path, case, reparse and identity conflicts have been fully excluded.
    private static void PrepareZipStageAfterPreflight(string fullStaging) {
        // Second-pass counterpart of ValidateZipStageBeforePreflight. It creates an owned
        // directory when absent. Otherwise it re-proves exact case and plainness, and requires the
        // stage to still be empty after preflight.
        string parent = GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(fullStaging));
        string leaf = Path.GetFileName(fullStaging);
        string existing = FindMappedFileSystemEntry(parent, leaf);
        if (existing == null) {
            GenerationPath.RequireOwnedPlainDirectory(parent, leaf, true);
            return;
        }
        RequireExactPlainDirectory(parent, leaf);
        if (Directory.GetFileSystemEntries(existing).Length != 0) throw new InvalidDataException("ZIP_STAGE_RACE_NOT_EMPTY:" + fullStaging);
    }

    // Resolve a known simple component to its NTFS mapped name. GetLongPathName deliberately does
    // not search for a case-different sibling, so the caller inspects the directory first.
    private static string ResolveExistingLongPath(string path) {
        // 32768 characters covers the longest extended-length Windows path.
        StringBuilder value = new StringBuilder(32768);
        uint length = GetLongPathName(path, value, (uint)value.Capacity);
        // GetLongPathName returns 0 on failure and a value at least the buffer size when the
        // buffer is too small; both cases throw with the Win32 error code.
        if (length == 0 || length >= value.Capacity) throw new IOException("FILESYSTEM_LONG_PATH_RESOLUTION_FAILED:" + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture));
        return Path.GetFullPath(value.ToString());
    }

    /// <summary>
    /// Returns the on-disk path for leaf under parent, or null when nothing exists. Two
    /// case-insensitive matches, possible in case-sensitive directories, throw instead of picking
    /// one.
    /// </summary>
    private static string FindMappedFileSystemEntry(string parent, string leaf) {
        if (!Directory.Exists(parent)) return null;
        string match = null;
        foreach (string childPath in Directory.GetFileSystemEntries(parent)) {
            if (!string.Equals(Path.GetFileName(childPath), leaf, StringComparison.OrdinalIgnoreCase)) continue;
            if (match != null) throw new InvalidDataException("FILESYSTEM_CASE_AMBIGUITY:" + Path.Combine(parent, leaf));
            match = childPath;
        }
        // When no listed name matches but the path still resolves, for example through a short
        // alias, the stored long name is returned. Only not-found exceptions mean absence; other
        // errors propagate.
        if (match == null) {
            string direct = Path.Combine(parent, leaf);
            try {
                File.GetAttributes(direct);
                match = ResolveExistingLongPath(direct);
            } catch (FileNotFoundException) {
            } catch (DirectoryNotFoundException) {
            }
        }
        return match;
    }

    /// <summary>
    /// Requires the mapped name to equal leaf ordinally, so a case-different or alias match counts
    /// as a changed mapping. Then requires a directory without a reparse point and checks the
    /// resolved path for reparse points.
    /// </summary>
    private static string RequireExactPlainDirectory(string parent, string leaf) {
        GenerationPath.RequireNoReparseExistingPath(parent);
        string path = FindMappedFileSystemEntry(parent, leaf);
        if (path == null || !string.Equals(Path.GetFileName(path), leaf, StringComparison.Ordinal)) throw new InvalidDataException("ZIP_DIRECTORY_MAPPING_CHANGED:" + Path.Combine(parent, leaf));
        FileAttributes attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.ReparsePoint) != 0 || (attrs & FileAttributes.Directory) == 0) throw new InvalidDataException("ZIP_DIRECTORY_NOT_PLAIN:" + path);
        GenerationPath.RequireNoReparseExistingPath(path);
        return path;
    }

    private static string RequireExactPlainFile(string parent, string leaf) {
        GenerationPath.RequireNoReparseExistingPath(parent);
        string path = FindMappedFileSystemEntry(parent, leaf);
        if (path == null || !string.Equals(Path.GetFileName(path), leaf, StringComparison.Ordinal)) throw new InvalidDataException("ZIP_FILE_MAPPING_CHANGED:" + Path.Combine(parent, leaf));
        // A single mask rejects both directories and reparse points at this name.
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new InvalidDataException("ZIP_FILE_NOT_PLAIN:" + path);
        GenerationPath.RequireNoReparseExistingPath(path);
        return path;
    }

    /// <summary>
    /// Walks the relative path one component at a time. It re-checks the current directory, creates
    /// the next component only if absent, then demands an exact-case plain directory before
    /// descending. An empty relative path returns the validated root.
    /// </summary>
    private static string EnsureZipDirectoryChain(string fullStaging, string relative) {
        string current = GenerationPath.RequirePlainDirectory(fullStaging);
        if (string.IsNullOrEmpty(relative)) return current;
        foreach (string component in relative.Split('\\')) {
            GenerationPath.RequirePlainDirectory(current);
            if (FindMappedFileSystemEntry(current, component) == null) GenerationPath.RequireOwnedPlainDirectory(current, component, true);
            current = RequireExactPlainDirectory(current, component);
        }
        return current;
    }

    internal static List<ExtractedDllEvidence> ExtractZipToStage(string archivePath, string staging) {
        return ExtractZipToStage(archivePath, staging, null);
    }

    internal static List<ExtractedDllEvidence> ExtractVerifiedZipToStage(string archivePath, string staging, string expectedSha256, Action afterHashBeforeZipRead) {
        return ExtractVerifiedZipToStage(archivePath, staging, expectedSha256, afterHashBeforeZipRead, null);
    }

    internal static List<ExtractedDllEvidence> ExtractVerifiedZipToStage(string archivePath, string staging,
        string expectedSha256, Action afterHashBeforeZipRead, Action<string> interruptionObserver) {
        return ExtractVerifiedZipToStageCore(archivePath, staging, expectedSha256, afterHashBeforeZipRead,
            interruptionObserver, null, null, null);
    }

    internal static List<ExtractedDllEvidence> ExtractVerifiedZipToStage(string archivePath, string staging,
        string expectedSha256, Action afterHashBeforeZipRead, Action<string> interruptionObserver,
        GenerationMaterialRetention.PartialExtraction partial,
        GenerationTree.ReusablePackage installedPackage = null, Action<bool> onReuseDecision = null) {
        return ExtractVerifiedZipToStageCore(archivePath, staging, expectedSha256, afterHashBeforeZipRead,
            interruptionObserver, partial, installedPackage, onReuseDecision);
    }

    /// <summary>
    /// Checks the expected hash format, then opens the archive once with read-only sharing so other
    /// handles cannot write while it is open. The file identity is captured, the stream is hashed,
    /// and the same stream is extracted. The optional callback runs between hashing and zip
    /// parsing.
    /// </summary>
    private static List<ExtractedDllEvidence> ExtractVerifiedZipToStageCore(string archivePath, string staging,
        string expectedSha256, Action afterHashBeforeZipRead, Action<string> interruptionObserver,
        GenerationMaterialRetention.PartialExtraction partial,
        GenerationTree.ReusablePackage installedPackage = null, Action<bool> onReuseDecision = null) {
        string expected = (expectedSha256 ?? "").Trim();
        if (!Regex.IsMatch(expected, "^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant)) throw new InvalidDataException("ZIP_EXPECTED_SHA256_REQUIRED");
        // Hash and then parse through the same open handle, so the verified bytes are the ones read.
        using (FileStream archive = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            GenerationPath.RequireNoReparseExistingPath(archivePath);
            string archiveIdentity = GenerationFileIdentity.CaptureImmutableFile(archivePath, "candidate-materialization");
            // The hash reads the stream to its end; the extraction step resets Position before
            // parsing.
            if (!string.Equals(ComputeSha256(archive, interruptionObserver, "zip-archive-hash"), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ZIP_ARCHIVE_SHA256_MISMATCH");
            if (afterHashBeforeZipRead != null) afterHashBeforeZipRead();
            return ExtractVerifiedArchiveLeaseToStage(archive, archiveIdentity, staging,
                interruptionObserver, partial, installedPackage, onReuseDecision, null);
        }
    }

    // Used by the transaction installer only after another generation has been fully verified and its
    // identity is still in scope. This still copies real files for safety today, but never re-downloads
    // and leaves an ordinary empty candidate directory when the source declares no payload files.
    private static void CopyVerifiedTreeToStage(string sourceRoot, string staging, Action<string> interruptionObserver, GenerationMaterialRetention.PartialExtraction partial) {
        // All directories are created before any file, so empty source directories also exist in
        // the stage.
        Directory.CreateDirectory(staging);
        string fullSource = Path.GetFullPath(sourceRoot).TrimEnd('\\');
        foreach (string directory in Directory.GetDirectories(fullSource, "*", SearchOption.AllDirectories)) {
            // The +1 skips the separator after the trimmed root, relying on enumerated paths
            // beginning with exactly fullSource.
            string relative = directory.Substring(fullSource.Length + 1);
            Directory.CreateDirectory(Path.Combine(staging, relative));
        }
        foreach (string source in Directory.GetFiles(fullSource, "*", SearchOption.AllDirectories)) {
            if (interruptionObserver != null) interruptionObserver("reuse-copy");
            string relative = source.Substring(fullSource.Length + 1);
            string target = Path.Combine(staging, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            FileInfo info = new FileInfo(source);
            // NTFS does not implicitly preserve a zero-filled regular file as sparse. A huge mostly-empty
            // virtual-device module, such as NES Board64, would otherwise materialize its full declared
            // size. Only large .img files opt into zero-run preservation; all other reused files keep the
            // ordinary durable exact-byte copy.
            bool preserveSparseZeroRuns = info.Length >= 4L * 1024L * 1024L && target.EndsWith(".img", StringComparison.OrdinalIgnoreCase);
            // Sparse copies use 64 KiB chunks so zero runs are detected at that granularity; plain
            // copies use 1 MiB.
            int copyBuffer = preserveSparseZeroRuns ? 64 * 1024 : 1024 * 1024;
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, copyBuffer, FileOptions.SequentialScan))
            // CreateNew refuses to overwrite anything already present at the staged target path.
            using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, copyBuffer, FileOptions.SequentialScan)) {
                // If marking the output sparse fails, the plain copy loop runs even for qualifying
                // files.
                bool sparseZeroRuns = preserveSparseZeroRuns && GenerationFileIdentity.TrySetSparseFile(output.SafeFileHandle);
                // Registered before any byte is written, with the source length, so a failed copy
                // leaves a tracked file.
                if (partial != null) partial.FileCreated(target, output, info.Length);
                byte[] buffer = new byte[copyBuffer];
                if (!sparseZeroRuns) {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        if (interruptionObserver != null) interruptionObserver("reuse-copy");
                        output.Write(buffer, 0, read);
                    }
                } else {
                    long zeroRun = 0L;
                    int read;
                    // ReadExactOrEof keeps chunks aligned at 64 KiB offsets; only the last chunk
                    // at end of file can be short.
                    while ((read = ReadExactOrEof(input, buffer, buffer.Length, interruptionObserver)) > 0) {
                        // Conservatively skip only complete zero buffers. A partial final chunk is a
                        // valid EOF and never becomes a synthetic sparse hole.
                        if (read == buffer.Length && IsAllZeroBytes(buffer, 0, read)) { zeroRun += read; continue; }
                        // Seeking past pending zeros leaves them unwritten in the sparse output.
                        if (zeroRun > 0L) { output.Seek(zeroRun, SeekOrigin.Current); zeroRun = 0L; }
                        output.Write(buffer, 0, read);
                    }
                    // For trailing zeros, extending the length supplies them. For example, 128 KiB
                    // of data then 192 KiB of zeros ends at 131072 + 196608 = 327680 bytes.
                    if (zeroRun > 0L) output.SetLength(output.Position + zeroRun);
                }
                // Flush(true) asks the OS to write file data through to disk before the handle
                // closes.
                output.Flush(true);
            }
        }
    }

    private static List<ExtractedDllEvidence> ExtractVerifiedArchiveLeaseToStage(FileStream archive,
        string archiveIdentity, string staging, Action<string> interruptionObserver,
        GenerationMaterialRetention.PartialExtraction partial, GenerationTree.ReusablePackage installedPackage,
        Action<bool> onReuseDecision, Func<bool> tryRecordReference) {
        // Rewinds the stream, which the caller has already read to its end while hashing.
        archive.Position = 0;
        List<ExtractedDllEvidence> dlls;
        // leaveOpen is true because the caller owns the stream and disposes it itself.
        using (ZipArchive zip = new ZipArchive(archive, ZipArchiveMode.Read, true)) {
            try {
                dlls = ExtractZipToStage(zip, Path.GetFullPath(staging).TrimEnd('\\'), null,
                    interruptionObserver, partial, installedPackage, onReuseDecision, tryRecordReference,
                    archive.Name, archiveIdentity);
            } finally {
                // Convert descriptor retention from file handles to managed identities before lease
                // cleanup can retry a transient sharing conflict during a sharing/rename window.
                if (partial != null) partial.ReleaseFileRecordPins();
            }
        }
        // The archive identity is captured again after extraction. If it differs from the earlier
        // capture the method throws, even though files are already staged.
        if (!string.Equals(GenerationFileIdentity.CaptureImmutableFile(archive.Name, "candidate-materialization"),
            archiveIdentity, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ZIP_ARCHIVE_IDENTITY_CHANGED");
        return dlls;
    }

    /// <summary>
    /// Unverified variant: no hash check. It only requires an existing, reparse-free stage parent,
    /// and disposing the zip also closes the archive.
    /// </summary>
    internal static List<ExtractedDllEvidence> ExtractZipToStage(string archivePath, string staging, Action<string> beforeEntryWrite) {
        string fullStaging = Path.GetFullPath(staging).TrimEnd('\\');
        string parent = Path.GetDirectoryName(fullStaging);
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) throw new InvalidDataException("ZIP_STAGE_PARENT_MISSING:" + staging);
        GenerationPath.RequireNoReparseExistingPath(parent);
        using (FileStream archive = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        using (ZipArchive zip = new ZipArchive(archive, ZipArchiveMode.Read, false)) return ExtractZipToStage(zip, fullStaging, beforeEntryWrite);
        }
    }

    // Conservatively identify only aligned all-zero fixed chunks. A mixed or short chunk is written
    // literally; false negatives just cost extra space, whereas a false positive would violate exact
    // reused-byte identity. Windows is little-endian.
    private static bool IsAllZeroBytes(byte[] buffer, int offset, int count) {
        // Tests 8 bytes at a time, then the remaining bytes one by one. For count 10, one 8-byte
        // word is tested and then two single bytes.
        int end = offset + count;
        int i = offset;
        while (i + 8 <= end) {
            if (BitConverter.ToInt64(buffer, i) != 0L) return false;
            i += 8;
        }
        while (i < end) {
            if (buffer[i] != 0) return false;
            ++i;
        }
        return true;
    }

    /// <summary>
    /// Keeps reading until count bytes arrive or Read returns zero, calling the observer after each
    /// successful read. For count 65536 with reads of 40000 and 25536, it returns 65536.
    /// </summary>
    private static int ReadExactOrEof(Stream source, byte[] buffer, int count, Action<string> interruptionObserver) {
        int total = 0;
        while (total < count) {
            int read = source.Read(buffer, total, count - total);
            if (read <= 0) break;
            if (interruptionObserver != null) interruptionObserver("zip-extract");
            total += read;
        }
        return total;
    }
}
