/*
 * Plain record of a study's ID, directory and archive path.
 */
namespace OfflineDVD.NET.Classes
{
	public class Study
	{
		public string StudyID { get; set; }
		public string StudyDirectory { get; set; }
		public string ArchivePath { get; set; }
	}
}
