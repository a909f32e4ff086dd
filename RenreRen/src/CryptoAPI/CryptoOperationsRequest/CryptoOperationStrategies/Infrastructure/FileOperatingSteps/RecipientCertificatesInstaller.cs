/*
 * Makes sure the certificates needed to encrypt for receivers are installed locally, acting only
 * when the Encrypt flag is set. It first has each receiver certificate missing from the
 * AddressBook store downloaded and set up. Then, for sign formats that map to a known recipient
 * type, it asks the update server which certificates that type needs and installs the whole set if
 * any is absent. Failed requests in that second stage are logged as warnings and treated as no
 * data. Whenever the step completes, the file path is passed on unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using RenreRen.Common;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Enums;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using RenreRen.HttpClient;
using NLog;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public class RecipientCertificatesInstaller : AbstractFileOperation
    {
		private readonly ICryptoEngine _cryptoEngine;
		private readonly ICertificateProvider _certificateProvider;
		private readonly SignFormat _signFormat;
		private readonly NLog.ILogger _logger;

		/// <summary>
		/// No result id is given, so as a leaf this step records no result file.
		/// </summary>
		public RecipientCertificatesInstaller(
            ICryptoEngine cryptoEngine,
            ICertificateProvider certificateProvider,
            SignFormat signFormat)
        {
            _cryptoEngine = cryptoEngine;
			_certificateProvider = certificateProvider;
			_signFormat = signFormat;
			_logger = LogManager.GetCurrentClassLogger();
		}

        /// <summary>
        /// Скачивает сертификаты получателей, если их нет
        /// </summary>
        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            // Ids are looked up one by one in AddressBook, and only those not found are handed to
            // the certificate provider. A null list, or one holding only blank ids, skips this
            // stage.
            if (file.ReceiverSubjectKeyIds != null && !file.ReceiverSubjectKeyIds.All(string.IsNullOrWhiteSpace))
            {
                foreach (var skid in file.ReceiverSubjectKeyIds)
                {
                    var certificate = _cryptoEngine.FindX509CertificateByHexSKID(skid, StoreName.AddressBook);
                    if (certificate == null)
                    {
                        _certificateProvider.DownloadAndSetupCert(skid);
                    }
                }
            }

            var recipientType = GetRecipientTypeFrom(_signFormat);
            // The additional install needs both a recognized sign format and an absolute,
            // well-formed file URL; otherwise it is skipped.
            if (recipientType != RecipientType.Unknown && Uri.IsWellFormedUriString(file.FileUrl, UriKind.Absolute))
            {
                // Recipient certificates come from the update server, not from the host that the
                // file's URL names.
                var certificateSource = WebSocketSettings.Default.UpdateServer;
                InstallAdditionalRecipientCertificates(certificateSource, recipientType);
            }

            base.Handle(file, filePath);
        }

        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return (fileOperation & FileOperation.Encrypt) != FileOperation.Encrypt;
        }

        /// <summary>
        /// Устанавливает дополнительные сертификаты получателей
        /// </summary>
        /// <param name="certificateSourceUrl">URL сервиса, который отдает сертификаты получателей</param>
        /// <param name="recipientType">Тип получателя</param>
        private void InstallAdditionalRecipientCertificates(string certificateSourceUrl, RecipientType recipientType)
        {
            // Two requests are made: the first returns only the ids for the recipient type. The
            // full certificate data is fetched only when at least one of those ids is missing from
            // both AddressBook and Root.
            var recipientTypeValue = (int)recipientType;
            IEnumerable<string> recipientSkids;
            try
            {
                recipientSkids = HttpClient.HttpClient.Get<IEnumerable<string>>(
                    $"{certificateSourceUrl}/cryptocontroller/api/crypto/сertificates/recipients/{recipientTypeValue}/skids");
            }
            catch (Exception ex)
            {
                // A failed request leaves the list null, which ends the method without installing
                // anything.
                _logger.Warn(ex, "Ошибка при запроса списка сертификатов для установки.");
                recipientSkids = null;
            }

            if (recipientSkids != null && recipientSkids.Any(skid => !IsExistRecipientCertificate(skid)))
            {
                var certificatesUrl = $"{certificateSourceUrl}/cryptocontroller/api/crypto/сertificates/recipients/{recipientTypeValue}";
                IEnumerable<CertificateInfoVm> certificateInfos;
                try
                {
                    certificateInfos = HttpClient.HttpClient.Get<IEnumerable<CertificateInfoVm>>(certificatesUrl);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Ошибка при запроса сертификатов для установки.");
                    certificateInfos = null;
                }

                if (certificateInfos != null)
                {
                    // One temp file is reused: each certificate's text overwrites it before being
                    // installed into the store chosen from its StoreName. The file is deleted in
                    // the finally block even if a write or install throws.
                    var tmpCertFilePath = Utils.GetNewTempFilePath();
                    try
                    {
                        foreach (var certificateInfo in certificateInfos)
                        {
                            System.IO.File.WriteAllText(tmpCertFilePath, certificateInfo.CertData);
                            CryptoEngine.SetCertToStore(tmpCertFilePath, AtclStoreDefiner.GetAtclStore(certificateInfo.StoreName));
                        }
                    }
                    finally
                    {
                        System.IO.File.Delete(tmpCertFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// A certificate counts as present when it is found in either AddressBook or Root.
        /// </summary>
        private bool IsExistRecipientCertificate(string skid)
        {
            return _cryptoEngine.FindX509CertificateByHexSKID(skid, StoreName.AddressBook) != null ||
                   _cryptoEngine.FindX509CertificateByHexSKID(skid, StoreName.Root) != null;
        }

        /// <summary>
        /// The five FSS formats map to FssEln and XmlDSignRpn maps to Rpn. Any other format gives
        /// Unknown, which turns off the additional install.
        /// </summary>
        private static RecipientType GetRecipientTypeFrom(SignFormat signFormat)
        {
            switch (signFormat)
            {
                case SignFormat.XmlDSignFssElnCalculation:
                case SignFormat.XmlDSignFssRequestEln:
                case SignFormat.XmlDSignFssPovedHistoryRequest:
                case SignFormat.XmlDSignFssPoved:
                case SignFormat.XmlDSignFssSedo:
                    return RecipientType.FssEln;
                case SignFormat.XmlDSignRpn:
                    return RecipientType.Rpn;
                default:
                    return RecipientType.Unknown;
            }
        }
    }
}
