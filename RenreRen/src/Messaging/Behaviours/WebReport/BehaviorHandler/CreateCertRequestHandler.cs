/*
 * Handles a message asking for a new key container and a qualified certificate request. It picks a
 * crypto behaviour by provider code to resolve the container name and request file path.
 * CryptoEngine then creates the key and the request, and the request text, with an optional SKID,
 * is posted to ResultUrl. On any failure the error is posted to the same URL and an unsuccessful
 * response is returned.
 */
using RenreRen.CryptoAPI;
using RenreRen.CryptoAPI.Behaviour;
using System;
using System.Text;
using RenreRen.HttpClient;
using Newtonsoft.Json;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
    class CreateCertRequestHandler : BaseHandler
    {
        public override WebReportResponse Handle(string origin, WebReportMessage message)
        {
            // Deserialization and Guid.Parse run outside the try, so malformed data or a bad
            // MessageId throws to the caller and nothing is posted to ResultUrl.
            var requestData = JsonConvert.DeserializeObject<WebReportCertRequestData>(message.Data);
            var certRequestData = requestData.CertRequestData;
            var responseData = new WebReportCertRequestResponseVm {
                MessageGuid = Guid.Parse(message.MessageId),
            };
            try {
                var cryptoBehaviour = CryptoBehaviourFactory.GetBehaviour((int)certRequestData.ProviderCode);

                var containerName = cryptoBehaviour.GetContainerName(certRequestData.ContainerName); //Получение имени контейнера

                var requestFilePath = cryptoBehaviour.GetRequestFilePath(certRequestData.ContainerName); //Получение пути файла запроса сертификата

                var certRequestBody = CryptoEngine
                        .CreateContainerAndQualifiedCertRequest(certRequestData, containerName, requestFilePath); //Создание закрытого ключа и файла запроса на фиксированном контейнере

                responseData.CertRequest = Encoding.UTF8.GetString(certRequestBody);
                // The SKID is read back from the request file only when ComputeSKID is set;
                // otherwise it is sent as null.
                responseData.Skid = requestData.CertRequestData.ComputeSKID ? CryptoEngine.GetSubjectKeyIdFromRequestFile(requestFilePath) : null;

                HttpClient.HttpClient.UploadJsonData(requestData.ResultUrl, responseData, message.TraceId);

                return new WebReportResponse { Success = true, Data = new {Code = 0}};
            }
            catch (Exception e) {
                
                responseData.Error = e.Message;
                // This also runs when the upload above fails, so the result URL may be called a
                // second time with the error. If this upload throws, the exception leaves the
                // handler.
                HttpClient.HttpClient.UploadJsonData(requestData.ResultUrl, responseData, message.TraceId);

                return new WebReportResponse { Success = false, Message = e.Message, Data = new { Code = -1, msg = e.Message } };
            }
        }
    }
}
