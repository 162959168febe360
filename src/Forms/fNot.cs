/*
 * A fixed dialog without a close button, filled by one centered wait label.
 */
using System.Windows.Forms;

namespace OfflineDVD.NET.Forms
{
	/// <summary>
	/// Shown while the main window waits for the burn to stop before it closes.
	/// </summary>
	public class fNot : Form
	{
		public fNot()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.label1.Name = "label1";
			this.label1.TabIndex = 0;
			this.label1.Text = "Please wait...";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// fNot
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(240, 60);
			this.ControlBox = false;
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "fNot";
			this.ShowInTaskbar = false;
			this.Text = "OfflineDVD.NET";
			this.ResumeLayout(false);
		}

		private System.Windows.Forms.Label label1;
	}
}
