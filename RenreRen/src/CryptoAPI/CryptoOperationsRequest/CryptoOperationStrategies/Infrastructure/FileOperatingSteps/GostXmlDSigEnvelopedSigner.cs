/*
 * Signing step that embeds an enveloped XMLDSig signature with GOST algorithms into an XML file.
 * Handle loads the file at the incoming path and signs it with the certificate whose subject key
 * id was given to the constructor. It writes the signed document to that path plus .sig as UTF-8
 * without BOM and passes the new path on through base.Handle. The digest and signature algorithm
 * identifiers are read from the certificate's public key, so the same code serves whichever GOST
 * key the certificate holds. Without the Sign flag the file passes through unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using GostCryptography.Base;
using GostCryptography.Xml;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    internal class GostXmlDSigEnvelopedSigner : AbstractFileOperation
    {
        private readonly ICryptoEngine _cryptoEngine;
        private readonly string _subjectKeyId;

        public GostXmlDSigEnvelopedSigner(ICryptoEngine cryptoEngine, string subjectKeyId, System.Guid? resultFileId)
            : base(resultFileId)
        {
            _subjectKeyId = subjectKeyId;
            _cryptoEngine = cryptoEngine;
        }

        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            var resultFilePath = filePath + ".sig";
            var doc = SignXmlFileAtPath(filePath);

            // Создаем файл
            using (var xmlWriter = new XmlTextWriter(resultFilePath, new UTF8Encoding(false)))
            {
                doc.WriteTo(xmlWriter);
            }

            base.Handle(file, resultFilePath);
        }

        /// <summary>
        /// Only the Sign flag decides; the other FileOperations flags are ignored here.
        /// </summary>
        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return !fileOperation.HasFlag(FileOperation.Sign);
        }

        private XmlDocument SignXmlFileAtPath(string filePath)
        {
            
            var document = new XmlDocument();
            document.Load(filePath);

            // The certificate is looked up by hex subject key id in the My store.
            var certificate = _cryptoEngine
                              .FindX509CertificateByHexSKID(_subjectKeyId, StoreName.My);
            var signedXml = new GostSignedXml(document);

            signedXml.SetSigningCertificate(certificate);

            // Uri "" references the whole document. The enveloped transform removes the Signature
            // element before digesting, which is what allows the signature to be appended inside
            // the root afterwards.
            var reference = new Reference
            {
                Uri = "",
                DigestMethod = GetDigestMethod(certificate)
            };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            // Exclusive canonicalization is applied after the enveloped transform, on the document
            // without its signature.
            reference.AddTransform(new XmlDsigExcC14NTransform());

            signedXml.AddReference(reference);

            // SignedInfo is canonicalized with the same exclusive C14N that the reference uses.
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = GetSignatureMethod(certificate);
            
            // Embeds the signing certificate so a verifier can take the key from the signature
            // itself.
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;

            signedXml.ComputeSignature();

            var xmlSignature = signedXml.GetXml();

            // ImportNode makes the signature element belong to this document; it is then appended
            // as the root's last child.
            document.DocumentElement.AppendChild(document.ImportNode(xmlSignature, true));

            return document;
        }

        /// <summary>
        /// Creates the hash algorithm that matches the key and returns its name; both objects are
        /// disposed once the name has been read.
        /// </summary>
        private static string GetDigestMethod(X509Certificate2 certificate)
        {
            using (var publicKey = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm())
            using (var hashAlgorithm = publicKey.CreateHashAlgorithm())
                return hashAlgorithm.AlgorithmName;
        }

        private static string GetSignatureMethod(X509Certificate2 certificate)
        {
            using (var publicKey = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm())
                return publicKey.SignatureAlgorithm;
        }
    }
}
