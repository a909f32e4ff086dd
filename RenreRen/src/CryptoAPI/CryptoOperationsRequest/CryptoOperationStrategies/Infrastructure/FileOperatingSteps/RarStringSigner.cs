/*
 * Signing step that always wraps the whole incoming file in an attached CMS signature built with
 * GostSignedCms, using the certificate found by hex subject key id in the My store. The whole
 * certificate chain is included, the encoded CMS is written to the input path plus .sig, and that
 * path goes to the next step. Handle never checks NeedSkip, so FileOperations flags cannot turn it
 * off.
 */
using GostCryptography.Base;
using GostCryptography.Pkcs;
using System.IO;
using System.Security.Cryptography.Pkcs;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure.FileOperatingSteps
{
    public class RarStringSigner : AbstractFileOperation
    {
        private readonly ICryptoEngine _cryptoEngine;
        private readonly string _subjectKeyId;

        public RarStringSigner(ICryptoEngine cryptoEngine, string subjectKeyId, System.Guid? resultFileId)
            : base(resultFileId)
        {
            _cryptoEngine = cryptoEngine;
            _subjectKeyId = subjectKeyId;
        }

        public override void Handle(LocalSignRequestFileVm file, string filePath)
        {
            // Passing false for detached means the file content is embedded inside the signature.
            var gostSignedCms = new GostSignedCms(new ContentInfo(File.ReadAllBytes(filePath)), false);
            var cmsSigner = new CmsSigner(_cryptoEngine
                                          .FindX509CertificateByHexSKID(_subjectKeyId, System.Security.Cryptography.X509Certificates.StoreName.My)
                                          )
            {
                IncludeOption = System.Security.Cryptography.X509Certificates.X509IncludeOption.WholeChain
            };

            gostSignedCms.ComputeSignature(cmsSigner);

            var resultFilePath = filePath + ".sig";
            File.WriteAllBytes(resultFilePath, gostSignedCms.Encode());

            base.Handle(file, resultFilePath);
        }

        protected override bool NeedSkip(FileOperation fileOperation)
        {
            return false;
        }
    }
}
