/*
 * Looks up a certificate in the personal (My) store by its hex SKID and returns whatever
 * CryptoEngine finds as Data.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RenreRen.Common;
using RenreRen.CryptoAPI;
using GostCryptography.Base;
using Newtonsoft.Json;
using NLog;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
	internal class GetCertBodyHandler : BaseHandler
	{
		#region Public Methods

		public override WebReportResponse Handle(string origin, WebReportMessage message)
		{
			// Deserialization is inside the try, so bad Data, a missing certificate and lookup
			// errors all become a Success false reply with ErrorCode -1. None of them reach
			// WebReportBehaviour's catch blocks.
			try
			{
				var parameter = JsonConvert.DeserializeObject<GetCertBodyParams>(message.Data);
				var data = CryptoEngine.GetX509CertificateByHexSkid(parameter.Skid, StoreName.My);
				if (data == null)
				{
					throw new Exception("Сертификат не найден");
				}
				return new WebReportResponse
				{
					Success = true,
					Data = data
				};
			}
			catch (Exception e)
			{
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
