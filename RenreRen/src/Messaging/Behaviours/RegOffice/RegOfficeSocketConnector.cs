/*
 * Serves RegOfficeBehavior at /RegistrationOffice over ws on port 9292 and wss on port 9393, using
 * a PFX certificate from the module's SslCert folder. Init first builds the servers in the base
 * class, then installs ca.cer as a root certificate, and only then registers the behavior, which
 * requires the servers to exist.
 */
using System.Security.Cryptography.X509Certificates;
using RenreRen.Common;
using RenreRen.CryptoAPI;

namespace RenreRen.Messaging.Behaviours.RegOffice
{
    public class RegOfficeSocketConnector : BaseWebSocketConnector
    {
        protected override string EndpointPath { get; } = "/RegistrationOffice";
        protected override int Port { get; } = 9292;
        protected override int SecurePort { get; } = 9393;
        /// <summary>
        /// Being expression-bodied, this loads a new X509Certificate2 from disk on every read.
        /// </summary>
        protected override X509Certificate2 SecureServerCertificate => new X509Certificate2
            ($"{FileSystem.ModuleFolderPath}\\SslCert\\127.0.0.1.pfx", "123456");
        

        protected override void Init()
        {
            base.Init();

            InstallRootCertificate();
            
            //Добавить обработчик
            AddWebSocketService<RegOfficeBehavior>(EndpointPath);
        }

        private static void InstallRootCertificate()
        {
            var certFileName = $"{FileSystem.ModuleFolderPath}\\SslCert\\ca.cer";
            // When adding the certificate to the LocalMachine store returns false, it falls back
            // to the CurrentUser store; the fallback's result is ignored.
            if (!CryptoEngine.AddRootCert(certFileName, StoreLocation.LocalMachine, true))
                CryptoEngine.AddRootCert(certFileName, StoreLocation.CurrentUser, false);
        }
    }
}
