/*
 * Tests the main form against a live database and archive folders, reaching its members by name
 * through Call and Field. The SetUp builds five study folders of one image each, sets the settings
 * and clears both study tables, leaving one archive path. Tests then insert study rows, run
 * PrepareData or click Start, and check the gathered studies, staged files, messages shown and
 * whether Start is enabled.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;
using OfflineDVD.NET.Classes;
using static OfflineDVD.NET.Tests.Harness;

namespace OfflineDVD.NET.Tests
{
	public class DatabaseTests
	{
		private string temp;

		/// <summary>
		/// An archive of study folders with 200,000 bytes of DICOM each, and a disc of 1 MB: 95 % of
		/// it is used, so each batch takes at most 475,000 bytes. The previous disc was DVD5.
		/// </summary>
		[SetUp]
		public void Archive()
		{
			string archive = Path.Combine(Work, "archive");
			foreach (var study in new[] { "S1", "S2", "S3", "S4", "migratedS0" })
			{
				Directory.CreateDirectory(Path.Combine(archive, study));
				File.WriteAllBytes(Path.Combine(archive, study, "IMG.dcm"), new byte[200000]);
			}
			// The test expects this file staged under its own name, unlike the images.
			File.WriteAllText(Path.Combine(archive, "S1", "notes.txt"), "not DICOM");
			// One staging folder per test method, so files staged by one test don't count in
			// another.
			temp = Path.Combine(Work, "temp-" + TestContext.CurrentContext.Test.MethodName);
			Settings("BurnerID=0\nDVDSize=1\nRejectThreshold=10\nTempPath=" + temp + "\nConString=" + ConString);
			File.WriteAllText(Tools.GetApplicationPath() + "LastMediaNr", "5");
			Sql("DELETE FROM tblStudies");
			Sql("DELETE FROM tblArchivePathes");
			Sql("INSERT INTO tblArchivePathes VALUES (1, '//archive/share', '" + archive + "')");
		}

		[Test]
		public void PrepareDataGathersBothBatchesUpToHalfTheDisc()
		{
			// Expected: study 4 alone in the first batch, 1 and 2 in the second, which stops
			// before S3 since S1 and S2 already hold 400,009 bytes and S3 would make 600,009, over
			// 475,000. Row 5 names S9, which has no folder.
			Sql("INSERT INTO tblStudies VALUES (0, 1, 'migratedS0', NULL), (1, 1, 'S1', NULL), (2, 1, 'S2', ''), (3, 1, 'S3', NULL), (4, 1, 'S4', 'DVD5'), (5, 1, 'S9', 'DVD5'), (6, 1, 'S2', 'DVD4|DVD5')");
			using (var form = new frmOfflineDVD())
			{
				Assert.That(Call(form, "PrepareData"), Is.True);
				Assert.That(Field<List<Study>>(form, "colStudies").Select(s => s.StudyID), Is.EqualTo(new[] { "4" }));
				Assert.That(Field<List<Study>>(form, "colStudies2").Select(s => s.StudyID), Is.EqualTo(new[] { "1", "2" }));
			}
			var batch1 = Directory.GetFiles(Path.Combine(temp, "DVD", "1")).Select(Path.GetFileName).ToList();
			var batch2 = Directory.GetFiles(Path.Combine(temp, "DVD", "2")).Select(Path.GetFileName).ToList();
			Assert.That(batch1, Has.Count.EqualTo(1).And.All.Match("^[0-9A-F]{8}$"));
			Assert.That(batch2.Where(name => name != "notes.txt").ToList(), Has.Count.EqualTo(2).And.All.Match("^[0-9A-F]{8}$"));
			Assert.That(batch2, Has.Count.EqualTo(3));
			// A study file that cannot be read, here a socket, fails the batch although the next
			// study copies.
			string socket = Path.Combine(Work, "archive", "S1", "ipc.sock");
			// Needs python3 on the path; the bound socket's file outlives the process, hence the
			// delete below.
			Run("python3", "-c \"import socket; socket.socket(socket.AF_UNIX).bind('" + socket + "')\"");
			using (var form = new frmOfflineDVD())
			{
				Assert.That(Call(form, "PrepareData"), Is.False);
			}
			File.Delete(socket);
		}

		[Test]
		public void StartShowsWhyItCannotGatherAndStaysEnabled()
		{
			Sql("INSERT INTO tblStudies VALUES (1, 1, 'S1', NULL), (4, 1, 'S4', 'DVD5|DVD6')");
			using (var boxes = new MessageBoxes())
			using (var form = new frmOfflineDVD())
			{
				form.Show();
				var start = Field<Button>(form, "cmdStart");
				// The test expects port 1 on the local host to refuse; the 5-second timeout keeps
				// the failure short.
				clsINI.ConString = "Data Source=127.0.0.1,1;User ID=offlinedvd;Password=offlinedvd;Connect Timeout=5";
				start.PerformClick();
				Assert.That(start.Enabled);
				clsINI.ConString = ConString;
				// Connection restored, but this data does not reach a 50 % minimum fill.
				clsINI.RejectThreshold = "50";
				start.PerformClick();
				Assert.That(start.Enabled);
				// Every row now carries DVD6 and no minimum fill applies, so nothing is left to
				// gather.
				Sql("UPDATE tblStudies SET StudyDirectory2 = 'DVD6'");
				clsINI.RejectThreshold = "0";
				start.PerformClick();
				Assert.That(start.Enabled);
				Sql("UPDATE tblStudies SET StudyDirectory2 = NULL");
				// No recorder selected; each of the four failures must leave Start enabled.
				Field<ComboBox>(form, "cmdBurners").SelectedIndex = -1;
				start.PerformClick();
				Assert.That(start.Enabled);
				Assert.That(boxes.Texts, Is.EqualTo(new[]
				{
					string.Format(Strings.ConnectionTo0CouldNotBeEstablished, "127.0.0.1,1"),
					string.Format(Strings.TheMinimumDiskFillThreshold0IsNotReachedQuitting, 50, 0.2375),
					Strings.NoMoreStudiesAvailableForTheCurrentSettings,
					Strings.PleaseSelectARecorder
				}));
			}
		}

		[Test]
		public void StartStaysDisabledWhileItBurnsAndShowsADatabaseLostMeanwhile()
		{
			Sql("INSERT INTO tblStudies VALUES (1, 1, 'S1', NULL), (2, 1, 'S2', NULL)");
			File.WriteAllBytes(Path.Combine(Drives, "D", "disc.iso"), new byte[0]);
			string conString;
			var server = Server(out conString);
			clsINI.ConString = conString + ";Connect Timeout=5";
			using (var boxes = new MessageBoxes())
			using (var form = new frmOfflineDVD())
			{
				form.Show();
				var start = Field<Button>(form, "cmdStart");
				var whileGathering = new List<bool>();
				// The 1 ms timer ticks on the UI thread, so samples arrive during the synchronous
				// PerformClick only while the click handler pumps messages; the test needs at
				// least one, all false.
				using (var timer = new Timer { Interval = 1 })
				{
					timer.Tick += delegate { whileGathering.Add(start.Enabled); };
					timer.Start();
					start.PerformClick();
				}
				// Killed once the click has returned and the write worker is running, so the
				// connection is lost mid-burn.
				server.Kill();
				Assert.That(whileGathering, Is.Not.Empty.And.All.False);
				Assert.That(Field<BackgroundWorker>(form, "backgroundWorkerWrite").IsBusy);
				Assert.That(start.Enabled, Is.False);
				// Pumps messages for up to 3000 rounds of 20 ms, a minute or more, until the burn
				// ends and Start comes back.
				for (int i = 0; i < 3000 && !start.Enabled; i++)
				{
					Application.DoEvents();
					System.Threading.Thread.Sleep(20);
				}
				// The lost connection yields exactly one message, naming clsINI.Server, and leaves
				// lblInfo empty.
				Assert.That(boxes.Texts, Is.EqualTo(new[] { string.Format(Strings.ConnectionTo0CouldNotBeEstablished, clsINI.Server) }));
				Assert.That(Field<Label>(form, "lblInfo").Text, Is.Empty);
			}
		}
	}
}
