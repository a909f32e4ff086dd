/*
 * Signs, compresses and encrypts a file through its own chain, and decrypts through the base
 * class's chain, choosing between them by the file's operation flags. The signing chain checks the
 * user's certificates and installs recipient certificates for the file's SignFormat. It then
 * downloads the file, applies an enveloped XML signature with the user's key id, archives the
 * result and encrypts it. OperateFile calls Handle on each chain's head and concatenates their
 * ResultFiles.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using System.Collections.Generic;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies
{
    public sealed class Pfr2SignedFilesStrategy : CryptoOperationStrategyBase
    {
        public Pfr2SignedFilesStrategy(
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

            // The same six-step chain is built for Sign, Encrypt or both.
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
            var fileCompressor = new FileCompressor(Archivator, file);
            var fileEncrypter = new FileEncrypter(CryptoEngine, file, options.SubjectKeyId);

            // Steps run in the order they are linked: the signature is applied before archiving,
            // and encryption comes last. The head step is returned, so the caller starts from the
            // certificate check.
            userChecker
                .Then(recpInstaller)
                .Then(fileDownloader)
                .Then(xmlDSigEnvelopedSigner)
                .Then(fileCompressor)
                .Then(fileEncrypter);

            return userChecker;
        }
    }
}
