/*
 * Loads the settings, lets SetCulture record the UI thread's culture, then runs the main window
 * until it closes.
 */
using System;
using System.Windows.Forms;
using OfflineDVD.NET.Classes;

namespace OfflineDVD.NET
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			clsINI.ReadINIValues();
			Tools.SetCulture();
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new frmOfflineDVD());
		}
	}
}
