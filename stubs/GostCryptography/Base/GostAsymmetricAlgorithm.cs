// Stand-in for GostCryptography's GOST R 34.10-2012 (256) key algorithm (the package is not served
// here) and for what the GOST providers do with such a key (signing, session-key transport).
// Real work through BouncyCastle: curve Tc26-Gost-3410-12-256-paramSetA, ECGost3410Signer,
// Gost28147Engine / Gost28147Mac, GOST R 34.11-2012 (256).
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using ECPoint = Org.BouncyCastle.Math.EC.ECPoint;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace GostCryptography.Base
{
    /// <summary>
    /// A GOST R 34.10-2012 (256) key: the public key of a certificate, or the key pair of a key
    /// container.
    /// </summary>
    /// <remarks>
    /// Signatures are 64 bytes, s then r, each big-endian (the order of X.509, CMS and XML-DSig);
    /// the hash they sign is interpreted little-endian, as GOST R 34.10 prescribes.
    /// Session keys travel in a GostR3410-KeyTransport structure (after RFC 4490):
    /// <code>
    /// SEQUENCE {
    ///   SEQUENCE { encryptedKey OCTET STRING (32), macKey OCTET STRING (4) },
    ///   [0] IMPLICIT SEQUENCE {
    ///     encryptionParamSet OBJECT IDENTIFIER,            -- GOST 28147-89 CryptoPro-A S-box
    ///     [0] IMPLICIT SubjectPublicKeyInfo,               -- ephemeral key of the sender
    ///     ukm OCTET STRING (8) } }
    /// </code>
    /// The key encryption key is VKO GOST R 34.10-2012 (RFC 7836): the GOST R 34.11-2012 (256)
    /// hash of the point (cofactor * UKM * own private key) * other public key, x then y, each
    /// little-endian. The session key is wrapped as RFC 4357 section 6.1 says: GOST 28147-89 ECB
    /// under the KEK, plus a 4-byte GOST 28147-89 MAC of the session key with UKM as IV.
    /// </remarks>
    public class GostAsymmetricAlgorithm : AsymmetricAlgorithm
    {
        public const string SignatureUri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256";

        /// <summary>
        /// id-tc26-gost3410-12-256: the public key algorithm (also the CMS signature and key
        /// transport algorithm).
        /// </summary>
        public const string PublicKeyOid = "1.2.643.7.1.1.1.1";

        /// <summary>
        /// id-tc26-signwithdigest-gost3410-12-256: the signature algorithm of certificates and
        /// requests.
        /// </summary>
        public const string SignatureOid = "1.2.643.7.1.1.3.2";

        /// <summary>
        /// id-tc26-gost-3410-12-256-paramSetA.
        /// </summary>
        public const string ParamSetOid = "1.2.643.7.1.2.1.1.1";

        internal static readonly ECDomainParameters Domain =
            new ECDomainParameters(ECGost3410NamedCurves.GetByOidX9(new DerObjectIdentifier(ParamSetOid)));

        private static readonly SecureRandom Random = new SecureRandom();

        private readonly ECPublicKeyParameters _publicKey;
        private readonly ECPrivateKeyParameters _privateKey;

        internal GostAsymmetricAlgorithm(ECPoint publicKey, BigInteger privateKey = null)
        {
            KeySizeValue = 256;
            LegalKeySizesValue = new[] { new KeySizes(256, 256, 0) };
            _publicKey = new ECPublicKeyParameters(publicKey.Normalize(), Domain);
            _privateKey = privateKey == null ? null : new ECPrivateKeyParameters(privateKey, Domain);
        }

        public override string SignatureAlgorithm => SignatureUri;

        /// <summary>
        /// The public key as X.509 encodes it: OID id-tc26-gost3410-12-256 with the parameter
        /// set and digest, and an OCTET STRING of x then y, each 32 bytes little-endian.
        /// </summary>
        public SubjectPublicKeyInfo PublicKeyInfo
        {
            get
            {
                var parameters = new Gost3410PublicKeyAlgParameters(
                    new DerObjectIdentifier(ParamSetOid), new DerObjectIdentifier(GostHashAlgorithm.Oid));
                var point = Arrays.Concatenate(LittleEndian(_publicKey.Q.AffineXCoord.ToBigInteger()),
                    LittleEndian(_publicKey.Q.AffineYCoord.ToBigInteger()));
                return new SubjectPublicKeyInfo(
                    new AlgorithmIdentifier(new DerObjectIdentifier(PublicKeyOid), parameters), new DerOctetString(point));
            }
        }

        public GostHashAlgorithm CreateHashAlgorithm()
        {
            return new GostHashAlgorithm();
        }

        /// <summary>
        /// Signs a GOST R 34.11-2012 hash with the private key (s || r).
        /// </summary>
        public byte[] CreateSignature(byte[] hash)
        {
            var signer = new ECGost3410Signer();
            signer.Init(true, new ParametersWithRandom(PrivateKey, Random));
            var rs = signer.GenerateSignature(hash);
            return Arrays.Concatenate(BigEndian(rs[1]), BigEndian(rs[0]));
        }

        public bool VerifySignature(byte[] hash, byte[] signature)
        {
            if (signature == null || signature.Length != 64)
                return false;

            var signer = new ECGost3410Signer();
            signer.Init(false, _publicKey);
            return signer.VerifySignature(hash, new BigInteger(1, signature, 32, 32), new BigInteger(1, signature, 0, 32));
        }

        /// <summary>
        /// Encrypts a GOST 28147-89 session key for the owner of this public key (key transport
        /// with an ephemeral key, see the class remarks).
        /// </summary>
        public byte[] EncryptSessionKey(SymmetricAlgorithm sessionKey)
        {
            var ephemeral = new GostAsymmetricAlgorithm(GenerateKeyPair(out var ephemeralPrivate), ephemeralPrivate);
            var ukm = SecureRandom.GetNextBytes(Random, 8);
            var kek = ephemeral.AgreeKey(_publicKey.Q, ukm);

            var encryptedKey = Gost28147SymmetricAlgorithm.ProcessEcb(true, kek, sessionKey.Key);
            var transportParameters = new DerSequence(new DerObjectIdentifier(Gost28147SymmetricAlgorithm.ParamSetOid),
                new DerTaggedObject(false, 0, ephemeral.PublicKeyInfo), new DerOctetString(ukm));
            return new DerSequence(
                new DerSequence(new DerOctetString(encryptedKey), new DerOctetString(KeyMac(kek, ukm, sessionKey.Key))),
                new DerTaggedObject(false, 0, transportParameters)).GetEncoded(Asn1Encodable.Der);
        }

        /// <summary>
        /// Recovers a session key that <see cref="EncryptSessionKey"/> made for this key pair;
        /// throws CryptographicException when it is not for this key.
        /// </summary>
        public Gost28147SymmetricAlgorithm DecryptSessionKey(byte[] keyTransport)
        {
            Asn1Sequence sessionEncryptedKey;
            GostAsymmetricAlgorithm ephemeral;
            byte[] ukm;
            try
            {
                var sequence = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(keyTransport));
                sessionEncryptedKey = Asn1Sequence.GetInstance(sequence[0]);
                var transportParameters = Asn1Sequence.GetInstance((Asn1TaggedObject)sequence[1], false);
                ephemeral = FromPublicKeyInfo(SubjectPublicKeyInfo.GetInstance((Asn1TaggedObject)transportParameters[1], false));
                ukm = Asn1OctetString.GetInstance(transportParameters[2]).GetOctets();
            }
            catch (Exception ex) when (!(ex is CryptographicException))
            {
                throw new CryptographicException("Неверный формат зашифрованного ключа.", ex);
            }

            var kek = AgreeKey(ephemeral._publicKey.Q, ukm);

            var key = Gost28147SymmetricAlgorithm.ProcessEcb(false, kek,
                Asn1OctetString.GetInstance(sessionEncryptedKey[0]).GetOctets());
            if (!Arrays.ConstantTimeAreEqual(KeyMac(kek, ukm, key), Asn1OctetString.GetInstance(sessionEncryptedKey[1]).GetOctets()))
                throw new CryptographicException("Сессионный ключ зашифрован не для этого ключа.");

            return new Gost28147SymmetricAlgorithm { Key = key };
        }

        /// <summary>
        /// Reads a GOST R 34.10-2012 (256) public key; anything else is not supported.
        /// </summary>
        internal static GostAsymmetricAlgorithm FromPublicKeyInfo(SubjectPublicKeyInfo info)
        {
            if (info.AlgorithmID.Algorithm.Id != PublicKeyOid)
                throw new NotSupportedException($"Алгоритм открытого ключа {info.AlgorithmID.Algorithm.Id} не поддерживается.");

            var point = Asn1OctetString.GetInstance(info.ParsePublicKey()).GetOctets();
            if (point.Length != 64)
                throw new CryptographicException("Неверная длина открытого ключа ГОСТ Р 34.10-2012.");

            return new GostAsymmetricAlgorithm(Domain.Curve.ValidatePoint(
                new BigInteger(1, Arrays.Reverse(Arrays.CopyOfRange(point, 0, 32))),
                new BigInteger(1, Arrays.Reverse(Arrays.CopyOfRange(point, 32, 64)))));
        }

        /// <summary>
        /// Makes a new key pair on the parameter set and returns its public point.
        /// </summary>
        internal static ECPoint GenerateKeyPair(out BigInteger privateKey)
        {
            var generator = new ECKeyPairGenerator("ECGOST3410");
            generator.Init(new ECKeyGenerationParameters(Domain, Random));
            var pair = generator.GenerateKeyPair();
            privateKey = ((ECPrivateKeyParameters)pair.Private).D;
            return ((ECPublicKeyParameters)pair.Public).Q;
        }

        internal ECPrivateKeyParameters PrivateKey =>
            _privateKey ?? throw new CryptographicException("Закрытый ключ недоступен.");

        /// <summary>
        /// VKO GOST R 34.10-2012 (256): see the class remarks.
        /// </summary>
        private byte[] AgreeKey(ECPoint otherPublicKey, byte[] ukm)
        {
            var k = Domain.H.Multiply(new BigInteger(1, Arrays.Reverse(ukm))).Multiply(PrivateKey.D).Mod(Domain.N);
            var point = otherPublicKey.Multiply(k).Normalize();
            using (var hash = new GostHashAlgorithm())
            {
                return hash.ComputeHash(Arrays.Concatenate(LittleEndian(point.AffineXCoord.ToBigInteger()),
                    LittleEndian(point.AffineYCoord.ToBigInteger())));
            }
        }

        private static byte[] KeyMac(byte[] kek, byte[] ukm, byte[] key)
        {
            var mac = new Gost28147Mac();
            // Gost28147Mac takes the S-box and the IV in separate Init calls; the S-box stays.
            mac.Init(Gost28147SymmetricAlgorithm.Parameters(null));
            mac.Init(new ParametersWithIV(new KeyParameter(kek), ukm));
            mac.BlockUpdate(key, 0, key.Length);
            var result = new byte[mac.GetMacSize()];
            mac.DoFinal(result, 0);
            return result;
        }

        private static byte[] BigEndian(BigInteger value)
        {
            return BigIntegers.AsUnsignedByteArray(32, value);
        }

        private static byte[] LittleEndian(BigInteger value)
        {
            return Arrays.Reverse(BigEndian(value));
        }
    }
}
