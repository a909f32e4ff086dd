using System;
using System.Collections.Generic;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Enums;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Models
{
    /// <summary>
    /// Запрос криптографических операций над файлами от веб-страницы.
    /// </summary>
    public class LocalSignRequestVm
    {
        /// <summary>
        /// SKID сертификата пользователя.
        /// </summary>
        public string SubjectKeyId { get; set; }

        /// <summary>
        /// Адрес, на который выгружается результат.
        /// </summary>
        public string ResultUrl { get; set; }

        /// <summary>
        /// Вернуть результат и в ответе по WebSocket.
        /// </summary>
        public bool ReturnResultToWebSocket { get; set; }

        /// <summary>
        /// Проверять сертификат пользователя перед операциями.
        /// </summary>
        public bool VerifyCertificate { get; set; }

        public List<LocalSignRequestFileVm> Files { get; set; } = new List<LocalSignRequestFileVm>();
    }

    /// <summary>
    /// Файл запроса и операции над ним.
    /// </summary>
    public class LocalSignRequestFileVm
    {
        public FileOperation FileOperations { get; set; }
        public SignFormat SignFormat { get; set; }

        /// <summary>
        /// Идентификатор, под которым сохраняется результат.
        /// </summary>
        public Guid? ResultFileId { get; set; }

        public List<string> ReceiverSubjectKeyIds { get; set; }
        public string FileUrl { get; set; }
        public string FileName { get; set; }
        public List<LocalSignRequestSignVm> Signes { get; set; } = new List<LocalSignRequestSignVm>();

        /// <summary>
        /// Дополнительные данные направления (JSON), например сведения для ФСС.
        /// </summary>
        public object AdditionalData { get; set; }
    }

    /// <summary>
    /// Подпись, которую нужно поставить под файлом.
    /// </summary>
    public class LocalSignRequestSignVm
    {
        public string SubjectKeyId { get; set; }
        public bool IsDetached { get; set; }

        /// <summary>
        /// Идентификатор результата для открепленной подписи.
        /// </summary>
        public Guid? SignFileId { get; set; }
    }

    /// <summary>
    /// Результирующий файл.
    /// </summary>
    public class StorageFileModel
    {
        public Guid IncomingFileId { get; set; }
        public byte[] Content { get; set; }
    }

    /// <summary>
    /// Результат запроса: файлы или ошибка.
    /// </summary>
    public class LocalSignResultPackageVm
    {
        public string Error { get; set; }
        public List<StorageFileModel> Files { get; set; } = new List<StorageFileModel>();
    }
}
