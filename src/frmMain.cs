/*
 * Runs a tray-resident Windows CE form that fetches a text timestamp over TCP from a configured
 * server and sets the device clock from it. Each time the form is activated, it rereads settings
 * and a hashed registration string from the registry, plus a hashed first-run date that drives a
 * 15-day trial limit. A one-second timer counts down the check interval. At each check it uses the
 * last attempt time, the sync interval and the retry count to decide whether to call myTimeSync.
 * myTimeSync connects, reads up to 64 bytes, lines the reply up against the stored format pattern,
 * parses it and passes the fields to SetSystemTime. The buttons and the timer share the countdown,
 * retry and last-attempt fields, and the buttons reset them before use.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;
using System.Text;

using Microsoft.Win32;

namespace mTimeSync
{
    public class frmMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// myApp serves as the window title set in InitializeComponent, which FindWindow searches
        /// for. It is also the prefix a decoded registration string must start with.
        /// </summary>
        public const string myApp = "mTimeSync";
        /// <summary>
        /// Key under HKLM holding CheckEvery, Port, Primary, PrimaryFormat, Registration, Retries,
        /// Start and SyncEvery, all read in frmMain_Activated.
        /// </summary>
        public const string stAppKey = @"\Software\EvveRix.co.uk\mTimeSync";
        /// <summary>
        /// Key under HKCR whose Date value holds the hashed date the trial began; frmMain_Activated
        /// creates the key when it cannot be opened.
        /// </summary>
        public const string stRegKey = @"\CLSID\{2FCEE605-99D5-40a5-8CAF-0C9A768D5EAB}\InprocServer32";

        internal System.Windows.Forms.Label Label11;
        internal System.Windows.Forms.Label Label9;
        internal System.Windows.Forms.Label Label8;
        internal System.Windows.Forms.Button btnSyncNow;
        internal System.Windows.Forms.MainMenu MainMenu;
        internal System.Windows.Forms.Label Label7;
        internal System.Windows.Forms.Label Label6;
        internal System.Windows.Forms.TextBox txtStatus;
        internal System.Windows.Forms.TextBox txtLastSync;
        internal System.Windows.Forms.Button btnStart;
        internal System.Windows.Forms.Button btnStop;
        internal System.Windows.Forms.Label Label4;
        internal System.Windows.Forms.TextBox txtPort;
        internal System.Windows.Forms.Label Label3;
        internal System.Windows.Forms.TextBox txtPrimaryNTP;
        internal Microsoft.WindowsCE.Forms.InputPanel InputPanel1;
        internal System.Windows.Forms.Timer Timer;
        internal System.Windows.Forms.Label Label1;
        internal System.Windows.Forms.Label label10;
        private System.Windows.Forms.CheckBox chkStartSyncing;
        internal System.Windows.Forms.MenuItem mnuHelp;
        internal System.Windows.Forms.MenuItem mnuHelpAbout;
        private System.Windows.Forms.MenuItem mnuTools;
        private System.Windows.Forms.MenuItem mnuToolsOptions;
        internal System.Windows.Forms.TextBox txtCheckEvery;
        internal System.Windows.Forms.TextBox txtSyncEvery;
        private System.Windows.Forms.Label lblDays;
        private System.Windows.Forms.Label lblThisSoftwareIs;
        private System.Windows.Forms.Label lblRegistered;
        private System.Windows.Forms.Label lblTrialTimeRemaining;
        internal System.Windows.Forms.MenuItem mnuToolsExit;
        private System.Windows.Forms.MenuItem mnuToolsRegistration;
        private System.Windows.Forms.MenuItem menuItem1;
        internal System.Windows.Forms.TextBox txtRetries;

        /// <summary>
        /// coredll.dll is the Windows CE system library; these entries find and focus the app
        /// window and set the clock. SetSystemTime treats the struct as UTC, whereas SetLocalTime
        /// would use the local zone.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

		[DllImport("coredll.dll")]
        internal static extern int SetForegroundWindow(IntPtr hWnd);

        [DllImport("coredll.dll")]
        public static extern uint SetLocalTime(ref SYSTEMTIME lpSystemTime);
        [DllImport("coredll.dll")]
        public static extern uint SetSystemTime(ref SYSTEMTIME lpSystemTime);

        private MyNotifyIcon myNotifyIcon;
        private MyRegistry myRegistry;
        private MyRegistration myRegistration;

        /// <summary>
        /// Seconds left before the next check; Timer_Tick decrements it once per one-second tick
        /// and acts only when it is already zero.
        /// </summary>
        public int inCountdown;
		/// <summary>
		/// Number of the current attempt, starting at 1; raised after each failed connect or read
		/// and compared against inRetries.
		/// </summary>
		public int inRetry;
        /// <summary>
        /// Stamped at the start of every attempt and again on success; the next scheduled sync is
        /// measured from it.
        /// </summary>
        public DateTime daLastAttemptedSync;
        public DateTime daNextSync;
        public int inCheckEvery;
        public string stDate;
        public int inDial;
        public int inPort;
        public string stPrimary;
        /// <summary>
        /// Pattern aligned character by character with the server reply; dots mark reply positions
        /// to ignore, as myTimeSync shows.
        /// </summary>
        public string stPrimaryFormat;
        public string stRegistration;
        public int inRetries;
        public int inStart;
        public int inSyncEvery;
        /// <summary>
        /// inSyncEvery converted from minutes to seconds, e.g. 60 becomes 3600.
        /// </summary>
        public int inSyncEverySecs;
        public string stSwitch;

        /// <summary>
        /// SetSystemTime expects a SYSTEMTIME structure populated.
        /// </summary>
        public struct SYSTEMTIME
        {
            /// <summary>
            /// Field order and ushort width match the native SYSTEMTIME layout, because the struct
            /// is passed by reference to native code; reordering fields would set the wrong clock
            /// values.
            /// </summary>
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

		/// <summary>
		/// Only stores the first argument and builds the helpers; settings are not read until
		/// frmMain_Activated.
		/// </summary>
		public frmMain(string stArg)
        {
            InitializeComponent();

            stSwitch = stArg;

			myNotifyIcon = new MyNotifyIcon();
			myRegistry = new MyRegistry();
            myRegistration = new MyRegistration();
			// Clicking the tray icon is the way the hidden window is shown again.
			myNotifyIcon.Click += new System.EventHandler(this.myNotifyIcon_Click);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.mnuHelp = new System.Windows.Forms.MenuItem();
            this.mnuHelpAbout = new System.Windows.Forms.MenuItem();
            this.mnuToolsExit = new System.Windows.Forms.MenuItem();
            this.Label11 = new System.Windows.Forms.Label();
            this.Label9 = new System.Windows.Forms.Label();
            this.Label8 = new System.Windows.Forms.Label();
            this.btnSyncNow = new System.Windows.Forms.Button();
            this.MainMenu = new System.Windows.Forms.MainMenu();
            this.mnuTools = new System.Windows.Forms.MenuItem();
            this.mnuToolsOptions = new System.Windows.Forms.MenuItem();
            this.mnuToolsRegistration = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.Label7 = new System.Windows.Forms.Label();
            this.Label6 = new System.Windows.Forms.Label();
            this.txtStatus = new System.Windows.Forms.TextBox();
            this.txtLastSync = new System.Windows.Forms.TextBox();
            this.btnStart = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.Label4 = new System.Windows.Forms.Label();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.Label3 = new System.Windows.Forms.Label();
            this.txtPrimaryNTP = new System.Windows.Forms.TextBox();
            this.InputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
            this.Timer = new System.Windows.Forms.Timer();
            this.Label1 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.chkStartSyncing = new System.Windows.Forms.CheckBox();
            this.txtCheckEvery = new System.Windows.Forms.TextBox();
            this.txtSyncEvery = new System.Windows.Forms.TextBox();
            this.txtRetries = new System.Windows.Forms.TextBox();
            this.lblThisSoftwareIs = new System.Windows.Forms.Label();
            this.lblDays = new System.Windows.Forms.Label();
            this.lblTrialTimeRemaining = new System.Windows.Forms.Label();
            this.lblRegistered = new System.Windows.Forms.Label();
            this.mnuHelp.MenuItems.Add(this.mnuHelpAbout);
            this.mnuHelp.Text = "&Help";
            this.mnuHelpAbout.Text = "&About mTimeSync...";
            this.mnuHelpAbout.Click += new System.EventHandler(this.mnuHelpAbout_Click);
            this.mnuToolsExit.Text = "E&xit";
            this.mnuToolsExit.Click += new System.EventHandler(this.mnuToolsExit_Click);
            // 
            // Label11
            // 
            this.Label11.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.Label11.Location = new System.Drawing.Point(144, 64);
            this.Label11.Size = new System.Drawing.Size(32, 16);
            this.Label11.Text = " mins";
            // 
            // Label9
            // 
            this.Label9.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.Label9.Location = new System.Drawing.Point(56, 64);
            this.Label9.Size = new System.Drawing.Size(32, 16);
            this.Label9.Text = " secs";
            // 
            // Label8
            // 
            this.Label8.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.Label8.Location = new System.Drawing.Point(8, 48);
            this.Label8.Size = new System.Drawing.Size(72, 16);
            this.Label8.Text = "Check Every:";
            // 
            // btnSyncNow
            // 
            this.btnSyncNow.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.btnSyncNow.Location = new System.Drawing.Point(80, 200);
            this.btnSyncNow.Size = new System.Drawing.Size(80, 24);
            this.btnSyncNow.Text = "Sync Now!";
            this.btnSyncNow.Click += new System.EventHandler(this.btnSyncNow_Click);
            this.MainMenu.MenuItems.Add(this.mnuTools);
            this.MainMenu.MenuItems.Add(this.mnuHelp);
            this.mnuTools.MenuItems.Add(this.mnuToolsOptions);
            this.mnuTools.MenuItems.Add(this.mnuToolsRegistration);
            this.mnuTools.MenuItems.Add(this.menuItem1);
            this.mnuTools.MenuItems.Add(this.mnuToolsExit);
            this.mnuTools.Text = "&Tools";
            this.mnuToolsOptions.Text = "&Options...";
            this.mnuToolsOptions.Click += new System.EventHandler(this.mnuToolsOptions_Click);
            this.mnuToolsRegistration.Text = "&Registration...";
            this.mnuToolsRegistration.Click += new System.EventHandler(this.mnuToolsRegistration_Click);
            this.menuItem1.Text = "-";
            // 
            // Label7
            // 
            this.Label7.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.Label7.Location = new System.Drawing.Point(8, 88);
            this.Label7.Size = new System.Drawing.Size(112, 16);
            this.Label7.Text = "Last Successful Sync:";
            // 
            // Label6
            // 
            this.Label6.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.Label6.Location = new System.Drawing.Point(8, 128);
            this.Label6.Size = new System.Drawing.Size(68, 16);
            this.Label6.Text = "Status:";
            // 
            // txtStatus
            // 
            this.txtStatus.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.txtStatus.Location = new System.Drawing.Point(8, 144);
            this.txtStatus.ReadOnly = true;
            this.txtStatus.Size = new System.Drawing.Size(224, 21);
            this.txtStatus.Text = "-";
            // 
            // txtLastSync
            // 
            this.txtLastSync.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.txtLastSync.Location = new System.Drawing.Point(8, 104);
            this.txtLastSync.ReadOnly = true;
            this.txtLastSync.Size = new System.Drawing.Size(128, 21);
            this.txtLastSync.Text = "-";
            // 
            // btnStart
            // 
            this.btnStart.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.btnStart.Location = new System.Drawing.Point(144, 102);
            this.btnStart.Size = new System.Drawing.Size(40, 24);
            this.btnStart.Text = "Start";
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnStop
            // 
            this.btnStop.Enabled = false;
            this.btnStop.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.btnStop.Location = new System.Drawing.Point(192, 102);
            this.btnStop.Size = new System.Drawing.Size(40, 24);
            this.btnStop.Text = "Stop";
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // Label4
            // 
            this.Label4.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.Label4.Location = new System.Drawing.Point(96, 48);
            this.Label4.Size = new System.Drawing.Size(64, 16);
            this.Label4.Text = "Sync Every:";
            // 
            // txtPort
            // 
            this.txtPort.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.txtPort.Location = new System.Drawing.Point(200, 24);
            this.txtPort.ReadOnly = true;
            this.txtPort.Size = new System.Drawing.Size(32, 21);
            this.txtPort.Text = "";
            // 
            // Label3
            // 
            this.Label3.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.Label3.Location = new System.Drawing.Point(200, 8);
            this.Label3.Size = new System.Drawing.Size(32, 16);
            this.Label3.Text = "Port:";
            // 
            // txtPrimaryNTP
            // 
            this.txtPrimaryNTP.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.txtPrimaryNTP.Location = new System.Drawing.Point(8, 24);
            this.txtPrimaryNTP.ReadOnly = true;
            this.txtPrimaryNTP.Size = new System.Drawing.Size(184, 21);
            this.txtPrimaryNTP.Text = "";
            // 
            // Timer
            // 
            this.Timer.Interval = 1000;
            this.Timer.Tick += new System.EventHandler(this.Timer_Tick);
            // 
            // Label1
            // 
            this.Label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.Label1.Location = new System.Drawing.Point(8, 8);
            this.Label1.Size = new System.Drawing.Size(88, 16);
            this.Label1.Text = "NTP Server:";
            // 
            // label10
            // 
            this.label10.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.label10.Location = new System.Drawing.Point(184, 48);
            this.label10.Size = new System.Drawing.Size(48, 16);
            this.label10.Text = "Retries:";
            // 
            // chkStartSyncing
            // 
            this.chkStartSyncing.Enabled = false;
            this.chkStartSyncing.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.chkStartSyncing.Location = new System.Drawing.Point(8, 176);
            this.chkStartSyncing.Size = new System.Drawing.Size(200, 16);
            this.chkStartSyncing.Text = "Start sync\'ing when program is run";
            // 
            // txtCheckEvery
            // 
            this.txtCheckEvery.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.txtCheckEvery.Location = new System.Drawing.Point(8, 64);
            this.txtCheckEvery.ReadOnly = true;
            this.txtCheckEvery.Size = new System.Drawing.Size(48, 21);
            this.txtCheckEvery.Text = "";
            // 
            // txtSyncEvery
            // 
            this.txtSyncEvery.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.txtSyncEvery.Location = new System.Drawing.Point(96, 64);
            this.txtSyncEvery.ReadOnly = true;
            this.txtSyncEvery.Size = new System.Drawing.Size(48, 21);
            this.txtSyncEvery.Text = "";
            // 
            // txtRetries
            // 
            this.txtRetries.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.txtRetries.Location = new System.Drawing.Point(184, 64);
            this.txtRetries.ReadOnly = true;
            this.txtRetries.Size = new System.Drawing.Size(48, 21);
            this.txtRetries.Text = "";
            // 
            // lblThisSoftwareIs
            // 
            this.lblThisSoftwareIs.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.lblThisSoftwareIs.Location = new System.Drawing.Point(8, 232);
            this.lblThisSoftwareIs.Size = new System.Drawing.Size(88, 16);
            this.lblThisSoftwareIs.Text = "This software is";
            this.lblThisSoftwareIs.Visible = false;
            // 
            // lblDays
            // 
            this.lblDays.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblDays.Location = new System.Drawing.Point(112, 248);
            this.lblDays.Size = new System.Drawing.Size(120, 16);
            this.lblDays.Text = "15 days";
            this.lblDays.Visible = false;
            // 
            // lblTrialTimeRemaining
            // 
            this.lblTrialTimeRemaining.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.lblTrialTimeRemaining.Location = new System.Drawing.Point(8, 248);
            this.lblTrialTimeRemaining.Size = new System.Drawing.Size(112, 16);
            this.lblTrialTimeRemaining.Text = "Trial time remaining:";
            this.lblTrialTimeRemaining.Visible = false;
            // 
            // lblRegistered
            // 
            this.lblRegistered.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblRegistered.Location = new System.Drawing.Point(88, 232);
            this.lblRegistered.Size = new System.Drawing.Size(144, 16);
            this.lblRegistered.Text = "Unregistered";
            this.lblRegistered.Visible = false;
            // 
            // frmMain
            // 
            this.ClientSize = new System.Drawing.Size(498, 270);
            this.Controls.Add(this.lblRegistered);
            this.Controls.Add(this.lblDays);
            this.Controls.Add(this.lblTrialTimeRemaining);
            this.Controls.Add(this.lblThisSoftwareIs);
            this.Controls.Add(this.txtRetries);
            this.Controls.Add(this.txtSyncEvery);
            this.Controls.Add(this.txtCheckEvery);
            this.Controls.Add(this.chkStartSyncing);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.Label11);
            this.Controls.Add(this.Label9);
            this.Controls.Add(this.Label8);
            this.Controls.Add(this.btnSyncNow);
            this.Controls.Add(this.Label7);
            this.Controls.Add(this.Label6);
            this.Controls.Add(this.txtStatus);
            this.Controls.Add(this.txtLastSync);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.Label4);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.txtPrimaryNTP);
            this.Controls.Add(this.Label1);
            this.Menu = this.MainMenu;
            this.Text = myApp;
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.Activated += new System.EventHandler(this.frmMain_Activated);

        }

		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] stArgArray) 
		{
            // With no arguments the form receives an empty string rather than null.
            string stArg = "";

            // Check for command-line arguments
            if (stArgArray.Length > 0)
            {
                stArg = stArgArray[0];
            }

			Application.Run(new frmMain(stArg));
		}

        private void frmMain_Load(object sender, System.EventArgs e)
        {
            // Starts hidden; the window only appears after a tray icon click.
            this.Visible = false;
            myNotifyIcon.Add();

            // Onload
            if (inStart == 1)
            {
                this.btnStart_Click(null, null);
            }
        }

		private void myNotifyIcon_Click(object sender, System.EventArgs e) 
		{
			// The handle is found by window title, which InitializeComponent set to myApp.
			IntPtr windowHandle = FindWindow(null, myApp);
			this.Visible = true;
			SetForegroundWindow(windowHandle);
		}

		private void frmMain_Activated(object sender, System.EventArgs e)
		{
            // Runs on every activation, so the registry is reread and the trial and registration
            // state recomputed each time the window comes to the front.
            uint rk = 0;

            // Read registry keys
            rk = myRegistry.OpenKey("HKCR", stRegKey);
            // An rk of zero means the key could not be opened.
            if (rk != 0)
            {
                stDate = myRegistry.ReadString(rk, "Date");
            }
            else
            {
                // The new key has no Date value, so stDate is empty and the trial start date is
                // written further down.
                myRegistry.CreateKey("HKCR", stRegKey);
                stDate = "";
            }

            myRegistry.CloseKey(rk);

			//
			// Read values from registry
			//
			
			rk = myRegistry.OpenKey("HKLM", stAppKey);
			
			if ( rk != 0 )
			{
				// Settings go into fields and are mirrored into the read-only text boxes;
				// myTimeSync takes host and port from those boxes.
				inCheckEvery = myRegistry.ReadDWord(rk, "CheckEvery");
                inPort = myRegistry.ReadDWord(rk, "Port");
                stPrimary = myRegistry.ReadString(rk, "Primary");
                stPrimaryFormat = myRegistry.ReadString(rk, "PrimaryFormat");
                stRegistration = myRegistry.ReadString(rk, "Registration");
                inRetries = myRegistry.ReadDWord(rk, "Retries");
                inStart = myRegistry.ReadDWord(rk, "Start");
                inSyncEvery = myRegistry.ReadDWord(rk, "SyncEvery");

                txtCheckEvery.Text = Convert.ToString(inCheckEvery);
                txtPort.Text = Convert.ToString(inPort);
                txtPrimaryNTP.Text = stPrimary;
                txtRetries.Text = Convert.ToString(inRetries);
                chkStartSyncing.Checked = Convert.ToBoolean(inStart);
                txtSyncEvery.Text = Convert.ToString(inSyncEvery);
            
                this.Refresh();
                
                myRegistry.CloseKey(rk);
            }
            else
            {
                // Without settings the timer is stopped and only Start stays enabled.
                txtStatus.Text = "Missing registry key. Please re-install software.";
                Timer.Enabled = false;
                btnStart.Enabled = true;
                btnStop.Enabled = false;
            }

            // Check registration
            if (stRegistration != "")
            {
              try
              {
                string stUnhash = myRegistration.UnHash(stRegistration);

                // Compares only the first myApp.Length characters, ignoring case, so a decoded
                // string that starts with the app name counts as registered. Any error while
                // decoding falls to the catch and leaves the label Unregistered.
                int inCompare = String.Compare(myApp, 0, stUnhash, 0, myApp.Length, true, System.Globalization.CultureInfo.InvariantCulture);
                if (inCompare == 0)
                {
                    lblThisSoftwareIs.Visible = false;
                    lblRegistered.Visible = false;
                    lblTrialTimeRemaining.Visible = false;
                    lblDays.Visible = false;
                    lblRegistered.Text = "Registered";

                    btnSyncNow.Enabled = true;
                    chkStartSyncing.Checked = Convert.ToBoolean(inStart);
                    if (Convert.ToBoolean(inStart))
                    {
                        this.btnStart.Enabled = false;
                        this.btnStop.Enabled = true;
                        // Checking Timer.Enabled first keeps a running countdown from being reset
                        // every time the window is activated.
                        if (Timer.Enabled == false)
                        {
                            Timer.Enabled = true;
	                        inCountdown = inCheckEvery;
		                    inRetry = 1;
                            inSyncEverySecs = inSyncEvery * 60;
                            txtStatus.Text = "Waiting...";
                        }
                    }
                    else
                    { 
                        Timer.Enabled = false;
                        btnStart.Enabled = true;
                        btnStop.Enabled = false;
                    }
                }
                else
                {
                    lblRegistered.Text = "Unregistered";
                }
              }
              catch
              {
                  lblRegistered.Text = "Unregistered";
              }
            }

            // This branch also runs when no registration is stored, since the label's designer
            // text is Unregistered.
            if (lblRegistered.Text == "Unregistered")
            {
                lblThisSoftwareIs.Visible = true;
                lblRegistered.Visible = true;
                lblTrialTimeRemaining.Visible = true;
                lblDays.Visible = true;

                // Get days used from registry
                if (stDate != "")
                {
                    // The stored date is decoded, parsed and compared at whole-day granularity
                    // with today's short date.
                    string stUnHash = myRegistration.UnHash(stDate);

                    DateTime daLast = Convert.ToDateTime(stUnHash);
                    DateTime daToday = Convert.ToDateTime(System.DateTime.Today.ToShortDateString());

                    TimeSpan t = daToday.Subtract(daLast);

                    // Example: a trial begun 10 days ago gives t.Days 10 and shows 5 days. At
                    // exactly 15 days it shows 0 days with buttons still enabled. From 16 days on,
                    // syncing is disabled.
                    if (t.Days <= 15)
                    {
                        lblDays.Text = Convert.ToString((15 - t.Days)) + " days";
                    }
                    else
                    {
                        lblDays.Text = "0 days";
                        btnSyncNow.Enabled = false;
                        btnStart.Enabled = false;
                        btnStop.Enabled = false;
                        chkStartSyncing.Checked = false;
                        // Only the in-memory value changes; the Start setting in the registry is
                        // left as it was.
                        inStart = Convert.ToInt16(false);
                    }
                }
                else
                {
                    // No date set in registry - set it now for 15 day expiry countdown
                    string stDate = System.DateTime.Today.ToShortDateString();
                    // The hashed date is written to HKCR; the stDate field stays empty until the
                    // next activation reads it back.
                    string stEncryptedDate = myRegistration.Hash(stDate);

                    rk = 0;

                    rk = myRegistry.OpenKey("HKCR", stRegKey);
                    if (rk != 0)
                    {
                        myRegistry.WriteString(rk, "Date", "REG_SZ", stEncryptedDate);
                        myRegistry.CloseKey(rk);
                    }

                }
            }
		}

        /// <summary>
        /// Arms the one-second timer and resets the counters. Timer_Tick acts only once the
        /// countdown is already zero, so the first check comes inCheckEvery+1 seconds after
        /// pressing Start, e.g. 31 seconds for a value of 30.
        /// </summary>
        private void btnStart_Click(object sender, System.EventArgs e)
        {
            Timer.Enabled = true;
            btnStart.Enabled = false;
            btnStop.Enabled = true;
            inCountdown = inCheckEvery;
            inRetry = 1;
            inSyncEverySecs = inSyncEvery * 60;
            txtStatus.Text = "Waiting...";
        }

        private void btnStop_Click(object sender, System.EventArgs e)
        {
            Timer.Enabled = false;
            btnStart.Enabled = true;
            btnStop.Enabled = false;
            inCountdown = 0;
            txtStatus.Text = "-";
        }

        /// <summary>
        /// Each tick either decrements the countdown or performs a check. At a check, attempts run
        /// only while inRetry &lt;= inRetries. Before a first success they run on every check;
        /// after it, only once inSyncEverySecs have passed since daLastAttemptedSync. A failure
        /// after an earlier success therefore waits a full interval, because the attempt restamped
        /// daLastAttemptedSync.
        /// </summary>
        private void Timer_Tick(object sender, System.EventArgs e)
        {
            if (inCountdown == 0)
            {
                if (inRetry <= inRetries)
                {
                    if (txtLastSync.Text == "-")
                    {
                    	myTimeSync();
                    }
                    else if (System.DateTime.Now > daLastAttemptedSync.AddSeconds(inSyncEverySecs))
                    {
                       myTimeSync();
                    }
                }
                // Countdown
                inCountdown = inCheckEvery;
                // Once the recomputed due time has passed, inRetry returns to 1, so exhausted
                // retries are allowed again. Example with Retries 3 and no server reachable:
                // attempts 1, 2 and 3 run on consecutive checks, and inRetry reaches 4. Attempts
                // then stop until a full sync interval after the last one.
                daNextSync = daLastAttemptedSync.AddSeconds(inSyncEverySecs);
                if (System.DateTime.Now > daNextSync)
                {
                    txtStatus.Text = "Waiting...";
                    inRetry = 1;
                }
            }
            else
            {
                inCountdown--;
            }
        }

        /// <summary>
        /// Bypasses the countdown and interval check. Because the attempt restamps
        /// daLastAttemptedSync, the timer's next scheduled sync is measured from this press.
        /// </summary>
        private void btnSyncNow_Click(object sender, System.EventArgs e)
        {
            inRetry = 1;
            myTimeSync();
        }

        private void mnuToolsExit_Click(object sender, System.EventArgs e)
        {
            // The tray icon is removed before the message loop ends.
            myNotifyIcon.Remove();
            Application.Exit();
        }

        private void mnuToolsOptions_Click(object sender, System.EventArgs e)
        {
            // Each click opens a new modeless window; this form picks up settings from the
            // registry only on its next activation.
            System.Windows.Forms.Form newForm = new frmOptions();
            newForm.Show();
        }

        private void mnuToolsRegistration_Click(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Form newForm = new frmRegistration();
            newForm.Show();
        }

        private void mnuHelpAbout_Click(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Form newForm = new frmAbout();
            newForm.Show();
        }

        /// <summary>
        /// Connect and read failures only raise inRetry and update the status, leaving retries to
        /// the timer. A parse or clock failure shows a message box and stops the timer.
        /// </summary>
        private void myTimeSync()
        {
            TcpClient tcpc = new TcpClient();
            Byte[] szRead = new Byte[64];
            Boolean connected = false, readResult = false;
            string stDate = "";

            try
            {
                txtStatus.Text = "Connecting to " + this.txtPrimaryNTP.Text + " (" + Convert.ToString(inRetry) + ")...";
                daLastAttemptedSync = System.DateTime.Now;
                // Host and port come from the text boxes filled from the registry; a non-numeric
                // port throws here and counts as a failed connect.
                tcpc.Connect(this.txtPrimaryNTP.Text, System.Convert.ToInt32(this.txtPort.Text));
                connected = true;
            }
            catch
            {
                connected = false;
                tcpc.Close();
                txtStatus.Text = "Failed to connect (attempt " + Convert.ToString(inRetry) + ")";
            }

            if (connected)
            {
                try
                {
                    // Read from time server, whose reply may come in parts, until it closes or 64 bytes are in
                    NetworkStream tcps = tcpc.GetStream();
                    int inRead = 0, inCount;
                    while (inRead < szRead.Length && (inCount = tcps.Read(szRead, inRead, szRead.Length - inRead)) > 0)
                        inRead += inCount;
                    // Only the bytes actually received are decoded.
                    stDate = System.Text.Encoding.ASCII.GetString(szRead, 0, inRead);
                    tcpc.Close();
                    readResult = true;
                }
                catch
                {
                    readResult = false;
                    tcpc.Close();
                    inRetry++;
                    txtStatus.Text = "Failed to read data from time server...";
                }
            }
            else
            {
                inRetry++;
            }

            if (readResult)
            {
                try
                {
                    string stFormatCharHolder = "";
                    string stFormatHolder = "";
                    string stDateHolder = "";
                    int len = this.stPrimaryFormat.Length;
                    int inIndex = 0;
                    
                    // Walks the format and reply in step. Each position where the format has a dot
                    // is skipped in both; other positions copy the reply character and the format
                    // character. Example: format ...HH:mm with reply abc10:20 yields 10:20, parsed
                    // against HH:mm. A reply shorter than the format makes Substring throw and
                    // lands in the catch.
                    for (inIndex = 0; inIndex != len; inIndex++)
                    {
                        stFormatCharHolder = this.stPrimaryFormat.Substring(inIndex, 1);
                        if (stFormatCharHolder != ".")
                        {
                            stDateHolder = stDateHolder + stDate.Substring(inIndex, 1);
                            stFormatHolder = stFormatHolder + this.stPrimaryFormat.Substring(inIndex, 1);
                        }
                    }

                    // Parsing uses a culture rebuilt from the current culture's name, so month and
                    // day names in the format follow the device's language.
                    CultureInfo globCulture = new CultureInfo(Convert.ToString(CultureInfo.CurrentCulture));
                    DateTime dtDate = System.DateTime.ParseExact(stDateHolder, stFormatHolder, globCulture);

                    SYSTEMTIME a_systemTime = new SYSTEMTIME();
                    a_systemTime.wYear = Convert.ToUInt16(dtDate.Year);
                    a_systemTime.wMonth = Convert.ToUInt16(dtDate.Month);
                    // DayOfWeek numbers Sunday as 0, matching the SYSTEMTIME convention;
                    // milliseconds below are dropped.
                    a_systemTime.wDayOfWeek = Convert.ToUInt16(dtDate.DayOfWeek);
                    a_systemTime.wDay = Convert.ToUInt16(dtDate.Day);
                    a_systemTime.wHour = Convert.ToUInt16(dtDate.Hour);
                    a_systemTime.wMinute = Convert.ToUInt16(dtDate.Minute);
                    a_systemTime.wSecond = Convert.ToUInt16(dtDate.Second);
                    a_systemTime.wMilliseconds = 0;

                    // The parsed fields are applied as UTC, so the server reply must carry UTC
                    // time for the local clock to come out right.
                    SetSystemTime(ref a_systemTime);
                    // Shows the local time read back after the clock change.
                    txtLastSync.Text = System.Convert.ToString(System.DateTime.Now);

                    // Restamping here makes the next scheduled sync a full interval after this
                    // success.
                    daLastAttemptedSync = System.DateTime.Now;
                    daNextSync = daLastAttemptedSync.AddSeconds(inSyncEverySecs);
                    txtStatus.Text = "Waiting...";
                }
                catch
                {
                    // Any parse or clock error stops automatic syncing, which resumes only when
                    // Start is pressed.
                    MessageBox.Show("Failed to set time. Check NTP String Format.");
                    Timer.Enabled = false;
                    btnStart.Enabled = true;
                    btnStop.Enabled = false;
                }
            }
		}
    }
}
