/*
 * Edits the connection string, staging folder, disc size and minimum fill. The constructor fills
 * the boxes from clsINI and cmdOK_Click copies them back; the buttons' DialogResult closes the
 * dialog.
 */
using System;
using System.Windows.Forms;
using OfflineDVD.NET.Classes;

namespace OfflineDVD.NET.Forms
{
	/// <summary>
	/// The settings a user sets. OK stores them and saves the settings file, Cancel leaves them.
	/// </summary>
	public class fConfig : Form
	{
		public fConfig()
		{
			InitializeComponent();
			txtConString.Text = clsINI.ConString;
			txtTempPath.Text = clsINI.TempPath;
			txtDVDSize.Text = clsINI.DVDSize;
			txtRejectThreshold.Text = clsINI.RejectThreshold;
		}

		private void cmdOK_Click(object sender, EventArgs e)
		{
			// Text is stored as typed; nothing checks that size or threshold are numbers.
			clsINI.ConString = txtConString.Text;
			clsINI.TempPath = txtTempPath.Text;
			clsINI.DVDSize = txtDVDSize.Text;
			clsINI.RejectThreshold = txtRejectThreshold.Text;
			// Writes every setting, including BurnerID and Compress with their current values.
			clsINI.SaveINIValues();
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.txtConString = new System.Windows.Forms.TextBox();
			this.txtTempPath = new System.Windows.Forms.TextBox();
			this.txtDVDSize = new System.Windows.Forms.TextBox();
			this.txtRejectThreshold = new System.Windows.Forms.TextBox();
			this.cmdOK = new System.Windows.Forms.Button();
			this.cmdCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 15);
			this.label1.Name = "label1";
			this.label1.Text = "Database connection:";
			// 
			// txtConString
			// 
			this.txtConString.Location = new System.Drawing.Point(150, 12);
			this.txtConString.Name = "txtConString";
			this.txtConString.Size = new System.Drawing.Size(330, 20);
			this.txtConString.TabIndex = 0;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 41);
			this.label2.Name = "label2";
			this.label2.Text = "Staging folder:";
			// 
			// txtTempPath
			// 
			this.txtTempPath.Location = new System.Drawing.Point(150, 38);
			this.txtTempPath.Name = "txtTempPath";
			this.txtTempPath.Size = new System.Drawing.Size(330, 20);
			this.txtTempPath.TabIndex = 1;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(12, 67);
			this.label3.Name = "label3";
			this.label3.Text = "DVD size (MB):";
			// 
			// txtDVDSize
			// 
			this.txtDVDSize.Location = new System.Drawing.Point(150, 64);
			this.txtDVDSize.Name = "txtDVDSize";
			this.txtDVDSize.Size = new System.Drawing.Size(80, 20);
			this.txtDVDSize.TabIndex = 2;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(12, 93);
			this.label4.Name = "label4";
			this.label4.Text = "Minimum fill (%):";
			// 
			// txtRejectThreshold
			// 
			this.txtRejectThreshold.Location = new System.Drawing.Point(150, 90);
			this.txtRejectThreshold.Name = "txtRejectThreshold";
			this.txtRejectThreshold.Size = new System.Drawing.Size(80, 20);
			this.txtRejectThreshold.TabIndex = 3;
			// 
			// cmdOK
			// 
			this.cmdOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.cmdOK.Location = new System.Drawing.Point(324, 125);
			this.cmdOK.Name = "cmdOK";
			this.cmdOK.Size = new System.Drawing.Size(75, 23);
			this.cmdOK.TabIndex = 4;
			this.cmdOK.Text = "OK";
			this.cmdOK.UseVisualStyleBackColor = true;
			this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
			// 
			// cmdCancel
			// 
			this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cmdCancel.Location = new System.Drawing.Point(405, 125);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.Size = new System.Drawing.Size(75, 23);
			this.cmdCancel.TabIndex = 5;
			this.cmdCancel.Text = "Cancel";
			this.cmdCancel.UseVisualStyleBackColor = true;
			// 
			// fConfig
			// 
			this.AcceptButton = this.cmdOK;
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cmdCancel;
			this.ClientSize = new System.Drawing.Size(492, 160);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.txtConString);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.txtTempPath);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.txtDVDSize);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.txtRejectThreshold);
			this.Controls.Add(this.cmdOK);
			this.Controls.Add(this.cmdCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "fConfig";
			this.ShowInTaskbar = false;
			this.Text = "Configure";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox txtConString;
		private System.Windows.Forms.TextBox txtTempPath;
		private System.Windows.Forms.TextBox txtDVDSize;
		private System.Windows.Forms.TextBox txtRejectThreshold;
		private System.Windows.Forms.Button cmdOK;
		private System.Windows.Forms.Button cmdCancel;
	}
}
