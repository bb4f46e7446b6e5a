using System.IO;
using System.Reflection;
using Xunit;

public class LauncherTests
{
    // The setup refuses to install without these three resources (InstallerExecution.cs ReadEmbeddedExecutable);
    // each must be the right launcher, a .NET executable with an entry point.
    [Theory]
    [InlineData("generation-launcher.exe", "99SimulatorGenerationLauncher", "StableLauncherProgram")]
    [InlineData("stable-launcher.exe", "99SimulatorLauncher", "StableLauncherProgram")]
    [InlineData("launcher-shell.exe", "99SimulatorShell", "LauncherShellProgram")]
    public void SetupEmbedsEachLauncherAsAnExecutable(string resource, string assemblyName, string entryType)
    {
        byte[] bytes;
        using (Stream stream = typeof(GenerationLauncherPointerV1).Assembly.GetManifestResourceStream(resource))
        {
            Assert.NotNull(stream);
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            bytes = copy.ToArray();
        }
        Assert.NotEmpty(bytes);
        Assembly launcher = Assembly.Load(bytes);
        Assert.Equal(assemblyName, launcher.GetName().Name);
        Assert.NotNull(launcher.EntryPoint);
        Assert.Equal(entryType, launcher.EntryPoint.DeclaringType.Name);
    }
}
