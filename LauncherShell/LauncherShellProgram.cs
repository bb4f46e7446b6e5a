using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// The launcher shell, &lt;root&gt;\99SimulatorShell.exe: follows install/launcher-pointer/active.json,
/// or fallback.json when the active pointer is missing or fails its checks, to the launcher it
/// names and starts that launcher with the shell's own arguments. It keeps no state and takes no
/// lease; the launcher it starts takes the root lease itself. Exit codes: 0 started, 4 failed.
/// </summary>
internal static class LauncherShellProgram
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string root = GenerationPath.NormalizeRoot(AppDomain.CurrentDomain.BaseDirectory);
            GenerationLauncherPointerRecord pointer = ReadPointer(root);
            string target = GenerationPath.UnderRoot(root, pointer.TargetRelativePath);
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = target;
            psi.WorkingDirectory = Path.GetDirectoryName(target);
            psi.UseShellExecute = false;
            psi.Arguments = ArgumentsAfterProgramName(Environment.CommandLine);
            if (Process.Start(psi) == null) throw new InvalidOperationException("LAUNCHER_PROCESS_START_FAILED");
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "99 模拟器启动失败。\r\n" + ex.Message,
                "99 模拟器 - 启动失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 4;
        }
    }

    /// <summary>
    /// The active pointer names a generation launcher; the fallback may also name the root
    /// 99SimulatorLauncher.exe. Validation checks the target's SHA-256 against the pointer.
    /// </summary>
    private static GenerationLauncherPointerRecord ReadPointer(string root)
    {
        GenerationLauncherPointerRecord record;
        try
        {
            if (GenerationLauncherPointerV1.TryRead(root,
                    GenerationPath.UnderRoot(root, GenerationLauncherPointerV1.ActiveRelativePath), false, out record))
                return record;
        }
        catch (Exception)
        {
            // An active pointer that fails its checks is passed over like a missing one.
        }
        if (GenerationLauncherPointerV1.TryRead(root,
                GenerationPath.UnderRoot(root, GenerationLauncherPointerV1.FallbackRelativePath), true, out record))
            return record;
        throw new FileNotFoundException("LAUNCHER_POINTER_MISSING");
    }

    /// <summary>
    /// Returns the command line after the program name, as written, so every argument reaches the
    /// launcher unchanged. The program name ends at its closing quote when quoted, else at the
    /// first space or tab (the Windows rule).
    /// </summary>
    internal static string ArgumentsAfterProgramName(string commandLine)
    {
        if (string.IsNullOrEmpty(commandLine)) return "";
        int end;
        if (commandLine[0] == '"')
        {
            end = commandLine.IndexOf('"', 1);
            end = end < 0 ? commandLine.Length : end + 1;
        }
        else
        {
            end = commandLine.IndexOfAny(new char[] { ' ', '\t' });
            if (end < 0) end = commandLine.Length;
        }
        return commandLine.Substring(end).TrimStart(' ', '\t');
    }
}
