/*
 * Writes a short milestone log for one normal install run under
 * LOCALAPPDATA\99SimulatorSetup\sessions. StartForNormalInstall parses the arguments and returns
 * null for self-check, render-shot, recover, uninstall and diagnostics runs, and when the
 * executable has an uninstaller name, so callers must handle null. The constructor records the
 * process id and start time, picks the file path and writes a STARTUP entry. Record and
 * BeginAttempt share one lock; each entry reopens the file, appends one line and flushes it to
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal sealed class InstallerSessionJournal {
    /// <summary>
    /// The lock guards attempt and entryCount. sessionId is a new GUID per instance and appears
    /// both in the file name and on every line.
    /// </summary>
    private readonly object gate=new object(); private readonly string sessionId=Guid.NewGuid().ToString("N"); private int processId; private string processStartUtc; private int attempt; private int entryCount;
    public string LogPath { get; private set; }
    public string WriteError { get; private set; }
    /// <summary>
    /// The root-length check turns away drive-relative paths: for "C:foo" the root is "C:" (length
    /// 2), while "C:\Users" gives "C:\" (length 3). Any failure leaves LogPath empty and WriteError
    /// set, and from then on Record does nothing.
    /// </summary>
    private InstallerSessionJournal() { LogPath=""; WriteError=""; try { using(Process process=Process.GetCurrentProcess()) { processId=process.Id; processStartUtc=process.StartTime.ToUniversalTime().ToString("O",System.Globalization.CultureInfo.InvariantCulture); } string localApplicationData=Environment.GetEnvironmentVariable("LOCALAPPDATA"); if(String.IsNullOrWhiteSpace(localApplicationData)) localApplicationData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); if(String.IsNullOrWhiteSpace(localApplicationData)||!Path.IsPathRooted(localApplicationData)||Path.GetPathRoot(localApplicationData).Length<3) throw new InvalidDataException("SESSION_JOURNAL_LOCATION_NOT_ABSOLUTE"); string directory=Path.Combine(localApplicationData,"99SimulatorSetup","sessions"); Directory.CreateDirectory(directory); LogPath=Path.GetFullPath(Path.Combine(directory,"session-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss",CultureInfo.InvariantCulture)+"-"+sessionId+".log")); Record(InstallerSessionMilestone.STARTUP); } catch(Exception error) { LogPath=""; WriteError="SESSION_JOURNAL_WRITE_FAILED:"+error.GetType().Name; try { Console.Error.WriteLine("会话日志保存失败："+WriteError); } catch { } } }
    /// <summary>
    /// "--name=value" stores the value, and a bare "--name" stores "true"; keys ignore case. Quotes
    /// are trimmed from recover, so --recover="" still counts as empty and the journal starts.
    /// </summary>
    public static InstallerSessionJournal StartForNormalInstall(string[] args) { Dictionary<string,string> options=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); foreach(string raw in args??new string[0]) if(raw!=null&&raw.StartsWith("--",StringComparison.Ordinal)) { int equals=raw.IndexOf('='); if(equals>2) options[raw.Substring(2,equals-2)]=raw.Substring(equals+1); else options[raw.Substring(2)]="true"; } if(!String.IsNullOrWhiteSpace(InstallerOptions.Get(options,"selfcheck","")) || !String.IsNullOrWhiteSpace(InstallerOptions.Get(options,"render-shot","")) || !String.IsNullOrWhiteSpace(InstallerOptions.Get(options,"recover","").Trim('"')) || InstallerOptions.IsTrue(InstallerOptions.Get(options,"uninstall","")) || InstallerOptions.IsTrue(InstallerOptions.Get(options,"uninstall-purge","")) || options.ContainsKey("performance-diagnostics")) return null; string imageName=Path.GetFileName(Application.ExecutablePath); if(String.Equals(imageName,"Uninstall 99模拟器.exe",StringComparison.OrdinalIgnoreCase) || String.Equals(imageName,"卸载99模拟器.exe",StringComparison.OrdinalIgnoreCase)) return null; return new InstallerSessionJournal(); }
    public void BeginAttempt() { lock(gate) { attempt++; Record(InstallerSessionMilestone.INSTALL_CLICK_ACCEPTED); } }
    /// <summary>
    /// Entries 1 to 127 keep their own code, the 128th is replaced by JOURNAL_LIMIT_REACHED, and
    /// later calls return early. The first entry opens with CreateNew so an existing file is never
    /// appended to. The path is cleared only when nothing was written, so a partial log can still
    /// be found; setting WriteError stops all further writes.
    /// </summary>
    public void Record(InstallerSessionMilestone code) { lock(gate) { if(LogPath.Length==0 || WriteError.Length!=0 || entryCount>=128) return; if(entryCount==127) code=InstallerSessionMilestone.JOURNAL_LIMIT_REACHED; try { using(FileStream stream=new FileStream(LogPath,entryCount==0?FileMode.CreateNew:FileMode.Append,FileAccess.Write,FileShare.Read)) using(StreamWriter writer=new StreamWriter(stream,new UTF8Encoding(false))) { writer.WriteLine("utc="+DateTime.UtcNow.ToString("O",CultureInfo.InvariantCulture)+" code="+code.ToString()+" pid="+processId.ToString(CultureInfo.InvariantCulture)+" processStartUtc="+processStartUtc+" session="+sessionId+" attempt="+attempt.ToString(CultureInfo.InvariantCulture)); writer.Flush(); stream.Flush(true); } entryCount++; } catch(Exception error) { if(entryCount==0) LogPath=""; WriteError="SESSION_JOURNAL_WRITE_FAILED:"+error.GetType().Name; try { Console.Error.WriteLine("会话日志保存失败："+WriteError); } catch { } } } }
}
