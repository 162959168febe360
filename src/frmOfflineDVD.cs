/*
 * Gathers archived study folders from a SQL Server database, stages their files under
 * clsINI.TempPath, builds a DICOMDIR and burns the staging tree to a blank disc through IMAPI2.
 * Start calls PrepareData, which fills two batches of up to half a disc each, then CreateDicomDIR2
 * and CreateDVD, which hands a BurnData to backgroundWorkerWrite. On the worker, DoBurning builds
 * the disc file system in CreateMediaFileSystem and writes it, and progress is relayed to the UI
 * through ReportProgress. A successful write starts TimerReady, whose tick runs UpdateDatabase to
 * mark the studies with the disc number, save the raised counter and restart the program. bCancel,
 * LastMediaNr, both study lists and the IMAPI2 objects kept in fields are shared across these
 * steps, and CleanUp releases and resets them.
 */
using System.Collections.Generic;
using OfflineDVD.NET.Classes;
using IMAPI2.Interop;
using System.Threading;
using IMAPI2.MediaItem;
using Scripting;
using System.Runtime.InteropServices;
using DicomObjects;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using File = System.IO.File;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;

namespace OfflineDVD.NET
{
	/// <summary>
	/// Main window; gathering, DICOMDIR building and the database update run on the UI thread,
	/// while only the disc write runs on backgroundWorkerWrite.
	/// </summary>
	public class frmOfflineDVD : Form
	{
		/// <summary>
		/// Opens a file as a COM stream; WriteISOImage uses it as the destination when copying an
		/// image stream to disk.
		/// </summary>
		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
		internal static extern uint SHCreateStreamOnFile(string pszFile, uint grfMode, out IStream ppstm);

		/// <summary>
		/// The title gets the product version and is also handed to clsINI; the burner list is
		/// filled before the form is shown, so Start has a drive to pick.
		/// </summary>
		public frmOfflineDVD()
		{
			InitializeComponent();
			Text = Text + " v." + Application.ProductVersion;
			FormClosing += frmOfflineDVD_FormClosing;
			clsINI.ApplicationTitle = Text;
			GetAvailableBurners();
			cmdStart.Select();
			cmdStart.Focus();
		}

		/// <summary>
		/// Runs both when the user closes the window and when cmdCancel_Click calls Close.
		/// </summary>
		private void frmOfflineDVD_FormClosing(object sender, FormClosingEventArgs e)
		{
			using (var waitForm = new Forms.fNot())
			{
				waitForm.StartPosition = FormStartPosition.CenterScreen;
				waitForm.TopMost = true;
				waitForm.Show(this);
				Application.DoEvents();
				if (backgroundWorkerWrite.IsBusy)
				{
					backgroundWorkerWrite.CancelAsync();
				}
				// The form closes only after the burn worker has stopped. Its completion is posted
				// to this thread, so events are processed while waiting. The selected drive is
				// saved afterwards.
				while (backgroundWorkerWrite.IsBusy)
				{
					Application.DoEvents();
					Thread.Sleep(50);
				}
				// The combo box index, not the recorder ID, is stored; GetAvailableBurners reads
				// it back as an index on the next start.
				clsINI.BurnerID = cmdBurners.SelectedIndex.ToString();
				clsINI.SaveINIValues();
			}
		}

		/// <summary>
		/// Opens the settings dialog modally; values such as TempPath, DVDSize and RejectThreshold
		/// are read from clsINI when the next batch is gathered.
		/// </summary>
		private void configureToolStripMenuItem_Click(object sender, EventArgs e)
		{
			using (var configForm = new Forms.fConfig())
			{
				configForm.StartPosition = FormStartPosition.CenterParent;
				configForm.ShowDialog(this);
			}
		}

		/// <summary>
		/// Setting bCancel stops the gathering loops and makes GetDiscStatus end the wait for
		/// media; Close then goes through FormClosing, which waits for the worker.
		/// </summary>
		private void cmdCancel_Click(object sender, EventArgs e)
		{
			bCancel = true;
			if (backgroundWorkerWrite.IsBusy)
			{
				backgroundWorkerWrite.CancelAsync();
			}
			Close();
		}

