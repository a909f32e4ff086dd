/*
 * Carries out GOST signing, hashing and encryption through the GostCryptography provider and
 * builds or parses CMS structures with BouncyCastle. Every certificate lookup goes through
 * FindX509CertificateByHexSKID. GetCertificate turns a missing certificate into
 * CryptoApiException. File methods write the result next to the input under a fixed suffix and
 * return its path. EncryptFile and DecryptFile agree on a layout: the IV is the first element of
 * the content-algorithm parameters. EncryptData and DecryptData agree on another layout: an 8-byte
 * IV comes before the ciphertext.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GostCryptography.Base;
using GostCryptography.Native;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using RenreRen.Common;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure.Abstractions;

namespace RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure
{
    /// <summary>
    /// Криптографические операции над файлами и данными через ГОСТ-криптопровайдер.
    /// </summary>
    /// <remarks>
    /// Зашифрованный файл — CMS EnvelopedData (RFC 5652): по KeyTransRecipientInfo на каждого
    /// получателя (идентификатор — SKID его открытого ключа, алгоритм — ГОСТ Р 34.10-2012,
    /// зашифрованный ключ — GostR3410-KeyTransport), содержимое — ГОСТ 28147-89 CFB с параметрами
    /// Gost28147-89-Parameters (IV, набор параметров CryptoPro-A).
    /// </remarks>
    public class DefaultCryptoEngine : ICryptoEngine
    {
        /// <summary>
        /// Returns null when nothing matches, so callers that need a certificate use GetCertificate
        /// instead.
        /// </summary>
        public X509Certificate2 FindX509CertificateByHexSKID(string subjectKeyId, StoreName storeName)
        {
            return CryptoEngine.FindCertificate(subjectKeyId, storeName);
        }

        /// <summary>
        /// Подпись CMS рядом с файлом: "&lt;файл&gt;.sig"; присоединенная подпись содержит файл.
        /// </summary>
        public string SignFile(string filePath, string subjectKeyId, bool detached)
        {
            // For example, "a.xml" gives "a.xml.sig". File.WriteAllBytes replaces an existing file
            // of that name.
            var signatureFilePath = filePath + ".sig";
            File.WriteAllBytes(signatureFilePath,
                CryptoEngine.SignCms(File.ReadAllBytes(filePath), GetCertificate(subjectKeyId, StoreName.My), detached));
            return signatureFilePath;
        }

        /// <summary>
        /// Подпись хэша ГОСТ Р 34.11-2012 файла; CryptoAPI отдает подпись в обратном порядке байт
        /// по сравнению с s || r, принятым в XML-DSig и CMS.
        /// </summary>
        public string SignFileEx(string filePath, string subjectKeyId)
        {
            // The private key must be reachable through a certificate in the My store; otherwise
            // GetCertificate throws.
            var key = (GostAsymmetricAlgorithm)GetCertificate(subjectKeyId, StoreName.My).GetPrivateKeyAlgorithm();
            byte[] hash;
            // The hash algorithm is created by the key itself, so the digest matches the key's
            // GOST parameters.
            using (var hashAlgorithm = key.CreateHashAlgorithm())
            using (var stream = File.OpenRead(filePath))
                hash = hashAlgorithm.ComputeHash(stream);

            // For example, signature bytes {0x01, 0x02, 0xAB} become {0xAB, 0x02, 0x01}, and ToHex
            // gives "AB0201".
            return ToHex(key.CreateSignature(hash).Reverse().ToArray());
        }

        /// <summary>
        /// Шифрует файл в "&lt;файл&gt;.enc" для получателей из хранилищ AddressBook или My.
        /// Ключ отправителя не нужен: сессионный ключ передается на эфемерном ключе.
        /// </summary>
        public string EncryptFile(string filePath, string[] receiverSubjectKeyIds, string senderSubjectKeyId)
        {
            // One random session key encrypts the content once and is wrapped separately for each
            // recipient. The using block disposes of it after the file is written.
            using (var sessionKey = new Gost28147SymmetricAlgorithm())
            {
                var recipientInfos = new Asn1EncodableVector();
                // Null, empty and whitespace-only SKIDs are skipped.
                foreach (var skid in receiverSubjectKeyIds.Where(s => !string.IsNullOrWhiteSpace(s)))
                {
                    // AddressBook is searched first and My second. If the certificate is in
                    // neither, GetCertificate throws and no file is written.
                    var certificate = FindX509CertificateByHexSKID(skid, StoreName.AddressBook) ?? GetCertificate(skid, StoreName.My);
                    var publicKey = (GostAsymmetricAlgorithm)certificate.GetPublicKeyAlgorithm();
                    // The recipient identifier is computed from the certificate's public key info
                    // rather than copied from the requested SKID string.
                    recipientInfos.Add(new RecipientInfo(new KeyTransRecipientInfo(
                        new RecipientIdentifier(new DerOctetString(HexUtil.ToByteArray(KeyContainer.GetSubjectKeyId(publicKey.PublicKeyInfo)))),
                        new AlgorithmIdentifier(new DerObjectIdentifier(GostAsymmetricAlgorithm.PublicKeyOid)),
                        new DerOctetString(publicKey.EncryptSessionKey(sessionKey)))));
                }

                // The parameters are the sequence (IV, parameter-set OID). DecryptFile reads the
                // IV back from element 0.
                var contentAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(Gost28147SymmetricAlgorithm.Oid),
                    new DerSequence(new DerOctetString(sessionKey.IV), new DerObjectIdentifier(Gost28147SymmetricAlgorithm.ParamSetOid)));
                var content = new EncryptedContentInfo(CmsObjectIdentifiers.Data, contentAlgorithm,
                    new DerOctetString(Transform(sessionKey.CreateEncryptor(), File.ReadAllBytes(filePath))));

                var encryptedFilePath = filePath + ".enc";
                File.WriteAllBytes(encryptedFilePath, new ContentInfo(CmsObjectIdentifiers.EnvelopedData,
                    new EnvelopedData(null, new DerSet(recipientInfos), content, (Asn1Set)null)).GetEncoded(Asn1Encodable.Der));
                return encryptedFilePath;
            }
        }

        /// <summary>
        /// Расшифровывает файл в "&lt;файл&gt;.decrypted" ключом того контейнера пользователя,
        /// который подходит одному из получателей.
        /// </summary>
        public string DecryptFile(string filePath)
        {
            var envelopedData = EnvelopedData.GetInstance(
                ContentInfo.GetInstance(Asn1Object.FromByteArray(File.ReadAllBytes(filePath))).Content);

            // Recipients are tried in order; the first one with a usable key container decrypts
            // the file and returns.
            foreach (Asn1Encodable item in envelopedData.RecipientInfos)
            {
                var recipient = KeyTransRecipientInfo.GetInstance(RecipientInfo.GetInstance(item).Info);
                // Recipients identified by issuer and serial number, rather than by SKID, are
                // skipped.
                if (!(recipient.RecipientIdentifier.ID is Asn1OctetString subjectKeyIdentifier))
                    continue;

                // ToHex gives uppercase hex with no separators, for example {0x1F, 0xA0} gives
                // "1FA0".
                var container = KeyContainer.FindBySubjectKeyId(ToHex(subjectKeyIdentifier.GetOctets()));
                if (container == null)
                    continue;

                var content = envelopedData.EncryptedContentInfo;
                // The container's private key unwraps the recipient's session key, and the using
                // block disposes of it after the write.
                using (var sessionKey = container.GetKey().DecryptSessionKey(recipient.EncryptedKey.GetOctets()))
                {
                    // The IV is read from the first element of the algorithm parameters, matching
                    // the layout written by EncryptFile.
                    var iv = Asn1OctetString.GetInstance(Asn1Sequence.GetInstance(content.ContentEncryptionAlgorithm.Parameters)[0]).GetOctets();
                    var decryptedFilePath = filePath + ".decrypted";
                    File.WriteAllBytes(decryptedFilePath,
                        Transform(sessionKey.CreateDecryptor(sessionKey.Key, iv), content.EncryptedContent.GetOctets()));
                    return decryptedFilePath;
                }
            }

            // Reached when no recipient matches a container, including when the recipient set is
            // empty.
            throw new CryptoApiException("Файл зашифрован не для ключей пользователя.");
        }

        /// <summary>
        /// EncryptedKey — GostR3410-KeyTransport для получателя, EncryptedData — IV и шифртекст
        /// ГОСТ 28147-89 CFB (как CipherValue в XML Encryption).
        /// </summary>
        public EncryptedDataInfo EncryptData(byte[] data, string receiverSubjectKeyId, string senderSubjectKeyId, StoreName receiverStoreName)
        {
            // The receiver's certificate is looked up in the store the caller names;
            // GetCertificate throws if it is missing.
            var publicKey = (GostAsymmetricAlgorithm)GetCertificate(receiverSubjectKeyId, receiverStoreName).GetPublicKeyAlgorithm();
            using (var sessionKey = new Gost28147SymmetricAlgorithm())
            {
                // The IV is put in front of the ciphertext so the blob stands alone; DecryptData
                // splits it off again at byte 8.
                return new EncryptedDataInfo
                {
                    EncryptedKey = Convert.ToBase64String(publicKey.EncryptSessionKey(sessionKey)),
                    EncryptedData = Convert.ToBase64String(sessionKey.IV.Concat(Transform(sessionKey.CreateEncryptor(), data)).ToArray()),
                };
            }
        }

        public byte[] DecryptData(string encryptedKey, string encryptedData, string subjectKeyId)
        {
            try
            {
                var key = (GostAsymmetricAlgorithm)GetCertificate(subjectKeyId, StoreName.My).GetPrivateKeyAlgorithm();
                using (var sessionKey = key.DecryptSessionKey(Convert.FromBase64String(encryptedKey)))
                {
                    var data = Convert.FromBase64String(encryptedData);
                    // For a 108-byte blob, bytes 0–7 are the IV and the remaining 100 bytes are
                    // decrypted from offset 8.
                    using (var decryptor = sessionKey.CreateDecryptor(sessionKey.Key, data.Take(8).ToArray()))
                        return decryptor.TransformFinalBlock(data, 8, data.Length - 8);
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
            {
                // Only cryptographic and base64 format errors are rewrapped, keeping their
                // message; any other exception passes through unchanged.
                throw new CryptoApiException(ex.Message);
            }
        }

        /// <summary>
        /// Turns a null lookup into CryptoApiException naming the SKID and the store.
        /// </summary>
        private X509Certificate2 GetCertificate(string subjectKeyId, StoreName storeName)
        {
            return FindX509CertificateByHexSKID(subjectKeyId, storeName)
                ?? throw new CryptoApiException($"Сертификат {subjectKeyId} не найден в хранилище {storeName}");
        }

        /// <summary>
        /// Disposes of the transform after its single TransformFinalBlock call, so each transform
        /// is used only once.
        /// </summary>
        private static byte[] Transform(ICryptoTransform transform, byte[] data)
        {
            using (transform)
                return transform.TransformFinalBlock(data, 0, data.Length);
        }

        /// <summary>
        /// BitConverter gives "0A-FF", and removing the dashes leaves "0AFF".
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
