using System.IO;
using System.Linq;
using RenreRen.Common;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure
{
    /// <summary>
    /// Создает архиватор для стратегий.
    /// </summary>
    public class ArchivatorFactory
    {
        public IArchivator Create()
        {
            return new ZipArchivator();
        }

        /// <summary>
        /// Zip through ZipUtil: "a.xml" becomes "a.xml.zip" beside it; an archive is extracted into
        /// "&lt;archive&gt;.unzipped" and its first file is the result.
        /// </summary>
        private class ZipArchivator : IArchivator
        {
            public string CompressFile(string filePath)
            {
                var zipFilePath = filePath + ".zip";
                ZipUtil.CompressFile(filePath, zipFilePath);
                return zipFilePath;
            }

            public string Uncompress(string filePath)
            {
                var outputDirectory = filePath + ".unzipped";
                ZipUtil.Uncompress(filePath, outputDirectory);
                return Directory.GetFiles(outputDirectory, "*", SearchOption.AllDirectories).First();
            }
        }
    }
}
