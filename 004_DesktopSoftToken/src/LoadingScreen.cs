/*
 * The New Token dialog. Load starts a background thread that gets a code, shows it, and polls
 * every pollInterval seconds until a token arrives or the form closes. Work on the screen is
 * passed to the UI thread through OnScreen. When a token arrives, the user picks its password,
 * unless the token has passwords disabled. SaveToken then makes it the current token, saves it and
 * refreshes the main screen. Closing the dialog before a save puts the previous current token
 * back.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace DesktopSoftToken
{
    /// <summary>
    /// New Token: gets a code from the provisioning server, shows it for the user to enter on the
    /// intranet site, polls for the token and asks its password.
    /// </summary>
    public class LoadingScreen : System.Windows.Forms.Form
    {
        /// <summary>
        /// Seconds between two polls of the provisioning server.
        /// </summary>
        private const int pollInterval = 3;

        private System.ComponentModel.IContainer components = null;
        private Label statusLabel;
        private TextBox codeTextBox;
        private Label passwordLabel;
        private TextBox passwordTextBox;
        private Label confirmLabel;
        private TextBox confirmTextBox;
        private Label messageLabel;
        private Button okButton;
        private Button cancelButton;

        private MainScreen mainScreen;
        /// <summary>
        /// Kept so that closing without a save can restore the previous current token.
        /// </summary>
        private Token oldToken;
        private Token newToken;
        /// <summary>
        /// Set on the UI thread and read by the worker thread, hence volatile.
        /// </summary>
        private volatile bool cancelled;
        private bool saved;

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
            this.statusLabel = new System.Windows.Forms.Label();
            this.codeTextBox = new System.Windows.Forms.TextBox();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.confirmLabel = new System.Windows.Forms.Label();
            this.confirmTextBox = new System.Windows.Forms.TextBox();
            this.messageLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // statusLabel
            // 
            this.statusLabel.Location = new System.Drawing.Point(12, 12);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(260, 40);
            this.statusLabel.Text = "Requesting a code...";
            // 
            // codeTextBox
            // 
            this.codeTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.codeTextBox.Location = new System.Drawing.Point(12, 55);
            this.codeTextBox.Name = "codeTextBox";
            this.codeTextBox.ReadOnly = true;
            this.codeTextBox.Size = new System.Drawing.Size(260, 29);
            this.codeTextBox.TabIndex = 0;
            this.codeTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // passwordLabel
            // 
            this.passwordLabel.Location = new System.Drawing.Point(12, 92);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(260, 20);
            this.passwordLabel.Text = "Token access password:";
            this.passwordLabel.Visible = false;
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Location = new System.Drawing.Point(12, 115);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.Size = new System.Drawing.Size(260, 20);
            this.passwordTextBox.TabIndex = 1;
            this.passwordTextBox.UseSystemPasswordChar = true;
            this.passwordTextBox.Visible = false;
            // 
            // confirmLabel
            // 
            this.confirmLabel.Location = new System.Drawing.Point(12, 142);
            this.confirmLabel.Name = "confirmLabel";
            this.confirmLabel.Size = new System.Drawing.Size(260, 20);
            this.confirmLabel.Text = "Confirm password:";
            this.confirmLabel.Visible = false;
            // 
            // confirmTextBox
            // 
            this.confirmTextBox.Location = new System.Drawing.Point(12, 165);
            this.confirmTextBox.Name = "confirmTextBox";
            this.confirmTextBox.Size = new System.Drawing.Size(260, 20);
            this.confirmTextBox.TabIndex = 2;
            this.confirmTextBox.UseSystemPasswordChar = true;
            this.confirmTextBox.Visible = false;
            // 
            // messageLabel
            // 
            this.messageLabel.ForeColor = System.Drawing.Color.DarkRed;
            this.messageLabel.Location = new System.Drawing.Point(12, 192);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(260, 20);
            // 
            // okButton
            // 
            this.okButton.Enabled = false;
            this.okButton.Location = new System.Drawing.Point(116, 220);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(197, 220);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "Cancel";
            // 
            // LoadingScreen
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(284, 255);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.codeTextBox);
            this.Controls.Add(this.passwordLabel);
            this.Controls.Add(this.passwordTextBox);
            this.Controls.Add(this.confirmLabel);
            this.Controls.Add(this.confirmTextBox);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoadingScreen";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "New Token";
            this.Load += new System.EventHandler(this.LoadingScreen_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LoadingScreen_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        public LoadingScreen(MainScreen mainScreen)
        {
            InitializeComponent();
            this.mainScreen = mainScreen;
            this.oldToken = DesktopSoftTokenProgram.CurrentToken;
        }

        private void LoadingScreen_Load(object sender, EventArgs e)
        {
            // A background thread does not keep the process alive if the application exits while
            // polling.
            new Thread(new ThreadStart(Provision)) { IsBackground = true }.Start();
        }

        private void LoadingScreen_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closed before the new token was saved: the old token stays.
            if (!saved)
                DesktopSoftTokenProgram.CurrentToken = oldToken;
            // Every close stops the poll loop at its next check and stops any further OnScreen
            // calls.
            cancelled = true;
        }

        /// <summary>
        /// Runs on its own thread: code, then polling until a token arrives or the screen closes.
        /// </summary>
        private void Provision()
        {
            try
            {
                // Whatever provider GetCode leaves in cryptoProvider is passed to every PollToken
                // call for this code.
                RSACryptoServiceProvider cryptoProvider = null;
                bool worked;
                string code = DesktopSoftTokenProgram.GetCode(ref cryptoProvider, out worked);
                // When the request did not work, code holds the error text shown to the user.
                if (!worked)
                {
                    OnScreen(() => Fail("No code could be obtained: " + code));
                    return;
                }
                OnScreen(() =>
                {
                    statusLabel.Text = "Enter this code on the intranet site, then wait here:";
                    codeTextBox.Text = code;
                });

                Token token = null;
                while (token == null && !cancelled)
                {
                    // The first poll comes 3 seconds after the code is shown. A close can take up
                    // to 3 seconds to end the loop, and the check after the sleep avoids one more
                    // poll after the close.
                    Thread.Sleep(pollInterval * 1000);
                    if (!cancelled)
                        token = DesktopSoftTokenProgram.PollToken(cryptoProvider, code);
                }
                if (token != null)
                    OnScreen(() => AskPassword(token));
            }
            catch (Exception e)
            {
                // Any exception, including one from a poll, ends provisioning with a message.
                OnScreen(() => Fail("The token could not be retrieved: " + e.Message));
            }
        }

        private void OnScreen(MethodInvoker action)
        {
            try
            {
                // Invoke blocks the worker until the action has run on the UI thread. If the form
                // closes between the check and the call, the resulting InvalidOperationException
                // (or ObjectDisposedException, which derives from it) is ignored.
                if (!cancelled)
                    this.Invoke(action);
            }
            catch (InvalidOperationException) { } // closed meanwhile
        }

        private void Fail(string message)
        {
            MessageBox.Show(message, "New Token");
            // saved is still false here, so FormClosing restores the old token.
            Close();
        }

        private void AskPassword(Token token)
        {
            newToken = token;
            // A token with passwords disabled is saved at once under an empty password, without
            // showing the fields.
            if (token.isPassword == "disabled")
            {
                SaveToken(String.Empty);
                return;
            }
            statusLabel.Text = "Token received. Choose its access password";
            // For example, a minimum of 4, a maximum of 8 and numeric gives "(4 to 8 characters,
            // digits)"; a minimum of 6 with a maximum of 0 gives "(6 or more characters)".
            if (token.passwordMinLength > 0)
                statusLabel.Text += String.Format(" ({0}{1} characters{2})", token.passwordMinLength,
                    token.passwordMaxLength > 0 ? " to " + token.passwordMaxLength : " or more", token.isNumericPassword ? ", digits" : "");
            passwordLabel.Visible = passwordTextBox.Visible = confirmLabel.Visible = confirmTextBox.Visible = true;
            // OK is only enabled now, so okButton_Click always finds newToken set.
            okButton.Enabled = true;
            passwordTextBox.Focus();
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            string error = ChangePasswordScreen.CheckPassword(newToken, passwordTextBox.Text, confirmTextBox.Text);
            if (error != null)
                messageLabel.Text = error;
            else
                SaveToken(passwordTextBox.Text);
        }

        private void SaveToken(string password)
        {
            // SaveCurrentToken saves whatever is current, so the new token must be installed
            // first.
            DesktopSoftTokenProgram.CurrentToken = newToken;
            if (!DesktopSoftTokenProgram.SaveCurrentToken(password))
            {
                Fail("The token could not be saved");
                return;
            }
            DesktopSoftTokenProgram.Password = password;
            // This must be set before Close, or FormClosing would put the old token back.
            saved = true;
            Close();
            // The main screen is refreshed only after this dialog has closed and the token is
            // saved.
            mainScreen.TokenDetailsChanged();
            mainScreen.EnableTokenManagement();
            mainScreen.TokenGeneratedMode();
        }
    }
}
