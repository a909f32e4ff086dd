/*
 * Chooses the services factory for an FSS signature format and wraps it in an FssManager, which
 * takes its signer, generator, encrypter and decrypter from that factory. The engine and key
 * identifier given to the constructor are passed to every services factory it builds.
 */
using System;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Interfaces;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Enums;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Factories
{
    public class FssManagerFactory : IFssManagerFactory
    {
        private readonly ICryptoEngine _cryptoEngine;
        private readonly string _subjectKeyId;

        public FssManagerFactory(ICryptoEngine cryptoEngine, string subjectKeyId)
        {
            _cryptoEngine = cryptoEngine;
            _subjectKeyId = subjectKeyId;
        }

        public IFssManager Create(SignFormat signFormat, object additionalData)
        {
            IFssServicesFactory servicesFactory;

            switch (signFormat)
            {
                // Only the ELN calculation and ELN request formats receive additionalData. The
                // other formats ignore it, so its value does not matter for them.
                case SignFormat.XmlDSignFssElnCalculation:
                    servicesFactory = new FssElnCalculationServicesFactory(_cryptoEngine, _subjectKeyId,
                        additionalData);
                    break;
                case SignFormat.XmlDSignFssPoved:
                    servicesFactory = new FssPovedServicesFactory(_cryptoEngine, _subjectKeyId);
                    break;
                case SignFormat.XmlDSignFssRequestEln:
                    servicesFactory = new FssElnRequestServicesFactory(_cryptoEngine, _subjectKeyId, additionalData);
                    break;
                case SignFormat.XmlDSignFssPovedHistoryRequest:
                    servicesFactory = new FssPovedHistoryRequestServicesFactory(_cryptoEngine, _subjectKeyId);
                    break;
                case SignFormat.XmlDSignFssSedo:
                    servicesFactory = new FssSedoServicesFactory(_cryptoEngine, _subjectKeyId);
                    break;
                // Any other SignFormat value, including enum members not listed here, throws
                // ArgumentOutOfRangeException carrying the rejected format. Supporting a new
                // format therefore needs a case here.
                default:
                    throw new ArgumentOutOfRangeException(nameof(signFormat), signFormat,
                        "Неподдерживаемый тип подписи ФСС.");
            }

            // A manager is built only after one of the cases has chosen a factory; unsupported
            // formats never reach this line.
            return new FssManager(servicesFactory);
        }
    }
}
