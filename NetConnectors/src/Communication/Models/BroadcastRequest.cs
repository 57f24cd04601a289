/*
 * Broadcast payload whose JSON key "object" holds the managed system.
 */
using Newtonsoft.Json;

namespace NetConnectors.Communication.Models
{
    internal class BroadcastRequest
    {
        [JsonProperty("object")]
        public BroadcastManagedSystem managedSystem { get; set; }
    }
}
