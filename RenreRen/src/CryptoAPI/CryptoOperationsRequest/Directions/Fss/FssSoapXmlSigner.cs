/*
 * Fills pre-built WS-Security signature blocks in a SOAP message with GOST XML signatures.
 * SignSoapMessage walks each wsse:Security header, reading its actor and the Reference URI already
 * in its Signature template, and SignNode signs the element carrying that Id. ApplySignature then
 * swaps the computed SignedInfo and SignatureValue into the existing Signature, writes the
 * certificate into BinarySecurityToken and points KeyInfo at it. The digest and signature
 * algorithms follow the certificate's key.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using GostCryptography.Base;
using GostCryptography.Xml;
using NLog;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss;

/// <summary>
/// Подписываем SOAP XML сообщения к ФСС
/// </summary>
/// <param name="cryptoEngine">Движок Крипто операций, но конкретно мне нужен только деринг SubjectKeyId в сертификат</param>
public class FssSoapXmlSigner : IFssSoapXmlSigner
{
    protected readonly ICryptoEngine CryptoEngine;
    protected readonly string SubjectKeyId;

    private XmlNamespaceManager _nsManager;

    /// <summary>
    /// Built on first use with its own NameTable and kept for the instance. Prefixes are matched by
    /// namespace URI, so it works on any message document.
    /// </summary>
    protected XmlNamespaceManager NsManager
    {
        get
        {
            if (_nsManager == null)
            {
                _nsManager = new XmlNamespaceManager(new NameTable());
                _nsManager.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
                _nsManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                _nsManager.AddNamespace("wsse",
                    "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            }

            return _nsManager;
        }
    }

    public FssSoapXmlSigner(ICryptoEngine cryptoEngine, string subjectKeyId)
    {
        CryptoEngine = cryptoEngine;
        SubjectKeyId = subjectKeyId;
    }

    public virtual XmlDocument SignSoapMessage(XmlDocument soapMessage, LocalSignRequestFileVm file)
    {
        var certificate = CryptoEngine.FindX509CertificateByHexSKID(SubjectKeyId, StoreName.My);

        // Each Security header is signed separately, all with the one certificate fetched above.
        var securityNodes = soapMessage.SelectNodes("//wsse:Security", NsManager);
        if (securityNodes != null)
            foreach (XmlNode securityNode in securityNodes)
            {
                var actorName = securityNode.SelectSingleNode("@soapenv:actor", NsManager)?.InnerText;
                var refId = securityNode.SelectSingleNode("ds:Signature/ds:SignedInfo/ds:Reference/@URI",
                    NsManager)?.InnerText;

                // Finds the element whose attribute with local name Id, in any namespace, equals
                // the URI without its leading '#'. For example, a Reference URI of "#body" matches
                // an element such as soapenv:Body wsu:Id="body".
                SignNode(soapMessage, securityNode,
                    nodeToSignFunc: (XmlDocument xml, string refId) =>
                        xml.SelectSingleNode($"//*[@*[local-name()='Id' and . =\"{refId.TrimStart('#')}\"]]") as XmlElement,
                    refId, actorName, certificate);
            }

        return soapMessage;
    }

    /// <summary>
    /// Protected so that derived signers overriding SignSoapMessage can reuse it. With a null
    /// nodeToSignFunc, the default Id lookup of GostSignedXml is kept.
    /// </summary>
    protected XmlDocument SignNode(XmlDocument messageXml, XmlNode securityNode,
        Func<XmlDocument, string?, XmlElement>? nodeToSignFunc, string? refId, string? actorName,
        X509Certificate2 certificate)
    {
        var signedXml = new GostSignedXml(messageXml);
        signedXml.SetSigningCertificate(certificate);

        if (nodeToSignFunc != null)
            signedXml.GetIdElementHandler = (xmlDocument, refIdValue) => nodeToSignFunc(xmlDocument, refIdValue);

        // With no refId the Uri is empty, which in XML-DSig means the whole document. The
        // enveloped-signature transform keeps the Signature itself out of the digest, and
        // exclusive C14N canonicalizes the rest.
        var reference = new Reference
        {
            Uri = refId ?? "",
            DigestMethod = GetDigestMethod(certificate),
        };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigExcC14NTransform());

        signedXml.AddReference(reference);
        signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        signedXml.SignedInfo.SignatureMethod = GetSignatureMethod(certificate);

        // This KeyInfo only feeds ComputeSignature. In the message, ApplySignature replaces
        // KeyInfo's content with a token reference.
        var keyInfo = new KeyInfo
        {
            Id = actorName
        };
        keyInfo.AddClause(new KeyInfoX509Data(certificate));
        signedXml.KeyInfo = keyInfo;
        signedXml.ComputeSignature();

        ApplySignature(securityNode, signedXml.GetXml(), actorName, Convert.ToBase64String(certificate.RawData));

        return messageXml;
    }

    private void ApplySignature(XmlNode securityNode, XmlNode signatureXml, string? actorName,
        string base64Certificate)
    {
        var signatureNode = securityNode.SelectSingleNode("ds:Signature", NsManager);
        signatureNode.RemoveChild(signatureNode.SelectSingleNode("ds:SignatureValue", NsManager));
        signatureNode.RemoveChild(signatureNode.SelectSingleNode("ds:SignedInfo", NsManager));

        // Both calls prepend, so SignedInfo, inserted last, ends up first and SignatureValue
        // second, which is the XML-DSig element order. The template's KeyInfo stays after them.
        signatureNode.PrependChild(signatureXml.SelectSingleNode("ds:SignatureValue", NsManager));
        signatureNode.PrependChild(signatureXml.SelectSingleNode("ds:SignedInfo", NsManager));

        var keyInfoNode = signatureNode.SelectSingleNode("ds:KeyInfo", NsManager);
        var securityDataNode = securityNode.SelectSingleNode("wsse:BinarySecurityToken", NsManager);
        securityDataNode.InnerText = base64Certificate;

        // The reference target is "#" plus the actor name. Its ValueType and EncodingType are
        // copied from BinarySecurityToken, which must carry both attributes.
        keyInfoNode.InnerXml = $@"<wsse:SecurityTokenReference>
    <wsse:Reference URI=""#{actorName}""
                    ValueType=""{securityDataNode.Attributes["ValueType"].Value}""
                    EncodingType=""{securityDataNode.Attributes["EncodingType"].Value}""></wsse:Reference>
</wsse:SecurityTokenReference>";
    }

    private static string GetDigestMethod(X509Certificate2 certificate)
    {
        // The digest URI is the name of the hash algorithm that the certificate's public key
        // creates, so it always matches the key's GOST variant.
        using var key = (GostAsymmetricAlgorithm)X509CertificateHelper.GetPublicKeyAlgorithm(certificate);
        using var hashAlgorithm = key.CreateHashAlgorithm();

        return hashAlgorithm.AlgorithmName;
    }

    private static string GetSignatureMethod(X509Certificate2 certificate)
    {
        using var key = (GostAsymmetricAlgorithm)X509CertificateHelper.GetPublicKeyAlgorithm(certificate);
        return key.SignatureAlgorithm;
    }
}
