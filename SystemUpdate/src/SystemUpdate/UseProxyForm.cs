using System;
using System.Drawing;
using System.Windows.Forms;

namespace SystemUpdate
{
    public class UseProxyForm : Form
    {
        private CheckBox useProxyCheckBox = new CheckBox();
        private TextBox proxyAddressTextBox = new TextBox();
        private CheckBox authenticationCheckBox = new CheckBox();
        private TextBox userTextBox = new TextBox();
        private TextBox passwordTextBox = new TextBox();
        private Button okButton = new Button();
        private Button cancelButton = new Button();

        public UseProxyForm()
        {
            Text = "Proxy";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(330, 190);

            AddControl(useProxyCheckBox, "Use proxy", 10, 10, 300);
            AddControl(new Label(), "Address:", 10, 40, 80);
            AddControl(proxyAddressTextBox, "", 90, 37, 230);
            AddControl(authenticationCheckBox, "Authentication is required", 10, 70, 300);
            AddControl(new Label(), "User:", 10, 100, 80);
            AddControl(userTextBox, "", 90, 97, 230);
            AddControl(new Label(), "Password:", 10, 130, 80);
            AddControl(passwordTextBox, "", 90, 127, 230);
            passwordTextBox.PasswordChar = '*';
            AddControl(okButton, "OK", 160, 158, 75);
            AddControl(cancelButton, "Cancel", 245, 158, 75);

            okButton.DialogResult = DialogResult.OK;
            cancelButton.DialogResult = DialogResult.Cancel;
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private void AddControl(Control control, string text, int x, int y, int width)
        {
            control.Text = text;
            control.Location = new Point(x, y);
            control.Width = width;
            Controls.Add(control);
        }

        public bool UseProxy
        {
            get { return useProxyCheckBox.Checked; }
            set { useProxyCheckBox.Checked = value; }
        }

        public string ProxyAddress
        {
            get { return proxyAddressTextBox.Text; }
            set { proxyAddressTextBox.Text = value; }
        }

        public bool ProxyAuthenticationIsRequried
        {
            get { return authenticationCheckBox.Checked; }
            set { authenticationCheckBox.Checked = value; }
        }

        public string ProxyUser
        {
            get { return userTextBox.Text; }
            set { userTextBox.Text = value; }
        }

        public string ProxyPassword
        {
            get { return passwordTextBox.Text; }
            set { passwordTextBox.Text = value; }
        }
    }
}
