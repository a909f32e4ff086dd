using System.IO;
using System.Text;
using System.Xml;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    /// <summary>
    /// Операция генерации SOAP-документа по входному файлу
    /// </summary>
    /// <remarks>Генерация SOAP XML необходима только для FssReceive</remarks>
    public class FssSoapXmlGenerator : AbstractFileOperation
    {
        private readonly IFssSoapXmlGenerator _soapXmlGenerator;
        private readonly string _tempFolder;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="FssSoapXmlGenerator"/>
        /// </summary>
        /// <param name="soapXmlGenerator">Обработчик формирования SOAP-документов</param>
        /// <param name="tempFolder">Путь к папке для сохранения результирующего файла</param>
        public FssSoapXmlGenerator(IFssSoapXmlGenerator soapXmlGenerator, string tempFolder)
            : base(null)
        {
            _soapXmlGenerator = soapXmlGenerator;
            _tempFolder = tempFolder;
        }

        /// <summary>
        /// Обработать SOAP-документ
        /// </summary>
        /// <param name="file">Модель файла</param>
        /// <param name="filePath">Путь к файлу</param>
        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            // Обработчик является условным
            if (_soapXmlGenerator == null)
            {
                // Without a generator the step passes the path on unchanged.
                base.Handle(file, filePath);
                return;
            }

            // путь к файлу
            var basePath = !string.IsNullOrWhiteSpace(filePath)
                               ? filePath
                               : Path.Combine(_tempFolder, file.FileName ?? "file");
            // With no input path, the name is built from the temp folder and the file name, or
            // "file" when that is null. For example, temp\report.xml becomes temp\report.xml.soap.
            var outputPath = basePath + ".soap";

            // Всегда сразу записываем SOAP-документ в файл в нужной кодировке для последующей подписи XmlDSIG
            string soapDocument = GenerateSoap(file, basePath);
            // UTF8Encoding(false) writes no BOM. WriteRaw writes the string without escaping or
            // reformatting, so the file holds exactly what the generator returned.
            using (var xmlWriter = new XmlTextWriter(outputPath, new UTF8Encoding(false)))
            {
                xmlWriter.WriteRaw(soapDocument);
            }

            base.Handle(file, outputPath);
        }

        /// <summary>
        /// Never skipped; the only pass-through case is a missing generator.
        /// </summary>
        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return false;
        }

        /// <summary>
        /// Сгенерировать SOAP-документ
        /// </summary>
        /// <param name="file">Модель файла</param>
        /// <param name="filePath">Путь к файлу</param>
        private string GenerateSoap(LocalSignRequestFileVm file, string filePath)
        {
            // A path with no file, as with the temp-folder fallback, gives the generator null
            // instead of throwing.
            var rawResponse = File.Exists(filePath) ? File.ReadAllBytes(filePath) : null;

            return _soapXmlGenerator.Generate(file, rawResponse);
        }
    }
}
