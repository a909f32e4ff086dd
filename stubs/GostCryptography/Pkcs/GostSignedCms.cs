// Stand-in for GostCryptography's GOST CMS signing (the package is not served here): a CMS
// SignedData (RFC 5652) built with BouncyCastle's ASN.1 classes and signed with GOST R 34.10-2012
// (256) over GOST R 34.11-2012 (256), as RFC 4490 lays out for GOST.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GostCryptography.Base;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using BcContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using CmsSigner = System.Security.Cryptography.Pkcs.CmsSigner;
using ContentInfo = System.Security.Cryptography.Pkcs.ContentInfo;
using Time = Org.BouncyCastle.Asn1.Cms.Time;
using BcAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;

namespace GostCryptography.Pkcs
{
    /// <summary>
    /// One signer; signed attributes contentType, messageDigest and signingTime; the signer's
    /// certificate is included unless the signer's IncludeOption is None (the chain above it is
    /// not looked up).
    /// </summary>
    public class GostSignedCms
    {
        private readonly ContentInfo _contentInfo;
        private readonly bool _detached;
        private SignerInfo _signerInfo;
        private Asn1Set _certificates;

        public GostSignedCms(ContentInfo contentInfo, bool detached)
        {
            _contentInfo = contentInfo;
            _detached = detached;
        }

        /// <summary>
        /// Signs with the key of the container that the signer's certificate is installed in.
        /// </summary>
        public void ComputeSignature(CmsSigner signer)
        {
            var certificate = signer.Certificate ?? throw new CryptographicException("Не задан сертификат подписанта.");
            var key = (GostAsymmetricAlgorithm)certificate.GetPrivateKeyAlgorithm();
            var bcCertificate = X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(certificate.RawData));

            byte[] contentHash;
            using (var hash = key.CreateHashAlgorithm())
                contentHash = hash.ComputeHash(_contentInfo.Content);

            var signedAttributes = new DerSet(
                new BcAttribute(CmsAttributes.ContentType, new DerSet(new DerObjectIdentifier(_contentInfo.ContentType.Value))),
                new BcAttribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(contentHash))),
                new BcAttribute(CmsAttributes.SigningTime, new DerSet(new Time(DateTime.UtcNow))));

            byte[] signature;
            using (var hash = key.CreateHashAlgorithm())
                signature = key.CreateSignature(hash.ComputeHash(signedAttributes.GetEncoded(Asn1Encodable.Der)));

            _signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(bcCertificate.Issuer, bcCertificate.SerialNumber)),
                new AlgorithmIdentifier(new DerObjectIdentifier(GostHashAlgorithm.Oid)),
                signedAttributes,
                new AlgorithmIdentifier(new DerObjectIdentifier(GostAsymmetricAlgorithm.PublicKeyOid)),
                new DerOctetString(signature),
                null);
            _certificates = signer.IncludeOption == X509IncludeOption.None ? null : new DerSet(bcCertificate);
        }

        /// <summary>
        /// DER of the ContentInfo holding the SignedData.
        /// </summary>
        public byte[] Encode()
        {
            if (_signerInfo == null)
                throw new CryptographicException("Подпись не вычислена.");

            var content = new BcContentInfo(new DerObjectIdentifier(_contentInfo.ContentType.Value),
                _detached ? null : new DerOctetString(_contentInfo.Content));
            var signedData = new SignedData(
                new DerSet(new AlgorithmIdentifier(new DerObjectIdentifier(GostHashAlgorithm.Oid))),
                content, _certificates, null, new DerSet(_signerInfo));
            return new BcContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
        }
    }
}
