/*
 * Encrypts a SOAP envelope for SEDO exchange with a single recipient. Before encrypting, the
 * sender's certificate is appended to the source Header as a ds:X509Certificate element, so it
 * travels inside the encrypted content. The whole serialized source is then encrypted by the
 * crypto engine and placed in a Body-only template that also carries the recipient's certificate.
 * Unlike FssSoapXmlEncrypter, the output has no Header and the caller's document is changed.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Helpers;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Sedo;

/// <summary>
/// Шифрование SOAP сообщений для СЭДО
/// </summary>
public class FssSedoSoapXmlEncrypter : IFssSoapEncrypter
{
    private readonly ICryptoEngine _cryptoEngine;
    private readonly string _subjectKeyId;
    /// <summary>
    /// Uses default namespaces instead of prefixes. The xenc, ds and soapenv prefixes in the
    /// queries below still match, because XPath resolves them by namespace URI.
    /// </summary>
    private const string SOAP_ENCRYPT_TEMPLATE = @"
<Envelope xmlns=""http://schemas.xmlsoap.org/soap/envelope/"">
  <Body>
    <EncryptedData Type=""http://www.w3.org/2001/04/xmlenc#Element""
      xmlns=""http://www.w3.org/2001/04/xmlenc#"">
      <EncryptionMethod Algorithm=""urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"" />
      <KeyInfo xmlns=""http://www.w3.org/2000/09/xmldsig#"">
        <EncryptedKey xmlns=""http://www.w3.org/2001/04/xmlenc#"">
          <EncryptionMethod Algorithm=""urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001"" />
          <KeyInfo xmlns=""http://www.w3.org/2000/09/xmldsig#"">
            <X509Data>
              <X509Certificate />
            </X509Data>
          </KeyInfo>
          <CipherData>
            <CipherValue />
          </CipherData>
        </EncryptedKey>
      </KeyInfo>
      <CipherData>
        <CipherValue />
      </CipherData>
    </EncryptedData>
  </Body>
</Envelope>";

    public FssSedoSoapXmlEncrypter(ICryptoEngine cryptoEngine, string subjectKeyId)
    {
        _cryptoEngine = cryptoEngine;
        _subjectKeyId = subjectKeyId;
    }

    public XmlDocument EncryptSoapMessage(XmlDocument soapXmlDocument, LocalSignRequestFileVm file)
    {
        var nsManager = new XmlNamespaceManager(soapXmlDocument.NameTable);
        nsManager.AddNamespace("xenc", "http://www.w3.org/2001/04/xmlenc#");
        nsManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
        nsManager.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");

        // Must run before GetContent, or the sender certificate would be missing from the
        // encrypted payload.
        AddSenderCertificate(soapXmlDocument, nsManager);

        var toEncrypt = XmlHelper.GetContent(soapXmlDocument);
        // Single throws when there are zero or several receiver ids.
        var recipientSkid = file.ReceiverSubjectKeyIds.Single();
        var encryptedInfo = _cryptoEngine.EncryptData(System.Text.Encoding.UTF8.GetBytes(toEncrypt),
            recipientSkid, _subjectKeyId, StoreName.AddressBook);
        
        var encryptTemplate = new XmlDocument();
        encryptTemplate.LoadXml(SOAP_ENCRYPT_TEMPLATE);
        
        // The certificate in EncryptedKey's inner KeyInfo is the recipient's, from the AddressBook
        // store, not the sender's.
        AddRecipientCertificate(encryptTemplate, recipientSkid, nsManager);

        var encryptedDataElement =
            encryptTemplate.SelectSingleNode("//xenc:EncryptedData", nsManager);

        // The wrapped session key goes into EncryptedKey's CipherValue, and the content ciphertext
        // goes into the outer CipherData.
        encryptedDataElement.SelectSingleNode("ds:KeyInfo/xenc:EncryptedKey/xenc:CipherData/xenc:CipherValue",
            nsManager).InnerText = encryptedInfo.EncryptedKey;
        encryptedDataElement.SelectSingleNode("xenc:CipherData/xenc:CipherValue", nsManager).InnerText =
            encryptedInfo.EncryptedData;

        return encryptTemplate;
    }

    private void AddSenderCertificate(XmlDocument signedSoapXml, XmlNamespaceManager nsManager)
    {
        var header = signedSoapXml.SelectSingleNode("soapenv:Envelope/soapenv:Header", nsManager);
        // CreateNode with no prefix gives an element in the XML-DSig namespace, which declares it
        // as its default namespace when serialized.
        var certificateXmlNode =
            signedSoapXml.CreateNode(XmlNodeType.Element, "X509Certificate", SignedXml.XmlDsigNamespaceUrl);

        var certificate = _cryptoEngine.FindX509CertificateByHexSKID(_subjectKeyId, StoreName.My);
        certificateXmlNode.InnerText = Convert.ToBase64String(certificate.RawData);

        // Appended as the last child of Header, after any header content already there.
        header!.AppendChild(certificateXmlNode);
    }

    private void AddRecipientCertificate(XmlDocument encryptTemplate, string recipientSkid, XmlNamespaceManager nsManager)
    {
        var certificate = _cryptoEngine.FindX509CertificateByHexSKID(recipientSkid, StoreName.AddressBook);

        // This absolute path matches only because the template's root is a SOAP Envelope whose
        // Body holds EncryptedData directly.
        encryptTemplate.SelectSingleNode(
            "soapenv:Envelope/soapenv:Body/xenc:EncryptedData/ds:KeyInfo/xenc:EncryptedKey/ds:KeyInfo/ds:X509Data/ds:X509Certificate",
            nsManager).InnerText = Convert.ToBase64String(certificate.RawData);
    }
}
