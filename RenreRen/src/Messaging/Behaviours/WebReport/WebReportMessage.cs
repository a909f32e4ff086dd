/*
 * Adds UserId to the base Message; WebReportBehaviour writes it only into log properties.
 */
using Newtonsoft.Json;
using NLog;

namespace RenreRen.Messaging.Behaviours.WebReport
{
    public class WebReportMessage : Message
    {
        public string UserId { get; set; }
    }
}
