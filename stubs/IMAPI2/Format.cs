// Stand-in for Windows' IMAPI2 data writer (MsftDiscFormat2DataClass) and eraser
// (MsftDiscFormat2EraseClass), working on the recorder folders that Recorder.cs describes.
// Both take the time that the recorder's speed gives the sectors they write, and report it.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace IMAPI2
{
	/// <summary>The progress of a write, as the write events deliver it.</summary>
	class WriteProgress : IDiscFormat2DataEventArgs
	{
		public int StartLba => 0;
		public int LastWrittenLba { get; set; }
		public int ElapsedTime { get; set; }
		public int RemainingTime { get; set; }
		public IMAPI_FORMAT2_DATA_WRITE_ACTION CurrentAction { get; set; }
	}

	/// <summary>The previous session of a disc, which a file-system image can import.</summary>
	public class MsftMultisessionSequentialClass
	{
		internal readonly string ImagePath;

		internal MsftMultisessionSequentialClass(string imagePath)
		{
			ImagePath = imagePath;
		}
	}

	public class MsftDiscFormat2DataClass : EventSource<DDiscFormat2DataEvents>, IDiscFormat2Data
	{
		private MsftDiscRecorder2Class rec;
		private int requestedSpeed = Int32.MaxValue;
		private volatile bool cancel;

		public IDiscRecorder2 Recorder
		{
			get { return rec; }
			set { rec = (MsftDiscRecorder2Class)value; }
		}

		public string ClientName { get; set; }
		public bool ForceMediaToBeClosed { get; set; }

		/// <summary>The recorder writes no faster than it can, nor than asked.</summary>
		public void SetWriteSpeed(int RequestedSectorsPerSecond, bool RotationTypeIsPureCAV)
		{
			requestedSpeed = RequestedSectorsPerSecond;
		}

		public IMAPI_FORMAT2_DATA_MEDIA_STATE CurrentMediaStatus
		{
			get
			{
				rec.CheckMedia();
				switch (rec.State)
				{
					case "blank":
						return IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK;
					case "appendable":
						return IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE;
					case "closed":
						return IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_FINALIZED;
					default:
						return IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_DAMAGED;
				}
			}
		}

		/// <summary>Blank by its state, whatever bytes an earlier use left on it.</summary>
		public bool MediaHeuristicallyBlank => CurrentMediaStatus == IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK;

		/// <summary>Blank to the last byte: the image is empty.</summary>
		public bool MediaPhysicallyBlank
		{
			get
			{
				rec.CheckMedia();
				return new FileInfo(rec.Image).Length == 0;
			}
		}

		public int TotalSectorsOnMedia
		{
			get
			{
				rec.CheckMedia();
				return rec.Capacity;
			}
		}

		public int FreeSectorsOnMedia
		{
			get
			{
				switch (CurrentMediaStatus)
				{
					case IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK:
						return rec.Capacity;
					case IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE:
						return Math.Max(0, rec.Capacity - Sectors.Of(new FileInfo(rec.Image).Length));
					default:
						return 0;
				}
			}
		}

		public object[] MultisessionInterfaces
		{
			get
			{
				rec.CheckMedia();
				return new object[] { new MsftMultisessionSequentialClass(rec.Image) };
			}
		}

		public void CancelWrite()
		{
			cancel = true;
		}

		/// <summary>
		/// Writes the image over the disc: an appendable disc's image already holds the earlier
		/// session's files. While it writes, the disc's state is "damaged", which a failed or
		/// cancelled write leaves behind, as on a real disc.
		/// </summary>
		public void Write(IStream data)
		{
			cancel = false;
			Stopwatch clock = Stopwatch.StartNew();
			int rate = Math.Max(1, Math.Min(requestedSpeed, rec.Speed));
			int total = Sectors.Of(Sectors.Length(data));
			WriteProgress progress = new WriteProgress { LastWrittenLba = -1 };
			Action<IMAPI_FORMAT2_DATA_WRITE_ACTION, int> report = (action, written) =>
			{
				progress.CurrentAction = action;
				progress.LastWrittenLba = written - 1;
				progress.ElapsedTime = (int)clock.Elapsed.TotalSeconds;
				progress.RemainingTime = (int)Math.Ceiling((total - written) / (double)rate);
				Raise(sink => sink.Update(this, progress));
			};

			report(IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_VALIDATING_MEDIA, 0);
			if ((CurrentMediaStatus & (IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK |
					IMAPI_FORMAT2_DATA_MEDIA_STATE.IMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE)) == 0)
				throw new COMException("The media is neither blank nor appendable", Hr.NotWritable);
			if (total > rec.Capacity)
				throw new COMException("The image does not fit on the media", Hr.MediaFull);

			rec.State = "damaged";
			byte[] buffer = new byte[Math.Max(1, rate / 4) * Sectors.Size];
			long bytes = 0;
			using (FileStream disc = new FileStream(rec.Image, FileMode.Create, FileAccess.Write))
			{
				int read;
				while ((read = Sectors.Read(data, buffer)) > 0)
				{
					if (cancel)
						throw new COMException("The write was cancelled", Hr.Cancelled);
					disc.Write(buffer, 0, read);
					bytes += read;
					Sectors.Pace(clock, Sectors.Of(bytes), rate);
					report(IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA, Sectors.Of(bytes));
				}
			}
			report(IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_FINALIZATION, total);
			rec.State = ForceMediaToBeClosed ? "closed" : "appendable";
			report(IMAPI_FORMAT2_DATA_WRITE_ACTION.IMAPI_FORMAT2_DATA_WRITE_ACTION_COMPLETED, total);
		}
	}

	public class MsftDiscFormat2EraseClass : EventSource<DDiscFormat2EraseEvents>
	{
		private MsftDiscRecorder2Class rec;

		public IDiscRecorder2 Recorder
		{
			get { return rec; }
			set { rec = (MsftDiscRecorder2Class)value; }
		}

		public string ClientName { get; set; }
		public bool FullErase { get; set; }

		public bool IsCurrentMediaSupported(IDiscRecorder2 recorder)
		{
			return MsftDiscRecorder2Class.Rewritable(recorder.CurrentProfiles);
		}

		public bool IsRecorderSupported(IDiscRecorder2 recorder)
		{
			return MsftDiscRecorder2Class.Rewritable(recorder.SupportedProfiles);
		}

		/// <summary>
		/// A full erase blanks every sector of the disc's capacity, a quick one only the sectors
		/// in use; the sectors that hold data are overwritten with zeros, then the disc is empty.
		/// </summary>
		public void EraseMedia()
		{
			rec.CheckMedia();
			Stopwatch clock = Stopwatch.StartNew();
			int rate = Math.Max(1, rec.Speed);
			using (FileStream disc = new FileStream(rec.Image, FileMode.Open, FileAccess.Write))
			{
				long used = Sectors.Of(disc.Length);
				long total = FullErase ? Math.Max(used, rec.Capacity) : used;
				int estimate = Math.Max(1, (int)Math.Ceiling(total / (double)rate));
				int step = Math.Max(1, rate / 4);
				byte[] zeros = new byte[step * Sectors.Size];
				for (long done = 0; done <= total; done += step)
				{
					Sectors.Pace(clock, done, rate);
					int elapsed = (int)clock.Elapsed.TotalSeconds;
					Raise(sink => sink.Update(this, elapsed, Math.Max(estimate, elapsed)));
					if (done < used)
						disc.Write(zeros, 0, (int)Math.Min(zeros.Length, disc.Length - disc.Position));
				}
				disc.SetLength(0);
			}
			rec.State = "blank";
			int end = (int)Math.Ceiling(clock.Elapsed.TotalSeconds);
			Raise(sink => sink.Update(this, end, end));
		}
	}
}
