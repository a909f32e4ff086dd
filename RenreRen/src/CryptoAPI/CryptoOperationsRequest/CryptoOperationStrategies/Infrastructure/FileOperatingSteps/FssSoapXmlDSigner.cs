using System;
using System.IO;
using System.Text;
using System.Xml;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    /// <summary>
    /// Операция присоединённого подписания SOAP-документа
    /// </summary>
    public class FssSoapXmlDSigner : AbstractFileOperation
    {
        private readonly IFssSoapXmlSigner _soapXmlSigner;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="FssSoapXmlDSigner"/>
        /// </summary>
        /// <param name="resultFileId">Id результирующего файла</param>
        /// <param name="soapXmlSigner">Обработчик подписи SOAP-документов</param>
        public FssSoapXmlDSigner(IFssSoapXmlSigner soapXmlSigner, Guid? resultFileId)
            : base(resultFileId)
        {
            _soapXmlSigner = soapXmlSigner;
        }

        /// <summary>
        /// Обработать SOAP-документ
        /// </summary>
        /// <param name="file">Модель файла</param>
        /// <param name="filePath">Путь к файлу</param>
        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            // Обработчик является условным
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            // The suffix is appended, for example x.soap becomes x.soap.sig.
            var outputPath = filePath + ".sig";
            var inputXmlString = File.ReadAllText(filePath);

            var soapDocument = new XmlDocument();
            soapDocument.LoadXml(inputXmlString);

            // присоединённая подпись SOAP-документа в формате XmlDSIG
            var modifiedSoap = _soapXmlSigner.SignSoapMessage(soapDocument, file);

            // Всегда записываем SOAP-документ в файл в кодировке UTF-8 без BOM
            using (var xmlWriter = new XmlTextWriter(outputPath, new UTF8Encoding(false)))
            {
                // XmlTextWriter adds no indentation by default. Whitespace added after signing
                // would change what was signed.
                modifiedSoap.WriteTo(xmlWriter);
            }

            base.Handle(file, outputPath);
        }

        /// <summary>
        /// Only the Sign flag decides; other requested operations do not matter here.
        /// </summary>
        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return !fileOperation.HasFlag(FileOperation.Sign);
        }
    }
}
