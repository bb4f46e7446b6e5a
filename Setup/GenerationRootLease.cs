/*
 * Serializes work on one generation root across processes by pairing a named global mutex, keyed
 * by a hash of the normalized, upper-cased root path, with an exclusively opened
 * install/transaction.lock file. GenerationRootLease.Acquire takes the mutex first, then checks
 * the root and install directories and opens or creates the lock file; on any failure it releases
 * the mutex before rethrowing. Dispose closes the file before releasing the mutex, and RequireHeld
 * confirms a lease is still live and belongs to a given root.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

internal sealed class GenerationRootMutex : IDisposable {
    private readonly Mutex mutex;
    private bool disposed;
    private GenerationRootMutex(Mutex value) { mutex = value; }
    public static GenerationRootMutex Acquire(string root) { return Acquire(root, 0); }
    public static GenerationRootMutex Acquire(string root, int timeoutMilliseconds) {
        string normalized = Path.GetFullPath(root);
        // A trailing backslash is trimmed except on a bare volume root, so "C:\data\" and
        // "C:\data" yield one mutex while "C:\" keeps its separator.
        if (!String.Equals(normalized, Path.GetPathRoot(normalized), StringComparison.OrdinalIgnoreCase)) normalized = normalized.TrimEnd('\\');
        string folded = normalized.ToUpperInvariant();
        // The Global\ prefix makes the name visible across sessions, so every process locking the
        // same root contends for one mutex.
        string mutexName = "Global\\99SimulatorTransaction-" + GenerationHash.Text(folded).Substring(0, 24);
        Mutex value = new Mutex(false, mutexName);
        bool held = false;
        try {
            // A timeout of 0 tries once without waiting; an abandoned mutex, whose previous owner
            // exited while holding it, counts as acquired.
            try { held = value.WaitOne(timeoutMilliseconds, false); }
            catch (AbandonedMutexException) { held = true; }
            if (!held) throw new InvalidOperationException("TRANSACTION_BUSY:MUTEX");
            return new GenerationRootMutex(value);
        } catch { value.Dispose(); throw; }
    }
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        // ReleaseMutex throws when the calling thread does not own the mutex; the error is
        // swallowed so the handle is still disposed.
        try { mutex.ReleaseMutex(); } catch { }
        mutex.Dispose();
    }
}

internal sealed class GenerationRootLease : IDisposable {
    private readonly string root;
    private readonly GenerationRootMutex rootMutex;
    private readonly FileStream lockStream;
    private bool disposed;
    private GenerationRootLease(string rootValue, GenerationRootMutex rootMutex, FileStream lockStream) {
        root = rootValue; this.rootMutex = rootMutex; this.lockStream = lockStream;
    }
    public static GenerationRootLease Acquire(string root) { return Acquire(root, 0); }
    public static GenerationRootLease Acquire(string root, int mutexTimeoutMilliseconds) {
        string normalized = Path.GetFullPath(root);
        if (!String.Equals(normalized, Path.GetPathRoot(normalized), StringComparison.OrdinalIgnoreCase)) normalized = normalized.TrimEnd('\\');
        // The mutex is taken before any file checks, so two processes cannot race to create the
        // lock file.
        GenerationRootMutex processMutex = GenerationRootMutex.Acquire(normalized, mutexTimeoutMilliseconds);
        try {
            string volume = Path.GetPathRoot(normalized);
            string relative = normalized.Substring(volume.Length).TrimStart('\\');
            if (relative.Length > 0) GenerationPath.RequireOwnedPlainDirectory(volume, relative, true);
            else GenerationPath.RequirePlainDirectory(volume);
            string install = GenerationPath.RequireOwnedPlainDirectory(normalized, "install", true);
            string lockPath = GenerationPath.UnderRoot(normalized, "install/transaction.lock");
            GenerationPath.RequirePlainDirectory(install);
            FileStream stream;
            try {
                if (GenerationPath.RequirePlainFileOrAbsent(lockPath)) {
                    GenerationPath.RequirePlainDirectory(install);
                    // An existing lock file is opened with FileShare.None, so a second open while
                    // it is held fails with IOException.
                    stream = new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.None);
                } else {
                    GenerationPath.RequirePlainDirectory(install);
                    GenerationPath.RequireAbsentPath(install, "transaction.lock");
                    // CreateNew fails rather than reusing a file that appears after the absence
                    // check; the owner's process id is then written and flushed to disk.
                    stream = new FileStream(lockPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough);
                    GenerationFileIdentity.RequireSingleLinkRegularFileHandle(stream, "transaction.lock");
                    byte[] owner = new UTF8Encoding(false).GetBytes(Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
                    stream.Write(owner, 0, owner.Length); stream.Flush(true);
                }
            } catch (IOException) { throw new InvalidOperationException("TRANSACTION_BUSY:LOCK_FILE"); }
            return new GenerationRootLease(normalized, processMutex, stream);
        } catch { processMutex.Dispose(); throw; }
    }
    internal void RequireHeld(string expectedRoot) {
        if (disposed) throw new ObjectDisposedException("GenerationRootLease");
        if (!String.Equals(GenerationPath.NormalizeRoot(root), GenerationPath.NormalizeRoot(expectedRoot), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("GENERATION_ROOT_LEASE_MISMATCH");
    }
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        // The finally block releases the mutex even if closing the lock file throws.
        try { lockStream.Dispose(); } finally { rootMutex.Dispose(); }
    }
}
