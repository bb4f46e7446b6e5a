/*
 * Paints the installer's custom-drawn buttons, checkboxes, glyphs and legal-agreement row, and
 * drives the uninstall screens and worker. Each button painter picks hover styling by checking
 * that the passed rectangle equals a known layout field and that `hoverTarget` holds the matching
 * key. `DrawAgreementArea` also records the hit rectangles and a `LegalAgreementLayout` for input
 * handling. The uninstall path runs `EnterUninstallMode` (measures data, sets step 1), then
 * `HandleUninstallClick` (step 4, queues `RunUninstall`), then `RunUninstall`, which calls
 * `UninstallFlow.ExecuteStaged` on a separate thread and marshals every UI change back through
 * `BeginInvoke` until step 5. These methods share `uninstallDeleteData`, `uninstallDataSizeError`,
 * `uninstallDataSnapshot` and `tasks`.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal sealed partial class InstallerForm : Form, IInstallerExecutionHost {
/// <summary>
/// Hover shows only when enabled and the rectangle is `customToggleRect`, so this painter shows no
/// hover on any other rectangle. The outline rectangle is one pixel smaller than the fill so the
/// 1-pixel border covers the same pixels as the fill.
/// </summary>
private void DrawGhostPillButton(Graphics g, Rectangle rect, string text, bool enabled) {
  bool hover=enabled && rect==customToggleRect && string.Equals(hoverTarget, "customToggle");
  using (SolidBrush bg=new SolidBrush(hover ? ColorHex(0x192949) : (enabled ? ColorHex(0x111C33) : ColorHex(0x0D1526)))) using (Pen p=new Pen(hover ? CAccentCyan : (enabled ? ColorHex(0x23385C) : ColorHex(0x182640)), 1f)) {
    g.FillRoundedRectangle(bg,rect,D(8)); g.DrawRoundedRectangle(p,new Rectangle(rect.X,rect.Y,rect.Width-1,rect.Height-1),D(8));
  }
  using (Font f=FontPx(12.5f,FontStyle.Regular)) DrawUiText(g,text,f,hover ? CTitle : (enabled ? CSubText : CHintText),rect,StringAlignment.Center,StringAlignment.Center,false);
}

/// <summary>
/// Convenience overload that always draws the enabled state.
/// </summary>
private void DrawSpecPrimaryButton(Graphics g, Rectangle rect, string text) { DrawSpecPrimaryButton(g,rect,text,true); }

/// <summary>
/// Hover needs the rectangle and the `hoverTarget` key to match for one of five buttons; any other
/// rectangle never hovers. When enabled, the fill is a top-to-bottom gradient (90 degrees) that
/// turns lighter on hover. When disabled, the fill is flat, the text uses the hint colour and hover
/// is ignored.
/// </summary>
private void DrawSpecPrimaryButton(Graphics g, Rectangle rect, string text, bool enabled) {
  bool hover=enabled && ((rect==installRect && string.Equals(hoverTarget, "install")) || (rect==finishRect && string.Equals(hoverTarget, "finish")) || (rect==installRetryRect && string.Equals(hoverTarget, "installRetry")) || (rect==uninstallDoneRect && string.Equals(hoverTarget, "uninstallDone")) || (rect==uninstallRetryRect && string.Equals(hoverTarget, "uninstallRetry")));
  if(enabled) {
    Color top=hover ? ColorHex(0x60A5FA) : CPrimaryGrad0, bottom=hover ? ColorHex(0x3B82F6) : CPrimaryGrad1;
    using (LinearGradientBrush b=new LinearGradientBrush(rect,top,bottom,90f)) using (Pen p=new Pen(hover ? Color.FromArgb(0xA5,0xBA,0xE6,0xFD) : Color.FromArgb(0x5F,0x93,0xC5,0xFD), 1f)) {
      g.FillRoundedRectangle(b,rect,D(10)); g.DrawRoundedRectangle(p,new Rectangle(rect.X,rect.Y,rect.Width-1,rect.Height-1),D(10));
    }
  } else using(SolidBrush b=new SolidBrush(ColorHex(0x141F36))) using(Pen p=new Pen(ColorHex(0x1F304D),1)) { g.FillRoundedRectangle(b,rect,D(10)); g.DrawRoundedRectangle(p,new Rectangle(rect.X,rect.Y,rect.Width-1,rect.Height-1),D(10)); }
  using (Font f=FontPx(15,FontStyle.Bold)) DrawUiText(g,text,f,enabled?CPrimaryFg:CHintText,rect,StringAlignment.Center,StringAlignment.Center,false);
}

/// <summary>
/// Has no disabled state and no border. It hovers only for `uninstallStartRect` with the
/// `uninstallStart` key.
/// </summary>
private void DrawSpecDangerButton(Graphics g, Rectangle rect, string text) {
  bool hover=rect==uninstallStartRect && string.Equals(hoverTarget, "uninstallStart");
  using (LinearGradientBrush b=new LinearGradientBrush(rect,hover?ColorHex(0xFB7185):ColorHex(0xF43F5E),hover?ColorHex(0xE11D48):CDanger,90f)) g.FillRoundedRectangle(b,rect,D(9));
  using (Font f=FontPx(14,FontStyle.Bold)) DrawUiText(g,text,f,Color.White,rect,StringAlignment.Center,StringAlignment.Center,false);
}

/// <summary>
/// Both sizes are bytes divided by 1024³. For example, a `requiredDiskBytes` of 2147483648 gives
/// "2.0 GB", while free space is rounded to whole GB.
/// </summary>
private string DiskHintText() {
  string required = (requiredDiskBytes/1024.0/1024.0/1024.0).ToString("0.0") + " GB";
  // This placeholder stays in place when the root is empty, the drive is not ready or any
  // exception is thrown.
  string available = "未知";
  try {
    // `GetPathRoot` yields null or empty for null or relative paths, which the next check skips.
    // An exception from an invalid path is swallowed.
    string root=Path.GetPathRoot(installDir);
    if(!string.IsNullOrEmpty(root)) { DriveInfo d=new DriveInfo(root); if(d.IsReady) available = (d.AvailableFreeSpace/1024.0/1024.0/1024.0).ToString("0")+" GB"; }
  } catch {}
  return "所需空间约 "+required+"，当前磁盘可用 "+available;
}

/// <summary>
/// When checked, the box gets a filled rounded square and a checkmark polyline placed at fractions
/// of the box size, so it scales with the box. When unchecked, it gets a field-coloured fill with a
/// border. The label is drawn only when `text` is non-empty; callers that pass null draw their own
/// text.
/// </summary>
private void DrawSpecCheckbox(Graphics g, Rectangle box, bool on, string text, Rectangle textRect) {
  if(on) {
    using (SolidBrush b=new SolidBrush(CCheckOn)) g.FillRoundedRectangle(b,box,D(4));
    // The checkmark stroke is kept at least 1.4 wide so it stays visible at small scale factors.
    using (Pen p=new Pen(Color.White,Math.Max(1.4f,D(1.8f)))) {
      p.StartCap=p.EndCap=LineCap.Round;
      float x=box.X,y=box.Y,w=box.Width,h=box.Height;
      g.DrawLines(p,new PointF[]{new PointF(x+w*.24f,y+h*.52f),new PointF(x+w*.43f,y+h*.70f),new PointF(x+w*.76f,y+h*.31f)});
    }
  } else using(SolidBrush b=new SolidBrush(CFieldBg)) using(Pen p=new Pen(CCheckOff,1.2f)) { g.FillRoundedRectangle(b,box,D(4)); g.DrawRoundedRectangle(p,new Rectangle(box.X,box.Y,box.Width-1,box.Height-1),D(4)); }
  if(!string.IsNullOrEmpty(text)) using (Font f=FontPx(13,FontStyle.Regular)) UiLeft(g,text,f,CBodyText,textRect);
}

/// <summary>
/// The row moves down 34 units when the custom options are shown. Segments are drawn left to right,
/// and each returns its right edge as the next `x`, so the links sit directly after the preceding
/// text.
/// </summary>
private void DrawAgreementArea(Graphics g) {
  const string agreementPrefix="我已阅读并同意";
  const string agreementText="我已阅读并同意《用户协议》与《隐私政策》";
  int rowTop=showCustomOptions?353:319;
  Rectangle row=RC(242,rowTop,360,30);
  using (Font f=FontPx(12,FontStyle.Regular))
  using (StringFormat m=new StringFormat(StringFormat.GenericTypographic))
  {
    // The typographic format, `NoWrap` and `MeasureTrailingSpaces` make measured widths match the
    // drawn text without padding, so adjacent segments neither overlap nor leave gaps.
    m.FormatFlags=StringFormatFlags.MeasureTrailingSpaces|StringFormatFlags.NoWrap;
    DrawSpecCheckbox(g,agreementCheckRect,agreementAccepted,null,Rectangle.Empty);
    float x=RC(270,rowTop,0,0).X;
    float afterPrefix=DrawAgreementSegment(g,agreementPrefix,f,CAgreement,x,row,m,false);
    Rectangle userBounds,privacyBounds;
    float afterUserAgreement=DrawAgreementLink(g,"《用户协议》","user-agreement",f,afterPrefix,row,m,out userBounds);
    float afterConjunction=DrawAgreementSegment(g,"与",f,CAgreement,afterUserAgreement,row,m,false);
    DrawAgreementLink(g,"《隐私政策》","privacy-policy",f,afterConjunction,row,m,out privacyBounds);
    // The hot areas are padded 4 units on each side and given a fixed 32-unit height centred on
    // the row, making them larger than the glyphs.
    int hotPad=D(4), hotHeight=D(32), hotTop=row.Top+(row.Height-hotHeight)/2;
    userAgreementLinkRect=new Rectangle(userBounds.Left-hotPad,hotTop,userBounds.Width+hotPad*2,hotHeight);
    privacyPolicyLinkRect=new Rectangle(privacyBounds.Left-hotPad,hotTop,privacyBounds.Width+hotPad*2,hotHeight);
    // The toggle area runs from the checkbox to just before the user-agreement link's padding, so
    // clicking the prefix text also toggles. `Math.Max` keeps it at least as wide as the checkbox.
    agreementToggleRect=new Rectangle(agreementCheckRect.Left,hotTop,Math.Max(agreementCheckRect.Width,userAgreementLinkRect.Left-hotPad-agreementCheckRect.Left),hotHeight);

    // The full sentence is measured as one string against the space from the text start to the
    // row's right edge. `accessibleLinksFit` is true only if it fits in both width and height.
    Rectangle messageBounds=new Rectangle((int)x,row.Top,row.Right-(int)x,row.Height);
    string accessibleText=agreementText;
    SizeF accessibleTextSize=g.MeasureString(accessibleText,f,int.MaxValue,m);
    bool accessibleLinksFit=accessibleTextSize.Width<=messageBounds.Width && accessibleTextSize.Height<=messageBounds.Height;
    legalAgreementLayout=new LegalAgreementLayout(userAgreementLinkRect,privacyPolicyLinkRect,userBounds,privacyBounds,agreementToggleRect,messageBounds,accessibleText,accessibleLinksFit);
  }
  // Drawn last so the focus rectangle sits above the text and checkbox.
  DrawLegalFocus(g);
}

/// <summary>
/// Text is placed in a box one pixel wider than measured to avoid clipping, and is vertically
/// centred in the row. The optional underline sits half a font height below the row centre. The
/// returned `x` is advanced by the measured width only.
/// </summary>
private float DrawAgreementSegment(Graphics g, string text, Font font, Color color, float x, Rectangle row, StringFormat format, bool underline) {
  SizeF size=g.MeasureString(text,font,int.MaxValue,format);
  DrawUiText(g,text,font,color,new RectangleF(x,row.Y,size.Width+1f,row.Height),StringAlignment.Near,StringAlignment.Center,false);
  if(underline) using(Pen p=new Pen(color,Math.Max(1,D(1)))) { float y=row.Top+row.Height/2f+font.Height/2f; g.DrawLine(p,x,y,x+size.Width,y); }
  return x+size.Width;
}

/// <summary>
/// The left edge is floored and the width is ceilinged, so the integer bounds cover the fractional
/// glyph extent. The underline appears only while this link's id equals `hoveredLegalDocumentId`.
/// </summary>
private float DrawAgreementLink(Graphics g, string text, string id, Font font, float x, Rectangle row, StringFormat format, out Rectangle glyphBounds) {
  SizeF size=g.MeasureString(text,font,int.MaxValue,format);
  glyphBounds=new Rectangle((int)Math.Floor(x),row.Top,(int)Math.Ceiling(size.Width),row.Height);
  bool hovered=string.Equals(hoveredLegalDocumentId,id);
  return DrawAgreementSegment(g,text,font,CLink,x,row,format,hovered);
}

/// <summary>
/// `legalFocusIndex` values 0 to 3 map to the user link, the privacy link, the agreement toggle and
/// the install button; any other value draws nothing.
/// </summary>
private void DrawLegalFocus(Graphics g) {
  Rectangle focus=Rectangle.Empty;
  if(legalFocusIndex==0) focus=userAgreementLinkRect;
  else if(legalFocusIndex==1) focus=privacyPolicyLinkRect;
  else if(legalFocusIndex==2) focus=agreementToggleRect;
  else if(legalFocusIndex==3) focus=installRect;
  // Also skips drawing when the mapped rectangle has not been laid out yet.
  if(focus==Rectangle.Empty) return;
  // Shrinks the rectangle by 2 units on each side so the dotted focus line stays inside the hot
  // area.
  focus.Inflate(-D(2),-D(2));
  ControlPaint.DrawFocusRectangle(g,focus,CLink,CWinBg0);
}

private void DrawFolderGlyph(Graphics g, Rectangle b) {
  using (Pen p=new Pen(CHintText,Math.Max(1.2f,D(1.5f)))) {
    p.LineJoin=LineJoin.Round;
    float x=b.X,y=b.Y,w=b.Width,h=b.Height;
    using (GraphicsPath path=new GraphicsPath()) {
      path.AddLines(new PointF[]{
        new PointF(x+w*.10f,y+h*.78f),new PointF(x+w*.10f,y+h*.24f),new PointF(x+w*.42f,y+h*.24f),
        new PointF(x+w*.52f,y+h*.38f),new PointF(x+w*.90f,y+h*.38f),new PointF(x+w*.90f,y+h*.78f)
      });
      // Closing the figure joins the last point back to the first, which draws the folder's bottom
      // edge.
      path.CloseFigure(); g.DrawPath(p,path);
    }
  }
}

/// <summary>
/// The amounts shown are fixed strings and do not depend on `requiredDiskBytes` or `DiskHintText`.
/// </summary>
private void DrawDiskInfo(Graphics g) {
  using (Font normal=FontPx(22,FontStyle.Regular)) using (Font bold=FontPx(22,FontStyle.Bold)) {
    DrawText(g,"下载大小：",normal,Color.FromArgb(150,160,180),R(660,680,160,34),ContentAlignment.MiddleLeft);
    DrawText(g,"约 1.9 GB",bold,Color.FromArgb(28,177,255),R(820,680,160,34),ContentAlignment.MiddleLeft);
    DrawText(g,"安装后占用：",normal,Color.FromArgb(150,160,180),R(660,730,180,34),ContentAlignment.MiddleLeft);
    DrawText(g,"约 5.5 GB",bold,Color.FromArgb(28,177,255),R(820,730,160,34),ContentAlignment.MiddleLeft);
    DrawText(g,"建议可用空间：",normal,Color.FromArgb(150,160,180),R(660,780,200,34),ContentAlignment.MiddleLeft);
    DrawText(g,"8-10 GB",bold,Color.FromArgb(28,177,255),R(820,780,160,34),ContentAlignment.MiddleLeft);
  }
  DrawSmallIcon(g,R(612,680,28,28),"down"); DrawSmallIcon(g,R(612,730,28,28),"disk"); DrawSmallIcon(g,R(612,780,28,28),"disk");
}

/// <summary>
/// An empty or whitespace `rootDir` falls back to the executable's folder. The `vms` and `config`
/// subfolders are measured up front. On success, data deletion is preselected and the measurement
/// identity is kept for `UninstallFlow`. On any failure, the size and snapshot are cleared,
/// deletion is forced off and an error is set, which locks the choice to keeping data.
/// </summary>
public void EnterUninstallMode(string rootDir) {
  uninstallMode=true; uninstallStep=1;
  uninstallRoot=string.IsNullOrWhiteSpace(rootDir)?Path.GetDirectoryName(Application.ExecutablePath):rootDir;
  try {
    AllocatedDirectoriesMeasurement measured = SystemIntegration.CaptureAllocatedDirectories(
      new string[]{Path.Combine(uninstallRoot,"vms"),Path.Combine(uninstallRoot,"config")});
    uninstallDataGb=FormatUninstallAllocatedGiB(measured.Bytes);
    uninstallDataSnapshot=measured.Identity; uninstallDataSizeError="";
    uninstallDeleteData=true;
  } catch {
    uninstallDataGb="";uninstallDataSnapshot="";uninstallDeleteData=false;
    uninstallDataSizeError="UNINSTALL_ALLOCATED_SIZE_PROBE_FAILED："
      +"无法可靠读取模拟器数据的磁盘实际占用，本次只能保留数据。";
  }
  Text="卸载 99模拟器";
  Invalidate();
}

/// <summary>
/// Only step 1 (confirm) and step 5 (result) react to clicks. Clicks during step 4 fall through and
/// are ignored.
/// </summary>
private void HandleUninstallClick(Point p) {
  if(uninstallStep==1) {
    if(uninstallCancelRect.Contains(p)) { RequestClose(); return; }
    if(uninstallKeepChoiceRect.Contains(p)) {
      // While the size error is set, the data toggle cannot change and the error is shown instead.
      if(!string.IsNullOrEmpty(uninstallDataSizeError)) { MessageBox.Show(uninstallDataSizeError,"卸载 99 模拟器",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
      uninstallDeleteData=!uninstallDeleteData; Invalidate(); return;
    }
    if(uninstallStartRect.Contains(p)) {
      // Blocks starting a deleting uninstall if the size probe failed.
      if(uninstallDeleteData && !string.IsNullOrEmpty(uninstallDataSizeError)) {
        MessageBox.Show(uninstallDataSizeError,"卸载 99 模拟器",MessageBoxButtons.OK,MessageBoxIcon.Warning); return;
      }
      // Switches to step 4 and repaints first; `RunUninstall` is queued with `BeginInvoke` so the
      // progress view can paint before the work begins.
      uninstallStep=4; Invalidate();
      BeginInvoke((MethodInvoker)RunUninstall); return;
    }
  } else if(uninstallStep==5) {
    if(uninstallFailed) {
      if(uninstallOpenLogRect.Contains(p)) {
        // Reveal the uninstall log in Explorer.
        try {
          string logPath=Path.Combine(uninstallRoot,"logs","uninstall.log");
          Process.Start("explorer.exe","/select,\""+logPath+"\"");
        } catch {}
        return;
      }
      // Retry clears the failure state and reruns; `RunUninstall` rebuilds the task list from
      // scratch.
      if(uninstallRetryRect.Contains(p)) {
        uninstallFailed=false; uninstallFailReason=""; uninstallStep=4; Invalidate();
        BeginInvoke((MethodInvoker)RunUninstall); return;
      }
    } else if(uninstallDoneRect.Contains(p)) { RequestClose(); return; }
  }
}

/// <summary>
/// The `uninstalling` flag stops a second concurrent run. `closeWhenTerminal` is reset so only a
/// close request made during this run triggers the automatic close. The five task labels depend on
/// `uninstallDeleteData`. Indices reported by `ExecuteStaged` index into this list, so their count
/// must match.
/// </summary>
private void RunUninstall() {
  if(uninstalling) return;
  uninstalling=true; closeWhenTerminal=false; terminalCloseAuthorized=false;
  tasks.Clear();
  tasks.Add(new InstallTask("确认没有运行中的实例","等待中"));
  tasks.Add(new InstallTask(uninstallDeleteData?"删除程序文件":"停用程序入口","等待中"));
  tasks.Add(new InstallTask(uninstallDeleteData?"清理缓存与日志":"保留实例与快照依赖","等待中"));
  tasks.Add(new InstallTask("清理快捷方式与注册信息","等待中"));
  tasks.Add(new InstallTask(uninstallDeleteData?"删除实例与用户数据":"保留实例与用户数据","等待中"));
  progress=0; currentStage="正在准备"; uninstallPurgeHandedOff=false; Invalidate();
  // The worker touches UI state only through `BeginInvoke`. It runs as a foreground STA thread, so
  // the process does not end while the uninstall is still running.
  worker=new Thread(new ThreadStart(delegate {
    try {
      BeginInvoke((MethodInvoker)delegate {
        tasks[0].Status="进行中"; currentStage=tasks[0].Name; Invalidate();
      });
      bool purgeHandedOff=UninstallFlow.ExecuteStaged(uninstallRoot,uninstallDeleteData,uninstallDataSnapshot,options.SystemIntegrationEnabled,delegate(int idx,string result) {
        BeginInvoke((MethodInvoker)delegate {
          // Progress is (idx+1)*100/count; for example, idx 1 of 5 tasks gives 40. The next task,
          // if any, is marked as running.
          tasks[idx].Status=result; progress=(idx+1)*100/tasks.Count;
          if(idx+1<tasks.Count) { tasks[idx+1].Status="进行中"; currentStage=tasks[idx+1].Name; }
          Invalidate();
        });
      });
      BeginInvoke((MethodInvoker)delegate {
        // On success, the exit code is 0, the screen moves to step 5 and the purge hand-off result
        // is kept for display.
        Environment.ExitCode=0; progress=100; uninstallStep=5; uninstallFailed=false; uninstallPurgeHandedOff=purgeHandedOff; uninstalling=false; Invalidate();
        // If a close was requested during the run, it is authorised here, and `Close` is queued so
        // it runs after this update.
        if(closeWhenTerminal) { terminalCloseAuthorized=true; BeginInvoke((MethodInvoker)delegate { try { Close(); } catch {} }); }
      });
    } catch(Exception ex) {
      // The exit code is set on the worker thread before the failure UI update is queued.
      Environment.ExitCode=UninstallFlow.FailedExitCode;
      BeginInvoke((MethodInvoker)delegate {
        AppendLogLine("UNINSTALL_FAILED"); AppendLogLine("UNINSTALL_FAILED_DETAIL: "+ex.Message);
        uninstallFailed=true;
        // A message starting with `KEEP_DATA_RUNNING_PROCESS:` carries a list of running
        // processes, which is wrapped in a prompt to close the emulator windows and retry. Any
        // other message is shown as is.
        if(ex.Message!=null && ex.Message.StartsWith("KEEP_DATA_RUNNING_PROCESS:",StringComparison.Ordinal)) {
          string runningList=ex.Message.Substring("KEEP_DATA_RUNNING_PROCESS:".Length).Trim();
          uninstallFailReason="检测到 99 模拟器仍有进程运行（"+runningList+"）。为保护保留的数据与快照，"
            +"请先关闭全部模拟器设备窗口后再点「重试」。";
        } else uninstallFailReason=ex.Message;
        uninstallStep=5; uninstalling=false; Invalidate();
        if(closeWhenTerminal) { terminalCloseAuthorized=true; BeginInvoke((MethodInvoker)delegate { try { Close(); } catch {} }); }
      });
    }
  })); worker.IsBackground=false; worker.SetApartmentState(ApartmentState.STA); worker.Start();
}

/// <summary>
/// Several buttons share a position: start, next and purge-go use one slot, and cancel and back use
/// another. `uninstallKeepChoiceRect` equals the option card drawn by `DrawUninstallConfirm`, so
/// clicking anywhere on the card toggles. The purge choice area is cleared.
/// </summary>
private void LayoutUninstallRects() {
  uninstallStartRect=RC(564,404,132,42);
  uninstallCancelRect=RC(434,404,114,42);
  uninstallKeepChoiceRect=RC(96,200,568,128);
  uninstallBackRect=RC(434,404,114,42);
  uninstallNextRect=RC(564,404,132,42);
  uninstallPurgeGoRect=RC(564,404,132,42);
  uninstallConfirmCheckRect=RC(96,260,460,28);
  uninstallDoneRect=RC(280,384,200,44);
  uninstallRetryRect=RC(394,384,140,44);
  uninstallOpenLogRect=RC(226,384,152,44);
  uninstallPurgeChoiceRect=Rectangle.Empty;
}

private void DrawUninstallConfirm(Graphics g) {
  const string title="同时删除用户数据和设备备份";
  // When the size probe failed, the pill tag is hidden and every text switches to the locked
  // keep-data wording.
  bool sizeAccurate=string.IsNullOrEmpty(uninstallDataSizeError);
  // deleteData is true only when deletion is selected and the size probe succeeded. While true, the
  // card, tag and texts show the delete styling.
  bool deleteData=uninstallDeleteData && sizeAccurate;
  using (Font titleFont=FontPx(24,FontStyle.Bold)) using (Font sub=FontPx(13.5f,FontStyle.Regular)) using (Font bold=FontPx(13.5f,FontStyle.Bold)) using (Font small=FontPx(12.5f,FontStyle.Regular)) using (Font body=FontPx(14,FontStyle.Regular)) using (Font tiny=FontPx(12,FontStyle.Regular)) {
    UiLeft(g,"卸载 99模拟器",titleFont,CTitle,RC(96,30,340,34));
    UiLeft(g,"卸载前请确认是否保留您的安卓设备与游戏数据",sub,CSubText,RC(96,68,520,22));
    Rectangle warnRect=RC(96,110,568,76);
    using (SolidBrush fill=new SolidBrush(CWarnBg)) using (Pen border=new Pen(CWarnBorder,1)) {
      g.FillRoundedRectangle(fill,warnRect,D(10));
      g.DrawRoundedRectangle(border,new Rectangle(warnRect.X,warnRect.Y,warnRect.Width-1,warnRect.Height-1),D(10));
    }
    DrawWarnGlyph(g,new Rectangle(warnRect.X+D(18),warnRect.Y+D(26),D(22),D(22)));
    // Three-way text: size unreadable, deleting, or keeping.
    UiLeft(g,!sizeAccurate?"无法读取数据的磁盘实际占用":deleteData?"将永久删除全部实例与用户数据":"卸载后将保留您的安卓设备与用户数据",bold,CWarnTitle,new Rectangle(warnRect.X+D(52),warnRect.Y+D(13),D(496),D(22)));
    UiLeft(g,!sizeAccurate?"为保护数据，本次卸载已锁定为保留数据":deleteData?BuildUninstallPurgeWarningNote(uninstallDataGb):"再次安装到同一目录即可直接恢复全部安卓设备与应用",small,CWarnNote,new Rectangle(warnRect.X+D(52),warnRect.Y+D(40),D(496),D(20)));
    Rectangle optionCard=RC(96,200,568,128);
    bool optionHover=string.Equals(hoverTarget,"uninstallCard");
    // The card border uses warning colours when deleting and cyan on hover otherwise.
    using (SolidBrush fill=new SolidBrush(optionHover?ColorHex(0x13203A):Color.FromArgb(215,CCardBg))) using (Pen border=new Pen(deleteData?(optionHover?ColorHex(0xFB7185):CWarnBorder):(optionHover?CAccentCyan:CCardBorder),1)) { g.FillRoundedRectangle(fill,optionCard,D(12)); g.DrawRoundedRectangle(border,new Rectangle(optionCard.X,optionCard.Y,optionCard.Width-1,optionCard.Height-1),D(12)); }
    Rectangle optionCheck=RC(118,222,18,18);
    DrawSpecCheckbox(g,optionCheck,deleteData,null,Rectangle.Empty);
    UiLeft(g,title,body,CBodyText,RC(146,219,236,24));
    if(sizeAccurate) {
      Rectangle optionTag=RC(388,221,86,20);
      using(SolidBrush pb=new SolidBrush(deleteData?ColorHex(0x3B1323):ColorHex(0x0E2F26)))
      using(Pen pp=new Pen(deleteData?ColorHex(0x9F1239):ColorHex(0x15803D),1))
      using(Font pillFont=FontPx(11,FontStyle.Bold)) {
        g.FillRoundedRectangle(pb,optionTag,D(10)); g.DrawRoundedRectangle(pp,new Rectangle(optionTag.X,optionTag.Y,optionTag.Width-1,optionTag.Height-1),D(10));
        DrawUiText(g,deleteData?"将永久删除":"保留数据",pillFont,deleteData?ColorHex(0xFDA4AF):ColorHex(0x6EE7B7),optionTag,StringAlignment.Center,StringAlignment.Center,false);
      }
    }
    UiWrap(g,sizeAccurate?deleteData?"已默认勾选：卸载将一并清除安装目录内的安卓设备、应用与存档（实际占用约 "+uninstallDataGb+" GB）":"已取消勾选：卸载仅移除主程序，保留您的设备与应用数据（实际占用约 "+uninstallDataGb+" GB）":"实际占用暂不可读取；本次不会删除设备与用户数据",tiny,CSubText,RC(146,248,498,40));
    UiLeft(g,deleteData?"如需保留设备与游戏进度，请取消上方勾选":"保留的数据可稍后重新安装恢复或手动清理",tiny,CHintText,RC(146,294,498,20));
  }
  // Divider line above the footer buttons.
  using (SolidBrush d=new SolidBrush(CFooterLine)) g.FillRectangle(d,RC(36,384,688,1));
  DrawSpecOutlineButton(g,uninstallCancelRect,"取消");
  DrawSpecDangerButton(g,uninstallStartRect,"继续卸载");
}

/// <summary>
/// Hovers only for the cancel, uninstall-log and install-log rectangles with their matching
/// `hoverTarget` keys.
/// </summary>
private void DrawSpecOutlineButton(Graphics g, Rectangle rect, string text) {
  bool hover=(rect==uninstallCancelRect && string.Equals(hoverTarget,"uninstallCancel")) || (rect==uninstallOpenLogRect && string.Equals(hoverTarget,"uninstallOpenLog")) || (rect==installOpenLogRect && string.Equals(hoverTarget,"installOpenLog"));
  using (SolidBrush b=new SolidBrush(hover?ColorHex(0x1A2B4C):ColorHex(0x111C33))) using (Pen p=new Pen(hover?CAccentCyan:ColorHex(0x273D63),1)) {
    g.FillRoundedRectangle(b,rect,D(9));
    g.DrawRoundedRectangle(p,new Rectangle(rect.X,rect.Y,rect.Width-1,rect.Height-1),D(9));
  }
  using (Font f=FontPx(14,FontStyle.Regular)) DrawUiText(g,text,f,hover?CTitle:CBodyText,rect,StringAlignment.Center,StringAlignment.Center,false);
}

/// <summary>
/// Draws a triangle outline with a stroke and a very short second stroke below it, forming an
/// exclamation mark.
/// </summary>
private void DrawWarnGlyph(Graphics g, Rectangle b) {
  using (Pen p=new Pen(CWarnNote,Math.Max(1.2f,D(1.5f)))) {
    p.LineJoin=LineJoin.Round;
    float x=b.X,y=b.Y,w=b.Width,h=b.Height;
    using (GraphicsPath tri=new GraphicsPath()) {
      tri.AddLines(new PointF[]{new PointF(x+w*.5f,y+h*.14f),new PointF(x+w*.94f,y+h*.84f),new PointF(x+w*.06f,y+h*.84f)});
      tri.CloseFigure(); g.DrawPath(p,tri);
    }
    g.DrawLine(p,x+w*.5f,y+h*.42f,x+w*.5f,y+h*.62f);
    g.DrawLine(p,x+w*.5f,y+h*.71f,x+w*.5f,y+h*.73f);
  }
}
}
