/*
 * Turns a plain SOAP envelope into one whose Body is a single XML-encrypted element for exactly
 * one recipient. The source content is encoded as UTF-8 and passed to the crypto engine with the
 * recipient id and StoreName.AddressBook. The returned wrapped key and ciphertext are written into
 * a fixed template, together with the source Header and the sender's own certificate. The source
 * document is only read, and a new document is returned.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Helpers;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using NLog;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss;

public class FssSoapXmlEncrypter : IFssSoapEncrypter
{
    private readonly ICryptoEngine _cryptoEngine;
    private readonly string _subjectKeyId;
    /// <summary>
    /// The Body carries wsu:Id "body", and EncryptSoapMessage fills three placeholders:
    /// X509Certificate, the CipherValue inside EncryptedKey for the wrapped key, and the outer
    /// CipherValue for the content. The URIs declare GOST 28147 for the content and
    /// transport-gost2001 for the key.
    /// </summary>
    private const string SoapEncryptTemplate = @"
            <soapenv:Envelope
                xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/""
                xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""
                xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd""
                xmlns:ds=""http://www.w3.org/2000/09/xmldsig#""
                xmlns:xenc=""http://www.w3.org/2001/04/xmlenc#"">
              <soapenv:Header />
              <soapenv:Body wsu:Id=""body"">
                <xenc:EncryptedData Type=""http://www.w3.org/2001/04/xmlenc#Element"">
                  <xenc:EncryptionMethod Algorithm=""urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"" />
                  <ds:KeyInfo>
                    <xenc:EncryptedKey>
                      <xenc:EncryptionMethod Algorithm=""urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001"" />
                      <ds:KeyInfo>
                        <ds:X509Data>
                          <ds:X509Certificate />
                        </ds:X509Data>
                      </ds:KeyInfo>
                      <xenc:CipherData>
                        <xenc:CipherValue />
                      </xenc:CipherData>
                    </xenc:EncryptedKey>
                  </ds:KeyInfo>
                  <xenc:CipherData>
                    <xenc:CipherValue />
                  </xenc:CipherData>
                </xenc:EncryptedData>
              </soapenv:Body>
            </soapenv:Envelope>
            ";

    public FssSoapXmlEncrypter(ICryptoEngine cryptoEngine, string subjectKeyId)
    {
        _cryptoEngine = cryptoEngine;
        _subjectKeyId = subjectKeyId;
    }

    public XmlDocument EncryptSoapMessage(XmlDocument soapXmlDocument, LocalSignRequestFileVm file)
    {
        // Single throws when ReceiverSubjectKeyIds is empty or has more than one entry, so this
        // path supports one recipient only.
        var recipientSkid = file.ReceiverSubjectKeyIds.Single();
    
        var xmlContent = XmlHelper.GetContent(soapXmlDocument);
        var contentBytes = System.Text.Encoding.UTF8.GetBytes(xmlContent);
        var encryptedInfo = _cryptoEngine.EncryptData(contentBytes, recipientSkid,_subjectKeyId, StoreName.AddressBook);
        
        var soapXml = new XmlDocument();
        soapXml.LoadXml(SoapEncryptTemplate);
        
        // XPath matches prefixes by namespace URI. This manager therefore also resolves queries
        // against the source document, even though it was built on the template's name table.
        var nsManager = new XmlNamespaceManager(soapXml.NameTable);
        nsManager.AddNamespace("xenc", "http://www.w3.org/2001/04/xmlenc#");
        nsManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
        nsManager.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
        
        var sourceSoapHeader = soapXmlDocument.SelectSingleNode("soapenv:Envelope/soapenv:Header", nsManager);
        var soapEncryptHeader = soapXml.SelectSingleNode("soapenv:Envelope/soapenv:Header", nsManager);
        // The Header is copied as inner XML and left unencrypted, so its content stays readable in
        // the output while the Body is replaced.
        soapEncryptHeader.InnerXml = sourceSoapHeader.InnerXml;
        
        var soapEncryptCertificate = soapXml.SelectSingleNode("//ds:X509Certificate", nsManager);
        // The certificate placed here is the sender's, fetched from the My store by _subjectKeyId,
        // not the recipient's.
        soapEncryptCertificate.InnerText = GetBase64CertificateData();

        var encryptedDataElementXmlNode = soapXml.SelectSingleNode("//xenc:EncryptedData", nsManager);
        encryptedDataElementXmlNode.SelectSingleNode("ds:KeyInfo/xenc:EncryptedKey/xenc:CipherData/xenc:CipherValue", nsManager).InnerText = encryptedInfo.EncryptedKey;
        encryptedDataElementXmlNode.SelectSingleNode("xenc:CipherData/xenc:CipherValue", nsManager).InnerText = encryptedInfo.EncryptedData;

        return soapXml;
    }

    private string GetBase64CertificateData()
    {
        var certificate = _cryptoEngine.FindX509CertificateByHexSKID(_subjectKeyId, StoreName.My);
        return Convert.ToBase64String(certificate.RawData);
    }
}
