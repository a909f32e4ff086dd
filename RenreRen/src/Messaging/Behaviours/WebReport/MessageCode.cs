/*
 * Numbers the kinds of message a web page sends, one value per operation, running from 1 to 13
 * with no gaps.
 */
namespace RenreRen.Messaging.Behaviours.WebReport
{
    /// <summary>
    /// Коды сообщений веб-страницы.
    /// </summary>
    public enum MessageCode
    {
        /// <summary>
        /// No member has the value 0, so default(MessageCode) matches none of these operations.
        /// </summary>
        CreateCertRequest = 1,
        InstallCert = 2,
        GetVersion = 3,
        GetCertificateList = 4,
        EnumProviders = 5,
        FileCryptoRequest = 6,
        CheckContainer = 7,
        FindContainer = 8,
        GetPublicProviders = 9,
        GetDataSignature = 10,
        GetCertBody = 11,
        GetFirewallState = 12,
        GetEmbeddedLicenseInfo = 13
    }
}
