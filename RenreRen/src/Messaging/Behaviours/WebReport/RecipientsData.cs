/*
 * Carries a list of GUIDs and a request URL, and travels inside WebReportInstallCertRequest.
 */
using System;
using System.Collections.Generic;

namespace RenreRen.Messaging.Behaviours.WebReport
{
	public class RecipientsData
	{
		#region Public Properties

		public List<Guid> Guids { get; set; }
		public string RequestUrl { get; set; }

		#endregion Public Properties
	}
}
