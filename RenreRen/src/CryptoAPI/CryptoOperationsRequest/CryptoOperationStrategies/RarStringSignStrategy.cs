/*
 * Signs a file through a three-step chain: it checks the user's certificates, downloads the file,
 * then signs it with RarStringSigner using the user's key id. OperateFile always runs this chain,
 * ignoring the file's operation flags, and returns the head step's ResultFiles.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using System.Collections.Generic;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies
{
    public class RarStringSignStrategy : CryptoOperationStrategyBase
    {
        public RarStringSignStrategy(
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

            // There is no flag check here, so a file marked only for Decrypt is still signed, and
            // the base decryption chain is never used.
            var fileSigner = GetEncrComposite(file, options);
            fileSigner.Handle(file, string.Empty);
            fileResults.AddRange(fileSigner.ResultFiles);

            return fileResults;
        }

        protected override IFileOperation GetEncrComposite(
            LocalSignRequestFileVm file, 
            CryptoOperationOptions options
        )
        {
            var userChecker = new UserCertificatesChecker(CryptoEngine, options);
            var fileDownloader = new FileDownloader(CloudFileProvider, TraceId, TempFolder);
            // Unlike the XML signers in the other strategies, this step always receives the result
            // file id, since no encryption step follows it in this chain.
            var rarStringSigner = new RarStringSigner(CryptoEngine, options.SubjectKeyId, file.ResultFileId);

            userChecker.Then(fileDownloader).Then(rarStringSigner);

            return userChecker;
        }
    }
}
