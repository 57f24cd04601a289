/*
 * Publishes UTF-8 JSON text to a queue through the default exchange, opening the connection on the
 * first send or after it has closed.
 */
using LogCmdlet.API.Interfaces;
using RabbitMQ.Client;
using RabbitMQOperator.Entities;
using System.Text;

namespace RabbitMQOperator.Communication
{
    /// <summary>
    /// Sends replies to a queue, by default the configured response queue.
    /// </summary>
    public class RabbitMQDataSender : RabbitMQConnection
    {
        public RabbitMQDataSender(RabbitMQConnectionParams connectionParams, ILogManager logManager) : base(connectionParams)
        {
        }

        public void SendRequest(string message, string queueName = null, string correlationId = null)
        {
            // The lock keeps sends from several threads from using the shared channel at once, and
            // keeps the open check and the publish together.
            lock (ChannelLock)
            {
                EnsureOpen($"sender {Params.SendQueueName}");

                var properties = Channel.CreateBasicProperties();
                properties.CorrelationId = correlationId;
                properties.ContentType = "application/json";
                // The empty exchange name routes by queue name; a null queueName falls back to the
                // configured send queue.
                Channel.BasicPublish(string.Empty, queueName ?? Params.SendQueueName, properties, Encoding.UTF8.GetBytes(message));
            }
        }
    }
}
