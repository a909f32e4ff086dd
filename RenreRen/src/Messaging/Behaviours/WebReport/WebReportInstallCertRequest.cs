/*
 * Install-certificate payload with recipient data, plus the ResultUrl inherited from
 * WebReportBaseAsyncRequest.
 */
using RenreRen.CryptoAPI;

namespace RenreRen.Messaging.Behaviours.WebReport
{
    public class WebReportInstallCertRequest : WebReportBaseAsyncRequest
    {
        public InstallCertData InstallCertData { get; set; }
		public RecipientsData RecipientsData { get; set; }
    }
}
