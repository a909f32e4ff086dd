namespace RenreRen.CryptoAPI
{
    /// <summary>
    /// Данные для создания ключа и запроса на квалифицированный сертификат.
    /// </summary>
    public class CertRequestData
    {
        public CryptoProvider ProviderCode { get; set; }
        public string ContainerName { get; set; }

        /// <summary>
        /// Вернуть SKID ключа из запроса.
        /// </summary>
        public bool ComputeSKID { get; set; }

        /// <summary>
        /// Атрибуты субъекта запроса: OID и значение.
        /// </summary>
        public RdnAttribute[] Subject { get; set; }
    }

    /// <summary>
    /// Данные для установки выпущенного сертификата в контейнер.
    /// </summary>
    public class InstallCertData
    {
        public CryptoProvider providerCode { get; set; }
        public string containerName { get; set; }

        /// <summary>
        /// Сертификат в base64 (DER или PEM).
        /// </summary>
        public string certificate { get; set; }
    }

    public class GetCertBodyParams
    {
        public string Skid { get; set; }
    }

    public class DataSignatureParams
    {
        public string Base64Data { get; set; }
        public string SubjectKeyId { get; set; }
    }

    public class GetEmbeddedLicenseInfoParams
    {
        public string SubjectKeyId { get; set; }
    }
}
