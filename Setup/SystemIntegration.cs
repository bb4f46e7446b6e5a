/*
 * Writes and removes the per-user integration of one install root, and measures data folders so
 * that later changes can be detected. The generation plan names the steps, and ApplyGenerationStep
 * sends each one to a helper. The helpers copy the uninstaller, write registry rows, or create
 * shortcuts that target the thin shell. Every registry write goes through WriteRegistry as rows of
 * key, value name and string data under HKCU in the chosen view. RemoveForUninstall deletes only
 * the entries whose stored paths or commands still match this root. CaptureAllocatedDirectories
 * hashes sorted rows of a directory walk, and StartPostInstallCheck passes the parent's pid and
 * start time to the launcher through environment variables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;

// Steps of the legacy window path (PublishSystemIntegrations).
internal enum SystemIntegrationStep
{
    /// <summary>
    /// Plan adds these members in this same order, so a step list built by Plan is already ordered.
    /// </summary>
    RegisterUninstall,
    RegisterApkAssociation,
    CreateDesktopShortcut,
    CreateStartMenuShortcut
}

/// <summary>
/// Writes and removes the per-user integration of one install root: the uninstaller copy, the
/// Uninstall entry, the .apk registration read back by GenerationApkAssociationRepair in the
/// generation launcher, and the two shortcuts. Every write is idempotent.
/// </summary>
internal static class SystemIntegration
{
    /// <summary>
    /// Used as the Uninstall DisplayName and as the file name stem of both shortcuts, as in
    /// "99模拟器.lnk".
    /// </summary>
    private const string ProductName = "99模拟器";
    private const string UninstallerName = "Uninstall 99模拟器.exe";
    private const string ApkIconRelativePath = "install\\assets\\apk-file-icon.ico";
    /// <summary>
    /// Written as the .apk default value, as a value name under OpenWithProgids and as
    /// FileAssociations data. RemoveForUninstall clears the .apk default only while it still equals
    /// this ProgId.
    /// </summary>
    private const string ProgId = "99Simulator.apk";
    private const string ProgIdKey = @"Software\Classes\99Simulator.apk";
    private const string ExtensionKey = @"Software\Classes\.apk";
    private const string OpenWithKey = @"Software\Classes\.apk\OpenWithProgids";
    /// <summary>
    /// Lives under the "*" class, which covers every file type; the AppliesTo value written in
    /// RegisterApkAssociation limits which items show the verb.
    /// </summary>
    private const string RenamedApkVerbKey = @"Software\Classes\*\shell\99Simulator.InstallRenamedApk";
    private const string ProductKey = @"Software\99Simulator";
    private const string CapabilitiesKey = @"Software\99Simulator\Capabilities";
    private const string RegisteredApplicationsKey = @"Software\RegisteredApplications";
    /// <summary>
    /// RemoveForUninstall compares the InstallLocation value under this key with the normalized
    /// root before it deletes anything here.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\99Simulator";
    /// <summary>
    /// Keyed by the shell's relative path, so it is the same for every root; the registration check
    /// alone decides whether removal deletes it.
    /// </summary>
    private const string ApplicationKey =
        @"Software\Classes\Applications\" + GenerationThinShellBootstrapAuthority.ShellRelativePath;

    /// <summary>
    /// Applies one step of the plan for the current user. Registry steps first require the bound
    /// user context, whose failures carry the SYSTEM_INTEGRATION_USER_CONTEXT / _REGISTRY_ codes
    /// recovery turns into a pending state; registry write failures get the _REGISTRY_ prefix too.
    /// </summary>
    internal static void ApplyGenerationStep(string root, GenerationSystemIntegrationPlan plan, string step)
    {
        // Step names are string constants, and an unknown name throws instead of being skipped.
        switch (step)
        {
            case GenerationSystemIntegrationPlan.WriteUninstallerStep:
                // The file and shortcut steps do not call RequireCurrentUserContext; only the two
                // registry steps need the bound user context.
                WriteUninstaller(root);
                return;
            case GenerationSystemIntegrationPlan.RegisterUninstallStep:
                plan.RequireCurrentUserContext();
                // The root is normalized here because RemoveForUninstall compares InstallLocation
                // with a normalized root using an exact string match.
                WriteRegistry(plan.RegistryView, UninstallValues(GenerationPath.NormalizeRoot(root), plan.ProductVersion));
                return;
            case GenerationSystemIntegrationPlan.RegisterApkStep:
                plan.RequireCurrentUserContext();
                RegisterApkAssociation(root, plan.RegistryView);
                return;
            case GenerationSystemIntegrationPlan.DesktopShortcutStep:
                // Both shortcut steps need the shell to exist under the root, or
                // CreateProductShortcut throws before it touches any .lnk file.
                CreateProductShortcut(root, DesktopShortcutPath());
                return;
            case GenerationSystemIntegrationPlan.StartMenuShortcutStep:
                CreateProductShortcut(root, StartMenuShortcutPath());
                return;
            default:
                throw new InvalidDataException("SYSTEM_INTEGRATION_STEP_UNKNOWN:" + step);
        }
    }

    /// <summary>
    /// Copies the running setup (in recovery the coordinator, same bytes) to the root. An existing
    /// copy with the same SHA-256 is kept.
    /// </summary>
    internal static void WriteUninstaller(string root)
    {
        // The whole running executable is read into memory; WriteOwnedFile then keeps an identical
        // copy or replaces a different one.
        WriteOwnedFile(GenerationPath.UnderRoot(GenerationPath.NormalizeRoot(root), UninstallerName),
            File.ReadAllBytes(Application.ExecutablePath));
    }

    /// <summary>
    /// Legacy selection: the registration and shortcut steps the generation plan admits for the
    /// same options, in protocol order.
    /// </summary>
    internal static List<SystemIntegrationStep> Plan(bool enabled, bool createDesktopShortcut, bool createStartMenuShortcut)
    {
        // Only IsPlanned is read from this plan, and nothing is applied, so its first argument is
        // left empty.
        GenerationSystemIntegrationPlan plan = GenerationSystemIntegrationPlan.Create(
            "", enabled, createDesktopShortcut, createStartMenuShortcut);
        List<SystemIntegrationStep> steps = new List<SystemIntegrationStep>();
        // WriteUninstallerStep has no legacy counterpart, so it never shows up in this list even
        // when the plan includes it.
        if (plan.IsPlanned(GenerationSystemIntegrationPlan.RegisterUninstallStep)) steps.Add(SystemIntegrationStep.RegisterUninstall);
        if (plan.IsPlanned(GenerationSystemIntegrationPlan.RegisterApkStep)) steps.Add(SystemIntegrationStep.RegisterApkAssociation);
        if (plan.IsPlanned(GenerationSystemIntegrationPlan.DesktopShortcutStep)) steps.Add(SystemIntegrationStep.CreateDesktopShortcut);
        if (plan.IsPlanned(GenerationSystemIntegrationPlan.StartMenuShortcutStep)) steps.Add(SystemIntegrationStep.CreateStartMenuShortcut);
        return steps;
    }

    internal static void RegisterUninstall(string root, string productVersion)
    {
        // The legacy path takes the current registry view directly and does not call
        // RequireCurrentUserContext.
        WriteRegistry(GenerationSystemIntegrationUserContext.CurrentRegistryView(),
            UninstallValues(GenerationPath.NormalizeRoot(root), productVersion));
    }

    internal static void RegisterApkAssociation(string root)
    {
        RegisterApkAssociation(root, GenerationSystemIntegrationUserContext.CurrentRegistryView());
    }

    /// <summary>
    /// The shell at the root, which starts the active generation through bootstrap admission; null
    /// when it is absent.
    /// </summary>
    internal static string FindProductExe(string root)
    {
        string shell = GenerationPath.UnderRoot(GenerationPath.NormalizeRoot(root),
            GenerationThinShellBootstrapAuthority.ShellRelativePath);
        // True means a plain file is present, and then the full shell path is returned.
        return GenerationPath.RequirePlainFileOrAbsent(shell) ? shell : null;
    }

    /// <summary>
    /// Writes (or rewrites) a .lnk through the WScript.Shell COM object.
    /// </summary>
    internal static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory, string argumentsOrNull)
    {
        // The object is bound late by ProgID; passing true makes a missing ProgID throw instead of
        // returning null.
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        object link = null;
        try
        {
            // The WScript CreateShortcut method loads an existing .lnk or starts a new one in
            // memory; nothing is written to disk until Save.
            link = Invoke(shell, "CreateShortcut", BindingFlags.InvokeMethod, shortcutPath);
            Invoke(link, "TargetPath", BindingFlags.SetProperty, targetPath);
            // Null becomes an empty string, because these COM properties take string values.
            Invoke(link, "WorkingDirectory", BindingFlags.SetProperty, workingDirectory ?? "");
            Invoke(link, "Arguments", BindingFlags.SetProperty, argumentsOrNull ?? "");
            Invoke(link, "Save", BindingFlags.InvokeMethod);
        }
        finally
        {
            // Both objects are released in finally, so they are freed even when a property call or
            // Save throws.
            if (link != null) Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shell);
        }
    }

    internal static string DesktopShortcutPath()
    {
        // DesktopDirectory is the per-user desktop; RemoveForUninstall calls this method again to
        // find the same file.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ProductName + ".lnk");
    }

    internal static string StartMenuShortcutPath()
    {
        // Programs is the per-user Start Menu Programs folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ProductName + ".lnk");
    }

    /// <summary>
    /// Sums the allocated bytes of every file below the given directories (a missing directory
    /// adds nothing). Identity is the SHA-256 of the sorted rows (relative path, kind, file
    /// identity, length, allocation). Any file whose allocation GenerationFileIdentity cannot
    /// confirm (compressed, encrypted, multi-link, not NTFS) throws.
    /// </summary>
    internal static AllocatedDirectoriesMeasurement CaptureAllocatedDirectories(string[] directories)
    {
        AllocatedDirectoriesMeasurement measured = new AllocatedDirectoriesMeasurement();
        // Ordinal set, so a row produced twice is counted once in the identity. Bytes are added
        // for every file visited, whether or not its row was new.
        measured.Rows = new HashSet<string>(StringComparer.Ordinal);
        foreach (string directory in directories)
        {
            if (Directory.Exists(directory))
                MeasureEntry(Path.GetFullPath(directory), Path.GetFileName(directory.TrimEnd('\\', '/')), measured);
        }
        List<string> rows = new List<string>(measured.Rows);
        // Sorting makes the hash independent of the order in which entries were enumerated.
        rows.Sort(StringComparer.Ordinal);
        measured.Identity = GenerationHash.Text(string.Join("\n", rows.ToArray()));
        return measured;
    }

    /// <summary>
    /// Removes the shortcuts and registry entries that still point into this root (another install
    /// may have taken them over) and returns what was removed.
    /// </summary>
    internal static SystemIntegrationRemovalPlan RemoveForUninstall(string root)
    {
        // Normalizing once here makes every path and command comparison below use the same root
        // form that the writes used.
        root = GenerationPath.NormalizeRoot(root);
        SystemIntegrationRemovalPlan removal = new SystemIntegrationRemovalPlan();
        // Ownership is decided for both shortcuts before either one is deleted.
        removal.RemoveDesktopShortcut = ShortcutPointsInto(DesktopShortcutPath(), root);
        removal.RemoveStartMenuShortcut = ShortcutPointsInto(StartMenuShortcutPath(), root);
        if (removal.RemoveDesktopShortcut) File.Delete(DesktopShortcutPath());
        if (removal.RemoveStartMenuShortcut) File.Delete(StartMenuShortcutPath());
        using (RegistryKey user = OpenCurrentUser(GenerationSystemIntegrationUserContext.CurrentRegistryView()))
        {
            // This is an exact, case-sensitive match, so a location that differs only in case or
            // separators is treated as another install's entry and kept.
            removal.RemoveUninstallEntry = RegistryString(user, UninstallKey, "InstallLocation") == root;
            // The registration counts as this root's only when the open command equals the command
            // ApkCommand builds for this root, character for character.
            removal.RemoveApkRegistration = RegistryString(user, ProgIdKey + @"\shell\open\command", "") == ApkCommand(root);
            // The .apk default is cleared only when the registration is ours and .apk still points
            // at our ProgId, so a handler chosen later stays in place.
            removal.RemoveApkAssociation = removal.RemoveApkRegistration && RegistryString(user, ExtensionKey, "") == ProgId;
            // Passing false makes deleting a key that is already gone a no-op instead of an
            // exception.
            if (removal.RemoveUninstallEntry) user.DeleteSubKeyTree(UninstallKey, false);
            if (removal.RemoveApkRegistration)
            {
                user.DeleteSubKeyTree(ProgIdKey, false);
                user.DeleteSubKeyTree(ApplicationKey, false);
                user.DeleteSubKeyTree(RenamedApkVerbKey, false);
                // Deleting the product key also removes its Capabilities subkey, which the
                // RegisteredApplications value pointed to.
                user.DeleteSubKeyTree(ProductKey, false);
                DeleteValue(user, RegisteredApplicationsKey, "99Simulator");
                DeleteValue(user, OpenWithKey, ProgId);
            }
            // Only the default value is deleted; the .apk key itself and any other programs'
            // OpenWithProgids entries remain.
            if (removal.RemoveApkAssociation) DeleteValue(user, ExtensionKey, "");
        }
        return removal;
    }

    /// <summary>
    /// Starts the active generation launcher as the post-install observer; it waits for this exact
    /// process (pid and start time) to exit before sampling. A start failure is only logged.
    /// </summary>
    internal static void StartPostInstallCheck(string root, string pointerPayload, Action<string> log)
    {
        try
        {
            string launcher = GenerationJson.String(GenerationJson.ParseObject(pointerPayload), "launcherRelativePath", false);
            // A pointer without launcher fields has no generation launcher to start.
            if (launcher.Length == 0) return;
            // The launcher path from the pointer payload is resolved against the root through
            // UnderRoot.
            ProcessStartInfo start = new ProcessStartInfo(GenerationPath.UnderRoot(root, launcher), "--postcheck-system-integration-only");
            // Shell execute must be off, because EnvironmentVariables only takes effect for a
            // directly created process.
            start.UseShellExecute = false;
            start.WorkingDirectory = Path.GetDirectoryName(start.FileName);
            using (Process current = Process.GetCurrentProcess())
            {
                // Invariant formatting keeps the numbers parseable by the child whatever the
                // user's locale.
                start.EnvironmentVariables["MNQ99_POST_INSTALL_PARENT_PID"] = current.Id.ToString(CultureInfo.InvariantCulture);
                // Start time is given as UTC ticks, so the child's check does not depend on the
                // time zone.
                start.EnvironmentVariables["MNQ99_POST_INSTALL_PARENT_START_UTC_TICKS"] =
                    current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            }
            // The handle is disposed at once; setup does not wait for the observer, which waits
            // for setup instead.
            using (Process.Start(start)) { }
        }
        catch (Exception ex)
        {
            // Every start failure, including a malformed pointer payload, is logged and swallowed
            // so the install result stands.
            log("SYSTEM_INTEGRATION_POSTCHECK_START_FAILED:" + ex.GetType().Name + ":" + ex.Message);
        }
    }

    private static void RegisterApkAssociation(string root, string registryView)
    {
        root = GenerationPath.NormalizeRoot(root);
        string icon = GenerationPath.UnderRoot(root, ApkIconRelativePath);
        // install\assets must be an owned plain directory before the icon file is written inside
        // it.
        GenerationPath.RequireOwnedPlainDirectory(root, "install\\assets", true);
        // The icon is taken from the running setup executable and stored as .ico bytes; identical
        // bytes leave the existing file as it is.
        using (Icon source = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
        using (MemoryStream bytes = new MemoryStream())
        {
            source.Save(bytes);
            WriteOwnedFile(icon, bytes.ToArray());
        }
        // The same command goes under the ProgId, the Applications key and the renamed-file verb,
        // and removal later compares against it.
        string command = ApkCommand(root);
        // The OpenWithProgids row uses ProgId as the value name with empty data.
        // RegisteredApplications points at the Capabilities key path.
        WriteRegistry(registryView, new string[][]
        {
            new string[] { ExtensionKey, "", ProgId },
            new string[] { OpenWithKey, ProgId, "" },
            new string[] { ProgIdKey + @"\DefaultIcon", "", "\"" + icon + "\",0" },
            new string[] { ProgIdKey + @"\shell\open\command", "", command },
            new string[] { ApplicationKey + @"\shell\open\command", "", command },
            new string[] { RenamedApkVerbKey, "AppliesTo", "System.ItemName:\".apk.\"" },
            new string[] { RenamedApkVerbKey + @"\command", "", command },
            new string[] { CapabilitiesKey + @"\FileAssociations", ".apk", ProgId },
            new string[] { RegisteredApplicationsKey, "99Simulator", CapabilitiesKey }
        });
    }

    private static string ApkCommand(string root)
    {
        return "\"" + GenerationPath.UnderRoot(root, GenerationThinShellBootstrapAuthority.ShellRelativePath)
            + "\" --install-apk \"%1\"";
    }

    private static string[][] UninstallValues(string root, string productVersion)
    {
        // The uninstaller path serves both as DisplayIcon and as the program in UninstallString.
        string uninstaller = GenerationPath.UnderRoot(root, UninstallerName);
        return new string[][]
        {
            new string[] { UninstallKey, "DisplayName", ProductName },
            new string[] { UninstallKey, "DisplayVersion", productVersion ?? "" },
            new string[] { UninstallKey, "DisplayIcon", uninstaller },
            new string[] { UninstallKey, "InstallLocation", root },
            new string[] { UninstallKey, "UninstallString", "\"" + uninstaller + "\" --uninstall --root=\"" + root + "\"" }
        };
    }

    private static void CreateProductShortcut(string root, string shortcutPath)
    {
        string target = FindProductExe(root);
        if (target == null) throw new InvalidDataException("SYSTEM_INTEGRATION_SHORTCUT_TARGET_MISSING");
        CreateShortcut(shortcutPath, target, Path.GetDirectoryName(target), null);
    }

    private static bool ShortcutPointsInto(string shortcutPath, string root)
    {
        // A missing shortcut counts as not ours, and no COM object is created for it.
        if (!File.Exists(shortcutPath)) return false;
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        object link = null;
        try
        {
            link = Invoke(shell, "CreateShortcut", BindingFlags.InvokeMethod, shortcutPath);
            // A target that is not a string becomes null and is then treated as not ours.
            string target = Invoke(link, "TargetPath", BindingFlags.GetProperty) as string;
            return !string.IsNullOrEmpty(target) && GenerationPath.IsInside(target, root);
        }
        finally
        {
            if (link != null) Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shell);
        }
    }

    private static object Invoke(object target, string member, BindingFlags kind, params object[] arguments)
    {
        // InvokeMember with the default binder on the object's runtime type, which is how
        // late-bound COM calls are made here.
        return target.GetType().InvokeMember(member, kind, null, target, arguments);
    }

    /// <summary>
    /// Keeps an existing file with the same SHA-256, otherwise writes the bytes durably.
    /// </summary>
    private static void WriteOwnedFile(string path, byte[] bytes)
    {
        // True means a plain file already exists at the path.
        if (GenerationPath.RequirePlainFileOrAbsent(path))
        {
            // The hash texts are compared ignoring case, so upper- and lower-case hex forms of the
            // same digest still match.
            if (string.Equals(GenerationHash.File(path), GenerationHash.Bytes(bytes), StringComparison.OrdinalIgnoreCase))
                return;
            // The old file is removed first, so CreateNewBytes always writes to an absent path.
            File.Delete(path);
        }
        GenerationDurableFile.CreateNewBytes(path, bytes);
    }

    private static RegistryKey OpenCurrentUser(string registryView)
    {
        // Any value other than "32", including null, selects the 64-bit view.
        return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
            registryView == "32" ? RegistryView.Registry32 : RegistryView.Registry64);
    }

    /// <summary>
    /// Each row is key, value name ("" = default), string data.
    /// </summary>
    private static void WriteRegistry(string registryView, string[][] values)
    {
        try
        {
            using (RegistryKey user = OpenCurrentUser(registryView))
            {
                foreach (string[] value in values)
                {
                    // CreateSubKey opens or creates each key, and every value is stored as REG_SZ.
                    // Rows are written in order, so a failure midway leaves the earlier rows in
                    // place.
                    using (RegistryKey key = user.CreateSubKey(value[0]))
                        key.SetValue(value[1], value[2], RegistryValueKind.String);
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException)
        {
            // Only I/O, access and security errors get the prefix; other exceptions pass through
            // unchanged.
            throw new InvalidOperationException("SYSTEM_INTEGRATION_REGISTRY_WRITE_FAILED:" + ex.GetType().Name + ":" + ex.Message, ex);
        }
    }

    private static string RegistryString(RegistryKey user, string keyPath, string name)
    {
        using (RegistryKey key = user.OpenSubKey(keyPath, false))
            return key == null ? null : key.GetValue(name) as string;
    }

    private static void DeleteValue(RegistryKey user, string keyPath, string name)
    {
        using (RegistryKey key = user.OpenSubKey(keyPath, true))
        {
            // Passing false makes a missing value a no-op.
            if (key != null) key.DeleteValue(name, false);
        }
    }

    private static void MeasureEntry(string path, string relative, AllocatedDirectoriesMeasurement measured)
    {
        // Capture rejects reparse points, so the walk never leaves the measured tree.
        string identity = GenerationFileIdentity.Capture(path);
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) != 0)
        {
            // Directories get a row with zero length and allocation, so adding an empty folder
            // still changes the identity.
            measured.Rows.Add(relative + "|dir|" + identity + "|0|0");
            foreach (string child in Directory.GetFileSystemEntries(path))
                MeasureEntry(child, relative + "\\" + Path.GetFileName(child), measured);
            return;
        }
        long length;
        long? allocation;
        // ReadWrite and Delete sharing let a file that another process holds open still be
        // measured.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            length = stream.Length;
            allocation = GenerationFileIdentity.MeasureRetiredAllocation(stream.SafeFileHandle, (uint)attributes);
        }
        // An unknown allocation throws with the relative path instead of quietly leaving out
        // bytes.
        if (allocation == null) throw new InvalidDataException("ALLOCATED_SIZE_UNKNOWN:" + relative);
        // checked makes an overflowing total throw OverflowException instead of wrapping around.
        measured.Bytes = checked(measured.Bytes + allocation.Value);
        // A file row reads, for example, "vms\a.img|file|<identity>|1000|4096": length 1000 and
        // 4096 allocated bytes.
        measured.Rows.Add(relative + "|file|" + identity + "|" + length.ToString(CultureInfo.InvariantCulture)
            + "|" + allocation.Value.ToString(CultureInfo.InvariantCulture));
    }
}
