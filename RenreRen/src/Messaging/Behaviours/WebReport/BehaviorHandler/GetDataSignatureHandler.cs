/*
 * Signs Base64Data with the key named by SubjectKeyId through CryptoEngine.GetDataSignature and
 * returns the signature with Success true. There is no local catch, so exceptions reach
 * WebReportBehaviour and are sent as failures.
 */
using RenreRen.CryptoAPI;
using RenreRen.CryptoAPI.Behaviour;
using RenreRen.Messaging.Behaviours.WebReport.Helpers;
using Newtonsoft.Json;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
	internal class GetDataSignatureHandler : BaseHandler
	{
		public override WebReportResponse Handle(string origin, WebReportMessage message)
		{
			var parameter = JsonConvert.DeserializeObject<DataSignatureParams>(message.Data);
			var signature = CryptoEngine.GetDataSignature(parameter.Base64Data, parameter.SubjectKeyId, true);

			return new WebReportResponse
			{
				Success = true,
				Data = signature
			};
		}
	}
}
