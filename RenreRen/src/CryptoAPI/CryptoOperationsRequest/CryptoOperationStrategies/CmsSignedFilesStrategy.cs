/*
 * Runs a file through the encryption/signing chain, the decryption chain, or both, chosen by the
 * file's operation flags. Neither chain builder is overridden, so the steps come entirely from
 * CryptoOperationStrategyBase. OperateFile builds each chain it needs, calls Handle on the chain's
 * head and collects that head's ResultFiles.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using System.Collections.Generic;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies
{
    public class CmsSignedFilesStrategy : CryptoOperationStrategyBase
    {
        public CmsSignedFilesStrategy(
            ICryptoEngine cryptoEngine, 
            IArchivator archivator, 
            ICertificateProvider certificateProvider,
            ICloudFileProvider cloudFileProvider,
            string traceId
        ) : base(cryptoEngine, archivator, certificateProvider, cloudFileProvider, traceId)
        { }

        public override IList<StorageFileModel> OperateFile(
            LocalSignRequestFileVm file, 
            CryptoOperationOptions options
        )
        {
            var fileResults = new List<StorageFileModel>();

            // Sign, Encrypt or both start the first chain. A file flagged Sign|Decrypt goes
            // through both chains, and its list holds the signing results first, then the
            // decryption results.
            if ((file.FileOperations & (FileOperation.Encrypt | FileOperation.Sign)) != 0)
            {
                var fileSigner = GetEncrComposite(file, options);
                fileSigner.Handle(file, string.Empty);
                fileResults.AddRange(fileSigner.ResultFiles);
            }

            if ((file.FileOperations & (FileOperation.Decrypt)) != 0)
            {
                var fileDecrypter = GetDecrComposite(file, options);
                fileDecrypter.Handle(file, string.Empty);
                fileResults.AddRange(fileDecrypter.ResultFiles);
            }

            return fileResults;
        }
    }
}
