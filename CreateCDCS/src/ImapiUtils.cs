/*
 * Helpers for the IMAPI2 data-writing objects. One tests whether media is present by probing the
 * current media status. The other turns a drive profile value into a short display name. Both are
 * static and keep no state. Program uses them to decide whether to burn and to print recorder
 * details.
 */
using System;
using System.Security.Policy;
using System.Runtime.InteropServices;

namespace CreateCDCS
{
	public class ImapiUtils
	{
		/// <summary>
		/// CurrentMediaStatus is read only for its side effect: a throwing getter is how absence
		/// shows. Only a COMException with code 0xC0AA0202 yields false. A COMException with any
		/// other code is swallowed and the method returns true. Exceptions of other types reach the
		/// caller.
		/// </summary>
		public static bool IsMediaPresent(IMAPI2.IDiscFormat2Data data)
		{
			try
			{
				IMAPI2.IMAPI_FORMAT2_DATA_MEDIA_STATE state = data.CurrentMediaStatus;
			}
			catch (COMException e)
			{
				// The unchecked cast is needed because the literal is above int.MaxValue, while
				// ErrorCode is a signed int.
				if (e.ErrorCode == unchecked((int)0xC0AA0202))
					return false;
			}
			return true;
		}

		public static string ProfileToString(IMAPI2.IMAPI_PROFILE_TYPE profile)
		{

			// Each listed profile maps to a fixed label, and INVALID gets its own label rather
			// than the default. The order of the cases does not matter.
			switch (profile)
			{
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_AS_MO:
					return "Magneto-optical";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_BD_R_RANDOM_RECORDING:
					return "BD-R Random";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_BD_R_SEQUENTIAL:
					return "BD-R Sequential";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_BD_REWRITABLE:
					return "BD-RW";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_BD_ROM:
					return "BD-ROM";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_CD_RECORDABLE:
					return "CD-R";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_CD_REWRITABLE:
					return "CD-RW";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_CDROM:
					return "CD-ROM";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DDCD_RECORDABLE:
					return "DD CD-R";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DDCD_REWRITABLE:
					return "DD CD-RW";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DDCDROM:
					return "DD CD";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_DASH_R_DUAL_LAYER_JUMP:
					return "DVD-R DL Random";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_DASH_R_DUAL_SEQUENTIAL:
					return "DVD-R DL Sequential";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_DASH_RECORDABLE:
					return "DVD-R";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_DASH_REWRITABLE:
					return "DVD-RW";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_DASH_RW_SEQUENTIAL:
					return "DVD-RW Sequential";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_PLUS_R:
					return "DVD+R";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_PLUS_R_DUAL:
					return "DVD+R DL";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_PLUS_RW:
					return "DVD+RW";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_PLUS_RW_DUAL:
					return "DVD+RW DL";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVD_RAM:
					return "DVD-RAM";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_DVDROM:
					return "DVD";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_HD_DVD_RAM:
					return "HD DVD-RAM";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_HD_DVD_RECORDABLE:
					return "HD DVD-R";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_HD_DVD_ROM:
					return "HD DVD";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_INVALID:
					return "Invalid";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_MO_ERASABLE:
					return "MO Erasable";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_MO_WRITE_ONCE:
					return "MO Write Once";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_NON_REMOVABLE_DISK:
					return "Non-removable";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_NON_STANDARD:
					return "Non-standard";
				case IMAPI2.IMAPI_PROFILE_TYPE.IMAPI_PROFILE_TYPE_REMOVABLE_DISK:
					return "Removable";
				// Any value not listed above, such as a profile added to the enum later, is shown
				// as "Unknown".
				default:
					return "Unknown";
			}
		}
	}
}