		/// <summary>
		/// Runs on the worker thread inside DoBurning and blocks until the drive reports a media
		/// status. The prompt names disc LastMediaNr + 1, for example "8" when LastMediaNr is 7.
		/// </summary>
		private void WaitUntilWriterReady(MsftDiscFormat2Data discFormatData)
		{
			string message = string.Format(Strings.BurnerNotReadyInsertBlankDVDAndLabelIt0AfterBurningOrCancelTheProcess, (LastMediaNr + 1).ToString());
			// Each failed status read shows the prompt again; OK retries and Cancel sets bCancel,
			// which makes the next GetDiscStatus call return 0 and end the loop.
			while (GetDiscStatus(discFormatData) == -1)
			{
				var answer = MessageBox.Show(message, "", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
				bCancel = answer == DialogResult.Cancel;
				Thread.Sleep(300);
			}
		}

		/// <summary>
		/// Returns the drive's media status as an int, 0 once bCancel is set (after asking the
		/// worker to cancel), or -1 when reading the status throws, for example with no disc in the
		/// drive.
		/// </summary>
		private int GetDiscStatus(MsftDiscFormat2Data discFormatData)
		{
			int result;
			try
			{
				if (!bCancel)
				{
					result = (int)discFormatData.CurrentMediaStatus;
				}
				else
				{
					backgroundWorkerWrite.CancelAsync();
					result = 0;
				}
			}
			catch
			{
				result = -1;
			}
			return result;
		}

		/// <summary>
		/// Returns false without starting anything when no recorder was found, both study lists are
		/// empty or no drive is selected. Otherwise it starts the worker and returns true; an
		/// exception while starting, such as the worker already being busy, is shown and still
		/// returns true.
		/// </summary>
		private bool CreateDVD(string pathToBurn)
		{
			try
			{
				if (colAvailableRecorders.Count == 0)
				{
					return false;
				}
				if (colStudies.Count == 0 && colStudies2.Count == 0)
				{
					return false;
				}
				var recorder = cmdBurners.SelectedItem as Recorder;
				if (recorder == null)
				{
					MessageBox.Show(Strings.PleaseSelectARecorder, "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return false;
				}
				var burnData = new BurnData();
				burnData.uniqueRecorderId = recorder.UniqueRecorderID;
				burnData.rootDirectoryToBurn = pathToBurn;
				// DoBurning reads both flags: the first sets ForceMediaToBeClosed before the wait,
				// the second decides whether the tray is ejected after the write.
				_closeMedia = true;
				_ejectMedia = true;
				lblCur.Text = Strings.BurningDiskLabelled + (LastMediaNr + 1);
				backgroundWorkerWrite.RunWorkerAsync(burnData);
			}
			catch (SystemException ex)
			{
				MessageBox.Show(ex.Message);
			}
			return true;
		}

		/// <summary>
		/// Builds an ISO9660 plus Joliet image of sourcePath in memory and returns its stream to
		/// the caller, who then owns it; the image object itself is released here.
		/// </summary>
		private void CreateISOImage(string sourcePath, out IStream newStream)
		{
			var fileSystemImage = new MsftFileSystemImage();
			fileSystemImage.ChooseImageDefaultsForMediaType(IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DISK);
			fileSystemImage.FileSystemsToCreate = FsiFileSystems.FsiFileSystemISO9660 | FsiFileSystems.FsiFileSystemJoliet;
			// The volume name joins the previous and the next disc number, for example "DVD7|DVD8"
			// when LastMediaNr is 7.
			fileSystemImage.VolumeName = "DVD" + LastMediaNr + "|DVD" + (LastMediaNr + 1);
			fileSystemImage.Root.AddTree(sourcePath, false);
			newStream = fileSystemImage.CreateResultImage().ImageStream;
			Marshal.ReleaseComObject(fileSystemImage);
		}

		/// <summary>
		/// Same image as CreateISOImage, but its bytes are copied into a file at
		/// isoImageFileFullPath. When the image stream or the file stream cannot be had, nothing is
		/// written and no error is raised.
		/// </summary>
		private void WriteISOImage(string sourcePath, string isoImageFileFullPath)
		{
			var fileSystemImage = new MsftFileSystemImage();
			fileSystemImage.ChooseImageDefaultsForMediaType(IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DISK);
			fileSystemImage.FileSystemsToCreate = FsiFileSystems.FsiFileSystemISO9660 | FsiFileSystems.FsiFileSystemJoliet;
			fileSystemImage.VolumeName = "DVD" + LastMediaNr + "|DVD" + (LastMediaNr + 1);
			fileSystemImage.Root.AddTree(sourcePath, false);
			IStream imageStream = fileSystemImage.CreateResultImage().ImageStream;
			if (imageStream != null)
			{
				imageStream.Stat(out var statstg, 1);
				if (SHCreateStreamOnFile(isoImageFileFullPath, 4097U, out var mediaFileStream) == 0U && mediaFileStream != null)
				{
					IntPtr pcbWritten = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(long)));
					IntPtr pcbRead = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(long)));
					try
					{
						// Copies exactly the image size reported by Stat; the two unmanaged
						// buffers only receive the byte counts and are freed in the finally block.
						imageStream.CopyTo(mediaFileStream, statstg.cbSize, pcbRead, pcbWritten);
						Marshal.ReleaseComObject(imageStream);
						imageStream = null;
						mediaFileStream.Commit(0);
					}
					finally
					{
						Marshal.ReleaseComObject(mediaFileStream);
						Marshal.FreeHGlobal(pcbWritten);
						Marshal.FreeHGlobal(pcbRead);
						if (imageStream != null)
						{
							Marshal.ReleaseComObject(imageStream);
						}
					}
				}
			}
			Marshal.ReleaseComObject(fileSystemImage);
		}

		/// <summary>
		/// Worker-thread body of a burn. Returns 0 after a successful write, the COM error code
		/// when the write or setup fails, and -1 when the user cancels, the media is unsupported or
		/// the disc is not blank. The recorder and format objects are released on every path, early
		/// returns included.
		/// </summary>
		private int DoBurning(BurnData burnData)
		{
			var result = 0;
			MsftDiscRecorder2 msftDiscRecorder = null;
			MsftDiscFormat2Data discFormatData = null;
			try
			{
				msftDiscRecorder = new MsftDiscRecorder2();
				msftDiscRecorder.InitializeDiscRecorder(burnData.uniqueRecorderId);
				discFormatData = new MsftDiscFormat2Data();
				discFormatData.Recorder = msftDiscRecorder;
				discFormatData.ClientName = "BurnMedia";
				discFormatData.ForceMediaToBeClosed = _closeMedia;
				WaitUntilWriterReady(discFormatData);
				if (bCancel)
				{
					return -1;
				}
				if (!discFormatData.IsCurrentMediaSupported(msftDiscRecorder))
				{
					return -1;
				}
				// From here on the disc is always closed, whatever _closeMedia held for the wait.
				discFormatData.ForceMediaToBeClosed = true;
				object[] multisessionInterfaces = null;
				if (!discFormatData.MediaHeuristicallyBlank)
				{
					MessageBox.Show(Strings.CurrentMediaIsNotBlankPleaseInsertABlankDVDDisc);
					return -1;
				}
				// fileSystem is a field, so a stream built by an earlier burn is reused until
				// CleanUp releases it; a reused stream is rewound to offset 0 first, because a
				// previous write read it to the end.
				if (fileSystem == null)
				{
					if (!CreateMediaFileSystem(burnData.rootDirectoryToBurn, msftDiscRecorder, multisessionInterfaces, out fileSystem))
					{
						return -1;
					}
				}
				else
				{
					var newPosition = Marshal.AllocCoTaskMem(8);
					fileSystem.Seek(0L, 0, newPosition);
				}
				// The handler is attached only around Write, so progress events reach
				// discFormatData_Update only during the write itself.
				discFormatData.Update += discFormatData_Update;
				try
				{
					discFormatData.Write(fileSystem);
					result = 0;
				}
				catch (COMException ex)
				{
					result = ex.ErrorCode;
					MessageBox.Show(ex.Message, "IDiscFormat2Data.Write failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
				discFormatData.Update -= discFormatData_Update;
				// The disc is ejected after both a successful and a failed write, since only setup
				// exceptions skip this step.
				if (_ejectMedia)
				{
					msftDiscRecorder.EjectMedia();
				}
			}
			catch (COMException ex2)
			{
				MessageBox.Show("IDiscFormat2Data.Write failed");
				result = ex2.ErrorCode;
			}
			finally
			{
				ReleaseRecorderObject(msftDiscRecorder);
				ReleaseFormatData(discFormatData);
			}
			return result;
		}

		/// <summary>
		/// Raised on the worker thread during Write. A pending cancellation stops the write through
		/// CancelWrite; otherwise the progress values are copied into the shared _burnData and
		/// passed to the UI thread through ReportProgress.
		/// </summary>
		private void discFormatData_Update(object sender, object progress)
		{
			if (backgroundWorkerWrite.CancellationPending)
			{
				var msftDiscFormat2Data = (MsftDiscFormat2Data)sender;
				msftDiscFormat2Data.CancelWrite();
			}
			else
			{
				var discFormat2DataEventArgs = (IDiscFormat2DataEventArgs)progress;
				_burnData.task = BURN_MEDIA_TASK.BURN_MEDIA_TASK_WRITING;
				_burnData.elapsedTime = discFormat2DataEventArgs.ElapsedTime;
				_burnData.remainingTime = discFormat2DataEventArgs.RemainingTime;
				_burnData.totalTime = discFormat2DataEventArgs.TotalTime;
				_burnData.currentAction = discFormat2DataEventArgs.CurrentAction;
				_burnData.startLba = discFormat2DataEventArgs.StartLba;
				_burnData.sectorCount = discFormat2DataEventArgs.SectorCount;
				_burnData.lastReadLba = discFormat2DataEventArgs.LastReadLba;
				_burnData.lastWrittenLba = discFormat2DataEventArgs.LastWrittenLba;
				_burnData.totalSystemBuffer = discFormat2DataEventArgs.TotalSystemBuffer;
				_burnData.usedSystemBuffer = discFormat2DataEventArgs.UsedSystemBuffer;
				_burnData.freeSystemBuffer = discFormat2DataEventArgs.FreeSystemBuffer;
				// The same _burnData object is reported every time, so
				// backgroundWorkerWrite_ProgressChanged reads whatever values it holds when the
				// message is handled.
				backgroundWorkerWrite.ReportProgress(0, _burnData);
			}
		}

		private void ReleaseFormatData(MsftDiscFormat2Data formatdata)
		{
			if (formatdata != null)
			{
				Marshal.ReleaseComObject(formatdata);
			}
		}

		private void ReleaseRecorderObject(MsftDiscRecorder2 recorder)
		{
			if (recorder != null)
			{
				Marshal.ReleaseComObject(recorder);
			}
		}

		/// <summary>
		/// Walks an IMAPI2 directory tree recursively and releases the data stream of each file
		/// item; directory items are descended into, and a COMException on one file is ignored so
		/// the walk goes on.
		/// </summary>
		private static void ReleaseIFsiItems(IFsiDirectoryItem rootItem)
		{
			if (rootItem == null)
			{
				return;
			}
			var iEnumerator = rootItem.GetEnumerator();
			while (iEnumerator.MoveNext())
			{
				var iFsiItem = iEnumerator.Current as IFsiItem;
				var iFsiFileItem = iFsiItem as IFsiFileItem;
				if (iFsiFileItem != null)
				{
					try
					{
						var data = iFsiFileItem.Data;
						var iunknownForObject = Marshal.GetIUnknownForObject(data);
						int refCount = Marshal.AddRef(iunknownForObject);
						// AddRef returns the new count and each Release the remaining one, so the
						// loop drops every reference, the one just added included, until the count
						// reaches 0.
						while (refCount > 0)
						{
							refCount = Marshal.Release(iunknownForObject);
						}
						Marshal.FinalReleaseComObject(data);
					}
					catch (COMException)
					{
					}
				}
				else
				{
					ReleaseIFsiItems(iFsiItem as IFsiDirectoryItem);
				}
			}
		}

		/// <summary>
		/// Rebuilds the drive list from IMAPI2; a drive whose recorder cannot be initialized is
		/// skipped. When IMAPI2 itself fails, the COM error is shown and the list stays empty,
		/// which makes CreateDVD refuse to burn.
		/// </summary>
		private void GetAvailableBurners()
		{
			cmdBurners.Items.Clear();
			MsftDiscMaster2 msftDiscMaster = null;
			colAvailableRecorders.Clear();
			try
			{
				msftDiscMaster = new MsftDiscMaster2();
				if (msftDiscMaster.IsSupportedEnvironment)
				{
					foreach (string uniqueRecorderId in msftDiscMaster)
					{
						var msftDiscRecorder = new MsftDiscRecorder2();
						bool initialized = true;
						try
						{
							msftDiscRecorder.InitializeDiscRecorder(uniqueRecorderId);
						}
						catch
						{
							initialized = false;
						}
						if (!initialized)
						{
							continue;
						}
						var recorder = new Recorder();
						recorder.DriveLetter = msftDiscRecorder.VolumeName;
						recorder.Vendor = msftDiscRecorder.VendorId;
						recorder.UniqueRecorderID = uniqueRecorderId;
						recorder.Product = msftDiscRecorder.ProductId;
						recorder.DiscRecorder = msftDiscRecorder;
						colAvailableRecorders.Add(recorder);
					}
					// The recorder list becomes the combo box's data source, so SelectedItem is a
					// Recorder in CreateDVD.
					cmdBurners.DataSource = colAvailableRecorders;
					try
					{
						// A stored index that is not a number or lies out of range throws, and the
						// first drive is then selected when there is one.
						cmdBurners.SelectedIndex = Convert.ToInt32(clsINI.BurnerID);
					}
					catch
					{
						if (colAvailableRecorders.Count != 0)
						{
							cmdBurners.SelectedIndex = 0;
						}
					}
				}
			}
			catch (COMException ex)
			{
				MessageBox.Show(ex.Message, string.Format("Error:{0} - Install IMAPI2!", ex.ErrorCode), MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				if (msftDiscMaster != null)
				{
					Marshal.ReleaseComObject(msftDiscMaster);
				}
			}
		}

		private void fileSystemImage_Update(object sender, string currentFile, int copiedSectors, int totalSectors)
		{
		}

		/// <summary>
		/// Builds the disc file system from the top level of rootPathToBurn: subfolders are added
		/// first, then files, and the result stream is returned through dataStream. fileSystemImage
		/// and fileSystemImageResult are kept in fields so that CleanUp can release them later.
		/// Returns false, after showing the COM error on the UI thread, when any IMAPI2 call fails.
		/// </summary>
		private bool CreateMediaFileSystem(string rootPathToBurn, IDiscRecorder2 discRecorder, object[] multisessionInterfaces, out IStream dataStream)
		{
			try
			{
				fileSystemImage = new MsftFileSystemImage();
				fileSystemImage.ChooseImageDefaults(discRecorder);
				fileSystemImage.ChooseImageDefaultsForMediaType(IMAPI_MEDIA_PHYSICAL_TYPE.IMAPI_MEDIA_TYPE_DISK);
				fileSystemImage.FileSystemsToCreate = FsiFileSystems.FsiFileSystemISO9660 | FsiFileSystems.FsiFileSystemJoliet;
				// The volume name is the number of the disc being made, for example "DVD8" when
				// LastMediaNr is 7.
				fileSystemImage.VolumeName = "DVD" + (LastMediaNr + 1);
				fileSystemImage.Update += fileSystemImage_Update;
				// DoBurning always passes null here, so no earlier session is imported.
				if (multisessionInterfaces != null)
				{
					fileSystemImage.MultisessionInterfaces = multisessionInterfaces;
					fileSystemImage.ImportFileSystem();
				}
				var root = fileSystemImage.Root;
				string[] files = Directory.GetFiles(rootPathToBurn);
				string[] directories = Directory.GetDirectories(rootPathToBurn);
				foreach (var directory in directories)
				{
					var directoryItem = new DirectoryItem(directory);
					directoryItem.AddToFileSystem(root);
				}
				int filesAdded = 0;
				foreach (var file in files)
				{
					var fileItem = new FileItem(file);
					fileItem.AddToFileSystem(root);
					// The percentage is taken before the counter rises: with 4 files it reports 0,
					// 25, 50 and 75. The user state is the file path, not a BurnData, which the
					// progress handler shows as file system creation.
					backgroundWorkerWrite.ReportProgress(filesAdded++ * 100 / files.Length, file);
				}
				fileSystemImage.Update -= fileSystemImage_Update;
				fileSystemImageResult = fileSystemImage.CreateResultImage();
				dataStream = fileSystemImageResult.ImageStream;
			}
			catch (COMException ex)
			{
				// This runs on the worker thread, so the message box is posted to the UI thread
				// through Invoke.
				MethodInvoker method = delegate
				{
					MessageBox.Show(this, ex.Message, "Create File System Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				};
				if (InvokeRequired)
				{
					Invoke(method);
				}
				else
				{
					MessageBox.Show(this, ex.Message, "Create File System Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
				dataStream = null;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Extracts every entry of the archive into destFolder, overwriting existing files; returns
		/// false on any exception, with no detail kept.
		/// </summary>
		private bool ImageUnzip(string zipFilePath, string destFolder)
		{
			bool result;
			try
			{
				var zipFile = new Ionic.Zip.ZipFile(zipFilePath);
				zipFile.ExtractAll(destFolder, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
			}
			catch
			{
				result = false;
				return result;
			}
			result = true;
			return result;
		}

		/// <summary>
		/// Same as the other overload, but extracts next to the archive in its own folder.
		/// </summary>
		private bool ImageUnzip(string zipFilePath)
		{
			bool result;
			try
			{
				var zipFile = new Ionic.Zip.ZipFile(zipFilePath);
				zipFile.ExtractAll(Path.GetDirectoryName(zipFilePath), Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
			}
			catch
			{
				result = false;
				return result;
			}
			result = true;
			return result;
		}

		/// <summary>
		/// Empties path: every file in every subfolder is deleted, then every subfolder; path
		/// itself stays. A failed deletion makes the result false but the remaining items are still
		/// tried.
		/// </summary>
		private bool DeleteFiles(string path)
		{
			bool result = true;
			string[] files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
			foreach (string file in files)
			{
				try
				{
					File.Delete(file);
				}
				catch
				{
					result = false;
				}
			}
			string[] directories = Directory.GetDirectories(path, "*", SearchOption.AllDirectories);
			foreach (string directory in directories)
			{
				try
				{
					Directory.Delete(directory, true);
				}
				catch
				{
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Creates path one segment at a time. For "C:\Temp\DVD\1" it checks and creates C:\Temp,
		/// C:\Temp\DVD and C:\Temp\DVD\1 in turn. An empty or existing path returns true without
		/// work; any exception returns false.
		/// </summary>
		public bool CreateDirectory(string path)
		{
			bool result = true;
			try
			{
				if (!Directory.Exists(path) && !path.Equals(string.Empty))
				{
					string[] parts = path.Split('\\');
					string partialPath = parts[0];
					int first = 1;
					int last = parts.Length - 1;
					for (int i = first; i <= last; i++)
					{
						partialPath = partialPath + "\\" + parts[i];
						if (!Directory.Exists(partialPath))
						{
							Directory.CreateDirectory(partialPath);
						}
					}
				}
			}
			catch
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Fills batch 1 and then batch 2; batch 2 is gathered only when batch 1 succeeds.
		/// </summary>
		private bool PrepareData()
		{
			return PrepareDataToBurn2(1U) && PrepareDataToBurn2(2U);
		}

		/// <summary>
		/// Single-batch gathering: up to a full disc of unarchived studies is copied into a
		/// numbered folder under TempPath\DVD, a DICOMDIR is built there and a burn is started.
		/// Returns false when cancelled, on a connection failure, below the minimum fill or with no
		/// studies.
		/// </summary>
		private bool PrepareDataToBurn()
		{
			CleanUp();
			colStudies.Clear();
			lblCur.Text = Strings.PreparingFilesToBurn;
			try
			{
				// A value that cannot be parsed leaves the previous threshold in place, initially
				// 10 percent.
				min_percent_fill = Convert.ToDouble(clsINI.RejectThreshold);
			}
			catch
			{
			}
			try
			{
				double dvdSize = Convert.ToDouble(clsINI.DVDSize);
				if (dvdSize > 0.0)
				{
					// Capacity in bytes keeps 5 percent spare: a DVDSize of 4700 gives 0.95 × 4700
					// × 1,000,000 = 4.465E9 bytes, the field's default.
					max_dvd_size = 0.95 * dvdSize * 1000000.0;
				}
			}
			catch
			{
			}
			pbGatherData.Style = ProgressBarStyle.Blocks;
			lblCur.Text = Strings.ConnectingArchive;
			Application.DoEvents();
			bool prepared = false;
			string applicationPath = Tools.GetApplicationPath();
			FileSystemObject fileSystemObject = new FileSystemObject();
			string tempPath = clsINI.TempPath;
			string dvdFolder = "\\DVD\\";
			// folderNumber is static and post-incremented, so the first call stages into folder 0,
			// the next into 1, and so on.
			int currentFolderNumber = folderNumber++;
			string folderPath = tempPath + dvdFolder + currentFolderNumber.ToString() + "\\";
			string stagingRoot = clsINI.TempPath;
			// The whole temp root is emptied before staging, not just the DVD folder.
			DeleteFiles(stagingRoot);
			if (!CreateDirectory(stagingRoot))
			{
				return false;
			}
			if (!CreateDirectory(folderPath))
			{
				return false;
			}
			// Read from the counter file next to the program; a missing or unreadable file leaves
			// 0, and the value is then raised by one here.
			LastMediaNr = 0;
			if (File.Exists(applicationPath + "LastMediaNr"))
			{
				try
				{
					LastMediaNr = Convert.ToInt32(File.ReadAllText(applicationPath + "LastMediaNr"));
					Tools.DebugLog("Last number read is: " + LastMediaNr);
				}
				catch (SystemException ex)
				{
					Tools.DebugLog(ex.Message);
				}
			}
			LastMediaNr++;
			var sqlConnection = new System.Data.SqlClient.SqlConnection(clsINI.ConString);
			try
			{
				sqlConnection.Open();
			}
			catch
			{
				MessageBox.Show(string.Format(Strings.ConnectionTo0CouldNotBeEstablished, clsINI.Server), "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}
			string studyPath = "";
			long totalSize = 0L;
			// Selects studies whose StudyDirectory1 does not start with "migrated" and whose
			// StudyDirectory2 is null or empty, in StudyID order.
			string query = "SELECT s.StudyID, a.ArchiveUNC, a.ArchivePath, s.StudyDirectory1 FROM tblStudies s INNER JOIN  tblArchivePathes a on s.FKeyArchiveID1=a.ArchiveID WHERE s.StudyDirectory1 NOT LIKE 'migrated%' AND IsNull(s.StudyDirectory2, '') = ''  ORDER BY s.StudyID";
			var sqlCommand = new System.Data.SqlClient.SqlCommand(query, sqlConnection);
			var dataTable = new System.Data.DataTable();
			var sqlDataAdapter = new System.Data.SqlClient.SqlDataAdapter(sqlCommand);
			sqlDataAdapter.Fill(dataTable);
			int processed = 0;
			Tools.DebugLog("To be archived records: " + dataTable.Rows.Count);
			foreach (System.Data.DataRow dataRow in dataTable.Rows)
			{
				Application.DoEvents();
				if (bCancel)
				{
					CleanUp();
					sqlConnection.Close();
					return false;
				}
				processed++;
				// Integer percentage of rows seen: 3 rows of 8 give 37.
				pbGatherData.Value = processed * 100 / dataTable.Rows.Count;
				pbGatherData.Update();
				try
				{
					// The archive path is tried first and the UNC path second; a study found under
					// neither, or a row that throws, is skipped without counting its size.
					studyPath = dataRow["ArchivePath"] + "\\" + dataRow["StudyDirectory1"];
					if (!Directory.Exists(studyPath))
					{
						studyPath = dataRow["ArchiveUNC"] + "\\" + dataRow["StudyDirectory1"];
						if (!Directory.Exists(studyPath))
						{
							continue;
						}
					}
				}
				catch
				{
					continue;
				}
				Tools.DebugLog("Archive path is: " + studyPath);
				totalSize += GetDirectorySize(studyPath);
				Tools.DebugLog("Total size is: " + totalSize);
				Application.DoEvents();
				// The study that crosses the capacity ends the scan and is not added, although its
				// size stays in totalSize.
				if (totalSize > max_dvd_size)
				{
					break;
				}
				lblCur.Text = string.Format(Strings.TotalDataToCopy0MB, totalSize / 1024L / 1024L);
				colStudies.Add(new Study
				{
					StudyID = dataRow["StudyID"].ToString(),
					StudyDirectory = dataRow["StudyDirectory1"].ToString(),
					ArchivePath = studyPath
				});
			}
			sqlDataAdapter.Dispose();
			dataTable.Dispose();
			sqlConnection.Close();
			pbGatherData.Style = ProgressBarStyle.Blocks;
			pbGatherData.Value = 0;
			// With the defaults the minimum is 4.465E9 × 10 / 100 = 446.5 MB.
			if (totalSize < max_dvd_size * (min_percent_fill / 100.0))
			{
				Tools.DebugLog("DVD size is: " + (max_dvd_size * (min_percent_fill / 100.0)));
				MessageBox.Show(string.Format(Strings.TheMinimumDiskFillThreshold0IsNotReachedQuitting, min_percent_fill, max_dvd_size * (min_percent_fill / 100.0) / 1000000.0), "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				CleanUp();
				lblCur.Text = "";
				lblInfo.Text = "";
				return false;
			}
			if (colStudies.Count == 0)
			{
				MessageBox.Show(Strings.NoMoreStudiesAvailableForTheCurrentSettings, "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				CleanUp();
				return false;
			}
			Application.DoEvents();
			processed = 0;
			long fileCount = 0L;
			foreach (Study study in colStudies)
			{
				if (bCancel)
				{
					CleanUp();
					return false;
				}
				processed++;
				pbGatherData.Value = processed * 100 / colStudies.Count;
				pbGatherData.Update();
				// Only the files directly in each study folder are copied, under their own names,
				// so equal names from different studies overwrite each other.
				var files = fileSystemObject.GetFolder(study.ArchivePath).Files;
				foreach (Scripting.File file in files)
				{
					fileCount += 1L;
					file.Copy(folderPath + file.Name, true);
				}
			}
			pbMain.Value += 20;
			// CreateDicomDIR returns 0 on failure, which makes the method return false; the burn
			// is still started below.
			long dicomDirSize = CreateDicomDIR(folderPath);
			pbMain.Value += 20;
			if (dicomDirSize > 0L)
			{
				if (bCancel)
				{
					return false;
				}
				totalSize += dicomDirSize;
				lblCur.Text = string.Format(Strings.TotalDataCopied0MB, totalSize / 1024L / 1024L);
				prepared = true;
			}
			else
			{
				prepared = false;
			}
			Marshal.ReleaseComObject(fileSystemObject);
			CreateDVD(folderPath);
			return prepared;
		}

		/// <summary>
		/// Fills one batch: folder 1 takes the studies marked with the previous disc number, folder
		/// 2 takes studies not yet on any disc. Each batch may hold up to half of max_dvd_size and
		/// is copied into TempPath\DVD\{folder}. Returns true for an empty batch 1, false when
		/// cancelled, on a connection failure, when batch 2 misses the minimum fill or has no
		/// studies, or when a copy fails.
		/// </summary>
		private bool PrepareDataToBurn2(uint folder)
		{
			// CleanUp re-enables Start, which stays disabled while Start gathers and burns.
			CleanUp();
			cmdStart.Enabled = false;
			if (folder == 1U)
			{
				colStudies.Clear();
			}
			else if (folder == 2U)
			{
				colStudies2.Clear();
			}
			lblCur.Text = Strings.PreparingFilesToBurn;
			try
			{
				min_percent_fill = Convert.ToDouble(clsINI.RejectThreshold);
			}
			catch
			{
			}
			try
			{
				double dvdSize = Convert.ToDouble(clsINI.DVDSize);
				if (dvdSize > 0.0)
				{
					max_dvd_size = 0.95 * dvdSize * 1000000.0;
				}
			}
			catch
			{
			}
			pbGatherData.Style = ProgressBarStyle.Blocks;
			lblCur.Text = Strings.ConnectingArchive;
			Application.DoEvents();
			bool copied = false;
			string applicationPath = Tools.GetApplicationPath();
			FileSystemObject fileSystemObject = new FileSystemObject();
			// Batch folders are fixed at 1 and 2, so both lie under the DVD folder that
			// cmdStart_Click burns as a whole.
			string batchPath = clsINI.TempPath + "\\DVD\\" + folder + "\\";
			string tempPath = clsINI.TempPath;
			bool result;
			if (!CreateDirectory(tempPath))
			{
				result = false;
			}
			else if (!CreateDirectory(batchPath))
			{
				result = false;
			}
			else
			{
				// LastMediaNr is only read here; the disc being made is LastMediaNr + 1 throughout
				// the burn and the database update.
				LastMediaNr = 0;
				if (File.Exists(applicationPath + "LastMediaNr"))
				{
					try
					{
						LastMediaNr = Convert.ToInt32(File.ReadAllText(applicationPath + "LastMediaNr"));
						Tools.DebugLog("Last number read is: " + LastMediaNr);
					}
					catch (SystemException ex)
					{
						Tools.DebugLog(ex.Message);
					}
				}
				var sqlConnection = new System.Data.SqlClient.SqlConnection(clsINI.ConString);
				try
				{
					sqlConnection.Open();
				}
				catch
				{
					MessageBox.Show(string.Format(Strings.ConnectionTo0CouldNotBeEstablished, clsINI.Server), "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return false;
				}
				string studyPath = "";
				long totalSize = 0L;
				string query = "";
				bool firstBatch = folder == 1U;
				if (firstBatch)
				{
					// Matches only studies whose StudyDirectory2 is exactly "DVD{LastMediaNr}",
					// the mark UpdateDatabase gives batch 2 of the previous disc. Those studies
					// therefore go onto a second disc, and their new "DVDn|DVDn+1" mark no longer
					// matches.
					query = "SELECT s.StudyID, a.ArchiveUNC, a.ArchivePath, s.StudyDirectory1 FROM tblStudies s INNER JOIN  tblArchivePathes a on s.FKeyArchiveID1=a.ArchiveID WHERE s.StudyDirectory2 = @StudyDirectory2 ORDER BY s.StudyID";
				}
				else if (folder == 2U)
				{
					query = "SELECT s.StudyID, a.ArchiveUNC, a.ArchivePath, s.StudyDirectory1 FROM tblStudies s INNER JOIN  tblArchivePathes a on s.FKeyArchiveID1=a.ArchiveID WHERE s.StudyDirectory1 NOT LIKE 'migrated%' AND IsNull(s.StudyDirectory2, '') = ''  ORDER BY s.StudyID";
				}
				var sqlCommand = new System.Data.SqlClient.SqlCommand(query, sqlConnection);
				if (firstBatch)
				{
					sqlCommand.Parameters.AddWithValue("@StudyDirectory2", "DVD" + LastMediaNr);
				}
				var dataTable = new System.Data.DataTable();
				var sqlDataAdapter = new System.Data.SqlClient.SqlDataAdapter(sqlCommand);
				sqlDataAdapter.Fill(dataTable);
				int processed = 0;
				// An empty batch 1, for example when no study carries the previous disc's mark,
				// succeeds with an empty list so that batch 2 can still fill the disc.
				if (dataTable.Rows.Count == 0 && folder == 1U)
				{
					sqlDataAdapter.Dispose();
					sqlConnection.Close();
					result = true;
				}
				else
				{
					Tools.DebugLog("To be archived records: " + dataTable.Rows.Count);
					foreach (System.Data.DataRow dataRow in dataTable.Rows)
					{
						Application.DoEvents();
						if (bCancel)
						{
							CleanUp();
							sqlConnection.Close();
							return false;
						}
						processed++;
						pbGatherData.Value = processed * 100 / dataTable.Rows.Count;
						pbGatherData.Update();
						try
						{
							studyPath = dataRow["ArchivePath"] + "\\" + dataRow["StudyDirectory1"];
							if (!Directory.Exists(studyPath))
							{
								studyPath = dataRow["ArchiveUNC"] + "\\" + dataRow["StudyDirectory1"];
								if (!Directory.Exists(studyPath))
								{
									continue;
								}
							}
						}
						catch
						{
							continue;
						}
						Tools.DebugLog("Archive path is: " + studyPath);
						totalSize += GetDirectorySize(studyPath);
						Tools.DebugLog("Total size is: " + totalSize);
						Application.DoEvents();
						// Each batch is capped at half the disc: with the default capacity that is
						// 2.2325E9 bytes. The study that crosses the cap ends the scan and is not
						// added.
						if (totalSize > max_dvd_size / 2.0)
						{
							break;
						}
						lblCur.Text = string.Format(Strings.TotalDataToCopy0MB, totalSize / 1024L / 1024L);
						if (folder == 1U)
						{
							colStudies.Add(new Study
							{
								StudyID = dataRow["StudyID"].ToString(),
								StudyDirectory = dataRow["StudyDirectory1"].ToString(),
								ArchivePath = studyPath
							});
						}
						else if (folder == 2U)
						{
							colStudies2.Add(new Study
							{
								StudyID = dataRow["StudyID"].ToString(),
								StudyDirectory = dataRow["StudyDirectory1"].ToString(),
								ArchivePath = studyPath
							});
						}
					}
					sqlDataAdapter.Dispose();
					dataTable.Dispose();
					sqlConnection.Close();
					pbGatherData.Style = ProgressBarStyle.Blocks;
					pbGatherData.Value = 0;
					// The minimum fill applies to batch 2 alone and to half the disc: with the
					// defaults that is 2.2325E9 × 10 / 100 bytes, shown as 223.25 MB.
					if (folder == 2U && totalSize < max_dvd_size / 2.0 * (min_percent_fill / 100.0))
					{
						Tools.DebugLog("DVD size is: " + (max_dvd_size / 2.0 * (min_percent_fill / 100.0)));
						MessageBox.Show(string.Format(Strings.TheMinimumDiskFillThreshold0IsNotReachedQuitting, min_percent_fill, max_dvd_size / 2.0 * (min_percent_fill / 100.0) / 1000000.0), "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						CleanUp();
						lblCur.Text = "";
						lblInfo.Text = "";
						result = false;
					}
					else if (folder == 2U && colStudies2.Count == 0)
					{
						MessageBox.Show(Strings.NoMoreStudiesAvailableForTheCurrentSettings, "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						CleanUp();
						result = false;
					}
					else
					{
						Application.DoEvents();
						processed = 0;
						long fileCount = 0L;
						List<Study> list;
						if (folder == 1U)
						{
							list = new List<Study>(colStudies);
						}
						else
						{
							list = new List<Study>(colStudies2);
						}
						foreach (Study study in list)
						{
							if (bCancel)
							{
								CleanUp();
								return false;
							}
							processed++;
							pbGatherData.Value = processed * 100 / list.Count;
							pbGatherData.Update();
							// Set for each study, so an empty list leaves it false and the batch
							// fails; any exception while listing or copying stops the loop with
							// false.
							copied = true;
							try
							{
								var fileInfos = new DirectoryInfo(study.ArchivePath).GetFiles();
								foreach (var fileInfo in fileInfos)
								{
									fileCount += 1L;
									// Every .dcm file is stored under a fresh random name without
									// extension, so equal file names from different studies do not
									// overwrite each other; other files keep their names.
									if (fileInfo.Name.ToUpper().EndsWith(".DCM"))
									{
										fileInfo.CopyTo(batchPath + CreateDicomDirName(batchPath), true);
									}
									else
									{
										fileInfo.CopyTo(batchPath + fileInfo.Name, true);
									}
								}
							}
							catch
							{
								copied = false;
								break;
							}
						}
						pbMain.Value += 20;
						Marshal.ReleaseComObject(fileSystemObject);
						result = copied;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Builds the DICOMDIR for the staged folder by running dcmgpdir.exe from the program
		/// folder, with the folder as input and its Dicomdir file as output. Returns the size of
		/// the Dicomdir file, or 0 when the process reports failure.
		/// </summary>
		private long CreateDicomDIR2(string path)
		{
			path = path.TrimEnd("\\".ToCharArray());
			string program = Tools.GetApplicationPath() + "\\dcmgpdir.exe";
			string arguments = "+D \"" + path + "\\Dicomdir\" +F \"OFFLINE_DVD\" +I +Ipi +r  +id \"" + path + "\"";
			long result;
			if (Tools.StartProcessWithSTDOut(program, arguments))
			{
				result = new FileInfo(path + "\\Dicomdir").Length;
			}
			else
			{
				result = 0L;
			}
			return result;
		}

		/// <summary>
		/// Returns the first 8 hex digits of a new GUID in upper case, for example "A1B2C3D4" from
		/// "a1b2c3d4-…", and draws again while a file of that name already exists in rootPath.
		/// </summary>
		private string CreateDicomDirName(string rootPath)
		{
			string name = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 8).ToUpper();
			string result;
			if (!File.Exists(Path.Combine(rootPath, name)))
			{
				result = name;
			}
			else
			{
				result = CreateDicomDirName(rootPath);
			}
			return result;
		}

		/// <summary>
		/// Alternative DICOMDIR builder using DicomObjects: each *.dcm file directly in path is
		/// read and added as a record under its file name, then the directory is written to
		/// path\Dicomdir. Returns the Dicomdir size, or 0 after any exception.
		/// </summary>
		private long CreateDicomDIR(string path)
		{
			lblCur.Text = Strings.CreatingDICOMDIR;
			lblCur.Invalidate();
			int processed = 0;
			pbGatherData.Value = 0;
			long result;
			try
			{
				string[] files = Directory.GetFiles(path, "*.dcm");
				var dicomDir = new DicomDataSet();
				var dicomImages = new DicomImages();
				foreach (string file in files)
				{
					var dicomImage = dicomImages.ReadFile(file);
					// DicomImages is indexed from 1, and it is cleared after each file, so index 1
					// is always the file just read.
					var directoryRecord = dicomDir.AddToDirectory(dicomImages[1], Path.GetFileName(file), dicomImages[1].ReceivedSyntax);
					Marshal.ReleaseComObject(directoryRecord);
					directoryRecord = null;
					dicomImages.Clear();
					Marshal.ReleaseComObject(dicomImage);
					dicomImage = null;
					processed++;
					pbGatherData.Value = processed * 100 / files.Length;
				}
				dicomDir.WriteDirectory(path + "\\Dicomdir");
				Marshal.ReleaseComObject(dicomDir);
				Marshal.ReleaseComObject(dicomImages);
				dicomDir = null;
				dicomImages = null;
			}
			catch
			{
				pbGatherData.Value = 0;
				result = 0L;
				return result;
			}
			result = new FileInfo(path + "\\Dicomdir").Length;
			return result;
		}

		/// <summary>
		/// Rewrites the DICOM files of sourceDir into a subfolder of destDir named after sourceDir,
		/// with the transfer syntax chosen by clsINI.Compress. Zip files are first extracted into
		/// TempPath\Unzip and must contain a .dcm file with the archive's base name, for example
		/// "a.zip" holding "a.dcm". Returns the summed size of the files handled, or 0 when either
		/// folder is missing or any file fails.
		/// </summary>
		private long CopyStudies(string sourceDir, string destDir)
		{
			string unzipPath = clsINI.TempPath + "\\Unzip";
			CreateDirectory(unzipPath);
			var directoryInfo = new DirectoryInfo(sourceDir);
			destDir = destDir + "\\" + directoryInfo.Name;
			if (!Directory.Exists(destDir))
			{
				Directory.CreateDirectory(destDir);
			}
			else
			{
				DeleteFiles(destDir);
			}
			var dicomImages = new DicomImages();
			long result;
			if (!Directory.Exists(sourceDir))
			{
				result = 0L;
			}
			else if (!Directory.Exists(destDir))
			{
				result = 0L;
			}
			else
			{
				long totalSize = 0L;
				string transferSyntax = clsINI.Compress ? "1.2.840.10008.1.2.4.57" : "1.2.840.10008.1.2";
				string[] files = Directory.GetFiles(sourceDir);
				string[] array = files;
				foreach (string file in array)
				{
					var fileInfo = new FileInfo(file);
					if (fileInfo.Extension.ToUpper() == ".DCM")
					{
						try
						{
							dicomImages.ReadFile(file);
							dicomImages[1].WriteFile(destDir + "\\" + fileInfo.Name, true, transferSyntax, 100);
							totalSize += fileInfo.Length;
						}
						catch
						{
							// One unreadable file discards the running total and stops the loop,
							// so a partly copied study reports 0.
							totalSize = 0L;
							Tools.ErrorLog("Could not read file " + file);
							break;
						}
					}
					else if (fileInfo.Extension.ToUpper() == ".ZIP")
					{
						try
						{
							ImageUnzip(file, unzipPath);
							dicomImages.ReadFile(unzipPath + "\\" + fileInfo.Name.Replace(fileInfo.Extension, ".dcm"));
							dicomImages[1].WriteFile(destDir + "\\" + fileInfo.Name.Replace(fileInfo.Extension, ".dcm"), true, transferSyntax, 100);
							fileInfo = new FileInfo(fileInfo.Name.Replace(fileInfo.Extension, ".dcm"));
							totalSize += fileInfo.Length;
						}
						catch
						{
							totalSize = 0L;
							Tools.ErrorLog(Strings.CouldNotReadFile + file);
							break;
						}
					}
					dicomImages.Clear();
				}
				dicomImages.Clear();
				DeleteFiles(unzipPath);
				Marshal.ReleaseComObject(dicomImages);
				result = totalSize;
			}
			return result;
		}

		/// <summary>
		/// Order: clear staging, gather both batches, build the DICOMDIR, burn. Both buttons are
		/// re-enabled when gathering fails, and Start when the burn does not start. After a burn,
		/// CleanUp re-enables them.
		/// </summary>
		private void cmdStart_Click(object sender, EventArgs e)
		{
			// Leftovers from an earlier run are cleared before gathering, because the whole
			// staging root is burned. The staging root is created first when it is new.
			CreateDirectory(clsINI.TempPath + "\\DVD\\");
			DeleteFiles(clsINI.TempPath + "\\DVD\\");
			cmdStart.Enabled = false;
			lblInfo.Text = "";
			string path = clsINI.TempPath + "\\DVD\\";
			if (!PrepareData())
			{
				cmdStart.Enabled = cmdCancel.Enabled = true;
			}
			else
			{
				CreateDicomDIR2(clsINI.TempPath + "\\DVD\\");
				cmdStart.Enabled = !CreateDVD(path);
			}
		}

		/// <summary>
		/// Sums the sizes of all .dcm files in the folder and every subfolder; other files are not
		/// counted, and a folder without any gives 0.
		/// </summary>
		public static long GetDirectorySize(string parentDirectory)
		{
			return (from file in new DirectoryInfo(parentDirectory).GetFiles("*.dcm", SearchOption.AllDirectories)
				select file.Length).Sum();
		}

		/// <summary>
		/// True when the studies' .dcm data stays below the minimum fill; summing stops once the
		/// full capacity is reached. With the defaults, less than 446.5 MB counts as too small.
		/// </summary>
		private bool DataTooSmall()
		{
			long totalSize = 0L;
			foreach (Study study in colStudies)
			{
				totalSize += GetDirectorySize(study.StudyDirectory);
				if (totalSize >= max_dvd_size)
				{
					break;
				}
			}
			return totalSize < max_dvd_size * (min_percent_fill / 100.0);
		}

		/// <summary>
		/// Runs on the worker thread; the integer from DoBurning becomes e.Result for
		/// backgroundWorkerWrite_RunWorkerCompleted.
		/// </summary>
		private void backgroundWorkerWrite_DoWork(object sender, DoWorkEventArgs e)
		{
			Tools.SetCulture();
			e.Result = DoBurning((BurnData)e.Argument);
		}

		/// <summary>
		/// Runs on the UI thread. A user state that is not a BurnData comes from
		/// CreateMediaFileSystem and carries a file-system percentage; a BurnData carries the write
		/// progress from discFormatData_Update.
		/// </summary>
		private void backgroundWorkerWrite_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			Application.DoEvents();
			var burnData = e.UserState as BurnData;
			if (burnData == null)
			{
				pbGatherData.Value = e.ProgressPercentage;
				lblInfo.Text = Strings.CreatingDiscImageFilesystem;
				Application.DoEvents();
			}
			else
			{
				if (burnData.task == BURN_MEDIA_TASK.BURN_MEDIA_TASK_FILE_SYSTEM)
				{
					lblInfo.Text = burnData.statusMessage;
				}
				else if (burnData.task == BURN_MEDIA_TASK.BURN_MEDIA_TASK_WRITING)
				{
					switch (burnData.currentAction)
					{
						case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_VALIDATING_MEDIA:
							lblInfo.Text = Strings.ValidatingCurrentMedia;
							break;
						case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_FORMATTING_MEDIA:
							lblInfo.Text = Strings.FormattingMedia;
							break;
						case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_INITIALIZING_HARDWARE:
							lblInfo.Text = Strings.InitializingHardware;
							break;
						case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_CALIBRATING_POWER:
							lblInfo.Text = Strings.OptimizingLaserIntensity;
							break;
						case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA:
						{
							// Write percentage from the sector range: start 0, last written 1000
							// and count 4000 give 25.
							long writtenSectors = burnData.lastWrittenLba - burnData.startLba;
							if (writtenSectors > 0L && burnData.sectorCount > 0L)
							{
								int percent = (int)(100L * writtenSectors / burnData.sectorCount);
								lblInfo.Text = string.Format(Strings.Progress0, percent);
								pbGatherData.Value = percent;
							}
							else
							{
								lblInfo.Text = Strings.Progress01;
								pbGatherData.Value = 0;
							}
							break;
						}
						case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_FINALIZATION:
							lblInfo.Text = Strings.FinalizingWriting;
							break;
						case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_COMPLETED:
							lblInfo.Text = Strings.Completed;
							break;
						case IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_VERIFYING:
							lblInfo.Text = Strings.Verifying;
							break;
					}
				}
				Application.DoEvents();
			}
		}

		/// <summary>
		/// Result 0 is success: after TimerReady's 1-second interval the database is updated. Any
		/// other code, cancellation's -1 included, resets the form through CleanUp.
		/// </summary>
		private void backgroundWorkerWrite_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (Convert.ToInt32(e.Result) == 0)
			{
				bFirstBurnDone = true;
				pbMain.Value += 20;
				lblInfo.Text = "Ende";
				pbGatherData.Value = 0;
				TimerReady.Enabled = true;
			}
			else
			{
				CleanUp();
				lblInfo.Text = "";
				lblCur.Text = "";
			}
		}

		/// <summary>
		/// Disables itself first, so it runs once per successful burn. A cancellation set during
		/// the burn ends with a reset instead of a database update.
		/// </summary>
		private void TimerReady_Tick(object sender, EventArgs e)
		{
			TimerReady.Enabled = false;
			if (bCancel)
			{
				lblCur.Text = Strings.ProcessCancelledByUser;
				lblInfo.Text = "";
				CleanUp();
			}
			else
			{
				lblCur.Text = Strings.TwoBackupCopiesCreated;
				lblInfo.Text = "";
				lblCur.Text = "Aktualisierung...";
				bool updated = UpdateDatabase();
				lblCur.Text = "";
				lblInfo.Text = updated ? Strings.DoneWithBackupPressStartForNextBatchOrExitApplication : "";
				CleanUp();
			}
		}

		/// <summary>
		/// Writes LastMediaNr as text to the counter file that the gathering methods read back;
		/// returns false, after logging, when writing fails.
		/// </summary>
		private bool UpdateLastNumbers()
		{
			try
			{
				string contents = LastMediaNr.ToString();
				File.WriteAllText(Tools.GetApplicationPath() + "LastMediaNr", contents);
			}
			catch (SystemException ex)
			{
				Tools.DebugLog(ex.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns false, after showing why, when the database cannot be reached.
		/// </summary>
		private bool UpdateDatabase()
		{
			// Marks every gathered study with the disc just burned, raises LastMediaNr, saves it
			// and restarts the program.
			int processed = 0;
			var sqlConnection = new System.Data.SqlClient.SqlConnection(clsINI.ConString);
			try
			{
				// A pooled connection from the gathering may have been dropped during the burn, so
				// Open makes a new one.
				System.Data.SqlClient.SqlConnection.ClearPool(sqlConnection);
				sqlConnection.Open();
			}
			catch
			{
				MessageBox.Show(string.Format(Strings.ConnectionTo0CouldNotBeEstablished, clsINI.Server), "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}
			pbGatherData.Value = 0;
			foreach (Study study in colStudies)
			{
				processed = processed + 1;
				string cmdText = "update tblStudies set StudyDirectory2=@StudyDirectory2 where StudyID=@StudyID";
				var sqlCommand = new System.Data.SqlClient.SqlCommand(cmdText, sqlConnection);
				// Batch 1 studies now lie on the previous and the new disc: with LastMediaNr 7
				// they become "DVD7|DVD8".
				sqlCommand.Parameters.AddWithValue("@StudyDirectory2", string.Format("DVD{0}|DVD{1}", LastMediaNr, LastMediaNr + 1));
				sqlCommand.Parameters.AddWithValue("@StudyID", study.StudyID);
				sqlCommand.ExecuteNonQuery();
				pbGatherData.Value = processed * 100 / (colStudies.Count + colStudies2.Count);
				pbGatherData.Invalidate();
			}
			foreach (Study study in colStudies2)
			{
				processed = processed + 1;
				string cmdText2 = "update tblStudies set StudyDirectory2=@StudyDirectory2 where StudyID=@StudyID";
				var sqlCommand2 = new System.Data.SqlClient.SqlCommand(cmdText2, sqlConnection);
				// Batch 2 studies get only the new disc, "DVD8" in the same example, which makes
				// them batch 1 of the next disc.
				sqlCommand2.Parameters.AddWithValue("@StudyDirectory2", string.Format("DVD{0}", LastMediaNr + 1));
				sqlCommand2.Parameters.AddWithValue("@StudyID", study.StudyID);
				sqlCommand2.ExecuteNonQuery();
				pbGatherData.Value = processed * 100 / (colStudies.Count + colStudies2.Count);
				pbGatherData.Invalidate();
			}
			pbMain.Value += 20;
			// Raised only after both updates, so the marks above use the number from the start of
			// the run.
			LastMediaNr = LastMediaNr + 1;
			pbGatherData.Value = 0;
			if (sqlConnection.State == System.Data.ConnectionState.Open)
			{
				sqlConnection.Close();
			}
			// The counter file is written before Tools.RestartMe is called, so the next run starts
			// from the new number. When it cannot be written, the user is told to write it.
			if (!UpdateLastNumbers())
			{
				MessageBox.Show(string.Format(Strings.TheDiscNumber0CouldNotBeWrittenTo1, LastMediaNr, Tools.GetApplicationPath() + "LastMediaNr"), "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			MessageBox.Show("DVD Nummer: " + LastMediaNr);
			Tools.RestartMe();
			return true;
		}

		/// <summary>
		/// Releases the IMAPI2 stream, file items, result and image held in fields, then re-enables
		/// both buttons, clears both progress bars and resets the burn and cancel flags. The study
		/// lists are kept. Any exception ends the method silently and skips the remaining steps.
		/// </summary>
		private void CleanUp()
		{
			try
			{
				if (fileSystem != null)
				{
					Marshal.FinalReleaseComObject(fileSystem);
					fileSystem = null;
				}
				if (fileSystemImage != null)
				{
					// File item streams are released while the image is still alive, because they
					// are reached through its Root.
					ReleaseIFsiItems(fileSystemImage.Root);
					if (fileSystemImageResult != null)
					{
						Marshal.ReleaseComObject(fileSystemImageResult);
						fileSystemImageResult = null;
					}
					Marshal.ReleaseComObject(fileSystemImage);
					fileSystemImage = null;
				}
				fileSystem = null;
				cmdCancel.Enabled = true;
				cmdStart.Enabled = true;
				pbGatherData.Value = 0;
				pbMain.Value = 0;
				bFirstBurnDone = false;
				bSecondBurnDone = false;
				// The cancel message is shown before bCancel is reset, so the next run starts
				// uncancelled.
				if (bCancel)
				{
					lblCur.Text = Strings.ProcessCancelledByUser;
				}
				bCancel = false;
			}
			catch
			{
			}
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void cmdBurners_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Layout and texts come from the form's resource file through ApplyResources. The worker
		/// is set to report progress and accept cancellation, which DoBurning,
		/// discFormatData_Update and the close handler depend on; TimerReady waits 1000 ms.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmOfflineDVD));
			this.menuStripMain = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.configureToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.cmdBurners = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.pbMain = new System.Windows.Forms.ProgressBar();
			this.lblCur = new System.Windows.Forms.Label();
			this.lblInfo = new System.Windows.Forms.Label();
			this.pbGatherData = new System.Windows.Forms.ProgressBar();
			this.cmdStart = new System.Windows.Forms.Button();
			this.cmdCancel = new System.Windows.Forms.Button();
			this.TimerReady = new System.Windows.Forms.Timer(this.components);
			this.tmrWrite = new System.Windows.Forms.Timer(this.components);
			this.tmrDVD = new System.Windows.Forms.Timer(this.components);
			this.backgroundWorkerWrite = new System.ComponentModel.BackgroundWorker();
			this.menuStripMain.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStripMain
			// 
			this.menuStripMain.AccessibleDescription = null;
			this.menuStripMain.AccessibleName = null;
			resources.ApplyResources(this.menuStripMain, "menuStripMain");
			this.menuStripMain.BackgroundImage = null;
			this.menuStripMain.Font = null;
			this.menuStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.fileToolStripMenuItem});
			this.menuStripMain.Name = "menuStripMain";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.AccessibleDescription = null;
			this.fileToolStripMenuItem.AccessibleName = null;
			resources.ApplyResources(this.fileToolStripMenuItem, "fileToolStripMenuItem");
			this.fileToolStripMenuItem.BackgroundImage = null;
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.configureToolStripMenuItem,
				this.exitToolStripMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.ShortcutKeyDisplayString = null;
			// 
			// configureToolStripMenuItem
			// 
			this.configureToolStripMenuItem.AccessibleDescription = null;
			this.configureToolStripMenuItem.AccessibleName = null;
			resources.ApplyResources(this.configureToolStripMenuItem, "configureToolStripMenuItem");
			this.configureToolStripMenuItem.BackgroundImage = null;
			this.configureToolStripMenuItem.Name = "configureToolStripMenuItem";
			this.configureToolStripMenuItem.ShortcutKeyDisplayString = null;
			this.configureToolStripMenuItem.Click += new System.EventHandler(this.configureToolStripMenuItem_Click);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.AccessibleDescription = null;
			this.exitToolStripMenuItem.AccessibleName = null;
			resources.ApplyResources(this.exitToolStripMenuItem, "exitToolStripMenuItem");
			this.exitToolStripMenuItem.BackgroundImage = null;
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.ShortcutKeyDisplayString = null;
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.AccessibleDescription = null;
			this.groupBox1.AccessibleName = null;
			resources.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.BackgroundImage = null;
			this.groupBox1.Controls.Add(this.cmdBurners);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.pbMain);
			this.groupBox1.Controls.Add(this.lblCur);
			this.groupBox1.Controls.Add(this.lblInfo);
			this.groupBox1.Controls.Add(this.pbGatherData);
			this.groupBox1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.groupBox1.Font = null;
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			// 
			// cmdBurners
			// 
			this.cmdBurners.AccessibleDescription = null;
			this.cmdBurners.AccessibleName = null;
			resources.ApplyResources(this.cmdBurners, "cmdBurners");
			this.cmdBurners.BackgroundImage = null;
			this.cmdBurners.FormattingEnabled = true;
			this.cmdBurners.Name = "cmdBurners";
			this.cmdBurners.Sorted = true;
			// 
			// label1
			// 
			this.label1.AccessibleDescription = null;
			this.label1.AccessibleName = null;
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// pbMain
			// 
			this.pbMain.AccessibleDescription = null;
			this.pbMain.AccessibleName = null;
			resources.ApplyResources(this.pbMain, "pbMain");
			this.pbMain.BackgroundImage = null;
			this.pbMain.Font = null;
			this.pbMain.Name = "pbMain";
			// 
			// lblCur
			// 
			this.lblCur.AccessibleDescription = null;
			this.lblCur.AccessibleName = null;
			resources.ApplyResources(this.lblCur, "lblCur");
			this.lblCur.Name = "lblCur";
			// 
			// lblInfo
			// 
			this.lblInfo.AccessibleDescription = null;
			this.lblInfo.AccessibleName = null;
			resources.ApplyResources(this.lblInfo, "lblInfo");
			this.lblInfo.ForeColor = System.Drawing.Color.FromArgb(0, 0, 64);
			this.lblInfo.Name = "lblInfo";
			// 
			// pbGatherData
			// 
			this.pbGatherData.AccessibleDescription = null;
			this.pbGatherData.AccessibleName = null;
			resources.ApplyResources(this.pbGatherData, "pbGatherData");
			this.pbGatherData.BackgroundImage = null;
			this.pbGatherData.Font = null;
			this.pbGatherData.Name = "pbGatherData";
			// 
			// cmdStart
			// 
			this.cmdStart.AccessibleDescription = null;
			this.cmdStart.AccessibleName = null;
			resources.ApplyResources(this.cmdStart, "cmdStart");
			this.cmdStart.BackgroundImage = null;
			this.cmdStart.Font = null;
			this.cmdStart.Name = "cmdStart";
			this.cmdStart.UseVisualStyleBackColor = true;
			this.cmdStart.Click += new System.EventHandler(this.cmdStart_Click);
			// 
			// cmdCancel
			// 
			this.cmdCancel.AccessibleDescription = null;
			this.cmdCancel.AccessibleName = null;
			resources.ApplyResources(this.cmdCancel, "cmdCancel");
			this.cmdCancel.BackgroundImage = null;
			this.cmdCancel.Font = null;
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.UseVisualStyleBackColor = true;
			this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
			// 
			// TimerReady
			// 
			this.TimerReady.Interval = 1000;
			this.TimerReady.Tick += new System.EventHandler(this.TimerReady_Tick);
			// 
			// tmrWrite
			// 
			this.tmrWrite.Interval = 60000;
			// 
			// tmrDVD
			// 
			this.tmrDVD.Interval = 500;
			// 
			// backgroundWorkerWrite
			// 
			this.backgroundWorkerWrite.WorkerReportsProgress = true;
			this.backgroundWorkerWrite.WorkerSupportsCancellation = true;
			this.backgroundWorkerWrite.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerWrite_DoWork);
			this.backgroundWorkerWrite.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerWrite_RunWorkerCompleted);
			this.backgroundWorkerWrite.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerWrite_ProgressChanged);
			// 
			// frmOfflineDVD
			// 
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = null;
			this.Controls.Add(this.cmdCancel);
			this.Controls.Add(this.cmdStart);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.menuStripMain);
			this.Font = null;
			this.MainMenuStrip = this.menuStripMain;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmOfflineDVD";
			this.menuStripMain.ResumeLayout(false);
			this.menuStripMain.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Percentage of capacity a disc must reach; replaced from clsINI.RejectThreshold when that
		/// parses.
		/// </summary>
		private double min_percent_fill = 10.0;
		/// <summary>
		/// Usable disc capacity in bytes, 95 percent of clsINI.DVDSize in megabytes when that
		/// parses and is above 0.
		/// </summary>
		private double max_dvd_size = 4.465E+09;
		private List<string> colStudiesFolder1 = new List<string>();
		private List<string> colStudiesFolder2 = new List<string>();
		private const string ISO_FILE_NAME = "ISODVD.iso";
		/// <summary>
		/// Set from the UI and by the wait prompt, read by the gathering loops, the worker and
		/// TimerReady; CleanUp resets it.
		/// </summary>
		private bool bCancel;
		/// <summary>
		/// Number of the last finished disc, read from and written to the counter file; the disc
		/// being made is this plus one.
		/// </summary>
		private int LastMediaNr;
		private bool bSecondBurnDone;
		private bool bFirstBurnDone;
		/// <summary>
		/// Static, so the folder number used by PrepareDataToBurn keeps rising across calls within
		/// one run.
		/// </summary>
		private static int folderNumber;
		/// <summary>
		/// Disc file-system stream built by CreateMediaFileSystem; DoBurning rewinds and reuses it
		/// until CleanUp releases it.
		/// </summary>
		private IStream fileSystem;
		private MsftFileSystemImage fileSystemImage;
		private IFileSystemImageResult fileSystemImageResult;
		private readonly List<Recorder> colAvailableRecorders = new List<Recorder>();
		/// <summary>
		/// Single progress record reused for every write report from the worker thread.
		/// </summary>
		private BurnData _burnData = new BurnData();
		private IMAPI_BURN_VERIFICATION_LEVEL _verificationLevel;
		/// <summary>
		/// Batch 1 studies, already on the previous disc; UpdateDatabase marks them with both disc
		/// numbers.
		/// </summary>
		private List<Study> colStudies = new List<Study>();
		/// <summary>
		/// Batch 2 studies, not yet on any disc; UpdateDatabase marks them with the new disc number
		/// only.
		/// </summary>
		private List<Study> colStudies2 = new List<Study>();
		private bool _closeMedia;
		private bool _ejectMedia;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuStrip menuStripMain;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem configureToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ProgressBar pbGatherData;
		private System.Windows.Forms.Button cmdStart;
		private System.Windows.Forms.Button cmdCancel;
		private System.Windows.Forms.Label lblInfo;
		private System.Windows.Forms.Timer TimerReady;
		private System.Windows.Forms.Timer tmrWrite;
		private System.Windows.Forms.Timer tmrDVD;
		private System.Windows.Forms.Label lblCur;
		private System.ComponentModel.BackgroundWorker backgroundWorkerWrite;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ProgressBar pbMain;
		private System.Windows.Forms.ComboBox cmdBurners;
	}
}
