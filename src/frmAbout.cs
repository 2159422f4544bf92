/*
 * Builds a fixed About window titled with the app name: a bold caption, a one-pixel black rule
 * beneath it, and the app name followed by the running assembly's version.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace mTimeSync
{
	/// <summary>
	/// The About window that Help > About opens: the program's name and version.
	/// </summary>
	public class frmAbout : System.Windows.Forms.Form
	{

		public const string myApp = "mTimeSync";

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.MainMenu mainMenu1;

		public frmAbout()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.panel1 = new System.Windows.Forms.Panel();
			this.label2 = new System.Windows.Forms.Label();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.label1.Location = new System.Drawing.Point(8, 6);
			this.label1.Size = new System.Drawing.Size(224, 16);
			this.label1.Text = "About";
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.Black;
			this.panel1.Location = new System.Drawing.Point(0, 24);
			this.panel1.Size = new System.Drawing.Size(240, 1);
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular);
			this.label2.Location = new System.Drawing.Point(8, 32);
			this.label2.Size = new System.Drawing.Size(224, 16);
			this.label2.Text = myApp + " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			// 
			// frmAbout
			// 
			this.Controls.Add(this.label2);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.label1);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = myApp;
		}
	}
}
