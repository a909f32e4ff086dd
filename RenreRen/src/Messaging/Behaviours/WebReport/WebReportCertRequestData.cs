/*
 * Certificate request payload, plus the ResultUrl inherited from WebReportBaseAsyncRequest.
 */
using RenreRen.CryptoAPI;

namespace RenreRen.Messaging.Behaviours.WebReport
{
    public class WebReportCertRequestData : WebReportBaseAsyncRequest
    {
        public CertRequestData CertRequestData { get; set; }
    }
}
