/*
 * JSON Data for FindContainerHandler; ProviderType holds the integer form of a CryptoProvider
 * value.
 */
namespace RenreRen.Messaging.Behaviours.WebReport
{
	public class FindContainerRequest
	{
		#region Public Properties

		public string ContainerName { get; set; }
		public int ProviderType { get; set; }

		#endregion Public Properties
	}
}
