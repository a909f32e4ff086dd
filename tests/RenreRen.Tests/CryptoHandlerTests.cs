/*
 * Drives the certificate and key handlers of /WebReport through ServiceFixture.WebReport, whose
 * JSON replies carry Success, Message and Data. Replies are checked together with what the service
 * uploaded to the fixture's backend and what it put in the current user's certificate stores.
 * TestPki builds subjects, issues certificates from uploaded requests and computes SKIDs the way
 * the tests look them up. Container names carry a fresh Guid, so each test works on containers of
 * its own. The "service" collection lets xUnit share the fixture and keeps these tests from
 * running in parallel with others in it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using RenreRen.Common;
using RenreRen.CryptoAPI;
using RenreRen.Messaging.Behaviours.WebReport;
using Xunit;

namespace RenreRen.Tests
{
    /// <summary>
    /// Certificate and key jobs of /WebReport, each through its handler over the socket.
    /// </summary>
    [Collection("service")]
    public class CryptoHandlerTests
    {
        private readonly ServiceFixture _fixture;

        public CryptoHandlerTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Opened read-only; tests only search the result by thumbprint.
        /// </summary>
        private static X509Certificate2[] Store(StoreName name)
        {
            using (var store = new X509Store(name, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>().ToArray();
            }
        }

        /// <summary>
        /// Derived from the certificate's public key through TestPki, the form the handlers take as
        /// Skid or SubjectKeyId.
        /// </summary>
        private static string Skid(X509Certificate2 certificate) => TestPki.Skid(TestPki.PublicKey(certificate));

        [Theory]
        [InlineData(MessageCode.EnumProviders)]
        [InlineData(MessageCode.GetPublicProviders)]
        public void Providers_AreVipNetAndCryptoProWithNames(MessageCode code)
        {
            // Both codes take no data and must list exactly provider codes 77 and 80, in any
            // order, each with a non-empty name.
            var reply = ServiceFixture.WebReport(code, null);

            Assert.True((bool)reply["Success"]);
            Assert.Equal(new[] { 77, 80 }, reply["Data"].Select(p => (int)p["ProviderCode"]).OrderBy(c => c));
            Assert.All(reply["Data"], p => Assert.False(string.IsNullOrEmpty((string)p["ProviderName"])));
        }

        [Theory]
        [InlineData(80)]
        [InlineData(77)]
        public void CreateCertRequest_MakesContainerAndUploadsSignedRequest(int providerType)
        {
            var containerName = "req-" + Guid.NewGuid().ToString("N");
            // One Inn attribute whose value must reappear in the request's subject.
            var subject = TestPki.Subject(TestPki.Rdn(TestPki.Inn, "500100732259"));
            // Returns what the service uploaded and passes the handler's own reply out.
            var uploaded = TestPki.RequestCertificate(_fixture, providerType, containerName, subject, true, out var reply);

            Assert.True((bool)reply["Success"], (string)reply["Message"]);
            // The upload's MessageGuid equals the reply's MessageId, tying the two together.
            Assert.Equal((string)reply["MessageId"], (string)uploaded["MessageGuid"]);
            var request = TestPki.ParseRequest((string)uploaded["CertRequest"]);
            var info = request.GetCertificationRequestInfo();
            Assert.Equal("1.2.643.7.1.1.3.2", request.SignatureAlgorithm.Algorithm.Id);
            // The request must be signed by its own key over the DER encoding of its info.
            Assert.True(TestPki.Verify(info.SubjectPublicKeyInfo, info.GetEncoded(Asn1Encodable.Der), request.GetSignatureOctets()));
            Assert.Contains("500100732259", info.Subject.GetValueList().Cast<string>());
            // The uploaded SKID must equal the one computed from the request's public key.
            Assert.Equal(TestPki.Skid(info.SubjectPublicKeyInfo), (string)uploaded["Skid"]);

            var found = ServiceFixture.WebReport(MessageCode.FindContainer, new { ContainerName = containerName, ProviderType = providerType });
            Assert.True((bool)found["Data"]["ContainerExists"]);
            // Only provider type 77 leaves a file at ContainerPath; for 80 no such file exists.
            Assert.Equal(providerType == 77, File.Exists((string)found["Data"]["ContainerPath"]));
            // A lower-cased SKID is still found.
            Assert.True((bool)ServiceFixture.WebReport(MessageCode.CheckContainer, new { Skid = ((string)uploaded["Skid"]).ToLowerInvariant() })["Data"]);

            // Provider 77's container file and its .p10 file are deleted afterwards; provider 80
            // has no files to delete.
            if (providerType == 77)
            {
                File.Delete((string)found["Data"]["ContainerPath"]);
                File.Delete((string)found["Data"]["ContainerPath"] + ".p10");
            }
        }

        [Fact]
        public void CreateCertRequest_WithoutComputeSkid_UploadsNoSkid()
        {
            // With computeSkid false the request still uploads as PEM, but Skid is null.
            var uploaded = TestPki.RequestCertificate(_fixture, 80, "req-" + Guid.NewGuid().ToString("N"), TestPki.Subject(), false, out var reply);

            Assert.True((bool)reply["Success"]);
            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", (string)uploaded["CertRequest"]);
            Assert.Equal(JTokenType.Null, uploaded["Skid"].Type);
        }

        [Fact]
        public void CreateCertRequest_UnsupportedProvider_UploadsErrorAndFails()
        {
            // Provider type 75 is not supported: the reply fails, its message is uploaded as
            // Error, and no request is sent.
            var uploaded = TestPki.RequestCertificate(_fixture, 75, "req-" + Guid.NewGuid().ToString("N"), TestPki.Subject(), true, out var reply);

            Assert.False((bool)reply["Success"]);
            Assert.Equal((string)reply["Message"], (string)uploaded["Error"]);
            Assert.Equal(JTokenType.Null, uploaded["CertRequest"].Type);
        }

        [Fact]
        public void FindContainerAndCheckContainer_UnknownContainer_AreFalse()
        {
            // A container never made: the call still succeeds and only reports absence, and a
            // made-up 40-hex-digit SKID likewise finds nothing.
            var found = ServiceFixture.WebReport(MessageCode.FindContainer, new { ContainerName = "missing-" + Guid.NewGuid(), ProviderType = 80 });

            Assert.True((bool)found["Success"]);
            Assert.False((bool)found["Data"]["ContainerExists"]);
            Assert.False((bool)ServiceFixture.WebReport(MessageCode.CheckContainer, new { Skid = "00112233445566778899AABBCCDDEEFF00112233" })["Data"]);
        }

        [Fact]
        public void InstallCert_BindsToContainer_PutsIntoMy_AndDownloadsRecipientsIntoAddressBook()
        {
            var recipient = TestPki.Enroll(_fixture, TestPki.Subject());
            var guids = new[] { Guid.NewGuid(), Guid.NewGuid() };
            // The backend serves two recipient files named by Guid, the recipient as raw DER and
            // the CA as PEM, so the download must read both encodings.
            Directory.CreateDirectory(_fixture.BackendFile("recipients"));
            File.WriteAllBytes(_fixture.BackendFile("recipients/" + guids[0]), recipient.RawData);
            File.WriteAllText(_fixture.BackendFile("recipients/" + guids[1]),
                "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(TestPki.Ca.RawData) + "\n-----END CERTIFICATE-----\n");

            var containerName = "inst-" + Guid.NewGuid().ToString("N");
            // Issued from the container's own request, so the certificate matches the container's
            // key.
            var certificate = TestPki.Issue((string)TestPki.RequestCertificate(_fixture, 80, containerName, TestPki.Subject(), true, out _)["CertRequest"]);
            var reply = TestPki.Install(_fixture, 80, containerName, certificate,
                new RecipientsData { Guids = guids.ToList(), RequestUrl = ServiceFixture.Backend + "/recipients/" });

            Assert.True((bool)reply["Success"], (string)reply["Message"]);
            Assert.Contains(Store(StoreName.My), c => c.Thumbprint == certificate.Thumbprint);
            Assert.Contains(Store(StoreName.AddressBook), c => c.Thumbprint == recipient.Thumbprint);
            Assert.Contains(Store(StoreName.AddressBook), c => c.Thumbprint == TestPki.Ca.Thumbprint);
            // Found by SKID in My, the certificate's private key info must point at provider type
            // 80, showing it was bound to the container.
            Assert.Equal(80, CryptoEngine.GetX509CertificateByHexSkid(Skid(certificate), StoreName.My).FillPrivateKeyInfo().ProviderType);
        }

        [Fact]
        public void InstallCert_CertificateForAnotherKey_IsRefused()
        {
            // The certificate is issued for a second container's key, then offered to the first
            // container.
            var containerName = "inst-" + Guid.NewGuid().ToString("N");
            TestPki.RequestCertificate(_fixture, 80, containerName, TestPki.Subject(), true, out _);
            var other = TestPki.Issue((string)TestPki.RequestCertificate(_fixture, 80, "other-" + Guid.NewGuid().ToString("N"), TestPki.Subject(), true, out _)["CertRequest"]);

            var reply = TestPki.Install(_fixture, 80, containerName, other, new RecipientsData());

            Assert.False((bool)reply["Success"]);
            // Refusal also keeps it out of the My store.
            Assert.DoesNotContain(Store(StoreName.My), c => c.Thumbprint == other.Thumbprint);
        }

        [Fact]
        public void GetCertificateList_ListsCertificatesWithInnOrInnLe_WithFriendlyFieldsAndKeyInfo()
        {
            // One subject has Inn among three attributes, one has InnLe, and the third has neither
            // and must be left out of the list.
            var person = TestPki.Enroll(_fixture, TestPki.Subject(TestPki.Rdn("2.5.4.4", "Иванов"), TestPki.Rdn("1.2.643.100.3", "11223344595"), TestPki.Rdn(TestPki.Inn, "500100732259")));
            var company = TestPki.Enroll(_fixture, TestPki.Subject(TestPki.Rdn("2.5.4.10", "ООО Ромашка"), TestPki.Rdn(TestPki.InnLe, "7701234567")));
            var noInn = TestPki.Enroll(_fixture, TestPki.Subject());

            // Only the first certificate's SKID, lower-cased, is asked for a private key check.
            var reply = ServiceFixture.WebReport(MessageCode.GetCertificateList, new { CheckPrivateKeySkids = new[] { Skid(person).ToLowerInvariant() } });
            // Keyed by thumbprint, so each certificate is found regardless of order or other
            // certificates in the store.
            var list = reply["Data"].ToDictionary(c => (string)c["Thumbprint"]);

            Assert.True((bool)reply["Success"]);
            Assert.DoesNotContain(noInn.Thumbprint, list.Keys);
            var p = list[person.Thumbprint];
            // The issuer fields are checked against fixed values; the others come from the subject
            // built above.
            Assert.Equal(("Иванов", "11223344595", "500100732259", "007700000000", "7700000000"),
                ((string)p["Surname"], (string)p["Snils"], (string)p["Inn"], (string)p["IssuerInn"], (string)p["IssuerInnLe"]));
            Assert.Equal((true, 80, Skid(person)), ((bool)p["HasPrivateKey"], (int)p["ProviderType"], (string)p["SubjectKeyId"]));
            // NotAfter comes as dd.MM.yyyy text.
            Assert.Equal(person.NotAfter.ToString("dd.MM.yyyy"), (string)p["NotAfter"]);
            var c = list[company.Thumbprint];
            Assert.Equal(("ООО Ромашка", "7701234567", null), ((string)c["Organisation"], (string)c["InnLe"], (string)c["Inn"]));
            // The company's SKID was not in CheckPrivateKeySkids, so HasPrivateKey is null rather
            // than false.
            Assert.Equal(JTokenType.Null, c["HasPrivateKey"].Type);
        }

        [Fact]
        public void GetCertBody_GivesBase64Body_OrNotFound()
        {
            var certificate = TestPki.Enroll(_fixture, TestPki.Subject());

            var reply = ServiceFixture.WebReport(MessageCode.GetCertBody, new { Skid = Skid(certificate) });
            // "00FF" matches no certificate; the failure message means "certificate not found".
            var missing = ServiceFixture.WebReport(MessageCode.GetCertBody, new { Skid = "00FF" });

            Assert.True((bool)reply["Success"]);
            Assert.Equal(Convert.ToBase64String(certificate.RawData), (string)reply["Data"]["Base64CertBody"]);
            Assert.False((bool)missing["Success"]);
            Assert.Equal("Сертификат не найден", (string)missing["Message"]);
        }

        [Fact]
        public void GetDataSignature_IsDetachedCmsThatVerifies_AndFailsOnChangedData()
        {
            var certificate = TestPki.Enroll(_fixture, TestPki.Subject());
            var data = new byte[] { 1, 2, 3, 4, 5 };

            var reply = ServiceFixture.WebReport(MessageCode.GetDataSignature, new { Base64Data = Convert.ToBase64String(data), SubjectKeyId = Skid(certificate) });
            // Data holds the base64 CMS itself.
            var cms = Convert.FromBase64String((string)reply["Data"]);

            Assert.True((bool)reply["Success"]);
            // ContentInfo, then SignedData; a null encapsulated content means the signature is
            // detached.
            Assert.Null(SignedData.GetInstance(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(Asn1Object.FromByteArray(cms)).Content).EncapContentInfo.Content);
            Assert.True(TestPki.VerifyCms(cms, certificate, data));
            // Changing the last byte from 5 to 6 must break verification.
            Assert.False(TestPki.VerifyCms(cms, certificate, new byte[] { 1, 2, 3, 4, 6 }));
        }

        [Fact]
        public void EmbeddedLicense_CertificateWithoutLicence_IsReportedAbsent_InHandlerAndSystemInfo()
        {
            var certificate = TestPki.Enroll(_fixture, TestPki.Subject());

            // Without a licence the handler fails, yet Data still reports no licence, a
            // valid-licence flag of true, and both dates in invariant culture.
            var reply = ServiceFixture.WebReport(MessageCode.GetEmbeddedLicenseInfo, new { SubjectKeyId = Skid(certificate) });
            // Called directly with the same SKID, it must agree with the handler on the licence,
            // besides reporting the OS, bitness and both providers.
            var systemInfo = SystemInfoGatherer.GetSystemInfo(Skid(certificate));

            Assert.False((bool)reply["Success"]);
            Assert.False((bool)reply["Data"]["HasEmbeddedLicense"]);
            Assert.True((bool)reply["Data"]["IsValidLicense"]);
            Assert.Equal(certificate.NotAfter.ToString(CultureInfo.InvariantCulture), (string)reply["Data"]["NotAfter"]);
            Assert.Equal(certificate.NotBefore.ToString(CultureInfo.InvariantCulture), (string)reply["Data"]["NotBefore"]);
            Assert.False(string.IsNullOrEmpty(systemInfo.OS));
            Assert.Equal(Environment.Is64BitOperatingSystem, systemInfo.Is64Bit);
            Assert.Equal(new[] { 77, 80 }, systemInfo.Providers.Select(p => p.ProviderCode).OrderBy(c => c));
            Assert.Equal((false, true), (systemInfo.EmbeddedLicenseInfo.HasEmbeddedLicense, systemInfo.EmbeddedLicenseInfo.IsValidLicense));
        }
    }
}
