/*
 * Base64-encodes a file's bytes and wraps them with RarUtils.WrapPkcs7Encrypted when the operation
 * is Encrypt, or with WrapPkcs7Signed otherwise. The wrapped text is written as ASCII to a new
 * file next to the input. That new path is passed to the base handler. Unlike FileSigner, this
 * step never skips.
 */
using System;
using System.IO;
using System.Text;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Rar;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public class RarFileWrapper : AbstractFileOperation
    {
        private readonly FileOperation _fileOperation;

        public RarFileWrapper(FileOperation fileOperation, Guid? guid = null) : base(guid)
        {
            _fileOperation = fileOperation;
        }

        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            // The enum name goes into the file name. For example, "a.pdf" with Sign becomes
            // "a.pdf.Sign.enveloped".
            string wrappedFilePath = filePath + "." + _fileOperation + ".enveloped";

            string content = Convert.ToBase64String(File.ReadAllBytes(filePath));

            // Passing false replaces any earlier file at that path.
            using (var sw = new StreamWriter(wrappedFilePath, false, Encoding.ASCII))
            {
                string wrappedContent = _fileOperation == FileOperation.Encrypt
                    ? RarUtils.WrapPkcs7Encrypted(content)
                    : RarUtils.WrapPkcs7Signed(content);
                
                sw.Write(wrappedContent);
            }
            
            base.Handle(file, wrappedFilePath);
        }

        /// <summary>
        /// Handle does not consult this method, and the constant false keeps the step from ever
        /// being skipped.
        /// </summary>
        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return false;
        }
    }
}
