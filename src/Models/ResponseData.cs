/*
 * Carries the fields of one response message: action, connection, instance and client ids, a type
 * tag, payload text, extra info and connection details.
 */
namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    public class ResponseData
    {
        public string action { get; set; }
        public int connectionId { get; set; }
        public string type { get; set; }
        public string data { get; set; }
        public string addInfo { get; set; }
        public object connectionInfo { get; set; }
        public string instanceId { get; set; }
        public string clientId { get; set; }
    }
}
