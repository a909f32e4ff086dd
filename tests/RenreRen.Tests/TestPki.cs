/*
 * Runs a throwaway test certificate authority on BouncyCastle and drives enrolment through the
 * program's web-report handlers, then checks the program's signatures independently. A static
 * constructor makes the CA key pair and self-signed root once per test run. Enroll chains three
 * steps: RequestCertificate gets a PEM request from the program, Issue signs it with the CA key,
 * and Install hands the certificate back to the program. Verify and VerifyCms rebuild the public
 * point from certificate bytes and check GOST signatures over data or CMS signed attributes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using RenreRen.CryptoAPI;
using RenreRen.Messaging.Behaviours.WebReport;
using Xunit;
using CertificationRequest = Org.BouncyCastle.Asn1.Pkcs.CertificationRequest;
using Time = Org.BouncyCastle.Asn1.X509.Time;

namespace RenreRen.Tests
{
    /// <summary>
    /// A GOST R 34.10-2012 (256) test CA made with BouncyCastle alone (no licence extension on
    /// anything it issues), and enrolment through the program's own handlers: CreateCertRequest
    /// makes the key container and the request, the CA issues, InstallCert binds the certificate to
    /// the container and puts it into My. The checks here use BouncyCastle, not the program.
    /// </summary>
    public static class TestPki
    {
        /// <summary>
        /// Used as an RDN attribute OID in CaName, with a 12-character value there.
        /// </summary>
        public const string Inn = "1.2.643.3.131.1.1";
        /// <summary>
        /// Used as an RDN attribute OID in CaName, with a 10-character value there.
        /// </summary>
        public const string InnLe = "1.2.643.100.4";

        /// <summary>
        /// The one curve used for key generation, signing and verification; Verify rebuilds points
        /// on this same domain.
        /// </summary>
        private static readonly ECDomainParameters Domain =
            new ECDomainParameters(ECGost3410NamedCurves.GetByOidX9(new DerObjectIdentifier("1.2.643.7.1.2.1.1.1")));
        private static readonly AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier("1.2.643.7.1.1.3.2"));
        private static readonly SecureRandom Random = new SecureRandom();
        private static readonly ECPrivateKeyParameters CaKey;
        private static readonly X509Name CaName = Name(Rdn("2.5.4.3", "Тестовый УЦ"), Rdn(InnLe, "7700000000"), Rdn(Inn, "007700000000"));

        /// <summary>
        /// The self-signed root of the test CA.
        /// </summary>
        public static readonly X509Certificate2 Ca;

        /// <summary>
        /// Static field initializers (Domain, Random, CaName) run before this body, and CaKey must
        /// be set before Certify because Certify signs with it.
        /// </summary>
        static TestPki()
        {
            var generator = new ECKeyPairGenerator("ECGOST3410");
            generator.Init(new ECKeyGenerationParameters(Domain, Random));
            var pair = generator.GenerateKeyPair();
            CaKey = (ECPrivateKeyParameters)pair.Private;
            var q = ((ECPublicKeyParameters)pair.Public).Q.Normalize();
            // Encodes the public point as 64 bytes: X as a 32-byte unsigned big-endian value
            // reversed to little-endian, then Y the same way; Verify undoes exactly this layout.
            var point = Arrays.Concatenate(Arrays.Reverse(BigIntegers.AsUnsignedByteArray(32, q.AffineXCoord.ToBigInteger())),
                Arrays.Reverse(BigIntegers.AsUnsignedByteArray(32, q.AffineYCoord.ToBigInteger())));
            // The key info carries the curve and digest OIDs as GOST parameters, and the key bits
            // hold the 64-byte point wrapped in a DER octet string.
            var publicKey = new SubjectPublicKeyInfo(new AlgorithmIdentifier(new DerObjectIdentifier("1.2.643.7.1.1.1.1"),
                new Gost3410PublicKeyAlgParameters(new DerObjectIdentifier("1.2.643.7.1.2.1.1.1"), new DerObjectIdentifier("1.2.643.7.1.1.2.2"))),
                new DerOctetString(point));
            // Self-signed: Certify always uses CaName as issuer and CaKey as signer, so passing
            // CaName as subject yields the root, with the CA flag set.
            Ca = Certify(CaName, publicKey, true);
        }

        public static RdnAttribute Rdn(string oid, string value) => new RdnAttribute { Oid = oid, Value = value };

        /// <summary>
        /// A subject with a unique common name and the given attributes.
        /// </summary>
        public static RdnAttribute[] Subject(params RdnAttribute[] attributes) =>
            new[] { Rdn("2.5.4.3", "Тест " + Guid.NewGuid().ToString("N").Substring(0, 8)) }.Concat(attributes).ToArray();

        /// <summary>
        /// Issues a certificate for a PKCS#10 request in PEM: the request's subject and key, a
        /// SubjectKeyIdentifier (SHA-1 of the key), valid from an hour ago for a year.
        /// </summary>
        public static X509Certificate2 Issue(string requestPem)
        {
            // Subject and public key are copied as they stand from the request; nothing else in it
            // reaches the certificate.
            var info = ParseRequest(requestPem).GetCertificationRequestInfo();
            return Certify(info.Subject, info.SubjectPublicKeyInfo, false);
        }

        /// <summary>
        /// Creates a container and request (CreateCertRequest), issues, installs (InstallCert with no
        /// recipients); returns the installed certificate.
        /// </summary>
        public static X509Certificate2 Enroll(ServiceFixture fixture, RdnAttribute[] subject, int providerType = 80)
        {
            // A fresh container name per enrolment keeps tests from sharing key containers.
            var containerName = "test-" + Guid.NewGuid().ToString("N");
            // The uploaded JSON's CertRequest field holds the PEM request; SKID computation is
            // requested, and the direct reply is discarded.
            var certificate = Issue((string)RequestCertificate(fixture, providerType, containerName, subject, true, out _)["CertRequest"]);
            var reply = Install(fixture, providerType, containerName, certificate, new RecipientsData());
            // Fails the test with the program's own message when installation reports no success.
            Assert.True((bool)reply["Success"], (string)reply["Message"]);
            return certificate;
        }

        /// <summary>
        /// Sends CreateCertRequest and returns what the program uploaded to the result URL.
        /// </summary>
        public static JObject RequestCertificate(ServiceFixture fixture, int providerType, string containerName,
            RdnAttribute[] subject, bool computeSkid, out JObject reply)
        {
            // A unique result path per call, so parallel calls never read each other's upload.
            var result = "results/" + Guid.NewGuid().ToString("N");
            reply = ServiceFixture.WebReport(MessageCode.CreateCertRequest, new
            {
                ResultUrl = ServiceFixture.Backend + "/" + result,
                CertRequestData = new CertRequestData
                {
                    ProviderCode = (CryptoProvider)providerType, ContainerName = containerName, ComputeSKID = computeSkid, Subject = subject
                }
            });
            // The read happens after WebReport returns, so it relies on the upload already being
            // written to the backend file by then.
            return JObject.Parse(File.ReadAllText(fixture.BackendFile(result)));
        }

        public static JObject Install(ServiceFixture fixture, int providerType, string containerName, X509Certificate2 certificate, RecipientsData recipients)
        {
            // Unlike RequestCertificate, this returns the direct WebReport reply; the certificate
            // goes over as base64 of its DER bytes.
            return ServiceFixture.WebReport(MessageCode.InstallCert, new
            {
                ResultUrl = ServiceFixture.Backend + "/results/" + Guid.NewGuid().ToString("N"),
                InstallCertData = new InstallCertData
                {
                    providerCode = (CryptoProvider)providerType, containerName = containerName, certificate = Convert.ToBase64String(certificate.RawData)
                },
                RecipientsData = recipients
            });
        }

        /// <summary>
        /// Removes the armour lines (any text between five-dash runs) and all whitespace, then
        /// base64-decodes the rest as DER.
        /// </summary>
        public static CertificationRequest ParseRequest(string pem) =>
            CertificationRequest.GetInstance(Asn1Object.FromByteArray(Convert.FromBase64String(Regex.Replace(pem, "-----[^-]+-----|\\s", ""))));

        /// <summary>
        /// Reads the key info from the certificate's raw DER, not through the .NET certificate API.
        /// </summary>
        public static SubjectPublicKeyInfo PublicKey(X509Certificate2 certificate) =>
            X509CertificateStructure.GetInstance(certificate.RawData).SubjectPublicKeyInfo;

        /// <summary>
        /// SKID as X.509 computes it: SHA-1 of the public key bits, hex upper case.
        /// </summary>
        public static string Skid(SubjectPublicKeyInfo publicKey) => Hex(Sha1(publicKey.PublicKeyData.GetBytes()));

        /// <summary>
        /// BitConverter gives pairs like "0A-FF"; removing dashes leaves "0AFF", already upper
        /// case.
        /// </summary>
        public static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

        /// <summary>
        /// GOST R 34.10-2012 (256) signature (s || r) of the data under GOST R 34.11-2012 (256).
        /// </summary>
        public static bool Verify(SubjectPublicKeyInfo publicKey, byte[] data, byte[] signature)
        {
            // The key bits decode to the 64-byte little-endian X-then-Y layout written in the
            // static constructor; X is bytes 0 to 31 and Y bytes 32 to 63.
            var point = Asn1OctetString.GetInstance(publicKey.ParsePublicKey()).GetOctets();
            var q = Domain.Curve.CreatePoint(new BigInteger(1, Arrays.Reverse(Arrays.CopyOfRange(point, 0, 32))),
                new BigInteger(1, Arrays.Reverse(Arrays.CopyOfRange(point, 32, 64))));
            // The digest signer hashes the data with the 256-bit Streebog digest before the GOST
            // check.
            var signer = new Gost3410DigestSigner(new ECGost3410Signer(), new Gost3411_2012_256Digest());
            signer.Init(false, new ECPublicKeyParameters(q, Domain));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        /// <summary>
        /// A CMS SignedData signed by the given certificate over the content (the embedded one when
        /// content is null): messageDigest matches and the signature over the signed attributes holds.
        /// </summary>
        public static bool VerifyCms(byte[] cms, X509Certificate2 signer, byte[] content = null)
        {
            // Only the first signer is checked; any others are ignored.
            var signedData = SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(cms)).Content);
            var signerInfo = SignerInfo.GetInstance(signedData.SignerInfos[0]);
            // With detached content the caller supplies it; otherwise the encapsulated octets are
            // used.
            content = content ?? Asn1OctetString.GetInstance(signedData.EncapContentInfo.Content).GetOctets();

            var digest = new Gost3411_2012_256Digest();
            digest.BlockUpdate(content, 0, content.Length);
            var hash = new byte[32];
            digest.DoFinal(hash, 0);
            // The messageDigest attribute must equal the 32-byte hash of the content for the check
            // to pass.
            var messageDigest = new Org.BouncyCastle.Asn1.Cms.AttributeTable(signerInfo.AuthenticatedAttributes)[CmsAttributes.MessageDigest];

            // The signature covers the signed attributes re-encoded in DER as a SET, not the
            // content itself, so both checks are needed.
            return Arrays.AreEqual(hash, Asn1OctetString.GetInstance(messageDigest.AttrValues[0]).GetOctets())
                   && Verify(PublicKey(signer), signerInfo.AuthenticatedAttributes.GetEncoded(Asn1Encodable.Der), signerInfo.EncryptedDigest.GetOctets());
        }

        /// <summary>
        /// Builds the name from parallel OID and value lists in the order given.
        /// </summary>
        private static X509Name Name(params RdnAttribute[] attributes) =>
            new X509Name(attributes.Select(a => new DerObjectIdentifier(a.Oid)).ToList(), attributes.Select(a => a.Value).ToList());

        /// <summary>
        /// Issues every certificate here, the root included: issuer is always CaName and the
        /// signature always comes from CaKey.
        /// </summary>
        private static X509Certificate2 Certify(X509Name subject, SubjectPublicKeyInfo publicKey, bool isCa)
        {
            var generator = new V3TbsCertificateGenerator();
            // A random 64-bit non-negative value plus one, so the serial lies between 1 and 2^64
            // and is never zero.
            generator.SetSerialNumber(new DerInteger(new BigInteger(64, Random).Add(BigInteger.One)));
            generator.SetSignature(SignatureAlgorithm);
            generator.SetIssuer(CaName);
            // Starting an hour back makes the certificate valid at once even if clocks differ
            // slightly.
            generator.SetStartDate(new Time(DateTime.UtcNow.AddHours(-1)));
            generator.SetEndDate(new Time(DateTime.UtcNow.AddYears(1)));
            generator.SetSubject(subject);
            generator.SetSubjectPublicKeyInfo(publicKey);
            var extensions = new X509ExtensionsGenerator();
            // Same SHA-1-of-key-bits value that Skid returns, so tests can compare the program's
            // SKID with this one.
            extensions.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifier(Sha1(publicKey.PublicKeyData.GetBytes())));
            // Marked critical; the CA flag is true only for the root.
            extensions.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(isCa));
            generator.SetExtensions(extensions.Generate());
            var tbs = generator.GenerateTbsCertificate();

            var signer = new Gost3410DigestSigner(new ECGost3410Signer(), new Gost3411_2012_256Digest());
            signer.Init(true, CaKey);
            // The signature covers the DER encoding of the to-be-signed part, and the same
            // algorithm identifier is repeated in the outer structure.
            var bytes = tbs.GetDerEncoded();
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return new X509Certificate2(new X509CertificateStructure(tbs, SignatureAlgorithm, new DerBitString(signer.GenerateSignature())).GetDerEncoded());
        }

        private static byte[] Sha1(byte[] data)
        {
            using (var sha1 = SHA1.Create())
                return sha1.ComputeHash(data);
        }
    }
}
