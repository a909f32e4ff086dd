using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenreRen.Messaging.Behaviours.WebReport;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenreRen.Tests
{
    /// <summary>
    /// Assembly-wide non-parallel runs keep this collection and the process collection from holding
    /// the same ports at once.
    /// </summary>
    [Collection("service")]
    public class WebReportTests
    {
        /// <summary>
        /// Read from the source tree, so the test checks the root the program ships, not a copy.
        /// </summary>
        private static readonly X509Certificate2 ShippedRoot =
            new X509Certificate2(System.IO.Path.Combine(ServiceFixture.RepoRoot, "RenreRen", "SslCert", "ca.cer"));

        /// <summary>
        /// Trusts exactly the root the program ships, so the handshake proves the shipped chain.
        /// </summary>
        private static void TrustShippedRoot(WebSocket ws)
        {
            // A plain ws connection has no handshake, so nothing is configured.
            if (!ws.IsSecure)
                return;
            ws.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                var verify = new X509Chain();
                verify.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Lets Build succeed with a root absent from the system store; the thumbprint
                // check then requires the chain to end at the shipped root and not some other
                // trusted one.
                verify.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                verify.ChainPolicy.ExtraStore.Add(ShippedRoot);
                return verify.Build(new X509Certificate2(certificate)) &&
                       verify.ChainElements.Cast<X509ChainElement>().Last().Certificate.Thumbprint == ShippedRoot.Thumbprint;
            };
        }

        /// <summary>
        /// Data is itself a serialized JSON string nested in the message; the fixed ids are checked
        /// for being echoed.
        /// </summary>
        private static string Message(MessageCode code, object data = null) =>
            JsonConvert.SerializeObject(new { Code = (int)code, Data = data == null ? null : JsonConvert.SerializeObject(data), MessageId = "m1", TraceId = "t1" });

        [Theory]
        [InlineData("ws://127.0.0.1:9299/WebReport")]
        [InlineData("wss://127.0.0.1:9399/WebReport")]
        public void GetVersion_AnswersOverPlainAndTls(string url)
        {
            var reply = ServiceFixture.Request(url, Message(MessageCode.GetVersion), TrustShippedRoot);

            Assert.True((bool)reply["Success"]);
            Assert.Equal(87, (int)reply["Data"]);
            Assert.Equal("m1", (string)reply["MessageId"]);
            Assert.Equal("t1", (string)reply["TraceId"]);
        }

        [Fact]
        public void Start_PutsTheShippedRootIntoTheRootStore()
        {
            // The machine's store when it may be written, else the user's.
            var installed = new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser }.Any(location =>
            {
                // Read-only, since the test only looks for the thumbprint.
                var store = new X509Store(StoreName.Root, location);
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>().Any(c => c.Thumbprint == ShippedRoot.Thumbprint);
            });

            Assert.True(installed);
        }

        [Fact]
        public void GetFirewallState_WithoutWindowsFirewall_SucceedsWithNoData()
        {
            // The test host has no Windows Firewall; the call must still succeed, with null Data.
            var reply = ServiceFixture.WebReport(MessageCode.GetFirewallState, null);

            Assert.True((bool)reply["Success"]);
            Assert.Equal(JTokenType.Null, reply["Data"].Type);
        }

        [Fact]
        public void UnknownCode_AnswersDefaultHandlerText()
        {
            // Raw JSON with no Data and a code outside MessageCode; the reply must still echo the
            // MessageId.
            var reply = ServiceFixture.Request("ws://127.0.0.1:9299/WebReport", "{\"Code\":99,\"MessageId\":\"m2\"}");

            Assert.False((bool)reply["Success"]);
            // StartsWith, because further text may follow the fixed message.
            Assert.StartsWith("Неизвестный код сообщения.", (string)reply["Message"]);
            Assert.Equal("m2", (string)reply["MessageId"]);
        }

        [Fact]
        public void BinaryFrameAndBadJson_GetErrorReplies()
        {
            using (var ws = new WebSocket("ws://127.0.0.1:9299/WebReport"))
            {
                // Replies are kept in arrival order, so the first taken answers the binary frame
                // and the second the text frame.
                var replies = new System.Collections.Concurrent.BlockingCollection<string>();
                ws.OnMessage += (s, e) => replies.Add(e.Data);
                ws.Connect();

                // After a binary frame the connection must stay open, so the following text frame
                // is still answered.
                ws.Send(new byte[] { 1, 2, 3 });
                Assert.True(replies.TryTake(out var binaryReply, TimeSpan.FromSeconds(30)));
                ws.Send("not json");
                Assert.True(replies.TryTake(out var textReply, TimeSpan.FromSeconds(30)));

                Assert.Equal("Сервис поддерживает только текстовый формат сообщений.", (string)JObject.Parse(binaryReply)["Message"]);
                Assert.StartsWith("Ошибка формата сообщения: ", (string)JObject.Parse(textReply)["Message"]);
                Assert.False((bool)JObject.Parse(textReply)["Success"]);
            }
        }

        [Fact]
        public void FailingRequests_NamingSubjectKeyIdOrWithNullOrNonJsonData_StillGetTheirReplies()
        {
            // Signing with a key id no installed certificate is expected to carry must fail, yet
            // keep its MessageId.
            var reply = ServiceFixture.WebReport(MessageCode.GetDataSignature,
                new { Base64Data = Convert.ToBase64String(new byte[] { 1 }), SubjectKeyId = "00FF00FF" }, "m3");

            Assert.False((bool)reply["Success"]);
            Assert.False(string.IsNullOrEmpty((string)reply["Message"]));
            Assert.Equal("m3", (string)reply["MessageId"]);
            // Data that is the JSON null or no JSON at all fails in the handler and still gets its reply.
            foreach (var data in new[] { "null", "not json" })
                Assert.False((bool)ServiceFixture.WebReport(MessageCode.GetDataSignature, data)["Success"]);
        }

        [Fact]
        public void RegistrationOffice_CreateTokenCertRequest_AnswersTheRequestAndItsSubjectKeyId()
        {
            // A new container name per run, so it never collides with a container left by an
            // earlier run.
            var data = new CryptoAPI.CertRequestData
            {
                ProviderCode = CryptoAPI.CryptoProvider.CryptoPro,
                ContainerName = "token-" + Guid.NewGuid().ToString("N"),
                Subject = TestPki.Subject(TestPki.Rdn(TestPki.Inn, "500100732259"))
            };
            var message = JsonConvert.SerializeObject(new { Code = 1, Data = JsonConvert.SerializeObject(data), MessageId = "r2" });

            var reply = ServiceFixture.Request("ws://127.0.0.1:9292/RegistrationOffice", message);

            // The service's Message is shown when the request fails.
            Assert.True((bool)reply["Success"], (string)reply["Message"]);
            var request = TestPki.ParseRequest((string)reply["Data"]);
            // The returned SubjectKeyID must equal the key id computed from the public key inside
            // the returned request.
            Assert.Equal(TestPki.Skid(request.GetCertificationRequestInfo().SubjectPublicKeyInfo), (string)reply["SubjectKeyID"]);
            Assert.Equal("r2", (string)reply["MessageId"]);
        }

        [Theory]
        [InlineData("ws://127.0.0.1:9292/RegistrationOffice")]
        [InlineData("wss://127.0.0.1:9393/RegistrationOffice")]
        public void RegistrationOffice_UnknownCode_AnswersError(string url)
        {
            // Both the plain and the TLS endpoint must reject an unassigned code.
            var reply = ServiceFixture.Request(url, "{\"Code\":42,\"MessageId\":\"r1\"}", TrustShippedRoot);

            Assert.False((bool)reply["Success"]);
            // Equal rather than StartsWith: this endpoint's error text is exact.
            Assert.Equal("Неизвестный код сообщения.", (string)reply["Message"]);
            Assert.Equal("r1", (string)reply["MessageId"]);
        }
    }
}
