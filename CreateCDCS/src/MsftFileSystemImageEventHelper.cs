/*
 * Subscribes to the Update events that a file system image raises through a COM connection point
 * and re-raises them as a .NET event. COM calls the nested sink, which forwards to OnUpdate, which
 * forwards to any Update subscribers. The constructor advises the sink and keeps the cookie, and
 * the finalizer uses that cookie to unadvise.
 */
using System.Runtime.InteropServices;
using IMAPI2;
using IMAPI2FS;

namespace CreateCDCS
{
	public class MsftFileSystemImageEventHelper
	{
		public event DFileSystemImageEvents_UpdateEventHandler Update;
		private uint m_dwCookie;
		private DFileSystemImageEvents_SinkHelper m_helper;
		private IMAPI2.IConnectionPoint m_cp;

		[ComVisible(true)]
		public class DFileSystemImageEvents_SinkHelper : DFileSystemImageEvents
		{
			public DFileSystemImageEvents_UpdateEventHandler m_UpdateDelegate;

			/// <summary>
			/// COM invokes an event sink by dispatch id, so 0x100 must match the id the source uses
			/// for Update.
			/// </summary>
			[DispId(0x100)]
			public void Update([In, MarshalAs(UnmanagedType.IDispatch)] object @object, [In, MarshalAs(UnmanagedType.BStr)] string currentFile, [In] int copiedSectors, [In] int totalSectors)
			{
				if (m_UpdateDelegate != null)
				{
					m_UpdateDelegate(@object, currentFile, copiedSectors, totalSectors);
				}
			}
		}

		/// <summary>
		/// Connects a sink to the file-added events of the file system image.
		/// </summary>
		/// <param name="image">The file system image that files are added to.</param>
		public MsftFileSystemImageEventHelper(MsftFileSystemImageClass image)
		{
			m_helper = new DFileSystemImageEvents_SinkHelper();
			m_helper.m_UpdateDelegate = new DFileSystemImageEvents_UpdateEventHandler(OnUpdate);
			System.Guid guid = typeof(DFileSystemImageEvents).GUID;
			((IMAPI2.IConnectionPointContainer)image).FindConnectionPoint(ref guid, out m_cp);
			m_cp.Advise(m_helper, out m_dwCookie);
		}

		~MsftFileSystemImageEventHelper()
		{
			// This runs on the finalizer thread when the object is collected, not at a fixed point
			// in the program.
			m_cp.Unadvise(m_dwCookie);
		}

		private void OnUpdate([In, MarshalAs(UnmanagedType.IDispatch)] object @object, [In, MarshalAs(UnmanagedType.BStr)] string currentFile, [In] int copiedSectors, [In] int totalSectors)
		{
			if (Update != null)
			{
				Update(@object, currentFile, copiedSectors, totalSectors);
			}
		}
	}
}
