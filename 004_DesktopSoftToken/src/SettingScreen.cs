/*
 * Dialog for the proxy and server-time options kept in Settings.Default. The constructor copies
 * each stored value into its control. Save writes every control back, persists with
 * Settings.Default.Save() and closes, while Cancel, as the form's CancelButton, closes without
 * writing anything. Util.LoadURL reads the proxy values on each request, so a saved change applies
 * to the next download.
 */
using System;
using System.Windows.Forms;
using DesktopSoftToken.Properties;

namespace DesktopSoftToken
{
    public class SettingScreen : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        private CheckBox useProxyCheckBox;
        private Label proxyAddressLabel;
        private TextBox proxyAddressTextBox;
        private Label proxyPortLabel;
        private NumericUpDown proxyPortUpDown;
        private CheckBox byPassCheckBox;
        private CheckBox serverTimeCheckBox;
        private Button saveButton;
        private Button cancelButton;

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region DESIGNER
        private void InitializeComponent()
        {
            this.useProxyCheckBox = new System.Windows.Forms.CheckBox();
            this.proxyAddressLabel = new System.Windows.Forms.Label();
            this.proxyAddressTextBox = new System.Windows.Forms.TextBox();
            this.proxyPortLabel = new System.Windows.Forms.Label();
            this.proxyPortUpDown = new System.Windows.Forms.NumericUpDown();
            this.byPassCheckBox = new System.Windows.Forms.CheckBox();
            this.serverTimeCheckBox = new System.Windows.Forms.CheckBox();
            this.saveButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.proxyPortUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // useProxyCheckBox
            // 
            this.useProxyCheckBox.Location = new System.Drawing.Point(12, 12);
            this.useProxyCheckBox.Name = "useProxyCheckBox";
            this.useProxyCheckBox.Size = new System.Drawing.Size(260, 20);
            this.useProxyCheckBox.TabIndex = 0;
            this.useProxyCheckBox.Text = "Use a proxy server";
            // 
            // proxyAddressLabel
            // 
            this.proxyAddressLabel.Location = new System.Drawing.Point(12, 40);
            this.proxyAddressLabel.Name = "proxyAddressLabel";
            this.proxyAddressLabel.Size = new System.Drawing.Size(80, 20);
            this.proxyAddressLabel.Text = "Address:";
            // 
            // proxyAddressTextBox
            // 
            this.proxyAddressTextBox.Location = new System.Drawing.Point(92, 38);
            this.proxyAddressTextBox.Name = "proxyAddressTextBox";
            this.proxyAddressTextBox.Size = new System.Drawing.Size(180, 20);
            this.proxyAddressTextBox.TabIndex = 1;
            // 
            // proxyPortLabel
            // 
            this.proxyPortLabel.Location = new System.Drawing.Point(12, 68);
            this.proxyPortLabel.Name = "proxyPortLabel";
            this.proxyPortLabel.Size = new System.Drawing.Size(80, 20);
            this.proxyPortLabel.Text = "Port:";
            // 
            // proxyPortUpDown
            // 
            this.proxyPortUpDown.Location = new System.Drawing.Point(92, 66);
            this.proxyPortUpDown.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.proxyPortUpDown.Name = "proxyPortUpDown";
            this.proxyPortUpDown.Size = new System.Drawing.Size(80, 20);
            this.proxyPortUpDown.TabIndex = 2;
            // 
            // byPassCheckBox
            // 
            this.byPassCheckBox.Location = new System.Drawing.Point(12, 94);
            this.byPassCheckBox.Name = "byPassCheckBox";
            this.byPassCheckBox.Size = new System.Drawing.Size(260, 20);
            this.byPassCheckBox.TabIndex = 3;
            this.byPassCheckBox.Text = "Bypass the proxy for local addresses";
            // 
            // serverTimeCheckBox
            // 
            this.serverTimeCheckBox.Location = new System.Drawing.Point(12, 120);
            this.serverTimeCheckBox.Name = "serverTimeCheckBox";
            this.serverTimeCheckBox.Size = new System.Drawing.Size(260, 20);
            this.serverTimeCheckBox.TabIndex = 4;
            this.serverTimeCheckBox.Text = "Use the server's time";
            // 
            // saveButton
            // 
            this.saveButton.Location = new System.Drawing.Point(116, 152);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(75, 23);
            this.saveButton.TabIndex = 5;
            this.saveButton.Text = "Save";
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(197, 152);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 6;
            this.cancelButton.Text = "Cancel";
            // 
            // SettingScreen
            // 
            this.AcceptButton = this.saveButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(284, 187);
            this.Controls.Add(this.useProxyCheckBox);
            this.Controls.Add(this.proxyAddressLabel);
            this.Controls.Add(this.proxyAddressTextBox);
            this.Controls.Add(this.proxyPortLabel);
            this.Controls.Add(this.proxyPortUpDown);
            this.Controls.Add(this.byPassCheckBox);
            this.Controls.Add(this.serverTimeCheckBox);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingScreen";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Settings";
            ((System.ComponentModel.ISupportInitialize)(this.proxyPortUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        public SettingScreen(MainScreen mainScreen)
        {
            InitializeComponent();
            useProxyCheckBox.Checked = Settings.Default.UseProxy;
            proxyAddressTextBox.Text = Settings.Default.ProxyAddress;
            // The stored port must lie in the up-down's range of 0 to 65535, or setting Value
            // throws.
            proxyPortUpDown.Value = Settings.Default.ProxyPort;
            byPassCheckBox.Checked = Settings.Default.ByPass;
            serverTimeCheckBox.Checked = Settings.Default.serverTime;
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            Settings.Default.UseProxy = useProxyCheckBox.Checked;
            Settings.Default.ProxyAddress = proxyAddressTextBox.Text;
            // Value is a decimal, and the 0 to 65535 range keeps the cast within int.
            Settings.Default.ProxyPort = (int)proxyPortUpDown.Value;
            Settings.Default.ByPass = byPassCheckBox.Checked;
            Settings.Default.serverTime = serverTimeCheckBox.Checked;
            Settings.Default.Save();
            Close();
        }
    }
}
