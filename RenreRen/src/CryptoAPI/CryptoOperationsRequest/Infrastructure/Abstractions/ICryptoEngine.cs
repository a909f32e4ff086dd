using System.Security.Cryptography.X509Certificates;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions
{
    /// <summary>
    /// Криптографические операции над файлами и данными.
    /// </summary>
    public interface ICryptoEngine
    {
        /// <summary>
        /// Сертификат по SKID в хранилище текущего пользователя или null.
        /// </summary>
        X509Certificate2 FindX509CertificateByHexSKID(string subjectKeyId, StoreName storeName);

        /// <summary>
        /// Подписывает файл (CMS) и возвращает путь к файлу подписи.
        /// </summary>
        string SignFile(string filePath, string subjectKeyId, bool detached);

        /// <summary>
        /// Подпись хэша файла в hex, в порядке байт CryptoAPI.
        /// </summary>
        string SignFileEx(string filePath, string subjectKeyId);

        /// <summary>
        /// Шифрует файл для получателей и возвращает путь к зашифрованному файлу.
        /// </summary>
        string EncryptFile(string filePath, string[] receiverSubjectKeyIds, string senderSubjectKeyId);

        /// <summary>
        /// Расшифровывает файл ключом пользователя и возвращает путь к результату.
        /// </summary>
        string DecryptFile(string filePath);

        /// <summary>
        /// Шифрует данные на сессионном ключе, зашифрованном для получателя.
        /// </summary>
        EncryptedDataInfo EncryptData(byte[] data, string receiverSubjectKeyId, string senderSubjectKeyId, StoreName receiverStoreName);

        /// <summary>
        /// Расшифровывает данные; бросает CryptoApiException, если это невозможно.
        /// </summary>
        byte[] DecryptData(string encryptedKey, string encryptedData, string subjectKeyId);
    }

    /// <summary>
    /// Зашифрованный сессионный ключ и данные в base64.
    /// </summary>
    public class EncryptedDataInfo
    {
        public string EncryptedKey { get; set; }
        public string EncryptedData { get; set; }
    }

    public interface IArchivator
    {
        /// <summary>
        /// Сжимает файл в zip рядом с ним и возвращает путь к архиву.
        /// </summary>
        string CompressFile(string filePath);

        /// <summary>
        /// Распаковывает архив и возвращает путь к извлеченному файлу.
        /// </summary>
        string Uncompress(string filePath);
    }

    public interface ICertificateProvider
    {
        void DownloadAndSetupCert(string subjectKeyId);
    }

    public interface ICloudFileProvider
    {
        /// <summary>
        /// Скачивает файл в папку и возвращает путь к нему.
        /// </summary>
        string DownloadFile(string url, string folderPath, string fileName, string traceId);
    }
}
