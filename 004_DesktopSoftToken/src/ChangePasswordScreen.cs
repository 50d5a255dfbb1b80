/*
 * Changes the access password of the current token. The old password is checked by decrypting the
 * seed with it, and the new one is checked against the token's rules. The token is then saved
 * again under the new password, and only after that is the program-wide password updated.
 * CheckPassword also validates the first password LoadingScreen asks for.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace DesktopSoftToken
{
    public class ChangePasswordScreen : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label oldPasswordLabel;
        private TextBox oldPasswordTextBox;
        private Label newPasswordLabel;
        private TextBox newPasswordTextBox;
        private Label confirmLabel;
        private TextBox confirmTextBox;
        private Label messageLabel;
        private Button okButton;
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
            this.oldPasswordLabel = new System.Windows.Forms.Label();
            this.oldPasswordTextBox = new System.Windows.Forms.TextBox();
            this.newPasswordLabel = new System.Windows.Forms.Label();
            this.newPasswordTextBox = new System.Windows.Forms.TextBox();
            this.confirmLabel = new System.Windows.Forms.Label();
            this.confirmTextBox = new System.Windows.Forms.TextBox();
            this.messageLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // oldPasswordLabel
            // 
            this.oldPasswordLabel.Location = new System.Drawing.Point(12, 12);
            this.oldPasswordLabel.Name = "oldPasswordLabel";
            this.oldPasswordLabel.Size = new System.Drawing.Size(260, 20);
            this.oldPasswordLabel.Text = "Old password:";
            // 
            // oldPasswordTextBox
            // 
            this.oldPasswordTextBox.Location = new System.Drawing.Point(12, 35);
            this.oldPasswordTextBox.Name = "oldPasswordTextBox";
            this.oldPasswordTextBox.Size = new System.Drawing.Size(260, 20);
            this.oldPasswordTextBox.TabIndex = 0;
            this.oldPasswordTextBox.UseSystemPasswordChar = true;
            // 
            // newPasswordLabel
            // 
            this.newPasswordLabel.Location = new System.Drawing.Point(12, 62);
            this.newPasswordLabel.Name = "newPasswordLabel";
            this.newPasswordLabel.Size = new System.Drawing.Size(260, 20);
            this.newPasswordLabel.Text = "New password:";
            // 
            // newPasswordTextBox
            // 
            this.newPasswordTextBox.Location = new System.Drawing.Point(12, 85);
            this.newPasswordTextBox.Name = "newPasswordTextBox";
            this.newPasswordTextBox.Size = new System.Drawing.Size(260, 20);
            this.newPasswordTextBox.TabIndex = 1;
            this.newPasswordTextBox.UseSystemPasswordChar = true;
            // 
            // confirmLabel
            // 
            this.confirmLabel.Location = new System.Drawing.Point(12, 112);
            this.confirmLabel.Name = "confirmLabel";
            this.confirmLabel.Size = new System.Drawing.Size(260, 20);
            this.confirmLabel.Text = "Confirm new password:";
            // 
            // confirmTextBox
            // 
            this.confirmTextBox.Location = new System.Drawing.Point(12, 135);
            this.confirmTextBox.Name = "confirmTextBox";
            this.confirmTextBox.Size = new System.Drawing.Size(260, 20);
            this.confirmTextBox.TabIndex = 2;
            this.confirmTextBox.UseSystemPasswordChar = true;
            // 
            // messageLabel
            // 
            this.messageLabel.ForeColor = System.Drawing.Color.DarkRed;
            this.messageLabel.Location = new System.Drawing.Point(12, 162);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(260, 20);
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(116, 190);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(197, 190);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "Cancel";
            // 
            // ChangePasswordScreen
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(284, 225);
            this.Controls.Add(this.oldPasswordLabel);
            this.Controls.Add(this.oldPasswordTextBox);
            this.Controls.Add(this.newPasswordLabel);
            this.Controls.Add(this.newPasswordTextBox);
            this.Controls.Add(this.confirmLabel);
            this.Controls.Add(this.confirmTextBox);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChangePasswordScreen";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Change Token Access Password";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        public ChangePasswordScreen(MainScreen mainScreen)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Checks a new password against the token's password settings.
        /// </summary>
        /// <returns>null when it may be used, otherwise what is wrong with it</returns>
        internal static string CheckPassword(Token token, string password, string confirmation)
        {
            // The mismatch is checked first, so the user sees it before any length rule.
            if (password != confirmation)
                return "The passwords do not match";
            // The minimum only applies when a password was typed or the token says "required".
            // With a minimum of 4 and an optional password, "" passes but "ab" fails.
            if ((password.Length > 0 || token.isPassword == "required") && password.Length < token.passwordMinLength)
                return String.Format("The password needs at least {0} characters", token.passwordMinLength);
            // A maximum of 0 or less means no upper limit.
            if (token.passwordMaxLength > 0 && password.Length > token.passwordMaxLength)
                return String.Format("The password may have at most {0} characters", token.passwordMaxLength);
            // All is true for an empty string, so an empty optional password passes here too.
            if (token.isNumericPassword && !password.All(Char.IsDigit))
                return "The password may contain digits only";
            return null;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            bool unableProcess;
            // A null seed means either the old password is wrong or the token cannot be decrypted
            // in FIPS mode, which unableProcess tells apart.
            if (DesktopSoftTokenProgram.CurrentToken.GetDecryptedSeed(oldPasswordTextBox.Text, out unableProcess) == null)
            {
                messageLabel.Text = unableProcess ? "This token cannot be used in FIPS mode" : "The old password is wrong";
                return;
            }
            string error = CheckPassword(DesktopSoftTokenProgram.CurrentToken, newPasswordTextBox.Text, confirmTextBox.Text);
            if (error != null)
            {
                messageLabel.Text = error;
                return;
            }
            // The token is saved with both passwords. Password is only updated after the save
            // succeeds, so a failed save leaves the in-memory password unchanged.
            if (!DesktopSoftTokenProgram.SaveCurrentToken(newPasswordTextBox.Text, oldPasswordTextBox.Text))
            {
                messageLabel.Text = "The password could not be changed";
                return;
            }
            DesktopSoftTokenProgram.Password = newPasswordTextBox.Text;
            // OK has no DialogResult, so the form is closed here explicitly.
            Close();
        }
    }
}
