/*
 * Status report of a connector for the broadcast channel, serialized with the property names as
 * written and with status written as its enum name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace NetConnectors.Communication.Models
{
    public class BroadcastConnectorResponse
    {
        public string id { get; private set; }
        public string host { get; set; }
        public string managedSystemId { get; set; }
        public string connectorId { get; set; }
        public string applicationId { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public Enums.BroadcastResultType status { get; set; }
        public string lastError { get; set; }
        public string date { get; set; }
        public string operation { get; set; }

        /// <summary>
        /// Each instance gets a fresh GUID id, the TESTCONNECTION operation and an empty rather
        /// than null error.
        /// </summary>
        public BroadcastConnectorResponse()
        {
            id = Guid.NewGuid().ToString();
            operation = "TESTCONNECTION";
            lastError = "";
        }
    }
}
