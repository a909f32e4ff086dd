/*
 * Encrypts the current file for the request's receiver certificates when the Encrypt flag is set,
 * then passes the encrypted file's path on. Receiver ids are checked when the step is built, so a
 * request asking for encryption without any usable receiver id fails before the chain runs.
 */
using System;
using System.Linq;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public sealed class FileEncrypter : AbstractFileOperation
    {
        private readonly ICryptoEngine _cryptoEngine;
		private readonly string _subjectKeyId;

		public FileEncrypter(
            ICryptoEngine cryptoEngine,
            LocalSignRequestFileVm localSignRequestFileVm,
            string subjectKeyId) : base(localSignRequestFileVm.ResultFileId)
        {
            _cryptoEngine = cryptoEngine;
            _subjectKeyId = subjectKeyId;

            if (NeedSkip(localSignRequestFileVm.FileOperations))
            {
                return;
            }

            // A list holding only null or blank ids counts as empty: ["", " "] throws, while ["",
            // "ab"] passes.
            if (localSignRequestFileVm.ReceiverSubjectKeyIds == null ||
                localSignRequestFileVm.ReceiverSubjectKeyIds.All(string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException(
                    "Для шифрования файла необходимо указать идентификаторы сертификатов получателей.",
                    nameof(localSignRequestFileVm.ReceiverSubjectKeyIds));
            }
        }

        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            // Every receiver id goes to the engine as given, blanks included, along with the
            // subject key id this step was built with.
            var encryptedFile = _cryptoEngine.EncryptFile(
                filePath,
                file.ReceiverSubjectKeyIds.ToArray(),
                _subjectKeyId);

            base.Handle(file, encryptedFile);
        }

        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return (fileOperation & FileOperation.Encrypt) != FileOperation.Encrypt;
        }
    }
}
