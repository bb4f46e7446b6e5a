/*
 * Renders one installer screen to a PNG without user interaction. The spec names a screen and an
 * output path; the form is prepared for that screen, painted onto a white 24-bit bitmap of its
 * client size, and saved, with the folder created if needed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

// static class RenderShot
// 无人值守的 UI 截图：渲染指定屏并保存为 PNG。
// 用法: --render-shot=<屏>:<输出png>
// 供运维出 UI 对比图用。
internal static class RenderShot
{
    public static void Run(InstallerOptions options)
    {
        string spec = options.RenderShot;
        // The spec is split at the first colon, so "s1:C:\\out\\a.png" gives screen "s1" and path
        // "C:\\out\\a.png"; a missing colon or an empty screen prints the valid screens and stops.
        int colon = spec.IndexOf(':');
        if (colon <= 0)
        {
            Console.Error.WriteLine("render-shot 需要 <屏>:<输出png>，屏：" + string.Join(", ", InstallerForm.ShotScreens));
            return;
        }
        string screen = spec.Substring(0, colon).Trim();
        string path = spec.Substring(colon + 1).Trim();

        using (InstallerForm form = new InstallerForm(options))
        {
            form.PrepareForShot(screen);
            Size size = form.ClientSize;
            using (Bitmap bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    form.PaintAll(g);
                }
                string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                bmp.Save(path, ImageFormat.Png);
            }
            Console.WriteLine("RENDER_OK " + screen
                + " size=" + size.Width + "x" + size.Height
                + " scale=" + form.ShotScale.ToString("0.####")
                + " -> " + path);
        }
    }
}
