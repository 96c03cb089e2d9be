/*
 * Routes the process by command-line flag to service install, service removal, a licence check,
 * the Windows service host, a headless stream runner or the desktop UI, and defines the settings
 * dialog. The dialog's constructor stores the current language and settings as its results, builds
 * the controls, then fills them. Save replaces those results from the controls, while the install
 * and remove buttons call delegates supplied by the caller and show either the returned text or
 * the exception message.
 */
using System.Drawing;
using System.ServiceProcess;
using System.Windows.Forms;

namespace StreamCam;

internal static partial class Program
{
    /// <summary>
    /// Flags are tested in a fixed order and only the first match runs, so passing both
    /// --install-service and --headless installs the service; matching ignores case, and with no
    /// recognised flag the desktop starts. ApplicationConfiguration.Initialize is called in the
    /// install, uninstall, licence-check and headless branches but not in the --service branch,
    /// which hands the process to ServiceBase.Run.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Any(static arg => string.Equals(arg, "--install-service", StringComparison.OrdinalIgnoreCase)))
        {
            ApplicationConfiguration.Initialize();
            InstallAndStartWindowsService();
        }
        else if (args.Any(static arg => string.Equals(arg, "--uninstall-service", StringComparison.OrdinalIgnoreCase)))
        {
            ApplicationConfiguration.Initialize();
            UninstallWindowsService();
        }
        else if (args.Any(static arg => string.Equals(arg, "--license-check", StringComparison.OrdinalIgnoreCase)))
        {
            ApplicationConfiguration.Initialize();
            var licenses = new StreamCam.Services.Licensing.AppLicenseManager();
            // The licence check returns silently unless the status counts as expired; only then is
            // the service stopped and removed, the notice shown and the licence dialog opened
            // modally.
            if (!StreamCam.Services.Licensing.TrialExpiredNotifier.IsExpired(licenses.GetStatus()))
            {
                return;
            }

            StreamCam.Services.Licensing.LicenseEnforcer.StopAndRemoveService();
            var text = new StreamCam.Services.Localization.AppText(new StreamCam.Services.AppPreferences().LoadLanguage());
            StreamCam.Services.Licensing.TrialExpiredNotifier.Show(text);
            using var dialog = new LicenseDialog(licenses, text);
            dialog.ShowDialog();
        }
        else if (args.Any(static arg => string.Equals(arg, "--service", StringComparison.OrdinalIgnoreCase)))
        {
            ServiceBase.Run(new StreamCam.Services.WindowsService.StreamCamWindowsService());
        }
        else if (args.Any(static arg => string.Equals(arg, "--headless", StringComparison.OrdinalIgnoreCase)))
        {
            ApplicationConfiguration.Initialize();
            var headlessLicenses = new StreamCam.Services.Licensing.AppLicenseManager();
            // An expired trial in headless mode stops streaming processes and sets exit code 2
            // instead of running; otherwise the runner's own return value becomes the exit code.
            if (StreamCam.Services.Licensing.TrialExpiredNotifier.IsExpired(headlessLicenses.GetStatus()))
            {
                StreamCam.Services.Licensing.LicenseEnforcer.StopStreamingProcesses();
                Environment.ExitCode = 2;
            }
            else
            {
                using var runner = new StreamCam.Services.HeadlessStreamRunner();
                Environment.ExitCode = runner.Run();
            }
        }
        else
        {
            StartDesktop();
        }
    }

    /// <summary>
    /// Installs only when the licence status allows use and the running executable's path is known
    /// and exists on disk; any exception raised along the way is swallowed.
    /// </summary>
    private static void InstallAndStartWindowsService()
    {
        try
        {
            var licenses = new StreamCam.Services.Licensing.AppLicenseManager();
            if (!licenses.GetStatus().CanUseApplication)
            {
                return;
            }

            // Loading then saving writes the loaded or default settings back through the store
            // before the service is installed.
            var store = new StreamCam.Services.StreamSettingsStore();
            var settings = store.LoadOrDefault();
            store.Save(settings);

            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath) || !System.IO.File.Exists(exePath))
            {
                return;
            }

            var service = new StreamCam.Services.WindowsService.WindowsServiceManager();
            service.Install(exePath);
            // An instance that is already running is stopped and given a 750 ms pause before
            // Start, so the service ends up freshly started either way.
            if (service.IsRunning())
            {
                service.Stop();
                Thread.Sleep(750);
            }

            service.Start();
        }
        catch
        {
            // Installer diagnostics are best effort and should not interrupt setup.
        }
    }

    /// <summary>
    /// Removal is attempted only when the service is reported as installed, and exceptions are
    /// swallowed as in installation.
    /// </summary>
    private static void UninstallWindowsService()
    {
        try
        {
            var service = new StreamCam.Services.WindowsService.WindowsServiceManager();
            if (service.IsInstalled())
            {
                service.Uninstall();
            }
        }
        catch
        {
            // Installer diagnostics are best effort and should not interrupt setup.
        }
    }
}

