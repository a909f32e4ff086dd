using System;
using System.Runtime.InteropServices;
using IMAPI2;

namespace CreateCDCS
{
	public delegate void DDiscFormat2DataEventHelper_UpdateEventHandler(IDiscFormat2Data fmtData, IDiscFormat2DataEventArgs args);

	public class DDiscFormat2DataEventHelper
	{
		public event DDiscFormat2DataEventHelper_UpdateEventHandler Update;
		private uint m_dwCookie;
		private DDiscFormat2DataEvents_SinkHelper m_helper;
		private IMAPI2.IConnectionPoint m_cp;

		[ComVisible(true)]
		public class DDiscFormat2DataEvents_SinkHelper : DDiscFormat2DataEvents
		{
			public DDiscFormat2DataEventHelper_UpdateEventHandler m_UpdateDelegate;

			/// <summary>
			/// DISPID 0x200 must match the update method id of the event interface or calls never
			/// arrive. Both arguments come as plain objects and are converted to the interfaces
			/// they implement.
			/// </summary>
			[DispId(0x200)]
			public void Update([In, MarshalAs(UnmanagedType.IDispatch)] object @object, [In, MarshalAs(UnmanagedType.IDispatch)] object progress)
			{
				if (m_UpdateDelegate != null)
				{
					m_UpdateDelegate(ComUtils.ConvertTo<IDiscFormat2Data>(@object),
						ComUtils.ConvertTo<IDiscFormat2DataEventArgs>(progress));
				}
			}
		}

		/// <summary>
		/// Connects a sink to the write progress events of the data format object.
		/// </summary>
		/// <param name="format">The data format object that writes the media.</param>
		public DDiscFormat2DataEventHelper(MsftDiscFormat2DataClass format)
		{
			m_helper = new DDiscFormat2DataEvents_SinkHelper();
			m_helper.m_UpdateDelegate = new DDiscFormat2DataEventHelper_UpdateEventHandler(OnUpdate);
			Guid guid = typeof(DDiscFormat2DataEvents).GUID;
			((IMAPI2.IConnectionPointContainer)format).FindConnectionPoint(ref guid, out m_cp);
			m_cp.Advise(m_helper, out m_dwCookie);
		}

		/// <summary>
		/// Disconnects the sink when this helper is finalized, using the cookie returned when it
		/// was advised.
		/// </summary>
		~DDiscFormat2DataEventHelper()
		{
			m_cp.Unadvise(m_dwCookie);
		}

		private void OnUpdate(IDiscFormat2Data fmtData, IDiscFormat2DataEventArgs args)
		{
			if (Update != null)
			{
				Update(fmtData, args);
			}
		}
	}
}
