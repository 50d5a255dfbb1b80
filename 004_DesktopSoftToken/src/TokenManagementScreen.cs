/*
 * Dialog that lists stored tokens by name, from which one can be loaded or deleted. Loading sets
 * DesktopSoftTokenProgram.CurrentToken, refreshes the main screen and replaces it with a password
 * check. Deleting removes the token from the store and the list. If it was the current token, a
 * placeholder takes its place and the main screen returns to its uninitialised mode.
 */
using System;
using System.Windows.Forms;

namespace DesktopSoftToken
{
    public class TokenManagementScreen : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        private ListBox tokenListBox;
        private Button loadButton;
        private Button deleteButton;
        private Button closeButton;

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
            this.tokenListBox = new System.Windows.Forms.ListBox();
            this.loadButton = new System.Windows.Forms.Button();
            this.deleteButton = new System.Windows.Forms.Button();
            this.closeButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // tokenListBox
            // 
            this.tokenListBox.Location = new System.Drawing.Point(12, 12);
            this.tokenListBox.Name = "tokenListBox";
            this.tokenListBox.Size = new System.Drawing.Size(260, 134);
            this.tokenListBox.TabIndex = 0;
            this.tokenListBox.DoubleClick += new System.EventHandler(this.loadButton_Click);
            // 
            // loadButton
            // 
            this.loadButton.Location = new System.Drawing.Point(35, 155);
            this.loadButton.Name = "loadButton";
            this.loadButton.Size = new System.Drawing.Size(75, 23);
            this.loadButton.TabIndex = 1;
            this.loadButton.Text = "Load";
            this.loadButton.Click += new System.EventHandler(this.loadButton_Click);
            // 
            // deleteButton
            // 
            this.deleteButton.Location = new System.Drawing.Point(116, 155);
            this.deleteButton.Name = "deleteButton";
            this.deleteButton.Size = new System.Drawing.Size(75, 23);
            this.deleteButton.TabIndex = 2;
            this.deleteButton.Text = "Delete";
            this.deleteButton.Click += new System.EventHandler(this.deleteButton_Click);
            // 
            // closeButton
            // 
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.Location = new System.Drawing.Point(197, 155);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(75, 23);
            this.closeButton.TabIndex = 3;
            this.closeButton.Text = "Close";
            // 
            // TokenManagementScreen
            // 
            this.AcceptButton = this.loadButton;
            this.CancelButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size(284, 190);
            this.Controls.Add(this.tokenListBox);
            this.Controls.Add(this.loadButton);
            this.Controls.Add(this.deleteButton);
            this.Controls.Add(this.closeButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TokenManagementScreen";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Token Management";
            this.ResumeLayout(false);
        }
        #endregion

        public TokenManagementScreen(MainScreen mainScreen)
        {
            InitializeComponent();
            this.mainScreen = mainScreen;
            // The list is filled once here and not reloaded while the dialog is open, so deletions
            // are mirrored into it by hand below.
            this.tokenListBox.Items.AddRange(DesktopSoftTokenProgram.getTokenNames());
        }

        private void loadButton_Click(object sender, EventArgs e)
        {
            string name = (string)tokenListBox.SelectedItem;
            if (name == null)
                return;
            // LoadToken tells the user when the token cannot be read.
            Token token = DesktopSoftTokenProgram.LoadToken(name);
            if (token == null)
                return;
            DesktopSoftTokenProgram.CurrentToken = token;
            // Details are refreshed before the mode change and the password screen, so the main
            // screen shows the new token first.
            mainScreen.TokenDetailsChanged();
            // As at start: the password is asked before OTPs are generated.
            mainScreen.NoTokenGeneratedMode();
            mainScreen.replaceCurrentScreen(new VerifyPasswordScreen(mainScreen));
        }

        private void deleteButton_Click(object sender, EventArgs e)
        {
            string name = (string)tokenListBox.SelectedItem;
            if (name == null)
                return;
            DesktopSoftTokenProgram.deleteToken(name);
            tokenListBox.Items.Remove(name);
            // Names are the customer ids of stored tokens, so equality means the open token was
            // just deleted.
            if (name == DesktopSoftTokenProgram.CurrentToken.CustomerId)
            {
                DesktopSoftTokenProgram.CurrentToken = new Token(DesktopSoftTokenProgram.TEST_TOKEN_SEED, null);
                DesktopSoftTokenProgram.CurrentToken.CustomerId = "notoken";
                DesktopSoftTokenProgram.CurrentToken.Organisation = null;
                DesktopSoftTokenProgram.CurrentToken.TokenSerial = null;
                mainScreen.TokenDetailsChanged();
                mainScreen.UninitialisedMode();
            }
        }
    }
}
