/*
 * Builds the SOAP message for an ELN data request: Generate ignores both its arguments, fills a
 * getLNData element from the FssElnRequestInfo given to the constructor and wraps it with
 * FssSoapEnvelope.Create.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Helpers;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.ElnRequest
{
    /// <summary>
    /// Запрос данных ЭЛН (getLNData) по номеру листка и СНИЛС; тело подписывает страхователь.
    /// Содержимое файла не используется: запрос строится из сведений запроса.
    /// </summary>
    public class FssElnRequestSoapXmlGeneratorV2 : IFssSoapXmlGenerator
    {
        private const string ELN_NAMESPACE_V2 = "http://www.fss.ru/integration/types/eln/ins/v01";
        private readonly FssElnRequestInfo _elnRequestInfo;

        public FssElnRequestSoapXmlGeneratorV2(FssElnRequestInfo elnRequestInfo)
        {
            _elnRequestInfo = elnRequestInfo;
        }

        public string Generate(LocalSignRequestFileVm file, byte[] payload)
        {
            // FssRegNum is used twice, for the envelope's actor and Body Id and for regNum inside
            // the body; each field value goes through Element, which escapes it, while the
            // namespace constant is inserted as it stands.
            return FssSoapEnvelope.Create(_elnRequestInfo.FssRegNum,
                @"<v01:getLNData xmlns:v01=""" + ELN_NAMESPACE_V2 + @""">
            " + FssSoapEnvelope.Element("v01", "regNum", _elnRequestInfo.FssRegNum) + @"
            " + FssSoapEnvelope.Element("v01", "lnCode", _elnRequestInfo.LnNum) + @"
            " + FssSoapEnvelope.Element("v01", "snils", _elnRequestInfo.Snils) + @"
        </v01:getLNData>");
        }
    }
}
