/*
 * Builds the Sedo services: a signer, a Sedo encrypter and a decrypter over one crypto engine and
 * key identifier, with no generator.
 */
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Sedo;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Factories
{
    public class FssSedoServicesFactory : IFssServicesFactory
    {
        private readonly ICryptoEngine _cryptoEngine;
        private readonly string _subjectKeyId;

        public FssSedoServicesFactory(ICryptoEngine cryptoEngine, string subjectKeyId)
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
            // Returns null instead of a generator, so code that uses this factory gets no
            // generator and must handle a null result.
            return null;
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
