/*
 * Decrypts an encrypted SOAP message into raw bytes with the key named by the subject key id given
 * at construction. DecryptSoapMessage first hands the wrapped key and the content cipher values to
 * the crypto engine. If that throws CryptoApiException, it parses the same EncryptedData with the
 * GostCryptography XML types instead and unwraps the session key with the private key of the local
 * certificate.
 */
using System;
using System.Security.Cryptography;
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

public class FssSoapDecrypter : IFssSoapDecrypter
{
    private readonly ICryptoEngine _cryptoEngine;
    private readonly string _subjectKeyId;

    public FssSoapDecrypter(ICryptoEngine cryptoEngine, string subjectKeyId)
    {
        _cryptoEngine = cryptoEngine;
        _subjectKeyId = subjectKeyId;
    }


    public byte[] DecryptSoapMessage(XmlDocument soapXmlDocument, LocalSignRequestFileVm file)
    {
        // Both decrypt paths resolve their xenc and ds XPath queries through this manager, so both
        // prefixes must be registered here.
        var nsManager = new XmlNamespaceManager(soapXmlDocument.NameTable);
        nsManager.AddNamespace("xenc", "http://www.w3.org/2001/04/xmlenc#");
        nsManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

        try
        {
            // Only a CryptoApiException leads to the GostCryptography fallback; any other
            // exception from this path reaches the caller.
            return DecryptWithAtcl(soapXmlDocument, nsManager);
        }
        catch (CryptoApiException)
        {
            return DecryptWithGostCryptography(soapXmlDocument, nsManager);
        }
    }

    private byte[] DecryptWithAtcl(XmlDocument encryptedXml, XmlNamespaceManager nsManager)
    {
        // Takes the first EncryptedData in document order. The first CipherValue below its KeyInfo
        // is the wrapped session key inside EncryptedKey, while the CipherValue directly under
        // EncryptedData/CipherData holds the encrypted content.
        var encryptedData = encryptedXml.SelectSingleNode("//xenc:EncryptedData", nsManager);
        var cipherValue = encryptedData.SelectSingleNode("ds:KeyInfo", nsManager)
            .SelectSingleNode(".//xenc:CipherValue", nsManager).InnerText;
        var encryptedData_Content = encryptedData.SelectSingleNode("xenc:CipherData", nsManager)
            .SelectSingleNode("xenc:CipherValue", nsManager).InnerText;

        return _cryptoEngine.DecryptData(cipherValue, encryptedData_Content, _subjectKeyId);
    }

    public byte[] DecryptWithGostCryptography(XmlDocument encryptedXmlDocument, XmlNamespaceManager nsManager)
    {
        var certificate = _cryptoEngine.FindX509CertificateByHexSKID(_subjectKeyId, StoreName.My);
        var encryptedXml = new GostEncryptedXml(encryptedXmlDocument);

        var encryptedDataElement =
            (XmlElement)encryptedXmlDocument.SelectSingleNode("//xenc:EncryptedData", nsManager);

        var encryptedData = new EncryptedData();
        encryptedData.LoadXml(encryptedDataElement);

        SymmetricAlgorithm symmetricKey = null;
        // Clauses of other kinds are skipped. If several EncryptedKey clauses are present, each is
        // decrypted and the last one overwrites symmetricKey.
        foreach (var next in encryptedData.KeyInfo)
        {
            if ((next as KeyInfoEncryptedKey)?.EncryptedKey is { } encryptedKey)
            {
                var privateKey = (GostAsymmetricAlgorithm)X509CertificateHelper.GetPrivateKeyAlgorithm(certificate);
                symmetricKey = GostEncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, privateKey);
            }
        }

        if (symmetricKey != null)
            return encryptedXml.DecryptData(encryptedData, symmetricKey);

        // Reached when KeyInfo held no EncryptedKey, so there is no session key to decrypt with.
        throw new InvalidOperationException("Не удалось расшифровать SOAP сообщение от ФСС.");
    }
    
}
