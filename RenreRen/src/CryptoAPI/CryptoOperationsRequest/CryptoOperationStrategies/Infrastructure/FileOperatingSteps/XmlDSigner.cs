/*
 * Produces an enveloped XML signature over the current file when the Sign flag is set, using the
 * user's certificate found by subject key id and GOST algorithms derived from its public key. A
 * Signature element holding a digest of the whole document and an empty SignatureValue is
 * appended, and the document is reparsed. Its SignedInfo is then canonicalized and signed through
 * the crypto engine, and the result is saved beside the input with a .signed suffix. That path is
 * passed on, and a step with no following steps records its bytes under the sign file id.
 */
using System;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using RenreRen.Common;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using GostCryptography.Base;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public class XmlDSigner : AbstractFileOperation
    {
        private readonly ICryptoEngine _cryptoEngine;
        private readonly string _subjectKeyId;
        private readonly X509Certificate2 _userCertificate;


        public XmlDSigner(ICryptoEngine cryptoEngine, LocalSignRequestSignVm localSignRequestSign) : base(localSignRequestSign.SignFileId)
        {
            _cryptoEngine = cryptoEngine;
            _subjectKeyId = localSignRequestSign.SubjectKeyId;
            // Looked up once here and reused for the algorithm names, the digest and the KeyInfo
            // element.
            _userCertificate = _cryptoEngine.FindX509CertificateByHexSKID(_subjectKeyId, StoreName.My);
        }

        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            var resultFilePath = SignXmlFileAtPath(filePath);
            base.Handle(file, resultFilePath);
        }

        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return (fileOperation & FileOperation.Sign) != FileOperation.Sign;
        }

        private string SignXmlFileAtPath(string xmlFilePath)
        {
            var xmlDoc = new XmlDocument { PreserveWhitespace = true };
            // Whitespace is preserved in every document here because it changes the canonical
            // bytes, and so the digest and the signature.
            xmlDoc.Load(xmlFilePath);
            var dsSignatureXmlNode = BuildSignatureNode(xmlDoc);
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(dsSignatureXmlNode, true));
            var xmlSignedInfo = new XmlDocument { PreserveWhitespace = true };
            // Reloading from the serialized text turns the xmlns attribute set on Signature into
            // the real namespace of it and its children, which CreateElement without a namespace
            // does not do.
            xmlSignedInfo.LoadXml(xmlDoc.InnerXml);
            // Only SignedInfo is canonicalized and signed; the document content is covered by the
            // DigestValue that SignedInfo already holds.
            var bytes = GetCanonicalizedBytes(xmlSignedInfo.GetElementsByTagName("SignedInfo")[0].OuterXml);
            xmlSignedInfo.GetElementsByTagName("SignatureValue")[0].InnerText = GetSignature(bytes);
            var fileInfo = new System.IO.FileInfo(xmlFilePath);
            // For example, /tmp/a.xml is saved as /tmp/a.xml.signed, replacing any existing file
            // of that name.
            var signFilePath = System.IO.Path.Combine(fileInfo.DirectoryName, fileInfo.Name) + ".signed";
            xmlSignedInfo.Save(signFilePath);
            return signFilePath;
        }

        /// <summary>
        /// Build minimal signature.
        /// </summary>
        private XmlNode BuildSignatureNode(XmlDocument xmlDoc)
        {
            var signatureXml = xmlDoc.CreateElement("Signature");
            SetAttributeValue(signatureXml, "xmlns", "http://www.w3.org/2000/09/xmldsig#");
            var signedInfoXml = signatureXml.AppendChild(xmlDoc.CreateElement("SignedInfo"));
            SetAttributeValue(signedInfoXml.AppendChild(xmlDoc.CreateElement("CanonicalizationMethod")), "Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#");
            SetAttributeValue(signedInfoXml.AppendChild(xmlDoc.CreateElement("SignatureMethod")), "Algorithm", GetSignatureMethod(_userCertificate));
            var referenceXml = signedInfoXml.AppendChild(xmlDoc.CreateElement("Reference"));
            // An empty URI references the whole document, and the enveloped-signature transform
            // removes the signature itself from what is digested.
            SetAttributeValue(referenceXml, "URI", string.Empty);
            var transformsXml = referenceXml.AppendChild(xmlDoc.CreateElement("Transforms"));
            SetAttributeValue(transformsXml.AppendChild(xmlDoc.CreateElement("Transform")), "Algorithm", "http://www.w3.org/2000/09/xmldsig#enveloped-signature");
            SetAttributeValue(transformsXml.AppendChild(xmlDoc.CreateElement("Transform")), "Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#");
            SetAttributeValue(referenceXml.AppendChild(xmlDoc.CreateElement("DigestMethod")), "Algorithm", GetDigestMethod(_userCertificate));
            var digestValueXml = xmlDoc.CreateElement("DigestValue");
            // The digest is taken before the node is appended, from the document as loaded, and is
            // canonicalized the same way the Transforms declare.
            var bytes = GetCanonicalizedBytes(xmlDoc);
            digestValueXml.InnerText = GetHash(bytes, _userCertificate);
            referenceXml.AppendChild(digestValueXml);
            // Left empty here and filled in after SignedInfo is canonicalized and signed.
            signatureXml.AppendChild(xmlDoc.CreateElement("SignatureValue"));
            var keyInfoXml = signatureXml.AppendChild(xmlDoc.CreateElement("KeyInfo"));
            // The X509Data element built by the library holds the certificate as base64 text,
            // which is copied in.
            keyInfoXml.AppendChild(xmlDoc.CreateElement("X509Data"))
                .AppendChild(xmlDoc.CreateElement("X509Certificate"))
                    .InnerText = new KeyInfoX509Data(_userCertificate).GetXml().InnerText;

            return signatureXml;
        }

        private string GetSignature(byte[] data)
        {
            var dataFile = Utils.GetNewTempFilePath();
            System.IO.File.WriteAllBytes(dataFile, data);
            try
            {
                // The engine signs the temp file and returns hex. Those bytes are decoded, their
                // order is reversed, and the result is base64-encoded. The temp file is deleted
                // whether or not signing throws.
                return Convert.ToBase64String(HexUtil.ToByteArray(_cryptoEngine.SignFileEx(dataFile, _subjectKeyId)).Reverse().ToArray());
            }
            finally
            {
                System.IO.File.Delete(dataFile);
            }
        }

        private static string GetDigestMethod(X509Certificate2 certificate)
        {
            // The public key algorithm is cast to the GOST type, so a certificate with another key
            // type makes the cast throw.
            using (var algorithm = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm())
            using (var hashAlgorithm = algorithm.CreateHashAlgorithm())
            {
                return hashAlgorithm.AlgorithmName;
            }
        }

        private static string GetSignatureMethod(X509Certificate2 certificate)
        {
            using (var algorithm = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm())
            {
                return algorithm.SignatureAlgorithm;
            }
        }

        private static byte[] GetCanonicalizedBytes(string xml)
        {
            var xmlDoc = new XmlDocument { PreserveWhitespace = true };
            xmlDoc.LoadXml(xml);
            return GetCanonicalizedBytes(xmlDoc);
        }

        private static byte[] GetCanonicalizedBytes(XmlDocument xmlDoc)
        {
            // Applies the enveloped-signature transform and then exclusive canonicalization, the
            // pair declared in the Reference, so digesting and signing follow identical rules.
            var xmlDsigEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform();
            Transform transform = new XmlDsigExcC14NTransform();
            var input = PrepareInput(xmlDoc);
            xmlDsigEnvelopedSignatureTransform.LoadInput(input);
            var transformResult = (XmlDocument)xmlDsigEnvelopedSignatureTransform.GetOutput(typeof(XmlDocument));
            transform.LoadInput(transformResult);
            return ((System.IO.MemoryStream)transform.GetOutput(typeof(System.IO.Stream))).ToArray();
        }

        private static XmlDocument PrepareInput(XmlDocument document)
        {
            // Copies the document through a reader with no resolver, so no external resources are
            // fetched, while DTDs are still parsed and the base URI is kept.
            var transformable = new XmlDocument { PreserveWhitespace = true };
            var settings = new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Parse };
            using (var reader = new System.IO.StringReader(document.OuterXml))
            using (var xr = XmlReader.Create(reader, settings, document.BaseURI))
                transformable.Load(xr);
            return transformable;
        }

        private static string GetHash(byte[] data, X509Certificate2 certificate)
        {
            using (var algorithm = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm())
            using (var hashAlgorithm = algorithm.CreateHashAlgorithm())
            using (var stream = new System.IO.MemoryStream(data))
            {
                return Convert.ToBase64String(hashAlgorithm.ComputeHash(stream));
            }
        }

        /// <summary>
        /// A null node is ignored. An existing attribute gets the new value; otherwise one is
        /// created through the owner document and appended.
        /// </summary>
        private static void SetAttributeValue(XmlNode node, string name, string value)
        {
            if (node == null)
                return;
            if (node.Attributes?[name] != null)
            {
                node.Attributes[name].Value = value;
            }
            else
            {
                var xmlAttribute = node.OwnerDocument.CreateAttribute(name);
                xmlAttribute.Value = value;
                node.Attributes.Append(xmlAttribute);
            }
        }
    }
}
