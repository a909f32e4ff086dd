/*
 * Answers whether a key container exists for the Skid in the request's JSON Data, returning that
 * boolean as Data with Success true.
 */
using RenreRen.CryptoAPI;
using Newtonsoft.Json;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
	internal class CheckContainer : BaseHandler
	{
		#region Public Methods

		public override WebReportResponse Handle(string origin, WebReportMessage message)
		{
			var parameter = JsonConvert.DeserializeObject<CheckContainerParams>(message.Data);
			var containerExists = CryptoEngine.IsExistingContainer(parameter.Skid);
			return new WebReportResponse
			{
				Success = true,
				Data = containerExists
			};
		}

		#endregion Public Methods
	}
}
