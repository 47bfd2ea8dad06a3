/*
 * Holds one connection's id, user principal name and last refresh time.
 */
using System;

namespace FlowMonitor.Shared.Model.ViewModel
{
    public class Connection
    {
        public string ConnectionId { get; set; }

        public string UserPrincipalName { get; set; }

        public DateTime LastRefreshed { get; set; }
    }
}
