/*
 * Shows a modal activation window that reports the license manager's status, displays a read-only
 * machine code and accepts an activation key. The constructor builds the controls, then calls
 * RefreshStatus to fill the machine code, the status message and the Continue button from the
 * manager's current status. Activate, Continue and Exit each set CanContinue and a DialogResult
 * before closing. A failed activation instead leaves the dialog open and reloads the status.
 */
using System.Drawing;
using System.Windows.Forms;
using StreamCam.Models;
using StreamCam.Services;
using StreamCam.Services.Licensing;
using StreamCam.Services.Localization;

namespace StreamCam {
    public sealed class LicenseDialog : Form {
        private readonly AppLicenseManager _licenseManager;
        private readonly AppText _text;
        private readonly TextBox _machineCodeText = new TextBox();
        private readonly TextBox _activationKeyText = new TextBox();
        private readonly Label _messageLabel = new Label();
        private readonly Button _continueButton = new Button();

        public LicenseDialog(AppLicenseManager licenseManager, AppText text = null) {
            _licenseManager = licenseManager;
            // When no text is passed, the language is read from stored preferences.
            _text = text ?? new AppText(new AppPreferences().LoadLanguage());
            InitializeComponent();
            // This must run after InitializeComponent because it writes into the built controls
            // and replaces the Continue button's initial caption.
            RefreshStatus();
        }

        public bool CanContinue {
            get { return _canContinue; }
        }
        /// <summary>
        /// Starts false. Continue and a successful activation set it true, and Exit sets it false.
        /// </summary>
        private bool _canContinue;

        private void InitializeComponent() {
            Text = _text.IsArabic ? "تفعيل EasyVision" : "EasyVision Activation";
            RightToLeft = _text.IsArabic ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = _text.IsArabic;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 330);
            Font = new Font("Segoe UI", 10f);
            BackColor = Color.White;
            Icon appIcon = AppBranding.LoadIcon();
            if (appIcon != null) {
                Icon = appIcon;
            }

            TableLayoutPanel root = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 9,
                Padding = new Padding(18),
                BackColor = Color.White
            };
            Controls.Add(root);

            root.Controls.Add(new Label {
                Text = _text.IsArabic ? "تفعيل البرنامج" : "Activation",
                Font = new Font("Segoe UI Semibold", 16f),
                AutoSize = false,
                Height = 42,
                Dock = DockStyle.Top
            });

            _messageLabel.AutoSize = false;
            _messageLabel.Height = 42;
            _messageLabel.Dock = DockStyle.Top;
            _messageLabel.ForeColor = Color.FromArgb(70, 78, 88);
            root.Controls.Add(_messageLabel);

            root.Controls.Add(CreateLabel(_text.IsArabic ? "رمز الجهاز" : "Machine Code"));
            _machineCodeText.ReadOnly = true;
            _machineCodeText.Dock = DockStyle.Top;
            _machineCodeText.BorderStyle = BorderStyle.FixedSingle;
            root.Controls.Add(_machineCodeText);

            root.Controls.Add(CreateLabel(_text.IsArabic ? "مفتاح التفعيل" : "Activation Key"));
            _activationKeyText.Dock = DockStyle.Top;
            _activationKeyText.BorderStyle = BorderStyle.FixedSingle;
            _activationKeyText.CharacterCasing = CharacterCasing.Upper;
            root.Controls.Add(_activationKeyText);

            FlowLayoutPanel actions = new FlowLayoutPanel {
                Height = 48,
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 0, 0)
            };
            root.Controls.Add(actions);

            Button activateButton = CreateButton(_text.IsArabic ? "تفعيل" : "Activate", Color.FromArgb(96, 35, 188));
            activateButton.Click += (_, _) => ActivateLicense();
            actions.Controls.Add(activateButton);

            _continueButton.Text = _text.IsArabic ? "متابعة التجربة" : "Continue Trial";
            StyleButton(_continueButton, Color.FromArgb(55, 27, 115));
            _continueButton.Click += (_, _) => {
                _canContinue = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            actions.Controls.Add(_continueButton);

            Button exitButton = CreateButton(_text.IsArabic ? "خروج" : "Exit", Color.FromArgb(115, 41, 41));
            exitButton.Click += (_, _) => {
                _canContinue = false;
                DialogResult = DialogResult.Cancel;
                Close();
            };
            actions.Controls.Add(exitButton);
        }

        private void RefreshStatus() {
            LicenseStatus status = _licenseManager.GetStatus();
            _machineCodeText.Text = status.MachineCode;
            _messageLabel.Text = status.Message;
            // When the status does not allow use, Continue is disabled, so only Activate and Exit
            // remain.
            _continueButton.Enabled = status.CanUseApplication;
            _continueButton.Text = status.IsActivated
                ? (_text.IsArabic ? "متابعة" : "Continue")
                : (_text.IsArabic ? "متابعة التجربة" : "Continue Trial");
        }

        private void ActivateLicense() {
            string message;
            // The manager returns the message to show in both outcomes. On success it is shown as
            // information and the dialog closes with OK. On failure it is shown as a warning and
            // the dialog stays open.
            if (_licenseManager.Activate(_activationKeyText.Text, out message)) {
                _canContinue = true;
                MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Reloads the status so the message and the Continue button match the manager after
            // the failed attempt.
            RefreshStatus();
        }

        private static Label CreateLabel(string text) {
            return new Label {
                Text = text,
                AutoSize = false,
                Height = 30,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 8, 0, 0),
                ForeColor = Color.FromArgb(70, 78, 88)
            };
        }

        private static Button CreateButton(string text, Color backColor) {
            Button button = new Button { Text = text };
            StyleButton(button, backColor);
            return button;
        }

        /// <summary>
        /// CreateButton and the pre-built Continue button both use this, so all three action
        /// buttons share one size and flat style.
        /// </summary>
        private static void StyleButton(Button button, Color backColor) {
            button.Width = 118;
            button.Height = 34;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = backColor;
            button.ForeColor = Color.White;
            button.Margin = new Padding(8, 0, 0, 0);
        }
    }
}
