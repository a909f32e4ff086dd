using System.IO;
using System.Text;
using System.Xml;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    /// <summary>
    /// Операция развёртывания ответа ФСС из конверта SOAP
    /// </summary>
    /// <remarks>Развёртка SOAP XML необходима только для FssSend</remarks>
    public class FssSoapXmlUnwrapper : AbstractFileOperation
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="FssSoapXmlUnwrapper"/>
        /// </summary>
        /// <param name="localSignRequestFileVm">Схема задачи для MessageID, указанного при отправке файла</param>
        public FssSoapXmlUnwrapper(LocalSignRequestFileVm localSignRequestFileVm)
            : base(localSignRequestFileVm.ResultFileId)
        {
        }

        /// <summary>
        /// Обработать файл
        /// </summary>
        /// <param name="file">Модель файла</param>
        /// <param name="filePath">Путь к файлу</param>
        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            var outputPath = filePath + ".unwrapped";

            string soapDocument = File.ReadAllText(filePath);

            var soapXml = new XmlDocument();
            soapXml.LoadXml(soapDocument);

            // Body is matched by local name, so any SOAP namespace or prefix works. The first Body
            // in document order is taken.
            var soapBody = soapXml.SelectSingleNode("//*[local-name()='Body']");

            // The XML declaration is kept and no BOM is written.
            var settings = new XmlWriterSettings()
            {
                Encoding = new UTF8Encoding(false),
                OmitXmlDeclaration = false
            };

            using (var xmlWriter = XmlWriter.Create(outputPath, settings))
            {
                // Only the first child of Body is written; the envelope and any further children
                // are dropped. A missing or empty Body ends in a null reference here.
                soapBody.FirstChild.WriteTo(xmlWriter);
            }

            base.Handle(file, outputPath);
        }

        /// <summary>
        /// Never skipped.
        /// </summary>
        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return false;
        }
    }
}
