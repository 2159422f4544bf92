/*
 * Settings for a network time client are loaded from a registry key under HKLM when the form
 * loads, edited in the form's controls and written back to that key when the form closes. Both
 * handlers open the key through MyRegistry, treat a zero handle as a missing key, do their work
 * and then close the key. The Test NTP button opens a TCP connection to the entered server and
 * port and shows the returned text. The Defaults button only refills the controls, so its values
 * reach the registry through the close handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Text;
using System.Net.Sockets;


namespace mTimeSync 
{
	public class frmOptions : System.Windows.Forms.Form
	{
		
		public const string myApp = "mTimeSync";
		/// <summary>
		/// Registry path shared by the load and close handlers, always opened under the HKLM root.
		/// </summary>
		public const string stAppKey = @"\Software\EvveRix.co.uk\mTimeSync";
		private MyRegistry myRegistry;
		#region Form Controls
		internal System.Windows.Forms.Label label10;
		internal System.Windows.Forms.ComboBox cmbRetries;
		internal System.Windows.Forms.Label Label11;
		internal System.Windows.Forms.ComboBox cmbCheckEvery;
		internal System.Windows.Forms.Label Label9;
		internal System.Windows.Forms.Label Label8;
		internal System.Windows.Forms.Label Label4;
		internal System.Windows.Forms.TextBox txtPort;
		internal System.Windows.Forms.Label Label3;
		internal System.Windows.Forms.TextBox txtPrimaryNTP;
		internal System.Windows.Forms.Label Label1;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.CheckBox chkDial;
		private System.Windows.Forms.CheckBox chkStartSyncing;
		internal System.Windows.Forms.TextBox txtPrimaryFormat;
		internal System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btnTestNTP;
		private System.Windows.Forms.Button btnDefaults;
		internal System.Windows.Forms.ComboBox cmbSyncEvery;
		#endregion
		
		public frmOptions()
		{
			InitializeComponent();
			// The registry helper is created after the controls, and only the Load and Closed
			// handlers use it.
			myRegistry = new MyRegistry();
		}
		
		protected override void Dispose(bool disposing)
		{
			base.Dispose( disposing );
		
		}
		
		private void InitializeComponent()
		{
			this.label10 = new System.Windows.Forms.Label();
			this.cmbRetries = new System.Windows.Forms.ComboBox();
			this.Label11 = new System.Windows.Forms.Label();
			this.cmbCheckEvery = new System.Windows.Forms.ComboBox();
			this.Label9 = new System.Windows.Forms.Label();
			this.Label8 = new System.Windows.Forms.Label();
			this.Label4 = new System.Windows.Forms.Label();
			this.txtPort = new System.Windows.Forms.TextBox();
			this.Label3 = new System.Windows.Forms.Label();
			this.txtPrimaryNTP = new System.Windows.Forms.TextBox();
			this.Label1 = new System.Windows.Forms.Label();
			this.cmbSyncEvery = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.panel1 = new System.Windows.Forms.Panel();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.chkDial = new System.Windows.Forms.CheckBox();
			this.chkStartSyncing = new System.Windows.Forms.CheckBox();
			this.txtPrimaryFormat = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.btnTestNTP = new System.Windows.Forms.Button();
			this.btnDefaults = new System.Windows.Forms.Button();
			// 
			// label10
			// 
			this.label10.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label10.Location = new System.Drawing.Point(184, 112);
			this.label10.Size = new System.Drawing.Size(48, 16);
			this.label10.Text = "Retries:";
			// 
			// cmbRetries
			// 
			this.cmbRetries.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.cmbRetries.Items.Add("0");
			this.cmbRetries.Items.Add("1");
			this.cmbRetries.Items.Add("2");
			this.cmbRetries.Items.Add("3");
			this.cmbRetries.Items.Add("4");
			this.cmbRetries.Items.Add("5");
			this.cmbRetries.Items.Add("6");
			this.cmbRetries.Items.Add("7");
			this.cmbRetries.Items.Add("8");
			this.cmbRetries.Items.Add("9");
			this.cmbRetries.Location = new System.Drawing.Point(184, 128);
			this.cmbRetries.Size = new System.Drawing.Size(48, 21);
			// 
			// Label11
			// 
			this.Label11.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.Label11.Location = new System.Drawing.Point(144, 128);
			this.Label11.Size = new System.Drawing.Size(32, 16);
			this.Label11.Text = " mins";
			// 
			// cmbCheckEvery
			// 
			this.cmbCheckEvery.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.cmbCheckEvery.Items.Add("5");
			this.cmbCheckEvery.Items.Add("10");
			this.cmbCheckEvery.Items.Add("15");
			this.cmbCheckEvery.Items.Add("30");
			this.cmbCheckEvery.Items.Add("45");
			this.cmbCheckEvery.Items.Add("60");
			this.cmbCheckEvery.Location = new System.Drawing.Point(8, 128);
			this.cmbCheckEvery.Size = new System.Drawing.Size(48, 21);
			// 
			// Label9
			// 
			this.Label9.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.Label9.Location = new System.Drawing.Point(56, 128);
			this.Label9.Size = new System.Drawing.Size(32, 16);
			this.Label9.Text = " secs";
			// 
			// Label8
			// 
			this.Label8.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.Label8.Location = new System.Drawing.Point(8, 112);
			this.Label8.Size = new System.Drawing.Size(72, 16);
			this.Label8.Text = "Check Every:";
			// 
			// Label4
			// 
			this.Label4.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.Label4.Location = new System.Drawing.Point(96, 112);
			this.Label4.Size = new System.Drawing.Size(64, 16);
			this.Label4.Text = "Sync Every:";
			// 
			// txtPort
			// 
			this.txtPort.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtPort.Location = new System.Drawing.Point(200, 48);
			this.txtPort.Size = new System.Drawing.Size(32, 20);
			this.txtPort.Text = "";
			// 
			// Label3
			// 
			this.Label3.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.Label3.Location = new System.Drawing.Point(200, 32);
			this.Label3.Size = new System.Drawing.Size(32, 16);
			this.Label3.Text = "Port:";
			// 
			// txtPrimaryNTP
			// 
			this.txtPrimaryNTP.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtPrimaryNTP.Location = new System.Drawing.Point(8, 48);
			this.txtPrimaryNTP.Size = new System.Drawing.Size(184, 20);
			this.txtPrimaryNTP.Text = "";
			// 
			// Label1
			// 
			this.Label1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.Label1.Location = new System.Drawing.Point(8, 32);
			this.Label1.Size = new System.Drawing.Size(184, 16);
			this.Label1.Text = "NTP Server:";
			// 
			// cmbSyncEvery
			// 
			this.cmbSyncEvery.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.cmbSyncEvery.Items.Add("15");
			this.cmbSyncEvery.Items.Add("30");
			this.cmbSyncEvery.Items.Add("45");
			this.cmbSyncEvery.Items.Add("60");
			this.cmbSyncEvery.Items.Add("90");
			this.cmbSyncEvery.Items.Add("120");
			this.cmbSyncEvery.Location = new System.Drawing.Point(96, 128);
			this.cmbSyncEvery.Size = new System.Drawing.Size(48, 21);
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.label5.Location = new System.Drawing.Point(8, 6);
			this.label5.Size = new System.Drawing.Size(224, 16);
			this.label5.Text = "Options";
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.Black;
			this.panel1.Location = new System.Drawing.Point(0, 24);
			this.panel1.Size = new System.Drawing.Size(240, 1);
			// 
			// chkDial
			// 
			this.chkDial.Enabled = false;
			this.chkDial.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.chkDial.Location = new System.Drawing.Point(256, 8);
			this.chkDial.Size = new System.Drawing.Size(168, 16);
			this.chkDial.Text = "Dial during a background sync";
			this.chkDial.Visible = false;
			// 
			// chkStartSyncing
			// 
			this.chkStartSyncing.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.chkStartSyncing.Location = new System.Drawing.Point(16, 160);
			this.chkStartSyncing.Size = new System.Drawing.Size(192, 16);
			this.chkStartSyncing.Text = "Start sync\'ing when program is run";
			// 
			// txtPrimaryFormat
			// 
			this.txtPrimaryFormat.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtPrimaryFormat.Location = new System.Drawing.Point(8, 88);
			this.txtPrimaryFormat.Size = new System.Drawing.Size(224, 20);
			this.txtPrimaryFormat.Text = "";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label2.Location = new System.Drawing.Point(8, 72);
			this.label2.Size = new System.Drawing.Size(224, 16);
			this.label2.Text = "NTP String Format:";
			// 
			// btnTestNTP
			// 
			this.btnTestNTP.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.btnTestNTP.Location = new System.Drawing.Point(32, 184);
			this.btnTestNTP.Size = new System.Drawing.Size(64, 24);
			this.btnTestNTP.Text = "Test NTP";
			this.btnTestNTP.Click += new System.EventHandler(this.btnTestNTP_Click);
			// 
			// btnDefaults
			// 
			this.btnDefaults.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.btnDefaults.Location = new System.Drawing.Point(144, 184);
			this.btnDefaults.Size = new System.Drawing.Size(72, 24);
			this.btnDefaults.Text = "Defaults";
			this.btnDefaults.Click += new System.EventHandler(this.btnDefaults_Click);
			// 
			// frmOptions
			// 
			this.ClientSize = new System.Drawing.Size(490, 270);
			this.Controls.Add(this.btnDefaults);
			this.Controls.Add(this.btnTestNTP);
			this.Controls.Add(this.txtPrimaryFormat);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.chkDial);
			this.Controls.Add(this.chkStartSyncing);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label10);
			this.Controls.Add(this.cmbRetries);
			this.Controls.Add(this.Label11);
			this.Controls.Add(this.cmbCheckEvery);
			this.Controls.Add(this.Label9);
			this.Controls.Add(this.Label8);
			this.Controls.Add(this.Label4);
			this.Controls.Add(this.txtPort);
			this.Controls.Add(this.Label3);
			this.Controls.Add(this.txtPrimaryNTP);
			this.Controls.Add(this.Label1);
			this.Controls.Add(this.cmbSyncEvery);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = myApp;
			this.Load += new System.EventHandler(this.frmOptions_Load);
			this.Closed += new System.EventHandler(this.frmOptions_Closed);

		}

		/// <summary>
		/// Both strings are written outside any try, while each numeric field gets its own try. One
		/// bad entry therefore skips only its own value, and blnSaved records that any were
		/// skipped. The warning is shown after the key is closed.
		/// </summary>
		private void frmOptions_Closed(object sender, System.EventArgs e)
		{
			string stInput;
			bool blnSaved = true;

			uint ulKey = myRegistry.OpenKey("HKLM", stAppKey);
			if(ulKey != 0)
			{
				myRegistry.WriteString(ulKey, "Primary", "REG_SZ", txtPrimaryNTP.Text);
				myRegistry.WriteString(ulKey, "PrimaryFormat", "REG_SZ", txtPrimaryFormat.Text);
				// Each DWORD value is passed to WriteString as a one-character string whose char
				// code is the number, e.g. 60 becomes the single char U+003C. Convert.ToChar
				// throws for negative input, and Convert.ToInt32 throws on empty or non-numeric
				// combo or port text; such a field keeps its stored value and the rest are saved.
				try
				{
					stInput = Convert.ToString(Convert.ToChar(Convert.ToInt32(cmbCheckEvery.Text)));
					myRegistry.WriteString(ulKey, "CheckEvery", "REG_DWORD", stInput);
				}
				catch
				{
					blnSaved = false;
				}
				try
				{
					stInput = Convert.ToString(Convert.ToChar(Convert.ToInt32(cmbSyncEvery.Text)));
					myRegistry.WriteString(ulKey, "SyncEvery", "REG_DWORD", stInput);
				}
				catch
				{
					blnSaved = false;
				}
				try
				{
					stInput = Convert.ToString(Convert.ToChar(Convert.ToInt32(cmbRetries.Text)));
					myRegistry.WriteString(ulKey, "Retries", "REG_DWORD", stInput);
				}
				catch
				{
					blnSaved = false;
				}
				try
				{
					stInput = Convert.ToString(Convert.ToChar(Convert.ToInt32(txtPort.Text)));
					myRegistry.WriteString(ulKey, "Port", "REG_DWORD", stInput);
				}
				catch
				{
					blnSaved = false;
				}
				// A checkbox maps to 0 or 1 through ToInt32, then to char U+0000 or U+0001, which
				// cannot throw, so these two writes need no try.
				stInput = Convert.ToString(Convert.ToChar(Convert.ToInt32(chkStartSyncing.Checked)));
				myRegistry.WriteString(ulKey, "Start", "REG_DWORD", stInput);
				stInput = Convert.ToString(Convert.ToChar(Convert.ToInt32(chkDial.Checked)));
				myRegistry.WriteString(ulKey, "Dial", "REG_DWORD", stInput);
			} // Missing registry key
			else
				MessageBox.Show("Missing registry key. Please re-install software.");

			myRegistry.CloseKey(ulKey);

			if(!blnSaved)
				MessageBox.Show("Invalid number. Some settings were not saved.");
		}

		/// <summary>
		/// Every value is read before any control is set. Convert.ToBoolean on an int yields true
		/// for any nonzero value, so a stored Start of 2 still ticks the box.
		/// </summary>
		private void frmOptions_Load(object sender, System.EventArgs e)
		{
			uint ulKey = myRegistry.OpenKey("HKLM", stAppKey);
			if(ulKey != 0)
			{
				int intCheckEvery = myRegistry.ReadDWord(ulKey, "CheckEvery");
				int intDial = myRegistry.ReadDWord(ulKey, "Dial");
				int intPort = myRegistry.ReadDWord(ulKey, "Port");
				string stPrimary = myRegistry.ReadString(ulKey, "Primary");
				string stPrimaryFormat = myRegistry.ReadString(ulKey, "PrimaryFormat");
				int intRetries = myRegistry.ReadDWord(ulKey, "Retries");
				int intStart = myRegistry.ReadDWord(ulKey, "Start");
				int intSyncEvery = myRegistry.ReadDWord(ulKey, "SyncEvery");
				// The combo boxes get their text set directly, so this step does not check the
				// value against the list items.
				cmbCheckEvery.Text = Convert.ToString(intCheckEvery);
				chkDial.Checked = Convert.ToBoolean(intDial);
				txtPort.Text = Convert.ToString(intPort);
				txtPrimaryNTP.Text = stPrimary;
				txtPrimaryFormat.Text = stPrimaryFormat;
				cmbRetries.Text = Convert.ToString(intRetries);
				chkStartSyncing.Checked = Convert.ToBoolean(intStart);
				cmbSyncEvery.Text = Convert.ToString(intSyncEvery);
			}
			else
				MessageBox.Show("Missing registry key. Please re-install software.");

			myRegistry.CloseKey(ulKey);
		}

		/// <summary>
		/// Port 13, the default, is the daytime service, which sends a line of text and closes. The
		/// reply is shown as raw text so the format string can be matched against it.
		/// </summary>
		private void btnTestNTP_Click(object sender, System.EventArgs e)
		{
			TcpClient clientSocket = new TcpClient();
			// The buffer caps the reply at 64 bytes, and any extra is left unread.
			byte[] byteTime=new byte[64];
			bool blnConnect = false;
			string stNTP;

			try
			{
				// An empty or non-numeric port lands in the catch and is reported as a failed connection.
				clientSocket.Connect(txtPrimaryNTP.Text, Convert.ToInt32(txtPort.Text));
				blnConnect = true;
			}
			catch
			{
				blnConnect = false;
				// The client is closed on failure too, so a failed attempt leaves no socket open.
				clientSocket.Close();
				MessageBox.Show("Failed to connect to " + txtPrimaryNTP.Text);
			}

			// Read the stream
			if(blnConnect)
			{
				try
				{
					NetworkStream netStream=clientSocket.GetStream();
					// Read Time stream, which may come in parts, until the server closes or 64 bytes are in
					int intRead = 0, intCount;
					while (intRead < byteTime.Length && (intCount = netStream.Read(byteTime, intRead, byteTime.Length - intRead)) > 0)
						intRead += intCount;
									
					// Only the intRead bytes received are decoded, so the unused zero bytes at the
					// end of the buffer stay out of the shown string.
					stNTP=System.Text.Encoding.ASCII.GetString(byteTime,0,intRead);
									
					clientSocket.Close();
					MessageBox.Show("NTP stream: '" + stNTP + "'");
				}
				catch
				{
					clientSocket.Close();
					MessageBox.Show("Failed to read NTP stream.");
				}
			}
		}

		/// <summary>
		/// These values stay in the controls only and are saved when the form closes. A user who
		/// wants the old settings back must retype them before closing.
		/// </summary>
		private void btnDefaults_Click(object sender, System.EventArgs e)
		{
			txtPort.Text = "13";
			txtPrimaryFormat.Text = ".......yy-MM-dd HH:mm:ss";
			txtPrimaryNTP.Text = "time.nist.gov";
			cmbCheckEvery.Text = "5";
			cmbRetries.Text = "3";
			cmbSyncEvery.Text = "60";
			chkStartSyncing.Checked = true;
		}
	}
}
