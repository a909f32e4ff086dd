/*
 * Configures the WebSocket endpoint that serves WebReportBehaviour: its path, its plain and secure
 * ports, and the TLS certificate.
 */
using System.Security.Cryptography.X509Certificates;
using RenreRen.Common;
using NLog;
using WebSocketSharp;

namespace RenreRen.Messaging.Behaviours.WebReport
{
	public class WebReportSocketConnector : BaseWebSocketConnector
	{
		#region Protected Properties

		protected override string EndpointPath => "/WebReport";
		protected override int Port => 9299;
		protected override int SecurePort => 9399;

		/// <summary>
		/// Each access builds a new X509Certificate2 from a PFX file in the SslCert folder under
		/// the module folder, joined with a backslash separator.
		/// </summary>
		protected override X509Certificate2 SecureServerCertificate =>
			new X509Certificate2(FileSystem.ModuleFolderPath + "\\SslCert\\stub.toolbox.example.pfx", "<PFX_PASSWORD>");

		#endregion Protected Properties

		#region Protected Methods

		protected override void Init()
		{
			base.Init();

			// Mounts WebReportBehaviour at the same path that EndpointPath returns, once base.Init
			// has run.
			AddWebSocketService<WebReportBehaviour>(EndpointPath);
		}

		#endregion Protected Methods
	}
}
