using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Application = System.Windows.Forms.Application;
using System.Web.Script.Serialization;

// static class SelfCheck
// 无人值守的行为自检（不出 UI）。
// 做完各项检查，把结果 JSON 写到 --sc-out 指定文件。
internal static class SelfCheck
{
    /// <summary>
    /// Each check group records its own failure and the report is still written. The legal step
    /// catches only InvalidDataException, and the target checks are not wrapped, so other errors
    /// there end the run with no report.
    /// </summary>
    public static void Run(InstallerOptions options)
    {
        Dictionary<string, object> r = new Dictionary<string, object>();
        r["installerVersion"] = InstallGuards.InstallerVersion;
        // For the local-container source, Manifest points at an extracted copy that is deleted in
        // the finally below, so a fixed label is reported instead.
        r["manifestPath"] = string.Equals(options.ManifestSource, "local-container", StringComparison.Ordinal)
            ? "embedded:latest.json" : options.Manifest;
        r["manifestSource"] = options.ManifestSource;
        r["installDir"] = options.InstallDir;
        r["previewMode"] = options.PreviewMode;
        r["mode"] = options.UninstallPurge ? "uninstall-purge" : (options.Uninstall ? "uninstall" : "install");
        r["selfName"] = Path.GetFileName(Application.ExecutablePath);
        r["root"] = options.Root ?? "";
        // This value is replaced if loading the manifest below throws.
        if (!string.IsNullOrWhiteSpace(options.ManifestResolutionError))
        {
            r["manifestError"] = options.ManifestResolutionError;
        }

        try
        {
            options.RequireLegalAdmission();
            LegalBundle legal = options.CandidateLegalBundle;
            r["legalBundleLoaded"] = legal != null;
            if (legal != null)
            {
                r["legalChannel"] = legal.Channel;
                r["legalBundleId"] = legal.BundleId;
                r["legalStatus"] = legal.Status;
                r["legalAudience"] = legal.Audience;
                List<Dictionary<string, object>> legalDocs = new List<Dictionary<string, object>>();
                foreach (LegalDocument doc in legal.Documents)
                {
                    Dictionary<string, object> ld = new Dictionary<string, object>();
                    ld["id"] = doc.Id;
                    ld["entry"] = doc.Entry;
                    ld["size"] = doc.Bytes.Length;
                    ld["sha256"] = doc.Sha256;
                    ld["text"] = doc.Text;
                    legalDocs.Add(ld);
                }
                r["legalDocuments"] = legalDocs;
            }
        }
        catch (InvalidDataException legalException)
        {
            r["legalBundleLoaded"] = false;
            r["legalError"] = legalException.Message;
        }

        try
        {
            string manifestText;
            // Inline text is decoded first, so an inline manifest is used even though no file
            // exists at that path.
            bool inlineManifest = InstallerOptions.TryDecodeInlineManifest(options.Manifest, out manifestText);
            if (!string.IsNullOrWhiteSpace(options.Manifest)
                && (inlineManifest || File.Exists(options.Manifest)))
            {
                if (!inlineManifest)
                {
                    manifestText = File.ReadAllText(options.Manifest, Encoding.UTF8);
                }
                JavaScriptSerializer ser = new JavaScriptSerializer();
                InstallerManifest m = ser.Deserialize<InstallerManifest>(manifestText);
                r["manifestLoaded"] = m != null;
                if (m != null)
                {
                    r["manifestVersion"] = m.version;
                    r["packageCount"] = m.GetPackages().Count;
                    r["contractErrors"] = InstallGuards.ValidateManifest(m);

                    List<Dictionary<string, object>> locals = new List<Dictionary<string, object>>();
                    foreach (PackageInfo pkg in m.GetPackages())
                    {
                        string lp = InstallerForm.ResolveLocalPackagePath(pkg.url);
                        string localSource = string.IsNullOrEmpty(lp) ? "none" : "loose";
                        string containerEntry = "";
                        // A loose file next to the package URL wins. Only when none resolves is a
                        // container beside the executable searched, with the URL as the entry
                        // name.
                        if (string.IsNullOrEmpty(lp))
                        {
                            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
                            string container = InstallerOptions.FindContainerContaining(exeDir, pkg.url);
                            if (!string.IsNullOrEmpty(container))
                            {
                                lp = container;
                                localSource = "container";
                                containerEntry = pkg.url;
                            }
                        }
                        Dictionary<string, object> lo = new Dictionary<string, object>();
                        lo["id"] = pkg.id;
                        lo["url"] = pkg.url;
                        lo["localResolved"] = !string.IsNullOrEmpty(lp);
                        lo["localPath"] = lp;
                        lo["localSource"] = localSource;
                        lo["containerEntry"] = containerEntry;
                        locals.Add(lo);
                    }
                    r["localPackages"] = locals;
                }
            }
            else
            {
                r["manifestLoaded"] = false;
            }
        }
        catch (Exception ex)
        {
            r["manifestError"] = ex.Message;
        }

        // 8589934592 = 8 × 1024³ bytes, i.e. 8 GiB. A null verdict means the target passed.
        string tv = InstallGuards.ValidateInstallTarget(options.InstallDir, 8589934592L);
        r["targetVerdict"] = tv == null ? "ok" : tv;
        r["ownedProcess"] = InstallGuards.FindOwnedProcess(options.InstallDir);
        r["orphanRoot"] = InstallGuards.HasOrphanRoot(options.InstallDir);
        try
        {
            r["versionRetention"] = GenerationJson.ParseObject(
                GenerationRetirement.Inspect(
                    options.InstallDir,
                    () => InstallGuards.ProbeRetirementConsumers(options.InstallDir)));
        }
        catch (Exception versionRetentionException)
        {
            // A retention failure is reported as "HOLD:" plus the exception type name rather than
            // dropping the report.
            r["versionRetention"] = "HOLD:" + versionRetentionException.GetType().Name;
        }

        // 顺带记一下目标路径所在卷的格式与可用空间。
        try
        {
            DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(options.InstallDir)));
            r["driveFormat"] = di.DriveFormat;
            // Integer division truncates, so 8.9 GiB free reports 8. If the drive cannot be read,
            // both keys are left out.
            r["driveFreeGb"] = di.AvailableFreeSpace / (1024L * 1024L * 1024L);
        }
        catch
        {
        }

        try
        {
            // UTF8Encoding(false) writes no BOM.
            File.WriteAllText(options.SelfCheckPath, new JavaScriptSerializer().Serialize(r), new UTF8Encoding(false));
        }
        finally
        {
            // This runs in finally so the extracted manifest is removed even when writing the
            // report throws.
            if (string.Equals(options.ManifestSource, "local-container", StringComparison.Ordinal))
            {
                InstallerOptions.CleanupExtractedManifest(options.Manifest);
            }
        }
    }
}
