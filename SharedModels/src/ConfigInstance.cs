/*
 * Settings deserialized from the JSON file by Configurator; Configurator's reload swaps in a whole
 * new instance, so code that keeps an old instance never sees later values.
 */
using Newtonsoft.Json;
using SharedModels.ConfigEntities;

namespace SharedModels
{
    /// <summary>
    /// The settings read from appsettings.json.
    /// </summary>
    public class ConfigInstance
    {
        public string ConnectorName { get; set; }
        public int LogLevel { get; set; }
        public bool IsRabbitMQEnabled { get; set; }
        public string RabbitMQHost { get; set; }
        public ushort RabbitMQPort { get; set; }
        public string RabbitMQVhost { get; set; }
        public string RabbitMQUsername { get; set; }
        /// <summary>
        /// May hold an encrypted value with its prefix, which RabbitMQBroadcastConnectionParams
        /// decrypts before connecting.
        /// </summary>
        public string RabbitMQPassword { get; set; }
        public bool IsTLSEnabled { get; set; }
        /// <summary>
        /// ConfigCollection compares lists item by item in order rather than by reference, so a
        /// change watcher on this property can fire only when an item, the item order or the item
        /// count differs.
        /// </summary>
        [JsonConverter(typeof(JSONConverterConfigCollection<RabbitMQQueue>))]
        public ConfigCollection<RabbitMQQueue> RabbitMQQueues { get; set; }
        public bool IsStatusLogEnabled { get; set; }
        public bool IsSaveRequestEnabled { get; set; }
        public ushort ExecutionTimeoutMin { get; set; }
        public int LogSize { get; set; }
        public string RequestRunnerPath { get; set; }
        public ushort SearchResponseBatchSize { get; set; }
        public bool LogSearchResponses { get; set; }
        public bool DisableManSysHealthcheckRequests { get; set; }
    }
}
