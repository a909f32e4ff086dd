/*
 * Hosts a plain WebSocket server and a TLS WebSocket server on loopback, with the ports, path and
 * certificate supplied by a derived class. Start calls the virtual Init, which creates both
 * servers, then starts them. Overrides of Init must call base.Init before AddWebSocketService,
 * because that method dereferences both servers and registers the same behavior on each. Stop and
 * IsListening consult both instances.
 */
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using NLog;
using WebSocketSharp;
using WebSocketSharp.Net;
using WebSocketSharp.Server;

namespace RenreRen.Messaging
{
    public abstract class BaseWebSocketConnector
    {
        private readonly static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Сервер без SSL.
        /// </summary>
        private WebSocketServer _server;
        /// <summary>
        /// Сервер c SSL.
        /// </summary>
        private WebSocketServer _secureServer;

        /// <summary>
        /// Путь
        /// </summary>
        protected abstract string EndpointPath
        {
            get;
        }

        protected abstract int Port
        {
            get;
        }

        protected abstract int SecurePort
        {
            get;
        }

        protected abstract X509Certificate2 SecureServerCertificate
        {
            get;
        }


        /// <summary>
        /// Инициализировать подключение.
        /// </summary>
        protected virtual void Init()
        {
            // Binding to IPAddress.Loopback accepts connections from the local machine only.
            _server = new WebSocketServer(IPAddress.Loopback, Port);

            // The true argument makes this server secure; the certificate property is read once
            // per Init.
            _secureServer = new WebSocketServer(IPAddress.Loopback, SecurePort, true)
            {
                SslConfiguration = { ServerCertificate = SecureServerCertificate }
            };
            _secureServer.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Default;
        }

        
        public bool IsListening
        {
            get
            {
                // This is false until Start has created both servers, and false if either one is
                // not listening.
                return _server?.IsListening == true && _secureServer?.IsListening == true;                    
            }
        }

        /// <summary>
        /// Запускает сервер websocket.
        /// </summary>
        public void Start()
        {
            // The servers are created here rather than in a constructor, so the fields are null
            // until the first Start.
            Init();
            _server?.Start();
            if (_secureServer != null)
            {
                _secureServer.Start();
                // Only the secure server's start is logged.
                _logger.Info($"wss server ({EndpointPath}) запущен. Порт:{SecurePort}");
            }
        }

        /// <summary>
        /// Останавливает сервер websocket.
        /// </summary>
        public void Stop(CloseStatusCode code,
            string reason)
        {
            // The null and IsListening guards let Stop be called before Start or twice without
            // touching a server that is not running.
            if (_server?.IsListening == true)
            {
                _server.Stop(code, reason);
            }
            if (_secureServer?.IsListening == true)
            {
                _secureServer.Stop(code, reason);
            }
        }

        /// <summary>
        /// Добваляет обработчик входящих подключений.
        /// </summary>
        /// <typeparam name="TBehaviorWithNew">Тип обработчика входящих подключений.</typeparam>
        /// <param name="path">Путь.</param>
        protected void AddWebSocketService<TBehaviorWithNew>(string path) where TBehaviorWithNew : WebSocketBehavior, new()
        {
            _server.AddWebSocketService<TBehaviorWithNew>(path);
            _secureServer.AddWebSocketService<TBehaviorWithNew>(path);
        }
    }
}
