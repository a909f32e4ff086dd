using System;
using System.IO;
using System.Runtime.InteropServices;
using IMAPI2;
using IMAPI2FS;
using IFileSystemImage = IMAPI2FS.IFileSystemImage;

namespace CreateCDCS
{
	partial class Program
	{
		/// <summary>
		/// Builds the file system image from the files and folders to burn and writes it to the
		/// media; on appendable media the previous session is imported so its files stay visible.
		/// </summary>
		/// <param name="rec">The recorder to write with; exclusive access is already held.</param>
		/// <exception cref="ImapiException">An IMAPI call failed.</exception>
		static void BurnData(MsftDiscRecorder2 rec)
		{
			try
			{
				fmtObj = new MsftDiscFormat2DataClass();
				fmtObj.Recorder = rec;
				fmtObj.ClientName = "CreateCD";
				fmtObj.ForceMediaToBeClosed = g_bCloseDisk;
				if (g_Speed != -1)
					fmtObj.SetWriteSpeed(g_Speed, false);

				MsftFileSystemImageClass fsi = new MsftFileSystemImageClass();
				IFileSystemImage image = fsi;
				image.FileSystemsToCreate = g_fs;
				image.VolumeName = g_szVolLabel;

				if (((int)fmtObj.CurrentMediaStatus &
						(int)IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE) != 0)
				{
					image.MultisessionInterfaces = fmtObj.MultisessionInterfaces;
					image.ImportFileSystem();
				}

				if (g_bBoot)
				{
					FsiStream bootStream;
					int hr = SHCreateStreamOnFile(g_szBootImage, STGM.READ | STGM.SHARE_DENY_WRITE, out bootStream);
					if (hr != 0)
						throw new COMException("Unable to open boot image " + g_szBootImage, hr);
					MsftBootOptionsClass bootOptions = new MsftBootOptionsClass();
					bootOptions.AssignBootImage(bootStream);
					image.BootImageOptions = bootOptions;
				}

				MsftFileSystemImageEventHelper addEvents = new MsftFileSystemImageEventHelper(fsi);
				addEvents.Update += new DFileSystemImageEvents_UpdateEventHandler(OnFileAdded);
				addFileTimeCancelHandler = new ConsoleCancelEventHandler(AddFileCancelKeyPress);
				Console.CancelKeyPress += addFileTimeCancelHandler;
				try
				{
					// Folders go in as whole trees under their own name, files into the root.
					foreach (string path in allFiles)
					{
						if (Directory.Exists(path))
							image.Root.AddTree(path, true);
						else
							image.Root.AddFile(Path.GetFileName(path),
								ComUtils.ConvertTo<FsiStream>(ComUtils.CreateStreamOnFile(path)));
					}
				}
				finally
				{
					Console.CancelKeyPress -= addFileTimeCancelHandler;
				}

				result = image.CreateResultImage();

				DDiscFormat2DataEventHelper writeEvents = new DDiscFormat2DataEventHelper(fmtObj);
				writeEvents.Update += new DDiscFormat2DataEventHelper_UpdateEventHandler(OnWriteProgress);
				writeTimeCancelHandler = new ConsoleCancelEventHandler(WriteTimeOnCancel);
				Console.CancelKeyPress += writeTimeCancelHandler;
				try
				{
					fmtObj.Write(result.ImageStream);
				}
				finally
				{
					Console.CancelKeyPress -= writeTimeCancelHandler;
				}
				Console.WriteLine();
			}
			catch (COMException ex)
			{
				throw new ImapiException(ex);
			}
		}
	}
}
