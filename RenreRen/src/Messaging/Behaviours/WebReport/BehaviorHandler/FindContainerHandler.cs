/*
 * Checks whether a container exists after CryptoBehaviourFactory maps the requested name for the
 * given provider type. The mapped name is reported back only for the one provider type compared in
 * ContainerPath; for every other type ContainerPath is empty.
 */
using RenreRen.CryptoAPI;
using RenreRen.CryptoAPI.Behaviour;
using Newtonsoft.Json;
using System;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
	internal class FindContainerHandler : BaseHandler
	{
		#region Public Methods

		public override WebReportResponse Handle(string origin, WebReportMessage message)
		{
			// Deserialization sits outside the try, so bad Data reaches WebReportBehaviour's catch
			// blocks rather than the local error reply.
			var parameter = JsonConvert.DeserializeObject<FindContainerRequest>(message.Data);
			try
			{
				var cryptoBehaviour = CryptoBehaviourFactory.GetBehaviour(parameter.ProviderType);
				var containerName = cryptoBehaviour.GetContainerName(parameter.ContainerName);
				var containerExists = CryptoEngine.FindContainer(containerName, parameter.ProviderType);
				var response = new FindContainerResponse
				{
					ContainerExists = containerExists,
					ContainerPath = parameter.ProviderType == (int)CryptoProvider.VipNet ? containerName : string.Empty
				};
				return new WebReportResponse
				{
					Success = true,
					Data = response
				};
			}
			catch (Exception e)
			{
				// Lookup errors come back with Success false, ErrorCode -1, and the exception
				// message in both Message and ErrorString.
				return new WebReportResponse
				{
					Success = false,
					Message = e.Message,
					Data = new
					{
						ErrorCode = -1,
						ErrorString = e.Message
					}
				};
			}
		}

		#endregion Public Methods
	}
}
