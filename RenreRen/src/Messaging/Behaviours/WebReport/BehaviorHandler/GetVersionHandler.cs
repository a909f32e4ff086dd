/*
 * Replies with VersionProvider.Version as Data, always with Success true, and never reads the
 * request.
 */
using RenreRen.Common;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
    internal class GetVersionHandler : BaseHandler
    {
        public override WebReportResponse Handle(string origin, WebReportMessage message)
        {
            return new WebReportResponse
            {
                Success = true,
                Data = VersionProvider.Version
            };
        }
    }
}
