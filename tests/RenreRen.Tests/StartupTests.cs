using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace RenreRen.Tests
{
    /// <summary>
    /// Starts the built RenreRen.exe the way its user does (under the display of the test run),
    /// after the in-process service collection has released the ports.
    /// </summary>
    [Collection("process")]
    public class StartupTests : IDisposable
    {
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenreRen.exe");

        private static Process Start()
        {
            // Runs the executable under the mono runtime, which is why Running() matches on the
            // command line.
            return Process.Start(new ProcessStartInfo("mono", $"\"{Exe}\"") { UseShellExecute = false });
        }

        private static bool Listening(int port)
        {
            try
            {
                // An accepted connection means something listens; a refused one throws
                // SocketException.
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Under Mono a program's process is the runtime's, so it is found by its command line.
        /// </summary>
        private static Process[] Running() => Process.GetProcesses()
            .Where(p => File.Exists($"/proc/{p.Id}/cmdline") && File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("RenreRen.exe"))
            .ToArray();

        private static void WaitUntil(Func<bool> condition)
        {
            // Up to 300 × 100 ms = 30 s; the condition is checked once more so a timeout fails the
            // assertion.
            for (var i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void Start_ListensOnAllPorts_AndASecondStartExitsAtOnce()
        {
            Start();
            // WebReport on 9299 (ws) and 9399 (wss), RegistrationOffice on 9292 (ws) and 9393
            // (wss).
            WaitUntil(() => new[] { 9299, 9399, 9292, 9393 }.All(Listening));

            var second = Start();

            // The second instance must exit by itself within 30 s, leaving only the first running.
            Assert.True(second.WaitForExit(30000));
            Assert.Single(Running());
        }

        [Fact]
        public void Start_AfterInstall_RestartsOnce_AndSetsUpFirefox()
        {
            var firefox = Path.Combine(Path.GetTempPath(), "firefox-" + Guid.NewGuid().ToString("N"));
            // Points the program's Firefox lookup at an empty temporary directory, which the
            // assertions below then inspect.
            using (var main = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Mozilla\Mozilla Firefox\128.0 (x64 ru)\Main"))
                main.SetValue("Install Directory", firefox);
            // With NeedReboot "1", the first start must relaunch itself once and exit; the program
            // resets the value to "0".
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Wow6432Node\RenreRen"))
                key.SetValue("NeedReboot", "1");
            try
            {
                var first = Start();

                Assert.True(first.WaitForExit(30000));
                WaitUntil(() => Running().Length == 1 && Listening(9299));
                // The running instance must be the relaunched process, not the one started here.
                Assert.NotEqual(first.Id, Running()[0].Id);
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Wow6432Node\RenreRen"))
                    Assert.Equal("0", key.GetValue("NeedReboot"));
                Assert.True(File.Exists(Path.Combine(firefox, "autoconfig.cfg")));
                Assert.True(File.Exists(Path.Combine(firefox, "defaults", "pref", "autoconfig.js")));
                Assert.Contains("ImportEnterpriseRoots", File.ReadAllText(Path.Combine(firefox, "distribution", "policies.json")));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Mozilla\Mozilla Firefox\128.0 (x64 ru)");
            }
        }

        public void Dispose()
        {
            // xUnit creates a new instance per test, so this runs after each test and leaves no
            // RenreRen.exe running for the next.
            foreach (var process in Running())
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
