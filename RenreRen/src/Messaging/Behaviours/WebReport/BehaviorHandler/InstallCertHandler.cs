/*
 * Installs a certificate described by a message, then adds recipient certificates to the
 * address-book store. In the first phase, the container name is resolved through the provider's
 * behaviour, CryptoEngine installs the certificate and the result is posted to ResultUrl. A
 * failure there posts the error and ends with an unsuccessful response. In the second phase, each
 * recipient certificate is downloaded to a temp file, added to the store and the file is deleted.
 * Failures in that phase are only logged, so the response still reports success.
 */
using RenreRen.CryptoAPI;
using RenreRen.HttpClient;
using Newtonsoft.Json;
using NLog;
using NLog.Fluent;
using System;
using RenreRen.Common;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
    class InstallCertHandler : BaseHandler
    {
        public override WebReportResponse Handle(string origin, WebReportMessage message)
        {
            var request = JsonConvert.DeserializeObject<WebReportInstallCertRequest>(message.Data);
            var installCertData = request.InstallCertData;
            // This runs before the try, so a failure here, in deserialization or in Guid.Parse
            // propagates without anything being posted to ResultUrl.
            var containerBehaviour = CryptoAPI.Behaviour.CryptoBehaviourFactory.GetBehaviour((int)installCertData.providerCode);
            installCertData.containerName = containerBehaviour.GetContainerName(installCertData.containerName);
            var resultData = new WebReportInstallCertResponse() {
                MessageGuid = Guid.Parse(message.MessageId),
                Error = string.Empty
            };
            try {
                CryptoEngine.InstallCert(installCertData, true);
                // If this upload throws after a successful install, the catch posts again with the
                // error and reports failure even though the certificate was installed.
                HttpClient.HttpClient.UploadJsonData(request.ResultUrl, resultData, message.TraceId);
            }
            catch (Exception e) {
                resultData.Error = e.Message;
                HttpClient.HttpClient.UploadJsonData(request.ResultUrl, resultData, message.TraceId);
                return new WebReportResponse { Success = false, Message = e.Message, Data = new{ Code = -1, msg = e.Message}};
            }

            try {
                var recipientData = request.RecipientsData;

                // If RecipientsData itself is null, reading Guids throws and the outer catch below
                // only logs it.
                if (recipientData.Guids == null) {
                    _logger.Warn().Message("Отсутствует список сертификатов получателей")
                        .Property("TraceId", message.TraceId).Property("MessageId", message.MessageId)
                        .Write();
                    return new WebReportResponse { Success = true, Data = new {Code = 0}};
                }

                // The first exception ends the loop: later recipients are skipped, and those
                // already added stay in the store.
                foreach (var recipientGuid in recipientData.Guids) {
                    var tempFilePath = Utils.GetNewTempFilePath();
                    try {
                        // The GUID is appended directly to RequestUrl, so RequestUrl must already
                        // end with whatever separator the server expects.
                        HttpClient.HttpClient.DownloadFile($"{recipientData.RequestUrl}{recipientGuid}", tempFilePath);
                        CryptoEngine.SetCertToStore(tempFilePath, TCL_Store.ADDRESSBOOK_STORE);
                    } finally {
                        // The temp file is removed whether the download or the store import
                        // succeeds or fails.
                        Utils.TryDeleteFile(tempFilePath);
                    }

                    _logger.Info().Message($"Сертификат получателя {recipientGuid} успешно установлен")
                        .Property("TraceId", message.TraceId).Property("MessageId", message.MessageId).Property("UserId", message.UserId).Property("Origin", origin)
                        .Write();
                }
            } catch (Exception e) {
                _logger.Warn().Exception(e).Message("Ошибка установки сертификата получателя")
                    .Property("TraceId", message.TraceId).Property("MessageId", message.MessageId).Property("UserId", message.UserId).Property("Origin", origin)
                    .Write();
            }

            return new WebReportResponse { Success = true, Data = new { Code = 0 } };
        }
    }
}
