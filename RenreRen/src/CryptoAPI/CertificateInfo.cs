/*
 * Turns an X509Certificate2 into flat, serializable objects that hold its validity dates, names,
 * key algorithm OID, SKID, serial number and, if asked, its raw body. The constructor parses the
 * same DER bytes again with BouncyCastle. That splits the subject and issuer names, and the
 * directory-name entries of subjectAltName, into OID/value pairs. The source certificate is kept
 * in a private field so that FillPrivateKeyInfo can be called later as a separate step to add
 * private-key and provider details. FillPrivateKeyInfo returns the same instance so the call can
 * be chained. The other classes are plain data holders for certificate lists, store info and
 * request parameters.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using System.Linq;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using System.Collections;

namespace RenreRen.CryptoAPI
{
    public class CertAltarnativeName
    {
        public int Type { get; set; }
        public string Oid { get; set; }
        public string Value { get; set; }
    }

    public class CertAttribute
    {
        public string Oid { get; set; }
        public string Value { get; set; }
    }

    public class RdnAttribute
    {
        public string Oid { get; set; }
        public string Value { get; set; }
    }

    public class CertificateInfo {

        /// <summary>
        /// Set only by the two-argument constructor; FillPrivateKeyInfo reads it, so that method
        /// depends on that constructor having run.
        /// </summary>
        private X509Certificate2 _certificate;
        public string NotBefore {get; set;}
        public string NotAfter {get; set;}
        /// <summary>
        /// The time-of-day parts are kept apart from the date strings and use the 24-hour HH:mm:ss
        /// pattern.
        /// </summary>
        public string NotBeforeTime {get; set;}
        public string NotAfterTime {get; set;}
        public string Thumbprint {get; set;}
        
        public RdnAttribute[] SubjectNameDecoded {get; set;}
        /// <summary>
        /// Holds only directoryName (tag 4) entries, and each one carries an RdnAttribute array in
        /// its Value.
        /// </summary>
        public GeneralNameContainer[] SubjectAltNameDecoded {get; set;}

        /// <summary>
        /// Полная информация о субъекте
        /// </summary>
        public string SubjectName { get; set; }
        public string IssuerName { get; set; }
        public RdnAttribute[] IssuerNameDecoded { get; set; }
        public string Algorithm { get; set; }
        public string SubjectKeyId { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Stays null until FillPrivateKeyInfo runs, so null means "not checked" rather than "no
        /// key".
        /// </summary>
        public bool? HasPrivateKey {get; set;}
        public CertStoreInfo StoreInfo {get; set;}
        /// <summary>
        /// Filled only for GOST certificates that have a private key and whose key info is found.
        /// </summary>
        public int? ProviderType {get; set;}
        public string Base64CertBody { get; set; }

        public CertificateInfo() { }
        public CertificateInfo(X509Certificate2 certificate, bool includeCertBody)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            _certificate = certificate;

            // Returns an empty string, not null, when the certificate has no subject key
            // identifier extension.
            var skid = GetSkid(certificate);
            var certParser = new X509CertificateParser();
            // Parsing the same raw bytes with BouncyCastle gives X509Name objects whose OID list
            // and value list line up by index, which GetRdnAttrs relies on.
            var cert = certParser.ReadCertificate(certificate.RawData);
            var subjectRdnAttrs = GetRdnAttrs(cert.SubjectDN);
            var issuerRdnAttrs = GetRdnAttrs(cert.IssuerDN);

            // X509Certificate2 returns the dates in local time, so for example 31.12.2024 and
            // 23:59:59 reflect the machine's time zone.
            NotAfter = certificate.NotAfter.ToString("dd.MM.yyyy");
            NotAfterTime = certificate.NotAfter.ToString("HH:mm:ss");
            NotBefore = certificate.NotBefore.ToString("dd.MM.yyyy");
            NotBeforeTime = certificate.NotBefore.ToString("HH:mm:ss");
            SubjectName = cert.SubjectDN.ToString();
            SubjectNameDecoded = subjectRdnAttrs;
            SubjectAltNameDecoded = GetSubjectAlterName(cert);
            IssuerName = cert.IssuerDN.ToString();
            IssuerNameDecoded = issuerRdnAttrs;
            Thumbprint = certificate.Thumbprint;
            Algorithm = certificate.PublicKey.Oid.Value;
            SubjectKeyId = skid;
            SerialNumber = certificate.SerialNumber;
            // When includeCertBody is false the field is null rather than an empty string.
            Base64CertBody = includeCertBody ? Convert.ToBase64String(certificate.RawData) : null;
        }

        /// <summary>
        /// Заполнить информацию о приватном ключе
        /// </summary>
        public CertificateInfo FillPrivateKeyInfo()
        {
            // The provider type is looked up only for GOST certificates that have a private key;
            // otherwise ProviderType keeps its earlier value, which is null on a fresh instance.
            HasPrivateKey = _certificate.CheckIsHasPrivateKey();
            if (HasPrivateKey == true && _certificate.IsGost())
            {
                var privateKeyInfo = _certificate.GetPrivateKeyInfo();

                // If GetPrivateKeyInfo returns null, the null-conditional access leaves
                // ProviderType null instead of throwing.
                ProviderType = (int?)privateKeyInfo?.ProviderType;
            }

            return this;
        }

        /// <summary>
        /// Walks the extensions and takes the first subject key identifier extension, whose
        /// SubjectKeyIdentifier is a hex string. It returns null only for a null certificate and an
        /// empty string when no such extension exists.
        /// </summary>
        private static string GetSkid(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                return null;
            }
            string subjectKeyId = string.Empty;
            var enumerator = certificate.Extensions.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if (!(enumerator.Current is X509SubjectKeyIdentifierExtension item))
                {
                    continue;
                }
                subjectKeyId = item.SubjectKeyIdentifier;
                break;
            }
            return subjectKeyId;
        }

        /// <summary>
        /// Получить атрибуты RDN из сертификата
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        RdnAttribute[] GetRdnAttrs(X509Name name)
        {
            IList oids = name.GetOidList();
            IList rdnValues = name.GetValueList();
            return oids.Cast<Object>().Select((t, i) => new RdnAttribute
            {
                Value = rdnValues[i].ToString(),
                Oid = t.ToString()
            }).ToArray();
        }

        /// <summary>
        /// Получить атрибуты subjectAltName из сертификата
        /// </summary>
        /// <param name="cert"></param>
        static GeneralNameContainer[] GetSubjectAlterName(Org.BouncyCastle.X509.X509Certificate cert)
        {
            var result = new List<GeneralNameContainer>();

            // The returned object wraps the extension's OCTET STRING, and GetOctets unwraps it to
            // the DER of the GeneralNames sequence.
            var sanExtension = cert.GetExtensionValue(X509Extensions.SubjectAlternativeName);

            if (sanExtension == null) {
                // A certificate without subjectAltName yields an empty array, never null.
                return result.ToArray();
            }

            // Keeps only tag 4 (directoryName) entries; DNS names, e-mail addresses and the other
            // forms are dropped.
            var sanNames = GeneralNames
                .GetInstance(Asn1Object.FromByteArray(sanExtension.GetOctets()))
                .GetNames()
                .Where((i) => i.TagNo == 4 && i.Name is X509Name)
                .Select((i) => i.Name)
                .OfType<X509Name>();

            foreach(var sanName in sanNames) {
                IList oids = sanName.GetOidList();
                IList values = sanName.GetValueList();

                // Uses the same index pairing of OIDs and values as GetRdnAttrs.
                var value = oids.Cast<Object>().Select((e, i) => new RdnAttribute {
                    Value = values[i].ToString(),
                    Oid = e.ToString(),
                }).ToArray();

                result.Add(new GeneralNameContainer {
                    TagNo = 4,
                    Value = value
                });
            }

            return result.ToArray();
        }
    }

    public class GeneralNameContainer {
        public int TagNo {get; set;}
        /// <summary>
        /// For the entries built above this holds an RdnAttribute array.
        /// </summary>
        public object Value {get; set;}
    }

    public class CertificateFriendlyInfo
    {
        public string NotBefore { get; set; }
        public string NotAfter { get; set; }
        public string Thumbprint { get; set; }
        public string SubjectName { get; set; }
        public string Algorithm { get; set; }
        public string SubjectKeyId { get; set; }
        public bool? HasPrivateKey { get; set; }
        public int? ProviderType { get; set; }

        public string CommonName { get; set;}
        public string Surname { get; set;}
        public string Name { get; set;}
        public string Country { get; set;}
        public string Locality { get; set;}
        public string Street { get; set;}
        //О
        public string Organisation { get; set;}
        //OU
        public string Department { get; set;}
        public string Post { get; set;}
        public string Ogrnip { get; set;}
        public string Ogrn { get; set;}
        public string Snils { get; set;}
        public string Inn { get; set;}
        public string InnLe { get; set;}
        public string Email { get; set;}
        public string IssuerInn { get; set;}
        public string IssuerInnLe { get; set;}
    }

    public class CertStoreInfo
    {
        /// <summary>
        /// Название хранилища
        /// </summary>
        public string StoreName { get; set; }

        /// <summary>
        /// Уникальный номер
        /// </summary>
        public string Serial { get; set; } 
    }

    /// <summary>
    /// Информационный класс сертификата X509 дополненный хранилищем
    /// </summary>
    public class CertificateInfoVm
    {
        /// <summary>
        /// SKID сертификата
        /// </summary>
        public string Skid { get; set; }

        /// <summary>
        /// Хранилище сертификата
        /// </summary>
        public StoreName StoreName { get; set; }

        /// <summary>
        /// Сертификат в base64
        /// </summary>
        public string CertData { get; set; }

    }

    public class GetCertificateListParams
    {
        public string[] CheckPrivateKeySkids { get; set; }
    }

    public class CheckContainerParams
    {
        public string Skid { get; set; }
    }
}
