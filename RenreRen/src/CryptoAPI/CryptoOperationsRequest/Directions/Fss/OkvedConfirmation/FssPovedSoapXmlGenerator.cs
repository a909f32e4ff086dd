using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Helpers;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.OkvedConfirmation
{
    /// <summary>
    /// Подтверждение основного вида деятельности: документ из файла вкладывается в тело запроса
    /// вместе со сведениями из дополнительных данных файла (FssPovedInfo).
    /// </summary>
    public class FssPovedSoapXmlGenerator : IFssSoapXmlGenerator
    {
        private const string POVED_NAMESPACE = "http://www.fss.ru/integration/types/okved/v01";

        public string Generate(LocalSignRequestFileVm file, byte[] payload)
        {
            var povedInfo = FssAdditionalInfoBase.Read<FssPovedInfo>(file.AdditionalData);
            // Объявление XML удаляется, чтобы документ можно было вложить в тело.
            var document = XmlHelper.Load(payload).RemoveDeclaration();

            return FssSoapEnvelope.Create(povedInfo.FssRegNum,
                @"<pov:sendOkvedConfirmation xmlns:pov=""" + POVED_NAMESPACE + @""">
            " + FssSoapEnvelope.Element("pov", "regNum", povedInfo.FssRegNum) + @"
            " + FssSoapEnvelope.Element("pov", "abonentId", povedInfo.ProductGuid) + @"
            <pov:document>" + document.OuterXml + @"</pov:document>
        </pov:sendOkvedConfirmation>");
        }
    }
}
