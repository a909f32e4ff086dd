// Stand-in for GostCryptography's GOST XML encryption (the package is not served here): session
// keys in the GostR3410-KeyTransport form of GostAsymmetricAlgorithm, data in GOST 28147-89 CFB.
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Base;

namespace GostCryptography.Xml
{
    public class GostEncryptedXml : EncryptedXml
    {
        public GostEncryptedXml(XmlDocument document) : base(document)
        {
        }

        /// <summary>
        /// Recovers the session key of an EncryptedKey CipherValue with the recipient's key pair.
        /// </summary>
        public static SymmetricAlgorithm DecryptKey(byte[] keyData, GostAsymmetricAlgorithm privateKey)
        {
            return privateKey.DecryptSessionKey(keyData);
        }

        /// <summary>
        /// Decrypts the CipherValue of EncryptedData: the 8-byte IV, then the GOST 28147-89 CFB
        /// cipher text (EncryptedXml's own DecryptData knows no GOST URI).
        /// </summary>
        public new byte[] DecryptData(EncryptedData encryptedData, SymmetricAlgorithm symmetricAlgorithm)
        {
            if (encryptedData.EncryptionMethod?.KeyAlgorithm != Gost28147SymmetricAlgorithm.EncryptionUri)
                throw new CryptographicException($"Алгоритм шифрования {encryptedData.EncryptionMethod?.KeyAlgorithm} не поддерживается.");

            var cipherValue = encryptedData.CipherData.CipherValue;
            var iv = new byte[8];
            System.Array.Copy(cipherValue, iv, iv.Length);
            using (var decryptor = symmetricAlgorithm.CreateDecryptor(symmetricAlgorithm.Key, iv))
                return decryptor.TransformFinalBlock(cipherValue, iv.Length, cipherValue.Length - iv.Length);
        }
    }
}
