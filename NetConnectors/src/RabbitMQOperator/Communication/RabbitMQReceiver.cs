/*
 * Consumes messages from RabbitMQ and hands each one to OnRequestReceived together with a way to
 * acknowledge or requeue it. Run opens the connection, declares the queue for the chosen
 * communication type, then starts a consumer with manual acknowledgement. Each delivery becomes a
 * ReceiveMessageArgs whose settle action takes the shared ChannelLock, so a handler can settle
 * from another thread. Unrequested connection closes and exceptions from handlers go to OnError
 * instead of propagating.
 */
using LogCmdlet.API.Interfaces;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQOperator.Communication.Enums;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;
using SharedModels;
using System;
using System.Collections.Generic;
using System.Text;

namespace RabbitMQOperator.Communication
{
    /// <summary>
    /// DATA_RECEIVER consumes the configured receive queue; Broadcast gets every message of the
    /// broker's broadcast exchange through a queue of its own.
    /// </summary>
    public class RabbitMQReceiver : RabbitMQConnection, IReceiver<ReceiveMessageArgs>
    {
        /// <summary>
        /// The message header whose value becomes each delivery's Operation.
        /// </summary>
        public const string OperationHeader = "operation";

        private readonly CommunicationType _communicationType;

        public RabbitMQReceiver(RabbitMQConnectionParams connectionParams, CommunicationType communicationType, ILogManager logManager)
            : base(connectionParams)
        {
            _communicationType = communicationType;
        }

        public event EventHandler<ReceiveMessageArgs> OnRequestReceived;
        public event EventHandler<string> OnError;
        public event EventHandler<string> OnInfo;

        public void Run()
        {
            // Open creates a new connection and channel on every call, so calling Run again
            // replaces Connection and Channel.
            Open($"{_communicationType} {Params.ReceiveQueueName}");
            // The shutdown handler is attached only after Open succeeds, so a failure inside Open
            // throws to the caller instead of reaching OnError.
            Connection.ConnectionShutdown += (s, e) =>
            {
                // A close that Disconnect asked for is no error.
                if (e.Initiator != ShutdownInitiator.Application)
                {
                    OnError?.Invoke(this, $"Connection to '{Params.BrokerHost}' closed: {e.ReplyText}");
                }
            };

            string queue;
            if (_communicationType == CommunicationType.Broadcast)
            {
                Channel.ExchangeDeclare(RabbitMQConnectionParams.BroadcastExchange, ExchangeType.Fanout, durable: true);
                // A QueueDeclare with no arguments makes a server-named, exclusive, auto-deleted
                // queue, so each receiver gets its own copy of every broadcast and its queue goes
                // away with the connection.
                queue = Channel.QueueDeclare().QueueName;
                Channel.QueueBind(queue, RabbitMQConnectionParams.BroadcastExchange, string.Empty);
            }
            else
            {
                // The quorum argument is sent only when QueueType matches ignoring case; any other
                // value declares a classic queue with no arguments. Redeclaring an existing queue
                // with different arguments makes the broker close the channel.
                var isQuorum = string.Equals(Params.QueueType, CommonStrings.QuorumQueueType, StringComparison.OrdinalIgnoreCase);
                queue = Channel.QueueDeclare(Params.ReceiveQueueName, durable: true, exclusive: false, autoDelete: false,
                    arguments: isQuorum ? new Dictionary<string, object> { { "x-queue-type", CommonStrings.QuorumQueueType } } : null).QueueName;
                // Caps unacknowledged deliveries to this consumer at PrefetchCount, where 0 means
                // no cap; broadcast queues get no cap at all.
                Channel.BasicQos(0, Params.PrefetchCount, false);
            }

            var consumer = new EventingBasicConsumer(Channel);
            consumer.Received += Consumer_Received;
            // With autoAck off, a message stays unacknowledged until the handler calls Ack or
            // NAck; if the channel closes first, the broker delivers it again.
            Channel.BasicConsume(queue, autoAck: false, consumer);
            OnInfo?.Invoke(this, $"Consuming '{queue}' at '{Params.BrokerHost}'");
        }

        private void Consumer_Received(object sender, BasicDeliverEventArgs e)
        {
            // Delivery tags belong to the channel that issued them, so the settle uses this
            // captured channel even after Channel has been replaced; on a closed channel it
            // throws.
            var channel = Channel;
            var args = new ReceiveMessageArgs(ack =>
            {
                lock (ChannelLock)
                {
                    if (ack)
                    {
                        channel.BasicAck(e.DeliveryTag, false);
                    }
                    else
                    {
                        // Requeue true puts the message back on its queue; multiple false settles
                        // only this delivery tag.
                        channel.BasicNack(e.DeliveryTag, false, true);
                    }
                }
            })
            {
                // String header values usually arrive as byte[] and are decoded as UTF-8; any
                // other type goes through ToString, and a missing header gives null.
                Message = Encoding.UTF8.GetString(e.Body.ToArray()),
                Operation = e.BasicProperties.Headers != null && e.BasicProperties.Headers.TryGetValue(OperationHeader, out var operation)
                    ? (operation is byte[] bytes ? Encoding.UTF8.GetString(bytes) : operation?.ToString())
                    : null,
                ReplyToUrl = e.BasicProperties.ReplyTo,
                TypeId = e.BasicProperties.Type,
                CorrelationId = e.BasicProperties.CorrelationId
            };

            try
            {
                // A handler that throws is reported, but its message stays unsettled until the
                // handler's own code or a channel close settles it.
                OnRequestReceived?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, ex.ToString());
            }
        }
    }
}
