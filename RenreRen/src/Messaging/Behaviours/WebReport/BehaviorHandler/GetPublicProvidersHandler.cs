/*
 * Returns only those providers from GetProvidersEx whose ProviderCode equals one of the two
 * CryptoProvider values listed, compared as integers. The filter is a deferred query that runs
 * when the response is serialized.
 */
using System.Linq;
using RenreRen.CryptoAPI;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
	internal class GetPublicProvidersHandler : BaseHandler
	{
		public override WebReportResponse Handle(string origin, WebReportMessage message)
		{
			var publicProviderTypes = new[] { CryptoProvider.VipNet, CryptoProvider.CryptoPro };
			var allProviders = CryptoEngine.GetProvidersEx();

			return new WebReportResponse
			{
				Success = true,
				Data = allProviders.Where(c => publicProviderTypes.Cast<int>().Contains(c.ProviderCode))
			};
		}
	}
}
