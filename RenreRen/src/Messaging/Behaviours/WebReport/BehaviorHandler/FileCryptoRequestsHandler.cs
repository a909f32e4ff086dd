/*
 * Runs a file crypto operation described by a LocalSignRequestVm and delivers the result package
 * twice: by upload to the request's ResultUrl and in the socket response. The facade and
 * FssManagerFactory share one DefaultCryptoEngine instance, and the factory also receives the
 * request's SubjectKeyId. The message's TraceId goes both to the facade and to the upload.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using Newtonsoft.Json;
using System;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
    public class FileCryptoRequestsHandler : BaseHandler
    {
        #region Public Methods

        public override WebReportResponse Handle(string origin, WebReportMessage message)
        {
            var signRequest = JsonConvert.DeserializeObject<LocalSignRequestVm>(message.Data);
            var fileProvider = new AO5FileProvider();
            var cryptoEngine = new DefaultCryptoEngine();
            var cryptoFacade = new CryptoOperationsFacade(
                cryptoEngine,
                new DefaultCertificateProvider(),
                fileProvider,
                new ArchivatorFactory(),
                new CryptoAPI.CryptoOperationsRequest.Directions.Fss.Factories.FssManagerFactory(cryptoEngine, signRequest.SubjectKeyId),
                message.TraceId);

            var resultPackage = cryptoFacade.PerformCryptoOperation(signRequest);
            // An upload failure is swallowed only when ReturnResultToWebSocket is set. Otherwise
            // it propagates to WebReportBehaviour, which replies with the exception message.
            try
            {
                fileProvider.UploadJsonData(signRequest.ResultUrl, resultPackage, message.TraceId);
            }
            catch (Exception)
            {
                if (!signRequest.ReturnResultToWebSocket)
                {
                    throw;
                }
            }

            // Success mirrors the package's Error, and the package is returned as Data either way.
            return new WebReportResponse
            {
                Success = resultPackage.Error == null,
                Data = resultPackage
            };
        }

        #endregion Public Methods
    }
}
