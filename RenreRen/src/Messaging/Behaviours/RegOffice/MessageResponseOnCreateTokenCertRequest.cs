namespace RenreRen.Messaging.Behaviours.RegOffice
{
    /// <summary>
    /// Ответ на запрос издания сертификата ключа ЭП.
    /// </summary>
    public class MessageResponseOnCreateTokenCertRequest : MessageResponse
    {
        /// <summary>
        /// Идентификатор закрытого ключа.
        /// </summary>
        public string SubjectKeyID { get; set; }
    }
}
