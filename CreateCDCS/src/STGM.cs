using System;

namespace CreateCDCS
{
	/// <summary>
	/// Storage mode flags for SHCreateStreamOnFile: one access mode, one sharing mode and the
	/// creation flag combined.
	/// </summary>
	[Flags]
	public enum STGM
	{
		READ = 0x0,
		WRITE = 0x1,
		READWRITE = 0x2,
		SHARE_EXCLUSIVE = 0x10,
		SHARE_DENY_WRITE = 0x20,
		SHARE_DENY_READ = 0x30,
		SHARE_DENY_NONE = 0x40,
		CREATE = 0x1000,
	}
}
