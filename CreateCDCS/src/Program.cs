/*
 * Command-line disc burner. Run parses the arguments into static fields, picks a recorder by drive
 * letter and stores that letter in the registry. It then either does a full erase only, or takes
 * exclusive access and prints drive details, or erases as needed and writes the collected files;
 * its result is the exit code. The static fields are shared state: the parser sets them, and later
 * steps and event callbacks read them. Ctrl+C handlers ask before quitting, refuse during an
 * erase, or cancel a write. Progress callbacks redraw a percentage on one console line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using IMAPI2;
using IMAPI2FS;
using IFileSystemImage = IMAPI2FS.IFileSystemImage;
using System.Threading;
using Microsoft.Win32;

namespace CreateCDCS
{
	partial class Program
	{
		static bool g_bNoLogo = false;
		static bool g_bNotify = false;
		static bool g_bErase = false;
		static bool g_bVerbose = false;
		static bool g_bEject = false;
		static bool g_bPrintHelp = false;
		/// <summary>
		/// Stays -1 unless a -s: or -speed: option is given.
		/// </summary>
		static int g_Speed = -1;
		/// <summary>
		/// Run sets this to the current date as yyyyMMdd before parsing, so a -l: option overrides
		/// it.
		/// </summary>
		static string g_szVolLabel;
		static string g_szBootImage;
		static bool g_bBoot = false;
		static bool g_bInfo = false;
		static bool g_bNoStop = false;
		static bool g_bFullErase = false;
		/// <summary>
		/// A value of '\0' means no -r: option; Run then fills in the letter of the first recorder
		/// it finds.
		/// </summary>
		static char g_nRecorderLetter = '\0';
		static bool g_bCloseDisk = true;
		/// <summary>
		/// -j selects ISO9660 plus Joliet and -9660 selects ISO9660 alone; whichever comes last on
		/// the command line wins.
		/// </summary>
		static FsiFileSystems g_fs = FsiFileSystems.FsiFileSystemUDF;
		/// <summary>
		/// RegisterWindowMessage returns the same id for the same string in every process, so a
		/// listener can register this name to receive the progress broadcasts.
		/// </summary>
		static int umsgProgress = RegisterWindowMessage("WM.CreateCD.Progress");

		[DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
		private static extern int RegisterWindowMessage(string msg);

		[DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
		private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

		[DllImportAttribute("Kernel32.dll", EntryPoint = "GetCurrentThreadId")]
		private static extern int GetCurrentThreadId();

		[DllImportAttribute("Kernel32.dll", EntryPoint = "OpenThread")]
		private static extern IntPtr OpenThread(int dwDesiredAccess, bool bInheritHandle, int id);

		[DllImportAttribute("Kernel32.dll", EntryPoint = "SuspendThread")]
		private static extern void SuspendThread(IntPtr hThread);

		[DllImportAttribute("Kernel32.dll", EntryPoint = "ResumeThread")]
		private static extern void ResumeThread(IntPtr hThread);

		[DllImportAttribute("Kernel32.dll", EntryPoint = "CloseHandle")]
		private static extern void CloseHandle(IntPtr handle);

		[DllImportAttribute("kernel32", EntryPoint = "FormatMessage", CharSet = CharSet.Unicode)]
		public static extern int FormatMessage(int flags, IntPtr source,
			int messageId, int languageId, StringBuilder buffer, int size, IntPtr arguments);

		[DllImportAttribute("kernel32", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
		public static extern IntPtr GetModuleHandle(string moduleName);

		[DllImport("shlwapi", SetLastError = false, ExactSpelling = true,
		CharSet = CharSet.Unicode)]
		public static extern int SHCreateStreamOnFile(
			[MarshalAs(UnmanagedType.LPWStr)] String pszFile, STGM grfMode,
			[MarshalAs(UnmanagedType.Interface)] out FsiStream ppstm);

		/// <summary>
		/// One erase object is shared by every EraseDisc call, and each call sets its Recorder
		/// again.
		/// </summary>
		static MsftDiscFormat2EraseClass erase = new MsftDiscFormat2EraseClass();
		/// <summary>
		/// Main creates the list before Run, and ParseArguments adds to it.
		/// </summary>
		static List<string> allFiles;
		/// <summary>
		/// Starts at -1 as the first value OnWriteProgress compares args.CurrentAction against.
		/// </summary>
		static IMAPI_FORMAT2_DATA_WRITE_ACTION currentAction = (IMAPI_FORMAT2_DATA_WRITE_ACTION)(-1);
		/// <summary>
		/// WriteTimeOnCancel calls CancelWrite only once this is set.
		/// </summary>
		static MsftDiscFormat2DataClass fmtObj;
		static ConsoleCancelEventHandler writeTimeCancelHandler;
		/// <summary>
		/// OnWriteProgress reads ProgressItems from this in verbose mode.
		/// </summary>
		static FileSystemImageResult result;

		static void Main(string[] args)
		{
			allFiles = new List<string>();

			try
			{
				// With this false, Ctrl+C raises CancelKeyPress instead of being read as a key.
				// The setter can throw when there is no usable console input, and any failure is
				// ignored.
				Console.TreatControlCAsInput = false;
			}
			catch
			{
			}
			Environment.ExitCode = Run(args);
		}

		static void Freeze()
		{
			// Suspends every thread of the process except the calling one, so nothing else writes
			// to the console while the quit prompt waits. Each call must be paired with Unfreeze,
			// because suspensions are counted per thread.
			foreach (ProcessThread thr in Process.GetCurrentProcess().Threads)
			{
				// Mono on Linux lists the threads as null entries.
				if (thr != null && thr.Id != GetCurrentThreadId())
				{
					// The handle is only needed for the call and is closed right after; the thread
					// stays suspended.
					IntPtr handle = OpenThread(0x1FFFFF, false, thr.Id);
					SuspendThread(handle);
					CloseHandle(handle);
				}
			}
		}

		static void Unfreeze()
		{
			// Resumes the same set of threads that Freeze suspended, again skipping the calling
			// thread.
			foreach (ProcessThread thr in Process.GetCurrentProcess().Threads)
			{
				if (thr != null && thr.Id != GetCurrentThreadId())
				{
					IntPtr handle = OpenThread(0x1FFFFF, false, thr.Id);
					ResumeThread(handle);
					CloseHandle(handle);
				}
			}
		}

		static void AddFileCancelKeyPress(object sender, ConsoleCancelEventArgs e)
		{
			Freeze();
			Console.WriteLine("Quit now? (y/n)");
			// Pressing Y leaves Cancel false, so Ctrl+C ends the process. Any other key sets
			// Cancel true and the program goes on. The key is read while the other threads are
			// suspended.
			e.Cancel = (Console.ReadKey(true).Key != ConsoleKey.Y);
			Unfreeze();
		}

		static ConsoleCancelEventHandler eraseTimeCancelHandler;
		static void EraseTimeOnCancel(object sender, ConsoleCancelEventArgs e)
		{
			// Setting Cancel every time keeps the process alive for each Ctrl+C during an erase.
			e.Cancel = true;
			Console.WriteLine("Current operation cannot be cancelled");
		}

		static ConsoleCancelEventHandler addFileTimeCancelHandler;

		static bool ParseArguments(string[] args)
		{
			// False only for an empty argument list, which makes Run print usage.
			if (args.Length == 0)
				return false;

			// Only the first argument is checked, and as a prefix, so "-help" or "/?x" also print
			// help and everything else is ignored.
			if (args[0].StartsWith("-h") || args[0].StartsWith("-?") ||
					args[0].StartsWith("/h") || args[0].StartsWith("/?"))
			{
				g_bPrintHelp = true;
				return true;
			}

			// Arguments are handled in order, so -v echoes only the file specs that come after it.
			// Unknown options are ignored silently.
			for (int i = 0; i < args.Length; ++i)
			{
				// Anything not starting with - or / is a file spec.
				if (args[i][0] != '-' && args[i][0] != '/')
				{	// this is a file
					// A bare name has no directory part, so it is matched in the current
					// directory.
					string szPathName = Path.GetDirectoryName(args[i]);
					if (String.IsNullOrEmpty(szPathName))
					{
						szPathName = Directory.GetCurrentDirectory();
					}
					else
					{
						szPathName = Path.GetFullPath(szPathName);
					}

					// The last path part is used as a search pattern. For example, "C:\Data\*.txt"
					// gives the directory C:\Data and the pattern *.txt.
					string fileName = Path.GetFileName(args[i]);
					if (fileName != "..")
					{
						// "." means every entry of the directory, and ".." is skipped.
						if (fileName == ".")
							fileName = "*";

						// Matches both files and subdirectories, without recursing. Each entry
						// comes back joined to the full directory path.
						foreach (string item in Directory.GetFileSystemEntries(szPathName, fileName))
						{
							allFiles.Add(item);
							if (g_bVerbose)
								Console.WriteLine(item);
						}
					}
				}
				else if (args[i] == "-v" || args[i] == "-verbose")
					g_bVerbose = true;
				else if (args[i] == "-e" || args[i] == "-erase")
					g_bErase = true;
				else if (args[i] == "-f" || args[i] == "-fullerase")
					g_bFullErase = true;
				else if (args[i] == "-nologo")
					g_bNoLogo = true;
				else if (args[i] == "-nostop")
					g_bNoStop = true;
				else if (args[i] == "-n")
					g_bNotify = true;
				else if (args[i] == "-eject")
					g_bEject = true;
				else if (args[i] == "-info")
					g_bInfo = true;
				else if ((args[i].StartsWith("-r:") && args[i].Length >= 4) || (args[i].StartsWith("-recorder:") && args[i].Length >= 11))
					g_nRecorderLetter = args[i][args[i].IndexOf(':') + 1];
				else if ((args[i].StartsWith("-s:") && args[i].Length >= 4) || (args[i].StartsWith("-speed:") && args[i].Length >= 8))
					g_Speed = Convert.ToInt32(args[i].Substring(args[i].IndexOf(':') + 1));
				else if ((args[i].StartsWith("-l:") && args[i].Length >= 4) || (args[i].StartsWith("-label:") && args[i].Length >= 8))
					g_szVolLabel = args[i].Substring(args[i].IndexOf(':') + 1);
				else if ((args[i].StartsWith("-i:") && args[i].Length >= 4) || (args[i].StartsWith("-image:") && args[i].Length >= 8))
				{
					// Everything after the first colon is kept as the boot image path, and giving
					// it turns booting on.
					g_szBootImage = args[i].Substring(args[i].IndexOf(':') + 1);
					g_bBoot = true;
				}
				else if (args[i] == "-j" || args[i] == "-joliet")
					g_fs = FsiFileSystems.FsiFileSystemISO9660 | FsiFileSystems.FsiFileSystemJoliet;
				else if (args[i] == "-9660")
					g_fs = FsiFileSystems.FsiFileSystemISO9660;
				else if (args[i] == "-noclose")
					g_bCloseDisk = false;
			}

			// Returns true even when no file spec matched; Run checks the file count later, after
			// the recorder is chosen.
			return true;
		}

		static char GetRecorderDriveLetter(IDiscRecorder2 rec)
		{
			// Takes the first path whose second character is a colon, so "E:\" gives 'E'. Returns
			// '\0' when no path has that form.
			foreach (String path in rec.VolumePathNames)
				if (path.Length > 1 && path[1] == ':')
					return path[0];
			return '\0';
		}

		static int Run(string[] args)
		{
			// Exit codes: 0 for success, help or a declined prompt; 1 for no recorder, a failed
			// erase or no files; -1 for an unusable device or missing media; -2 when access times
			// out. A failed burn returns its error code.
			DateTime now = DateTime.Now;
			g_szVolLabel = now.ToString("yyyyMMdd");

			// An empty command line or a help flag prints the logo and usage, then exits with 0.
			if (!ParseArguments(args) || g_bPrintHelp)
			{
				Logo();
				Usage();
				return 0;
			}

			if (!g_bNoLogo)
			{
				Logo();
			}

			MsftDiscMaster2Class master = new MsftDiscMaster2Class();

			MsftDiscRecorder2 rec = null;

			// With no -r: option the first recorder found fixes the letter and the loop stops
			// there; with -r: it stops on the drive of that letter, upper or lower case, and rec
			// is null when no drive has it.
			foreach (string dev in master)
			{
				rec = new MsftDiscRecorder2Class();
				rec.InitializeDiscRecorder(dev);

				char nLetter = GetRecorderDriveLetter(rec);
				// If the first recorder has no drive letter, nLetter is '\0'. It then equals the
				// '\0' just assigned, so the loop breaks with rec set.
				if (g_nRecorderLetter == '\0')
					g_nRecorderLetter = nLetter;
				if (Char.ToUpperInvariant(nLetter) == Char.ToUpperInvariant(g_nRecorderLetter))
					break;
				rec = null;
			}

			// The letter test rejects the case above, where the chosen recorder has no drive
			// letter.
			if (rec == null || g_nRecorderLetter == '\0')
			{
				Console.WriteLine("No recorders found. Quitting.");
				return 1;
			}

			// Creates the key if it is missing and overwrites the value on every run.
			using (RegistryKey key =
				Registry.CurrentUser.CreateSubKey(@"Software\Northwind Tools\CreateCD"))
				key.SetValue("BurnerDriveLetter", g_nRecorderLetter.ToString());

			// execute the erase-only operation
			if (g_bFullErase)
			{
				// The -f option alone decides the run: it returns here before exclusive access is
				// taken, and any file specs are not burned.
				return EraseDisc(rec, g_bFullErase);
			}

			DateTime tStart = DateTime.Now;
			bool bFirstTime = true;
			while (true)
			{
				try
				{
					// Exclusive access is held for the info, erase and burn steps that follow.
					rec.AcquireExclusiveAccess(true, "CreateCD");
					break;
				}
				catch
				{
					// Any exception counts as "busy". Seconds is the seconds part of the elapsed
					// span, and the loop gives up at the first failure after it exceeds 20.
					if (DateTime.Now.Subtract(tStart).Seconds > 20)
					{
						Console.WriteLine("Failed to acquire exclusive disc access. Quitting...");
						return -2;
					}
				}
				if (bFirstTime)
				{
					Console.WriteLine("Drive is busy. Will keep trying for 20 sec");
					bFirstTime = false;
				}
				// One-second pause between attempts.
				Thread.Sleep(1000);
			}

			if (g_bInfo)
			{
				// -info prints details and returns without erasing or burning.
				return PrintInfo(rec);
			}

			if (g_bErase)
			{
				// g_bFullErase is always false here, because the full case returned earlier, so -e
				// does a quick erase.
				if (EraseDisc(rec, g_bFullErase) != 0)
					return 1;
			}

			// Checked after any quick erase, so -e with no files erases the disc and then exits
			// with 1.
			if (allFiles.Count == 0)
			{
				Console.WriteLine("No files to burn specified. Exiting");
				return 1;
			}

			MsftDiscFormat2DataClass dfd = new MsftDiscFormat2DataClass();

			try
			{
				// Assigning Recorder is where an unusable device shows up. Error 0xC0AA0407 prints
				// a message; any other COM error returns -1 without one.
				dfd.Recorder = rec;
			}
			catch (COMException ex)
			{
				if (ex.ErrorCode == unchecked((int)0xC0AA0407))
					Console.WriteLine("Unable to use specified device. Please select another recorder");
				return -1;
			}

			dfd.ClientName = "CreateCD";

			// Presence is checked once, and the result is used both for verbose output and for the
			// check below.
			bool present = ImapiUtils.IsMediaPresent(dfd);

			if (g_bVerbose)
			{
				Console.WriteLine("Recoder: " + rec.VolumePathNames.GetValue(0));
				if (present)
				{
					// Only the first current profile is shown.
					Console.WriteLine("Media type: " + ImapiUtils.ProfileToString((IMAPI_PROFILE_TYPE)rec.CurrentProfiles.GetValue(0)));
					Console.WriteLine("Blank: " + (dfd.MediaHeuristicallyBlank ? "yes" : "no"));
					Console.WriteLine("Appendable: " + (((int)dfd.CurrentMediaStatus & (int)IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE) != 0 ? "yes" : "no"));
				}
				else
				{
					Console.WriteLine("Media type: not present");
				}
			}

			if (!present)
			{
				Console.WriteLine("Media is not present");
				return -1;
			}

			// Media that looks blank but is not physically blank only asks for confirmation,
			// unless -e already erased it, and no erase is done. Media that is neither appendable
			// nor blank needs a quick erase after the user agrees. Otherwise writing goes ahead
			// directly.
			if (dfd.MediaHeuristicallyBlank && !dfd.MediaPhysicallyBlank)
			{
				if (!g_bErase)
				{
					string question = "Media is not blank. Do you want to overwrite it? (y/n)";
					if (!AskQuestion(question))
						return 0;
				}
			}
			else if (((int)dfd.CurrentMediaStatus &
					(int)(IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE |
						IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK)) == 0)
			{
				if (!g_bErase)
				{
					string question = "Media needs to be erased. Proceed? (y/n)";
					if (!AskQuestion(question))
						return 0;
					if (EraseDisc(rec, false) != 0)
						return 1;
				}
			}

			try
			{
				// The disc is ejected only after a successful burn. With either exception type,
				// the message is printed and the error code becomes the exit code.
				BurnData(rec);

				if (g_bEject)
					rec.EjectMedia();
			}
			catch (ImapiException ex)
			{
				Console.WriteLine(ex.Message);
				Console.WriteLine("Quitting.");
				return ex.Hr;
			}
			catch (COMException ex)
			{
				Console.WriteLine(ex.Message);
				Console.WriteLine("Quitting.");
				return ex.ErrorCode;
			}

			return 0;
		}

		private static bool AskQuestion(string sQuestion)
		{
			Console.WriteLine(sQuestion);

			while (true)
			{
				// ReadKey(true) does not echo. The loop returns only on Y or N, in either case,
				// and ignores every other key.
				ConsoleKeyInfo keyInfo = Console.ReadKey(true);
				switch (Char.ToUpper(keyInfo.KeyChar))
				{
					case 'Y':
						return true;
					case 'N':
						return false;
					default:
						continue;
				}
			}
		}

		/// <summary>
		/// Prints information about the recorder and the media in it.
		/// </summary>
		/// <param name="rec">The recorded object to use.</param>
		/// <returns>Zero.</returns>
		private static int PrintInfo(MsftDiscRecorder2 rec)
		{
			Console.WriteLine("Product ID: {0}", rec.ProductId);
			Console.WriteLine("Product Rev: {0}", rec.ProductRevision);
			Console.WriteLine("Vendor ID: {0}", rec.VendorId);

			Console.WriteLine("Supported profiles:");
			// Each section catches its own COM errors, so a failure in one still lets the rest
			// print. ImapiException is used here only for its message.
			try
			{
				foreach (object type in rec.SupportedProfiles)
					Console.WriteLine("\t{0}", ImapiUtils.ProfileToString((IMAPI_PROFILE_TYPE)type));
			}
			catch (COMException ex)
			{
				ImapiException iex = new ImapiException(ex);
				Console.WriteLine(iex.Message);
			}
			Console.WriteLine("Current profile:");
			try
			{
				foreach (object type in rec.CurrentProfiles)
					Console.WriteLine("\t{0}", ImapiUtils.ProfileToString((IMAPI_PROFILE_TYPE)type));
			}
			catch (COMException ex)
			{
				ImapiException iex = new ImapiException(ex);
				Console.WriteLine(iex.Message);
			}

			MsftDiscFormat2DataClass dfd = new MsftDiscFormat2DataClass();
			dfd.Recorder = rec;
			IMAPI_FORMAT2_DATA_MEDIA_STATE mediaStatus = 0;
			// mediaStatus stays 0 if the status getter throws, and that prints "No media
			// detected".
			try
			{
				mediaStatus = dfd.CurrentMediaStatus;
			}
			catch
			{
			}
			// Unsupported bits are tested first. Any other nonzero status prints sector counts,
			// each in its own try so that one failing getter does not hide the rest.
			if (((int)mediaStatus &
					(int)IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MASK) != 0)
			{
				Console.WriteLine("Unsupported or unusable media");
			}
			else if (mediaStatus != 0)
			{
				try
				{
					Console.WriteLine("Total sectors: {0}", dfd.TotalSectorsOnMedia);
				}
				catch
				{
				}
				try
				{
					Console.WriteLine("Available sectors: {0}", dfd.FreeSectorsOnMedia);
				}
				catch
				{
				}
				try
				{
					Console.WriteLine("Can append: {0}", ((int)mediaStatus &
						(int)IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE) != 0 ? "yes" : "no");
				}
				catch
				{
				}
			}
			else
			{
				Console.WriteLine("No media detected");
			}
			return 0;
		}

		private static int EraseDisc(MsftDiscRecorder2 rec, bool full)
		{
			// The shared erase object is pointed at this recorder before its support checks run.
			erase.Recorder = rec;

			if (!erase.IsCurrentMediaSupported(rec) ||
					!erase.IsRecorderSupported(rec))
			{
				Console.WriteLine("Unable to erase this media");
				return 1;
			}

			erase.ClientName = "CreateCD";
			erase.FullErase = full;

			Console.WriteLine("Erasing disk ({0}):", full ? "full" : "quick");
			eraseTimeCancelHandler = new ConsoleCancelEventHandler(EraseTimeOnCancel);
			// Ctrl+C is refused until the erase thread ends and the handler is removed again.
			Console.CancelKeyPress += eraseTimeCancelHandler;

			DDiscFormat2EraseEventHelper helper = new DDiscFormat2EraseEventHelper(erase);
			helper.Update += new DDiscFormat2EraseEventHelper_UpdateEventHandler(erase_Update);
			// EraseMedia runs on a worker thread. This thread keeps processing window messages in
			// a loop until the worker ends, instead of blocking on it. The result is 1 when the
			// media or recorder is unsupported; otherwise it is 0 once the thread has finished.
			Thread thr = new System.Threading.Thread(delegate()
			{
				erase.EraseMedia();
			});
			thr.Start();
			while (thr.IsAlive)
			{
				System.Windows.Forms.Application.DoEvents();
			}
			Console.CancelKeyPress -= eraseTimeCancelHandler;
			Console.WriteLine();
			return 0;
		}

		private static void erase_Update([In, MarshalAs(UnmanagedType.IDispatch)] object @object, int elapsedSeconds, int estimatedTotalSeconds)
		{
			// Moves back 80 columns and overwrites the previous value. For example, 30 s elapsed
			// of an estimated 120 s prints 25%, with integer division truncating.
			Console.Write(new String('\b', 80));
			Console.Write("{0}%", elapsedSeconds * 100 / estimatedTotalSeconds);
		}

		private static void Logo()
		{
			Console.WriteLine(
				"Command-line CD Recording utility for Windows Vista \n" +
				"Version {0}\nCopyright 2006 (C) Northwind Tools\n\n", typeof(Program).Assembly.GetName().Version);
		}

		private static int Usage()
		{
			Console.WriteLine("Usage:\tCreateCD [options] <filespec> [<filespec>]... ");
			Console.WriteLine("options:");
			Console.WriteLine("\t-e[rase] - Erase disk before writing (quick)");
			Console.WriteLine("\t-f[ullerase] - Erase disk before writing (full)");
			Console.WriteLine("\t-r[ecorder]:<letter> - Use recorder <letter>");
			Console.WriteLine("\t-v[erbose] - Produce more output");
			Console.WriteLine("\t-eject - Eject disk after writing");
			Console.WriteLine("\t-i[mage]:<filespec> - Make disk bootable using image <filespec>. <filespec> should be an image of a bootable floppy");
			Console.WriteLine("\t-j[oliet] - Force Joliet file system");
			Console.WriteLine("\t-9660 - Force ISO9600 file system");
			Console.WriteLine("\t-n[oclose] - Do not close the disk (default - close)");
			Console.WriteLine("Example:\n\tCreateCD -r:e -i:bootflpW98.img C:\\Data\\*.* \n");

			return 0;
		}

		/// <summary>
		/// The progress item whose description was printed last. Items are compared by FirstBlock,
		/// so each name prints once as writing enters it.
		/// </summary>
		static ProgressItem LastItem = null;
		static void WriteTimeOnCancel(object sender, ConsoleCancelEventArgs e)
		{
			// Does nothing until fmtObj is set.
			if (fmtObj != null)
				fmtObj.CancelWrite();
		}


		private static int lastVal = 0;

		private static void OnWriteProgress(IDiscFormat2Data fmtData, IDiscFormat2DataEventArgs args)
		{
			// Every exception is swallowed, so a display error ends only this one update. For
			// example, if ElapsedTime and RemainingTime are both 0, the division throws and the
			// whole update is skipped.
			try
			{
				if (g_bNotify)
				{
					// HWND_BROADCAST (0xFFFF) sends to all top-level windows; lParam is the percent,
					// for example 45 s elapsed and 135 s remaining gives 25.
					SendMessage((IntPtr)0xFFFF, umsgProgress, 0, (args.ElapsedTime * 100) / (args.ElapsedTime + args.RemainingTime));
				}

				if (g_bVerbose)
				{

					ProgressItem item = null;
					try
					{
						// A failed lookup leaves item null. The loop below runs either way, and
						// any match it finds replaces the lookup's result.
						item = result.ProgressItems.ProgressItemFromBlock((uint)(args.LastWrittenLba - args.StartLba));
					}
					catch
					{
					}

					foreach (ProgressItem it in result.ProgressItems)
					{
						// Blocks are counted from the session start, as in the lookup above; this
						// fallback excludes an item's first block, which the lookup matches.
						if (args.LastWrittenLba - args.StartLba > it.FirstBlock &&
								args.LastWrittenLba - args.StartLba <= it.LastBlock)
						{
							item = it;
							break;
						}
					}
					// Prints only when the item changes, so a file's description appears once.
					if (item != null && (LastItem == null || item.FirstBlock != LastItem.FirstBlock))
					{
						Console.WriteLine();
						Console.WriteLine(item.Description);
						LastItem = item;
					}

				}

				if (currentAction != args.CurrentAction)
				{
					Console.WriteLine();
					// For example, IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA prints as "WRITING
					// DATA".
					Console.WriteLine(args.CurrentAction.ToString().Replace("IMAPI_FORMAT2_DATA_WRITE_ACTION_", "").Replace('_', ' '));
					currentAction = args.CurrentAction;
				}

				// Moves back over up to 80 columns so the percentage redraws in place. For
				// example, 60 s elapsed and 20 s remaining prints 75%.
				Console.Write(new String('\b', 80));
				Console.Write("{0}% done", args.ElapsedTime * 100 / (args.RemainingTime + args.ElapsedTime));
			}
			catch (Exception)
			{
			}
		}

		private static void OnFileAdded([In, MarshalAs(UnmanagedType.IDispatch)] object @object, [In, MarshalAs(UnmanagedType.BStr)] string currentFile, [In] int copiedSectors, [In] int totalSectors)
		{
			// Prints only in verbose mode. Before writing the new text, it clears the current line
			// by backspacing, blanking and backspacing a full buffer width.
			if (g_bVerbose)
			{
				Console.Write(new string('\b', Console.BufferWidth));
				Console.Write(new string(' ', Console.BufferWidth));
				Console.Write(new string('\b', Console.BufferWidth));
				string shortName = Path.GetFileName(currentFile);
				// Keeps the last BufferWidth - 7 characters. For example, a width of 80 and a
				// 100-character name keep the final 73.
				if (shortName.Length > Console.BufferWidth - 7)
					shortName = shortName.Substring(shortName.Length - Console.BufferWidth + 7);
				Console.Write("Adding: " + shortName);
				// For example, 250 of 1000 sectors copied prints 25%.
				Console.Write(" {0}%", copiedSectors * 100 / totalSectors);
			}
		}
	}
}
