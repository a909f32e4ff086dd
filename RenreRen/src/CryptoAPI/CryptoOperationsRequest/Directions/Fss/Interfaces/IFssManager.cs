/*
 * Interfaces for one FSS direction of SOAP processing. IFssManagerFactory builds an IFssManager
 * from a SignFormat and the file's additional data. The manager bundles four handlers, which
 * IFssServicesFactory can also create one by one. By their signatures, the generator returns
 * envelope text built from a file and its payload. The signer and the encrypter each take and
 * return an XmlDocument. The decrypter turns an XmlDocument back into bytes.
 */
using System.Xml;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Enums;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces
{
    /// <summary>
    /// Набор обработчиков SOAP-сообщений одного направления ФСС.
    /// </summary>
    public interface IFssManager
    {
        IFssSoapXmlSigner SoapXmlSigner { get; }
        IFssSoapXmlGenerator SoapXmlGenerator { get; }
        IFssSoapEncrypter SoapEncrypter { get; }
        IFssSoapDecrypter SoapDecrypter { get; }
    }

    public interface IFssManagerFactory
    {
        /// <summary>
        /// additionalData has the same object type as LocalSignRequestFileVm.AdditionalData.
        /// </summary>
        IFssManager Create(SignFormat signFormat, object additionalData);
    }

    public interface IFssServicesFactory
    {
        IFssSoapXmlSigner CreateSoapXmlSigner();
        IFssSoapXmlGenerator CreateSoapXmlGenerator();
        IFssSoapEncrypter CreateSoapEncrypter();
        IFssSoapDecrypter CreateSoapDecrypter();
    }

    public interface IFssSoapXmlSigner
    {
        /// <summary>
        /// Takes the parsed envelope, so the generator's string has to be loaded into an
        /// XmlDocument first.
        /// </summary>
        XmlDocument SignSoapMessage(XmlDocument soapMessage, LocalSignRequestFileVm file);
    }

    public interface IFssSoapXmlGenerator
    {
        /// <summary>
        /// Формирует SOAP-конверт вокруг содержимого файла.
        /// </summary>
        string Generate(LocalSignRequestFileVm file, byte[] payload);
    }

    public interface IFssSoapEncrypter
    {
        XmlDocument EncryptSoapMessage(XmlDocument soapXmlDocument, LocalSignRequestFileVm file);
    }

    public interface IFssSoapDecrypter
    {
        /// <summary>
        /// Returns raw bytes rather than XML.
        /// </summary>
        byte[] DecryptSoapMessage(XmlDocument soapXmlDocument, LocalSignRequestFileVm file);
    }
}
