using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;
using OfflineDVD.NET.Classes;
using static OfflineDVD.NET.Tests.Harness;

namespace OfflineDVD.NET.Tests
{
	public class MainWindowTests
	{
		[Test]
		public void StartListsTheDrivesAndSelectsTheSavedIndex()
		{
			Settings("BurnerID=1");
			using (var form = new frmOfflineDVD())
			{
				var burners = Field<ComboBox>(form, "cmdBurners");
				Assert.That(burners.Items.Count, Is.EqualTo(2));
				Assert.That(burners.SelectedIndex, Is.EqualTo(1));
				Assert.That(burners.Text, Does.StartWith("E "));
				Assert.That(form.Text, Does.Match(@" v\.\d+\.\d+"));
			}
		}

		[Test]
		public void ClosingSavesTheSelectedIndex()
		{
			Settings("BurnerID=0");
			var form = new frmOfflineDVD();
			form.Show();
			Field<ComboBox>(form, "cmdBurners").SelectedIndex = 1;
			form.Close();
			Assert.That(form.IsDisposed);
			Assert.That(File.ReadAllLines(Tools.GetApplicationPath() + "OfflineDVD.NET.ini"), Does.Contain("BurnerID=1"));
		}

		[Test]
		public void ConfigureShowsTheSettingsSavesThemOnOKAndKeepsThemOnCancel()
		{
			Settings("DVDSize=4700\nRejectThreshold=10");
			using (var form = new frmOfflineDVD())
			{
				string shown = null;
				Configure(form, dialog =>
				{
					shown = Field<TextBox>(dialog, "txtDVDSize").Text + " " + Field<TextBox>(dialog, "txtRejectThreshold").Text;
					Field<TextBox>(dialog, "txtDVDSize").Text = "470O";
					Field<TextBox>(dialog, "txtRejectThreshold").Text = "20";
					Field<Button>(dialog, "cmdOK").PerformClick();
				});
				Assert.That(shown, Is.EqualTo("4700 10"));
				Configure(form, dialog =>
				{
					shown = Field<TextBox>(dialog, "txtDVDSize").Text;
					Field<TextBox>(dialog, "txtDVDSize").Text = "1";
					Field<Button>(dialog, "cmdCancel").PerformClick();
				});
				Assert.That(shown, Is.EqualTo("470O"));
				Assert.That(clsINI.DVDSize, Is.EqualTo("470O"));
				Assert.That(File.ReadAllLines(Tools.GetApplicationPath() + "OfflineDVD.NET.ini"), Does.Contain("DVDSize=470O").And.Contain("RejectThreshold=20"));
			}
		}

		/// <summary>
		/// Opens File > Configure and, once the dialog shows, does what a user would in it.
		/// </summary>
		private static void Configure(frmOfflineDVD form, Action<Form> use)
		{
			using (var timer = new Timer { Interval = 100 })
			{
				timer.Tick += delegate
				{
					var dialog = Application.OpenForms.OfType<Forms.fConfig>().FirstOrDefault(f => f.Visible);
					if (dialog != null)
					{
						timer.Stop();
						try
						{
							use(dialog);
						}
						finally
						{
							dialog.Close();
						}
					}
				};
				timer.Start();
				Call(form, "configureToolStripMenuItem_Click", form, EventArgs.Empty);
			}
		}
	}
}
