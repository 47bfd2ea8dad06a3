/*
 * Carries the RedirectUrl that the getConsentUrl request answers with.
 */
namespace FlowMonitor.Shared.Model.ViewModel
{
    public class GetConsentUrl
    {
        public string RedirectUrl { get; set; }
    }
}
