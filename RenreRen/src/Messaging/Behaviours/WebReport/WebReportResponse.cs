/*
 * Adds nothing to MessageResponse; it gives every handler one response type to return.
 */
namespace RenreRen.Messaging.Behaviours.WebReport
{
    public class WebReportResponse : MessageResponse
    {
    }
}
