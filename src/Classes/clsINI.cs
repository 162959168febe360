/*
 * Holds the settings in static fields that other code reads directly. ReadINIValues splits each
 * line at its first '=' into a dictionary and takes each known key from it; SaveINIValues writes
 * all six keys back. Nothing checks the values.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

namespace OfflineDVD.NET.Classes
{
	/// <summary>
	/// The settings, kept as Key=Value lines in OfflineDVD.NET.ini beside the program. A missing
	/// file or key keeps the default given here.
	/// </summary>
	public static class clsINI
	{
		public static string ApplicationTitle = "";
		public static string BurnerID = "0";
		public static string TempPath = Path.Combine(Path.GetTempPath(), "OfflineDVD");
		public static string DVDSize = "4700";
		public static string RejectThreshold = "10";
		public static string ConString = "Data Source=127.0.0.1,1433;Initial Catalog=Archive;User ID=offlinedvd;Password=offlinedvd";
		public static bool Compress;

		/// <summary>
		/// The data source named in ConString.
		/// </summary>
		public static string Server
		{
			get { return new SqlConnectionStringBuilder(ConString).DataSource; }
		}

		private static string FileName
		{
			get { return Tools.GetApplicationPath() + "OfflineDVD.NET.ini"; }
		}

		public static void ReadINIValues()
		{
			var values = new Dictionary<string, string>();
			if (File.Exists(FileName))
			{
				foreach (string line in File.ReadAllLines(FileName))
				{
					int separator = line.IndexOf('=');
					// Skips lines with no '=' or starting with one, such as the "[Settings]"
					// header; a connection string keeps its own '=' signs because only the first
					// one splits.
					if (separator > 0)
					{
						// Keys compare case-sensitively, and a repeated key keeps its last value.
						values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
					}
				}
			}
			BurnerID = ReadValue(values, "BurnerID", BurnerID);
			TempPath = ReadValue(values, "TempPath", TempPath);
			DVDSize = ReadValue(values, "DVDSize", DVDSize);
			RejectThreshold = ReadValue(values, "RejectThreshold", RejectThreshold);
			ConString = ReadValue(values, "ConString", ConString);
			// Anything but "True" in any case, such as "1" or "yes", reads as false.
			Compress = ReadValue(values, "Compress", Compress.ToString()).Equals("True", StringComparison.OrdinalIgnoreCase);
		}

		public static void SaveINIValues()
		{
			// Replaces the whole file, so lines with other keys are not kept.
			File.WriteAllLines(FileName, new[]
			{
				"[Settings]",
				"BurnerID=" + BurnerID,
				"TempPath=" + TempPath,
				"DVDSize=" + DVDSize,
				"RejectThreshold=" + RejectThreshold,
				"ConString=" + ConString,
				"Compress=" + Compress
			});
		}

		private static string ReadValue(Dictionary<string, string> values, string key, string defaultValue)
		{
			string value;
			return values.TryGetValue(key, out value) ? value : defaultValue;
		}
	}
}
