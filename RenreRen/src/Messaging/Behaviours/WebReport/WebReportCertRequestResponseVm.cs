/*
 * Response shape for a certificate request: the message GUID, the request text, its Skid and an
 * error string.
 */
using System;

namespace RenreRen.Messaging.Behaviours.WebReport
{
	public class WebReportCertRequestResponseVm
	{
		#region Public Properties

		public Guid MessageGuid { get; set; }
		public string CertRequest { get; set; }
		public string Skid { get; set; }
		public string Error { get; set; }

		#endregion Public Properties
	}
}
