// Stand-in for Windows' IMAPI2 and IMAPI2FS interop declarations: only the interfaces, enums
// and delegates that CreateCD uses, written from its calls. Enum values of this stand-in are its
// own except the profile numbers, which are the MMC profile numbers.
using System;
using System.Collections;
using System.Runtime.InteropServices;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace IMAPI2
{
	public enum IMAPI_PROFILE_TYPE
	{
		IMAPI_PROFILE_TYPE_INVALID = 0,
		IMAPI_PROFILE_TYPE_NON_REMOVABLE_DISK = 0x01,
		IMAPI_PROFILE_TYPE_REMOVABLE_DISK = 0x02,
		IMAPI_PROFILE_TYPE_MO_ERASABLE = 0x03,
		IMAPI_PROFILE_TYPE_MO_WRITE_ONCE = 0x04,
		IMAPI_PROFILE_TYPE_AS_MO = 0x05,
		IMAPI_PROFILE_TYPE_CDROM = 0x08,
		IMAPI_PROFILE_TYPE_CD_RECORDABLE = 0x09,
		IMAPI_PROFILE_TYPE_CD_REWRITABLE = 0x0A,
		IMAPI_PROFILE_TYPE_DVDROM = 0x10,
		IMAPI_PROFILE_TYPE_DVD_DASH_RECORDABLE = 0x11,
		IMAPI_PROFILE_TYPE_DVD_RAM = 0x12,
		IMAPI_PROFILE_TYPE_DVD_DASH_REWRITABLE = 0x13,
		IMAPI_PROFILE_TYPE_DVD_DASH_RW_SEQUENTIAL = 0x14,
		IMAPI_PROFILE_TYPE_DVD_DASH_R_DUAL_SEQUENTIAL = 0x15,
		IMAPI_PROFILE_TYPE_DVD_DASH_R_DUAL_LAYER_JUMP = 0x16,
		IMAPI_PROFILE_TYPE_DVD_PLUS_RW = 0x1A,
		IMAPI_PROFILE_TYPE_DVD_PLUS_R = 0x1B,
		IMAPI_PROFILE_TYPE_DDCDROM = 0x20,
		IMAPI_PROFILE_TYPE_DDCD_RECORDABLE = 0x21,
		IMAPI_PROFILE_TYPE_DDCD_REWRITABLE = 0x22,
		IMAPI_PROFILE_TYPE_DVD_PLUS_RW_DUAL = 0x2A,
		IMAPI_PROFILE_TYPE_DVD_PLUS_R_DUAL = 0x2B,
		IMAPI_PROFILE_TYPE_BD_ROM = 0x40,
		IMAPI_PROFILE_TYPE_BD_R_SEQUENTIAL = 0x41,
		IMAPI_PROFILE_TYPE_BD_R_RANDOM_RECORDING = 0x42,
		IMAPI_PROFILE_TYPE_BD_REWRITABLE = 0x43,
		IMAPI_PROFILE_TYPE_HD_DVD_ROM = 0x50,
		IMAPI_PROFILE_TYPE_HD_DVD_RECORDABLE = 0x51,
		IMAPI_PROFILE_TYPE_HD_DVD_RAM = 0x52,
		IMAPI_PROFILE_TYPE_NON_STANDARD = 0xFFFF,
	}

	/// <summary>
	/// FINALIZED is 0x8 in this stub, whereas IMAPI2 gives 0x8 to FINAL_SESSION and 0x4000 to
	/// FINALIZED; IMAPI2's other state flags, such as ERASE_REQUIRED and WRITE_PROTECTED, are not
	/// declared here.
	/// </summary>
	[Flags]
	public enum IMAPI_FORMAT2_DATA_MEDIA_STATE
	{
		IMAPI_FORMAT2_DATA_MEDIA_STATE_UNKNOWN = 0,
		IMAPI_FORMAT2_DATA_MEDIA_STATE_BLANK = 0x2,
		IMAPI_FORMAT2_DATA_MEDIA_STATE_APPENDABLE = 0x4,
		/// <summary>Closed: neither blank nor appendable, so only an erase makes it writable.</summary>
		IMAPI_FORMAT2_DATA_MEDIA_STATE_FINALIZED = 0x8,
		IMAPI_FORMAT2_DATA_MEDIA_STATE_DAMAGED = 0x400,
		IMAPI_FORMAT2_DATA_MEDIA_STATE_UNSUPPORTED_MASK = 0xFC00,
	}

	/// <summary>
	/// This stub numbers its four actions 0 to 3, whereas IMAPI2 gives WRITING_DATA 4, FINALIZATION
	/// 5 and COMPLETED 6, with formatting, hardware initializing and power calibrating between
	/// validating and writing.
	/// </summary>
	public enum IMAPI_FORMAT2_DATA_WRITE_ACTION
	{
		IMAPI_FORMAT2_DATA_WRITE_ACTION_VALIDATING_MEDIA,
		IMAPI_FORMAT2_DATA_WRITE_ACTION_WRITING_DATA,
		IMAPI_FORMAT2_DATA_WRITE_ACTION_FINALIZATION,
		IMAPI_FORMAT2_DATA_WRITE_ACTION_COMPLETED,
	}

	public interface IDiscRecorder2
	{
		void InitializeDiscRecorder(string recorderUniqueId);
		void AcquireExclusiveAccess(bool force, string clientName);
		void EjectMedia();
		string VendorId { get; }
		string ProductId { get; }
		string ProductRevision { get; }
		object[] VolumePathNames { get; }
		object[] SupportedProfiles { get; }
		object[] CurrentProfiles { get; }
	}

	public interface MsftDiscRecorder2 : IDiscRecorder2
	{
	}

	public interface IDiscFormat2Data
	{
		IMAPI_FORMAT2_DATA_MEDIA_STATE CurrentMediaStatus { get; }
	}

	public interface IDiscFormat2DataEventArgs
	{
		int StartLba { get; }
		int LastWrittenLba { get; }
		int ElapsedTime { get; }
		int RemainingTime { get; }
		IMAPI_FORMAT2_DATA_WRITE_ACTION CurrentAction { get; }
	}

	public interface DDiscFormat2DataEvents
	{
		[DispId(0x200)]
		void Update(object @object, object progress);
	}

	public interface DDiscFormat2EraseEvents
	{
		[DispId(0x200)]
		void Update(object @object, int elapsedSeconds, int estimatedTotalSeconds);
	}

	public interface IConnectionPoint
	{
		void Advise(object pUnkSink, out uint pdwCookie);
		void Unadvise(uint dwCookie);
	}

	public interface IConnectionPointContainer
	{
		void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP);
	}

	/// <summary>COM's IStream: the vtable order of Windows, so native streams can be called.</summary>
	[ComImport, Guid("0000000C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IStream
	{
		void Read([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, int cb, out int pcbRead);
		void Write([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, int cb, out int pcbWritten);
		void Seek(long dlibMove, int dwOrigin, out long plibNewPosition);
		void SetSize(long libNewSize);
		void CopyTo(IStream pstm, long cb, out long pcbRead, out long pcbWritten);
		void Commit(int grfCommitFlags);
		void Revert();
		void LockRegion(long libOffset, long cb, int dwLockType);
		void UnlockRegion(long libOffset, long cb, int dwLockType);
		void Stat(out STATSTG pstatstg, int grfStatFlag);
	}
}

namespace IMAPI2FS
{
	[ComImport, Guid("0000000C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IStream : IMAPI2.IStream
	{
	}

	[ComImport, Guid("0000000C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface FsiStream : IStream
	{
	}

	[Flags]
	public enum FsiFileSystems
	{
		FsiFileSystemNone = 0,
		FsiFileSystemISO9660 = 1,
		FsiFileSystemJoliet = 2,
		FsiFileSystemUDF = 4,
	}

	public interface IFsiDirectoryItem
	{
		void AddTree(string sourceDirectory, bool includeBaseDirectory);
		void AddFile(string path, FsiStream fileData);
	}

	public interface IBootOptions
	{
		void AssignBootImage(FsiStream newVal);
	}

	public interface IFileSystemImage
	{
		FsiFileSystems FileSystemsToCreate { get; set; }
		string VolumeName { get; set; }
		IFsiDirectoryItem Root { get; }
		IBootOptions BootImageOptions { get; set; }
		object[] MultisessionInterfaces { get; set; }
		void ImportFileSystem();
		FileSystemImageResult CreateResultImage();
	}

	public interface IProgressItems : IEnumerable
	{
		ProgressItem ProgressItemFromBlock(uint block);
	}

	public interface DFileSystemImageEvents
	{
		[DispId(0x100)]
		void Update(object @object, string currentFile, int copiedSectors, int totalSectors);
	}

	public delegate void DFileSystemImageEvents_UpdateEventHandler(object @object, string currentFile, int copiedSectors, int totalSectors);
}
