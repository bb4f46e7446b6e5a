/*
 * Renders every name in InstallerForm.ShotScreens to a PNG through RenderShot.Run. Each image must
 * match the client size of a form prepared for the welcome shot. An unknown name must throw
 * ArgumentException and write no file.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

public class RenderShotTests
{
    [Fact]
    public void EveryScreenRendersAWindowSizedPngAndAnUnknownNameFails()
    {
        string dir = Path.Combine(Path.GetTempPath(), "render-shot-" + Guid.NewGuid().ToString("N"));
        try
        {
            Size window;
            // The reference size comes from a welcome-prepared form, which is disposed before any
            // rendering starts.
            using (InstallerForm form = new InstallerForm(Options("welcome", Path.Combine(dir, "unused.png"))))
            {
                form.PrepareForShot("welcome");
                window = form.ClientSize;
            }
            foreach (string screen in InstallerForm.ShotScreens)
            {
                string png = Path.Combine(dir, screen + ".png");
                RenderShot.Run(Options(screen, png));
                using (Image image = Image.FromFile(png)) Assert.Equal(window, image.Size);
            }
            ArgumentException error = Assert.Throws<ArgumentException>(() => RenderShot.Run(Options("nope", Path.Combine(dir, "nope.png"))));
            // The error message must mention uninstall-done, and the rejected name leaves no PNG
            // behind.
            Assert.Contains("uninstall-done", error.Message);
            Assert.False(File.Exists(Path.Combine(dir, "nope.png")));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    private static InstallerOptions Options(string screen, string png)
    {
        // The --render-shot value is the screen name, a colon, then the output path.
        return InstallerOptions.Parse(new[] { "--render-shot=" + screen + ":" + png, "--install-dir=" + Path.Combine(Path.GetTempPath(), "render-shot-root") });
    }
}
