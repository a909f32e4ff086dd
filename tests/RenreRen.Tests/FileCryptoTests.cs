/*
 * Drives FileCryptoRequest messages through the running service with ServiceFixture.WebReport, one
 * file per request. Input files are written under the fixture's backend folder and addressed by
 * URL, and the package the service uploads to ResultUrl is read back from that folder and
 * deserialized. Output is checked apart from the program: CMS with TestPki, and XML-DSig with a
 * BouncyCastle GOST 34.11-2012 digest and TestPki verification. Encrypted output is opened with
 * DefaultCryptoEngine.DecryptFile under the receiver's key. The user and receiver certificates are
 * enrolled once and kept in static fields. The last tests skip the socket and call AdaptDeprecated
 * and CryptoOperationsFacade directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Crypto.Digests;
using RenreRen.Common;
using RenreRen.CryptoAPI;
using RenreRen.CryptoAPI.CryptoOperationsRequest;
using RenreRen.CryptoAPI.CryptoOperationsRequest.CryptoOperationStrategies.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.ElnRequest;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Factories;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Directions.Fss.Models;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Enums;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Infrastructure;
using RenreRen.CryptoAPI.CryptoOperationsRequest.Models;
using RenreRen.Messaging.Behaviours.WebReport;
using Xunit;

namespace RenreRen.Tests
{
    /// <summary>
    /// FileCryptoRequest for every signature format through FileCryptoRequestsHandler over the
    /// socket: the files come from the backend stand-in and the result packages go back to it.
    /// Results are checked with BouncyCastle, and encrypted ones are opened with the receiver's key.
    /// </summary>
    [Collection("service")]
    public class FileCryptoTests
    {
        /// <summary>
        /// Goes into FssRegNum of the FSS request info.
        /// </summary>
        private const string RegNum = "7700000001";
        /// <summary>
        /// Static because xUnit builds a new instance per test; the constructor enrolls both
        /// certificates only while _user is still null.
        /// </summary>
        private static X509Certificate2 _user, _receiver;
        private readonly ServiceFixture _fixture;
        private readonly DefaultCryptoEngine _engine = new DefaultCryptoEngine();
        /// <summary>
        /// Holds &lt;sum&gt;100&lt;/sum&gt;, which the tamper check rewrites, and Cyrillic text, so
        /// signatures cover multi-byte UTF-8.
        /// </summary>
        private readonly byte[] _xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><report xmlns=\"urn:test\"><sum>100</sum><note>отчет</note></report>");

        public FileCryptoTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            // Tests in the service collection run one after another, so this check-then-enroll
            // runs once per test run.
            if (_user != null)
                return;
            // The user subject carries an individual INN RDN, and the receiver a legal-entity INN
            // RDN.
            _user = TestPki.Enroll(fixture, TestPki.Subject(TestPki.Rdn(TestPki.Inn, "500100732259")));
            _receiver = Publish(TestPki.Enroll(fixture, TestPki.Subject(TestPki.Rdn(TestPki.InnLe, "7707083893"))));
        }

        private static string Skid(X509Certificate2 certificate) => TestPki.Skid(TestPki.PublicKey(certificate));

        /// <summary>
        /// Puts the certificate on the update server, as "&lt;skid&gt;.cer" zipped.
        /// </summary>
        private X509Certificate2 Publish(X509Certificate2 certificate)
        {
            // The detached-encrypt test expects the service to fetch a receiver published here and
            // install it in the AddressBook store.
            var folder = _fixture.BackendFile("DalneLiaUpdate/Individual/dictionaryes/certificates");
            Directory.CreateDirectory(folder);
            var cer = Path.Combine(Path.GetTempPath(), Skid(certificate) + ".cer");
            File.WriteAllBytes(cer, certificate.RawData);
            // The zip is named after the SKID, so the receiver's file is found by its SKID alone.
            ZipUtil.CompressFile(cer, Path.Combine(folder, Skid(certificate) + ".cer.zip"));
            return certificate;
        }

        private string Host(string name, byte[] content)
        {
            // A GUID folder keeps the same-named report.xml files of different tests apart. The
            // returned URL is the fixture's Backend address plus this relative path.
            var path = "files/" + Guid.NewGuid().ToString("N") + "/" + name;
            Directory.CreateDirectory(Path.GetDirectoryName(_fixture.BackendFile(path)));
            File.WriteAllBytes(_fixture.BackendFile(path), content);
            return ServiceFixture.Backend + "/" + path;
        }

        private static LocalSignRequestFileVm FileVm(SignFormat format, FileOperation operations, string url, Guid resultId, params LocalSignRequestSignVm[] signes)
        {
            var file = new LocalSignRequestFileVm { SignFormat = format, FileOperations = operations, FileUrl = url, FileName = "report.xml", ResultFileId = resultId };
            // signes may be empty, for requests that pass no sign entries.
            file.Signes.AddRange(signes);
            return file;
        }

        /// <summary>
        /// Sends one file's request and returns the reply and the package uploaded to ResultUrl.
        /// </summary>
        private (JObject Reply, LocalSignResultPackageVm Uploaded) Request(string subjectKeyId, LocalSignRequestFileVm file,
            bool returnToSocket = false, string resultUrl = null)
        {
            var result = "results/" + Guid.NewGuid().ToString("N");
            // The result goes to a unique path under results/ unless resultUrl overrides it. With
            // an override, nothing lands at that path, so Uploaded comes back null.
            var request = new LocalSignRequestVm { SubjectKeyId = subjectKeyId, ResultUrl = resultUrl ?? ServiceFixture.Backend + "/" + result, ReturnResultToWebSocket = returnToSocket };
            request.Files.Add(file);
            var reply = ServiceFixture.WebReport(MessageCode.FileCryptoRequest, request);
            var uploaded = _fixture.BackendFile(result);
            // A missing upload becomes null instead of throwing, so error tests can check the
            // reply alone.
            return (reply, File.Exists(uploaded) ? JsonConvert.DeserializeObject<LocalSignResultPackageVm>(File.ReadAllText(uploaded)) : null);
        }

        private LocalSignResultPackageVm Succeed(string subjectKeyId, LocalSignRequestFileVm file)
        {
            var (reply, uploaded) = Request(subjectKeyId, file);
            // On failure, the assertion message shows the uploaded package's Error, or the reply's
            // Message when nothing was uploaded.
            Assert.True((bool)reply["Success"], uploaded?.Error ?? (string)reply["Message"]);
            return uploaded;
        }

        /// <summary>
        /// Single throws if the package holds zero or several files for that incoming id.
        /// </summary>
        private static byte[] Result(LocalSignResultPackageVm package, Guid id) => package.Files.Single(f => f.IncomingFileId == id).Content;

        /// <summary>
        /// Goes from ContentInfo to SignedData to the encapsulated octets. It only works for
        /// attached signatures, because detached ones carry no content there.
        /// </summary>
        private static byte[] Embedded(byte[] cms) =>
            Asn1OctetString.GetInstance(SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(cms)).Content).EncapContentInfo.Content).GetOctets();

        /// <summary>
        /// Opens an encrypted file with the receiver's key, as DecryptFile does for the receiver.
        /// </summary>
        private byte[] Decrypt(byte[] encrypted)
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, encrypted);
            // DecryptFile takes a path and returns the path of the decrypted output.
            return File.ReadAllBytes(_engine.DecryptFile(path));
        }

        private static byte[] Unzip(byte[] zip, string entry)
        {
            using (var archive = Ionic.Zip.ZipFile.Read(new MemoryStream(zip)))
            using (var content = new MemoryStream())
            {
                // Entries are looked up by name, for example report.xml inside the zipped result.
                archive[entry].Extract(content);
                return content.ToArray();
            }
        }

        private static byte[] Unwrap(byte[] pem, string label)
        {
            var text = Encoding.ASCII.GetString(pem);
            // Both header and footer must match exactly with CRLF, which checks the wrapping the
            // service writes.
            Assert.StartsWith($"-----BEGIN {label}-----\r\n", text);
            Assert.EndsWith($"-----END {label}-----\r\n", text);
            // Drops lines starting with dashes and joins the trimmed rest, so base64 wrapped at
            // any width decodes. For example, "-----BEGIN X-----\r\nQUJD\r\n-----END X-----\r\n"
            // gives the bytes of "ABC".
            return Convert.FromBase64String(text.Split('\n').Where(l => !l.StartsWith("-----")).Aggregate("", (a, l) => a + l.Trim()));
        }

        private static XmlNamespaceManager Ns(XmlDocument document)
        {
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            ns.AddNamespace("xenc", "http://www.w3.org/2001/04/xmlenc#");
            ns.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            return ns;
        }

        private static XmlDocument Load(byte[] xml)
        {
            // PreserveWhitespace keeps the signed bytes intact, because reformatting would change
            // the digests.
            var document = new XmlDocument { PreserveWhitespace = true };
            // Strips a leading byte-order mark that GetString keeps as a character.
            document.LoadXml(Encoding.UTF8.GetString(xml).TrimStart('\uFEFF'));
            return document;
        }

        private static byte[] ExcC14N(string xml)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            // The default constructor gives exclusive C14N without comments, matching the check
            // below.
            var transform = new XmlDsigExcC14NTransform();
            transform.LoadInput(document);
            return ((MemoryStream)transform.GetOutput(typeof(Stream))).ToArray();
        }

        /// <summary>
        /// Checks one ds:Signature independently of the program: the digest of the referenced
        /// element (without the signature itself, as the enveloped transform has it) under exclusive
        /// C14N, and the GOST signature of the canonical SignedInfo with the signer's key.
        /// </summary>
        private static bool VerifyXmlSignature(XmlDocument document, XmlElement signature, X509Certificate2 signer)
        {
            var ns = Ns(document);
            var reference = (XmlElement)signature.SelectSingleNode("ds:SignedInfo/ds:Reference", ns);
            // Works on a reparsed copy, so the signature can be removed without altering the
            // document under test.
            var copy = Load(Encoding.UTF8.GetBytes(document.OuterXml));
            // Nodes do not carry over between documents, so the signature is found in the copy by
            // its position among all ds:Signature elements.
            var index = document.SelectNodes("//ds:Signature", ns).Cast<XmlNode>().ToList().IndexOf(signature);
            var own = copy.SelectNodes("//ds:Signature", Ns(copy))[index];
            // Removing only this signature mirrors the enveloped transform; other signatures stay
            // in place.
            own.ParentNode.RemoveChild(own);
            var uri = reference.GetAttribute("URI");
            // An empty URI means the whole document. "#id" selects the element with any attribute
            // named Id of that value; for example, "#body-1" matches wsu:Id="body-1".
            var target = uri == "" ? copy.DocumentElement : copy.SelectSingleNode($"//*[@*[local-name()='Id' and .='{uri.Substring(1)}']]");

            var digest = new Gost3411_2012_256Digest();
            var canonical = ExcC14N(target.OuterXml);
            digest.BlockUpdate(canonical, 0, canonical.Length);
            // GOST R 34.11-2012 with 256 bits gives 32 bytes, compared below in base64 with
            // DigestValue.
            var hash = new byte[32];
            digest.DoFinal(hash, 0);

            // Both must hold: the digest matches, and the canonical SignedInfo verifies under the
            // signer's key against the decoded SignatureValue.
            return Convert.ToBase64String(hash) == reference.SelectSingleNode("ds:DigestValue", ns).InnerText
                   && TestPki.Verify(TestPki.PublicKey(signer), ExcC14N(signature.SelectSingleNode("ds:SignedInfo", ns).OuterXml),
                       Convert.FromBase64String(signature.SelectSingleNode("ds:SignatureValue", ns).InnerText));
        }

        private static void AssertEnvelopedSignature(byte[] xml, X509Certificate2 signer)
        {
            var document = Load(xml);
            // The enveloped signature is expected as the root's last child.
            var signature = (XmlElement)document.DocumentElement.LastChild;
            Assert.Equal("Signature", signature.LocalName);
            Assert.True(VerifyXmlSignature(document, signature, signer));
            // Changing <sum> from 100 to 900 after signing must break the digest.
            var tampered = Load(Encoding.UTF8.GetBytes(document.OuterXml.Replace("<sum>100</sum>", "<sum>900</sum>")));
            Assert.False(VerifyXmlSignature(tampered, (XmlElement)tampered.DocumentElement.LastChild, signer));
        }

        [Fact]
        public void Cms_AttachedSignature_HoldsTheFile_AndIsUploadedAndReturned()
        {
            var id = Guid.NewGuid();
            // returnToSocket is true, so the result is both uploaded and returned in the reply's
            // Data.Files.
            var (reply, uploaded) = Request(Skid(_user), FileVm(SignFormat.Cms, FileOperation.Sign, Host("report.xml", _xml), id, new LocalSignRequestSignVm()), true);

            var cms = Result(uploaded, id);
            Assert.True((bool)reply["Success"]);
            Assert.True(TestPki.VerifyCms(cms, _user));
            Assert.Equal(_xml, Embedded(cms));
            // The reply carries the same bytes, base64-encoded in Content.
            Assert.Equal(Convert.ToBase64String(cms), (string)reply["Data"]["Files"].Single()["Content"]);
        }

        [Fact]
        public void Cms_DetachedSignCompressEncrypt_FetchesTheReceiver_AndDecryptUncompressGivesTheFileBack()
        {
            // Published only to the update folder; the end of the test requires the service to
            // have put it in the AddressBook store.
            var receiver = Publish(TestPki.Enroll(_fixture, TestPki.Subject()));
            Guid signId = Guid.NewGuid(), resultId = Guid.NewGuid(), backId = Guid.NewGuid();
            // The detached signature comes back under signId, and the compressed and encrypted
            // file under resultId.
            var file = FileVm(SignFormat.Cms, FileOperation.Sign | FileOperation.Compress | FileOperation.Encrypt, Host("report.xml", _xml), resultId,
                new LocalSignRequestSignVm { IsDetached = true, SignFileId = signId });
            file.ReceiverSubjectKeyIds = new[] { Skid(receiver) }.ToList();

            var uploaded = Succeed(Skid(_user), file);
            // Undefined with neither Sign nor Encrypt only decrypts (and uncompresses).
            var back = Succeed(Skid(receiver), FileVm(SignFormat.Undefined, FileOperation.Decrypt | FileOperation.Uncompress,
                Host("report.xml.zip.enc", Result(uploaded, resultId)), backId));

            // The detached signature covers the original bytes, not the zipped or encrypted ones.
            Assert.True(TestPki.VerifyCms(Result(uploaded, signId), _user, _xml));
            Assert.Equal(_xml, Result(back, backId));
            // The fetched receiver certificate must now be in the current user's AddressBook.
            using (var store = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                Assert.Contains(store.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == receiver.Thumbprint);
            }
        }

        [Fact]
        public void Rar_WithoutEncrypt_IsTheSignedFile_WithEncrypt_IsWrappedZippedEncryptedAndWrappedAgain()
        {
            Guid plainId = Guid.NewGuid(), encryptedId = Guid.NewGuid();
            // CmsRar with Sign alone must give a plain attached CMS, with no PEM or zip layers.
            var plain = Succeed(Skid(_user), FileVm(SignFormat.CmsRar, FileOperation.Sign, Host("report.xml", _xml), plainId, new LocalSignRequestSignVm()));
            var file = FileVm(SignFormat.CmsRar, FileOperation.Sign | FileOperation.Compress | FileOperation.Encrypt, Host("report.xml", _xml), encryptedId,
                new LocalSignRequestSignVm());
            file.ReceiverSubjectKeyIds = new[] { Skid(_receiver) }.ToList();
            var encrypted = Succeed(Skid(_user), file);

            Assert.True(TestPki.VerifyCms(Result(plain, plainId), _user));
            Assert.Equal(_xml, Embedded(Result(plain, plainId)));
            // Unwraps outside-in: the PEM "PKCS7 ENCRYPTED" block, decryption to a zip, the
            // report.xml entry, then the PEM "PKCS7 SIGNED" block holding an attached CMS.
            var zip = Decrypt(Unwrap(Result(encrypted, encryptedId), "PKCS7 ENCRYPTED"));
            var signed = Unwrap(Unzip(zip, "report.xml"), "PKCS7 SIGNED");
            Assert.True(TestPki.VerifyCms(signed, _user));
            Assert.Equal(_xml, Embedded(signed));
        }

        [Fact]
        public void RarString_IsCmsWithTheFileInside()
        {
            var id = Guid.NewGuid();
            // No sign entry is passed, yet the result must be an attached CMS signed by the user.
            var uploaded = Succeed(Skid(_user), FileVm(SignFormat.CmsRarString, FileOperation.Sign, Host("report.xml", _xml), id));

            Assert.True(TestPki.VerifyCms(Result(uploaded, id), _user));
            Assert.Equal(_xml, Embedded(Result(uploaded, id)));
        }

        [Fact]
        public void Pfr2_IsEnvelopedXmlSignature_Zipped_AndEncrypted()
        {
            var id = Guid.NewGuid();
            var file = FileVm(SignFormat.XmlDSignPfr2, FileOperation.Sign | FileOperation.Compress | FileOperation.Encrypt, Host("report.xml", _xml), id);
            file.ReceiverSubjectKeyIds = new[] { Skid(_receiver) }.ToList();

            var uploaded = Succeed(Skid(_user), file);

            // Layers are opened in reverse: decrypt, unzip report.xml, then check the enveloped
            // XML signature.
            AssertEnvelopedSignature(Unzip(Decrypt(Result(uploaded, id)), "report.xml"), _user);
        }

        [Fact]
        public void Rpn_InstallsTheListedRecipients_ThenSignsEnvelopedAndEncrypts()
        {
            // Requested and issued through TestPki; only the recipients listing below names it to
            // the service.
            var listed = TestPki.Issue((string)TestPki.RequestCertificate(_fixture, 80, "rpn-" + Guid.NewGuid().ToString("N"),
                TestPki.Subject(), true, out _)["CertRequest"]);
            var api = _fixture.BackendFile("cryptocontroller/api/crypto/\u0441ertificates/recipients/2");
            Directory.CreateDirectory(api);
            // skids holds the bare SKID list, while index holds each recipient's SKID, store and
            // base64 DER.
            File.WriteAllText(Path.Combine(api, "skids"), JsonConvert.SerializeObject(new[] { Skid(listed) }));
            // The backend stand-in answers a folder's own path with its "index" file.
            File.WriteAllText(Path.Combine(api, "index"), JsonConvert.SerializeObject(new[]
                { new { Skid = Skid(listed), StoreName = StoreName.AddressBook, CertData = Convert.ToBase64String(listed.RawData) } }));
            var id = Guid.NewGuid();
            // A local file: the recipients still come from the update server.
            var file = FileVm(SignFormat.XmlDSignRpn, FileOperation.Sign | FileOperation.Encrypt, new Uri(WriteTemp(_xml)).AbsoluteUri, id);
            file.ReceiverSubjectKeyIds = new[] { Skid(_receiver) }.ToList();

            var uploaded = Succeed(Skid(_user), file);

            AssertEnvelopedSignature(Decrypt(Result(uploaded, id)), _user);
            // The listed recipient must have been installed in the AddressBook as a side effect of
            // the request.
            Assert.NotNull(_engine.FindX509CertificateByHexSKID(Skid(listed), StoreName.AddressBook));
        }

        /// <summary>
        /// Each row gives a format, the expected local name of the SOAP Body's first child, and the
        /// number of ds:Signature elements expected under wsse:Security.
        /// </summary>
        public static object[][] FssKinds =
        {
            new object[] { SignFormat.XmlDSignFssElnCalculation, "prParseReestrFileRequest", 6 },
            new object[] { SignFormat.XmlDSignFssRequestEln, "getLNData", 1 },
            new object[] { SignFormat.XmlDSignFssPovedHistoryRequest, "getOkvedConfirmationHistory", 1 },
            new object[] { SignFormat.XmlDSignFssPoved, "sendOkvedConfirmation", 1 },
            new object[] { SignFormat.XmlDSignFssSedo, "getLNData", 1 },
        };

        [Theory]
        [MemberData(nameof(FssKinds))]
        public void Fss_EnvelopeIsSignedAndEncryptedForItsReceiver_AndDecryptUnwrapsTheReply(SignFormat format, string bodyElement, int signatures)
        {
            // Deserialized by the service as FSS request info; the same object goes with the
            // decrypt request.
            var info = new JObject { ["FssRegNum"] = RegNum, ["AbonentId"] = Guid.NewGuid(), ["LnNum"] = "910000000001", ["Snils"] = "11223344595",
                ["RequestId"] = "42", ["Software"] = "RenreRen", ["SoftwareVersion"] = "87" };
            // Sedo sends a generated ELN request envelope behind a leading comment, and
            // ElnCalculation sends a ROWSET of two lnCode rows. Every other format sends the plain
            // report.
            var payload = format == SignFormat.XmlDSignFssSedo
                ? Encoding.UTF8.GetBytes("<!-- ЭЛН -->" + new FssElnRequestSoapXmlGeneratorV2(info.ToObject<FssElnRequestInfo>()).Generate(null, null))
                : format == SignFormat.XmlDSignFssElnCalculation
                    ? Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><ROWSET xmlns=\"http://www.fss.ru/integration/types/eln/ins/v01\">" +
                                             "<ROW><lnCode>910000000001</lnCode></ROW><ROW><lnCode>910000000002</lnCode></ROW></ROWSET>")
                    : _xml;
            Guid id = Guid.NewGuid(), backId = Guid.NewGuid();
            var file = FileVm(format, FileOperation.Sign | FileOperation.Encrypt, Host("message.xml", payload), id);
            file.ReceiverSubjectKeyIds = new[] { Skid(_receiver) }.ToList();
            file.AdditionalData = info;

            var encrypted = Result(Succeed(Skid(_user), file), id);
            // The uploaded envelope comes back as a Decrypt request under the receiver's SKID, and
            // the result must be the bare Body content.
            var reply = FileVm(format, FileOperation.Decrypt, Host("reply.xml", encrypted), backId);
            reply.AdditionalData = info;
            var unwrapped = Load(Result(Succeed(Skid(_receiver), reply), backId));

            // The receiver's view: the whole signed envelope, decrypted with its key.
            var message = Load(encrypted);
            var ns = Ns(message);
            // The CipherValue under EncryptedData's KeyInfo is the encrypted key, and the one
            // under CipherData is the content; both pass as base64 text.
            var envelope = Load(_engine.DecryptData(message.SelectSingleNode("//xenc:EncryptedData/ds:KeyInfo//xenc:CipherValue", ns).InnerText,
                message.SelectSingleNode("//xenc:EncryptedData/xenc:CipherData/xenc:CipherValue", ns).InnerText, Skid(_receiver)));
            // Only signatures inside wsse:Security are counted and verified.
            var blocks = envelope.SelectNodes("//wsse:Security/ds:Signature", Ns(envelope)).Cast<XmlElement>().ToList();
            Assert.Equal(signatures, blocks.Count);
            Assert.All(blocks, signature => Assert.True(VerifyXmlSignature(envelope, signature, _user)));
            // The decrypted envelope's first Body child and the unwrapped reply's root must share
            // the expected name.
            Assert.Equal(bodyElement, envelope.SelectSingleNode("//*[local-name()='Body']/*").LocalName);
            Assert.Equal(bodyElement, unwrapped.DocumentElement.LocalName);
        }

        [Fact]
        public void Errors_EncryptWithoutReceivers_AndMissingUserCertificate_ComeBackInTheResultPackage()
        {
            // Encrypt is requested with no ReceiverSubjectKeyIds at all.
            var noReceivers = Request(Skid(_user), FileVm(SignFormat.Cms, FileOperation.Encrypt, Host("report.xml", _xml), Guid.NewGuid()));
            // A fixed SKID that no test enrolls; the error must quote it in full.
            var noCertificate = Request("00112233445566778899AABBCCDDEEFF00112233",
                FileVm(SignFormat.Cms, FileOperation.Sign, Host("report.xml", _xml), Guid.NewGuid(), new LocalSignRequestSignVm()));

            Assert.False((bool)noReceivers.Reply["Success"]);
            // Both errors must reach the uploaded package, not only the reply.
            Assert.Contains("идентификаторы сертификатов получателей", noReceivers.Uploaded.Error);
            Assert.False((bool)noCertificate.Reply["Success"]);
            Assert.Equal("Отсутствует сертификат с subjectKey 00112233445566778899AABBCCDDEEFF00112233", noCertificate.Uploaded.Error);
        }

        [Fact]
        public void DeadResultUrl_FailsTheRequest_UnlessTheResultReturnsToTheSocket()
        {
            // An upload target the test expects to be unreachable.
            const string dead = "http://127.0.0.1:9/results";
            var failed = Request(Skid(_user), FileVm(SignFormat.Cms, FileOperation.Sign, Host("report.xml", _xml), Guid.NewGuid(), new LocalSignRequestSignVm()), false, dead);
            var returned = Request(Skid(_user), FileVm(SignFormat.Cms, FileOperation.Sign, Host("report.xml", _xml), Guid.NewGuid(), new LocalSignRequestSignVm()), true, dead);

            // A failed upload fails the request, unless socket return still delivers the result.
            Assert.False((bool)failed.Reply["Success"]);
            Assert.True((bool)returned.Reply["Success"]);
            // With socket return, the signed data in the reply must still verify.
            Assert.True(TestPki.VerifyCms(Convert.FromBase64String((string)returned.Reply["Data"]["Files"].Single()["Content"]), _user));
        }

        [Theory]
        [InlineData(SignFormat.Undefined, FileOperation.Sign, SignFormat.Cms)]
        [InlineData(SignFormat.Undefined, FileOperation.Encrypt | FileOperation.Compress, SignFormat.Cms)]
        [InlineData(SignFormat.Undefined, FileOperation.Decrypt | FileOperation.Uncompress, SignFormat.Undefined)]
        [InlineData(SignFormat.XmlDSignRpn, FileOperation.Sign, SignFormat.XmlDSignRpn)]
        public void AdaptDeprecated_MakesUndefinedSignOrEncryptCms_AndFillsOnlyEmptySigners(SignFormat given, FileOperation operations, SignFormat expected)
        {
            var file = new LocalSignRequestFileVm { SignFormat = given, FileOperations = operations };
            file.Signes.Add(new LocalSignRequestSignVm());
            file.Signes.Add(new LocalSignRequestSignVm { SubjectKeyId = "OWN" });

            // Undefined becomes Cms when Sign or Encrypt is set, stays Undefined for Decrypt or
            // Uncompress alone, and explicit formats are kept. Sign entries without a SubjectKeyId
            // take the request's key, while "OWN" stays.
            CryptoOperationStrategyBase.AdaptDeprecated(file, "REQUEST");

            Assert.Equal(expected, file.SignFormat);
            Assert.Equal(new[] { "REQUEST", "OWN" }, file.Signes.Select(s => s.SubjectKeyId));
        }

        /// <summary>
        /// Which steps run for which flags, and under which ids the results come back: through the
        /// facade as FileCryptoRequestsHandler joins it, with the file read from a file URL; the
        /// encrypted or zipped result goes back through a Decrypt/Uncompress request.
        /// </summary>
        [Theory]
        [InlineData(false, FileOperation.Sign, (FileOperation)0)]
        [InlineData(false, FileOperation.Sign | FileOperation.Encrypt, FileOperation.Decrypt)]
        [InlineData(true, FileOperation.Sign | FileOperation.Compress, FileOperation.Uncompress)]
        [InlineData(true, FileOperation.Sign | FileOperation.Compress | FileOperation.Encrypt, FileOperation.Decrypt | FileOperation.Uncompress)]
        public void Cms_StepsAndResultIds_FollowTheFlags(bool detached, FileOperation operations, FileOperation reverse)
        {
            // The user is also the receiver here, so its certificate goes into the address book
            // and its key can open the reverse step.
            CryptoEngine.SetCertToStore(WriteTemp(_user.RawData), TCL_Store.ADDRESSBOOK_STORE);
            Guid signId = Guid.NewGuid(), resultId = Guid.NewGuid(), backId = Guid.NewGuid();
            var file = new LocalSignRequestFileVm { SignFormat = SignFormat.Cms, FileOperations = operations, FileName = "report.xml",
                FileUrl = new Uri(WriteTemp(_xml)).AbsoluteUri, ResultFileId = resultId, ReceiverSubjectKeyIds = new[] { Skid(_user) }.ToList() };
            // SignFileId is set only for detached signatures; it is the id the separate signature
            // returns under.
            file.Signes.Add(new LocalSignRequestSignVm { IsDetached = detached, SignFileId = detached ? signId : (Guid?)null });

            var package = Facade(file);
            var result = Result(package, resultId);
            // An encrypted or zipped result is restored by a second request with only the reverse
            // flags. For example, Sign|Compress|Encrypt is undone by Decrypt|Uncompress.
            if (reverse != 0)
            {
                result = Result(Facade(new LocalSignRequestFileVm { FileOperations = reverse, FileName = "result",
                    FileUrl = new Uri(WriteTemp(result)).AbsoluteUri, ResultFileId = backId }), backId);
            }

            Assert.Null(package.Error);
            // OrderBy on g == resultId sorts false before true, so detached gives [signId,
            // resultId] and attached gives [resultId].
            Assert.Equal(detached ? new[] { signId, resultId } : new[] { resultId }, package.Files.Select(f => f.IncomingFileId).OrderBy(g => g == resultId));
            if (detached)
            {
                Assert.True(TestPki.VerifyCms(Result(package, signId), _user, _xml));
                Assert.Equal(_xml, result);
            }
            else
            {
                Assert.True(TestPki.VerifyCms(result, _user));
                Assert.Equal(_xml, Embedded(result));
            }
        }

        private static string WriteTemp(byte[] content)
        {
            // Used for file: URLs, so the service reads these inputs from disk rather than over
            // HTTP.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, content);
            return path;
        }

        private static LocalSignResultPackageVm Facade(LocalSignRequestFileVm file)
        {
            var engine = new DefaultCryptoEngine();
            var request = new LocalSignRequestVm { SubjectKeyId = Skid(_user) };
            request.Files.Add(file);
            // A fresh engine, the default providers, and an FSS factory bound to the user's SKID
            // are passed to the facade, with "rules" as the last argument.
            return new CryptoOperationsFacade(engine, new DefaultCertificateProvider(), new AO5FileProvider(), new ArchivatorFactory(),
                new FssManagerFactory(engine, request.SubjectKeyId), "rules").PerformCryptoOperation(request);
        }
    }
}
