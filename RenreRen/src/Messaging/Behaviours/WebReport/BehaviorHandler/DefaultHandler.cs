/*
 * Fallback for unmapped message codes: replies with Success false and a message saying the code is
 * unknown and the client software may be outdated.
 */
namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
	internal class DefaultHandler : BaseHandler
	{
		#region Public Methods

		public override WebReportResponse Handle(string origin, WebReportMessage message)
		{
			return new WebReportResponse
			{
				Success = false,
				Message = "Неизвестный код сообщения. Возможно вы используете устаревшую версию ПО."
			};
		}

		#endregion Public Methods
	}
}
