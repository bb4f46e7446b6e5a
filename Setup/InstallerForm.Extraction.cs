/*
 * Materializes package archives into a staging folder. Every entry is preflighted first; the stage
 * is then filled either from the zip or, when an installed package has exactly the same shape,
 * from that installed copy. Files are written one by one or by a pool of workers, and each is
 * flushed to disk, length-checked and journalled. DLLs get an identity and a hash that
 * VerifyExtractedDlls checks again later. A legacy merge helper and a blocking process runner sit
 * alongside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class InstallerForm : Form, IInstallerExecutionHost {
    // Fixed by InstallerExecution.cs: a prepared archive list carries this instead of a path when the
    // installed component is reused without a download.
    private const string ReuseExistingComponentSentinel = "::REUSE_INSTALLED_COMPONENT::";
    // Legacy side-by-side staging folder under the install root.
    private const string StagingDirName = ".staging";
    // Per-process container staging folder: %TEMP%\<StagingPrefix><pid>.
    internal const string StagingPrefix = "99sim-staging-";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathName(string lpszShortPath, StringBuilder lpszLongPath, uint cchBuffer);

    /// <summary>
    /// Plain extraction: with no archive path it always runs sequentially, and with no installed
    /// package, observer, journal or reference callback it never reuses or skips.
    /// </summary>
    internal static List<ExtractedDllEvidence> ExtractZipToStage(ZipArchive zip, string fullStaging, Action<string> beforeEntryWrite) {
        return ExtractZipToStage(zip, fullStaging, beforeEntryWrite, null, null, null, null, null, null, null);
    }

    // Preflight every entry, decide reuse, then create the stage, its directories and its files.
    // Returns null only when tryRecordReference recorded a shared reference; nothing is staged then.
    // With an archive path, 16 or more files are written in parallel, each worker reading its own
    // handle of the same archive identity.
    private static List<ExtractedDllEvidence> ExtractZipToStage(ZipArchive zip, string fullStaging, Action<string> beforeEntryWrite,
        Action<string> interruptionObserver, GenerationMaterialRetention.PartialExtraction partial,
        GenerationTree.ReusablePackage installedPackage, Action<bool> onReuseDecision, Func<bool> tryRecordReference,
        string archivePath, string archiveIdentity) {
        List<ExtractedDllEvidence> dlls;
        // Preflight runs before the stage exists, so a preflight that throws leaves nothing on
        // disk from this call.
        List<ZipExtractionPlanEntry> plan = PreflightZipEntries(zip, fullStaging, out dlls, interruptionObserver);
        bool useInstalled = false;
        if (installedPackage != null) {
            // The installed package is compared in its own form: '/' separators, every directory
            // including implied parents, and each file's size.
            HashSet<string> zipDirectories = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, long> zipFiles = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (ZipExtractionPlanEntry item in plan) {
                // Example: a file entry a\b\c.dll adds the directories a and a/b and the file
                // a/b/c.dll with its zip length; a directory entry also adds its own full path.
                string[] parts = item.LogicalRelative.Split('\\');
                for (int i = 1; i < parts.Length; i++) zipDirectories.Add(string.Join("/", parts, 0, i));
                if (item.IsDirectory) zipDirectories.Add(string.Join("/", parts));
                else zipFiles.Add(string.Join("/", parts), item.Entry.Length);
            }
            useInstalled = installedPackage.MatchesZipShape(zipDirectories, zipFiles);
            // When reuse is possible and the reference is recorded, the call returns null before
            // onReuseDecision runs or the stage is prepared, so callers must read null as nothing
            // staged.
            if (useInstalled && tryRecordReference != null && tryRecordReference()) return null;
        }
        // The reuse decision is reported before the stage is prepared or any file is written.
        if (onReuseDecision != null) onReuseDecision(useInstalled);
        PrepareZipStageAfterPreflight(fullStaging);
        List<ParallelZipFileWork> files = new List<ParallelZipFileWork>();
        foreach (ZipExtractionPlanEntry item in plan) {
            if (interruptionObserver != null) interruptionObserver("zip-extract");
            if (item.IsDirectory) {
                if (beforeEntryWrite != null) beforeEntryWrite(Path.Combine(fullStaging, item.StagedRelative));
                EnsureZipDirectoryChain(fullStaging, item.StagedRelative);
                continue;
            }
            // Each file's parent chain is created here, in plan order, so parallel workers later
            // only create files and never directories.
            string parent = EnsureZipDirectoryChain(fullStaging, Path.GetDirectoryName(item.StagedRelative));
            string leaf = Path.GetFileName(item.StagedRelative);
            files.Add(new ParallelZipFileWork { Item = item, Target = Path.Combine(parent, leaf), TargetParent = parent, Leaf = leaf });
        }
        // The journal learns the stage and its file count before the first file is written.
        if (partial != null) partial.StageCreated(fullStaging, files.Count);
        // Example: 15 files, or no archive path, take this sequential loop; 16 files with a path
        // go parallel.
        if (archivePath == null || files.Count < 16) {
            foreach (ParallelZipFileWork work in files) {
                if (beforeEntryWrite != null) beforeEntryWrite(work.Target);
                // Reuse reads each file from the installed package by its logical path instead of
                // opening the zip entry.
                if (useInstalled) WriteZipFile(work, installedPackage.GetFile(work.Item.LogicalRelative), true, interruptionObserver, partial);
                else using (Stream input = work.Item.Entry.Open()) WriteZipFile(work, input, false, interruptionObserver, partial);
            }
            return dlls;
        }
        Exception failure = null;
        // Workers are capped at the file count and at the processor count clamped to 2–8: 20 files
        // on 4 processors gives 4, on 1 processor gives 2, on 16 processors gives 8.
        ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = Math.Min(files.Count, Math.Max(2, Math.Min(8, Environment.ProcessorCount))) };
        Parallel.For<ZipArchive>(0, files.Count, options, delegate {
            // A worker reads only through its own handle, opened lazily and proved to be the same file.
            return (ZipArchive)null;
        }, delegate(int index, ParallelLoopState loop, ZipArchive own) {
            if (Volatile.Read(ref failure) != null) { loop.Stop(); return own; }
            try {
                ParallelZipFileWork work = files[index];
                if (beforeEntryWrite != null) beforeEntryWrite(work.Target);
                if (useInstalled) { WriteZipFile(work, installedPackage.GetFile(work.Item.LogicalRelative), true, interruptionObserver, partial); return own; }
                if (own == null) {
                    string workerIdentity;
                    // The archive is reopened and its identity compared with the one the caller
                    // passed, so a worker never reads a file swapped in after planning.
                    FileStream handle = GenerationFileIdentity.OpenImmutableReadLease(archivePath, out workerIdentity, "candidate-materialization");
                    if (!string.Equals(workerIdentity, archiveIdentity, StringComparison.OrdinalIgnoreCase)) { handle.Dispose(); throw new InvalidDataException("ZIP_ARCHIVE_IDENTITY_CHANGED"); }
                    own = new ZipArchive(handle, ZipArchiveMode.Read, false);
                }
                // EntryIndex addresses the entry in this worker's own archive, which the identity
                // check proved to be the same file as the planning archive.
                using (Stream input = own.Entries[work.Item.EntryIndex].Open()) WriteZipFile(work, input, false, interruptionObserver, partial);
            } catch (Exception error) {
                // Only the first error is kept; later errors from other workers are dropped.
                Interlocked.CompareExchange(ref failure, error, null);
                loop.Stop();
            }
            return own;
        }, delegate(ZipArchive own) { if (own != null) own.Dispose(); });
        // The first failure is rethrown with its original stack trace, after every worker's
        // archive has been disposed.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return dlls;
    }

    // Creates one staged file, copies the entry bytes, flushes it to disk and records it in the
    // partial-extraction journal. A DLL's identity and SHA-256 are taken through the same handle.
    private static void WriteZipFile(ParallelZipFileWork work, Stream input, bool installedSource,
        Action<string> interruptionObserver, GenerationMaterialRetention.PartialExtraction partial) {
        InstallerPerformanceObserver performance = InstallerPerformanceDiagnostics.Snapshot();
        long declared = work.Item.Entry.Length;
        // Large .img entries keep their all-zero 64 KiB runs as sparse holes, as the reuse copy does.
        bool preserveSparseZeroRuns = declared >= 4L * 1024L * 1024L && work.Leaf.EndsWith(".img", StringComparison.OrdinalIgnoreCase);
        // Example: a 4 MiB .img entry copies in 64 KiB blocks so each zero block can become a
        // hole; anything smaller or not ending in .img copies in 1 MiB blocks.
        int copyBuffer = preserveSparseZeroRuns ? 64 * 1024 : 1024 * 1024;
        // CreateNew fails if the target already exists, so an earlier file is never overwritten,
        // and FileShare.None keeps others out while it is written.
        using (FileStream output = new FileStream(work.Target, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, copyBuffer, FileOptions.SequentialScan)) {
            RequireExactPlainFile(work.TargetParent, work.Leaf);
            // If the file cannot be made sparse, zero blocks are written out as ordinary data.
            bool sparseZeroRuns = preserveSparseZeroRuns && GenerationFileIdentity.TrySetSparseFile(output.SafeFileHandle);
            if (partial != null) partial.FileCreated(work.Target, output, declared);
            byte[] buffer = new byte[copyBuffer];
            long readTicks = 0L, writeTicks = 0L, zeroRun = 0L, mark = Stopwatch.GetTimestamp();
            int read;
            while ((read = ReadExactOrEof(input, buffer, buffer.Length, interruptionObserver)) > 0) {
                readTicks += Stopwatch.GetTimestamp() - mark;
                mark = Stopwatch.GetTimestamp();
                // Only a full block of zeros is deferred; a shorter last block is always written.
                if (sparseZeroRuns && read == buffer.Length && IsAllZeroBytes(buffer, 0, read)) zeroRun += read;
                else {
                    // Pending zeros become a seek, leaving a hole: three 64 KiB zero blocks
                    // followed by data seek 192 KiB ahead before the write.
                    if (zeroRun > 0L) { output.Seek(zeroRun, SeekOrigin.Current); zeroRun = 0L; }
                    output.Write(buffer, 0, read);
                }
                writeTicks += Stopwatch.GetTimestamp() - mark;
                mark = Stopwatch.GetTimestamp();
            }
            // Zeros at the end cannot be skipped by a seek, so the length is extended to cover
            // them.
            if (zeroRun > 0L) output.SetLength(output.Position + zeroRun);
            InstallerPerformanceDiagnostics.RecordElapsed(performance, "candidate-materialization", installedSource ? "installed-component-read" : "zip-extract-read", readTicks, declared);
            InstallerPerformanceDiagnostics.RecordElapsed(performance, "candidate-materialization", "target-write", writeTicks, declared);
            long flushStart = InstallerPerformanceDiagnostics.Start(performance);
            // The data reaches the disk before the length check and before the journal marks the
            // file flushed.
            output.Flush(true);
            InstallerPerformanceDiagnostics.Record(performance, "candidate-materialization", "durable-flush", flushStart, 1);
            // The written length, holes included, must equal the entry's declared length.
            if (output.Length != declared) throw new InvalidDataException("ZIP_ENTRY_LENGTH_MISMATCH:" + work.Item.LogicalRelative);
            if (partial != null) partial.FileFlushed(work.Target, output, declared);
            ExtractedDllEvidence dll = work.Item.DllEvidence;
            if (dll != null) {
                dll.StagedIdentity = GenerationFileIdentity.RequireSingleLinkRegularFileHandle(output, work.Target);
                // The copy left the position at the end; hashing restarts from byte 0 through the
                // same open handle.
                output.Position = 0L;
                dll.StagedSha256 = GenerationHash.Stream(output, interruptionObserver, "zip-dll-hash");
            }
        }
    }

    // Each staged DLL must still be the same single-link plain file with the same bytes.
    private static void VerifyExtractedDlls(string root, List<ExtractedDllEvidence> evidence) {
        // Each DLL is reopened under root; the first changed identity or hash throws.
        foreach (ExtractedDllEvidence dll in evidence) {
            string identity;
            using (FileStream stream = GenerationFileIdentity.OpenImmutableReadLease(GenerationPath.UnderRoot(root, dll.RelativePath), out identity, "candidate-materialization")) {
                if (!string.Equals(identity, dll.StagedIdentity, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(GenerationHash.Stream(stream, null, "zip-dll-hash"), dll.StagedSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("ZIP_DLL_EVIDENCE_CHANGED:" + dll.RelativePath);
            }
        }
    }

    // Legacy placement: files overwrite, existing directories merge.
    private static void MoveDirectoryContents(string source, string destination) {
        // Files in a folder move before its subfolders; a subfolder that already exists at the
        // destination is merged recursively, otherwise it is moved whole.
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.GetFiles(source)) {
            string target = Path.Combine(destination, Path.GetFileName(file));
            // File.Move does not replace an existing file, so the destination file is deleted
            // first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(file, target);
        }
        foreach (string directory in Directory.GetDirectories(source)) {
            string target = Path.Combine(destination, Path.GetFileName(directory));
            if (Directory.Exists(target)) MoveDirectoryContents(directory, target);
            else Directory.Move(directory, target);
        }
    }

    /// <summary>
    /// Blocks until the process exits, with no timeout and no window; any non-zero exit code throws
    /// with the file name and the code.
    /// </summary>
    private static void RunProcess(string fileName, string arguments) {
        using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true })) {
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(fileName + " 退出码 " + process.ExitCode);
        }
    }
}
