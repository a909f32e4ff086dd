/*
 * Acts as one step in a chain of file operations. It signs a file when the file's operations
 * include Sign, then passes the result on to the base handler. Handle either forwards the input
 * path untouched or calls the engine's SignFile with the configured subject key id and detached
 * flag. It then passes the returned path to base.Handle, so later steps see the signed file
 * instead of the original.
 */
using System;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public class FileSigner : AbstractFileOperation
    {
        private readonly ICryptoEngine _cryptoEngine;
        private readonly string _subjectKeyId;
        private readonly bool _isDetached;

        /// <summary>
        /// A detached signature needs a result file id; null and Guid.Empty are rejected.
        /// </summary>
        public FileSigner(ICryptoEngine cryptoEngine, LocalSignRequestSignVm localSignRequestSign, Guid? resultFileId) : base(resultFileId)
        {
            // The key id and detached flag are read from the request once, here, and later changes
            // to that request do not reach this signer.
            _cryptoEngine = cryptoEngine;
            _subjectKeyId = localSignRequestSign.SubjectKeyId;
            _isDetached = localSignRequestSign.IsDetached;

            // For example, IsDetached true with resultFileId null or Guid.Empty throws. With
            // IsDetached false, any id, including null, is accepted.
            if (_isDetached && (resultFileId ?? Guid.Empty) == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(localSignRequestSign), "Не указан идентификатор файла для открепленной подписи.");
            }
        }

        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            if (NeedSkip(file.FileOperations))
            {
                base.Handle(file, filePath);
                return;
            }

            // The path returned by SignFile replaces filePath for the rest of the chain.
            var signedFilePath = _cryptoEngine.SignFile(filePath, _subjectKeyId, _isDetached);

            base.Handle(file, signedFilePath);
        }

        protected override bool NeedSkip(FileOperation fileOperation)
        {
            // HasFlag tests one bit, so a combined value such as Sign | Encrypt still triggers
            // signing.
            return !fileOperation.HasFlag(FileOperation.Sign);
        }
    }
}
