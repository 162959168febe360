/*
 * Drives the main window in-process: the burner list is filled from the drive folders with the
 * saved index selected, closing writes the selection back to the INI, closing during a burn
 * cancels the write, and File > Configure shows, saves or keeps settings. Each test writes the INI
 * through Settings first, then reaches private controls and handlers by reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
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
				// The harness made only the D and E folders, hence two entries; BurnerID=1 selects
				// the second, whose text starts with E.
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
		public void ClosingDuringABurnStopsTheWriteAndCloses()
		{
			string dvd = Path.Combine(Work, "burn", "DVD");
			Directory.CreateDirectory(Path.Combine(dvd, "2"));
			// The 400000-byte file gives the write some work, and the empty disc.iso under D is
			// watched: the loop pumps messages until that file is gone or no longer empty.
			File.WriteAllBytes(Path.Combine(dvd, "2", "00000001"), new byte[400000]);
			string disc = Path.Combine(Drives, "D", "disc.iso");
			File.WriteAllBytes(disc, new byte[0]);
			Settings("BurnerID=0");
			using (var boxes = new MessageBoxes())
			{
				var form = new frmOfflineDVD();
				form.Show();
				Field<List<Study>>(form, "colStudies2").Add(new Study { StudyID = "1" });
				Call(form, "CreateDVD", dvd + "\\");
				while (File.Exists(disc) && new FileInfo(disc).Length == 0)
				{
					Application.DoEvents();
					System.Threading.Thread.Sleep(20);
				}
				// Should the wait never end, a watchdog clears the worker's busy flag after 20 s, so
				// that the test fails instead of hanging.
				var worker = Field<BackgroundWorker>(form, "backgroundWorkerWrite");
				var watch = Stopwatch.StartNew();
				using (new System.Threading.Timer(state => typeof(BackgroundWorker).GetField("_isRunning", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(worker, false), null, 20000, System.Threading.Timeout.Infinite))
				{
					form.Close();
				}
				// Close has to return in under 20 s, so a close that ended only through the
				// watchdog fails the first assertion below.
				double seconds = watch.Elapsed.TotalSeconds;
				// Pumps messages for up to about 2 s so that the MessageBoxes timer can record the
				// box shown after the close.
				for (int i = 0; i < 100 && boxes.Texts.Count == 0; i++)
				{
					Application.DoEvents();
					System.Threading.Thread.Sleep(20);
				}
				Assert.That(seconds, Is.LessThan(20));
				Assert.That(form.IsDisposed);
				Assert.That(boxes.Texts, Is.EqualTo(new[] { "The request was cancelled." }));
				// The cancelled write leaves no disc file, and the INI still holds index 0 because
				// the selection was never changed.
				Assert.That(File.Exists(disc), Is.False);
				Assert.That(File.ReadAllLines(Tools.GetApplicationPath() + "OfflineDVD.NET.ini"), Does.Contain("BurnerID=0"));
			}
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
					// 470O ends in the letter O, not a zero; the assertions below show that OK
					// stores the text as typed.
					Field<TextBox>(dialog, "txtDVDSize").Text = "470O";
					Field<TextBox>(dialog, "txtRejectThreshold").Text = "20";
					Field<Button>(dialog, "cmdOK").PerformClick();
				});
				Assert.That(shown, Is.EqualTo("4700 10"));
				Configure(form, dialog =>
				{
					shown = Field<TextBox>(dialog, "txtDVDSize").Text;
					// Cancel has to discard this 1, so the second dialog shows 470O and clsINI
					// still holds it.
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
			// The timer starts before the menu handler is invoked, and its ticks arrive on this
			// thread while messages are pumped, so it can find the dialog once it is visible; the
			// finally closes the dialog even when the callback's assertions throw.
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
