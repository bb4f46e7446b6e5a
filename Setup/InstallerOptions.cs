/*
 * Turns installer command-line switches into a mutable options object and decides where the
 * package manifest comes from. The candidates are an explicit argument, a latest.json beside the
 * executable, the single container file in that directory, or a cloud container that is either
 * fetched now or marked for a later fetch. A manifest taken from a container is carried as a
 * prefixed base64 value rather than as a file path, and TryDecodeInlineManifest turns it back into
 * JSON under a size cap. Parse writes the candidate container path and legal bundle into the
 * instance, and RequireLegalAdmission reads them, so it must run after Parse. Parse also picks a
 * default install directory by checking fixed NTFS drives for free space.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

sealed class InstallerOptions
{
    public const string DefaultCloudManifestUrl = "";
    public const string DefaultCloudContainerUrl = "https://downloads.example/Windows/ralvalin.alvelor";
    public const string ContainerExtension = ".alvelor";
    /// <summary>
    /// Name prefix of the temp staging directories that CleanupExtractedManifest is allowed to
    /// delete.
    /// </summary>
    private const string ManifestStagingPrefix = "alvelor-manifest-";
    /// <summary>
    /// A manifest string starting with this prefix carries base64-encoded JSON instead of a file
    /// path.
    /// </summary>
    public const string InlineManifestPrefix = "alvelor-inline-manifest:";
    /// <summary>
    /// Cap of 1,048,576 bytes on the decoded inline manifest; the base64 length limit in
    /// TryDecodeInlineManifest is derived from it.
    /// </summary>
    internal const int MaxInlineManifestBytes = 1024 * 1024;

    public string Manifest = "";
    /// <summary>
    /// Values set in this file are none, arg, local, local-container, cloud-container,
    /// cloud-container-pending and cloud.
    /// </summary>
    public string ManifestSource = "none";
    public string ManifestResolutionError = "";
    /// <summary>
    /// Set as soon as a local container file is found, even if loading it then fails, so it can be
    /// non-empty while CandidateLegalBundle is null.
    /// </summary>
    public string CandidateContainerPath = "";
    public RemoteContainerIndex RemoteContainer;
    public string ExplicitContainerUrl = "";
    public string FallbackContainerUrl = "";
    public bool AllowDowngrade;
    public bool OfflineOnly;
    /// <summary>
    /// Set by Parse for an interactive launch with no local manifest; the cloud fetch is then left
    /// for later and Manifest stays empty.
    /// </summary>
    public bool DeferredCloudManifest;
    public string DeferredCloudContainerUrl = "";
    /// <summary>
    /// True only when the deferred URL came from --container-url, matching the explicit flag that
    /// ResolveDefaultManifest passes to the remote loader.
    /// </summary>
    public bool DeferredCloudAllowLoopback;
    public LegalBundle CandidateLegalBundle;
    /// <summary>
    /// RequireLegalAdmission records automated acceptance on this instance.
    /// </summary>
    public readonly LegalConsentState LegalConsent = new LegalConsentState();
    public string AcceptLegalBundleSha256 = "";
    public bool PreviewMode;
    public bool Silent;
    public string InstallDir = "";
    public bool AutoStart;
    public bool SystemIntegrationEnabled = true;
    public bool PerformanceDiagnosticsRequested;
    public string PerformanceDiagnosticsPath = "";
    /// <summary>
    /// These three are true only for the --key=value form with a qualifying value; a later bare
    /// --key resets them to false.
    /// </summary>
    public bool PerformanceDiagnosticsSilentExplicit;
    public bool PerformanceDiagnosticsSystemIntegrationExplicit;
    public bool PerformanceDiagnosticsInstallDirExplicit;
    internal InstallerPerformanceDiagnosticSession PerformanceDiagnosticsSession;
    internal InstallerSessionJournal SessionJournal;
    public string SelfCheckPath = "";
    public bool EnableWindowsAcceleration;
    public bool ApplyWindowsAccelerationElevated;
    public string InstallAehdDriverSource = "";
    public string ApplyAehdInstallElevatedDir = "";
    public bool UninstallAehdDriverElevated;
    public string RenderShot = "";
    public bool Uninstall;
    public bool UninstallPurge;
    public string Root = "";
    /// <summary>
    /// Parsed from switches: 0 when absent, -1 when malformed or not positive.
    /// </summary>
    public int UninstallPurgeParentPid;
    public long UninstallPurgeParentStartUtcTicks;
    public string UninstallDataSnapshot = "";
    public string UninstallRootSnapshot = "";
    public string RecoveryAttemptId = "";

    /// <summary>
    /// Returns a path only when exactly one matching file exists. Zero or several matches, a
    /// missing directory, or an IO error all give an empty string.
    /// </summary>
    public static string FindContainer(string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "";
            string[] candidates = Directory.GetFiles(dir, "*" + ContainerExtension);
            if (candidates.Length == 1) return candidates[0];
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Entry names that are blank or rooted are rejected before any file access.
    /// </summary>
    public static string FindContainerContaining(string dir, string entryName)
    {
        if (string.IsNullOrWhiteSpace(entryName) || Path.IsPathRooted(entryName)) return "";
        string candidate = FindContainer(dir);
        if (string.IsNullOrEmpty(candidate)) return "";
        return ContainerContainsEntry(candidate, entryName) ? candidate : "";
    }

    /// <summary>
    /// Checks the zip end-of-central-directory record in the file tail before opening it with
    /// ZipFile. Any exception from that check or from opening the archive is reported as false.
    /// </summary>
    public static bool ContainerContainsEntry(string containerPath, string entryName)
    {
        if (string.IsNullOrWhiteSpace(containerPath) || string.IsNullOrWhiteSpace(entryName)
            || Path.IsPathRooted(entryName) || !File.Exists(containerPath)) return false;
        try
        {
            if (!LegalBundle.HasValidZipEocdInTail(containerPath)) return false;
            using (ZipArchive archive = ZipFile.OpenRead(containerPath))
                return archive.GetEntry(entryName) != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike ExtractManifestFromContainer, a missing file here is reported as an error code. An
    /// InvalidDataException message is passed on unchanged as the error, while other exceptions
    /// become their type name. bundle stays null if loading throws.
    /// </summary>
    public static string ExtractManifestFromContainerFile(string containerPath, out string error, out LegalBundle bundle)
    {
        error = "";
        bundle = null;
        try
        {
            if (string.IsNullOrWhiteSpace(containerPath) || !File.Exists(containerPath))
            {
                error = "INSTALLER_PACKAGE_CONTAINER_MISSING";
                return "";
            }

            byte[] manifestBytes;
            bundle = LegalBundle.LoadFromContainer(containerPath, out manifestBytes);
            return InlineManifestPrefix + Convert.ToBase64String(manifestBytes);
        }
        catch (InvalidDataException ex)
        {
            error = ex.Message;
        }
        catch (Exception ex)
        {
            error = "container_manifest_read_failed:" + ex.GetType().Name;
        }

        return "";
    }

    /// <summary>
    /// Convenience overload that discards the container path and the bundle.
    /// </summary>
    public static string ExtractManifestFromContainer(string exeDir, out string error)
    {
        string containerPath;
        LegalBundle bundle;
        return ExtractManifestFromContainer(exeDir, out error, out containerPath, out bundle);
    }

    /// <summary>
    /// No container in the directory gives an empty result with an empty error, so callers can tell
    /// absence apart from a read failure. containerPath is assigned before loading, so after a
    /// failed load it still names the file while bundle is null.
    /// </summary>
    public static string ExtractManifestFromContainer(string exeDir, out string error, out string containerPath, out LegalBundle bundle)
    {
        error = "";
        containerPath = "";
        bundle = null;
        try
        {
            string container = FindContainer(exeDir);
            if (string.IsNullOrEmpty(container)) return "";
            containerPath = container;
            byte[] manifestBytes;
            bundle = LegalBundle.LoadFromContainer(container, out manifestBytes);
            // The local container remains immutable. Verify it once, expose the
            // authenticated embedded manifest through the same pure-value path
            // used by cloud, and avoid writing a disk-derived manifest whose
            // location can race or drift from the verified source.
            return InlineManifestPrefix + Convert.ToBase64String(manifestBytes);
        }
        catch (InvalidDataException ex)
        {
            error = ex.Message;
        }
        catch (Exception ex)
        {
            error = "container_manifest_read_failed:" + ex.GetType().Name;
        }

        return "";
    }

    /// <summary>
    /// Returns false for anything that is not an inline value, so callers can treat it as a path.
    /// It throws InvalidDataException when the value is oversized or is not valid base64.
    /// </summary>
    public static bool TryDecodeInlineManifest(string source, out string json)
    {
        json = "";
        if (string.IsNullOrEmpty(source) || !source.StartsWith(InlineManifestPrefix, StringComparison.Ordinal))
            return false;

        string encoded = source.Substring(InlineManifestPrefix.Length);
        // The limit is ((1048576 + 2) / 3) * 4 = 1,398,104 characters, checked before decoding so
        // no large buffer is allocated.
        if (encoded.Length > ((MaxInlineManifestBytes + 2) / 3) * 4)
            throw new InvalidDataException("container_manifest_inline_too_large");
        try
        {
            byte[] bytes = Convert.FromBase64String(encoded);
            // 1,398,104 base64 characters can decode to 349,526 * 3 = 1,048,578 bytes, two over
            // the cap, so the decoded size is checked again.
            if (bytes.Length > MaxInlineManifestBytes)
                throw new InvalidDataException("container_manifest_inline_too_large");
            json = Encoding.UTF8.GetString(bytes);
            return true;
        }
        catch (FormatException)
        {
            throw new InvalidDataException("container_manifest_inline_invalid");
        }
    }

    /// <summary>
    /// Deletes a staging directory recursively only when the path names a latest.json whose
    /// directory sits directly inside the temp folder and whose name starts with the staging
    /// prefix. For example, &lt;temp&gt;\alvelor-manifest-abc\latest.json removes
    /// alvelor-manifest-abc. Inline values and any other path are left alone, and errors are
    /// swallowed.
    /// </summary>
    public static void CleanupExtractedManifest(string manifestPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(manifestPath)) return;
            if (manifestPath.StartsWith(InlineManifestPrefix, StringComparison.Ordinal)) return;
            string full = Path.GetFullPath(manifestPath);
            string dir = Path.GetDirectoryName(full);
            string parent = string.IsNullOrEmpty(dir) ? "" : Path.GetDirectoryName(dir);
            // The trailing separator is trimmed so the temp path from GetTempPath compares equal
            // to a parent directory path that has none.
            string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(Path.GetFileName(full), "latest.json", StringComparison.OrdinalIgnoreCase)) return;
            if (!string.Equals(parent == null ? "" : Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar), tempRoot, StringComparison.OrdinalIgnoreCase)) return;
            if (!Path.GetFileName(dir).StartsWith(ManifestStagingPrefix, StringComparison.Ordinal)) return;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { }
    }

    /// <summary>
    /// Overload that discards the container path and bundle and uses the default cloud container
    /// with network allowed.
    /// </summary>
    public static string ResolveDefaultManifest(out string source, out string error)
    {
        string containerPath;
        LegalBundle bundle;
        return ResolveDefaultManifest(out source, out error, out containerPath, out bundle);
    }

    public static string ResolveDefaultManifest(out string source, out string error, out string containerPath, out LegalBundle bundle)
    {
        RemoteContainerIndex remote;
        return ResolveDefaultManifest(out source, out error, out containerPath, out bundle, out remote, "", false);
    }

    /// <summary>
    /// Tries, in order: latest.json next to the executable, which is returned as a path; then the
    /// local container as an inline value; then, unless offlineOnly, the explicit or default cloud
    /// container. The local steps are skipped when an explicit URL is given. A local error survives
    /// unless the remote step reports its own error, and a remote success clears it.
    /// </summary>
    public static string ResolveDefaultManifest(out string source, out string error, out string containerPath, out LegalBundle bundle, out RemoteContainerIndex remoteContainer, string explicitContainerUrl, bool offlineOnly)
    {
        error = "";
        containerPath = "";
        bundle = null;
        remoteContainer = null;
        bool hasExplicitContainerUrl = !string.IsNullOrWhiteSpace(explicitContainerUrl);

        if (!hasExplicitContainerUrl)
        {
            try
            {
                string dir = Path.GetDirectoryName(Application.ExecutablePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    string local = Path.Combine(dir, "latest.json");
                    if (File.Exists(local))
                    {
                        source = "local";
                        // This branch returns a file path, not an inline value; callers tell the
                        // two apart by the prefix.
                        return local;
                    }

                    string extracted = ExtractManifestFromContainer(dir, out error, out containerPath, out bundle);
                    if (!string.IsNullOrEmpty(extracted))
                    {
                        source = "local-container";
                        return extracted;
                    }
                }
            }
            catch (Exception ex)
            {
                error = "manifest_resolution_failed:" + ex.GetType().Name;
            }
        }

        if (!offlineOnly)
        {
            string cloudContainerUrl = hasExplicitContainerUrl ? explicitContainerUrl.Trim() : DefaultCloudContainerUrl;
            if (!string.IsNullOrWhiteSpace(cloudContainerUrl))
            {
                string remoteManifest;
                LegalBundle remoteBundle;
                string remoteError;
                // The second argument says whether the URL was explicit, the same flag Parse
                // stores as DeferredCloudAllowLoopback.
                RemoteContainerIndex idx = RemoteContainerIndex.LoadManifestAndLegal(cloudContainerUrl, hasExplicitContainerUrl, out remoteManifest, out remoteBundle, out remoteError);
                // The index, the manifest and the bundle must all be present; a partial remote
                // result is discarded.
                if (idx != null && !string.IsNullOrEmpty(remoteManifest) && remoteBundle != null)
                {
                    remoteContainer = idx;
                    bundle = remoteBundle;
                    error = "";
                    source = "cloud-container";
                    return remoteManifest;
                }
                if (!string.IsNullOrWhiteSpace(remoteError)) error = remoteError;
            }
        }

        // Default production cloud: empty URL means no network manifest (release gate).
        if (!offlineOnly && !string.IsNullOrWhiteSpace(DefaultCloudManifestUrl))
        {
            source = "cloud";
            return "";
        }

        source = "none";
        return "";
    }

    /// <summary>
    /// Same local lookup as the first half of ResolveDefaultManifest, with no network step.
    /// </summary>
    public static string ResolveLocalManifestOnly(out string source, out string error, out string containerPath, out LegalBundle bundle)
    {
        error = "";
        containerPath = "";
        bundle = null;
        try
        {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            if (!string.IsNullOrEmpty(dir))
            {
                string local = Path.Combine(dir, "latest.json");
                if (File.Exists(local))
                {
                    source = "local";
                    return local;
                }
                string extracted = ExtractManifestFromContainer(dir, out error, out containerPath, out bundle);
                if (!string.IsNullOrEmpty(extracted))
                {
                    source = "local-container";
                    return extracted;
                }
            }
        }
        catch (Exception ex)
        {
            error = "manifest_resolution_failed:" + ex.GetType().Name;
        }

        source = "none";
        return "";
    }

    /// <summary>
    /// Only arguments starting with -- are read; anything else is ignored. A repeated key
    /// overwrites the earlier value, and keys are case-insensitive. For example, --silent=yes makes
    /// Silent true through IsTrue, but PerformanceDiagnosticsSilentExplicit stays false because
    /// only the literal value true counts for it.
    /// </summary>
    public static InstallerOptions Parse(string[] args)
    {
        Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool requestSilent = false;
        bool requestSystemIntegrationDisabled = false;
        bool requestInstallDir = false;

        foreach (string arg in args)
        {
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                int eq = arg.IndexOf('=');
                // eq > 2 requires a non-empty key, so --=x falls to the bare-flag branch and is
                // stored under the key =x.
                if (eq > 2)
                {
                    string key = arg.Substring(2, eq - 2);
                    string value = arg.Substring(eq + 1);
                    map[key] = value;
                    if (string.Equals(key, "silent", StringComparison.OrdinalIgnoreCase))
                        requestSilent = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                    if (string.Equals(key, "system-integration", StringComparison.OrdinalIgnoreCase))
                        requestSystemIntegrationDisabled = string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
                    if (string.Equals(key, "install-dir", StringComparison.OrdinalIgnoreCase))
                        requestInstallDir = !string.IsNullOrWhiteSpace(value);
                }
                else
                {
                    // A bare flag stores true and clears the matching explicit-request flag, so
                    // the last occurrence on the command line decides.
                    string key = arg.Substring(2);
                    map[key] = "true";
                    if (string.Equals(key, "silent", StringComparison.OrdinalIgnoreCase))
                        requestSilent = false;
                    if (string.Equals(key, "system-integration", StringComparison.OrdinalIgnoreCase))
                        requestSystemIntegrationDisabled = false;
                    if (string.Equals(key, "install-dir", StringComparison.OrdinalIgnoreCase))
                        requestInstallDir = false;
                }
            }
        }

        InstallerOptions options = new InstallerOptions();
        options.Manifest = Get(map, "manifest", "");
        // Whitespace is trimmed first, then surrounding double quotes.
        options.ExplicitContainerUrl = Get(map, "container-url", "").Trim().Trim('"');
        options.FallbackContainerUrl = Get(map, "fallback-container-url", "").Trim().Trim('"');
        options.AllowDowngrade = IsTrue(Get(map, "allow-downgrade", ""));
        // Either switch turns on offline mode.
        options.OfflineOnly = IsTrue(Get(map, "offline-only", "")) || IsTrue(Get(map, "no-cloud", ""));
        options.PreviewMode = IsTrue(Get(map, "preview", ""));
        options.Silent = IsTrue(Get(map, "silent", ""));
        options.AutoStart = IsTrue(Get(map, "auto-start", ""));
        options.AcceptLegalBundleSha256 = Get(map, "accept-legal-bundle-sha256", "").Trim();
        // Defaults to true, so the feature stays enabled unless the value is false, 0 or no; any
        // other value keeps it enabled.
        options.SystemIntegrationEnabled = !IsFalse(Get(map, "system-integration", "true"));
        // Presence in either form counts as a request, including the bare flag.
        options.PerformanceDiagnosticsRequested = map.ContainsKey("performance-diagnostics");
        options.PerformanceDiagnosticsPath = Get(map, "performance-diagnostics", "").Trim().Trim('"');
        options.PerformanceDiagnosticsSilentExplicit = requestSilent;
        options.PerformanceDiagnosticsSystemIntegrationExplicit = requestSystemIntegrationDisabled;
        options.PerformanceDiagnosticsInstallDirExplicit = requestInstallDir;
        options.SelfCheckPath = Get(map, "selfcheck", "");
        options.EnableWindowsAcceleration = IsTrue(Get(map, "enable-windows-acceleration", ""));
        options.ApplyWindowsAccelerationElevated = IsTrue(Get(map, "apply-windows-acceleration-elevated", ""));
        options.InstallAehdDriverSource = Get(map, "install-aehd-driver", "").Trim().Trim('"');
        options.ApplyAehdInstallElevatedDir = Get(map, "apply-aehd-install-elevated", "").Trim().Trim('"');
        options.UninstallAehdDriverElevated = IsTrue(Get(map, "uninstall-aehd-driver-elevated", ""));
        options.RenderShot = Get(map, "render-shot", "");
        options.Uninstall = IsTrue(Get(map, "uninstall", ""));
        options.UninstallPurge = IsTrue(Get(map, "uninstall-purge", ""));
        // --root takes precedence over --install-root.
        options.Root = Get(map, "root", Get(map, "install-root", "")).Trim('"');
        options.UninstallDataSnapshot = Get(map, "data-snapshot", "").Trim('"');
        options.UninstallRootSnapshot = Get(map, "root-snapshot", "").Trim('"');
        options.UninstallPurgeParentPid = ParsePositiveInt(Get(map, "purge-parent-pid", ""));
        options.UninstallPurgeParentStartUtcTicks = ParsePositiveLong(Get(map, "purge-parent-start-utc-ticks", ""));
        options.RecoveryAttemptId = Get(map, "recover", "").Trim('"');
        // When the executable carries one of the two uninstaller file names, uninstall mode is
        // forced and Root defaults to the executable's directory.
        if (!options.Uninstall && !options.UninstallPurge)
        {
            try
            {
                string exeName = Path.GetFileName(Application.ExecutablePath);
                if (string.Equals(exeName, "Uninstall 99模拟器.exe", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(exeName, "卸载99模拟器.exe", StringComparison.OrdinalIgnoreCase))
                {
                    options.Uninstall = true;
                    if (string.IsNullOrWhiteSpace(options.Root))
                        options.Root = Path.GetDirectoryName(Application.ExecutablePath);
                }
            }
            catch
            {
            }
        }

        // These modes skip manifest resolution entirely, leaving Manifest empty and ManifestSource
        // none unless --manifest was given. A self-check path is not among them.
        bool shortCircuitModes = options.Uninstall || options.UninstallPurge || options.EnableWindowsAcceleration ||
            options.ApplyWindowsAccelerationElevated || !string.IsNullOrWhiteSpace(options.RenderShot) ||
            !string.IsNullOrWhiteSpace(options.RecoveryAttemptId);

        if (!string.IsNullOrWhiteSpace(options.Manifest))
        {
            options.ManifestSource = "arg";
        }
        else if (!shortCircuitModes)
        {
            // An explicit container URL skips the local lookup, so an adjacent latest.json or
            // container cannot override it.
            bool hasExplicitCloudContainer = !string.IsNullOrWhiteSpace(options.ExplicitContainerUrl);
            // The cloud fetch is deferred only for an interactive launch: not silent, not
            // auto-start, no self-check and not preview.
            bool interactiveProductLaunch = !options.Silent && !options.AutoStart &&
                string.IsNullOrWhiteSpace(options.SelfCheckPath) && !options.PreviewMode;
            string resolvedSource = "none";
            string resolutionError = "";
            string localManifest = "";
            if (!hasExplicitCloudContainer)
                localManifest = ResolveLocalManifestOnly(out resolvedSource, out resolutionError, out options.CandidateContainerPath, out options.CandidateLegalBundle);

            if (!string.IsNullOrEmpty(localManifest))
            {
                options.Manifest = localManifest;
                options.ManifestSource = resolvedSource;
                options.ManifestResolutionError = resolutionError;
            }
            else if (!options.OfflineOnly && interactiveProductLaunch)
            {
                string cloudContainerUrl = hasExplicitCloudContainer
                    ? options.ExplicitContainerUrl.Trim()
                    : DefaultCloudContainerUrl;
                if (!string.IsNullOrWhiteSpace(cloudContainerUrl))
                {
                    options.DeferredCloudManifest = true;
                    options.DeferredCloudContainerUrl = cloudContainerUrl;
                    options.DeferredCloudAllowLoopback = hasExplicitCloudContainer;
                    options.ManifestSource = "cloud-container-pending";
                    options.ManifestResolutionError = "";
                }
                else
                {
                    options.ManifestSource = "none";
                    options.ManifestResolutionError = resolutionError;
                }
            }
            else
            {
                // Reached for offline or non-interactive launches. For example, a --silent run
                // with no local files downloads the cloud container here, during parsing. With
                // offline mode and no local manifest it ends with source none.
                options.Manifest = ResolveDefaultManifest(out resolvedSource, out resolutionError, out options.CandidateContainerPath, out options.CandidateLegalBundle, out options.RemoteContainer, options.ExplicitContainerUrl, options.OfflineOnly);
                options.ManifestSource = resolvedSource;
                options.ManifestResolutionError = resolutionError;
            }
        }

        // The value is not trimmed; a whitespace-only value falls back to the default directory.
        string requestedInstallDir = Get(map, "install-dir", "");
        options.InstallDir = string.IsNullOrWhiteSpace(requestedInstallDir) ? ChooseDefaultInstallDir() : requestedInstallDir;
        return options;
    }

    /// <summary>
    /// Returns without checking when there is no container candidate, as with a latest.json path, a
    /// --manifest argument, or a deferred cloud fetch. When a container was found but no bundle
    /// loaded, it throws the resolution error, or LEGAL_MANIFEST_MISSING if that is empty. Silent
    /// and auto-start runs pass the expected bundle SHA-256 to AcceptAutomation.
    /// </summary>
    public void RequireLegalAdmission()
    {
        if (string.IsNullOrEmpty(CandidateContainerPath) && RemoteContainer == null) return;
        if (CandidateLegalBundle == null)
            throw new InvalidDataException(string.IsNullOrWhiteSpace(ManifestResolutionError)
                ? "LEGAL_MANIFEST_MISSING"
                : ManifestResolutionError);
        if (Silent || AutoStart)
            LegalConsent.AcceptAutomation(CandidateLegalBundle, AcceptLegalBundleSha256);
    }

    /// <summary>
    /// Prefers D:\ when it qualifies. Otherwise it takes the qualifying fixed drive with the most
    /// free space, excluding the system drive, and falls back to LocalApplicationData. Each drive
    /// must be fixed, ready, NTFS and have at least 10 GiB (10,737,418,240 bytes) free.
    /// </summary>
    private static string ChooseDefaultInstallDir()
    {
        if (CanUsePreferredDrive("D:\\", 10L * 1024 * 1024 * 1024))
            return @"D:\ralvaLin";
        // The Windows folder is empty under Mono on Linux, where GetPathRoot("") would throw.
        string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // systemRoot takes the form C:\, matching DriveInfo.Name, so the system drive is skipped.
        string systemRoot = windowsDir.Length == 0 ? "" : Path.GetPathRoot(windowsDir);
        string best = null;
        long bestFree = 0;
        try
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady || drive.DriveType != DriveType.Fixed) continue;
                    if (string.Equals(drive.Name, systemRoot, StringComparison.OrdinalIgnoreCase)) continue;
                    // The cheap free-space comparison runs before the fuller check. For example,
                    // with E: at 50 GB NTFS and F: at 200 GB FAT32, F: fails the format check and
                    // E: is chosen in either order.
                    if (drive.AvailableFreeSpace <= bestFree) continue;
                    if (!CanUsePreferredDrive(drive.Name, 10L * 1024 * 1024 * 1024)) continue;
                    best = drive.Name;
                    bestFree = drive.AvailableFreeSpace;
                }
                catch { }
            }
        }
        catch { }

        if (best != null)
            return Path.Combine(best, "ralvaLin");

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ralvaLin");
    }

    /// <summary>
    /// Any exception, for example from querying a drive that is not ready, is reported as unusable.
    /// </summary>
    private static bool CanUsePreferredDrive(string root, long requiredFreeBytes)
    {
        try
        {
            if (!Directory.Exists(root))
                return false;
            DriveInfo drive = new DriveInfo(root);
            if (!drive.IsReady || drive.DriveType != DriveType.Fixed || drive.AvailableFreeSpace < requiredFreeBytes)
                return false;
            if (!string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the fallback only when the key is absent; a present empty value is returned as is.
    /// </summary>
    internal static string Get(Dictionary<string, string> map, string key, string fallback)
    {
        string value;
        return map.TryGetValue(key, out value) ? value : fallback;
    }

    /// <summary>
    /// Case-insensitive match on true, 1 or yes; every other value, including an empty string, is
    /// false.
    /// </summary>
    internal static bool IsTrue(string value)
    {
        return value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unrecognised values are not false, which keeps system integration enabled for them.
    /// </summary>
    private static bool IsFalse(string value)
    {
        return value.Equals("false", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("0", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("no", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators. Thus "" gives 0, "+5", "0" and
    /// overflow give -1, and "42" gives 42.
    /// </summary>
    private static int ParsePositiveInt(string value)
    {
        if (string.IsNullOrEmpty(value)) return 0;
        int parsed;
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed <= 0)
            return -1;
        return parsed;
    }

    /// <summary>
    /// Same rules as ParsePositiveInt, for 64-bit values such as tick counts.
    /// </summary>
    private static long ParsePositiveLong(string value)
    {
        if (string.IsNullOrEmpty(value)) return 0;
        long parsed;
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed <= 0)
            return -1;
        return parsed;
    }
}
