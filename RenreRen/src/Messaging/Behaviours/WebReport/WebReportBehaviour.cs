/*
 * Handles each WebSocket text frame as one JSON request. It parses the frame into a
 * WebReportMessage, logs it, and picks a handler by its Code through BaseHandler.CreateHandler.
 * The handler's response is sent back as indented JSON, with the request's TraceId and MessageId
 * copied onto it. Each failure branch also answers with a failure object: non-text frames,
 * unparseable requests, JSON binding errors and other exceptions. Failed results are logged at
 * error level through GetLogBuilderWithErrorLevel, which adds firewall, provider and license
 * diagnostics when the Data names a SubjectKeyId.
 */
using NLog.Fluent;
using WebSocketSharp;
using WebSocketSharp.Server;
using RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler;
using System;
using Newtonsoft.Json;
using RenreRen.CryptoAPI;
using RenreRen.Messaging.Behaviours.WebReport.Helpers;

namespace RenreRen.Messaging.Behaviours.WebReport
{
    class WebReportBehaviour : WebSocketBehavior
    {
        #region Private Fields

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion Private Fields

        #region Protected Methods

        protected override void OnError(ErrorEventArgs e)
        {
            _logger.Error(e.Exception, "Ошибка в процессе socket соединения");
            base.OnError(e);
        }

        #endregion Protected Methods

        #region Protected Methods

        protected override void OnMessage(MessageEventArgs e)
        {
            // A null event or a binary frame is refused with a MessageResponse and never parsed.
            if (e == null || !e.IsText)
            {
                Send(JsonConvert.SerializeObject(new MessageResponse
                {
                    Success = false,
                    Message = "Сервис поддерживает только текстовый формат сообщений."
                }));
                return;
            }

            // Origin comes from the session's handshake context and is null when the session
            // lookup finds nothing; it is logged and passed to Handle.
            var origin = Sessions[ID]?.Context.Origin;

            WebReportMessage request = null;
            try
            {
                // A literal null payload leaves request null. The log statement below then throws,
                // so that case also ends in the format-error reply.
                request = JsonConvert.DeserializeObject<WebReportMessage>(e.Data);

                // Enum.GetName yields null for a code with no MessageCode member, so code 999 is
                // logged as "999 - " and later gets DefaultHandler.
                _logger.Info()
                    .Message(
                        "Получен запрос:" + Environment.NewLine
                        + "TraceId:" + request.TraceId + Environment.NewLine
                        + "MessageId:" + request.MessageId + Environment.NewLine
                        + $"Код:{request.Code} - {Enum.GetName(typeof(MessageCode), request.Code)}{Environment.NewLine}"
                        + "Данные:" + request.Data)

                    .Property("TraceId", request.TraceId)
                    .Property("MessageId", request.MessageId)
					.Property("UserId", request.UserId)
					.Property("Origin", origin)
                    .Write();
            }
            catch (Exception ex)
            {
                Send(JsonConvert.SerializeObject(new WebReportResponse
                {
                    Success = false,
                    Message = $"Ошибка формата сообщения: {ex.Message}"
                }));
                _logger.Error()
                    .Message("Ошибка формата сообщения")
                    .Property("Origin", origin)
                    .Write();
                return;
            }

            try
            {
                var handler = BaseHandler.CreateHandler((MessageCode)request.Code);
                var response = handler.Handle(origin, request);
                // The IDs are copied after Handle returns, overwriting anything the handler set,
                // so the client can match a reply to its request.
                response.TraceId = request.TraceId;
                response.MessageId = request.MessageId;

                var responseMessage = JsonConvert.SerializeObject(response, Formatting.Indented);
                // A Success false result is not an exception: it is logged at error level with the
                // full serialized response, and then sent like any other reply.
                if (response.Success)
                {
                    _logger.Info()
                        .Message("Запрос обработан успешно")
                        .Property("TraceId", request.TraceId)
                        .Property("MessageId", request.MessageId)
						.Property("UserId", request.UserId)
						.Property("Origin", origin)
                        .Write();
                }
                else
                {
                    GetLogBuilderWithErrorLevel(request, origin, $@"Результат выполнения: {responseMessage}").Write();
                }

                Send(responseMessage);
            }
            catch (JsonSerializationException ex)
            {
                // Only binding errors land here, such as Data whose shape does not fit the
                // handler's parameter type, or a response that cannot be serialized. Malformed
                // JSON text raises JsonReaderException, which is not a JsonSerializationException,
                // so it goes to the general catch below.
                var error = $"Во время разбора JSON строки произошла ошибка. Убедитесь в верности данных и их формата.";
                _logger.Error()
                    .Message(error)
                    .Exception(ex)
                    .Property("TraceId", request?.TraceId)
                    .Property("MessageId", request?.MessageId)
                    .Property("Code", request?.Code)
                    .Property("Data", request?.Data)
                    .Property("UserId", request?.UserId)
                    .Property("Origin", origin)
                    .Write();
                Send(JsonConvert.SerializeObject(new WebReportResponse
                {
                    Success = false,
                    Message = $"Во время разбора JSON строки произошла ошибка. Убедитесь в верности данных и их формата. {ex.Message}",
                    MessageId = request.MessageId,
                }));
            }
            catch (Exception ex)
            {
                // Handler exceptions end here, including upload failures rethrown by
                // FileCryptoRequestsHandler and lookup errors no handler caught. The client
                // receives the raw exception message.
                var error = "Ошибка обработки сообщения";
                GetLogBuilderWithErrorLevel(request, origin, error, ex).Write();
                Send(JsonConvert.SerializeObject(new WebReportResponse
                {
                    Success = false,
                    Message = ex.Message,
                    MessageId = request?.MessageId,
                    TraceId = request?.TraceId
                }));
            }
        }


