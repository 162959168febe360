using IMAPI2.Interop;

namespace OfflineDVD.NET.Classes
{
	public enum BURN_MEDIA_TASK
	{
		BURN_MEDIA_TASK_FILE_SYSTEM,
		BURN_MEDIA_TASK_WRITING
	}

	/// <summary>
	/// What the burn worker is given and what it reports while it writes.
	/// </summary>
	public class BurnData
	{
		public string uniqueRecorderId;
		public string rootDirectoryToBurn;
		public BURN_MEDIA_TASK task;
		public string statusMessage;
		public long elapsedTime;
		public long remainingTime;
		public long totalTime;
		public IMAPI_FORMAT2_DATA_WRITE_ACTION currentAction;
		public long startLba;
		public long sectorCount;
		public long lastReadLba;
		public long lastWrittenLba;
		public long totalSystemBuffer;
		public long usedSystemBuffer;
		public long freeSystemBuffer;
	}
}
