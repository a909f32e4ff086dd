/*
 * Fulfils ICertificateProvider by passing each SKID straight to the static CertificateProvider.
 */
using RenreRen.CryptoAPI.Certificates;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure
{
    /// <summary>
    /// Сертификаты получателей с сервера обновлений.
    /// </summary>
    public class DefaultCertificateProvider : ICertificateProvider
    {
        public void DownloadAndSetupCert(string subjectKeyId)
        {
            // Any failure to download or install comes from CertificateProvider unchanged.
            CertificateProvider.DownloadAndSetupCert(subjectKeyId);
        }
    }
}
