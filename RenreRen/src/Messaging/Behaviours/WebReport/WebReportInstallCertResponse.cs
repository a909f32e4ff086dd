/*
 * Response shape for a certificate installation: the message GUID and an error string.
 */
using System;

namespace RenreRen.Messaging.Behaviours.WebReport
{
	public class WebReportInstallCertResponse
	{
		#region Public Properties

		public Guid MessageGuid { get; set; }
		public string Error { get; set; }

		#endregion Public Properties
	}
}
