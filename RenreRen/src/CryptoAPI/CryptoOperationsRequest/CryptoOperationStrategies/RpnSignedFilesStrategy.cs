/*
 * Signs and encrypts a file through one chain that always runs, whatever the file's operation
 * flags. The chain checks the user's certificates and installs recipient certificates for the
 * file's SignFormat. It then downloads the file, applies an enveloped XML signature with the
 * user's key id and encrypts with the same key id. Unlike the Pfr2 strategy, this chain has no
 * compression step.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using System.Collections.Generic;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies
{
    public class RpnSignedFilesStrategy : CryptoOperationStrategyBase
    {
        public RpnSignedFilesStrategy(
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

            // Decrypt is never read, so this strategy never uses the base decryption chain.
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
            var recpInstaller = new RecipientCertificatesInstaller(
                CryptoEngine, 
                CertificateProvider, 
                file.SignFormat);
            var fileDownloader = new FileDownloader(CloudFileProvider, TraceId, TempFolder);
            var xmlDSigEnvelopedSigner = new GostXmlDSigEnvelopedSigner(
                CryptoEngine,
                options.SubjectKeyId,
                !file.FileOperations.HasFlag(FileOperation.Encrypt) ? file.ResultFileId : null);
            var fileEncrypter = new FileEncrypter(CryptoEngine, file, options.SubjectKeyId);

            userChecker.Then(recpInstaller).Then(fileDownloader).Then(xmlDSigEnvelopedSigner).Then(fileEncrypter);

            return userChecker;
        }
    }
}
