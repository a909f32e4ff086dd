/*
 * Opens a file as a read-only COM stream through the shell API, and converts a COM object to
 * another interface type by passing its IUnknown pointer through the marshaller.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using IMAPI2FS;

namespace CreateCDCS
{
	internal class ComUtils
	{
		public ComUtils()
		{
		}

		[DllImport("shlwapi", SetLastError = false, ExactSpelling = true,
			CharSet = CharSet.Unicode)]
		private static extern int SHCreateStreamOnFile(
			[MarshalAs(UnmanagedType.LPWStr)] string pszFile, STGM grfMode,
			[MarshalAs(UnmanagedType.Interface)] out IMAPI2FS.IStream ppstm);

		public static T ConvertTo<T>(object from)
		{
			return (T)Marshal.GetObjectForIUnknown(Marshal.GetIUnknownForObject(from));
		}

		public static IMAPI2FS.IStream CreateStreamOnFile(string filePath)
		{
			IMAPI2FS.IStream retVal;
			int hr = SHCreateStreamOnFile(filePath, STGM.READ, out retVal);
			// Any nonzero HRESULT becomes a COMException that carries the file path and that code.
			if (hr != 0)
				throw new COMException("Unable to open " + filePath, hr);
			return retVal;
		}
	}
}
