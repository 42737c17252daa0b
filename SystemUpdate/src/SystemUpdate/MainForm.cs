using System;
using System.Drawing;
using System.Windows.Forms;

namespace SystemUpdate
{
    public class MainForm : Form
    {
        private UpdateSettings settings = UpdateSettings.ReadSetting();
        private DownloadFrom download;

        private RadioButton httpRadioButton = new RadioButton();
        private RadioButton ftpRadioButton = new RadioButton();
        private RadioButton usbRadioButton = new RadioButton();
        private TextBox serverTextBox = new TextBox();
        private TextBox fileTextBox = new TextBox();
        private CheckBox authenticationCheckBox = new CheckBox();
        private TextBox userTextBox = new TextBox();
        private TextBox passwordTextBox = new TextBox();
        private Button proxyButton = new Button();
        private Button updateButton = new Button();
        private Button cancelButton = new Button();
        private ProgressBar progressBar = new ProgressBar();
        private Label[] stepLabels = { new Label(), new Label(), new Label(), new Label() };
        private Label messageLabel = new Label();

        public MainForm()
        {
            Text = "System update";
            ClientSize = new Size(430, 400);

            AddControl(httpRadioButton, "HTTP", 10, 10, 70, "DownloadFromHTTP");
            AddControl(ftpRadioButton, "FTP", 90, 10, 70, "DownloadFromFTP");
            AddControl(usbRadioButton, "USB", 170, 10, 70, "DownloadFromUSB");
            AddControl(new Label(), "Server:", 10, 43, 80, null);
            AddControl(serverTextBox, "", 90, 40, 330, "SourceServer");
            AddControl(new Label(), "File:", 10, 73, 80, null);
            AddControl(fileTextBox, "", 90, 70, 330, "SourceFile");
            AddControl(authenticationCheckBox, "Authentication is required", 10, 100, 300, "SourceAuthenticationIsRequried");
            AddControl(new Label(), "User:", 10, 133, 80, null);
            AddControl(userTextBox, "", 90, 130, 330, "SourceUser");
            AddControl(new Label(), "Password:", 10, 163, 80, null);
            AddControl(passwordTextBox, "", 90, 160, 330, "SourcePassword");
            passwordTextBox.PasswordChar = '*';
            AddControl(proxyButton, "Proxy...", 10, 195, 90, null);
            AddControl(updateButton, "Update", 240, 195, 85, null);
            AddControl(cancelButton, "Cancel", 335, 195, 85, null);
            AddControl(progressBar, "", 10, 230, 410, null);
            for (int i = 0; i < stepLabels.Length; i++)
            {
                AddControl(stepLabels[i], "", 10, 260 + i * 25, 410, null);
            }
            AddControl(messageLabel, "", 10, 360, 410, null);
            messageLabel.Height = 35;

            proxyButton.Click += delegate { new DownloadFromHTTP { Settings = settings }.SetupProxy(); };
            updateButton.Click += UpdateClick;
            cancelButton.Click += delegate { if (download != null) download.CancelDownloading(); };
        }

        private void AddControl(Control control, string text, int x, int y, int width, string settingName)
        {
            control.Text = text;
            control.Location = new Point(x, y);
            control.Width = width;
            Controls.Add(control);
            if (settingName != null)
            {
                string property = control is TextBox ? "Text" : "Checked";
                control.DataBindings.Add(property, settings, settingName, false, DataSourceUpdateMode.OnPropertyChanged);
            }
        }

        private void UpdateClick(object sender, EventArgs e)
        {
            settings.SaveSettings();
            if (settings.DownloadFromHTTP)
                download = new DownloadFromHTTP();
            else if (settings.DownloadFromFTP)
                download = new DownloadFromFTP();
            else
                download = new DownloadFromUSB();
            download.Settings = settings;
            download.OnProgressChangedEvent += OnProgressChanged;

            foreach (Label label in stepLabels)
            {
                label.Text = "";
            }
            progressBar.Value = 0;
            try
            {
                download.CheckConnection();
            }
            catch (Exception ex)
            {
                messageLabel.Text = ex.Message;
                return;
            }
            messageLabel.Text = "";
            updateButton.Enabled = false;
            download.Download();
        }

        // Raised on the download thread.
        private void OnProgressChanged(object sender, ProgressEventArgs e)
        {
            BeginInvoke(new EventHandler<ProgressEventArgs>(ShowProgress), sender, e);
        }

        private void ShowProgress(object sender, ProgressEventArgs e)
        {
            progressBar.Value = e.Progress;
            if (e.Step < StepNum.Finish)
            {
                stepLabels[(int)e.Step].Text = e.Message;
            }
            else
            {
                messageLabel.Text = e.Message;
                updateButton.Enabled = true;
            }
        }
    }
}
