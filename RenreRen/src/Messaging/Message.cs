using Newtonsoft.Json;

namespace RenreRen.Messaging
{
    /// <summary>
    /// Сообщение от ПКЗИ.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Код сообщения.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public int Code { get; set; }

        /// <summary>
        /// Тело сообщения.
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// Идентификатор сообщения (устанавливается вызывающей стороной).
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// Идентификатор вызова (для трассировки, устанавливается вызывающей стороной).
        /// </summary>
        public string TraceId { get; set; }
    }

    /// <summary>
    /// Ответ на сообщение от ПКЗИ.
    /// </summary>
    public class MessageResponse
    {
        /// <summary>
        /// Был ли вызов метода успешным.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// Сообщение об ошибке, если произошла ошибка.
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Данные от ПКЗИ.
        /// </summary>
        public object Data { get; set; }
        /// <summary>
        /// Идентификатор сообщения (устанавливается вызывающей стороной).
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// Идентификатор вызова (для трассировки, устанавливается вызывающей стороной).
        /// </summary>
        public string TraceId { get; set; }
    }
}
