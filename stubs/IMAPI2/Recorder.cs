// Stand-in for Windows' IMAPI2 disc master and recorder objects, and for the recorder devices.
//
// A recorder is a sub-folder of the folder that the environment variable CREATECD_RECORDERS
// names; the sub-folder's name is its drive letter. In it:
//   recorder.ini  key=value lines: vendor, product, revision, profiles (supported profiles,
//                 comma separated, named as IMAPI_PROFILE_TYPE without its prefix, e.g.
//                 CD_REWRITABLE), current (the profile of the disc in the drive), capacity
//                 (the disc's size in 2048-byte sectors), speed (the fastest write and erase
//                 speed, in sectors per second; writing and erasing really take that long)
//   disc.iso      the disc: an ISO 9660 image; no such file means no disc in the drive
//   disc.state    blank, appendable or closed (no file means blank)
//   ejected       made by an eject; it only records that the disc was ejected
//   lock          the file whose lock is the recorder's exclusive access
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace IMAPI2
{
	/// <summary>
	/// The HRESULTs of this stand-in: NoMedia is the one CreateCD checks, InvalidVolumeName is
	/// IMAPI2FS's IMAPI_E_INVALID_VOLUME_NAME, the others are its own.
	/// </summary>
	static class Hr
	{
		public const int NoMedia = unchecked((int)0xC0AA0202);
		public const int Locked = unchecked((int)0xC0AA0210);
		public const int Cancelled = unchecked((int)0xC0AA0211);
		public const int NotWritable = unchecked((int)0xC0AA0212);
		public const int MediaFull = unchecked((int)0xC0AA0213);
		public const int NotFound = unchecked((int)0xC0AA0214);
		public const int NoConnection = unchecked((int)0x80040200);
		public const int InvalidVolumeName = unchecked((int)0xC0AAB104);
	}

	/// <summary>Helpers for streams and sectors, shared by the format and image objects.</summary>
	static class Sectors
	{
		public const int Size = 2048;

		public static int Of(long bytes)
		{
			return (int)((bytes + Size - 1) / Size);
		}

		public static long Length(IStream stream)
		{
			STATSTG stat;
			stream.Stat(out stat, 1);
			return stat.cbSize;
		}

		public static int Read(IStream stream, byte[] buffer)
		{
			int read;
			stream.Read(buffer, buffer.Length, out read);
			return read;
		}

		/// <summary>Reads a stream to its end, telling <paramref name="copied"/> the bytes read so far.</summary>
		public static byte[] ReadAll(Func<byte[], int> read, Action<long> copied)
		{
			MemoryStream copy = new MemoryStream();
			byte[] buffer = new byte[64 * Size];
			int count;
			while ((count = read(buffer)) > 0)
			{
				copy.Write(buffer, 0, count);
				copied?.Invoke(copy.Length);
			}
			return copy.ToArray();
		}

		/// <summary>Sleeps until <paramref name="done"/> sectors at <paramref name="rate"/> per second have taken their time.</summary>
		public static void Pace(Stopwatch clock, long done, int rate)
		{
			long wait = done * 1000 / rate - clock.ElapsedMilliseconds;
			if (wait > 0)
				Thread.Sleep((int)wait);
		}
	}

	/// <summary>
	/// The one connection point of an object that raises events of interface T, and its container.
	/// </summary>
	public class EventSource<T> : IConnectionPointContainer, IConnectionPoint
	{
		private readonly Dictionary<uint, T> sinks = new Dictionary<uint, T>();
		private uint lastCookie;

		public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
		{
			if (riid != typeof(T).GUID)
				throw new COMException("No connection point for this interface", Hr.NoConnection);
			ppCP = this;
		}

		public void Advise(object pUnkSink, out uint pdwCookie)
		{
			lock (sinks)
				sinks[pdwCookie = ++lastCookie] = (T)pUnkSink;
		}

		public void Unadvise(uint dwCookie)
		{
			lock (sinks)
				sinks.Remove(dwCookie);
		}

		/// <summary>
		/// Calls every sink. As through COM, a sink that fails does not stop the operation.
		/// </summary>
		protected void Raise(Action<T> call)
		{
			T[] current;
			lock (sinks)
				current = sinks.Values.ToArray();
			foreach (T sink in current)
			{
				try
				{
					call(sink);
				}
				catch (Exception)
				{
				}
			}
		}
	}

	/// <summary>Enumerates the recorders: the ids are the recorder folders' paths.</summary>
	public class MsftDiscMaster2Class : IEnumerable
	{
		public IEnumerator GetEnumerator()
		{
			string root = Environment.GetEnvironmentVariable("CREATECD_RECORDERS");
			if (String.IsNullOrEmpty(root) || !Directory.Exists(root))
				return Enumerable.Empty<string>().GetEnumerator();
			return Directory.GetDirectories(root)
				.Where(dir => File.Exists(Path.Combine(dir, "recorder.ini")))
				.OrderBy(dir => dir, StringComparer.Ordinal).GetEnumerator();
		}
	}

	public class MsftDiscRecorder2Class : MsftDiscRecorder2
	{
		private static readonly IMAPI_PROFILE_TYPE[] rewritable =
		{
			IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_CD_REWRITABLE, IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_RAM,
			IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_DASH_REWRITABLE, IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_DASH_RW_SEQUENTIAL,
			IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_PLUS_RW, IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_PLUS_RW_DUAL,
			IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DDCD_REWRITABLE, IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_BD_REWRITABLE,
			IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_HD_DVD_RAM, IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_MO_ERASABLE,
		};

		private string folder;
		private Dictionary<string, string> settings;
		private FileStream exclusive;

		public void InitializeDiscRecorder(string recorderUniqueId)
		{
			folder = recorderUniqueId;
			settings = File.ReadAllLines(Path.Combine(folder, "recorder.ini"))
				.Select(line => line.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2)
				.ToDictionary(pair => pair[0].Trim().ToLowerInvariant(), pair => pair[1].Trim());
		}

		private string Setting(string key)
		{
			string value;
			return settings.TryGetValue(key, out value) ? value : "";
		}

		private object[] Profiles(string key)
		{
			return Setting(key).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(name => Enum.Parse(typeof(IMAPI_PROFILE_TYPE), "IMAPI_PROFILE_TYPE_" + name.Trim(), true)).ToArray();
		}

		public string VendorId => Setting("vendor");
		public string ProductId => Setting("product");
		public string ProductRevision => Setting("revision");
		public object[] VolumePathNames => new object[] { Path.GetFileName(folder) + ":\\" };
		public object[] SupportedProfiles => Profiles("profiles");
		public object[] CurrentProfiles => MediaPresent ? Profiles("current") : new object[0];

		public void AcquireExclusiveAccess(bool force, string clientName)
		{
			if (exclusive != null)
				return;
			FileStream lockFile = new FileStream(Path.Combine(folder, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			try
			{
				lockFile.Lock(0, 1);
			}
			catch (IOException)
			{
				lockFile.Dispose();
				throw new COMException("The recorder is in use by another application", Hr.Locked);
			}
			exclusive = lockFile;
		}

		public void EjectMedia()
		{
			File.WriteAllText(Path.Combine(folder, "ejected"), DateTime.Now.ToString("s") + Environment.NewLine);
		}

		internal string Image => Path.Combine(folder, "disc.iso");
		internal bool MediaPresent => File.Exists(Image);
		internal int Capacity => Number("capacity");
		internal int Speed => Number("speed");

		private int Number(string key)
		{
			return Int32.Parse(Setting(key), CultureInfo.InvariantCulture);
		}

		/// <summary>blank, appendable or closed, as disc.state holds it.</summary>
		internal string State
		{
			get
			{
				string file = Path.Combine(folder, "disc.state");
				return File.Exists(file) ? File.ReadAllText(file).Trim().ToLowerInvariant() : "blank";
			}
			set
			{
				File.WriteAllText(Path.Combine(folder, "disc.state"), value + Environment.NewLine);
			}
		}

		internal void CheckMedia()
		{
			if (!MediaPresent)
				throw new COMException("There is no media in the device", Hr.NoMedia);
		}

		internal static bool Rewritable(object[] profiles)
		{
			return profiles.Any(profile => Array.IndexOf(rewritable, (IMAPI_PROFILE_TYPE)profile) >= 0);
		}
	}
}
