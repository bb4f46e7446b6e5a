/*
 * Draws every install and uninstall scene of the window from its state fields and turns mouse and
 * keyboard input into named targets. The layout methods compute hit rectangles in device pixels
 * from design coordinates. HitTarget maps a point to a string id, and that same id drives hover
 * feedback, the cursor and ActivateTarget, so painters, hit tests and actions must agree on
 * rectangles and ids. PaintAll picks the scene from uninstallMode, uninstallStep, step, completed
 * and failed. PrepareForShot sets those fields so that a render-shot paints one scene without
 * running anything.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

// Layout, painting, render-shot and input of the installer window. The design canvas is 760x464;
// RC and D turn design px into device px with scale.
internal sealed partial class InstallerForm : Form, IInstallerExecutionHost
{
    // Screen names of --render-shot, one per scene the painters draw.
    internal static readonly string[] ShotScreens = new string[] {
        "welcome", "custom-options", "installing", "complete", "failed",
        "uninstall-confirm", "uninstalling", "uninstall-done" };

    /// <summary>
    /// Device pixels per design pixel; 1 at 96 DPI, 1.5 at 144 DPI.
    /// </summary>
    private float scale = 1f;
    private Image appLogo;
    /// <summary>
    /// Hit rectangles in device pixels, rebuilt by LayoutInstallRects whenever showCustomOptions
    /// changes; HitTarget reads them and the painters draw into several of them.
    /// </summary>
    private Rectangle customToggleRect, browseRect, desktopShortcutRect, startMenuShortcutRect, installRect;
    private Rectangle agreementCheckRect, agreementToggleRect, userAgreementLinkRect, privacyPolicyLinkRect;
    private Rectangle finishRect, launchToggleRect, laterRect, installRetryRect, installOpenLogRect, cancelRect;
    private Rectangle uninstallStartRect, uninstallCancelRect, uninstallKeepChoiceRect, uninstallBackRect, uninstallNextRect,
        uninstallPurgeGoRect, uninstallConfirmCheckRect, uninstallDoneRect, uninstallRetryRect, uninstallOpenLogRect, uninstallPurgeChoiceRect;
    private LegalAgreementLayout legalAgreementLayout;
    /// <summary>
    /// Id that HitTarget last returned under the mouse, or null; SetHover repaints only when it
    /// changes.
    /// </summary>
    private string hoverTarget;
    /// <summary>
    /// Set only while one of the two legal links is hovered, otherwise null.
    /// </summary>
    private string hoveredLegalDocumentId;
    // 0 user agreement, 1 privacy policy, 2 agreement toggle, 3 install; -1 no keyboard focus.
    private int legalFocusIndex = -1;
    private bool showCustomOptions;

    /// <summary>
    /// Lets the render-shot path read the scale the canvas was laid out with.
    /// </summary>
    internal float ShotScale { get { return scale; } }

    private void InitLayout()
    {
        // The scale must be known before ClientSize and the rectangles are computed below.
        scale = ReadDeviceScale();
        // All painting happens in OnPaint through a double buffer, with a full redraw on resize.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
        BackColor = CWinBg0;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(D(760), D(464));
        appLogo = LoadAppLogo();
        // The logo image is owned by the form and released when the form is disposed.
        Disposed += delegate { if (appLogo != null) appLogo.Dispose(); };
        LayoutInstallRects();
        LayoutUninstallRects();
    }

    private float ReadDeviceScale()
    {
        // Mono's Windows Forms has no Control.DeviceDpi; there the design is drawn at 96 DPI.
        try { return DeviceDpiScale(); }
        catch (MissingMethodException) { return 1f; }
    }

    /// <summary>
    /// Kept out of line so the DeviceDpi reference is resolved only when this method is called
    /// inside ReadDeviceScale's try, where a missing member can be caught.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float DeviceDpiScale() { return DeviceDpi / 96f; }

    private void LayoutInstallRects()
    {
        // The shortcut row adds 34 px when the custom options are open; the rows below move down.
        int shift = showCustomOptions ? 34 : 0;
        // Example: with the options open the shift is 34, so the custom toggle sits at y 300 and
        // install at y 396; with them closed they sit at 266 and 362.
        browseRect = RC(534, 174, 88, 32);
        desktopShortcutRect = RC(132, 256, 190, 24);
        startMenuShortcutRect = RC(352, 256, 210, 24);
        customToggleRect = RC(318, 266 + shift, 124, 30);
        // The agreement check moves by the same 34 px: y 359 with the options open, 325 with them
        // closed.
        agreementCheckRect = RC(246, (showCustomOptions ? 353 : 319) + 6, 18, 18);
        installRect = RC(270, 362 + shift, 220, 46);
        // The result-screen rectangles share positions, so HitTarget tells them apart by completed
        // and failed.
        finishRect = RC(280, 384, 200, 44);
        launchToggleRect = RC(304, 331, 208, 24);
        laterRect = RC(260, 331, 240, 22);
        installRetryRect = RC(394, 384, 140, 44);
        installOpenLogRect = RC(226, 384, 152, 44);
        cancelRect = RC(594, 408, 120, 32);
    }

    /// <summary>
    /// Each of x, y, width and height is converted through D separately, not as corner points.
    /// </summary>
    private Rectangle RC(float x, float y, float w, float h)
    {
        return new Rectangle(D(x), D(y), D(w), D(h));
    }

    /// <summary>
    /// Takes 0xRRGGBB and forces full opacity; for example, 0x123456 gives red 18, green 52, blue
    /// 86.
    /// </summary>
    private static Color ColorHex(int rgb)
    {
        return Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }

    private static GraphicsPath RoundedPath(Rectangle r, int radius)
    {
        return GraphicsExtensions.CreateRoundedRectangle(r, radius);
    }

    private void DrawUiText(Graphics g, string text, Font font, Color color, RectangleF rect, StringAlignment horizontal, StringAlignment vertical, bool wrap)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Typographic metrics match the agreement row's MeasureString; lines that do not wrap end
        // in an ellipsis, wrapped text shows whole lines only.
        using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
        using (SolidBrush brush = new SolidBrush(color))
        {
            format.Alignment = horizontal;
            format.LineAlignment = vertical;
            format.Trimming = StringTrimming.EllipsisCharacter;
            format.FormatFlags = StringFormatFlags.MeasureTrailingSpaces | (wrap ? StringFormatFlags.LineLimit : StringFormatFlags.NoWrap);
            g.DrawString(text, font, brush, rect, format);
        }
    }

    private void UiLeft(Graphics g, string text, Font font, Color color, Rectangle rect)
    {
        // Single line, left-aligned and vertically centred; overflow ends in an ellipsis.
        DrawUiText(g, text, font, color, rect, StringAlignment.Near, StringAlignment.Center, false);
    }

    private void UiWrap(Graphics g, string text, Font font, Color color, Rectangle rect)
    {
        // Aligned to the top left and wrapped inside rect; a line that would be clipped at the
        // bottom is dropped.
        DrawUiText(g, text, font, color, rect, StringAlignment.Near, StringAlignment.Near, true);
    }

    private void DrawAmbientGlow(Graphics g, Rectangle rect, Color color)
    {
        // A radial fade from color at the centre to transparent at the ellipse edge.
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddEllipse(rect);
            using (PathGradientBrush brush = new PathGradientBrush(path))
            {
                brush.CenterColor = color;
                // One surround colour applies to every edge point; alpha 0 keeps the same hue as
                // it fades out.
                brush.SurroundColors = new Color[] { Color.FromArgb(0, color) };
                g.FillPath(brush, path);
            }
        }
    }

    private void DrawAppLogo(Graphics g, Rectangle rect, int cornerRadius)
    {
        using (GraphicsPath path = RoundedPath(rect, cornerRadius))
        {
            // Without a logo, the rounded tile is filled with the primary gradient instead.
            if (appLogo == null)
            {
                using (LinearGradientBrush tile = new LinearGradientBrush(rect, CPrimaryGrad0, CPrimaryGrad1, 90f)) g.FillPath(tile, path);
                return;
            }
            // The clip is saved and restored so that only the logo is cut to the rounded shape,
            // not the drawing that follows.
            Region originalClip = g.Clip;
            g.SetClip(path, CombineMode.Intersect);
            g.DrawImage(appLogo, rect);
            g.Clip = originalClip;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Everything is drawn before base.OnPaint, so Paint event handlers draw on top.
        PaintAll(e.Graphics);
        base.OnPaint(e);
    }

    /// <summary>
    /// Reads only form state and draws onto whatever Graphics it is given, not only the window's
    /// own.
    /// </summary>
    internal void PaintAll(Graphics g)
    {
        Rectangle client = new Rectangle(Point.Empty, ClientSize);
        // A minimized window has an empty client area, which a gradient brush cannot take.
        if (client.Width <= 0 || client.Height <= 0) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        // A vertical gradient, with colours chosen by mode, covers the whole client area before
        // any scene is drawn.
        using (LinearGradientBrush bg = new LinearGradientBrush(client, uninstallMode ? CUninstallGrad0 : CInstallGrad0, uninstallMode ? CUninstallGrad1 : CInstallGrad1, 90f))
            g.FillRectangle(bg, client);
        // An uninstall step other than 1, 4 or 5 leaves only the background.
        if (uninstallMode)
        {
            // Steps 2 and 3 are the older data-choice screens and are not shown.
            if (uninstallStep == 1) DrawUninstallConfirm(g);
            else if (uninstallStep == 4) DrawUninstallProgress(g);
            else if (uninstallStep == 5) DrawUninstallDone(g);
        }
        else if (step == 1) DrawWelcome(g);
        else if (completed || failed) DrawComplete(g);
        else DrawInstalling(g);
    }

    private void DrawWelcome(Graphics g)
    {
        DrawAmbientGlow(g, RC(260, 0, 240, 150), Color.FromArgb(56, 56, 189, 248));
        DrawAppLogo(g, RC(348, 24, 64, 64), D(15));
        using (Font titleFont = FontPx(24, FontStyle.Bold))
        using (Font subFont = FontPx(13, FontStyle.Regular))
        using (Font pathFont = FontPx(13, FontStyle.Regular))
        using (Font hintFont = FontPx(12, FontStyle.Regular))
        {
            DrawUiText(g, "欢迎安装 99模拟器", titleFont, CTitle, RC(40, 98, 680, 34), StringAlignment.Center, StringAlignment.Center, false);
            DrawUiText(g, "全新 Android 17 旗舰内核 · 畅享大屏高帧流畅体验", subFont, CHeroDesc, RC(40, 134, 680, 22), StringAlignment.Center, StringAlignment.Center, false);
            // Install path field: a 500x44 rounded box holding the folder glyph and the path text.
            Rectangle field = RC(130, 168, 500, 44);
            using (SolidBrush fill = new SolidBrush(CFieldBg)) using (Pen border = new Pen(CFieldBorder, 1f))
            {
                g.FillRoundedRectangle(fill, field, D(10));
                // The border rectangle is one pixel smaller so the pen's right and bottom edges
                // stay inside the fill.
                g.DrawRoundedRectangle(border, new Rectangle(field.X, field.Y, field.Width - 1, field.Height - 1), D(10));
            }
            DrawFolderGlyph(g, RC(144, 179, 22, 22));
            // The browse button takes the right end of the field while the options are open.
            UiLeft(g, installDir, pathFont, CBodyText, RC(176, 168, showCustomOptions ? 350 : 440, 44));
            if (showCustomOptions) DrawGhostPillButton(g, browseRect, "更改目录", true);
            UiLeft(g, DiskHintText(), hintFont, CHintText, RC(132, 218, 496, 20));
        }
        if (showCustomOptions)
        {
            // The checkboxes are drawn at fixed rows near y 256–259, and desktopShortcutRect and
            // startMenuShortcutRect cover the same rows for hit tests.
            DrawSpecCheckbox(g, RC(132, 259, 18, 18), createDesktopShortcut, "创建桌面快捷方式", RC(158, 256, 164, 24));
            DrawSpecCheckbox(g, RC(352, 259, 18, 18), createStartMenuShortcut, "创建开始菜单快捷方式", RC(378, 256, 184, 24));
        }
        // The toggle label flips with showCustomOptions; its rectangle was already moved by
        // LayoutInstallRects.
        DrawGhostPillButton(g, customToggleRect, showCustomOptions ? "收起选项" : "自定义安装", true);
        DrawAgreementArea(g);
        DrawSpecPrimaryButton(g, installRect, "立即安装");
    }

    // Sets fixture state for one screen without disk, threads or network; the window is never shown.
    internal void PrepareForShot(string screen)
    {
        // An unknown screen name throws with the list of valid names.
        if (Array.IndexOf(ShotScreens, screen) < 0)
            throw new ArgumentException("未知的 render-shot 屏：" + screen + "；可用：" + string.Join(", ", ShotScreens));
        // Example: "failed" gives install mode, step 3, installing false, completed false and
        // failed true, so PaintAll draws DrawComplete.
        uninstallMode = screen.StartsWith("uninstall", StringComparison.Ordinal);
        showCustomOptions = screen == "custom-options";
        // Only the custom-options shot shows the agreement box ticked.
        agreementAccepted = showCustomOptions;
        step = screen == "welcome" || showCustomOptions ? 1 : screen == "installing" ? 2 : 3;
        installing = screen == "installing";
        installCancelArmed = installing;
        completed = screen == "complete";
        failed = screen == "failed";
        // Fixed sample figures; progress is set directly, not derived from the byte counts.
        if (installing)
        {
            progress = 46;
            currentStage = "正在下载运行环境";
            totalBytes = 2040109466L;
            downloadedBytes = 934281216L;
            speedBytesPerSecond = 13107200d;
        }
        else if (completed || failed)
        {
            progress = completed ? 100 : 46;
            installedVersion = "1.0.0";
            windowsAcceleration = completed ? WindowsAccelerationState.WhpxAvailable : WindowsAccelerationState.Unchecked;
            failureMessage = failed ? "下载运行环境失败：网络连接已断开" : "";
            // Only the failed shot has a log path, under the install directory, for its open-log
            // button.
            installLogPath = failed ? Path.Combine(installDir, "logs", "install.log") : "";
        }
        if (uninstallMode)
        {
            Text = "卸载 99模拟器";
            uninstallRoot = installDir;
            uninstallDataGb = "12.4";
            uninstallDataSizeError = "";
            // The confirm and progress shots show data deletion as chosen; the done shot does not.
            uninstallDeleteData = screen != "uninstall-done";
            // Maps confirm to 1, uninstalling to 4 and done to 5, the steps PaintAll draws.
            uninstallStep = screen == "uninstall-confirm" ? 1 : screen == "uninstalling" ? 4 : 5;
            uninstallFailed = false;
            progress = uninstallStep == 4 ? 60 : 100;
            currentStage = "清理缓存与日志";
        }
        // Size and rectangles are rebuilt because showCustomOptions may have changed above.
        ClientSize = new Size(D(760), D(464));
        LayoutInstallRects();
        LayoutUninstallRects();
    }

    // One hit test for hover and click. Only some ids are highlighted by the painters; any id
    // makes the cursor a hand.
    private string HitTarget(Point p)
    {
        if (uninstallMode)
        {
            // The confirm screen reports its keep-data card as uninstallCard.
            if (uninstallStep == 1)
                return uninstallStartRect.Contains(p) ? "uninstallStart" : uninstallCancelRect.Contains(p) ? "uninstallCancel" : uninstallKeepChoiceRect.Contains(p) ? "uninstallCard" : null;
            // A failed done screen offers retry and open-log instead of done, so this test must
            // come first.
            if (uninstallStep == 5 && uninstallFailed)
                return uninstallRetryRect.Contains(p) ? "uninstallRetry" : uninstallOpenLogRect.Contains(p) ? "uninstallOpenLog" : null;
            if (uninstallStep == 5) return uninstallDoneRect.Contains(p) ? "uninstallDone" : null;
            return null;
        }
        if (step == 1)
        {
            if (userAgreementLinkRect.Contains(p)) return "user-agreement";
            if (privacyPolicyLinkRect.Contains(p)) return "privacy-policy";
            if (agreementToggleRect.Contains(p)) return "agreementToggle";
            if (customToggleRect.Contains(p)) return "customToggle";
            // Targets that exist only with the options open return nothing while the options are
            // closed, even though their rectangles stay laid out.
            if (showCustomOptions && browseRect.Contains(p)) return "browse";
            if (showCustomOptions && desktopShortcutRect.Contains(p)) return "desktopShortcut";
            if (showCustomOptions && startMenuShortcutRect.Contains(p)) return "startMenuShortcut";
            return installRect.Contains(p) ? "install" : null;
        }
        if (completed)
        {
            // The launch box is drawn only when launching is possible.
            if (launchToggleRect.Contains(p) && WindowsAccelerationSetup.CanLaunch(windowsAcceleration) && !previewRun) return "launchToggle";
            // The "稍后处理" link is drawn while an acceleration offer is open.
            if (laterRect.Contains(p) && WindowsAccelerationSetup.NeedsUserAction(windowsAcceleration)) return "later";
            return finishRect.Contains(p) ? "finish" : null;
        }
        if (failed) return installRetryRect.Contains(p) ? "installRetry" : installOpenLogRect.Contains(p) ? "installOpenLog" : null;
        // While installing, only the cancel button is live, and only once cancel is armed.
        return installCancelArmed && cancelRect.Contains(p) ? "cancel" : null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SetHover(HitTarget(e.Location));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHover(null);
    }

    private void SetHover(string target)
    {
        string legal = target == "user-agreement" || target == "privacy-policy" ? target : null;
        // The cursor is set on every call; a repaint happens only when the target or the hovered
        // link changes.
        Cursor = target != null ? Cursors.Hand : Cursors.Default;
        if (target == hoverTarget && legal == hoveredLegalDocumentId) return;
        hoverTarget = target;
        hoveredLegalDocumentId = legal;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        // Uninstall clicks go through their own handler instead of ActivateTarget.
        if (uninstallMode) HandleUninstallClick(e.Location);
        else ActivateTarget(HitTarget(e.Location));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Keyboard focus on the welcome screen cycles the two links, the agreement toggle and the
        // install button.
        if (!uninstallMode && step == 1)
        {
            if (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift))
            {
                // Example: from -1, Tab gives 0 and Shift+Tab gives 3; from 3, Tab wraps to 0;
                // from 0, Shift+Tab gives 3.
                legalFocusIndex = keyData == Keys.Tab ? (legalFocusIndex + 1) % 4 : (legalFocusIndex <= 0 ? 3 : legalFocusIndex - 1);
                Invalidate();
                return true;
            }
            // Enter and Space act only after Tab has set a focus; before that they pass to the
            // base handler.
            if ((keyData == Keys.Enter || keyData == Keys.Space) && legalFocusIndex >= 0)
            {
                // The indexes follow the order given on legalFocusIndex.
                ActivateTarget(new string[] { "user-agreement", "privacy-policy", "agreementToggle", "install" }[legalFocusIndex]);
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void ActivateTarget(string target)
    {
        // A null or unknown target matches no case and does nothing.
        switch (target)
        {
            case "user-agreement":
            case "privacy-policy":
                OpenLegalDocument(target);
                break;
            case "agreementToggle":
                agreementAccepted = !agreementAccepted;
                Invalidate();
                break;
            case "customToggle":
                showCustomOptions = !showCustomOptions;
                // Opening or closing the options moves the toggle, install and agreement
                // rectangles, so the layout is redone before the repaint.
                LayoutInstallRects();
                Invalidate();
                break;
            case "browse": BrowseInstallDir(); break;
            case "desktopShortcut": createDesktopShortcut = !createDesktopShortcut; Invalidate(); break;
            case "startMenuShortcut": createStartMenuShortcut = !createStartMenuShortcut; Invalidate(); break;
            case "install":
            case "installRetry":
                // With a bundle, StartInstall checks the consent recorded for it: the box as it
                // stands at the click records or withdraws it.
                if (options.CandidateLegalBundle != null)
                {
                    if (agreementAccepted) options.LegalConsent.AcceptInteractive(options.CandidateLegalBundle);
                    else options.LegalConsent.Withdraw();
                }
                // Without a bundle, StartInstall runs with no consent change here.
                StartInstall();
                break;
            case "cancel": ConfirmCancel(); break;
            case "launchToggle": launchAfterInstall = !launchAfterInstall; Invalidate(); break;
            case "later": windowsAcceleration = WindowsAccelerationState.Declined; Invalidate(); break;
            case "finish": FinishInstall(); break;
            case "installOpenLog":
                // Reveal the install log in Explorer; errors are ignored.
                try { Process.Start("explorer.exe", "/select,\"" + installLogPath + "\""); } catch { }
                break;
        }
    }

    private void OpenLegalDocument(string id)
    {
        LegalBundle bundle = options.CandidateLegalBundle;
        // With no bundle or no matching id, the form is still opened, with a null document.
        LegalDocument document = null;
        if (bundle != null && bundle.Documents != null)
            foreach (LegalDocument candidate in bundle.Documents)
                if (candidate != null && string.Equals(candidate.Id, id, StringComparison.Ordinal)) { document = candidate; break; }
        try
        {
            using (LegalDocumentForm form = new LegalDocumentForm(bundle, document)) form.ShowDialog(this);
        }
        catch (InvalidDataException ex)
        {
            // Only InvalidDataException is shown as a warning; other errors from the dialog
            // propagate.
            MessageBox.Show(this, "无法打开协议文档：" + ex.Message, "99模拟器安装器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void FinishInstall()
    {
        // States that need a Windows change start it; Enabling waits; otherwise launch if chosen,
        // then close.
        if (WindowsAccelerationSetup.NeedsUserAction(windowsAcceleration)) { BeginWindowsAccelerationSetup(); return; }
        // While Windows changes are being applied, Finish does nothing.
        if (windowsAcceleration == WindowsAccelerationState.Enabling) return;
        // RestartRequired never launches and neither does a preview; in every case the window then
        // closes through RequestClose.
        if (windowsAcceleration != WindowsAccelerationState.RestartRequired && launchAfterInstall
            && WindowsAccelerationSetup.CanLaunch(windowsAcceleration) && !previewRun)
            TryLaunchInstalledApp();
        RequestClose();
    }
}
