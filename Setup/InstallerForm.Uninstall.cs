/*
 * Paints the uninstall pages and the install progress page of the installer window with GDI+. The
 * uninstall flow has four pages: a choice to keep or delete emulator data, a confirmation step for
 * deletion, a progress page and a result page. The install page cycles through three showcase
 * cards and shows a progress footer. Every draw method here only reads form state, such as
 * uninstallDeleteData, uninstallPurgeConfirmed, uninstallFailed, progress, currentStage, the byte
 * and speed counters and installElapsed, and does not change it. The progress pages share
 * DrawSpecProgress for the bar, and ProgressMetaText, RemainingText and FormatInstallElapsed to
 * turn counters into text. Layout values pass through R, RC and D.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using System.IO;

internal sealed partial class InstallerForm : Form, IInstallerExecutionHost {
    /// <summary>
    /// Draws the data-choice page. Both option cards take their selected look from the single flag
    /// uninstallDeleteData, so exactly one card shows as selected: the keep card when the flag is
    /// false, the purge card when it is true. The same uninstallDataGb figure appears in both
    /// notes, once as data kept and once as space freed.
    /// </summary>
    private void DrawUninstallDataChoice(Graphics g) {
        // These fonts are disposed when the using block ends, which is why the two buttons are
        // drawn after it; they create their own fonts.
        using (var titleFont = FontPx(48f, FontStyle.Bold))
        using (var choiceTitleFont = FontPx(26f, FontStyle.Bold))
        using (var noteFont = FontPx(21f, FontStyle.Regular)) {
            DrawText(
                g,
                "你的模拟器数据要怎么处理？",
                titleFont,
                Color.White,
                R(608f, 230f, 820f, 66f),
                ContentAlignment.MiddleLeft
            );
            // The keep card is selected exactly when deletion is not chosen.
            DrawChoiceCard(g, uninstallKeepChoiceRect, !uninstallDeleteData);
            DrawText(
                g,
                "仅卸载程序，保留实例和数据",
                choiceTitleFont,
                Color.White,
                R(668f, 400f, 660f, 36f),
                ContentAlignment.MiddleLeft
            );
            DrawText(
                g,
                "保留约 " + uninstallDataGb
                    + " GB。重新安装到同一位置后可直接继续使用。",
                noteFont,
                Color.FromArgb(146, 158, 178),
                R(668f, 440f, 680f, 34f),
                ContentAlignment.MiddleLeft
            );
            DrawChoiceCard(g, uninstallPurgeChoiceRect, uninstallDeleteData);
            // The purge title is drawn in a red tone, unlike the white keep title, to mark the
            // destructive option.
            DrawText(
                g,
                "卸载程序，并删除全部实例和数据",
                choiceTitleFont,
                Color.FromArgb(255, 138, 150),
                R(668f, 528f, 660f, 36f),
                ContentAlignment.MiddleLeft
            );
            DrawText(
                g,
                "释放约 " + uninstallDataGb + " GB。将永久删除：",
                noteFont,
                Color.FromArgb(146, 158, 178),
                R(668f, 568f, 680f, 34f),
                ContentAlignment.MiddleLeft
            );
            // The list of what deletion removes is split over two rows, at 610 and 648, so that
            // each row fits the 700-wide box.
            DrawText(
                g,
                "模拟器实例    已安装的应用    应用数据和账号",
                noteFont,
                Color.FromArgb(198, 150, 158),
                R(668f, 610f, 700f, 32f),
                ContentAlignment.MiddleLeft
            );
            DrawText(
                g,
                "用户文件    模拟器配置    缓存等本地数据",
                noteFont,
                Color.FromArgb(198, 150, 158),
                R(668f, 648f, 700f, 32f),
                ContentAlignment.MiddleLeft
            );
        }
        // This page only draws the Back and Next buttons. Which page comes next is not decided
        // here.
        DrawOutlineButton(g, uninstallBackRect, "上一步", false);
        DrawPrimaryButton(g, uninstallNextRect, "下一步");
    }

    /// <summary>
    /// Draws the last confirmation before deletion. The go button is drawn as a danger button only
    /// when uninstallPurgeConfirmed is set, and as a plain outline button otherwise. This method
    /// changes only how the button looks, not whether it responds.
    /// </summary>
    private void DrawUninstallPurgeConfirm(Graphics g) {
        using (var titleFont = FontPx(48f, FontStyle.Bold))
        using (var leadFont = FontPx(24f, FontStyle.Regular))
        using (var noteFont = FontPx(22f, FontStyle.Regular)) {
            DrawText(
                g,
                "删除后无法恢复",
                titleFont,
                Color.FromArgb(255, 138, 150),
                R(608f, 230f, 820f, 66f),
                ContentAlignment.MiddleLeft
            );
            DrawText(
                g,
                "全部实例、已安装应用与数据将被永久删除（约 " + uninstallDataGb + " GB）。",
                leadFont,
                Color.FromArgb(178, 188, 205),
                R(608f, 310f, 830f, 44f),
                ContentAlignment.MiddleLeft
            );
            DrawText(
                g,
                "这些数据不在回收站，也无法通过重新安装找回。",
                noteFont,
                Color.FromArgb(232, 150, 160),
                R(608f, 390f, 830f, 38f),
                ContentAlignment.MiddleLeft
            );
            DrawText(
                g,
                "如果里面有需要的账号或文件，请先返回并备份。",
                noteFont,
                Color.FromArgb(150, 162, 182),
                R(608f, 432f, 830f, 38f),
                ContentAlignment.MiddleLeft
            );
        }
        // The tick in the checkbox mirrors uninstallPurgeConfirmed, so the checkbox and the go
        // button's style always agree within one paint.
        DrawCheckbox(
            g,
            uninstallConfirmCheckRect,
            uninstallPurgeConfirmed,
            "我确认删除全部模拟器数据，并已了解无法恢复",
            false
        );
        DrawOutlineButton(g, uninstallBackRect, "返回修改", false);
        if (uninstallPurgeConfirmed) {
            DrawDangerButton(g, uninstallPurgeGoRect, "删除并卸载");
        } else {
            DrawOutlineButton(g, uninstallPurgeGoRect, "删除并卸载", false);
        }
    }

    /// <summary>
    /// Draws the uninstall progress page. The subtitle and the bottom note both switch on
    /// uninstallDeleteData. The percent label prints progress as it is, while DrawSpecProgress
    /// clamps it, so a value of 120 would read "120%" over a full bar.
    /// </summary>
    private void DrawUninstallProgress(Graphics g) {
        DrawAmbientGlow(g, RC(260f, 20f, 240f, 170f), Color.FromArgb(46, 225, 29, 72));
        DrawAppLogo(g, RC(346f, 48f, 68f, 68f), D(16f));
        using (var titleFont = FontPx(22f, FontStyle.Bold))
        using (var subFont = FontPx(13.5f, FontStyle.Regular))
        using (var percentFont = FontPx(26f, FontStyle.Bold))
        using (var stageFont = FontPx(13.5f, FontStyle.Regular))
        using (var noteFont = FontPx(12f, FontStyle.Regular)) {
            DrawUiText(g, "正在卸载 99模拟器", titleFont, CTitle, RC(40f, 134f, 680f, 34f), StringAlignment.Center, StringAlignment.Center, false);
            DrawUiText(
                g,
                uninstallDeleteData ? "正在安全移除程序及本地实例数据" : "正在安全移除程序，您的设备与应用数据将完整保留",
                subFont,
                CSubText,
                RC(40f, 174f, 680f, 24f),
                StringAlignment.Center,
                StringAlignment.Center,
                false
            );

            // The card is drawn before the stage text and the bar so that they paint on top of its
            // fill.
            var card = RC(46f, 250f, 668f, 126f);
            using (var cardFill = new SolidBrush(Color.FromArgb(220, CCardBg)))
            using (var cardBorder = new Pen(CCardBorder, 1f)) {
                g.FillRoundedRectangle(cardFill, card, D(14f));
                // The border rectangle is one pixel narrower and shorter than the card, so the
                // right and bottom strokes of the 1-pixel pen land inside the filled area rather
                // than one pixel past it.
                g.DrawRoundedRectangle(cardBorder, new Rectangle(card.X, card.Y, card.Width - 1, card.Height - 1), D(14f));
            }
            // A null or empty currentStage falls back to a generic "cleaning program files"
            // message. Any other stage gets "..." appended as it is.
            string stageText = string.IsNullOrEmpty(currentStage) ? "正在清理程序文件，请稍候..." : currentStage + "...";
            UiLeft(g, stageText, stageFont, CBodyText, RC(72f, 274f, 480f, 24f));
            // InvariantCulture keeps the digits independent of the user's locale settings.
            DrawUiText(g, progress.ToString(CultureInfo.InvariantCulture) + "%", percentFont, CAccentCyan, RC(590f, 268f, 98f, 34f), StringAlignment.Far, StringAlignment.Center, false);
            DrawSpecProgress(g, RC(72f, 314f, 616f, 10f), progress);

            UiLeft(
                g,
                uninstallDeleteData
                    ? "本次将删除全部数据"
                    : "本次保留实例数据（约 " + uninstallDataGb + " GB）",
                noteFont,
                CHintText,
                RC(72f, 336f, 420f, 20f)
            );
            DrawUiText(g, "卸载过程中请勿关闭电脑", noteFont, CHintText, RC(492f, 336f, 196f, 20f), StringAlignment.Far, StringAlignment.Center, false);
        }
        // A disabled pill acts as a status label rather than a control, because nothing can be
        // interrupted at this point.
        DrawGhostPillButton(g, RC(316f, 404f, 128f, 36f), "正在卸载…", false);
    }

    /// <summary>
    /// Draws the result page from three cases. On failure, the card reports that the data is
    /// untouched and shows the log path. On success with deletion, the text depends on
    /// uninstallPurgeHandedOff: either removal is still under way and finishes after the window
    /// closes, or the data is already gone. On success while keeping data, it shows the retained
    /// size. A successful run gets a Close button; a failed run gets Open log and Retry buttons.
    /// </summary>
    private void DrawUninstallDone(Graphics g) {
        bool success = !uninstallFailed;
        DrawAmbientGlow(g, RC(260f, 14f, 240f, 160f), success
            ? Color.FromArgb(52, 52, 211, 153)
            : Color.FromArgb(56, 244, 63, 94));
        DrawResultBadge(g, RC(344f, 44f, 72f, 72f), success);
        using (var titleFont = FontPx(25f, FontStyle.Bold))
        using (var subFont = FontPx(13.5f, FontStyle.Regular))
        using (var cardTitle = FontPx(13.5f, FontStyle.Bold))
        using (var cardDetail = FontPx(12f, FontStyle.Regular))
        using (var footFont = FontPx(12f, FontStyle.Regular)) {
            DrawUiText(
                g,
                success ? "卸载完成" : "卸载未完成",
                titleFont,
                success ? CTitle : CWarnTitle,
                RC(40f, 132f, 680f, 36f),
                StringAlignment.Center,
                StringAlignment.Center,
                false
            );
            // On failure, uninstallFailReason is shown when it is non-empty. Otherwise the text
            // falls back to advice to close the processes holding files and try again.
            DrawUiText(
                g,
                success
                    ? "99模拟器已安全从此电脑移除"
                    : string.IsNullOrEmpty(uninstallFailReason)
                        ? "请关闭占用进程后重试一次"
                        : uninstallFailReason,
                subFont,
                success ? CSubText : CWarnNote,
                RC(56f, 170f, 648f, 42f),
                StringAlignment.Center,
                StringAlignment.Center,
                true
            );

            var card = RC(160f, 218f, 440f, 86f);
            using (var cardFill = new SolidBrush(Color.FromArgb(225, CCardBg)))
            using (var cardBorder = new Pen(CCardBorder, 1f)) {
                g.FillRoundedRectangle(cardFill, card, D(12f));
                g.DrawRoundedRectangle(cardBorder, new Rectangle(card.X, card.Y, card.Width - 1, card.Height - 1), D(12f));
            }
            DrawFolderGlyph(g, new Rectangle(card.X + D(20f), card.Y + D(31f), D(22f), D(22f)));
            string cardHead;
            string cardTail;
            if (!success) {
                cardHead = "实例数据未受影响";
                cardTail = "日志：" + Path.Combine(uninstallRoot, "logs", "uninstall.log");
            } else if (uninstallDeleteData) {
                // uninstallPurgeHandedOff picks between "still deleting, folder goes after this
                // window closes" and "all deleted, cannot be undone".
                cardHead = uninstallPurgeHandedOff ? "正在删除全部实例和数据" : "全部实例和数据已删除";
                cardTail = uninstallPurgeHandedOff ? "关闭本窗口后目录会自动移除" : "该操作不可恢复";
            } else {
                cardHead = "用户数据和设备备份已保留";
                cardTail = "重新安装到同一位置即可继续使用（约 " + uninstallDataGb + " GB）";
            }
            UiLeft(g, cardHead, cardTitle, CBodyText, new Rectangle(card.X + D(56f), card.Y + D(16f), D(364f), D(22f)));
            UiLeft(g, cardTail, cardDetail, CSubText, new Rectangle(card.X + D(56f), card.Y + D(44f), D(364f), D(20f)));
            if (success) {
                DrawUiText(g, "感谢一路相伴，期待再次相见", footFont, CHintText, RC(40f, 326f, 680f, 20f), StringAlignment.Center, StringAlignment.Center, false);
            }
        }
        if (success) {
            DrawSpecPrimaryButton(g, uninstallDoneRect, "关闭");
        } else {
            DrawSpecOutlineButton(g, uninstallOpenLogRect, "打开日志");
            DrawSpecPrimaryButton(g, uninstallRetryRect, "重试");
        }
    }

    /// <summary>
    /// Draws one radio-style option card. The selected card gets a brighter fill and a 2-unit
    /// border instead of 1, plus a lighter ring. The filled centre dot is drawn only when selected.
    /// In unscaled units the dot sits 7 in from a 26-wide ring with a width of 12, and 7 + 12 + 7 =
    /// 26, so it is centred.
    /// </summary>
    private void DrawChoiceCard(Graphics g, Rectangle rect, bool selected) {
        using (var fill = new SolidBrush(selected
            ? Color.FromArgb(46, 20, 52, 92)
            : Color.FromArgb(28, 12, 24, 44)))
        using (var border = new Pen(
                selected ? Color.FromArgb(190, 60, 140, 255) : Color.FromArgb(70, 88, 108, 138),
                D(selected ? 2 : 1))) {
            g.FillRoundedRectangle(fill, rect, D(10f));
            g.DrawRoundedRectangle(border, rect, D(10f));
        }

        var dot = new Rectangle(rect.Left + D(20f), rect.Top + D(26f), D(26f), D(26f));
        using (var ring = new Pen(
            selected ? Color.FromArgb(120, 200, 255) : Color.FromArgb(110, 124, 148),
            D(2f))) {
            g.DrawEllipse(ring, dot);
        }
        if (selected) {
            using (var centre = new SolidBrush(Color.FromArgb(120, 200, 255))) {
                g.FillEllipse(
                    centre,
                    new Rectangle(dot.Left + D(7f), dot.Top + D(7f), D(12f), D(12f))
                );
            }
        }
    }

    /// <summary>
    /// Reduces the free-form currentStage to one of six fixed messages by ordered substring tests,
    /// and the first match wins. The tests run in this order: the cancel flag, download (下载),
    /// verification (校验, or "SHA" in any case), deployment (extract, component, reuse or carry-over
    /// keywords), finishing, and finally preparing. For example, a stage containing both 下载 and 清理
    /// reports download. A null stage becomes "", so IndexOf is never called on null.
    /// </summary>
    private string FriendlyInstallStageText() {
        string detail = currentStage ?? "";
        if (cancelRequested) return "正在取消安装，请稍候...";
        if (detail.IndexOf("下载", StringComparison.Ordinal) >= 0) return "正在高速下载安装包...";
        if (detail.IndexOf("校验", StringComparison.Ordinal) >= 0
            || detail.IndexOf("SHA", StringComparison.OrdinalIgnoreCase) >= 0) return "正在校验安装包完整性...";
        if (detail.IndexOf("解压", StringComparison.Ordinal) >= 0
            || detail.IndexOf("组件", StringComparison.Ordinal) >= 0
            || detail.IndexOf("复用", StringComparison.Ordinal) >= 0
            || detail.IndexOf("沿用", StringComparison.Ordinal) >= 0) {
            return "正在快速部署核心组件...";
        }
        // The progress threshold is checked only after the keyword tests, so at 90% a stage
        // containing 解压 still reports deployment. A stage with no keyword at 88% or more reports
        // finishing.
        if (progress >= 88
            || detail.IndexOf("快捷方式", StringComparison.Ordinal) >= 0
            || detail.IndexOf("切换", StringComparison.Ordinal) >= 0
            || detail.IndexOf("清理", StringComparison.Ordinal) >= 0) {
            return "即将完成安装，请稍候...";
        }
        return "正在准备安装环境，请稍候...";
    }

    /// <summary>
    /// Draws the install page: header, three showcase cards with one highlighted in rotation, and a
    /// footer holding the stage text, percent, bar, byte and speed line, time estimate and the
    /// cancel button.
    /// </summary>
    private void DrawInstalling(Graphics g) {
        DrawAmbientGlow(g, RC(260f, 0f, 240f, 150f), Color.FromArgb(56, 56, 189, 248));
        DrawAppLogo(g, RC(348f, 22f, 64f, 64f), D(15f));
        using (var titleFont = FontPx(22f, FontStyle.Bold))
        using (var subtitleFont = FontPx(13f, FontStyle.Regular))
        using (var showcaseTitleFont = FontPx(14f, FontStyle.Bold))
        using (var showcaseDetailFont = FontPx(12f, FontStyle.Regular))
        using (var stageTitleFont = FontPx(14f, FontStyle.Bold))
        using (var percentFont = FontPx(26f, FontStyle.Bold))
        using (var noteFont = FontPx(12f, FontStyle.Regular)) {
            DrawUiText(g, "正在为您安装 99模拟器", titleFont, CTitle, RC(40f, 96f, 680f, 32f), StringAlignment.Center, StringAlignment.Center, false);
            DrawUiText(g, "全新 Android 17 旗舰内核 · 畅享大屏高帧流畅体验", subtitleFont, CSubText, RC(40f, 130f, 680f, 22f), StringAlignment.Center, StringAlignment.Center, false);

            // Each card stays highlighted for 4 seconds in a 12-second cycle. At 9.5 s, 9.5 / 4 =
            // 2.375, which truncates to 2 and gives card 2. At 13 s the result is 3 % 3 = 0. The
            // rotation advances only when this method runs again.
            int showcaseIndex = (int)(installElapsed.Elapsed.TotalSeconds / 4d) % 3;
            // The three parallel arrays are indexed by the same i. Their length must stay equal to
            // the loop bound and to the modulus 3 above.
            var showcaseNames = new[] { "极速性能引擎", "多开流畅省内存", "随身远程云控" };
            var showcaseDetails = new[] {
                "Android 17 + Vulkan 渲染",
                "智能降帧与同步器协同",
                "手机随时查看操控挂机",
            };
            var showcaseStatus = new[] { "大型手游稳定满帧畅玩", "多窗挂机更低资源占用", "高清低延迟 24 小时在线" };
            for (int i = 0; i < 3; i++) {
                // Cards start at x 46, 274 and 502 with width 212, leaving 16-unit gaps. The last
                // card ends at 714, the same right edge as the progress bar (46 + 668).
                var cardRect = RC(46 + i * 228, 166f, 212f, 114f);
                bool active = i == showcaseIndex;
                using (var fill = new SolidBrush(active ? ColorHex(1253951) : Color.FromArgb(200, CCardBg)))
                using (var border = new Pen(active ? ColorHex(3106488) : CCardBorder, 1f)) {
                    g.FillRoundedRectangle(fill, cardRect, D(12f));
                    g.DrawRoundedRectangle(border, new Rectangle(cardRect.X, cardRect.Y, cardRect.Width - 1, cardRect.Height - 1), D(12f));
                }
                if (active) {
                    // The active card gets a 2-unit gradient strip along its top edge, inset 16
                    // units on each side.
                    using (var strip = new LinearGradientBrush(
                        new Rectangle(cardRect.X + D(16f), cardRect.Y, cardRect.Width - D(32f), D(2f)),
                        CAccentCyan,
                        CPrimaryGrad0,
                        0f
                    )) {
                        g.FillRectangle(strip, new Rectangle(cardRect.X + D(16f), cardRect.Y, cardRect.Width - D(32f), D(2f)));
                    }
                }
                var icon = new Rectangle(cardRect.X + D(16f), cardRect.Y + D(16f), D(30f), D(30f));
                using (var iconFill = new SolidBrush(active ? ColorHex(1717864) : ColorHex(1319483))) {
                    g.FillRoundedRectangle(iconFill, icon, D(8f));
                }
                // The card index doubles as the glyph kind, so card 0 gets kind 0, and so on.
                DrawShowcaseGlyph(g, icon, i, active ? CAccentGlow : CAccentCyan);
                UiLeft(g, showcaseNames[i], showcaseTitleFont, CTitle, new Rectangle(cardRect.X + D(56f), cardRect.Y + D(19f), cardRect.Width - D(68f), D(24f)));
                UiLeft(g, showcaseDetails[i], showcaseDetailFont, CBodyText, new Rectangle(cardRect.X + D(16f), cardRect.Y + D(58f), cardRect.Width - D(28f), D(20f)));
                UiLeft(g, showcaseStatus[i], showcaseDetailFont, CHintText, new Rectangle(cardRect.X + D(16f), cardRect.Y + D(80f), cardRect.Width - D(28f), D(20f)));
            }

            var footer = RC(0f, 300f, 760f, 164f);
            using (var footerFill = new SolidBrush(Color.FromArgb(225, ColorHex(725797))))
            using (var footerLine = new SolidBrush(CFooterLine)) {
                g.FillRectangle(footerFill, footer);
                // The footer's top divider is one device pixel high and is not scaled.
                g.FillRectangle(footerLine, new Rectangle(footer.X, footer.Y, footer.Width, 1));
            }
            UiLeft(g, FriendlyInstallStageText(), stageTitleFont, CTitle, RC(46f, 320f, 520f, 26f));
            DrawUiText(g, progress.ToString(CultureInfo.InvariantCulture) + "%", percentFont, CAccentCyan, RC(594f, 314f, 120f, 34f), StringAlignment.Far, StringAlignment.Center, false);
            DrawSpecProgress(g, RC(46f, 356f, 668f, 10f), progress);
            // ProgressMetaText returns "" when nothing is known yet, and this fallback fills that
            // gap.
            string meta = ProgressMetaText();
            if (string.IsNullOrEmpty(meta)) {
                meta = "正在后台自动完成环境配置";
            }
            UiLeft(g, meta, noteFont, CSubText, RC(46f, 376f, 420f, 20f));
            DrawUiText(g, RemainingText(), noteFont, CHintText, RC(474f, 376f, 240f, 20f), StringAlignment.Far, StringAlignment.Center, false);
            UiLeft(g, "安装过程中请勿关闭电脑或断开网络", noteFont, CHintText, RC(46f, 416f, 360f, 20f));
        }
        // installCancelArmed sets both the button's enabled look and, through
        // InstallInterruptionButtonText, its label.
        DrawSpecDangerOutlineButton(g, cancelRect, InstallInterruptionButtonText(), installCancelArmed);
    }

    /// <summary>
    /// Draws a line icon in coordinates proportional to b, so it scales with the box. Kind 0 is a
    /// six-point zigzag polyline, and kind 1 is a 2×2 grid of squares. Any other kind draws three
    /// half-arcs over a horizontal base line. Square sides use width for both dimensions, so they
    /// stay square in a non-square box. The pen never goes thinner than 1.4.
    /// </summary>
    private void DrawShowcaseGlyph(Graphics g, Rectangle b, int kind, Color color) {
        using (var pen = new Pen(color, Math.Max(1.4f, D(1.6f)))) {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            pen.LineJoin = LineJoin.Round;
            float x = b.X;
            float y = b.Y;
            float width = b.Width;
            float height = b.Height;
            if (kind == 0) {
                g.DrawLines(pen, new[] {
                    new PointF(x + width * 0.56f, y + height * 0.18f),
                    new PointF(x + width * 0.30f, y + height * 0.54f),
                    new PointF(x + width * 0.52f, y + height * 0.54f),
                    new PointF(x + width * 0.44f, y + height * 0.82f),
                    new PointF(x + width * 0.70f, y + height * 0.46f),
                    new PointF(x + width * 0.48f, y + height * 0.46f),
                });
            } else if (kind == 1) {
                float size = width * 0.24f;
                g.DrawRectangle(pen, x + width * 0.22f, y + height * 0.22f, size, size);
                g.DrawRectangle(pen, x + width * 0.54f, y + height * 0.22f, size, size);
                g.DrawRectangle(pen, x + width * 0.22f, y + height * 0.54f, size, size);
                g.DrawRectangle(pen, x + width * 0.54f, y + height * 0.54f, size, size);
            } else {
                g.DrawArc(pen, x + width * 0.20f, y + height * 0.44f, width * 0.26f, height * 0.28f, 90f, 180f);
                g.DrawArc(pen, x + width * 0.32f, y + height * 0.28f, width * 0.34f, height * 0.36f, 180f, 180f);
                g.DrawArc(pen, x + width * 0.54f, y + height * 0.42f, width * 0.26f, height * 0.30f, 270f, 180f);
                g.DrawLine(pen, x + width * 0.33f, y + height * 0.72f, x + width * 0.67f, y + height * 0.72f);
            }
        }
    }

    /// <summary>
    /// Builds the byte line. When totalBytes is unknown (0 or less), it shows only the amount
    /// fetched, or "" if nothing has been fetched. Otherwise it shows "done X / Y" and adds the
    /// speed only while the download is incomplete and the speed is at least 1024 bytes per second.
    /// </summary>
    private string ProgressMetaText() {
        if (totalBytes <= 0) {
            return downloadedBytes > 0 ? "已获取 " + FormatBytes(downloadedBytes) : "";
        }
        // Clamping keeps the text sane if the counters overshoot: 150 MB downloaded of 100 MB
        // total shows 100 MB / 100 MB.
        long downloaded = Math.Max(0, Math.Min(downloadedBytes, totalBytes));
        string detail = "已完成 " + FormatBytes(downloaded) + " / " + FormatBytes(totalBytes);
        if (speedBytesPerSecond >= 1024 && downloaded < totalBytes) {
            detail += "  ·  " + FormatBytes((long)speedBytesPerSecond) + "/s";
        }
        return detail;
    }

    /// <summary>
    /// Picks the time text in priority order. While installing after the download has finished, it
    /// shows elapsed processing time. With an unknown total or a speed of 1 B/s or less, it shows
    /// elapsed time only. Otherwise it estimates the remaining time as bytes left divided by speed,
    /// in seconds under 60 s and in minutes beyond that.
    /// </summary>
    private string RemainingText() {
        if (installing && totalBytes > 0 && downloadedBytes >= totalBytes) {
            return "安装处理中 · 已用时 " + FormatInstallElapsed(installElapsed.Elapsed);
        }
        if (totalBytes <= 0 || speedBytesPerSecond <= 1) {
            return "已用时 " + FormatInstallElapsed(installElapsed.Elapsed);
        }
        long downloaded = Math.Max(0, Math.Min(downloadedBytes, totalBytes));
        long remaining = totalBytes - downloaded;
        // Reached only when installing is false, since the first branch already covers a finished
        // download during installation.
        if (remaining <= 0) {
            return "安装文件已获取";
        }
        double seconds = remaining / speedBytesPerSecond;
        if (seconds < 60) {
            // A 0.3 s estimate rounds to 0 and is lifted to 1, so the text never reads "0
            // seconds".
            return "预计还需 " + Math.Max(1, (int)Math.Round(seconds)) + " 秒";
        }
        // Math.Round rounds midpoints to even: 300 MB at 2 MB/s is 150 s, or 2.5 minutes, which
        // shows as 2.
        return "预计还需 " + Math.Max(1, (int)Math.Round(seconds / 60d)) + " 分钟";
    }

    /// <summary>
    /// Formats elapsed time as minutes:seconds and treats negative spans as zero. Minutes do not
    /// roll into hours: 3725 s gives 62:05, because "00" pads to two digits but allows more.
    /// </summary>
    internal static string FormatInstallElapsed(TimeSpan elapsed) {
        long totalSeconds = elapsed < TimeSpan.Zero
            ? 0
            : (long)Math.Floor(elapsed.TotalSeconds);
        long minutes = totalSeconds / 60;
        long seconds = totalSeconds % 60;
        return minutes.ToString("00", CultureInfo.InvariantCulture)
            + ":" + seconds.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The order of the checks matters. "Preparing" wins while the button is unarmed, and a
    /// draining interruption wins over cancelRequested when both hold.
    /// </summary>
    private string InstallInterruptionButtonText() {
        if (!installCancelArmed) return "正在准备…";
        if (interruption != null && interruption.IsDraining) return "完成后关闭";
        if (cancelRequested) return "正在取消…";
        return "取消安装";
    }

    /// <summary>
    /// Draws a rounded track and then a gradient fill for percent, clamped to 0–100. A fill that
    /// rounds to 0 draws the track alone. Otherwise the fill is at least D(8) wide, so a small
    /// value still shows a rounded nub. The gradient spans the whole track, so each colour stays at
    /// a fixed position on the track instead of stretching with the fill.
    /// </summary>
    private void DrawSpecProgress(Graphics g, Rectangle track, int percent) {
        using (var trackFill = new SolidBrush(ColorHex(1253949)))
        using (var trackBorder = new Pen(ColorHex(1979223), 1f)) {
            g.FillRoundedRectangle(trackFill, track, D(5f));
            g.DrawRoundedRectangle(trackBorder, new Rectangle(track.X, track.Y, track.Width - 1, track.Height - 1), D(5f));
        }
        // Width 668 at 37% gives 668 × 37 / 100.0 = 247.16, which rounds to 247.
        int fill = (int)Math.Round(track.Width * Math.Max(0, Math.Min(100, percent)) / 100.0);
        if (fill <= 0) {
            return;
        }
        var fillRect = new Rectangle(track.X, track.Y, Math.Max(fill, D(8f)), track.Height);
        using (var gradient = new LinearGradientBrush(
            new Rectangle(track.X, track.Y, Math.Max(track.Width, 1), track.Height),
            CPrimaryGrad1,
            CAccentCyan,
            0f
        ))
        using (var highlight = new SolidBrush(Color.FromArgb(140, 224, 242, 254))) {
            // The current clip is saved so the rounded clip below can be undone. Without restoring
            // it, later drawing in this paint would stay clipped to the bar.
            Region originalClip = g.Clip;
            using (var path = RoundedPath(fillRect, D(5f))) {
                // Intersect keeps any clip already in force and also rounds the fill's ends. The
                // highlight ellipse at the leading edge is trimmed to the same shape.
                g.SetClip(path, CombineMode.Intersect);
                g.FillRectangle(gradient, fillRect);
                g.FillEllipse(
                    highlight,
                    fillRect.Right - D(14f),
                    fillRect.Y,
                    D(14f),
                    fillRect.Height
                );
                g.Clip = originalClip;
            }
        }
    }

    /// <summary>
    /// Draws a step marker for state 2 as a filled circle with a three-point tick. State 1 is a
    /// bullseye: a filled circle, a white disc inset by 5, then a filled disc inset by 8. Any other
    /// value draws a plain idle circle.
    /// </summary>
    private void DrawSpecStep(Graphics g, Rectangle box, int state) {
        if (state == 2) {
            using (var fill = new SolidBrush(ColorHex(15201023))) {
                g.FillEllipse(fill, box);
            }
            using (var check = new Pen(ColorHex(3113207), Math.Max(1.4f, D(1.8f)))) {
                check.StartCap = LineCap.Round;
                check.EndCap = LineCap.Round;
                int x = box.X;
                int y = box.Y;
                int width = box.Width;
                int height = box.Height;
                g.DrawLines(check, new[] {
                    new PointF(x + width * 0.27f, y + height * 0.52f),
                    new PointF(x + width * 0.44f, y + height * 0.69f),
                    new PointF(x + width * 0.74f, y + height * 0.33f),
                });
            }
            return;
        }
        if (state == 1) {
            using (var ring = new SolidBrush(ColorHex(3113207)))
            using (var inset = new SolidBrush(Color.White)) {
                g.FillEllipse(ring, box);
                g.FillEllipse(inset, Inset(box, D(5f)));
                g.FillEllipse(ring, Inset(box, D(8f)));
            }
            return;
        }
        using (var idle = new SolidBrush(ColorHex(15264494))) {
            g.FillEllipse(idle, box);
        }
    }

    /// <summary>
    /// Shrinks r by the same amount on every side, never below 1×1. A 20×20 box inset by 8 becomes
    /// 4×4 at +8. Inset by 12, it becomes 1×1 rather than a negative size.
    /// </summary>
    private static Rectangle Inset(Rectangle r, int by) {
        return new Rectangle(
            r.X + by,
            r.Y + by,
            Math.Max(1, r.Width - by * 2),
            Math.Max(1, r.Height - by * 2)
        );
    }

    /// <summary>
    /// Draws a rounded hint strip with an info icon, a circle holding a short stroke and a longer
    /// stem, followed by the text, which starts 45 units in and fills the rest of the box.
    /// </summary>
    private void DrawSpecHint(Graphics g, Rectangle box, string text) {
        using (var fill = new SolidBrush(ColorHex(16120060))) {
            g.FillRoundedRectangle(fill, box, D(6f));
        }
        var info = new Rectangle(box.X + D(17f), box.Y + D(7f), D(18f), D(18f));
        using (var icon = new Pen(ColorHex(9413564), Math.Max(1.2f, D(1.4f)))) {
            g.DrawEllipse(icon, info);
            // The stem runs from 44% to 74% of the icon's height. The line below spans only 27% to
            // 30%, which makes it read as a dot.
            g.DrawLine(icon, info.X + info.Width / 2, info.Y + (int)(info.Height * 0.44f), info.X + info.Width / 2, info.Y + (int)(info.Height * 0.74f));
            g.DrawLine(icon, info.X + info.Width / 2, info.Y + (int)(info.Height * 0.27f), info.X + info.Width / 2, info.Y + (int)(info.Height * 0.30f));
        }
        using (var font = FontPx(12f, FontStyle.Regular)) {
            UiLeft(g, text, font, ColorHex(6253434), new Rectangle(box.X + D(45f), box.Y, box.Width - D(45f), box.Height));
        }
    }

    /// <summary>
    /// The enabled flag changes only the fill, border and text colours. The button looks dimmed
    /// when not enabled, and nothing else differs.
    /// </summary>
    private void DrawSpecDangerOutlineButton(Graphics g, Rectangle rect, string text, bool enabled) {
        using (var fill = new SolidBrush(enabled ? ColorHex(1121331) : ColorHex(857382)))
        using (var border = new Pen(enabled ? ColorHex(2440033) : ColorHex(1516605), 1f)) {
            g.FillRoundedRectangle(fill, rect, D(8f));
            g.DrawRoundedRectangle(border, new Rectangle(rect.X, rect.Y, rect.Width - 1, rect.Height - 1), D(8f));
        }
        using (var font = FontPx(12.5f, FontStyle.Regular)) {
            DrawUiText(g, text, font, enabled ? CSubText : CHintText, rect, StringAlignment.Center, StringAlignment.Center, false);
        }
    }

}
