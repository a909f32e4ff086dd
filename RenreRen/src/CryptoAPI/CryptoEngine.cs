using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GostCryptography.Base;
using GostCryptography.Native;
using GostCryptography.Pkcs;
using NLog;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using RenreRen.Common;
using CmsSigner = System.Security.Cryptography.Pkcs.CmsSigner;
using ContentInfo = System.Security.Cryptography.Pkcs.ContentInfo;

namespace RenreRen.CryptoAPI
{
    /// <summary>
    /// Сертификаты, ключевые контейнеры и подпись через ГОСТ-криптопровайдеры (VipNet, CryptoPro).
    /// Сертификаты ищутся в хранилищах текущего пользователя.
    /// </summary>
    public static class CryptoEngine
    {
        /// <summary>
        /// Расширение сертификата со встроенной лицензией CryptoPro CSP.
        /// </summary>
        private const string EmbeddedLicenseOid = "1.2.643.2.2.49.2";

        /// <summary>
        /// OID атрибутов имени, значения которых в квалифицированном сертификате — NumericString:
        /// ОГРН, СНИЛС, ИНН ЮЛ, ОГРНИП, ИНН.
        /// </summary>
        private static readonly string[] NumericRdnOids =
            { "1.2.643.100.1", "1.2.643.100.3", "1.2.643.100.4", "1.2.643.100.5", "1.2.643.3.131.1.1" };

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Установленные криптопровайдеры.
        /// </summary>
        public static IEnumerable<CSPInfo> GetProvidersEx()
        {
            return EnumProviders().Select(p => new CSPInfo { ProviderCode = (int)p.provType, ProviderName = p.provName }).ToList();
        }

        /// <summary>
        /// Устанавливает сертификат из файла (DER, PEM или base64) в хранилище текущего пользователя.
        /// </summary>
        public static void SetCertToStore(string certFilePath, TCL_Store store)
        {
            var certificate = new X509Certificate2(Utils.ReadBinaryDataFromPemFile(certFilePath));
            AddToStore(certificate, AtclStoreDefiner.GetStoreName(store), StoreLocation.CurrentUser);
        }

