/*
 * Guards signing, encryption and decryption by requiring the user's certificate, found by subject
 * key id in the personal store. When the options ask for it, the certificate's chain and validity
 * period are also checked, and any failure throws and stops the chain. When none of those three
 * flags is set, or once the checks pass, the incoming path goes on unchanged.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public class UserCertificatesChecker : AbstractFileOperation
    {
		private readonly ICryptoEngine _cryptoEngine;
		private readonly CryptoOperationOptions _options;

		public UserCertificatesChecker(ICryptoEngine cryptoEngine, CryptoOperationOptions options)
        {
            _cryptoEngine = cryptoEngine;
            _options = options;
        }

        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            var userCertificate = _cryptoEngine.FindX509CertificateByHexSKID(_options.SubjectKeyId,
                StoreName.My);
            if (userCertificate == null)
            {
                throw new InvalidOperationException("Отсутствует сертификат с subjectKey " + _options.SubjectKeyId);
            }

            if (_options.VerifyCertificate)
            {
                // The current time is taken in the same kind as NotAfter, so the comparisons below
                // are not shifted by the local offset.
                var now = userCertificate.NotAfter.Kind == DateTimeKind.Utc ? DateTime.UtcNow : DateTime.Now;
                // Takes the common name for the messages: "O=Org, CN=Test User" splits into "
                // CN=Test User" and yields "Test User". A CN that comes first has no leading
                // space, so it is not matched and the name stays null.
                var fio = userCertificate.SubjectName?.Name?.Split(',')
                    .FirstOrDefault(x => x.StartsWith(" CN="))
                    ?.Replace(" CN=", string.Empty);
                // Checks run in order: chain, then expiry, then not-yet-valid, so only the first
                // failure is reported.
                if (!Verify(userCertificate, out var errorMessage))
                    throw new InvalidOperationException(($"Сертификат {fio} не прошел проверки {errorMessage}").Trim());
                if (now >= userCertificate.NotAfter)
                    throw new InvalidOperationException($"Сертификат {fio} истёк {userCertificate.NotAfter}");
                if (now <= userCertificate.NotBefore)
                    throw new InvalidOperationException(
                        $"Сертификат {fio} вступает в силу после {userCertificate.NotBefore}");
            }

            base.Handle(file, filePath);
        }

        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return (fileOperation & FileOperation.Sign) != FileOperation.Sign &&
                   (fileOperation & FileOperation.Encrypt) != FileOperation.Encrypt &&
                   (fileOperation & FileOperation.Decrypt) != FileOperation.Decrypt;
        }

        /// <summary>
        /// Returns the result of building the chain with online revocation checks on every
        /// certificate except the root, with a five-second limit for fetching revocation data. An
        /// exception becomes false with its message, while a plain false result leaves the message
        /// null.
        /// </summary>
        private static bool Verify(X509Certificate2 certificate, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                var chain = new X509Chain
                {
                    ChainPolicy =
                    {
                        RevocationMode = X509RevocationMode.Online,
                        RevocationFlag = X509RevocationFlag.ExcludeRoot,
                        UrlRetrievalTimeout = TimeSpan.FromSeconds(5),
                        VerificationTime = DateTime.Now
                    }
                };
                return chain.Build(certificate);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
