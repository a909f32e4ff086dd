/*
 * Base for strategies that turn a LocalSignRequestFileVm into result files by chaining
 * file-operation steps with Then. The constructor stores the crypto engine, archiver, certificate
 * provider, cloud file provider and trace id, and it creates a temp folder that every
 * FileDownloader built here shares. Dispose(true) deletes that folder, so dispose the strategy
 * only after its chain has run. Subclasses implement OperateFile; RarSignedFilesStrategy, for
 * example, overrides GetEncrComposite and calls Handle on the head step. AdaptDeprecated changes
 * SignFormat and the signature key ids, and the composites read both when they are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenreRen.Common;
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Enums;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure
{
    /// <summary>
    /// SubjectKeyId is passed to FileEncrypter, and the whole object goes to
    /// UserCertificatesChecker.
    /// </summary>
    public class CryptoOperationOptions
    {
        public string SubjectKeyId { get; set; }
        public bool VerifyCertificate { get; set; }
    }

	public abstract class CryptoOperationStrategyBase : IDisposable
	{
		protected ICryptoEngine CryptoEngine { get; }
		protected IArchivator Archivator { get; }
		protected ICertificateProvider CertificateProvider { get; }
		protected ICloudFileProvider CloudFileProvider { get; }
		protected string TraceId { get; }
		protected string TempFolder { get; }

		protected CryptoOperationStrategyBase(
			ICryptoEngine cryptoEngine,
			IArchivator archivator,
			ICertificateProvider certificateProvider,
			ICloudFileProvider cloudFileProvider,
			string traceId)
		{
			CryptoEngine = cryptoEngine;
			CertificateProvider = certificateProvider;
			CloudFileProvider = cloudFileProvider;
			TraceId = traceId;
			Archivator = archivator;
			// One folder is created for each strategy instance and handed to every FileDownloader
			// that the composites create.
			TempFolder = Utils.CreateTempFolder();
		}

		public abstract IList<StorageFileModel> OperateFile(LocalSignRequestFileVm file, CryptoOperationOptions options);

		/// <summary>
		/// Example: SignFormat Undefined with FileOperations Sign|Decrypt becomes Cms, while
		/// Decrypt alone leaves it Undefined. Signatures whose SubjectKeyId is null or empty
		/// receive the given id, and the others keep their own.
		/// </summary>
		public static void AdaptDeprecated(LocalSignRequestFileVm file, string subjectKeyId)
		{
			if (file.SignFormat == SignFormat.Undefined && (file.FileOperations & (FileOperation.Sign | FileOperation.Encrypt)) != 0)
				file.SignFormat = SignFormat.Cms;

			foreach (var signature in file.Signes.Where(s => string.IsNullOrEmpty(s.SubjectKeyId)))
				signature.SubjectKeyId = subjectKeyId;
		}

		protected virtual IFileOperation GetEncrComposite(LocalSignRequestFileVm file, CryptoOperationOptions options)
		{
			var userCertsChecker = new UserCertificatesChecker(CryptoEngine, options);
			var receiverCertsInstaller = new RecipientCertificatesInstaller(CryptoEngine, CertificateProvider, file.SignFormat);
			var fileDownloader = new FileDownloader(CloudFileProvider, TraceId, TempFolder);
			var fileCompressor = new FileCompressor(Archivator, file);
			var fileEncrypter = new FileEncrypter(CryptoEngine, file, options.SubjectKeyId);

			// An attached signature writes straight to ResultFileId only when no encryption
			// follows. A detached signature, or any signature when Encrypt is set, keeps
			// SignFileId.
			bool packInRarFile = !file.FileOperations.HasFlag(FileOperation.Encrypt);

			foreach (var signInfo in file.Signes)
			{
				var signResultFileId = signInfo.SignFileId;
				if (!signInfo.IsDetached && packInRarFile)
				{
					signResultFileId = file.ResultFileId;
				}

				var fileSigner = new FileSigner(CryptoEngine, signInfo, signResultFileId);

				// The first attached signature ends the loop: its chain signs and then encrypts,
				// and FileCompressor is not used. Detached signatures are chained off the
				// downloader instead.
				if (signInfo.IsDetached == false)
				{
					userCertsChecker
						.Then(receiverCertsInstaller)
						.Then(fileDownloader)
						.Then(fileSigner)
						.Then(fileEncrypter);

					return userCertsChecker;
				}

				fileDownloader.Then(fileSigner);
			}

			// Reached only when every signature is detached or there are none; the downloaded file
			// is then compressed and encrypted.
			userCertsChecker
				.Then(receiverCertsInstaller)
				.Then(fileDownloader)
				.Then(fileCompressor)
				.Then(fileEncrypter);

			return userCertsChecker;
		}

		/// <summary>
		/// Decryption order: check the user's certificates, download, decrypt, then uncompress.
		/// </summary>
		protected virtual IFileOperation GetDecrComposite(LocalSignRequestFileVm file, CryptoOperationOptions options)
		{
			var userCertsChecker = new UserCertificatesChecker(CryptoEngine, options);
			var fileDownloader = new FileDownloader(CloudFileProvider, TraceId, TempFolder);
			var fileDecrypter = new FileDecrypter(CryptoEngine, file);
			var fileUncompressor = new FileUncompressor(Archivator, file);

			userCertsChecker
				.Then(fileDownloader)
				.Then(fileDecrypter)
				.Then(fileUncompressor);

			return userCertsChecker;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The finalizer passes false, which deletes nothing; only Dispose() removes the temp
		/// folder.
		/// </summary>
		~CryptoOperationStrategyBase()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Utils.TryDeleteFolder(TempFolder);
			}
		}
	}
}
