/*
 * Computes Windows file identities and enforces them. An identity is a string built from the
 * volume serial, the 64-bit file index and the hard-link count of an open handle, and the class
 * uses it to pin, hide, rename and delete files and directories only while the object on disk is
 * still the one the caller recorded. Each check opens a handle without following reparse points
 * and compares its identity with the expected value before any change is made through that same
 * handle. Deletions set the delete disposition on the verified handle, optionally inside a
 * CreateTransaction transaction that also rejects extra data streams and can report freed bytes
 * and allocation to a RetirementDiskUsage tracker. Renames send a rename request relative to a
 * held destination-directory handle, so the object moved is the one that was checked.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Identity strings here have the form serial:index:links. Every comparison of them ignores case
/// except the one in RequireArchiveHandleIdentity, which is exact.
/// </summary>
internal static class GenerationFileIdentity {
    /// <summary>
    /// Access, sharing, disposition and flag bits for CreateFile, plus attribute bits tested on
    /// returned information. OpenReparsePoint is part of every CreateFile and CreateFileTransacted
    /// call in the class, so a link is opened as itself rather than as its target.
    /// </summary>
    private const uint FileReadAttributes = 0x00000080;
    private const uint ShareReadWriteDelete = 0x00000007;
    private const uint OpenExisting = 3;
    private const uint BackupSemantics = 0x02000000;
    private const uint OpenReparsePoint = 0x00200000;
    private const uint ReparsePointAttribute = 0x00000400;
    private const uint DirectoryAttribute = 0x00000010;
    /// <summary>
    /// The last-error value that the stream enumeration and extent queries report when nothing more
    /// is left; it is treated as a normal end, not as a failure.
    /// </summary>
    private const int ErrorHandleEof = 38;

    /// <summary>
    /// Receives GetFileInformationByHandle output. The fields read are the attributes, volume
    /// serial, split file index, link count and split size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>
    /// Filled by FindFirstStreamW and FindNextStreamW; only StreamName and StreamSize are read, and
    /// names are compared against "::$DATA".
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Win32FindStreamData {
        public long StreamSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)]
        public string StreamName;
    }

    /// <summary>
    /// An offset and length pair, used both as the single query range and as the element type of
    /// the array of allocated ranges returned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileAllocatedRangeBuffer {
        public long FileOffset;
        public long Length;
    }

    /// <summary>
    /// Passed to SetFileInformationByHandle with only FileAttributes set; the zero timestamps leave
    /// the file times unchanged under that API.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileBasicInfo {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
    }

    /// <summary>
    /// Read with GetFileInformationByHandleEx; the two trailing bytes are boolean flags, where
    /// non-zero means true.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileStandardInfo {
        public long AllocationSize;
        public long EndOfFile;
        public uint NumberOfLinks;
        public byte DeletePending;
        public byte Directory;
    }

    /// <summary>
    /// Output of NtSetInformationFile; callers here only look at the returned status and never read
    /// this block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RuntimeLogIoStatusBlock {
        public IntPtr Status;
        public IntPtr Information;
    }

    private enum StreamInfoLevels {
        FindStreamInfoStandard = 0
    }

    /// <summary>
    /// Returns an invalid SafeFileHandle on failure, so every caller tests IsInvalid and reads the
    /// last error right away.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        SafeFileHandle handle,
        out ByHandleFileInformation information);

    /// <summary>
    /// Two overloads share this entry point: this one writes a FileBasicInfo, and the one further
    /// down writes a single long.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(
        SafeFileHandle file,
        int kind,
        ref FileBasicInfo information,
        uint size);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(
        SafeFileHandle file,
        int kind,
        out FileStandardInfo information,
        uint size);

    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationByHandleW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationByHandleW(
        SafeFileHandle file,
        IntPtr label,
        uint labelSize,
        out uint serial,
        out uint maxName,
        out uint flags,
        StringBuilder fileSystemName,
        uint nameSize);

    /// <summary>
    /// The three DeviceIoControl overloads differ only in buffer marshaling: a long input with byte
    /// output, no buffers at all, and a range query with a range-array output.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle file,
        uint control,
        ref long startingVcn,
        uint inputBytes,
        [Out] byte[] output,
        uint outputBytes,
        out uint returned,
        IntPtr overlapped);

    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle file,
        uint control,
        IntPtr input,
        uint inputBytes,
        IntPtr output,
        uint outputBytes,
        out uint returned,
        IntPtr overlapped);

    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle file,
        uint control,
        ref FileAllocatedRangeBuffer input,
        uint inputBytes,
        [Out] FileAllocatedRangeBuffer[] output,
        uint outputBytes,
        out uint returned,
        IntPtr overlapped);

    /// <summary>
    /// Returns false for a null or invalid handle without calling anything. Otherwise it issues a
    /// device control with no input or output buffers and returns whether that call succeeded.
    /// </summary>
    internal static bool TrySetSparseFile(SafeFileHandle handle) {
        if (handle == null || handle.IsInvalid) return false;
        uint returned;
        return DeviceIoControl(
            handle, 0x000900C4, IntPtr.Zero, 0, IntPtr.Zero, 0,
            out returned, IntPtr.Zero);
    }

    /// <summary>
    /// Returns an NTSTATUS where negative values are failures; RtlNtStatusToDosError is used only
    /// to build exception text.
    /// </summary>
    [DllImport("ntdll.dll", EntryPoint = "NtSetInformationFile")]
    private static extern int NtSetInformationFile(
        SafeFileHandle handle,
        out RuntimeLogIoStatusBlock ioStatus,
        IntPtr information,
        uint informationBytes,
        int informationClass);

    [DllImport("ntdll.dll", EntryPoint = "RtlNtStatusToDosError")]
    private static extern uint RtlNtStatusToDosError(int status);

    /// <summary>
    /// Returns InvalidHandleValue on failure rather than zero, so callers compare against that
    /// field.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "FindFirstStreamW", CharSet = CharSet.Unicode,
        SetLastError = true)]
    private static extern IntPtr FindFirstStreamW(
        string fileName,
        StreamInfoLevels infoLevel,
        out Win32FindStreamData findStreamData,
        uint flags);

    [DllImport("kernel32.dll", EntryPoint = "FindNextStreamW", CharSet = CharSet.Unicode,
        SetLastError = true)]
    private static extern bool FindNextStreamW(
        IntPtr findHandle,
        out Win32FindStreamData findStreamData);

    [DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true)]
    private static extern bool FindClose(IntPtr findHandle);

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(
        SafeFileHandle handle,
        int kind,
        ref long bytes,
        uint size);

    /// <summary>
    /// The transaction handle is wrapped in a SafeFileHandle so disposal closes it. A transaction
    /// that was never committed is rolled back when its last handle closes.
    /// </summary>
    [DllImport("ktmw32.dll", EntryPoint = "CreateTransaction",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateTransaction(
        IntPtr security,
        IntPtr unit,
        uint options,
        uint isolation,
        uint isolationFlags,
        uint timeout,
        string description);

    [DllImport("ktmw32.dll", EntryPoint = "CommitTransaction", SetLastError = true)]
    private static extern bool CommitTransaction(SafeFileHandle transaction);

    /// <summary>
    /// Opens a path inside the given transaction; changes made through the handle become visible to
    /// other openers only after commit.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileTransacted", CharSet = CharSet.Unicode,
        SetLastError = true)]
    private static extern SafeFileHandle CreateFileTransacted(
        string path,
        uint access,
        uint sharing,
        IntPtr security,
        uint disposition,
        uint flags,
        IntPtr template,
        SafeFileHandle transaction,
        IntPtr miniVersion,
        IntPtr extended);

    /// <summary>
    /// Sentinel returned by FindFirstStreamW when it fails.
    /// </summary>
    private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

    /// <summary>
    /// Sums the allocated bytes of a sparse file by walking allocated ranges from offset 0 to
    /// endOfFile, taking up to 64 ranges per call over at most 65536 calls. Returns 0 for an empty
    /// file, and null when the query fails or returns ranges out of order.
    /// </summary>
    private static long? MeasureSparseAllocatedBytes(SafeFileHandle file, long endOfFile) {
        const uint FsctlQueryAllocatedRanges = 0x000940CF;
        if (endOfFile <= 0) return 0;
        long allocated = 0, position = 0;
        // 64 ranges of 16 bytes give a 1024-byte output buffer. inputBytes is one range (16 bytes)
        // and also divides returned to give the range count.
        var ranges = new FileAllocatedRangeBuffer[64];
        var outputBytes = (uint)(ranges.Length * Marshal.SizeOf(typeof(FileAllocatedRangeBuffer)));
        var inputBytes = (uint)Marshal.SizeOf(typeof(FileAllocatedRangeBuffer));
        // Each pass asks for the rest of the file from position onward. Error 234 is accepted as a
        // filled buffer: the ranges received are added and the next pass starts after the last
        // one.
        for (int iteration = 0; iteration < 65536 && position < endOfFile; iteration++) {
            var query = new FileAllocatedRangeBuffer {
                FileOffset = position,
                Length = endOfFile - position
            };
            uint returned;
            var ok = DeviceIoControl(
                file,
                FsctlQueryAllocatedRanges,
                ref query,
                inputBytes,
                ranges,
                outputBytes,
                out returned,
                IntPtr.Zero);
            var error = ok ? 0 : Marshal.GetLastWin32Error();
            if (!ok && error != 234) return null;
            var count = (int)(returned / inputBytes);
            // Success with no ranges means nothing more is allocated. A 234 reply with no ranges
            // cannot advance, so the total is unknown.
            if (count == 0) {
                if (ok) break;
                return null;
            }
            // Ranges must be non-negative and start at or after the current position, which keeps
            // them ascending and non-overlapping. Example: end of file 100000, with ranges (0,
            // 4096) and (65536, 4096) returned by one successful call, gives 8192.
            for (int index = 0; index < count; index++) {
                if (ranges[index].Length < 0 || ranges[index].FileOffset < position) return null;
                allocated = allocated + ranges[index].Length;
                position = ranges[index].FileOffset + ranges[index].Length;
            }
            // A successful reply held every remaining range, so no further call is made.
            if (ok) break;
        }
        return allocated;
    }

    /// <summary>
    /// Estimates the disk allocation a retired file will free, or returns null when it cannot be
    /// relied on. Compressed or encrypted files, non-NTFS or read-only volumes, and multi-link,
    /// delete-pending or directory entries all give null.
    /// </summary>
    internal static long? MeasureRetiredAllocation(SafeFileHandle file, uint attributes) {
        const uint CompressedOrEncryptedAttributes = 0x00004800;
        const uint FilesystemIsRo = 0x00080000;
        const int FileStandardInfoClass = 1;
        const uint FileAttributeSparseFile = 0x00000200;
        const uint RetrievalPointersControlCode = 0x00090073;
        var fileSystem = new StringBuilder(32);
        uint serial, maximum, filesystemFlags;
        // The file-system name is read into a 32-character buffer and must equal "NTFS" exactly.
        if ((attributes & CompressedOrEncryptedAttributes) != 0
            || !GetVolumeInformationByHandleW(file, IntPtr.Zero, 0, out serial, out maximum,
                out filesystemFlags, fileSystem, (uint)fileSystem.Capacity)
            || fileSystem.ToString() != "NTFS"
            || (filesystemFlags & FilesystemIsRo) != 0) return null;
        FileStandardInfo standard;
        if (!GetFileInformationByHandleEx(
                file, FileStandardInfoClass, out standard,
                (uint)Marshal.SizeOf(typeof(FileStandardInfo)))
            || standard.AllocationSize < 0 || standard.NumberOfLinks != 1
            || standard.DeletePending != 0 || standard.Directory != 0) return null;
        // Sparse files are measured by summing their allocated ranges instead of trusting
        // AllocationSize.
        if ((attributes & FileAttributeSparseFile) != 0)
            return MeasureSparseAllocatedBytes(file, standard.EndOfFile);
        long start = 0;
        var information = new byte[32];
        uint returned;
        // Requests extent information from the first cluster into a 32-byte buffer. A partial
        // reply (234) is accepted because only the start of the buffer is inspected.
        if (!DeviceIoControl(
                file,
                RetrievalPointersControlCode,
                ref start,
                sizeof(long),
                information,
                (uint)information.Length,
                out returned,
                IntPtr.Zero)) {
            var error = Marshal.GetLastWin32Error();
            // ErrorHandleEof here means the file has no extents, so nothing is allocated and 0 is
            // returned.
            if (error == ErrorHandleEof) return 0;
            if (error != 234) return null;
        }
        // Requires a full 32-byte reply with a non-zero 32-bit value at offset 0, a non-negative
        // 64-bit value at offset 24 and a non-zero AllocationSize. Otherwise the allocation is
        // treated as unknown.
        if (returned < 32 || BitConverter.ToUInt32(information, 0) == 0
            || BitConverter.ToInt64(information, 24) < 0 || standard.AllocationSize == 0)
            return null;
        return standard.AllocationSize;
    }

    /// <summary>
    /// Captures the identity of a file or directory at path without the single-link rule.
    /// </summary>
    public static string Capture(string path) {
        return Capture(path, false);
    }

    public static string CaptureImmutableFile(string path) {
        return CaptureImmutableFile(path, "file-identity");
    }

    /// <summary>
    /// Wraps the immutable-file capture in optional timing. With diagnostics off it runs directly;
    /// with diagnostics on, the sample is recorded in finally even when the capture throws.
    /// </summary>
    internal static string CaptureImmutableFile(string path, string performanceScope) {
        var observer = InstallerPerformanceDiagnostics.Snapshot();
        if (observer == null) return CaptureImmutableFileCore(path);
        var started = InstallerPerformanceDiagnostics.Start(observer);
        try {
            return CaptureImmutableFileCore(path);
        } finally {
            InstallerPerformanceDiagnostics.Record(
                observer, performanceScope, "file-identity-sha", started, 1);
        }
    }

    /// <summary>
    /// The identity is captured under the single-link rule first. The file is then rejected if it
    /// has any stream besides the default data stream.
    /// </summary>
    private static string CaptureImmutableFileCore(string path) {
        var identity = Capture(path, true);
        RequireDefaultDataStreamOnly(path);
        return identity;
    }

    /// <summary>
    /// Builds the identity from an already open stream's handle, so it describes the object
    /// actually opened rather than whatever the path names now. Throws for reparse points,
    /// directories and any link count other than 1.
    /// </summary>
    public static string RequireSingleLinkRegularFileHandle(FileStream stream, string label) {
        if (stream == null) throw new ArgumentNullException("stream");
        ByHandleFileInformation information;
        if (!GetFileInformationByHandle(stream.SafeFileHandle, out information)) {
            throw new IOException("FILE_IDENTITY_READ_FAILED:"
                + label + ":" + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture));
        }
        if ((information.FileAttributes & ReparsePointAttribute) != 0
            || (information.FileAttributes & DirectoryAttribute) != 0
            || information.NumberOfLinks != 1) {
            throw new InvalidDataException("MUTABLE_FILE_HANDLE_NOT_SINGLE_LINK_REGULAR:" + label);
        }
        // Uses the same serial:index:links format as Capture, so the two results can be compared
        // directly.
        return information.VolumeSerialNumber.ToString("x8", CultureInfo.InvariantCulture) + ":"
            + information.FileIndexHigh.ToString("x8", CultureInfo.InvariantCulture)
            + information.FileIndexLow.ToString("x8", CultureInfo.InvariantCulture) + ":"
            + information.NumberOfLinks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Deletes without a byte check, stream guard or usage tracking, and treats a missing file as
    /// success.
    /// </summary>
    internal static bool DeleteOwnedFile(string path, string expectedIdentity) {
        return DeleteOwnedFile(path, expectedIdentity, null, true, null, null);
    }

    /// <summary>
    /// The file must exist with exactly expectedBytes; a missing file returns false. Passing a hash
    /// or a usage tracker turns on the transactional stream guard.
    /// </summary>
    internal static bool DeleteExistingOwnedFile(
        string path, string expectedIdentity, long expectedBytes, RetirementDiskUsage usage = null,
        string expectedSha256 = null) {
        return DeleteOwnedFile(path, expectedIdentity, expectedBytes, false, expectedSha256, usage);
    }

    /// <summary>
    /// Refuses to delete unless a non-empty hash is given, so the content is always checked before
    /// removal.
    /// </summary>
    internal static bool DeleteExistingRetiredFile(
        string path, string expectedIdentity, long expectedBytes, string expectedSha256,
        RetirementDiskUsage usage = null) {
        if (string.IsNullOrEmpty(expectedSha256)) return false;
        return DeleteOwnedFile(path, expectedIdentity, expectedBytes, false, expectedSha256, usage);
    }

    /// <summary>
    /// Returns false without touching disk when no identity is expected. With a hash or a usage
    /// tracker it pins the parent and opens a transaction when the volume supports one. Only when
    /// usage is tracked as well is a witness handle on the file opened before the transacted open.
    /// </summary>
    private static bool DeleteOwnedFile(
        string path, string expectedIdentity, long? expectedBytes, bool missingIsSuccess,
        string expectedSha256 = null, RetirementDiskUsage usage = null) {
        if (string.IsNullOrEmpty(expectedIdentity)) return false;
        var parent = GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(path));
        var requireStreamGuard = expectedSha256 != null || usage != null;
        // The pinned parent handle is held without delete sharing for the whole call, so other
        // openers asking for delete access to the parent are refused until the delete is done.
        using (var directory = requireStreamGuard ? OpenPinnedDirectory(parent) : null)
        using (var transaction = requireStreamGuard ? OpenStreamGuard(directory) : null)
        using (var witness = requireStreamGuard && transaction != null && usage != null
            ? CreateFile(
                path,
                FileReadAttributes,
                ShareReadWriteDelete,
                IntPtr.Zero,
                OpenExisting,
                OpenReparsePoint,
                IntPtr.Zero)
            : null) {
            return DeletePinnedFile(
                path, expectedIdentity, expectedBytes, missingIsSuccess, expectedSha256, usage,
                transaction, witness);
        }
    }

    /// <summary>
    /// Returns null when the volume does not report transaction support, which makes
    /// DeletePinnedFile use a plain CreateFile. A missing library or entry point, a failed volume
    /// query or a failed CreateTransaction all throw RetirementStreamGuardUnavailable.
    /// </summary>
    private static SafeFileHandle OpenStreamGuard(SafeFileHandle parent) {
        const uint FilesystemSupportsTransactions = 0x00200000;
        try {
            var fileSystem = new StringBuilder(32);
            uint serial, maximum, flags;
            if (!GetVolumeInformationByHandleW(parent, IntPtr.Zero, 0, out serial, out maximum,
                    out flags, fileSystem, (uint)fileSystem.Capacity)) {
                throw new RetirementStreamGuardUnavailable("VOLUME:"
                    + Marshal.GetLastWin32Error().ToString());
            }
            if ((flags & FilesystemSupportsTransactions) == 0) return null;
            var transaction = CreateTransaction(IntPtr.Zero, IntPtr.Zero, 0, 0, 0, 0, null);
            if (!transaction.IsInvalid) return transaction;
            var error = Marshal.GetLastWin32Error();
            // The invalid handle is disposed once its error has been read, before throwing.
            transaction.Dispose();
            throw new RetirementStreamGuardUnavailable("TRANSACTION:" + error.ToString());
        } catch (DllNotFoundException) {
            throw new RetirementStreamGuardUnavailable("API");
        } catch (EntryPointNotFoundException) {
            throw new RetirementStreamGuardUnavailable("API");
        }
    }

    /// <summary>
    /// Runs every check on one handle: type, link count, identity, size, streams and hash. It may
    /// then zero the file's allocation before marking it for deletion through that handle. Any
    /// transaction is committed after the handle closes, and usage is credited only once the path
    /// is confirmed gone.
    /// </summary>
    private static bool DeletePinnedFile(
        string path,
        string expectedIdentity,
        long? expectedBytes,
        bool missingIsSuccess,
        string expectedSha256,
        RetirementDiskUsage usage,
        SafeFileHandle transaction,
        SafeFileHandle witness) {
        long? allocationBefore = null;
        const uint fileReadAttributes = 0x00000080;
        const uint deleteAccess = 0x00010000;
        const uint genericRead = 0x80000000;
        const int FileAllocationInfo = 5;
        const int FileDispositionInformation = 13;
        // Hash the exact handle that will be disposition-deleted. A post-hash
        // handle would authenticate different bytes than the unlinked file.
        var verification = witness != null && !witness.IsInvalid && expectedSha256 != null;
        // Delete and read-attributes access are always requested; read access is added only when
        // the content will be hashed or its allocation measured.
        var requestedAccess =
            fileReadAttributes | deleteAccess
            | (expectedSha256 == null && usage == null ? 0 : genericRead);
        // Without a transaction the file is opened with read sharing only when usage is null, and
        // with no sharing at all when usage is tracked. With a transaction, verification can be
        // cleared if write access is refused.
        using (var file = transaction == null
            ? CreateFile(
                path,
                requestedAccess,
                usage == null ? 1u : 0u,
                IntPtr.Zero,
                OpenExisting,
                OpenReparsePoint,
                IntPtr.Zero)
            : OpenTransactedRetirementFile(path, requestedAccess, transaction, ref verification)) {
            if (file.IsInvalid) {
                var error = Marshal.GetLastWin32Error();
                // Open errors 2 and 3 return missingIsSuccess instead of throwing; any other
                // failure throws with its error number.
                if (error == 2 || error == 3) return missingIsSuccess;
                throw new IOException("OWNED_DELETE_OPEN_FAILED:" + error.ToString());
            }
            ByHandleFileInformation information;
            if (!GetFileInformationByHandle(file, out information))
                throw new IOException("OWNED_DELETE_IDENTITY_FAILED:"
                    + Marshal.GetLastWin32Error().ToString());
            // Reparse points, directories and multi-link files are never deleted here; they return
            // false instead of throwing.
            if ((information.FileAttributes & (ReparsePointAttribute | DirectoryAttribute)) != 0
                || information.NumberOfLinks != 1) return false;
            var probed = information.VolumeSerialNumber.ToString("x8", CultureInfo.InvariantCulture)
                + ":" + information.FileIndexHigh.ToString("x8", CultureInfo.InvariantCulture)
                + information.FileIndexLow.ToString("x8", CultureInfo.InvariantCulture) + ":"
                + information.NumberOfLinks.ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(probed, expectedIdentity, StringComparison.OrdinalIgnoreCase))
                return false;
            // Joins the high and low size halves; for example, high 1 and low 16 give 4294967312.
            var actualBytes = ((long)information.FileSizeHigh << 32) | information.FileSizeLow;
            if (expectedBytes != null && actualBytes != expectedBytes.Value) return false;
            // Only the transactional path enumerates streams; the plain path skips this check.
            if (transaction != null) RequireDefaultDataStreamOnly(path);
            if (expectedSha256 != null) {
                // A non-owning copy of the handle lets FileStream read the bytes without closing
                // the handle that will later carry the delete disposition.
                using (var measurement = new SafeFileHandle(file.DangerousGetHandle(), false))
                using (var stream = new FileStream(measurement, FileAccess.Read, 1048576)) {
                    if (!string.Equals(GenerationHash.Stream(stream), expectedSha256,
                            StringComparison.OrdinalIgnoreCase)) return false;
                }
            }
            if (usage != null) {
                // Measured before any truncation so it reflects what the file held. A null result
                // means unknown and is passed on unchanged.
                allocationBefore = MeasureRetiredAllocation(file, information.FileAttributes);
            }
            // A null allocation is never greater than zero, so zeroing is tried only for a known,
            // positive allocation inside a transaction.
            if (transaction != null && allocationBefore > 0) {
                // Zeroing requires the witness to still show the expected single-link file. The
                // allocation is then set to 0 and re-read through the handle, and any mismatch
                // throws instead of deleting. Without verification the allocation figure is
                // dropped so it is not credited.
                if (verification) {
                    RequireArchiveHandleIdentity(witness, expectedIdentity, false);
                    long zero = 0;
                    if (!SetFileInformationByHandle(file, FileAllocationInfo, ref zero, sizeof(long))
                        || !ZeroAllocation(file, false)) {
                        throw new RetirementStreamGuardUnavailable("ALLOCATION:"
                            + Marshal.GetLastWin32Error().ToString());
                    }
                } else {
                    allocationBefore = null;
                }
            }
            // Writes a one-byte true flag into unmanaged memory and sets the delete disposition on
            // the verified handle. The file is removed when the handle closes or, in the
            // transactional path, when the transaction commits.
            var disposition = Marshal.AllocHGlobal(1);
            try {
                Marshal.WriteByte(disposition, 1);
                RuntimeLogIoStatusBlock ioStatus;
                var status = NtSetInformationFile(
                    file, out ioStatus, disposition, 1, FileDispositionInformation);
                if (status < 0) throw new IOException("OWNED_DELETE_FAILED:"
                    + RtlNtStatusToDosError(status).ToString());
            } finally {
                Marshal.FreeHGlobal(disposition);
            }
        }
        // The commit runs after the using block above has closed the file handle. A failed commit
        // leaves disk usage marked unknown.
        if (transaction != null && !CommitTransaction(transaction)) {
            var commitError = Marshal.GetLastWin32Error();
            if (usage != null) usage.MarkUnknown();
            throw new IOException("RETIREMENT_FILE_COMMIT_FAILED:" + commitError.ToString());
        }
        // The path must now be absent. If a plain file is still there, or the check throws, usage
        // is marked unknown and the exception propagates.
        if (usage != null) {
            try {
                if (GenerationPath.RequirePlainFileOrAbsent(path))
                    throw new IOException("RETIREMENT_DELETE_NOT_CONFIRMED");
            } catch {
                usage.MarkUnknown();
                throw;
            }
            // After commit the witness must show zero allocation, zero length and no links;
            // otherwise the released allocation is reported as unknown. expectedBytes always has a
            // value here, because every caller that passes usage also passes a byte count.
            if (transaction != null && allocationBefore > 0 && !ZeroAllocation(witness, true))
                allocationBefore = null;
            usage.Released(expectedBytes.Value, allocationBefore);
        }
        return true;
    }

    /// <summary>
    /// True only for a valid handle whose standard information shows zero allocation and zero end
    /// of file. When unlinked is true it also requires the link count to have dropped to 0.
    /// </summary>
    private static bool ZeroAllocation(SafeFileHandle handle, bool unlinked) {
        const int FileStandardInfoClass = 1;
        FileStandardInfo information;
        return handle != null && !handle.IsInvalid
            && GetFileInformationByHandleEx(
                handle, FileStandardInfoClass, out information,
                (uint)Marshal.SizeOf(typeof(FileStandardInfo)))
            && information.AllocationSize == 0 && information.EndOfFile == 0
            && (!unlinked || information.NumberOfLinks == 0);
    }

    /// <summary>
    /// Opens the file inside the transaction with no sharing, and with write-data access too when
    /// canDeallocate is set. If that open fails with error 5, it retries without write access and
    /// clears canDeallocate so the caller skips zeroing.
    /// </summary>
    private static SafeFileHandle OpenTransactedRetirementFile(
        string path, uint access, SafeFileHandle transaction, ref bool canDeallocate) {
        const uint FileWriteData = 0x00000002;
        SafeFileHandle file;
        try {
            file = CreateFileTransacted(
                path, access | (canDeallocate ? FileWriteData : 0), 0, IntPtr.Zero, OpenExisting,
                OpenReparsePoint, IntPtr.Zero, transaction, IntPtr.Zero, IntPtr.Zero);
            if (file.IsInvalid && canDeallocate && Marshal.GetLastWin32Error() == 5) {
                file.Dispose();
                canDeallocate = false;
                file = CreateFileTransacted(
                    path, access, 0, IntPtr.Zero, OpenExisting, OpenReparsePoint,
                    IntPtr.Zero, transaction, IntPtr.Zero, IntPtr.Zero);
            }
        } catch (EntryPointNotFoundException) {
            throw new RetirementStreamGuardUnavailable("FILE_API");
        }
        // The listed error numbers become RetirementStreamGuardUnavailable. Any other failure,
        // including a missing file, returns the invalid handle for DeletePinnedFile to handle.
        if (file.IsInvalid) {
            var error = Marshal.GetLastWin32Error();
            switch (error) {
                case 1: case 50: case 120: case 6801: case 6805: case 6834:
                    file.Dispose();
                    throw new RetirementStreamGuardUnavailable("FILE:" + error);
            }
        }
        return file;
    }

    /// <summary>
    /// Uses the default "file-identity" diagnostics scope.
    /// </summary>
    public static FileStream OpenImmutableReadLease(string path, out string identity) {
        return OpenImmutableReadLease(path, out identity, "file-identity");
    }

    /// <summary>
    /// Accepts a directory with no stream entries, or only "::$DATA" entries of size 0; any named
    /// stream or non-empty default stream throws.
    /// </summary>
    internal static void RequireNoRetiredDirectoryStreams(string path) {
        Win32FindStreamData stream;
        var find = FindFirstStreamW(path, StreamInfoLevels.FindStreamInfoStandard, out stream, 0);
        if (find == InvalidHandleValue) {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorHandleEof) return; // NTFS returns EOF when no stream entries exist.
            throw new IOException("RETIRE_DIRECTORY_STREAM_QUERY_FAILED:" + error.ToString());
        }
        try {
            do {
                if (!string.Equals(
                        stream.StreamName, "::$DATA", StringComparison.OrdinalIgnoreCase)
                    || stream.StreamSize != 0) {
                    throw new InvalidDataException("RETIRE_DIRECTORY_HAS_STREAM_DATA");
                }
            } while (FindNextStreamW(find, out stream));
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorHandleEof) {
                throw new IOException("RETIRE_DIRECTORY_STREAM_QUERY_FAILED:" + error.ToString());
            }
        } finally {
            // Closes the search handle even when a stream is rejected.
            FindClose(find);
        }
    }

    /// <summary>
    /// Deletes an empty directory by identity inside a transaction. It opens the directory with
    /// read sharing only, checks that it is a plain directory with the expected identity, checks
    /// its streams, sets the delete disposition, commits, then confirms the name is gone. When
    /// interrupt is given, it is called with a stage name at three points between these steps.
    /// </summary>
    internal static void RemoveOwnedEmptyDirectory(
        string path, string expectedIdentity, Action<string> interrupt) {
        const uint ListDirectory = 0x00000001;
        const uint WriteAttributes = 0x00000100;
        const uint Delete = 0x00010000;
        const uint ShareRead = 0x00000001;
        const uint BackupOpenReparse = BackupSemantics | OpenReparsePoint;
        const int FileDispositionInformation = 13;
        using (var transaction = CreateTransaction(
            IntPtr.Zero, IntPtr.Zero, 0, 0, 0, 0, null)) {
            // Unlike OpenStreamGuard, an unavailable transaction is an IOException here, and there
            // is no non-transactional path.
            if (transaction.IsInvalid) {
                throw new IOException("RETIRE_DIRECTORY_TRANSACTION_UNAVAILABLE:"
                    + Marshal.GetLastWin32Error().ToString());
            }
            using (var directory = CreateFileTransacted(
                path,
                ListDirectory | FileReadAttributes | WriteAttributes | Delete,
                ShareRead,
                IntPtr.Zero, OpenExisting, BackupOpenReparse, IntPtr.Zero,
                transaction, IntPtr.Zero, IntPtr.Zero)) {
                ByHandleFileInformation information;
                if (directory.IsInvalid || !GetFileInformationByHandle(directory, out information)) {
                    throw new IOException("RETIRE_DIRECTORY_OPEN_FAILED:"
                        + Marshal.GetLastWin32Error().ToString());
                }
                var identity = information.VolumeSerialNumber.ToString("x8", CultureInfo.InvariantCulture) + ":"
                    + information.FileIndexHigh.ToString("x8", CultureInfo.InvariantCulture)
                    + information.FileIndexLow.ToString("x8", CultureInfo.InvariantCulture) + ":"
                    + information.NumberOfLinks.ToString(CultureInfo.InvariantCulture);
                // Masking both bits and requiring exactly DirectoryAttribute rejects both files
                // and directory reparse points in one test.
                if ((information.FileAttributes & (ReparsePointAttribute | DirectoryAttribute))
                        != DirectoryAttribute
                    || !string.Equals(identity, expectedIdentity, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("RETIRE_DIRECTORY_HANDLE_CHANGED");
                }
                if (interrupt != null) interrupt("directory_before_disposition");
                RequireNoRetiredDirectoryStreams(path);
                if (interrupt != null) interrupt("directory_validated");
                // Setting the delete disposition fails for a non-empty directory, so the file
                // system enforces emptiness at this step and the negative status throws.
                var info = Marshal.AllocHGlobal(1);
                try {
                    Marshal.WriteByte(info, 1);
                    RuntimeLogIoStatusBlock iosb;
                    var status = NtSetInformationFile(directory, out iosb, info, 1, FileDispositionInformation);
                    if (status < 0) {
                        throw new IOException("RETIRE_DIRECTORY_DISPOSITION_FAILED:"
                            + RtlNtStatusToDosError(status).ToString());
                    }
                } finally {
                    Marshal.FreeHGlobal(info);
                }
            }
            // The commit comes after the directory handle's using block has ended, so that handle
            // is already closed.
            if (interrupt != null) interrupt("directory_before_commit");
            if (!CommitTransaction(transaction)) {
                throw new IOException("RETIRE_DIRECTORY_COMMIT_FAILED:"
                    + Marshal.GetLastWin32Error().ToString());
            }
        }
        // Confirms through the parent that the name no longer exists once committed.
        GenerationPath.RequireAbsentPath(
            Path.GetDirectoryName(path), Path.GetFileName(path));
    }

    /// <summary>
    /// Returns an open handle to a plain directory whose identity matches a fresh path capture, so
    /// the handle and the path named the same directory when checked. The handle shares read and
    /// write but not delete, and the caller owns and must dispose it.
    /// </summary>
    internal static SafeFileHandle OpenPinnedDirectory(string path) {
        const uint ListDirectory = 0x00000001;
        const uint ShareReadWrite = 0x00000003;
        GenerationPath.RequirePlainDirectory(path);
        var handle = CreateFile(
            path,
            FileReadAttributes | ListDirectory,
            ShareReadWrite,
            IntPtr.Zero,
            OpenExisting,
            BackupSemantics | OpenReparsePoint,
            IntPtr.Zero);
        try {
            ByHandleFileInformation information;
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out information)) {
                throw new IOException("RUNTIME_LOG_DIRECTORY_LEASE_FAILED:"
                    + Marshal.GetLastWin32Error().ToString());
            }
            if ((information.FileAttributes & ReparsePointAttribute) != 0
                || (information.FileAttributes & DirectoryAttribute) == 0) {
                throw new InvalidDataException("RUNTIME_LOG_DIRECTORY_NOT_PLAIN");
            }
            var probed = information.VolumeSerialNumber.ToString("x8", CultureInfo.InvariantCulture) + ":"
                + information.FileIndexHigh.ToString("x8", CultureInfo.InvariantCulture)
                + information.FileIndexLow.ToString("x8", CultureInfo.InvariantCulture) + ":"
                + information.NumberOfLinks.ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(probed, Capture(path), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("RUNTIME_LOG_DIRECTORY_CHANGED");
            }
            return handle;
        } catch {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Adds the hidden attribute to a directory, returning early if the pinned handle already shows
    /// it hidden. The change goes through a second handle opened by path, which must show
    /// expectedIdentity before its attributes are re-read and written back with Hidden added.
    /// </summary>
    internal static void HidePinnedDirectory(
        string path, SafeFileHandle directory, string expectedIdentity) {
        const uint FileWriteAttributes = 0x00000100;
        const uint ShareReadWrite = 0x00000003;
        const int FileBasicInfoClass = 0;
        ByHandleFileInformation information;
        if (!GetFileInformationByHandle(directory, out information)) {
            throw new IOException("DIRECTORY_ATTRIBUTES_READ_FAILED:"
                + Marshal.GetLastWin32Error().ToString());
        }
        if ((information.FileAttributes & (uint)FileAttributes.Hidden) != 0) return;
        using (var opened = CreateFile(
            path,
            FileReadAttributes | FileWriteAttributes,
            ShareReadWrite,
            IntPtr.Zero,
            OpenExisting,
            BackupSemantics | OpenReparsePoint,
            IntPtr.Zero)) {
            if (opened.IsInvalid) throw new IOException("DIRECTORY_ATTRIBUTES_OPEN_FAILED:"
                + Marshal.GetLastWin32Error().ToString());
            RequireArchiveHandleIdentity(opened, expectedIdentity, true);
            if (!GetFileInformationByHandle(opened, out information)) {
                throw new IOException("DIRECTORY_ATTRIBUTES_READ_FAILED:"
                    + Marshal.GetLastWin32Error().ToString());
            }
            // Keeps every existing attribute bit and adds Hidden; the timestamps stay zero, so the
            // times are not changed.
            var request = new FileBasicInfo {
                FileAttributes = information.FileAttributes | (uint)FileAttributes.Hidden
            };
            if (!SetFileInformationByHandle(opened, FileBasicInfoClass, ref request,
                    (uint)Marshal.SizeOf(typeof(FileBasicInfo)))) {
                throw new IOException("DIRECTORY_ATTRIBUTES_WRITE_FAILED:"
                    + Marshal.GetLastWin32Error().ToString());
            }
        }
    }

    /// <summary>
    /// Throws unless the handle shows exactly expected, is not a reparse point, matches the
    /// requested file or directory type and, for files, has one link. The comparison is
    /// case-sensitive, so expected must use the lowercase hex produced here.
    /// </summary>
    internal static void RequireArchiveHandleIdentity(
        SafeFileHandle handle, string expected, bool directory) {
        ByHandleFileInformation information;
        if (!GetFileInformationByHandle(handle, out information)) {
            throw new IOException("CLOSED_HISTORY_HANDLE_IO:" + Marshal.GetLastWin32Error().ToString());
        }
        var actual = information.VolumeSerialNumber.ToString("x8", CultureInfo.InvariantCulture) + ":"
            + information.FileIndexHigh.ToString("x8", CultureInfo.InvariantCulture)
            + information.FileIndexLow.ToString("x8", CultureInfo.InvariantCulture) + ":"
            + information.NumberOfLinks.ToString(CultureInfo.InvariantCulture);
        if (actual != expected
            || (information.FileAttributes & ReparsePointAttribute) != 0
            || ((information.FileAttributes & DirectoryAttribute) != 0) != directory
            || (!directory && information.NumberOfLinks != 1)) {
            throw new InvalidDataException("CLOSED_HISTORY_HANDLE_CHANGED");
        }
    }

    /// <summary>
    /// Opens a file for a later rename, with delete and read access and read-only sharing, so other
    /// openers cannot write, delete or rename it while the stream is held. Both the handle's
    /// identity and a fresh path capture, which also rejects extra streams, must equal
    /// expectedIdentity. The caller owns the returned stream.
    /// </summary>
    internal static FileStream OpenRuntimeLogRenameLease(string path, string expectedIdentity) {
        GenerationPath.RequireNoReparseExistingPath(path);
        const uint DeleteAccess = 0x00010000;
        const uint GenericRead = 0x80000000;
        const uint ReadAttributes = 0x00000080;
        const uint ShareRead = 0x00000001;
        var handle = CreateFile(
            path,
            DeleteAccess | GenericRead | ReadAttributes,
            ShareRead,
            IntPtr.Zero,
            OpenExisting,
            OpenReparsePoint,
            IntPtr.Zero);
        if (handle.IsInvalid) {
            var error = Marshal.GetLastWin32Error();
            // The error is read before the invalid handle is disposed, so no other call can
            // replace it first.
            handle.Dispose();
            throw new IOException("RUNTIME_LOG_RENAME_LEASE_FAILED:" + error.ToString());
        }
        var stream = new FileStream(handle, FileAccess.Read);
        try {
            var identity = RequireSingleLinkRegularFileHandle(stream, "runtime-log");
            if (!string.Equals(expectedIdentity, identity, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(
                    expectedIdentity, CaptureImmutableFile(path), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("RUNTIME_LOG_SOURCE_CHANGED");
            }
            return stream;
        } catch {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Renames the file held by the lease; the lease stream stays open and owned by the caller.
    /// </summary>
    internal static void RenameRuntimeLogLease(
        FileStream lease, SafeFileHandle destinationDirectory, string destinationLeaf) {
        RenameHeldObject(lease.SafeFileHandle, destinationDirectory, destinationLeaf);
    }

    /// <summary>
    /// Opens the directory itself with delete access, checks that it is a plain directory with
    /// expectedIdentity, then renames through that handle, so a directory swapped in at the path is
    /// never moved.
    /// </summary>
    internal static void RenameRetiredDirectory(
        string path,
        string expectedIdentity,
        SafeFileHandle destinationDirectory,
        string destinationLeaf) {
        const uint DeleteAccess = 0x00010000;
        const uint ReadAttributes = 0x00000080;
        const uint ListDirectory = 0x00000001;
        const uint ShareReadWrite = 0x00000003;
        GenerationPath.RequirePlainDirectory(path);
        using (var source = CreateFile(
            path,
            DeleteAccess | ReadAttributes | ListDirectory,
            ShareReadWrite,
            IntPtr.Zero,
            OpenExisting,
            BackupSemantics | OpenReparsePoint,
            IntPtr.Zero)) {
            ByHandleFileInformation information;
            if (source.IsInvalid || !GetFileInformationByHandle(source, out information)) {
                throw new IOException("RETIREMENT_DIRECTORY_RENAME_OPEN_FAILED:"
                    + Marshal.GetLastWin32Error().ToString());
            }
            if ((information.FileAttributes & ReparsePointAttribute) != 0
                || (information.FileAttributes & DirectoryAttribute) == 0) {
                throw new InvalidDataException("RETIREMENT_DIRECTORY_RENAME_TYPE");
            }
            var probed = information.VolumeSerialNumber.ToString("x8", CultureInfo.InvariantCulture) + ":"
                + information.FileIndexHigh.ToString("x8", CultureInfo.InvariantCulture)
                + information.FileIndexLow.ToString("x8", CultureInfo.InvariantCulture) + ":"
                + information.NumberOfLinks.ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(expectedIdentity, probed, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("RETIREMENT_DIRECTORY_REPLACED");
            }
            RenameHeldObject(source, destinationDirectory, destinationLeaf);
        }
    }

    /// <summary>
    /// Builds a FILE_RENAME_INFORMATION buffer naming destinationLeaf relative to
    /// destinationDirectory and applies it to the held source handle. The root handle follows a
    /// pointer-sized leading field, then comes the name length, then the UTF-16 name plus two zero
    /// bytes.
    /// </summary>
    private static void RenameHeldObject(
        SafeFileHandle source,
        SafeFileHandle destinationDirectory,
        string destinationLeaf) {
        const int FileRenameInformation = 10;
        if (!GenerationPath.IsSafeComponent(destinationLeaf)) {
            throw new InvalidDataException("RUNTIME_LOG_DESTINATION_NAME_INVALID");
        }
        // Example: "a.log" is 10 UTF-16 bytes. On 64-bit the root sits at 8, the length at 16 and
        // the name at 20, for a 32-byte buffer.
        var leaf = Encoding.Unicode.GetBytes(destinationLeaf);
        var rootOffset = IntPtr.Size == 8 ? 8 : 4;
        var lengthOffset = rootOffset + IntPtr.Size;
        var nameOffset = lengthOffset + sizeof(uint);
        var information = new byte[nameOffset + leaf.Length + 2];
        var pointer = Marshal.AllocHGlobal(information.Length);
        try {
            // FILE_RENAME_INFORMATION must be zero-initialized.
            Marshal.Copy(information, 0, pointer, information.Length);
            Marshal.WriteIntPtr(pointer, rootOffset, destinationDirectory.DangerousGetHandle());
            Marshal.WriteInt32(pointer, lengthOffset, leaf.Length);
            Marshal.Copy(leaf, 0, IntPtr.Add(pointer, nameOffset), leaf.Length);
            RuntimeLogIoStatusBlock ioStatus;
            var status = NtSetInformationFile(
                source, out ioStatus, pointer, (uint)information.Length,
                FileRenameInformation);
            // Only a status of exactly 0 counts as success here, stricter than the negative-status
            // test used for deletes.
            if (status != 0) {
                throw new IOException("RUNTIME_LOG_ATOMIC_RENAME_FAILED:"
                    + RtlNtStatusToDosError(status).ToString());
            }
        } finally {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Opens path for reading with read sharing, so other openers cannot write or delete it. It
    /// then checks that the handle is a single-link regular file with only the default stream and
    /// the same identity as a fresh capture of the path. The caller owns the returned stream, and
    /// any failure disposes it.
    /// </summary>
    internal static FileStream OpenImmutableReadLease(
        string path, out string identity, string performanceScope) {
        GenerationPath.RequireNoReparseExistingPath(path);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try {
            identity = RequireSingleLinkRegularFileHandle(stream, path);
            RequireDefaultDataStreamOnly(path);
            var captured = CaptureImmutableFile(path, performanceScope);
            if (!string.Equals(identity, captured, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("IMMUTABLE_FILE_PATH_IDENTITY_CHANGED:" + path);
            }
            return stream;
        } catch {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens the path with attribute-only access and full sharing, adding BackupSemantics only for
    /// directories because directory handles need it. The type read from the path must match the
    /// opened handle, so a swap between the two reads throws.
    /// </summary>
    private static string Capture(string path, bool requireImmutableRegularFile) {
        GenerationPath.RequireNoReparseExistingPath(path);
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("REPARSE_POINT_FORBIDDEN:" + path);
        var expectedDirectory = (attributes & FileAttributes.Directory) != 0;
        uint flags = OpenReparsePoint | (expectedDirectory ? BackupSemantics : 0);
        using (var handle = CreateFile(
            path,
            FileReadAttributes,
            ShareReadWriteDelete,
            IntPtr.Zero,
            OpenExisting,
            flags,
            IntPtr.Zero)) {
            if (handle == null || handle.IsInvalid)
                throw new IOException("FILE_IDENTITY_OPEN_FAILED:"
                    + Marshal.GetLastWin32Error().ToString());

            ByHandleFileInformation information;
            if (!GetFileInformationByHandle(handle, out information))
                throw new IOException("FILE_IDENTITY_READ_FAILED:"
                    + Marshal.GetLastWin32Error().ToString());

            var actualDirectory = (information.FileAttributes & DirectoryAttribute) != 0;
            if ((information.FileAttributes & ReparsePointAttribute) != 0)
                throw new InvalidDataException("REPARSE_POINT_FORBIDDEN:" + path);
            if (actualDirectory != expectedDirectory)
                throw new InvalidDataException("FILE_IDENTITY_TYPE_CHANGED:" + path);
            // The immutable form rejects directories and any file whose link count is not exactly
            // 1.
            if (requireImmutableRegularFile) {
                if (expectedDirectory || information.NumberOfLinks != 1)
                    throw new InvalidDataException(
                        "IMMUTABLE_FILE_LINK_COUNT_INVALID:" + path
                        + ":" + information.NumberOfLinks.ToString(CultureInfo.InvariantCulture));
            }

            // Example: serial 0x0000ABCD, index high 0 and low 0x10, with one link, gives
            // "0000abcd:0000000000000010:1".
            return information.VolumeSerialNumber.ToString("x8", CultureInfo.InvariantCulture) + ":"
                + information.FileIndexHigh.ToString("x8", CultureInfo.InvariantCulture)
                + information.FileIndexLow.ToString("x8", CultureInfo.InvariantCulture)
                + ":" + information.NumberOfLinks.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Throws if the path has any stream other than "::$DATA". A failed first query throws whatever
    /// its error is, so a path with no stream entries at all is rejected here, unlike in the
    /// directory check.
    /// </summary>
    internal static void RequireDefaultDataStreamOnly(string path) {
        Win32FindStreamData stream;
        var find = FindFirstStreamW(
            path, StreamInfoLevels.FindStreamInfoStandard, out stream, 0);
        if (find == InvalidHandleValue) {
            throw new IOException("FILE_STREAM_ENUMERATION_FAILED:"
                + Marshal.GetLastWin32Error().ToString());
        }
        try {
            do {
                if (!string.Equals(
                    stream.StreamName, "::$DATA", StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException(
                        "ALTERNATE_DATA_STREAM_FORBIDDEN:" + path + ":" + stream.StreamName);
                }
            } while (FindNextStreamW(find, out stream));
            // The loop ended because FindNextStreamW failed, and only ErrorHandleEof means the
            // enumeration finished.
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorHandleEof) {
                throw new IOException("FILE_STREAM_ENUMERATION_FAILED:" + error.ToString());
            }
        } finally {
            FindClose(find);
        }
    }
}
