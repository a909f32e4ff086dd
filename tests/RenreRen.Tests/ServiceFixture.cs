using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenreRen.Messaging.Behaviours.RegOffice;
using RenreRen.Messaging.Behaviours.WebReport;
using WebSocketSharp;
using Xunit;

namespace RenreRen.Tests
{
    /// <summary>
    /// Starts both connectors as Main does, and the backend stand-in, which UpdateServer points
    /// at; everything is stopped after the last test.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Port 8091 must match the --port argument passed to the backend script below.
        /// </summary>
        public const string Backend = "http://127.0.0.1:8091";
        public string BackendRoot { get; } = Path.Combine(Path.GetTempPath(), "renreren-backend-" + Guid.NewGuid().ToString("N"));
        private readonly Process _backend;
        private readonly WebReportSocketConnector _webReport = new WebReportSocketConnector();
        private readonly RegOfficeSocketConnector _regOffice = new RegOfficeSocketConnector();

        public ServiceFixture()
        {
            Directory.CreateDirectory(BackendRoot);
            // Under Mono the runner's domain does not read the test assembly's applicationSettings.
            WebSocketSettings.Default["UpdateServer"] = Backend;
            _backend = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(RepoRoot, "stubs", "backend", "backend.py")}\" --root \"{BackendRoot}\" --port 8091")
            { UseShellExecute = false });
            // Waits at most 50 × 100 ms = 5 s; the connectors start even if the backend never
            // answers.
            for (var i = 0; i < 50 && !BackendAnswers(); i++)
                Thread.Sleep(100);
            _webReport.Start();
            _regOffice.Start();
        }

        public static string RepoRoot
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                // BaseDirectory ends with a separator, and GetDirectoryName of "a/b/" gives "a/b",
                // so without the trim the first step would not move up. There is no bound: if the
                // script is missing, the walk reaches the root and ends in an exception.
                while (!File.Exists(Path.Combine(dir, "stubs", "backend", "backend.py")))
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return dir;
            }
        }

        /// <summary>
        /// A file on the backend stand-in, as the program reads or wrote it.
        /// </summary>
        public string BackendFile(string relativePath) => Path.Combine(BackendRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));

        private static bool BackendAnswers()
        {
            // Any HTTP reply, even an error status, proves the backend is listening; only a
            // WebException without a response, such as a refused connection, counts as not ready.
            try
            {
                using (new WebClient().OpenRead(Backend + "/")) { }
            }
            catch (WebException ex) when (ex.Response != null)
            {
            }
            catch (WebException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends one text message and returns the reply.
        /// </summary>
        public static JObject Request(string url, string text, Action<WebSocket> configure = null)
        {
            using (var ws = new WebSocket(url))
            {
                string reply = null;
                var received = new ManualResetEventSlim();
                configure?.Invoke(ws);
                // The handler runs on the socket's thread; Set and Wait make its write of reply
                // visible to the caller.
                ws.OnMessage += (s, e) => { reply = e.Data; received.Set(); };
                ws.Connect();
                ws.Send(text);
                // A missing reply fails the test after 60 s instead of hanging it.
                Assert.True(received.Wait(TimeSpan.FromSeconds(60)), "no reply from " + url);
                return JObject.Parse(reply);
            }
        }

        /// <summary>
        /// Sends a /WebReport message with the given code and data object.
        /// </summary>
        public static JObject WebReport(MessageCode code, object data, string messageId = null)
        {
            // Data travels as a JSON string inside the message: a string is sent as it stands, so
            // tests can send malformed data; other objects are serialized; null stays null.
            var message = new
            {
                Code = (int)code,
                Data = data == null ? null : data as string ?? JsonConvert.SerializeObject(data),
                MessageId = messageId ?? Guid.NewGuid().ToString(),
                TraceId = "test"
            };
            return Request("ws://127.0.0.1:9299/WebReport", JsonConvert.SerializeObject(message));
        }

        public void Dispose()
        {
            // Stopping both connectors frees their ports for the process collection, which starts
            // the real executable.
            _webReport.Stop(CloseStatusCode.Away, "tests done");
            _regOffice.Stop(CloseStatusCode.Away, "tests done");
            // Kill throws InvalidOperationException when the process has already exited.
            try { _backend.Kill(); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Tests marked [Collection("service")] share one ServiceFixture, created before the first and
    /// disposed after the last.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
