/*
 * A fixed dialog showing the product name and the file version of the running assembly. Its single
 * button is both the accept and the cancel button, so Enter or Esc close it with DialogResult.OK.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace DesktopSoftToken
{
    public class AboutScreen : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label productLabel;
        private Button okButton;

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
            this.productLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // productLabel
            // 
            this.productLabel.Location = new System.Drawing.Point(12, 12);
            this.productLabel.Name = "productLabel";
            this.productLabel.Size = new System.Drawing.Size(260, 40);
            this.productLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(105, 60);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            // 
            // AboutScreen
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.okButton;
            this.ClientSize = new System.Drawing.Size(284, 95);
            this.Controls.Add(this.productLabel);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutScreen";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "About";
            this.ResumeLayout(false);
        }
        #endregion

        public AboutScreen()
        {
            InitializeComponent();
            // The version comes from the assembly file's version resource, not from its assembly
            // version, and it is shown on a second line.
            productLabel.Text = Application.ProductName + "\nVersion "
                + FileVersionInfo.GetVersionInfo(typeof(AboutScreen).Assembly.Location).FileVersion;
        }
    }
}
