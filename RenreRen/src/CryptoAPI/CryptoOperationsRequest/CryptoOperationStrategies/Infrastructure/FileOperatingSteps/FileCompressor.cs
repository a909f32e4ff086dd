/*
 * Compresses the current file when the Compress flag is set, making sure the archived file carries
 * the request's file name, and passes the archive path on. Without the flag the incoming path
 * passes through unchanged.
 */
using System.IO;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public class FileCompressor : AbstractFileOperation
    {
        private readonly IArchivator _archivator;
        private readonly string _zipEntryName;

        public FileCompressor(IArchivator archivator, LocalSignRequestFileVm localSignRequestFileVm) : base(localSignRequestFileVm.ResultFileId)
        {
            _archivator = archivator;
            _zipEntryName = localSignRequestFileVm.FileName;
        }

        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            var originalFilePath = filePath;
            // Earlier steps may have renamed the file, for example a.xml.signed when FileName is
            // a.xml. In that case it is copied as a.xml into a zip subfolder so the archive is
            // built from that name. File.Copy does not overwrite, so an existing file of that name
            // there makes it throw.
            if (Path.GetFileName(filePath) != _zipEntryName)
            {
                var zipTempFolderPath = Path.Combine(Path.GetDirectoryName(filePath), "zip");
                Directory.CreateDirectory(zipTempFolderPath);
                originalFilePath = Path.Combine(zipTempFolderPath, _zipEntryName);
                File.Copy(filePath, originalFilePath);
            }

            var archivedFilePath = _archivator.CompressFile(originalFilePath);

            base.Handle(file, archivedFilePath);
        }

        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return (fileOperation & FileOperation.Compress) != FileOperation.Compress;
        }
    }
}
