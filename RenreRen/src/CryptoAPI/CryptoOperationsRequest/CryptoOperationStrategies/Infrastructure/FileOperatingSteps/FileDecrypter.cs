/*
 * Decrypts the current file through the crypto engine when the Decrypt flag is set and passes the
 * decrypted file's path to the next steps; otherwise it forwards the incoming path untouched.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public class FileDecrypter : AbstractFileOperation
    {
        private readonly ICryptoEngine _cryptoEngine;

        public FileDecrypter(ICryptoEngine cryptoEngine, LocalSignRequestFileVm localSignRequestFileVm) : base(localSignRequestFileVm.ResultFileId)
        {
            _cryptoEngine = cryptoEngine;
        }

        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            var decryptedFile = _cryptoEngine.DecryptFile(filePath);

            base.Handle(file, decryptedFile);
        }

        protected override bool NeedSkip(FileOperation fileOperation)
        {
            // Flags are combined bitwise: for Decrypt|Sign the mask keeps Decrypt, so the step
            // runs; for Sign alone it is skipped.
            return (fileOperation & FileOperation.Decrypt) != FileOperation.Decrypt;
        }
    }
}
