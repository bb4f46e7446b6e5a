/// <summary>
/// Mutable pair of public fields, a task name and its status text.
/// </summary>
internal sealed class InstallTask {
    public string Name;
    public string Status;
    public InstallTask(string name, string status) { Name=name; Status=status; }
}