/// <summary>
/// Modal settings dialog whose results are read through SelectedLanguage and SelectedSettings; when
/// canEdit is false every input plus Save, Install and Remove is disabled, leaving only Cancel
/// active.
/// </summary>
public sealed class SettingsForm : Form
{
    private readonly Services.Localization.AppText _text;
    private readonly string _localIp;
    private readonly bool _canEdit;
    private readonly bool _serviceRunning;
    /// <summary>
    /// Receives the settings read from the controls at click time and returns a message that
    /// RunServiceAction displays; _removeService works the same way without arguments.
    /// </summary>
    private readonly Func<Models.StreamSettings, string> _installService;
    private readonly Func<string> _removeService;
    private readonly ComboBox _languageCombo = new();
    private readonly ComboBox _displayCombo = new();
    private readonly ComboBox _resolutionCombo = new();
    private readonly ComboBox _fpsCombo = new();
    private readonly NumericUpDown _bitrateInput = new();
    private readonly NumericUpDown _portInput = new();
    private readonly TextBox _onvifStatusValue = new();
    private readonly TextBox _onvifDeviceUrlValue = new();
    private readonly TextBox _onvifDiscoveryValue = new();
    private readonly TextBox _onvifHttpPortValue = new();
    private readonly TextBox _onvifRtspUrlValue = new();

    public SettingsForm(
        Services.Localization.AppText text,
        Models.StreamSettings currentSettings,
        string localIp,
        bool canEdit,
        bool serviceRunning,
        Func<Models.StreamSettings, string> installService,
        Func<string> removeService)
    {
        _text = text;
        _localIp = localIp;
        _canEdit = canEdit;
        _serviceRunning = serviceRunning;
        _installService = installService;
        _removeService = removeService;
        // The results start as the incoming values, so a cancelled or closed dialog hands back the
        // originals unchanged.
        SelectedLanguage = text.Language;
        SelectedSettings = currentSettings;
        // InitializeComponent must run before LoadValues, since LoadValues clamps against the
        // numeric ranges that StyleNumber sets and selects a language item that
        // InitializeComponent adds.
        InitializeComponent();
        LoadValues(currentSettings);
    }

    public Models.AppLanguage SelectedLanguage { get; private set; }

    public Models.StreamSettings SelectedSettings { get; private set; }

