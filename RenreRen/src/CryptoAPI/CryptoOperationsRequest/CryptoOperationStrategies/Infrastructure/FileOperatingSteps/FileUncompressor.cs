/*
 * Unpacks the current file through the archivator when the Uncompress flag is set and hands the
 * resulting path to the next steps; without the flag the incoming path passes through.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public class FileUncompressor : AbstractFileOperation
    {
        private readonly IArchivator _archivator;

        public FileUncompressor(IArchivator archivator, LocalSignRequestFileVm localSignRequestFileVm) : base(localSignRequestFileVm.ResultFileId)
        {
            _archivator = archivator;
        }

        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            // The returned path replaces the incoming one for every later step, and it is the file
            // recorded when this step is a leaf with a result id.
            var uncompressedFile = _archivator.Uncompress(filePath);

            base.Handle(file, uncompressedFile);
        }

        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return (fileOperation & FileOperation.Uncompress) != FileOperation.Uncompress;
        }
    }
}
