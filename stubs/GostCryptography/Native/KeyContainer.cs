// Stand-in for the key containers of the GOST providers that GostCryptography drives (CryptoPro
// CSP, type 80; ViPNet CSP, type 77), which can't be had here. Containers are files; the provider
// keeps a list of them, as a CSP does, to find a key by its SKID or by the certificate installed
// into it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GostCryptography.Base;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;

namespace GostCryptography.Native
{
    /// <summary>
    /// A key container of a GOST provider holding one GOST R 34.10-2012 (256) key pair.
    /// </summary>
    /// <remarks>
    /// Type 77: the container name is already the file's path. Type 80: the file is
    /// "&lt;name&gt;.key" in the folder that the environment variable GOST_CSP_CONTAINERS names
    /// (default: LocalApplicationData/GostCsp); characters a file name can't hold become '_'.
    /// A container file is UTF-8 text:
    /// <code>
    /// GOST R 34.10-2012 256 key container
    /// provider=80
    /// name=&lt;container name&gt;
    /// key=&lt;private key, hex&gt;
    /// </code>
    /// The list of containers is "containers.idx" in that same folder, one line per container,
    /// fields separated by tabs: the SKID of its public key (hex, upper case), the provider type,
    /// the container name, and the thumbprint of the certificate installed into it (empty until
    /// one is). A line whose file is gone no longer counts.
    /// </remarks>
    public sealed class KeyContainer
    {
        public const string FolderVariable = "GOST_CSP_CONTAINERS";

        /// <summary>
        /// The providers installed here: type and name.
        /// </summary>
        public static readonly IReadOnlyDictionary<int, string> Providers = new Dictionary<int, string>
        {
            [77] = "ViPNet GOST R 34.10-2012 Cryptographic Service Provider",
            [80] = "CryptoPro GOST R 34.10-2012 Cryptographic Service Provider",
        };

        private const string Header = "GOST R 34.10-2012 256 key container";
        private static readonly object Sync = new object();

        private string _thumbprint;

        private KeyContainer(int providerType, string name, string subjectKeyId, string thumbprint)
        {
            ProviderType = providerType;
            Name = name;
            SubjectKeyId = subjectKeyId;
            _thumbprint = thumbprint;
        }

        public int ProviderType { get; }

        public string Name { get; }

        /// <summary>
        /// SKID of the container's public key.
        /// </summary>
        public string SubjectKeyId { get; }

        private static string Folder => Environment.GetEnvironmentVariable(FolderVariable) is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GostCsp");

        private static string IndexPath => Path.Combine(Folder, "containers.idx");

        private string FilePath => GetPath(ProviderType, Name);

        /// <summary>
        /// Makes a new key pair in a new container; an existing container is not overwritten.
        /// </summary>
        public static KeyContainer Create(int providerType, string name)
        {
            if (!Providers.ContainsKey(providerType))
                throw new CryptographicException($"Криптопровайдер типа {providerType} не установлен.");

            lock (Sync)
            {
                var path = GetPath(providerType, name);
                if (File.Exists(path))
                    throw new CryptographicException($"Контейнер \"{name}\" уже существует.");

                var publicKey = GostAsymmetricAlgorithm.GenerateKeyPair(out var privateKey);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllLines(path, new[] { Header, "provider=" + providerType, "name=" + name, "key=" + privateKey.ToString(16) });

                var container = new KeyContainer(providerType, name,
                    GetSubjectKeyId(new GostAsymmetricAlgorithm(publicKey).PublicKeyInfo), null);
                var index = ReadIndex();
                index.RemoveAll(c => c.IsSame(container));
                index.Add(container);
                WriteIndex(index);
                return container;
            }
        }

        /// <summary>
        /// The container of this provider and name, or null.
        /// </summary>
        public static KeyContainer Open(int providerType, string name)
        {
            return ReadIndex().FirstOrDefault(c => c.ProviderType == providerType && c.Name == name);
        }

        /// <summary>
        /// The container whose public key has this SKID (any case), or null.
        /// </summary>
        public static KeyContainer FindBySubjectKeyId(string subjectKeyId)
        {
            return ReadIndex().FirstOrDefault(c => string.Equals(c.SubjectKeyId, subjectKeyId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The container the certificate was installed into, or null.
        /// </summary>
        public static KeyContainer FindByCertificate(X509Certificate2 certificate)
        {
            return ReadIndex().FirstOrDefault(c => string.Equals(c._thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// SKID as X.509 computes it: SHA-1 of the public key BIT STRING's contents, hex upper
        /// case.
        /// </summary>
        public static string GetSubjectKeyId(SubjectPublicKeyInfo publicKeyInfo)
        {
            using (var sha1 = SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(publicKeyInfo.PublicKeyData.GetBytes())).Replace("-", "");
        }

        /// <summary>
        /// The container's key pair.
        /// </summary>
        public GostAsymmetricAlgorithm GetKey()
        {
            var key = File.ReadAllLines(FilePath).First(l => l.StartsWith("key=", StringComparison.Ordinal));
            var privateKey = new BigInteger(key.Substring(4), 16);
            return new GostAsymmetricAlgorithm(GostAsymmetricAlgorithm.Domain.G.Multiply(privateKey), privateKey);
        }

        /// <summary>
        /// Binds an issued certificate to this container, as a CSP's key provider info does; the
        /// certificate's public key must be the container's.
        /// </summary>
        public void BindCertificate(X509Certificate2 certificate)
        {
            if (GetSubjectKeyId(X509CertificateHelper.GetPublicKeyInfo(certificate)) != SubjectKeyId)
                throw new CryptographicException("Открытый ключ сертификата не соответствует ключу контейнера.");

            lock (Sync)
            {
                var index = ReadIndex();
                foreach (var container in index.Where(IsSame))
                    container._thumbprint = certificate.Thumbprint;
                WriteIndex(index);
            }
            _thumbprint = certificate.Thumbprint;
        }

        private bool IsSame(KeyContainer other)
        {
            return other.ProviderType == ProviderType && other.Name == Name;
        }

        private static string GetPath(int providerType, string name)
        {
            if (providerType == 77)
                return name;

            var fileName = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return Path.Combine(Folder, fileName + ".key");
        }

        private static List<KeyContainer> ReadIndex()
        {
            lock (Sync)
            {
                if (!File.Exists(IndexPath))
                    return new List<KeyContainer>();

                return File.ReadAllLines(IndexPath)
                    .Select(line => line.Split('\t'))
                    .Where(f => f.Length == 4)
                    .Select(f => new KeyContainer(int.Parse(f[1]), f[2], f[0], f[3].Length == 0 ? null : f[3]))
                    .Where(c => File.Exists(c.FilePath))
                    .ToList();
            }
        }

        private static void WriteIndex(IEnumerable<KeyContainer> index)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(IndexPath,
                index.Select(c => string.Join("\t", c.SubjectKeyId, c.ProviderType, c.Name, c._thumbprint ?? "")));
        }
    }
}
