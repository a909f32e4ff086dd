/*
 * Base type for request payloads that carry a ResultUrl, shared by the certificate request and
 * install types.
 */
namespace RenreRen.Messaging.Behaviours.WebReport
{
    public abstract class WebReportBaseAsyncRequest
    {
        public string ResultUrl { get; set; }
    }
}
