/*
 * Part of the installer form: draws the success, gear, small and info icons with fixed pens and
 * positions inside the given rectangles, and defines the form's fixed palette from hex values. It
 * also declares the data holders used when planning and running zip extraction: one per archive
 * entry, evidence for extracted DLLs, path nodes and per-file parallel work items.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class InstallerForm : Form, IInstallerExecutionHost
{
    /// <summary>
    /// Draws a wide translucent ring, then a narrower solid ring over it, then a two-segment check
    /// mark with round caps. The check's last point is measured from the right edge and the others
    /// from the left and top.
    /// </summary>
    private void DrawSuccessIcon(Graphics g, Rectangle rect)
    {
        using (Pen glow = new Pen(Color.FromArgb(80, 38, 205, 255), D(12)))
        using (Pen ring = new Pen(Color.FromArgb(72, 212, 255), D(4)))
        using (Pen check = new Pen(Color.FromArgb(170, 245, 255), D(10)))
        {
            g.DrawEllipse(glow, rect);
            g.DrawEllipse(ring, rect);
            check.StartCap = LineCap.Round;
            check.EndCap = LineCap.Round;
            g.DrawLine(check, rect.Left + D(42), rect.Top + D(78), rect.Left + D(67), rect.Top + D(103));
            g.DrawLine(check, rect.Left + D(67), rect.Top + D(103), rect.Right - D(40), rect.Top + D(48));
        }
    }

    /// <summary>
    /// An outer circle plus a concentric one a third of its size. For example, rect (0,0,90,90)
    /// gives the inner circle (30,30,30,30).
    /// </summary>
    private void DrawGear(Graphics g, Rectangle rect)
    {
        using (Pen pen = new Pen(Color.FromArgb(196, 208, 224), D(3)))
        {
            g.DrawEllipse(pen, rect);
            var inner = new Rectangle(rect.Left + rect.Width / 3, rect.Top + rect.Height / 3, rect.Width / 3, rect.Height / 3);
            g.DrawEllipse(pen, inner);
        }
    }

    /// <summary>
    /// Only "down" draws a vertical arrow over a thin base bar; any other type string draws a box
    /// with a line across its top.
    /// </summary>
    private void DrawSmallIcon(Graphics g, Rectangle rect, string type)
    {
        using (Pen pen = new Pen(Color.FromArgb(140, 155, 178), D(2)))
        {
            if (type == "down")
            {
                g.DrawLine(pen, rect.Left + rect.Width / 2, rect.Top + D(4), rect.Left + rect.Width / 2, rect.Bottom - D(8));
                g.DrawLine(pen, rect.Left + D(8), rect.Bottom - D(14), rect.Left + rect.Width / 2, rect.Bottom - D(6));
                g.DrawLine(pen, rect.Right - D(8), rect.Bottom - D(14), rect.Left + rect.Width / 2, rect.Bottom - D(6));
                g.DrawRectangle(pen, rect.Left + D(4), rect.Bottom - D(5), rect.Width - D(8), D(3));
            }
            else
            {
                g.DrawRectangle(pen, rect.Left + D(4), rect.Top + D(5), rect.Width - D(8), rect.Height - D(10));
                g.DrawLine(pen, rect.Left + D(8), rect.Top + D(14), rect.Right - D(8), rect.Top + D(14));
            }
        }
    }

    /// <summary>
    /// A thin circle with a bold "i" centered inside; the font is created and disposed on each
    /// call.
    /// </summary>
    private void DrawInfoDot(Graphics g, Rectangle rect)
    {
        using (Pen pen = new Pen(Color.FromArgb(130, 145, 166), D(1)))
        using (Font font = FontPx(12, FontStyle.Bold))
        {
            g.DrawEllipse(pen, rect);
            DrawText(g, "i", font, Color.FromArgb(145, 160, 180), rect, ContentAlignment.MiddleCenter);
        }
    }

    /// <summary>
    /// Fixed palette colors for the form, each built from a hex value.
    /// </summary>
    private static readonly Color CWinBg0 = ColorHex(0x080E1B);
    private static readonly Color CWinBg1 = ColorHex(0x0E182D);
    private static readonly Color CShellBorder = ColorHex(0x1E3252);
    private static readonly Color CHeaderBg = ColorHex(0x0A1222);
    private static readonly Color CHeaderLine = ColorHex(0x182844);
    private static readonly Color CCardBg = ColorHex(0x101A2F);
    private static readonly Color CCardBorder = ColorHex(0x1F3254);
    private static readonly Color CFieldBg = ColorHex(0x0A1120);
    private static readonly Color CTitle = ColorHex(0xF8FAFC);
    private static readonly Color CBodyText = ColorHex(0xE2E8F0);
    private static readonly Color CSubText = ColorHex(0x94A3B8);
    private static readonly Color CHintText = ColorHex(0x64748B);
    private static readonly Color CFieldBorder = ColorHex(0x23385C);
    private static readonly Color CCheckOn = ColorHex(0x3B82F6);
    private static readonly Color CCheckOff = ColorHex(0x3B4E6E);
    private static readonly Color CFooterLine = ColorHex(0x182946);
    private static readonly Color CLink = ColorHex(0x60A5FA);
    private static readonly Color CAgreement = ColorHex(0x94A3B8);
    private static readonly Color CPrimaryBg = ColorHex(0x2563EB);
    private static readonly Color CPrimaryGrad0 = ColorHex(0x3B82F6);
    private static readonly Color CPrimaryGrad1 = ColorHex(0x1D4ED8);
    private static readonly Color CPrimaryFg = ColorHex(0xFFFFFF);
    private static readonly Color CAccentCyan = ColorHex(0x38BDF8);
    private static readonly Color CAccentGlow = ColorHex(0x7DD3FC);
    private static readonly Color CSuccessBg = ColorHex(0x0E2C27);
    private static readonly Color CSuccessMark = ColorHex(0x34D399);
    private static readonly Color CInstallGrad0 = ColorHex(0x0C1A35);
    private static readonly Color CInstallGrad1 = ColorHex(0x081020);
    private static readonly Color CHeroDesc = ColorHex(0xCBD5E1);
    private static readonly Color CUninstallGrad0 = ColorHex(0x13203A);
    private static readonly Color CUninstallGrad1 = ColorHex(0x091120);
    private static readonly Color CUnSubText = ColorHex(0xCBD5E1);
    private static readonly Color CUnAccent = ColorHex(0x38BDF8);
    private static readonly Color CUnNote = ColorHex(0x94A3B8);
    private static readonly Color CDanger = ColorHex(0xE11D48);
    private static readonly Color CWarnBg = ColorHex(0x28101A);
    private static readonly Color CWarnBorder = ColorHex(0x7F1D3A);
    private static readonly Color CWarnTitle = ColorHex(0xFDA4AF);
    private static readonly Color CWarnNote = ColorHex(0xFB7185);

    /// <summary>
    /// One zip entry within an extraction plan, with its index, its logical and staged relative
    /// paths, whether it is a directory, and optional DLL evidence.
    /// </summary>
    private sealed class ZipExtractionPlanEntry
    {
        public ZipArchiveEntry Entry;
        public int EntryIndex;
        public string LogicalRelative;
        public string StagedRelative;
        public bool IsDirectory;
        public ExtractedDllEvidence DllEvidence;
    }

    /// <summary>
    /// Records the relative path, staged identity and staged SHA-256 of one extracted DLL.
    /// </summary>
    internal sealed class ExtractedDllEvidence
    {
        public string RelativePath;
        public string StagedIdentity;
        public string StagedSha256;
    }

    /// <summary>
    /// One path in the archive, with its spelling, whether it is a directory, and whether it is
    /// explicit.
    /// </summary>
    private sealed class ZipPathNode
    {
        public string Spelling;
        public bool IsDirectory;
        public bool IsExplicit;
    }

    /// <summary>
    /// One file to extract in parallel: the plan entry and its target path, split into parent
    /// directory and leaf name.
    /// </summary>
    private sealed class ParallelZipFileWork
    {
        public ZipExtractionPlanEntry Item;
        public string Target;
        public string TargetParent;
        public string Leaf;
    }
}
