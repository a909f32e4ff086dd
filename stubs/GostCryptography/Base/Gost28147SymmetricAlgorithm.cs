// Stand-in for GostCryptography's GOST 28147-89 symmetric algorithm (the package is not served
// here); the cipher is BouncyCastle's Gost28147Engine.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace GostCryptography.Base
{
    /// <summary>
    /// GOST 28147-89 with the CryptoPro-A S-box: 256-bit key, 64-bit block, CFB mode with a
    /// 64-bit feedback and no padding (the cipher text is as long as the plain text). Encrypted
    /// data is carried as the 8-byte IV followed by the cipher text.
    /// </summary>
    public sealed class Gost28147SymmetricAlgorithm : SymmetricAlgorithm
    {
        public const string EncryptionUri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";

        /// <summary>
        /// id-Gost28147-89.
        /// </summary>
        public const string Oid = "1.2.643.2.2.21";

        /// <summary>
        /// id-Gost28147-89-CryptoPro-A-ParamSet.
        /// </summary>
        public const string ParamSetOid = "1.2.643.2.2.31.1";

        private static readonly byte[] SBox = Gost28147Engine.GetSBox("E-A");

        public Gost28147SymmetricAlgorithm()
        {
            KeySizeValue = 256;
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            LegalKeySizesValue = new[] { new KeySizes(256, 256, 0) };
            LegalBlockSizesValue = new[] { new KeySizes(64, 64, 0) };
            ModeValue = CipherMode.CFB;
            PaddingValue = PaddingMode.None;
        }

        public override void GenerateKey()
        {
            KeyValue = SecureRandom.GetNextBytes(new SecureRandom(), 32);
        }

        public override void GenerateIV()
        {
            IVValue = SecureRandom.GetNextBytes(new SecureRandom(), 8);
        }

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new CfbTransform(true, rgbKey, rgbIV);
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new CfbTransform(false, rgbKey, rgbIV);
        }

        internal static ICipherParameters Parameters(byte[] key)
        {
            return new ParametersWithSBox(key == null ? null : new KeyParameter(key), SBox);
        }

        /// <summary>
        /// ECB over whole blocks: the key wrap of session keys.
        /// </summary>
        internal static byte[] ProcessEcb(bool encrypt, byte[] key, byte[] data)
        {
            var cipher = new BufferedBlockCipher(new Gost28147Engine());
            cipher.Init(encrypt, Parameters(key));
            return cipher.DoFinal(data);
        }

        private sealed class CfbTransform : ICryptoTransform
        {
            private readonly BufferedBlockCipher _cipher =
                new BufferedBlockCipher(new CfbBlockCipher(new Gost28147Engine(), 64));

            public CfbTransform(bool encrypt, byte[] key, byte[] iv)
            {
                _cipher.Init(encrypt, new ParametersWithIV(Parameters(key), iv));
            }

            public int InputBlockSize => 8;

            public int OutputBlockSize => 8;

            public bool CanTransformMultipleBlocks => true;

            public bool CanReuseTransform => false;

            public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            {
                return _cipher.ProcessBytes(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
            }

            public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return _cipher.DoFinal(inputBuffer, inputOffset, inputCount);
            }

            public void Dispose()
            {
            }
        }
    }
}
