/*
 * Gives one entry point to the FSS signing, SOAP generation, encryption and decryption services.
 * The constructor only wraps the factory's create methods in Lazy holders, so no service is built
 * until its property is first read, and each is then built once and reused for the life of this
 * manager.
 */
using System;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using NLog;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss;

/// <summary>
/// Фасад для операций с ЭП в ФСС
/// </summary>
public class FssManager : IFssManager
{
    /// <summary>
    /// Each property reads Lazy.Value. In the default Lazy mode, concurrent first reads still run
    /// the factory method only once.
    /// </summary>
    private readonly Lazy<IFssSoapXmlSigner> _lazyFssSignStrategy;
    public IFssSoapXmlSigner SoapXmlSigner => _lazyFssSignStrategy.Value;
    
    private readonly Lazy<IFssSoapXmlGenerator> _lazyFssSoapXmlGenerator;
    public IFssSoapXmlGenerator SoapXmlGenerator => _lazyFssSoapXmlGenerator.Value;
    
    private readonly Lazy<IFssSoapEncrypter> _lazyFssSoapEncrypter;
    public IFssSoapEncrypter SoapEncrypter => _lazyFssSoapEncrypter.Value;
    
    private readonly Lazy<IFssSoapDecrypter> _lazyFssSoapDecrypter;
    public IFssSoapDecrypter SoapDecrypter => _lazyFssSoapDecrypter.Value;

    public FssManager(IFssServicesFactory factory)
    {
        _lazyFssSignStrategy = new Lazy<IFssSoapXmlSigner>(factory.CreateSoapXmlSigner);
        _lazyFssSoapXmlGenerator = new Lazy<IFssSoapXmlGenerator>(factory.CreateSoapXmlGenerator);
        _lazyFssSoapEncrypter = new Lazy<IFssSoapEncrypter>(factory.CreateSoapEncrypter);
        _lazyFssSoapDecrypter = new Lazy<IFssSoapDecrypter>(factory.CreateSoapDecrypter);
    }
}
