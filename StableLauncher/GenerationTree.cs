/*
 * Seals a directory tree as an immutable generation and later checks it against its manifest, and
 * guards a root with an exclusive lease. The scans walk the tree with an explicit stack and reject
 * reparse points and path components ending in the partial suffix. Each file is recorded with its
 * size, identity capture and SHA-256. Seal validates the package list and the top-level layout,
 * then hashes canonical JSON of the sorted packages, directories and files to derive the
 * generation id, and writes the manifest as a new file. Verify re-reads that manifest and can
 * rescan the tree to re-derive every digest. GenerationRootLease pairs a named mutex with an
 * exclusively opened lock file, and the two inspection classes are plain result holders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

internal static class GenerationTree
{
    /// <summary>
    /// Both scans skip this file name at any depth, case-insensitively, so the tree digest comes
    /// out the same before and after Seal writes the manifest into the root.
    /// </summary>
    public const string ManifestFileName = "generation-manifest.json";

    /// <summary>
    /// Returns every directory under root as a forward-slash relative path, in ordinal order. It
    /// rejects a reparse point anywhere in the tree, including root itself. It also rejects two
    /// entries whose relative paths differ only in case, such as "main/A" and "main/a", because
    /// every entry, file or directory, is recorded in a case-insensitive map.
    /// </summary>
    public static List<string> ScanDirectories(string root)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("GENERATION_TREE_MISSING:" + root);
        string full = Path.GetFullPath(root);
        List<string> directories = new List<string>();
        Stack<string> stack = new Stack<string>();
        stack.Push(full);
        Dictionary<string, string> foldedPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (stack.Count > 0)
        {
            string current = stack.Pop();
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("REPARSE_POINT_FORBIDDEN:" + current);
            string[] entries = Directory.GetFileSystemEntries(current);
            // Entries are pushed in reverse sorted order so they pop in ascending order. The final
            // Sort decides the output order anyway.
            Array.Sort(entries, StringComparer.Ordinal);
            for (int i = entries.Length - 1; i >= 0; i--)
            {
                string entry = entries[i];
                string relativePath = Relative(root, entry).Replace('\\', '/');
                RequireSafeTreeEntry(relativePath);
                string existingPath;
                if (foldedPaths.TryGetValue(relativePath, out existingPath) && !String.Equals(existingPath, relativePath, StringComparison.Ordinal))
                    throw new InvalidDataException("CASE_COLLISION_FORBIDDEN:" + existingPath + ":" + relativePath);
                // The map keeps the first spelling seen, so a later spelling that differs only in
                // case fails the ordinal comparison above.
                foldedPaths[relativePath] = relativePath;
                FileAttributes attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("REPARSE_POINT_FORBIDDEN:" + entry);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    directories.Add(relativePath);
                    stack.Push(entry);
                }
            }
        }
        directories.Sort(StringComparer.Ordinal);
        return directories;
    }

    /// <summary>
    /// Lists every file except the manifest, ordered by ordinal comparison of relative paths,
    /// regardless of traversal order. Each row holds the byte length, the identity capture, the
    /// forward-slash relative path and the file's SHA-256. An empty tree gives an empty list, which
    /// Seal treats as an error.
    /// </summary>
    public static List<Dictionary<string, object>> ScanFiles(string root)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("GENERATION_TREE_MISSING:" + root);
        List<string> paths = new List<string>();
        Stack<string> stack = new Stack<string>();
        stack.Push(Path.GetFullPath(root));
        while (stack.Count > 0)
        {
            string current = stack.Pop();
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("REPARSE_POINT_FORBIDDEN:" + current);
            string[] entries = Directory.GetFileSystemEntries(current);
            Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
            for (int i = entries.Length - 1; i >= 0; i--)
            {
                RequireSafeTreeEntry(Relative(root, entries[i]).Replace('\\', '/'));
                FileAttributes attributes = File.GetAttributes(entries[i]);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("REPARSE_POINT_FORBIDDEN:" + entries[i]);
                if ((attributes & FileAttributes.Directory) != 0) stack.Push(entries[i]);
                else if (!String.Equals(Path.GetFileName(entries[i]), ManifestFileName, StringComparison.OrdinalIgnoreCase)) paths.Add(entries[i]);
            }
        }
        // Sorting by relative path rather than by full path keeps the order independent of where
        // the root sits on disk.
        paths.Sort(delegate(string a, string b) { return StringComparer.Ordinal.Compare(Relative(root, a), Relative(root, b)); });
        List<Dictionary<string, object>> files = new List<Dictionary<string, object>>();
        foreach (string path in paths)
        {
            FileInfo info = new FileInfo(path);
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["bytes"] = info.Length;
            row["fileIdentity"] = GenerationFileIdentity.CaptureImmutableFile(path);
            row["relativePath"] = Relative(root, path).Replace('\\', '/');
            row["sha256"] = GenerationHash.File(path);
            files.Add(row);
        }
        return files;
    }

    /// <summary>
    /// Builds the hashed part of the manifest. Packages are copied and sorted by id, with null id
    /// and version treated as empty and archive hash and kind lower-cased. File rows drop
    /// fileIdentity, so the digest depends only on size, path and content hash. The input package
    /// list is left unsorted.
    /// </summary>
    public static Dictionary<string, object> BuildBase(List<GenerationPackagePlan> packages, List<string> directories, List<Dictionary<string, object>> files)
    {
        List<GenerationPackagePlan> sortedPackages = new List<GenerationPackagePlan>(packages);
        sortedPackages.Sort(delegate(GenerationPackagePlan a, GenerationPackagePlan b) { return StringComparer.Ordinal.Compare(a.Id ?? "", b.Id ?? ""); });
        List<Dictionary<string, object>> packageRows = new List<Dictionary<string, object>>();
        foreach (GenerationPackagePlan package in sortedPackages)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["archiveSha256"] = (package.ArchiveSha256 ?? "").ToLowerInvariant();
            row["id"] = package.Id ?? "";
            row["kind"] = (package.Kind ?? "").ToLowerInvariant();
            row["unpackTo"] = GenerationPath.Relative(package.UnpackTo).Replace('\\', '/');
            row["version"] = package.Version ?? "";
            packageRows.Add(row);
        }
        Dictionary<string, object> tree = new Dictionary<string, object>();
        tree["directories"] = directories;
        List<Dictionary<string, object>> canonicalFiles = new List<Dictionary<string, object>>();
        foreach (Dictionary<string, object> file in files)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["bytes"] = file["bytes"];
            row["relativePath"] = file["relativePath"];
            row["sha256"] = file["sha256"];
            canonicalFiles.Add(row);
        }
        tree["files"] = canonicalFiles;
        tree["packages"] = packageRows;
        tree["recordKind"] = "immutable_generation_tree";
        tree["schemaVersion"] = 1;
        return tree;
    }

    /// <summary>
    /// Runs a scope check on every package and requires exactly one app, runtime and images
    /// package, then exactly the main, runtime and images top-level directories. Only after that
    /// does it scan the tree. The generation id is "sha256-" plus the hash of the canonical base.
    /// The written manifest adds that hash, the id and a hash of the file list alone, so the
    /// returned ManifestSha256 is the hash of the full text, a different value from the id.
    /// </summary>
    public static GenerationPublication Seal(string candidateRoot, List<GenerationPackagePlan> packages)
    {
        foreach (GenerationPackagePlan package in packages) GenerationPath.RequirePackageScope(package);
        RequireExactlyOne(packages, "app");
        RequireExactlyOne(packages, "runtime");
        RequireExactlyOne(packages, "images");
        // A second Seal on a root that already holds a manifest fails here, because the manifest
        // file is not one of the three allowed top-level names.
        RequireExactTopLevel(candidateRoot);
        List<string> directories = ScanDirectories(candidateRoot);
        List<Dictionary<string, object>> files = ScanFiles(candidateRoot);
        if (files.Count == 0) throw new InvalidDataException("GENERATION_TREE_EMPTY");
        Dictionary<string, object> treeBase = BuildBase(packages, directories, files);
        string manifestSha = GenerationHash.Text(GenerationJson.Canonical(treeBase));
        string generationId = "sha256-" + manifestSha;
        Dictionary<string, object> final = new Dictionary<string, object>(treeBase);
        final["canonicalManifestSha256"] = manifestSha;
        final["generationId"] = generationId;
        final["treeIdentitySha256"] = GenerationHash.Text(GenerationJson.Canonical(treeBase["files"]));
        string manifestPath = Path.Combine(candidateRoot, ManifestFileName);
        string manifestText = GenerationJson.Canonical(final);
        // The manifest is created as a new file, so Seal does not overwrite one written in the
        // meantime.
        GenerationDurableFile.CreateNewText(manifestPath, manifestText);
        return new GenerationPublication { GenerationId = generationId, ManifestPath = manifestPath, ManifestSha256 = GenerationHash.Text(manifestText) };
    }

    /// <summary>
    /// An empty or null expected id or manifest hash skips that comparison. The id comparison is
    /// ordinal, while the manifest hash comparison ignores case. With verifyEveryFile false, only
    /// the manifest itself is checked and the tree is not read. GenerationDirectory is filled here,
    /// while Seal leaves it unset.
    /// </summary>
    public static GenerationPublication Verify(string generationRoot, string expectedGenerationId, string expectedManifestSha256, bool verifyEveryFile)
    {
        string manifestPath = Path.Combine(generationRoot, ManifestFileName);
        if (!File.Exists(manifestPath)) throw new InvalidDataException("GENERATION_MANIFEST_MISSING");
        // The result is discarded, so this call is made only for the checks it performs on the
        // manifest file.
        GenerationFileIdentity.CaptureImmutableFile(manifestPath);
        string text = File.ReadAllText(manifestPath, new UTF8Encoding(false));
        Dictionary<string, object> manifest = GenerationJson.ParseObject(text);
        // The stored text must match its own canonical re-serialization exactly, so any change in
        // whitespace, key order or number formatting is rejected before any field is trusted.
        if (!String.Equals(text, GenerationJson.Canonical(manifest), StringComparison.Ordinal)) throw new InvalidDataException("GENERATION_MANIFEST_NONCANONICAL");
        string generationId = GenerationJson.String(manifest, "generationId", true);
        if (!String.IsNullOrEmpty(expectedGenerationId) && !String.Equals(generationId, expectedGenerationId, StringComparison.Ordinal)) throw new InvalidDataException("GENERATION_ID_MISMATCH");
        string manifestSha = GenerationHash.Text(text);
        if (!String.IsNullOrEmpty(expectedManifestSha256) && !String.Equals(manifestSha, expectedManifestSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("GENERATION_MANIFEST_SHA_MISMATCH");
        if (verifyEveryFile)
        {
            // Package rows are rebuilt from the manifest, so the recomputed digest matches only if
            // both the stored packages and the live tree agree with what was sealed.
            List<GenerationPackagePlan> plans = ParsePackages(GenerationJson.Array(manifest, "packages"));
            List<string> directories = ScanDirectories(generationRoot);
            List<Dictionary<string, object>> files = ScanFiles(generationRoot);
            Dictionary<string, object> treeBase = BuildBase(plans, directories, files);
            string computedManifestSha = GenerationHash.Text(GenerationJson.Canonical(treeBase));
            if (!String.Equals("sha256-" + computedManifestSha, generationId, StringComparison.Ordinal) ||
                !String.Equals(computedManifestSha, GenerationJson.String(manifest, "canonicalManifestSha256", true), StringComparison.Ordinal))
                throw new InvalidDataException("GENERATION_TREE_DIGEST_MISMATCH");
            string recordedFiles = GenerationJson.Canonical(GenerationJson.Array(manifest, "files"));
            string actualFiles = GenerationJson.Canonical(treeBase["files"]);
            if (!String.Equals(recordedFiles, actualFiles, StringComparison.Ordinal)) throw new InvalidDataException("GENERATION_TREE_CONTENT_MISMATCH");
            if (!String.Equals(GenerationJson.Canonical(GenerationJson.Array(manifest, "directories")), GenerationJson.Canonical(directories), StringComparison.Ordinal))
                throw new InvalidDataException("GENERATION_TREE_DIRECTORY_MISMATCH");
            if (!String.Equals(GenerationJson.String(manifest, "treeIdentitySha256", true), GenerationHash.Text(actualFiles), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("GENERATION_TREE_IDENTITY_DIGEST_MISMATCH");
        }
        GenerationPublication proof = new GenerationPublication();
        proof.GenerationId = generationId;
        proof.GenerationDirectory = generationRoot;
        proof.ManifestPath = manifestPath;
        proof.ManifestSha256 = manifestSha;
        return proof;
    }

    /// <summary>
    /// Reads the manifest without the canonical or identity checks Verify applies and returns the
    /// first file row whose path matches case-insensitively. It returns an empty string when no row
    /// matches.
    /// </summary>
    public static string FindRecordedFileSha(string generationRoot, string relativePath)
    {
        Dictionary<string, object> manifest = GenerationJson.ParseObject(File.ReadAllText(Path.Combine(generationRoot, ManifestFileName), Encoding.UTF8));
        string requested = GenerationPath.Relative(relativePath).Replace('\\', '/');
        foreach (object rowObject in GenerationJson.Array(manifest, "files"))
        {
            Dictionary<string, object> row = rowObject as Dictionary<string, object>;
            if (row != null && String.Equals(GenerationJson.String(row, "relativePath", true), requested, StringComparison.OrdinalIgnoreCase))
                return GenerationJson.String(row, "sha256", true);
        }
        return "";
    }

    /// <summary>
    /// Rejects any row that is not a JSON object. The lookups pass false for archiveSha256 and
    /// version and true for id, kind and unpackTo. Each package passes the same scope check Seal
    /// applies.
    /// </summary>
    public static List<GenerationPackagePlan> ParsePackages(object[] rows)
    {
        List<GenerationPackagePlan> packages = new List<GenerationPackagePlan>();
        foreach (object item in rows)
        {
            Dictionary<string, object> row = item as Dictionary<string, object>;
            if (row == null) throw new InvalidDataException("GENERATION_PACKAGE_ROW_INVALID");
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
    /// Converts a path to one relative to root using backslashes, matching the prefix
    /// case-insensitively. For example, root "C:\gen" and path "C:\gen\main\a.dll" give
    /// "main\a.dll". A path outside root throws.
    /// </summary>
    private static string Relative(string root, string path)
    {
        string rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        string fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("TREE_ENTRY_OUTSIDE_ROOT");
        return fullPath.Substring(rootFull.Length);
    }

    /// <summary>
    /// Counts kinds case-insensitively, and a null kind is not counted. Two runtime packages fail
    /// with "GENERATION_PACKAGE_CARDINALITY:runtime:2", and none fails with count 0.
    /// </summary>
    private static void RequireExactlyOne(List<GenerationPackagePlan> packages, string kind)
    {
        int count = 0;
        foreach (GenerationPackagePlan package in packages) if (String.Equals(package.Kind, kind, StringComparison.OrdinalIgnoreCase)) count++;
        if (count != 1) throw new InvalidDataException("GENERATION_PACKAGE_CARDINALITY:" + kind + ":" + count.ToString());
    }

    /// <summary>
    /// Each entry must remove a distinct expected name and must be a directory. A file named
    /// "main", any extra name, or a second entry matching a name already removed is rejected. Names
    /// left over are reported together as missing.
    /// </summary>
    private static void RequireExactTopLevel(string root)
    {
        HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        expected.Add("main");
        expected.Add("runtime");
        expected.Add("images");
        foreach (string entry in Directory.GetFileSystemEntries(root))
        {
            string name = Path.GetFileName(entry);
            if (!expected.Remove(name) || !Directory.Exists(entry)) throw new InvalidDataException("GENERATION_UNEXPECTED_TOP_LEVEL:" + name);
        }
        if (expected.Count != 0)
        {
            List<string> missing = new List<string>(expected);
            throw new InvalidDataException("GENERATION_REQUIRED_TOP_LEVEL_MISSING:" + String.Join(",", missing.ToArray()));
        }
    }

    /// <summary>
    /// Checks each backslash-separated component of the normalized path, so a partial suffix on a
    /// directory also rejects everything beneath it.
    /// </summary>
    private static void RequireSafeTreeEntry(string relative)
    {
        foreach (string component in GenerationPath.Relative(relative).Split('\\'))
            if (component.EndsWith(".99part", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("PARTIAL_FILE_FORBIDDEN:" + relative);
    }
}

/// <summary>
/// Holds a per-root mutex and an exclusive lock file handle until disposed. The mutex stops a
/// second holder, in another process or on another thread, and the FileShare.None handle stops any
/// other open of the lock file.
/// </summary>
internal sealed class GenerationRootLease : IDisposable
{
    /// <summary>
    /// The mutex is owned by the thread that acquired it, so Dispose must run on that thread for
    /// ReleaseMutex to succeed.
    /// </summary>
    private readonly Mutex mutex;
    private readonly FileStream lockStream;
    /// <summary>
    /// Makes Dispose idempotent, so a second call releases nothing twice.
    /// </summary>
    private bool disposed;
    private GenerationRootLease(Mutex mutex, FileStream lockStream)
    {
        this.mutex = mutex;
        this.lockStream = lockStream;
    }

    /// <summary>
    /// Builds the mutex name from an upper-cased full path with the trailing backslash trimmed,
    /// except for a volume root such as "C:\". That way "c:\Gen\" and "C:\gen" map to the same
    /// name. The wait has zero timeout, so a busy root fails at once instead of blocking. Any
    /// failure after the mutex is entered releases and disposes it before rethrowing.
    /// </summary>
    public static GenerationRootLease Acquire(string root)
    {
        string fullRoot = Path.GetFullPath(root);
        if (!String.Equals(fullRoot, Path.GetPathRoot(fullRoot), StringComparison.OrdinalIgnoreCase)) fullRoot = fullRoot.TrimEnd('\\');
        string normalized = fullRoot.ToUpperInvariant();
        string name = "Global\\99SimulatorTransaction-" + GenerationHash.Text(normalized).Substring(0, 24);
        Mutex rootMutex = new Mutex(false, name);
        bool entered = false;
        try
        {
            try { entered = rootMutex.WaitOne(0, false); }
            catch (AbandonedMutexException) { entered = true; }
            if (!entered) throw new InvalidOperationException("TRANSACTION_BUSY:MUTEX");
            string volumeRoot = Path.GetPathRoot(fullRoot);
            string volumeRelative = fullRoot.Substring(volumeRoot.Length).TrimStart('\\');
            if (volumeRelative.Length > 0) GenerationPath.RequireOwnedPlainDirectory(volumeRoot, volumeRelative, true);
            else GenerationPath.RequirePlainDirectory(volumeRoot);
            string installDirectory = GenerationPath.RequireOwnedPlainDirectory(fullRoot, "install", true);
            string lockFile = GenerationPath.UnderRoot(fullRoot, "install/transaction.lock");
            GenerationPath.RequirePlainDirectory(installDirectory);
            FileStream stream;
            try
            {
                if (GenerationPath.RequirePlainFileOrAbsent(lockFile))
                {
                    GenerationPath.RequirePlainDirectory(installDirectory);
                    // An existing lock file is opened read-only but unshared. Its contents are not
                    // read or changed, and Dispose does not delete it.
                    stream = new FileStream(lockFile, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.None);
                }
                else
                {
                    GenerationPath.RequirePlainDirectory(installDirectory);
                    GenerationPath.RequireAbsentPath(installDirectory, "transaction.lock");
                    // CreateNew with WriteThrough fails if another process created the file first.
                    // The process id is then written and flushed to disk.
                    stream = new FileStream(lockFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough);
                    GenerationFileIdentity.RequireSingleLinkRegularFileHandle(stream, "transaction.lock");
                    byte[] content = new UTF8Encoding(false).GetBytes(System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
                    stream.Write(content, 0, content.Length);
                    stream.Flush(true);
                }
            }
            catch (IOException) { throw new InvalidOperationException("TRANSACTION_BUSY:LOCK_FILE"); }
            return new GenerationRootLease(rootMutex, stream);
        }
        catch
        {
            if (entered)
            {
                try { rootMutex.ReleaseMutex(); } catch { }
            }
            rootMutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Closes the lock file first and releases the mutex last, so another caller cannot take the
    /// mutex while the file is still held. Release errors are ignored so Dispose does not throw.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { lockStream.Dispose(); }
        finally
        {
            try { mutex.ReleaseMutex(); } catch { }
            mutex.Dispose();
        }
    }
}

/// <summary>
/// Holds the outcome of examining one attempt directory. The flags, code and last receipt fields
/// are set by the code that fills it, and Receipts starts empty and is never replaced.
/// </summary>
internal sealed class GenerationAttemptInspection
{
    public string AttemptId;
    public string Directory;
    public bool Corrupt;
    public bool Structural;
    public bool Retryable;
    public bool Terminal;
    public string Code;
    public int LastSeq;
    public string LastState;
    public string LastReceiptSha256;
    public Dictionary<string, object> LastReceipt;
    public string PendingReceiptPath;
    public string PendingReceiptIdentity;
    public readonly List<Dictionary<string, object>> Receipts = new List<Dictionary<string, object>>();
}

/// <summary>
/// Holds the outcome of examining a transaction namespace. Attempts starts empty and is filled in
/// place by the code that builds the result.
/// </summary>
internal sealed class GenerationTransactionNamespaceInspection
{
    public bool Exists;
    public bool Corrupt;
    public bool Retryable;
    public string Code;
    public readonly List<string> Attempts = new List<string>();
}
