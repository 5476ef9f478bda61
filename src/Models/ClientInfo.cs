using Microsoft.AspNet.SignalR;

namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    /// <summary>
    /// One connected web client: its SignalR connection id and the hub it connected through.
    /// </summary>
    public class ClientInfo
    {
        public string ClientId { get; set; }
        public Hub<IClient> Hub { get; set; }
    }
}
