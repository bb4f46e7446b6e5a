/*
 * Admits the installer's performance-diagnostics mode and publishes its report file.
 * ValidateRawArguments checks the raw command line and ValidateParsedMode checks the parsed
 * InstallerOptions. TryStart repeats the mode checks on the options, requires exactly one
 * well-formed InternalDiagnosticBuildId assembly metadata value, and validates the output path. It
 * then builds an InstallerPerformanceDiagnosticOutputAuthority and, if no observer is bound yet,
 * creates a session and binds its observer globally. Failures come back as fixed error-code
 * strings, with null meaning success or not requested. The authority pins the output's parent
 * directory by path, file identity and NT physical path, and PublishCanonicalText rechecks all
 * three before renaming a temporary file into place.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal static class InstallerPerformanceDiagnosticAdmission
{
    /// <summary>
    /// Win32 access, share, disposition and flag values passed to CreateFile and
    /// GetFinalPathNameByHandle below. The two share modes differ only in whether other openers may
    /// delete or rename the directory.
    /// </summary>
    const uint FileReadAttributes = 0x00000080U;
    const uint ShareReadWriteDelete = 0x00000007U;
    const uint ShareReadWrite = 0x00000003U;
    const uint OpenExisting = 3U;
    const uint BackupSemantics = 0x02000000U;
    const uint VolumeNameNt = 0x00000002U;
    const int ErrorInsufficientBuffer = 122;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern uint QueryDosDevice(string deviceName, System.Text.StringBuilder targetPath, int maximumLength);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, System.Text.StringBuilder path, uint pathLength, uint flags);

    /// <summary>
    /// Checks the raw argument array before parsing and returns the first error code, or null. It
    /// also returns null when diagnostics were not requested, so callers can run it on every
    /// command line.
    /// </summary>
    public static string ValidateRawArguments(string[] args)
    {
        if (args == null)
        {
            return null;
        }
        bool requested = false;
        for (int index = 0; index < args.Length; index++)
        {
            // A null entry is treated as an empty string, so it matches no key instead of
            // throwing.
            string value = args[index] ?? "";
            // Matches only the bare flag or the flag followed by '='. An argument such as
            // "--performance-diagnostics-x" does not request the mode.
            if (value.StartsWith("--performance-diagnostics", StringComparison.OrdinalIgnoreCase)
                && (value.Length == "--performance-diagnostics".Length
                    || value["--performance-diagnostics".Length] == '='))
            {
                requested = true;
                break;
            }
        }
        if (!requested)
        {
            return null;
        }
        // Any of these keys, bare or with a value, means a mode other than a plain install and
        // rejects the request outright.
        string[] forbidden = new string[] { "selfcheck", "render-shot", "uninstall", "uninstall-purge", "recover", "preview", "auto-start" };
        for (int index = 0; index < forbidden.Length; index++)
        {
            if (HasRawKey(args, forbidden[index]))
            {
                return "PERFORMANCE_DIAGNOSTICS_INSTALL_MODE_REQUIRED";
            }
        }
        string output;
        string silent;
        string systemIntegration;
        string installDir;
        // Each required key must occur exactly once with a non-empty value. For example,
        // "--silent=true --silent=true" counts two occurrences and fails, and a bare "--silent"
        // has an empty value and fails.
        string error = RequireSingleRawValue(args, "performance-diagnostics", out output);
        if (error != null)
        {
            return error;
        }
        // A raw-argument error for silent, system-integration or install-dir is folded into that
        // key's specific code. For performance-diagnostics the raw error code is returned
        // unchanged.
        error = RequireSingleRawValue(args, "silent", out silent);
        if (error != null || !string.Equals(silent, "true", StringComparison.OrdinalIgnoreCase))
        {
            return "PERFORMANCE_DIAGNOSTICS_REQUIRES_EXPLICIT_SILENT_TRUE";
        }
        error = RequireSingleRawValue(args, "system-integration", out systemIntegration);
        if (error != null || !string.Equals(systemIntegration, "false", StringComparison.OrdinalIgnoreCase))
        {
            return "PERFORMANCE_DIAGNOSTICS_REQUIRES_EXPLICIT_SYSTEM_INTEGRATION_FALSE";
        }
        // Surrounding whitespace and double quotes are removed before the drive check, so
        // "\"D:\\App\"" is accepted as D:\App.
        error = RequireSingleRawValue(args, "install-dir", out installDir);
        if (error != null || !IsLocalDriveAbsolute(TrimQuotes(installDir)))
        {
            return "PERFORMANCE_DIAGNOSTICS_REQUIRES_EXPLICIT_ABSOLUTE_INSTALL_DIR";
        }
        if (!IsLocalDriveAbsolute(TrimQuotes(output)))
        {
            return "PERFORMANCE_DIAGNOSTICS_OUTPUT_MUST_BE_ABSOLUTE";
        }
        return null;
    }

    /// <summary>
    /// Applies the same non-install-mode rejection as ValidateRawArguments, but to parsed options.
    /// It throws only on null options.
    /// </summary>
    public static string ValidateParsedMode(InstallerOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException("options");
        }
        if (!options.PerformanceDiagnosticsRequested)
        {
            return null;
        }
        if (!String.IsNullOrWhiteSpace(options.SelfCheckPath)
            || !String.IsNullOrWhiteSpace(options.RenderShot)
            || options.Uninstall
            || options.UninstallPurge
            || !String.IsNullOrWhiteSpace(options.RecoveryAttemptId)
            || options.PreviewMode
            || options.AutoStart)
        {
            return "PERFORMANCE_DIAGNOSTICS_INSTALL_MODE_REQUIRED";
        }
        return null;
    }

    /// <summary>
    /// Uses the executing assembly as the source of the build-id metadata. The overload below lets
    /// another assembly be supplied.
    /// </summary>
    public static string TryStart(InstallerOptions options, out InstallerPerformanceDiagnosticSession session)
    {
        return TryStart(options, System.Reflection.Assembly.GetExecutingAssembly(), out session);
    }

    /// <summary>
    /// Returns null with a null session when diagnostics were not requested. Each check returns on
    /// the first failure, and the global observer is set only after every check has passed and the
    /// authority exists.
    /// </summary>
    internal static string TryStart(
        InstallerOptions options,
        System.Reflection.Assembly evidenceAssembly,
        out InstallerPerformanceDiagnosticSession session)
    {
        session = null;
        if (options == null)
        {
            throw new ArgumentNullException("options");
        }
        if (!options.PerformanceDiagnosticsRequested)
        {
            return null;
        }
        // Requires the value to have been given explicitly, not just to have ended up true. A
        // default silent mode is not enough.
        if (!options.PerformanceDiagnosticsSilentExplicit || !options.Silent)
        {
            return "PERFORMANCE_DIAGNOSTICS_REQUIRES_EXPLICIT_SILENT_TRUE";
        }
        if (!options.PerformanceDiagnosticsSystemIntegrationExplicit || options.SystemIntegrationEnabled)
        {
            return "PERFORMANCE_DIAGNOSTICS_REQUIRES_EXPLICIT_SYSTEM_INTEGRATION_FALSE";
        }
        // Install-dir gets whitespace and quotes trimmed before the drive check. The output path
        // further down is checked exactly as stored.
        if (!options.PerformanceDiagnosticsInstallDirExplicit || !IsLocalDriveAbsolute((options.InstallDir ?? "").Trim().Trim('"')))
        {
            return "PERFORMANCE_DIAGNOSTICS_REQUIRES_EXPLICIT_ABSOLUTE_INSTALL_DIR";
        }
        if (!String.IsNullOrWhiteSpace(options.SelfCheckPath)
            || !String.IsNullOrWhiteSpace(options.RenderShot)
            || options.Uninstall
            || options.UninstallPurge
            || !String.IsNullOrWhiteSpace(options.RecoveryAttemptId)
            || options.PreviewMode
            || options.AutoStart)
        {
            return "PERFORMANCE_DIAGNOSTICS_INSTALL_MODE_REQUIRED";
        }
        // Only a build carrying a valid build id may start a session. A null or empty result stops
        // here.
        string buildId = ReadInternalDiagnosticBuildId(evidenceAssembly);
        if (String.IsNullOrEmpty(buildId))
        {
            return "PERFORMANCE_DIAGNOSTICS_INTERNAL_BUILD_REQUIRED";
        }
        string outputPath;
        string installRootPath;
        try
        {
            // These checks are purely lexical, on full paths. TryCreate later repeats the
            // containment checks on physical paths.
            if (String.IsNullOrWhiteSpace(options.PerformanceDiagnosticsPath)
                || !IsLocalDriveAbsolute(options.PerformanceDiagnosticsPath))
            {
                return "PERFORMANCE_DIAGNOSTICS_OUTPUT_MUST_BE_ABSOLUTE";
            }
            outputPath = Path.GetFullPath(options.PerformanceDiagnosticsPath);
            installRootPath = Path.GetFullPath(options.InstallDir ?? "");
            string fileName = Path.GetFileName(outputPath);
            if (String.IsNullOrWhiteSpace(fileName)
                || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INVALID";
            }
            // A file inside the install directory, or equal to it, is refused. IsSameOrInside
            // compares whole path segments, so C:\Apps\r.json is not inside C:\App.
            if (IsSameOrInside(outputPath, installRootPath))
            {
                return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INSIDE_INSTALL_ROOT";
            }
            string parent = Path.GetDirectoryName(outputPath);
            if (String.IsNullOrEmpty(parent) || !Directory.Exists(parent))
            {
                return "PERFORMANCE_DIAGNOSTICS_OUTPUT_PARENT_INVALID";
            }
            // The parent must already exist and pass the plain-directory check before the output
            // name is examined.
            GenerationPath.RequirePlainDirectory(parent);
            // The report must be a new name. An existing file or directory at that path is refused
            // rather than replaced.
            if (File.Exists(outputPath) || Directory.Exists(outputPath))
            {
                return "PERFORMANCE_DIAGNOSTICS_OUTPUT_OCCUPIED";
            }
            // Exceptions from these path helpers are mapped by the catches below. Malformed paths
            // give OUTPUT_INVALID, and access or data problems give OUTPUT_PATH_UNSAFE.
            GenerationPath.RequireAbsentPath(parent, fileName);
        }
        catch (ArgumentException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INVALID"; }
        catch (NotSupportedException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INVALID"; }
        catch (PathTooLongException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INVALID"; }
        catch (InvalidDataException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_PATH_UNSAFE"; }
        catch (UnauthorizedAccessException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_PATH_UNSAFE"; }
        catch (IOException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_PATH_UNSAFE"; }

        // Only one session can be bound at a time. The check runs before any authority is built.
        if (InstallerPerformanceDiagnostics.Observer != null)
        {
            return "PERFORMANCE_DIAGNOSTICS_OBSERVER_ALREADY_BOUND";
        }
        InstallerPerformanceDiagnosticOutputAuthority authority;
        string outputError = InstallerPerformanceDiagnosticOutputAuthority.TryCreate(
            outputPath,
            installRootPath,
            out authority);
        if (outputError != null)
        {
            return outputError;
        }
        // The session is created only from a fully validated authority. Its observer becomes the
        // process-wide InstallerPerformanceDiagnostics.Observer.
        session = new InstallerPerformanceDiagnosticSession(authority, buildId);
        InstallerPerformanceDiagnostics.Observer = session.Observer;
        return null;
    }

    /// <summary>
    /// Counts arguments equal to "--key" or starting with "--key=", ignoring case. Longer keys with
    /// the same prefix do not count. When several match, the value from the last one is kept, but
    /// any count other than one fails anyway.
    /// </summary>
    static string RequireSingleRawValue(string[] args, string key, out string value)
    {
        value = "";
        string prefix = "--" + key;
        int occurrences = 0;
        for (int index = 0; index < args.Length; index++)
        {
            string current = args[index] ?? "";
            if (!current.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (current.Length == prefix.Length)
            {
                occurrences++;
                value = "";
            }
            else if (current.Length > prefix.Length && current[prefix.Length] == '=')
            {
                occurrences++;
                value = current.Substring(prefix.Length + 1);
            }
        }
        // A single occurrence still fails when its value is empty, as with "--install-dir=". The
        // error code ends with the key name.
        return occurrences == 1 && value.Length > 0
            ? null
            : "PERFORMANCE_DIAGNOSTICS_RAW_ARGUMENT_INVALID:" + key;
    }

    /// <summary>
    /// Reports whether the key appears bare or with "=value". Its value is not examined.
    /// </summary>
    static bool HasRawKey(string[] args, string key)
    {
        string prefix = "--" + key;
        for (int index = 0; index < args.Length; index++)
        {
            string current = args[index] ?? "";
            // The length test runs before indexing at prefix.Length, so a shorter argument cannot
            // index past its end.
            if (String.Equals(current, prefix, StringComparison.OrdinalIgnoreCase)
                || (current.Length > prefix.Length
                    && current[prefix.Length] == '='
                    && current.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }
        return false;
    }

    static string TrimQuotes(string value)
    {
        return (value ?? "").Trim().Trim('"');
    }

    /// <summary>
    /// Accepts only a drive letter, a colon and a slash or backslash. "C:\out" and "c:/out" pass.
    /// Drive-relative "C:out" and UNC or device paths starting with backslashes fail.
    /// </summary>
    static bool IsLocalDriveAbsolute(string value)
    {
        string path = value ?? "";
        return path.Length >= 3
            && Char.IsLetter(path[0])
            && path[1] == ':'
            && (path[2] == '\\' || path[2] == '/')
            && !path.StartsWith("\\\\", StringComparison.Ordinal)
            && !path.StartsWith("\\\\?\\", StringComparison.Ordinal)
            && !path.StartsWith("\\\\.\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Looks for AssemblyMetadata attributes whose key is exactly "InternalDiagnosticBuildId". Any
    /// reflection failure is treated as no build id.
    /// </summary>
    static string ReadInternalDiagnosticBuildId(System.Reflection.Assembly assembly)
    {
        if (assembly == null)
        {
            return null;
        }
        string value = null;
        int count = 0;
        try
        {
            foreach (object attribute in assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false))
            {
                System.Reflection.AssemblyMetadataAttribute metadata
                    = attribute as System.Reflection.AssemblyMetadataAttribute;
                if (metadata != null && String.Equals(
                    metadata.Key,
                    "InternalDiagnosticBuildId",
                    StringComparison.Ordinal))
                {
                    // The count catches duplicates. Two attributes with this key make the build id
                    // unusable even if both values are valid.
                    count++;
                    value = (metadata.Value ?? "").Trim();
                }
            }
        }
        catch
        {
            return null;
        }
        if (count != 1 || !IsDiagnosticBuildId(value))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// A build id is 1 to 64 characters, starts with an ASCII letter or digit, and continues with
    /// those or '.', '_' or '-'. "r12.a-b" passes, while ".r12" and anything with a space fail.
    /// </summary>
    static bool IsDiagnosticBuildId(string value)
    {
        if (String.IsNullOrEmpty(value) || value.Length > 64 || !IsAsciiAlphaNumeric(value[0]))
        {
            return false;
        }
        for (int index = 1; index < value.Length; index++)
        {
            char current = value[index];
            if (!IsAsciiAlphaNumeric(current) && current != '.' && current != '_' && current != '-')
            {
                return false;
            }
        }
        return true;
    }

    static bool IsAsciiAlphaNumeric(char value)
    {
        return (value >= 'A' && value <= 'Z')
            || (value >= 'a' && value <= 'z')
            || (value >= '0' && value <= '9');
    }

    /// <summary>
    /// Throws InvalidDataException unless the path sits on a ready, fixed, NTFS drive-letter volume
    /// that is not a subst alias, and returns the full path. TryCreate runs it on both the output
    /// and the install root.
    /// </summary>
    internal static string RequireSupportedLocalNtfsPath(string path)
    {
        if (!IsLocalDriveAbsolute(path))
        {
            throw new InvalidDataException("PERFORMANCE_DIAGNOSTICS_LOCAL_PATH_REQUIRED");
        }
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full);
        // For a drive-letter path, the root is three characters such as "C:\". Any other shape is
        // refused.
        if (String.IsNullOrEmpty(root) || root.Length != 3)
        {
            throw new InvalidDataException("PERFORMANCE_DIAGNOSTICS_VOLUME_REQUIRED");
        }
        DriveInfo drive = new DriveInfo(root);
        if (!drive.IsReady
            || drive.DriveType != DriveType.Fixed
            || !String.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("PERFORMANCE_DIAGNOSTICS_FIXED_NTFS_REQUIRED");
        }
        // Passes just the drive name, e.g. "C:", to QueryDosDevice to read what that letter maps
        // to.
        string target = QueryDriveTarget(root.Substring(0, 2));
        // A target that itself names another drive letter, such as "\??\D:\dir", marks a subst
        // drive and is refused.
        if (IsSubstTarget(target))
        {
            throw new InvalidDataException("PERFORMANCE_DIAGNOSTICS_SUBST_FORBIDDEN");
        }
        if (String.IsNullOrWhiteSpace(target))
        {
            throw new InvalidDataException("PERFORMANCE_DIAGNOSTICS_DOS_DEVICE_REQUIRED");
        }
        return full;
    }

    /// <summary>
    /// Returns the NT-namespace physical path for a path that may not exist yet. It walks up to the
    /// nearest existing directory, resolves that directory through its handle, then reattaches the
    /// missing names. For C:\out\new\r.json with only C:\out present, the suffix is collected as
    /// [r.json, new] and appended in reverse order.
    /// </summary>
    internal static string ResolveProjectedPhysicalPath(string path)
    {
        string full = Path.GetFullPath(path);
        GenerationPath.RequireNoReparseExistingPath(full);
        List<string> missingSuffix = new List<string>();
        string current = full;
        // Every missing component must be absent, not a file. Reaching the top of the path without
        // finding a directory throws.
        while (!Directory.Exists(current))
        {
            if (File.Exists(current))
            {
                throw new InvalidDataException("PERFORMANCE_DIAGNOSTICS_PATH_COMPONENT_IS_FILE");
            }
            string name = Path.GetFileName(current);
            string parent = Path.GetDirectoryName(current);
            if (String.IsNullOrEmpty(name)
                || String.IsNullOrEmpty(parent)
                || String.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("PERFORMANCE_DIAGNOSTICS_EXISTING_ANCESTOR_MISSING");
            }
            missingSuffix.Add(name);
            current = parent;
        }
        // The existing ancestor must pass the plain-directory check before it is opened to read
        // its final path.
        current = GenerationPath.RequirePlainDirectory(current);
        // The trailing backslash is trimmed so each appended name is joined by exactly one
        // separator.
        string physical = FinalDirectoryPath(current).TrimEnd('\\');
        for (int index = missingSuffix.Count - 1; index >= 0; index--)
        {
            physical = physical + "\\" + missingSuffix[index];
        }
        return physical;
    }

    /// <summary>
    /// Lexical containment on full paths, ignoring case. Appending a separator to the stem stops a
    /// sibling that shares a prefix, such as C:\Apps, from counting as inside C:\App.
    /// </summary>
    internal static bool IsSameOrInside(string path, string directory)
    {
        string full = Path.GetFullPath(path);
        string stem = Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        return String.Equals(full, stem, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(stem + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The same segment-bounded containment test, for physical paths from
    /// ResolveProjectedPhysicalPath. It throws rather than treating an empty path as a match.
    /// </summary>
    internal static bool IsSameOrInsidePhysical(string path, string directory)
    {
        string left = (path ?? "").TrimEnd('\\');
        string right = (directory ?? "").TrimEnd('\\');
        if (left.Length == 0 || right.Length == 0)
        {
            throw new InvalidDataException("PERFORMANCE_DIAGNOSTICS_PHYSICAL_PATH_EMPTY");
        }
        return String.Equals(left, right, StringComparison.OrdinalIgnoreCase)
            || left.StartsWith(right + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opens a directory handle that shares read and write but not delete. While the caller holds
    /// it, other attempts to delete or rename the directory fail. BackupSemantics is what allows
    /// CreateFile to open a directory. The caller owns and must dispose the handle.
    /// </summary>
    internal static Microsoft.Win32.SafeHandles.SafeFileHandle OpenDirectoryNoDeleteLease(string directory)
    {
        Microsoft.Win32.SafeHandles.SafeFileHandle handle = CreateFile(
            directory,
            FileReadAttributes,
            ShareReadWrite,
            IntPtr.Zero,
            OpenExisting,
            BackupSemantics,
            IntPtr.Zero);
        if (handle == null || handle.IsInvalid)
        {
            if (handle != null)
            {
                handle.Dispose();
            }
            throw new IOException(
                "PERFORMANCE_DIAGNOSTICS_PARENT_LEASE_FAILED:"
                + System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return handle;
    }

    /// <summary>
    /// Starts with a 1024-character buffer and doubles it only on ERROR_INSUFFICIENT_BUFFER: 1024,
    /// 2048, and so on up to 32768. A failure at 32768, or any other error, throws with the Win32
    /// error code.
    /// </summary>
    static string QueryDriveTarget(string driveName)
    {
        int capacity = 1024;
        for (;;)
        {
            System.Text.StringBuilder target = new System.Text.StringBuilder(capacity);
            uint length = QueryDosDevice(driveName, target, target.Capacity);
            if (length != 0)
            {
                return target.ToString();
            }
            int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (error != ErrorInsufficientBuffer || capacity >= 32768)
            {
                throw new IOException(
                    "PERFORMANCE_DIAGNOSTICS_DOS_DEVICE_QUERY_FAILED:"
                    + error.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            capacity *= 2;
        }
    }

    /// <summary>
    /// Recognises targets that point back into the DOS-device namespace at a drive letter, under
    /// either of the two prefixes.
    /// </summary>
    static bool IsSubstTarget(string target)
    {
        return IsDriveAliasTarget(target, "\\??\\")
            || IsDriveAliasTarget(target, "\\DosDevices\\");
    }

    /// <summary>
    /// Besides the prefix, it requires a letter followed by ':' right after it. The length test
    /// ensures both characters exist.
    /// </summary>
    static bool IsDriveAliasTarget(string target, string prefix)
    {
        if (String.IsNullOrEmpty(target) || !target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        int index = prefix.Length;
        return target.Length > index + 1 && Char.IsLetter(target[index]) && target[index + 1] == ':';
    }

    /// <summary>
    /// Returns the directory's final path with VOLUME_NAME_NT, so links and drive letters resolve
    /// to the volume's NT device name. The handle shares delete so that it does not conflict with
    /// the no-delete lease.
    /// </summary>
    static string FinalDirectoryPath(string directory)
    {
        using (Microsoft.Win32.SafeHandles.SafeFileHandle handle = CreateFile(
            directory,
            FileReadAttributes,
            ShareReadWriteDelete,
            IntPtr.Zero,
            OpenExisting,
            BackupSemantics,
            IntPtr.Zero))
        {
            if (handle == null || handle.IsInvalid)
            {
                throw new IOException(
                    "PERFORMANCE_DIAGNOSTICS_FINAL_PATH_OPEN_FAILED:"
                    + System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            int capacity = 1024;
            for (;;)
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder(capacity);
                uint required = GetFinalPathNameByHandle(
                    handle,
                    builder,
                    (uint)builder.Capacity,
                    VolumeNameNt);
                // A zero return means the call failed. It is reported with the Win32 error code
                // rather than retried.
                if (required == 0)
                {
                    throw new IOException(
                        "PERFORMANCE_DIAGNOSTICS_FINAL_PATH_READ_FAILED:"
                        + System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                // A fitting path returns its length without the terminator, which is below the
                // capacity. Too small a buffer returns the size needed. For example, a
                // 1500-character path in a 1024 buffer returns 1501, and the next try uses 1502.
                if (required < builder.Capacity)
                {
                    return builder.ToString();
                }
                if (required > 32767)
                {
                    throw new IOException("PERFORMANCE_DIAGNOSTICS_FINAL_PATH_TOO_LONG");
                }
                capacity = checked((int)required + 1);
            }
        }
    }
}

/// <summary>
/// Holds a validated report path together with a snapshot of its parent directory. Later writes go
/// through RequireCurrent, which refuses to publish if the parent has been replaced or moved since
/// validation.
/// </summary>
internal sealed class InstallerPerformanceDiagnosticOutputAuthority
{
    /// <summary>
    /// Parent directory as a full path, the identity string from GenerationFileIdentity.Capture,
    /// and the resolved NT physical path. All three are compared on each RequireCurrent call.
    /// </summary>
    readonly string parentPath;
    readonly string parentIdentity;
    readonly string parentPhysicalPath;

    InstallerPerformanceDiagnosticOutputAuthority(
        string outputPath,
        string parentPathValue,
        string parentIdentityValue,
        string parentPhysicalPathValue)
    {
        OutputPath = outputPath;
        parentPath = parentPathValue;
        parentIdentity = parentIdentityValue;
        parentPhysicalPath = parentPhysicalPathValue;
    }

    internal string OutputPath
    {
        get;
        private set;
    }

    /// <summary>
    /// Runs the volume checks and the physical-path containment checks on top of TryStart's lexical
    /// ones. It returns an error code instead of throwing, and sets the authority only on success.
    /// </summary>
    internal static string TryCreate(
        string output,
        string installRoot,
        out InstallerPerformanceDiagnosticOutputAuthority authority)
    {
        authority = null;
        try
        {
            // Both paths must be on fixed local NTFS volumes before any physical path is resolved.
            string outputPath = InstallerPerformanceDiagnosticAdmission.RequireSupportedLocalNtfsPath(output);
            string installRootPath = InstallerPerformanceDiagnosticAdmission.RequireSupportedLocalNtfsPath(installRoot);
            string parentPath = GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(outputPath));
            string fileName = Path.GetFileName(outputPath);
            GenerationPath.RequireAbsentPath(parentPath, fileName);
            // Comparing physical paths catches containment that lexical paths hide, such as an
            // output reached through a link or another drive letter that maps to the same
            // location.
            string outputPhysical = InstallerPerformanceDiagnosticAdmission.ResolveProjectedPhysicalPath(outputPath);
            string installRootPhysical = InstallerPerformanceDiagnosticAdmission.ResolveProjectedPhysicalPath(installRootPath);
            if (InstallerPerformanceDiagnosticAdmission.IsSameOrInsidePhysical(outputPhysical, installRootPhysical))
            {
                return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INSIDE_INSTALL_ROOT";
            }
            if (InstallerForm.IsAnyOwnedStagingPath(outputPath))
            {
                return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INSIDE_CONTAINER_STAGING";
            }
            // GetTempPath ends with a separator. It is trimmed unless it is a bare drive root,
            // because trimming "C:\" would leave the drive-relative "C:".
            string temporaryRoot = Path.GetFullPath(Path.GetTempPath());
            string temporaryDriveRoot = Path.GetPathRoot(temporaryRoot);
            if (!String.Equals(temporaryRoot, temporaryDriveRoot, StringComparison.OrdinalIgnoreCase))
            {
                temporaryRoot = temporaryRoot.TrimEnd('\\', '/');
            }
            string temporaryPhysical = InstallerPerformanceDiagnosticAdmission.ResolveProjectedPhysicalPath(temporaryRoot);
            if (InstallerForm.IsAnyOwnedStagingPhysicalPath(outputPhysical, temporaryPhysical))
            {
                return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INSIDE_CONTAINER_STAGING";
            }
            // Refuses an output inside the per-install-root download workspace. Its location is
            // derived from the install root, so it is checked whether or not it exists yet.
            string payloadParent = PreparedPayloadWorkspace.FindPayloadIsolationParent(installRootPath);
            string workspacePath = Path.Combine(
                payloadParent,
                PreparedPayloadWorkspace.NameForInstallRoot(installRootPath));
            string workspacePhysical = InstallerPerformanceDiagnosticAdmission.ResolveProjectedPhysicalPath(workspacePath);
            if (InstallerPerformanceDiagnosticAdmission.IsSameOrInsidePhysical(outputPhysical, workspacePhysical))
            {
                return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INSIDE_DOWNLOAD_WORKSPACE";
            }
            // Identity and physical path are each taken twice, and a mismatch between the two
            // readings means the parent changed while it was being inspected.
            string parentIdentity = GenerationFileIdentity.Capture(parentPath);
            string parentPhysical = InstallerPerformanceDiagnosticAdmission.ResolveProjectedPhysicalPath(parentPath);
            if (!String.Equals(parentIdentity, GenerationFileIdentity.Capture(parentPath), StringComparison.OrdinalIgnoreCase)
                || !String.Equals(parentPhysical, InstallerPerformanceDiagnosticAdmission.ResolveProjectedPhysicalPath(parentPath), StringComparison.OrdinalIgnoreCase))
            {
                return "PERFORMANCE_DIAGNOSTICS_OUTPUT_PARENT_CHANGED";
            }
            authority = new InstallerPerformanceDiagnosticOutputAuthority(
                outputPath,
                parentPath,
                parentIdentity,
                parentPhysical);
            return null;
        }
        catch (ArgumentException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INVALID"; }
        catch (NotSupportedException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INVALID"; }
        catch (PathTooLongException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_INVALID"; }
        catch (UnauthorizedAccessException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_PATH_UNSAFE"; }
        catch (IOException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_PATH_UNSAFE"; }
        catch (InvalidDataException) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_PATH_UNSAFE"; }
        catch (Exception exception) { return "PERFORMANCE_DIAGNOSTICS_OUTPUT_VALIDATION_FAILED:" + exception.GetType().Name; }
    }

    /// <summary>
    /// Throws unless the parent is still a plain directory, the report name is still absent, and
    /// the parent's identity and physical path match the snapshot taken in TryCreate.
    /// </summary>
    internal void RequireCurrent()
    {
        string fileName = Path.GetFileName(OutputPath);
        GenerationPath.RequirePlainDirectory(parentPath);
        GenerationPath.RequireAbsentPath(parentPath, fileName);
        if (!String.Equals(parentIdentity, GenerationFileIdentity.Capture(parentPath), StringComparison.OrdinalIgnoreCase)
            || !String.Equals(parentPhysicalPath, InstallerPerformanceDiagnosticAdmission.ResolveProjectedPhysicalPath(parentPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("PERFORMANCE_DIAGNOSTICS_OUTPUT_PARENT_CHANGED");
        }
    }

    /// <summary>
    /// Writes the content as BOM-less UTF-8 to a temporary file in the parent, verifies it, then
    /// renames it to OutputPath. Everything happens while the no-delete lease on the parent is
    /// held.
    /// </summary>
    internal void PublishCanonicalText(string content)
    {
        if (content == null)
        {
            throw new ArgumentNullException("content");
        }
        // A fresh GUID makes the temporary name unique. Keeping it in the same parent makes the
        // publish a rename within one directory.
        string temporaryPath = Path.Combine(
            parentPath,
            ".performance-diagnostics-" + Guid.NewGuid().ToString("N") + ".tmp");
        string temporaryIdentity = null;
        bool published = false;
        // The lease stops the parent from being deleted or renamed between the RequireCurrent
        // checks and the final move.
        using (InstallerPerformanceDiagnosticAdmission.OpenDirectoryNoDeleteLease(parentPath))
        {
            try
            {
                RequireCurrent();
                byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(content);
                // CreateNew fails if the name already exists, and FileShare.None keeps other
                // openers out while writing. WriteThrough and Flush(true) push the bytes to disk
                // before the file is closed.
                using (FileStream stream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough))
                {
                    // The identity comes from the open handle and requires a single-link regular
                    // file. Setting it also marks the temporary file as created here, which is
                    // what permits the cleanup in finally.
                    temporaryIdentity = GenerationFileIdentity.RequireSingleLinkRegularFileHandle(
                        stream,
                        Path.GetFileName(temporaryPath));
                    PublishFault("after-temp-create-before-write");
                    stream.Write(bytes, 0, bytes.Length);
                    PublishFault("after-temp-write-before-flush");
                    stream.Flush(true);
                }
                // After closing, the file must still have the same identity and must read back to
                // exactly the same text.
                if (!String.Equals(
                        temporaryIdentity,
                        GenerationFileIdentity.CaptureImmutableFile(temporaryPath),
                        StringComparison.OrdinalIgnoreCase)
                    || !String.Equals(
                        File.ReadAllText(temporaryPath, new System.Text.UTF8Encoding(false)),
                        content,
                        StringComparison.Ordinal))
                {
                    throw new IOException("PERFORMANCE_DIAGNOSTICS_TEMP_READBACK_MISMATCH");
                }
                // The parent is rechecked right before the rename, together with the temporary
                // file's identity, to narrow the window between verification and publication.
                RequireCurrent();
                if (!String.Equals(
                    temporaryIdentity,
                    GenerationFileIdentity.CaptureImmutableFile(temporaryPath),
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("PERFORMANCE_DIAGNOSTICS_TEMP_CHANGED");
                }
                // File.Move does not overwrite, so an output name that appeared after the checks
                // makes the move throw instead of replacing it.
                File.Move(temporaryPath, OutputPath);
                // Set straight after the move so the cleanup in finally can never delete the
                // published report, even if the readback below fails.
                published = true;
                if (!String.Equals(
                        temporaryIdentity,
                        GenerationFileIdentity.CaptureImmutableFile(OutputPath),
                        StringComparison.OrdinalIgnoreCase)
                    || !String.Equals(
                        File.ReadAllText(OutputPath, new System.Text.UTF8Encoding(false)),
                        content,
                        StringComparison.Ordinal))
                {
                    throw new IOException("PERFORMANCE_DIAGNOSTICS_REPORT_READBACK_MISMATCH");
                }
            }
            finally
            {
                // Cleanup runs only when the temporary file was created here and not published. It
                // deletes the file only if the name still carries the identity recorded at
                // creation, so a different file there is left alone. Cleanup errors are swallowed
                // so they cannot replace the original exception.
                if (!published && temporaryIdentity != null)
                {
                    try
                    {
                        string currentIdentity;
                        if (GenerationPath.TryGetPlainFileIdentity(temporaryPath, out currentIdentity)
                            && String.Equals(currentIdentity, temporaryIdentity, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(temporaryPath);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
    }

    static void PublishFault(string point)
    {
    }
}
