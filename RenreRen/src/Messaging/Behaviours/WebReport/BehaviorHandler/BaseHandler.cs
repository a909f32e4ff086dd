/*
 * Maps each incoming message code to a handler object that turns the request's Data into a
 * WebReportResponse. WebReportBehaviour passes the parsed request's code to CreateHandler, calls
 * Handle on the result, and then stamps the request's TraceId and MessageId onto the response.
 * Every call builds a new handler, so no state is kept between requests apart from the logger each
 * instance holds. A code with no case falls to DefaultHandler, which answers with a failure. This
 * includes any integer cast to MessageCode that matches no member, for example 999.
 */
using NLog;
using System.Security.Cryptography.X509Certificates;
using RenreRen.Messaging.Behaviours.WebReport.Helpers;
using Newtonsoft.Json;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
    public abstract class BaseHandler
    {
        #region Private Fields

        protected readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Implementations return a response to report failure. Anything they throw instead goes to
        /// WebReportBehaviour's catch blocks and is sent back as a failure.
        /// </summary>
        public abstract WebReportResponse Handle(string origin, WebReportMessage message);

        public static BaseHandler CreateHandler(MessageCode messageCode)
        {
            switch (messageCode)
            {
                case MessageCode.CreateCertRequest:
                    return new CreateCertRequestHandler();

                case MessageCode.InstallCert:
                    return new InstallCertHandler();

                case MessageCode.GetVersion:
                    return new GetVersionHandler();

                case MessageCode.GetCertificateList:
                    return new GetCertificateListHandler();

                case MessageCode.EnumProviders:
                    return new EnumProvidersHandler();

                case MessageCode.FileCryptoRequest:
                    return new FileCryptoRequestsHandler();

                case MessageCode.CheckContainer:
                    return new CheckContainer();

                case MessageCode.FindContainer:
                    return new FindContainerHandler();

                case MessageCode.GetPublicProviders:
                    return new GetPublicProvidersHandler();

                case MessageCode.GetDataSignature:
                    return new GetDataSignatureHandler();

				case MessageCode.GetCertBody:
					return new GetCertBodyHandler();

                case MessageCode.GetFirewallState:
                    return new GetFirewallStateHandler();

                case MessageCode.GetEmbeddedLicenseInfo:
                    return new GetEmbeddedLicenseInfoHandler();

				default:
                    return new DefaultHandler();
            }
        }

        #endregion Public Methods
    }
}
