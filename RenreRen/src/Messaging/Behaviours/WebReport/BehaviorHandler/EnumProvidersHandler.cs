/*
 * Returns the whole list from CryptoEngine.GetProvidersEx as Data with Success true;
 * GetPublicProvidersHandler filters this same list.
 */
using RenreRen.CryptoAPI;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
	internal class EnumProvidersHandler : BaseHandler
	{
		#region Public Methods

		public override WebReportResponse Handle(string origin, WebReportMessage message)
		{
            var providers = CryptoEngine.GetProvidersEx();

            return new WebReportResponse
			{
				Success = true,
                Data = providers
            };
        }

		#endregion Public Methods
	}
}
