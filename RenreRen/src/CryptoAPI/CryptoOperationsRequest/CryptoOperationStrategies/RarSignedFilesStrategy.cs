/*
 * Strategy for requests that carry exactly one signature. OperateFile builds the encryption
 * composite, runs it starting from an empty path, and returns the ResultFiles reported by the head
 * step. Without the Encrypt flag, the chain checks certificates, installs recipient certificates,
 * downloads and signs. With it, the signed file then passes through a RarFileWrapper given
 * FileOperation.Sign, compression, encryption, and a second RarFileWrapper that carries
 * ResultFileId.
 */
using System.Collections.Generic;
using System.Linq;
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies
{
    public class RarSignedFilesStrategy : CryptoOperationStrategyBase
    {
        public RarSignedFilesStrategy(
            ICryptoEngine cryptoEngine,
            IArchivator archivator,
            ICertificateProvider certificateProvider,
            ICloudFileProvider cloudFileProvider,
            string traceId)
            : base(
                  cryptoEngine,
                  archivator,
                  certificateProvider,
                  cloudFileProvider,
                  traceId)
        {
        }

        public override IList<StorageFileModel> OperateFile(LocalSignRequestFileVm file, CryptoOperationOptions options)
        {
            var resultFiles = new List<StorageFileModel>();

            var encrComposite = GetEncrComposite(file, options);
            // An empty path is passed, so the head step starts without a local file.
            encrComposite.Handle(file, string.Empty);

            resultFiles.AddRange(encrComposite.ResultFiles);

            return resultFiles;
        }

        protected override IFileOperation GetEncrComposite(LocalSignRequestFileVm file, CryptoOperationOptions options)
        {
            var userCertsChecker = new UserCertificatesChecker(CryptoEngine, options);
            var receiverCertsInstaller = new RecipientCertificatesInstaller(CryptoEngine, CertificateProvider, file.SignFormat);
            var fileDownloader = new FileDownloader(CloudFileProvider, TraceId, TempFolder);
            bool packInRarFile = !file.FileOperations.HasFlag(FileOperation.Encrypt);

            // Single throws when Signes is empty or holds more than one entry, so such requests
            // fail here.
            var signer = file.Signes.Single();

            var signResultFileId = signer.SignFileId;
            // Example: an attached signature with Sign only writes to ResultFileId. A detached
            // signature, or any signature with Encrypt set, writes to SignFileId.
            if (!signer.IsDetached && packInRarFile)
            {
                signResultFileId = file.ResultFileId;
            }
            var fileSigner = new FileSigner(CryptoEngine, signer, signResultFileId); 

            // Returning here means the wrappers, compressor and encrypter below are never built
            // for sign-only requests.
            if (packInRarFile)
            {
                userCertsChecker
                    .Then(receiverCertsInstaller)
                    .Then(fileDownloader)
                    .Then(fileSigner);

                return userCertsChecker;
            }

            // Only the final wrapper receives ResultFileId; this first wrapper gets null.
            var rarFileWrapper = new RarFileWrapper(FileOperation.Sign, null);
            var fileCompressor = new FileCompressor(Archivator, file);
            var fileEncrypter = new FileEncrypter(CryptoEngine, file, options.SubjectKeyId);
            var rarFileWrapper2 = new RarFileWrapper(FileOperation.Encrypt, file.ResultFileId);

            userCertsChecker
                .Then(receiverCertsInstaller)
                .Then(fileDownloader)
                .Then(fileSigner)
                .Then(rarFileWrapper)
                .Then(fileCompressor)
                .Then(fileEncrypter)
                .Then(rarFileWrapper2);

            return userCertsChecker;
        }
    }
}
