/*
 * Body of a consent-link request; a null ConnectionId asks for a new connection.
 */
namespace FlowMonitor.Shared.Model.ViewModel
{
    public class GetConsentUrlBody
    {
        public string ConnectionId { get; set; }
    }
}
