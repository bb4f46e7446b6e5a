/*
 * Takes and checks snapshots of a directory tree, and writes or verifies the tree's canonical JSON
 * manifest. Scans walk the tree with an explicit stack and reject reparse points, '.99part'
 * segments and case-only path collisions. Files are hashed in parallel into rows with the keys
 * bytes, fileIdentity, relativePath and sha256. A Snapshot holds those rows and, in leased mode,
 * one open FileStream per row in the same index order, which ReusablePackage and
 * RequireSnapshotCurrent rely on. Sealing captures a leased snapshot, builds the manifest from it,
 * derives the generation id from its canonical hash, writes the file and then rescans. Verify
 * rebuilds the manifest from a fresh scan and compares the digests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class GenerationTree {
    /// <summary>
    /// Name of the manifest written at the generation root. File enumeration skips any file with
    /// this name at any depth, ignoring case. As a result the manifest never lists itself, and the
    /// recheck that runs after sealing does not see the new manifest as an added file.
    /// </summary>
    public const string ManifestFileName = "generation-manifest.json";

    /// <summary>
    /// Overload with no observer and the default phase label. Returns directory paths relative to
    /// root, with '/' separators.
    /// </summary>
    public static List<string> ScanDirectories(string root) {
        return ScanDirectories(root, null, "package-tree-scan");
    }

    /// <summary>
    /// Times the scan when performance diagnostics are active. The observer may be null; otherwise
    /// it is called with phase as the scan progresses.
    /// </summary>
    public static List<string> ScanDirectories(
        string root,
        Action<string> observer,
        string phase
    ) {
        // A null performance snapshot means diagnostics are off, so the scan runs with no timing
        // at all.
        InstallerPerformanceObserver performance = InstallerPerformanceDiagnostics.Snapshot();
        if (performance == null) {
            return ScanDirectoriesCore(root, observer, phase);
        }
        long started = InstallerPerformanceDiagnostics.Start(performance);
        // Stays null if the scan throws, so the finally block still times a failed scan but
        // records a count of 0.
        List<string> result = null;
        try {
            result = ScanDirectoriesCore(root, observer, phase);
            return result;
        }
        finally {
            // Recorded on success and on failure, under the scope chosen for phase.
            InstallerPerformanceDiagnostics.Record(
                performance,
                InstallerPerformanceDiagnostics.ScopeForPhase(phase),
                "directory-tree-scan",
                started,
                result == null ? 0L : result.Count
            );
        }
    }

    /// <summary>
    /// Walks the tree depth first and returns every directory below root as an ordinal-sorted
    /// relative path with '/' separators; root itself is not included. Files are visited only to
    /// check their names and attributes. Throws DirectoryNotFoundException when root is absent.
    /// Throws InvalidDataException on a reparse point, on a '.99part' segment, or on two entries
    /// whose paths differ only in letter case.
    /// </summary>
    private static List<string> ScanDirectoriesCore(
        string root,
        Action<string> observer,
        string phase
    ) {
        if (!Directory.Exists(root)) {
            throw new DirectoryNotFoundException("GENERATION_TREE_MISSING:" + root);
        }
        string fullRoot = Path.GetFullPath(root);
        List<string> directories = new List<string>();
        Stack<string> pending = new Stack<string>();
        pending.Push(fullRoot);
        // Maps each relative path seen so far, ignoring case, to its exact spelling. The key
        // lookup ignores case but the stored value does not. So 'main/Lib' followed by 'main/lib'
        // finds 'main/Lib' and throws CASE_COLLISION_FORBIDDEN:main/Lib:main/lib. Files and
        // directories share this table, so a file and a folder that differ only in case also
        // collide.
        Dictionary<string, string> caseProbe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (pending.Count > 0) {
            // The observer runs once per directory popped, before that directory's entries are
            // read.
            if (observer != null) {
                observer(phase);
            }
            string current = pending.Pop();
            // The popped directory is checked here as well, which is the only check root itself
            // gets; the loop below checks children only.
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                throw new InvalidDataException("REPARSE_POINT_FORBIDDEN:" + current);
            }
            string[] entries = Directory.GetFileSystemEntries(current);
            // Entries are sorted and then walked from last to first, so the stack pops children in
            // ordinal order. The final list is sorted again anyway, so only the walk order depends
            // on this.
            Array.Sort(entries, StringComparer.Ordinal);
            for (int index = entries.Length - 1; index >= 0; index--) {
                string entry = entries[index];
                // Computed against the caller's root rather than fullRoot. Relative resolves both
                // paths to full form itself and throws if the entry lies outside root.
                string childRelative = Relative(root, entry).Replace('\\', '/');
                RequireSafeTreeEntry(childRelative);
                string folded;
                if (caseProbe.TryGetValue(childRelative, out folded) &&
                    !string.Equals(folded, childRelative, StringComparison.Ordinal)) {
                    throw new InvalidDataException(
                        "CASE_COLLISION_FORBIDDEN:" + folded + ":" + childRelative
                    );
                }
                caseProbe[childRelative] = childRelative;
                FileAttributes attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException("REPARSE_POINT_FORBIDDEN:" + entry);
                }
                if ((attributes & FileAttributes.Directory) != 0) {
                    directories.Add(childRelative);
                    pending.Push(entry);
                }
            }
        }
        // The walk emits directories in stack order, not sorted order. This sort is what lets
        // RequireSnapshotCurrent and Verify compare the list as canonical JSON.
        directories.Sort(StringComparer.Ordinal);
        return directories;
    }

    /// <summary>
    /// Hashes every file under root and keeps no leases. Overload with no observer and the default
    /// phase label.
    /// </summary>
    public static List<Dictionary<string, object>> ScanFiles(string root) {
        return ScanFiles(root, null, "package-tree-scan");
    }

    public static List<Dictionary<string, object>> ScanFiles(
        string root,
        Action<string> observer,
        string phase
    ) {
        return ScanFiles(root, observer, phase, null);
    }

    /// <summary>
    /// Same timing wrapper as ScanDirectories, recorded under the same 'directory-tree-scan' name
    /// with the file count as the quantity.
    /// </summary>
    private static List<string> EnumerateFiles(
        string root,
        Action<string> observer,
        string phase
    ) {
        InstallerPerformanceObserver performance = InstallerPerformanceDiagnostics.Snapshot();
        if (performance == null) {
            return EnumerateFilesCore(root, observer, phase);
        }
        long started = InstallerPerformanceDiagnostics.Start(performance);
        List<string> result = null;
        try {
            result = EnumerateFilesCore(root, observer, phase);
            return result;
        }
        finally {
            InstallerPerformanceDiagnostics.Record(
                performance,
                InstallerPerformanceDiagnostics.ScopeForPhase(phase),
                "directory-tree-scan",
                started,
                result == null ? 0L : result.Count
            );
        }
    }

    /// <summary>
    /// Returns the absolute paths of all files under root, except files named like the manifest.
    /// They are sorted by ordinal comparison of their root-relative paths. It applies the same
    /// reparse-point and '.99part' checks as the directory walk, but no case-collision check. This
    /// order becomes the row order of both ScanFiles and ScanFileMetadata, so their results can be
    /// compared row for row.
    /// </summary>
    private static List<string> EnumerateFilesCore(
        string root,
        Action<string> observer,
        string phase
    ) {
        if (!Directory.Exists(root)) {
            throw new DirectoryNotFoundException("GENERATION_TREE_MISSING:" + root);
        }
        List<string> files = new List<string>();
        Stack<string> pending = new Stack<string>();
        pending.Push(Path.GetFullPath(root));
        while (pending.Count > 0) {
            if (observer != null) {
                observer(phase);
            }
            string current = pending.Pop();
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                throw new InvalidDataException("REPARSE_POINT_FORBIDDEN:" + current);
            }
            string[] entries = Directory.GetFileSystemEntries(current);
            // Ignores case here, unlike the directory walk. Only the traversal order depends on
            // this sort, because the result is sorted again at the end.
            Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
            for (int index = entries.Length - 1; index >= 0; index--) {
                string entry = entries[index];
                RequireSafeTreeEntry(Relative(root, entry).Replace('\\', '/'));
                FileAttributes attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException("REPARSE_POINT_FORBIDDEN:" + entry);
                }
                if ((attributes & FileAttributes.Directory) != 0) {
                    pending.Push(entry);
                }
                else if (!string.Equals(
                    Path.GetFileName(entry),
                    ManifestFileName,
                    StringComparison.OrdinalIgnoreCase
                )) {
                    // Reached only for entries that are not directories and whose name is not the
                    // manifest name. The manifest skip applies at every depth, not only at root.
                    files.Add(entry);
                }
            }
        }
        // Sorts by relative path with ordinal comparison, so the order matches the order of the
        // relativePath values in the rows and does not depend on how root was spelled.
        files.Sort(delegate(string left, string right) {
            return StringComparer.Ordinal.Compare(Relative(root, left), Relative(root, right));
        });
        return files;
    }

    /// <summary>
    /// Builds one row without a lease: the length from FileInfo, the identity from
    /// CaptureImmutableFile, then a hash read by path. leaseOut is always null. Unlike the leased
    /// variant below, it does not compare the length or identity again after hashing.
    /// </summary>
    private static Dictionary<string, object> ScanSingleFile(
        string root,
        string file,
        Action<string> observer,
        string phase,
        out FileStream leaseOut
    ) {
        leaseOut = null;
        if (observer != null) {
            observer(phase);
        }
        Dictionary<string, object> row = new Dictionary<string, object>();
        long length = new FileInfo(file).Length;
        string identity = GenerationFileIdentity.CaptureImmutableFile(
            file,
            InstallerPerformanceDiagnostics.ScopeForPhase(phase)
        );
        string hash = GenerationHash.File(file, observer, phase);
        row["bytes"] = length;
        row["fileIdentity"] = identity;
        row["relativePath"] = Relative(root, file).Replace('\\', '/');
        row["sha256"] = hash;
        return row;
    }

    /// <summary>
    /// Opens a read lease that also yields the file identity, and hashes through that same stream.
    /// It then requires that the stream length is unchanged and that a fresh identity capture still
    /// matches; otherwise it throws IMMUTABLE_FILE_CHANGED_DURING_HASH. On success the open stream
    /// goes to the caller through leaseOut. On failure the finally block disposes it.
    /// </summary>
    private static Dictionary<string, object> ScanSingleFileLeased(
        string root,
        string file,
        Action<string> observer,
        string phase,
        out FileStream leaseOut
    ) {
        leaseOut = null;
        if (observer != null) {
            observer(phase);
        }
        Dictionary<string, object> row = new Dictionary<string, object>();
        FileStream lease = null;
        try {
            string identity;
            lease = GenerationFileIdentity.OpenImmutableReadLease(
                file,
                out identity,
                InstallerPerformanceDiagnostics.ScopeForPhase(phase)
            );
            // Read from the open lease before hashing, so it can be compared with the length after
            // hashing.
            long length = lease.Length;
            String hash = GenerationHash.Stream(lease, observer, phase);
            if (lease.Length != length || !string.Equals(
                identity,
                GenerationFileIdentity.CaptureImmutableFile(
                    file,
                    InstallerPerformanceDiagnostics.ScopeForPhase(phase)
                ),
                StringComparison.OrdinalIgnoreCase
            )) {
                throw new InvalidDataException("IMMUTABLE_FILE_CHANGED_DURING_HASH:" + file);
            }
            // Ownership moves to the caller here. Nulling the local keeps the finally block from
            // closing the stream that is being returned.
            leaseOut = lease;
            lease = null;
            row["bytes"] = length;
            row["fileIdentity"] = identity;
            row["relativePath"] = Relative(root, file).Replace('\\', '/');
            row["sha256"] = hash;
            return row;
        }
        finally {
            if (lease != null) {
                lease.Dispose();
            }
        }
    }

    /// <summary>
    /// Hashes all enumerated files and returns the rows in enumeration order. When retainedLeases
    /// is non-null, each file is scanned with a lease and its stream is appended to retainedLeases
    /// at the same index as its row; when it is null, no streams are kept. If any file fails, every
    /// stream this call opened is disposed, retainedLeases is left untouched, and the first error
    /// is rethrown with its original stack.
    /// </summary>
    private static List<Dictionary<string, object>> ScanFiles(
        string root,
        Action<string> observer,
        string phase,
        List<FileStream> retainedLeases
    ) {
        List<string> files = EnumerateFiles(root, observer, phase);
        int count = files.Count;
        // Empty and single-file trees skip the parallel path. The single-file case still adds its
        // lease, so each row keeps a matching lease.
        if (count == 0) {
            return new List<Dictionary<string, object>>();
        }
        if (count == 1) {
            FileStream lease;
            Dictionary<string, object> single = retainedLeases == null
                ? ScanSingleFile(root, files[0], observer, phase, out lease)
                : ScanSingleFileLeased(root, files[0], observer, phase, out lease);
            if (retainedLeases != null && lease != null) {
                retainedLeases.Add(lease);
            }
            return new List<Dictionary<string, object>>(new Dictionary<string, object>[] { single });
        }
        int[] order = new int[count];
        long[] lengths = new long[count];
        for (int i = 0; i < count; i++) {
            order[i] = i;
            // A file whose length cannot be read sorts as 0 bytes. The real error surfaces later,
            // when that file is scanned.
            try {
                lengths[i] = new FileInfo(files[i]).Length;
            }
            catch {
                lengths[i] = 0L;
            }
        }
        // Orders the slots by length, largest first, with ties broken by original index. Example:
        // lengths [10, 500, 10] give order [1, 0, 2]. Only the processing order changes, because
        // results are written back at the original index.
        Array.Sort(order, delegate(int left, int right) {
            int comparison = lengths[right].CompareTo(lengths[left]);
            if (comparison == 0) {
                return left.CompareTo(right);
            }
            return comparison;
        });
        Dictionary<string, object>[] rows = new Dictionary<string, object>[count];
        FileStream[] leases = retainedLeases == null ? null : new FileStream[count];
        object observerLock = new object();
        Exception firstError = null;
        // Wraps the caller's observer for use from worker threads. Calls are serialized under
        // observerLock, so the caller's observer never runs on two threads at once. Once any
        // worker has failed, the next progress call throws OperationCanceledException, which ends
        // hashing in progress in other workers. That exception never replaces the recorded error,
        // because firstError is only set while it is still null.
        Action<string> safeObserver = observer == null ? null : delegate(string observedPhase) {
            if (Volatile.Read(ref firstError) != null) {
                throw new OperationCanceledException();
            }
            lock (observerLock) {
                observer(observedPhase);
            }
        };
        // Takes ProcessorCount clamped to the range 2 to 12, then caps it at the file count.
        // Example: 4 processors and 30 files give 4; 1 processor gives 2; 32 processors give 12; 3
        // files on 16 processors give 3.
        int workers = Math.Min(
            Math.Max(Environment.ProcessorCount, 2),
            12
        );
        ParallelOptions options = new ParallelOptions();
        options.MaxDegreeOfParallelism = Math.Min(workers, count);
        // Each iteration handles the file at order[slot], so low slots carry the largest files.
        Parallel.For(0, count, options, delegate(int slot, ParallelLoopState loopState) {
            // Iterations that have not started yet skip their work once a failure has been
            // recorded.
            if (Volatile.Read(ref firstError) != null) {
                loopState.Stop();
                return;
            }
            int index = order[slot];
            FileStream lease = null;
            try {
                Dictionary<string, object> row = retainedLeases == null
                    ? ScanSingleFile(root, files[index], safeObserver, phase, out lease)
                    : ScanSingleFileLeased(root, files[index], safeObserver, phase, out lease);
                if (leases != null) {
                    // Stored by original index, not by slot, so leases[i] belongs to files[i] and
                    // rows[i].
                    leases[index] = lease;
                }
                lease = null;
                rows[index] = row;
            }
            catch (Exception error) {
                if (lease != null) {
                    try {
                        lease.Dispose();
                    }
                    catch {
                    }
                }
                // Only the first exception is kept. Later ones, including cancellations raised by
                // safeObserver, are dropped.
                Interlocked.CompareExchange(ref firstError, error, null);
                loopState.Stop();
            }
        });
        // Streams from files that finished before the failure are closed here, since none of them
        // reach retainedLeases.
        if (firstError != null) {
            if (leases != null) {
                for (int index = 0; index < count; index++) {
                    if (leases[index] != null) {
                        try {
                            leases[index].Dispose();
                        }
                        catch {
                        }
                    }
                }
            }
            // Rethrows the original exception with its stack trace, instead of wrapping it.
            ExceptionDispatchInfo.Capture(firstError).Throw();
        }
        // Appending in index order means that, when the list starts empty as in Capture,
        // retainedLeases[i] is the stream for row i. Snapshot.FileLease and ReusablePackage use
        // this to reach a file's stream by its row index.
        if (retainedLeases != null) {
            for (int index = 0; index < count; index++) {
                if (leases[index] != null) {
                    retainedLeases.Add(leases[index]);
                    leases[index] = null;
                }
            }
        }
        List<Dictionary<string, object>> result =
            new List<Dictionary<string, object>>(count);
        for (int index = 0; index < count; index++) {
            result.Add(rows[index]);
        }
        return result;
    }

    /// <summary>
    /// Record of one scanned tree: the root path and its identity, the sorted directory list, the
    /// file rows and, when leased, one open FileStream per row. It can also own component snapshots
    /// and directory handles passed in through HoldDirectories. Dispose releases all of them.
    /// Accessors that call RequireOpen throw ObjectDisposedException after disposal.
    /// </summary>
    internal sealed class Snapshot : IDisposable {
        private readonly string root;
        private readonly string rootIdentity;
        private readonly List<string> directories;
        private readonly List<Dictionary<string, object>> files;
        private readonly List<FileStream> leases;
        private readonly bool leased;
        /// <summary>
        /// Set by HoldDirectories; Dispose releases these handles in reverse list order.
        /// </summary>
        private List<IDisposable> directoryLeases;
        private bool disposed;
        /// <summary>
        /// Component snapshots attached by AddComponent. Keys use '/' and are compared ordinally,
        /// so AddComponent and FindComponent must use the same spelling apart from slash direction.
        /// </summary>
        private readonly Dictionary<string, Snapshot> componentSnapshots = new
            Dictionary<string, Snapshot>(StringComparer.Ordinal);

        internal Snapshot(
            string rootValue,
            string rootIdentityValue,
            List<string> directoryValues,
            List<Dictionary<string, object>> fileValues,
            List<FileStream> retainedLeases
        ) {
            root = rootValue;
            rootIdentity = rootIdentityValue;
            directories = directoryValues;
            files = fileValues;
            leases = retainedLeases;
            // Leased means the caller passed a lease list, even an empty one. FileLease,
            // OpenPackage and RequireSnapshotCurrent all demand it.
            leased = retainedLeases != null;
        }

        internal string RootPath { get { RequireOpen(); return root; } }

        internal string RootIdentity { get { RequireOpen(); return rootIdentity; } }

        /// <summary>
        /// Returns a new list, so callers cannot change the snapshot's directory set.
        /// </summary>
        internal List<string> CopyDirectories() {
            RequireOpen();
            return new List<string>(directories);
        }

        /// <summary>
        /// Also copies each row dictionary, one level deep. This lets callers such as
        /// ProjectPackageIdentity rewrite a row's relativePath without touching the snapshot.
        /// </summary>
        internal List<Dictionary<string, object>> CopyFiles() {
            RequireOpen();
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> file in files) {
                result.Add(new Dictionary<string, object>(file));
            }
            return result;
        }

        /// <summary>
        /// Opens a package view for the subtree at relative. If a component snapshot is attached
        /// under that path, the view covers the component's whole tree with an empty prefix.
        /// Otherwise it covers the matching subfolder of this snapshot.
        /// </summary>
        internal ReusablePackage OpenPackage(string installRoot, string relative) {
            RequireLeased();
            Snapshot component = FindComponent(relative);
            if (component != null) {
                return new ReusablePackage(component, installRoot, "");
            }
            return new ReusablePackage(this, installRoot, relative);
        }

        internal void AddComponent(string relative, Snapshot component) {
            RequireOpen();
            // Dictionary.Add throws ArgumentException on a duplicate key, so only one component
            // can be attached per path.
            componentSnapshots.Add(relative.Replace('\\', '/'), component);
        }

        internal void HoldDirectories(List<IDisposable> retainedDirectories) {
            RequireOpen();
            directoryLeases = retainedDirectories;
        }

        internal Snapshot FindComponent(string relative) {
            RequireOpen();
            Snapshot component;
            componentSnapshots.TryGetValue(relative.Replace('\\', '/'), out component);
            return component;
        }

        /// <summary>
        /// Rechecks every attached component against disk, recursing through their own components.
        /// The first component that has changed makes the call throw.
        /// </summary>
        internal void RequireComponentsCurrent(Action<string> observer, string phase) {
            foreach (Snapshot component in componentSnapshots.Values) {
                GenerationTree.RequireSnapshotCurrent(component, observer, phase);
            }
        }

        /// <summary>
        /// Returns the shared stream itself, not a copy. Its Position is wherever the last reader
        /// left it, so readers must reset it, as GetFile does. index is a row index into the
        /// snapshot's file list.
        /// </summary>
        internal FileStream FileLease(int index) { RequireLeased(); return leases[index]; }

        internal void RequireOpen() {
            if (disposed) {
                throw new ObjectDisposedException("GenerationTree.Snapshot");
            }
        }

        internal void RequireLeased() {
            RequireOpen();
            if (!leased) {
                throw new InvalidOperationException("GENERATION_TREE_SNAPSHOT_LEASE_REQUIRED");
            }
        }

        /// <summary>
        /// Calling this twice is harmless: the flag is set first, so a second call returns at once.
        /// Components are released before this snapshot's own file streams, and the directory
        /// handles go last, in reverse list order.
        /// </summary>
        public void Dispose() {
            if (disposed) {
                return;
            }
            disposed = true;
            foreach (Snapshot component in componentSnapshots.Values) {
                component.Dispose();
            }
            if (leases != null) {
                foreach (FileStream lease in leases) {
                    lease.Dispose();
                }
            }
            if (directoryLeases != null) {
                for (int index = directoryLeases.Count - 1; index >= 0; index--) {
                    directoryLeases[index].Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Pinned view over one package subtree of a leased snapshot. Construction pins the path from
    /// installRoot down to the subtree, opens a handle on each subdirectory, and checks each file's
    /// identity against its snapshot row. files maps each path below the subtree to its row index,
    /// which is also its lease index. The view owns only directory handles; the file streams stay
    /// with the snapshot.
    /// </summary>
    internal sealed class ReusablePackage : IDisposable {
        private readonly Snapshot snapshot;
        private readonly List<IDisposable> directoryLeases = new List<IDisposable>();
        private readonly Dictionary<string, int> files = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly HashSet<string> directories = new HashSet<string>(StringComparer.Ordinal);
        internal string RootPath { get; private set; }

        internal ReusablePackage(
            Snapshot snapshot,
            string installRoot,
            string relative
        ) {
            this.snapshot = snapshot;
            // An empty relative makes the snapshot root itself the package root, as happens for
            // attached components.
            string snapshotRoot = relative.Length == 0
                ? snapshot.RootPath
                : GenerationPath.UnderRoot(snapshot.RootPath, relative);
            RootPath = snapshotRoot;
            // Uses '/' because snapshot paths do, and ends in '/' so that 'main' does not also
            // match 'mainline'. Example: relative 'main' gives prefix 'main/', and row
            // 'main/bin/a.dll' becomes child 'bin/a.dll'.
            string prefix = relative.Length == 0 ? "" : relative.Replace('\\', '/') + "/";
            try {
                // Receives directoryLeases, the same list the handles below are added to and that
                // Dispose releases.
                GenerationRetirement.PinToRoot(installRoot, snapshotRoot, directoryLeases);
                if (!string.Equals(
                    GenerationFileIdentity.Capture(snapshot.RootPath),
                    snapshot.RootIdentity,
                    StringComparison.OrdinalIgnoreCase
                )) {
                    throw new InvalidDataException("REUSABLE_GENERATION_DIRECTORY_CHANGED");
                }
                // Only directories strictly below the package root match. The package directory
                // itself has no trailing '/' and is skipped.
                foreach (string directory in snapshot.CopyDirectories()) {
                    if (directory.StartsWith(prefix, StringComparison.Ordinal)) {
                        string child = directory.Substring(prefix.Length);
                        directoryLeases.Add(GenerationFileIdentity.OpenPinnedDirectory(
                            GenerationPath.UnderRoot(snapshotRoot, child)
                        ));
                        directories.Add(child);
                    }
                }
                List<Dictionary<string, object>> snapshotFiles = snapshot.CopyFiles();
                for (int index = 0; index < snapshotFiles.Count; index++) {
                    Dictionary<string, object> row = snapshotFiles[index];
                    string relativePath = GenerationJson.String(row, "relativePath", true);
                    if (!relativePath.StartsWith(prefix, StringComparison.Ordinal)) {
                        continue;
                    }
                    string child = relativePath.Substring(prefix.Length);
                    // Each file is identified again on disk and compared, ignoring case, with the
                    // identity recorded when the snapshot was taken. Any difference throws
                    // REUSABLE_PACKAGE_FILE_CHANGED.
                    if (!string.Equals(
                        GenerationFileIdentity.CaptureImmutableFile(
                            GenerationPath.UnderRoot(snapshotRoot, child)
                        ),
                        GenerationJson.String(row, "fileIdentity", true),
                        StringComparison.OrdinalIgnoreCase
                    )) {
                        throw new InvalidDataException("REUSABLE_PACKAGE_FILE_CHANGED");
                    }
                    // Stores the snapshot row index, which equals the lease index, so
                    // MatchesZipShape and GetFile can reach the leased stream directly.
                    files.Add(child, index);
                }
            }
            catch {
                // Releases the handles opened so far, then rethrows; the snapshot itself is left
                // open.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns false rather than throwing unless two things hold: the directory set equals the
        /// zip's exactly, and every zip file exists here with the same byte count as its leased
        /// stream. Only lengths are compared, not content. Example: matching names, but one file is
        /// 10 bytes on disk and 12 bytes in the zip, gives false.
        /// </summary>
        internal bool MatchesZipShape(
            HashSet<string> zipDirectories,
            Dictionary<string, long> zipFiles
        ) {
            if (!directories.SetEquals(zipDirectories) || files.Count != zipFiles.Count) {
                return false;
            }
            foreach (KeyValuePair<string, long> zipFile in zipFiles) {
                int index;
                if (!files.TryGetValue(zipFile.Key, out index) ||
                    snapshot.FileLease(index).Length != zipFile.Value) {
                    return false;
                }
            }
            return true;
        }

        internal FileStream GetFile(string path) {
            // path may use either slash direction. An unknown path throws KeyNotFoundException
            // from the dictionary indexer.
            FileStream stream = snapshot.FileLease(files[path.Replace('\\', '/')]);
            // The stream is shared with the snapshot and any earlier reader, so it is rewound
            // before being handed out.
            stream.Position = 0L;
            return stream;
        }

        /// <summary>
        /// Checks a scanned copy of this package against the snapshot rows: the same directory set
        /// and file count, and for each copied file the same byte count and sha256. The sha256
        /// comparison is ordinal, so hash letter case must match. Throws on the first difference
        /// found.
        /// </summary>
        internal void RequireCopiedTree(
            List<string> actualDirectories,
            List<Dictionary<string, object>> actualFiles
        ) {
            if (!directories.SetEquals(actualDirectories) || files.Count != actualFiles.Count) {
                throw new InvalidDataException("REUSED_PACKAGE_COPY_DIRECTORY_CHANGED");
            }
            List<Dictionary<string, object>> snapshotFiles = snapshot.CopyFiles();
            foreach (Dictionary<string, object> actual in actualFiles) {
                string relativePath = GenerationJson.String(actual, "relativePath", true);
                int snapshotIndex;
                // bytes are compared with object.Equals, so both rows must box the same numeric
                // type. Rows from ScanFiles hold long.
                if (!files.TryGetValue(relativePath, out snapshotIndex) ||
                    !object.Equals(
                        actual["bytes"],
                        snapshotFiles[snapshotIndex]["bytes"]
                    ) ||
                    !string.Equals(
                        (string)actual["sha256"],
                        (string)snapshotFiles[snapshotIndex]["sha256"],
                        StringComparison.Ordinal
                    )) {
                    throw new InvalidDataException(
                        "REUSED_PACKAGE_COPY_FILE_CHANGED:" + relativePath
                    );
                }
            }
        }

        /// <summary>
        /// Releases only this package's directory handles, newest first. It then clears the list,
        /// so a second call does nothing.
        /// </summary>
        public void Dispose() {
            for (int index = directoryLeases.Count - 1; index >= 0; index--) {
                directoryLeases[index].Dispose();
            }
            directoryLeases.Clear();
        }
    }

    /// <summary>
    /// Captures without leases: rows and hashes only, with no open streams. The result cannot be
    /// used with OpenPackage or RequireSnapshotCurrent.
    /// </summary>
    public static Snapshot Capture(string root, Action<string> observer, string phase) {
        return Capture(root, observer, phase, false);
    }

    /// <summary>
    /// Captures with one open stream per file, kept in the snapshot until it is disposed.
    /// </summary>
    public static Snapshot CaptureLeased(string root, Action<string> observer, string phase) {
        return Capture(root, observer, phase, true);
    }

    private static Snapshot Capture(
        string root,
        Action<string> observer,
        string phase,
        bool retainLeases
    ) {
        // Trailing backslashes are trimmed so that RootPath matches the form RequireSnapshotRoot
        // compares against.
        string rootPath = Path.GetFullPath(root).TrimEnd('\\');
        // Root identity is taken before and after both scans. A difference means the root was
        // replaced during scanning, and the capture fails.
        string rootIdentity = GenerationFileIdentity.Capture(rootPath);
        List<FileStream> leases = retainLeases ? new List<FileStream>() : null;
        try {
            List<string> directories = ScanDirectories(rootPath, observer, phase);
            List<Dictionary<string, object>> files = ScanFiles(rootPath, observer, phase, leases);
            if (!string.Equals(rootIdentity, GenerationFileIdentity.Capture(rootPath), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("GENERATION_TREE_ROOT_IDENTITY_CHANGED");
            }
            return new Snapshot(rootPath, rootIdentity, directories, files, leases);
        }
        catch {
            if (leases != null) {
                foreach (FileStream lease in leases) {
                    lease.Dispose();
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Returns one package's directories and file rows as {directories, files}, with paths relative
    /// to the package root. A component attached for unpackTo supplies its own copies. Otherwise
    /// the snapshot's rows under the package prefix are copied with the prefix cut off, matching
    /// the prefix while ignoring case. Example: unpackTo 'runtime' turns 'runtime/lib/x.dll' into
    /// 'lib/x.dll' and drops 'main/a.dll'.
    /// </summary>
    public static Dictionary<string, object> ProjectPackageIdentity(
        Snapshot snapshot,
        string generationRoot,
        string unpackTo
    ) {
        snapshot.RequireLeased();
        RequireSnapshotRoot(snapshot, generationRoot);
        string prefix = GenerationPath.Relative(unpackTo).Replace('\\', '/') + "/";
        Snapshot component = snapshot.FindComponent(unpackTo);
        if (component != null) {
            return new Dictionary<string, object> {
                { "directories", component.CopyDirectories() },
                { "files", component.CopyFiles() }
            };
        }
        string packageRoot = GenerationPath.UnderRoot(generationRoot, unpackTo);
        // Checked only on the non-component path. A missing package folder throws rather than
        // giving an empty result.
        if (!Directory.Exists(packageRoot)) {
            throw new DirectoryNotFoundException("GENERATION_TREE_MISSING:" + packageRoot);
        }
        List<string> directories = new List<string>();
        foreach (string directory in snapshot.CopyDirectories()) {
            if (directory.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                string child = directory.Substring(prefix.Length);
                if (child.Length > 0) {
                    directories.Add(child);
                }
            }
        }
        List<Dictionary<string, object>> files = new List<Dictionary<string, object>>();
        foreach (Dictionary<string, object> file in snapshot.CopyFiles()) {
            string relative = Convert.ToString(
                file["relativePath"],
                CultureInfo.InvariantCulture
            );
            if (!relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }
            Dictionary<string, object> copy = new Dictionary<string, object>(file);
            copy["relativePath"] = relative.Substring(prefix.Length);
            files.Add(copy);
        }
        return new Dictionary<string, object> {
            { "directories", directories },
            { "files", files }
        };
    }

    /// <summary>
    /// Proves that a leased snapshot still matches disk, and throws InvalidDataException if it does
    /// not. It checks components first, then root identity, the directory list and the file
    /// metadata rows. Root identity is checked once more at the end, so a root swapped during the
    /// rescan is caught. Content is not hashed again: a changed file is detected only through its
    /// byte count and file identity.
    /// </summary>
    public static void RequireSnapshotCurrent(
        Snapshot snapshot,
        Action<string> observer,
        string phase
    ) {
        snapshot.RequireLeased();
        snapshot.RequireComponentsCurrent(observer, phase);
        string rootPath = snapshot.RootPath;
        string rootIdentity = snapshot.RootIdentity;
        // Copies are taken before any rescan, so the expected values come only from the snapshot.
        List<string> directories = snapshot.CopyDirectories();
        List<Dictionary<string, object>> files = snapshot.CopyFiles();
        RequireSnapshotRoot(snapshot, rootPath);
        if (!string.Equals(
            rootIdentity,
            GenerationFileIdentity.Capture(rootPath),
            StringComparison.OrdinalIgnoreCase
        )) {
            throw new InvalidDataException("GENERATION_TREE_ROOT_IDENTITY_CHANGED");
        }
        // Both lists are ordinal-sorted relative paths, so equal canonical JSON means the same
        // directory set.
        List<string> currentDirectories = ScanDirectories(rootPath, observer, phase);
        if (!string.Equals(
            GenerationJson.Canonical(directories),
            GenerationJson.Canonical(currentDirectories),
            StringComparison.Ordinal
        )) {
            throw new InvalidDataException("GENERATION_TREE_SNAPSHOT_DIRECTORY_CHANGED");
        }
        // ScanFileMetadata returns rows in the same enumeration order as ScanFiles, with only
        // bytes, fileIdentity and relativePath. The expected rows below are cut down to those
        // three keys so the two canonical texts can be compared.
        List<Dictionary<string, object>> currentFiles = ScanFileMetadata(rootPath, observer, phase);
        List<Dictionary<string, object>> expectedFiles = new List<Dictionary<string, object>>();
        foreach (Dictionary<string, object> file in files) {
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["bytes"] = file["bytes"];
            row["fileIdentity"] = file["fileIdentity"];
            row["relativePath"] = file["relativePath"];
            expectedFiles.Add(row);
        }
        if (!string.Equals(
            GenerationJson.Canonical(expectedFiles),
            GenerationJson.Canonical(currentFiles),
            StringComparison.Ordinal
        )) {
            throw new InvalidDataException("GENERATION_TREE_SNAPSHOT_FILE_SET_CHANGED");
        }
        if (!string.Equals(
            rootIdentity,
            GenerationFileIdentity.Capture(rootPath),
            StringComparison.OrdinalIgnoreCase
        )) {
            throw new InvalidDataException("GENERATION_TREE_ROOT_IDENTITY_CHANGED");
        }
    }

    /// <summary>
    /// Works like ScanFiles but without hashing or leases. For each file it captures the identity,
    /// reads the length, and captures the identity again. If the two identities differ it throws
    /// GENERATION_TREE_SNAPSHOT_FILE_IDENTITY_CHANGED. Rows come back in EnumerateFiles order
    /// because each worker writes to its own index.
    /// </summary>
    internal static List<Dictionary<string, object>> ScanFileMetadata(
        string root,
        Action<string> observer,
        string phase
    ) {
        List<string> filePaths = EnumerateFiles(root, observer, phase);
        int count = filePaths.Count;
        if (count == 0) {
            return new List<Dictionary<string, object>>();
        }
        if (count == 1) {
            string file = filePaths[0];
            if (observer != null) {
                observer(phase);
            }
            string identity = GenerationFileIdentity.CaptureImmutableFile(file);
            long length = new FileInfo(file).Length;
            if (!string.Equals(
                identity,
                GenerationFileIdentity.CaptureImmutableFile(file),
                StringComparison.OrdinalIgnoreCase
            )) {
                throw new InvalidDataException(
                    "GENERATION_TREE_SNAPSHOT_FILE_IDENTITY_CHANGED:" + file
                );
            }
            Dictionary<string, object> single = new Dictionary<string, object>();
            single["bytes"] = length;
            single["fileIdentity"] = identity;
            single["relativePath"] = Relative(root, file).Replace('\\', '/');
            return new List<Dictionary<string, object>>(new Dictionary<string, object>[] { single });
        }
        Dictionary<string, object>[] rows = new Dictionary<string, object>[count];
        object observerLock = new object();
        Exception firstError = null;
        Action<string> safeObserver = observer == null ? null : delegate(string observedPhase) {
            if (Volatile.Read(ref firstError) != null) {
                throw new OperationCanceledException();
            }
            lock (observerLock) {
                observer(observedPhase);
            }
        };
        ParallelOptions options = new ParallelOptions();
        // Takes ProcessorCount clamped to the range 2 to 8, then caps it at the file count.
        // Example: 16 processors and 100 files give 8; 1 processor gives 2; 3 files give 3.
        options.MaxDegreeOfParallelism = Math.Min(
            count,
            Math.Max(2, Math.Min(8, Environment.ProcessorCount))
        );
        Parallel.For(0, count, options, delegate(int i, ParallelLoopState state) {
            if (Volatile.Read(ref firstError) != null) {
                state.Stop();
                return;
            }
            try {
                string file = filePaths[i];
                if (safeObserver != null) {
                    safeObserver(phase);
                }
                string identity = GenerationFileIdentity.CaptureImmutableFile(file);
                long length = new FileInfo(file).Length;
                if (!string.Equals(
                    identity,
                    GenerationFileIdentity.CaptureImmutableFile(file),
                    StringComparison.OrdinalIgnoreCase
                )) {
                    throw new InvalidDataException(
                        "GENERATION_TREE_SNAPSHOT_FILE_IDENTITY_CHANGED:" + file
                    );
                }
                Dictionary<string, object> row = new Dictionary<string, object>();
                row["bytes"] = length;
                row["fileIdentity"] = identity;
                row["relativePath"] = Relative(root, file).Replace('\\', '/');
                rows[i] = row;
            }
            catch (Exception error) {
                // The first error wins, as in ScanFiles. Cancellations raised by safeObserver
                // never replace it.
                Interlocked.CompareExchange(ref firstError, error, null);
                state.Stop();
            }
        });
        if (firstError != null) {
            ExceptionDispatchInfo.Capture(firstError).Throw();
        }
        return new List<Dictionary<string, object>>(rows);
    }

    /// <summary>
    /// Throws ArgumentNullException for a null snapshot. Also throws InvalidDataException unless
    /// expectedRoot, made absolute and trimmed of trailing backslashes, equals the snapshot root
    /// ignoring case.
    /// </summary>
    private static void RequireSnapshotRoot(Snapshot snapshot, string expectedRoot) {
        if (snapshot == null) {
            throw new ArgumentNullException("snapshot");
        }
        string fullRoot = Path.GetFullPath(expectedRoot).TrimEnd('\\');
        if (!string.Equals(
            snapshot.RootPath,
            fullRoot,
            StringComparison.OrdinalIgnoreCase
        )) {
            throw new InvalidDataException("GENERATION_TREE_SNAPSHOT_ROOT_MISMATCH");
        }
    }

    /// <summary>
    /// Builds the hashed manifest body without a launcher or component references.
    /// </summary>
    public static Dictionary<string, object> BuildBase(
        List<GenerationPackagePlan> packages,
        List<string> directories,
        List<Dictionary<string, object>> files
    ) {
        return BuildBase(packages, directories, files, null, null);
    }

    /// <summary>
    /// Assembles the hashed part of the manifest: packages sorted by id, directories, optional
    /// componentRefs, file rows, an optional launcher, and fixed recordKind and schemaVersion
    /// values. Seal and Verify both call this, so any change to its keys or normalization changes
    /// every generation id and makes existing manifests fail verification.
    /// </summary>
    private static Dictionary<string, object> BuildBase(
        List<GenerationPackagePlan> packages,
        List<string> directories,
        List<Dictionary<string, object>> files,
        GenerationLauncherArtifact launcher,
        Dictionary<string, GenerationComponentReference> references = null
    ) {
        List<GenerationPackagePlan> ordered = new List<GenerationPackagePlan>(packages);
        // Sorting a copy by id makes the row order independent of the caller's list order. A null
        // id sorts as empty.
        ordered.Sort(delegate(GenerationPackagePlan left, GenerationPackagePlan right) {
            return StringComparer.Ordinal.Compare(left.Id ?? "", right.Id ?? "");
        });
        List<Dictionary<string, object>> packageRows = new List<Dictionary<string, object>>();
        foreach (GenerationPackagePlan package in ordered) {
            Dictionary<string, object> row = new Dictionary<string, object>();
            // Hash and kind are lowercased and null fields become empty strings, so packages that
            // differ only in these spellings give the same manifest.
            row["archiveSha256"] = (package.ArchiveSha256 ?? "").ToLowerInvariant();
            row["id"] = package.Id ?? "";
            row["kind"] = (package.Kind ?? "").ToLowerInvariant();
            row["unpackTo"] = GenerationPath.Relative(package.UnpackTo).Replace('\\', '/');
            row["version"] = package.Version ?? "";
            packageRows.Add(row);
        }
        Dictionary<string, object> manifest = new Dictionary<string, object>();
        manifest["directories"] = directories;
        // componentRefs appears only when references exist, so a manifest without references
        // hashes as if the key did not exist.
        if (references != null && references.Count > 0) {
            List<string> referenceIds = new List<string>(references.Keys);
            referenceIds.Sort(StringComparer.Ordinal);
            List<Dictionary<string, object>> referenceRows =
                new List<Dictionary<string, object>>();
            foreach (string referenceId in referenceIds) {
                referenceRows.Add(references[referenceId].ManifestRow());
            }
            manifest["componentRefs"] = referenceRows;
        }
        // Rows keep bytes, relativePath and sha256. fileIdentity is left out, so the manifest
        // depends only on paths and content.
        List<Dictionary<string, object>> fileRows = new List<Dictionary<string, object>>();
        foreach (Dictionary<string, object> file in files) {
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["bytes"] = file["bytes"];
            row["relativePath"] = file["relativePath"];
            row["sha256"] = file["sha256"];
            fileRows.Add(row);
        }
        manifest["files"] = fileRows;
        if (launcher != null) {
            manifest["launcher"] = GenerationLauncherCandidate.ManifestValue(launcher);
        }
        manifest["packages"] = packageRows;
        manifest["recordKind"] = "immutable_generation_tree";
        manifest["schemaVersion"] = 1;
        return manifest;
    }

    public static GenerationPublication Seal(
        string candidateRoot,
        List<GenerationPackagePlan> packages
    ) {
        return Seal(candidateRoot, packages, null, "publish-precommit");
    }

    public static GenerationPublication SealWithLauncher(
        string candidateRoot,
        List<GenerationPackagePlan> packages,
        GenerationLauncherArtifact launcher
    ) {
        return SealWithLauncher(candidateRoot, packages, launcher, null, "publish-precommit");
    }

    /// <summary>
    /// Checks preconditions and captures a leased snapshot, writes the manifest from it, then
    /// rescans against the still-open snapshot. The using block closes every lease whether sealing
    /// succeeds or fails.
    /// </summary>
    public static GenerationPublication SealWithLauncher(
        string candidateRoot,
        List<GenerationPackagePlan> packages,
        GenerationLauncherArtifact launcher,
        Action<string> observer,
        string phase
    ) {
        using (Snapshot snapshot = CaptureLeasedForSealWithLauncher(
            candidateRoot,
            packages,
            launcher,
            observer,
            phase,
            null)) {
            GenerationPublication result = SealCore(candidateRoot, packages, snapshot, launcher, null);
            // Runs after the manifest is written. File enumeration skips the new manifest, and the
            // directory scan lists only folders, so the manifest does not count as a change.
            RequireSnapshotCurrent(snapshot, observer, phase);
            return result;
        }
    }

    /// <summary>
    /// Same sequence as the SealWithLauncher overload above, but with no launcher.
    /// </summary>
    public static GenerationPublication Seal(
        string candidateRoot,
        List<GenerationPackagePlan> packages,
        Action<string> observer,
        string phase
    ) {
        using (Snapshot snapshot = CaptureLeasedForSeal(
            candidateRoot,
            packages,
            observer,
            phase)) {
            GenerationPublication result = Seal(candidateRoot, packages, snapshot);
            RequireSnapshotCurrent(snapshot, observer, phase);
            return result;
        }
    }

    /// <summary>
    /// Checks the package list and the top-level layout before capturing, so a wrongly shaped tree
    /// fails before any file is hashed.
    /// </summary>
    public static Snapshot CaptureLeasedForSeal(
        string candidateRoot,
        List<GenerationPackagePlan> packages,
        Action<string> observer,
        string phase
    ) {
        RequireSealPreconditions(candidateRoot, packages);
        return CaptureLeased(candidateRoot, observer, phase);
    }

    public static Snapshot CaptureLeasedForSealWithLauncher(
        string candidateRoot,
        List<GenerationPackagePlan> packages,
        GenerationLauncherArtifact launcher,
        Action<string> observer,
        string phase,
        Dictionary<string, GenerationComponentReference> references = null
    ) {
        RequireSealPreconditions(candidateRoot, packages, launcher, references);
        return CaptureLeased(candidateRoot, observer, phase);
    }

    public static GenerationPublication Seal(
        string candidateRoot,
        List<GenerationPackagePlan> packages,
        Snapshot snapshot
    ) {
        return SealCore(candidateRoot, packages, snapshot, null, null);
    }

    public static GenerationPublication SealWithLauncher(
        string candidateRoot,
        List<GenerationPackagePlan> packages,
        Snapshot snapshot,
        GenerationLauncherArtifact launcher,
        Dictionary<string, GenerationComponentReference> references = null
    ) {
        return SealCore(candidateRoot, packages, snapshot, launcher, references);
    }

    /// <summary>
    /// Writes the manifest for a leased snapshot of candidateRoot. Preconditions are checked again
    /// because the snapshot may come from a separate capture call, and the snapshot must have been
    /// taken of this root. The generation id is 'sha256-' followed by the hash of the canonical
    /// base manifest. The written file adds that id, the same hash as canonicalManifestSha256, and
    /// treeIdentitySha256, which is the hash of the canonical files array alone.
    /// </summary>
    private static GenerationPublication SealCore(
        string candidateRoot,
        List<GenerationPackagePlan> packages,
        Snapshot snapshot,
        GenerationLauncherArtifact launcher,
        Dictionary<string, GenerationComponentReference> references = null
    ) {
        snapshot.RequireLeased();
        RequireSealPreconditions(candidateRoot, packages, launcher, references);
        RequireSnapshotRoot(snapshot, candidateRoot);
        List<string> directories = snapshot.CopyDirectories();
        List<Dictionary<string, object>> files = snapshot.CopyFiles();
        // A tree with no files cannot be sealed.
        if (files.Count == 0) {
            throw new InvalidDataException("GENERATION_TREE_EMPTY");
        }
        Dictionary<string, object> manifest = BuildBase(
            packages,
            directories,
            files,
            launcher,
            references
        );
        string canonicalManifestHash = GenerationHash.Text(GenerationJson.Canonical(manifest));
        string generationId = "sha256-" + canonicalManifestHash;
        // The three keys added here are not part of the hashed base. That lets Verify rebuild the
        // base from disk and recompute the same id.
        Dictionary<string, object> final = new Dictionary<string, object>(manifest);
        final["canonicalManifestSha256"] = canonicalManifestHash;
        final["generationId"] = generationId;
        final["treeIdentitySha256"] = GenerationHash.Text(GenerationJson.Canonical(manifest["files"]));
        string finalText = GenerationJson.Canonical(final);
        string manifestPath = Path.Combine(candidateRoot, ManifestFileName);
        // Writes the canonical text exactly as built. Verify depends on this when it rejects any
        // manifest whose text differs from its own canonical form.
        GenerationDurableFile.CreateNewText(manifestPath, finalText);
        GenerationPublication result = new GenerationPublication();
        result.GenerationId = generationId;
        result.ManifestPath = manifestPath;
        // Hashes the full written text, including the added keys, not just the base.
        result.ManifestSha256 = GenerationHash.Text(finalText);
        if (launcher != null) {
            result.LauncherRelativePath = launcher.RelativePath;
            result.LauncherSha256 = launcher.Sha256;
            result.LauncherIdentity = launcher.Identity;
        }
        return result;
    }

    private static void RequireSealPreconditions(
        string candidateRoot,
        List<GenerationPackagePlan> packages
    ) {
        RequireSealPreconditions(candidateRoot, packages, null, null);
    }

    /// <summary>
    /// Requires every package to pass the scope check, and exactly one package each of kind app,
    /// runtime and images, compared ignoring case. The root must hold exactly the expected
    /// top-level folders and no manifest yet. With a launcher, the launcher artifact must also pass
    /// its check.
    /// </summary>
    private static void RequireSealPreconditions(
        string candidateRoot,
        List<GenerationPackagePlan> packages,
        GenerationLauncherArtifact launcher,
        Dictionary<string, GenerationComponentReference> references = null
    ) {
        foreach (GenerationPackagePlan package in packages) {
            GenerationPath.RequirePackageScope(package);
        }
        RequireExactlyOne(packages, "app");
        RequireExactlyOne(packages, "runtime");
        RequireExactlyOne(packages, "images");
        RequireExactTopLevel(candidateRoot, launcher != null, false, packages, references);
        if (launcher != null) {
            GenerationLauncherCandidate.RequireArtifact(candidateRoot, launcher);
        }
    }

    /// <summary>
    /// Defaults to no observer and the phase label 'publish-precommit'; leases are not kept.
    /// </summary>
    public static GenerationPublication Verify(
        string generationRoot,
        string expectedGenerationId,
        string expectedManifestSha256,
        bool verifyEveryFile
    ) {
        return Verify(
            generationRoot,
            expectedGenerationId,
            expectedManifestSha256,
            verifyEveryFile,
            null,
            "publish-precommit"
        );
    }

    public static GenerationPublication Verify(
        string generationRoot,
        string expectedGenerationId,
        string expectedManifestSha256,
        bool verifyEveryFile,
        Action<string> observer,
        string phase
    ) {
        return Verify(
            generationRoot,
            expectedGenerationId,
            expectedManifestSha256,
            verifyEveryFile,
            observer,
            phase,
            false
        );
    }

    /// <summary>
    /// Always verifies every file and keeps the leased snapshot on the returned publication's
    /// TreeSnapshot. The caller then owns that snapshot.
    /// </summary>
    public static GenerationPublication VerifyLeased(
        string generationRoot,
        string expectedGenerationId,
        string expectedManifestSha256,
        Action<string> observer,
        string phase
    ) {
        return Verify(
            generationRoot,
            expectedGenerationId,
            expectedManifestSha256,
            true,
            observer,
            phase,
            true
        );
    }

    /// <summary>
    /// Same as Verify, except that the manifest must carry a launcher.
    /// </summary>
    public static GenerationPublication VerifyWithLauncher(
        string generationRoot,
        string expectedGenerationId,
        string expectedManifestSha256,
        bool verifyEveryFile
    ) {
        return Verify(
            generationRoot,
            expectedGenerationId,
            expectedManifestSha256,
            verifyEveryFile,
            null,
            "publish-precommit",
            false,
            true
        );
    }

    public static GenerationPublication VerifyWithLauncher(
        string generationRoot,
        string expectedGenerationId,
        string expectedManifestSha256,
        bool verifyEveryFile,
        Action<string> observer,
        string phase
    ) {
        return Verify(
            generationRoot,
            expectedGenerationId,
            expectedManifestSha256,
            verifyEveryFile,
            observer,
            phase,
            false,
            true
        );
    }

    /// <summary>
    /// Full verification with leases kept, and a launcher required.
    /// </summary>
    public static GenerationPublication VerifyLeasedWithLauncher(
        string generationRoot,
        string expectedGenerationId,
        string expectedManifestSha256,
        Action<string> observer,
        string phase
    ) {
        return Verify(
            generationRoot,
            expectedGenerationId,
            expectedManifestSha256,
            true,
            observer,
            phase,
            true,
            true
        );
    }

    private static GenerationPublication Verify(
        string generationRoot,
        string expectedGenerationId,
        string expectedManifestSha256,
        bool verifyEveryFile,
        Action<string> observer,
        string phase,
        bool retainLeases
    ) {
        return Verify(
            generationRoot,
            expectedGenerationId,
            expectedManifestSha256,
            verifyEveryFile,
            observer,
            phase,
            retainLeases,
            false
        );
    }

    /// <summary>
    /// Checks a published generation against its manifest. The manifest must exist, parse, and
    /// equal its own canonical form exactly. It must also match the expected id and manifest hash
    /// when those are given; null or empty values skip each check. With verifyEveryFile, the tree
    /// is rescanned and hashed, and the rebuilt base must reproduce the recorded id, digests, file
    /// rows and directories. Component references are then captured or resolved.
    /// </summary>
    private static GenerationPublication Verify(
        string generationRoot,
        string expectedGenerationId,
        string expectedManifestSha256,
        bool verifyEveryFile,
        Action<string> observer,
        string phase,
        bool retainLeases,
        bool requireLauncher
    ) {
        string manifestPath = Path.Combine(generationRoot, ManifestFileName);
        if (!File.Exists(manifestPath)) {
            throw new InvalidDataException("GENERATION_MANIFEST_MISSING");
        }
        // The returned identity is not used; the call serves only as a check on the manifest file.
        GenerationFileIdentity.CaptureImmutableFile(manifestPath);
        string rawManifest = File.ReadAllText(manifestPath, new UTF8Encoding(false));
        Dictionary<string, object> manifest = GenerationJson.ParseObject(rawManifest);
        // Any text that is not exactly the canonical serialization of its own content is rejected.
        // This guarantees that the hash of rawManifest is a hash of canonical text, as it was at
        // sealing.
        if (!string.Equals(rawManifest, GenerationJson.Canonical(manifest), StringComparison.Ordinal)) {
            throw new InvalidDataException("GENERATION_MANIFEST_NONCANONICAL");
        }
        string generationId = GenerationJson.String(manifest, "generationId", true);
        if (!string.IsNullOrEmpty(expectedGenerationId) &&
            !string.Equals(generationId, expectedGenerationId, StringComparison.Ordinal)) {
            throw new InvalidDataException("GENERATION_ID_MISMATCH");
        }
        string actualManifestHash = GenerationHash.Text(rawManifest);
        // The manifest hash comparison ignores letter case; the id comparison above does not.
        if (!string.IsNullOrEmpty(expectedManifestSha256) &&
            !string.Equals(actualManifestHash, expectedManifestSha256, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("GENERATION_MANIFEST_SHA_MISMATCH");
        }
        GenerationLauncherArtifact launcher = GenerationLauncherCandidate
            .FromManifest(generationRoot, manifest, requireLauncher);
        // Packages are parsed only when component references or a full rebuild need them.
        // Otherwise the list is null, and RequireExactTopLevel reads it only when references
        // exist.
        List<GenerationPackagePlan> manifestPackages = manifest.ContainsKey("componentRefs")
                || verifyEveryFile
            ? ParsePackages(GenerationJson.Array(manifest, "packages"))
            : null;
        Dictionary<string, GenerationComponentReference> references = GenerationComponentReferences
            .Read(manifest, manifestPackages, generationId);
        // A manifest with component references must also carry a launcher.
        if (references.Count > 0 && launcher == null) {
            throw new InvalidDataException("GENERATION_COMPONENT_REFERENCE_LAUNCHER_REQUIRED");
        }
        // allowManifest is true because the sealed manifest now sits at the root.
        RequireExactTopLevel(generationRoot, launcher != null, true, manifestPackages, references);
        Snapshot snapshot = null;
        // Derived only when references exist; referenced components are resolved from this root.
        string owningRoot = references.Count == 0 ? null
            : GenerationComponentReferences.RootFromVersion(generationRoot, generationId);
        try {
            if (verifyEveryFile) {
                // A leased capture is used when the caller keeps the snapshot, or when components
                // will be attached to it.
                snapshot = retainLeases || references.Count > 0
                    ? CaptureLeased(generationRoot, observer, phase)
                    : Capture(generationRoot, observer, phase);
                List<string> directories = snapshot.CopyDirectories();
                List<Dictionary<string, object>> files = snapshot.CopyFiles();
                Dictionary<string, object> rebuilt = BuildBase(
                    manifestPackages,
                    directories,
                    files,
                    launcher,
                    references
                );
                string rebuiltCanonical = GenerationJson.Canonical(rebuilt);
                string rebuiltHash = GenerationHash.Text(rebuiltCanonical);
                // The rebuilt base must hash to both the recorded generation id and
                // canonicalManifestSha256. Both comparisons are case-sensitive.
                if (!string.Equals("sha256-" + rebuiltHash, generationId, StringComparison.Ordinal) ||
                    !string.Equals(rebuiltHash, GenerationJson.String(manifest, "canonicalManifestSha256", true), StringComparison.Ordinal)) {
                    throw new InvalidDataException("GENERATION_TREE_DIGEST_MISMATCH");
                }
                // The digest check ties the disk to the recorded id. The next three checks tie the
                // manifest's own files, directories and treeIdentitySha256 values to the disk, so
                // a manifest edited while keeping its id still fails.
                string manifestFiles = GenerationJson.Canonical(GenerationJson.Array(manifest, "files"));
                string currentFiles = GenerationJson.Canonical(rebuilt["files"]);
                if (!string.Equals(manifestFiles, currentFiles, StringComparison.Ordinal)) {
                    throw new InvalidDataException("GENERATION_TREE_CONTENT_MISMATCH");
                }
                if (!string.Equals(GenerationJson.Canonical(GenerationJson.Array(manifest, "directories")), GenerationJson.Canonical(directories), StringComparison.Ordinal)) {
                    throw new InvalidDataException("GENERATION_TREE_DIRECTORY_MISMATCH");
                }
                // treeIdentitySha256 is the hash of the canonical files array, compared ignoring
                // case.
                if (!string.Equals(GenerationJson.String(manifest, "treeIdentitySha256", true), GenerationHash.Text(currentFiles), StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("GENERATION_TREE_IDENTITY_DIGEST_MISMATCH");
                }
            }
            // Only packages named in references are visited. With a full check, each referenced
            // component is captured and attached to the snapshot under its unpackTo path, where
            // OpenPackage and ProjectPackageIdentity find it. Otherwise the component is only
            // resolved, and the result is discarded.
            if (references.Count > 0) {
                foreach (GenerationPackagePlan package in manifestPackages) {
                    GenerationComponentReference reference;
                    if (!references.TryGetValue(package.Id, out reference)) {
                        continue;
                    }
                    if (verifyEveryFile) {
                        snapshot.AddComponent(
                            package.UnpackTo,
                            GenerationComponentReferences.Capture(
                                owningRoot,
                                package,
                                reference,
                                observer,
                                phase
                            )
                        );
                    } else {
                        Dictionary<string, object> unused;
                        GenerationComponentReferences.Resolve(
                            owningRoot,
                            package,
                            reference,
                            out unused
                        );
                    }
                }
            }
            // When leases are not kept, the snapshot and its attached components are closed here,
            // and TreeSnapshot ends up null.
            if (!retainLeases && snapshot != null) {
                snapshot.Dispose();
                snapshot = null;
            }
            GenerationPublication publication = new GenerationPublication();
            publication.GenerationId = generationId;
            publication.GenerationDirectory = generationRoot;
            publication.ManifestPath = manifestPath;
            publication.ManifestSha256 = actualManifestHash;
            if (launcher != null) {
                publication.LauncherRelativePath = launcher.RelativePath;
                publication.LauncherSha256 = launcher.Sha256;
                publication.LauncherIdentity = launcher.Identity;
            }
            // Ownership of the snapshot passes to the publication. It is null unless leases were
            // kept.
            publication.TreeSnapshot = snapshot;
            // Null when the manifest has no componentRefs and no full check was run.
            publication.VerifiedPackages = manifestPackages;
            publication.ComponentReferences = references;
            return publication;
        }
        catch {
            // Any failure closes the snapshot and its components, so no stream outlives the call.
            if (snapshot != null) {
                snapshot.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Looks up a file's recorded sha256 in the manifest by path, ignoring case and slash
    /// direction, and returns an empty string when no row matches. Unlike Verify, it does not check
    /// the manifest's canonical form or hash, and it skips rows that are not objects.
    /// </summary>
    public static string FindRecordedFileSha(string generationRoot, string relativePath) {
        string raw = File.ReadAllText(Path.Combine(generationRoot, ManifestFileName), Encoding.UTF8);
        Dictionary<string, object> manifest = GenerationJson.ParseObject(raw);
        string expected = GenerationPath.Relative(relativePath).Replace('\\', '/');
        foreach (object value in GenerationJson.Array(manifest, "files")) {
            Dictionary<string, object> row = value as Dictionary<string, object>;
            if (row != null && string.Equals(
                GenerationJson.String(row, "relativePath", true),
                expected,
                StringComparison.OrdinalIgnoreCase)) {
                    return GenerationJson.String(row, "sha256", true);
            }
        }
        return "";
    }

    /// <summary>
    /// Turns manifest package rows into plans. id, kind and unpackTo are required, while
    /// archiveSha256 and version may be absent. A row that is not an object throws
    /// GENERATION_PACKAGE_ROW_INVALID, and each plan must pass the package scope check.
    /// </summary>
    public static List<GenerationPackagePlan> ParsePackages(object[] rows) {
        List<GenerationPackagePlan> packages = new List<GenerationPackagePlan>();
        foreach (object value in rows) {
            Dictionary<string, object> row = value as Dictionary<string, object>;
            if (row == null) {
                throw new InvalidDataException("GENERATION_PACKAGE_ROW_INVALID");
            }
            GenerationPackagePlan package = new GenerationPackagePlan();
            package.ArchiveSha256 = GenerationJson.String(row, "archiveSha256", false);
            package.Id = GenerationJson.String(row, "id", true);
            package.Kind = GenerationJson.String(row, "kind", true);
            package.UnpackTo = GenerationJson.String(row, "unpackTo", true);
            package.Version = GenerationJson.String(row, "version", false);
            GenerationPath.RequirePackageScope(package);
            packages.Add(package);
        }
        return packages;
    }

    /// <summary>
    /// Returns path relative to root with backslash separators, comparing prefixes while ignoring
    /// case. Root itself and anything outside it throw TREE_ENTRY_OUTSIDE_ROOT, because the
    /// appended backslash must match too. Example: root 'C:\g\v1' with path 'C:\g\v1\main\a.dll'
    /// gives 'main\a.dll', while 'C:\g\v10\x' throws.
    /// </summary>
    private static string Relative(string root, string path) {
        string fullRoot = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        string fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("TREE_ENTRY_OUTSIDE_ROOT");
        }
        return fullPath.Substring(fullRoot.Length);
    }

    /// <summary>
    /// Counts the packages whose kind equals kind, ignoring case, and throws unless the count is
    /// exactly one. Example: two runtime packages give GENERATION_PACKAGE_CARDINALITY:runtime:2.
    /// </summary>
    private static void RequireExactlyOne(
        List<GenerationPackagePlan> packages,
        string kind
    ) {
        int count = 0;
        foreach (GenerationPackagePlan package in packages) {
            if (string.Equals(package.Kind, kind, StringComparison.OrdinalIgnoreCase)) {
                count++;
            }
        }
        if (count != 1) {
            throw new InvalidDataException(
                "GENERATION_PACKAGE_CARDINALITY:" + kind + ":" + count
            );
        }
    }

    /// <summary>
    /// Requires root's direct entries to be exactly the folders main, runtime and images, plus
    /// launcher when required. The manifest file is also allowed when allowManifest is set. For
    /// packages carried as component references, the package's kind is removed from the required
    /// set. Names are compared ignoring case. An extra entry, or an expected name that is not a
    /// folder, throws GENERATION_UNEXPECTED_TOP_LEVEL.
    /// </summary>
    private static void RequireExactTopLevel(
        string root,
        bool requireLauncher,
        bool allowManifest,
        List<GenerationPackagePlan> packages,
        Dictionary<string, GenerationComponentReference> references
    ) {
        HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        expected.Add("main");
        expected.Add("runtime");
        expected.Add("images");
        if (requireLauncher) {
            expected.Add("launcher");
        }
        if (references != null && references.Count > 0) {
            foreach (GenerationPackagePlan package in packages) {
                if (references.ContainsKey(package.Id)) {
                    expected.Remove(package.Kind);
                }
            }
        }
        foreach (string entry in Directory.GetFileSystemEntries(root)) {
            string name = Path.GetFileName(entry);
            if (allowManifest && string.Equals(
                name,
                ManifestFileName,
                StringComparison.OrdinalIgnoreCase)) {
                    // The manifest must be a plain file; a directory or reparse point with that
                    // name is rejected.
                    if (Directory.Exists(entry) ||
                        (File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) {
                        throw new InvalidDataException(
                            "GENERATION_UNEXPECTED_TOP_LEVEL:" + name
                        );
                    }
                    GenerationFileIdentity.CaptureImmutableFile(entry);
                }
            else if (!expected.Remove(name) || !Directory.Exists(entry)) {
                throw new InvalidDataException(
                    "GENERATION_UNEXPECTED_TOP_LEVEL:" + name
                );
            }
        }
        // Names are removed from expected as they are matched, so whatever remains is missing.
        // Example: a root holding only main and runtime throws
        // GENERATION_REQUIRED_TOP_LEVEL_MISSING:images.
        if (expected.Count != 0) {
            throw new InvalidDataException(
                "GENERATION_REQUIRED_TOP_LEVEL_MISSING:" +
                string.Join(",", new List<string>(expected).ToArray())
            );
        }
    }

    /// <summary>
    /// Rejects any path with a segment ending in '.99part', ignoring case, so a tree containing
    /// such entries cannot be scanned. The path is split on backslashes after passing through
    /// GenerationPath.Relative.
    /// </summary>
    private static void RequireSafeTreeEntry(string relative) {
        foreach (string segment in GenerationPath.Relative(relative).Split('\\')) {
            if (segment.EndsWith(".99part", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("PARTIAL_FILE_FORBIDDEN:" + relative);
            }
        }
    }

}
