/*
 * Prepares the test run once: a fresh work folder under the temp path, D and E drive folders whose
 * parent reaches the program through OFFLINEDVD_DRIVES, and a SQL Server process on a free local
 * port, whose connection string the tests share through static fields. The static helpers run
 * tools, issue SQL, rewrite the program's INI and reach non-public members by reflection, while
 * MessageBoxes closes and records the program's message boxes. The whole assembly runs in a
 * single-threaded apartment, as Windows Forms needs.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using OfflineDVD.NET.Classes;

[assembly: Apartment(ApartmentState.STA)]

namespace OfflineDVD.NET.Tests
{
	/// <summary>
	/// A work folder for the run, with two stand-in drives and the SQL Server stand-in on a free
	/// port, and the reflection the tests use to reach the main window's private parts.
	/// </summary>
	[SetUpFixture]
	public class Harness
	{
		public static string Work;
		public static string Drives;
		public static string ConString;
		private static Process server;

		[OneTimeSetUp]
		public void SetUp()
		{
			Work = Path.Combine(Path.GetTempPath(), "OfflineDVD.NET.Tests");
			if (Directory.Exists(Work))
			{
				// Removing any folder left from before keeps old files out of this run's
				// assertions.
				Directory.Delete(Work, true);
			}
			Drives = Path.Combine(Work, "drives");
			Directory.CreateDirectory(Path.Combine(Drives, "D"));
			Directory.CreateDirectory(Path.Combine(Drives, "E"));
			Environment.SetEnvironmentVariable("OFFLINEDVD_DRIVES", Drives);
			server = Server(out ConString);
		}

		/// <summary>
		/// Starts a SQL Server stand-in on a free port, on the run's archive database.
		/// </summary>
		public static Process Server(out string conString)
		{
			// Binding to port 0 lets the system choose a free port; the listener stops at once so
			// the server process can bind that port itself.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			string script = Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs/sqlserver.py");
			var process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port " + port + " --db \"" + Work + "/archive.sqlite\"") { UseShellExecute = false });
			conString = "Data Source=127.0.0.1," + port + ";Initial Catalog=Archive;User ID=offlinedvd;Password=offlinedvd";
			// Polls up to 100 times at 100 ms, about 10 s, until the port accepts a connection; if
			// it never does, the loop simply ends and the process is returned anyway.
			for (int i = 0; i < 100 && !Answers(port); i++)
			{
				Thread.Sleep(100);
			}
			return process;
		}

		[OneTimeTearDown]
		public void TearDown()
		{
			server.Kill();
		}

		private static bool Answers(int port)
		{
			try
			{
				new TcpClient("127.0.0.1", port).Close();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		public static void Sql(string statement)
		{
			using (var connection = new SqlConnection(ConString))
			{
				connection.Open();
				new SqlCommand(statement, connection).ExecuteNonQuery();
			}
		}

		public static string Run(string program, string arguments)
		{
			using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
			{
				// Output is read to the end before WaitForExit so a full pipe cannot block the
				// child; a non-zero exit fails the current test with the command line as its
				// message.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.That(process.ExitCode, Is.Zero, program + " " + arguments);
				return output;
			}
		}

		public static void Settings(string lines)
		{
			File.WriteAllText(Tools.GetApplicationPath() + "OfflineDVD.NET.ini", lines);
			// Reloads the settings so that clsINI's values match the file just written.
			clsINI.ReadINIValues();
		}

		public static T Field<T>(object owner, string name)
		{
			// Only non-public instance fields are found; an unknown name makes GetField return
			// null, and GetValue then throws.
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		public static object Call(object owner, string name, params object[] args)
		{
			return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(owner, args);
		}
	}

	/// <summary>
	/// Closes every message box the program shows, on any thread, and keeps its text.
	/// </summary>
	public sealed class MessageBoxes : IDisposable
	{
		public readonly List<string> Texts = new List<string>();
		private readonly List<Form> seen = new List<Form>();
		private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

		public MessageBoxes()
		{
			timer.Tick += delegate
			{
				// On each tick, picks open forms whose type is named MessageBoxForm and are not
				// yet handled; the seen list keeps a box from being recorded twice before its
				// queued close runs.
				foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && !seen.Contains(f)).ToList())
				{
					seen.Add(box);
					Texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
					// BeginInvoke queues the close on the box's own thread instead of closing it
					// from inside the tick.
					box.BeginInvoke((MethodInvoker)box.Close);
				}
			};
			timer.Start();
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
