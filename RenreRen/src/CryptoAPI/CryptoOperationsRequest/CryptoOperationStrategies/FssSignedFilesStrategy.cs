/*
 * Processes one file through SOAP-envelope chains whose XML generation, signing, encryption and
 * decryption are done by the components held in the injected IFssManager. OperateFile picks the
 * chains from the file's operation flags, calls Handle on the head step of each and gathers that
 * head's ResultFiles. Both chain builders are overridden here. Each call builds new step
 * instances, linked with Then in the order written.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using System.Collections.Generic;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies
{
    public sealed class FssSignedFilesStrategy : CryptoOperationStrategyBase
    {
        /// <summary>
        /// Supplies the SOAP generator, signer, encrypter and decrypter that are handed to the
        /// chain steps each time a chain is built.
        /// </summary>
        private readonly IFssManager _fssManager;

        public FssSignedFilesStrategy(
            ICryptoEngine cryptoEngine,
            IArchivator archivator,
            ICertificateProvider certificateProvider,
            ICloudFileProvider cloudFileProvider,
            IFssManager fssManager,
            string traceId
        ) : base(cryptoEngine, archivator, certificateProvider, cloudFileProvider, traceId)
        {
            _fssManager = fssManager;
        }

        public override IList<StorageFileModel> OperateFile(
            LocalSignRequestFileVm file,
            CryptoOperationOptions options
        )
        {
            var fileResults = new List<StorageFileModel>();

            // Either Sign or Encrypt triggers the whole signing chain. With Encrypt and Decrypt
            // both set, both chains run on the same file and their results are appended in that
            // order.
            if ((file.FileOperations & (FileOperation.Encrypt | FileOperation.Sign)) != 0 )
            {
                var fileSigner = GetEncrComposite(file, options);
                fileSigner.Handle(file, string.Empty);
                fileResults.AddRange(fileSigner.ResultFiles);
            }

            if ((file.FileOperations & ( FileOperation.Decrypt) ) != 0 )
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
            var soapXmlGenerator = new FssSoapXmlGenerator(_fssManager.SoapXmlGenerator, TempFolder);
            // The signer receives the result file id only when Encrypt is not requested. For Sign
            // alone it gets file.ResultFileId; for Sign|Encrypt it gets null, and the encrypter
            // that follows takes the whole file model.
            var soapXmlDsigner = new FssSoapXmlDSigner(_fssManager.SoapXmlSigner, !file.FileOperations.HasFlag(FileOperation.Encrypt) ? file.ResultFileId : null);
            var soapXmlEncrypter = new FssSoapXmlEncrypter(_fssManager.SoapEncrypter, file);

            // Certificates are checked and recipient certificates installed before the download.
            // The XML is then generated, signed and encrypted. Each Then is called on the previous
            // call's return value, and userChecker is returned as the entry point.
            userChecker
                .Then(recpInstaller)
                .Then(fileDownloader)
                .Then(soapXmlGenerator)
                .Then(soapXmlDsigner)
                .Then(soapXmlEncrypter);

            return userChecker;
        }

        protected override IFileOperation GetDecrComposite(
            LocalSignRequestFileVm file,
            CryptoOperationOptions options
        )
        {
            var userChecker = new UserCertificatesChecker(CryptoEngine, options);
            var fileDownloader = new FileDownloader(CloudFileProvider, TraceId, TempFolder);
            var soapXmlDecrypter = new FssSoapXmlDecrypter(_fssManager.SoapDecrypter);
            var soapXmlUnwrapper = new FssSoapXmlUnwrapper(file);

            // The decryption chain has no recipient certificate installation. The unwrapper, built
            // with the file model, runs last, after the decrypter.
            userChecker.Then(fileDownloader).Then(soapXmlDecrypter).Then(soapXmlUnwrapper);

            return userChecker;
        }
    }
}
