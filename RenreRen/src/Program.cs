using System;
using System.Windows.Forms;
using RenreRen.Common;
using RenreRen.Messaging;
using RenreRen.Messaging.Behaviours.RegOffice;
using RenreRen.Messaging.Behaviours.WebReport;
using WebSocketSharp;

namespace RenreRen
{
    internal static class Program
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly BaseWebSocketConnector[] _connectors =
        {
            new WebReportSocketConnector(),
            new RegOfficeSocketConnector()
        };

        /// <summary>
        /// One instance per user: a second start exits at once. After an install the plugin
        /// restarts once. The browser policies are written and both WebSocket endpoints serve
        /// while the message loop runs.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            if (SingleInstanceChecker.IsPluginRunning())
            {
                _logger.Info("Плагин уже запущен");
                return;
            }

            AppRestarter.RebootAfterInstalling();

            // The start-up work waits for the message loop: an instance that has just restarted
            // itself has already asked the loop to end, so it leaves at once to its successor.
            Application.Idle += OnStarted;
            Application.Run();

            foreach (var connector in _connectors)
            {
                connector.Stop(CloseStatusCode.Away, "Плагин завершает работу");
            }
        }

        private static void OnStarted(object sender, EventArgs e)
        {
            Application.Idle -= OnStarted;

            FireFox.FireFox.SetupAutoConfigFiles();
            foreach (var connector in _connectors)
            {
                connector.Start();
            }
        }
    }
}
