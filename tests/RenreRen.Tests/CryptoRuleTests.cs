/*
 * Exercises the static CryptoEngine helpers and a DefaultCryptoEngine instance directly, without
 * the socket. It covers mapping subject and issuer RDN OIDs onto CertificateFriendlyInfo string
 * properties, finding certificates by hex SKID in one store, CMS and raw signatures, and file,
 * data and SOAP encryption. Each test enrolls its own certificate through the shared fixture and
 * computes SKIDs from the certificate's public key with TestPki. Input files go into a
 * per-instance temporary folder that Dispose deletes; xUnit builds a new instance for every test,
 * so every test gets its own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using RenreRen.CryptoAPI;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using Xunit;

namespace RenreRen.Tests
{
    /// <summary>
    /// Rules of the crypto engine: friendly names, SKID lookup, signatures and encryption.
    /// </summary>
    [Collection("service")]
    public class CryptoRuleTests : IDisposable
    {
        private readonly ServiceFixture _fixture;
        private readonly DefaultCryptoEngine _engine = new DefaultCryptoEngine();
        /// <summary>
        /// Created in the field initializer, so the folder exists before the constructor runs. The
        /// GUID suffix keeps repeated runs from sharing a folder.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crypto-rules-" + Guid.NewGuid().ToString("N"))).FullName;

        public CryptoRuleTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Engine lookups below take this hex SKID, sometimes lowercased on purpose.
        /// </summary>
        private static string Skid(X509Certificate2 certificate) => TestPki.Skid(TestPki.PublicKey(certificate));

        /// <summary>
        /// The recursive delete removes every file TempFile wrote during the test.
        /// </summary>
        public void Dispose() => Directory.Delete(_folder, true);

        private string TempFile(byte[] content)
        {
            // A fresh GUID name per call, so engine calls that take file paths can be fed byte
            // arrays without name clashes.
            var path = Path.Combine(_folder, Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, content);
            return path;
        }

        [Theory]
        [InlineData("2.5.4.3", "CommonName")]
        [InlineData("2.5.4.4", "Surname")]
        [InlineData("2.5.4.42", "Name")]
        [InlineData("2.5.4.6", "Country")]
        [InlineData("2.5.4.7", "Locality")]
        [InlineData("2.5.4.9", "Street")]
        [InlineData("2.5.4.10", "Organisation")]
        [InlineData("2.5.4.11", "Department")]
        [InlineData("2.5.4.12", "Post")]
        [InlineData("1.2.643.100.5", "Ogrnip")]
        [InlineData("1.2.643.100.1", "Ogrn")]
        [InlineData("1.2.643.100.3", "Snils")]
        [InlineData("1.2.643.3.131.1.1", "Inn")]
        [InlineData("1.2.643.100.4", "InnLe")]
        [InlineData("1.2.840.113549.1.9.1", "Email")]
        public void FriendlyInfo_TakesEachSubjectFieldFromItsOid(string oid, string property)
        {
            var info = CryptoEngine.GetFriendlyInfo(new CertificateInfo
            {
                SubjectNameDecoded = new[] { TestPki.Rdn("2.5.4.99", "other"), TestPki.Rdn(oid, "value") },
                IssuerNameDecoded = new[] { TestPki.Rdn(oid, "issuer") },
            });

            // Every string property of the result is collected by name through reflection, so one
            // theory covers all fields, including IssuerInn and IssuerInnLe.
            var values = typeof(CertificateFriendlyInfo).GetProperties().Where(p => p.PropertyType == typeof(string))
                .ToDictionary(p => p.Name, p => (string)p.GetValue(info));
            Assert.Equal("value", values[property]);
            // The issuer value may appear only in the issuer INN property that matches the OID,
            // and must stay null for every other OID.
            Assert.Equal(oid == TestPki.Inn ? "issuer" : null, values["IssuerInn"]);
            Assert.Equal(oid == TestPki.InnLe ? "issuer" : null, values["IssuerInnLe"]);
            // Exactly one property holds the subject value, so no second field reads the same OID.
            Assert.Single(values, v => v.Value == "value");
        }

        [Fact]
        public void SkidLookup_IsCaseInsensitive_AndKeepsToTheStoreAsked()
        {
            var user = TestPki.Enroll(_fixture, TestPki.Subject());
            // The CA's DER is wrapped as PEM with CRLF endings and a single base64 line, so
            // SetCertToStore is fed a PEM file rather than raw DER.
            var pem = Encoding.ASCII.GetBytes("-----BEGIN CERTIFICATE-----\r\n" + Convert.ToBase64String(TestPki.Ca.RawData) + "\r\n-----END CERTIFICATE-----\r\n");
            CryptoEngine.SetCertToStore(TempFile(pem), TCL_Store.CA_STORE);
            // Lowercased so a match proves the lookup ignores hex case.
            var caSkid = Skid(TestPki.Ca).ToLowerInvariant();

            Assert.Equal(TestPki.Ca.Thumbprint, _engine.FindX509CertificateByHexSKID(caSkid, StoreName.CertificateAuthority)?.Thumbprint);
            // The same SKID in StoreName.My must give null, so lookup does not fall back to other
            // stores.
            Assert.Null(_engine.FindX509CertificateByHexSKID(caSkid, StoreName.My));
            Assert.Equal(user.Thumbprint, _engine.FindX509CertificateByHexSKID(Skid(user).ToLowerInvariant(), StoreName.My)?.Thumbprint);
            // The static helper is dereferenced without a null check, so a miss fails this test
            // with an exception rather than a false assertion.
            Assert.Equal(user.Thumbprint, CryptoEngine.GetX509CertificateByHexSkid(Skid(user).ToLowerInvariant(), StoreName.My).Thumbprint);
            Assert.Null(_engine.FindX509CertificateByHexSKID(Skid(user), StoreName.Root));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignFile_CmsVerifies_AndFailsOnChangedData(bool detached)
        {
            var user = TestPki.Enroll(_fixture, TestPki.Subject());
            var data = Encoding.UTF8.GetBytes("отчёт");

            // SignFile writes the CMS to a file and returns its path; detached decides whether the
            // data travels inside it.
            var cms = File.ReadAllBytes(_engine.SignFile(TempFile(data), Skid(user), detached));

            // A detached signature needs the original bytes passed in to verify, while an attached
            // one carries them.
            Assert.True(detached ? TestPki.VerifyCms(cms, user, data) : TestPki.VerifyCms(cms, user));
            // Appending one character must break verification in both modes.
            Assert.False(TestPki.VerifyCms(cms, user, Encoding.UTF8.GetBytes("отчёт!")));
        }

        [Fact]
        public void SignFileEx_ReversedIsTheSignatureOfTheFile()
        {
            var user = TestPki.Enroll(_fixture, TestPki.Subject());
            var data = Encoding.UTF8.GetBytes("<SignedInfo/>");

            var hex = _engine.SignFileEx(TempFile(data), Skid(user));
            // Reads the first 64 bytes (128 hex digits) and reverses them into the order
            // TestPki.Verify takes. For example, hex "0A0B…" ends up as bytes …, 0x0B, 0x0A.
            var signature = Enumerable.Range(0, 64).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).Reverse().ToArray();

            Assert.True(TestPki.Verify(TestPki.PublicKey(user), data, signature));
            // Only a space before "/>" differs, so the signature covers the raw file bytes, not a
            // canonical form of the XML.
            Assert.False(TestPki.Verify(TestPki.PublicKey(user), Encoding.UTF8.GetBytes("<SignedInfo />"), signature));
        }

        [Fact]
        public void EncryptFile_DecryptsWithTheRecipientsContainer_AndNotWithout()
        {
            var user = TestPki.Enroll(_fixture, TestPki.Subject());
            // The CA certificate is installed in the address book before it is named as a
            // recipient below.
            CryptoEngine.SetCertToStore(TempFile(TestPki.Ca.RawData), TCL_Store.ADDRESSBOOK_STORE);
            // 1001 copies of a two-byte UTF-8 character, giving 2002 bytes.
            var data = Encoding.UTF8.GetBytes(new string('ж', 1001));

            // The third argument is the user's SKID in both calls; only forUser also names the
            // user as a recipient.
            var forUser = _engine.EncryptFile(TempFile(data), new[] { Skid(TestPki.Ca), Skid(user) }, Skid(user));
            var forCaOnly = _engine.EncryptFile(TempFile(data), new[] { Skid(TestPki.Ca) }, Skid(user));

            Assert.Equal(data, File.ReadAllBytes(_engine.DecryptFile(forUser)));
            // Without the user among the recipients, DecryptFile must throw CryptoApiException
            // rather than return data.
            Assert.Throws<CryptoApiException>(() => _engine.DecryptFile(forCaOnly));
        }

        [Fact]
        public void EncryptData_DecryptsThroughTheEngineAndThroughGostEncryptedXml()
        {
            var user = TestPki.Enroll(_fixture, TestPki.Subject());
            var other = TestPki.Enroll(_fixture, TestPki.Subject());
            // The user is the receiver and other is the sender, so the user's certificate goes
            // into the address book.
            CryptoEngine.SetCertToStore(TempFile(user.RawData), TCL_Store.ADDRESSBOOK_STORE);
            var soap = new XmlDocument();
            soap.LoadXml("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Header/><soapenv:Body>Данные</soapenv:Body></soapenv:Envelope>");
            var file = new LocalSignRequestFileVm { ReceiverSubjectKeyIds = new List<string> { Skid(user) } };

            // The encrypter works under other's SKID and takes receivers from
            // file.ReceiverSubjectKeyIds.
            var encrypted = new FssSoapXmlEncrypter(_engine, Skid(other)).EncryptSoapMessage(soap, file);
            var ns = new XmlNamespaceManager(encrypted.NameTable);
            ns.AddNamespace("xenc", "http://www.w3.org/2001/04/xmlenc#");
            ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            var decrypter = new FssSoapDecrypter(_engine, Skid(user));

            // Both decryption paths, the engine's and the GOST EncryptedXml one, must give back
            // the exact original envelope text.
            Assert.Equal(soap.OuterXml, Encoding.UTF8.GetString(decrypter.DecryptSoapMessage(encrypted, file)));
            Assert.Equal(soap.OuterXml, Encoding.UTF8.GetString(decrypter.DecryptWithGostCryptography(encrypted, ns)));
            var info = _engine.EncryptData(new byte[] { 7 }, Skid(user), Skid(other), StoreName.AddressBook);
            // Data from EncryptData with the user's SKID first and other's second must not open
            // under other's SKID.
            Assert.Throws<CryptoApiException>(() => _engine.DecryptData(info.EncryptedKey, info.EncryptedData, Skid(other)));
        }
    }
}
