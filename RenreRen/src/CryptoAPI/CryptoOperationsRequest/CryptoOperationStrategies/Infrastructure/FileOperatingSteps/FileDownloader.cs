/*
 * Starts a chain by fetching the file at FileUrl into the temp folder under the request's file
 * name. The path passed in is ignored, and the downloaded path is what the following steps
 * receive.
 */
using System;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public class FileDownloader : AbstractFileOperation
    {
        private readonly ICloudFileProvider _cloudFileProvider;
        private readonly string _traceId;
        private readonly string _tempFolderPath;

        /// <summary>
        /// No result id reaches the base, so as a leaf this step records no result file; a null
        /// temp folder fails at construction.
        /// </summary>
        public FileDownloader(ICloudFileProvider cloudFileProvider, string traceId, string tempFolderPath)
        {
            _cloudFileProvider = cloudFileProvider;
            _traceId = traceId;
            _tempFolderPath = tempFolderPath ?? throw new ArgumentNullException(nameof(tempFolderPath));
        }

        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            // With no URL the next steps get a null path.
            if (string.IsNullOrEmpty(file.FileUrl))
            {
                base.Handle(file, null);
                return;
            }

            var downloadedFile = _cloudFileProvider.DownloadFile(file.FileUrl, _tempFolderPath, file.FileName, _traceId);

            base.Handle(file, downloadedFile);
        }

        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return false;
        }
    }
}
