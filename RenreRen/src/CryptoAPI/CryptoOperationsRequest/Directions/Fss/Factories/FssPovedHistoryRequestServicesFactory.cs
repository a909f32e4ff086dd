/*
 * Builds the services for the poved history request format from a shared crypto engine and key
 * identifier. Its generator needs no settings. Unlike the ELN and Sedo factories, it pairs the
 * common signer and decrypter with FssSoapXmlEncrypter.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.PovedHistoryRequest;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Factories
{
    public class FssPovedHistoryRequestServicesFactory : IFssServicesFactory
    {
        private readonly ICryptoEngine _cryptoEngine;
        private readonly string _subjectKeyId;

        public FssPovedHistoryRequestServicesFactory(ICryptoEngine cryptoEngine, string subjectKeyId)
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
            // The generator takes no settings, which is why the FssManagerFactory case for this
            // format passes no additionalData.
            return new FssPovedHistoryRequestSoapXmlGenerator();
        }

        public IFssSoapEncrypter CreateSoapEncrypter()
        {
            return new FssSoapXmlEncrypter(_cryptoEngine, _subjectKeyId);
        }

        public IFssSoapDecrypter CreateSoapDecrypter()
        {
            return new FssSoapDecrypter(_cryptoEngine, _subjectKeyId);
        }
    }
}
