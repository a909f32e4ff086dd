using System.IO;
using System.Text;
using System.Xml;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    /// <summary>
    /// Операция расшифровки SOAP-документа
    /// </summary>
    /// <remarks>Подходит для FssSend, FssReceive и когда нет необходиомсти дополнительного кодирования в BASE64</remarks>
    public sealed class FssSoapXmlDecrypter : AbstractFileOperation
    {
        private readonly IFssSoapDecrypter _soapDecrypter;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="FssSoapXmlDecrypter"/>
        /// </summary>
        /// <param name="soapDecrypter">Обработчик шифрования SOAP-документов</param>
        public FssSoapXmlDecrypter(IFssSoapDecrypter soapDecrypter)
            : base(null)
        {
            _soapDecrypter = soapDecrypter;
        }

        /// <summary>
        /// Обработать SOAP-документ
        /// </summary>
        /// <param name="file">Модель файла</param>
        /// <param name="filePath">Путь к файлу</param>
        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            // Runs only when Decrypt is requested; otherwise the path is passed on unchanged.
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            // The suffix is appended, for example x.enc becomes x.enc.decrypted.
            var outputPath = filePath + ".decrypted";
            var inputXmlString = File.ReadAllText(filePath);

            // Дешифрует входной SOAP-документ
            var soapDocument = new XmlDocument();
            soapDocument.LoadXml(inputXmlString);

            // The decrypter returns bytes, which are read back as UTF-8 text below.
            byte[] decryptedSoap = _soapDecrypter.DecryptSoapMessage(soapDocument, file);

            // Всегда записываем SOAP-документ в файл в кодировке UTF-8 без BOM
            using (var xmlWriter = new XmlTextWriter(outputPath, new UTF8Encoding(false)))
            {
                // WriteRaw writes the decrypted text as it is, without escaping or reformatting.
                xmlWriter.WriteRaw(Encoding.UTF8.GetString(decryptedSoap));
            }

            base.Handle(file, outputPath);
        }

        /// <summary>
        /// Only the Decrypt flag decides; other requested operations do not matter here.
        /// </summary>
        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return !fileOperation.HasFlag(FileOperation.Decrypt);
        }
    }
}