        /// <summary>
        /// Builds an error-level entry without writing it: the request's IDs, code, data, user and
        /// origin, plus the exception when given. Callers call Write.
        /// </summary>
        private LogBuilder GetLogBuilderWithErrorLevel(WebReportMessage message, string origin, string errorMessage, Exception ex = null)
        {
            var builder = new LogBuilder(_logger, NLog.LogLevel.Error);
            builder.Message(errorMessage);

            if (ex != null)
            {
                builder.Exception(ex);
            }

            builder.Property("TraceId", message?.TraceId);
            builder.Property("MessageId", message?.MessageId);
            builder.Property("Code", message?.Code);
            builder.Property("Data", message?.Data);
            builder.Property("UserId", message?.UserId);
            builder.Property("Origin", origin);

            // Diagnostics are attached only when Data is a JSON object with a non-empty
            // SubjectKeyId string. For example, {"SubjectKeyId":"AB"} adds firewall, provider and
            // license properties. An array makes the deserializer throw and keeps the empty
            // default, so nothing is added.
            if (message?.Data != null)
            {
                var anonymousDataType = new { SubjectKeyId = string.Empty };
                // The template instance doubles as the fallback value, so an empty SubjectKeyId
                // remains when parsing fails.
                var dataObject = anonymousDataType;
                try
                {
                    // Data that is no JSON object, or the JSON null, names no SubjectKeyId.
                    dataObject = JsonConvert.DeserializeAnonymousType(message.Data, anonymousDataType);
                }
                catch (JsonException)
                {
                }
                if (!String.IsNullOrEmpty(dataObject?.SubjectKeyId))
                {
                    var embeddedLicenseInfo = EmbeddedLicenseHelper.GetEmbeddedLicenseInfo(dataObject.SubjectKeyId);
                    // Each diagnostic is stored as a JSON string property, so a null firewall
                    // state or license info is written as the text null.
                    builder.Property("FirewallState", JsonConvert.SerializeObject(FirewallHelper.GetFirewallState()));
                    builder.Property("CryptoProviders", JsonConvert.SerializeObject(CryptoEngine.GetProvidersEx()));
                    builder.Property("EmbeddedLicenseInfo", JsonConvert.SerializeObject(embeddedLicenseInfo));
                }
            }

            return builder;
        }
        #endregion Protected Methods
    }
}
