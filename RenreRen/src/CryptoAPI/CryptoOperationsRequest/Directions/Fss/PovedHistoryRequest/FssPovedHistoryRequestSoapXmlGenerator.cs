/*
 * Builds the SOAP envelope text for an FSS request for the history of main-activity confirmations.
 * It reads the request details from the file's additional data. It then places one
 * getOkvedConfirmationHistory element in the envelope body. The envelope is keyed by the same
 * registration number that also appears inside the body.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Helpers;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.PovedHistoryRequest
{
    /// <summary>
    /// Запрос истории подтверждений основного вида деятельности. Тело строится только из сведений
    /// дополнительных данных файла (FssPovedHistoryRequestInfo).
    /// </summary>
    public class FssPovedHistoryRequestSoapXmlGenerator : IFssSoapXmlGenerator
    {
        /// <summary>
        /// Bound to the "pov" prefix that every body element uses.
        /// </summary>
        private const string POVED_NAMESPACE = "http://www.fss.ru/integration/types/okved/v01";

        public string Generate(LocalSignRequestFileVm file, byte[] payload)
        {
            // The JSON in AdditionalData has to carry every field used below; the body is built
            // from these fields alone.
            var requestInfo = FssAdditionalInfoBase.Read<FssPovedHistoryRequestInfo>(file.AdditionalData);

            // The child elements keep a fixed order: requestId, regNum, abonentId (taken from
            // ProductGuid), software, softwareVersion, specVersion. The body string is passed on
            // with the line breaks and indentation of the literal.
            return FssSoapEnvelope.Create(requestInfo.FssRegNum,
                @"<pov:getOkvedConfirmationHistory xmlns:pov=""" + POVED_NAMESPACE + @""">
            " + FssSoapEnvelope.Element("pov", "requestId", requestInfo.RequestId) + @"
            " + FssSoapEnvelope.Element("pov", "regNum", requestInfo.FssRegNum) + @"
            " + FssSoapEnvelope.Element("pov", "abonentId", requestInfo.ProductGuid) + @"
            " + FssSoapEnvelope.Element("pov", "software", requestInfo.Software) + @"
            " + FssSoapEnvelope.Element("pov", "softwareVersion", requestInfo.SoftwareVersion) + @"
            " + FssSoapEnvelope.Element("pov", "specVersion", requestInfo.SpecVersion) + @"
        </pov:getOkvedConfirmationHistory>");
        }
    }
}
