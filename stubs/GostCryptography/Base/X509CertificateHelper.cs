// Stand-in for GostCryptography's certificate helper (the package is not served here): the keys
// of a certificate, the private one from the key container that the certificate is bound to.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GostCryptography.Native;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace GostCryptography.Base
{
    public static class X509CertificateHelper
    {
        /// <summary>
        /// The certificate's public key as a <see cref="GostAsymmetricAlgorithm"/>; other key
        /// algorithms throw NotSupportedException.
        /// </summary>
        public static AsymmetricAlgorithm GetPublicKeyAlgorithm(this X509Certificate2 certificate)
        {
            return GostAsymmetricAlgorithm.FromPublicKeyInfo(GetPublicKeyInfo(certificate));
        }

        /// <summary>
        /// The key pair of the container that the certificate was installed into; throws
        /// CryptographicException when the certificate has no container.
        /// </summary>
        public static AsymmetricAlgorithm GetPrivateKeyAlgorithm(this X509Certificate2 certificate)
        {
            var container = KeyContainer.FindByCertificate(certificate)
                ?? throw new CryptographicException("Закрытый ключ сертификата не найден.");
            return container.GetKey();
        }

        internal static SubjectPublicKeyInfo GetPublicKeyInfo(X509Certificate2 certificate)
        {
            return X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(certificate.RawData)).SubjectPublicKeyInfo;
        }
    }
}
