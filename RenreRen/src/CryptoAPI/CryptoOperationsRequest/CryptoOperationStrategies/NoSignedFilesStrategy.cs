/*
 * Runs only the base class's decryption chain on a file, whatever its operation flags say. The
 * Sign and Encrypt bits are never read, and the result list is just that chain's ResultFiles.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using System.Collections.Generic;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies
{
    public class NoSignedFilesStrategy : CryptoOperationStrategyBase
    {
        public NoSignedFilesStrategy(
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

            var fileDecrypter = GetDecrComposite(file, options);
            // Nothing is checked before Handle, so a file flagged only for Sign still goes through
            // decryption.
            fileDecrypter.Handle(file, "");
            fileResults.AddRange(fileDecrypter.ResultFiles);

            return fileResults;
        }
    }
}