    /// <summary>
    /// Builds a scrollable single-column table of captions and inputs, read-only info rows and the
    /// service buttons, then a bottom footer. The footer flows right to left, so Save, added first,
    /// sits at the far right with Cancel to its left. Save maps language index 1 to Arabic and
    /// anything else to English, and the install button reads settings only when clicked, so a
    /// failed read surfaces through RunServiceAction as a warning box.
    /// </summary>
    private void InitializeComponent()
    {
        Text = _text["Settings"];
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(620, 720);
        MinimumSize = new Size(520, 560);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(248, 246, 252);
        RightToLeft = _text.IsArabic ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = _text.IsArabic;
        var icon = Services.AppBranding.LoadIcon();
        if (icon is not null)
        {
            Icon = icon;
        }

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(18),
            BackColor = BackColor
        };
        Controls.Add(content);

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            BackColor = BackColor
        };
        content.Controls.Add(table);

        table.Controls.Add(CreateSectionTitle(_text["StreamSettings"]));
        table.Controls.Add(CreateCaption("Language"));
        _languageCombo.Items.AddRange(["English", "العربية"]);
        table.Controls.Add(StyleCombo(_languageCombo));
        table.Controls.Add(CreateCaption("Screen"));
        table.Controls.Add(StyleCombo(_displayCombo));
        table.Controls.Add(CreateCaption("Resolution"));
        table.Controls.Add(StyleCombo(_resolutionCombo));
        table.Controls.Add(CreateCaption("Fps"));
        table.Controls.Add(StyleCombo(_fpsCombo));
        table.Controls.Add(CreateCaption("Bitrate"));
        table.Controls.Add(StyleNumber(_bitrateInput, 300, 50_000, 4_500));
        table.Controls.Add(CreateCaption("RtspPort"));
        table.Controls.Add(StyleNumber(_portInput, 1, 9554, 554));
        table.Controls.Add(CreateSpacer());

        table.Controls.Add(CreateSectionTitle(_text["OnvifInfo"]));
        table.Controls.Add(CreateInfoRow("Status", _onvifStatusValue));
        table.Controls.Add(CreateInfoRow("DeviceUrl", _onvifDeviceUrlValue));
        table.Controls.Add(CreateInfoRow("Discovery", _onvifDiscoveryValue));
        table.Controls.Add(CreateInfoRow("HttpPort", _onvifHttpPortValue));
        table.Controls.Add(CreateInfoRow("RtspUrl", _onvifRtspUrlValue));
        table.Controls.Add(CreateSpacer());

        table.Controls.Add(CreateSectionTitle(_text["ServiceControls"]));
        var serviceActions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 46,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        var install = CreateButton(_text["InstallWinSvc"], Color.FromArgb(112, 33, 210), 190);
        var remove = CreateButton(_text["RemoveWinSvc"], Color.FromArgb(115, 41, 41), 190);
        install.Enabled = _canEdit;
        remove.Enabled = _canEdit;
        install.Click += (_, _) => RunServiceAction(() => _installService(ReadSettings()));
        remove.Click += (_, _) => RunServiceAction(_removeService);
        serviceActions.Controls.Add(install);
        serviceActions.Controls.Add(remove);
        table.Controls.Add(serviceActions);
        table.Controls.Add(CreateSpacer());

        table.Controls.Add(CreateSectionTitle(_text["AboutProduct"]));
        table.Controls.Add(CreatePlainInfo(_text["PoweredBy"]));
        table.Controls.Add(CreatePlainInfo(_text["Phone"]));
        table.Controls.Add(CreatePlainInfo(_text["Email"]));

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 62,
            Padding = new Padding(18, 10, 18, 12),
            FlowDirection = FlowDirection.RightToLeft,
            BackColor = Color.White
        };
        Controls.Add(footer);

        var save = CreateButton(_text["Save"], Color.FromArgb(112, 33, 210), 110);
        save.Enabled = _canEdit;
        save.Click += (_, _) =>
        {
            SelectedLanguage = _languageCombo.SelectedIndex == 1 ? Models.AppLanguage.Arabic : Models.AppLanguage.English;
            SelectedSettings = ReadSettings();
            DialogResult = DialogResult.OK;
            Close();
        };
        footer.Controls.Add(save);

        var cancel = CreateButton(_text["Cancel"], Color.FromArgb(82, 73, 96), 110);
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        footer.Controls.Add(cancel);

        if (!_canEdit)
        {
            SetInputsEnabled(false);
        }
    }

    /// <summary>
    /// Fills the choice lists and selects the current values with fallbacks: the display is matched
    /// by device name ignoring case, else the first display is chosen, and an unmatched resolution
    /// falls back to the first entry, the native option.
    /// </summary>
    private void LoadValues(Models.StreamSettings currentSettings)
    {
        _languageCombo.SelectedIndex = _text.Language == Models.AppLanguage.Arabic ? 1 : 0;
        _resolutionCombo.Items.AddRange(
        [
            new Models.SizeOption { Label = _text["NativeResolution"] },
            new Models.SizeOption { Label = "1920x1080", Width = 1920, Height = 1080 },
            new Models.SizeOption { Label = "1280x720", Width = 1280, Height = 720 }
        ]);
        _fpsCombo.Items.AddRange([5, 10, 15, 25, 30]);

        foreach (var display in Services.ScreenCapture.GetDisplays())
        {
            _displayCombo.Items.Add(display);
        }

        SelectComboItem(_displayCombo, item => item is Models.DisplayInfo display &&
            string.Equals(display.DeviceName, currentSettings.Display.DeviceName, StringComparison.OrdinalIgnoreCase));
        if (_displayCombo.SelectedIndex < 0 && _displayCombo.Items.Count > 0)
        {
            _displayCombo.SelectedIndex = 0;
        }

        SelectComboItem(_resolutionCombo, item => item is Models.SizeOption option &&
            option.Width == currentSettings.Resolution.Width &&
            option.Height == currentSettings.Resolution.Height);
        if (_resolutionCombo.SelectedIndex < 0)
        {
            _resolutionCombo.SelectedIndex = 0;
        }

        // SelectedItem matches by value equality, so a saved 30 selects the listed 30, while a
        // value outside the list such as 20 leaves the index at -1 and falls back to 15.
        _fpsCombo.SelectedItem = currentSettings.Fps;
        if (_fpsCombo.SelectedIndex < 0)
        {
            _fpsCombo.SelectedItem = 15;
        }

        // Clamping keeps NumericUpDown.Value inside the range set earlier, because an out-of-range
        // assignment throws; a stored bitrate of 60000 becomes 50000 and a port of 0 becomes 1.
        _bitrateInput.Value = Math.Clamp(currentSettings.BitrateKbps, (int)_bitrateInput.Minimum, (int)_bitrateInput.Maximum);
        _portInput.Value = Math.Clamp(currentSettings.RtspPort, (int)_portInput.Minimum, (int)_portInput.Maximum);

        // The RTSP URL uses the clamped port and the same "live" path that ReadSettings writes,
        // and every ONVIF field except status stays empty when the service is not running.
        var rtsp = $"rtsp://{_localIp}:{(int)_portInput.Value}/live";
        _onvifStatusValue.Text = _serviceRunning ? _text["Running"] : _text["Stopped"];
        _onvifDeviceUrlValue.Text = _serviceRunning ? "http://" + _localIp + ":" + Services.OnvifServer.HttpPort + "/onvif/device_service" : string.Empty;
        _onvifDiscoveryValue.Text = _serviceRunning ? "UDP " + Services.OnvifServer.DiscoveryPort : string.Empty;
        _onvifHttpPortValue.Text = _serviceRunning ? Services.OnvifServer.HttpPort.ToString() : string.Empty;
        _onvifRtspUrlValue.Text = _serviceRunning ? rtsp : string.Empty;
    }

    /// <summary>
    /// Each missing selection throws InvalidOperationException carrying a localized text, which
    /// RunServiceAction shows as a warning when the read happens during an install click.
    /// </summary>
    private Models.StreamSettings ReadSettings()
    {
        if (_displayCombo.SelectedItem is not Models.DisplayInfo display)
        {
            throw new InvalidOperationException(_text["NoScreen"]);
        }

        if (_resolutionCombo.SelectedItem is not Models.SizeOption resolution)
        {
            throw new InvalidOperationException(_text["Resolution"]);
        }

        if (_fpsCombo.SelectedItem is not int fps)
        {
            throw new InvalidOperationException(_text["Fps"]);
        }

        return new Models.StreamSettings
        {
            Display = display,
            Resolution = resolution,
            Fps = fps,
            BitrateKbps = (int)_bitrateInput.Value,
            RtspPort = (int)_portInput.Value,
            RtspPath = "live"
        };
    }

    /// <summary>
    /// The action's returned text appears in an information box; any exception's message appears in
    /// a warning box instead, and the dialog stays open in both cases.
    /// </summary>
    private void RunServiceAction(Func<string> action)
    {
        try
        {
            MessageBox.Show(this, action(), _text["Settings"], MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, _text["Error"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void SetInputsEnabled(bool enabled)
    {
        _languageCombo.Enabled = enabled;
        _displayCombo.Enabled = enabled;
        _resolutionCombo.Enabled = enabled;
        _fpsCombo.Enabled = enabled;
        _bitrateInput.Enabled = enabled;
        _portInput.Enabled = enabled;
    }

    private Label CreateSectionTitle(string text)
        { return new Label
        {
            Text = text,
            Dock = DockStyle.Top,
            Height = 38,
            Padding = new Padding(0, 9, 0, 0),
            Font = new Font("Segoe UI Semibold", 12F),
            ForeColor = Color.FromArgb(45, 25, 86)
        };
    }

    private Label CreateCaption(string key)
    {
        return new Label
        {
            Text = _text[key],
            Dock = DockStyle.Top,
            Height = 27,
            Padding = new Padding(0, 8, 0, 0),
            ForeColor = Color.FromArgb(70, 62, 84)
        };
    }

    /// <summary>
    /// Two-column row with a fixed 145-pixel caption column and a value column taking the remaining
    /// width.
    /// </summary>
    private Control CreateInfoRow(string labelKey, TextBox value)
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 34,
            ColumnCount = 2,
            BackColor = BackColor
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(CreateCaption(labelKey), 0, 0);
        row.Controls.Add(StyleInfoTextBox(value), 1, 0);
        return row;
    }

    private static Label CreatePlainInfo(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Top,
            Height = 28,
            ForeColor = Color.FromArgb(62, 50, 78)
        };
    }

    private static Control CreateSpacer()
        { return new Panel { Dock = DockStyle.Top, Height = 10 }; }
    private static ComboBox StyleCombo(ComboBox comboBox)
    {
        comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        comboBox.Dock = DockStyle.Top;
        comboBox.Height = 32;
        return comboBox;
    }

    /// <summary>
    /// Minimum and Maximum are set before Value so the default lies inside the new range when it is
    /// assigned.
    /// </summary>
    private static NumericUpDown StyleNumber(NumericUpDown input, int minimum, int maximum, int value)
    {
        input.Minimum = minimum;
        input.Maximum = maximum;
        input.Value = value;
        input.Dock = DockStyle.Top;
        input.Height = 32;
        input.ThousandsSeparator = true;
        return input;
    }

    private static TextBox StyleInfoTextBox(TextBox textBox)
    {
        textBox.ReadOnly = true;
        textBox.Dock = DockStyle.Top;
        textBox.Height = 30;
        textBox.BorderStyle = BorderStyle.FixedSingle;
        textBox.BackColor = Color.White;
        return textBox;
    }

    private static Button CreateButton(string text, Color backColor, int width)
    {
        return new Button
        {
            Text = text,
            Width = width,
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            BackColor = backColor,
            ForeColor = Color.White,
            Margin = new Padding(0, 0, 10, 0)
        };
    }

    /// <summary>
    /// Selects the first non-null item the predicate accepts and leaves the current selection
    /// untouched when none matches, which is why callers check SelectedIndex afterwards.
    /// </summary>
    private static void SelectComboItem(ComboBox comboBox, Func<object?, bool> predicate)
    {
        for (var i = 0; i < comboBox.Items.Count; i++)
        {
            var item = comboBox.Items[i];
            if (item is not null && predicate(item))
            {
                comboBox.SelectedIndex = i;
                return;
            }
        }
    }
}
