/*
 * Shows one-time codes for the current token in a window and a tray icon, and moves the window
 * between three modes kept in mode: "initialize" when there is no token, "generate" when a token
 * is loaded but its codes are not shown, and "generating" while a background thread shows them.
 * For a plain token, generateOTP fills tokenCache with five time-step codes and OTPgenloop shows
 * one every 30 seconds through Invoke; when the list runs out, the form goes back to "generate". A
 * token with a certificate runs MutualAuthThread instead, which is a challenge exchange with the
 * provisioning server. TimeCheckThread reads the server clock, stores the offset that generateOTP
 * adds to its counter, and rebuilds the list. Menus open other screens as modal dialogs through
 * replaceCurrentScreen, and bClosing tells the background threads to stop touching the form once
 * it is closing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DesktopSoftToken
{
    public class MainScreen : System.Windows.Forms.Form
    {
        /// <summary>
        /// The number of OTPs that we generate in advance.
        /// </summary>
        private const int numberOfTokensCached = 5;

        /// <summary>
        /// Length of one time step in seconds. It divides the epoch time into the OTP counter, and
        /// it is also how long OTPgenloop sleeps between codes, so the five cached codes cover 150
        /// seconds.
        /// </summary>
        private const int tokenRefreshTime = 30;

        /// <summary>
        /// Only decides which message the time check shows. An offset of +90 or −90 seconds or more
        /// is reported as adjusted time. A smaller offset is still stored when the server-time
        /// setting is on.
        /// </summary>
        private const long MAX_TIME_DRIFT_SECONDS = 90;
        private const long TIME_NO_DRIFT = 3600;

        private System.ComponentModel.IContainer components;
        private GradientPanel gradientPanel;
        private StretchLabel top_label;
        private StretchLabel info_label;
        private StretchLabel token_label;
        private Button contextButton;
        private Button actionButton;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem ChangePasswordToolStripMenuItem;
        private ToolStripMenuItem LoadTokenToolStripMenuItem;
        private ToolStripMenuItem AboutToolStripMenuItem;
        private ToolStripMenuItem CopyToClipboardStripMenuItem;
        private PictureBox pictureBox1;
        private ToolStripMenuItem TimeCheckStripMenuItem;
        private ToolStripMenuItem tokenManagementToolStripMenuItem;
        private PictureBox pictureBox2;
        private ToolStripMenuItem settingToolStripMenuItem;
        private ToolStripMenuItem generateLogToolStripMenuItem;

        // System Tray Stuff
        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;
        private MenuItem ClipboardMenuItem;
        private MenuItem GenerateMenuItem;
        private MenuItem ChangePasswordMenuItem;
        private MenuItem TokenManagementItem;
        private MenuItem TimeCheckMenuItem;
        private MenuItem AboutMenuItem;
        private MenuItem SettingMenuItem;

        /// <summary>
        /// The thread running OTPgenloop or MutualAuthThread. Each mode change that stops or
        /// restarts the display aborts it before anything replaces it.
        /// </summary>
        private Thread timerThread;
        /// <summary>
        /// Kept so that TimeCheckHandler can tell whether a check is still running and refuse to
        /// start a second one.
        /// </summary>
        private Thread timeCheckThread;
        private LoadingScreen loadingScreen;
        /// <summary>
        /// Holds "initialize", "generate" or "generating". The button, clipboard and image handlers
        /// branch on these exact strings.
        /// </summary>
        String mode;
        /// <summary>
        /// Codes for the coming time steps, oldest first. The display loop shows and removes index
        /// 0 on each pass. Each generateOTP call replaces the whole list rather than appending to
        /// it.
        /// </summary>
        private List<String> tokenCache = new List<String>();

        /// <summary>
        /// Seconds to add to local UTC time when the server-time setting is on. A failed time check
        /// stores null here, and generateOTP then adds 0.
        /// </summary>
        private long? serverOffset = 0;

        /// <summary>
        /// The dialog opened last by replaceCurrentScreen. clearScreen closes it before the next
        /// one opens.
        /// </summary>
        private Form currentScreen;

        /// <summary>
        /// A label placed over the logo whose grey level timer_Tick keeps cycling. Its text is set
        /// when a code is shown or copied.
        /// </summary>
        private Label fade_label;
        /// <summary>
        /// Makes the first TokenGeneratedMode call start a time check; later calls skip it.
        /// </summary>
        private bool timeChecked = false;
        /// <summary>
        /// Set in OnFormClosing. The background threads check it before each Invoke and the display
        /// loop uses it as its exit condition.
        /// </summary>
        private bool bClosing = false;
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// mValue is the current grey level written to fade_label and mStep is added to it on each
        /// tick; its sign flips at 0 and at 155.
        /// </summary>
        private int mValue, mStep = -5;


        /// <summary>
        /// One entry per generateOTP call with the hashed key, the UTC time and the counter.
        /// generateLogHandler writes these entries to a file.
        /// </summary>
        private LinkedList<logData> genLogData = new LinkedList<logData>();

        /// <summary>
        /// Aborts the display thread and hides the tray icon before the usual component cleanup, so
        /// the icon does not stay in the notification area after the form is gone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.timerThread != null)
            {
                this.timerThread.Abort();
            }
            if (this.trayIcon != null)
                this.trayIcon.Visible = false;
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region DESIGNER
        /// <summary>
        /// Builds the controls, menus and layout. The form is fixed at 363×525 by equal minimum and
        /// maximum sizes. The menu strip items and the action button are wired to the handlers
        /// below, and the action button is the form's AcceptButton, so Enter triggers it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainScreen));
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.LoadTokenToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tokenManagementToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ChangePasswordToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.CopyToClipboardStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.TimeCheckStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.generateLogToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.AboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.actionButton = new System.Windows.Forms.Button();
            this.gradientPanel = new GradientPanel(this.components);
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.contextButton = new System.Windows.Forms.Button();
            this.top_label = new StretchLabel(this.components);
            this.info_label = new StretchLabel(this.components);
            this.token_label = new StretchLabel(this.components);
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.contextMenuStrip.SuspendLayout();
            this.gradientPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.AllowDrop = true;
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.LoadTokenToolStripMenuItem,
            this.tokenManagementToolStripMenuItem,
            this.ChangePasswordToolStripMenuItem,
            this.CopyToClipboardStripMenuItem,
            this.TimeCheckStripMenuItem,
            this.generateLogToolStripMenuItem,
            this.AboutToolStripMenuItem,
            this.settingToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip1";
            this.contextMenuStrip.Size = new System.Drawing.Size(244, 200);
            // 
            // LoadTokenToolStripMenuItem
            // 
            this.LoadTokenToolStripMenuItem.Name = "LoadTokenToolStripMenuItem";
            this.LoadTokenToolStripMenuItem.Size = new System.Drawing.Size(243, 22);
            this.LoadTokenToolStripMenuItem.Text = "New Token";
            this.LoadTokenToolStripMenuItem.Click += new System.EventHandler(this.LoadTokenHandler);
            // 
            // tokenManagementToolStripMenuItem
            // 
            this.tokenManagementToolStripMenuItem.Name = "tokenManagementToolStripMenuItem";
            this.tokenManagementToolStripMenuItem.Size = new System.Drawing.Size(243, 22);
            this.tokenManagementToolStripMenuItem.Text = "Token Management";
            this.tokenManagementToolStripMenuItem.Click += new System.EventHandler(this.TokenManagementHandler);
            // 
            // ChangePasswordToolStripMenuItem
            // 
            this.ChangePasswordToolStripMenuItem.Name = "ChangePasswordToolStripMenuItem";
            this.ChangePasswordToolStripMenuItem.Size = new System.Drawing.Size(243, 22);
            this.ChangePasswordToolStripMenuItem.Text = "Change Token Access Password";
            this.ChangePasswordToolStripMenuItem.Click += new System.EventHandler(this.ChangePasswordHandler);
            // 
            // CopyToClipboardStripMenuItem
            // 
            this.CopyToClipboardStripMenuItem.Name = "CopyToClipboardStripMenuItem";
            this.CopyToClipboardStripMenuItem.Size = new System.Drawing.Size(243, 22);
            this.CopyToClipboardStripMenuItem.Text = "Copy to Clipboard";
            this.CopyToClipboardStripMenuItem.Click += new System.EventHandler(this.CopyToClipboardHandler);
            // 
            // TimeCheckStripMenuItem
            // 
            this.TimeCheckStripMenuItem.AutoSize = false;
            this.TimeCheckStripMenuItem.Name = "TimeCheckStripMenuItem";
            this.TimeCheckStripMenuItem.Size = new System.Drawing.Size(174, 22);
            this.TimeCheckStripMenuItem.Text = "Check time";
            this.TimeCheckStripMenuItem.Click += new System.EventHandler(this.TimeCheckHandler);
            // 
            // generateLogToolStripMenuItem
            // 
            this.generateLogToolStripMenuItem.Name = "generateLogToolStripMenuItem";
            this.generateLogToolStripMenuItem.Size = new System.Drawing.Size(243, 22);
            this.generateLogToolStripMenuItem.Text = "Generate Log";
            this.generateLogToolStripMenuItem.Click += new System.EventHandler(this.generateLogHandler);
            // 
            // AboutToolStripMenuItem
            // 
            this.AboutToolStripMenuItem.AutoSize = false;
            this.AboutToolStripMenuItem.Name = "AboutToolStripMenuItem";
            this.AboutToolStripMenuItem.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.AboutToolStripMenuItem.Size = new System.Drawing.Size(150, 20);
            this.AboutToolStripMenuItem.Text = "About";
            this.AboutToolStripMenuItem.Click += new System.EventHandler(this.AboutHandler);
            // 
            // settingToolStripMenuItem
            // 
            this.settingToolStripMenuItem.Name = "settingToolStripMenuItem";
            this.settingToolStripMenuItem.Size = new System.Drawing.Size(243, 22);
            this.settingToolStripMenuItem.Text = "Settings";
            this.settingToolStripMenuItem.Click += new System.EventHandler(this.SettingHandler);
            // 
            // actionButton
            // 
            this.actionButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.actionButton.BackColor = System.Drawing.Color.Transparent;
            this.actionButton.BackgroundImage = global::DesktopSoftToken.Properties.Resources.generate;
            this.actionButton.FlatAppearance.BorderColor = System.Drawing.Color.Black;
            this.actionButton.FlatAppearance.BorderSize = 0;
            this.actionButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.actionButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F);
            this.actionButton.ForeColor = System.Drawing.SystemColors.ControlText;
            this.actionButton.Location = new System.Drawing.Point(65, 388);
            this.actionButton.Margin = new System.Windows.Forms.Padding(0);
            this.actionButton.Name = "actionButton";
            this.actionButton.Size = new System.Drawing.Size(212, 52);
            this.actionButton.TabIndex = 30;
            this.actionButton.UseVisualStyleBackColor = false;
            this.actionButton.Click += new System.EventHandler(this.actionButton_Click);
            this.actionButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.actionButton_MouseDown);
            this.actionButton.MouseEnter += new System.EventHandler(this.actionButton_MouseEnter);
            this.actionButton.MouseLeave += new System.EventHandler(this.actionButton_MouseLeave);
            // 
            // gradientPanel
            // 
            this.gradientPanel.BackColor = System.Drawing.Color.Transparent;
            this.gradientPanel.Controls.Add(this.pictureBox1);
            this.gradientPanel.Controls.Add(this.contextButton);
            this.gradientPanel.Controls.Add(this.actionButton);
            this.gradientPanel.Controls.Add(this.top_label);
            this.gradientPanel.Controls.Add(this.info_label);
            this.gradientPanel.Controls.Add(this.token_label);
            this.gradientPanel.Controls.Add(this.pictureBox2);
            this.gradientPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gradientPanel.EndColor = System.Drawing.Color.Empty;
            this.gradientPanel.Location = new System.Drawing.Point(0, 0);
            this.gradientPanel.MaximumSize = new System.Drawing.Size(346, 525);
            this.gradientPanel.MinimumSize = new System.Drawing.Size(346, 525);
            this.gradientPanel.Name = "gradientPanel";
            this.gradientPanel.Size = new System.Drawing.Size(346, 525);
            this.gradientPanel.StartColor = System.Drawing.Color.Empty;
            this.gradientPanel.TabIndex = 9;
            this.gradientPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.gradientPanel_Paint);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pictureBox1.Image = global::DesktopSoftToken.Properties.Resources.logo;
            this.pictureBox1.InitialImage = global::DesktopSoftToken.Properties.Resources.info_bg;
            this.pictureBox1.Location = new System.Drawing.Point(3, 79);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(336, 251);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 26;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
            // 
            // contextButton
            // 
            this.contextButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.contextButton.BackColor = System.Drawing.Color.Transparent;
            this.contextButton.BackgroundImage = global::DesktopSoftToken.Properties.Resources.menu;
            this.contextButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.contextButton.FlatAppearance.BorderSize = 0;
            this.contextButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.contextButton.Location = new System.Drawing.Point(293, 24);
            this.contextButton.Name = "contextButton";
            this.contextButton.Size = new System.Drawing.Size(32, 32);
            this.contextButton.TabIndex = 31;
            this.contextButton.UseVisualStyleBackColor = false;
            this.contextButton.Click += new System.EventHandler(this.ShowContextMenu);
            // 
            // top_label
            // 
            this.top_label.Dock = System.Windows.Forms.DockStyle.Top;
            this.top_label.ForeColor = System.Drawing.SystemColors.Control;
            this.top_label.Location = new System.Drawing.Point(0, 0);
            this.top_label.Name = "top_label";
            this.top_label.Size = new System.Drawing.Size(346, 21);
            this.top_label.stretchedBackground = global::DesktopSoftToken.Properties.Resources.info_bg;
            this.top_label.TabIndex = 29;
            this.top_label.Text = "Token ID: ABCD12345678";
            this.top_label.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.top_label.Click += new System.EventHandler(this.top_label_Click);
            // 
            // info_label
            // 
            this.info_label.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.info_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.info_label.ForeColor = System.Drawing.SystemColors.Control;
            this.info_label.Location = new System.Drawing.Point(-2, 453);
            this.info_label.Name = "info_label";
            this.info_label.Size = new System.Drawing.Size(350, 34);
            this.info_label.stretchedBackground = global::DesktopSoftToken.Properties.Resources.info_bg;
            this.info_label.TabIndex = 28;
            this.info_label.Text = "Info Text";
            this.info_label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // token_label
            // 
            this.token_label.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.token_label.CausesValidation = false;
            this.token_label.Font = new System.Drawing.Font("Microsoft Sans Serif", 48F, System.Drawing.FontStyle.Bold);
            this.token_label.ForeColor = System.Drawing.SystemColors.Control;
            this.token_label.Location = new System.Drawing.Point(-2, 378);
            this.token_label.Name = "token_label";
            this.token_label.Size = new System.Drawing.Size(350, 75);
            this.token_label.stretchedBackground = global::DesktopSoftToken.Properties.Resources.code_bg;
            this.token_label.TabIndex = 27;
            this.token_label.Text = "000000";
            this.token_label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.pictureBox2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBox2.Image = global::DesktopSoftToken.Properties.Resources.overlaysm;
            this.pictureBox2.Location = new System.Drawing.Point(0, 0);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(346, 525);
            this.pictureBox2.TabIndex = 32;
            this.pictureBox2.TabStop = false;
            this.pictureBox2.Click += new System.EventHandler(this.pictureBox2_Click);
            // 
            // MainScreen
            // 
            this.AcceptButton = this.actionButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(347, 487);
            this.ContextMenuStrip = this.contextMenuStrip;
            this.Controls.Add(this.gradientPanel);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximumSize = new System.Drawing.Size(363, 525);
            this.MinimumSize = new System.Drawing.Size(363, 525);
            this.Name = "MainScreen";
            this.RightToLeftLayout = true;
            this.Text = "GalteMex Soft-Token";
            this.TransparencyKey = System.Drawing.Color.Maroon;
            this.Load += new System.EventHandler(this.MainScreen_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            this.contextMenuStrip.ResumeLayout(false);
            this.gradientPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion


        #region CONSTRUCTOR
        /// <summary>
        /// tokenCount is the number of stored tokens; when it is above 1, the token management
        /// screen opens straight away. The body sets up the fade label, the tray menu and the
        /// starting mode from the current token.
        /// </summary>
        public MainScreen(int tokenCount)
        {
            InitializeComponent();
            fade_label = new System.Windows.Forms.Label();

            info_label.BackColor = System.Drawing.Color.Transparent;
            top_label.BackColor = System.Drawing.Color.Transparent;
            token_label.BackColor = System.Drawing.Color.Transparent;
            fade_label.BackColor = System.Drawing.Color.Transparent;
            this.StartPosition = FormStartPosition.CenterScreen;

            // The designer's actionButton_Click is empty, so this handler is what makes the button
            // act on the current mode.
            actionButton.Click += new EventHandler(activateButtonHandler);
            pictureBox2.MouseDoubleClick += new MouseEventHandler(this.DoubleClickCopyHandler);
            pictureBox1.MouseDoubleClick += new MouseEventHandler(this.DoubleClickCopyHandler);
            token_label.MouseDoubleClick += new MouseEventHandler(this.DoubleClickCopyHandler);

            // Fade out text effect
            mValue = 255;
            timer.Tick += new EventHandler(timer_Tick);
            // A 16 ms interval gives about 60 ticks a second, so a full fade from grey level 155
            // down to 0 takes 31 ticks, about half a second.
            timer.Interval = 16;
            timer.Enabled = true;
            timer.Start();

            // Let the fade out text draw on the logo
            pictureBox2.Controls.Add(this.fade_label);  // add fade out label
            // Re-parenting these controls into pictureBox2 lets the transparent fade label and
            // logo draw over the overlay image instead of being hidden behind it.
            pictureBox2.Controls.Add(this.pictureBox1); // add logo/info meg label
            pictureBox2.Controls.Add(this.contextButton);
            TokenDetailsChanged();

            trayMenu = new ContextMenu();
            ClipboardMenuItem = new MenuItem("Copy to clipboard", CopyToClipboardHandler);
            GenerateMenuItem = new MenuItem("Generate", GenerateTokenHandler);
            TokenManagementItem = new MenuItem("Token Management", TokenManagementHandler);
            ChangePasswordMenuItem = new MenuItem("Change Token Access Password", ChangePasswordHandler);
            TimeCheckMenuItem = new MenuItem("Check time", TimeCheckHandler);
            AboutMenuItem = new MenuItem("About", AboutHandler);
            SettingMenuItem = new MenuItem("Settings", SettingHandler);

            trayMenu.MenuItems.Add("New Token", LoadTokenHandler);
            trayMenu.MenuItems.Add(ClipboardMenuItem);
            trayMenu.MenuItems.Add(GenerateMenuItem);
            trayMenu.MenuItems.Add(TokenManagementItem);
            trayMenu.MenuItems.Add(ChangePasswordMenuItem);
            trayMenu.MenuItems.Add(TimeCheckMenuItem);
            trayMenu.MenuItems.Add(AboutMenuItem);
            trayMenu.MenuItems.Add(SettingMenuItem);
            trayMenu.MenuItems.Add("Exit", OnExit);

            // The tray icon and minimize-to-tray are set up only on Windows platform IDs;
            // elsewhere trayIcon stays null, which Dispose allows for.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT
                || Environment.OSVersion.Platform == PlatformID.Win32Windows)
            {
                trayIcon = new NotifyIcon()
                {
                    Text = "GalteMex",
                    Icon = DesktopSoftToken.Properties.Resources.icon,
                    ContextMenu = trayMenu
                };

                trayIcon.MouseDoubleClick += new MouseEventHandler(this.toggleWindowStateHandler);
                // Minimizing hides the window, so it leaves the taskbar and comes back through a
                // double click on the tray icon.
                this.Resize += (sender, e) =>
                {
                    if (this.WindowState == FormWindowState.Minimized)
                        this.Hide();
                };
                trayIcon.Visible = true;
            }
            else
            {
                trayIcon = null;
            }

            // Initial display, which will be surpassed when loading generation
            info_label.Text = "Checking time...";
            // A token with a certificate goes through the mutual flow, so the first state is set
            // here before any thread runs.
            if (DesktopSoftTokenProgram.CurrentToken.Cert != null)
            {
                info_label.Text = "Mutual auth - sending request";
                DesktopSoftTokenProgram.CurrentToken.state = MutualState.PENDING_SERVER_REQUEST;
            }

            // A missing customer ID or the value "notoken" means no token is loaded, so the form
            // waits for one. Otherwise the password dialog opens at once. Because that dialog is
            // modal, the constructor does not continue until it closes.
            if (DesktopSoftTokenProgram.CurrentToken.CustomerId == null
                || DesktopSoftTokenProgram.CurrentToken.CustomerId.Equals("notoken"))
                UninitialisedMode();
            else
            {
                NoTokenGeneratedMode();
                GenerateTokenHandler(null, null);
            }
            if (tokenCount > 1)
            {
                TokenManagementHandler(null, null);
            }
        }
        #endregion


        #region GUI EVENTS
        // Fade out text effect
        private void timer_Tick(object sender, EventArgs e)
        {
            // Trace from mValue 255: the first tick shows 255 and leaves 250, which is clamped to
            // 155 with the step flipped to +5. The second tick shows 155 and clamps 160 back with
            // the step at −5. From then on the level falls by 5 per tick to 0 and climbs back to
            // 155.
            fade_label.ForeColor = Color.FromArgb(mValue, mValue, mValue);
            mValue += mStep;
            if (mValue <= 0)
            {
                mValue = 0;
                mStep = -mStep; // reset that from fade back to another color
            }
            if (mValue >= 155) // stop clouding the text at the maximum filtered color
            {
                mValue = 155; // reset the text count
                mStep = -mStep; // reset that from fade back to another color
            }
        }

        /// <summary>
        /// Runs the check on its own thread so the network call does not block the UI. A second
        /// request while one is still running is ignored.
        /// </summary>
        public void TimeCheckHandler(object sender = null, EventArgs e = null)
        {
            if (timeCheckThread != null && timeCheckThread.IsAlive)
                return;

            info_label.Text = "Checking time...";
            timeCheckThread = new Thread(new ThreadStart(TimeCheckThread));
            timeCheckThread.Start();
        }

        /// <summary>
        /// Runs on the background thread. It fetches the server time, works out the offset and
        /// reports it. All form changes go through Invoke.
        /// </summary>
        private void TimeCheckThread()
        {
            String timeResult = null;
            long? newOffset = null;
            try
            {
                // Get date from the server
                String responseTime = Util.LoadURL("https://mobile.galtemex.example/4/time");

                // sometimes get a decimal from server
                if (responseTime.Contains("."))
                    responseTime = responseTime.Split('.')[0];
                
                // convert ticks to seconds
                double ticks = double.Parse(responseTime);
                // The server value is in milliseconds. For example, "5000123.9" becomes "5000123",
                // and dividing by 1000 gives 5000 seconds.
                long totalSeconds = (long) ticks;
                totalSeconds/= 1000;

                // Get local time as on desktop computer
                TimeSpan t1970 = DateTime.UtcNow - new DateTime(1970,1,1);
                long localSeconds = (long)t1970.TotalSeconds;

                // Compute difference
                newOffset = totalSeconds - localSeconds;
                // Example: server at 1000 s and local at 880 s gives an offset of +120, which is
                // reported as adjusted. An offset of +40 is reported as computer time but is still
                // stored below.
                if (newOffset >= MAX_TIME_DRIFT_SECONDS || newOffset <= -MAX_TIME_DRIFT_SECONDS)
                    timeResult = String.Format("Using adjusted time ({0} seconds)", newOffset);
                else
                    timeResult = "Using computer time";
            }
            catch (Exception)
            {
                // Any failure, such as a network error or a value that does not parse, leaves
                // newOffset null, so it falls back to local time.
                timeResult = "Using computer time";
            }

            // Display result
            try
            {
                // The form may already be closing by the time the network call returns; Invoke on
                // it would then fail, and the catch below covers that case as well.
                if (!bClosing)
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        // Set server time offset for later if it's a valid offset and user wants to use it
                        if (DesktopSoftToken.Properties.Settings.Default.serverTime)
                            serverOffset = newOffset;

                        info_label.Text = timeResult;
                        // None is next in line while the loop has shown no code of its list: its first tick, still to come, shows the new list's first code.
                        String nextInLine = tokenCache.Count > 0 && tokenCache.Count < numberOfTokensCached ? tokenCache[0] : null;
                        // The cache is rebuilt at once so that the codes follow the new offset
                        // without waiting for the display loop.
                        generateOTP();
                        // The new codes start at the current step: if its code is not the next in line (its tick has passed, or the clock changed) it is shown now, else the next tick shows it.
                        if (nextInLine != null && tokenCache[0] != nextInLine)
                        {
                            token_label.Text = tokenCache[0];
                            tokenCache.RemoveAt(0);
                        }
                    }));
                }
            }
            catch (Exception)
            {
                //pass
            }
        }
        #endregion


        #region SCREEN STATE TRANSITIONS

        /// <summary>
        /// Only turns the token management items on when more than one token is stored; no code in
        /// this file turns them off again.
        /// </summary>
        public void EnableTokenManagement()
        {
            if (DesktopSoftTokenProgram.getTokenNumber() <= 1)
                return;
            TokenManagementItem.Enabled = true;
            tokenManagementToolStripMenuItem.Enabled = true;
        }

        /// <summary>
        /// The state with no token. Items that need a token are disabled, and the code labels are
        /// hidden. The single button becomes "initialise", which activateButtonHandler routes to
        /// loading a token. Any running display thread is stopped.
        /// </summary>
        public void UninitialisedMode()
        {
            this.fade_label.Visible = false; 

            EnableTokenManagement();
            TimeCheckStripMenuItem.Enabled = false;
            TimeCheckMenuItem.Enabled = false;
            ChangePasswordToolStripMenuItem.Enabled = false;
            CopyToClipboardStripMenuItem.Enabled = false;
            GenerateMenuItem.Enabled = false;
            ClipboardMenuItem.Enabled = false;
            ChangePasswordMenuItem.Enabled = false;
            generateLogToolStripMenuItem.Enabled = false;

            info_label.Hide();
            token_label.Hide();
            actionButton.BackgroundImage = global::DesktopSoftToken.Properties.Resources.initialise;
            mode = "initialize";
            if (timerThread != null)
            {
                timerThread.Abort();
            }
            actionButton.Show();
        }

        /// <summary>
        /// The state with a token loaded but no codes shown. The button asks for the password
        /// through GenerateTokenHandler. The display loop also comes back here once its five cached
        /// codes are used up.
        /// </summary>
        public void NoTokenGeneratedMode()
        {
            this.fade_label.Visible = false; 
            EnableTokenManagement();
            TimeCheckStripMenuItem.Enabled = false;
            TimeCheckMenuItem.Enabled = false;
            ChangePasswordToolStripMenuItem.Enabled = true;
            CopyToClipboardStripMenuItem.Enabled = true;
            GenerateMenuItem.Enabled = true;
            ClipboardMenuItem.Enabled = true;
            ChangePasswordMenuItem.Enabled = true;
            // A token whose isPassword field is "disabled" has no access password to change, so
            // both change-password items stay off.
            if (DesktopSoftTokenProgram.CurrentToken.isPassword == "disabled")
            {
                ChangePasswordToolStripMenuItem.Enabled = false;
                ChangePasswordMenuItem.Enabled = false;
            }
            generateLogToolStripMenuItem.Enabled = true;

            info_label.Hide();
            token_label.Hide();
            actionButton.BackgroundImage = global::DesktopSoftToken.Properties.Resources.generate;
            // Taken off first, so that each handler stays attached once however often this mode is entered.
            actionButton.MouseDown -= new System.Windows.Forms.MouseEventHandler(this.actionButton_MouseDown);
            actionButton.MouseEnter -= new EventHandler(this.actionButton_MouseEnter);
            actionButton.MouseLeave -= new EventHandler(this.actionButton_MouseLeave);
            actionButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.actionButton_MouseDown);
            actionButton.MouseEnter += new EventHandler(this.actionButton_MouseEnter);
            actionButton.MouseLeave += new EventHandler(this.actionButton_MouseLeave);

            mode = "generate";
            if (timerThread != null)
            {
                timerThread.Abort();
            }
            actionButton.Show();
        }

        /// <summary>
        /// Shows the code labels and starts the display thread. OTPgenloop runs for a plain token
        /// and MutualAuthThread for a token with a certificate, after any earlier thread has been
        /// aborted.
        /// </summary>
        public void TokenGeneratedMode()
        {
            // Only the first entry into this mode triggers an automatic time check; after that,
            // the user starts one from the menu.
            if (!timeChecked)
            {
                TimeCheckHandler();
                timeChecked = true;
            }

            this.fade_label.Visible = false;            
            EnableTokenManagement();
            TimeCheckStripMenuItem.Enabled = true;
            TimeCheckMenuItem.Enabled = true;
            ChangePasswordToolStripMenuItem.Enabled = true;
            CopyToClipboardStripMenuItem.Enabled = true;
            GenerateMenuItem.Enabled = false;
            ClipboardMenuItem.Enabled = true;
            ChangePasswordMenuItem.Enabled = true;
            if (DesktopSoftTokenProgram.CurrentToken.isPassword == "disabled")
            {
                ChangePasswordToolStripMenuItem.Enabled = false;
                ChangePasswordMenuItem.Enabled = false;
            }
            generateLogToolStripMenuItem.Enabled = true;
            mode = "generating";
            actionButton.Hide();
            info_label.Show();
            token_label.Show();
            // Cleared so that nothing from the previous run is shown before the new thread builds
            // its own list.
            tokenCache = new List<String>();
            if (timerThread != null)
            {
                timerThread.Abort();
            }
            if (DesktopSoftTokenProgram.CurrentToken.Cert == null)
            {
                timerThread = new Thread(new ThreadStart(OTPgenloop));
            }
            else
            {
                timerThread = new Thread(new ThreadStart(MutualAuthThread));
            }

            timerThread.Start();
        }
        #endregion


        #region UPDATE ELEMENTS
        /// <summary>
        /// Updates the serial label, logo and gradient colours for the token that is now current.
        /// It falls back to the built-in logo and default gradient when there is no token, no
        /// gradient, or the theme logo cannot be read.
        /// </summary>
        public void TokenDetailsChanged()
        {
            // Refreshes the panel contents with the new information
            this.top_label.Text = "Token ID: " + DesktopSoftTokenProgram.CurrentToken.TokenSerial;

            pictureBox1.Image = new Bitmap(DesktopSoftToken.Properties.Resources.logo);

            DesktopSoftTokenProgram.CURRENT_GRADIENT = DesktopSoftTokenProgram.CurrentToken.Gradient;

            if (DesktopSoftTokenProgram.CurrentToken.TokenSerial == "notoken"
                || DesktopSoftTokenProgram.CURRENT_GRADIENT == null
                || DesktopSoftTokenProgram.CURRENT_GRADIENT.Length == 0)
            {
                // Default
                DesktopSoftTokenProgram.CURRENT_GRADIENT = DesktopSoftTokenProgram.DEFAULT_GRADIENT;
                Icon = DesktopSoftToken.Properties.Resources.icon;
            }
            else
            {
                try
                {
                    // Image
                    this.pictureBox1.Image = new Bitmap(DesktopSoftToken.Properties.Resources.logo);
                    
                    // Try set the logo image from the stored location 
                    using (FileStream stream = File.OpenRead(DesktopSoftTokenProgram.ThemeDataPath 
                        + DesktopSoftTokenProgram.CurrentToken.CustomerId + "/logo.png"))
                    {
                        // The image is decoded from an in-memory copy. The file is closed when the
                        // using block ends, while the copy stays referenced for the bitmap's
                        // lifetime.
                        MemoryStream buf = new MemoryStream();
                        buf.SetLength(stream.Length);
                        stream.Read(buf.GetBuffer(), 0, (int)stream.Length);
                        buf.Flush();
                        pictureBox1.Image = new Bitmap(buf);
                    }
                }
                catch (Exception)
                {
                    // Any failure to read the logo also resets the gradient, so a broken theme
                    // falls back completely to the defaults.
                    DesktopSoftTokenProgram.CURRENT_GRADIENT = DesktopSoftTokenProgram.DEFAULT_GRADIENT;
                    this.pictureBox1.Image = new Bitmap(DesktopSoftToken.Properties.Resources.logo);
                }
            }
            // Gradient    
            gradientPanel.StartColor = ColorTranslator.FromHtml(DesktopSoftTokenProgram.CURRENT_GRADIENT[0]);
            // Only the first and last gradient entries are used. For example, a three-colour theme
            // uses entries 0 and 2, so the array must have at least one entry.
            gradientPanel.EndColor = ColorTranslator.FromHtml(DesktopSoftTokenProgram.CURRENT_GRADIENT[DesktopSoftTokenProgram.CURRENT_GRADIENT.Length - 1]);            
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        #endregion


        #region SYSTEM TRAY

        /// <summary>
        /// Ends the whole application, not just this form, from the tray's Exit item.
        /// </summary>
        private void OnExit(object sender, EventArgs e)
        {
            Application.Exit();
        }


        /// <summary>
        /// A tray double click either restores and activates the minimized window or minimizes and
        /// hides it, and sets the taskbar button to match.
        /// </summary>
        private void toggleWindowStateHandler(object sender, MouseEventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Visible = true;
                this.Show();
                if (this.Visible)
                    if (!this.Focused)
                        this.Activate();
                this.WindowState = FormWindowState.Normal;
                this.ShowInTaskbar = true;
            }
            else
            {
                this.WindowState = FormWindowState.Minimized;
                this.Visible = false;
                this.ShowInTaskbar = false;
            }

        }

        #endregion


        #region TOKEN GENERATION

        /// <summary>
        /// Runs on the display thread. It fills the cache once, then on each 30-second pass shows
        /// and removes the next code. When the cache is empty, it switches the form back to
        /// "generate". The loop ends once bClosing is set.
        /// </summary>
        private void OTPgenloop()
        {
            // Initial Refresh
            generateOTP();
            while (!bClosing)
            {
                if (tokenCache.Count == 0)
                    this.Invoke((MethodInvoker)(() => NoTokenGeneratedMode()));
                else
                {
                    this.Invoke((MethodInvoker)(() =>
                    {
                        // Remove from relevant sub-label
                        token_label.Text = tokenCache[0];
                        fade_label.Text = "Double click to copy OTP to clipboard"; // added text fade out to the logo
                        tokenCache.RemoveAt(0);
                    }));
                }
                Thread.Sleep(tokenRefreshTime * 1000);
            }
        }

        /// <summary>
        /// The mutual flow. It sends a SHA-1 hash of the certificate with a fresh 32-byte random
        /// challenge, then polls every 2 seconds for a reply starting with "s". It checks the
        /// server's signature over the challenge, shows a response code for the challenge the
        /// server sent back, and polls again until the server confirms. updateView reflects each
        /// state change.
        /// </summary>
        private void MutualAuthThread()
        {
            DesktopSoftTokenProgram.CurrentToken.state = MutualState.PENDING_SERVER_REQUEST;
            if (!bClosing)
                this.Invoke((MethodInvoker)(() => updateView()));

            SHA1 sha = SHA1.Create();
            byte[] certSha1 = sha.ComputeHash(DesktopSoftTokenProgram.CurrentToken.Cert, 0,
                DesktopSoftTokenProgram.CurrentToken.Cert.Length);

            DesktopSoftTokenProgram.CurrentToken.challenge = new byte[32];
            RandomNumberGenerator rand = RandomNumberGenerator.Create();
            rand.GetBytes(DesktopSoftTokenProgram.CurrentToken.challenge);

            // The request's reply is not read; only the later appcheck reply carries the server's
            // answer.
            Util.LoadURL(DesktopSoftTokenProgram.BASE_PROVISIONING_URL
                + "?type=mutual"
                + "&action=apprequest"
                + "&certHash=" + Util.URLencode(certSha1)
                + "&tokenID=" + DesktopSoftTokenProgram.CurrentToken.TokenSerial
                + "&challenge=" + Util.URLencode(DesktopSoftTokenProgram.CurrentToken.challenge)
            );

            DesktopSoftTokenProgram.CurrentToken.state = MutualState.WAITING_FOR_SERVER;

            if (!bClosing)
                this.Invoke((MethodInvoker)(() => updateView()));

            while (true)
            {
                String result = Util.LoadURL(DesktopSoftTokenProgram.BASE_PROVISIONING_URL
                    + "?type=mutual"
                    + "&action=appcheck"
                    + "&certHash=" + Util.URLencode(certSha1)
                    + "&tokenID=" + DesktopSoftTokenProgram.CurrentToken.TokenSerial
                );

                if (result.StartsWith("s"))
                {
                    // The text after "s" holds two space-separated fields: field 0 is the
                    // URL-encoded signature, and field 1 is the server's own challenge, which the
                    // response code is computed from.
                    String[] reply = result.Substring(1).Split(' ');

                    X509Certificate2 cert = new X509Certificate2(DesktopSoftTokenProgram.CurrentToken.Cert);
                    PublicKey key = cert.PublicKey;
                    RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)key.Key;
                    SHA1 sha1 = System.Security.Cryptography.SHA1.Create();
                    // The server signs the app's challenge with its certificate's key; any other reply is refused.
                    if (!rsa.VerifyHash(sha1.ComputeHash(DesktopSoftTokenProgram.CurrentToken.challenge, 0, DesktopSoftTokenProgram.CurrentToken.challenge.Length),
                        CryptoConfig.MapNameToOID("SHA1"), Util.URLdecode(reply[0])))
                    {
                        DesktopSoftTokenProgram.CurrentToken.state = MutualState.ERROR;
                        if (!bClosing)
                            this.Invoke((MethodInvoker)(() => updateView()));
                        return;
                    }
                    // The server challenge replaces the app's one here, so mutualOTP works on the
                    // value the server sent.
                    DesktopSoftTokenProgram.CurrentToken.state = MutualState.TOKEN_READY;
                    DesktopSoftTokenProgram.CurrentToken.challenge = Util.URLdecode(reply[1]);
                    break;
                }
                else
                {
                    Thread.Sleep(2000);
                }
            }

            if (!bClosing)
                this.Invoke((MethodInvoker)(() => updateView()));
            // mutualOTP writes the response code over the "Token Ready" placeholder that
            // updateView has just set.
            mutualOTP();

            // Keeps polling appfinalise every 2 seconds until the server confirms, then the form
            // returns to "generate".
            while (DesktopSoftTokenProgram.CurrentToken.state == MutualState.TOKEN_READY)
            {
                String confirm = Util.LoadURL(DesktopSoftTokenProgram.BASE_PROVISIONING_URL
                    + "?type=mutual"
                    + "&action=appfinalise"
                    + "&certHash=" + Util.URLencode(certSha1)
                    + "&tokenID=" + DesktopSoftTokenProgram.CurrentToken.TokenSerial
                );

                if (confirm.StartsWith("s"))
                {
                    break;
                }
                else
                {
                    Thread.Sleep(2000);
                }
            }

            if (!bClosing)
                this.Invoke((MethodInvoker)(() => NoTokenGeneratedMode()));
        }

        /// <summary>
        /// Maps each mutual state to a placeholder in the code label and a status line. A state not
        /// listed leaves both labels as they are.
        /// </summary>
        private void updateView()
        {
            if (DesktopSoftTokenProgram.CurrentToken.state == MutualState.PENDING_SERVER_REQUEST)
            {
                token_label.Text = ">>>>>>";
                info_label.Text = "Mutual Auth: Sending Challenge";
            }
            else if (DesktopSoftTokenProgram.CurrentToken.state == MutualState.WAITING_FOR_SERVER)
            {
                token_label.Text = "<<<<<<";
                info_label.Text = "Mutual Auth: Awaiting Response";
            }
            else if (DesktopSoftTokenProgram.CurrentToken.state == MutualState.TOKEN_READY)
            {
                token_label.Text = "------";
                info_label.Text = "Mutual Auth: Token Ready";
            }
            else if (DesktopSoftTokenProgram.CurrentToken.state == MutualState.ERROR)
            {
                token_label.Text = "!!!!!!";
                info_label.Text = "Mutual Auth: Error!";
            }
        }

        /// <summary>
        /// Does nothing until a server challenge is stored. Otherwise it decrypts the seed with the
        /// current password on the UI thread and shows the response to the challenge.
        /// </summary>
        private void mutualOTP()
        {
            if (DesktopSoftTokenProgram.CurrentToken.challenge != null && !bClosing)
            {
                this.Invoke((MethodInvoker)(() =>
                {
                    bool exception;
                    token_label.Text = Crypto.GenResponse(DesktopSoftTokenProgram.CurrentToken.GetDecryptedSeed(DesktopSoftTokenProgram.Password, out exception), DesktopSoftTokenProgram.CurrentToken.challenge);
                    Trace.Assert(!exception);
                }));
            }
        }

        /// <summary>
        /// Builds five codes for consecutive time steps, starting at the current one, and swaps
        /// them into tokenCache in one assignment. The SHA-256 hash of the seed only goes into the
        /// log; the codes themselves are made from the decrypted seed.
        /// </summary>
        private void generateOTP()
        {
            bool exception;

            // sha2 the decrypted token seed
            byte[] key = (System.Environment.OSVersion.Version.Major >= 6)
                ? new SHA256CryptoServiceProvider().ComputeHash(DesktopSoftTokenProgram.CurrentToken.GetDecryptedSeed(DesktopSoftTokenProgram.Password, out exception))
                : new SHA256Managed().ComputeHash(DesktopSoftTokenProgram.CurrentToken.GetDecryptedSeed(DesktopSoftTokenProgram.Password, out exception));

            Trace.Assert(!exception);
            // get the current token counter, something to do with time based tokens = seconds since 1/1/1970
            Int64 epochtime = (Int64)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + (DesktopSoftToken.Properties.Settings.Default.serverTime ? (serverOffset != null ? (long) serverOffset : 0) : 0);
            // Integer division, so every second within the same 30-second window gives the same
            // counter.
            epochtime /= tokenRefreshTime;

            // record hash and time (the display loop and the time check both get here)
            lock (genLogData)
                genLogData.AddLast(new logData(ByteArrayToString(key), DateTime.UtcNow, epochtime));

            // generate the next few (5) time based tokens
            List<String> newTokenCache = new List<String>();
            for (int i = 0; i < numberOfTokensCached; i++)
            {
                // Entry i is the code for counter epochtime + i, so index 0 belongs to the current
                // step and index 4 to the step two minutes later.
                newTokenCache.Add(Crypto.GenOTP(DesktopSoftTokenProgram.CurrentToken.GetDecryptedSeed(DesktopSoftTokenProgram.Password, out exception), (UInt32)(i + epochtime)));

                Trace.Assert(!exception);
            }

            tokenCache = newTokenCache;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits. For example, {0x0A, 0xFF} gives "0AFF",
        /// and a 32-byte SHA-256 hash gives 64 characters.
        /// </summary>
        private static String ByteArrayToString(byte[] arrInput)
        {
            StringBuilder output = new StringBuilder(arrInput.Length);
            for (int i = 0; i < arrInput.Length; i++)
            {
                output.Append(arrInput[i].ToString("X2"));
            }
            return output.ToString();
        }

        #endregion


        #region GUI WIDGETS

        private void AboutHandler(object sender, EventArgs e)
        {
            AboutScreen aboutScreen = new AboutScreen();
            replaceCurrentScreen(aboutScreen);
        }

        /// <summary>
        /// The settings dialog is modal, so the theme refresh below runs only after it closes and
        /// picks up whatever it changed.
        /// </summary>
        private void SettingHandler(object sender, EventArgs e)
        {
            SettingScreen settingScreen = new SettingScreen(this);
            replaceCurrentScreen(settingScreen);
            // Refresh the gradient and logo
            this.TokenDetailsChanged();
            this.Refresh();

        }

        /// <summary>
        /// The one button changes meaning with the mode: it loads a token in "initialize" and asks
        /// for the password in "generate". In "generating" the button is hidden.
        /// </summary>
        private void activateButtonHandler(object sender, EventArgs e)
        {
            if (mode == "initialize")
            {
                LoadTokenHandler(sender, e);
            }
            else if (mode == "generate")
            {
                GenerateTokenHandler(sender, e);
            }
        }

        /// <summary>
        /// After the modal dialog closes, a running display thread is restarted if codes are being
        /// shown. OTPgenloop decrypts the seed again from DesktopSoftTokenProgram.Password, so the
        /// rebuilt codes use the password held after the change.
        /// </summary>
        private void ChangePasswordHandler(object sender, EventArgs e)
        {
            ChangePasswordScreen changePasswordScreen = new ChangePasswordScreen(this);
            replaceCurrentScreen(changePasswordScreen);
            if (mode == "generating")
            {
                if (timerThread != null)
                {
                    timerThread.Abort();
                }
                if (DesktopSoftTokenProgram.CurrentToken.Cert == null)
                {
                    timerThread = new Thread(new ThreadStart(OTPgenloop));
                }
                else
                {
                    timerThread = new Thread(new ThreadStart(MutualAuthThread));
                }
                timerThread.Start();
            }
        }

        private void LoadTokenHandler(object sender, EventArgs e)
        {
            this.loadingScreen = new LoadingScreen(this);
            replaceCurrentScreen(this.loadingScreen);
        }

        private void GenerateTokenHandler(object sender = null, EventArgs e = null)
        {
            VerifyPasswordScreen verifyPasswordScreen = new VerifyPasswordScreen(this);
            replaceCurrentScreen(verifyPasswordScreen);
        }

        /// <summary>
        /// Hides and closes the last dialog opened through replaceCurrentScreen, if any, and
        /// forgets it.
        /// </summary>
        public void clearScreen()
        {
            // check if there is any screen opened, if there is close it.
            if (currentScreen != null)
            {
                currentScreen.Hide();
                currentScreen.Close();
                currentScreen = null;
            }

        }

        /// <summary>
        /// ShowDialog blocks until the new screen closes, so callers continue only after the user
        /// is done with it.
        /// </summary>
        public void replaceCurrentScreen(Form newScreen)
        {
            clearScreen();
            currentScreen = newScreen;
            newScreen.ShowDialog(this);
        }

        private void ShowContextMenu(object sender, EventArgs e)
        {
            // The menu is placed in screen coordinates: the form's position plus the button's
            // offset, shifted 60 pixels down.
            contextMenuStrip.Show(this.Location.X + contextButton.Location.X, this.Location.Y + contextButton.Location.Y + 60);
        }

        /// <summary>
        /// These are two separate checks rather than an else-if. In "generate" the password dialog
        /// opens first; if it leaves the form in "generating", the code shown is copied in the same
        /// click.
        /// </summary>
        private void CopyToClipboardHandler(object sender, EventArgs e)
        {
            if (mode == "generate")
            {
                GenerateTokenHandler(sender, e);
            }
            if (mode == "generating")
            {
                Clipboard.SetDataObject(token_label.Text);
            }
        }

        /// <summary>
        /// Opens the token management screen modally, then repaints so any change of current token
        /// shows.
        /// </summary>
        private void TokenManagementHandler(object sender, EventArgs e)
        {
            TokenManagementScreen tokenManagementScreen = new TokenManagementScreen(this);
            replaceCurrentScreen(tokenManagementScreen);
            this.Refresh();
        }

        #endregion
 

        private void gradientPanel_Paint(object sender, PaintEventArgs e)
        {

        }


        #region EVENT HANDLERS
        private void pictureBox1_Click(object sender, EventArgs e)
        {

        }

        private void pictureBox2_Click(object sender, EventArgs e)
        {

        }

        private void actionButton_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Hover image for the current mode: the generate artwork in "generate", the initialise
        /// artwork in any other mode.
        /// </summary>
        private void actionButton_MouseEnter(object sender, EventArgs e)
        {
            if (mode == "generate")
            {
                actionButton.BackgroundImage = global::DesktopSoftToken.Properties.Resources.generatehover;
            }
            else
            {
                actionButton.BackgroundImage = global::DesktopSoftToken.Properties.Resources.initialisehover;
            }
        }

        private void actionButton_MouseLeave(object sender, EventArgs e)
        {
            if (mode == "generate")
            {
                actionButton.BackgroundImage = global::DesktopSoftToken.Properties.Resources.generate;
            }
            else
            {
                actionButton.BackgroundImage = global::DesktopSoftToken.Properties.Resources.initialise;
            }
        }

        private void actionButton_MouseDown(object sender, MouseEventArgs e)
        {
            if (mode == "generate")
            {
                actionButton.BackgroundImage = global::DesktopSoftToken.Properties.Resources.generatedown;
            }
            else
            {
                actionButton.BackgroundImage = global::DesktopSoftToken.Properties.Resources.initialisedown;
            }
        }

        /// <summary>
        /// Copies whatever the code label shows at that moment and puts a note in the fading label.
        /// </summary>
        private void DoubleClickCopyHandler(object sender, EventArgs e)
        {
            Clipboard.SetDataObject(token_label.Text);
            fade_label.Text = "OTP copied"; // added text fade out to the logo
        }

        private void fade_label_Click(object sender, EventArgs e)
        {

        }

        private void top_label_Click(object sender, EventArgs e)
        {

        }

        private void MainScreen_Load(object sender, EventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// Writes every entry in genLogData to log.txt under the user data folder, replacing any
        /// earlier file. Each entry is written as hash, time and counter lines followed by a blank
        /// line. The folder is created first if it is missing.
        /// </summary>
        private void generateLogHandler(object sender, EventArgs e)
        {

            String path = Path.Combine(DesktopSoftTokenProgram.UserDataPath, "log.txt");
            Directory.CreateDirectory(DesktopSoftTokenProgram.UserDataPath);

            using (StreamWriter outputFile = new StreamWriter(path, false))
            {
                
                foreach (logData data in genLogData)
                {
                    outputFile.WriteLine(String.Format("Token Hash: {0}", data.keyHash));
                    outputFile.WriteLine(String.Format("Generated Time: {0}", data.generatedTime));
                    outputFile.WriteLine(String.Format("Counter: {0}", data.counter));
                    outputFile.WriteLine();
                }
            }

            String message = String.Format("Please send an email to your technical support personnel and attach the file located at: {0}", path);
            
            MessageBox.Show(message);
        }

        /// <summary>
        /// Only raises the flag; the background threads check it before their next Invoke.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            bClosing = true;
        }

        /// <summary>
        /// Hides the form on minimize, the same as the resize handler set in the constructor.
        /// </summary>
        private void HideWhenMinimized(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
                this.Hide();
        }

        /// <summary>
        /// One generation record: the hex SHA-256 of the decrypted seed, the UTC time of the call
        /// and the counter used for the first cached code.
        /// </summary>
        private class logData
        {
            public String keyHash { get; set; }
            public DateTime generatedTime { get; set; }
            public long counter { get; set; }

            public logData(String kHash, DateTime genTime, long counter)
            {
                this.keyHash = kHash;
                this.generatedTime = genTime;
                this.counter = counter;
            }
        }
    }
}
