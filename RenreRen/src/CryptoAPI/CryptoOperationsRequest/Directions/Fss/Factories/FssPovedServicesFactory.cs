/*
 * Builds the services for the poved format: a signer, a decrypter and FssSoapXmlEncrypter over one
 * crypto engine and key identifier. It adds a generator from the OkvedConfirmation namespace that
 * takes no settings.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.OkvedConfirmation;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Factories
{
    public class FssPovedServicesFactory : IFssServicesFactory
    {
        private readonly ICryptoEngine _cryptoEngine;
        private readonly string _subjectKeyId;

        public FssPovedServicesFactory(ICryptoEngine cryptoEngine, string subjectKeyId)
        {
            _cryptoEngine = cryptoEngine;
            _subjectKeyId = subjectKeyId;
        }

        public IFssSoapXmlSigner CreateSoapXmlSigner()
        {
            return new FssSoapXmlSigner(_cryptoEngine, _subjectKeyId);
        }

        public IFssSoapXmlGenerator CreateSoapXmlGenerator()
        {
            // Each call creates a fresh generator, and none of them receives additionalData.
            return new FssPovedSoapXmlGenerator();
        }

        public IFssSoapEncrypter CreateSoapEncrypter()
        {
            // Uses the same encrypter type as the poved history factory, not the Sedo one used by
            // the ELN factories.
            return new FssSoapXmlEncrypter(_cryptoEngine, _subjectKeyId);
        }

        public IFssSoapDecrypter CreateSoapDecrypter()
        {
            return new FssSoapDecrypter(_cryptoEngine, _subjectKeyId);
        }
    }
}
