/*
 * Runs the main window of a screen-streaming app: a live preview of the chosen display, the RTSP
 * address clients should open, and controls that start and stop a Windows Service serving the
 * stream. Saved settings are loaded into _currentSettings, which sets the URL port, the preview
 * display and the reachability checks; without settings the port falls back to 8554 and starting
 * is refused. Actions first ask the license manager for status, and when use is not allowed the
 * interface is locked and the license dialog is offered. Starting saves settings, installs the
 * service if needed, restarts it, then polls the RTSP port until it answers or times out. Text
 * comes from AppText, and each translatable control keeps its lookup key in Tag so a language
 * change can re-translate the whole control tree.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using StreamCam.Models;
using StreamCam.Services;
using StreamCam.Services.Licensing;
using StreamCam.Services.Localization;
using StreamCam.Services.WindowsService;
namespace StreamCam { public sealed class MainForm:Form { AppText _text; StreamSettings? _currentSettings; readonly AppLicenseManager _licenseManager=new(); readonly AppPreferences _preferences=new(); readonly BackgroundStreamController _serviceController=new(); readonly WindowsServiceManager _windowsServiceManager=new(); readonly ScreenCapture _screenCapture=new(); string _localIp="127.0.0.1"; readonly PictureBox _previewBox=new(); readonly TextBox _rtspUrlText=new(); readonly TextBox _logText=new(); readonly Label _statusValue=new(); readonly Label _licenseValue=new(); readonly Label _serviceValue=new(); readonly Button _startButton=new(); readonly Button _stopButton=new(); readonly Button _testButton=new(); readonly Button _settingsButton=new(); readonly Button _licenseButton=new(); readonly Button _copyButton=new(); public MainForm(){ _text=new AppText(_preferences.LoadLanguage()); InitializeComponent(); WireEvents(); LoadInitialValues(); Shown+=(_,_)=>ShowLicenseDialogIfRequired(); }
/// <summary>
/// Builds a fixed 330-pixel left column for status, URL and buttons, and a right column with the
/// preview over the log in a 68/32 split. The string Tags set here are the keys
/// ApplyLanguageToControls looks up later. The value labels get no Tag, so SetStatus,
/// RefreshLicenseUi and UpdateServiceSummary keep their text current instead.
/// </summary>
void InitializeComponent(){ Text=_text["AppTitle"]; StartPosition=FormStartPosition.CenterScreen; MinimumSize=new Size(900,620); Size=new Size(1080,700); Font=new Font("Segoe UI",10); BackColor=Color.FromArgb(248,246,252); RightToLeft=_text.IsArabic?RightToLeft.Yes:RightToLeft.No; RightToLeftLayout=_text.IsArabic; var icon=AppBranding.LoadIcon(); if(icon!=null) Icon=icon; var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Padding=new Padding(18),BackColor=BackColor}; root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,330)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); Controls.Add(root);
var left=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,Padding=new Padding(16),BackColor=Color.White}; left.Paint+=(_,e)=>DrawPanelBorder(e.Graphics,left.ClientRectangle); root.Controls.Add(left,0,0);
var logo=new PictureBox{Dock=DockStyle.Top,Height=150,SizeMode=PictureBoxSizeMode.Zoom,ImageLocation=AppBranding.LogoPath,BackColor=Color.White}; left.Controls.Add(logo); left.Controls.Add(CreateTitleLabel(_text["Header"],"Header")); left.Controls.Add(CreateSubtitleLabel(_text["Subtitle"],"Subtitle"));
var status=new TableLayoutPanel{Dock=DockStyle.Top,Height=86,ColumnCount=2,BackColor=Color.White}; status.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100)); status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); status.Controls.Add(CreateSmallLabel("Status"),0,0); _statusValue.Text=_text["Stopped"]; _statusValue.Font=new Font(Font,FontStyle.Bold); _statusValue.ForeColor=Color.FromArgb(115,41,41); _statusValue.Dock=DockStyle.Fill; _statusValue.Padding=new Padding(0,7,0,0); status.Controls.Add(_statusValue,1,0); status.Controls.Add(CreateSmallLabel("License"),0,1); _licenseValue.Font=new Font(Font,FontStyle.Bold); _licenseValue.Dock=DockStyle.Fill; _licenseValue.Padding=new Padding(0,7,0,0); status.Controls.Add(_licenseValue,1,1); status.Controls.Add(CreateSmallLabel("OnvifInfo"),0,2); _serviceValue.Dock=DockStyle.Fill; _serviceValue.Padding=new Padding(0,7,0,0); status.Controls.Add(_serviceValue,1,2); left.Controls.Add(status);
left.Controls.Add(CreateSmallLabel("RtspUrl"));
var urlRow=new TableLayoutPanel{Dock=DockStyle.Top,Height=38,ColumnCount=2,BackColor=Color.White}; urlRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); urlRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,76)); _rtspUrlText.ReadOnly=true; _rtspUrlText.Dock=DockStyle.Fill; _rtspUrlText.BorderStyle=BorderStyle.FixedSingle; _rtspUrlText.BackColor=Color.White; urlRow.Controls.Add(_rtspUrlText,0,0); _copyButton.Text=_text["Copy"]; _copyButton.Tag="Copy"; StyleButton(_copyButton,Color.FromArgb(82,73,96),Color.White,68); urlRow.Controls.Add(_copyButton,1,0); left.Controls.Add(urlRow);
var buttons=new FlowLayoutPanel{Dock=DockStyle.Top,Height=92,FlowDirection=FlowDirection.LeftToRight,WrapContents=true,Padding=new Padding(0,12,0,0),BackColor=Color.White}; _startButton.Text=_text["StartService"]; _startButton.Tag="StartService"; _stopButton.Text=_text["StopService"]; _stopButton.Tag="StopService"; _testButton.Text=_text["TestStream"]; _testButton.Tag="TestStream"; _settingsButton.Text="⚙ "+_text["Settings"]; _settingsButton.Tag="SettingsButton"; StyleButton(_startButton,Color.FromArgb(112,33,210),Color.White,86); StyleButton(_stopButton,Color.FromArgb(115,41,41),Color.White,86); StyleButton(_testButton,Color.FromArgb(56,29,120),Color.White,118); StyleButton(_settingsButton,Color.FromArgb(82,73,96),Color.White,118); buttons.Controls.Add(_startButton); buttons.Controls.Add(_stopButton); buttons.Controls.Add(_testButton); buttons.Controls.Add(_settingsButton); left.Controls.Add(buttons);
var licenseActions=new FlowLayoutPanel{Dock=DockStyle.Top,Height=44,FlowDirection=FlowDirection.LeftToRight,BackColor=Color.White}; _licenseButton.Text=_text["Activate"]; _licenseButton.Tag="Activate"; StyleButton(_licenseButton,Color.FromArgb(56,29,120),Color.White,112); licenseActions.Controls.Add(_licenseButton); left.Controls.Add(licenseActions);
var companyInfo=new Label{Text=$"{_text["PoweredBy"]}{Environment.NewLine}{_text["Phone"]}{Environment.NewLine}{_text["Email"]}",Tag="CompanyInfo",Dock=DockStyle.Fill,ForeColor=Color.FromArgb(62,50,78),Font=new Font("Segoe UI",9),Padding=new Padding(0,12,0,0)}; left.Controls.Add(companyInfo);
var previewPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(18,0,0,0),BackColor=BackColor}; previewPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,28)); previewPanel.RowStyles.Add(new RowStyle(SizeType.Percent,68)); previewPanel.RowStyles.Add(new RowStyle(SizeType.Percent,32)); root.Controls.Add(previewPanel,1,0);
previewPanel.Controls.Add(CreateTitleLabel(_text["Preview"],"Preview")); _previewBox.Dock=DockStyle.Fill; _previewBox.BackColor=Color.FromArgb(20,24,28); _previewBox.SizeMode=PictureBoxSizeMode.Zoom; previewPanel.Controls.Add(_previewBox,0,1); _logText.Dock=DockStyle.Fill; _logText.Multiline=true; _logText.ReadOnly=true; _logText.ScrollBars=ScrollBars.Vertical; _logText.BackColor=Color.FromArgb(24,18,38); _logText.ForeColor=Color.FromArgb(235,231,245); _logText.BorderStyle=BorderStyle.None; _logText.Font=new Font("Consolas",9); previewPanel.Controls.Add(_logText,0,2);
}
/// <summary>
/// Frames from the capture go to UpdatePreview, which takes ownership of each bitmap. Capture
/// errors are logged and also drawn into the preview box.
/// </summary>
void WireEvents(){ _startButton.Click+=(_,_)=>StartStreaming(); _stopButton.Click+=(_,_)=>StopStreaming(); _testButton.Click+=(_,_)=>TestStream(); _settingsButton.Click+=(_,_)=>OpenSettings(); _licenseButton.Click+=(_,_)=>ShowLicenseDialog(force:true); _copyButton.Click+=(_,_)=>CopyRtspUrl(); _screenCapture.FrameReady+=(_,bitmap)=>UpdatePreview(bitmap); _screenCapture.CaptureError+=(_,ex)=>{AppendLog("Preview error: "+ex.Message);ShowPreviewMessage(_text["PreviewUnavailable"]+"\r\n"+ex.Message);}; FormClosing+=(_,_)=>_screenCapture.Dispose(); }
/// <summary>
/// The local IP and the saved settings must be in place before UpdateRtspUrl and the preview read
/// them. ApplyLanguage runs last and calls RefreshLicenseUi, which can lock buttons that
/// RefreshServiceUi has just enabled.
/// </summary>
void LoadInitialValues(){ _localIp=LocalNetwork.GetBestLocalIPv4Address(); LoadSavedServiceSettings(); UpdateRtspUrl(); StartPreviewForCurrentDisplay(); RefreshServiceUi(); RefreshLicenseUi(); ApplyLanguage(); }
/// <summary>
/// Without a usable license, the service is stopped and removed and the dialog is forced; starting
/// goes on only if the dialog leaves the license usable. A running service is stopped and given 750
/// ms before the new start. Any failure, including the 15-second listener timeout, lands in the
/// catch, which puts the buttons back in the stopped state.
/// </summary>
void StartStreaming(){ try{ if(!_licenseManager.GetStatus().CanUseApplication){ LicenseEnforcer.StopAndRemoveService(); LockExpiredInterface(showNotice:true); ShowLicenseDialog(force:true); if(!_licenseManager.GetStatus().CanUseApplication)throw new InvalidOperationException(_text["Locked"]); } StreamSettings settings=ReadSettings(); AppendLog("Starting background service: "+_rtspUrlText.Text);SetStatus("Starting",Color.FromArgb(44,83,130));new StreamSettingsStore().Save(settings);EnsureWindowsServiceInstalled(); if(_windowsServiceManager.IsRunning()){AppendLog(_windowsServiceManager.Stop());System.Threading.Thread.Sleep(750); } AppendLog(_windowsServiceManager.Start()); WaitForRtspListener(settings.RtspPort,TimeSpan.FromSeconds(15)); AppendServiceLogTail(); _startButton.Enabled=false; _stopButton.Enabled=true; _testButton.Enabled=true; SetStatus("Running",Color.FromArgb(32,116,92),"Windows Service is running."); UpdateServiceSummary(running:true); } catch(Exception ex){ _startButton.Enabled=true; _stopButton.Enabled=false; _testButton.Enabled=false; SetStatus("Error",Color.FromArgb(150,55,35),ex.Message); UpdateServiceSummary(running:false); } }
/// <summary>
/// An installed service is stopped through the service manager, and otherwise the in-process
/// controller is stopped. On failure the button states are left as they were.
/// </summary>
void StopStreaming(){ try{ if(_windowsServiceManager.IsInstalled()) AppendLog(_windowsServiceManager.Stop()); else _serviceController.Stop(); _startButton.Enabled=true; _stopButton.Enabled=false; _testButton.Enabled=false; SetStatus("Stopped",Color.FromArgb(115,41,41)); UpdateServiceSummary(running:false); AppendLog("Service stopped."); } catch(Exception ex){ SetStatus("Error",Color.FromArgb(150,55,35),ex.Message); } }
/// <summary>
/// Uses the same port rule as UpdateRtspUrl, so the test checks the port shown in the URL. An
/// unreachable port ends the test before any player is launched.
/// </summary>
void TestStream(){ try{ int rtspPort=_currentSettings?.RtspPort??8554; if(!_serviceController.IsRtspReachable(rtspPort)){SetStatus("Error",Color.FromArgb(150,55,35),$"The RTSP listener is not reachable on 127.0.0.1:{rtspPort}."); return;} _serviceController.TestStream(_rtspUrlText.Text); AppendLog("Stream test completed. VLC opened if it was found; otherwise RTSP reachability was verified."); } catch(Exception ex){SetStatus("Error",Color.FromArgb(150,55,35),ex.Message);} }
/// <summary>
/// A missing settings object is reloaded once before the dialog opens. The dialog gets callbacks to
/// install or remove the service itself. On OK the language is applied first, then the settings are
/// saved, the URL is rebuilt and the preview is restarted for the chosen display.
/// </summary>
void OpenSettings(){ LicenseStatus license=_licenseManager.GetStatus(); if(!license.CanUseApplication){LockExpiredInterface(showNotice:true);return;} if(_currentSettings==null)LoadSavedServiceSettings();if(_currentSettings==null){SetStatus("Error",Color.FromArgb(150,55,35),_text["NoScreen"]);return;} using var settingsForm=new SettingsForm(_text,_currentSettings,_localIp,license.CanUseApplication,IsStreamRunning(),InstallServiceFromSettings,RemoveServiceFromSettings); if(settingsForm.ShowDialog(this)!=DialogResult.OK){RefreshServiceUi();return;} if(settingsForm.SelectedLanguage!=_text.Language){_preferences.SaveLanguage(settingsForm.SelectedLanguage);_text=new AppText(settingsForm.SelectedLanguage);ApplyLanguage();} _currentSettings=settingsForm.SelectedSettings; new StreamSettingsStore().Save(_currentSettings); UpdateRtspUrl(); StartPreviewForCurrentDisplay(); RefreshServiceUi(); }
/// <summary>
/// Adopts and saves the settings before installing, so the service is set up for the settings the
/// dialog shows. The path of the running executable is registered, and the result text goes back to
/// the dialog.
/// </summary>
string InstallServiceFromSettings(StreamSettings settings){ _currentSettings=settings;new StreamSettingsStore().Save(settings);string executablePath=Environment.ProcessPath??throw new InvalidOperationException("Unable to resolve NordeVex.exe path.");if(!File.Exists(executablePath))throw new InvalidOperationException("Unable to resolve NordeVex.exe path.");AppendLog("Installing Windows Service...");string result=_windowsServiceManager.Install(executablePath);AppendLog(result);RefreshServiceUi();return result; }
string RemoveServiceFromSettings(){ AppendLog("Removing Windows Service...");string result=_windowsServiceManager.Uninstall();AppendLog(result);RefreshServiceUi();return result; }
void CopyRtspUrl(){ try{ Clipboard.SetText(_rtspUrlText.Text);AppendLog(_text["CopyDone"]); }catch(Exception ex){AppendLog(ex.Message);}}
/// <summary>
/// Runs from the Shown event, so the license dialog opens over a visible owner window.
/// </summary>
void ShowLicenseDialogIfRequired(){ LicenseStatus status=_licenseManager.GetStatus(); RefreshLicenseUi(); if(!status.CanUseApplication){LicenseEnforcer.StopAndRemoveService();LockExpiredInterface(showNotice:true);ShowLicenseDialog(true);} }
/// <summary>
/// When force is false the dialog is skipped while the app is usable. When force is true it always
/// opens, even for an activated license.
/// </summary>
void ShowLicenseDialog(bool force)
{
    var status = _licenseManager.GetStatus();
    if (!force && status.CanUseApplication)
        return;

    using var dialog = new LicenseDialog(_licenseManager, _text);
    var result = dialog.ShowDialog(this);
    RefreshLicenseUi();

    // The interface is locked only if the license is still unusable. No notice is shown here,
    // since callers that lock for expiry have already shown one.
    if (result != DialogResult.OK || !dialog.CanContinue)
    {
        if (!_licenseManager.GetStatus().CanUseApplication)
            LockExpiredInterface(showNotice: false);
        return;
    }
    // Only a successful dialog reaches this point, and it re-enables the buttons that an earlier
    // lock disabled.
    RefreshServiceUi();
}
    /// <summary>
    /// Activated takes precedence over trial, and trial over expired. For example, a trial with 5
    /// days left shows Format("Trial", 5) in green.
    /// </summary>
    void RefreshLicenseUi(){ var status=_licenseManager.GetStatus(); _licenseValue.Text=status.IsActivated?_text["Activated"]:status.IsTrialActive?_text.Format("Trial",status.TrialDaysRemaining):_text["Expired"]; _licenseValue.ForeColor=status.IsActivated||status.IsTrialActive?Color.FromArgb(32,116,92):Color.FromArgb(150,55,35); _licenseButton.Text=status.IsActivated?_text["LicenseButton"]:_text["Activate"]; if(!status.CanUseApplication)LockExpiredInterface(showNotice:false); }
    /// <summary>
    /// Logs the install state and replaces the log with the service's recent log.
    /// </summary>
    void RefreshServiceUi()
    {
        if (!_licenseManager.GetStatus().CanUseApplication)
        {
            LockExpiredInterface(false);
            return;
        }

        var running = IsStreamRunning();
        _startButton.Enabled = !running;
        _stopButton.Enabled = running;
        _testButton.Enabled = running;
        _settingsButton.Enabled = true;
        SetStatus(running ? "Running" : "Stopped",
            running ? Color.FromArgb(32, 116, 92) : Color.FromArgb(115, 41, 41));
        UpdateServiceSummary(running);
        AppendLog(_windowsServiceManager.IsInstalled()
            ? "Windows Service: Installed"
            : "Windows Service: Not installed");
        AppendServiceLogTail();
    }
/// <summary>
/// An installed service's state takes precedence, and otherwise the in-process controller is asked.
/// </summary>
bool IsServiceRunning()=>_windowsServiceManager.IsInstalled()?_windowsServiceManager.IsRunning():_serviceController.IsRunning;
/// <summary>
/// Running means the process is up and the port answers. A service that is up but not yet listening
/// counts as stopped, so Start stays enabled.
/// </summary>
bool IsStreamRunning(){ int port=_currentSettings?.RtspPort??8554; return IsServiceRunning() && _serviceController.IsRtspReachable(port); }
void WaitForRtspListener(int port, TimeSpan timeout)
{
    var deadline = DateTime.UtcNow.Add(timeout);
    // The form takes no input while DoEvents pumps, so a click on Start or Settings, or closing the
    // form, cannot run in the middle of this start.
    Enabled = false;
    try
    {
        while (DateTime.UtcNow < deadline)
        {
            if (_serviceController.IsRtspReachable(port))
            {
                AppendLog($"RTSP listener is ready on 127.0.0.1:{port}.");
                return;
            }

            // DoEvents keeps the form painting during the blocking wait. At 250 ms per poll, the
            // 15-second timeout used by StartStreaming allows about 60 reachability checks before
            // giving up.
            Application.DoEvents();
            System.Threading.Thread.Sleep(250);
        }
    }
    finally
    {
        Enabled = true;
    }

    // Shows the service's own log before the timeout error so its reason is visible.
    AppendServiceLogTail();
    throw new TimeoutException($"Windows Service started, but the RTSP listener did not become ready on 127.0.0.1:{port}.");
}
/// <summary>
/// Start depends on this throw to refuse starting when no settings were loaded.
/// </summary>
StreamSettings ReadSettings(){ if(_currentSettings==null)throw new InvalidOperationException(_text["NoScreen"]);return _currentSettings; }
void LoadSavedServiceSettings()
{
    // On failure _currentSettings keeps its old value, which is null on first load, so Start and
    // Settings then report NoScreen.
    try { _currentSettings = new StreamSettingsStore().LoadOrDefault(); }
    catch (Exception ex) { AppendLog("Could not load saved service settings: " + ex.Message); ShowPreviewMessage(_text["PreviewUnavailable"] + "\r\n" + ex.Message); }
}

/// <summary>
/// Installs only when the service is missing, using the running executable. A path that does not
/// exist on disk stops the start.
/// </summary>
void EnsureWindowsServiceInstalled()
{
    string executablePath = Environment.ProcessPath
        ?? throw new InvalidOperationException("Unable to resolve NordeVex.exe path for Windows Service.");
    if (!File.Exists(executablePath))
        throw new InvalidOperationException("Unable to resolve NordeVex.exe path for Windows Service.");
    if (_windowsServiceManager.IsInstalled()) { AppendLog("Windows Service is already installed."); return; }
    AppendLog("Installing Windows Service automatically...");
    AppendLog(_windowsServiceManager.Install(executablePath));
}
void UpdateRtspUrl(){ var port=_currentSettings?.RtspPort??8554; _rtspUrlText.Text=$"rtsp://{_localIp}:{port}/live"; }
void UpdateServiceSummary(bool running){_serviceValue.Text=running?_text["Running"]:_text["Stopped"];_serviceValue.ForeColor=running?Color.FromArgb(32,116,92):Color.FromArgb(115,41,41);}
/// <summary>
/// One frame is captured right away, at least 480 pixels wide, so the box is not blank while it
/// waits for FrameReady. A failed first frame shows a message, but the continuous preview is still
/// started.
/// </summary>
void StartPreviewForCurrentDisplay(){ var display=_currentSettings?.Display; if(display==null){ShowPreviewMessage(_text["NoScreen"]);return;} try{UpdatePreview(_screenCapture.CaptureFrame(display,Math.Max(480,_previewBox.Width)));}catch(Exception ex){ShowPreviewMessage(_text["PreviewUnavailable"]+"\r\n"+ex.Message);} _screenCapture.StartPreview(display);AppendLog($"Preview started for {display}."); }
/// <summary>
/// Marshals to the UI thread with BeginInvoke. A bitmap that arrives after disposal is freed at
/// once. The old image is disposed only after the box has switched, so the box never paints a
/// disposed image.
/// </summary>
void UpdatePreview(Bitmap bitmap){ if(IsDisposed){bitmap.Dispose();return;} if(InvokeRequired){BeginInvoke(new Action(() => UpdatePreview(bitmap)));return;} var old=_previewBox.Image;_previewBox.Image=bitmap;old?.Dispose(); }
/// <summary>
/// Draws at least 480 by 270 pixels and hands the bitmap to UpdatePreview, which owns it from then
/// on.
/// </summary>
void ShowPreviewMessage(string message){ int w=Math.Max(480,_previewBox.Width),h=Math.Max(270,_previewBox.Height);var bitmap=new Bitmap(w,h);using var g=Graphics.FromImage(bitmap);g.Clear(Color.FromArgb(20,24,28));using var font=new Font("Segoe UI",13);using var brush=new SolidBrush(Color.FromArgb(230,235,240));var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};g.DrawString(message,font,brush,new RectangleF(0,0,w,h),format);UpdatePreview(bitmap); }
void AppendServiceLogTail()
{
    var log=_serviceController.ReadRecentLog();
    if(!string.IsNullOrWhiteSpace(log))
    {
        // Replaces the whole log text, so earlier local lines are dropped. Moving the caret to the
        // end then scrolls to the newest line.
        _logText.Text=log+Environment.NewLine;
        _logText.SelectionStart=_logText.TextLength;
        _logText.ScrollToCaret();
    }
}
/// <summary>
/// Only the four known status keys are translated. Any other string is shown as it is, and a
/// non-blank log text is also appended.
/// </summary>
void SetStatus(string status,Color color,string? log=null){_statusValue.Text=status switch{"Running"=>_text["Running"],"Stopped"=>_text["Stopped"],"Starting"=>_text["Starting"],"Error"=>_text["Error"],_=>status};_statusValue.ForeColor=color;if(!string.IsNullOrWhiteSpace(log))AppendLog(log);}
/// <summary>
/// Marshals to the UI thread so capture callbacks can log. Each line is stamped with local time as
/// HH:mm:ss.
/// </summary>
void AppendLog(string message){ if(InvokeRequired){BeginInvoke(new Action(() => AppendLog(message)));return;} _logText.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}"); }
/// <summary>
/// Sets the text direction first, then re-translates every tagged control. After that the license
/// label and buttons are refreshed, which may lock the interface again.
/// </summary>
void ApplyLanguage()
{
    Text = _text["AppTitle"];
    RightToLeft = _text.IsArabic ? RightToLeft.Yes : RightToLeft.No;
    RightToLeftLayout = _text.IsArabic;
    ApplyLanguageToControls(Controls);

    _settingsButton.Text = "⚙ " + _text["Settings"];
    _licenseButton.Text = _licenseManager.GetStatus().IsActivated
        ? _text["LicenseButton"]
        : _text["Activate"];
    RefreshLicenseUi();
    UpdateServiceSummary(IsStreamRunning());
}
void ApplyLanguageToControls(Control.ControlCollection controls)
{
    foreach (Control control in controls)
    {
        // Two tags build composite text, and every other Tag is used directly as a lookup key.
        if (control.Tag is string key)
            control.Text = key == "CompanyInfo"
                ? $"{_text["PoweredBy"]}{Environment.NewLine}{_text["Phone"]}{Environment.NewLine}{_text["Email"]}"
                : key == "SettingsButton" ? "⚙ " + _text["Settings"]
                : _text[key];

        if (control.HasChildren)
            ApplyLanguageToControls(control.Controls);
    }
}
/// <summary>
/// Leaves only the license button enabled. The service is not touched here, so callers that need it
/// gone call LicenseEnforcer first.
/// </summary>
void LockExpiredInterface(bool showNotice)
{
    _startButton.Enabled = false;
    _stopButton.Enabled = false;
    _testButton.Enabled = false;
    _settingsButton.Enabled = false;
    _licenseButton.Enabled = true;
    SetStatus("Error", Color.FromArgb(150, 55, 35), _text["Locked"]);

    if (showNotice)
        TrialExpiredNotifier.Show(_text);
}
Label CreateTitleLabel(string text,string tag)=>new(){Text=text,Tag=tag,AutoSize=false,Height=34,Dock=DockStyle.Top,Font=new Font("Segoe UI Semibold",16),ForeColor=Color.FromArgb(26,32,38)};
Label CreateSubtitleLabel(string text,string tag)=>new(){Text=text,Tag=tag,AutoSize=false,Height=54,Dock=DockStyle.Top,Font=new Font("Segoe UI",9),ForeColor=Color.FromArgb(92,72,126)};
Label CreateSmallLabel(string key)=>new(){Text=_text[key],Tag=key,AutoSize=false,Height=28,Dock=DockStyle.Top,Padding=new Padding(0,7,0,0),ForeColor=Color.FromArgb(70,62,84)};
static void StyleButton(Button button,Color backColor,Color foreColor,int width){button.Width=width;button.Height=34;button.FlatStyle=FlatStyle.Flat;button.BackColor=backColor;button.ForeColor=foreColor;button.FlatAppearance.BorderSize=0;button.Margin=new Padding(0,0,8,8);}
/// <summary>
/// DrawRectangle paints one pixel past the width and height, so shrinking by one keeps the right
/// and bottom edges inside the client area.
/// </summary>
static void DrawPanelBorder(Graphics graphics,Rectangle bounds){bounds.Width-=1;bounds.Height-=1;using var pen=new Pen(Color.FromArgb(219,207,238));graphics.DrawRectangle(pen,bounds);}
}
}
