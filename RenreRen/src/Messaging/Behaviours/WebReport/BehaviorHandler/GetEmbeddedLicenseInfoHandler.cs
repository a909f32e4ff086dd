/*
 * Reports embedded license details for the certificate named by SubjectKeyId, as gathered by
 * EmbeddedLicenseHelper.
 */
using RenreRen.CryptoAPI;
using RenreRen.Messaging.Behaviours.WebReport.Helpers;
using Newtonsoft.Json;
using System;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
    public class GetEmbeddedLicenseInfoHandler : BaseHandler
    {
        public override WebReportResponse Handle(string origin, WebReportMessage message)
        {
            try
            {
                var param = JsonConvert.DeserializeObject<GetEmbeddedLicenseInfoParams>(message.Data);

                var embLicInfo = EmbeddedLicenseHelper.GetEmbeddedLicenseInfo(param.SubjectKeyId);

                // Success is false whenever HasEmbeddedLicense is false or null, even without an
                // error. Because Data then carries a SubjectKeyId, WebReportBehaviour logs such a
                // reply at error level with its extra diagnostics.
                return new WebReportResponse
                {
                    Success = embLicInfo.HasEmbeddedLicense.GetValueOrDefault(),
                    Data = embLicInfo
                };
            }
            catch (Exception ex)
            {
                // Any exception in the block, deserialization included, becomes a failure with
                // ErrorCode -1.
                return new WebReportResponse
                {
                    Success = false,
                    Message = ex.Message,
                    Data = new
                    {
                        ErrorCode = -1,
                        ErrorString = ex.Message
                    }
                };
            }
        }
    }
}
