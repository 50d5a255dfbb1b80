/*
 * Password prompt that unlocks the current token. The OK handler tries to decrypt the token's seed
 * with the entered text. A set unableProcess flag reports a FIPS refusal, and a null seed means a
 * wrong password and reselects the text. On success the password is stored in
 * DesktopSoftTokenProgram.Password, the form closes and the main screen goes into token-generated
 * mode. Tokens marked "disabled" run this check on load with the still-empty box.
 */
using System;
using System.Windows.Forms;

namespace DesktopSoftToken
{
    public class VerifyPasswordScreen : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label passwordLabel;
        private TextBox passwordTextBox;
        private Label messageLabel;
        private Button okButton;
        private Button cancelButton;

        private MainScreen mainScreen;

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
            this.passwordLabel = new System.Windows.Forms.Label();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.messageLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // passwordLabel
            // 
            this.passwordLabel.Location = new System.Drawing.Point(12, 12);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(260, 20);
            this.passwordLabel.Text = "Token access password:";
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Location = new System.Drawing.Point(12, 35);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.Size = new System.Drawing.Size(260, 20);
            this.passwordTextBox.TabIndex = 0;
            this.passwordTextBox.UseSystemPasswordChar = true;
            // 
            // messageLabel
            // 
            this.messageLabel.ForeColor = System.Drawing.Color.DarkRed;
            this.messageLabel.Location = new System.Drawing.Point(12, 62);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(260, 20);
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(116, 90);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(197, 90);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Cancel";
            // 
            // VerifyPasswordScreen
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(284, 125);
            this.Controls.Add(this.passwordLabel);
            this.Controls.Add(this.passwordTextBox);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VerifyPasswordScreen";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Generate";
            this.Load += new System.EventHandler(this.VerifyPasswordScreen_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        public VerifyPasswordScreen(MainScreen mainScreen)
        {
            InitializeComponent();
            this.mainScreen = mainScreen;
        }

        private void VerifyPasswordScreen_Load(object sender, EventArgs e)
        {
            // A token provisioned without a password was saved with an empty one.
            if (DesktopSoftTokenProgram.CurrentToken.isPassword == "disabled")
                okButton_Click(sender, e);
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            bool unableProcess;
            byte[] seed = DesktopSoftTokenProgram.CurrentToken.GetDecryptedSeed(passwordTextBox.Text, out unableProcess);
            // The FIPS case is tested first, so its message wins over "Wrong password".
            if (unableProcess)
            {
                messageLabel.Text = "This token cannot be used in FIPS mode";
                return;
            }
            if (seed == null)
            {
                messageLabel.Text = "Wrong password";
                passwordTextBox.Focus();
                passwordTextBox.SelectAll();
                return;
            }
            // The decrypted seed serves only as a check here and is dropped; the password is kept
            // for later use.
            DesktopSoftTokenProgram.Password = passwordTextBox.Text;
            Close();
            mainScreen.TokenGeneratedMode();
        }
    }
}
