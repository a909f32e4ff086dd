/*
 * Runs a signing request file by file: for each file it first calls
 * CryptoOperationStrategyBase.AdaptDeprecated with the request's SubjectKeyId, then picks a
 * strategy from the file's SignFormat and collects what its OperateFile returns. Every strategy
 * receives the crypto engine, certificate and cloud providers and trace id held by the facade,
 * plus a fresh archivator; the FSS strategy also gets an FSS manager built for the file. Options
 * are made once per request and shared by all files. Exceptions thrown while processing files are
 * caught, so the package is returned with Error set.
 */
using System;
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies;
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Enums;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using NLog;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest
{
    /// <summary>
    /// Выполняет запрошенные операции над каждым файлом запроса стратегией его формата подписи.
    /// </summary>
    public class CryptoOperationsFacade
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly ICryptoEngine _cryptoEngine;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ICloudFileProvider _cloudFileProvider;
        private readonly ArchivatorFactory _archivatorFactory;
        private readonly IFssManagerFactory _fssManagerFactory;
        /// <summary>
        /// Appended to the error log message and passed to every strategy.
        /// </summary>
        private readonly string _traceId;

        public CryptoOperationsFacade(
            ICryptoEngine cryptoEngine,
            ICertificateProvider certificateProvider,
            ICloudFileProvider cloudFileProvider,
            ArchivatorFactory archivatorFactory,
            IFssManagerFactory fssManagerFactory,
            string traceId)
        {
            _cryptoEngine = cryptoEngine;
            _certificateProvider = certificateProvider;
            _cloudFileProvider = cloudFileProvider;
            _archivatorFactory = archivatorFactory;
            _fssManagerFactory = fssManagerFactory;
            _traceId = traceId;
        }

        /// <summary>
        /// The first failing file stops the request and its message goes into Error.
        /// </summary>
        public LocalSignResultPackageVm PerformCryptoOperation(LocalSignRequestVm request)
        {
            var resultPackage = new LocalSignResultPackageVm();
            var options = new CryptoOperationOptions
            {
                SubjectKeyId = request.SubjectKeyId,
                VerifyCertificate = request.VerifyCertificate
            };

            try
            {
                // Files run in request order; a file that throws stops the loop, yet the results
                // of files handled before it stay in the package.
                foreach (var file in request.Files)
                {
                    CryptoOperationStrategyBase.AdaptDeprecated(file, request.SubjectKeyId);

                    // The using block disposes the strategy after each file, also when OperateFile
                    // throws.
                    using (var strategy = CreateStrategy(file))
                    {
                        resultPackage.Files.AddRange(strategy.OperateFile(file, options));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Ошибка выполнения криптографических операций. TraceId:{_traceId}");
                // Only the message goes back to the caller; the exception itself is kept only in
                // the log.
                resultPackage.Error = ex.Message;
            }

            return resultPackage;
        }

        private CryptoOperationStrategyBase CreateStrategy(LocalSignRequestFileVm file)
        {
            // Created before the switch, so every strategy, the default one included, gets its own
            // archivator.
            var archivator = _archivatorFactory.Create();

            switch (file.SignFormat)
            {
                case SignFormat.Cms:
                    return new CmsSignedFilesStrategy(_cryptoEngine, archivator, _certificateProvider, _cloudFileProvider, _traceId);
                // These five FSS formats share one strategy class; they differ only in the FSS
                // manager created from the format and the file's AdditionalData.
                case SignFormat.XmlDSignFssElnCalculation:
                case SignFormat.XmlDSignFssRequestEln:
                case SignFormat.XmlDSignFssPovedHistoryRequest:
                case SignFormat.XmlDSignFssPoved:
                case SignFormat.XmlDSignFssSedo:
                    return new FssSignedFilesStrategy(_cryptoEngine, archivator, _certificateProvider, _cloudFileProvider,
                        _fssManagerFactory.Create(file.SignFormat, file.AdditionalData), _traceId);
                case SignFormat.XmlDSignRpn:
                    return new RpnSignedFilesStrategy(_cryptoEngine, archivator, _certificateProvider, _cloudFileProvider, _traceId);
                case SignFormat.XmlDSignPfr2:
                    return new Pfr2SignedFilesStrategy(_cryptoEngine, archivator, _certificateProvider, _cloudFileProvider, _traceId);
                case SignFormat.CmsRar:
                    return new RarSignedFilesStrategy(_cryptoEngine, archivator, _certificateProvider, _cloudFileProvider, _traceId);
                case SignFormat.CmsRarString:
                    return new RarStringSignStrategy(_cryptoEngine, archivator, _certificateProvider, _cloudFileProvider, _traceId);
                // Any other SignFormat value falls back to NoSignedFilesStrategy rather than
                // failing.
                default:
                    return new NoSignedFilesStrategy(_cryptoEngine, archivator, _certificateProvider, _cloudFileProvider, _traceId);
            }
        }
    }
}
