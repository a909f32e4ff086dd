using System.IO;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure
{
    /// <summary>
    /// Файлы облачного хранилища сайта: скачивание исходных файлов и выгрузка результатов.
    /// </summary>
    public class AO5FileProvider : ICloudFileProvider
    {
        /// <summary>
        /// The file keeps its request name inside the folder, or "file" when it has none.
        /// </summary>
        public string DownloadFile(string url, string folderPath, string fileName, string traceId)
        {
            var filePath = Path.Combine(folderPath, fileName ?? "file");
            HttpClient.HttpClient.DownloadFile(url, filePath);
            return filePath;
        }

        public void UploadJsonData(string url, object data, string traceId)
        {
            HttpClient.HttpClient.UploadJsonData(url, data, traceId);
        }
    }
}
