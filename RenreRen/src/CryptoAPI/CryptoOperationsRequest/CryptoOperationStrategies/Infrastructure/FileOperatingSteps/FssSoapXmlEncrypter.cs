using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    /// <summary>
    /// Операция шифрации SOAP-документа
    /// </summary>
    /// <remarks>Подходит для FssSend, FssReceive и когда нет необходимости дополнительного кодирования в BASE64</remarks>
    public sealed class FssSoapXmlEncrypter : AbstractFileOperation
    {
        private readonly IFssSoapEncrypter _soapEncrypter;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="FssSoapXmlEncrypter"/>
        /// </summary>
        /// <param name="soapEncrypter">Обработчик шифрования SOAP-документов</param>
        /// <param name="localSignRequestFileVm">Схема задачи</param>
        public FssSoapXmlEncrypter(IFssSoapEncrypter soapEncrypter, LocalSignRequestFileVm localSignRequestFileVm)
            : base(localSignRequestFileVm.ResultFileId)
        {
            _soapEncrypter = soapEncrypter;

            // The check runs at construction. When Encrypt is requested, at least one non-blank
            // receiver key id is required, so the chain fails before any step runs.
            if (!NeedSkip(localSignRequestFileVm.FileOperations))
            {
                if (localSignRequestFileVm.ReceiverSubjectKeyIds == null || localSignRequestFileVm.ReceiverSubjectKeyIds.All(string.IsNullOrWhiteSpace))
                    throw new ArgumentException("Для шифрования файла необходимо указать идентификаторы сертификатов получателей.", nameof(localSignRequestFileVm.ReceiverSubjectKeyIds));
            }
        }

        /// <summary>
        /// Обработать SOAP-документ
        /// </summary>
        /// <param name="file">Модель файла</param>
        /// <param name="filePath">Путь к файлу</param>
        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            // Runs only when Encrypt is requested; otherwise the path is passed on unchanged.
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            // The suffix is appended, for example x.soap.sig becomes x.soap.sig.enc.
            var outputPath = filePath + ".enc";
            var inputXmlString = File.ReadAllText(filePath);

            // Шифрует SOAP-документ по всему его телу
            var soapDocument = new XmlDocument();
            soapDocument.LoadXml(inputXmlString);

            var encryptedSoap = _soapEncrypter.EncryptSoapMessage(soapDocument, file);

            // Всегда записываем SOAP-документ в файл в кодировке UTF-8 без BOM
            using (var xmlWriter = new XmlTextWriter(outputPath, new UTF8Encoding(false)))
            {
                // Written without indentation, so the encrypted document reaches the file as the
                // encrypter built it.
                encryptedSoap.WriteTo(xmlWriter);
            }

            base.Handle(file, outputPath);
        }

        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return !fileOperation.HasFlag(FileOperation.Encrypt);
        }
    }
}
