/*
 * One choosable disc recorder and the recorder object that drives it.
 */
using IMAPI2.Interop;

namespace OfflineDVD.NET.Classes
{
	public class Recorder
	{
		public string DriveLetter { get; set; }
		public string Vendor { get; set; }
		public string Product { get; set; }
		public string UniqueRecorderID { get; set; }
		public IDiscRecorder2 DiscRecorder { get; set; }

		/// <summary>
		/// What the drive list shows.
		/// </summary>
		public override string ToString()
		{
			// Drive E: with vendor V and product P shows as "E: [V P]".
			return DriveLetter + " [" + Vendor + " " + Product + "]";
		}
	}
}
