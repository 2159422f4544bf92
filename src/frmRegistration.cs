/*
 * Lets the user enter a registration key in five four-character boxes and checks it by decoding it
 * with MyRegistration.UnHash. It stores the key under the program's key in HKEY_LOCAL_MACHINE
 * through MyRegistry. A key counts as valid when its decoded text is longer than the program name
 * and begins with it, ignoring case. Each time the form is activated, it reads the stored key back
 * and applies the same test. It then either shows the key with the inputs locked or unlocks the
 * inputs for entry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace mTimeSync
{
	public class frmRegistration : System.Windows.Forms.Form
	{

		public const string myApp = "mTimeSync";
		public const string stAppKey = "\\Software\\EvveRix.co.uk\\mTimeSync";

		private MyRegistry myRegistry;
		private MyRegistration myRegistration;

		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.TextBox txtReg1;
		private System.Windows.Forms.TextBox txtReg2;
		private System.Windows.Forms.TextBox txtReg3;
		private System.Windows.Forms.TextBox txtReg4;
		private System.Windows.Forms.TextBox txtReg5;
		private System.Windows.Forms.MainMenu mainMenu1;
        private Label label9;
        private Label label10;
        private Label label1;

		public frmRegistration()
		{
			InitializeComponent();

			myRegistry = new MyRegistry();
			myRegistration = new MyRegistration();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
            this.panel1 = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.txtReg1 = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.txtReg2 = new System.Windows.Forms.TextBox();
            this.txtReg3 = new System.Windows.Forms.TextBox();
            this.txtReg4 = new System.Windows.Forms.TextBox();
            this.txtReg5 = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.label9 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.Black;
            this.panel1.Location = new System.Drawing.Point(0, 24);
            this.panel1.Size = new System.Drawing.Size(240, 1);
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.label1.Location = new System.Drawing.Point(8, 6);
            this.label1.Size = new System.Drawing.Size(224, 16);
            this.label1.Text = "Registration";
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.label3.Location = new System.Drawing.Point(8, 32);
            this.label3.Size = new System.Drawing.Size(124, 16);
            this.label3.Text = "Registration key:";
            // 
            // txtReg1
            // 
            this.txtReg1.Location = new System.Drawing.Point(8, 48);
            this.txtReg1.MaxLength = 4;
            this.txtReg1.Size = new System.Drawing.Size(40, 20);
            this.txtReg1.Text = "";
            // 
            // button1
            // 
            this.button1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.button1.Location = new System.Drawing.Point(88, 80);
            this.button1.Size = new System.Drawing.Size(64, 24);
            this.button1.Text = "Register";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // label6
            // 
            this.label6.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.label6.Location = new System.Drawing.Point(8, 112);
            this.label6.Size = new System.Drawing.Size(224, 16);
            this.label6.Text = "You can purchase a registration key from:";
            this.label6.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // label8
            // 
            this.label8.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.label8.Location = new System.Drawing.Point(8, 128);
            this.label8.Size = new System.Drawing.Size(224, 16);
            this.label8.Text = "www.handango.com";
            this.label8.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // txtReg2
            // 
            this.txtReg2.Location = new System.Drawing.Point(54, 48);
            this.txtReg2.MaxLength = 4;
            this.txtReg2.Size = new System.Drawing.Size(40, 20);
            this.txtReg2.Text = "";
            // 
            // txtReg3
            // 
            this.txtReg3.Location = new System.Drawing.Point(100, 48);
            this.txtReg3.MaxLength = 4;
            this.txtReg3.Size = new System.Drawing.Size(40, 20);
            this.txtReg3.Text = "";
            // 
            // txtReg4
            // 
            this.txtReg4.Location = new System.Drawing.Point(146, 48);
            this.txtReg4.MaxLength = 4;
            this.txtReg4.Size = new System.Drawing.Size(40, 20);
            this.txtReg4.Text = "";
            // 
            // txtReg5
            // 
            this.txtReg5.Location = new System.Drawing.Point(192, 48);
            this.txtReg5.MaxLength = 4;
            this.txtReg5.Size = new System.Drawing.Size(40, 20);
            this.txtReg5.Text = "";
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.label2.Location = new System.Drawing.Point(48, 50);
            this.label2.Size = new System.Drawing.Size(8, 16);
            this.label2.Text = "-";
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.label4.Location = new System.Drawing.Point(94, 50);
            this.label4.Size = new System.Drawing.Size(8, 16);
            this.label4.Text = "-";
            // 
            // label5
            // 
            this.label5.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.label5.Location = new System.Drawing.Point(186, 50);
            this.label5.Size = new System.Drawing.Size(8, 16);
            this.label5.Text = "-";
            // 
            // label7
            // 
            this.label7.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.label7.Location = new System.Drawing.Point(140, 50);
            this.label7.Size = new System.Drawing.Size(8, 16);
            this.label7.Text = "-";
            // 
            // label9
            // 
            this.label9.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.label9.Location = new System.Drawing.Point(8, 160);
            this.label9.Size = new System.Drawing.Size(224, 16);
            this.label9.Text = "www.pocketgear.com";
            this.label9.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // label10
            // 
            this.label10.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
            this.label10.Location = new System.Drawing.Point(8, 144);
            this.label10.Size = new System.Drawing.Size(224, 16);
            this.label10.Text = "or";
            this.label10.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // frmRegistration
            // 
            this.Controls.Add(this.txtReg1);
            this.Controls.Add(this.txtReg2);
            this.Controls.Add(this.txtReg3);
            this.Controls.Add(this.txtReg4);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.txtReg5);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.label1);
            this.Menu = this.mainMenu1;
            this.MinimizeBox = false;
            this.Text = myApp;
            this.Activated += new System.EventHandler(this.frmRegistration_Activated);
		}

		private void button1_Click(object sender, System.EventArgs e)
		{

			string stInput;
			string stOutput;

			// Joins the boxes into the 20 characters that UnHash reads. Upper-casing matters
			// because UnHash gives lower-case letters different values from capitals.
			stInput = txtReg1.Text.ToUpper() + txtReg2.Text.ToUpper() + txtReg3.Text.ToUpper() + txtReg4.Text.ToUpper() + txtReg5.Text.ToUpper();
			stOutput = "";
			try
			{
				stOutput = myRegistration.UnHash(stInput);

				// UnHash returns an empty string for input it cannot decode, so a failed decode
				// lands in the (02) branch.
				if (stOutput.Length > myApp.Length)
				{
					if (String.Compare(myApp, 0, stOutput, 0, myApp.Length, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
					{
						//Valid registration code

						txtReg1.Enabled = false;
						txtReg2.Enabled = false;
						txtReg3.Enabled = false;
						txtReg4.Enabled = false;
						txtReg5.Enabled = false;
						button1.Enabled = false;

						uint uikey;

						uikey = 0;
						// The key is only opened here, never created, so it must already exist; a
						// zero handle means it could not be opened.
						uikey = myRegistry.OpenKey("HKLM", frmRegistration.stAppKey);

						//write registration code
						if (uikey != 0)
						{
							// Stores the entered key, not the decoded text, so Activated can
							// decode it again and split it back into the five boxes.
							myRegistry.WriteString(uikey, "Registration", "REG_SZ", stInput);
						}
						else
						{
							MessageBox.Show("Missing registry key. Please re-install software.");
						}

						myRegistry.CloseKey(uikey);

						MessageBox.Show("Registered!");
					}
					else
					{
						MessageBox.Show("Incorrect registration key (01).");
					}
				}
				else
				{
					MessageBox.Show("Incorrect registration key (02).");
				}
			}
			catch
			{
				MessageBox.Show("Incorrect registration key (03).");
			}
		}

		/// <summary>
		/// Runs on every activation. If the key cannot be opened, the boxes keep their current
		/// state.
		/// </summary>
		private void frmRegistration_Activated(object sender, System.EventArgs e)
		{
			uint uikey = 0;
			uikey = myRegistry.OpenKey("HKLM", frmRegistration.stAppKey);
			string stOutput;

			if (uikey != 0)
			{
				try
				{
					string stInput;
					stInput = myRegistry.ReadString(uikey, "Registration");
					myRegistry.CloseKey(uikey);

					stOutput = myRegistration.UnHash(stInput);

					if (stOutput.Length <= myApp.Length)
					{

						txtReg1.Enabled = true;
						txtReg2.Enabled = true;
						txtReg3.Enabled = true;
						txtReg4.Enabled = true;
						txtReg5.Enabled = true;
						button1.Enabled = true;

					}
					else
					{
						if (String.Compare(myApp, 0, stOutput, 0, myApp.Length, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
						{

							// A successful decode means UnHash read 20 characters, so these five
							// substrings stay within the stored string.
							txtReg1.Text = stInput.Substring(0, 4);
							txtReg2.Text = stInput.Substring(4, 4);
							txtReg3.Text = stInput.Substring(8, 4);
							txtReg4.Text = stInput.Substring(12, 4);
							txtReg5.Text = stInput.Substring(16, 4);

							txtReg1.Enabled = false;
							txtReg2.Enabled = false;
							txtReg3.Enabled = false;
							txtReg4.Enabled = false;
							txtReg5.Enabled = false;
							button1.Enabled = false;

						}
						else
						{

							txtReg1.Enabled = true;
							txtReg2.Enabled = true;
							txtReg3.Enabled = true;
							txtReg4.Enabled = true;
							txtReg5.Enabled = true;
							button1.Enabled = true;

						}
					}
				}
				catch
				{

					// Any exception while reading or decoding unlocks the inputs, so a new key can
					// be entered.
					txtReg1.Enabled = true;
					txtReg2.Enabled = true;
					txtReg3.Enabled = true;
					txtReg4.Enabled = true;
					txtReg5.Enabled = true;
					button1.Enabled = true;

				}
			}

		}

	}
}
