/*
 * Publishes replies to the fixed broadcast response queue, declaring that queue as durable before
 * each send so the publish has a target.
 */
using LogCmdlet.API.Interfaces;
using RabbitMQ.Client;
using RabbitMQOperator.Entities;

namespace RabbitMQOperator.Communication
{
    /// <summary>
    /// Sends broadcast replies to the broadcast response queue.
    /// </summary>
    public class RabbitMQBroadcastSender : RabbitMQDataSender
    {
        public RabbitMQBroadcastSender(RabbitMQConnectionParams connectionParams, ILogManager logManager) : base(connectionParams, logManager)
        {
        }

        public void SendRequest(string message)
        {
            // The declare runs under the channel lock; the base SendRequest then takes the lock
            // again for the publish and sends no correlation ID.
            lock (ChannelLock)
            {
                EnsureOpen("broadcast sender");

                Channel.QueueDeclare(RabbitMQConnectionParams.BroadcastResponseQueue, durable: true, exclusive: false, autoDelete: false);
            }

            SendRequest(message, RabbitMQConnectionParams.BroadcastResponseQueue);
        }
    }
}
