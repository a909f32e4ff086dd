/*
 * Handles JSON WebSocket messages from the registration office workstation. OnMessage parses the
 * message and sends a success or failure response on every path. The only code it acts on creates
 * a key container and a certificate request. Failures, including unparseable input, are logged and
 * returned as a failed response with the exception message.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using RenreRen.CryptoAPI;
using RenreRen.CryptoAPI.Behaviour;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace RenreRen.Messaging.Behaviours.RegOffice
{
    /// <summary>
    /// Коды сообщений рабочего места регистрационного центра.
    /// </summary>
    public enum RegOfficeMessageCode
    {
        /// <summary>
        /// The only code OnMessage acts on; any other value gets a failed response.
        /// </summary>
        CreateTokenCertRequest = 1
    }

    /// <summary>
    /// Обработчик сообщений регистрационного центра: создание ключа на носителе и запроса на
    /// сертификат.
    /// </summary>
    public class RegOfficeBehavior : WebSocketBehavior
    {
        /// <summary>
        /// Static, so one logger is shared by every connection's behaviour instance.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        protected override void OnMessage(MessageEventArgs e)
        {
            // Declared outside the try so the catch path can still copy the ids; it stays null if
            // parsing fails.
            Message request = null;
            MessageResponse response;
            try
            {
                request = JsonConvert.DeserializeObject<Message>(e.Data);
                // If the payload deserializes to null, reading Code throws and the catch turns
                // that into a failed response.
                response = request.Code == (int)RegOfficeMessageCode.CreateTokenCertRequest
                    ? CreateTokenCertRequest(request)
                    : new MessageResponse { Success = false, Message = "Неизвестный код сообщения." };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка обработки сообщения регистрационного центра");
                response = new MessageResponse { Success = false, Message = ex.Message };
            }

            // Echoes the caller's message and trace ids, so the client can match the reply. Both
            // are null when the request could not be parsed.
            response.MessageId = request?.MessageId;
            response.TraceId = request?.TraceId;
            Send(JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// Creates the container and the request as CreateCertRequestHandler does; the answer
        /// carries the request text and the SKID of the new key.
        /// </summary>
        private static MessageResponse CreateTokenCertRequest(Message request)
        {
            // The inner payload is a second JSON string, so it is deserialized separately from the
            // outer message.
            var certRequestData = JsonConvert.DeserializeObject<CertRequestData>(request.Data);
            var cryptoBehaviour = CryptoBehaviourFactory.GetBehaviour((int)certRequestData.ProviderCode);
            var containerName = cryptoBehaviour.GetContainerName(certRequestData.ContainerName);
            // The container name and the request file path are both derived from the same
            // requested container name by the provider-specific behaviour.
            var requestFilePath = cryptoBehaviour.GetRequestFilePath(certRequestData.ContainerName);

            // Returns the request body as bytes and writes the request file read below.
            var certRequestBody = CryptoEngine.CreateContainerAndQualifiedCertRequest(certRequestData, containerName, requestFilePath);

            // The request bytes are decoded as UTF-8 text. The SKID is read from the request file
            // the previous call produced, so this line has to follow that call.
            return new MessageResponseOnCreateTokenCertRequest
            {
                Success = true,
                Data = Encoding.UTF8.GetString(certRequestBody),
                SubjectKeyID = CryptoEngine.GetSubjectKeyIdFromRequestFile(requestFilePath)
            };
        }
    }
}
