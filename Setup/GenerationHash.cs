/*
 * Holds proof records, an injected-crash exception, timing helpers, SHA-256 hashing and canonical
 * JSON. GenerationHash turns bytes, text, files or streams into lowercase hex digests. Stream
 * hashing reads the global performance observer once. When that observer is set, it reports
 * elapsed ticks and byte counts through InstallerPerformanceDiagnostics. That class passes each
 * callback under one lock and swallows observer exceptions. GenerationJson parses with a shared
 * JavaScriptSerializer and writes JSON with ordinally sorted keys, so equal data yields equal text
 * and, through GenerationHash.Text, equal digests. Its field readers reject missing or mistyped
 * values with coded InvalidDataException messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.CodeDom.Compiler;
using System.Text;
using System.Threading.Tasks;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Field-only record of digests, identities, payloads and relative paths for pointer, install
/// receipt, rollback slot and both launcher pointers; it has no logic of its own.
/// </summary>
internal sealed class GenerationCommitBoundaryProof
{
    public string PointerSha256;
    public string PointerIdentity;
    public string InstallReceiptSha256;
    public string InstallReceiptIdentity;
    public string RollbackPointerIdentity;
    public string RollbackInstallReceiptIdentity;
    public string RollbackSlotRelativePath;
    public string RollbackSlotSha256;
    public string RollbackSlotIdentity;
    public string RollbackGenerationDirectoryIdentity;
    public string VersionDirectoryIdentity;
    public string LauncherActivePayload;
    public string LauncherActiveSha256;
    public string LauncherActiveIdentity;
    public string LauncherActiveTargetRelativePath;
    public string LauncherActiveTargetSha256;
    public string LauncherActiveTargetIdentity;
    public string LauncherFallbackPayload;
    public string LauncherFallbackSha256;
    public string LauncherFallbackIdentity;
    public string LauncherFallbackTargetRelativePath;
    public string LauncherFallbackTargetSha256;
    public string LauncherFallbackTargetIdentity;
}

/// <summary>
/// Field-only record for one rollback slot, pairing its path, payload, digest and identities with a
/// staged copy and an Existing flag.
/// </summary>
internal sealed class GenerationRollbackSlotProof
{
    public string GenerationId;
    public string RelativePath;
    public string Path;
    public string Payload;
    public string Sha256;
    public string Identity;
    public string GenerationDirectoryIdentity;
    public GenerationStagedText Staged;
    public bool Existing;
}

internal sealed class GenerationInjectedCrashException : Exception
{
    /// <summary>
    /// The message is the fixed prefix plus the point name, so a point of "after-stage" produces
    /// "INJECTED_CRASH:after-stage".
    /// </summary>
    public GenerationInjectedCrashException(string point)
        : base("INJECTED_CRASH:" + point) { }
}

/// <summary>
/// Scope and category strings for the timing observer. Callers pass them as the first two callback
/// arguments.
/// </summary>
internal static class InstallerPerformanceDiagnostics
{
    public const string ContainerMaterializationScope = "container-materialization";
    public const string PretransactionVerificationScope = "pretransaction-verification";
    public const string CandidateMaterializationScope = "candidate-materialization";
    public const string PackageTreeScope = "package-tree";
    public const string MeasurementWindow = "measurement-window";
    public const string ZipPreflight = "zip-preflight";
    public const string ZipExtractRead = "zip-extract-read";
    public const string InstalledComponentRead = "installed-component-read";
    public const string TargetWrite = "target-write";
    public const string DurableFlush = "durable-flush";
    public const string FileIdentitySha = "file-identity-sha";
    public const string DirectoryTreeScan = "directory-tree-scan";
    public const string OtherResidual = "other-residual";

    /// <summary>
    /// One process-wide callback. When it is null, timing is skipped entirely: Start returns 0 and
    /// Record and RecordElapsed return at once.
    /// </summary>
    internal static InstallerPerformanceObserver Observer;
    /// <summary>
    /// Serialises every observer invocation, so a callback never runs on two threads at the same
    /// time.
    /// </summary>
    private static readonly object ObserverLock = new object();

    /// <summary>
    /// Callers read the field once and pass that value to both Start and Record, so a change to
    /// Observer in between cannot pair a start with a different observer.
    /// </summary>
    internal static InstallerPerformanceObserver Snapshot()
    {
        return Observer;
    }

    internal static long Start(InstallerPerformanceObserver observer)
    {
        return observer == null ? 0L : Stopwatch.GetTimestamp();
    }

    internal static void Record(InstallerPerformanceObserver observer, string scope, string category, long started, long workUnits)
    {
        if (observer == null) return;
        // The elapsed value is in Stopwatch timestamp ticks, not milliseconds. Converting it needs
        // Stopwatch.Frequency.
        long elapsed = Stopwatch.GetTimestamp() - started;
        RecordElapsed(observer, scope, category, elapsed, workUnits);
    }

    internal static void RecordElapsed(InstallerPerformanceObserver observer, string scope, string category, long elapsed, long workUnits)
    {
        if (observer == null) return;
        try
        {
            lock (ObserverLock)
            {
                // Null scope or category becomes "", and a negative elapsed or workUnits value is
                // clamped to 0 before the callback sees it.
                observer(
                    scope ?? "",
                    category ?? "",
                    Math.Max(0L, elapsed),
                    Math.Max(0L, workUnits));
            }
        }
        catch
        {
            // Observational failure cannot change installer state or timing evidence.
        }
    }

    /// <summary>
    /// Folds phase names into scopes by prefix. For example, "pretransaction-verify" maps to the
    /// pretransaction scope and "zip-read" maps to candidate materialization. A name starting with
    /// "package-tree" maps to that scope, null or "" gives "unspecified", and anything else such as
    /// "hash" is returned unchanged.
    /// </summary>
    internal static string ScopeForPhase(string phase)
    {
        string value = phase ?? "";
        if (value.StartsWith("pretransaction-", StringComparison.Ordinal))
            return PretransactionVerificationScope;
        if (value.StartsWith("zip-", StringComparison.Ordinal))
            return CandidateMaterializationScope;
        if (value.StartsWith(PackageTreeScope, StringComparison.Ordinal))
            return PackageTreeScope;
        return value.Length == 0 ? "unspecified" : value;
    }
}

internal static class GenerationHash
{
    public static string Bytes(byte[] bytes)
    {
        // Produces 64 lowercase hex characters from the 32-byte digest.
        using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes));
    }

    public static string Text(string text)
    {
        // Encodes as UTF-8 without a byte-order mark, and treats null as "", so Text(null) and
        // Text("") give the same digest.
        return Bytes(new UTF8Encoding(false).GetBytes(text ?? ""));
    }

    public static string File(string path)
    {
        // Uses "hash" as the phase, which ScopeForPhase returns unchanged as the timing scope.
        return File(path, null, "hash");
    }

    public static string File(string path, Action<string> observer, string phase)
    {
        // FileShare.Read lets other readers in but refuses writers while the digest is taken. The
        // 1 MiB buffer and SequentialScan suit one front-to-back pass.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            return Stream(stream, observer, phase);
    }

    public static string Stream(Stream stream)
    {
        return Stream(stream, null, "hash");
    }

    public static string Stream(Stream stream, Action<string> observer, string phase)
    {
        InstallerPerformanceObserver performanceObserver = InstallerPerformanceDiagnostics.Snapshot();
        // With no observer, hashing runs with no extra Length query or timestamps.
        if (performanceObserver == null) return StreamCore(stream, observer, phase);
        long size = 0L;
        // The stream length is the work-unit count. It stays 0 for non-seekable streams or when
        // Length throws, so measurement cannot fail the hash.
        try { if (stream != null && stream.CanSeek) size = Math.Max(0L, stream.Length); }
        catch { size = 0L; }
        long started = InstallerPerformanceDiagnostics.Start(performanceObserver);
        try { return StreamCore(stream, observer, phase); }
        finally
        {
            // Runs in finally, so time is recorded even when hashing throws.
            InstallerPerformanceDiagnostics.Record(
                performanceObserver,
                InstallerPerformanceDiagnostics.ScopeForPhase(phase),
                InstallerPerformanceDiagnostics.FileIdentitySha,
                started,
                size);
        }
    }

    private static string StreamCore(Stream stream, Action<string> observer, string phase)
    {
        if (stream == null) throw new ArgumentNullException("stream");
        // Rewinding makes the digest cover the whole content whatever the caller's position was.
        // Non-seekable streams are hashed from where they stand.
        if (stream.CanSeek) stream.Position = 0L;
        using (SHA256 sha = SHA256.Create())
        {
            // Synchronous identity remains the only authority. Large files use
            // owned staging buffers and one read deliberately remains ahead of
            // hashing, overlapping device latency with the SHA transform.
            if (stream.CanSeek && stream.Length >= 8L * 1024 * 1024)
            {
                byte[] active = new byte[4 * 1024 * 1024];
                byte[] prefetch = new byte[4 * 1024 * 1024];
                // The progress callback fires once before the first read and once per loop pass,
                // each time with the same phase string.
                if (observer != null) observer(phase);
                int count = stream.Read(active, 0, active.Length);
                while (count > 0)
                {
                    if (observer != null) observer(phase);
                    // The async read must target the other buffer, because TransformBlock is still
                    // consuming active. Waiting on its result before the swap guarantees prefetch
                    // is complete when it becomes active.
                    Task<int> pending = stream.ReadAsync(prefetch, 0, prefetch.Length);
                    sha.TransformBlock(active, 0, count, active, 0);
                    count = pending.GetAwaiter().GetResult();
                    byte[] spare = active;
                    active = prefetch;
                    prefetch = spare;
                }
            }
            else
            {
                byte[] buffer = new byte[1024 * 1024];
                while (true)
                {
                    if (observer != null) observer(phase);
                    // A zero-byte read is the only exit, so short reads that return fewer bytes
                    // than requested are still fully hashed.
                    int count = stream.Read(buffer, 0, buffer.Length);
                    if (count == 0) break;
                    sha.TransformBlock(buffer, 0, count, buffer, 0);
                }
            }
            // An empty final block completes the digest so that sha.Hash becomes available.
            sha.TransformFinalBlock(new byte[0], 0, 0);
            string result = Hex(sha.Hash);
            // The stream is left rewound, so a caller can re-read or copy it after hashing.
            if (stream.CanSeek) stream.Position = 0L;
            return result;
        }
    }

    private static string Hex(byte[] bytes)
    {
        StringBuilder builder = new StringBuilder(bytes.Length * 2);
        // Two lowercase hex digits per byte, using the invariant culture.
        foreach (byte value in bytes) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
        return builder.ToString();
    }
}

internal static class GenerationJson
{
    /// <summary>
    /// One serializer instance is shared for parsing and for escaping strings and keys.
    /// </summary>
    private static readonly JavaScriptSerializer Parser = new JavaScriptSerializer();

    /// <summary>
    /// Emits compact JSON with no whitespace and ordinally sorted object keys. Equal maps built in
    /// different insertion orders therefore serialise identically.
    /// </summary>
    public static string Canonical(object value)
    {
        StringBuilder output = new StringBuilder();
        Append(output, value);
        return output.ToString();
    }

    public static Dictionary<string, object> ParseObject(string json)
    {
        // Only a top-level JSON object is accepted. Arrays and scalars fail the cast and throw
        // JSON_OBJECT_REQUIRED.
        Dictionary<string, object> result = Parser.DeserializeObject(json) as Dictionary<string, object>;
        if (result == null) throw new InvalidDataException("JSON_OBJECT_REQUIRED");
        return result;
    }

    /// <summary>
    /// A missing or null key throws when required and otherwise yields "". A non-string value
    /// always throws, and an empty string counts as missing when required.
    /// </summary>
    public static string String(Dictionary<string, object> map, string key, bool required)
    {
        object value;
        if (!map.TryGetValue(key, out value) || value == null)
        {
            if (required) throw new InvalidDataException("JSON_FIELD_REQUIRED:" + key);
            return "";
        }
        string text = value as string;
        if (text == null) throw new InvalidDataException("JSON_STRING_REQUIRED:" + key);
        if (required && text.Length == 0) throw new InvalidDataException("JSON_FIELD_REQUIRED:" + key);
        return text;
    }

    public static int Integer(Dictionary<string, object> map, string key)
    {
        object value;
        if (!map.TryGetValue(key, out value) || value == null) throw new InvalidDataException("JSON_FIELD_REQUIRED:" + key);
        // Convert.ToInt32 also accepts numeric strings such as "12" and rounds fractional numbers.
        // Overflow or non-numeric input is rethrown as JSON_INTEGER_REQUIRED.
        try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
        catch { throw new InvalidDataException("JSON_INTEGER_REQUIRED:" + key); }
    }

    public static Dictionary<string, object> Object(Dictionary<string, object> map, string key)
    {
        object value;
        if (!map.TryGetValue(key, out value) || value == null) throw new InvalidDataException("JSON_FIELD_REQUIRED:" + key);
        Dictionary<string, object> result = value as Dictionary<string, object>;
        if (result == null) throw new InvalidDataException("JSON_OBJECT_REQUIRED:" + key);
        return result;
    }

    /// <summary>
    /// JavaScriptSerializer yields object[] for arrays. An ArrayList is also accepted and copied
    /// into a new array.
    /// </summary>
    public static object[] Array(Dictionary<string, object> map, string key)
    {
        object value;
        if (!map.TryGetValue(key, out value) || value == null) throw new InvalidDataException("JSON_FIELD_REQUIRED:" + key);
        object[] array = value as object[];
        if (array != null) return array;
        ArrayList list = value as ArrayList;
        if (list != null) return list.ToArray();
        throw new InvalidDataException("JSON_ARRAY_REQUIRED:" + key);
    }

    private static void Append(StringBuilder output, object value)
    {
        if (value == null)
        {
            output.Append("null");
            return;
        }
        // Strings are tested before IEnumerable because a string would otherwise be written as a
        // list of characters. JavaScriptSerializer supplies quoting and escaping.
        string text = value as string;
        if (text != null)
        {
            output.Append(Parser.Serialize(text));
            return;
        }
        if (value is bool)
        {
            output.Append((bool)value ? "true" : "false");
            return;
        }
        // Dictionaries are tested before IEnumerable, since enumerating them would emit entries
        // instead of key/value pairs.
        IDictionary dictionary = value as IDictionary;
        if (dictionary != null)
        {
            List<string> keys = new List<string>();
            foreach (object rawKey in dictionary.Keys)
            {
                string key = rawKey as string;
                // Every key must be a string; one non-string key rejects the whole value.
                if (key == null) throw new InvalidDataException("JSON_KEY_MUST_BE_STRING");
                keys.Add(key);
            }
            // Ordinal sorting makes key order culture-independent. For example, {"b":1,"a":true}
            // is written as {"a":true,"b":1}.
            keys.Sort(StringComparer.Ordinal);
            output.Append('{');
            for (int index = 0; index < keys.Count; index++)
            {
                if (index != 0) output.Append(',');
                output.Append(Parser.Serialize(keys[index]));
                output.Append(':');
                Append(output, dictionary[keys[index]]);
            }
            output.Append('}');
            return;
        }
        IEnumerable enumerable = value as IEnumerable;
        if (enumerable != null)
        {
            output.Append('[');
            bool first = true;
            foreach (object item in enumerable)
            {
                if (!first) output.Append(',');
                Append(output, item);
                first = false;
            }
            output.Append(']');
            return;
        }
        // Numbers are written with the invariant culture, so the decimal separator is always '.'.
        if (value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong || value is decimal || value is double || value is float)
        {
            output.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            return;
        }
        // Any other type, such as char, an enum or a custom object, is rejected with its type
        // name.
        throw new InvalidDataException("JSON_VALUE_UNSUPPORTED:" + value.GetType().FullName);
    }
}
