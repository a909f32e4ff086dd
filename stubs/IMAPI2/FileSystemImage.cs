// Stand-in for Windows' IMAPI2FS file-system image objects: MsftFileSystemImageClass, its root
// directory, boot options, result image, result stream and progress items. Only what CreateCD
// uses. The result is a real ISO 9660 image built with DiscUtils.Iso9660, with Joliet when
// asked and an El Torito boot image when one is given. UDF, which no package here writes, is
// written as ISO 9660 with Joliet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DiscUtils.Iso9660;
using IMAPI2;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace IMAPI2FS
{
	public class MsftFileSystemImageClass : EventSource<DFileSystemImageEvents>, IFileSystemImage
	{
		/// <summary>Paths in the image, with the file contents; null for a folder.</summary>
		private readonly SortedDictionary<string, byte[]> items = new SortedDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

		public FsiFileSystems FileSystemsToCreate { get; set; } = FsiFileSystems.FsiFileSystemISO9660 | FsiFileSystems.FsiFileSystemJoliet;
		private string volumeName = "";

		/// <summary>A name that DiscUtils can't write is refused when it is set, as IMAPI2FS does.</summary>
		public string VolumeName
		{
			get { return volumeName; }
			set
			{
				try
				{
					new CDBuilder().VolumeIdentifier = value;
				}
				catch (ArgumentException)
				{
					throw new COMException("The volume name is too long or holds characters a volume name can't have", Hr.InvalidVolumeName);
				}
				volumeName = value;
			}
		}

		public IBootOptions BootImageOptions { get; set; }
		public object[] MultisessionInterfaces { get; set; }
		public IFsiDirectoryItem Root => new DirectoryItem(this);

		/// <summary>Takes the files and folders of the previous session into this image.</summary>
		public void ImportFileSystem()
		{
			MsftMultisessionSequentialClass previous = (MultisessionInterfaces ?? new object[0]).OfType<MsftMultisessionSequentialClass>().FirstOrDefault();
			if (previous == null)
				throw new COMException("There is no previous session to import", Hr.NotFound);
			using (FileStream disc = File.OpenRead(previous.ImagePath))
			using (CDReader reader = new CDReader(disc, true, true))
			{
				foreach (string dir in reader.GetDirectories("", "*.*", SearchOption.AllDirectories))
					items[dir.TrimStart('\\')] = null;
				// Joliet names without an extension read back with a trailing dot.
				foreach (string file in reader.GetFiles("", "*.*", SearchOption.AllDirectories))
				{
					using (Stream content = reader.OpenFile(file, FileMode.Open))
						items[file.TrimStart('\\').TrimEnd('.')] = Sectors.ReadAll(buffer => content.Read(buffer, 0, buffer.Length), null);
				}
			}
		}

		internal void AddFolder(string path)
		{
			items[path] = null;
		}

		/// <summary>
		/// Copies a file's data into the image, reporting the sectors copied as it goes. A file
		/// that is already in the image (from the previous session) is replaced.
		/// </summary>
		internal void AddData(string path, string currentFile, long length, Func<byte[], int> read)
		{
			int total = Sectors.Of(length);
			items[path] = Sectors.ReadAll(read, copied => Raise(sink => sink.Update(this, currentFile, Sectors.Of(copied), total)));
		}

		public FileSystemImageResult CreateResultImage()
		{
			bool joliet = (FileSystemsToCreate & (FsiFileSystems.FsiFileSystemJoliet | FsiFileSystems.FsiFileSystemUDF)) != 0;
			CDBuilder builder = new CDBuilder { UseJoliet = joliet, VolumeIdentifier = VolumeName };
			foreach (KeyValuePair<string, byte[]> item in items)
			{
				if (item.Value == null)
					builder.AddDirectory(item.Key);
				else
					builder.AddFile(item.Key, item.Value);
			}
			MsftBootOptionsClass boot = BootImageOptions as MsftBootOptionsClass;
			if (boot != null && boot.Image != null)
				builder.SetBootImage(new MemoryStream(boot.Image), boot.Emulation, 0);
			MemoryStream image = new MemoryStream();
			builder.Build(image);

			// One progress item for the file system's own structures, then one for each file,
			// from where the files really are in the image.
			List<ProgressItem> progress = new List<ProgressItem>();
			using (CDReader reader = new CDReader(image, joliet))
			{
				foreach (KeyValuePair<string, byte[]> item in items)
				{
					if (item.Value == null || item.Value.Length == 0)
						continue;
					var ranges = reader.PathToClusters(item.Key);
					progress.Add(new ProgressItem(item.Key, ranges[0].Offset, ranges.Last().Offset + ranges.Last().Count - 1));
				}
			}
			progress.Sort((a, b) => a.FirstBlock.CompareTo(b.FirstBlock));
			long firstFile = progress.Count > 0 ? progress[0].FirstBlock : Sectors.Of(image.Length);
			progress.Insert(0, new ProgressItem("File system", 0, firstFile - 1));
			image.Position = 0;
			return new FileSystemImageResult(new ResultStream(image), new ProgressItems(progress));
		}
	}

	class DirectoryItem : IFsiDirectoryItem
	{
		private readonly MsftFileSystemImageClass image;

		public DirectoryItem(MsftFileSystemImageClass image)
		{
			this.image = image;
		}

		public void AddTree(string sourceDirectory, bool includeBaseDirectory)
		{
			string source = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar);
			string target = includeBaseDirectory ? Path.GetFileName(source) : "";
			Func<string, string> inImage = path => (target + path.Substring(source.Length).Replace(Path.DirectorySeparatorChar, '\\')).TrimStart('\\');
			if (target.Length > 0)
				image.AddFolder(target);
			foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
				image.AddFolder(inImage(dir));
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				using (FileStream data = File.OpenRead(file))
					image.AddData(inImage(file), file, data.Length, buffer => data.Read(buffer, 0, buffer.Length));
			}
		}

		public void AddFile(string path, FsiStream fileData)
		{
			image.AddData(path.TrimStart('\\'), path, Sectors.Length(fileData), buffer => Sectors.Read(fileData, buffer));
		}
	}

	public class MsftBootOptionsClass : IBootOptions
	{
		internal byte[] Image;

		/// <summary>Floppy images of the standard sizes are emulated as floppies, others are not.</summary>
		internal BootDeviceEmulation Emulation
		{
			get
			{
				switch (Image.Length)
				{
					case 1200 * 1024:
						return BootDeviceEmulation.Diskette1200KiB;
					case 1440 * 1024:
						return BootDeviceEmulation.Diskette1440KiB;
					case 2880 * 1024:
						return BootDeviceEmulation.Diskette2880KiB;
					default:
						return BootDeviceEmulation.NoEmulation;
				}
			}
		}

		public void AssignBootImage(FsiStream newVal)
		{
			Image = Sectors.ReadAll(buffer => Sectors.Read(newVal, buffer), null);
		}
	}

	public class FileSystemImageResult
	{
		internal FileSystemImageResult(FsiStream imageStream, IProgressItems progressItems)
		{
			ImageStream = imageStream;
			ProgressItems = progressItems;
		}

		public FsiStream ImageStream { get; }
		public IProgressItems ProgressItems { get; }
	}

	public class ProgressItem
	{
		internal ProgressItem(string description, long firstBlock, long lastBlock)
		{
			Description = description;
			FirstBlock = (uint)firstBlock;
			LastBlock = (uint)lastBlock;
		}

		public string Description { get; }
		public uint FirstBlock { get; }
		public uint LastBlock { get; }
	}

	class ProgressItems : IProgressItems
	{
		private readonly List<ProgressItem> items;

		public ProgressItems(List<ProgressItem> items)
		{
			this.items = items;
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}

		public ProgressItem ProgressItemFromBlock(uint block)
		{
			ProgressItem found = items.FirstOrDefault(item => block >= item.FirstBlock && block <= item.LastBlock);
			if (found == null)
				throw new COMException("No progress item holds this block", Hr.NotFound);
			return found;
		}
	}

	/// <summary>The result image as a COM stream that the writer reads.</summary>
	class ResultStream : FsiStream
	{
		private readonly Stream data;

		public ResultStream(Stream data)
		{
			this.data = data;
		}

		public void Read(byte[] pv, int cb, out int pcbRead)
		{
			int total = 0, read;
			while (total < cb && (read = data.Read(pv, total, cb - total)) > 0)
				total += read;
			pcbRead = total;
		}

		public void Seek(long dlibMove, int dwOrigin, out long plibNewPosition)
		{
			plibNewPosition = data.Seek(dlibMove, (SeekOrigin)dwOrigin);
		}

		public void Stat(out STATSTG pstatstg, int grfStatFlag)
		{
			pstatstg = new STATSTG { type = 2, cbSize = data.Length };
		}

		public void Write(byte[] pv, int cb, out int pcbWritten) => throw new COMException("The image is read-only", unchecked((int)0x80030005));
		public void SetSize(long libNewSize) => throw new NotImplementedException();
		public void CopyTo(IMAPI2.IStream pstm, long cb, out long pcbRead, out long pcbWritten) => throw new NotImplementedException();
		public void Commit(int grfCommitFlags) => throw new NotImplementedException();
		public void Revert() => throw new NotImplementedException();
		public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotImplementedException();
		public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotImplementedException();
	}
}
