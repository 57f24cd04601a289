namespace RabbitMQOperator.Entities
{
    /// <summary>
    /// Broker settings and one configured queue.
    /// </summary>
    public class RabbitMQConnectionParams
    {
        /// <summary>
        /// The fanout exchange that carries health checks to every connector of a broker.
        /// </summary>
        public const string BroadcastExchange = "connectors.broadcast";

        /// <summary>
        /// The queue that broadcast replies go to.
        /// </summary>
        public const string BroadcastResponseQueue = "connectors.broadcast.responses";

        public string BrokerHost { get; set; }
        public ushort Port { get; set; }
        public string VirtualHost { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsTLSEnabled { get; set; }
        public string ReceiveQueueName { get; set; }
        public string SendQueueName { get; set; }
        public ushort PrefetchCount { get; set; }
        public string QueueType { get; set; }
    }
}
