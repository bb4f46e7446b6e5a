/*
 * Buffers install log lines in memory and writes them to one timestamped file. It tries the
 * install root's logs folder first, when that is allowed, and then LOCALAPPDATA\99Simulator. It
 * returns the full path of the first file written, or an empty string if every destination fails.
 * A failed destination adds an error line to the buffer, so a file written to the fallback
 * includes why the first choice failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

internal sealed class InstallerTranscript {
    private readonly List<string> entries=new List<string>();
    public void Reset() { entries.Clear(); }
    public void Add(string line) { entries.Add(line); }
    public string Persist(string root) { return PersistWithPolicy(root,true); }
    public string PersistWithPolicy(string root,bool allowInstallRoot) {
        string localApplicationData=Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if(String.IsNullOrWhiteSpace(localApplicationData)) localApplicationData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        List<KeyValuePair<string,string>> destinations=new List<KeyValuePair<string,string>>();
        if(allowInstallRoot&&!String.IsNullOrWhiteSpace(root)) destinations.Add(new KeyValuePair<string,string>(root,"logs"));
        destinations.Add(new KeyValuePair<string,string>(localApplicationData,"99Simulator"));
        for(int index=0;index<destinations.Count;index++) {
            KeyValuePair<string,string> destination=destinations[index];
            string directory=destination.Key;
            try {
                // directory is set before Combine runs, so if Combine throws, the error line names
                // the base folder.
                directory=Path.Combine(destination.Key,destination.Value);
                Directory.CreateDirectory(directory);
                // The name uses local time, not UTC.
                string baseName="install-"+DateTime.Now.ToString("yyyyMMdd-HHmmss",CultureInfo.InvariantCulture);
                string path=Path.Combine(directory,baseName+".log");
                // When two saves fall in the same second, a GUID suffix keeps the names apart.
                // CreateNew still fails if a file appears in between, which moves on to the next
                // destination.
                if(File.Exists(path)) path=Path.Combine(directory,baseName+"-"+Guid.NewGuid().ToString("N")+".log");
                using(FileStream stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read)) using(StreamWriter writer=new StreamWriter(stream,new UTF8Encoding(false))) { foreach(string line in entries) writer.WriteLine(line); writer.Flush(); stream.Flush(true); }
                return Path.GetFullPath(path);
            } catch(Exception error) {
                entries.Add("日志保存失败（"+directory+"）："+error.Message);
                continue;
            }
        }
        return "";
    }
}