        /// <summary>
        /// Устанавливает корневой сертификат из файла в хранилище Root.
        /// </summary>
        /// <param name="checkIsInstalled">Сначала проверить хранилище: уже установленный сертификат
        /// считается успехом, и хранилище не изменяется.</param>
        /// <returns>false, если установить не удалось (например, нет прав на хранилище машины).</returns>
        public static bool AddRootCert(string certFilePath, StoreLocation storeLocation, bool checkIsInstalled)
        {
            try
            {
                var certificate = new X509Certificate2(Utils.ReadBinaryDataFromPemFile(certFilePath));
                if (checkIsInstalled)
                {
                    using (var store = new X509Store(StoreName.Root, storeLocation))
                    {
                        store.Open(OpenFlags.ReadOnly);
                        if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0)
                            return true;
                    }
                }

                AddToStore(certificate, StoreName.Root, storeLocation);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"Не удалось установить корневой сертификат {certFilePath} в хранилище {storeLocation}");
                return false;
            }
        }

        /// <summary>
        /// Есть ли у сертификата встроенная лицензия CryptoPro CSP. Найденный по SKID сертификат
        /// возвращается и тогда, когда лицензии нет.
        /// </summary>
        public static bool HasEmbeddedLicenseInX509Certificate(string subjectKeyId, StoreName storeName, out X509Certificate2 certificate)
        {
            certificate = FindCertificate(subjectKeyId, storeName);
            return certificate?.Extensions[EmbeddedLicenseOid] != null;
        }

        /// <summary>
        /// Есть ли ключевой контейнер, открытый ключ которого имеет этот SKID.
        /// </summary>
        public static bool IsExistingContainer(string subjectKeyId)
        {
            return KeyContainer.FindBySubjectKeyId(subjectKeyId) != null;
        }

        /// <summary>
        /// Создает ключевой контейнер с новым ключом ГОСТ Р 34.10-2012 и запрос PKCS#10 на
        /// сертификат, подписанный этим ключом. Запрос (PEM) записывается в файл и возвращается.
        /// </summary>
        public static byte[] CreateContainerAndQualifiedCertRequest(CertRequestData certRequestData, string containerName, string requestFilePath)
        {
            var key = KeyContainer.Create((int)certRequestData.ProviderCode, containerName).GetKey();

            var subject = certRequestData.Subject ?? new RdnAttribute[0];
            var subjectName = new X509Name(subject.Select(a => new DerObjectIdentifier(a.Oid)).ToList(),
                subject.Select(a => a.Value).ToList(), new QualifiedNameEntryConverter());
            var requestInfo = new CertificationRequestInfo(subjectName, key.PublicKeyInfo, new DerSet());

            byte[] signature;
            using (var hash = key.CreateHashAlgorithm())
                signature = key.CreateSignature(hash.ComputeHash(requestInfo.GetEncoded(Asn1Encodable.Der)));

            var request = new CertificationRequest(requestInfo,
                new AlgorithmIdentifier(new DerObjectIdentifier(GostAsymmetricAlgorithm.SignatureOid)), new DerBitString(signature));
            var pem = "-----BEGIN CERTIFICATE REQUEST-----\r\n"
                + Convert.ToBase64String(request.GetEncoded(Asn1Encodable.Der), Base64FormattingOptions.InsertLineBreaks)
                + "\r\n-----END CERTIFICATE REQUEST-----\r\n";

            File.WriteAllText(requestFilePath, pem);
            return Encoding.UTF8.GetBytes(pem);
        }

        /// <summary>
        /// SKID открытого ключа запроса на сертификат (hex, верхний регистр).
        /// </summary>
        public static string GetSubjectKeyIdFromRequestFile(string requestFilePath)
        {
            var request = CertificationRequest.GetInstance(Asn1Object.FromByteArray(Utils.ReadBinaryDataFromPemFile(requestFilePath)));
            return KeyContainer.GetSubjectKeyId(request.GetCertificationRequestInfo().SubjectPublicKeyInfo);
        }

        public static bool FindContainer(string containerName, int providerType)
        {
            return KeyContainer.Open(providerType, containerName) != null;
        }

        /// <summary>
        /// Сведения о сертификате с телом или null, если сертификата нет.
        /// </summary>
        public static CertificateInfo GetX509CertificateByHexSkid(string subjectKeyId, StoreName storeName)
        {
            var certificate = FindCertificate(subjectKeyId, storeName);
            return certificate == null ? null : new CertificateInfo(certificate, true);
        }

        /// <summary>
        /// Сертификаты личного хранилища; для перечисленных SKID заполняются сведения о закрытом ключе.
        /// </summary>
        public static IEnumerable<CertificateInfo> GetCertificatesList(string[] checkPrivateKeySkids)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>()
                    .Select(c => new CertificateInfo(c, false))
                    .Select(i => checkPrivateKeySkids?.Contains(i.SubjectKeyId, StringComparer.OrdinalIgnoreCase) == true ? i.FillPrivateKeyInfo() : i)
                    .ToList();
            }
        }

        /// <summary>
        /// Поля сертификата для показа пользователю: атрибуты имени субъекта и ИНН издателя.
        /// </summary>
        public static CertificateFriendlyInfo GetFriendlyInfo(CertificateInfo certificate)
        {
            string Subject(string oid) => certificate.SubjectNameDecoded?.FirstOrDefault(a => a.Oid == oid)?.Value;
            string Issuer(string oid) => certificate.IssuerNameDecoded?.FirstOrDefault(a => a.Oid == oid)?.Value;

            return new CertificateFriendlyInfo
            {
                NotBefore = certificate.NotBefore,
                NotAfter = certificate.NotAfter,
                Thumbprint = certificate.Thumbprint,
                SubjectName = certificate.SubjectName,
                Algorithm = certificate.Algorithm,
                SubjectKeyId = certificate.SubjectKeyId,
                HasPrivateKey = certificate.HasPrivateKey,
                ProviderType = certificate.ProviderType,
                CommonName = Subject("2.5.4.3"),
                Surname = Subject("2.5.4.4"),
                Name = Subject("2.5.4.42"),
                Country = Subject("2.5.4.6"),
                Locality = Subject("2.5.4.7"),
                Street = Subject("2.5.4.9"),
                Organisation = Subject("2.5.4.10"),
                Department = Subject("2.5.4.11"),
                Post = Subject("2.5.4.12"),
                Ogrnip = Subject("1.2.643.100.5"),
                Ogrn = Subject("1.2.643.100.1"),
                Snils = Subject("1.2.643.100.3"),
                Inn = Subject("1.2.643.3.131.1.1"),
                InnLe = Subject("1.2.643.100.4"),
                Email = Subject("1.2.840.113549.1.9.1"),
                IssuerInn = Issuer("1.2.643.3.131.1.1"),
                IssuerInnLe = Issuer("1.2.643.100.4"),
            };
        }

        /// <summary>
        /// Подпись CMS данных в base64 сертификатом из личного хранилища.
        /// </summary>
        /// <param name="detached">Открепленная подпись: данные в подпись не входят.</param>
        public static string GetDataSignature(string base64Data, string subjectKeyId, bool detached)
        {
            var certificate = FindCertificate(subjectKeyId, StoreName.My)
                ?? throw new CryptoApiException($"Сертификат {subjectKeyId} не найден");
            return Convert.ToBase64String(SignCms(Convert.FromBase64String(base64Data), certificate, detached));
        }

        /// <summary>
        /// Связывает выпущенный сертификат с ключевым контейнером, в котором создавался запрос;
        /// открытый ключ сертификата должен совпадать с ключом контейнера.
        /// </summary>
        /// <param name="installIntoStore">Также установить сертификат в личное хранилище.</param>
        public static void InstallCert(InstallCertData installCertData, bool installIntoStore)
        {
            var container = KeyContainer.Open((int)installCertData.providerCode, installCertData.containerName)
                ?? throw new CryptoApiException($"Ключевой контейнер {installCertData.containerName} не найден");

            var certFilePath = Utils.GetNewTempFilePath();
            X509Certificate2 certificate;
            try
            {
                File.WriteAllText(certFilePath, installCertData.certificate);
                certificate = new X509Certificate2(Utils.ReadBinaryDataFromPemFile(certFilePath));
            }
            finally
            {
                Utils.TryDeleteFile(certFilePath);
            }

            container.BindCertificate(certificate);
            if (installIntoStore)
                AddToStore(certificate, StoreName.My, StoreLocation.CurrentUser);
        }

        /// <summary>
        /// Сертификат по SKID (без учета регистра) в хранилище текущего пользователя или null.
        /// </summary>
        internal static X509Certificate2 FindCertificate(string subjectKeyId, StoreName storeName)
        {
            using (var store = new X509Store(storeName, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c =>
                    !string.IsNullOrEmpty(subjectKeyId) && string.Equals(c.GetSubjectKeyId(), subjectKeyId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Подпись CMS (SignedData) ключом контейнера, в который установлен сертификат.
        /// </summary>
        internal static byte[] SignCms(byte[] data, X509Certificate2 certificate, bool detached)
        {
            var signedCms = new GostSignedCms(new ContentInfo(data), detached);
            signedCms.ComputeSignature(new CmsSigner(certificate));
            return signedCms.Encode();
        }

        private static IEnumerable<TCL_PROV_INFO> EnumProviders()
        {
            return KeyContainer.Providers.Select(p => new TCL_PROV_INFO { provType = (uint)p.Key, provName = p.Value });
        }

        private static void AddToStore(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
        {
            using (var store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
        }

        /// <summary>
        /// Кодировки атрибутов имени квалифицированного сертификата: ИНН, ОГРН, СНИЛС — NumericString,
        /// страна — PrintableString, e-mail — IA5String, остальное — UTF8String.
        /// </summary>
        private sealed class QualifiedNameEntryConverter : X509NameEntryConverter
        {
            public override Asn1Object GetConvertedValue(DerObjectIdentifier oid, string value)
            {
                if (NumericRdnOids.Contains(oid.Id))
                    return new DerNumericString(value);
                if (oid.Equals(X509Name.C))
                    return new DerPrintableString(value);
                if (oid.Equals(X509Name.EmailAddress))
                    return new DerIA5String(value);
                return new DerUtf8String(value);
            }
        }
    }
}
