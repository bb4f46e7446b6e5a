/*
 * Builds, checks, reads and stages small JSON pointer records that name the active launcher
 * executable relative to an install root, together with that executable's SHA-256. BuildPayload
 * and BuildForExistingTarget produce canonical JSON, and ValidatePayload is the single gate that
 * every path goes through. ValidatePayload re-parses the payload, checks the schema, kind and path
 * scope, and re-hashes the target under a read lease. TryRead and FromStaged first read the
 * pointer file strictly and then validate it. Stage validates a payload, writes it through
 * GenerationDurableFile, and then re-reads the file to confirm what landed on disk.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class GenerationLauncherPointerV1 {
    /// <summary>
    /// Rejects empty pointer files and any larger than 64 KiB; the cap also keeps the (int) cast of
    /// the stream length safe.
    /// </summary>
    private const int MaxPointerBytes = 64 * 1024;
    public const string ActiveRelativePath = "install/launcher-pointer/active.json";
    public const string FallbackRelativePath = "install/launcher-pointer/fallback.json";
    public const string LegacyLauncherRelativePath = "99SimulatorLauncher.exe";
    /// <summary>
    /// No BOM is emitted, and invalid byte sequences throw DecoderFallbackException instead of
    /// being replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Exactly 64 hex digits in either case, so every later hash comparison is case-insensitive.
    /// </summary>
    private static readonly Regex Sha256 = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

    public static string BuildPayload(string targetRelativePath, string targetSha256, bool allowLegacyLauncher) {
        string target = RequireTargetRelativePath(targetRelativePath, allowLegacyLauncher);
        // A null hash is tested as "" so it fails with the SHA error rather than a null exception.
        if (!Sha256.IsMatch(targetSha256 ?? "")) throw new InvalidDataException("LAUNCHER_POINTER_SHA_INVALID");
        return GenerationJson.Canonical(new Dictionary<string, object> {
            {"recordKind", "active_launcher"},
            {"schemaVersion", 1},
            {"targetRelativePath", target},
            {"targetSha256", targetSha256}
        });
    }

    public static string BuildForExistingTarget(string root, string targetRelativePath, bool allowLegacyLauncher) {
        string target = RequireTargetRelativePath(targetRelativePath, allowLegacyLauncher);
        string targetPath = GenerationPath.UnderRoot(root, target);
        string identity;
        string sha;
        // The hash is taken from the leased stream, and the identity is captured again before the
        // lease closes, so a file swapped mid-hash is rejected.
        using (FileStream stream = GenerationFileIdentity.OpenImmutableReadLease(targetPath, out identity)) {
            sha = GenerationHash.Stream(stream);
            if (!string.Equals(identity, GenerationFileIdentity.CaptureImmutableFile(targetPath), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("LAUNCHER_TARGET_IDENTITY_CHANGED");
            }
        }
        string payload = BuildPayload(target, sha, allowLegacyLauncher);
        // Round-trips the new payload through the same checks readers apply, including a second
        // hash of the target.
        ValidatePayload(root, payload, allowLegacyLauncher);
        return payload;
    }

    public static GenerationLauncherPointerRecord ValidatePayload(string root, string payload, bool allowLegacyLauncher) {
        Dictionary<string, object> value = GenerationJson.ParseObject(payload);
        // Text that differs from its own canonical re-serialization is rejected, for example
        // through extra whitespace or a different key order.
        if (!string.Equals(payload, GenerationJson.Canonical(value), StringComparison.Ordinal)) throw new InvalidDataException("LAUNCHER_POINTER_NONCANONICAL");
        object schema;
        // The schema must be a boxed int equal to 1; a value that ParseObject yields as another
        // numeric type fails here.
        if (!value.TryGetValue("schemaVersion", out schema) || !(schema is int) || (int)schema != 1) throw new InvalidDataException("LAUNCHER_POINTER_SCHEMA_INVALID");
        if (!string.Equals(GenerationJson.String(value, "recordKind", true), "active_launcher", StringComparison.Ordinal)) throw new InvalidDataException("LAUNCHER_POINTER_KIND_INVALID");
        string target = RequireTargetRelativePath(GenerationJson.String(value, "targetRelativePath", true), allowLegacyLauncher);
        string sha = GenerationJson.String(value, "targetSha256", true);
        if (!Sha256.IsMatch(sha)) throw new InvalidDataException("LAUNCHER_POINTER_SHA_INVALID");
        string targetPath = GenerationPath.UnderRoot(root, target);
        string identity;
        // TargetIdentity in the result is the identity captured while this lease was open.
        using (FileStream stream = GenerationFileIdentity.OpenImmutableReadLease(targetPath, out identity)) {
            if (!string.Equals(GenerationHash.Stream(stream), sha, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("LAUNCHER_TARGET_HASH_MISMATCH");
            if (!string.Equals(identity, GenerationFileIdentity.CaptureImmutableFile(targetPath), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("LAUNCHER_TARGET_IDENTITY_CHANGED");
        }
        // Sha256 is the hash of the pointer text itself, while TargetSha256 is the hash of the
        // launcher it points to.
        return new GenerationLauncherPointerRecord {
            Payload = payload,
            Sha256 = GenerationHash.Text(payload),
            TargetRelativePath = target,
            TargetSha256 = sha,
            TargetIdentity = identity
        };
    }

    /// <summary>
    /// Returns false only when the pointer file or its directory is absent; every other problem
    /// throws.
    /// </summary>
    public static bool TryRead(string root, string path, bool allowLegacyLauncher, out GenerationLauncherPointerRecord record) {
        record = null;
        GenerationStagedText staged;
        if (!TryReadStrictText(path, out staged)) return false;
        record = FromVerifiedStaged(root, staged, allowLegacyLauncher);
        return true;
    }

    public static GenerationLauncherPointerRecord FromStaged(string root, GenerationStagedText staged, bool allowLegacyLauncher) {
        if (staged == null) throw new ArgumentNullException("staged");
        GenerationStagedText verified;
        // Re-reads the staged file from disk and requires its payload, hash and identity to match
        // what staging recorded.
        if (!TryReadStrictText(staged.Path, out verified)) throw new FileNotFoundException("LAUNCHER_POINTER_OBJECT_MISSING", staged.Path);
        if (!string.Equals(verified.Payload, staged.Payload, StringComparison.Ordinal)
            || !string.Equals(verified.Sha256, staged.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(verified.Identity, staged.Identity, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("LAUNCHER_POINTER_OBJECT_CHANGED");
        }
        return FromVerifiedStaged(root, verified, allowLegacyLauncher);
    }

    /// <summary>
    /// Validating first means an invalid payload is never written, and the FromStaged call
    /// afterwards confirms that the written file reads back unchanged.
    /// </summary>
    public static GenerationStagedText Stage(string root, string path, string payload, bool allowLegacyLauncher) {
        ValidatePayload(root, payload, allowLegacyLauncher);
        GenerationStagedText staged = GenerationDurableFile.StageNewText(path, payload);
        FromStaged(root, staged, allowLegacyLauncher);
        return staged;
    }

    /// <summary>
    /// Path and Identity describe the pointer file, unlike TargetIdentity, which describes the
    /// launcher.
    /// </summary>
    private static GenerationLauncherPointerRecord FromVerifiedStaged(string root, GenerationStagedText staged, bool allowLegacyLauncher) {
        GenerationLauncherPointerRecord value = ValidatePayload(root, staged.Payload, allowLegacyLauncher);
        value.Path = staged.Path;
        value.Identity = staged.Identity;
        return value;
    }

    private static bool TryReadStrictText(string path, out GenerationStagedText staged) {
        staged = null;
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        // Directories and reparse points are refused before the file is opened.
        if ((attributes & FileAttributes.Directory) != 0) throw new InvalidDataException("LAUNCHER_POINTER_NOT_REGULAR_FILE");
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("LAUNCHER_POINTER_REPARSE_FORBIDDEN");
        string identity;
        byte[] bytes;
        using (FileStream stream = GenerationFileIdentity.OpenImmutableReadLease(path, out identity)) {
            if (stream.Length <= 0 || stream.Length > MaxPointerBytes) throw new InvalidDataException("LAUNCHER_POINTER_SIZE_INVALID");
            bytes = new byte[(int)stream.Length];
            int offset = 0;
            // Read may return fewer bytes than requested, so the loop continues until the buffer
            // is full; a zero return means the file shrank.
            while (offset < bytes.Length) {
                int count = stream.Read(bytes, offset, bytes.Length - offset);
                if (count <= 0) throw new EndOfStreamException("LAUNCHER_POINTER_READ_TRUNCATED");
                offset += count;
            }
            // Any byte past the measured length means the file grew during the read.
            if (stream.ReadByte() != -1) throw new InvalidDataException("LAUNCHER_POINTER_CHANGED_DURING_READ");
            if (!string.Equals(identity, GenerationFileIdentity.CaptureImmutableFile(path), StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("LAUNCHER_POINTER_IDENTITY_CHANGED");
            }
        }
        // A BOM would decode into a leading U+FEFF character, so it is refused with its own error.
        if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf) throw new InvalidDataException("LAUNCHER_POINTER_UTF8_BOM_FORBIDDEN");
        string payload;
        try { payload = StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException) { throw new InvalidDataException("LAUNCHER_POINTER_UTF8_INVALID"); }
        staged = new GenerationStagedText {
            Path = path,
            Payload = payload,
            Sha256 = GenerationHash.Text(payload),
            Identity = identity
        };
        return true;
    }

    private static string RequireTargetRelativePath(string value, bool allowLegacyLauncher) {
        // The wire form uses forward slashes only, so any backslash in the input is rejected up
        // front.
        if (string.IsNullOrWhiteSpace(value) || value.IndexOf('\\') >= 0) throw new InvalidDataException("LAUNCHER_RELATIVE_PATH_NONCANONICAL");
        string normalized = GenerationPath.Relative(value);
        string wire = normalized.Replace('\\', '/');
        // Any rewrite that Relative performs shows up as a mismatch here, so only already-normal
        // paths pass.
        if (!string.Equals(value, wire, StringComparison.Ordinal)) throw new InvalidDataException("LAUNCHER_RELATIVE_PATH_NONCANONICAL");
        // The legacy name matches case-insensitively, but the value is returned as given, which
        // keeps the payload text unchanged.
        if (allowLegacyLauncher && string.Equals(value, LegacyLauncherRelativePath, StringComparison.OrdinalIgnoreCase)) return value;
        string[] parts = normalized.Split('\\');
        // For example, "versions/1.2/launcher/Run.exe" splits into four parts and passes;
        // "versions/1.2/launcher/.exe" fails because the name needs more than the four characters
        // of ".exe".
        if (parts.Length != 4
            || !string.Equals(parts[0], "versions", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(parts[2], "launcher", StringComparison.OrdinalIgnoreCase)
            || parts[3].Length <= 4
            || !parts[3].EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("LAUNCHER_TARGET_SCOPE_FORBIDDEN");
        }
        return value;
    }
}
