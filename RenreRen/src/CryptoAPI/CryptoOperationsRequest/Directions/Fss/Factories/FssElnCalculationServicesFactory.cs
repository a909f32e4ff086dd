/*
 * Supplies the signer, generator, encrypter and decrypter for ELN calculation register requests,
 * all sharing one crypto engine and key identifier. The register settings are parsed from
 * additionalData once, in the constructor, and handed to each generator it creates.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.ElnCalculation;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Sedo;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Factories
{
    public class FssElnCalculationServicesFactory : IFssServicesFactory
    {
        private readonly ICryptoEngine _cryptoEngine;
        private readonly string _subjectKeyId;
        private readonly FssElnRegisterInfo _elnRegisterInfo;

        public FssElnCalculationServicesFactory(ICryptoEngine cryptoEngine, string subjectKeyId, object additionalData)
        {
            _cryptoEngine = cryptoEngine;
            _subjectKeyId = subjectKeyId;
            // Because parsing happens here, malformed additionalData fails when the factory is
            // built, not when a generator is requested.
            _elnRegisterInfo = FssElnRegisterInfo.ReadFrom(additionalData);
        }

        public IFssSoapXmlSigner CreateSoapXmlSigner()
        {
            return new FssSoapXmlSigner(_cryptoEngine, _subjectKeyId);
        }

        public IFssSoapXmlGenerator CreateSoapXmlGenerator()
        {
            return new FssElnCalculationSoapXmlGenerator(_elnRegisterInfo);
        }

        public IFssSoapEncrypter CreateSoapEncrypter()
        {
            // Uses the Sedo encrypter, like the ELN request and Sedo factories do, rather than
            // FssSoapXmlEncrypter.
            return new FssSedoSoapXmlEncrypter(_cryptoEngine, _subjectKeyId);
        }

        public IFssSoapDecrypter CreateSoapDecrypter()
        {
            return new FssSoapDecrypter(_cryptoEngine, _subjectKeyId);
        }
    }
}
