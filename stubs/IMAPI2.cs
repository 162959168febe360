// Stand-in for IMAPI2, Windows' disc-burning COM API (IMAPI2.Interop), and for the IMAPI2.MediaItem
// wrapper classes. The recorder is a device, so a drive is a folder: the folder named by the
// environment variable OFFLINEDVD_DRIVES holds one subfolder per drive, and the disc in a drive is
// the file disc.iso in it. No file means no disc, an empty file a blank disc, anything else a written
// one. The image is a real ISO 9660 + Joliet image built with DiscUtils.Iso9660. EjectMedia takes
// the disc out of the drive and keeps it beside the drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DiscUtils.Iso9660;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace IMAPI2.Interop
{
	public enum IMAPI_MEDIA_PHYSICAL_TYPE
	{
		IMAPI_MEDIA_TYPE_DISK = 0x12
	}

	[Flags]
	public enum FsiFileSystems
	{
		FsiFileSystemISO9660 = 1,
		FsiFileSystemJoliet = 2
	}

	public enum IMAPI_FORMAT2_DATA_MEDIA_STATE
	{
		IMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK = 0x2,
		IMAPI_FORMAT2_DATA_MEDIA_STATE_FINALIZED = 0x4000
	}

	public enum IMAPI_FORMAT2_DATA_WRITE_ACTION
	{
		IMAPI_FORMAT2_DATA_WRITE_ACTION_VALIDATING_MEDIA,
		IMAPI_FORMAT2_DATA_WRITE_ACTION_FORMATTING_MEDIA,
		IMAPI_FORMAT2_DATA_WRITE_ACTION_INITIALIZING_HARDWARE,
		IMAPI_FORMAT2_DATA_WRITE_ACTION_CALIBRATING_POWER,
		IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA,
		IMAPI_FORMAT2_DATA_WRITE_ACTION_FINALIZATION,
		IMAPI_FORMAT2_DATA_WRITE_ACTION_COMPLETED,
		IMAPI_FORMAT2_DATA_WRITE_ACTION_VERIFYING
	}

	public enum IMAPI_BURN_VERIFICATION_LEVEL
	{
		IMAPI_BURN_VERIFICATION_NONE
	}

	public delegate void DiscFormat2Data_EventHandler(object sender, object progress);

	public delegate void DFileSystemImage_EventHandler(object sender, string currentFile, int copiedSectors, int totalSectors);

	public class MsftDiscMaster2 : IEnumerable
	{
		internal static string Drives
		{
			get { return Environment.GetEnvironmentVariable("OFFLINEDVD_DRIVES"); }
		}

		public bool IsSupportedEnvironment
		{
			// True whenever the drives folder exists, even an empty one; real IMAPI2 checks for
			// optical devices the caller may use.
			get { return Directory.Exists(Drives); }
		}

		/// <summary>
		/// The unique recorder IDs: the drive folders, in name order.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return Directory.GetDirectories(Drives).OrderBy(d => d).GetEnumerator();
		}
	}

	public interface IDiscRecorder2
	{
		void InitializeDiscRecorder(string recorderUniqueId);
		string VolumeName { get; }
		string VendorId { get; }
		string ProductId { get; }
		void EjectMedia();
	}

	public class MsftDiscRecorder2 : IDiscRecorder2
	{
		private string folder;

		internal string Disc
		{
			get { return Path.Combine(folder, "disc.iso"); }
		}

		public void InitializeDiscRecorder(string recorderUniqueId)
		{
			if (!Directory.Exists(recorderUniqueId))
			{
				throw new COMException("No recorder " + recorderUniqueId, unchecked((int)0xC0AA020B));
			}
			folder = recorderUniqueId;
		}

		public string VolumeName
		{
			get { return Path.GetFileName(folder); }
		}

		/// <summary>
		/// Fixed text in this stub; real IMAPI2 returns the drive's own vendor and product IDs.
		/// </summary>
		public string VendorId
		{
			get { return "Stand-in"; }
		}

		public string ProductId
		{
			get { return "Folder drive"; }
		}

		public void EjectMedia()
		{
			if (File.Exists(Disc))
			{
				File.Move(Disc, Path.Combine(Path.GetDirectoryName(folder), VolumeName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".iso"));
			}
		}
	}

	public interface IDiscFormat2DataEventArgs
	{
		int ElapsedTime { get; }
		int RemainingTime { get; }
		int TotalTime { get; }
		IMAPI_FORMAT2_DATA_WRITE_ACTION CurrentAction { get; }
		int StartLba { get; }
		int SectorCount { get; }
		int LastReadLba { get; }
		int LastWrittenLba { get; }
		int TotalSystemBuffer { get; }
		int UsedSystemBuffer { get; }
		int FreeSystemBuffer { get; }
	}

	internal class DiscFormat2DataEventArgs : IDiscFormat2DataEventArgs
	{
		public int ElapsedTime { get; set; }
		public int RemainingTime { get; set; }
		public int TotalTime { get; set; }
		public IMAPI_FORMAT2_DATA_WRITE_ACTION CurrentAction { get; set; }
		public int StartLba { get; set; }
		public int SectorCount { get; set; }
		public int LastReadLba { get; set; }
		public int LastWrittenLba { get; set; }
		public int TotalSystemBuffer { get; set; }
		public int UsedSystemBuffer { get; set; }
		public int FreeSystemBuffer { get; set; }
	}

	public class MsftDiscFormat2Data
	{
		private const int SectorSize = 2048;
		private volatile bool cancelled;

		public IDiscRecorder2 Recorder { get; set; }
		public string ClientName { get; set; }
		public bool ForceMediaToBeClosed { get; set; }
		public event DiscFormat2Data_EventHandler Update;

		private string Disc
		{
			get { return ((MsftDiscRecorder2)Recorder).Disc; }
		}

		public IMAPI_FORMAT2_DATA_MEDIA_STATE CurrentMediaStatus
		{
			get
			{
				if (!File.Exists(Disc))
				{
					throw new COMException("There is no media in the device.", unchecked((int)0xC0AA0202));
				}
				// Gives only blank or finalized here; real IMAPI2 combines state flags such as
				// appendable or damaged.
				return MediaHeuristicallyBlank ? IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK : IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_FINALIZED;
			}
		}

		public bool MediaHeuristicallyBlank
		{
			get { return new FileInfo(Disc).Length == 0; }
		}

		/// <summary>
		/// Checks only that a disc is present, not its media type as real IMAPI2 does.
		/// </summary>
		public bool IsCurrentMediaSupported(IDiscRecorder2 recorder)
		{
			return File.Exists(((MsftDiscRecorder2)recorder).Disc);
		}

		public void CancelWrite()
		{
			cancelled = true;
		}

		/// <summary>
		/// Writes the image onto the disc in about a hundred steps, a twentieth of a second each,
		/// raising Update as it goes. A CancelWrite during the write makes it fail.
		/// </summary>
		public void Write(IStream data)
		{
			STATSTG stat;
			data.Stat(out stat, 1);
			var sectors = (int)((stat.cbSize + SectorSize - 1) / SectorSize);
			int step = Math.Max(sectors / 100, 1);
			var buffer = new byte[step * SectorSize];
			var progress = new DiscFormat2DataEventArgs { SectorCount = sectors, TotalSystemBuffer = buffer.Length, FreeSystemBuffer = buffer.Length };
			var watch = Stopwatch.StartNew();
			cancelled = false;
			Report(progress, IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_VALIDATING_MEDIA);
			// FileMode.Create overwrites a written disc too, where real IMAPI2 refuses finalized
			// media.
			using (var disc = new FileStream(Disc, FileMode.Create, FileAccess.Write))
			{
				for (int lba = 0; lba < sectors; lba += step)
				{
					if (cancelled)
					{
						throw new COMException("The request was cancelled.", unchecked((int)0xC0AA0002));
					}
					int count = Math.Min(step, sectors - lba) * SectorSize;
					Array.Clear(buffer, 0, count);
					data.Read(buffer, count, IntPtr.Zero);
					disc.Write(buffer, 0, count);
					progress.LastReadLba = progress.LastWrittenLba = lba + count / SectorSize;
					progress.ElapsedTime = (int)watch.Elapsed.TotalSeconds;
					progress.TotalTime = (int)(watch.Elapsed.TotalSeconds * sectors / progress.LastWrittenLba);
					progress.RemainingTime = progress.TotalTime - progress.ElapsedTime;
					Report(progress, IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA);
					Thread.Sleep(50);
				}
			}
			Report(progress, IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_FINALIZATION);
			Report(progress, IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_COMPLETED);
		}

		private void Report(DiscFormat2DataEventArgs progress, IMAPI_FORMAT2_DATA_WRITE_ACTION action)
		{
			progress.CurrentAction = action;
			if (Update != null)
			{
				Update(this, progress);
			}
		}
	}

	public interface IFsiItem
	{
	}

	public interface IFsiFileItem : IFsiItem
	{
		IStream Data { get; }
	}

	public interface IFsiDirectoryItem : IFsiItem, IEnumerable
	{
		void AddTree(string sourceDirectory, bool includeBaseDirectory);
		void AddFile(string path, IStream fileData);
	}

	internal class FsiFileItem : IFsiFileItem
	{
		internal string Name;

		public IStream Data { get; internal set; }
	}

	internal class FsiDirectoryItem : IFsiDirectoryItem
	{
		internal string Name;
		private readonly List<IFsiItem> items = new List<IFsiItem>();

		public void AddTree(string sourceDirectory, bool includeBaseDirectory)
		{
			var directory = this;
			if (includeBaseDirectory)
			{
				directory = new FsiDirectoryItem { Name = ComStream.FileName(sourceDirectory) };
				items.Add(directory);
			}
			foreach (string file in Directory.GetFiles(sourceDirectory))
			{
				directory.AddFile(ComStream.FileName(file), new ComStream(file));
			}
			foreach (string subdirectory in Directory.GetDirectories(sourceDirectory))
			{
				directory.AddTree(subdirectory, true);
			}
		}

		public void AddFile(string path, IStream fileData)
		{
			items.Add(new FsiFileItem { Name = path, Data = fileData });
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}

		internal void AddTo(CDBuilder builder, string prefix, MsftFileSystemImage image)
		{
			foreach (var item in items)
			{
				var file = item as FsiFileItem;
				if (file != null)
				{
					var path = ((ComStream)file.Data).Path;
					builder.AddFile(prefix + file.Name, path);
					image.OnUpdate(path);
				}
				else
				{
					var directory = (FsiDirectoryItem)item;
					builder.AddDirectory(prefix + directory.Name);
					directory.AddTo(builder, prefix + directory.Name + "\\", image);
				}
			}
		}
	}

	public interface IFileSystemImageResult
	{
		IStream ImageStream { get; }
	}

	internal class FileSystemImageResult : IFileSystemImageResult
	{
		public IStream ImageStream { get; internal set; }
	}

	public class MsftFileSystemImage
	{
		private readonly FsiDirectoryItem root = new FsiDirectoryItem();

		public FsiFileSystems FileSystemsToCreate { get; set; }
		public string VolumeName { get; set; }
		public object[] MultisessionInterfaces { get; set; }
		public event DFileSystemImage_EventHandler Update;

		public IFsiDirectoryItem Root
		{
			get { return root; }
		}

		/// <summary>
		/// Both choosers do nothing here; real IMAPI2 sets the image's file systems and size limits
		/// from the recorder's media or the given type.
		/// </summary>
		public void ChooseImageDefaults(IDiscRecorder2 discRecorder)
		{
		}

		public void ChooseImageDefaultsForMediaType(IMAPI_MEDIA_PHYSICAL_TYPE value)
		{
		}

		/// <summary>
		/// The stand-in's discs are always closed, so there is no earlier session to import.
		/// </summary>
		public void ImportFileSystem()
		{
			throw new COMException("The media has no session to import.", unchecked((int)0xC0AAB127));
		}

		public IFileSystemImageResult CreateResultImage()
		{
			// Only the Joliet flag is read: ISO 9660 is always built and any other requested file
			// system is ignored, unlike real IMAPI2.
			var builder = new CDBuilder { UseJoliet = (FileSystemsToCreate & FsiFileSystems.FsiFileSystemJoliet) != 0, VolumeIdentifier = VolumeName };
			root.AddTo(builder, "", this);
			return new FileSystemImageResult { ImageStream = new ComStream(builder.Build()) };
		}

		internal void OnUpdate(string currentFile)
		{
			if (Update != null)
			{
				var sectors = (int)((new FileInfo(currentFile).Length + 2047) / 2048);
				Update(this, currentFile, sectors, sectors);
			}
		}
	}

	/// <summary>
	/// An IStream over a .NET stream, or over a file that is opened when first read.
	/// </summary>
	internal class ComStream : IStream
	{
		internal readonly string Path;
		private Stream stream;

		internal ComStream(Stream stream)
		{
			this.stream = stream;
		}

		internal ComStream(string path)
		{
			Path = path;
		}

		private Stream Stream
		{
			get { return stream ?? (stream = File.OpenRead(Path)); }
		}

		/// <summary>
		/// The last part of a path, with the backslashes the program writes read as separators.
		/// </summary>
		internal static string FileName(string path)
		{
			return System.IO.Path.GetFileName(path.Replace('\\', '/').TrimEnd('/'));
		}

		public void Read(byte[] pv, int cb, IntPtr pcbRead)
		{
			int total = 0;
			int read;
			while (total < cb && (read = Stream.Read(pv, total, cb - total)) > 0)
			{
				total += read;
			}
			if (pcbRead != IntPtr.Zero)
			{
				System.Runtime.InteropServices.Marshal.WriteInt32(pcbRead, total);
			}
		}

		public void Write(byte[] pv, int cb, IntPtr pcbWritten)
		{
			throw new NotSupportedException();
		}

		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			long position = Stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
			if (plibNewPosition != IntPtr.Zero)
			{
				System.Runtime.InteropServices.Marshal.WriteInt64(plibNewPosition, position);
			}
		}

		public void Stat(out STATSTG pstatstg, int grfStatFlag)
		{
			pstatstg = new STATSTG { type = 2, cbSize = Stream.Length };
		}

		public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
		{
			var buffer = new byte[81920];
			long total = 0;
			int read;
			while (total < cb && (read = Stream.Read(buffer, 0, (int)Math.Min(buffer.Length, cb - total))) > 0)
			{
				pstm.Write(buffer, read, IntPtr.Zero);
				total += read;
			}
			if (pcbRead != IntPtr.Zero)
			{
				System.Runtime.InteropServices.Marshal.WriteInt64(pcbRead, total);
			}
			if (pcbWritten != IntPtr.Zero)
			{
				System.Runtime.InteropServices.Marshal.WriteInt64(pcbWritten, total);
			}
		}

		public void SetSize(long libNewSize)
		{
			throw new NotSupportedException();
		}

		public void Commit(int grfCommitFlags)
		{
		}

		public void Revert()
		{
			throw new NotSupportedException();
		}

		public void LockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotSupportedException();
		}

		public void UnlockRegion(long libOffset, long cb, int dwLockType)
		{
			throw new NotSupportedException();
		}

		public void Clone(out IStream ppstm)
		{
			throw new NotSupportedException();
		}
	}
}

namespace IMAPI2.MediaItem
{
	using IMAPI2.Interop;

	public class DirectoryItem
	{
		private readonly string path;

		public DirectoryItem(string directoryPath)
		{
			if (!Directory.Exists(directoryPath))
			{
				throw new FileNotFoundException("The directory added to DirectoryItem was not found!", directoryPath);
			}
			path = directoryPath;
		}

		public void AddToFileSystem(IFsiDirectoryItem rootItem)
		{
			rootItem.AddTree(path, true);
		}
	}

	public class FileItem
	{
		private readonly string path;

		public FileItem(string path)
		{
			if (!File.Exists(path))
			{
				throw new FileNotFoundException("The file added to FileItem was not found!", path);
			}
			this.path = path;
		}

		public void AddToFileSystem(IFsiDirectoryItem rootItem)
		{
			rootItem.AddFile(ComStream.FileName(path), new ComStream(path));
		}
	}
}
