/*
 * Runs unattended checks and writes the results as one JSON object to SelfCheckPath. Each section
 * fills keys in a shared report dictionary: the options summary, the legal bundle, the manifest
 * contract and local package locations, the install target verdict, version retention and volume
 * info. Most sections catch their own failures and record them as values, so later sections still
 * run. When the manifest came from the local container, it is cleaned up even if writing the
 * report fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Application = System.Windows.Forms.Application;
using System.Web.Script.Serialization;

// static class SelfCheck
// 无人值守的行为自检（不出 UI）。
// 做完各项检查，把结果 JSON 写到 --selfcheck 指定文件。
internal static class SelfCheck
{
    public static void Run(InstallerOptions options)
    {
        Dictionary<string, object> report = new Dictionary<string, object>();
        report["installerVersion"] = InstallGuards.InstallerVersion;
        // For the local-container source, a fixed label replaces options.Manifest, which is
        // cleaned up at the end.
        report["manifestPath"] = string.Equals(options.ManifestSource, "local-container", StringComparison.Ordinal)
            ? "embedded:latest.json" : options.Manifest;
        report["manifestSource"] = options.ManifestSource;
        report["installDir"] = options.InstallDir;
        report["previewMode"] = options.PreviewMode;
        report["mode"] = options.UninstallPurge ? "uninstall-purge" : (options.Uninstall ? "uninstall" : "install");
        report["selfName"] = Path.GetFileName(Application.ExecutablePath);
        report["root"] = options.Root ?? "";
        if (!string.IsNullOrWhiteSpace(options.ManifestResolutionError))
        {
            // A later manifest load exception overwrites this key with its own message.
            report["manifestError"] = options.ManifestResolutionError;
        }

        try
        {
            // Only InvalidDataException is caught here; any other exception from admission or the
            // bundle leaves Run before the report is written or cleanup runs.
            options.RequireLegalAdmission();
            LegalBundle legal = options.CandidateLegalBundle;
            report["legalBundleLoaded"] = legal != null;
            if (legal != null)
            {
                report["legalChannel"] = legal.Channel;
                report["legalBundleId"] = legal.BundleId;
                report["legalStatus"] = legal.Status;
                report["legalAudience"] = legal.Audience;
                List<Dictionary<string, object>> legalDocs = new List<Dictionary<string, object>>();
                foreach (LegalDocument doc in legal.Documents)
                {
                    Dictionary<string, object> legalDocument = new Dictionary<string, object>();
                    legalDocument["id"] = doc.Id;
                    legalDocument["entry"] = doc.Entry;
                    legalDocument["size"] = doc.Bytes.Length;
                    legalDocument["sha256"] = doc.Sha256;
                    // The full document text is included, so the report grows with the bundle.
                    legalDocument["text"] = doc.Text;
                    legalDocs.Add(legalDocument);
                }
                report["legalDocuments"] = legalDocs;
            }
        }
        catch (InvalidDataException legalException)
        {
            report["legalBundleLoaded"] = false;
            report["legalError"] = legalException.Message;
        }

        try
        {
            string manifestText;
            // An inline manifest is decoded from the option value itself; otherwise the value must
            // name an existing file, which is read as UTF-8.
            bool inlineManifest = InstallerOptions.TryDecodeInlineManifest(options.Manifest, out manifestText);
            if (!string.IsNullOrWhiteSpace(options.Manifest)
                && (inlineManifest || File.Exists(options.Manifest)))
            {
                if (!inlineManifest)
                {
                    manifestText = File.ReadAllText(options.Manifest, Encoding.UTF8);
                }
                InstallerManifest m = new JavaScriptSerializer().Deserialize<InstallerManifest>(manifestText);
                report["manifestLoaded"] = m != null;
                if (m != null)
                {
                    report["manifestVersion"] = m.version;
                    report["packageCount"] = m.GetPackages().Count;
                    // GetPackages has already filled default ids and names on app and runtime, so
                    // the contract check and the loop below see those defaults.
                    report["contractErrors"] = InstallGuards.ValidateManifest(m);

                    List<Dictionary<string, object>> locals = new List<Dictionary<string, object>>();
                    foreach (PackageInfo pkg in m.GetPackages())
                    {
                        // Each package is resolved as a loose file first, then as an entry named
                        // by its url in a container beside the executable; localSource records
                        // which one was found, or "none".
                        string localPath = InstallerForm.ResolveLocalPackagePath(pkg.url);
                        string localSource = string.IsNullOrEmpty(localPath) ? "none" : "loose";
                        string containerEntry = "";
                        if (string.IsNullOrEmpty(localPath))
                        {
                            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
                            string container = InstallerOptions.FindContainerContaining(exeDir, pkg.url);
                            if (!string.IsNullOrEmpty(container))
                            {
                                localPath = container;
                                localSource = "container";
                                containerEntry = pkg.url;
                            }
                        }
                        Dictionary<string, object> localPackage = new Dictionary<string, object>();
                        localPackage["id"] = pkg.id;
                        localPackage["url"] = pkg.url;
                        localPackage["localResolved"] = !string.IsNullOrEmpty(localPath);
                        localPackage["localPath"] = localPath;
                        localPackage["localSource"] = localSource;
                        localPackage["containerEntry"] = containerEntry;
                        locals.Add(localPackage);
                    }
                    report["localPackages"] = locals;
                }
            }
            else
            {
                report["manifestLoaded"] = false;
            }
        }
        catch (Exception ex)
        {
            report["manifestError"] = ex.Message;
        }

        // 8589934592 is 8 GiB (8 × 1024³); a null verdict means the target passed and is recorded
        // as "ok".
        string targetVerdict = InstallGuards.ValidateInstallTarget(options.InstallDir, 8589934592L);
        report["targetVerdict"] = targetVerdict == null ? "ok" : targetVerdict;
        report["ownedProcess"] = InstallGuards.FindOwnedProcess(options.InstallDir);
        report["orphanRoot"] = InstallGuards.HasOrphanRoot(options.InstallDir);
        try
        {
            report["versionRetention"] = GenerationJson.ParseObject(
                GenerationRetirement.Inspect(
                    options.InstallDir,
                    () => InstallGuards.ProbeRetirementConsumers(options.InstallDir)));
        }
        catch (Exception versionRetentionException)
        {
            // A failure is recorded as HOLD plus the exception type name, such as
            // "HOLD:IOException", and the check goes on.
            report["versionRetention"] = "HOLD:" + versionRetentionException.GetType().Name;
        }

        // 顺带记一下目标路径所在卷的格式与可用空间。
        try
        {
            // If the path or drive cannot be read, this is skipped silently and both keys are left
            // out of the report.
            DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(options.InstallDir)));
            report["driveFormat"] = di.DriveFormat;
            // Integer division truncates, so 12.9 GiB free is reported as 12.
            report["driveFreeGb"] = di.AvailableFreeSpace / (1024L * 1024L * 1024L);
        }
        catch
        {
        }

        try
        {
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(options.SelfCheckPath, new JavaScriptSerializer().Serialize(report), new UTF8Encoding(false));
        }
        finally
        {
            // This runs even when the write throws.
            if (string.Equals(options.ManifestSource, "local-container", StringComparison.Ordinal))
            {
                InstallerOptions.CleanupExtractedManifest(options.Manifest);
            }
        }
    }
}
