/*
 * Builds the service set for ELN request messages: a signer, a decrypter and a Sedo encrypter on
 * the shared engine and key, plus the V2 generator. The request settings (LnNum, Snils,
 * FormatVersion and the base fields) are read from additionalData once and passed to every
 * generator it creates.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.ElnRequest;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Sedo;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Factories
{
    public class FssElnRequestServicesFactory : IFssServicesFactory
    {
        private readonly ICryptoEngine _cryptoEngine;
        private readonly string _subjectKeyId;
        private readonly FssElnRequestInfo _fssElnRequestInfo;

        public FssElnRequestServicesFactory(ICryptoEngine cryptoEngine, string subjectKeyId, object additionalData)
        {
            _cryptoEngine = cryptoEngine;
            _subjectKeyId = subjectKeyId;
            // Malformed settings fail here, at construction, because the parsed result is reused
            // by every CreateSoapXmlGenerator call.
            _fssElnRequestInfo = FssElnRequestInfo.ReadFrom(additionalData);
        }

        public IFssSoapXmlSigner CreateSoapXmlSigner()
        {
            return new FssSoapXmlSigner(_cryptoEngine, _subjectKeyId);
        }

        public IFssSoapXmlGenerator CreateSoapXmlGenerator()
        {
            // Each call returns a new generator, but they all share this one settings object.
            return new FssElnRequestSoapXmlGeneratorV2(_fssElnRequestInfo);
        }

        public IFssSoapEncrypter CreateSoapEncrypter()
        {
            return new FssSedoSoapXmlEncrypter(_cryptoEngine, _subjectKeyId);
        }

        public IFssSoapDecrypter CreateSoapDecrypter()
        {
            return new FssSoapDecrypter(_cryptoEngine, _subjectKeyId);
        }
    }
}
