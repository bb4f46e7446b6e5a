/*
 * Confines setup's file operations under an install root to plain directories and files by
 * checking paths before use. Relative cleans a caller-supplied relative path. UnderRoot,
 * RequireOwnedPlainDirectory and the other Require and Try methods then resolve it against a root,
 * walk each component, and reject reparse points, wrong object types and objects whose captured
 * identity changes between two reads. MoveDirectoryWithTransientRetry retries directory moves
 * through short-lived sharing or access errors. TerminalHistoryHasNoOrphanProgramPayload confirms
 * that a root holds no program directories. RetirementDiskUsage totals the bytes released when
 * files are removed.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Security.Principal;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Web.Script.Serialization;

internal static class GenerationPath
{
    /// <summary>
    /// UnauthorizedAccessException counts as transient and missing-path or too-long errors as
    /// permanent. Any other IOException is judged by the Win32 code in the low 16 bits of its
    /// HResult: access denied (5), sharing violation (32), lock violation (33) or directory not
    /// empty (145).
    /// </summary>
    internal static bool IsTransientDirectoryMoveError(Exception error)
    {
        if (error is UnauthorizedAccessException) return true;
        if (error is DirectoryNotFoundException || error is FileNotFoundException || error is PathTooLongException) return false;
        IOException io = error as IOException;
        if (io == null) return false;
        // For example, HResult 0x80070020 masks to 0x20, which is 32, a sharing violation.
        int code = io.HResult & 0x0ffff;
        return code == 5 || code == 32 || code == 33 || code == 145;
    }

    /// <summary>
    /// beforeEachAttempt runs before every attempt, the first included. Sleeps follow the delay
    /// table and then repeat 1000 ms. Retrying stops once the total sleep reaches 25000 ms:
    /// 150+250+400+600+800 = 2200, and 23 more 1000 ms sleeps make 25200. So at most 29 attempts
    /// are made before the last error is rethrown.
    /// </summary>
    internal static void MoveDirectoryWithTransientRetry(string source, string destination, Action beforeEachAttempt, Action<string> log = null)
    {
        int[] delays = new int[] { 150, 250, 400, 600, 800, 1000 };
        int waited = 0, attempts = 0;
        while (true)
        {
            if (beforeEachAttempt != null) beforeEachAttempt();
            try
            {
                Directory.Move(source, destination);
                // Recovery is logged only when an earlier attempt failed; attempts+1 counts the
                // attempt that succeeded.
                if (attempts > 0 && log != null)
                    log("TRANSIENT_DIRECTORY_MOVE_RECOVERED attempts=" + (attempts + 1) + " waitedMs=" + waited + " destination=" + Path.GetFileName(destination));
                break;
            }
            catch (Exception e)
            {
                // Non-transient errors, and any error once the wait budget is spent, propagate
                // unchanged.
                if (!IsTransientDirectoryMoveError(e) || waited >= 25000) throw;
                int delay = delays[Math.Min(attempts, delays.Length - 1)];
                // Only the first failure is logged, which keeps one line per move rather than one
                // per retry.
                if (attempts == 0 && log != null)
                    log("TRANSIENT_DIRECTORY_MOVE_RETRY source=" + Path.GetFileName(source) + " reason=" + e.GetType().Name + " hr=0x" + e.HResult.ToString("x8"));
                System.Threading.Thread.Sleep(delay);
                waited += delay;
                attempts++;
            }
        }
    }

    /// <summary>
    /// Returns true when "versions" under rootDir does not exist at all, or when it is a
    /// non-reparse directory with no entries. The type, reparse and emptiness checks run twice, so
    /// an entry or object that appears between the reads gives false. Any exception also gives
    /// false.
    /// </summary>
    private static bool MissingOrStrictlyEmptyPlainVersionsDirectory(string rootDir)
    {
        string directory = Path.Combine(rootDir, "versions");
        try
        {
            FileAttributes attributes;
            // A not-found error is trusted only if neither a directory nor a file answers to the
            // name.
            try { attributes = File.GetAttributes(directory); }
            catch (FileNotFoundException) { return !Directory.Exists(directory) && !File.Exists(directory); }
            catch (DirectoryNotFoundException) { return !Directory.Exists(directory) && !File.Exists(directory); }
            if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0) return false;
            RequireNoReparseExistingPath(directory);
            if (Directory.GetFileSystemEntries(directory).Length != 0) return false;
            attributes = File.GetAttributes(directory);
            if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0) return false;
            RequireNoReparseExistingPath(directory);
            return Directory.GetFileSystemEntries(directory).Length == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true only if rootDir is a plain directory, "versions" is missing or empty, and none
    /// of main, runtime, images or shared exists in any form. The scan runs in two passes with
    /// "versions" rechecked after each, so anything created mid-scan fails the check. Any exception
    /// gives false.
    /// </summary>
    internal static bool TerminalHistoryHasNoOrphanProgramPayload(string rootDir)
    {
        try
        {
            FileAttributes rootAttributes = File.GetAttributes(rootDir);
            if ((rootAttributes & FileAttributes.Directory) == 0 || (rootAttributes & FileAttributes.ReparsePoint) != 0) return false;
            RequireNoReparseExistingPath(rootDir);
            if (!MissingOrStrictlyEmptyPlainVersionsDirectory(rootDir)) return false;
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (string directoryName in ProgramDirs)
                {
                    // "install" may exist here, and "versions" is judged by the emptiness helper
                    // instead of by presence.
                    if (directoryName == "install" || directoryName == "versions") continue;
                    string path = Path.Combine(rootDir, directoryName);
                    try
                    {
                        // Reading attributes at all proves the name exists, whatever its type, so
                        // the root still holds program payload.
                        File.GetAttributes(path);
                        return false;
                    }
                    catch (FileNotFoundException) { if (File.Exists(path) || Directory.Exists(path)) return false; }
                    catch (DirectoryNotFoundException) { if (File.Exists(path) || Directory.Exists(path)) return false; }
                }
                if (!MissingOrStrictlyEmptyPlainVersionsDirectory(rootDir)) return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The name is cut at its first dot and then stripped of trailing spaces and dots before
    /// comparing, so "nul.txt" and "Aux . " both match. COM and LPT match only with one digit 1 to
    /// 9 or the superscripts ¹²³; "COM10" has length 5 and is not matched.
    /// </summary>
    public static bool IsDosDeviceComponent(string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        string upper = value;
        int dot = upper.IndexOf('.');
        if (dot >= 0) upper = upper.Substring(0, dot);
        upper = upper.TrimEnd(' ', '.').ToUpperInvariant();
        if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL" ||
            upper == "CLOCK$" || upper == "CONIN$" || upper == "CONOUT$") return true;
        if (upper.Length == 4 && (upper.StartsWith("COM", StringComparison.Ordinal) || upper.StartsWith("LPT", StringComparison.Ordinal)))
        {
            char suffix = upper[3];
            if ((suffix >= '1' && suffix <= '9') || suffix == '\u00B9' || suffix == '\u00B2' || suffix == '\u00B3') return true;
        }
        return false;
    }
    /// <summary>
    /// Trailing dots or spaces are rejected because Windows strips them when it opens a name. A
    /// colon is rejected because it would start an alternate data stream or a drive prefix. The
    /// invalid filename characters include both separators, so a component can never hold a nested
    /// path.
    /// </summary>
    public static bool IsSafeComponent(string value)
    {
        return !string.IsNullOrEmpty(value) && value != "." && value != ".." &&
            !value.EndsWith(".", StringComparison.Ordinal) && !value.EndsWith(" ", StringComparison.Ordinal) &&
            value.IndexOf(':') < 0 && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !IsDosDeviceComponent(value);
    }
    /// <summary>
    /// A volume root keeps its separator and any other path loses trailing ones: "C:\" stays "C:\",
    /// while "C:\apps\" becomes "C:\apps".
    /// </summary>
    public static string NormalizeRoot(string path)
    {
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full);
        if (!string.IsNullOrEmpty(root) && string.Equals(full.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return root;
        return full.TrimEnd('\\');
    }
    /// <summary>
    /// Forward slashes become backslashes before validation, so "main/bin" returns "main\bin". A
    /// doubled separator yields an empty component, which IsSafeComponent rejects. Device names get
    /// their own error code so callers can tell them apart.
    /// </summary>
    public static string Relative(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("RELATIVE_PATH_REQUIRED");
        string normalized = value.Replace('/', '\\');
        if (normalized.Length == 0 || Path.IsPathRooted(normalized) || normalized[0] == '\\' || normalized[normalized.Length - 1] == '\\') throw new InvalidDataException("RELATIVE_PATH_INVALID:" + value);
        string[] parts = normalized.Split('\\');
        foreach (string part in parts)
        {
            if (!IsSafeComponent(part))
            {
                if (IsDosDeviceComponent(part)) throw new InvalidDataException("RELATIVE_PATH_DOS_DEVICE_FORBIDDEN:" + part);
                throw new InvalidDataException("RELATIVE_PATH_INVALID:" + value);
            }
        }
        return string.Join("\\", parts);
    }
    /// <summary>
    /// The trailing separator on rootFull stops a sibling such as "C:\app2" from passing as inside
    /// "C:\app". The ancestor reparse walk then runs on the resolved path.
    /// </summary>
    public static string UnderRoot(string root, string relative)
    {
        string rel = Relative(relative);
        string rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        string full = Path.GetFullPath(Path.Combine(root, rel));
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PATH_OUTSIDE_ROOT:" + relative);
        RequireNoReparseExistingPath(full);
        return full;
    }
    /// <summary>
    /// Walks from the volume root down one component at a time. Components that do not exist yet
    /// are skipped, so the path may name something still to be created, but any existing component
    /// that is a reparse point throws.
    /// </summary>
    public static void RequireNoReparseExistingPath(string path)
    {
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root)) throw new InvalidDataException("PATH_VOLUME_ROOT_MISSING:" + path);
        string current = root;
        foreach (string component in full.Substring(root.Length).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, component);
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("REPARSE_ANCESTOR_FORBIDDEN:" + current); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
    /// <summary>
    /// Each component of exactRelative is checked as a plain directory in order from the root. When
    /// createIfMissing is set, a missing component is created and then verified like one that
    /// already existed. The root itself must already exist.
    /// </summary>
    public static string RequireOwnedPlainDirectory(string root, string exactRelative, bool createIfMissing)
    {
        string rootFull = Path.GetFullPath(root);
        if (string.IsNullOrEmpty(Path.GetPathRoot(rootFull))) throw new InvalidDataException("OWNED_DIRECTORY_VOLUME_ROOT_MISSING:" + root);
        rootFull = rootFull.TrimEnd('\\');
        // A bare "C:" is relative to the drive's current directory, so it gets its backslash back
        // to name the volume root.
        if (rootFull.Length == 2 && rootFull[1] == ':') rootFull += "\\";
        VerifyPlainDirectoryObject(rootFull, ".");
        string rel = Relative(exactRelative);
        string full = Path.GetFullPath(Path.Combine(rootFull, rel));
        string rootWithSeparator = rootFull.TrimEnd('\\') + "\\";
        if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PATH_OUTSIDE_ROOT:" + exactRelative);
        string current = rootFull;
        foreach (string component in rel.Split(new char[] { '\\' }))
        {
            current = Path.Combine(current, component);
            FileAttributes attributes;
            if (!TryGetAttributes(current, out attributes))
            {
                if (!createIfMissing) throw new DirectoryNotFoundException("OWNED_DIRECTORY_MISSING:" + exactRelative);
                Directory.CreateDirectory(current);
            }
            VerifyPlainDirectoryObject(current, exactRelative);
        }
        return full;
    }
    /// <summary>
    /// Splits an absolute path into its volume root and the rest, then verifies every component
    /// through RequireOwnedPlainDirectory without creating anything.
    /// </summary>
    public static string RequirePlainDirectory(string path)
    {
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root)) throw new InvalidDataException("OWNED_DIRECTORY_VOLUME_ROOT_MISSING:" + path);
        if (string.Equals(full.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            VerifyPlainDirectoryObject(root, ".");
            return root;
        }
        string rel = full.Substring(root.Length).TrimStart('\\');
        return RequireOwnedPlainDirectory(root, rel, false);
    }
    /// <summary>
    /// The parent chain must already exist as plain directories or an exception is thrown. Only a
    /// missing final component returns false; if it exists, it must be a plain directory.
    /// </summary>
    public static bool TryRequireOwnedPlainDirectory(string root, string exactRelative)
    {
        string rel = Relative(exactRelative);
        string parent = Path.GetDirectoryName(rel);
        if (string.IsNullOrEmpty(parent)) VerifyPlainDirectoryObject(Path.GetFullPath(root), ".");
        else RequireOwnedPlainDirectory(root, parent, false);
        FileAttributes attributes;
        if (!TryGetAttributes(Path.GetFullPath(Path.Combine(root, rel)), out attributes)) return false;
        RequireOwnedPlainDirectory(root, rel, false);
        return true;
    }
    /// <summary>
    /// Unlike TryRequireOwnedPlainDirectory, an existing final name of any type throws, and the
    /// full path is returned for the caller to create.
    /// </summary>
    public static string RequireAbsentPath(string root, string exactRelative)
    {
        string rel = Relative(exactRelative);
        string parent = Path.GetDirectoryName(rel);
        if (string.IsNullOrEmpty(parent)) VerifyPlainDirectoryObject(Path.GetFullPath(root), ".");
        else RequireOwnedPlainDirectory(root, parent, false);
        string full = Path.GetFullPath(Path.Combine(root, rel));
        FileAttributes attributes;
        if (TryGetAttributes(full, out attributes)) throw new InvalidDataException("OWNED_PATH_ALREADY_EXISTS:" + exactRelative);
        return full;
    }
    public static bool RequirePlainFileOrAbsent(string path)
    {
        string identity;
        return TryGetPlainFileIdentity(path, out identity);
    }
    // Returns false for a verified missing name. Any path ancestor, filesystem
    // object type, or final-object reparse point is fatal. A reparse point is
    // never followed or deleted.
    public static bool TryGetPlainFileIdentity(string path, out string identity)
    {
        // The file's identity is captured before and after the parent is rechecked. A mismatch
        // means the object at that name was replaced between the two reads.
        identity = "";
        string full = Path.GetFullPath(path);
        string parent = RequirePlainDirectory(Path.GetDirectoryName(full));
        FileAttributes attributes;
        if (!TryGetAttributes(full, out attributes)) return false;
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("OWNED_FILE_REPARSE_FORBIDDEN:" + Path.GetFileName(full));
        if ((attributes & FileAttributes.Directory) != 0) throw new InvalidDataException("OWNED_FILE_TYPE_INVALID:" + Path.GetFileName(full));
        identity = GenerationFileIdentity.CaptureImmutableFile(full);
        RequirePlainDirectory(parent);
        if (!string.Equals(identity, GenerationFileIdentity.CaptureImmutableFile(full), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("OWNED_FILE_OBJECT_CHANGED:" + Path.GetFileName(full));
        return true;
    }
    /// <summary>
    /// Only not-found errors map to false; access denied and other IO errors still propagate to the
    /// caller.
    /// </summary>
    private static bool TryGetAttributes(string path, out FileAttributes attributes)
    {
        try { attributes = File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { attributes = (FileAttributes)0; return false; }
        catch (DirectoryNotFoundException) { attributes = (FileAttributes)0; return false; }
    }

    /// <summary>
    /// Reads attributes, captures identity, then repeats both; a reparse point, a non-directory or
    /// a changed identity on the second round throws. label appears only in error messages, "."
    /// standing for the root.
    /// </summary>
    private static void VerifyPlainDirectoryObject(string path, string label)
    {
        FileAttributes first;
        if (!TryGetAttributes(path, out first)) throw new DirectoryNotFoundException("OWNED_DIRECTORY_MISSING:" + label);
        if ((first & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("OWNED_DIRECTORY_REPARSE_FORBIDDEN:" + label);
        if ((first & FileAttributes.Directory) == 0) throw new InvalidDataException("OWNED_DIRECTORY_TYPE_INVALID:" + label);
        string before = GenerationFileIdentity.Capture(path);
        FileAttributes second;
        if (!TryGetAttributes(path, out second) || (second & FileAttributes.ReparsePoint) != 0 ||
            (second & FileAttributes.Directory) == 0) throw new InvalidDataException("OWNED_DIRECTORY_OBJECT_CHANGED:" + label);
        string after = GenerationFileIdentity.Capture(path);
        if (!string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("OWNED_DIRECTORY_OBJECT_CHANGED:" + label);
    }

    /// <summary>
    /// The kind is trimmed and lowercased. "app" must unpack to exactly "main", while "runtime" and
    /// "images" need a first component equal to the kind: "runtime\x64" passes, but "images2\x"
    /// fails.
    /// </summary>
    public static void RequirePackageScope(GenerationPackagePlan package)
    {
        if (package == null) throw new InvalidDataException("PACKAGE_REQUIRED");
        string kind = (package.Kind ?? "").Trim().ToLowerInvariant();
        if (kind != "app" && kind != "runtime" && kind != "images") throw new InvalidDataException("PACKAGE_KIND_FORBIDDEN:" + kind);
        string unpack = Relative(package.UnpackTo);
        string first = unpack.Split(new char[] { '\\' })[0].ToLowerInvariant();
        string expected = kind == "app" ? "main" : kind;
        if (first != expected || (kind == "app" && !string.Equals(unpack, "main", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("PACKAGE_SCOPE_FORBIDDEN:" + unpack);
    }
    /// <summary>
    /// A bare prefix check on full paths: the root itself is not inside because of the added
    /// separator, and reparse points are not examined here.
    /// </summary>
    public static bool IsInside(string path, string root)
    {
        string full = Path.GetFullPath(path);
        string rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
    }
    internal static readonly string[] ProgramDirs = new string[] { "main", "runtime", "images", "versions", "shared", "install" };
}

/// <summary>
/// The message always starts with RETIREMENT_STREAM_GUARD_UNAVAILABLE: followed by the given
/// reason.
/// </summary>
internal sealed class RetirementStreamGuardUnavailable : IOException
{
    internal RetirementStreamGuardUnavailable(string reason)
        : base("RETIREMENT_STREAM_GUARD_UNAVAILABLE:" + reason) { }
}

/// <summary>
/// Accumulates totals while files are removed; checked additions throw OverflowException instead of
/// wrapping.
/// </summary>
internal sealed class RetirementDiskUsage
{
    public long LogicalBytes { get; private set; }
    public long ConfirmedPhysicalBytes { get; private set; }
    public int UnknownFiles { get; private set; }
    internal int RemovedDirectories { get; set; }
    internal int AlreadyAbsentDirectories { get; set; }
    /// <summary>
    /// Physical size is reported only when every released file had a known allocation; one unknown
    /// file makes it null.
    /// </summary>
    public long? PhysicalBytes { get { return UnknownFiles == 0 ? ConfirmedPhysicalBytes : (long?)null; } }
    internal void MarkUnknown() { UnknownFiles++; }
    /// <summary>
    /// length always adds to LogicalBytes, while a null allocation counts the file as unknown
    /// instead of adding to the physical total.
    /// </summary>
    internal void Released(long length, long? allocation)
    {
        LogicalBytes = checked(LogicalBytes + length);
        if (allocation != null) ConfirmedPhysicalBytes = checked(ConfirmedPhysicalBytes + allocation.Value);
        else UnknownFiles++;
    }
}
