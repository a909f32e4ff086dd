/*
 * Reads embedded license details from a certificate in the personal store, found by its
 * SubjectKeyId, and turns them into an EmbeddedLicenseInfo. Any exception yields null rather than
 * a result.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using RenreRen.CryptoAPI;
using Newtonsoft.Json;

namespace RenreRen.Messaging.Behaviours.WebReport.Helpers
{
	public static class EmbeddedLicenseHelper
	{
		#region Public Methods

		public static EmbeddedLicenseInfo GetEmbeddedLicenseInfo(string subjectKeyId)
		{
			try
			{
				if(CryptoEngine.HasEmbeddedLicenseInX509Certificate(subjectKeyId, StoreName.My, out var x509Certificate))
				{
					// The license counts as valid only while the current UTC time lies strictly
					// between NotBefore and NotAfter. The dates are formatted with the invariant
					// culture, month first.
					return new EmbeddedLicenseInfo
					{
						HasEmbeddedLicense = true,
						IsValidLicense = DateTime.UtcNow < x509Certificate.NotAfter && DateTime.UtcNow > x509Certificate.NotBefore,
						NotAfter = x509Certificate.NotAfter.ToString(System.Globalization.CultureInfo.InvariantCulture),
						NotBefore = x509Certificate.NotBefore.ToString(System.Globalization.CultureInfo.InvariantCulture),
					};
				}
				// Without a license, x509Certificate may be null. The lifted comparisons then give
				// false, so IsValidLicense is false and both dates are null. A certificate found
				// without a license still reports its dates.
				return new EmbeddedLicenseInfo
				{
					HasEmbeddedLicense = false,
					IsValidLicense = DateTime.UtcNow < x509Certificate?.NotAfter && DateTime.UtcNow > x509Certificate?.NotBefore,
					NotAfter = x509Certificate?.NotAfter.ToString(System.Globalization.CultureInfo.InvariantCulture),
					NotBefore = x509Certificate?.NotBefore.ToString(System.Globalization.CultureInfo.InvariantCulture),
				};
			}
			catch (Exception)
			{
                return null;
			}
		}

		#endregion Public Methods
	}
}
