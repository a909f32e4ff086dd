/*
 * Result shape filled by EmbeddedLicenseHelper, with the certificate's validity dates held as
 * invariant-culture strings.
 */
namespace RenreRen.Messaging.Behaviours.WebReport
{
	public class EmbeddedLicenseInfo
	{
		#region Public Properties

		public bool? HasEmbeddedLicense { get; set; }
		public bool? IsValidLicense { get; set; }
		public string NotAfter { get; set; }
		public string NotBefore { get; set; }

		#endregion Public Properties
	}
}
