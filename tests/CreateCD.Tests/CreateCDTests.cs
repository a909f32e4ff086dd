/*
 * Runs CreateCD.exe end to end against recorder folders built under a fresh temporary root, and
 * judges each run by its exit code, its terminal output and what it left in the recorder folders.
 * The constructor lays out the data files and Recorder makes the drives. Run launches the program
 * inside script with the given keystrokes and returns the cleaned output. ReadDisc and State read
 * the resulting disc.iso and disc.state, and Dispose removes the whole root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DiscUtils.Iso9660;
using Xunit;

namespace CreateCD.Tests
{
	/// <summary>
	/// Runs CreateCD.exe as its user does, in a terminal (script gives it a pty so the y/n keys
	/// and the progress line work), against stand-in recorders in a temporary folder. The test
	/// run itself runs under xvfb-run, which erasing needs.
	/// </summary>
	public sealed class CreateCDTests : IDisposable
	{
		/// <summary>
		/// A new Guid per instance gives each test its own root, since xUnit builds a fresh
		/// instance for every test.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "createcd-" + Guid.NewGuid().ToString("N"));
		private string Recorders => Path.Combine(root, "rec");
		private string Data => Path.Combine(root, "data");

		/// <summary>
		/// The data covers what the burn tests check: a small text file, a 100000-byte file whose
		/// bytes repeat 0 to 255, a folder holding a file, and an empty sub-folder that must still
		/// appear on the disc.
		/// </summary>
		public CreateCDTests()
		{
			Directory.CreateDirectory(Path.Combine(Data, "folder", "empty"));
			File.WriteAllText(Path.Combine(Data, "one.txt"), "one");
			File.WriteAllBytes(Path.Combine(Data, "two.bin"), Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray());
			File.WriteAllText(Path.Combine(Data, "folder", "three.txt"), "three");
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		/// <summary>A recorder folder; state null means no disc in it.</summary>
		private string Recorder(string letter, string state = "blank", int speed = 2000, byte[] disc = null, int capacity = 1000)
		{
			// Every recorder reports CD-R and CD-RW with a CD-RW disc; speed is in sectors per
			// second, so a low value slows writing and erasing.
			string dir = Path.Combine(Recorders, letter);
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "recorder.ini"), "vendor=Northwind\nproduct=Virtual RW\nrevision=1.02\n" +
				"profiles=CD_RECORDABLE,CD_REWRITABLE\ncurrent=CD_REWRITABLE\ncapacity=" + capacity + "\nspeed=" + speed + "\n");
			if (state != null)
			{
				// With no disc given the image is empty, so a length of zero later shows an
				// untouched or fully erased disc.
				File.WriteAllBytes(Path.Combine(dir, "disc.iso"), disc ?? new byte[0]);
				File.WriteAllText(Path.Combine(dir, "disc.state"), state);
			}
			return dir;
		}

		private static byte[] OldDisc()
		{
			CDBuilder builder = new CDBuilder { UseJoliet = true, VolumeIdentifier = "OLD" };
			builder.AddFile("old.txt", new byte[] { 1, 2, 3 });
			MemoryStream image = new MemoryStream();
			builder.Build(image);
			return image.ToArray();
		}

		private (int Code, string Output) Run(string keys, params string[] args)
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CreateCD.exe");
			// stty fixes the terminal at 80 by 24 so progress lines wrap alike everywhere, and
			// exec makes mono the process whose exit code script hands back.
			string command = "stty cols 80 rows 24; exec mono " + string.Join(" ", new[] { exe }.Concat(args).Select(a => "'" + a + "'"));
			// script -q drops its own messages, -e returns the child's exit code, -c runs the
			// command, and /dev/null discards the typescript.
			ProcessStartInfo start = new ProcessStartInfo("script", "-qec \"" + command + "\" /dev/null")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				WorkingDirectory = Data,
			};
			start.EnvironmentVariables["CREATECD_RECORDERS"] = Recorders;
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables["TERM"] = "xterm";
			using (Process process = Process.Start(start))
			{
				// Closing input after the keys lets a read beyond them end instead of waiting.
				process.StandardInput.Write(keys);
				process.StandardInput.Close();
				// Output is drained while waiting, so the child can't block on a full pipe before
				// the two-minute limit.
				var output = process.StandardOutput.ReadToEndAsync();
				Assert.True(process.WaitForExit(120000), "CreateCD did not finish");
				// Removes CSI sequences such as ESC[2K, the codes ESC= and ESC>, and carriage
				// returns, so "\r 50% done" becomes " 50% done" and a redrawn progress line reads
				// as plain text.
				return (process.ExitCode, Regex.Replace(output.Result, "\x1b(\\[[0-9;?]*[A-Za-z]|[=>])|\r", ""));
			}
		}

		/// <summary>The disc's files and folders (folders end with \), its label and boot image.</summary>
		private static (string[] Entries, string Label, byte[] Boot) ReadDisc(string recorder, bool joliet = true)
		{
			// The two flags ask for Joliet names and hide ISO version suffixes such as ";1".
			using (FileStream file = File.OpenRead(Path.Combine(recorder, "disc.iso")))
			using (CDReader reader = new CDReader(file, joliet, true))
			{
				// Directories get a trailing backslash to tell them from files; sorting lets one
				// array comparison check the whole disc.
				string[] entries = reader.GetDirectories("", "*.*", SearchOption.AllDirectories).Select(d => d + "\\")
					.Concat(reader.GetFiles("", "*.*", SearchOption.AllDirectories)).OrderBy(e => e).ToArray();
				byte[] boot = null;
				if (reader.HasBootImage)
				{
					MemoryStream copy = new MemoryStream();
					reader.OpenBootImage().CopyTo(copy);
					boot = copy.ToArray();
				}
				return (entries, reader.VolumeLabel, boot);
			}
		}

		private static string State(string recorder) => File.ReadAllText(Path.Combine(recorder, "disc.state")).Trim();

		[Fact]
		public void NoArgumentsOrHelpPrintsUsage()
		{
			foreach (string[] args in new[] { new string[0], new[] { "-h" } })
			{
				var run = Run("", args);
				Assert.Equal(0, run.Code);
				Assert.Contains("Usage:\tCreateCD [options] <filespec>", run.Output);
			}
		}

		[Fact]
		public void InfoDescribesRecorderAndMedia()
		{
			Recorder("E");
			// F has no disc; the second run picks it to show the no-media report.
			Recorder("F", state: null);
			var run = Run("", "-info");
			Assert.Equal(0, run.Code);
			foreach (string line in new[] { "Product ID: Virtual RW", "Product Rev: 1.02", "Vendor ID: Northwind",
					"Supported profiles:\n\tCD-R\n\tCD-RW\nCurrent profile:\n\tCD-RW", "Total sectors: 1000",
					"Available sectors: 1000", "Can append: no" })
				Assert.Contains(line, run.Output);
			run = Run("", "-r:F", "-info");
			Assert.Contains("Current profile:\nNo media detected", run.Output);
		}

		[Fact]
		public void BurnsFilesAndFolderToBlankMedia()
		{
			// At 20 sectors per second writing lasts long enough for progress events between 0%
			// and 100%.
			string e = Recorder("E", speed: 20);
			var run = Run("", "-v", "one.txt", "two.bin", "folder");
			Assert.Equal(0, run.Code);
			foreach (string text in new[] { "Adding: one.txt 100%", "Adding: two.bin 100%", "Adding: three.txt 100%",
					"WRITING DATA", "FINALIZATION", "COMPLETED", "100% done" })
				Assert.Contains(text, run.Output);
			// The first events lie in no progress item, and still print their heading and percentage.
			Assert.Matches("VALIDATING MEDIA\n.*% done", run.Output);
			// (?s) lets . cross lines, and [1-9][0-9]? matches only 1 to 99, so an intermediate
			// percentage must print after the heading.
			Assert.Matches("(?s)WRITING DATA\n.* [1-9][0-9]?% done.*FINALIZATION", run.Output);
			var disc = ReadDisc(e);
			Assert.Equal(new[] { "\\folder\\", "\\folder\\empty\\", "\\folder\\three.txt", "\\one.txt", "\\two.bin" }, disc.Entries);
			// Without -l the label is today's date as yyyyMMdd.
			Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), disc.Label);
			Assert.Equal("closed", State(e));
		}

		[Fact]
		public void LabelJolietBootImageAndEject()
		{
			string e = Recorder("E");
			// 1440 * 1024 = 1,474,560 bytes, 720 sectors, inside the default 1000; multiplying by
			// 7 makes neighbouring bytes differ, so a shifted or cut copy fails the comparison.
			byte[] boot = Enumerable.Range(0, 1440 * 1024).Select(i => (byte)(i * 7)).ToArray();
			File.WriteAllBytes(Path.Combine(Data, "boot.img"), boot);
			Assert.Equal(0, Run("", "-l:MYLABEL", "-j", "-i:boot.img", "-eject", "one.txt").Code);
			var disc = ReadDisc(e);
			Assert.Equal(new[] { "\\one.txt" }, disc.Entries);
			Assert.Equal("MYLABEL", disc.Label);
			Assert.Equal(boot, disc.Boot);
			Assert.True(File.Exists(Path.Combine(e, "ejected")));
		}

		[Fact]
		public void Iso9660OnlyHasNoJolietNames()
		{
			string e = Recorder("E");
			Assert.Equal(0, Run("", "-9660", "one.txt").Code);
			// Though ReadDisc asks for Joliet, only the upper-case ISO 9660 name comes back.
			Assert.Equal(new[] { "\\ONE.TXT" }, ReadDisc(e).Entries);
			// The supplementary descriptor in sector 17 has no Joliet escape sequence.
			Assert.Equal(0, File.ReadAllBytes(Path.Combine(e, "disc.iso"))[17 * 2048 + 88]);
		}

		[Fact]
		public void NoCloseLeavesMediaAppendableAndAppendingKeepsEarlierFiles()
		{
			string e = Recorder("E");
			// The first session leaves the disc appendable; the second, without -noclose, adds
			// folder and closes it, and both sessions' files must remain.
			Assert.Equal(0, Run("", "-noclose", "one.txt").Code);
			Assert.Equal("appendable", State(e));
			var run = Run("", "-v", "folder");
			Assert.Contains("Appendable: yes", run.Output);
			Assert.Equal(new[] { "\\folder\\", "\\folder\\empty\\", "\\folder\\three.txt", "\\one.txt" }, ReadDisc(e).Entries);
			Assert.Equal("closed", State(e));
		}

		[Fact]
		public void QuickEraseBeforeBurning()
		{
			string e = Recorder("E", "closed", disc: OldDisc());
			var run = Run("", "-e", "one.txt");
			Assert.Equal(0, run.Code);
			Assert.Matches("Erasing disk \\(quick\\):\n.*100%", run.Output);
			// Asking for an erase answers the question up front, so no y/n prompt may appear.
			Assert.DoesNotContain("(y/n)", run.Output);
			Assert.Equal(new[] { "\\one.txt" }, ReadDisc(e).Entries);
		}

		[Fact]
		public void FullEraseBurnsNothing()
		{
			string e = Recorder("E", "closed", disc: OldDisc());
			// -f erases and stops: one.txt is never written, the image ends empty and the state
			// returns to blank.
			var run = Run("", "-f", "one.txt");
			Assert.Equal(0, run.Code);
			Assert.Matches("Erasing disk \\(full\\):\n.*100%", run.Output);
			Assert.Equal(0, new FileInfo(Path.Combine(e, "disc.iso")).Length);
			Assert.Equal("blank", State(e));
		}

		[Fact]
		public void RecorderOptionPicksThatRecorder()
		{
			string e = Recorder("E"), f = Recorder("F");
			// A lower-case letter still selects E, and F's empty image shows it was left alone.
			Assert.Equal(0, Run("", "-r:e", "one.txt").Code);
			Assert.Equal(new[] { "\\one.txt" }, ReadDisc(e).Entries);
			Assert.Equal(0, new FileInfo(Path.Combine(f, "disc.iso")).Length);
			Assert.Equal(0, Run("", "-recorder:F", "two.bin").Code);
			Assert.Equal(new[] { "\\two.bin" }, ReadDisc(f).Entries);
			// An unknown letter exits with 1 and the same message as having no recorders.
			var run = Run("", "-r:Z", "one.txt");
			Assert.Equal(1, run.Code);
			Assert.Contains("No recorders found. Quitting.", run.Output);
		}

		[Fact]
		public void ErrorPaths()
		{
			var run = Run("", "-r:E", "one.txt");
			Assert.Equal(1, run.Code);
			Assert.Contains("No recorders found. Quitting.", run.Output);
			Recorder("E", state: null);
			run = Run("", "-nologo");
			Assert.Equal(1, run.Code);
			Assert.Contains("No files to burn specified. Exiting", run.Output);
			// E has no disc: the program reports it and exits with 255.
			run = Run("", "one.txt");
			Assert.Contains("Media is not present", run.Output);
			Assert.Equal(255, run.Code);
			// A refused label or a failed write prints IMAPI's error and exits with the HRESULT (its low byte here).
			Recorder("F", capacity: 20);
			// A 40-character label is refused with 0xC0AAB104, whose low byte 0x04 becomes the
			// exit code.
			run = Run("", "-r:F", "-l:" + new string('L', 40), "one.txt");
			Assert.Contains("The volume name is too long or holds characters a volume name can't have\nQuitting.", run.Output);
			Assert.Equal(0x04, run.Code);
			// two.bin needs Sectors.Of(100000) = 49 sectors, more than F's 20, so the write fails
			// with MediaFull, 0xC0AA0213, exiting with 0x13.
			run = Run("", "-r:F", "two.bin");
			Assert.Contains("The image does not fit on the media\nQuitting.", run.Output);
			Assert.Equal(0x13, run.Code);
		}

		/// <summary>
		/// A closed disc must be erased first, while a blank-state disc that still holds data is
		/// offered an overwrite.
		/// </summary>
		[Theory]
		[InlineData("closed", "Media needs to be erased. Proceed? (y/n)")]
		[InlineData("blank", "Media is not blank. Do you want to overwrite it? (y/n)")]
		public void MediaWithOldDataAsksBeforeBurning(string state, string question)
		{
			string e = Recorder("E", state, disc: OldDisc());
			// Answering n keeps old.txt yet still exits with 0; answering y replaces the disc with
			// one.txt.
			var run = Run("n", "one.txt");
			Assert.Equal(0, run.Code);
			Assert.Contains(question, run.Output);
			Assert.Equal(new[] { "\\old.txt" }, ReadDisc(e).Entries);
			run = Run("y", "one.txt");
			Assert.Equal(0, run.Code);
			Assert.Equal(new[] { "\\one.txt" }, ReadDisc(e).Entries);
		}
	}
}
