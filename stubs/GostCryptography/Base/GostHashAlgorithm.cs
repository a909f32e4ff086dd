// Stand-in for GostCryptography's GOST R 34.11-2012 (256) hash algorithm (the package is not
// served here); the hash itself is BouncyCastle's Gost3411_2012_256Digest.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;

namespace GostCryptography.Base
{
    /// <summary>
    /// GOST R 34.11-2012, 256 bits. The result is the digest as the algorithm outputs it, the form
    /// that XML-DSig DigestValue and CMS messageDigest carry.
    /// </summary>
    public sealed class GostHashAlgorithm : HashAlgorithm
    {
        /// <summary>
        /// XML-DSig DigestMethod URI.
        /// </summary>
        public const string DigestUri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";

        /// <summary>
        /// OID id-tc26-gost3411-12-256.
        /// </summary>
        public const string Oid = "1.2.643.7.1.1.2.2";

        private readonly Gost3411_2012_256Digest _digest = new Gost3411_2012_256Digest();

        public GostHashAlgorithm()
        {
            HashSizeValue = 256;
        }

        /// <summary>
        /// The XML digest URI, which callers put into Reference/DigestMethod.
        /// </summary>
        public string AlgorithmName => DigestUri;

        public override void Initialize()
        {
            _digest.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            _digest.BlockUpdate(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            var result = new byte[_digest.GetDigestSize()];
            _digest.DoFinal(result, 0);
            return result;
        }
    }
}
