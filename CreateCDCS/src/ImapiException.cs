/*
 * Wraps a COMException and keeps its HRESULT, so that Message can turn that code into readable
 * text through the kernel32 message lookup, falling back to the original exception text.
 * GetBaseException hands back the wrapped COMException itself.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CreateCDCS
{
	public class ImapiException : Exception
	{
		[DllImportAttribute("kernel32", EntryPoint = "FormatMessage", CharSet = CharSet.Unicode)]
		public static extern int FormatMessage(int flags, IntPtr source,
			int messageId, int languageId, StringBuilder buffer, int size, IntPtr arguments);

		[DllImportAttribute("kernel32", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
		public static extern IntPtr GetModuleHandle(string moduleName);

		private int hr;
		private COMException cex;

		public int Hr
		{
			get
			{
				return hr;
			}
		}

		public ImapiException(COMException ex) : base(ex.Message, ex)
		{
			cex = ex;
			// The HRESULT is kept as a field because each read of Message formats it again.
			hr = Marshal.GetHRForException(ex);
		}

		public override Exception GetBaseException()
		{
			return cex;
		}

		public override string Message
		{
			get
			{
				// Its capacity of 1024 is passed as the size limit to every FormatMessage call.
				StringBuilder message = new StringBuilder(1024);
				// FORMAT_MESSAGE_FROM_HMODULE looks the HRESULT up in the imapi2 message table
				// first, then in imapi2fs; FORMAT_MESSAGE_FROM_SYSTEM is the last resort before
				// the plain exception text.
				if (FormatMessage(0x800, GetModuleHandle("imapi2"), hr, 0, message, message.Capacity, IntPtr.Zero) > 0)
					return message.ToString();
				// FormatMessage returns zero when no text is found, so each failed lookup falls
				// through to the next source.
				if (FormatMessage(0x800, GetModuleHandle("imapi2fs"), hr, 0, message, message.Capacity, IntPtr.Zero) > 0)
					return message.ToString();
				if (FormatMessage(0x1000, IntPtr.Zero, hr, 0, message, message.Capacity, IntPtr.Zero) > 0)
					return message.ToString();
				return base.Message;
			}
		}
	}
}
