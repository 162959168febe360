using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace OfflineDVD.NET.Classes
{
	public static class Tools
	{
		private static readonly object logLock = new object();
		private static CultureInfo culture;

		/// <summary>
		/// The program's folder, with its trailing separator.
		/// </summary>
		public static string GetApplicationPath()
		{
			return AppDomain.CurrentDomain.BaseDirectory;
		}

		public static void DebugLog(string text)
		{
			WriteLog("DEBUG", text);
		}

		public static void ErrorLog(string text)
		{
			WriteLog("ERROR", text);
		}

		private static void WriteLog(string level, string text)
		{
			lock (logLock)
			{
				File.AppendAllText(GetApplicationPath() + "OfflineDVD.NET.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + text + Environment.NewLine);
			}
		}

		/// <summary>
		/// The first call keeps the culture of the thread it runs on (the UI thread, from Main);
		/// every call gives the calling thread that culture.
		/// </summary>
		public static void SetCulture()
		{
			if (culture == null)
			{
				culture = Thread.CurrentThread.CurrentCulture;
			}
			Thread.CurrentThread.CurrentCulture = culture;
			Thread.CurrentThread.CurrentUICulture = culture;
		}

		public static void RestartMe()
		{
			Application.Restart();
		}

		/// <summary>
		/// Runs the program without a shell, passes what it prints to DebugLog and waits for it.
		/// Returns true when it exits with 0.
		/// </summary>
		public static bool StartProcessWithSTDOut(string file, string arguments)
		{
			var startInfo = new ProcessStartInfo(file, arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using (var process = new Process { StartInfo = startInfo })
			{
				DataReceivedEventHandler log = (sender, e) =>
				{
					if (e.Data != null)
					{
						DebugLog(e.Data);
					}
				};
				process.OutputDataReceived += log;
				process.ErrorDataReceived += log;
				try
				{
					process.Start();
				}
				catch (Win32Exception ex)
				{
					ErrorLog(file + ": " + ex.Message);
					return false;
				}
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				process.WaitForExit();
				return process.ExitCode == 0;
			}
		}
	}
}
