/*
 * Id pair for a managed system and its connector inside broadcast requests.
 */
namespace NetConnectors.Communication.Models
{
    internal class BroadcastManagedSystem
    {
        public string id { get; set; }
        public string connectorId { get; set; }
    }
}
