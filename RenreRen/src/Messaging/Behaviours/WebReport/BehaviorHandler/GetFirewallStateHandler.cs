/*
 * Returns FirewallHelper's per-profile firewall state with Success true. Data is null when the
 * firewall policy object cannot be created.
 */
using RenreRen.Messaging.Behaviours.WebReport.Helpers;

namespace RenreRen.Messaging.Behaviours.WebReport.BehaviorHandler
{
    public class GetFirewallStateHandler : BaseHandler
    {
        public override WebReportResponse Handle(string origin, WebReportMessage message)
        {
            return new WebReportResponse
            {
                Success = true,
                Data = FirewallHelper.GetFirewallState()
            };
        }
    }
}
