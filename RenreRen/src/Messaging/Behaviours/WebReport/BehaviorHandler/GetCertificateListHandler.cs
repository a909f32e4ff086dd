/*
 * Lists the certificates from CryptoEngine as friendly info objects, keeping only those that carry
 * an Inn or InnLe value.
 */
using System;
using System.Collections.Generic;
using RenreRen.CryptoAPI;
using Newtonsoft.Json;
using NLog.Fluent;
using WebSocketSharp;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
	internal class GetCertificateListHandler : BaseHandler
	{
		#region Public Methods

		public override WebReportResponse Handle(string origin, WebReportMessage message)
		{
			string[] checkedPrivateKeySkidList = null;
			// Data is optional: when it is absent or deserializes to null, the SKID list passed to
			// GetCertificatesList is null.
			if(message.Data != null)
			{
				var parameter = JsonConvert.DeserializeObject<GetCertificateListParams>(message.Data);
				checkedPrivateKeySkidList = parameter?.CheckPrivateKeySkids;
			}
			
			var certificates = CryptoEngine.GetCertificatesList(checkedPrivateKeySkidList);
			var friendlyCertificates = new List<CertificateFriendlyInfo>();
			foreach (var certificate in certificates)
			{
				// A certificate whose details fail to load is logged with its SubjectKeyId and
				// skipped, so one bad certificate does not fail the whole list. For example, three
				// certificates where one throws and one has neither value yield a list of one.
				try
				{
					var friendlyCertificateInfo = CryptoEngine.GetFriendlyInfo(certificate);
					if (!friendlyCertificateInfo.Inn.IsNullOrEmpty() || !friendlyCertificateInfo.InnLe.IsNullOrEmpty())
					{
						friendlyCertificates.Add(friendlyCertificateInfo);
					}
				}
				catch (Exception e)
				{
					_logger.Error().Exception(e).Message("Ошибка получения сведений о сертификате").Property("SKID", certificate.SubjectKeyId).Write();
				}
			}

			return new WebReportResponse
			{
				Success = true,
				Data = friendlyCertificates
			};
		}

		#endregion Public Methods
	}
}
