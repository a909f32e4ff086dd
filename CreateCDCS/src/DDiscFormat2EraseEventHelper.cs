using System;
using System.Runtime.InteropServices;
using IMAPI2;

namespace CreateCDCS
{
	public delegate void DDiscFormat2EraseEventHelper_UpdateEventHandler([In, MarshalAs(UnmanagedType.IDispatch)] object @object, int elapsedSeconds, int estimatedTotalSeconds);

	public class DDiscFormat2EraseEventHelper
	{
		public event DDiscFormat2EraseEventHelper_UpdateEventHandler Update;
		private uint m_dwCookie;
		private DDiscFormat2EraseEvents_SinkHelper m_helper;
		private IMAPI2.IConnectionPoint m_cp;

		[ComVisible(true)]
		public class DDiscFormat2EraseEvents_SinkHelper : DDiscFormat2EraseEvents
		{
			public DDiscFormat2EraseEventHelper_UpdateEventHandler m_UpdateDelegate;

			/// <summary>
			/// DISPID 0x200 must match the update method id of the event interface or calls never
			/// arrive.
			/// </summary>
			[DispId(0x200)]
			public void Update([In, MarshalAs(UnmanagedType.IDispatch)] object @object, int elapsedSeconds, int estimatedTotalSeconds)
			{
				if (m_UpdateDelegate != null)
				{
					m_UpdateDelegate(@object, elapsedSeconds, estimatedTotalSeconds);
				}
			}
		}

		/// <summary>
		/// Connects a sink to the erase object's progress events.
		/// </summary>
		/// <param name="erase">The erase object whose progress is reported.</param>
		public DDiscFormat2EraseEventHelper(MsftDiscFormat2EraseClass erase)
		{
			m_helper = new DDiscFormat2EraseEvents_SinkHelper();
			m_helper.m_UpdateDelegate = new DDiscFormat2EraseEventHelper_UpdateEventHandler(OnUpdate);
			Guid guid = typeof(DDiscFormat2EraseEvents).GUID;
			((IMAPI2.IConnectionPointContainer)erase).FindConnectionPoint(ref guid, out m_cp);
			m_cp.Advise(m_helper, out m_dwCookie);
		}

		/// <summary>
		/// Disconnects the sink when this helper is finalized, using the cookie returned when it
		/// was advised.
		/// </summary>
		~DDiscFormat2EraseEventHelper()
		{
			m_cp.Unadvise(m_dwCookie);
		}

		private void OnUpdate([In, MarshalAs(UnmanagedType.IDispatch)] object @object, int elapsedSeconds, int estimatedTotalSeconds)
		{
			if (Update != null)
			{
				Update(@object, elapsedSeconds, estimatedTotalSeconds);
			}
		}
	}
}
