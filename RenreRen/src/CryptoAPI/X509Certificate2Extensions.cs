using System.Security.Cryptography.X509Certificates;
using GostCryptography.Native;

namespace RenreRen.CryptoAPI
{
    /// <summary>
    /// Сведения о ключах сертификата.
    /// </summary>
    public static class X509Certificate2Extensions
    {
        /// <summary>
        /// Есть ли закрытый ключ: свой у сертификата или в ключевом контейнере, в который сертификат установлен.
        /// </summary>
        public static bool CheckIsHasPrivateKey(this X509Certificate2 certificate)
        {
            return certificate.HasPrivateKey || certificate.GetPrivateKeyInfo() != null;
        }

        /// <summary>
        /// Ключ ГОСТ Р 34.10 (OID из ветки 1.2.643).
        /// </summary>
        public static bool IsGost(this X509Certificate2 certificate)
        {
            return certificate.PublicKey.Oid.Value?.StartsWith("1.2.643.") == true;
        }

        /// <summary>
        /// Ключевой контейнер сертификата (тип провайдера и имя) или null.
        /// </summary>
        public static KeyContainer GetPrivateKeyInfo(this X509Certificate2 certificate)
        {
            return KeyContainer.FindByCertificate(certificate);
        }

        /// <summary>
        /// SKID из расширения сертификата или null.
        /// </summary>
        internal static string GetSubjectKeyId(this X509Certificate2 certificate)
        {
            return (certificate.Extensions["2.5.29.14"] as X509SubjectKeyIdentifierExtension)?.SubjectKeyIdentifier;
        }
    }
}
